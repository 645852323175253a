using UnityEngine;

namespace Animals
{
    /// The commit to get up. Hands stay on the horn the whole way, so it reads as
    /// climbing on, not reaching. The legs go up and over while the hips swing, and
    /// the body ends leant straight down the length - having covered it rearward,
    /// with the foot clear, so landing in the seat is a settle and not an arrival.
    public sealed class VaultMount : RiderAct
    {
        /// <summary>
        /// The cue times, Commit and Control are written as absolute times minus Start, so every
        /// breakpoint below reads in the same clock. For example, Grab at 0.55 fires 0.05 into the
        /// act.
        /// </summary>
        const float Start = 0.50f;

        Vector3 _from, _spot;
        Vector3 _was;
        float _cycle;
        bool _started;
        Vector3 _plantedHip, _plantedR, _plantedL;

        //   05   Grab       hands lock for good
        //   22   Hop        the slide ends, the foot leaves the ground
        //   35   Swing      back behind the cruppers, legs coming over
        //   60   Sit        squarely down the length
        //   98   Stirrup    foot on the iron
        //  110   Stirrup    the other, and the reins run in behind
        static readonly (float time, string cue, float gain)[] Heard =
        {
            (0.55f - Start, "Grab", 0.7f),    (0.72f - Start, "Hop", 0.8f),
            (0.85f - Start, "Swing", 0.9f),   (1.10f - Start, "Sit", 1f),
            (1.48f - Start, "Stirrup", 0.6f), (1.60f - Start, "Stirrup", 0.5f),
        };
        public override (float t, string key, float vol)[] Cues => Heard;
        /// <summary>
        /// This is the local span, so the pose runs from 0.50 to 1.85 in absolute time, which is
        /// exactly where the last blend into the seat finishes.
        /// </summary>
        public override float Length => 1.35f;
        /// <summary>
        /// This is 0.16 local, which is 0.66 absolute: the same moment the grounded stage below
        /// stops returning early.
        /// </summary>
        public override float Commit => 0.66f - Start;
        public override float Control => 1.30f - Start;

        public VaultMount(int side, Vector3 from) : base(side)
        {
            // The height is dropped so the start point lies on the ground plane. The frame's
            // Ground is added back each frame, so the path follows the ground if it moves.
            _from = new Vector3(from.x, 0, from.z);
            _spot = new Vector3(0.12f, 0, side * 0.6f);
        }

        // No seat anchor at the start: the hips are indoors and the foot is nowhere near
        // the barrel, so none of the three below would be true if anything weighted them.
        // They only matter from the sit onwards, and there the whole pose has left.
        public override float SitAt => 0.6f;

