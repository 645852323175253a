/*
 * Shows a context menu at a panel point and closes it on a choice or a press elsewhere. A veil
 * covering the root holds the list, which is placed where the click landed; each item becomes a
 * separator or a row with its label and optional key text. Clicking a row that isn't Off removes
 * the veil and then runs the row's action, and once the list has been laid out Keep moves it back
 * inside the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
    public static class FlowMenu
    {
        /// <summary>
        /// When Line is set the item is drawn as a separator and its other fields are ignored.
        /// </summary>
        public struct Item
        {
            public string Label;
            // What it's bound to — shown, not acted on.
            public string Key;
            public Action Run;
            public bool Danger;
            public bool Line;
            public bool Off;             // still named, so its shortcut can be shown, but can't be chosen here

            public static Item Gap => new() { Line = true };
        }

        public static void Show(VisualElement root, Vector2 panelPoint, IReadOnlyList<Item> items, string head = null)
        {
            var veil = new VisualElement();
            veil.AddToClassList("b-pop");
            veil.style.position = Position.Absolute;
            veil.style.left = veil.style.top = veil.style.right = veil.style.bottom = 0;

            var list = BenchLook.Box("b-modal", "f-menu");
            list.style.position = Position.Absolute;
            // Where the click landed.
            var at = root.WorldToLocal(panelPoint);
            list.style.left = at.x;
            list.style.top = at.y;

            if (head != null)
                list.Add(BenchLook.Text(head, "f-menu-head"));
            foreach (var item in items)
            {
                if (item.Line) { list.Add(BenchLook.Box("f-menu-line")); continue; }
                var row = BenchLook.Box("f-menu-row");
                row.EnableInClassList("danger", item.Danger);
                row.EnableInClassList("off", item.Off);
                row.Add(BenchLook.Text(item.Label, "grow"));
                if (item.Key != null) row.Add(BenchLook.Text(item.Key, "f-menu-key", "mono"));
                var run = item.Run;
                if (!item.Off) row.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation(); // the click mustn't fall through to the editor
                    veil.RemoveFromHierarchy();
                    run?.Invoke();
                });
                list.Add(row);
            }

            // Anywhere but the list sheds it.
            veil.Add(list);
            veil.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only a press on the veil itself closes the menu; presses on the list target its
                // children.
                if (e.target == veil) veil.RemoveFromHierarchy();
            });
            list.RegisterCallback<GeometryChangedEvent>(_ => Keep(root, list));
            root.Add(veil);
        }

        // The corner where the click landed may not hold the longest one of the list.
        internal static void Keep(VisualElement root, VisualElement box)
        {
            // With a root 800 wide and a 200-wide box at left 700, xMax 900 passes 796, so left
            // becomes 596; the box never goes nearer than 4 to the top-left edge.
            var at = box.layout;
            var extent = root.contentRect;
            if (at.xMax > extent.width - 4)
                box.style.left = Mathf.Max(4, extent.width - 4 - at.width);
            if (at.yMax > extent.height - 4)
                box.style.top = Mathf.Max(4, extent.height - 4 - at.height);
        }
    }
}
