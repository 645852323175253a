using Core;
using UnityEngine;

namespace Animals
{
    // Where the saddle sits on the horse's back, measured off the horse's surface.
    public struct SaddleTops
    {
        public Vector3 seat;
        public Vector3 pommel;
        public Vector3 cantle;
        public float halfWide;

        static readonly System.Collections.Generic.Dictionary<(Saddle, float, float), SaddleTops> Measured
            = new System.Collections.Generic.Dictionary<(Saddle, float, float), SaddleTops>();

        // Measured once for each saddle, size and weight, then cached.
        public static SaddleTops Of(HorseLook look)
        {
            var key = (look.saddle, look.size, look.heavy);
            if (Measured.TryGetValue(key, out var tops)) return tops;
            // The first call for a key builds the horse model and measures it. Later calls return
            // the stored tops.
            return Measured[key] = Measure(look);
        }

        static SaddleTops Measure(HorseLook look)
        {
            var shape = HorseModel.Build(look, default);
            const float edge = 0.3f, front = 0.36f, top = 1.7f, step = 0.0025f;
            // 0.66 across at 0.0025 gives 265 columns, from z = -0.3 to 0.36.
            int n = Mathf.RoundToInt((edge + front) / step) + 1;

            // One downward ray per column along the back; the highest point ahead and behind.
            int seat = -1, rump = -1;
            var ys = new float[n];
            for (int i = 0; i < n; i++)
            {
                float z = -edge + i * step;
                ys[i] = HorseModel.Surface(shape, new Vector3(z, top, 0), Vector3.down).y;
                // The strict > keeps the rearmost of equal highs.
                if (z > 0.1f && (seat < 0 || ys[i] > ys[seat])) seat = i;      // in front of the withers - ahead
                if (z < 0 && z > -0.25f && (rump < 0 || ys[i] > ys[rump])) rump = i; // over the croup - behind
            }
            float atSeat = -edge + seat * step;
            float atRump = -edge + rump * step;
            // The seat sits a little behind the middle between pommel and cantle.
            float balance = Mathf.Lerp(atRump, atSeat, 0.45f);

            var top1 = HorseModel.Surface(shape, new Vector3(balance, 1.7f, 0), Vector3.down);
            // A ray from z 0.6 back toward the midline, just under the seat top. Where it lands is
            // the half width.
            var side = HorseModel.Surface(shape, new Vector3(balance, top1.y - 0.03f, 0.6f), Vector3.back);
            return new SaddleTops
            {
                seat   = top1,
                pommel = new Vector3(atSeat, ys[seat], 0),
                cantle = new Vector3(atRump, ys[rump], 0),
                halfWide = side.z
            };
        }
    }

    // The rider in the saddle. Rides the horse's back, driven by Core.Spring.
    public sealed class RiderSeat
    {
        public const int Up = 0, Down = 1, Left = 2, Right = 3;

        // Home positions.
        public Vector3 seat, hands, eyeNear, eyeFar;
        public float tall;
        // Riding in the short stirrup: a more forward seat, and no float over the saddle.
        public bool gineta;
        public Vector3? holdRight, holdLeft;
        public float brace;

        public Vector3 hip, torso, crown;
        public Vector3 handNear, handFar, eyeNearAt, eyeFarAt;

        public float trunk, roll;
        public float give;             // how far the body hangs off its seat
        public float lift;             // how far up off the saddle
        public float graze;            // clearing the body out of the head's way - driven by the horse
        float _trunkV, _rollV, _follow, _followV, _liftV, _speedWas, _accel, _time, _grazeV, _swing, _swingV,
              _heel, _heelV, _riseWas, _spin;
        Vector3 _bitNear, _bitFar;
        bool _started;
        float _nod, _nodV, _look, _lookV, _float, _floatV;

        public const float TorsoUp = 4.5f, HeadUp = 7f;

        Style Of(Gait gait)
        {
            switch (gait)
            {
                case Gait.Walk: return new Style(0, 0.3f, 0, 1.6f, 2, 0.24f, 0.3f);
                case Gait.Trot: return new Style(1, 0.3f, 0, 2.6f, 2, 0.35f, 0.7f);
                case Gait.Canter: return new Style(4, 0.3f, 0, 2.5f, 1, 0.5f, 1.6f);
                default:
                    // Any gait past the canter. The short stirrup gives a far stronger forward
                    // bias and a larger lift.
                    return gineta ? new Style(12, 0.1f, 1.5f, 1, 1, 0.5f, 0.6f)
                                  : new Style(3, 0.2f, 0.5f, 1.5f, 1, 0.5f, 1.2f);
            }
        }

