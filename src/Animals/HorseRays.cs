/*
 * Finds where a view ray first meets a horse built from blobs (ellipsoids and squashed round cones
 * blended by Melt), then gives normals, part masks and lighting for it. For each cell, Near keeps
 * the blobs whose screen box holds the point, and Trace brackets the ray with those blobs'
 * bounding spheres. Inside that bracket it sphere-traces the field. Field, or Armoured when armour
 * is on, builds that field from the same running totals the paint uses. Trace4 and the float4
 * helpers repeat the scalar arithmetic on four rays at once, so both paths land on the same
 * surface. Nearest, Facing, Normal, Polished and Lit supply what a hit point needs for shading.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Animals
{
    public static partial class HorseRays
    {
        /// <summary>
        /// Near stores blob indices as bytes in a buffer of this size, so at most 128 blobs can be
        /// indexed. Trace and Trace4 also reuse this value as their cap on march steps.
        /// </summary>
        public const int MostBlobs = 128;
        public const int MostRays = 16;

        const float Glint = 24f;
        const float GlintMuch = 0.3f;
        const float EdgeMuch = 0.12f;

        static bool Small(Stuff stuff) =>
            stuff == Stuff.Halter || stuff == Stuff.Eye || stuff == Stuff.White ||
            stuff == Stuff.Nostril || stuff == Stuff.Strap || stuff == Stuff.Girth || stuff == Stuff.Seam ||
            stuff == Stuff.Trim || stuff == Stuff.Brass || stuff == Stuff.Iron ||
            stuff == Stuff.Hem || stuff == Stuff.Rim || stuff == Stuff.Rivet || stuff == Stuff.Stitch || stuff == Stuff.Lace;

        /// <summary>
        /// Binary search for the last entry whose start is at or below cell, with starts in
        /// ascending order. For starts {0,10,25} and cell 12: mid 1 gives 10, so lo becomes 1; mid
        /// 2 gives 25, so hi becomes 1; the result is 1. A cell below starts[0] gives 0, and so
        /// does a count of 0.
        /// </summary>
        public static int Which(ReadOnlySpan<int> starts, int count, int cell)
        {
            int lo = 0, hi = count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) >> 1;
                if (starts[mid] <= cell) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        // Where this cell's ray first meets the shape, or float.MaxValue
        public static float Coarse(int index, in PaintSetup u,
            ReadOnlySpan<HorseShape.Blob> all, ReadOnlySpan<Vector4> boxes,
            ReadOnlySpan<Vector3> middles, ReadOnlySpan<float> reaches)
        {
            // Cells are row-major with width u.w, and the +0.5 samples each cell's centre before
            // dividing by scale.
            int x = index % u.w, y = index / u.w;
            float lx = (u.x0 + x + 0.5f) / u.scale, ly = (u.y0 + y + 0.5f) / u.scale;
            // Near writes up to u.blobs entries here, so u.blobs must not exceed MostBlobs.
            Span<byte> near = stackalloc byte[MostBlobs];
            int n = Near(boxes, u.blobs, (float)lx, ly, 0f, near);
            return n == 0 ? float.MaxValue
                : Trace(all, middles, reaches, u.carry, u.marking, near, n,
                        Parts(all, near, n), Origin((float)lx, ly, u.start, u.c, u.s), u.dir, 0f, u.hitAt, u.least);
        }

        public static void Fine(int index, in PaintSetup u,
            ReadOnlySpan<HorseShape.Blob> all, ReadOnlySpan<Vector4> boxes,
            ReadOnlySpan<Vector3> middles, ReadOnlySpan<float> reaches, ReadOnlySpan<float> coarse,
            Span<RaySample> samples) => Sample(index, in u, all, boxes, middles, reaches, coarse, samples, false);

        public static void Fine4(int index, in PaintSetup u,
            ReadOnlySpan<HorseShape.Blob> all, ReadOnlySpan<Vector4> boxes,
            ReadOnlySpan<Vector3> middles, ReadOnlySpan<float> reaches, ReadOnlySpan<float> coarse,
            Span<RaySample> samples) => Sample(index, in u, all, boxes, middles, reaches, coarse, samples, true);

        /// <summary>
        /// Each box is read as (minX, minY, maxX, maxY) with inclusive edges, and pad widens it on
        /// every side.
        /// </summary>
        static int Near(ReadOnlySpan<Vector4> boxes, int count, float x, float y, float pad, Span<byte> near)
        {
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                Vector4 b = boxes[i];
                if (x + pad >= b.x && x - pad <= b.z && y + pad >= b.y && y - pad <= b.w) near[n++] = (byte)i;
            }
            return n;
        }

        /// <summary>
        /// Turns x and the depth start by the pair (c, s) and lowers y by 0.4 for each unit of
        /// start. This puts the ray's start point into the shape's frame.
        /// </summary>
        static Vector3 Origin(float x, float y, float start, float c, float s) =>
            new Vector3(x * c + start * s, y - 0.4f * start, -x * s + start * c);

        static float Trace(ReadOnlySpan<HorseShape.Blob> all, ReadOnlySpan<Vector3> middles, ReadOnlySpan<float> reaches,
            in Carriage carry, in Marking m, ReadOnlySpan<byte> near, int n, int parts,
            Vector3 origin, Vector3 dir, float from, float hitAt, float least)
        {
            // The bracket spans from the earliest entry to the latest exit over all the near
            // blobs' spheres. The quadratic uses a = 1, so dir must be unit length.
            float tmin = float.MaxValue, tmax = float.MinValue;
            for (int k = 0; k < n; k++)
            {
                int i = near[k];
                Vector3 oc = origin - middles[i];
                float b = Vector3.Dot(oc, dir);
                float cc = Vector3.Dot(oc, oc) - reaches[i] * reaches[i];
                float h = b * b - cc;
                if (h < 0f) continue;
                float s = Mathf.Sqrt(h);
                tmin = Mathf.Min(tmin, -b - s);
                tmax = Mathf.Max(tmax, -b + s);
            }
            if (tmax < tmin) return float.MaxValue;

            // Marching starts at the later of 0, the first sphere entry and from.
            float t = Mathf.Max(Mathf.Max(0f, tmin), from);
            for (int i = 0; i < MostBlobs && t <= tmax; i++)
            {
                float f = Field(all, in carry, in m, near, n, parts, origin + dir * t);
                // Returns the first sample under hitAt as it is, with no search back toward the
                // exact crossing.
                if (f < hitAt) return t;
                // For example, a field of 0.1 moves 0.085 unless least is larger; least stops the
                // steps from shrinking forever near the surface.
                t += Mathf.Max(f * 0.85f, least);   // safe bound, may jump slightly past a surface
            }
            return float.MaxValue;
        }

        // Which parts the nearby blobs belong to, one bit each
        static int Parts(ReadOnlySpan<HorseShape.Blob> all, ReadOnlySpan<byte> near, int n)
        {
            int parts = 0;
            // The shift count is taken mod 32 for an int, so part numbers must stay below 32 to
            // keep their bits apart.
            for (int k = 0; k < n; k++) parts |= 1 << all[near[k]].part;
            return parts;
        }

        static float Field(ReadOnlySpan<HorseShape.Blob> all, in Carriage carry, in Marking m,
            ReadOnlySpan<byte> near, int n, int parts, Vector3 p)
        {
            if (m.armour.on) return Armoured(all, in carry, in m, near, n, parts, p);
            // The ground term is taken before carry.From, so it stays on the untransformed point.
            float floor = -p.y;                            // the ground is y = 0
            p = carry.From(p);
            float d = 1e9f;
            // Starting at 1e9 makes the first Melt return that blob's own distance in effect.
            for (int k = 0; k < n; k++) { ref readonly HorseShape.Blob b = ref all[near[k]]; d = HorseShape.Melt(d, HorseShape.Distance(in b, p), b.blend); }
            // With clip on, taking the max with the floor cuts away everything below y = 0.
            return carry.clip ? Mathf.Max(d, floor) : d;
        }

        // The same running totals the paint reads, so the painted shape cannot drift off this one
        static float Armoured(ReadOnlySpan<HorseShape.Blob> all, in Carriage carry, in Marking m,
            ReadOnlySpan<byte> near, int n, int parts, Vector3 p)
        {
            float floor = -p.y;                            // the ground is y = 0
            p = carry.From(p);
            float d = 1e9f, upper = 1e9f, base_ = 1e9f, skin = 1e9f, neck = 1e9f, face = 1e9f;
            bool plated = false, tacked = false;
            for (int k = 0; k < n; k++)
            {
                ref readonly HorseShape.Blob b = ref all[near[k]];
                float v = HorseShape.Distance(in b, p);
                // The snapshots depend on blob order. base_ holds what part-0 blobs earlier in
                // near have built up at the first non-zero part, before that blob merges.
                if (!tacked && b.part != 0) { tacked = true; base_ = d; }   // base BEFORE merging, for the band
                // upper is likewise the field just before the first blob of part 5 or above joins.
                if (!plated && b.part >= 5) { plated = true; upper = d; }
                if (!plated && b.part != 0) { skin = HorseShape.Melt(skin, v, b.blend); if (b.part == 1) neck = HorseShape.Melt(neck, v, b.blend); else face = HorseShape.Melt(face, v, b.blend); }   // the bare head, for the browns
                d = HorseShape.Melt(d, v, b.blend);
            }
            // With no plated or tacked blob, the whole field stands in for the missing snapshot.
            // The shell is then joined to the body with a plain min.
            d = Mathf.Min(d, Marking.Shell(in m.armour, in m.head, p,
                plated ? upper : d, tacked ? base_ : d, skin, neck, face, out _, parts));
            return carry.clip ? Mathf.Max(d, floor) : d;
        }

        static void Trace4(ReadOnlySpan<HorseShape.Blob> all, ReadOnlySpan<Vector3> middles, ReadOnlySpan<float> reaches,
            in PaintSetup u, ReadOnlySpan<byte> near, int n, int parts, ReadOnlySpan<Vector3> origins, Span<float> along, float from)
        {
            int lanes = origins.Length;
            // Missing lanes copy the first origin so the vector math stays valid; the on mask
            // below switches them off.
            Vector3 first = origins[0], second = lanes > 1 ? origins[1] : first, third = lanes > 2 ? origins[2] : first, fourth = lanes > 3 ? origins[3] : first;
            float4 x = new float4(first.x, second.x, third.x, fourth.x), y = new float4(first.y, second.y, third.y, fourth.y), z = new float4(first.z, second.z, third.z, fourth.z);
            Vector3 dir = u.dir;
            float4 tmin = float.MaxValue, tmax = float.MinValue;
            for (int k = 0; k < n; k++)
            {
                int i = near[k]; Vector3 mid = middles[i];
                float4 ox = x - mid.x, oy = y - mid.y, oz = z - mid.z;
                float4 b = ox * dir.x + oy * dir.y + oz * dir.z;
                float4 cc = ox * ox + oy * oy + oz * oz - reaches[i] * reaches[i];
                float4 h = b * b - cc;   // (dir is unit, a = 1)
                // Written as not-less-than so that, like the scalar continue test, a NaN
                // discriminant is not skipped.
                bool4 hit = !(h < 0f);
                float4 s = math.sqrt(h);
                tmin = math.select(tmin, Min(tmin, -b - s), hit);
                tmax = math.select(tmax, Max(tmax, -b + s), hit);
            }
            // Lanes past the ray count and lanes whose rays missed every sphere never march.
            bool4 on = new bool4(true, lanes > 1, lanes > 2, lanes > 3) & !(tmax < tmin);
            float4 t = Max(Max((float4)0, tmin), (float4)from);
            float4 found = float.MaxValue;
            on &= t <= tmax;
            // Stops once every lane has hit or left its bracket, or after MostBlobs steps.
            for (int i = 0; i < MostBlobs && math.any(on); i++)
            {
                float4 v = Field4(all, in u.carry, in u.marking, near, n, parts, x + dir.x * t, y + dir.y * t, z + dir.z * t, on);
                bool4 hit = on & (v < u.hitAt);
                // Lanes that never hit keep float.MaxValue, matching the scalar miss value.
                found = math.select(found, t, hit);
                on &= !hit;
                // Only lanes still marching advance; a lane that has hit keeps its t.
                t = math.select(t, t + Max(v * 0.85f, (float4)u.least), on);
                on &= t <= tmax;
            }
            for (int l = 0; l < lanes; l++) along[l] = found[l];
        }

        // The same carry the scalar Field applies, in place on the lanes that are on
        static void Straight(in Carriage carry, ref float4 x, ref float4 y, ref float4 z, bool4 on)
        {
            // With carry off, the points are left as they are, just as carry.From would be
            // skipped.
            if (!carry.on) return;
            for (int l = 0; l < 4; l++)
            {
                if (!on[l]) continue;
                Vector3 p = carry.From(new Vector3(x[l], y[l], z[l]));
                x[l] = p.x; y[l] = p.y; z[l] = p.z;
            }
        }

        static float4 Distance(in HorseShape.Blob blob, float4 x, float4 y, float4 z)
        {
            float4 d = blob.limb ? Limb(in blob, x, y, z) : Ellipsoid(in blob, x, y, z);
            if (!blob.cut) return d;
            // Taking the max with the plane term keeps only the side where the plane expression is
            // below cutAt.
            return Max(d, x * blob.cutAway.x + y * blob.cutAway.y + z * blob.cutAway.z - blob.cutAt);
        }

        // HorseShape.Ellipsoid again, four at a time, same arithmetic and same mask decisions
        static float4 Ellipsoid(in HorseShape.Blob blob, float4 x, float4 y, float4 z)
        {
            Vector3 a = blob.a, ax = blob.ax, ay = blob.ay, az = blob.az, radii = blob.radii;
            float4 px = x - a.x, py = y - a.y, pz = z - a.z;
            float4 u = px * ax.x + py * ax.y + pz * ax.z,
                   v = px * ay.x + py * ay.y + pz * ay.z,
                   w = px * az.x + py * az.y + pz * az.z;
            // k1 is the radius-scaled distance from the centre and k2 the length of the gradient.
            // k1(k1 - 1)/k2 estimates the signed distance: negative inside, zero on the surface.
            float4 qx = u / radii.x, qy = v / radii.y, qz = w / radii.z;
            float4 k1 = math.sqrt(qx * qx + qy * qy + qz * qz);
            float4 sx = u / (radii.x * radii.x), sy = v / (radii.y * radii.y), sz = w / (radii.z * radii.z);
            float4 k2 = math.sqrt(sx * sx + sy * sy + sz * sz);
            float4 exact = k1 * (k1 - 1f) / k2;
            // At the centre k2 is zero, so the lane falls back to minus the smallest radius.
            return math.select(-Mathf.Min(radii.x, Mathf.Min(radii.y, radii.z)), exact, k2 > 1e-6f);
        }

        // A round cone squashed along z, four at a time
        static float4 Limb(in HorseShape.Blob blob, float4 x, float4 y, float4 z)
        {
            float flat = blob.flat;
            // Dividing z by flat turns the squashed cone round. Multiplying the result by flat
            // brings the distance back to the squashed scale.
            Vector3 aa = new Vector3(blob.a.x, blob.a.y, blob.a.z / flat);
            Vector3 bb = new Vector3(blob.b.x, blob.b.y, blob.b.z / flat);
            return RoundCone(x, y, z / flat, aa, bb, blob.ra, blob.rb) * flat;
        }

        static float4 RoundCone(float4 x, float4 y, float4 z, Vector3 a, Vector3 b, float r1, float r2)
        {
            Vector3 ba = b - a;
            float l2 = Vector3.Dot(ba, ba);

            float4 pax = x - a.x, pay = y - a.y, paz = z - a.z;
            // When both ends coincide, the cone shrinks to a sphere of the larger radius.
            if (l2 < 1e-8f) return math.sqrt(pax * pax + pay * pay + paz * paz) - Mathf.Max(r1, r2);

            float rr = r1 - r2;
            float a2 = l2 - rr * rr;
            float invA2 = 1f / l2;

            float4 il2 = (pax * ba.x + pay * ba.y + paz * ba.z);
            float4 past = il2 - l2;

            float4 dx = pax * l2 - ba.x * il2, dy = pay * l2 - ba.y * il2, dz = paz * l2 - ba.z * il2;
            float4 d2 = dx * dx + dy * dy + dz * dz;
            float4 il20 = il2 * il2 * l2, y2 = past * past * l2;
            float4 k = Mathf.Sign(rr) * rr * rr * d2;

            // b1 picks the cap around b (radius r2), and b2 the cap around a (radius r1). Other
            // lanes use the slanted side.
            bool4 b1 = Sign(past) * a2 * y2 > k;
            bool4 b2 = Sign(il2) * a2 * il20 < k;

            float4 b1v = math.sqrt(d2 + y2) * invA2 - r2;
            float4 b2v = math.sqrt(d2 + il20) * invA2 - r1;
            float4 otherv = (math.sqrt(Max((float4)0f, d2 * a2 * invA2)) + il2 * rr) * invA2 - r1;

            return math.select(math.select(otherv, b2v, b2), b1v, b1);
        }

        // HorseShape.Melt and the helpers it uses, four at a time
        static float4 Melt(float4 a, float4 b, float k)
        {
            // For example, a = b = 0 with k = 0.4 gives h = 1, and the result is 0 - 0.1 = -0.1;
            // when a and b differ by k or more, it is the plain min.
            if (k <= 0f) return Min(a, b);
            float4 h = Max(k - math.abs(a - b), (float4)0f) / k;
            return Min(a, b) - h * h * k * 0.25f;
        }

        /// <summary>
        /// When either value is NaN, the comparison is false and select returns b.
        /// </summary>
        static float4 Min(float4 a, float4 b) => math.select(b, a, a < b);
        static float4 Max(float4 a, float4 b) => math.select(b, a, a > b);
        /// <summary>
        /// Zero counts as positive, like the Mathf.Sign used for rr.
        /// </summary>
        static float4 Sign(float4 v) => math.select(-1f, 1f, v >= 0f);

        static Vector3 Normal4(ReadOnlySpan<HorseShape.Blob> all, in Carriage carry, in Marking m,
            ReadOnlySpan<byte> near, int n, int parts, Vector3 p, float e)
        {
            Vector3 e1 = new Vector3(1, -1, -1), e2 = new Vector3(-1, -1, 1), e3 = new Vector3(-1, 1, -1), e4 = new Vector3(1, 1, 1);
            Vector3 a = p + e1 * e, b = p + e2 * e, c = p + e3 * e, d = p + e4 * e;
            float4 v = Field4(all, in carry, in m, near, n, parts,
                new float4(a.x, b.x, c.x, d.x), new float4(a.y, b.y, c.y, d.y), new float4(a.z, b.z, c.z, d.z), true);
            // Each tap is weighted by its corner direction. Summed over the four tetrahedron
            // corners, this approximates the gradient; a near-zero sum falls back to up.
            Vector3 g = e1 * v.x + e2 * v.y + e3 * v.z + e4 * v.w;
            return g.sqrMagnitude > 1e-12f ? g.normalized : Vector3.up;
        }

        // Which blob is nearest the point, plus the melted fields by part - all in the one loop.
        static int Nearest(ReadOnlySpan<HorseShape.Blob> all, ReadOnlySpan<byte> near, int n, Vector3 p,
            out float nearest, out float field, out float skin, out float body, out float rest, out float neck, out float face)
        {
            // n must be at least 1, since near[0] is the fallback index.
            int which = near[0];
            nearest = float.MaxValue;
            field = skin = body = rest = neck = face = 1e9f;
            bool plated = false;
            for (int k = 0; k < n; k++)
            {
                ref readonly HorseShape.Blob b = ref all[near[k]];
                float v = HorseShape.Distance(in b, p);
                // Once a blob of part 5 or above appears, every later blob, including that one,
                // stays out of skin, neck and face.
                plated |= b.part >= 5;
                field = HorseShape.Melt(field, v, b.blend);
                if (!plated) skin = HorseShape.Melt(skin, v, b.blend);
                if (b.part == 0) body = HorseShape.Melt(body, v, b.blend);
                else if (!plated) { rest = HorseShape.Melt(rest, v, b.blend); if (b.part == 1) neck = HorseShape.Melt(neck, v, b.blend); else face = HorseShape.Melt(face, v, b.blend); }
                // The comparison is strict, so on ties the earliest blob in near order wins.
                if (v < nearest) { nearest = v; which = near[k]; }
            }
            return which;
        }

        static Vector3 Facing(in HorseShape.Blob blob, Vector3 p)
        {
            float d = HorseShape.Distance(in blob, p);
            // Forward differences with a 0.004 step, on this single blob alone.
            Vector3 g = new Vector3(
                HorseShape.Distance(in blob, p + new Vector3(0.004f, 0, 0)) - d,
                HorseShape.Distance(in blob, p + new Vector3(0, 0.004f, 0)) - d,
                HorseShape.Distance(in blob, p + new Vector3(0, 0, 0.004f)) - d);
            return g.sqrMagnitude > 1e-12f ? g.normalized : Vector3.up;
        }

        // The field's gradient at p, from four taps
        static Vector3 Normal(ReadOnlySpan<HorseShape.Blob> all, in Carriage carry, in Marking m,
            ReadOnlySpan<byte> near, int n, int parts, Vector3 p, float e)
        {
            Vector3 e1 = new Vector3(1, -1, -1), e2 = new Vector3(-1, -1, 1), e3 = new Vector3(-1, 1, -1), e4 = new Vector3(1, 1, 1);
            Vector3 g =
                e1 * Field(all, in carry, in m, near, n, parts, p + e1 * e) +
                e2 * Field(all, in carry, in m, near, n, parts, p + e2 * e) +
                e3 * Field(all, in carry, in m, near, n, parts, p + e3 * e) +
                e4 * Field(all, in carry, in m, near, n, parts, p + e4 * e);
            return g.sqrMagnitude > 1e-12f ? g.normalized : Vector3.up;
        }

        // The metals that take a glint
        static bool Shiny(Stuff stuff) =>
            stuff == Stuff.Plate || stuff == Stuff.Rim || stuff == Stuff.Rivet || stuff == Stuff.Mail;

        // The light over a metal's lit face: the ordinary shading plus a hard turn-up
        // where the surface meets the direction of the light, less a darkening at grazing angles.
        static float Polished(float light, Vector3 normal, Vector3 toLight)
        {
            Vector3 view = new Vector3(0f, 0.4f, -1f).normalized;
            // View-dependent glint
            float glint = Mathf.Pow(Mathf.Clamp01(Vector3.Dot(normal, (toLight + view).normalized)), Glint);
            // Almost-tangent ray grazes
            float grazing = 1f - Mathf.Clamp01(Vector3.Dot(normal, view));
            // Facing the light head-on from straight on adds up to 0.3; a surface edge-on to the
            // view loses up to 0.12.
            return light + GlintMuch * glint - EdgeMuch * grazing * grazing;
        }

        static Vector3 Seen(Vector3 local, float c, float s)
        {
            // This turns x and z opposite to Origin's turn, so for a unit pair (c, s) it undoes
            // that rotation and leaves y as it is.
            return new Vector3(
                local.x * c - local.z * s,
                local.y,
                local.x * s + local.z * c);
        }

        // Diffuse light with an ambient floor, a little darker low down
        static float Lit(Vector3 normal, float height, Vector3 light)
        {
            // Full light at height 0.9 or above gives 0.4 + 0.6 = 1.0. At height 0.13 or below the
            // height factor is 0.85, giving 0.91. Facing away at the top gives 0.18, which becomes
            // 0.508.
            float lit = Mathf.Clamp01(Vector3.Dot(normal, light)) * 0.82f + 0.18f;
            lit *= 0.85f + 0.15f * Mathf.Clamp01((height - 0.13f) / 0.77f);
            return 0.4f + 0.6f * lit;
        }
    }
}
