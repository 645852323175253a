/*
 * Keeps the player on one side of a trigger area. Awake takes the area's shape from a closed
 * spline on the object, written into a polygon collider, or else from a 2D collider already on the
 * object. The trigger callbacks count the player's body colliders to detect the first entry or the
 * last exit. That crossing starts the TurnBack coroutine. It takes script control, runs the
 * optional story event, walks or knocks the player back, and then hands control back. Between
 * turn-backs, Update samples the player's positions on the allowed side into a short trail, which
 * WalkBackTarget prefers as a destination. The coroutine, Update and OnDisable share _busy and
 * _holding.
 */
using System.Collections;
using System.Collections.Generic;
using Core;
using Net;
using Player;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Splines;

namespace Story
{
    // An area the player can be kept out of, or inside, by the story.
    //
    // One zone can do both jobs.
    public class BoundaryZone : MonoBehaviour
    {
        public enum Guard
        {
            [Tooltip("Keeps the player out: walking in turns them back out.")]
            Entering,
            [Tooltip("Keeps the player in: walking out turns them back in.")]
            Leaving
        }

        public enum Push
        {
            [Tooltip("Turns them round and walks them back out - reads as the character deciding not to.")]
            WalkBack,
            [Tooltip("Knocks them back out, like bumping into something.")]
            Shove
        }

        [Tooltip("Whether it keeps the player out of the area, or inside it.")]
        public Guard blocks;
        public Push push;

        /// <summary>
        /// This is the minimum distance a trail point must be from the entry point, and the base
        /// radius of the navmesh search. For example, 1.2 at the 2x scale probes 2.4 units out.
        /// </summary>
        [Tooltip("How far back out past where they came in they end up.")]
        [Min(0.1f)] public float distance = 1.2f;
        [Tooltip("Fraction of their speed they walk back out at.")]
        [Range(0.1f, 1f)] public float walkSpeed = 0.6f;
        /// <summary>
        /// It multiplies a unit direction, so the knockback vector has exactly this length, for
        /// example 7.
        /// </summary>
        [Tooltip("How hard a shove knocks them out.")]
        [Min(0f)] public float shoveForce = 7f;
        [Tooltip("Seconds they keep facing the zone after a shove before they get control back.")]
        [Min(0f)] public float holdAfterShove = 0.45f;
        [Tooltip("Where the push comes from - a bouncer at a door, say. They are pushed straight away "
            + "from it and keep facing it. Empty = back the way they came, facing the zone.")]
        public Transform epicenter;

        [Tooltip("Seconds they stand still before being turned back, after the story event.")]
        [Min(0f)] public float pause = 0.25f;
        [Tooltip("Runs when they walk in - a line of dialogue, a look, anything. The push back waits for it to finish.")]
        public StoryEvent storyEvent;
        public UnityEvent onBlocked;

        Collider2D _area;
        /// <summary>
        /// Counts how many of the player's body colliders overlap the area. Because of the count, a
        /// player with several colliders reacts once on the first entry and once on the last exit.
        /// </summary>
        int _inside;
        /// <summary>
        /// Stays set for the whole TurnBack coroutine. While set, it blocks a second turn-back and
        /// pauses trail sampling.
        /// </summary>
        bool _busy;

        /// <summary>
        /// The player is found lazily by Update and kept for sampling.
        /// </summary>
        Player.PlayerMovement _watched;
        float _nextSample;
        const float SampleEvery = 0.2f;
        const int TrailLength = 20;
        /// <summary>
        /// Ordered oldest first and newest last. It holds at most TrailLength points, each on the
        /// allowed side.
        /// </summary>
        readonly List<Vector2> _trail = new List<Vector2>();

        /// <summary>
        /// Holds the player under script control during a turn-back, so that OnDisable can hand
        /// control back.
        /// </summary>
        Player.PlayerMovement _holding;

        void Awake()
        {
            // A usable spline takes over from any collider. Otherwise the first Collider2D found
            // is the shape.
            _line = GetComponent<SplineContainer>();
            if (Lined)
            {
                Outline();
                // Spline.Changed is static and fires for any spline, so OnLineChanged filters for
                // this one. OnDestroy removes the handler.
                Spline.Changed += OnLineChanged;
            }
            else _area = GetComponent<Collider2D>();

            // The zone works only through trigger callbacks, so whichever collider is used is made
            // a trigger.
            if (_area != null) _area.isTrigger = true;
            else Debug.LogWarning("[Story] " + name + ": a boundary zone needs a 2D collider or a closed spline", this);
        }

