using System.Collections.Generic;
using Story;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A flock of birds that comes down round a spot - on the ground, along a hedge or up on the
    /// roofs - lifts when scared, settles again further off a few times, and then goes, coming
    /// back after a while.
    /// </summary>
    public class BirdFlock : MonoBehaviour
    {
        public enum Kind
        {
            Crows, Sparrows, Larks,
            [Tooltip("Rooks, a big black flock walking the fresh plough and the stubble.")]
            Rooks,
            [Tooltip("Starlings in a hedge, out over the fields in a tight cloud and back in further along.")]
            Starlings,
            [Tooltip("Finches and sparrows feeding along a hedge and a field's edge.")]
            Finches
        }

        public enum Scare
        {
            [Tooltip("Anybody coming near, or a loud noise.")]
            NearOrLoud,
            [Tooltip("Only somebody coming near.")]
            Near,
            [Tooltip("Only a loud noise.")]
            Loud,
            [Tooltip("Nothing but a story action.")]
            Never
        }

        public static readonly List<BirdFlock> All = new List<BirdFlock>();

        [Tooltip("How many birds.")]
        [Range(1, 30)] public int count = 4;
        [Tooltip("How far round the spot they come down.")]
        [Range(0.2f, 4f)] public float radius = 1.2f;
        [Tooltip("How near somebody has to come to scare them.")]
        [Range(0.5f, 8f)] public float scareRadius = 2.5f;
        public Kind kind;
        [Tooltip("Seconds before they come back after being scared. 0: they do not.")]
        public float comeBackAfter = 40f;
        [Tooltip("Only by day.")]
        public bool dayOnly = true;
        [Tooltip("Strung along a hedge this way and this far either side of the spot, sat in it - none: on the ground round it.")]
        public Vector2 hedge;
        [Tooltip("How many times the flock lifts when scared and comes down again further off, before it goes for good.")]
        [Range(0, 6)] public int resettles;
        [Tooltip("Up on the roofs, walls and posts near by rather than on the ground.")]
        public bool onRoofs;
        [Tooltip("What sends them up.")]
        public Scare scaredBy;
        [Tooltip("Only while this holds - they come when it does and fly off when it stops. Empty: always.")]
        [Pick, SerializeReference] public StoryCondition onlyWhen;

        [System.NonSerialized] public float callAt;
        [System.NonSerialized] public float roseAt = -10f;

        /// <summary>
        /// Time they may come back. PositiveInfinity means only Call brings them.
        /// </summary>
        private float _back;
        private int _hops;
        private float _nextCheck;
        private bool _held = true;

        /// <summary>Whether the flock is down here now.</summary>
        public bool Present { get; set; }

        /// <summary>Up for now after being scared off.</summary>
        public bool Scared { get; private set; }

        /// <summary>The lifts they have had (<see cref="Frighten(Vector2)"/>).</summary>
        public int Lifts { get; private set; }

        /// <summary>The spot they would come down at, further off as they keep being thrown off.</summary>
        public Vector2 Landing { get; private set; }

        /// <summary>A place round the landing spot for one bird to come down at.</summary>
        public Vector2 Place() => hedge.sqrMagnitude > 0.01f
            ? Landing + hedge * Random.Range(-1f, 1f) + Vector2.Perpendicular(hedge.normalized) * Random.Range(-0.15f, 0.15f)
            : Landing + Random.insideUnitCircle * radius;

        /// <summary>Down for good again - the lifts start over from where they came to rest.</summary>
        public void Arrived() { Landing = transform.position; _hops = 0; }

        /// <summary>Up and gone from here until <see cref="comeBackAfter"/> has passed.</summary>
        public void Frighten() { if (Present) { Scared = true; Present = false; _back = comeBackAfter > 0f ? Time.time + comeBackAfter : float.PositiveInfinity; } }

        /// <summary>Thrown clear of <paramref name="from"/> - a lift to a spot further off, or a hop along the hedge, until the lifts run out and <see cref="Frighten()"/>.</summary>
        public void Frighten(Vector2 from)
        {
            // With the lifts used up, or not down at all, this falls through to going for good.
            if (!Present || _hops >= resettles) { Frighten(); return; }
            _hops++;
            Lifts++;
            Vector2 at = transform.position;
            if (hedge.sqrMagnitude > 0.01f)
            {
                Vector2 along = hedge.normalized;
                float side = Vector2.Dot(Landing - from, along) >= 0f ? 1f : -1f;                                    // further along the way they were, or back down it
                // Where the landing sits along the hedge, from -1 to 1 of its length, moved on by
                // 0.35–0.7.
                float worked = Vector2.Dot(Landing - at, along) / hedge.magnitude + side * Random.Range(0.35f, 0.7f);
                // Overshooting an end sends them to 0.6 on the other side: 0.8 pushed by 0.5 gives
                // 1.3, which becomes -0.6.
                Landing = at + hedge * Mathf.Clamp(worked > 1f || worked < -1f ? -side * 0.6f : worked, -1f, 1f);
            }
            else
            {
                Vector2 away = Landing - from;
                // Scared from right on the landing, they pick any direction.
                away = away.sqrMagnitude > 0.01f ? away.normalized : Random.insideUnitCircle.normalized;
                // Up to 40° either side of straight away.
                away = Quaternion.Euler(0f, 0f, Random.Range(-40f, 40f)) * away;
                Vector2 to = Landing + away * Random.Range(10f, 20f);
                // Never more than 28 units from the flock's own spot. Two lifts of 20 in line
                // would reach 40 and stop at 28.
                Landing = (to - at).magnitude > 28f ? at + (to - at).normalized * 28f : to;
            }
        }

        /// <summary>Whether they want to come down now. The story condition is checked at most twice a second.</summary>
        public bool Wanted(float night)
        {
            // dayOnly keeps them away once night passes 0.5. Scared-off flocks wait for _back.
            if (!isActiveAndEnabled || (dayOnly && night > 0.5f) || Time.time < _back) return false;
            if (onlyWhen != null && Time.time >= _nextCheck)
            {
                // The last answer is kept in _held between checks.
                _nextCheck = Time.time + 0.5f;
                _held = onlyWhen.Check();
            }
            return onlyWhen == null || _held;
        }

        /// <summary>Called back by a story action - they may come down again at once.</summary>
        public void Call()
        {
            // Clearing _back brings them back even when comeBackAfter is 0.
            _back = 0f;
            Scared = false;
        }

        /// <summary>The flight they were up on has ended.</summary>
        public void Settled() => Scared = false;

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        /// <summary>
        /// A flock switched off while down counts as scared off and waits out comeBackAfter.
        /// </summary>
        private void OnDisable() { All.Remove(this); Frighten(); }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.2f, 0.2f, 0.25f, 0.7f);
            Gizmos.DrawWireSphere(transform.position, radius);
            Gizmos.color = new Color(1f, 0.6f, 0.2f, 0.4f);
            Gizmos.DrawWireSphere(transform.position, scareRadius);
        }
    }
}
