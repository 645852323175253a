using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Pick
{
    /// <summary>
    /// Items whose content is not shown yet: they are marked with a note instead of a price.
    /// </summary>
    public static class Drafts
    {
        public const string Words = "not released yet";

        /// When set, the ids in it are taken as drafts instead of asking the shown content.
        public static ISet<string> Fake;

        public static bool Is(string address)
        {
            var id = IdOf(address);
            // When Fake is set it replaces the content check entirely. A null id is never a draft.
            return id != null && (Fake?.Contains(id) ?? !ModShown.Content(id));
        }

        /// A thing by its name, addressed as thing/name.
        public static bool Thing(string name) =>
            !string.IsNullOrEmpty(name) && Is("thing/" + Saving.Content.Bare(name));

        /// <summary>
        /// Only our own items count, and the address falls back to Value.
        /// </summary>
        public static bool Of(Pickable p) =>
            p != null && p.From == PickFrom.Ours && Is(p.Address ?? p.Value);

        /// Adds the note to a row whose address is a draft.
        public static void Note(VisualElement row, string address)
        {
            if (row != null && Is(address))
                row.Add(BenchLook.Text(Words, "b-draft"));
        }

        /// The id, however the item is addressed; null for what is not ours.
        public static string IdOf(string address)
        {
            if (string.IsNullOrEmpty(address)) return null;
            // Ordinal comparison, so matching is case-sensitive and culture-independent.
            if (address.StartsWith("item/", System.StringComparison.Ordinal) ||
                address.StartsWith("thing/", System.StringComparison.Ordinal)) return address;
            if (address.StartsWith("rp/items/", System.StringComparison.Ordinal))
                return "item/" + address.Substring(address.LastIndexOf('/') + 1);
            if (address.StartsWith("res/", System.StringComparison.Ordinal)) address = address.Substring(4);
            if (!address.StartsWith("RP/Icons/", System.StringComparison.Ordinal)) return null;
            var stem = address.Substring("RP/Icons/".Length);
            // 7 is the length of "_Ground", so res/RP/Icons/Gun_Ground gives item/Gun.
            if (stem.EndsWith("_Ground", System.StringComparison.Ordinal)) stem = stem.Substring(0, stem.Length - 7);
            // Nested or empty stems are not ours.
            return stem.Length > 0 && stem.IndexOf('/') < 0 ? "item/" + stem : null;
        }
    }
}