        public void Step(float dt, HorsePose pose, float yaw, HorseGait gait, float pace, float unit,
            float rise, float spin, Vector3 bitNear, Vector3 bitFar, float scale)
        {
            // Below pace 0.4 the rider counts as standing. Above it, going is pace / 1.5 clamped,
            // so pace 0.75 gives 0.5 and 1.5 or more gives 1. It jumps from 0 to about 0.27 at the
            // threshold.
            float going = pace > 0.4f ? Mathf.Clamp01(pace / 1.5f) : 0;
            Vector3 spine = HorseModel.Spine(pose, seat);
            // The followers are seeded on the first frame, so the springs do not lurch up from
            // zero, and the first speed and rise rates come out as zero.
            if (!_started)
            {
                _started = true;
                _follow = spine.y + rise;
                _speedWas = pace; _riseWas = rise;
                _bitNear = bitNear; _bitFar = bitFar;
            }
            _spin = spin;
            _scale = scale;

            // Its own acceleration, which is what a person bends against.
            float change = dt > 0 ? (pace - _speedWas) / dt : 0;
            float effort = change / unit * gait.height;
            _speedWas = pace;
            // Smoothing with a 0.1 s time constant, independent of frame rate: a 0.1 s frame moves
            // about 63% of the way.
            _accel = Mathf.Lerp(_accel, effort, 1 - Mathf.Exp(-dt / 0.1f));

            Style with = Style.Lerp(Of(gait.was), Of(gait.gait), HorseGait.Smooth(gait.Blend));
            // With going at 0 the stand style wins outright, whatever the gait.
            with = Style.Lerp(Stand, with, going);
            float rock = HorseModel.Rock(pose, seat.x);

            // Clearing the body out of the way of the horse's head as it lowers, only while it's still.
            float reach = Mathf.Clamp01((-pose.neck - 0.3f) / 0.6f) * (1 - going);
            HorseMotion.Damp(ref graze, ref _grazeV, reach, 0.4f, dt);

            _time += dt;
            Idling(going, dt);

            // The trunk, about the hip: the style's lean, its sway with the gait, the horse's rock,
            // acceleration, reaching down, the idle gestures and bracing.
            float target = with.bias + 1.6f * with.Sway(gait.phase) * going
                         - with.gain * rock
                         + Mathf.Clamp(1.8f * _accel, -12, 14)
                         + 4 * graze                    // down to do something with its hands or at its feet
                         + _iTrunk                      // the idle gestures
                         + brace;
            Spring.Step(ref trunk, ref _trunkV, target, 170, 0.5f, dt);

            // Side to side, with the horse's roll and a sway with the gait.
            float ride = (gait.gait == Gait.Walk ? HorseGait.Smooth(gait.Blend) : 0)
                       + (gait.was == Gait.Walk ? 1 - HorseGait.Smooth(gait.Blend) : 0);
            float buck = Mathf.Cos(2 * Mathf.PI * gait.phase)
                       * Mathf.Lerp(1.2f, 3f, ride) * going;
            HorseMotion.Damp(ref roll, ref _rollV, pose.roll * 24 + buck + _iRoll, 0.18f, dt);
            HorseMotion.Damp(ref lift, ref _liftV, with.lift / scale, 0.15f, dt);

            // How far the body hangs off the saddle: a spring following the seat's height.
            float was = spine.y + rise;
            Spring.Step(ref _follow, ref _followV, was, 700, 0.6f, dt);
            // The body may sag up to 2/scale below the seat but rise only 1/scale above it.
            give = Mathf.Clamp((_follow - was) * with.give, -2 / scale, 1 / scale);

            // Lagging after the horse as it lifts, rather than riding it rigidly.
            Spring.Step(ref _float, ref _floatV, was, 900, 0.35f, dt);
            // Only the spring sitting above the seat counts, capped at 1.2/scale, and never in the
            // short stirrup or at a stand.
            float afloat = gineta ? 0 : Mathf.Clamp(_float - was, 0, 1.2f / scale) * going;

            // A slow breathing bob while standing.
            float judge = 0.5f / scale * Mathf.Sin(_time * Mathf.PI * 0.5f) * (1 - going);

            // The head nods against 0.6 of the trunk's lean beyond its base and idle lean.
            Spring.Step(ref _nod, ref _nodV, -0.6f * (trunk - with.bias - _iTrunk) + _iNod, 90, 0.5f, dt);
            Spring.Step(ref _look, ref _lookV, _iLook, 40, 0.8f, dt);

            float pitch = trunk * Mathf.Deg2Rad, tilt = roll * Mathf.Deg2Rad;
            // A unit vector. Trunk and roll at zero give straight up, and a trunk of 90 gives +x.
            Vector3 dir = new Vector3(
                Mathf.Sin(pitch),
                Mathf.Cos(pitch) * Mathf.Cos(tilt),
                Mathf.Cos(pitch) * Mathf.Sin(tilt)).normalized;

            hip = spine + Vector3.up * (lift + afloat) + Vector3.right * (_iShift / scale);
            torso = hip + dir * (TorsoUp / scale);
            crown = hip + dir * (11.5f / scale) + Vector3.up * (give + judge);

            // The bit positions, followed with a lag.
            float bump = 1 - Mathf.Exp(-dt / 0.5f);
            _bitNear = Vector3.Lerp(_bitNear, bitNear, bump);
            _bitFar = Vector3.Lerp(_bitFar, bitFar, bump);

            // How far the hands follow the bit: fully at the walk, less at the trot.
            float trot = (gait.gait == Gait.Trot ? HorseGait.Smooth(gait.Blend) : 0)
                       + (gait.was == Gait.Trot ? 1 - HorseGait.Smooth(gait.Blend) : 0);
            float nudge = Mathf.Lerp(1, 0.3f, trot * going);
            Vector3 held = hands + new Vector3(0.08f * graze, -0.04f * graze, 0);
            // The gap between the live bit and its lagging copy: the hand follows the bit's recent
            // movement and settles back as the lag catches up.
            handNear = Hand(pose, held, -1, (bitNear - _bitNear) * nudge);
            handFar = Hand(pose, held, 1, (bitFar - _bitFar) * nudge);
            Vector3 sag = (Vector3.down * _iDown + Vector3.left * _iBack) / scale;
            handNear += sag; handFar += sag;

            if (_iPat > 0)
            {
                Vector3 touching = Vector3.Lerp(handNear, _bitNear, 0.3f) + Vector3.up * (1 / scale);
                // |sin| at 2.4 half-turns a second gives a tap about every 0.42 s, 2/scale deep.
                float tap = Mathf.Abs(Mathf.Sin((_time - _idleAt) * Mathf.PI * 2.4f)) * 2 / scale;
                handNear = Vector3.Lerp(handNear, touching + Vector3.down * tap, _iPat);
            }

            // The legs swing with the horse's pitch and the rider's acceleration, and the heels drop
            // with the rate the seat rises.
            float heave = 31.744001f / scale;
            Spring.Step(ref _swing, ref _swingV,
                -0.07f * heave * pose.pitch - 0.004f * change, 120, 0.35f, dt);
            // This is zero on the first frame, since the rise was seeded.
            float rising = dt > 0 ? (rise - _riseWas) / dt : 0;
            _riseWas = rise;
            Spring.Step(ref _heel, ref _heelV,
                Mathf.Clamp(rising * 0.05f, -0.03f * heave, 0.01f * heave),
                300, 0.4f, dt);

            Vector3 glance = new Vector3(_swing, _heel, 0);
            eyeNearAt = HorseModel.Spine(pose, eyeNear) + glance;
            eyeFarAt = HorseModel.Spine(pose, eyeFar) + glance;
        }

