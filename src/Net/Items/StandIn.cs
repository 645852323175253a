using System.Collections.Generic;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// A pickup shown locally before the host's word about it arrives.
    /// Quieted while it stands — collection isn't offered and its damage is off — until the real one lands or its life runs out.
    /// </summary>
    public sealed class StandIn : MonoBehaviour
    {
        private ContentId _content;
        private float _until;
        private bool _ownThrow;
        private uint _thrower;
        private ushort _throw;
        private WeaponPickup _weapon;
        private ItemPickup _item;
        private Shield _shield;
        private WeaponDamage[] _damage;

        private static readonly List<StandIn> All = new List<StandIn>();

        public static StandIn Make(GameObject thing, ContentId content, float life, bool ownThrow = false, uint thrower = 0, ushort throwNumber = 0)
        {
            if (thing == null) return null;
            // An object that already stands in is reused. Its content, life and throw are
            // refreshed.
            var stand = thing.GetComponent<StandIn>();
            if (stand == null)
            {
                stand = thing.AddComponent<StandIn>();
                stand._weapon = thing.GetComponent<WeaponPickup>();
                stand._item = thing.GetComponent<ItemPickup>();
                stand._shield = thing.GetComponent<Shield>();
                stand._damage = thing.GetComponentsInChildren<WeaponDamage>(true);
            }
            stand._content = content;
            // Life is clamped to 0.3–3 seconds, so a Life of 5 gives 3.
            stand._until = Time.unscaledTime + Mathf.Clamp(life, 0.3f, 3f);
            stand._ownThrow |= ownThrow;
            stand._thrower = thrower;
            stand._throw = throwNumber;
            // Flight is tracked only for an own throw with a thrower and a body.
            if (ownThrow && stand._weapon != null && stand._weapon.ThrownBy != null && thing.TryGetComponent(out Rigidbody2D body))
            {
                stand._flight = body;
                stand._thrownBy = stand._weapon.ThrownBy;
                stand._was = body.position;
            }
            stand.Quiet();
            return stand;
        }

        // The real pickup owns its place again: the stand-in part goes, the object stays.
        public static void Unmake(GameObject thing)
        {
            if (thing == null || !thing.TryGetComponent(out StandIn stand)) return;
            // Disabling first runs OnDisable now, so All drops it at once. Destroy only takes
            // effect later.
            stand.enabled = false;
            Destroy(stand);
        }

        // True while a stand-in for a weapon this client threw still waits for the host's word.
        public static bool OwnThrowInFlight
        {
            get
            {
                for (var i = 0; i < All.Count; i++)
                    if (All[i] != null && All[i]._ownThrow) return true;
                return false;
            }
        }

        /// <summary>How long a stand-in lives: a round trip, the render delay and a margin.</summary>
        public static float Life
        {
            get
            {
                var r = Replication.ReplicationRuntime.Client;
                // Render delay in seconds, or 0.3 with no client runtime. With OneWay 0.05 and a
                // delay of 0.1, Life is 0.1 + 0.1 + 0.25 = 0.45.
                var life = r != null ? (float)((r.ServerTickNow - r.RenderTick) / Replication.ReplicationRuntime.TickHz) : 0.3f;
                return 2f * Authority.OneWay + life + KnockedBack;
            }
        }

        public static bool Is(GameObject thing) => thing != null && thing.GetComponent<StandIn>() != null;

        private static readonly RaycastHit2D[] Hits = new RaycastHit2D[16];
        private const float Bite = 0.2f;

        private Rigidbody2D _flight;
        private Character _thrownBy;
        private Vector2 _was;

        private void OnEnable() => All.Add(this);

        private void OnDisable() => All.Remove(this);

        private void Quiet()
        {
            if (_weapon != null) _weapon.Interactable = false;
            if (_item != null) _item.Interactable = false;
            if (_shield != null) _shield.Interactable = false;
            if (_damage == null) return;
            foreach (var dmg in _damage)
            {
                if (dmg == null || !dmg.enabled) continue;
                // A running throw is ended before its damage is switched off.
                dmg.EndThrow();
                dmg.enabled = false;
            }
        }

        // Quieting again every frame keeps the pickup inert whatever else re-offers interaction.
        private void LateUpdate()
        {
            Quiet();
            if (Time.unscaledTime >= _until) Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            if (_flight == null) return;
            // Tracking stops for good once the weapon stops flying.
            if (_weapon == null || !_weapon.IsFlying)
            {
                _flight = null;
                return;
            }
            var is_ = _flight.position;
            // A body between the last step and this one turns the standing pickup back; the real one hits for real once the state lands.
            if (KnockedAt(_was, is_, _thrownBy, out var at))
            {
                _flight.position = at;
                // The pickup bounces back at a quarter of its speed, and tracking ends after one
                // knock.
                _flight.linearVelocity *= -KnockedBack;
                _flight = null;
                return;
            }
            _was = is_;
        }

        /// <summary>The first body along the move that the thrower can knock off.</summary>
        internal static bool KnockedAt(Vector2 from, Vector2 to, Character thrower, out Vector2 at)
        {
            at = to;
            var delta = to - from;
            var distance = delta.magnitude;
            // A move shorter than 1e-4 checks nothing.
            if (distance < 1e-4f) return false;
            var dir = delta / distance;
            // Hits beyond the 16-slot shared buffer are not seen.
            var n = Physics2D.CircleCast(from, Bite, dir, Hurtbox.Filter, Hits, distance);
            var nearest = float.MaxValue;
            for (var i = 0; i < n; i++)
            {
                var hit = Hits[i];
                // Hits at distance zero already overlap at the start and are skipped.
                if (hit.distance <= 0 || hit.distance >= nearest) continue;
                if (!KnocksOff(hit.collider, thrower)) continue;
                nearest = hit.distance;
                at = hit.centroid;
            }
            return nearest < float.MaxValue;
        }

        private const float KnockedBack = 0.25f;

        private static bool KnocksOff(Collider2D collider, Character thrower)
        {
            var shield = Shield.Of(collider);
            var box = shield == null ? Hurtbox.Of(collider) : null;
            // A shield takes precedence over a hurtbox, and a fallen hurtbox knocks nothing off.
            var wearer = shield != null ? shield.Owner : box != null && !box.Fallen ? box.Owner : null;
            // Only a living player other than the thrower counts.
            return (wearer is PlayerMovement) && wearer != thrower && wearer.IsAlive;
        }

        // The pickup's word has arrived: the stand-in for the same throw, else the nearest one of the same content, gives back its place.
        internal static void Arrived(GameObject made, ContentId content, uint thrower = 0, ushort throwNumber = 0)
        {
            if (made == null || All.Count == 0) return;
            if (thrower != 0 && throwNumber != 0)
            {
                foreach (var stand in All)
                {
                    if (stand != null && stand._thrower == thrower && stand._throw == throwNumber)
                    {
                        Destroy(stand.gameObject);
                        return;
                    }
                }
                return;
            }
            if (content.IsNone) return;
            Vector2 at = made.transform.position;
            StandIn near = null;
            // A content match must lie within 3 units. Squared, that is 9.
            var nearDist = 3f * 3f;
            foreach (var stand in All)
            {
                if (stand == null || stand._content != content) continue;
                var dist = ((Vector2)stand.transform.position - at).sqrMagnitude;
                if (dist < nearDist) { near = stand; nearDist = dist; }
            }
            if (near != null) Destroy(near.gameObject);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => All.Clear();
    }
}
