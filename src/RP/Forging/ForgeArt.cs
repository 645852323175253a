/*
 * Paints a side-on pixel forge into PixelPaint buffers. It builds a room map once for each
 * variant, anvil or dish block, and relights it every frame. It also paints the worked bar or
 * plate coloured by heat, the coal fire with its flames and sparks, the heat and temper gauges,
 * and small effects such as streaks, flakes, contact flashes, the charge meter, steam and the
 * bellows. Build writes materials and tones into a LitRoom from a fixed-seed Rng; Room composes
 * that map at a light level driven by the fire, then paints the window sky, the weather and the
 * sunbeam over it. Bar, Plate and Tempering, together with ColumnX, ColumnUnder and SurfaceAt, all
 * place columns with the same X0 and Scale mapping, so hit-testing lines up with what is drawn.
 * Rooms, window skies, the coal layout, the slip image, the temper bands and the shimmer row
 * buffer live in static fields shared by every call.
 */
using System.Collections.Generic;
using RP.Boards;
using Games;
using UI.Pixel;
using UnityEngine;

namespace RP.Forging
{
    /// 320x180 room. The hearth with its coal bed and bellows is on the left, with a trestle beside it.
    /// The quench tub, the anvil on its stump and the oil pot stand in the middle. The tool rail and
    /// a shuttered window are on the right.
    public static partial class ForgeArt
    {
        /// <summary>
        /// Face is the row the bar rests on. Bar draws each course upward from Face - 1, and
        /// AnvilOf lays the steel face on this row, so the two must move together.
        /// </summary>
        public const int W = 320, H = 200, Face = 112;
        /// <summary>
        /// The LitRoom is built W by Scene, so the room map covers rows 0 to 179, which is fewer
        /// rows than H.
        /// </summary>
        public const int Scene = 180;
        /// <summary>
        /// X0 is the pixel column where the first course of the bar, and the first 3-pixel dish
        /// column, begins.
        /// </summary>
        public const int X0 = 100;
        /// <summary>
        /// Sim units times Scale give pixels. A sim length of 40 puts the bar's right end at X0 +
        /// 80 = 180.
        /// </summary>
        public const int Scale = 2;
        /// <summary>
        /// PlateY is the base row for dish work. Plate and SurfaceAt add sim.H[i] * Scale to it, so
        /// a larger entry puts that column lower on screen.
        /// </summary>
        public const int PlateY = 108, PlateStep = 3;
        public const int GaugeX = 294;
        public const int GaugeTop = 30, TileW = 10, TileH = 13, GaugeH = 83;
        public const int MeterH = 22;

        /// <summary>
        /// Material numbers index Ramps, Gain, DayRamps and Dither and are passed to r.Put. Build
        /// gives day ramps to every number from Log to OilM in a loop, so those must stay
        /// contiguous; Sky, Far and Pine follow and are handled one by one.
        /// </summary>
        private const int Log = 1, Chink = 2, Plaster = 3, Soot = 4, Stone = 5, Mortar = 6, Timber = 7;
        private const int Floor = 8, Iron = 9, Steel = 10, Oak = 11, Bark = 12, Wet = 13, Clay = 14;
        private const int Ash = 15, OilM = 16, Sky = 17, Far = 18, Pine = 19;

        /// <summary>
        /// The window bounds are inclusive on both sides, which is why WindowSky adds 1 to get the
        /// width and height of its area.
        /// </summary>
        public const int WinL = 252, WinR = 273, WinT = 38, WinB = 59, Mullion = 262;
        /// <summary>
        /// The fire's centre. BedTop, the coal rows, the flame tongues and the ash pit arch are
        /// laid out around FireX, and Build places the room's light source at this point.
        /// </summary>
        public const int FireX = 68, FireY = 88;
        /// <summary>
        /// CopingY is the top row of the coping, HearthFoot the row below the last hearth course,
        /// and FloorY the first floor row.
        /// </summary>
        private const int HearthL = 30, HearthR = 106, CopingY = 94, HearthFoot = 172, FloorY = 150;
        private const int PotL = 45, PotR = 91, BedY = 97;
        /// <summary>
        /// PieceY is the row of the piece lying in the fire. Fire also uses it to decide which
        /// coals go under the piece and which go over it.
        /// </summary>
        public const int PieceY = 92;

        /// <summary>
        /// Cached slip image, rebuilt by Slip only when a different width or height is asked for.
        /// </summary>
        private static PixelPaint _slip;
        private static int _slipW, _slipH;
        /// <summary>
        /// Window skies and rooms are cached separately for the anvil and dish variants, because
        /// each sky layout holds a reference to its own room.
        /// </summary>
        private static SkyLayout _windowSky, _dishWindowSky;
        private static LitRoom _room, _dishRoom;
        /// <summary>
        /// Coal layout built once by Coals from a fixed seed, so every frame draws the same coals.
        /// </summary>
        private static Coal[] _coals;

        /// <summary>
        /// Shared shorthand that forwards an RGB integer to BoardArt.C.
        /// </summary>
        public static Color32 C(int rgb) => BoardArt.C(rgb);

        public static readonly Color32 Ink = C(0xE8DCC4), Faint = C(0x9A8C76), Brass = C(0xD2B06E);
        public static readonly Color32 Good = C(0x8AC070), Warn = C(0xE8B84A), Bad = C(0xD8503C);
        public static readonly Color32 Iron0 = C(0x18181C), Iron1 = C(0x34343C), Iron2 = C(0x50505A);
        public static readonly Color32 Iron3 = C(0x6E6E78), Iron4 = C(0x9A9AA4);
        /// <summary>
        /// Heat breakpoints paired index by index with HeatColour; both arrays hold 13 entries, and
        /// Glow relies on that.
        /// </summary>
        private static readonly float[] HeatAt =
            { 20f, 400f, 520f, 585f, 665f, 735f, 815f, 885f, 965f, 1035f, 1115f, 1200f, 1400f };
        private static readonly Color32[] HeatColour = {
            C(0x4A4850), C(0x4A4246), C(0x5A2A22), C(0x7A2416), C(0x7A2416), C(0xBE3018), C(0xBE3018),
            C(0xEC7420), C(0xEC7420), C(0xFCC444), C(0xFCC444), C(0xFFF4C8), C(0xFFFFFF),
        };
        /// <summary>
        /// Finds the first breakpoint at or above the heat and blends toward it from the one
        /// before. At 700 the heat sits halfway between 665 and 735, so t is 0.5 and the colour is
        /// half of entry 4 and half of entry 5. Heat at or below 20 gives the first colour, and
        /// heat above 1400 gives the last.
        /// </summary>
        public static Color32 Glow(double heat)
        {
            var h = (float)heat;
            if (h <= HeatAt[0]) return HeatColour[0];
            for (int i = 1; i < HeatAt.Length; i++)
                if (h <= HeatAt[i])
                {
                    float t = Mathf.InverseLerp(HeatAt[i - 1], HeatAt[i], h);
                    // t is snapped to quarter steps, so each pair of neighbouring colours yields
                    // at most five shades. At 680, t = 15 / 70 ≈ 0.21, which snaps to 0.25.
                    return Color32.Lerp(HeatColour[i - 1], HeatColour[i], Mathf.Round(t * 4f) / 4f);
                }
            // Reached only above the last breakpoint, 1400.
            return HeatColour[HeatColour.Length - 1];
        }

        /// <summary>
        /// Gauge bands start at these From heats on the 0–1400 scale that Gauge passes to
        /// BoardArt.Gauge.
        /// </summary>
        public static readonly BoardArt.Band[] HeatBands =
        {
            new BoardArt.Band { From = 0, Colour = C(0x55505A), Name = "Black" },
            new BoardArt.Band { From = 550, Colour = C(0x7A2416), Name = "Dull red" },
            new BoardArt.Band { From = 700, Colour = C(0xBE3018), Name = "Cherry" },
            new BoardArt.Band { From = 850, Colour = C(0xEC7420), Name = "Orange" },
            new BoardArt.Band { From = 1000, Colour = C(0xFCC444), Name = "Yellow" },
            new BoardArt.Band { From = 1150, Colour = C(0xFFF4C8), Name = "White!" },
        };
        /// <summary>
        /// Built on first use by TemperBands.
        /// </summary>
        private static BoardArt.Band[] _temperBands;
        public static readonly Color32[] TemperColour =
        {
            C(0xE8D890), C(0xD0A040), C(0xA86A30), C(0x7A4278), C(0x4A5A9E), C(0x8A8A94),
        };
        public static readonly string[] TemperName = { "Straw", "Gold", "Bronze", "Purple", "Blue", "Grey" };
        /// <summary>
        /// One band per temper colour, with From running 0 to 5. The temper gauge is therefore
        /// scaled 0 to TemperColour.Length, and each colour takes one whole unit.
        /// </summary>
        private static BoardArt.Band[] TemperBands
        {
            get
            {
                if (_temperBands != null) return _temperBands;
                _temperBands = new BoardArt.Band[6];
                for (int i = 0; i < 6; i++)
                    _temperBands[i] = new BoardArt.Band { From = i, Colour = TemperColour[i], Name = TemperName[i] };
                return _temperBands;
            }
        }

        // Black metal wants pale figures.
        public static Color32 BandInk(double heat) =>
            heat < 550 ? C(0x9A94A0) : heat < 700 ? C(0xC04A32) : Glow(Mathf.Max(760f, (float)heat));

        // Shades for one course of the bar at a given heat.
        private static void Tones(double heat, out Color32 lit, out Color32 body, out Color32 core,
            out Color32 low, out Color32 rim)
        {
            // The body is the plain heat colour. Above 560 the bar counts as hot: core is taken 70
            // degrees hotter and low 140 degrees cooler from Glow, so at 800 the core reads as 870
            // and the underside as 660. Cooler bars use body for the core and darken body toward a
            // near-black for the underside instead.
            body = Glow(heat);
            bool hot = heat > 560;
            core = hot ? Glow(heat + 70) : body;
            lit = Color32.Lerp(hot ? core : body, C(0xFFF8E4), hot ? 0.3f : 0.32f);
            low = hot ? Glow(heat - 140) : Color32.Lerp(body, C(0x140A0A), 0.38f);
            rim = Color32.Lerp(body, C(0x0E0808), hot ? 0.66f : 0.72f);
        }

        /// <summary>
        /// Lowers the heat toward both ends of the bar by 85 times the squared distance from the
        /// centre, where the centre is 0 and the ends approach 1. With 10 columns and heat 900,
        /// column 0 sits at distance 0.9 and loses 85 × 0.81 ≈ 69, reading about 831. The cooling
        /// fades out linearly from heat 600 down to 300, and there is none at 300 or below.
        /// </summary>
        private static double ColumnHeat(ForgeSim sim, int i) =>
            sim.Heat - 85.0 * Mathf.Pow(Mathf.Abs((i + 0.5f) / sim.H.Length * 2f - 1f), 2)
                     * Mathf.Clamp01((float)(sim.Heat - 300) / 300f);

        // --- The bar.

