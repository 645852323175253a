using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;
using Core;

namespace UI.Pixel
{
    // The session screens' shared drawing: rows, boxes, buttons, hints, and the typing helpers such screens share.
    public static class NetArt
    {
        public static readonly Color32 Edge = new Color32(27, 18, 17, 255);
        public static readonly Color32 Dark = new Color32(20, 14, 13, 150);
        public static readonly Color32 Night = new Color32(20, 14, 13, 215);
        public static readonly Color32 Well = new Color32(36, 26, 22, 255);
        public const int RowH = 16;
        public const int HintH = 16;
        public const int ButtonH = 18;
        public const int TabH = 19;
        public const int Indent = 10;
        public const int AccentRoom = 3;

        // A row's words, localized; right-aligned rows pass their right edge as x.
        public static int RowTextY(RectInt row) { return row.y + 4; }

        public static int RowWords(PixelPaint p, string text, int x, RectInt row, Color32 ink, bool right = false)
        {
            string line = Loc.T(text ?? "");
            if (right)
                x -= TypedText.Width(line, PixelArt.Body);
            return TypedText.DrawLine(p, line, PixelArt.Body, x, RowTextY(row), ink);
        }

        // The pad button's cap while a pad is in use, otherwise the key.
        public static string Cap(PadButton pad, string key)
        {
            return MenuInput.Pad ? Pad.Cap(pad) : key;
        }

        public static void Sheet(PixelPaint p, RectInt at)
        {
            PauseArt.PaperAt(p, at);
        }

        // A title strip with a rule after it - returns the body's top edge.
        public static int Title(PixelPaint p, string title, RectInt sheet)
        {
            PixelText.Draw(p, title, PixelArt.Caps, sheet.x + 14, sheet.y + 9, PopupArt.Rubric);
            int w = PixelText.Width(title, PixelArt.Caps);
            // The rule starts 6 px after the title and stops 14 px short of the sheet's right edge
            // (x + 20 + w + width - 34 - w = x + width - 14); Max(0) keeps a long title from
            // giving a negative length.
            p.HLine(sheet.x + 20 + w, sheet.y + 15, Mathf.Max(0, sheet.width - 34 - w), MapInk.InkFaint);
            // The body starts 26 px below the sheet's top whatever the title's height.
            return sheet.y + 26;
        }

        // A menu row's light, rubric pointer at its left.
        public static void RowGround(PixelPaint p, RectInt r, bool lit, bool enabled = true, bool pointer = true)
        {
            // An unlit row draws nothing, so the sheet behind shows.
            if (!lit)
                return;
            p.Fill(r.x, r.y, r.width, r.height, MapInk.ParchmentShade);
            if (pointer)
                NetArt.Pointer(p, r.x + 2, r.y + r.height / 2, enabled ? PopupArt.Rubric : MapInk.InkFaint);
        }

        public static void Pointer(PixelPaint p, int x, int y, Color32 c)
        {
            // A right-pointing triangle: columns 7, 5, 3, 1 high, centred on y.
            for (int i = 0; i < 4; ++i)
                p.VLine(x + i, y - 3 + i, 7 - i * 2, c);
        }

        /// <summary>
        /// Disabled wins over lit.
        /// </summary>
        public static Color32 RowInk(bool lit, bool enabled = true)
            => !enabled ? MapInk.InkFaint : lit ? NetArt.Edge : MapInk.Ink;

        // A field's box.
        public static void Box(PixelPaint p, RectInt r, bool focus)
        {
            p.Slab(r.x, r.y, r.width, r.height, focus ? PopupArt.GiltDark : NetArt.Edge);
            p.Slab(r.x + 1, r.y + 1, r.width - 2, r.height - 2, PixelUI.PaperLight);
        }

        // One text line inside a box, placed so its middle lands on the box's middle.
        public static int BoxLineY(RectInt box) { return box.y + Mathf.Max(4, (box.height - PixelArt.Body.Ascender - PixelArt.Body.Under) / 2); }

