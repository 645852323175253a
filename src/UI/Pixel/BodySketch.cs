using UnityEngine;

namespace UI.Pixel
{
    /// <summary>The body the hit map draws: one chunky outline filled with parts, left-right
    /// symmetric about the middle column, at 85×176.</summary>
    public static class BodySketch
    {
        /// <summary>
        /// The width is odd, so the middle column is 42 and Middle = 42.5 is its centre.
        /// </summary>
        public const int W = 85, H = 176;
        public static readonly Vector2Int HeadSide = new Vector2Int(33, 11);
        public static readonly Vector2Int Hand = new Vector2Int(18, 93);
        public static readonly Vector2Int Chest = new Vector2Int(55, 50);
        public static readonly Vector2Int Foot = new Vector2Int(56, 171);

        public enum Part : int { None = -1, Head = 0, Body = 1, Arms = 2, Legs = 3 }

        private const float Middle = 42.5f;

        // The pieces are solid capsules, tapered hulls and ellipses.

        public static Part At(int x, int y) =>
            x < 0 || y < 0 || x >= W || y >= H ? Part.None : (Part)Parts[y * W + x];

        private static sbyte[] _parts;
        /// <summary>
        /// Built on first use and shared by At and Draw.
        /// </summary>
        private static sbyte[] Parts => _parts ??= Shape();

        /// <summary>Every body pixel belongs to one fixed part, so the classification is
        /// computed once. Priority is arms, then head, then body, then legs.</summary>
        private static sbyte[] Shape()
        {
            var parts = new sbyte[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Distances are measured from pixel centres and folded about the middle, so
                    // the shapes only describe one half. Columns 41 and 43 both get dx = 1.
                    float dx = Mathf.Abs(x + .5f - Middle), py = y + .5f;
                    Part part = Part.None;
                    // Arms are tested first, so pixels where the shoulder overlaps the torso
                    // belong to the arm.
                    if (InArm(dx, py)) part = Part.Arms;
                    else if (InHead(dx, py)) part = Part.Head;
                    else if (InBody(dx, py)) part = Part.Body;
                    else if (InLeg(dx, py)) part = Part.Legs;
                    parts[y * W + x] = (sbyte)part;
                }
            return parts;
        }

        private static bool InHead(float x, float y)
        {
            // Centred on y = 12 with a half height of 11. The lower half narrows by up to 30 %
            // toward the chin. The 10–15 band widens to 8.6.
            float t = (y - 12f) / 11f;
            if (t >= -1f && t <= 1f)
            {
                float half = 8f * Mathf.Sqrt(1f - t * t) * (t > 0f ? 1f - .3f * t : 1f);
                if (x <= half || (y >= 10f && y <= 15f && x <= 8.6f)) return true;
            }
            // The neck widens from 4.8 to 5.8, where the shoulder notch begins.
            return y >= 19f && y <= 29f && x <= Mathf.Lerp(4.8f, 5.8f, (y - 19f) / 10f);
        }

        private static bool InBody(float x, float y)
        {
            if (y < 24f || y > 91f) return false;
            // The notch under each shoulder is where the arm's own shell reaches its high edge.
            if (x > 5.8f && x <= 17.5f && y < Shoulder(x)) return false;
            // Half-width by height band. For example, at y = 38.5 the smoothed step gives 16.5.
            // The last band tapers to zero at y = 91.
            float edge = y < 33f ? 17.5f
                : y < 44f ? Mathf.Lerp(17.5f, 15.5f, Smooth((y - 33f) / 11f))
                : y < 58f ? Mathf.Lerp(15.5f, 14f, (y - 44f) / 14f)
                : y < 66f ? Mathf.Lerp(14f, 12.5f, (y - 58f) / 8f)
                : y < 78f ? Mathf.Lerp(12.5f, 15f, Smooth((y - 66f) / 12f))
                : Mathf.Lerp(15f, 0f, Mathf.Pow((y - 78f) / 13f, .8f));
            return x <= edge;
        }

        private static bool InArm(float x, float y)
        {
            // The shoulder ellipse only counts below the shoulder line, matching the body's notch.
            if ((Ellipse(x, y, 19.4f, 41f, 6f, 10f) && y >= Shoulder(x))
                || Cone(x, y, 21f, 44f, 5f, 23.5f, 63f, 3.4f)
                || Cone(x, y, 23.5f, 63f, 3.7f, 24.5f, 70f, 4.3f)
                || Cone(x, y, 24.5f, 70f, 4.3f, 25f, 86f, 2.6f)
                || Cone(x, y, 25f, 87f, 2.9f, 25.3f, 93f, 3.5f)) return true;
            // Hand: sloped wrist into a blunt palm.
            return Cone(x, y, 25.3f, 93f, 3.5f, 25f, 99f, 2.2f);
        }

