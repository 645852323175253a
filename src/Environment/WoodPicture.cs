/*
 * Models a piece of wood as a picture that takes damage one pixel at a time. The constructor
 * records each row's original outline, and later edits (Notch, Stab, Crush, Crack) clear or darken
 * pixels and set a mark on each. Faces then repaints any pixel that borders a hole inside that
 * original outline as pale fresh wood. Holding, Hinge and Weakest read the marks to judge how much
 * strength a row keeps. Tear splits the picture along a ragged line, drops all but the largest
 * connected piece on each side into a loose list, and crops each side into a new WoodPicture that
 * carries its outline and notches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A piece of wood held as a picture: its pixels, what has been done to each one (1 a fresh face,
    /// 2 a crack, 3 crushed, 4 torn fibre), and the notches cut into its sides. whole, left and right
    /// are each row's count of solid pixels and its outermost solid columns as first drawn.
    /// </summary>
    public sealed class WoodPicture
    {
        public readonly int w;
        public readonly int h;
        public readonly Color32[] pixels;
        /// <summary>
        /// One byte per pixel, same indexing as pixels (y * w + x). A value of 0 means untouched or
        /// emptied.
        /// </summary>
        public readonly byte[] marks;
        /// <summary>
        /// Set only by the constructors and Cut, never updated as pixels are removed, so these stay
        /// the uncut outline that Notch, Crush and Opened measure against.
        /// </summary>
        public readonly int[] whole;
        public readonly int[] left;
        public readonly int[] right;
        /// <summary>
        /// Side is compared by sign only (greater than 0 is the right face). Depth accumulates when
        /// notches merge.
        /// </summary>
        public readonly List<(int row, int side, float depth)> notches = new();

        /// <summary>
        /// The pixels array is kept, not copied, and must hold w * h entries. A row with no opaque
        /// pixel keeps whole 0 and left and right at -1.
        /// </summary>
        public WoodPicture(int w, int h, Color32[] pixels)
        {
            this.w = w;
            this.h = h;
            this.pixels = pixels;
            marks = new byte[w * h];
            whole = new int[h];
            left = new int[h];
            right = new int[h];
            for (int y = 0; y < h; y++)
            {
                left[y] = -1;
                right[y] = -1;
                for (int x = 0; x < w; x++)
                {
                    if (pixels[y * w + x].a == 0) continue;
                    whole[y]++;
                    if (left[y] < 0) left[y] = x;
                    right[y] = x;
                }
            }
        }

        /// <summary>
        /// Leaves every pixel transparent and the outline arrays zeroed. Cut fills them in
        /// afterwards.
        /// </summary>
        WoodPicture(int w, int h)
        {
            this.w = w;
            this.h = h;
            pixels = new Color32[w * h];
            marks = new byte[w * h];
            whole = new int[h];
            left = new int[h];
            right = new int[h];
        }

        public bool Solid(int u, int v) => u >= 0 && v >= 0 && u < w && v < h && pixels[v * w + u].a > 0;

        /// <summary>How much of a row still holds: cracked pixels count for less, crushed ones less again.</summary>
        public float Holding(int v)
        {
            // Fresh (1) and torn (4) pixels count in full. Example: 10 solid pixels with 2 cracked
            // and 1 crushed give 7 + 1.3 + 0.5 = 8.8.
            if (v < 0 || v >= h) return 0f;
            float held = 0f;
            for (int x = 0; x < w; x++)
            {
                int i = v * w + x;
                if (pixels[i].a == 0) continue;
                held += marks[i] == 2 ? 0.65f : marks[i] == 3 ? 0.5f : 1f;
            }
            return held;
        }

        public bool Empty
        {
            get
            {
                for (int i = 0; i < pixels.Length; i++) if (pixels[i].a > 0) return false;
                return true;
            }
        }

        /// <summary>Cuts a notch into one side at a row, deepening a notch already close by. Returns
        /// the row the notch is at.</summary>
        public int Notch(float at, int side, float depth, List<Color32> chips, System.Random roll)
        {
            int row = Mathf.Clamp(Mathf.RoundToInt(at), 0, h - 1);
            int found = -1;
            for (int n = 0; n < notches.Count; n++)
            {
                // The merge window widens with depth. A notch 5 deep catches new cuts within 3 +
                // round(2.0) = 5 rows on the same side.
                if (notches[n].side == side && Mathf.Abs(notches[n].row - row) <= 3 + Mathf.RoundToInt(notches[n].depth * 0.4f))
                {
                    found = n;
                    break;
                }
            }
            float cut;
            if (found >= 0)
            {
                // A merged notch stays at its old row and only gets deeper.
                row = notches[found].row;
                cut = notches[found].depth + depth;
                notches[found] = (row, side, cut);
            }
            else
            {
                cut = depth;
                notches.Add((row, side, cut));
            }
            // Example: cut 2 gives ceil(3.2) + 1 = 5 rows either way. The loop then skips rows
            // where the taper leaves nothing.
            int reach = Mathf.CeilToInt(cut * 1.6f) + 1;
            for (int y = Mathf.Max(0, row - reach); y <= Mathf.Min(h - 1, row + reach); y++)
            {
                if (whole[y] == 0) continue;
                // the notch tapers off faster on one side of its row than on the other
                float here = cut - (y >= row ? (y - row) * 1f : (row - y) * 1.6f);
                if (here <= 0f) continue;
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (pixels[i].a == 0) continue;
                    // Distance is taken from the original outline, so a deepened notch cuts to its
                    // total depth rather than adding to the current face. With here 3 and right
                    // 20, columns 20 to 18 go (2 + 0.5 ≤ 3) and column 17 stays.
                    if ((side > 0 ? right[y] - x : x - left[y]) + 0.5f > here) continue;
                    // chips may be null, in which case removed colours are simply dropped.
                    chips?.Add(pixels[i]);
                    pixels[i] = default;
                    marks[i] = 0;
                }
            }
            // Must run after the cut so the newly bared walls turn pale.
            Faces();
            // The innermost column of the notch at its row. The crack starts one column further
            // into the wood.
            int bottom = side > 0 ? right[row] - Mathf.FloorToInt(cut) : left[row] + Mathf.FloorToInt(cut);
            if (roll.NextDouble() < 0.5)
                Crack(bottom - side, row, 2 + roll.Next(0, Mathf.CeilToInt(cut) + 2), roll.NextDouble() < 0.5 ? 1 : -1, roll);
            return row;
        }

        /// <summary>Punches a small hole and splits the wood above and below it.</summary>
        public void Stab(int u, int v, float strength, System.Random roll)
        {
            // A hole 2 rows tall (v - 1 and v), and 2 columns wide when strength exceeds 1.5.
            int wide = strength > 1.5f ? 1 : 0;
            for (int dy = -1; dy <= 0; dy++)
            {
                for (int dx = 0; dx <= wide; dx++)
                {
                    if (!Solid(u + dx, v + dy)) continue;
                    int i = (v + dy) * w + u + dx;
                    pixels[i] = default;
                    marks[i] = 0;
                }
            }
            Faces();
            // Example: strength 1 gives round(5) = 5 pixels of crack each way.
            int split = Mathf.RoundToInt(2f + strength * 3f);
            // The two cracks start just outside the hole's two rows and run away from it in
            // opposite directions of v.
            Crack(u, v + 1, split, 1, roll);
            Crack(u, v - 2, split, -1, roll);
        }

        /// <summary>Crushes one side at a row: darkens it, may crack it, and a hard blow may shear
        /// the outer pixels off a stretch of that side.</summary>
        public void Crush(int v, int side, float strength, List<Color32> chips, System.Random roll)
        {
            v = Mathf.Clamp(v, 0, h - 1);
            // A row that held nothing at first cannot be crushed.
            if (whole[v] == 0) return;
            // Uses the original outline, so if that face was already cut away, Solid skips the
            // empty pixels.
            int face = side > 0 ? right[v] : left[v];
            int deep = Mathf.Clamp(Mathf.RoundToInt(strength), 1, 3);
            int tall = 1 + (strength > 1.5f ? 1 : 0) + (strength > 3f ? 1 : 0);
            for (int dy = -tall; dy <= tall; dy++)
            {
                // Integer halving: with deep 3, rows at dy 0 and ±1 crush 3 columns, and rows at
                // ±2 and ±3 crush 2.
                int deepHere = Mathf.Max(1, deep - Mathf.Abs(dy) / 2);
                for (int f = 0; f < deepHere; f++)
                {
                    int x = face - side * f;
                    int y = v + dy;
                    if (!Solid(x, y)) continue;
                    int i = y * w + x;
                    // Overwrites any earlier mark, fresh faces included.
                    marks[i] = 3;
                    // The three outermost rows' face pixels darken most (0.62). Everything else
                    // darkens to 0.78.
                    pixels[i] = Darker(pixels[i], Mathf.Abs(dy) <= 1 && f == 0 ? 0.62f : 0.78f);
                }
            }
            if (strength > 1.5f)
                Crack(face - side * roll.Next(0, deep + 1), v, Mathf.RoundToInt(2f + Mathf.Min(strength, 4f) * (float)roll.NextDouble()), roll.NextDouble() < 0.5 ? 1 : -1, roll);
            if (strength > 1.8f && roll.NextDouble() < 0.5)
            {
                // Example: strength 2 gives 3 + Next(0, 6), so 3 to 8 rows, placed so the stretch
                // covers row v.
                int length = 3 + roll.Next(0, Mathf.RoundToInt(strength * 3f));
                int from = v - roll.Next(0, length);
                for (int y = Mathf.Max(0, from); y < Mathf.Min(h, from + length); y++)
                {
                    int x = side > 0 ? right[y] : left[y];
                    // A face pixel with no solid neighbour one column inward is left standing.
                    if (!Solid(x, y) || !Solid(x - side, y)) continue;
                    int i = y * w + x;
                    chips?.Add(pixels[i]);
                    pixels[i] = default;
                    marks[i] = 0;
                }
                Faces();
            }
        }

        /// <summary>Runs a dark crack up or down the grain, wandering a column now and then.</summary>
        public void Crack(int u, int v, int length, int way, System.Random roll)
        {
            for (int n = 0; n < length; n++)
            {
                // A crack stops at the first empty pixel or the picture's edge.
                if (!Solid(u, v)) return;
                int i = v * w + u;
                // Pixels on an edge and fresh faces keep their look, but the crack still passes
                // through them. A pixel cracked twice darkens again.
                if (Solid(u - 1, v) && Solid(u + 1, v) && marks[i] != 1)
                {
                    marks[i] = 2;
                    pixels[i] = Darker(pixels[i], 0.42f);
                }
                v += way;
                // About one step in eight shifts a column sideways, which is the wandering.
                if (roll.NextDouble() < 0.12) u += roll.NextDouble() < 0.5 ? 1 : -1;
            }
        }

        // Pixels newly bared by a cut show pale fresh wood.
        void Faces()
        {
            // Scans the whole picture every call, at a cost of w * h.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    // Torn pixels keep their fibre colour, and pixels already fresh are not
                    // lightened twice.
                    if (pixels[i].a == 0 || marks[i] == 1 || marks[i] == 4) continue;
                    // Opened tests emptiness, not marks, so a pixel turned pale in this pass does
                    // not spread paleness to its neighbours.
                    if (Opened(x - 1, y) || Opened(x + 1, y) || Opened(x, y - 1) || Opened(x, y + 1))
                    {
                        marks[i] = 1;
                        pixels[i] = Toward(pixels[i], Pale, 0.55f);
                    }
                }
            }
        }

        // An empty pixel inside what the row first covered.
        bool Opened(int u, int v)
        {
            if (u < 0 || v < 0 || u >= w || v >= h) return false;
            // Empty pixels outside the row's first outline are the wood's natural edge, not a cut,
            // so they do not make a face.
            return pixels[v * w + u].a == 0 && u >= left[v] && u <= right[v] && left[v] >= 0;
        }

        /// <summary>The row between the foot and the blow that a load strains most, and how much.</summary>
        public float Weakest(int foot, int blow, float load, out int row)
        {
            row = -1;
            float worst = 0f;
            // The range is clamped into the picture, so a foot or blow off the ends still scans
            // the valid rows.
            int low = Mathf.Clamp(Mathf.Min(foot, blow), 0, h - 1);
            int high = Mathf.Clamp(Mathf.Max(foot, blow), 0, h - 1);
            for (int y = low; y <= high; y++)
            {
                if (whole[y] == 0) continue;
                // The lever is the distance to the blow measured in row widths, capped at 5, so it
                // ranges from 1 to 6. Example: blow at 20, row 10, 4 wide gives 1 + 2.5 = 3.5.
                float lever = 1f + Mathf.Clamp(Mathf.Abs(blow - y) / Mathf.Max(1f, (float)whole[y]), 0f, 5f);
                float held = Holding(y);
                // Strength goes as held squared, floored at 0.25. A row holding 8.8 divides by
                // 77.44, and a gutted row cannot divide by zero.
                float strain = load * lever / Mathf.Max(0.25f, held * held);
                if (strain > worst)
                {
                    worst = strain;
                    row = y;
                }
            }
            // If no row strains above zero, row stays -1 and the result is 0.
            return worst;
        }

        /// <summary>The share of a row that still holds.</summary>
        public float Hinge(int v)
        {
            // An untouched row scores 1. Cracks, crushing and removed pixels lower it.
            if (v < 0 || v >= h || whole[v] <= 0) return 0f;
            return Holding(v) / whole[v];
        }

        /// <summary>Tears the wood in two along a ragged line near a row. Bits cut off from either
        /// half go to loose; either half may come back null if nothing is left of it.</summary>
        public void Tear(int row, int side, System.Random roll, List<Color32> loose,
            out WoodPicture below, out Vector2Int belowAt, out WoodPicture above, out Vector2Int aboveAt, out Vector2Int hinge)
        {
            // Row must lie inside the picture. A row that held nothing falls back to the full
            // width.
            int from = left[row] >= 0 ? left[row] : 0;
            int to = right[row] >= 0 ? right[row] : w - 1;
            int span = Mathf.Max(1, to - from);
            // Example: span 10 gives round(7) = 7. The step size is clamped to between 2 and 9.
            int jag = Mathf.Clamp(Mathf.RoundToInt(span * 0.7f), 2, 9);
            // the row the wood parts at, column by column: it steps in short runs, raggeder away from the hinge
            int[] line = new int[w];
            int run = 0, offset = 0;
            for (int x = 0; x < w; x++)
            {
                // Away is 0 at the hinge column and 1 at the far face.
                float away = Mathf.Clamp01(side > 0 ? (float)(x - from) / span : (float)(to - x) / span);
                if (run <= 0)
                {
                    // Each offset holds for 1 or 2 columns before a new one is rolled.
                    run = 1 + roll.Next(0, 2);
                    float swing = (float)(roll.NextDouble() * 2d - 1d);
                    // Up to an 18% chance, at the far face, of a bigger step held for 2 columns.
                    if (roll.NextDouble() < 0.18 * away)
                    {
                        swing *= 1.6f;
                        run = 2;
                    }
                    // At the hinge the offset is at most ±0.5, rounding to 0 or ±1
                    // (round-half-to-even). At the far face with jag 7, a swing of 0.5 gives
                    // round(3.75) = 4.
                    offset = Mathf.RoundToInt(swing * (0.5f + away * away * jag));
                }
                run--;
                line[x] = row + offset;
            }
            hinge = new Vector2Int(side > 0 ? from : to, row);
            var top = new bool[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    top[y * w + x] = y > line[x];
            for (int x = 0; x < w; x++)
            {
                for (int dy = 0; dy <= 1; dy++)
                {
                    // Marks the line row (the lower part's edge) and the next row (the upper
                    // part's edge), alternating fibre and pale by column.
                    int y = line[x] + dy;
                    if (!Solid(x, y)) continue;
                    int i = y * w + x;
                    marks[i] = 4;
                    bool fibre = (x & 1) == 0;
                    pixels[i] = Toward(pixels[i], fibre ? Fibre : Pale, fibre ? 0.7f : 0.45f);
                }
            }
            // Both sides are pruned before either is cropped, so crumbs never reach the new
            // pictures.
            Held(top, false, loose);
            Held(top, true, loose);
            below = Cut(top, false, out belowAt);
            above = Cut(top, true, out aboveAt);
        }

        // Keeps only the biggest connected piece on one side of the tear; the rest falls away loose.
        void Held(bool[] top, bool upper, List<Color32> loose)
        {
            var piece = new int[w * h];
            // Index 0 is a zero-sized entry for "no piece", so real ids start at 1.
            var sizes = new List<int> { 0 };
            var open = new Stack<int>();
            for (int start = 0; start < pixels.Length; start++)
            {
                // A 4-connected flood fill that never crosses the tear line, because the top flag
                // must match.
                if (piece[start] != 0 || pixels[start].a == 0 || top[start] != upper) continue;
                int id = sizes.Count;
                int size = 0;
                sizes.Add(0);
                piece[start] = id;
                open.Push(start);
                while (open.Count > 0)
                {
                    int at = open.Pop();
                    size++;
                    int x = at % w;
                    int y = at / w;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = x + (k == 0 ? 1 : k == 1 ? -1 : 0);
                        int ny = y + (k == 2 ? 1 : k == 3 ? -1 : 0);
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                        int n = ny * w + nx;
                        if (piece[n] != 0 || pixels[n].a == 0 || top[n] != upper) continue;
                        piece[n] = id;
                        open.Push(n);
                    }
                }
                sizes[id] = size;
            }
            int biggest = 0;
            // Ties keep the piece found first in scan order. With no pieces, biggest stays 0 and
            // nothing is removed.
            for (int id = 1; id < sizes.Count; id++) if (sizes[id] > sizes[biggest]) biggest = id;
            for (int i = 0; i < pixels.Length; i++)
            {
                if (piece[i] == 0 || piece[i] == biggest) continue;
                loose?.Add(pixels[i]);
                pixels[i] = default;
            }
        }

        // One side of the tear, cropped to what is left of it, with where its corner sat in this picture.
        WoodPicture Cut(bool[] top, bool upper, out Vector2Int at)
        {
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (pixels[i].a == 0 || top[i] != upper) continue;
                    minX = Mathf.Min(minX, x);
                    maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y);
                    maxY = Mathf.Max(maxY, y);
                }
            }
            at = new Vector2Int(Mathf.Max(0, minX), Mathf.Max(0, minY));
            // Null when this side has no solid pixel left.
            if (maxX < 0) return null;
            var part = new WoodPicture(maxX - minX + 1, maxY - minY + 1);
            for (int y = 0; y < part.h; y++)
            {
                int from = minY + y;
                // Each row keeps its original outline, shifted by minX into the cropped picture's
                // columns.
                part.whole[y] = whole[from];
                part.left[y] = left[from] >= 0 ? left[from] - minX : -1;
                part.right[y] = right[from] >= 0 ? right[from] - minX : -1;
                for (int x = 0; x < part.w; x++)
                {
                    int i = from * w + minX + x;
                    // Pixels from the other side of the line stay transparent in the crop.
                    if (top[i] != upper) continue;
                    part.pixels[y * part.w + x] = pixels[i];
                    part.marks[y * part.w + x] = marks[i];
                }
            }
            foreach (var n in notches)
                if (n.row >= minY && n.row <= maxY) part.notches.Add((n.row - minY, n.side, n.depth));
            return part;
        }

        /// <summary>
        /// Alpha is kept from the source colour, and the byte casts truncate.
        /// </summary>
        static Color32 Toward(Color32 from, Color32 to, float t) =>
            new Color32((byte)Mathf.Lerp(from.r, to.r, t), (byte)Mathf.Lerp(from.g, to.g, t), (byte)Mathf.Lerp(from.b, to.b, t), from.a);

        static Color32 Darker(Color32 from, float by) =>
            new Color32((byte)(from.r * by), (byte)(from.g * by), (byte)(from.b * by), from.a);

        /// <summary>
        /// The fresh-wood colour used by Faces and on the non-fibre columns of a tear.
        /// </summary>
        static readonly Color32 Pale = new Color32(222, 186, 132, 255);
        static readonly Color32 Fibre = new Color32(236, 208, 156, 255);
    }
}
