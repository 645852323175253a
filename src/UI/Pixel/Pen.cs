using System;
using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>Where a click lands — a button or row action the host acts on afterwards.</summary>
    public readonly struct Hit
    {
        public readonly RectInt Rect;
        public readonly Action Click;
        public readonly int Id;

        public Hit(RectInt rect, Action click, int id = 0) { Rect = rect; Click = click; Id = id; }
    }

    /// <summary>Something the host can pick up and drop.</summary>
    public readonly struct Grip
    {
        public readonly RectInt Rect;
        public readonly int Id;
        public readonly PixelPaint Icon;
        public readonly float Turn;

        public Grip(RectInt rect, int id, PixelPaint icon, float turn)
        { Rect = rect; Id = id; Icon = icon; Turn = turn; }
    }

    /// <summary>
    /// Components drawn onto a page — and a row cursor for laying them out. Every method draws and
    /// advances, so the order of calls fixes the page.
    /// </summary>
    public sealed partial class Pen
    {
        public readonly PixelPaint Paint;
        public readonly RectInt Area;
        /// <summary>
        /// Marks that no grip is being dragged.
        /// </summary>
        public const int None = int.MinValue;
        /// <summary>Where the cursor is, in the paint's space — <c>null</c> off the page.</summary>
        public readonly Vector2Int? Mouse;
        /// <summary>The left button is down this frame — a press or a held drag.</summary>
        public bool Held;
        /// <summary>The next one-row cursor position — read it to leave a row by hand; set it by hand
        /// before the next line.</summary>
        public int Y;

        bool _row;
        int _rowX, _rowH, _rowGap;
        string _tip;

        public readonly List<Hit> Hits = new List<Hit>();
        public readonly List<Grip> Grips = new List<Grip>();
        /// <summary>Where a dragged <see cref="Grip"/> can land on this page, by the id it was offered with.</summary>
        public readonly List<Hit> Drops = new List<Hit>();
        /// <summary>The id of the grip being carried this frame, or <c>None</c>.</summary>
        public int Dragging = None;

        public Pen(PixelPaint paint, RectInt area, Vector2Int? mouse = null)
        {
            Paint = paint; Area = area; Mouse = mouse;
            // The cursor starts at the top of the area.
            Y = area.y;
        }

        /// <summary>The page's body type.</summary>
        static PixelFace Body => PixelArt.Body;

        /// <summary>Whether the mouse is over a rectangle.</summary>
        public bool Over(RectInt r) => Mouse.HasValue && r.Contains(Mouse.Value);

        /// <summary>The state of one clickable drawing: disabled, chosen, rest, hover or pressed.</summary>
        PixelDraw.State StateOf(RectInt r, bool enabled = true, bool chosen = false)
        {
            // Disabled wins over chosen, and chosen wins over hover. Pressed needs both the mouse
            // over the rectangle and Held.
            if (!enabled) return PixelDraw.State.Off;
            if (chosen) return PixelDraw.State.Chosen;
            return !Over(r) ? PixelDraw.State.Normal : Held ? PixelDraw.State.Pressed : PixelDraw.State.Hover;
        }

        /// <summary>
        /// Leave a gap. Outside a row it moves the cursor down; inside a row it is the space between
        /// the controls.
        /// </summary>
        public void Gap(int pixels) { if (_row) _rowX += pixels; else Y += pixels; }

        /// <summary>
        /// Start laying out a row. Until <see cref="EndRow"/> every control is placed along it rather
        /// than under the last, wrapping to a second row when it will not fit beside what is already
        /// there.
        /// </summary>
        public void Row(int gap = 4) { EndRow(); _row = true; _rowX = _rowH = 0; _rowGap = gap; }

        /// <summary>End a row started with <see cref="Row"/>, leaving the cursor on the one below.</summary>
        public void EndRow()
        {
            if (!_row) return;
            _row = false;
            // A row that placed nothing, not even a gap, leaves Y where it was.
            if (_rowX > 0) Y += _rowH + 5;
        }

        /// <summary>
        /// Where the next control goes — under the last one, or along the current row — moving the
        /// cursor on.
        /// </summary>
        public RectInt Next(int w, int h)
        {
            // No control is wider than the area; longer ones are cut to Width.
            w = Mathf.Min(w, Width);
            // Outside a row every control leaves 5 pixels below it.
            if (!_row) { var r = new RectInt(X, Y, w, h); Y += h + 5; return r; }
            // Wrap only once the row already holds something, so a control as wide as the row
            // takes a line of its own. _rowX includes the trailing gap, so that gap counts toward
            // the fit. With Width 200 and gap 4, two 90-wide buttons end at _rowX 188, and a third
            // wraps because 188 + 90 > 200.
            if (_rowX > 0 && _rowX + w > Width) { Y += _rowH + _rowGap; _rowX = _rowH = 0; }
            var at = new RectInt(X + _rowX, Y, w, h);
            _rowX += w + _rowGap;
            _rowH = Mathf.Max(_rowH, h);
            return at;
        }

        /// <summary>The note to show beside the mouse when the page is finished.</summary>
        public void Tip(string text) => _tip = text;

        /// <summary>Close any open row and draw the pending note next to the mouse.</summary>
        public void Finish()
        {
            EndRow();
            // Notes is static, so turning it off hides notes for every pen.
            if (!Notes || string.IsNullOrEmpty(_tip) || !Mouse.HasValue) return;
            // The measuring wrap width matches the 140 used to draw the note below.
            Vector2Int size = PixelText.Measure(_tip, Body, 140);
            int w = size.x + 16, h = size.y + 14;
            int x = Mathf.Clamp(Mouse.Value.x + 10, 2, Paint.W - w - 2);
            int y = Mouse.Value.y + 14;
            // Flip the note above the cursor when it would run past the bottom edge. This test
            // uses the height before the 6 pixels added below.
            if (y + h > Paint.H - 2) y = Mouse.Value.y - h - 4;
            // The note is grown after the first clamp, so x is clamped again with the final width.
            // With Paint.W 320, text 100 wide and the mouse at x 250: w = 116 gives x = 202, then
            // w = 120 re-clamps x to 198.
            w += 4;
            h += 6;
            x = Mathf.Clamp(x, 2, Paint.W - w - 2);
            PixelDraw.Note(Paint, x, y, w, h, false, false);
            PixelText.Draw(Paint, _tip, Body, x + 10, y + 10, PixelUI.InkDark, 140, PixelText.Align.Left, null);
        }

        /// <summary>Register a click on a rectangle.</summary>
        public void Click(RectInt r, Action click) { if (click != null) Hits.Add(new Hit(r, click)); }

        /// <summary>
        /// A piece the host should pick up on a press and account for — <paramref name="icon"/>,
        /// turned to match (<paramref name="turn"/>), under a tag the host
        /// understands (<paramref name="id"/>).
        /// </summary>
        public void Grab(RectInt r, int id, PixelPaint icon, float turn = 0f)
        { if (icon != null) Grips.Add(new Grip(r, id, icon, turn)); }

        /// <summary>A place a piece can be dropped — and under what tag the host accounts for it.</summary>
        public void Drop(RectInt r, int id) => Drops.Add(new Hit(r, () => { }, id));

        /// <summary>A centred title with a rule beneath it.</summary>
        public void Title(string text)
        {
            EndRow();
            // Draw returns the height it used. The rule goes 3 pixels below the title.
            Y += PixelText.Draw(Paint, text, PixelArt.Title, X, Y, PixelUI.Ink, Width, PixelText.Align.Middle, null) + 3;
            PixelDraw.Rule(Paint, X, Y, Width);
            Y += 11;
        }

        /// <summary>A heading followed by a line to the edge, with an optional count badge at the end.</summary>
        public void Heading(string text, string count = null)
        {
            EndRow();
            int textW = PixelText.Width(text, Body);
            int h = PixelText.Draw(Paint, text, Body, X, Y, PixelUI.InkDark, 0, PixelText.Align.Left, null);
            int end = X + Width;
            if (!string.IsNullOrEmpty(count))
                end = BadgeAt(end - BadgeWidth(count), Y + Body.Caps / 2 - BadgeHeight / 2, count).x - 3;
            Paint.HLine(X + textW + 4, Y + Body.Caps / 2 + 1, end - (X + textW + 4), PixelUI.PaperDeep);
            Y += h + 5;
        }

        /// <summary>Wrapped text across the width, or a single piece of text along the current row.</summary>
        public void Text(string text, Color32? colour = null, PixelText.Align align = PixelText.Align.Left)
        {
            if (_row)
            {
                // Inside a row the text is measured without wrapping and given 2 pixels of extra
                // height. It is drawn 3 pixels below the row top.
                Vector2Int size = PixelText.Measure(text, Body, 0);
                RectInt r = Next(size.x, size.y + 2);
                PixelText.Draw(Paint, text, Body, r.x, r.y + 3, colour ?? PixelUI.Ink, 0, PixelText.Align.Left, null);
                return;
            }
            Y += PixelText.Draw(Paint, text, Body, X, Y, colour ?? PixelUI.Ink, Width, align, null) + 4;
        }

        /// <summary>A name on the left, a value on the right, joined by a dotted leader.</summary>
        public void Line(string name, string value, Color32? colour = null)
        {
            EndRow();
            int nameW = PixelText.Width(name, Body);
            int valueW = PixelText.Width(value, Body);
            PixelText.Draw(Paint, name, Body, X, Y, PixelUI.Ink, 0, PixelText.Align.Left, null);
            PixelText.Draw(Paint, value, Body, X + Width - valueW, Y, colour ?? PixelUI.InkDark, 0, PixelText.Align.Left, null);
            // The dots fall on every other pixel of the caps line and stay 3 pixels clear of both
            // texts.
            for (int x = X + nameW + 3; x < X + Width - valueW - 3; x += 2)
                Paint.Set(x, Y + Body.Caps, PixelUI.PaperDeep);
            Y += Body.Line;
        }

        /// <summary>
        /// A name and value with a gauge between them starting at <paramref name="gauge"/>; a negative
        /// <paramref name="fill"/> draws a dotted leader instead.
        /// </summary>
        public void Stat(string name, string value, float fill, Color32 colour, int gauge, Color32? valueColour = null)
        {
            EndRow();
            int valueW = PixelText.Width(value, Body);
            PixelText.Draw(Paint, name, Body, X, Y, PixelUI.Ink, 0, PixelText.Align.Left, null);
            PixelText.Draw(Paint, value, Body, X + Width - valueW, Y, valueColour ?? PixelUI.InkDark, 0, PixelText.Align.Left, null);
            if (fill >= 0f)
                PixelDraw.Gauge(Paint, X + gauge, Y, Width - gauge - Mathf.Max(34, valueW + 5), fill, colour);
            else
                for (int x = X + PixelText.Width(name, Body) + 3; x < X + Width - valueW - 3; x += 2)
                    Paint.Set(x, Y + Body.Caps, PixelUI.PaperDeep);
            Y += Body.Line + 1;
        }

        /// <summary>A horizontal rule across the width.</summary>
        public void Rule()
        {
            EndRow();
            PixelDraw.Rule(Paint, X, Y, Width);
            Y += 10;
        }

        /// <summary>A labelled bar with an optional value on the right.</summary>
        public void Bar(string name, string value, float fill, Color32 colour, Color32 light)
        {
            EndRow();
            PixelText.Draw(Paint, name, Body, X, Y, PixelUI.Ink, 0, PixelText.Align.Left, null);
            if (value != null)
                PixelText.Draw(Paint, value, Body, X, Y, PixelUI.InkDark, Width, PixelText.Align.Right, null);
            Y += Body.Line;
            int barW = PixelDraw.BarWidth(Width);
            PixelDraw.Bar(Paint, X + (Width - barW) / 2, Y, Width, fill, colour, light);
            Y += PixelDraw.BarHeight + 5;
        }

        static int BadgeHeight => Body.Caps + 7;

        /// <summary>
        /// A badge is never narrower than it is tall, and it pads the text by 4 pixels each side.
        /// </summary>
        static int BadgeWidth(string text) => Mathf.Max(BadgeHeight, PixelText.Width(text, Body) + 8);

        RectInt BadgeAt(int x, int y, string text)
        {
            var r = new RectInt(x, y, BadgeWidth(text), BadgeHeight);
            Paint.Slab(r.x, r.y, r.width, r.height, PixelUI.PaperDeep, 1);
            Paint.Slab(r.x + 1, r.y + 1, r.width - 2, r.height - 2, PixelUI.PaperShade, 1);
            Paint.HLine(r.x + 2, r.y + 1, r.width - 4, PixelUI.PaperDeep);
            Paint.HLine(r.x + 2, r.y + r.height - 2, r.width - 4, PixelUI.PaperLight);
            int textW = PixelText.Width(text, Body);
            // The +1 puts an odd spare pixel on the left. A badge 20 wide with text 9 wide leaves
            // 6 pixels left and 5 right.
            PixelText.Draw(Paint, text, Body, r.x + (r.width - textW + 1) / 2, r.y + (r.height - Body.Caps) / 2 + 1,
                           PixelUI.InkDark, 0, PixelText.Align.Left, null);
            return r;
        }

        /// <summary>A small count badge at the cursor.</summary>
        public RectInt Badge(string text)
        {
            RectInt r = Next(BadgeWidth(text), BadgeHeight);
            return BadgeAt(r.x, r.y, text);
        }

        /// <summary>A labelled button at the cursor; returns the rectangle it drew.</summary>
        public RectInt Button(string label, Action click, bool enabled = true, bool chosen = false, int width = 0)
        {
            // A button is at least 44 wide, with 13 pixels either side of the label.
            int w = width > 0 ? width : Mathf.Max(44, PixelText.Width(label, Body) + 26);
            return ButtonAt(Next(w, PixelDraw.ButtonHeight + 2), label, click, enabled, chosen);
        }

        /// <summary>A labelled button in a given place; returns the rectangle it drew.</summary>
        public RectInt ButtonAt(RectInt r, string label, Action click, bool enabled = true, bool chosen = false)
        {
            // The height is always forced, whatever height the passed rectangle had.
            r.height = PixelDraw.ButtonHeight + 2;
            RectInt face = PixelDraw.Button(Paint, r.x, r.y, r.width, StateOf(r, enabled, chosen));
            PixelText.Draw(Paint, label, Body, face.x, face.y + (face.height - Body.Caps) / 2,
                           enabled ? PixelUI.InkDark : PixelUI.InkFaint, face.width, PixelText.Align.Middle, null);
            // A disabled button registers no click.
            if (enabled) Click(r, click);
            return r;
        }

        /// <summary>A small labelled button at the cursor.</summary>
        public RectInt Small(string label, Action click, bool enabled = true, bool chosen = false)
        {
            RectInt r = Next(PixelText.Width(label, Body) + 14, 16);
            RectInt face = PixelDraw.SmallButton(Paint, r.x, r.y, r.width, StateOf(r, enabled, chosen));
            PixelText.Draw(Paint, label, Body, face.x, face.y + (face.height - Body.Caps) / 2,
                           enabled ? PixelUI.InkDark : PixelUI.InkFaint, face.width, PixelText.Align.Middle, null);
            if (enabled) Click(r, click);
            return r;
        }

        /// <summary>A square button holding an icon, with an optional hover note.</summary>
        public RectInt IconButton(RectInt icon, Action click, string tip = null, bool chosen = false, bool flip = false)
        {
            // The button is square, 4 pixels larger than the icon's longer side on each side.
            int size = Mathf.Max(icon.width, icon.height) + 8;
            RectInt r = Next(size, size + 2);
            PixelDraw.State state = StateOf(r, true, chosen);
            // Pressed and chosen icon buttons sit 2 pixels lower and lose their shadow.
            bool down = state == PixelDraw.State.Pressed || state == PixelDraw.State.Chosen;
            int top = r.y + (down ? 2 : 0);
            if (!down) PixelDraw.Shadow(Paint, r.x, r.y, size, size, 2);
            PixelDraw.Slice(Paint, PixelArt.HolderSmall, r.x, top, size, size, 4);
            var inner = new RectInt(r.x + 1, top + 1, size - 2, size - 2);
            if (state == PixelDraw.State.Hover) PixelDraw.Recolour(Paint, inner, PixelUI.Paper, PixelUI.PaperLight);
            else if (down) PixelDraw.Sunken(Paint, inner);
            else PixelDraw.Recolour(Paint, new RectInt(r.x + 1, top + size - 2, size - 2, 1), PixelUI.Paper, PixelUI.PaperShade);
            Paint.Piece(icon, r.x + (size - icon.width) / 2, top + (size - icon.height) / 2, flip);
            if (tip != null && Over(r)) Tip(tip);
            Click(r, click);
            return r;
        }

        /// <summary>A small arrow button pointing left, or right.</summary>
        public RectInt Arrow(bool right, Action click, bool enabled = true)
        {
            // Only the left arrow art is used. Right is drawn by flipping it.
            RectInt arrow = PixelArt.ArrowLeft;
            RectInt r = Next(arrow.width + 10, 16);
            RectInt face = PixelDraw.SmallButton(Paint, r.x, r.y, r.width, StateOf(r, enabled));
            Paint.Piece(arrow, face.x + 5, face.y + (face.height - arrow.height) / 2 + 1, right);
            // A disabled arrow greys its ink instead of taking a click.
            if (!enabled) PixelDraw.Recolour(Paint, face, PixelUI.Ink, PixelUI.InkFaint);
            else Click(r, click);
            return r;
        }

        /// <summary>A checkbox with a label; a click hands the flipped value to <paramref name="set"/>.</summary>
        public RectInt Check(string label, bool on, Action<bool> set)
        {
            int w = 18 + PixelText.Width(label, Body);
            RectInt r = Next(w, 13);
            bool over = Over(r);
            PixelDraw.Slice(Paint, PixelArt.HolderSmall, r.x, r.y, 13, 13, 4);
            PixelDraw.Sunken(Paint, new RectInt(r.x + 1, r.y + 1, 11, 11));
            if (over) PixelDraw.Recolour(Paint, new RectInt(r.x + 1, r.y + 1, 11, 11), PixelUI.PaperShade, PixelUI.Paper);
            if (on) Paint.Piece(PixelArt.Check, r.x + 2, r.y + 3, false);
            PixelText.Draw(Paint, label, Body, r.x + 18, r.y + 4, over ? PixelUI.InkDark : PixelUI.Ink, 0, PixelText.Align.Left, null);
            // The value is taken at draw time, so a click hands over the opposite of what this
            // frame showed. A null setter makes the click do nothing.
            Click(r, () => set?.Invoke(!on));
            return r;
        }

        /// <summary>A strip of joined buttons, one of them chosen.</summary>
        public RectInt Choice(string[] options, int chosen, Action<int> pick)
        {
            int total = 1;
            // Neighbouring cells overlap by one pixel so they share a border. Two cells 30 and 40
            // wide give 1 + 29 + 39 = 69 = 30 + 40 - 1.
            foreach (string option in options) total += PixelText.Width(option, Body) + 14 - 1;
            RectInt r = Next(total, 16);
            int x = r.x;
            for (int i = 0; i < options.Length; i++)
            {
                int w = PixelText.Width(options[i], Body) + 14;
                var cell = new RectInt(x, r.y, w, r.height);
                RectInt face = PixelDraw.SmallButton(Paint, cell.x, cell.y, w, StateOf(cell, true, i == chosen));
                PixelText.Draw(Paint, options[i], Body, face.x, face.y + (face.height - Body.Caps) / 2,
                               i == chosen ? PixelUI.InkDark : PixelUI.Ink, w, PixelText.Align.Middle, null);
                // A for loop variable is shared by every closure made in the loop. Each click
                // needs its own copy, or every click would see the last index.
                int index = i;
                Click(cell, () => pick?.Invoke(index));
                x += w - 1;
            }
            return r;
        }

        /// <summary>A row of tabs over a line that opens beneath the chosen one.</summary>
        public RectInt Tabs(string[] names, int chosen, Action<int> pick)
        {
            EndRow();
            int top = Y;
            int x = X;
            int chosenX = X, chosenW = 0;
            for (int i = 0; i < names.Length; i++)
            {
                int w = PixelText.Width(names[i], Body) + 14;
                var tab = new RectInt(x, top, w, 16);
                bool over = Over(tab);
                // If chosen is out of range, chosenW stays 0 and the baseline below runs unbroken.
                if (i == chosen) { chosenX = x; chosenW = w; }
                PixelDraw.Tab(Paint, tab.x, tab.y, w,
                              i == chosen ? PixelDraw.State.Chosen : over ? PixelDraw.State.Hover : PixelDraw.State.Normal);
                // The chosen tab's label sits 2 pixels higher than the others.
                PixelText.Draw(Paint, names[i], Body, tab.x, tab.y + (i == chosen ? 5 : 7),
                               i == chosen ? PixelUI.InkDark : PixelUI.Ink, w, PixelText.Align.Middle, null);
                int index = i;
                Click(tab, () => pick?.Invoke(index));
                x += w - 1;
            }
            int baseline = top + 16 - 1;
            for (int px = X; px < X + Width; px++)
                if (px <= chosenX || px >= chosenX + chosenW - 1) Paint.Set(px, baseline, PixelUI.Ink);
            Y += 22;
            return new RectInt(X, top, Width, 16);
        }

        /// <summary>
        /// An item slot in a given place: its icon (or a faint ghost when empty), an optional count,
        /// chosen and hover marks, and an optional hover note.
        /// </summary>
        public void Slot(RectInt r, PixelPaint icon, string count, bool chosen, Action click,
                         PixelPaint ghost = null, float turn = 0f, string tip = null)
        {
            // A slot is placed by the caller and never moves the cursor.
            bool over = Over(r);
            if (chosen) PixelDraw.Shadow(Paint, r.x, r.y, r.width, r.height, 2);
            PixelDraw.Slice(Paint, PixelArt.HolderSmall, r.x, r.y, r.width, r.height, 5);
            var inner = new RectInt(r.x + 1, r.y + 1, r.width - 2, r.height - 2);
            if (chosen) PixelDraw.Recolour(Paint, inner, PixelUI.Paper, PixelUI.PaperLight);
            else if (!over) PixelDraw.Sunken(Paint, inner);
            if (icon != null) PixelDraw.Icon(Paint, icon, r.x + 3, r.y + 3, r.width - 6, r.height - 6, false, turn, 0);
            else if (ghost != null) PixelDraw.Icon(Paint, ghost, r.x + 4, r.y + 4, r.width - 8, r.height - 8, true, 0f, 0);
            if (!string.IsNullOrEmpty(count))
            {
                int countW = PixelText.Width(count, Body);
                int cx = r.xMax - 3 - countW;
                int cy = r.yMax - 3 - Body.Caps;
                // The count sits on a patch 1 pixel wider all round. Its colour follows the same
                // chosen, hover or rest state as the slot's inner fill.
                Paint.Fill(cx - 1, cy - 1, countW + 2, Body.Caps + 2,
                           chosen ? PixelUI.PaperLight : over ? PixelUI.Paper : PixelUI.PaperShade);
                PixelText.Draw(Paint, count, Body, cx, cy, PixelUI.InkDark, 0, PixelText.Align.Left, null);
            }
            if (chosen) PixelDraw.Marks(Paint, r.x, r.y, r.width, r.height, 0);
            else if (over) PixelDraw.Marks(Paint, r.x, r.y, r.width, r.height, -1);
            if (over && tip != null) Tip(tip);
            Click(r, click);
        }

        /// <summary>Whether hover notes are drawn.</summary>
        public static bool Notes = true;
    }
}
