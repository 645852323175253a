using System;

namespace Modding.Bench.Pick
{
    /// <summary>
    /// What a place wants to put in a box - and how a CHOSEN thing is
    /// written down.
    /// </summary>
    public sealed class PickWant
    {
        public PickKind[] Kinds;
        /// <summary>The TYPE a reference holds, by its namespaced name.</summary>
        public string Of;
        /// <summary>
        /// A lead that list values may carry but the written form leaves out.
        /// </summary>
        public string Bare;
        public string[] Choices;

        /// <summary>Whether something typed in that is not in the list can be used.</summary>
        public bool Free;

        public bool OursOnly;

        public Func<Pickable, bool> Keep;

        /// <summary>What is written ahead of the name.</summary>
        public string Prefix = "";

        /// <summary>What is written ahead of Prefix when the thing is one of ours.</summary>
        public string OursPrefix = "";

        /// <summary>"Nothing" in the list, unless the thing is a choice among set ones.</summary>
        public bool Optional = true;

        /// <summary>What it is called when there is room for a sentence.</summary>
        public string Noun = "something";

        public PickWant(string noun, params PickKind[] kinds) { Noun = noun; Kinds = kinds; }

        public bool Takes(PickKind k) => Array.IndexOf(Kinds, k) >= 0;

        /// <summary>The written form, with what it IS said up front where it is written down.</summary>
        public string Write(Pickable p)
        {
            if (p == null) return null;
            var v = p.Value ?? "";
            // For example, with Bare "Items/", Prefix "item:" and OursPrefix "mod:", our
            // "Items/Sword" is written "mod:item:Sword" and anyone else's "item:Sword".
            if (Bare != null && v.StartsWith(Bare, StringComparison.Ordinal)) v = v.Substring(Bare.Length);
            return (p.From == PickFrom.Ours ? OursPrefix : "") + Prefix + v;
        }

        /// <summary>Back from the written form, to the spelling the lists are kept in.</summary>
        public string Read(string written)
        {
            if (string.IsNullOrEmpty(written)) return written;
            var s = written;
            // Prefixes come off in the reverse of the order Write puts them on, so
            // "mod:item:Sword" gives back "Items/Sword".
            if (OursPrefix.Length > 0 && s.StartsWith(OursPrefix, StringComparison.Ordinal)) s = s.Substring(OursPrefix.Length);
            if (Prefix.Length > 0 && s.StartsWith(Prefix, StringComparison.Ordinal)) s = s.Substring(Prefix.Length);
            // Bare is added only where it is missing.
            return Bare == null || s.StartsWith(Bare, StringComparison.Ordinal) ? s : Bare + s;
        }

        /// <summary>
        /// What a field of the given type wants: an item, a quest, a
        /// thing in the scene, or one of the game's assets of that type.
        /// </summary>
        public static PickWant ForType(Type t)
        {
            if (t == null) return null;
            // Types are matched by full name, not by reference.
            if (t.FullName == "Player.ItemData") return new PickWant("an item", PickKind.Item);
            if (t.FullName == "Story.Quest")
                return new PickWant("a quest", PickKind.Quest);
            // Components are tested before ScriptableObject. Any other type gets null, meaning no
            // picker.
            if (t.FullName == "UnityEngine.GameObject" || t.IsSubclassOf(typeof(UnityEngine.Component))) return new PickWant("a thing", PickKind.Thing);
            if (t.IsSubclassOf(typeof(UnityEngine.ScriptableObject))) return new PickWant("one of the game's " + t.Name, PickKind.Asset) { Of = t.FullName };
            return null;
        }
    }
}
