using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Who holds each fortified place and market town - which may change hands. Kept as a place's name
    /// and a faction id.
    /// </summary>
    public static class Holdings
    {
        // Every fortified place and market town - those two kinds of place only change hands.
        static readonly (string place, string owner)[] Start =
        {
            ("SasovCastle", "sasov"),
            ("SasovPodhradie", "sasov"),
            // Ladomer is between everybody - held nominally by nobody's court.
            ("Ladomer", null),
        };

        /// <summary>
        /// Place names match regardless of case. The table is empty until the first read fills it
        /// from Start.
        /// </summary>
        static readonly Dictionary<string, string> Now =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Bumped on every change and on reset, so anything caching holders can tell when to look
        /// again.
        /// </summary>
        public static int Version { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Emptied, the table is refilled from Start on the next read, so every place goes back
            // to its first holder.
            Now.Clear();
            Version++;
        }

        /// <summary>Who holds a place right now - its faction's id, or null if nobody's, or if it is none of these.</summary>
        public static string Of(string place)
        {
            if (string.IsNullOrEmpty(place)) return null;
            if (Now.Count == 0) foreach (var (p, f) in Start) Now[p] = f;
            // A place left to nobody is stored as a null owner and reads the same as a place that
            // is not in the table.
            return Now.TryGetValue(place, out var faction) && !string.IsNullOrEmpty(faction) ? faction : null;
        }

        public static void Give(string place, string faction)
        {
            if (string.IsNullOrEmpty(place)) return;
            Of(place); // make sure the table is seeded before this changes one hand
            // An empty faction is stored as null: nobody's. A place not in Start can be given, and
            // from then on it is held.
            Now[place] = string.IsNullOrEmpty(faction) ? null : faction;
            Version++;
        }
    }
}
