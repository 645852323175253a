using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Graphs
{
    /// <summary>Helpers the generated nodes share.</summary>
    public static class GraphGen
    {
        /// <summary>
        /// Whether a node has something in the world to act on; a problem is recorded
        /// when it has not.
        /// </summary>
        public static bool InWorld(Step s, object o)
        {
            // Components go to the overload that also refuses the catalog's own objects. A null
            // fails this type test and is caught on the next line.
            if (o is Component c) return InWorld(s, c);
            if (o == null) { s.Problem($"\"{s.Def.Title}\" was given nothing to act on"); return false; }
            return true;
        }

        public static bool InWorld(Step s, Component c)
        {
            // Unity's == counts a destroyed component as null, so a destroyed one is reported as
            // nothing to act on.
            if (c == null) { s.Problem($"\"{s.Def.Title}\" was given nothing to act on"); return false; }
            if (Objects.IsCatalog(c.gameObject))
            { s.Problem($"\"{s.Def.Title}\" acts on things in the world, not on the catalog's own"); return false; }
            return true;
        }

        /// <summary>
        /// The game's list being read, as a graph's list, each item turned into a value;
        /// nothing for no list.
        /// </summary>
        public static Value List<T>(IReadOnlyList<T> list, Func<T, Value> each)
        {
            // No list gives Nothing, while an empty list gives an empty list value.
            if (list == null) return Value.Nothing;
            var values = new List<Value>(list.Count);
            for (int i = 0; i < list.Count; i++) values.Add(each(list[i]));
            return Value.Of(values);
        }

        /// <inheritdoc cref="List{T}(IReadOnlyList{T}, Func{T, Value})"/>
        public static Value List<T>(IList<T> list, Func<T, Value> each)
        {
            if (list == null) return Value.Nothing;
            var values = new List<Value>(list.Count);
            for (int i = 0; i < list.Count; i++) values.Add(each(list[i]));
            return Value.Of(values);
        }
    }
}