        // Each course carries its own heat, a little cooler towards the ends of the bar.
        public static void Bar(PixelPaint p, ForgeSim sim, int hoverColumn, float t,
            int strikeColumn = -1, float flash = 0f, int dip = 0)
        {
            // Draws in four passes: a glow spilled onto the face, the courses themselves, the
            // squared ends and the hover marks, then the target marks, flaws and target-length
            // tick. Later passes overwrite earlier pixels.
            var white = C(0xFFFBE8);
            // L counts the entries in sim.H. The end caps read H[0] and H[L - 1], so at least one
            // entry is needed. x1 is one pixel past the bar's right end, taken from sim.Length.
            int L = sim.H.Length, x0 = X0, x1 = X0 + Mathf.RoundToInt((float)sim.Length * Scale);

            // A hot bar throws its glow onto the face around it.
            if (sim.Heat > 650)
            {
                // The spill colour is the bar's overall heat colour, not the colour of any one
                // course.
                var hot = Glow(sim.Heat);
                // k rises from 0 at heat 650 to 1 at 1100, so the spill strengthens as the bar
                // heats.
                float k = Mathf.Clamp01((float)(sim.Heat - 650) / 450f);
                for (int x = x0 - 7; x <= x1 + 7; x++)
                {
                    // away is the distance in pixels beyond either end of the bar, and 0 under the
                    // bar. The spill reaches 7 pixels out and weakens in two steps, to 0.6 within
                    // 3 pixels and 0.3 beyond that.
                    int away = x < x0 ? x0 - x : x > x1 ? x - x1 : 0;
                    float fade = away == 0 ? 1f : away <= 3 ? 0.6f : 0.3f;
                    for (int y = Face; y <= 115; y++)
                    {
                        var before = p.Get(x, y);
                        // Only pixels already painted (alpha above 0) are tinted. Under the bar
                        // the spill covers Face to Face + 3; beyond the ends it covers only Face
                        // and Face + 1.
                        if (before.a == 0 || y - Face > (away == 0 ? 3 : 1)) continue;
                        float s = fade * k * (y == Face ? 0.5f : 0.3f);
                        // The blend is snapped to quarters. At heat 875, k is 0.5, so the Face row
                        // under the bar gets 1 × 0.5 × 0.5 = 0.25.
                        p.Set(x, y, Color32.Lerp(before, hot, Mathf.Round(s * 4f) / 4f));
                    }
                }
            }

            double xw = 0;
            for (int i = 0; i < L; i++)
            {
                // Each course is shaded at its own heat, so the ends of a hot bar glow a step
                // cooler than the middle.
                double h = ColumnHeat(sim, i);
                Tones(h, out var lit, out var body, out var core, out var low, out var rim);
                bool hot = h > 560;

                // Pixel edges come from the running total xw rather than from each width rounded
                // alone, so neighbouring courses share an edge and never leave a gap.
                int sx = x0 + Mathf.RoundToInt((float)(xw * Scale));
                int ex = x0 + Mathf.RoundToInt((float)((xw + sim.W[i]) * Scale));
                int ht = Mathf.Max(1, Mathf.RoundToInt((float)(sim.H[i] * Scale)));
                // A strike affects the struck column and one column on either side. dip pushes
                // their crowns down by that many pixels, but never below a height of 1.
                bool strike = strikeColumn >= 0 && Mathf.Abs(i - strikeColumn) <= 1;
                if (strike && dip > 0) ht = Mathf.Max(1, ht - dip);

                // Threshold for dark scale flecks. Above 760 it is 2, which clears the cooler
                // range; below that it falls linearly, from 0.97 at 760 to 0.81 at 340. So the
                // colder the course, the more pixels pass and turn to scale.
                float chance = h > 760 ? 2f : 0.97f - (float)(760 - h) / 420 * 0.16f;

                // Draws at least one pixel column even when a course rounds to zero width.
                for (int x = sx; x < Mathf.Max(sx + 1, ex); x++)
                {
                    // edge marks only the very first and very last pixel columns of the whole bar,
                    // not the ends of each course.
                    bool edge = x == x0 || x == x1 - 1;
                    // The shoulders wear down at the edges of the run.
                    int top = Face - ht + (edge && ht > 3 ? 1 : 0);
                    // On those two edge columns, a bar taller than 3 loses a pixel at the bottom
                    // as well as the top, giving rounded corners.
                    int bottom = Face - 1 - (edge && ht > 3 ? 1 : 0);
                    // On a hot bar the core tone fills the rows from corner up to mid, counted
                    // from the bottom. With ht = 9, corner is 3 and mid is 6, so rows 3 to 6 take
                    // the core.
                    int corner = Mathf.Max(1, ht / 3), mid = ht - 3;
                    for (int y = bottom; y >= top; y--)
                    {
                        // yy counts rows up from the bottom of the bar, so row 0 is Face - 1 and
                        // row ht - 1 is the crown.
                        int yy = Face - 1 - y;
                        var tone = y == top ? lit : yy == 0 ? low
                            : (hot && yy >= corner && yy <= mid) ? core : body;
                        // Cooler bars get a second, softer highlight row just under the crown in
                        // place of the hot core.
                        if (!hot && y == top + 1) tone = Color32.Lerp(body, lit, 0.5f);
                        // The hash is sampled on 2×2 blocks, through the >> 1 shifts, so scale
                        // shows as small patches rather than single pixels. The bottom row and the
                        // crown are never flecked.
                        if (yy > 0 && y > top && PixelPaint.Hash(x >> 1, yy >> 1, 41) > chance)
                            tone = h < 650 ? C(0x26221F) : Color32.Lerp(body, C(0x26221F), 0.5f);
                        if (strike && flash > 0f)
                            tone = Color32.Lerp(tone, white, Mathf.Round(flash * (yy >= ht - 2 ? 4 : yy >= ht - 4 ? 2 : 1)) / 4f);
                        p.Set(x, y, tone);
                    }
                    p.Set(x, top - 1, rim);              // A dark rim over the crown.
                    if (edge && ht > 3) p.Set(x, Face - 1, rim); // And along the edged underside.
                    // Courses above 700 throw embers above the rim. The strength passed to
                    // BoardArt.Dot grows by 1 for every 3 degrees over 700 and stops at 200, which
                    // it reaches at 1300. A third of it goes one row higher.
                    if (h > 700)
                    {
                        var ember = Color32.Lerp(rim, body, 0.5f);
                        int e = Mathf.Clamp(Mathf.RoundToInt((float)(h - 700) / 3f), 0, 200);
                        BoardArt.Dot(p, x, top - 2, ember, e);
                        BoardArt.Dot(p, x, top - 3, ember, e / 3);
                    }
                }

                // Advance the running total so the next course starts where this one ended.
                xw += sim.W[i];
            }

            // The ends are squared, and they carry the heat of the course at each end.
            Tones(ColumnHeat(sim, 0), out _, out _, out _, out _, out var cEnd);
            // Each end cap takes the rim tone of its own end course and is trimmed like the edge
            // columns when taller than 3, so the caps match the worn shoulders.
            Tones(ColumnHeat(sim, L - 1), out _, out _, out _, out _, out var hEnd);
            int hc = Mathf.Max(1, Mathf.RoundToInt((float)(sim.H[0] * Scale)));
            int hh = Mathf.Max(1, Mathf.RoundToInt((float)(sim.H[L - 1] * Scale)));
            p.VLine(x0 - 1, Face - hc + (hc > 3 ? 1 : 0), hc - (hc > 3 ? 2 : 0), cEnd);
            p.VLine(x1, Face - hh + (hh > 3 ? 1 : 0), hh - (hh > 3 ? 2 : 0), hEnd);
            // The square set over the hovered course shows where the work will lie.
            if (hoverColumn >= 0 && hoverColumn < L)
                for (int d = -1; d <= 1; d++)
                {
                    // The marks cover the hovered column and its two neighbours, skipping any that
                    // fall outside the bar.
                    int j = hoverColumn + d;
                    if (j < 0 || j >= L) continue;
                    int cx = ColumnX(sim, j);
                    int jl = Mathf.Max(1, Mathf.RoundToInt((float)(sim.H[j] * Scale)));
                    int half = Mathf.Max(1, Mathf.RoundToInt((float)(sim.W[j] * Scale / 2.0)));
                    // The mark sits one row above the crown, on the rim row, and spans 2 × half +
                    // 1 pixels centred on the column.
                    for (int x = cx - half; x <= cx + half; x++) p.Set(x, Face - jl - 1, C(0xF0E2C0));
                }

            // The target's seam marks, thin spots, cold shuts, and the target length.
            xw = 0;
            // cr steps by one each time t grows by 0.25. Adding it to x in the dash test makes the
            // target dashes march along.
            int cr = (int)(t * 4f);
            for (int i = 0; i < L; i++)
            {
                int sx = x0 + Mathf.RoundToInt((float)(xw * Scale));
                int ex = x0 + Mathf.RoundToInt((float)((xw + sim.W[i]) * Scale));
                // The target row is measured up from Face. A target of 0 draws no dash for that
                // column.
                int target = Mathf.RoundToInt((float)(sim.TargetAt(i) * Scale));
                int ht = Mathf.Max(1, Mathf.RoundToInt((float)(sim.H[i] * Scale)));
                Tones(ColumnHeat(sim, i), out _, out _, out _, out _, out var rim);
                for (int x = sx; x < Mathf.Max(sx + 1, ex); x++)
                {
                    // Every third pixel is left out, giving dashes two pixels long with one-pixel
                    // gaps.
                    if (target > 0 && (x + cr) % 3 != 2)
                    {
                        bool over = target < ht;
                        // Thin spots take the warning colour. A course still taller than its
                        // target on a bar above 600 uses the rim tone, so the dash shows against
                        // glowing metal; any other case uses the pale mark.
                        var m = sim.ThinSpots[i] ? C(0xFF5A40) : over ? (sim.Heat > 600 ? rim : C(0xEFE6CC)) : C(0xEFE6CC);
                        p.Set(x, Face - target, m);
                    }
                }
                // A dot just below the face under the middle of each thin course.
                if (sim.ThinSpots[i]) p.Set((sx + ex) / 2, Face + 1, Bad);
                xw += sim.W[i];
            }
            // Cold shuts are drawn as a dark zigzag up the full height of their column, stepping
            // one pixel sideways every two rows. f.Column must index sim.H.
            foreach (var f in sim.Flaws)
                if (f.Kind == FlawKind.Cold)
                {
                    int cx2 = ColumnX(sim, f.Column);
                    int cl = Mathf.RoundToInt((float)(sim.H[f.Column] * Scale));
                    for (int y = 0; y < cl; y++) p.Set(cx2 + (y >> 1 & 1), Face - 1 - y, C(0x0A0606));
                }
            // The target length is marked by a short bright bar on the face row and a fading
            // three-pixel tick below it.
            int tx = x0 + Mathf.RoundToInt((float)(sim.Config.TargetLength * Scale));
            p.Set(tx, Face, C(0xF4F0E4));
            p.Set(tx - 1, Face, C(0xD8D2C4));
            p.Set(tx + 1, Face, C(0xD8D2C4));
            // A tick under the face marks the target length.
            p.Set(tx, Face + 1, C(0xE4DED0));
            p.Set(tx, Face + 2, C(0xC8C0B2));
            p.Set(tx, Face + 3, C(0x9A9286));
        }

        /// <summary>
        /// Returns a column's centre pixel. Dish columns are 3 pixels wide, so the centre is X0 +
        /// 3i + 1. For the bar, it sums the widths before the column and adds half its own; with
        /// widths 2 and 3, column 1 is at (2 + 1.5) × 2 = 7, which gives X0 + 7.
        /// </summary>
        public static int ColumnX(ForgeSim sim, int column)
        {
            if (sim.IsDish) return X0 + column * 3 + 1;
            double acc = 0;
            for (int i = 0; i < column; i++) acc += sim.W[i];
            return X0 + Mathf.RoundToInt((float)((acc + sim.W[column] / 2.0) * Scale));
        }

        /// <summary>
        /// The inverse of ColumnX. In dish mode the result is clamped to a valid column; for the
        /// bar the pixel is turned back into sim units and sim.ColumnAt decides.
        /// </summary>
        public static int ColumnUnder(ForgeSim sim, int boardX)
        {
            if (sim.IsDish) return Mathf.Clamp((boardX - X0) / 3, 0, sim.H.Length - 1);
            return sim.ColumnAt((boardX - X0) / (double)Scale);
        }

        /// <summary>
        /// Returns the row just above the worked surface. For a bar that is the rim row over the
        /// crown; for a dish it is the top rim row that Plate draws, without any strike dip.
        /// </summary>
        public static int SurfaceAt(ForgeSim sim, int column)
        {
            column = Mathf.Clamp(column, 0, sim.H.Length - 1);
            if (sim.IsDish) return PlateY + Mathf.RoundToInt((float)(sim.H[column] * Scale)) - 2;
            return Face - Mathf.RoundToInt((float)(sim.H[column] * Scale)) - 1;
        }

        /// <summary>
        /// Each column is a 3-pixel-wide stack of five rows (rim, lit, body, cool, rim) centred on
        /// its top row. The whole plate is shaded by the overall heat, not per column.
        /// </summary>
        public static void Plate(PixelPaint p, ForgeSim sim, int hoverColumn, float t,
            int strikeColumn = -1, float flash = 0f, int dip = 0)
        {
            Tones(sim.Heat, out var lit, out var body, out var core, out var cool, out var rim);
            int cr = (int)(t * 4f);
            // The ember strength is 0 at heat 650 and grows 1 per 2.5 degrees until it reaches
            // 180.
            int hotLevel = Mathf.Clamp(Mathf.RoundToInt((float)(sim.Heat - 650) / 2.5f), 0, 180);
            var ember = Color32.Lerp(rim, body, 0.5f);

            for (int i = 0; i < sim.H.Length; i++)
            {
                int x = X0 + i * 3;
                bool strike = strikeColumn >= 0 && Mathf.Abs(i - strikeColumn) <= 1;
                // Struck columns and their neighbours are pushed down by dip. This is the opposite
                // way to Bar, because dish depth grows downward from PlateY.
                int top = PlateY + Mathf.RoundToInt((float)(sim.H[i] * Scale)) + (strike ? dip : 0);
                int target = PlateY + Mathf.RoundToInt((float)(sim.TargetAt(i) * Scale));
                for (int dx = 0; dx < 3; dx++)
                {
                    // Unlike Bar, the flash blend here uses the raw flash value, not one snapped
                    // to quarters.
                    var tone = strike && flash > 0f ? Color32.Lerp(lit, C(0xFFFBE8), flash) : lit;
                    p.Set(x + dx, top - 2, rim);
                    p.Set(x + dx, top - 1, tone);
                    p.Set(x + dx, top, body);
                    p.Set(x + dx, top + 1, cool);
                    p.Set(x + dx, top + 2, rim);
                    if (hotLevel > 0) BoardArt.Dot(p, x + dx, top - 3, ember, hotLevel);
                    // Target dashes sit three rows below the target surface on every other pixel,
                    // and they march with cr.
                    if (((x + dx + cr) & 1) == 0) p.Set(x + dx, target + 3,
                        sim.ThinSpots[i] ? C(0xFF5A40) : C(0xEFE6CC));
                }
                // The hovered column and its neighbours are marked along the top.
                if (i == hoverColumn || (hoverColumn >= 0 && Mathf.Abs(i - hoverColumn) == 1))
                    for (int dx = 0; dx < 3; dx++) p.Set(x + dx, top - 2, C(0xF0E2C0));
            }
        }

        /// <summary>
        /// Screen rectangles for the fixtures. Tub and Pot draw inside WaterTub and OilPot, and
        /// Water and Oil are larger rectangles that enclose them.
        /// </summary>
        public static readonly RectInt Hearth = new RectInt(0, 40, 108, 132);
        public static readonly RectInt WaterTub = new RectInt(102, 150, 30, 27);
        public static readonly RectInt OilPot = new RectInt(230, 155, 22, 21);
        public static readonly RectInt Water = new RectInt(98, 132, 40, 46);
        public static readonly RectInt Oil = new RectInt(226, 136, 34, 41);

        public static void Gauge(PixelPaint p, ForgeSim sim, double lo, double hi, string label, float t)
        {
            // Draws the heat gauge at GaugeX over a 0–1400 scale using HeatBands, with sim.Heat
            // and the lo–hi range passed through.
            BoardArt.Gauge(p, GaugeX, 30, 10, 13, HeatBands, 1400, sim.Heat, lo, hi, true, Good, Ink, t);
            // The label colour follows BandInk, so it stays readable against the band the heat is
            // in.
            Label(p, label, BandInk(sim.Heat));
        }

        private static void Label(PixelPaint p, string label, Color32 colour)
        {
            // The label is centred on GaugeX + 5, the middle of the 10-pixel-wide gauge, and then
            // clamped to between x 250 and 317 minus its width. A 30-pixel label sits at 284,
            // while a 60-pixel label is pulled left to 257.
            int w = PixelText.Width(label, PixelArt.Body);
            GameArt.Said(p, label, PixelArt.Body, Mathf.Clamp(GaugeX + 5 - w / 2, 250, 317 - w),
                13, colour, 0, PixelText.Align.Left);
        }

