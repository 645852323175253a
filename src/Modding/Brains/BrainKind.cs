/*
 * Decides which NPC brains a mod override applies to, using the override's "for" clause. Read
 * parses that JSON into kit, side, tuning and name lists plus a role bitmask, and reports bad
 * entries. Write and Describe turn the same state back into JSON or readable text. Of takes a
 * snapshot of one brain as Facts, and Fits checks that snapshot against every category. An empty
 * category lets anything through.
 */
using System.Collections.Generic;
using static Core.Enums;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;

namespace Modding.Brains
{
    /// <summary>
    /// Which brains an override answers, read from its <i>for</i> clause: by kit, side,
    /// tuning, name and role. Entries are trimmed and matched without regard to case.
    /// </summary>
    public sealed class BrainKind
    {
        /// <summary>
        /// Kits, Tunings and Names accept any non-blank word. Sides is checked against SideNames
        /// and roles against RoleNames.
        /// </summary>
        public readonly List<string> Kits = new List<string>();
        public readonly List<string> Sides = new List<string>();
        public readonly List<string> Tunings = new List<string>();
        public readonly List<string> Names = new List<string>();

        /// <summary>No role bit set means any role fits; otherwise one matching bit is enough.</summary>
        public Role Roles;

        /// <summary>Whether <see cref="Of"/> reads the brain's object name.</summary>
        public static bool NeedNames;

        /// <summary>
        /// When this is true, Fits passes every brain and Describe prints "everybody".
        /// </summary>
        public bool Everybody => Kits.Count == 0 && Sides.Count == 0 && Tunings.Count == 0 && Names.Count == 0 && Roles == Role.None;

        public bool Fits(in Facts f)
        {
            // A brain must pass every category, but within one category a single matching entry is
            // enough. For example, with Kits ["archer"] and no sides, kit "Archer" on any side
            // fits.
            return Any(Kits, f.Kit) && Any(Sides, f.Side) && Any(Tunings, f.Tuning)
                && Any(Names, f.Name) && (Roles == Role.None || (Roles & f.Roles) != 0);
        }

        private static bool Any(List<string> list, string value)
        {
            if (list.Count == 0) return true;
            // A missing fact fails a non-empty list. This is why Names never match unless
            // NeedNames was set before Of ran.
            if (value == null) return false;
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], value, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Reads the <i>for</i> object. Any names it cannot place are added to <paramref name="problems"/>.</summary>
        public void Read(JObject o, List<string> problems)
        {
            // Read only appends: the lists get new entries and Roles gets new bits, so reading
            // twice adds to what is already there.
            Words(o, "kits", Kits, null, problems);
            Words(o, "sides", Sides, SideNames, problems);
            Words(o, "tunings", Tunings, null, problems);
            Words(o, "names", Names, null, problems);
            var roles = new List<string>();
            Words(o, "roles", roles, RoleNames, problems);
            // The role's bit is its index in RoleNames. For example, "rider" is index 3, so 1 << 3
            // = 8, which is Role.Rider. Words has already dropped any unknown role, so FindIndex
            // is not -1 here.
            foreach (var r in roles) Roles |= (Role)(1 << System.Array.FindIndex(RoleNames, n => string.Equals(n, r, System.StringComparison.OrdinalIgnoreCase)));
        }

