using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Modding.Patches
{
    /// <summary>
    /// The old contents of everything one pack did to one world, and the way back.
    /// </summary>
    public sealed class PatchJournal
    {
        /// <summary>How many things can come back.</summary>
        public int Count => _kept.Count;

        /// <summary>
        /// Kept in the order things were first kept. Undo walks it backwards.
        /// </summary>
        readonly List<Kept> _kept = new List<Kept>();

        /// <summary>
        /// Whether a world's pack object is still ITS world's - a Unity object is fake-null once its
        /// scene is gone, and the way back must not assign into something that is not there any more.
        /// </summary>
        public static Func<object, bool> Alive = o => o != null;

        /// <summary>
        /// The owner is matched by reference and the key by Equals, so two equal but distinct
        /// owners are kept apart.
        /// </summary>
        readonly HashSet<(object, object)> _seen = new HashSet<(object, object)>(new Pair());

        sealed class Pair : IEqualityComparer<(object, object)>
        {
            /// <summary>
            /// == on object-typed items compares references, which agrees with
            /// RuntimeHelpers.GetHashCode below. An owner's own Equals is never used.
            /// </summary>
            public bool Equals((object, object) a, (object, object) b) => a.Item1 == b.Item1 && Equals(a.Item2, b.Item2);
            public int GetHashCode((object, object) p) => RuntimeHelpers.GetHashCode(p.Item1) * 31 + (p.Item2?.GetHashCode() ?? 0);
        }

        /// <summary>Compares by reference only.</summary>
        sealed class Same : IEqualityComparer<object>
        {
            public bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        struct Kept
        {
            public object Owner;
            public object Key;          // what put it back: a member, or a row's name in a list
            public object Old;
            public Action<object, object> Back; // set(owner, old)
        }

        /// <summary>
        /// Keeps a deep copy of owner.<paramref name="member"/>'s value, once, to be written back into
        /// the same field or property on Undo.
        /// </summary>
        public void Keep(object owner, MemberInfo member)
        {
            if (owner == null || member == null) return;
            // Only the first Keep for an owner and member is recorded, and it is checked before
            // the value is read. Undo therefore puts back the value from before the first patch,
            // not one in between.
            if (_seen.Contains((owner, member))) return;

            // the old value is copied, never kept by reference - what is kept must not change when the
            // live value is edited afterwards
            object old = member is FieldInfo field ? field.GetValue(owner) : ((PropertyInfo)member).GetValue(owner);
            Keep(owner, member, PatchCopy.Deep(old), (object o, object v) =>
            {
                if (member is FieldInfo f) f.SetValue(o, v);
                else ((PropertyInfo)member).SetValue(o, v);
            });
        }

        /// <summary>Keeps one thing by hand - a row in a list, a row's name.</summary>
        public void Keep(object owner, object key, object old, Action<object, object> back)
        {
            if (owner == null) return;
            // A duplicate is dropped, so the first old value kept for a pair always wins.
            if (!_seen.Add((owner, key))) return;
            _kept.Add(new Kept { Owner = owner, Key = key, Old = old, Back = back });
        }

        /// <summary>Whether this one is kept already.</summary>
        public bool Has(object owner, object key) => _seen.Contains((owner, key));

        /// <summary>The owners kept so far, each once.</summary>
        public void Owners(List<object> into)
        {
            // Owners are told apart by reference, whatever Equals they declare.
            HashSet<object> have = new HashSet<object>(new Same());
            foreach (Kept k in _kept)
                if (have.Add(k.Owner)) into.Add(k.Owner);
        }

        /// <summary>A fresh copy of the old value this one kept.</summary>
        public bool TryGet(object owner, object key, out object old)
        {
            old = null;
            // _seen turns away unknown pairs before the linear scan of _kept.
            if (owner == null || !_seen.Contains((owner, key))) return false;
            foreach (Kept k in _kept)
                if (k.Owner == owner && Equals(k.Key, key)) { old = PatchCopy.Deep(k.Old); return true; }
            return false;
        }

        public void Undo()
        {
            List<Exception> failed = null;
            // Newest first, so where entries overlap, the state kept earliest is the one that
            // stays.
            for (int i = _kept.Count - 1; i >= 0; i--)
            {
                Kept k = _kept[i];
                if (!Alive(k.Owner)) continue;   // the world is gone - so is everything it had
                // Back receives the kept value itself, not a copy. After the Clear below, the
                // journal no longer holds it.
                try { k.Back(k.Owner, k.Old); }
                catch (Exception e) { (failed ??= new List<Exception>()).Add(e); }
            }
            // Cleared even when some failed. A failed entry is not tried again.
            _kept.Clear();
            _seen.Clear();

            // one that cannot go back must not cost the ones that could - it gets its own shout
            if (failed != null) throw new AggregateException("some patches could not be put back", failed);
        }

        /// <summary>
        /// An entry that the other journal already has is dropped, so the other journal's older
        /// value wins. The rest is appended after its entries, and this journal ends up empty.
        /// </summary>
        public void MoveInto(PatchJournal into)
        {
            foreach (Kept k in _kept)
                if (into._seen.Add((k.Owner, k.Key)))
                    into._kept.Add(k);
            _kept.Clear();
            _seen.Clear();
        }

        public void Clear() { _kept.Clear(); _seen.Clear(); }
    }

    /// <summary>
    /// A deep copy of a value the Game owns - enough to put it BACK with, not a general clone.
    /// </summary>
    public static class PatchCopy
    {
        /// <summary>
        /// MemberwiseClone is protected, so it is called through reflection.
        /// </summary>
        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        sealed class Same : IEqualityComparer<object>
        {
            public bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        /// <summary>
        /// A fresh map for each call: references shared inside one value stay shared in its copy,
        /// and nothing is shared between two copies.
        /// </summary>
        public static object Deep(object value) => Copy(value, new Dictionary<object, object>(new Same()), 0);

        /// <summary>What is NOT copied - a plain value, or a handle that is shared as it is.</summary>
        public static bool Shared(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
                || typeof(UnityEngine.Object).IsAssignableFrom(t) || typeof(Type).IsAssignableFrom(t)
                || typeof(Delegate).IsAssignableFrom(t) || typeof(MemberInfo).IsAssignableFrom(t)
                || (!t.IsValueType && t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal))
                || t.IsPointer || t == typeof(System.IntPtr);
        }

        static object Copy(object value, Dictionary<object, object> done, int depth)
        {
            if (value == null) return null;

            Type t = value.GetType();
            // Below depth 64 the value is handed back as it is, so the copy shares that part with
            // the live value.
            if (Shared(t) || depth > 64) return value;    // 64: far past any real tree's depth, before a cycle eats the stack

            // a reference is copied once whatever points at it more than once - or the copy grows
            if (!t.IsValueType && done.TryGetValue(value, out object copied)) return copied;

            if (value is Array array)
            {
                // Array.Clone copies only the slots. It is recorded before the elements are
                // copied, so an element that points back at the array gets the copy.
                Array copy = (Array)array.Clone();
                if (!t.IsValueType) done[value] = copy;
                // The slots are walked unless the element type is Shared. An object[] is always
                // walked, since object is not Shared.
                if (!Shared(t.GetElementType()) || (t.GetElementType().IsValueType && !t.GetElementType().IsPrimitive && !t.GetElementType().IsEnum))
                    for (int i = 0; i < array.Length; i++)
                        copy.SetValue(Copy(array.GetValue(i), done, depth + 1), i);
                return copy;
            }

            // a List becomes a new list of the same type, each row copied
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                // Created with the old count as its capacity, then filled in the same order.
                System.Collections.IList copy = (System.Collections.IList)Activator.CreateInstance(t, new object[] { ((System.Collections.ICollection)(System.Collections.IList)value).Count });
                // Recorded before the rows, so a row pointing back at its own list gets the copy.
                done[value] = copy;
                foreach (object row in (System.Collections.IList)value) copy.Add(Copy(row, done, depth + 1));
                return copy;
            }

            // Only System.Collections.Generic dictionaries that have a constructor with no
            // arguments are rebuilt. Keys are copied as well as values.
            if (value is System.Collections.IDictionary dict && t.GetConstructor(Type.EmptyTypes) != null && t.Namespace == "System.Collections.Generic")
            {
                System.Collections.IDictionary copy = (System.Collections.IDictionary)Activator.CreateInstance(t);
                done[value] = copy;
                foreach (System.Collections.DictionaryEntry e in dict)
                    copy[Copy(e.Key, done, depth + 1)] = Copy(e.Value, done, depth + 1);
                return copy;
            }

            // a HashSet, Queue or Stack becomes a new one of the same type, each item copied
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(HashSet<>) || t.GetGenericTypeDefinition() == typeof(Queue<>) || t.GetGenericTypeDefinition() == typeof(Stack<>)))
            {
                Type def = t.GetGenericTypeDefinition();
                object copy = def == typeof(HashSet<>) ? Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(value)) : Activator.CreateInstance(t);
                // Recorded before the items, so an item pointing back at its own collection gets the copy.
                done[value] = copy;
                MethodInfo add = t.GetMethod(def == typeof(HashSet<>) ? "Add" : def == typeof(Queue<>) ? "Enqueue" : "Push");
                List<object> items = new List<object>();
                foreach (object item in (System.Collections.IEnumerable)value) items.Add(Copy(item, done, depth + 1));
                // a Stack enumerates from the top, so it is pushed back bottom first
                if (def == typeof(Stack<>)) items.Reverse();
                foreach (object item in items) add.Invoke(copy, new[] { item });
                return copy;
            }

            // any other reference type from System is shared as it is
            if (!t.IsValueType && t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return value;

            // For a boxed struct this gives a new box, and the SetValue calls below write into
            // that box.
            object clone = Clone.Invoke(value, null);
            // Recorded before the fields are walked, so a cycle closes on the clone instead of
            // recursing.
            if (!t.IsValueType) done[value] = clone;

            // MemberwiseClone is a shallow field copy: every field that is not shared needs its own copy too
            for (Type type = t; type != null && type != typeof(object) && type != typeof(ValueType); type = type.BaseType)
            {
                // DeclaredOnly on each level of the chain, so private fields of base classes are
                // reached too.
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Skipped by the field's declared type. A field typed object is always walked,
                    // since its value may need its own copy.
                    if (Shared(f.FieldType) && f.FieldType != typeof(object)) continue;
                    object v = f.GetValue(clone);
                    if (v != null) f.SetValue(clone, Copy(v, done, depth + 1));
                }
            }
            return clone;
        }
    }
}