        // A box's value, masked when asked, the caret beside the value while typing.
        public static void BoxText(PixelPaint p, RectInt box, TextLine line, bool caret, bool blinkOn, bool masked = false, string empty = null)
        {
            // 4 px of padding on each side; text is drawn at box.x + 4.
            int wide = box.width - 8, top = BoxLineY(box);
            string text = line?.Text ?? "";
            // The mask applies only when not typing, and caps at 16 stars: a 30-character value
            // shows 16.
            if (masked && !caret) text = new string('*', Mathf.Min(text.Length, 16));
            // Placeholder only for an empty value with no caret, so focusing an empty box clears
            // it.
            if (text.Length == 0 && !caret && !string.IsNullOrEmpty(empty))
            {
                TypedText.DrawLine(p, Loc.T(empty), PixelArt.Body, box.x + 4, top, MapInk.InkFaint);
                return;
            }
            // While typing, InSight keeps the caret's spot in view, otherwise the text's end. Here
            // line must not be null when caret is true.
            int take = caret ? line.Caret : text.Length;
            string shown = TypedText.InSight(text, PixelArt.Body, wide, take, out int head, out int end);
            TypedText.DrawLine(p, shown, PixelArt.Body, box.x + 4, top, MapInk.Ink);
            if (caret && blinkOn)
                p.VLine(box.x + 4 + end, top - 2, PixelArt.Body.Ascender + PixelArt.Body.Under + 2, PopupArt.Rubric);
        }

        // A field's < and > boxes and the chosen value between them.
        public static void Arrows(PixelPaint p, int x, int y, int w, string value, Color32 ink, bool lit,
            out RectInt left, out RectInt right)
        {
            left = new RectInt(x, y, Indent, 13);
            right = new RectInt(x + w - Indent, y, Indent, 13);
            Color32 arrow = lit ? PopupArt.Rubric : MapInk.InkFaint;
            for (int i = 0; i < 3; ++i)
            {
                // Columns 1, 3, 5 high; the left arrow's tip is at x + 3, the right one's at
                // right.x + 6.
                p.VLine(left.x + 3 + i, y + 6 - i, i * 2 + 1, arrow);
                p.VLine(right.x + 6 - i, y + 6 - i, i * 2 + 1, arrow);
            }
            string line = Loc.T(value ?? "");
            // The value is centred in the space between the arrow cells (w - 2 * Indent - 4 wide).
            TypedText.DrawLine(p, line, PixelArt.Body, x + Indent + 2 + (w - Indent * 2 - 4 - TypedText.Width(line, PixelArt.Body)) / 2, y + 3, ink);
        }

        // A menu row's check: a square box drawn in pixels, its check in rubric.
        public static void Check(PixelPaint p, int x, int y, bool on, bool lit)
        {
            p.Frame(x, y, 11, 11, lit ? PopupArt.Rubric : NetArt.Edge);
            p.Fill(x + 1, y + 1, 9, 9, PixelUI.PaperLight);
            if (!on)
                return;
            // Each column's row offset: down to 8 and back up to 3 makes a tick, drawn 2 px thick
            // by the darker row under it.
            int[] pat = { 6, 7, 8, 7, 6, 5, 4, 3 };
            for (int i = 0; i < pat.Length; ++i)
            {
                p.Set(x + 2 + i, y + pat[i], PopupArt.Rubric);
                p.Set(x + 2 + i, y + 1 + pat[i], PopupArt.RubricDark);
            }
        }

        public static void Button(PixelPaint p, RectInt r, string label, bool lit, bool enabled, bool main = false, bool danger = false)
        {
            // A disabled button never draws lit.
            lit &= enabled;
            p.Slab(r.x, r.y, r.width, r.height, NetArt.Edge);
            p.Slab(r.x + 1, r.y + 1, r.width - 2, r.height - 2,
                lit ? (danger ? PopupArt.Rubric : PopupArt.Gilt) : MapInk.ParchmentShade);
            // Disabled ink wins, then lit, then main.
            Color32 ink = !enabled ? MapInk.InkFaint : lit ? PixelUI.PaperLight : main ? PopupArt.Rubric : MapInk.Ink;
            PixelText.Draw(p, label, PixelArt.Caps, r.x, NetArt.ButtonWordY(r, label), ink, r.width,
                PixelText.Align.Middle, lit ? (danger ? PopupArt.RubricDark : PopupArt.GiltDark) : (Color32?)null);
        }