        void OnDestroy() => Spline.Changed -= OnLineChanged;

        // The collider is the shape, so the outline is written into the polygon collider on the
        // object - added if there is none - and any other collider is switched off.
        SplineContainer _line;
        /// <summary>
        /// The target spacing between outline points, also used as the radius of the epicenter
        /// gizmo.
        /// </summary>
        const float LineStep = 0.25f;

        /// <summary>
        /// Only the first spline counts, and only when it is closed with at least three knots.
        /// </summary>
        bool Lined => _line != null && _line.Splines.Count > 0 && _line.Spline.Count >= 3
            && _line.Spline.Closed;

        void Outline()
        {
            var poly = GetComponent<PolygonCollider2D>();
            if (poly == null) poly = gameObject.AddComponent<PolygonCollider2D>();
            foreach (var c in GetComponents<Collider2D>())
                if (c != poly) c.enabled = false;  // the two would disagree about where the line is

            Spline spline = _line.Spline;
            // Uses one point per LineStep of length, clamped to 8..2000. For example, a 10-unit
            // loop gives 40 points. t runs from 0 to (n-1)/n, so the start point is not repeated;
            // the polygon closes itself.
            int n = Mathf.Clamp(Mathf.RoundToInt(spline.GetLength() / LineStep), 8, 2000);
            var pts = new Vector2[n];
            // The spline's local positions become the collider path, which is in the same object's
            // local space. z is dropped.
            for (int i = 0; i < n; i++) pts[i] = (Vector3)SplineUtility.EvaluatePosition(spline, i / (float)n);
            poly.pathCount = 1; poly.SetPath(0, pts);
            poly.isTrigger = true;
            _area = poly;
        }

        void OnLineChanged(Spline changed, int knot, SplineModification modification)
        {
            // Re-outlines only when the edited spline is this container's first one and is still
            // closed with three or more knots. An edit that opens the line leaves the last outline
            // in place.
            if (_line != null && _line.Splines.Count > 0 && changed == _line.Spline && Lined) Outline();
        }

        /// <summary>
        /// Accepts only non-trigger colliders whose parent chain has a PlayerMovement that
        /// Authority.IsPuppet does not flag.
        /// </summary>
        static bool PlayerBody(Collider2D other, out Player.PlayerMovement player)
        {
            player = null;
            if (other.isTrigger || !(other.GetComponentInParent<Character>() is Player.PlayerMovement p)
                || Authority.IsPuppet(p)) return false;
            // Only a collider on the player's own body counts.
            var body = p.GetComponent<Rigidbody2D>();
            // When the player has a Rigidbody2D, colliders attached to any other rigidbody under
            // them are rejected.
            if (body != null && other.attachedRigidbody != body) return false;
            player = p;
            return true;
        }

        void OnTriggerEnter2D(Collider2D other)
        {
            if (!PlayerBody(other, out Player.PlayerMovement p)) return;
            // Entering reacts only on the 0-to-1 step. Further colliders of the same player only
            // raise the count.
            if (++_inside == 1 && blocks == Guard.Entering) TryTurnBack(p);
        }

        void OnTriggerExit2D(Collider2D other)
        {
            if (!PlayerBody(other, out Player.PlayerMovement p)) return;
            // Clamped so that an exit without a matching enter cannot go negative, for example
            // after OnDisable reset the count.
            _inside = Mathf.Max(0, _inside - 1);
            if (_inside == 0 && blocks == Guard.Leaving) TryTurnBack(p);
        }

        void TryTurnBack(Player.PlayerMovement player)
        {
            // Skipped while a turn-back runs, when the zone is disabled, or when the player is
            // dead or already scripted.
            if (_busy || !isActiveAndEnabled || !player.IsAlive || player.IsScripted) return;
            StartCoroutine(TurnBack(player));
        }

