using UnityEngine;

namespace Modding.Maps
{
    /// <summary>What line a map kind is drawn with: none (a thing at a spot), a spline, a closed outline, or a building's footprint.</summary>
    public enum MapLines
    {
        None,
        Spline,
        Outline,
        Footprint,
    }

    /// <summary>How a line's knots bend: smooth on their own, or straight from knot to knot.</summary>
    public enum MapKnotMode
    {
        Auto,
        Line,
    }

    /// <summary>What a position snapped to.</summary>
    public enum SnapKind
    {
        None,
        Grid,
        Line,
        Knot,
        Thing,
    }

    /// <summary>Where MapSnap put a position, what it snapped to, and the piece, line and knot it caught.</summary>
    public struct Snapped
    {
        public Vector2 At;
        public SnapKind Kind;
        public string Id;
        public int Line;
        public int Knot;
    }
}
