using System;
using System.Collections.Generic;
using Modes.Brawl;
namespace Modes.Rp
{
    /// <summary>One member of a faction: the account that joined, its name, its rank.</summary>
    public sealed class FactionMember
    {
        public string Account;
        public string Name;
        public FactionRank Rank;
        public bool Online;
    }

    /// <summary>An ask to join a faction.</summary>
    public sealed class FactionAsk
    {
        public string Account;
        public string Name;
    }

    /// <summary>One faction: its look, its members and ranks, the asks to join, the factions it allies with.</summary>
    public sealed class Faction
    {
        public string Id = "";
        public string Name = "";
        public string Arms = "";
        public Modes.Brawl.Arms Look;
        public bool Lasting;
        /// <summary>
        /// Members are keyed by account ignoring case, while ally ids compare exactly.
        /// </summary>
        public readonly Dictionary<string, FactionMember> Members = new Dictionary<string, FactionMember>(StringComparer.OrdinalIgnoreCase);
        public readonly List<FactionAsk> Asks = new List<FactionAsk>();
        public readonly HashSet<string> Allies = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The account of the first member found with the Leader rank, in dictionary order; null
        /// when nobody holds it.
        /// </summary>
        public string Leader
        {
            get
            {
                foreach (FactionMember member in Members.Values) if (member.Rank == FactionRank.Leader) return member.Account;
                return null;
            }
        }

        /// <summary>
        /// A null account returns null before the lookup, since TryGetValue throws on a null key.
        /// </summary>
        public FactionMember Member(string account) => account != null && Members.TryGetValue(account, out FactionMember value) ? value : null;

        /// <summary>
        /// Someone not in the faction ranks as None.
        /// </summary>
        public FactionRank RankOf(string account) => Member(account)?.Rank ?? FactionRank.None;
    }
}
