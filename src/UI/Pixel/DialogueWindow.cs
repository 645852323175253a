using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>The lead's voice: your little head, the line writing in, and the answers they gave you.
    /// The caller (DialogueManager) owns the conversation; this owns how it looks. Fixed frame, no
    /// callouts. Pictures are built as PixelPaint, so every glyph in here renders at whatever size
    /// the player picked, exactly like the other tabs.</summary>
    public sealed class DialogueWindow
    {
        // Frame.
        public const int Pad = 13;
        public const int RowGap = 4;
        public const int MostLines = 6;
        public const int Face = 58;
        public const int FaceRoom = 52;
        public const int Tallest = 260;

        /// <summary>Every line written.</summary>
        public bool Written => _line == null || _line.Done(_written);
        private float _chosenAt = -1f;
        /// <summary>
        /// Gated the same way Step advances _written: nothing writes until the window is over 0.75
        /// open and, during a speaker change, the fold is past 0.45.
        /// </summary>
        public bool Writing => _line != null && _line.Inking(_written) && !_closing && _open.Value > 0.75f
                               && (!_turning || _flip.Value > 0.45f);
        /// <summary>Answers are up and nothing is chosen yet - the caller's cue to ring for input.</summary>
        public bool Offering => _rows.Count > 0 && _chosen < 0 && !More;
        /// <summary>Another page of the same speaker's thought follows this one.</summary>
        private int _page;
        /// <summary>
        /// False when no pages are set, so a turn with null or empty pages never reports another
        /// page.
        /// </summary>
        public bool More => _pages != null && _page < _pages.Count - 1;
        /// <summary>How many answers are on offer.</summary>
        public int Count => _rows.Count;
        /// <summary>Which answer the player's pushed up under.</summary>
        public int Hover => _hover;
        /// <summary>Fully faded out - the parent stops drawing, the next <c>Say</c> brings one back.</summary>
        public bool Gone => _closing && _open.Value < 0.02f;
        /// <summary>0-1, how much of the window is still showing while it closes.</summary>
        public float Shown => _closing ? Mathf.Clamp01(_open.Value * 2f - 0.3f) : 1f;

        /// <summary>A speaker's turn - opens the window the first time, writes their line forward.</summary>
        public void Say(string name, InkLine line, Texture2D face = null)
        {
            // A single line is a one-page turn, so both overloads share the speaker-change and
            // reset logic.
            Say(name, new[] { line }, face);
        }

        /// <summary>A speaker's TURN, several thoughts long. The same voice every page; only a new
        /// speaker turns the paper over.</summary>
        public void Say(string name, IReadOnlyList<InkLine> pages, Texture2D face = null)
        {
            _closing = false;
            _face = face;
            // A new speaker only folds the ribbon over when there was a previous name and the
            // window is mostly open. Otherwise, including the first line, the name is set at once.
            if (name != _name && _name != null && _open.Value > 0.3f)
            {
                // One beat between voices: fold the old name's paper away first.
                _nextName = name;
                _turning = true;
                // Restarts the fold from zero even if a previous one was still under way.
                _flip = new HudArt.Spring(0f);
            }
            else
            {
                _name = name;
                _turning = false;
            }
            _pages = pages;
            _page = 0;
            _line = pages != null && pages.Count > 0 ? pages[0] : null;
            _written = 0f;
            // A new turn drops any answers still up. Bumping _said changes the picture key so the
            // cached texture is redrawn.
            _rows.Clear();
            _chosen = -1;
            _said++;
        }

        /// <summary>Write the next thought - the same turn, paper stays put.</summary>
        public bool NextPage()
        {
            if (!More) return false;
            // Pre-increment: the page after the current one is shown. More has already ruled out
            // running past the end.
            _line = _pages[++_page];
            _written = 0f;
            _said++;
            return true;
        }

        // The answers the player can give, writing themselves under the line in order. <paramref name="used"/>
        // parallel to them - a dimmed answer is still pickable.
        public void Offer(IReadOnlyList<InkLine> answers, IReadOnlyList<bool> used = null)
        {
            _rows.Clear();
            _chosen = -1;
            _hover = 0;
            _said++;
            for (int i = 0; i < answers.Count; i++)
                _rows.Add(new Row { Line = answers[i], Used = used != null && i < used.Count && used[i] });
        }

        // Which answer the hand's pointing at. Wraps, so anything you push to the far end goes around.
        public void Point(int index) => _hover = _rows.Count > 0 ? ((index % _rows.Count) + _rows.Count) % _rows.Count : 0;

        /// <summary>Pick the pointed answer - it marks itself off and the rest dim out, the way a pen
        /// works through a checklist.</summary>
        public void Choose(int index)
        {
            // Only the first valid pick counts until the rows are cleared; out-of-range indexes
            // are ignored.
            if (_chosen >= 0 || index < 0 || index >= _rows.Count) return;
            _chosen = index;
            _chosenAt = _time;
        }

        public void Finish()
        {
            // Max so a line already past its length is never wound back.
            if (_line != null) _written = Mathf.Max(_written, _line.Length);
        }

        public void Close()
        {
            _closing = true;
        }

        public void Fit(int screenWidth, int screenHeight = 0)
        {
            // Width is kept between 300 and 470. A 1920-wide screen gives 470; an 400-wide one
            // gives 280, raised to 300.
            _width = Mathf.Clamp(screenWidth - 120, 300, 470);
            // A height of 0 leaves the previous limit, and the limit never drops below Tallest.
            if (screenHeight > 0) _tallest = Mathf.Max(Tallest, screenHeight - 40);
        }

        public int Width => _width;
        /// <summary>How far the text's pushed over - room on the left for the face.</summary>
        public int Indent => _face != null ? FaceRoom : 0;
        /// <summary>How wide a line may wrap, with or without a face beside it.</summary>
        public int LineWrap(bool face) { return _width - 36 - (face ? FaceRoom : 0); }
        /// <summary>How wide an answer may wrap.</summary>
        public int AnswerWrap => _width - 60 - Indent;
        private int TextX => 17 + Indent;
        private int TextW => _width - TextX - Pad - 4;

        /// <summary>The height the window would like to be for what it's showing now.</summary>
        public int Wants
        {
            get
            {
                int h = _line != null ? _line.Height : 10;
                if (_rows.Count > 0)
                {
                    h += 12;
                    foreach (Row r in _rows) h += r.Line.Height + 4;
                }
                int face = _face != null ? 56 + (_name != null ? 3 : 0) : 0;
                return Mathf.Max(h + 26 + (_name != null ? 3 : 0), face);
            }
        }

        public void Step(float dt)
        {
            _time += dt;
            if (_open.Value > 0.75f && (!_turning || _flip.Value > 0.45f)) _written += dt;
            _open.Step(_closing ? 0f : 1f, dt, _closing ? 2.6f : 2.2f, _closing ? 1f : 0.78f);
            // A height under one pixel means the spring hasn't started yet. Starting it at Wants
            // opens the box at its size instead of growing it from nothing.
            if (_height.Value < 1f) _height = new HudArt.Spring(Wants);
            _height.Step(Wants, dt, 2.6f, 0.8f);
            if (_turning)
            {
                _flip.Step(1f, dt, 2.4f, 1f);
                // The new name goes on once the fold has hidden the old one.
                if (_flip.Value > 0.5f && _name != _nextName)
                {
                    _name = _nextName;
                    _said++;
                }
                if (_flip.Value > 0.97f) _turning = false;
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                // Answers only rise once the last page is fully written. Later rows use softer
                // springs, so they arrive in order: row 0 at 3, row 4 at 2.
                r.In.Step(_time > 0f && Written && !More ? 1f : 0f, dt, 3f - i * 0.25f, 0.7f);
                // The chosen answer keeps its push after the choice, even if hover moves.
                r.Push.Step(i == (_chosen >= 0 ? _chosen : _hover) ? 1f : 0f, dt, 5f, 0.55f);
            }
            // The picked answer stays up 0.6 s, long enough for its strike to run, then the rows
            // go and the picture key changes.
            if (_chosen >= 0 && _time - _chosenAt > 0.6f)
            {
                _rows.Clear();
                _chosen = -1;
                _said++;
            }
        }

        // The speaker we're currently showing.
        private string _name;
        // The name the current turn is carrying - it becomes _name the moment the paper turns.
        private string _nextName;
        private Texture2D _face;

        // The line writing itself in right now, and `_written`, how much of it the player has been
        // able to READ. _written doesn't move until the window has been OPEN a beat.
        private InkLine _line;
        private IReadOnlyList<InkLine> _pages;
        private float _written;

        // The player's own lines, written under the first. Hidden until the voice has finished, then
        // they come up in order. `_chosen` is the one they picked; it stays drawn while the rest fade
        // off, so the player can see what just happened before the box moves on.
        private readonly List<Row> _rows = new List<Row>();
        private int _chosen = -1;
        private int _hover;

        private float _time;
        private HudArt.Spring _open;
        private HudArt.Spring _height;
        private int _width = 400;
        private bool _closing;
        // A new speaker sliding in: Say() notices the name changed mid-conversation and flags this,
        // swapping to the new name once the fold hides it - the same page, turned over.
        private bool _turning;
        private HudArt.Spring _flip;
        private PixelPaint _kept;
        private ulong _key;
        private int _said;
        // Where each answer is, kept between frames for RowAt.
        private readonly List<RectInt> _rowRects = new List<RectInt>();
        private int _tallest = Tallest;
        public RectInt Box { get; private set; }

        /// <summary>Which answer a screen point is ON, or -1.</summary>
        public int RowAt(Vector2Int at)
        {
            for (int i = 0; i < _rowRects.Count; i++) if (_rowRects[i].Contains(at)) return i;
            return -1;
        }

        /// <summary>The tallest the window may grow.</summary>
        public int Highest => _tallest - 24;

        /// <summary>Redraws into the owner's texture - in place, unless the window's size changed.</summary>
        public PixelPaint Paint() { return Paint(out _); }
        public PixelPaint Paint(out bool changed)
        {
            int w = _width;
            int target = Mathf.Clamp(Mathf.RoundToInt(_height.Value), 26, Highest);
            // Growing upward: slide the bottom edge down by however much we've grown so far, so the box
            // reads as rising out of the corner rather than stretching downward from the speaker.
            float k = PopupArt.Ease(Mathf.Clamp01(_open.Value));
            int x = 2;
            // At k = 1 the box sits 4 px above the texture's bottom. At k = 0 it is pushed down by
            // target + 20. With _tallest 260 and target 100 that is y = 156 open, 276 closed,
            // which is below the texture.
            int y = _tallest - target - 4 + Mathf.RoundToInt((1f - k) * (target + 20));
            Box = new RectInt(x, y, w, target);
            int textPad = y + Pad + (_name != null ? 3 : 0);
            // Text waits until the eased open passes 0.6, so it doesn't draw into a box still
            // rising.
            bool drawn = _line != null && k > 0.6f;
            bool moving = drawn && _line.Moving;
            int above = 0, finishedAt = 0, ribbon = 0;
            if (drawn) _line.Reached(_written, out above, out finishedAt);
            // 1 and 2 alternate at 1.6 cycles a second, about 0.31 s each, making the point bob
            // one pixel.
            int caret = Written && _rows.Count == 0 && !_closing && _line != null
                        ? Mathf.Repeat(_time * 1.6f, 1f) < 0.5f ? 1 : 2 : 0;
            if (_name != null)
            {
                float turn = Turn;
                // Width in the upper bits and "name text shown" in bit 0. The 0.85 threshold must
                // match Ribbon, or the key would miss the text appearing.
                ribbon = Mathf.Max(8, Mathf.RoundToInt((PixelText.Width(_name, PixelArt.Caps) + 20) * turn)) << 1
                         | (turn > 0.85f ? 1 : 0);
            }
            // Same bytes, same picture: everything the picture is made of goes into the key.
            ulong key = 14695981039346656037ul;
            InkLine.Fold(ref key, w, target);
            InkLine.Fold(ref key, y, _said);
            InkLine.Fold(ref key, drawn ? 1 : 0, above);
            InkLine.Fold(ref key, finishedAt, caret);
            InkLine.Fold(ref key, ribbon, _chosen);
            // Loc.Version is folded in so a language switch redraws the same state.
            InkLine.Fold(ref key, _hover, Core.Loc.Version);
            InkLine.Fold(ref key, _face != null ? _face.GetHashCode() : 0, 0);
            // Lay has to run before the cache check: it folds every row's look into the key and
            // can set moving.
            Lay(x, textPad, y + target, ref key, ref moving);
            // The cached picture is reused only when nothing in it changed and no line is
            // animating on its own.
            if (_kept != null && key == _key && !moving)
            {
                changed = false;
                return _kept;
            }
            _key = key;
            changed = true;
            // The texture is the full window height, not the box height, so the box can slide
            // within it as it opens.
            PixelPaint p = PixelPaint.Fresh(ref _kept, w + 8, _tallest);
            HudArt.Cast(p, x + 2, y + 3, w, target);
            PixelDraw.Note(p, x, y, w, target, false, false);
            if (drawn) _line.Draw(p, x + TextX, textPad, _written, _time, _name == null ? PixelUI.Ink : PixelUI.InkDark);
            if (caret > 0)
            {
                // The point at the end of the writing, bobbing while it waits.
                int cx = x + _width - Pad - 6;
                int cy = y + target - Pad - 2 + (caret == 2 ? 1 : 0);
                for (int dy = 0; dy < 3; dy++)
                    p.HLine(cx + dy, cy + dy, 5 - 2 * dy, dy == 0 ? PopupArt.RubricLight : PopupArt.Rubric);
            }
            Answers(p, x, textPad, y + target);
            // Drawn after the text and answers, at y - 12, so the badge overlaps the box's top
            // edge.
            if (_face != null && k > 0.6f) Portrait(p, x + 6, y - 12);
            // The ribbon is shifted right past the 56-px portrait when there is one.
            if (_name != null) Ribbon(p, x + 10 + (_face != null ? 56 : 0), y - 7);
            return p;
        }

        private void Lay(int x, int top, int bottom, ref ulong key, ref bool moving)
        {
            _rowRects.Clear();
            if (_rows.Count == 0) return;
            // This row layout must stay in step with Answers, which repeats the same offsets to
            // draw.
            int y = top + (_line != null ? _line.Height : 0) + 4;
            InkLine.Fold(ref key, y, bottom);
            y += 8;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                r.Shown = Mathf.Clamp01(r.In.Value * 1.4f);
                // Once one's been picked, the rest dim out rather than all sitting lit - otherwise two
                // answers both read as the one the player chose.
                if (_chosen >= 0 && i != _chosen) r.Shown *= 1f - Mathf.Clamp01((_time - _chosenAt) / 0.35f);
                r.Lit = i == (_chosen >= 0 ? _chosen : _hover);
                // Slides in from -6 px while In rises, then pushes out up to 3 px while lit.
                r.Pushed = Mathf.RoundToInt(r.Push.Value * 3f) - Mathf.RoundToInt((1f - Mathf.Clamp01(r.In.Value)) * 6f);
                // A row whose bottom would reach the box's bottom edge is not drawn at all.
                r.Drawn = r.Shown > 0.02f && y + r.Line.Height < bottom;
                // A rect is added for every row, drawn or not, so RowAt's index matches _rows.
                _rowRects.Add(new RectInt(x + TextX - 6, y - 2, TextW + 8, r.Line.Height + 4 + 1));
                if (r.Drawn)
                {
                    r.Struck = Mathf.Clamp01((_time - _chosenAt) / 0.3f);
                    // -2 means not chosen, -1 means chosen before the strike starts, otherwise the
                    // strike's length in pixels.
                    r.Scratch = _chosen == i ? r.Struck <= 0f ? -1 : Mathf.RoundToInt((r.Line.Width + 2) * r.Struck) : -2;
                    moving |= r.Line.Moving;
                    // Shown is quantised to 0-16 to match the Bayer wipe's steps, so the key only
                    // changes when the wipe visibly does.
                    InkLine.Fold(ref key, Mathf.Clamp(Mathf.CeilToInt(r.Shown * 16f - 0.5f), 0, 16), r.Pushed);
                    InkLine.Fold(ref key, r.Lit ? 1 : 0, r.Scratch);
                }
                else InkLine.Fold(ref key, -1, 0);
                y += r.Line.Height + 4;
            }
        }

        /// <summary>Prints the answers, with the cursor under the one that's up.</summary>
        private void Answers(PixelPaint p, int x, int top, int bottom)
        {
            if (_rows.Count == 0) return;
            int y = top + (_line != null ? _line.Height : 0) + 4;
            if (y < bottom - 4) PixelDraw.Rule(p, x + TextX, y, TextW);
            y += 8;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                int sx = x + TextX + r.Pushed;
                if (r.Drawn)
                {
                    // A per-pixel WIPE, not a row's alpha.
                    float wipe = r.Shown;
                    PixelPaint bitmap = RowPicture(r, i);
                    for (int py = 0; py < bitmap.H; py++) for (int px = 0; px < bitmap.W; px++)
                    {
                        Color32 c32 = bitmap.Px[py * bitmap.W + px];
                        int rx = sx + px, ry = y - r.Line.Above + py;
                        // At wipe 0.5, 8 > Bayer + 0.5 admits only cells whose threshold is under
                        // 7.5, so about half the pixels show, spread evenly.
                        if (c32.a > 0 && wipe * 16f > HudArt.Bayer(rx, ry) + 0.5f)
                            p.Set(rx, ry, c32);
                    }
                    // The pointer only shows while choosing; after a pick the strike marks the
                    // answer instead.
                    if (r.Lit && _chosen < 0)
                        for (int k = 0; k < 3; k++) p.VLine(sx - 7 + k, y + r.Line.Baseline - 6 + k,
                                                          5 - 2 * k, k == 0 ? PopupArt.GiltDark : PopupArt.GiltLight);
                }
                y += r.Line.Height + 4;
            }
        }

        /// <summary>The answer's picture, kept between frames until its look changes.</summary>
        private PixelPaint RowPicture(Row r, int i)
        {
            ulong key = 14695981039346656037ul;
            // Shown and Pushed are left out of this key: they are applied when the picture is
            // copied, so the bitmap doesn't depend on them.
            InkLine.Fold(ref key, r.Lit ? 1 : 0, r.Scratch);
            InkLine.Fold(ref key, TextW, Core.Loc.Version);
            if (r.Picture != null && key == r.Key && !r.Line.Moving) return r.Picture;
            r.Key = key;
            int above = r.Line.Above;
            PixelPaint p = PixelPaint.Fresh(ref r.Picture, TextW + 20, above + r.Line.Height + 4);
            // The row's number, then what it says - struck through once it's the one chosen.
            ChoiceSheet.Number(p, i, 0, above + r.Line.Baseline, r.Lit);
            // 999 writes the whole answer at once; answers don't type in.
            r.Line.Draw(p, Pad, above, 999f, _time, r.Lit ? PopupArt.RubricDark
                                               : r.Used ? ChoiceSheet.Spent : PixelUI.InkDark);
            if (_chosen == i) QuestTab.Scratch(p, 12, above + r.Line.Height + 1, r.Line.Width + 2, r.Struck, i + 9);
            return p;
        }

        private void Portrait(PixelPaint p, int x, int y)
        {
            // Shadow first, against the message behind it.
            PixelPaint image = Shrunk(_face);
            float center = Face * 0.5f;
            float cx = x + center - 0.5f, cy = y + center - 0.5f;
            for (int py = 0; py < Face + 3; py++) for (int px = 0; px < Face + 2; px++)
            {
                // The shadow disc is the badge's circle offset 2 right and 3 down. Already-drawn
                // pixels are darkened to roughly 60%; empty ones get Shade.
                float dx = x + px - 2 - cx, dy = y + py - 3 - cy;
                if (dx * dx + dy * dy > center * center) continue;
                if (!p.In(x + px, y + py)) continue;
                Color32 d = p.Px[(y + py) * p.W + x + px];
                p.Set(x + px, y + py, d.a > 0 ? new Color32((byte)(d.r * 0.62f), (byte)(d.g * 0.58f), (byte)(d.b * 0.55f), d.a) : Shade);
            }
            // The frame: a round badge with a dark rim, a gilt band and an inner rim around the face.
            for (int dy = 0; dy < Face; dy++) for (int dx = 0; dx < Face; dx++)
            {
                float rx = x + dx - cx, ry = y + dy - cy;
                float d = Mathf.Sqrt(rx * rx + ry * ry);
                if (d > center) continue;
                Color32 fill;
                // From the outside in, for a radius of 29: 1 px dark rim, 3 px gilt band, 1 px
                // inner rim, then the face.
                if (d > center - 1f) fill = RimDark;
                else if (d > center - 4f)
                {
                    // Gilt band, lit from the upper left.
                    float light = d > 0.01f ? -(rx + ry) / (d * 1.414f) : 0f;
                    fill = light > 0.35f ? PopupArt.GiltLight : light < -0.4f ? PopupArt.GiltDark : PopupArt.Gilt;
                }
                else if (d > center - 5f) fill = RimInner;
                else fill = image != null ? image.Px[dy * image.W + dx] : RimInner;
                p.Set(x + dx, y + dy, fill);
            }
        }

        // One face per texture - re-sampling every time the window reopens is waste. null caches too,
        // so a face we CAN'T read (no Read/Write) isn't retried and re-warned about on every open.
        private static readonly Dictionary<Texture2D, PixelPaint> Faces = new Dictionary<Texture2D, PixelPaint>();
        private static readonly Color32 RimDark = new Color32(78, 52, 20, 255);
        private static readonly Color32 RimInner = new Color32(46, 30, 12, 255);
        private static readonly Color32 Shade = new Color32(26, 16, 10, 120);

        /// <summary>The face, sampled down to Face x Face and quantised to a handful of shades.
        /// Returns null when the texture can't be read on the CPU at all.</summary>
        private static PixelPaint Shrunk(Texture2D texture)
        {
            if (texture == null) return null;
            if (Faces.TryGetValue(texture, out PixelPaint cached)) return cached;

            PixelPaint sheet = null;
            try
            {
                // GetPixels32 throws UnityException for textures without Read/Write, caught below.
                Color32[] src = texture.GetPixels32();
                int sw = texture.width, sh = texture.height;
                // Crops 7% from each edge and takes a square of the width's size. A 256-wide
                // texture gives cornerX 18 and sideW 220, so each cell averages about 3.8 source
                // pixels per side.
                int cornerX = Mathf.RoundToInt(sw * 0.07f);
                int sideW = sw - 2 * cornerX;
                sheet = new PixelPaint(Face, Face);
                // Averaged over each cell; the texture's rows run bottom-up, the sheet's top-down.
                for (int py = 0; py < Face; py++) for (int px = 0; px < Face; px++)
                {
                    int x0 = cornerX + px * sideW / Face;
                    int x1 = Mathf.Max(x0 + 1, cornerX + (px + 1) * sideW / Face);
                    int y0 = cornerX + py * sideW / Face;
                    int y1 = Mathf.Max(y0 + 1, cornerX + (py + 1) * sideW / Face);
                    int r = 0, g = 0, b = 0, count = 0;
                    // The y < sh and x < sw checks keep a tall-crop on a short texture from
                    // reading outside the array.
                    for (int y = y0; y < y1 && y < sh; y++) for (int x = x0; x < x1 && x < sw; x++)
                    {
                        Color32 c = src[(sh - 1 - y) * sw + x];
                        r += c.r; g += c.g; b += c.b; count++;
                    }
                    // A cell that fell entirely outside the texture averages to black instead of
                    // dividing by zero.
                    count = Mathf.Max(1, count);
                    sheet.Px[py * Face + px] = new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), 255);
                }
                // Fewer shades than the source has, and the fewer the better the frame reads.
                Palette(sheet.Px, 18);
            }
            catch (UnityException)
            {
                // The message names the asset, so it can be found and fixed in the one place it fails
                // (the import settings) rather than showing up as a mystery gap in someone's window.
                Debug.LogWarning("[Dialogue] " + texture.name + " can't be read for a portrait - turn on Read/Write in its import settings.", texture);
                sheet = null;
            }
            // A failure is cached as null, so the warning appears once per texture.
            Faces[texture] = sheet;
            return sheet;
        }

        private static void Palette(Color32[] px, int colours)
        {
            Color32[] sorted = (Color32[])px.Clone();
            // Sorted by a 3:6:1 weighted brightness so the starting centres spread from dark to
            // light.
            System.Array.Sort(sorted, (a, b) => (a.r * 3 + a.g * 6 + a.b).CompareTo(b.r * 3 + b.g * 6 + b.b));

            Vector3[] means = new Vector3[colours];
            for (int i = 0; i < colours; i++)
            {
                // Centre i is seeded from quantile (i + 0.5) / colours. For a 58 x 58 face (3364
                // pixels), centre 0 comes from index 93.
                Color32 c = sorted[(int)((i + 0.5f) / colours * (sorted.Length - 1))];
                means[i] = new Vector3(c.r, c.g, c.b);
            }

            int[] assigned = new int[px.Length];
            // Eight fixed k-means passes, with no convergence test.
            for (int pass = 0; pass < 8; pass++)
            {
                Vector3[] sums = new Vector3[colours];
                int[] counts = new int[colours];
                for (int i = 0; i < px.Length; i++)
                {
                    Vector3 c = new Vector3(px[i].r, px[i].g, px[i].b);
                    float best = float.MaxValue;
                    for (int k = 0; k < colours; k++)
                    {
                        float d = (c - means[k]).sqrMagnitude;
                        if (d < best) { best = d; assigned[i] = k; }
                    }
                    sums[assigned[i]] += c;
                    counts[assigned[i]]++;
                }
                // A centre that won no pixels keeps its previous colour.
                for (int k = 0; k < colours; k++) if (counts[k] > 0) means[k] = sums[k] / counts[k];
            }
            for (int i = 0; i < px.Length; i++)
            {
                Vector3 m = means[assigned[i]];
                px[i] = new Color32((byte)m.x, (byte)m.y, (byte)m.z, 255);
            }
        }

        /// <summary>How square the name plate is - 1 when settled, narrowing to a sliver as it folds away.</summary>
        private float Turn => _turning ? Mathf.Abs(Mathf.Cos(Mathf.Clamp01(_flip.Value) * Mathf.PI)) : 1f;

        // The same ribbon as the quest companion's header, but just wide enough to bracket the
        // speaker's name, so it grows and shrinks with the name.
        private void Ribbon(PixelPaint p, int x, int y)
        {
            float turn = Turn;
            int full = PixelText.Width(_name, PixelArt.Caps) + 20;
            int w = Mathf.Max(8, Mathf.RoundToInt(full * turn));
            int h = 14;
            // A narrowed ribbon stays centred on where the full one would sit.
            int left = x + (full - w) / 2;
            HudArt.Cast(p, left + 1, y + 2, w, h);

            for (int dx = 0; dx < w; dx++)
            {
                int fromEdge = Mathf.Min(dx, w - 1 - dx);
                int cut = fromEdge < 3 ? 3 - fromEdge : 0;   // Angled ends, same as the tab's ribbon.
                for (int dy = 0; dy < h; dy++)
                {
                    // Ends: at the outermost column cut is 3, so rows 6-8 of 14 are skipped and
                    // rows 5 and 9 take the dark edge, cutting a notch.
                    if (Mathf.Abs(dy - h / 2) < cut - 1) continue;
                    Color32 c = fromEdge == 0 || dy == 0 || dy == h - 1 || Mathf.Abs(dy - h / 2) == cut - 1
                        ? PopupArt.RubricDark
                        : dy == 1 ? PopupArt.RubricLight
                        : dy == h - 2 ? new Color32(134, 38, 34, 255)
                        : PopupArt.Rubric;
                    p.Set(left + dx, y + dy, c);
                }
            }
            if (turn > 0.85f)
            {
                // The dark copy one pixel lower is the name's drop shadow.
                PixelText.Draw(p, _name, PixelArt.Caps, x + 10, y + 1, new Color32(74, 20, 18, 255), 0, PixelText.Align.Left);
                PixelText.Draw(p, _name, PixelArt.Caps, x + 10, y, PixelUI.PaperLight, 0, PixelText.Align.Left);
            }
        }

        private sealed class Row
        {
            public InkLine Line;
            public bool Used;
            public HudArt.Spring In;
            public HudArt.Spring Push;
            public float Shown;
            public float Struck;
            public bool Lit;
            public bool Drawn;
            public int Pushed;
            public int Scratch;
            public PixelPaint Picture;
            public ulong Key;
        }
    }
}
