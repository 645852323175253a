// Stand-in for UnityEngine.Splines' SplineContainer and ISplineContainer: the component holding a game object's splines, evaluated in world space through its transform.
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    /// <summary>
    /// Unity's ISplineContainer also has a KnotLinkCollection of linked knots, and Unity's
    /// container keeps it in step as splines are added or removed; this stub keeps no knot links at
    /// all.
    /// </summary>
    public interface ISplineContainer
    {
        IReadOnlyList<Spline> Splines { get; set; }

        void AddSpline(Spline spline);

        bool RemoveSplineAt(int splineIndex);
    }

    /// <summary>
    /// The splines live in the object's local space; the Evaluate and length methods answer in world
    /// space, through the transform (its position, rotation and scale).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SplineContainer : MonoBehaviour, ISplineContainer
    {
        [SerializeField]
        private Spline[] m_Splines = { new Spline() };

        /// <summary>The first spline, or null when there is none; setting it replaces the first (or adds one).</summary>
        public Spline Spline
        {
            get { return m_Splines != null && m_Splines.Length > 0 ? m_Splines[0] : null; }
            set
            {
                if (m_Splines == null || m_Splines.Length == 0)
                {
                    m_Splines = new[] { value };
                }
                else
                {
                    m_Splines[0] = value;
                }
            }
        }

        public IReadOnlyList<Spline> Splines
        {
            get { return m_Splines ??= Array.Empty<Spline>(); }
            set
            {
                if (value == null)
                {
                    m_Splines = Array.Empty<Spline>();
                    return;
                }
                m_Splines = new Spline[value.Count];
                for (int i = 0; i < value.Count; i++)
                {
                    m_Splines[i] = value[i];
                }
            }
        }

        public Spline this[int index]
        {
            get { return m_Splines[index]; }
        }

        public Spline AddSpline()
        {
            var spline = new Spline();
            AddSpline(spline);
            return spline;
        }

        public void AddSpline(Spline spline)
        {
            var splines = new Spline[Splines.Count + 1];
            Array.Copy(m_Splines, splines, m_Splines.Length);
            splines[splines.Length - 1] = spline;
            m_Splines = splines;
        }

        public bool RemoveSplineAt(int splineIndex)
        {
            if (splineIndex < 0 || splineIndex >= Splines.Count)
            {
                return false;
            }
            var splines = new List<Spline>(m_Splines);
            splines.RemoveAt(splineIndex);
            m_Splines = splines.ToArray();
            return true;
        }

        // ---------------------------------------------------------------- in world space

        public float3 EvaluatePosition(float t) => EvaluatePosition(0, t);

        public float3 EvaluatePosition(int splineIndex, float t) => EvaluatePosition(m_Splines[splineIndex], t);

        /// <summary>The world point at t (a share, 0..1, of the spline's length).</summary>
        public float3 EvaluatePosition<T>(T spline, float t) where T : ISpline
        {
            return transform.TransformPoint(SplineUtility.EvaluatePosition(spline, t));
        }

        public float3 EvaluateTangent(float t) => EvaluateTangent(0, t);

        public float3 EvaluateTangent(int splineIndex, float t) => EvaluateTangent(m_Splines[splineIndex], t);

        public float3 EvaluateTangent<T>(T spline, float t) where T : ISpline
        {
            return transform.TransformVector(SplineUtility.EvaluateTangent(spline, t));
        }

        public float3 EvaluateUpVector(float t) => EvaluateUpVector(0, t);

        public float3 EvaluateUpVector(int splineIndex, float t) => EvaluateUpVector(m_Splines[splineIndex], t);

        public float3 EvaluateUpVector<T>(T spline, float t) where T : ISpline
        {
            return math.normalizesafe(transform.TransformDirection(SplineUtility.EvaluateUpVector(spline, t)), new float3(0f, 1f, 0f));
        }

        public bool Evaluate(int splineIndex, float t, out float3 position, out float3 tangent, out float3 upVector)
        {
            Spline spline = m_Splines[splineIndex];
            position = EvaluatePosition(spline, t);
            tangent = EvaluateTangent(spline, t);
            upVector = EvaluateUpVector(spline, t);
            return spline.Count > 0;
        }

        public float CalculateLength() => CalculateLength(0);

        /// <summary>The spline's length in world space (scaled as the transform scales it).</summary>
        public float CalculateLength(int splineIndex)
        {
            Spline spline = m_Splines[splineIndex];
            Transform own = transform;
            if (own.lossyScale == Vector3.one)
            {
                return spline.GetLength();
            }
            float length = 0f;
            int curves = spline.GetCurveCount();
            for (int c = 0; c < curves; c++)
            {
                length += CurveUtility.CalculateLength(spline.GetCurve(c).Transformed(own), 48);
            }
            return length;
        }
    }
}
