namespace Player {
using System.Collections.Generic;
using UnityEngine;

  /// <summary>Every player body in this world, and which one is this player's.</summary>
  public static class PlayerBodies {
    static readonly List<PlayerMovement> Bodies = new List<PlayerMovement>();

    /// <summary>Raised when the body this player drives changes.</summary>
    public static event System.Action<PlayerMovement> LocalChanged;

    /// <summary>
    /// Nulls and duplicates are ignored, so a body is registered at most once.
    /// </summary>
    public static void Add(PlayerMovement p) { if (p != null && !Bodies.Contains(p)) Bodies.Add(p); }
    public static void Remove(PlayerMovement p) => Bodies.Remove(p);
    internal static void RaiseLocalChanged(PlayerMovement p) =>
      Core.SafeEvent.Raise(LocalChanged, p);

    /// <summary>Registered bodies, for AI and camera targeting.</summary>
    public static IReadOnlyList<PlayerMovement> All => Bodies;

    /// <summary>The driven body.</summary>
    public static PlayerMovement Local => PlayerMovement.Local;

    /// <summary>The nearest body to a point (null with none registered).</summary>
    public static PlayerMovement Nearest(Vector2 at, out float distance) {
      PlayerMovement best = null;
      float bestSoFar = float.PositiveInfinity;
      for (int i = 0; i < Bodies.Count; i++) {
        var p = Bodies[i];
        // Destroyed bodies left in the list are skipped.
        if (p == null) continue;
        float sq = ((Vector2)p.transform.position - at).sqrMagnitude;
        if (sq < bestSoFar) { bestSoFar = sq; best = p; }
      }
      // With no live body the distance is positive infinity.
      distance = best != null ? Mathf.Sqrt(bestSoFar) : float.PositiveInfinity;
      return best;
    }

    /// <summary>Fills <paramref name="into"/> with every body within a radius of a point (cleared first).</summary>
    public static int Within(Vector2 at, float radius, List<PlayerMovement> into) {
      into.Clear();
      float sq = radius * radius;
      for (int i = 0; i < Bodies.Count; i++) {
        var p = Bodies[i];
        // A body exactly on the radius counts as within it.
        if (p != null && ((Vector2)p.transform.position - at).sqrMagnitude <= sq) into.Add(p);
      }
      return into.Count;
    }

    /// <summary>The player body an NPC reckons it has to fight: whatever it has its face locked on while
    /// that still stands, otherwise the nearest living player body within range it can harm. Null offline.</summary>
    public static PlayerMovement Foe(Character me, float range) {
      if (!Net.Authority.Online || me == null) return null;
      // A locked face is kept whatever its range and whether or not the factions can harm.
      if (me.FaceLock is PlayerMovement locked && locked != me && locked.IsAlive) return locked;
      Vector2 at = me.transform.position;
      PlayerMovement best = null;
      float bestSq = range * range;
      for (int i = 0; i < Bodies.Count; i++) {
        var p = Bodies[i];
        if (p == null || p == me || !p.IsAlive || !Core.Factions.CanHarm(me, p)) continue;
        float sq = ((Vector2)p.transform.position - at).sqrMagnitude;
        // Because the test is <=, a later body at the same distance replaces an earlier one.
        if (sq <= bestSq) { bestSq = sq; best = p; }
      }
      return best;
    }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { Bodies.Clear(); LocalChanged = null; }
  }
}
