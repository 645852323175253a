using System;
using System.Collections.Generic;
using Player;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// A castle's wall outline you trace, like a CastleWall: a closed spline inside that follows
    /// the walls. Cross under it high up on a wall's walk and the walls stand whole; drop down
    /// inside on the castle's court and they fade down behind you, and come up again the moment
    /// you're out.
    /// Its body isn't solid - it's only the line: one sample a quarter of a world unit along it
    /// turns into the outline the player is tested against.
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    [DefaultExecutionOrder(-100)]
    public class CastleArea : MonoBehaviour
    {
        [Tooltip("The walls cut low while the player is inside.")]
        public List<CastleWall> walls = new List<CastleWall>();
        [Tooltip("How long they take to fade down or back up, seconds.")]
        [Range(0.05f, 2f)]
        public float fade = 0.45f;
        [Tooltip("Up this high or higher - on a wall's walk - the walls stand whole, world units.")]
        [Range(0.1f, 3f)]
        public float upOnWalls = 0.5f;

        /// <summary>
        /// Every enabled area, added in OnEnable and dropped in OnDisable. Readers skip null
        /// entries because a destroyed area compares equal to null.
        /// </summary>
        public static readonly List<CastleArea> All = new List<CastleArea>();
        private SplineContainer _spline;
        private readonly List<Vector2> _outline = new List<Vector2>();
        private readonly List<CastleWall> _linked = new List<CastleWall>();
        private Rect _bounds;
        private bool _stale = true;
        private float _cut;

        /// <summary>Whether some castle's courtyard is meant to hide this wall's battlements and
        /// ramparts - someone inside cuts it away with the fade.</summary>
        public static bool Cuts(CastleWall wall)
        {
            foreach (CastleArea area in All)
            {
                if (area != null && area.walls.Contains(wall))
                    return true;
            }
            return false;
        }

        private void OnEnable()
        {
            // With ExecuteAlways, OnEnable can run more than once in the editor, and a second
            // entry would be counted twice.
            if (!All.Contains(this))
                All.Add(this);
            // The order matters: the container is needed before a default shape can be given, and
            // the shape is needed before the outline can be measured.
            _spline = GetComponent<SplineContainer>();
            Spline.Changed += OnSplineChanged;
            Shaped();
            Outlined();
            Linked();
        }

        private void OnDisable()
        {
            Spline.Changed -= OnSplineChanged;
            All.Remove(this);
            // Zeroed so Cutting no longer counts this area, and its walls are put back whole.
            _cut = 0f;
            Show(1f);                 // back to whole if it's switched off
            Linked();
        }

        private void OnValidate()
        {
            _stale = true;            // the spline handles aren't known yet while this is being set
            if (isActiveAndEnabled)
                Linked();
        }

        /// <summary>A wall that's no longer in the list is shown whole again, and the list of
        /// walls this area holds is taken anew.</summary>
        private void Linked()
        {
            // Walls dropped from the list since the last call are shown whole, or they would stay
            // cut with nothing left to raise them.
            foreach (CastleWall wall in _linked)
            {
                if (wall != null && !walls.Contains(wall))
                    wall.ShowOverStub(1f);
            }
            _linked.Clear();
            foreach (CastleWall wall in walls)
            {
                if (wall != null && !_linked.Contains(wall))
                    _linked.Add(wall);
            }
        }

        /// An area without a usable line gets a plain rectangle to start from.
        private void Shaped()
        {
            // Only a missing spline or one with fewer than 3 knots is replaced. It is cleared and
            // becomes a 12 by 10 rectangle centred on the object.
            if (_spline == null || (_spline.Splines.Count > 0 && _spline.Spline.Count >= 3))
                return;
            Spline spline = _spline.Splines.Count > 0 ? _spline.Spline : _spline.AddSpline();
            spline.Clear();
            spline.Add(new Unity.Mathematics.float3(-6f, -5f, 0f), TangentMode.Linear);
            spline.Add(new Unity.Mathematics.float3(6f, -5f, 0f), TangentMode.Linear);
            spline.Add(new Unity.Mathematics.float3(6f, 5f, 0f), TangentMode.Linear);
            spline.Add(new Unity.Mathematics.float3(-6f, 5f, 0f), TangentMode.Linear);
            spline.Closed = true;
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            if (_spline == null || _spline.Splines == null)
                return;
            foreach (Spline s in _spline.Splines)
            {
                // Spline.Changed fires for every spline in the scene, so only this container's
                // splines mark the outline stale.
                if (ReferenceEquals(s, spline))
                    _stale = true;            // the line's being dragged - measure it again
            }
        }

        /// <summary>The closed line it's traced out to, at a quarter of a world unit a section,
        /// and the box around it.</summary>
        private void Outlined()
        {
            _stale = false;
            _outline.Clear();
            if (_spline == null || _spline.Splines.Count == 0 || _spline.Spline.Count < 3)
                return;
            // One sample per quarter unit of spline 0, kept between 8 and 40000. A 40-unit line
            // gives 160 samples. t stops at (sections - 1) / sections, so the start point isn't
            // repeated; Inside closes the loop itself.
            int sections = Mathf.Clamp(Mathf.RoundToInt(_spline.CalculateLength(0) / 0.25f), 8, 40000);
            for (int i = 0; i < sections; i++)
                _outline.Add((Vector3)_spline.EvaluatePosition(0, i / (float)sections));
            // Safe to index because there are always at least 8 samples.
            Vector2 min = _outline[0], max = _outline[0];
            foreach (Vector2 at in _outline)
            {
                min = Vector2.Min(min, at);
                max = Vector2.Max(max, at);
            }
            _bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// How far the walls are cut down right now - the most under any area.
        public static float Cutting
        {
            get
            {
                // Eased with SmoothStep and taken as the largest over all areas. It is 0 when no
                // area is cutting.
                float level = 0f;
                foreach (CastleArea area in All)
                {
                    if (area != null)
                        level = Mathf.Max(level, Mathf.SmoothStep(0f, 1f, area._cut));
                }
                return level;
            }
        }

        /// Whether a point is inside the outline you traced.
        public bool Inside(Vector2 at)
        {
            // The bounds check is a cheap early reject. The loop then counts edge crossings of a
            // ray running to the right. The division never sees zero, because an edge only counts
            // when its ends lie on opposite sides of at.y.
            if (_outline.Count < 3 || !_bounds.Contains(at))
                return false;
            bool inside = false;
            for (int i = 0, j = _outline.Count - 1; i < _outline.Count; j = i++)
            {
                Vector2 a = _outline[i], b = _outline[j];
                if ((a.y > at.y) != (b.y > at.y)
                    && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        private void LateUpdate()
        {
            // The samples are world positions, so moving the area means measuring again.
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                _stale = true;
            }
            if (_stale)
                Outlined();
            // In edit mode only the outline is kept up to date. Walls are never cut there.
            if (!Application.isPlaying)
                return;

            PlayerMovement player = PlayerMovement.Local;
            // Tested at the player's ground point. Standing at upOnWalls or higher counts as
            // outside even when directly over the court.
            bool inside = player != null
                && player.standingHeight < upOnWalls
                && Inside(new Vector2(player.transform.position.x, player.GroundY));
            float before = _cut;
            // The fraction of the fade covered this frame. With fade 0.45 at 60 fps it is about
            // 0.037, roughly 27 frames. The 0.01 floor keeps it from dividing by zero.
            float step = Time.deltaTime / Mathf.Max(0.01f, fade);
            _cut = Mathf.MoveTowards(_cut, inside ? 1f : 0f, step);
            // Walls are sent nothing only when already whole and still. While cut they are updated
            // every frame.
            if (!Mathf.Approximately(before, _cut) || _cut > 0f)
            {
                // And they come open in front of where the player stands (everywhere, without one).
                Show(1f - Mathf.SmoothStep(0f, 1f, _cut), player != null ? player.GroundY : float.PositiveInfinity, step);
            }
        }

        private void Show(float shown)
        {
            foreach (CastleWall wall in walls)
            {
                if (wall != null)
                    wall.ShowOverStub(shown);
            }
        }

        private void Show(float shown, float frontOf, float step)
        {
            foreach (CastleWall wall in walls)
            {
                if (wall != null)
                    wall.ShowOverStub(shown, frontOf, step);
            }
        }

        private void OnDrawGizmos()
        {
            if (_outline.Count < 3)
                return;
            Gizmos.color = new Color(0.95f, 0.75f, 0.3f, 0.8f);
            for (int i = 0; i < _outline.Count; i++)
                Gizmos.DrawLine(_outline[i], _outline[(i + 1) % _outline.Count]);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.95f, 0.75f, 0.3f, 0.4f);
            Vector3 middle = _bounds.center;
            foreach (CastleWall wall in walls)
            {
                if (wall != null)
                    Gizmos.DrawLine(middle, wall.transform.position);
            }
        }
    }
}
