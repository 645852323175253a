using System;
using System.Collections.Generic;
using UnityEngine;
namespace Environment
{
    /// <summary>
    /// A stretch along a palisade where the wall ends at a set height instead of the logs' tips,
    /// or, where it stops below them, a window with the tops of the logs left above it. Tells
    /// whoever listens whenever it is added, removed, changed or moved.
    /// </summary>
    [ExecuteAlways]
    public class FenceCut : MonoBehaviour
    {
        /// <summary>
        /// Shared by every cut. OnEnable adds each once and OnDisable takes it out.
        /// </summary>
        public static readonly List<FenceCut> All = new List<FenceCut>();
        /// <summary>How wide it is along the palisade.</summary>
        [Range(0.2f, 4f), Tooltip("How wide it is along the palisade.")]
        public float width = 0.9f;

        /// <summary>How high off the ground the logs are sawn off - its sill.</summary>
        [Range(0.2f, 3f), Tooltip("How high off the ground the logs are sawn off - its sill.")]
        public float from = 1.05f;

        /// <summary>How high it goes. Over the tops of the logs: they are sawn off and nothing is left above. Under them: a window, with the tops of the logs left over it.</summary>
        [Range(0.3f, 4f), Tooltip("How high it goes. Over the tops of the logs: they are sawn off and nothing is left above. Under them: a window, with the tops of the logs left over it.")]
        public float to = 4f;

        private Vector2 _at;
        private bool _told;

        public static event Action Moved;
        public static event Action<Vector2, Vector2> MovedAt;
        private void OnEnable()
        {
            using (BuildTimes.Time("FenceCut.OnEnable"))
            {
                // Cleared first so the next LateUpdate does not send a second notice for the same
                // placement.
                transform.hasChanged = false;
                if (!All.Contains(this)) All.Add(this);
                // Cleared so this first notice reports old equal to now, not a position left from
                // before it was disabled.
                _told = false;
                Told();
            }
        }

        private void OnDisable()
        {
            All.Remove(this);
            // Told after removal, so listeners rebuild without this cut.
            Told();
        }

        private void OnValidate()
        {
            // Keeps the cut at least 0.1 tall: from 1.05 lets to go no lower than 1.15.
            to = Mathf.Max(to, from + 0.1f);
            if (isActiveAndEnabled) Told();
        }

        private void LateUpdate()
        {
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            Told();
        }

        private void Told()
        {
            Vector2 now = transform.position;
            // Until the first notice, there is no earlier position, so both ends are the same
            // point.
            Vector2 old = _told ? _at : now;
            _at = now;
            _told = true;
            Moved?.Invoke();
            MovedAt?.Invoke(old, now);
        }

        private void OnDrawGizmos()
        {
            Vector3 p = transform.position;
            // The box is capped 2.5 above the sill. With from 1.05 and to 4 it reaches 3.55.
            float a = Mathf.Min(to, from + 2.5f);
            Gizmos.color = new Color(0.9f, 0.45f, 0.3f, 0.85f);
            Gizmos.DrawWireCube(p + Vector3.up * ((from + a) * 0.5f), new Vector3(width, a - from, 0f));
            Gizmos.DrawWireSphere(p, 0.08f);
        }
    }
}
