using System;
using System.Collections.Generic;

namespace Zenrilin
{
    /// <summary>
    /// Everything the Zenrilin tool can put in the world, as names instead of numbers.
    ///
    /// People, beasts and the campfire are fixed tables. Rows of other kinds are
    /// filed in with <see cref="AddThing"/>, and every entry can be found by its id.
    ///
    /// No engine types. A test may hold this without the engine behind it.
    /// </summary>
    public sealed class ZenrilinPalette
    {
        /// <summary>
        /// Release and Bolt are not read anywhere in this class.
        /// </summary>
        public const string Release = "release";
        public const string Bolt = "bolt";

        /// <summary>
        /// Of lists Person and Beast only from the fixed tables. The other kinds are listed only
        /// from rows filed with AddThing, so FireEntry can be found by id but Of never lists it.
        /// </summary>
        public enum Kind : byte { Person, Beast, Weapon, Armour, Item, Fire }

        /// <summary>A set of stats for a generated man, by how seasoned he is.</summary>
        public struct Tier
        {
            public string Name;
            public float Skill, Courage, Aggression, Discipline, Awareness, Loyalty, Chivalry, Variety;
        }

        /// <summary>
        /// Entry.Tier and ZenrilinSpawn.Tier are indexes into this table, and ZenrilinBook.Read clamps a
        /// stored tier to 0..Length-1. Reordering the rows changes what saved tiers mean.
        /// </summary>
        public static readonly Tier[] Tiers =
        {
            new Tier { Name = "Green",   Skill = 0.30f, Courage = 0.45f, Aggression = 0.60f, Discipline = 0.20f, Awareness = 0.55f, Loyalty = 0.40f, Chivalry = 0.05f, Variety = 0.50f },
            new Tier { Name = "Trained", Skill = 0.55f, Courage = 0.60f, Aggression = 0.50f, Discipline = 0.60f, Awareness = 0.65f, Loyalty = 0.70f, Chivalry = 0.20f, Variety = 0.35f },
            new Tier { Name = "Veteran", Skill = 0.78f, Courage = 0.75f, Aggression = 0.60f, Discipline = 0.70f, Awareness = 0.70f, Loyalty = 0.75f, Chivalry = 0.30f, Variety = 0.25f },
            new Tier { Name = "Elite",   Skill = 0.94f, Courage = 0.90f, Aggression = 0.60f, Discipline = 0.85f, Awareness = 0.75f, Loyalty = 0.90f, Chivalry = 0.60f, Variety = 0.20f },
        };

        /// <summary>The sides a man may be put on.</summary>
        public static readonly string[] Sides = { "Soldier", "Bandit", "Civilian" };

        /// <summary>The hours a game master may set.</summary>
        public static readonly int[] Hours = { 6, 9, 12, 16, 19, 23 };

        /// <summary>The weathers a game master may set.</summary>
        public static readonly string[] Weathers = { "Clear", "Cloudy", "Overcast", "Rain", "Storm", "Fog" };

        /// <summary>
        /// The fixed entries go in before any AddThing call, so AddThing refuses a content id of
        /// "fire" or of any person or beast id.
        /// </summary>
        public ZenrilinPalette()
        {
            _byId[FireEntry.Id] = FireEntry;
            foreach (var e in People) _byId[e.Id] = e;
            foreach (var e in Beasts) _byId[e.Id] = e;
        }

        private readonly List<Entry> _things = new List<Entry>();
        /// <summary>
        /// Ids match case-sensitively, so "Horse" does not find "horse".
        /// </summary>
        private readonly Dictionary<string, Entry> _byId = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>
        /// The rows filed in with <see cref="AddThing"/>, in the order they came.
        /// </summary>
        public IReadOnlyList<Entry> Things => _things;

        /// <summary>
        /// Files one row under its kind, with its content as its id. A row with no
        /// content, or with an id already taken, is not added and null is returned.
        /// </summary>
        public Entry AddThing(Kind kind, string content, string label)
        {
            // Refusing a taken id keeps the first row under that id and keeps Things free of
            // duplicates.
            if (string.IsNullOrEmpty(content) || _byId.ContainsKey(content)) return null;
            // The label falls back to the content id, so every row has something to show.
            var e = new Entry { Id = content, Label = string.IsNullOrEmpty(label) ? content : label, Kind = kind, Content = content };
            _things.Add(e);
            _byId[content] = e;

            return e;
        }

        public Entry Find(string id)
        {
            // The null check returns null instead of letting the dictionary throw on a null key.
            return id != null && _byId.TryGetValue(id, out var e) ? e : null;
        }

        /// <summary>
        /// The entries of one kind, in the order they should be offered in.
        ///
        /// <paramref name="into"/> is emptied and refilled rather than handed out,
        /// so a caller can keep one list and lend it here.
        /// </summary>
        public void Of(Kind kind, List<Entry> into)
        {
            into.Clear();
            // A row filed with Kind.Person or Kind.Beast can be found by id but is never listed
            // here, because these two kinds return before the filed rows are read.
            if (kind == Kind.Person) { into.AddRange(People); return; }
            if (kind == Kind.Beast) { into.AddRange(Beasts); return; }

            foreach (var e in _things)
                if (e.Kind == kind) into.Add(e);
        }

