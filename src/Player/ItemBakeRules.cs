using System.Collections.Generic;
using UnityEngine;

namespace Player {
    /// <summary>
    /// Which things lying in the field are never baked: one a player threw, or one that
    /// fell within a player's own reach. In a battle nothing is kept this way.
    /// </summary>
    public static class ItemBakeRules {
        /// <summary>
        /// A battle outranks everything, even a thrown thing. A null list counts as no players, and
        /// a thing exactly own away from a player is kept.
        /// </summary>
        public static bool Kept(bool battle, Vector2 at, IReadOnlyList<Vector2> players, float own, bool thrownByPlayer) {
            if (battle) return false;
            if (thrownByPlayer) return true;
            if (players != null) {
                for (int i = 0; i < players.Count; i++) {
                    if ((at - players[i]).sqrMagnitude <= own * own) return true;
                }
            }
            return false;
        }
    }
}
