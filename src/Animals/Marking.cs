/*
 * Decides which material (Stuff) a spot on a horse model shows, from its position, normal, body
 * part number and the stuff already there. Paint tests layers in a fixed order: the eye, then
 * tack, barding and armour, then the head's bridle or halter and white face marks, then the coat's
 * pattern, so an earlier match hides every later one. Shell and Swells use the same per-piece
 * distance functions as Armoured, so an armour piece's shape and its painted trim, rivets and
 * patterns agree. Body armour, barding and tack tests first undo the body's bend with Unbent, so
 * their limits are given in straight-body coordinates.
 */
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// What covers a horse's coat: its colour and pattern, a face marking, a halter, and the tack, barding and armour laid over it.
    /// </summary>
    public struct Marking
    {
        /// <summary>
        /// Subtracted from the gap between the body and rest distances in Shell before it is halved
        /// into the body pieces' extra bound.
        /// </summary>
        const float Owns = 0.02f;

        /// <summary>Where the eye is along the head, as a fraction of the head's length from the poll.</summary>
        const float EyeAt = 0.27f;

        /// <summary>How far in front of and beside the head's axis the eye sits.</summary>
        const float EyeFront = 0.012f;
        const float EyeSide = 0.09f;

        /// <summary>The radius of the hole left in a chanfron around the eye.</summary>
        const float EyeHole = 0.034f;

        /// <summary>
        /// Picks the white marking Paint draws on the front of the head.
        /// </summary>
        public FaceMark face;
        /// <summary>
        /// Only DappleGrey and FleaBittenGrey change what Coated draws.
        /// </summary>
        public Coat coat;

        /// <summary>Whether a halter is worn where there is no bridle.</summary>
        public bool halter;

        /// <summary>Whether the coat is roan.</summary>
        public bool roan;

        /// <summary>Whether a dun's dorsal stripe is worn.</summary>
        public bool dun;

        /// <summary>The head's place and axes.</summary>
        public HorseModel.HeadFrame head;

        /// <summary>The saddle and straps.</summary>
        public TackMarks tack;

        /// <summary>The barding.</summary>
        public DrapeMarks drape;

        /// <summary>The armour pieces and their measures.</summary>
        public ArmourMarks armour;

        /// <summary>
        /// The base width of this file's patterns. Many literal widths below are multiples of it;
        /// for example, 0.09677419 is three Pixels and 0.025806451 is 0.8 of one.
        /// </summary>
        const float Pixel = 0.032258064f;

        /// <summary>
        /// Half-width of a strap line, 0.55 of a Pixel. It also sets the width of a rivet dot.
        /// </summary>
        const float Strap = 0.017741935f;

        /// <summary>How far a point lies outside the nearest armour piece's shell, and which piece that is.</summary>
        public static float Shell(in ArmourMarks a, in HorseModel.HeadFrame head, Vector3 p, float skin, float body, float rest, float neck, float face, out int part, int near = -1)
        {
            // Part stays -1 when no piece is tested or the point is far outside.
            part = -1;
            // Early out: a point more than 0.04 beyond the thickest piece (a.most) cannot touch
            // any shell. For example, skin 0.3 and most 0.1 returns 0.2 with no piece.
            if (skin > a.most + 0.04f) return skin - a.most;
            // Returned unchanged, with part -1, when no piece applies.
            var best = 1e9f;
            // Near is a bit mask, and the default -1 sets every bit. Bits 1 or 2 enable the body
            // pieces and the crinet; bits 2, 4 or 8 enable the chanfron.
            if ((a.peytral > 0f || a.flanchard > 0f || a.crupper > 0f) && (near & 3) != 0)
            {
                // The body pieces' limits are given in straight-body coordinates, so the bend is
                // undone once and the result is shared by all three pieces.
                var q = Unbent(a.bend, p);
                // Extra bound for each body piece; it is positive once body exceeds rest plus
                // Owns.
                var dy = (body - rest - Owns) * 0.5f;
                // Each piece is the intersection (max) of the skin pushed out by its thickness and
                // the piece's region. Keep takes the minimum, the union, and records the winner: 9
                // peytral, 6 flanchard, 10 crupper, 7 crinet, 8 chanfron.
                if (a.peytral > 0f) Keep(ref best, ref part, Mathf.Max(skin - a.peytral, Mathf.Max(Peytral(in a, q, out _), dy)), 9);
                if (a.flanchard > 0f) Keep(ref best, ref part, Mathf.Max(skin - a.flanchard, Mathf.Max(Flanchard(in a, q, out _), dy)), 6);
                if (a.crupper > 0f) Keep(ref best, ref part, Mathf.Max(skin - a.crupper, Mathf.Max(Crupper(in a, q, out _), dy)), 10);
            }
            if (a.crinet > 0f && (near & 3) != 0)
                Keep(ref best, ref part, Mathf.Max(skin - a.crinet, Mathf.Max(Crinet(in a, p, out _, out _, out _), (Mathf.Min(body, neck) - face) * 0.5f)), 7);
            if (a.chanfron > 0f && (near & 14) != 0)
                Keep(ref best, ref part, Mathf.Max(skin - a.chanfron, Chanfron(in a, in head, p, out _, out _, out _, out _)), 8);
            return best;
        }

        /// <summary>How thick the armour lies over this part of the body.</summary>
        public static float Swells(in ArmourMarks a, int part)
        {
            // Part 0 takes the thickest body piece, part 1 the thickest neck-reaching piece, and
            // parts 2 and 3 the chanfron or crinet. Any other part gets 0.
            switch (part)
            {
                case 0: return Mathf.Max(Mathf.Max(a.peytral, a.flanchard), Mathf.Max(a.crupper, a.crinet));
                case 1: return Mathf.Max(a.crinet, Mathf.Max(a.peytral, a.chanfron));
                case 2: case 3: return Mathf.Max(a.chanfron, a.crinet);
                default: return 0f;
            }
        }

        /// <summary>
        /// True for Head and every Stuff declared after it, so it depends on the enum's order.
        /// </summary>
        public static bool Worn(Stuff stuff) => stuff >= Stuff.Head;

        /// <summary>
        /// Strict less-than means a tie keeps the piece tested first.
        /// </summary>
        static void Keep(ref float best, ref int part, float d, int piece)
        {
            if (d < best) { best = d; part = piece; }
        }

        static float Peytral(in ArmourMarks a, Vector3 q, out float along)
        {
            // Positive behind the peytral's back edge.
            var from = a.peytralBack - q.x;
            // Distance above a top edge that rises 0.3 per unit of x around x 0.55. The factor
            // 0.958 is close to 1/sqrt(1+0.3²), which turns the vertical gap into a distance from
            // that slanted edge.
            var top = (q.y - a.peytralTop - 0.3f * (q.x - 0.55f)) * 0.958f;
            // The bottom edge drops by 0.15 per unit of x ahead of 0.55. The factor 0.989 is close
            // to 1/sqrt(1+0.15²).
            var low = (a.peytralLow + 0.15f * Mathf.Max(0f, 0.55f - q.x) - q.y) * 0.989f;
            // Along is the coordinate rivets are spaced on. It runs upward when the back edge is
            // nearest, and otherwise runs around the chest as x minus |z|.
            along = from > Mathf.Max(top, low) ? q.y : q.x - Mathf.Abs(q.z);
            return Mathf.Max(from, Mathf.Max(top, low));
        }

        static float Flanchard(in ArmourMarks a, Vector3 q, out float along)
        {
            // Distance outside a slab that starts 0.03 behind the peytral's back and ends 0.03
            // before the crupper's front, so the flanchard overlaps both.
            var d = Mathf.Max(q.x - a.peytralBack - 0.03f, a.crupperFront - 0.03f - q.x);
            // Distance outside the band from flankLow to flankTop.
            var dy = Mathf.Max(q.y - a.flankTop, a.flankLow - q.y);
            along = d > dy ? q.y : q.x;
            return Mathf.Max(d, dy);
        }

        static float Crupper(in ArmourMarks a, Vector3 q, out float along)
        {
            // Negative behind crupperFront, so the crupper covers the rear.
            var from = q.x - a.crupperFront;
            var low = a.crupperLow - q.y;
            // A sphere of radius tailHole around the dock is cut out of the piece.
            var hole = a.tailHole - (q - a.dock).magnitude;
            along = from > low ? q.y : -q.x - Mathf.Abs(q.z);
            // Near the tail hole, along becomes the angle around the dock times its radius, which
            // is arc length, so rivets circle the hole evenly.
            if (hole > Mathf.Max(from, low)) along = Mathf.Atan2(q.y - a.dock.y, q.z) * a.tailHole;
            return Mathf.Max(Mathf.Max(from, low), hole);
        }

        static float Crinet(in ArmourMarks a, Vector3 p, out float along, out float t, out float h)
        {
            // T is the fraction along the neck from neckFrom; it assumes neckAlong has unit
            // length.
            t = Vector3.Dot(p - a.neckFrom, a.neckAlong) / a.neckLength;
            // Distance beyond the crinet's span from crinetFrom to crinetTo, in neck-length units.
            var end = Mathf.Max(a.crinetFrom - t, t - a.crinetTo) * a.neckLength;
            h = 0f;
            along = t * a.neckLength;
            // Far beyond the span the curve is not needed, so h stays 0.
            if (end > 0.05f) return end;
            // W spreads the clamped t over three segments of the neck0–neck3 polyline and its
            // outward directions over0–over3. For example, t 0.5 gives w 1.5, halfway between
            // neck1 and neck2.
            var w = Mathf.Clamp01(t) * 3f;
            Vector3 tap, outward;
            if (w < 1f) { tap = Vector3.Lerp(a.neck0, a.neck1, w); outward = Vector3.Lerp(a.over0, a.over1, w); }
            else if (w < 2f) { tap = Vector3.Lerp(a.neck1, a.neck2, w - 1f); outward = Vector3.Lerp(a.over1, a.over2, w - 1f); }
            else { tap = Vector3.Lerp(a.neck2, a.neck3, w - 2f); outward = Vector3.Lerp(a.over2, a.over3, w - 2f); }
            // H is the height of p above the neck curve along the local outward direction.
            h = Vector3.Dot(p - tap, outward);
            // Positive once p lies more than crinetDown inside the curve, which bounds how far the
            // crinet reaches down the neck.
            var o = -h - a.crinetDown;
            if (o > end) along = h;
            return Mathf.Max(end, o);
        }

        static float Chanfron(in ArmourMarks a, in HorseModel.HeadFrame head, Vector3 p, out float along, out float t, out float f, out float s)
        {
            var r = p - head.poll;
            var length = head.length;
            // T is a fraction of the head's length measured from the poll, f is the offset toward
            // the front, and s is the offset to the side.
            t = Vector3.Dot(r, head.along) / length;
            f = Vector3.Dot(r, head.front);
            s = Vector3.Dot(r, head.side);
            var end = Mathf.Max(a.chanfronFrom - t, t - a.chanfronTo) * length;
            // The lower edge drops from cheekLow to noseLow over 0.15 of the head's length.
            var slope = (a.noseLow - a.cheekLow) / (0.15f * length);
            // The lower edge follows cheekLow until t 0.55 and noseLow after t 0.7, with a
            // straight ramp between. Dividing by sqrt(1+slope²) scales the gap as a distance from
            // the ramp.
            var o = (Mathf.Lerp(a.cheekLow, a.noseLow, Mathf.Clamp01((t - 0.55f) / 0.15f)) - f) / Mathf.Sqrt(1f + slope * slope);
            // An eye hole of radius EyeHole is cut around each eye; |s| mirrors one hole to both
            // sides.
            var h = EyeHole - new Vector3((t - EyeAt) * length, f - EyeFront, Mathf.Abs(s) - EyeSide).magnitude;
            along = end > o ? s : t * length;
            // Around the eye hole, along is arc length around the hole, as for the crupper's tail
            // hole.
            if (h > Mathf.Max(end, o)) along = Mathf.Atan2(f - EyeFront, (t - EyeAt) * length) * EyeHole;
            return Mathf.Max(Mathf.Max(end, o), h);
        }

        /// <summary>What a spot on the body shows: the eye, tack, barding, armour, the coat's pattern or a white face marking, else the stuff it already had.</summary>
        public static Stuff Paint(in Marking m, Vector3 p, Vector3 n, int part, Stuff stuff)
        {
            // Parting is the side offset from the head's midline, and its sign tells which side of
            // the head the spot is on.
            var r = p - m.head.poll;
            var parting = Vector3.Dot(r, m.head.side);
            // Part 3 shows as eye only where its normal points out of the head's side on its own
            // side.
            if (part == 3)
                return Vector3.Dot(n, m.head.side * Mathf.Sign(parting)) > 0.6f ? Stuff.Eye : stuff;
            // Parts whose Under value differs from themselves are painted as armour below. Under
            // value 2 is treated as the head and kept free of body tack.
            var under = HorseArmour.Under(part);
            if (m.tack.on)
            {
                // Part 5 is painted as the saddle.
                if (part == 5) return Saddled(in m.tack, p, n, stuff);
                if (under != 2)
                {
                    // The saddle cloth is drawn only on bare parts, where Under returns the part
                    // itself, and never on armour.
                    var g = Tacked(in m.tack, p, n, under == part);
                    if (g != Stuff.Coat) return g;
                }
            }
            // Barding covers only parts whose Under value is 0 or 1, and a hit hides the armour
            // under it.
            if (m.drape.on && (under == 0 || under == 1))
            {
                var d = Draped(in m.drape, p, n, under);
                if (d != Stuff.Coat) return d;
            }
            if (under != part) return Armoured(in m, p, n, part, stuff);
            if (part != 2)
            {
                // Stuff already set on the body is kept, and only plain coat gets a pattern.
                if (stuff != Stuff.Coat) return stuff;
                return Coated(in m, p, n);
            }
            // On a roan, the head's coat shows as Stuff.Head, and the face marks below still go
            // over it.
            if (m.roan && stuff == Stuff.Coat) stuff = Stuff.Head;
            // U is the fraction of the head's length from the poll.
            var u = Vector3.Dot(r, m.head.along) / m.head.length;
            var facing = Vector3.Dot(n, m.head.front);
            // A bridle takes the place of the halter, so the halter is drawn only when there is no
            // bridled tack.
            if (m.tack.on && m.tack.bridle)
            {
                if (Bridled(in m.tack, u, facing, parting, Vector3.Dot(r, m.head.front))) return Stuff.Strap;
            }
            else if (m.halter && Haltered(u, facing, parting, Vector3.Dot(r, m.head.front))) return Stuff.Halter;
            if (facing > 0.35f)
            {
                // Half is the half-width of white either side of the midline over a span of u. A
                // star spans 0.16 to EyeAt and is 0.03 wide each side. StarStripe tests the star
                // first, so from 0.2 to 0.27 it stays 0.03 wide. A blaze widens with u: at u 0.5
                // it is about 0.036 each side.
                var half = m.face switch
                {
                    FaceMark.Star => u > 0.16f && u < EyeAt ? 0.03f : 0f,
                    FaceMark.Stripe => u > 0.2f && u < 0.62f ? 0.014f : 0f,
                    FaceMark.StarStripe => u > 0.16f && u < EyeAt ? 0.03f : u > 0.2f && u < 0.62f ? 0.014f : 0f,
                    FaceMark.Blaze => u > 0.14f && u < 0.98f ? Mathf.Lerp(0.03f, 0.042f, u) : 0f,
                    FaceMark.Snip => u > 0.82f && u < 0.98f ? 0.022f : 0f,
                    FaceMark.BaldFace => u > 0.1f && u < 1.1f ? 0.08f : 0f,
                    _ => 0f,
                };
                // For example, a Star at u 0.2 whitens front-facing spots within 0.03 of the
                // midline.
                if (Mathf.Abs(parting) < half) return Stuff.White;
            }
            return stuff;
        }

        /// <summary>What the coat is where nothing hangs over it: a dun's dorsal stripe, a dapple grey's dapples or a flea-bitten grey's flecks, else the plain coat.</summary>
        static Stuff Coated(in Marking m, Vector3 p, Vector3 n)
        {
            // A dun's stripe covers upward-facing spots within 0.014 of the midline, ahead of x
            // -0.48.
            if (m.dun && n.y > 0.75f && Mathf.Abs(p.z) < 0.014f && p.x > -0.48f) return Stuff.Dorsal;
            // Dapples are skipped on surfaces facing steeply down.
            if (m.coat == Coat.DappleGrey && n.y > -0.35f)
            {
                // Cellular noise: space is cut into cubes of 0.085, and each cube gets one point
                // jittered by the hash. A spot is dappled when a point lies near it.
                var at = p / 0.085f;
                var k = new Vector3Int(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y), Mathf.FloorToInt(at.z));
                // Starts above any distance the 27 neighbouring cubes can give.
                var c = 9f;
                for (var x = -1; x <= 1; x++)
                    for (var y = -1; y <= 1; y++)
                        for (var z = -1; z <= 1; z++)
                        {
                            var q = k + new Vector3Int(x, y, z);
                            // Salts 1, 2 and 3 give each cube's point independent x, y and z
                            // offsets within the cube.
                            var b = (Vector3)q + new Vector3(Hash(q, 1), Hash(q, 2), Hash(q, 3));
                            c = Mathf.Min(c, (at - b).sqrMagnitude);
                        }
                // The threshold is in squared cube units, so the dapples are about 0.45 cubes in
                // radius.
                if (c < 0.2f) return Stuff.Dapple;
            }
            if (m.coat == Coat.FleaBittenGrey)
            {
                var at = p / 0.024f;
                // Each cube of 0.024 is a fleck with a chance of about 8%, and the result is fixed
                // for that cube.
                if (Hash(new Vector3Int(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y), Mathf.FloorToInt(at.z)), 7) < 0.08f) return Stuff.Fleck;
            }
            return Stuff.Coat;
        }

        static float Hash(Vector3Int at, int salt)
        {
            // Mixes the cube's coordinates and the salt, so equal inputs always give the same
            // value.
            int h = at.x * 73856093 ^ at.y * 19349663 ^ at.z * 83492791 ^ (int) ((uint) (salt * 2654435761L));
            h = (h ^ (int) ((uint) h >> 13)) * 1540483477;
            h ^= (int) ((uint) h >> 15);
            // Keeps the low 24 bits and scales them into the range 0 to 1, excluding 1.
            return (h & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// True for Seam and every later Stuff except Girth, so it depends on the enum's order.
        /// </summary>
        public static bool Laid(Stuff stuff) => stuff >= Stuff.Seam && stuff != Stuff.Girth;

        public static bool Thin(Stuff stuff) => stuff == Stuff.Strap || stuff == Stuff.Girth || stuff == Stuff.Seam;

        /// <summary>
        /// Width of the trim band along an armour piece's edge.
        /// </summary>
        const float Arris = Pixel;

        /// <summary>What stuff goes on an armour piece's edge: the material's trim.</summary>
        static Stuff Bound(Stuff made) { return made == Stuff.Plate ? Stuff.Rim : made == Stuff.Mail ? Stuff.Rivet : made == Stuff.Boiled ? Stuff.Stitch : Stuff.Boiled; }

        /// <summary>What an armour piece's surface is: its trim at the edge, rivets, mail rings, quilting, lames, a badge or a keel, else the piece's own stuff.</summary>
        static Stuff Armoured(in Marking m, Vector3 p, Vector3 n, int part, Stuff stuff)
        {
            // Read by reference without copying the armour struct.
            ref readonly var a = ref m.armour;
            // A spot already marked Arms keeps it.
            if (stuff == Stuff.Arms) return Stuff.Arms;
            float d;
            float along;
            float col = 0f;
            float row = 0f;
            float beside = 0f;
            Vector2 uv;
            Stuff trim;
            switch (part)
            {
                case 7:
                    // For the crinet, col is the fraction along the neck and row is the height
                    // above the neck curve.
                    d = Crinet(in a, p, out along, out col, out row);
                    uv = new Vector2(col * a.neckLength, row);
                    trim = a.crinetIs;
                    // From lamesFrom onward the crinet is plate lames, whatever crinetIs says.
                    if (a.lames > 0 && col >= a.lamesFrom) trim = Stuff.Plate;
                    break;
                case 8:
                    d = Chanfron(in a, in m.head, p, out along, out col, out row, out beside);
                    // For the chanfron, uv is the distance from the poll along the head and the
                    // side offset.
                    uv = new Vector2(col * m.head.length, beside);
                    trim = a.chanfronIs;
                    var at = p - m.head.poll;
                    var across = Vector3.Dot(n, m.head.front);
                    var cheek = Vector3.Dot(at, m.head.front);
                    // The bridle or halter is drawn over the chanfron with the same tests Paint
                    // uses for the bare head.
                    if (m.tack.on && m.tack.bridle)
                    {
                        if (Bridled(in m.tack, col, across, beside, cheek)) return Stuff.Strap;
                    }
                    else if (m.halter && Haltered(col, across, beside, cheek)) return Stuff.Halter;
                    break;
                default:
                    var q = Unbent(a.bend, p);
                    d = part == 10 ? Crupper(in a, q, out along) : part == 9 ? Peytral(in a, q, out along) : Flanchard(in a, q, out along);
                    // The U coordinate wraps around the chest for the peytral and around the rump
                    // for the crupper, so patterns run continuously across the midline.
                    uv = new Vector2(part == 10 ? -q.x - Mathf.Abs(q.z) : part == 9 ? q.x - Mathf.Abs(q.z) : q.x, q.y);
                    trim = part == 10 ? a.crupperIs : part == 9 ? a.peytralIs : a.flanchardIs;
                    // A quilted peytral returns at once: a stitch line every three Pixels, with no
                    // edge trim or rivets.
                    if (part == 9 && a.hourt)
                        return Mathf.Repeat(uv.x, 0.09677419f) < 0.025806451f ? Stuff.Stitch : Stuff.Quilt;
                    // A crupper's ridge is a rim line along the spine on upward-facing spots, kept
                    // clear of the edge band.
                    if (part == 10 && a.ridge && Mathf.Abs(q.z) < Pixel / 2f && n.y > 0.3f && -d > Arris)
                        return Stuff.Rim;
                    if (part == 9 && a.laced > 0f && -d > Arris)
                    {
                        // Lacing runs along both sides at |z| equal to laced. It is a stitch line
                        // along the lacing, and cross laces every two Pixels within 1.4 Pixels of
                        // it.
                        var o = Mathf.Abs(Mathf.Abs(q.z) - a.laced);
                        if (o < Pixel / 2f)
                            return Stuff.Stitch;
                        if (o < 0.04516129f && Mathf.Repeat(q.y, 2f * Pixel) < Arris)
                            return Stuff.Lace;
                    }
                    break;
            }
            // D is negative inside the piece's region, so depth is the distance in from its edge;
            // the skin thickness plays no part here.
            var depth = -d;
            // The outer Pixel of every piece shows its material's trim from Bound.
            if (depth < Arris) return Bound(trim);
            // Rivets sit in a band within 2.6 Pixels of the edge, one at the middle of each
            // rivetStep along the edge. The chanfron has none.
            if (a.rivetStep > 0f && part != 8 && depth < 0.08387096f && Mathf.Abs(Mathf.Repeat(along, a.rivetStep) - 0.5f * a.rivetStep) < Strap)
                return Stuff.Rivet;
            if (trim == Stuff.Mail)
            {
                // Mail is drawn in rows two Pixels high, and odd rows are shifted half a cell so
                // the rings interlock.
                var r = Mathf.FloorToInt(uv.y / (2f * Pixel));
                var c = uv.x / (2f * Pixel) + (r & 1) * 0.5f;
                var f = c - Mathf.Floor(c);
                // The upper half of each row, beyond the first quarter of each cell, shows as
                // Plate.
                return uv.y / (2f * Pixel) - r > 0.5f && f > 0.25f ? Stuff.Plate : Stuff.Mail;
            }
            if (trim == Stuff.Quilt)
                return Mathf.Repeat(uv.x, 0.09677419f) < 0.022580644f ? Stuff.Stitch : Stuff.Quilt;
            if (part == 7 && a.lames > 0 && col >= a.lamesFrom)
            {
                // The lamed stretch from lamesFrom to crinetTo is split into a.lames equal bands,
                // and a stitch marks the last 0.8 Pixel of each band.
                var band = (a.crinetTo - a.lamesFrom) * a.neckLength / a.lames;
                if (Mathf.Repeat((col - a.lamesFrom) * a.neckLength, band) > band - 0.025806451f)
                    return Stuff.Stitch;
            }
            if (part == 8)
            {
                var length = m.head.length;
                // Distance from a point on the midline 0.2 of the head's length from the poll.
                var round = new Vector2(uv.x - 0.2f * length, beside).magnitude;
                // Badge 1 is a round boss of radius 0.03 there.
                if (a.badge == 1 && round < 0.03f) return Stuff.Rivet;
                // Badge 2 is a shield that starts 0.13 of the head's length from the poll, is 0.07
                // long at the midline and narrows to the sides.
                if (a.badge == 2 && Mathf.Abs(beside) < 0.032f && uv.x > 0.13f * length && uv.x < 0.13f * length + 0.07f - Mathf.Abs(beside) * 0.6f)
                    return Stuff.Arms;
                // A keel is a line down the front midline, drawn as rim on plate and as stitch
                // otherwise.
                if (a.keel && Mathf.Abs(beside) < 0.014516128f && Vector3.Dot(n, m.head.front) > 0.5f)
                    return trim == Stuff.Plate ? Stuff.Rim : Stuff.Stitch;
            }
            return trim;
        }

        /// <summary>What the barding shows at a spot, or the coat where it doesn't reach.</summary>
        static Stuff Draped(in DrapeMarks d, Vector3 p, Vector3 n, int part)
        {
            if (part == 1)
            {
                // Fraction along the neck; the neck barding covers up to d.neck.
                var along = Vector3.Dot(p - d.neckFrom, d.neckAlong) / d.neckLength;
                if (d.neck <= 0f || along >= d.neck) return Stuff.Coat;
                // The last argument is the distance left to the barding's end along the neck.
                return DrapeMarks.Skin(in d, d.chest + along * d.neckLength, p.y, DrapeMarks.Across(in d, p, along), (d.neck - along) * d.neckLength);
            }
            var q = Unbent(d.bend, p);
            // The is the value Round gives for this spot; Drip turns it into the height the
            // barding hangs down to.
            var the = DrapeMarks.Round(in d, q.x, q.z);
            // Below that height, by more than two Pixels, or on steeply downward-facing spots, the
            // coat shows.
            if (n.y < -0.35f || q.y < DrapeMarks.Drip(in d, the) - 2f * Pixel) return Stuff.Coat;
            // A girdled barding shows a girth band 0.03 either side of joinX.
            if (d.girdled && Mathf.Abs(q.x - d.joinX) < 0.03f) return Stuff.Girth;
            // On the body, 9 is passed as the distance to the barding's end.
            return DrapeMarks.Skin(in d, the, q.y, q.z, 9f);
        }

        public static bool Haltered(float u, float facing, float across, float cheek)
        {
            // Noseband around u 0.66.
            if (Mathf.Abs(u - 0.66f) < 0.045f) return true;
            // The poll strap near u 0.06 is skipped where the head faces straight forward.
            if (Mathf.Abs(u - 0.06f) < 0.04f && facing < 0.9f) return true;
            // Cheek straps run between the two bands, away from the midline, at a front offset
            // easing from -0.02 toward -0.035.
            return u > 0.06f && u < 0.66f && Mathf.Abs(cheek - Mathf.Lerp(-0.02f, -0.035f, u)) < 0.014f && Mathf.Abs(across) > 0.035f;
        }

        /// <summary>What the tack shows at a body spot: the girth, the saddle flap, breast collar and haunch straps, and the saddle cloth.</summary>
        static Stuff Tacked(in TackMarks t, Vector3 p, Vector3 n, bool clothed = true)
        {
            var q = Unbent(t.bend, p);
            // The girth leans with height: at q.y 0.5 it is at girthX, and it moves girthLean for
            // each unit above that.
            var girthAt = t.girthX + t.girthLean * (q.y - 0.5f);
            // With girthOver set, the girth is drawn over the flap.
            if (t.girthOver && Mathf.Abs(q.x - girthAt) < t.girthHalf) return Stuff.Girth;
            // SideBox is negative inside the flap, so the tests below are inside it.
            var flap = SideBox(q, t.flapFront, t.flapBack, t.flapHem, t.flapRound, 0f, t.flapTaper);
            if (flap < 0f)
            {
                // The flap's outer Pixel is a seam, and an optional trim line runs flapTrim
                // further in.
                if (flap > -Pixel) return Stuff.Seam;
                if (t.flapTrim > 0f && flap < -t.flapTrim && flap > -t.flapTrim - Pixel) return t.flapTrimIn;
                return t.flap;
            }
            // Without girthOver, the girth shows only outside the flap and below its hem.
            if (!t.girthOver && Mathf.Abs(q.x - girthAt) < t.girthHalf && q.y < t.flapHem + 0.01f) return Stuff.Girth;
            if (t.breast && q.x > t.breastX - Pixel && q.x < 0.62f)
            {
                // The breast collar follows a curve from (breastX, breastY) down to (0.595,
                // breastLow).
                if (Mathf.Abs(q.y - Arc(q.x, t.breastX, t.breastY, 0.595f, t.breastLow)) < t.breastHalf) return Stuff.Strap;
                for (var i = 0; i < t.breastDrops; i++)
                {
                    // Drops are spaced 0.07 apart from x 0.33. Each is a brass piece hanging 2.2
                    // Pixels below the collar, seen only on side-facing spots.
                    var x = 0.33f + 0.07f * i;
                    var y = Arc(x, t.breastX, t.breastY, 0.595f, t.breastLow);
                    if (Mathf.Abs(q.x - x) < Pixel / 2f && q.y < y && q.y > y - 0.07096774f && Mathf.Abs(n.z) > 0.5f) return Stuff.Brass;
                }
            }
            // The crupper strap runs along the spine from crupperFrom back to x -0.53.
            if (t.crupper && q.x < t.crupperFrom && q.x > -0.53f && Mathf.Abs(q.z) < Strap && n.y > 0.2f) return Stuff.Strap;
            if (t.haunch && q.x < t.haunchX - Pixel)
            {
                // The haunch strap curves back toward x -0.53 and is drawn 1.6 times wider when it
                // carries drops.
                if (Mathf.Abs(q.y - Arc(q.x, t.haunchX, t.haunchY, -0.53f, t.haunchLow)) < (t.haunchDrops > 0 ? 1.6f : 1f) * Strap) return Stuff.Strap;
                for (var i = 0; i < t.haunchDrops; i++)
                {
                    // Drops hang every 0.09 from x -0.24. The strap comes down to two Pixels above
                    // the curve's point lowered by 0.1, then a brass end shows on side-facing
                    // spots.
                    var x = -0.24f - 0.09f * i;
                    if (Mathf.Abs(q.x - x) >= Strap) continue;
                    var y = Arc(x, t.haunchX, t.haunchY, -0.53f, t.haunchLow) - 0.1f;
                    if (q.y > y + 2f * Pixel) return Stuff.Strap;
                    if (q.y > y && Mathf.Abs(n.z) > 0.4f) return Stuff.Brass;
                }
            }
            // Callers pass clothed false for parts the saddle cloth must not cover.
            if (!clothed) return Stuff.Coat;
            var cloth = SideBox(q, t.clothFront, t.clothBack, t.clothHem, t.clothRound, t.clothPoint, 0f);
            if (cloth >= 0f) return Stuff.Coat;
            // Within a Pixel of the cloth's hem, clothCut 1 cuts away every other two-Pixel block,
            // and clothCut 2 alternates seam and trim every Pixel.
            if (q.y - t.clothHem < Pixel)
            {
                if (t.clothCut == 1 && Mathf.FloorToInt(q.x / (2f * Pixel)) % 2 == 0) return Stuff.Coat;
                if (t.clothCut == 2) return Mathf.FloorToInt(q.x / Pixel) % 2 != 0 ? Stuff.Seam : Stuff.Trim;
            }
            // A border of width clothBorder inside the cloth's edge shows as trim.
            if (cloth > -t.clothBorder) return Stuff.Trim;
            if (t.spangled && q.y < 0.93f)
            {
                // Spangles: on a grid of 2.5-Pixel cells, every other cell in a checkerboard has a
                // one-Pixel brass square at its centre, below height 0.93.
                var i = Mathf.FloorToInt(q.x / 0.08064516f);
                var j = Mathf.FloorToInt(q.y / 0.08064516f);
                if (((i + j) & 1) == 0 && Mathf.Abs(q.x - (i + 0.5f) * 0.08064516f) < Pixel / 2f && Mathf.Abs(q.y - (j + 0.5f) * 0.08064516f) < Pixel / 2f)
                    return Stuff.Brass;
            }
            return t.cloth;
        }

        /// <summary>What the saddle itself shows: the girth over it, its rim on top and its seam below.</summary>
        static Stuff Saddled(in TackMarks t, Vector3 p, Vector3 n, Stuff stuff)
        {
            var q = Unbent(t.bend, p);
            // Uses the same leaning girth line as Tacked.
            if (t.girthOver && Mathf.Abs(q.x - t.girthX - t.girthLean * (q.y - 0.5f)) < t.girthHalf) return Stuff.Girth;
            if (stuff == Stuff.Leather || stuff == Stuff.Bone)
            {
                // Only leather or bone saddles get a rim on upward-facing spots above rimAbove and
                // a seam on spots below seamBelow that don't face up.
                if (q.y > t.rimAbove && n.y > 0.2f) return t.rimIn;
                if (q.y < t.seamBelow && n.y < 0.3f) return Stuff.Seam;
            }
            return stuff;
        }

        static bool Bridled(in TackMarks t, float u, float facing, float across, float cheek)
        {
            // Crownpiece at the poll, left off where the head faces straight forward.
            if (Mathf.Abs(u) < 0.035f && facing < 0.9f) return true;
            if (t.browband && Mathf.Abs(u - 0.09f) < 0.03f && facing > 0.45f) return true;
            // The noseband moves further along the head as the front offset grows more negative,
            // so it slants.
            if (t.noseband && Mathf.Abs(u - 0.56f - 0.45f * Mathf.Max(0f, -cheek)) < 0.035f) return true;
            // Cheekpieces run to u 0.8 away from the midline, with a front offset easing from
            // -0.03 to -0.049.
            return u > 0f && u < 0.8f && Mathf.Abs(across) > 0.03f && Mathf.Abs(cheek + 0.03f + 0.019f * u / 0.8f) < 0.014f;
        }

        static float SideBox(Vector3 q, float front, float back, float hem, float round, float point, float taper)
        {
            // An empty or reversed span counts as far outside.
            if (front <= back) return 9f;
            // Low is 0 at height 0.95 and 1 at the hem, clamped, so point and taper grow toward
            // the hem.
            var low = Mathf.Clamp01((0.95f - q.y) / (0.95f - hem));
            // The back edge moves back by up to point, which makes the lower back corner pointed.
            back -= point * low;
            var half = (front - back) * 0.5f;
            var mid = (front + back) * 0.5f;
            // The box is centred at height 1.5 with half-height 1.5 minus hem, so its bottom is at
            // the hem. Taper narrows it by scaling x, with the narrowed half-width kept at 0.02 or
            // more.
            return Box((q.x - mid) * half / Mathf.Max(half - taper * low, 0.02f), q.y - 1.5f, half, 1.5f - hem, round);
        }

        static float Arc(float x, float x0, float y0, float x1, float y1)
        {
            // W is 1 at x0 and 0 at x1, clamped beyond them.
            var w = 1f - Mathf.Clamp01((x - x0) / (x1 - x0));
            // Eases from y0 to y1. Halfway, w is 0.5, giving y1 + 0.25·(y0 − y1).
            return y1 + (y0 - y1) * w * w;
        }

        static Vector3 Unbent(float bend, Vector3 p)
        {
            // An unbent body needs no turn.
            if (bend == 0f) return p;
            var angle = -HorseModel.SwingAt(bend, p.x);
            var cos = Mathf.Cos(angle);
            var sin = Mathf.Sin(angle);
            // Turns x and z about a vertical axis at x 0.02, by the negative of SwingAt at this x.
            var x = p.x - 0.02f;
            return new Vector3(0.02f + x * cos - p.z * sin, p.y, x * sin + p.z * cos);
        }

        static float Box(float x, float y, float hx, float hy, float r)
        {
            // Signed distance to a box of half-sizes hx and hy with corners rounded by r: negative
            // inside, zero on the edge and positive outside.
            var dx = Mathf.Abs(x) - hx + r;
            var dy = Mathf.Abs(y) - hy + r;
            return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }
    }
}
