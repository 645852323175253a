// Stand-in for UI Toolkit's layout: a plain flex layout (column or row, grow and shrink, align, absolute positions) from the inline style.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Sizes come from width/height when set (pixels or percent of the parent), else from the
    /// content: text, a picture, or the children stacked along the flex direction. Style sheets are
    /// not read, so only what code sets counts.
    /// </summary>
    internal static class LayoutEngine
    {
        private const float DefaultFontSize = 12f;
        private const float CharWidth = 0.55f;
        private const float LineHeight = 1.3f;

        /// <summary>Lays out the tree under the root, whose box is given; returns the elements whose box changed, with the old box.</summary>
        internal static void Run(VisualElement root, Rect box, List<(VisualElement, Rect)> changed)
        {
            Place(root, box, changed);
            Arrange(root, changed);
        }

        /// <summary>Padding and border on each side, in pixels.</summary>
        internal static void Edges(VisualElement e, out float left, out float top, out float right, out float bottom)
        {
            IStyle s = e.style;
            float whole = e.parent != null && !float.IsNaN(e.parent.layout.width) ? e.parent.layout.width : 0f;
            left = Px(s.paddingLeft, whole) + Num(s.borderLeftWidth);
            right = Px(s.paddingRight, whole) + Num(s.borderRightWidth);
            // Top and bottom padding are never read, so only left and right padding inset the
            // content here, while Unity's layout insets by padding on all four sides.
            top = Num(s.borderTopWidth);
            bottom = Num(s.borderBottomWidth);
        }

        internal static Vector2 MeasureText(VisualElement e, string text, float width)
        {
            float size = FontSize(e);
            float spacing = e.style.letterSpacing.IsSet ? e.style.letterSpacing.value.value : 0f;
            // Text width is guessed as 0.55 of the font size per character plus letter spacing,
            // and each line as 1.3 font sizes tall, where Unity measures with the font itself; for
            // example, 10 characters at 12 px give 66 by 16 pixels (15.6 rounded up).
            float perChar = size * CharWidth + spacing;
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            float widest = 0f;
            int count = 0;
            bool wraps = !(e.style.whiteSpace.IsSet && e.style.whiteSpace.value == WhiteSpace.NoWrap);
            foreach (string line in lines)
            {
                float w = line.Length * perChar;
                int rows = 1;
                if (wraps && !float.IsNaN(width) && width > perChar && w > width)
                {
                    rows = Mathf.CeilToInt(w / width);
                    w = width;
                }
                widest = Mathf.Max(widest, w);
                count += rows;
            }
            return new Vector2(Mathf.Ceil(widest), Mathf.Ceil(count * size * LineHeight));
        }

        private static float FontSize(VisualElement e)
        {
            for (VisualElement p = e; p != null; p = p.parent)
            {
                if (p.style.fontSize.IsSet)
                {
                    return p.style.fontSize.value.value;
                }
            }
            return DefaultFontSize;
        }

        private static float Px(StyleLength l, float whole)
        {
            return l.IsSet ? l.value.Of(whole) : 0f;
        }

        private static float Num(StyleFloat f)
        {
            return f.IsSet ? f.value : 0f;
        }

        /// <summary>A set length in pixels, NaN when unset, auto, or a percent of an unknown size.</summary>
        private static float Size(StyleLength l, float whole)
        {
            if (!l.IsSet)
            {
                return float.NaN;
            }
            if (l.value.unit == LengthUnit.Percent && float.IsNaN(whole))
            {
                return float.NaN;
            }
            return l.value.Of(whole);
        }

        private static bool Shown(VisualElement e)
        {
            return !(e.style.display.IsSet && e.style.display.value == DisplayStyle.None);
        }

        private static bool Absolute(VisualElement e)
        {
            return e.style.position.IsSet && e.style.position.value == Position.Absolute;
        }

        private static bool IsRow(VisualElement e)
        {
            if (!e.style.flexDirection.IsSet)
            {
                return false;
            }
            FlexDirection d = e.style.flexDirection.value;
            return d == FlexDirection.Row || d == FlexDirection.RowReverse;
        }

        private static bool IsReversed(VisualElement e)
        {
            if (!e.style.flexDirection.IsSet)
            {
                return false;
            }
            FlexDirection d = e.style.flexDirection.value;
            return d == FlexDirection.RowReverse || d == FlexDirection.ColumnReverse;
        }

        private static float ClampWidth(VisualElement e, float w, float whole)
        {
            // Only minWidth limits widths here; maxWidth is never read, where Unity's layout also
            // caps at max-width.
            float min = Size(e.style.minWidth, whole);
            return float.IsNaN(min) ? w : Mathf.Max(w, min);
        }

        private static float ClampHeight(VisualElement e, float h, float whole)
        {
            float max = Size(e.style.maxHeight, whole);
            if (!float.IsNaN(max))
            {
                h = Mathf.Min(h, max);
            }
            float min = Size(e.style.minHeight, whole);
            return float.IsNaN(min) ? h : Mathf.Max(h, min);
        }

        /// <summary>The size the element asks for (border box), in a parent of the given inner size.</summary>
        internal static Vector2 Measure(VisualElement e, float availWidth, float availHeight)
        {
            float w = Size(e.style.width, availWidth);
            float h = Size(e.style.height, availHeight);
            if (float.IsNaN(w) || float.IsNaN(h))
            {
                Edges(e, out float l, out float t, out float r, out float b);
                float innerWidth = float.IsNaN(w) ? availWidth - l - r : w - l - r;
                float innerHeight = float.IsNaN(h) ? availHeight - t - b : h - t - b;
                Vector2 own = e.MeasureOwn(innerWidth);
                Vector2 kids = MeasureChildren(e, innerWidth, innerHeight);
                if (float.IsNaN(w))
                {
                    w = Mathf.Max(own.x, kids.x) + l + r;
                }
                if (float.IsNaN(h))
                {
                    h = Mathf.Max(own.y, kids.y) + t + b;
                }
            }
            return new Vector2(ClampWidth(e, w, availWidth), ClampHeight(e, h, availHeight));
        }

        private static Vector2 MeasureChildren(VisualElement e, float innerWidth, float innerHeight)
        {
            bool row = IsRow(e);
            float main = 0f, cross = 0f;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                VisualElement c = e.hierarchy[i];
                if (!Shown(c) || Absolute(c) || c._fillsParent)
                {
                    continue;
                }
                Vector2 m = Measure(c, innerWidth, innerHeight);
                // Right margins are never read: a row adds only left margins along its line and a
                // column adds only the left margin across it, whereas Unity's layout counts all
                // four margins.
                float mx = Px(c.style.marginLeft, innerWidth);
                float my = Px(c.style.marginTop, innerWidth) + Px(c.style.marginBottom, innerWidth);
                if (row)
                {
                    main += m.x + mx;
                    cross = Mathf.Max(cross, m.y + my);
                }
                else
                {
                    main += m.y + my;
                    cross = Mathf.Max(cross, m.x + mx);
                }
            }
            return row ? new Vector2(main, cross) : new Vector2(cross, main);
        }

        private static void Place(VisualElement e, Rect box, List<(VisualElement, Rect)> changed)
        {
            Rect was = e._layout;
            if (!Same(was, box))
            {
                e._layout = box;
                e._repaint = true;
                changed.Add((e, was));
            }
        }

        private static bool Same(Rect a, Rect b)
        {
            return Eq(a.x, b.x) && Eq(a.y, b.y) && Eq(a.width, b.width) && Eq(a.height, b.height);
        }

        private static bool Eq(float a, float b)
        {
            return a.Equals(b) || Mathf.Abs(a - b) < 0.001f;
        }

        /// <summary>Places the element's children inside its box, then theirs.</summary>
        private static void Arrange(VisualElement e, List<(VisualElement, Rect)> changed)
        {
            Rect box = e._layout;
            Edges(e, out float l, out float t, out float r, out float b);
            var inner = new Rect(l, t, Mathf.Max(0f, box.width - l - r), Mathf.Max(0f, box.height - t - b));
            bool row = IsRow(e);
            Align align = e.style.alignItems.IsSet ? e.style.alignItems.value : Align.Stretch;

            var flow = new List<VisualElement>();
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                VisualElement c = e.hierarchy[i];
                if (!Shown(c))
                {
                    Place(c, new Rect(0f, 0f, 0f, 0f), changed);
                }
                else if (c._fillsParent)
                {
                    Place(c, new Rect(0f, 0f, box.width, box.height), changed);
                    Arrange(c, changed);
                }
                else if (c.Unbounded)
                {
                    PlaceContent(e, c, inner, changed);
                }
                else if (Absolute(c))
                {
                    PlaceAbsolute(c, box, l, t, r, b, changed);
                }
                else
                {
                    flow.Add(c);
                }
            }
            if (flow.Count > 0)
            {
                PlaceFlow(e, flow, inner, row, align, changed);
            }
            if (e is ScrollView scroll)
            {
                scroll.Clamp();
            }
        }

        private static void PlaceFlow(VisualElement e, List<VisualElement> flow, Rect inner, bool row, Align align, List<(VisualElement, Rect)> changed)
        {
            int n = flow.Count;
            var main = new float[n];
            var cross = new float[n];
            var before = new float[n];
            var after = new float[n];
            var crossBefore = new float[n];
            var crossMargins = new float[n];
            float innerMain = row ? inner.width : inner.height;
            float innerCross = row ? inner.height : inner.width;
            float used = 0f, grow = 0f, shrink = 0f;
            for (int i = 0; i < n; i++)
            {
                VisualElement c = flow[i];
                Vector2 m = Measure(c, inner.width, inner.height);
                float ml = Px(c.style.marginLeft, inner.width);
                float mt = Px(c.style.marginTop, inner.width);
                float mb = Px(c.style.marginBottom, inner.width);
                main[i] = row ? m.x : m.y;
                cross[i] = row ? m.y : m.x;
                before[i] = row ? ml : mt;
                after[i] = row ? 0f : mb;
                crossBefore[i] = row ? mt : ml;
                crossMargins[i] = row ? mt + mb : ml;
                used += main[i] + before[i] + after[i];
                grow += c.style.flexGrow.IsSet ? Mathf.Max(0f, c.style.flexGrow.value) : 0f;
                shrink += Shrink(c) * main[i];
            }
            float free = innerMain - used;
            for (int i = 0; i < n; i++)
            {
                VisualElement c = flow[i];
                if (free > 0f && grow > 0f && c.style.flexGrow.IsSet && c.style.flexGrow.value > 0f)
                {
                    main[i] += free * c.style.flexGrow.value / grow;
                }
                else if (free < 0f && shrink > 0f)
                {
                    main[i] = Mathf.Max(0f, main[i] + free * Shrink(c) * main[i] / shrink);
                }
                if (row)
                {
                    main[i] = ClampWidth(c, main[i], inner.width);
                }
                else
                {
                    main[i] = ClampHeight(c, main[i], inner.height);
                }
                bool fixedCross = row ? c.style.height.IsSet : c.style.width.IsSet;
                if (align == Align.Stretch && !fixedCross)
                {
                    cross[i] = Mathf.Max(0f, innerCross - crossMargins[i]);
                }
            }

            bool reversed = IsReversed(e);
            // Items always start at the main-axis start, or at the end when reversed;
            // justifyContent, alignSelf, flexWrap and flexBasis are not read, unlike Unity's flex
            // layout.
            float cursor = reversed ? innerMain : 0f;
            for (int i = 0; i < n; i++)
            {
                VisualElement c = flow[i];
                float at;
                if (reversed)
                {
                    cursor -= after[i] + main[i];
                    at = cursor;
                    cursor -= before[i];
                }
                else
                {
                    cursor += before[i];
                    at = cursor;
                    cursor += main[i] + after[i];
                }
                float across = crossBefore[i];
                if (align == Align.Center)
                {
                    across = (innerCross - cross[i]) * 0.5f;
                }
                else if (align == Align.FlexEnd)
                {
                    across = innerCross - cross[i] - (crossMargins[i] - crossBefore[i]);
                }
                float x = row ? inner.x + at : inner.x + across;
                float y = row ? inner.y + across : inner.y + at;
                float w = row ? main[i] : cross[i];
                float h = row ? cross[i] : main[i];
                x += Offset(c.style.left, c.style.right, inner.width);
                y += Offset(c.style.top, c.style.bottom, inner.height);
                Place(c, new Rect(x, y, w, h), changed);
                Arrange(c, changed);
            }
        }

        private static float Shrink(VisualElement c)
        {
            return c.style.flexShrink.IsSet ? Mathf.Max(0f, c.style.flexShrink.value) : 1f;
        }

        /// <summary>A relative element's shift: by left (or top), else back by right (or bottom).</summary>
        private static float Offset(StyleLength near, StyleLength far, float whole)
        {
            if (near.IsSet)
            {
                return near.value.Of(whole);
            }
            return far.IsSet ? -far.value.Of(whole) : 0f;
        }

        private static void PlaceAbsolute(VisualElement c, Rect box, float l, float t, float r, float b, List<(VisualElement, Rect)> changed)
        {
            float pw = box.width - Num(c.parent.style.borderLeftWidth) - Num(c.parent.style.borderRightWidth);
            float ph = box.height - Num(c.parent.style.borderTopWidth) - Num(c.parent.style.borderBottomWidth);
            Vector2 m = Measure(c, pw, ph);
            float left = Size(c.style.left, pw), right = Size(c.style.right, pw);
            float top = Size(c.style.top, ph), bottom = Size(c.style.bottom, ph);
            float ml = Px(c.style.marginLeft, pw), mt = Px(c.style.marginTop, pw), mb = Px(c.style.marginBottom, pw);
            float borderLeft = Num(c.parent.style.borderLeftWidth), borderTop = Num(c.parent.style.borderTopWidth);

            float w = c.style.width.IsSet ? m.x : !float.IsNaN(left) && !float.IsNaN(right) ? Mathf.Max(0f, pw - left - right - ml) : m.x;
            float h = c.style.height.IsSet ? m.y : !float.IsNaN(top) && !float.IsNaN(bottom) ? Mathf.Max(0f, ph - top - bottom - mt - mb) : m.y;
            w = ClampWidth(c, w, pw);
            h = ClampHeight(c, h, ph);
            float x = !float.IsNaN(left) ? borderLeft + left + ml : !float.IsNaN(right) ? borderLeft + pw - right - w : l + ml;
            float y = !float.IsNaN(top) ? borderTop + top + mt : !float.IsNaN(bottom) ? borderTop + ph - bottom - h - mb : t + mt;
            Place(c, new Rect(x, y, w, h), changed);
            Arrange(c, changed);
        }

        /// <summary>A scroll view's content: across the viewport, and as long as it needs along the scroll.</summary>
        private static void PlaceContent(VisualElement viewport, VisualElement c, Rect inner, List<(VisualElement, Rect)> changed)
        {
            ScrollViewMode mode = c is ScrollView.ScrollContent sc ? sc.Owner.mode : ScrollViewMode.Vertical;
            float w = inner.width, h = inner.height;
            Vector2 m = Measure(c, mode == ScrollViewMode.Vertical ? inner.width : float.NaN, mode == ScrollViewMode.Horizontal ? inner.height : float.NaN);
            if (mode != ScrollViewMode.Vertical)
            {
                w = Mathf.Max(w, m.x);
            }
            if (mode != ScrollViewMode.Horizontal)
            {
                h = Mathf.Max(h, m.y);
            }
            Place(c, new Rect(inner.x, inner.y, w, h), changed);
            Arrange(c, changed);
        }
    }
}
