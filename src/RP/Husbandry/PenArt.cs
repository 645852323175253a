using UI.Pixel;
using UnityEngine;

namespace RP.Husbandry
{
    /// <summary>
    /// The piles you can see a pen's stock in: the greens RACK, the GRAIN trough, the WATER
    /// trough, and the straw BED with its muck, plus the eggs. Each pile is a tiny PixelPaint
    /// drawn at a few levels. Every pixel is deterministic (speckles come from the cell's own
    /// hash).
    /// </summary>
    public static class PenArt
    {
        /// <summary>The number of fill levels a rack or trough is drawn at (0 empty .. 3 full).</summary>
        public const int Levels = 4;

        /// <summary>
        /// Sizes are in pixels; the column spacing in Sheet assumes none is wider than 38, and 40
        /// for beds.
        /// </summary>
        public const int RackW = 34, RackH = 24;
        public const int TroughW = 30, TroughH = 12;
        public const int WaterW = 38, WaterH = 12;
        public const int BedW = 40, BedH = 18;

        static readonly Color32 Wood = new Color32(107, 74, 46, 255);
        static readonly Color32 Dark = new Color32(69, 46, 28, 255);
        static readonly Color32 WoodLight = new Color32(134, 96, 60, 255);
        static readonly Color32 Hay = new Color32(196, 162, 92, 255);
        static readonly Color32 HayDark = new Color32(154, 124, 64, 255);
        static readonly Color32 Grain = new Color32(200, 168, 98, 255);
        static readonly Color32 GrainDark = new Color32(160, 128, 68, 255);
        static readonly Color32 Water = new Color32(74, 110, 140, 255);
        static readonly Color32 WaterLight = new Color32(111, 147, 174, 255);
        static readonly Color32 Dry = new Color32(58, 40, 26, 255);
        static readonly Color32 Straw = new Color32(210, 184, 110, 255);
        static readonly Color32 StrawDark = new Color32(168, 140, 76, 255);
        static readonly Color32 Trodden = new Color32(142, 118, 72, 255);
        static readonly Color32 Dung = new Color32(78, 58, 34, 255);
        static readonly Color32 DungWet = new Color32(60, 44, 26, 255);
        static readonly Color32 Earth = new Color32(90, 72, 52, 160);
        static readonly Color32 Shell = new Color32(240, 232, 212, 255);
        static readonly Color32 ShellShade = new Color32(200, 188, 164, 255);
        static readonly Color32 DuckShell = new Color32(216, 228, 220, 255);
        static readonly Color32 DuckShade = new Color32(168, 184, 176, 255);

        /// <summary>The drawn level of a pile holding `units` of at most `most`: 0 empty, 1 a third
        /// or less, 3 more than two thirds, 2 between.</summary>
        public static int Level(int units, int most)
        {
            if (units <= 0 || most <= 0) return 0;
            // Integer products avoid rounding the thirds. With most 9: 3 units give 1, 4 give 2,
            // and 7 give 3.
            if (units * 3 <= most) return 1;
            if (units * 3 > most * 2) return 3;
            return 2;
        }

        /// <summary>The drawn straw of a bed: 2 while bedding is stocked or more than half a unit
        /// is left, 1 for any rest, 0 for none.</summary>
        public static int StrawLevel(int bedding, double left, double perUnit)
        {
            if (bedding > 0) return 2;
            // Stocked bedding always draws full straw, whatever is left of the current unit.
            if (left > perUnit * 0.5) return 2;
            return left > 0 ? 1 : 0;
        }

        /// <summary>The drawn muck of a bed: 2 from the comfort threshold up, 1 from the lower
        /// threshold up, else 0.</summary>
        public static int MuckLevel(double muck, double outAbove, double comfortAbove)
        {
            // The comfort threshold is tested first, so it wins if the two thresholds cross.
            if (muck >= comfortAbove) return 2;
            return muck >= outAbove ? 1 : 0;
        }