        public override void Pose(in RiderFrame f, RiderPose seated, RiderPose into, float dt)
        {
            // Every Seg breakpoint in this method is in absolute time. Local 0 is 0.50, and Seg(t,
            // 0.50, 0.70) starts at the first frame.
            float t = this.t + Start;
            int side = this.side;
            bool offR = side < 0;
            var pre = into;
            float pace = f.pace / f.unit;

            // Foot to barrel. The on-foot beat steps on the spot, so the target is the
            // whole distance and the legs keep up with it.
            var fromNow = _from + f.Ground;
            var spot = _spot + f.Ground;
            var at = Vector3.Lerp(fromNow, spot, Out(Seg(t, 0.50f, 0.70f)));

            // The first frame seeds _was with the current point, so the foot velocity starts at
            // zero rather than as one huge step from the origin.
            if (!_started)
            {
                _started = true;
                _was = at;
            }
            // A zero dt gives no velocity rather than a division by zero.
            var foot = dt > 0 ? (at - _was) / dt : Vector3.zero;
            _was = at;
            // The walk cycle is fed the horse's pace plus the foot's own travel, so the legs step
            // at the speed the body is actually covering ground.
            f.OnFoot(at, new Vector2(pace + foot.x, foot.z), 0f, dt, ref _cycle, pre);

            var wither = Withers(f, side);
            var pommel = Pommel(f, side);

            // Both hands are on the horn from the start and stay there. The off hand
            // only runs forward to it as it finishes coming across, so the two move as
            // one shape and nothing appears to travel.
            float lock_ = Out(Seg(t, 0.50f, 0.66f));
            Hands(pre, offR, head: Vector3.Lerp(offR ? pre.handR : pre.handL, f.Hook, lock_),
                             rear: Vector3.Lerp(offR ? pre.handL : pre.handR, pommel, lock_));
            Reins(pre, offR, t > 0.66f);

            // Grounded, and nearly square while the bound is happening.
            if (t < 0.66f)
            {
                // These are re-captured every grounded frame, so the lerps from 0.66 start exactly
                // from the last grounded pose and nothing jumps at the handover.
                _plantedHip = pre.hip;
                _plantedR = pre.footR;
                _plantedL = pre.footL;
                return;
            }

            float foul = S(Seg(t, 0.66f, 0.78f));
            var screen = f.ScreenRight;
            var stood = spot + Vector3.up * (f.Standing - f.Px(2f));

            pre.hip = Vector3.Lerp(_plantedHip, stood, foul);
            pre.footR = Vector3.Lerp(_plantedR, spot + screen * f.Px(1.2f), foul);
            pre.footL = Vector3.Lerp(_plantedL, spot - screen * f.Px(1.2f), foul);
            pre.up = RiderFrame.Lean(Vector3.right, 12f * foul);

            // The off hand's run-forward only arrives as its foot leaves the ground, so
            // the two hands travel as one shape all the way up instead of the near one
            // standing off and the off one running after it.
            Hands(pre, offR, Vector3.Lerp(f.Hook, wither, S(Seg(t, 0.67f, 0.76f))), pommel);
            Reins(pre, offR, true);

            // Each stage returns early and the next overwrites what it needs, so later stages must
            // set every field they change. Anything left alone keeps the earlier stage's value.
            if (t < 0.78f) return;

            // ---- the body, over the cruppers first ------------------------------
            float arc = Seg(t, 0.78f, 1.10f);
            var top = f.Tack(new Vector3(-0.02f, 1.48f, side * 0.26f));      // clear of the bockle
            var fits = f.Tack(new Vector3(f.seat.seat.x, f.seat.seat.y + 0.04f, 0f));
            // Scaling by 1.05 lands the hip on fits at arc of about 0.952, which is t of about
            // 1.085, just before the seat takes over at 1.10.
            float c = Mathf.Min(1f, arc * 1.05f);
            // The remap eases out over the first half and in over the second, meeting at the half
            // mark, so the hip slows around the middle of its path.
            pre.hip = Bez(stood, top, fits, c < 0.5f ? Out(c * 2f) * 0.5f : 0.5f + In((c - 0.5f) * 2f) * 0.5f);

            // Leant out past the fence, straightening as the body comes back over its
            // feet; the head rides on it until it comes level.
            pre.up = RiderFrame.Lean(Vector3.right + RiderFrame.Dir(-side * 90f) * 0.3f,
                                     Mathf.Lerp(12f, 8f, arc) + 34f * Bump(arc));
            pre.face = -side * 28f * Bump(arc);
            pre.look = -side * 20f * Bump(arc);
            pre.nod = 10f * Bump(arc);

            // ---- the legs --------------------------------------------------------
            // The near one goes first and stays over her back all through it, coming
            // down alongside the ribs; the off one stays clear until it too has to come
            // over, and only then does it pass her - nothing goes through her body.
            var nearSeat = side >= 0 ? screen * f.Px(1.2f) + spot : spot - screen * f.Px(1.2f);
            var offSeat = side >= 0 ? spot - screen * f.Px(1.2f) : screen * f.Px(1.2f) + spot;

            // SwingFoot returns a reference into pre, so assigning swing writes the pose's foot
            // directly.
            ref var swing = ref SwingFoot(pre, side);
            var swingAt = pre.hip;
            // The offsets are measured from the hip. The first is taken from stood and the last
            // from fits, which are where the hip starts and ends this arc.
            swing = swingAt + ThroughEven(S(arc),
                nearSeat - stood,
                f.Own(new Vector3(-0.3f, -0.3f, side * 0.16f)),
                f.Own(new Vector3(-0.42f, 0.08f, -side * 0.20f)),
                f.Own(new Vector3(-0.3f, -0.1f, -side * 0.46f)),
                f.Tack(new Vector3(-0.06f, 0.62f, -side * 0.30f)) - fits);

            ref var near = ref NearFoot(pre, side);
            var nearAt = pre.hip;
            near = nearAt + Bez3(
                offSeat - stood,
                f.Own(new Vector3(-0.26f, -0.38f, side * 0.26f)),
                f.Own(new Vector3(-0.12f, -0.44f, side * 0.30f)),
                f.Tack(new Vector3(0.04f, 0.58f, side * 0.32f)) - fits, S(arc));

            Legs(pre, side, 1f, 1f);
            Hints(pre, side, Vector3.down * 0.5f + Vector3.left * 0.5f, Vector3.down * 0.7f + Vector3.left * 0.3f);
            Toes(pre, side, -30f, -30f);

            pre.ground = false;
            // The seated value ramps up over 0.95 to 1.10 and reaches 1 exactly as the next stage
            // begins.
            pre.seated = S(Seg(t, 0.95f, 1.10f));

            if (t < 1.10f) return;

            // ---- across, down, and home ------------------------------------------
            // The slump and the cross-over are over before the reins are thought about:
            // the horn is taken first, so her head starts coming up on its own and the
            // hand never has nothing to lean on.
            float settle = Seg(t, 1.10f, 1.32f);
            // The hip reaches seated.hip by 1.18. A dip of 2.2 px, shaped by Bump over 1.10 to
            // 1.32, is then added on top.
            pre.hip = Vector3.Lerp(fits, seated.hip, Out(Seg(t, 1.10f, 1.18f)))
                      + Vector3.up * (-f.Px(2.2f) * Bump(settle));
            pre.up = RiderFrame.Lean(Vector3.right,
                18f * Bump(Seg(t, 1.10f, 1.24f)) - 5f * Bump(Seg(t, 1.22f, 1.40f))
                + Mathf.Lerp(8f, 0f, Seg(t, 1.10f, 1.16f)));
            pre.give = -f.Px(1.5f) * Bump(Seg(t, 1.12f, 1.32f));
            pre.face = 0;
            pre.look = 0;
            pre.nod = 6f * Bump(Seg(t, 1.12f, 1.30f));

            var takenRear = offR ? seated.handR : seated.handL;
            var takenNear = offR ? seated.handL : seated.handR;
            // This is the midpoint between the two seated hands, where both pass before parting to
            // their own places at 1.34 to 1.44.
            var held = Vector3.Lerp(takenRear, takenNear, 0.5f);
            Hands(pre, offR,
                head: Vector3.Lerp(Vector3.Lerp(wither, held, S(Seg(t, 1.18f, 1.30f))),
                                  takenRear, S(Seg(t, 1.34f, 1.44f))),
                // Run on off the pommel, to where it opens, so it does not fly over her
                // withers from the side it started on.
                rear: Vector3.Lerp(Vector3.Lerp(pommel, held + (takenNear - takenRear).normalized * f.Own(0.015f), S(Seg(t, 1.20f, 1.32f))),
                                   takenNear, S(Seg(t, 1.34f, 1.44f))));
            // From 1.32 on, both reins are forced on, whatever Reins set above.
            if (t > 1.32f) { pre.reinR = pre.reinL = true; }

            // ---- and the iron ------------------------------------------------------
            // Slipped past the fillet, not raised over the iron: over it would mean
            // through it. She always lifts the leg that is nearest her own side, so the
            // off foot stays where it already is and the body goes over to meet it.
            float slip = Mathf.Sin((t - 1.10f) * 11f) * Mathf.Exp(-(t - 1.10f) * 5f);
            // This is a decaying sine that is zero at 1.10. For example, at t of 1.24, sin(1.54)
            // is about 1.0 and exp(-0.7) is about 0.50, so the foot is pushed by about 0.025 Own
            // units.
            var roomForFoot = f.Own(0.05f) * slip;
            var offAt = f.Tack(new Vector3(0.04f + roomForFoot, 0.58f, side * 0.32f));
            var nearAtIron = f.Tack(new Vector3(-0.06f - roomForFoot, 0.62f, -side * 0.30f));

            // The right foot always takes IronFoot(-1) and the left IronFoot(1), whatever the
            // side. The two run one after the other: right over 1.42 to 1.54, left over 1.54 to
            // 1.66.
            pre.footR = Vector3.Lerp(side < 0 ? offAt : nearAtIron, f.IronFoot(-1), S(Seg(t, 1.42f, 1.54f)));
            pre.footL = Vector3.Lerp(side < 0 ? nearAtIron : offAt, f.IronFoot(1), S(Seg(t, 1.54f, 1.66f)));
            // She drops onto each metal in turn and stops there: her weight takes it.
            pre.ironR = t > 1.54f;
            // Each iron flag turns on only when that foot's lerp has finished.
            pre.ironL = t > 1.66f;
            pre.toeR = t > 1.54f ? 12f : -25f;
            pre.toeL = t > 1.66f ? 12f : -25f;
            pre.hintR = pre.hintL = Vector3.right;
            pre.overR = pre.overL = false;
            pre.seated = 1f;

            // And into the seat, knees back under her, which is what she does after.
            var fr = pre.footR;
            var fl = pre.footL;
            // Here into is the same object as a. This works because RiderPose.Lerp reads each
            // field before writing it.
            RiderPose.Lerp(pre, seated, S(Seg(t, 1.6f, 1.85f)), pre);
            pre.footR = fr;
            pre.footL = fl;
        }
    }

