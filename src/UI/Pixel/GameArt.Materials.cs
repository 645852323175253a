/*
 * Paints the table's leather-rimmed surfaces. Mat and Tray share one scheme: they blend a shadow
 * offset (2, 3) by testing Inside on shifted coordinates, then walk every pixel inside the rounded
 * rect. Edge gives each pixel's depth in pixels from the border, and that depth picks the band:
 * dark outline, lit or unlit leather rim, then the interior. Dither from the shared palette file
 * blends neighbouring shades.
 */
using UnityEngine;

namespace UI.Pixel
{
    // The table's cloth and its wares: the mat and the tray.
    public static partial class GameArt
    {
        // The felt mat inside r: a drop shadow, a leather rim lit on its top and left, and a
        // cloth that steps through three felts away from the rim.
        public static void Mat(PixelPaint p, RectInt r)
        {
            // Ordered dark to light, so a higher index is nearer the mat's centre.
            Color32[] felt =
            {
                new Color32(27, 49, 33, 255), new Color32(36, 64, 43, 255),
                new Color32(44, 77, 51, 255), new Color32(53, 90, 59, 255),
            };
            for (int j = r.yMin + 3; j < r.yMax + 4; j++)
                for (int i = r.xMin + 2; i < r.xMax + 3; i++)
                    if (Inside(i - 2, j - 3, r, 6)) p.Blend(i, j, Shade);
            for (int j = r.yMin; j < r.yMax; j++)
                for (int i = r.xMin; i < r.xMax; i++)
                {
                    if (!Inside(i, j, r, 6)) continue;
                    int e = Edge(i, j, r, 6);
                    Color32 c;
                    if (e == 0) c = Leather[0];
                    else if (e < 4)
                    {
                        // Only the rim within 4 px of the top or left edge takes the lighter
                        // leathers.
                        bool lit = j - r.yMin < 4 || i - r.xMin < 4;
                        c = Leather[e == 1 ? (lit ? 4 : 2) : (lit ? 3 : 1)];
                    }
                    else if (e == 4) c = felt[0];
                    else
                    {
                        // A Bayer dither steps the cloth between the three felts as it leaves the rim.
                        bool weave = e == 6 && (i + j) % 4 < 2;    // a weave just inside the rim
                        // Depth 5 gives k = 0 and felt[1]. Depth 14 gives k = 0.5, which dithers
                        // felt[3] onto 37.5% of pixels over felt[2]. From depth 19, k > 0.75 and
                        // the felt is solid felt[3].
                        float k = Mathf.Clamp01((e - 5) / 18f);
                        int g = k > 0.75f ? 3 : k > 0.35f
                            ? (Dither(i, j, (k - 0.35f) / 0.4f) ? 3 : 2)
                            : (Dither(i, j, k / 0.35f) ? 2 : 1);
                        c = weave ? new Color32(143, 166, 124, 255) : felt[g];
                    }
                    p.Set(i, j, c);
                }
        }

        /// <summary>
        /// Clamps the point into the rect shrunk by radius; only points left outside that core, in
        /// a corner, get a distance test. With a 0-based rect and radius 6, (2, 2) is 32 ≤ 36.5
        /// from core corner (6, 6) and lies inside, while (0, 0) at 72 does not.
        /// </summary>
        private static bool Inside(int x, int y, RectInt r, int radius)
        {
            if (x < r.xMin || y < r.yMin || x >= r.xMax || y >= r.yMax) return false;
            int cx = Mathf.Clamp(x, r.xMin + radius, r.xMax - 1 - radius);
            int cy = Mathf.Clamp(y, r.yMin + radius, r.yMax - 1 - radius);
            int dx = x - cx, dy = y - cy;
            return dx * dx + dy * dy <= radius * radius + 0.5f;
        }