        IEnumerator TurnBack(Player.PlayerMovement player)
        {
            _busy = true;
            _holding = player;
            // The entry point is taken before anything moves the player. It anchors the walk-back
            // search.
            var entry = (Vector2)player.transform.position;
            // This must be worked out before the velocity is zeroed below, because without an
            // epicenter WayOut reverses the current velocity.
            var back = WayOut(player, entry);

            player.TakeScriptControl();
            // They have stopped, so they face the thing that stopped them.
            LookAtZone(player, back);
            if (player.rb != null) player.rb.linearVelocity = Vector2.zero;

            onBlocked?.Invoke();

            // The event runs only when QuestLog.Runs. The wait also ends if the player dies or is
            // destroyed.
            if (storyEvent != null && QuestLog.Runs)
            {
                storyEvent.Run();
                while (storyEvent.IsRunning && player != null && player.IsAlive) yield return null;
            }

            if (pause > 0) yield return new WaitForSeconds(pause);
            // A dead or destroyed player ends the turn-back with no push.
            if (player == null || !player.IsAlive) { _busy = false; _holding = null; yield break; }

            // Pushed from where the bouncer is, not from where they came.
            if (epicenter != null) back = WayOut(player, player.transform.position);

            if (push == Push.WalkBack)
            {
                // Turn round and use their own legs, so it reads as the character deciding not to.
                player.ScriptLook(Vector2.zero);
                player.ScriptMoveTo(WalkBackTarget(entry, back), walkSpeed, false, 0.15f);
                float waited = 0f;
                // Stops waiting after five seconds if the target is never reached, and hands
                // control back anyway.
                while (!player.ScriptArrived && waited < 5f) { yield return null; waited += Time.deltaTime; }
                player.ReleaseScriptControl();
            }
            else
            {
                // back is a unit vector, so the knock has length shoveForce. For example, back
                // (-1,0) with force 7 gives (-7,0).
                player.AddKnockback(back * shoveForce);
                LookAtZone(player, back);
                // Handing control back on the same frame would cancel the knock.
                float waited = 0f;
                while (waited < holdAfterShove && player != null && player.IsAlive)
                { yield return null; waited += Time.deltaTime; }
                if (player != null) player.ReleaseScriptControl();
            }

            // Cleared at the end so that the next crossing can start a new turn-back.
            _busy = false;
            _holding = null;
        }

        // Samples the player's own footsteps on the allowed side, to walk them back along.
        void Update()
        {
            // There is no sampling during a turn-back, so the trail holds only positions the
            // player reached under their own control.
            if (_busy || _area == null || Time.time < _nextSample) return;
            _nextSample = Time.time + SampleEvery;

            if (_watched == null) _watched = Player.PlayerMovement.Find();
            if (_watched == null || _watched.IsScripted) return;

            var pos = (Vector2)_watched.transform.position;
            // Only positions on the allowed side are kept: outside for Entering, inside for
            // Leaving.
            if (!Allowed(pos)) return;
            // Points within 0.1 of the last one are dropped, so standing still does not fill the
            // trail. With 20 points taken at most every 0.2 s, the trail spans at least four
            // seconds of movement.
            if (_trail.Count > 0 && Vector2.Distance(_trail[_trail.Count - 1], pos) < 0.1f) return;

            _trail.Add(pos);
            // Drops the oldest point so the trail holds at most TrailLength points.
            if (_trail.Count > TrailLength) _trail.RemoveAt(0);
        }

        /// <summary>
        /// Being inside is allowed only for Leaving. For example, under Entering a point inside
        /// gives true == false, so it is not allowed.
        /// </summary>
        bool Allowed(Vector2 point) => _area.OverlapPoint(point) == (blocks == Guard.Leaving);

