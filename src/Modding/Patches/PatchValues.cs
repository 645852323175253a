using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Modding.Patches;

public static class PatchValues
{
    // File extensions read as pictures.
    public static readonly string[] PictureFiles = { ".png" };

    // File extensions read as text.
    public static readonly string[] TextFiles = { ".txt", ".json", ".bytes", ".csv" };

    // One patch value, for a member of `t` - the value at `key` in the patch text (which
    // a problem names, so a wrong one points at the line).
    public static object Convert(JToken v, Type t, object current, IPatchAssets assets, string key)
    {
        if (v == null || v.Type == JTokenType.Null || v.Type == JTokenType.Undefined)
        {
            // Null on a Unity object clears the link; on a string it sets "" and never null.
            if (typeof(Object).IsAssignableFrom(t)) return null;
            if (t == typeof(string)) return "";
            throw new ModProblem($"\"{key}\": null clears a link; this holds {Named(t)}");
        }
        if (typeof(Object).IsAssignableFrom(t)) return Asset(v, t, current as Object, assets, key);

        if (t == typeof(string))
        {
            if (v.Type == JTokenType.String) return (string)v;
            if (v.Type == JTokenType.Float || v.Type == JTokenType.Integer || v.Type == JTokenType.Boolean)
                return ((JValue)v).ToString(CultureInfo.InvariantCulture);
            throw new ModProblem($"\"{key}\" is words: \"...\"");
        }
        // Bool must be handled before the IsPrimitive test, since bool is primitive and Number
        // would refuse it.
        if (t == typeof(bool))
        {
            if (v.Type == JTokenType.Boolean) return (bool)v;
            throw new ModProblem($"\"{key}\" is true or false");
        }
        if (t.IsEnum) return Enum(v, t, key);
        if (t.IsPrimitive || t == typeof(decimal)) return Number(v, t, key);

