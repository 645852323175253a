/*
 * Describes the fixed layout of a 144×112 character sheet, giving where each body part's frame
 * sits for each facing, and reads sheet alpha back from the GPU so texels can be tested for
 * opacity. Alpha reads one sheet per readback and caches the result. Warm packs many sheets into
 * shelves of one render texture, so a single readback fills the same cache, and it checks that
 * result once against a single read. Seams builds on the cached alpha by recording each frame
 * row's outermost solid columns, and Across uses them with Beside to map a column onto the
 * neighbouring facing at the same row. Both caches are static and keyed by texture.
 */
using System.Collections.Generic;
using static Core.Enums;
using UnityEngine;
using UnityEngine.Rendering;

namespace Player
{
    /// <summary>
    /// Where each body part sits on a character sheet, and what facing it covers.
    /// </summary>
    public static class SheetLayout
    {
        public const int Width = 144;
        public const int Height = 112;

        public enum Region
        {
            Head,
            Body,
            Foot,
            Hand,
        }

        /// <summary>
        /// Solid indexes alpha with this row length, so any alpha passed to it must come from a
        /// sheet that fits.
        /// </summary>
        public static bool Fits(Texture texture)
        {
            return texture != null && texture.width == Width && texture.height == Height;
        }

        /// <summary>
        /// A frame's rect in the sheet texture, y from the bottom like Unity's.
        /// </summary>
        public static RectInt Frame(Region region, Dir dir)
        {
            // No two frames overlap: heads span y 70–100, bodies 38–68, feet and hands 14–20, and
            // within each band the x ranges are disjoint, so a texel lies in at most one frame.
            switch (region)
            {
                case Region.Head:
                {
                    var x = dir == Dir.Down ? 11 : dir == Dir.Right ? 43 : dir == Dir.Left ? 76 : 107;
                    return new(x, 70, 31, 31);
                }
                case Region.Body:
                {
                    var x = dir == Dir.Down ? 13 : dir == Dir.Right ? 46 : dir == Dir.Left ? 79 : 109;
                    return new(x, 38, 29, 31);
                }
                case Region.Foot:
                {
                    // front and back feet are 6 wide, side feet 7
                    var x = dir == Dir.Down ? 14 : dir == Dir.Right ? 20 : dir == Dir.Left ? 27 : 34;
                    var w = dir == Dir.Right || dir == Dir.Left ? 7 : 6;
                    return new(x, 14, w, 7);
                }
                // For Up and Down this returns a zero-sized rect, which Find skips by its width
                // check and Seams never asks for.
                default:
                {
                    // hands only have side frames
                    return dir switch
                    {
                        Dir.Left  => new(40, 14, 6, 6),
                        Dir.Right => new(46, 14, 6, 6),
                        _         => default,
                    };
                }
            }
        }

        /// <summary>Find the frame containing a texel.</summary>
        public static bool Find(Vector2Int texel, out Region region, out Dir dir)
        {
            // Each texel matches at most one frame, so the first hit found is the only one.
            foreach (var r in Regions)
            foreach (var d in Round)
            {
                var f = Frame(r, d);
                if (f.width > 0 && f.Contains(texel))
                {
                    region = r;
                    dir = d;
                    return true;
                }
            }

            // A miss still has to assign the outs, so callers must check the return value before
            // using them.
            region = Region.Head;
            dir = Dir.Up;
            return false;
        }

        /// <summary>The facing one step round from the given one.</summary>
        public static Dir Beside(Dir dir, bool right)
        {
            // Looks up the facing's index in Round, and a facing not among the first three is
            // taken as index 3, Right. Down is index 0, so right gives Round[1], Left, and not
            // right gives Round[3], Right, because adding 3 mod 4 steps back by one.
            var i = 0;
            while (i < 3 && Round[i] != dir) i++;
            return Round[(i + (right ? 1 : 3)) % 4];
        }

