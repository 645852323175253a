/*
 * Tuning for PuppetSteer in three presets: Default keeps a body from walking back and places it
 * only when it is more than 3 units off, while Snappy and Exact let it walk back and place it
 * sooner.
 */
namespace Net.Bodies
{
    /// <summary>How a <see cref="PuppetSteer"/> pulls a body onto its path.</summary>
    public struct SteerSettings
    {
        /// <summary>
        /// Time to close a miss: under Default, a 0.26 miss less the 0.02 band, over 0.12 s, pulls
        /// at 2 per second.
        /// </summary>
        public float PullSeconds;
        public float DeadBand;
        public float MostPull;
        public float PlaceDistance;
        public float MostAhead;
        public float MostSpeed;
        public float MostBack;
        public bool WalksBack;

        public static SteerSettings Default => new SteerSettings
        {
            PullSeconds = 0.12f, DeadBand = 0.02f, MostPull = 6f, PlaceDistance = 3f,
            MostAhead = 0.1f, MostSpeed = 32f, MostBack = 1.2f
        };

        public static SteerSettings Snappy => new SteerSettings
        {
            PullSeconds = 0.04f, DeadBand = 0.02f, MostPull = 30f, PlaceDistance = 0.6f,
            MostAhead = 0.1f, MostSpeed = 32f, MostBack = 32f, WalksBack = true
        };

        /// <summary>
        /// With PlaceDistance 0, any gap at all places the body.
        /// </summary>
        public static SteerSettings Exact => new SteerSettings
        {
            PullSeconds = 0.02f, DeadBand = 0f, MostPull = 32f, PlaceDistance = 0f,
            MostAhead = 0.1f, MostSpeed = 32f, MostBack = 32f, WalksBack = true
        };
    }
}
