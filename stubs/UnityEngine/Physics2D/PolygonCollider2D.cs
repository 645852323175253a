// Stand-in for Unity's PolygonCollider2D: one or more closed paths; the area inside them (even-odd) is solid.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class PolygonCollider2D : Collider2D
    {
        private List<Vector2[]> _paths = new List<Vector2[]> { Pentagon() };

        /// <summary>The first path.</summary>
        public Vector2[] points
        {
            get { return _paths.Count > 0 ? (Vector2[])_paths[0].Clone() : Array.Empty<Vector2>(); }
            set
            {
                if (_paths.Count == 0)
                {
                    _paths.Add(null);
                }
                _paths[0] = value != null ? (Vector2[])value.Clone() : Array.Empty<Vector2>();
                ShapeChanged();
            }
        }

        public int pathCount
        {
            get { return _paths.Count; }
            set
            {
                int count = Math.Max(0, value);
                while (_paths.Count > count)
                {
                    _paths.RemoveAt(_paths.Count - 1);
                }
                while (_paths.Count < count)
                {
                    _paths.Add(Array.Empty<Vector2>());
                }
                ShapeChanged();
            }
        }

        public Vector2[] GetPath(int index)
        {
            return (Vector2[])_paths[index].Clone();
        }

        /// <summary>Sets a path; an index past the last path adds paths up to it.</summary>
        public void SetPath(int index, Vector2[] points)
        {
            SetPathCopy(index, points != null ? (Vector2[])points.Clone() : Array.Empty<Vector2>());
        }

        public void SetPath(int index, List<Vector2> points)
        {
            SetPathCopy(index, points != null ? points.ToArray() : Array.Empty<Vector2>());
        }

        private void SetPathCopy(int index, Vector2[] copy)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            while (_paths.Count <= index)
            {
                _paths.Add(Array.Empty<Vector2>());
            }
            _paths[index] = copy;
            ShapeChanged();
        }

        internal override Shape2D Build(Space2D space)
        {
            var rings = new List<Vector2[]>(_paths.Count);
            Vector2 shift = offset;
            foreach (Vector2[] path in _paths)
            {
                if (path == null || path.Length < 3)
                {
                    continue;
                }
                var ring = new Vector2[path.Length];
                for (int i = 0; i < path.Length; i++)
                {
                    ring[i] = space.Point(path[i] + shift);
                }
                rings.Add(ring);
            }
            // The paths stay whole rings in one even-odd shape here, whereas Unity splits a
            // polygon collider into convex pieces, so Unity can report several shapes where this
            // gives one.
            return Shape2D.Polygon(rings, 0f);
        }

        /// <summary>The shape a new polygon collider starts with: a pentagon of radius 0.5, point up.</summary>
        private static Vector2[] Pentagon()
        {
            var points = new Vector2[5];
            for (int i = 0; i < 5; i++)
            {
                float angle = (90f + 72f * i) * Mathf.Deg2Rad;
                points[i] = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 0.5f;
            }
            return points;
        }
    }
}
