/*
 * Builds the die's sprites and composites a die in flight. Face lazily draws one 13-pixel sprite
 * per value, from a rounded bone square with a lit top-left, a seeded speckle and the pips listed
 * in Pips, and caches it in Faces. Side caches a plain dark square in _side. Die layers the side,
 * an elliptical ground shadow it draws itself, and the face. Both sprites go through Blit with a
 * lift of -1, so Blit adds no shade of its own and height is handled here.
 */
using UnityEngine;

namespace UI.Pixel
{
    // The die and what it casts.
    public static partial class GameArt
    {
        public const int DieSize = 13;
        private static readonly Color32 Bone = new Color32(240, 230, 204, 255);
        private static readonly Color32 BoneShade = new Color32(207, 191, 154, 255);
        private static readonly Color32 BoneDark = new Color32(156, 136, 98, 255);
        private static readonly Color32 BoneEdge = new Color32(74, 56, 38, 255);
        private static readonly Color32 Pip = new Color32(42, 22, 18, 255);
        private static readonly Color32 PipRed = new Color32(154, 34, 28, 255);
        /// <summary>
        /// One slot per face value, filled on first use and never cleared. Slot 0 stays empty
        /// because Face clamps to 1..6. Callers get the cached instance, so drawing into it would
        /// change every later die of that value.
        /// </summary>
        private static readonly PixelPaint[] Faces = new PixelPaint[7];
        /// <summary>
        /// Each row lists (column, row) pairs on a 3x3 grid, turned into pixels by 2 + 4·n. A one's
        /// (1, 1) lands at pixel (6, 6), the centre of the 13-pixel face. Row 0 is unused.
        /// </summary>
        private static readonly int[][] Pips = {
            null, new[] { 1, 1 }, new[] { 0, 0, 2, 2 }, new[] { 0, 0, 1, 1, 2, 2 },
            new[] { 0, 0, 2, 0, 0, 2, 2, 2 }, new[] { 0, 0, 2, 0, 1, 1, 0, 2, 2, 2 },
            new[] { 0, 0, 2, 0, 0, 1, 2, 1, 0, 2, 2, 2 } };

        public static PixelPaint Face(int value)
        {
            value = Mathf.Clamp(value, 1, 6);
            if (Faces[value] != null) return Faces[value];
            var p = new PixelPaint(DieSize, DieSize);
            for (int j = 0; j < DieSize; j++)
                for (int i = 0; i < DieSize; i++)
                {
                    // Skipping the four corner pixels leaves them transparent, which rounds the
                    // outline.
                    bool corner = (i == 0 || i == DieSize - 1) && (j == 0 || j == DieSize - 1);
                    if (corner) continue;
                    bool outline = i == 0 || j == 0 || i == DieSize - 1 || j == DieSize - 1;
                    // The outline test comes first, so edge pixels stay BoneEdge. The ring just
                    // inside is Bone on the top and left and BoneShade on the bottom and right,
                    // which lights the top-left.
                    Color32 c = outline ? BoneEdge
                        : i == 1 || j == 1 ? Bone : i == DieSize - 2 || j == DieSize - 2 ? BoneShade : Bone;
                    // Seeding the hash with the face value gives each face its own fixed speckle,
                    // roughly one pixel in ten.
                    if (!outline && PixelPaint.Hash(i, j, value) > 0.9f) c = BoneShade;
                    p.Set(i, j, c);
                }
            int[] spots = Pips[Mathf.Clamp(value, 1, 6)];
            for (int i = 0; i < spots.Length; i += 2)
            {
                int px = 2 + spots[i] * 4, py = 2 + spots[i + 1] * 4;
                Color32 c = value == 1 ? PipRed : Pip;
                p.Set(px, py, c); p.Set(px + 1, py, c); p.Set(px, py + 1, c);
                p.Set(px + 1, py + 1, BoneDark);    // softened corner — two dots, not two squares
            }
            Faces[value] = p;
            return p;
        }

        private static PixelPaint _side;

        private static PixelPaint Side()
        {
            if (_side != null) return _side;
            _side = new PixelPaint(DieSize, DieSize);
            for (int j = 0; j < DieSize; j++)
                for (int i = 0; i < DieSize; i++)
                {
                    if ((i == 0 || i == DieSize - 1) && (j == 0 || j == DieSize - 1)) continue;
                    _side.Set(i, j, i == 0 || j == 0 || i == DieSize - 1 || j == DieSize - 1
                        ? BoneEdge : BoneDark);
                }
            return _side;
        }

        // A die in flight: its dark side set just below it, a cast shadow that widens, fades
        // and slides as height rises, then the face lifted by height and turned by degrees.
        public static void Die(PixelPaint p, float cx, float cy, int face, float degrees, float height)
        {
            // Drawn first, one pixel right and two down. The face stamped last then leaves the
            // side's dark bottom and right edges showing as the die's thickness.
            Blit(p, Side(), cx + 1, cy + 2 - height, degrees, 1f, -1f);
            float growth = 1f + height * 0.04f;
            // The shadow is an ellipse with half-axes 6·√growth by 3·√growth, clipped by the loop
            // bounds. At height 0 it spans 6 by 3 at alpha 90. At height 10 it spans about 7.1 by
            // 3.5, sits 2.5 px right, at alpha 50. From height 16.25 the alpha holds at 25.
            for (int j = -7; j <= 7; j++)
                for (int i = -8; i <= 8; i++)
                    if (i * i / (36f * growth) + j * j / (9f * growth) < 1f)
                        p.Blend(Mathf.RoundToInt(cx + 1 + i + height * 0.25f),
                                Mathf.RoundToInt(cy + 4 + j),
                                new Color32(0, 0, 0, (byte)Mathf.Clamp(90 - height * 4, 25, 90)));
            Blit(p, Face(face), cx, cy - height, degrees, 1f, -1f);
        }
    }
}
