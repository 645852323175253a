using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A run of stair steps going up along a battlement wall from its ground, marked where it goes; the castle builds it.
    /// </summary>
    [ExecuteAlways]
    public class WallStairs : MonoBehaviour
    {
        /// <summary>Something changed in one of these, or where one is - the castle rebuilds.</summary>
        public static event System.Action Moved;

        /// <summary>How wide the steps are, world units.</summary>
        [Tooltip("How wide the steps are, world units."), Range(0.5f, 1.6f)] public float width = 0.9f;
        /// <summary>How far along the wall they run for each unit they climb.</summary>
        [Tooltip("How far along the wall they run for each unit they climb. Less: steeper."), Range(0.8f, 2.5f)] public float slope = 1.4f;
        /// <summary>Climbing along the wall the other way.</summary>
        [Tooltip("Climbing along the wall the other way.")] public bool flipped;

        /// <summary>The steps' foot, head and end as built, for the gizmo.</summary>
        [System.NonSerialized] public Vector2 foot, head, end;
        /// <summary>Whether foot, head and end are set.</summary>
        [System.NonSerialized] public bool built;

        /// <summary>
        /// Holds only enabled stairs: OnEnable adds and OnDisable removes.
        /// </summary>
        public static readonly List<WallStairs> All = new List<WallStairs>();

        private void OnEnable()
        {
            // Cleared so that LateUpdate does not send a second Moved for where it was put before
            // enabling.
            transform.hasChanged = false;
            if (!All.Contains(this)) All.Add(this);
            Moved?.Invoke();
        }
        private void OnDisable()
        {
            All.Remove(this);
            // Marked unbuilt so the gizmo does not keep drawing a shape from before.
            built = false;
            Moved?.Invoke();
        }
        private void OnValidate() { if (isActiveAndEnabled) Moved?.Invoke(); }
        private void LateUpdate()
        {
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            Moved?.Invoke();
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.9f, 0.7f, 0.3f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, 0.16f);
            // Until the castle has built it, only the marker shows.
            if (!built) return;
            // Sides run parallel to foot→end, each half the width off it. If foot equals end, the
            // direction is zero and the lines collapse onto the points.
            var along = (end - foot).normalized;
            var across = new Vector2(-along.y, along.x) * (width * 0.5f);
            Gizmos.DrawLine(foot + across, end + across);
            Gizmos.DrawLine(foot - across, end - across);
            Gizmos.DrawLine(foot + across, foot - across);
            Gizmos.DrawLine(head + across, head - across);
            Gizmos.DrawLine(end + across, end - across);
        }
    }
}
