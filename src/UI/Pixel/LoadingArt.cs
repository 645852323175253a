using UnityEngine;
using UnityEngine.SceneManagement;
using Core;
using Story;

namespace UI.Pixel
{
    /// <summary>
    /// What the loading screen shows: captions and an optional picture.
    /// </summary>
    public sealed class LoadingCard
    {
        /// <summary> Small rubric capitals above the picture. </summary>
        public string Above;

        /// <summary> Display face. </summary>
        public string Title;

        /// <summary> Script face. </summary>
        public string Sub;

        /// <summary> Wrapped at 380, above the bar. </summary>
        public string Tip;

        /// <summary> No frame: just the type. </summary>
        public bool Plain;

        /// <summary> Picture pixels, bottom row first. </summary>
        public Color32[] Px;
        /// <summary>
        /// Px is read as PxW * PxH pixels. The picture is drawn only when Px is set and both sizes
        /// are above 0.
        /// </summary>
        public int PxW;
        public int PxH;
    }

    /// <summary>
    /// Paints the loading screen into a PixelPaint whose row 0 is the top. Pictures stored bottom
    /// row first are flipped when copied.
    /// </summary>
    public static class LoadingArt
    {
        private static readonly Color32 Black = new Color32(20, 14, 13, 255);
        private static readonly Color32 Edge = new Color32(27, 18, 17, 255);
        private static readonly Color32 Pale = PixelUI.PaperLight;
        private static readonly Color32 Dim = PixelUI.PaperDeep;
        private static readonly Color32 Faint = new Color32(110, 85, 72, 255);
        private static readonly Color32 Shine = new Color32(255, 234, 196, 255);

        public const int QuillRows = 44;

        /// <summary> Reused between frames. </summary>
        private static PixelPaint _kept;

        /// <summary>
        /// Canvas the tip is set into before being dithered onto the screen.
        /// </summary>
        private static PixelPaint _tipWords;

        /// <summary> How many pixels behind the nib the ink still reads wet. </summary>
        private const int Wet = 18;

        /// <summary> What is painted this frame. </summary>
        public struct Reading
        {
            public int W, H;

            /// <summary> 0 nothing, 1 all of it. </summary>
            public float Shown;

            public LoadingCard Card;
            public float Progress;

            /// <summary> Pre-rendered title, bottom row first; null when none. </summary>
            public Color32[] TitlePx;

            public int TitleW, TitleH;

            /// <summary> 0 to 1: slides the notice in from the right. </summary>
            public float Notice;

            public string NoticeText;

            public float Time;

            /// <summary> 0 to 1: dithers the tip in. </summary>
            public float TipShown;
        }

        /// <summary> The whole frame: the screen and the notice. </summary>
        public static PixelPaint Paint(in Reading r)
        {
            PixelPaint p = PixelPaint.Fresh(ref _kept, r.W, r.H);
            // Nearly zero values skip the layer entirely.
            if (r.Shown > 0.001f)
            {
                Screen(p, r);
            }

            if (r.Notice > 0.001f)
            {
                Notice(p, r);
            }

            return p;
        }

        /// <summary>
        /// The screen without the ground and the foot. Returns the tip's line, -1 when there is none.
        /// </summary>
        public static int Backdrop(PixelPaint p, in Reading r)
        {
            // No ground and no foot; the caller paints the foot itself through Foot with the
            // strip's offset.
            return Screen(p, r, false, false);
        }

        private static void Screen(PixelPaint p, in Reading r)
        {
            Screen(p, r, true, true);
        }

        /// <summary> Hatched dark ground over the whole canvas. </summary>
        public static void Ground(PixelPaint p)
        {
            for (int y = 0; y < p.H; y++)
            {
                for (int x = 0; x < p.W; x++)
                {
                    float t = MapView.Hatch(x, y, p.W, p.H, 1f);
                    // Edge shows only where the hatch value lies strictly between 0 and 1 and
                    // Stroke accepts the pixel.
                    p.Px[y * p.W + x] = t <= 0f || t >= 1f || !MapView.Stroke(x, y, t) ? Black : Edge;
                }
            }
        }

