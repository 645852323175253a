/*
 * Builds a pixel-art bloomery scene once as a cached LitRoom and repaints its live parts every
 * frame from the furnace heat. Room() lays the landscape back to front: sky, far range, hills,
 * trees, ground, lean-to, heaps, then furnace, so later puts cover earlier ones. It then sets
 * per-material ramps, shade, and a hearth light. Paint composes that room at a firelight level
 * taken from heat and bellows, lays the shared sky and fog, then smoke, mouth fire, arch glow,
 * growing bloom, tuyere, bellows, rain and snow on top. Gauge and Bloom are separate entry points
 * that draw the heat gauge and a bloom on its slab.
 */
using System;
using RP.Boards;
using RP.Forging;
using UnityEngine;
using UI.Pixel;

namespace RP.Smelting
{
    // 200×140. A bloomery in a clearing below hills and trees, a lean-to on its
    // left, heaps of charcoal and ore at its foot. The static scene is one
    // LitRoom lit from the furnace; the fire, smoke, arch glow and tuyere are
    // painted over it each frame from the simulated temperature.
    public static class BloomeryArt
    {
        /// <summary>
        /// Scene is the height of the LitRoom, so the built scene covers rows 0 to 121 of the
        /// 200×140 surface.
        /// </summary>
        public const int W = 200, H = 140, Scene = 122;
        public const int Cx = 84;            // mouth centre x
        public const int Foot = 112;         // bottom of the stone plinth
        public const int Mouth = 26;         // top of the mouth
        public const int ArchY = 108;
        public const int TuyereY = 104;
        public const int GaugeX = 182, GaugeTop = 26;
        /// <summary>
        /// Passed with GaugeX and GaugeTop to BoardArt.Gauge, which places the heat gauge.
        /// </summary>
        public const int TileW = 9, TileH = 15;

        // Material indices into the LitRoom's ramps
        const int Sky = 1, Hill = 2, Tree = 3, Ground = 4, Clay = 5, Soot = 6;
        const int Stone = 7, Timber = 8, Ore = 9, Char = 10, Slag = 11, Far = 12, Leaf = 13;
        /// <summary>
        /// Row the sky layout treats as its horizon; the sky area it is given reaches ten rows
        /// below it.
        /// </summary>
        public const int Horizon = 50;

        /// <summary>
        /// Built by the first Room() call and reused afterwards, so the static scene is drawn only
        /// once.
        /// </summary>
        static LitRoom _room;
        static SkyLayout _sky;
        /// <summary>
        /// Built on first use and cached, so the room passed on that first call is the one it
        /// keeps; Paint always calls Room() first and hands in that same cached room.
        /// </summary>
        static SkyLayout SkyOf(LitRoom room) => _sky ?? (_sky = new SkyLayout
        {
            Area = new RectInt(0, 0, W, Horizon + 10), Horizon = Horizon,
            DawnX = 124, DuskX = 140,
            SunClimb = 0.6f, Moon = new Vector2Int(150, 34),
            Stars = 18, Clouds = 3, Seed = 1438, Room = room, SkyMat = Sky,
        });

        /// <summary>
        /// Later calls return the cached room at once; only the first call runs the whole build.
        /// </summary>
        static LitRoom Room()
        {
            if (_room != null) return _room;
            // Each material index below picks its row in Ramps; index 0 is null and unused.
            var r = new LitRoom(W, Scene, Ramps);
            r.Gain[Sky] = 0;
            r.Gain[Hill] = 0.25f;
            r.Gain[Tree] = r.Gain[Leaf] = 0.4f;
            r.Gain[Far] = 0;
            // firelight on the clay and the soot lining
            r.Gain[Clay] = 0.55f; r.Gain[Soot] = 0.5f;
            r.Falloff = 1.5f;
            // Clay, soot and timber are excluded from dithering, so each of them shows only the
            // flat steps of its ramp.
            foreach (int slot in new[] { Clay, Soot, Timber }) r.Dither[slot] = false;
            var rng = new Rng(0xB1003E27ul);
            // DayRamps is copied slot for slot, including the null entries for index 0 and the
            // sky.
            for (int i = 0; i < DayRamps.Length; i++)
                r.DayRamps[i] = DayRamps[i];

            // ---- horizon ----
            for (int y = 0; y < Scene; y++) for (int x = 0; x < W; x++) r.Put(x, y, Sky, 0);
            var grove = new Rng(0x0AC71438ul);
            // the far range: a bright crest, a lit band below it where the slope turns
            for (int x = 0; x < W; x++)
            {
                // Three summed sines about row 47 give an irregular crest. For example, at x = 0
                // the sum is 4·sin 2.2 + 2.5·sin 0.4 + 0 ≈ 3.23 + 0.97, which rounds to 4, so the
                // crest sits at row 51.
                int top = 47 + Mathf.RoundToInt(4 * Mathf.Sin(x * 0.031f + 2.2f) + 2.5f * Mathf.Sin(x * 0.083f + 0.4f) + Mathf.Sin(x * 0.29f));
                // The crest row takes tone 2. The next two rows take tone 1 only where the middle
                // sine term exceeds 0.2, making a lit band on part of the slope; the rest takes
                // tone 0.
                for (int y = top; y < Scene; y++)
                    r.Put(x, y, Far, y == top ? 2 : (y < top + 3 && Mathf.Sin(x * 0.083f + 0.4f) > 0.2f ? 1 : 0));
            }
            // the near hills, mottled
            for (int x = 0; x < W; x++)
            {
                // The near hills follow their own two-sine curve about row 58, so they rise in
                // front of the far range and cover it.
                int top = 58 + Mathf.RoundToInt(6 * Mathf.Sin(x * 0.021f + 0.6f) + 3 * Mathf.Sin(x * 0.07f));
                for (int y = top; y < Scene; y++)
                {
                    // Hash is sampled on blocks about seven columns by three rows, slanted by the
                    // depth below the top, which gives mottled patches rather than single-pixel
                    // noise.
                    float h = PixelPaint.Hash((x + (y - top) * 2) / 7, (y - top) / 3, 23);
                    r.Put(x, y, Hill, y == top ? 3 : (h > 0.78f ? 2 : (h < 0.12f ? 0 : 1)));
                }
            }
            // broadleaves on the hills
            foreach (int x in new[] { 16, 46, 120, 147, 166 })
            {
                // This is the near-hill curve shifted two rows lower, so each tree's foot lands
                // just inside the hill face.
                int hill = 60 + Mathf.RoundToInt(6 * Mathf.Sin(x * 0.021f + 0.6f) + 3 * Mathf.Sin(x * 0.07f));
                // The grove generator sets the trunk depth here and the tree size on the next
                // line, and Broadleaf keeps drawing from it.
                int baseY = hill + 6 + grove.Next(4);
                Broadleaf(r, x, baseY, 7 + grove.Next(3), ref grove);
            }
            // spruces scattered along the hills
            for (int i = 0; i < 34; i++)
            {
                int x = rng.Next(210) - 5;
                int hill = 60 + Mathf.RoundToInt(6 * Mathf.Sin(x * 0.021f + 0.6f) + 3 * Mathf.Sin(x * 0.07f));
                int baseY = hill + 4 + rng.Next(6);
                // Spruces range from 12 to 25 rows tall, assuming Next(n) returns values from 0 to
                // n−1.
                int tall = 12 + rng.Next(14);
                Spruce(r, x, baseY, tall);
            }

            // ---- the ground ----
            for (int y = TuyereY; y < Scene; y++) for (int x = 0; x < W; x++)
                r.Put(x, y, Ground, y < TuyereY + 2 ? 1 : 2);
            // Forty specks scattered over rows ArchY to ArchY+12; about a third of them become
            // slag. An independent draw picks tone 4 for about a third of them and tone 0
            // otherwise.
            for (int i = 0; i < 40; i++) r.Put(rng.Next(W), ArchY + rng.Next(13), rng.Next(3) == 0 ? Slag : Ground, rng.Next(3) == 0 ? 4 : 0);

            // The lean-to, heaps and furnace all draw from the same rng, so changing the draws in
            // one of them shifts the random layout of the ones after it.
            LeanTo(r, ref rng);
            Heaps(r, ref rng);           // charcoal and ore by the furnace
            // The furnace goes last so its clay, arch and stones cover the ground and heaps. The
            // next step looks for the slag it lays inside the arch.
            Furnace(r, ref rng);

            // the slag inside the arch is shut off from the sky's light
            r.OpenBy((x, y) => r.MatAt(x, y) == Slag && Mathf.Abs(x - Cx) < 9 && y > 99 ? 0 : 1);
            // firelight from the hearth; clay and soot never fall below a warm floor
            r.LightAt(84f, 104f, 1.1f, (x, y, d) =>
            {
                // The light handed in is scaled by 0.78 on clay and soot but held at 22 or more. A
                // value of 10 becomes 22 and a value of 50 becomes 39, while other materials keep
                // it unchanged.
                int m = r.MatAt(x, y);
                return m == Clay || m == Soot ? Mathf.Max(d * 0.78f, 22f) : d;
            });
            return _room = r;
        }

