/*
 * Builds a value's text by checking which kind it holds; lists and maps call Text on each item, so
 * nested ones print whole.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Modding.Graphs
{
    public readonly partial struct Value
    {
        /// <summary>
        /// The value as words: numbers in the invariant culture, a vector as (x, y) or (x, y, z), a
        /// colour as #rrggbb, an object as its name, a list as [a, b], nothing as "".
        /// </summary>
        public string Text
        {
            get
            {
                switch (Held)
                {
                    // Bools and ints are both kept in Number; any non-zero Number reads as true,
                    // and an int is truncated through long.
                    case Held.Bool: return Number != 0 ? "true" : "false";
                    case Held.Int: return ((long)Number).ToString(CultureInfo.InvariantCulture);
                    // "R" writes the float so it reads back to the same value.
                    case Held.Float: return Number.ToString("R", CultureInfo.InvariantCulture);
                    case Held.Text: return (string)Ref;
                    case Held.Vector:
                        // The third part is dropped only when Z is exactly zero, so (1, 2, 0)
                        // prints as (1, 2).
                        return Z == 0
                            ? "(" + F(X) + ", " + F(Y) + ")"
                            : "(" + F(X) + ", " + F(Y) + ", " + F(Z) + ")";
                    case Held.Colour: return Colours.Write(new UnityEngine.Color(X, Y, Z, W));
                    // A destroyed or dead object prints as "", unless it is an Address, which is
                    // always named.
                    case Held.Object: return Modding.Graphs.Objects.Alive(Ref) || Ref is Address ? Modding.Graphs.Objects.Name(Ref) : "";
                    case Held.List:
                        var list = new StringBuilder("[");
                        var items = (List<Value>)Ref;
                        for (int i = 0; i < items.Count; i++) list.Append(i > 0 ? ", " : "").Append(items[i].Text);
                        return list.Append(']').ToString();
                    case Held.Map:
                        var map = (GraphMap)Ref;
                        var pairs = new StringBuilder("{");
                        // Pairs are printed in the map's index order, as {key: value, key: value}.
                        for (int i = 0; i < map.Count; i++) pairs.Append(i > 0 ? ", " : "").Append(map.Keys[i].Text).Append(": ").Append(map.Values[i].Text);
                        return pairs.Append('}').ToString();
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Up to three decimals, with trailing zeros dropped: 2 gives "2", 1.5 gives "1.5", and
        /// 0.12345 gives "0.123".
        /// </summary>
        static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