        public static void TemperScale(PixelPaint p, ForgeSim sim, float t)
        {
            // The aimed-for range runs from the lowest to the highest temper index in the
            // template's targets. If the target list is empty, the range stays at its starting
            // values, 5 and 0.
            var targets = sim.Config.TemperTargets[sim.Template.Kind];
            int from = 5, to = 0;
            foreach (var x in targets)
            {
                from = Mathf.Min(from, (int)x);
                to = Mathf.Max(to, (int)x);
            }
            // prog is the elapsed share of the temper time, measured in temper colours. With
            // TemperSeconds 3 and TickRate 20, there are 60 ticks; at tick 30 prog is 3. The Max
            // keeps the division from reaching zero.
            double prog = sim.TemperTicks * (double)TemperColour.Length
                          / Mathf.Max(1, sim.Config.TemperSeconds * sim.Config.TickRate);

            // The value is kept just under 6 so it stays inside the last band, and the upper bound
            // to + 0.999 lets the top target band count all the way to its end.
            BoardArt.Gauge(p, GaugeX, 30, 10, 13, TemperBands, TemperColour.Length,
                Mathf.Min(TemperColour.Length - 0.001f, (float)prog), from, to + 0.999, true, Good, Ink, t);
            // The label names the colour given by sim.TemperNow, cast to an index into TemperName
            // and TemperColour.
            Label(p, TemperName[(int)sim.TemperNow], TemperColour[(int)sim.TemperNow]);
        }

        /// The temper colours run along the top of the bar as it draws, the next one creeping in from the left.
        public static void Tempering(PixelPaint p, ForgeSim sim)
        {
            // Each whole unit of prog is one temper colour that has fully passed, capped at 5
            // (Grey). The fraction carries the next colour in from the left: at prog 2.5 on a
            // 100-pixel bar, the first 30 pixels show index 3 while the rest show index 2.
            double xw = 0;
            double prog = sim.TemperTicks * (double)TemperColour.Length
                          / Mathf.Max(1, sim.Config.TemperSeconds * sim.Config.TickRate);
            int passed = Mathf.Min(5, (int)prog);
            // Once passed is capped at 5, now and next are the same colour, so a fade value left
            // over at the end changes nothing.
            float fade = Mathf.Clamp01((float)(prog - passed));
            var now = TemperColour[passed];
            var next = TemperColour[Mathf.Min(5, passed + 1)];
            int span = Mathf.RoundToInt((float)(sim.Length * Scale));

            for (int i = 0; i < sim.H.Length; i++)
            {
                int sx = X0 + Mathf.RoundToInt((float)(xw * Scale));
                int ex = X0 + Mathf.RoundToInt((float)((xw + sim.W[i]) * Scale));
                int ht = Mathf.Max(1, Mathf.RoundToInt((float)(sim.H[i] * Scale)));
                for (int x = sx; x < Mathf.Max(sx + 1, ex); x++)
                {
                    var colour = x - X0 < fade * span * 0.6f ? next : now;
                    // The coloured band covers about 42% of the course height and at least 2 rows.
                    // Below it the steel is grey with hashed flecks and a dark bottom row.
                    int band = Mathf.Max(2, Mathf.RoundToInt(ht * 0.42f));
                    for (int yy = 0; yy < ht; yy++)
                    {
                        var tone = yy == 0 ? C(0x1C1A20)
                            : PixelPaint.Hash(x >> 1, yy, 43) > 0.86f ? C(0x26242A) : C(0x3A3840);
                        // The top row is lightened, the row under it lightened slightly, and the
                        // lowest band row darkened, so the band reads as a rounded edge.
                        if (yy == ht - 1) tone = Color32.Lerp(colour, C(0xFFF8E8), 0.45f);
                        else if (yy >= ht - 1 - band)
                            tone = yy == ht - 2 ? Color32.Lerp(colour, C(0xFFFFFF), 0.18f)
                                : yy == ht - 1 - band ? Color32.Lerp(colour, C(0x1C1A20), 0.35f) : colour;
                        p.Set(x, Face - 1 - yy, tone);
                    }
                    // A dark rim over each course, as in Bar.
                    p.Set(x, Face - ht - 1, C(0x18161C));
                }
                xw += sim.W[i];
            }
        }

        // --- The fire: the heat haze, the coal bed, flames and sparks, with the piece among the coals.

        public static void Fire(PixelPaint p, float t, float glow, float blast,
            bool inFire, double heat, bool dish)
        {
            // Shimmer shifts pixels that are already in the buffer, so it bends whatever was
            // painted before Fire, and the fire drawn afterwards is left straight.
            Shimmer(p, t, glow);
            // frame steps ten times per unit of t, and the coal flicker is quantised to it.
            int frame = Mathf.FloorToInt(t * 10f);

            // The bed colour level rises with glow and blast. It is dropped by 2 for rows below 95
            // and by 1 more than 18 pixels from FireX, so the bed is hottest high in the middle.
            int amp = 6 + Mathf.RoundToInt(glow * 3f + blast);
            for (int x = 44; x <= 92; x++)
            {
                int top = BedTop(x);
                // BedTop returns -1 outside its 24-pixel half-width, so x 44 and 92 are skipped
                // and the bed fills x 45 to 91.
                if (top < 0) continue;
                for (int y = top + 1; y <= BedY; y++)
                {
                    int level = amp - (y > 95 ? 2 : 0) - (Mathf.Abs(x - FireX) > 18 ? 1 : 0);
                    p.Set(x, y, BoardArt.At(CoalHeat, level));
                }
            }

            FlameSheet(p, t, glow, blast, true);
            var coals = Coals();

            for (int pass = 0; pass < 2; pass++)
            {
                // Coals lying below the piece first, then the piece, then the coals above it.
                foreach (var c in coals)
                {
                    // Pass 0 takes the coals whose top row is at or below PieceY and pass 1 takes
                    // the rest. The coals above PieceY are therefore drawn over the piece.
                    if ((pass == 0) != (c.Y >= PieceY)) continue;
                    // Each coal flickers on its own sine, with Speed in cycles per unit of t,
                    // since 6.283 is roughly 2π, and Phase as its offset.
                    float flick = Mathf.Sin(frame / 10f * c.Speed * 6.283f + c.Phase);
                    // The gust adds blast only to coals starting near x 44, close to the bellows
                    // mouth that Bellows draws at x 48. It fades to nothing at x 74.
                    float gust = Mathf.Clamp01(1f - (c.X - 44) / 30f) * blast * 2.5f;
                    // Deeper coals burn brighter. With depth 0.5, glow 0.5 and no flicker or gust,
                    // the level is 1.6 + 2.1 + 1.1 = 4.8, which rounds to 5.
                    int lvl = Mathf.RoundToInt(1.6f + c.Depth * 4.2f + glow * 2.2f + flick * 1.2f + gust);
                    DrawCoal(p, c, Mathf.Clamp(lvl, 0, 9));
                }
                // The piece is drawn between the two passes, after the lower coals and before the
                // upper ones.
                if (pass == 0 && inFire) Piece(p, heat, dish);
            }

            // The front flame sheet goes on after the coals and piece, so flames lick over them.
            FlameSheet(p, t, glow, blast, false);
            Sparks(p, t, glow, blast);

        }

        // --- Sparks, scale, contact flashes, the charge meter and steam.

        public static void Streak(PixelPaint p, Vector2 at, Vector2 v, int hot, float f)
        {
            // The start index adds the coal-like heat hot to a quarter step of f. It is capped at
            // SparkC.Length - 2 so the tail colour at idx + 1 always exists.
            int idx = Mathf.Min(SparkC.Length - 2, hot + Mathf.FloorToInt(f * 4f));
            var head = SparkC[idx];
            var tail = SparkC[idx + 1];
            int x = Mathf.RoundToInt(at.x), y = Mathf.RoundToInt(at.y);
            float speed = v.magnitude;
            // The tail trails 2 pixels behind, or 3 above speed 110, along the reverse of v. At
            // speed 1 or less only the head pixel is drawn.
            int len = speed > 110f ? 3 : 2;
            if (speed > 1f)
            {
                var back = at - v / speed * len;
                BoardArt.Line(p, Mathf.RoundToInt(back.x), Mathf.RoundToInt(back.y), x, y, tail, false);
            }
            p.Set(x, y, head);
        }

        public static void Flake(PixelPaint p, Vector2 at, float spin, float f)
        {
            int x = Mathf.RoundToInt(at.x), y = Mathf.RoundToInt(at.y);
            var dark = C(0x221E1E);
            var lit = C(0x5A4A42);
            // The dark chip is always drawn. While f is 0.8 or less, one lit pixel sits either to
            // its right or above it, switching with the parity of spin × 8 so the flake seems to
            // turn.
            p.Set(x, y, dark);
            if (f > 0.8f) return;
            if (((int)(spin * 8f) & 1) == 0) p.Set(x + 1, y, lit);
            else p.Set(x, y - 1, lit);
        }

        public static void Contact(PixelPaint p, float x, int y, float half, int level)
        {
            var white = C(0xFFFBE6);
            var gold = C(0xFFE48A);
            // A burst sits on each side of the contact, one pixel beyond half, on the row above y.
            // Each burst has a horizontal arm, a vertical arm and diagonal dots between them;
            // level 3 or more makes the arms 3 pixels long instead of 2.
            int reach = level >= 3 ? 3 : 2;
            for (int side = -1; side <= 1; side += 2)
            {
                int cx = Mathf.RoundToInt(x + side * (half + 1f));
                int cy = y - 1;
                p.Set(cx, cy, white);
                for (int i = 1; i <= reach; i++)
                {
                    var c = i == 1 ? white : gold;
                    p.Set(cx + side * i, cy, c);
                    p.Set(cx, cy - i, c);
                    if (i < reach) p.Set(cx + side * i, cy - i, gold);
                }
            }
        }

        public static void ChargeMeter(PixelPaint p, int x, int y, float f, bool full, bool wild, float t)
        {
            // The slot is MeterH rows tall and ends at row y, inside a one-pixel frame.
            int top = y - MeterH + 1;
            p.Fill(x - 1, top - 1, 5, MeterH + 2, MeterLine);
            p.Fill(x, top, 3, MeterH, MeterSlot);
            p.VLine(x, top, MeterH, MeterSlotLit);
            // At least one row is always filled, even at f 0. At f 0.5, ceil(11) fills 11 of the
            // 22 rows from the bottom.
            int filled = f <= 0f ? 1 : Mathf.Clamp(Mathf.CeilToInt(f * MeterH), 1, MeterH);
            // blink toggles nine times per unit of t and drives both the wild red flashing and the
            // full-meter pulse.
            bool blink = ((int)(t * 9f) & 1) == 0;
            for (int i = 0; i < filled; i++)
            {
                float along = (i + 0.5f) / MeterH;
                // The fill colour follows the row's height in the slot: brass for the lowest 40%,
                // hot up to 78%, and ember above. Wild overrides all of these with blinking red.
                var colour = wild ? (blink ? MeterRed : MeterRedDark)
                    : along < 0.4f ? MeterBrass : along < 0.78f ? MeterHot : MeterEmber;
                if (full && !wild && blink) colour = along < 0.4f ? MeterHot : MeterEmber;
                int row = y - i;
                p.Fill(x, row, 3, 1, colour);
                // The left pixel of each filled row is lightened toward white.
                p.Set(x, row, Color32.Lerp(colour, MeterWhite, 0.45f));
            }
            p.Set(x + 4, top, MeterLine);
            p.Set(x + 5, top, MeterLine);
            p.Set(x + 4, top + 1, MeterLine);
            // The lamp above the slot is dim when idle, pulses when full and flashes red when
            // wild. In either active state it also grows a pixel on each side.
            var lamp = wild ? (blink ? MeterRed : MeterWhite) : full ? (blink ? MeterWhite : MeterEmber) : C(0x5A5660);
            p.Fill(x - 1, top - 3, 5, 2, MeterLine);
            p.Fill(x, top - 3, 3, 1, lamp);
            if (full || wild)
            {
                p.Set(x - 2, top - 3, lamp);
                p.Set(x + 4, top - 3, lamp);
            }
        }

        public static void Steam(PixelPaint p, int x, int y, float age, float strength = 1f)
        {
            // Fourteen puffs are released 0.06 apart in age, and each lives 1.6 units. Puffs not
            // yet born or already gone are skipped.
            for (int i = 0; i < 14; i++)
            {
                float a = age - i * 0.06f;
                if (a <= 0f || a > 1.6f) continue;
                float life = a / 1.6f;
                // Each puff gets a fixed hashed sideways offset of up to ±12 pixels, plus a small
                // sine sway. It rises 40 pixels per unit of age.
                float px = x + (PixelPaint.Hash(i, 1, 51) - 0.5f) * 24f + Mathf.Sin(a * 3f + i) * 3f;
                float py = y - a * 40f - PixelPaint.Hash(i, 2, 51) * 8f;
                float radius = 2f + a * 6f;
                // Opacity falls as 1 - life², scaled by strength. At age 0.8, life is 0.5 and the
                // puff is drawn at 191 × strength.
                int alpha = Mathf.RoundToInt(255f * (1f - life * life) * strength);
                BoardArt.DotDisc(p, px, py, radius, C(0xB4AEA6), alpha);
                BoardArt.DotDisc(p, px - radius * 0.3f, py - radius * 0.3f, radius * 0.55f, C(0xE4DED4), alpha * 3 / 4);
            }
        }

