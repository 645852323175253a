/*
 * Holds the shared palette and the pixel helpers every GameArt piece uses. Dither thresholds
 * against a 4x4 Bayer matrix for ordered blending between shades. Smooth gives value noise from
 * PixelPaint.Hash. Blit stamps a sprite rotated, squeezed and optionally lifted with a drop shade,
 * testing each destination pixel back into the source.
 */
using UnityEngine;

namespace UI.Pixel
{
    // The palette and the stamping shared by every piece of art.
    public static partial class GameArt
    {
        /// <summary>
        /// Black at alpha 110, blended rather than set, so shadows darken whatever lies beneath.
        /// </summary>
        public static readonly Color32 Shade = new Color32(0, 0, 0, 110);

        /// <summary>
        /// Oak, Leather and Silver each run from darkest at index 0 to lightest at 4.
        /// </summary>
        public static readonly Color32[] Oak =
        {
            new Color32(42, 25, 16, 255), new Color32(69, 42, 25, 255), new Color32(88, 55, 33, 255),
            new Color32(106, 67, 40, 255), new Color32(128, 85, 51, 255),
        };

        public static readonly Color32[] Leather =
        {
            new Color32(34, 14, 12, 255), new Color32(62, 22, 19, 255), new Color32(85, 31, 25, 255),
            new Color32(108, 42, 32, 255), new Color32(138, 61, 44, 255),
        };

        public static readonly Color32[] Silver =
        {
            new Color32(44, 44, 52, 255), new Color32(110, 112, 122, 255), new Color32(168, 171, 178, 255),
            new Color32(214, 216, 220, 255), new Color32(246, 247, 248, 255),
        };

        public static readonly Color32 Chalk = new Color32(232, 228, 216, 255);
        public static readonly Color32 Gold = new Color32(240, 192, 92, 255);
        public static readonly Color32 GoldLight = new Color32(255, 242, 194, 255);

        /// <summary>
        /// Thresholds 0..15 for a 4x4 tile, indexed by the low two bits of x and y.
        /// </summary>
        private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        // An ordered 4x4 dither: true on the share t (0..1) of the pixels.
        public static bool Dither(int x, int y, float t)
        {
            // t = 0 sets no pixels and t = 1 sets all 16. At t = 0.5 the test 8 > b + 0.5 passes
            // for the thresholds 0..7, so 8 of 16 pixels pass.
            return t * 16f > Bayer[(y & 3) * 4 + (x & 3)] + 0.5f;
        }

        // Value noise: the hashed lattice corners around (x, y), eased between.
        public static float Smooth(float x, float y, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep easing (3f² − 2f³) flattens the blend at each lattice line, so cell seams
            // don't show as creases.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float h00 = PixelPaint.Hash(x0, y0, seed);
            float h10 = PixelPaint.Hash(x0 + 1, y0, seed);
            float h01 = PixelPaint.Hash(x0, y0 + 1, seed);
            float h11 = PixelPaint.Hash(x0 + 1, y0 + 1, seed);
            // At integer inputs this returns exactly the corner's hash.
            return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fy);
        }

        // Stamps src centred on (cx, cy), turned by degrees and squeezed across by sx. A
        // positive lift raises the sprite and drops a shade behind it; a lift below -0.5
        // leaves the shade out. Below shown = 1 the sprite dithers in.
        public static void Blit(PixelPaint p, PixelPaint src, float cx, float cy, float degrees = 0f,
            float sx = 1f, float lift = 0f, float shown = 1f)
        {
            if (src == null || Mathf.Abs(sx) < 0.04f) return;
            float square = Mathf.Round(degrees / 90f) * 90f;
            if (Mathf.Abs(degrees - square) < 0.75f) degrees = square;    // snap near-right angles
            float rad = degrees * Mathf.Deg2Rad;
            // Rounding to five places makes snapped angles exact, so a 90° cos is 0 rather than a
            // tiny float. Without it, FloorToInt on exact pixel edges could drop a row or column.
            float cos = Mathf.Round(Mathf.Cos(rad) * 100000f) / 100000f;
            float sin = Mathf.Round(Mathf.Sin(rad) * 100000f) / 100000f;
            float hw = src.W * 0.5f, hh = src.H * 0.5f;
            // Half the diagonal plus one pixel covers the sprite at any rotation.
            float reach = Mathf.Sqrt(hw * hw + hh * hh) + 1f;
            float up = Mathf.Max(0f, lift);
            for (int pass = 0; pass < 2; pass++)
            {
                bool shadow = pass == 0;
                if (shadow && lift < -0.5f) continue;
                // Pass 0 is the shade, drifting right and down as lift grows. Pass 1 is the
                // sprite, raised by lift. With lift 10 the shade sits 4.5 right and 4 down of (cx,
                // cy), and the sprite 10 up.
                float ox = shadow ? cx + 1f + up * 0.35f : cx;
                float oy = shadow ? cy + 2f + up * 0.2f : cy - up;
                for (int y = Mathf.FloorToInt(oy - reach); y <= Mathf.CeilToInt(oy + reach); y++)
                    for (int x = Mathf.FloorToInt(ox - reach); x <= Mathf.CeilToInt(ox + reach); x++)
                    {
                        float dx = x + 0.5f - ox, dy = y + 0.5f - oy;
                        // Each destination pixel is rotated back into source space. Dividing by sx
                        // narrows the sprite for sx < 1 and mirrors it when sx is negative. The
                        // early return on tiny sx keeps this from blowing up.
                        int u = Mathf.FloorToInt((dx * cos + dy * sin) / sx + hw);
                        int v = Mathf.FloorToInt(-dx * sin + dy * cos + hh);
                        if (u < 0 || v < 0 || u >= src.W || v >= src.H) continue;
                        Color32 s = src.Px[v * src.W + u];
                        if (s.a == 0) continue;
                        if (shown < 1f && !Dither(x, y, shown)) continue;
                        p.Blend(x, y, shadow ? Shade : s);
                    }
            }
        }
    }
}
