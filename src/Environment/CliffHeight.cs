using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// One point of control in how high rock stands: a height, brought round here softer the further out it is,
    /// falling to nothing at its reach.
    /// </summary>
    [ExecuteAlways]
    public class CliffHeight : MonoBehaviour
    {
        [Tooltip("How high the rock stands here, world units. 0: down on the ground.")]
        [Range(0f, 12f)] public float height;

        [Tooltip("How far round it the rock is brought to it - softer the further out. For a slope that can be walked up, reach well over the height it climbs.")]
        [Range(0.5f, 80f)] public float reach = 3f;

        [Tooltip("Only these rocks are brought to it. None: every rock it reaches.")]
        public List<Cliff> only = new List<Cliff>();

        /// <summary>
        /// Whether this rock is one it brings rock up under. Nothing named: every rock it reaches.
        /// </summary>
        public bool Shapes(Cliff rock)
        {
            if (only == null || only.Count == 0) return true;
            foreach (var c in only) if (c == rock) return true;
            return false;
        }

        public static readonly List<CliffHeight> All = new List<CliffHeight>();
        /// <summary>Raised whenever a height is enabled, disabled, edited or moved.</summary>
        public static event Action<CliffHeight> Moved;

        void OnEnable()
        {
            using (BuildTimes.Time("CliffHeight.OnEnable"))
            {
                // This is cleared first so the first LateUpdate does not report the enabling a
                // second time as a move.
                transform.hasChanged = false;
                // Starting from where it stands, Reached covers only its present area until it
                // moves.
                _was = transform.position;
                _wasReach = reach;
                // The guard keeps a single entry if OnEnable runs again without an OnDisable
                // between.
                if (!All.Contains(this)) All.Add(this);
                Moved?.Invoke(this);
            }
        }

        void OnDisable()
        {
            // It is removed before Moved fires, so listeners walking All already leave it out.
            All.Remove(this);
            Moved?.Invoke(this);
        }

        void OnValidate()
        {
            // Only an enabled height reports an edit, because a disabled one is not in All.
            if (isActiveAndEnabled) Moved?.Invoke(this);
        }

        /// <summary>Tells of a move, then remembers where it now stands.</summary>
        void LateUpdate()
        {
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            // Moved fires before _was is updated, so listeners reading Reached get the old spot as
            // well as the new one.
            Moved?.Invoke(this);
            _was = transform.position;
            _wasReach = reach;
        }

        /// <summary>This point's weight at a spot, 0 at <see cref="reach"/> and beyond, 1 on its nose.</summary>
        public float Weight(Vector2 at)
        {
            // The Vector2 conversion drops z, so only x and y count.
            float d = Vector2.Distance(at, transform.position);
            // The 0.01 floor keeps a zero reach from dividing by zero. With reach 3, a spot 1.5
            // away weighs 0.5 and a spot 4 away clamps to 0.
            return Mathf.Clamp01(1f - d / Mathf.Max(0.01f, reach));
        }

        /// <summary>Where it stood, so what it reached both before and now can be brought back in.</summary>
        Vector3 _was;
        float _wasReach;

        /// <summary>What it reaches now together with what it reached where it last stood.</summary>
        public Rect Reached => Rect.MinMaxRect(Mathf.Min(transform.position.x, _was.x) - Mathf.Max(reach, _wasReach),
                                               Mathf.Min(transform.position.y, _was.y) - Mathf.Max(reach, _wasReach),
                                               Mathf.Max(transform.position.x, _was.x) + Mathf.Max(reach, _wasReach),
                                               Mathf.Max(transform.position.y, _was.y) + Mathf.Max(reach, _wasReach));

        void OnDrawGizmos()
        {
            Vector3 c = transform.position;
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.9f);
            Gizmos.DrawLine(c, c + Vector3.up * height);
            Gizmos.DrawWireSphere(c + Vector3.up * height, 0.12f);
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.35f);
            Vector3 p0 = c + new Vector3(reach, 0f, 0f);
            for (int i = 1; i <= 32; i++)
            {
                float a = i / 32f * Mathf.PI * 2f;
                // The circle lies in the x-y plane, matching the distance Weight measures.
                Vector3 p = c + new Vector3(Mathf.Cos(a) * reach, Mathf.Sin(a) * reach, 0f);
                Gizmos.DrawLine(p0, p);
                p0 = p;
            }
        }
    }
}
