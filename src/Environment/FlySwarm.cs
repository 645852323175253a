using System.Collections.Generic;
using Story;
using UnityEngine;
using UnityEngine.Audio;

namespace Environment
{
    /// <summary>
    /// A knot of flies round a spot. Nobody is harmed by it. It is active
    /// while it is not switched off and its condition, checked twice a
    /// second, holds; every enabled swarm is listed in All.
    /// </summary>
    public class FlySwarm : MonoBehaviour
    {
        [Tooltip("The buzzing. Empty: the flies' own.")]
        public AudioResource sound;

        [Range(1, 24), Tooltip("How many flies.")]
        public int count = 8;

        [Range(0.1f, 2f), Tooltip("How far round the spot they go.")]
        public float radius = 0.4f;

        [Range(0f, 1f)]
        public float volume = 0.3f;

        [Tooltip("How far off it is heard.")]
        public float range = 5f;

        [Tooltip("Only while this holds. Empty: always.")]
        [Pick] [SerializeReference] public StoryCondition onlyWhen;

        [Tooltip("Switched off - by a story action, say.")]
        public bool off;

        public bool Active
        {
            get
            {
                if (off || !isActiveAndEnabled) return false;
                // The condition is checked at most twice a second, and only when Active is read
                // while the swarm is on and enabled. Between checks the last result stands.
                if (onlyWhen != null && Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + 0.5f;
                    _held = onlyWhen.Check();
                }
                return onlyWhen == null || _held;
            }
        }

        public static readonly List<FlySwarm> All = new List<FlySwarm>();

        bool  _held = true;
        float _nextCheck;

        void OnEnable()
        {
            // This guard keeps a swarm from being listed twice.
            if (!All.Contains(this)) All.Add(this);
        }

        /// <summary>
        /// Removing the swarm here keeps All to enabled swarms only.
        /// </summary>
        void OnDisable() => All.Remove(this);

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.3f, 0.3f, 0.6f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
