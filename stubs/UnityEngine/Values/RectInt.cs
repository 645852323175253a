// Stand-in for Unity's RectInt: an axis-aligned rectangle on a whole-number grid.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct RectInt : IEquatable<RectInt>
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            x = xMin;
            y = yMin;
            this.width = width;
            this.height = height;
        }

        public RectInt(Vector2Int position, Vector2Int size)
        {
            x = position.x;
            y = position.y;
            width = size.x;
            height = size.y;
        }

        public Vector2Int position
        {
            get => new Vector2Int(x, y);
            set
            {
                x = value.x;
                y = value.y;
            }
        }

        public Vector2Int size
        {
            get => new Vector2Int(width, height);
            set
            {
                width = value.x;
                height = value.y;
            }
        }

        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        public Vector2Int min
        {
            get => new Vector2Int(xMin, yMin);
            set
            {
                xMin = value.x;
                yMin = value.y;
            }
        }

        public Vector2Int max
        {
            get => new Vector2Int(xMax, yMax);
            set
            {
                xMax = value.x;
                yMax = value.y;
            }
        }

        /// <summary>Moving the low edge keeps the high edge where it is.</summary>
        public int xMin
        {
            get => Math.Min(x, x + width);
            set
            {
                int oldMax = xMax;
                x = value;
                width = oldMax - x;
            }
        }

        public int yMin
        {
            get => Math.Min(y, y + height);
            set
            {
                int oldMax = yMax;
                y = value;
                height = oldMax - y;
            }
        }

        public int xMax
        {
            get => Math.Max(x, x + width);
            set => width = value - x;
        }

        public int yMax
        {
            get => Math.Max(y, y + height);
            set => height = value - y;
        }

        /// <summary>True when the cell lies inside: the low edges count, the high edges do not.</summary>
        public bool Contains(Vector2Int position) =>
            position.x >= xMin && position.y >= yMin && position.x < xMax && position.y < yMax;

        public bool Overlaps(RectInt other) =>
            other.xMin < xMax && other.xMax > xMin && other.yMin < yMax && other.yMax > yMin;

        public bool Equals(RectInt other) => x == other.x && y == other.y && width == other.width && height == other.height;
        public override bool Equals(object other) => other is RectInt r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }
}
