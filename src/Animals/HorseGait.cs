/*
 * Animates a horse's four feet in a body-local ground plane, plus the body bob, head nod and tail
 * carriage that go with the current gait. Step runs once per frame: it carries planted feet
 * against the body's motion, picks a gait with hysteresis, blends the per-foot cycle timing
 * towards that gait, advances the shared phase, and then drives each foot through stance, swing,
 * shuffle or pawing. Standing feet that drift from their rest spots are shuffled back by Settle.
 * Paw, Stamp and Calm can be called between frames to start or cancel these standing motions.
 * Landed reports each touchdown as a leg index and a strength.
 */
using UnityEngine;
using System;

namespace Animals
{
    public sealed class HorseGait
    {
        public Gait gait;
        /// <summary>
        /// Gait being blended away from; Bob, Nod and the stride rate mix it with gait by
        /// Smooth(_blend).
        /// </summary>
        public Gait was;
        /// <summary>
        /// Shared cycle position in [0, 1), advanced by frequency while moving; each foot reads it
        /// through its own offset.
        /// </summary>
        public float phase;
        /// Strides per second, smoothed towards the rate the current speed asks for.
        public float frequency;
        /// <summary>
        /// Raised with the leg index and a strength: Strength(gait) for a stride, 0.4 for a
        /// settling foot, 0.3 for a paw scrape and 0.25 for a finished shuffle.
        /// </summary>
        public event Action<int, float> Landed;

        /// <summary>
        /// Per-leg tables. The *At arrays give the phase at which each foot touches down. The *Down
        /// arrays give the share of the cycle it stays on the ground, so a foot swings while phase
        /// - at, wrapped, is at least down.
        /// </summary>
        private static readonly float[] WalkAt = { 0.74f, 0.24f, 0.50f, 0.00f };
        private static readonly float[] WalkDown = { 0.64f, 0.64f, 0.62f, 0.62f };
        private static readonly float[] TrotAt = { 0f, .50f, .50f, 0f };
        private static readonly float[] TrotDown = { .44f, .44f, .40f, .40f };
        private static readonly float[] CanterLeft = { .25f, .50f, 0f, .25f };
        private static readonly float[] CanterRight = { .50f, .25f, .25f, 0f };
        private static readonly float[] CanterLeftDown = { .46f, .44f, .48f, .48f };
        private static readonly float[] CanterRightDown = { .44f, .46f, .48f, .48f };
        private static readonly float[] GallopLeft  = { .27f, .46f, 0f, .15f };
        private static readonly float[] GallopRight = { .46f, .27f, .15f, 0f };
        private static readonly float[] GallopDown  = { .27f, .27f, .29f, .29f };
        /// Which lead a canter or gallop uses. false: the right pair lead.
        public bool leftLead = true;

        /// -1 for no resting leg, otherwise the leg held slightly raised while standing.
        public int rested = -1;

        public float Blend { get { return _blend; } }
        public float height = 1.5f;
        public const float Metres = 1.45f;
        /// <summary>
        /// Scales the gait thresholds by the square root of height over SetFor; at height 1.5 it is
        /// 1, and at height 1.0 it is about 0.816, so the trot starts near 2.37 instead of 2.9.
        /// </summary>
        public float Faster { get { return Mathf.Sqrt(height / SetFor); } }
        public float TrotsAt { get { return UpToTrot * Faster; } }
        public float CantersAt { get { return UpToCanter * Faster; } }
        public float GallopsAt { get { return UpToGallop * Faster; } }
        public bool Placed { get { return _placed; } }
        public float Worst { get; private set; }

