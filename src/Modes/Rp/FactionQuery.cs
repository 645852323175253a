/*
 * Answers faction questions through replaceable delegates, so other code can install real rules.
 * ResetStatics puts the defaults back when subsystems register.
 */
using System;
using Player;
using UnityEngine;

namespace Modes.Rp
{
    // Policy questions about a body. The defaults answer as though no
    // faction rules were in force: no faction, a stranger to every other,
    // never conducted.
    public static class FactionQuery
    {
        public const string Sasov = "sasov";

        public static bool IsMember(Character who, string faction) =>
            who != null && faction != null && FactionOf(who) == faction;

        /// <summary>
        /// Compares ranks by the numeric order of the FactionRank enum.
        /// </summary>
        public static bool AtLeast(Character who, string faction, FactionRank rank) =>
            who != null && RankIn(who, faction) >= rank;

        /// <summary>
        /// This reads as "member of an allied faction" or "holds safe conduct". A body with no
        /// faction can still be welcome through conduct, and HasSafeConduct may receive a null
        /// body.
        /// </summary>
        public static bool Welcome(Character who, string faction)
        {
            var mine = who != null ? FactionOf(who) : null;
            return mine != null && Allied(mine, faction) || HasSafeConduct(who, faction);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            FactionOf = _ => null;
            RankIn = (_, _) => FactionRank.None;
            // By default a faction is allied only with itself, and null is allied with nothing.
            Allied = (a, b) => a != null && a == b;
            HasSafeConduct = (_, _) => false;
            SeatOf = _ => null;
            FactionOfAccount = _ => null;
        }

        public static Func<Character, string> FactionOf = _ => null;
        public static Func<string, string> FactionOfAccount = _ => null;
        public static Func<Character, string, FactionRank> RankIn = (_, _) => FactionRank.None;
        public static Func<string, string, bool> Allied = (a, b) => a != null && a == b;
        public static Func<Character, string, bool> HasSafeConduct = (_, _) => false;
        public static Func<string, Vector2?> SeatOf = _ => null;
    }
}
