/*
 * Rasterises a horse built from blobs into a HorsePicture of colour, encoded-normal, depth and
 * mask buffers. Prepare rotates each blob by yaw, projects it with an oblique squash, and derives
 * the pixel box and per-pixel constants as a PaintSetup. HorseRays samples each cell coarsely,
 * then finely, and Resolve turns the reduced samples into pixels. Scratch keeps reusable buffers
 * and a flattened colour ramp between calls. Each picture records the rectangle it last painted,
 * so the next Resolve can clear it.
 */
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// Every per-pixel array is width*height long and indexed y*width+x; a depth of float.MaxValue
    /// marks an empty pixel.
    /// </summary>
    public sealed class HorsePicture
    {
        public int width;
        public int height;
        public Color32[] colour;
        public Color32[] normal;
        public float[] depth;
        public bool[] solid;
        public bool[] trunk;
        public Vector2 pivot;
        public int version;
        /// <summary>
        /// The last painted rectangle, max-exclusive. The MaxValue defaults make the first Resolve
        /// clear the whole picture, because Empty clips to width and height.
        /// </summary>
        public int paintedX0;
        public int paintedY0;
        public int paintedX1 = int.MaxValue;
        public int paintedY1 = int.MaxValue;
    }
    public sealed class Tones
    {
        public Color32[] colours;
        public float[] steps;
        /// <summary>
        /// Counts the thresholds that light meets, stopping at the first one it misses, then clamps
        /// to the last colour. Example: with steps {0.5, 0.8} and three colours, light 0.6 gives
        /// colours[1] and light 0.9 gives colours[2].
        /// </summary>
        public int Index(float light)
        {
            int step = 0;
            while (step < steps.Length && light >= steps[step]) step++;
            return Mathf.Min(step, colours.Length - 1);
        }
        public Color32 At(float light) => colours[Index(light)];
    }
    public sealed class HorseColours
    {
        public const int Kinds = 48;
        public readonly Tones[] tones = new Tones[Kinds];
        public Color32 outline;
        public Color32 outlineLit;
        /// <summary>
        /// The byte value of stuff must be below Kinds; a kind with no tones falls back to slot 0.
        /// </summary>
        public Tones Of(Stuff stuff) => tones[(byte)stuff] ?? tones[0];
    }
    public static partial class HorsePainter
    {
        /// <summary>
        /// sqrt(1 + Squash²) is the on-screen half-height of a unit sphere, since screen y adds
        /// Squash times depth.
        /// </summary>
        private static readonly float Tall = Mathf.Sqrt(1.16f);
        /// <summary>
        /// Up and Toward are perpendicular (0.4 - 0.4 = 0); Bump uses them as the encoded y and z
        /// axes.
        /// </summary>
        internal static readonly Vector3 Up = new Vector3(0, 1, 0.4f).normalized;
        internal static readonly Vector3 Toward = new Vector3(0, 0.4f, -1f).normalized;
        public static readonly Vector3 Light = new Vector3(-0.3f, 1f + 0.3f / Tall, -0.75f / Tall).normalized;

        public const float Squash = 0.4f;
        public const float Ambient = 0.4f;
        public const int Ramps = 192;

        /// <summary>
        /// Rotates about the vertical axis by yaw, then lifts each point by Squash times its depth.
        /// Example at yaw 0: (1, 2, 3) maps to (1, 3.2) with depth 3.
        /// </summary>
        public static Vector2 Project(Vector3 local, float yaw, out float depth)
        {
            float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw);
            float across = local.x * c - local.z * s;
            depth = local.x * s + local.z * c;
            return new Vector2(across, local.y + Squash * depth);
        }
        public static Vector2 Project(Vector3 local, float yaw) => Project(local, yaw, out _);
        public static Vector3 Seen(Vector3 local, float yaw)
        {
            float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw);
            return new Vector3(local.x * c - local.z * s, local.y, local.x * s + local.z * c);
        }
        /// <summary>
        /// The facing term spans 0.18 to 1. The height factor then runs from 0.85 at height 0.13 or
        /// below to 1 at 0.9 or above. The result is lifted above Ambient, so a surface facing away
        /// at ground level gives about 0.49.
        /// </summary>
        public static float Lit(Vector3 normal, float height)
        {
            float match = Mathf.Clamp01(Vector3.Dot(normal, Light)) * 0.82f + 0.18f;
            match *= 0.85f + 0.15f * Mathf.Clamp01((height - 0.13f) / 0.77f);
            return Ambient + (1f - Ambient) * match;
        }
        public static Color32 Bump(Vector3 n) => Bump(n, Up, Toward);
        /// <summary>
        /// Re-expresses n on x, Up and Toward, drops any part pointing against Toward, and
        /// renormalises. Each axis is then packed from -1..1 into 0..255, where 0 packs to 127.
        /// </summary>
        private static Color32 Bump(Vector3 n, Vector3 up, Vector3 toward)
        {
            var v = new Vector3(n.x, Vector3.Dot(n, up), Mathf.Max(0f, Vector3.Dot(n, toward))).normalized;
            return new Color32((byte)(v.x * 127.5f + 127.5f), (byte)(v.y * 127.5f + 127.5f), (byte)(v.z * 127.5f + 127.5f), 255);
        }
        public sealed class Scratch
        {
            public int shadeCount;
            public int stepCount;
            public Color32 outline;
            public Color32 outlineLit;
            private HorseColours _ramped;
            /// <summary>
            /// These 128-entry arrays match the blob cap in Prepare.
            /// </summary>
            public Vector4[] boxes = new Vector4[128];
            public Vector3[] middles = new Vector3[128];
            public float[] reaches = new float[128];
            public HorseShape.Blob[] blobs = new HorseShape.Blob[128];
            /// <summary>
            /// Grows to 1.5 times the request when too small and never shrinks. Growth replaces
            /// every buffer, so old contents are lost; for example, 1000 cells on empty buffers
            /// allocates 1500.
            /// </summary>
            public void Fit(int cells)
            {
                if (filled.Length >= cells) return;
                cells = cells * 3 / 2;
                filled = new bool[cells]; was = new bool[cells];
                depth = new float[cells]; light = new float[cells];
                stuff = new Stuff[cells]; normal = new Vector3[cells]; part = new int[cells];
            }
            public bool[] filled = new bool[0];
            public bool[] was = new bool[0];
            public float[] depth = new float[0];
            public float[] light = new float[0];
            public Stuff[] stuff = new Stuff[0];
            public Vector3[] normal = new Vector3[0];
            public int[] part = new int[0];
            public Spotted[] spots = new Spotted[4];
            /// <summary>
            /// Holds four ints per kind (shade offset, shade count, step offset, step count) into
            /// shades and steps; 48 kinds × 4 = Ramps.
            /// </summary>
            public readonly int[] ramps = new int[Ramps];
            public Color32[] shades = new Color32[0];
            public float[] steps = new float[0];
            /// <summary>
            /// The result is cached by reference, so edits to an already-ramped HorseColours are
            /// not picked up. The first pass sizes the flat arrays, and the second copies each
            /// kind's tones and records where they start.
            /// </summary>
            public void Ramp(HorseColours colours)
            {
                if (ReferenceEquals(colours, _ramped)) return;
                _ramped = colours;
                shadeCount = stepCount = 0;
                for (int i = 0; i < HorseColours.Kinds; i++)
                {
                    var tone = colours.Of((Stuff)(byte)i);
                    shadeCount += tone != null ? tone.colours.Length : 0;
                    stepCount += tone != null ? tone.steps.Length : 0;
                }
                if (shades.Length < shadeCount) shades = new Color32[shadeCount];
                if (steps.Length < stepCount) steps = new float[stepCount];
                int shade = 0, step = 0;
                for (int i = 0; i < HorseColours.Kinds; i++)
                {
                    var tone = colours.Of((Stuff)(byte)i);
                    // These locals shadow the fields, hence this.shades and this.steps below.
                    int shades = tone != null ? tone.colours.Length : 0;
                    int steps = tone != null ? tone.steps.Length : 0;
                    ramps[i * 4] = shade;
                    ramps[i * 4 + 1] = shades;
                    ramps[i * 4 + 2] = step;
                    ramps[i * 4 + 3] = steps;
                    if (shades > 0) System.Array.Copy(tone.colours, 0, this.shades, shade, shades);
                    if (steps > 0) System.Array.Copy(tone.steps, 0, this.steps, step, steps);
                    shade += shades; step += steps;
                }
                outline = colours.outline;
                outlineLit = colours.outlineLit;
            }
        }
        public struct Spotted
        {
            public int x;
            public int y;
            public float limit;
            public Stuff stuff;
        }
        /// <summary>
        /// Blob centres are moved by the carriage. Reaches are widened by 0.03 while carrying and
        /// by any armour swelling. Each projected box is reach wide and reach*Tall high. The pixel
        /// bounds get a 2-pixel margin and, given a canvas, are clipped to it around canvasPivot.
        /// </summary>
        public static PaintSetup Prepare(HorseShape shape, float yaw, float scale, int sub, Scratch scratch, int canvasWidth = 0, int canvasHeight = 0, Vector2 canvasPivot = default)
        {
            int blobs = Mathf.Min(shape.blobs.Count, 128);
            float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw);
            var carry = shape.carriage;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < blobs; i++)
            {
                var blob = shape.blobs[i];
                scratch.blobs[i] = blob;
                scratch.middles[i] = carry.To(blob.middle);
                scratch.reaches[i] = blob.reach + (carry.on ? 0.03f : 0f) + (shape.marking.armour.on ? Marking.Swells(shape.marking.armour, blob.part) : 0f);
                var p = Project(scratch.middles[i], yaw);
                float r = scratch.reaches[i];
                scratch.boxes[i] = new Vector4(p.x - r, p.y - r * Tall, p.x + r, p.y + r * Tall);
                minX = Mathf.Min(minX, scratch.boxes[i].x); minY = Mathf.Min(minY, scratch.boxes[i].y);
                maxX = Mathf.Max(maxX, scratch.boxes[i].z); maxY = Mathf.Max(maxY, scratch.boxes[i].w);
            }
            // Example at scale 10: minX -1.2 and maxX 1.5 give px0 -14 and px1 17, so w is 31.
            int px0 = Mathf.FloorToInt(minX * scale) - 2, py0 = Mathf.FloorToInt(minY * scale) - 2;
            int px1 = Mathf.CeilToInt(maxX * scale) + 2, py1 = Mathf.CeilToInt(maxY * scale) + 2;
            if (canvasWidth > 0)
            {
                px0 = Mathf.Max(px0, -Mathf.RoundToInt(canvasPivot.x));
                py0 = Mathf.Max(py0, -Mathf.RoundToInt(canvasPivot.y));
                px1 = Mathf.Min(px1, canvasWidth - Mathf.RoundToInt(canvasPivot.x));
                py1 = Mathf.Min(py1, canvasHeight - Mathf.RoundToInt(canvasPivot.y));
            }
            // Clipping to a canvas can invert the bounds, so sizes floor at zero.
            int width = Mathf.Max(0, px1 - px0), height = Mathf.Max(0, py1 - py0);
            // Distances are divided by scale so they stay fixed in pixels; at scale 20, half is
            // 0.025. dir has length 1 because s² + c² + Squash² = Tall².
            return new PaintSetup
            {
                x0 = px0, y0 = py0, w = width, h = height, sub = sub, blobs = blobs,
                scale = scale, c = c, s = s, dir = new Vector3(s, -Squash, c) / Tall,
                light = Light, start = -(maxX - minX + maxY - minY) - 1f,
                hitAt = 0.05f / scale, least = 0.02f / scale, across = 0.35f / scale, half = 0.5f / scale,
                ground = shape.ground, span = shape.span, carry = carry, marking = shape.marking,
            };
        }
        /// <summary>
        /// Allocates everything fresh. The pivot (-x0, -y0) makes Resolve's x0 and y0 both zero.
        /// </summary>
        public static HorsePicture Paint(HorseShape shape, float yaw, float scale, HorseColours colours, int sub = 4)
        {
            var scratch = new Scratch();
            var u = Prepare(shape, yaw, scale, sub, scratch);
            int cells = u.w * u.h, squares = sub * sub;
            var coarse = new float[cells];
            var samples = new RaySample[squares];
            var pixels = new RayPixel[cells];
            var blobs = new System.ReadOnlySpan<HorseShape.Blob>(scratch.blobs);
            // Every coarse value must exist before the fine pass, because Fine receives the whole
            // coarse array.
            for (int cell = 0; cell < cells; cell++)
                coarse[cell] = HorseRays.Coarse(cell, in u, blobs, scratch.boxes, scratch.middles, scratch.reaches);
            for (int cell = 0; cell < cells; cell++)
            {
                // samples is shared across cells, so each cell is reduced before the next one
                // overwrites it.
                HorseRays.Fine(cell, in u, blobs, scratch.boxes, scratch.middles, scratch.reaches, coarse, samples);
                pixels[cell] = HorseRays.Reduce(samples);
            }
            var into = new HorsePicture
            {
                width = u.w, height = u.h,
                colour = new Color32[cells], normal = new Color32[cells], depth = new float[cells],
                solid = new bool[cells], trunk = new bool[cells],
                pivot = new Vector2(-u.x0, -u.y0)
            };
            Resolve(in u, pixels, shape, yaw, colours, into, scratch);
            return into;
        }
        /// <summary>
        /// Keeps spots whose centre falls inside the box and whose view-space facing scores at
        /// least 0.2 against look. When full, into grows to count*2+4; entries past the returned
        /// count are leftovers. limit is the spot's depth minus twice its size and one pixel.
        /// </summary>
        public static int Spots(in PaintSetup u, HorseShape shape, float yaw, ref Spotted[] into)
        {
            var look = new Vector3(0f, Squash, -1f).normalized;
            var carry = shape.carriage;
            float scale = u.scale;
            int count = 0;
            foreach (var spot in shape.spots)
            {
                var point = carry.To(spot.at);
                var p = Project(point, yaw, out float point_depth) * scale;
                int x = Mathf.FloorToInt(p.x) - u.x0, y = Mathf.FloorToInt(p.y) - u.y0;
                if (x < 0 || y < 0 || x >= u.w || y >= u.h) continue;
                if (Vector3.Dot(Seen(carry.Way(spot.at, spot.facing), yaw), look) < 0.2f) continue;
                if (count == into.Length) System.Array.Resize(ref into, count * 2 + 4);
                into[count++] = new Spotted { x = x, y = y, limit = point_depth - spot.size * 2f - 1f / scale, stuff = spot.stuff };
            }
            return count;
        }
        /// <summary>
        /// The previous rectangle is cleared before the new one is recorded, so pixels from an
        /// earlier pose outside the new box do not linger. x0 and y0 place setup pixel 0 through
        /// the pivot. The scratch buffers cover only the u.w × u.h box.
        /// </summary>
        public static void Resolve(in PaintSetup u, System.ReadOnlySpan<RayPixel> pixels, HorseShape shape, float yaw, HorseColours colours, HorsePicture into, Scratch scratch)
        {
            into.version++;
            scratch.Fit(u.w * u.h);
            scratch.Ramp(colours);
            int spots = Spots(u, shape, yaw, ref scratch.spots);
            int x0 = u.x0 + Mathf.RoundToInt(into.pivot.x), y0 = u.y0 + Mathf.RoundToInt(into.pivot.y);
            Empty(into, into.paintedX0, into.paintedY0, into.paintedX1, into.paintedY1);
            Empty(into, x0, y0, x0 + u.w, y0 + u.h);
            into.paintedX0 = x0; into.paintedY0 = y0;
            into.paintedX1 = x0 + u.w; into.paintedY1 = y0 + u.h;
            Resolve(in u, pixels, new System.ReadOnlySpan<Spotted>(scratch.spots, 0, spots), scratch.ramps, scratch.shades, scratch.steps,
                scratch.outline, scratch.outlineLit, Up, Toward, x0, y0, into.width, into.height,
                into.colour, into.normal, into.depth, into.solid, into.trunk, scratch.filled, scratch.was, scratch.depth, scratch.light, scratch.stuff, scratch.normal, scratch.part);
        }
        /// <summary>
        /// The output spans hold only rows y0 to y1 of a picture pw wide, with row y0 at index 0.
        /// The band is emptied first, then oy is shifted by -y0 to land the setup's rows inside it.
        /// </summary>
        public static void ResolveRows(in PaintSetup u, System.ReadOnlySpan<RayPixel> pixels, System.ReadOnlySpan<Spotted> spots, System.ReadOnlySpan<int> ramps, System.ReadOnlySpan<Color32> shades, System.ReadOnlySpan<float> steps, Color32 outline, Color32 outlineLit, Vector3 up, Vector3 toward, int ox, int oy, int pw, int y0, int y1, System.Span<Color32> colour, System.Span<Color32> normal, System.Span<float> depth, System.Span<bool> solid, System.Span<bool> trunk, System.Span<bool> filled, System.Span<bool> was, System.Span<float> depthOf, System.Span<float> lightOf, System.Span<Stuff> stuffOf, System.Span<Vector3> normalOf, System.Span<int> partOf)
        {
            for (int empty = 0, at = (y1 - y0) * pw; empty < at; empty++)
            {
                colour[empty] = default; normal[empty] = default; depth[empty] = float.MaxValue; solid[empty] = false; trunk[empty] = false;
            }
            Resolve(in u, pixels, spots, ramps, shades, steps, outline, outlineLit, up, toward, ox, oy - y0, pw, y1 - y0,
                colour, normal, depth, solid, trunk, filled, was, depthOf, lightOf, stuffOf, normalOf, partOf);
        }
        /// <summary>
        /// After clipping, zero width returns early and zero height just skips the loop.
        /// </summary>
        private static void Empty(HorsePicture into, int x0, int y0, int x1, int y1)
        {
            int w = into.width, h = into.height;
            x0 = Mathf.Max(x0, 0); y0 = Mathf.Max(y0, 0);
            x1 = Mathf.Min(x1, w); y1 = Mathf.Min(y1, h);
            int span = x1 - x0;
            if (span <= 0) return;
            for (int y = y0; y < y1; y++)
            {
                int at = y * w + x0;
                System.Array.Clear(into.colour, at, span);
                System.Array.Clear(into.normal, at, span);
                System.Array.Clear(into.solid, at, span);
                System.Array.Clear(into.trunk, at, span);
                for (int fill = at; fill < at + span; fill++) into.depth[fill] = float.MaxValue;
            }
        }
        /// <summary>
        /// Returns float.MaxValue when no 4-neighbour is filled.
        /// </summary>
        private static float Nearest(System.Span<float> depth, System.Span<bool> filled, int w, int h, int x, int y)
        {
            float nearest = float.MaxValue;
            for (int d = 0; d < 4; d++)
            {
                int nx = x + (d == 0 ? -1 : d == 1 ? 1 : 0), ny = y + (d == 2 ? -1 : d == 3 ? 1 : 0);
                if (nx >= 0 && ny >= 0 && nx < w && ny < h && filled[ny * w + nx]) nearest = Mathf.Min(nearest, depth[ny * w + nx]);
            }
            return nearest;
        }
        /// <summary>
        /// Part 5 covers anything except another 5. An armour part with worn stuff covers other
        /// parts except 5, and covers armour parts only with a lower number.
        /// </summary>
        private static bool Over(int part, Stuff stuff, int under)
        {
            if (part == 5) return under != 5;
            return HorseArmour.Is(part) && Marking.Worn(stuff) && under != 5 && (!HorseArmour.Is(under) || part > under);
        }
        /// <summary>
        /// Returns whether any 4-neighbour is filled. The lit outline is chosen only when filled
        /// neighbours lie at y-1 or x+1 and none lie at y+1 or x-1.
        /// </summary>
        private static bool Rim(System.Span<bool> filled, int w, int h, int x, int y, Color32 outline, Color32 outlineLit, out Color32 rim)
        {
            bool up = In(filled, w, h, x, y - 1), down = In(filled, w, h, x, y + 1), left = In(filled, w, h, x - 1, y), right = In(filled, w, h, x + 1, y);
            rim = (up || right) && !(down || left) ? outlineLit : outline;
            return up || down || left || right;
        }
        private static bool In(System.Span<bool> filled, int w, int h, int px, int py) => px >= 0 && py >= 0 && px < w && py < h && filled[py * w + px];
        /// <summary>
        /// Reads from the snapshot in was, so changes made during the pass do not cascade. A filled
        /// pixel with at most one filled pixel among its eight neighbours is cleared. An empty
        /// pixel with at least three filled edge neighbours takes its attributes from the nearest
        /// one; for example, edge depths 5, 3 and 4 give depth 3.
        /// </summary>
        private static void Tidy(System.Span<bool> filled, System.Span<bool> was, System.Span<float> depth, System.Span<float> light, System.Span<Stuff> stuff, System.Span<Vector3> normal, System.Span<int> part, int w, int h)
        {
            for (int i = 0; i < w * h; i++) was[i] = filled[i];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int around = 0, across = 0, best = -1; float far = float.MaxValue;
                    for (int j = -1; j <= 1; j++)
                        for (int i = -1; i <= 1; i++)
                        {
                            if (i == 0 && j == 0 || x + i < 0 || y + j < 0 || x + i >= w || y + j >= h || !was[(y + j) * w + x + i]) continue;
                            around++;
                            if (i == 0 || j == 0) { across++; int k = (y + j) * w + x + i; if (depth[k] < far) { far = depth[k]; best = k; } }
                        }
                    int index = y * w + x;
                    if (was[index] && around <= 1) { filled[index] = false; depth[index] = float.MaxValue; }
                    else if (!was[index] && across >= 3 && best >= 0) { filled[index] = true; depth[index] = far; light[index] = light[best]; stuff[index] = stuff[best]; normal[index] = normal[best]; part[index] = part[best]; }
                }
        }
    }
}