        private float _blend = 1f;
        private int _pawLeg = -1;
        /// <summary>
        /// Timing captured when the last blend began; Timing interpolates from these to the target
        /// tables.
        /// </summary>
        private readonly float[] _fromAt = new float[4], _fromDown = new float[4];
        /// <summary>
        /// Per-leg standing offset that leans the rest spot the way a foot is being carried while
        /// turning on the spot; smoothed in Step and used by shuffles and Settle.
        /// </summary>
        private readonly Vector2[] _ahead = new Vector2[4];
        /// <summary>
        /// Up and down thresholds differ, so a speed between them keeps whichever gait is current
        /// instead of flickering.
        /// </summary>
        private const float UpToTrot = 2.9f, DownToWalk = 2.5f;
        private const float UpToCanter = 5.2f, DownToTrot = 4.6f;
        private const float UpToGallop = 7.4f;
        /// <summary>
        /// Seconds the turn has disagreed with the current lead.
        /// </summary>
        private float _leadFor;
        public const float SetFor = 1.5f;
        private int _strokes;
        /// <summary>
        /// Pawing progress in strokes: the whole part counts finished strokes and the fraction is
        /// the position within one.
        /// </summary>
        private float _paw;

        public bool Pawing { get { return _pawLeg >= 0; } }
        public readonly Foot[] feet = new Foot[4];
        /// <summary>
        /// Own copies, because Timing writes into these every frame and would otherwise overwrite
        /// the shared static walk tables.
        /// </summary>
        private readonly float[] Offsets = (float[])WalkAt.Clone();
        private readonly float[] Downs = (float[])WalkDown.Clone();

        /// <summary>
        /// Stops pawing and resting and drops any step, shuffle or swing at once, leaving every
        /// foot flat wherever it stands.
        /// </summary>
        public void Calm()
        {
            _pawLeg = -1;
            _strokes = 0;
            _paw = 0f;
            rested = -1;
            for (int i = 0; i < 4; i++)
            {
                feet[i].shuffle = -1f;
                feet[i].swing = -1f;
                feet[i].swinging = false;
                feet[i].raised = false;
                feet[i].lift = 0f;
            }
        }

        /// <summary>
        /// Puts all four feet on rest, which must hold at least four points, and freezes the
        /// current timing as the blend's starting point.
        /// </summary>
        public void Place(Vector2[] rest)
        {
            for (int i = 0; i < 4; i++)
                feet[i] = new Foot { at = rest[i], from = rest[i], shuffle = -1f, swing = -1f };
            Array.Copy(Offsets, _fromAt, 4);
            Array.Copy(Downs, _fromDown, 4);
            _placed = true;
        }

