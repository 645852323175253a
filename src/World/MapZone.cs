using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;
using Story;

namespace World
{
    //A named part of the world with a border: the spline on its own object is the outline, and a position is tested against it.
    [RequireComponent(typeof(SplineContainer))]
    public class MapZone : MonoBehaviour
    {
        [Tooltip("Its name. Empty = this object's name.")]
        public string displayName;
        [Tooltip("Discovered from the start - somewhere everybody knows of. Walked into it only shows the small slip.")]
        public bool knownFromStart = false;
        [Tooltip("Shows nothing walked into: a zone only to hold others, or to tie markers to.")]
        public bool quiet = false;

        private static readonly List<MapZone> Registered = new List<MapZone>();
        public static IReadOnlyList<MapZone> All => Registered;

        public string Name => string.IsNullOrEmpty(displayName) ? name : displayName;
        /// <summary>
        /// Keyed on the shown name, like a marker's; renaming loses the discovery.
        /// </summary>
        private string Flag => "discovered " + Name;
        public bool Discovered => knownFromStart || StoryFlags.Is(Flag);

        public void Discover()
        {
            if (Discovered) return;
            StoryFlags.Set(Flag, 1);
        }

        private void OnEnable() { Registered.Add(this); _outline = null; }
        private void OnDisable() => Registered.Remove(this);
        /// <summary>
        /// Dropping the cache makes the next read sample the spline again.
        /// </summary>
        private void OnValidate() => _outline = null;   // the spline may have been edited - sample it again

        private Vector2[] _outline;   // the spline, sampled in world units
        public Vector2[] Outline
        {
            get
            {
                if (_outline != null) return _outline;
                _outline = MapLine.Sample(GetComponent<SplineContainer>(), 1f);
                // Reset first, so an outline of fewer than 3 points leaves an empty box and area
                // 0.
                _bounds = default; _size = 0f;
                if (_outline.Length >= 3)
                {
                    Vector2 min = _outline[0], max = _outline[0];
                    foreach (Vector2 p in _outline) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
                    _bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                    for (int i = 0, j = _outline.Length - 1; i < _outline.Length; j = i++)
                        _size += (_outline[j].x + _outline[i].x) * (_outline[j].y - _outline[i].y);   // shoelace - the zone's true area, not its bounds
                    _size = Mathf.Abs(_size) * 0.5f;
                }
                return _outline;
            }
        }

        private Rect _bounds;   // the outline's box - the cheap rejection before the crossings
        private float _size;    // the outline's area: the smaller of two overlapping zones wins (see At)
        /// <summary>
        /// Reading Size builds the outline if it has not been built yet.
        /// </summary>
        public float Size { get { var _ = Outline; return _size; } }

        //Inside the outline - a point-in-polygon test by crossings, after the box test.
        public bool Contains(Vector2 at)
        {
            Vector2[] o = Outline;
            // Fewer than 3 points can hold nothing; outside the box, no crossings are counted.
            if (o.Length < 3 || !_bounds.Contains(at)) return false;
            bool inside = false;
            for (int i = 0, j = o.Length - 1; i < o.Length; j = i++)
            {
                // An edge counts when it straddles the point's height and crosses to the right of
                // it. Straddling means the two y values differ, so the division never divides by
                // zero.
                if (((o[i].y > at.y) != (o[j].y > at.y)) && at.x < (o[j].x - o[i].x) * (at.y - o[i].y) / (o[j].y - o[i].y) + o[i].x) inside = !inside;
            }
            return inside;
        }

        //The zone a position is in - the smallest one where zones overlap. Null where no zone holds the position.
        public static MapZone At(Vector2 point)
        {
            MapZone best = null;
            foreach (MapZone z in Registered)
                if (z != null && z.Contains(point) && (best == null || z.Size < best.Size)) best = z;
            return best;
        }

        //The region this zone sits in - the smallest bigger zone holding its first outline point. Null where there is none.
        public MapZone Region
        {
            get
            {
                Vector2[] o = Outline;
                if (o.Length == 0) return null;
                MapZone best = null;
                foreach (MapZone z in Registered)
                {
                    // Only strictly larger zones can hold this one, so two equal zones never hold
                    // each other.
                    if (z == null || z == this || z.Size <= Size) continue;
                    // Only the first outline point is tested. A zone crossing a border belongs
                    // wherever that point lies.
                    if (z.Contains(o[0]) && (best == null || z.Size < best.Size)) best = z;
                }
                return best;
            }
        }

        void OnDrawGizmos()
        {
            // Sampled every draw, apart from the cached outline.
            Vector2[] o = MapLine.Sample(GetComponent<SplineContainer>(), 2f);
            Gizmos.color = new Color(0.66f, 0.2f, 0.18f, 0.8f);
            for (int i = 0; i < o.Length; i++) Gizmos.DrawLine(o[i], o[(i + 1) % o.Length]);
        }
    }
}