        /// <summary>
        /// Alpha per texel, rows bottom-up. Read off the GPU once per sheet.
        /// </summary>
        public static byte[] Alpha(Texture sheet)
        {
            if (sheet == null) return null;
            if (Alphas.TryGetValue(sheet, out var cached)) return cached;
            // The using scope closes at the end of the method, so it spans the whole readback and
            // the alpha copy.
            using var _ = Environment.BuildTimes.Time("sheet read off the GPU");

            // The sheet is drawn into a temporary ARGB32 target and read from there, since
            // ReadPixels reads from the active render target. The previous active target is put
            // back afterwards.
            var temporary = RenderTexture.GetTemporary(sheet.width, sheet.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            Graphics.Blit(sheet, temporary);
            RenderTexture.active = temporary;
            var texture = new Texture2D(sheet.width, sheet.height, TextureFormat.RGBA32, false);
            texture.ReadPixels(new(0, 0, sheet.width, sheet.height), 0, 0);
            texture.Apply(false);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
            // GetPixels32 gives rows bottom-up, so the alpha array is indexed y * width + x with y
            // counted from the bottom.
            var pixels = texture.GetPixels32();
            Object.Destroy(texture);
            cached = new byte[pixels.Length];
            for (var i = 0; i < pixels.Length; i++) cached[i] = pixels[i].a;
            // Each texture keeps its entry for good, and later calls return the same array
            // instance, so callers must not write to it.
            Alphas[sheet] = cached;
            return cached;
        }

        /// <summary>
        /// Reads many sheets off the GPU in bulk: they are packed into shelves of
        /// one texture, so one readback serves all of them.
        /// </summary>
        public static void Warm(IEnumerable<Texture> sheets)
        {
            // Warming is skipped when there is no graphics device, when basic CopyTexture support
            // is missing, or once the consistency check below has failed.
            if (sheets == null || _warmOff || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
                (SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) == 0) return;
            // At max 2048, 144-wide sheets fit 14 per shelf (2016 texels, while a 15th would need
            // 2160), and 112-tall shelves stack 18 high, so one batch holds 252 standard sheets.
            var max = Mathf.Min(2048, SystemInfo.maxTextureSize);
            var todo = new List<Texture>();
            var taken = new HashSet<Texture>();
            foreach (var sheet in sheets)
            {
                // Sheets that are already cached and duplicates are dropped. Sheets larger than
                // max in either dimension are left for Alpha to read one by one.
                if (sheet == null || Alphas.ContainsKey(sheet)) continue;
                if (!taken.Add(sheet)) continue;
                if (sheet.width <= max && sheet.height <= max) todo.Add(sheet);
            }
            if (todo.Count == 0) return;
            // Tallest first into shelves
            todo.Sort((a, b) => b.height.CompareTo(a.height));

            var placed = new List<(Texture sheet, RectInt at)>();
            var pending = new List<(Texture sheet, byte[] alpha)>();
            // x is the next free column on the current shelf, shelf is that shelf's bottom row,
            // shelfHeight is its tallest sheet so far, and y is the total height used, which sizes
            // the readback.
            int x = 0, shelf = 0, shelfHeight = 0, y = 0;
            foreach (var sheet in todo)
            {
                // A sheet that would cross the right edge opens a new shelf on top of the current
                // one.
                if (x + sheet.width > max)
                {
                    shelf += shelfHeight;
                    x = shelfHeight = 0;
                }
                // If the shelf would cross the top, the batch so far is read back and packing
                // restarts at the origin.
                if (shelf + sheet.height > max)
                {
                    ReadSheets(placed, max, y, pending);
                    placed.Clear();
                    x = shelf = shelfHeight = y = 0;
                }
                placed.Add((sheet, new(x, shelf, sheet.width, sheet.height)));
                x += sheet.width;
                shelfHeight = Mathf.Max(shelfHeight, sheet.height);
                y = Mathf.Max(y, shelf + sheet.height);
            }
            if (placed.Count > 0) ReadSheets(placed, max, y, pending);
            if (pending.Count == 0) return;

            // The packed readback must match the sheets read alone.
            // Checked once per session, on the first sheet.
            if (!_warmChecked)
            {
                // Alpha also caches this sheet from its own single read, so the TryAdd below
                // leaves that entry as it is.
                _warmChecked = true;
                var alone = Alpha(pending[0].sheet);
                if (alone == null || alone.Length != pending[0].alpha.Length ||
                    !System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(alone), pending[0].alpha))
                {
                    // On a mismatch none of the packed results are cached, and every later Warm
                    // returns at once, leaving Alpha to read sheets singly.
                    _warmOff = true;
                    Debug.LogWarning("[Marks] sheets read back together differ from one read alone - warming is off");
                    return;
                }
            }
            // TryAdd keeps any entry cached in the meantime rather than replacing it.
            foreach (var (sheet, alpha) in pending) Alphas.TryAdd(sheet, alpha);
        }
        private static bool _warmChecked, _warmOff;