        /// dt: the time taken this frame. turning: the heading's rate of change in radians per
        /// second, signed.
        public void Step(float dt, Vector2[] rest, float speed, Vector2 moving, float turning)
        {
            // The first call places the feet even when dt is zero, so positions exist before
            // anything reads them.
            if (!_placed) Place(rest);
            if (dt <= 0f) return;
            // Planted feet are held in body coordinates, so they are moved back by the body's
            // travel and turned against its rotation to stay put in the world.
            float ca = Mathf.Cos(-turning * dt), sa = Mathf.Sin(-turning * dt);
            for (int i = 0; i < 4; i++) if (!feet[i].swinging && feet[i].shuffle < 0)
            {
                Vector2 v = feet[i].at - moving * dt;
                feet[i].at = new Vector2(v.x * ca - v.y * sa, v.x * sa + v.y * ca);
            }
            Choose(speed, turning, dt);
            // Turning on the spot: speed at most 0.25 with more than 0.2 rad/s of turn.
            _turningRound = speed <= 0.25f && Mathf.Abs(turning) > 0.2f;
            for (int i = 0; i < 4; i++)
            {
                // Velocity of the ground under this foot relative to the body, combining travel
                // and rotation about the body origin; want points the other way, scaled by 0.22
                // and capped at 0.2.
                Vector2 roll = -moving + turning * new Vector2(rest[i].y, -rest[i].x);
                Vector2 want = _turningRound
                    ? Vector2.ClampMagnitude(-roll * 0.22f, 0.2f) : Vector2.zero;
                // Exponential smoothing with a half-life of 0.06 s; the frequency below uses 0.15
                // s the same way.
                _ahead[i] = Vector2.Lerp(_ahead[i], want, 1f - Mathf.Exp(-dt * 0.693f / 0.06f));
            }
            float ground = moving.magnitude;
            // Stride rate is mixed between the old and new gait's rates as the blend runs.
            float stride = Mathf.Lerp(Strides(was, ground), Strides(gait, ground), Smooth(_blend));
            if (frequency <= 0f) frequency = stride;
            else frequency = Mathf.Lerp(frequency, stride, 1f - Mathf.Exp(-dt * 0.693f / 0.15f));
            Timing(dt);
            bool going = speed > 0.25f;
            Vector2 across = ground > 1e-4f ? moving / ground : Vector2.zero;
            // Ground covered in one cycle, that is, the stride length.
            float distance = going ? ground / frequency : 0f;

            if (going) phase = Mathf.Repeat(phase + frequency * dt, 1f);
            float haunch = Lift(gait, true);
            float fore = Lift(gait, false);
            for (int i = 0; i < 4; i++)
            {
                bool hind = i < 2;
                ref Foot f = ref feet[i];
                // A pawing foot is animated only while standing; moving off ends the paw and drops
                // the foot into the normal cycle.
                if (i == _pawLeg)
                {
                    if (!going)
                    {
                        Pawed(ref f, i, rest[i], dt);
                        continue;
                    }
                    _pawLeg = -1;
                    f.lift = 0f;
                    f.raised = false;
                    f.swing = -1f;
                }

                if (f.shuffle >= 0f)
                {
                    /// Starting to move cancels a shuffle and hands the foot to the ordinary
                    /// cycle from wherever it happens to be.
                    if (going)
                    {
                        f.shuffle = -1f;
                        f.swinging = true;
                        f.from = f.at;
                    }
                    else
                        f.shuffle += dt / (_turningRound ? 0.22f : 0.32f);
                }

                if (f.shuffle >= 0f)
                {
                    float s = Mathf.Clamp01(f.shuffle);
                    // Smoothstep from the start point to the rest spot plus the turning lean, with
                    // a small arc that peaks at mid-shuffle.
                    f.at = Vector2.Lerp(f.from, rest[i] + _ahead[i], s * s * (3f - 2f * s));
                    f.lift = (_turningRound ? 0.06f : 0.04f) * Mathf.Sin(Mathf.PI * s);
                    f.raised = s > 0.15f && s < 0.85f;
                    f.swing = s * 0.6f;
                    if (f.shuffle >= 1f)
                    {
                        f.shuffle = -1f;
                        f.lift = 0f;
                        f.raised = false;
                        f.swing = -1f;
                        Landed?.Invoke(i, 0.25f);
                    }
                }
                else if (!going)
                {
                    // The resting leg is held just off the ground, but only when it is not still
                    // settling from a swing.
                    if (i == rested && !f.swinging)
                    {
                        f.lift = 0.02f;
                        f.raised = true;
                        f.swing = 0.25f;
                    }
                    else
                    {
                        if (f.raised && !f.swinging) { f.lift = 0f; f.raised = false; f.swing = -1f; }
                        if (f.swinging)
                        {
                            // A foot caught mid-swing when the horse stops is lowered at 0.6 per
                            // second and lands once its lift reaches zero.
                            f.lift = Mathf.MoveTowards(f.lift, 0f, dt * 0.6f);
                            f.swing = Mathf.MoveTowards(f.swing, 1f, dt * 3f);
                            if (f.lift <= 0f)
                            {
                                f.swinging = false;
                                f.raised = false;
                                f.swing = -1f;
                                Landed?.Invoke(i, 0.4f);
                            }
                        }
                    }
                }
                else
                {
                    // Foot's own place in the cycle. For example, phase 0.3 with offset 0.74 gives
                    // t = 0.56, which is below a down share of 0.64, so the foot is in stance.
                    float t = Mathf.Repeat(phase - Offsets[i], 1f);
                    float down = Downs[i];
                    if (t < down)
                    {
                        if (f.swinging)
                        {
                            f.swinging = false;
                            f.lift = 0f;
                            f.raised = false;
                            f.swing = -1f;
                            Landed?.Invoke(i, Strength(gait));
                        }
                        else if (f.raised || f.swing >= 0f)
                        {
                            f.lift = 0f;
                            f.raised = false;
                            f.swing = -1f;
                        }
                    }
                    else
                    {
                        // The swing begins from wherever the foot is now, so lerping from f.from
                        // has no jump.
                        if (!f.swinging)
                        {
                            f.swinging = true;
                            f.from = f.at;
                        }
                        float u = (t - down) / (1f - down);
                        // Lands ahead of rest by about half the distance travelled during stance:
                        // for a trot with down 0.44 and a stride of 1.5, a leg with i < 2 lands
                        // 0.55 × 0.44 × 1.5 ≈ 0.36 ahead.
                        Vector2 landAt = rest[i] + across * ((hind ? 0.55f : 0.5f) * down * distance);
                        float su = u * u * (3f - 2f * u);
                        f.at = Vector2.Lerp(f.from, landAt, su);
                        float reach = Peak(gait, hind);
                        // Chooses an exponent so that u = reach maps to 0.5 and the sine peaks
                        // there; for reach 0.4 the exponent is about 0.756, and 0.4^0.756 ≈ 0.5.
                        float window = Mathf.Log(0.5f) / Mathf.Log(reach);
                        f.lift = (hind ? haunch : fore) * Mathf.Sin(Mathf.PI * Mathf.Pow(u, window));
                        f.raised = u > 0.08f && u < 0.92f;
                        f.swing = u;
                    }
                }
            }

            // Only when standing are drifted feet stepped back under the body.
            if (!going)
                Settle(rest);
        }

