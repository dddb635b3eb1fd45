/*
 * Holds content for a live tile update: front and back titles, image paths for small, medium and
 * wide tiles, a list of tip strings and a list of nested EventTile entries, each with a region, a
 * day, a length in days and a tile path. Scalar values pass through write-only properties into
 * private fields, while both lists are read-write.
 */
using System.Collections.Generic;

namespace SMNotificationsWP8
{
    public class LiveTileUpdate
    {
        string title;
        string backTitle;
        string smallImageTile;
        string mediumImageTileFront;
        string mediumImageTileBack;
        string wideImageTileFront;
        string wideImageTileBack;

        /// <summary>
        /// Every string starts empty and both lists start as new empty lists, so callers can add
        /// items at once without a null check.
        /// </summary>
        public LiveTileUpdate()
        {
            Title = string.Empty;
            BackTitle = string.Empty;
            SmallImageTile = string.Empty;
            MediumImageTileFront = string.Empty;
            MediumImageTileBack = string.Empty;
            WideImageTileFront = string.Empty;
            WideImageTileBack = string.Empty;
            Tips = new List<string>();
            EventTiles = new List<EventTile>();
        }

        public string Title
        {
            set { title = value; }
        }

        public string BackTitle
        {
            set { backTitle = value; }
        }

        public string SmallImageTile
        {
            set { smallImageTile = value; }
        }

        public string MediumImageTileFront
        {
            set { mediumImageTileFront = value; }
        }

        public string MediumImageTileBack
        {
            set { mediumImageTileBack = value; }
        }

        public string WideImageTileFront
        {
            set { wideImageTileFront = value; }
        }

        public string WideImageTileBack
        {
            set { wideImageTileBack = value; }
        }

        /// <summary>
        /// The setter is public, so a caller may replace the list, including with null.
        /// </summary>
        public List<string> Tips { get; set; }

        public List<EventTile> EventTiles { get; set; }

        // embedded class begin
        public class EventTile
        {
            /// <summary>
            /// The EventTile constructor sets nothing, so strings stay null and both ints stay zero
            /// until set.
            /// </summary>
            string region;
            int fireDay;
            int durationDays;
            string pathToTile;

            public EventTile()
            {

            }

            public string Region
            {
                set { region = value; }
            }

            public int FireDay
            {
                set { fireDay = value; }
            }

            public int DurationDays
            {
                set { durationDays = value; }
            }

            public string PathToTile
            {
                set { pathToTile = value; }
            }

        }

    } // end class
}
