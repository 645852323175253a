/*
 * Poses and draws a horse's four legs. For each leg it bends a chain of six joints in a flat
 * side-on plane so the chain reaches the gait's foot. It then carries 13 rest stations of the
 * limb's centreline along with those bones, measures a radius at each station and paints the bands
 * between stations onto a HorseLayer. Draw sets the order: Side decides whether the leg is near,
 * Place solves the joints and fills that leg's stations, then the layer is softened and Paint
 * coats each leg. Place solves a fore leg with a two-bone reach and a hind leg with a tilt search
 * through Bent and Fits. HeldSole and ReachFor map a LegPose's joint angles to its sole and back,
 * and Place blends such a pose in by its weight.
 */
using UnityEngine;

namespace Animals
{
    public static class HorseLegs
    {
        /// <summary>
        /// ThreadStatic fields run no initialiser on other threads, so each starts null on every
        /// thread; the lazy properties below allocate on first use, giving each thread its own
        /// scratch. Calls on one thread share it, so Stations and SoleOf read what the last Draw on
        /// that thread left.
        /// </summary>
        [System.ThreadStaticAttribute]
        private static Vector2[] _joints;

        [System.ThreadStaticAttribute]
        private static Vector2[] _rested;

        /// <summary>
        /// One set of front points for whichever leg Place is working on; it is overwritten for
        /// each leg and only read inside that call.
        /// </summary>
        [System.ThreadStaticAttribute]
        private static Vector3[] _fronts;

        /// <summary>
        /// Indexed by leg 0–3, each array holding 13 stations to match the station tables; legs 0
        /// and 1 are fore, 2 and 3 hind, and even legs sit at negative z.
        /// </summary>
        [System.ThreadStaticAttribute]
        private static Vector3[][] _middles;

        [System.ThreadStaticAttribute]
        private static float[][] _radii;

        /// <summary>
        /// Filled by Draw from Side before each Place, then read by Place for the pull strength and
        /// by Paint for shade and the near flag.
        /// </summary>
        [System.ThreadStaticAttribute]
        private static bool[] _near;

        /// <summary>
        /// The six current joints of the leg being placed: slot 0 is the shoulder point (fore) or
        /// hip, then elbow or stifle, knee or hock, fetlock, coronet, sole. Transformed treats
        /// slots b and b+1 as bone b.
        /// </summary>
        private static Vector2[] Joints
        {
            get { return _joints ?? (_joints = new Vector2[6]); }
        }

        private static Vector2[] Rested
        {
            get { return _rested ?? (_rested = new Vector2[6]); }
        }

        private static Vector3[] Fronts
        {
            get { return _fronts ?? (_fronts = new Vector3[13]); }
        }

        private static Vector3[][] Middles
        {
            get
            {
                return _middles ?? (_middles = new[]
                    { new Vector3[13], new Vector3[13], new Vector3[13], new Vector3[13] });
            }
        }

        private static float[][] Radii
        {
            get
            {
                return _radii ?? (_radii = new[] { new float[13], new float[13], new float[13], new float[13] });
            }
        }

        private static bool[] Near
        {
            get { return _near ?? (_near = new bool[4]); }
        }

        private const int Pulls = 2;

        /// <summary>
        /// Pull strength for a near leg; Side also uses it as the top of its skew ramp.
        /// </summary>
        private const float Pulled = 0.45f;

        /// <summary>
        /// Pull strength for a far leg.
        /// </summary>
        private const float FarPulled = 0.25f;

        /// <summary>
        /// Fraction of the full thigh-plus-gaskin length that the hind chain may span in Fits.
        /// </summary>
        private const float HindReaches = 0.93f;

        /// <summary>
        /// Largest angle, in degrees, allowed between hock→stifle and hock→fetlock.
        /// </summary>
        private const float MostHock = 162f;

        // Where a leg's sole lands with its stride absent.
        public static float RestX(bool fore)
        {
            // The rest soles sit at x 0.337 fore and -0.47 hind.
            return fore ? ForeSole.x : HindSole.x;
        }

        /// <summary>
        /// Thickening factor by station height; Mathf.Lerp clamps its t, so this is 1.15 at or
        /// below 0.15 and 1.05 at or above 0.45, e.g. 0.3 gives t 0.5 and 1.10.
        /// </summary>
        private static float Stout(float height)
        {
            return Mathf.Lerp(1.15f, 1.05f, (height - 0.15f) / 0.3f);
        }

        // Turned by `twist` about the ground normal before its strips are measured, so its silhouette and
        // its area both follow the gesture the barrel is actually in.
        public static void Draw(HorseLayer layer, HorseLook look, HorsePose pose, HorseGait gait, float bob,
            float scale, float twist = 0f, bool[] sides = null, LegPose[] held = null)
        {
            // Cosine and sine are taken once and handed to every Place, which turns each foot's
            // ground position by them.
            float c = Mathf.Cos(twist);
            float s = Mathf.Sin(twist);
            for (int leg = 0; leg < 4; leg++)
            {
                // Side runs before Place because Place reads Near[leg] when it pulls the layer.
                // With sides null nothing is kept between calls; when given, sides needs four
                // entries and is updated in place.
                Near[leg] = Side(layer, look, pose, leg, sides);
                // A null held gives each leg a default LegPose with weight 0, so no held pose is
                // blended and splay adds nothing; otherwise held needs four entries.
                Place(layer, look, pose, gait, leg, bob, scale, c, s, held == null ? new LegPose() : held[leg]);
            }
            // Softening comes after all four legs have pulled the layer and before any is painted;
            // Paint then reads the stations and radii that Place left in Middles and Radii.
            layer.Soften();
            for (int leg = 0; leg < 4; leg++)
            {
                Paint(layer, look, leg);
            }
        }