        // The words centred by their own cap height and reach.
        public static int ButtonWordY(RectInt r, string label)
        {
            PixelFace face = PixelArt.Caps;
            // Inside the 1 px border, the cap height is centred, then the label's Reach is
            // subtracted.
            return r.y + 1 + (r.height - 2 - face.Caps) / 2 + face.Caps - TypedText.Reach(Loc.T(label ?? ""), face);
        }

        // A tab; the open one sits two pixels higher.
        public static void Tab(PixelPaint p, RectInt r, string label, bool open, bool hover)
        {
            // A closed tab starts 2 px lower; bottom is its height from that top to r.yMax.
            int top = open ? r.y : r.y + 2;
            int bottom = r.yMax - top;
            p.Fill(r.x + 1, top + 1, r.width - 2, bottom - 1, (open || hover) ? MapInk.Parchment : MapInk.ParchmentShade);
            p.HLine(r.x + 2, top, r.width - 4, NetArt.Edge);
            // Single pixels on each side round the tab's top corners.
            p.Set(r.x + 1, top + 1, NetArt.Edge);
            p.Set(r.x + r.width - 2, top + 1, NetArt.Edge);
            p.VLine(r.x, top + 2, bottom - 2, NetArt.Edge);
            p.VLine(r.x + r.width - 1, top + 2, bottom - 2, NetArt.Edge);
            if (open) p.HLine(r.x + 2, top + 1, r.width - 4, PixelUI.PaperLight);
            PixelText.Draw(p, label, PixelArt.Caps, r.x, top + 3 + PixelArt.Caps.Caps - TypedText.Reach(Loc.T(label ?? ""), PixelArt.Caps),
                open ? PopupArt.Rubric : MapInk.InkLight, r.width, PixelText.Align.Middle);
        }

        // The rule under the tabs, broken where the open tab sits.
        public static void TabRule(PixelPaint p, int x, int y, int w, RectInt open)
        {
            // The gap runs from open.x + 1 to open.xMax - 2, so the rule meets the open tab's side
            // walls and its fill joins the page.
            for (int i = x; i < x + w; ++i)
                if (i <= open.x || i >= open.xMax - 1)
                    p.Set(i, y, NetArt.Edge);
        }

        public static void Chip(PixelPaint p, RectInt r, string label, bool lit)
        {
            p.Slab(r.x, r.y, r.width, r.height, lit ? NetArt.Edge : PopupArt.GiltDark);
            p.Slab(r.x + 1, r.y + 1, r.width - 2, r.height - 2, lit ? PopupArt.Gilt : NetArt.Well);
            if (lit)
            {
                p.HLine(r.x + 2, r.y + 1, r.width - 4, PopupArt.GiltLight);
                p.HLine(r.x + 2, r.y + r.height - 2, r.width - 4, PopupArt.GiltDark);
            }
            PixelText.Draw(p, label, PixelArt.Body, r.x, r.y + 3, lit ? PixelUI.PaperLight : PopupArt.GiltLight,
                r.width, PixelText.Align.Middle, lit ? PopupArt.GiltDark : (Color32?)null);
        }

        // A hint's width: its cap box, a gap, its words.
        public static int HintWidth(in Hint h)
        {
            return string.IsNullOrEmpty(h.Cap) ? 0 : ButtonCap.Width(h.Cap, 17, Indent) + 4 + PixelText.Width(h.Label, PixelArt.Body);
        }