        private static void Words(JObject o, string key, List<string> into, string[] known, List<string> problems)
        {
            JToken t = o[key];
            // A missing or null key leaves the list unchanged and reports no problem.
            if (t == null || t.Type == JTokenType.Null) return;
            JArray a = t as JArray;
            if (a == null) { problems.Add($"for.{key} is a list of names"); return; }
            foreach (JToken w in a)
            {
                // A non-string or blank entry is reported and skipped, and the rest of the array
                // is still read.
                if (w.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)w)) { problems.Add($"for.{key}: every entry is a name"); continue; }
                string s = ((string)w).Trim();
                // Unknown names are reported along with every allowed name. Accepted names keep
                // the mod's own spelling.
                if (known != null && System.Array.FindIndex(known, n => string.Equals(n, s, System.StringComparison.OrdinalIgnoreCase)) < 0)
                    problems.Add($"for.{key}: no \"{s}\" ({string.Join(", ", known)})");
                else into.Add(s);
            }
        }

        /// <summary>The <i>for</i> clause as an object, leaving out empty parts.</summary>
        public JObject Write()
        {
            JObject o = new JObject();
            // Empty lists are left out, so an Everybody kind writes an empty object.
            void Put(string key, List<string> list) { if (list.Count > 0) o[key] = new JArray(list); }
            Put("kits", Kits);
            Put("sides", Sides);
            if (Roles != Role.None)
            {
                JArray a = new JArray();
                // Roles are written as names in bit order, not in the order they were read.
                for (int i = 0; i < RoleNames.Length; i++) if ((Roles & (Role)(1 << i)) != 0) a.Add(RoleNames[i]);
                o["roles"] = a;
            }
            Put("tunings", Tunings);
            Put("names", Names);
            return o;
        }

        public string Describe()
        {
            // Each non-empty part is joined with "; ", for example "kits a, b; roles guard,
            // rider".
            if (Everybody) return "everybody";
            var parts = new List<string>();
            if (Kits.Count > 0) parts.Add("kits " + string.Join(", ", Kits));
            if (Sides.Count > 0) parts.Add("sides " + string.Join(", ", Sides));
            if (Roles != Role.None)
            {
                var names = new List<string>();
                for (int i = 0; i < RoleNames.Length; i++) if ((Roles & (Role)(1 << i)) != 0) names.Add(RoleNames[i]);
                parts.Add("roles " + string.Join(", ", names));
            }
            if (Tunings.Count > 0) parts.Add("tunings " + string.Join(", ", Tunings));
            if (Names.Count > 0) parts.Add("names " + string.Join(", ", Names));
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Every role word <i>for</i> answers to, in <see cref="Role"/>'s bit order.
        /// </summary>
        public static readonly string[] RoleNames = { "lawman", "guard", "archer", "rider", "leader", "band", "villager", "knight", "unarmed" };

        /// <summary>The side names, in <see cref="Faction"/>'s own order.</summary>
        public static readonly string[] SideNames = System.Enum.GetNames(typeof(Faction));

        private static readonly Dictionary<NpcTuning, string> TuningNames = new Dictionary<NpcTuning, string>();

        /// <summary>
        /// What a match is about, read off a brain. Tuning names are remembered per tuning asset.
        /// </summary>
        public static Facts Of(NpcBrain brain)
        {
            // A brain with no tuning of its own falls back to its faction's tuning. With no tuning
            // at all, Tuning stays null.
            NpcTuning tuning = brain.tuning != null ? brain.tuning : NpcTuning.For(brain.faction);
            string tn = null;
            // The first lookup for a tuning asset stores its name, and later lookups return the
            // stored string.
            if (tuning != null && !TuningNames.TryGetValue(tuning, out tn))
            {
                TuningNames[tuning] = tn = ((UnityEngine.Object)tuning).name;
            }
            // A faction value outside SideNames gives a null Side, and a null Side fails any sides
            // list.
            int side = (int)brain.faction;
            Role r = Role.None;
            if (brain.IsLawman) r |= Role.Lawman;
            if (brain.OnGuardDuty) r |= Role.Guard;
            if (brain.IsRangedFighter) r |= Role.Archer;
            if (brain.Riding != null) r |= Role.Rider;
            if (brain.Band != null)
            {
                r |= Role.Band;
                // A band's leader gets both the Band and Leader bits.
                if (brain.Band.Leader == brain) r |= Role.Leader;
            }
            // Villager means the brain's object carries an NpcSchedule component.
            if (brain.TryGetComponent<NpcSchedule>(out _)) r |= Role.Villager;
            if (brain.station == NpcKit.Rank.Noble) r |= Role.Knight;
            if (!brain.IsArmed) r |= Role.Unarmed;
            return new Facts
            {
                Kit = brain.KitName,
                Side = side >= 0 && side < SideNames.Length ? SideNames[side] : null,
                Tuning = tn,
                Name = NeedNames ? ((UnityEngine.Object)brain).name : null,
                Roles = r,
            };
        }

        /// <summary>One brain's side in a match: its kit, its faction, its tuning, its name and what it does.</summary>
        public struct Facts
        {
            public string Kit;
            public string Side;
            public string Tuning;
            public string Name;
            public Role Roles;
        }

        [System.Flags]
        public enum Role
        {
            /// <summary>
            /// The bit order must match RoleNames, because Read, Write and Describe convert between
            /// names and bits by index.
            /// </summary>
            None = 0, Lawman = 1, Guard = 2, Archer = 4, Rider = 8,
            Leader = 16, Band = 32, Villager = 64, Knight = 128, Unarmed = 256,
        }
    }
}