        /// leg 0 or 1 only; anything else is ignored.
        public void Paw(int leg, int strokes)
        {
            // Refused while another leg is pawing or this foot is already stepping or shuffling;
            // fewer than one stroke is raised to one.
            if (leg < 0 || leg > 1 || _pawLeg >= 0 || feet[leg].swinging || feet[leg].shuffle >= 0f) return;
            _pawLeg = leg;
            _strokes = Mathf.Max(1, strokes);
            _paw = 0f;
        }

        private void Pawed(ref Foot f, int leg, Vector2 home, float dt)
        {
            // Fraction of the current stroke before advancing, so the crossing into the scrape can
            // be detected exactly once.
            float before = _paw - Mathf.Floor(_paw);
            // Each stroke lasts 0.55 s. For the first 45% the foot lifts and reaches forward from
            // -0.035 to 0.1 along x, then it drags back flat.
            _paw += dt / 0.55f;
            float part = _paw - Mathf.Floor(_paw);
            const float reach = 0.45f;
            if (part < reach)
            {
                float u = part / reach;
                f.at = home + Vector2.right * Mathf.Lerp(-0.035f, 0.1f, u * u * (3f - 2f * u));
                f.lift = 0.07f * Mathf.Sin(Mathf.PI * u);
                f.swing = 0.15f + u * 0.45f;
                f.raised = true;
            }
            else
            {
                float u = (part - reach) / (1f - reach);
                /// The scrape is struck once per stroke, when the foot comes down.
                if (before < reach) Landed?.Invoke(leg, 0.3f);
                f.at = home + Vector2.right * Mathf.Lerp(0.1f, -0.035f, u);
                f.lift = 0f;
                f.swing = 0.6f * (1f - u);
                f.raised = false;
            }

            // After the requested number of strokes the foot is put down where the drag left it,
            // and Settle may then shuffle it home.
            if (_paw >= _strokes)
            {
                _pawLeg = -1;
                f.lift = 0f;
                f.raised = false;
                f.swing = -1f;
            }
        }

