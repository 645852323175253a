using UnityEngine;

namespace Animals
{
    /// <summary>How the horse stands, sinks and falls over — taken off the parts it is built from and put back on the field, so that the whole of it carries on as one rigid horse.</summary>
    public readonly struct Carriage
    {
        /// Whether any of it is bent or turned at all — a horse that is still does not run the field through these.
        public readonly bool on;

        private readonly float _bend;

        private readonly float _hinge;

        /// Pitch — nose up or nose down — about the horse's own sideways axis, at its withers.
        private readonly float _pc, _ps;

        /// Roll — over on its side — about the front-and-back axis, so it is tilted away from us rather than five to one side.
        private readonly float _rc, _rs;

        private readonly Vector3 _rocks;

        /// <summary>Routing a straight line through both: where it bends, and how much is forwards.</summary>
        private readonly Vector2 _loin;

        private readonly bool _rigid;

        /// Where the rock stands, forwards and up, and how the horse sits in it: the pelvis falls back from where it was and is lowered by this, with the common seat of the whole from which the sit is turned about.
        private readonly Vector3 _m0, _m1, _m2, _t;

        public readonly bool clip;

        private static readonly Vector3 Sits = new Vector3(0.3f, 0.58f, 0f);

        private const float Half = 0.35f;

        private const float Middle = -0.05f;

        private const float Spine = 0.8f;

        /// <summary>Where it bends down, as seen from behind — on the withers, out over the thighs, head up the way and under it.</summary>
        private const float LoinX = -0.2f;

        private const float LoinY = 0.84f;

        /// <summary>Where the seat the sit is turned about sets itself down: high on the withers, so the head, riding on the end of the long lever, swings with the arc and comes down with the forelegs — with the pelvis in front taking the far end of the same lever.</summary>
        private const float Falls = 0.72f;

        /// <param name="sit">How far its forelegs brace themselves back and rise — taking the chest up off them the same way the head and the neck go up about the withers, not under the midway between, so the head and the neck fall with the forelegs instead of being carried on.</param>
        /// <param name="fall">How far it has pitched over on its side, and <paramref name="lower"/> how low it lies against it, back up to where it was where it has simply been brought to the ground — both on the rider's way up as well as back down.</param>
        public Carriage(float bend, float hinge, float pitch, float roll, Vector3 rocks, float sit = 0f, float fall = 0f, float lower = 0f)
        {
            // pitch and roll are radians; their cosines and sines are kept so each point costs no
            // trig.
            _bend = bend;
            _hinge = hinge;
            _pc = Mathf.Cos(pitch);
            _ps = Mathf.Sin(pitch);
            _rc = Mathf.Cos(roll);
            _rs = Mathf.Sin(roll);
            _rocks = rocks;
            // Only sit, fall and lower bring in the rigid turn, and with it the ground clip in
            // HorseShape.Field.
            _rigid = sit != 0f || fall != 0f || lower != 0f;
            clip = _rigid;
            on = bend != 0f || hinge != 0f || pitch != 0f || roll != 0f || _rigid;

            // The pelvis falls back about that seat and the fore end rises about it from where it went — anything on the seat does not move, and nothing is pierced or pulled apart: it is still one body turning about one point.
            float sa = Mathf.Cos(sit), sb = Mathf.Sin(sit);
            float sc = Mathf.Cos(fall), sd = Mathf.Sin(fall);
            // _m0, _m1, _m2 are the rows of the fall turn about x after the sit turn about z;
            // being unit length and at right angles, Unrigid undoes them by using them as columns.
            _m0 = new Vector3(sa, -sb, 0f);

            _m1 = new Vector3(sc * sb, sc * sa, -sd);
            _m2 = new Vector3(sd * sb, sd * sa, sc);

            Vector3 seat = Sits - new Vector3(Sits.x * sa - Sits.y * sb, Sits.x * sb + Sits.y * sa, 0f) - new Vector3(0f, Falls, 0f);
            // Sit pivots about Sits, fall about the line y = Falls along x, then all drops by
            // lower: with fall and lower 0, Sits lands on itself.
            _t = new Vector3(seat.x, seat.y * sc - seat.z * sd, seat.y * sd + seat.z * sc) + new Vector3(0f, Falls - lower, 0f);

            // Bend is an instance method, so every field must be set before it can run; the second
            // value carries the hinge pivot along with the bend.
            _loin = new Vector2(LoinX, LoinY);
            Vector3 loin = Bend(new Vector3(LoinX, LoinY, 0f));
            _loin = new Vector2(loin.x, loin.y);
        }

        /// <summary>How far a point across the body is carried along with the bend — how much it leans over backwards either way.</summary>
        public float Bowed(float x)
        {
            // Bend's arc angle plus the hinge's share, matching the turn Bow gives there.
            var along = -_bend * Mathf.Clamp((x - Middle) / Half, -1f, 1f);
            return along + _hinge * Loins(x);
        }

        /// <summary>How much of the dip it has picked up where it is along the body — none of it over the shoulders, all of it over and behind the loins.</summary>
        private static float Loins(float x)
        {
            // Smoothstep: 0 from x = -0.12 forward, 1 from x = -0.30 back; x = -0.21 gives 0.5.
            float f = Mathf.Clamp01((-0.12f - x) / 0.18f);
            return f * f * (3f - 2f * f);
        }

        /// <summary>Where a point ends up when the body carries it — what the body draws is what it really is, so nothing made of flesh is drawn on any of it. <paramref name="p"/> is taken from where the body is.</summary>
        public Vector3 To(Vector3 p)
        {
            // A default Carriage has on false, so points pass through untouched.
            if (!on)
                return p;

            return Rigid(Lean(Rock(Bow(p))));
        }

        /// <summary>Where a point of the body as it is seen on the screen was given before it was moved.</summary>
        public Vector3 From(Vector3 p)
        {
            if (!on)
                return p;

            // The part that is only taken out and put back, not squashed into a curve, undoes in a step; only the bend is folded, about as many turns as it takes to gather in a squash as deep as the one they start from.
            var q = Unrock(Unlean(Unrigid(p)));
            // Bow has no closed inverse, so three fixed-point steps move r toward the point Bow
            // sends to q; close, not exact.
            var r = q;
            if (_bend != 0f || _hinge != 0f)
                for (int k = 0; k < 3; k++)
                    r += q - Bow(r);

            return r;
        }

        /// <summary>A sideways axis of its own, somewhere between out and up, so that the tip leans outwards and the horns sweep up the rest of the way.</summary>
        public Vector3 Way(Vector3 at, Vector3 way)
        {
            if (!on)
                return way;

            // A direction takes only the turns, not the shifts of Bow, Rock or _t.
            return Turn(Lean(Turned(Turned(way, Bowed(at.x)), _pc, _ps)));
        }

        private Vector3 Rigid(Vector3 p) { return _rigid ? Turn(p) + _t : p; }

        private Vector3 Turn(Vector3 v) { return _rigid ? new Vector3(Vector3.Dot(_m0, v), Vector3.Dot(_m1, v), Vector3.Dot(_m2, v)) : v; }

        private Vector3 Unrigid(Vector3 p)
        {
            if (!_rigid)
                return p;

            var v = p - _t;
            return _m0 * v.x + _m1 * v.y + _m2 * v.z;
        }

        private Vector3 Bow(Vector3 p)
        {
            if (_bend == 0f && _hinge == 0f)
                return p;

            p = Bend(p);

            var up = _hinge * Loins(p.x);
            if (up == 0f)
                return p;

            Vector3 loin = new Vector3(_loin.x, _loin.y, 0f);
            return loin + Turned(p - loin, up);
        }

        private Vector3 Bend(Vector3 p)
        {
            if (_bend == 0f)
                return p;

            float slope = p.x - Middle;

            float arc = -_bend * Mathf.Clamp(slope / Half, -1f, 1f);
            // Parabola within Half of Middle, straight line beyond; at |slope| = 0.35 both give
            // -0.175 × bend with slope 1 (0.7 is 2 × Half), so there is no kink.
            float over = Mathf.Abs(slope) <= Half
                ? -_bend * slope * slope / 0.7f
                : -_bend * (Mathf.Abs(slope) - Half * 0.5f);

            float hang = p.y - Spine;

            // Points turn by arc about y = Spine; adding bend × Half / 2 leaves no lift at Half
            // from Middle, and bend = 0.2 lifts Middle by 0.035.
            return new Vector3(
                p.x - hang * Mathf.Sin(arc),
                Spine + hang * Mathf.Cos(arc) + over + _bend * Half * 0.5f,
                p.z);
        }

        private Vector3 Rock(Vector3 p) { return _rocks + Turned(p - _rocks, _pc, _ps); }

        /// <summary>
        /// Flipping the sine turns back by the same angle.
        /// </summary>
        private Vector3 Unrock(Vector3 p) { return _rocks + Turned(p - _rocks, _pc, -_ps); }

        private Vector3 Lean(Vector3 p) { return new Vector3(p.x, p.y * _rc - p.z * _rs, p.y * _rs + p.z * _rc); }

        private Vector3 Unlean(Vector3 p) { return new Vector3(p.x, p.y * _rc + p.z * _rs, -p.y * _rs + p.z * _rc); }

        /// <remarks>Turned about the axis the horse bends about — so that its back does not round the way the forelegs come round it, and a horse on its side does not lie in a curve.</remarks>
        private static Vector3 Turned(Vector3 v, float radians)
        {
            return Turned(v, Mathf.Cos(radians), Mathf.Sin(radians));
        }

        /// <summary>Turned by the cosine and sine of once — so that the same angle costs nothing however many parts of the body turn with it.</summary>
        private static Vector3 Turned(Vector3 v, float c, float s)
        {
            return new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
        }
    }
}