        private static bool InLeg(float x, float y)
        {
            return Cone(x, y, 7.6f, 84f, 7.6f, 6.8f, 108f, 7f)
                || Cone(x, y, 6.8f, 108f, 7f, 6.4f, 131f, 4.8f)
                || Cone(x, y, 6.4f, 131f, 4.8f, 7.4f, 143f, 5.6f)
                || Cone(x, y, 7.4f, 143f, 5.6f, 7f, 164f, 2.6f)
                || Ellipse(x, y, 8.6f, 170f, 5f, 4f);
        }

        /// <summary>The shoulder line: level near the middle, sloping down beyond it. Shared
        /// by the body and arm shells, so the two join without a step.</summary>
        private static float Shoulder(float x) =>
            26f + 4.6f * Mathf.Pow(Mathf.Max(0f, x - 5.8f) / 11.7f, 1.4f);

        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        private static bool Cone(float x, float y, float ax, float ay, float ra,
                                 float bx, float by, float rb)
        {
            var a = new Vector2(ax, ay);
            var ab = new Vector2(bx, by) - a;
            var p = new Vector2(x, y);
            // Clamping t gives rounded ends. The radius varies linearly from ra to rb along the
            // segment.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            float reach = Mathf.Lerp(ra, rb, t);
            return (p - (a + ab * t)).sqrMagnitude <= reach * reach;
        }

        private static bool Ellipse(float x, float y, float cx, float cy, float rx, float ry)
        {
            float u = (x - cx) / rx, v = (y - cy) / ry;
            return u * u + v * v <= 1f;
        }

        /// <summary>Outline dark, standing body cream, covered regions hatched by coverage.
        /// The hatch pattern is fixed per position, so it holds still while the coverage
        /// fractions update.</summary>
        public static void Draw(PixelPaint p, int x, int y, float[] covered, Part lit = Part.None)
        {
            var parts = Parts;
            for (int py = 0; py < H; py++)
                for (int px = 0; px < W; px++)
                {
                    int id = parts[py * W + px];
                    if (id < 0) continue;
                    // A null or too-short coverage array reads as zero coverage.
                    float cov = covered != null && id < covered.Length ? Mathf.Clamp01(covered[id]) : 0;
                    var fill = id == (int)lit ? PixelUI.PaperLight : PixelUI.Paper;
                    var ink = Hatched(px, py, cov) ? (id == (int)lit ? PixelUI.InkDark : PixelUI.Ink) : fill;
                    bool edge = false, recede = false;
                    // A neighbour of a lower part darkens this pixel, so adjoining parts keep
                    // a line between them.
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = px + (d == 0 ? -1 : d == 1 ? 1 : 0);
                        int ny = py + (d == 2 ? -1 : d == 3 ? 1 : 0);
                        // Off-canvas neighbours count as outside, so the figure's border is always
                        // outlined.
                        int other = nx < 0 || ny < 0 || nx >= W || ny >= H ? -1 : parts[ny * W + nx];
                        if (other < 0) edge = true;
                        else if (other != id && other < id) recede = true;
                    }
                    // The seam between the two legs.
                    if (id == (int)Part.Legs && px == 42) recede = true;
                    // The outline overrides both the hatch and the seam.
                    if (edge) ink = id == (int)lit ? PixelUI.Black : PixelUI.InkDark;
                    else if (recede) ink = PixelUI.InkDark;
                    p.Set(x + px, y + py, ink);
                }
        }

        /// <summary>Whether a body pixel is ink at hatch coverage c in [0,1]; the pattern gets
        /// denser as c rises.</summary>
        private static bool Hatched(int i, int j, float c)
        {
            // Below 4 % nothing is hatched. The diagonals then thin from every 6th to every 3rd,
            // and above 75 % they cross-hatch.
            if (c < .04f) return false;
            // The +256 keeps the difference non-negative, down to 0 − 175, so % never sees a
            // negative.
            int s = i + j, d = i - j + 256;
            if (c < .25f) return s % 6 == 0;
            if (c < .5f) return s % 4 == 0;
            if (c < .75f) return s % 3 == 0;
            return s % 3 == 0 || d % 4 == 0;
        }
    }
}
