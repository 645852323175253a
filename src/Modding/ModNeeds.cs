using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Modding
{
    /// <summary>
    /// What one mod needs the others to be.
    ///
    /// <code>
    /// "requires": [
    ///   "UI_Overhaul",
    ///   { "id": "weapon_pack", "version": "2.1" },
    ///   { "id": "weapon_pack", "workshop": 3011292189 }
    /// ]
    /// </code>
    ///
    /// A bare id needs the other mod present (any version). An object can also ask for a least version
    /// and name the Workshop item to get it from.
    /// </summary>
    public static class ModNeeds
    {
        /// <summary>One other mod this one needs.</summary>
        public sealed class Need
        {
            public string Id;
            /// <summary>The least version of it this one works with. Null = any version.</summary>
            public string Version;
            /// <summary>Where to get it on the Workshop when it is missing. 0 = nowhere.</summary>
            public ulong Workshop;

            public override string ToString() => Version == null ? Id : Id + " " + Version;
        }

        /// <summary>What the manifest's "requires" asks for; what can't be read goes into problems.</summary>
        public static List<Need> Read(JObject manifest, List<string> problems)
        {
            var result = new List<Need>();
            // A missing or null "requires" yields an empty list and adds no problem.
            var wanted = manifest?["requires"];
            if (wanted == null || wanted.Type == JTokenType.Null) return result; // none - not an error

            if (!(wanted is JArray list))
            {
                problems?.Add("\"requires\" must be a list [ \"other_mod\", { \"id\": \"other_mod\", \"version\": \"1.2\" } ]");
                return result;
            }

            // Problems number entries from 1, so the first entry is "#1".
            for (var i = 0; i < list.Count; i++)
            {
                var entry = list[i];
                var need = new Need();

                // A bare id needs no version, so any copy of the other mod meets it.
                if (entry.Type == JTokenType.String)
                {
                    need.Id = Clean((string)entry);
                }
                else if (entry is JObject o)
                {
                    need.Id = Clean(o.Value<string>("id"));
                    // A JSON number is read as a double, so 2.10 becomes "2.1" and compares as 2.1
                    // rather than 2.10; a version written as a string keeps its digits.
                    if (o["version"] is JValue v && v.Value != null)
                        need.Version = Convert.ToString(v.Value, CultureInfo.InvariantCulture);
                    // a mod that isn't here can point at its Workshop page
                    if (o["workshop"] is JValue w && w.Value != null
                        && ulong.TryParse(Convert.ToString(w.Value, CultureInfo.InvariantCulture), out var nw))
                        need.Workshop = nw;
                }
                else
                {
                    problems?.Add($"requires #{i + 1}: a mod's id, or {{ \"id\", \"version\", \"workshop\" }}");
                    continue;
                }

                // For a repeated id only the first entry counts, so a later version or Workshop
                // item for the same mod is dropped without a problem.
                if (string.IsNullOrEmpty(need.Id))
                    problems?.Add($"requires #{i + 1}: needs the other mod's id");
                else if (!result.Exists(n => n.Id == need.Id))
                    result.Add(need);
            }
            return result;
        }

        /// <summary>An id in lower case, keeping only letters a-z, digits, '_' and '-'.</summary>
        public static string Clean(string text)
        {
            // "UI_Overhaul" becomes "ui_overhaul" and "Weapon Pack!" becomes "weaponpack".
            // Different texts can therefore clean to the same id.
            var sb = new System.Text.StringBuilder();
            foreach (var c in (text ?? "").ToLowerInvariant())
                if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_' || c == '-')
                    sb.Append(c);
            return sb.ToString();
        }

        /// <summary>One mod, as much as &quot;load before&quot; needs to know of it.</summary>
        public sealed class Entry
        {
            public string Id;
            public string Title;
            /// <summary>This mod's own version, if its manifest has one.</summary>
            public string Version;
            /// <summary>What this mod needs - empty when nothing.</summary>
            public readonly List<Need> Needs = new List<Need>();
            /// <summary>Why it cannot load at all; null when nothing is wrong with it.</summary>
            public string Problem;

            public bool On;
        }

        /// <summary>
        /// The order the mods will load in, each after the mods it needs.
        ///
        /// Only mods that are on and have no problem are ordered; any of those that cannot load is left out
        /// and its reason written into <paramref name="refused"/>.
        /// </summary>
        public static List<string> Order(IReadOnlyList<Entry> mods, Dictionary<string, string> refused)
        {
            // When ids repeat, the first mod with that id wins and later ones are ignored.
            var byId = new Dictionary<string, Entry>(System.StringComparer.Ordinal);
            foreach (var mod in mods)
                if (mod != null && !string.IsNullOrEmpty(mod.Id) && !byId.ContainsKey(mod.Id))
                    byId.Add(mod.Id, mod);

            // what CAN load: drop every mod whose needs aren't met, until nothing more drops
            var can = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var mod in byId.Values) if (mod.On && mod.Problem == null) can.Add(mod.Id);
            var changed = true;
            // Dropping one mod can break the mods that need it, so passes repeat until one drops
            // nothing.
            while (changed)
            {
                changed = false;
                // This walks a sorted copy, because can is changed inside the loop. Sorting also
                // makes the refusal reasons the same from run to run.
                foreach (var id in Sorted(can))
                {
                    var why = Unmet(byId[id], byId, can);
                    if (why == null) continue;
                    refused[id] = why;
                    can.Remove(id);
                    changed = true;
                }
            }

            // load in dependency order; what is left over is caught in a loop and refused with the reason
            var pending = new Dictionary<string, int>(System.StringComparer.Ordinal);
            var needs = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
            var ready = new SortedSet<string>(System.StringComparer.Ordinal);
            // pending counts the needs of each mod that are not loaded yet. needs maps a mod to
            // the mods waiting on it.
            foreach (var id in can)
            {
                var n = 0;
                foreach (var need in byId[id].Needs)
                {
                    if (need.Id == id || !can.Contains(need.Id)) continue;
                    n++;
                    if (!needs.TryGetValue(need.Id, out var dependents)) needs[need.Id] = dependents = new List<string>();
                    dependents.Add(id);
                }
                pending[id] = n;
                if (n == 0) ready.Add(id);
            }

            var order = new List<string>();
            while (ready.Count > 0)
            {
                var id = ready.Min;   // always the ordinal first - the order is the same on every machine
                ready.Remove(id);
                order.Add(id);
                if (needs.TryGetValue(id, out var dependents))
                    foreach (var after in dependents)
                        if (--pending[after] == 0) ready.Add(after);
            }

            // Whatever never reached zero pending is either in a loop or needs a mod in one.
            var stuck = new HashSet<string>(can, System.StringComparer.Ordinal);
            stuck.ExceptWith(order);
            foreach (var id in Sorted(stuck))
                refused[id] = Loop(id, byId, stuck) is { } cycle
                    ? "needs itself through a loop of mods: " + string.Join(" > ", cycle)
                    : "needs " + FirstIn(byId[id], stuck) + ", which can't load";

            return order;
        }

        static string Unmet(Entry m, Dictionary<string, Entry> byId, HashSet<string> can)
        {
            // Checks run in this order so the most specific reason is reported: missing, then off,
            // then too old, then unable to load.
            foreach (var need in m.Needs)
            {
                if (need.Id == m.Id) return "needs itself";
                if (!byId.TryGetValue(need.Id, out var other)) return "needs " + need + ", which isn't here" + (need.Workshop == 0 ? "" : " (get it on the Workshop)");
                var named = Named(other);
                if (!other.On) return "needs " + named + ", which is switched off";
                // A mod with no version counts as "0": it meets a least version of "0" but not
                // "1".
                if (!AtLeast(other.Version, need.Version))
                    return "needs " + named + " " + need.Version + " or newer, and " + (string.IsNullOrEmpty(other.Version) ? "the one here has no version" : other.Version + " is here");
                if (other.Problem != null || !can.Contains(other.Id)) return "needs " + named + ", which can't load";
            }
            return null;
        }

        /// <summary>
        /// A title that differs from the id is shown as "Title (id)".
        /// </summary>
        static string Named(Entry m) => string.IsNullOrEmpty(m.Title) || m.Title == m.Id ? m.Id : m.Title + " (" + m.Id + ")";

        /// <summary>One loop back to <paramref name="start"/>, written out in order, or null when it is not in one.</summary>
        static List<string> Loop(string start, Dictionary<string, Entry> byId, HashSet<string> left)
        {
            // The result starts and ends at start, such as a > b > a, which Order joins into "a >
            // b > a".
            var path = new List<string>();
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            bool Walk(string at)
            {
                path.Add(at);
                foreach (var need in Sorted(byId[at].Needs))
                {
                    if (!left.Contains(need.Id)) continue;
                    if (need.Id == start) { path.Add(start); return true; }
                    // seen keeps the walk from entering a mod twice, so any other loop ends it.
                    // Needs outside left are never followed.
                    if (seen.Add(need.Id) && Walk(need.Id)) return true;
                }
                // Backtracking removes this mod again, so path only ever holds the current route.
                path.RemoveAt(path.Count - 1);
                return false;
            }
            return Walk(start) ? path : null;
        }

        static string FirstIn(Entry m, HashSet<string> left)
        {
            foreach (var need in Sorted(m.Needs)) if (left.Contains(need.Id)) return need.Id;
            // This fallback is used only when none of its needs is still in left.
            return "another mod";
        }

        static List<string> Sorted(IEnumerable<string> ids)
        {
            var list = new List<string>(ids);
            list.Sort(System.StringComparer.Ordinal);
            return list;
        }

        /// <summary>The needs, by id.</summary>
        static List<Need> Sorted(List<Need> needs)
        {
            var copy = new List<Need>(needs);
            copy.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return copy;
        }

        /// <summary>
        /// Compares two versions piece by piece, split on '.', '-', ' ' and '_' with a leading "v" ignored.
        /// Whole numbers compare as numbers and come after words; a missing piece counts as "0".
        /// </summary>
        public static int Compare(string a, string b)
        {
            // "v1.2" and "1.10" give 2 against 10, so 1.10 is newer. "1.2" equals "1.2.0" because
            // the missing piece is "0".
            var xs = Parts(a);
            var ys = Parts(b);
            var n = System.Math.Max(xs.Length, ys.Length);
            for (var i = 0; i < n; i++)
            {
                var x = i < xs.Length ? xs[i] : "0";
                var y = i < ys.Length ? ys[i] : "0";
                var nx = long.TryParse(x, out var NX);
                var ny = long.TryParse(y, out var NY);
                // A word loses to a number, so "1.0-beta" compares its "beta" with the "0" of
                // "1.0" and comes first. A piece too long for a long compares as a word.
                var order = nx && ny ? NX.CompareTo(NY) : nx ? 1 : ny ? -1 : string.CompareOrdinal(x, y);
                if (order != 0) return order;
            }
            return 0;
        }

        static string[] Parts(string v)
        {
            v = (v ?? "").Trim();
            if (v.StartsWith("v", System.StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            return v.Length == 0 ? new string[0] : v.Split(new[] { '.', '-', ' ', '_' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Whether <paramref name="have"/> is at least <paramref name="least"/> - with no least, everything is.</summary>
        public static bool AtLeast(string have, string least) =>
            string.IsNullOrEmpty(least) || Compare(have, least) >= 0;

        /// <summary>Every mod that needs <paramref name="id"/>, directly or not, sorted by id.</summary>
        public static List<string> Above(string id, IReadOnlyList<Entry> mods)
        {
            var needs = new HashSet<string>(System.StringComparer.Ordinal);
            var changed = true;
            // Each pass adds mods that need something already found, and passes repeat until the
            // set stops growing. Because the set only grows, the loop ends even when mods form a
            // loop. Switched-off mods are included.
            while (changed)
            {
                changed = false;
                foreach (var mod in mods)
                {
                    if (mod == null || mod.Id == id || needs.Contains(mod.Id)) continue;
                    foreach (var need in mod.Needs)
                        if (need.Id == id || needs.Contains(need.Id)) { needs.Add(mod.Id); changed = true; break; }
                }
            }
            return Sorted(needs);
        }

        /// <summary>
        /// Every mod <paramref name="id"/> needs, directly or not, each listed after what it needs in turn.
        /// </summary>
        public static List<string> Below(string id, IReadOnlyList<Entry> mods)
        {
            var byId = new Dictionary<string, Entry>(System.StringComparer.Ordinal);
            foreach (var mod in mods)
                if (mod != null && !string.IsNullOrEmpty(mod.Id) && !byId.ContainsKey(mod.Id)) byId[mod.Id] = mod;

            var below = new List<string>();
            // Seeding seen with id keeps id out of its own list even when it sits in a loop.
            var seen = new HashSet<string>(System.StringComparer.Ordinal) { id };
            void Visit(string at)
            {
                if (!byId.TryGetValue(at, out var entry)) return;
                foreach (var need in Sorted(entry.Needs))
                {
                    // Each need is listed once. It is added after its own needs, so the list is a
                    // load order.
                    if (!seen.Add(need.Id)) continue;
                    Visit(need.Id);
                    // A need that isn't among the mods is still listed. Visit just finds nothing
                    // under it.
                    below.Add(need.Id);
                }
            }
            Visit(id);
            return below;
        }

        /// <summary>
        /// The name <paramref name="has"/> knows: the mod's own first, then its requirements from the last to the
        /// first, then the bare name; null when none is known.
        /// </summary>
        public static string NameFor(string mod, string name, IReadOnlyList<string> requirements, System.Func<string, bool> has)
        {
            if (string.IsNullOrEmpty(name) || has == null) return null;
            // Requirements later in the list win. With requirements ["a","b"], this checks mod.x,
            // then b.x, then a.x, then x.
            if (!string.IsNullOrEmpty(mod) && has(mod + "." + name)) return mod + "." + name;   // their own first
            if (requirements != null)
                for (var i = requirements.Count - 1; i >= 0; i--)
                    if (has(requirements[i] + "." + name)) return requirements[i] + "." + name;
            return has(name) ? name : null;
        }
    }
}
