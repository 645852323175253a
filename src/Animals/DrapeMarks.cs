using UnityEngine;

namespace Animals
{
    /// <summary>
    /// The blanket laid over the shape: where its edge runs, and where each part of it lies. Built once when a skin is dressed, read
    /// for every pose after, so the joint mould and the surface being painted are written from the same numbers, and the two agree.
    /// </summary>
    public struct DrapeMarks
    {
        /// <summary>
        /// Half-width of the seam band round split in Skin. When join is set to it, it is also the
        /// width of the bound strip beside that band.
        /// </summary>
        const float Pixel = 0.032258064f;

        /// <summary>Whether a skin is painted across the shape.</summary>
        public bool on;

        /// <summary>Whether it comes up over the withers, or drops away either side of the spine.</summary>
        public bool hood;

        /// <summary>Whether it is pinned where girth gives rather than by tack, in which case the live girth is worn into the hem.</summary>
        public bool girdled;
        public DrapeSkin skin;

        /// <summary>The arc its edge makes where it runs, which rises round the rump and the withers.</summary>
        public float bend;

        /// <summary>How far the edge runs along at the chest and at the rump, out from where the girth lifts it above the barrel.</summary>
        public float flankFront;
        public float flankBack;

        /// <summary>
        /// The arc the edge makes round the elbow and round the thigh, which is not firm where the leg turns out to be stood on. A
        /// horse's elbow stands clear of the barrel and its thigh below the buttock, so the drape skims each of them rather than
        /// wrapping it, and so the bands here are cylinders that meet at the sides, round no limb.
        /// </summary>
        public float capFront;
        public float capBack;
        public float half;

        /// <summary>The angular extent of the band, front and back.</summary>
        public float arcFront;
        public float arcBack;

        /// <summary>All round distance from centreline over the back, down the flank, and along the belly to the seam.</summary>
        public float joinX;

        /// <summary>The distance to the seam, both ways round.</summary>
        public float split;

        /// <summary>The front's round distance at its widest, under the barrel.</summary>
        public float chest;
        public Vector4 dripBack;
        public Vector4 dripFront;

        /// <summary>All distance along the underside from its lowest point to the underside of the body.</summary>
        public float hem;
        public float border;
        public float join;
        public float neck;

        /// <summary>The height an ungirthed drape is gathered off, measured down from the withers while the head is not up and the skin is worn to the last hold the head has cleared.</summary>
        public int cut;

        /// <summary>The neck, and the cylinder laid in front of it, turned down with the head.</summary>
        public Vector3 neckFrom;
        public Vector3 neckAlong;
        public float neckLength;

        /// <summary>The drape's face on the neck near its crest, the nearest side it runs on the relaxed throat, and its face over the chest.</summary>
        public Vector3 neck0;
        public Vector3 neck1;
        public Vector3 neck2;
        public Vector3 neck3;
        public Vector3 left0;
        public Vector3 left1;
        public Vector3 left2;
        public Vector3 left3;

        /// <summary>
        /// Where a point is, along a skin's lower edge from its nearest to its farthest end: how far it is on, and how far round, however the edge runs.
        /// </summary>
        public static float Across(in DrapeMarks d, Vector3 p, float along)
        {
            // Three equal spans over the four knots. An along of 1 gives u = 3, which falls in the
            // last branch at t = 1, so the edge ends exactly on neck3 and left3. An along of 0.5
            // lands halfway from neck1 to neck2.
            float u = Mathf.Clamp01(along) * 3f;
            Vector3 o, n;

            if (u < 1f) { o = Vector3.Lerp(d.neck0, d.neck1, u); n = Vector3.Lerp(d.left0, d.left1, u); }
            else if (u < 2f) { o = Vector3.Lerp(d.neck1, d.neck2, u - 1f); n = Vector3.Lerp(d.left1, d.left2, u - 1f); }
            else { o = Vector3.Lerp(d.neck2, d.neck3, u - 2f); n = Vector3.Lerp(d.left2, d.left3, u - 2f); }

            // Signed: positive on the side the blended left vector points to, and zero on the
            // plane through the blended edge point.
            return Vector3.Dot(p - o, n);
        }

        public static DrapeMarks Of(HorseLook look)
        {
            var d = new DrapeMarks
            {
                on = true,
                skin = look.drapeSkin,
                girdled = !look.tack,
                flankFront = 0.30f,
                flankBack = -0.30f,
                capFront = 0.256f,
                capBack = 0.23f,
                half = 0.19f * HorseModel.Width(look) + 3f / 1000f,
                joinX = 0.08f,
                dripBack = new Vector4(0.829f, 0.795f, 0.79f, 0.704f),
                dripFront = new Vector4(0.71f, 0.739f, 0.705f, 0.678f),
                hem = 0.17f,
                border = 4f / 62f,
            };

            // Each band runs a quarter circle under its cylinder, its bottom to its crown, and meets the one across at the sides
            d.arcFront = 0.25f * Mathf.PI * (d.capFront + d.half);
            d.arcBack = 0.25f * Mathf.PI * (d.capBack + d.half);
            // With a width of 1, half is 0.193, arcBack about 0.332 and arcFront about 0.353.
            // Since flankBack is negative, split is about 0.332 + 0.38 = 0.712, and chest about
            // 0.332 + 0.6 + 0.353 = 1.285, the full range Round returns.
            d.split = d.arcBack + (d.joinX - d.flankBack);

            // Chest is where the front band comes farthest round, just under the point of the shoulder
            d.chest = d.arcBack + (d.flankFront - d.flankBack) + d.arcFront;

            // Only non-halved skins get join, which widens the bound strip to one Pixel either
            // side of the seam band. A halved skin keeps join at zero and gets neck instead.
            if (look.drapeSkin == DrapeSkin.Halved) d.neck = 0.9f;
            else d.join = Pixel;

            return d;
        }