    /// The morning's mount, reversed cleanly. Both legs come up together so there is
    /// nothing to cross, and the way home gets the whole length.
    public sealed class HaltDismount : RiderAct
    {
        const float Start = 0.70f;

        float _cycle;
        readonly RiderPose _stand = new RiderPose();

        //   02   Stirrup    the foot moves at all
        //   15   Grab       the near metal leaves the bottom
        //   30   Strain     out of the stirrup
        //   60   Swing      down, both legs coming together
        //   90   Slide      over the croup, weight loading
        //  122   Land       down and compressing
        static readonly (float time, string cue, float gain)[] Heard =
        {
            (0.72f - Start, "Stirrup", 0.6f), (0.85f - Start, "Grab", 0.6f),
            (1.00f - Start, "Strain", 0.8f),  (1.30f - Start, "Swing", 0.8f),
            (1.60f - Start, "Slide", 0.9f),   (1.92f - Start, "Land", 0.7f),
        };
        public override (float t, string key, float vol)[] Cues => Heard;
        public override float Length => 1.55f;
        /// <summary>
        /// Unlike VaultMount, this is given as a local value. It equals 1.14 absolute, the end of
        /// the raise and of the first early return.
        /// </summary>
        public override float Commit => 0.44f;
        public HaltDismount(int side) : base(side) { }

