using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Modding.Graphs;
using Modding.Patches;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Modding.Bench.Changes
{
    /// <summary>The field inspector's rules.</summary>
    public static class Inspect
    {
        /// <summary>How many levels of fields the inspector opens up, so that a class that
        /// contains itself cannot run away.</summary>
        public const int Deepest = 4;

        /// <summary>The inspector shows at most this many elements of a list.</summary>
        public const int MostShown = 200;

        /// <summary>What the inspector offers to edit a field of this type as, judged from the
        /// type alone, so that it works on fields nobody has written a case for.</summary>
        public static FieldKind KindOf(Type t)
        {
            if (t == null)
            {
                return FieldKind.Other;
            }
            if (t == typeof(float) || t == typeof(double) || t == typeof(decimal))
            {
                return FieldKind.Number;
            }
            if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                || t == typeof(uint) || t == typeof(ushort) || t == typeof(sbyte) || t == typeof(ulong))
            {
                return FieldKind.Whole;
            }
            if (t == typeof(bool))
            {
                return FieldKind.Bool;
            }
            if (t == typeof(string))
            {
                return FieldKind.Text;
            }
            if (t.IsEnum)
            {
                return FieldKind.Choice;
            }
            if (t == typeof(Color) || t == typeof(Color32))
            {
                return FieldKind.Colour;
            }
            if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4)
                || t == typeof(Vector2Int) || t == typeof(Vector3Int))
            {
                return FieldKind.Vector;
            }
            // Sprite and textures are tested before the general UnityEngine.Object case below, as
            // is AudioClip; otherwise they would come out as plain links.
            if (t == typeof(Sprite) || typeof(Texture).IsAssignableFrom(t))
            {
                return FieldKind.Picture;
            }
            if (t == typeof(AudioClip))
            {
                return FieldKind.Sound;
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(t))
            {
                return FieldKind.Link;
            }
            // Lists are tested before groups because a list type is also a class and would
            // otherwise open up as a group.
            if (PatchValues.List(t, out _))
            {
                return FieldKind.List;
            }
            // These classes, and abstract or interface types, are kept out of the group case that
            // follows.
            if (t == typeof(AnimationCurve) || t == typeof(Gradient) || t.IsPointer || t.IsAbstract || t.IsInterface)
            {
                return FieldKind.Other;
            }
            // Remaining classes and non-primitive structs become groups; primitives not matched
            // above, such as char or IntPtr, come out as Other.
            if (t.IsClass || (t.IsValueType && !t.IsPrimitive))
            {
                return FieldKind.Group;
            }
            return FieldKind.Other;
        }

        /// <summary>The display label for a member name: a leading <c>m_</c> and underscores
        /// stripped off, words spaced out and the first letter capitalised.</summary>
        public static string Label(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            // Only one leading m_ is stripped, then every leading underscore, so "m__speed" and
            // "_speed" both reach Spaced as "speed".
            if (name.StartsWith("m_", StringComparison.Ordinal))
            {
                name = name.Substring(2);
            }
            name = name.TrimStart('_');
            string s = ModRead.Spaced(name);
            // An empty result is returned as it is; only the first character is upper-cased, and
            // the rest is kept as Spaced gave it.
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>The JSON form of a value given its type. Lists and groups are opened up to
        /// <see cref="Deepest"/> levels.</summary>
        public static JToken Json(object value, Type t, int depth = 0)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }
            // With no declared type, the runtime type decides the kind.
            if (t == null)
            {
                t = value.GetType();
            }
            switch (KindOf(t))
            {
                case FieldKind.Number:
                    return new JValue(Tidy(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                case FieldKind.Whole:
                    // Every whole type goes through Int64, so a ulong above long.MaxValue makes
                    // Convert throw OverflowException to the caller.
                    return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case FieldKind.Bool:
                    return new JValue((bool)value);
                case FieldKind.Text:
                    return new JValue((string)value);
                case FieldKind.Choice:
                    // Enums are written by name; a value the enum does not name comes out as its
                    // number.
                    return new JValue(value.ToString());
                case FieldKind.Colour:
                    // Color32 is widened to Color first, so both types give the same hex form.
                    Color c = value is Color32 ? (Color)(Color32)value : (Color)value;
                    return new JValue(Hex(c));
                case FieldKind.Vector:
                    return Vector(value);
                case FieldKind.Picture:
                case FieldKind.Sound:
                case FieldKind.Link:
                    UnityEngine.Object r = value as UnityEngine.Object;
                    // is null is a plain reference test, so a destroyed Unity object, which
                    // compares == null, still gets an address or name. With neither, "?" is
                    // written, so a set reference never reads as null.
                    return r is null ? JValue.CreateNull() : new JValue((AddressOf(r)) ?? NameOf(r) ?? "?");
                case FieldKind.List:
                    JArray arr = new JArray();
                    // Past the depth limit, or for a value that is not an IList, a list comes out
                    // as an empty array rather than null.
                    if (depth < Deepest)
                    {
                        IList list = value as IList;
                        if (list != null)
                        {
                            PatchValues.List(t, out Type el);
                            // Only the first MostShown elements are written; the rest are dropped
                            // with no marker.
                            int n = Math.Min(list.Count, MostShown);
                            for (int i = 0; i < n; i++)
                            {
                                arr.Add(Json(list[i], el, depth + 1));
                            }
                        }
                    }
                    return arr;
                case FieldKind.Group:
                    JObject obj = new JObject();
                    // Past the depth limit, a group comes out as an empty object.
                    if (depth < Deepest)
                    {
                        foreach (string name in PatchMembers.Names(t))
                        {
                            System.Reflection.MemberInfo m = PatchMembers.Find(t, name);
                            if (m == null)
                            {
                                continue;
                            }
                            object v;
                            try
                            {
                                v = PatchMembers.Get(m, value);
                            }
                            catch (Exception)
                            {
                                // A member whose getter throws is left out of the object entirely,
                                // whereas Fields lists it as unset.
                                continue;
                            }
                            obj[name] = Json(v, PatchMembers.TypeOf(m), depth + 1);
                        }
                    }
                    return obj;
                default:
                    return JValue.CreateNull();
            }
        }

        /// <summary>A float as it will sit in a patch file: passed through single precision so
        /// that 4.6000000238418579 comes out as 4.6.</summary>
        public static double Tidy(double d)
        {
            // Beyond about 3e38, the cast to float would give infinity, so such values, NaN and
            // infinities pass through unchanged.
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 3e38)
            {
                return d;
            }
            // The round trip keeps only float precision, about seven significant digits, and
            // values too small for a float become 0.
            return double.Parse(((float)d).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>The CSS colour for a swatch; the alpha is only written when not opaque.</summary>
        public static string Hex(Color c)
        {
            int B(float v)
            {
                // Rounding comes before clamping: 0.5 gives 128, and HDR values above 1 stay at
                // ff. Color(1, 0.5, 0, 0.5) writes "#ff800080"; with alpha 1 it writes "#ff8000".
                return Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
            }
            return "#" + B(c.r).ToString("x2") + B(c.g).ToString("x2") + B(c.b).ToString("x2")
                + (B(c.a) == 255 ? "" : B(c.a).ToString("x2"));
        }

        /// <summary>
        /// Float components go through Tidy like Number fields; integer vectors are written as they
        /// are. Any other value gives an empty array.
        /// </summary>
        private static JArray Vector(object value)
        {
            switch (value)
            {
                case Vector2 v2:
                    return new JArray(Tidy(v2.x), Tidy(v2.y));
                case Vector3 v3:
                    return new JArray(Tidy(v3.x), Tidy(v3.y), Tidy(v3.z));
                case Vector4 v4:
                    return new JArray(Tidy(v4.x), Tidy(v4.y), Tidy(v4.z), Tidy(v4.w));
                case Vector2Int v2:
                    return new JArray(v2.x, v2.y);
                case Vector3Int v3:
                    return new JArray(v3.x, v3.y, v3.z);
            }
            return new JArray();
        }

        /// <summary>The fields of <paramref name="type"/> read off <paramref name="owner"/>. At the
        /// first level (<paramref name="depth"/> 0) <see cref="OursOf"/> may supply the value; a
        /// member that cannot be read shows as unset rather than taking the whole scan down.</summary>
        public static List<FieldNode> Fields(object owner, Type type, string prefix, int depth = 0)
        {
            List<FieldNode> rows = new List<FieldNode>();
            // The scan stops only beyond Deepest, so a group at depth Deepest still lists its own
            // fields.
            if (type == null || depth > Deepest)
            {
                return rows;
            }
            foreach (string name in PatchMembers.Names(type))
            {
                System.Reflection.MemberInfo m = PatchMembers.Find(type, name);
                if (m == null)
                {
                    continue;
                }
                object value = null;
                try
                {
                    (bool seen, object mine) = depth == 0 && owner != null ? OursOf(owner, m) : default;
                    if (seen)
                    {
                        value = mine;
                    }
                    else if (owner != null)
                    {
                        value = PatchMembers.Get(m, owner);
                    }
                }
                catch (Exception)
                {
                    // Shows as unset.
                }
                // Node can throw too, for example when Json cannot convert the value; the member
                // is then added again with no value so that the row is not lost.
                try
                {
                    rows.Add(Node(prefix + name, name, PatchMembers.TypeOf(m), value, m, depth));
                }
                catch (Exception)
                {
                    rows.Add(Node(prefix + name, name, PatchMembers.TypeOf(m), null, m, depth));
                }
            }
            return rows;
        }

        /// <summary>One member: its kind, its value, its range and tooltip, and its children.</summary>
        public static FieldNode Node(string key, string name, Type t, object value, System.Reflection.MemberInfo m, int depth)
        {
            FieldKind kind = KindOf(t);
            FieldNode node = new FieldNode { Key = key, Label = Label(name), Kind = kind, Type = t, Live = value };
            // The leaf preview is set here; groups and lists set theirs below, next to their
            // children.
            if (kind != FieldKind.Group && kind != FieldKind.List)
            {
                node.Ours = Json(value, t, depth);
            }
            if (m != null)
            {
                // Range wins over Min. Min alone gives only a lower bound and leaves Most unset.
                // Attributes on base members count.
                RangeAttribute range = m.GetCustomAttribute<RangeAttribute>(true);
                if (range != null)
                {
                    node.Least = range.min;
                    node.Most = range.max;
                }
                else if (m.GetCustomAttribute<MinAttribute>(true) is MinAttribute min)
                {
                    node.Least = min.min;
                }
                node.Tip = m.GetCustomAttribute<TooltipAttribute>(true)?.tooltip;
            }
            if (kind == FieldKind.Choice)
            {
                node.Choices = NodeRules.Offered(t);
            }
            if (kind == FieldKind.Group)
            {
                // A null group still lists its members, each with a null value, because Fields
                // reads nothing without an owner.
                node.Children = Fields(value, t, key + ".", depth + 1);
                // Json starts from this node's depth, so the preview of a deeper group opens fewer
                // levels.
                node.Ours = Json(value, t, depth);
            }
            else if (kind == FieldKind.List)
            {
                PatchValues.List(t, out Type el);
                node.Element = el;
                node.Ours = Json(value, t, depth);
                node.Children = new List<FieldNode>();
                if (value is IList list)
                {
                    int n = Math.Min(list.Count, MostShown);
                    for (int i = 0; i < n; i++)
                    {
                        // Keys count from 0 and labels from 1: the first element of "items" is key
                        // "items[0]", labelled "#1". Elements have no member, so they get no range
                        // or tooltip.
                        node.Children.Add(Node(key + "[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                            "#" + (i + 1), el, list[i], null, depth + 1));
                    }
                }
            }
            return node;
        }

        /// <summary>The fields of a JSON object, as nodes.</summary>
        public static List<FieldNode> Rows(JToken row, string prefix = "", int depth = 0)
        {
            List<FieldNode> rows = new List<FieldNode>();
            // Anything but an object, or an object past the depth limit, gives no rows; a too-deep
            // object still shows as a group, just with no children.
            if (!(row is JObject o) || depth > Deepest)
            {
                return rows;
            }
            foreach (JProperty p in o.Properties())
            {
                rows.Add(RowNode(prefix + p.Name, p.Name, p.Value, depth));
            }
            return rows;
        }

        /// <summary>One field of a JSON row, its kind judged from the token.</summary>
        private static FieldNode RowNode(string key, string name, JToken v, int depth)
        {
            // Ours is a deep copy, so editing the node never changes the row it was read from.
            FieldNode n = new FieldNode { Key = key, Label = Label(name), Ours = v.DeepClone() };
            switch (v.Type)
            {
                case JTokenType.Integer:
                    n.Kind = FieldKind.Whole;
                    break;
                case JTokenType.Float:
                    n.Kind = FieldKind.Number;
                    break;
                case JTokenType.Boolean:
                    n.Kind = FieldKind.Bool;
                    break;
                case JTokenType.String:
                    string s = (string)v;
                    // Any string of the shape Hex writes, "#" plus 6 or 8 characters, is taken as
                    // a colour; the characters are not checked to be hex digits.
                    n.Kind = s.StartsWith("#", StringComparison.Ordinal) && (s.Length == 7 || s.Length == 9)
                        ? FieldKind.Colour : FieldKind.Text;
                    break;
                case JTokenType.Object:
                    n.Kind = FieldKind.Group;
                    n.Children = Rows(v, key + ".", depth + 1);
                    break;
                case JTokenType.Array:
                    n.Kind = FieldKind.List;
                    n.Children = new List<FieldNode>();
                    JArray arr = (JArray)v;
                    int total = arr.Count;
                    int shown = Math.Min(total, MostShown);
                    for (int i = 0; i < shown; i++)
                    {
                        n.Children.Add(RowNode(key + "[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                            "#" + (i + 1), arr[i], depth + 1));
                    }
                    break;
                // Null and the remaining token types are Other.
                default:
                    n.Kind = FieldKind.Other;
                    break;
            }
            return n;
        }

        /// <summary>The fields that match every word of the search; a group that does not match
        /// itself is kept with only its matching children.</summary>
        public static List<FieldNode> Filter(List<FieldNode> rows, string query)
        {
            // Terms are split on spaces only and matched case-insensitively against label and key
            // together, so "stats speed" matches key "stats.maxSpeed".
            string[] terms = (query ?? "").Trim().ToLowerInvariant().Split(new char[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0)
            {
                // An empty query returns the same list, not a copy.
                return rows;
            }
            List<FieldNode> kept = new List<FieldNode>();
            foreach (FieldNode r in rows)
            {
                bool all = true;
                string text = (r.Label + " " + r.Key).ToLowerInvariant();
                foreach (string t in terms)
                {
                    if (!text.Contains(t))
                    {
                        all = false;
                    }
                }
                if (all)
                {
                    // A matching node is kept as it is, with all of its children, whether they
                    // match or not.
                    kept.Add(r);
                    continue;
                }
                if (r.Children != null && r.Children.Count > 0)
                {
                    List<FieldNode> inside = Filter(r.Children, query);
                    if (inside.Count > 0)
                    {
                        // A new node is built so that the unfiltered tree keeps all of its
                        // children.
                        kept.Add(new FieldNode
                        {
                            Key = r.Key, Label = r.Label, Kind = r.Kind, Type = r.Type, Element = r.Element,
                            Ours = r.Ours, Live = r.Live, Tip = r.Tip, Children = inside,
                        });
                    }
                }
            }
            return kept;
        }

        /// <summary>How many fields <paramref name="sets"/> says are set; the children of a field
        /// that is not set are counted in its place.</summary>
        public static int Changed(List<FieldNode> rows, Func<string, bool> sets)
        {
            int count = 0;
            if (rows != null)
            {
                foreach (FieldNode r in rows)
                {
                    // A set field counts once and its children are not looked at, so a set group
                    // counts as one however many of its fields differ.
                    if (sets(r.Key))
                    {
                        count++;
                    }
                    else if (r.Children != null)
                    {
                        count += Changed(r.Children, sets);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Left returning null, Json falls back to NameOf and then to "?".
        /// </summary>
        public static Func<UnityEngine.Object, string> AddressOf = _ => null;

        public static Func<UnityEngine.Object, string> NameOf = _ => null;

        /// <summary>Supplies the value of a first-level member: <c>(true, value)</c> when it has
        /// one. The default supplies nothing, so the live value is read.</summary>
        public static Func<object, System.Reflection.MemberInfo, (bool seen, object value)> OursOf
            = (_, _) => (false, null);
    }

    /// <summary>The screens a patch sheet under <c>rp/</c> addresses, read off its document.</summary>
    public static class RpRows
    {
        /// <summary>One screen in a sheet: its address, the name to show for it, and the top-level
        /// property it came under (<c>null</c> for the file itself and for a top-level object).</summary>
        public readonly struct Row
        {
            public readonly string Address;
            public readonly string Title;
            public readonly string Section;

            public Row(string address, string title, string section)
            {
                Address = address;
                Title = title;
                Section = section;
            }
        }

        /// <summary>Every screen a sheet addresses, in its own order; empty when there is no document.
        /// 
        /// <code>
        ///   rp/FILE               the file itself
        ///   rp/FILE/ID            an entry of an array, by its id
        ///   rp/FILE/NAME/ID       the same, when the id occurs more than once
        ///   rp/FILE/NAME          a top-level object
        ///   rp/FILE/NAME/KEY      an object inside a top-level object
        /// </code></summary>
        public static List<Row> List(string file, JObject doc)
        {
            var result = new List<Row>();
            if (doc == null)
            {
                return result;
            }
            // Ids are counted across every array in the document, so an id used in two arrays, or
            // twice in one, is addressed under its property name in each place.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (JProperty p in doc.Properties())
            {
                if (!(p.Value is JArray arr))
                {
                    continue;
                }
                foreach (JToken t in arr)
                {
                    if (t is JObject row && RpMerge.Id(row) is string id)
                    {
                        // Empty ids and ids containing '/' are counted too, though they get no row
                        // below.
                        counts[id] = counts.TryGetValue(id, out int n) ? n + 1 : 1;
                    }
                }
            }
            // The whole-file row always comes first, even for an empty document.
            result.Add(new Row($"rp/{file}", $"{file} (the whole file)", null));
            foreach (JProperty p in doc.Properties())
            {
                if (p.Value is JArray arr)
                {
                    foreach (JToken t in arr)
                    {
                        if (!(t is JObject row))
                        {
                            continue;
                        }
                        // An id containing '/' would split the address into more parts, so such
                        // rows, and empty ids, are skipped.
                        if (RpMerge.Id(row) is string id && id.Length > 0 && id.IndexOf('/') < 0)
                        {
                            bool nested = counts[id] > 1;
                            // For file "x" with {"a":[{"id":"k"}],"b":[{"id":"k"},{"id":"m"}]},
                            // this gives rp/x/a/k, rp/x/b/k and rp/x/m.
                            result.Add(new Row($"rp/{file}/{(nested ? p.Name + "/" : "")}{id}", TitleOf(row, id), p.Name));
                        }
                    }
                    continue;
                }
                // Properties that are neither arrays nor objects address no screen.
                if (!(p.Value is JObject obj))
                {
                    continue;
                }
                // A top-level object gets a row even when nothing inside it is an object.
                result.Add(new Row($"rp/{file}/{p.Name}", Inspect.Label(p.Name), null));
                foreach (JProperty r in obj.Properties())
                {
                    // Only one level down.
                    if (r.Value is JObject && r.Name.IndexOf('/') < 0)
                    {
                        result.Add(new Row($"rp/{file}/{p.Name}/{r.Name}", Inspect.Label(r.Name), p.Name));
                    }
                }
            }
            return result;
        }

        /// <summary>The name to show for a row: its first non-empty <c>name</c>, <c>title</c>,
        /// <c>label</c> or <c>en</c> string, else the id itself.</summary>
        private static string TitleOf(JObject row, string id)
        {
            foreach (string key in new[] { "name", "title", "label", "en" })
            {
                // Values that are not strings, and empty strings, are passed over in favour of the
                // next key.
                if (row[key] is JValue v && v.Type == JTokenType.String && ((string)v).Length > 0)
                {
                    return (string)v;
                }
            }
            return id;
        }
    }
}
