/*
 * Switches a networked character between being simulated here and being a puppet driven from
 * elsewhere, and keeps the body's physics and scripts in step with that mode. SetMode, Start,
 * Reassert and the Woke hook all lead into Apply. Apply sets the rigidbody type and interpolation,
 * updates collisions between player bodies, and disables or restores gated behaviours. Player
 * bodies share a static list, so a body simulated here and one driven from elsewhere ignore each
 * other's solid colliders, and each such pair is recorded on both sides. While a body is a puppet,
 * FixedUpdate sets its velocity from the latest Command, or to zero when none arrived.
 */
using System;
using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;
namespace Net.Bodies
{
    /// <summary>
    /// A higher execution order runs later, so this FixedUpdate writes the puppet velocity after
    /// lower-ordered scripts, including OwnerUplink at 31000.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    [DisallowMultipleComponent]
    public sealed class NetBody : MonoBehaviour
    {
        public string PlayerName { get; set; }
        public Wire.NetId Id;
        public ulong Owner;
        public bool StartingKit;
        /// <summary>
        /// Adds how far the weapon's AttackId has advanced since the last call, while the same
        /// weapon instance keeps being passed. A new weapon only records its id as the baseline,
        /// and null forgets the weapon. A drop in AttackId adds nothing. For example, ids 5 then 8
        /// on one weapon add 3, and switching weapons at id 2 adds 0.
        /// </summary>
        public int CountOffBlows(ProceduralWeapon weapon)
        {
            if (weapon == null)
            {
                _offBlowWeapon = null;
                return _offBlows;
            }
            int at = weapon.AttackId;
            if (ReferenceEquals(weapon, _offBlowWeapon)) _offBlows += Math.Max(0, at - _offBlowWeaponId);
            else _offBlowWeapon = weapon;
            _offBlowWeaponId = at;
            return _offBlows;
        }

        /// <summary>
        /// Counts the same way as CountOffBlows, but keeps its own weapon, baseline and total, so
        /// the two counts never mix.
        /// </summary>
        public int CountBlows(ProceduralWeapon weapon)
        {
            if (weapon == null)
            {
                _blowWeapon = null;
                return _blows;
            }
            int at = weapon.AttackId;
            if (ReferenceEquals(weapon, _blowWeapon)) _blows += Math.Max(0, at - _blowWeaponId);
            else _blowWeapon = weapon;
            _blowWeaponId = at;
            return _blows;
        }

        /// <summary>
        /// Null or non-Behaviour types are ignored, and a type already listed is not added twice.
        /// Only bodies that run Apply afterwards disable the new type.
        /// </summary>
        public static void GateOnPuppets(Type behaviour)
        {
            if (behaviour == null || !typeof(Behaviour).IsAssignableFrom(behaviour)) return;
            if (PuppetGated.Contains(behaviour)) return;
            PuppetGated.Add(behaviour);
        }
        /// <summary>
        /// StandDown disables these types on puppets, searching children including inactive ones.
        /// </summary>
        private static readonly List<Type> PuppetGated = new List<Type>
        {
            typeof(NpcSenses),
            typeof(NpcSchedule),
            typeof(BarkCaller),
            typeof(Interaction.Pocket)
        };
        /// <summary>
        /// Every player body that has run Passable. Destroyed entries are pruned while the list is
        /// walked.
        /// </summary>
        private static readonly List<NetBody> Players = new List<NetBody>();
        /// <summary>
        /// Scratch lists reused by Pass; they are cleared after each use, so no collider references
        /// are kept between calls.
        /// </summary>
        private static readonly List<Collider2D> MineSolid = new List<Collider2D>();
        private static readonly List<Collider2D> TheirsSolid = new List<Collider2D>();

