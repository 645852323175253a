using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs
{
    // A value moving through a graph - These wires carry numbers, objects, and data grids 
    // `readonly struct Value` is a number, and the rest are carried in separate fields
    public readonly partial struct Value
    {
        // The different type of values a graph can carry
        public readonly Held Held;

        // Bool, Int, Float - Held as a number so they read numbers the same way
        // Or anything that wires use to make a range from
        public readonly double Number;

        // Vector and Colour in one float each, so that another kind of float is not
        // needed, these can be stacked for additional vectors
        public readonly float X, Y, Z, W;

        // Text, Object, Vector, List, Map
        public readonly object Ref;

        // Holding a different thing for each of them makes them all understand each other
        private Value(Held held, double number, float x, float y, float z, float w, object reference)
        {
            Held = held;
            Number = number;
            X = x;
            Y = y;
            Z = z;
            W = w;
            Ref = reference;
        }

        // What the original Graphs value does, each of the things a wire carries is a value with "types"
        // or like what makes a wire carry the right thing
        public static readonly Value Nothing = default;                              // Nothing at all
        public static readonly Value True = new Value(Held.Bool, 1, 0, 0, 0, 0, null);
        public static readonly Value False = new Value(Held.Bool, 0, 0, 0, 0, 0, null);

        public static Value Of(bool b) => b ? True : False;                         // So that equals sees a yes/no as 0 or 1

        public static Value Of(int i) => new Value(Held.Int, i, 0, 0, 0, 0, null);  // int->double is lossless but an int64 above 2^53 loses its last bit
        public static Value Of(uint i) => new Value(Held.Int, i, 0, 0, 0, 0, null);
        public static Value Of(long i) => new Value(Held.Int, i, 0, 0, 0, 0, null);

        public static Value Of(float f) => new Value(Held.Float, f, 0, 0, 0, 0, null);
        public static Value Of(double f) => new Value(Held.Float, f, 0, 0, 0, 0, null);

        /// <summary>
        /// Null text is nothing, not an empty string.
        /// </summary>
        public static Value Of(string s) => s == null ? Nothing : new Value(Held.Text, 0, 0, 0, 0, 0, s);

        // Where it is, three coordinates X,Y,Z
        public static Value Of(Vector2 v) => new Value(Held.Vector, 0, v.x, v.y, 0, 0, null);
        public static Value Of(Vector3 v) => new Value(Held.Vector, 0, v.x, v.y, v.z, 0, null);

        /// <summary>
        /// r, g, b, a go into X, Y, Z, W.
        /// </summary>
        public static Value Of(Color c) => new Value(Held.Colour, 0, c.r, c.g, c.b, c.a, null);

        /// <summary>
        /// The list itself is held, not a copy.
        /// </summary>
        public static Value Of(List<Value> list) => list == null ? Nothing : new Value(Held.List, 0, 0, 0, 0, 0, list);
        public static Value Of(GraphMap map) => map == null ? Nothing : new Value(Held.Map, 0, 0, 0, 0, 0, map);

        // Something asked for in place of a value of the other types
        public static Value Obj(object o) => o switch
        {
            null => Nothing,
            string text => Of(text),
            List<Value> list => Of(list),
            _ => new Value(Held.Object, 0, 0, 0, 0, 0, o),
        };

        // Vector from its coordinates
        public static Value Vector(float x, float y, float z = 0) => new Value(Held.Vector, 0, x, y, z, 0, null);

        // Hasn't been wired, or holds an object that's gone
        public bool IsNothing => Held == Held.Nothing || Held == Held.Object && !Modding.Graphs.Objects.Alive(Ref);

        // On and off
        public bool Bool => Held switch
        {
            Held.Bool or Held.Int or Held.Float => Number != 0,
            Held.Text => !string.IsNullOrEmpty((string)Ref) && !string.Equals((string)Ref, "false", StringComparison.OrdinalIgnoreCase),
            Held.Object => Modding.Graphs.Objects.Alive(Ref),
            Held.List => ((List<Value>)Ref).Count > 0,
            Held.Map => ((GraphMap)Ref).Count > 0,
            Held.Vector => X != 0 || Y != 0 || Z != 0,
            _ => false,
        };

        // How big, not how many
        public double Double => Held switch
        {
            Held.Bool or Held.Int or Held.Float => Number,
            Held.Text => double.TryParse((string)Ref, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0,
            Held.Vector => Math.Sqrt(X * X + Y * Y + Z * Z),
            Held.List => ((List<Value>)Ref).Count,
            Held.Map => ((GraphMap)Ref).Count,
            _ => 0,
        };

        /// <summary>
        /// A double beyond float range becomes infinity.
        /// </summary>
        public float Float => (float)Double;

        public int Int
        {
            get
            {
                // Floors rather than truncates: 2.9 gives 2 and -1.5 gives -2.
                double d = Double;
                if (double.IsNaN(d)) return 0;
                // Out of range, including infinity, clamps to the int limits instead of wrapping.
                if (d >= int.MaxValue) return int.MaxValue;
                if (d <= int.MinValue) return int.MinValue;
                return (int)Math.Floor(d);
            }
        }

        // Where it is
        public Vector3 Vector3 => Held switch
        {
            Held.Vector => new Vector3(X, Y, Z),
            Held.Object => Modding.Graphs.Objects.Position(Ref),
            _ => default,
        };

        public Vector2 Vector2
        {
            get { Vector3 v = Vector3; return new Vector2(v.x, v.y); }
        }

        /// <summary>
        /// Anything else is transparent black.
        /// </summary>
        public Color Colour => Held switch
        {
            Held.Colour => new Color(X, Y, Z, W),
            Held.Text => Colours.Read((string)Ref, out Color c) ? c : default,
            _ => default,
        };

        // The game's Object - null if there isn't one or it's been destroyed
        public object Object => Held == Held.Object && Modding.Graphs.Objects.Alive(Ref) ? Ref : null;

        /// <summary>
        /// No conversion is made. Anything that isn't a list answers null.
        /// </summary>
        public List<Value> List => Held == Held.List ? (List<Value>)Ref : null;
        public GraphMap Map => Held == Held.Map ? (GraphMap)Ref : null;

        // The game's object the value is, or the part of it asked for
        public T As<T>() where T : class => Modding.Graphs.Objects.As<T>(Object);

        // For inspection when lost
        public override string ToString() => Text;

        // Checking if the two values are the same, whichever's been gone clean loses too
        public static bool Same(in Value a, in Value b)
        {
            // Two nothings are equal, and a destroyed object equals nothing.
            bool absA = a.IsNothing, absB = b.IsNothing;
            if (absA || absB) return absA && absB;

            // Yes/no, whole and decimal numbers compare by number, so True, 1 and 1.0 are all the
            // same.
            if ((a.Held is Held.Bool or Held.Int or Held.Float)                      // Not by their type
                && (b.Held is Held.Bool or Held.Int or Held.Float))
                return a.Number == b.Number;

            if (a.Held == Held.Text && b.Held == Held.Text)
                return string.Equals((string)a.Ref, (string)b.Ref, StringComparison.Ordinal);

            // A 2D vector is stored with Z at 0, so (1,2) equals (1,2,0).
            if (a.Held == Held.Vector && b.Held == Held.Vector)
                return a.X == b.X && a.Y == b.Y && a.Z == b.Z;

            if (a.Held == Held.Colour && b.Held == Held.Colour)
                return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;

            if (a.Held == Held.Object && b.Held == Held.Object)
                return Modding.Graphs.Objects.Same(a.Ref, b.Ref);

            // An object matches text that is its own address, e.g. "item/Squirrel".
            if (a.Held == Held.Object && b.Held == Held.Text)                        // Or an object against whatever it's addressed as
                return Modding.Graphs.Objects.Is(a.Ref, (string)b.Ref);

            if (b.Held == Held.Object && a.Held == Held.Text)
                return Modding.Graphs.Objects.Is(b.Ref, (string)a.Ref);

            // Lists and maps match only when they are the very same instance. Two lists with equal
            // contents are different.
            if (a.Held is Held.List or Held.Map && b.Held is Held.List or Held.Map)  // The very same list or map
                return a.Ref == b.Ref;

            // Anything else, such as a vector against text, is compared by its Text.
            return string.Equals(a.Text, b.Text, StringComparison.Ordinal);
        }

        // Stored as a value of each so that it still "matches the type"
        public static Value Empty(PinKind kind) => kind switch
        {
            PinKind.Bool => False,
            PinKind.Int => Of(0),
            PinKind.Float => Of(0f),
            PinKind.Text => Of(""),
            PinKind.Vector => Vector(0f, 0f, 0f),
            PinKind.Colour => Of(new Color(0f, 0f, 0f, 0f)),
            _ => Nothing,
        };

        // Lists and maps start empty in place of nothing
        public static bool Start(JToken t, PinKind kind, out Value v)
        {
            // Each call makes a new list or map, so pins started from one default never share a
            // collection.
            bool ok = Read(t, kind, out v);
            if (ok && kind == PinKind.List && v.Held == Held.Nothing) v = Of(new List<Value>());
            if (ok && kind == PinKind.Map && v.Held == Held.Nothing) v = Of(new GraphMap());
            return ok;
        }

        // From a pin's default as JSON
        public static bool Read(JToken t, PinKind kind, out Value v)
        {
            // Set first, so a failed read still leaves a value of the pin's kind.
            v = Empty(kind);
            // An explicit null is a good read, not a failure.
            if (t == null || t.Type == JTokenType.Null) return true;                 // Unwired loads as nothing

            switch (kind)
            {
                case PinKind.Bool:
                    // Strict. Neither "true" as text nor 1 is accepted as a yes/no.
                    if (t.Type != JTokenType.Boolean) return false;
                    v = Of((bool)t); return true;

                case PinKind.Int:
                    if (t.Type != JTokenType.Integer) return false;
                    // 1.0 is rejected, because only JSON integers are whole numbers here.
                    v = Of((long)t); return true;

                case PinKind.Float:
                    // A whole number is fine for a decimal pin.
                    if (t.Type is not (JTokenType.Integer or JTokenType.Float)) return false;
                    v = Of((double)t); return true;

                case PinKind.Text:
                case PinKind.Enum:
                    if (t.Type != JTokenType.String) return false;
                    v = Of((string)t); return true;

                case PinKind.Vector:
                    // [x,y] or [x,y,z]. Z defaults to 0.
                    if (t is JArray va && va.Count is 2 or 3 && Numbers(va))
                    {
                        v = Vector((float)va[0], (float)va[1], va.Count > 2 ? (float)va[2] : 0f);
                        return true;
                    }
                    return false;

                case PinKind.Colour:
                    if (t.Type == JTokenType.String && Colours.Read((string)t, out Color c))
                    {
                        v = Of(c); return true;
                    }
                    return false;

                case PinKind.Object:
                    if (t.Type != JTokenType.String) return false;
                    // An empty string is no object. Otherwise the address stays unresolved until
                    // Found looks it up.
                    v = string.IsNullOrEmpty((string)t) ? Nothing : new Value(Held.Object, 0, 0, 0, 0, 0, new Address((string)t));
                    return true;

                case PinKind.Map:
                    // A map is saved as [key, value] pairs, e.g. [["a",1],["b",2]].
                    if (t is not JArray mv) return false;
                    GraphMap map = new GraphMap();
                    foreach (JToken pair in mv)
                    {
                        // One bad pair fails the whole read, leaving v as this kind's empty value.
                        if (pair is not JArray p || p.Count != 2) return false;
                        map.Set(Guess(p[0]), Guess(p[1]));
                    }
                    v = Of(map);
                    return true;

                case PinKind.List:
                    if (t is not JArray lv) return false;
                    List<Value> list = new List<Value>(lv.Count);
                    foreach (JToken e in lv) list.Add(Guess(e));
                    v = Of(list);
                    return true;

                default:                                                             // Any other kind
                    // Kinds without their own rule are guessed from the JSON itself.
                    v = Guess(t);
                    return true;
            }
        }

        // Something without a kind to say what it is can still read from a json default
        static Value Guess(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Boolean: return Of((bool)t);
                case JTokenType.Integer: return Of((long)t);
                case JTokenType.Float: return Of((double)t);
                case JTokenType.String:
                    string s = (string)t;
                    // Only text starting with '#' is tried as a colour. "ff0000" stays text.
                    if (s.Length > 0 && s[0] == '#' && Colours.Read(s, out Color c)) return Of(c);
                    // A bare prefix such as "item/" stays plain text.
                    return Address.Looks(s) ? new Value(Held.Object, 0, 0, 0, 0, 0, new Address(s)) : Of(s);
                case JTokenType.Array:
                    JArray a = (JArray)t;
                    // Two or three numbers always read as a vector, so a default of [1,2] never
                    // becomes a list.
                    if (a.Count is 2 or 3 && Numbers(a)) return Vector((float)a[0], (float)a[1], a.Count > 2 ? (float)a[2] : 0f);
                    List<Value> list = new List<Value>(a.Count);
                    foreach (JToken e in a) list.Add(Guess(e));
                    return Of(list);
                // JSON objects and other tokens carry no value.
                default:
                    return Nothing;
            }
        }

        static bool Numbers(JArray a)
        {
            foreach (JToken e in a)
                if (e.Type is not (JTokenType.Integer or JTokenType.Float)) return false;
            return true;
        }

        // Value to json
        // address names what the object is, so that a live object can be written as its id
        public static JToken ToJson(in Value v, Func<object, string> address)
        {
            switch (v.Held)
            {
                case Held.Nothing: return JValue.CreateNull();
                case Held.Bool: return new JValue(v.Number != 0);
                // The cast truncates toward zero.
                case Held.Int: return new JValue((long)v.Number);
                case Held.Float: return new JValue(v.Number);
                case Held.Text: return new JValue((string)v.Ref);
                // A zero Z is left out. Reading it back restores Z as 0, so the value survives the
                // round trip.
                case Held.Vector: return v.Z == 0 ? new JArray(v.X, v.Y) : new JArray(v.X, v.Y, v.Z);
                case Held.Colour: return new JValue(Colours.Write(new Color(v.X, v.Y, v.Z, v.W)));
                case Held.Object:
                    // An address never looked up is written back word for word.
                    if (v.Ref is Address held) return new JValue(held.Text);
                    object o = v.Object;
                    // A destroyed object, or one the callback can't name, is saved as null.
                    string id = o == null || address == null ? null : address(o);
                    return id != null ? new JValue(id) : JValue.CreateNull();
                case Held.List:
                    JArray list = new JArray();
                    foreach (Value e in (List<Value>)v.Ref) list.Add(ToJson(in e, address));
                    return list;
                case Held.Map:
                    JArray pairs = new JArray();
                    GraphMap map = (GraphMap)v.Ref;
                    // Pairs are written in index order, so keys and values stay lined up.
                    for (int i = 0; i < map.Count; i++)
                    {
                        Value key = map.Keys[i];
                        Value value = map.Values[i];
                        pairs.Add(new JArray(ToJson(in key, address), ToJson(in value, address)));
                    }
                    return pairs;
                default: return JValue.CreateNull();
            }
        }

        // Swaps the address it holds for what it points at, looking it up only the first time
        internal Value Found(Func<Address, object> find) =>
            Held == Held.Object && Ref is Address address
                ? address.Resolved
                    ? address.Target != null ? Obj(address.Target) : Nothing        // Already looked up
                    : address.Resolve(find) is object o ? Obj(o) : Nothing          // Not found by the time it's asked for is nothing
                : this;
    }

    // Values that are something that exists in the game, right now - e.g. a kitty in a box
    // ^ Are what Held.Object is a value of, anywhere a value might take one from
    public sealed class Address
    {
        // The address exactly
        public readonly string Text;

        // When found - what object it is now, nothing while it still may return
        public object Target;
        /// <summary>
        /// Kept apart from Target, because a null Target after a lookup means "not found", not "not
        /// tried".
        /// </summary>
        public bool Resolved;

        public Address(string text) => Text = text;

        // The address' kinds
        public static readonly string[] Kinds =
        {
            "thing/", "item/", "quest/",
            "dialogue/", "asset/", "res/",
            "sound/", "picture/",
        };

        // Whether a string of text is an address
        public static bool Looks(string s)
        {
            // The prefix has to be followed by something.
            foreach (string kind in Kinds)                                           
                if (s.StartsWith(kind, StringComparison.Ordinal) && s.Length > kind.Length)
                    return true;
            return false;
        }

        // What the address is, once it can be
        public object Resolve(Func<Address, object> find)
        {
            // Set before calling find, so a find that throws, or asks for this same address again,
            // is not retried.
            Resolved = true;                                                         // Either way it's the answer now, it won't be checked again
            // Any exception counts as not found.
            try { Target = find?.Invoke(this); }
            catch (Exception) { Target = null; }
            return Target;
        }

        public override string ToString() => Text;
    }

    // "#889900" and "#889900dd", which is what authors bringing over from other editors would use
    public static class Colours
    {
        public static bool Read(string s, out Color c)
        {
            c = default;
            if (string.IsNullOrEmpty(s)) return false;
            // The '#' is optional.
            string hex = s[0] == '#' ? s.Substring(1) : s;
            // Only RRGGBB or RRGGBBAA. Short forms like "#fff" are rejected.
            if (hex.Length != 6 && hex.Length != 8) return false;                   

            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                return false;
            // "#889900" becomes 0x889900FF.
            if (hex.Length == 6) v = (v << 8) | 0xFF;                                // No alpha means opaque
            // Each byte scales to 0..1, e.g. 0x88 = 136 gives 136/255 ≈ 0.533.
            c = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f,
                          ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        public static string Write(Color c)
        {
            // Channels outside 0..1 are clamped. Math.Round goes to even, so 0.5 gives 127.5,
            // which rounds to 128.
            int B(float f) => Math.Max(0, Math.Min(255, (int)Math.Round(f * 255)));
            string s = $"#{B(c.r):x2}{B(c.g):x2}{B(c.b):x2}";
            // (1, 0.5, 0, 1) writes as "#ff8000". Semi-transparent adds two more digits.
            return B(c.a) == 0xFF ? s : s + B(c.a).ToString("x2");                   // Opaque needs no alpha
        }
    }
}
