/*
 * Hangs a two-panel cloth round a horse's trunk and moves it with Verlet integration at a fixed
 * 120 steps a second. The constructor builds the rest shape and the springs once. Each frame,
 * Anchor maps the rest points through the pose into targets, and Legs samples the moving legs.
 * Place sets ground position and yaw, and seeds the cloth on its first call after anchoring. Step
 * then integrates and collides the hanging rows, and Draw paints both panels. The current and
 * previous positions (_at, _was) are shared by every stage, and the top row is always reset to its
 * targets.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Animals {
/// <summary>
/// A saddlecloth, built as cloth.
///
/// A grid of warp and weft is cut from the outline of the trunk, measured
/// along the chest, and hung round the barrel with a flare and a fold.  Its
/// top row is pinned to the carried body each time it is anchored; the rows
/// below swing under gravity, the air, travel, turning and rising, and are
/// kept off the legs, the body and the ground.
/// </summary>
public sealed class HorseDrape : HorseLayer.IPattern {
    /// <summary>
    /// The front panel is columns 0 to 14 and the back panel columns 15 to 33; springs and
    /// triangles never join the two panels, and they meet only through Overlap.
    /// </summary>
    const int Front = 15, Back = 19;
    const int Columns = 34;
    const int Rows = 8;
    /// <summary>
    /// Points are stored row by row: index = row * Columns + col, and row 0 is the pinned top edge.
    /// </summary>
    const int Count = Columns * Rows;                   // 272
    /// <summary>
    /// One tick is 1/120 s; Go scales forces by Tick squared.
    /// </summary>
    const float Tick = 0.008333334f;                    // 120 a second
    /// <summary>
    /// Caps the real-time ticks run in one Step, so a long frame does not trigger a burst of work.
    /// </summary>
    const int MostTicks = 4;

    const int Passes = 2;
    const float Flare = 0.1f;
    const float Fold = 0.035f;
    const float Lags = 0.5f;
    const float TurnLags = 0.3f;
    const float RiseLags = 0.5f;

    const float AirDrag = 0.06f;
    const float WindShare = 0.3f;
    const float Thick = 0.012f;
    const float MostStep = 0.04f;
    const float Lap = 0.008f;
    const int SettlePerFrame = 6;
    const int StillEvery = 30;
    const float StillBy = 0.002f;

    /// <summary>
    /// Asleep means there are no settle ticks left and more than 60 ticks have passed with no point
    /// moving more than StillBy; Step then runs no ticks.
    /// </summary>
    public bool Asleep { get { return _settle <= 0 && _still > 60; } }

    // CSharpier ignore start
    readonly HorseLook _look;
    DrapeMarks _marks;
    HorseShape _body;
    /// <summary>
    /// Holds only the blobs that lie on the trunk, at the default pose; Cut and Edge measure
    /// against this field.
    /// </summary>
    readonly HorseShape _trunk = new HorseShape();
    readonly Vector3[] _rest = new Vector3[Count];
    readonly Vector3[] _cloth = new Vector3[Count];
    /// <summary>
    /// _reach is the longest distance a point may sit from its column's top point; _most is the
    /// longest distance it may sit from its own target while standing; _inward is how far each row
    /// may sink inside its target.
    /// </summary>
    readonly float[] _reach = new float[Count], _most = new float[Count], _inward = new float[Rows];
    readonly Vector3[] _restOut = new Vector3[Columns];
    readonly Vector3[] _out = new Vector3[Columns];
    int[] _a, _b;
    float[] _length, _stiff;
    /// <summary>
    /// Target positions are the posed rest points; Anchor keeps the previous set in _targetWas so
    /// it can shift the cloth by the difference.
    /// </summary>
    readonly Vector3[] _target = new Vector3[Count], _targetWas = new Vector3[Count], _at = new Vector3[Count], _was = new Vector3[Count], _normal = new Vector3[Count];
    readonly Vector2[] _light = new Vector2[Count];
    /// <summary>
    /// There are thirteen stations per leg (leg * 13 + s); _legNow and _legThen hold the leg pose
    /// at this tick and at the tick before, for swept collision.
    /// </summary>
    readonly Vector3[] _legs = new Vector3[52], _legsWas = new Vector3[52], _legNow = new Vector3[52], _legThen = new Vector3[52];
    readonly float[] _legRadii = new float[52];
    readonly Vector3[] _legLow = new Vector3[4], _legHigh = new Vector3[4], _boxLow = new Vector3[Columns], _boxHigh = new Vector3[Columns];
    Vector2 _ground, _groundWas, _going;
    Vector3 _moving, _movingWas;
    /// <summary>
    /// _held is 1 while standing and falls to 0 as the pose falls, sits or lowers; it blends
    /// damping, limits and collision modes.
    /// </summary>
    float _yaw, _yawWas, _lift, _liftWas, _held = 1f, _rising, _risingWas, _accum;
    int _settle, _still, _ticks, _sinceLooked;
    bool _placed, _legsKnown, _anchored, _drawn;
    bool _forget;
    readonly Vector3[] _looked = new Vector3[Count];
    // CSharpier ignore end

    static readonly Vector3 Gravity = new Vector3(0f, -6.5f, 0f);

    /// <summary>
    /// The trunk must be filled and _marks set before Cut, because Cut ray-marches the trunk field
    /// and reads the marks.
    /// </summary>
    public HorseDrape(HorseLook look) {
        _look = look;
        _marks = DrapeMarks.Of(look);
        foreach (HorseShape.Blob blob in HorseModel.Build(look, default(HorsePose)).blobs) {
            if (blob.part == 0 || HorseArmour.OnTrunk(blob.part)) {
                _trunk.blobs.Add(blob);
            }
        }
        _trunk.swell = HorseArmour.Swell(look);
        Cut();
    }

    /// <summary>
    /// Builds the rest grid. It traces a half outline of the trunk, places each column along it by
    /// its round value, drops the rows with flare and pleat, pushes rows 1 and below clear of the
    /// trunk and the standing legs, then links springs and derives the limits.
    /// </summary>
    void Cut() {
        DrapeMarks marks = _marks;
        Vector3[] outline = new Vector3[49];
        float[] rounds = new float[49];
        // Samples 49 directions over a half turn in x and z; Along mirrors z by side to cover the
        // other half.
        for (int i = 0; i < 49; i++) {
            float angle = Mathf.PI * i / 48f;
            Vector3 way = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // The first pass guesses the height from a round that falls linearly from marks.chest
            // to 0; the second pass recomputes the height from the round of the point actually
            // found, so the height matches the spot on the trunk.
            Vector3 edge = Edge(way, DrapeMarks.Drip(in marks, marks.chest * (1f - i / 48f)));
            edge = Edge(way, DrapeMarks.Drip(in marks, DrapeMarks.Round(in marks, edge.x, edge.z)));
            outline[i] = edge;
            rounds[i] = DrapeMarks.Round(in marks, edge.x, edge.z);
        }

        Vector3[] legs = new Vector3[52];
        float[] radii = new float[52];
        for (int leg = 0; leg < 4; leg++) {
            HorseLegs.Standing(leg, _look, legs, radii, leg * 13);
        }

        for (int col = 0; col < Columns; col++) {
            float round, side;
            if (col < Front) {
                // Front columns peak at marks.chest in column 7 and fall to marks.split at columns
                // 0 and 14. Back columns fall from marks.split at their ends to 0 at column 24.
                // side picks which half of the outline a column uses.
                round = marks.split + (marks.chest - marks.split) * (1f - Mathf.Abs(col - 7) / 7f);
                side = col < 7 ? -1f : 1f;
            } else {
                int k = col - Front;
                round = marks.split * Mathf.Abs(k - 9) / 9f;
                side = k < 9 ? 1f : -1f;
            }
            Vector3 edge = Along(outline, rounds, round, side);
            Vector3 outward;
            // At column 7 and column 24 the outward direction is set directly to +x or -x instead
            // of being taken from the tangent.
            if (col == 7) {
                outward = Vector3.right;
            } else if (col == 24) {
                outward = Vector3.left;
            } else {
                // The outward direction is the outline tangent turned a quarter turn in the
                // horizontal plane. It is flipped if it points back toward the centre (0.02, 0, 0)
                // that Edge marches from.
                Vector3 tangent = Along(outline, rounds, round + 0.02f, side) - Along(outline, rounds, round - 0.02f, side);
                outward = new Vector3(tangent.z, 0f, -tangent.x).normalized;
                if (Vector3.Dot(outward, new Vector3(edge.x - 0.02f, 0f, edge.z)) < 0f) {
                    outward = -outward;
                }
            }
            _restOut[col] = outward;
            // Columns 15 and 33 are the back panel's end columns. Overlap keeps them outside
            // columns 14 and 0, so they start an extra Thick further out.
            bool seam = col == Front || col == Columns - 1;
            Vector3 top = edge + outward * (0.006f + (seam ? Thick : 0f));
            // Dividing by 7 makes row 7 reach the hem height before flare is added.
            float drop = (edge.y - marks.hem) / 7f;
            // Even columns fold out and odd columns fold in by 0.6 of that, scaled by 1 to 1.3
            // through Hash. Column 0 has Hash 0 and fold 1, so its row 7 moves out by Fold, 0.035.
            float fold = ((col & 1) == 0 ? 1f : -0.6f) * (1f + 0.3f * Hash(col));
            for (int row = 0; row < Rows; row++) {
                float down = row * drop;
                Vector3 p = top + Vector3.down * down + outward * (Flare * down + Fold * Mathf.Pow(row / 7f, 1.3f) * fold);
                // Rows 1 and below are stepped out by 0.004 at a time, at most 30 times (0.12),
                // until they lie at least Thick outside the trunk field.
                for (int n = 0; n < 30 && row > 0 && _trunk.Field(p, false) < Thick; n++) {
                    p += outward * 0.004f;
                }
                for (int leg = 0; leg < 4 && row > 0; leg++) {
                    for (int s = 2; s < 12; s++) {
                        int at = leg * 13 + s;
                        // Each standing leg segment, from station s to s + 1, is widened by 0.015;
                        // a point inside one is stepped outward, again at most 30 times.
                        for (int n = 0; n < 30 && Inside(p, legs[at], legs[at + 1], radii[at] + 0.015f, radii[at + 1] + 0.015f); n++) {
                            p += outward * 0.004f;
                        }
                    }
                }
                int index = row * Columns + col;
                _rest[index] = p;
                // The cloth coordinate is (round, height, z with side sign). It feeds DrapeMarks
                // through At, so the pattern follows the cut and not the motion.
                _cloth[index] = new Vector3(round, edge.y - down, edge.z);
            }
        }

        for (int row = 0; row < Rows; row++) {
            // Row 0 may sink 0.01 inside its target, and row 7 may sink 0.01 + Flare = 0.11.
            _inward[row] = 0.01f + Flare * Sq(row / 7f);
        }
        Link();
        for (int col = 0; col < Columns; col++) {
            float length = 0f;
            for (int row = 0; row < Rows; row++) {
                int index = row * Columns + col;
                if (row > 0) {
                    length += Vector3.Distance(_rest[index], _rest[index - Columns]);
                }
                // The reach is the rest path length down the column from the top, plus 2 percent.
                // Row 0 gets 0.
                _reach[index] = 1.02f * length;
                // This compares the top row's cloth height with this point's height. Row 7 with a
                // drop of d per row gets 0.02 + 3.5d.
                _most[index] = 0.02f + 0.5f * (_cloth[col].y - _cloth[index].y);
            }
        }
    }

    /// <summary>
    /// Sphere-traces inward from 1.3 along way at height y. Each step goes 0.9 of the field value,
    /// but never less than 0.0005, and the trace stops at the surface or at the centre. It runs at
    /// most 96 steps.
    /// </summary>
    Vector3 Edge(Vector3 way, float y) {
        Vector3 from = new Vector3(0.02f, y, 0f);
        float distance = 1.3f;
        for (int i = 0; i < 96; i++) {
            float field = _trunk.Field(from + way * distance, false);
            if (field < 0.0005f) {
                break;
            }
            distance -= Mathf.Max(field * 0.9f, 0.0005f);
            if (distance <= 0f) {
                break;
            }
        }
        return from + way * Mathf.Max(distance, 0f);
    }

    /// <summary>
    /// Finds the outline point with the given round by interpolating between neighbours, assuming
    /// rounds fall along the outline. A round above rounds[0] clamps to the first point, and one
    /// that matches no segment gives the last point. z is then mirrored by side.
    /// </summary>
    static Vector3 Along(Vector3[] outline, float[] rounds, float round, float side) {
        int length = outline.Length;
        Vector3 point = outline[length - 1];
        for (int i = 0; i < length - 1; i++) {
            if (round <= rounds[i] && round >= rounds[i + 1]) {
                float t = Mathf.InverseLerp(rounds[i], rounds[i + 1], round);
                point = Vector3.Lerp(outline[i], outline[i + 1], t);
                break;
            }
            if (i == 0 && round > rounds[0]) {
                point = outline[0];
                break;
            }
        }
        return new Vector3(point.x, point.y, point.z * side);
    }

    /// <summary>
    /// Tests whether p lies within a tapered capsule from a to b, with the radius interpolated at
    /// p's nearest point on the segment.
    /// </summary>
    static bool Inside(Vector3 p, Vector3 a, Vector3 b, float ra, float rb) {
        Vector3 ab = b - a;
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-08f));
        float r = Mathf.Lerp(ra, rb, t);
        return (p - (a + ab * t)).sqrMagnitude < r * r;
    }

    /// <summary>
    /// Hashes a column index to a value in [0, 1] using a multiplicative hash and a shift-xor,
    /// keeping the low 10 bits.
    /// </summary>
    static float Hash(int j) {
        uint h = unchecked((uint)j * 2654435761u);
        return ((h ^ (h >> 15)) & 1023) / 1023f;
    }

    static float Sq(float x) {
        return x * x;
    }

    /// <summary>
    /// Builds the spring lists, none of them crossing from one panel to the other. There are
    /// vertical (1), horizontal (0.9), two crossed diagonals (0.25), and skip-one bending springs
    /// down (0.35) and across (0.15). Rest lengths come from _rest, so Cut must fill _rest first.
    /// </summary>
    void Link() {
        List<int> first = new List<int>();
        List<int> second = new List<int>();
        List<float> stiff = new List<float>();
        void Tie(int p, int q, float s) {
            first.Add(p);
            second.Add(q);
            stiff.Add(s);
        }
        for (int row = 0; row < Rows; row++) {
            for (int col = 0; col < Columns; col++) {
                int i = row * Columns + col;
                // last is the final column of this point's panel, so horizontal, diagonal and skip
                // springs stop there.
                int last = col < Front ? Front - 1 : Columns - 1;
                if (row + 1 < Rows) {
                    Tie(i, i + Columns, 1f);
                }
                if (col < last) {
                    Tie(i, i + 1, 0.9f);
                    if (row + 1 < Rows) {
                        Tie(i, i + Columns + 1, 0.25f);
                        Tie(i + 1, i + Columns, 0.25f);
                    }
                }
                if (row + 2 < Rows) {
                    Tie(i, i + 2 * Columns, 0.35f);
                }
                if (col + 1 < last) {
                    Tie(i, i + 2, 0.15f);
                }
            }
        }
        _a = first.ToArray();
        _b = second.ToArray();
        _stiff = stiff.ToArray();
        _length = new float[_a.Length];
        for (int i = 0; i < _a.Length; i++) {
            _length[i] = Vector3.Distance(_rest[_a[i]], _rest[_b[i]]);
        }
    }

    /// <summary>
    /// Maps rest points through the pose to new targets and per-column outward directions. On a
    /// large jump it unplaces the cloth. Otherwise it carries the cloth along with the targets,
    /// lower rows only partly.
    /// </summary>
    public void Anchor(HorseShape body, HorsePose pose) {
        _body = body;
        _marks = body.marking.drape;
        Carriage carriage = HorseModel.CarriageOf(pose);
        for (int i = 0; i < Count; i++) {
            _targetWas[i] = _target[i];
            _target[i] = carriage.To(HorseModel.Curved(pose, _rest[i]));
        }
        for (int col = 0; col < Columns; col++) {
            _out[col] = (carriage.To(HorseModel.Curved(pose, _rest[col] + _restOut[col] * 0.05f)) - _target[col]).normalized;
        }
        // _held drops to 0 once the largest of |fall|, |sit| and 4 * lower reaches 1/3. For
        // example, sit 0.1 gives 1 - 0.3 = 0.7.
        _held = 1f - Mathf.Clamp01(Mathf.Max(Mathf.Abs(pose.fall), Mathf.Max(Mathf.Abs(pose.sit), pose.lower * 4f)) * 3f);
        // On the first anchor, or while unplaced, only the targets are stored; Place later seeds
        // the points from them.
        if (!_anchored || !_placed) {
            _anchored = true;
            return;
        }
        bool jumped = false;
        for (int i = 0; i < Count && !jumped; i++) {
            // Any target that moves more than 0.25 in one anchor counts as a jump.
            jumped = (_target[i] - _targetWas[i]).sqrMagnitude > 0.0625f;
        }
        if (jumped) {
            Rehang();
            return;
        }
        for (int i = 0; i < Count; i++) {
            // Integer division turns i into a row, so row 0 follows fully and row 7 follows 0.65
            // of the move. Shifting _at and _was alike moves a point without changing its
            // velocity.
            float share = Mathf.Lerp(1f, 0.65f, i / Columns / 7f);
            Vector3 shift = (_target[i] - _targetWas[i]) * share;
            _at[i] += shift;
            _was[i] += shift;
        }
        _still = 0;
    }

    /// <summary>
    /// Samples the current leg stations, keeping the last set for the interpolation inside Go. It
    /// also builds one box per leg round both sets, padded by radius plus Thick, so Collide can
    /// skip legs far from a point.
    /// </summary>
    public void Legs(HorseLook look) {
        for (int i = 0; i < 52; i++) {
            _legsWas[i] = _legs[i];
        }
        float moved = 0f;
        for (int leg = 0; leg < 4; leg++) {
            HorseLegs.Stations(leg, look, _legs, _legRadii, leg * 13);
        }
        // On the first sample after a Rehang, the previous set is copied from the current one, so
        // the legs do not appear to sweep in from stale positions.
        if (!_legsKnown) {
            _legsKnown = true;
            System.Array.Copy(_legs, _legsWas, 52);
        }
        for (int i = 0; i < 52; i++) {
            moved = Mathf.Max(moved, (_legs[i] - _legsWas[i]).sqrMagnitude);
        }
        if (moved > 1e-08f) {
            _still = 0;
        }
        for (int leg = 0; leg < 4; leg++) {
            Vector3 low = Vector3.one * float.MaxValue;
            Vector3 high = Vector3.one * float.MinValue;
            for (int s = 2; s < 13; s++) {
                int at = leg * 13 + s;
                Vector3 pad = Vector3.one * (_legRadii[at] + Thick);
                low = Vector3.Min(low, Vector3.Min(_legs[at], _legsWas[at]) - pad);
                high = Vector3.Max(high, Vector3.Max(_legs[at], _legsWas[at]) + pad);
            }
            _legLow[leg] = low;
            _legHigh[leg] = high;
        }
    }

    /// <summary>
    /// Clears placement and motion filters; the next Place reseeds every point on its target.
    /// </summary>
    public void Rehang() {
        _placed = false;
        _legsKnown = false;
        _going = Vector2.zero;
        _moving = _movingWas = Vector3.zero;
        _rising = _risingWas = 0f;
        _still = 0;
    }

    /// <summary>
    /// Defers the reset to the next Step, which drops the motion history and zeroes every point's
    /// velocity.
    /// </summary>
    public void Calm() {
        _forget = true;
    }

    /// <summary>
    /// The ground position, yaw and lift are always stored. The cloth is seeded only on the first
    /// call after Anchor while unplaced. It then gets 120 settle ticks if the pose is not fully
    /// held, otherwise 30.
    /// </summary>
    public void Place(Vector2 ground, float yaw, float lift = 0f) {
        _ground = ground;
        _yaw = yaw;
        _lift = lift;
        if (_placed || !_anchored) {
            return;
        }
        _placed = true;
        _groundWas = ground;
        _yawWas = yaw;
        _liftWas = lift;
        for (int i = 0; i < Count; i++) {
            _at[i] = _was[i] = _target[i];
        }
        _settle = _held < 1f ? 120 : 30;
        _still = 0;
    }

    /// <summary>
    /// Rotates x and z by the current yaw and leaves y; Step uses it to bring ground motion and
    /// wind into the frame of the drape points.
    /// </summary>
    Vector3 LocalWay(Vector3 world) {
        float cos = Mathf.Cos(_yaw);
        float sin = Mathf.Sin(_yaw);
        return new Vector3(world.x * cos + world.z * sin, world.y, -world.x * sin + world.z * cos);
    }

    /// <summary>
    /// Runs the frame. It smooths ground, turn and rise velocities, applies their lag to the
    /// hanging rows, then runs whole ticks from an accumulator plus any settle ticks. Stillness
    /// checks and collision boxes are refreshed after the ticks.
    /// </summary>
    public void Step(float dt, Vector3 wind) {
        if (!_placed) {
            return;
        }
        dt = Mathf.Min(dt, 0.05f);
        if (_forget) {
            _forget = false;
            _groundWas = _ground;
            _yawWas = _yaw;
            _liftWas = _lift;
            _going = Vector2.zero;
            _moving = _movingWas = Vector3.zero;
            _rising = _risingWas = 0f;
            System.Array.Copy(_at, _was, Count);
        }
        Vector2 moved = _ground - _groundWas;
        // DeltaAngle takes the short way round, so a change from 179 degrees to -179 degrees gives
        // 2 degrees, not -358.
        float turned = Mathf.DeltaAngle(_yawWas * Mathf.Rad2Deg, _yaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        float rose = _lift - _liftWas;
        Vector3 movedHere = LocalWay(new Vector3(moved.x, 0f, moved.y));
        if (dt > 0f) {
            // Ground velocity is smoothed at a rate of 6 per second. Local velocity and rise are
            // smoothed with a 0.06 s time constant.
            _going = Vector2.Lerp(_going, moved / dt, 1f - Mathf.Exp(-6f * dt));
            float follow = 1f - Mathf.Exp(-dt / 0.06f);
            _moving = Vector3.Lerp(_moving, movedHere / dt, follow);
            _rising = Mathf.Lerp(_rising, rose / dt, follow);
        }
        // The change in smoothed velocity, times Tick, becomes a per-tick displacement that Lag
        // feeds to the cloth as inertia.
        Vector3 sped = (_moving - _movingWas) * Tick;
        float risen = (_rising - _risingWas) * Tick;
        _movingWas = _moving;
        _risingWas = _rising;
        _groundWas = _ground;
        _yawWas = _yaw;
        _liftWas = _lift;
        // The air is the headwind from the smoothed ground velocity plus 0.3 of the given wind,
        // both in the drape's frame.
        Vector3 air = LocalWay(new Vector3(-_going.x, 0f, -_going.y)) + LocalWay(wind) * WindShare;
        if (_going.sqrMagnitude > 0.0001f || wind.sqrMagnitude > 0.0025f || Mathf.Abs(turned) > 0.0001f) {
            _still = 0;
        }
        if (dt > 0f) {
            Lag(sped, turned, risen);
        }
        Normals();
        _accum += dt;
        // For example, dt 0.05 gives 6 whole ticks, capped to 4. The leftover of 0.0167 s is
        // capped to one Tick, so dropped time is never owed.
        int ticks = Mathf.Min(Mathf.FloorToInt(_accum / Tick), MostTicks);
        _accum = Mathf.Min(_accum - ticks * Tick, Tick);
        bool settling = _settle > 0;
        // Settle ticks are spent at most 6 per frame on top of the real-time ticks.
        int extra = Mathf.Min(_settle, SettlePerFrame);
        ticks += extra;
        _settle -= extra;
        if (!settling && _still > 60) {
            ticks = 0;
        }
        for (int t = 0; t < ticks; t++) {
            // The fraction runs to 1 on the last tick, so the legs reach their new pose by the end
            // of the frame.
            Go((t + 1f) / ticks, air);
        }
        if (ticks > 0) {
            Still(ticks);
            Boxes();
        }
    }

    /// <summary>
    /// Every 30 or more ticks, it compares rows 1 and below with the last snapshot. If no point
    /// moved 0.002 or more, the elapsed ticks add to _still; otherwise _still resets to 0.
    /// </summary>
    void Still(int ticks) {
        _sinceLooked += ticks;
        if (_sinceLooked < StillEvery) {
            return;
        }
        float most = 0f;
        for (int i = Columns; i < Count; i++) {
            most = Mathf.Max(most, (_at[i] - _looked[i]).sqrMagnitude);
            _looked[i] = _at[i];
        }
        _still = most < StillBy * StillBy ? _still + _sinceLooked : 0;
        _sinceLooked = 0;
    }

    /// <summary>
    /// Gives the hanging rows inertia, scaled by row/7 so the hem lags most. Turning rotates the
    /// points part way back about the vertical axis, and the swing goes to _at and _was alike, so
    /// it adds no velocity. The acceleration offset goes only to _was, so it changes velocity.
    /// </summary>
    void Lag(Vector3 sped, float turned, float rising) {
        float cos = Mathf.Cos(-turned * TurnLags);
        float sin = Mathf.Sin(-turned * TurnLags);
        Vector3 behind = sped * Lags + Vector3.up * (rising * RiseLags);
        for (int i = Columns; i < Count; i++) {
            float share = i / Columns / 7f;
            Vector3 p = _at[i];
            Vector3 swing = (new Vector3(p.x * cos - p.z * sin, p.y, p.x * sin + p.z * cos) - p) * share;
            _at[i] += swing;
            // Adding to _was takes that amount off the velocity, so speeding up or rising pushes
            // the cloth back or down.
            _was[i] += swing + behind * share;
        }
    }

    /// <summary>
    /// Runs one tick. It interpolates the legs, integrates rows 1 and below with drag, gravity and
    /// damping, then does two passes of springs, tethers and collisions, and finally pins row 0
    /// back onto its targets.
    /// </summary>
    void Go(float f, Vector3 air) {
        _ticks++;
        for (int i = 0; i < 52; i++) {
            _legThen[i] = _legNow[i];
            _legNow[i] = Vector3.Lerp(_legsWas[i], _legs[i], f);
        }
        for (int i = Columns; i < Count; i++) {
            int row = i / Columns;
            Vector3 velocity = _at[i] - _was[i];
            _was[i] = _at[i];
            // The air is taken relative to the cloth's own motion, and its pressure along the
            // normal grows with the square of that speed, clamped to plus or minus 8.
            Vector3 wind = air - velocity / Tick;
            float press = Mathf.Clamp(Vector3.Dot(wind, _normal[i]) * wind.magnitude * AirDrag, -8f, 8f);
            // Lower rows keep more of their velocity (0.965 to 0.985) while standing; with _held
            // at 0, every row keeps 0.93.
            float keep = Mathf.Lerp(0.93f, Mathf.Lerp(0.965f, 0.985f, row / 7f), _held);
            // 6.944445e-05 is Tick squared, which turns acceleration into a per-tick displacement.
            Vector3 step = velocity * keep + (Gravity + _normal[i] * press) * 6.944445e-05f;
            // The step length is capped at MostStep, 0.04, whose square is 0.0016.
            if (step.sqrMagnitude > 0.0016f) {
                step = step.normalized * MostStep;
            }
            _at[i] += step;
        }
        for (int pass = 0; pass < Passes; pass++) {
            for (int k = 0; k < _a.Length; k++) {
                int p = _a[k];
                int q = _b[k];
                // Row 0 has zero weight, so a spring to it moves only the hanging end. A spring
                // between two row 0 points is skipped.
                float wp = p < Columns ? 0f : 1f;
                float wq = q < Columns ? 0f : 1f;
                if (wp + wq <= 0f) {
                    continue;
                }
                Vector3 between = _at[q] - _at[p];
                float length = between.magnitude;
                if (length < 1e-06f) {
                    continue;
                }
                Vector3 pull = between * ((length - _length[k]) / length * _stiff[k] / (wp + wq));
                _at[p] += pull * wp;
                _at[q] -= pull * wq;
            }
            for (int i = Columns; i < Count; i++) {
                // The tether keeps each point within _reach of its column's top. Moving _was by
                // the same amount stops the correction adding velocity.
                Vector3 off = _at[i] - _at[i % Columns];
                float length = off.magnitude;
                if (length > _reach[i]) {
                    Vector3 to = _at[i % Columns] + off * (_reach[i] / length);
                    _was[i] += to - _at[i];
                    _at[i] = to;
                }
            }
            // Only the second pass rubs, halving the velocity of points that touched something.
            Collide(pass == 1);
            // The panels are kept apart only while the pose is fully held.
            if (_held >= 1f) {
                Overlap(Front, Front - 1);
                Overlap(Columns - 1, 0);
            }
        }
        for (int col = 0; col < Columns; col++) {
            _at[col] = _was[col] = _target[col];
        }
    }

    /// <summary>
    /// Along the front column's outward direction, it keeps each hanging rear point at least Lap
    /// outside its front partner, splitting the shortfall. A gap of 0.002 moves each point by
    /// 0.003.
    /// </summary>
    void Overlap(int rear, int front) {
        Vector3 outward = _out[front];
        for (int row = 1; row < Rows; row++) {
            int r = row * Columns + rear;
            int fr = row * Columns + front;
            float gap = Vector3.Dot(_at[r] - _at[fr], outward);
            if (gap < Lap) {
                _at[r] += outward * ((Lap - gap) * 0.5f);
                _at[fr] -= outward * ((Lap - gap) * 0.5f);
            }
        }
    }

    /// <summary>
    /// Resolves each hanging point against the legs, a sink limit, a distance limit from its
    /// target, the body (only while lying) and the floor. Corrections that must not add speed also
    /// move _was.
    /// </summary>
    void Collide(bool rub) {
        bool lying = _held < 1f && _body != null;
        for (int i = Columns; i < Count; i++) {
            int row = i / Columns;
            int col = i % Columns;
            Vector3 p = _at[i];
            Vector3 before = p;
            Vector3 outward = _out[col];
            bool touched = false;
            for (int leg = 0; leg < 4; leg++) {
                Vector3 low = _legLow[leg];
                Vector3 high = _legHigh[leg];
                if (p.x < low.x || p.y < low.y || p.z < low.z || p.x > high.x || p.y > high.y || p.z > high.z) {
                    continue;
                }
                for (int s = 2; s < 12; s++) {
                    int at = leg * 13 + s;
                    touched |= Shove(ref p, _was[i], outward, _legNow[at], _legNow[at + 1], _legThen[at], _legThen[at + 1], _legRadii[at], _legRadii[at + 1], _held < 1f);
                }
            }
            // A leg push that would carry the point more than 1.05 times its reach from the column
            // top is undone.
            if (touched && (p - _at[col]).magnitude > _reach[i] * 1.05f) {
                p = before;
            }
            // When not fully held, the sink limit grows by 10 * (1 - held); for example, held 0.5
            // adds 5.
            float inward = _inward[row] + (1f - _held) * 10f;
            float depth = Vector3.Dot(p - _target[i], outward);
            if (depth < -inward) {
                p += outward * (-inward - depth);
            }
            // Standing uses the tighter _most; as _held falls, the limit blends to _reach.
            float most = Mathf.Lerp(_reach[i], _most[i], _held);
            Vector3 off = p - _target[i];
            if (off.sqrMagnitude > most * most) {
                Vector3 to = _target[i] + off.normalized * most;
                _was[i] += to - p;
                p = to;
            }
            // While lying, points whose target is at least 0.02 high are pushed out of the body
            // field along its central-difference gradient, to a clearance of Thick.
            if (lying && _target[i].y >= 0.02f) {
                float field = _body.Field(p, true);
                if (field < Thick) {
                    Vector3 dx = new Vector3(0.004f, 0f, 0f);
                    Vector3 dy = new Vector3(0f, 0.004f, 0f);
                    Vector3 dz = new Vector3(0f, 0f, 0.004f);
                    Vector3 slope = new Vector3(
                        _body.Field(p + dx, true) - _body.Field(p - dx, true),
                        _body.Field(p + dy, true) - _body.Field(p - dy, true),
                        _body.Field(p + dz, true) - _body.Field(p - dz, true));
                    if (slope.sqrMagnitude > 1e-12f) {
                        Vector3 push = slope.normalized * (Thick - field);
                        p += push;
                        _was[i] += push;
                        touched = true;
                    }
                }
            }
            // At the floor, vertical velocity is removed and horizontal velocity is cut to 40
            // percent.
            float floor = 0.01f - _lift;
            if (p.y < floor) {
                p.y = floor;
                Vector3 was = _was[i];
                _was[i] = new Vector3(Mathf.Lerp(was.x, p.x, 0.6f), p.y, Mathf.Lerp(was.z, p.z, 0.6f));
            }
            _at[i] = p;
            if (rub && touched) {
                _was[i] = Vector3.Lerp(_was[i], _at[i], 0.5f);
            }
        }
    }

    /// <summary>
    /// Pushes p to the surface of a leg segment widened by Thick. It returns true if p was moved. A
    /// point found on the inner side, close enough to the segment's swept distance this tick and
    /// with its previous position outside where the leg was, is treated as passed through and
    /// mirrored back out; this check is off while lying.
    /// </summary>
    static bool Shove(ref Vector3 p, Vector3 was, Vector3 outward, Vector3 a, Vector3 b, Vector3 aThen, Vector3 bThen, float ra, float rb, bool lying) {
        Vector3 ab = b - a;
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-08f));
        Vector3 near = a + ab * t;
        Vector3 off = p - near;
        Vector3 nearThen = aThen + (bThen - aThen) * t;
        float r = Mathf.Lerp(ra, rb, t) + Thick;
        float side = Vector3.Dot(off, outward);
        float reach = Mathf.Max(4f * r * r, (near - nearThen).sqrMagnitude + 4f * r * r);
        bool through = !lying && side < 0f && off.sqrMagnitude < reach && Vector3.Dot(was - nearThen, outward) > 0f;
        if (off.sqrMagnitude >= r * r && !through) {
            return false;
        }
        if (side < 0f && !lying) {
            off -= outward * (2f * side);
        }
        // A point exactly on the segment is sent along outward.
        p = near + (off.sqrMagnitude > 1e-10f ? off.normalized : outward) * r;
        return true;
    }

    /// <summary>
    /// Row 0 takes its column's outward direction. Other rows use the cross product of their
    /// neighbours across the same panel and up and down, clamped at panel ends and at the hem, then
    /// turned to face outward.
    /// </summary>
    void Normals() {
        for (int i = 0; i < Count; i++) {
            int row = i / Columns;
            int col = i % Columns;
            if (row == 0) {
                _normal[i] = _out[col];
                continue;
            }
            int first = col < Front ? 0 : Front;
            int last = col < Front ? Front - 1 : Columns - 1;
            Vector3 across = _at[row * Columns + Mathf.Min(col + 1, last)] - _at[row * Columns + Mathf.Max(col - 1, first)];
            Vector3 down = _at[Mathf.Min(row + 1, Rows - 1) * Columns + col] - _at[(row - 1) * Columns + col];
            Vector3 normal = Vector3.Cross(across, down);
            if (normal.sqrMagnitude < 1e-12f) {
                normal = _out[col];
            }
            normal.Normalize();
            if (Vector3.Dot(normal, _out[col]) < 0f) {
                normal = -normal;
            }
            _normal[i] = normal;
        }
    }

    /// <summary>
    /// Builds one box per column round all its rows, padded by 0.06, for Push to skip columns
    /// quickly.
    /// </summary>
    void Boxes() {
        for (int col = 0; col < Columns; col++) {
            Vector3 low = _at[col];
            Vector3 high = _at[col];
            for (int row = 1; row < Rows; row++) {
                low = Vector3.Min(low, _at[row * Columns + col]);
                high = Vector3.Max(high, _at[row * Columns + col]);
            }
            _boxLow[col] = low - Vector3.one * 0.06f;
            _boxHigh[col] = high + Vector3.one * 0.06f;
        }
    }

    /// <summary>
    /// Moves a sphere of radius r out through the cloth. It checks hanging points within 0.06
    /// (square 0.0036) whose depth along the normal lies between -0.05 and r, and puts the sphere r
    /// out from each. Each push changes p before later points are tested.
    /// </summary>
    public void Push(ref Vector3 p, float r) {
        if (!_placed) {
            return;
        }
        for (int col = 0; col < Columns; col++) {
            Vector3 low = _boxLow[col];
            Vector3 high = _boxHigh[col];
            if (p.x < low.x || p.y < low.y || p.z < low.z || p.x > high.x || p.y > high.y || p.z > high.z) {
                continue;
            }
            for (int row = 1; row < Rows; row++) {
                int i = row * Columns + col;
                Vector3 off = p - _at[i];
                if (off.sqrMagnitude > 0.0036f) {
                    continue;
                }
                float depth = Vector3.Dot(off, _normal[i]);
                if (depth < r && depth > -0.05f) {
                    p = p + _normal[i] * (r - depth);
                }
            }
        }
    }

    /// <summary>
    /// Returns the smallest value of (x * s + z * c) * 0.4 over the hem row.
    /// </summary>
    public float Nearest(float c, float s) {
        float nearest = float.MaxValue;
        for (int i = (Rows - 1) * Columns; i < Count; i++) {
            nearest = Mathf.Min(nearest, (_at[i].x * s + _at[i].z * c) * 0.4f);
        }
        return nearest;
    }

    /// <summary>
    /// Refreshes normals, then works out two light values per point: the outer face (.x) and the
    /// inner face (.y). The outer face is darkened by up to 0.1 where the point sits in a crease
    /// between its neighbours.
    /// </summary>
    public void Draw(HorseLayer layer, float yaw) {
        if (!_placed) {
            return;
        }
        Normals();
        for (int i = 0; i < Count; i++) {
            int row = i / Columns;
            int col = i % Columns;
            Vector3 normal = _normal[i];
            float curve = 0f;
            if (row > 0) {
                int first = col < Front ? 0 : Front;
                int last = col < Front ? Front - 1 : Columns - 1;
                // curve is positive when the mean of the neighbours lies along the normal from the
                // point; dividing by 0.085 means a 0.0425 dip reaches full darkening.
                curve = Vector3.Dot((_at[row * Columns + Mathf.Max(col - 1, first)] + _at[row * Columns + Mathf.Min(col + 1, last)]) * 0.5f - _at[i], normal) / 0.085f;
            }
            float height = _at[i].y;
            _light[i] = new Vector2(
                HorsePainter.Lit(HorsePainter.Seen(normal, yaw), height) - 0.1f * Mathf.Clamp01(curve * 2f),
                HorsePainter.Lit(HorsePainter.Seen(-normal, yaw), height) - 0.04f);
        }
        Quads(layer, yaw, 0, Front - 1, 20);
        Quads(layer, yaw, Front, Columns - 1, 21);
        _drawn = true;
    }

    /// <summary>
    /// Fills two triangles per grid cell within one panel; col &lt; last keeps cells from spanning
    /// the panel edges.
    /// </summary>
    void Quads(HorseLayer layer, float yaw, int first, int last, byte owner) {
        for (int row = 0; row < Rows - 1; row++) {
            for (int col = first; col < last; col++) {
                int c = row * Columns + col;
                int right = c + 1;
                int below = c + Columns;
                int across = below + 1;
                // While held, a cell whose outward pair faces away from HorseLayer.Toward by less
                // than -0.2 is marked back.
                bool back = _held >= 1f && Vector3.Dot(HorsePainter.Seen(_out[col] + _out[col + 1], yaw), HorseLayer.Toward) < -0.2f;
                layer.Fill(_at[c], _at[right], _at[below], _light[c], _light[right], _light[below], _cloth[c], _cloth[right], _cloth[below], back, this, owner);
                layer.Fill(_at[right], _at[across], _at[below], _light[right], _light[across], _light[below], _cloth[right], _cloth[across], _cloth[below], back, this, owner);
            }
        }
    }

    /// <summary>
    /// Inside faces always give Lining and return true. Outside faces take their stuff from the
    /// marks at the cloth coordinate and return false where DrapeMarks.Cut holds there.
    /// </summary>
    public bool At(Vector3 cloth, bool inside, out Stuff stuff) {
        stuff = inside ? Stuff.Lining : DrapeMarks.Skin(in _marks, cloth.x, cloth.y, cloth.z, 9f);
        return inside || !DrapeMarks.Cut(in _marks, cloth.x, cloth.y);
    }

    /// <summary>
    /// Clears the cloth, spangle, breast, crupper and haunch marks on the tack. girthHalf is kept
    /// only when girthOver is set.
    /// </summary>
    public static void Under(ref TackMarks t) {
        t.clothFront = t.clothBack = 0f;
        t.spangled = false;
        t.breast = t.crupper = t.haunch = false;
        if (!t.girthOver) {
            t.girthHalf = 0f;
        }
    }
}}
