using UnityEngine;
using System.Collections.Generic;

namespace Modding.Bench.Flow {
  public static partial class XyFlow {

    /// <summary>A pin's mouth, keyed by node, pin name and whether it is an output.</summary>
    public struct Handle {
      public string  Node;
      public string  Pin;
      public bool    Out;
      public Vector2 Center;
    }

    /// <summary>Where on a handle's rect a pin is drawn: centred on the chosen side, or at the rect's
    ///   centre when <paramref name="center"/> is set.</summary>
    public static Vector2 HandlePoint(Rect handle, Side side, bool center = false) {
      // center overrides side entirely.
      if (center) return handle.center;
      switch (side) {
        case Side.Top:    return new Vector2(handle.x + handle.width / 2f, handle.y);
        case Side.Right:  return new Vector2(handle.x + handle.width, handle.y + handle.height / 2f);
        case Side.Bottom: return new Vector2(handle.x + handle.width / 2f, handle.y + handle.height);
        default:          return new Vector2(handle.x, handle.y + handle.height / 2f);
      }
    }

    /// <summary>Which handle within <paramref name="radius"/> a drag ends up on, skipping the handle it
    ///   started from; -1 if none. On an exact tie a handle of the other direction than
    ///   <paramref name="from"/> replaces one of the same direction.</summary>
    public static int ClosestHandle(Vector2 position, float radius, IReadOnlyList<Handle> handles, Handle from) {
      int index = -1;
      float best = float.PositiveInfinity;

      for (int i = 0; i < handles.Count; i++) {
        Handle h = handles[i];
        // A handle is identified by node, pin and direction. The same pin in the other direction
        // is still a candidate.
        if (h.Node == from.Node && h.Out == from.Out && h.Pin == from.Pin) continue;
        float dist = Vector2.Distance(h.Center, position);
        // The radius is inclusive.
        if (dist > radius) continue;
        // A strictly smaller distance wins, so among equal handles the first kept stays. The
        // exception is an opposite-direction handle replacing a same-direction one.
        if (dist < best || (dist == best && index >= 0 && handles[index].Out == from.Out && h.Out != from.Out)) {
          index = i;
          best  = dist;
        }
      }

      return index;
    }

    // -------------------------------------------------------- selection rect

    public static float Overlap(Rect a, Rect b) {
      // Each extent is clamped to 0. Two negative extents from disjoint rects would otherwise
      // multiply to a positive area.
      float dx = Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.x, b.x));
      float dy = Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.y, b.y));
      return dx * dy;
    }

    /// <summary>Whether a node counts as caught by a selection rubber band: overlapping it at all when
    ///   <paramref name="partially"/>, otherwise being entirely covered.</summary>
    public static bool Inside(Rect node, Rect selection, bool partially) {
      float area = Overlap(selection, node);
      // With partially false, a zero-area node always counts, since any overlap is at least 0.
      return partially ? area > 0f : area >= node.width * node.height;
    }

    public static Rect Union(Rect a, Rect b) => Rect.MinMaxRect(
      Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));

    /// <summary>The rect spanned by two corners in either order, so a band can be dragged any way.</summary>
    public static Rect Span(Vector2 a, Vector2 b) => Rect.MinMaxRect(
      Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));

    /// <summary>Snaps a flow-space point onto a grid of <paramref name="grid"/> spacing; with no grid (spacing ≤ 0), returns it unchanged.</summary>
    public static Vector2 Snap(Vector2 p, float grid) =>
      grid > 0f
        ? new Vector2(grid * Mathf.Round(p.x / grid), grid * Mathf.Round(p.y / grid))
        : p;
  }
}