        /// <summary>
        /// Copies the leg's last placed stations into the caller's arrays starting at from, so
        /// those arrays need from+13 room. The radii are the rest thickness (deep times heaviness
        /// times Stout), not the layer-measured radii that Place stores.
        /// </summary>
        public static void Stations(int leg, HorseLook look, Vector3[] middles, float[] radii, int from)
        {
            bool fore = leg < 2;
            float[] at = fore ? ForeAt : HindAt;
            float[] deep = fore ? ForeDeep : HindDeep;
            // heavy 0 gives a factor of 1, heavy 1 gives 1.15.
            float heavy = 1f + look.heavy * 0.15f;
            for (int i = 0; i < at.Length; i++)
            {
                middles[from + i] = Middles[leg][i];
                radii[from + i] = deep[i] * heavy * Stout(at[i]);
            }
        }

        /// <summary>
        /// The same stations for an unposed leg: x from the Mid table, y the rest height, z the
        /// leg's side offset, with no spine transform or gait, and the same rest radii as Stations.
        /// </summary>
        public static void Standing(int leg, HorseLook look, Vector3[] middles, float[] radii, int from)
        {
            bool fore = leg < 2;
            float[] at = fore ? ForeAt : HindAt;
            float[] mid = fore ? ForeMid : HindMid;
            float[] deep = fore ? ForeDeep : HindDeep;
            float heavy = 1f + look.heavy * 0.15f;
            // Side offset: even legs on -z, odd legs on +z, 0.09 fore and 0.085 hind, scaled by
            // HorseModel.Width(look)/1.2.
            float across = (leg % 2 == 0 ? -1f : 1f) * (fore ? 0.09f : 0.085f) * HorseModel.Width(look) / 1.2f;
            for (int i = 0; i < at.Length; i++)
            {
                middles[from + i] = new Vector3(mid[i], at[i] + (at[i] > 0.4f ? 0f : 0f), across);
                radii[from + i] = deep[i] * heavy * Stout(at[i]);
            }
        }

        /// <summary>
        /// The bottom station (rest height 0) from the leg's last Place on this thread; it is zero
        /// until one has run.
        /// </summary>
        public static Vector3 SoleOf(int leg)
        {
            Vector3[] middles = Middles[leg];
            return middles[middles.Length - 1];
        }

