/*
 * Draws two pixel-art dialogue widgets, each into a cached PixelPaint. SpeechBubble holds one or
 * more InkLine pages in one box sized for the largest page; it opens on a spring, types text as
 * _written grows, and fades out after Leave. ChoiceSheet stacks numbered InkLine rows on a sheet,
 * tracks hover and one choice, strikes the choice out and closes itself. Callers run Step each
 * frame before Paint. Both Paint methods fold every input that changes pixels into a 64-bit key
 * and return the previous picture when the key matches and no line is still moving.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    public sealed class SpeechBubble
    {
        public const int Wrap = 168;
        public const int BarkWrap = 84;
        public const int Pad = 7;
        public const int Tail = 6;
        /// <summary>
        /// Height of the name tab; the box starts TabH - 3 rows down, so the tab's lower three rows
        /// overlap the box's top.
        /// </summary>
        public const int TabH = 12;
        /// <summary>
        /// Alpha values Thin gives bark paper and bark border pixels.
        /// </summary>
        const byte BarkPaper = 165;
        const byte BarkEdge = 200;
        public const int MostLines = 7;

        public readonly string Name;
        public readonly bool Narration;
        public readonly bool Bark;

        public SpeechBubble(InkLine line, string name, bool strip, bool bark)
            : this(new[] { line }, name, strip, bark)
        { }

        readonly IReadOnlyList<InkLine> _pages;
        /// <summary>
        /// Maxima over all pages, so the box keeps one size while paging; _room is the tallest
        /// space any page needs above its first line.
        /// </summary>
        readonly int _widest, _tallest, _room;
        int _page;
        public InkLine Line => _pages[_page];
        public bool More => _page < _pages.Count - 1;
        /// <summary>
        /// Returns false and changes nothing on the last page; otherwise it resets _written so the
        /// new page types from its start.
        /// </summary>
        public bool NextPage()
        {
            if (!More) return false;
            _page++;
            _written = 0;
            return true;
        }

        public SpeechBubble(System.Collections.Generic.IReadOnlyList<InkLine> pages, string name, bool strip, bool bark)
        {
            _pages = pages;
            // An empty name becomes null, so every later Name != null check also covers "".
            Name = string.IsNullOrEmpty(name) ? null : name;
            Narration = strip;
            Bark = bark;
            foreach (var p in pages)
            {
                _widest = Mathf.Max(_widest, p.Width);
                _tallest = Mathf.Max(_tallest, p.Height);
                _room = Mathf.Max(_room, p.Above);
            }
        }

        HudArt.Spring _open;
        float _written;
        public bool Written => Line.Done(_written);
        /// <summary>
        /// Typing counts only once the box is over 70% open and not leaving, the same gate Step
        /// uses to advance _written.
        /// </summary>
        public bool Writing => _open.Value > 0.7f && _leaving < 0 && Line.Inking(_written);

        /// <summary>
        /// Leaving fades linearly over 0.35 s: at _leaving = 0.175, Shown is 0.5, and past 0.35 the
        /// bubble is Gone.
        /// </summary>
        public bool Gone => _leaving > 0.35f;
        public bool Leaving => _leaving >= 0;
        /// <summary>
        /// -1 means not leaving; Leave only moves it from -1 to 0, so repeated calls don't restart
        /// the fade.
        /// </summary>
        float _leaving = -1;
        public float Shown => _leaving < 0
            ? Mathf.Clamp01(_open.Value * 2f)
            : 1f - Mathf.Clamp01(_leaving / 0.35f);

        public static PixelFace BarkFace => PixelArt.Body;

        /// <summary>
        /// Max keeps the typing position from moving backward if it has already passed the line's
        /// end.
        /// </summary>
        public void Finish() => _written = Mathf.Max(_written, Line.Length);

        public void Leave()
        {
            if (_leaving < 0) _leaving = 0;
        }

        float _time;
        /// <summary>
        /// _written counts seconds of typing; Line.Done, Inking and Reached turn it into progress.
        /// </summary>
        public void Step(float dt)
        {
            _time += dt;
            _open.Step(1f, dt, 3.2f, 0.62f);
            if (_open.Value > 0.7f) _written += dt;
            if (_leaving >= 0) _leaving += dt;
        }

        int Margin => Bark ? 3 : Pad;

        /// <summary>
        /// Example: widest 100 in a normal bubble gives 100 + 2 * 7 + 1 = 115.
        /// </summary>
        public int BoxW => _widest + 2 * Margin + 1;
        public int BoxH => _tallest + _room + 2 * Margin - 1;
        /// <summary>
        /// The extra 4 pixels hold the shadow HudArt.Cast draws one right and two down; the tab and
        /// tail add height only when present.
        /// </summary>
        public Vector2Int Size => new(Mathf.Max(BoxW, NameW + 10) + 4, BoxH + (Name != null ? TabH - 3 : 0) + (Narration ? 0 : Tail) + 4);
        int NameW => Name == null ? 0 : PixelText.Width(Name, PixelArt.Caps) + 10;
        int BoxY => Name == null ? 0 : TabH - 3;

        PixelPaint _kept;
        ulong _key;
        public PixelPaint Paint(int tailX, out Vector2Int tip) => Paint(tailX, out tip, out _);
        /// <summary>
        /// Width and height grow at separate rates, height lagging by 0.25 of the open value; the
        /// box grows upward from a fixed bottom edge and keeps the tail at the same relative place.
        /// The tab appears past 0.55 open and text past 0.85.
        /// </summary>
        public PixelPaint Paint(int tailX, out Vector2Int tip, out bool changed)
        {
            var size = Size;
            // The upper clamp of 1.06 lets a small spring overshoot show as a slight swell.
            float open = Mathf.Clamp(_open.Value, 0f, 1.06f);
            int w = BoxW, h = BoxH, by = BoxY;
            // Clamping keeps the tail clear of the box's clipped corners.
            tailX = Mathf.Clamp(tailX, 8, w - 9);
            // tip is the tail's lowest point in this picture's coordinates, for the caller to
            // place the bubble.
            tip = new Vector2Int(tailX, by + h - 1 + Tail);
            float middle = PopupArt.Ease(Mathf.Clamp01(open * 1.4f));
            float border = PopupArt.Ease(Mathf.Clamp01(open * 1.4f - .25f));
            int pw = Mathf.Max(6, Mathf.RoundToInt(w * Mathf.Min(1.03f, middle)));
            int ph = Mathf.Max(5, Mathf.RoundToInt(h * Mathf.Min(1.03f, border)));
            // Example: w = 115, tailX = 30, pw = 58 gives 30 - round(15.13) = 15, so the tail's x
            // lies at the same fraction of the narrower box.
            int px = Mathf.Clamp(tailX - Mathf.RoundToInt((float)tailX * pw / w), 0, w - pw);
            int py = by + (h - ph);
            bool tabbed = Name != null && open > .55f;
            bool inked = open > .85f;
            int lit = 0, sealed_ = 0, arrow = 0;
            if (inked)
            {
                Line.Reached(_written, out lit, out sealed_);
                if (Written && !Bark && _leaving < 0)
                    arrow = Mathf.Repeat(_time * 1.6f, 1f) < .5f ? 1 : 2;
            }
            // Loc.Version is folded in so a language change repaints; _page is folded because
            // pages share one buffer.
            ulong k = 14695981039346656037UL;
            InkLine.Fold(ref k, pw, ph);
            InkLine.Fold(ref k, px, tailX);
            InkLine.Fold(ref k, (tabbed ? 1 : 0) | (inked ? 2 : 0) | arrow << 2, lit);
            InkLine.Fold(ref k, sealed_, Core.Loc.Version);
            InkLine.Fold(ref k, _page, 0);
            // A moving line animates even when nothing else changes, so it always repaints.
            if (_kept != null && k == _key && !(inked && Line.Moving)) { changed = false; return _kept; }
            _key = k; changed = true;
            var p = PixelPaint.Fresh(ref _kept, size.x, size.y);
            Slip(p, px, py, pw, ph, Bark);
            // The tail is drawn after the box so it covers the bottom border where they join.
            if (!Narration) TailAt(p, tailX, by + h - 1, Bark);
            if (tabbed)
            {
                // The tab's bottom row gets no border, so it merges into the box it overlaps; its
                // two top corner pixels are skipped to round it.
                int tab = NameW;
                HudArt.Cast(p, 4, 2, tab, TabH);
                for (int x = 0; x < tab; x++)
                    for (int y = 0; y < TabH; y++)
                    {
                        bool edge = x == 0 || x == tab - 1 || y == 0;
                        if ((x == 0 || x == tab - 1) && y == 0) continue;
                        p.Set(3 + x, y, edge ? PixelUI.Black : y == 1 ? PixelUI.PaperLight : PixelUI.Paper);
                    }
                PixelText.Draw(p, Name, PixelArt.Caps, 8, 1, PopupArt.Rubric);
            }
            if (inked)
            {
                // Narration with no speaker name uses the lighter Ink; everything else uses
                // InkDark.
                Line.Draw(p, Margin, by + Margin - 1 + _room, _written, _time, Narration && Name == null ? PixelUI.Ink : PixelUI.InkDark);
                if (arrow > 0)
                {
                    // Three rows of widths 5, 3 and 1 form a down arrow in the bottom-right
                    // corner; phase 2 drops it one pixel.
                    int ax = w - 9, ay = by + h - 7 + (arrow == 1 ? 0 : 1);
                    for (int i = 0; i < 3; i++)
                        p.HLine(ax + i, ay + i, 5 - 2 * i, i == 0 ? PopupArt.RubricLight : PopupArt.Rubric);
                }
            }
            return p;
        }

        /// <summary>
        /// Barks get no shadow; the four corner pixels are skipped, and the rows just inside the
        /// top and bottom borders are lit and shaded.
        /// </summary>
        internal static void Slip(PixelPaint p, int x, int y, int w, int h, bool bark)
        {
            if (!bark) HudArt.Cast(p, x + 1, y + 2, w, h);
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                {
                    if ((xx == 0 || xx == w - 1) && (yy == 0 || yy == h - 1)) continue;
                    bool edge = xx == 0 || xx == w - 1 || yy == 0 || yy == h - 1;
                    p.Set(x + xx, y + yy, Thin(edge ? PixelUI.Black
                        : yy == 1 ? PixelUI.PaperLight
                        : yy == h - 2 ? PixelUI.PaperShade : PixelUI.Paper, edge, bark));
                }
        }

        /// <summary>
        /// Rows run 9, 7, 5, 3, 3, 3 pixels wide and shift one pixel left from the fourth row on,
        /// so the tail leans; the last row is all border.
        /// </summary>
        internal static void TailAt(PixelPaint p, int x, int y, bool bark)
        {
            for (int yy = 0; yy < Tail; yy++)
            {
                int span = Mathf.Max(0, 3 - yy);
                for (int xx = -span - 1; xx <= span + 1; xx++)
                {
                    bool edge = xx == -span - 1 || xx == span + 1 || yy == Tail - 1;
                    p.Set(x + xx - yy / 3, y + yy, Thin(edge ? PixelUI.Black : PixelUI.PaperShade, edge, bark));
                }
            }
            p.Set(x - 3, y, Thin(PixelUI.PaperShade, false, bark));
            p.Set(x + 3, y, Thin(PixelUI.PaperShade, false, bark));
        }

        // A bark is drawn translucent; the rule stays more opaque than the paper,
        // for contrast.
        static Color32 Thin(Color32 c, bool edge, bool bark)
        {
            if (bark) c.a = edge ? BarkEdge : BarkPaper;
            return c;
        }
    }

    // Choices: numbered rows on a sheet; picking one strikes it out and the
    // sheet closes by itself shortly after.
    public sealed class ChoiceSheet
    {
        /// <summary>
        /// Wrap width used for each row's text.
        /// </summary>
        public const int Wrap = 230;
        public const int RowGap = 4;

        public readonly int Width;
        public readonly int Height;

        public int Count => _rows.Count;
        int _hover, _chosen = -1;
        public int Hover => _hover;
        public bool Chosen => _chosen >= 0;

        /// <summary>
        /// Gone only after Close or an automatic close, once the spring has fallen below 0.03.
        /// </summary>
        public bool Gone => _closing && _open.Value < .03f;
        public float Shown => _closing ? Mathf.Clamp01(_open.Value * 2f - .5f) : 1f;

        readonly List<Row> _rows = new();
        HudArt.Spring _open;
        float _time = 0f;
        // -1 when the sheet has no tail.
        public int TailX { get; set; } = -1;

        bool _closing;
        float _chosenAt = -1;

        /// <summary>
        /// Rows stack from y = 9, each taking its height plus RowGap + 2. Example: two rows of
        /// height 10 put rows at 9 and 25, with y ending at 41, so Height is 46. Width is at least
        /// 120, else the widest line plus 34 for the number and marker.
        /// </summary>
        public ChoiceSheet(System.Collections.Generic.IReadOnlyList<(string, System.Collections.Generic.List<InkLine.Tag>, bool, bool)> choices)
        {
            int y = 9;
            foreach (var (text, how, once, used) in choices)
            {
                var r = new Row { Line = new InkLine(text, how, PixelArt.Speech, Wrap), Once = once, Used = used, Y = y };
                y += r.Line.Height + RowGap + 2;
                _rows.Add(r);
            }
            Height = y + 5;
            int widest = 0;
            foreach (var r in _rows) widest = Mathf.Max(widest, r.Line.Width);
            Width = Mathf.Max(120, widest + 34);
        }

        public Vector2Int Size => new(Width + 12, Height + 4 + 6);
        const int TailH = 6;
        /// <summary>
        /// The sheet slides in from 10 pixels lower as the spring opens.
        /// </summary>
        int Top => Mathf.RoundToInt((1f - Mathf.Clamp01(_open.Value)) * 10f);

        public void Point(int index) => _hover = Mathf.Clamp(index, 0, _rows.Count - 1);
        /// <summary>
        /// Only the first choice counts; later calls are ignored.
        /// </summary>
        public void Choose(int index)
        {
            if (_chosen >= 0) return;
            _chosen = index;
            _chosenAt = _time;
        }

        public void Close() => _closing = true;

        public void Step(float dt)
        {
            _time += dt;
            // The sheet closes by itself 0.55 s after a choice, and the closing spring is stiffer
            // and fully damped.
            if (_chosen >= 0 && _time - _chosenAt > 0.55f) _closing = true;
            _open.Step(_closing ? 0f : 1f, dt, _closing ? 3f : 2.6f, _closing ? 1f : 0.75f);
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                // Rows slide in staggered: row i starts at 0.12 + 0.07 * i seconds.
                r.In.Step(_time > 0.12f + i * 0.07f ? 1f : 0f, dt, 3f, 0.6f);
                // The pushed row is the chosen one after a choice, otherwise the hovered one.
                r.Push.Step(i == (_chosen >= 0 ? _chosen : _hover) ? 1f : 0f, dt, 5f, 0.55f);
            }
        }

        /// <summary>
        /// Hit test in picture coordinates, following the Top slide; each row's band reaches 2
        /// pixels above its Y and 4 below its text. Returns -1 on a miss.
        /// </summary>
        public int RowAt(Vector2Int at)
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                if (at.x >= 6 && at.x < 6 + Width
                    && at.y >= Top + r.Y - 2 && at.y < Top + r.Y + r.Line.Height + 4) return i;
            }
            return -1;
        }

        // Ink for a choice that has been used before.
        public static readonly Color32 Spent = new(125, 102, 92, 255);

        /// <summary>
        /// Per-row state that Paint computes each call and RowPicture reads for drawing and its own
        /// cache key.
        /// </summary>
        sealed class Row
        {
            public InkLine Line;
            public bool Once, Used;
            public HudArt.Spring In;
            public HudArt.Spring Push;
            public int Y;
            public float Shown = 0, Struck = 0;
            public bool Lit;
            public int Pushed, Scratch;
            public PixelPaint Picture;
            public ulong Key;
        }

        PixelPaint _kept;
        ulong _key;
        public PixelPaint Paint() => Paint(out _);
        /// <summary>
        /// Row states are computed first because they feed the key. Shown is rounded to 17 steps,
        /// matching the dither levels, so fading rows repaint only when visible pixels change.
        /// Hidden rows fold -1 to keep later rows' positions in the key distinct.
        /// </summary>
        public PixelPaint Paint(out bool changed)
        {
            var size = Size;
            int top = Top;
            int x = 6;
            int tail = TailX >= 0 ? Mathf.Clamp(TailX, x + 8, x + Width - 9) : -1;

            bool scratching = false;
            ulong k = 14695981039346656037UL;
            InkLine.Fold(ref k, top, tail);
            InkLine.Fold(ref k, _chosen, _hover);
            InkLine.Fold(ref k, Core.Loc.Version, 0);
            for (int i = 0; i < _rows.Count; i++)
            {
                var rw = _rows[i];
                rw.Shown = Mathf.Clamp01(rw.In.Value * 1.5f);
                // After a choice, other rows fade out over 0.35 s.
                if (_chosen >= 0 && i != _chosen) rw.Shown *= 1f - Mathf.Clamp01((_time - _chosenAt) / .35f);
                if (rw.Shown < .02f) { InkLine.Fold(ref k, -1, 0); continue; }
                rw.Lit = i == (_chosen >= 0 ? _chosen : _hover);
                // Up to 3 pixels of push right, plus up to 8 pixels of slide in from the left.
                rw.Pushed = Mathf.RoundToInt(rw.Push.Value * 3f) + Mathf.RoundToInt((1f - Mathf.Clamp01(rw.In.Value)) * -8f);
                rw.Struck = Mathf.Clamp01((_time - _chosenAt) / .30f);
                // -2 marks unchosen rows, -1 a chosen row not yet struck, otherwise the scratch
                // length, growing over 0.30 s to the line width plus 2.
                rw.Scratch = _chosen != i ? -2 : rw.Struck <= 0f ? -1 : Mathf.RoundToInt((rw.Line.Width + 2) * rw.Struck);
                scratching |= rw.Line.Moving;
                InkLine.Fold(ref k, Mathf.Clamp(Mathf.CeilToInt(rw.Shown * 16f - .5f), 0, 16), rw.Pushed);
                InkLine.Fold(ref k, rw.Lit ? 1 : 0, rw.Scratch);
            }
            if (_kept != null && k == _key && !scratching) { changed = false; return _kept; }
            _key = k; changed = true;
            // 12 extra rows of height leave room below the sheet.
            var p = PixelPaint.Fresh(ref _kept, size.x, size.y + 12);
            HudArt.Cast(p, x + 1, top + 2, Width, Height);
            for (int xx = 0; xx < Width; xx++)
                for (int yy = 0; yy < Height; yy++)
                {
                    if ((xx == 0 || xx == Width - 1) && (yy == 0 || yy == Height - 1)) continue;
                    bool edge = xx == 0 || xx == Width - 1 || yy == 0 || yy == Height - 1;
                    p.Set(x + xx, top + yy,
                        edge ? PixelUI.Black
                        : yy == 1 ? PixelUI.PaperLight
                        : yy == Height - 2 ? PixelUI.PaperShade : PixelUI.Paper);
                }
            // Same shape as SpeechBubble.TailAt, drawn fully opaque.
            if (tail >= 0)
            {
                int ty = top + Height - 1;
                for (int yy = 0; yy < TailH; yy++)
                {
                    int span = Mathf.Max(0, 3 - yy);
                    for (int xx = -span - 1; xx <= span + 1; xx++)
                    {
                        bool edge = xx == -span - 1 || xx == span + 1 || yy == TailH - 1;
                        p.Set(tail + xx - yy / 3, ty + yy, edge ? PixelUI.Black : PixelUI.PaperShade);
                    }
                }
                p.Set(tail - 3, ty, PixelUI.PaperShade);
                p.Set(tail + 3, ty, PixelUI.PaperShade);
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                float shown = r.Shown;
                if (shown < .02f) continue;
                int baseline = top + r.Y;
                int push = x + 9 + r.Pushed;
                int textX = push + 13;
                var art = RowPicture(r, i, push - x, textX - x);
                for (int yy = 0; yy < art.H; yy++)
                    for (int xx = 0; xx < art.W; xx++)
                    {
                        var q = art.Px[yy * art.W + xx];
                        int px = x + xx, py = baseline - r.Line.Above + yy;
                        // Pixels are kept only inside the border rows, and a partly shown row
                        // fades in through the Bayer dither pattern.
                        if (q.a > 0 && py > top && py < top + Height - 1 && shown * 16f > HudArt.Bayer(px, py) + .5f) p.Set(px, py, q);
                    }
                // A three-column gilt pointer, heights 5, 3 and 1, marks the hovered row until a
                // choice is made.
                if (r.Lit && _chosen < 0)
                    for (int m = 0; m < 3; m++)
                        p.VLine(x + 3 + r.Pushed + m, baseline + r.Line.Baseline - 6 + m, 5 - 2 * m, m == 0 ? PopupArt.GiltDark : PopupArt.GiltLight);
            }
            return p;
        }

        /// <summary>
        /// Each row keeps its own picture, keyed by highlight, push, scratch and language version.
        /// The large time argument draws the text fully inked at once; colour goes rubric for the
        /// highlighted row, Spent for a used row, else InkDark.
        /// </summary>
        PixelPaint RowPicture(Row r, int i, int sx, int tx)
        {
            ulong k = 14695981039346656037UL;
            InkLine.Fold(ref k, r.Lit ? 1 : 0, r.Pushed);
            InkLine.Fold(ref k, r.Scratch, Core.Loc.Version);
            if (r.Picture != null && k == r.Key && !r.Line.Moving) return r.Picture;
            r.Key = k;

            int above = r.Line.Above;
            var p = PixelPaint.Fresh(ref r.Picture, Width, above + r.Line.Height + 4);
            Number(p, i, sx, above + r.Line.Baseline, r.Lit);
            r.Line.Draw(p, tx, above, 999f, _time, r.Lit ? PopupArt.RubricDark : r.Used ? Spent : PixelUI.InkDark);
            if (_chosen == i) QuestTab.Scratch(p, tx - 1, above + r.Line.Height + 1, r.Line.Width + 2, r.Struck, i + 5);
            return p;
        }

        /// <summary>
        /// Draws the one-based label "1.", "2." and so on, with the top of its capitals at baseline
        /// - font.Caps.
        /// </summary>
        internal static void Number(PixelPaint p, int i, int x, int baseline, bool lit)
        {
            var font = PixelArt.Speech;
            PixelText.Draw(p, (i + 1) + ".", font, x, baseline - font.Caps, lit ? PopupArt.RubricLight : PopupArt.Rubric, 0, PixelText.Align.Left);
        }
    }
}
