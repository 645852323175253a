// Stand-in for Unity's EdgeCollider2D: an open chain of line segments, thickened by its edge radius.
using System;

namespace UnityEngine
{
    public sealed class EdgeCollider2D : Collider2D
    {
        private Vector2[] _points = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        private float _edgeRadius;

        public Vector2[] points
        {
            get { return (Vector2[])_points.Clone(); }
            set
            {
                // As in Unity, fewer than two points leave the chain as it was.
                if (value == null || value.Length < 2)
                {
                    return;
                }
                _points = (Vector2[])value.Clone();
                ShapeChanged();
            }
        }

        public float edgeRadius
        {
            get { return _edgeRadius; }
            set
            {
                _edgeRadius = Math.Max(0f, value);
                ShapeChanged();
            }
        }

        /// <summary>Points beyond the ends that shape how contacts at the ends behave; held, not simulated.</summary>
        public bool useAdjacentStartPoint { get; set; }

        public bool useAdjacentEndPoint { get; set; }

        public Vector2 adjacentStartPoint { get; set; }

        public Vector2 adjacentEndPoint { get; set; }

        internal override Shape2D Build(Space2D space)
        {
            var world = new Vector2[_points.Length];
            Vector2 shift = offset;
            for (int i = 0; i < world.Length; i++)
            {
                world[i] = space.Point(_points[i] + shift);
            }
            return Shape2D.Chain(world, _edgeRadius * space.Scale);
        }
    }
}