        /// <summary>
        /// The picture in a gilt frame, centred, with the captions below it.
        /// <paramref name="live"/>: the foot is painted too.
        /// </summary>
        private static int Screen(PixelPaint p, in Reading r, bool live, bool ground)
        {
            if (ground)
            {
                Ground(p);
            }

            // A missing card acts as an empty one: nothing is drawn and no tip line is returned.
            LoadingCard card = r.Card ?? new LoadingCard();
            int cx = p.W / 2;

            // A plain card returns before the tip and the foot, so it gets neither a tip nor a
            // quill bar.
            if (card.Plain)
            {
                if (!string.IsNullOrEmpty(card.Title))
                {
                    Centred(p, card.Title, PixelArt.Display, cx, p.H / 2 - 20, Pale);
                }

                if (!string.IsNullOrEmpty(card.Sub))
                {
                    Centred(p, card.Sub, PixelArt.Script, cx, p.H / 2 + 6, Dim);
                }

                return -1;
            }

            // The picture is scaled to fit rather than cropped: a tall one
            // keeps its whole figure.
            int gap = 130;

            int top;
            if (card.Px != null && card.PxW > 0 && card.PxH > 0)
            {
                // The picture keeps 40 pixels clear on each side and keeps its aspect. If it is
                // then too tall, the height is capped and the width recomputed. Example: a 200x400
                // picture on a 640x360 canvas gives h 400 > 230, so h = 230 and w = 115.
                int w = Mathf.Min(card.PxW, p.W - 80);
                int h = w * card.PxH / card.PxW;
                int max = p.H - gap;
                if (h > max)
                {
                    h = max;
                    w = h * card.PxW / card.PxH;
                }

                // Centre the picture together with 112 rows of captions, never closer than 18 to
                // the top. With H 360 and h 230 the centred value is 9, so 18 is used.
                top = Mathf.Max(18, (p.H - h - 112) / 2);
                if (!string.IsNullOrEmpty(card.Above))
                {
                    Centred(p, card.Above, PixelArt.Caps, cx, top - 2, PopupArt.RubricLight);
                    top += 16;
                }

                Framed(p, card, cx - w / 2, top, w, h);
                top += h + 14;
            }
            else
            {
                // No picture: the captions start mid-screen, the pre-rendered title first.
                top = p.H / 2 - 70;
                if (!string.IsNullOrEmpty(card.Above))
                {
                    Centred(p, card.Above, PixelArt.Caps, cx, top, PopupArt.RubricLight);
                    top += 20;
                }

                // The pre-rendered title is only used when there is no picture.
                if (r.TitlePx != null && r.TitleW > 0)
                {
                    Blit(p, r.TitlePx, r.TitleW, r.TitleH, cx - r.TitleW / 2, top);
                    top += r.TitleH + 8;
                }
            }

            // The title.
            if (!string.IsNullOrEmpty(card.Title))
            {
                Centred(p, card.Title, PixelArt.Display, cx, top, Pale);
                top += 24;
            }

            if (!string.IsNullOrEmpty(card.Sub))
            {
                Centred(p, card.Sub, PixelArt.Script, cx, top, Dim);
                top += 16;
            }

            int tip = -1;
            if (!string.IsNullOrEmpty(card.Tip))
            {
                // The tip line sits 66 above the bottom, or 8 below the last caption if the
                // captions run lower. The lozenge goes 4 above it.
                tip = Mathf.Max(top + 8, p.H - 66);
                Lozenge(p, cx, tip - 4, PopupArt.Rubric);
            }

            if (live)
            {
                // Here the strip is the whole screen, so its offset is 0.
                Foot(p, r, 0, tip);
            }

            return tip;
        }

