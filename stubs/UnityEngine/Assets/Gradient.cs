// Stand-in for Unity's Gradient: colour keys and alpha keys over 0..1, blended linearly.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Colour and alpha are keyed apart and blended straight between neighbouring keys; before
    /// the first key and after the last the end key holds. A new one is white and opaque.
    /// </summary>
    [Serializable]
    public class Gradient
    {
        [SerializeField]
        private GradientColorKey[] _colorKeys =
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f)
        };

        [SerializeField]
        private GradientAlphaKey[] _alphaKeys =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        };

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])_colorKeys.Clone(); }
            set { _colorKeys = Sorted(value, k => k.time) ?? Array.Empty<GradientColorKey>(); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])_alphaKeys.Clone(); }
            set { _alphaKeys = Sorted(value, k => k.time) ?? Array.Empty<GradientAlphaKey>(); }
        }

        /// <summary>
        /// This and the two key setters keep any number of keys, while Unity's Gradient holds at
        /// most eight colour keys and eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color color = Color.white;
            GradientColorKey[] c = _colorKeys;
            if (c != null && c.Length > 0)
            {
                int i = Span(c.Length, n => c[n].time, time, out float t);
                color = i < 0 ? c[0].color : i >= c.Length - 1 ? c[c.Length - 1].color : Color.Lerp(c[i].color, c[i + 1].color, t);
            }
            float alpha = 1f;
            GradientAlphaKey[] a = _alphaKeys;
            if (a != null && a.Length > 0)
            {
                int i = Span(a.Length, n => a[n].time, time, out float t);
                alpha = i < 0 ? a[0].alpha : i >= a.Length - 1 ? a[a.Length - 1].alpha : a[i].alpha + (a[i + 1].alpha - a[i].alpha) * t;
            }
            return new Color(color.r, color.g, color.b, alpha);
        }

        /// <summary>The key the time follows (-1 before the first) and how far it is toward the next.</summary>
        private static int Span(int count, Func<int, float> timeOf, float time, out float t)
        {
            t = 0f;
            if (time <= timeOf(0))
            {
                return -1;
            }
            for (int i = 0; i < count - 1; i++)
            {
                float from = timeOf(i);
                float to = timeOf(i + 1);
                if (time < to)
                {
                    t = to > from ? (time - from) / (to - from) : 1f;
                    return i;
                }
            }
            return count - 1;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> timeOf)
        {
            if (keys == null)
            {
                return null;
            }
            var copy = new System.Collections.Generic.List<T>(keys);
            var sorted = new System.Collections.Generic.List<T>(copy.Count);
            // Insertion keeps keys at the same time in the order given.
            foreach (T key in copy)
            {
                int at = sorted.Count;
                while (at > 0 && timeOf(sorted[at - 1]) > timeOf(key))
                {
                    at--;
                }
                sorted.Insert(at, key);
            }
            return sorted.ToArray();
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }
}
