namespace Net.Items
{
    /// <summary>The pure gate a named interaction replies to: a target may be this far away
    /// because it can legitimately move under its own power, and the forgiveness grows with
    /// the asker's round trip instead of the host re-running movement.</summary>
    public static class ReachRules
    {
        /// <summary>Round trips are capped here so a lag spike cannot stretch reach without bound.</summary>
        public const float RttCap = 0.6f;
        public const float Extra = 0.25f;
        public const float Slack = 1.5f;
        public const float SpeedCap = 9f;

        /// <summary>
        /// The distance allowed: the reach with slack, plus how far the capped speed carries
        /// over the capped round trip, plus a fixed extra.
        /// </summary>
        public static float Allowed(float reach, float speed, float rttSeconds)
        {
            // Negative reach and negative round trips count as 0, and speed counts by size. For
            // example, reach 2, speed 12 and a round trip of 1 s give 2×1.5 + 9×0.6 + 0.25 = 8.65.
            return System.Math.Max(0f, reach) * Slack +
                System.Math.Min(System.Math.Abs(speed), SpeedCap) *
                    System.Math.Max(0f, System.Math.Min(rttSeconds, RttCap)) + Extra;
        }

        public static bool InReach(float distance, float reach, float speed, float rttSeconds)
        {
            // A distance exactly at the limit passes.
            return distance <= Allowed(reach, speed, rttSeconds);
        }
    }
}