        // A knock: the whole body pushed back and over, for the springs to settle again.
        public void Struck(float back, float over)
        {
            // The trunk's velocity is pushed negative, and the nod's positive by 0.6 as much.
            _trunkV -= back;
            _rollV += over;
            _nodV += back * 0.6f;
        }

        public void Pose(RiderPose into)
        {
            Vector3 straight = (torso - hip).normalized;
            into.hip = hip;
            into.up = straight;
            // Overridden by the game for whatever the hands are holding.
            into.handR = holdRight != null ? torso + holdRight.Value : handNear;
            into.handL = holdLeft != null ? torso + holdLeft.Value : handFar;
            // The feet hang 0.55 of tall below eyeNearAt and eyeFarAt.
            into.footR = eyeNearAt + Vector3.down * (0.55f * tall);
            into.footL = eyeFarAt + Vector3.down * (0.55f * tall);
            into.hintL = into.hintR = Vector3.right;
            into.face = 0;
            // The spin term is capped at 0.8 radians, about 46 degrees, before the look in degrees
            // is added.
            into.look = Mathf.Clamp(_spin * 0.3f, -0.8f, 0.8f) * Mathf.Rad2Deg + _look;
            into.nod = _nod;
            // How far the crown sits off the straight line through the torso.
            into.give = crown.y - (hip + straight * (11.5f / _scale)).y;
            // This undoes the heave factor from Step, so both 31.744001 constants must match. The
            // heel target spans -0.03 to 0.01 of heave, which puts the toe between 17.6 and 12.8.
            into.toeR = into.toeL = 14 - 120 * _heel * _scale / 31.744001f;
            into.legR = into.legL = 1;
            into.seated = 1;
            into.ironR = into.ironL = true;
            into.reinL = holdLeft == null;
            into.reinR = holdRight == null;
            into.ground = into.overR = into.overL = false;
        }