        /// <summary>Renders one batch into a single RGBA texture and caches each
        /// sheet's alpha slice.</summary>
        private static void ReadSheets(List<(Texture sheet, RectInt at)> placed, int w, int h,
            List<(Texture, byte[])> into)
        {
            // w is the shelf width limit and h is only the height actually used, so the target is
            // no taller than the batch needs.
            var combined = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
                { name = "Marks Warm" };
            combined.Create();
            foreach (var (sheet, at) in placed)
            {
                // Blitting into a temporary of the same size first turns the sheet into ARGB32, so
                // CopyTexture copies between matching formats.
                var scratch = RenderTexture.GetTemporary(at.width, at.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(sheet, scratch);
                Graphics.CopyTexture(scratch, 0, 0, 0, 0, at.width, at.height, combined, 0, 0, at.x, at.y);
                RenderTexture.ReleaseTemporary(scratch);
            }
            var previous = RenderTexture.active;
            RenderTexture.active = combined;
            var readback = new Texture2D(w, h, TextureFormat.RGBA32, false);
            readback.ReadPixels(new(0, 0, w, h), 0, 0);
            RenderTexture.active = previous;
            // Each slice is copied out row by row. Since at.width equals the sheet's width, the
            // slice has the same bottom-up layout that Alpha produces, which the comparison in
            // Warm depends on.
            var all = readback.GetPixelData<Color32>(0);
            foreach (var (sheet, at) in placed)
            {
                var alpha = new byte[at.width * at.height];
                for (var y = 0; y < at.height; y++)
                for (var x = 0; x < at.width; x++)
                    alpha[y * at.width + x] = all[(at.y + y) * w + at.x + x].a;
                into.Add((sheet, alpha));
            }
            // Both textures are freed here, and only the byte arrays outlive the call.
            Object.Destroy(readback);
            combined.Release();
            Object.Destroy(combined);
        }

        /// <summary>Whether a texel of the sheet is opaque.</summary>
        public static bool Solid(byte[] alpha, Vector2Int texel)
        {
            // Texels outside the layout count as not solid, as does a null array. A value above
            // 127 means more than half opaque.
            return alpha != null && texel.x >= 0 && texel.y >= 0 &&
                   texel.x < Width && texel.y < Height &&
                   alpha[texel.y * Width + texel.x] > 127;
        }

        /// <summary>
        /// One sheet's seams: per row of a frame, the outermost solid columns
        /// (bottom-up, like Unity textures).
        /// </summary>
        public static Seams SeamsFor(Texture body)
        {
            if (body == null) return null;
            // The Seams are built once per texture from its cached alpha, and later calls return
            // the same instance.
            if (!SeamsOf.TryGetValue(body, out var seams))
            {
                seams = new Seams(Alpha(body));
                SeamsOf[body] = seams;
            }
            return seams;
        }

        /// <summary>
        /// Round lists the facings in turning order, which Beside steps through. Facings is the
        /// same array instance.
        /// </summary>
        private static readonly Dir[] Round = { Dir.Down, Dir.Left, Dir.Up, Dir.Right };
        public static readonly Dir[] Facings = Round;
        /// <summary>
        /// GetValues yields declaration order (Head, Body, Foot, Hand), which sets Find's search
        /// order.
        /// </summary>
        private static readonly Region[] Regions = (Region[])System.Enum.GetValues(typeof(Region));
        private static readonly Dictionary<Texture, byte[]> Alphas = new();
        private static readonly Dictionary<Texture, Seams> SeamsOf = new();

        /// <summary>Outermost solid columns per row of Head, Body and Foot for
        /// each facing; -1 where a row is empty.</summary>
        public class Seams
        {
            public Seams(byte[] alpha)
            {
                // Hands are left out, so Row and Across report false for them.
                foreach (var region in new[] { Region.Head, Region.Body, Region.Foot })
                foreach (var dir in Round)
                {
                    var frame = Frame(region, dir);
                    var row = new Vector2Int[frame.height];
                    for (var y = 0; y < frame.height; y++)
                    {
                        // (-1, -1) marks an empty row. Otherwise x holds the leftmost solid column
                        // and y the rightmost, both relative to the frame's left edge: scanning
                        // left to right sets x once and keeps moving y.
                        row[y] = new Vector2Int(-1, -1);
                        for (var x = 0; x < frame.width; x++)
                            if (Solid(alpha, new(frame.x + x, frame.y + y)))
                            {
                                if (row[y].x < 0) row[y].x = x;
                                row[y].y = x;
                            }
                    }
                    _rows[(region, dir)] = row;
                }
            }

            /// <summary>Row's outermost solid columns within the frame; none -> false.</summary>
            public bool Row(Region region, Dir dir, int row, out int left, out int right)
            {
                left = right = -1;
                // Returns false for a region with no entries, such as Hand, or for a row outside
                // the frame.
                if (!_rows.TryGetValue((region, dir), out var rows) || row < 0 || row >= rows.Length) return false;
                if (rows[row].x < 0) return false;
                left = rows[row].x;
                right = rows[row].y;
                return true;
            }

            /// <summary>First row with anything in it; 0 when empty.</summary>
            public int Bottom(Region region, Dir dir)
            {
                // Bottom returns 0 both for an empty frame and for a frame whose lowest row is
                // solid, so the value alone does not tell these apart.
                if (!_rows.TryGetValue((region, dir), out var rows)) return 0;
                for (var y = 0; y < rows.Length; y++)
                    if (rows[y].x >= 0) return y;
                return 0;
            }

            /// <summary>
            /// The neighbouring facing's column at the same row that covers the
            /// same fraction of the row's band. Hands have no seams.
            /// </summary>
            public bool Across(Region region, Dir dir, int x, int row, out Dir other, out int otherX)
            {
                other = dir;
                otherX = -1;
                if (region == Region.Hand || !Row(region, dir, row, out var left, out var right)) return false;
                // The row's band is split at its midpoint. An x at or right of the midpoint steps
                // to Beside(dir, true), and any other x steps to Beside(dir, false).
                var middle = (left + right) * 0.5f;
                var rightSide = x >= middle;
                other = Beside(dir, rightSide);
                if (!Row(region, other, row, out var otherLeft, out var otherRight)) return false;
                var otherMiddle = (otherLeft + otherRight) * 0.5f;
                // t is how far x lies across its half, and that half maps onto the opposite half
                // of the neighbour's band. Max(0.5) avoids dividing by zero when a half has no
                // width. For example, left 4 and right 20 give middle 12, and x 16 gives t 0.5; a
                // neighbour band from 6 to 18 has middle 12, so otherX is Lerp(6, 12, 0.5) = 9.
                var t = rightSide
                    ? Mathf.Clamp01((x - middle) / Mathf.Max(0.5f, right - middle))
                    : Mathf.Clamp01((x - left) / Mathf.Max(0.5f, middle - left));
                otherX = Mathf.RoundToInt(rightSide
                    ? Mathf.Lerp(otherLeft, otherMiddle, t)
                    : Mathf.Lerp(otherMiddle, otherRight, t));
                return true;
            }

            /// <summary>
            /// Keyed by region and facing, with one entry per frame row, bottom-up.
            /// </summary>
            private readonly Dictionary<(Region, Dir), Vector2Int[]> _rows = new();
        }
    }
}
