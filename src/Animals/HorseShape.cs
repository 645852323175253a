using System.Collections.Generic;
using UnityEngine;

namespace Animals
{
    public sealed class HorseShape
    {
        public float ground;

        public float swell;

        public Marking marking;

        public Carriage carriage;


        /// <summary>One of the standing parts — lets us ask how far a point is from it and how to shade it.</summary>
        public struct Blob
        {
            public bool limb;

            public Vector3 a;

            public Vector3 b;

            public Vector3 radii;

            public Vector3 ax;

            public Vector3 ay;

            public Vector3 az;

            public float ra;

            public float rb;

            public float flat;

            public float blend;

            /// Ignore everything the cut takes off.
            public bool cut;

            public Vector3 cutAway;

            public float cutAt;

            public Stuff stuff;

            /// 0 rest of the body, 1 head — the highest there as the mane cannot stop it.
            public int part;

            /// Centre of its sphere, where it sits, to curl things round before we ask how far away to run by it.
            public Vector3 middle;

            public float reach;
        }


        public readonly List<Blob> blobs = new List<Blob>();

        /// <summary>How long the horse is.</summary>
        public float span = 1f;

        private Blob[] _packed = new Blob[0];

        private int _packedCount = -1;


        public void Ellipsoid(Vector3 middle, Vector3 radii, Stuff stuff, float blend, int part = 0)
        {
            Ellipsoid(middle, radii, Vector3.right, Vector3.up, stuff, blend, part);
        }

        public void Ellipsoid(Vector3 middle, Vector3 radii, Vector3 x, Vector3 y, Stuff stuff, float blend, int part = 0)
        {
            // y loses its part along x so the axes meet at right angles; a y parallel to x comes
            // out zero, and az with it.
            x = x.normalized;
            var sideOnX = y - x * Vector3.Dot(y, x);
            y = sideOnX.normalized;
            _packedCount = -1;
            // reach bounds the blob with a sphere about middle, widened by blend.
            blobs.Add(new Blob
            {
                a = middle,
                radii = radii,
                ax = x, ay = y, az = Vector3.Cross(x, y),
                blend = blend,
                stuff = stuff,
                part = part,
                middle = middle,
                reach = Mathf.Max(radii.x, Mathf.Max(radii.y, radii.z)) + blend
            });
        }

        /// <param name="flat">How wide the stadium is, against how deep — a foot is flatter than a leg is thick.</param>
        /// <param name="part">0 the body, 1 the head (counted separately, for the mane), 2 the horns, which are part of neither.</param>
        public void Limb(Vector3 a, Vector3 b, float ra, float rb, Stuff stuff, float blend, float flat = 1f, int part = 0)
        {
            _packedCount = -1;
            blobs.Add(new Blob
            {
                limb = true,
                a = a, b = b,
                ra = ra, rb = rb,
                flat = Mathf.Clamp(flat, 0.2f, 1f),
                blend = blend,
                stuff = stuff,
                part = part,
                middle = (a + b) * 0.5f,
                reach = (b - a).magnitude * 0.5f + Mathf.Max(ra, rb) + blend
            });
        }

        /// <summary>One of the coat's spots.</summary>
        public void Dot(Vector3 at, float size, Stuff stuff, Vector3 facing)
        {
            spots.Add(new Spot { at = at, size = size, stuff = stuff, facing = facing.normalized });
        }

        public readonly List<Spot> spots = new List<Spot>();

        public struct Spot
        {
            public Vector3 at;
            public float size;
            public Stuff stuff;

            /// Out of the nearest of our surface.
            public Vector3 facing;
        }

        public void Pack()
        {
            if (_packed.Length < blobs.Count)
                _packed = new Blob[blobs.Count];

            blobs.CopyTo(_packed);
            _packedCount = blobs.Count;
        }

        /// <summary>Lists in <paramref name="into"/> those whose reach comes within <paramref name="radius"/> of <paramref name="centre"/>, and returns how many.</summary>
        public int Near(Vector3 centre, float radius, int[] into)
        {
            if (_packedCount != blobs.Count)
                Pack();

            // We are asking about what is near where we run, so about one we cannot sit, and a rider's seat running off the fall looks like the body leaving us.
            var bodied = carriage.From(centre);

            int n = 0;
            for (int i = 0; i < _packedCount; i++)
            {
                float reach = radius + _packed[i].reach;
                if ((bodied - _packed[i].middle).sqrMagnitude < reach * reach)
                    into[n++] = i;
            }

            return n;
        }


