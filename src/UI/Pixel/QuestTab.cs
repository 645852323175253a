using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    //The journal, as a strip on the HUD's right edge: the strip says which quest's carried and
    //what's left of it, and the pull-out shows the rest.
    public sealed class QuestTab
    {
        public const int W = 230;
        public const int H = 240;
        private const int SlipH = 15;
        private const int MaxLine = 150;

        private HudArt.Spring _open;
        private HudArt.Spring _shown;

        private PixelPaint _oldSlip;             //the line it's writing over
        private float _strike = -1f, _write = 99f;   //the old line struck through; the new one writing on
        private float _swap = -1f;               //the old slip giving way to a newly tracked quest's
        private string _key;                     //what's showing -- the words, the count, the language
        private string _line, _oldLine, _title;
        private int _colour, _progress, _needed;
        private PixelPaint _kept;

        public RectInt Panel { get; private set; }   //rect of last paint
        public bool Showing => _shown.Value > 0.01f;
        public bool Opened => _open.Value > 0.5f;
        //Which quest a point is over, when the strip's open -- the sheet's rows.
        public int QuestAt(Vector2Int at)
        {
            if (!Opened) return -1;
            foreach (var (r, q) in _rows) if (r.Contains(at)) return q;
            return -1;
        }
        public RectInt RowOf(int quest)
        {
            foreach (var (r, q) in _rows) if (q == quest) return r;
            return default;
        }
        private readonly List<(RectInt rect, int quest)> _rows = new List<(RectInt, int)>();
        private Reading _r;                      //this frame's reading -- the pull-out reads it when drawn

        //The journal as the game holds it, read fresh each frame.  Everything about the state
        //of play flows through here; nothing about presentation does.
        public sealed class Entry
        {
            public string Title;
            public int Colour;                          //0 red 1 blue 2 green 3 amber 4 violet 5 grey
            public readonly List<Objective> Objectives = new List<Objective>();
        }
        public struct Objective
        {
            public string Text;
            public int Progress, Needed;
            public bool Done, Optional;
        }
        public struct Reading
        {
            public IReadOnlyList<Entry> Quests;
            public int Tracked;                         //index, -1 none
            public string Line;                         //the tracked quest's current objective, already spoken for
            public int Progress, Needed;                //that quest's counted objective, for the corner tick
        }

        public void Step(float dt, in Reading r, bool hovered)
        {
            _r = r;
            // A Tracked index outside the list, or no list at all, counts as no quest, and a null
            // title lets the strip slide away.
            var q0 = r.Tracked >= 0 && r.Quests != null && r.Tracked < r.Quests.Count ? r.Quests[r.Tracked] : null;
            var title = q0?.Title;
            var line = r.Line ?? "";
            if (title != _title)                               //a new quest takes the strip
            {
                // The old slip is captured before _title and _line are overwritten below.
                // Otherwise Slip() would paint the new quest's words onto the outgoing slip.
                if (_title != null && title != null) { _oldSlip = _slip ?? Slip(); _swap = 0f; }
                // Taking up a quest within the first 3 s of the level makes no sound.
                if (title != null && Time.timeSinceLevelLoad > 3f)
                    Audio.GameSounds.UI("UI/Paper/Slide", 0.7f, 1f);   //taken up, not arriving at load
                _title = title; _colour = q0?.Colour ?? 0;
                _line = line; _oldLine = null; _strike = -1f; _write = 0f; _slip = null;
            }
            else if (line != _line)                            //the same quest, a new instruction
            {
                _oldLine = _line; _line = line;
                // _write reaches 0 at 0.55 s, and the new line is only drawn once _strike lapses
                // at 0.6 s. By then _write is about 0.05, so the line appears a tenth written.
                _strike = 0f; _write = -0.55f;                 //line through the old, the new one after it
                _slip = null;
                Audio.GameSounds.UI("UI/Paper/Write", 0.6f, 1f);
            }
            //The slip's repainted when its words, its count or the language change.
            var key = line + "|" + r.Progress + "/" + r.Needed + "|" + Core.Loc.Version;
            if (key != _key) _slip = null;
            _key = key;
            _progress = r.Progress; _needed = r.Needed;
            // While any of these animate, the slip is rebuilt every frame. The strike ends at 0.6
            // s, and the old line is dropped with it.
            if (_strike >= 0f) { _strike += dt; _slip = null; if (_strike > 0.6f) { _strike = -1f; _oldLine = null; } }
            if (_write < 1f) { _write += dt; _slip = null; }
            if (_swap >= 0f) { _swap += dt; if (_swap > SwapTime) { _swap = -1f; _oldSlip = null; } }
            _shown.Step(title != null ? 1f : 0f, dt, 2f, 0.85f);
            // The show spring is damped below 1 and can overshoot; clamping keeps it usable as a
            // 0..1 offset.
            _shown.Value = Mathf.Clamp01(_shown.Value);
            bool open = hovered && title != null;
            // Opening is slower and a little bouncy. Closing is faster and uses the other damping
            // value.
            _open.Step(open ? 1f : 0f, dt, open ? 2f : 2.4f, open ? 0.82f : 1f);
        }

        public PixelPaint Paint()
        {
            var p = PixelPaint.Fresh(ref _kept, W, H);
            _rows.Clear();
            // Returning here leaves _rows empty, so QuestAt finds nothing.
            if (_title == null && _shown.Value < 0.01f) return p;
            if (_slip == null) _slip = Slip();
            float e = PopupArt.Ease(Mathf.Clamp01(_open.Value));
            var tray = _slip;
            float off = 1f - _shown.Value;
            if (_swap >= 0f)               //a new quest taken up: the old slip slides off, the new one comes back in
            {
                // Of the 0.75 s swap, the first 0.3 s slides the old slip out and the last 0.45 s
                // brings the new one back. At _swap = 0.3 the strip is fully off.
                if (_swap < SwapOut)
                    { tray = _oldSlip ?? _slip; off = Mathf.Max(off, PopupArt.Ease(_swap / SwapOut)); }
                else
                    off = Mathf.Max(off, 1f - PopupArt.Ease((_swap - SwapOut) / (SwapTime - SwapOut)));
            }
            List<(RectInt rect, int quest)> rows = null;
            var sheet = e > 0.01f ? Sheet(out rows) : null;
            // The sheet is made 3 px larger than its drawn area, so those 3 px come off here.
            int sw = sheet != null ? sheet.W - 3 : tray.W;
            int sh = sheet != null ? sheet.H - 3 : SlipH;
            int w = Mathf.RoundToInt(Mathf.Lerp(tray.W, sw, e));
            int h = Mathf.RoundToInt(Mathf.Lerp(SlipH, sh, e));
            //The margin tucks it a little in from the right; sliding out, it goes off past the edge.
            int x = W - 3 - w + Mathf.RoundToInt(off * (w + 14));
            int y = H - 3 - h;
            Panel = new RectInt(x, y, w, h);
            // The ragged edge belongs to the collapsed slip and is only shown until the sheet is
            // half open.
            Paper(p, x, y, w, h, tornLeft: e < 0.5f);
            var inside = new RectInt(x + 1, y + 1, w - 2, h - 2);
            // The slip's contents dissolve away over the first 35% of opening.
            float trayStay = 1f - Mathf.Clamp01(e / 0.35f);
            if (trayStay > 0.01f) Lay(p, tray, x, y + h - SlipH, inside, trayStay, 0f, 0);
            if (sheet != null)
            {
                int sx = x + w - sw, sy = y;
                // The sheet's contents wait until e passes 0.3. With stagger 0.45, rows further
                // down arrive later.
                Lay(p, sheet, sx, sy, inside, Mathf.Clamp01((e - SwapOut) / (1f - SwapOut)), 0.45f, sh);
                foreach (var (rc, q) in rows)
                    _rows.Add((new RectInt(rc.x + sx, rc.y + sy, rc.width, rc.height), q));
            }
            return p;
        }

        //Lays art over the paper, clipped to inside, dissolving in by amount -- row by row when
        //a stagger is given.
        static void Lay(PixelPaint p, PixelPaint art, int x, int y, RectInt inside, float amount, float stagger, int height)
        {
            for (int yy = 0; yy < art.H; yy++)
            {
                int py = y + yy;
                if (py < inside.y || py >= inside.yMax) continue;
                // A row's own amount is (amount - stagger * yy / height) / (1 - stagger). For
                // example, amount 0.6 halfway down with stagger 0.45 gives (0.6 - 0.225) / 0.55 ≈
                // 0.68. Every row reaches 1 when amount is 1.
                float a = height > 0 ? Mathf.Clamp01((amount - stagger * yy / height) / (1f - stagger)) : amount;
                for (int xx = 0; xx < art.W; xx++)
                {
                    int px = x + xx;
                    var c = art.Px[yy * art.W + xx];
                    if (c.a == 0 || px < inside.x || px >= inside.xMax) continue;
                    // Ordered dither: a pixel appears once a * 16 passes its Bayer threshold, so
                    // the art fills in by a fixed pattern rather than fading.
                    if (a * 16f > HudArt.Bayer(px, py) + 0.5f) p.Set(px, py, c);
                }
            }
        }

        //A paper slip with a cast shadow, its left edge torn ragged when asked.
        static void Paper(PixelPaint p, int x, int y, int w, int h, bool tornLeft)
        {
            HudArt.Cast(p, x + 1, y + 2, w, h);
            for (int j = 0; j < w; j++)
                for (int i = 0; i < h; i++)
                {
                    // The hash is keyed on i / 2, so tears come in two-pixel runs. Column 1 uses
                    // the same hash, which puts the black edge just inside each gap.
                    if (tornLeft && j == 0 && PixelPaint.Hash(j, i / 2, 23) < 0.5f) continue;
                    Color32 c;
                    if (i == 0 || i == h - 1 || j == w - 1 || j == 0 || (tornLeft && j == 1 && PixelPaint.Hash(0, i / 2, 23) < 0.5f))
                        c = PixelUI.Black;
                    else if (i == 1) c = PixelUI.PaperLight;
                    else if (i == h - 2) c = PixelUI.PaperShade;
                    else c = PixelUI.Paper;
                    p.Set(x + j, y + i, c);
                }
            //The right corners are bevelled -- the strip reads as a slip, not a card.
            p.Set(x + w - 1, y, PixelUI.Clear);
            p.Set(x + w - 1, y + h - 1, PixelUI.Clear);
        }

        //The palette's colours by what a quest's ribbon is described as.
        public static readonly Color32[] Light = { new Color32(0xB8, 0x6A, 0x5A, 0xFF), new Color32(0x86, 0x9C, 0xB0, 0xFF), new Color32(0x9A, 0xAC, 0x84, 0xFF), new Color32(0xD0, 0xAC, 0x6A, 0xFF), new Color32(0xA8, 0x84, 0x9C, 0xFF), new Color32(0xA4, 0xA0, 0x98, 0xFF) };
        public static readonly Color32[] Mid   = { new Color32(0x94, 0x46, 0x3A, 0xFF), new Color32(0x5A, 0x70, 0x88, 0xFF), new Color32(0x6C, 0x80, 0x5C, 0xFF), new Color32(0xA6, 0x82, 0x44, 0xFF), new Color32(0x7C, 0x58, 0x70, 0xFF), new Color32(0x7C, 0x78, 0x72, 0xFF) };
        public static readonly Color32[] Dark  = { new Color32(0x62, 0x2C, 0x26, 0xFF), new Color32(0x3A, 0x4A, 0x5E, 0xFF), new Color32(0x46, 0x56, 0x3C, 0xFF), new Color32(0x6E, 0x54, 0x2A, 0xFF), new Color32(0x52, 0x38, 0x4A, 0xFF), new Color32(0x4A, 0x47, 0x43, 0xFF) };

        //A blob of sealing wax: a ragged disc pushed out toward a seeded heading, a shadow past its
        //right and low edges, light up-left, a seam ring and a hole in the middle.

        public static void Wax(PixelPaint p, int cx, int cy, float r, int colour, int seed)
        {
            var lit = Light[colour]; var body = Mid[colour]; var shade = Dark[colour];
            // The heading depends only on the seed, so the same seed always gives the same blob.
            float heading = PixelPaint.Hash(seed, 1, 31) * Mathf.PI * 2f;
            int R = Mathf.CeilToInt(r) + 2;
            for (int yy = -R; yy <= R; yy++)
                for (int xx = -R; xx <= R; xx++)
                {
                    float px = xx + 0.5f, py = yy + 0.5f;
                    float d = Mathf.Sqrt(px * px + py * py);
                    float ang = Mathf.Atan2(py, px);
                    // The edge is ragged by angular sector (about 2.2 per radian) by up to ±0.45.
                    // It swells by up to 1.3 toward the heading and is pulled in 0.4 overall.
                    float rr = r + (PixelPaint.Hash(Mathf.FloorToInt((ang + Mathf.PI) * 2.2f), seed, 37) - 0.5f) * 0.9f
                        + Mathf.Max(0f, Mathf.Cos(ang - heading)) * 1.3f - 0.4f;
                    if (d > rr + 0.5f)
                    {
                        // The shadow ring is drawn only on the side where px + py > 0.
                        if (d < rr + 1.5f && px + py > 0f) p.Blend(cx + xx, cy + yy, HudArt.Shade);
                        continue;
                    }
                    // (-0.6, -0.8) is a unit vector, so along is the pixel's projection onto that
                    // direction, scaled by the radius.
                    float along = (-px * 0.6f - py * 0.8f) / Mathf.Max(1f, r);          //1 up-left
                    var c = d > rr - 0.6f ? shade : along > 0.45f && d > r * 0.35f ? lit : body;
                    // The seam ring at 0.55 r is drawn inverted: shaded where the body is lit, lit
                    // elsewhere.
                    if (Mathf.Abs(d - r * 0.55f) < 0.5f) c = along > 0f ? shade : lit;  //a seam
                    else if (d < 0.8f) c = shade;                                       //the wick's hole
                    p.Set(cx + xx, cy + yy, c);
                }
        }

        /// <summary>
        /// The swap lasts 0.75 s in all, 0.3 s out and 0.45 s in. Paint also reuses SwapOut as the
        /// sheet's start threshold.
        /// </summary>
        const float SwapTime = 0.75f, SwapOut = 0.3f;
        public const int Grey = 5;

        //Running text, localised and shortened with an ellipsis to fit the width.
        static string Fit(string text, int width)
        {
            // The text is localised before it is measured, so the fit is made against the
            // translated words.
            text = Core.Loc.T(text ?? "");
            if (PixelText.Width(text, PixelArt.Body) <= width) return text;
            while (text.Length > 1 && PixelText.Width(text + "...", PixelArt.Body) > width) text = text.Substring(0, text.Length - 1);
            return text.TrimEnd() + "...";
        }

        //Just the line and its count, a wax blob at its left -- what the collapsed strip shows.
        PixelPaint _slip;

        PixelPaint Slip()
        {
            // A count is shown only when more than one is needed, and progress is capped, so 7 of
            // 5 reads 5/5.
            string count = _needed > 1 ? "  " + Mathf.Min(_progress, _needed) + "/" + _needed : "";
            // The count's width is taken from the line's budget so the count itself is never cut.
            string line = Fit(_line, MaxLine - PixelText.Width(count, PixelArt.Body)) + count;
            string old = _oldLine != null ? Fit(_oldLine, MaxLine) : null;
            // While the strike runs, the slip is wide enough for whichever line is longer.
            int iw = Mathf.Max(PixelText.Width(line, PixelArt.Body), (old != null && _strike >= 0f) ? PixelText.Width(old, PixelArt.Body) : 0);
            const int star = 7;
            var p = new PixelPaint(iw + 16 + star + 1, SlipH);
            // The wax seed depends only on the colour, so slips of one colour share a blob shape.
            Wax(p, 6 + star / 2, SlipH / 2, 3.4f, _colour, _colour * 7 + 3);
            const int tx = 9 + star + 1;
            if (old != null && _strike >= 0f)
            {
                //The old line in pen, then struck through.  The scratch is the last ink to go on --
                //everything before it's written and finished.
                var prev = new PixelPaint(iw + 2, SlipH);
                PixelText.Draw(prev, old, PixelArt.Body, 0, 0, PixelUI.InkFaint, 0, PixelText.Align.Left);
                // Old pixels stay until the strike is at 0.35 s, then vanish in a fixed hashed
                // order, all gone at 0.6 s when the old line is dropped.
                float eaten = 1f - Mathf.Clamp01((_strike - 0.35f) / 0.25f);     //the strike finishing, the old words thinning with it
                for (int yy = 0; yy < prev.H; yy++)
                    for (int xx = 0; xx < prev.W; xx++)
                        if (prev.Px[yy * prev.W + xx].a > 0 && PixelPaint.Hash(xx, yy, 5) < eaten)
                            p.Set(tx + xx, 4 + yy, prev.Px[yy * prev.W + xx]);
                Scratch(p, tx - 1, 7, PixelText.Width(old, PixelArt.Body) + 2, Mathf.Clamp01(_strike / 0.35f), old.Length);
            }
            else
            {
                //The new one, written on from the left as _write runs.
                var cur = new PixelPaint(iw + 2, SlipH);
                PixelText.Draw(cur, line, PixelArt.Body, 0, 0, PixelUI.InkDark, 0, PixelText.Align.Left);
                // Half a second writes the whole line. While _write is negative, nothing is drawn.
                float drawn = Mathf.Clamp01(_write / 0.5f) * cur.W;               //how far the pen's got
                for (int yy = 0; yy < cur.H; yy++)
                    for (int xx = 0; xx < Mathf.Min(cur.W, drawn); xx++)
                        if (cur.Px[yy * cur.W + xx].a > 0)
                            p.Set(tx + xx, 4 + yy, cur.Px[yy * cur.W + xx]);
            }
            return p;
        }

        PixelPaint Sheet(out List<(RectInt rect, int quest)> rows)
        {
            rows = new List<(RectInt, int)>();
            var quests = _r.Quests;
            int n = quests?.Count ?? 0;
            int w = PixelText.Width("Quests", PixelArt.Caps) + 20;
            int h = 8 + PixelArt.Caps.Line + 6;     //header: rule + gap
            for (int i = 0; i < n; i++)
            {
                w = Mathf.Max(w, PixelText.Width(quests[i].Title, PixelArt.Caps) + 32);
                h += PixelArt.Caps.Line + 2;
                // Only the tracked quest's objectives are listed, so only theirs add height.
                if (i != _r.Tracked) continue;
                foreach (var o in quests[i].Objectives)
                {
                    string said = Said(o);
                    w = Mathf.Max(w, Mathf.Min(160, PixelText.Width(said, PixelArt.Body)) + 36);
                    h += PixelText.Measure(said, PixelArt.Body, 160).y + 3;
                }
                h += 3;
            }
            // Width stays within 130..226 (W - 4) and height within H - 4. Beyond that, rows are
            // cut off below.
            w = Mathf.Clamp(w, 130, W - 4);
            h = Mathf.Min(h + 6, H - 4);
            var p = new PixelPaint(w + 3, h + 3);
            PixelText.Draw(p, "Quests", PixelArt.Caps, 0, 6, PixelUI.InkDark, w, PixelText.Align.Middle);
            int y = 6 + PixelArt.Caps.Line + 1;
            PixelDraw.Rule(p, 8, y - 2, w - 16);
            y += 6;
            // Drawing stops once the sheet is full. Quests past that point get no row and can't be
            // clicked.
            for (int i = 0; i < n && y < h - 8; i++)
            {
                var q = quests[i];
                bool mine = i == _r.Tracked;
                int row = PixelArt.Caps.Line + 2;
                rows.Add((new RectInt(4, y - 2, w - 8, row), i));     //click to carry it
                if (mine)
                    for (int k = 0; k < 3; k++) p.VLine(4 + k, y + 3 + k, 5 - 2 * k, k == 0 ? PopupArt.GiltDark : PopupArt.Gilt);
                // The seed mixes in the index so each row's blob differs even when colours match.
                Wax(p, 15, y + 6, 4.3f, q.Colour, i * 11 + q.Colour);
                PixelText.Draw(p, q.Title, PixelArt.Caps, 24, y, mine ? Dark[q.Colour] : PixelUI.Ink, 0, PixelText.Align.Left);
                if (mine) p.HLine(24, y + PixelArt.Caps.Line - 2, PixelText.Width(q.Title, PixelArt.Caps), Mid[q.Colour]);
                y += row;
                if (mine)
                {
                    foreach (var o in q.Objectives)
                    {
                        string said = Said(o);
                        int lines = PixelText.Measure(said, PixelArt.Body, 160).y;
                        Box(p, 22, y + 1, o.Done);
                        PixelText.Draw(p, said, PixelArt.Body, 31, y, o.Done ? PixelUI.InkFaint : o.Optional ? PixelUI.Ink : PixelUI.InkDark,
                            160, PixelText.Align.Left);
                        if (o.Done) Scratch(p, 30, y + 3, Mathf.Min(PixelText.Width(said, PixelArt.Body), 160) + 2, 1f, said.Length);
                        y += lines + 3;
                    }
                    y += 3;
                }
            }
            return p;
        }


        //A quill stroke's ink, drawn's fraction of the way along -- the thin rubric line of a strikethrough.
        public static void Scratch(PixelPaint p, int x, int y, int length, float drawn, int seed)
        {
            if (drawn <= 0f || length <= 0) return;
            // f is measured against the full length, so a partly drawn stroke is the same curve
            // cut short rather than a reshaped one.
            int n = Mathf.RoundToInt(length * Mathf.Clamp01(drawn));
            float rise = (PixelPaint.Hash(seed, 3, 5) - 0.6f) * 2.4f;
            for (int i = 0; i < n; i++)
            {
                float f = (float)i / length;
                float wobble = Mathf.Sin(f * 9f + seed) * 0.55f + Mathf.Sin(f * 23f + seed * 3) * 0.3f;
                int row = y + Mathf.RoundToInt(rise * f + wobble);
                // The hump peaks at about f = 0.43 and is zero past f ≈ 0.87, so the stroke thins
                // at both ends.
                float hump = Mathf.Sin(Mathf.PI * Mathf.Clamp01(f * 1.15f));    //the quill's bounce in and out
                p.Set(x + i, row, hump > 0.3f ? PopupArt.Rubric : PopupArt.RubricLight);
                if (hump > 0.6f && f < 0.85f && PixelPaint.Hash(i / 2, seed, 13) > 0.45f)
                    p.Set(x + i, row + 1, PopupArt.RubricDark);             //where the nib's dwelt, the ink's a touch wider
            }
            p.Set(x - 1, y, PopupArt.RubricDark);                               //the serif where it starts
            p.Set(x, y + 1, PopupArt.RubricDark);
        }

        static string Said(Objective o)
        {
            string s = o.Optional ? "(" + o.Text + ")" : o.Text;
            return o.Needed > 1 ? s + "  " + Mathf.Min(o.Progress, o.Needed) + "/" + o.Needed : s;
        }

        static void Box(PixelPaint p, int x, int y, bool ticked)
        {
            p.Frame(x, y, 6, 6, PixelUI.Ink);
            p.Fill(x + 1, y + 1, 4, 4, PixelUI.PaperShade);     //a grey box on the paper
            if (!ticked) return;
            p.Set(x + 1, y + 3, PopupArt.Rubric); p.Set(x + 2, y + 4, PopupArt.Rubric); p.Set(x + 3, y + 3, PopupArt.Rubric);
            // The tick's tail ends at x + 6, one pixel past the 6 px frame's corner.
            p.Set(x + 4, y + 2, PopupArt.Rubric); p.Set(x + 5, y + 1, PopupArt.Rubric); p.Set(x + 6, y, PopupArt.Rubric);
        }
    }
}
