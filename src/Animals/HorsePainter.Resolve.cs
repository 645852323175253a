using UnityEngine;

namespace Animals
{
    public static partial class HorsePainter
    {
        /// <summary>
        /// The rays' pixels made into the picture: tidied of stray pixels and pinholes, the spots laid
        /// where they are not hidden, each filled pixel shaded from its stuff's ramp by its light with its
        /// facing as a bump, a line where a covering piece (a plate, the rider's part) lies over what is
        /// beneath, and the outline round the whole. Cell (x, y) lands on picture pixel (ox + x, oy + y);
        /// only pixels inside pw by ph are written.
        /// </summary>
        private static void Resolve(in PaintSetup u, System.ReadOnlySpan<RayPixel> pixels, System.ReadOnlySpan<Spotted> spots,
            System.ReadOnlySpan<int> ramps, System.ReadOnlySpan<Color32> shades, System.ReadOnlySpan<float> steps,
            Color32 outline, Color32 outlineLit, Vector3 up, Vector3 toward, int ox, int oy, int pw, int ph,
            System.Span<Color32> colour, System.Span<Color32> normal, System.Span<float> depth, System.Span<bool> solid,
            System.Span<bool> trunk, System.Span<bool> filled, System.Span<bool> was, System.Span<float> depthOf,
            System.Span<float> lightOf, System.Span<Stuff> stuffOf, System.Span<Vector3> normalOf, System.Span<int> partOf)
        {
            int w = u.w, h = u.h, cells = w * h;
            for (int i = 0; i < cells; i++)
            {
                RayPixel p = pixels[i];
                filled[i] = p.filled;
                depthOf[i] = p.filled ? p.depth : float.MaxValue;
                lightOf[i] = p.light;
                stuffOf[i] = p.stuff;
                normalOf[i] = p.normal;
                partOf[i] = p.part;
            }

            Tidy(filled, was, depthOf, lightOf, stuffOf, normalOf, partOf, w, h);

            // A spot shows only where the surface there is no nearer than the spot itself.
            foreach (Spotted spot in spots)
            {
                if (spot.x < 0 || spot.y < 0 || spot.x >= w || spot.y >= h) continue;
                int at = spot.y * w + spot.x;
                if (filled[at] && depthOf[at] >= spot.limit) stuffOf[at] = spot.stuff;
            }

            for (int y = 0; y < h; y++)
            {
                int py = oy + y;
                if (py < 0 || py >= ph) continue;
                for (int x = 0; x < w; x++)
                {
                    int px = ox + x;
                    if (px < 0 || px >= pw) continue;
                    int i = y * w + x, o = py * pw + px;

                    if (filled[i])
                    {
                        colour[o] = Covered(filled, depthOf, stuffOf, partOf, w, h, x, y)
                            ? outline
                            : Shade(ramps, shades, steps, stuffOf[i], lightOf[i]);
                        normal[o] = Bump(normalOf[i], up, toward);
                        depth[o] = depthOf[i];
                        solid[o] = true;
                        trunk[o] = partOf[i] == 0;
                    }
                    else if (Rim(filled, w, h, x, y, outline, outlineLit, out Color32 rim))
                    {
                        colour[o] = rim;
                        // The rim faces the viewer and sits at the depth of what it rims.
                        normal[o] = new Color32(128, 128, 255, 255);
                        depth[o] = Nearest(depthOf, filled, w, h, x, y);
                        solid[o] = true;
                        trunk[o] = false;
                    }
                }
            }
        }

        /// <summary> A stuff's colour at a light, from its ramp: the steps the light reaches, up to its last colour. </summary>
        private static Color32 Shade(System.ReadOnlySpan<int> ramps, System.ReadOnlySpan<Color32> shades, System.ReadOnlySpan<float> steps,
            Stuff stuff, float light)
        {
            int kind = (byte)stuff < HorseColours.Kinds ? (byte)stuff : 0;
            int start = ramps[kind * 4], count = ramps[kind * 4 + 1], stepAt = ramps[kind * 4 + 2], stepCount = ramps[kind * 4 + 3];
            if (count == 0) return default;
            int step = 0;
            while (step < stepCount && light >= steps[stepAt + step]) step++;
            return shades[start + Mathf.Min(step, count - 1)];
        }

        /// <summary> Whether a side neighbour nearer than this pixel is a piece lying over it - the line along a covering piece's edge. </summary>
        private static bool Covered(System.Span<bool> filled, System.Span<float> depth, System.Span<Stuff> stuff, System.Span<int> part,
            int w, int h, int x, int y)
        {
            int i = y * w + x;
            for (int d = 0; d < 4; d++)
            {
                int nx = x + (d == 0 ? -1 : d == 1 ? 1 : 0), ny = y + (d == 2 ? -1 : d == 3 ? 1 : 0);
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                int n = ny * w + nx;
                if (filled[n] && depth[n] < depth[i] && part[n] != part[i] && Over(part[n], stuff[n], part[i])) return true;
            }
            return false;
        }
    }
}
