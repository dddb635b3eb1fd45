/*
 * Provides a static ApplicationID property whose getter throws NotImplementedException on every
 * read.
 */
using System;

public static class SMInfoHelperWP8
{
    public static string ApplicationID
    {
        get
        {
            throw new NotImplementedException("This functionality implemented only for WP8 project");
        }
    }
}
