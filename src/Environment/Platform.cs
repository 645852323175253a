using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A floor raised over the ground that bodies stand and walk on: a wall walk or a deck laid along
    /// a line (width wide), or a storey of a building laid as a grid of cells. Steps and ladders lead
    /// onto it (steps) and from it onto others (ups).
    /// </summary>
    public class Platform : MonoBehaviour
    {
        /// <summary>The size of a cell of an area floor, in world units.</summary>
        private const float Cell = 0.03125f;

        /// <summary>Every enabled floor.</summary>
        public static readonly List<Platform> All = new List<Platform>();

        [Tooltip("Whether it stands on the ground, so nothing passes under it.")]
        public bool claimsGround = true;
        [Tooltip("How wide a floor laid along its line is.")]
        public float width = 1f;
        [Tooltip("How high over the ground it is.")]
        public float height;
        /// <summary>The line a floor without an area is laid along, in the world.</summary>
        public readonly List<Vector2> line = new List<Vector2>();
        /// <summary>Its own walls, which are not counted as something over it.</summary>
        public readonly List<Collider2D> blocks = new List<Collider2D>();
        /// <summary>The ways up onto it.</summary>
        public readonly List<Steps> steps = new List<Steps>();
        /// <summary>The ways up from it onto another.</summary>
        public readonly List<Steps> ups = new List<Steps>();

        private bool[] _area;
        private RectInt _cells;

        /// <summary>Whether it is laid as cells rather than along a line.</summary>
        public bool HasArea => _area != null;

        /// <summary>The rectangle it covers in the world.</summary>
        public Rect Bounds
        {
            get
            {
                if (_area != null)
                    return new Rect(_cells.x * Cell, _cells.y * Cell, _cells.width * Cell, _cells.height * Cell);
                if (line.Count == 0) return new Rect(transform.position, Vector2.zero);
                Vector2 low = line[0], high = line[0];
                foreach (var p in line)
                {
                    low = Vector2.Min(low, p);
                    high = Vector2.Max(high, p);
                }
                float half = width * 0.5f;
                return Rect.MinMaxRect(low.x - half, low.y - half, high.x + half, high.y + half);
            }
        }

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>Lays it as cells: ground[x + y * width] for each cell of cells, in world pixels.</summary>
        public void SetArea(bool[] ground, RectInt cells)
        {
            _area = ground;
            _cells = cells;
        }

        /// <summary>The floor at a point, the highest where floors lie over one another; null on the ground.</summary>
        public static Platform At(Vector2 at)
        {
            Platform best = null;
            foreach (var floor in All)
            {
                if (floor == null || !floor.isActiveAndEnabled || !floor.Contains(at, 0f)) continue;
                if (best == null || floor.height > best.height) best = floor;
            }
            return best;
        }

        /// <summary>Whether a point is on it; slack widens it (or, below 0, narrows it).</summary>
        public bool Contains(Vector2 at, float slack)
        {
            if (_area != null)
            {
                if (slack == 0f) return Solid(at);
                bool inside = Solid(at);
                // Widened, any of the four points out along the axes will do; narrowed, all must stand.
                float s = Mathf.Abs(slack);
                bool any = inside, all = inside;
                foreach (var d in Sides)
                {
                    bool on = Solid(at + d * s);
                    any |= on;
                    all &= on;
                }
                return slack > 0f ? any : all;
            }
            if (line.Count == 0) return false;
            return Distance(at) <= width * 0.5f + slack;
        }

        private static readonly Vector2[] Sides = { Vector2.right, Vector2.left, Vector2.up, Vector2.down };

        /// <summary>The point on it nearest to a point.</summary>
        public Vector2 Clamp(Vector2 at)
        {
            if (_area != null)
            {
                if (Solid(at)) return at;
                // The nearest cell that stands, brought back to the edge of that cell.
                float best = float.MaxValue;
                Vector2 found = at;
                for (int y = 0; y < _cells.height; y++)
                    for (int x = 0; x < _cells.width; x++)
                    {
                        if (!_area[x + y * _cells.width]) continue;
                        var low = new Vector2((_cells.x + x) * Cell, (_cells.y + y) * Cell);
                        var near = Vector2.Max(low, Vector2.Min(low + Vector2.one * Cell * 0.999f, at));
                        float d = (near - at).sqrMagnitude;
                        if (d < best) { best = d; found = near; }
                    }
                return found;
            }
            if (line.Count == 0) return at;
            if (line.Count == 1) return line[0];
            Vector2 middle = Point(Along(at));
            Vector2 off = at - middle;
            float half = width * 0.5f;
            return off.magnitude <= half ? at : middle + off.normalized * half;
        }

        /// <summary>How far along its line the point nearest to a point is.</summary>
        public float Along(Vector2 at)
        {
            float best = float.MaxValue, found = 0f, run = 0f;
            for (int i = 1; i < line.Count; i++)
            {
                Vector2 a = line[i - 1], b = line[i];
                Vector2 d = b - a;
                float length = d.magnitude;
                float t = length > 1e-6f ? Mathf.Clamp01(Vector2.Dot(at - a, d) / (length * length)) : 0f;
                float gap = (a + d * t - at).sqrMagnitude;
                if (gap < best) { best = gap; found = run + t * length; }
                run += length;
            }
            return found;
        }

        /// <summary>The point a distance along its line, held to its ends.</summary>
        public Vector2 Point(float along)
        {
            if (line.Count == 0) return transform.position;
            if (along <= 0f) return line[0];
            for (int i = 1; i < line.Count; i++)
            {
                float length = Vector2.Distance(line[i - 1], line[i]);
                if (along <= length)
                    return length > 1e-6f ? Vector2.Lerp(line[i - 1], line[i], along / length) : line[i];
                along -= length;
            }
            return line[line.Count - 1];
        }

        /// <summary>The way to head from a point on it for another, kept on it: straight for the
        /// nearest point on it to the goal.</summary>
        public Vector2 Toward(Vector2 here, Vector2 to)
        {
            Vector2 goal = Clamp(to);
            if (_area == null && line.Count >= 2)
            {
                // Along a line the way runs down the line first, then across to the goal.
                float from = Along(here), at = Along(goal);
                float step = Mathf.Clamp(at - from, -0.5f, 0.5f);
                Vector2 ahead = Point(from + step) + (goal - Point(at)) * (Mathf.Abs(at - from) <= 0.5f ? 1f : 0f);
                return (ahead - here).normalized;
            }
            return (goal - here).normalized;
        }

        private bool Solid(Vector2 at)
        {
            int x = Mathf.FloorToInt(at.x / Cell) - _cells.x;
            int y = Mathf.FloorToInt(at.y / Cell) - _cells.y;
            if (x < 0 || y < 0 || x >= _cells.width || y >= _cells.height) return false;
            int i = x + y * _cells.width;
            return i < _area.Length && _area[i];
        }

        private float Distance(Vector2 at)
        {
            if (line.Count == 1) return Vector2.Distance(at, line[0]);
            return Vector2.Distance(at, Point(Along(at)));
        }
    }
}