        // The lean-to on the left: a tiled roof sloping down from the eave,
        // an eaves plank, corner posts and a brace.
        static void LeanTo(LitRoom r, ref Rng rng)
        {
            // The eave drops one row every nine columns: row 4 at x = 0 and row 11 at x = 67.
            int Eave(int x) => 4 + x / 9;
            // pan-tile courses above the eave
            for (int x = 0; x < 68; x++)
            {
                int eaveY = Eave(x);
                for (int y = 0; y < eaveY; y++)
                {
                    // up counts rows above the eave, stripe is the three-row tile course, and tile
                    // is the row within that course.
                    int up = eaveY - 1 - y, stripe = up / 3, tile = up % 3;
                    // Within a course the top row is lit (4), the bottom row is dark (1) and the
                    // middle is 3.
                    int shade = tile switch { 2 => 4, 0 => 1, _ => 3 };
                    int shift = stripe % 2 == 0 ? 0 : 2;
                    // Alternate courses shift their seams by two columns. A run value of 0 cuts a
                    // dark seam, and a run value of 1 brightens the column beside the seam. For
                    // example, at x = 7 with up = 3 the stripe is 1 and tile is 0, so run = 9 % 5
                    // = 4 and the shade stays 1.
                    int run = (x + shift) % 5;
                    if (run == 0) shade = 0;
                    else if (run == 1 && tile != 0) shade = Mathf.Min(5, shade + 1);
                    r.Put(x, y, Timber, shade);
                }
                // verge line along the eave
                if (PixelPaint.Hash(x / 5, 0, 83) > 0.5f && x % 5 != 0) r.Put(x, eaveY, Timber, 1);
            }
            // eaves plank
            for (int x = 0; x < 68; x++)
            {
                int eaveY = Eave(x) + 1;
                // Four plank rows under the eave step from tone 5 down to 0, lighting the plank's
                // front edge and shadowing its underside.
                r.Put(x, eaveY, Timber, 5);
                r.Put(x, eaveY + 1, Timber, 3);
                r.Put(x, eaveY + 2, Timber, 2);
                r.Put(x, eaveY + 3, Timber, 0);
            }
            // the plank's end
            for (int i = 0; i < 4; i++) r.Put(68, Eave(68) + 1 + i, Timber, i == 0 ? 4 : 1);
            // the corner post
            for (int y = 0; y < 116; y++) { r.Put(3, y, Timber, 4); r.Put(4, y, Timber, 3); r.Put(5, y, Timber, 2); r.Put(6, y, Timber, 0); }
            // the brace
            for (int i = 0; i < 18; i++)
            {
                // The brace climbs one row per column, from (7,30) up to (24,13), three pixels
                // thick.
                int bx = 7 + i, by = 30 - i;
                r.Put(bx, by, Timber, 4); r.Put(bx, by + 1, Timber, 2); r.Put(bx, by + 2, Timber, 0);
            }
        }