        /// <summary>How many there are, in the order we look through them.</summary>
        public int Count => blobs.Count;

        /// <summary>Distance from the surface: inside it is negative.</summary>
        public float Field(Vector3 p, bool flesh = false)
        {
            return Field(p, null, 0, flesh);
        }

        /// <summary>First <paramref name="onlyCount"/> only, which must already be listed nearest first.</summary>
        public float Field(Vector3 p, int[] only, int onlyCount, bool flesh = false)
        {
            if (_packedCount != blobs.Count)
                Pack();

            // A horse that is falling does not leave the ground by falling.
            float below = -p.y;

            // below was read before this, so the ground at the end is the plane y = 0 after
            // posing.
            p = carriage.From(p);
            // 1e9 means nothing met yet; d under 1e8 is how the loop knows a real surface has been
            // found.
            float d = 1e9f;
            float head = 1e9f;
            float hide = 1e9f;

            // Whatever we can stand against — not the neck and the horns, which a mane does not lie over either — and whatever we would be lying on.
            float seat = 1e9f, seat0 = 1e9f, seat2 = 1e9f;
            // moved turns on at the first blob of part 5 or more, leaving in seat the union of all
            // before it; those blobs must come after the rest in the order searched.
            bool moved = false;

            int count = only != null ? onlyCount : _packedCount;
            for (int j = 0; j < count; j++)
            {
                int i = only != null ? only[j] : j;
                ref Blob blob = ref _packed[i];

                // The head and the horns are last — we mark that, so the mane can tell when it reaches the body.
                if (!moved && blob.part >= 5)
                {
                    moved = true;
                    seat = d;
                }

                if (flesh && blob.part == 5)
                    continue;

                // A blob whose whole reach sphere lies farther than d from p is passed over; reach
                // already counts its blend.
                if (d < 1e8f)
                {
                    float reach = d + blob.reach;
                    if ((p - blob.middle).sqrMagnitude > reach * reach)
                        continue;
                }

                // Far from the limb as a cone — where a round sphere would draw a knee under a leg bent at right angles.
                float field = Distance(in blob, p);
                if (blob.part == 0)
                    hide = Melt(hide, field, blob.blend);
                else if (!moved)
                {
                    seat0 = Melt(seat0, field, blob.blend);
                    if (blob.part == 1)
                        head = Melt(head, field, blob.blend);
                    else
                        seat2 = Melt(seat2, field, blob.blend);
                }

                d = Melt(d, field, blob.blend);
            }

            if (!moved)
                seat = d;

            // The armour is whichever of the shells is nearest to the point, so the surface comes from the shell — the hide is not smoothed into it.
            // Measured from where the saddle sits (the surface is for bringing it to the ground); a point that is somewhere else is not part of it.
            if (marking.armour.on)
            {
                d = Mathf.Min(d, Marking.Shell(in marking.armour, in marking.head, p, seat, hide, seat0, head, seat2, out _, -1));
            }

            // A positive swell grows the surface: a point 0.02 outside reads 0 with swell 0.02.
            d -= swell;

            // Clipped only when the carriage sits, falls or lowers; then a point at y = -0.1 reads
            // at least 0.1.
            if (!carriage.clip)
                return d;

            // The part of it on this side of the ground, and only there — a hind against a curve is not written through by the plane.
            return Mathf.Max(d, below);
        }

        /// <summary>Gives the last shape added a flat cut at <paramref name="at"/> along <paramref name="away"/>, so it stops meeting the one before it.</summary>
        public void Cut(Vector3 away, float at)
        {
            // Throws with no blob yet. Blob is a struct, so the changed copy must go back into the
            // list.
            var last = blobs[blobs.Count - 1];
            last.cut   = true;
            last.cutAway = away.normalized;
            last.cutAt   = at;
            blobs[blobs.Count - 1] = last;
            _packedCount = -1;
        }

        public static float Distance(in Blob blob, Vector3 p)
        {
            float d = Solid(in blob, p);
            // The plane is read against p, not p less the centre, so at is counted from the
            // origin.
            return blob.cut ? Mathf.Max(d, Vector3.Dot(p, blob.cutAway) - blob.cutAt) : d;
        }

