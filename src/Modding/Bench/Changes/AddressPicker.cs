/*
 * Opens the shared picker for a change target and hands back the pick as a Named. A kind word
 * narrows the picker to one kind, and the picked kind is turned back into the same word.
 */
using System;
using Modding.Bench.Pick;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Changes
{
    // Asks what to change through the shared picker, limited to one kind when one is given.
    public static class AddressPicker
    {
        public static void Open(VisualElement root, VisualElement under, string kind, Action<Named> picked)
        {
            // Any other word, null included, gives no kind, so the picker offers all six kinds;
            // "quest", for example, offers quests alone.
            PickKind? only = kind switch
            {
                "thing" => PickKind.Thing,
                "item" => PickKind.Item,
                "quest" => PickKind.Quest,
                "dialogue" => PickKind.Dialogue,
                "asset" => PickKind.Asset,
                "rp" => PickKind.Rp,
                _ => null
            };
            var ask = new PickWant("what to change", only.HasValue ? new[] { only.Value } : All)
            {
                Optional = false
            };
            PickerView.Open(root, under, ask, null, (p, _) =>
            {
                if (p != null)
                {
                    // Called only when something was picked. The address falls back to the pick's
                    // value when it has none.
                    picked?.Invoke(new Named(p.Address ?? p.Value, Word(p.Kind), p.Title, p.Group));
                }
            });
        }

        /// <summary>
        /// Every kind not listed here, Rp included, becomes "rp".
        /// </summary>
        private static string Word(PickKind k) => k switch
        {
            PickKind.Thing => "thing", PickKind.Item => "item", PickKind.Quest => "quest",
            PickKind.Dialogue => "dialogue", PickKind.Asset => "asset", _ => "rp"
        };
        static readonly PickKind[] All =
            { PickKind.Thing, PickKind.Item, PickKind.Quest, PickKind.Dialogue, PickKind.Asset, PickKind.Rp };
    }

}
