// Stand-in for Unity's Random: one shared seeded generator (xorshift128) whose state can be saved and put back.
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>The whole state of the generator; copying it and setting it back replays the same rolls.</summary>
        [Serializable]
        public struct State
        {
            public int s0;
            public int s1;
            public int s2;
            public int s3;
        }

        private static uint _s0;
        private static uint _s1;
        private static uint _s2;
        private static uint _s3;

        static Random()
        {
            InitState(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);
        }

        public static State state
        {
            get => new State { s0 = (int)_s0, s1 = (int)_s1, s2 = (int)_s2, s3 = (int)_s3 };
            set
            {
                _s0 = (uint)value.s0;
                _s1 = (uint)value.s1;
                _s2 = (uint)value.s2;
                _s3 = (uint)value.s3;
            }
        }

        /// <summary>Starts the sequence over from a seed; the same seed gives the same rolls.</summary>
        public static void InitState(int seed)
        {
            unchecked
            {
                _s0 = (uint)seed;
                _s1 = _s0 * 1812433253u + 1u;
                _s2 = _s1 * 1812433253u + 1u;
                _s3 = _s2 * 1812433253u + 1u;
            }
        }

        private static uint Next()
        {
            uint t = _s0 ^ (_s0 << 11);
            _s0 = _s1;
            _s1 = _s2;
            _s2 = _s3;
            _s3 = _s3 ^ (_s3 >> 19) ^ t ^ (t >> 8);
            return _s3;
        }

        /// <summary>A number from 0 to 1, both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;

        /// <summary>A number from min to max, both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        /// <summary>A whole number from min up to but not including max; min when they are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (maxExclusive > minInclusive)
            {
                return (int)(minInclusive + Next() % (long)((long)maxExclusive - minInclusive));
            }
            return (int)(minInclusive - Next() % (long)((long)minInclusive - maxExclusive));
        }

        /// <summary>A point spread evenly over the disc of radius 1.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float radius = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }
    }
}