        /// <summary>
        /// Forces a shuffle on any leg 0 to 3 that is not already moving; while standing it replays
        /// as a step back to the rest spot with a 0.25 landing.
        /// </summary>
        public void Stamp(int leg)
        {
            if (leg < 0 || leg > 3 || feet[leg].swinging || feet[leg].shuffle >= 0f) return;
            feet[leg].shuffle = 0f;
            feet[leg].from = feet[leg].at;
        }

        private bool _placed;
        private bool _turningRound;

        private void Settle(Vector2[] rest)
        {
            if (_pawLeg >= 0) return;
            // Finds the planted foot farthest from its target among those free to step, and
            // records the farthest planted distance of any foot in Worst.
            int worst = -1;
            float far = 0f, worstDist = 0f;
            for (int i = 0; i < 4; i++)
            {
                float d = (feet[i].at - rest[i] - _ahead[i]).magnitude;
                if (feet[i].swinging || feet[i].shuffle >= 0f) continue;
                worstDist = Mathf.Max(worstDist, d);
                if (Free(i, 0.7f) && d > far) { far = d; worst = i; }
            }
            Worst = worstDist;
            // When not turning, one foot moves at a time, so any swing or shuffle in progress
            // blocks a new one.
            if (!_turningRound)
            {
                for (int i = 0; i < 4; i++)
                    if (feet[i].swinging || feet[i].shuffle >= 0f) return;
            }
            // Drift below 0.045, or 0.035 while turning, is left alone.
            if (worst < 0 || far < (_turningRound ? 0.035f : 0.045f)) return;
            Shuffle(worst);
            if (_turningRound)
            {
                // While turning, the leg at 3 - worst (0 with 3, 1 with 2) steps with it if it is
                // free and more than 0.03 off.
                int partner = 3 - worst;
                if (Free(partner, 0.7f) && (feet[partner].at - rest[partner] - _ahead[partner]).magnitude > 0.03f)
                    Shuffle(partner);
            }
        }

        /// Whether this foot is free to step: neither it nor its partner is swinging, and the
        /// partner's shuffle, if any, has got at least as far as through.
        private bool Free(int leg, float through)
        {
            if (feet[leg].swinging || feet[leg].shuffle >= 0f) return false;
            // The partner is the leg differing in the lowest bit: 0 with 1 and 2 with 3.
            HorseGait.Foot o = feet[leg ^ 1];
            return !o.swinging && (o.shuffle < 0f || o.shuffle >= through);
        }

        private void Shuffle(int leg)
        {
            feet[leg].shuffle = 0f;
            feet[leg].from = feet[leg].at;
        }

        private void Choose(float speed, float turning, float dt)
        {
            Gait best = gait;
            // Speed normalised by Faster, so the thresholds hold for any height. The gallop drops
            // back below 6.9, which sits under its 7.4 entry point.
            float g = speed / Faster;
            switch (gait)
            {
                case Gait.Walk: if (g > UpToTrot) best = Gait.Trot; break;
                case Gait.Trot:
                    if (g > UpToCanter) best = Gait.Canter;
                    else if (g < DownToWalk) best = Gait.Walk;
                    break;
                case Gait.Canter:
                    if (g > UpToGallop) best = Gait.Gallop;
                    else if (g < DownToTrot) best = Gait.Trot;
                    break;
                case Gait.Gallop: if (g < 6.9f) best = Gait.Canter; break;
            }
            bool lead = leftLead;
            // A positive turn calls for the left lead. A turn over 0.35 rad/s against the current
            // lead must persist for more than 0.3 s before the lead switches.
            if (Mathf.Abs(turning) > 0.35f && turning > 0f != leftLead)
            {
                _leadFor += dt;
                if (_leadFor > 0.3f) lead = turning > 0f;
            }
            else _leadFor = 0f;
            bool airborne = best == Gait.Canter || best == Gait.Gallop;
            // A lead swap restarts the blend only in canter or gallop; at walk and trot the flag
            // changes without affecting timing.
            if (best != gait || (airborne && lead != leftLead))
            {
                /// The blend always restarts from the timing in force right now.
                Array.Copy(Offsets, _fromAt, 4);
                Array.Copy(Downs, _fromDown, 4);
                _blend = 0f;
                was = gait;
                gait = best;
            }
            leftLead = lead;
        }