        // One leg, placed with its strips ready for the two-pass carry. `own` blends in a pose the leg
        // is held to, by its weight.
        private static void Place(HorseLayer layer, HorseLook look, HorsePose pose, HorseGait gait, int leg,
            float bob, float scale, float c, float s, LegPose own)
        {
            bool fore = leg < 2;
            HorseGait.Foot lifting = gait.feet[leg];
            // Turned by the same twist as the barrel.
            lifting.at = new Vector2(lifting.at.x * c - lifting.at.y * s, lifting.at.x * s + lifting.at.y * c);
            float across = (leg % 2 == 0 ? -1f : 1f) * (fore ? 0.09f : 0.085f) * HorseModel.Width(look) / 1.2f;

            float cock = 0f;
            // Fold maps the foot's swing phase to 0–1; a negative swing gives no fold.
            float swing = lifting.swing >= 0f ? Fold(lifting.swing) : 0f;
            float blended = HorseGait.Smooth(gait.Blend);
            // folds is the extra bend in degrees, eased from the previous gait to the current one
            // by the smoothed blend; a fore foot at peak fold in a walk gives 45.
            float folds = swing * Mathf.Lerp(Folds(gait.was, fore), Folds(gait.gait, fore), blended);
            // brace turns the pastern: folds, plus 35° fore or 25° hind scaled by the fold (times
            // 1.4 in any gait but walk), less the late-swing flick. A walking fore leg at peak
            // fold gives 45 + 35 = 80.
            float brace = folds + swing * (fore ? 35f : 25f) *
                          Mathf.Lerp(Speedy(gait.was), Speedy(gait.gait), blended) - Flick(lifting.swing);

            Vector2 restSole = fore ? ForeSole : HindSole;
            Vector2 corner = fore ? ForeFetlock : HindFetlock;
            Vector2 point = fore ? ForeCoronet : HindCoronet;
            float root = fore ? ForeMid[0] : HindMid[0];
            // The target is the fetlock, not the sole. It is the foot's ground point plus the rest
            // fetlock-over-sole offset, raised by the foot's lift and lowered by bob, with the
            // foot's ground y becoming z, then mapped by HorseModel.Unspine; only its x and y are
            // kept.
            Vector2 ofSole = corner - restSole;
            Vector3 sole3 = HorseModel.Unspine(pose, new Vector3(lifting.at.x + ofSole.x,
                lifting.lift - bob + ofSole.y, lifting.at.y));
            Vector2 carried = new Vector2(sole3.x, sole3.y);

            // The pose's rock at the leg's top x adds to brace, fully at no fold and fading out as
            // the fold rises to 1.
            brace += HorseModel.Rock(pose, root) * (1f - swing);
            Vector2 up = Vector2.up * cock;
            if (fore)
            {
                // The shoulder swings about Blade by 40% of the elbow→target angle, capped at
                // ±14°, so tip is the moved elbow.
                float bend = Mathf.Clamp(Mathf.Atan2(carried.x - Elbow.x, Elbow.y + cock - carried.y) * Mathf.Rad2Deg * 0.4f, -14f, 14f);
                Vector2 blade = Blade + up;
                Vector2 tip = blade + Turn(Elbow + up - blade, bend);
                float upper = (Knee - Elbow).magnitude;
                float gaskin = (ForeFetlock - Knee).magnitude;
                float pastern = (point - corner).magnitude;

                // straight keeps the unclamped target for the column refit below, while Reach
                // clamps carried to what upper plus cannon can span.
                Vector2 straight = carried;
                Vector2 knee = Reach(tip, carried, upper, gaskin, out carried);
                // Folding swings the fetlock back about the knee by folds degrees, and the coronet
                // then hangs from it at the brace angle.
                carried = knee + Turn(carried - knee, -folds);
                Vector2 forward = carried + Turn(point - corner, -brace);

                // blending is 1 with no fold and reaches 0 at a fold of 0.2, so the column refit
                // only acts near zero fold; a fold of 0.1 gives 0.5.
                float blending = Mathf.Clamp01(1f - swing * 5f);
                Vector2 pull = straight + Turn(point - corner, -brace);
                // Refits the leg as one straight column from the elbow. The coronet goes at the
                // unclamped target, the fetlock where elbow→fetlock equals upper plus cannon and
                // fetlock→coronet equals the pastern, and the knee on that column at
                // upper/(upper+cannon) of the way.
                if (blending > 0f && Column(tip, pull, upper + gaskin, pastern, out Vector2 refit))
                {
                    knee = Vector2.Lerp(knee, tip + (refit - tip) * (upper / (upper + gaskin)), blending);
                    carried = Vector2.Lerp(carried, refit, blending);
                    forward = Vector2.Lerp(forward, pull, blending);
                }

                // Slot 0 is the Shoulder point swung about Blade by 60% of bend; the sole hangs
                // from the coronet at the same brace angle as the pastern.
                Set(blade + Turn(Shoulder + up - blade, bend * 0.6f), tip, knee, carried, forward,
                    forward + Turn(restSole - point, -brace));
                Rest(Shoulder + up, Elbow + up, Knee, ForeFetlock, ForeCoronet, ForeSole);
            }
            else
            {
                Vector2 hip = Hip + up;
                float thigh = (Stifle - Hip).magnitude;
                float shin = (Hock - Stifle).magnitude;

                // cannon is the fetlock→hock vector folded by folds degrees. Bent may tilt it and
                // may draw carried towards the hip through its ref parameters, so heel and the
                // slots below use the adjusted values.
                Vector2 cannon = Turn(Hock - HindFetlock, -folds);
                Vector2 bent = Bent(hip, ref carried, ref cannon, thigh, shin);
                Vector2 heel = carried + cannon;
                Vector2 forward = carried + Turn(point - corner, -brace);
                // Hind slots: hip, stifle, hock, fetlock, coronet, sole.
                Set(hip, bent, heel, carried, forward, forward + Turn(restSole - point, -brace));
                Rest(Hip + up, Stifle + up, Hock, HindFetlock, HindCoronet, HindSole);
            }

            // A held pose overwrites the solved joints, blended by its weight, before the stations
            // are carried.
            if (own.weight > 0f)
            {
                Held(fore, own, up);
            }

            float[] at = fore ? ForeAt : HindAt;
            float[] mid = fore ? ForeMid : HindMid;
            float[] deep = fore ? ForeDeep : HindDeep;
            float[] wide = fore ? ForeWide : HindWide;
            float[] tops = fore ? ForeTops : HindTops;
            float heavy = 1f + look.heavy * 0.15f;

            Vector3[] middles = Middles[leg];
            float[] radii = Radii[leg];
            // Each of the 13 stations is carried by the bone its rest height falls in. Above
            // tops[0] a station fades back to rest, fully at the top station; a fore station at
            // 0.67 goes (0.67-0.58)/(0.79-0.58) ≈ 0.43 of the way back.
            for (int i = 0; i < at.Length; i++)
            {
                Vector2 rest = new Vector2(mid[i], at[i] + (at[i] > 0.4f ? cock : 0f));
                Carry(rest, at[i], tops, out Vector2 now, out Vector2 forward);
                now = Vector2.Lerp(now, rest,
                    Mathf.Clamp01((at[i] - tops[0]) / (at[0] - tops[0])));
                forward = Vector2.Lerp(forward, Vector2.right, Mathf.Clamp01(
                    (at[i] - tops[0]) / (at[0] - tops[0]))).normalized;
                // splay pushes stations along z by the pose's weight, from nothing at tops[0] up
                // to the full splay at the sole.
                float pool = own.splay * own.weight *
                             Mathf.Clamp01((tops[0] - at[i]) / tops[0]);
                middles[i] = HorseModel.Spine(pose, new Vector3(now.x, now.y, across + pool));
                Fronts[i] = HorseModel.Spine(pose, new Vector3(
                    now.x + forward.x * deep[i], now.y + forward.y * deep[i], across + pool));

                if (own.weight > 0f)
                {
                    // With a held pose, a station whose placed y is under the smaller of its rest
                    // height and the mean of deep and wide is raised towards that level by the
                    // clamped weight.
                    float reach = Mathf.Min(at[i], (deep[i] + wide[i]) * 0.5f) - middles[i].y;
                    if (reach > 0f)
                    {
                        Vector3 lift = new Vector3(0f, reach * Mathf.Clamp01(own.weight), 0f);
                        middles[i] += lift;
                        Fronts[i] += lift;
                    }
                }
            }

            // Radii need every station placed first. The along direction is a central difference
            // of neighbours, one-sided at the two ends, and goes to layer.Across with the front
            // offset and the wide vector, both scaled by heaviness.
            for (int i = 0; i < at.Length; i++)
            {
                Vector3 along = middles[Mathf.Min(i + 1, at.Length - 1)] - middles[Mathf.Max(i - 1, 0)];
                float heaviness = heavy * Stout(at[i]);
                radii[i] = layer.Across(along, (Fronts[i] - middles[i]) * heaviness, new Vector3(0f, 0f, wide[i] * heaviness)) * scale;
            }

            // The pull runs from stations 1 and 2 at rest, mapped by Spine, to station 2 as
            // placed, and is stronger for near legs.
            Vector3 high = HorseModel.Spine(pose, new Vector3(mid[2], at[2] + cock, across));
            Vector3 behind = HorseModel.Spine(pose, new Vector3(mid[1], at[1] + cock, across));
            layer.Pull(behind, high, middles[2], 0.32f, Near[leg] ? Pulled : FarPulled, fore);
        }

