using System;
using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    // The pause menu: a dimmed, cross-hatched backdrop, a sheet of paper with tabs across the top, a list in the
    // middle that scrolls, a detail line and the hints under it, and a box that asks before leaving the game.
    // Two rubrics: red for what is marked, gilt for what is done. Controller prompts are drawn, not written.
    public static class PauseArt
    {
        // ----- layout, so the screen can hit-test without running a second copy of the drawing -----

        public const int RowH = 15;
        public const int ValueW = 176;
        public const int DropShown = 8;
        public const int DropH = 11;
        const int DropBand = 6;

        public enum RowKind { Heading, Choice, Toggle, Slider, Binding, Action }

        public sealed class Row
        {
            public RowKind Kind;
            public string Label;
            public string Note;                 // shown at the bottom
            public bool NoteRed;                // printed in the red rubric (the thing is unbound)
            public bool Indent;                 // a keyboard line under a binding
            public string[] Options;            // choice/slider: the words behind the value
            public int Chosen;
            public bool On;
            public bool Dropdown;               // a Choice that opens a list of its words and lets you pick one
            public float Value;                 // 0..1
            public string ValueText;
            public string Key;                  // binding: keyboard side
            public bool KeyShared;
            public bool KeyNone;                // unbound: nothing to print, so print it quiet and centred
            public Glyph Pad;                   // binding: controller side
            public bool PadShift;               // held with the left bumper, shown before its own
            public bool PadAlt;                 // held with the right bumper: the second layer
            public bool PadShared;              // painted red: two actions on one button with no chord between them
            public bool PadFixed;               // printed but not remapped: there is no binding there
            public string PadText;

            public bool Selectable => Kind != RowKind.Heading;
        }

        public struct RowHit
        {
            public int Row;
            public RectInt All, Left, Right, Track, Key, Pad;
        }

        public struct Reading
        {
            public int W, H;
            public float Open;                  // 0..1 the backdrop
            public float Settings;              // 0..1 the sheet
            public string[] Tabs;
            public int Tab;
            public IReadOnlyList<Row> Rows;
            public int Row;                     // selected
            public int Column;                  // binding rows: 0 keyboard, 1 controller
            public float Scroll;                // rows scrolled so the selection is in view, eased
            public int Listening;               // -1 none, 0 keyboard, 1 controller
            public float ListenLeft;            // seconds left of the five
            public string Message;              // replaces the note line while it is up
            public bool DropOpen;               // a dropdown is open
            public int Dropped;
            public int DropAt;                  // highlighted entry, absolute
            public int DropFirst;
            public float Confirm;               // 0..1 the leave box
            public int ConfirmChoice;
            public string Ask;
            public bool Pad;                    // last seen from a controller - the prompts speak it
            public bool PlayStation;
            public float Time;                  // unscaled, for the blink and the pulse
        }

        static readonly Color32 Edge = new(27, 18, 17, 255);
        static readonly Color32 Black = new(20, 14, 13, 255);
        static readonly Color32 Paper = MapInk.Parchment;
        static readonly Color32 Shade = MapInk.ParchmentShade;
        static readonly Color32 Ink = MapInk.Ink;
        static readonly Color32 InkLight = MapInk.InkLight;
        static readonly Color32 InkFaint = MapInk.InkFaint;

        public static RectInt SheetRect(int w, int h)
        {
            // The sheet is at most 580 by 430, keeping 20 px a side and 22 px above and below. It
            // sits 8 px low to leave room for the tabs. For example, 640x360 gives a 580x316 sheet
            // at (30, 30).
            int width = Mathf.Min(580, w - 40);
            int height = Mathf.Min(430, h - 44);
            return new RectInt((w - width) / 2, (h - height) / 2 + 8, width, height);
        }

        // The list's window, with the space the hints take out of the bottom.
        public static RectInt ListRect(RectInt sheet) => new(sheet.x + 12, sheet.y + 12, sheet.width - 24, sheet.height - 12 - 46);

        // ----- pops -----

        // The backdrop only changes with its size and its open, so it is painted once and copied after.
        static PixelPaint _kept;
        static PixelPaint _keptSheet, _keptRows, _keptBox;
        static Color32[] _backdrop;
        static int _backdropW, _backdropH;
        static int _backdropOpen = -1;

        public static PixelPaint Paint(in Reading r, Hits hits)
        {
            // Hit rects are rebuilt by every Paint. Only what was drawn this frame can be hit.
            hits.Clear();
            PixelPaint p = PixelPaint.Fresh(ref _kept, r.W, r.H);

            float open = Mathf.Clamp01(r.Open);
            // The backdrop darkens with whichever pop is further in, scaled by Open, so closing
            // the sheet with the leave box up keeps the dim.
            Backdrop(p, open * Mathf.Max(Mathf.Clamp01(r.Settings), Mathf.Clamp01(r.Confirm)));

            // Sheet is drawn before Confirm, so the leave box always lies on top of the sheet.
            if (r.Settings > 0.001f) Sheet(p, r, hits, r.Settings);
            if (r.Confirm > 0.001f) Confirm(p, r, hits);
            return p;
        }

        // Everything that decides a frame's drawing, so a frame whose stamp has been seen can be repeated: which row,
        // which tab, where the list stands, what is listening, what is spoken, which device answers.
        public static int Stamp(in Reading r)
        {
            int h = 17;
            void Add(int v) => h = unchecked(h * 31 + v);
            void AddText(string s) => Add(s == null ? 0 : s.GetHashCode());

            Add(r.W); Add(r.H);
            // the pops count while they ease
            Add(r.Open.GetHashCode());
            Add(r.Settings.GetHashCode());
            Add(r.Confirm.GetHashCode());

            Add(r.Tab);
            Add(r.Tabs != null ? r.Tabs.Length : 0);
            Add(r.Row);
            Add(r.Column);
            // Rounded the same way Sheet rounds it, so sub-pixel easing that draws nothing new
            // does not change the stamp.
            Add(Mathf.RoundToInt(r.Scroll));
            Add(r.Listening);
            AddText(r.Message);
            // Folding the row into the open flag keeps "closed" (0) apart from "open on row 0"
            // (1).
            Add(r.DropOpen ? 1 + r.Dropped : 0);
            Add(r.DropAt);
            Add(r.DropFirst);
            Add(r.ConfirmChoice);
            AddText(r.Ask);
            Add(r.Pad ? 1 : 0);
            Add(r.PlayStation ? 1 : 0);
            // Fit translates every string it draws, so a language change has to change the stamp
            // even when no field of the Reading moves.
            Add(Core.Loc.Version);

            if (r.Listening >= 0)
            {
                // These three terms change exactly when Waiting and Cell change what they draw:
                // the dash count steps three times a second, the rule is one of 29 lengths, and
                // the frame blinks on a 0.8 s period. Between those steps the frame is identical.
                // For example, ListenLeft 4.5 gives Time3 1.5 (term 1) and a rule of round(28 *
                // 0.9) = 25.
                Add((int)(Time3(r.ListenLeft) % 3f));           // the three dashes reading off
                Add(Mathf.RoundToInt(28f * Mathf.Clamp01(r.ListenLeft / 5f)));
                Add(Mathf.Repeat(r.Time, 0.8f) < 0.4f ? 1 : 0); // the red frame blinking
            }

            if (r.Rows != null)
            {
                Add(r.Rows.Count);
                foreach (Row row in r.Rows)
                {
                    Add((int)row.Kind);
                    AddText(row.Label);
                    AddText(row.Note);
                    Add(row.NoteRed ? 1 : 0);
                    Add(row.Indent ? 1 : 0);
                    Add(row.Options != null ? row.Options.Length : 0);
                    Add(row.Chosen);
                    // Clamped as DrawRow clamps it, so a Chosen out of range hashes the word that
                    // is actually shown.
                    if (row.Options != null && row.Options.Length > 0) AddText(row.Options[Mathf.Clamp(row.Chosen, 0, row.Options.Length - 1)]);
                    Add(row.On ? 1 : 0);
                    Add(row.Value.GetHashCode());
                    AddText(row.ValueText);
                    AddText(row.Key);
                    Add((int)row.Pad);
                    // Five flags packed as one bit each, so no two combinations hash alike.
                    Add((row.KeyShared ? 1 : 0) | (row.PadShift ? 2 : 0) | (row.PadAlt ? 4 : 0) | (row.PadShared ? 8 : 0) | (row.PadFixed ? 16 : 0));
                    AddText(row.PadText);
                }
            }
            // Never returns 0: a hash that comes out as 0 is given back as 1, so a stamp is always
            // non-zero.
            return h == 0 ? 1 : h;
        }

        // ----- the backdrop -----

        // Everything greyed and cross-hatched, so the rules on top read in ink. `open` is taken in 64 steps, so the
        // kept copy answers for every frame inside a step; at 0 it is transparent.
        static void Backdrop(PixelPaint p, float open)
        {
            // Open is quantised to 64 steps, and the cache is keyed on width, height and step. For
            // example, open 0.5 is step 32 and reuses the same copy until the step changes. At
            // step 0 every pixel has alpha 0.
            int openSteps = Mathf.RoundToInt(Mathf.Clamp01(open) * 64f);
            if (_backdrop != null && _backdropW == p.W && _backdropH == p.H && _backdropOpen == openSteps)
            {
                Array.Copy(_backdrop, p.Px, p.Px.Length);
                return;
            }
            open = openSteps / 64f;

            // Alpha rises with open: up to 150 for the plain wash, 235 on a hatch stroke, and
            // fully opaque where the hatch saturates (s >= 1).
            byte base_ = (byte)(150 * open);
            for (int y = 0; y < p.H; y++)
            {
                for (int x = 0; x < p.W; x++)
                {
                    float s = MapView.Hatch(x, y, p.W, p.H, Mathf.Lerp(0.35f, 1f, open)) * open;
                    Color32 c;
                    if (s >= 1f) c = new Color32(Black.r, Black.g, Black.b, (byte)(255 * open));
                    else if (s > 0f && MapView.Stroke(x, y, s)) c = new Color32(Edge.r, Edge.g, Edge.b, (byte)(235 * open));
                    else c = new Color32(Black.r, Black.g, Black.b, (byte)Mathf.Min(255, base_ + s * 90));
                    p.Px[y * p.W + x] = c;
                }
            }
            // The buffer is reallocated only when the pixel count changes. A resize that keeps the
            // area still recopies, because the width and height are also keys.
            if (_backdrop == null || _backdrop.Length != p.Px.Length) _backdrop = new Color32[p.Px.Length];
            Array.Copy(p.Px, _backdrop, p.Px.Length);
            _backdropW = p.W; _backdropH = p.H; _backdropOpen = openSteps;
        }

        // ----- paper -----

        // A sheet with a shadow under it, a lit top edge, a shaded bottom edge and dotted folds.
        static void Paper_(PixelPaint p, RectInt at, float shown)
        {
            // the shadow, so the sheet settles on the backdrop rather than being cut from it
            for (int y = 4; y < at.height + 4; y++)
                for (int x = y >= at.height - 2 ? 3 : at.width - 2; x < at.width + 3; x++)
                    p.Blend(at.x + x, at.y + y, HudArt.Shade);

            p.Slab(at.x, at.y, at.width, at.height, Edge, 2);
            p.Slab(at.x + 1, at.y + 1, at.width - 2, at.height - 2, Paper, 2);
            p.HLine(at.x + 3, at.y + 1, at.width - 6, PixelUI.PaperLight);
            p.HLine(at.x + 3, at.y + at.height - 2, at.width - 6, Shade);
            // folds near the top and bottom edges
            for (int x = at.x + 5; x < at.x + at.width - 5; x++)
                if ((x - at.x) % 3 != 2) { p.Set(x, at.y + 4, Shade); p.Set(x, at.y + at.height - 5, Shade); }
        }

        // Slides a box up into place as it eases in.
        static RectInt Slid(RectInt at, float shown) =>
            new(at.x, at.y + Mathf.RoundToInt((1f - PopupArt.Ease(shown)) * 24f), at.width, at.height);

        // The sheet's paper, for a screen that draws its own content on it.
        public static void PaperAt(PixelPaint p, RectInt at) => Paper_(p, at, 1f);

        /// <summary>
        /// One row drawn with nothing listening, for a screen that lays out its own rows.
        /// </summary>
        public static RowHit RowAt(PixelPaint p, Row row, bool picked, int y, bool first, bool pad, bool playStation)
            => DrawRow(p, row, picked, new Reading { Listening = -1, Pad = pad, PlayStation = playStation }, y, first);

        // Lays one drawing over another; while `shown` is under 1 it comes in dithered.
        static void Over(PixelPaint into, PixelPaint what, float shown)
        {
            // Fast path, used only when fully shown and the same size. Anything else goes through
            // the per-pixel blend below.
            if (shown >= 1f && what.W == into.W && what.H == into.H) { into.Over(what); return; }
            for (int y = 0; y < what.H; y++)
                for (int x = 0; x < what.W; x++)
                {
                    Color32 c = what.Px[y * what.W + x];
                    if (c.a == 0) continue;
                    // Ordered dither: a pixel comes through once shown * 16 passes its Bayer value
                    // plus a half, so more of the page appears as shown grows. Transparent pixels
                    // are always skipped.
                    if (shown < 1f && shown * 16f <= HudArt.Bayer(x, y) + 0.5f) continue;
                    into.Blend(x, y, c);
                }
        }

        // A faint rule with a small red diamond in its middle.
        static void Rule(PixelPaint p, int x, int y, int w)
        {
            p.HLine(x, y, w, InkFaint);
            int cx = x + w / 2;
            p.Set(cx, y - 1, PopupArt.Rubric);
            p.Set(cx - 1, y, PopupArt.Rubric);
            p.Set(cx + 1, y, PopupArt.Rubric);
            p.Set(cx, y + 1, PopupArt.Rubric);
            p.Set(cx, y, PopupArt.RubricLight);
        }

        // ----- the sheet -----

        // Tabs, paper, the list, the detail line and the hints. While it eases in it is drawn on its own page and laid
        // over the backdrop dithered.
        static void Sheet(PixelPaint p, in Reading r, Hits hits, float shown)
        {
            // Scaled by Open as well, so the sheet also fades when the whole pause screen closes.
            // Below 0.01 nothing is drawn and no hits are recorded.
            float t = Mathf.Clamp01(r.Open) * shown;
            if (t <= 0.01f) return;
            RectInt sheet = Slid(SheetRect(r.W, r.H), t);

            // One tab per page. The selected one is taller, on paper, with its name in red.
            PixelPaint ink = t >= 1f ? p : PixelPaint.Fresh(ref _keptSheet, r.W, r.H);
            int x = sheet.x + 14;
            for (int i = 0; i < r.Tabs.Length; i++)
            {
                string tab = r.Tabs[i];
                bool on = i == r.Tab;
                int tw = PixelText.Width(tab, PixelArt.Caps) + 18;
                int th = on ? 19 : 16;
                // The tab's foot sits 3 px down into the sheet and the paper is drawn afterwards,
                // so the sheet's edge covers the join. The selected tab stands 3 px taller.
                int y = sheet.y - th + 3;
                ink.Slab(x, y, tw, th + 2, Edge, 2);
                ink.Slab(x + 1, y + 1, tw - 2, th + 1, on ? Paper : Shade, 2);
                PixelText.Draw(ink, tab, PixelArt.Caps, x + 9, y + 3, on ? PopupArt.Rubric : InkLight);
                // The hit rect is the tab's visible height, without the 2 px hidden under the
                // sheet.
                hits.Tabs.Add(new RectInt(x, y, tw, th));
                x += tw + 3;
            }

            // The buttons that change the tabs, either side of them.
            if (r.Pad)
            {
                int gy = sheet.y - 12;
                // The left bumper is placed so it ends at sheet.x + 2, but never closer than 2 px
                // to the screen edge. The right one follows the last tab.
                int lx = sheet.x + 2 - GlyphWidth(Glyph.LeftBumper, false);
                PadGlyph(ink, Mathf.Max(2, lx), gy, Glyph.LeftBumper, false, r.PlayStation);
                PadGlyph(ink, x + 4, gy, Glyph.RightBumper, false, r.PlayStation);
            }
            else
            {
                KeyCap(ink, Mathf.Max(2, sheet.x - 14), sheet.y - 13, "Q", false);
                KeyCap(ink, x + 4, sheet.y - 13, "E", false);
            }

            Paper_(ink, sheet, t);

            // list
            RectInt list = ListRect(sheet);
            hits.List = list;
            // Rows are drawn on a page the size of the list window, so a row half scrolled out is
            // clipped at the window's edge.
            PixelPaint rows = PixelPaint.Fresh(ref _keptRows, list.width, list.height);
            int scroll = Mathf.RoundToInt(r.Scroll);
            int at = -scroll;
            int drawY = int.MinValue;
            string note = null;
            bool noteRed = false;
            for (int i = 0; i < r.Rows.Count; i++)
            {
                Row row = r.Rows[i];
                // A heading is 14 px when it opens the list and 20 px elsewhere (extra space above
                // it). Every other row is RowH. Scroll is in these pixels.
                int h = row.Kind == RowKind.Heading ? (i == 0 ? 14 : 20) : RowH;
                // Only rows overlapping the window are drawn and given hits. Headings are drawn
                // but never hit.
                if (at + h > 0 && at < list.height)
                {
                    RowHit hit = DrawRow(rows, row, i == r.Row, r, at, i == 0);
                    hit.Row = i;
                    hit.All = Shifted(hit.All, list);
                    hit.Left = Shifted(hit.Left, list);
                    hit.Right = Shifted(hit.Right, list);
                    hit.Track = Shifted(hit.Track, list);
                    hit.Key = Shifted(hit.Key, list);
                    hit.Pad = Shifted(hit.Pad, list);
                    if (row.Selectable) hits.Rows.Add(hit);
                }
                // The note comes from the selected row even when that row is scrolled out of view.
                if (i == r.Row) { note = row.Note; noteRed = row.NoteRed; }
                // The dropdown is anchored only while its row lies wholly inside the window.
                // Otherwise drawY stays at MinValue and no dropdown is drawn.
                if (r.DropOpen && i == r.Dropped && at >= 0 && at + h <= list.height) drawY = list.y + at;
                at += h;
            }
            for (int ry = 0; ry < rows.H; ry++)
                for (int rx = 0; rx < rows.W; rx++)
                {
                    Color32 c = rows.Px[ry * rows.W + rx];
                    // Copied with Set, not blended, and only where the row page has any alpha.
                    if (c.a > 0) ink.Set(list.x + rx, list.y + ry, c);
                }
            if (scroll > 0) Arrowhead(ink, list.x + list.width / 2, list.y - 1, -1);
            // After the loop `at` is where the list's content ends, so this arrow means there is
            // more below the window.
            if (at > list.height) Arrowhead(ink, list.x + list.width / 2, list.y + list.height + 1, 1);

            int line = list.y + list.height + 6;
            Rule(ink, sheet.x + 16, line - 2, sheet.width - 32);

            // Priority: the listening prompt, then a Message, then the selected row's note. The
            // first two are always red; the note is red only when NoteRed is set.
            string text = r.Listening >= 0
                ? (r.Listening == 0 ? "Press the key it should be - Esc leaves it as it was" : "Press the button it should be - hold LB with one for its second layer")
                : (!string.IsNullOrEmpty(r.Message) ? r.Message : note);
            if (r.Listening == 1 && r.PlayStation) text = "Press the button it should be - hold L1 with one for its second layer";
            if (!string.IsNullOrEmpty(text))
                PixelText.Draw(ink, Fit(text, PixelArt.Body, sheet.width - 40), PixelArt.Body, sheet.x + 20, line + 3,
                    (r.Listening >= 0 || !string.IsNullOrEmpty(r.Message)) ? PopupArt.Rubric : (noteRed ? PopupArt.Rubric : InkLight));

            // hints
            Hints(ink, sheet.x + sheet.width / 2, sheet.y + sheet.height - 17, r);

            // a dropdown paints over the list, the detail line and the hints
            if (drawY != int.MinValue && r.Dropped < r.Rows.Count)
                Dropped(ink, r.Rows[r.Dropped], r, list.x + list.width - ValueW - 4, drawY, sheet, hits);
            if (!ReferenceEquals(ink, p)) Over(p, ink, t);
        }

        // An open dropdown: a box with the words of the choices in it - red on the one already chosen, with a gilt
        // mark beside it, and a shaded band with red bars on the highlighted one.
        static void Dropped(PixelPaint p, Row row, in Reading r, int x, int rowY, RectInt at, Hits hits)
        {
            string[] opts = row.Options ?? Array.Empty<string>();
            int shownN = Mathf.Min(DropShown, opts.Length);
            if (shownN == 0) return;
            // First is held to 0..(count - shown). For example, 12 options with 8 shown allows
            // first 0..4.
            int first = Mathf.Clamp(r.DropFirst, 0, opts.Length - shownN);
            int w = 172;
            // Height is 11 px per shown entry plus a 6 px band top and bottom. For 8 entries that
            // is 88 + 12 = 100.
            int h = shownN * DropH + DropBand + DropBand;
            // open downwards if it fits, else above
            int y = rowY + RowH - 2;
            // It opens downward unless that would pass 4 px above the sheet's bottom; then it
            // opens upward, ending 2 px into the row.
            if (y + h > at.y + at.height - 4) y = rowY - h + 2;

            HudArt.Cast(p, x + 2, y + 2, w, h);
            p.Slab(x, y, w, h, Edge, 1);
            p.Slab(x + 1, y + 1, w - 2, h - 2, PixelUI.PaperLight, 1);
            hits.DropBox = new RectInt(x, y, w, h);
            hits.DropFirst = first;

            for (int i = 0; i < shownN; i++)
            {
                int idx = first + i;
                int iy = y + DropBand + i * DropH;
                bool hot = idx == r.DropAt;
                if (hot)
                {
                    p.Fill(x + 2, iy, w - 4, DropH, Shade);
                    for (int k = 0; k < 3; k++) p.VLine(x + 3 + k, iy + 2 + k, 5 - k * 2, PopupArt.Rubric);
                }
                string text = Fit(opts[idx], PixelArt.Body, w - 24);
                PixelText.Draw(p, text, PixelArt.Body, x + 10, iy + 2,
                    idx == row.Chosen ? PopupArt.Rubric : (hot ? Edge : Ink));
                if (idx == row.Chosen)
                {
                    p.Fill(x + w - 10, iy + 4, 3, 3, PopupArt.Gilt);
                    p.Set(x + w - 10, iy + 4, PopupArt.GiltLight);
                }
                // Entry i in Drop is option DropFirst + i, not option i.
                hits.Drop.Add(new RectInt(x, iy, w, DropH));
            }

            if (first > 0) Arrowhead(p, x + w / 2, y + 2, -1);
            if (first + shownN < opts.Length) Arrowhead(p, x + w / 2, y + h - 3, 1);
        }

        /// <summary>
        /// A zero-width rect marks an absent control and is left at the origin, so "empty" stays
        /// recognisable after shifting.
        /// </summary>
        static RectInt Shifted(RectInt r, RectInt by) => r.width == 0 ? r : new RectInt(r.x + by.x, r.y + by.y, r.width, r.height);

        // ----- the rows -----

        static RowHit DrawRow(PixelPaint p, Row row, bool picked, in Reading r, int y, bool first)
        {
            RowHit hit = new();
            int w = p.W;
            int value = w - ValueW - 6;

            if (row.Kind == RowKind.Heading)
            {
                int seg = first ? 1 : 7;
                int by = y + seg;
                PixelText.Draw(p, row.Label, PixelArt.Caps, 4, by, PopupArt.Rubric);
                int tw = PixelText.Width(row.Label, PixelArt.Caps);
                p.HLine(tw + 10, by + 6, w - tw - 16, InkFaint);
                return hit;
            }

            hit.All = new RectInt(0, y, w, RowH);

            if (picked)
            {
                p.Fill(2, y, w - 4, RowH - 1, Shade);
                // Four red bars, RowH - 8 - 2k px long (7, 5, 3, 1), each starting a pixel lower,
                // so they form a wedge.
                for (int k = 0; k < 4; k++) p.VLine(3 + k, y + 3 + k, RowH - 3 - 5 - k * 2, PopupArt.Rubric);
            }

            int label = row.Indent ? 26 : 14;
            if (row.Indent)
            {
                // an elbow hanging off the line above
                p.VLine(18, y - 2, RowH / 2, InkFaint);
                p.HLine(18, y + RowH / 2, 5, InkFaint);
            }
            PixelText.Draw(p, row.Label, PixelArt.Body, label, y + 3, picked ? Edge : Ink);

            switch (row.Kind)
            {
                case RowKind.Choice:
                    if (row.Dropdown)
                    {
                        // closed, it reads as a field with a list behind it
                        string word = row.Options is { Length: > 0 } ? row.Options[Mathf.Clamp(row.Chosen, 0, row.Options.Length - 1)] : "";
                        int boxX = value + 2, boxW = ValueW - 4;
                        p.Slab(boxX, y + 1, boxW, RowH - 2, picked ? Edge : InkLight, 1);
                        p.Slab(boxX + 1, y + 2, boxW - 2, DropH, picked ? PixelUI.PaperLight : Paper, 1);
                        PixelText.Draw(p, Fit(word, PixelArt.Body, boxW - 22), PixelArt.Body, boxX + 6, y + 4, picked ? Edge : Ink);
                        p.VLine(boxX + boxW - 13, y + 3, RowH - 6, InkFaint);
                        // turned down: the arrowhead a dropdown has, not the two beside the words a flat choice keeps
                        Arrowhead(p, boxX + boxW - 7, y + RowH - 6, 1);
                        hit.Right = new RectInt(value, y, ValueW, RowH);
                        break;
                    }
                    {
                        string word = row.Options is { Length: > 0 } ? row.Options[Mathf.Clamp(row.Chosen, 0, row.Options.Length - 1)] : "";
                        word = Fit(word, PixelArt.Body, ValueW - 30);
                        int wordW = PixelText.Width(word, PixelArt.Body);
                        PixelText.Draw(p, word, PixelArt.Body, value + (ValueW - wordW) / 2, y + 3, picked ? Edge : Ink);
                        Turn(p, value + 4, y + 7, -1, picked);
                        Turn(p, value + ValueW - 5, y + RowH - 8, 1, picked);
                        // The halves step the choice back or forward, as the two turn marks show.
                        hit.Left = new RectInt(value, y, ValueW / 2, RowH);
                        hit.Right = new RectInt(value + ValueW / 2, y, ValueW / 2, RowH);
                        // a dot per option under the word, the chosen one in red
                        int count = row.Options != null ? row.Options.Length : 0;
                        // Dots are drawn only for 2 to 8 options, 3 px apart and centred. For
                        // example, 4 options put dots at -6, -3, 0 and +3 from the middle.
                        if (count > 1 && count <= 8)
                        {
                            int dx = value + ValueW / 2 - count * 3 / 2;
                            for (int i = 0; i < count; i++)
                                p.Set(dx + i * 3, y + RowH - 2,
                                    i == row.Chosen ? PopupArt.Rubric : InkFaint);
                        }
                    }
                    break;

                case RowKind.Toggle:
                    int box = value + ValueW / 2 - 18;
                    p.Frame(box, y + 2, DropH, DropH, Edge);
                    p.Fill(box + 1, y + 3, DropH - 2, DropH - 2, PixelUI.PaperLight);
                    if (row.On)
                    {
                        int[] cs = { 6, 7, 8, 7, 6, 5, 4, 3 };
                        for (int i = 0; i < cs.Length; i++)
                        {
                            p.Set(box + 2 + i, y + 2 + cs[i], PopupArt.Rubric);
                            p.Set(box + 2 + i, y + 3 + cs[i], PopupArt.RubricDark);
                        }
                    }
                    PixelText.Draw(p, row.On ? "On" : "Off", PixelArt.Body, box + 16, y + 3, picked ? Edge : Ink);
                    hit.Right = new RectInt(value, y, ValueW, RowH);
                    break;

                case RowKind.Slider:
                    int tx = value + 6, tw = 136, ty = y + RowH / 2;
                    p.HLine(tx, ty, tw, InkFaint);
                    // The fill is round(136 * Value). For example, 0.25 gives 34 px, and the knob
                    // is centred at the fill's end.
                    int fill = Mathf.RoundToInt(tw * Mathf.Clamp01(row.Value));
                    p.HLine(tx, ty, fill, PopupArt.Gilt);
                    p.HLine(tx, ty + 1, fill, PopupArt.GiltDark);
                    // Eleven ticks, one every tenth; 0, 5 and 10 hang a pixel lower.
                    for (int k = 0; k <= 10; k++) p.Set(tx + tw * k / 10, ty + (k % 5 == 0 ? 3 : 2), InkFaint);
                    int knob = tx + fill;
                    for (int d = -3; d <= 3; d++)
                    {
                        int runw = 3 - Mathf.Abs(d);
                        p.HLine(knob - runw, ty + d, runw * 2 + 1,
                            Mathf.Abs(d) == 3 ? Edge : (d < 0 ? PopupArt.GiltLight : PopupArt.Gilt));
                        p.Set(knob - runw - 1, ty + d, Edge);
                        p.Set(knob + runw + 1, ty + d, Edge);
                    }
                    PixelText.Draw(p, row.ValueText ?? "", PixelArt.Body, tx + tw + 8, y + 3, picked ? Edge : Ink);
                    // The track's hit reaches 4 px past each end, so 0 and 1 are easy to click.
                    hit.Track = new RectInt(tx - 4, y, tw + 8, RowH);
                    break;

                case RowKind.Binding:
                    int col = 84, pad = 4;
                    int kx = value;
                    // The controller cell starts half the value column plus 4 px in. The two 84 px
                    // cells are 8 px apart.
                    int bx = value + ValueW / 2 + pad;
                    bool keyCol = picked && r.Column == 0;
                    bool padCol = picked && r.Column == 1;
                    bool keyWaiting = keyCol && r.Listening == 0;
                    bool padWaiting = padCol && r.Listening == 1;

                    Cell(p, kx, y, col, keyCol, keyWaiting, r.Time);
                    Cell(p, bx, y, col, padCol, padWaiting, r.Time);

                    if (keyWaiting) Waiting(p, kx + col / 2, y + RowH / 2, r.ListenLeft);
                    else if (row.KeyNone)
                    {
                        string msg = Fit(row.Key ?? "", PixelArt.Body, col - 4);
                        PixelText.Draw(p, msg, PixelArt.Body, kx + (col - PixelText.Width(msg, PixelArt.Body)) / 2, y + 3, InkFaint);
                    }
                    else KeyCap(p, kx + (col - KeyCapWidth(Fit(row.Key, PixelArt.Body, col - 12))) / 2, y + 2, Fit(row.Key, PixelArt.Body, col - 12), row.KeyShared);

                    if (padWaiting) Waiting(p, bx + col / 2, y + RowH / 2, r.ListenLeft);
                    else if (row.PadFixed || row.Pad == Glyph.None)
                    {
                        // Bound nowhere, or fixed and not remapped here: its own text, or a dash, quiet.
                        string msg = row.PadFixed ? row.PadText ?? "" : "-";
                        int mw = PixelText.Width(msg, PixelArt.Body);
                        PixelText.Draw(p, msg, PixelArt.Body, bx + (col - mw) / 2, y + 3, InkFaint);
                    }
                    else
                    {
                        // Measured with the chord included, so the glyph and its held bumper
                        // centre together.
                        int gw = GlyphWidth(row.Pad, row.PadShift || row.PadAlt);
                        PadGlyph(p, bx + (col - gw) / 2, y + 2, row.Pad, row.PadShift, r.PlayStation, row.PadShared, row.PadAlt);
                    }

                    hit.Key = new RectInt(kx, y, col, RowH);
                    hit.Pad = new RectInt(bx, y, col, RowH);
                    break;

                case RowKind.Action:
                    Turn(p, value + ValueW - 5, y + RowH - 8, 1, picked);
                    hit.Right = new RectInt(value, y, ValueW, RowH);
                    break;
            }

            return hit;
        }

        static void Cell(PixelPaint p, int x, int y, int w, bool picked, bool waiting, float time)
        {
            if (!picked) return;
            Color32 c = waiting && Mathf.Repeat(time, 0.8f) < 0.4f ? PopupArt.RubricLight : PopupArt.Rubric;
            p.Frame(x, y, w, RowH - 1, c, 1);
        }

        static void Waiting(PixelPaint p, int cx, int cy, float left)
        {
            // three dashes that count themselves off, and a rule that is taken back over five seconds
            int n = 1 + (int)(Time3(left) % 3f);
            for (int i = 0; i < 3; i++)
                p.Fill(cx - 5 + i * 4, cy, 2, 2, i < n ? PopupArt.Rubric : InkFaint);
            int taken = Mathf.RoundToInt(28f * Mathf.Clamp01(left / 5f));
            p.HLine(cx - 14, cy + 5, taken, PopupArt.RubricLight);
        }

        /// <summary>
        /// The seconds since listening began (out of five), times three.
        /// </summary>
        static float Time3(float left) => (5f - left) * 3f;

        static void Turn(PixelPaint p, int x, int y, int way, bool picked)
        {
            Color32 c = picked ? PopupArt.Rubric : InkFaint;
            for (int i = 0; i < 3; i++) p.VLine(x - way * i, y - i, i * 2 + 1, c);
        }

        // a small arrowhead, up or down
        static void Arrowhead(PixelPaint p, int x, int y, int down)
        {
            // For down > 0 the point is at y and the arrow widens upward; otherwise it widens
            // downward from y.
            for (int i = 0; i < 3; i++) p.HLine(x - i, y + (down > 0 ? -i : i), i * 2 + 1, InkLight);
        }

        // ----- the confirm -----

        // A small sheet that asks before leaving: the question, a warning, Stay on the left and Leave on the right,
        // and the hints under it.
        static void Confirm(PixelPaint p, in Reading r, Hits hits)
        {
            float shown = Mathf.Clamp01(r.Confirm);
            int bw = 200, bh = 74;
            // The box is 200 by 74, centred on the screen, and slides up into place as it eases
            // in.
            RectInt box = Slid(new RectInt((r.W - bw) / 2, (r.H - bh) / 2, bw, bh), shown);
            PixelPaint ink = shown >= 1f ? p : PixelPaint.Fresh(ref _keptBox, r.W, r.H);
            Paper_(ink, box, shown);

            string ask = r.Ask ?? "Leave the game?";
            string warn = "What is not saved is lost.";
            PixelText.Draw(ink, ask, PixelArt.Caps, box.x + (bw - PixelText.Width(ask, PixelArt.Caps)) / 2, box.y + 10, PopupArt.Rubric);
            PixelText.Draw(ink, warn, PixelArt.Body, box.x + (bw - PixelText.Width(warn, PixelArt.Body)) / 2, box.y + 25, InkLight);

            string[] words = { "Stay", "Leave" };
            for (int i = 0; i < 2; i++)
            {
                int w = 70;
                int x = box.x + (i == 0 ? 22 : bw - 22 - w);
                int y = box.y + 44;
                bool on = i == r.ConfirmChoice;
                ink.Slab(x, y, w, 18, Edge, 1);
                // The chosen button fills gilt for Stay and red for Leave; the other is shaded.
                ink.Slab(x + 1, y + 1, w - 2, 16, on ? (i == 1 ? PopupArt.Rubric : PopupArt.Gilt) : Shade, 1);
                int tw = PixelText.Width(words[i], PixelArt.Caps);
                PixelText.Draw(ink, words[i], PixelArt.Caps, x + (w - tw) / 2, y + 2, on ? PixelUI.PaperLight : Ink);
                if (i == 0) hits.Stay = new RectInt(x, y, w, 18);
                else hits.Leave = new RectInt(x, y, w, 18);
            }

            Hints(ink, box.x + bw / 2, box.y + bh + 8, r);
            if (!ReferenceEquals(ink, p)) Over(p, ink, shown);
        }

        // ----- hints -----

        // Each hint is a key or button and the words for it, laid out centred on one line.
        static void Hints(PixelPaint p, int cx, int y, in Reading r)
        {
            List<(Glyph g, string key, string act)> hints = new();
            // While listening, Start is shown on a controller and Esc on a keyboard. Del has no
            // controller glyph, so it always shows as a key.
            if (r.Listening >= 0) { hints.Add((r.Listening == 1 ? Glyph.Start : Glyph.None, "Esc", "Leave it as it was")); hints.Add((Glyph.None, "Del", "Unbind")); }
            else if (r.Confirm > 0.5f) { hints.Add((Glyph.South, "Enter", "Choose")); hints.Add((Glyph.East, "Esc", "Stay")); }
            else
            {
                Row current = r.Rows != null && r.Row >= 0 && r.Row < r.Rows.Count ? r.Rows[r.Row] : null;
                if (current != null && current.Kind == RowKind.Binding)
                { hints.Add((Glyph.South, "Enter", "Rebind")); hints.Add((Glyph.West, "Del", "As it came")); }
                else
                {
                    if (current != null && (current.Kind == RowKind.Choice || current.Kind == RowKind.Slider))
                        hints.Add((Glyph.Left, "Left Right", "Change"));
                    else hints.Add((Glyph.South, "Enter", "Choose"));
                }
                hints.Add((Glyph.East, "Esc", "Back"));
            }

            int width = 0;
            // Measured with the same rule the drawing uses, glyph or key cap, so the line comes
            // out centred. The trailing 12 px after the last hint counts too, so the line sits 6
            // px left of cx.
            foreach (var (g, key, act) in hints)
                width += (r.Pad && g != Glyph.None ? GlyphWidth(g, false) : KeyCapWidth(key)) + 4 + PixelText.Width(act, PixelArt.Body) + 12;
            int x = cx - width / 2;
            foreach (var (g, key, act) in hints)
            {
                if (r.Pad && g != Glyph.None) x += PadGlyph(p, x, y, g, false, r.PlayStation) + 4;
                else x += KeyCap(p, x, y, key, false) + 4;
                // Ink on the sheet; pale on the dark backdrop when only the leave box is up.
                PixelText.Draw(p, act, PixelArt.Body, x, y + 2, r.Settings > 0.5f ? InkLight : PixelUI.PaperLight);
                x += PixelText.Width(act, PixelArt.Body) + 12;
            }
        }

        // ----- the prompts -----

        public static int KeyCapWidth(string text) => PixelText.Width(text ?? "", PixelArt.Body) + 8;

        public static int KeyCap(PixelPaint p, int x, int y, string text, bool shared = false)
        {
            text ??= "";
            int w = KeyCapWidth(text);
            p.Slab(x, y, w, RowH - 3, Edge, 1);
            p.Slab(x + 1, y + 1, w - 2, RowH - 6, PixelUI.PaperLight, 1);
            p.HLine(x + 1, y + RowH - 5, w - 2, Shade);
            PixelText.Draw(p, text, PixelArt.Body, x + 4, y + 2, shared ? PopupArt.Rubric : Edge);
            return w;
        }

        // ----- controller prompts, drawn rather than written -----

        public enum Glyph
        {
            None,
            South, East, West, North,       // A B X Y
            LeftBumper, RightBumper, LeftTrigger, RightTrigger,
            LeftStick, RightStick,
            Up, Down, Left, Right,
            Start, Select,
        }

        // The face buttons' colours: Xbox's four, and PlayStation's shape colours.
        static readonly Color32[] Face =
        {
            new( 111,143, 78,255), // A  green
            new( 168, 69, 58,255), // B  red
            new(  77,111,158,255), // X  blue
            new( 194,154, 62,255), // Y  yellow
        };
        static readonly Color32[] FacePs =
        {
            new(154,180,224,255),  // cross blue
            new(224,120,102,255),  // circle soft red
            new(214,152,200,255),  // square pink
            new(124,196,166,255),  // triangle teal
        };
        static readonly Color32 PadBody = new(58, 52, 64, 255);
        static readonly Color32 PadLight = new(92, 85, 98, 255);

        // What a glyph occupies, so a row laid out before drawing (Hints) can know where its words start.
        public static int GlyphWidth(Glyph g, bool shift)
        {
            int w = g switch
            {
                Glyph.None => 0,
                Glyph.LeftBumper or Glyph.RightBumper => 17,
                Glyph.LeftTrigger or Glyph.RightTrigger => 17,
                Glyph.Start or Glyph.Select => 15,
                _ => 12,
            };
            return shift ? w + 17 + 6 : w;
        }

        // Draws one controller button and returns its width. Face buttons are coloured discs with a letter, or with
        // PlayStation's shapes; a chord draws its held bumper first with a plus after it.
        public static int PadGlyph(PixelPaint p, int x, int y, Glyph g, bool shift = false, bool ps = false, bool shared = false, bool alt = false)
        {
            int w0 = x;
            if (shift || alt)
            {
                // the chord's other button first, then the plus between them
                x += PadGlyph(p, x, y, shift ? Glyph.LeftBumper : Glyph.RightBumper, false, ps);
                p.HLine(x + 1, y + 5, 3, InkLight);
                p.VLine(x + 2, y + 4, 3, InkLight);
                x += 6;
            }

            // a button shared by two actions gets a red rim
            Color32 rim = shared ? PopupArt.Rubric : Edge;
            switch (g)
            {
                case Glyph.South:
                case Glyph.East:
                case Glyph.West:
                case Glyph.North:
                    // This depends on South, East, West and North following each other in the enum
                    // and on Face and FacePs keeping the same order.
                    int which = (int)g - (int)Glyph.South;
                    Disc(p, x + 6, y + 6, 6, rim, ps ? PadBody : Face[which]);
                    if (ps) PsShape(p, x + 6, y + 6, which, FacePs[which]);
                    else
                    {
                        string letter = which switch { 0 => "A", 1 => "B", 2 => "X", _ => "Y" };
                        PixelText.Draw(p, letter, PixelArt.Body, x + 6 - PixelText.Width(letter, PixelArt.Body) / 2, y + 2, PixelUI.PaperLight);
                    }
                    x += 12;
                    break;

                // The shoulder buttons - LB/RB and LT/RT, L1/R1 and L2/R2 on PlayStation. The triggers are taller and
                // rounder than the bumpers.
                case Glyph.LeftBumper:
                case Glyph.RightBumper:
                case Glyph.LeftTrigger:
                case Glyph.RightTrigger:
                    {
                        bool back = g == Glyph.LeftTrigger || g == Glyph.RightTrigger;
                        bool left = g == Glyph.LeftBumper || g == Glyph.LeftTrigger;
                        p.Slab(x, y + (back ? 0 : 2), 17, back ? 12 : 10, rim, back ? 3 : 1);
                        p.Slab(x + 1, y + (back ? 1 : 3), 15, back ? 10 : 8, PadBody, back ? 3 : 1);
                        string name = ps ? (left ? (back ? "L2" : "L1") : (back ? "R2" : "R1"))
                            : left ? (back ? "LT" : "LB") : (back ? "RT" : "RB");
                        PixelText.Draw(p, name, PixelArt.Body, x + 9 - PixelText.Width(name, PixelArt.Body) / 2, y + (back ? 2 : 3), PixelUI.PaperLight);
                        x += 17;
                    }
                    break;

                case Glyph.LeftStick:
                case Glyph.RightStick:
                    Disc(p, x + 6, y + 6, 6, rim, PadLight);
                    Disc(p, x + 6, y + 6, 4, PadBody, PadBody);
                    string s = g == Glyph.LeftStick ? "L" : "R";
                    PixelText.Draw(p, s, PixelArt.Body, x + 6 - PixelText.Width(s, PixelArt.Body) / 2, y + 2, PixelUI.PaperLight);
                    x += 12;
                    break;

                case Glyph.Up:
                case Glyph.Down:
                case Glyph.Left:
                case Glyph.Right:
                    // a cross outlined in the rim, with the pressed arm marked in gilt
                    for (int i = 0; i < 12; i++)
                    {
                        p.VLine(x + 4, y + i, 1, rim); p.VLine(x + 7, y + i, 1, rim);
                        p.Set(x + i, y + 4, rim); p.Set(x + i, y + 7, rim);
                    }
                    p.Fill(x + 5, y, 2, 12, PadBody);
                    p.Fill(x, y + 5, 12, 2, PadBody);
                    p.HLine(x + 5, y, 2, rim); p.HLine(x + 5, y + 11, 2, rim);
                    p.VLine(x, y + 5, 2, rim); p.VLine(x + 11, y + 5, 2, rim);
                    RectInt mark = g switch
                    {
                        Glyph.Up => new RectInt(x + 5, y + 1, 2, 4),
                        Glyph.Down => new RectInt(x + 5, y + 7, 2, 4),
                        Glyph.Left => new RectInt(x + 1, y + 5, 4, 2),
                        _ => new RectInt(x + 7, y + 5, 4, 2),
                    };
                    p.Fill(mark.x, mark.y, mark.width, mark.height, PopupArt.Gilt);
                    x += 12;
                    break;

                case Glyph.Start:
                case Glyph.Select:
                    p.Slab(x, y + 2, 15, 9, rim, 2);
                    p.Slab(x + 1, y + 3, 13, 7, PadBody, 2);
                    // Start: three lines; Select: two overlapping squares
                    if (g == Glyph.Start)
                        for (int i = 0; i < 3; i++) p.HLine(x + 5, y + 4 + i * 2, 5, PixelUI.PaperLight);
                    else { p.Frame(x + 4, y + 4, 4, 3, PixelUI.PaperLight); p.Frame(x + 7, y + 6, 4, 3, PixelUI.PaperLight); }
                    x += 15;
                    break;
            }
            // The width advanced, chord included. Glyph.None draws nothing and returns 0, or the
            // chord's width alone.
            return x - w0;
        }

        static void Disc(PixelPaint p, int cx, int cy, int r, Color32 rim, Color32 fill)
        {
            for (int y = -r; y < r; y++)
                for (int x = -r; x < r; x++)
                {
                    // Pixel centres are taken at +0.5, so a disc of radius r covers cx-r..cx+r-1.
                    // The outer ring, 1 px wide, takes the rim.
                    float d = Mathf.Sqrt((x + 0.5f) * (x + 0.5f) + (y + 0.5f) * (y + 0.5f));
                    if (d < r - 1f) p.Set(cx + x, cy + y, fill);
                    else if (d < r) p.Set(cx + x, cy + y, rim);
                }
        }

        // PlayStation's face shapes: a cross, a circle, a square, a triangle, each clear of the rim.
        static void PsShape(PixelPaint p, int cx, int cy, int which, Color32 c)
        {
            switch (which)
            {
                case 0: // cross
                    for (int k = -2; k <= 2; k++)
                    {
                        p.Set(cx + k, cy + k, c);
                        p.Set(cx + k, cy - k, c);
                    }
                    break;
                case 1: // circle
                    for (int y = -3; y <= 2; y++)
                        for (int x = -3; x <= 2; x++)
                        {
                            float d = Mathf.Sqrt((x + 0.5f) * (x + 0.5f) + (y + 0.5f) * (y + 0.5f));
                            if (d >= 1.9f && d < 3f) p.Set(cx + x, cy + y, c);
                        }
                    break;
                case 2: // square
                    p.Frame(cx - 2, cy - 2, 5, 5, c);
                    break;
                default: // triangle: a point up, its base under it
                    for (int k = 0; k <= 3; k++)
                    {
                        p.Set(cx - k, cy - 2 + k, c);
                        p.Set(cx + k, cy - 2 + k, c);
                    }
                    p.HLine(cx - 3, cy + 1, 7, c);
                    break;
            }
        }

        public static string Fit(string text, PixelFace face, int width)
        {
            // Translated before measuring, so the cut fits the translated text. Null gives "".
            text = Core.Loc.T(text);
            if (string.IsNullOrEmpty(text) || PixelText.Width(text, face) <= width) return text ?? "";
            // Characters are dropped from the end and ".." is added until it fits. If not even one
            // character fits, it returns ".." alone.
            for (int cut = text.Length - 1; cut > 0; cut--)
            {
                string s = text.Substring(0, cut).TrimEnd() + "..";
                if (PixelText.Width(s, face) <= width) return s;
            }
            return "..";
        }

        public sealed class Hits
        {
            public RectInt List;
            public readonly List<RectInt> Tabs = new();
            public readonly List<RowHit> Rows = new();
            public RectInt Stay, Leave;             // the confirm's two boxes
            public readonly List<RectInt> Drop = new();
            public int DropFirst;
            public RectInt DropBox;

            /// <summary>
            /// Called at the start of every Paint.
            /// </summary>
            public void Clear()
            {
                Tabs.Clear();
                Rows.Clear();
                Drop.Clear();
                List = Stay = Leave = DropBox = default;
            }
        }
    }
}
