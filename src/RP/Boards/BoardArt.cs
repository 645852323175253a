using System;
using UI.Pixel;
using UnityEngine;

namespace RP.Boards
{
    /// The small drawing kit the boards share: colours from packed RGB, ramps, ordered dither, dots,
    /// discs, lines, stamped sprites and the banded gauge beside a fire.
    public static class BoardArt
    {
        /// One band of a gauge: where on the scale it starts, its colour and its name.
        public struct Band
        {
            public float From;
            public Color32 Colour;
            public string Name;
        }

        // The 4x4 ordered-dither matrix, 0 to 15.
        private static readonly int[] Matrix = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// An opaque colour from packed RGB, e.g. 0xFF8000.
        public static Color32 C(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        /// The colour at the given alpha, clamped to 0-255.
        public static Color32 A(Color32 c, int alpha) => new Color32(c.r, c.g, c.b, (byte)Mathf.Clamp(alpha, 0, 255));

        /// A ramp's stop, the index held to its ends.
        public static Color32 At(Color32[] ramp, int i) => ramp[Mathf.Clamp(i, 0, ramp.Length - 1)];

        /// A ramp from packed RGB stops, darkest first.
        public static Color32[] Ramp(params int[] rgb)
        {
            var ramp = new Color32[rgb.Length];
            for (int i = 0; i < rgb.Length; i++) ramp[i] = C(rgb[i]);
            return ramp;
        }

        /// The ordered-dither threshold of a pixel, 0 to 15.
        public static int Bayer(int x, int y) => Matrix[(y & 3) * 4 + (x & 3)];

        /// A ramp as daylight shows it: every stop from the given one up is lifted toward white by the
        /// share, and the stops below it by half as much.
        public static Color32[] Daylit(Color32[] ramp, int from, float share)
        {
            if (ramp == null) return null;
            var lit = new Color32[ramp.Length];
            var white = new Color32(255, 250, 240, 255);
            for (int i = 0; i < ramp.Length; i++)
                lit[i] = Color32.Lerp(ramp[i], white, i >= from ? share : share * 0.5f);
            return lit;
        }

        /// One pixel blended at the given alpha.
        public static void Dot(PixelPaint p, int x, int y, Color32 c, int alpha)
        {
            if (alpha <= 0) return;
            p.Blend(x, y, A(c, alpha));
        }

        /// A filled disc about a point; blend lays it over what is there at the colour's alpha.
        public static void Disc(PixelPaint p, float cx, float cy, float r, Color32 c, bool blend)
        {
            if (r <= 0f) return;
            int x0 = Mathf.FloorToInt(cx - r), x1 = Mathf.CeilToInt(cx + r);
            int y0 = Mathf.FloorToInt(cy - r), y1 = Mathf.CeilToInt(cy + r);
            float r2 = r * r;
            for (int y = y0; y <= y1; y++)
                for (int x = x0; x <= x1; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    if (dx * dx + dy * dy > r2) continue;
                    if (blend) p.Blend(x, y, c); else p.Set(x, y, c);
                }
        }

        /// A soft disc blended at the given alpha, fading out toward its rim.
        public static void DotDisc(PixelPaint p, float cx, float cy, float r, Color32 c, int alpha)
        {
            if (r <= 0f || alpha <= 0) return;
            int x0 = Mathf.FloorToInt(cx - r), x1 = Mathf.CeilToInt(cx + r);
            int y0 = Mathf.FloorToInt(cy - r), y1 = Mathf.CeilToInt(cy + r);
            for (int y = y0; y <= y1; y++)
                for (int x = x0; x <= x1; x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / r;
                    if (d > 1f) continue;
                    Dot(p, x, y, c, Mathf.RoundToInt(alpha * (1f - d * d)));
                }
        }

        /// A line from one pixel to another, both ends drawn.
        public static void Line(PixelPaint p, int x0, int y0, int x1, int y1, Color32 c, bool blend)
        {
            int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                if (blend) p.Blend(x0, y0, c); else p.Set(x0, y0, c);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        /// A sprite from rows of characters: each key character takes the colour at its place in
        /// keys, anything else stays clear.
        public static PixelPaint Sprite(string[] rows, string keys, params Color32[] colours)
        {
            int w = 0;
            foreach (string row in rows) w = Math.Max(w, row.Length);
            var p = new PixelPaint(w, rows.Length);
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                {
                    int k = keys.IndexOf(rows[y][x]);
                    if (k >= 0 && k < colours.Length) p.Set(x, y, colours[k]);
                }
            return p;
        }

        /// Lays a sprite's opaque pixels with its top left at (x, y), mirrored when flipX; below full
        /// alpha they are blended at that alpha.
        public static void Stamp(PixelPaint p, PixelPaint sprite, int x, int y, bool flipX, int alpha = 255)
        {
            if (sprite == null || alpha <= 0) return;
            for (int sy = 0; sy < sprite.H; sy++)
                for (int sx = 0; sx < sprite.W; sx++)
                {
                    Color32 c = sprite.Px[sy * sprite.W + sx];
                    if (c.a == 0) continue;
                    int tx = x + (flipX ? sprite.W - 1 - sx : sx);
                    if (alpha >= 255 && c.a == 255) p.Set(tx, y + sy, c);
                    else p.Blend(tx, y + sy, A(c, c.a * alpha / 255));
                }
        }

        /// A sprite drawn at partial strength by ordered dither: a share of its pixels, by alpha, are laid whole.
        public static void Stipple(PixelPaint p, PixelPaint sprite, int x, int y, int alpha)
        {
            if (sprite == null || alpha <= 0) return;
            for (int sy = 0; sy < sprite.H; sy++)
                for (int sx = 0; sx < sprite.W; sx++)
                {
                    Color32 c = sprite.Px[sy * sprite.W + sx];
                    if (c.a == 0 || Bayer(x + sx, y + sy) * 16 >= alpha) continue;
                    p.Set(x + sx, y + sy, c);
                }
        }

        /// The banded gauge: one tile of w by h per band, the first band at the bottom when upward,
        /// the target window [lo, hi] marked in good on the right edge, and a needle at the value
        /// in ink on the left, its tip pulsing with t. The scale runs from the first band's start
        /// to max.
        public static void Gauge(PixelPaint p, int x, int y, int w, int h, Band[] bands, float max, double value,
            double lo, double hi, bool upward, Color32 good, Color32 ink, float t)
        {
            if (bands == null || bands.Length == 0) return;
            int n = bands.Length, tall = n * h;
            // The frame.
            p.Frame(x - 1, y - 1, w + 2, tall + 2, A(ink, 160), 0);
            for (int i = 0; i < n; i++)
            {
                int top = upward ? y + tall - (i + 1) * h : y + i * h;
                p.Fill(x, top, w, h, bands[i].Colour);
                // A dark seam between bands.
                if (i > 0) p.HLine(x, upward ? top + h - 1 : top, w, A(C(0x000000), 90));
            }
            // The pixel row a scale value stands at.
            int RowOf(double v)
            {
                int i = n - 1;
                while (i > 0 && v < bands[i].From) i--;
                float from = bands[i].From, to = i + 1 < n ? bands[i + 1].From : max;
                float share = to > from ? Mathf.Clamp01((float)((v - from) / (to - from))) : 0f;
                float along = (i + share) * h;
                return upward ? y + tall - 1 - Mathf.RoundToInt(Mathf.Min(along, tall - 1)) : y + Mathf.RoundToInt(Mathf.Min(along, tall - 1));
            }
            if (hi >= lo)
            {
                int a = RowOf(lo), b = RowOf(hi);
                int from = Math.Min(a, b), to = Math.Max(a, b);
                for (int row = from; row <= to; row++)
                {
                    p.Set(x + w, row, good);
                    p.Set(x + w + 1, row, good);
                }
            }
            int at = RowOf(value);
            p.HLine(x - 3, at, w + 3, ink);
            int pulse = Mathf.RoundToInt((Mathf.Sin(t * 6f) * 0.5f + 0.5f) * 120f);
            Dot(p, x - 4, at, ink, 135 + pulse);
        }
    }
}
