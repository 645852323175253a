namespace Modding.Patches
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using Newtonsoft.Json.Linq;
    using UnityEngine;

    /// <summary>
    /// Walks a path from a game object down to its leaf and changes it in place.
    /// </summary>
    public static class PatchWriter
    {
        /// <summary>
        /// Takes the addressed part out of what this is at.
        /// </summary>
        public static void Cut(object root, PatchKey key, IPatchAssets assets, PatchJournal journal)
        {
            // The op is set before Write so that Into and Without see it. A cut takes no value, so
            // null goes in.
            key.Op = PatchOp.Cut;
            Write(root, key, null, assets, journal);
        }

        /// <summary>
        /// Takes the value laid on this key into each name it walks through, the last of which is 
        /// the one it holds as written, and puts that back where it was.
        /// </summary>
        public static void Write(object root, PatchKey key, JToken value, IPatchAssets assets, PatchJournal journal)
        {
            if (root == null)
            {
                throw new ModProblem($"\"{key}\": nothing to set it on");
            }

            List<PathStep> steps = key.Steps;
            PathStep first = steps[0];
            MemberInfo front = PatchMembers.Find(root.GetType(), first.Name);

            if (front == null)
            {
                throw new ModProblem($"\"{key}\": {Type(root)} has no \"{first.Name}\"{PatchMembers.Hint(root.GetType(), first.Name)}");
            }

            // A Cut is done by the step before its last, in Into. With one step there is nothing
            // holding the part to take out.
            if (key.Op == PatchOp.Cut && steps.Count < 2)
            {
                throw new ModProblem($"\"{key}\" is a whole field; say which of it goes: {first.Name}[2]");
            }

            // Kept as it is now, before it changes.
            journal?.Keep(root, front);

            object now = PatchMembers.Get(front, root);
            // Get and then Set, so that a struct field, which Get hands back as a copy, keeps the
            // change made to that copy.
            PatchMembers.Set(front, root, Into(root, journal, now, PatchMembers.TypeOf(front), steps, 1, key, value, assets));
        }

        /// <summary>
        /// Takes this from what is at it now to what the rest of its address calls for of it.
        /// <para>
        /// A live object is never replaced: a link to one inside the root is followed and changed 
        /// by the rest of its own address. Only the last step turns something into a value; the 
        /// others take what is there, building it only where nothing is, and put that back when 
        /// they have changed it.
        /// </para>
        /// </summary>
        private static object Into(object root, PatchJournal journal, object now, Type t, List<PathStep> steps, int i, PatchKey key, JToken value, IPatchAssets assets)
        {
            if (i == steps.Count)
            {
                return Last(now, t, key, value, assets);
            }

            PathStep step = steps[i];

            // A Cut takes what it addresses itself: what is here is put back without it.
            if (key.Op == PatchOp.Cut && i == steps.Count - 1)
            {
                // i is at least 1 here, because Write starts the walk at 1. steps[i - 1] is the
                // name holding the part to take out.
                return Without(now, t, step, key, steps[i - 1]);
            }

            if (step.IsField)
            {
                UnityEngine.Object link = now as UnityEngine.Object;

                // The walk starts again on the linked object with the steps from here on, and the
                // journal is passed on too. The link itself is handed back as it was, so the Set
                // above it puts the same object back.
                if (link != null && PatchMembers.Within.Invoke(root, link))
                {
                    // Changes the object the link is by the rest of its own address, in its own 
                    // place, going on what it has now.
                    Write(link, new PatchKey
                    {
                        Text = key.Text,
                        Op = key.Op,
                        Steps = steps.GetRange(i, steps.Count - i)
                    }, value, assets, journal);

                    return now;
                }

                // A link that is not within the root is neither followed nor replaced.
                if (typeof(UnityEngine.Object).IsAssignableFrom(t) || now is UnityEngine.Object)
                {
                    throw new ModProblem($"\"{key}\": \"{steps[i - 1]}\" is a link to {PatchValues.Named(t)} - change that by its own address");
                }

                // A field never set gets a new value to change.
                if (now == null)
                {
                    // What is built here is only stored by the Set of the caller.
                    now = PatchValues.New(t, key.Text);
                }

                MemberInfo front = PatchMembers.Find(now.GetType(), step.Name);

                if (front == null)
                {
                    throw new ModProblem($"\"{key}\": {PatchValues.Named(now.GetType())} has no \"{step.Name}\"{PatchMembers.Hint(now.GetType(), step.Name)}");
                }

                object next = PatchMembers.Get(front, now);
                PatchMembers.Set(front, now, Into(root, journal, next, PatchMembers.TypeOf(front), steps, i + 1, key, value, assets));
                return now;
            }

            if (now is IList list)
            {
                // An element is found by its id or name, or by its place, and changed where it is.
                if (PatchValues.List(t.IsArray || t.IsGenericType ? t : now.GetType(), out Type element))
                {
                    // Place counts a negative index from the end and gives -1 when it is past the
                    // list. For 3 elements, [-1] is 2 and [3] is past them.
                    int index = step.IsKey ? Keyed(list, step.Key) : PatchKey.Place(step.Index, list.Count);

                    if (index < 0)
                    {
                        throw new ModProblem(step.IsKey
                            ? $"\"{key}\": no element of \"{steps[i - 1]}\" has the id or name \"{step.Key}\""
                            : $"\"{key}\": \"{steps[i - 1]}\" has {list.Count} - [{step.Index}] is past them (0 is the first, -1 the last)");
                    }

                    // The element is written back to its place, so a struct element keeps its
                    // change.
                    list[index] = Into(root, journal, list[index], element, steps, i + 1, key, value, assets);
                    return now;
                }
            }

            if (now is IDictionary map && t.IsGenericType && t.GetGenericArguments().Length == 2)
            {
                Type[] entry = t.GetGenericArguments();
                object key2 = PatchValues.Convert(step.IsKey ? new JValue(step.Key) : new JValue(step.Index), entry[0], null, assets, key.Text);
                // A missing entry starts from null and is built further down. The assignment then
                // adds it to the map.
                map[key2] = Into(root, journal, map.Contains(key2) ? map[key2] : null, entry[1], steps, i + 1, key, value, assets);
                return now;
            }

            // A list never set is not built just to index into it.
            if (now == null && PatchValues.List(t, out _))
            {
                throw new ModProblem($"\"{key}\": \"{steps[i - 1]}\" is empty - [{step}] is past it");
            }

            throw new ModProblem($"\"{key}\": \"{steps[i - 1]}\" is not a list");
        }

        /// <summary>
        /// What is laid on this key as it stands at its last step - which is its last name, and the 
        /// only place a value goes.
        /// </summary>
        private static object Last(object now, Type t, PatchKey key, JToken value, IPatchAssets assets)
        {
            if (key.Op == PatchOp.None)
            {
                return PatchValues.Convert(value, t, now, assets, key.Text);
            }

            if (!PatchValues.List(t, out Type element))
            {
                throw new ModProblem($"\"{key}\": + and - are for lists; this holds {PatchValues.Named(t)}");
            }

            // A single value counts as a list of one, so 5 and [5] mean the same.
            JArray mine = value as JArray ?? new JArray(value);
            List<object> existing = new List<object>();

            if (now is IList known)
            {
                foreach (object e in known)
                {
                    existing.Add(e);
                }
            }

            if (key.Op == PatchOp.Append)
            {
                for (int e = 0; e < mine.Count; e++)
                {
                    // Each element gets its own place in the key text, so an error names the
                    // element that failed.
                    existing.Add(PatchValues.Convert(mine[e], element, null, assets, $"{key.Text}[{e}]"));
                }

                // The collection is built again rather than added to in place, so a fixed-size
                // array can grow.
                return PatchValues.Build(t, element, existing);
            }

            foreach (JToken taken in mine)
            {
                int was = existing.Count;
                // Each value given takes out every element it matches. One that matches nothing
                // throws before Build, so nothing is set and the list stays as it was.
                existing.RemoveAll(e => Matches(e, taken, element, assets, key.Text));

                if (existing.Count == was)
                {
                    throw new ModProblem($"\"{key}\": nothing in it matches {taken.ToString(Newtonsoft.Json.Formatting.None)}");
                }
            }

            return PatchValues.Build(t, element, existing);
        }

        /// <summary>
        /// Takes what the step before it holds at its last name and puts back what it is without 
        /// that, where what it is holds what is declared at that name the way a list does. Not by 
        /// what is laid on the key, which holds nothing here.
        /// </summary>
        private static object Without(object now, Type t, PathStep s, PatchKey key, PathStep holder)
        {
            if (s.IsField)
            {
                throw new ModProblem($"\"{key}\": only a list's element goes by its path - {holder}[2]");
            }

            if (now is IDictionary map && t.IsGenericType && t.GetGenericArguments().Length == 2)
            {
                object cutKey = PatchValues.Convert(s.IsKey ? new JValue(s.Key) : new JValue(s.Index), t.GetGenericArguments()[0], null, null, key.Text);

                if (!map.Contains(cutKey))
                {
                    throw new ModProblem($"\"{key}\": \"{holder}\" has no [{s}]");
                }

                // A map loses its entry in place. A list is built again without it, below.
                map.Remove(cutKey);
                return now;
            }

            if (now is not IList list || !PatchValues.List(t.IsArray || t.IsGenericType ? t : now.GetType(), out Type element))
            {
                throw new ModProblem($"\"{key}\": \"{holder}\" is not a list");
            }

            int index = s.IsKey ? Keyed(list, s.Key) : PatchKey.Place(s.Index, list.Count);

            if (index < 0)
            {
                throw new ModProblem(s.IsKey
                    ? $"\"{key}\": no element of \"{holder}\" has the id or name \"{s.Key}\""
                    : $"\"{key}\": \"{holder}\" has {list.Count} - [{s.Index}] is past them");
            }

            // Only the one element at index goes, even when more answer to the same key.
            List<object> kept = new List<object>(list.Count);

            for (int e = 0; e < list.Count; e++)
            {
                if (e != index)
                {
                    kept.Add(list[e]);
                }
            }

            return PatchValues.Build(t.IsArray || t.IsGenericType ? t : now.GetType(), element, kept);
        }

        /// <summary>
        /// True if what it is at it is what the value is, which is how an element to be taken out 
        /// is matched. A thing - a sprite, a tool - matches by its name, or through the assets 
        /// when the value is an address.
        /// </summary>
        public static bool Matches(object e, JToken g, Type element, IPatchAssets assets, string key)
        {
            if (e == null)
            {
                // A null element matches only a missing value or a JSON null.
                return g == null || g.Type == JTokenType.Null;
            }

            if (typeof(UnityEngine.Object).IsAssignableFrom(element))
            {
                // A thing can only be named by a string, either an address or its name.
                if (g.Type != JTokenType.String)
                {
                    return false;
                }

                string text = (string)g;

                if (PatchAddress.Looks(text))
                {
                    return e == assets.Link(text, element);
                }

                return e is UnityEngine.Object asset && PatchMembers.NameOf(asset) == text;
            }

            if (g is JObject instance)
            {
                // Matched by its id or name, whichever the value gives first.
                foreach (string find in new[] { "id", "name" })
                {
                    // Only the first of "id" or "name" that the value gives is looked at. An
                    // element without that field never matches.
                    if (instance[find] != null)
                    {
                        MemberInfo field = PatchMembers.Find(e.GetType(), find);
                        return field != null && Equals(PatchMembers.Get(field, e)?.ToString(), (string)instance[find]);
                    }
                }

                throw new ModProblem($"\"{key}\": say which to take out by its \"id\" or \"name\"");
            }

            // A string value is compared with the first of the element's "id" or "name" fields
            // that exists. With neither, it is converted and compared as a value.
            if (g.Type == JTokenType.String && e is not (string or Enum))
            {
                foreach (string find in new[] { "id", "name" })
                {
                    MemberInfo field = PatchMembers.Find(e.GetType(), find);

                    if (field != null)
                    {
                        return Equals(PatchMembers.Get(field, e)?.ToString(), (string)g);
                    }
                }
            }

            object converted = PatchValues.Convert(g, element, null, assets, key);
            return Equals(e, converted);
        }

        /// <summary>
        /// The index of the element of a list with this name - by which a mod says which of the 
        /// things on it it means, rather than where it comes in the file - or -1 if there is none.
        /// <para>
        /// A string, a number or a switch answers to its own text; a sprite or a tool answers to 
        /// its name; any other object answers to its id or its name.
        /// </para>
        /// </summary>
        public static int Keyed(IList list, string key)
        {
            for (int i = 0; i < list.Count; i++)
            {
                object item = list[i];

                // Null elements answer to no key.
                if (item == null)
                {
                    continue;
                }

                if (item is string text)
                {
                    if (text == key)
                    {
                        return i;
                    }

                    continue;
                }

                if (item is Enum || item.GetType().IsPrimitive)
                {
                    // Text is made with the invariant culture, so 1.5 reads "1.5" wherever the
                    // game runs. An enum's name matches in any case.
                    if (string.Equals(Convert.ToString(item, CultureInfo.InvariantCulture), key, item is Enum ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    {
                        return i;
                    }

                    continue;
                }

                if (item is UnityEngine.Object singled)
                {
                    if (PatchMembers.NameOf(singled) == key)
                    {
                        return i;
                    }

                    continue;
                }

                // "id" is tried before "name", and the first element that answers wins.
                foreach (string find in new[] { "id", "name" })
                {
                    MemberInfo known = PatchMembers.Find(item.GetType(), find);

                    if (known != null && Equals(PatchMembers.Get(known, item)?.ToString(), key))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        private static string Type(object o)
        {
            // Used in error messages. A thing also gives its name, so the message shows which one
            // it is.
            return o is UnityEngine.Object asset ? $"{asset.GetType().Name} {PatchMembers.NameOf(asset)}" : o.GetType().Name;
        }
    }
}
