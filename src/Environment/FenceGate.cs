using System;
using System.Collections.Generic;
using UnityEngine;
namespace Environment
{
    /// <summary>
    /// An opening in a palisade where a man passes through instead of climbing: a door that swings
    /// open and shut between two posts, and can be barred from one side. Tells whoever listens
    /// whenever it is added, removed, changed or moved, unless kept quiet.
    /// </summary>
    [ExecuteAlways]
    public class FenceGate : MonoBehaviour
    {
        public enum BarSide { Left, Right }
        /// <summary>
        /// Shared by every gate. OnEnable adds each once and OnDisable takes it out.
        /// </summary>
        public static readonly List<FenceGate> All = new List<FenceGate>();
        /// <summary>How wide the opening is, post to post.</summary>
        [Range(0.6f, 4f), Tooltip("How wide the opening is, post to post.")]
        public float width = 1.2f;

        /// <summary>Hung on the post at the far end of the opening, along the way the fence was drawn, rather than the near one.</summary>
        [Tooltip("Hung on the post at the far end of the opening, along the way the fence was drawn, rather than the near one.")]
        public bool hingeOnFar;

        /// <summary>How far open it starts, degrees either way.</summary>
        [Range(-110f, 110f), Tooltip("How far open it starts, degrees either way.")]
        public float startsOpen;

        /// <summary>How strongly it swings back shut by itself. 0: it stays wherever it is left.</summary>
        [Range(0f, 1f), Tooltip("How strongly it swings back shut by itself. 0: it stays wherever it is left.")]
        public float swingsShut = 0.35f;

        /// <summary>How heavy it is to push: the heavier, the slower it gives and the more it slows whoever pushes through.</summary>
        [Range(0f, 1f), Tooltip("How heavy it is to push: the heavier, the slower it gives and the more it slows whoever pushes through.")]
        public float heavy = 0.4f;

        [Header("On A Palisade")]
        /// <summary>Shut and barred: the doors are pulled to and do not give, and nobody gets through or finds a way through. Can be set as the game goes.</summary>
        [Tooltip("Shut and barred: the doors are pulled to and do not give, and nobody gets through or finds a way through. Can be set as the game goes.")]
        public bool barred;

        /// <summary>The side of the wall the bar is put across the doors from, looking along the way the fence was drawn - the orange mark by the doors. Only from there can it be barred or lifted; from the other side the doors have to be broken.</summary>
        [Tooltip("The side of the wall the bar is put across the doors from, looking along the way the fence was drawn - the orange mark by the doors. Only from there can it be barred or lifted; from the other side the doors have to be broken.")]
        public BarSide barSide;

        /// <summary>
        /// Not saved with the scene, so it is false again whenever the gate is loaded.
        /// </summary>
        [NonSerialized]
        public bool quiet;

        private Vector2 _at;
        private bool _told;

        public static event Action Moved;
        public static event Action<Vector2, Vector2> MovedAt;
        private void OnEnable()
        {
            using (BuildTimes.Time("FenceGate.OnEnable"))
            {
                // Cleared first so the next LateUpdate does not send a second notice for the same
                // placement.
                transform.hasChanged = false;
                if (!All.Contains(this)) All.Add(this);
                // Cleared so this first notice reports old equal to now.
                _told = false;
                Told();
            }
        }

        private void OnDisable()
        {
            All.Remove(this);
            // Told after removal, so listeners rebuild without this gate, unless it is quiet.
            Told();
        }

        private void OnValidate()
        {
            // Unlike FenceCut, nothing is clamped here. The inspector ranges are the only limits
            // on these fields.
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
            Vector2 old = _told ? _at : now;
            _at = now;
            _told = true;
            // The position is still recorded while quiet. When quiet ends, the next notice runs
            // from the last place it was, not from where it was before the quiet spell.
            if (quiet) return;
            Moved?.Invoke();
            MovedAt?.Invoke(old, now);
        }
        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.9f, 0.7f, 0.3f, 0.8f);
            Gizmos.DrawWireSphere(transform.position, 0.12f);
            // Drawn along world x with the gate's width. The transform's rotation is not applied.
            Gizmos.DrawLine(transform.position + Vector3.left * width * 0.5f, transform.position + Vector3.right * width * 0.5f);
        }
    }
}