        // Only while the foot is on the ground getting out and the body is still going
        // over the back; the way home leaves it clear from the start.
        public override float Weight
        {
            // The weight rises over 1.20 to 1.50 and falls over 1.70 to 2.00. It is zero before
            // 1.20 and after 2.00, and it is at full only between 1.50 and 1.70.
            get { float t = this.t + Start; return S(Seg(t, 1.20f, 1.50f)) * (1f - S(Seg(t, 1.70f, 2.00f))); }
        }

        // Where the foot is until the swing finds it.
        public static Vector3 Landing(in RiderFrame f, int side)
        {
            var eye = side >= 0 ? f.seat.eyeFar : f.seat.eyeNear;
            return new Vector3(eye.x + 0.02f, 0, side * 0.58f);
        }

        public override void Pose(in RiderFrame f, RiderPose seated, RiderPose into, float dt)
        {
            float t = this.t + Start;
            int side = this.side;
            float turnAway = -side * 90f;
            bool offR = side < 0;
            var pre = into;
            var landing = Landing(f, side) + f.Ground;
            // Each frame starts from the seated pose, so any field a stage leaves alone stays
            // seated.
            pre.Set(seated);

            var wither = Withers(f, side);
            var pommel = Pommel(f, -side);

            // ---- on the stirrup, in the seat ---------------------------------------
            float sink = Seg(t, Start, 0.90f);
            var dip = f.Own(new Vector3(0.03f, -0.04f, 0f)) * S(sink);
            pre.footR = seated.footR + dip;
            pre.footL = seated.footL + dip;
            // Both irons are released together at 0.76, while the seated stage is still running.
            pre.ironR = t < 0.76f;
            pre.ironL = t < 0.76f;
            pre.toeR = pre.toeL = Mathf.Lerp(14f, -20f, S(sink));

            var take = offR ? seated.handR : seated.handL;
            var hold = offR ? seated.handL : seated.handR;
            // Off the pommel first, up to the centre, then up to the withers: two steps,
            // not one reach across a body that is still leaning.
            var held = take + (hold - take).normalized * f.Own(0.015f);
            Hands(pre, offR,
                  head: Vector3.Lerp(take, wither, S(Seg(t, 0.80f, 0.94f))),
                  rear: Vector3.Lerp(Vector3.Lerp(hold, held, S(Seg(t, Start, 0.78f))), pommel, S(Seg(t, 0.80f, 0.98f))));
            if (t > 0.78f) Reins(pre, offR, true); else { pre.reinR = pre.reinL = true; }

            // ---- the feet come out together ----------------------------------------
            float raise = S(Seg(t, 0.92f, 1.14f));
            // Both legs back where it began in the riding, so they finish aligned
            // exactly - the peak at a unit, which the down leg came back down onto.
            var down = f.Tack(new Vector3(f.seat.seat.x + 0.02f, f.seat.seat.y + 0.09f, 0f));
            pre.hip = Vector3.Lerp(seated.hip, down, raise);
            // The feet are carried by the same offset as the hip, so they keep their place
            // relative to the body while it rises.
            pre.footR += pre.hip - seated.hip;
            pre.footL += pre.hip - seated.hip;
            pre.up = RiderFrame.Lean(Vector3.right, 22f * raise);
            // Nothing off the soil yet, so what is on it goes on the reins.
            pre.hintR = pre.hintL = Vector3.right;

            if (t < 1.14f) return;

            // ---- over the back and down to the ground, together ---------------------
            float arc = Seg(t, 1.14f, 1.56f);
            // The near leg rides over the croup while the other stays on the metal.
            var nearFoot = (side < 0 ? seated.footL : seated.footR) + dip + (down - seated.hip);
            var peak = f.Tack(new Vector3(f.seat.seat.x + 0.03f, f.seat.seat.y + 0.07f, side * 0.20f));
            pre.hip = Vector3.Lerp(down, peak, S(arc));
            SwingFoot(pre, side) = pre.hip + ThroughEven(S(arc),
                nearFoot - down,
                f.Own(new Vector3(-0.26f, -0.18f, -side * 0.30f)),
                f.Own(new Vector3(-0.42f, 0.10f, -side * 0.12f)),
                f.Own(new Vector3(-0.34f, -0.04f, side * 0.10f)),
                f.Tack(new Vector3(-0.08f, 0.70f, side * 0.31f)) - peak);
            // The over flag is on only for the middle of the arc, from 0.20 to 0.85.
            Over(pre, side, arc > 0.20f && arc < 0.85f);

            // Leant off the back end, the head following it round and up onto her feet.
            pre.face = Mathf.LerpAngle(0, turnAway, S(Seg(t, 1.20f, 1.52f)));
            pre.look = Mathf.LerpAngle(0, turnAway, S(Seg(t, 1.24f, 1.56f)));
            pre.up = RiderFrame.Lean(RiderFrame.Dir(pre.face), Mathf.Lerp(22f, 30f, S(arc)));
            var far = (offR ? seated.footR : seated.footL) + dip + (down - seated.hip);
            NearFoot(pre, side) = Vector3.Lerp(far,
                f.Tack(new Vector3(0.08f, 0.66f, side * 0.33f)), S(arc));
            Hints(pre, side, Vector3.right, Vector3.down * 0.6f + Vector3.left * 0.4f);
            pre.seated = 1f - S(Seg(t, 1.30f, 1.60f));

            if (t < 1.56f) return;

            // ---- on the ground -----------------------------------------------------
            float land = Seg(t, 1.56f, 1.92f);
            var screen = f.ScreenRight;
            var outR = landing + screen * f.Px(1.9f);
            var outL = landing - screen * f.Px(1.9f);
            var feetR = f.Tack(new Vector3(-0.08f, 0.70f, side * 0.31f));
            var feetL = f.Tack(new Vector3(0.08f, 0.66f, side * 0.33f));
            pre.hip = Vector3.Lerp(peak, landing + Vector3.up * f.Standing, In(land));
            // Crossing now rather than hitching two steps in, which is the tell of a
            // reach and not a walk. Both feet move off the spots she left them on.
            float step = In(Seg(t, 1.56f, 1.86f));
            var feetNow = Vector3.Lerp(feetR, side < 0 ? outL : outR, step);
            var feetNear = Vector3.Lerp(feetL, side < 0 ? outR : outL, step);
            SwingFoot(pre, side) = feetNow;
            NearFoot(pre, side) = feetNear;
            pre.up = RiderFrame.Lean(RiderFrame.Dir(turnAway), Mathf.Lerp(30f, 6f, S(land)));
            Legs(pre, side, t < 1.86f ? 1 : 0, t < 1.86f ? 1 : 0);
            pre.toeL = pre.toeR = Mathf.Lerp(-20f, 0f, step);

            // Lets go as it finishes, so the body is not being held as it lands.
            var letGo = S(Seg(t, 1.74f, 2.0f));
            // The standing pose is written into _stand rather than pre, so its hands can be
            // blended in while the rest of pre stays as set here. The field is reused every frame.
            f.OnFoot(landing, Vector2.zero, turnAway, dt, ref _cycle, _stand);
            pre.handR = Vector3.Lerp(pre.handR, _stand.handR, letGo);
            pre.handL = Vector3.Lerp(pre.handL, _stand.handL, letGo);

            Reins(pre, offR, true);
            pre.ground = t > 1.86f;
            pre.seated = 0;
            pre.overL = pre.overR = false;
            if (t < 1.92f) return;

            float settle = Seg(t, 1.92f, 2.25f);
            pre.hip = Vector3.up * (f.Standing - f.Px(2f) * Bump(settle)) + landing;
            pre.up = RiderFrame.Lean(RiderFrame.Dir(turnAway), 6f * (1f - S(settle)) + 8f * Bump(settle));
            // The final settle pins each foot to its spot, 1.9 px either side of the landing.
            pre.footR = outR;
            pre.footL = outL;
        }
    }