        // A broadleaf: a trunk with two low branches under a crown of round
        // leaf lumps lit from the upper left, with a few gaps showing the sky.
        static void Broadleaf(LitRoom r, int x, int baseY, int size, ref Rng rng)
        {
            // crown is the row where the trunk ends: the trunk runs size + 5 rows up from baseY,
            // reaching baseY − size − 4.
            int crown = baseY - 4 - size;
            for (int y = 0; y < size + 5; y++)
            {
                int py = baseY - y;
                r.Put(x, py, Timber, 4);                                // lit trunk face
                r.Put(x + 1, py, Timber, 2);                            // shadow side
            }
            // Branches spread diagonally up and out from two rows below the crown, with the left
            // one lit and the right one shaded.
            for (int i = 1; i <= size / 2 + 1; i++)                     // branches
            {
                r.Put(x - i, crown + 2 - i, Timber, 3);
                r.Put(x + 1 + i, crown + 2 - i, Timber, 1);
            }
            {
                // The lump centres are spread along an arc from 0.08π to 0.92π. Because dx uses
                // −cos, lump 0 sits at the left end, and the arc rises above the crown.
                int lumps = 7 + size / 2;
                for (int j = 0; j < lumps; j++)
                {
                    float u = Mathf.PI * (0.08f + 0.84f * j / (lumps - 1f));
                    float dx = -Mathf.Cos(u) * size * 0.95f + rng.Next(3) - 1f;
                    float dy = -Mathf.Sin(u) * size * 0.7f + rng.Next(2);
                    float rr = size * 0.42f + rng.Next(2) * 0.6f;
                    // The middle lump is replaced by a larger one centred just above the crown,
                    // which fills the heart of the canopy.
                    if (j == lumps / 2) { dx = 0; dy = -size * 0.2f; rr = size * 0.6f; }
                    float cx = x + dx, cy = crown + dy;
                    for (int py = Mathf.FloorToInt(cy - rr - 1f); py <= Mathf.CeilToInt(cy + rr + 1f); py++)
                        for (int px = Mathf.FloorToInt(cx - rr - 1f); px <= Mathf.CeilToInt(cx + rr + 1f); px++)
                        {
                            // Pixel centres are measured from the lump centre. The boundary is the
                            // lump radius moved in or out by an ordered-dither term, so lump edges
                            // come out ragged rather than perfectly round.
                            float lx = px + 0.5f - cx, ly = py + 0.5f - cy;
                            float dist = Mathf.Sqrt(lx * lx + ly * ly);
                            float edge = rr + (BoardArt.Bayer(px * 3, py * 5) / 16f - 0.5f) * 1.4f;
                            if (dist > edge) continue;
                            // light grows toward the upper left, because −lx − ly is largest
                            // there. The tone steps to 3 above 0.6, 2 above −0.05 and 1 above
                            // −0.65, and 0 below that.
                            float light = (-lx - ly) / Mathf.Max(1f, rr);
                            int tone = light > 0.6f ? 3 : (light > -0.05f ? 2 : (light > -0.65f ? 1 : 0));
                            // a shadowed lump never darkens a brighter one already laid
                            if (r.MatAt(px, py) != Leaf || r.ToneAt(px, py) <= tone || light >= 0f)
                                r.Put(px, py, Leaf, tone);
                        }
                }
            }
            for (int i = 0; i < size; i++)                              // leaf gaps
            {
                // Gap candidates are drawn from a box about 2·size wide around the trunk and size
                // rows tall, centred near the crown.
                int gx = x - size + 1 + rng.Next(2 * size - 1), gy = crown - size / 2 + rng.Next(size);
                // A hole is cut only where the pixel, its right neighbour and the pixel above are
                // all leaf, so gaps never open at the canopy edge. Every other hole also gets a
                // timber twig beside it.
                if (r.MatAt(gx, gy) == Leaf && r.MatAt(gx + 1, gy) == Leaf && r.MatAt(gx, gy - 1) == Leaf)
                {
                    r.Put(gx, gy, Sky, 0);
                    if (i % 2 == 0) r.Put(gx + 1, gy, Timber, 2);
                }
            }
        }

        // A spruce: a cone in three tones, lit on the left.
        static void Spruce(LitRoom r, int x, int baseY, int tall)
        {
            // Rows are drawn from the foot up. The half-width tapers with height, while jit cycles
            // every five rows to make stepped tiers. For example, when tall = 20 the bottom row
            // has half 4 and row 4 has half 6.
            for (int i = 0; i < tall; i++)
            {
                float f = (float)i / tall;
                float jit = (i % 5) / 5f;
                int half = Mathf.RoundToInt((1f - f) * tall * 0.32f * (0.7f + jit * 0.5f));
                for (int dx = -half; dx <= half; dx++)
                    r.Put(x + dx, baseY - i, Tree, dx < -half / 2 ? 2 : (dx <= half / 2 ? 1 : 0));
            }
            // A single lit pixel forms the tip one row above the last cone row.
            r.Put(x, baseY - tall, Tree, 2);
        }

        // Heaps of charcoal and ore resting on the Foot line.
        static void Heaps(LitRoom r, ref Rng seed)
        {
            // Heap draws come from this local copy of the caller's generator.
            var rng = seed;
            void Heap(int cx, int halfW, int tall, int mat)
            {
                // Each heap is a half-ellipse standing on Foot. For Heap(24, 14, 9), the top is
                // row 103 at x = 24 and falls to Foot at x = 10 and x = 38.
                for (int i = 0; i <= halfW * 2; i++)
                {
                    int x = cx - halfW + i; float f = (float)(x - cx) / halfW;
                    int top = Foot - Mathf.RoundToInt(tall * Mathf.Sqrt(Mathf.Max(0, 1f - f * f)));
                    for (int y = top; y <= Foot; y++)
                    {
                        // side is the fraction of the column's height above the pixel, so it runs
                        // from 0 at Foot to 1 at the top.
                        float side = (float)(Foot - y) / Mathf.Max(1, Foot - top);
                        // The top row is lit (4), and the upper half of the left flank is 3. The
                        // right flank and the bottom two rows are dark (1), and the rest is 2.
                        int shade = y == top ? 4 : (f < -0.3f && side > 0.5f ? 3 : f > 0.45f || y >= Foot - 1 ? 1 : 2);
                        r.Put(x, y, mat, shade);
                    }
                }
                // The count of loose lumps is halfW·tall/4 in integer math: 31 on the charcoal
                // heap and 17 on the ore heap.
                for (int i = 0; i < halfW * tall / 4; i++)                              // the loose few
                {
                    float f = (float)(rng.NextDouble() * 1.8 - 0.9);
                    int x = cx + Mathf.RoundToInt(f * halfW);
                    int top = Foot - Mathf.RoundToInt(tall * Mathf.Sqrt(Mathf.Max(0, 1f - f * f)));
                    // Lumps are placed strictly below the surface at their column, so they sit
                    // inside the heap outline.
                    int y = top + 1 + rng.Next(Mathf.Max(1, Foot - top - 2));
                    int shade = f < 0.2f ? 4 : 3;
                    r.Put(x, y, mat, shade);                         // lumpy 2×2 gobbets
                    r.Put(x + 1, y, mat, shade - 1);
                    r.Put(x, y + 1, mat, shade - 2);
                    r.Put(x + 1, y + 1, mat, 0);
                }
            }
            // The ore heap is drawn second, so it covers the charcoal wherever their outlines
            // overlap.
            Heap(24, 14, 9, Char);
            Heap(47, 10, 7, Ore);
        }

