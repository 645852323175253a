/*
 * Carves cave mouths into the cliff's pixel canvas, adds outlines, grass and bushes, and cuts the
 * finished canvas into depth bands, each made into a sprite. The work shares per-pixel arrays
 * (_pixels, _drawn, _depth, _owner, _kind), each indexed as row * _pw + column. Cave carves the
 * hole, keeping its pixels in a local mask that the shading, seepage and grass passes read, then
 * writes rubble and mounds as InEarth pixels. Banding skips InEarth pixels, so these never reach a
 * band's sprite. Sliced builds _bands through BandsReady if they are missing, makes one
 * SpriteRenderer per band, then clears _bands.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    public partial class Cliff : MonoBehaviour
    {
        /// <summary>
        /// Pixel kinds kept in _kind: Lines outlines Edge pixels, IsTop counts Turf and Heap as
        /// tops, and Banding leaves InEarth out.
        /// </summary>
        private const byte Edge = 0, Soil = 1, Turf = 2, Heap = 3, InEarth = 4;

        /// <summary>
        /// fy is the row of the mouth's foot; sort indexes the per-sort Cave tables; s offsets
        /// every Noise and Roll seed.
        /// </summary>
        private void Cave(float cx, float fy, float wide, float tall, int sort, int s)
        {
            // For example cx 20 and wide 6 give first = floor(17) = 17 and last = 22, six columns.
            int first = Mathf.FloorToInt(cx - wide * 0.5f), last = first + Mathf.RoundToInt(wide) - 1;
            // For 17..22, X0 is 19.5 and Hw is 3, so t runs from -0.67 at the first column to 1 at
            // the last; side is +1 or -1 by Roll.
            float X0 = (first + last) * 0.5f, Hw = (last - first) * 0.5f + 0.5f, side = Roll(s, 1, 497) < 0.5f ? 1f : -1f;
            // The window runs from first - foot - 12 to last + foot + 12 inclusive, wide enough
            // for the heaping and the side grass.
            int foot = Mathf.RoundToInt(14f + wide * Climbs + tall * 0.1f),
                at = Mathf.RoundToInt(fy), from = first - foot - 12, count = last + foot + 13 - from;
            int[] lo = new int[count], hi = new int[count];
            var has = new bool[count];
            int floor = int.MaxValue;
            int left = -1;
            for (int i = 0; i < count; i++)
            {
                int c = from + i;
                // FaceColumn fills the bottom (lo) and top (hi) of the face in column c at row at;
                // has is false where it reports none.
                has[i] = FaceColumn(c, at, out lo[i], out hi[i]);
                // The floor: the shallowest of the columns under the mouth that stand tall enough.
                if (has[i] && c >= first && c <= last && hi[i] - lo[i] >= 12)
                {
                    // left ends as the index of the last qualifying column; its bottom pixel
                    // supplies the owner and depth below.
                    floor = Mathf.Min(floor, lo[i]);
                    left = i;
                }
            }

            // No mouth column is at least 12 rows tall, so nothing is drawn.
            if (floor == int.MaxValue) return;

            // Every heaped pixel, and every hole pixel that was not already drawn, takes this
            // owner and depth.
            int owner = _owner[lo[left] * _pw + from + left], depth = _depth[lo[left] * _pw + from + left];
            // An owner outside _damp counts as dry.
            float damp = owner < _damp.Count ? _damp[owner] : 0f;
            int heapAt = floor - 3;
            // Bottom row of the face column nearest to of, searching outward one step at a time,
            // the left side first; columns outside the window are clamped to its ends, and floor
            // is used if none has a face.
            int FootAt(int of)
            {
                int i = Mathf.Clamp(of - from, 0, count - 1);
                for (int k = 0; k < count; k++)
                {
                    if (i - k >= 0 && has[i - k]) return lo[i - k];
                    if (i + k < count && has[i + k]) return lo[i + k];
                }

                return floor;
            }

            // A pixel of the heaping.
            void Heaped(int on, int op, Color32 colour)
            {
                // Off-canvas or transparent pixels are skipped, which is how Rubble's empty
                // results thin the heaping.
                if (on < 0 || on >= _pw || op < 0 || op >= _ph || colour.a == 0) return;
                int indexed = op * _pw + on;
                _pixels[indexed] = colour;
                _drawn[indexed] = true;
                _depth[indexed] = depth;
                _owner[indexed] = owner;
                // InEarth keeps the pixel out of the bands and out of passes 2 to 6.
                _kind[indexed] = InEarth;
                _heapAt[indexed] = heapAt;
            }

            // The height the mouth rises to in each of its columns.
            int[] top = new int[last - first + 1];
            // Stays false if every column's top falls under the 3-row minimum.
            bool carved = false;
            for (int c = first; c <= last; c++)
            {
                int i = c - from, col = _x0 + c;
                // int.MinValue marks a column with no mouth; each later pass checks for it.
                top[c - first] = int.MinValue;
                if (!has[i]) continue;
                // shape is CaveShape's profile across the mouth at t, mirrored by side.
                float t = (c + 0.5f - X0) / Hw, shape = CaveShape(sort, t, side);
                float ragged = CaveRagged[sort], walk = (Noise(col / 3.2f, 0.5f, s + 501) - 0.5f) * 2f * ragged +
                       (Roll(Mathf.FloorToInt(col / 5f), 1, s + 503) - 0.5f) * ragged;
                // The top is floor plus tall times shape, jittered by noise, but held CaveLip rows
                // under the face top so a lip of rock stays over it.
                float raw = Mathf.Min(floor + tall * shape + walk * (Fringe + 0.6f * shape), hi[i] - CaveLip[sort]);
                // A mouth fewer than 3 rows above the column's own bottom is left uncarved.
                if (raw < lo[i] + 3) continue;
                top[c - first] = Mathf.RoundToInt(raw);
                carved = true;
            }

            if (!carved) return;

            // Pass 1 - the hole itself, every pixel it sets kept for the passes that follow.
            var drawn = new bool[_pixels.Length];
            for (int c = Mathf.Max(0, first); c <= Mathf.Min(_pw - 1, last); c++)
            {
                // Each column's hole runs from its own bottom row up to its top; high goes from 0
                // at the bottom to 1 at the top.
                int surface = top[c - first], leftAt = lo[c - from];
                int col = _x0 + c;
                if (surface == int.MinValue) continue;
                float t = (c + 0.5f - X0) / Hw, cut = Mathf.Min(1f, Mathf.Abs(t));
                // deepen is 0 in the middle and 1 at the walls; for example, with a CaveWalls
                // value of 0.3 and cut 0.85, it is (0.85 - 0.7) / 0.3 = 0.5.
                float span = Mathf.Max(1, surface - leftAt), critical = CaveWalls[sort], deepen = Mathf.Clamp01((cut - (1f - critical)) / critical),
                      settle = CaveFloor[sort];
                for (int r = leftAt; r <= surface && r < _ph; r++)
                {
                    int i = r * _pw + c, row = _y0 + r;
                    float high = (r - leftAt) / span;
                    // Walls hang lit, more so low down.
                    float hang = Mathf.Pow(deepen, 1.3f) * (0.75f - 0.35f * high);
                    // footing is 1 on the bottom row and fades to 0 at the settle height.
                    float footing = high < settle ? Mathf.Pow(1f - high / settle, 0.8f) * (sort == 2 ? 0.75f - 0.45f * (1f - cut) : 0.85f) : 0f;
                    // And the back wall of the hole, lit brighter the lower down it is.
                    float back = CaveBack[sort] * (1f - 0.45f * high) *
                                 (0.85f + 0.3f * (Noise(col / 4f, row / 4f, s + 507) - 0.5f));
                    // The brightest of the three lights wins; high in the hole it drops to 0.6
                    // unless sort is 2.
                    float rock = Mathf.Max(hang, Mathf.Max(footing, back)) * (sort != 2 && high > (sort == 1 ? 0.62f : 0.76f) ? 0.6f : 1f);
                    Color32 colour;
                    // The foot lies in cast-off soil, leaves and rubble.
                    if (high < settle && footing >= Mathf.Max(hang, back))
                    {
                        if (Noise(col / 2f, row / 2f, s + 511) > 0.68f - 0.25f * (1f - high / settle))
                            colour = FallenLeaves[Mathf.Min(FallenLeaves.Length - 1,
                                Mathf.FloorToInt(Roll(col, row, s + 513) * FallenLeaves.Length))];
                        else if (Roll(Mathf.FloorToInt(col / 2f), Mathf.FloorToInt(row / 2f), s + 515) < 0.12f)
                            colour = Rubble(col, row, 0.3f, damp);
                        else colour = Earth[1 + Mathf.Min(1, Mathf.FloorToInt(Noise(col / 3f, row / 2f, s + 517) * 2f))];
                        // Footing shades the soil from 0.45 at its edge up to 1.05 at the bottom.
                        colour = Shade(colour, 0.45f + 0.6f * footing);
                    }
                    else
                    {
                        // Existing rock under the hole keeps its colour, only darkened; bare
                        // canvas uses the stone palette's second entry.
                        colour = Shade(_drawn[i] ? _pixels[i] : Palettes[(int)stone][1], 0.3f + 0.55f * rock);
                    }

                    // Darker rock sinks toward CavePit: for rock 0.5, (0.5)^1.4 is about 0.38,
                    // times 0.8 gives 0.30 for sorts other than 2.
                    colour = Mix(colour, CavePit, Mathf.Pow(1f - rock, 1.4f) * (sort == 2 ? 1f : 0.8f));
                    // A chimney's soot dirties its walls high up and near its middle.
                    if (sort == 0 && high > 0.55f && cut < 0.5f) colour = Mix(colour, CaveSoot, 0.35f * (high - 0.55f) / 0.45f * (1f - cut / 0.5f));
                    colour.a = 255;
                    // Pixels already drawn keep their owner and depth, so the hole stays in the
                    // part it was cut into.
                    if (!_drawn[i])
                    {
                        _owner[i] = owner;
                        _depth[i] = depth;
                    }

                    _pixels[i] = colour;
                    _drawn[i] = true;
                    // Hole pixels become Soil, the kind that Overgrown and Bushes look for above
                    // grass.
                    _kind[i] = Soil;
                    drawn[i] = true;
                }
            }

            // Pass 2 - a shadow on the rock beside the mouth.
            for (int c = Mathf.Max(0, first - 1); c <= Mathf.Min(_pw - 1, last + 1); c++)
            for (int r = Mathf.Max(0, floor - 2); r <= Mathf.Min(_ph - 1, floor + Mathf.CeilToInt(tall) + 12); r++)
            {
                // Only rock around the hole is shaded: undrawn, hole and heaping pixels are
                // skipped.
                int i = r * _pw + c;
                if (!_drawn[i] || drawn[i] || _kind[i] == InEarth) continue;
                // A pixel whose row r - 1 lies in the hole is shaded to 0.5; one with a hole pixel
                // beside it is shaded to 0.62.
                if (r > 0 && drawn[i - _pw]) _pixels[i] = Shade(_pixels[i], 0.5f);
                else if ((c > 0 && drawn[i - 1]) || (c + 1 < _pw && drawn[i + 1])) _pixels[i] = Shade(_pixels[i], 0.62f);
            }

            // Pass 3 - a brighter stripe over the mouth's top.
            float hl = sort == 2 ? 1.08f : 1.15f;
            for (int c = Mathf.Max(0, first); c <= Mathf.Min(_pw - 1, last); c++)
            for (int rise = top[c - first], d = 2; rise != int.MinValue && d < 4 + (sort == 1 ? 1 : 0); d++)
            {
                // Rows 2 and 3 past the top, and 4 too for sort 1, are brightened where noise
                // passes 0.3.
                int r = rise + d, i = r * _pw + c;
                if (r < _ph && _drawn[i] && !drawn[i] && _kind[i] != InEarth && Noise((_x0 + c) / 2.5f, (_y0 + r) / 2f, s + 505) > 0.3f)
                    _pixels[i] = Shade(_pixels[i], hl);
            }

            // Pass 4 - seepage: veins of water over the mouth, thinner as they run, grass where they start.
            for (int c = Mathf.Max(0, first - 4); c <= Mathf.Min(_pw - 1, last + 4); c++)
            {
                int col = _x0 + c;
                // The mouth's top nearest this column.
                int rise = int.MinValue;
                // Columns beyond the mouth clamp to its nearest end, and the search walks outward
                // to the nearest column with a top.
                for (int i = 0; i <= last - first + 8 && rise == int.MinValue; i++)
                {
                    int e = Mathf.Clamp(c - first, 0, last - first);
                    if (e - i >= 0 && top[e - i] != int.MinValue) rise = top[e - i];
                    else if (e + i <= last - first && top[e + i] != int.MinValue) rise = top[e + i];
                }

                // Squared noise, doubled, so most columns get no vein at all.
                float seams = Mathf.Pow(Noise(col / 2.2f, 0.5f, s + 521), 2f) * 2f;
                if (rise == int.MinValue || seams <= 0.25f) continue;
                // Each vein runs 6 rows plus up to 14 more by noise, starting 4 rows past the top.
                int dishes = 6 + Mathf.FloorToInt(Noise(col / 5f, 1.5f, s + 523) * 14f);
                for (int d = 0; d < dishes; d++)
                {
                    int r = rise + 4 + d, i = r * _pw + c;
                    if (r >= _ph) break;
                    if (!_drawn[i] || drawn[i] || _kind[i] == InEarth) continue;
                    float along = (float)d / dishes;
                    // The mix fades along the vein and is capped at 0.5: with seams 0.8 and along
                    // 0.3 the value is 0.56, capped at 0.5.
                    _pixels[i] = Mix(_pixels[i], Seep, Mathf.Min(0.5f, seams * (1f - along)));
                    // Only the first 30% of a vein can turn to grass.
                    if (along < 0.3f && Noise(col / 2f, (_y0 + r) / 2f, s + 525) > 0.5f) _pixels[i] = Greened(1f + seams, col, _y0 + r);
                }
            }

            // Pass 5 - grass hung down from the mouth's top.
            for (int c = Mathf.Max(0, first); c <= Mathf.Min(_pw - 1, last); c++)
            {
                int surface = top[c - first], col = _x0 + c;
                if (surface == int.MinValue || Noise(col / 3f, 2.5f, s + 531) <= 0.56f) continue;
                // run is from 1 to about 5 pixels of grass hanging from the top; pocket is the
                // column's bottom row.
                int run = 1 + Mathf.FloorToInt(Roll(col, 3, s + 533) * 5f), pocket = lo[c - from];
                for (int d = 0; d < run; d++)
                {
                    int r = surface - d;
                    // Grass stops more than 2 rows above the hole's bottom, so a short hole gets
                    // less of it.
                    if (r > pocket + 2 && r < _ph) _pixels[r * _pw + c] = Greened(1.4f + 0.3f * d, col, _y0 + r);
                }
            }

            // Pass 6 - grass on the faces either side of the mouth, thicker nearer it.
            for (int c = first - 10; c <= last + 10; c++)
            {
                int i = c - from;
                // Only the ten columns on each side of the mouth that have a face get side grass.
                if (c >= first && c <= last || i < 0 || i >= count || !has[i]) continue;
                int col = _x0 + c;
                // fringe is 1 beside the mouth and 0 ten columns away: three columns out it is 1 -
                // 3/10 = 0.7.
                float fringe = 1f - Mathf.Min(Mathf.Abs(c - first), Mathf.Abs(c - last)) / 10f;
                // Grass rises from 2 rows above the face bottom to 0.8 of tall above it, never
                // past the face top.
                for (int r = lo[i] + 2; r < Mathf.Min(hi[i], lo[i] + (int)(tall * 0.8f)); r++)
                {
                    int indexed = r * _pw + c;
                    if (!_drawn[indexed] || drawn[indexed] || _kind[indexed] == InEarth) continue;
                    // A higher fringe lowers the noise threshold, so grass is thicker near the
                    // mouth.
                    if (Noise(col / 3.5f, (_y0 + r) / 3.5f, s + 541) <= 0.72f - 0.2f * fringe) continue;
                    _pixels[indexed] = Greened(1.2f + Noise(col / 2f, (_y0 + r) / 2f, s + 543), col, _y0 + r);
                }
            }

            // The heaping - every column of the mouth and a way to either side of it, thinning out away from it.
            for (int c = first - foot; c <= last + foot; c++)
            {
                // sideways is the distance outside the mouth, 0 under it; plant is the bottom row
                // nearest to the column.
                int sideways = c < first ? first - c : c > last ? c - last : 0, plant = FootAt(c), col = _x0 + c;
                // tip is 0 at the mouth's edge and 1 at foot columns away.
                float tip = (float)sideways / foot;
                int cover, rise;
                if (sideways == 0)
                {
                    // Under the mouth the heap is thin: 2 to 5 rows up and 3 rows down.
                    cover = 2 + Mathf.RoundToInt(Noise(col / 3f, 0.5f, s + 551) * 3f);
                    rise = 3;
                }
                else
                {
                    // Out to the sides the heap shrinks with tip: for tip 0.4, rise is round(3 +
                    // 3) = 6 and cover is scaled by 0.6^0.75, about 0.68.
                    cover = Mathf.RoundToInt((6f + Noise(col / 6f, 1.5f, s + 553) * 11f + tall * 0.12f) * Mathf.Pow(1f - tip, 0.75f));
                    rise = Mathf.RoundToInt(3f + 5f * (1f - tip));
                }

                for (int r = plant - rise; r < plant + cover; r++)
                {
                    int row = _y0 + r;
                    // along goes from 0 at the lowest heaped row toward 1 at its top, so Rubble
                    // thins out the upper rows.
                    float along = (float)(r - (plant - rise)) / Mathf.Max(1, cover + rise);
                    var rubble = Rubble(col, row, along, damp);
                    if (rubble.a == 0) continue;
                    if (Noise(col / 2.3f, row / 2.3f, s + 557) > 0.72f)
                        rubble = FallenLeaves[Mathf.Min(FallenLeaves.Length - 1, Mathf.FloorToInt(Roll(col, row, s + 559) * FallenLeaves.Length))];
                    else if (tip > 0.7f && Noise(col / 3f, row / 3f, s + 561) > 0.5f)
                        rubble = Greened(1.3f + along, col, row);
                    Heaped(c, r, rubble);
                }
            }

            // A rounded mound either side of the mouth, of bracken or grass.
            for (int end = -1; end <= 1; end += 2)
            {
                // One mound sits 0.75 foot out on each side, rooted on the nearest face bottom.
                float centre = end < 0 ? first - foot * 0.75f : last + foot * 0.75f;
                float reach = 5f + tall * 0.08f;
                int ground = FootAt(Mathf.FloorToInt(centre));
                for (int i = Mathf.FloorToInt(centre - reach - 2f); i <= Mathf.CeilToInt(centre + reach + 2f); i++)
                for (int r = ground - 3; r < ground + Mathf.RoundToInt(reach * 1.7f); r++)
                {
                    int col = _x0 + i, row = _y0 + r;
                    // An ellipse whose centre sits 0.6 reach above the ground row; noise in the
                    // test roughens its outline.
                    float u = (i - centre) / reach, v = (r - ground - reach * 0.6f) / (reach * 1.05f);
                    if (u * u + v * v + (Noise(col / 2.5f, row / 2.5f, s + 571) - 0.5f) * 0.9f > 1f) continue;
                    // Shading rises with v and falls with u, lighting one side of the mound.
                    float dark = 0.8f + 0.25f * (v + 1f) - 0.3f * u;
                    Heaped(i, r, Noise(col / 3f, row / 3f, s + 573) > 0.55f
                        ? Shade(Bracken[Mathf.Min(2, Mathf.FloorToInt(Roll(col, row, s + 575) * 3f))], dark)
                        : Greened(0.8f + (v + 1f) * 1.1f + (Roll(col, row, s + 577) - 0.5f), col, row));
                }
            }
        }

        /// <summary>
        /// Fills bottom, per local column, with the lowest point of the closed polygon ring, less
        /// the depth sunk at that point and in local rows; a column crossed by no edge stays
        /// float.MaxValue.
        /// </summary>
        private void Bottoms(Vector2[] ring, float[] sunk, float[] bottom)
        {
            for (int i = 0; i < bottom.Length; i++) bottom[i] = float.MaxValue;
            for (int e = 0; e < ring.Length; e++)
            {
                // The modulo closes the ring from the last point back to the first.
                int j = (e + 1) % ring.Length;
                Vector2 p0 = ring[e], p1 = ring[j];
                int lo = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, p1.x)) - _x0),
                    hi = Mathf.Min(bottom.Length - 1, Mathf.CeilToInt(Mathf.Max(p0.x, p1.x)) - _x0);
                for (int i = lo; i <= hi; i++)
                {
                    // A near-vertical edge uses its first point instead of dividing by a width
                    // near 0.
                    float t = Mathf.Abs(p1.x - p0.x) < 1e-3f ? 0f : Mathf.Clamp01((i + _x0 + 0.5f - p0.x) / (p1.x - p0.x));
                    float y = Mathf.Lerp(p0.y, p1.y, t) - _y0;
                    // sunk is interpolated along the edge like y, and the lowest result of all
                    // edges wins.
                    bottom[i] = Mathf.Min(bottom[i], y - Mathf.Lerp(sunk[e], sunk[j], t));
                }
            }
        }

        // One pixel of rubble: nothing, grass, earth or the stone's own rock.
        private Color32 Rubble(int wx, int sy, float rise, float damp)
        {
            // Knob gives the noise vector n, the value m and the cell key pure used below.
            Knob(wx / 4f, sy / 3f, out var n, out var m, out var pure);
            // Above 0.65 of the way up, pixels drop out more and more often, and an empty colour
            // tells Heaped to skip the pixel.
            if (rise > 0.65f && (m < 0.12f || Roll(pure, 9, seed + 335) < rise - 0.45f)) return default;
            // Overgrowth and damp both lower the threshold, so grass shows up more often.
            if (overgrown > 0f && Noise(wx / 5f, sy / 4f, seed + 337) > 0.82f - overgrown * 0.1f - damp * 0.1f)
                return Greened(1.4f + rise * 1.2f + (Noise(wx / 2f, sy / 2f, seed + 339) - 0.5f), wx, sy);
            // Where m is low, one of the first two earth colours is used.
            if (m < 0.1f) return Earth[Mathf.Clamp(Mathf.FloorToInt(Roll(wx, sy, seed + 341) * 2f), 0, 1)];
            var palette = Palettes[(int)stone];
            // Darkness grows with n and the distance from the top, then is clamped to the
            // palette's five entries.
            float dark = 2.1f + (Roll(pure, 5, seed + 343) - 0.5f) * 1.6f - n.x * 1.6f - n.y * 1.1f - (1f - rise) * Fringe;
            return palette[Mathf.Clamp(Mathf.RoundToInt(dark), 0, 4)];
        }

        // The face's outlines and lit edges, read off the finished pixels.
        private void Lines()
        {
            var w = _pw;
            var h = _ph;
            // rim codes: 0 leaves the pixel, 1 darkens it to 0.55, 2 lightens it to 1.22, 3
            // darkens it to 0.82.
            var rim = new byte[w * h];
            for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
            {
                int i = r * w + c;
                if (!_drawn[i]) continue;
                int self = _owner[i];
                // On a ledge, pixels with nothing drawn on the next row get no line.
                if (IsLedge && r + 1 < h && !_drawn[i + w]) continue;
                // Only Edge pixels, boulder owners, or pixels with a TopOver of at least 20 are
                // outlined.
                if (_kind[i] != Edge && !_boulders.Contains(self) && TopOver(i) < 20) continue;
                // Any missing four-neighbour, or the canvas border, makes a dark outline.
                if (c == 0 || c == w - 1 || r == 0 || r == h - 1 || !_drawn[i - 1] || !_drawn[i + 1] || !_drawn[i - w] || !_drawn[i + w])
                {
                    rim[i] = 1;
                    continue;
                }

                // Where a neighbour belongs to another part, the crease between them.
                if (_owner[i - 1] != self || _owner[i + w] != self)
                    if (_kind[i] != Heap || !Grassy(i - 1, self) || !Grassy(i + w, self))
                        if (!Leaning(i))
                        {
                            rim[i] = Crease(self, _owner[i - 1] != self ? _owner[i - 1] : _owner[i + w],
                                _x0 + c, _y0 + r);
                            continue;
                        }

                // On stone 0, a non-Soil pixel with same-owner Soil in row r - 1 gets a lit edge.
                if ((int)stone == 0 && _kind[i] != Soil && _kind[i - w] == Soil && _owner[i - w] == self) rim[i] = 2;
            }

            // While this is set, soil rims on boulder pixels are left unshaded.
            bool fire = IsLedge && flare > 0.001f && boulders > 0f;
            for (int i = 0; i < rim.Length; i++)
            {
                if (rim[i] != 0 && fire && _kind[i] == Soil && Boulder(_x0 + i % w, _y0 + i / w, out _, out _)) continue;
                _pixels[i] = rim[i] == 1 ? Shade(_pixels[i], 0.55f)
                           : rim[i] == 2 ? Shade(_pixels[i], 1.22f)
                           : rim[i] == 3 ? Shade(_pixels[i], 0.82f) : _pixels[i];
            }
        }

        private bool Leaning(int i)
        {
            if (_kind[i] != Soil || flare <= 0.001f) return false;
            int over = TopOver(i);
            // The pixel's height above its depth, as a fraction of TopOver, goes through Lean;
            // over 0.3 counts as leaning.
            return over > 0 && Lean((float)(i / _pw - _depth[i]) / over) > 0.3f;
        }

        // What two parts' meeting shows: a dark line, a softer shade or nothing.
        private byte Crease(int a, int b, int sx, int sy)
        {
            // Stone 0, and owners outside _tall, always get a dark line.
            if ((int)stone == 0 || a <= 0 || b <= 0 || a >= _tall.Count || b >= _tall.Count) return 1;
            float run = Noise(sx / 3f, sy / 5f, seed + 149);
            // For Limestone, heights 15 apart exceed 12 and give 1 or 3 by noise; closer heights
            // give 0. Other stones use 6 and may show a soft 3.
            return Mathf.Abs(_tall[a] - _tall[b]) > (stone == Stone.Limestone ? 12 : 6)
                ? (byte)(run > 0.3f ? 1 : 3)
                : (byte)(stone != Stone.Limestone && run > 0.55f ? 3 : 0);
        }

        // Grass streaks run down the face under its grass, and tufts hang over the top of each claimed column.
        private void Overgrown()
        {
            if (overgrown <= 0f) return;
            // The tuft art's opaque colours are collected, and with none there is nothing to draw.
            var clump = Take(RockArt.Tufts);
            var hues = new List<Color32>();
            foreach (var colour in clump.pixels)
                if (colour.a > 0) hues.Add(colour);
            if (hues.Count == 0) return;
            for (int indexed = 0; indexed < _pw; indexed++)
            {
                int col = _x0 + indexed;
                for (int r = 1; r < _ph; r++)
                {
                    int i = r * _pw + indexed;
                    // A grass base is a Heap pixel, or a Turf pixel on stones other than 0, with
                    // Soil in row r - 1.
                    if (_kind[i] != Heap && ((int)stone == 0 || _kind[i] != Turf)) continue;
                    if (_kind[i - _pw] != Soil) continue;
                    // Streak length is up to 5 times overgrown, the same for every base in a
                    // column.
                    int run = (int)(Roll(col, 5, seed) * 5f * overgrown);
                    for (int d = 1; d <= run && r - d >= 0; d++)
                    {
                        int at = (r - d) * _pw + indexed;
                        if (_kind[at] != Soil) continue;
                        // Stone 0 takes its streak colours from the tuft art by hash; others use
                        // graded grass.
                        _pixels[at] = (int)stone != 0
                            ? Greened(2.6f - d * Fringe + Roll(col, d, seed + 213), col, _y0 + r - d)
                            : hues[(int)(Fence.Hash((uint)(col * 7 + d)) % (uint)hues.Count)];
                    }
                }
            }

            // The tufts walk the _w by _h _label grid but write into the _pw-wide canvas.
            for (int indexed = 0; indexed < _w; indexed++)
            {
                int col = _x0 + indexed;
                // Positive modulo wraps the world column into the clump: -3 with a width of 8
                // gives 5.
                int column = ((col % clump.w) + clump.w) % clump.w;
                for (int r = 0; r < _h; r++)
                {
                    if (_label[r * _w + indexed] == 0) continue;
                    // Only the first labelled row of each run gets a tuft.
                    if (r > 0 && _label[(r - 1) * _w + indexed] != 0) continue;
                    if (Noise(col / 20f, (_y0 + r) / 20f, seed + 17) < 1f - overgrown * 0.8f) continue;
                    for (int j = 0; j < clump.h; j++)
                    {
                        Color32 colour = clump.At(column, j);
                        // The clump starts 2 rows below r and is clipped to the canvas.
                        int row = r - 2 + j;
                        if (colour.a == 0 || row < 0 || row >= _ph) continue;
                        int o = row * _pw + indexed;
                        _pixels[o] = colour;
                        _drawn[o] = true;
                        _depth[o] = r;
                    }
                }
            }
        }

        // Round bushes on the grass over the face's top, lit on one side and dark on the other.
        private void Bushes()
        {
            if ((int)stone == 0 || overgrown <= 0f) return;
            for (int r = 1; r < _ph - 1; r++)
            for (int c = 1; c < _pw - 1; c++)
            {
                int i = r * _pw + c;
                // A bush grows only from Turf with Soil in row r - 1.
                if (_kind[i] != Turf || _kind[i - _pw] != Soil) continue;
                if (IsLedge && !_drawn[i - _pw]) continue;
                int col = _x0 + c, row = _y0 + r;
                // Roll passes at most overgrown * 0.05 of the time, and large-scale noise groups
                // the bushes.
                if (Roll(col, row, seed + 191) > overgrown * 0.05f) continue;
                if (Noise(col / 16f, row / 12f, seed + 193) < 0.45f) continue;
                float farBack = 2f + Roll(col, row, seed + 197) * 2.5f;
                int depth = _depth[i], owner = _owner[i], span = Mathf.CeilToInt(farBack * 1.3f);
                for (int j = -span; j <= span; j++)
                for (int i2 = -span; i2 <= span; i2++)
                {
                    // The bush's centre is lifted 0.6 of its radius off its root.
                    int col2 = c + i2, row2 = r + j + Mathf.RoundToInt(farBack * 0.6f);
                    if (col2 < 0 || row2 < 0 || col2 >= _pw || row2 >= _ph) continue;
                    // Noise on the angle roughens the circle's outline.
                    float angle = Mathf.Atan2(j, i2), reach = farBack * (0.85f + 0.3f * Noise(angle * 1.3f + col, row * 0.1f, seed + 199));
                    if (i2 * i2 + j * j > reach * reach) continue;
                    // Shading goes with i2 - j across the bush; rows near -reach are darkened
                    // further, and random pixels are brightened.
                    float dark = 2.2f - (i2 + -j) / reach * 0.9f;
                    if (j <= -reach + 1.5f) dark -= 1.2f;
                    if (Roll(col2 + col, row2 + row, seed + 211) < 0.12f) dark += 1f;
                    int o = row2 * _pw + col2;
                    _pixels[o] = Greened(dark, _x0 + col2, _y0 + row2);
                    _drawn[o] = true;
                    _depth[o] = depth;
                    _owner[o] = owner;
                }
            }
        }

        // The bands cut, heaped and given their normals.
        private bool Banded()
        {
            // Non-top bands are added first, then the tops, then Heaping works on the whole list.
            var bands = new List<Band>();
            for (int w = 0; w < 2; w++) Banding(w == 1, bands);
            Heaping(bands);
            // Normals are skipped for the plain look and while headless.
            if (!_plain && !Core.Headless.Active)
                foreach (var band in bands) band.normals = Fence.BumpPixels(band.cut, band.cw, band.ch);
            _bands = bands;
            return true;
        }

        // One sprite for each band.
        private List<SpriteRenderer> Sliced(float tall)
        {
            var made = new List<SpriteRenderer>();
            BandsReady();
            foreach (var band in _bands) made.Add(Slice(band, tall));
            // Clearing _bands makes the next call rebuild them through BandsReady.
            _bands = null;
            return made;
        }

        private void BandsReady()
        {
            // Bands already built by Banded are reused as they are.
            if (_bands != null) return;
            _bands = new List<Band>();
            for (int tops = 0; tops < 2; tops++) Banding(tops == 1, _bands);
            Heaping(_bands);
        }

        private SpriteRenderer Slice(Band band, float tall)
        {
            // The plain look uses a halved texture without normals; otherwise Fence.Made gets the
            // same pivot as a fraction of the canvas.
            var stone = _plain ? Plain(band) : Fence.Made(band.cut, band.cw, band.ch,
                new Vector2(band.pivot.x / band.cw, band.pivot.y / band.ch), "Cliff Rock", band.normals, !Application.isPlaying);
            // The texture, its bumps and the sprite are recorded in _made.
            _made.Add(stone.texture);
            _made.Add(Fence.BumpsOf(stone));
            _made.Add(stone);
            var sprite = Child("Cliff Rock");
            sprite.transform.position = (Vector3)World(band.stands);
            var renderer = sprite.AddComponent<SpriteRenderer>();
            renderer.sprite = stone;
            renderer.spriteSortPoint = SpriteSortPoint.Pivot;
            // Heap bands and non-ledge rock sort in Default; ledge rock goes under GroundClutter
            // at order 50, and non-ledge rock is also registered with SeeThrough at its height.
            if (band.heap) renderer.sortingLayerName = "Default";
            else if (IsLedge) { renderer.sortingLayerName = "GroundClutter"; renderer.sortingOrder = 50; }
            else
            {
                renderer.sortingLayerName = "Default";
                SeeThrough.Add(renderer, tall);
            }
            return renderer;
        }

        // The band's cut halved, two texels to a pixel, keeping the most opaque of each four.
        private static Sprite Plain(Band band)
        {
            // Halves round up: a width of 5 gives 3.
            int w = (band.cw + 1) / 2, h = (band.ch + 1) / 2;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var colour = default(Color32);
                for (int d = 0; d < 4; d++)
                {
                    // The two low bits of d pick the 2 by 2 block; texels off the edge are
                    // skipped.
                    int cx = x * 2 + (d & 1), cy = y * 2 + (d >> 1);
                    if (cx >= band.cw || cy >= band.ch) continue;
                    var texel = band.cut[cy * band.cw + cx];
                    // Only a strictly higher alpha replaces the colour, so ties keep the first
                    // texel and an all-clear block stays default.
                    if (texel.a > colour.a) colour = texel;
                }

                pixels[y * w + x] = colour;
            }

            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Cliff Rock" };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.DontSave;
            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released once uploaded.
            texture.Apply(false, true);
            // 16 pixels per unit, with a full-rect mesh.
            var sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(band.pivot.x / band.cw, band.pivot.y / band.ch), 16, 0,
                SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        // The pixels cut into bands by depth, each canvas to the bounds of its drawn texels.
        private void Banding(bool tops, List<Band> into)
        {
            // Each tier of Wearing depth values forms one band; for the plain look, with a
            // positive Wearing, tier exceeds _h, so all pixels fall in one band.
            int tier = _plain ? _h + Wearing : Wearing, bands = _h / tier + 1;
            var left = new int[bands];
            var right = new int[bands];
            var top = new int[bands];
            var bottom = new int[bands];
            for (int i = 0; i < bands; i++)
            {
                // Sentinels: a band that gets no pixel keeps right at -1.
                left[i] = top[i] = int.MaxValue;
                right[i] = bottom[i] = -1;
            }

            for (int r = 0; r < _ph; r++)
            for (int c = 0; c < _pw; c++)
            {
                int i = r * _pw + c;
                if (!_drawn[i] || _pixels[i].a == 0 || IsTop(i) != tops || _kind[i] == InEarth) continue;
                // Depths past the last tier are clamped into the last band.
                int b = Mathf.Clamp(_depth[i] / tier, 0, bands - 1);
                left[b] = Mathf.Min(left[b], c);
                right[b] = Mathf.Max(right[b], c);
                top[b] = Mathf.Min(top[b], r);
                bottom[b] = Mathf.Max(bottom[b], r);
            }

            for (int b = 0; b < bands; b++)
            {
                if (right[b] < 0) continue;
                int w = right[b] - left[b] + 1, h = bottom[b] - top[b] + 1;
                var cut = new Color32[w * h];
                for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                {
                    int col = left[b] + c, row = top[b] + r, i = row * _pw + col;
                    // The same test as the bounds pass decides which pixels belong in this band's
                    // canvas.
                    if (!_drawn[i] || IsTop(i) != tops || _kind[i] == InEarth || Mathf.Clamp(_depth[i] / tier, 0, bands - 1) != b) continue;
                    cut[r * w + c] = _pixels[i];
                }

                // A band stands at its depth: the first row of its tier, or the last for the tops.
                int level = tops ? b * tier + tier - 1 : b * tier;
                // The sprite stands at the band's horizontal centre on its level, and the pivot
                // puts that level at its place in the canvas.
                into.Add(new Band
                {
                    cut = cut, cw = w, ch = h, stands = new Vector2(_x0 + left[b] + w * 0.5f, _y0 + level),
                    pivot = new Vector2(w * 0.5f, level - top[b])
                });
            }
        }

        /// <summary>
        /// Turf and Heap pixels go into the top bands, the rest into the base bands.
        /// </summary>
        private bool IsTop(int i) => _kind[i] is Turf or Heap;
    }
}