    /// The near side off the horn at a walk: one step out and her hand off.
    public sealed class LeapOff : RiderAct
    {
        const float Start = 0.60f;

        //   02   Stirrup    the foot moves on the horn
        //   06   Grab       the hand off the metal
        //   25   Swing      foot out, hips dropping
        //   42   Strain     weight off it to land
        static readonly (float time, string cue, float gain)[] Heard =
        {
            (0.62f - Start, "Stirrup", 0.7f), (0.66f - Start, "Grab", 0.5f),
            (0.85f - Start, "Swing", 0.9f),   (1.02f - Start, "Strain", 0.7f),
        };
        public override (float t, string key, float vol)[] Cues => Heard;
        /// <summary>
        /// This is 0.46 local, ending at 1.06 absolute, which is where the final hand drop
        /// finishes.
        /// </summary>
        public override float Length => 1.06f - Start;
        /// <summary>
        /// This is 0.16 local, which is 0.76 absolute: the moment the drop begins.
        /// </summary>
        public override float Commit => 0.76f - Start;
        public LeapOff(int side) : base(side) { }

        /// <summary>
        /// The weight only rises, over 0.85 to 1.00, and stays at 1 to the end.
        /// </summary>
        public override float Weight => S(Seg(t + Start, 0.85f, 1.00f));