        private Character _body;
        private Rigidbody2D _rb;
        private bool _hasCommand;
        private Vector2 _command;
        /// <summary>
        /// The behaviours this body switched off, so leaving puppet mode re-enables exactly these
        /// and not ones that were already disabled.
        /// </summary>
        private readonly List<Behaviour> _stoodDown = new List<Behaviour>();
        /// <summary>
        /// Bodies whose colliders currently ignore this one's; kept symmetric with the other body's
        /// list.
        /// </summary>
        private readonly List<NetBody> _passing = new List<NetBody>();
        private ProceduralWeapon _blowWeapon;
        private int _blowWeaponId;
        private int _blows;
        private ProceduralWeapon _offBlowWeapon;
        private int _offBlowWeaponId;
        private int _offBlows;

        /// <summary>
        /// Caches the Character lazily; after the cached component is destroyed, Unity's null check
        /// makes the next access look it up again.
        /// </summary>
        public Character Body => _body != null ? _body : (_body = GetComponent<Character>());
        public BodyMode Mode => Body != null ? Body.NetMode : BodyMode.Local;

        public static NetBody Of(Component c)
        {
            return c != null && c.TryGetComponent(out NetBody nb) ? nb : null;
        }

        /// <summary>
        /// No body gets a starting kit unless Authority.Decides. A body with a NetBody uses its
        /// StartingKit flag. A body without one gets the kit unless it is a PlayerMovement, in
        /// which case the game mode must allow the feature.
        /// </summary>
        public static bool KitAllowed(Character c)
        {
            if (!Authority.Decides) return false;
            NetBody nb = Of(c);
            if (nb != null) return nb.StartingKit;
            return !(c is PlayerMovement) || Modes.GameModes.Allows(Modes.Feature.StartingKit);
        }

        public void SetMode(BodyMode mode, ICharacterDriver driver)
        {
            Character body = Body;
            if (body == null) return;
            body.NetMode = mode;
            body.Driver = driver;
            // Drops any pending command so a velocity from the previous mode is not applied after
            // the switch.
            _hasCommand = false;
            Apply();
            // A player body that is not a puppet becomes the local player, except when running
            // headless.
            if (mode != BodyMode.Puppet && body is PlayerMovement local
                && !Headless.Active) PlayerMovement.SetLocal(local);
        }

        public static void Reassert(Character c)
        {
            NetBody nb = Of(c);
            if (nb != null) nb.Apply();
        }

        /// <summary>
        /// Kept until the next FixedUpdate, which uses it once and then clears it; several calls
        /// between steps keep only the last.
        /// </summary>
        public void Command(Vector2 velocity)
        {
            _command = velocity;
            _hasCommand = true;
        }

        private void Apply()
        {
            Character body = Body;
            if (body == null) return;
            // Prefers the Character's rigidbody, otherwise any rigidbody on this object.
            _rb = body.rb != null ? body.rb : GetComponent<Rigidbody2D>();
            bool puppet = body.NetMode == BodyMode.Puppet;
            bool seated = puppet && body is PlayerMovement;
            // A mounted body's rigidbody settings are left as they are.
            if (_rb != null && !body.Mounted)
            {
                // Puppets are kinematic, so physics forces do not move them; only the velocity set
                // in FixedUpdate does.
                _rb.bodyType = puppet ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
                // Extrapolates only for a player puppet on a client while combat is server-judged;
                // every other case interpolates.
                _rb.interpolation = seated && Authority.IsClient
                                    && Combat.CombatNet.ServerJudged
                    ? RigidbodyInterpolation2D.Extrapolate
                    : RigidbodyInterpolation2D.Interpolate;
                // Clears leftover motion so nothing carries over before the first command.
                if (puppet) _rb.linearVelocity = Vector2.zero;
            }
            Passable();
            StandDown(puppet);
        }

        private void Passable()
        {
            // Only PlayerMovement bodies take part in pass-through.
            if (!(Body is PlayerMovement)) return;
            if (!Players.Contains(this)) Players.Add(this);
            // Walks backwards so that RemoveAt on destroyed entries does not skip elements.
            for (int i = Players.Count - 1; i >= 0; i--)
            {
                NetBody other = Players[i];
                if (other == null) { Players.RemoveAt(i); continue; }
                if (other == this) continue;
                // Two bodies pass through each other when exactly one is simulated here. For
                // example, local A and puppet B pass through, while puppets B and C collide.
                Pass(this, other, Own(this) != Own(other));
            }
        }

