using UnityEngine;
using System.Collections.Generic;

namespace Modding.Bench.Flow {
  public static partial class XyFlow {

    /// <summary>Fills <paramref name="path"/>'s <c>Pieces</c> with the straight runs and rounded corners
    ///   of the stepped route between two pins, ready for a renderer to stroke in whatever colour and
    ///   width it likes. Clears <c>Pieces</c> first, so a path can be reused.</summary>
    public static void SmoothStep(Vector2 source, Side sourceSide, Vector2 target, Side targetSide,
                                  StepPath path,
                                  float borderRadius = 5f, float offset = 20f, float stepPosition = 0.5f,
                                  float? centerX = null, float? centerY = null) {
      // Points is cleared inside StepPoints. Pieces has to be cleared here.
      path.Pieces.Clear();

      StepPoints(source, sourceSide, target, targetSide, offset, stepPosition, centerX, centerY,
                 path.Points, out path.Label);

      // Round every bend with a corner piece of at most borderRadius; a point on a straight run
      // just extends the line.
      List<Vector2> points = path.Points;
      // StepPoints always writes at least source, a corner and target, so the first and last
      // points exist.
      Vector2 previous = points[0];
      for (int i = 1; i < points.Count - 1; i++) {
        Vector2 before = points[i - 1];
        Vector2 at     = points[i];
        Vector2 after  = points[i + 1];

        // Capping at half of each adjacent run keeps two corners that share a run from
        // overlapping. Example: runs 6 and 40 with borderRadius 5 give 3.
        float radius = Mathf.Min(Vector2.Distance(before, at) / 2f, Vector2.Distance(at, after) / 2f, borderRadius);
        // A collinear point is no bend. The straight run just continues through it.
        if ((before.x == at.x && at.x == after.x) || (before.y == at.y && at.y == after.y)) {
          Line(path, previous, at);
          previous = at;
        } else {
          Vector2 controlBefore, controlAfter;

          // controlBefore steps back toward before along the incoming run, and controlAfter steps
          // toward after along the outgoing one.
          if (before.y == at.y) {
            float x = before.x < after.x ? -1f : 1f;
            float y = before.y < after.y ?  1f : -1f;
            controlBefore = new Vector2(at.x + radius * x, at.y);
            controlAfter  = new Vector2(at.x,               at.y + radius * y);
          } else {
            float x = before.x < after.x ? 1f : -1f;
            float y = before.y < after.y ? -1f : 1f;
            controlBefore = new Vector2(at.x,               at.y + radius * y);
            controlAfter  = new Vector2(at.x + radius * x,  at.y);
          }

          Line(path, previous, controlBefore);
          // With a zero radius both controls equal at. No corner is added, and Line skips the
          // zero-length run.
          if (radius > 0f) {
            path.Pieces.Add(new Piece { A = controlBefore, B = at, C = controlAfter, Corner = true });
          }
          previous = controlAfter;
        }
      }
      Line(path, previous, points[points.Count - 1]);
    }

    static void Line(StepPath path, Vector2 a, Vector2 b) {
      // Zero-length runs are dropped.
      if (a != b) path.Pieces.Add(new Piece { A = a, B = b });
    }

    /// <summary>How close <paramref name="p"/> passes to the path's pieces, for picking; a corner
    ///   counts as its chord and the chord's midpoint.</summary>
    public static float DistanceTo(StepPath path, Vector2 p) {
      float nearest = float.MaxValue;
      foreach (Piece piece in path.Pieces) {
        // A corner is measured by its chord from A to C, not by its curve.
        nearest = Mathf.Min(nearest, ToSegment(p, piece.A, piece.Corner ? piece.C : piece.B));
        if (piece.Corner)
          nearest = Mathf.Min(nearest, Vector2.Distance(p, (piece.A + piece.C) * 0.5f));
      }
      return nearest;
    }

    /// <summary>The distance from <paramref name="p"/> to the segment <paramref name="a"/>–<paramref name="b"/>.</summary>
    public static float ToSegment(Vector2 p, Vector2 a, Vector2 b) {
      Vector2 d = b - a;
      float   lenSq = d.sqrMagnitude;
      // A zero-length segment measures to a. Clamping t keeps the nearest point on the segment.
      float   t = lenSq > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / lenSq) : 0f;
      return Vector2.Distance(p, a + d * t);
    }
  }
}