        /// <summary>
        /// The tip, dithered in, and the quill bar; <paramref name="top"/> is the strip's offset in the screen.
        /// </summary>
        public static void Foot(PixelPaint strip, in Reading r, int top, int tip)
        {
            string text = r.Card?.Tip;
            // The tip needs a line from Screen, some text and TipShown above 0.
            if (tip >= 0 && !string.IsNullOrEmpty(text) && r.TipShown > 0f)
            {
                Vector2Int size = PixelText.Measure(text, PixelArt.Body, 380);
                PixelPaint words = PixelPaint.Fresh(ref _tipWords, 380, size.y + 4);
                PixelText.Draw(words, text, PixelArt.Body, 0, 0, Dim, 380, PixelText.Align.Middle);
                // 190 is half the 380 tip width, which centres it. y0 turns the screen line into
                // strip rows.
                int x = strip.W / 2 - 190, y0 = tip + 4 - top;
                for (int y = 0; y < words.H; y++)
                {
                    for (int x2 = 0; x2 < words.W; x2++)
                    {
                        Color32 ink = words.Px[y * words.W + x2];
                        // A pixel shows once TipShown * 16 passes its Bayer value plus a half, so
                        // the tip fills in as a dither. At 1, every inked pixel shows.
                        if (ink.a > 0 && (r.TipShown >= 1f
                            || r.TipShown * 16f > HudArt.Bayer(x + x2, y0 + y) + 0.5f))
                        {
                            strip.Blend(x + x2, y0 + y, ink);
                        }
                    }
                }
            }

            // The rule lies 22 rows above the screen's bottom, given in strip rows.
            Quill(strip, r, r.H - 22 - top);
        }

        /// <summary> The nib's small wobble at a given time. </summary>
        public static Vector2Int Nib(float time)
        {
            // x rounds into -2..2. y rounds into -3..1, and a negative y lifts the nib.
            return new Vector2Int(Mathf.RoundToInt(Mathf.Sin(time * 5f) * 1.6f),
                Mathf.RoundToInt(Mathf.Sin(time * 10f) * 1.1f - Mathf.Max(0f, Mathf.Sin(time * 1.3f)) * 1.6f));
        }

        /// <summary> The picture scaled into a gilt frame, with a tack at each corner. </summary>
        private static void Framed(PixelPaint p, LoadingCard card, int x, int y, int w, int h)
        {
            // A 4-pixel dark border, then a dark and a light gilt ring inside it.
            p.Fill(x - 4, y - 4, w + 8, h + 8, Edge);
            p.Frame(x - 3, y - 3, w + 6, h + 6, PopupArt.GiltDark);
            p.Frame(x - 2, y - 2, w + 4, h + 4, PopupArt.Gilt);
            for (int fy = 0; fy < h; fy++)
            {
                // Nearest-neighbour scaling; the row is flipped because the source is stored
                // bottom first.
                int srcY = (h - 1 - fy) * card.PxH / h; // rows are stored bottom first
                for (int fx = 0; fx < w; fx++)
                {
                    Color32 c = card.Px[srcY * card.PxW + fx * card.PxW / w];
                    // Alpha is forced opaque, so transparent picture pixels hide the ground.
                    c.a = 255;
                    p.Set(x + fx, y + fy, c);
                }
            }

            // The tacks sit on the corners of the dark gilt ring.
            foreach ((int, int) pin in new[] { (x - 3, y - 3), (x + w + 2, y - 3), (x - 3, y + h + 2), (x + w + 2, y + h + 2) })
            {
                // A tack's head, not a dot.
                p.Set(pin.Item1, pin.Item2, PopupArt.GiltLight);
                p.Set(pin.Item1 - 1, pin.Item2, PopupArt.GiltDark);
                p.Set(pin.Item1 + 1, pin.Item2, PopupArt.GiltDark);
                p.Set(pin.Item1, pin.Item2 - 1, PopupArt.GiltDark);
                p.Set(pin.Item1, pin.Item2 + 1, PopupArt.GiltDark);
            }
        }

        /// <summary>
        /// Pattern characters pick colours in Quill. Its last row lands on the rule, so the 'n' at
        /// the bottom left marks the writing point.
        /// </summary>
        private static readonly string[] Pen =
        {
            "...............#o#",
            ".............###h#",
            "............#oohd#",
            ".........###oohd#.",
            "........#ddoohd#..",
            ".......#ddoohdd#..",
            ".......#doohdd#...",
            "......#doohdd#....",
            "......#oohdd#.....",
            ".....#oohd##......",
            ".....#ohd#........",
            ".....#h##.........",
            "....#s#...........",
            "...#s#............",
            "..#s#.............",
            ".#s#..............",
            "#n#...............",
            "n#................"
        };

