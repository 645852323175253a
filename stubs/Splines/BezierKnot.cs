// Stand-in for UnityEngine.Splines' BezierKnot and the small enums beside it: a knot's position, its two tangents and its rotation.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    /// <summary>
    /// A point the spline passes through. The tangents are offsets from the position, turned by the
    /// rotation: the curve leaving the knot heads for Position + Rotation·TangentOut.
    /// </summary>
    [Serializable]
    public struct BezierKnot : IEquatable<BezierKnot>
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;
        public quaternion Rotation;

        public BezierKnot(float3 position)
            : this(position, float3.zero, float3.zero, quaternion.identity)
        {
        }

        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut)
            : this(position, tangentIn, tangentOut, quaternion.identity)
        {
        }

        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        {
            Position = position;
            TangentIn = tangentIn;
            TangentOut = tangentOut;
            Rotation = rotation;
        }

        /// <summary>The incoming handle's point, in the spline's space.</summary>
        internal float3 InHandle
        {
            get { return Position + math.rotate(Rotation, TangentIn); }
        }

        /// <summary>The outgoing handle's point, in the spline's space.</summary>
        internal float3 OutHandle
        {
            get { return Position + math.rotate(Rotation, TangentOut); }
        }

        public bool Equals(BezierKnot other)
        {
            return Position.Equals(other.Position) && TangentIn.Equals(other.TangentIn)
                && TangentOut.Equals(other.TangentOut) && Rotation.Equals(other.Rotation);
        }

        public override bool Equals(object obj) => obj is BezierKnot other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Position, TangentIn, TangentOut, Rotation);

        public override string ToString() => $"{{{Position}, {TangentIn}, {TangentOut}, {Rotation}}}";
    }

    /// <summary>How a knot's tangents are kept.</summary>
    public enum TangentMode
    {
        /// <summary>Worked out from the neighbouring knots, so the curve runs smoothly through.</summary>
        AutoSmooth = 0,
        /// <summary>No tangents: straight lines to the neighbours.</summary>
        Linear = 1,
        /// <summary>The two tangents are opposite and as long as each other.</summary>
        Mirrored = 2,
        /// <summary>The two tangents are opposite; each keeps its own length.</summary>
        Continuous = 3,
        /// <summary>Each tangent as it is given.</summary>
        Broken = 4
    }

    public enum BezierTangent
    {
        In = 0,
        Out = 1
    }

    /// <summary>What changed in a spline, as told by <see cref="Spline.Changed"/>.</summary>
    public enum SplineModification
    {
        Default,
        ClosedModified,
        KnotModified,
        KnotInserted,
        KnotRemoved
    }

    /// <summary>What a spline position counts: distance along it, a 0..1 share of its length, or knots (1.5 is halfway from knot 1 to knot 2).</summary>
    public enum PathIndexUnit
    {
        Distance = 0,
        Normalized = 1,
        Knot = 2
    }
}