        /// A gait change slews each foot's offset and ground share between the old timing and
        /// the new one, taking offsets the short way round the cycle.
        private void Timing(float dt)
        {
            // The blend completes in Change() strides, using at least 0.6 strides per second. For
            // a walk-to-trot change at 1.25 strides per second it finishes in 0.6 s.
            _blend = Mathf.Min(1f, _blend + dt * Mathf.Max(frequency, 0.6f) / Change());
            float[] at, down;
            Fill(gait, leftLead, out at, out down);
            for (int i = 0; i < 4; i++)
            {
                // Signed shortest wrap in [-0.5, 0.5): going from 0.74 to 0 gives d = 0.26, so the
                // offset runs forward through 1 instead of back by 0.74.
                float d = Mathf.Repeat(at[i] - _fromAt[i] + 0.5f, 1f) - 0.5f;
                Offsets[i] = Mathf.Repeat(_fromAt[i] + d * _blend, 1f);
                Downs[i] = Mathf.Lerp(_fromDown[i], down[i], _blend);
            }
        }

        private static void Fill(Gait gait, bool left, out float[] at, out float[] down)
        {
            switch (gait)
            {
                case Gait.Trot: at = TrotAt; down = TrotDown; break;
                case Gait.Canter: at = left ? CanterLeft : CanterRight; down = left ? CanterLeftDown : CanterRightDown; break;
                case Gait.Gallop: at = left ? GallopLeft : GallopRight; down = GallopDown; break;
                default: at = WalkAt; down = WalkDown; break;
            }
        }

        /// Strides a gait change takes to complete.
        private float Change()
        {
            if (was == Gait.Walk && gait == Gait.Trot) return 0.75f;
            if (was == Gait.Trot && gait == Gait.Walk) return 0.75f;
            return 1f;
        }

        public float BlendAt(float ahead)
        {
            // Blend value expected after ahead more strides, capped at 1.
            return Mathf.Min(1f, _blend + ahead / Change());
        }

        /// <summary>
        /// Smoothstep; expects t in [0, 1].
        /// </summary>
        public static float Smooth(float t) { return t * t * (3f - 2f * t); }

        private float Strides(Gait gait, float ground)
        {
            // At least the rate that keeps the stride no longer than Longest. For a gallop at
            // ground 10 with height 1.5, the fitted rate is about 2.50 but 10 / 3.8 ≈ 2.63 wins.
            return Mathf.Max(Frequency(gait, ground * height), ground / Longest(gait));
        }

        public static float Frequency(Gait gait, float v)
        {
            switch (gait)
            {
                // Quadratic fits in v, each floored at 0.45 strides per second; walk at v = 0
                // would give 0.318 and is lifted to 0.45.
                case Gait.Walk:   return Mathf.Max(0.45f, -0.032f * v * v + 0.407f * v + 0.318f);
                case Gait.Trot:   return Mathf.Max(0.45f, 0.015f * v * v - 0.015f * v + 1.249f);
                default:          return Mathf.Max(0.45f, 0.009f * v * v - 0.109f * v + 2.114f);
            }
        }

        /// Longest a gait's stride can be.
        private static float Longest(Gait gait)
        {
            switch (gait)
            {
                case Gait.Walk:   return 1.2f;
                case Gait.Trot:   return 1.9f;
                case Gait.Canter: return 2.2f;
                default:          return 3.8f;
            }
        }

