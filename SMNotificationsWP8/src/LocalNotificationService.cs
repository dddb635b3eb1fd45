/*
 * A static method takes a LiveTileUpdate describing tile content.
 */
namespace SMNotificationsWP8
{
    public static class LocalNotificationService
    {
        public static void ScheduleLiveTileUpdate(LiveTileUpdate liveTile)
        {

        }
    }
}
