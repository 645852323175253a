using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Something carried through the world that knocks things down - a ram, a plough blade, a cart's
    /// axle. Every so often it finds every Breakable within its radius and deals each one blow, of
    /// its kind, in the direction it is going. All the blows of one pass count as a single swing.
    /// </summary>
    public class Wrecker : MonoBehaviour
    {
        [Tooltip("How far round it reaches.")]
        [Range(0.1f, 4f)] public float radius = 0.6f;
        [Tooltip("How hard each blow is - a sword swing is about 20, an axe 35. A palisade log wants a ram: several hundred.")]
        [Range(1f, 2000f)] public float damage = 40f;
        [Tooltip("What each blow is: an edge cuts notches, a point splits, blunt crushes and snaps.")]
        public Player.WoundKind kind = Player.WoundKind.Blunt;
        [Tooltip("Blows a second on each thing it is over.")]
        [Range(0.5f, 20f)] public float rate = 4f;
        [Tooltip("Only while it is being moved: left still, it does nothing.")]
        public bool onlyWhileMoving = true;

        readonly List<Collider2D> _found = new();
        readonly HashSet<Breakable> _hit = new();
        Vector2 _last, _going = Vector2.right;
        float _next;

        void OnEnable() { _last = transform.position; }

        void Update()
        {
            Vector2 now = transform.position;
            Vector2 delta = now - _last;
            _last = now;
            // The last direction is kept while it stands still. A squared move of 1e-6 is about a
            // thousandth of a unit.
            if (delta.sqrMagnitude > 1e-6f) _going = delta.normalized;
            bool moved = delta.sqrMagnitude > 1e-6f;
            // && binds tighter than ||, so it waits for the timer and, when onlyWhileMoving is
            // set, for a move as well.
            if (Time.time < _next || onlyWhileMoving && !moved) return;
            // A rate of 4 gives a pass every 0.25 s. The timer moves on only when a pass is made.
            _next = Time.time + 1f / rate;

            var filter = ContactFilter2D.noFilter;
            filter.useTriggers = true;
            Physics2D.OverlapCircle(now, radius, filter, _found);
            _hit.Clear();
            // ONE SWING for the whole pass, so a thing with several colliders is counted once.
            int swing = ++_swings;
            foreach (var c in _found)
            {
                // _hit.Add fails for a Breakable already struck this pass, so one with several
                // colliders takes one blow.
                if (c == null || !c.TryGetComponent(out Breakable b) || !b.enabled || !_hit.Add(b)) continue;
                Vector2 from = c.ClosestPoint(now);
                Vector2 along = from - _going;     // the blow falls the way you are going
                b.Hit(damage, from, along, b.ground.y, 100f, swing, kind, null, null);
            }
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.3f, 0.2f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, radius);
            Gizmos.color = new Color(1f, 0.3f, 0.2f, 0.15f);
            Gizmos.DrawSphere(transform.position, radius);
        }

        /// <summary>
        /// Shared by every Wrecker, so passes from different wreckers get different swing ids. The
        /// ids count up from int.MinValue / 2.
        /// </summary>
        static int _swings = int.MinValue / 2;
    }
}
