// Stand-in for Unity.Mathematics' int2: a pair of ints, convertible to and from Vector2Int.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator int2(int v) => new int2(v, v);
        public static implicit operator int2(Vector2Int v) => new int2(v.x, v.y);
        public static implicit operator Vector2Int(int2 v) => new Vector2Int(v.x, v.y);
        public static implicit operator float2(int2 v) => new float2(v.x, v.y);

        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);
        /// <summary>
        /// Unity.Mathematics also multiplies int2 by int2 and int by int2; this stub has only int2
        /// times int.
        /// </summary>
        public static int2 operator *(int2 a, int b) => new int2(a.x * b, a.y * b);

        public bool Equals(int2 other) => x == other.x && y == other.y;

        public override bool Equals(object obj) => obj is int2 other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(x, y);

        public override string ToString() => $"int2({x}, {y})";
    }
}
