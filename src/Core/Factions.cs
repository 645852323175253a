/*
 * Decides how factions and characters relate: whether they are allies, whether one may harm the
 * other, and which one starts a fight. The character overloads check Neutral first, then the Sworn
 * hook, then the stance Sides.Between gives for their side indices. They fall back to the
 * faction-only overloads only when that stance is Faction. CanHarm for characters defers to the
 * current game mode or a spar, while CanHarmByFaction is simply the inverse of alliance.
 */
using Player;
using UnityEngine;

namespace Core {
    public static class Factions {
        /// <summary>
        /// When set and true for a pair, the two count as allies and never start fights with each
        /// other, whatever their sides say; left null, no pair is sworn.
        /// </summary>
        public static System.Func<Character, Character, bool> Sworn;

        public static bool AreAllies(Enums.Faction a, Enums.Faction b) {
            // Tested before equality, so Neutral is allied with nobody, not even itself:
            // AreAllies(Neutral, Neutral) is false.
            if (a == Enums.Faction.Neutral || b == Enums.Faction.Neutral) return false;
            if (a == b) return true;
            // Soldier and Civilian are the only two different factions allied, in either order.
            return a == Enums.Faction.Soldier && b == Enums.Faction.Civilian ||
                   a == Enums.Faction.Civilian && b == Enums.Faction.Soldier;
        }

        public static bool CanHarm(Enums.Faction attacker, Enums.Faction victim) {
            // Because Neutral is never allied, a Neutral faction can harm and be harmed by every
            // faction.
            return !AreAllies(attacker, victim);
        }

        /// <summary>
        /// Bandit, Red and Blue start fights with any faction that is neither allied nor Neutral;
        /// a Soldier only with Bandit.
        /// </summary>
        public static bool StartsFightsWith(Enums.Faction self, Enums.Faction other) {
            if (AreAllies(self, other) || other == Enums.Faction.Neutral) return false;
            return self == Enums.Faction.Soldier && other == Enums.Faction.Bandit ||
                   self == Enums.Faction.Bandit || self == Enums.Faction.Red || self == Enums.Faction.Blue;
        }

        /// <summary>
        /// A null character counts as Neutral and returns false before SideIndex is read. A Sworn
        /// pair is allied whatever the sides say, and only a Faction stance falls back to
        /// factions.
        /// </summary>
        public static bool AreAllies(Character a, Character b) {
            var faA = a == null ? Enums.Faction.Neutral : a.faction;
            var faB = b == null ? Enums.Faction.Neutral : b.faction;
            if (faA == Enums.Faction.Neutral || faB == Enums.Faction.Neutral) return false;
            if (Sworn != null && Sworn(a, b)) return true;
            var sides = Sides.Between(a.SideIndex, b.SideIndex);
            // Any stance other than Faction decides outright: Ally gives true, and Hostile or
            // anything else gives false.
            if (sides != Sides.Stance.Faction) return sides == Sides.Stance.Ally;
            return AreAllies(faA, faB);
        }

        public static bool CanHarm(Character attacker, Character victim) {
            return Modes.GameModes.Current.CanHarm(attacker, victim) || Spar.Between(attacker, victim);
        }

        public static bool CanHarmByFaction(Character attacker, Character victim) {
            return !AreAllies(attacker, victim);
        }

        public static bool StartsFightsWith(Character self, Character other) {
            if (self == null || other == null) return false;
            var faA = self.faction;
            var faB = other.faction;
            if (faA == Enums.Faction.Neutral || faB == Enums.Faction.Neutral) return false;
            if (Sworn != null && Sworn(self, other)) return false;
            switch (Sides.Between(self.SideIndex, other.SideIndex)) {
                case Sides.Stance.Faction:    return StartsFightsWith(faA, faB);
                // Between hostile sides a Bandit starts fights with anyone, and a Soldier with
                // anyone but a Civilian; a Red or Blue character starts none.
                case Sides.Stance.Hostile:    return faA == Enums.Faction.Bandit ||
                                                     faA == Enums.Faction.Soldier && faB != Enums.Faction.Civilian;
                default:                      return false;
            }
        }

        public static bool AtWar(Character a, Character b) {
            // Both orderings are asked, so a Hostile stance reported in either direction puts the
            // pair at war.
            return a != null && b != null &&
                   (Sides.Between(a.SideIndex, b.SideIndex) == Sides.Stance.Hostile ||
                    Sides.Between(b.SideIndex, a.SideIndex) == Sides.Stance.Hostile);
        }

        public static bool ScaredByWeapons(Enums.Faction faction) {
            return faction == Enums.Faction.Civilian;
        }
    }
}
