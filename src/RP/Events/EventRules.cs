using System;
using Net;
using Player;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using World;

namespace RP.Events
{
    /// <summary>
    /// The rules of the small world, named so the run and the editor's
    /// simulation agree on them.
    /// </summary>
    public static class EventRules
    {
        public const float Cell = 150f;
        public const int MostAtOnce = 3;

        public const int FirstFires = 2;
        public const double Gap = 20;
        public const double NewFor = 1440;
        public static double CooldownOf(EventKind k)
        {
            switch (k)
            {
                case EventKind.Raid:        return 4320;
                case EventKind.ShedThief:   return 4320;
                case EventKind.Ambush:      return 2880;
                case EventKind.Poacher:     return 1440;
                // Unlisted kinds take NewFor as their cooldown.
                default:                    return NewFor;
            }
        }

        public static int MostOf(EventKind k)
        {
            return k == EventKind.Poacher ? 1 : 2;
        }

        // Per hour, in an open place at its own hour.
        public static double RatePerHour(EventKind k)
        {
            switch (k)
            {
                case EventKind.Raid:        return 0.05;
                case EventKind.ShedThief:   return 0.04;
                case EventKind.Ambush:      return 0.08;
                case EventKind.Poacher:     return 0.15;
                default:                    return 0;
            }
        }

        /// <summary>Whether the hour is one at which the kind comes.</summary>
        public static bool AtItsHour(EventKind k, float hour)
        {
            switch (k)
            {
                // Night windows wrap past midnight, hence the OR. The daytime ambush uses AND.
                case EventKind.Raid:        return hour >= 21f || hour < 4.5f;
                case EventKind.ShedThief:   return hour >= 22f || hour < 4f;
                case EventKind.Poacher:     return hour >= 18.5f || hour < 5f;
                case EventKind.Ambush:      return hour >= 7f && hour < 18f;
                default:                    return false;
            }
        }

        public static Vector2Int CellOf(Vector2 at)
        {
            // Floors, so negative positions fall in negative cells: x = -1 is cell -1, x = 149.9
            // is cell 0.
            return new Vector2Int(Mathf.FloorToInt(at.x / Cell),
                                  Mathf.FloorToInt(at.y / Cell));
        }

        /// <summary>Minutes are the unit so the check reads as the rate does.</summary>
        public static double ChanceOver(EventKind k, double minutes)
        {
            // Chance of at least one event at a steady hourly rate. An ambush over 60 minutes
            // gives 1 − e^−0.08 ≈ 0.077. Negative spans count as 0, and kinds with no rate never
            // come.
            return 1 - Math.Exp(-RatePerHour(k) * Math.Max(0, minutes) / 60.0);
        }

        public static bool Spared(double firstSeen, double now, int firesBefore)
        {
            // Either condition spares: still new, or not yet fired FirstFires times.
            return now - firstSeen < NewFor || firesBefore < FirstFires;
        }

        /// <summary>Nobody near, out of the village and no watch about.</summary>
        public static bool Lone(int othersNear, bool inVillage, bool watchNear)
        {
            return othersNear == 0 && !inVillage && !watchNear;
        }

        /// <summary>Picking a lock may cost picks, more often the dearer
        /// the nail. Returns whether it opened.</summary>
        public static bool TryLock(int kind, System.Random roll, out int picksSpent)
        {
            // Out-of-range kinds clamp to the ends of Opens (0 to 4).
            int k = Math.Max(0, Math.Min(Opens.Length - 1, kind));
            bool opens = roll.NextDouble() < Opens[k];
            // Example, kind 2: it opens 40% of the time. An opening breaks a pick 30% of the time,
            // and a failure costs 1 pick, or 2 in 20% of cases.
            picksSpent = opens
                ? (roll.NextDouble() < 0.15 * k ? 1 : 0)
                : 1 + (roll.NextDouble() < 0.1 * k ? 1 : 0);
            return opens;
        }

        /// <summary>Over up to eight tries with what is at hand.</summary>
        public static bool Pick(int kind, int picks, System.Random roll, out int tries)
        {
            tries = 0;
            while (picks > 0 && tries < 8)
            {
                tries++;
                if (TryLock(kind, roll, out int spent)) return true;
                // Each failed try costs at least one pick. A 2-pick failure can take the count
                // below zero, which ends the loop. With no picks it returns false after 0 tries.
                picks -= Math.Max(1, spent);
            }
            return false;
        }

        // Nail count rises, opens fall.
        private static readonly double[] Opens = { 0.9, 0.7, 0.4, 0.18, 0.05 };
    }
}
