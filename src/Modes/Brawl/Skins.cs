using System.Collections.Generic;

namespace Modes.Brawl
{
    /// <summary>
    /// Recrafts of one weapon, grouped into families. A family counts as one weapon for unlocking,
    /// and its first member stands for it.
    /// </summary>
    public static class Skins
    {
        /// <summary>
        /// Members are kept in order; the first is the family's face.
        /// </summary>
        sealed class Family
        {
            public string Name;
            public string[] Members;
        }

        /// <summary>
        /// A weapon listed in two families belongs to the first one found.
        /// </summary>
        static readonly Family[] Families =
        {
            new Family { Name = "Dagger",           Members = new[] { "RondelDagger", "Knife", "TableKnife", "BallockDagger", "Baselard", "DaggerWaster" } },
            new Family { Name = "Longsword",        Members = new[] { "Longsword", "Noblelongsword", "Federschwert", "LongswordWaster" } },
            new Family { Name = "Shortsword",       Members = new[] { "Shortsword", "Nobleshortsword", "ShortswordWaster" } },
            new Family { Name = "Mace",             Members = new[] { "Mace", "Noblemace", "WoodenMace" } },
            new Family { Name = "Club",             Members = new[] { "Club", "Cudgel", "StuddedClub" } },
            new Family { Name = "Hand axe",         Members = new[] { "Handaxe", "Hatchet" } },
            new Family { Name = "Skinning knife",   Members = new[] { "Skinningknife", "Nobleskinningknife" } },
            new Family { Name = "Spear",            Members = new[] { "Spear", "Noblespear", "PaddedSpear" } },
            new Family { Name = "Halberd",          Members = new[] { "Halberd", "SerpentHalberd" } },
            new Family { Name = "Bill",             Members = new[] { "Bill", "Billhook" } },
            new Family { Name = "Poleaxe",          Members = new[] { "Poleaxe", "Noblepoleaxe" } },
            new Family { Name = "Polehammer",       Members = new[] { "Polehammer", "DevPolehammer" } },
            new Family { Name = "Recurve bow",      Members = new[] { "StrongBow", "CrowBow" } },
            new Family { Name = "Saber",            Members = new[] { "Saber", "InlaidSaber" } },
        };

        // The level a weapon needs; any weapon not listed needs level 1.
        static readonly Dictionary<string, int> Levels = new Dictionary<string, int>
        {
            ["BallockDagger"] = 3, ["Baselard"] = 6, ["StuddedClub"] = 5,
            ["Noblelongsword"] = 60, ["Nobleshortsword"] = 60, ["Noblemace"] = 60,
            ["Noblepoleaxe"] = 60, ["Noblespear"] = 60, ["Nobleskinningknife"] = 60,
            ["InlaidSaber"] = 30,
            // Never reached by level.
            ["DevPolehammer"] = int.MaxValue,
        };

        static Family Of(int weapon)
        {
            // An out-of-range index gives a null id, which matches no family, so the weapon stands
            // alone.
            string id = weapon >= 0 && weapon < BrawlKit.Weapons.Length ? BrawlKit.Weapons[weapon] : null;
            foreach (var f in Families) if (System.Array.IndexOf(f.Members, id) >= 0) return f;
            return null;
        }

        /// <summary>Every member of the weapon's family, the weapon itself when it stands alone.</summary>
        public static List<int> Members(int weapon)
        {
            var all = new List<int>();
            var family = Of(weapon);
            if (family == null) { all.Add(weapon); return all; }
            foreach (var id in family.Members)
            {
                // Members missing from BrawlKit.Weapons are skipped, and the rest keep their
                // family order.
                int i = System.Array.IndexOf(BrawlKit.Weapons, id);
                if (i >= 0) all.Add(i);
            }
            return all;
        }

        /// <summary>
        /// The family without the members hidden from a player holding these; the weapon itself
        /// always stays.
        /// </summary>
        public static List<int> Members(int weapon, ICollection<string> held)
        {
            var all = Members(weapon);
            // The asked-for weapon is exempt, so the list is never emptied by hiding.
            all.RemoveAll(m => m != weapon && Grants.HiddenFrom(held, BrawlKit.Weapons[m]));
            return all;
        }

        public static int Count(int weapon) => Members(weapon).Count;
        public static int Count(int weapon, ICollection<string> held) => Members(weapon, held).Count;

        /// <summary>The first member, which stands for the family.</summary>
        public static int Face(int weapon) => Members(weapon)[0];

        /// <summary>
        /// A weapon outside any family is its own face.
        /// </summary>
        public static bool IsFace(int weapon) => Face(weapon) == weapon;

        public static string FamilyName(int weapon)
        {
            var family = Of(weapon);
            // A weapon outside any family shows under its own name.
            return family?.Name ?? BrawlKit.WeaponName(weapon);
        }

        public static int Level(int weapon)
        {
            if (weapon < 0 || weapon >= BrawlKit.Weapons.Length) return 1;
            // Without knowing who asks, a granted weapon can never be reached by level.
            if (Grants.Given(BrawlKit.Weapons[weapon])) return int.MaxValue;
            return Levels.TryGetValue(BrawlKit.Weapons[weapon], out var l) ? l : 1;
        }

        /// <summary>
        /// The level a player holding these needs: a granted weapon is open at level 1 to those it
        /// opens for and shut to everyone else; a weapon already held needs level 1.
        /// </summary>
        public static int Level(int weapon, ICollection<string> held)
        {
            // The grant test comes before the held test, so holding a granted weapon does not open
            // it unless the grant does.
            if (weapon >= 0 && weapon < BrawlKit.Weapons.Length && Grants.Given(BrawlKit.Weapons[weapon]))
                return !Grants.Opens(held, BrawlKit.Weapons[weapon]) ? int.MaxValue : 1;
            // A null held falls through to the level table.
            if (weapon >= 0 && weapon < BrawlKit.Weapons.Length && held is not null && held.Contains(BrawlKit.Weapons[weapon]))
                return 1;
            return Level(weapon);
        }
    }
}
