// Stand-in for UnityEngine.Splines' SplineUtility: evaluating a spline at a share of its length, its nearest point, bounds, and adding splines to a container.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public static class SplineUtility
    {
        public const float DefaultTension = Spline.DefaultTension;
        public const int PickResolutionDefault = 4;

        /// <summary>The point at t, a share (0..1) of the spline's length, in the spline's own space.</summary>
        public static float3 EvaluatePosition<T>(this T spline, float t) where T : ISpline
        {
            // An empty spline gives float3.zero in this stub, whereas Unity's
            // SplineUtility.EvaluatePosition returns float.PositiveInfinity in each component for
            // a spline with no knots.
            if (spline == null || spline.Count == 0)
            {
                return float3.zero;
            }
            if (!Locate(spline, t, out int curve, out float curveT))
            {
                return spline[0].Position;
            }
            return CurveUtility.EvaluatePosition(spline.GetCurve(curve), curveT);
        }

        /// <summary>
        /// The direction of travel at t, as long as the speed along the curve's own t. Where the curve
        /// has no speed (a knot with no tangents), the direction of the curve's chord stands in.
        /// </summary>
        public static float3 EvaluateTangent<T>(this T spline, float t) where T : ISpline
        {
            // Unity's EvaluateTangent returns float.PositiveInfinity for a spline with no knots,
            // not the zero vector given here.
            if (spline == null || spline.Count < 2 || !Locate(spline, t, out int curve, out float curveT))
            {
                return spline != null && spline.Count == 1 ? math.rotate(spline[0].Rotation, spline[0].TangentOut) : float3.zero;
            }
            BezierCurve bezier = spline.GetCurve(curve);
            float3 tangent = CurveUtility.EvaluateTangent(bezier, curveT);
            if (math.lengthsq(tangent) < 1e-12f)
            {
                tangent = bezier.P3 - bezier.P0;
            }
            return tangent;
        }

        /// <summary>The up direction at t: the knots' up (their rotation's +Y) blended along the curve.</summary>
        public static float3 EvaluateUpVector<T>(this T spline, float t) where T : ISpline
        {
            if (spline == null || spline.Count == 0)
            {
                return new float3(0f, 1f, 0f);
            }
            var up = new float3(0f, 1f, 0f);
            if (!Locate(spline, t, out int curve, out float curveT))
            {
                return math.rotate(Rotation(spline[0]), up);
            }
            float3 a = math.rotate(Rotation(spline[curve]), up);
            float3 b = math.rotate(Rotation(spline[(curve + 1) % spline.Count]), up);
            // This is a plain lerp between the two knots' ups, normalized; Unity's SplineUtility
            // works the up vector out along the curve with rotation-minimizing frames, so ups
            // between knots can differ from these.
            return math.normalizesafe(math.lerp(a, b, curveT), up);
        }

        public static bool Evaluate<T>(this T spline, float t, out float3 position, out float3 tangent, out float3 upVector) where T : ISpline
        {
            position = EvaluatePosition(spline, t);
            tangent = EvaluateTangent(spline, t);
            upVector = EvaluateUpVector(spline, t);
            return spline != null && spline.Count > 0;
        }

        public static int GetCurveCount<T>(this T spline) where T : ISpline
        {
            if (spline == null || spline.Count < 2)
            {
                return 0;
            }
            return spline.Closed ? spline.Count : spline.Count - 1;
        }

        /// <summary>
        /// The point of the spline nearest <paramref name="point"/> (both in the spline's space), found by
        /// sampling each curve and then closing in on the best sample; returns the distance to it.
        /// </summary>
        public static float GetNearestPoint<T>(T spline, float3 point, out float3 nearest, out float t,
            int resolution = PickResolutionDefault, int iterations = 2) where T : ISpline
        {
            nearest = float3.zero;
            t = 0f;
            if (spline == null || spline.Count == 0)
            {
                return float.PositiveInfinity;
            }
            int curves = GetCurveCount(spline);
            if (curves == 0)
            {
                nearest = spline[0].Position;
                return math.distance(point, nearest);
            }
            int samples = Math.Max(4, Math.Clamp(resolution, 2, 64) * 4);
            int bestCurve = 0;
            float bestT = 0f;
            float best = float.PositiveInfinity;
            for (int c = 0; c < curves; c++)
            {
                BezierCurve curve = spline.GetCurve(c);
                for (int k = 0; k <= samples; k++)
                {
                    float u = k / (float)samples;
                    float d = math.distancesq(point, CurveUtility.EvaluatePosition(curve, u));
                    if (d < best)
                    {
                        best = d;
                        bestCurve = c;
                        bestT = u;
                    }
                }
            }
            // Each pass looks again, finer, about the best place so far.
            BezierCurve chosen = spline.GetCurve(bestCurve);
            float half = 1f / samples;
            int passes = Math.Max(1, iterations) * 6;
            for (int pass = 0; pass < passes; pass++)
            {
                float from = Math.Max(0f, bestT - half);
                float to = Math.Min(1f, bestT + half);
                for (int k = 0; k <= 8; k++)
                {
                    float u = from + (to - from) * k / 8f;
                    float d = math.distancesq(point, CurveUtility.EvaluatePosition(chosen, u));
                    if (d < best)
                    {
                        best = d;
                        bestT = u;
                    }
                }
                half *= 0.25f;
            }
            nearest = CurveUtility.EvaluatePosition(chosen, bestT);
            t = spline is Spline own ? own.SplineT(bestCurve, bestT) : SplineT(spline, bestCurve, bestT);
            return math.sqrt(best);
        }

        /// <summary>The box round the whole curve (not just its knots), in the spline's space.</summary>
        public static Bounds GetBounds<T>(T spline) where T : ISpline
        {
            if (spline == null || spline.Count == 0)
            {
                return default;
            }
            var bounds = new Bounds(spline[0].Position, Vector3.zero);
            int curves = GetCurveCount(spline);
            for (int c = 0; c < curves; c++)
            {
                BezierCurve curve = spline.GetCurve(c);
                bounds.Encapsulate(curve.P0);
                bounds.Encapsulate(curve.P3);
                for (int axis = 0; axis < 3; axis++)
                {
                    foreach (float u in Turns(curve.P0[axis], curve.P1[axis], curve.P2[axis], curve.P3[axis]))
                    {
                        bounds.Encapsulate(CurveUtility.EvaluatePosition(curve, u));
                    }
                }
            }
            return bounds;
        }

        public static float CalculateLength<T>(T spline) where T : ISpline
        {
            return spline == null ? 0f : spline.GetLength();
        }

        public static Spline AddSpline(this ISplineContainer container)
        {
            var spline = new Spline();
            container.AddSpline(spline);
            return spline;
        }

        public static void AddSpline(this ISplineContainer container, Spline spline)
        {
            container.AddSpline(spline);
        }

        public static bool RemoveSplineAt(this ISplineContainer container, int splineIndex)
        {
            return container.RemoveSplineAt(splineIndex);
        }

        // ---------------------------------------------------------------- helpers

        private static bool Locate<T>(T spline, float t, out int curve, out float curveT) where T : ISpline
        {
            if (spline is Spline own)
            {
                return own.Locate(t, out curve, out curveT);
            }
            curve = 0;
            curveT = 0f;
            int count = GetCurveCount(spline);
            if (count == 0)
            {
                return false;
            }
            if (spline.Closed && (t < 0f || t > 1f))
            {
                t -= MathF.Floor(t);
            }
            float distance = math.clamp(t, 0f, 1f) * spline.GetLength();
            for (int c = 0; c < count; c++)
            {
                float length = spline.GetCurveLength(c);
                if (distance <= length || c == count - 1)
                {
                    curve = c;
                    curveT = spline.GetCurveInterpolation(c, distance);
                    return true;
                }
                distance -= length;
            }
            return false;
        }

        private static float SplineT<T>(T spline, int curve, float curveT) where T : ISpline
        {
            float total = spline.GetLength();
            if (total <= 0f)
            {
                return (curve + curveT) / Math.Max(1, GetCurveCount(spline));
            }
            float before = 0f;
            for (int c = 0; c < curve; c++)
            {
                before += spline.GetCurveLength(c);
            }
            return (before + CurveUtility.CalculateLength(Left(spline.GetCurve(curve), curveT))) / total;
        }

        private static BezierCurve Left(BezierCurve curve, float t)
        {
            CurveUtility.Split(curve, t, out BezierCurve left, out _);
            return left;
        }

        private static quaternion Rotation(BezierKnot knot)
        {
            // A knot made as default has a zero rotation; it means none.
            return math.dot(knot.Rotation.value, knot.Rotation.value) < 1e-12f ? quaternion.identity : knot.Rotation;
        }

        /// <summary>Where (0..1, ends left out) one coordinate of the curve stops rising or falling.</summary>
        private static float[] Turns(float p0, float p1, float p2, float p3)
        {
            // The derivative over 3 is a·t² + b·t + c.
            float a = -p0 + 3f * p1 - 3f * p2 + p3;
            float b = 2f * (p0 - 2f * p1 + p2);
            float c = p1 - p0;
            if (MathF.Abs(a) < 1e-9f)
            {
                if (MathF.Abs(b) < 1e-9f)
                {
                    return Array.Empty<float>();
                }
                float only = -c / b;
                return only > 0f && only < 1f ? new[] { only } : Array.Empty<float>();
            }
            float disc = b * b - 4f * a * c;
            if (disc < 0f)
            {
                return Array.Empty<float>();
            }
            float root = MathF.Sqrt(disc);
            float t1 = (-b + root) / (2f * a);
            float t2 = (-b - root) / (2f * a);
            bool in1 = t1 > 0f && t1 < 1f;
            bool in2 = t2 > 0f && t2 < 1f;
            if (in1 && in2)
            {
                return new[] { t1, t2 };
            }
            if (in1)
            {
                return new[] { t1 };
            }
            return in2 ? new[] { t2 } : Array.Empty<float>();
        }
    }
}