        /// <summary>
        /// Along the straight sides this is the distance to the nearest side. In a corner it is
        /// radius minus the distance to the arc's centre, floored at 0. For (2, 2) with radius 6
        /// that is floor(6 − 5.66) = 0, the outline.
        /// </summary>
        private static int Edge(int x, int y, RectInt r, int radius)
        {
            int axial = Mathf.Min(Mathf.Min(x - r.xMin, r.xMax - 1 - x), Mathf.Min(y - r.yMin, r.yMax - 1 - y));
            int cx = Mathf.Clamp(x, r.xMin + radius, r.xMax - 1 - radius);
            int cy = Mathf.Clamp(y, r.yMin + radius, r.yMax - 1 - radius);
            if (cx == x || cy == y) return axial;
            float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            return Mathf.Min(axial, Mathf.Max(0, Mathf.FloorToInt(radius - d)));
        }

        private static readonly Color32[] Brass =
        {
            new Color32(90, 60, 20, 255), new Color32(160, 122, 51, 255),
            new Color32(216, 193, 123, 255), new Color32(246, 236, 184, 255),
        };

        // Drawn 5px past the footprint, with a brass stud in each corner.
        public static void Tray(PixelPaint p, RectInt r, int seed)
        {
            // The tray's rim and rounded corners lie in this 5-pixel margin, so depth 5 and beyond
            // is roughly the footprint r.
            var outer = new RectInt(r.xMin - 5, r.yMin - 5, r.width + 10, r.height + 10);
            for (int j = outer.yMin + 3; j < outer.yMax + 4; j++)
                for (int i = outer.xMin + 2; i < outer.xMax + 3; i++)
                    if (Inside(i - 2, j - 3, outer, 5)) p.Blend(i, j, Shade);
            for (int j = outer.yMin; j < outer.yMax; j++)
                for (int i = outer.xMin; i < outer.xMax; i++)
                {
                    if (!Inside(i, j, outer, 5)) continue;
                    int e = Edge(i, j, outer, 5);
                    Color32 c;
                    if (e == 0) c = Leather[0];
                    else if (e < 5)
                    {
                        bool lit = j - outer.yMin < 5 || i - outer.xMin < 5;
                        // Depth 4 repeats the dark outline as a seam before the bowl.
                        c = e == 4 ? Leather[0]
                            : (e == 1 ? Leather[lit ? 4 : 2] : Leather[lit ? 3 : 2]);
                        if (e == 2 && (i + j) % 3 == 0) c = new Color32(201, 154, 106, 255);
                    }
                    else
                    {
                        // The bowl's brightness comes from the distance to r's centre in
                        // half-widths. k is 1 at the centre and falls off faster vertically. It is
                        // solid Leather[3] above 0.6, then dithered down toward Leather[2].
                        float nx = (i - r.center.x) / (r.width * 0.5f), ny = (j - r.center.y) / (r.height * 0.5f);
                        float k = 1f - Mathf.Clamp01(nx * nx * 0.6f + ny * ny * 0.8f);
                        int byInner = j - r.yMin, byInnerX = i - r.xMin;
                        const float rim = 5f, liprim = 3f;
                        int g = k > 0.6f ? 3 : (Dither(i, j, k / 0.6f) ? 3 : 2);
                        // The footprint's top 5 rows and left 3 columns dither toward Leather[1],
                        // darkest at the edge, so the bowl reads as sunk under its top-left lip.
                        if (byInner < rim && Dither(i, j, 1f - byInner / rim)) g = 1;
                        else if (byInnerX < liprim && Dither(i, j, 1f - byInnerX / liprim)) g = 1;
                        c = Leather[g];
                    }
                    p.Set(i, j, c);
                }
            // Each stud's centre sits 3 px in from an outer corner. It is six pixels shaded from
            // Brass[3] at the top-left to Brass[0] at the bottom-right.
            foreach (var t in new[] { new Vector2Int(outer.xMin + 3, outer.yMin + 3),
                new Vector2Int(outer.xMax - 4, outer.yMin + 3), new Vector2Int(outer.xMin + 3, outer.yMax - 4),
                new Vector2Int(outer.xMax - 4, outer.yMax - 4) })
            { p.Set(t.x - 1, t.y - 1, Brass[3]); p.Set(t.x, t.y - 1, Brass[2]);
              p.Set(t.x - 1, t.y, Brass[2]); p.Set(t.x, t.y, Brass[1]);
              p.Set(t.x + 1, t.y, Brass[0]); p.Set(t.x, t.y + 1, Brass[0]); }
        }
    }
}
