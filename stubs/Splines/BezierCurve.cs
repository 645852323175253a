// Stand-in for UnityEngine.Splines' BezierCurve and CurveUtility: one cubic Bézier segment, evaluated for real.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    [Serializable]
    public struct BezierCurve : IEquatable<BezierCurve>
    {
        public float3 P0;
        public float3 P1;
        public float3 P2;
        public float3 P3;

        public BezierCurve(float3 p0, float3 p1, float3 p2, float3 p3)
        {
            P0 = p0;
            P1 = p1;
            P2 = p2;
            P3 = p3;
        }

        /// <summary>The curve from one knot to the next, through their handles.</summary>
        public BezierCurve(BezierKnot a, BezierKnot b)
            : this(a.Position, a.OutHandle, b.InHandle, b.Position)
        {
        }

        /// <summary>The same curve with each control point moved by the transform's matrix (an affine map keeps a Bézier a Bézier).</summary>
        internal BezierCurve Transformed(Transform transform)
        {
            if (transform == null)
            {
                return this;
            }
            return new BezierCurve(
                transform.TransformPoint(P0), transform.TransformPoint(P1),
                transform.TransformPoint(P2), transform.TransformPoint(P3));
        }

        public bool Equals(BezierCurve other) => P0.Equals(other.P0) && P1.Equals(other.P1) && P2.Equals(other.P2) && P3.Equals(other.P3);

        public override bool Equals(object obj) => obj is BezierCurve other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(P0, P1, P2, P3);
    }

    public static class CurveUtility
    {
        /// <summary>The point at t (0..1 of the curve's parameter, not of its length).</summary>
        public static float3 EvaluatePosition(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float u = 1f - t;
            return u * u * u * curve.P0 + 3f * u * u * t * curve.P1 + 3f * u * t * t * curve.P2 + t * t * t * curve.P3;
        }

        /// <summary>The derivative at t: the direction of travel, as long as the speed along t.</summary>
        public static float3 EvaluateTangent(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float u = 1f - t;
            return 3f * u * u * (curve.P1 - curve.P0) + 6f * u * t * (curve.P2 - curve.P1) + 3f * t * t * (curve.P3 - curve.P2);
        }

        /// <summary>The length of the polyline through resolution + 1 evenly spaced points of t.</summary>
        public static float CalculateLength(BezierCurve curve, int resolution = 30)
        {
            resolution = Math.Max(1, resolution);
            float length = 0f;
            float3 previous = curve.P0;
            for (int i = 1; i <= resolution; i++)
            {
                float3 point = EvaluatePosition(curve, i / (float)resolution);
                length += math.distance(previous, point);
                previous = point;
            }
            return length;
        }

        /// <summary>Splits the curve at t into the part before and the part after (de Casteljau).</summary>
        public static void Split(BezierCurve curve, float t, out BezierCurve left, out BezierCurve right)
        {
            t = math.clamp(t, 0f, 1f);
            float3 a = math.lerp(curve.P0, curve.P1, t);
            float3 b = math.lerp(curve.P1, curve.P2, t);
            float3 c = math.lerp(curve.P2, curve.P3, t);
            float3 d = math.lerp(a, b, t);
            float3 e = math.lerp(b, c, t);
            float3 p = math.lerp(d, e, t);
            left = new BezierCurve(curve.P0, a, d, p);
            right = new BezierCurve(p, e, c, curve.P3);
        }
    }
}
