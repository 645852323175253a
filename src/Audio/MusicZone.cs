using System.Collections.Generic;
using UnityEngine;

namespace Audio
{
    /// <summary>
    /// A trigger area that names the music played while the player is inside it,
    /// and how it rests. There's no OnTriggerEnter/Exit here: the director asks
    /// where the player stands and the zones answer by whether they contain it.
    ///
    /// Several can overlap, and then the one with the higher priority wins.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class MusicZone : MonoBehaviour
    {
        // ── what it is made of and how it feels ──

        /// <summary>What plays here. Empty with Silent off = the world's music carries on.</summary>
        [Tooltip("What plays here. Empty with Silent off = the world's music carries on.")]
        public MusicSet music;

        /// <summary>No music at all while inside - a crypt, a moment of dread.</summary>
        [Tooltip("No music at all while inside - a crypt, a moment of dread.")]
        public bool silent;

        /// <summary>The mood when nothing is going on. Calm for towns and homes, Explore out in the wild.</summary>
        [Tooltip("The mood when nothing is going on. Calm for towns and homes, Explore out in the wild.")]
        public MusicMood restMood = MusicMood.Explore;

        /// <summary>
        /// Where zones overlap, the higher one wins - a tavern inside a town.
        /// </summary>
        [Tooltip("Where zones overlap, the higher one wins - a tavern inside a town.")]
        public int priority;

        /// <summary>
        /// Seconds the music takes to change on the way in and out. Below 0 uses the
        /// director's.
        /// </summary>
        [Tooltip("Seconds the music takes to change on the way in and out. Below 0 uses the director's.")]
        public float crossfade = -1f;

        // ── state ──

        private Collider2D _area;

        /// <summary>
        /// When the player last stepped in, on the unscaled clock. Negative infinity
        /// until it has been inside once.
        /// </summary>
        public float EnteredAt { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// Set only by Check, and cleared on disable, so a zone that is enabled again treats its
        /// next Check as a fresh entry.
        /// </summary>
        public bool PlayerInside { get; private set; }

        private void Awake()
        {
            _area = GetComponent<Collider2D>();
            // Forced to a trigger so the area never blocks bodies; only OverlapPoint is asked of
            // it.
            _area.isTrigger = true;
        }

        private void OnEnable() => All.Add(this);

        private void OnDisable()
        {
            All.Remove(this);
            PlayerInside = false;
        }

        /// <summary>Called by the director - no physics involved.</summary>
        public bool Check(Vector2 player)
        {
            // A zone whose collider is gone always answers outside.
            var inside = _area != null && _area.OverlapPoint(player);
            // EnteredAt moves only on the outside-to-inside edge, so staying inside keeps the
            // first time. The unscaled clock keeps pause and slow motion out of it.
            if (inside && !PlayerInside)
                EnteredAt = Time.unscaledTime;
            PlayerInside = inside;
            return inside;
        }

        private void OnDrawGizmos()
        {
            // Gizmos are drawn in the editor before Awake has run, so the collider may not be
            // cached yet.
            var c = _area != null ? _area : GetComponent<Collider2D>();
            if (c == null) return;
            Gizmos.color = silent
                ? new Color(0.6f, 0.6f, 0.7f, 0.5f)   // grey-blue: a quiet place is still a place
                : new Color(0.75f, 0.45f, 1f, 0.5f);
            var b = c.bounds;
            Gizmos.DrawWireCube(b.center, b.size);
        }

        /// <summary>The zones that are enabled.</summary>
        public static readonly List<MusicZone> All = new();
    }
}
