using UnityEngine;
using System.Collections.Generic;

namespace Modding.Bench.Flow {

  /// <summary>Alignment guides for one drag frame, in flow space.
  ///   They run <c>16</c> beyond the outer extremes of the two rects they join.</summary>
  public static class LineUp {

    /// <summary>
    /// The vertical guide runs at x VX from VY0 to VY1. The horizontal guide runs at y HY from HX0
    /// to HX1.
    /// </summary>
    public struct Guides {
      public bool  HasV, HasH;
      public float VX, VY0, VY1;
      public float HY, HX0, HX1;
      public bool  Any => HasV || HasH;
    }

    /// <summary>The position a dragged rect should take this frame, snapping it to any node edge
    ///   or centre within a screen distance of <c>7</c> (so the same pull at any zoom).</summary>
    public static Vector2 Snap(Rect moving, IReadOnlyList<Rect> others, float zoom, out Guides guides) {
      guides = default;

      // The tolerance is in flow units. Example: zoom 2 gives 3.5.
      float tolerance = 7f / zoom;
      float w = moving.width, h = moving.height;
      Vector2 pos = moving.position;

      float dx = float.NaN; float vx = 0f;
      float dy = float.NaN; float hy = 0f;
      Rect findX = default, findY = default;

      foreach (Rect other in others) {
        // m and n pick the start edge, centre or end edge (0, 0.5 or 1 times the size) of the
        // moving and the other rect.
        for (int m = 0; m < 3; m++) {
          for (int n = 0; n < 3; n++) {
            float gapX = other.x + other.width * n * 0.5f - (pos.x + w * m * 0.5f);
            // NaN means no match yet. The strict compare keeps the first match among equal gaps.
            if (Mathf.Abs(gapX) < tolerance && (float.IsNaN(dx) || Mathf.Abs(gapX) < Mathf.Abs(dx))) {
              dx = gapX; vx = other.x + other.width * n * 0.5f; findX = other;
            }

            float gapY = other.y + other.height * n * 0.5f - (pos.y + h * m * 0.5f);
            if (Mathf.Abs(gapY) < tolerance && (float.IsNaN(dy) || Mathf.Abs(gapY) < Mathf.Abs(dy))) {
              dy = gapY; hy = other.y + other.height * n * 0.5f; findY = other;
            }
          }
        }
      }

      // x and y snap independently, each to its own nearest match.
      if (!float.IsNaN(dx)) pos.x += dx;
      if (!float.IsNaN(dy)) pos.y += dy;
      // The guide extents use the snapped position, so the guide spans both rects as drawn.
      if (!float.IsNaN(dx)) { guides.HasV = true; guides.VX = vx; guides.VY0 = Mathf.Min(pos.y, findX.y) - 16f; guides.VY1 = Mathf.Max(pos.y + h, findX.yMax) + 16f; }
      if (!float.IsNaN(dy)) { guides.HasH = true; guides.HY = hy; guides.HX0 = Mathf.Min(pos.x, findY.x)    - 16f; guides.HX1 = Mathf.Max(pos.x + w, findY.xMax) + 16f; }

      return pos;
    }
  }
}
