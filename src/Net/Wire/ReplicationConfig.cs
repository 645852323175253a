/*
 * Holds the tunables for replication, checked by Validate, which ReplicationClient calls in its
 * constructor and which throws on the first bad setting. The client reads the tick rate, delay
 * bounds, buffer sizes and orphan limit from it and passes the interpolation settings on to each
 * InterpBuffer.
 */
using System;

namespace Net.Wire
{
    public sealed class ReplicationConfig
    {
        public bool KeepPlayers;
        public int BuildThreads;
        public bool TightDelay;

        /// <summary>
        /// One tick is 1000 / TickHz ms, so 40 ms at 25; the client converts between ticks and
        /// milliseconds with this everywhere.
        /// </summary>
        public int TickHz = 25;
        public float CellSize = 16f;
        public float EnterRadius = 28f;
        public float LeaveRadius = 34f;
        public float NearRadius = 12f;
        public float MidRadius = 22f;
        public float ForceRadius = 4f;
        public float ForceMaxRadius = 68f;
        public float NearWeight = 1f;
        public float MidWeight = 0.5f;
        public float FarWeight = 0.25f;
        public int MaxEnterPerBuild = 48;
        public int MaxPacketBytes = 1150;
        public int MaxFullPerPacket = 12;
        public float BucketBytesPerSecond = 8192f;
        public float BucketCapacity = 24576f;
        public int CrowdFrom = 32;
        public float CrowdBytesPerPlayer = 192f;
        public float CrowdMaxBytesPerSecond = 28672f;
        public int ParallelFrom = 32;
        public int History = 64;
        public int InterpCapacity = 32;
        /// <summary>
        /// These bounds clamp BaseDelayMs: with TightDelay off and zero jitter, the raw 2 × 40 = 80
        /// ms is raised to 90.
        /// </summary>
        public float MinDelayMs = 90f;
        public float MaxDelayMs = 250f;
        public float DelaySlewMsPerSecond = 10f;
        public float DelayJumpMs = 250f;
        public float DelayGrowMsPerSecond = 10f;
        public int NeedWindow = 128;
        public float ExtrapolateSeconds = 0.15f;
        public float GapSeconds = 1f;
        public float SnapDistance = 3f;
        public float OrphanSeconds = 1f;
        /// <summary>
        /// The client sizes its lateness window to at least 4 entries, whatever is set here.
        /// </summary>
        public int JitterWindow = 64;
        /// <summary>
        /// An unspawned track whose LastFull lies more than this many snapshots behind the newest
        /// seen is dropped.
        /// </summary>
        public int OrphanForgetSnapshots = 80;

        /// <summary>Send rate for a player count: the bucket rate, raised per player past CrowdFrom up to the crowd cap.</summary>
        public float RateFor(int players) {
            if (players <= CrowdFrom) return BucketBytesPerSecond;
            // The Max keeps the cap from sitting below the base rate; 40 players give 8192 + 192 ×
            // 8 = 9728.
            return Math.Min(Math.Max(CrowdMaxBytesPerSecond, BucketBytesPerSecond),
                BucketBytesPerSecond + CrowdBytesPerPlayer * (players - CrowdFrom));
        }

        public InterpSettings Interp {
            get {
                // A new settings object is built on each read.
                return new InterpSettings {
                    TickHz = TickHz,
                    ExtrapolateSeconds = ExtrapolateSeconds,
                    GapSeconds = GapSeconds,
                    SnapDistance = SnapDistance
                };
            }
        }

        public void Validate() {
            if (TickHz <= 0) throw new ArgumentOutOfRangeException("TickHz");
            if (!(CellSize > 0f)) throw new ArgumentOutOfRangeException("CellSize");
            // The negated comparisons make NaN fail the check as well.
            if (!(LeaveRadius >= EnterRadius) || !(EnterRadius > 0f))
                throw new ArgumentOutOfRangeException("LeaveRadius", "leave >= enter > 0");
            if (!(ForceMaxRadius >= LeaveRadius))
                throw new ArgumentOutOfRangeException("ForceMaxRadius", "at least the leave radius");
            if (MaxPacketBytes < 33) throw new ArgumentOutOfRangeException("MaxPacketBytes");
            // A power of two leaves History & (History - 1) zero; 48 & 47 = 32 fails.
            if (History < 2 || History > 64 || (History & (History - 1)) != 0)
                throw new ArgumentOutOfRangeException("History", "a power of two from 2 to 64");
            if (InterpCapacity < 2) throw new ArgumentOutOfRangeException("InterpCapacity");
            if (MaxEnterPerBuild <= 0) throw new ArgumentOutOfRangeException("MaxEnterPerBuild");
            if (MaxFullPerPacket <= 0) throw new ArgumentOutOfRangeException("MaxFullPerPacket");
            if (CrowdFrom < 0 || !(CrowdBytesPerPlayer >= 0f)) throw new ArgumentOutOfRangeException("CrowdFrom");
            if (BuildThreads < 0 || BuildThreads > 16)
                throw new ArgumentOutOfRangeException("BuildThreads", "0 to 16");
        }
    }
}
