/*
 * Draws the guild rank emblems as PixelPaint pictures at two scales. Badge and Emperor build a W
 * by H picture back to front around the fixed centre Cx, Cy: rays, wings, ribbons, wreath, the
 * medal or dyed seal, rims, nails and a crown or gem, each later call painting over earlier
 * pixels. Rays, wreath and nails go into separate layers so that Remap can recolour just their
 * gold for the three medal ranks before Over lays them on. Small and EmperorSmall redraw the same
 * parts in a 12 to 64 pixel square with 5 by 5 devices and add their own one-pixel cast shadow.
 * Rank picks palette, device, size and medal or seal; tier adds nails, wreath or bead ring, stones
 * and rays.
 */
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>Pixel emblems for guild ranks and veteran tiers.
    /// Five ranks each carry their own device; from the third rank on they sit in
    /// a dyed seal with a crown instead of a metal medal. Tiers add nails, a
    /// wreath, a gem or crown stone, and finally a sunburst. The Emperor has an
    /// emblem of his own. Every emblem gets a fixed drop shadow.</summary>
    public static class RankArt
    {
        /// <summary>
        /// W and H size every full canvas made by Badge and Emperor; the icon methods take a square
        /// size instead. Small also reuses W as a plain offset in its cloth stripes.
        /// </summary>
        public const int W = 100;
        public const int H = 108;
        /// <summary>
        /// Ranks and Tiers bound the clamps in Badge and Small, so every array indexed by the
        /// clamped rank (Names, Dye, Radius, Devices, SmallDevices) must keep five entries.
        /// </summary>
        public const int Ranks = 5;
        public const int Tiers = 5;
        /// <summary>
        /// Every full-size routine rounds this centre to pixel (50, 52), so the medal, rims, crown,
        /// nails and the device grid in DeviceAt share one centre pixel.
        /// </summary>
        private const float Cx = 50f, Cy = 52f;

        /// <summary>
        /// The Wax shades form the Emperor's dark seal face, passed to Seal as mid, light and dark.
        /// EmperorSmall reuses them for its face, and WaxDark is also the cut drawn under the
        /// eagle.
        /// </summary>
        private static readonly Color32 Wax = new Color32(42, 36, 40, 255);
        private static readonly Color32 WaxLight = new Color32(76, 68, 74, 255);
        private static readonly Color32 WaxDark = new Color32(18, 14, 16, 255);
        /// <summary>
        /// Cross and CrossLight colour the eagle's orb, the stone on the arch and the stone in the
        /// small crown.
        /// </summary>
        private static readonly Color32 Cross = new Color32(200, 44, 60, 255);
        private static readonly Color32 CrossLight = new Color32(232, 106, 106, 255);
        /// <summary>
        /// A 9 by 9 grid read through DeviceAt, where '#' marks a filled cell; each row needs nine
        /// characters because DeviceAt reads columns 0 to 8 without checking row length.
        /// </summary>
        private static readonly string[] EagleDevice =
        {
            "##.....##",
            ".##...##.",
            "..#####..",
            "#..###..#",
            "#########",
            ".#######.",
            "..#####..",
            "...#.#...",
            "..##.##.."
        };
        /// <summary>
        /// Its only filled cell, row 4 column 4, is also filled in EagleDevice, so Emperor must
        /// test the orb before the eagle or the orb would come out gold.
        /// </summary>
        private static readonly string[] EagleOrb =
        {
            ".........",
            ".........",
            ".........",
            ".........",
            "....#....",
            ".........",
            ".........",
            ".........",
            "........."
        };
        /// <summary>
        /// An all-empty grid handed to Seal in place of a rank device; the eagle is painted
        /// afterwards by Emperor's own loop.
        /// </summary>
        private static readonly string[] Blank =
        {
            ".........",
            ".........",
            ".........",
            ".........",
            ".........",
            ".........",
            ".........",
            ".........",
            "........."
        };
        /// <summary>
        /// Scaled by EmperorSmall's dot size; its centre cell is painted red there whatever the
        /// grid holds.
        /// </summary>
        private static readonly string[] EagleSmallDevice =
        {
            "#.#.#",
            ".###.",
            "#####",
            ".###.",
            "#...#"
        };

        public const string EmperorName = "Cisár";

        /// <summary>The Emperor's emblem: sunburst, wings, ribbons, a full wreath, a dark
        /// seal with the eagle and its red orb, a double gold rim, nails, a gemmed crown
        /// and the imperial arch above it.</summary>
        public static PixelPaint Emperor()
        {
            // Paint order is back to front, and each step overwrites what lies under it: rays,
            // wings, ribbons, wreath, seal, two rims, the eagle, nails, crown and arch.
            var p = new PixelPaint(W, H);
            // This is the same radius as Radius[4], so the seal, wings, rims and crown sit where
            // they do on the top rank's badge.
            float r = 20f;

            var sun = new PixelPaint(W, H);
            Sunburst(sun, r);
            p.Over(sun);
            Wings(p, r);
            // Ribbons start 0.45r to each side of the centre and 0.8r below it (x 41 and 59, y 68
            // for r = 20). The second call negates the last two arguments to mirror the first, and
            // the length 21 equals Badge's rank-4 ribbon, 9 + 4 * 3.
            PopupArt.Hanging(p, Cx - r * 0.45f, Cy + r * 0.8f, 21f, 16f, 10f);
            PopupArt.Hanging(p, Cx + r * 0.45f, Cy + r * 0.8f, 21f, -16f, -10f);

            var wreath = new PixelPaint(W, H);
            // Full wreath (fraction 1) at radius r + 10 = 30, painted in its own layer and left in
            // gold because nothing remaps it here.
            PopupArt.Wreath(wreath, Cx, Cy, r + 10f, 1f);
            p.Over(wreath);

            // The number 99 lies outside the 3 to 27 that Badge passes (rank * 5 + tier + 3).
            PopupArt.Seal(p, Cx, Cy, r, 0f, 99, Wax, WaxLight, WaxDark, Blank);
            // Two gold rims, each 2.6 pixels wide, from 21.2 to 23.8 and from 24.6 to 27.2,
            // leaving a 0.8-pixel gap between them.
            Rim(p, r + 1.2f, false);
            Rim(p, r + 4.6f, false);

            // the eagle in gold with a dark cut below it, the orb in red
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // DeviceAt maps each pixel to a cell of the 9 by 9 grids. Orb pixels are red when
                // their lower-right neighbour is still orb and light red on the lower-right edge.
                // Eagle pixels are gold when their upper-left neighbour is eagle and light on the
                // upper-left edge, and non-eagle pixels just below and right of the eagle get
                // WaxDark.
                if (DeviceAt(EagleOrb, r, x, y))
                    p.Set(x, y, DeviceAt(EagleOrb, r, x + 1, y + 1) ? Cross : CrossLight);
                else if (DeviceAt(EagleDevice, r, x, y))
                    p.Set(x, y, DeviceAt(EagleDevice, r, x - 1, y - 1) ? PopupArt.Gilt : PopupArt.GiltLight);
                else if (DeviceAt(EagleDevice, r, x - 1, y - 1))
                    p.Set(x, y, WaxDark);
            }

            var nails = new PixelPaint(W, H);
            // 0.7071 is cos 45 degrees, so d puts the nails on the diagonals at distance r + 5 =
            // 25: d is about 17.68, giving tacks at x 32 and 68, y 34 and 70.
            float d = (r + 5f) * 0.7071f;
            foreach (int sx in new[] { -1, 1 })
            foreach (int sy in new[] { -1, 1 })
                PopupArt.Tack(nails, Mathf.RoundToInt(Cx + sx * d), Mathf.RoundToInt(Cy + sy * d), 1f);
            p.Over(nails);

            // With r + 6 = 26 the crown's bottom row lands on y 26 (Cy - 26) and its points on y
            // 20. ImperialArch gets the same radius so its arch starts from that point row.
            Crown(p, r + 6f, true);
            ImperialArch(p, r + 6f);
            // The shadow is added by PixelDraw.Shadowed on the finished picture, so everything
            // drawn above takes part in it.
            return PixelDraw.Shadowed(p, 1, 2, 110);
        }

        /// <summary>A pearled arch over the crown, topped by an orb and a cross.</summary>
        private static void ImperialArch(PixelPaint p, float r)
        {
            // top equals the row of the crown's points when given the same r as Crown (Round(Cy -
            // r) - 6). For r = 26 that is row 20.
            int ax = Mathf.RoundToInt(Cx);
            int top = Mathf.RoundToInt(Cy - r) - 6;
            for (int dx = -8; dx <= 8; dx++)
            {
                float t = dx / 8f;
                // The arch is a parabola over dx from -8 to 8: dx = 0 gives y = top - 7 (13 for r
                // = 26), and dx = ±8 gives t² = 1, so y = top - 1 (19).
                int y = top - 1 - Mathf.RoundToInt((1f - t * t) * 6f);
                // The three middle pixels are the lightest; the left half is mid gold and the
                // right half dark, so the arch is lit from the left.
                p.Set(ax + dx, y, Mathf.Abs(dx) < 3 ? PopupArt.GiltLight : dx < 0 ? PopupArt.Gilt : PopupArt.GiltDark);
                // Pearl dots go one row under the arch line where |dx| is 1, 4 or 7.
                if (Mathf.Abs(dx) % 3 == 1)
                    p.Set(ax + dx, y + 1, new Color32(224, 228, 240, 255));
            }

            // The orb sits at top - 8, one row above the arch peak. It is red with a light left
            // pixel and a dark right one, and carries a three-pixel stem whose top pixel is light.
            int orb = top - 8;
            p.Set(ax, orb, Cross);
            p.Set(ax - 1, orb, CrossLight);
            p.Set(ax + 1, orb, PopupArt.GiltDark);
            for (int k = 1; k <= 3; k++)
                p.Set(ax, orb - k, k == 3 ? PopupArt.GiltLight : PopupArt.Gilt);
            // The two side pixels at orb - 2 cross the stem, forming the cross on the orb.
            p.Set(ax - 1, orb - 2, PopupArt.Gilt);
            p.Set(ax + 1, orb - 2, PopupArt.Gilt);
        }

        /// <summary>The Emperor's emblem at icon size: rays, wings, sash, a bead ring,
        /// the dark face with the small eagle, double gold ring, nails and a crown.</summary>
        public static PixelPaint EmperorSmall(int size)
        {
            // The size is clamped to 12 to 64 pixels; all radii below scale from it.
            size = Mathf.Clamp(size, 12, 64);
            var p = new PixelPaint(size, size);
            // For size 32: cx = 16, face = 8.96 and outer = 9.96. outer is where the wings, sash,
            // rays and crown start.
            float cx = size * 0.5f, face = size * 0.28f, outer = face + 1f;
            Color32[] gold = { PopupArt.GiltLight, PopupArt.Gilt, PopupArt.GiltDark };

            // Eight rays run from just outside outer to half a pixel short of the canvas edge
            // (10.96 to 15.5 for size 32).
            SmallRays(p, cx, cx, outer + 1f, cx - 0.5f, gold);

            // Three short strokes a side form the wings. Each starts a pixel beyond outer and
            // rises 0.25 pixel per step outward. Lower strokes are shorter, by 0.12 face each, and
            // spaced at least one row apart, and the top stroke is the lightest.
            for (int side = -1; side <= 1; side += 2)
            for (int k = 0; k < 3; k++)
            for (float len = face * (0.55f - k * 0.12f), t = 0f; t <= len; t += 0.5f)
                p.Set(Mathf.RoundToInt(cx + side * (outer + 1f + t)),
                      Mathf.RoundToInt(cx - face * 0.35f + k * Mathf.Max(1f, face * 0.2f) - t * 0.25f),
                      k == 0 ? PopupArt.GiltLight : PopupArt.Gilt);

            var red = new Color32(166, 44, 52, 255);
            var redDark = new Color32(106, 22, 32, 255);
            // Six sash dots a side start one pixel inside outer below the centre and step one row
            // down and 0.35 pixel outward; the last dot is dark.
            for (int side = -1; side <= 1; side += 2)
            for (int k = 0; k < 6; k++)
                p.Set(Mathf.RoundToInt(cx + side * (face * 0.4f + k * 0.35f)),
                      Mathf.RoundToInt(cx + outer - 1f + k),
                      k == 5 ? redDark : red);

            // ring * 6.3 is about the ring's circumference, so the dots fall roughly one per
            // pixel. Gold shades cycle every three dots, and every fourth dot gets a twin one
            // pixel further out.
            float ring = outer + 2f;
            int rayDots = Mathf.RoundToInt(ring * 6.3f);
            for (int i = 0; i < rayDots; i++)
            {
                float f = (float)i / rayDots;
                // Angles start at 90 degrees, straight below the centre, so skipping f from 0.42
                // to 0.58 leaves the arc from about 241 to 299 degrees open above the face, where
                // the crown goes.
                if (f > 0.42f && f < 0.58f) continue;
                float a = (90f + f * 360f) * Mathf.Deg2Rad;
                p.Set(Mathf.RoundToInt(cx + Mathf.Cos(a) * ring),
                      Mathf.RoundToInt(cx + Mathf.Sin(a) * ring), gold[i % 3]);
                if (i % 4 == 1)
                    p.Set(Mathf.RoundToInt(cx + Mathf.Cos(a) * (ring + 1f)),
                          Mathf.RoundToInt(cx + Mathf.Sin(a) * (ring + 1f)), gold[1]);
            }

            // Each distance is measured to the pixel centre (dx + 0.5), so the disc is symmetric
            // about the grid point c. The outermost pixel ring is the rim, lit on the upper-left
            // half, and a diagonal band from -0.9 to -0.45 of the face radius gives the face its
            // glint.
            int r = Mathf.CeilToInt(outer) + 2;
            int c = Mathf.FloorToInt(cx);
            for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                float d = Mathf.Sqrt((dx + 0.5f) * (dx + 0.5f) + (dy + 0.5f) * (dy + 0.5f));
                if (d > face) continue;
                bool darkA = dx + dy < 0;
                float along = (dx + dy) / face;
                p.Set(c + dx, c + dy,
                      d > face - 1f ? (darkA ? WaxLight : WaxDark)
                      : along > -0.9f && along < -0.45f ? WaxLight : Wax);
            }

            // The device doubles once the face reaches 9 pixels: size 32 gives face 8.96, so dot
            // is 1 and the eagle is 5 by 5; size 33 gives 9.24, so it is 10 by 10.
            int dot = face >= 9f ? 2 : 1;
            int w = 5 * dot, h = 5 * dot;
            int ox = c - w / 2, oy = c - h / 2;
            for (int py2 = 0; py2 < h; py2++)
            for (int pxx = 0; pxx < w; pxx++)
            {
                bool on = EagleSmallDevice[py2 / dot][pxx / dot] == '#';
                // The centre cell is red whatever the grid holds. Other filled pixels are light in
                // the upper-left triangle (pxx + py2 < w) and mid gold below it.
                if (py2 / dot == 2 && pxx / dot == 2) p.Set(ox + pxx, oy + py2, Cross);
                else if (on) p.Set(ox + pxx, oy + py2, pxx + py2 < w ? PopupArt.GiltLight : PopupArt.Gilt);
            }

            // Two rings outside the face; for size 32 they cover 8.96 to 10.16 and 11.16 to 12.16.
            SmallRing(p, cx, face, 1.2f, gold);
            SmallRing(p, cx, face + 2.2f, 1f, gold);

            // gold points at the four diagonals
            float d4 = outer * 0.7071f;
            // Gold points sit at distance outer along each diagonal, pulled half a pixel toward
            // the top left to match the disc's centre. Only the upper-left point is light; the
            // other three use the dark shade.
            foreach (int sdx in new[] { -1, 1 })
            foreach (int sdy in new[] { -1, 1 })
                p.Set(Mathf.RoundToInt(cx + sdx * d4 - 0.5f),
                      Mathf.RoundToInt(cx + sdy * d4 - 0.5f), sdx + sdy < 0 ? gold[0] : gold[2]);

            string[] stones = { "#.#.#", "#####", "#####" };
            // The variable sx holds a row here: the row just above the ring, round(cx - outer -
            // 1). The 5 by 3 crown takes the three rows above it, centred on c.
            int sx = Mathf.RoundToInt(cx - outer - 1f);
            int gsx = c - 2, gsy = sx - 3;
            for (int dy = 0; dy < 3; dy++)
            for (int dxx = 0; dxx < 5; dxx++)
                if (stones[dy][dxx] == '#')
                    p.Set(gsx + dxx, gsy + dy, dy == 2 ? PopupArt.GiltDark
                          : dxx < 2 ? PopupArt.GiltLight : PopupArt.Gilt);
            // A red stone goes in the crown's middle row, then a small cross above it: gold arms
            // at gsy - 1, a light stem pixel at gsy - 2 and a red tip at gsy - 3.
            p.Set(gsx + 2, gsy + 1, Cross);
            p.Set(gsx + 1, gsy - 1, PopupArt.Gilt);
            p.Set(gsx + 2, gsy - 2, PopupArt.GiltLight);
            p.Set(gsx + 3, gsy - 1, PopupArt.Gilt);
            p.Set(gsx + 2, gsy - 3, Cross);

            // Scanning from the bottom right means each pixel's upper-left source is read before
            // anything there can change. The cast colour's alpha is not 255, so shadows never cast
            // further shadows, and only fully transparent pixels receive one.
            var cast = new Color32(20, 14, 13, 110);
            for (int y = size - 1; y >= 0; y--)
            for (int x = size - 1; x >= 0; x--)
                if (p.Get(x, y).a == 0 && x > 0 && y > 0 && p.Get(x - 1, y - 1).a == 255) p.Set(x, y, cast);
            return p;
        }

        /// <summary>The badge at icon size: every rank keeps its device and its tier
        /// marks in simplified form, with a one-pixel drop shadow.</summary>
        public static PixelPaint Small(int rank, int tier, int size)
        {
            // All three inputs are clamped, so out-of-range values draw the nearest valid rank,
            // tier or size instead of failing on array indexes.
            rank = Mathf.Clamp(rank, 0, Ranks - 1);
            tier = Mathf.Clamp(tier, 0, Tiers - 1);
            size = Mathf.Clamp(size, 12, 64);
            var p = new PixelPaint(size, size);
            float cx = size * 0.5f;
            bool hero = rank <= 2;       // distinct medal faces
            bool silver = rank >= 3;     // seal ranks
            // The face shrinks from 0.33 to 0.28 of the size whenever rays (tier 4) or wings (rank
            // 4) are drawn, leaving room for them around it. For size 32 that is 10.56 against
            // 8.96.
            float face = size * (tier >= 4 || rank == 4 ? 0.28f : 0.33f);
            // Seal ranks reserve one more pixel outside the face for their metal ring; medal ranks
            // start their sash, crown row and bead ring at the face edge.
            float outer = silver ? face + 1f : face;
            // Medal ranks 0 to 2 take device, ray and nail colours from Leaves, Rays and Nails;
            // seal ranks use the gold trio for all three.
            Color32[] medal = Face(rank), metal = RimOf(rank);
            Color32[] devColor = hero ? Leaves[rank]
                                      : new[] { PopupArt.GiltLight, PopupArt.Gilt, PopupArt.GiltDark };
            Color32[] rayGold = hero ? Rays[rank]
                                     : new[] { PopupArt.GiltLight, PopupArt.Gilt, PopupArt.GiltDark };
            Color32[] pinGold = hero ? Nails[rank]
                                     : new[] { PopupArt.GiltLight, PopupArt.Gilt, PopupArt.GiltDark };

            // Only tier 4 gets rays, the same eight-ray pattern EmperorSmall uses, in the rank's
            // ray metal.
            if (tier >= 4) SmallRays(p, cx, cx, outer + 1f, cx - 0.5f, rayGold);

            // wings for the top rank
            if (rank == 4)
            for (int side = -1; side <= 1; side += 2)
            for (int k = 0; k < 3; k++)
            for (float len = face * (0.55f - k * 0.12f), t = 0f; t <= len; t += 0.5f)
                p.Set(Mathf.RoundToInt(cx + side * (outer + 1f + t)),
                      Mathf.RoundToInt(cx - face * 0.35f + k * Mathf.Max(1f, face * 0.2f) - t * 0.25f),
                      k == 0 ? PopupArt.GiltLight : PopupArt.Gilt);

            if (rank >= 1)
            {
                // hanging sash, longer with each rank
                int sashDots = 2 + rank;
                // The sash has 2 + rank dots a side: 3 at rank 1, 6 at rank 4, the length
                // EmperorSmall always uses.
                Color32 red = new Color32(166, 44, 52, 255), redDark = new Color32(106, 22, 32, 255);
                for (int side = -1; side <= 1; side += 2)
                for (int k = 0; k < sashDots; k++)
                {
                    int px = Mathf.RoundToInt(cx + side * (face * 0.4f + k * 0.35f));
                    int py = Mathf.RoundToInt(cx + outer - 1f + k);
                    p.Set(px, py, k == sashDots - 1 ? redDark : red);
                }
            }

            // Tier 2 keeps only f up to 0.66, that is 90 to about 328 degrees, leaving the arc
            // from there back round to 90 degrees open. Tier 3 and up, and every seal rank, also
            // skip the arc above the face.
            if (tier >= 2)
            {
                // bead ring: partial at tier 2, full from tier 3 on
                float h = outer + 2f;
                // About one dot per pixel of circumference, since 6.3 is close to two pi.
                int dots = Mathf.RoundToInt(h * 6.3f);
                for (int i = 0; i < dots; i++)
                {
                    float f = (float)i / dots;
                    if (tier == 2 && f > 0.66f) continue;
                    if (f > 0.42f && f < 0.58f && (tier >= 3 || silver)) continue;
                    float a = (90f + f * 360f) * Mathf.Deg2Rad;
                    int px = Mathf.RoundToInt(cx + Mathf.Cos(a) * h);
                    int py = Mathf.RoundToInt(cx + Mathf.Sin(a) * h);
                    p.Set(px, py, i % 3 == 0 ? devColor[0] : (i % 3 == 1 ? devColor[1] : devColor[2]));
                    if (i % 4 == 1)
                        p.Set(Mathf.RoundToInt(cx + Mathf.Cos(a) * (h + 1f)),
                              Mathf.RoundToInt(cx + Mathf.Sin(a) * (h + 1f)), devColor[1]);
                }
            }

            // coin face with its rim
            int r = Mathf.CeilToInt(outer) + 2;
            // The disc uses the same half-pixel-centred distance as EmperorSmall, so its outermost
            // ring of pixels is the rim in the rank's RimOf metal, lit on the upper-left half.
            for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                float d = Mathf.Sqrt((dx + 0.5f) * (dx + 0.5f) + (dy + 0.5f) * (dy + 0.5f));
                if (d > face) continue;
                bool darkA = dx + dy < 0;
                Color32 col;
                // Rank 0 stripes by row. Adding W keeps the operand positive for negative dy, and
                // since W % 3 is 1 the pattern is (dy + 1) % 3: dy = 0 is mid, dy = -1 dark, dy =
                // 1 light.
                if (d > face - 1f) col = darkA ? metal[0] : metal[2];
                else if (rank == 0)
                    // cloth: horizontal stripes
                    col = (dy + W) % 3 == 1 ? medal[1] : (dy + W) % 3 == 0 ? medal[2] : medal[0];
                else
                {
                    // The other ranks get a light diagonal band from -0.9 to -0.45 of the radius
                    // and a thin dark band from -0.4 to -0.25, both toward the top left.
                    float along = (dx + dy) / face;
                    col = along > -0.9f && along < -0.45f ? medal[0]
                        : along > -0.4f && along < -0.25f ? medal[2] : medal[1];
                }
                p.Set(Mathf.FloorToInt(cx) + dx, Mathf.FloorToInt(cx) + dy, col);
            }

            // the device, cut into the face
            var devs = SmallDevices[rank];
            // Devices double at face 9 or more. For size 32 at tier below 4 and rank below 4, the
            // face is 10.56, so the 5 by 5 device is drawn 10 by 10.
            int dot = face >= 9f ? 2 : 1;
            int ww = devs[0].Length * dot, hh = devs.Length * dot;
            int ox = Mathf.FloorToInt(cx) - ww / 2, oy = Mathf.FloorToInt(cx) - hh / 2;
            // The cut is 60 percent of the face's darkest shade; the cloth rank uses a fixed brown
            // instead.
            Color32 giltCut = rank == 0 ? new Color32(58, 30, 18, 255)
                                        : new Color32((byte)(medal[2].r * 0.6f),
                                                      (byte)(medal[2].g * 0.6f),
                                                      (byte)(medal[2].b * 0.6f), 255);
            for (int py2 = 0; py2 < hh; py2++)
            for (int px2 = 0; px2 < ww; px2++)
                if (devs[py2 / dot][px2 / dot] == '#')
                {
                    // The light edge goes one pixel below the lowest pixel of each filled cell. It
                    // only appears when cells are two pixels tall, because at one pixel it would
                    // cover the next cell's space.
                    p.Set(ox + px2, oy + py2, giltCut);
                    // light edge under the cut, except on the cloth face
                    if (rank != 0 && dot > 1 && (py2 + 1 >= hh || devs[(py2 + 1) / dot][px2 / dot] != '#'))
                        p.Set(ox + px2, oy + py2 + 1, medal[0]);
                }

            // the seal ranks get a metal ring, the top rank a second one
            if (silver)
                SmallRing(p, cx, face, 1.2f,
                          rank == 2 ? new[] { new Color32(240, 242, 246, 255), new Color32(204, 210, 220, 255), new Color32(124, 132, 148, 255) }
                          : devColor);

            // Rank 4 gets a second, one-pixel ring 2.2 pixels further out, the same spacing
            // EmperorSmall uses.
            if (rank == 4) SmallRing(p, cx, face + 2.2f, 1f, devColor);

            // nails at the four diagonals
            if (tier >= 1)
            {
                // Nails go on the diagonals at 0.7071 times the radius: on the ring for seal
                // ranks, half a pixel inside the face edge for medals. The -0.5 shift matches the
                // disc's centre. Only the upper-left nail takes the light shade.
                float d2 = (silver ? outer : face - 0.5f) * 0.7071f;
                foreach (int sdx in new[] { -1, 1 })
                foreach (int sdy in new[] { -1, 1 })
                {
                    int px = Mathf.RoundToInt(cx + sdx * d2 - 0.5f);
                    int py = Mathf.RoundToInt(cx + sdy * d2 - 0.5f);
                    p.Set(px, py, sdx + sdy < 0 ? pinGold[0] : pinGold[2]);
                }
            }

            // a crown on the seal ranks, otherwise a stone above the badge
            int by = Mathf.RoundToInt(cx - outer - 1f);
            if (rank >= 3)
            {
                // The crown is the same 5 by 3 pattern as EmperorSmall's, resting on the row just
                // above the face. It gets a red stone only from tier 3.
                string[] dia = { "#.#.#", "#####", "#####" };
                int sx = Mathf.FloorToInt(cx) - 2, sy = by - 3;
                for (int dy = 0; dy < 3; dy++)
                for (int dx = 0; dx < 5; dx++)
                    if (dia[dy][dx] == '#')
                        p.Set(sx + dx, sy + dy, dy == 2 ? PopupArt.GiltDark
                              : dx < 2 ? PopupArt.GiltLight : PopupArt.Gilt);
                if (tier >= 3) p.Set(sx + 2, sy + 1, new Color32(200, 44, 60, 255));
            }
            else if (tier >= 3 && Stones[rank] != null)
            {
                // Medal ranks with a stone (ranks 1 and 2; Stones[0] is null) get a five-pixel
                // plus centred two rows above the face, lit from the top left.
                Color32[] st = Stones[rank];
                int gx = Mathf.FloorToInt(cx), gy = by - 2;
                p.Set(gx, gy, st[1]); p.Set(gx - 1, gy, st[0]); p.Set(gx + 1, gy, st[2]);
                p.Set(gx, gy - 1, st[0]); p.Set(gx, gy + 1, st[2]);
            }

            // This is the same bottom-right-first cast shadow as in EmperorSmall, applied after
            // every part is drawn.
            var cast = new Color32(20, 14, 13, 110);
            for (int y = size - 1; y >= 0; y--)
            for (int x = size - 1; x >= 0; x--)
                if (p.Get(x, y).a == 0 && x > 0 && y > 0 && p.Get(x - 1, y - 1).a == 255) p.Set(x, y, cast);
            return p;
        }

        /// <summary>A ring of the given width just outside radius `r`, lit from the top left.</summary>
        private static void SmallRing(PixelPaint p, float c, float r, float width, Color32[] metal)
        {
            // The loop bound reaches one pixel past the outer edge; only pixels whose centre
            // distance d satisfies r < d ≤ r + width are painted. With r = 9 and width 1.2 that is
            // the band from 9 to 10.2.
            int n = Mathf.CeilToInt(r + width) + 1;
            for (int dy = -n; dy <= n; dy++)
            for (int dx = -n; dx <= n; dx++)
            {
                float d = Mathf.Sqrt((dx + 0.5f) * (dx + 0.5f) + (dy + 0.5f) * (dy + 0.5f));
                if (d <= r || d > r + width) continue;
                bool darkA = dx + dy < 0;
                // The upper-left half takes metal[0]. The lower right, past dx + dy = 0.6r, takes
                // metal[2], and the rest metal[1].
                p.Set(Mathf.FloorToInt(c) + dx, Mathf.FloorToInt(c) + dy,
                      darkA ? metal[0] : (dx + dy > r * 0.6f ? metal[2] : metal[1]));
            }
        }

        /// <summary>Eight rays on the axes and diagonals, in the given metal.</summary>
        private static void SmallRays(PixelPaint p, float cx, float cy, float from, float to, Color32[] metal)
        {
            // Rays step 45 degrees from angle 0 in half-pixel steps. Axis rays take metal[0] and
            // diagonals metal[1], and flooring keeps each step on a whole pixel.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                bool axis = i % 2 == 0;
                for (float f = from; f <= to; f += 0.5f)
                    p.Set(Mathf.FloorToInt(cx + Mathf.Cos(a) * f),
                          Mathf.FloorToInt(cy + Mathf.Sin(a) * f), axis ? metal[0] : metal[1]);
            }
        }

        /// <summary>Face colors lightest-to-darkest for each rank.</summary>
        private static Color32[] Face(int rank)
        {
            // Only Small calls this. Any rank past 3 falls to the default, and rank 3 returns the
            // same colours as its RimOf entry.
            switch (rank)
            {
                case 0:  return new[] { new Color32(168, 112, 64, 255), new Color32(142, 89, 48, 255), new Color32(107, 58, 36, 255) };
                case 1:  return new[] { QuestTab.Light[2], QuestTab.Mid[2], QuestTab.Dark[2] };
                case 2:  return new[] { new Color32(134, 160, 192, 255), new Color32(90, 112, 144, 255), new Color32(54, 70, 98, 255) };
                case 3:  return new[] { QuestTab.Light[0], QuestTab.Mid[0], QuestTab.Dark[0] };
                default: return new[] { QuestTab.Light[4], QuestTab.Mid[4], QuestTab.Dark[4] };
            }
        }

        /// <summary>Rim metal lightest-to-darkest, matched to each rank's medal face.</summary>
        private static Color32[] RimOf(int rank)
        {
            switch (rank)
            {
                case 0:  return new[] { new Color32(142, 89, 48, 255), new Color32(107, 58, 36, 255), new Color32(68, 36, 22, 255) };
                case 1:  return new[] { new Color32(216, 156, 104, 255), new Color32(168, 110, 62, 255), new Color32(98, 58, 34, 255) };
                case 2:  return new[] { new Color32(228, 234, 242, 255), new Color32(168, 178, 194, 255), new Color32(90, 98, 116, 255) };
                case 3:  return new[] { QuestTab.Light[0], QuestTab.Mid[0], QuestTab.Dark[0] };
                default: return new[] { QuestTab.Light[4], QuestTab.Mid[4], QuestTab.Dark[4] };
            }
        }

        /// <summary>
        /// Indexed by the clamped rank, like Dye, Radius, Devices and SmallDevices, so all five
        /// must stay in the same order.
        /// </summary>
        public static readonly string[] Names = { "Pacholok", "Žoldnier", "Rytier", "Pán", "Vojvoda" };
        /// <summary>
        /// Ranks 0 to 2 (-1) draw Medal; ranks 3 and 4 draw Seal with QuestTab palette index 0 or
        /// 4.
        /// </summary>
        private static readonly int[] Dye = { -1, -1, -1, 0, 4 };          // seal dye, -1 medal
        /// <summary>
        /// Radii grow 1.5 pixels per rank. Crown, nails, ribbons, wreath and gem positions in Badge
        /// are all offsets from this value.
        /// </summary>
        private static readonly float[] Radius = { 14f, 15.5f, 17f, 18.5f, 20f };
        /// <summary>
        /// 9 by 9 grids for DeviceAt and Seal, one per rank; Medal cuts them into the face, and
        /// their rows must be nine characters long.
        /// </summary>
        private static readonly string[][] Devices =
        {
            new[] { "....#....", "...###...", "...###...", "...###...", "...###...", ".#######.", "....#....", "....#....", "...###..." },
            new[] { "#.#.#.#.#", "#########", ".#######.", ".###.###.", ".#######.", ".#######.", ".###.###.", ".##...##.", ".##...##." },
            new[] { "..#####..", ".#######.", "#########", "#########", "##.....##", "####.####", "####.####", ".#######.", "..#####.." },
            new[] { ".........", "#...#...#", "##.###.##", "#########", "#########", "#########", ".........", ".........", "........." },
            new[] { "#...#...#", "##.###.##", "#########", "#########", ".........", "..#...#..", ".###.###.", "..#...#..", "........." },
        };
        /// <summary>
        /// 5 by 5 grids for Small, scaled by its dot size; every row must have as many characters
        /// as the first, which sets the width.
        /// </summary>
        private static readonly string[][] SmallDevices =
        {
            new[] { "..#..", "..#..", "..#..", ".###.", "..#.." },
            new[] { "#.#.#", "#####", ".###.", ".###.", ".#.#." },
            new[] { ".###.", "#####", "#...#", "#####", ".###." },
            new[] { ".....", "#.#.#", "#####", "#####", "....." },
            new[] { "#.#.#", "#####", ".....", "#...#", "....." },
        };
        /// <summary>
        /// Leaves has entries only for ranks 0 to 2. Badge and Small index it only when rank is at
        /// most 2, apart from the stone branch in Badge, which is likewise reached only below rank
        /// 3.
        /// </summary>
        private static readonly Color32[][] Leaves =
        {
            new[] { new Color32(155, 176, 90, 255), new Color32(111, 134, 60, 255), new Color32(68, 86, 40, 255) },
            new[] { new Color32(216, 156, 104, 255), new Color32(168, 110, 62, 255), new Color32(98, 58, 34, 255) },
            new[] { new Color32(228, 234, 242, 255), new Color32(168, 178, 194, 255), new Color32(90, 98, 116, 255) },
        };
        // the medal ranks take their own metal for rays and nails instead of gold
        private static readonly Color32[][] Rays =
        {
            new[] { new Color32(168, 112, 64, 255), new Color32(142, 89, 48, 255), new Color32(107, 58, 36, 255) }, Leaves[1], Leaves[2],
        };
        /// <summary>
        /// Like Rays, Nails reuses the Leaves metals for ranks 1 and 2, with its own grey for rank
        /// 0.
        /// </summary>
        private static readonly Color32[][] Nails =
        {
            new[] { new Color32(176, 182, 194, 255), new Color32(124, 130, 144, 255), new Color32(74, 78, 90, 255) }, Leaves[1], Leaves[2],
        };
        /// <summary>
        /// The null for rank 0 is why both stone branches test Stones[rank] != null.
        /// </summary>
        private static readonly Color32[][] Stones =
        {
            null,
            new[] { new Color32(106, 208, 138, 255), new Color32(44, 156, 92, 255), new Color32(20, 90, 52, 255) },
            new[] { new Color32(106, 168, 240, 255), new Color32(44, 104, 200, 255), new Color32(20, 56, 122, 255) },
        };

        /// <summary>Redraw a gold layer into another metal, shade for shade.</summary>
        private static void Remap(PixelPaint layer, Color32[] to)
        {
            // Only pixels exactly matching one of the three gilt shades change; transparent pixels
            // and any other colour in the layer stay as they were.
            for (int i = 0; i < layer.Px.Length; i++)
            {
                Color32 c = layer.Px[i];
                if (c.a == 0) continue;
                if (PixelDraw.Same(c, PopupArt.GiltLight)) layer.Px[i] = to[0];
                else if (PixelDraw.Same(c, PopupArt.Gilt)) layer.Px[i] = to[1];
                else if (PixelDraw.Same(c, PopupArt.GiltDark)) layer.Px[i] = to[2];
            }
        }

        /// <summary>
        /// Returns whether pixel (x, y) falls in a filled cell of a 9 by 9 device scaled to radius
        /// r and centred on the rounded centre.
        /// </summary>
        private static bool DeviceAt(string[] device, float r, int x, int y)
        {
            // The grid spans r * 0.52 pixels each side of the centre. For r = 20 a cell is about
            // 2.3 pixels: x = 50 gives cell 4, x = 40 cell 0, and x = 39 falls outside at -0.04.
            float fx = (x + 0.5f - Mathf.Round(Cx)) / (r * 0.52f) * 4.5f + 4.5f;
            float fy = (y + 0.5f - Mathf.Round(Cy)) / (r * 0.52f) * 4.5f + 4.5f;
            int px = Mathf.FloorToInt(fx), py = Mathf.FloorToInt(fy);
            return px >= 0 && py >= 0 && px < 9 && py < 9 && device[py][px] == '#';
        }

        /// <summary>Metal medal for ranks 0-2: a fabric face inside an inlaid border,
        /// with the rank's device cut into the face.</summary>
        private static void Medal(PixelPaint p, int rank, float r)
        {
            // Ranks 0 to 2 only; rank 0 gets cloth and brown, rank 1 QuestTab colour with copper,
            // rank 2 blue with a silver inlay. Rank 2 also has a silver rim from Badge.
            bool cloth = rank == 0;
            Color32[] fabric, inlay;
            if (cloth)
            {
                fabric = new[] { new Color32(168, 112, 64, 255), new Color32(142, 89, 48, 255), new Color32(107, 58, 36, 255) };
                inlay = new[] { new Color32(142, 89, 48, 255), new Color32(107, 58, 36, 255), new Color32(68, 36, 22, 255) };
            }
            else if (rank == 1)
            {
                fabric = new[] { QuestTab.Light[2], QuestTab.Mid[2], QuestTab.Dark[2] };
                inlay = new[] { new Color32(216, 156, 104, 255), new Color32(168, 110, 62, 255), new Color32(98, 58, 34, 255) };
            }
            else
            {
                fabric = new[] { new Color32(134, 160, 192, 255), new Color32(90, 112, 144, 255), new Color32(54, 70, 98, 255) };
                inlay = new[] { new Color32(228, 234, 242, 255), new Color32(168, 178, 194, 255), new Color32(90, 98, 116, 255) };
            }

            int ocx = Mathf.RoundToInt(Cx), ocy = Mathf.RoundToInt(Cy);
            // n bounds the square scan two pixels past the radius. Distances are to pixel centres,
            // so the disc is symmetric about the rounded centre.
            int n = Mathf.CeilToInt(r) + 2;
            float veinPhase = rank * 7.3f;
            for (int dy = -n; dy <= n; dy++)
            for (int dx = -n; dx <= n; dx++)
            {
                float d = Mathf.Sqrt((dx + 0.5f) * (dx + 0.5f) + (dy + 0.5f) * (dy + 0.5f));
                if (d > r) continue;
                bool darkA = dx + dy < 0;
                Color32 c;
                // From outside in: a one-pixel dark edge, an inlay band from r - 3.4 to r - 1 lit
                // on the upper-left half, and the fabric face inside.
                if (d > r - 1f) c = inlay[2];
                else if (d > r - 3.4f)
                {
                    c = darkA ? inlay[0] : inlay[2];
                    // The band's middle shade draws a thin line between r - 2.2 and r - 1.6.
                    if (d > r - 2.2f && d < r - 1.6f) c = inlay[1];          // armour-plate line
                }
                else
                {
                    c = fabric[1];
                    if (cloth)
                    {
                        // wavy weave across the cloth
                        float crest = Mathf.Sin((dy + 1.8f * Mathf.Sin(dx * 0.21f + veinPhase))
                                                * 0.85f + PixelPaint.Hash(dx / 5, 0, 5) * 0.8f);
                        // The weave value is a sine of the row, bent by a sine of the column and
                        // offset by Hash per five-column group (dx / 5); high values are dark, low
                        // values light.
                        c = crest > 0.74f ? fabric[2] : (crest < -0.86f ? fabric[0] : fabric[1]);
                    }
                    else
                    {
                        // a diagonal glint plus scattered dark specks
                        float along = (dx + dy + 0f) / r;
                        // As in Small, a light diagonal band lies toward the top left with a thin
                        // dark band after it; Hash above 0.97 adds dark specks keyed by position
                        // and rank.
                        c = along > -0.62f && along < -0.34f ? fabric[0]
                          : along > -0.3f && along < -0.2f ? fabric[2] : fabric[1];
                        if (PixelPaint.Hash(dx, dy, rank) > 0.97f) c = fabric[2];
                    }
                    // A one-pixel etched circle runs at 74 percent of the radius, dark on the
                    // upper-left half and light on the lower right.
                    if (Mathf.Abs(d - r * 0.74f) < 0.55f) c = darkA ? fabric[2] : fabric[0];  // etched circle
                }

                int px = ocx + dx, py = ocy + dy;
                // The device is only cut inside the inlay. Cut pixels take the darkest fabric
                // shade (brown on cloth), and on metal faces the pixels just below and right of
                // the cut take the lightest shade.
                if (d < r - 3.4f)
                {
                    // device cut dark, with a light edge above-left on metal faces
                    if (DeviceAt(Devices[rank], r, px, py)) c = cloth ? new Color32(58, 30, 18, 255) : fabric[2];
                    else if (!cloth && DeviceAt(Devices[rank], r, px - 1, py - 1)) c = fabric[0];
                }
                p.Set(px, py, c);
            }

            // darken what lies just past the lower-right edge, so the medal reads as relief
            for (int dy = -n; dy <= n; dy++)
            for (int dx = -n; dx <= n; dx++)
            {
                // This runs after the medal is drawn. It darkens pixels already painted by earlier
                // layers, such as ribbons or wreath, in a 1.8-pixel band past the lower-right
                // edge; transparent pixels stay untouched.
                float d = Mathf.Sqrt((dx + 0.5f) * (dx + 0.5f) + (dy + 0.5f) * (dy + 0.5f));
                if (d > r && d <= r + 1.8f && dx + dy > 1 && p.Get(ocx + dx, ocy + dy).a > 0)
                    p.Set(ocx + dx, ocy + dy, PixelDraw.Darker(p.Get(ocx + dx, ocy + dy)));
            }
        }

        private static void Rim(PixelPaint p, float r, bool silver)
        {
            Color32 hi = silver ? new Color32(240, 242, 246, 255) : PopupArt.GiltLight;
            Color32 mid = silver ? new Color32(204, 210, 220, 255) : PopupArt.Gilt;
            Color32 lo = silver ? new Color32(124, 132, 148, 255) : PopupArt.GiltDark;
            // Each rim is a 2.6-pixel band starting at r; n scans two pixels past its outer edge.
            int n = Mathf.CeilToInt(r + 2.6f) + 2;
            for (int dy = -n; dy <= n; dy++)
            for (int dx = -n; dx <= n; dx++)
            {
                float d = Mathf.Sqrt((dx + 0.5f) * (dx + 0.5f) + (dy + 0.5f) * (dy + 0.5f));
                if (d < r || d > r + 2.6f) continue;
                float band = (d - r) / 2.6f;                     // 0 inner, 1 outer
                bool darkA = dx + dy < 0;                        // light from above
                // The inner 30 percent and outer 25 percent of the band swap light and dark
                // between the two diagonal halves, and the middle stays mid shade, giving the band
                // a bevel.
                Color32 c = band < 0.3f ? (darkA ? lo : hi)
                          : band > 0.75f ? (darkA ? hi : lo) : mid;
                p.Set(Mathf.RoundToInt(Cx) + dx, Mathf.RoundToInt(Cy) + dy, c);
            }
        }

        private static void Crown(PixelPaint p, float r, bool stone)
        {
            string[] shape =
            {
                "#...#...#...#...#",
                "##..##.###.##..##",
                "#################",
                "#################",
                ".###############.",
                "#################",
            };
            // The 17-column shape is centred with ox = 50 - 8 = 42, and oy puts its last row on
            // Round(Cy - r). For Badge rank 3 with r + 3 = 21.5 that row is 30, so the points sit
            // on row 24.
            int ox = Mathf.RoundToInt(Cx) - shape[0].Length / 2;
            int oy = Mathf.RoundToInt(Cy - r) - shape.Length + 1;
            for (int y = 0; y < shape.Length; y++)
            for (int x = 0; x < shape[y].Length; x++)
                if (shape[y][x] == '#')
                {
                    // The bottom row is dark and the right-hand columns past 10 are mid gold;
                    // everything else is light.
                    Color32 c = y == shape.Length - 1 ? PopupArt.GiltDark
                              : x < 6 ? PopupArt.GiltLight : x > 10 ? PopupArt.Gilt : PopupArt.GiltLight;
                    p.Set(ox + x, oy + y, c);
                }
            // Extra light pixels one row above the top row tip the five points.
            foreach (int sx in new[] { 0, 4, 8, 12, 16 })        // five points
                p.Set(ox + sx, oy - 1, PopupArt.GiltLight);
            if (stone)
            {
                // The stone is three pixels across the middle of row 3: red centre, light left and
                // dark right.
                p.Set(ox + 8, oy + 3, new Color32(200, 44, 60, 255));
                p.Set(ox + 7, oy + 3, new Color32(232, 106, 106, 255));
                p.Set(ox + 9, oy + 3, new Color32(122, 20, 36, 255));
            }
        }

        private static void Wings(PixelPaint p, float r)
        {
            // Six feathers a side are fanned at -62, -45, -28, -11, 6 and 23 degrees.
            for (int side = -1; side <= 1; side += 2)
            for (int k = 0; k < 6; k++)
            {
                // fanned from -62 degrees downward in 17-degree steps
                float ang = (-62f + k * 17f) * Mathf.Deg2Rad;
                // Each root sits one pixel outside the radius, and roots step 0.6 pixel down per
                // feather. Flipping the x direction by side mirrors the left wing.
                Vector2 root = new Vector2(Cx + side * (r + 1f), 49f + k * 0.6f);
                Vector2 dir = new Vector2(Mathf.Cos(ang) * side, Mathf.Sin(ang));
                // Feathers shorten from 27 to 15 pixels and thin from 3.4 to 2.4 going down the
                // fan.
                Feather(p, root, dir, 27f - k * 2.4f, 3.4f - k * 0.2f);
            }
        }

        private static void Feather(PixelPaint p, Vector2 root, Vector2 dir, float length, float width)
        {
            // nrm is dir turned 90 degrees; the feather is swept across it in 0.35-pixel steps so
            // flooring leaves no gaps.
            Vector2 nrm = new Vector2(-dir.y, dir.x);
            for (float t = 0f; t <= length; t += 0.35f)
            {
                float f = t / length;                            // leaf shape: 0 at root, 0 at tip
                // The half-width is zero at root and tip and peaks where f^0.7 = 0.5, about 37
                // percent along, nearer the root.
                float half = width * Mathf.Sin(Mathf.PI * Mathf.Pow(f, 0.7f));
                for (float c = -half; c <= half; c += 0.35f)
                {
                    Vector2 v = root + dir * t + nrm * c;
                    // Pixels within 0.7 of the edge are dark, and the side with negative offset is
                    // light.
                    Color32 col = Mathf.Abs(c) > half - 0.7f ? PopupArt.GiltDark
                               : c < -0.3f ? PopupArt.GiltLight : PopupArt.Gilt;
                    p.Set(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y), col);
                }
            }
        }

        /// <summary>Sixteen rays at 22.5 degrees with a shorter, darker ray between each.</summary>
        private static void Sunburst(PixelPaint p, float r)
        {
            // There are 32 directions. Even ones are major rays from r + 9 out to 47, odd ones
            // shorter rays out to 40 in the dark shade.
            for (int a = 0; a < 32; a++)
            {
                float ang = a * Mathf.PI * 2f / 32f;
                bool major = a % 2 == 0;
                float from = r + 9f, to = major ? 47f : 40f;
                for (float t = from; t <= to; t += 0.4f)
                {
                    int x = Mathf.FloorToInt(Cx + Mathf.Cos(ang) * t);
                    int y = Mathf.FloorToInt(Cy + Mathf.Sin(ang) * t);
                    // Only the first three pixels of a major ray are light. The non-short-circuit
                    // & gives the same result as && on these bools.
                    Color32 c = t < from + 3f & major ? PopupArt.GiltLight
                        : (major ? PopupArt.Gilt : PopupArt.GiltDark);
                    p.Set(x, y, c);
                    // The first seven pixels of each major ray are doubled: mostly vertical rays
                    // (|cos| < 0.7) one pixel to the right, the others one pixel below.
                    if (major && t < from + 7f)                  // thicker root
                        p.Set(x + (Mathf.Abs(Mathf.Cos(ang)) < 0.7f ? 1 : 0),
                              y + (Mathf.Abs(Mathf.Cos(ang)) < 0.7f ? 0 : 1), PopupArt.Gilt);
                }
            }
        }

        private static void Gem(PixelPaint p, int cx, int cy, Color32[] stone, Color32[] setting)
        {
            // The gem is a diamond by Manhattan distance: distance 5 is the dark outline, 4 the
            // setting lit on the upper-left half, 3 and less the stone in three shades split along
            // the diagonal.
            for (int dy = -5; dy <= 5; dy++)
            for (int dx = -5; dx <= 5; dx++)
            {
                int d = Mathf.Abs(dx) + Mathf.Abs(dy);
                if (d == 5) p.Set(cx + dx, cy + dy, setting[2]);
                else if (d == 4) p.Set(cx + dx, cy + dy, dx + dy < 0 ? setting[0] : setting[1]);
                else if (d <= 3) p.Set(cx + dx, cy + dy, dx + dy < -1 ? stone[0] : dx + dy > 1 ? stone[2] : stone[1]);
            }
            // A fixed pale pixel just up and left of the centre marks the stone's highlight.
            p.Set(cx - 1, cy - 1, new Color32(251, 236, 196, 255));
        }

        /// <summary>One of 25: five ranks by five veteran tiers.</summary>
        public static PixelPaint Badge(int rank, int tier)
        {
            // Both inputs are clamped, so any integers map to one of the 25 badges.
            rank = Mathf.Clamp(rank, 0, Ranks - 1);
            tier = Mathf.Clamp(tier, 0, Tiers - 1);
            var p = new PixelPaint(W, H);
            float r = Radius[rank];
            bool hero = rank <= 2;   // the three medal faces that get their own metal

            // top tier: rays breaking around the whole medal
            if (tier >= 4)
            {
                // The rays get their own layer so Remap recolours only them; painting them
                // straight into p would leave other gold untouched but mix in nothing else.
                var sun = new PixelPaint(W, H);
                Sunburst(sun, r);
                if (hero) Remap(sun, Rays[rank]);
                p.Over(sun);
            }
            // Wings are painted straight into p in gold because only rank 4 has them, and it is
            // not a medal rank.
            if (rank == 4) Wings(p, r);

            // ribbons behind the medal, longer with each rank
            if (rank >= 1)
            {
                // Ribbon length is 9 + 3 × rank: 12 at rank 1, 21 at rank 4. Rank 0 has none.
                float len = 9f + rank * 3f;
                PopupArt.Hanging(p, Cx - r * 0.45f, Cy + r * 0.8f, len, 16f, 10f);
                PopupArt.Hanging(p, Cx + r * 0.45f, Cy + r * 0.8f, len, -16f, -10f);
            }

            if (tier >= 2)
            {
                // half wreath at tier 2, full from tier 3 on
                var wreath = new PixelPaint(W, H);
                // Fraction 0.55 draws the partial wreath at tier 2; tier 3 and up get the full
                // wreath. Medal ranks have it remapped to their Leaves metal.
                PopupArt.Wreath(wreath, Cx, Cy, r + 10f, tier == 2 ? 0.55f : 1f);
                if (hero) Remap(wreath, Leaves[rank]);
                p.Over(wreath);
            }

            // The number passed to Seal, rank * 5 + tier + 3, differs for each rank and tier: 18
            // to 22 for rank 3 and 23 to 27 for rank 4.
            int seal = Dye[rank];
            if (seal < 0)
                Medal(p, rank, r);
            else
                PopupArt.Seal(p, Cx, Cy, r, 0f, rank * 5 + tier + 3,
                              QuestTab.Mid[seal], QuestTab.Light[seal], QuestTab.Dark[seal], Devices[rank]);

            // Rank 2 gets a silver rim (the silver flag), rank 3 a gold one, and rank 4 a second
            // gold ring at r + 4.6, just outside the first.
            if (rank >= 2) Rim(p, r + 1.2f, rank == 2);               // pewter band for rank 2
            if (rank == 4) Rim(p, r + 4.6f, false);                // a second, wider gold ring

            // nails over the rim at the four diagonals
            var nails = new PixelPaint(W, H);
            if (tier >= 1)
            {
                // Nails sit on the rims: r + 5 at rank 4, r + 2.2 at ranks 2 and 3, r + 0.5 on
                // bare medals. For rank 0 (r = 14) d is about 10.25, giving tacks at x 40 and 60,
                // y 42 and 62.
                float d = (r + (rank == 4 ? 5f : (rank >= 2 ? 2.2f : 0.5f))) * 0.7071f;
                foreach (int sx in new[] { -1, 1 })
                foreach (int sy in new[] { -1, 1 })
                    PopupArt.Tack(nails, Mathf.RoundToInt(Cx + sx * d), Mathf.RoundToInt(Cy + sy * d), 1f);
            }
            // Remap runs whether or not tier added nails; on an empty layer it changes nothing.
            if (hero) Remap(nails, Nails[rank]);
            p.Over(nails);

            // Rank 4's crown sits at r + 6, clearing its outer ring, and rank 3's at r + 3. From
            // tier 3 they carry a stone; ranks 1 and 2 instead get a gem centred four pixels above
            // the medal (y 31 for rank 2).
            if (rank >= 3)
                Crown(p, r + (rank == 4 ? 6f : 3f), tier >= 3);
            else if (tier >= 3 && Stones[rank] != null)
                Gem(p, Mathf.RoundToInt(Cx), Mathf.RoundToInt(Cy - r - 4f), Stones[rank], Leaves[rank]);

            // This shadow call is the same one Emperor makes, applied to the finished badge.
            return PixelDraw.Shadowed(p, 1, 2, 110);
        }
    }
}
