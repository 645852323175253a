/*
 * Plays a rider mounting from the ground on either side, authored on one timeline that starts
 * partway in. Each Pose call rebuilds the whole pose from t, so frames can be skipped or repeated.
 * The pose is built in three nested stages, each returning early if its start time has not been
 * reached: stirrup and hops up to the saddle, the leg swinging over, and the feet and reins being
 * taken. The cue times and timing properties are the same authored times minus Start, so they
 * share the play-time scale of t.
 */
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// Mounting from standing. The rider sets the near foot in the stirrup, hops on
    /// the other foot, swings it over the horse and settles in the saddle.
    /// Works from either side: new StandMount(side, spot) where side is +1/-1.
    /// </summary>
    public sealed class StandMount : RiderAct
    {
        /// <summary>
        /// Authored time e = t + Start, so t = 0 is e = 0.8 and Length 2.34 ends at e = 3.14, where
        /// the final blend to the seated pose completes.
        /// </summary>
        private const float Start = 0.8f; // first leg step, skipping the wind-up
        private readonly Vector3 _spot;
        private float _cycle;

        public StandMount(int side, Vector3 spot) : base(side)
        {
            // Only the horizontal spot is kept; height comes from f.Ground on each frame.
            _spot = new Vector3(spot.x, 0f, spot.z);
        }

        /// <summary>
        /// Sorted by time. For example, "Strain" at 1.95 - 0.8 = 1.15 play-time falls while the hip
        /// is rising toward the saddle.
        /// </summary>
        private static readonly (float t, string key, float vol)[] Heard =
        {
            (0.95f - Start, "Grab",    0.6f),
            (1.25f - Start, "Stirrup", 0.9f),
            (1.5f - Start,  "Hop",     0.5f),
            (1.72f - Start, "Hop",     0.5f),
            (1.95f - Start, "Strain",  1.0f),
            (2.35f - Start, "Swing",   0.8f),
            (2.68f - Start, "Sit",     0.9f),
            (2.78f - Start, "Stirrup", 0.6f),
        };
        public override (float t, string key, float vol)[] Cues => Heard;

        public override float Length => 2.34f;
        /// <summary>
        /// Commit is e = 1.84, the instant the hops end and the hip starts toward the seat.
        /// </summary>
        public override float Commit => 1.84f - Start;
        public override float Control => 2.62f - Start;
        /// <summary>Back in the saddle — weight settled in, reins and both feet taken.</summary>
        public override float SitAt => 2.66f - Start;

        public override float Weight
        {
            get
            {
                float e = t + Start;
                // Rises over e 1.84–2.05 and falls over e 2.3–2.9, so the weight is full only
                // between about 2.05 and 2.3.
                return S(Seg(e, 2.04f - 0.2f, 2.25f - 0.2f)) * (1f - S(Seg(e, 2.5f - 0.2f, 3.1f - 0.2f)));
            }
        }

        public override void Pose(in RiderFrame f, RiderPose seated, RiderPose into, float dt)
        {
            float e = t + Start;
            int s = side;
            float heading = -s * 90f; // face across the horse
            bool headR = s < 0;

            // ---- On your side of the horse, facing across it
            Vector3 ground = _spot + f.Ground;
            // _cycle is carried across calls by ref, so one instance should be posed by only one
            // rider.
            f.OnFoot(ground, Vector2.zero, heading, dt, ref _cycle, into, 0f);
            Vector3 screenRight = f.ScreenRight;

            Vector3 near = ground - screenRight * f.Px(1.9f);
            Vector3 far = ground + screenRight * f.Px(1.9f);
            Vector3 withers = Withers(f, s);
            Vector3 pommel = Pommel(f, s);
            Vector3 across = Pommel(f, -s);

            // Grip hand reaches f.Hook by e 1.02, then moves to the withers over e 1.04–1.14. The
            // reins count as held from e 1.02.
            Vector3 grabHand = Vector3.Lerp(Vector3.Lerp(headR ? into.handR : into.handL,
                f.Hook, Out(Seg(e, Start, 1.02f))), withers, S(Seg(e, 1.04f, 1.14f)));
            Vector3 otherHand = Vector3.Lerp(headR ? into.handL : into.handR, pommel, Out(Seg(e, 0.88f, 1.08f)));

            into.footR = (s < 0) ? near : far;
            into.footL = (s < 0) ? far : near;
            Reins(into, headR, e > 1.02f);

            // Near foot up into the iron
            Vector3 iron = f.IronFoot(s);
            float swing = Seg(e, 1.05f, 1.4f);
            // Catmull–Rom path from the ground spot through two raised points into the iron. Out()
            // front-loads the motion, so at t = 0.5 (e = 1.3) swing = 0.71 and the foot is already
            // well past two thirds of the way.
            Vector3 offFoot = Through(Out(swing), near,
                new Vector3(near.x - f.Own(0.03f), iron.y * 0.6f, Mathf.Lerp(near.z, iron.z, 0.3f)),
                new Vector3(iron.x - f.Own(0.02f), iron.y + f.Own(0.08f), Mathf.Lerp(near.z, iron.z, 0.75f)),
                iron);

            // Level then spring
            float settle = f.Px(1f) * Bump(swing);
            Vector3 hip = ground + Vector3.up * (f.Standing - settle);
            float lift = 6f * S(Seg(e, Start, 1.05f)) + 6f * S(swing);

            // Two hops on the other foot
            float leg = Seg(e, 1.4f, 1.84f) * 2f;
            // Two full sine periods over e 1.4–1.84, the second 1.2 times larger. Each dips first:
            // at leg = 0.25 the hip is a full dip below standing, and at leg = 0.75 it is the same
            // height above.
            float hop = leg > 0f && leg < 2f ? -Mathf.Sin(leg * Mathf.PI * 2f) * f.Px(1.6f) * (leg < 1f ? 1f : 1.2f) : 0f;
            hip += Vector3.up * hop;
            // Only the upward part of each hop lifts the swing foot, scaled down so it trails the
            // hip.
            Vector3 swingPeak = far + Vector3.up * Mathf.Max(0f, hop) * 0.6f;

            // Into the saddle
            float via = Seg(e, 1.84f, 2.14f);
            // Lands on the mounting side of the seat, wide at s * 0.21. The later sit point at s *
            // 0.04 is nearer the middle.
            Vector3 seatTarget = f.Tack(new Vector3(f.seat.seat.x + 0.05f, f.seat.seat.y + 0.075f, s * 0.21f));
            Vector3 landBend = f.Own(Vector3.down * 0.46f + RiderFrame.Dir(heading + 180f) * 0.05f + Vector3.right * 0.04f);

            if (via > 0f)
            {
                Vector3 a = hip;
                // Quadratic Bezier from the hop hip to seatTarget, bending over a point at seat
                // height above the ground spot, so the hip rises before it crosses.
                hip = Bez(hip, new Vector3(ground.x, seatTarget.y + f.Own(0.06f), Mathf.Lerp(ground.z, seatTarget.z, 0.35f)), seatTarget, Out(via));
                lift = Mathf.Lerp(lift, 26f, S(via));
                // The swing foot is carried with the hip, its offset easing into the bent landing
                // pose by e 2.02.
                swingPeak = hip + Vector3.Lerp(swingPeak - a, landBend, Out(Seg(e, 1.84f, 2.02f)));
            }

            into.hip = hip;
            float stepLean = 7f * S(swing) * (1f - S(via));
            into.up = (RiderFrame.Lean(RiderFrame.Dir(heading), lift) + screenRight * Mathf.Sin(stepLean * Mathf.Deg2Rad)).normalized;
            into.nod = -8f * S(Seg(e, Start, 1f)) + 8f * S(Seg(e, 1.8f, 2.1f));

            Hands(into, headR, grabHand, otherHand);
            // Placed after the side-based feet above, overwriting the near foot with the stirrup
            // path.
            NearFoot(into, s) = offFoot;
            SwingFoot(into, s) = swingPeak;
            Legs(into, s, e > 1.07f ? 1f : 0f, e > 1.87f ? 1f : 0f);
            Irons(into, s, e > 1.4f, false);
            Toes(into, s, swing > 0.95f ? 10f : -25f * Bump(swing), e > 1.9f ? -30f : 0f);
            Hints(into, s, RiderFrame.Dir(heading + 180f) * 0.4f + Vector3.up * 0.6f, Vector3.down * 0.3f + RiderFrame.Dir(heading) * 0.5f);
            into.ground = e < 1.86f;

            // Before e 2.14 the pose is complete here. Each later stage overwrites what it needs
            // on top of this one.
            if (e < 2.14f) return;

            // ---- Last leg over into the saddle
            float d = Seg(e, 2.14f, 2.62f);
            Vector3 sit = f.Tack(new Vector3(f.seat.seat.x, f.seat.seat.y + 0.05f, s * 0.04f));
            into.hip = Vector3.Lerp(seatTarget, sit, S(d));
            // The foot arcs over the horse with even spacing, relative to the moving hip. At d = 1
            // the hip equals sit, so the foot ends exactly at the Tack point that the next stage
            // starts from.
            SwingFoot(into, s) = into.hip + ThroughEven(S(d), landBend,
                f.Own(new Vector3(-0.3f, -0.24f, s * 0.22f)),
                f.Own(new Vector3(-0.44f, 0.1f, -s * 0.12f)),
                f.Own(new Vector3(-0.32f, -0.06f, -s * 0.3f)),
                f.Tack(new Vector3(-0.1f, 0.74f, -s * 0.31f)) - sit);
            into.face = Mathf.LerpAngle(heading, 0f, S(Seg(e, 2.24f, 2.56f)));
            into.look = Mathf.LerpAngle(heading, 0f, S(Seg(e, 2.18f, 2.46f)));
            into.up = RiderFrame.Lean(RiderFrame.Dir(Mathf.LerpAngle(heading, 0f, S(d))), Mathf.Lerp(26f, 12f, S(d)));

            Hands(into, headR, withers, Vector3.Lerp(pommel, across, S(Seg(e, 2.3f, 2.5f))) + Vector3.up * f.Px(1.5f) * Bump(Seg(e, 2.3f, 2.5f)));
            Hints(into, s, Vector3.right + Vector3.up * 0.3f, Vector3.down * 0.4f + Vector3.left * 0.6f);
            Toes(into, s, 10f, -20f);
            // The over flag is true only mid-arc, for 0.15 < d < 0.8.
            Over(into, s, d > 0.15f && d < 0.8f);

            into.ground = false; into.seated = S(Seg(e, 2.36f, 2.8f));

            if (e < 2.62f) return;

            // ---- Feet to the irons, reins into both hands
            float ease = Seg(e, 2.62f, 2.98f);
            float press = -f.Px(1.6f) * Bump(Seg(e, 2.62f, 2.9f));
            into.hip = Vector3.Lerp(sit, seated.hip, S(ease)) + Vector3.up * press;
            float settled = Mathf.Lerp(12f, 0f, S(ease)) - 5f * Bump(Seg(e, 2.7f, 2.96f));
            into.up = RiderFrame.Lean(Vector3.right, settled);
            into.give = -f.Px(1f) * Bump(Seg(e, 2.66f, 2.88f));
            into.face = 0f;
            into.look = 0f;

            Vector3 iron2 = f.IronFoot(-s);
            // Same point the swing leg ended at, so the foot does not jump when this stage begins
            // at e 2.62.
            Vector3 far2 = f.Tack(new Vector3(-0.1f, 0.74f, -s * 0.31f));
            SwingFoot(into, s) = Bez(far2,
                iron2 + f.Own(new Vector3(0.05f, 0.03f, 0f)), iron2, S(Seg(e, 2.66f, 2.86f)));
            Irons(into, s, true, e > 2.86f);
            Toes(into, s, 12f, e > 2.86f ? 12f : -10f);

            Vector3 grabTarget = headR ? seated.handR : seated.handL;
            Vector3 restTarget = headR ? seated.handL : seated.handR;
            Vector3 middle = Vector3.Lerp(grabTarget, restTarget, 0.5f);
            Vector3 onWithers = Vector3.Lerp(Vector3.Lerp(headR ? into.handR : into.handL, middle, S(Seg(e, 2.66f, 2.84f))), grabTarget, S(Seg(e, 2.88f, 2.98f)));
            // The free hand pauses just off the midpoint, to the rest side, before both hands go
            // to their seated places over e 2.88–2.98.
            Vector3 offHand = Vector3.Lerp(Vector3.Lerp(headR ? into.handL : into.handR, middle + (restTarget - grabTarget).normalized * f.Own(0.015f), S(Seg(e, 2.7f, 2.86f))), restTarget, S(Seg(e, 2.88f, 2.98f)));

            Hands(into, headR, onWithers, offHand);
            if (e > 2.86f) into.reinR = into.reinL = true; // held at the end
            into.nod = 5f * Bump(Seg(e, 2.66f, 2.94f));
            Hints(into, s, Vector3.right, Vector3.right);
            into.overR = into.overL = false;
            into.seated = S(Seg(e, 2.36f, 2.8f));
            // Everything blends to rest except the feet.
            Vector3 holdR = into.footR, holdL = into.footL;
            // Writes the blend back into into, reaching seated fully at e 3.14, the end of Length.
            // The feet are restored afterwards so they stay where this motion placed them in the
            // irons.
            RiderPose.Lerp(into, seated, S(Seg(e, 2.9f, 3.14f)), into);
            into.footR = holdR;
            into.footL = holdL;
        }
    }
}