        // The border between quarters, in degrees either side of straight on.
        static readonly float Border = Mathf.Atan(2.5f) * Mathf.Rad2Deg;

        struct Style
        {
            public float bias, gain, lift, sway, times, ahead, give;

            public Style(float bias, float gain, float lift, float sway, float times, float ahead, float give)
            {
                this.bias = bias; this.gain = gain; this.lift = lift;
                this.sway = sway; this.times = times; this.ahead = ahead; this.give = give;
            }

            public float Sway(float phase) => sway * Mathf.Cos(2 * Mathf.PI * times * (phase - ahead));

            /// <summary>
            /// Times and ahead switch at the halfway point instead of blending, since a fractional
            /// count of sways per stride would not fit the stride.
            /// </summary>
            public static Style Lerp(Style a, Style b, float t) => new Style(
                Mathf.Lerp(a.bias, b.bias, t), Mathf.Lerp(a.gain, b.gain, t), Mathf.Lerp(a.lift, b.lift, t),
                Mathf.Lerp(a.sway, b.sway, t), t < 0.5f ? a.times : b.times, t < 0.5f ? a.ahead : b.ahead,
                Mathf.Lerp(a.give, b.give, t));
        }

        static readonly Style Stand = new Style(-1, 0.3f, 0, 0, 1, 0, 0);

        /// <summary>
        /// It starts at 1 so Pose gives finite values before the first Step.
        /// </summary>
        float _scale = 1;
        Idle _idle;
        float _idleAt, _idleFor, _idleSide, _idleSize;
        float _iTrunk, _iRoll, _iShift, _iLook, _iNod, _iPat, _iDown, _iBack;

        enum Idle { None, Look, Pat, Stretch, Settle, Lean, Reins }

        // When the next idle gesture may start.
        float _nextIdle = 3;

