/*
 * Geometry types for the sharpening view: an integer pixel coordinate with value equality, a small
 * float vector with arithmetic operators, and a blade shape. EdgeShape ties a row-major alpha mask
 * to a list of edge pixels, each paired by index with a facing pixel. Its constructor rejects a
 * mask of the wrong size or unpaired edge data.
 */
using System;

namespace RP.Sharpening
{
    public readonly struct Px : IEquatable<Px>
    {
        public readonly int X;
        public readonly int Y;

        public Px(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool Equals(Px o)
        {
            return X == o.X && Y == o.Y;
        }

        public override bool Equals(object o)
        {
            return o is Px p && Equals(p);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so this is (X * 397) ^ Y; equal coordinates
            // always give equal hashes.
            return X * 397 ^ Y;
        }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }
    }

    public readonly struct Vec
    {
        public readonly float X;
        public readonly float Y;

        public Vec(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vec operator +(Vec a, Vec b)
        {
            return new(a.X + b.X, a.Y + b.Y);
        }

        public static Vec operator -(Vec a, Vec b)
        {
            return new(a.X - b.X, a.Y - b.Y);
        }

        public static Vec operator *(Vec a, float k)
        {
            return new(a.X * k, a.Y * k);
        }

        public static Vec operator /(Vec a, float k)
        {
            return new(a.X / k, a.Y / k);
        }

        public override string ToString()
        {
            // Shows at most two decimals, with trailing zeros dropped.
            return $"({X:0.##}, {Y:0.##})";
        }
    }

    public sealed class EdgeShape
    {
        public readonly string Name;
        public readonly int W;
        public readonly int H;
        /// <summary>
        /// Row-major: pixel (x, y) sits at y * W + x.
        /// </summary>
        public readonly byte[] Alpha;
        public readonly Px[] Edge;
        /// <summary>
        /// Facing[i] belongs to Edge[i]; the constructor enforces equal lengths.
        /// </summary>
        public readonly Px[] Facing;

        public EdgeShape(string name, int w, int h, byte[] alpha, Px[] edge, Px[] facing)
        {
            if (alpha == null || alpha.Length != w * h)
            {
                throw new ArgumentException("alpha must be w x h");
            }

            if (edge == null || facing == null || edge.Length != facing.Length)
            {
                throw new ArgumentException("an edge pixel needs its facing");
            }

            // A null name is stored as an empty string.
            Name = name ?? "";
            W = w;
            H = h;
            Alpha = alpha;
            Edge = edge;
            Facing = facing;
        }

        public byte AlphaAt(int x, int y)
        {
            // Coordinates outside the mask read as fully transparent, so callers probing
            // neighbours at the border need no bounds checks of their own.
            return x < 0 || y < 0 || x >= W || y >= H ? (byte)0 : Alpha[y * W + x];
        }
    }
}
