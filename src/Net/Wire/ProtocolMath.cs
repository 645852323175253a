using System;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// Token bucket for the replication byte budget. Overspend carries as a debt against future
    /// refills instead of being forgotten, so the sustained rate holds even when the bucket
    /// otherwise refills without account (at a frame cap the refill is thousands of times a
    /// useful packet's size, and "empty" meant "nothing to send this frame" rather than "send
    /// something small").
    /// </summary>
    public struct TokenBucket
    {
        public float Tokens;       // can go negative by one packet's worth of debt
        public float RatePerSecond;
        public float Capacity;

        public TokenBucket(float ratePerSecond, float capacity)
        {
            RatePerSecond = ratePerSecond;
            Capacity = capacity;
            Tokens = capacity;
        }

        public void Refill(float seconds)
        {
            // Non-positive intervals add nothing. Debt is repaid before the cap matters: -200
            // tokens at 1000 per second for 0.1 s gives -100.
            if (seconds > 0f) Tokens = Math.Min(Capacity, Tokens + RatePerSecond * seconds);
        }

        /// <summary>
        /// There is no floor here; Tokens go below zero and later refills repay the debt first.
        /// </summary>
        public void Spend(float bytes) => Tokens -= bytes;

        /// <summary>Whole bytes available to write now, never negative.</summary>
        public int Available => Tokens > 0f ? (int)Tokens : 0;
    }

    /// <summary>
    /// Per-object send priority: along with staleness this decides what leaves when a connection
    /// cannot hold everything in the same tick.
    /// </summary>
    public static class Priority
    {
        /// <summary>The weight an object of this Distance accrues per local video frame.</summary>
        public static float Weight(float distance, bool forced, ReplicationConfig cfg)
        {
            // A forced object and anything inside either inner radius get the near weight.
            if (forced || distance <= cfg.ForceRadius || distance <= cfg.NearRadius) return cfg.NearWeight;
            if (distance <= cfg.MidRadius) return cfg.MidWeight;
            return cfg.FarWeight;
        }

        /// <summary>Adds one frame's worth; without a change the score only climbs up to 1.</summary>
        public static void Accrue(ref float accum, float weight, bool changed)
        {
            // Changed objects accumulate without a cap. Unchanged ones stop at 1, enough to be due
            // but never ahead of a changed one.
            if (changed) accum += weight;
            else if (accum < 1f) accum = Math.Min(1f, accum + weight);
        }

        public static bool Due(float accum) => accum >= 1f;

        /// <summary>
        /// What writing one cost: most of the score, but not all of it, so a full baseline cannot
        /// keep its place ahead of everything else for as long as that baseline stays worth
        /// sending - first contact always is. The ceiling is 1, not the band height: every baseline
        /// in a tick was a float behind and the spawn's first wave stretched to minutes.
        /// </summary>
        public static void Written(ref float accum, float weight)
        {
            // Keeps at most 1 - weight. With accum 3.5 and weight 0.25 this gives min(2.5, 0.75) =
            // 0.75; with accum 0.5 it clamps to 0.
            accum = Math.Min(accum - 1f, 1f - weight);
            if (accum < 0f) accum = 0f;
        }

        /// <summary>
        /// Negative if a must come before b: objects needing a full state go first, then the
        /// larger score, then the smaller distance.
        /// </summary>
        public static int Compare(bool aNeedsFull, float aAccum, float aDistance,
                                  bool bNeedsFull, float bAccum, float bDistance)
        {
            // A pending full state outranks any score.
            if (aNeedsFull != bNeedsFull) return aNeedsFull ? -1 : 1;
            if (aAccum != bAccum) return aAccum > bAccum ? -1 : 1;
            if (aDistance != bDistance) return aDistance < bDistance ? -1 : 1;
            return 0;
        }
    }

    /// <summary>
    /// The kind space's per-module boundaries. CORE is fixed and spent;
    /// the decade allocations, the Market band, and the unowned ranges are not - booking them
    /// here means moving a number, which is the breaking-change path the contract prices.
    /// </summary>
    public static class KindRanges
    {
        /// <summary>
        /// One row per owner, in band order.
        /// </summary>
        public static readonly (string Owner, byte First, byte Last)[] Table =
        {
            ("Core", 1, 15),      // hello, spawn, rtt, death, leaderboard, procs
            ("Items", 16, 47),    // inventory, hands, grip, hover
            ("Fixtures", 48, 63), // the hanging men: stash, zip, table, rack
            ("Combat", 64, 79),   // hit claims and status
            ("Tables", 80, 99),   // Mirror and Pot: seats, press, heat
            ("Duel", 100, 111),   // instance begin/result, side claims, blood
            ("Mode", 112, 127),   // kicks, votes, match, overworld, score
            ("Npcs", 128, 159),   // souls, creatures, stage, cast
            ("Crafting", 160, 191), // sessions, grip, claims, shop
            ("Zenrilin", 192, 207),   // intents, broadcast, votes, adjust
            ("Camp", 208, 215),   // scenes
            ("Mods", 216, 223),
            ("Market", 224, 239),
            ("Test", 240, 255),   // self-test only
        };

        /// <summary>The named owner's band fences, or zero fences when no owner has that name.</summary>
        public static bool TryGet(string owner, out byte first, out byte last)
        {
            // A linear scan with an exact, case-sensitive name match; the first row with that name
            // wins.
            foreach (var (name, f, l) in Table)
                if (name == owner) { first = f; last = l; return true; }
            // Kind 0 lies in no band, so the failure fences cannot be mistaken for a real one.
            first = last = 0;
            return false;
        }
    }
}