        /// <summary> A paragraph mark at the start of the rule. </summary>
        private static readonly string[] Paraph =
        {
            ".####",
            "###.#",
            "###.#",
            ".##.#",
            "..#.#",
            "..#.#",
            ".##.##"
        };

        /// <summary> How far behind the nib the glint runs at a given time. </summary>
        public static int Glint(float time)
        {
            // Cycles 0..53 at 14 steps a second, about 3.9 s a sweep. Only steps 0..17 fall on the
            // wet ink, so the glint shows for a third of the cycle.
            return Mathf.FloorToInt(time * 14f) % 54;
        }

        public static void Quill(PixelPaint p, in Reading r, int y)
        {
            // At most 300 wide and at least 45 in from each edge, centred.
            int barW = Mathf.Min(300, p.W - 90), barX = (p.W - barW) / 2;
            float progress0 = Mathf.Clamp01(r.Progress);
            // The bar follows load progress.
            int reach = Mathf.RoundToInt(barW * progress0);

            // The dotted rule, every fourth dot left out.
            for (int x = 0; x < barW; x++)
            {
                // Leave out every fourth dot, at x = 3, 7, 11 and so on.
                if (x % 4 != 3)
                {
                    p.Set(barX + x, y, Faint);
                }
            }

            p.Set(barX - 4, y, Faint);
            p.Set(barX + barW + 3, y, Faint);

            // The paragraph mark.
            for (int dy = 0; dy < Paraph.Length; dy++)
            {
                for (int dx = 0; dx < Paraph[dy].Length; dx++)
                {
                    if (Paraph[dy][dx] == '#')
                    {
                        // The mark sits 14 left of the rule, its bottom row on the rule.
                        p.Set(barX - 14 + dx, y - Paraph.Length + 1 + dy, PopupArt.Rubric);
                    }
                }
            }

            // The ink written so far, uneven, with a wet tip and a glint.
            int gleam = reach - 1 - Glint(r.Time);
            for (int x = 0; x < reach; x++)
            {
                float jitter = 0.5f + 0.5f * Mathf.Sin(x * 0.11f + Mathf.Sin(x * 0.037f) * 2f)
                    + (PixelPaint.Hash(x, 2, 31) - 0.5f) * 0.35f;
                // Wet means within 18 pixels of the nib, and never once loading is complete.
                bool wet = reach - x <= Wet && progress0 < 1f;

                // Wet ink shines; the glint on it is white.
                Color32 c = wet && x == gleam ? (Color32)Color.white : wet ? Shine : Pale;
                p.Set(barX + x, y, c);
                // The second ink row starts 3 pixels in.
                if (x >= 3 && jitter > 0.45f)
                {
                    p.Set(barX + x, y - 1, wet ? Pale : jitter > 0.8f ? Pale : Dim);
                }

                // Stray dots under the line.
                if (PixelPaint.Hash(x, 0, 31) > 0.98f)
                {
                    p.Set(barX + x, y + 2 + (int)(PixelPaint.Hash(x, 1, 31) * 2f), Dim);
                }
            }

            // The end mark turns rubric when done.
            Color32 seal = progress0 >= 1f ? PopupArt.Rubric : Faint;
            // Two dots right of the rule and two dots raised above them.
            p.Set(barX + barW + 7, y, seal);
            p.Set(barX + barW + 10, y, seal);
            p.Set(barX + barW + 8, y - 2, seal);
            p.Set(barX + barW + 9, y - 2, seal);

            // The quill: small sinusoidal writing motion above the current insertion point.
            Vector2Int drift = Nib(r.Time); 
            // The nib follows the ink's end plus the wobble.
            int nibX = barX + reach + drift.x, nibY = y - Pen.Length + 1 + drift.y;
            for (int dy = 0; dy < Pen.Length; dy++)
            {
                for (int dx = 0; dx < Pen[dy].Length; dx++)
                {
                    char code = Pen[dy][dx];
                    if (code != '.')
                    {
                        // 'o' and 'h' are both Pale. 'n' and any unlisted code fall through to
                        // GiltDark.
                        p.Set(nibX + dx, nibY + dy, code == '#' ? Faint : code == 'o' ? Pale
                            : code == 'h' ? Pale : code == 's' ? PopupArt.Gilt
                            : code == 'd' ? Dim : PopupArt.GiltDark);
                    }
                }
            }
        }

