/*
 * Paints the book interface into PixelPaint canvases: widgets such as buttons, tabs, bars, keys
 * and tags, the page and book backgrounds, and effects applied to art already drawn. Art comes
 * from three sources: letter-coded string rows read through the Letters palette by Strip,
 * rectangles of the shared kit image read by Kit and stretched by Slice or Three, and direct line
 * and fill calls. Many widgets draw kit art first and then use Recolour to swap exact palette
 * colours for their state, so the order of steps decides which pixels still hold the colour a
 * later step looks for. Darker and Age step paper tones down a fixed ladder of palette colours
 * rather than blending.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    public static partial class PixelDraw
    {
        public const int Margin = 7;
        public const int PageW = 323;
        public const int PageH = 386;
        /// <summary>
        /// Spine is the middle column of the 661-wide book: Base mirrors x to BookW - 1 - x, which
        /// maps 330 onto itself.
        /// </summary>
        public const int Spine = 330;
        public const int BookW = 661;
        public const int BookH = 413;
        public const int CoverW = 337;
        public const int CoverH = 416;
        public const int GaugeHeight = 7;
        public const int SmallHeight = 15;
        public const int TabHeight = 16;

        /// <summary>
        /// Disabled is an alias of Off, so both names compare equal and reach the same branches.
        /// </summary>
        public enum State { Normal, Hover, Pressed, Chosen, Off, Disabled = Off }

        // ----- the letter-coded pictures -----

        private static readonly Dictionary<char, Color32> Letters = new()
        {
            { 'a', PixelUI.Paper }, { 'b', PixelUI.PageEdge }, { 'c', PixelUI.Black },
            { 'd', PixelUI.PageStack }, { 'e', PixelUI.BrassPale }, { 'f', PixelUI.Brass },
            { 'g', PixelUI.InkFaint }, { 'h', PixelUI.PaperDeep }, { 'i', PixelUI.PaperShade },
            { 'j', PixelUI.Binding }, { 'k', PixelUI.Cover }, { 'l', PixelUI.CoverSpine },
            { 'm', PixelUI.CoverDeep }, { 'n', PixelUI.CoverTool }, { '?', PixelUI.Binding },
        };

        /// <summary>
        /// The tone Note gives the sheet it draws rotated behind the main note, in place of Paper.
        /// </summary>
        private static readonly Color32 PaperUnder = new(222, 177, 130, 255);

        public static void Strip(PixelPaint p, string[] rows, int x, int y, bool flipX = false, bool flipY = false, int fromRow = 0)
        {
            // j counts output rows, so fromRow skips rows at the top of the drawn result after any
            // flip; with flipY and fromRow 1, drawing starts at y + 1 with rows[Length - 2].
            for (int j = fromRow; j < rows.Length; j++)
            {
                string text = rows[flipY ? rows.Length - 1 - j : j];
                for (int i = 0; i < text.Length; i++)
                {
                    // flipX reverses each row about its own length, so rows of unequal length do
                    // not line up on the right after flipping.
                    char c = text[flipX ? text.Length - 1 - i : i];
                    // Spaces and letters missing from the palette leave the canvas untouched,
                    // which is how the pictures keep holes.
                    if (c == ' ' || !Letters.TryGetValue(c, out Color32 colour)) continue;
                    p.Set(x + i, y + j, colour);
                }
            }
        }

        // The kit stores rows bottom first, so the row is flipped on the way out.
        private static Color32 Kit(RectInt piece, int x, int y)
        {
            Color32[] source = PixelUI.KitPixels(out int width);
            // The row is counted down from the piece's top in the stored image: a piece at y 10
            // with height 4 reads local row 0 from stored row 13.
            int at = (piece.y + piece.height - 1 - y) * width + piece.x + x;
            // Reads outside the kit image give Clear rather than throwing, so a piece larger than
            // the image draws blank.
            return at < 0 || at >= source.Length ? PixelUI.Clear : source[at];
        }

        /// <summary>
        /// A nine-slice draw: the corner and edge bands of the kit piece keep their size and the
        /// middle repeats, not stretches, to fill w by h, blended over what is already there.
        /// </summary>
        public static void Slice(PixelPaint p, RectInt piece, int x, int y, int w, int h,
                                 int left, int top, int right, int bottom)
        {
            // Maps a target coordinate to a source one: the first head pixels copy straight, the
            // last tail pixels take the source's last tail, and the rest cycles through the
            // middle. With size 12, head 4, tail 4 and w 20, i 0-3 give 0-3, i 16-19 give 8-11,
            // and i 4 and 8 both give 4.
            static int Tile(int i, int w, int size, int head, int tail)
            {
                // When w is smaller than head plus tail, the head wins the overlap and the tail is
                // cut short.
                if (i < head) return i;
                if (i >= w - tail) return size - (w - i);
                // Max(1, ...) keeps the modulo valid when head and tail use the whole piece; the
                // middle then repeats one column.
                int step = Mathf.Max(1, size - head - tail);
                return head + (i - head) % step;
            }

            for (int j = 0; j < h; j++)
            {
                int v = Tile(j, h, piece.height, top, bottom);
                for (int i = 0; i < w; i++)
                    p.Blend(x + i, y + j, Kit(piece, Tile(i, w, piece.width, left, right), v));
            }
        }

        /// <summary>
        /// The same nine-slice with one border width on all four sides.
        /// </summary>
        public static void Slice(PixelPaint p, RectInt piece, int x, int y, int w, int h, int border)
            => Slice(p, piece, x, y, w, h, border, border, border, border);

        /// <summary>
        /// A horizontal three-part lookup: left cap, right cap, and a middle that repeats across
        /// whatever width is left between them.
        /// </summary>
        private static Color32 ThreeAt(RectInt left, RectInt middle, RectInt right, int i, int j, int w)
        {
            if (i < left.width) return Kit(left, i, j);
            if (i >= w - right.width) return Kit(right, i - (w - right.width), j);
            return Kit(middle, (i - left.width) % middle.width, j);
        }

        public static void Three(PixelPaint p, RectInt left, RectInt middle, RectInt right, int x, int y, int w)
        {
            // The height comes from the left piece, so the three pieces are expected to be equally
            // tall.
            for (int j = 0; j < left.height; j++)
                for (int i = 0; i < w; i++)
                    p.Blend(x + i, y + j, ThreeAt(left, middle, right, i, j, w));
        }

        /// <summary>
        /// Draws the empty groove first, then colours the filled part column by column, using the
        /// filled-bar art only to find which pixels differ from the groove.
        /// </summary>
        public static void Bar(PixelPaint p, int x, int y, int w, float fill, Color32 colour, Color32 light)
        {
            // w is first passed through BarWidth, and the same adjusted width is used both for the
            // groove and for the fill count below.
            w = BarWidth(w);
            Three(p, PixelArt.BarEmptyLeft, PixelArt.BarEmptyMiddle, PixelArt.BarEmptyRight, x, y, w);
            // fill is clamped to 0-1 before rounding; fill 0.5 on a 40 wide bar lights 20 columns.
            int lit = Mathf.RoundToInt(Mathf.Clamp01(fill) * w);
            for (int i = 0; i < lit; i++)
            {
                bool shaded = false;
                for (int j = 0; j < BarHeight; j++)
                {
                    Color32 ink = ThreeAt(PixelArt.BarLeft, PixelArt.BarMiddle, PixelArt.BarRight, i, j, w);
                    Color32 groove = ThreeAt(PixelArt.BarEmptyLeft, PixelArt.BarEmptyMiddle, PixelArt.BarEmptyRight, i, j, w);
                    // Where the filled art matches the groove, the pixel is left as the groove and
                    // the run restarts, so the next differing pixel down gets the light tone
                    // again.
                    if (ink.r == groove.r && ink.g == groove.g && ink.b == groove.b && ink.a == groove.a)
                    {
                        shaded = false;
                        continue;
                    }
                    // The first pixel of each differing run in a column is light and the rest are
                    // colour, which puts a highlight on the top of every run.
                    p.Set(x + i, y + j, shaded ? colour : light);
                    shaded = true;
                }
            }
        }

        public static void Gauge(PixelPaint p, int x, int y, int w, float fill, Color32 colour)
        {
            // A PaperDeep outlined slab, a PaperShade well inside it, and a Paper line on the
            // well's last inner row.
            p.Slab(x, y, w, GaugeHeight, PixelUI.PaperDeep, 1);
            p.Fill(x + 1, y + 1, w - 2, GaugeHeight - 2, PixelUI.PaperShade);
            p.HLine(x + 1, y + GaugeHeight - 2, w - 2, PixelUI.Paper);
            // The highlight is the fill colour moved 40% of the way toward PaperLight.
            Color32 light = Color32.Lerp(colour, PixelUI.PaperLight, 0.4f);
            // The fill spans the inner width w - 2: fill 0.5 with w 42 lights 20 columns.
            int lit = Mathf.RoundToInt(Mathf.Clamp01(fill) * (w - 2));
            for (int i = 0; i < lit; i++)
            {
                // Every fourth column is skipped, splitting the fill into segments of three; of 20
                // lit columns, columns 3, 7, 11, 15 and 19 stay empty.
                if (i % 4 == 3) continue;
                p.Set(x + 1 + i, y + 1, light);
                // Each drawn column has one light pixel on the first inner row and GaugeHeight - 3
                // colour pixels below it, which covers the Paper line drawn above.
                p.VLine(x + 1 + i, y + 2, GaugeHeight - 3, colour);
            }
        }

        // ----- recolouring a picture that already exists -----
        //
        // Paper tones step down to the next paper tone; anything else is
        // simply darkened.
        public static Color32 Darker(Color32 c)
        {
            // The ladder runs PaperLight to Paper to PaperShade to PaperDeep to PageStack;
            // PageEdge also steps to PageStack.
            if (Same(c, PixelUI.PaperLight)) return PixelUI.Paper;
            if (Same(c, PixelUI.Paper)) return PixelUI.PaperShade;
            if (Same(c, PixelUI.PaperShade)) return PixelUI.PaperDeep;
            if (Same(c, PixelUI.PaperDeep) || Same(c, PixelUI.PageEdge)) return PixelUI.PageStack;
            // Any other colour, PageStack included, has its channels scaled to 82% with alpha
            // kept: 200 becomes 164.
            return new Color32((byte)(c.r * 0.82f), (byte)(c.g * 0.82f), (byte)(c.b * 0.82f), c.a);
        }

        /// <summary>
        /// Alpha is ignored, so a clear pixel with a matching colour counts as the same; callers
        /// test alpha themselves where it matters.
        /// </summary>
        public static bool Same(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b;

        /// <summary>
        /// Swaps one exact colour for another inside r, leaving fully clear pixels alone, so it
        /// only works on art already painted and depends on the order of earlier steps.
        /// </summary>
        public static void Recolour(PixelPaint p, RectInt r, Color32 from, Color32 to)
        {
            for (int y = r.y; y < r.yMax; y++)
                for (int x = r.x; x < r.xMax; x++)
                {
                    Color32 c = p.Get(x, y);
                    if (c.a > 0 && Same(c, from)) p.Set(x, y, to);
                }
        }

        /// <summary>
        /// Darks the pixels already under an offset copy of the rectangle, one pixel right and
        /// depth pixels down; callers draw the shape afterwards so only the fringe to the right and
        /// below stays visible.
        /// </summary>
        public static void Shadow(PixelPaint p, int x, int y, int w, int h, int depth = 2)
        {
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    // The two bottom corners of the shadow are left out, rounding its lower edge.
                    if (j == h - 1 && (i == 0 || i == w - 1)) continue;
                    int sx = x + 1 + i, sy = y + depth + j;
                    Color32 below = p.Get(sx, sy);
                    // Clear pixels get no shadow, so it never spreads past the art already on the
                    // canvas.
                    if (below.a > 0) p.Set(sx, sy, Darker(below));
                }
        }

        public static void Sunken(PixelPaint p, RectInt inside)
        {
            // Paper becomes PaperShade first, so the two edge steps below also catch pixels that
            // were Paper and turn the top row and left column PaperDeep.
            Recolour(p, inside, PixelUI.Paper, PixelUI.PaperShade);
            Recolour(p, new RectInt(inside.x, inside.y, inside.width, 1), PixelUI.PaperShade, PixelUI.PaperDeep);
            Recolour(p, new RectInt(inside.x, inside.y, 1, inside.height), PixelUI.PaperShade, PixelUI.PaperDeep);
        }

        /// <summary>
        /// ButtonHeight sets the height; returns the face rectangle, full width and h - 5 rows from
        /// just below the top edge, so callers can place content in it.
        /// </summary>
        public static RectInt Button(PixelPaint p, int x, int y, int w, State state)
        {
            int h = ButtonHeight;
            // Chosen is drawn the same as Pressed.
            bool press = state == State.Pressed || state == State.Chosen;
            // Only Normal and Hover get a shadow; Pressed, Chosen and Off sit flat.
            if (!press && state != State.Off) Shadow(p, x, y, w, h, depth: 2);   // offset, not a box

            int yy = y + (press ? 2 : 0);   // pushed down toward its own shadow
            Three(p, PixelArt.ButtonLeft, PixelArt.ButtonMiddle, PixelArt.ButtonRight, x, yy, w);

            // The face stops five rows above the bottom, so the recolouring below leaves the lip
            // alone.
            RectInt face = new(x + 1, yy + 1, w - 2, h - 5);   // not the lip
            if (state == State.Hover) Recolour(p, face, PixelUI.Paper, PixelUI.PaperLight);
            else if (press || state == State.Off) Recolour(p, face, PixelUI.Paper, PixelUI.PaperShade);

            // In the pressed and off states the face's Paper was already shaded, so this top row
            // finds no Paper to brighten inside the face.
            Recolour(p, new RectInt(x + 2, yy + 1, w - 4, 1),      // what the light catches
                state == State.Hover ? PixelUI.PaperLight : PixelUI.Paper,
                state == State.Hover ? new Color32(255, 232, 196, 255) : PixelUI.PaperLight);
            // The row just below the face is shaded and the row two above the bottom darkened,
            // drawing the lip.
            Recolour(p, new RectInt(x + 2, yy + h - 4, w - 4, 1), PixelUI.Paper, PixelUI.PaperShade);
            Recolour(p, new RectInt(x + 1, yy + h - 2, w - 2, 1), PixelUI.Paper, PixelUI.PaperDeep);

            // Off also fades the ink over the whole button, caps included.
            if (state == State.Off) Recolour(p, new RectInt(x, yy, w, h), PixelUI.Ink, PixelUI.InkFaint);

            return new RectInt(x, yy + 1, w, h - 5);
        }

        public static RectInt SmallButton(PixelPaint p, int x, int y, int w, State state)
        {
            const int h = SmallHeight;
            bool press = state == State.Pressed || state == State.Chosen;
            // The small button uses a one-pixel shadow and sinks by one pixel instead of two.
            if (!press && state != State.Off) Shadow(p, x, y, w, h, depth: 1);

            int yy = y + (press ? 1 : 0);
            // The whole button, caps included, is one nine-slice of the small holder piece with a
            // 4-pixel border.
            Slice(p, PixelArt.HolderSmall, x, yy, w, h, 4);

            RectInt face = new(x + 1, yy + 1, w - 2, h - 2);
            // Only the Normal state reaches the last branch, which shades just the face's bottom
            // inner row.
            if (state == State.Hover) Recolour(p, face, PixelUI.Paper, PixelUI.PaperLight);
            else if (press) Sunken(p, face);
            else if (state == State.Off) Recolour(p, face, PixelUI.Paper, PixelUI.PaperShade);
            else Recolour(p, new RectInt(x + 1, yy + h - 2, w - 2, 1), PixelUI.Paper, PixelUI.PaperShade);

            if (state == State.Off) Recolour(p, new RectInt(x, yy, w, h), PixelUI.Ink, PixelUI.InkFaint);

            // Unlike Button, returns the whole drawn rectangle, moved down when pressed.
            return new RectInt(x, yy, w, h);
        }

        public static void Tab(PixelPaint p, int x, int y, int w, State state)
        {
            bool chosen = state == State.Chosen;
            // Tabs that are not chosen start two rows lower, so the chosen tab stands taller while
            // all tabs share the same bottom row.
            int top = state == State.Chosen ? y : y + 2;
            Color32 face = chosen ? PixelUI.Paper
                : state == State.Hover ? PixelUI.Paper
                : PixelUI.PaperShade;

            // The height is shortened by the drop, so the fill always ends on row y + TabHeight -
            // 1; a chosen tab fills rows y + 1 to y + 15 with TabHeight 16.
            p.Fill(x + 1, top + 1, w - 2, TabHeight - (top - y) - 1, face);

            // The top line is inset by two and single pixels at each side step down to the side
            // lines, cutting the top corners.
            p.HLine(x + 2, top, w - 4, PixelUI.Ink);
            p.Set(x + 1, top + 1, PixelUI.Ink);
            p.Set(x + w - 2, top + 1, PixelUI.Ink);
            p.VLine(x, top + 2, TabHeight - (top - y) - 2, PixelUI.Ink);
            p.VLine(x + w - 1, top + 2, TabHeight - (top - y) - 2, PixelUI.Ink);
            // A chosen tab gets a light line under its top; others get a PaperDeep line near the
            // bottom instead.
            if (chosen) p.HLine(x + 2, top + 1, w - 4, PixelUI.PaperLight);
            else p.HLine(x + 1, y + TabHeight - 2, w - 2, PixelUI.PaperDeep);
        }

        public static RectInt Key(PixelPaint p, int x, int y, int w, bool down)
        {
            RectInt cap = PixelArt.KeyCap;
            // Stretched only in width, with 6-pixel caps; zero top and bottom borders with h equal
            // to the piece height copy every row as is.
            Slice(p, cap, x, y, w, cap.height, 6, 0, 6, 0);
            // The well is the 12-row inner area, 3 pixels in from each side and 2 from the top,
            // and is returned for content.
            RectInt well = new(x + 3, y + 2, w - 6, 12);
            // Pressing turns the well's light pixels to PaperShade.
            if (down) Recolour(p, well, PixelUI.PaperLight, PixelUI.PaperShade);
            return well;
        }

        // ----- age -----

        private static float Noise(float x, float y, int seed)
        {
            // Value noise: hashes at the four surrounding whole-number corners are blended by the
            // position inside the cell.
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float tx = x - ix, ty = y - iy;
            // A smoothstep on each fraction, so the blend eases in and out at cell edges with no
            // visible creases.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            float a = PixelPaint.Hash(ix, iy, seed), b = PixelPaint.Hash(ix + 1, iy, seed);
            float c = PixelPaint.Hash(ix, iy + 1, seed), d = PixelPaint.Hash(ix + 1, iy + 1, seed);
            // The result lies between the four corner hash values.
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
        }

        private static bool PaperTone(Color32 c)
            => c.a > 0 && (Same(c, PixelUI.Paper) || Same(c, PixelUI.PaperLight) || Same(c, PixelUI.PaperShade));

        /// <summary>
        /// Darkens paper pixels with a grain of speckles, worn edges, blotches and short streaks;
        /// wear raises the share of blotched pixels.
        /// </summary>
        public static void Age(PixelPaint p, int seed, float wear = 1f)
        {
            int W = p.W, H = p.H;

            // how far each pixel is from the nearest edge of the page (capped)
            int[] edge = new int[W * H];
            // Clear pixels start at 0 and opaque ones at 4, the cap that marks far from any edge.
            for (int i = 0; i < edge.Length; i++) edge[i] = p.Px[i].a == 0 ? 0 : 4;
            // Three passes: an opaque pixel on the canvas border or beside a pixel of value pass -
            // 1 gets value pass, giving bands 1, 2 and 3 inward from the edge.
            for (int pass = 1; pass < 4; pass++)
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        int i = y * W + x;
                        // Pixels already banded are skipped, and a pixel set this pass does not
                        // count as a neighbour until the next pass, which looks for its value.
                        if (edge[i] != 4) continue;
                        bool beside = x == 0 || y == 0 || x == W - 1 || y == H - 1;
                        if (!beside)
                            beside = edge[i - 1] == pass - 1 || edge[i + 1] == pass - 1
                                  || edge[i - W] == pass - 1 || edge[i + W] == pass - 1;
                        if (beside) edge[i] = pass;
                    }

            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    Color32 c = p.Px[y * W + x];
                    // Each pixel is read and written once, so darkened pixels are not aged again
                    // in the same call.
                    if (!PaperTone(c)) continue;            // only paper tones age

                    // A slowly varying threshold, 0.035 plus up to 0.04 times the noise, sets how
                    // often a pixel gets a single dark speck.
                    float fieldStrength = 0.035f + Noise(x / 20f, y / 14f, seed) * 0.04f;
                    float noise = PixelPaint.Hash(x, y, seed + 5);
                    // steps counts tone changes: negative darkens, and a rare high hash above
                    // 0.985 gives one step lighter.
                    int steps = noise < fieldStrength ? -1 : noise > 0.985f ? 1 : 0;

                    int band = edge[y * W + x];
                    // Band 1, the outermost ring, darkens two steps; band 2 darkens one on a
                    // checkerboard, giving a dithered fade inward.
                    if (band <= 1) steps -= 2;                       // worn edge
                    else if (band == 2 && ((x + y) & 1) == 0) steps -= 1;
                    // Fine noise above the threshold makes blotches; raising wear lowers the
                    // threshold, so wear 1 uses 0.945.
                    if (Noise(x / 2.2f, y / 2.2f, seed + 7) > 0.965f - 0.02f * wear) steps -= 1;
                    // Hashing x / 4 gives every four columns in a row the same value, so these
                    // marks come out as short horizontal streaks.
                    if (PixelPaint.Hash(x / 4, y, seed + 3) > 0.997f) steps -= 1;

                    Color32 d = c;
                    // Each negative step walks one rung down Darker's ladder: a Paper pixel at
                    // band 1 with steps -2 becomes PaperShade, then PaperDeep.
                    for (int s = 0; s < -steps; s++) d = Darker(d);
                    // Lightening only applies to Paper, which becomes PaperLight; other tones with
                    // positive steps stay as they were.
                    if (steps > 0 && Same(c, PixelUI.Paper)) d = PixelUI.PaperLight;
                    p.Px[y * W + x] = d;
                }
        }

        // ----- turned ink and drawn shadow -----

        public static PixelPaint Shadowed(PixelPaint art, int dx = 2, int dy = 3, byte strength = 110)
        {
            // Returns a new canvas grown by dx + 1 and dy + 1 to hold the offset shadow; defaults
            // turn a 10 by 10 art into 13 by 14.
            PixelPaint o = new(art.W + dx + 1, art.H + dy + 1);
            Color32 shade = new(20, 16, 22, strength);
            Color32 soft = new(20, 16, 22, (byte)(strength / 3));
            for (int y = 0; y < art.H; y++)
                for (int x = 0; x < art.W; x++)
                {
                    // Only pixels at least half opaque cast shadow.
                    if (art.Px[y * art.W + x].a < 128) continue;
                    o.Blend(x + dx, y + dy, shade);
                    // Where the right neighbour casts none, a third-strength pixel is added one
                    // further right, softening the shadow's right edge.
                    if (art.Get(x + 1, y).a < 128) o.Blend(x + dx + 1, y + dy, soft);
                }
            // The art is pasted last so it sits on top of its own shadow.
            o.Paste(art, 0, 0);
            return o;
        }

        /// <summary>
        /// Blends src into p rotated by degrees about the point cx, cy, walking the target's
        /// bounding box and mapping each pixel back to its nearest source pixel.
        /// </summary>
        public static void Rotated(PixelPaint p, PixelPaint src, float cx, float cy, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            float w2 = src.W * 0.5f, h2 = src.H * 0.5f;
            // The bounding box of the turned image: at 90 degrees spanX equals the source height.
            float spanX = Mathf.Abs(src.W * cos) + Mathf.Abs(src.H * sin);
            float spanY = Mathf.Abs(src.W * sin) + Mathf.Abs(src.H * cos);

            int x0 = Mathf.FloorToInt(cx - spanX * 0.5f), y0 = Mathf.FloorToInt(cy - spanY * 0.5f);
            // The loops run one pixel past the span so rounding at the box edges leaves no gaps.
            for (int y = y0; y <= y0 + Mathf.CeilToInt(spanY); y++)
                for (int x = x0; x <= x0 + Mathf.CeilToInt(spanX); x++)
                {
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    int sx = Mathf.FloorToInt(w2 + dx * cos + dy * sin);
                    int sy = Mathf.FloorToInt(h2 - dx * sin + dy * cos);
                    // Target pixels that map outside the source are skipped, so only the turned
                    // image is touched.
                    if (sx < 0 || sy < 0 || sx >= src.W || sy >= src.H) continue;
                    p.Blend(x, y, src.Px[sy * src.W + sx]);
                }
        }

        public static void Note(PixelPaint p, int x, int y, int w, int h, bool behind = true, bool rings = false)
        {
            PixelPaint art = new(w, h);
            // The note is built on its own canvas first so it can be both copied for the back
            // sheet and pasted whole.
            Slice(art, PixelArt.Note, 0, 0, w, h, border: 10);

            if (behind)
            {
                PixelPaint under = new(w, h);
                System.Array.Copy(art.Px, under.Px, art.Px.Length);
                Recolour(under, new RectInt(0, 0, w, h), PixelUI.Paper, PaperUnder);
                // The back sheet is a recoloured copy turned -1.5 degrees when the note is wider
                // than 120, otherwise -3, centred 3 pixels right and down from the note's centre.
                Rotated(p, under, x + w * 0.5f + 3f, y + h * 0.5f + 3f, w > 120 ? -1.5f : -3f);
            }

            // The shadow is drawn before the front note is pasted so the note covers all but its
            // fringe.
            Shadow(p, x, y, w, h, depth: 2);
            p.Paste(art, x, y);
            if (!rings) return;

            RectInt piece = PixelArt.Ring;
            // One ring per 26 pixels of width after a 12-pixel inset each side, at least two:
            // width 100 gives 3.
            int n = Mathf.Max(2, (w - 24) / 26 + 1);
            // Rings are spread evenly from the left inset to the right one; each is raised so all
            // but 4 of its rows sit above the note.
            float span = (w - 24f - piece.width) / Mathf.Max(1, n - 1);
            for (int i = 0; i < n; i++)
                p.Piece(piece, x + 12 + Mathf.RoundToInt(i * span), y - piece.height + 4, false);
        }

        private static readonly Color32 PackDark = new(51, 50, 61, 255);

        /// <summary>
        /// Returns the ribbon for a tag; <paramref name="start"/> is the x its knot's right edge falls on.
        /// </summary>
        public static PixelPaint Ribbon(int length, int tall, Color32 paper, out int start)
        {
            // The ribbon is at least 9 rows tall; apex is the row where its pointed right end
            // reaches furthest.
            int h = Mathf.Max(9, tall);
            int apex = (h - 3) / 2;
            // The right end of row r: it grows by one per row down to apex, holds there for two
            // more rows, then shrinks by one per row. With h 9 and apex 3, rows 3 to 5 end at
            // length + 3 and row 6 at length + 2.
            int End(int r)
            {
                if (r <= apex) return length + r;
                if (r == apex + 1) return length + apex;
                return length + apex - (r - (apex + 2));
            }

            start = 4;
            int last = End(h - 3);
            // The canvas is 4 pixels for the knot plus the longest row and 2 spare columns.
            PixelPaint art = new(4 + length + apex + 2, h);
            // y0 is the column where the ribbon's body starts; the knot is drawn in the columns to
            // its left.
            int y0 = 3;

            for (int r = 0; r < h; r++)
            {
                // Row 0 is a dark top edge.
                if (r == 0) { art.HLine(y0, r, length + 1, PackDark); continue; }

                if (r <= h - 3)
                {
                    int end = End(r);
                    art.HLine(y0 + 1, r, end - 1, paper);
                    art.Set(y0 + end, r, PackDark);
                    // From two rows below the apex, a second dark pixel thickens the lower slope
                    // of the point.
                    if (r >= apex + 2) art.Set(y0 + end - 1, r, PackDark);
                    continue;
                }

                // The last two rows form a dark base, the upper one a pixel wider on each side.
                if (r == h - 2) { art.HLine(y0 - 1, r, last + 2, PackDark); continue; }
                art.HLine(y0, r, last, PackDark);
            }

            // The knot is drawn after the body and overwrites its left columns in rows 0 to h - 6.
            for (int r = 0; r <= h - 6; r++)
            {
                int row = r;
                art.Set(y0, row, PackDark);
                art.Set(y0 - 1, row, PixelUI.PaperDeep);
                art.Set(y0 - 2, row, (row & 1) == 0 ? PixelUI.PaperDeep : paper);
                art.Set(y0 - 3, row, paper);
            }

            // Dark lines of 4, 3 and 2 pixels step inward over rows h - 5 to h - 3, ending the
            // knot.
            art.HLine(y0 - 3, h - 5, 4, PackDark);
            art.HLine(y0 - 3, h - 4, 3, PackDark);
            art.Set(y0, h - 4, PixelUI.PaperDeep);
            art.HLine(y0 - 3, h - 3, 2, PackDark);
            art.HLine(y0 - 1, h - 3, 4, PixelUI.PaperDeep);
            return art;
        }

        /// <summary>
        /// The tag an option is shown on: a ribbon when chosen, the kit's tag piece otherwise.
        /// </summary>
        public static PixelPaint Bookmark(RectInt icon, string name, bool chosen)
        {
            // mid is the row the icon and name are centred on, 13 for the plain tag.
            RectInt n = PixelArt.BookmarkTag;
            // The name takes its drawn width plus 5 pixels of gap; with no name it takes none.
            int text = name != null ? PixelText.Width(name, PixelArt.Body) + 5 : 0;
            int mid = 13;

            PixelPaint art;
            int iconAt;

            if (chosen)
            {
                // The ribbon is one row shorter than the tag piece and is pasted into a canvas of
                // the full tag height.
                PixelPaint tag = Ribbon(9 + icon.width + text + 2, n.height - 1, PixelUI.PaperLight, out int start);
                art = new(tag.W, n.height);
                art.Paste(tag, 0, 0);
                // The icon sits 5 pixels right of the ribbon's start.
                iconAt = start + 6 - 1;
                mid = (n.height - 3) / 2;
            }
            else
            {
                // The plain tag is at least 4 wider than the piece, and wide enough for a 9-pixel
                // lead, the icon, the name and 7 spare pixels.
                int w = Mathf.Max(n.width + 4, 9 + icon.width + text + 4 + 3);
                art = new(w, n.height);
                // Stretched only in width, with a 6-pixel left cap and a 4-pixel right cap.
                Slice(art, n, 0, 0, w, n.height, 6, 0, 4, 0);
                iconAt = 9;
            }

            art.Piece(icon, iconAt, mid - icon.height / 2, false);

            // The name goes 5 pixels past the icon, vertically centred on mid by half the font's
            // cap height.
            if (name != null)
                PixelText.Draw(art, name, PixelArt.Body, iconAt + icon.width + 5, mid - PixelArt.Body.Caps / 2,
                    PixelUI.InkDark, 0, PixelText.Align.Left);

            return art;
        }

        /// <summary>
        /// Places the four corner marks 2 pixels outside the rectangle; pop pushes each one further
        /// out diagonally by that many pixels.
        /// </summary>
        public static void Marks(PixelPaint p, int x, int y, int w, int h, int pop = 0)
        {
            RectInt topLeft = PixelArt.MarkTopLeft;
            RectInt topRight = PixelArt.MarkTopRight;
            RectInt bottomLeft = PixelArt.MarkBottomLeft;
            RectInt bottomRight = PixelArt.MarkBottomRight;

            p.Piece(topLeft, x - 2 - pop, y - 2 - pop, false);
            // Right and bottom marks are shifted by their own size, so the outer edges of all four
            // marks sit the same distance from the rectangle.
            p.Piece(topRight, x + w + 2 + pop - topRight.width, y - 2 - pop, false);
            p.Piece(bottomLeft, x - 2 - pop, y + h + 2 + pop - bottomLeft.height, false);
            p.Piece(bottomRight, x + w + 2 + pop - bottomRight.width, y + h + 2 + pop - bottomRight.height, false);
        }

        /// <summary>
        /// A 5 by 5 diamond drawn with two colours at the middle of a rule.
        /// </summary>
        private static readonly string[] Lozenge =
        {
            "  #  ",
            " #.# ",
            "#.#.#",
            " #.# ",
            "  #  ",
        };

        /// <summary>
        /// A divider 5 rows tall with its line on row y + 2: with x 0 and w 100, the line runs from
        /// 3 to 45 and from 54 to 96, with dots at 0 and 99 and the diamond on columns 48 to 52.
        /// </summary>
        public static void Rule(PixelPaint p, int x, int y, int w)
        {
            int mid = x + w / 2;
            p.HLine(x + 3, y + 2, mid - 4 - (x + 3), PixelUI.PaperDeep);
            p.HLine(mid + 4, y + 2, (x + w - 3) - (mid + 4), PixelUI.PaperDeep);
            p.Set(x, y + 2, PixelUI.PaperDeep);
            p.Set(x + w - 1, y + 2, PixelUI.PaperDeep);
            p.Pattern(Lozenge, mid - 2, y, PixelUI.PaperDeep, PixelUI.Paper);
        }

        public static void Icon(PixelPaint p, PixelPaint icon, int x, int y, int w, int h,
                                bool faint = false, float turn = 0f, int most = 0)
        {
            // A missing icon or one with no pixels at least half opaque draws nothing.
            if (icon == null) return;
            RectInt used = Used(icon);
            if (used.width <= 0) return;

            // The size of the inked area once it is turned.
            float b = turn * Mathf.Deg2Rad;
            float cb = Mathf.Cos(b), sb = Mathf.Sin(b);
            // The bounding box of the inked area once turned, used to fit the icon in w by h.
            float spanX = Mathf.Abs(used.width * cb) + Mathf.Abs(used.height * sb);
            float spanY = Mathf.Abs(used.width * sb) + Mathf.Abs(used.height * cb);

            float scale = Mathf.Min(w / spanX, h / spanY);
            // Upscales are cut to a whole number, capped by most when most is above zero, so
            // pixels stay square; downscales keep their fraction. An inked area of 10 by 10 in a
            // 34 by 34 box scales 3.4 down to 3 and draws 30 by 30, offset by 2.
            if (scale >= 1f) scale = Mathf.Floor(most > 0 ? Mathf.Min(scale, most) : scale);

            int drawW = Mathf.Max(1, Mathf.RoundToInt(spanX * scale));
            int drawH = Mathf.Max(1, Mathf.RoundToInt(spanY * scale));
            int ox = x + (w - drawW) / 2, oy = y + (h - drawH) / 2;

            Vector2 mid = new(used.x + used.width * 0.5f, used.y + used.height * 0.5f);

            // A cell is inked when at least half of its samples land on ink,
            // in the average colour of those samples.
            int s = Mathf.Clamp(Mathf.CeilToInt(1f / scale), 1, 6);
            for (int j = 0; j < drawH; j++)
                for (int i = 0; i < drawW; i++)
                {
                    int r = 0, g = 0, bb = 0, area = 0;
                    for (int v = 0; v < s; v++)
                        for (int u = 0; u < s; u++)
                        {
                            float dx = i + (u + 0.5f) / s - drawW * 0.5f;
                            float dy = j + (v + 0.5f) / s - drawH * 0.5f;
                            int sx = Mathf.FloorToInt(mid.x + (dx * cb + dy * sb) / scale);
                            int sy = Mathf.FloorToInt(mid.y + (-dx * sb + dy * cb) / scale);
                            if (sx < used.x || sy < used.y || sx >= used.xMax || sy >= used.yMax) continue;
                            Color32 c = icon.Px[sy * icon.W + sx];
                            if (c.a < 128) continue;
                            r += c.r; g += c.g; bb += c.b; area++;
                        }

                    // With 4 samples a cell needs at least 2 on ink; Set overwrites the target
                    // rather than blending.
                    if (area * 2 < s * s || area == 0) continue;
                    // Faint icons use a single PaperDeep tone instead of the averaged colour.
                    p.Set(ox + i, oy + j, faint ? PixelUI.PaperDeep : new Color32((byte)(r / area), (byte)(g / area), (byte)(bb / area), 255));
                }
        }

        private static RectInt Used(PixelPaint icon)
        {
            int x0 = icon.W, y0 = icon.H, x1 = -1, y1 = -1;
            for (int y = 0; y < icon.H; y++)
                for (int x = 0; x < icon.W; x++)
                    if (icon.Px[y * icon.W + x].a >= 128)
                    {
                        x0 = Mathf.Min(x0, x); y0 = Mathf.Min(y0, y);
                        x1 = Mathf.Max(x1, x); y1 = Mathf.Max(y1, y);
                    }
            // An icon with no pixels at least half opaque gives an empty rectangle, which Icon
            // checks for.
            return x1 < 0 ? new RectInt(0, 0, 0, 0) : new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        }


        // ----- the page itself -----

        // The first row the page fills at a column, from its distances to the
        // outer edge and to the gutter.
        private static int Top(int outer, int gutter)
        {
            // close shapes the first 7 columns of the outer corner; toTheCorner shapes the first
            // 16 columns at the gutter.
            int[] close = { 9, 8, 7, 7, 6, 6, 6 };
            int[] toTheCorner = { 8, 7, 6, 5, 4, 4, 3, 3, 2, 2, 2, 1, 1, 1, 1, 1 };

            // Between 7 and 25 columns from the outer edge the top is flat at row 5.
            int t = outer < close.Length ? close[outer] : outer < 25 ? 5 : 0;
            if (outer >= 25)
            {
                // From 25 columns out the top eases down from row 4 to row 1 by a smoothstep,
                // reaching 1 at 145.35 columns and staying there.
                float u = Mathf.InverseLerp(25f, 145.35f, outer);
                t = Mathf.RoundToInt(Mathf.Lerp(4f, 1f, u * u * (3f - 2f * u)));
                // Within 20 columns of the gutter the outer curve gives way, so only the gutter
                // corner below shapes the top: gutter 0 starts at row 8.
                if (gutter < 20) t = 0;
            }
            // The larger of the two wins, so whichever corner curve is deeper shapes the top.
            if (gutter < toTheCorner.Length) t = Mathf.Max(t, toTheCorner[gutter]);
            return t;
        }

        public static RectInt Frame(bool left)
        {
            // Either way the frame sits 12 columns from the page's outer edge and 18 from the
            // gutter, and spans rows 19 to 375.
            int x0 = left ? 12 : 18;
            int x1 = left ? 304 : 310;
            return new RectInt(x0, 19, x1 - x0 + 1, 357);
        }

        public static RectInt Writing(bool left)
        {
            RectInt frame = Frame(left);
            // The writing area is 9 in from each side, 15 below the frame's top and 11 above its
            // bottom; the left page gives x 21, y 34, width 275, height 331.
            return new RectInt(frame.x + 9, frame.y + 15, frame.width - 18, frame.height - 26);
        }

        public static PixelPaint Page(bool left)
        {
            PixelPaint o = new(PageW, PageH);
            for (int X = 0; X < PageW; X++)
            {
                // outer and gutter are the column's distances to the outer edge and the gutter,
                // mirrored so the right page's outer edge is at column 322.
                int outer = left ? X : 322 - X;
                int gutter = 322 - outer;
                // Rows above Top stay clear, which shapes the page's curved top corners.
                for (int Y = Top(outer, gutter); Y < PageH; Y++)
                {
                    // the outer edge is sharp, the gutter shaded and dithered
                    Color32 ink = PixelUI.Paper;
                    if (outer < 2) ink = PixelUI.PageEdge;
                    else if (gutter < 3) ink = PixelUI.PaperShade;
                    else if (gutter == 3) ink = (Y & 1) == 1 ? PixelUI.PaperShade : PixelUI.Paper;
                    else if (gutter == 4) ink = (Y & 1) == 0 ? PixelUI.PaperShade : PixelUI.Paper;
                    o.Set(X, Y, ink);
                }
            }

            RectInt frame = Frame(left);
            string[] corner = PixelArt.PageCorner;
            int th = corner[0].Length, tv = corner.Length;
            // The frame lines stop short of each end by the corner art's size, and the four
            // corners are drawn with the same rows flipped into place.
            o.HLine(frame.x + th, frame.y, frame.width - 2 * th, PixelUI.PaperDeep);
            o.HLine(frame.x + th, frame.yMax - 1, frame.width - 2 * th, PixelUI.PaperDeep);
            o.VLine(frame.x, frame.y + tv, frame.height - 2 * tv, PixelUI.PaperDeep);
            o.VLine(frame.xMax - 1, frame.y + tv, frame.height - 2 * tv, PixelUI.PaperDeep);
            Strip(o, corner, frame.x, frame.y, false, false);
            Strip(o, corner, frame.xMax - th, frame.y, true, false);
            Strip(o, corner, frame.x, frame.yMax - tv, false, true);
            Strip(o, corner, frame.xMax - th, frame.yMax - tv, true, true);
            return o;
        }

        // ----- the book that stays across flips -----
        //
        // The left half is drawn, then its outer side and its bottom are
        // mirrored onto the right half.
        public static PixelPaint Base()
        {
            // floor is the row where the bottom corner art starts.
            PixelPaint o = new(BookW, BookH);
            string[] side = PixelArt.BookSide;
            string[] corner = PixelArt.BookCorner;
            string[] gutter = PixelArt.BookGutter;
            int floor = 374;

            Strip(o, side, 0, 10);
            for (int y = 10 + side.Length; y < floor; y++)
                Strip(o, new[] { "cggjjdd" }, 0, y);
            Strip(o, corner, 0, floor);

            int gutterX = Spine - gutter[0].Length / 2;
            for (int j = 0; j < corner.Length; j++)
            {
                string row = corner[j];
                char last = row[row.Length - 1];
                // Only corner rows at or below row PageH are carried across.
                if (floor + j < PageH) continue;
                for (int x = row.Length; x < gutterX; x++)
                    if (Letters.TryGetValue(last, out Color32 colour)) o.Set(x, floor + j, colour);
            }

            // The gutter art is centred on the spine and starts at row PageH.
            Strip(o, gutter, gutterX, PageH);
            // A PaperDeep line runs down the spine from row 10 to the page bottom.
            for (int y = 10; y < PageH; y++) o.Set(Spine, y, PixelUI.PaperDeep);

            for (int y = 0; y < BookH; y++)
                for (int x = 0; x < Spine; x++)
                    if (o.Get(x, y).a > 0 && (x < 7 || y >= floor))
                        o.Set(BookW - 1 - x, y, o.Get(x, y));
            return o;
        }

        // ----- around it -----

        public static PixelPaint CoverFront()
        {
            // The canvas is CoverW by CoverH; base0 is the first row below the cover, where the
            // page block shows.
            PixelPaint o = new(337, 416);

            // The page block under the cover.
            int base0 = 408;
            // The page block starts 4 rows above base0 and is drawn first, so the cover drawn next
            // lies over its top.
            o.Fill(Margin - 3, base0 - 4, Spine, 11, PixelUI.PageStack);
            o.HLine(Margin - 3, base0 + 2, Spine, PixelUI.PageEdge);
            o.HLine(Margin - 3, base0 + 6, Spine, PixelUI.Binding);
            o.Frame(Margin - 4, base0 - 4, 332, 12, PixelUI.Black, 2);

            int w = 337;
            o.Slab(0, 0, w, base0, PixelUI.Cover, 3);
            // The spine strip down the left: a darker band 22 wide, the spine colour inside it,
            // and a black line at column 18.
            o.Fill(1, 1, 22, base0 - 2, PixelUI.CoverDeep);
            o.Fill(3, 1, 15, base0 - 2, PixelUI.CoverSpine);
            o.HLine(23, 1, 311, PixelUI.CoverDeep);
            o.VLine(18, 1, base0 - 2, PixelUI.Black);
            for (int i = 1; i <= 3; i++)
            {
                // Bands across the spine at a quarter, half and three quarters of the cover's
                // height: 102, 204 and 306 for base0 408.
                int y = base0 * i / 4;
                o.HLine(3, y, 15, PixelUI.CoverDeep);
                o.HLine(3, y + 1, 15, PixelUI.Cover);
            }
            // The tooled frame sits 32 from the left, past the spine strip, and 14 from the top,
            // with the black outline drawn last over the edges.
            Tooling(o, 32, 14, 291, base0 - 28);
            o.Frame(0, 0, w, base0, PixelUI.Black, 3);
            return o;
        }

        private static void Tooling(PixelPaint p, int x, int y, int w, int h)
        {
            string[] corner = PixelArt.CoverCorner;
            int th = corner[0].Length, tv = corner.Length;
            // The same line-and-corner frame as Page, in the cover tool colour and with the
            // cover's corner art.
            p.HLine(x + th, y, w - 2 * th, PixelUI.CoverTool);
            p.HLine(x + th, y + h - 1, w - 2 * th, PixelUI.CoverTool);
            p.VLine(x, y + tv, h - 2 * tv, PixelUI.CoverTool);
            p.VLine(x + w - 1, y + tv, h - 2 * tv, PixelUI.CoverTool);
            Strip(p, corner, x, y);
            Strip(p, corner, x + w - th, y, flipX: true);
            Strip(p, corner, x, y + h - tv, flipY: true);
            Strip(p, corner, x + w - th, y + h - tv, flipX: true, flipY: true);
        }

        public static PixelPaint CoverInside()
        {
            PixelPaint o = new(337, 416);
            int base0 = 408;
            // The inside of the cover: a binding-coloured board with a shaded panel 6 pixels in,
            // outlined in PaperDeep and edged in black like the front.
            o.Slab(0, 0, 337, base0, PixelUI.Binding, 3);
            o.Fill(6, 6, 325, base0 - 12, PixelUI.PaperShade);
            o.Frame(6, 6, 325, base0 - 12, PixelUI.PaperDeep, 1);
            o.Frame(0, 0, 337, base0, PixelUI.Black, 3);
            return o;
        }
    }
}
