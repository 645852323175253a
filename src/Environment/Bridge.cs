/*
 * Samples this object's first spline into a line of points and keeps a box around them, padded by
 * half the deck width. Covers tests a point against that box first and then against each stretch
 * of the line. Over asks every bridge in the static All list. All is kept by OnEnable and
 * OnDisable. The line is laid again on enable, on inspector edits, when one of this container's
 * own splines changes, and in LateUpdate when the transform has moved.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// A bridge laid along this object's spline, width wide: the ground under its deck grows no grass
    /// and counts as road, and cliffs leave a way through where it lands.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class Bridge : MonoBehaviour
    {
        public enum Kind
        {
            [Tooltip("Planks on timber trestles.")] Wooden,
            [Tooltip("Stone arches.")] Stone
        }

        public Kind kind;

        [Tooltip("How wide the deck is."), Min(0.5f)]
        public float width = 2f;

        /// <summary>Every enabled bridge, at most once each.</summary>
        public static readonly List<Bridge> All = new List<Bridge>();

        private SplineContainer _spline;
        private readonly List<Vector2> _line = new List<Vector2>();
        private Rect _reach;

        private void OnEnable()
        {
            // Cleared before Lay, so a move made while disabled does not make LateUpdate lay the
            // bridge a second time.
            transform.hasChanged = false;
            _spline = GetComponent<SplineContainer>();
            // The Contains check keeps the rule that each bridge appears at most once in All.
            if (!All.Contains(this)) All.Add(this);
            Spline.Changed += OnSplineChanged;
            Lay();
        }

        private void OnDisable()
        {
            All.Remove(this);
            Spline.Changed -= OnSplineChanged;
        }

        private void OnValidate()
        {
            if (isActiveAndEnabled) Lay();
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            // Spline.Changed is a static event raised for every spline, so only a change to one of
            // this container's own splines lays the bridge again.
            if (_spline == null || _spline.Splines == null) return;
            foreach (var mine in _spline.Splines)
                if (mine == spline) Lay();
        }

        private void LateUpdate()
        {
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            Lay();
        }

        private void Lay()
        {
            _line.Clear();
            _reach = default;
            // The first spline needs at least two knots; otherwise _line stays empty and _reach is
            // zero, so Covers returns false everywhere.
            if (_spline == null || _spline.Splines == null || _spline.Splines.Count == 0 || _spline.Spline.Count < 2) return;
            var length = _spline.CalculateLength(0);
            // About one sample every 0.25 units, kept between 2 and 500 steps: length 10 gives 40
            // steps, 0.2 gives 2, and 200 gives 500.
            var steps = Mathf.Clamp(Mathf.CeilToInt(length / 0.25f), 2, 500);
            // steps + 1 points, so both ends are included; each point is cast through Vector3,
            // which drops z.
            for (var i = 0; i <= steps; i++) _line.Add((Vector3)_spline.EvaluatePosition(0, (float)i / steps));
            Vector2 low = _line[0], high = _line[0];
            foreach (var p in _line)
            {
                low = Vector2.Min(low, p);
                high = Vector2.Max(high, p);
            }
            float pad = width * 0.5f;
            // Example: width 2 gives pad 1, so points from (0,0) to (10,0) give a box from (-1,-1)
            // to (11,1).
            _reach = Rect.MinMaxRect(low.x - pad, low.y - pad, high.x + pad, high.y + pad);
        }

        /// <summary>Whether a point is under this bridge's deck.</summary>
        public bool Covers(Vector2 at)
        {
            // A point outside the padded box cannot be within half a width of any point, so the
            // segment loop is skipped.
            if (_line.Count < 2 || !_reach.Contains(at)) return false;
            float half = width * 0.5f;
            for (int i = 1; i < _line.Count; i++)
            {
                Vector2 a = _line[i - 1], d = _line[i] - a;
                float len = d.sqrMagnitude;
                // t is the point's projection onto the segment, clamped to 0..1; a segment of
                // near-zero length is measured from its start.
                float t = len > 1e-8f ? Mathf.Clamp01(Vector2.Dot(at - a, d) / len) : 0f;
                // Squared distances are compared, so no square root is taken: with width 2 a point
                // 0.8 from the line gives 0.64 ≤ 1, and it is covered.
                if ((a + d * t - at).sqrMagnitude <= half * half) return true;
            }
            return false;
        }

        /// <summary>Whether a point is under any bridge's deck.</summary>
        public static bool Over(Vector2 at)
        {
            foreach (var bridge in All)
                if (bridge != null && bridge.isActiveAndEnabled && bridge.Covers(at)) return true;
            return false;
        }
    }
}