        // Whether a leg is on the near side, from the depth of where it sits.
        private static bool Side(HorseLayer layer, HorseLook look, HorsePose pose, int leg, bool[] sides)
        {
            bool fore = leg < 2;
            float across = (leg % 2 == 0 ? -1f : 1f) * (fore ? 0.09f : 0.085f) * HorseModel.Width(look) / 1.2f;
            float height = fore ? ForeMid[2] : HindMid[2];
            // skew is how far the sideways unit axis reads in depth. worked is 1 while skew is at
            // most 0.15 and 0 from 0.45, easing between, so the station-2 x only sways phase while
            // skew is small.
            float skew = Mathf.Abs(layer.DepthOf(new Vector3(0f, 0f, 1f)));
            float worked = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, Pulled, skew));
            // phase is the depth of the side offset plus half the depth of the station-2 x,
            // weighted by worked; a negative phase counts as near.
            float phase = layer.DepthOf(new Vector3(0f, 0f, across)) +
                          layer.DepthOf(new Vector3(height, 0f, 0f)) * 0.5f * worked;
            if (Mathf.Abs(pose.fall) > 0.05f)
            {
                // Taken by how much the fall has commanded.
                float leaning = Mathf.Clamp01((Mathf.Abs(pose.fall) - 0.05f) / 0.3f);
                float hanging = layer.DepthOf(HorseModel.Spine(pose, new Vector3(height, 0.30f, across)))
                              - layer.DepthOf(HorseModel.Spine(pose, new Vector3(height, 0.72f, 0f)));
                phase = Mathf.Lerp(phase, hanging, leaning);
            }

