namespace Player {
using Core;
using UnityEngine;

  /// <summary>A thrusting weapon: it can only hurt by being pushed along its own line.</summary>
  public class PiercingWeapon : MeleeWeapon {
    /// <summary>Which way the hand is set on a thrust. <see cref="Over"/> and <see cref="Bottom"/> don't
    /// chase the aim: the side is judged from the facing of the body, so turning around does not turn a
    /// thrust the other way up.</summary>
    public enum StabGrip { Over, Bottom, Switch }

    [Tooltip("How far the weapon lunges out on a thrust.")] public float thrustReach = 0.5f;
    [Header("Thrust"), Tooltip("Where the hand holds the shaft, on screen: above the aim line, below it, or the other side with every thrust. Over and Bottom follow the body's facing, so turning around does not turn an overhand grip into an underhand one.")]
    public StabGrip stabGrip = StabGrip.Over;
    /// <summary>Damage times this on somebody running flat out onto the point - a spear set against a charge.</summary>
    [Tooltip("Damage times this on somebody running flat out onto the point - a spear set against a charge."), Min(1f)]
    public float setAgainstCharge = 1.5f;

    const float ThrustSettleDistance = 0.02f;
    const float ThrustSettleVelocity = 0.5f;

    public override bool ThrowSpins => false;
    /// <summary>
    /// A butt stroke moves the blade to the butt offset; otherwise the blade sits back by the hand
    /// offset.
    /// </summary>
    protected override float BladeTarget => Butting ? -_handOffset + ButtBlade : -_handOffset;
    // Close to its target the blade steps the way the base does; a butt target, or one further off,
    // is sprung to, stiffer while attacking.
    protected override void StepBlade(float dt) {
      // The base step is used only within 3 units of a non-butt target. Past that, the spring
      // stops long moves from crawling.
      if (!Butting && Mathf.Abs(BladeTarget - _bladeOffset) < 3f) { base.StepBlade(dt); return; }
      Core.Spring.Step(ref _bladeOffset, ref _bladeVelocity, BladeTarget,
        IsAttacking ? ScaledSwingStiffness * 0.6f : 300f, 0.55f, dt);
    }
    /// <summary>How close it can stand before a polearm gives up its reach.</summary>
    public override float InnerReach => 0.5f;

    // The weapon is held off the pivot by the hold radius, so the aim is corrected for that lean
    // to put the line of the weapon through the aimed point.
    protected override float AimAngle() {
      if (player == null) return _aimAngle;
      Vector2 dir = AimAt - (Vector2)pivot.position;
      float dist = dir.magnitude;
      // With the aim point on the pivot there is no direction, so the last angle stands.
      if (dist < 0.0001f) return _aimAngle;
      // Example: HoldRadius 0.5 and the weapon 30° off the aim give a lean of 0.25.
      float lean = HoldRadius * Mathf.Sin((WeaponAngle - _aimAngle) * Mathf.Deg2Rad);
      // The distance is floored at twice the hold radius, which keeps the ratio at 0.5 or less and
      // the correction at 30° or less. With the lean of 0.25 at distance 2, the correction is
      // asin(0.125), about 7.2°.
      return Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg
        - Mathf.Asin(Mathf.Clamp(lean / Mathf.Max(dist, HoldRadius * 2f), -1f, 1f)) * Mathf.Rad2Deg;
    }

    /// <summary>The guard shows while guarding and parrying, holding block, or for a moment after a
    /// block, so the arm doesn't snap back between ticks.</summary>
    protected override bool ShowsGuard => player.IsGuarding
      && (player.IsParrying || player.BlockHeld || Time.time - player.LastBlockTime < BladeCaughtOpen);
    protected override float AttackReach => Butting ? 0.12f : Bashing ? bashReach : thrustReach;
    protected override float LongestBlow => thrustReach;
    protected override WeaponGrip DefaultGrip() =>
      new WeaponGrip { name = "Normal", attack = Strike.Thrust, alt = Strike.Butt, close = Strike.Butt };
    /// <summary>
    /// Only Switch flips the hand each swing; Over and Bottom keep the grip from UpdateSide.
    /// </summary>
    protected override bool FlipsOnSwing => stabGrip == StabGrip.Switch;

    // At rest the hand sits on the rest offset, drawn in by the windup, and the reach is drawn back
    // from the hold radius; while attacking both are the base's.
    protected override float HandTarget => IsAttacking
      ? base.HandTarget
      : Side * restOffset * Mathf.Lerp(1f, stabHandIn, Windup) + StanceShift;
    protected override float ReachTarget => IsAttacking
      ? base.ReachTarget
      : HoldRadius - DrawnBack * (Bashing ? stabDrawBack * 0.5f : stabDrawBack);
    protected override int LaneForSide(int side) =>
      Lane.Of(AngleToDirection(_aimAngle + Mirror * side * 120f));
    protected override int SwingLane => LaneForSide(Side);
    /// <summary>
    /// The side is remembered so UpdateSide can hold it through the windup and the thrust.
    /// </summary>
    protected override void TakeLaneSide(int side) { SetSide(side); _laneSide = side; }
    // A thrust strikes along the aim, not the facing arc a swing uses.
    protected override Vector2 AttackDirection => AimDirection;
    protected override bool AttackSettled => Butting ? ButtSettled :
      Mathf.Abs(ReachTarget - _reach) < ThrustSettleDistance && Mathf.Abs(_reachVelocity) < ThrustSettleVelocity * SettleVelocityScale;
    // The hand sits on the hold radius along the weapon, and the point rides out along the aim by
    // whatever reach the spring holds beyond it.
    protected override Vector2 PosedPosition =>
      (Vector2)pivot.position + AngleToDirection(WeaponAngle) * HoldRadius
      + AimDirection * (_reach - HoldRadius);

    // At rest the base's standoff spring; while attacking the swing spring.
    protected override void StepReach(float dt) {
      if (!IsAttacking) { base.StepReach(dt); return; }
      Spring.Step(ref _reach, ref _reachVelocity, ReachTarget, ScaledSwingStiffness, swingDamping, dt);
    }

    bool _facedLeft;
    int? _laneSide;
    protected override void FlipSide() {
      if (stabGrip == StabGrip.Switch) Side = -Side;
    }

    protected override void UpdateSide() {
      if (stabGrip == StabGrip.Switch) { base.UpdateSide(); return; }

      // The side taken for a lane is held through the attack and its windup, so the hand does not
      // swap mid-thrust over nothing but a turn of the cursor.
      if (_laneSide.HasValue && (IsAttacking || Windup > 0.01f)) { Side = _laneSide.Value; return; } _laneSide = null;
      // With no player, the facing is read from the aim.
      bool facedLeft = player != null ? player.FacingLeft : AimDirection.x < 0;
      // This is compared against the stored facing before that facing is overwritten.
      bool turned = facedLeft != _facedLeft;
      _facedLeft = facedLeft;
      int lead = facedLeft ? -1 : 1;
      // Over keeps the hand on the leading side and Bottom puts it on the opposite side.
      int onScreen = stabGrip == StabGrip.Over ? lead : -lead;
      // Only re-solved outside an attack and its windup.
      if (!IsAttacking && Windup <= 0.01f) {
        // A turn that changes the hand mirrors the pose.
        if (turned && onScreen != Side) MirrorPose();
        _sideFacingLeft = facedLeft;
        // During network playback SetSide is called only on a real change.
        if (NetworkPlayback && onScreen != Side) SetSide(onScreen); else Side = onScreen;
      }
    }
  }
}