        void Idling(float going, float dt)
        {
            if (_idle != Idle.None && _time - _idleAt >= _idleFor) _idle = Idle.None;
            // No gesture starts while graze is 0.3 or more, or before the previous gap has run
            // out.
            if (_idle == Idle.None && _time >= _nextIdle && graze < 0.3f)
                Begin(going > 0.3f);

            float t = _time - _idleAt;
            // The weight fades in over 0.35 s and out over the last 0.4 s.
            float w = _idle == Idle.None ? 0
                    : HorseGait.Smooth(Mathf.Clamp01(t / 0.35f))
                    * HorseGait.Smooth(Mathf.Clamp01((_idleFor - t) / 0.4f));
            // Only looking around and settling carry on while moving; the rest fade out.
            if (_idle != Idle.Look && _idle != Idle.Settle) w *= 1 - going;

            // All idle outputs are cleared every frame, so an ended gesture leaves nothing behind.
            _iTrunk = _iRoll = _iShift = _iLook = _iNod = _iPat = _iDown = _iBack = 0;
            switch (_idle)
            {
                case Idle.Look:
                    _iLook = _idleSide * _idleSize * w;
                    _iNod = 4 * w;
                    break;
                case Idle.Pat:
                    _iPat = w;
                    _iTrunk = 5 * w;
                    _iNod = 8 * w;
                    break;
                case Idle.Stretch:
                    _iTrunk = -7 * w; _iNod = -6 * w;
                    _iRoll = 3 * Mathf.Sin(t * 4) * w;
                    break;
                case Idle.Settle:
                    _iRoll = _idleSide * 4 * w;           // weight onto one side
                    // A half sine over the gesture's length, zero at both ends, so it is not
                    // weighted by w.
                    _iShift = _idleSide * 0.7f * Mathf.Sin(t / _idleFor * Mathf.PI);
                    _iNod = 3 * w;
                    break;
                case Idle.Lean:
                    _iTrunk = 10 * w; _iDown = 2 * w; _iNod = -4 * w;
                    break;
                case Idle.Reins:
                    _iBack = 2.5f * w; _iTrunk = -3 * w;                 // giving it more rein
                    break;
            }
        }

        void Begin(bool moving)
        {
            float r = UnityEngine.Random.value;
            if (moving) _idle = r < 0.7f ? Idle.Look : Idle.Settle;
            else _idle = r < 0.3f ? Idle.Look : r < 0.5f ? Idle.Pat : r < 0.62f ? Idle.Stretch
                       : r < 0.77f ? Idle.Settle : r < 0.87f ? Idle.Lean : Idle.Reins;
            _idleAt = _time;
            _idleSide = UnityEngine.Random.value < 0.5f ? -1 : 1;
            _idleSize = UnityEngine.Random.Range(45f, 110f);
            _idleFor = _idle switch
            {
                Idle.Look => UnityEngine.Random.Range(1.2f, 2.6f),
                Idle.Pat => 1.8f,
                Idle.Stretch => 2.2f,
                Idle.Settle => 0.9f,
                Idle.Lean => UnityEngine.Random.Range(2.5f, 4.5f),
                _ => 1f
            };
            // The gap counts from the end of this gesture: 4 to 10 s while moving, 2.5 to 7 s
            // standing.
            _nextIdle = _time + _idleFor + (moving ? UnityEngine.Random.Range(4, 10f) : UnityEngine.Random.Range(2.5f, 7f));
        }

        /// <summary>
        /// The mouth pull is scaled by 0.45 and capped at 0.08, so gaps beyond about 0.18 all pull
        /// the same.
        /// </summary>
        Vector3 Hand(HorsePose pose, Vector3 held, float side, Vector3 mouth)
            => HorseModel.Spine(pose, held + new Vector3(0, 0, side * 0.055f))
             + Vector3.ClampMagnitude(mouth * 0.45f, 0.08f) + Vector3.up * (give * 0.5f);

        // The direction facing the other way.
        public static int Opposite(int dir)
        {
            switch (dir)
            {
                case Up: return Down;
                case Down: return Up;
                case Left: return Right;
                // Any value that is not Up, Down or Left yields Left.
                default: return Left;
            }
        }

        // Which quarter a heading in degrees falls in. Once in a quarter, it is held there until the
        // heading is past the border by the margin.
        public static int Facing(float degrees, int was, float margin = 8)
        {
            float a = Mathf.DeltaAngle(0, degrees);
            int faced = Mathf.Abs(a) <= Border ? Right : Mathf.Abs(a) >= 180 - Border ? Left
                      : a > 0 ? Up : Down;
            // A negative was means no quarter yet, so the raw quarter is taken.
            if (faced == was || was < 0) return faced;

            // With the default margin of 8, a Right heading stays Right until |a| passes 76.2.
            bool holds = was == Right ? Mathf.Abs(a) <= Border + margin
                       : was == Left ? Mathf.Abs(a) >= 180 - Border - margin
                       : was == Up ? a >= Border - margin && a <= 180 - Border + margin
                       : a <= -Border + margin && a >= -180 + Border - margin;
            return holds ? was : faced;
        }
    }
}