        // Where to walk them back to: the last footstep far enough from where they came in, or
        // else a point `distance` out along the way back, fanned round and placed on the navmesh.
        Vector2 WalkBackTarget(Vector2 entry, Vector2 back)
        {
            // With an epicenter the trail is ignored, because the push must go away from it.
            // Otherwise the newest trail point at least distance from the entry, and still
            // allowed, is used.
            if (epicenter == null)
                for (int i = _trail.Count - 1; i >= 0; i--)
                    if (Vector2.Distance(_trail[i], entry) >= distance && Allowed(_trail[i]))
                        return _trail[i];

            // Tries each scale with each angle, 4 x 7 = 28 candidates, starting straight back and
            // then fanning wider. For example, distance 1.2 at scale 1.5 and turn 25 probes 1.8
            // units out, 25 degrees anticlockwise from back. The spot placed on the mesh must
            // still be on the allowed side.
            foreach (float scale in SearchScales)
                foreach (float turn in SearchAngles)
                {
                    Vector2 dir = Quaternion.Euler(0, 0, turn) * back;
                    if (NavPath.TryPlaceOnMesh(entry + dir * (distance * scale), out Vector2 spot, 1.5f) && Allowed(spot))
                        return spot;
                }

            // As a last resort, uses the oldest trail point if it is still allowed. Otherwise it
            // uses a point distance straight back, which is checked against neither the navmesh
            // nor the area.
            return _trail.Count > 0 && Allowed(_trail[0]) ? _trail[0] : entry + back * distance;
        }

        /// <summary>
        /// Angles in degrees about the z axis, alternating sides and widening.
        /// </summary>
        static readonly float[] SearchAngles = { 0, 25, -25, 50, -50, 80, -80 };
        /// <summary>
        /// Multiples of distance: the base distance first, then farther, then nearer, then double.
        /// </summary>
        static readonly float[] SearchScales = { 1, 1.5f, 0.6f, 2 };

        // Faces the epicenter when there is one, else the zone.
        void LookAtZone(Character player, Vector2 back)
        {
            if (epicenter != null) player.ScriptLookAt(epicenter);
            else player.ScriptLook(-back);
        }

        /// <summary>
        /// Returns a unit push direction; the first match wins. First, away from the epicenter,
        /// unless the player is within 0.01 of it. Next, opposite the current velocity, if speed
        /// exceeds 0.1. Next, from the bounds centre out to the entry point, reversed for Leaving
        /// so it points inward. Otherwise, straight down. For example, entering at velocity (2,0)
        /// with no epicenter gives (-1,0).
        /// </summary>
        Vector2 WayOut(Character player, Vector2 entry)
        {
            if (epicenter != null)
            {
                var away = entry - (Vector2)epicenter.position;
                if (away.sqrMagnitude > 1e-4f) return away.normalized;
            }
            var v = player.rb != null ? player.rb.linearVelocity : Vector2.zero;
            if (v.sqrMagnitude > 0.01f) return -v.normalized;

            var dir = entry - (Vector2)_area.bounds.center;
            if (blocks == Guard.Leaving) dir = -dir;
            return dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector2.down;
        }

        void OnDisable()
        {
            // Hands control back to a player caught mid turn-back, then resets the counter and the
            // trail.
            if (_holding != null) _holding.ReleaseScriptControl();
            _holding = null;
            _busy = false;
            _inside = 0;
            _trail.Clear();
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.35f, 0.2f, 0.8f);

            SplineContainer line = GetComponent<SplineContainer>();
            // The drawn line, not the collider`s outline.
            if (line != null && line.Splines.Count > 0 && line.Spline.Count >= 3)
            {
                Vector3 prev = line.EvaluatePosition(0, 0);
                // Draws 64 straight segments from t 0 to 1 in world space. This happens even when
                // the spline is open and so gives no collider.
                for (int i = 1; i <= 64; i++)
                {
                    Vector3 p = line.EvaluatePosition(0, i / 64f);
                    Gizmos.DrawLine(prev, p);
                    prev = p;
                }
                if (epicenter != null)
                {
                    Gizmos.DrawWireSphere(epicenter.position, LineStep);
                    Gizmos.DrawLine(epicenter.position, line.transform.position);
                }
                return;
            }

            // Without a spline, only the collider's axis-aligned bounds are drawn, not its exact
            // shape.
            var col = _area != null ? _area : GetComponent<Collider2D>();
            if (col == null) return;
            Bounds b = col.bounds;
            Gizmos.DrawWireCube(b.center, b.size);
            if (epicenter == null) return;
            Gizmos.DrawWireSphere(epicenter.position, LineStep);
            Gizmos.DrawLine(epicenter.position, b.center);
        }
    }
}
