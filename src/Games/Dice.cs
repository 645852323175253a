/*
 * Simulates a throw of two dice ahead of time, then replays it and paints each cube pixel by
 * pixel. Throw gives both bodies random starting motion and steps the physics in fixed 1/240 s
 * steps until both lie still. Each step stores one pose per die, and the knocks are gathered
 * through the static _recording list, which is shared with Move only while Throw runs. When the
 * dice have settled, Number moves the agreed pips onto whichever faces ended up on top.
 * Advance(float) moves playback time forward and plays the knocks that have passed, and Paint
 * draws the pose at that time. Lying and One draw resting dice directly, with no simulation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Audio;
using UI.Pixel;

namespace Games
{
    /// <summary>
    /// A pair of dice thrown across a tray. The throw is simulated ahead of
    /// time as two rigid cubes under gravity, knocking into the floor, the
    /// walls and each other until both lie still, and is then replayed. The
    /// agreed numbers are written onto whichever faces end up on top.
    /// </summary>
    public sealed class Dice
    {
        /// <summary>
        /// Half the cube's edge: corners lie at plus or minus 6.5, the edge is 13, and a die at
        /// rest has its centre at height 6.5.
        /// </summary>
        public const float Half = 6.5f;
        /// <summary>
        /// One pose is stored per step, so a path of 600 poses lasts 600 × 1/240 = 2.5 s of
        /// playback.
        /// </summary>
        private const float Step = 1f / 240f;
        private const float Gravity = 1100f;
        /// <summary>
        /// Floor restitution, multiplied by each die's own Bounce; the walls use Rim, which no
        /// die's value scales.
        /// </summary>
        private const float Floor = 0.3f;
        private const float Rim = 0.5f;
        /// <summary>
        /// Friction cap factor, multiplied by each die's Grip: the drag in one strike never exceeds
        /// grip times the normal push.
        /// </summary>
        private const float Grip = 0.55f;
        /// <summary>
        /// Moment of inertia per unit mass of a solid cube with edge 13: 13² / 6 = 169 / 6 ≈ 28.17.
        /// </summary>
        private const float Inertia = 28.166666f;
        /// <summary>
        /// Once simulated time passes 5 s, Move is told it is late and settles any die still
        /// moving, so a throw stops after about 1200 steps.
        /// </summary>
        private const float MostTime = 5f;
        /// <summary>
        /// Index of the next knock still to play; it only grows, so each knock sounds at most once.
        /// </summary>
        private int _knocked;
        /// <summary>
        /// Set by Throw for the length of its loop and reset to null afterwards; Move adds knocks
        /// only while it is set.
        /// </summary>
        private static List<Knock> _recording;
        /// <summary>
        /// Simulated time of the current step, which Move stamps on each knock.
        /// </summary>
        private static float _recordAt;

        /// <summary>The two numbers the throw ends on.</summary>
        public readonly int[] Rolled = new int[2];

        /// <summary>Whether this throw plays its knocks.</summary>
        public bool Heard = true;

        /// <summary>
        /// Filled in simulation order, so it is sorted by time, which lets Advance walk it with a
        /// single index.
        /// </summary>
        private readonly List<Knock> _knocks = new List<Knock>();
        /// <summary>
        /// One pose per die per step, in step order.
        /// </summary>
        private readonly List<Pose>[] _path = { new List<Pose>(), new List<Pose>() };
        /// <summary>
        /// This throw's own copy of the pip on each face, indexed like Normals (+X, −X, +Y, −Y, +Z,
        /// −Z), so faces f and f^1 are opposite.
        /// </summary>
        private readonly int[][] _faces = new int[2][];
        private readonly Die[] _dice = new Die[2];

        private Dice(Die a, Die b)
        {
            // A null die is drawn as Die.Bone.
            _dice[0] = a ?? Die.Bone;
            _dice[1] = b ?? Die.Bone;
            _faces[0] = Faces(_dice[0]);
            _faces[1] = Faces(_dice[1]);
        }

        public bool Done { get { return _t >= Length; } }
        /// <summary>
        /// The longer of the two paths sets the length; the die that settled first holds its last
        /// pose until then.
        /// </summary>
        private float Length
        {
            get { return Mathf.Max(_path[0].Count, _path[1].Count) * Step; }
        }
        private float _t;

        /// <summary>
        /// Reorders Spots into the Normals face order. If a die's Spots run 1 to 6 in order, +X=2,
        /// −X=5, +Y=3, −Y=4, +Z=1, −Z=6, so opposite faces sum to 7. A new array is returned each
        /// time, so Number can rewrite it without touching the die.
        /// </summary>
        private static int[] Faces(Die die)
        {
            var f = die.Spots;
            return new[] { f[1], f[4], f[2], f[3], f[0], f[5] };
        }

        /// <summary>Throws a pair towards a fixed direction. The power and
        /// the two pips have already been agreed; gravity, the walls and
        /// the knocks are the rest.</summary>
        public static Dice Throw(Die first, Die second, RectInt tray, Vector2 from,
            Vector2 way, float power, int a, int b, System.Random random)
        {
            // The pips are fixed before any physics runs; the simulation decides only which face
            // ends on top, and Number then writes the agreed value onto that face.
            var thrown = new Dice(first, second);
            thrown.Rolled[0] = a;
            thrown.Rolled[1] = b;
            var body = new Body[2];
            var across = new Vector2(-way.y, way.x);
            for (int i = 0; i < 2; i++)
            {
                // Forward speed: with power 0.5 this gives 130 + 95 plus up to 30, so 225 to 255.
                float speed = 130f + power * 190f + (float)random.NextDouble() * 30f;
                // The dice start 8 either side of the throw line, 16 apart, which is more than the
                // 14.95 contact distance, so they are not pushed apart on the first step.
                var at = from + across * (i == 0 ? -8f : 8f);
                var v = way * speed + across * ((float)random.NextDouble() * 70f - 35f);
                body[i] = new Body
                {
                    P = new Vector3(at.x, at.y, 18f + (float)random.NextDouble() * 6f),
                    V = new Vector3(v.x, v.y, 40f + power * 50f),
                    W = RandomVector(random) * (12f + (float)random.NextDouble() * 16f),
                    R = RandomTurn(random),
                    Bounce = thrown._dice[i].Bounce,
                    Grip = thrown._dice[i].Grip,
                };
            }
            float t = 0f;
            _recording = thrown._knocks;
            // A knock needs more than 0.035 s since the last one, so starting at −1 lets a knock
            // be recorded even on the first step.
            body[0].Knocked = body[1].Knocked = -1f;
            // Bodies start with Still false, so the loop runs at least once and neither path is
            // empty. Forced settling after MostTime keeps it finite.
            while (!body[0].Still || !body[1].Still)
            {
                _recordAt = t;
                Advance(ref body[0], ref body[1], tray, (t > MostTime));
                // Each pose is stored after its step, so the first pose in a path is already one
                // step into the throw.
                t += Step;
                for (int i = 0; i < 2; i++)
                {
                    var d = body[i];
                    thrown._path[i].Add(new Pose { P = d.P, R = d.R });
                }
            }
            _recording = null;
            // Precondition: a and b must each appear among their die's faces. Only face labels
            // change here; the recorded path stays as it is.
            for (int i = 0; i < 2; i++) Number(thrown._faces[i], Up(body[i].R), thrown.Rolled[i]);
            return thrown;
        }

        /// <summary>Dice at rest, pips up.</summary>
        public static void Lying(PixelPaint p, Die first, Die second, Vector2 at, int a, int b, float lift)
        {
            for (int i = 0; i < 2; i++)
            {
                // A null die is drawn as Die.Bone, as in the constructor.
                var one = new[] { first, second }[i] ?? Die.Bone;
                // The two dice sit 18 apart with a 2-unit stagger, and the second is turned by
                // 0.26 rad so the pair does not look stamped out.
                One(p, one, at + new Vector2(i == 0 ? -9f : 9f, i == 0 ? -1f : 1f), i == 0 ? a : b, i == 0 ? 0f : 0.26f, lift);
            }
        }

        /// <summary>One die at rest, pips up.</summary>
        public static void One(PixelPaint p, Die die, Vector2 at, int value, float yaw, float lift)
        {
            if (die == null) die = Die.Bone;
            var faces = Faces(die);
            // Yawed keeps the local Z axis pointing up, so putting the value on face 4 (+Z) shows
            // it on top. A positive lift raises the die, which enlarges it and pushes its shadow
            // out.
            Number(faces, 4, value);
            Draw(p, die, new Vector3(at.x, at.y, Half + lift), Yawed(yaw), faces);
        }

        public void Advance(float dt)
        {
            // Playback time is clamped to Length, so Done stays true once it is reached.
            _t = Mathf.Min(_t + dt, Length);
            while (_knocked < _knocks.Count && _knocks[_knocked].T <= _t)
            {
                var knock = _knocks[_knocked++];
                // Every knock whose time has passed is played, possibly several in one frame. The
                // index moves on even when the throw is muted, so muted knocks are never played
                // later.
                if (Heard && !GameSounds.Silent) TableSounds.Knock(knock.Rim, knock.Hard);
            }
        }

        public void Paint(PixelPaint p)
        {
            // The index can run past the end of the shorter path; At clamps it to that die's last
            // pose.
            int index = Mathf.FloorToInt(_t / Step);
            // The lower die is drawn first.
            int under = At(0, index).P.z <= At(1, index).P.z ? 0 : 1;
            for (int k = 0; k < 2; k++)
            {
                int i = k == 0 ? under : 1 - under;
                var d = At(i, index);
                Draw(p, _dice[i], d.P, d.R, _faces[i]);
            }
        }

        private Pose At(int i, int k)
        {
            var path = _path[i];
            return path[Mathf.Clamp(k, 0, path.Count - 1)];
        }

        private static Vector3 RandomVector(System.Random random)
        {
            // Uniform in a sphere, so nothing leans one way.
            Vector3 v;
            // Rejection sampling: points are kept only if they fall inside the unit ball and
            // outside a radius of about 0.22. The outer bound makes the directions uniform; the
            // inner one avoids normalising near-zero vectors.
            do v = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1);
            while (v.sqrMagnitude < 0.05f || v.sqrMagnitude > 1f);
            return v.normalized;
        }

        private static Turn RandomTurn(System.Random random)
        {
            var x = RandomVector(random);
            var y = RandomVector(random);
            // Gram–Schmidt: y is stripped of its x component, and the cross product completes a
            // right-handed orthonormal frame, which is a random rotation.
            y = (y - x * Vector3.Dot(x, y)).normalized;
            return new Turn { X = x, Y = y, Z = Vector3.Cross(x, y) };
        }

        private static Turn Yawed(float radians)
        {
            // A pure turn about the vertical: Z stays (0,0,1), so the die keeps the same face up.
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            return new Turn
            {
                X = new Vector3(cos, sin, 0f),
                Y = new Vector3(-sin, cos, 0f),
                Z = new Vector3(0f, 0f, 1f),
            };
        }

        // ----- the physics ------------------------------------------------

        /// <summary>Two dice against each other and the tray.</summary>
        private static void Advance(ref Body a, ref Body b, RectInt tray, bool late)
        {
            // Each die moves on its own first; contact between the two is resolved afterwards, on
            // their new positions.
            Move(ref a, tray, late);
            Move(ref b, tray, late);
            if (a.Still && b.Still) return;
            var off = b.P - a.P;
            float across = off.magnitude;
            // The dice collide as spheres of diameter 14.95, just over the edge of 13 and well
            // under the cube's diagonal. Centres closer than 0.01 are skipped because there is no
            // direction to push along.
            float touch = 14.95f;
            if (across < touch && across > 0.01f)
            {
                // Push apart along the line of centres, half the overlap each.
                var n = off / across;
                var shove = n * ((touch - across) * 0.5f);
                a.P -= shove;
                b.P += shove;
                // Negative means the dice are closing along the line between centres. The equal
                // and opposite impulses of 0.75 × closing change the relative speed from c to
                // −0.5c, which is a restitution of 0.5 for equal masses.
                float closing = Vector3.Dot(b.V - a.V, n);
                if (closing < 0f)
                {
                    var impulse = n * (closing * 0.75f);
                    a.V += impulse;
                    b.V -= impulse;
                    a.W += Vector3.Cross(n, impulse) * 0.08f;
                    b.W -= Vector3.Cross(n, impulse) * 0.08f;
                    // A die that was already still is woken when struck, so it moves and settles
                    // again.
                    a.Still = b.Still = false;
                }
            }
        }

        /// <summary>One step of a die: gravity, its corners against the
        /// floor and the tray walls, damping, and settling once it lies
        /// flat and slow.</summary>
        private static void Move(ref Body d, RectInt tray, bool late)
        {
            // A settled die never moves again unless the other die wakes it.
            if (d.Still) return;

            // Forces
            d.V.z -= Gravity * Step;
            // Semi-implicit Euler: gravity updates the velocity first, and the new velocity then
            // moves the position.
            d.P += d.V * Step;
            d.R.Spin(d.W, Step);

            float low = float.MaxValue;
            bool touching = false;
            float bounce = Floor * d.Bounce;
            float grip = Grip * d.Grip;
            float table = 0f;
            float wall = 0f;
            // All eight corners are tested. Corners below the floor strike upward. Corners past a
            // wall strike inward, and the centre is shifted back by that corner's overshoot.
            for (int c = 0; c < 8; c++)
            {
                var r = d.R.Of(Corner(c));
                var at = d.P + r;
                low = Mathf.Min(low, at.z);
                if (at.z < 0f)
                {
                    touching = true;
                    // Only the hardest impact per surface kind is kept; it decides whether this
                    // step makes a knock and how loud it is.
                    table = Mathf.Max(table, Strike(ref d, r, Up3, bounce, grip));
                }
                if (at.x < tray.xMin)
                {
                    wall = Mathf.Max(wall, Strike(ref d, r, new Vector3(1f, 0f, 0f), Rim, grip));
                    d.P.x += tray.xMin - at.x;
                }
                else if (at.x > tray.xMax)
                {
                    wall = Mathf.Max(wall, Strike(ref d, r, new Vector3(-1f, 0f, 0f), Rim, grip));
                    d.P.x -= at.x - tray.xMax;
                }
                if (at.y < tray.yMin)
                {
                    wall = Mathf.Max(wall, Strike(ref d, r, new Vector3(0f, 1f, 0f), Rim, grip));
                    d.P.y += tray.yMin - at.y;
                }
                else if (at.y > tray.yMax)
                {
                    wall = Mathf.Max(wall, Strike(ref d, r, new Vector3(0f, -1f, 0f), Rim, grip));
                    d.P.y -= at.y - tray.yMax;
                }
            }

            float hardest = Mathf.Max(table, wall);
            // A knock is recorded when the impact speed exceeds 18 and this die's last knock was
            // over 0.035 s ago. Hard maps speed to 0..1, so 110 gives 0.5. Rim marks a wall knock
            // when the wall impact beat the floor.
            if (_recording != null && hardest > 18f && _recordAt - d.Knocked > 0.035f)
            {
                d.Knocked = _recordAt;
                _recording.Add(new Knock { T = _recordAt, Hard = Mathf.Clamp01(hardest / 220f), Rim = wall > table });
            }

            // Lifts the die by the depth of its lowest corner, so no corner stays below the floor.
            if (low < 0f) d.P.z -= low;
            d.V *= 0.9995f;
            // Spin decays at 2.2 per second on the floor and 0.25 in the air; per step, on the
            // floor, that is a factor of 1 − 2.2/240 ≈ 0.9908.
            d.W *= 1f - (touching ? 2.2f : 0.25f) * Step;
            if (touching)
            {
                // 0.99541664 = 1 − 1.1/240: extra horizontal slowing, only while touching the
                // floor.
                d.V.x *= 0.99541664f;
                d.V.y *= 0.99541664f;
            }
            // Flat means one of the die's axes is within about 10° of vertical (|z| > 0.985). Such
            // a die that is slow and barely spinning is laid exactly flat, and so is any die once
            // the throw runs late.
            bool flat = Mathf.Max(Mathf.Abs(d.R.X.z), Mathf.Max(Mathf.Abs(d.R.Y.z), Mathf.Abs(d.R.Z.z))) > 0.985f;
            if ((touching && flat && d.V.magnitude < 7f && d.W.magnitude < 1.6f) || late) Settle(ref d);
        }

        private static float Strike(ref Body d, Vector3 r, Vector3 n, float bounce, float grip)
        {
            // Velocity of the contact point, made of the die's linear velocity plus its spin
            // acting at the corner offset r.
            var closing = d.V + Vector3.Cross(d.W, r);
            var speed = Vector3.Dot(closing, n);
            // A separating contact gives no impulse and reports 0.
            if (speed >= 0f) return 0f;
            var torque = Vector3.Cross(r, n);
            // Effective inverse mass along n for a hit at offset r, with unit mass and the cube's
            // inertia. The push is then sized so the normal speed becomes −bounce times what it
            // was.
            float effective = 1f + Vector3.Dot(Vector3.Cross(torque / Inertia, r), n);
            float push = -(1f + bounce) * speed / effective;
            d.V += n * push;
            d.W += torque * (push / Inertia);
            // Friction against the remaining sliding at that point.
            closing = d.V + Vector3.Cross(d.W, r);
            var slide = closing - n * Vector3.Dot(closing, n);
            float sliding = slide.magnitude;
            if (sliding < 0.001f) return -speed;
            var t = slide / sliding;
            var tangent = Vector3.Cross(r, t);
            float twist = 1f + Vector3.Dot(Vector3.Cross(tangent / Inertia, r), t);
            // Coulomb friction: the drag is either enough to stop the sliding or capped at grip
            // times the normal push, whichever is smaller.
            float drag = Mathf.Min(sliding / twist, grip * push);
            d.V -= t * drag;
            d.W -= tangent * (drag / Inertia);
            // Returns the speed of approach before the impulse, positive, which Move uses to judge
            // knocks.
            return -speed;
        }

        /// <summary>Lays a die flat on the face nearest up, its yaw snapped
        /// to steps of 15 degrees, and stops it.</summary>
        private static void Settle(ref Body d)
        {
            // Up gives face = 2·axis for the positive side and 2·axis + 1 for the negative, so
            // face 3 means the −Y axis points up.
            int up = Up(d.R);
            int axisOfUp = up / 2;
            float sign = up % 2 == 0 ? 1f : -1f;
            // The heading is read from the next axis after the up axis, flattened onto the floor.
            // The zero-length guard falls back to +X.
            var facing = d.R.Axis((axisOfUp + 1) % 3);
            facing.z = 0f;
            if (facing.sqrMagnitude < 1e-4f) facing = new Vector3(1f, 0f, 0f);
            float angle = Mathf.Atan2(facing.y, facing.x);
            // Snaps the yaw to multiples of π/12 (15°): 0.3 rad is 1.15 steps, which rounds to 1,
            // giving 0.2618 rad.
            angle = Mathf.Round(angle / (Mathf.PI / 12f)) * (Mathf.PI / 12f);
            facing = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            var x = new Vector3[3];
            x[axisOfUp] = Up3 * sign;
            x[(axisOfUp + 1) % 3] = facing;
            // Rebuilt cyclically, the cross product of axis a with axis a+1 always gives axis a+2,
            // so the new frame stays right-handed whichever axis was up.
            x[(axisOfUp + 2) % 3] = Vector3.Cross(x[axisOfUp], x[(axisOfUp + 1) % 3]);
            d.R = new Turn { X = x[0], Y = x[1], Z = x[2] };
            // The centre is set to height Half, so the bottom face lies exactly on the floor.
            d.P.z = Half;
            d.V = Vector3.zero;
            d.W = Vector3.zero;
            d.Still = true;
        }

        private static int Up(Turn r)
        {
            int best = 0;
            float top = float.MinValue;
            for (int a = 0; a < 3; a++)
            {
                // Picks the axis direction with the greatest height, returning a face index in
                // Normals order; on a tie the earlier one wins.
                float up = r.Axis(a).z;
                if (up > top) { top = up; best = a * 2; }
                if (-up > top) { top = -up; best = a * 2 + 1; }
            }
            return best;
        }

        /// <summary>Rewrites the faces so the rolled number is on the face
        /// that is up, moving opposite faces together.</summary>
        private static void Number(int[] faces, int up, int roll)
        {
            // XOR 1 pairs 0↔1, 2↔3 and 4↔5, matching the opposite faces in Normals.
            int opposite(int f) { return f ^ 1; }
            // The first face carrying the roll is used.
            int rolled = Array.IndexOf(faces, roll);
            if (rolled == up) return;
            if (rolled == opposite(up))
            {
                (faces[up], faces[rolled]) = (faces[rolled], faces[up]);
                return;
            }
            (faces[up], faces[rolled], faces[opposite(up)], faces[opposite(rolled)])
                = (faces[rolled], faces[up], faces[opposite(rolled)], faces[opposite(up)]);
        }

        // ----- the drawing ------------------------------------------------

        private static Vector2 Project(Vector3 middle, Vector3 point)
        {
            // A simple perspective: a point's offset from the die's centre grows by z/120 of
            // itself. On a die at rest, a top corner at height 13 is drawn about 1.11 times as far
            // from the centre as a bottom corner at 0.
            float scale = 1f + point.z / 120f;
            return new Vector2(middle.x + (point.x - middle.x) * scale, middle.y + (point.y - middle.y) * scale);
        }

        private static Vector3 Corner(int c)
        {
            // Bits 0, 1 and 2 of c choose the sign of x, y and z: corner 7 is (+,+,+) and corner 6
            // is (−,+,+).
            return new Vector3((c & 1) == 0 ? -Half : Half, (c & 2) == 0 ? -Half : Half, (c & 4) == 0 ? -Half : Half);
        }

        private static void Draw(PixelPaint p, Die die, Vector3 P, Turn R, int[] faces)
        {
            // Shadow, drifting away and fading as the die rises.
            float height = Mathf.Max(0f, P.z - Half);
            // The shadow moves 0.35 per unit of height and fades from alpha 95 by 2 per unit of
            // height, down to a floor of 30.
            float shadowX = P.x + 2f + height * 0.35f;
            float shadowY = P.y + 2f + height * 0.35f;
            float radius = 6.825f;
            byte shade = (byte)Mathf.Clamp(95f - height * 2f, 30f, 95f);
            for (int y = Mathf.FloorToInt(shadowY - radius); y <= Mathf.CeilToInt(shadowY + radius); y++)
            {
                for (int x = Mathf.FloorToInt(shadowX - radius); x <= Mathf.CeilToInt(shadowX + radius); x++)
                {
                    float u = (x + 0.5f - shadowX) / radius;
                    float v = (y + 0.5f - shadowY) / radius;
                    // Each shadow pixel must lie inside both a squat diamond and a circle, which
                    // gives a rounded blob.
                    if (Mathf.Abs(u) + Mathf.Abs(v) * 0.6f <= 1.25f && u * u + v * v <= 1.3f)
                        p.Blend(x, y, new Color32(0, 0, 0, shade));
                }
            }

            var corners = new Vector2[8];
            for (int c = 0; c < 8; c++) corners[c] = Project(P, P + R.Of(Corner(c)));
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var c in corners)
            {
                minX = Mathf.Min(minX, Mathf.FloorToInt(c.x));
                minY = Mathf.Min(minY, Mathf.FloorToInt(c.y));
                maxX = Mathf.Max(maxX, Mathf.CeilToInt(c.x));
                maxY = Mathf.Max(maxY, Mathf.CeilToInt(c.y));
            }
            // The 2-pixel margin on every side leaves room for the outline ring.
            minX -= 2;
            minY -= 2;
            int w = maxX - minX + 4;
            int h = maxY - minY + 4;
            var cube = new Color32[w * h];
            var on = new OnFace[w * h];
            var tone = new int[w * h];
            // −1 marks a pixel that belongs to no face.
            for (int i = 0; i < on.Length; i++) on[i].Face = -1;

            // Faces turned towards the viewer, lit and textured.
            for (int face = 0; face < 6; face++)
            {
                var normal = R.Of(Normals[face]);
                // Only faces turned towards the viewer are filled.
                if (normal.z <= 0.02f) continue;
                int[] ids = Corners[face];
                var c0 = corners[ids[0]];
                var c1 = corners[ids[1]];
                var c2 = corners[ids[2]];
                var c3 = corners[ids[3]];
                // The winding of the projected quad is measured so the Inside edge tests run in
                // the matching direction.
                bool clockwise = Cross(c1 - c0, c2 - c0) + Cross(c2 - c0, c3 - c0) > 0f;
                var edgeU = c1 - c0;
                var edgeV = c3 - c0;
                float area = Cross(edgeU, edgeV);
                // Light level 1..4: 0.3 ambient plus 0.7 diffuse, times 4. A face pointing
                // straight up has a dot product of about 0.76 with Light, giving 3.3, which rounds
                // to 3.
                int lit = Mathf.Clamp(Mathf.RoundToInt((0.3f + 0.7f * Mathf.Max(0f, Vector3.Dot(normal, Light))) * 4f), 1, 4);
                for (int row = 0; row < h; row++)
                {
                    for (int col = 0; col < w; col++)
                    {
                        var q = new Vector2(minX + col + 0.5f, minY + row + 0.5f);
                        bool inside = clockwise
                            ? Inside(q, c0, c1) && Inside(q, c1, c2) && Inside(q, c2, c3) && Inside(q, c3, c0)
                            : Inside(q, c1, c0) && Inside(q, c2, c1) && Inside(q, c3, c2) && Inside(q, c0, c3);
                        if (!inside) continue;
                        var rel = q - c0;
                        // u and v locate the pixel on the face from corner 0, along the edges to
                        // corners 1 and 3, found by ratios of 2D cross products. A face seen
                        // edge-on gets the face centre instead.
                        float u = Mathf.Abs(area) < 0.001f ? 0.5f : Cross(rel, edgeV) / area;
                        float v = Mathf.Abs(area) < 0.001f ? 0.5f : Cross(edgeU, rel) / area;
                        int k = row * w + col;
                        on[k] = new OnFace { Face = face, U = u, V = v };
                        tone[k] = lit + Look(die, face, u, v);
                    }
                }
            }

            // A chip knocked off corner 7.
            if ((die.Mark & Die.Marks.Chip) != 0)
            {
                for (int k = 0; k < on.Length; k++)
                {
                    int face = on[k].Face;
                    if (face < 0) continue;
                    int which = Array.IndexOf(Corners[face], 7);
                    if (which < 0) continue;
                    // In a face's corner list, index 0 is (u,v) = (0,0), index 1 is (1,0), index 2
                    // is (1,1) and index 3 is (0,1).
                    float cornerU = which == 1 || which == 2 ? 1f : 0f;
                    float cornerV = which >= 2 ? 1f : 0f;
                    float du = on[k].U - cornerU;
                    float dv = on[k].V - cornerV;
                    // Clears every pixel within about 0.27 in u,v of corner 7, on each face that
                    // shares that corner.
                    if (du * du + dv * dv < 0.075f) on[k].Face = -1;
                }
            }

            // Rounding the edges: pixels with too few neighbours go.
            int keep = (die.Mark & Die.Marks.Worn) != 0 ? 4 : (die.Mark & Die.Marks.Crisp) != 0 ? 2 : 3;
            // Pixels are counted against the old mask and cleared in the copy, so one removal
            // cannot cascade into its neighbours in the same pass.
            var rounded = (OnFace[])on.Clone();
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    if (on[row * w + col].Face < 0) continue;
                    int neighbours = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0) continue;
                            if (col + dx >= 0 && row + dy >= 0 && col + dx < w && row + dy < h && on[(row + dy) * w + col + dx].Face >= 0)
                                neighbours++;
                        }
                    }
                    // A pixel with no more than keep of its 8 neighbours filled is dropped; Worn
                    // drops more of the corners and Crisp fewer.
                    if (neighbours <= keep) rounded[row * w + col].Face = -1;
                }
            }
            on = rounded;

            // Bevel: darker along the lower right of a face, lighter along the upper left.
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int k = row * w + col;
                    int face = on[k].Face;
                    if (face < 0) continue;
                    bool topLeft = col == 0 || on[k - 1].Face != face || row == 0 || on[k - w].Face != face;
                    bool bottomRight = col == w - 1 || on[k + 1].Face != face || row == h - 1 || on[k + w].Face != face;
                    // The lower or right boundary darkens by one and takes precedence; only
                    // otherwise does the upper or left boundary lighten.
                    if (bottomRight) tone[k]--;
                    else if (topLeft) tone[k]++;
                    // A tone of 100 or more, used for a crack, paints the edge colour; every other
                    // tone is clamped to 0..4 as an index into Tones.
                    cube[k] = tone[k] >= 100 ? die.Edge : die.Tones[Mathf.Clamp(tone[k], 0, 4)];
                }
            }

            // Pips.
            for (int face = 0; face < 6; face++)
            {
                var normal = R.Of(Normals[face]);
                // Pips need a steeper view than the fill test (0.25), and only faces above 0.62
                // get full-size shapes; steeper ones get single pixels.
                if (normal.z <= 0.25f) continue;
                // Normals two and four places further on lie along the other two axes, so they
                // span the face.
                var acrossFace = R.Of(Normals[(face + 2) % 6]);
                var downFace = R.Of(Normals[(face + 4) % 6]);
                var centre = P + normal * Half;
                int pips = faces[face];
                bool whole = normal.z > 0.62f;
                int n = 0;
                foreach (var spot in Spots[pips])
                {
                    // Spot offsets of ±1 are scaled to 3.64 units from the face centre before
                    // projection.
                    var at = Project(P, centre + (acrossFace * spot.x + downFace * spot.y) * 3.64f);
                    int x = Mathf.RoundToInt(at.x - 0.5f) - minX;
                    int y = Mathf.RoundToInt(at.y - 0.5f) - minY;
                    // The Cross mark swaps the single spot of the 1 face for a plus shape, drawn
                    // in the One colour.
                    if (pips == 1 && (die.Mark & Die.Marks.Cross) != 0)
                        Stamp(cube, on, face, w, h, x - 1, y - 1, whole ? ShapePlus : ShapeOne, die.One, die.One);
                    else
                        Pip(die, cube, on, tone, face, w, h, x, y, whole, pips == 1, n);
                    n++;
                }
            }

            // Out to the canvas, with an outline.
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int k = row * w + col;
                    // Pixels still on a face take their colour; empty pixels touching a face on a
                    // side get the edge colour, which outlines the die.
                    if (on[k].Face >= 0)
                        p.Set(minX + col, minY + row, cube[k]);
                    else if ((col > 0 && on[k - 1].Face >= 0) || (col < w - 1 && on[k + 1].Face >= 0) ||
                             (row > 0 && on[k - w].Face >= 0) || (row < h - 1 && on[k + w].Face >= 0))
                        p.Set(minX + col, minY + row, die.Edge);
                }
            }

            // A few bristles sticking out of corner 6.
            if ((die.Mark & Die.Marks.Bristle) != 0)
            {
                var tip = R.Of(Corner(6));
                // The bristles are drawn unless corner 6 sits well below the die's centre.
                if (tip.z > -1.95f)
                {
                    var at = Project(P, P + tip);
                    var outward = (at - new Vector2(P.x, P.y)).normalized;
                    for (int i = 1; i <= 4; i++)
                    {
                        // Four pixels step outward from the projected corner, drifting 0.3 down
                        // per step.
                        var hair = at + outward * i + new Vector2(0f, i * 0.3f);
                        p.Set(Mathf.FloorToInt(hair.x), Mathf.FloorToInt(hair.y), new Color32(42, 26, 16, 255));
                    }
                }
            }
        }

        /// <summary>The material's tone shift at a point of a face; 100
        /// paints the edge colour.</summary>
        private static int Look(Die die, int face, float u, float v)
        {
            // Shifts are added to the light level and the bevel before the colour is chosen: −1
            // darker, +1 or +2 lighter, 100 the edge colour.
            switch (die.Material)
            {
                case Die.Stuff.Mottled:
                    return Blot(u * 2.6f + face * 3.1f, v * 2.6f + face * 1.7f, 11) > 0.64f ? -1 : 0;
                case Die.Stuff.Grain:
                    // On faces 4 and 5, Grain draws noisy rings around (0.32, 0.62); on the other
                    // faces it draws wavy stripes.
                    if (face >= 4)
                    {
                        float du = u - 0.32f;
                        float dv = v - 0.62f;
                        return Mathf.FloorToInt(Mathf.Sqrt(du * du + dv * dv) * 9f + Blot(u * 3f, v * 3f, 5) * 1.5f) % 2 != 0 ? 0 : -1;
                    }
                    return Mathf.FloorToInt((face < 2 ? v : u) * 7f + Mathf.Sin((face < 2 ? u : v) * 4f + face) * 0.7f) % 2 != 0 ? 0 : -1;
                case Die.Stuff.Speckle:
                    {
                        float speck = PixelPaint.Hash(Mathf.FloorToInt(u * 13f), Mathf.FloorToInt(v * 13f), face * 7 + 3);
                        if (speck > 0.9f) return -1;
                        return speck < 0.05f ? 1 : 0;
                    }
                case Die.Stuff.Veins:
                    return Mathf.Abs(Mathf.Sin(u * 7f + v * 3f + face * 1.3f + Mathf.Sin(v * 5f + face) * 0.9f)) < 0.17f ? -1 : 0;
                case Die.Stuff.Sheen:
                    {
                        float along = u + v;
                        if (along > 0.55f && along < 0.8f) return 1;
                        return along > 1.55f ? -1 : 0;
                    }
                case Die.Stuff.Glaze:
                    {
                        float du = u - 0.3f;
                        float dv = v - 0.28f;
                        if (du * du + dv * dv < 0.012f) return 2;
                        return PixelPaint.Hash(Mathf.FloorToInt(u * 11f), Mathf.FloorToInt(v * 11f), face + 40) > 0.93f ? -1 : 0;
                    }
                case Die.Stuff.Translucent:
                    {
                        float du = u - 0.45f;
                        float dv = v - 0.42f;
                        float r = du * du + dv * dv;
                        if (r < 0.03f) return 1;
                        return r > 0.16f ? -1 : 0;
                    }
                case Die.Stuff.Crack:
                    {
                        // Faces other than 4 and 2 get mottling; on those two a thin wavy line is
                        // drawn in the edge colour.
                        if (face != 4 && face != 2)
                            return Blot(u * 2.6f + face * 3.1f, v * 2.6f, 9) > 0.66f ? -1 : 0;
                        float line = 0.5f + 0.22f * Mathf.Sin(u * 9f + face) + 0.06f * Mathf.Sin(u * 23f);
                        return Mathf.Abs(v - line) < 0.055f ? 100 : 0;
                    }
                default:
                    return 0;
            }
        }

        /// <summary>Smooth value noise.</summary>
        private static float Blot(float x, float y, int seed)
        {
            int cellX = Mathf.FloorToInt(x);
            int cellY = Mathf.FloorToInt(y);
            float fx = x - cellX;
            float fy = y - cellY;
            // Smoothstep easing of the fraction makes the noise change smoothly across cell
            // boundaries.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = PixelPaint.Hash(cellX, cellY, seed);
            float b = PixelPaint.Hash(cellX + 1, cellY, seed);
            float c = PixelPaint.Hash(cellX, cellY + 1, seed);
            float d = PixelPaint.Hash(cellX + 1, cellY + 1, seed);
            // Bilinear blend of the hash values at the four surrounding lattice points.
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        private static void Pip(Die die, Color32[] cube, OnFace[] on, int[] tone, int f, int w, int h, int x, int y, bool whole, bool one, int n)
        {
            var ink = one ? die.One : die.Pip;
            // Faces seen too steeply get a single pixel per spot, whatever the style.
            if (!whole)
            {
                Stamp(cube, on, f, w, h, x, y, ShapeOne, ink, ink);
                return;
            }
            switch (die.Style)
            {
                case Die.Pips.Ring:
                    // The 3×3 shapes start one pixel up and left, so they are centred on the spot;
                    // the 2×2 shapes start at the spot itself.
                    Stamp(cube, on, f, w, h, x - 1, y - 1, ShapeRing, ink, ink);
                    return;
                case Die.Pips.RingDot:
                    Stamp(cube, on, f, w, h, x - 1, y - 1, ShapeRingDot, ink, one ? die.One : die.PipAlt);
                    return;
                case Die.Pips.Star:
                    Stamp(cube, on, f, w, h, x - 1, y - 1, ShapeStar, ink, ink);
                    return;
                case Die.Pips.Painted:
                    // Painted alternates the two colours from one spot to the next.
                    Stamp(cube, on, f, w, h, x, y, ShapeTwo, n % 2 == 0 ? ink : die.PipAlt, ink);
                    return;
                case Die.Pips.Inlaid:
                case Die.Pips.Gilt:
                    Stamp(cube, on, f, w, h, x, y, ShapeJewel, ink, die.PipAlt);
                    return;
                case Die.Pips.Carved:
                    Stamp(cube, on, f, w, h, x, y, ShapeTwo, ink, ink);
                    // Carved shades the pixel below and to the right of the pip, when it is on the
                    // same face, to suggest depth.
                    if (x + 1 >= 0 && y + 1 >= 0 && x + 1 < w && y + 1 < h && on[(y + 1) * w + x + 1].Face == f)
                        cube[(y + 1) * w + x + 1] = die.Tones[1];
                    return;
                case Die.Pips.Burnt:
                    for (int dy = -1; dy <= 2; dy++)
                    {
                        for (int dx = -1; dx <= 2; dx++)
                        {
                            int px = x + dx;
                            int py = y + dy;
                            if (px < 0 || py < 0 || px >= w || py >= h || on[py * w + px].Face != f) continue;
                            // Burnt darkens the ring of pixels around the 2×2 pip by one tone
                            // before drawing the pip over the middle.
                            if (dx < 0 || dy < 0 || dx > 1 || dy > 1)
                                cube[py * w + px] = die.Tones[Mathf.Clamp(tone[py * w + px] - 1, 0, 4)];
                        }
                    }
                    Stamp(cube, on, f, w, h, x, y, ShapeTwo, ink, ink);
                    return;
                default:
                    Stamp(cube, on, f, w, h, x, y, ShapeTwo, ink, ink);
                    return;
            }
        }

        private static void Stamp(Color32[] cube, OnFace[] on, int f, int w, int h, int x, int y, string[] rows, Color32 ink, Color32 second)
        {
            for (int row = 0; row < rows.Length; row++)
            {
                for (int col = 0; col < rows[row].Length; col++)
                {
                    char c = rows[row][col];
                    int px = x + col;
                    int py = y + row;
                    // '.' leaves the pixel alone and 'o' uses the second colour. Pixels off the
                    // buffer or on another face are skipped, so pips never spill across an edge.
                    if (c != '.' && px >= 0 && py >= 0 && px < w && py < h && on[py * w + px].Face == f)
                        cube[py * w + px] = c == 'o' ? second : ink;
                }
            }
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        private static bool Inside(Vector2 q, Vector2 a, Vector2 b)
        {
            // True when q is left of, or on, the line from a to b, with a small tolerance so
            // pixels along shared edges are not lost.
            return Cross(b - a, q - a) >= -0.01f;
        }

        private static readonly Vector3 Up3 = new Vector3(0f, 0f, 1f);
        private static readonly Vector3 Light = new Vector3(-0.42f, -0.5f, 0.76f).normalized;
        /// <summary>
        /// The four corners of each face in ring order, in Normals face order; the chip and the u,v
        /// axes rely on this order.
        /// </summary>
        private static readonly int[][] Corners =
        {
            new[] { 1, 3, 7, 5 },
            new[] { 0, 4, 6, 2 },
            new[] { 2, 6, 7, 3 },
            new[] { 0, 1, 5, 4 },
            new[] { 4, 5, 7, 6 },
            new[] { 0, 2, 3, 1 },
        };
        private static readonly Vector3[] Normals =
        {
            new Vector3(1f, 0f, 0f),
            new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f),
            new Vector3(0f, -1f, 0f),
            new Vector3(0f, 0f, 1f),
            new Vector3(0f, 0f, -1f),
        };
        /// <summary>
        /// Indexed by pip count 1 to 6, with offsets in units of face axes.
        /// </summary>
        private static readonly Vector2[][] Spots =
        {
            null,
            new[] { Vector2.zero },
            new[] { new Vector2(-1f, -1f), new Vector2(1f, 1f) },
            new[] { new Vector2(-1f, -1f), Vector2.zero, new Vector2(1f, 1f) },
            new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(-1f, 1f), new Vector2(1f, 1f) },
            new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), Vector2.zero, new Vector2(-1f, 1f), new Vector2(1f, 1f) },
            new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(-1f, 1f), new Vector2(1f, 1f) },
        };
        private static readonly string[] ShapeTwo = { "##", "##" };
        private static readonly string[] ShapeOne = { "#" };
        private static readonly string[] ShapeRing = { ".#.", "#.#", ".#." };
        private static readonly string[] ShapeRingDot = { ".#.", "#o#", ".#." };
        private static readonly string[] ShapeStar = { "#.#", ".#.", "#.#" };
        private static readonly string[] ShapePlus = { ".#.", "###", ".#." };
        private static readonly string[] ShapeJewel = { "o#", "##" };

        /// <summary>
        /// A rotation stored as the world directions of the die's local X, Y and Z axes.
        /// </summary>
        private struct Turn
        {
            public Vector3 X;
            public Vector3 Y;
            public Vector3 Z;

            public Vector3 Of(Vector3 v)
            {
                // Maps a vector in the die's local frame to world space.
                return X * v.x + Y * v.y + Z * v.z;
            }

            public Vector3 Axis(int i)
            {
                switch (i)
                {
                    case 0: return X;
                    case 1: return Y;
                    default: return Z;
                }
            }

            public void Spin(Vector3 w, float dt)
            {
                // A first-order step of dR/dt = ω × R, followed by re-orthonormalising, so
                // rounding errors do not distort the cube over thousands of steps.
                X += Vector3.Cross(w, X) * dt;
                Y += Vector3.Cross(w, Y) * dt;
                X.Normalize();
                Y = (Y - X * Vector3.Dot(X, Y)).normalized;
                Z = Vector3.Cross(X, Y);
            }
        }

        private struct Body
        {
            /// <summary>
            /// P is the centre position, V the velocity, W the angular velocity in rad/s, and R the
            /// orientation.
            /// </summary>
            public Vector3 P;
            public Vector3 V;
            public Vector3 W;
            public Turn R;
            public bool Still;
            public float Bounce;
            public float Grip;
            /// <summary>
            /// Simulated time of this die's last recorded knock, used to space knocks at least
            /// 0.035 s apart.
            /// </summary>
            public float Knocked;
        }

        private struct Knock
        {
            public float T;
            /// <summary>
            /// Loudness from 0 to 1; Rim tells a wall knock from a floor knock.
            /// </summary>
            public float Hard;
            public bool Rim;
        }

        private struct OnFace
        {
            /// <summary>
            /// The index of the face covering this pixel, or −1, plus its u,v on that face.
            /// </summary>
            public int Face;
            public float U;
            public float V;
        }

        private struct Pose
        {
            public Vector3 P;
            public Turn R;
        }
    }
}