        public override void Pose(in RiderFrame f, RiderPose seated, RiderPose into, float dt)
        {
            float t = this.t + Start;
            int side = this.side;
            float turnAway = -side * 90f;
            bool offR = side < 0;
            var pre = into;
            pre.Set(seated);

            var wither = Withers(f, side);
            var pommel = Pommel(f, -side);

            // Still in the seat, the foot simply moves on the iron so the hand can go
            // back up it, and then both come back together.
            float sink = Seg(t, Start, 0.76f);
            var dip = f.Own(new Vector3(0.05f * Bump(sink) + 0.02f * S(sink), -0.05f * S(sink), 0f));
            pre.footR = seated.footR + dip;
            pre.footL = seated.footL + dip;
            // The irons are released at 0.62, and the reins follow at 0.68.
            pre.ironR = pre.ironL = t < 0.62f;
            pre.toeR = pre.toeL = Mathf.Lerp(14f, -20f, S(sink));

            Hands(pre, offR, Vector3.Lerp(offR ? seated.handR : seated.handL, wither, S(Seg(t, 0.62f, 0.76f))),
                             Vector3.Lerp(offR ? seated.handL : seated.handR, pommel, S(Seg(t, 0.64f, 0.78f))));
            pre.reinR = pre.reinL = t < 0.68f;
            pre.hintR = pre.hintL = Vector3.right;

            float drop = Seg(t, 0.76f, 1.0f);
            var down = f.Tack(new Vector3(f.seat.seat.x + 0.03f, f.seat.seat.y + 0.08f, side * 0.19f));
            pre.hip = Vector3.Lerp(seated.hip, down, S(drop));

            var far = (side < 0 ? seated.footL : seated.footR) + dip;
            // As in the halt, the first offset is from the seated hip and the last from down,
            // matching the hip's start and end.
            SwingFoot(pre, side) = pre.hip + ThroughEven(S(drop),
                far - seated.hip,
                f.Own(new Vector3(-0.26f, -0.18f, -side * 0.30f)),
                f.Own(new Vector3(-0.42f, 0.10f, -side * 0.12f)),
                f.Own(new Vector3(-0.34f, -0.04f, side * 0.10f)),
                f.Tack(new Vector3(-0.06f, 0.70f, side * 0.31f)) - down);
            Over(pre, side, drop > 0.2f && drop < 0.85f);

            var near = (side < 0 ? seated.footR : seated.footL) + dip;
            NearFoot(pre, side) = Vector3.Lerp(near,
                f.Tack(new Vector3(0.08f, 0.66f, side * 0.33f)), S(drop));

            // The head turns only part of the way. For side 1, turnAway is -90, so the face ends
            // at -67.5 and the eyes at -45.
            pre.face = Mathf.LerpAngle(0, turnAway * 0.75f, S(Seg(t, 0.80f, 1.0f)));
            pre.look = Mathf.LerpAngle(0, turnAway * 0.5f, S(Seg(t, 0.84f, 1.0f)));
            pre.up = RiderFrame.Lean(RiderFrame.Dir(pre.face), 18f * S(Seg(t, 0.7f, 0.9f)));
            Hints(pre, side, Vector3.right, Vector3.down * 0.6f + Vector3.left * 0.4f);
            pre.seated = 1f - S(Seg(t, 0.85f, 1.05f));

            // This extra drop of up to 1.5 px runs only over 1.00 to 1.06, the last slice of the
            // act.
            var down2 = Vector3.down * f.Px(1.5f) * Seg(t, 1.00f, 1.06f);
            pre.handR += down2;
            pre.handL += down2;
        }
    }
}
