using System;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// An arena's rules of play: whether ranged, thrown and pole weapons are offered, whether players fight on <see cref="Sides"/>,
    /// whether weapons are handed out, and whether it is a siege. Ours are fixed; mods may add sieges of their own after them.
    /// </summary>
    public sealed class ArenaRules
    {
        public readonly string Id;
        public readonly string Title;
        public readonly string Note;
        public readonly bool Ranged;
        public readonly bool Sides;
        public readonly bool Throws;
        public readonly bool Pikes;
        /// <summary>Whether a Host may offer it on a server of its own.</summary>
        public readonly bool Hosted;
        /// <summary>Whether weapons are handed out rather than picked up; <see cref="Gunfight"/> hands everybody the same.</summary>
        public readonly bool Issued;
        /// <summary>The mod's siege these rules come from, or null for ours.</summary>
        public readonly Modding.ModSieges.Siege ModSiege;

        /// <summary>
        /// A mod's siege: ranged, no sides, hosted, with throws and pikes, nothing issued.
        /// </summary>
        ArenaRules(Modding.ModSieges.Siege siege) : this(siege.Id, siege.Title, siege.Note, true, false)
          => ModSiege = siege;

        /// <summary>
        /// The optional flags default to hosted, thrown and pole weapons on, and nothing handed
        /// out.
        /// </summary>
        ArenaRules(string id, string title, string note, bool ranged, bool sides, bool hosted = true, bool throws = true, bool issued = false, bool pikes = true)
        { Pikes = pikes; Issued = issued; Hosted = hosted; Id = id; Title = title; Note = note; Ranged = ranged; Sides = sides; Throws = throws; }

        /// <summary>The default, for an arena that names no rules.</summary>
        public static readonly ArenaRules FreeForAll = new ArenaRules("ffa", "Free for all", "Everybody against everybody.", true, false);

        /// <summary>
        /// No ranged and no thrown weapons; pole weapons stay.
        /// </summary>
        public static readonly ArenaRules Duel = new ArenaRules("duel", "Duel", "Everybody against everybody, no bows, crossbows or throwing.", false, false, throws: false);

        /// <summary>Two sides in rounds, without pole weapons.</summary>
        public static readonly ArenaRules Skirmish = new ArenaRules("skirmish", "Skirmish", "Two sides in rounds; the fallen watch until the next.", true, true, pikes: false);

        /// <summary>One against one, for the player's rank; never hosted.</summary>
        public static readonly ArenaRules Ranked = new ArenaRules("ranked", "Ranked duel", "One against one, first to three rounds, for your rank.", false, true, hosted: false);

        public static readonly ArenaRules Siege = new ArenaRules("siege", "Peasant siege", "Hold Šášov gate by gate against the peasants; the fallen come back at the next line.", true, false);

        /// <summary>
        /// Weapons handed out, with ranged and thrown ones off.
        /// </summary>
        public static readonly ArenaRules Gunfight = new ArenaRules("gunfight", "Gunfight", "Two sides in rounds, everybody handed the same guns; the fallen watch until the next.", false, true, throws: false, issued: true);

        public static readonly ArenaRules Chest = new ArenaRules("chest", "Capture the chest", "Two sides: steal the other's goods and bring them to your own chest; sides drawn afresh every round.", true, true);

        /// <summary>Ours, all of them, in the order they are offered.</summary>
        static readonly ArenaRules[] Ours = { FreeForAll, Duel, Skirmish, Ranked, Siege, Gunfight, Chest };

        /// <summary>Every set there is: ours, and the mods' sieges after them, built on first use.</summary>
        static ArenaRules[] _all;
        /// <summary>
        /// A set's position in All is its Code, which match announcements carry: ours come first in
        /// a fixed order, so mods never shift their codes. A set missing from All gets code 255,
        /// which Of reads as free for all unless All holds more than 255 sets.
        /// </summary>
        public static ArenaRules[] All
        {
            get
            {
                if(_all != null) return _all;
                // Touched before the mods' sieges are listed, for what reading it does.
                _ = Modding.Mods.Loaded;
                var list = new System.Collections.Generic.List<ArenaRules>(Ours);
                foreach(var siege in Modding.ModSieges.Sieges) list.Add(new ArenaRules(siege));
                // Kept until Forget or a domain reload.
                return _all = list.ToArray();
            }
        }

        /// <summary>Forgets the list, so it is built again with the mods loaded since; the current rules are kept where they still exist.</summary>
        public static void Forget()
        {
            // By id, since the rebuilt list holds new instances for the mods' sieges.
            var id = Current?.Id;
            _all = null;
            // Rules no longer there fall back to free for all.
            Current = (id != null ? Find(id) : null) ?? FreeForAll;
        }

        /// <summary>The rules in force.</summary>
        public static ArenaRules Current { get; set; } = FreeForAll;

        /// <summary>Whether the current rules are a siege.</summary>
        public static bool IsSiege => Current.IsSiegeRules;

        /// <summary>Whether these are siege rules, ours or a mod's.</summary>
        public bool IsSiegeRules => this == Siege || ModSiege != null;

        /// <summary>Whether the current rules are the ranked duel.</summary>
        public static bool IsRanked => Current == Ranked;

        /// <summary>The index a match announcement carries.</summary>
        public byte Code => (byte)Array.IndexOf(All, this);

        /// <summary>The set with the code a match announcement names, or free for all where there is none.</summary>
        public static ArenaRules Of(int code) => code >= 0 && code < All.Length ? All[code] : FreeForAll;

        /// <summary>The set with the given id, ignoring case, or null.</summary>
        public static ArenaRules Find(string id)
        {
            // Trimmed and ignoring case; the first match wins, so a mod siege sharing an id with
            // one of ours is never found by it.
            foreach(var rules in All)
                if(string.Equals(rules.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase)) return rules;
            return null;
        }

        /// <summary>Whether the current rules offer a kind of weapon.</summary>
        public static bool Offers(int weapon)
          => (Current.Ranged || !BrawlKit.Ranged(weapon)) && (Current.Throws || !BrawlKit.Thrown(weapon)) && (Current.Pikes || !BrawlKit.Pike(weapon));

        /// <summary><see cref="RuntimeInitializeOnLoadMethodAttribute"/> per domain reload: a duel must not carry over into a game of free for all.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        { Current = FreeForAll; _all = null; }
    }
}
