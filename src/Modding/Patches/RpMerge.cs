/*
 * Applies patch operations to rows of a JSON file that a PatchAddress points at: changing a row,
 * adding one, removing one, or taking a value out of one. Find turns an address into a Spot that
 * records where the row sits. Patch and RemovePath edit a deep clone of that row and only then
 * Swap it back, so a failing change leaves the file untouched. Add builds a new row, either empty
 * or cloned from another, and files it into a list or an object section. Set hands each patch key
 * to Write, which walks the key's steps with Step and Element and then replaces, merges, appends
 * or takes out at the last step; every error is thrown as a ModProblem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Patches
{
    /// <summary>
    /// Where an addressed row sits, and laying a changed copy back over it -
    /// inside the row, inside the list it belongs to, or on top of the whole file.
    /// </summary>
    public static class RpMerge
    {
        /// <summary>Where a row sits; the holder alone when the whole section is the row.</summary>
        public sealed class Spot
        {
            /// <summary>
            /// The array or object that holds the row. It is null when the whole file is the row,
            /// and it is the file itself when the row is a top-level property.
            /// </summary>
            public JContainer Holder;
            public string Section;
            /// <summary>
            /// Used only when Holder is an array. Key is used only when Holder is an object.
            /// </summary>
            public int Index = -1;
            public string Key;
            public JToken Row;
        }

        /// <summary>
        /// With a List, only that property is searched. Without one, the first loop looks only
        /// through arrays, matching object rows by id; object sections are left to the fallback at
        /// the end.
        /// </summary>
        public static Spot Find(JObject file, PatchAddress a)
        {
            if (a.Name == null) return new Spot { Row = file };
            var hits = new List<Spot>();
            foreach (var p in file.Properties())
            {
                if (a.List != null && p.Name != a.List) continue;
                if (p.Value is JArray list)
                {
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] is JObject o && Id(o) == a.Name)
                            hits.Add(new Spot { Holder = list, Section = p.Name, Index = i, Row = o });
                }
                else if (a.List != null)
                {
                    if (p.Value is JObject o && o[a.Name] != null)
                        hits.Add(new Spot { Holder = o, Section = p.Name, Key = a.Name, Row = o[a.Name] });
                }
            }
            // For example, an id "sword" found in both "items" and "loot" leads to an error that
            // suggests rp/<of>/items/sword. The same id twice in one list is reported as a
            // duplicate instead.
            if (hits.Count == 1) return hits[0];
            if (hits.Count > 1)
            {
                var sections = new List<string>();
                foreach (var h in hits) if (!sections.Contains(h.Section)) sections.Add(h.Section);
                throw new ModProblem(sections.Count > 1
                    ? $"\"{a.Name}\" is a row of {String.Join(" and ", sections)} - say which: rp/{a.Of}/{sections[0]}/{a.Name}"
                    : $"two rows of {sections[0]} have the id \"{a.Name}\"");
            }
            if (a.List != null) throw new ModProblem(file[a.List] == null
                ? $"{a.Of}.json has no \"{a.List}\"{Sections(file)}"
                : $"{a.Of}.json's \"{a.List}\" has no \"{a.Name}\"");
            // Without a List, a top-level key wins first, then the first object section that has
            // the key. Unlike the list search, this takes the first match and raises no ambiguity
            // error.
            if (file[a.Name] != null) return new Spot { Holder = file, Key = a.Name, Row = file[a.Name] };
            foreach (var p in file.Properties())
                if (p.Value is JObject o && o[a.Name] != null) return new Spot { Holder = o, Section = p.Name, Key = a.Name, Row = o[a.Name] };
            throw new ModProblem($"{a.Of}.json has no row \"{a.Name}\"");
        }

        /// <summary>
        /// A numeric id such as 7 gives "7" through the invariant culture. A missing, null or
        /// non-scalar id gives null, so that row never matches a name.
        /// </summary>
        public static string Id(JObject row)
        {
            return row["id"] is JValue v && v.Value != null
                ? Convert.ToString(v.Value, CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// Lays the changes over a row that's already in the file. The copy is
        /// built in full before anything in the file is touched, and swapped
        /// back in one piece - so a change that can't be read leaves the file
        /// as it was.
        /// </summary>
        public static void Patch(JObject file, PatchAddress a, JObject set)
        {
            // Find throws before anything is touched, and Set changes only the clone.
            var s = Find(file, a);
            var copy = s.Row.DeepClone();
            Set(copy, set, a);
            Swap(file, s, copy);
        }

        public static void Add(JObject file, PatchAddress a, PatchAddress? from, JObject set)
        {
            if (a.Name == null) throw new ModProblem($"\"{a.Text}\" names no new row: rp/{a.Of}/<id>");
            JToken row;
            JContainer into;
            PatchAddress f;
            if (from != null)
            {
                f = from.Value;
                if (f.Kind != PatchKind.Rp || f.Of != a.Of)
                    throw new ModProblem($"\"from\" is a row of the same file: rp/{a.Of}/<id>");
                var s = Find(file, f);
                // Holder == file means a top-level property was found, and Row == file means the
                // whole file. Neither counts as a row that can be copied.
                if (s.Holder == file || s.Row == file)
                    throw new ModProblem($"\"from\": \"{f.Name}\" is a whole section, not a row");
                row = s.Row.DeepClone();
                // Without its own List, the copy goes into the same list or section as its source.
                into = a.List != null ? Section(file, a) : s.Holder;
            }
            else
            {
                into = a.List != null ? Section(file, a) : OnlyList(file, a);
                row = new JObject();
            }
            if (Taken(into, a.Name)) throw new ModProblem($"{a.Of}.json has a row \"{a.Name}\" already - patch it instead");
            if (into is JArray list)
            {
                if (!(row is JObject o)) throw new ModProblem($"\"{a.Text}\": the rows there are {{ }}");
                o["id"] = a.Name;
                Set(o, set, a);
                list.Add(o);
            }
            else
            {
                Set(row, set, a);
                ((JObject)into)[a.Name] = row;
            }
        }

        public static void Remove(JObject file, PatchAddress a)
        {
            // A whole-file Spot has a null Holder, so it could not be removed below anyway.
            if (a.Name == null) throw new ModProblem($"\"{a.Text}\": a whole file can't be removed, only its rows");
            var s = Find(file, a);
            if (s.Holder is JArray list) list.RemoveAt(s.Index);
            else ((JObject)s.Holder).Remove(s.Key);
        }

        public static void RemovePath(JObject file, PatchAddress a, string path)
        {
            var s = Find(file, a);
            var copy = s.Row.DeepClone();
            var steps = PatchKey.StepsOf(path, path);
            JToken at = copy;
            // Steps are walked with make=false, so a missing parent throws instead of being
            // created, which would make an empty removal look as if it had worked.
            for (int i = 0; i < steps.Count - 1; i++) at = Step(at, steps[i], path, false);
            var leaf = steps[^1];
            bool gone = false;
            if (leaf.IsField && at is JObject o) gone = o.Remove(leaf.Name);
            else if (!leaf.IsField && at is JArray list)
            {
                // A negative position, either from Keyed or from Place, is treated as no such
                // element.
                int where = leaf.IsKey ? Keyed(list, leaf.Key) : PatchKey.Place(leaf.Index, list.Count);
                if (where < 0) throw new ModProblem($"\"{path}\": nothing there to take out");
                list.RemoveAt(where);
                gone = true;
            }
            // This also catches a leaf whose kind does not fit its container, such as a field name
            // on an array or an index on an object.
            if (!gone) throw new ModProblem($"\"{path}\": nothing there to take out");
            Swap(file, s, copy);
        }

        /// <summary>Puts a changed copy back where its row came from - over a whole section, or just that row.</summary>
        private static void Swap(JObject file, Spot s, JToken copy)
        {
            // The root object is cleared and refilled in place rather than replaced, so callers
            // that hold the file object still see the change.
            if (s.Row == file)
            {
                file.RemoveAll();
                foreach (var p in ((JObject)copy).Properties()) file.Add(p.Name, p.Value);
            }
            else if (s.Holder is JArray list) list[s.Index] = copy;
            else ((JObject)s.Holder)[s.Key] = copy;
        }

        /// <summary>Lays one set of changes over a row. Only what's in `set` ever changes.</summary>
        public static void Set(JToken row, JObject set, PatchAddress a)
        {
            if (set == null) return;
            foreach (var p in set.Properties())
            {
                var key = PatchKey.Field(p.Name);
                // Only a bare top-level "id" on a row that already has one is refused. Nested keys
                // named id are allowed.
                if (key.Steps[0].Name == "id" && key.Steps.Count == 1 && row is JObject o && o["id"] != null)
                    throw new ModProblem($"\"{p.Name}\": a row's id is its address - add a new one instead");
                Write(row, key, p.Value.DeepClone());
            }
        }

        /// <summary>
        /// Missing fields along the path are created. Whether the new container is an object or an
        /// array depends on whether the next step is a field.
        /// </summary>
        public static void Write(JToken row, PatchKey key, JToken value)
        {
            var at = row;
            var steps = key.Steps;
            for (int i = 0; i < steps.Count - 1; i++) at = Step(at, steps[i], key.Text, true, steps[i + 1].IsField);
            var leaf = steps[^1];
            // A missing field gives had = null. An array leaf must already exist, because Element
            // throws otherwise.
            var had = leaf.IsField ? (at as JObject ?? throw Not(key, "{ }")).TryGetValue(leaf.Name, out var t) ? t : null : Element(at, leaf, key.Text);
            JToken put;
            switch (key.Op)
            {
                default:
                {
                    // An object over an object merges deeply, with arrays replaced and nulls
                    // written. For example, {a:1,b:{c:2}} with {b:{d:3}} becomes
                    // {a:1,b:{c:2,d:3}}. Any other pairing simply replaces the old value.
                    if (had is JObject o && value is JObject v)
                    {
                        var merged = (JObject)o.DeepClone();
                        merged.Merge(v, new JsonMergeSettings
                        {
                            MergeArrayHandling = MergeArrayHandling.Replace,
                            MergeNullValueHandling = MergeNullValueHandling.Merge
                        });
                        put = merged;
                    }
                    else put = value;
                    break;
                }
                case PatchOp.Append:
                {
                    // A missing or null value starts a new list. For example, [1] with [2,3] gives
                    // [1,2,3], and [1] with 4 gives [1,4].
                    if (had != null && had.Type != JTokenType.Null && had is not JArray) throw new ModProblem($"\"{key}\": + adds to a list; this is {Kind(had)}");
                    var list = had is JArray l ? (JArray)l.DeepClone() : new JArray();
                    foreach (var e in value is JArray more ? more : new JArray(value)) list.Add(e);
                    put = list;
                    break;
                }
                case PatchOp.Take:
                {
                    // Every matching element is removed, and each given value must remove at least
                    // one. For example, ["a","b","a"] minus "a" gives ["b"], while minus "c"
                    // throws.
                    if (had is not JArray l) throw new ModProblem($"\"{key}\": - takes out of a list; this is {Kind(had)}");
                    var list = (JArray)l.DeepClone();
                    foreach (var e in value is JArray give ? give : new JArray(value))
                    {
                        int was = list.Count;
                        for (int i = list.Count - 1; i >= 0; i--) if (Same(list[i], e)) list.RemoveAt(i);
                        if (list.Count == was) throw new ModProblem($"\"{key}\": nothing in it matches {e.ToString(Formatting.None)}");
                    }
                    put = list;
                    break;
                }
            }
            // The array index is found again here, so it is the same slot Element read from.
            if (leaf.IsField) ((JObject)at)[leaf.Name] = put;
            else { var list = (JArray)at; list[leaf.IsKey ? Keyed(list, leaf.Key) : PatchKey.Place(leaf.Index, list.Count)] = put; }
        }

        private static JToken Step(JToken at, PathStep s, string key, bool make, bool objectNext = true)
        {
            if (s.IsField)
            {
                if (at is not JObject o) throw Not(key, "{ }", s.Name);
                // A field that holds null is treated as absent.
                if (o[s.Name] is not { Type: not JTokenType.Null } next)
                {
                    if (!make) throw new ModProblem($"\"{key}\": there is no \"{s.Name}\"");
                    o[s.Name] = next = objectNext ? new JObject() : new JArray();
                }
                return next;
            }
            return Element(at, s, key);
        }

        private static JToken Element(JToken at, PathStep s, string key)
        {
            if (at is not JArray list) throw Not(key, "[ ]", s.ToString());
            int i = s.IsKey ? Keyed(list, s.Key) : PatchKey.Place(s.Index, list.Count);
            if (i < 0) throw new ModProblem(s.IsKey
                ? $"\"{key}\": nothing there has the id or name \"{s.Key}\""
                : $"\"{key}\": the list has {list.Count} - {s} is past them");
            return list[i];
        }

        /// <summary>
        /// Object rows match by id or by string name, and scalars match by their invariant string
        /// form. The first match is used, and -1 means none.
        /// </summary>
        private static int Keyed(JArray list, string key)
        {
            for (int i = 0; i < list.Count; i++)
            {
                bool hit = list[i] is JObject row
                    ? Id(row) == key || (string)(row["name"] as JValue) == key
                    : list[i] is JValue v && v.Value != null && Convert.ToString(v.Value, CultureInfo.InvariantCulture) == key;
                if (hit) return i;
            }
            return -1;
        }

        /// <summary>The same row if an object's id or name matches, else the same value.</summary>
        public static bool Same(JToken element, JToken given)
        {
            // A given object that has an id is compared by id only. One without an id but with a
            // name is compared by name only.
            if (given is JObject want && element is JObject row && (want["id"] != null || want["name"] != null))
                return want["id"] != null ? JToken.DeepEquals(row["id"], want["id"]) : JToken.DeepEquals(row["name"], want["name"]);
            if (given.Type == JTokenType.String && element is JObject o)
                return Id(o) == (string)given || (string)(o["name"] as JValue) == (string)given;
            bool same = JToken.DeepEquals(ModFields.Tidy(element.DeepClone()), ModFields.Tidy(given.DeepClone()));
            // 13 and 13.0 are not DeepEquals.
            return same || (given.Type is JTokenType.Integer or JTokenType.Float && element.Type is JTokenType.Integer or JTokenType.Float
                && Math.Abs((double)given - (double)element) < 1e-9);
        }

        /// <summary>
        /// The named section may be an array, which takes id rows, or an object, which takes keyed
        /// rows.
        /// </summary>
        private static JContainer Section(JObject file, PatchAddress a)
        {
            if (file[a.List] is JContainer s && s is JArray or JObject) return s;
            throw new ModProblem($"{a.Of}.json has no list \"{a.List}\"{Sections(file)}");
        }

        private static JContainer OnlyList(JObject file, PatchAddress a)
        {
            var lists = new List<string>();
            foreach (var p in file.Properties())
                if (p.Value is JArray list && list.Count > 0 && list[0] is JObject row && row["id"] != null) lists.Add(p.Name);
            if (lists.Count == 1) return (JArray)file[lists[0]];
            throw new ModProblem(lists.Count == 0
                ? $"{a.Of}.json has no list of rows: name where it goes, rp/{a.Of}/<section>/{a.Name}"
                : $"say which list it goes in: rp/{a.Of}/{lists[0]}/{a.Name} ({String.Join(", ", lists)})");
        }

        /// <summary>
        /// For an object section, any existing key counts as taken, even one whose value is null.
        /// </summary>
        private static bool Taken(JContainer into, string id)
        {
            if (into is JArray list)
            {
                foreach (var o in list) if (o is JObject row && Id(row) == id) return true;
                return false;
            }
            return ((JObject)into)[id] != null;
        }

        /// <summary>
        /// Lists the container properties for the error hint, or gives nothing when there are none.
        /// </summary>
        private static string Sections(JObject file)
        {
            var lists = new List<string>();
            foreach (var p in file.Properties()) if (p.Value is JContainer) lists.Add(p.Name);
            return lists.Count > 0 ? $" (it has {String.Join(", ", lists)})" : "";
        }

        private static string Kind(JToken t) => t == null || t.Type == JTokenType.Null ? "nothing" : t is JArray ? "a list" : t is JObject ? "{ }" : $"a {t.Type.ToString().ToLowerInvariant()}";
        private static ModProblem Not(PatchKey key, string what, string at = null) => new ModProblem($"\"{key}\": {(at != null ? $"before \"{at}\" " : "")}is not {what}");
        private static ModProblem Not(string key, string what, string at = null) => new ModProblem($"\"{key}\": {(at != null ? $"before \"{at}\" " : "")}is not {what}");
    }
}
