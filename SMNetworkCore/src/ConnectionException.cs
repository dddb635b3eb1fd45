/*
 * Exception type for connection errors that carries only a message.
 */
using System;

namespace SM_NetworkCore
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message)
            : base(message)
        {
        }
    }
}