        public static void Slip(PixelPaint p, int x, int y, int w, int h)
        {
            // The note image is 8 pixels larger than asked for and drawn at (2, 2), so stamping it
            // at x - 2, y - 2 lands the note itself at x, y. Only one size is cached, so switching
            // between sizes rebuilds it.
            if (_slip == null || _slipW != w || _slipH != h)
            {
                _slip = new PixelPaint(w + 8, h + 8);
                _slipW = w;
                _slipH = h;
                PixelDraw.Note(_slip, 2, 2, w, h, false, false);
            }
            BoardArt.Stamp(p, _slip, x - 2, y - 2, false, 255);
        }

        // --- The room.

        private static LitRoom RoomFor(bool dish)
        {
            // Builds each variant's room on first use and keeps it for every later call.
            if (dish) return _dishRoom ?? (_dishRoom = Build(true));
            return _room ?? (_room = Build(false));
        }

        public static void Room(PixelPaint p, bool dish, float glow, float t, in Outside o)
        {
            var room = RoomFor(dish);
            // A hashed flicker changes nine times per unit of t and grows with glow.
            float flicker = (PixelPaint.Hash(Mathf.FloorToInt(t * 9f), 7, 3) - 0.5f) * 10f * (0.4f + glow);
            // The light level is snapped to multiples of 4. With glow 0.5 and no flicker, (160 +
            // 40) / 4 = 50, which gives 200.
            int level = Mathf.RoundToInt((160f + 80f * glow + flicker) / 4f) * 4;
            // A glow over 0.75 widens the light spread from 7 to 8.
            int spread = glow > 0.75f ? 8 : 7;
            var day = SkyArt.Light(in o, 0.95f);
            room.Compose(p.Px, level, spread, in day);

            // The window sky is built once per variant from that variant's room.
            var sky = dish
                ? (_dishWindowSky ?? (_dishWindowSky = WindowSky(room)))
                : (_windowSky ?? (_windowSky = WindowSky(room)));
            SkyArt.Paint(p, sky, in o, t);
            // Fog only hazes the hills and trees seen through the window, more strongly on Far
            // than on Pine.
            if (o.Fog > 0.02f)
            {
                SkyArt.Haze(p, room, Far, 0, 0, in o, Mathf.RoundToInt(o.Fog * 220f));
                SkyArt.Haze(p, room, Pine, 0, 0, in o, Mathf.RoundToInt(o.Fog * 160f));
            }
            var area = sky.Area;
            SkyArt.Rain(p, area, 60, 60, in o, t, 16, Vector2.zero, 0f, default(Color32), sky);
            SkyArt.Snow(p, area, in o, t, 14, sky);
            // The sunbeam is lifted into the room after the sky and weather are painted.
            Beam(p, room, in o, t);
        }

        /// <summary>
        /// The area is the inclusive window rectangle. Through marks Far and Pine as materials seen
        /// through the glass.
        /// </summary>
        private static SkyLayout WindowSky(LitRoom room) => new SkyLayout
        {
            Area = new RectInt(WinL, WinT, WinR - WinL + 1, WinB - WinT + 1),
            Horizon = 55,
            DawnX = 257,
            DuskX = 269,
            Moon = new Vector2Int(257, 44),
            Stars = 6,
            Clouds = 1,
            CloudScale = 0.55f,
            SunRadius = 3,
            Seed = 1438,
            Room = room,
            SkyMat = Sky,
            Through = (1 << Far) | (1 << Pine),
        };

        // Sun or moonlight falling through the window onto the floor, with motes drifting in it.
        private static void Beam(PixelPaint p, LitRoom room, in Outside o, float t)
        {
            float sun = SkyArt.Sun(in o, out float high);
            // Moonlight starts when Night passes 0.75 and is full by 0.9. It is cut by cloud, gone
            // at Cloud 0.67 or more, and by fog, and it never exceeds 0.35.
            float moon = Mathf.Clamp01((o.Night - 0.75f) / 0.15f) * Mathf.Clamp01(1f - o.Cloud * 1.5f)
                         * (1f - o.Fog) * 0.35f;
            // A lower sun makes a stronger beam, from 0.55 of the sun value at its highest up to
            // the full value.
            float strength = Mathf.Max(sun * (0.55f + 0.45f * (1f - high)), moon);
            // Below 0.03 the beam would not lift any pixels, so it is skipped.
            if (strength < 0.03f) return;

            // slope is the beam's sideways shift per row. It leans right in the morning and left
            // otherwise, and a higher sun gives a steeper lean in either direction.
            float slope = o.Morning ? 0.1f + 0.2f * high : -(0.3f + 0.55f * high);
            float reach = 85f;
            for (int y = 65; y < 156; y++)
            {
                // along runs from 0 at row 65 to about 1 at the far end of the 85-row reach. The
                // beam widens by up to 4 pixels over that length.
                float along = (y - 65) / reach;
                float left = 253f + slope * (y - WinT);
                float right = 273f + slope * (y - WinT) + along * 4f;
                for (int x = Mathf.FloorToInt(left); x <= Mathf.CeilToInt(right); x++)
                {
                    float bar = 262f + slope * (y - WinT) + along * 2f;
                    // Pixels within 1.5 of the mullion's slanted shadow line are left unlit.
                    if (Mathf.Abs(x - bar) < 1.5f) continue;
                    float d = along + (BoardArt.Bayer(x, y) / 16f - 0.5f) * 0.12f;
                    // A Bayer-dithered distance steps the lift down from 3 to 2, 1 and 0 along the
                    // beam, scaled by strength × 1.4. Near the window at full strength that is 3 ×
                    // 1.4 = 4.2, which rounds to 4.
                    int lift = Mathf.RoundToInt((d < 0.3f ? 3f : d < 0.62f ? 2f : d < 1f ? 1f : 0f) * strength * 1.4f);
                    if (lift > 0) room.Lift(p.Px, x, y, lift);
                }
            }
            for (int i = 0; i < 9; i++)
            {
                // Each of the nine motes drifts down the beam at its own hashed speed and wraps
                // around.
                float drift = Mathf.Repeat(PixelPaint.Hash(i, 1, 31) + t * (0.01f + 0.015f * PixelPaint.Hash(i, 2, 31)), 1f);
                int y = 65 + Mathf.RoundToInt(drift * reach * 0.8f);
                float x = Mathf.Lerp(254f, 272f, PixelPaint.Hash(i, 3, 31)) + slope * (y - WinT) + Mathf.Sin(t * 0.7f + i) * 2f;
                // A mote shows only in some half-unit time slots and not in the last 15% of its
                // drift, so motes wink in and out.
                if (PixelPaint.Hash(i, Mathf.FloorToInt(t * 2f), 33) > 0.35f && drift < 0.85f)
                    room.Lift(p.Px, Mathf.RoundToInt(x), y, Mathf.RoundToInt(6f * strength));
            }
        }

        private static LitRoom Build(bool dish)
        {
            // Later Put calls overwrite earlier ones, so the call order below sets what covers
            // what: wall, floor, rail, window, hood, fireback, hearth front, trestle, anvil or
            // dish block, tub, then pot.
            var r = new LitRoom(W, Scene, Ramps);
            r.Gain[Ash] = 0.3f;
            r.Gain[Steel] = 1.2f;
            // Materials seen through the window get no gain, so the fire does not brighten them.
            r.Gain[Sky] = 0f;
            r.Gain[Far] = 0f;
            r.Gain[Pine] = 0f;
            r.Falloff = 1.6f;
            for (int m = Log; m <= OilM; m++)
                r.DayRamps[m] = BoardArt.Daylit(Ramps[m], m == Iron || m == Steel ? 4 : 5, 0.35f);
            // Ash gets no day ramp; it is cleared after the loop because Ash falls inside the Log
            // to OilM range.
            r.DayRamps[Ash] = null;
            r.DayRamps[Far] = FarDay;
            r.DayRamps[Pine] = PineDay;
            foreach (int m in new[] { Iron, Steel, Oak, Bark, Clay, Wet, OilM })
                r.Dither[m] = false;
            r.Gain[Wet] = 0.7f;
            r.Gain[Floor] = 0.85f;
            r.Gain[OilM] = 0.5f;

            // A fixed seed draws the same room every build. Both variants share the random
            // sequence up to the anvil or dish step, so everything drawn before that step matches
            // between them.
            var rng = new Rng(1511093304ul);
            Wall(r, ref rng);
            FloorOf(r, ref rng);
            Rail(r);
            Window(r);
            Hood(r, ref rng);
            Fireback(r, ref rng);
            HearthFront(r, ref rng);
            Trestle(r);
            if (dish) DishStump(r, ref rng);
            else AnvilOf(r, ref rng);
            Tub(r);
            Pot(r);
            // Openness and FireLight both read materials from the finished map, so they must be
            // set up after every Put call.
            r.OpenBy((x, y) => Openness(r, x, y));
            r.LightAt(FireX, FireY, 1.05f, (x, y, v) => FireLight(r, dish, x, y, v));
            return r;
        }

        // The fire's light at a pixel: none reaches what is seen beyond the window.
        private static float FireLight(LitRoom r, bool dish, int x, int y, float v)
        {
            // Returns the fire's value unchanged except on the three window materials, which get
            // none.
            int m = r.MatAt(x, y);
            if (m == Sky || m == Far || m == Pine) return 0f;
            return v;
        }

        // How much outside light reaches a pixel: all of it through the window, none in the fireback.
        private static float Openness(LitRoom r, int x, int y)
        {
            // Window materials get full outside light. Ash and the fireback's box, x 24 to 103 and
            // rows 56 to the coping, get none.
            int m = r.MatAt(x, y);
            if (m == Sky || m == Far || m == Pine) return 1f;
            if (m == Ash || x >= 24 && x < 104 && y >= 56 && y < CopingY) return 0f;
            // The window term falls with distance from the window's foot at (262.5, 59); at that
            // point it is 1, giving 0.95.
            float window = 1f - LitRoom.Distance(x, y, 262.5f, 59f, 1.15f) / 230f;
            // A side term grows toward the right, stronger below Face than above it. The hood term
            // halves the light under the hood, x 15 to 115 and above row 56.
            float side = Mathf.Clamp01((x - 70) / 220f) * (y > Face ? 0.7f : 0.35f);
            float hood = x > 14 && x < 116 && y < 56 ? 0.5f : 1f;
            return Mathf.Clamp01(Mathf.Max(window * 0.95f, side) * hood);
        }

        // Log courses with chinking between them, a joint, splits and knots.
        private static void Wall(LitRoom r, ref Rng rng)
        {
            // Courses start at row -3, so the top one is cut off, and stop at FloorY.
            int y = -3;
            while (y < FloorY)
            {
                int rows = 9 + rng.Next(3);
                int joint = 40 + rng.Next(200);
                for (int dy = 0; dy < rows && y + dy < FloorY; dy++)
                {
                    // The tone profile of each log course runs 3 on the top row, then 2, then 1
                    // past the middle, then 0, ending in a chinking row. With 9 rows the course
                    // reads 3, 2, 2, 2, 2, 1, 0, 0, then chink.
                    int tone = dy == 0 ? 3 : dy <= 2 ? 2 : dy < rows - 3 ? 2 - (dy > rows / 2 ? 1 : 0) : dy < rows - 1 ? 0 : -1;
                    for (int x = 0; x < W; x++)
                    {
                        // Chinking tones are hashed in 8-pixel runs, so the mortar varies in
                        // patches.
                        if (tone < 0) r.Put(x, y + dy, Chink, 1 + (PixelPaint.Hash(x >> 3, y, 11) > 0.7f ? 1 : 0));
                        else r.Put(x, y + dy, Log, tone);
                    }
                }
                // A vertical joint runs through every row except the chinking row, and the log to
                // its right is brightened one step.
                for (int dy = 0; dy < rows - 1; dy++)
                {
                    r.Put(joint, y + dy, Chink, 0);
                    r.Put(joint + 1, y + dy, Log, Mathf.Min(3, r.ToneAt(joint + 1, y + dy) + 1));
                }
                // Three splits darken a run of log pixels by one tone, each in a random place in
                // the course.
                for (int k = 0; k < 3; k++)
                {
                    int sx = rng.Next(W);
                    int len = 8 + rng.Next(22);
                    int sy = y + 3 + rng.Next(Mathf.Max(1, rows - 6));
                    for (int i = 0; i < len; i++)
                        if (r.MatAt(sx + i, sy) == Log)
                            r.Put(sx + i, sy, Log, Mathf.Max(0, r.ToneAt(sx + i, sy) - 1));
                }
                // A knot appears in about one course in three. kx is kept below 314, so its four
                // pixels stay inside the 320-pixel width.
                if (rng.Next(3) == 0)
                {
                    int kx = rng.Next(314);
                    int ky = y + 3 + rng.Next(Mathf.Max(1, rows - 6));
                    r.Put(kx + 1, ky, Log, 0);
                    r.Put(kx + 2, ky, Log, 0);
                    r.Put(kx, ky, Log, 1);
                    r.Put(kx + 3, ky, Log, 1);
                    r.Put(kx + 1, ky - 1, Log, 3);
                }
                y += rows;
            }
        }