        /// <summary>
        /// A side told by word, under its own spelling; the case may be loose.
        /// Null when it names none.
        /// </summary>
        public static string SideOf(string word)
        {
            if (string.IsNullOrEmpty(word)) return null;
            // The compare ignores case, but the table's spelling is returned, so "bandit" gives
            // "Bandit".
            foreach (string s in Sides)
                if (string.Equals(s, word, StringComparison.OrdinalIgnoreCase)) return s;

            return null;
        }

        /// <summary>
        /// The label of the person entry with this kit, or the kit itself when no
        /// entry has it, so an unknown kit is still shown rather than hidden.
        /// </summary>
        public static string KitLabel(string kit)
        {
            // A null kit matches no entry and gives "".
            foreach (var e in People)
                if (e.Kit == kit) return e.Label;

            return kit ?? "";
        }

        /// <summary>
        /// The kit this word names, when it is one of <see cref="Kits"/> spelled
        /// exactly. Null when it names none.
        /// </summary>
        public static string KitOf(string word)
        {
            if (string.IsNullOrEmpty(word)) return null;
            // Unlike SideOf, the case must match exactly, so "Knight" is not a kit.
            foreach (string k in Kits)
                if (string.Equals(k, word, StringComparison.Ordinal)) return k;

            return null;
        }

        private static Entry Person(string id, string label, string kit, string side, byte tier)
        {
            return new Entry { Id = id, Label = label, Kit = kit, Side = side, Tier = tier, Kind = Kind.Person };
        }

        private static Entry Beast(string id, string label)
        {
            return new Entry { Id = id, Label = label, Beast = id, Kind = Kind.Beast };
        }

        /// <summary>
        /// Every Kit here appears in Kits, and every Tier is 0..3, a valid index into Tiers. This
        /// order is the order Of offers them in.
        /// </summary>
        public static readonly Entry[] People =
        {
            Person("peasant", "Peasant", "peasant", "Civilian", 0),
            Person("hunter", "Hunter", "hunter", "Civilian", 1),
            Person("militia", "Militiaman", "militia", "Soldier", 1),
            Person("watchman", "Watchman", "watchman", "Soldier", 1),
            Person("soldier", "Man-at-Arms", "garrison_soldier", "Soldier", 1),
            Person("shieldman", "Shieldman", "shieldman", "Soldier", 1),
            Person("guard", "Castle Guard", "garrison_guard", "Soldier", 2),
            Person("crossbowman", "Crossbowman", "garrison_crossbowman", "Soldier", 2),
            Person("marksman", "Marksman", "marksman", "Soldier", 2),
            Person("manatarms", "Mounted Man-at-Arms", "manatarms", "Soldier", 2),
            Person("knight", "Knight", "knight", "Soldier", 3),
            Person("highwayman", "Highwayman", "highwayman", "Bandit", 0),
            Person("bowman", "Bandit bowman", "highwayman_bow", "Bandit", 0),
            Person("brigand", "Brigand", "brigand", "Bandit", 1),
            Person("mercenary", "Mercenary", "mercenary", "Bandit", 2),
            Person("hiredbow", "Hired crossbowman", "crossbowman", "Bandit", 2),
            Person("veteran", "Veteran", "veteran", "Bandit", 2),
        };

        /// <summary>
        /// Each id is also the Beast value. These ids share the lookup with People, and the
        /// constructor files beasts last, so a clashing id would hide the person.
        /// </summary>
        public static readonly Entry[] Beasts =
        {
            Beast("horse", "Horse"),
            Beast("boar", "Wild boar"),
            Beast("pigs", "Pigs"),
            Beast("sheep", "Sheep"),
            Beast("goats", "Goats"),
            Beast("cattle", "Cattle"),
            Beast("greycattle", "Grey cattle"),
            Beast("chickens", "Chickens"),
            Beast("ducks", "Ducks"),
            Beast("geese", "Geese"),
        };

        /// <summary>The player-usable kits of the base game.</summary>
        public static readonly string[] Kits =
        {
            "peasant", "hunter", "militia", "watchman", "garrison_soldier", "shieldman",
            "garrison_guard", "garrison_crossbowman", "marksman", "manatarms", "knight",
            "highwayman", "highwayman_bow", "brigand", "mercenary", "crossbowman", "veteran",
        };

        public static readonly Entry FireEntry = new Entry { Id = "fire", Label = "Campfire", Kind = Kind.Fire };

        public sealed class Entry
        {
            /// <summary>
            /// An Entry whose kind is never set counts as a person.
            /// </summary>
            public Kind Kind = Kind.Person;

            /// <summary>The id the entry is found under.</summary>
            public string Id;

            public string Label;

            /// <summary>
            /// Kind.Person only. Which kit a man is built from, spelled the game's own way.
            /// </summary>
            public string Kit;

            /// <summary>
            /// Kind.Person only. Which side a man of this entry is put on ("Soldier",
            /// "Bandit", "Civilian").
            /// </summary>
            public string Side;

            /// <summary>
            /// Kind.Person only. An index into <see cref="ZenrilinPalette.Tiers"/>; 0 green,
            /// 1 trained, 2 veteran, 3 elite.
            /// </summary>
            public byte Tier;

            /// <summary>Kind.Beast only. Which beast.</summary>
            public string Beast;

            /// <summary>Rows filed with <see cref="ZenrilinPalette.AddThing"/> only. Their content id.</summary>
            public string Content;
        }
    }

}
