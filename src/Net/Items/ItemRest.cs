using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// Turns resting props into Static colliders and back. A Static rigidbody is a broadphase
    /// entry nobody re-files, so a field strewn with dropped items stops costing the solver
    /// anything until one is disturbed again.
    /// </summary>
    public sealed class ItemRest : MonoBehaviour
    {
        /// <summary>
        /// At most this many entries are checked per physics step. With 240 tracked props, each one
        /// is looked at once every 10 steps.
        /// </summary>
        public const int Slice = 24;
        private readonly RestBook<Rigidbody2D> _book = new RestBook<Rigidbody2D>();
        private readonly List<Rigidbody2D> _due = new List<Rigidbody2D>();
        /// <summary>
        /// Only the first ItemRest enabled serves the static calls. Any later one stays idle until
        /// it is enabled while none is active.
        /// </summary>
        private static ItemRest _active;

        /// <summary>A simulated prop that is sleeping or barely moving, not spinning and not flying.</summary>
        private static bool Still(Rigidbody2D body) => body.simulated &&
            (body.IsSleeping() || body.linearVelocity.sqrMagnitude < 0.0004f) &&
            Mathf.Abs(body.angularVelocity) < 1f &&
            (!body.TryGetComponent<FlyingPart>(out var flying) || !flying.Moving);

        private static bool Gone(Rigidbody2D body) => body == null;

        /// <summary>Counts a dropped prop. On a headless host a Dynamic prop that is not a
        /// weapon is made Static at once.</summary>
        public static void Track(GameObject thing)
        {
            if (_active != null && thing != null && thing.TryGetComponent<Rigidbody2D>(out var body))
            {
                _active._book.Add(body);
                // A headless host skips the two-second wait. Weapons are never frozen here.
                if (Headless.Active && body.bodyType == RigidbodyType2D.Dynamic &&
                    !thing.TryGetComponent<WeaponPickup>(out _))
                {
                    body.linearVelocity = Vector2.zero;
                    body.angularVelocity = 0f;
                    body.bodyType = RigidbodyType2D.Static;
                }
            }
        }

        /// <summary>Stops counting a prop, and gives it back its physics if it was resting.</summary>
        public static void Untrack(GameObject thing)
        {
            if (_active == null || thing == null || !thing.TryGetComponent<Rigidbody2D>(out var body)) return;

            // Only a body the book held resting is given Dynamic back. A moving one is left as it
            // is.
            if (_active._book.Remove(body)) MakeDynamic(body);
        }

        /// <summary>Called where a body is about to disturb one already counted.</summary>
        public static void Wake(Rigidbody2D body)
        {
            if (_active != null && body != null && _active._book.Wake(body)) MakeDynamic(body);
        }

        private static void MakeDynamic(Rigidbody2D body)
        {
            if (body == null) return;
            // Only Static or Kinematic bodies are switched to Dynamic, so calling this on a
            // Dynamic body changes nothing.
            if (body.bodyType == RigidbodyType2D.Static || body.bodyType == RigidbodyType2D.Kinematic)
                body.bodyType = RigidbodyType2D.Dynamic;
        }

        private void OnEnable()
        {
            if (_active == null) _active = this;
        }

        private void OnDisable()
        {
            // Disabling a second instance must not tear down the active one's book.
            if (_active != this) return;

            _active = null;
            _due.Clear();
            // Resting bodies get their physics back before the book is cleared. Otherwise they
            // would stay Static with nothing left to wake them.
            _book.Resting(_due);
            foreach (var body in _due) MakeDynamic(body);
            _due.Clear();
            _book.Clear();
        }

        private void FixedUpdate()
        {
            _due.Clear();
            _book.Step(Time.timeAsDouble, Slice, Still, Gone, _due);
            foreach (var body in _due)
            {
                // A body destroyed since Step compares equal to null and is skipped.
                if (body == null) continue;
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
                body.bodyType = RigidbodyType2D.Static;
            }
        }
    }
}