        /// <summary>Where a point is round the two bands, without their end bulge: zero at the back edge, growing forward.</summary>
        public static float Round(in DrapeMarks d, float x, float z)
        {
            // Divides by half, so half must be positive; r reaches 1 at the band's full
            // half-width.
            float r = Mathf.Abs(z) / d.half;
            float span = d.flankFront - d.flankBack;

            // The pieces meet without a step: at flankBack both the cap and the straight part give
            // arcBack, and at flankFront both give arcBack plus span. The straight value holds
            // below a normalised distance of 0.35 from the cap's centre, and the arc above 0.95.
            if (x < d.flankBack)
            {
                float q = (d.flankBack - x) / d.capBack;
                float back = Mathf.Atan2(r, q) / (0.5f * Mathf.PI) * d.arcBack;

                // At the back end the surface runs straight down, so the round distance from centreline should grow in step
                // with the length it runs back along; wrapping it round a barrel that does not exist gathers it where the end
                // is pulled out to width, and the seam hunts for a channel on either side and stops on a guess.
                return Mathf.Lerp(
                    d.arcBack - (d.flankBack - x), back,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.95f, Mathf.Sqrt(q * q + r * r))));
            }

            if (x > d.flankFront)
            {
                float q = (x - d.flankFront) / d.capFront;
                float front = d.arcBack + span + (1f - Mathf.Atan2(r, q) / (0.5f * Mathf.PI)) * d.arcFront;
                return Mathf.Lerp(
                    d.arcBack + span + (x - d.flankFront), front,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.95f, Mathf.Sqrt(q * q + r * r))));
            }

            return d.arcBack + (x - d.flankBack);
        }

        /// <summary>How far the hem hangs between its knots, which run front top, front bottom, back bottom, back top in the same <see cref="Round"/>.</summary>
        public static float Drip(in DrapeMarks d, float round)
        {
            // Seven spans over eight knots, with i capped at 6 so that a round of chest or more
            // reaches knot 7 at t = 1. Half of chest gives u = 3.5, halfway between dripBack.w and
            // dripFront.x: 0.707.
            float u = Mathf.Clamp(round / d.chest, 0f, 1f) * 7f;
            int i = Mathf.Min((int)u, 6);
            return Mathf.Lerp(Knot(d, i), Knot(d, i + 1), u - i);
        }

        static float Knot(in DrapeMarks d, int i)
        {
            switch (i)
            {
                case 0: return d.dripBack.x;
                case 1: return d.dripBack.y;
                case 2: return d.dripBack.z;
                case 4: return d.dripFront.x;
                case 5: return d.dripFront.y;
                case 6: return d.dripFront.z;
                // Knots 3 and 7 are the w components, closing each vector's run.
                default: return i < 4 ? d.dripBack.w : d.dripFront.w;
            }
        }

        /// <summary>
        /// The drape bound down every seam: the seam itself, the cloth either side of it, and the bound trim along the seam,
        /// the hem and the edge.
        /// </summary>
        public static Stuff Skin(in DrapeMarks d, float round, float up, float z, float edge)
        {
            // The first split is the decided cut itself, shut, so the stitch reads down from it into both sides
            if (Mathf.Abs(round - d.split) < Pixel) return Stuff.Seam;

            // The seam test comes first, so neither cloth nor trim ever overwrites the seam band.
            Stuff q = Field(d, round, up, z);

            // A split's bias overwrites both sides out to its corners, so the skirt's foxing and the hood's border keep to their
            // own sides. The hood's closing is the two halves meeting in the middle, so every seam overwrites there.
            if (Mathf.Abs(round - d.split) < Pixel + d.join || up - d.hem < d.border || edge < d.border) return Bound(d, q);

            return q;
        }

        static Stuff Field(in DrapeMarks d, float round, float up, float z)
        {
            if (d.skin != DrapeSkin.Halved) return Stuff.Drape;
            // The cloth swaps both across the split and across the centreline, so opposite corners
            // match. A point exactly on z = 0 counts with the negative side.
            return round > d.split == z > 0f ? Stuff.Drape : Stuff.Charge;
        }

        static Stuff Bound(in DrapeMarks d, Stuff q)
        {
            if (d.skin != DrapeSkin.Halved) return Stuff.Hem;
            // On a halved skin the trim takes the other side's cloth rather than a separate hem.
            return q == Stuff.Drape ? Stuff.Charge : Stuff.Drape;
        }

        /// <summary>Where the seam carries no stitch; no point is left unstitched.</summary>
        public static bool Cut(in DrapeMarks d, float round, float up) => false;
    }
}
