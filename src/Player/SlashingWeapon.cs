using Core;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Straight attacks (thrust, butt, overhead) run along the hand line and cuts swing across it,
    /// so most overrides below branch on Straight first.
    /// </summary>
    public class SlashingWeapon : MeleeWeapon
    {
        /// <summary>
        /// Close enough before the swing lets go. Past it the hand and blade just animate on out - no trailing off,
        /// which is what made attacks feel sticky - but the next swing can't start until then, so one input is one cut,
        /// and the click can't be spent while the swing is still drawing the blade out off the shoulder.
        /// </summary>
        private const float SwingSettleAngle = 4f;

        /// <summary>Degrees a second the blade is still moving, until the swing may start another.</summary>
        private const float SwingSettleVelocity = 60f;

        [Header("Blade"), Tooltip("Degrees the blade is turned from the hand line. Positive = cocked back past radial, so it whips through the cut. Negative = angled toward the aim.")]
        public float bladeLeanAngle = 70f;
        [Tooltip("Mirror the lean on the other side - the usual. Off = same lean on both sides, so one side is a wind-up and the other a follow-through.")]
        public bool mirrorBladeLean = true;
        [Tooltip("The blade's own spring. Softer than the attack = it lags the hand and whips through late.")]
        public float bladeStiffness = 400f;
        public float bladeDamping = 0.55f;
        [Tooltip("Extra degrees the blade rolls back at a full windup, on top of its lean. This is what turns the tell into a raised sword rather than a small nudge.")]
        public float windupBladeAngle = 45f;

        [Header("Cut"), Tooltip("How far the arm extends through the middle of the cut.")]
        public float slashReach = 0.12f;

        [Header("Overhead"), Tooltip("From the high guard aimed up or down the screen: degrees the blade is raised back over the shoulder before it comes down - the tell.")]
        public float overheadRaise = 115f;
        [Tooltip("Degrees past the aim line the blade carries on through as it comes down.")]
        public float overheadFollow = 25f;
        [Tooltip("How far the arm goes out as the blade comes down, past a cut's own.")]
        public float overheadReach = 0.1f;

        protected override float BladeTarget
        {
            get
            {
                // The checks run in priority order: a held prop overrides every stance, and the
                // butt, bash and hook poses win over thrust and overhead.
                if (InUse != null) return Side * InUse.BladeAngle;   // a held prop sets its own angle
                if (Butting) return -_handOffset + ButtBlade;        // butt end out, blade against the forearm
                if (Bashing) return -_handOffset + Side * 150f;      // blade edge flat on the board, pointing forward
                if (Hooking) return -_handOffset + Side * hookTwist * (HookRaking ? 1f : 0.4f); // crosswise in at full reach, along the arm coming back

                if (Thrusting) return -_handOffset; // straight along the arm
                // from the side, across the aim: wind it back behind the shoulder, then carry it through and out past the aim line
                if (Overhead) return -_handOffset + (IsAttacking ? -Side * overheadFollow : Side * (overheadRaise + DrawnBack * windupBladeAngle));

                // With mirroring off, Side no longer flips the lean, so the same angle leads into
                // one side and trails out of the other.
                return (mirrorBladeLean ? Side : 1) * (bladeLeanAngle + DrawnBack * windupBladeAngle) + StanceShift * DownedOpen;
            }
        }

        /// <summary>
        /// A raking hook gives a negative reach, so the arm draws back in past the hold.
        /// </summary>
        protected override float AttackReach =>
            Butting ? 0.12f
            : Bashing ? bashReach
            : Hooking ? (HookRaking ? -hookRake : stabReach + hookPast)
            : Thrusting ? stabReach
            : Overhead ? slashReach + overheadReach
            : slashReach;

        /// <summary>The thrust, the butt and the overhead run along the hand line, not across it.</summary>
        private bool Straight => Thrusting || Butting || Overhead;

        /// <summary>
        /// True when a direction square to the aim, on either side, falls in lane 0.
        /// </summary>
        protected override bool TopFromASide =>
            Lane.Of(AngleToDirection(_aimAngle + 90f)) == 0 || Lane.Of(AngleToDirection(_aimAngle - 90f)) == 0;

        protected override float HandTarget
        {
            get
            {
                if (InUse != null) return Side * InUse.HandAngle + StanceShift;
                // The pulled-in rest hand holds while a straight attack is idle. An overhead keeps
                // it even while attacking. A thrust or butt hands over to the base target once it
                // attacks.
                return Straight && !(IsAttacking && !Overhead)
                    ? Side * restOffset * stabHandIn + StanceShift
                    : base.HandTarget;
            }
        }

        /// <summary>
        /// A bash draws back only half of stabDrawBack at the same DrawnBack.
        /// </summary>
        protected override float ReachTarget =>
            Straight && !IsAttacking ? HoldRadius - DrawnBack * (Bashing ? stabDrawBack * 0.5f : stabDrawBack) : base.ReachTarget;

        /// <summary>A cut strikes across the aim, toward its side. Straight attacks never turn.</summary>
        protected override Vector2 AttackDirection =>
            Straight ? AimDirection : AngleToDirection(_aimAngle + Mirror * Side * 90f);

        /// <summary>
        /// The hold point sits on the weapon angle at HoldRadius, and any reach beyond it runs
        /// along the aim. With _reach equal to HoldRadius, only the hold point is left.
        /// </summary>
        protected override Vector2 PosedPosition => Straight
            ? (Vector2) pivot.position + AngleToDirection(WeaponAngle) * HoldRadius + AimDirection * (_reach - HoldRadius)
            : base.PosedPosition;

        /// <summary>A straight attack's reach runs out along the arm on the swing's spring.</summary>
        protected override void StepReach(float dt)
        {
            // Scaled swing stiffness ties a straight attack's reach to the same timing as a cut's
            // hand.
            if (IsAttacking && Straight) Core.Spring.Step(ref _reach, ref _reachVelocity, ReachTarget, ScaledSwingStiffness, swingDamping, dt);
            else base.StepReach(dt);
        }

        protected override int LaneForSide(int side) =>
            Straight ? 0 : Lane.Of(AngleToDirection(_aimAngle + Mirror * side * 90f));

        /// <summary>
        /// The swing lane is read from the side opposite AttackDirection, which adds Mirror * Side
        /// * 90 where this subtracts it.
        /// </summary>
        protected override int SwingLane => Straight ? 0 : Lane.Of(AngleToDirection(_aimAngle - Mirror * Side * 90f));

        /// <summary>
        /// Each attack settles on its own measure. A cut settles on its hand: within 4 degrees and
        /// under 60 * SettleVelocityScale degrees a second. An overhead settles on its blade, with
        /// twice the angle (8) and 120, and its reach within 0.03. A thrust settles on reach alone,
        /// within 0.02.
        /// </summary>
        protected override bool AttackSettled =>
            Butting
                ? ButtSettled
                : Hooking
                    ? HookDone && Mathf.Abs(_reachVelocity) < 0.5f * SettleVelocityScale
                    : Overhead
                        ? Mathf.Abs(BladeTarget - _bladeOffset) < SwingSettleAngle * 2f && Mathf.Abs(_bladeVelocity) < 120f * SettleVelocityScale &&
                        Mathf.Abs(ReachTarget - _reach) < 0.03f
                        : Thrusting
                            ? Mathf.Abs(ReachTarget - _reach) < 0.02f && Mathf.Abs(_reachVelocity) < 0.5f * SettleVelocityScale
                            : Mathf.Abs(HandTarget - _handOffset) < SwingSettleAngle && Mathf.Abs(_handVelocity) < SwingSettleVelocity * SettleVelocityScale;

        /// <summary>Half the swing is out once a cut's hand has crossed to its own side; a straight attack always is - an overhead's lead is the blade, once it has come down past half its raise.</summary>
        protected override bool AttackPastHalfway =>
            Overhead ? _bladeOffset * Side < overheadRaise * 0.5f : Straight || _handOffset * Side > 0f;

        /// <summary>A cut carries its hand on the swing's spring; a straight attack's hand moves like the worn weapon's own.</summary>
        protected override void StepHand(float dt)
        {
            if (IsAttacking && !Straight) Core.Spring.Step(ref _handOffset, ref _handVelocity, HandTarget, ScaledSwingStiffness, swingDamping, dt);
            else base.StepHand(dt);
        }

        protected override void StepBlade(float dt)
        {
            // The spring's natural frequency goes with the square root of stiffness, so dividing
            // by the scale squared stretches its timing by the scale itself. At a scale of 2, 400
            // becomes 100, which is half the frequency.
            var stiffness = IsAttacking ? bladeStiffness / SwingTimeScale / SwingTimeScale : bladeStiffness;
            Core.Spring.Step(ref _bladeOffset, ref _bladeVelocity, BladeTarget, stiffness, bladeDamping, dt);
        }
    }
}