        if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) ||
            t == typeof(Vector2Int) || t == typeof(Vector3Int) || t == typeof(Quaternion) ||
            t == typeof(Rect) || t == typeof(RectInt))
        {
            // A vector given any other way falls through: an object literal like { "x": 2 } is
            // merged below, changing only x.
            if (v is JArray a) return Vector(a, t, current, key);
            if (t == typeof(Quaternion) && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer))
            {
                // A turn of so many degrees about z.
                float half = (float)((double)v * Math.PI / 360.0);
                return new Quaternion(0, 0, (float)Math.Sin(half), (float)Math.Cos(half));
            }
        }
        if (t == typeof(Color) || t == typeof(Color32))
        {
            if (v.Type == JTokenType.String)
            {
                if (!Hex((string)v, out Color32 c))
                    throw new ModProblem($"\"{key}\" is a colour: \"#ff4030\" or \"#ff403080\"");
                return t == typeof(Color) ? (Color)c : (object)c;
            }
            if (v is JArray ca) return Vector(ca, t, current, key);
        }
        if (t == typeof(LayerMask))
        {
            // A number is taken as the raw layer bits.
            if (v.Type == JTokenType.Integer) return (LayerMask)(int)v;
            if (v.Type == JTokenType.String || v is JArray)
            {
                List<string> names = new List<string>();
                if (v is JArray la) foreach (JToken n in la) names.Add((string)n);
                else names.AddRange(((string)v).Split(new[] { ',', '|' }));
                int mask = 0;
                foreach (string n in names)
                {
                    int layer = PatchMembers.LayerOf(n.Trim());
                    if (layer < 0) throw new ModProblem($"\"{key}\": there is no layer \"{n.Trim()}\"");
                    // Each named layer sets its own bit; a repeated name changes nothing.
                    mask |= 1 << layer;
                }
                return (LayerMask)mask;
            }
        }
        // A curve or a gradient can't be written here as data.
        if (t == typeof(AnimationCurve) || t == typeof(Gradient))
            throw new ModProblem($"\"{key}\" is {Named(t)} - not set from patches");

        // Lists are tested before object literals, so a list is always replaced whole, never
        // merged with the one already there.
        if (List(t, out Type element))
        {
            if (!(v is JArray ia)) throw new ModProblem($"\"{key}\" is a list: [ ... ]");
            return Fresh(t, element, ia, assets, key);
        }
        if (v is JObject o)
        {
            if (typeof(IDictionary).IsAssignableFrom(t)) return Dictionary(o, t, current as IDictionary, assets, key);
            return Merge(o, t, current, assets, key);
        }
        throw new ModProblem($"\"{key}\" holds {Named(t)}: {Example(t)}");
    }

    // An array: a new list or array of `t`, its entries converted one by one.
    public static object Fresh(Type t, Type element, JArray items, IPatchAssets assets, string key)
    {
        List<object> built = new List<object>(items.Count);
        for (int i = 0; i < items.Count; i++)
            built.Add(Convert(items[i], element, null, assets, $"{key}[{i}]"));
        return Build(t, element, built);
    }

    public static object Build(Type t, Type element, IList<object> items)
    {
        if (t.IsArray)
        {
            Array a = Array.CreateInstance(element, items.Count);
            for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
            return a;
        }
        // The list type needs a public parameterless constructor, which List<T> has.
        IList list = (IList)Activator.CreateInstance(t);
        foreach (object item in items) list.Add(item);
        return list;
    }

    // An array of `element`s (T[] or List<T>); the `t` itself to hand Build() next.
    public static bool List(Type t, out Type element)
    {
        element = null;
        // A multi-dimensional array is no list here and falls through to the other cases.
        if (t.IsArray && t.GetArrayRank() == 1) element = t.GetElementType();
        else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) element = t.GetGenericArguments()[0];
        return element != null;
    }

    // An object literal onto a member of `t`: its members are set one by one on the value
    // already there (or a new one), so the other fields are kept; a struct is changed on a copy.
    public static object Merge(JObject o, Type t, object current, IPatchAssets assets, string key)
    {
        // An abstract or unknown type: the members are set on what is already there.
        if (t == typeof(object) || t.IsInterface || t.IsAbstract)
        {
            if (current == null) throw new ModProblem($"\"{key}\" holds nothing to set those on");
            // Members are then looked up on the runtime type, so a subclass's own fields can be
            // set.
            t = current.GetType();
        }
        object it = current ?? New(t, key);
        // A struct is set up on a copy, so the caller's boxed value stays as it was if a later
        // member fails. A class is changed in place, and members set before a failure stay set.
        if (t.IsValueType && current != null) it = PatchCopy.Deep(current);
        foreach (JProperty p in o.Properties())
        {
            MemberInfo m = PatchMembers.Find(it.GetType(), p.Name);
            if (m == null) throw new ModProblem($"\"{key}\": {Named(it.GetType())} has no \"{p.Name}\"" +
                                                PatchMembers.Hint(it.GetType(), p.Name));
            object got = PatchMembers.Get(m, it);
            // The member's present value is handed down, so a nested object literal changes only
            // the fields it names.
            PatchMembers.Set(m, it, Convert(p.Value, PatchMembers.TypeOf(m), got, assets, $"{key}.{p.Name}"));
        }
        return it;
    }

    static object Dictionary(JObject o, Type t, IDictionary current, IPatchAssets assets, string key)
    {
        Type[] pair = t.IsGenericType ? t.GetGenericArguments() : null;
        if (pair == null || pair.Length != 2) throw new ModProblem($"\"{key}\" holds {Named(t)} - not set from patches");
        IDictionary dict = current ?? (IDictionary)New(t, key);
        foreach (JProperty p in o.Properties())
        {
            // The key arrives as a JSON property name, that is a string, so only key types Convert
            // takes from a string work: words, enum names, one letter. A number key type is
            // refused.
            object k = Convert(new JValue(p.Name), pair[0], null, assets, key);
            // Keys not named keep their entries; a named key is merged with its present value.
            dict[k] = Convert(p.Value, pair[1], dict.Contains(k) ? dict[k] : null, assets, $"{key}[{p.Name}]");
        }
        return dict;
    }

    // A fresh one, made through its parameterless constructor. A default struct is an all-zero one.
    public static object New(Type t, string key)
    {
        if (t.IsValueType) return Activator.CreateInstance(t);
        if (t.IsAbstract || t.IsInterface ||
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
            throw new ModProblem($"\"{key}\" holds {Named(t)}, which can't be made from nothing");
        // True lets a non-public parameterless constructor be used.
        return Activator.CreateInstance(t, true);
    }

    // A file of the mod or an address: a picture (an object with its "picture", or a
    // picture file), a sound, a text, or an asset found by its address.
    static Object Asset(JToken v, Type t, Object old, IPatchAssets assets, string key)
    {
        if (v is JObject shape)
        {
            if (shape["picture"] == null) throw new ModProblem(
                $"\"{key}\" is a file of the mod or an address; " +
                $"{{ }} is for a picture: {{ \"picture\": \"x.png\", \"ppu\": 24 }}");
            Want(t, typeof(Texture), typeof(Sprite), key, "a picture");
            return assets.Picture(shape, t, old);
        }
        if (v.Type != JTokenType.String) throw new ModProblem(
            $"\"{key}\" is a file of the mod (\"art/x.png\") or an address (\"thing/Longsword\")");
        string text = (string)v;
        string ext = Path.GetExtension(text).ToLowerInvariant();
        // File extensions are tested before addresses, so a string ending in ".png" is always read
        // as a mod file.
        if (Array.IndexOf(PictureFiles, ext) >= 0)
        {
            Want(t, typeof(Texture), typeof(Sprite), key, "a picture");
            return assets.Picture(v, t, old);
        }
        if (Array.IndexOf(ModSounds.Kinds, ext) >= 0)
        {
            Want(t, typeof(AudioClip), null, key, "a sound");
            return assets.Sound(text);
        }
        if (Array.IndexOf(TextFiles, ext) >= 0)
        {
            Want(t, typeof(TextAsset), null, key, "a text");
            return assets.Text(text);
        }
        if (PatchAddress.Looks(text))
        {
            Object o = assets.Link(text, t);
            // A null from Link is passed on as it is; only a found asset of the wrong kind is
            // refused.
            if (o != null && !t.IsInstanceOfType(o)) throw new ModProblem(
                $"\"{key}\": \"{text}\" is {Named(o.GetType())}, and this holds {Named(t)}");
            return o;
        }
        throw new ModProblem(
            $"\"{key}\": \"{text}\" is neither a file of the mod " +
            $"(.png, .wav, .ogg, .mp3, .txt) nor an address (thing/, item/, res/...)");
    }

    // The member of type `t` can hold what is `found` (a Texture also as a Texture2D),
    // or the `also` kind; else the patch is refused.
    static void Want(Type t, Type found, Type also, string key, string what)
    {
        // A Texture2D member accepts a picture although Texture isn't assignable to Texture2D.
        if (!t.IsAssignableFrom(found) &&
            !(found == typeof(Texture) && t.IsAssignableFrom(typeof(Texture2D))) &&
            !(also != null && t.IsAssignableFrom(also)))
            throw new ModProblem($"\"{key}\" holds {Named(t)}, not {what}");
    }

    // An enumeration by its number or its name, case aside.
    static object Enum(JToken v, Type t, string key)
    {
        // A plain number is taken as it is, even where no name has that value.
        if (v.Type == JTokenType.Integer) return System.Enum.ToObject(t, (long)v);
        // Several names, in an array or split by ',' or '|', only for a flags enum.
        List<string> words = new List<string>();
        if (v is JArray ea)
        {
            // Entries that are not strings are skipped, so an array with no strings in it ends up
            // refused below.
            foreach (JToken w in ea) if (w.Type == JTokenType.String) words.Add((string)w);
        }
        else if (v.Type == JTokenType.String) words.AddRange(((string)v).Split(new[] { ',', '|' }));
        if (words.Count == 0) throw new ModProblem($"\"{key}\" is one of {string.Join(", ", System.Enum.GetNames(t))}");
        if (words.Count > 1 && !t.IsDefined(typeof(FlagsAttribute), inherit: false))
            throw new ModProblem(
                $"\"{key}\" is one of " +
                $"{string.Join(", ", System.Enum.GetNames(t))} - only one");
        long bits = 0;
        foreach (string word in words)
        {
            // IsDefined refuses a number in a string such as "7", which TryParse alone would take.
            if (!System.Enum.TryParse(t, word.Trim(), ignoreCase: true, out object one) || !System.Enum.IsDefined(t, one))
                throw new ModProblem($"\"{key}\" is one of {string.Join(", ", System.Enum.GetNames(t))}");
            // Flag names are ORed together: "Fire|Ice" gives both bits, and a repeated name counts
            // once.
            bits |= System.Convert.ToInt64(one, CultureInfo.InvariantCulture);
        }
        return System.Enum.ToObject(t, bits);
    }

    // A number - a whole-number member takes only a whole number, a float one any:
    // checked, and changed size safely.
    static object Number(JToken v, Type t, string key)
    {
        if (t == typeof(char))
        {
            if (v.Type == JTokenType.String && ((string)v).Length == 1) return ((string)v)[0];
            throw new ModProblem($"\"{key}\" is one letter: \"a\"");
        }
        if (v.Type != JTokenType.Float && v.Type != JTokenType.Integer)
            throw new ModProblem($"\"{key}\" is a number");
        double d = (double)v;
        bool whole = t != typeof(float) && t != typeof(double) && t != typeof(decimal);
        // Within 1e-9 of a whole number counts as whole: 2.0 passes, 2.5 is refused.
        if (whole && Math.Abs(d - Math.Round(d)) > 1e-9)
            throw new ModProblem($"\"{key}\" is a whole number");
        try
        {
            // A long whole number goes through decimal, so it loses no digits to the double `d`.
            if (whole && v.Type == JTokenType.Integer)
                return System.Convert.ChangeType(v.ToObject<decimal>(), t, CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(whole ? Math.Round(d) : d, t, CultureInfo.InvariantCulture);
        }
        catch (OverflowException) { throw new ModProblem($"\"{key}\": {v} is too big for it"); }
    }

    // An array of numbers, in a vector's, a rect's or a colour's components - a Color takes
    // 0-1 floats with an optional alpha, a Color32 whole numbers 0-255.
    static object Vector(JArray a, Type t, object current, string key)
    {
        float[] n = new float[a.Count];
        bool Is(int least, int most) => n.Length >= least && n.Length <= most;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i].Type != JTokenType.Float && a[i].Type != JTokenType.Integer)
                throw new ModProblem($"\"{key}\" is {Example(t)}");
            // Each number is cut to float, so integers past 2^24 lose digits.
            n[i] = (float)a[i];
        }
        if (t == typeof(Vector2) && Is(2, 2)) return new Vector2(n[0], n[1]);
        if (t == typeof(Vector3) && Is(2, 3))
            // With two numbers, z is kept from the value already there.
            return new Vector3(n[0], n[1], n.Length > 2 ? n[2] : (current is Vector3 va ? va.z : 0f));
        if (t == typeof(Vector4) && Is(4, 4)) return new Vector4(n[0], n[1], n[2], n[3]);
        if (t == typeof(Quaternion) && Is(4, 4)) return new Quaternion(n[0], n[1], n[2], n[3]);
        if ((t == typeof(Vector2Int) || t == typeof(Vector3Int) || t == typeof(RectInt)) &&
            Array.Exists(n, x => Math.Abs(x - Math.Round(x)) > 1e-6))
            throw new ModProblem($"\"{key}\" is whole numbers: {Example(t)}");
        if (t == typeof(Vector2Int) && Is(2, 2)) return new Vector2Int((int)Math.Round(n[0]), (int)Math.Round(n[1]));
        if (t == typeof(Vector3Int) && Is(2, 3))
            return new Vector3Int((int)Math.Round(n[0]), (int)Math.Round(n[1]),
                n.Length > 2 ? (int)Math.Round(n[2]) : (current is Vector3Int vi ? vi.z : 0));
        if (t == typeof(Rect) && Is(4, 4)) return new Rect(n[0], n[1], n[2], n[3]);
        if (t == typeof(RectInt) && Is(4, 4)) return new RectInt((int)n[0], (int)n[1], (int)n[2], (int)n[3]);
        // Alpha defaults to 1; Color parts are not clamped to 0-1.
        if (t == typeof(Color) && Is(3, 4)) return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1);
        if (t == typeof(Color32) && Is(3, 4))
            return new Color32(Byte(n[0], key), Byte(n[1], key), Byte(n[2], key),
                n.Length > 3 ? Byte(n[3], key) : (byte)255);
        throw new ModProblem($"\"{key}\" is {Example(t)}");
    }

    static byte Byte(float x, string key)
    {
        // Must be whole within 1e-6 and from 0 to 255: 128 passes, 256 or 12.5 is refused.
        if (x < 0 || x > 255 || Math.Abs(x - Math.Round(x)) > 1e-6)
            throw new ModProblem($"\"{key}\": a colour's parts are 0-255 here");
        return (byte)Math.Round(x);
    }

    // A hex string: #rrggbb or #rrggbbaa (the # optional).
    public static bool Hex(string text, out Color32 c)
    {
        c = default;
        string s = text.StartsWith("#", StringComparison.Ordinal) ? text.Substring(1) : text;
        if (s.Length != 6 && s.Length != 8) return false;
        byte[] v = new byte[4] { 0, 0, 0, 255 };
        // Six digits fill r, g and b and alpha stays 255: "#ff4030" gives (255, 64, 48, 255).
        for (int i = 0; i < s.Length / 2; i++)
            if (!byte.TryParse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v[i])) return false;
        c = new Color32(v[0], v[1], v[2], v[3]);
        return true;
    }

    // What a type's value reads as, for an error.
    public static string Named(Type t)
    {
        if (t == typeof(string)) return "words";
        if (t == typeof(bool)) return "true or false";
        if (t.IsPrimitive) return "a number";
        if (t.IsEnum) return $"one of {string.Join(", ", System.Enum.GetNames(t))}";
        // Recurses on the element type: List<int> reads "a list of a number".
        if (List(t, out Type el)) return $"a list of {Named(el)}";
        // Unity objects read with an article, such as "a Sprite"; other types go by their bare
        // name.
        return (typeof(Object).IsAssignableFrom(t) ? "a " : "") + t.Name;
    }

    static string Example(Type t)
    {
        if (t == typeof(Vector2) || t == typeof(Vector2Int)) return "[x, y]";
        if (t == typeof(Vector3) || t == typeof(Vector3Int)) return "[x, y, z]";
        if (t == typeof(Vector4) || t == typeof(Quaternion)) return "[x, y, z, w]";
        if (t == typeof(Rect) || t == typeof(RectInt)) return "[x, y, width, height]";
        if (t == typeof(Color) || t == typeof(Color32)) return "\"#rrggbb\"";
        return "{ \"field\": ... }";
    }
}