        // The furnace: the clay stack with its sooty mouth, a crack down the
        // clay, the stone arch over the slag, the ring of stones at its foot
        // and the clay tuyere pipe.
        static void Furnace(LitRoom r, ref Rng rng)
        {
            // the stack: lit left edge, shadowed right edge
            for (int y = 26; y < Foot; y++)
            {
                // t runs from 0 at the rim row to nearly 1 at the foot, and the easing widens the
                // stack slightly faster near the top. The half-width is 13 at row 26 and 22 near
                // Foot.
                float t = (y - 26f) / (Foot - 26);
                int half = Mathf.RoundToInt(Mathf.Lerp(13f, 22f, t * t * 0.4f + t * 0.6f));
                // The three top rows get one extra column on each side to form a lip.
                if (y < 29) half++;                                      // the rim
                for (int x = Cx - half; x <= Cx + half; x++)
                {
                    int rel = x - (Cx - half), relR = (Cx + half) - x;
                    // Shade comes from the distance to each edge. The two leftmost columns are 5
                    // and the next four are 4; on the right, the two outer columns are 1 and the
                    // next five are 2. Everything else is 3.
                    int shade = rel < 2 ? 5 : (rel < 6 ? 4 : (relR < 2 ? 1 : (relR < 7 ? 2 : 3)));
                    // Darker bond courses fall every eight rows, and the offset shifts by three
                    // rows in alternate seven-column blocks. The two outer columns on each side
                    // are left out.
                    bool bonder = (y - 26 + (x / 7) % 2 * 3) % 8 == 7 && rel > 1 && relR > 1;
                    if (bonder) shade = Mathf.Max(0, shade - 1);
                    // soot around the mouth
                    bool inMouth = y < Mouth + 9 + Mathf.RoundToInt(3 * Mathf.Sin(x * 0.7f));
                    // Above a wavy line that rises and falls by up to three rows around Mouth+9,
                    // the clay becomes soot one tone brighter, capped at 6.
                    r.Put(x, y, inMouth ? Soot : Clay, inMouth ? Mathf.Min(shade + 1, 6) : shade);
                }
            }
            // lighter flecks in the clay
            for (int i = 0; i < 30; i++)
            {
                int y = 36 + rng.Next(72);
                // halfAt slightly underestimates the stack's half-width at that row, and the
                // three-column margin keeps flecks inside it.
                int halfAt = 10 + (y - 26) / 8;
                int x = Cx - halfAt + 3 + rng.Next(2 * halfAt - 6);
                // Only clay is brightened, so flecks never land on the sooty band or on pixels
                // that are already soot.
                if (r.MatAt(x, y) == Clay) r.Put(x, y, Clay, r.ToneAt(x, y) + 1);
            }
            // a crack wandering down the clay
            int crackX = 90, crackY = 40;
            // The crack steps down one row per pixel for 26 rows from (90,40), and its x position
            // drifts by −1, 0 or +1 each step.
            for (int i = 0; i < 26; i++) { r.Put(crackX, crackY, Clay, 0); crackX += rng.Next(3) - 1; crackY++; }

            // the arch: slag inside, a ring of stones around it
            for (int y = ArchY - 11; y < Foot; y++) for (int x = Cx - 11; x <= Cx + 11; x++)
            {
                // Below ArchY the vertical term is clamped to 0, so distance there is purely
                // horizontal. The result is a half-circle over straight sides.
                float dy = Mathf.Max(0, ArchY - y), d = Mathf.Sqrt((x - Cx) * (x - Cx) + dy * dy);
                // Within radius 8 lies slag; the ring from 8 to 10.5 is stone, with the inner part
                // at tone 3 and the outer part at tone 5.
                if (d <= 8f) r.Put(x, y, Slag, 0);
                else if (d <= 10.5f)
                {
                    // dark joints between the arch stones
                    bool deep = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(ArchY - y, x - Cx) * 3.2f, 1f) - 0.5f) < 0.09f;
                    // Joints fall where the angle times 3.2 has a fractional part within 0.09 of
                    // one half, which gives about ten joints over the top half-circle.
                    r.Put(x, y, Stone, deep ? 0 : (d <= 9f ? 3 : 5));
                }
            }
            // stones along the foot, clear of the arch
            for (int x = 58; x <= 110; x += 5)
                if (Mathf.Abs(x - Cx) >= 12)
                    for (int yy = 0; yy < 4; yy++) for (int xx = 0; xx < 5; xx++)
                        if (!((xx == 0 || xx == 4) && yy == 0))
                            r.Put(x + xx, 109 + yy, Stone, yy == 0 || xx == 0 ? 5 : (xx == 4 || yy == 3 ? 1 : 3));

