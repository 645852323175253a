/*
 * Holds this machine's copy of the faction data the host sends, and answers lookups from it.
 * ReadRoll replaces the faction list and the peer-to-faction map. ReadMine replaces the player's
 * own faction, rank, members and join requests. ReadEnlisted updates the villager map one entry at
 * a time. Every read and Clear bumps Version, so readers can spot a change by comparing it.
 */
using System.Collections.Generic;
using Modes.Brawl;
using Net;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Modes.Rp
{
    // This machine's copy of the host's faction roll, refilled whenever
    // the roll arrives.
    public static class FactionView
    {
        public static FactionRank Rank;
        public static bool Chosen;

        public static int Version { get; private set; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clear();

        // Dropped on a role change: a machine must not keep painting
        // factions it read from a host it no longer speaks to.
        public static void Clear()
        {
            Factions.Clear();
            People.Clear();
            Men.Clear();
            Members.Clear();
            Asks.Clear();
            Mine = Asked = "";
            Rank = FactionRank.None;
            Chosen = false;
            // Version keeps counting up, so a reader that cached the old number sees the clear as
            // a change.
            Version++;
        }

        /// <summary>
        /// A linear search of Factions, where a null or empty id finds nothing.
        /// </summary>
        public static Known Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var f in Factions) if (f.Id == id) return f;
            return null;
        }

        public static string NameOf(string id) => Get(id)?.Name ?? "";

        public static bool InFaction => !string.IsNullOrEmpty(Mine);

        public static string OfBody(Character body)
        {
            var slot = Roster.ByBody(body);
            return slot != null ? OfPeer(slot.Peer) : null;
        }

        /// <summary>
        /// An entry with an empty faction yields "", which Get treats as no faction.
        /// </summary>
        public static string OfPeer(ulong peer) => People.TryGetValue(peer, out var f) ? f.Before : null;

        public static FactionRank RankOfPeer(ulong peer) =>
            People.TryGetValue(peer, out var f) ? f.Rank : FactionRank.None;

        // Whether one faction has struck bargain with another, counted from
        // the first one's own list.
        public static bool Allied(string a, string b)
        {
            if (a == null || b == null) return false;
            if (a == b) return true;
            // Only a's list is checked. If "x" lists "y", Allied("x","y") is true, but
            // Allied("y","x") stays false unless "y" also lists "x".
            return Get(a) is { } f && f.Allies.Contains(b);
        }

        /// <summary>
        /// Wire order is a faction count byte, then for each faction its id, name, arms text,
        /// member count, a flag followed by the arms look when set, and a byte-counted ally list.
        /// After that comes a peer count byte, with peer, faction and rank for each entry. Both
        /// collections are rebuilt, so a faction or peer missing from the roll disappears.
        /// </summary>
        internal static void ReadRoll(ref BitReader r)
        {
            Factions.Clear(); People.Clear();
            for (int i = r.U8(), k = 0; k < i; k++)
            {
                var f = new Known
                {
                    Id = r.Str8(255), Name = r.Str8(255), Arms = r.Str8(255),
                    Members = r.U16(),
                };
                f.Look = r.Bool() ? Arms.Read(ref r) : null;
                for (int j = r.U8(), q = 0; q < j; q++) f.Allies.Add(r.Str8(255));
                Factions.Add(f);
            }
            for (int i = r.U8(), k = 0; k < i; k++)
            {
                var peer = r.U64();
                var faction = r.Str8(255);
                People[peer] = (faction, (FactionRank)r.U8());
            }
            Version++;
        }

        // A roster body's faction, or else a listed villager's by net id.
        public static string OfAny(Character body)
        {
            var faction = OfBody(body);
            // A null body stops here. A body with no net id, or with no listing, yields null.
            if (faction != null || body == null) return faction;
            var id = NetEntities.IdOf(body.gameObject);
            return !id.IsNone && Men.TryGetValue(id.Value, out var listed) ? listed : null;
        }

        /// <summary>
        /// Unlike the other reads, this one is a delta. Each entry sets one villager's faction, or
        /// removes it when the faction is empty, and villagers not sent keep their entry.
        /// </summary>
        internal static void ReadEnlisted(ref BitReader r)
        {
            for (int i = r.U16(), k = 0; k < i; k++)
            {
                var id = r.U32();
                var faction = r.Str8(255);
                if (string.IsNullOrEmpty(faction)) Men.Remove(id);
                else Men[id] = faction;
            }
            Version++;
        }

        /// <summary>
        /// Own faction, rank, pending request and the chosen flag come first. The member list
        /// (two-byte count) and join requests (one-byte count) are then rebuilt.
        /// </summary>
        internal static void ReadMine(ref BitReader r)
        {
            Mine = r.Str8(255);
            Rank = (FactionRank)r.U8();
            Asked = r.Str8(255);
            Chosen = r.Bool();
            Members.Clear(); Asks.Clear();
            for (int i = r.U16(), k = 0; k < i; k++)
                Members.Add(new FactionMember
                {
                    Account = r.Str8(255), Name = r.Str8(255),
                    Rank = (FactionRank)r.U8(), Online = r.Bool(),
                });
            for (int i = r.U8(), k = 0; k < i; k++)
                Asks.Add(new FactionAsk { Account = r.Str8(255), Name = r.Str8(255) });
            Version++;
        }

        public static readonly List<Known> Factions = new();
        /// <summary>
        /// Keyed by peer id and filled only by ReadRoll.
        /// </summary>
        static readonly Dictionary<ulong, (string Before, FactionRank Rank)> People = new();

        // Faction of each villager the host listed, by net id.
        public static readonly Dictionary<uint, string> Men = new();

        public static string Mine = "";           // My own, synced from the host
        public static string Asked = "";

        public static readonly List<FactionMember> Members = new();

        public static readonly List<FactionAsk> Asks = new();

        public sealed class Known
        {
            public string Id = "";
            public string Name = "";
            public string Arms = "";
            public Arms Look;
            public int Members;

            // Faction Ids this one has struck peace with
            public readonly List<string> Allies = new();
        }
    }
}
