// Stand-in for UnityEngine.Splines' Spline and ISpline: a list of Bézier knots with tangent modes (auto-smooth worked out for real), measured and evaluated by length.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    /// <summary>What the evaluation helpers of SplineUtility read from a spline.</summary>
    public interface ISpline : IReadOnlyList<BezierKnot>
    {
        bool Closed { get; }

        float GetLength();

        BezierCurve GetCurve(int index);

        float GetCurveLength(int index);

        /// <summary>The curve's own t (0..1) at this distance along it.</summary>
        float GetCurveInterpolation(int curveIndex, float curveDistance);
    }

    /// <summary>
    /// Knots in order, each with a tangent mode. A curve joins each knot to the next (and the last to
    /// the first when closed). Auto-smooth knots take tangents along the line from the knot before to
    /// the one after, a third (the tension) of the way to each neighbour; linear knots have none. A
    /// position t (0..1) along the spline counts length, so evenly spaced t are evenly spaced points.
    /// </summary>
    [Serializable]
    public class Spline : ISpline, IList<BezierKnot>
    {
        /// <summary>The share of the distance to each neighbour an auto-smooth tangent reaches.</summary>
        public const float DefaultTension = 1f / 3f;

        [Serializable]
        private struct MetaData
        {
            public TangentMode Mode;
            public float Tension;

            public MetaData(TangentMode mode, float tension)
            {
                Mode = mode;
                Tension = tension;
            }
        }

        [SerializeField]
        private List<BezierKnot> m_Knots = new List<BezierKnot>();
        [SerializeField]
        private List<MetaData> m_MetaData = new List<MetaData>();
        [SerializeField]
        private bool m_Closed;
        [SerializeField]
        private Dictionary<string, SplineData<float>> m_FloatData = new Dictionary<string, SplineData<float>>();

        [NonSerialized]
        private Measure _measure;

        /// <summary>Raised after any spline's knots or closing change: the spline, the knot (or -1), and what changed.</summary>
        public static event Action<Spline, int, SplineModification> Changed;

        public Spline()
        {
        }

        public Spline(int knotCapacity, bool closed = false)
        {
            m_Knots = new List<BezierKnot>(knotCapacity);
            m_MetaData = new List<MetaData>(knotCapacity);
            m_Closed = closed;
        }

        public Spline(IEnumerable<BezierKnot> knots, bool closed = false)
        {
            m_Closed = closed;
            foreach (BezierKnot knot in knots)
            {
                InsertNoNotify(m_Knots.Count, knot, TangentMode.Broken, DefaultTension);
            }
            Recompute();
        }

        public Spline(IEnumerable<float3> knotPositions, TangentMode tangentMode = TangentMode.AutoSmooth, bool closed = false)
        {
            m_Closed = closed;
            foreach (float3 position in knotPositions)
            {
                InsertNoNotify(m_Knots.Count, new BezierKnot(position), tangentMode, DefaultTension);
            }
            Recompute();
        }

        public Spline(Spline spline)
        {
            m_Knots = new List<BezierKnot>(spline.m_Knots);
            m_MetaData = new List<MetaData>(spline.m_MetaData);
            m_Closed = spline.m_Closed;
        }

        // ---------------------------------------------------------------- knots

        public int Count
        {
            get { return m_Knots.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public BezierKnot this[int index]
        {
            get { return m_Knots[index]; }
            set { SetKnot(index, value); }
        }

        /// <summary>The knots in order; setting replaces them all (each keeping its own tangents).</summary>
        public IEnumerable<BezierKnot> Knots
        {
            get { return m_Knots; }
            set
            {
                var knots = new List<BezierKnot>(value);
                m_Knots.Clear();
                m_MetaData.Clear();
                foreach (BezierKnot knot in knots)
                {
                    InsertNoNotify(m_Knots.Count, knot, TangentMode.Broken, DefaultTension);
                }
                Recompute();
                Raise(-1, SplineModification.Default);
            }
        }

        public bool Closed
        {
            get { return m_Closed; }
            set
            {
                if (m_Closed == value)
                {
                    return;
                }
                m_Closed = value;
                Recompute();
                Raise(-1, SplineModification.ClosedModified);
            }
        }

        /// <summary>Adds the knot at the end with its tangents as given.</summary>
        public void Add(BezierKnot item) => Add(item, TangentMode.Broken);

        public void Add(BezierKnot item, TangentMode mode) => Add(item, mode, DefaultTension);

        public void Add(BezierKnot item, TangentMode mode, float tension) => Insert(m_Knots.Count, item, mode, tension);

        public void Add(float3 knotPosition, TangentMode tangentMode = TangentMode.AutoSmooth) => Add(new BezierKnot(knotPosition), tangentMode);

        public void Insert(int index, BezierKnot knot) => Insert(index, knot, TangentMode.Broken);

        public void Insert(int index, BezierKnot knot, TangentMode mode) => Insert(index, knot, mode, DefaultTension);

        public void Insert(int index, BezierKnot knot, TangentMode mode, float tension)
        {
            InsertNoNotify(index, knot, mode, tension);
            Recompute();
            Raise(index, SplineModification.KnotInserted);
        }

        public void RemoveAt(int index)
        {
            m_Knots.RemoveAt(index);
            m_MetaData.RemoveAt(index);
            Recompute();
            Raise(index, SplineModification.KnotRemoved);
        }

        public bool Remove(BezierKnot item)
        {
            int index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            m_Knots.Clear();
            m_MetaData.Clear();
            Recompute();
            Raise(-1, SplineModification.Default);
        }

        public bool Contains(BezierKnot item) => m_Knots.Contains(item);

        public int IndexOf(BezierKnot item) => m_Knots.IndexOf(item);

        public void CopyTo(BezierKnot[] array, int arrayIndex) => m_Knots.CopyTo(array, arrayIndex);

        public IEnumerator<BezierKnot> GetEnumerator() => m_Knots.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Sets the knot. Under Mirrored or Continuous the <paramref name="main"/> tangent is kept and the
        /// other follows it; under AutoSmooth or Linear only the position and rotation count.
        /// </summary>
        public void SetKnot(int index, BezierKnot value, BezierTangent main = BezierTangent.Out)
        {
            SetKnotNoNotify(index, value, main);
            Raise(index, SplineModification.KnotModified);
        }

        public void SetKnotNoNotify(int index, BezierKnot value, BezierTangent main = BezierTangent.Out)
        {
            m_Knots[index] = Constrained(value, Meta(index).Mode, main);
            Recompute();
        }

        public TangentMode GetTangentMode(int index) => Meta(index).Mode;

        public void SetTangentMode(TangentMode mode)
        {
            for (int i = 0; i < m_Knots.Count; i++)
            {
                ApplyMode(i, mode, BezierTangent.Out);
            }
            Recompute();
            Raise(-1, SplineModification.KnotModified);
        }

        public void SetTangentMode(int index, TangentMode mode, BezierTangent main = BezierTangent.Out)
        {
            ApplyMode(index, mode, main);
            Recompute();
            Raise(index, SplineModification.KnotModified);
        }

        private void InsertNoNotify(int index, BezierKnot knot, TangentMode mode, float tension)
        {
            EnsureMeta();
            m_Knots.Insert(index, Constrained(knot, mode, BezierTangent.Out));
            m_MetaData.Insert(index, new MetaData(mode, tension));
        }

        private void ApplyMode(int index, TangentMode mode, BezierTangent main)
        {
            MetaData meta = Meta(index);
            meta.Mode = mode;
            m_MetaData[index] = meta;
            m_Knots[index] = Constrained(m_Knots[index], mode, main);
        }

        /// <summary>The knot with its tangents made to agree with the mode (auto and linear ones are set by Recompute).</summary>
        private static BezierKnot Constrained(BezierKnot knot, TangentMode mode, BezierTangent main)
        {
            switch (mode)
            {
                case TangentMode.Mirrored:
                    if (main == BezierTangent.Out)
                    {
                        knot.TangentIn = -knot.TangentOut;
                    }
                    else
                    {
                        knot.TangentOut = -knot.TangentIn;
                    }
                    break;
                case TangentMode.Continuous:
                    if (main == BezierTangent.Out)
                    {
                        knot.TangentIn = -math.normalizesafe(knot.TangentOut) * math.length(knot.TangentIn);
                    }
                    else
                    {
                        knot.TangentOut = -math.normalizesafe(knot.TangentIn) * math.length(knot.TangentOut);
                    }
                    break;
                case TangentMode.Linear:
                    knot.TangentIn = float3.zero;
                    knot.TangentOut = float3.zero;
                    break;
            }
            return knot;
        }

        private MetaData Meta(int index)
        {
            EnsureMeta();
            return m_MetaData[index];
        }

        /// <summary>Knots that came without modes (filled in from data) keep their tangents as given.</summary>
        private void EnsureMeta()
        {
            while (m_MetaData.Count < m_Knots.Count)
            {
                m_MetaData.Add(new MetaData(TangentMode.Broken, DefaultTension));
            }
            if (m_MetaData.Count > m_Knots.Count)
            {
                m_MetaData.RemoveRange(m_Knots.Count, m_MetaData.Count - m_Knots.Count);
            }
        }

        /// <summary>Works out the tangents of the auto-smooth and linear knots, and drops the measurements.</summary>
        private void Recompute()
        {
            EnsureMeta();
            int n = m_Knots.Count;
            for (int i = 0; i < n; i++)
            {
                MetaData meta = m_MetaData[i];
                if (meta.Mode == TangentMode.Linear)
                {
                    BezierKnot knot = m_Knots[i];
                    knot.TangentIn = float3.zero;
                    knot.TangentOut = float3.zero;
                    m_Knots[i] = knot;
                }
                else if (meta.Mode == TangentMode.AutoSmooth)
                {
                    m_Knots[i] = AutoSmooth(i, meta.Tension);
                }
            }
            _measure = null;
        }

        private BezierKnot AutoSmooth(int index, float tension)
        {
            int n = m_Knots.Count;
            BezierKnot knot = m_Knots[index];
            // Unity's Spline turns an auto-smooth knot to face along its outgoing tangent and
            // keeps both tangents on the knot's local z axis. This stub leaves the rotation at
            // identity and writes the tangents as spline-space vectors, which gives the same curve
            // only because an identity rotation leaves them unturned.
            knot.Rotation = quaternion.identity;
            if (n < 2)
            {
                knot.TangentIn = float3.zero;
                knot.TangentOut = float3.zero;
                return knot;
            }
            float3 here = knot.Position;
            bool hasBefore = m_Closed || index > 0;
            bool hasAfter = m_Closed || index < n - 1;
            float3 before = hasBefore ? m_Knots[(index - 1 + n) % n].Position : here;
            float3 after = hasAfter ? m_Knots[(index + 1) % n].Position : here;
            // At an open end the missing neighbour is taken as the other one mirrored through the knot.
            if (!hasBefore)
            {
                before = here - (after - here);
            }
            if (!hasAfter)
            {
                after = here + (here - before);
            }
            float3 along = math.normalizesafe(after - before);
            if (math.lengthsq(along) == 0f)
            {
                along = math.normalizesafe(after - here);
            }
            // Unity's Spline does not scale the chord direction here. Its auto-smooth tangent
            // blends the previous, current and next positions with weights built from the two
            // neighbour distances raised to the tension, so where those distances differ its
            // curves bend otherwise. With equal distances on a straight line both give (after -
            // before) / 6; for example, neighbours 2 away on either side give tangents of length
            // 2/3.
            knot.TangentOut = along * (math.distance(here, after) * tension);
            knot.TangentIn = -along * (math.distance(before, here) * tension);
            return knot;
        }

        private void Raise(int knot, SplineModification modification)
        {
            Changed?.Invoke(this, knot, modification);
        }

        // ---------------------------------------------------------------- measuring

        /// <summary>The curves and their lengths, with a table of distance against t for each.</summary>
        private sealed class Measure
        {
            internal const int Steps = 48;
            internal BezierCurve[] Curves;
            internal float[] Starts;
            internal float[] Lengths;
            /// <summary>Per curve, Steps + 1 distances from its start at t = k / Steps.</summary>
            internal float[] Table;
            internal float Total;
        }

        private Measure Measured()
        {
            Measure measure = _measure;
            if (measure != null)
            {
                return measure;
            }
            int count = CurveCount;
            measure = new Measure
            {
                Curves = new BezierCurve[count],
                Starts = new float[count],
                Lengths = new float[count],
                Table = new float[count * (Measure.Steps + 1)]
            };
            float total = 0f;
            for (int c = 0; c < count; c++)
            {
                BezierCurve curve = new BezierCurve(m_Knots[c], m_Knots[(c + 1) % m_Knots.Count]);
                measure.Curves[c] = curve;
                measure.Starts[c] = total;
                int row = c * (Measure.Steps + 1);
                float length = 0f;
                float3 previous = curve.P0;
                for (int k = 1; k <= Measure.Steps; k++)
                {
                    float3 point = CurveUtility.EvaluatePosition(curve, k / (float)Measure.Steps);
                    length += math.distance(previous, point);
                    measure.Table[row + k] = length;
                    previous = point;
                }
                measure.Lengths[c] = length;
                total += length;
            }
            measure.Total = total;
            _measure = measure;
            return measure;
        }

        /// <summary>How many curves: one between each pair of neighbouring knots, and one more to close.</summary>
        internal int CurveCount
        {
            get
            {
                int n = m_Knots.Count;
                return n < 2 ? 0 : (m_Closed ? n : n - 1);
            }
        }

        public float GetLength() => Measured().Total;

        public float GetCurveLength(int index) => Measured().Lengths[index];

        public BezierCurve GetCurve(int index) => Measured().Curves[index];

        public float GetCurveInterpolation(int curveIndex, float curveDistance)
        {
            Measure measure = Measured();
            float length = measure.Lengths[curveIndex];
            if (length <= 0f)
            {
                return 0f;
            }
            if (curveDistance <= 0f)
            {
                return 0f;
            }
            if (curveDistance >= length)
            {
                return 1f;
            }
            int row = curveIndex * (Measure.Steps + 1);
            int lo = 0;
            int hi = Measure.Steps;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (measure.Table[row + mid] <= curveDistance)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            float a = measure.Table[row + lo];
            float b = measure.Table[row + hi];
            float share = b > a ? (curveDistance - a) / (b - a) : 0f;
            return (lo + share) / Measure.Steps;
        }

        /// <summary>The distance from the curve's start to its own t.</summary>
        internal float CurveDistanceAt(int curveIndex, float curveT)
        {
            Measure measure = Measured();
            float x = math.clamp(curveT, 0f, 1f) * Measure.Steps;
            int k = Math.Min((int)x, Measure.Steps - 1);
            int row = curveIndex * (Measure.Steps + 1);
            return math.lerp(measure.Table[row + k], measure.Table[row + k + 1], x - k);
        }

        /// <summary>The curve and its own t at t (0..1 of the length; wrapped when closed, clamped when open).</summary>
        internal bool Locate(float t, out int curve, out float curveT)
        {
            Measure measure = Measured();
            int count = measure.Curves.Length;
            curve = 0;
            curveT = 0f;
            if (count == 0)
            {
                return false;
            }
            if (float.IsNaN(t))
            {
                t = 0f;
            }
            if (m_Closed && (t < 0f || t > 1f))
            {
                t -= MathF.Floor(t);
            }
            t = math.clamp(t, 0f, 1f);
            if (measure.Total <= 0f)
            {
                float x = t * count;
                curve = Math.Min((int)x, count - 1);
                curveT = x - curve;
                return true;
            }
            float distance = t * measure.Total;
            int lo = 0;
            int hi = count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) >> 1;
                if (measure.Starts[mid] <= distance)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            curve = lo;
            curveT = GetCurveInterpolation(lo, distance - measure.Starts[lo]);
            return true;
        }

        /// <summary>The spline's t (0..1 of the length) at a curve's own t.</summary>
        internal float SplineT(int curve, float curveT)
        {
            Measure measure = Measured();
            if (measure.Curves.Length == 0)
            {
                return 0f;
            }
            if (measure.Total <= 0f)
            {
                return (curve + curveT) / measure.Curves.Length;
            }
            return (measure.Starts[curve] + CurveDistanceAt(curve, curveT)) / measure.Total;
        }

        // ---------------------------------------------------------------- data along the spline

        public SplineData<float> GetOrCreateFloatData(string key)
        {
            m_FloatData ??= new Dictionary<string, SplineData<float>>();
            if (!m_FloatData.TryGetValue(key, out SplineData<float> data))
            {
                data = new SplineData<float>();
                m_FloatData[key] = data;
            }
            return data;
        }

        public bool RemoveFloatData(string key) => m_FloatData != null && m_FloatData.Remove(key);

        public IEnumerable<string> GetFloatDataKeys() => m_FloatData?.Keys ?? (IEnumerable<string>)Array.Empty<string>();
    }
}
