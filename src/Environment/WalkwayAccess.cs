using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A way up to a battlement walk: a stair run, or a ladder dropped over the parapet.
    /// </summary>
    [ExecuteAlways]
    public class WalkwayAccess : MonoBehaviour
    {
        /// <summary>Something changed in the set of these, or where one rises to - the castle rebuilds.</summary>
        public static event System.Action Moved;

        public enum Kind { Stairs, Ladder }

        [Tooltip("How wide it is."), Range(0.4f, 1.4f)] public float width = 0.7f;
        public Kind kind;

        public static readonly List<WalkwayAccess> All = new List<WalkwayAccess>();

        private void OnEnable()
        {
            // Cleared so that LateUpdate does not send a second Moved for a position set before
            // enabling; this enable already sends one.
            transform.hasChanged = false;
            // Only enabled ones are listed. The guard keeps each one in the list once.
            if (!All.Contains(this)) All.Add(this);
            Moved?.Invoke();
        }
        private void OnDisable()
        {
            All.Remove(this);
            Moved?.Invoke();
        }
        /// <summary>
        /// A disabled one is not in All, so editing it leaves the castle as it is.
        /// </summary>
        private void OnValidate() { if (isActiveAndEnabled) Moved?.Invoke(); }
        private void LateUpdate()
        {
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            Moved?.Invoke();
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.9f, 0.7f, 0.3f, 0.8f);
            Gizmos.DrawWireSphere(transform.position, kind == Kind.Ladder ? 0.1f : 0.16f);
        }
    }
}
