using Environment;
using Net;
using Net.Combat;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A body in the characters hands. Putting the body down is instant.
    /// </summary>
    public class Carrying : MonoBehaviour, IShooting
    {
        Character _self;
        ProceduralHands _hands;
        Heavy _load;
        SpriteRenderer _drawn;
        bool _heaving;
        bool _faced;
        // When the heaving began.
        float _heaveFrom;
        /// <summary>
        /// Starting far in the past makes the time checks read as long ago.
        /// </summary>
        float _lastAt = -100;

        /// <summary>
        /// The last body, kept for a moment even after it has been let go of,
        /// so that a click a fraction of a second late still finds it.
        /// </summary>
        Heavy _last;
        const float LeastHeave = 0.3f;
        /// <summary>The id of the last body another record said is carried.</summary>
        byte _told;

        float _toldAt = -100;

        /// <summary>
        /// Negative means no let-go is pending.
        /// </summary>
        float _letGoAt = -1;

        // When it was thrown, so a let-go soon after is not a put-down.
        float _thrownAt = -100;

        float _takenAt = -100;

        public static event System.Action<Character, Heavy, Vector2> LaidDown;

        public Heavy Load => _load;

        public bool Active => _load != null;

        /// <summary>The pace of the load carried, or full pace without one.</summary>
        public float Pace => _load != null ? _load.pace : 1f;

        /// <summary>The body carried, as an id that identifies the same body on
        /// every peer; 0 when nothing is carried.</summary>
        public byte LoadId => _load != null ? _load.Id : (byte)0;

        // How heavy is being heaved, from nothing while it is not, to all of it.
        public float Heaved { get; private set; }

        void Awake() => _self = GetComponent<Character>();

        void Start() => _hands = GetComponentInChildren<ProceduralHands>(true);

        void OnDisable() => Let(false);

        /// <summary>
        /// A record within the last second means this character follows another peer's state. Local
        /// effects such as sheathing, the LaidDown event and most drop checks are then left to that
        /// peer.
        /// </summary>
        bool Copy => Time.time - _toldAt < 1f;

        public bool Take(Heavy what)
        {
            if (what == null || _self == null || !_self.IsAlive || _self.Mounted || _self.IsRolling)
                return false;

            // Only one kind of carry at a time, and a body being bandaged
            // already has both of the player's hands.
            if (_self.Dragging != null && _self.Dragging.Active) return false;
            if (_self.Bandaging != null && _self.Bandaging.Active) return false;

            // Only one body at a time; the previous one is set down first.
            if (_load != null)
                PutDown();

            // Falls puts the body down while any weapon is unsheathed, so without sheathing here
            // the body would drop on the next frame.
            if (!Copy)
            {
                CharacterInventory items = CharacterInventory.Of(_self);
                if (items != null)
                {
                    if (items.CurrentWeaponHeld != null && items.CurrentWeaponHeld.Weapon != null)
                        items.CurrentWeaponHeld.Weapon.Sheathe();

                    if (items.OffHandHeld != null && items.OffHandHeld.Weapon != null)
                        items.OffHandHeld.Weapon.Sheathe();
                }
            }

            _load = what;
            _heaving = false;
            _takenAt = Time.time;
            Heaved = 0f;

            Shown();

            return true;
        }

        /// <summary>Set down where it is. Instant, by design.</summary>
        public void PutDown() => Let(true);

        /// <summary>Let go of it without anything being left behind.</summary>
        public void Spend() => Let(false);

        void Let(bool lying)
        {
            if (_load == null) return;

            // Kept so Ready and Ammunition still find it within the grace time.
            Heavy what = _load;
            _last = what;
            _lastAt = Time.time;

            _load = null;
            _heaving = false;
            Heaved = 0f;

            Unface();

            if (_drawn != null) _drawn.enabled = false;

            // Nothing is spawned while the component is inactive or disabled.
            if (lying && isActiveAndEnabled) Lying(what);
        }

        void Lying(Heavy load)
        {
            // Down where it is being held.
            Vector2 where = _drawn != null ? (Vector2)_drawn.transform.position
                                           : (Vector2)transform.position;

            if (load.lies != null)
            {
                // A copy raises nothing; the owning peer reports the put-down.
                if (Copy) return;
                LaidDown?.Invoke(_self, load, transform.position);

                // Online the lying body is not spawned here: the world process lays it for every
                // peer (BarLogs).
                if (!Authority.Online)
                    Instantiate(load.lies, new Vector3(transform.position.x, transform.position.y, 0f), Quaternion.identity);
            }
            else if (load.thrown != null)
            {
                // The dropped body keeps 0.3 of the carrier's velocity.
                Instantiate(load.thrown, new Vector3(where.x, where.y, 0f), Quaternion.identity)
                    .Drop(_self != null && _self.rb != null ? _self.rb.linearVelocity * LeastHeave : Vector2.zero);
            }
        }

        /// <summary>
        /// What another record says this character is carrying now.
        /// </summary>
        public void Told(byte id)
        {
            _toldAt = Time.time;

            // A repeated id only refreshes the time of the record.
            if (id == _told) return;
            _told = id;

            Heavy given = Heavy.Of(id);

            if (given != null)
            {
                _letGoAt = -1f;
                if (given != _load) Take(given);
            }
            else if (_load != null)
            {
                // The let-go waits 0.35 s so that a throw arriving just after it can cancel it
                // through Loosed, and the body is not also put down.
                _letGoAt = Time.time + 0.35f;
            }
        }

        public void Presses(bool pressed, bool held, bool released)
        {
            if (_load == null || !_load.Throwable || !CharacterInventory.ThrowsAllowed) return;
            // A fresh pick-up ignores throw input for the body's settle time.
            if (Time.time - _takenAt < _load.settle) return;

            if ((pressed || held) && !_heaving)
            {
                _heaving = true;
                _heaveFrom = Time.time;
            }

            if (released && _heaving)
            {
                // A release below 0.3 heaved cancels the wind-up and keeps the body in the hands.
                if (Heaved < LeastHeave) { _heaving = false; return; }
                Throw();
            }
        }

        void Update()
        {
            if (_load == null)
            {
                if (_drawn != null && _drawn.enabled) _drawn.enabled = false;
                _letGoAt = -1f;
                return;
            }

            if (_letGoAt >= 0f && Time.time >= _letGoAt)
            {
                _letGoAt = -1f;
                // It lies where it was only if it was not thrown within the last second.
                Let(Time.time - _thrownAt > 1f);
                return;
            }

            if (Falls())
            {
                PutDown();
                return;
            }

            // Example: heave 1.2 s, 0.6 s in, gives 0.5. The 0.05 floor avoids a division by zero.
            // After a cancel it decays at 4 per second, so from full to nothing in 0.25 s.
            Heaved = _heaving
               ? Mathf.Clamp01((Time.time - _heaveFrom) / Mathf.Max(0.05f, _load.heave))
               : Mathf.MoveTowards(Heaved, 0f, Time.deltaTime * 4f);

            // Face where the cursor is rather than which way the body happens to
            // be moving, so a body is thrown the way it is meant to be thrown.
            if (_heaving && _self != null)
            {
                Vector2 toward = _self.AimPoint - _self.Drawn;
                // Aim closer than 0.02 units gives no stable direction and is ignored.
                if (toward.sqrMagnitude > 0.0004f)
                {
                    _self.SetFacingOverride(toward);
                    _faced = true;
                }
            }
            else Unface();

            Held();
        }

        /// <summary>A body is put down rather than left in the hands where the
        /// character can no longer hold it.</summary>
        bool Falls()
        {
            if (_self == null || !_self.IsAlive || _self.IsDown) return true;
            // For a copy, only death or being down drops the body here.
            if (Copy) return false;

            Steps steps = Levels.StepsOf(_self);

            if (_self.Mounted || _self.IsRolling || _self.IsStaggered
                || steps != null && steps.ladder) return true;

            CharacterInventory items = CharacterInventory.Of(_self);
            if (items == null) return false;

            // A drawn weapon takes a hand of its own, and the heavier body does
            // not share with it.
            return items.CurrentWeaponHeld != null && items.CurrentWeaponHeld.Weapon != null
                       && !items.CurrentWeaponHeld.Weapon.IsSheathed
                || items.OffHandHeld != null && items.OffHandHeld.Weapon != null
                       && !items.OffHandHeld.Weapon.IsSheathed;
        }

        void Held()
        {
            if (_drawn == null) Shown();
            if (_self == null || _drawn == null) return;

            Vector2 fwd = _self.FacingVector;
            // Lifted smoothly from the held height to just above the throwing height as the heave
            // builds.
            float height = Mathf.Lerp(_load.held, _load.throwHigh + 0.2f,
                                      Mathf.SmoothStep(0f, 1f, Heaved));

            // Out a little to whichever side is forward while it is being held.
            Vector2 reach = new Vector2(fwd.x * 0.14f, fwd.y * 0.06f) * (1f - Heaved);

            // The forward reach shrinks to nothing at full heave.
            Transform tf = _drawn.transform;
            tf.position = transform.position + new Vector3(reach.x, reach.y + height + _self.standingHeight, 0f);

            // Drawn just behind the hand holding it.
            if (_hands != null) _hands.Tend(tf.position, false, null);
            SpriteRenderer hand = _hands != null && _hands.rightHand != null
                ? _hands.rightHand.GetComponentInChildren<SpriteRenderer>() : null;
            if (hand != null)
            {
                _drawn.sortingLayerID = hand.sortingLayerID;
                // One below the hand, so the hand is drawn over the body.
                _drawn.sortingOrder = hand.sortingOrder - 1;
            }
        }

        void Shown()
        {
            if (_load == null) return;

            if (_drawn == null)
            {
                GameObject go = new("Carried");
                go.transform.SetParent(transform, false);
                _drawn = go.AddComponent<SpriteRenderer>();

                // Sorted by its pivot rather than by the middle of the sprite.
                _drawn.spriteSortPoint = SpriteSortPoint.Pivot;
            }

            _drawn.sprite = _load.look;
            _drawn.enabled = _load.look != null;
        }

        void Unface()
        {
            if (!_faced || _self == null) return;
            _faced = false;
            _self.ClearFacingOverride();
        }

        void Throw()
        {
            _heaving = false;

            if (_load == null || _load.thrown == null || _self == null || Shots.Told(_self)) return;

            ArrowFlight flight = Aim(_load, Heaved);

            Arrow shot = Instantiate(_load.thrown,
                new Vector3(flight.Ground.x, flight.Ground.y + flight.Height, 0f),
                Quaternion.identity);
            shot.Loose(flight, _self);

            ushort id = Shots.Next(_self, out _);
            Shots.Loosed(_self, this, id, flight, new[] { shot });
            // Set before Let so the release is not read as a put-down.
            _thrownAt = Time.time;
            Let(false);
            Noise.Make(transform.position, 3f, NoiseKind.Scuffle, _self);
        }

        Net.Combat.ArrowFlight Aim(Heavy load, float heaved)
        {
            Arrow projectile = load.thrown;

            Vector2 from = new(transform.position.x, _self.GroundY);
            float high = _self.standingHeight + load.throwHigh;

            Vector2 at;
            float drop;

            if (_self.AimTarget != null)
            {
                at = new Vector2(_self.AimTarget.transform.position.x, _self.AimTarget.GroundY);
                drop = _self.AimTarget.standingHeight + 0.5f;
            }
            else if (_self.AimGroundY.HasValue)
            {
                at = new Vector2(_self.AimPoint.x, _self.AimGroundY.Value);
                drop = Mathf.Max(0f, _self.AimPoint.y - at.y);
            }
            else
            {
                at = _self.AimPoint;
                drop = 0f;
            }

            Vector2 line = at - from;
            float distance = line.magnitude;
            // A zero-length aim falls back to the facing direction instead of dividing by zero.
            Vector2 heading = distance > 0.0001f ? line / distance : _self.FacingVector;

            // Heaving less is throwing it a shorter way and more slowly.
            float reach = load.throwReach * Mathf.Lerp(0.4f, 1f, heaved);

            // A target beyond reach is shortened, and the throw then lands on the ground rather
            // than at the aimed height.
            if (distance > reach)
            {
                distance = reach;
                drop = 0f;
            }

            float speed = load.throwSpeed * Mathf.Lerp(0.35f, 1f, heaved);
            // The speed grows with the distance at 1.6 per unit, between 1 and the heave-scaled
            // speed. Max(1, …) keeps the range valid when that speed is below 1. Example: 3 units
            // at full heave with throwSpeed 10 gives 4.8.
            float velocity = Mathf.Clamp(distance * 1.6f, 1f, Mathf.Max(1f, speed));

            // The time of flight, slowed by drag where there is any.
            float drag = projectile.drag;
            // With linear drag the distance covered is v/k·(1 − e^(−k·t)), so this solves for t.
            // The guard keeps the log argument above 0.05; otherwise the drag-free d/v is used.
            // Example: drag 0.5, distance 4, velocity 6.4 gives −ln(0.6875)/0.5 ≈ 0.75 s, against
            // 0.625 s without drag.
            float flight = drag > 0f && drag * distance < velocity * 0.95f
                ? -Mathf.Log(1f - (drag * distance) / velocity) / drag
                : distance / velocity;
            // Keeps the rise division finite and the arc bounded.
            flight = Mathf.Clamp(flight, 0.05f, 3f);

            // What it would take to land at the height it was aimed at from the
            // hands it is carried in, limited to the steepest arc allowed.
            float rise = (drop - high) / flight + 0.5f * projectile.gravity * flight;
            // The rise above is the upward start speed that carries the body from the hands'
            // height to the aimed height in the flight time under gravity. Capping it at
            // velocity·tan(maxArcAngle) keeps the launch no steeper than that angle, up or down.
            float cap = velocity * Mathf.Tan(projectile.maxArcAngle * Mathf.Deg2Rad);

            return new ArrowFlight
            {
                Ground = from,
                Height = high,
                Velocity = heading * velocity,
                Rise = Mathf.Clamp(rise, -cap, cap),
            };
        }

        /// <summary>What the body in the hands is thrown as, and otherwise what the
        /// one let go of last was.</summary>
        public Arrow Ammunition => _load != null ? _load.thrown
                                 : _last != null ? _last.thrown : null;

        public float MostSpeed
        {
            get
            {
                Heavy from = _load != null ? _load : _last;
                return from is null ? 0f : from.throwSpeed;
            }
        }

        public int MostArrows => 1;

        /// <summary>A thrown body is aimed where the cursor is and nothing more.</summary>
        public float Spread(int count) => 0f;

        public float Variance(int count) => 0f;

        public float LeastGap => 0.4f;

        /// <summary>
        /// Within the grace time a click still counts for the body just let go of.
        /// </summary>
        public bool Ready(float grace) => _load != null && _load.Throwable
            || _last != null && _last.Throwable && Time.time - _lastAt <= grace;

        /// <summary>Handed over as thrown.</summary>
        public void Loosed(int count, float speed)
        {
            // A throw clears any pending let-go, so the body is not also laid down.
            _thrownAt = Time.time;
            _letGoAt = -1f;
            Let(false);
        }
    }
}
