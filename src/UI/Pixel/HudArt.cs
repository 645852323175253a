using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// What the HUD's pieces share: the dark troughs they sit in, the linen they write on them
    /// with, their drop shadow, an outline, the little digits and the spring their motion rides on.
    /// </summary>
    public static class HudArt
    {
        /// <summary>A trough with nothing in it, and its deeper floor.</summary>
        public static readonly Color32 Empty = new Color32(58, 50, 44, 255);
        public static readonly Color32 EmptyDeep = new Color32(34, 29, 26, 255);

        /// <summary>Pale text on the troughs, and its shadowed tone.</summary>
        public static readonly Color32 Linen = new Color32(232, 222, 198, 255);
        public static readonly Color32 LinenShade = new Color32(176, 164, 140, 255);

        /// <summary>The drop shadow under each piece.</summary>
        public static readonly Color32 Shade = new Color32(0, 0, 0, 90);

        /// <summary>The 4x4 ordered-dither matrix, 0..15.</summary>
        private static readonly int[] BayerMatrix = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>3x5 digits, one string per row, top row first; a space leaves what is under it.</summary>
        private static readonly string[][] Digits =
        {
            new[] { "###", "# #", "# #", "# #", "###" },
            new[] { " # ", "## ", " # ", " # ", "###" },
            new[] { "###", "  #", "###", "#  ", "###" },
            new[] { "###", "  #", " ##", "  #", "###" },
            new[] { "# #", "# #", "###", "  #", "  #" },
            new[] { "###", "#  ", "###", "  #", "###" },
            new[] { "###", "#  ", "###", "# #", "###" },
            new[] { "###", "  #", "  #", " # ", " # " },
            new[] { "###", "# #", "###", "# #", "###" },
            new[] { "###", "# #", "###", "  #", "###" },
        };

        /// <summary>The dither threshold at a pixel, 0..15; a fade t shows where t * 16 is above it.</summary>
        public static int Bayer(int x, int y) => BayerMatrix[(y & 3) * 4 + (x & 3)];

        /// <summary>A soft shadow of a w by h piece with its corners cut, laid at x, y.</summary>
        public static void Cast(PixelPaint p, int x, int y, int w, int h)
        {
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    bool corner = (i == 0 || i == w - 1) && (j == 0 || j == h - 1);
                    if (!corner) p.Blend(x + i, y + j, Shade);
                }
            }
        }

        /// <summary>Pastes art at x, y with a one-pixel edge around its ink.</summary>
        public static void Outlined(PixelPaint p, PixelPaint art, int x, int y, Color32 edge)
        {
            if (art == null) return;
            for (int j = -1; j <= art.H; j++)
            {
                for (int i = -1; i <= art.W; i++)
                {
                    if (Inked(art, i, j)) continue;
                    if (Inked(art, i - 1, j) || Inked(art, i + 1, j) || Inked(art, i, j - 1) || Inked(art, i, j + 1))
                        p.Blend(x + i, y + j, edge);
                }
            }
            p.Paste(art, x, y);
        }

        private static bool Inked(PixelPaint art, int x, int y) => art.In(x, y) && art.Px[y * art.W + x].a >= 128;

        /// <summary>How wide Number draws n.</summary>
        public static int NumberWidth(int n) => Mathf.Max(1, n.ToString().Length) * 4 - 1;

        /// <summary>n in the 3x5 digits, its top-left at x, y.</summary>
        public static void Number(PixelPaint p, int n, int x, int y, Color32 colour)
        {
            string text = n.ToString();
            int pen = x;
            foreach (char c in text)
            {
                if (c >= '0' && c <= '9') p.Pattern(Digits[c - '0'], pen, y, colour, PixelUI.Clear);
                else if (c == '-') p.HLine(pen, y + 2, 3, colour);
                pen += 4;
            }
        }

        /// <summary>
        /// A damped spring that pieces ease on. Step pulls Value toward a target at a frequency in
        /// cycles a second; a damping of 1 settles without overshoot, less rings.
        /// </summary>
        public struct Spring
        {
            public float Value, Speed;

            public Spring(float value) { Value = value; Speed = 0f; }

            public void Step(float to, float dt, float frequency, float damping = 1f)
            {
                if (dt <= 0f) return;
                float omega = 2f * Mathf.PI * frequency;
                // Four semi-implicit sub-steps keep stiff springs steady at low frame rates.
                const int n = 4;
                float h = dt / n;
                for (int i = 0; i < n; i++)
                {
                    Speed += (omega * omega * (to - Value) - 2f * damping * omega * Speed) * h;
                    Value += Speed * h;
                }
            }
        }
    }
}
