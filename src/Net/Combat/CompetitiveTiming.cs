/*
 * Holds fixed timing limits and pure functions that turn latency figures into rewind, hold and
 * wait durations, each clamped to its cap and treating NaN as zero.
 */
using System;

namespace Net.Combat {
    /// <summary>Pure timing rules.</summary>
    public static class CompetitiveTiming {
        public const float MaxDefenderLeadSeconds = 0.1f, GraceSeconds = 0, WaitCapSeconds = 0.16f;
        public const float RewindCapSeconds = 0.25f, ReachSlack = 0.25f;
        public const float FairOneWaySeconds = 0.08f, TruePhaseCapSeconds = 0.08f, DefenceGraceSeconds = 0.02f;
        public const float TieWaitCapSeconds = 0.06f, AttackerFavourSeconds = 0.05f, HoldCapSeconds = 0.15f;
        public const float ContactSlackTicks = 2, BlowEarlyTicks = 1, BlowEarlySeconds = 0.3f, BlowEndSlackSeconds = 0.3f, ArcSlackDegrees = 35;
        public const float ContactsPerSecond = 16;
        public const int MostPending = 32;
        public const float RepeatSeconds = 1, CommitSeconds = 0.25f, CommitSlackSeconds = 0.05f, MinChainWindupSeconds = 0.3f;
        public const float RiposteBufferCapSeconds = 0.3f, RecallCapSeconds = 0.2f;
        public const float BreathGraceSeconds = 0.25f, BreathEverySeconds = 0.1f, BreathSlack = 6f, BreathSlackShare = 0.04f;
        public const float ForeseeSeconds = 0.6f;

        /// <summary>
        /// At least one frame per second, and never below the tick rate: 30 requested at 60 Hz
        /// gives 60.
        /// </summary>
        public static int ServerFrameRate(int requestedFps, int tickHz) => Math.Max(1, Math.Max(requestedFps, tickHz));
        /// <summary>
        /// Lag beyond the one-way delay is rewound in full, the delay itself only up to
        /// TruePhaseCapSeconds; at 60 Hz, lag 10, one-way 0.05 and slack 2 give 7 + 3 + 2 = 12,
        /// under the 15-tick cap.
        /// </summary>
        public static double FairRewindTicks(double lagTicks, float oneWaySeconds, float slackTicks, float hz) {
            float one = float.IsNaN(oneWaySeconds) ? 0 : Math.Max(0, oneWaySeconds);
            double excessLag = Math.Max(0, lagTicks - one * hz), truePhase = Math.Min(one, TruePhaseCapSeconds) * hz;
            return Math.Min(RewindCapSeconds * hz, excessLag + truePhase + slackTicks);
        }
        public static float HoldSeconds(float attackerOneWay) => float.IsNaN(attackerOneWay) ? 0 : Math.Max(0, Math.Min(HoldCapSeconds, attackerOneWay - AttackerFavourSeconds));
        /// <summary>
        /// Halves the round trip and turns milliseconds into seconds: 150 ms gives 0.075, while 300
        /// ms is capped at 0.1.
        /// </summary>
        public static float DefenderLeadSeconds(float rttMs) => float.IsNaN(rttMs) ? 0 : Math.Max(0, Math.Min(MaxDefenderLeadSeconds, rttMs / 2000f));
        public static float TieWaitSeconds(float defenderOneWay, float attackerOneWay) {
            float gap = (float.IsNaN(defenderOneWay) ? 0 : defenderOneWay) - (float.IsNaN(attackerOneWay) ? 0 : attackerOneWay);
            return Math.Max(0, Math.Min(TieWaitCapSeconds, gap));
        }
    }
}
