// Stand-in for Unity.Mathematics' bool4: four bool lanes, the mask that float4 comparisons give.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct bool4 : IEquatable<bool4>
    {
        public bool x;
        public bool y;
        public bool z;
        public bool w;

        public bool4(bool x, bool y, bool z, bool w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public bool4(bool v)
        {
            x = v;
            y = v;
            z = v;
            w = v;
        }

        public bool this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    // This stub always checks the index and throws ArgumentOutOfRangeException,
                    // while Unity.Mathematics checks only when collection checks are enabled and
                    // then throws ArgumentException.
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator bool4(bool v) => new bool4(v);

        public static bool4 operator &(bool4 a, bool4 b) => new bool4(a.x & b.x, a.y & b.y, a.z & b.z, a.w & b.w);
        public static bool4 operator |(bool4 a, bool4 b) => new bool4(a.x | b.x, a.y | b.y, a.z | b.z, a.w | b.w);
        public static bool4 operator ^(bool4 a, bool4 b) => new bool4(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z, a.w ^ b.w);
        public static bool4 operator !(bool4 v) => new bool4(!v.x, !v.y, !v.z, !v.w);

        public bool Equals(bool4 other) => x == other.x && y == other.y && z == other.z && w == other.w;

        public override bool Equals(object obj) => obj is bool4 other && Equals(other);

        public override int GetHashCode() => (x ? 1 : 0) | (y ? 2 : 0) | (z ? 4 : 0) | (w ? 8 : 0);

        public override string ToString() => $"bool4({x}, {y}, {z}, {w})";
    }
}
