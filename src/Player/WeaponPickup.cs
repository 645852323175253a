using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Player
{
    /// <summary>
    /// Holds the three tint bytes of a weapon body and reapplies them to its
    /// weapons once a second.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WeaponFinish : MonoBehaviour
    {
        public byte[] tints = new byte[3];

        /// <summary>The weapons the tints were last worked onto.</summary>
        readonly System.Collections.Generic.List<ProceduralWeapon> _painted =
            new System.Collections.Generic.List<ProceduralWeapon>();

        /// <summary>
        /// Starts at 0, so the first Update applies the tints.
        /// </summary>
        float _nextLook;
        const float LookEvery = 1f;

        /// <summary>
        /// The look is bytes, stored where every object already lives: it
        /// survives a scene save, and anything cloned from it keeps the colour.
        /// </summary>
        public static void Set(GameObject body, byte[] tints)
        {
            if (body == null || tints == null) return;
            if (!body.TryGetComponent(out WeaponFinish finish)) finish = body.AddComponent<WeaponFinish>();
            // Copies into the existing three slots. Missing tints become 0 and extra ones are
            // ignored.
            for (int slot = 0; slot < finish.tints.Length; slot++)
                finish.tints[slot] = slot < tints.Length ? tints[slot] : (byte)0;
            // The next Update applies the new tints at once instead of up to a second later.
            finish._nextLook = 0f;
            // Emptied so that no weapon counts as already done with the old tints.
            finish._painted.Clear();
        }

        /// <summary>The three tints packed into one number, or 0 where the body has no finish.</summary>
        public static uint PackOf(GameObject body)
        {
            // Tint 0 is the low byte. Tints {1, 2, 3} pack to 1 + 2*256 + 3*65536 = 197121, and
            // the top byte is always 0.
            return body != null && body.TryGetComponent(out WeaponFinish finish)
                ? (uint)finish.tints[0] | (uint)finish.tints[1] << 8 | (uint)finish.tints[2] << 16
                : 0;
        }

        public static byte[] Unpack(uint packed)
        {
            // The reverse of PackOf. 197121 gives {1, 2, 3}, and any bits above the lowest 24 are
            // dropped.
            return new[] { (byte)packed, (byte)(packed >> 8), (byte)(packed >> 16) };
        }

        void Update()
        {
            // Runs at most once per LookEvery seconds. Time.time does not advance while the
            // timescale is 0, so nothing is reapplied during that time.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + LookEvery;
            Modes.Brawl.Finish.OnWeapons(gameObject, tints, _painted);
        }
    }

    /// <summary>
    /// Initialise uses ProceduralWeapon without a null check, and this attribute keeps one on the
    /// object.
    /// </summary>
    [RequireComponent(typeof(ProceduralWeapon))]
    public class WeaponPickup : MonoBehaviour, Interaction.IInteractable
    {
        [SerializeField] public Collider2D pickupCollider;
        public int droppedSortingOrder;

        Vector3 _baseScale;
        ProceduralWeapon _weapon;
        WeaponDamage _damage;
        SpriteRenderer _sprite;
        Rigidbody2D _body;
        const float ThrowSpinDrag = 0.4f;
        bool _initialised;
        bool _flying;

        /// <summary>What the prompt calls it, e.g. "Rusty Sword". Empty uses the object's name. Written in the Dialogue Studio.</summary>
        [Tooltip("What the prompt calls it, e.g. \"Rusty Sword\". Empty uses the object's name. Written in the Dialogue Studio.")]
        public string displayName;

        /// <summary>A few words about it, as the journal shows them. Written in the Dialogue Studio.</summary>
        [Tooltip("A few words about it, as the journal shows them. Written in the Dialogue Studio.")]
        [TextArea(2, 5)]
        public string description;

        /// <summary>
        /// Its picture in the journal and the studio's lists, drawn upright.
        /// Empty: the weapon's own sprite, turned. A hand-made icon is wanted,
        /// since the sprite it falls back to is lying on its side.
        /// </summary>
        [Tooltip("Its picture in the journal and the studio's lists, drawn upright. Empty: the weapon's own sprite, turned.")]
        public Sprite icon;

        public Character ThrownBy { get; private set; }

        /// <summary>
        /// Static, so it is shared by every instance and outlives scene loads. Entries leave only
        /// when equipped or destroyed.
        /// </summary>
        static readonly List<WeaponPickup> Loose = new List<WeaponPickup>();

        /// <summary>
        /// Every weapon lying loose in the world; picked-up weapons are not here.
        /// </summary>
        public static IReadOnlyList<WeaponPickup> LooseWeapons => Loose;

        public bool IsFlying => _flying;

        /// <summary>
        /// The network body that threw it, or 0 when nobody did.
        /// </summary>
        public uint ThrowerBody { get; internal set; }

        /// <summary>
        /// Hits the current throw may still deal.
        /// </summary>
        public ushort ThrowCount { get; internal set; }

        /// <summary>
        /// When the weapon was last thrown; negative infinity until it first is.
        /// </summary>
        public float ThrownAt { get; private set; } = float.NegativeInfinity;

        /// <summary>Safe to read before Awake has run.</summary>
        public ProceduralWeapon Weapon { get { Initialise(); return _weapon; } }

        /// <summary>What sort of weapon this is, or None while the object is not one.</summary>
        public Core.Enums.WeaponType WeaponType => Weapon == null ? Core.Enums.WeaponType.None : Weapon.weaponType;

        public bool IsEquipped { get; private set; }

        void Awake()
        {
            // Runs before Initialise caches the sprite, collider and base scale, unless the Weapon
            // property has already run Initialise.
            Modding.Mods.Restyle(gameObject);
            Initialise();
        }

        /// <summary>
        /// Sets the weapon up the first time anything needs it; later calls do nothing.
        /// </summary>
        void Initialise()
        {
            if (_initialised) return;
            // Set before the work, so a call made during setup returns at once.
            _initialised = true;

            _weapon = GetComponent<ProceduralWeapon>();
            _damage = GetComponentInChildren<WeaponDamage>(true);
            // Captured once. Every release and equip resets the local scale to it, and rack scale
            // and flips multiply it.
            _baseScale = transform.localScale;

            _sprite = _weapon.weaponSprite != null
                ? _weapon.weaponSprite
                : GetComponentInChildren<SpriteRenderer>(true);

            // A pickup collider on the hitbox's own object is refused. SetEquipped disables the
            // pickup collider in hand and sets its trigger flag, and either would change the
            // hitbox.
            if (pickupCollider != null && _damage != null &&
                pickupCollider.gameObject == _damage.gameObject)
            {
                pickupCollider = null;
            }
            // Falls back to a collider on this object, and failing that to a circle with a 0.25
            // radius.
            if (pickupCollider == null) pickupCollider = GetComponent<Collider2D>();
            if (pickupCollider == null)
            {
                var circle = gameObject.AddComponent<CircleCollider2D>();
                circle.radius = 0.25f;
                pickupCollider = circle;
            }

            _body = GetComponent<Rigidbody2D>();
            if (_body == null) _body = gameObject.AddComponent<Rigidbody2D>();
            // During a throw the height is tracked apart from the body, so the body has no gravity
            // in the plane.
            _body.gravityScale = 0f;
            // A wall is hugged, not tunnelled.
            _body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            _body.interpolation = RigidbodyInterpolation2D.Interpolate;

            // Every weapon starts loose, which means it is listed in LooseWeapons, dynamic and can
            // be picked up.
            SetEquipped(false);

            // Brings a body that was just added or placed in the scene to the transform's pose.
            _body.position = transform.position;
            _body.rotation = transform.eulerAngles.z;
        }

        /// <summary>
        /// The name the prompt uses: whatever was written in the Dialogue
        /// Studio, or the object's name with the clone noise stripped off.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(displayName) ? CleanName(name) : displayName;

        static string CleanName(string objectName)
        {
            // "Sword (3)(Clone)" becomes "Sword (3)" and then "Sword". "Sword (Old)" keeps its
            // brackets, since only a whole number is stripped.
            string trimmed = objectName.Replace("(Clone)", "").Trim();
            int open = trimmed.LastIndexOf(" (", StringComparison.Ordinal);
            if (open > 0 && trimmed.EndsWith(")")
                && int.TryParse(trimmed.Substring(open + 2, trimmed.Length - open - 3), out _))
            {
                trimmed = trimmed.Substring(0, open);
            }
            return trimmed;
        }

        public bool Interactable { get; set; }

        /// <summary>
        /// Only a headless host treats a stowed weapon as out of hand.
        /// </summary>
        bool OutOfHand =>
            Core.Headless.Active && _weapon != null && _weapon.Stowed;

        /// <summary>
        /// Called on the host while the weapon is carried: a stowed weapon's
        /// body is switched off, one in hand is simulated.
        /// </summary>
        internal void ServerCarried()
        {
            if (!Core.Headless.Active || !IsEquipped || _body == null) return;
            bool wanted = !OutOfHand;
            if (_body.simulated != wanted) _body.simulated = wanted;
        }

        public string InteractionText
        {
            get
            {
                var mine = CharacterInventory.Of(Net.Roster.Local?.Body);
                // The shield message takes priority over Take and Swap.
                if (mine != null && mine.ShieldInTheWay(this))
                    return $"{DisplayName}: takes both hands - put the shield away";
                // Reads "Swap" only for a weapon on a rack while this player already holds one.
                // Everything else reads "Take".
                return RackSlot != null && mine != null && mine.HasWeapon
                    ? $"Swap for {DisplayName}" : $"Take {DisplayName}";
            }
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);

        /// <summary>
        /// Picks the weapon up, from a rack or from the floor. Online, a body
        /// that is not this machine's own takes it at once or is refused.
        /// </summary>
        public void Interact(Character actor, int option)
        {
            var inventory = CharacterInventory.Of(actor);
            if (inventory == null)
            {
                Debug.LogWarning($"[{name}] Nobody with an inventory to pick this up.", this);
                Net.Items.InteractNet.Refuse(Net.Deny.Gone);
                return;
            }
            var rack = RackSlot != null ? GetComponentInParent<Interaction.WeaponRack>() : null;
            // Racks are refused online, and CanInteract already hides them there.
            if (rack != null && Net.Authority.Online)
            {
                Net.Items.InteractNet.Refuse(Net.Deny.NotMigrated); // rack halves are not wired up
                return;
            }
            if (rack != null) rack.Take(this, inventory);
            else if (Net.Authority.Online)
            {
                // This machine's own body uses the ordinary pickup. Any other body has to take the
                // weapon at once, or the pickup is refused.
                bool own = actor is PlayerMovement pm && PlayerMovement.Mine(pm);
                if (own) inventory.PickUp(this);
                else if (!inventory.TakeWeaponNow(this, option == 1)) Net.Items.InteractNet.Refuse(Net.Deny.NoRoom);
            }
            else inventory.PickUp(this);
        }

        /// <summary>
        /// A null actor passes the last check, so only the weapon's own state decides.
        /// </summary>
        public bool CanInteract(Character actor) =>
            Interactable && !IsEquipped
            && (RackSlot == null || !Net.Authority.Online)
            && (Weapon == null || !Weapon.BrokenInTwo)
            && (actor == null || !actor.IsDown);
        public void Equip(Transform holder, Character owner, ProceduralHands hands, bool inHand = false)
        {
            Initialise();
            // Any toss arc still moving the transform is stopped before the weapon is parented to
            // the hand.
            FlyingPart.Halt(transform);
            // On leaving a rack, the slot is forgotten and the renderers get back the sorting
            // saved in Rack.
            _rackSlot = null;
            RestoreSorting();
            // Keeping the world position changes the local scale, so the next line sets it back to
            // the base scale.
            transform.SetParent(holder, true);
            transform.localScale = _baseScale;

            _weapon.pivot = holder;
            _weapon.player = owner;
            _weapon.playerStats = owner.GetComponent<CharacterStats>();
            _weapon.hands = hands;

            // Runs before ResetPose, once pivot, owner and hands are set and the weapon script is
            // enabled.
            SetEquipped(true);
            _weapon.ResetPose(inHand);
        }

        /// <summary>
        /// Places the weapon in the world as scenery: out of anyone's hand, and
        /// physical so it can be shoved around by the player or a knockback.
        /// </summary>
        public void Drop(Vector3 position)
        {
            Drop(position, Vector2.zero);
        }

        /// <summary>
        /// Drops the weapon and sends it on a short arc down to the given ground line.
        /// </summary>
        public void Toss(Vector3 position, Vector2 velocity, float groundY)
        {
            Drop(position, Vector2.zero);
            // Body interpolation writes the body's pose onto the transform, which would fight the
            // arc FlyingPart moves the transform along.
            if (_body != null) _body.interpolation = RigidbodyInterpolation2D.None;
            FlyingPart.Toss(transform, groundY, velocity,
                _weapon != null && _weapon.IsRanged ? Core.Enums.HitMaterial.Wood : Core.Enums.HitMaterial.Metal);
        }

        /// <summary>
        /// Drops the weapon with a push, varied a little each time.
        /// </summary>
        public void Drop(Vector3 position, Vector2 velocity)
        {
            Release(position);

            // The authored angle, with a fresh spread so every weapon a body
            // lets go of at once does not pile up at exactly one lie.
            float angle = droppedAngle + UnityEngine.Random.Range(-droppedAngleJitter, droppedAngleJitter);
            // spriteBladeAngle is taken off so that the blade, not the sprite's own axis, lies at
            // the angle. FaceTravel and Rack do the same.
            transform.rotation = Quaternion.Euler(0f, 0f, angle - _weapon.spriteBladeAngle);

            if (_body == null) return;

            Net.Items.ItemRest.Wake(_body);
            // With throwVariance at 0.4, a push of 5 units a second leaves at anywhere from 3 to
            // 7.
            _body.linearVelocity = velocity * UnityEngine.Random.Range(1f - throwVariance, 1f + throwVariance);
            float speed01 = Mathf.Clamp01(velocity.magnitude / 6f);
            // Spin grows with the push up to 6 units a second. A push of 3 gives up to ±270
            // degrees a second at the default spin of 540, and a zero push gives none.
            _body.angularVelocity = UnityEngine.Random.Range(-spin, spin) * speed01;
            _body.rotation = transform.eulerAngles.z;

            // Interpolation is turned on only for a push faster than 0.1 units a second. Release
            // has already left it off.
            if (velocity.sqrMagnitude > 0.01f)
                _body.interpolation = RigidbodyInterpolation2D.Interpolate;
        }

        /// <summary>
        /// Fixes the weapon into a part of something else, at the given pose
        /// and sorting.
        /// </summary>
        public void Embed(Transform part, Vector3 position, Quaternion rotation, int layer, int order)
        {
            Release(position);
            // Release ends by reporting the object loose through SetEquipped, so this call has to
            // come after it for the weapon to end up reported as held.
            Net.Items.WorldThings.Held(gameObject);

            transform.SetParent(part, true);
            transform.SetPositionAndRotation(position, rotation);

            if (_body != null)
            {
                _body.bodyType = RigidbodyType2D.Kinematic;
                _body.linearVelocity = Vector2.zero;
                _body.angularVelocity = 0f;
                _body.interpolation = RigidbodyInterpolation2D.None;
                _body.position = transform.position;
                _body.rotation = transform.eulerAngles.z;
            }

            if (pickupCollider != null) pickupCollider.isTrigger = true;
            GroupLoose(true, layer, order);
        }

        /// <summary>
        /// The transform the object is keeping its place on right now, or null.
        /// </summary>
        public Transform RackSlot
            => _rackSlot != null && !IsEquipped && transform.parent == _rackSlot ? _rackSlot : null;

        /// <summary>
        /// Where this weapon hangs on a rack, on top of any piece the slot asks.
        /// Offset from the slot, rotation in degrees, scale where zero is
        /// untouched - the same convention as every other placement in a world.
        /// </summary>
        [Serializable]
        public struct PlacedPose
        {
            [Tooltip("Nudge from the slot, in the slot's own space.")]
            public Vector2 offset;
            [Tooltip("Extra degrees on top of blade-along-the-slot's-up.")]
            public float rotation;
            /// <summary>
            /// Only an exact (0, 0) counts as untouched. A single zero axis squashes that axis
            /// flat.
            /// </summary>
            public Vector2 scale;
            [Tooltip("Mirror left-right - turns a sword to face the other way.")]
            public bool flipX;
            [Tooltip("Mirror top-bottom.")]
            public bool flipY;
        }

        [Tooltip("How this weapon hangs on any rack. The slot's own position, rotation and scale apply too.")]
        public PlacedPose rackPose = new PlacedPose { scale = Vector2.one };

        [NonSerialized]
        readonly List<(Renderer renderer, int layer, int order)> _savedSorting = new();

        Transform _rackSlot;

        /// <summary>
        /// Hangs the weapon on a rack slot: out of anyone's hand, held
        /// kinematic where the slot puts it, and drawn on the default layer.
        /// </summary>
        public void Rack(Transform slot)
        {
            Release(slot.position);
            // Comes after Release for the same reason as in Embed: Release's last step reports the
            // weapon loose, and this overrides it.
            Net.Items.WorldThings.Held(gameObject);
            _rackSlot = slot;
            // Parented in local space, so the offset and rotation below are in the slot's space.
            transform.SetParent(slot, false);
            transform.localPosition = rackPose.offset;
            // 90 degrees lays the blade along the slot's up, and rackPose.rotation is added on
            // top.
            transform.localRotation = Quaternion.Euler(
                0f, 0f, 90f - _weapon.spriteBladeAngle + rackPose.rotation);

            Vector2 rscale = rackPose.scale == Vector2.zero ? Vector2.one : rackPose.scale;
            // A base scale of (1, 1, 1) with rackPose scale (1.2, 1.2) and flipX gives (-1.2, 1.2,
            // 1). z is never flipped or scaled.
            transform.localScale = new Vector3(
                _baseScale.x * rscale.x * (rackPose.flipX ? -1f : 1f),
                _baseScale.y * rscale.y * (rackPose.flipY ? -1f : 1f),
                _baseScale.z);

            if (_body != null)
            {
                // Kinematic, so it holds exactly where the slot puts it.
                _body.bodyType = RigidbodyType2D.Kinematic;
                _body.linearVelocity = Vector2.zero;
                _body.angularVelocity = 0f;
                _body.interpolation = RigidbodyInterpolation2D.None;
                _body.position = transform.position;
                _body.rotation = transform.eulerAngles.z;
            }
            if (pickupCollider != null) pickupCollider.isTrigger = true; // hangs through the wall

            // Drawn on the default layer; RestoreSorting puts the saved values
            // back once the weapon leaves the slot.
            _savedSorting.Clear();
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                _savedSorting.Add((renderer, renderer.sortingLayerID, renderer.sortingOrder));
                renderer.sortingLayerID = SortingLayer.NameToID("Default");
                renderer.sortingOrder = 0;
            }
            GroupLoose(true, SortingLayer.NameToID("Default"), 0);
        }

        void RestoreSorting()
        {
            foreach (var (renderer, layer, order) in _savedSorting)
            {
                // Renderers destroyed since Rack are skipped.
                if (renderer == null) continue;
                renderer.sortingLayerID = layer;
                renderer.sortingOrder = order;
            }
            _savedSorting.Clear();
        }

        /// <summary>
        /// Throws the weapon: it flies with its hitbox live until it meets a
        /// wall or slows to `inertSpeed`, and then settles where it is.
        /// </summary>
        public void Hurl(Vector3 position, Vector2 velocity, Character thrower, bool spinning, float damageMultiplier)
        {
            Release(position);

            _flying = true;
            // This is 0 when there is no thrower or the roster has no entry for its body.
            ThrowerBody = (uint)(thrower != null ? Net.Roster.ByBody(thrower)?.BodyId.Value ?? 0 : 0);
            Interactable = false;
            // The collider is a trigger in flight, so solids do not push the weapon. Walls are
            // found by MetWall's own tests instead.
            if (pickupCollider != null) pickupCollider.isTrigger = true;
            if (_body != null)
            {
                Net.Items.ItemRest.Wake(_body);
                _body.interpolation = RigidbodyInterpolation2D.Interpolate;
                // This air drag is for the flight only. Settle and SetEquipped put linearDrag
                // back.
                _body.linearDamping = throwDrag;
                _body.angularDamping = ThrowSpinDrag;
                _body.linearVelocity = velocity;
                // With the default throwSpin of 900, this is 540 to 900 degrees a second in either
                // direction.
                _body.angularVelocity = spinning
                    ? UnityEngine.Random.Range(0.6f, 1f) * throwSpin * (UnityEngine.Random.value < 0.5f ? -1f : 1f)
                    : 0f;
            }

            // How high the throw begins above its own ground: the thrower's own root
            // sits on it, and this is level with the hand it left from.
            float ground = thrower != null ? thrower.GroundY : position.y - 0.7f;
            // If a thrower whose ground is at 0 throws from y 1.2, the height is 1.2. From y 5 it
            // clamps to 3, and from just above the ground it clamps to 0.15.
            _flightHeight = Mathf.Clamp(position.y - ground, 0.15f, 3f);
            _flightGround = (Vector2)position - Vector2.up * _flightHeight;
            // _flightFrom keeps the starting ground point for every later wall test.
            _flightFrom = _flightGround;
            _flightHigh = thrower != null && thrower.standingHeight > ThrowSpinDrag;
            _flightOn = WorldLight.HeightVolume.SolidAtAny(_flightGround, _flightHeight);

            if (spinning)
                transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            else
                FaceTravel(velocity);

            if (_body != null) _body.rotation = transform.eulerAngles.z;

            // Without a WeaponDamage there is no hitbox, and ThrownBy and ThrownAt keep their
            // earlier values.
            if (_damage == null) return;
            _damage.enabled = true;
            _damage.BeginThrow(thrower, damageMultiplier);
            ThrownBy = thrower;
            ThrownAt = Time.time;
        }

        void Update()
        {
            // Runs only while the weapon is loose, because SetEquipped disables this component in
            // hand.
            if (!_flying) return;
            if (_body == null) { Settle(); return; }

            Vector2 v = _body.linearVelocity;
            // With the default inertSpeed, the throw settles once it slows to 3.5 units a second.
            if (v.magnitude <= inertSpeed) { Settle(); return; }
            // Facing is set only once the spin has all but stopped. A point-first throw keeps
            // pointing along its slowing path, and a tumbling one is left to spin.
            if (Mathf.Abs(_body.angularVelocity) < 1f) FaceTravel(v);
        }

        void FixedUpdate()
        {
            // The test is made one physics step ahead, at the point the current velocity will
            // reach, so a wall stops the weapon before the body gets there.
            if (_flying && _body != null) MetWall(_body.position + _body.linearVelocity * Time.fixedDeltaTime);
        }

        /// <summary>
        /// The flight's point on the ground, its height above it, and the solid
        /// it started over.
        /// </summary>
        internal Vector2 FlightGround => _flightGround;
        internal float FlightHeight => _flightHeight;
        internal WorldLight.HeightVolume FlightOn => _flightOn;

        /// <summary>
        /// Moves the flight's ground point toward where the body is drawn to,
        /// in short steps, and stops it at the arena border or the first solid
        /// in the way. True when it was stopped.
        /// </summary>
        internal bool MetWall(Vector2 drawnTo)
        {
            if (!_flying) return false;
            Vector2 from = _flightGround;
            // The flight is kept as a ground point plus a height, and the drawn body sits
            // _flightHeight above its ground point.
            Vector2 to = drawnTo - Vector2.up * _flightHeight;
            // Stored before the tests, so a stopped step still leaves the ground point at the far
            // end. Strike and Bounce are handed the interpolated points instead.
            _flightGround = to;
            // There is one test per WallStep of travel and never fewer than one. Moving 0.3 units
            // gives ceil(0.3 / 0.08) = 4 tests, and no movement tests the end point once.
            int steps = Mathf.Max(1, Mathf.CeilToInt((to - from).magnitude / WallStep));
            for (int step = 1; step <= steps; step++)
            {
                Vector2 ground = Vector2.Lerp(from, to, step / (float)steps);
                if (Modes.Brawl.ArenaBorder.Outside(ground))
                {
                    // Sent back from the last point still inside the arena.
                    Bounce(Vector2.Lerp(from, to, (step - 1) / (float)steps), (to - from).normalized);
                    return true;
                }
                var wall = WallAt(ground);
                if (wall == null) continue;

                // Narrow the contact down between the last free point and the
                // solid one.
                Vector2 free = Vector2.Lerp(from, to, (step - 1) / (float)steps);
                // Four halvings shrink the gap to a sixteenth of a step, 0.08 / 16 = 0.005 units.
                // free always stays on the open side.
                for (int i = 0; i < 4; i++)
                {
                    Vector2 mid = (free + ground) * 0.5f;
                    if (WallAt(mid) != null) ground = mid; else free = mid;
                }
                Strike(wall, free, to - from);
                return true;
            }
            return false;
        }

        const float WallStep = 0.08f; // length of one wall test step

        float _flightHeight;
        Vector2 _flightGround;
        Vector2 _flightFrom;
        bool _flightHigh;
        WorldLight.HeightVolume _flightOn;

        /// <summary>
        /// The solid the flight meets at this ground point, or null. A high
        /// throw is tested with more clearance than a low one.
        /// </summary>
        WorldLight.HeightVolume WallAt(Vector2 ground)
        {
            return _flightHigh
                ? WorldLight.HeightVolume.SolidAtAny(ground, _flightHeight, _flightFrom, 1.5f, _flightOn, 3f)
                : WorldLight.HeightVolume.SolidAtAny(ground, _flightHeight, _flightFrom, 0f, _flightOn, 1f);
        }

        /// <summary>
        /// Met a solid: it rings and marks the spot, then a blade lodges in
        /// wood, and anything else goes back the way it came.
        /// </summary>
        void Strike(WorldLight.HeightVolume wall, Vector2 face, Vector2 travel)
        {
            // The direction falls back from the step's travel to the body's velocity to plain
            // right, so Lodge and Bounce always get a unit vector.
            Vector2 way = travel.sqrMagnitude > 1e-6f ? travel.normalized
                : _body != null && _body.linearVelocity.sqrMagnitude > 1e-4f ? _body.linearVelocity.normalized
                : Vector2.right;
            // The struck ground point raised by the flight height, which is where the weapon is
            // drawn.
            Vector2 at = face + Vector2.up * _flightHeight;

            // Only a melee weapon that is not blunt lodges, and only in wood. A null weapon always
            // bounces.
            bool embeds = wall.material == Core.Enums.HitMaterial.Wood
                && _weapon != null && !_weapon.IsRanged && _weapon.weaponType != Core.Enums.WeaponType.Blunt;
            ImpactEffects.Hit(wall.material, at, -way, 0.7f, _flightHeight);
            if (!Core.Headless.Active) // the host's copy of this body is not being watched
                Audio.GameSounds.At(wall.material == Core.Enums.HitMaterial.Wood
                    ? "Combat/Hit/Wood" : "Combat/Hit/Stone", at, 0.9f, 14f, Audio.AudioBus.Combat);

            if (embeds) Lodge(at, way);
            else Bounce(face, way);
        }

        /// <summary>
        /// Sticks the blade into the wall where it struck and leaves it there.
        /// </summary>
        void Lodge(Vector2 drawn, Vector2 way)
        {
            // Turned first because BladeTip is read under the new rotation. The pivot-to-tip
            // offset only fits the pose the weapon is lodged in.
            FaceTravel(way);
            // Putting the pivot at drawn minus this offset puts the tip on the struck point. It
            // then goes 0.06 further along the way.
            Vector2 blade = _weapon != null ? _weapon.BladeTip - (Vector2)transform.position : Vector2.zero;
            Vector2 held = drawn - blade + way * 0.06f; // a little inside, so it reads as lodged rather than resting against it
            transform.position = new Vector3(held.x, held.y, transform.position.z);
            if (_body != null)
            {
                _body.linearVelocity = Vector2.zero;
                _body.angularVelocity = 0f;
                _body.position = held;
                _body.rotation = transform.eulerAngles.z;
            }
            // Settle sets the trigger back to the dropped setting, so this line has to follow it.
            // A lodged weapon is a trigger whatever solidWhenDropped says.
            Settle();
            if (pickupCollider != null) pickupCollider.isTrigger = true; // it is there to be taken
        }

        /// <summary>
        /// Sends it back the way it came, with a little sideways scatter.
        /// </summary>
        void Bounce(Vector2 face, Vector2 way)
        {
            Settle(); // back to in-the-world, so it is pickuppable and things bounce off IT
            // Starts 0.2 back from the face along the way it came, so the toss does not begin
            // inside the solid.
            Vector2 back = face - way * 0.2f;
            // Goes back along the way at 1 to 2 units a second, plus up to 0.6 sideways.
            Vector2 reflected = -way * UnityEngine.Random.Range(1f, 2f)
                + new Vector2(-way.y, way.x) * UnityEngine.Random.Range(-0.6f, 0.6f);
            // Lands on the ground line of the bounce point. Because it goes through Drop, the
            // thrower and hit count are cleared too.
            Toss(back + Vector2.up * _flightHeight, reflected, back.y);
        }

        void Settle()
        {
            _flying = false;
            Interactable = true;
            if (_body != null)
            {
                // The low drag a thrown weapon flies at is for its flight alone -
                // left on, it would keep a loose weapon sliding for as long as it
                // lies there.
                _body.linearDamping = linearDrag;
                _body.angularDamping = angularDrag;
                _body.interpolation = RigidbodyInterpolation2D.None;
            }
            if (_damage != null)
            {
                _damage.EndThrow();
                _damage.enabled = false;
            }
            if (pickupCollider != null) pickupCollider.isTrigger = !solidWhenDropped;
        }

        void FaceTravel(Vector2 travel)
        {
            // Below a speed of 0.01, Atan2 would give an arbitrary angle, so the facing is kept.
            if (travel.sqrMagnitude < 0.0001f) return;
            float worldAngle = Mathf.Atan2(travel.y, travel.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0f, 0f, worldAngle - _weapon.spriteBladeAngle);
        }

        void Release(Vector3 position)
        {
            // A release forgets the last throw's thrower and remaining hits.
            ThrowerBody = 0;
            ThrowCount = 0;
            // Covers a release that runs before Awake.
            Initialise();
            FlyingPart.Halt(transform);
            _flying = false;
            _rackSlot = null;
            RestoreSorting();
            // Unparented first, so the position and base scale below are world values.
            transform.SetParent(null);
            transform.position = position;
            transform.localScale = _baseScale;
            SetEquipped(false);

            if (_sprite != null)
            {
                _sprite.sortingOrder = droppedSortingOrder;
                GroupLoose(true, _sprite.sortingLayerID, droppedSortingOrder);
            }
        }

        SortingGroup _looseGroup;

        /// <summary>
        /// A loose weapon sorts as one group; an equipped one drops the group.
        /// Left alone where the object already carries a sorting group of its own.
        /// </summary>
        void GroupLoose(bool loose, int layer, int order)
        {
            // An authored SortingGroup is left alone. _looseGroup then stays null, and every later
            // call returns here.
            if (_looseGroup == null)
            {
                if (!loose || GetComponent<SortingGroup>() != null) return;
                _looseGroup = gameObject.AddComponent<SortingGroup>();
            }
            _looseGroup.enabled = loose;
            if (!loose) return;
            _looseGroup.sortingLayerID = layer;
            _looseGroup.sortingOrder = order;
        }

        void OnDestroy() => Loose.Remove(this);

        void SetEquipped(bool equipped)
        {
            IsEquipped = equipped;
            // Each weapon enters LooseWeapons only once. Every Release calls this again, so the
            // Contains test keeps the entry single.
            if (equipped)
            {
                Loose.Remove(this);
                GroupLoose(false, 0, 0);
            }
            else if (!Loose.Contains(this)) Loose.Add(this);
            if (!equipped)
            {
                // Whatever carrying state the last holder left is forgotten.
                _weapon.Stowed = false;
                _weapon.CarriedAt = null;
                _weapon.CarriedMirrored = false;
                _weapon.StowSlot = 0;
                _weapon.AutoSheathe = true;
            }
            // The weapon script runs only in hand, and this component's Update only while loose.
            _weapon.enabled = equipped;
            enabled = !equipped;
            Interactable = !equipped;
            if (_damage != null)
            {
                // A dropped hitbox stops dealing damage before it is switched off.
                if (!equipped) _damage.SetDamaging(false);
                _damage.enabled = equipped;
            }
            if (equipped) Net.Items.WorldThings.Held(gameObject);

            if (_body != null)
            {
                // Off while stowed on a headless host, on otherwise.
                _body.simulated = !equipped || !OutOfHand;
                _body.bodyType = equipped ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
                _body.interpolation = equipped ? RigidbodyInterpolation2D.Interpolate : RigidbodyInterpolation2D.None;
                // Lets the kinematic body in hand report contacts with other kinematic and static
                // bodies.
                _body.useFullKinematicContacts = true;
                // Ground drag, which undoes any throwDrag.
                _body.linearDamping = linearDrag;
                _body.angularDamping = angularDrag;
                if (equipped)
                {
                    _body.linearVelocity = Vector2.zero;
                    _body.angularVelocity = 0f;
                }
            }
            if (pickupCollider != null)
            {
                // Switched off in hand, so a carried weapon can be neither taken nor bumped.
                pickupCollider.enabled = !equipped;
                pickupCollider.isTrigger = !solidWhenDropped;
            }
            if (!equipped) transform.localScale = _baseScale;
            if (!equipped) Net.Items.WorldThings.Loose(gameObject);
        }

        // ----- Inspector-tunable settling feel, mirroring Rigidbody2D so a single
        //       number can be dialled in or changed per item. -----

        /// <summary>Angle, in degrees, a released weapon is laid at.</summary>
        [SerializeField] public float droppedAngle = -20f;

        /// <summary>
        /// Random spread either side of that angle. 0 drops every weapon at exactly
        /// the same lie, which reads as a bug the moment there are two of them.
        /// </summary>
        [Tooltip("Random spread either side of that angle. 0 drops every weapon at exactly the same lie, which reads as a bug once there are a few on the floor.")]
        [SerializeField] public float droppedAngleJitter = 180f;

        /// <summary>Spread on how hard it is thrown, as a fraction. 0.4 means anywhere from 60% to 140% of the throw it was given.</summary>
        [Tooltip("Spread on how hard it is thrown, as a fraction. 0.4 means anywhere from 60% to 140% of the throw it was given.")]
        [Range(0f, 1f)]
        [SerializeField] public float throwVariance = 0.4f;

        [Header("Physics")]
        /// <summary>How quickly a thrown weapon slides to a stop.</summary>
        [Tooltip("How quickly a thrown weapon slides to a stop.")]
        [SerializeField] public float linearDrag   = 4f;
        /// <summary>How quickly its spin winds down.</summary>
        [Tooltip("How quickly its spin winds down.")]
        [SerializeField] public float angularDrag  = 6f;
        /// <summary>Degrees per second of spin at full throw strength.</summary>
        [Tooltip("Degrees per second of spin at full throw strength.")]
        [SerializeField] public float spin         = 540f;
        /// <summary>Solid on the ground, so it bounces off walls and can be shoved around. Off = it slides through everything.</summary>
        [Tooltip("Solid on the ground, so it bounces off walls and can be shoved around. Off = it slides through everything.")]
        [SerializeField] public bool  solidWhenDropped = true;

        [Header("Throw")]
        /// <summary>
        /// Below this speed a thrown weapon is spent: the hitbox goes out and
        /// it stops colliding with anything. Past that it is scenery
        /// until somebody picks it up.
        /// </summary>
        [Tooltip("Below this speed a thrown weapon is spent: the hitbox goes out and it stops colliding with anything. Past that it is scenery until somebody picks it up.")]
        [SerializeField] public float inertSpeed = 3.5f;
        /// <summary>Degrees per second a thrown blade tumbles at. Weapons that fly point-first ignore this.</summary>
        [Tooltip("Degrees per second a thrown blade tumbles at. Weapons that fly point-first ignore this.")]
        [SerializeField] public float throwSpin  = 900f;
        /// <summary>
        /// Drag in the air, which is what decides how far a throw carries. The
        /// ground drag would stop it a couple of paces out - that is for sliding,
        /// not for flying.
        /// </summary>
        [Tooltip("Drag in the air, which is what decides how far a throw carries. The ground drag would stop it a couple of paces out - that is for sliding, not for flying.")]
        [SerializeField] public float throwDrag  = 1.5f;
    }
}
