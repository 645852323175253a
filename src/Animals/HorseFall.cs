/*
 * Simulates a horse being knocked down, lying on the ground and getting back onto its feet, as a
 * set of damped angles: body roll, pitch and drop, three head channels, a back arch, and four
 * joint angles, a splay and a weight for each leg. Start seeds the fall and picks the flank, and
 * Rise sends a lying horse into the getting-up phases. Step cuts each frame into fixed substeps,
 * and each substep runs Go: the lying phases (Aim, then Topple or Held) or the rising phases
 * (Rising), then Head, Limbs and, while rising, Feet. Every phase change goes through Next, which
 * restarts the phase clock and draws that phase's random length. Travel builds up in _moved until
 * Step hands it out, and Publish copies the joints into legs after Start and after every Step.
 */
using System;
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// Knocks a horse down, holds it on the ground and brings it back up onto its feet.
    /// Only the in-plane angles of the body are moved here, together with the head and
    /// the leg joints.
    /// </summary>
    public sealed partial class HorseFall
    {
        /// <summary>
        /// Start replaces this generator with one built from its seed, so a given seed gives the
        /// same sequence of draws.
        /// </summary>
        System.Random _random = new System.Random(1);

        /// <summary>
        /// Substep length in seconds. Step uses at most MostTicks substeps and stretches each to at
        /// most 1.5 Tick, so one Step advances the motion by at most 6 × 1.5 / 120 = 0.075 s,
        /// however large dt is.
        /// </summary>
        const float Tick = 1f / 120f;
        const int MostTicks = 6;
        /// <summary>
        /// Downward acceleration applied to _lower in Topple, in drop units per second squared.
        /// </summary>
        const float Gravity = 6.5f;
        /// <summary>
        /// Roll, in radians, at which the body lies flat on its side. Held damps _fall toward _side
        /// × Flat, and in Topple a roll beyond it meets a stiff spring pushing back.
        /// </summary>
        const float Flat = 1.5079645f;
        /// <summary>
        /// Lift held under the body while it is not yet far over, scaled by 1 − 2|sin fall| and so
        /// gone once |sin fall| reaches 0.5. The same value is the default splay damping time and a
        /// start offset in Shake.
        /// </summary>
        const float Prop = 0.06f;
        /// <summary>
        /// Sideways travel per radian of roll (with a 0.7 factor while landed in Topple) and the
        /// forward carry added in Sitting.
        /// </summary>
        const float FrontAhead = 0.22f;
        /// <summary>
        /// Besides the forward carry in Heave, this value is also the brace time of a live fall,
        /// the pace stretch per unit of weakness, a clamp bound in Start and a damping time for the
        /// bend.
        /// </summary>
        const float HindAhead = 0.25f;
        /// <summary>
        /// Forward distance beyond the foreleg rest point that the upper foreleg reaches for in
        /// ForeOut. The lower foreleg stops ForeStagger short of it.
        /// </summary>
        const float ForeReach = 0.46f;
        const float ForeStagger = 0.1f;
        const float HindUnder = -0.05f;
        const float HipSitting = 0.33f;
        const float Sternal = 0.22f;
        /// <summary>
        /// Elbow height when standing. While rising, _lower is written as ElbowUp minus the elbow
        /// height, so an elbow at ElbowUp gives a drop of 0.
        /// </summary>
        const float ElbowUp = 0.58f;
        /// <summary>
        /// Hip height that the heave curves lead to at their value of 1.
        /// </summary>
        const float HipUp = 0.78f;
        const float ForeLong = 0.58f;

        /// <summary>
        /// Ear setting written by each phase: 0.05 lying still, swinging in Stunned, and about 0.5
        /// to 0.65 while rising.
        /// </summary>
        public float ears = 0.4f;

        readonly HorseLook _look;
        readonly HorseShape _trunk;

        /// <summary>
        /// None means standing and not simulated. The declared order of Phase matters, because
        /// phase &gt;= Phase.HeadUp is used to tell the rising phases from the lying ones.
        /// </summary>
        public Phase phase { get; private set; }
        public bool Down => phase != Phase.None;
        /// <summary>
        /// Once dead, a restart during the fall keeps it dead. Only Rise clears the flag.
        /// </summary>
        public bool Dead { get; private set; }
        /// <summary>Told the moment one gasp begins.</summary>
        public event System.Action Gasped;
        /// <summary>Which flank it is falling onto.</summary>
        public float Side => _side;
        /// <summary>Last pose per leg.</summary>
        public readonly HorseLegs.LegPose[] legs = new HorseLegs.LegPose[4];
        /// <summary>Set inside <see cref="Step"/> when anything moved during the step.</summary>
        public bool Moving { get; private set; }

        /// <summary>
        /// Phase clock in seconds. Next resets it to 0, and _goAt and the key curves are measured
        /// on it.
        /// </summary>
        float _t;
        /// <summary>
        /// Duration of the current phase as drawn by Next. Some phases add a rest pause to it.
        /// </summary>
        float _length;
        /// <summary>
        /// Flank sign, +1 or −1. It sets the sign of the target roll and, through Upper and Lower,
        /// which leg of each pair lies on top.
        /// </summary>
        float _side = 1f;
        /// <summary>
        /// Seconds of continuous settling in Topple. Any larger motion resets it to zero.
        /// </summary>
        float _calm;

        // Chain rotations: angular position and velocity.
        float _fall, _fallV, _sit, _sitV;
        /// <summary>
        /// Drop of the body. Topple adds gravity to it and stops it at the floor height from
        /// Resting, so a larger value is a lower body.
        /// </summary>
        float _lower, _lowerV;
        /// <summary>
        /// Forward speed carried into the fall. It decays toward zero and is added to _moved.x
        /// while toppling.
        /// </summary>
        float _ahead;

        /// <summary>
        /// Head channels, each with its velocity. Head drives them toward the goals set by Look and
        /// keeps them within −1..1 (nod up to 2 while loose).
        /// </summary>
        float _neck, _neckV, _turn, _turnV, _nod, _nodV;
        float _bend, _bendV;
        /// <summary>
        /// Breath amount 0..1, set by Breathing or directly by the lying phases.
        /// </summary>
        float _breathe;

        /// <summary>
        /// Back arch, its velocity and its goal. Head forces the goal back to 0 whenever _loose is
        /// not set.
        /// </summary>
        float _arch, _archV, _archGoal;
        /// <summary>
        /// Elbow and hip heights used while rising. _lower follows from the elbow, and _sit from
        /// both through Tilted.
        /// </summary>
        float _elbow, _elbowV, _hip, _hipV;

        /// <summary>
        /// Joint angles in degrees, at index leg × 4 + joint: joint 0 swing, 1 mid, 2 hock, 3
        /// fetlock, as Publish maps them. Legs 0 and 1 are forelegs and 2 and 3 hind legs, and an
        /// even index takes the negative lateral offset.
        /// </summary>
        readonly float[] _q = new float[4 * 4];
        readonly float[] _qv = new float[4 * 4];
        readonly float[] _qGoal = new float[4 * 4];
        /// <summary>
        /// Sideways splay of each foot, damped toward _splayGoal in Limbs unless Feet sets it.
        /// </summary>
        readonly float[] _splay = new float[4];
        readonly float[] _splayV = new float[4];
        readonly float[] _splayGoal = new float[4];
        /// <summary>
        /// Per-leg weight, damped toward the goal set by Hold and clamped to 0..1 when published.
        /// </summary>
        readonly float[] _weight = new float[4];
        readonly float[] _weightV = new float[4];
        readonly float[] _weightGoal = new float[4];

        /// <summary>
        /// Held legs are driven by the joint springs in Limbs. Going legs follow a scripted step in
        /// Feet from _goAt for _goFor seconds. Planted legs are re-solved by Feet every substep to
        /// stay on their spot.
        /// </summary>
        enum Footing { Held, Going, Planted }
        readonly Footing[] _footing = new Footing[4];
        /// <summary>
        /// Ground target per foot: x in the same forward frame as _forward, y lateral.
        /// </summary>
        readonly Vector2[] _spot = new Vector2[4];
        readonly Vector2[] _start = new Vector2[4];
        /// <summary>
        /// Used only as a flag: Send sets it to NaN, and Feet sets it to 0 on the step's first
        /// frame.
        /// </summary>
        readonly float[] _startY = new float[4];
        readonly float[] _goAt = new float[4];
        readonly float[] _goFor = new float[4];
        /// <summary>
        /// Joint angles at the start of a step, and the aim the step moves toward, solved again
        /// every substep.
        /// </summary>
        readonly float[] _startQ = new float[4 * 4];
        readonly float[] _aimQ = new float[4 * 4];
        readonly float[] _startSplay = new float[4];
        /// <summary>
        /// True when Send got NaN as the target, meaning the foot is planted wherever its sole is
        /// when the step begins.
        /// </summary>
        readonly bool[] _here = new bool[4];
        /// <summary>
        /// Multiplies most rising phase lengths; Begin draws it.
        /// </summary>
        float _pace = 1f;

        /// <summary>
        /// Travel since the last Step: x forward, y sideways. Step hands it out and clears it.
        /// </summary>
        Vector2 _moved;
        float _gone;
        float _glance, _glanceAt;
        /// <summary>
        /// _splayTime is the damping time for the splay, and Next resets it. _thumped stops a
        /// second thump when the roll passes Flat.
        /// </summary>
        float _splayTime = Prop, _thumped;
        /// <summary>
        /// _landed marks the first ground contact of a fall. _loose is cleared at each substep and
        /// set again by Rising, and it softens the head and the limbs.
        /// </summary>
        bool _landed, _loose;
        /// <summary>
        /// Forward travel of the body while rising, with the start and end points used by Sitting
        /// and Heave.
        /// </summary>
        float _forward, _forwardFrom, _forwardTo;
        float _elbowFrom, _hipFrom;
        /// <summary>
        /// _elbowAim is the elbow height that Sitting pushes toward. _rest is the pause at the
        /// start of HeadUp or Heave.
        /// </summary>
        float _elbowAim, _rest;
        /// <summary>
        /// Weakness 0..1. It lengthens the phases, raises the chance of failing, and blends the
        /// heave curves toward their weak form.
        /// </summary>
        float _weak;
        /// <summary>
        /// _caught is set once the lower foreleg has been sent forward during a heave, and _failing
        /// means the current attempt will fail. _retry marks a HeadUp after a failed roll, and
        /// _again a repeated heave.
        /// </summary>
        bool _caught, _failing, _retry, _again;
        /// <summary>
        /// Roll and pitch at the start of a phase, so key curves can blend away from them.
        /// </summary>
        float _fallFrom, _sitFrom;

        /// <summary>
        /// Heave key times and curves, blended anew in Next for each attempt from the sound and
        /// weak tables.
        /// </summary>
        readonly float[] _heaveAt = new float[8], _heaveHip = new float[8], _heaveAhead = new float[8], _heaveElbow = new float[8];
        /// <summary>
        /// Paddle frequency and the start and duration of the current paddling burst.
        /// </summary>
        float _paddleRate, _burstAt, _burstFor;
        /// <summary>
        /// True while a gasp is under way, so Gasped is raised once per gasp.
        /// </summary>
        bool _gasping;
        /// <summary>
        /// Time of the next give and the time the current one ends while a weak horse is sitting
        /// up.
        /// </summary>
        float _giveAt, _giveEnd;
        /// <summary>
        /// Running breath phase for Breathing, and the spring-driven forward carry with its
        /// velocity.
        /// </summary>
        float _breathPhase, _carry, _carryV;
        /// <summary>
        /// Muscle tone 0..1, which scales the drive in Head and Limbs, and the head goals that Look
        /// sets.
        /// </summary>
        float _tone, _neckGoal, _turnGoal, _nodGoal;

        /// <summary>
        /// _trunk is built once from the look and reused by Resting and Seated to find the body's
        /// lowest point.
        /// </summary>
        public HorseFall(HorseLook look)
        {
            _look = look;
            _trunk = HorseModel.Build(look, default);
        }

        /// <summary>
        /// <paramref name="ahead"/> is the forward speed it carries into the fall.
        /// </summary>
        public void Start(HorsePose from, Vector2 struck, float strength, bool dead, float ahead, int seed)
        {
            // Clears the gasp flag so that a restart during the Still phase raises Gasped again
            // for the next gasp.
            _gasping = false;
            _random = new System.Random(seed);
            // A call while already down keeps the current angles and only adds to the velocities.
            bool mid = phase != Phase.None;
            Dead = dead || (mid && Dead);
            if (!mid)
            {
                // For a fresh fall, roll and pitch are taken from the standing pose at 24 and 10
                // degrees per unit.
                _fall = from.roll * 24f * Mathf.Deg2Rad;
                _sit = from.pitch * 10f * Mathf.Deg2Rad;
                _lower = 0f; _lowerV = 0f;
                _neck = from.neck; _turn = from.turn; _nod = from.nod;
                _bend = from.bend; _breathe = from.breathe;
                _neckV = _turnV = _nodV = _bendV = 0f;
                _arch = _archV = _archGoal = 0f;
                // A fresh fall also zeroes every joint, splay and weight, along with their
                // velocities.
                for (int i = 0; i < 16; i++) { _q[i] = 0f; _qv[i] = 0f; }
                for (int i = 0; i < 4; i++) { _splay[i] = _splayV[i] = 0f; _weight[i] = _weightV[i] = 0f; }
            }
            // Probability of falling onto the +1 flank: 0.5, minus 0.35 × strength × sign of
            // struck.y, plus twice the current roll clamped to −0.25..0.25. For example, strength
            // 1, struck.y > 0 and no roll give 0.15.
            float weakSide = 0.5f + (struck.sqrMagnitude > 1e-6f
                ? -Mathf.Sign(struck.y) * 0.35f * Mathf.Clamp01(strength) : 0f) + Mathf.Clamp(_fall * 2f, -0.25f, HindAhead);
            // When the horse is already down and rolled past 0.15 rad, it keeps the flank it is
            // rolling toward, with no draw.
            _side = mid && Mathf.Abs(_fall) > 0.15f ? Mathf.Sign(_fall)
                : Random01() < weakSide ? 1f : -1f;
            // A dead horse gets 0.6. Otherwise the value is 0.1 + 0.5 × strength × a draw; for
            // example, strength 1 and a draw of 0.8 give 0.5.
            _weak = Dead ? 0.6f : Mathf.Clamp01(ForeStagger + 0.5f * Mathf.Clamp01(strength) * Random01());
            // Roll speed of 0.3 to 0.9 rad/s toward the flank, growing with strength. The pitch
            // speed is pushed back by the forward speed, and more so when dead.
            _fallV += _side * (0.3f + 0.6f * Mathf.Clamp01(strength));
            _sitV += -0.5f * ahead - (Dead ? 2.2f : 1.2f);
            _ahead = ahead;
            // Height at which Topple holds the body at first. It is 0 for a fresh fall and the
            // current drop when restarted while down.
            _heldFrom = mid ? _lower : 0f;
            _landed = false; _thumped = 0f; _gone = 0f;
            Begin();
            // A restart while lying well over (|roll| > 1 rad) and not in Falling goes straight
            // back to Stiff or Stunned instead of falling again.
            if (mid && Mathf.Abs(_fall) > 1f && phase != Phase.Falling)
                Next(Dead ? Phase.Stiff : Phase.Stunned);
            else
                Next(Phase.Falling);
            // Publishes at once, so legs matches the new state before the next Step.
            Publish();
        }

        /// <summary>
        /// Resets the rising state. Pace is drawn in 0.88..1.12, and the chance of a failed attempt
        /// is weak × 0.4.
        /// </summary>
        void Begin()
        {
            _forward = _forwardTo = 0f;
            _pace = 0.88f + Random01() * 0.24f;
            // A weak horse takes longer over every stage.
            _pace *= 1f + HindAhead * _weak;
            _retry = _again = false;
            _failing = Random01() < _weak * 0.4f;
            // All feet go back to the joint springs in Limbs.
            for (int i = 0; i < 4; i++) _footing[i] = Footing.Held;
        }

        /// <summary>
        /// Up, if it is down and not already getting up. The feet are released.
        /// </summary>
        public void Rise()
        {
            // Ignored when standing or when already in a getting-up phase.
            if (phase == Phase.None || phase >= Phase.HeadUp) return;
            // Clears the dead flag, and Begin draws a new pace and chance of failing.
            Dead = false;
            Begin();
            Next(Phase.HeadUp);
        }

        public void Step(float dt, HorseGait gait, out Vector2 moved)
        {
            // Reports no travel when standing or when dt is not positive.
            moved = default;
            if (phase == Phase.None || dt <= 0f) return;
            // Substeps, so the motion is the same
            // wherever the frame rate put them.
            int count = Mathf.Clamp(Mathf.CeilToInt(dt / Tick - 0.01f), 1, MostTicks);
            float h = Mathf.Min(dt / count, Tick * 1.5f);
            Moving = false;
            // The loop ends early once a phase returns to standing, since Stood sets None.
            for (int i = 0; i < count && phase != Phase.None; i++) Go(h, gait);
            moved = _moved;
            _moved = Vector2.zero;
            // Feet held in the gait's frame are shifted back by the travel just reported.
            if (moved != Vector2.zero)
                for (int i = 0; i < 4; i++) gait.feet[i].at -= moved;
            Publish();
        }

        /// <summary>Writes the current body, head and breath into the pose.</summary>
        public HorsePose On(HorsePose pose)
        {
            // Roll is normalised so that ±1 is a quarter turn, and pitch so that 1 is 40 degrees.
            // Resting and Seated build poses with the same scales.
            pose.fall = _fall / (MathF.PI / 2f);
            pose.sit = _sit / (40f * Mathf.Deg2Rad);
            pose.lower = _lower;
            pose.neck = _neck; pose.turn = _turn; pose.nod = _nod;
            pose.bend = _bend; pose.breathe = _breathe;
            // Roll and pitch are zeroed because fall and sit carry the tilt.
            pose.pitch = pose.roll = 0f;
            pose.arch = _arch;
            return pose;
        }

        void Next(Phase now)
        {
            // The clock restarts, so pending leg moves are shifted with it.
            for (int i = 0; i < 4; i++)
                if (_footing[i] == Footing.Going) _goAt[i] -= _t;
            // The settle timer, the glance time and the splay damping time also start over with
            // each phase.
            phase = now; _t = 0f; _calm = 0f;
            _glanceAt = 0.3f; _splayTime = Prop;
            switch (now)
            {
                case Phase.Stiff:
                    _length = 0.9f + Random01() * 0.6f;
                    break;
                case Phase.Paddling:
                    _length = 3f + Random01() * 2f;
                    // Each burst lasts 0.8 to 1.5 s, and the first one starts at once.
                    _paddleRate = 7.539823f * (0.8f + Random01() * 0.4f);
                    _burstAt = 0f; _burstFor = 0.8f + Random01() * 0.7f;
                    break;
                case Phase.Still:
                    // Two or three gasps, the first 0.4 to 1.0 s after going still.
                    _gasps = 2 + (Random01() < 0.5f ? 1 : 0);
                    _gaspAt = 0.4f + Random01() * 0.6f;
                    break;
                case Phase.Stunned:
                    _length = 1f + Random01() * 2f;
                    break;
                case Phase.HeadUp:
                    // A retry waits a little before the head comes up again.
                    _rest = _retry ? 0.4f + Random01() * 0.5f : 0f;
                    // For example, weakness 0.5, pace 1 and no retry give 0.45 s; a retry adds 0.4
                    // to 0.9 s of rest first.
                    _length = (0.35f + 0.2f * _weak) * _pace + _rest;
                    break;
                case Phase.Rolling:
                    _length = 0.75f * _pace;
                    // Rolling blends from these toward the chest-down roll with key curves.
                    _fallFrom = _fall; _sitFrom = _sit;
                    break;
                case Phase.Chest:
                    // A weak one rests on its chest for longer.
                    _length = (0.05f + HindAhead * Random01() + 1.6f * _weak) * _pace;
                    break;
                case Phase.ForeOut:
                    _length = 0.5f * _pace;
                    // The elbow and hip heights are taken from the current drop and pitch, so the
                    // switch to height-driven body placement does not jump.
                    _fallFrom = _fall; _elbowFrom = ElbowUp - _lower; _hipFrom = _elbowFrom + Hipped(_sit);
                    _elbow = _elbowFrom; _hip = _hipFrom; _carry = _forward;
                    _elbowV = _hipV = _carryV = 0f;
                    // Rest position of the forelegs at the current forward travel. The upper
                    // foreleg reaches ForeReach beyond it during the first 30% of the phase.
                    float stood = HorseLegs.RestX(true) - 0.037f + _forward;
                    Send(Upper(0), 0f, 0.3f * _length, stood + ForeReach);
                    // The lower foreleg starts at 25% of the phase and lands ForeStagger short of
                    // the upper one.
                    Send(Lower(0), HindAhead * _length, 0.35f * _length, stood + ForeReach - ForeStagger);
                    break;
                case Phase.Sitting:
                {
                    // A horse with weakness under 0.3 takes 0.32 × pace. Otherwise, for example,
                    // weakness 0.6, a draw of 0.5 and pace 1 give 0.6 + 0.3 × 1.5 × 1.5 = 1.275 s.
                    _length = (_weak < 0.3f ? 0.32f * _pace : 0.6f * _pace + (_weak - 0.3f) * (1f + Random01()) * 1.5f);
                    _forwardFrom = _forward;
                    _elbowFrom = ElbowUp - _lower; _hipFrom = _elbowFrom + Hipped(_sit);
                    _fallFrom = _fall;
                    // Elbow height the planted forelegs still allow once the body has moved
                    // FrontAhead forward, less 0.01.
                    _elbowAim = Reachable(_forwardFrom + FrontAhead) - 0.01f;
                    // The first give comes 0.6 to 1.2 s after pushing up. _giveEnd below zero
                    // means no give is under way.
                    _giveAt = 0.6f + Random01() * 0.6f; _giveEnd = -1f;
                    float underChest = _forwardFrom + FrontAhead + HindUnder;
                    // The hind legs are tucked under the chest, the upper one first and the lower
                    // one 0.12 × pace later and 0.08 further back.
                    Send(Upper(2), 0.15f * _pace, 0.2f * _pace, underChest);
                    Send(Lower(2), 0.27f * _pace, 0.2f * _pace, underChest - 0.08f);
                    break;
                }
                case Phase.Heave:
                {
                    // A repeated attempt rests first and keeps the target it had.
                    if (!_again) { _forwardTo = _forwardFrom + FrontAhead + HindAhead; _rest = 0f; }
                    else _rest = 0.5f + Random01() + _weak * 0.5f;
                    _forwardFrom = _forward;
                    // The starting elbow is kept at least at _elbowAim, so a heave never starts
                    // lower than Sitting aimed.
                    _elbowFrom = 0.58f - _lower; _hipFrom = _elbowFrom + Hipped(_sit);
                    _elbowFrom = Mathf.Max(_elbowFrom, _elbowAim);
                    _fallFrom = _fall;
                    _caught = false;
                    // The curves blend towards the weak ones as it tires.
                    float together = Mathf.Clamp01(_weak / 0.6f);
                    for (int i = 0; i < 8; i++)
                    {
                        _heaveAt[i] = Mathf.Lerp(HeaveAtSound[i], HeaveAtWeak[i], together);
                        _heaveHip[i] = Mathf.Lerp(HeaveHipSound[i], HeaveHipWeak[i], together);
                        _heaveAhead[i] = Mathf.Lerp(HeaveAheadSound[i], HeaveAheadWeak[i], together);
                        _heaveElbow[i] = Mathf.Lerp(HeaveElbowSound[i], HeaveElbowWeak[i], together);
                    }
                    // For example, weakness 0.3 and pace 1 give 0.93 s, plus any rest before a
                    // repeat.
                    _length = (0.75f + 0.6f * _weak) * _pace + _rest;
                    break;
                }
                case Phase.Steady:
                    // 0.8 s for a sound horse, up to 1.6 s at weakness 1.
                    _length = 0.8f + 0.8f * _weak;
                    break;
                case Phase.Shake:
                    _length = 1.1f;
                    break;
            }
        }

        float _gaspAt;
        int _gasps;

        /// <summary>
        /// Draws from the seeded generator, in 0..1.
        /// </summary>
        float Random01() { return (float)_random.NextDouble(); }

        /// <summary>
        /// Advances one substep. Body placement comes first, so Head and Limbs see the new roll.
        /// Feet runs last and overrides the legs it places.
        /// </summary>
        void Go(float h, HorseGait gait)
        {
            _t += h;
            // Cleared here and set again by Rising, so only the rising phases are loose.
            _loose = false;
            if (phase >= Phase.HeadUp) Rising(h, gait);
            else
            {
                Aim(h, gait);
                if (phase == Phase.Falling)
                {
                    Topple(h);
                }
                else
                {
                    Held(h);
                }
            }
            Head(h);
            Limbs(h);
            if (phase >= Phase.HeadUp) Feet();
        }

        /// <summary>
        /// Sets tone, head goals, joint goals and weight goals for the lying phases, and moves on
        /// when a phase's time is up.
        /// </summary>
        void Aim(float h, HorseGait gait)
        {
            switch (phase)
            {
                case Phase.Falling:
                {
                    // Bracing lasts 0.12 s when dead and 0.25 s otherwise. A dead horse is rigid
                    // while bracing and nearly limp after.
                    bool brace = _t < (Dead ? 0.12f : HindAhead);
                    _tone = Dead ? (brace ? 1f : 0.08f) : 0.4f;
                    Look(-0.4f, 0f, 0f);
                    if (brace)
                    {
                        Bends(30f, 110f, 0f, 40f, 40f, 80f, 80f, 30f);
                        float handDown = Dead ? 0.08f : 0.12f;
                        for (int i = 0; i < 4; i++)
                        {
                            // Here far means the upper leg of its pair.
                            bool far = i == Upper(i < 2 ? 0 : 2);
                            float down = (i < 2 ? 0f : handDown) + (far ? 0.03f : 0f);
                            // Each leg's goal stays at zero until its own delay: forelegs at once,
                            // hind legs after 0.12 s (0.08 s dead), and the upper leg of each pair
                            // 0.03 s later still.
                            if (_t < down) for (int j = 0; j < 4; j++) _qGoal[i * 4 + j] = 0f;
                        }
                    }
                    else
                    {
                        Slack();
                    }
                    Across();
                    Hold(1f);
                    ears = Dead ? ForeStagger : HindAhead;
                    break;
                }
                case Phase.Stiff:
                {
                    _tone = 1f;
                    float open = Mathf.SmoothStep(0f, 1f, _t / 0.3f);
                    Look(0.8f * open, 0f, open);
                    Bends(20f, 0f, 0f, 0f, 45f, 70f, 70f, 40f);
                    // Tremor of ±2 degrees on every joint goal, at a different phase per joint.
                    for (int i = 0; i < 16; i++) _qGoal[i] += 2f * Mathf.Sin(_t * 50f + i * 1.7f);
                    Across();
                    Hold(1f);
                    if (_t > _length) Next(Phase.Paddling);
                    break;
                }
                case Phase.Paddling:
                {
                    _tone = 0.5f;
                    Look(0.4f, 0f, 0.3f);
                    // When a burst ends, the next starts 0.3 to 1.0 s later and lasts 0.8 to 1.5
                    // s.
                    if (_t > _burstAt + _burstFor)
                    {
                        _burstAt = _t + 0.3f + Random01() * 0.7f;
                        _burstFor = 0.8f + Random01() * 0.7f;
                    }
                    float burst = _t >= _burstAt && _t <= _burstAt + _burstFor
                        ? Mathf.Sin(MathF.PI * (_t - _burstAt) / _burstFor) : 0f;
                    // The effort also fades with time: at t = 2.5 s a burst peaks at about 0.37 of
                    // its strength.
                    float spend = Mathf.Exp(-_t / 2.5f) * burst;
                    float p = _paddleRate * _t;
                    // Forelegs and hind legs paddle half a cycle apart.
                    Bends(15f + 35f * Mathf.Sin(p) * spend, 30f + 30f * Mathf.Sin(p + 1f) * spend,
                        0f,
                        20f, 10f + 30f * Mathf.Sin(p + MathF.PI) * spend, 30f + 25f * Mathf.Sin(p + MathF.PI + 1f) * spend, 30f + 25f * Mathf.Sin(p + MathF.PI + 1f) * spend, 20f);
                    Across();
                    Hold(1f);
                    if (_t > _length) Next(Phase.Still);
                    break;
                }
                case Phase.Still:
                    _tone = 0.08f;
                    Look(0f, 0f, 0f);
                    Slack();
                    Across();
                    Hold(1f);
                    ears = 0.05f;
                    _breathe = 0f;
                    // Each gasp is a half-sine breath of 0.8 s. Gasped is raised once when it
                    // starts, and the next gasp follows 1.5 to 2.5 s later. Still has no timed
                    // exit and ends only through Rise or a new Start.
                    if (_gasps > 0 && _t >= _gaspAt)
                    {
                        float g = (_t - _gaspAt) / 0.8f;
                        _breathe = Mathf.Sin(MathF.PI * Mathf.Clamp01(g));
                        if (!_gasping)
                        {
                            _gasping = true;
                            Gasped?.Invoke();
                        }
                        if (g >= 1f) { _gasps--; _gasping = false; _gaspAt = _t + 1.5f + Random01(); }
                    }
                    break;
                case Phase.Stunned:
                {
                    _tone = 0.4f;
                    float t = _t / _length;
                    // Midway it turns its face away from the side it lies on.
                    if (t > 0.35f && t < 0.65f) Look(-0.1f, -_side * 0.45f, 0.3f);
                    else Look(0f, 0f, 0f);
                    Slack();
                    // Random twitches at about four per second: a kick of up to ±200 deg/s on the
                    // swing or mid joint of a random leg.
                    if (Random01() < h * 4f)
                    {
                        int leg = (int)(Random01() * 4f) % 4;
                        _qv[leg * 4 + (Random01() < 0.5f ? 0 : 1)] += (Random01() - 0.5f) * 400f;
                    }
                    Across();
                    Hold(1f);
                    ears = 0.3f + 0.2f * Mathf.Sin(_t * 3f);
                    _breathe = 0.5f + 0.5f * Mathf.Sin(_t * MathF.PI * 2f * 0.8f);
                    // A stunned horse starts getting up on its own once the time is up.
                    if (_t > _length)
                    {
                        Begin(); Next(Phase.HeadUp);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Pair 0 is the forelegs and pair 2 the hind legs. On the +1 flank the even leg is on top,
        /// and on the −1 flank the odd one.
        /// </summary>
        int Upper(int pair)
        {
            return _side > 0f ? pair : pair + 1;
        }

        void Look(float neck, float turn, float nod) { _neckGoal = neck; _turnGoal = turn; _nodGoal = nod; }

        /// <summary>
        /// Advances the breath phase at rate cycles per second and maps it to 0..1.
        /// </summary>
        void Breathing(float rate, float h)
        {
            _breathPhase += MathF.PI * 2f * rate * h;
            _breathe = 0.5f + 0.5f * Mathf.Sin(_breathPhase);
        }

        /// <summary>
        /// The first four values go to legs 0 and 1 and the other four to legs 2 and 3. The foreleg
        /// third joint is held at 0 by its limits in Limbs.
        /// </summary>
        void Bends(float arm, float knee, float none, float foreFetlock, float thigh, float stifle, float hock, float hindFetlock)
        {
            for (int i = 0; i < 4; i++)
            {
                bool right = i < 2;
                _qGoal[i * 4 + 0] = right ? arm : thigh;
                _qGoal[i * 4 + 1] = right ? knee : stifle;
                _qGoal[i * 4 + 2] = right ? none : hock;
                _qGoal[i * 4 + 3] = right ? foreFetlock : hindFetlock;
            }
        }

        /// <summary>
        /// Overrides the goals of the upper leg of a pair. It is called after Bends, so only that
        /// leg differs.
        /// </summary>
        void Up(int pair, float a, float b, float c, float d)
        {
            int leg = Upper(pair);
            _qGoal[leg * 4 + 0] = a; _qGoal[leg * 4 + 1] = b; _qGoal[leg * 4 + 2] = c; _qGoal[leg * 4 + 3] = d;
        }

        /// <summary>
        /// Limp pose, with the upper foreleg swung forward to 25 degrees.
        /// </summary>
        void Slack()
        {
            Bends(10f, 20f, 0f, 15f, -10f, 15f, 15f, 15f);
            _qGoal[Upper(0) * 4 + 0] = 25f;
        }

        /// <summary>
        /// Sets the weight goal of all four legs: 1 while down, 0 in Steady and Shake.
        /// </summary>
        void Hold(float weight)
        {
            for (int i = 0; i < 4; i++) _weightGoal[i] = weight;
        }

        /// <summary>
        /// Spreads the feet sideways towards the ground while the body lies on its side.
        /// </summary>
        void Across()
        {
            float fallen = Mathf.Sin(_fall), standing = Mathf.Cos(_fall);
            // Splay fades in as |sin fall| goes from 0.3 to 0.7. Upright the goal is 0, and well
            // over it is fully applied.
            float cling = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, Mathf.Abs(fallen)));
            // The sideways reach that brings a foot to the ground at this roll. Below |sin fall|
            // 0.05 it is set to 0 instead of dividing by nearly zero.
            float drop = Mathf.Abs(fallen) > 0.05f ? (0.72f - _lower + -0.62f * standing) / fallen : 0f;
            for (int i = 0; i < 4; i++)
            {
                bool far = i < 2;
                // Lateral hip offset of the leg, negative for even legs, 0.09 fore and 0.085 hind,
                // scaled by the body width over 1.2.
                float inside = (i % 2 == 0 ? -1f : 1f) * (far ? 0.09f : 0.085f) * HorseModel.Width(_look) / 1.2f;
                // Legs whose offset has the sign of _side stop 0.03 short of the reach, and the
                // others ForeStagger short.
                var reach = inside * _side > 0f ? drop - _side * 0.03f : drop - _side * ForeStagger;
                // Clamped to ±0.3 before the fade, so a large reach near upright cannot throw a
                // foot far out.
                _splayGoal[i] = Mathf.Clamp(reach - inside, -0.3f, 0.3f) * cling;
            }
        }

        /// <summary>Where the body at a given carriage has its lowest point.</summary>
        float Resting(float fall, float sit)
        {
            // Converts radians to pose units as On does. The current arch is included, and the
            // drop is left at 0.
            Carriage c = HorseModel.CarriageOf(new HorsePose { fall = fall / (MathF.PI * 0.5f), sit = sit / (40f * Mathf.Deg2Rad), arch = _arch });
            return HorseModel.Lowest(_trunk, in c);
        }

        float _heldFrom;

        void Topple(float h)
        {
            float brace = Dead ? 0.12f : HindAhead;
            // 1 when the fall begins, falling to 0 at the end of the brace time.
            float start = Mathf.Clamp01(1f - _t / brace);
            // Ground height for the body. A live horse is held up by Prop until it is well over,
            // and a dead one gets no lift.
            float floor = Resting(_fall, _sit) - (Dead ? 0f : Prop * Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(_fall)) * 2f));

            // Velocity first, then position, so the new speed moves the body this substep.
            _lowerV += Gravity * h;
            _lower += _lowerV * h;
            // The seat, then the floor, so on the ground they agree and a catch is a stop
            // and not a bounce between the two.
            float seat = Mathf.Max((1f - start) * floor, Mathf.Min(_heldFrom, floor));
            // Capping the velocity at floor / brace keeps speed from building while the seat holds
            // the body up.
            if (_lower > seat) { _lower = seat; _lowerV = Mathf.Min(_lowerV, floor / brace); }
            bool landed = false;
            // On contact the body stops at the floor and bounces back at 15% of its speed. A thump
            // comes on the first contact and on any later one faster than 0.4.
            if (_lower >= floor)
            {
                float caught = _lowerV;
                _lower = floor;
                landed = true;
                if (caught > 0f)
                {
                    _lowerV = -caught * 0.15f;
                    if (!_landed || caught > 0.4f) Thump(caught);
                    _landed = true;
                }
            }

            // Roll measured toward the chosen flank, positive as it goes over.
            float rolling = _side * _fall;
            // Pull toward the flank, 9 on the ground and 3 in the air, scaled by max(0.25, cos
            // roll). It is zero during the brace, since 1 − start is 0 then.
            float drift = _side * (landed ? 9f : 3f) * Mathf.Max(HindAhead, MathF.Cos(_fall)) * (1f - start);
            drift -= _fallV * (landed ? 2.5f : 0.8f);
            // Past Flat a stiff spring of 320 with extra damping pushes back. Crossing faster than
            // 1 rad/s gives one thump per fall.
            if (rolling > Flat)
            {
                drift -= _side * 320f * (rolling - Flat) + _fallV * 16f;
                if (_thumped < 0.5f && _fallV * _side > 1f) { Thump(Mathf.Abs(_fallV) * HindAhead); _thumped = 1f; }
            }
            _fallV += drift * h;
            float move = _fallV * h;
            _fall += move;
            // Rolling over on the ground carries the body sideways, 0.154 per radian of roll.
            if (landed) _moved.y += FrontAhead * move * 0.7f;

            // Pitch springs back toward zero and is clamped to ±0.4 rad.
            _sitV += (-60f * _sit - 8f * _sitV) * h;
            _sit = Mathf.Clamp(_sit + _sitV * h, -0.4f, 0.4f);
            HorseMotion.Damp(ref _bend, ref _bendV, 0f, 0.3f, h);
            // Forward speed bleeds off at 5 per second on the ground and 1.5 in the air.
            _ahead = Mathf.MoveTowards(_ahead, 0f, (landed ? 5f : 1.5f) * h);
            _moved.x += _ahead * h;

            Moving = true;
            // After 0.8 s, once roll speed, drop speed and forward speed stay small for 0.3 s in a
            // row, the fall ends in Stiff if dead and Stunned otherwise.
            if (_t > 0.8f && Mathf.Abs(_fallV) < 0.08f && Mathf.Abs(_lowerV) < 0.05f && Mathf.Abs(_ahead) < 0.05f)
                _calm += h;
            else _calm = 0f;
            if (_calm > 0.3f) Next(Dead ? Phase.Stiff : Phase.Stunned);
        }

        void Thump(float v)
        {
            // The impulse is clamped to 0..1. Each joint gets a random kick of up to ±170 deg/s at
            // full strength, the head turns toward the flank and the neck drops.
            float s = Mathf.Clamp01(v);
            for (int i = 0; i < 16; i++) _qv[i] += (Random01() * 2f - 1f) * 170f * s;
            _turnV += _side * s * 2f;
            _neckV -= s * 1.5f;
        }

        /// <summary>
        /// Keeps a lying horse flat on its side: roll toward _side × Flat, pitch toward 0, and the
        /// drop toward the resting height with the same lift as in Topple.
        /// </summary>
        void Held(float h)
        {
            float wantRoll = _side * Flat, wantSit = 0f;
            float keep = _fall;
            HorseMotion.Damp(ref _fall, ref _fallV, wantRoll, 0.12f, h);
            HorseMotion.Damp(ref _sit, ref _sitV, wantSit, 0.12f, h);
            HorseMotion.Damp(ref _bend, ref _bendV, 0f, 0.3f, h);
            // Any settling of the roll is booked as sideways travel, as in Topple.
            _moved.y += FrontAhead * (_fall - keep);
            float want = Resting(_fall, _sit) - Prop * Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(_fall)) * 2f);
            HorseMotion.Damp(ref _lower, ref _lowerV, want, 0.05f, h);
            _ahead = 0f;
            // Reports motion only above small speeds, so a settled body leaves Moving to Head and
            // Limbs.
            Moving |= Mathf.Abs(_fallV) > 0.01f || Mathf.Abs(_sitV) > 0.01f || Mathf.Abs(_lowerV) > 0.005f;
        }

        /// <summary>
        /// Getting up: head first, rolling onto the chest, one foreleg out, sitting up,
        /// heaving up onto all four feet, steadying and shaking.
        /// </summary>
        void Rising(float h, HorseGait gait)
        {
            // Every rising substep runs at full tone with loose joints, all weight goals at 1 and
            // no forward speed. Steady and Shake then set the weight goals to 0.
            float across = _side;
            // Bend target for this substep, damped into _bend once the switch is done.
            float walk = 0f;
            _tone = 1f; _loose = true; Moving = true;
            ears = 0.5f; _ahead = 0f; Hold(1f);
            switch (phase)
            {
                case Phase.HeadUp:
                {
                    // t is negative during the rest before a retry, and t01 runs 0..1 over the
                    // part after it.
                    float t = _t - _rest;
                    float t01 = Mathf.Clamp01(t / (_length - _rest));
                    float keep = _fall;
                    if (t < 0f)
                    {
                        // The pause, still the pose it found it in, with only the breath moving.
                        Look(0f, across * 0.3f, 0f);
                        Breathing(1.1f, h);
                        Rests(0f);
                    }
                    else
                    {
                    if (t01 < 0.1f) Look(0f, -across * 0.1f, 0.1f);
                    else if (t01 < 0.7f) Look(-0.2f, -across * 0.55f, 0.4f);
                    else Look(-0.1f, -across * 0.3f, 0.2f);
                    _archGoal = 0.6f;
                    // Legs are gathered one at a time at 0.05, 0.12, 0.15 and 0.21 × pace seconds:
                    // upper foreleg, lower foreleg, lower hind leg, upper hind leg.
                    Gather(Upper(0), t, 0.05f, 40f, 120f, 0f, 40f);
                    Gather(Lower(0), t, 0.12f, 40f, 120f, 0f, 40f);
                    Gather(Lower(2), t, 0.15f, 50f, 85f, 85f, 30f);
                    Gather(Upper(2), t, 0.21f, 50f, 85f, 85f, 30f);
                    Across();
                    // After 60% the roll goal goes ForeStagger past Flat, rocking further over
                    // before the roll up.
                    HorseMotion.Damp(ref _fall, ref _fallV, across * (Flat + (t01 > 0.6f ? ForeStagger : 0f)), ForeStagger, h);
                    HorseMotion.Damp(ref _sit, ref _sitV, 0f, 0.15f, h);
                    _moved.y += FrontAhead * (_fall - keep);
                    Rests(0f);
                    Breathing(0.9f, h);
                    if (_t > _length) Next(Phase.Rolling);
                    }
                    break;
                }
                case Phase.Rolling:
                {
                    float t01 = Mathf.Clamp01(_t / _length);
                    float keep = _fall;
                    // Roll blends from its start toward 0.22 on the flank. Roll overshoots to 1.12
                    // before settling at 1, and RollFails peaks at 0.35 and returns to 0, so a
                    // failed roll falls back to where it began.
                    _fall = Mathf.LerpUnclamped(_fallFrom, across * 0.22f, Keyed(t01, RollAt, _failing ? RollFails : Roll));
                    // The velocity is derived from the change, so the damping in a later phase
                    // starts from the real roll speed.
                    _fallV = (_fall - keep) / h;
                    _moved.y += FrontAhead * (_fall - keep);
                    _sit = Mathf.Lerp(_sitFrom, 4f * Mathf.Deg2Rad, t01);
                    Rests(Prop * Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(_fall)) * 2f));
                    // A retry raises the head 15% further.
                    float head = _retry ? 1.15f : 1f;
                    Look(Keyed(t01, NeckRollAt, NeckRoll) * head, -across * Keyed(t01, NeckRollAt, TurnRoll), Keyed(t01, NeckRollAt, NodRoll));
                    _archGoal = 1f;
                    Bends(45f, 140f, 0f, 40f, 45f, 100f, 100f, 30f);
                    Up(0, 25f, 105f, 0f, 40f);
                    Up(2, 70f, 80f, 80f, 30f);
                    Across();
                    _splayTime = 0.15f;
                    // Late in a successful roll the upper hind foot is drawn in by ForeStagger.
                    if (t01 > 0.75f && !_failing) _splayGoal[Upper(2)] = -across * ForeStagger;
                    walk = -across * 0.35f * t01;
                    Breathing(1f, h);
                    if (_t > _length)
                    {
                        // A failed roll retries from HeadUp, failing again with chance weak × 0.2.
                        // After a good roll, the heave will fail if weakness is above 0.5, or with
                        // chance weak × 0.35 (14% at weakness 0.4).
                        if (_failing) { _failing = Random01() < _weak * 0.2f; _retry = true; Next(Phase.HeadUp); }
                        else { _failing = _weak > 0.5f || Random01() < _weak * 0.35f; Next(Phase.Chest); }
                    }
                    break;
                }
                case Phase.Chest:
                {
                    Breathing(Mathf.Lerp(1.2f, 0.8f, Mathf.Clamp01(_t / 2f)), h);
                    // The back arching and the chest heaving with the breath.
                    float heave = Mathf.Sin(_breathPhase), deep = Mathf.Sin(_breathPhase - 0.6f);
                    float sway = Mathf.Sin(2.1991148f * _t);
                    // Roll and pitch are set straight from a slow sway and the breath. For
                    // example, heave 1 and sway 0 give a roll of 0.24 on the flank and a pitch of
                    // 7.5 degrees.
                    _fall = across * (Sternal + 0.08f * sway + 0.02f * heave);
                    _sit = (4f + 3.5f * heave) * Mathf.Deg2Rad;
                    _archGoal = 1.2f + 0.45f * heave;
                    Rests(Prop * Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(_fall)) * 2f) - 0.025f * heave);
                    Glance();
                    Look(0.05f + 0.13f * deep, _glance, HindAhead * deep);
                    Bends(35f, 155f, 0f, 40f, 50f, 95f, 95f, 30f);
                    Up(0, 30f, 140f, 0f, 35f);
                    Up(2, 60f, 80f, 80f, 30f);
                    Across();
                    _splayGoal[Upper(2)] = -across * ForeStagger;
                    ears = 0.45f + 0.15f * Mathf.Sin(_t * 2.7f);
                    walk = -across * 0.35f;
                    // At 60% of the phase the upper foreleg gets one kick, swing +250 and mid −300
                    // deg/s. The crossing test holds in exactly one substep.
                    if (_t - h < 0.6f * _length && _t >= 0.6f * _length) { _qv[Upper(0) * 4 + 0] += 250f; _qv[Upper(0) * 4 + 1] -= 300f; }
                    if (_t > _length) Next(Phase.ForeOut);
                    break;
                }
                case Phase.ForeOut:
                {
                    // One foreleg out in front, the chest coming up between.
                    float t01 = Mathf.Clamp01(_t / _length);
                    // Roll rises from 0.22 to 0.34 over the first 15%, drops by 0.16 between 25%
                    // and 45%, and from 55% on blends toward 0.05.
                    float walking = 0.22f + 0.12f * Mathf.SmoothStep(0f, 1f, t01 / 0.15f) - 0.16f * Mathf.SmoothStep(0f, 1f, (t01 - HindAhead) / 0.2f);
                    _fall = across * Mathf.Lerp(walking, 0.05f, Mathf.SmoothStep(0f, 1f, (t01 - 0.55f) / 0.45f));
                    // ForeLift dips to −0.35 at 20%, so the elbow first sinks 0.028 before it
                    // rises 0.08.
                    Follow(ref _elbow, ref _elbowV, _elbowFrom + 0.08f * Keyed(t01, ForeOutAt, ForeLift), 2.6f, 0.5f, h);
                    Follow(ref _hip, ref _hipV, _hipFrom, 2.2f, 0.5f, h);
                    float elbow = _elbow;
                    _lower = ElbowUp - elbow;
                    // Pitch follows from the elbow and hip heights, capped by the angle Seated
                    // finds for a lowest point of −0.01.
                    _sit = Mathf.Min(Tilted(elbow, _hip), Seated(-0.01f));
                    _archGoal = Mathf.Lerp(1.2f, 0.7f, t01);
                    float walk01 = Mathf.Sin(Mathf.Clamp01(t01 / 0.3f) * MathF.PI) - Mathf.Sin(Mathf.Clamp01((t01 - HindAhead) / 0.35f) * MathF.PI);
                    Look(NeckFor(Keyed(t01, ForeOutAt, ForeNeck)), -across * 0.12f * walk01, Keyed(t01, ForeOutAt, ForeNod));
                    Bends(35f, 155f, 0f, 40f, 60f, 95f, 95f, 30f);
                    _splayGoal[Upper(2)] = t01 < 0.6f ? -across * ForeStagger : 0f;
                    _splayGoal[Lower(2)] = 0f;
                    Breathing(1f, h);
                    ears = 0.55f;
                    walk = -across * Mathf.Lerp(0.35f, ForeStagger, t01);
                    if (_t > _length) Next(Phase.Sitting);
                    break;
                }
                case Phase.Sitting:
                {
                    // Pushes up into sitting; a weak one then strains there for a while.
                    float ready = 0.6f * _pace;
                    // The push itself takes 0.6 × pace. Any time beyond it in the phase is spent
                    // sitting up.
                    float t01 = Mathf.Clamp01(_t / ready);
                    float ahead = Keyed(t01, PushAt, Push);
                    // The carry target overshoots through PushCarry (1.2 at 70%) and settles at
                    // one FrontAhead forward.
                    Follow(ref _carry, ref _carryV, Mathf.LerpUnclamped(_forwardFrom, _forwardFrom + FrontAhead, Keyed(t01, PushAt, PushCarry)), 2.4f, 0.85f, h);
                    Forward(_carry);
                    bool pushedUp = _t > ready;
                    float breath = pushedUp ? 0.6f * Mathf.Sin(2.6389377f * _t) + 0.4f * Mathf.Sin(4.4610615f * _t + 1.3f) : 0f;
                    // A weak horse gives every 0.6 to 1.2 s once sitting up: for 0.12 s the elbow
                    // target drops by 0.08.
                    if (pushedUp && _weak > 0.3f && _t >= ready + _giveAt)
                    {
                        _giveEnd = _t + 0.12f;
                        _giveAt += 0.6f + Random01() * 0.6f;
                    }
                    float flinches = _t < _giveEnd ? 0.08f : 0f;
                    Follow(ref _elbow, ref _elbowV, Mathf.LerpUnclamped(_elbowFrom, _elbowAim, ahead) - flinches, 2.2f, 0.45f, h);
                    // The elbow may not rise higher than the planted forelegs can reach.
                    float elbow = Mathf.Min(_elbow, Reachable());
                    Follow(ref _hip, ref _hipV, Mathf.LerpUnclamped(_hipFrom, HipSitting, Mathf.Clamp01(ahead)) + 0.035f * breath, 2.2f, 0.45f, h);
                    _fall = Mathf.LerpUnclamped(_fallFrom, across * 0.05f, Mathf.Clamp01(ahead)) + across * 0.07f * breath;
                    _lower = ElbowUp - elbow;
                    _sit = Mathf.Min(Tilted(elbow, _hip), Seated(-0.01f));
                    _archGoal = Mathf.Lerp(0.7f, 1.5f, Mathf.Clamp01(ahead));
                    Breathing(pushedUp ? Mathf.Lerp(1.3f, 0.9f, Mathf.Clamp01((_t - ready) / 2f)) : 1.1f, h);
                    float heave = Mathf.Sin(_breathPhase - 0.6f);
                    Glance();
                    if (pushedUp)
                    {
                        // A weak horse lowers its neck by up to 22 degrees over its first 1.2 s
                        // sitting up, and lifts it back in the last 0.25 s of the phase.
                        float rock = _weak > 0.3f ? Mathf.Clamp01((_t - ready) / 1.2f) * Mathf.Clamp01((_length - _t) / HindAhead) : 0f;
                        Look(NeckFor(62f - 22f * rock + 6f * breath + 5f * heave), _glance, 0.15f + ForeStagger * heave);
                    }
                    else Look(NeckFor(Keyed(t01, SitNeckAt, SitNeck)), _glance * Mathf.Clamp01(ahead), 0.15f);
                    Bends(0f, 0f, 0f, 0f, 70f, 100f, 100f, 30f);
                    _splayGoal[2] = _splayGoal[3] = 0f;
                    ears = 0.6f;
                    walk = -across * 0.15f;
                    if (_t > _length) Next(Phase.Heave);
                    break;
                }
                case Phase.Heave:
                {
                    // The quarters come up first, then the whole body is taken forward.
                    float after = _t - _rest;
                    float t01 = Mathf.Clamp01(after / (_length - _rest));
                    // During the rest before a repeated heave the body stays sat and only breathes
                    // and rocks.
                    if (after < 0f)
                    {
                        // Resting sitting up before another attempt.
                        float pushing = 0.6f * Mathf.Sin(2.6389377f * _t) + 0.4f * Mathf.Sin(4.4610615f * _t + 1.3f);
                        Breathing(Mathf.Lerp(1.3f, 0.9f, Mathf.Clamp01(_t / 2f)), h);
                        float heave = Mathf.Sin(_breathPhase - 0.6f);
                        Follow(ref _hip, ref _hipV, _hipFrom + 0.035f * pushing, 2.2f, 0.45f, h);
                        _sit = Mathf.Min(Tilted(ElbowUp - _lower, _hip), Seated(-0.01f));
                        _fall = _fallFrom + across * 0.07f * pushing;
                        _archGoal = 1.5f;
                        Glance();
                        float rock = Mathf.Clamp01(_t / 1.2f) * Mathf.Clamp01(-after / HindAhead);
                        Look(NeckFor(62f - 22f * rock + 6f * pushing + 5f * heave), _glance, 0.15f + ForeStagger * heave);
                        walk = -across * 0.15f;
                        break;
                    }
                    // A failing heave uses HeaveFails, which lifts the hip to 0.42 and lets it
                    // fall back to the start.
                    float hip = Keyed(t01, _heaveAt, _failing ? HeaveFails : _heaveHip);
                    Follow(ref _hip, ref _hipV, Mathf.LerpUnclamped(_hipFrom, HipUp, hip), 1.9f, 0.4f, h);
                    Follow(ref _carry, ref _carryV, Mathf.LerpUnclamped(_forwardFrom, _forwardTo, Keyed(t01, _heaveAt, _failing ? HeaveFailAhead : _heaveAhead)), 2.4f, 0.85f, h);
                    Forward(_carry);
                    // The elbow gets an extra 0.04 at most while the hip target passes from 0.3 to
                    // 0.9 of the way up.
                    float lift = 0.04f * Mathf.Sin(MathF.PI * Mathf.Clamp01((hip - 0.3f) / 0.6f));
                    Follow(ref _elbow, ref _elbowV, Mathf.LerpUnclamped(_elbowFrom, 0.585f, Keyed(t01, _heaveAt, _heaveElbow)) - lift, 2.8f, 0.5f, h);
                    float elbow = Mathf.Min(_elbow, Reachable());
                    // Roll goes to 0 between 30% and 80% of the heave, with a sideways bump of
                    // 0.08 between 40% and 80%.
                    _fall = Mathf.Lerp(_fallFrom, 0f, Mathf.SmoothStep(0f, 1f, (t01 - 0.3f) / 0.5f)) + across * 0.08f * Mathf.Sin(MathF.PI * Mathf.Clamp01((t01 - 0.4f) / 0.4f));
                    _lower = ElbowUp - elbow;
                    // Weak horses tremble in the hip between 58% and 78% of the heave, scaled up
                    // to full at weakness 0.6.
                    float breath = Mathf.Clamp01(_weak / 0.6f) * Mathf.Sin(MathF.PI * Mathf.Clamp01((t01 - 0.58f) / 0.2f));
                    _sit = Mathf.Min(Tilted(elbow, _hip + 0.03f * breath * Mathf.Sin(43.9823f * _t)), Seated(-0.01f));
                    _archGoal = Keyed(t01, _heaveAt, _failing ? HeaveArchFails : HeaveArch);
                    float neck = Keyed(t01, _heaveAt, HeaveNeck);
                    // A repeat attempt swings the neck 10% further from 45 degrees.
                    if (_again) neck = 45f + (neck - 45f) * 1.1f;
                    Look(NeckFor(neck), 0f, Keyed(t01, _heaveAt, HeaveNod));
                    Bends(0f, 0f, 0f, 0f, 70f, 100f, 100f, 30f);
                    Breathing(1.2f, h);
                    ears = 0.65f;
                    walk = -across * (0.15f * (1f - Mathf.Clamp01(t01 / 0.4f)) - HindAhead * Mathf.Sin(MathF.PI * Mathf.Clamp01((t01 - 0.4f) / 0.4f)));
                    // The lower foreleg steps forward once the weight is on the hind legs.
                    if (!_failing && !_caught && t01 >= 0.62f)
                    {
                        _caught = true;
                        Send(Lower(0), _t, 0.2f * _pace, _spot[Lower(0)].x + 0.18f);
                    }
                    if (_t > _length)
                    {
                        if (_failing)
                        {
                            // A failed heave repeats, keeping its forward target, and fails again
                            // with chance weak × 0.15. A good one hands the feet over through
                            // Stand.
                            _failing = Random01() < _weak * 0.15f;
                            _again = true;
                            Next(Phase.Heave);
                        }
                        else
                        {
                            Stand(gait); Next(Phase.Steady);
                        }
                    }
                    break;
                }
                case Phase.Steady:
                {
                    // It rocks on its legs before it is stable.
                    float t01 = Mathf.Clamp01(_t / _length);
                    Follow(ref _elbow, ref _elbowV, ElbowUp, 2.8f, 0.45f, h);
                    Follow(ref _hip, ref _hipV, Keyed(t01, SteadyAt, SteadyHip), 1.6f, 0.4f, h);
                    Follow(ref _carry, ref _carryV, _forwardTo + 0.03f, 2f, 0.85f, h);
                    Forward(_carry);
                    // Weight goals are 0 here, so as the foreleg weights fall, the reach limit on
                    // the elbow eases back to ElbowUp.
                    float elbow = Mathf.Min(_elbow, Mathf.Lerp(ElbowUp, Reachable(), Mathf.Max(_weight[0], _weight[1])));
                    _lower = ElbowUp - elbow;
                    _sit = Tilted(elbow, _hip);
                    // A sideways wobble that decays at exp(−1.5 t), larger for a weak horse.
                    _fall = -across * (0.12f + 0.08f * _weak) * Mathf.Exp(-1.5f * _t) * Mathf.Sin(4.3982296f * _t);
                    _archGoal = 0f;
                    Look(NeckFor(Keyed(t01, SteadyAt, SteadyNeck)), 0.12f * Mathf.Sin(t01 * MathF.PI), Keyed(t01, SteadyAt, SteadyNod));
                    Hold(0f);
                    Breathing(0.9f, h);
                    ears = 0.6f;
                    // It ends only once the hip and elbow have nearly stopped and the arch has
                    // relaxed. A horse with weakness 0.35 or more stands without shaking, and one
                    // below it shakes 70% of the time.
                    if (_t > _length && Mathf.Abs(_hipV) + Mathf.Abs(_elbowV) < 0.15f && Mathf.Abs(_arch) < 0.05f)
                    {
                        if (_weak >= 0.35f || Random01() >= 0.7f) Stood();
                        else Next(Phase.Shake);
                    }
                    break;
                }
                case Phase.Shake:
                {
                    // A shake, and it stands when it is over.
                    float t01 = Mathf.Clamp01(_t / _length);
                    float omega = 23.876104f;
                    // up rises over the first 12% and is gone by 80%. onto does the same, starting
                    // at 6% and gone by 85%.
                    float up = Mathf.Clamp01(t01 / 0.12f) * Mathf.Clamp01((0.8f - t01) / 0.45f);
                    float onto = Mathf.Clamp01((t01 - Prop) / 0.12f) * Mathf.Clamp01((0.85f - t01) / 0.45f);
                    _fall = 0.08f * onto * Mathf.Sin(omega * (_t - Prop));
                    _sit = 0f;
                    _lower = 0.01f * Mathf.Min(up, 1f);
                    Look(t01 < 0.85f ? -0.1f : 0.1f, 0.28f * up * Mathf.Sin(omega * _t), 0.12f * up * Mathf.Sin(omega * _t - 0.6f));
                    Hold(0f);
                    ears = 0.2f + 0.3f * up * Mathf.Sin(omega * _t + 1f);
                    if (_t > _length)
                    {
                        Stood();
                    }
                    break;
                }
            }
            // Every rising phase damps the body bend toward the walk value it chose.
            HorseMotion.Damp(ref _bend, ref _bendV, walk, HindAhead, h);
        }

        /// <summary>Now and then it looks round to one side.</summary>
        void Glance()
        {
            if (_t < _glanceAt) return;
            // A new glance of 0.2 to 0.45 to either side, held 0.8 to 1.6 s.
            _glance = Mathf.Sign(Random01() - 0.5f) * (0.2f + HindAhead * Random01());
            _glanceAt = _t + 0.8f + 0.8f * Random01();
        }


        /// <summary>
        /// Hip position relative to the elbow at zero pitch, 0.6 behind and 0.2 above.
        /// </summary>
        static readonly Vector2 HipFromElbow = new Vector2(-0.6f, 0.2f);

        /// <summary>
        /// The neck setting that gives the head the wanted angle in the world, after the
        /// body's own rock and the nod are taken off.
        /// </summary>
        float NeckFor(float world)
        {
            // Takes the body's own rock of the current pose plus 3 × nod off the wanted world
            // angle, in degrees.
            float rolled = HorseModel.Rock(On(default), 0.4f) + 3f * _nod;
            float raw = world - rolled;
            // The remainder maps around 47 degrees, at 19 degrees per unit above and 97 below,
            // clamped to ±1. With nothing taken off, 62 gives 0.79 and 0 gives −0.48.
            return raw >= 47f ? Mathf.Min((raw - 47f) / 19f, 1f) : Mathf.Max((raw - 47f) / 97f, -1f);
        }

        void Gather(int leg, float t, float after, float a, float b, float c, float d)
        {
            // Before its delay (scaled by pace) the leg keeps whatever goal it had.
            if (t < after * _pace) return;
            _qGoal[leg * 4 + 0] = a; _qGoal[leg * 4 + 1] = b;
            _qGoal[leg * 4 + 2] = c; _qGoal[leg * 4 + 3] = d;
        }

        /// <summary>The leg of the pair on the side it lies on.</summary>
        int Lower(int pair)
        {
            // The other leg of the pair.
            return Upper(pair) == pair ? pair + 1 : pair;
        }

        /// <summary>Back to standing.</summary>
        void Stood()
        {
            // With phase None, later Steps return at once and Publish reports zero weight. The
            // joint angles stay as they are.
            phase = Phase.None;
            _fall = _sit = _lower = 0f;
        }

        /// <summary>Lays the body on the ground, raised by <paramref name="held"/>.</summary>
        void Rests(float held)
        {
            // Written directly each substep, with no spring, so the body lies on the ground at the
            // current roll and pitch.
            _lower = Resting(_fall, _sit) - held;
        }

        /// <summary>Carries the body to <paramref name="to"/>, booking the travel.</summary>
        void Forward(float to)
        {
            // Every change of the forward position is booked as travel for Step to hand out.
            _moved.x += to - _forward;
            _forward = to;
        }

        void Send(int leg, float at, float takes, float x)
        {
            var far = leg < 2;
            // The lateral spot is the leg's hip offset, the same one Across and Feet use.
            float inside = (leg % 2 == 0 ? -1f : 1f) * (far ? 0.09f : 0.085f) * HorseModel.Width(_look) / 1.2f;
            _spot[leg] = new Vector2(x, inside);
            _goAt[leg] = at;
            // A step takes at least 0.05 s, so the progress in Feet never divides by zero.
            _goFor[leg] = Mathf.Max(takes, 0.05f);
            _footing[leg] = Footing.Going;
            // NaN marks a step not yet begun. Feet records the start pose on its first frame.
            _startY[leg] = float.NaN;
            _here[leg] = float.IsNaN(x);
        }

        float Reachable()
        {
            return Reachable(_forward);
        }

        /// <summary>The height the planted forelegs can still reach at the given forward travel.</summary>
        float Reachable(float forward)
        {
            // Starts at the standing height and lowers for each planted foreleg.
            float reach = ElbowUp;
            for (int i = 0; i < 2; i++)
            {
                if (_footing[i] != Footing.Planted) continue;
                // Forward distance from the planted foot to the leg's rest point at this travel.
                // The reach is the height left at that distance, sqrt(ElbowUp² − d²); for example,
                // d = 0.3 gives about 0.50.
                float to = _spot[i].x - (HorseLegs.RestX(true) - 0.037f + forward);
                reach = Mathf.Min(reach, Mathf.Sqrt(Mathf.Max(0f,
                    ElbowUp * ElbowUp - to * to)));
            }
            return reach;
        }

        static float Hipped(float sit)
        {
            // For example, a pitch of 0.2 rad gives −0.6 × 0.199 + 0.2 × 0.980 ≈ 0.077.
            return HipFromElbow.x * Mathf.Sin(sit) + HipFromElbow.y * Mathf.Cos(sit);
        }

        /// <summary>The sit angle at which the hip stands at <paramref name="hip"/> over an elbow at
        /// <paramref name="elbow"/>: Hipped turned round.</summary>
        static float Tilted(float elbow, float hip)
        {
            // Hipped is R cos(sit - turn), with R and turn from HipFromElbow; of the two angles
            // that give the height, the one through 0 is taken.
            float reach = HipFromElbow.magnitude;
            // For example, an elbow at 0.58 and a hip at 0.78 give a difference of 0.2. With R ≈
            // 0.632, acos(0.316) ≈ 1.249 and turn = atan2(−0.6, 0.2) ≈ −1.249, so the pitch is
            // about 0, which is level.
            float turn = Mathf.Atan2(HipFromElbow.x, HipFromElbow.y);
            return turn + MathF.Acos(Mathf.Clamp((hip - elbow) / reach, -1f, 1f));
        }

        /// <summary>The sit angle at which the body's lowest point comes down to <paramref name="rest"/>.</summary>
        float Seated(float rest)
        {
            // Sixteen halvings of −0.3..1.2 rad narrow the answer to about 2.3e-5 rad. The search
            // treats a lowest point still above rest as needing more pitch.
            float least = -0.3f, most = 1.2f;
            for (int i = 0; i < 16; i++)
            {
                float mid = (least + most) / 2f;
                Carriage c = HorseModel.CarriageOf(new HorsePose { fall = _fall / (MathF.PI * 0.5f), sit = mid / (40f * Mathf.Deg2Rad), lower = _lower, arch = _arch });
                if (HorseModel.Lowest(_trunk, in c) > rest) least = mid; else most = mid;
            }
            return (least + most) / 2f;
        }

        void Feet()
        {
            // Uses the pose as it stands after this substep's body placement.
            HorsePose pose = On(default);
            float standing = _sit * Mathf.Rad2Deg;
            for (int i = 0; i < 4; i++)
            {
                // Skips legs left to the springs and steps not yet due.
                if (_footing[i] == Footing.Held || (_t < _goAt[i] && _footing[i] == Footing.Going)) continue;
                bool far = i < 2;
                float inside = (i % 2 == 0 ? -1f : 1f) * (far ? 0.09f : 0.085f) * HorseModel.Width(_look) / 1.2f;
                int k = i * 4;
                // The foot's ground spot, brought into the body's frame.
                var held = HorseModel.Unspine(pose, new Vector3(_spot[i].x - _forward, 0f, _spot[i].y));

                if (_footing[i] == Footing.Going)
                {
                    // The first frame of it, from where it is now.
                    if (float.IsNaN(_startY[i]))
                    {
                        _startY[i] = 0f;
                        _startSplay[i] = _splay[i];
                        // For a foot planted where it is, the ground spot is taken from the
                        // current sole position.
                        if (_here[i])
                        {
                            Vector2 sole = HorseLegs.HeldSole(far, _q[k], _q[k + 1], _q[k + 2], _q[k + 3]);
                            Vector3 ground = HorseModel.Spine(pose, new Vector3(sole.x, sole.y, inside + _splay[i]));
                            _spot[i] = new Vector2(ground.x + _forward, ground.z);
                            held = HorseModel.Unspine(pose, new Vector3(_spot[i].x - _forward, 0f, _spot[i].y));
                        }
                        for (int j = 0; j < 4; j++) _startQ[k + j] = _aimQ[k + j] = _q[k + j];
                        // The forelegs' aim is seeded at swing 70 and mid 60 before solving, so
                        // the solver starts from a raised leg.
                        if (far) { _aimQ[k] = 70f; _aimQ[k + 1] = 60f; }
                    }
                    var aim = new HorseLegs.LegPose { swing = _aimQ[k], mid = _aimQ[k + 1], hock = _aimQ[k + 2], fetlock = _aimQ[k + 3] };
                    // The aim is solved again every substep because the body keeps moving.
                    HorseLegs.ReachFor(far, new Vector2(held.x, held.y), standing, ref aim);
                    _aimQ[k] = aim.swing; _aimQ[k + 1] = aim.mid; _aimQ[k + 2] = aim.hock; _aimQ[k + 3] = aim.fetlock;

                    float t01 = Mathf.Clamp01((_t - _goAt[i]) / _goFor[i]);
                    float along = Mathf.SmoothStep(0f, 1f, t01);
                    if (far)
                    {
                        // The shoulder first, then the knee, then the fetlock.
                        float open = Mathf.SmoothStep(0f, 1f, t01 / 0.7f);
                        float close = 1f - Mathf.Pow(1f - Mathf.Clamp01((t01 - 0.3f) / 0.7f), 2.5f);
                        float fetlock = Mathf.SmoothStep(0f, 1f, (t01 - 0.5f) / 0.5f);
                        _q[k + 0] = Mathf.Lerp(_startQ[k + 0], _aimQ[k + 0], open) + 20f * Mathf.Sin(MathF.PI * Mathf.Min(1f, t01 / 0.8f));
                        // Kept within the foreleg mid limit of 160, and the fetlock within
                        // −30..100, matching the limits in Limbs.
                        _q[k + 1] = Mathf.Min(Mathf.Lerp(_startQ[k + 1], _aimQ[k + 1], close) + 45f * Mathf.Sin(MathF.PI * Mathf.Min(1f, t01 / 0.75f)), 160f);
                        _q[k + 2] = 0f;
                        _q[k + 3] = Mathf.Clamp(Mathf.Lerp(_startQ[k + 3], _aimQ[k + 3], fetlock) + 25f * Mathf.Sin(MathF.PI * t01), -30f, 100f);
                        along = open;
                    }
                    else
                    {
                        float lift = Mathf.Sin(along * MathF.PI);
                        for (int j = 0; j < 4; j++) _q[k + j] = Mathf.Lerp(_startQ[k + j], _aimQ[k + j], along);
                        // Raised in the middle and put down at the end.
                        _q[k + 0] += 8f * Mathf.Sin(MathF.PI * along);
                        _q[k + 1] += 25f * lift;
                        _q[k + 2] += 25f * lift;
                    }
                    // And the splay closes onto its place while the foot is in the air.
                    _splay[i] = Mathf.Lerp(_startSplay[i], held.z - inside, along);
                    // The step becomes planted once its time is complete.
                    if (t01 >= 1f) _footing[i] = Footing.Planted;
                }
                else
                {
                    var angles = new HorseLegs.LegPose { swing = _q[k], mid = _q[k + 1], hock = _q[k + 2], fetlock = _q[k + 3] };
                    // A planted foot is solved again each substep so it stays on its spot as the
                    // body moves.
                    HorseLegs.ReachFor(far, new Vector2(held.x, held.y), standing, ref angles);
                    _q[k + 0] = angles.swing; _q[k + 1] = angles.mid; _q[k + 2] = angles.hock; _q[k + 3] = angles.fetlock;
                    _splay[i] = held.z - inside;
                }
                // Velocities are zeroed and the splay goal follows, so a leg returned to the
                // springs starts from rest.
                for (int j = 0; j < 4; j++) _qv[k + j] = 0f;
                _splayGoal[i] = _splay[i];
                _splayV[i] = 0f;
            }
        }

        void Stand(HorseGait gait)
        {
            // The gait is calmed and each foot set at its spot relative to the current travel,
            // with shuffle and swing set to −1.
            gait.Calm();
            for (int i = 0; i < 4; i++)
            {
                var at = new Vector2(_spot[i].x - _forward, _spot[i].y);
                gait.feet[i] = new HorseGait.Foot { at = at, from = at, shuffle = -1f, swing = -1f };
            }
        }

        /// <summary>Cubic Hermite through the points, flat at both ends.</summary>
        static float Keyed(float t, float[] times, float[] values)
        {
            // Times must ascend. Before the first key the first value is returned, and after the
            // last the last.
            int n = times.Length;
            if (t <= times[0]) return values[0];
            if (t >= times[n - 1]) return values[n - 1];
            int i = 0;
            while (t > times[i + 1]) i++;
            float t0 = times[i], segment = times[i + 1] - t0;
            // Tangents come from the neighbouring keys, scaled to this segment, and are zero at
            // the end keys. Values between keys can go past the keys themselves.
            float m0 = i > 0 ? (values[i + 1] - values[i - 1]) / (times[i + 1] - times[i - 1]) * segment : 0f;
            float m1 = i + 2 < n ? (values[i + 2] - values[i]) / (times[i + 2] - times[i]) * segment : 0f;
            float s = (t - t0) / segment, s2 = s * s, s3 = s2 * s;
            // For example, keys (0, 0) and (1, 1) give both tangents 0, and t = 0.5 gives 0.5.
            return (2 * s3 - 3 * s2 + 1) * values[i] + (s3 - 2 * s2 + s) * m0 + (-2 * s3 + 3 * s2) * values[i + 1] + (s3 - s2) * m1;
        }

        void Head(float h)
        {
            float neck = _neck, turn = _turn, nod = _nod;
            float cling = Mathf.Cos(_fall);
            float tumble = Mathf.Sin(_fall);
            // The drive and the damping go with the tone it has; gravity pulls the head
            // down while upright and round while lying on its side.
            float stiff = 1f - 0.8f * _tone;
            // For example, tone 1 gives a drive of 150 and a damping of 11 when loose or 24 when
            // firm. Tone 0 gives no drive, a damping of 4 and the full pull of the ground.
            float drive = _tone * 150f;
            float damp = 4f + (_loose ? 7f : 20f) * _tone;
            // Loose, the nod also follows the pitch and is pulled along by the neck speed, that
            // pull clamped to ±0.8.
            float wantNod = _loose ? _nodGoal + 0.045f * (_sit * Mathf.Rad2Deg) + Mathf.Clamp(0.12f * _neckV, -0.8f, 0.8f) : _nodGoal;
            _neckV += (drive * (_neckGoal - _neck) - damp * _neckV - 30f * cling * stiff) * h;
            _turnV += (drive * (_turnGoal - _turn) - damp * _turnV + 30f * tumble * stiff) * h;
            _nodV += (drive * (wantNod - _nod) - damp * _nodV) * h;
            _neck += _neckV * h;
            _turn += _turnV * h;
            _nod += _nodV * h;
            if (!_loose) _archGoal = 0f;
            Follow(ref _arch, ref _archV, _archGoal, _loose ? 2.2f : 1.6f, 0.45f, h);
            Limit(ref _neck, ref _neckV, -1f, 1f);
            Limit(ref _turn, ref _turnV, -1f, 1f);
            Limit(ref _nod, ref _nodV, -1f, _loose ? 2f : 1f);
            // Keep the head above the ground: lying on its side it turns away,
            // otherwise the neck lifts.
            for (int clears = 0; clears < 2; clears++)
            {
                HorseModel.HeadFrame head = HorseModel.HeadOf(_look, On(default));
                // The lower of a point near the muzzle (0.03 above it) and a point 0.07 above the
                // poll. A negative value means the head is into the ground.
                float low = Mathf.Min((head.poll + head.along * head.length).y - head.front.y * Prop - 0.03f, head.poll.y - 0.07f);
                if (low >= 0f) break;
                // Well over on its side (|sin roll| > 0.4) it turns the face away. Otherwise it
                // lifts the neck by 2.5 per unit of depth, and speed into the ground is reversed
                // at 20%.
                if (Mathf.Abs(tumble) > 0.4f)
                {
                    float lean = Mathf.Sign(_fall);
                    _turn -= lean * -low * 2f;
                    if (_turnV * lean > 0f) _turnV *= -0.2f;
                }
                else
                {
                    _neck += -low * 2.5f;
                    if (_neckV < 0f) _neckV *= -0.2f;
                }
                Limit(ref _neck, ref _neckV, -1f, 1f);
                Limit(ref _turn, ref _turnV, -1f, 1f);
            }
            // Motion counts once a channel moves more than 0.01 per second of step.
            float eps = 0.01f * h;
            Moving |= Mathf.Abs(_neck - neck) > eps || Mathf.Abs(_turn - turn) > eps || Mathf.Abs(_nod - nod) > eps;
        }

        void Limbs(float h)
        {
            float hang = Mathf.Cos(_fall);
            float drive = _tone * 400f;
            float damp = 8f + 30f * _tone;
            // Loose joints are softer toward the foot: swing at 0.65 of the drive down to the
            // fetlock at 0.33.
            float[] stiffness = _loose ? Loose : Firm;
            for (int i = 0; i < 4; i++)
            {
                bool far = i < 2;
                float[] least = far ? Least : HindLeast;
                float[] most = far ? Most : HindMost;
                // Legs placed by Feet() are not driven here.
                bool placed = phase >= Phase.HeadUp && _footing[i] != Footing.Held && (_footing[i] != Footing.Going || _t >= _goAt[i]);
                for (int j = 0; j < 4 && !placed; j++)
                {
                    int k = i * 4 + j;
                    float w = drive * stiffness[j];
                    // When loose, the damping grows with the square root of the stiffness, plus 4.
                    float damped = _loose ? 1.1f * Mathf.Sqrt(Mathf.Max(w, 1f)) + 4f : damp;
                    float accel = w * (_qGoal[k] - _q[k]) - damped * _qv[k];
                    // A slack upper joint hangs under gravity.
                    if (j == 0) accel -= 400f * hang * (1f - _tone) * MathF.Sin(_q[k] * Mathf.Deg2Rad);
                    _qv[k] += accel * h;
                    _q[k] += _qv[k] * h;
                    Limit(ref _q[k], ref _qv[k], least[j], most[j]);
                    Moving |= Mathf.Abs(_qv[k]) > 0.5f;
                }
                // Splay and weight are damped for every leg, including the placed ones.
                HorseMotion.Damp(ref _splay[i], ref _splayV[i], _splayGoal[i], _splayTime, h);
                HorseMotion.Damp(ref _weight[i], ref _weightV[i], _weightGoal[i], 0.05f, h);
                Moving |= Mathf.Abs(_splayV[i]) > 0.005f || Mathf.Abs(_weightV[i]) > 0.01f;
            }
        }

        static void Follow(ref float x, ref float v, float to, float rate, float damped, float h)
        {
            // A spring at rate cycles per second with damping ratio damped. For example, rate 2.2
            // gives w ≈ 13.8 rad/s. The velocity is updated first.
            float w = MathF.PI * 2f * rate;
            v += (w * w * (to - x) - 2f * damped * w * v) * h;
            x += v * h;
        }

        static void Limit(ref float x, ref float v, float least, float most)
        {
            // Clamps to the range and kills only the velocity pushing further out.
            if (x < least) { x = least; if (v < 0f) v = 0f; }
            else if (x > most) { x = most; if (v > 0f) v = 0f; }
        }

        void Publish()
        {
            for (int i = 0; i < 4; i++)
                legs[i] = new HorseLegs.LegPose
                {
                    weight = phase == Phase.None ? 0f : Mathf.Clamp01(_weight[i]),
                    swing = _q[i * 4 + 0], mid = _q[i * 4 + 1], hock = _q[i * 4 + 2], fetlock = _q[i * 4 + 3],
                    splay = _splay[i],
                };
        }

        /// <summary>
        /// Key times 0..1 of the phase for Keyed. Each following value array pairs with the time
        /// array before it and has the same length.
        /// </summary>
        static readonly float[] RollAt = { 0f, 0.25f, 0.6f, 0.78f, 0.9f, 1f };
        static readonly float[] Roll = { 0f, -0.04f, 0.72f, 1.12f, 0.95f, 1f };
        static readonly float[] RollFails = { 0f, -0.03f, 0.35f, 0.3f, 0.06f, 0f };
        static readonly float[] NeckRollAt = { 0f, 0.06f, 0.28f, 0.48f, 0.78f, 1f };
        static readonly float[] NeckRoll = { -0.1f, -0.2f, 0.75f, 0.8f, 0.35f, 0.15f };
        static readonly float[] TurnRoll = { 0.3f, 0.65f, 0.35f, 0.1f, 0f, 0f };
        static readonly float[] NodRoll = { 0.2f, 0.4f, -0.3f, 0f, 0.1f, 0f };
        static readonly float[] ForeOutAt = { 0f, 0.2f, 0.5f, 0.8f, 1f };
        static readonly float[] ForeLift = { 0f, -0.35f, 0.3f, 0.85f, 1f };
        static readonly float[] ForeNeck = { 52f, 40f, 66f, 74f, 72f };
        static readonly float[] ForeNod = { 0f, 0.1f, -0.05f, -0.1f, -0.05f };
        static readonly float[] PushAt = { 0f, 0.2f, 0.5f, 0.7f, 0.85f, 1f };
        static readonly float[] Push = { 0f, 0.03f, 0.6f, 1f, 0.85f, 1f };
        static readonly float[] PushCarry = { 0f, 0f, 0.5f, 1.2f, 1.02f, 1f };
        static readonly float[] SitNeckAt = { 0f, 0.12f, 0.3f, 0.6f, 1f };
        static readonly float[] SitNeck = { 72f, 62f, 88f, 72f, 62f };
        /// <summary>
        /// Heave tables of eight keys. Next blends each sound/weak pair by weakness, while the
        /// fail, neck, nod and arch curves are used as they are.
        /// </summary>
        static readonly float[] HeaveAtSound = { 0f, 0.12f, 0.2f, 0.36f, 0.52f, 0.68f, 0.84f, 1f };
        static readonly float[] HeaveAtWeak = { 0f, 0.3f, 0.38f, 0.5f, 0.62f, 0.75f, 0.88f, 1f };
        static readonly float[] HeaveHipSound = { 0f, -0.02f, 0.02f, 0.2f, 0.52f, 0.86f, 1.12f, 1.08f };
        static readonly float[] HeaveHipWeak = { 0f, -0.03f, -0.01f, 0.25f, 0.45f, 0.5f, 0.95f, 1.06f };
        static readonly float[] HeaveFails = { 0f, -0.03f, -0.01f, 0.2f, 0.42f, 0.3f, 0.06f, 0f };
        static readonly float[] HeaveAheadSound = { 0f, 0.03f, 0.15f, 0.42f, 0.7f, 0.88f, 0.97f, 1f };
        static readonly float[] HeaveAheadWeak = { 0f, -0.3f, -0.2f, 0.3f, 0.6f, 0.62f, 0.92f, 1f };
        static readonly float[] HeaveFailAhead = { 0f, -0.3f, 0f, 0.2f, 0.35f, 0.35f, 0.3f, 0.3f };
        static readonly float[] HeaveElbowSound = { 0f, 0.1f, 0.25f, 0.45f, 0.6f, 0.8f, 0.97f, 1f };
        static readonly float[] HeaveElbowWeak = { 0f, -0.02f, 0f, 0.45f, 0.4f, 0.8f, 0.97f, 1f };
        /// <summary>
        /// Neck angles in degrees, turned into neck settings by NeckFor.
        /// </summary>
        static readonly float[] HeaveNeck = { 62f, 80f, 45f, 0f, -15f, -5f, 32f, 45f };
        static readonly float[] HeaveNod = { 0.15f, 0.35f, -0.1f, -0.3f, -0.3f, -0.1f, 0f, 0f };
        static readonly float[] HeaveArch = { 1.5f, 2.4f, 2.2f, 1.2f, 0.2f, -0.7f, -1f, -0.3f };
        static readonly float[] HeaveArchFails = { 1.5f, 2.4f, 2.2f, 1.2f, 0.9f, 1.2f, 1.5f, 1.5f };
        static readonly float[] SteadyAt = { 0f, 0.2f, 0.45f, 0.72f, 1f };
        static readonly float[] SteadyHip = { 0.84f, 0.74f, 0.8f, 0.775f, 0.78f };
        static readonly float[] SteadyNeck = { 45f, 58f, 36f, 50f, 48f };
        static readonly float[] SteadyNod = { 0f, -0.2f, 0.35f, 0.1f, 0f };
        // Joint limits in degrees, fore and hind.
        static readonly float[] Least = { -40, 0f, 0f, -30 };
        /// <summary>
        /// The foreleg third joint is held between 0 and 0.
        /// </summary>
        static readonly float[] Most = { 60, 160, 0, 100 };
        static readonly float[] HindLeast = { -40, 0f, 0f, -30 };
        static readonly float[] HindMost = { 60, 110, 110, 100 };
        // Per-joint stiffness scale.
        static readonly float[] Firm = { 1, 1, 1, 1 };
        /// <summary>
        /// Used while rising, when _loose is set.
        /// </summary>
        static readonly float[] Loose = { 0.65f, 0.5f, 0.4f, 0.33f };

        /// <summary>
        /// The order matters: None is the default, and every phase from HeadUp on counts as rising.
        /// </summary>
        public enum Phase { None, Falling, Stiff, Paddling, Still, Stunned, HeadUp, Rolling, Chest, ForeOut, Sitting, Heave, Steady, Shake }
    }
}