        // The tool rail with tongs, a poker, a drift, punches and shoes hanging from it.
        private static void Rail(LitRoom r)
        {
            // The legs stand one pixel apart all the way down except the last six rows, where they
            // close in. The ring at row 34 hangs the tongs on the rail.
            void Tongs(int x, int len)
            {
                for (int k = 0; k < len; k++)
                {
                    int spread = k < 4 || k <= len - 7 ? 1 : 0;
                    r.Put(x - spread, 35 + k, Iron, 3);
                    r.Put(x + 1 + spread, 35 + k, Iron, 1);
                }
                r.Put(x - 1, 34, Iron, 3);
                r.Put(x, 34, Iron, 2);
                r.Put(x + 1, 34, Iron, 2);
                r.Put(x + 2, 34, Iron, 1);
                r.Put(x, 34 + len - 6, Iron, 4);
                r.Put(x + 1, 34 + len - 6, Iron, 2);
                r.Put(x - 1, 35 + len, Iron, 2);
                r.Put(x + 2, 35 + len, Iron, 1);
                r.Put(x - 1, 36 + len, Iron, 1);
                r.Put(x + 2, 36 + len, Iron, 0);
            }
            // A 9-pixel-wide shoe hanging open end down, with two dark nail holes on each side.
            void Shoe(int x)
            {
                for (int m = 0; m < 11; m++)
                {
                    r.Put(x, 36 + m, Iron, 3);
                    r.Put(x + 1, 36 + m, Iron, 2);
                    r.Put(x + 7, 36 + m, Iron, 2);
                    r.Put(x + 8, 36 + m, Iron, 0);
                }
                for (int n = 1; n < 8; n++)
                {
                    r.Put(x + n, 34, Iron, 3);
                    r.Put(x + n, 35, Iron, 1);
                }
                r.Put(x, 35, Iron, 3);
                r.Put(x + 8, 35, Iron, 1);
                r.Put(x + 1, 39, Iron, 0);
                r.Put(x + 1, 43, Iron, 0);
                r.Put(x + 7, 39, Iron, 0);
                r.Put(x + 7, 43, Iron, 0);
            }

            // The rail beam fills rows 30 to 33 from x 132 to 243, with pegs every 14 pixels below
            // it.
            for (int x = 132; x < 244; x++)
            {
                r.Put(x, 30, Timber, 3);
                r.Put(x, 31, Timber, 2);
                r.Put(x, 32, Timber, 2);
                r.Put(x, 33, Timber, 0);
            }
            for (int x = 136; x < 244; x += 14)
            {
                r.Put(x, 34, Timber, 2);
                r.Put(x, 35, Timber, 1);
            }
            Tongs(150, 34);
            Tongs(164, 40);
            // A two-pixel timber shaft with a 12 by 5 iron block at its foot.
            for (int i = 0; i < 26; i++)
            {
                r.Put(178, 35 + i, Timber, 4);
                r.Put(179, 35 + i, Timber, 2);
            }
            for (int i = 0; i < 12; i++)
                for (int j = 0; j < 5; j++)
                    r.Put(173 + i, 61 + j, Iron, i < 2 || j == 0 ? 3 : i > 9 || j == 4 ? 0 : 2);
            // Three iron rods of 16, 20 and 14 rows, 5 pixels apart, each lightening slightly in
            // its last three rows.
            int[] lengths = { 16, 20, 14 };
            for (int h = 0; h < 3; h++)
            {
                int x = 194 + h * 5;
                for (int j = 0; j < lengths[h]; j++)
                {
                    r.Put(x, 35 + j, Iron, 3);
                    r.Put(x + 1, 35 + j, Iron, j > lengths[h] - 4 ? 1 : 2);
                    r.Put(x + 2, 35 + j, Iron, 0);
                }
            }
            Shoe(214);
            Shoe(228);
        }

        // The window with hills and spruces beyond, its frame, sill and an open shutter.
        private static void Window(LitRoom r)
        {
            void Spruce(int x, int top)
            {
                // The tree widens by one pixel on each side every three rows until it reaches the
                // window's bottom edge. The left side gets the lightest tone.
                for (int w = 0; top + w <= WinB; w++)
                {
                    int half = (w + 1) / 3;
                    for (int z = -half; z <= half; z++)
                        r.Put(x + z, top + w, Pine, z < 0 ? 2 : z == 0 ? 1 : 0);
                }
            }

            for (int y = WinT; y <= WinB; y++)
                for (int x = WinL; x <= WinR; x++)
                {
                    // The hill ridge wobbles around row 54. Rows at or below it are hill, with the
                    // ridge row and the row beneath it lit.
                    int ridge = 54 + Mathf.RoundToInt(1.5f * Mathf.Sin(x * 0.35f) + Mathf.Sin(x * 0.9f + 1f));
                    r.Put(x, y, y >= ridge ? Far : Sky, y == ridge ? 2 : y == ridge + 1 ? 1 : 0);
                }
            Spruce(256, 51);
            Spruce(270, 53);

            // The frame fills x 249 to 276 and rows 35 to 61 around the glass, with the outer edge
            // and inner bevel shaded for a raised look.
            for (int y = 35; y <= 61; y++)
                for (int x = 249; x <= 276; x++)
                {
                    if (x >= WinL && x <= WinR && y >= WinT && y <= WinB) continue;
                    bool outer = y == 35 || x == 249 || x == 276;
                    bool inner = y == 37 || x == 251 || x == 274 || y == 60;
                    int tone = outer ? (y == 35 || x == 249 ? 4 : 0) : inner ? (y == 60 || x == 251 ? 3 : 1) : 2;
                    r.Put(x, y, Timber, tone);
                }
            for (int y = WinT; y <= WinB; y++)
            {
                r.Put(Mullion, y, Timber, 3);
                r.Put(Mullion + 1, y, Timber, 1);
            }
            // The sill is wider than the frame and sits just below it.
            for (int x = 247; x <= 278; x++)
            {
                r.Put(x, 62, Timber, x == 247 ? 3 : 4);
                r.Put(x, 63, Timber, 2);
                r.Put(x, 64, Timber, 0);
            }

            // The open shutter is an 11-pixel-wide panel with plank seams at columns 3 and 7. It
            // is given top and bottom battens next, then a diagonal brace, and iron hinge straps
            // that reach over to the frame.
            for (int y = 36; y <= 60; y++)
                for (int x = 237; x <= 247; x++)
                {
                    int col = x - 237;
                    int tone = col == 0 ? 4 : col == 10 ? 0 : col == 3 || col == 7 ? 0 : col == 4 || col == 8 ? 3 : 2;
                    if (y == 36) tone = Mathf.Min(4, tone + 1);
                    else if (y == 60) tone = 0;
                    r.Put(x, y, Timber, tone);
                }
            for (int x = 238; x < 247; x++)
            {
                r.Put(x, 40, Timber, 4);
                r.Put(x, 41, Timber, 3);
                r.Put(x, 42, Timber, 0);
                r.Put(x, 54, Timber, 4);
                r.Put(x, 55, Timber, 3);
                r.Put(x, 56, Timber, 0);
            }
            for (int y = 43; y < 54; y++)
            {
                int bx = 238 + (y - 43) * 7 / 10;
                r.Put(bx, y, Timber, 4);
                r.Put(bx + 1, y, Timber, 3);
                r.Put(bx + 2, y, Timber, 0);
            }
            foreach (int y in new[] { 41, 55 })
                for (int x = 238; x <= 250; x++)
                {
                    r.Put(x, y, Iron, x == 238 ? 2 : 3);
                    r.Put(x, y + 1, Iron, 1);
                }
        }

        // The chimney, the plastered hood with its soot line, and the mantel beam.
        private static void Hood(LitRoom r, ref Rng rng)
        {
            // The chimney above the hood.
            for (int y = 0; y < 18; y++)
                for (int x = 46; x < 88; x++)
                    r.Put(x, y, Plaster, x < 48 ? 3 : x > 85 ? 0 : x > 80 ? 1 : 2);

            // The hood widens from x 42–92 at row 18 to 16–112 by row 49. Left edges are lit and
            // right edges shaded.
            for (int y = 18; y < 50; y++)
            {
                float f = (y - 18) / 32f;
                int left = Mathf.RoundToInt(Mathf.Lerp(42f, 16f, f));
                int right = Mathf.RoundToInt(Mathf.Lerp(92f, 112f, f));
                for (int x = left; x <= right; x++)
                {
                    int tone = x - left < 2 ? 3 : right - x < 2 ? 0 : right - x < 8 ? 1 : 2;
                    // The soot line wanders around row 43. Everything below it is sooted, and the
                    // row just above is darkened plaster.
                    int sootLine = 43 - Mathf.RoundToInt(2.5f * Mathf.Sin(x * 0.31f) + 1.5f * Mathf.Sin(x * 0.11f + 1f));
                    if (y >= sootLine)
                        r.Put(x, y, Soot, Mathf.Min(tone, 2) + (y > 47 ? 0 : y > sootLine + 1 ? 1 : 2));
                    else if (y == sootLine - 1)
                        r.Put(x, y, Plaster, Mathf.Max(0, tone - 1));
                    else
                        r.Put(x, y, Plaster, tone);
                }
                r.Put(left - 1, y, Plaster, 0);
                r.Put(right + 1, y, Plaster, 0);
            }

            // A crack wanders down from (70, 22) for nine rows, drifting at most one pixel
            // sideways per row.
            int cx = 70, cy = 22;
            for (int i = 0; i < 9; i++)
            {
                r.Put(cx, cy, Plaster, 0);
                cx += rng.Next(3) - 1;
                cy++;
            }

            // The mantel beam fills rows 50 to 55, with iron studs every 23 pixels and four random
            // grain streaks.
            for (int y = 50; y < 56; y++)
                for (int x = 12; x < 116; x++)
                {
                    int tone = y == 50 ? 4 : y == 51 ? 3 : y >= 54 ? (y == 54 ? 1 : 0) : 2;
                    if (x == 12) tone = 1;
                    else if (x == 115) tone = 0;
                    r.Put(x, y, Timber, tone);
                }
            for (int x = 20; x < 112; x += 23)
            {
                r.Put(x, 52, Iron, 4);
                r.Put(x + 1, 53, Iron, 1);
            }
            for (int i = 0; i < 4; i++)
            {
                int sx = 14 + rng.Next(96);
                int len = 5 + rng.Next(12);
                for (int j = 0; j < len; j++) r.Put(sx + j, 53, Timber, 1);
            }
        }

        // Courses of stone with mortar joints, sooted above a ragged line.
        private static void Courses(LitRoom r, ref Rng rng, int x0, int x1, int y0, int y1, int baseTone, int sootTo)
        {
            // Odd rows start 4 to 8 pixels left of x0, and stones are clipped to the box, so
            // joints are staggered between rows. Stones are 9–17 pixels wide and 7–9 rows tall.
            int y = y0;
            int row = 0;
            while (y < y1)
            {
                int ht = 7 + rng.Next(3);
                int x = x0 - (row & 1) * (4 + rng.Next(5));
                while (x < x1)
                {
                    int w = 9 + rng.Next(9);
                    // Each stone's tone is varied: one step darker about a third of the time and
                    // one step lighter about a fifth of the time.
                    int tone = baseTone + (rng.Next(3) == 0 ? -1 : 0) + (rng.Next(5) == 0 ? 1 : 0);
                    for (int dy = 0; dy < ht; dy++)
                        for (int dx = 0; dx < w; dx++)
                        {
                            int px = x + dx, py = y + dy;
                            if (px < x0 || px >= x1 || py >= y1) continue;
                            // The last column and row of each stone are mortar joints. Its four
                            // corner pixels are chipped to lighter mortar.
                            bool joint = dx == w - 1 || dy == ht - 1;
                            bool chip = (dx == 0 || dx == w - 2) && (dy == 0 || dy == ht - 2);
                            if (joint || chip)
                            {
                                r.Put(px, py, Mortar, chip ? 1 : 0);
                            }
                            else
                            {
                                int t = tone;
                                if (dy == 0 || dx == 0) t++;
                                else if (dy == ht - 2 || dx == w - 2) t--;
                                // Stone above sootTo, less a hashed drop of up to 8 rows in
                                // 4-pixel columns, is drawn as soot one tone darker, giving a
                                // ragged edge.
                                bool soot = py < sootTo - (int)(PixelPaint.Hash(px / 4, 3, 9) * 8f);
                                r.Put(px, py, soot ? Soot : Stone, Mathf.Max(0, soot ? t - 1 : t));
                            }
                        }
                    // About one stone in four gets a single darker pit somewhere inside it.
                    if (rng.Next(4) == 0)
                        r.Put(x + 2 + rng.Next(Mathf.Max(1, w - 4)), y + 2 + rng.Next(Mathf.Max(1, ht - 4)),
                            Stone, Mathf.Max(0, tone - 1));
                    x += w;
                }
                y += ht;
                row++;
            }
        }

        private static void Fireback(LitRoom r, ref Rng rng)
        {
            // Stone courses sooted down to row 82 or so, then a dark patch at the back of the fire
            // that narrows from 17 to 11 pixels either side of x 69 over ten rows.
            Courses(r, ref rng, 24, 104, 56, CopingY, 0, 82);
            for (int y = 56; y < 66; y++)
                for (int x = 52; x < 86; x++)
                {
                    float f = (y - 56) / 10f;
                    if (Mathf.Abs(x - 69) < 17f - f * 6f) r.Put(x, y, Soot, 0);
                }
        }