        private static float Lift(Gait gait, bool fore)
        {
            switch (gait)
            {
                case Gait.Walk:   return fore ? 0.07f : 0.06f;
                case Gait.Trot:   return fore ? 0.13f : 0.10f;
                case Gait.Canter: return fore ? 0.16f : 0.12f;
                default:          return fore ? 0.22f : 0.17f;
            }
        }

        /// Where in its swing a foot reaches the top of its arc.
        private static float Peak(Gait gait, bool fore)
        {
            switch (gait)
            {
                case Gait.Walk:   return fore ? 0.43f : 0.55f;
                case Gait.Trot:   return fore ? 0.30f : 0.40f;
                default:          return fore ? 0.35f : 0.45f;
            }
        }

        /// How hard a foot lands at each gait.
        private static float Strength(Gait gait)
        {
            switch (gait)
            {
                case Gait.Walk:   return 0.45f;
                case Gait.Trot:   return 0.65f;
                case Gait.Canter: return 0.85f;
                default:          return 1f;
            }
        }

        /// How far the whole body rises and falls, blended between the old gait and the new.
        public float Bob(float going)
        {
            return Mathf.Lerp(BobOf(was, phase), BobOf(gait, phase), Smooth(_blend)) * going;
        }

        private static float BobOf(Gait gait, float phase)
        {
            float amplitude, frequency, lag;
            switch (gait)
            {
                case Gait.Walk:   amplitude = 0.02f; frequency = 2f; lag = 0.05f; break;
                case Gait.Trot:   amplitude = 0.03f; frequency = 2f; lag = 0.2f; break;
                case Gait.Canter: amplitude = 0.08f; frequency = 1f; lag = 0.4f; break;
                default:          amplitude = 0.09f; frequency = 1f; lag = 0.35f; break;
            }
            // Cosine with minimum −amplitude at phase = lag. Frequency 2 gives two bobs per
            // stride, for walk and trot, and 1 gives one bob, for canter and gallop.
            return -amplitude * Mathf.Cos(Mathf.PI * 2f * frequency * (phase - lag));
        }

        /// <summary>
        /// Uses the horse's own phase; the overload lets a caller supply another phase.
        /// </summary>
        public float Nod(float going) { return Nod(going, phase); }

        /// The head's nod, blended between the old gait and the new.
        public float Nod(float going, float phase)
        {
            return Mathf.Lerp(NodOf(was, phase), NodOf(gait, phase), Smooth(_blend)) * going;
        }

        private static float NodOf(Gait gait, float phase)
        {
            float amplitude, frequency, lag;
            switch (gait)
            {
                case Gait.Walk:   amplitude = 0.7f;  frequency = 2f; lag = 0.04f; break;
                case Gait.Trot:   amplitude = 0.25f; frequency = 2f; lag = 0.2f; break;
                case Gait.Canter: amplitude = 1f;    frequency = 1f; lag = 0.55f; break;
                default:          amplitude = 0.9f;  frequency = 1f; lag = 0.5f; break;
            }
            return -amplitude * Mathf.Cos(Mathf.PI * 2f * frequency * (phase - lag));
        }

        public float TailCarriage
        {
            get
            {
                switch (gait)
                {
                    case Gait.Walk:   return 0.05f;
                    case Gait.Trot:   return 0.15f;
                    case Gait.Canter: return 0.5f;
                    default:          return 0.8f;
                }
            }
        }

        public struct Foot
        {
            /// <summary>
            /// Position in the body-local ground plane; from is where the current swing or shuffle
            /// started.
            /// </summary>
            public Vector2 at;
            public float lift;
            public bool raised;
            public Vector2 from;
            public bool swinging;
            /// <summary>
            /// Shuffle progress from 0 to 1, or negative when none; swing is the reported swing
            /// progress, −1 when planted.
            /// </summary>
            public float shuffle;
            public float swing;
        }
    }
}
