using Net.Combat;
using Net.Replication;
using Player;
using UnityEngine;

namespace Net.Items
{
    /// <summary>A thrown weapon judged on the host for a short while after the throw: its hits are taken
    /// against where the bodies stood when the thrower threw it, corrected for the time the throw report
    /// spent on the way.</summary>
    [DefaultExecutionOrder(-50)]
    public sealed class ThrownFlight : MonoBehaviour
    {
        /// <summary>
        /// Step is one catch-up step of 1/60 s. Near is the radius within which bodies are rewound
        /// and judged here.
        /// </summary>
        private const float Step = 1f / 60, Near = 3;
        private WeaponDamage _damage;
        private WeaponPickup _thrown;
        private Collider2D _hitbox;
        private Rigidbody2D _body;
        private Character _thrower;
        private double _thrownAt, _lag;

        public static void Begin(WeaponPickup thrown, Character thrower, double tick, double lagTicks, float age)
        {
            // Only the side that decides hits runs a flight.
            if (thrown == null || !Authority.Decides) return;
            var d = thrown.GetComponentInChildren<WeaponDamage>(true);
            var b = thrown.GetComponent<Rigidbody2D>();
            var c = d != null ? d.GetComponent<Collider2D>() : null;
            if (d == null || b == null || c == null) return;

            // An existing flight is reused, so a new throw of the same weapon restarts it.
            if (!thrown.TryGetComponent(out ThrownFlight flight)) flight = thrown.gameObject.AddComponent<ThrownFlight>();
            flight._damage = d;
            flight._thrown = thrown;
            flight._hitbox = c;
            flight._body = b;
            flight._thrower = thrower;
            flight._thrownAt = tick;
            // Without server judging there is no rewind, so the flight only catches up and then
            // ends.
            flight._lag = CombatNet.ServerJudged && lagTicks > 0 ? lagTicks : 0;
            // The flight is run forward by the time the throw report took to arrive.
            flight.CatchUp(age);
            if (flight._lag <= 0) flight.Done();
        }

        private static readonly Collider2D[] Found = new Collider2D[16];

        /// <summary>Reruns the flight from the moment of the throw, a fixed step at a time, striking what it
        /// meets at each step. It stops once the weapon no longer does damage or meets a wall.</summary>
        private void CatchUp(float seconds)
        {
            var position = _body.position;
            var velocity = _body.linearVelocity;
            var rotation = _body.rotation;
            var spin = _body.angularVelocity;
            while (seconds > 0 && _damage.IsThrown && _damage.isDamaging)
            {
                float dt = Mathf.Min(Step, seconds);
                seconds -= dt;
                // Drag is applied before the step, as the physics engine does.
                velocity *= 1 / (1 + _body.linearDamping * dt);
                spin *= 1 / (1 + _body.angularDamping * dt);
                position += velocity * dt;
                rotation += spin * dt;
                // On meeting a wall, the body keeps its last clear pose and velocity is not
                // written back.
                if (_thrown != null && _thrown.MetWall(position)) return;
                _body.position = position;
                _body.rotation = rotation;
                transform.SetPositionAndRotation(new Vector3(position.x, position.y, transform.position.z),
                                                 Quaternion.Euler(0, 0, rotation));
                // The seconds still to catch up are passed on, so each step rewinds to its own
                // moment rather than the newest.
                Meet(seconds);
            }
            // Velocity is written back only while still thrown, so a weapon that was caught or
            // dropped keeps what it was given.
            if (_damage.IsThrown) { _body.linearVelocity = velocity; _body.angularVelocity = spin; }
        }

        /// <summary>While bodies are near, every step's hits are decided here against where they stood at
        /// the throw; otherwise the collider takes them as usual.</summary>
        private void FixedUpdate()
        {
            if (_damage == null || _hitbox == null || _body == null || !_damage.IsThrown || !_damage.isDamaging ||
                !Young(ReplicationRuntime.ServerTickNow)) { Done(); return; }
            if (!Nearby()) { _hitbox.enabled = true; return; }  // the collider takes the travelling ones
            Meet(0);
            // Hits this step were taken here, so the collider is kept off to stop physics from
            // striking the same bodies again.
            if (_hitbox != null && _damage.isDamaging) _hitbox.enabled = false;
        }

        private void Meet(float left)
        {
            double now = ReplicationRuntime.ServerTickNow;
            float hz = ReplicationRuntime.TickHz;
            var when = Net.Combat.CatchUpView.At(now, 0, left, hz);
            bool at = Young(when) && Nearby();
            // The query needs the collider on, since FixedUpdate may have left it off.
            _hitbox.enabled = true;
            // Bodies within reach are put back to where they stood when the thrower saw them; shields are
            // struck before bodies.
            using var scope = at
                ? LagComp.Rewind(Net.Combat.CatchUpView.At(now, _lag, left, hz), _thrower, _body.position, _body.position, Near)
                : default;
            // At most 16 colliders are seen per step.
            int n = _hitbox.Overlap(Player.Hurtbox.Filter, Found);
            // Shields are struck first, so a block can end isDamaging before any body behind it is
            // hit.
            for (int i = 0; i < n && _damage.isDamaging; i++)
                if (Shield.Of(Found[i]) != null) _damage.Strike(Found[i]);
            for (int i = 0; i < n && _damage.isDamaging; i++)
                if (Shield.Of(Found[i]) == null) _damage.Strike(Found[i]);
            if (_hitbox != null) _hitbox.enabled = _damage.isDamaging;
        }

        /// <summary>
        /// A throw counts as young for a quarter second of ticks, 15 ticks at 60 Hz, and only when
        /// there is lag to make up.
        /// </summary>
        private bool Young(double now) => _lag > 0 && now - _thrownAt < .25f * ReplicationRuntime.TickHz;

        private bool Nearby()
        {
            var p = _body.position;
            foreach (var c in Character.All)
                if (c != null && c != _thrower && ((Vector2)c.transform.position - p).sqrMagnitude <= Near * Near)
                    return true;
            return false;
        }

        private void Done()
        {
            if (_hitbox != null && _damage != null) _hitbox.enabled = _damage.isDamaging;
            Destroy(this);
        }
        /// <summary>
        /// The collider is handed back on if the weapon still does damage, so ordinary collisions
        /// take over.
        /// </summary>
        private void OnDestroy() { if (_hitbox != null && _damage != null && _damage.isDamaging) _hitbox.enabled = true; }
    }
}
