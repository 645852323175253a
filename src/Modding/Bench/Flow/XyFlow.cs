using UnityEngine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Modding.Bench.Flow {

  /// <summary>Geometry for a node graph: the sides a pin hangs off of, routes, hits. Vectors live in the
  ///   same screen space as the graph: +x right, +y down.</summary>
  public static partial class XyFlow {

    /// <summary>
    /// The outward unit vector of a side. +y points down, so Top is (0,-1). Every value other than
    /// Left, Right and Top maps to (0,1).
    /// </summary>
    public static Vector2 Dir(Side s) {
      switch (s) {
        case Side.Left:  return new Vector2(-1f, 0f);
        case Side.Right: return new Vector2( 1f, 0f);
        case Side.Top:   return new Vector2( 0f,-1f);
        default:         return new Vector2( 0f, 1f);
      }
    }

    /// <summary>
    /// Any value other than Left, Right and Top counts as Bottom and gives Top.
    /// </summary>
    public static Side Opposite(Side s) {
      switch (s) {
        case Side.Left:  return Side.Right;
        case Side.Right: return Side.Left;
        case Side.Top:   return Side.Bottom;
        default:         return Side.Top;
      }
    }

    /// <summary>Which way a track must bend out of <paramref name="source"/>'s side to face
    ///   <paramref name="target"/> across the gap.</summary>
    static Vector2 Direction(Vector2 source, Side sourceSide, Vector2 target) {
      // Equal coordinates give the negative direction, because the test is strict.
      if (sourceSide == Side.Left || sourceSide == Side.Right) {
        return source.x < target.x ? new Vector2(1, 0) : new Vector2(-1, 0);
      }
      return source.y < target.y ? new Vector2(0, 1) : new Vector2(0, -1);
    }

    // --------------------------------------------------- edge label position

    /// <summary>The midpoint of the span between the two ends, with the half width and half height.</summary>
    public static Vector4 EdgeCenter(Vector2 source, Vector2 target) {
      // Example: source (0,0), target (10,4) gives width 5, x 5, height 2, y 2, so (5,2,5,2).
      float width  = Mathf.Abs(target.x - source.x) / 2f;
      float x      = target.x < source.x ? target.x + width : target.x - width;
      float height = Mathf.Abs(target.y - source.y) / 2f;
      float y      = target.y < source.y ? target.y + height : target.y - height;
      return new Vector4(x, y, width, height);
    }

    // ------------------------------------------------------- the Manhattan path

    /// <summary>
    /// The orthogonal route between two pins, written into <paramref name="into"/> as:
    ///   source, [offset point], corner, [second corner], [offset point], target
    /// where out of a pin it runs along <paramref name="sourceSide"/> (resp. <paramref name="targetSide"/>)
    /// for <paramref name="offset"/>.
    ///
    /// <paramref name="stepPosition"/> ∈ [0,1] is the fraction of the way between the two offset points
    /// where the route crosses over when the pins face each other. <paramref name="centerX"/> and
    /// <paramref name="centerY"/> override the crossing when given. <paramref name="label"/> is where
    /// a label for the route goes.
    /// </summary>
    public static void StepPoints(Vector2 source, Side sourceSide, Vector2 target, Side targetSide,
                                  float offset, float stepPosition,
                                  float? centerX, float? centerY,
                                  List<Vector2> into, out Vector2 label) {
      Vector2 sourceDir = Dir(sourceSide);
      Vector2 targetDir = Dir(targetSide);

      // The offset points sit offset units out from each pin along its side, e.g. a Right pin at
      // (100,50) with offset 20 gives (120,50).
      Vector2 s = new Vector2(source.x + sourceDir.x * offset, source.y + sourceDir.y * offset);
      Vector2 t = new Vector2(target.x + targetDir.x * offset, target.y + targetDir.y * offset);

      Vector2 facing = Direction(s, sourceSide, t);
      // axis is the component that facing moves along, and dirStep is its sign.
      int axis = facing.x == 0 ? 1 : 0;          // 1 = vertically, 0 = horizontally
      float dirStep = facing[axis];

      Vector2 a; Vector2 b = default; bool twoCorners = false;
      float cornerX, cornerY;
      Vector2 sourceShift = Vector2.zero;
      Vector2 targetShift = Vector2.zero;

      // Dir components are exactly -1, 0 or 1, so this exact compare is reliable. A product of -1
      // means the pins point opposite ways along the facing axis.
      if (sourceDir[axis] * targetDir[axis] == -1f) {
        // The pins face each other on the cross axis.
        cornerX = centerX ?? (axis == 0 ? s.x + (t.x - s.x) * stepPosition : (s.x + t.x) / 2f);
        cornerY = centerY ?? (axis == 0 ? (s.y + t.y) / 2f : s.y + (t.y - s.y) * stepPosition);
        // On the x axis, a source pointing along facing gives two corners sharing cornerX (a
        // vertical crossing). On the y axis it is the reverse. Otherwise the corners share
        // cornerY.
        if ((sourceDir[axis] == dirStep) == (axis == 0)) {
          a = new Vector2(cornerX, s.y); b = new Vector2(cornerX, t.y);
        } else {
          a = new Vector2(s.x, cornerY); b = new Vector2(t.x, cornerY);
        }
        twoCorners = true;

      } else {
        // The two possible single corners of an L-shaped route.
        Vector2 corner1 = new Vector2(s.x, t.y);
        Vector2 corner2 = new Vector2(t.x, s.y);
        a = axis == 0 ? (sourceDir.x == dirStep ? corner2 : corner1)
                      : (sourceDir.y == dirStep ? corner1 : corner2);

        // Pins on the same side and closer than the offset: pull one end's offset point back so
        // the route does not fold over itself.
        if (sourceSide == targetSide) {
          // The pins' own distance along the facing axis, measured before the offset.
          float overlap = Mathf.Abs(source[axis] - target[axis]);
          if (overlap <= offset) {
            // The shift is capped at offset - 1, so the moved end keeps at least one unit of its
            // stub. Example: offset 20 with overlap 5 gives 15, and with overlap 0 gives 19.
            float adjust = Mathf.Min(offset - 1f, offset - overlap);
            if (sourceDir[axis] == dirStep)
              sourceShift[axis] = (s[axis] > source[axis] ? -1f : 1f) * adjust;
            else
              targetShift[axis] = (t[axis] > target[axis] ? -1f : 1f) * adjust;
          }
        }

        // For perpendicular sides the corner is chosen from the sign of sourceDir, sameDir and
        // which end lies further along axis2.
        if (sourceSide != targetSide) {
          int axis2 = axis == 0 ? 1 : 0;
          bool sameDir = sourceDir[axis] == targetDir[axis2];
          bool sourceGtTarget = s[axis2] > t[axis2];
          bool sourceLtTarget = s[axis2] < t[axis2];
          if (sourceDir[axis] == 1f && ((!sameDir && sourceGtTarget) || (sameDir && sourceLtTarget)) ||
              sourceDir[axis] != 1f && ((!sameDir && sourceLtTarget) || (sameDir && sourceGtTarget))) {
            a = axis == 0 ? corner1 : corner2;
          }
        }

        // The label sits midway between the two offset points along whichever axis they reach
        // farther from the corner.
        Vector2 aStepping = s + sourceShift;
        Vector2 bStepping = t + targetShift;
        float distStepX = Mathf.Max(Mathf.Abs(aStepping.x - a.x), Mathf.Abs(bStepping.x - a.x));
        float distStepY = Mathf.Max(Mathf.Abs(aStepping.y - a.y), Mathf.Abs(bStepping.y - a.y));
        // On a tie the label takes the x midpoint.
        if (distStepX >= distStepY) {
          cornerX = (aStepping.x + bStepping.x) / 2f; cornerY = a.y;
        } else {
          cornerX = a.x; cornerY = (aStepping.y + bStepping.y) / 2f;
        }
      }

      // Both shifts stay zero in the facing branch, so these are just the offset points there.
      Vector2 aFan = s + sourceShift;
      Vector2 bFan = t + targetShift;
      // join is the corner that the target's offset point follows.
      Vector2 join = twoCorners ? b : a;

      // into is reused, so it is cleared first. It ends with 3 to 6 points.
      into.Clear();
      into.Add(source);
      // The exact compare drops a point equal to the corner, which would otherwise give a
      // zero-length run.
      if (aFan.x != a.x || aFan.y != a.y) into.Add(aFan);   // source offset point, unless it is the corner
      into.Add(a);
      if (twoCorners) into.Add(b);           // second corner when the pins face each other
      if (bFan.x != join.x || bFan.y != join.y) into.Add(bFan); // target offset point, unless it is the last corner
      into.Add(target);

      // In the facing branch this is the crossing point between the two corners.
      label = new Vector2(cornerX, cornerY);
    }
  }
}
