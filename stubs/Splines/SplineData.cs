// Stand-in for UnityEngine.Splines' SplineData<T> and DataPoint<T>: values kept at places along a spline.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Splines
{
    [Serializable]
    public struct DataPoint<TDataType>
    {
        [SerializeField]
        private float m_Index;
        [SerializeField]
        private TDataType m_Value;

        public DataPoint(float index, TDataType value)
        {
            m_Index = index;
            m_Value = value;
        }

        /// <summary>Where along the spline, in the data's PathIndexUnit.</summary>
        public float Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        public TDataType Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
    }

    /// <summary>Points of data kept in order of their place along the spline.</summary>
    [Serializable]
    public class SplineData<T> : IEnumerable<DataPoint<T>>
    {
        [SerializeField]
        private List<DataPoint<T>> m_DataPoints = new List<DataPoint<T>>();
        [SerializeField]
        private PathIndexUnit m_IndexUnit = PathIndexUnit.Knot;
        /// <summary>
        /// Only the constructor sets this here, and no member reads it; Unity's SplineData also
        /// exposes it through a DefaultValue property that can be read and changed.
        /// </summary>
        [SerializeField]
        private T m_DefaultValue;

        public SplineData()
        {
        }

        public SplineData(T init)
        {
            m_DefaultValue = init;
        }

        public PathIndexUnit PathIndexUnit
        {
            get { return m_IndexUnit; }
            set { m_IndexUnit = value; }
        }

        public int Count
        {
            get { return m_DataPoints.Count; }
        }

        public DataPoint<T> this[int index]
        {
            get { return m_DataPoints[index]; }
            set
            {
                m_DataPoints.RemoveAt(index);
                Add(value);
            }
        }

        /// <summary>Adds the point in order of its index; returns where it went.</summary>
        public int Add(DataPoint<T> dataPoint)
        {
            int at = m_DataPoints.Count;
            while (at > 0 && m_DataPoints[at - 1].Index > dataPoint.Index)
            {
                at--;
            }
            m_DataPoints.Insert(at, dataPoint);
            return at;
        }

        public int Add(float t, T data) => Add(new DataPoint<T>(t, data));

        public void RemoveAt(int index) => m_DataPoints.RemoveAt(index);

        public void Clear() => m_DataPoints.Clear();

        public IEnumerator<DataPoint<T>> GetEnumerator() => m_DataPoints.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
