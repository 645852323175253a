/*
 * Decides which restricted things an account may see or use, and adjusts levels for certain keys.
 * Keys reach it from the local login list (Heard), a separately delivered list (HeldTo), and
 * per-account lists (HeardOf). WithBound then adds keys that are statically bound to a steamid,
 * along with royal guard membership. Mine and Of build the key collection for the local player or
 * a given slot. Opens, HiddenFrom and Has turn the key from NeededFor into yes or no. All sets are
 * cleared on a Unity subsystem reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Net;
using Newtonsoft.Json.Linq;

namespace Modes.Brawl
{
    // Keys that open restricted things, per account.
    public static class Grants
    {
        public const string Dev         = "dev";
        public const string RoyalGuard  = "royalguard";
        public const string Zenrilin        = "zenrilin";
        public const int GuardLevel     = 100;

        static readonly string[] RoyalGuards = {
            "76561190000000001",
            "76561190000000002",
            "76561190000000003",
        };

        // Keys given to one steamid.
        static readonly Dictionary<string, string> Bound = new Dictionary<string, string> {
            {"crowbow",         "76561190000000004"},
            {"kranok",          "76561190000000005"},
            {"backbanner",      "76561190000000005"},
            {"heresy",          "76561190000000006"},
            {"nakedmaul",       "76561190000000007"},
            {"Momiji",          "76561190000000005"},
            {"maul",            "76561190000000008"},
            {"serpenthalberd",  "76561190000000008"},
            {"Inlay",           "76561190000000009"},
            {"InlaidSaber",     "76561190000000009"},
            {"zenrilin",            "76561190000000010"},
        };

        // A thing whose level is capped for whoever holds the token.
        static readonly Dictionary<string, (string token, int level)> Sooner =
            new Dictionary<string, (string token, int level)> {
                {"Royal purple", ("royalguard", 1)},
            };

        // Thing name → the key that opens it.
        static readonly Dictionary<string, string> Needs = new Dictionary<string, string> {
            {"AlphaBanner",         "alpha"},
            {"MaulBanner",          "maul"},
            {"CrowBow",             "crowbow"},
            {"SerpentHalberd",      "serpenthalberd"},
            {"Inlay",               "dev"},
            {"Kranok",              "kranok"},
            {"DoubletConfederate",  "royalguard"},
            {"BackBanner",          "backbanner"},
            {"Heresy",              "heresy"},
            {"NakedMaul",           "nakedmaul"},
        };

        // name → the key that opens it. Prefixes that say the same thing.
        public static string NeededFor(string thing)
        {
            // An empty or null name needs no key.
            if (string.IsNullOrEmpty(thing)) return null;
            // Plain strips "(Clone)" so that spawned copies match catalogue names; the Needs
            // lookup itself is case-sensitive.
            thing = Plain(thing);
            if (Needs.TryGetValue(thing, out string token)) return token;
            // Things.DevPouch, Things.DevPouchBack, …
            return thing.StartsWith("Dev") ? Dev : null;
        }

        /// <summary>
        /// Sooner is looked up by the name as given, without Plain. For "Royal purple" at level 5,
        /// holding "royalguard" gives min(5,1), which is 1.
        /// </summary>
        public static int LevelOf(string thing, int level, ICollection<string> held)
        {
            if (thing != null && held != null
                && Sooner.TryGetValue(thing, out var grant)
                && held.Contains(grant.token))
                return Math.Min(level, grant.level);
            return level;
        }

        /// <summary>
        /// Holding the royal guard key raises the level to at least GuardLevel, so 30 becomes 100
        /// and 150 stays 150.
        /// </summary>
        public static int Level(int level, ICollection<string> held)
        {
            if (held == null || !held.Contains(RoyalGuard)) return level;
            return Math.Max(level, GuardLevel);
        }

        /// <summary>
        /// Returns held itself when nothing is missing. Otherwise it returns a fresh
        /// case-insensitive copy with the bound keys added, so the caller's collection is never
        /// modified.
        /// </summary>
        static ICollection<string> WithBound(
            ICollection<string> held,
            string steamid
        )
        {
            if (string.IsNullOrEmpty(steamid)) return held;

            HashSet<string> gave = null;
            foreach (var entry in Bound) {
                if (entry.Value != steamid) continue;
                if (held != null && held.Contains(entry.Key)) continue;
                // The copy is made lazily, only once a missing bound key is found.
                if (gave == null)
                    gave = held != null
                        ? new HashSet<string>(
                            held,
                            StringComparer.OrdinalIgnoreCase)
                        : new HashSet<string>(
                            StringComparer.OrdinalIgnoreCase);
                gave.Add(entry.Key);
            }
            if (Array.IndexOf(RoyalGuards, steamid) >= 0
                && (held == null || !held.Contains(RoyalGuard))) {
                if (gave == null)
                    gave = held != null
                        ? new HashSet<string>(
                            held,
                            StringComparer.OrdinalIgnoreCase)
                        : new HashSet<string>(
                            StringComparer.OrdinalIgnoreCase);
                gave.Add(RoyalGuard);
            }
            return gave ?? held;
        }

        public static bool Given(string thing)
        {
            return NeededFor(thing) != null;
        }

        public static bool HiddenFrom(
            ICollection<string> held,
            string thing
        ) {
            // Hidden means restricted and not opened; things that need no key are never hidden.
            return Given(thing) && !Opens(held, thing);
        }

        public static bool Opens(
            ICollection<string> held,
            string thing
        ) {
            // No key opens everything. Otherwise the dev key opens anything, as do the needed key
            // or the thing's own plain name. A null set opens only unrestricted things.
            string token = NeededFor(thing);
            return token == null || (held != null
                && (held.Contains(Dev)
                    || held.Contains(token)
                    || held.Contains(Plain(thing))));
        }

        public static bool HoldsDev(
            ICollection<string> held
        ) {
            return held != null && held.Contains(Dev);
        }

        // Instantiated things carry Unity's "(Clone)" suffix.
        static string Plain(string name)
        {
            // For example, "Kranok (Clone)" becomes "Kranok".
            int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return cut < 0 ? name : name.Substring(0, cut).Trim();
        }

        public static string Whose(string thing)
        {
            // Gives a label based on the needed key; every key other than the cases listed reads
            // "Given only".
            switch (NeededFor(thing)) {
                case Dev: return "Developer only";
                case "tester": return "Testers only";
                case RoyalGuard: return "Royal Guards only";
                default: return "Given only";
            }
        }

        /// <summary>
        /// Null means no answer has come yet. Mine treats an empty set the same way.
        /// </summary>
        static HashSet<string> _held;

        // Local login only.
        static readonly HashSet<string> Own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scratch set reused by Mine. Because WithBound may hand it back unchanged, a result from
        /// Mine can change on the next call.
        /// </summary>
        static readonly HashSet<string> Both = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Per-player grants, keyed by Net.PlayerSlot.Account.
        static readonly Dictionary<string, HashSet<string>> ByAccount =
            new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Uses the login list, the delivered list, or their union, depending on which ones are
        /// non-empty, then adds the steam-bound keys.
        /// </summary>
        public static ICollection<string> Mine {
            get {
                // A local dev gets only the dev key, which Opens treats as opening everything.
                if (Progression.LocalDev) return new[] { Dev };
                if (_held == null || _held.Count == 0)
                    return WithBound(Own, LocalSteam());
                if (Own.Count == 0)
                    return WithBound(_held, LocalSteam());
                Both.Clear();
                Both.UnionWith(Own);
                if (_held != null) Both.UnionWith(_held);
                return WithBound(Both, LocalSteam());
            }
        }

        static string LocalSteam() {
            // A zero id means there is no steam identity, so nothing is bound.
            ulong id = Net.Session.LocalIdentity.SteamId();
            return id == 0 ? null : id.ToString(CultureInfo.InvariantCulture);
        }

        // The login's own list.
        public static void Heard(Newtonsoft.Json.Linq.JToken grants)
        {
            Fill(Own, grants);
        }

        // `grants == null` means no answer yet.
        public static void HeldTo(IEnumerable<string> grants) {
            // Copied into a case-insensitive set, so later changes to the argument are not seen.
            _held = grants == null ? null
                : new HashSet<string>(grants, StringComparer.OrdinalIgnoreCase);
        }

        // Grants must not survive a game reset.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            // Runs at subsystem registration, so grants are cleared even when domain reload is
            // skipped.
            Own.Clear();
            Both.Clear();
            _held = null;
            ByAccount.Clear();
        }

        public static void HeardOf(string account, Newtonsoft.Json.Linq.JToken grants)
        {
            // Null grants are ignored and keep the previous set, while Fill replaces the contents
            // of an existing set.
            if (string.IsNullOrEmpty(account) || grants == null) return;
            if (!ByAccount.TryGetValue(account, out var set))
                ByAccount[account] = set =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Fill(set, grants);
        }

        /// <summary>
        /// Unlike Mine, a local slot uses only the login list, not the delivered one.
        /// </summary>
        public static ICollection<string> Of(PlayerSlot who) {
            if (who == null) return null;
            if (Progression.IsDev(who)) return new[] { Dev };
            if (who.IsLocal) return WithBound(Own, LocalSteam());
            ICollection<string> grants =
                who.Account != null && ByAccount.TryGetValue(who.Account, out var set)
                    ? set : null;
            // Accounts without a recorded list still receive any steam-bound keys.
            return WithBound(grants, SteamOf(who.Account));
        }

        // Accounts named "steam:<id>" map to a steamid; anything else has none.
        static string SteamOf(string account)
        {
            // For example, "steam:123" yields "123".
            const string prefix = "steam:";
            return account != null && account.StartsWith(prefix, StringComparison.Ordinal)
                ? account.Substring(prefix.Length) : null;
        }

        public static bool Has(PlayerSlot who, string thing)
        {
            return Opens(Of(who), thing);
        }

        static void Fill(HashSet<string> set, Newtonsoft.Json.Linq.JToken grants)
        {
            // Clears first, so a non-array token leaves the set empty.
            set.Clear();
            if (!(grants is Newtonsoft.Json.Linq.JArray array)) return;
            foreach (var t in array) {
                if (t.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
                string s = t.Value<string>();
                // Only strings of 1 to 40 characters are kept.
                if (s != null && s.Length > 0 && s.Length <= 40) set.Add(s);
            }
        }
    }
}
