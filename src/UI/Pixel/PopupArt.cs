/*
 * Draws pixel-art popups as new PixelPaint images: region and area banners, quest cards hung from
 * a wax seal, objective and item toasts, and the combat-lane picture and poses for tips and hints.
 * Each image is built from an elapsed time t, and a paired Pose function gives the offset, tilt
 * and visibility for the same t, so a caller draws the image and places it on one clock. Spring
 * and Swing give the overshoot and sway behind most motion, and Ease gives the smooth starts and
 * stops. Seal, Broken, Wreath and Hanging stack onto the quest card, while Tack, Blob and Struck
 * decorate the toasts. Scatter and jitter come from PixelPaint.Hash keyed by seeds and coordinates
 * rather than a random generator.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// Manuscript ornament for the little popups: the border, the seal and
    /// the rolled paper, with every change of state played as a flourish.
    /// </summary>
    public static partial class PopupArt
    {
        /// <summary>
        /// Ring of panel colour, in pixels, left between the capital's ink box and its frame on
        /// every side; IlluminatedWidth and Illuminated both add it twice, so the two must agree.
        /// </summary>
        private const int IllumPad = 3;

        // ==================================================================
        // Motion. Everything is a pure function of (t, length).
        // ==================================================================

        public const float PassHold = 2.6f;
        /// <summary>
        /// Phase lengths in seconds of the t passed to the Pose and drawing functions: each popup
        /// holds for its Hold time and then plays its exit over the paired value, so PassLength is
        /// 2.6 + 0.5 = 3.1 s and CardLength is 5.2 + 0.4 = 5.6 s. SealAt is how long a quest card
        /// waits before its seal comes down.
        /// </summary>
        public const float PassFade = 0.5f;
        public const float Unroll = 0.7f;
        public const float AreaHold = 4.6f;
        public const float RollUp = 0.45f;
        public const float CardHold = 5.2f;
        public const float Lift = 0.4f;
        public const float SealAt = 0.45f;
        public const float ToastHold = 4.2f;
        public const float ToastOut = 0.35f;
        public const float ToastSettles = 1.1f;
        public const float TipOut = 0.45f;
        public const float TipSettles = 1.2f;

        /// <summary>
        /// Smoothstep: clamps t to 0..1 and returns 3t² − 2t³, flat at both ends; Ease(0.25) =
        /// 0.0625 × 2.5 = 0.15625 and Ease(0.5) = 0.5. Callers can pass any fraction of a phase,
        /// including values past either end.
        /// </summary>
        public static float Ease(float t)
        {
            t = Mathf.Clamp01(t); return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// The spring that overshoots and settles.
        /// </summary>
        public static float Spring(float t, float damping, float speed)
        {
            // At or before the start the value is 0, so callers pass a delayed time such as t −
            // 0.15 and that part stays at rest until then.
            if (t <= 0f) return 0f;
            // Damped angular frequency of an underdamped oscillator; damping must stay below 1 or
            // the square root is taken of a negative number. Every call in this class uses damping
            // from 0.38 to 0.55.
            float w = speed * Mathf.Sqrt(1f - damping * damping);
            // Step response that starts at 0, overshoots past 1 and rings down to 1; a higher
            // speed settles sooner and a higher damping overshoots less.
            return 1f - Mathf.Exp(-damping * speed * t)
                * (Mathf.Cos(w * t) + (damping * speed / w) * Mathf.Sin(w * t));
        }

        /// <summary>The decaying sway a hung thing carries once it has
        /// anchored.</summary>
        public static float Swing(float t, float damping, float speed)
        {
            // At or before the start the sway is at full strength, so a pose held at t ≤ 0 shows
            // its whole starting tilt.
            if (t <= 0f) return 1f;
            float w = speed * Mathf.Sqrt(1f - damping * damping);
            // Decaying cosine from 1 toward 0 that changes sign as it rings; callers multiply it
            // by a starting angle in degrees.
            return Mathf.Exp(-damping * speed * t) * Mathf.Cos(w * t);
        }

        /// <summary>
        /// Placement a Pose function returns for one moment: the offset and tilt to apply to the
        /// popup image and how far it is shown.
        /// </summary>
        public struct Pose
        {
            public float X, Y, Angle;   // pixels, screen space, degrees
            public float Shown;         // 0..1

            public Pose(float x, float y, float angle, float shown = 1f)
            {
                X = x;
                Y = y; 
                Angle = angle; 
                Shown = shown;
            }
        }

        /// <summary>
        /// One page of a tip: a heading, pairs of strings for its rows, and a callback that makes
        /// its picture when asked.
        /// </summary>
        public sealed class TipPage
        {
            public string Title;
            public (string, string)[] Rows;
            public Func<PixelPaint> Picture;
        }

        /// <summary>
        /// Chooses the quest card's heading; Failed also turns on the struck-out title and the
        /// breaking seal, and Completed the laurel wreath.
        /// </summary>
        public enum Card
        {
            Started = 0,
            Updated = 1,
            Completed = 2,
            Failed = 3,
        }

        /// <summary>
        /// Red ink in three shades, used by the seal, ribbons, diamonds and pen strokes; most
        /// shapes take the light shade on their upper left and the dark one for rims.
        /// </summary>
        public static readonly Color32 Rubric = new Color32(168, 50, 46, 255);
        public static readonly Color32 RubricLight = new Color32(200, 85, 64, 255);
        public static readonly Color32 RubricDark = new Color32(110, 31, 28, 255);
        /// <summary>
        /// Gold in three shades for the illuminated capital, leaves, tack and bevels.
        /// </summary>
        public static readonly Color32 Gilt = new Color32(199, 154, 75, 255);
        public static readonly Color32 GiltLight = new Color32(230, 194, 122, 255);
        public static readonly Color32 GiltDark = new Color32(138, 100, 42, 255);
        public static readonly Color32 PackDark = new Color32(51, 50, 61, 255);
        private static readonly Color32 Wood = new Color32(107, 58, 36, 255);
        private static readonly Color32 WoodLight = new Color32(142, 89, 48, 255);

        /// <summary>
        /// Nine-by-nine device stamped into the default seal: each '#' cell is pressed in dark wax
        /// and each '.' keeps the surface colour. Seal reads it as device[row][col], so any
        /// replacement needs nine rows of at least nine characters.
        /// </summary>
        private static readonly string[] Lily =
        {
            "....#....",
            "...###...",
            "...###...",
            ".#..#..#.",
            "###.#.###",
            ".#######.",
            "....#....",
            "..#####..",
            "...#.#...",
        };

        /// <summary>
        /// Colours for the lane chevrons in the combat picture: neutral lanes, the lane that meets
        /// an attack, the incoming attack, and the outline.
        /// </summary>
        private static readonly Color32 MarkUp = new Color32(244, 240, 230, 255);
        private static readonly Color32 MarkMet = new Color32(74, 208, 92, 255);
        private static readonly Color32 MarkComing = new Color32(224, 42, 30, 255);
        private static readonly Color32 MarkEdge = new Color32(20, 16, 16, 255);

        /// <summary>
        /// Returns a new paint flipped left to right and leaves the source untouched; column x of
        /// each row takes column W − 1 − x of the same row.
        /// </summary>
        public static PixelPaint Mirror(PixelPaint p)
        {
            var m = new PixelPaint(p.W, p.H);
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                    m.Px[y * p.W + x] = p.Px[y * p.W + p.W - 1 - x];
            return m;
        }

        // ==================================================================
        // Illuminated capital.
        // ==================================================================

        private static int Reach(string text, PixelFace face)
        {
            // Height above the baseline the text needs: the face's capital height, raised for any
            // character whose TopFor goes higher. Layouts place text at baseline minus this so
            // tall letters are not cut off.
            int top = face.Caps;
            foreach (char c in text) top = Mathf.Max(top, face.TopFor(c));
            return top;
        }

        public static int IlluminatedWidth(string letter, PixelFace face)
        {
            // Uses the same measure as Illuminated: ink width, the pad on both sides and a 2-pixel
            // frame on each side. A 10-pixel-wide letter gives 10 + 6 + 4 = 20, which is what
            // Illuminated returns for it.
            Glyphed(letter, face, out var ink);
            return ink.width + IllumPad * 2 + 4;
        }

        /// <summary>
        /// The letter alone, on its own page, with the ink's bounding box
        /// reported. A letter with no pixels reports a one-pixel box.
        /// </summary>
        private static PixelPaint Glyphed(string letter, PixelFace face, out RectInt ink)
        {
            // Canvas is the text's width and full height plus a 2-pixel margin; the letter is
            // drawn at (2, 2) in Gilt so every inked pixel is found by the scan below.
            int top = Reach(letter, face);
            var gp = new PixelPaint(PixelText.Width(letter, face) + 4, top + face.Under + 4);
            PixelText.Draw(gp, letter, face, 2, 2, Gilt);
            // Limits start inverted so the first inked pixel sets all four; if nothing is inked x1
            // stays −1.
            int x0 = gp.W, y0 = gp.H, x1 = -1, y1 = -1;
            for (int y = 0; y < gp.H; y++)
                for (int x = 0; x < gp.W; x++)
                    if (gp.Px[y * gp.W + x].a > 0)
                    {
                        x0 = Mathf.Min(x0, x); 
                        y0 = Mathf.Min(y0, y);
                        x1 = Mathf.Max(x1, x); 
                        y1 = Mathf.Max(y1, y);
                    }
            // The box is in this canvas's own coordinates, so callers shift by ink.x and ink.y to
            // place the visible pixels rather than the whole character cell.
            ink = x1 < 0 ? new RectInt(0, 0, 1, 1) : new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
            return gp;
        }

        /// <summary>
        /// Draws a drop capital into p with the outer frame's left edge at x and the letter on the
        /// given baseline, and returns the pixels used across, frame included, for the caller to
        /// indent the text after it.
        /// </summary>
        public static int Illuminated(PixelPaint p, string letter, PixelFace face, int x, int baseline)
        {
            var gp = Glyphed(letter, face, out var ink);

            int top = baseline - Reach(letter, face);
            // Shifts the glyph canvas so its first inked column lands at x + 2 + IllumPad: two
            // pixels for the frame, then the pad.
            int gx = x + 2 + IllumPad - ink.x;
            // Glyphed drew the letter 2 pixels into its canvas, so the canvas starts 2 rows above
            // the reach line.
            int gy = top - 2;

            // The panel is the glyph's own bounding box plus a ring of paper.
            int px = gx + ink.x - IllumPad, py = gy + ink.y - IllumPad;
            int X1 = gx + ink.xMax + IllumPad, Y1 = gy + ink.yMax + IllumPad;

            for (int yy = py; yy < Y1; yy++)
                for (int xx = px; xx < X1; xx++)
                {
                    int i = xx - px, j = yy - py;
                    // Diagonal lattice repeating every 6 pixels both ways; the +600 keeps i − j
                    // from going negative for panels up to 600 pixels tall, since % keeps the sign
                    // of its left side in C#. Where both diagonals cross the pixel becomes a gilt
                    // boss.
                    bool rule = (i + j) % 6 == 0 || (i - j + 600) % 6 == 0;
                    bool boss = (i + j) % 6 == 0 && (i - j + 600) % 6 == 0;
                    p.Set(xx, yy, boss ? Gilt : rule ? RubricDark : Rubric);
                }

            // A dark frame round the panel with a gilt bevel inside it.
            p.Frame(px - 2, py - 2, X1 - px + 4, Y1 - py + 4, PackDark, 0);
            // Bevel one pixel outside the panel: light along the top and left, dark along the
            // bottom and right, inside the 1-pixel dark frame.
            p.HLine(px - 1, py - 1, X1 - px + 2, GiltLight);
            p.VLine(px - 1, py - 1, Y1 - py + 2, GiltLight);
            p.HLine(px - 1, Y1, X1 - px + 2, GiltDark);
            p.VLine(X1, py - 1, Y1 - py + 2, GiltDark);

            // Drop-cap gradient: lighter on top, deeper at the foot.
            for (int yy = ink.y; yy <= ink.yMax; yy++)
            {
                // Fraction of the way down the ink box, with the Max guarding a one-row letter;
                // with 10 rows, row 3 gives 3/9 = 0.33 and takes the middle gilt.
                float f = (float)(yy - ink.y) / Mathf.Max(1, ink.height - 1);
                var c = f < 0.3f ? GiltLight : f < 0.75f ? Gilt : GiltDark;
                for (int xx = ink.x; xx <= ink.xMax; xx++)
                    if (gp.Px[yy * gp.W + xx].a > 0) 
                        gp.Px[yy * gp.W + xx] = c;
            }
            // Composites the recoloured letter over the panel with a dark outline, after the panel
            // and frame so the letter sits on top.
            HudArt.Outlined(p, gp, gx, gy, PackDark);
            return X1 - px + 4;
        }

        /// <summary>Text drawn with a clip at <paramref name="upTo"/>, so it
        /// can be revealed letter by letter.</summary>
        private static void Written(PixelPaint p, string text, PixelFace face,
            int x, int baseline, Color32 colour, int upTo = int.MaxValue)
        {
            // Renders the whole string into a scratch paint and blends it into p column by column;
            // upTo is an absolute x in p, so with x = 10 and upTo = 25 only the first 15 columns
            // appear. Raising upTo over time reveals the text left to right.
            int top = Reach(text, face);
            var full = new PixelPaint(PixelText.Width(text, face) + 4, top + face.Under + 2);
            PixelText.Draw(full, text, face, 0, 0, colour);
            // The scratch paint's top row is the reach line, so it is placed Reach above the
            // baseline.
            int top0 = baseline - top;
            for (int yy = 0; yy < full.H; yy++)
                for (int xx = 0; xx < Mathf.Min(full.W, upTo - x); xx++)
                    p.Blend(x + xx, top0 + yy, full.Px[yy * full.W + xx]);
        }

        /// <summary>A fixed scatter rather than a noise field, so there is
        /// no per-frame shimmer.</summary>
        private static bool Shown(int x, int y, float amount)
        {
            // True for a fixed set of coordinates that grows as amount grows; lowering amount over
            // time thins out a scatter of pixels without them flickering between frames.
            return PixelPaint.Hash(x, y, 91) < amount;

        }

        /// <summary>
        /// Samples n + 1 evenly spaced points, n being the longer axis span plus one, so
        /// neighbouring samples are under a pixel apart and leave no gaps; from (0, 0) to (11, −17)
        /// n is 18 and 19 points are set.
        /// </summary>
        public static void Line(PixelPaint p, float x0, float y0, float x1, float y1, Color32 c)
        {
            int n = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0))) + 1;
            for (int i = 0; i <= n; i++)
            {
                float u = (float)i / n;
                p.Set(Mathf.FloorToInt(Mathf.Lerp(x0, x1, u)), Mathf.FloorToInt(Mathf.Lerp(y0, y1, u)), c);
            }
        }

        // ==================================================================
        // Passing a region.
        // ==================================================================

        public static float PassLength => PassHold + PassFade;

        public static Pose PassPose(float t)
        {
            // Drops in from 14 pixels above on a spring and fades in over the first 0.2 s, so at t
            // = 0.1 it is half shown; after PassHold it rises 6 more pixels while fading out
            // across PassFade.
            float roll = Spring(t, 0.55f, 12f);
            float go = t > PassHold ? Ease((t - PassHold) / PassFade) : 0f;
            return new Pose(0f, (1f - roll) * -14f - go * 6f, 0f, Mathf.Clamp01(t * 5f) * (1f - go));
        }

        /// <summary>
        /// A slip of paper with the name, the region beneath it, a rule that
        /// grows between them and a small ornament at each end.
        /// </summary>
        public static PixelPaint Passing(string name, string region, float t)
        {
            // A missing name is shown as '?' so the width and drawing still have text to measure.
            name = string.IsNullOrEmpty(name) ? "?" : name;
            var headline = PixelArt.Caps;
            var body = PixelArt.Body;
            bool place = !string.IsNullOrEmpty(region);
            int nameW = PixelText.Width(name, headline), tagW = place ? PixelText.Width(region, body) : 0;
            // The 34 pixels of margin hold the end diamonds; the slip is 30 pixels tall with a
            // region line and 19 without.
            int w = Mathf.Max(nameW, tagW) + 34, h = place ? 30 : 19;
            var p = new PixelPaint(w, h);
            p.Slab(0, 0, w, h, PackDark, 1);
            p.Slab(1, 1, w - 2, h - 2, PixelUI.Paper, 1);
            p.HLine(2, 1, w - 4, PixelUI.PaperLight);
            p.HLine(2, h - 2, w - 4, PixelUI.PaperShade);

            // The rule grows out from the centre.
            int ws = Mathf.RoundToInt((nameW / 2 + 4) * Ease(t / PassFade));
            p.HLine(w / 2 - ws, 13, ws * 2, PixelUI.PaperDeep);

            // A small red diamond at each end.
            foreach (int dx in new[] { 7, w - 8 })
            {
                // Diamond centred at (dx, 8), seven pixels in from each end, lit on its top and
                // left and dark on its bottom and right.
                p.Set(dx, 7, Rubric);
                p.Set(dx - 1, 8, Rubric);
                p.Set(dx + 1, 8, RubricDark);
                p.Set(dx, 9, RubricDark);
                p.Set(dx, 8, RubricLight);
            }

            PixelText.Draw(p, name, headline, (w - nameW) / 2, 3, PixelUI.InkDark);
            if (place) PixelText.Draw(p, region, body, (w - tagW) / 2, 15, PixelUI.Ink);
            return PixelDraw.Shadowed(p, 2, 3, 110);
        }

        // ==================================================================
        // Entering an area.
        // ==================================================================

        public static float AreaLength => AreaHold + RollUp;

        public static Pose AreaPose(float t)
        {
            // Same shape as PassPose with a 30-pixel drop; after AreaHold it rolls up 14 pixels
            // over RollUp and fades only to 40 %, since shown ends at 1 − 0.6.
            float drop = Spring(t, 0.5f, 12f);
            float roll = t > AreaHold ? Ease((t - AreaHold) / RollUp) : 0f;
            return new Pose(0f, (1f - drop) * -30f - roll * 14f, 0f, 1f - roll * 0.6f);
        }

        /// <summary>
        /// Draws a vertical paper roll 10 pixels wide at x, with caps in the wood colours above and
        /// below; spin slides the three groove lines so the roll looks as though it turns.
        /// </summary>
        private static void Roller(PixelPaint p, int x, int y, int h, float spin)
        {
            // Ten column shades, dark edge to light centre and back, give the cylinder its
            // shading; the roll's width comes from this array's length.
            var shades = new[] { PackDark, PixelUI.PaperDeep, PixelUI.PaperShade,
                PixelUI.Paper, PixelUI.PaperLight, PixelUI.PaperLight,
                PixelUI.Paper, PixelUI.PaperShade, PixelUI.PaperDeep, PackDark };
            for (int i = 0; i < shades.Length; i++) p.VLine(x + i, y + 1, h - 2, shades[i]);

            for (int g = 0; g < 3; g++)
            {
                // Wraps g/3 + spin into 0..1 with a double modulo so negative spin works; g = 1
                // and spin = −0.5 give −0.167 % 1 = −0.167, then +1 and % 1 give 0.833 of the way
                // down.
                int gy = y + 3 + Mathf.RoundToInt((((g / 3f + spin) % 1f + 1f) % 1f) * (h - 6));
                p.HLine(x + 2, gy, shades.Length - 4, PixelUI.PaperDeep);
            }
            p.HLine(x + 1, y, shades.Length - 2, PackDark);
            p.HLine(x + 1, y + h - 1, shades.Length - 2, PackDark);

            for (int cap = 0; cap < 2; cap++)
            {
                // Top cap fills the 4 rows above y, the bottom cap the 4 rows from y + h.
                int capY = y + (cap == 0 ? -4 : h);
                p.Fill(x + 3, capY, 4, 4, Wood); 
                p.VLine(x + 3, capY, 4, WoodLight);
                p.Frame(x + 2, capY - 1, 6, 6, PackDark, 1);
            }
        }

        /// <summary>A quill: plume vane, shaft, nib.</summary>
        public static void Quill(PixelPaint p, float x, float y)
        {
            // Quill leaning up and right from its nib at (x, y); the butt is 11 pixels right and
            // 17 up.
            var tip = new Vector2(x, y);
            var butt = tip + new Vector2(11f, -17f);

            var axis = (butt - tip).normalized;
            var side = new Vector2(-axis.y, axis.x);
            // Vane covers the shaft from 30 % to its end in 4 % steps; its width rises and falls
            // as a sine up to 4.2 pixels, reaching −span on one side and only 0.7 span on the
            // other.
            for (float t = 0.30f; t <= 1f; t += 0.04f)
            {
                float span = Mathf.Sin(Mathf.PI * (t - 0.30f) / Unroll) * 4.2f;
                var at = Vector2.Lerp(tip, butt, t);
                for (float e = -span; e <= span * 0.7f; e += 0.5f)
                {
                    var q = at + side * e;
                    // Pixels within 0.9 of either side of the vane are the dark outline; the
                    // negative side is lit.
                    bool edge = e < -span + 0.9f || e > span * 0.7f - 0.9f;
                    p.Set(Mathf.FloorToInt(q.x), Mathf.FloorToInt(q.y),
                        edge ? PackDark : e < 0f ? PixelUI.PaperLight : PixelUI.Paper);
                }
            }
            // The shaft.
            Line(p, tip.x, tip.y, butt.x, butt.y, PixelUI.InkDark);

            // The nib - a single dark stroke at the point.
            p.Set(Mathf.FloorToInt(x), Mathf.FloorToInt(y), PackDark);
            p.Set(Mathf.FloorToInt(x) + 1, Mathf.FloorToInt(y) - 1, PackDark);
        }

        public static PixelPaint Area(string name, string region, float t)
        {
            // Wraps AreaRaw's image with the same shadow offsets the quest card uses.
            return PixelDraw.Shadowed(AreaRaw(name, region, t), 3, 4, 110);
        }

        /// <summary>
        /// Copies one atlas piece into its own paint at the origin so it can be flipped with Mirror
        /// before pasting.
        /// </summary>
        private static PixelPaint Kit(RectInt piece)
        {
            var p = new PixelPaint(piece.width, piece.height);
            p.Piece(piece, 0, 0, false);
            return p;
        }

        // ==================================================================
        // Quest cards, hung from a wax seal.
        // ==================================================================

        public static float CardLength => CardHold + Lift;

        /// <summary>
        /// Card tilt in degrees: −9 before the card starts, then a decaying swing back to level.
        /// </summary>
        private static float CardAngle(float t)
        {
            return t < 0f ? -9f : -9f * Swing(t, 0.22f, 9f);
        }

        /// <summary>
        /// Drops from height + 30 pixels above on a spring, fully shown and swinging; after
        /// CardHold it lifts back by the same distance over Lift, tilting to +4° and fading to
        /// half.
        /// </summary>
        public static Pose CardPose(float t, int height)
        {
            if (t > CardHold)
            {
                float go = Ease((t - CardHold) / Lift);
                return new Pose(0f, -go * (height + 30), go * 4f, 1f - go * 0.5f);
            }
            return new Pose(0f, (1f - Spring(t, 0.42f, 13f)) * -(height + 30), CardAngle(t), 1f);
        }

        public static void Seal(PixelPaint p, float cx, float cy, float r, float degrees, int seed)
        {
            // Default seal in the red wax colours with the Lily device.
            Seal(p, cx, cy, r, degrees, seed, Rubric, RubricLight, RubricDark, Lily);
        }

        /// <summary>A wax seal with a ragged rim, a cast shadow and a 9x9
        /// device pressed into its centre.</summary>
        public static void Seal(PixelPaint p, float cx, float cy, float r, float degrees, int seed,
            Color32 wax, Color32 waxLight, Color32 waxDark, string[] device)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            // Scans a square reaching 4 pixels past the radius, room for the ragged rim and its
            // shadow.
            int reach = Mathf.CeilToInt(r) + 4;
            int ox = Mathf.RoundToInt(cx), oy = Mathf.RoundToInt(cy);
            for (int y = -reach; y <= reach; y++)
                for (int x = -reach; x <= reach; x++)
                {
                    float fx = x;
                    float d = Mathf.Sqrt(fx * fx + y * y);
                    // Splits the full turn into 16 lobes measured from the seal's rotation, so the
                    // rim's bumps turn with it; the 4π added before the division and the double
                    // modulo keep the index in 0..15.
                    int lobe = (Mathf.RoundToInt((Mathf.Atan2(y, fx) - rad + Mathf.PI * 4f) / (Mathf.PI * 2f) * 16f) % 16 + 16) % 16;
                    // Each lobe's radius is r moved by (Hash − 0.5) × 0.2r, fixed by lobe and
                    // seed.
                    float edge = r + (PixelPaint.Hash(lobe, seed, 17) - 0.5f) * r * 0.2f;
                    // Ring up to 1.8 pixels past the rim, only toward the lower right, darkens
                    // whatever is already painted as a cast shadow; empty pixels stay empty.
                    if (d > edge && d <= edge + 1.8f && fx + y > 1f)
                    {
                        var under = p.Get(ox + x, oy + y);
                        if (under.a > 0) p.Set(ox + x, oy + y, PixelDraw.Darker(under));
                    }
                    else if (d <= edge)
                    {
                        var c = wax;
                        // Shading inside: a dark rim 1.3 pixels deep, a dark ring at 0.68 r, and a
                        // light band in the upper-left part of the outer area.
                        if (d > edge - 1.3f) c = waxDark;
                        else if (Mathf.Abs(d - r * 0.68f) < 0.6f) c = waxDark;
                        else if (d > r * 0.72f && fx + y < -r * 0.45f) c = waxLight;

                        // Rotates the pixel by the seal angle into device space, scaled so ±0.52 r
                        // spans the nine cells; with r = 17 a cell is about 1.96 pixels and the
                        // device about 17.7 across.
                        float u = (fx * cos + y * sin) / (r * 0.52f) * 4.5f + 4.5f;
                        float v = (-fx * sin + y * cos) / (r * 0.52f) * 4.5f + 4.5f;
                        int col = Mathf.FloorToInt(u), row = Mathf.FloorToInt(v);
                        // Only cells inside the grid are read, and a '#' presses the device in
                        // dark wax over any shading.
                        if (col >= 0 && row >= 0 && col < 9 && row < 9 && device[row][col] == '#')
                            c = waxDark;
                        p.Set(ox + x, oy + y, c);
                    }
                }
        }

        /// <summary>A seal cracking along a jagged line and falling apart
        /// into two halves, with chips flying out of the crack.</summary>
        public static void Broken(PixelPaint p, float cx, float cy, float r, float degrees, int seed, float since)
        {
            // Paints the intact seal once into a private square, centred at half, and builds both
            // halves from it by sampling.
            int size = Mathf.CeilToInt(r) * 2 + 12;
            float half = size * 0.5f;
            var whole = new PixelPaint(size, size);
            Seal(whole, half, half, r, degrees, seed);

            // Crack direction is Hash × 50 + 55 degrees, through a point offset from the centre by
            // (Hash − 0.5) × 0.3 r on each axis.
            float angle = (PixelPaint.Hash(seed, 4, 9) * 50f + 55f) * Mathf.Deg2Rad;
            var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var across = new Vector2(-along.y, along.x);
            var through = new Vector2(PixelPaint.Hash(seed, 5, 9) - 0.5f, PixelPaint.Hash(seed, 6, 9) - 0.5f) * r * 0.3f;

            // Piecewise-linear wiggle along the crack: a hashed height of (Hash − 0.5) × 3 at
            // every 2.5 pixels of distance, interpolated between.
            float Jag(float s)
            {
                float u = s / 2.5f;
                int k = Mathf.FloorToInt(u);
                float f = u - k;
                float a = (PixelPaint.Hash(k, seed, 21) - 0.5f) * 3f;
                float b = (PixelPaint.Hash(k + 1, seed, 21) - 0.5f) * 3f;
                return Mathf.Lerp(a, b, f);
            }
            // Signed distance across the jagged crack; its sign decides which half a point belongs
            // to.
            float Off(Vector2 q)
            {
                return Vector2.Dot(q - through, across) - Jag(Vector2.Dot(q - through, along));
            }

            // The crack runs across over the first 0.22 s and the halves start parting on a spring
            // at 0.24 s, so apart is 0 until then.
            float crack = Ease(since / 0.22f);
            float apart = Spring(since - 0.24f, 0.45f, 13f);
            // Half 0 shifts one way across the crack, half 1 the other way and 0.8 pixels down;
            // they turn by −3° and +2.5° at full parting.
            var shift = new[] { -across * 1.3f * apart, across * 1.3f * apart + new Vector2(0f, 0.8f * apart) };
            var tilt = new[] { -3f * apart, 2.5f * apart };
            var fissure = new Color32(58, 16, 14, 255);

            // Pass 0 darkens what lies under each half, pass 1 paints it.
            for (int pass = 0; pass < 2; pass++)
                for (int y = -size; y <= size; y++)
                    for (int x = -size; x <= size; x++)
                    {
                        var at = new Vector2(x, y);
                        for (int piece = 0; piece < 2; piece++)
                        {
                            float q = -tilt[piece] * Mathf.Deg2Rad;
                            // Inverse mapping: each destination pixel is moved back by the half's
                            // shift, plus (1, 2) in the shadow pass, and turned by −tilt to find
                            // its source in the whole seal, so a rotated half has no holes.
                            var s = at - shift[piece] - (pass == 0 ? new Vector2(1f, 2f) : Vector2.zero);
                            var local = new Vector2(s.x * Mathf.Cos(q) - s.y * Mathf.Sin(q),
                                s.x * Mathf.Sin(q) + s.y * Mathf.Cos(q));
                            var c = whole.Get(Mathf.FloorToInt(local.x + half), Mathf.FloorToInt(local.y + half));
                            if (c.a == 0) continue;

                            float off = Off(local);
                            // Once parted each half keeps only its side of the crack; before that
                            // only half 0 is drawn and it covers the whole seal.
                            if (apart > 0.02f && (off > 0f) != (piece == 1)) continue;
                            if (apart <= 0.02f && piece == 1) continue;

                            int px = Mathf.RoundToInt(cx) + x, py = Mathf.RoundToInt(cy) + y;
                            if (pass == 0)
                            {
                                var under = p.Get(px, py);
                                // The shadow skips pixels already in the three wax reds, so one
                                // half's shadow does not darken the other half.
                                if (under.a > 0 && !Same(under, Rubric) && !Same(under, RubricDark) && !Same(under, RubricLight))
                                    p.Set(px, py, PixelDraw.Darker(under));
                                continue;
                            }

                            // The crack front moves along the crack from −r to 1.2 r as crack goes
                            // 0 to 1; pixels behind it within 0.75 of the line take the fissure
                            // colour.
                            bool cracked = Vector2.Dot(local - through, along) < -r + crack * r * 2.2f;
                            if (cracked && Mathf.Abs(off) < 0.75f) c = fissure;
                            // Once parted, a 0.8-pixel fissure lines each broken edge, and the
                            // next 0.8 pixels are lit on one half only, chosen by the crack's
                            // direction.
                            if (apart > 0.02f)
                            {
                                float gap = Mathf.Abs(off);
                                if (gap < 0.8f) c = fissure;
                                else if (gap < 1.6f && (piece == 1 ? across.x + across.y < 0f : across.x + across.y > 0f))
                                    c = RubricLight;
                            }
                            // Hairline branches show only while the halves are at most 0.6 of the
                            // way through their spring travel.
                            if (cracked && apart <= 0.6f)
                            {
                                // Two hairline branches off the main crack.
                                for (int b = 0; b < 2; b++)
                                {
                                    // Each branch starts at a hashed point on the jagged crack and
                                    // heads off at a diagonal, one to each side, for up to 0.35 r
                                    // with a small sine wiggle.
                                    float from = (PixelPaint.Hash(b, seed, 31) - 0.5f) * r;
                                    var root = through + along * from + across * Jag(from);
                                    var dir = (along * (b == 0 ? 0.5f : -0.5f) + across * (b == 0 ? 1f : -1f)).normalized;
                                    var d = local - root;
                                    float ahead = Vector2.Dot(d, dir);
                                    float aside = Vector2.Dot(d, new Vector2(-dir.y, dir.x));
                                    if (ahead > 0f && ahead < r * 0.35f && Mathf.Abs(aside - Mathf.Sin(ahead * 0.8f) * 0.6f) < 0.5f)
                                        c = RubricDark;
                                }
                            }
                            p.Set(px, py, c);
                        }
                    }

            // Seven chips fly for 0.8 s after the halves start parting: each starts on the crack,
            // moves sideways by its hashed push and falls as 140 × flying², 35 pixels at flying =
            // 0.5, while the share still shown shrinks to none.
            float flying = since - 0.24f;
            if (flying > 0f && flying < 0.8f)
            {
                for (int n = 0; n < 7; n++)
                {
                    float s = (PixelPaint.Hash(n, seed, 41) - 0.5f) * r * 1.6f;
                    var from = through + along * s + across * Jag(s);
                    float push = (PixelPaint.Hash(n, seed, 42) - 0.5f) * 14f;
                    float fx = cx + from.x + across.x * push * flying;
                    float fy = cy + from.y + across.y * push * flying + 140f * flying * flying;
                    if (Shown(n, seed, 1f - flying / 0.8f))
                    {
                        p.Set(Mathf.RoundToInt(fx), Mathf.RoundToInt(fy), n % 2 == 0 ? Rubric : RubricDark);
                        if (n % 3 == 0) p.Set(Mathf.RoundToInt(fx) + 1, Mathf.RoundToInt(fy), RubricDark);
                    }
                }
            }
        }

        /// <summary>
        /// Compares colour channels only; alpha is ignored.
        /// </summary>
        private static bool Same(Color32 a, Color32 b)
        {
            return a.r == b.r && a.g == b.g && a.b == b.b;
        }

        /// <summary>A ribbon hanging from a point, curling towards its
        /// notched end.</summary>
        public static void Hanging(PixelPaint p, float x, float y, float length, float lean, float curl)
        {
            // Walks the ribbon's centre line in half-pixel steps from (x, y), heading at 90 + lean
            // degrees, toward +y when lean is 0; curl degrees are added in proportion to
            // (s/length)², so the end bends most.
            var at = new Vector2(x, y);
            float heading = 90f + lean;
            for (float s = 0f; s < length; s += 0.5f)
            {
                float a = (heading + curl * (s / length) * (s / length)) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var side = new Vector2(-dir.y, dir.x);
                // Over the last 6 pixels the notch half-width grows from 0 to 3, cutting a V into
                // the 6-pixel-wide ribbon; cut pixels are skipped and those next to the cut are
                // dark.
                float notch = Mathf.Max(0f, (s - (length - 6f)) / 6f) * 3f;
                for (float h = -3f; h <= 3f; h += 0.5f)
                {
                    if (Mathf.Abs(h) < notch) continue;
                    var q = at + side * h;
                    Color32 c;
                    if (Mathf.Abs(h) > 2.4f || (notch > 0f && Mathf.Abs(h) < notch + 0.6f)) c = RubricDark;
                    else c = h < -1.2f ? RubricLight : Rubric;
                    p.Set(Mathf.FloorToInt(q.x), Mathf.FloorToInt(q.y), c);
                }
                at += dir * 0.5f;
            }
        }

        /// <summary>A laurel wreath that grows leaf by leaf round the seal,
        /// tied with two ribbons at the foot.</summary>
        public static void Wreath(PixelPaint p, float cx, float cy, float radius, float grown)
        {
            // Side −1 and +1 mirror the wreath about straight down (90°); leaf n sits 20 + 19n
            // degrees from the bottom, so seven leaves span 20° to 134°.
            for (int side = -1; side <= 1; side += 2)
            {
                // grown of 0..1 maps to 0..7 leaves; the stem is drawn 0.4 of a leaf step past the
                // last grown leaf.
                float leaves = grown * 7f;
                for (float s = 0f; s < Mathf.Min(leaves, 7f) + 0.4f; s += 0.08f)
                {
                    float a = (90f + side * (20f + s * 19f)) * Mathf.Deg2Rad;
                    p.Set(Mathf.FloorToInt(cx + Mathf.Cos(a) * radius), Mathf.FloorToInt(cy + Mathf.Sin(a) * radius), GiltDark);
                }
                for (int n = 0; n < 7; n++)
                {
                    // Each leaf springs in during its own step: leaf 2 starts when leaves passes
                    // 2, sized by Spring(f × 0.4).
                    float f = Mathf.Clamp01(leaves - n);
                    if (f <= 0f) continue;
                    float g = Spring(f * 0.4f, 0.4f, 16f);
                    float a = (90f + side * (20f + n * 19f)) * Mathf.Deg2Rad;
                    var stem = new Vector2(cx + Mathf.Cos(a) * radius, cy + Mathf.Sin(a) * radius);
                    var tangent = new Vector2(Mathf.Sin(a) * side, -Mathf.Cos(a) * side);
                    var outward = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    // Two leaves at each stem point, one leaning outward and one inward.
                    foreach (float lean in new[] { 1f, -0.8f })
                        Leaf(p, stem, (tangent + outward * lean).normalized, 8f * g, 2.6f * g);
                }
            }
            // The knot, two ribbons and two bows appear at the foot of the circle as soon as
            // anything has grown.
            if (grown > 0f)
            {
                int kx = Mathf.RoundToInt(cx);
                int ky = Mathf.RoundToInt(cy + radius);
                Hanging(p, kx - 1, ky + 1, 10f, 22f, 12f);
                Hanging(p, kx + 1, ky + 1, 9f, -20f, -12f);
                foreach (int s in new[] { -1, 1 })
                {
                    p.Fill(kx + s * 4 - 2, ky - 2, 5, 5, Rubric);
                    p.Frame(kx + s * 4 - 2, ky - 2, 5, 5, RubricDark, 1);
                    p.Set(kx + s * 4 - 1, ky - 1, RubricLight);
                }
                p.Fill(kx - 1, ky - 1, 3, 3, RubricDark);
            }
        }

        /// <summary>
        /// Lens-shaped leaf along dir: half-width follows a sine from 0 at the stem to width at
        /// mid-length and back, with a 0.7-pixel dark outline and a dark midrib past the first
        /// pixel; the Max guard stops a zero length dividing by zero.
        /// </summary>
        private static void Leaf(PixelPaint p, Vector2 stem, Vector2 dir, float length, float width)
        {
            var side = new Vector2(-dir.y, dir.x);
            for (float s = 0f; s <= length; s += 0.35f)
            {
                float w = width * Mathf.Sin(Mathf.PI * s / Mathf.Max(0.1f, length));
                for (float d = -w - 0.7f; d <= w + 0.7f; d += 0.35f)
                {
                    var q = stem + dir * s + side * d;
                    var c = Mathf.Abs(d) > w ? GiltDark
                        : Mathf.Abs(d) < 0.4f && s > 1f ? GiltDark
                        : d < 0f ? GiltLight : Gilt;
                    p.Set(Mathf.FloorToInt(q.x), Mathf.FloorToInt(q.y), c);
                }
            }
        }

        /// <summary>A red pen stroke across a line, drawn out to
        /// <paramref name="drawn"/> of its length.</summary>
        public static void Struck(PixelPaint p, int x, int y, int length, float drawn, int seed)
        {
            // Nothing is drawn at zero or negative progress; the pen blot at the start shows as
            // soon as there is any.
            if (drawn <= 0f) return;
            // Draws only the first n columns of a fixed path: u is measured against the full
            // length, so the stroke extends without changing shape; length 100 at drawn 0.5 draws
            // columns 0 to 49.
            int n = Mathf.RoundToInt(length * drawn);
            // Overall rise across the stroke is −3 − 3 × Hash pixels, plus two sine wobbles keyed
            // to seed.
            float slope = -3f - PixelPaint.Hash(seed, 7, 3) * 3f;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / length;
                float wobble = Mathf.Sin(u * 7.5f + seed) * 0.9f + Mathf.Sin(u * 19f + seed * 2) * 0.35f;
                int yy = y + Mathf.RoundToInt(slope * u + wobble);
                // body thickens the stroke to two rows through most of it and three near the
                // middle, tapering at both ends.
                float body = Mathf.Sin(Mathf.PI * Mathf.Clamp01(u * 1.1f));
                p.Set(x + i, yy, RubricDark);
                if (body > 0.35f && u < 0.92f) p.Set(x + i, yy + 1, Rubric);
                if (body > 0.85f && PixelPaint.Hash(i / 3, seed, 11) > 0.4f) p.Set(x + i, yy - 1, Rubric);
            }
            p.Fill(x - 1, y - 1, 2, 3, RubricDark);
            p.Set(x - 2, y, Rubric);
        }

        public static PixelPaint QuestCard(Card kind, string title, string line, float t, int seed = 7)
        {
            return PixelDraw.Shadowed(CardRaw(kind, title, line, t, seed), 3, 4, 110);
        }

        private static PixelPaint CardRaw(Card kind, string title, string line, float t, int seed)
        {
            var display = PixelArt.Display;
            var caps = PixelArt.Caps;
            var script = PixelArt.Script;
            string head;
            // Any kind other than the three named ones gets the failed heading.
            switch (kind)
            {
                case Card.Completed: head = "Quest completed"; break;
                case Card.Updated: head = "Quest updated"; break;
                case Card.Started: head = "New quest"; break;
                default: head = "Quest failed"; break;
            }
            var rule = PixelArt.Flourish;
            int headW = PixelText.Width(head, caps);
            int titleW = PixelText.Width(title, display);
            // The script line is limited to 260 pixels, and PixelText.Draw is given that width
            // below.
            int lineW = string.IsNullOrEmpty(line) ? 0 : Mathf.Min(PixelText.Width(line, script), 260);
            // 84 pixels of margin around the widest of the title, the line, and the heading with
            // its two flourishes and 16 pixels of gaps.
            int w = Mathf.Max(Mathf.Max(titleW, headW + 2 * rule.width + 16), lineW) + 84;
            int h = 22 + caps.Caps + 8 + display.Caps + display.Under + (lineW > 0 ? 6 + script.Line : 0) + 10;
            // Canvas adds 46 pixels on the left for the seal and wreath, 30 above, 10 on the right
            // and 60 below for the ribbons, with the note at (46, 30).
            var p = new PixelPaint(46 + w + 10, 30 + h + 60);
            int nx = 46, ny = 30;
            PixelDraw.Note(p, nx, ny, w, h, true, false);
            PixelDraw.Age(p, seed, 1f);

            // Text is centred in the note to the right of a 22-pixel strip on its left edge.
            int mid = nx + 22 + (w - 22) / 2;
            int y = ny + 14;
            Written(p, head, caps, mid - headW / 2, y + caps.Caps, kind == Card.Failed ? RubricDark : Rubric);
            p.Piece(rule, mid - headW / 2 - rule.width - 6, y + caps.Caps / 2 - rule.height / 2 + 1, false);
            // The right flourish is the same atlas piece flipped.
            p.Paste(Mirror(Kit(rule)), mid + headW / 2 + 7, y + caps.Caps / 2 - rule.height / 2 + 1);
            y += caps.Caps + 8;
            Written(p, title, display, mid - titleW / 2, y + display.Caps, PixelUI.InkDark);
            // A failed card's title is struck through once the seal has been down 0.55 s, over
            // Lift seconds.
            if (kind == Card.Failed)
                Struck(p, mid - titleW / 2 - 4, y + display.Caps / 2 + 3, titleW + 8,
                    Mathf.Clamp01((t - SealAt - 0.55f) / Lift), seed);
            y += display.Caps + display.Under;
            if (lineW > 0)
                PixelText.Draw(p, line, script, mid - lineW / 2, y + 6, PixelUI.Ink, lineW + 2, PixelText.Align.Middle);

            float since = t - SealAt;
            // Before SealAt the card is text only; everything below is the seal and what hangs
            // from it.
            if (since <= 0f) return p;

            // Seal sits 6 pixels into the note's left edge at half height, turned by a per-seed
            // (Hash − 0.5) × 50 degrees.
            float sx = nx + 6f, sy = ny + h * 0.5f;
            float spin = (PixelPaint.Hash(seed, 1, 3) - 0.5f) * 50f;
            float land = Mathf.Clamp01(since / 0.12f);
            float after = since - 0.12f;
            // The seal falls over 0.12 s, shrinking from 2.1 times to full size along land², and
            // turns from −35° to the seed angle; on landing it squashes to 0.86 and springs back,
            // and after 0.5 s the squash is cut to 1.
            float scale = land < 1f
                ? Mathf.Lerp(2.1f, 1f, land * land)
                : 1f - 0.14f * Swing(after, 0.35f, 30f) * (after < 0.5f ? 1f : 0f);
            float turn = land < 1f ? Mathf.Lerp(-35f, 0f, land) : 0f;

            if (land >= 1f)
            {
                float hang = Mathf.Clamp01(after / 0.25f);
                // Ribbon sway runs against the card's tilt read 0.12 s later, with a slow sine
                // added so they never hang still.
                float sway = -CardAngle(t - 0.12f) * 1.6f + Mathf.Sin(t * 1.9f + seed) * 3f;
                // Ribbon lengths spring out over 0.25 s after landing, settling at 52 and 44
                // pixels.
                Hanging(p, sx - 4f, sy + 6f, 18f + 34f * Spring(hang, 0.5f, 12f), 10f + sway, sway * 1.5f);
                Hanging(p, sx + 4f, sy + 6f, 16f + 28f * Spring(hang, 0.5f, 12f), -8f + sway * 0.8f, sway);
            }
            // The wreath starts growing 0.05 s after landing and is full a second later.
            if (kind == Card.Completed && land >= 1f)
                Wreath(p, sx, sy, 24f, Mathf.Clamp01((after - 0.05f) / 1f));

            // While the seal is still coming down it casts a shadow.
            if (land < 1f)
            {
                // The falling seal casts its shape offset down-right by (scale − 1) × 10 pixels,
                // 11 at the start; only painted pixels are darkened.
                int lift = Mathf.RoundToInt((scale - 1f) * 10f);
                var shadow = new PixelPaint(p.W, p.H);
                Seal(shadow, sx, sy, 17f * scale, spin + turn, seed);
                for (int yy = 0; yy < p.H; yy++)
                    for (int xx = 0; xx < p.W; xx++)
                    {
                        var under = p.Get(xx + lift, yy + lift);
                        if (shadow.Px[yy * p.W + xx].a > 0 && under.a > 0)
                            p.Set(xx + lift, yy + lift, PixelDraw.Darker(under));
                    }
            }

            // Failed cards break the seal 0.35 s after landing, with the break's own clock
            // starting at zero there.
            if (kind == Card.Failed && after > 0.35f)
                Broken(p, sx, sy, 17f * scale, spin + turn, seed, after - 0.35f);
            else
                Seal(p, sx, sy, 17f * scale, spin + turn, seed);

            // A burst of wax drops as the seal lands.
            if (land >= 1f && after < 0.35f)
            {
                // Nine drops move out from radius 19 to 19 + 6 + 10 × Hash pixels over 0.35 s
                // while the share still shown falls to a tenth.
                float burst = Ease(after / 0.35f);
                for (int n = 0; n < 9; n++)
                {
                    float a = PixelPaint.Hash(n, seed, 7) * Mathf.PI * 2f;
                    float d = 19f + burst * (6f + PixelPaint.Hash(n, seed, 8) * 10f);
                    int bx = Mathf.RoundToInt(sx + Mathf.Cos(a) * d);
                    int by = Mathf.RoundToInt(sy + Mathf.Sin(a) * d);
                    if (Shown(n, seed, 1f - burst * 0.9f))
                    {
                        p.Set(bx, by, Rubric);
                        if (n % 3 == 0) p.Set(bx + 1, by, RubricDark);
                    }
                }
            }
            return p;
        }

        // ==================================================================
        // Toasts: objectives and items.
        // ==================================================================

        public static float ToastLength => ToastHold + ToastOut;

        /// <summary>
        /// fromLeft makes dir −1, so the toast enters from and leaves toward the left by its width
        /// plus 10; it tilts up to 7° on arrival, swinging level, and 4° as it leaves.
        /// </summary>
        public static Pose ToastPose(float t, int width, bool fromLeft)
        {
            float dir = fromLeft ? -1f : 1f;
            if (t > ToastHold)
            {
                float go = Ease((t - ToastHold) / ToastOut);
                return new Pose(dir * go * (width + 10), 0f, dir * go * 4f, 1f);
            }
            float come = Spring(t, 0.45f, 13f);
            return new Pose(dir * (1f - come) * (width + 10), 0f, dir * -7f * Swing(t, 0.28f, 12f), 1f);
        }

        /// <summary>
        /// Polynomial string hash starting at 17 with multiplier 31, kept to the low 16 bits so the
        /// seed is never negative; null hashes like an empty string to 17, and "A" gives 17 × 31 +
        /// 65 = 592.
        /// </summary>
        private static int SeedOf(string s)
        {
            int seed = 17;
            foreach (char c in s ?? "") seed = seed * 31 + c;
            return seed & 0xFFFF;
        }

        /// <summary>A brass tack, with a shadow that closes in as it is
        /// pushed home.</summary>
        public static void Tack(PixelPaint p, int x, int y, float pushed = 1f)
        {
            // The head and its shadow share this radius, 6.1 pixels unpushed and 3.6 fully pushed,
            // and the shadow's offset drops from 4 pixels to 1.
            float radius = 3.6f + (1f - Mathf.Clamp01(pushed)) * 2.5f;
            int lift = Mathf.RoundToInt((1f - Mathf.Clamp01(pushed)) * 3f);
            // The shadow is painted first so the head covers it, and only pixels already painted
            // are darkened.
            for (int dy = -7; dy <= 7; dy++)
                for (int dx = -7; dx <= 7; dx++)
                {
                    int sx = x + dx + 1 + lift, sy = y + dy + 1 + lift;
                    if (Mathf.Sqrt(dx * dx + dy * dy) <= radius && p.Get(sx, sy).a > 0)
                        p.Set(sx, sy, PixelDraw.Darker(p.Get(sx, sy)));
                }
            for (int dy = -7; dy <= 7; dy++)
                for (int dx = -7; dx <= 7; dx++)
                {
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > radius) continue;
                    var c = d > radius - 0.9f ? GiltDark : dx + dy < -1 ? GiltLight : Gilt;
                    // One bright glint pixel just up and left of the centre.
                    if (dx == -1 && dy == -1) c = new Color32(251, 236, 196, 255);
                    p.Set(x + dx, y + dy, c);
                }
        }

        public static PixelPaint Objective(string quest, string text, bool done, int progress, int needed, float t)
        {
            var script = PixelArt.Script;
            var tag = PixelArt.BookmarkTag;
            int seed = SeedOf(text);
            // A counter such as "2/5" only for unfinished objectives needing more than one step.
            string count = !done && needed > 1 ? progress + "/" + needed : null;
            int textW = Mathf.Max(PixelText.Width(quest ?? "", PixelArt.Body), PixelText.Width(text, script));
            int countW = count != null ? PixelText.Width(count, PixelArt.Body) + 12 : 0;
            int bx = 30, by = 11;
            // Text starts at x = 50, seven pixels past the 13-pixel check box at x = 30.
            int tx = bx + 13 + 7;
            int w = tx + textW + countW + 6 + 8;
            var p = new PixelPaint(w, 36);
            PixelDraw.Slice(p, tag, 0, 0, w, 35, 8, 4, 6, 9);
            PixelDraw.Age(p, seed, 1f);
            // The tack is pressed in on a spring starting 0.12 s in.
            Tack(p, 18, 16, Spring(t - 0.12f, 0.4f, 20f));

            // A hand-drawn check box.
            for (int i = 0; i < 12; i++)
            {
                // Box edges are 12 pixels long; a few hashed steps are pushed one pixel in, a
                // pattern fixed by the text's seed.
                int wob = PixelPaint.Hash(i, seed, 2) > 0.8f ? 1 : 0;
                p.Set(bx + i, by + wob * (i % 5 == 0 ? 1 : 0), PixelUI.InkDark);
                p.Set(bx + i + 1, by + 12 - wob * (i % 4 == 0 ? 1 : 0), PixelUI.InkDark);
                p.Set(bx + wob * (i % 6 == 0 ? 1 : 0), by + i + 1, PixelUI.InkDark);
                p.Set(bx + 12, by + i, PixelUI.InkDark);
            }

            PixelText.Draw(p, quest ?? "", PixelArt.Body, tx, 6, PixelUI.InkFaint);
            PixelText.Draw(p, text, script, tx, 16, done ? PixelUI.Ink : PixelUI.InkDark);

            if (done)
            {
                // The tick starts at 0.4 s and takes 0.22 s; n counts how many of its 10 points
                // are drawn, rounded up so the first appears at once.
                float tick = Mathf.Clamp01((t - 0.4f) / 0.22f);
                var stroke = new (int x, int y)[]
                {
                    (2, 6), (3, 7), (4, 8), (5, 9), (6, 8),
                    (7, 6), (8, 4), (9, 2), (10, 0), (11, -1),
                };
                int n = Mathf.CeilToInt(tick * stroke.Length);
                if (n > 0) p.Fill(bx + 1, by + 5, 2, 2, PackDark);
                for (int i = 0; i < n; i++)
                {
                    p.Set(bx + stroke[i].x, by + stroke[i].y, PackDark);
                    p.Set(bx + stroke[i].x, by + stroke[i].y + 1, PixelUI.InkDark);
                }

                // Then a red line through the finished text.
                float cross = Mathf.Clamp01((t - 0.65f) / 0.3f);
                // The strike-through starts at 0.65 s and covers the text width plus 3 over 0.3 s,
                // with a slight sine wobble.
                int len = Mathf.RoundToInt((PixelText.Width(text, script) + 3) * cross);
                int ly = 16 + script.Caps / 2 + 1;
                for (int i = 0; i < len; i++)
                {
                    int dy = Mathf.RoundToInt(Mathf.Sin(i * 0.35f + seed) * 0.7f);
                    p.Set(tx - 2 + i, ly + dy, Rubric);
                    if (i % 7 < 3) p.Set(tx - 2 + i, ly + dy + 1, RubricDark);
                }
            }
            else if (count != null)
            {
                // The counter sits 6 pixels after the wider of the two text lines, in a holder
                // countW − 4 wide.
                int cx = tx + textW + 6;
                PixelDraw.Slice(p, PixelArt.HolderSmall, cx, 13, countW - 4, PixelArt.Body.Caps + 8, 4);
                PixelDraw.Sunken(p, new RectInt(cx + 1, 14, countW - 6, PixelArt.Body.Caps + 6));
                PixelText.Draw(p, count, PixelArt.Body, cx + 4, 17, PixelUI.InkDark);
            }
            return PixelDraw.Shadowed(p, 2, 3, 110);
        }

        /// <summary>A wobbly red wax blob carrying a short label.</summary>
        public static void Blob(PixelPaint p, int cx, int cy, string text, float size, int seed)
        {
            int textW = PixelText.Width(text, PixelArt.Body);
            // Ellipse sized by the label: half-width is half the text plus 4, half-height 6.5,
            // both scaled by size, which callers spring past 1.
            float rx = (textW * 0.5f + 4f) * size;
            float ry = 6.5f * size;
            for (int y = -9; y <= 9; y++)
                for (int x = -(int)rx - 3; x <= (int)rx + 3; x++)
                {
                    float a = Mathf.Atan2(y, x);
                    // The radius wobbles by (Hash − 0.5) × 0.18 in sectors of 0.4 radians, fixed
                    // per seed.
                    float wob = 1f + (PixelPaint.Hash(Mathf.RoundToInt((a + Mathf.PI) * 2.5f), seed, 4) - 0.5f) * 0.18f;
                    float d = Mathf.Sqrt(x * x / (rx * rx) + y * y / (ry * ry)) / wob;
                    if (d > 1f)
                    {
                        // A thin lower-right rim outside the ellipse darkens what is painted
                        // beneath.
                        if (d < 1.18f && x + y > 1 && p.Get(cx + x, cy + y).a > 0)
                            p.Set(cx + x, cy + y, PixelDraw.Darker(p.Get(cx + x, cy + y)));
                    }
                    else
                    {
                        p.Set(cx + x, cy + y, d > 0.82f ? RubricDark : x + y * 2 < -rx * 0.6f ? RubricLight : Rubric);
                    }
                }
            // The label is written only once the blob is near full size.
            if (size > 0.85f)
                PixelText.Draw(p, text, PixelArt.Body, cx - textW / 2, cy - PixelArt.Body.Caps / 2,
                    new Color32(246, 216, 176, 255));
        }

        public static PixelPaint Item(PixelPaint icon, string name, int amount, float t)
        {
            var script = PixelArt.Script;
            // An amount below 1 is still shown as "+1".
            string count = "+" + Mathf.Max(1, amount);
            int seed = SeedOf(name);
            int countW = PixelText.Width(count, PixelArt.Body) + 12;
            // Width: 40 for the icon disc, the counter, 4 of gap, the name and 14 of end margin.
            int w = 40 + countW + 4 + PixelText.Width(name, script) + 14;
            // Content is placed from the right end of the flipped ribbon, at p.W − tail − w + 14.
            var p = Mirror(PixelDraw.Ribbon(w, 32, PixelUI.Paper, out int tail));
            PixelDraw.Age(p, seed, 1f);
            int x = p.W - tail - w + 14;
            int cy = 14;
            int cx = x + 13;
            // The icon sits in a recessed disc: an ink rim from 11.4 to 12.5, a bevel band dark on
            // the upper left and light on the lower right, and a shaded centre.
            for (int dy = -13; dy <= 13; dy++)
                for (int dx = -13; dx <= 13; dx++)
                {
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > 12.5f) continue;
                    var c = d > 11.4f ? PixelUI.Ink : PixelUI.PaperShade;
                    if (d <= 11.4f && d > 9.6f) c = dx + dy < 0 ? PixelUI.PaperDeep : PixelUI.PaperLight;
                    p.Set(cx + dx, cy + dy, c);
                }
            // The icon pops in 0.15 s in, growing to 18 pixels with overshoot, and the counter
            // blob follows at 0.32 s.
            float pop = Spring(t - 0.15f, 0.38f, 17f);
            if (pop > 0.05f)
            {
                int s = Mathf.Max(2, Mathf.RoundToInt(18f * pop));
                PixelDraw.Icon(p, icon, cx - s / 2, cy - s / 2, s, s, false, 0f, 0);
            }
            float blob = Spring(t - 0.32f, 0.4f, 18f);
            int blobX = x + 26 + 6 + countW / 2;
            if (blob > 0.05f) Blob(p, blobX, cy, count, blob, seed);
            PixelText.Draw(p, name, script, blobX + countW / 2 + 5, cy - script.Caps / 2 - 1, PixelUI.InkDark);
            return PixelDraw.Shadowed(p, 2, 3, 110);
        }

        public static PixelPaint Items(string title, IReadOnlyList<(PixelPaint, int)> got, float t)
        {
            var script = PixelArt.Script;
            int seed = SeedOf(title);
            // A null or empty list draws only the title.
            int n = got != null ? got.Count : 0;
            int titleW = string.IsNullOrEmpty(title) ? 0 : PixelText.Width(title, script) + 10;
            int w = 8 + titleW + 8;
            var countW = new int[n];
            for (int i = 0; i < n; i++)
            {
                countW[i] = PixelText.Width("+" + Mathf.Max(1, got[i].Item2), PixelArt.Body) + 10;
                // Each entry takes 24 pixels for its disc, its counter, and 5 of gap.
                w += 24 + countW[i] + 5;
            }
            var p = Mirror(PixelDraw.Ribbon(w, 32, PixelUI.Paper, out int tail));
            PixelDraw.Age(p, seed, 1f);
            int x = p.W - tail - w + 14;
            if (titleW > 0)
            {
                PixelText.Draw(p, title, script, x, 14 - script.Caps / 2 - 1, PixelUI.InkDark);
                x += titleW;
            }
            for (int i = 0; i < n; i++)
            {
                int cx = x + 11;
                for (int dy = -11; dy <= 11; dy++)
                    for (int dx = -11; dx <= 11; dx++)
                    {
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d > 10.5f) continue;
                        var c = d > 9.4f ? PixelUI.Ink : PixelUI.PaperShade;
                        if (d <= 9.4f && d > 7.6f) c = dx + dy < 0 ? PixelUI.PaperDeep : PixelUI.PaperLight;
                        p.Set(cx + dx, 14 + dy, c);
                    }
                // Entries pop in one after another 0.12 s apart, and each blob uses seed + i so
                // neighbouring blobs wobble differently.
                float pop = Spring(t - 0.15f - 0.12f * i, 0.38f, 17f);
                if (pop > 0.05f)
                {
                    int s = Mathf.Max(2, Mathf.RoundToInt(15f * pop));
                    PixelDraw.Icon(p, got[i].Item1, cx - s / 2, 14 - s / 2, s, s, false, 0f, 0);
                }
                float blob = Spring(t - 0.32f - 0.12f * i, 0.4f, 18f);
                int blobX = x + 22 + 2 + countW[i] / 2;
                if (blob > 0.05f) Blob(p, blobX, 14, "+" + Mathf.Max(1, got[i].Item2), blob, seed + i);
                x += 24 + countW[i] + 5;
            }
            return PixelDraw.Shadowed(p, 2, 3, 110);
        }

        // ==================================================================
        // Tips and hints.
        // ==================================================================

        public static Pose TipPose(float t, int width, float length, float turned)
        {
            // The tip slides in from the right by width + 10, tilting up to 5° as it swings level,
            // and in the last TipOut seconds of length slides back out to the right.
            if (t > length - TipOut)
            {
                float go = Ease((t - (length - TipOut)) / TipOut);
                return new Pose(go * (width + 10), 0f, go * 3f, 1f);
            }
            float come = Spring(t, 0.5f, 11f);
            // turned is a time on the same clock; for one second after it the tip gets an extra
            // small sway.
            float nudge = t - turned < 1f ? -2.5f * Swing(t - turned, 0.3f, 14f) : 0f;
            return new Pose((1f - come) * (width + 10), 0f, -5f * Swing(t, 0.3f, 10f) + nudge, 1f);
        }

        /// <summary>
        /// Distance from q to segment ab: the projection onto ab is clamped to the ends, so points
        /// past an end measure to that end.
        /// </summary>
        private static float ToSegment(Vector2 q, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float u = Mathf.Clamp01(Vector2.Dot(q - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(q, a + ab * u);
        }

        /// <summary>A chevron pointing along a combat lane.</summary>
        private static void Mark(PixelPaint p, float cx, float cy, int lane, Color32 colour, float shown)
        {
            // Lane directions are flipped in y to match paint rows.
            var dir = Player.Lane.Direction(lane);
            dir = new Vector2(dir.x, -dir.y);
            var side = new Vector2(-dir.y, dir.x);
            var tip = new Vector2(cx, cy) + dir * 3.5f;
            // Chevron arms run back 4.5 and sideways 5 from a tip 3.5 ahead of the centre.
            var left = tip - dir * 4.5f + side * 5f;
            var right = tip - dir * 4.5f - side * 5f;
            for (int dy = -9; dy <= 9; dy++)
                for (int dx = -9; dx <= 9; dx++)
                {
                    int px = Mathf.RoundToInt(cx) + dx;
                    int py = Mathf.RoundToInt(cy) + dy;
                    var q = new Vector2(px, py);
                    float d = Mathf.Min(ToSegment(q, tip, left), ToSegment(q, tip, right));
                    // The stroke reaches 2.3 pixels from the arms: the inner 1.3 takes the colour
                    // and the rest the dark outline.
                    if (d > 2.3f) continue;
                    bool edge = d > 1.3f;
                    var c = edge ? MarkEdge : colour;
                    var under = p.Get(px, py);
                    // Blends from what lies beneath toward the colour by shown; the outline is
                    // never fainter than 0.6, so dim chevrons keep a readable edge.
                    p.Set(px, py, Color32.Lerp(under.a > 0 ? under : c, c, edge ? Mathf.Max(shown, 0.6f) : shown));
                }
        }

        /// <summary>
        /// A dark disc of radius 6 with a smaller lighter disc up and left, then chevrons 15 pixels
        /// out on lanes 0, −1 and 1; only the lit lane is coloured and fully shown, the rest
        /// neutral at 0.35.
        /// </summary>
        private static void Fighter(PixelPaint p, int cx, int cy, int lit, Color32 colour, string name)
        {
            for (int dy = -6; dy <= 6; dy++)
                for (int dx = -6; dx <= 6; dx++)
                {
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d <= 6f) p.Set(cx + dx, cy + dy, d > 5f ? MarkEdge : PixelUI.InkDark);
                    if (d <= 3f) p.Set(cx + dx - 1, cy + dy - 1, d > 2.2f ? MarkEdge : PixelUI.Ink);
                }
            foreach (int lane in new[] { 0, -1, 1 })
            {
                var dir = Player.Lane.Direction(lane);
                bool on = lane == lit;
                Mark(p, cx + dir.x * 15f, cy - dir.y * 15f, lane, on ? colour : MarkUp, on ? 1f : 0.35f);
            }
            int w = PixelText.Width(name, PixelArt.Body);
            // Name under the figure, 22 pixels below its centre.
            PixelText.Draw(p, name, PixelArt.Body, cx - w / 2, cy + 22, PixelUI.Ink);
        }

        /// <summary>Two panels: a blocked attack and a hit.</summary>
        public static PixelPaint Lanes()
        {
            // Fixed 194 × 72 picture of two 94-pixel panels at x 0 and 100 with a dotted divider
            // at x 97.
            var p = new PixelPaint(194, 72);
            void Panel(int x0, int theirs, int yours, bool blocked)
            {
                Fighter(p, x0 + 24, 24, theirs, MarkComing, "Enemy");
                Fighter(p, x0 + 70, 24, yours, blocked ? MarkMet : MarkUp, "You");
                string word = blocked ? "Blocked" : "Hit";
                int w = PixelText.Width(word, PixelArt.Caps);
                PixelText.Draw(p, word, PixelArt.Caps, x0 + (94 - w) / 2, 72 - PixelArt.Caps.Caps - 4,
                    blocked ? new Color32(46, 138, 58, 255) : Rubric);
            }
            // Left panel: an attack on lane 0 met on lane 0, so blocked and green; right panel: an
            // attack on lane −1 while guarding lane 0, so a hit.
            Panel(0, 0, 0, true);
            Panel(100, -1, 0, false);
            for (int y = 4; y < 68; y += 2) p.Set(97, y, PixelUI.InkFaint);
            return p;
        }

        public static Pose HintPose(float t, float length)
        {
            // Fades in over 0.4 s and out over the last 0.6 s of length; the bob is rounded to
            // whole pixels, and the hint drops in from 10 pixels above on a spring.
            float shown = Mathf.Clamp01(Mathf.Min(t / 0.4f, (length - t) / 0.6f));
            return new Pose(0f,
                Mathf.Round(Mathf.Sin(t * 2.2f) * 1.4f) - (1f - Spring(t, 0.5f, 12f)) * 10f,
                0f, shown);
        }

        public static PixelPaint Hint(string before, string key, string after)
        {
            // A single key is passed on as a one-element array.
            return Hint(before, new[] { key }, after);
        }
    }
}
