using System;
using Unity.Mathematics;
using UnityEngine;

namespace Animals
{
    public static partial class HorseRays
    {
        /// <summary>
        /// One cell's rays, sub by sub across it: each traced from where the coarse pass says the shape
        /// can begin, and where it meets the shape, what is there - how far back, how lit, which way it
        /// faces, the stuff showing and the part. Four at a time when `four` is set.
        /// </summary>
        static void Sample(int index, in PaintSetup u,
            ReadOnlySpan<HorseShape.Blob> all, ReadOnlySpan<Vector4> boxes,
            ReadOnlySpan<Vector3> middles, ReadOnlySpan<float> reaches, ReadOnlySpan<float> coarse,
            Span<RaySample> samples, bool four)
        {
            int x = index % u.w, y = index / u.w;
            int sub = Mathf.Max(1, u.sub), count = Mathf.Min(sub * sub, samples.Length);

            // The nearest any centre ray round the cell met the shape: a ray inside the cell meets it
            // no nearer than a little before that. With none met round it, the cell is empty.
            float nearest = float.MaxValue;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                {
                    int cx = x + dx, cy = y + dy;
                    if (cx < 0 || cy < 0 || cx >= u.w || cy >= u.h) continue;
                    nearest = Mathf.Min(nearest, coarse[cx + cy * u.w]);
                }
            for (int i = 0; i < count; i++) samples[i] = default;
            if (nearest == float.MaxValue) return;
            float from = Mathf.Max(0f, nearest - u.across * 4f);

            float cellX = (u.x0 + x + 0.5f) / u.scale, cellY = (u.y0 + y + 0.5f) / u.scale;
            Span<byte> near = stackalloc byte[MostBlobs];
            int n = Near(boxes, u.blobs, cellX, cellY, u.half, near);
            if (n == 0) return;
            int parts = Parts(all, near, n);

            Span<Vector3> origins = stackalloc Vector3[4];
            Span<float> along = stackalloc float[4];
            for (int i = 0; i < count; i += four ? 4 : 1)
            {
                int lanes = four ? Mathf.Min(4, count - i) : 1;
                for (int l = 0; l < lanes; l++)
                {
                    int k = i + l;
                    float lx = (u.x0 + x + ((k % sub) + 0.5f) / sub) / u.scale;
                    float ly = (u.y0 + y + ((k / sub) + 0.5f) / sub) / u.scale;
                    origins[l] = Origin(lx, ly, u.start, u.c, u.s);
                }

                if (four)
                    Trace4(all, middles, reaches, in u, near, n, parts, origins.Slice(0, lanes), along, from);
                else
                    along[0] = Trace(all, middles, reaches, in u.carry, in u.marking, near, n, parts, origins[0], u.dir, from, u.hitAt, u.least);

                for (int l = 0; l < lanes; l++)
                    samples[i + l] = Met(all, in u, near, n, parts, origins[l], along[l]);
            }
        }

        /// <summary> What one ray found where it met the shape at `t` along it, or nothing for a miss. </summary>
        static RaySample Met(ReadOnlySpan<HorseShape.Blob> all, in PaintSetup u, ReadOnlySpan<byte> near, int n, int parts,
            Vector3 origin, float t)
        {
            if (t == float.MaxValue) return default;

            Vector3 p = origin + u.dir * t;
            Vector3 normal = Normal(all, in u.carry, in u.marking, near, n, parts, p, u.half * 0.5f);
            Vector3 local = u.carry.From(p);

            int which = Nearest(all, near, n, local, out _, out _, out _, out _, out _, out _, out _);
            ref readonly HorseShape.Blob blob = ref all[which];
            Stuff stuff = Marking.Paint(in u.marking, local, normal, blob.part, blob.stuff);

            float light = Lit(normal, local.y, u.light);
            if (Shiny(stuff)) light = Polished(light, normal, u.light);

            return new RaySample
            {
                hit = true,
                back = t,
                light = light,
                normal = Seen(normal, u.c, u.s),
                stuff = stuff,
                part = blob.part,
            };
        }

        /// <summary>
        /// The field at four points at once, on the lanes that are on: the same arithmetic as Field, so a
        /// four-wide trace meets the surface where the one-wide does. Armour's running totals are kept lane
        /// by lane through the scalar field.
        /// </summary>
        static float4 Field4(ReadOnlySpan<HorseShape.Blob> all, in Carriage carry, in Marking m,
            ReadOnlySpan<byte> near, int n, int parts, float4 x, float4 y, float4 z, bool4 on)
        {
            if (m.armour.on)
            {
                float4 each = 1e9f;
                for (int l = 0; l < 4; l++)
                    if (on[l]) each[l] = Armoured(all, in carry, in m, near, n, parts, new Vector3(x[l], y[l], z[l]));
                return each;
            }

            float4 floor = -y;                             // the ground is y = 0
            Straight(in carry, ref x, ref y, ref z, on);
            float4 d = 1e9f;
            for (int k = 0; k < n; k++)
            {
                ref readonly HorseShape.Blob b = ref all[near[k]];
                d = Melt(d, Distance(in b, x, y, z), b.blend);
            }
            return carry.clip ? Max(d, floor) : d;
        }

        /// <summary>
        /// A cell's samples made one pixel: filled where at least half its rays met the shape, the nearest
        /// depth, the light and facing averaged over what was met, and the stuff most of them showed - a
        /// small stuff (an eye, a strap, a rivet) winning wherever any ray found it, so fine work is not
        /// lost between the rays.
        /// </summary>
        public static RayPixel Reduce(ReadOnlySpan<RaySample> samples)
        {
            int hits = 0;
            float depth = float.MaxValue, light = 0f;
            Vector3 normal = Vector3.zero;
            for (int i = 0; i < samples.Length; i++)
            {
                if (!samples[i].hit) continue;
                hits++;
                depth = Mathf.Min(depth, samples[i].back);
                light += samples[i].light;
                normal += samples[i].normal;
            }
            if (hits == 0 || hits * 2 < samples.Length) return new RayPixel { depth = float.MaxValue };

            int best = -1, bestCount = 0;
            bool smallFound = false;
            for (int i = 0; i < samples.Length; i++)
            {
                if (!samples[i].hit) continue;
                bool small = Small(samples[i].stuff);
                if (smallFound && !small) continue;
                int same = 0;
                for (int j = 0; j < samples.Length; j++)
                    if (samples[j].hit && samples[j].stuff == samples[i].stuff) same++;
                if ((small && !smallFound) || same > bestCount)
                {
                    best = i;
                    bestCount = same;
                    smallFound |= small;
                }
            }

            return new RayPixel
            {
                filled = true,
                depth = depth,
                light = light / hits,
                normal = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up,
                stuff = samples[best].stuff,
                part = samples[best].part,
            };
        }
    }
}