        private static float Solid(in Blob blob, Vector3 p)
        {
            if (!blob.limb)
            {
                // Worked out in the shape's own directions, so the body can be stretched without circling back to turn it again — and into its own radii, so an axis it is long along is not pricier than one it is narrow across.
                var c = p - blob.a;
                var mine = new Vector3(Vector3.Dot(c, blob.ax), Vector3.Dot(c, blob.ay), Vector3.Dot(c, blob.az));
                var k = blob.radii;
                Vector3 t = new Vector3(mine.x / k.x, mine.y / k.y, mine.z / k.z);
                Vector3 g = new Vector3(mine.x / (k.x * k.x), mine.y / (k.y * k.y), mine.z / (k.z * k.z));
                float l = g.magnitude;
                // A sphere of radius 2 and a point 4 from its centre: t = 2, l = 1, giving 2. At
                // the centre l is 0, so the depth given is the smallest radius.
                return !(l > 1e-6f) ? -Mathf.Min(k.x, Mathf.Min(k.y, k.z)) : t.magnitude * (t.magnitude - 1f) / l;
            }

            // A stadium whose ends are circles, rather than one that tapers to nothing — total of both halves, whatever way it curves.
            float f = blob.flat;

            // Squashed on one axis is a shorter distance on it, so far from it runs the field out this much quicker.
            var q   = new Vector3(p.x,      p.y,      p.z / f);
            // Only world z is squashed. Lengths in q grow by at most 1/f, so times f never
            // overstates: with f = 0.5, a point 0.1 off along z reads 0.1, along x 0.05.
            var a   = new Vector3(blob.a.x, blob.a.y, blob.a.z / f);
            var b   = new Vector3(blob.b.x, blob.b.y, blob.b.z / f);
            return RoundCone(q, a, b, blob.ra, blob.rb) * f;
        }

        /// <summary>Round cone, reading both circles off one line — curved or not, where a round cone that must run straight is only here to be got close to.</summary>
        private static float RoundCone(Vector3 p, Vector3 a, Vector3 b, float r1, float r2)
        {
            Vector3 ba = b - a;
            float l2 = Vector3.Dot(ba, ba);
            // Ends under 1e-4 apart act as one sphere of the larger radius, and 1/l2 stays off
            // zero.
            if (l2 < 1e-8f)
                return (p - a).magnitude - Mathf.Max(r1, r2);

            float r12 = r1 - r2;
            float k2  = l2 - r12 * r12;
            float il2 = 1f / l2;

            Vector3 apq = p - a;
            float y    = Vector3.Dot(apq, ba);
            float z    = y - l2;
            Vector3 ax = apq * l2 - ba * y;
            float x2   = Vector3.Dot(ax, ax);
            float xa   = y * y * l2;
            float xb   = z * z * l2;
            float xya  = Mathf.Sign(r12) * r12 * r12 * x2;

            // Scaled by l2 to skip roots: the first test picks the sphere at b, the second the one
            // at a, else the side; Sign(r12) lets either end be the larger.
            if (Mathf.Sign(z) * k2 * xb > xya)
                return Mathf.Sqrt(x2 + xb) * il2 - r2;
            if (Mathf.Sign(y) * k2 * xa < xya)
                return Mathf.Sqrt(x2 + xa) * il2 - r1;
            return (Mathf.Sqrt(Mathf.Max(0f, x2 * k2 * il2)) + y * r12) * il2 - r1;
        }

        /// <summary>
        /// Degrees, unlike Carriage's radians: (1, 0, 0) by 90 gives (0, 1, 0).
        /// </summary>
        public static Vector3 Turn(Vector3 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
        }

        /// <summary>Works them together where they are close enough to meet.</summary>
        public static float Melt(float a, float b, float k)
        {
            // A k of 0 or less is a hard Min, which keeps the division off zero.
            if (k <= 0f)
                return Mathf.Min(a, b);

            // Only within k of each other do they blend, deepest at a == b by k / 4: 0.2 and 0.2
            // with k = 0.1 give 0.175.
            float h = Mathf.Max(k - Mathf.Abs(a - b), 0f) / k;
            return Mathf.Min(a, b) - h * h * k * 0.25f;
        }
    }
}
