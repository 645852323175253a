using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Modes.Brawl
{
    /// <summary>A place a siege is won by: the attackers take it by standing on it and keeping everyone else off it
    /// (Brawl.Siege). With a spline on the object its ground is the spline's outline; without one it is a round spot
    /// (radius).</summary>
    public sealed class SiegeLine : MonoBehaviour
    {
        /// <summary>
        /// The enabled lines, kept sorted by order, so All[0] is the lowest.
        /// </summary>
        public static readonly List<SiegeLine> All = new();

        [Tooltip("Held in this order: 0 the outer gate, then up.")]
        public int order;

        [Tooltip("What the slip calls it.")]
        public string title = "The outer gate";
        [Tooltip("With no spline on this object: how near the spot the peasants (and the defenders keeping them off it) have to stand.")]
        public float radius = 4f;

        private Vector2[] _outline;
        private Rect _box;

        [Tooltip("Seconds one peasant on it alone takes it in; more of them, sooner.")]
        public float takeFor = 20f;
        [Tooltip("How far round each spawn spot the defenders come up.")]
        public float spawnSpread = 1.5f;

        [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => All.Clear();

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
            // Resorted on every enable; lines of equal order may come in any order.
            All.Sort((a, b) => a.order.CompareTo(b.order));
            // The outline is read once here; moving the object or editing its spline takes effect
            // only when it is enabled again.
            _outline = Outline(out _box);
        }
        private void OnDisable() => All.Remove(this);

        public Vector2 At => transform.position;

        /// <summary>Whether the line is its outline rather than a round spot about its object.</summary>
        public bool HasArea => _outline != null;

        /// <summary>The outline of its ground, in world space (null when it is a round spot).</summary>
        public Vector2[] Area => _outline;

        /// <summary>Whether a body is standing on it: inside its outline, or close about its spot.</summary>
        public bool Contains(Vector2 p) => Near(p, 0f);

        /// <summary>Whether a body is within reach of it: on the ground, or that far about it.</summary>
        public bool Near(Vector2 p, float margin)
        {
            // Squared distances: radius 4 with margin 1 reaches 5 from the spot.
            if (_outline == null)
                return (p - At).sqrMagnitude <= (radius + margin) * (radius + margin);
            // The box widened by the margin rejects far points before the polygon test.
            if (p.x < _box.xMin - margin || p.x > _box.xMax + margin || p.y < _box.yMin - margin || p.y > _box.yMax + margin)
                return false;
            if (Inside(_outline, p)) return true;
            // With no margin only the inside counts.
            if (margin <= 0f) return false;
            // Squared, to compare with the squared distance to each edge.
            float band = margin * margin;
            // j starts at the last point, so the closing edge from last to first is tested too.
            for (int i = 0, j = _outline.Length - 1; i < _outline.Length; j = i++)
                if (ToSegment(p, _outline[j], _outline[i]) <= band) return true;
            return false;
        }

        /// <summary>A place for a defender coming to relieve it: about where the line is (on a child marker if it has
        /// them), in any direction.</summary>
        public Vector2 Spawn(System.Random r)
        {
            // A child marker picked at random when there are any, else the line's own place.
            var py = transform.childCount > 0
                ? (Vector2) transform.GetChild(r.Next(transform.childCount)).position : At;
            var angle = (float) (r.NextDouble() * Mathf.PI * 2);
            // The distance is even from 0 to spawnSpread, so spawns gather toward the centre more
            // than an even spread over the circle would.
            var d = (float) r.NextDouble() * spawnSpread;
            return py + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * d;
        }

        /// <summary>The outline its spline writes, sampled, and the box about it for a quick miss; null without one.</summary>
        private Vector2[] Outline(out Rect box)
        {
            box = default;
            // Only the first spline counts; fewer than 3 knots gives a round spot.
            if (!TryGetComponent<SplineContainer>(out var container) || container.Splines.Count == 0) return null;
            var spline = container.Splines[0];
            if (spline == null || spline.Count < 3) return null;
            // t runs from 0 to 63/64; the end at t = 1 is left out because the closing edge joins
            // the last sample back to the first.
            const int samples = 64;
            var outline = new Vector2[samples];
            var lo = new Vector2(float.MaxValue, float.MaxValue);
            // Starts inverted, so the first sample sets both corners.
            var hi = -lo;
            for (int i = 0; i < samples; i++)
            {
                var pos = container.EvaluatePosition(0, i / (float) samples);
                outline[i] = new Vector2(pos.x, pos.y);
                lo = Vector2.Min(lo, outline[i]);
                hi = Vector2.Max(hi, outline[i]);
            }
            box = Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
            return outline;
        }

        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                var a = poly[i];
                var b = poly[j];
                // The even-odd ray test.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        private static float ToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var seg = b - a;
            // An edge shorter than about .001 is treated as its first point.
            var t = seg.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, seg) / seg.sqrMagnitude) : 0f;
            return (a + seg * t - p).sqrMagnitude;
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(.9f, .75f, .2f);
            // Worked out afresh on each draw, so spline edits show in the editor.
            var outline = Outline(out _);
            if (outline != null)
                for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
                    Gizmos.DrawLine(outline[j], outline[i]);
            else
                Gizmos.DrawWireSphere(transform.position, radius);
            Gizmos.color = new Color(.3f, .6f, 1f);
            foreach (Transform spawn in transform)
            {
                Gizmos.DrawWireSphere(spawn.position, spawnSpread);
                Gizmos.DrawLine(transform.position, spawn.position);
            }
        }
    }
}
