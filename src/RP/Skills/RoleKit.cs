using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;
using RP.Util;

namespace RP.Skills
{
    /// <summary>What a role starts with: skill floors, things, starting items and one-off keys.</summary>
    public sealed class RoleKit
    {
        public string Id, NameSk;
        public readonly Dictionary<SkillId, int> Skills = new Dictionary<SkillId, int>();
        public readonly List<string> Things = new List<string>();
        public readonly List<ItemStack> Items = new List<ItemStack>();
        public readonly List<string> Keys = new List<string>();
    }

    /// <summary>What one grant hands out: the account and role, the starting money and the kit;
    /// a reissue carries no money.</summary>
    public sealed class KitGrant
    {
        public string Account, Role;
        public int StartMoney;
        public RoleKit Kit;
        public bool Reissue;
    }

    /// <summary>The role kits as the master's books keep them: which accounts were granted, the
    /// starting purse, the roles with a kit to grant.</summary>
    public sealed class RoleKits
    {
        public int StartMoney { get; private set; } = 100;
        readonly Dictionary<string, RoleKit> _roles;
        public IReadOnlyDictionary<string, RoleKit> Roles => _roles;

        public RoleKits() : this(new Dictionary<string, RoleKit>(StringComparer.Ordinal)) { }

        readonly HashSet<string> _granted = new HashSet<string>(StringComparer.Ordinal);
        RoleKits(Dictionary<string, RoleKit> roles) { _roles = roles; }

        // The net copies the rules for its own ledger: the kits the game authored, nothing granted.
        public RoleKits NewLedger() => new RoleKits(_roles) { StartMoney = StartMoney };

        public static RoleKits Parse(string json) => Parse(JObject.Parse(json));
        public static RoleKits Parse(JObject o)
        {
            // A file with no "startMoney" keeps the purse at 100.
            var k = new RoleKits { StartMoney = Js.Int(o, "startMoney", 100) };
            foreach (var p in Js.Obj(o, "roles"))
            {
                var r = new RoleKit { Id = p.Key, NameSk = Js.Str(p.Value, "sk", p.Key) };
                foreach (var s in Js.Obj(p.Value, "skills"))
                    if (SkillRules.TryParse(s.Key, out var sid)) r.Skills[sid] = (int)s.Value;
                r.Things.AddRange(Js.Strings(p.Value, "things"));
                foreach (var jt in Js.Arr(p.Value, "items"))
                    if (jt is JArray it && it.Count >= 2) r.Items.Add(new ItemStack((string)it[0], (int)it[1]));
                r.Keys.AddRange(Js.Strings(p.Value, "keys"));
                k._roles[r.Id] = r;
            }
            return k;
        }

        public RoleKit Kit(string role) => role != null && _roles.TryGetValue(role, out var k) ? k : null;
        public bool WasGranted(string account) => account != null && _granted.Contains(account);

        /// <summary>The starting kit and purse, at most once per account: the account is
        /// remembered on the master's books.</summary>
        public KitGrant TryGrant(string account, string role, ActorSkills skills = null)
        {
            var kit = Kit(role);
            // An unknown role or an empty account returns null before the account is marked, so a
            // bad role name doesn't use up the one grant.
            if (kit == null || string.IsNullOrEmpty(account) || _granted.Contains(account)) return null;
            // The account is marked before the skills are applied. The once-per-account rule holds
            // even if whoever takes the grant never hands it out.
            _granted.Add(account);
            ApplySkills(kit, skills);
            return new KitGrant { Account = account, Role = role, StartMoney = StartMoney, Kit = kit };
        }

        /// <summary>Once more on demand: the items and the floors, not the money.</summary>
        public KitGrant Reissue(string account, string role, ActorSkills skills = null)
        {
            var kit = Kit(role);
            if (kit == null) return null;
            ApplySkills(kit, skills);
            // A reissue neither checks nor marks the account, so it can repeat. Only the money is
            // withheld.
            return new KitGrant { Account = account, Role = role, StartMoney = 0, Kit = kit, Reissue = true };
        }

        static void ApplySkills(RoleKit kit, ActorSkills skills)
        {
            if (skills == null) return;
            // AtLeast only raises, so a kit floor never lowers a skill already above it.
            foreach (var s in kit.Skills) skills.AtLeast(s.Key, s.Value);
        }

        public JArray Snapshot()
        {
            var names = new List<string>(_granted);
            // Sorted so the same set of accounts always saves in the same order.
            names.Sort(StringComparer.Ordinal);
            return new JArray(names);
        }
        public void Restore(JToken t)
        {
            // Cleared first, so a token that isn't an array leaves nobody granted.
            _granted.Clear();
            if (t is JArray a) foreach (var x in a) _granted.Add((string)x);
        }
    }
}
