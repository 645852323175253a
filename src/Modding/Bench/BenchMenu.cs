using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    // A small menu that drops from a piece of the window, and does nothing else. A click
    // outside it lands on its own veil, which closes the menu and takes nothing with it.
    public static class BenchMenu
    {
        // `chosen` marks the row that is the current choice.
        public static void Show(VisualElement root, VisualElement under, IReadOnlyList<string> items,
            int chosen, Action<int> pick)
        {
            var veil = new VisualElement();
            veil.AddToClassList("b-pop");
            veil.style.position = Position.Absolute;
            veil.style.left = veil.style.top = veil.style.right = veil.style.bottom = 0;

            var list = BenchLook.Box("b-modal");
            list.style.position = Position.Absolute;
            list.style.minWidth = Mathf.Max(180, under.worldBound.width);
            list.style.maxHeight = 420;
            // The element's bottom-left corner, moved from world space into the root's, so the
            // list hangs just under it.
            Vector2 at = root.WorldToLocal(new Vector2(under.worldBound.xMin, under.worldBound.yMax));
            list.style.left = at.x;
            list.style.top = at.y + 2;
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("b-scroll");
            for (int i = 0; i < items.Count; i++)
            {
                // A copy for each row, because the loop variable itself is shared by all the
                // lambdas.
                int at2 = i;
                var item = BenchLook.Box("b-item");
                item.style.height = 30;
                item.EnableInClassList("on", i == chosen);
                item.Add(BenchLook.Text(items[i], i == chosen ? new string[0] : new[] { "dim" }));
                item.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    // The veil goes before pick runs, so the menu is already closed even if pick
                    // opens another or throws.
                    veil.RemoveFromHierarchy();
                    pick(at2);
                });
                scroll.Add(item);
            }
            list.Add(scroll);
            veil.Add(list);

            // Kept inside the root: pushed back from the right edge, and shown above the element
            // when it would run past the bottom.
            list.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                var r = list.layout;
                var o = root.contentRect;
                // Pulled left to stay 4 inside the right edge, but never past 4 from the left.
                if (r.xMax > o.width - 4) list.style.left = Mathf.Max(4, o.width - 4 - r.width);
                if (r.yMax > o.height - 4)
                    list.style.top = Mathf.Max(4, root.WorldToLocal(
                        new Vector2(0, under.worldBound.yMin)).y - r.height - 2);
            });
            // Presses inside the list have a deeper target, so only the bare veil closes the menu,
            // and pick is not called.
            veil.RegisterCallback<PointerDownEvent>(e => { if (e.target == veil) veil.RemoveFromHierarchy(); });
            root.Add(veil);
        }
    }
}
