// Stand-in for Unity's AnimationCurve and Keyframe: a curve through keys, evaluated with cubic Hermite pieces.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Between two keys the value follows a cubic Hermite piece shaped by the first key's out
    /// tangent and the second key's in tangent (slopes in value per unit of time); an infinite
    /// tangent makes that piece a step. Before the first key and after the last the end values hold.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField]
        private Keyframe[] _keys;

        public AnimationCurve()
        {
            _keys = Array.Empty<Keyframe>();
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>A copy of the keys, in time order; setting sorts what is given.</summary>
        public Keyframe[] keys
        {
            get { return (Keyframe[])(_keys ?? Array.Empty<Keyframe>()).Clone(); }
            set
            {
                Keyframe[] sorted = value == null ? Array.Empty<Keyframe>() : (Keyframe[])value.Clone();
                // A stable sort, so keys at the same time keep the order they were given in.
                var order = new int[sorted.Length];
                for (int i = 0; i < order.Length; i++)
                {
                    order[i] = i;
                }
                Keyframe[] source = (Keyframe[])sorted.Clone();
                Array.Sort(order, (a, b) =>
                {
                    int byTime = source[a].time.CompareTo(source[b].time);
                    return byTime != 0 ? byTime : a.CompareTo(b);
                });
                for (int i = 0; i < order.Length; i++)
                {
                    sorted[i] = source[order[i]];
                }
                _keys = sorted;
            }
        }

        public float Evaluate(float time)
        {
            Keyframe[] k = _keys;
            if (k == null || k.Length == 0)
            {
                return 0f;
            }
            if (k.Length == 1 || time <= k[0].time)
            {
                return k[0].value;
            }
            if (time >= k[k.Length - 1].time)
            {
                return k[k.Length - 1].value;
            }
            int i = 0;
            while (i < k.Length - 2 && time >= k[i + 1].time)
            {
                i++;
            }
            Keyframe a = k[i];
            Keyframe b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f)
            {
                return b.value;
            }
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            float s = (time - a.time) / dt;
            float s2 = s * s;
            float s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        /// <summary>An S-shaped ease: flat at both ends.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }
    }

    /// <summary>A key of a curve: a value at a time, and the slopes coming in and going out.</summary>
    [Serializable]
    public struct Keyframe
    {
        [SerializeField]
        private float _time;

        [SerializeField]
        private float _value;

        [SerializeField]
        private float _inTangent;

        [SerializeField]
        private float _outTangent;

        /// <summary>A key with flat tangents.</summary>
        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            _time = time;
            _value = value;
            _inTangent = inTangent;
            _outTangent = outTangent;
        }

        public float time
        {
            get { return _time; }
            set { _time = value; }
        }

        public float value
        {
            get { return _value; }
            set { _value = value; }
        }

        public float inTangent
        {
            get { return _inTangent; }
            set { _inTangent = value; }
        }

        public float outTangent
        {
            get { return _outTangent; }
            set { _outTangent = value; }
        }
    }
}