        private static bool Own(NetBody nb)
        {
            return nb.Body != null && !(nb.Body.NetMode == BodyMode.Puppet);
        }

        /// <summary>
        /// Turns collision-ignoring on or off for every pair of solid colliders of a and b. A
        /// request to collide is skipped when the pair was never passing, and passing is only
        /// turned on when both objects are active in the hierarchy.
        /// </summary>
        private static void Pass(NetBody a, NetBody b, bool through)
        {
            bool passing = a._passing.Contains(b);
            if (!through && !passing) return;
            if (through && (!a.gameObject.activeInHierarchy || !b.gameObject.activeInHierarchy)) return;
            a.GetComponents(MineSolid);
            b.GetComponents(TheirsSolid);
            foreach (Collider2D ca in MineSolid)
            {
                if (ca == null || ca.isTrigger) continue;
                foreach (Collider2D cb in TheirsSolid)
                {
                    if (cb == null || cb.isTrigger) continue;
                    Physics2D.IgnoreCollision(ca, cb, through);
                }
            }
            MineSolid.Clear();
            TheirsSolid.Clear();
            // When the recorded state already matches, the ignore settings have just been
            // reapplied to the current colliders, and the lists are left alone so no pair is
            // entered twice.
            if (through == passing) return;
            if (through)
            {
                a._passing.Add(b);
                b._passing.Add(a);
            }
            else
            {
                a._passing.Remove(b);
                b._passing.Remove(a);
            }
        }

        /// <summary>
        /// Leaving puppet mode re-enables the recorded behaviours. Entering it disables each
        /// enabled instance of a gated type, so repeated calls record nothing twice.
        /// </summary>
        private void StandDown(bool puppet)
        {
            if (!puppet)
            {
                foreach (Behaviour b in _stoodDown)
                    if (b != null) b.enabled = true;
                _stoodDown.Clear();
                return;
            }
            foreach (Type type in PuppetGated)
            {
                foreach (Component c in GetComponentsInChildren(type, true))
                    if (c is Behaviour b && b.enabled)
                    {
                        b.enabled = false;
                        _stoodDown.Add(b);
                    }
            }
        }

        private void Start() { Apply(); }

        private void OnDestroy()
        {
            // Unhooks this body from the static list and from each partner's passing list, so no
            // one keeps a stale reference.
            Players.Remove(this);
            foreach (NetBody o in _passing)
                if (o != null) o._passing.Remove(this);
            _passing.Clear();
        }

        private void FixedUpdate()
        {
            Character body = Body;
            // Only unmounted puppets with a known rigidbody are driven here.
            if (body == null || body.NetMode != BodyMode.Puppet || _rb == null) return;
            if (body.Mounted) return;
            // Puts the rigidbody back to kinematic if something switched it while it was
            // simulated.
            if (_rb.bodyType != RigidbodyType2D.Kinematic && _rb.simulated)
                _rb.bodyType = RigidbodyType2D.Kinematic;
            _rb.linearVelocity = _hasCommand ? _command : Vector2.zero;
            _hasCommand = false;
        }

        /// <summary>
        /// Runs before any scene loads; removing the handler before adding it keeps a single
        /// subscription if this runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Subscribe()
        {
            Character.Woke -= OnWoke;
            Character.Woke += OnWoke;
        }

        private static void OnWoke(Character c)
        {
            // Offline, bodies are only reapplied when PlayerMovement.RetireScenePlayers is set.
            if (!Authority.Online && !PlayerMovement.RetireScenePlayers) return;
            NetBody nb = Of(c);
            if (nb != null) nb.Apply();
        }
    }
}
