using System;
using System.Collections.Generic;

namespace Modding.Patches
{
    /// <summary>
    /// Which component a word names. A mod may write the name of a base type while the game's component
    /// derives from it, and GetComponent asks by exact type - so a word names a component by inheritance,
    /// with a rule for which one to pick when several match.
    /// </summary>
    public static class PatchParts
    {
        public readonly struct Part
        {
            /// <summary>
            /// Parts are expected in order of Holder, nearest first. Pick reads them that way.
            /// </summary>
            public readonly int Holder;   // which ancestor of the object it sits on - 0 is the object itself
            public readonly Type Type;    // its exact type - null names nothing

            public Part(int holder, Type type) { Holder = holder; Type = type; }
        }

        /// <summary>
        /// True when a type IS the word, or derives from a type the word names - but only down to MonoBehaviour.
        /// </summary>
        public static bool Names(Type t, string name)
        {
            // The walk ends at the roots, so "MonoBehaviour" or "Behaviour" never names a part,
            // while "Camera" names a Camera.
            for (Type at = t; at != null && !Root(at); at = at.BaseType)
                if (Is(at, name)) return true;
            return false;
        }

        /// <summary>
        /// Where the chain stops being the author's code - Object, Component, Behaviour, MonoBehaviour.
        /// </summary>
        static bool Root(Type t) => t == typeof(object) || t == typeof(UnityEngine.Object) || t == typeof(UnityEngine.Component) || t == typeof(UnityEngine.Behaviour) || t == typeof(UnityEngine.MonoBehaviour);

        /// <summary>The short name, the full name, or a dotted tail of the full name.</summary>
        static bool Is(Type t, string name) => t.Name == name || t.FullName == name || (t.FullName != null && t.FullName.EndsWith("." + name, StringComparison.Ordinal));

        /// <summary>
        /// Which of the parts the word names. "nth" above 0 picks that one among all matches, in order.
        /// Otherwise, among the matches on the nearest holder, one whose own name is the word wins, and
        /// then the deeper type.
        /// </summary>
        /// <returns>The index into the parts - -1 when none matches, when two different types go by the word itself, or when nth is past them, the last two with <paramref name="problem"/> said.</returns>
        public static int Pick(IReadOnlyList<Part> parts, string wanted, int nth, out string problem)
        {
            problem = null;

            List<int> hits = new List<int>();
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].Type != null && Names(parts[i].Type, wanted)) hits.Add(i);
            if (hits.Count == 0) return -1;

            // two different types whose own name is the word: the writer has to say which
            System.Type named = null;
            foreach (int i in hits)
            {
                Type t = parts[i].Type;
                // Only types named by the word itself count here, not ones that match through a
                // base.
                if (!Is(t, wanted)) continue;
                if (named == null) named = t;
                else if (named != t)
                {
                    problem = "there is a " + named.FullName + " and a " + t.FullName + " - say which";
                    return -1;
                }
            }

            // nth counts across every holder, in the order of the parts. 0 means no number was
            // given.
            if (nth > 0)
            {
                if (nth < hits.Count) return hits[nth];
                problem = string.Format("there {0} going by \"{1}\" - #{2} is past them (#0 is the first)", hits.Count == 1 ? "is 1" : "are " + hits.Count, wanted, nth);
                return -1;
            }

            // Only the run of matches on the first match's holder is weighed. The loop stops at
            // the first match on another holder.
            int height = parts[hits[0]].Holder;
            int first = hits[0];
            foreach (int i in hits)
            {
                if (parts[i].Holder != height) break;
                Type candidate = parts[i].Type, kept = parts[first].Type;
                bool candidateAsked = Is(candidate, wanted), keptAsked = Is(kept, wanted);
                // && binds before ||. A type named by the word beats one that only derives from
                // such a type. Otherwise the deeper type wins, and on equal depth the earlier part
                // stays.
                if (candidateAsked && !keptAsked || candidateAsked == keptAsked && Depth(candidate) > Depth(kept)) first = i;
            }
            return first;
        }

        /// <summary>How many types there are on the way up from a type, itself included.</summary>
        static int Depth(Type t) { int n = 0; for (Type at = t; at != null; at = at.BaseType) n++; return n; }
    }
}
