using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
  public static class BodyRead
  {
    // A full pose of a player body, regrouped into one value.
    public static PlayerPose Pose(PlayerMovement b, uint presses)
    {
      // A body without a rigidbody (or with a destroyed one) takes its position from the transform
      // and a zero velocity.
      var rb = b.rb;
      var weapon = ProceduralWeapon.Wielded(b);
      // Carried is 0 when nothing is carried and VaultWay is zero unless vaulting. Visor counts as
      // closed only when a live visor is found and closed.
      return new PlayerPose
      {
        Position = rb ? rb.position : (Vector2)b.transform.position,
        Velocity = rb ? rb.linearVelocity : Vector2.zero,
        Move = b.MoveInput,
        AimPoint = b.AimPoint,
        Sprint = b.IsSprinting,
        Crouch = b.IsCrouching,
        Block = b.BlockHeld,
        AttackHeld = b.AttackHeld,
        OffHeld = b.OffAttackHeld,
        AltHeld = b.AltHeld,
        Combat = b.InCombatMode,
        Rolling = b.IsRolling,
        Down = b.IsDown,
        Dead = !b.IsAlive,
        Mounted = b.Mounted,
        Drawn = weapon != null && !weapon.IsSheathed,
        Lane = b.Stance,
        Grip = (weapon as MeleeWeapon)?.Grip ?? default,
        Visor = Visor.Movable(b, false) is Visor visor && visor && visor.closed,
        GuardWay = PlayerStates.GuardWay(b.GuardDirection),
        Presses = presses,
        StandingHeight = b.standingHeight,
        Carried = b.Carrying ? b.Carrying.LoadId : (byte)0,
        RollWay = b.RollDirection,
        Vaulting = b.IsVaulting,
        VaultWay = b.IsVaulting ? b.Vault.Way : Vector2.zero,
        // What he is pointed at and what he face-locks on, by who they are
        // rather than a position.
        AimTarget = Id(b.AimTarget),
        FaceLock = Id(b.FaceLock)
      };
    }

    // Everything a guard timing needs, sampled through the game's own
    // getters.
    public static GuardSample Guard(Player.Character b) => GuardSample.Of(
      b.IsGuarding, b.IsParrying, b.FullBlock,
      b.IsRollInvulnerable || b.IsParryInvulnerable,
      b.IsRollInvulnerable && b.SinceRollStart <= b.perfectDodgeWithin,
      b.BlockHeld, b.GuardDirection, b.Stance);

    /// <summary>
    /// No target, or a destroyed one, is sent as 0.
    /// </summary>
    static uint Id(Player.Character c) => c ? Net.Replication.NetEntities.IdOf(c.gameObject).Value : 0u;
  }
}