        // The coping, the hearth's stone front, and the ash pit arch at its foot.
        private static void HearthFront(LitRoom r, ref Rng rng)
        {
            // The coping leaves a gap from x 48 to 88 for the coal bed, and the bed row is filled
            // across that gap afterwards.
            for (int x = 28; x <= 108; x++)
            {
                if (x > 47 && x < 89) continue;
                r.Put(x, CopingY, Stone, 4);
                r.Put(x, 95, Stone, 3);
                r.Put(x, 96, Stone, 2);
                r.Put(x, BedY, Stone, 0);
            }
            // The coping is bevelled down into the bed on both sides.
            for (int i = 0; i < 4; i++)
            {
                r.Put(47 - i, CopingY + i, Stone, 1);
                r.Put(89 + i, CopingY + i, Stone, 0);
            }
            for (int x = 47; x < 90; x++) r.Put(x, BedY, Stone, 0);

            // After the hearth front courses, the left column is lit and the right shaded, with a
            // mortar line along HearthR.
            Courses(r, ref rng, HearthL, HearthR, 98, HearthFoot, 1, 103);
            for (int y = 98; y < HearthFoot; y++)
            {
                if (r.MatAt(30, y) == Stone) r.Put(30, y, Stone, 4);
                r.Put(105, y, Stone, 0);
                r.Put(HearthR, y, Mortar, 0);
            }

            // The ash pit arch centres on FireX and row 160. Below row 160 only the horizontal
            // distance counts, so the opening runs straight down to the hearth foot.
            for (int y = 143; y < HearthFoot; y++)
                for (int x = 51; x <= 85; x++)
                {
                    float dy = Mathf.Max(0, 160 - y);
                    float dist = Mathf.Sqrt((x - FireX) * (x - FireX) + dy * dy);
                    if (dist <= 14f)
                    {
                        // Within radius 14 is ash. Near the bottom a widening pile gets the
                        // brightest ash tone.
                        int tone = y > 167 && Mathf.Abs(x - FireX) < 10 - (HearthFoot - y) ? 4 : dist <= 12f ? 1 : 0;
                        r.Put(x, y, Ash, tone);
                    }
                    else if (dist <= 17f)
                    {
                        // The ring between 14 and 17 is arch stone. A mortar seam appears every
                        // 1/5.2 of a radian round the arch.
                        bool seam = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(160 - y, x - FireX) * 5.2f, 1f) - 0.5f) < 0.07f;
                        r.Put(x, y, seam ? Mortar : Stone, seam ? 0 : dist <= 15f ? 1 : 3);
                    }
                }
            // Six random specks of ash tone 6 scattered low in the pit.
            for (int i = 0; i < 6; i++)
                r.Put(60 + rng.Next(16), 170 - rng.Next(2), Ash, 6);
        }

        private static void FloorOf(LitRoom r, ref Rng rng)
        {
            // The floor's top four rows are darker tones before the main floor tone.
            for (int y = FloorY; y < Scene; y++)
                for (int x = 0; x < W; x++)
                    r.Put(x, y, Floor, y < 152 ? 0 : y < 154 ? 1 : 2);
            // Nine short highlight streaks of 6 to 15 pixels each, somewhere in rows 158 to 178.
            for (int i = 0; i < 9; i++)
            {
                int sx = rng.Next(W);
                int sy = 158 + rng.Next(20);
                int len = 6 + rng.Next(10);
                for (int j = 0; j < len; j++)
                {
                    r.Put(sx + j, sy, Floor, 4);
                    r.Put(sx + j, sy + 1, Floor, 3);
                    if (j > 0 && j < len - 1) r.Put(sx + j, sy + 2, Floor, 1);
                }
            }
            // Sixty specks scattered over the middle of the floor.
            for (int i = 0; i < 60; i++)
            {
                int x = 90 + rng.Next(170);
                int y = 155 + rng.Next(24);
                r.Put(x, y, Floor, rng.Next(4) == 0 ? 4 : 0);
            }
            // A chinking line at row 149 marks where the wall meets the floor.
            for (int x = 0; x < W; x++) r.Put(x, 149, Chink, 0);
        }

        private static void Trestle(LitRoom r)
        {
            // Two three-pixel legs with a cross rail at rows 138–140 and a dark foot under each.
            for (int y = 101; y < 170; y++)
            {
                r.Put(5, y, Timber, 3);
                r.Put(6, y, Timber, 2);
                r.Put(7, y, Timber, 0);
                r.Put(23, y, Timber, 3);
                r.Put(24, y, Timber, 2);
                r.Put(25, y, Timber, 0);
            }
            for (int x = 3; x < 28; x++)
            {
                r.Put(x, 138, Timber, 3);
                r.Put(x, 139, Timber, 2);
                r.Put(x, 140, Timber, 0);
            }
            for (int x = 4; x < 9; x++) r.Put(x, 170, Timber, 0);
            for (int x = 22; x < 27; x++) r.Put(x, 170, Timber, 0);
        }

        // The anvil on its stump: waist, feet, a steel face with hardy holes, and the horn toward the fire.
        private static void AnvilOf(LitRoom r, ref Rng rng)
        {
            // Left and Right give the anvil's body edges for each row: a straight top block, a
            // waist pinched in toward x 148 and 212 by row 138, then feet flaring to about 136 and
            // 224 at row 146.
            float Left(int y)
            {
                if (y < 127) return 118f;
                if (y < 138) return 118f + 30f * Ease.Smooth((y - 127) / 11f);
                return 148f - 12f * Mathf.Pow((y - 138) / 8f, 0.7f);
            }
            float Right(int y)
            {
                if (y < 118) return 246f;
                if (y < 134) return 246f - 24f * Mathf.Pow((y - 118) / 16f, 0.6f);
                if (y < 138) return 222f - 10f * (y - 134) / 4f;
                return 212f + 12f * Mathf.Pow((y - 138) / 8f, 0.7f);
            }

            // The stump goes in first so the anvil's feet overlap its top.
            Stump(r, 134, 226, 145, 176, ref rng);
            for (int y = 116; y < 146; y++)
            {
                int left = Mathf.RoundToInt(Left(y));
                int right = Mathf.RoundToInt(Right(y));
                int aboveLeft = Mathf.RoundToInt(Left(y - 1));
                int aboveRight = Mathf.RoundToInt(Right(y - 1));
                for (int x = left; x <= right; x++)
                {
                    // An elliptical cut-out between the feet, centred on x 178 and 6 rows high,
                    // leaves the two feet standing apart.
                    if (y >= 140 && x > 160 && x < 196)
                    {
                        float u = Mathf.Abs(x - 178f) / 18f;
                        if (y >= 146f - 6f * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u))) continue;
                    }
                    int tone = y <= 117 ? 2 : y < 128 ? 4 : y < 138 ? 3 : 4;
                    if (y > 117) tone += x < 156 ? 1 : x > 214 ? -1 : 0;
                    // Pixels near the left edge, or under an overhang on the left above the waist,
                    // are lit. The right edge and the undersides of right overhangs are dark, and
                    // a strip just inside the right edge is one step darker.
                    bool lit = x - left < 2 || x < aboveLeft && y > 127;
                    bool dark = right - x < 2 || x > aboveRight && y < 138;
                    if (lit) tone = y >= 138 ? 7 : 6;
                    else if (dark) tone = y >= 138 ? 2 : 1;
                    else if (right - x < 5) tone = Mathf.Max(1, tone - 1);
                    // Where the feet flare out past the row above, the left flare is lit brightly
                    // and the right flare less so.
                    if (y >= 138 && (x < aboveLeft || x > aboveRight)) tone = x < 178 ? 7 : 4;
                    r.Put(x, y, Iron, tone);
                }
            }

            // The steel face covers rows Face to Face + 3. Hashed worn patches in the middle get a
            // brighter top row.
            for (int x = 104; x <= 246; x++)
            {
                bool worn = x > 128 && x < 214 && PixelPaint.Hash(x >> 2, 1, 61) > 0.35f;
                r.Put(x, Face, Steel, worn ? 6 : 5);
                r.Put(x, Face + 1, Steel, x < 107 ? 5 : 4);
                r.Put(x, Face + 2, Steel, 3);
                r.Put(x, Face + 3, Steel, x <= 243 ? 1 : 0);
            }
            // Highlights at the horn end of the face and a dark heel edge down the right side.
            r.Put(105, Face, Steel, 8);
            r.Put(106, Face, Steel, 7);
            for (int y = Face; y <= 120; y++) r.Put(247, y, Iron, 0);
            // Two dark holes in the face near the heel.
            r.Put(230, Face, Steel, 0);
            r.Put(231, Face, Steel, 0);
            r.Put(230, Face + 1, Steel, 2);
            r.Put(231, Face + 1, Steel, 2);
            r.Put(239, Face, Steel, 1);

            // The horn runs from x 84 to 119. Its top drops toward the tip by one row per 10
            // pixels, and its underside swells with distance from the tip. At x 94 the top is Face
            // + 1 and the bottom is Face + 5.
            for (int x = 84; x < 120; x++)
            {
                float f = (x - 84) / 36f;
                int top = Face + Mathf.RoundToInt(Mathf.Max(0f, 104 - x) / 10f);
                int bottom = top + 2 + Mathf.RoundToInt(Mathf.Pow(f, 1.5f) * 13f);
                // Under the face, from x 104 on, the horn's top is moved down to row 116, so only
                // its iron underside shows there.
                if (x >= 104) top = 116;
                for (int y = top; y <= bottom; y++)
                {
                    int fromTop = y - top, fromBottom = bottom - y;
                    int tone = fromTop == 0 && x < 104 ? 5
                        : fromTop == 1 && x < 104 ? 3
                        : fromBottom == 1 ? 2
                        : fromBottom == 0 ? 1 : 4;
                    if (x < 88) tone = Mathf.Max(tone, 6);
                    // Its top two rows outside the face are steel, and the tip, below x 88, is
                    // brightened.
                    r.Put(x, y, fromTop <= 1 && x < 104 ? Steel : Iron, tone);
                }
                if (x < 87) r.Put(x, top, Steel, 6);
            }
        }

        // A round stump with end grain on top, cracks down the bark, and an iron band.
        private static void Stump(LitRoom r, int left, int right, int top, int bottom, ref Rng rng)
        {
            // mid and half describe the stump's ellipse. The top four rows form an end-grain
            // ellipse with alternating rings and a bark rim, and below that the bark is shaded by
            // horizontal position.
            float mid = (left + right) / 2f;
            float half = (right - left) / 2f;
            for (int y = top; y < bottom; y++)
            {
                // The last five rows flare outward by 0.7 pixels per row, so the stump spreads at
                // its foot.
                float flare = y > bottom - 5 ? (y - (bottom - 5)) * 0.7f : 0f;
                for (int x = Mathf.RoundToInt(left - flare); x <= Mathf.RoundToInt(right + flare); x++)
                {
                    float u = (x - mid) / (half + flare);
                    if (Mathf.Abs(u) > 1f) continue;
                    if (y < top + 4)
                    {
                        float v = (y - top - 1.5f) / 2f;
                        float d = u * u + v * v;
                        if (d > 1f) continue;
                        float ring = Mathf.Sqrt(u * u + v * v * 0.2f) * 8f;
                        if (d > 0.82f) r.Put(x, y, Bark, 7);
                        else r.Put(x, y, Oak, (int)ring % 2 == 0 ? 7 : 6);
                    }
                    else
                    {
                        int tone = u < -0.9f ? 4 : u < -0.5f ? 6 : u < 0.1f ? 5 : u < 0.55f ? 4 : u < 0.86f ? 3 : 2;
                        if (y >= bottom - 2) tone = Mathf.Max(0, tone - 3);
                        r.Put(x, y, Bark, tone);
                    }
                }
            }

            // 34 cracks each darken up to 20 rows of bark by three tones. Each can jog sideways,
            // and the left part of the stump also gets a lit edge to the crack's right.
            for (int i = 0; i < 34; i++)
            {
                int sx = left + 2 + rng.Next(right - left - 3);
                int sy = top + 4 + rng.Next(bottom - top - 10);
                int len = 7 + rng.Next(14);
                int x = sx;
                for (int j = 0; j < len && sy + j < bottom - 1; j++)
                {
                    if (j > 2 && rng.Next(8) == 0) x += rng.Next(2) == 0 ? -1 : 1;
                    if (r.MatAt(x, sy + j) != Bark) continue;
                    int tone = r.ToneAt(x, sy + j);
                    r.Put(x, sy + j, Bark, Mathf.Max(0, tone - 3));
                    if (r.MatAt(x + 1, sy + j) == Bark && (x - mid) / half < 0.5f)
                        r.Put(x + 1, sy + j, Bark, Mathf.Min(9, r.ToneAt(x + 1, sy + j) + 1));
                }
            }

            // An iron band seven rows below the top, with three rivets.
            int band = top + 7;
            for (int x = left; x <= right; x++)
            {
                float u = (x - mid) / half;
                int tone = u < -0.5f ? 5 : u < 0.2f ? 4 : u < 0.7f ? 2 : 1;
                r.Put(x, band, Iron, tone + 1);
                r.Put(x, band + 1, Iron, tone);
                r.Put(x, band + 2, Iron, Mathf.Max(0, tone - 2));
            }
            foreach (int x in new[] { left + 16, Mathf.RoundToInt(mid), right - 14 })
                r.Put(x, band + 1, Iron, 7);
            // A floor line under the stump, wider than it, for shade.
            for (int x = left - 4; x <= right + 4; x++)
            {
                r.Put(x, bottom, Floor, 0);
                if (x > left && x < right) r.Put(x, bottom + 1, Floor, 0);
            }
        }

        // A long block on two legs with a shallow dish cut into its top, for sinking plate.
        private static void DishStump(LitRoom r, ref Rng rng)
        {
            // The block's top sinks in a curve centred on x 172, 12 rows deep at the centre and 0
            // beyond about 74 pixels out; integer division steps the depth. Within 4 pixels of the
            // block's ends the top also bevels down.
            int TopAt(int x)
            {
                int dx = x - 172;
                int sink = Mathf.Max(0, 12 - dx * dx / 450);
                float edge = Mathf.Min(x - 94, 249 - x);
                return Face + sink + (edge < 4f ? Mathf.RoundToInt((4f - edge) * 1.3f) : 0);
            }

            // Two legs widen by one pixel every four rows, starting from a half-width of 6.
            foreach (int cx in new[] { 118, 216 })
                for (int y = 148; y < 174; y++)
                {
                    int half = 6 + (y - FloorY) / 4;
                    for (int x = cx - half; x <= cx + half; x++)
                        r.Put(x, y, Oak, y == 148 ? 4 : x <= cx - half + 1 ? 4 : x >= cx + half - 1 ? 1 : y > 171 ? 1 : 3);
                }

            for (int x = 99; x < 250; x++)
            {
                int top = TopAt(x);
                // Columns whose top has sunk below row 113 get a three-row oak lining. The far
                // side of the dish is lit more brightly than the near side.
                bool dished = top > 113 && x > 103 && x < 246;
                for (int y = top; y < FloorY; y++)
                {
                    float f = (y - Face) / 38f;
                    int tone = f < 0.12f ? 6 : f < 0.4f ? 5 : f < 0.68f ? 4 : f < 0.88f ? 3 : 2;
                    int mat = Bark;
                    if (dished && y - top < 3)
                    {
                        mat = Oak;
                        bool far = x > 172;
                        tone = y == top ? (far ? 7 : 6) : (far ? 6 : 4);
                    }
                    r.Put(x, y, mat, tone);
                }
            }

            // 26 cracks run along the block's side, each darkening one row and lightening the row
            // beneath it.
            for (int i = 0; i < 26; i++)
            {
                int sx = 101 + rng.Next(129);
                int len = 12 + rng.Next(28);
                int y = 118 + rng.Next(29);
                for (int j = 0; j < len && sx + j < 249; j++)
                {
                    int x = sx + j;
                    if (j > 3 && rng.Next(9) == 0) y += rng.Next(2) == 0 ? -1 : 1;
                    if (r.MatAt(x, y) == Bark && r.MatAt(x, y + 1) == Bark)
                    {
                        r.Put(x, y, Bark, Mathf.Max(0, r.ToneAt(x, y) - 3));
                        r.Put(x, y + 1, Bark, Mathf.Min(9, r.ToneAt(x, y + 1) + 1));
                    }
                }
            }

            // An end-grain ellipse at the block's left end, with rings inside and a bark rim.
            float ex = 97.5f, ey = 131f, ry = 20f, rx = 4f;
            for (int y = 111; y <= FloorY; y++)
                for (int x = 93; x <= 102; x++)
                {
                    float u = (x + 0.5f - ex) / rx;
                    float v = (y + 0.5f - ey) / ry;
                    float d = u * u + v * v;
                    if (d > 1f) continue;
                    float ring = Mathf.Sqrt(d) * 6f;
                    if (d > 0.78f) r.Put(x, y, Bark, x < ex ? 6 : 3);
                    else r.Put(x, y, Oak, (int)ring % 2 == 0 ? 6 : 5);
                }
            // The floor line under the block.
            for (int x = 94; x < 250; x++) r.Put(x, 174, Floor, 0);
        }

        private static void Tub(LitRoom r)
        {
            var tub = WaterTub;
            for (int y = tub.y; y < tub.yMax; y++)
                for (int x = tub.x; x < tub.xMax; x++)
                {
                    int dx = x - tub.x;
                    // Staves are 6 pixels wide, shaded lighter on the left half and darker toward
                    // the right edge.
                    bool joint = dx % 6 == 5;
                    int tone = dx < 2 ? 4 : tub.xMax - x < 3 ? 0 : joint ? 1 : dx < tub.width / 2 ? 3 : 2;
                    if (y == tub.y) tone = 4;
                    if (y > tub.yMax - 3) tone = Mathf.Max(0, tone - 2);
                    r.Put(x, y, Oak, tone);
                }
            // Iron hoops at 5 and 19 rows down, overhanging each side by one pixel.
            foreach (int y in new[] { tub.y + 5, tub.y + 19 })
                for (int x = tub.x - 1; x <= tub.xMax; x++)
                {
                    r.Put(x, y, Iron, x < tub.x + 3 ? 4 : 3);
                    r.Put(x, y + 1, Iron, 1);
                }
            // Two water rows inside the rim, brighter toward the left, over a dark band of wood.
            for (int x = tub.x + 2; x < tub.xMax - 2; x++)
            {
                r.Put(x, tub.y + 1, Wet, 2);
                r.Put(x, tub.y + 2, Wet, x < tub.x + 12 ? 4 : 1);
                r.Put(x, tub.y + 3, Oak, 1);
            }
        }

        private static void Pot(LitRoom r)
        {
            var pot = OilPot;
            float mid = pot.x + pot.width / 2f;
            for (int y = pot.y; y < pot.yMax; y++)
            {
                float f = (float)(y - pot.y) / pot.height;
                // The rim and neck are narrow. The body then bulges on a half sine, up to half the
                // pot's width, before closing at the base.
                float half = y < pot.y + 3 ? pot.width * 0.32f
                    : y < pot.y + 5 ? pot.width * 0.28f
                    : pot.width * (0.32f + 0.18f * Mathf.Sin(Mathf.Clamp01((f - 0.15f) / 0.85f) * Mathf.PI));
                int left = Mathf.RoundToInt(mid - half);
                int right = Mathf.RoundToInt(mid + half) - 1;
                for (int x = left; x <= right; x++)
                {
                    int tone = x - left < 2 ? 4 : right - x < 2 ? 0 : x < mid - 2f ? 3 : x < mid + 4f ? 2 : 1;
                    if (y == pot.y || y == pot.y + 3) tone = Mathf.Min(4, tone + 1);
                    r.Put(x, y, Clay, tone);
                }
                // The oil surface sits just inside the rim, with one bright glint.
                if (y == pot.y + 1)
                    for (int x = left + 2; x <= right - 2; x++)
                        r.Put(x, y, OilM, x == left + 3 ? 6 : 1);
            }
        }

        // --- The coal bed.

        private static Coal[] Coals()
        {
            // Six rows of coals, each a little lower and wider than the last (about 2.6 pixels
            // more per side per row). Neighbouring coals overlap by one pixel or just touch.
            if (_coals != null) return _coals;
            var list = new List<Coal>();
            var rng = new Rng(49313ul);
            for (int row = 0; row < 6; row++)
            {
                int y = 84 + row * 2 + rng.Next(2);
                int half = Mathf.RoundToInt(10f + row * 2.6f);
                int x = FireX - half + rng.Next(2);
                while (x < FireX + half - 2)
                {
                    int w = 4 + rng.Next(3);
                    int h = 3 + rng.Next(2);
                    // Depth is 70% from the row number and 30% from closeness to x 68, so low
                    // coals in the middle burn brightest.
                    float depth = row / 5f * 0.7f + (1f - Mathf.Abs(x + w / 2f - 68f) / (half + 2f)) * 0.3f;
                    list.Add(new Coal
                    {
                        X = x,
                        Y = y + rng.Next(2) + (Mathf.Abs(x - FireX) > half - 5 ? 1 : 0),
                        W = w,
                        H = h,
                        Depth = depth,
                        Phase = rng.Next(1000),
                        Speed = 0.35f + (float)rng.NextDouble() * 0.5f,
                    });
                    x += w - 1 + rng.Next(2);
                }
            }
            _coals = list.ToArray();
            return _coals;
        }

        private static int BedTop(int x)
        {
            // The bed's top is a half ellipse 24 pixels wide on each side and 13 rows high above
            // BedY. At x 80 it rises 11 rows, to row 86.
            float u = (x - FireX) / 24f;
            if (Mathf.Abs(u) >= 1f) return -1;
            return BedY - Mathf.RoundToInt(13f * Mathf.Sqrt(1f - u * u));
        }

        private static void DrawCoal(PixelPaint p, Coal c, int lvl)
        {
            var body = CoalHeat[lvl];
            var lit = lvl <= 2 ? Sheen : BoardArt.At(CoalHeat, lvl + 1);
            var shade = BoardArt.At(CoalHeat, lvl - 2);
            var hot = BoardArt.At(CoalHeat, lvl + 3);
            // Each coal is a rectangle with its corners cut, lit on the top and left and shaded on
            // the bottom and right.
            for (int y = 0; y < c.H; y++)
                for (int x = 0; x < c.W; x++)
                {
                    if ((x == 0 || x == c.W - 1) && (y == 0 || y == c.H - 1)) continue;
                    var tone = body;
                    if (y == 0 || x == 0) tone = lit;
                    else if (y == c.H - 1 || x == c.W - 1) tone = shade;
                    p.Set(c.X + x, c.Y + y, tone);
                }
            // Coals at level 3 or more that are at least 5 wide get two hot pixels inside.
            if (lvl >= 3 && c.W >= 5)
            {
                p.Set(c.X + 2, c.Y + 1, hot);
                p.Set(c.X + 3, c.Y + 1 + (c.H > 3 ? 1 : 0), hot);
            }
        }

        // The piece lying in the fire, held by tongs reaching out of the hearth.
        private static void Piece(PixelPaint p, double heat, bool dish)
        {
            // The part in the fire keeps the full heat colour up to x 82, then cools toward the
            // outer end. The outer section steps down a row past x 90.
            var hot = Glow(heat);
            var cool = Glow(heat * 0.8);
            int thick = dish ? 2 : 3;
            int end = 105;
            for (int x = 59; x < end; x++)
            {
                float f = Mathf.Clamp01((x - 82) / 24f);
                var body = Color32.Lerp(hot, cool, f);
                var lit = Color32.Lerp(body, C(0xFFF6D8), 0.32f);
                var shade = Color32.Lerp(body, C(0x1A0A08), 0.4f);
                int y = PieceY + (x > 90 ? 1 : 0);
                p.Set(x, y - 1, Color32.Lerp(shade, C(0x0E0808), 0.5f));
                p.Set(x, y, lit);
                for (int i = 1; i < thick; i++)
                    p.Set(x, y + i, i == thick - 1 ? shade : body);
            }
            p.VLine(end, PieceY, thick + 1, Color32.Lerp(cool, C(0x0E0808), 0.6f));

            var light = C(0x6A6670);
            var mid = C(0x45424C);
            var dark = C(0x1E1C24);
            // The tongs clamp the piece near its end, with jaws above and below, and two reins run
            // down-right out of the hearth.
            int hx = end - 4, hy = PieceY;
            p.Fill(hx - 1, hy - 2, 5, 2, mid);
            p.HLine(hx - 1, hy - 2, 5, light);
            p.Fill(hx - 1, hy + thick, 5, 2, dark);
            BoardArt.Line(p, hx + 3, hy - 1, hx + 30, hy + 9, light, false);
            BoardArt.Line(p, hx + 3, hy, hx + 30, hy + 10, mid, false);
            BoardArt.Line(p, hx + 3, hy + thick, hx + 29, hy + 12, mid, false);
            BoardArt.Line(p, hx + 3, hy + thick + 1, hx + 29, hy + 13, dark, false);
            p.Set(hx + 3, hy + 1, C(0x8A8590));
        }

        private static void FlameSheet(PixelPaint p, float t, float glow, float blast, bool back)
        {
            int frame = Mathf.FloorToInt(t * 10f);
            // Flames grow with glow and blast. The height at each column is an arch shape times a
            // travelling wave, and three moving tongues can rise up to 1.55 times the reach.
            float reach = 3f + 6.5f * glow + 6f * blast;
            for (int x = 47; x <= 89; x++)
            {
                int top = BedTop(x);
                if (top < 0) continue;
                float u = (x - FireX) / 21f;
                float arch = 1f - u * u;
                float wave = 0.55f + 0.3f * Mathf.Sin(x * 0.53f + frame * 1.13f)
                             + 0.15f * Mathf.Sin(x * 0.21f - frame * 0.71f + 2f);
                float h = arch * reach * wave;
                for (int k = 0; k < 3; k++)
                {
                    float tongue = 68f + Mathf.Sin(frame * 0.37f + k * 2.1f) * 12f;
                    float d = Mathf.Abs(x - tongue);
                    if (d < 3f)
                        h = Mathf.Max(h, (reach * 1.55f + PixelPaint.Hash(frame, k, 3) * 3f) * (1f - d / 3f) * arch);
                }
                int height = Mathf.RoundToInt(h);
                if (height < 1) continue;
                // The back sheet starts three rows lower and from its base, so it fills behind the
                // coals. The front sheet skips its lowest two rows so it does not cover the coal
                // tops.
                int baseY = back ? top + 4 : top + 1;
                for (int n = back ? 0 : 2; n < height + 3; n++)
                {
                    float f = (float)n / (height + 3);
                    // The colour index steps down from base to tip; index 5 appears at the base
                    // only when glow is above 0.6, and FlameC[0] marks the very tip.
                    int idx = f < 0.18f && glow > 0.6f ? 5 : f < 0.36f ? 4 : f < 0.58f ? 3 : f < 0.8f ? 2 : 1;
                    p.Set(x, baseY - n, FlameC[idx]);
                }
                p.Set(x, baseY - height - 3, FlameC[0]);
                if (!back && PixelPaint.Hash(frame, x, 9) > 0.93f)
                    p.Set(x, baseY - height - 5, FlameC[2]);
            }
        }

        private static void Sparks(PixelPaint p, float t, float glow, float blast)
        {
            // Three sparks at rest, plus up to twelve more with glow and blast.
            int count = 3 + Mathf.RoundToInt(glow * 6f + blast * 6f);
            for (int i = 0; i < count; i++)
            {
                float period = 0.9f + PixelPaint.Hash(i, 1, 77) * 0.8f;
                // Each spark loops on its own period of 0.9 to 1.7. It rises from row 82 by 26 +
                // 22 × glow over its life and is skipped once above row 56.
                float life = Mathf.Repeat(t + PixelPaint.Hash(i, 2, 77) * period, period) / period;
                float x = 52f + PixelPaint.Hash(i, 3, 77) * 32f + Mathf.Sin(life * 9f + i) * 2f;
                float y = 82f - life * (26f + 22f * glow);
                if (y < 56f) continue;
                var colour = life < 0.4f ? FlameC[5] : life < 0.75f ? FlameC[4] : FlameC[2];
                p.Set(Mathf.RoundToInt(x), Mathf.RoundToInt(y), colour);
                if (life < 0.5f)
                    p.Blend(Mathf.RoundToInt(x), Mathf.RoundToInt(y) + 1, BoardArt.A(FlameC[3], 140));
            }
        }

        // Heat haze: rows over the fire shift sideways by a pixel or so.
        private static void Shimmer(PixelPaint p, float t, float glow)
        {
            // No haze below glow 0.3. Otherwise rows 60 to 83 across x 46 to 89 shift by up to a
            // pixel. The strip is copied into _row first so the shift reads the old pixels, and
            // clamping repeats the edge pixels. The row index assumes the buffer is W pixels wide.
            if (glow < 0.3f) return;
            int frame = Mathf.FloorToInt(t * 12f);
            for (int y = 60; y < 84; y++)
            {
                int shift = Mathf.RoundToInt(Mathf.Sin(y * 0.9f + frame * 1.3f) * (glow > 0.7f ? 1.4f : 0.9f));
                if (shift == 0) continue;
                System.Array.Copy(p.Px, y * W + 46, _row, 0, 44);
                for (int i = 0; i < 44; i++)
                {
                    int src = Mathf.Clamp(i - shift, 0, 43);
                    p.Px[y * W + 46 + i] = _row[src];
                }
            }
        }

        // --- The bellows.

        public static void Bellows(PixelPaint p, float squeeze)
        {
            // The hearth's bellows, with the head block at (37, 94) and the mouth brightening once
            // squeeze passes 0.4.
            Bellows(p, squeeze, 37, 94, 32, 100, false, 6, FlameC[squeeze > 0.4f ? 5 : 3]);
        }

        public static void Bellows(PixelPaint p, float squeeze, int hx, int hy, int len, int bottom,
            bool mirror, int nozzle, Color32 mouth)
        {
            // The top board opens at 0.5 radians and closes to 0.2 as squeeze goes from 0 to 1. S
            // mirrors every pixel about hx, and BoardY gives the top board's row at any x.
            float angle = Mathf.Lerp(0.5f, 0.2f, squeeze);
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            void S(int x, int y, Color32 c) => p.Set(mirror ? 2 * hx - x : x, y, c);
            float BoardY(float x) => hy + 2 - (hx - x) * sin / cos;

            // The tail is the left end of the top board. Unsqueezed, 37 - 32 × cos 0.5 ≈ 8.9,
            // which floors to 8.
            int tail = Mathf.FloorToInt(hx - len * cos);

            // The leather folds between the boards.
            for (int x = tail - 4; x < hx; x++)
            {
                // The leather fills from under the top board down to the bottom board in three
                // folds. Each fold bulges up to 3.5 pixels out past the tail, widest at its
                // middle.
                float top = BoardY(Mathf.Max(x, tail)) + 2f;
                int from = Mathf.CeilToInt(top) + 1;
                float span = Mathf.Max(1f, bottom - 1 - top);
                for (int y = from; y < bottom - 1; y++)
                {
                    float fold = (y - top) / span * 3f;
                    float k = fold - Mathf.Floor(fold);
                    float bulge = 3.5f * (1f - Mathf.Abs(2f * k - 1f));
                    if (x < tail && tail - x > bulge) continue;
                    int tone = k < 0.1f || k > 0.92f ? 0 : k < 0.42f ? 4 : k < 0.58f ? 6 : k < 0.78f ? 3 : 2;
                    // Leather within 6 pixels of the head block is darkened.
                    if (hx - x < 6) tone = Mathf.Max(1, tone - 2);
                    if (x < tail) tone = (k < 0.5f) != mirror ? Mathf.Max(2, tone - 1) : 1;
                    S(x, y, Leather[tone]);
                }
            }

            // The bottom board.
            for (int x = tail - 2; x <= hx + 2; x++)
            {
                S(x, bottom - 1, BoardLine);
                S(x, bottom, Wood[5]);
                S(x, bottom + 1, Wood[3]);
                S(x, bottom + 2, BoardLine);
            }
            S(tail - 3, bottom, BoardLine);
            S(tail - 3, bottom + 1, BoardLine);

            // The top board, tilted by the squeeze.
            for (int i = -2; i <= len + 2; i++)
            {
                // The top board is laid along the tilt angle, with a metal stud every six steps.
                int x = Mathf.RoundToInt(hx - i * cos);
                int y = Mathf.RoundToInt(hy - i * sin);
                S(x, y - 2, BoardLine);
                S(x, y - 1, Wood[6]);
                S(x, y, Wood[4]);
                S(x, y + 1, Wood[3]);
                S(x, y + 2, Wood[2]);
                S(x, y + 3, BoardLine);
                if (i % 6 == 3 && i > 4 && i < len - 2) S(x, y + 2, Metal[5]);
            }
            int endX = Mathf.RoundToInt(hx - (len + 3) * cos);
            int endY = Mathf.RoundToInt(hy - (len + 3) * sin);
            for (int u = -2; u <= 3; u++) S(endX, endY + u, BoardLine);
            for (int x = tail + 2; x < hx - 3; x += 6) S(x, bottom - 2, Metal[5]);

            // The handle, wrapped in leather toward its end.
            var grip = new Vector2(hx - (len - 3f) * cos, hy - (len - 3f) * sin);
            float lean = angle + 1.25f;
            var dir = new Vector2(-Mathf.Cos(lean), -Mathf.Sin(lean));
            for (int w = 0; w <= 27; w++)
            {
                var at = grip + dir * w;
                int x = Mathf.RoundToInt(at.x);
                int y = Mathf.RoundToInt(at.y);
                bool wrapped = w > 18;
                var lit = wrapped ? Leather[5] : Wood[5];
                var dark = wrapped ? Leather[1] : Wood[1];
                S(x - 1, y, mirror ? dark : lit);
                S(x, y, wrapped ? (w % 2 == 0 ? Leather[2] : Leather[3]) : Wood[3]);
                S(x + 1, y, mirror ? lit : dark);
            }
            for (int i = -2; i < 2; i++)
            {
                S(Mathf.RoundToInt(grip.x) + i, Mathf.RoundToInt(grip.y) - 2, Metal[4]);
                S(Mathf.RoundToInt(grip.x) + i, Mathf.RoundToInt(grip.y) - 1, Metal[2]);
                S(Mathf.RoundToInt(grip.x) + i, Mathf.RoundToInt(grip.y), Metal[1]);
            }

            // The head block and the nozzle into the fire.
            for (int y = hy - 5; y < hy + 7; y++)
                for (int x = hx - 1; x < hx + 5; x++)
                    S(x, y, y == hy - 5 ? Wood[5] : x == hx - 1 ? Wood[4] : x == hx + 4 ? Wood[0] : Wood[2]);
            // Two studs on the head block, then the nozzle, with its glowing mouth pixel at hx + 5
            // + nozzle.
            S(hx + 1, hy - 2, Metal[5]);
            S(hx + 1, hy + 3, Metal[5]);
            for (int x = hx + 5; x < hx + 5 + nozzle; x++)
            {
                S(x, hy, Metal[4]);
                S(x, hy + 1, Metal[3]);
                S(x, hy + 2, Metal[1]);
                S(x, hy + 3, Metal[0]);
            }
            S(hx + 5 + nozzle, hy + 1, mouth);
            S(hx + 5 + nozzle, hy + 2, FlameC[2]);
        }

        // --- Palettes.

        private static readonly Color32[] SparkC = BoardArt.Ramp(new[]
            { 0xFFFBE6, 0xFFE48A, 0xFBB03E, 0xE8701E, 0xB83A14, 0x6E1E10 });

        /// <summary>
        /// Palette for ChargeMeter's frame, slot, fill and lamp.
        /// </summary>
        private static readonly Color32 MeterLine = C(0x1F1A18);
        private static readonly Color32 MeterSlot = C(0x3E3A42);
        private static readonly Color32 MeterSlotLit = C(0x4C4852);
        private static readonly Color32 MeterBrass = C(0xB08A48);
        private static readonly Color32 MeterHot = C(0xE89A3A);
        private static readonly Color32 MeterEmber = C(0xFFD47A);
        private static readonly Color32 MeterWhite = C(0xFFF4DC);
        private static readonly Color32 MeterRed = C(0xD8503C);
        private static readonly Color32 MeterRedDark = C(0x8A2A1C);

        // One ramp per material, indexed by the material numbers above.
        private static readonly Color32[][] Ramps =
        {
            null,
            BoardArt.Ramp(new[] { 0x0A0708, 0x100B0B, 0x17100E, 0x1F1611, 0x291D15, 0x35251A, 0x432F1F, 0x553B25, 0x6A4A2C, 0x805A34, 0x966A3C, 0xAB7A44 }),
            BoardArt.Ramp(new[] { 0x070505, 0x0A0807, 0x0E0B0A, 0x13100E, 0x191411, 0x201A16, 0x29211B, 0x332820, 0x3E3026, 0x4A392C }),
            BoardArt.Ramp(new[] { 0x0E0B0B, 0x151110, 0x1D1816, 0x26201C, 0x312923, 0x3D332B, 0x4A3D33, 0x5A4A3D, 0x6C5948, 0x806A55, 0x967C63, 0xAC8E70 }),
            BoardArt.Ramp(new[] { 0x060505, 0x0A0808, 0x0F0C0B, 0x15110F, 0x1C1714, 0x241D19, 0x2D241F, 0x382C25, 0x44352C }),
            BoardArt.Ramp(new[] { 0x0D0B0A, 0x15110F, 0x1E1915, 0x28211B, 0x332A22, 0x3F342A, 0x4C3E32, 0x5C4A3B, 0x6E5845, 0x816650, 0x96765C, 0xA88666, 0xBC9672 }),
            BoardArt.Ramp(new[] { 0x080707, 0x0D0B0B, 0x131010, 0x1A1615, 0x221D1B, 0x2B2522, 0x352D29, 0x403631, 0x4C3F39 }),
            BoardArt.Ramp(new[] { 0x0B0807, 0x120D0B, 0x1A130F, 0x241A13, 0x2F2218, 0x3C2B1D, 0x4B3622, 0x5D4329, 0x72522F, 0x886238, 0x9E7242 }),
            BoardArt.Ramp(new[] { 0x080706, 0x0D0B09, 0x13100D, 0x1A1511, 0x211B16, 0x2A221B, 0x342A21, 0x3F3228, 0x4B3C2F, 0x594636, 0x66503D }),
            BoardArt.Ramp(new[] { 0x08080B, 0x0E0D12, 0x141319, 0x1B1A21, 0x23212A, 0x2C2A33, 0x37343D, 0x433F46, 0x524B50, 0x625859, 0x74665F, 0x887565 }),
            BoardArt.Ramp(new[] { 0x1A1920, 0x26252E, 0x34323C, 0x45424C, 0x58545C, 0x6E686C, 0x867E7E, 0x9E9490, 0xB8ACA4, 0xD2C4B8, 0xE8DAC8, 0xF6ECDC }),
            BoardArt.Ramp(new[] { 0x0C0807, 0x140E0B, 0x1C140F, 0x261B14, 0x31231A, 0x3D2C20, 0x4B3626, 0x5B412D, 0x6D4D34, 0x805A3C, 0x946844 }),
            BoardArt.Ramp(new[] { 0x0C0907, 0x140F0B, 0x1D1510, 0x271C15, 0x31241B, 0x3C2D21, 0x483628, 0x553F2F, 0x624936, 0x6E523D }),
            BoardArt.Ramp(new[] { 0x07090C, 0x0B0E13, 0x10141B, 0x161C25, 0x1D2530, 0x25303D, 0x2F3C4B, 0x3A4A5B, 0x46586A, 0x6A6A68 }),
            BoardArt.Ramp(new[] { 0x0C0807, 0x140D0A, 0x1D130E, 0x281A12, 0x342217, 0x422B1C, 0x523522, 0x644029, 0x774B31, 0x8A5638 }),
            BoardArt.Ramp(new[] { 0x050404, 0x080606, 0x0B0909, 0x0F0C0B, 0x13100E, 0x181411, 0x1D1814 }),
            BoardArt.Ramp(new[] { 0x060506, 0x0A090A, 0x0F0D0E, 0x151213, 0x1C1819, 0x241F1F, 0x2E2826, 0x3A322E }),
            BoardArt.Ramp(new[] { 0x0E1018 }),
            BoardArt.Ramp(new[] { 0x101219, 0x13161F, 0x171A24 }),
            BoardArt.Ramp(new[] { 0x0A0D0E, 0x0E1213, 0x121819 }),
        };
        /// <summary>
        /// Daylight ramps for the hills and trees seen through the window, set in Build.
        /// </summary>
        private static readonly Color32[] FarDay = BoardArt.Ramp(new[] { 0x6C7A88, 0x768492, 0x828E9A });
        private static readonly Color32[] PineDay = BoardArt.Ramp(new[] { 0x1E2A26, 0x283A30, 0x364A38 });

        /// <summary>
        /// Coal and bed colours indexed by heat level. Fire clamps coal levels to 0–9 before
        /// indexing.
        /// </summary>
        private static readonly Color32[] CoalHeat = BoardArt.Ramp(new[]
            { 0x0E0C0F, 0x17141A, 0x231C22, 0x3A1813, 0x5C1D12, 0x8A2912, 0xB83F17, 0xE0681E, 0xF8A034, 0xFFD468, 0xFFF2B4 });
        /// <summary>
        /// Highlight used on coals at level 2 or below, in place of a brighter heat colour.
        /// </summary>
        private static readonly Color32 Sheen = C(0x3C3A4A);
        /// <summary>
        /// Flame colours from the outer tip, index 0, to the hottest base, index 5.
        /// </summary>
        private static readonly Color32[] FlameC = BoardArt.Ramp(new[]
            { 0x8A2410, 0xC8461A, 0xF07E24, 0xFBB63E, 0xFFE58C, 0xFFF8D8 });
        /// <summary>
        /// Scratch row for Shimmer, wide enough for its 44-pixel strip and shared by every call.
        /// </summary>
        private static readonly Color32[] _row = new Color32[64];

        /// <summary>
        /// Leather, Wood and Metal are the bellows' ramps, indexed directly by Bellows.
        /// </summary>
        private static readonly Color32[] Leather = BoardArt.Ramp(new[]
            { 0x160E0C, 0x241814, 0x34241C, 0x463026, 0x5A4034, 0x6E4E3C, 0x86624C });
        private static readonly Color32 BoardLine = C(0x1A110B);
        private static readonly Color32[] Wood = BoardArt.Ramp(new[]
            { 0x1C130C, 0x2E2014, 0x48321E, 0x624428, 0x7C5834, 0x966C40, 0xB0824E });
        private static readonly Color32[] Metal = BoardArt.Ramp(new[]
            { 0x16151A, 0x26242C, 0x3A3842, 0x55525C, 0x7A7680, 0xA29EA6 });

        /// <summary>
        /// One coal of the bed: X and Y are its top-left pixel and W and H its size. Phase and
        /// Speed drive its flicker, and Depth weights its brightness.
        /// </summary>
        private struct Coal
        {
            public int X;
            public int Y;
            public int W;
            public int H;
            public int Phase;
            public float Depth;
            public float Speed;
        }
    }
}