            // the clay tuyere pipe
            for (int x = 102; x < 114; x++)
            {
                // The pipe's five rows, from 103 to 107, step from tone 5 down to 0, so it reads
                // as a round pipe lit from above.
                r.Put(x, 103, Clay, 5);
                r.Put(x, TuyereY, Clay, 4);
                r.Put(x, TuyereY + 1, Clay, 3);
                r.Put(x, TuyereY + 2, Clay, 2);
                r.Put(x, 107, Clay, 0);
            }
        }

        /// <summary>
        /// The order of entries must match the material constants, from Sky = 1 to Leaf = 13. Index
        /// 0 is null because no material uses it.
        /// </summary>
        static readonly Color32[][] Ramps = new[]
        {
            null,
            // sky
            Boards.BoardArt.Ramp(0x0E1018, 0x12151F, 0x171B27, 0x1C202E, 0x222536, 0x2A2A3A, 0x332F3C),
            // hill
            Boards.BoardArt.Ramp(0x0D0F14, 0x12141B, 0x171A22, 0x1D2029, 0x252630, 0x2E2C34, 0x38333A),
            // tree
            Boards.BoardArt.Ramp(0x0A0D0E, 0x0E1213, 0x121819, 0x171E1E, 0x1D2422, 0x252B27, 0x2E3229, 0x3A3A2E),
            // ground
            Boards.BoardArt.Ramp(0x080706, 0x0D0B09, 0x13100D, 0x1A1511, 0x211B16, 0x2A221B, 0x342A21, 0x3F3228, 0x4B3C2F, 0x594636, 0x66503D),
            // clay
            Boards.BoardArt.Ramp(0x140C09, 0x1E130D, 0x2A1A11, 0x382316, 0x472D1C, 0x573822, 0x69442A, 0x7C5132, 0x905E3A, 0xA46C44, 0xB87A4C, 0xC88A58),
            // soot
            Boards.BoardArt.Ramp(0x0A0807, 0x100C0A, 0x16110E, 0x1D1612, 0x251C16, 0x2E221A, 0x382A20, 0x443226),
            // stone
            Boards.BoardArt.Ramp(0x0D0B0A, 0x15110F, 0x1E1915, 0x28211B, 0x332A22, 0x3F342A, 0x4C3E32, 0x5C4A3B, 0x6E5845, 0x816650),
            // timber
            Boards.BoardArt.Ramp(0x0B0807, 0x120D0B, 0x1A130F, 0x241A13, 0x2F2218, 0x3C2B1D, 0x4B3622, 0x5D4329, 0x72522F, 0x886238),
            // ore
            Boards.BoardArt.Ramp(0x1A0D09, 0x26130C, 0x341A10, 0x442214, 0x562B18, 0x6A361D, 0x7E4224, 0x924E2C, 0xA65A34),
            // char
            Boards.BoardArt.Ramp(0x0A090A, 0x0F0D0F, 0x151215, 0x1C181B, 0x241F22, 0x2D272A, 0x383033, 0x443A3C),
            // slag
            Boards.BoardArt.Ramp(0x08080A, 0x0E0E12, 0x16161C, 0x202028, 0x2C2C36, 0x3A3A46, 0x4A4856),
            // far
            Boards.BoardArt.Ramp(0x101219, 0x13161F, 0x171A24, 0x1B1E29),
            // leaf
            Boards.BoardArt.Ramp(0x0E0B0A, 0x13100D, 0x191410, 0x201913, 0x2A2017, 0x36291C, 0x443322, 0x543E28),
        };

        // the daylight rows, per material
        static readonly Color32[][] DayRamps = new[]
        {
            null, null,
            Boards.BoardArt.Ramp(0x3E4236, 0x525640, 0x5E6048, 0x6E6C52),                                   // hill
            Boards.BoardArt.Ramp(0x1E2A26, 0x283A30, 0x364A38),                                              // tree
            Boards.BoardArt.Ramp(0x2C241C, 0x4A3C2C, 0x584834, 0x66543E, 0x76624A),                          // ground
            Boards.BoardArt.Ramp(0x4A2C1E, 0x5E3A26, 0x72482E, 0x865636, 0x98643E, 0xAA7448, 0xB88252),      // clay
            Boards.BoardArt.Ramp(0x161210, 0x1C1714, 0x231D19, 0x2A231E, 0x322A24, 0x3A3029, 0x42372F),      // soot
            Boards.BoardArt.Ramp(0x2A2622, 0x3A342E, 0x4A423A, 0x5A5046, 0x6A5E52, 0x7A6C5E),                // stone
            Boards.BoardArt.Ramp(0x261E18, 0x342A22, 0x44382C, 0x564636, 0x685642),                          // timber
            Boards.BoardArt.Ramp(0x341C14, 0x46261A, 0x583222, 0x6A3E2A, 0x7C4A32, 0x8E583C),                // ore
            Boards.BoardArt.Ramp(0x121014, 0x18161A, 0x201E24, 0x2A282E, 0x343238, 0x403E46),                // char
            Boards.BoardArt.Ramp(0x1A1416, 0x241C1E, 0x2C2426, 0x342C2E, 0x3E3436),                          // slag
            Boards.BoardArt.Ramp(0x6C7A88, 0x768492, 0x828E9A),                                              // far
            Boards.BoardArt.Ramp(0x5A3C22, 0x7A5028, 0x9A6A32, 0xB48A44),                                    // leaf
        };

        public static void Paint(PixelPaint p, float t, double heat, float puff, float squeeze,
                                 float grown, double lo, double hi, in Outside o)
        {
            // hot maps heat linearly from 700 to 1400 onto the range 0 to 1 and is clamped at both
            // ends; for example, a heat of 1050 gives 0.5.
            float hot = Mathf.Clamp01((float)((heat - 700) / 700.0));
            // the firelight flickers with a micro-shimmer
            float shimmer = (PixelPaint.Hash(Mathf.FloorToInt(t * 9), 3, 5) - 0.5f) * 8f;
            // The firelight level is snapped to a multiple of 4. For example, with hot = 0.5, puff
            // = 0 and no shimmer, the value is (70 + 45)/4 = 28.75, which rounds to 29 and gives
            // 116. The shimmer changes nine times a second, because its hash key is floor(t·9).
            int fire = Mathf.RoundToInt((70f + 90f * hot + 25f * puff + shimmer) / 4f) * 4;
            var room = Room();
            var day = SkyArt.Light(o, 1f);
            // Compose writes the lit static scene into the pixel buffer. Everything after it draws
            // over that result.
            room.Compose(p.Px, fire, 7, day);
            // The sky is painted after Compose, so it covers the static sky material with the live
            // sky for the given weather.
            SkyArt.Paint(p, SkyOf(room), o, t); // the widget and the backdrop are one sky

            // fog over the ranges and the trees
            if (o.Fog > 0.02f)
            {
                // Fog is skipped below 0.02. Above that, each material's strength scales with the
                // fog, and farther materials get more: the far range 230·fog, the hills 170·fog,
                // and trees and leaves 120·fog.
                SkyArt.Haze(p, room, Far, 0, 0, o, Mathf.RoundToInt(o.Fog * 230f));
                SkyArt.Haze(p, room, Hill, 0, 0, o, Mathf.RoundToInt(o.Fog * 170f));
                SkyArt.Haze(p, room, Tree, 0, 0, o, Mathf.RoundToInt(o.Fog * 120f));
                SkyArt.Haze(p, room, Leaf, 0, 0, o, Mathf.RoundToInt(o.Fog * 120f));
            }
            // Smoke goes before the fire, so flames and sparks at the mouth draw over it.
            Smoke(p, t, hot, day.Level, o.Rain);
            MouthFire(p, t, heat, hot, puff);
            Arch(p, t, heat, hot, grown);
            Tuyere(p, heat, puff);

            // The bellows are drawn after the tuyere, with squeeze passed through, so they sit
            // over the ground to the pipe's right.
            ForgeArt.Bellows(p, squeeze, 118, 103, 30, 110, true, 0, BoardArt.C(0x2A1A12));
            var frame = new RectInt(0, 0, W, Scene);
            // Along with its other arguments, the rain call receives the arch point, a radius that
            // grows from 26 to 46 as hot rises, and the heat's glow colour.
            SkyArt.Rain(p, frame, 106, Scene - 1, o, t, 80, new Vector2(84, ArchY), 26f + 20f * hot, ForgeArt.Glow(heat), null);
            SkyArt.Snow(p, frame, o, t, 70, null);
        }

        // The mouth fire: a flickering cone of flame above the rim, and sparks.
        static void MouthFire(PixelPaint p, float t, double heat, float hot, float puff)
        {
            // The rim row across 27 columns is blended toward the heat glow at alpha 200.
            Color32 glow = ForgeArt.Glow(heat);
            int fl = Mathf.FloorToInt(t * 10);
            // the rim catching the light
            for (int x = Cx - 13; x <= Cx + 13; x++) p.Blend(x, Mouth, BoardArt.A(glow, 200));
            // forth is the tallest a flame can reach, from 3 rows when cold and still up to 21 at
            // full heat and full puff.
            float forth = 3f + 9f * hot + 9f * puff;
            for (int x = Cx - 11; x <= Cx + 11; x++)
            {
                float fx = (x - Cx) / 11f;
                // cone is a parabola across 23 columns: 1 at the centre and about 0.17 at the
                // outer columns.
                float cone = 1f - fx * fx;
                // The flicker steps ten times a second, following fl. Its two sines give each
                // column a different height factor, ranging from 0.1 to 1.
                float jit = 0.55f + 0.3f * Mathf.Sin(x * 0.61f + fl * 1.21f) + 0.15f * Mathf.Sin(x * 0.27f - fl * 0.8f);
                int top = Mathf.RoundToInt(cone * forth * jit);
                for (int h = 0; h < top + 2; h++)
                {
                    // Each column gets colours by quarter of its height: index 4 at the base down
                    // to index 1 near the top. When hot is above 0.75 each index moves one step up
                    // the ramp, and Min keeps it within FlameC's six entries.
                    float layer = (float)h / (top + 2);
                    int ci = layer < 0.25f ? 4 : (layer < 0.5f ? 3 : (layer < 0.75f ? 2 : 1));
                    p.Set(x, Mouth - 1 - h, FlameC[Mathf.Min(ci + (hot > 0.75f ? 1 : 0), FlameC.Length - 1)]);
                }
                // The column fills rows Mouth−1 to Mouth−2−top, and the tip uses the ramp's
                // darkest colour one row above that.
                p.Set(x, Mouth - 3 - top, FlameC[0]);                              // the tip
            }
            // the sparks rising from the centre
            {
                // The spark count rises with heat and, more strongly, with puff: 2 when cold and
                // still, 13 at full heat and full puff.
                int n = 2 + Mathf.RoundToInt(hot * 3 + puff * 8);
                for (int i = 0; i < n; i++)
                {
                    float life = 0.8f + PixelPaint.Hash(i, 1, 91) * 0.7f;
                    // Each spark has its own fixed lifetime and phase offset from Hash. ph loops
                    // from 0 to 1 over that lifetime, so sparks keep recurring without any stored
                    // state.
                    float ph = Mathf.Repeat(t + PixelPaint.Hash(i, 2, 91) * life, life) / life;
                    float sx = Cx - 9 + PixelPaint.Hash(i, 3, 91) * 18 + Mathf.Sin(ph * 8 + i) * 2.5f;
                    // Sparks rise from four rows above the mouth by 16 to 42 rows as heat grows.
                    // Those higher than 24 rows above the mouth are dropped.
                    float sy = (Mouth - 4) - ph * (16f + 26f * hot);
                    if (sy < Mouth - 24) continue;
                    p.Set((int)Mathf.Round(sx), (int)Mathf.Round(sy), ph < 0.5f ? FlameC[5] : FlameC[3]);
                }
            }
        }

        // Smoke puffs drifting up from the mouth, coloured by the daylight and the rain.
        static void Smoke(PixelPaint p, float t, float hot, float daylight, float rain)
        {
            // Both smoke colours move from a dark night shade toward a pale one with the daylight
            // level. Rain then pushes the base colour halfway toward a pale grey at full rain.
            Color32 smoke0 = Color32.Lerp(BoardArt.C(0x4A4448), BoardArt.C(0x8C8A8E), daylight);
            Color32 smoke1 = Color32.Lerp(BoardArt.C(0x6A6262), BoardArt.C(0xB4B0AE), daylight);
            smoke0 = Color32.Lerp(smoke0, BoardArt.C(0xA8AAB0), rain * 0.5f);
            // smokeHi takes a fire-lit tint in the dark that fades into the plain smoke colour by
            // day, making young puffs look lit from below.
            Color32 smokeHi = Color32.Lerp(BoardArt.C(0x8A4A2A), smoke0, daylight);
            for (int pi = 0; pi < 7; pi++)
            {
                float life = 3.2f;
                // Seven puffs share a 3.2-second cycle, evenly offset by a seventh of it, so one
                // leaves the mouth about every 0.46 seconds.
                float ph = Mathf.Repeat(t / life + pi / 7f, 1f);
                // Each puff drifts 22 columns right over its life, weaving three columns either
                // way, while it rises from row 16 to row −18.
                float fx = 84 + Mathf.Sin(ph * 3f + pi) * 3f + ph * 22f;
                float fy = 16f - ph * 34f;
                // Puffs grow in radius from 2.5 to 9.5 over their life.
                float rr = 2.5f + ph * 7f;
                // Alpha fades to 0 over the life. A fresh puff starts at 60, with up to 40 more
                // from heat and 30 more from rain, and the value is doubled where it is passed on.
                int a = Mathf.RoundToInt((1f - ph) * (60f + 40f * hot + 30f * rain));
                BoardArt.DotDisc(p, fx, fy, rr, smoke0, a * 2);
                // The fire-tinted underside is drawn only during the first 35% of each puff's
                // life, while it is still near the mouth.
                if (ph < 0.35f) BoardArt.DotDisc(p, fx + rr * 0.2f, fy + rr * 0.35f, rr * 0.7f, smokeHi, a * 2);
                BoardArt.DotDisc(p, fx - rr * 0.3f, fy - rr * 0.3f, rr * 0.5f, smoke1, a * 2);
            }
        }

        // The glow inside the arch, the growing bloom on the hearth and the
        // slag trickling out on the left.
        static void Arch(PixelPaint p, float t, double heat, float hot, float grown)
        {
            // The arch glow uses 94% of the heat, capped at 1120, so the inside of the arch stays
            // a little behind the mouth fire.
            Color32 glow = ForgeArt.Glow(Mathf.Min(1120f, (float)heat * 0.94f));
            Color32 dark = Color32.Lerp(glow, BoardArt.C(0x1A0806), 0.5f);
            // The noise key steps eight times a second, and halving x and y makes it flicker in
            // 2×2 blocks.
            int fl = Mathf.FloorToInt(t * 8);
            for (int y = 100; y < Foot; y++)
                for (int x = Cx - 8; x <= Cx + 8; x++)
                {
                    // This matches the arch shape used in Furnace, limited to radius 7.5, so the
                    // glow stays inside the slag area.
                    float dy = Mathf.Max(0, ArchY - y), d = Mathf.Sqrt((x - Cx) * (x - Cx) + dy * dy);
                    if (d > 7.5f) continue;
                    // Brightness falls from 1 at the centre toward the rim, with up to ±0.075 of
                    // noise. Above 0.55 the pixel takes the full glow, above 0.25 a blend, and
                    // below that the dark colour.
                    float f = 1f - d / 8f + (PixelPaint.Hash(x >> 1, y >> 1, fl) - 0.5f) * 0.15f;
                    p.Set(x, y, f > 0.55f ? glow : (f > 0.25f ? Color32.Lerp(glow, dark, 0.5f) : dark));
                }

            // the bloom, growing on the hearth
            float r = 2f + grown * 4f;
            // The bloom rests on row 111. Its radius goes from 2 to 6 as grown rises, and the
            // ellipse is 1.5 times as wide as it is tall, so only the upper half-dome is drawn.
            int bx = Cx, by = 111;
            Color32 glowLit = Color32.Lerp(glow, BoardArt.C(0x7A2A10), 0.55f);
            Color32 glowTop = Color32.Lerp(glow, BoardArt.C(0xFFF4D0), 0.25f);
            Color32 glowSeam = Color32.Lerp(glowLit, BoardArt.C(0x2A0C06), 0.5f);
            Color32 glowEdge = Color32.Lerp(glowLit, BoardArt.C(0x2A0C06), 0.35f);
            // The x range is widened by a column on each side so the rounded ellipse edge is never
            // clipped.
            for (int y = Mathf.FloorToInt(by - r); y <= by; y++)
                for (int x = Mathf.FloorToInt(bx - r * 1.5f) - 1; x <= Mathf.CeilToInt(bx + r * 1.5f) + 1; x++)
                {
                    float u = (x - bx) / 1.5f, v = y - by;
                    if (u * u + v * v > r * r) continue;
                    // rim marks pixels that fall outside the dome when it is shifted one row down,
                    // which picks out the top edge. side does the same for shifts of 0.7 left or
                    // right, picking out the flanks.
                    bool rim = u * u + (v - 1f) * (v - 1f) > r * r;
                    bool side = (u + 0.7f) * (u + 0.7f) + v * v > r * r || (u - 0.7f) * (u - 0.7f) + v * v > r * r;
                    Color32 c = rim ? glowTop : (side ? glowEdge : glowLit);
                    // Diagonal seams every five pixels appear only once the radius passes 3, so a
                    // small bloom stays plain.
                    if (!rim && r > 3f && (x - bx + y) % 5 == 0 && Mathf.Abs(x - bx) < r) c = glowSeam;
                    p.Set(x, y, c);
                }

            // slag running out of the arch
            {
                // Between 3 and 9 pixels of slag run left from x = 75. The column steps left every
                // two pixels and drops to row 112 after the fourth. The first two glow, the next
                // two are cooling, and the rest are dark.
                int n = 3 + Mathf.RoundToInt(hot * 6);
                for (int i = 0; i < n; i++)
                {
                    int sx = 75 - i / 2, sy = 111 + (i > 3 ? 1 : 0);
                    p.Set(sx, sy, i < 2 ? glow : (i < 4 ? Color32.Lerp(glow, BoardArt.C(0x2A1410), 0.6f) : BoardArt.C(0x241814)));
                }
            }
        }

        // The tuyere's glowing mouth, brighter as the bellows blow.
        static void Tuyere(PixelPaint p, double heat, float puff)
        {
            // The tuyere colour takes 95% of the heat glow and moves toward near-white with the
            // bellows, up to 80% at a full puff.
            Color32 c = Color32.Lerp(ForgeArt.Glow(heat * 0.95), BoardArt.C(0xFFF8D8), puff * 0.8f);
            int x = 102;
            p.Set(x, TuyereY, c);
            p.Set(x, TuyereY + 1, c);
            // The lowest of the three pixels is darkened, and the column to its left gets a softer
            // blend on the top two rows, giving a rounded opening.
            p.Set(x, TuyereY + 2, Color32.Lerp(c, BoardArt.C(0x2A1410), 0.4f));
            p.Blend(x - 1, TuyereY, BoardArt.A(c, 160));
            p.Blend(x - 1, TuyereY + 1, BoardArt.A(c, 160));
        }

        public static void Gauge(PixelPaint p, double heat, double lo, double hi, Color32 good, Color32 ink, float t)
        {
            // The gauge's range runs to 1500. Heat is raised to at least 700, where the first band
            // begins, so a cold furnace reads at the bottom rather than below it.
            BoardArt.Gauge(p, GaugeX, GaugeTop, TileW, TileH, Bands, 1500, Mathf.Max(700f, (float)heat), lo, hi, true, good, ink, t);
        }

        /// <summary>
        /// Runs from the tip colour at index 0 up to the brightest spark colour at index 5;
        /// MouthFire indexes into it by layer.
        /// </summary>
        static readonly Color32[] FlameC = BoardArt.Ramp(0x8A2410, 0xC8461A, 0xF07E24, 0xFBB63E, 0xFFE58C, 0xFFF8D8);

        // The heat gauge's bands, 150 degrees apart
        public static readonly BoardArt.Band[] Bands = {
            new() { From = 700, Colour = BoardArt.C(0xBE3018), Name = "Cherry" },
            new() { From = 850, Colour = BoardArt.C(0xEC7420), Name = "Orange" },
            new() { From = 1000, Colour = BoardArt.C(0xFCC444), Name = "Yellow" },
            new() { From = 1150, Colour = BoardArt.C(0xFFF4C8), Name = "White" },
            new() { From = 1300, Colour = BoardArt.C(0xE6ECFF), Name = "Blinding" },
        };

        // A bloom on its slab: glowing while it is worked, otherwise drawn by
        // its outcome.
        public static void Bloom(PixelPaint p, int x, int y, BloomOutcome o, bool working, bool future, float grown, double heat)
        {
            // The slab is drawn in every state. A future bloom stops after it, leaving the slab
            // empty.
            p.Fill(x - 1, y + 7, 14, 3, BoardArt.C(0x1C1816));    // the slab
            p.HLine(x - 1, y + 7, 14, BoardArt.C(0x4A4038));
            if (future) return;
            if (working)
            {
                // While the bloom is worked its radius grows from 1.5 to 4.5 with grown. Heat is
                // clamped to the range 850 to 1000, so its colour always falls in that part of the
                // glow scale.
                float hot = 1.5f + grown * 3;
                var glow = ForgeArt.Glow(Mathf.Clamp((float)heat, 850, 1000));
                // Raising the centre by 0.8 of the radius keeps the lump sitting on the slab as it
                // grows.
                float cy = y + 7 - hot * 0.8f;
                // The three discs are a dark outline one pixel larger, a dimmed body, and a bright
                // core shifted up and left; two dark pixels then add texture.
                BoardArt.Disc(p, x + 6, cy, hot + 1, BoardArt.C(0x1A0C08), false);
                BoardArt.Disc(p, x + 6, cy, hot, Color32.Lerp(glow, BoardArt.C(0x3A1A10), 0.3f), false);
                BoardArt.Disc(p, x + 5.5f, cy - hot * 0.3f, hot * 0.55f, glow, false);
                p.Set(x + 7, (int)Mathf.Round(cy), BoardArt.C(0x3A1A10));
                p.Set(x + 4, (int)Mathf.Round(cy + hot * 0.4f), BoardArt.C(0x3A1A10));
                return;
            }
            // Good gives a large grey lump with a highlight, Poor a smaller, chipped one, and Cast
            // a row of four small lumps. Any other outcome falls through to the flat slag cake.
            switch (o)
            {
                case BloomOutcome.Good:
                    BoardArt.Disc(p, x + 6, y + 3.5f, 4.2f, BoardArt.C(0x55505A), false);
                    BoardArt.Disc(p, x + 5, y + 2.5f, 2.6f, BoardArt.C(0x7A7680), false);
                    p.Set(x + 4, y + 1, BoardArt.C(0xC8C4CC));           // a highlight
                    p.Set(x + 7, y + 5, BoardArt.C(0x2A2830)); p.Set(x + 3, y + 5, BoardArt.C(0x2A2830));
                    break;
                case BloomOutcome.Poor:
                    BoardArt.Disc(p, x + 6, y + 5, 2.8f, BoardArt.C(0x4A3E3A), false);
                    p.Set(x + 5, y + 3, BoardArt.C(0x7A6A62));
                    p.Set(x + 8, y + 5, BoardArt.C(0x1E1614));          // a chip taken out
                    p.Set(x + 2, y + 6, BoardArt.C(0x4A3E3A));
                    break;
                case BloomOutcome.Cast:
                    // a string of small lumps
                    for (int i = 0; i < 4; i++)
                    {
                        // (i & 1) lifts every second lump by one row so the string zigzags.
                        BoardArt.Disc(p, x + 2 + i * 3, y + 5 - (i & 1), 1.4f, BoardArt.C(0x2A2A34), false);
                        p.Set(x + 2 + i * 3, y + 4 - (i & 1), BoardArt.C(0xA8A8B8));
                    }
                    break;
                default:                                                // a flat cake of slag
                    p.Fill(x + 1, y + 5, 11, 2, BoardArt.C(0x14141A));
                    p.HLine(x + 2, y + 5, 6, BoardArt.C(0x3A3A46));
                    break;
            }
        }
    }
}
