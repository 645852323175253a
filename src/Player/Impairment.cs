using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// What is wrong with a man right now, by part: 0 as it is, 1 gone.
    /// 
    /// Anything that can disorder a man holds what it costs under a key of its own,
    /// and each place reads the combined total.
    /// </summary>
    public class Impairment : MonoBehaviour
    {
        public enum Part { Hands, Legs, Head, Breath }

        const int Parts = 4;

        /// <summary>
        /// One amount per source and part, and setting it again replaces it.
        /// </summary>
        readonly Dictionary<(object, Part), float> _sources = new Dictionary<(object, Part), float>();
        readonly float[] _total = new float[Parts];
        readonly List<(object, Part)> _scratch = new List<(object, Part)>();

        bool _dirty;
        float _seed;

        /// <summary>
        /// Each man gets his own offset into the noise, so wobbles do not move in step.
        /// </summary>
        void Awake() => _seed = Random.value * 100f;

        /// <summary>An amount of 0 takes the claim off.</summary>
        public void Set(object source, Part part, float amount)
        {
            // Anything at or under 0.001 counts as nothing and removes the claim.
            if (amount <= 0.001f)
            {
                if (_sources.Remove((source, part))) _dirty = true;
                return;
            }

            _sources[(source, part)] = Mathf.Clamp01(amount);
            _dirty = true;
        }

        /// <summary>Everything off - bandaged, rested, taken away.</summary>
        public void ClearAll()
        {
            _dirty |= _sources.Count > 0;
            _sources.Clear();
        }

        /// <summary>One source's whole claim.</summary>
        public void Clear(object source)
        {
            // Keys are collected first, because the dictionary cannot change while it is being
            // enumerated.
            _scratch.Clear();
            foreach (var key in _sources.Keys)
                if (key.Item1 == source) _scratch.Add(key);

            foreach (var key in _scratch) _sources.Remove(key);
            _dirty |= _scratch.Count > 0;
        }

        public float this[Part part]
        {
            get
            {
                // Totals are worked out only when read after a change.
                if (_dirty) Total();
                return _total[(int)part];
            }
        }

        public float Hands => this[Part.Hands];
        public float Legs => this[Part.Legs];
        public float Head => this[Part.Head];
        public float Breath => this[Part.Breath];

        void Total()
        {
            for (int i = 0; i < Parts; i++) _total[i] = 0f;

            // Combined, not summed: two things that half-spoil a hand must not spoil it
            // altogether.
            foreach (var pair in _sources)
            {
                int p = (int)pair.Key.Item2;
                // Two claims of 0.5 give 0.75, and the total never goes past 1.
                _total[p] = 1f - (1f - _total[p]) * (1f - pair.Value);
            }

            _dirty = false;
        }

        /// <summary>A drifting wobble in -1..1, its own rhythm per man and per part.</summary>
        public float Wander(float speed, float lane)
            => Mathf.PerlinNoise(Time.time * speed + _seed, lane * 7.3f + _seed) * 2f - 1f;

        /// <summary>
        /// Found on the component's own object or on a parent.
        /// </summary>
        public static Impairment Of(Component anything)
            => anything != null ? anything.GetComponentInParent<Impairment>() : null;
    }
}
