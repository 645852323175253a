/*
 * Keeps a static, order-free list of character pairs that are currently sparring. Begin adds a
 * pair once, Between checks for a pair in either order, and End removes it.
 */
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Core
{
    public static class Spar
    {
        static readonly List<(Character a, Character b)> Pairs = new List<(Character, Character)>();

        /// <summary>
        /// This runs before scene load, so pairs do not carry over between play sessions when
        /// statics survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Pairs.Clear();

        public static void Begin(Character a, Character b)
        {
            // Rejects nulls, a character paired with itself, and a pair that is already listed in
            // either order.
            if (a == null || b == null || a == b || Between(a, b)) return;
            Pairs.Add((a, b));
        }

        /// <summary>
        /// This also removes any entry in which either side compares as null.
        /// </summary>
        public static void End(Character a, Character b) =>
            Pairs.RemoveAll(p => (p.a == a && p.b == b) || (p.a == b && p.b == a) || p.a == null || p.b == null);

        public static bool Between(Character a, Character b)
        {
            if (a == null || b == null) return false;
            for (int i = 0; i < Pairs.Count; i++)
            {
                var (x, y) = Pairs[i];
                if ((x == a && y == b) || (x == b && y == a)) return true;
            }
            return false;
        }
    }
}
