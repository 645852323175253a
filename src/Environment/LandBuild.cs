using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment {
  /// <summary>
  /// A whole private property: a closed outline laid from its points, centred on their average. It is only bounds
  /// (<see cref="PrivateArea"/>) keyed by the laid label, with homes inside.
  /// </summary>
  public class LandPrivate : LandLaid {
    private static readonly List<Vector2> Line = new();
    private static readonly List<float3> Knots = new();

    public override void Lay(in Data data) {
      // Under three points encloses nothing, so no spline or area is added.
      if (data.Points(Line) < 3) {
        return;
      }
      var center = Vector2.zero;
      foreach (var point in Line) {
        center += point;
      }
      center /= Line.Count;
      // Knots are stored relative to the centroid, so square (0,0)–(4,4) sits at (2,2) with knots
      // at ±2.
      transform.position = center;
      Knots.Clear();
      foreach (var point in Line) {
        Knots.Add(new float3(point.x - center.x, point.y - center.y, 0f));
      }
      var container = gameObject.AddComponent<SplineContainer>();
      var spline = new Spline(Knots, TangentMode.Linear, true);
      container.Splines = new List<Spline> { spline };
      var area = gameObject.AddComponent<PrivateArea>();
      area.key = data.l;
      area.homesInside = true;
      name = string.IsNullOrEmpty(data.l) ? "Private" : data.l;
    }
  }

  /// <summary>
  /// One place for a body to be: a chair, a bench seat, a stool, a bed. The laid value packs the posture, task,
  /// timing and lean; the optional extra values give the approach point, the work point and its height.
  /// </summary>
  public class LandSpot : LandLaid {
    private Player.Spot _spot;
    private string _site;  // the spot's id up to its last slash

    public override void Lay(in Data data) {
      var spot = _spot = gameObject.AddComponent<Player.Spot>();
      // Bits 0–2 posture, 3–7 task, 8–9 timing, 10–11 lean; e.g. 273 gives posture 1, task 2,
      // timing 1, lean 0.
      spot.posture = (Player.Spot.Posture)(data.v & 7);
      spot.task = (Player.Spot.Task)((data.v >> 3) & 31);
      spot.when = (Player.Spot.When)((data.v >> 8) & 3);
      spot.lean = (Player.Spot.LeanStyle)((data.v >> 10) & 3);
      // Wraps any angle into [0, 360), so -90 becomes 270.
      spot.facing = Mathf.Repeat(data.r, 360f);
      spot.height = data.w;
      spot.backrest = data.h > 0.5f;
      spot.forIdlers = true;  // laid spots are the dwelling's own furniture
      // With fewer than five extras none are applied.
      if (data.q != null && data.q.Length >= 5) {
        spot.approach = new Vector2(data.q[0], data.q[1]);
        spot.workPoint = new Vector2(data.q[2], data.q[3]);
        spot.workHeight = data.q[4];
      }

      if (spot.posture == Player.Spot.Posture.Lie) {
        spot.stayFor = new Vector2(120f, 400f);  // a bed day is long
      }
      if (!string.IsNullOrEmpty(data.l)) {
        spot.id = Player.Spot.MakeId(data.l.Split('/'));
        var slash = spot.id.LastIndexOf('/');
        // "a/b/c" gives site "a/b"; with no slash, or only a leading one, the whole id is the
        // site.
        _site = slash > 0 ? spot.id[..slash] : spot.id;
        name = spot.id;
      }
    }

    // the spot belongs to the first PrivateArea under the same parent whose key lies below this spot's site
    private void Start() {
      if (_spot == null || _spot.area != null || string.IsNullOrEmpty(_site) || transform.parent == null) {
        return;
      }
      foreach (var area in transform.parent.GetComponentsInChildren<PrivateArea>()) {
        // The trailing slash keeps site "home1" from matching "home10/…"; a key equal to the site
        // itself never matches.
        if (area.key != null && area.key.StartsWith(_site + "/")) {
          _spot.area = area;
          return;
        }
      }
    }
  }

  /// <summary>
  /// Runs the given action right away; the owner, slot and delay are accepted but not used.
  /// </summary>
  internal static class Later {
    public static void Do(Object owner, int which, float after, System.Action what) {
      what();
    }
  }
}