        // Draw a hint row across the width, wrapping when a line fills, and hand over the cell each hint occupies
        // as hit area. Returns the height the block used.
        public static int Hints(PixelPaint p, int x, int y, int width, IReadOnlyList<Hint> hints, List<(RectInt, int)> hits, Vector2Int mouse, bool dark = false)
        {
            int cx = x, line = y;
            foreach (var h in hints)
            {
                int w = NetArt.HintWidth(in h);
                // A hint with no cap has width 0 and is neither drawn nor hit.
                if (w == 0) continue;
                // Wraps only when the line already holds a hint, so a hint wider than the block
                // still takes a line of its own. Lines step by ButtonH (18).
                if (cx > x && cx + w > x + width) { cx = x; line += NetArt.ButtonH; }
                // The hit cell reaches 2 px past each side and 1 px above the key.
                var cell = new RectInt(cx - 2, line - 1, w + 4, 17);
                bool hot = !MenuInput.Pad && cell.Contains(mouse);
                if (hot) p.Slab(cell.x, cell.y, cell.width, cell.height, dark ? PopupArt.GiltDark : MapInk.ParchmentShade);
                if (hot) Cursors.Want(CursorArt.Kind.Hand);
                // The key in its own slot, the words after it.
                int keyW = ButtonCap.Width(h.Cap, 17, Indent);
                ButtonCap.Draw(p, cx, line, keyW, h.Cap, 1, false);
                Color32 wordInk = dark ? PixelUI.PaperLight : MapInk.Ink;
                PixelText.Draw(p, h.Label, PixelArt.Body, cx + keyW + 4, line + 3, wordInk);
                // hits may be null; it is only appended to, never cleared here.
                hits?.Add((cell, h.Id));
                cx += w + NetArt.Indent;
            }
            // One line is HintH (16) tall and each wrap adds 18: two lines give 18 + 16 = 34.
            return line - y + NetArt.HintH;
        }

        // The hint block's id under a click, or -1.
        public static int Clicked(List<(RectInt, int)> hits, Vector2Int mouse)
        {
            // First match wins. Unlike Hints, hits must not be null.
            foreach (var (at, id) in hits)
                if (at.Contains(mouse))
                    return id;
            return -1;
        }

        // The link status pip, inked by grade.
        public static void Pip(PixelPaint p, int x, int y, NetQuality.Grade g)
        {
            Color32 ink;
            switch (g)
            {
                case NetQuality.Grade.Good: ink = PixelUI.MossLight; break;
                case NetQuality.Grade.Fair: ink = PopupArt.GiltLight; break;
                case NetQuality.Grade.Poor: ink = PixelUI.BloodLight; break;
                case NetQuality.Grade.Silent: ink = PixelUI.Blood; break;
                // Unknown falls here.
                default: ink = MapInk.InkFaint; break;
            }
            // Two crossed fills make a 5x5 edge with its corners cut.
            p.Fill(x + 1, y + 0, 3, 5, NetArt.Edge);
            p.Fill(x + 0, y + 1, 5, 3, NetArt.Edge);
            // Silent and Unknown draw a four-pixel ring; the other grades fill the 3x3 middle.
            if (g == NetQuality.Grade.Silent || g == NetQuality.Grade.Unknown)
            {
                // An open circle: nothing heard, or nothing yet.
                p.Set(x + 2, y + 1, ink);
                p.Set(x + 1, y + 2, ink);
                p.Set(x + 3, y + 2, ink);
                p.Set(x + 2, y + 3, ink);
                return;
            }
            p.Fill(x + 1, y + 1, 3, 3, ink);
        }

        // The caret blinks on unscaled time.
        public static bool CaretOn => Time.unscaledTime % 1f < 0.55f;

        // The mouse in surface pixels (the surface's top-left is the screen's corner).
        public static Vector2Int Mouse(float scale)
        {
            Vector3 p = Core.Pointer.At;
            // Screen y grows upward, so it is flipped to count down from the top. With scale 3,
            // height 720 and pointer (30, 700), this gives (10, 6).
            return new Vector2Int(Mathf.FloorToInt(p.x / scale), Mathf.FloorToInt((Screen.height - p.y) / scale));
        }
    }
}