        /// <summary>The greens rack at a level (0-3). The heap stands inside a slatted cage, between
        /// the two end posts.</summary>
        public static PixelPaint Rack(int level)
        {
            // Out-of-range levels draw as empty or full rather than failing.
            level = Mathf.Clamp(level, 0, 3);
            var p = new PixelPaint(RackW, RackH);
            // The cage: the board along the bottom, the two posts, the top rail and the slats.
            p.Fill(3, 17, RackW - 6, 5, Wood);
            p.HLine(3, 21, RackW - 6, Dark);
            p.HLine(3, 17, RackW - 6, WoodLight);
            p.Fill(5, BedH, RackH, 2, Dry);
            p.VLine(4, 1, 17, Dark);
            p.VLine(RackW - 5, 1, 17, Dark);
            p.HLine(4, 1, RackW - 8, Dark);
            // Slats sit every third column from x=6; the heap loop below skips exactly these
            // columns.
            for (int x = 6; x < RackW - 5; x += 3) p.VLine(x, 2, 15, Wood);

            if (level == 0) return p;
            // the heap: higher for each level, with a ragged top
            int crown = 15 - level * 4;
            for (int x = 5; x < RackW - 5; x++)
            {
                if ((x - 6) % 3 == 0) continue;               // the slats stay in front
                // (x*7)%3 lifts the top by 0-2 pixels per column, giving a ragged edge that is the
                // same on every draw.
                int top = crown + (x * 7) % 3;
                // The height 17 - top brings each column down to the bottom board at y=17.
                p.VLine(x, top, 17 - top, (x / 2) % 3 == 0 ? HayDark : Hay);
            }
            for (int x = 7; x < RackW - 6; x += 5) p.Set(x, crown - 1, Hay);
            for (int x = 6; x < RackW - 6; x += 3) p.Set(x, BedH, HayDark);
            return p;
        }

        public static PixelPaint GrainTrough(int level)
        {
            level = Mathf.Clamp(level, 0, 3);
            var p = new PixelPaint(TroughW, TroughH);
            // The frame is drawn before the level-0 return, so an empty trough still shows.
            p.Fill(1, 3, TroughW - 2, 8, Wood);               // a trough is a trough, empty or not
            p.HLine(1, 3, TroughW - 2, WoodLight);
            p.HLine(1, TroughH - 2, TroughW - 2, Dark);
            p.VLine(1, 3, 8, Dark);
            p.VLine(TroughW - 2, 3, 8, Dark);
            p.Fill(3, 4, TroughW - 6, 4, Dry);
            if (level == 0) return p;
            // The grain top is at y 7, 6 and 5 for levels 1-3, filled down to y 8.
            int top = 8 - level;
            p.Fill(3, top, TroughW - 6, 8 - top, Grain);
            for (int x = 3; x < TroughW - 3; x++)
                if (PixelPaint.Hash(x, top, 7) < 0.45f) p.Set(x, top + x % 2, GrainDark);
            return p;
        }

        public static PixelPaint WaterTrough(int level)
        {
            level = Mathf.Clamp(level, 0, 3);
            var p = new PixelPaint(WaterW, WaterH);
            p.Fill(1, 2, WaterW - 2, 9, Wood);
            p.HLine(1, 2, WaterW - 2, WoodLight);
            p.HLine(1, WaterH - 2, WaterW - 2, Dark);
            p.VLine(1, 2, 9, Dark);
            p.VLine(WaterW - 2, 2, 9, Dark);
            p.Fill(3, 3, WaterW - 6, 5, Dry);
            if (level == 0) return p;
            // The water top is at y 7, 6 and 4 for levels 1-3.
            int top = 8 - level - (level == 3 ? 1 : 0);       // the full trough brims a pixel higher
            p.Fill(3, top, WaterW - 6, 8 - top, Water);
            p.HLine(3, top, WaterW - 6, WaterLight);
            p.Set(8, top + 1, WaterLight);
            p.Set(22, top + 1, WaterLight);
            return p;
        }