            // Held to the previous call rather than re-read every frame, so a depth near zero does not
            // flip the side back and forth.
            bool on = sides != null ? sides[leg] : phase < 0f;
            // A near leg stays near until phase reaches 0.02, and a far leg turns near only below
            // -0.02. With sides null the seed is phase<0, so the result is simply phase<0.
            on = on ? phase < 0.02f : phase < -0.02f;
            if (sides != null)
            {
                sides[leg] = on;
            }
            return on;
        }

        // Coats the limb one drawn band per pair of strips.
        private static void Paint(HorseLayer layer, HorseLook look, int leg)
        {
            bool fore = leg < 2;
            bool near = Near[leg];
            float[] at = fore ? ForeAt : HindAt;
            Vector3[] middles = Middles[leg];
            float[] radii = Radii[leg];
            LegMark mark = look.Leg(leg);
            byte order = (byte)(10 + leg);
            float shade = near ? 0f : -0.06f;
            // Bands run from the bottom pair (stations 11–12) up to the top pair, each coloured by
            // the mid-height of its two stations; the last two flags mark the bottom band and the
            // top band.
            for (int i = at.Length - 2; i >= 0; i--)
            {
                Stuff stuff = Coloured(mark, fore, (at[i] + at[i + 1]) * 0.5f);
                // heat is 3 for bands starting at or above 0.5, else 2. Draw order is 10+leg, far
                // legs are 0.06 darker, and bands starting at or below 0.3 are 0.02 darker still.
                byte heat = at[i] >= 0.5f ? (byte)3 : (byte)2;
                layer.Limb(middles[i], middles[i + 1], radii[i], radii[i + 1], shade +
                    (at[i] <= 0.3f ? -0.02f : 0f), stuff, heat,
                    order, near, i == at.Length - 2, i == 0);
            }
        }

        /// <summary>
        /// Counter-clockwise rotation by degrees: Turn((1,0), 90) gives (0,1).
        /// </summary>
        private static Vector2 Turn(Vector2 v, float degrees)
        {
            float turns = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(turns);
            float s = Mathf.Sin(turns);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        // Where the sole of a leg held at these joint angles ends up.
        public static Vector2 HeldSole(bool fore, float swing, float mid, float hock, float fetlock)
        {
            // Angles are relative. The fore knee bone turns by swing, the cannon by swing-mid, and
            // pastern and hoof by cannon-fetlock, chaining from Elbow, so all zeros give ForeSole;
            // the hind chain adds hock to the cannon and starts from Hip.
            if (fore)
            {
                float cannon = swing - mid;
                float pastern = cannon - fetlock;
                return Elbow + Turn(Knee - Elbow, swing) + Turn(ForeFetlock - Knee, cannon) +
                       Turn(ForeCoronet - ForeFetlock, pastern) + Turn(ForeSole - ForeCoronet, pastern);
            }

            float gaskin = swing - mid;
            float cannonH = gaskin + hock;
            float pasternH = cannonH - fetlock;
            return Hip + Turn(Stifle - Hip, swing) + Turn(Hock - Stifle, gaskin) +
                   Turn(HindFetlock - Hock, cannonH) + Turn(HindCoronet - HindFetlock, pasternH) +
                   Turn(HindSole - HindCoronet, pasternH);
        }

        // The angles one held leg needs to put its sole at `sole`. Fore: solved directly. Hind: a few
        // damped least-squares steps over the thigh and stifle angles.
        public static void ReachFor(bool fore, Vector2 sole, float pitch, ref LegPose pose)
        {
            if (fore)
            {
                // pastern is the hoof's absolute angle, set to -pitch; wanted is then the fetlock
                // that puts the sole at sole, and Reach bends elbow–knee–fetlock towards it.
                float pastern = -pitch;
                Vector2 wanted = sole - Turn(ForeSole - ForeFetlock, pastern);
                float bone = (Knee - Elbow).magnitude;
                float cannon = (ForeFetlock - Knee).magnitude;
                Vector2 now = Reach(Elbow, wanted, bone, cannon, out Vector2 fetlock);
                // swing and the cannon's absolute turn shin are read off the solved bones, so mid
                // = swing - shin.
                pose.swing = Vector2.SignedAngle(Knee - Elbow, now - Elbow);
                float shin = Vector2.SignedAngle(ForeFetlock - Knee, fetlock - now);
                pose.mid = pose.swing - shin;
                // A mid below -2 is held at -2, and the whole fixed chain is swung to aim at
                // wanted instead.
                if (pose.mid < -2f)
                {
                    Vector2 straight = Knee - Elbow + Turn(ForeFetlock - Knee, 2f);
                    pose.swing = Vector2.SignedAngle(straight, wanted - Elbow);
                    pose.mid = -2f;
                    shin = pose.swing + 2f;
                }

                // fetlock is the cannon angle minus the pastern angle, clamped to -30..100.
                pose.fetlock = Mathf.Clamp(shin - pastern, -30f, 100f);
                return;
            }

            // Hind starts from the given pose, with mid floored at 0 and the hock tied to mid.
            float swingL = pose.swing;
            float midL = Mathf.Max(0f, pose.mid);
            // Each step takes a finite-difference Jacobian J from 0.5° probes (times 2 gives per
            // degree), solves (J Jᵀ + 1e-5 I) v = off, and steps by Jᵀ v. It stops when within
            // 1e-4 of the target or when the system is singular.
            for (int step = 0; step < 12; step++)
            {
                Vector2 now = HindHeld(swingL, midL, pitch);
                Vector2 off = sole - now;
                if (off.sqrMagnitude < 1e-08f)
                {
                    break;
                }

                Vector2 dSwing = (HindHeld(swingL + 0.5f, midL, pitch) - now) * 2f;
                Vector2 dMid = (HindHeld(swingL, midL + 0.5f, pitch) - now) * 2f;
                float m00 = dSwing.x * dSwing.x + dMid.x * dMid.x + 1e-05f;
                float m01 = dSwing.x * dSwing.y + dMid.x * dMid.y;
                float m11 = dSwing.y * dSwing.y + dMid.y * dMid.y + 1e-05f;
                float det = m00 * m11 - m01 * m01;
                if (Mathf.Abs(det) < 1e-12f)
                {
                    break;
                }

                float x = (m11 * off.x - m01 * off.y) / det;
                float y = (m00 * off.y - m01 * off.x) / det;
                float dS = dSwing.x * x + dSwing.y * y;
                float dM = dMid.x * x + dMid.y * y;
                // The larger component is scaled to at most 12°, so (24, 6) becomes (12, 3); the
                // angles are then clamped to swing -40..95 and mid 0..135.
                float limit = Mathf.Max(Mathf.Abs(dS), Mathf.Abs(dM));
                if (limit > 12f)
                {
                    dS *= 12f / limit;
                    dM *= 12f / limit;
                }

                swingL = Mathf.Clamp(swingL + dS, -40f, 95f);
                midL = Mathf.Clamp(midL + dM, 0f, 135f);
            }

            // Hock equals mid and fetlock follows swing+pitch as in HindHeld, so the returned pose
            // lands where the loop measured.
            pose.swing = swingL;
            pose.mid = midL;
            pose.hock = midL;
            pose.fetlock = Mathf.Clamp(swingL + pitch, -30f, 100f);
        }

        /// <summary>
        /// The hind sole with the hock tied to stifle and the fetlock to thigh+pitch: the two-angle
        /// model that ReachFor searches.
        /// </summary>
        private static Vector2 HindHeld(float thigh, float stifle, float pitch)
        {
            return HeldSole(false, thigh, stifle, stifle, Mathf.Clamp(thigh + pitch, -30f, 100f));
        }

        // One carried leg held to its own pose, blended with wherever the gait has it by `weight`.
        private static void Held(bool fore, LegPose own, Vector2 up)
        {
            // Forward kinematics of own into the six slots: the fore leg turns slot 0 about Blade
            // by 30% of swing, and the hind leg's slot 0 is the hip.
            Vector2 blade, elbow, knee, fetlock, coronet, sole;
            if (fore)
            {
                blade = Blade + up;
                elbow = Elbow + up;
                float swing = own.swing;
                float cannon = swing - own.mid;
                float pastern = cannon - own.fetlock;
                blade = blade + Turn(Shoulder + up - blade, swing * 0.3f);

                knee = elbow + Turn(Knee - Elbow, swing);
                fetlock = knee + Turn(ForeFetlock - Knee, cannon);
                coronet = fetlock + Turn(ForeCoronet - ForeFetlock, pastern);
                sole = coronet + Turn(ForeSole - ForeCoronet, pastern);
            }
            else
            {
                blade = Hip + up;
                float swing = own.swing;
                float gaskin = swing - own.mid;
                float cannon = gaskin + own.hock;
                float pastern = cannon - own.fetlock;

                elbow = blade + Turn(Stifle - Hip, swing);
                knee = elbow + Turn(Hock - Stifle, gaskin);
                fetlock = knee + Turn(HindFetlock - Hock, cannon);
                coronet = fetlock + Turn(HindCoronet - HindFetlock, pastern);
                sole = coronet + Turn(HindSole - HindCoronet, pastern);
            }

            // Weight is clamped, so 1 or more replaces the solved joints and 0.5 meets them
            // halfway.
            float clamped = Mathf.Clamp01(own.weight);
            Set(
                Vector2.Lerp(Joints[0], blade, clamped),
                Vector2.Lerp(Joints[1], elbow, clamped),
                Vector2.Lerp(Joints[2], knee, clamped),
                Vector2.Lerp(Joints[3], fetlock, clamped),
                Vector2.Lerp(Joints[4], coronet, clamped),
                Vector2.Lerp(Joints[5], sole, clamped));
        }

        private static void Set(Vector2 blade, Vector2 elbow, Vector2 knee, Vector2 fetlock, Vector2 coronet, Vector2 sole)
        {
            Joints[0] = blade;
            Joints[1] = elbow;
            Joints[2] = knee;
            Joints[3] = fetlock;
            Joints[4] = coronet;
            Joints[5] = sole;
        }

        /// <summary>
        /// The rest slots matching Set's; Place fills both before carrying stations, because
        /// Transformed measures each bone's turn and stretch from Rested to Joints.
        /// </summary>
        private static void Rest(Vector2 blade, Vector2 elbow, Vector2 knee, Vector2 fetlock, Vector2 coronet, Vector2 sole)
        {
            Rested[0] = blade;
            Rested[1] = elbow;
            Rested[2] = knee;
            Rested[3] = fetlock;
            Rested[4] = coronet;
            Rested[5] = sole;
        }

        // The stuff this band of the leg should wear: hoof at the bottom, then any white marking, then
        // points, then coat.
        private static Stuff Coloured(LegMark mark, bool fore, float height)
        {
            // Bands below 0.045 are hoof, pale when any marking is set.
            if (height < 0.045f)
            {
                return mark == LegMark.None ? Stuff.Hoof : Stuff.PaleHoof;
            }

            // Top heights of each marking: a fore sock band at 0.15 is under 0.21 and so White,
            // while one at 0.25 falls to Points because it is under 0.32.
            float marked = mark switch
            {
                LegMark.Coronet => 0.080f,
                LegMark.Pastern => 0.12f,
                LegMark.Sock => 0.21f,
                LegMark.Stocking => fore ? 0.33f : 0.38f,
                _ => 0f
            };
            if (height < marked)
            {
                return Stuff.White;
            }

            return height < (fore ? 0.32f : 0.37f) ? Stuff.Points : Stuff.Coat;
        }

        // Where a station of the carried strip has gone, taken from the bone span its height falls in and
        // blended with the neighbouring span near a joint.
        private static void Carry(Vector2 rest, float height, float[] tops, out Vector2 now, out Vector2 forward)
        {
            // tops are the rest heights of slots 1–4 (fore: elbow 0.58, knee 0.31, fetlock 0.13,
            // coronet 0.05), so span is a bone index; span 0 needs a height at least 0.03 above
            // tops[0].
            int span = height >= tops[0] + 0.03f ? 0
                : height >= tops[1] ? 1
                : height >= tops[2] ? 2
                : height >= tops[3] ? 3 : 4;
            Transformed(span, rest, out now, out forward);
            // Within 0.03 of joints 1–3 the bone on the other side is mixed in, with weight 0.5 at
            // the joint falling to 0 at 0.03. A fore height of 0.32 is span 1 with off 0.01, side
            // 2 and blend ≈ 0.33.
            for (int joint = 1; joint < tops.Length; joint++)
            {
                float off = height - tops[joint];
                if (Mathf.Abs(off) >= 0.03f)
                {
                    continue;
                }

                int side = off >= 0f ? span + 1 : span - 1;
                if (side < 1 || side > 4)
                {
                    continue;
                }

                Transformed(side, rest, out Vector2 nowSide, out Vector2 fwdSide);
                float blend = 0.5f - Mathf.Abs(off) / 0.06f;
                now = Vector2.Lerp(now, nowSide, blend);
                forward = Vector2.Lerp(forward, fwdSide, blend).normalized;
            }
        }

        // A station of the limb under one bone's rotation: the part of the strip along the bone moves with
        // it and the part off it turns, so the cross-section keeps its own length at every angle.
        private static void Transformed(int bone, Vector2 rest, out Vector2 now, out Vector2 forward)
        {
            Vector2 restA = Rested[bone], restB = Rested[bone + 1];
            Vector2 nowA = Joints[bone], nowB = Joints[bone + 1];
            float turning = Vector2.SignedAngle(restB - restA, nowB - nowA);
            // scaling compares bone lengths, with the rest length floored at 0.0001. A rest length
            // of 0.2 and a current one of 0.18 give 0.9, so a station 0.1 along and 0.02 off
            // becomes 0.09 along and 0.02 off, then turns with the bone.
            float scaling = (nowB - nowA).magnitude / Mathf.Max(0.0001f, (restB - restA).magnitude);
            Vector2 along = (restB - restA).normalized;
            Vector2 off = rest - restA;
            float slide = Vector2.Dot(off, along);
            now = nowA + Turn(along * (slide * scaling) + (off - along * slide), turning);
            // forward is +x turned by the same angle.
            forward = Turn(Vector2.right, turning);
        }

        // The point `leg` from `elbow` and `pastern` from `coronet`, the one further back when there are
        // two. Returns false when the coronet is too close for any such point.
        private static bool Column(Vector2 elbow, Vector2 coronet, float leg, float pastern, out Vector2 fetlock)
        {
            Vector2 offset = coronet - elbow;
            float distance = offset.magnitude;
            fetlock = elbow;
            // Fails when the two points coincide or the coronet lies inside the gap between the
            // two lengths.
            if (distance < 0.0001f || distance < Mathf.Abs(leg - pastern))
            {
                return false;
            }

            Vector2 aim = offset / distance;
            // When too far apart, the fetlock goes leg along the line and the method still reports
            // success.
            if (distance >= leg + pastern)
            {
                fetlock = elbow + aim * leg;
                return true;
            }

            // Circle intersection: leg 3, pastern 4 and distance 5 give along 1.8 and across 2.4;
            // the point with lower x is kept.
            float along = (leg * leg - pastern * pastern + distance * distance) / (2f * distance);
            float across = Mathf.Sqrt(Mathf.Max(0f, leg * leg - along * along));
            Vector2 side = new Vector2(-aim.y, aim.x);
            Vector2 chest = elbow + aim * along;
            Vector2 one = chest + side * across, two = chest - side * across;
            fetlock = one.x < two.x ? one : two;
            return true;
        }

        // The stifle for a hind leg reaching from the hip to the fetlock plus cannon. When that does not
        // fit, the cannon is tilted by the least angle that does; when no tilt fits, the fetlock is drawn
        // in towards the hip a little and it tries again.
        private static Vector2 Bent(Vector2 hip, ref Vector2 fetlock, ref Vector2 cannon, float thigh, float gaskin)
        {
            // most is 93% of thigh+gaskin.
            float most = (thigh + gaskin) * HindReaches;
            for (int pass = 0; pass < 12; pass++)
            {
                if (Fits(hip, fetlock, cannon, thigh, gaskin, most, out Vector2 done))
                {
                    return done;
                }

                // Tilts are tried 3° apart up to 90°, negative side first at each step. The first
                // fitting step is narrowed by six halvings to about 0.05°, keeping the end that
                // fits.
                for (int step = 1; step <= 30; step++)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector2 tilted = Turn(cannon, side * step * 3f);
                        if (Fits(hip, fetlock, tilted, thigh, gaskin, most, out done))
                        {
                            float low = (step - 1) * 3f;
                            float high = step * 3f;
                            for (int halve = 0; halve < 6; halve++)
                            {
                                float half = (low + high) * 0.5f;
                                if (Fits(hip, fetlock, Turn(cannon, side * half), thigh, gaskin, most, out _))
                                {
                                    high = half;
                                }
                                else
                                {
                                    low = half;
                                }
                            }

                            cannon = Turn(cannon, side * high);
                            Fits(hip, fetlock, cannon, thigh, gaskin, most, out done);
                            return done;
                        }
                    }
                }

                // When no tilt fits, the fetlock comes 3% towards the hip and the search repeats,
                // reaching about 69% of its distance after 12 passes.
                fetlock = hip + (fetlock - hip) * 0.97f;
            }

            // Fallback: a plain Reach to the clamped hock point, with cannon reset so that
            // fetlock+cannon is that point.
            Vector2 joint = Reach(hip, fetlock + cannon, thigh, gaskin, out Vector2 free);
            cannon = free - fetlock;
            return joint;
        }

        // Whether the hind chain reaches the toe within `most` and bends the hock the right way and no
        // sharper than MostHock.
        private static bool Fits(Vector2 hip, Vector2 fetlock, Vector2 cannon, float thigh, float gaskin, float most,
            out Vector2 stifle)
        {
            Vector2 toe = fetlock + cannon;
            // stifle is always written, even when the check fails.
            stifle = Reach(hip, toe, thigh, gaskin, out _);
            Vector2 span = toe - hip;
            if (span.sqrMagnitude > most * most)
            {
                return false;
            }

            Vector2 knee = toe - stifle;
            Vector2 shin = -cannon;
            // The cross product must be positive, so hock→fetlock turns counter-clockwise from
            // stifle→hock, and the angle between hock→stifle and hock→fetlock must be at most
            // MostHock.
            return knee.x * shin.y - knee.y * shin.x > 0f && Vector2.Angle(-knee, shin) <= MostHock;
        }

        // The middle joint of a two-bone chain from `root` towards `to`, bent forward; `end` is where the
        // chain's tip lands once the distance is clamped to what the bones can reach.
        private static Vector2 Reach(Vector2 root, Vector2 to, float a, float b, out Vector2 end)
        {
            Vector2 offset = to - root;
            float distance = offset.magnitude;
            // The distance is clamped to between |a-b|+0.01 and 99.9% of a+b so the triangle stays
            // solvable, and end moves with it.
            float low = (a + b) * 0.999f;
            float high = Mathf.Abs(a - b) + 0.01f;
            if (distance > low)
            {
                offset *= low / distance;
                distance = low;
            }
            else if (distance < high)
            {
                offset *= high / Mathf.Max(distance, 0.0001f);
                distance = high;
            }

            end = root + offset;
            Vector2 along = offset / distance;
            Vector2 lean = new Vector2(-along.y, along.x);
            // The bend side always has x ≥ 0.
            if (lean.x < 0f)
            {
                lean = -lean;
            }

            // With a = b = 1 at distance 1.2: across is 0.6 and reaches is 0.8.
            float across = (a * a - b * b + distance * distance) / (2f * distance);
            float reaches = Mathf.Sqrt(Mathf.Max(0f, a * a - across * across));
            return root + along * across + lean * reaches;
        }

        private static float Fold(float swing)
        {
            // 0 at a swing of 0 and from 0.9 up, peaking at 1 at 0.45; 0.225 gives sin(π/4)^1.2 ≈
            // 0.66.
            return Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Clamp01(swing / 0.9f))), 1.2f);
        }

        private static float Flick(float swing)
        {
            // A kick over swing 0.75–1: 12° at 0.875 and 0 at both ends.
            return swing > 0.75f ? 12f * Mathf.Sin((swing - 0.75f) / 0.25f * Mathf.PI) : 0f;
        }

        private static float Folds(Gait gait, bool fore)
        {
            // Any gait other than walk, trot or canter takes the largest fold.
            return gait switch
            {
                Gait.Walk => fore ? 45f : 30f,
                Gait.Trot => fore ? 75f : 45f,
                Gait.Canter => fore ? 85f : 60f,
                _ => fore ? 100f : 80f,
            };
        }

        private static float Speedy(Gait gait)
        {
            return gait == Gait.Walk ? 1f : 1.4f;
        }

        /// <summary>
        /// Rest joints in the leg plane, with soles at y 0, fore joints at positive x and hind
        /// joints at negative x.
        /// </summary>
        private static readonly Vector2 Shoulder = new Vector2(0.48f, 0.73f);
        private static readonly Vector2 Elbow = new Vector2(0.3f, 0.58f);
        private static readonly Vector2 Knee = new Vector2(0.325f, 0.31f);
        private static readonly Vector2 ForeFetlock = new Vector2(0.325f, 0.13f);
        private static readonly Vector2 ForeCoronet = new Vector2(0.345f, 0.05f);
        private static readonly Vector2 ForeSole = new Vector2(0.337f, 0f);
        private static readonly Vector2 Hip = new Vector2(-0.3f, 0.78f);
        private static readonly Vector2 Stifle = new Vector2(-0.2f, 0.63f);
        private static readonly Vector2 Hock = new Vector2(-0.46f, 0.33f);
        private static readonly Vector2 HindFetlock = new Vector2(-0.49f, 0.14f);
        private static readonly Vector2 HindCoronet = new Vector2(-0.475f, 0.05f);
        private static readonly Vector2 HindSole = new Vector2(-0.47f, 0f);
        private static readonly Vector2 Blade = new Vector2(0.25f, 0.92f);

        /// <summary>
        /// Thirteen stations per leg, top to bottom: At holds the rest heights, Mid the rest x, and
        /// Deep and Wide the front and side sizes fed to Across.
        /// </summary>
        private static readonly float[] ForeAt =
            { 0.79f, 0.67f, 0.58f, 0.5f, 0.42f, 0.35f, 0.31f, 0.26f, 0.19f, 0.13f, 0.09f, 0.06f, 0f };
        private static readonly float[] ForeMid =
            { 0.348f, 0.338f, 0.328f, 0.328f, 0.328f, 0.325f, 0.324f, 0.325f, 0.325f, 0.322f, 0.328f, 0.332f, 0.337f };
        private static readonly float[] ForeDeep =
            { 0.072f, 0.075f, 0.077f, 0.075f, 0.062f, 0.052f, 0.046f, 0.036f, 0.034f, 0.042f, 0.032f, 0.038f, 0.044f };
        private static readonly float[] ForeWide =
            { 0.045f, 0.045f, 0.045f, 0.045f, 0.038f, 0.03f, 0.035f, 0.022f, 0.02f, 0.028f, 0.02f, 0.03f, 0.036f };
        private static readonly float[] HindAt =
            { 0.81f, 0.69f, 0.6f, 0.52f, 0.45f, 0.4f, 0.36f, 0.3f, 0.22f, 0.14f, 0.09f, 0.06f, 0f };
        private static readonly float[] HindMid =
            { -0.385f, -0.375f, -0.368f, -0.383f, -0.415f, -0.443f, -0.468f, -0.468f, -0.473f, -0.488f, -0.473f, -0.468f, -0.468f };
        private static readonly float[] HindDeep =
            { 0.115f, 0.12f, 0.125f, 0.128f, 0.085f, 0.065f, 0.06f, 0.04f, 0.034f, 0.04f, 0.032f, 0.038f, 0.044f };
        private static readonly float[] HindWide =
            { 0.055f, 0.055f, 0.055f, 0.055f, 0.045f, 0.035f, 0.04f, 0.03f, 0.025f, 0.032f, 0.025f, 0.035f, 0.04f };
        /// <summary>
        /// Rest heights of slots 1–4, each equal to the matching joint's y.
        /// </summary>
        private static readonly float[] ForeTops = { 0.58f, 0.31f, 0.13f, 0.05f };
        private static readonly float[] HindTops = { 0.63f, 0.33f, 0.14f, 0.05f };

        /// <summary>
        /// Angles are in degrees, as HeldSole reads them; weight blends the pose in (clamped to 0–1
        /// where used), and splay moves the lower stations along z.
        /// </summary>
        public struct LegPose
        {
            public float weight;
            public float swing;
            public float mid;
            public float hock;
            public float fetlock;
            public float splay;
        }
    }
}