        /// <summary> A small slip with a seal, sliding in at the bottom right. </summary>
        private static void Notice(PixelPaint p, in Reading r)
        {
            // An empty notice falls back to this text.
            string text = string.IsNullOrEmpty(r.NoticeText) ? "The game is saved" : r.NoticeText;
            const int ph = 20;
            // 34 leaves 24 on the left for the seal and some room on the right.
            int w = PixelText.Width(text, PixelArt.Caps) + 34;
            float ease = PopupArt.Ease(Mathf.Clamp01(r.Notice));
            // At ease 0 the slip sits just off the right edge. At 1 it is in place with 10 pixels
            // to spare.
            int x = p.W - Mathf.RoundToInt((w + 10) * ease);
            int y = p.H - ph - 12;

            for (int sy = 0; sy < ph; sy++)
            {
                for (int sx = 0; sx < w; sx++)
                {
                    // The shadow is offset 2 right and 3 down.
                    p.Blend(x + 2 + sx, y + 3 + sy, HudArt.Shade);
                }
            }

            p.Slab(x, y, w, ph, Edge, 2);
            p.Slab(x + 1, y + 1, w - 2, ph - 2, MapInk.Parchment, 2);
            p.HLine(x + 3, y + ph - 2, w - 6, MapInk.ParchmentShade);
            int seal = x + 12, sy2 = y + ph / 2;
            for (int dy = -6; dy <= 6; dy++)
            {
                for (int dx = -6; dx <= 6; dx++)
                {
                    int d = dx * dx + dy * dy;
                    // A disc of radius 6; the ring from 25 to 36 forms its dark rim.
                    if (d <= 36)
                    {
                        p.Set(seal + dx, sy2 + dy, d >= 25 ? PopupArt.RubricDark : PopupArt.Rubric);
                    }
                }
            }

            p.HLine(seal - 2, sy2, 5, PopupArt.RubricDark);
            p.VLine(seal, sy2 - 2, 5, PopupArt.RubricDark);
            p.Set(seal - 2, sy2 - 3, PopupArt.RubricLight);
            p.Set(seal - 3, sy2 - 2, PopupArt.RubricLight);
            PixelText.Draw(p, text, PixelArt.Caps, x + 24, y + 4, MapInk.Ink);
        }

        private static void Centred(PixelPaint p, string text, PixelFace face, int cx, int y, Color32 colour)
        {
            PixelText.Draw(p, text, face, cx - PixelText.Width(text, face) / 2, y, colour);
        }

        private static void Lozenge(PixelPaint p, int cx, int cy, Color32 c)
        {
            for (int dy = -2; dy <= 2; dy++)
            {
                // Rows 1, 3, 5, 3 and 1 pixels wide make the diamond.
                p.HLine(cx - (2 - Mathf.Abs(dy)), cy + dy, (2 - Mathf.Abs(dy)) * 2 + 1, c);
            }

            // The rules run from cx-40 to cx-9 and from cx+9 to cx+40, leaving a gap around the
            // diamond.
            p.HLine(cx - 40, cy, 32, Faint);
            p.HLine(cx + 9, cy, 32, Faint);
        }

        private static void Blit(PixelPaint p, Color32[] px, int w, int h, int x, int y)
        {
            for (int sy = 0; sy < h; sy++)
            {
                for (int sx = 0; sx < w; sx++)
                {
                    // Flipped from bottom-first rows; fully transparent pixels are skipped and the
                    // rest are blended.
                    Color32 c = px[(h - 1 - sy) * w + sx];
                    if (c.a > 0)
                    {
                        p.Blend(x + sx, y + sy, c);
                    }
                }
            }
        }
    }
}