        /// <summary>A bed on an oval: no straw shows patches of bare earth at the edge, a little
        /// straw is a trodden pad, full straw covers the oval (`straw` 0-2); `muck` (0-2) adds dung
        /// spots, wet ones at the top level.</summary>
        public static PixelPaint Bed(int straw, int muck)
        {
            straw = Mathf.Clamp(straw, 0, 2);
            muck = Mathf.Clamp(muck, 0, 2);
            var p = new PixelPaint(BedW, BedH);
            for (int y = 0; y < BedH; y++)
                for (int x = 0; x < BedW; x++)
                {
                    // Pixel centres are mapped onto a unit oval; anything beyond radius 1 is left
                    // transparent.
                    float dx = (x - BedW * 0.5f + 0.5f) / (BedW * 0.5f);
                    float dy = (y - BedH * 0.5f + 0.5f) / (BedH * 0.5f);
                    if (dx * dx + dy * dy > 1f) continue;
                    float r = PixelPaint.Hash(x, y, 11);
                    if (straw == 0)
                    {
                        // no straw: bare earth shows in patches round the edge
                        if (dx * dx + dy * dy > 0.55f && PixelPaint.Hash(x, y, 3) < 0.5f)
                            p.Set(x, y, Earth);
                        continue;
                    }
                    if (straw == 2)
                    {
                        p.Set(x, y, r < 0.3f ? StrawDark : Straw);
                        // A rare two-pixel streak to the right is guarded so it stays inside the
                        // width.
                        if (r > 0.93f && x + 2 < BedW) { p.Set(x + 1, y, Straw); p.Set(x + 2, y, StrawDark); }
                    }
                    else if (dx * dx + dy * dy < 0.8f && r < 0.65f)
                        p.Set(x, y, r < 0.25f ? StrawDark : Trodden);
                }
            int spots = muck == 0 ? 0 : muck == 1 ? 4 : 11;
            for (int i = 0; i < spots; i++)
            {
                // Spot positions hash only the spot index, so the same spots reappear and the 11
                // at muck 2 include the 4 at muck 1. They land at x 5-34 and y 3-14.
                int sx = 5 + (int)(PixelPaint.Hash(i, 1, 5) * (BedW - 10));
                int sy = 3 + (int)(PixelPaint.Hash(i, 2, 5) * (BedH - 6));
                p.Fill(sx, sy, 3, 2, Dung);
                p.Set(sx + 1, sy, DungWet);
                // The wet smear reaches one pixel left of the spot.
                if (muck == 2) { p.Fill(sx - 1, sy + 1, 2, 1, DungWet); }
            }
            return p;
        }

        /// <summary>An egg: a goose egg is a pixel bigger, a duck egg is greenish, a hen's egg
        /// gets a highlight.</summary>
        public static PixelPaint Egg(string item)
        {
            // Any item other than the three named eggs draws as a hen-sized plain shell with no
            // highlight.
            bool goose = item == "GooseEgg";
            bool duck = item == "DuckEgg";
            int w = goose ? 6 : 5;
            int h = goose ? 5 : 4;
            var p = new PixelPaint(w, h);
            Color32 shell = duck ? DuckShell : Shell;
            Color32 shade = duck ? DuckShade : ShellShade;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = (x - (w - 1) * 0.5f) / (w * 0.5f);
                    float dy = (y - (h - 1) * 0.5f) / (h * 0.5f);
                    if (dx * dx + dy * dy > 1.05f) continue;
                    // The shade falls on the right and lower side of the shell.
                    p.Set(x, y, dx > 0.2f || dy > 0.3f ? shade : shell);
                }
            if (item == "HenEgg") p.Set(1, 1, new Color32(255, 250, 240, 255));
            return p;
        }

        /// <summary>Every pile at every level, and the eggs, laid out on one sheet.</summary>
        public static PixelPaint Sheet()
        {
            // Fits the layout: the widest row is 4+3*42+38 = 168, and the beds end at 4+2*44+40 =
            // 132. The eggs start at y 130 and are at most 5 high.
            var sheet = new PixelPaint(172, 142);
            int y = 4;
            for (int i = 0; i < 4; i++) sheet.Paste(Rack(i), 4 + i * 42, y);
            y += 28;
            for (int i = 0; i < 4; i++) sheet.Paste(GrainTrough(i), 4 + i * 42, y);
            y += 16;
            for (int i = 0; i < 4; i++) sheet.Paste(WaterTrough(i), 4 + i * 42, y);
            y += 16;
            for (int row = 0; row < 3; row++)
            {
                // The bed rows run full, trodden, then bare straw, and each row has muck 0-2 from
                // left to right.
                for (int muck = 0; muck < 3; muck++) sheet.Paste(Bed(2 - row, muck), 4 + muck * 44, y);
                y += 22;
            }
            int x = 4;
            foreach (string item in new[] { "HenEgg", "DuckEgg", "GooseEgg" })
            {
                PixelPaint egg = Egg(item);
                sheet.Paste(egg, x, y);
                x += egg.W + 4;
            }
            return sheet;
        }
    }
}
