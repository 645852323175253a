using System.Collections.Generic;
using UnityEngine;


namespace World {
  /// <summary>
  /// Somewhere a body can be set down - every player's starting place, and anybody's way back
  /// after dying.
  /// </summary>
  /// <remarks>
  /// Component script:
  ///   <see cref="SpawnPoint.All"/>
  ///   <see cref="SpawnPoint.Pick(bool)"/>
  /// </remarks>
  public class SpawnPoint : MonoBehaviour {
    public enum For {
      [Tooltip("A player's very first arrival in the world.")]    Newcomers,
      [Tooltip("Where anybody not in a faction comes back after dying.")]    Respawn,
      [Tooltip("Both.")]    Both,
    }

    [Tooltip("Who comes in here.")]    public For kind = For.Both;

    /// <summary>
    /// How far from the point a body may be set down, in units - so several arriving at once are
    /// not on one spot.
    /// </summary>
    [Tooltip("How far from the point a body may be set down, in units - so several arriving at once are not on one spot.")]    [Min(0f)]
    public float spread = 3f;


    public static readonly List<SpawnPoint> All = new List<SpawnPoint>();


    /// <summary>
    /// Empties the list at each start of play, so points from an earlier session do not stay listed
    /// when the domain is not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => All.Clear();

    /// <summary>
    /// The check keeps a point from being listed twice.
    /// </summary>
    void OnEnable()       { if (!All.Contains(this)) All.Add(this); }
    void OnDisable()      => All.Remove(this);


    /// <summary>Whether this point takes a newcomer or, otherwise, somebody coming back.</summary>
    bool Takes(bool newcomer) =>
      kind == For.Both ||
      (newcomer ? kind == For.Newcomers : kind == For.Respawn);


    /// <summary>
    /// A place to set somebody down, chosen at random among the active spawn points that want
    /// him - or none, where there are none.
    /// </summary>
    public static Vector2? Pick(bool newcomer) {
      var there = new List<SpawnPoint>();
      foreach (var it in All) {
        // Destroyed points still in the list compare equal to null.
        if (it == null || !it.isActiveAndEnabled) continue;
        if (!it.Takes(newcomer)) continue;
        there.Add(it);
      }
      if (there.Count == 0) return null;

      // Every eligible point is equally likely, whatever its spread.
      var one     = there[Random.Range(0, there.Count)];
      var centre  = (Vector2)one.transform.position;

      // Makes up to eight tries, and with a spread of 0 every try is the centre.
      for (int i = 0; i < 8; i++) {
        var at = centre + Random.insideUnitCircle * one.spread;
        if (Core.NavGrid.Walkable(at)) return at;
      }
      // No walkable spot found around it - the point itself.
      return centre;
    }


    void OnDrawGizmos() {
      Gizmos.color = kind == For.Newcomers ? new Color(0.3f, 0.9f, 0.4f)
                   : kind == For.Respawn   ? new Color(0.9f, 0.6f, 0.2f)
                   :                         new Color(0.4f, 0.8f, 1f);
      // The circle is at least 0.5 units, so a point with no spread still shows.
      Gizmos.DrawWireSphere(transform.position, Mathf.Max(0.5f, spread));
      Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 1.5f);
    }
  }
}
