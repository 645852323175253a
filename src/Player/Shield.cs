/*
 * Runs one shield through four states: carried on a character's arm, stowed on the back or hip,
 * lying loose on the ground, or planted upright in front of someone as cover. While carried,
 * LateUpdate calls Pose, which uses springs to swing it toward the guard or carry direction, picks
 * the front, back or side sprite from where it faces, and fits the trigger box to that sprite.
 * Blows come in through Take. On the side that decides, Take places a seeded scar and tells
 * CombatNet before Worn applies the damage, stamina cost, recoil and breaking. Other peers apply
 * the scars they are told, through Take, Told and TornThere. Static lists let other code find a
 * shield by its collider or its carrier, and lazily built ShieldWear sprites carry the visible
 * damage.
 */
using System.Collections.Generic;
using Interaction;
using Core;
using static Core.Enums;
using Audio;
using Camera;
using Net.Combat;
using Net.Items;
using Net;
using Net.Bodies;
using Net.Replication;
using UnityEngine;
using UnityEngine.Rendering;

namespace Player
{
    /// <summary>
    /// Unity runs this component's Update and LateUpdate after scripts with a lower execution
    /// order, so Pose reads the positions those scripts set in the same frame.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public class Shield : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Holds every enabled shield. OnEnable adds it and OnDisable removes it.
        /// </summary>
        public static readonly List<Shield> All = new List<Shield>();
        /// <summary>
        /// Maps each shield's trigger box back to its shield, for Of. Awake fills it and OnDestroy
        /// removes the entry.
        /// </summary>
        static readonly Dictionary<Collider2D, Shield> ByCollider = new Dictionary<Collider2D, Shield>();
        /// <summary>
        /// Per-frame cache of On's answer for each character, including null answers, so repeated
        /// lookups in one frame skip the child search.
        /// </summary>
        static readonly Dictionary<Character, Shield> Carried = new Dictionary<Character, Shield>();
        /// <summary>
        /// The frame the Carried cache belongs to. Anything that changes who carries what sets it
        /// to -1, so the next On call clears the cache.
        /// </summary>
        static int _carriedFrame = -1;
        /// <summary>
        /// Reused buffer for GetComponentsInChildren in On, so no new list is made per lookup.
        /// </summary>
        static readonly List<Shield> Found = new List<Shield>();

        [Header("Planted")]
        [Tooltip("Big enough to stand on the ground and shoot from behind - a pavise.")]
        public bool plantable;
        [Tooltip("How far in front of its carrier it is set down.")]
        [Min(0.2f)] public float plantOut = 0.5f;
        /// <summary>
        /// Id returned by NavGrid.AddBox while planted. Zero means no box, which ClearPlantedBox
        /// relies on.
        /// </summary>
        int _plantedBox;
        /// <summary>
        /// Added the first time the shield is planted and only enabled or disabled after that.
        /// </summary>
        SortingGroup _plantedGroup;
        /// <summary>
        /// Thickness of the navigation box along the facing. Half of it lies on each side of the
        /// planted point.
        /// </summary>
        const float PlantedDepth = 0.14f;

        [Header("Look")]
        [Tooltip("Its face, painted side out - seen when it faces the camera.")]
        public Sprite front;
        [Tooltip("Its back, straps and all - seen when it faces away.")]
        public Sprite back;
        [Tooltip("Edge on - seen when it faces across the screen.")]
        public Sprite side;
        [Tooltip("What a wooden one's edge is bound with, the grey round its outline: bare plank ends, rawhide sewn round it, or the lining - the face's covering wrapped over it. Bound, it takes what lands on the edge until it is cut through, holds broken planks on, and spares the shield some of every blow.")]
        public ShieldEdge edge;

        /// <summary>
        /// Which way it faces rather than which way its carrier does.
        /// </summary>
        public Vector2 Outward { get; private set; } = Vector2.down;
        /// <summary>
        /// Only Wood and Metal get worn sprites, scars and paint marks. Any other material skips
        /// all of those.
        /// </summary>
        public HitMaterial material = HitMaterial.Wood;

        [Header("Held")]
        [Tooltip("Carried: how far out to the side of the body it hangs, on the arm it is on.")]
        public float carriedOut = 0.27f;
        [Tooltip("Raised: how far out in front it is held.")]
        public float raisedOut = 0.32f;
        [Tooltip("How high the middle of it is held over the feet, raised. Carried it hangs a little lower.")]
        public float height = 0.42f;
        [Tooltip("How quickly it comes up and goes back down.")]
        public float raiseSpeed = 9f;
        [Tooltip("Spring swinging it round the body to where it should face. Softer = heavier.")]
        public float turnStiffness = 110f;
        [Range(0.1f, 1.5f)] public float turnDamping = 0.8f;
        [Tooltip("Spring it hangs off the arm by - it lags a step behind the body and swings back in.")]
        public float swayStiffness = 140f;
        [Range(0.1f, 1.5f)] public float swayDamping = 0.6f;
        [Tooltip("How far it trails behind the body per unit of speed.")]
        public float drag = 0.025f;
        [Tooltip("On the left arm - the usual. Off, on the right.")]
        public bool leftArm = true;

        /// <summary>
        /// Last measured offset from the drawn feet up to the body part. Feet reuses it while
        /// riding to work back from the body to the feet.
        /// </summary>
        private Vector2 _bodyFromFeet = new Vector2(0f, 0.35f);

        [Header("Put Away")]
        [Tooltip("How big it is to carry - which weapon slot it fits in. Auto is medium.")]
        public WeaponSize size = WeaponSize.Medium;
        [Tooltip("Slung on the back: x off the spine, y up from the feet.")]
        public Vector2 backAt = new Vector2(0.05f, 0.5f);
        [Tooltip("Hung at the belt: x out to the side, y up from the feet.")]
        public Vector2 hipAt = new Vector2(0.17f, 0.3f);
        [Tooltip("How big it looks put away, against on the arm.")]
        [Min(0.1f)] public float stowSize = 0.85f;
        public bool Stowed { get; private set; }
        bool _stowedAtHip;
        bool _stowedMirrored;
        /// <summary>
        /// Slot number along the belt. PoseStowed moves a hip-stowed shield 0.06 per step.
        /// </summary>
        int _stowedAlong;

        [Tooltip("Small and quick enough to parry with - a buckler. A heater, a kite or anything bigger only blocks: raised right as a blow lands it does nothing more than a block.")]
        public bool canParry;
        [Tooltip("A parrying shield is not held up as a wall: it only takes this share off blows from in front, like a piece of armour on the arm.")]
        [Range(0f, 1f)] public float frontStop = 0.3f;
        [Tooltip("A parrying shield: chance it catches an arrow that comes at it - the second number with the guard up.")]
        public Vector2 arrowCatch = new Vector2(0.15f, 0.45f);

        [Header("Blocking")]
        [Tooltip("How hard a blow knocks it back into the body.")]
        public float recoil = 2.5f;
        [Tooltip("How far a blow it stops shoves whoever holds it, on top of the guard's own push.")]
        public float shove = 2f;

        [Header("Bash")]
        [Tooltip("Damage of a bash - the attack clicked behind the raised shield, the rim driven into them edge first.")]
        [Min(0f)] public float bashDamage = 9f;
        [Tooltip("How hard it knocks them about.")]
        [Min(0f)] public float bashPoise = 60f;
        [Tooltip("How hard it shoves them back.")]
        [Min(0f)] public float bashPush = 5.5f;
        [Tooltip("Into a raised guard it does no harm - it costs whoever holds it this much, as if a blow this hard had landed.")]
        [Min(0f)] public float bashGuardCost = 40f;
        [Tooltip("How far out it reaches, past the two bodies touching.")]
        [Min(0f)] public float bashReach = 0.5f;
        [Tooltip("Seconds the bash takes, out and back - the guard is down for it.")]
        [Min(0.1f)] public float bashTime = 0.4f;
        [Tooltip("Stamina it costs.")]
        [Min(0f)] public float bashCost = 12f;

        [Header("Wear")]
        [Tooltip("How much it takes before it breaks.")]
        [Min(1f)] public float toughness = 150f;
        [Tooltip("Share of a blocked blow the arm behind it still feels, as stamina, when it is raised.")]
        [Range(0f, 1f)] public float jar = 0.7f;
        [Tooltip("Hanging on the arm, not raised: chance a blow that finds it is turned by it - the rest slide past the rim into the body. Raised, it stops them all. 1 (every one) by default: the carried shield hangs on a side of the screen that changes with the facing, and less than 1 made shield mirrors 65/35 by start side.")]
        [Range(0f, 1f)] public float carriedCatch = 1f;
        [Tooltip("A blow from a two-handed weapon jars the arm behind it this many times harder.")]
        [Min(1f)] public float twoHandJar = 1.5f;
        [Tooltip("Hanging on the arm, not raised and braced, a blow it catches jars the arm this many times harder (the arm is not set behind it) - paid out of stamina, and a guard break if it cannot be paid.")]
        [Min(1f)] public float carriedJar = 2f;
        [Tooltip("A cut from above (the top lane) that meets it: chance it comes over the rim to the head and shoulders instead. Raised or not - a shield covers the front, not the top.")]
        [Range(0f, 1f)] public float overRim = 0.4f;
        [Tooltip("A thrust that meets it: chance it goes in under the rim, at the legs and the belly.")]
        [Range(0f, 1f)] public float underRim = 0.25f;
        [Tooltip("Stamina comes back at this share of its rate while it is held up - a raised shield is a weight on the arm.")]
        [Range(0f, 1f)] public float raisedRegen = 0.5f;
        [Tooltip("How far into the ground's depth it covers, either side of the one holding it.")]
        public float depth = 0.25f;

        /// <summary>
        /// Goes from 0 (lowered) to 1 (raised), damped toward the owner's guarding state. Raised
        /// means above 0.5.
        /// </summary>
        float _raise;
        /// <summary>
        /// True while the shield lies loose on the ground, and set just before it is destroyed.
        /// Most entry points return early when it is set.
        /// </summary>
        bool _dropped;
        SpriteRenderer _sprite;
        Transform _look;
        BoxCollider2D _box;
        /// <summary>
        /// The size and offset last written to the collider. FitBox only writes again when they
        /// change or when _boxSet is cleared.
        /// </summary>
        Vector2 _boxSize;
        Vector2 _boxOffset;
        bool _boxSet;
        Transform _hand;
        ProceduralHands _hands;
        /// <summary>
        /// The spring-driven position of the shield relative to its root point. _offsetVelocity is
        /// the spring's velocity and also feeds the roll of the sprite.
        /// </summary>
        Vector2 _offset;
        Vector2 _offsetVelocity;
        /// <summary>
        /// The owner's position last frame. Dividing the change by dt gives the speed used for drag
        /// and bob.
        /// </summary>
        Vector2 _lastOwner;
        /// <summary>
        /// False makes the next Pose snap the angle and offset to their targets instead of
        /// springing there.
        /// </summary>
        bool _settled;
        float _bob;
        /// <summary>
        /// Sorting order of the owner's body sprite. The shield sorts 3 in front of it or 3 behind
        /// it.
        /// </summary>
        int _bodyOrder;
        /// <summary>
        /// Cache for Kind, filled on first read.
        /// </summary>
        string _kind;
        // Throttle on Worn, so it is not sent once a frame while the shield stays worn through.
        float _wornSaidAt;
        Transform _bodyPart;
        /// <summary>
        /// Direction given by the last Ride call. Pose turns the guard relative to it while riding.
        /// </summary>
        Vector2 _rideHead;
        /// <summary>
        /// Scars in the order they were laid, at most 64, kept so SetEdge can lay them again on
        /// fresh wear sprites.
        /// </summary>
        readonly List<ShieldScar> _scars = new List<ShieldScar>();
        readonly List<HangingPiece> _hanging = new List<HangingPiece>();
        /// <summary>
        /// Set only for the length of the CombatNet.ShieldStruck call in Take, so that code can
        /// read the scar and its index; cleared to null right after.
        /// </summary>
        internal ShieldScar? Telling { get; private set; }
        internal int TellingIndex { get; private set; } = -1;
        /// <summary>
        /// _bashAt is when the current bash started. _bashLanded makes sure each bash shoves at
        /// most once.
        /// </summary>
        bool _bashLanded;
        float _bashAt = float.NegativeInfinity;
        ShieldWear _wear;
        /// <summary>
        /// The front sprite as it was in Awake, before any Reface or wear, handed to ShieldWear.
        /// </summary>
        Sprite _madeFront;
        /// <summary>
        /// Whether the client's request for this shield's look went out. _lookAgain is the earliest
        /// time to try again, and _lookTries counts AskAgain retries.
        /// </summary>
        bool _lookAsked;
        float _lookAgain;
        int _lookTries;
        /// <summary>
        /// XORed with a scar's seed so the random draws in Place and in the wood strike run on
        /// different sequences from the bare seed.
        /// </summary>
        const int PlaceSalt = 377252;
        const int WoodSalt = 237854;
        /// <summary>
        /// Set by Caught while a blade is stuck in the wood. Until _caughtUntil passes, Pose holds
        /// the shield near where it was caught, then Freed tears it loose.
        /// </summary>
        Character _caughtBy;
        float _caughtUntil;
        Vector2 _caughtPoint;
        Vector2 _caughtFrom;
        WoundKind _caughtKind;
        /// <summary>
        /// Spring state for the direction the shield faces, in degrees, wrapped to [-180, 180).
        /// </summary>
        float _angle;
        float _angleVelocity;

        /// <summary>
        /// Reused buffers for child lookups, so a frame's pose makes no new lists.
        /// </summary>
        static readonly List<Transform> Parts = new List<Transform>();
        static readonly List<Arrow> Stuck = new List<Arrow>();
        /// <summary>
        /// Colours Mark paints onto the BloodCanvas when there are no wear sprites.
        /// </summary>
        static readonly Color32 Gouge = new Color32(32, 20, 12, 170);
        static readonly Color32 Splinter = new Color32(215, 175, 120, 140);
        static readonly Color32 Dent = new Color32(18, 18, 24, 120);
        static readonly Color32 Glint = new Color32(255, 255, 255, 110);

        public bool Planted { get; private set; }

        public Character PlantedBy { get; private set; }

        public Vector2 PlantedAt { get; private set; }

        /// <summary>
        /// Outward as an angle in degrees. For example, Outward (0, -1) gives -90.
        /// </summary>
        public float PlantedFacing => Mathf.Atan2(Outward.y, Outward.x) * Mathf.Rad2Deg;

        /// <summary>
        /// Lift that puts the bottom of the front sprite on the planted point, since the bottom
        /// sits at center.y - extents.y. For example, a sprite centred on its pivot with extents.y
        /// 0.4 is raised 0.4. With no front sprite it uses height.
        /// </summary>
        float StandLift => front != null ? front.bounds.extents.y - front.bounds.center.y : height;

        /// <summary>
        /// A shield can be planted only when it is plantable, held by a live carrier, not loose or
        /// planted already, given a non-zero facing, and the carrier stands within 0.1 of the
        /// ground. On success, at is plantOut ahead along the facing and the path there must be
        /// walkable.
        /// </summary>
        public bool CanPlant(Vector2 facing, out Vector2 at)
        {
            at = Vector2.zero;
            Character who = Owner;
            if (!plantable || who == null || _dropped || Planted || facing.sqrMagnitude < 0.0001f
                || who.standingHeight > 0.1f) return false;
            Vector2 from = who.transform.position;
            at = from + facing.normalized * plantOut;
            return NavPath.IsWalkable(from, at);
        }

        /// <summary>
        /// Hands the shield from its carrier to the ground. It unparents the shield and clears
        /// Owner and Stowed before Stand, so On and Of stop treating it as carried.
        /// </summary>
        public bool Plant(Vector2 facing)
        {
            if (!CanPlant(facing, out Vector2 at)) return false;
            Character who = Owner;
            transform.SetParent(null, true);
            Owner = null;
            Stowed = false;
            _carriedFrame = -1;
            Stand(at, facing.normalized, who);
            Noise.Make(at, 3f, NoiseKind.Impact, who);
            WorldThings.Loose(gameObject);
            return true;
        }

        /// <summary>
        /// Stands an unowned shield upright where it is, facing the given angle. It does nothing if
        /// the shield is already planted or has an owner.
        /// </summary>
        public void PlantHere(float degrees)
        {
            if (Planted || Owner != null) return;
            Stowed = false;
            _carriedFrame = -1;
            Stand(transform.position, AngleToDirection(degrees), null);
        }

        /// <summary>
        /// Puts the shield into the planted state. It removes any FlyingPart so a toss no longer
        /// moves it, puts it on the Hurtbox layer with its box on so blows find it, and clears
        /// _boxSet so FitBox rewrites the collider for the raised sprite.
        /// </summary>
        void Stand(Vector2 at, Vector2 facing, Character by)
        {
            if (TryGetComponent<FlyingPart>(out var flying)) Destroy(flying);
            Planted = true;
            PlantedBy = by;
            PlantedAt = at;
            _dropped = false;
            Interactable = true;
            _raise = 0;
            Outward = facing;
            int named = LayerMask.NameToLayer("Hurtbox");
            if (named >= 0) gameObject.layer = named;
            _box.enabled = true;
            _boxSet = false;
            transform.SetPositionAndRotation(new Vector3(at.x, at.y, transform.position.z),
                Quaternion.identity);
            _look.localPosition = Vector3.up * StandLift;
            _look.localRotation = Quaternion.identity;
            Show(facing);
            SortAmongBodies(by);
            PosePlanted();
            // Adds a nav box as wide as the face and PlantedDepth deep, with its corners in order
            // around the planted point. For example, facing (0, -1) with a face extent of 0.3
            // gives corners from (-0.3, 0.07) to (0.3, -0.07) around the point.
            Vector2 across = new Vector2(-facing.y, facing.x) * (front != null ? front.bounds.extents.x : 0.3f);
            Vector2 along = facing * (PlantedDepth * 0.5f);
            _plantedBox = NavGrid.AddBox(new[] { at - across - along, at + across - along, at + across + along, at - across + along }, 3);
        }

        /// <summary>
        /// Joins the sorting group of the planter's body, or failing that the first character that
        /// has one, so the planted shield sorts among bodies instead of ground clutter. The
        /// sprite's own order is reset to 0 inside the new group.
        /// </summary>
        void SortAmongBodies(Character by)
        {
            SortingGroup group = by != null ? by.GetComponentInParent<SortingGroup>() : null;
            for (int i = 0; group == null && i < Character.All.Count; i++)
                group = Character.All[i] != null ? Character.All[i].GetComponentInParent<SortingGroup>() : null;
            if (_plantedGroup == null) _plantedGroup = gameObject.AddComponent<SortingGroup>();
            _plantedGroup.enabled = true;
            if (group != null)
            {
                _plantedGroup.sortingLayerID = group.sortingLayerID;
                _plantedGroup.sortingOrder = group.sortingOrder;
            }
            _sprite.sortingOrder = 0;
        }

        /// <summary>
        /// Undoes Stand: it clears the nav box, disables the sorting group and drops the StandLift
        /// offset of the sprite. Clearing _boxSet makes the next FitBox rewrite the collider.
        /// </summary>
        void Unplant()
        {
            if (!Planted) return;
            Planted = false;
            PlantedBy = null;
            ClearPlantedBox();
            if (_plantedGroup != null) _plantedGroup.enabled = false;
            _look.localPosition = Vector3.zero;
            _boxSet = false;
        }

        void ClearPlantedBox()
        {
            if (_plantedBox == 0) return;
            NavGrid.RemoveBox(_plantedBox);
            _plantedBox = 0;
        }

        /// <summary>
        /// Keeps a planted shield's collider fitted and any arrows stuck in it following it.
        /// </summary>
        void PosePlanted()
        {
            FitBox();
            GetComponentsInChildren(Stuck);
            foreach (Arrow arrow in Stuck) arrow.FollowShield(this);
        }

        /// <summary>
        /// Sets health and then lays enough old scars to show the damage taken so far.
        /// </summary>
        internal void SetHealth(float health)
        {
            Health = health;
            Batter();
        }

        void OnEnable() => All.Add(this);

        void OnDisable() => All.Remove(this);

        /// <summary>
        /// Multiplier on wear taken off Health. A wooden shield bound with hide takes 0.85 of it,
        /// one bound with lining 0.9, and any other shield or edge takes all of it. For example, 20
        /// wear on a hide-bound shield costs 17.
        /// </summary>
        float EdgeSpares
        {
            get
            {
                if (material != HitMaterial.Wood) return 1f;
                return edge switch { ShieldEdge.Hide => 0.85f, ShieldEdge.Lining => 0.9f, _ => 1f };
            }
        }

        public WeaponSize Size => size != WeaponSize.Auto ? size : WeaponSize.Medium;

        /// <summary>
        /// True when the character has a shield in hand that cannot parry.
        /// </summary>
        public static bool Big(Character who)
        {
            Shield shield = On(who);
            return shield != null && !shield.canParry;
        }

        /// <summary>
        /// Returns the character's shield in hand only if it can parry, otherwise null.
        /// </summary>
        public static Shield Buckler(Character who)
        {
            Shield shield = On(who);
            return shield != null && shield.canParry ? shield : null;
        }

        public Character Owner { get; private set; }

        public bool Raised => _raise > 0.5f;

        public float Health { get; private set; }

        public SpriteRenderer Look => _sprite;

        /// <summary>
        /// Half the size of the face, scaled like the sprite. Without a front sprite it uses (0.3,
        /// 0.35).
        /// </summary>
        public Vector2 FaceHalf => Vector2.Scale(front != null ? (Vector2)front.bounds.extents : new Vector2(0.3f, 0.35f), LookScale);

        public Vector2 FaceMiddle => (Vector2)_look.position + Vector2.Scale(front != null ? (Vector2)front.bounds.center : Vector2.zero, LookScale);

        Vector2 LookScale => _look != null ? (Vector2)_look.localScale : Vector2.one;

        internal BoxCollider2D Box => _box;

        public bool Dropped => _dropped;

        /// <summary>
        /// Only shields in play count as hit: a loose or stowed shield returns null even when its
        /// collider is found.
        /// </summary>
        public static Shield Of(Collider2D collider)
        {
            if (collider == null || !ByCollider.TryGetValue(collider, out Shield shield) || shield == null
                || shield._dropped || shield.Stowed) return null;
            return shield;
        }

        /// <summary>
        /// Finds the first shield under the character that is neither loose nor stowed, and caches
        /// the answer for the rest of the frame. A planted shield has no parent, so it is never
        /// found here. The last check drops a cached entry whose shield was loosed or stowed after
        /// it was cached.
        /// </summary>
        public static Shield On(Character who)
        {
            if (who == null) return null;
            if (_carriedFrame != Time.frameCount)
            {
                Carried.Clear();
                _carriedFrame = Time.frameCount;
            }
            if (!Carried.TryGetValue(who, out Shield shield))
            {
                shield = null;
                who.GetComponentsInChildren(Found);
                foreach (Shield found in Found)
                {
                    if (!found._dropped && !found.Stowed)
                    {
                        shield = found;
                        break;
                    }
                }
                Carried[who] = shield;
            }
            return shield != null && !shield._dropped && !shield.Stowed ? shield : null;
        }

        /// <summary>
        /// Records where and how the shield hangs for PoseStowed. It lowers the guard and disables
        /// the box, so a stowed shield cannot be hit.
        /// </summary>
        public void Stow(bool atHip, bool mirrored, int along)
        {
            Stowed = true;
            _stowedAtHip = atHip;
            _stowedMirrored = mirrored;
            _stowedAlong = along;
            _raise = 0f;
            _box.enabled = false;
            _carriedFrame = -1;
        }

        public void Unstow()
        {
            if (!Stowed) return;
            Stowed = false;
            _box.enabled = true;
            _carriedFrame = -1;
        }

        /// <summary>
        /// Moves the placed SpriteRenderer onto a new child named "Look", copying its material,
        /// colour and sorting, so the sprite can be rotated, scaled and raised apart from the
        /// transform that holds position and collider. A shield with no Character above it starts
        /// loose, otherwise it is strapped on.
        /// </summary>
        void Awake()
        {
            Owner = GetComponentInParent<Character>();
            Health = toughness;
            _madeFront = front;
            SpriteRenderer placed = GetComponent<SpriteRenderer>();
            _look = new GameObject("Look").transform;
            _look.SetParent(transform, false);
            _sprite = _look.gameObject.AddComponent<SpriteRenderer>();
            if (placed != null)
            {
                _sprite.sharedMaterial = placed.sharedMaterial;
                _sprite.color = placed.color;
                _sprite.sortingLayerID = placed.sortingLayerID;
                _sprite.sortingOrder = placed.sortingOrder;
                Destroy(placed);
            }
            _sprite.sprite = front;
            _box = GetComponent<BoxCollider2D>();
            if (_box == null) _box = gameObject.AddComponent<BoxCollider2D>();
            _box.isTrigger = true;
            // The trigger box is registered here once and stays the same collider for the shield's
            // whole life.
            ByCollider[_box] = this;
            if (Owner == null)
            {
                Loose();
                return;
            }
            Strap(Owner);
        }

        /// <summary>
        /// Links the shield to a carrier. It takes the body's sorting, goes onto the Hurtbox layer,
        /// and finds the hand and body parts on the chosen arm's side. Clearing _hands makes Pose
        /// look them up again, and clearing _settled makes the first Pose snap into place.
        /// </summary>
        void Strap(Character who)
        {
            Owner = who;
            _dropped = false;
            Interactable = false;
            SpriteRenderer body = FindPart("Body");
            if (body != null)
            {
                _sprite.sortingLayerID = body.sortingLayerID;
                _sprite.sortingOrder = body.sortingOrder;
            }
            int named = LayerMask.NameToLayer("Hurtbox");
            if (named >= 0) gameObject.layer = named;
            _box.enabled = true;
            _hand = FindTransform(leftArm ? "HandL" : "HandR");
            _bodyPart = FindTransform("Body");
            _hands = null;
            _bodyOrder = body != null ? body.sortingOrder : _sprite.sortingOrder;
            _settled = false;
            WorldThings.Held(gameObject);
        }

        /// <summary>
        /// Puts the shield on the ground as an item: it goes onto layer 0 and the "GroundClutter"
        /// sorting layer, and its look is reset.
        /// </summary>
        void Loose()
        {
            _dropped = true;
            Interactable = true;
            gameObject.layer = 0;
            _box.enabled = true;
            _sprite.sortingLayerName = "GroundClutter";
            // Random order from 1500 to 3490 in steps of 10, so loose shields overlap in a set
            // order and leave room between them.
            _sprite.sortingOrder = 1500 + Random.Range(0, 200) * 10;
            _look.localRotation = Quaternion.identity;
            _look.localScale = Vector3.one;
            foreach (Arrow arrow in GetComponentsInChildren<Arrow>()) arrow.FollowShield(this);
            WorldThings.Loose(gameObject);
        }

        public bool Interactable { get; set; }

        /// <summary>
        /// Strips the "(Clone)" that Unity adds to instantiated objects from the shown name.
        /// </summary>
        public string InteractionText => $"Take {name.Replace("(Clone)", "").Trim()}";

        /// <summary>
        /// Name up to the first '(' and then up to the first '_', trimmed. For example, "Kite_Red
        /// (1)" gives "Kite". A separator in the first position is ignored because the cut must be
        /// above 0.
        /// </summary>
        public string Kind
        {
            get
            {
                if (_kind != null) return _kind;
                string label = base.name;
                int cut = label.IndexOf('(');
                label = cut > 0 ? label.Substring(0, cut) : label;
                cut = label.IndexOf('_');
                return _kind = (cut > 0 ? label.Substring(0, cut) : label).Trim();
            }
        }

        /// <summary>
        /// True for a wooden worn face with less than a quarter of it left.
        /// </summary>
        public bool WornThrough => _wear != null && _wear.Face is ShieldWood && _wear.Left < 0.25f;

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() => Interact(Roster.Local?.Body, -1);

        /// <summary>
        /// Only loose or planted shields can be taken, and only by a character that is not down.
        /// </summary>
        public bool CanInteract(Character actor) =>
            Interactable && (_dropped || Planted) && actor != null && !actor.IsDown;

        /// <summary>
        /// If the shield is still loose after TakeUp, the inventory did not take it, and the
        /// refusal is reported as no room.
        /// </summary>
        public void Interact(Character actor, int option)
        {
            if (actor == null) return;
            TakeUp(actor);
            if (_dropped) InteractNet.Refuse(Net.Deny.NoRoom);
        }

        /// <summary>
        /// A character with an active inventory takes the shield through it. Otherwise any shield
        /// already in hand is dropped and this one is strapped straight on.
        /// </summary>
        public void TakeUp(Character who)
        {
            if (who == null || (!_dropped && !Planted)) return;
            CharacterInventory wearer = who.GetComponentInChildren<CharacterInventory>(true);
            if (wearer != null && wearer.isActiveAndEnabled) { wearer.TakeShield(this); return; }
            Shield old = On(who);
            if (old != null) old.Drop();
            Attach(who);
        }

        /// <summary>
        /// Parents the shield to the new carrier. Setting _settled after Strap, with an offset
        /// measured from where the shield now is, makes the springs swing it in from the ground
        /// instead of snapping.
        /// </summary>
        public void Attach(Character who)
        {
            if (who == null || (!_dropped && !Planted)) return;
            Unplant();
            Stowed = false;
            _carriedFrame = -1;
            if (TryGetComponent<FlyingPart>(out var flying)) Destroy(flying);
            transform.SetParent(who.transform, true);
            transform.rotation = Quaternion.identity;
            Strap(who);
            _settled = true;
            // Starts the angle opposite the carrier's facing. For example, facing (0, -1) gives 90
            // degrees, pointing up-screen.
            _angle = Mathf.Atan2(-who.FacingVector.y, -who.FacingVector.x) * Mathf.Rad2Deg;
            _offset = (Vector2)transform.position - new Vector2(who.transform.position.x,
                who.GroundY + who.standingHeight);
            _offsetVelocity = Vector2.zero;
            _lastOwner = who.transform.position;
        }

        void OnDestroy()
        {
            if (_box != null) ByCollider.Remove(_box);
            ClearPlantedBox();
            _wear?.Destroy();
        }

        SpriteRenderer FindPart(string name)
        {
            Transform part = FindTransform(name);
            return part != null ? part.GetComponent<SpriteRenderer>() : null;
        }

        /// <summary>
        /// Needs Owner set, since it searches the owner's body parts by name.
        /// </summary>
        Transform FindTransform(string name)
        {
            Owner.OnBody<Transform>(true, Parts);
            foreach (Transform part in Parts)
                if (part.name == name) return part;
            return null;
        }

        public bool Ridden => Owner != null && Owner.Riding != null && Owner.Riding.Busy;

        /// <summary>
        /// While riding, the drawn feet are not used: the feet are worked back from the body part
        /// by the last measured offset. Otherwise that offset is measured again from the drawn
        /// feet.
        /// </summary>
        Vector2 Feet()
        {
            if (_bodyPart == null && Owner != null) _bodyPart = FindTransform("Body");
            if (Ridden && _bodyPart != null) return (Vector2)_bodyPart.position - _bodyFromFeet;
            Vector2 drawn = Owner.Drawn;
            if (_bodyPart != null) _bodyFromFeet = (Vector2)_bodyPart.position - drawn;
            return drawn;
        }

        /// <summary>
        /// Called while the owner rides. It poses the shield at once (LateUpdate skips Ridden
        /// shields) and sorts it in front of or behind the body by which arm is near.
        /// </summary>
        public void Ride(Vector2 head, bool armNear)
        {
            if (_dropped || Planted || Owner == null || !Owner.IsAlive) return;
            _rideHead = head;
            Pose(Time.deltaTime);
            if (!Stowed) _sprite.sortingOrder = _bodyOrder + (armNear ? 3 : -3);
        }

        /// <summary>
        /// Whether a ground height lies within the band the shield covers. For example, with depth
        /// 0.25 and an owner on ground 2.0, a groundY of 2.2 is covered. A loose shield with no
        /// owner is never covered.
        /// </summary>
        public bool AtDepth(float groundY, float slack = 0f)
        {
            if (Owner == null) return Planted && Mathf.Abs(groundY - PlantedAt.y) <= depth + slack;
            return Mathf.Abs(groundY - Owner.GroundY) <= depth + slack;
        }

        /// <summary>
        /// A client asks once for the shield's look, trying again every 0.25 s until ShieldNet.Ask
        /// succeeds. Only a shield in a live owner's hand lets the owner guard and checks for a
        /// bash.
        /// </summary>
        void Update()
        {
            if (!_lookAsked && Authority.IsClient && HasFace && Time.time >= _lookAgain)
            {
                _lookAsked = ShieldNet.Ask(this);
                if (!_lookAsked) _lookAgain = Time.time + 0.25f;
            }
            if (!_dropped && !Stowed && Owner != null && Owner.IsAlive)
            {
                Owner.AllowGuard();
                StepBash();
            }
        }

        /// <summary>
        /// Bash curve from 0 to 1 over bashTime. It rises along a quarter sine that peaks at 62.5%
        /// of the time, then falls in a straight line from 62% to the end. For example, at 30% it
        /// is sin(0.48 * pi/2), about 0.69, and at 80% it is 0.2 / 0.38, about 0.53.
        /// </summary>
        public float Bashing
        {
            get
            {
                float f = (Time.time - _bashAt) / bashTime;
                if (f < 0f || f > 1f) return 0f;
                return Mathf.Sin(Mathf.Clamp01(f * 1.6f) * Mathf.PI * 0.5f) * (f < 0.62f ? 1f : (1f - f) / 0.38f);
            }
        }

        /// <summary>
        /// Starts a bash when the last one is over, the guard attack is pressed, someone is within
        /// reach, and stamina allows it. A client-side puppet under server judging never starts one
        /// here.
        /// </summary>
        void StepBash()
        {
            float age = Time.time - _bashAt;
            if (!(CombatNet.ServerJudged && Authority.IsClient && Authority.IsPuppet(Owner))
                && age > bashTime && Owner.GuardAttackPressed && Owner.SomeoneToShove(bashReach + 0.5f)
                && (Owner.Stamina == null || Owner.Stamina.CanAct))
            {
                // When the client runs this owner through a FollowDriver, the bash is backdated by
                // the time since the press, capped at the lesser of a quarter of bashTime and 0.08
                // s. The stamina spend and the guard break are backdated by the same amount.
                float age0 = 0f;
                if (CombatNet.ClientRun(Owner) && Owner.Driver is FollowDriver d)
                    age0 = DuelRules.Age(ReplicationRuntime.ServerTickNow, d.AttackPressTick,
                        ReplicationRuntime.TickHz, Mathf.Min(bashTime * 0.25f, 0.08f));
                _bashAt = Time.time - age0;
                _bashLanded = false;
                age = age0;
                using (Stamina.Back(Owner.Stamina, age0))
                    Owner.Stamina?.Spend(bashCost);
                Owner.BreakGuard(bashTime - age0);
                Efforts.Swing(Owner, false);
                Noise.Make(transform.position, 3f, NoiseKind.Scuffle, Owner);
                DuelFidelity.Bashed(Owner, age0);
            }
            // The shove lands once, on the first frame between 30% of bashTime and its end. For
            // example, with bashTime 0.4 that is between 0.12 s and 0.4 s.
            if (_bashLanded || age > bashTime || age < bashTime * 0.3f) return;
            _bashLanded = true;
            // Aims at the aim target or else the face lock, along the guard direction or else the
            // facing.
            Character target = Owner.AimTarget != null ? Owner.AimTarget : Owner.FaceLock;
            Vector2 dir = Owner.GuardDirection.sqrMagnitude > 0.0001f
                ? Owner.GuardDirection.normalized : Owner.FacingVector;
            using (CombatRuntime.Shoving(null, Strike.Bash, null))
                MeleeWeapon.Shove(Owner, target, dir, bashReach,
                    bashDamage, bashPoise, bashPush, bashGuardCost, WoundKind.Blunt,
                    new DamageMix(0f, 0f, 1f, 0f));
        }

        /// <summary>
        /// Replays a bash reported from the network, backdated by late, which is clamped to the
        /// bash length. _bashLanded is set so StepBash does not shove on this side as well.
        /// </summary>
        public void NetworkBash(float late)
        {
            if (_dropped || Stowed || Owner == null || !Owner.IsAlive) return;
            late = Mathf.Clamp(late, 0f, bashTime);
            _bashAt = Time.time - late;
            _bashLanded = true;
            Owner.BreakGuard(bashTime - late);
            Efforts.Swing(Owner, false);
        }

        /// <summary>
        /// Kicks the springs toward a direction, spins the shield a random way by 300 and drops the
        /// guard.
        /// </summary>
        public void Wrench(Vector2 toward)
        {
            _offsetVelocity += toward.normalized * 2.5f;
            _angleVelocity += (Random.value < 0.5f ? -1f : 1f) * 300f;
            _raise = 0f;
        }

        /// <summary>
        /// Owning clients report a worn-through shield at most once a second of unscaled time.
        /// </summary>
        void LateUpdate()
        {
            _wear?.Apply();
            if (Owner != null && !_dropped && !Planted && Authority.IsClient && Time.unscaledTime >= _wornSaidAt
                && WornThrough && PlayerMovement.Mine(Owner))
            {
                _wornSaidAt = Time.unscaledTime + 1f;
                StuckNet.Worn(this);
            }
            if (_dropped) return;
            // A planted shield only keeps its box and arrows current. A carried one with no live
            // owner is dropped, and while riding Ride does the posing instead.
            if (Planted)
            {
                PosePlanted();
                return;
            }
            if (Owner == null || !Owner.IsAlive)
            {
                Drop();
                return;
            }
            if (Ridden) return;
            Pose(Time.deltaTime);
        }

        /// <summary>
        /// A stowed shield takes its own pose. Otherwise the pose springs toward either the guard
        /// direction (raised or bashing) or the carry direction (hanging on the arm).
        /// </summary>
        void Pose(float dt)
        {
            if (Stowed)
            {
                PoseStowed(dt);
                return;
            }
            _raise = Smooth.Damp(_raise, Owner.IsGuarding ? 1f : 0f, raiseSpeed, dt);
            Vector2 facing = Owner.FacingVector.sqrMagnitude > 0.0001f ? Owner.FacingVector.normalized : Vector2.down;
            // Perpendicular to the facing on the arm's side. For example, facing (0, -1) with the
            // left arm gives (1, 0).
            Vector2 armSide = leftArm ? new Vector2(-facing.y, facing.x) : new Vector2(facing.y, -facing.x);
            Vector2 guard = Owner.GuardDirection.sqrMagnitude > 0.0001f ? Owner.GuardDirection.normalized : facing;
            bool ridden = Ridden;
            if (ridden && _rideHead.sqrMagnitude > 0.0001f)
            {
                // While riding, the guard is measured from the ride direction and held between -25
                // and 150 degrees for the left arm (mirrored for the right), so it stays on its
                // arm's side.
                float turn = Mathf.Clamp(Vector2.SignedAngle(_rideHead, guard), leftArm ? -25f : -150f, leftArm ? 150f : 25f);
                float radians = (Mathf.Atan2(_rideHead.y, _rideHead.x) * Mathf.Rad2Deg + turn) * Mathf.Deg2Rad;
                guard = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
            }
            // The carried direction is the arm side pushed a little forward. For example, (1, 0) +
            // (0, -0.35) normalizes to about (0.94, -0.33).
            Vector2 carried = (armSide + facing * 0.35f).normalized;
            float bash = Bashing;
            Vector2 want = Owner.IsGuarding || bash > 0f ? guard : carried;
            float wantAngle = Mathf.Atan2(want.y, want.x) * Mathf.Rad2Deg;
            // The shield moves from carriedOut to raisedOut as it is raised, goes 0.3 further at
            // the peak of a bash, and hangs at 85% of height when lowered.
            float reach = Mathf.Lerp(carriedOut, raisedOut, _raise) + bash * 0.3f;
            float lift = Mathf.Lerp(height * 0.85f, height, _raise);
            Vector2 feet = Feet();
            Vector2 root = ridden
                ? feet + Vector2.up * Owner.standingHeight
                : new Vector2(Owner.transform.position.x, Owner.GroundY + Owner.standingHeight);
            // The first pose after strapping on or stowing snaps straight to the target, so the
            // shield does not fly in from a stale offset.
            if (!_settled)
            {
                _settled = true;
                _angle = wantAngle;
                _angleVelocity = 0f;
                _offset = AngleToDirection(wantAngle) * reach + Vector2.up * lift;
                _offsetVelocity = Vector2.zero;
                _lastOwner = Owner.transform.position;
            }
            // Aims at the current angle plus the signed shortest difference so the spring turns
            // the short way round, then wraps the angle. For example, from 170 toward -170 the
            // target is 190 and the angle wraps past 180.
            Spring.Step(ref _angle, ref _angleVelocity, _angle + Mathf.DeltaAngle(_angle, wantAngle), turnStiffness, turnDamping, dt);
            _angle = Mathf.Repeat(_angle + 180f, 360f) - 180f;
            Vector2 outward = AngleToDirection(_angle);
            Vector2 velocity = dt > 0f ? ((Vector2)Owner.transform.position - _lastOwner) / dt : Vector2.zero;
            _lastOwner = Owner.transform.position;
            // Trails behind the carrier's motion by drag per unit of speed, capped at 0.08.
            Vector2 target = outward * reach + Vector2.up * lift - Vector2.ClampMagnitude(velocity * drag, 0.08f);
            // While caught, the target is pulled 70% of the way to the offset that keeps the
            // shield at its world spot when caught. Once the time runs out it is freed.
            if (_caughtUntil > 0f)
            {
                if (Time.time >= _caughtUntil) Freed();
                else target = Vector2.Lerp(target, _caughtPoint + _caughtFrom - root, 0.7f);
            }
            float speed = velocity.magnitude;
            // Walking bob that runs faster with speed up to 2. Its 0.012 height shrinks as the
            // shield is raised and is full from speed 1.
            _bob += dt * 11f * Mathf.Clamp01(speed / 2f);
            target.y += Mathf.Sin(_bob) * 0.012f * (1f - _raise) * Mathf.Clamp01(speed);
            Spring.Step(ref _offset, ref _offsetVelocity, target, swayStiffness, swayDamping, dt);
            Vector2 at = root + _offset;
            transform.SetPositionAndRotation(new Vector3(at.x, at.y, transform.position.z), Quaternion.identity);
            Outward = outward;
            Show(outward);
            // During a bash the edge-on sprite is shown, tilted up to 35 degrees toward the side
            // the shield faces.
            float tilt = 0f;
            if (bash > 0.05f && side != null)
            {
                _sprite.sprite = side;
                _sprite.flipX = outward.x < 0f;
                _look.localScale = Vector3.one;
                tilt = -Mathf.Sign(outward.x == 0f ? 1f : outward.x) * 35f * bash;
            }
            // Rolls the sprite with the sideways swing and the turning speed, kept within 14
            // degrees either way.
            float roll = tilt + Mathf.Clamp(-_offsetVelocity.x * 18f - _angleVelocity * 0.02f * outward.y, -14f, 14f);
            _look.localRotation = Quaternion.Euler(0f, 0f, roll);
            // Sorts the shield behind the body when it faces up-screen (y over 0.3) and in front
            // of the body otherwise.
            if (!ridden) _sprite.sortingOrder = _bodyOrder + (outward.y > 0.3f ? -3 : 3);
            FitBox();
            if (_hands == null) _hands = Owner.GetComponentInChildren<ProceduralHands>(true);
            // The hand follows the shield unless the procedural hands are using it or the hand has
            // left the owner.
            bool handBusy = _hands != null
                && (_hands.Tending || (leftArm ? _hands.LeftBusy || _hands.LeftOff : _hands.RightBusy));
            if (_hand != null && _hand.IsChildOf(Owner.transform) && !handBusy)
                _hand.position = new Vector3(at.x, at.y - 0.02f, _hand.position.z);
            GetComponentsInChildren(Stuck);
            foreach (Arrow arrow in Stuck) arrow.FollowShield(this);
        }

        /// <summary>
        /// Sizes the trigger to the shown sprite's bounds, scaled by the look and moved by its
        /// local offset, so a planted shield's raised sprite is covered. The rotation of the look
        /// is not applied.
        /// </summary>
        void FitBox()
        {
            if (_sprite.sprite == null) return;
            Vector2 scale = _look.localScale;
            Bounds bounds = _sprite.sprite.bounds;
            Vector2 boxSize = Vector2.Scale(bounds.size, scale);
            Vector2 boxOffset = Vector2.Scale(bounds.center, scale) + (Vector2)_look.localPosition;
            if (!_boxSet || boxSize.x != _boxSize.x || boxSize.y != _boxSize.y
                || boxOffset.x != _boxOffset.x || boxOffset.y != _boxOffset.y)
            {
                _boxSet = true;
                _boxSize = boxSize;
                _boxOffset = boxOffset;
                _box.size = boxSize;
                _box.offset = boxOffset;
            }
        }

        /// <summary>
        /// Picks a spot and a view by the direction the owner is drawn facing. On the back, the
        /// shield is edge-on side to side and face-out when facing up. At the hip it is edge-on
        /// facing up or down, and face-out then or when facing the side it hangs on.
        /// </summary>
        void PoseStowed(float dt)
        {
            Dir facing = Owner.DrawnDirection;
            float mirror = _stowedMirrored ? -1f : 1f;
            Vector2 spot;
            bool edgeOn, faceOut;
            if (!_stowedAtHip)
            {
                edgeOn = facing == Dir.Left || facing == Dir.Right;
                faceOut = facing == Dir.Up;
                switch (facing)
                {
                    case Dir.Left:
                        spot = new Vector2(0.12f, backAt.y);
                        break;
                    case Dir.Right:
                        spot = new Vector2(-0.12f, backAt.y);
                        break;
                    case Dir.Up:
                        spot = new Vector2(-backAt.x * mirror, backAt.y);
                        break;
                    default:
                        spot = new Vector2(backAt.x * mirror, backAt.y);
                        break;
                }
            }
            else
            {
                // Each belt slot shifts the shield 0.06. For example, at the hip facing down with
                // hipAt (0.17, 0.3), slot 1 and no mirroring, the spot is (0.17, 0.33).
                float along = 0.06f * _stowedAlong;
                edgeOn = facing == Dir.Up || facing == Dir.Down;
                faceOut = edgeOn || facing == (_stowedMirrored ? Dir.Right : Dir.Left);
                switch (facing)
                {
                    case Dir.Up:
                        spot = new Vector2(-hipAt.x * mirror, hipAt.y + along * 0.5f);
                        break;
                    case Dir.Left:
                        spot = new Vector2(along, hipAt.y - hipAt.x * mirror * 0.5f);
                        break;
                    case Dir.Right:
                        spot = new Vector2(-along, hipAt.y + hipAt.x * mirror * 0.5f);
                        break;
                    default:
                        spot = new Vector2(hipAt.x * mirror, hipAt.y + along * 0.5f);
                        break;
                }
            }
            // Stowed sway uses the same springs with a smaller drag cap of 0.05, and it hangs from
            // the feet rather than the standing root.
            Vector2 velocity = dt > 0f ? ((Vector2)Owner.transform.position - _lastOwner) / dt : Vector2.zero;
            _lastOwner = Owner.transform.position;
            spot -= Vector2.ClampMagnitude(velocity * drag, 0.05f);
            Spring.Step(ref _offset, ref _offsetVelocity, spot, swayStiffness, swayDamping, dt);
            Vector2 at = Feet() + _offset;
            transform.SetPositionAndRotation(new Vector3(at.x, at.y, transform.position.z), Quaternion.identity);
            if (edgeOn && side != null)
            {
                _sprite.sprite = side;
                // At the hip the edge sprite flips by which side of the owner it is on. On the
                // back it flips when facing left.
                _sprite.flipX = _stowedAtHip ? at.x < Owner.transform.position.x : facing == Dir.Left;
            }
            else
            {
                _sprite.sprite = faceOut ? front : back != null ? back : front;
                _sprite.flipX = false;
            }
            _look.localScale = new Vector3(stowSize, stowSize, 1f);
            _look.localRotation = Quaternion.Euler(0f, 0f, Mathf.Clamp(-_offsetVelocity.x * 12f, -10f, 10f));
            _sprite.sortingOrder = _bodyOrder + (faceOut ? 3 : -3);
            GetComponentsInChildren(Stuck);
            foreach (Arrow arrow in Stuck) arrow.FollowShield(this);
        }

        static Vector2 AngleToDirection(float degrees) =>
            new Vector2(Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad));

        /// <summary>
        /// Sprite by facing. When the shield faces less than 0.4 toward or away from the screen,
        /// the edge shows. Otherwise the front shows when it faces down-screen and the back when it
        /// faces up, squeezed in width from 0.45 to 1 between 0.4 and 0.95. For example, 0.675
        /// gives 0.725.
        /// </summary>
        void Show(Vector2 outward)
        {
            float toCamera = Mathf.Abs(outward.y);
            if (toCamera < 0.4f && side != null)
            {
                _sprite.sprite = side;
                _sprite.flipX = outward.x < 0f;
                _look.localScale = Vector3.one;
                return;
            }
            _sprite.sprite = outward.y < 0f ? front : back != null ? back : front;
            _sprite.flipX = false;
            _look.localScale = new Vector3(Mathf.Lerp(0.45f, 1f, Mathf.InverseLerp(0.4f, 0.95f, toCamera)), 1f, 1f);
        }

        float JarFrom(Character attacker)
        {
            if (attacker != null && ProceduralWeapon.Wielded(attacker) is { InBothHands: true }) return twoHandJar;
            return 1f;
        }

        /// <summary>
        /// Entry point for a blow landing on the shield. Peers that do not own it ignore blows
        /// unless they are replaying, and a planted shield online is only struck live where
        /// Authority decides.
        /// </summary>
        public void Take(float damage, Vector2 at, Vector2 direction, WoundKind kind, Character attacker,
            ShieldScar? told = null, int index = -1)
        {
            if (_dropped) return;
            if (CombatNet.Remote(Owner) && !CombatNet.Replaying) return;
            bool plantedOnline = Planted && Authority.Online;
            if (plantedOnline && !Authority.Decides && !CombatNet.Replaying) return;
            if (CombatNet.ServerJudged && CombatNet.Replaying && PlayerMovement.Mine(Owner) && !DuelFidelity.BlockSeen(Owner))
                DuelFidelity.Hear(material == HitMaterial.Metal ? "Combat/Hit/ShieldMetal" : "Combat/Hit/ShieldWood",
                    at, Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(damage / 40f)), 10f, 1f);
            // The deciding side places the scar with a fresh seed, exposes it as Telling while
            // CombatNet reports the strike, then applies the wear inside that seed's random scope
            // so Worn's draws follow the sent seed.
            if (CombatNet.Tells(Owner) || plantedOnline && Authority.Decides && !CombatNet.Replaying)
            {
                int seed = NetRandom.Fresh();
                ShieldScar? scar = Place(at, direction, kind, Mathf.Clamp01(damage / 30f), WearOf(damage, kind), seed);
                int number = Counted;
                Telling = scar;
                TellingIndex = number;
                CombatNet.ShieldStruck(this, seed, damage, at, direction, kind, attacker);
                Telling = null;
                using (NetRandom.Scope(seed))
                    Worn(damage, at, direction, kind, attacker, scar, number);
                return;
            }
            // Offline, or when nothing was told, the scar is placed here with index -1, which
            // Takes always accepts.
            if (!told.HasValue && !CombatNet.Replaying)
            {
                told = Place(at, direction, kind, Mathf.Clamp01(damage / 30f), WearOf(damage, kind), NetRandom.Fresh());
                index = -1;
            }
            Worn(damage, at, direction, kind, attacker, told, index);
        }

        /// <summary>
        /// Wear per damage by kind: cuts 1, blunt 1.3, all else 0.6. For example, a blunt 20 wears
        /// 26.
        /// </summary>
        static float WearOf(float damage, WoundKind kind) =>
            damage * (kind switch { WoundKind.Cut => 1f, WoundKind.Blunt => 1.3f, _ => 0.6f });

        /// <summary>
        /// Applies a landed blow: marks or scars the face, takes wear off Health, kicks the
        /// springs, and charges the arm. Raised, the owner blocks and is shoved. Carried, the owner
        /// pays carriedJar times the jar in stamina. For example, damage 20 with jar 0.7 from a
        /// two-hander at 1.5 is felt as 21, and as 42 carried.
        /// </summary>
        void Worn(float damage, Vector2 at, Vector2 direction, WoundKind kind, Character attacker, ShieldScar? scar, int index)
        {
            float wear = WearOf(damage, kind);
            if (Wear() == null) Mark(at, direction, kind, Mathf.Clamp01(damage / 30f));
            float above = Owner != null ? at.y - Owner.GroundY : height;
            ImpactEffects.Hit(material, at, -direction, Mathf.Clamp01(damage / 25f), above);
            if (scar.HasValue && Takes(index)) Scar(scar.Value, true, direction);
            Health -= wear * EdgeSpares;
            if (PlayerMovement.Mine(attacker))
                CameraFeel.Current?.Heavy(attacker, Mathf.Clamp01(damage / 30f) * 0.6f);
            float force = Mathf.Lerp(0.5f, 1.5f, Mathf.Clamp01(damage / 30f));
            Vector2 push = direction.sqrMagnitude > 0.0001f ? direction.normalized : -Outward;
            _offsetVelocity += push * (recoil * force);
            _angleVelocity += Random.Range(-1f, 1f) * 250f * force;
            float felt = damage * jar * JarFrom(attacker);
            if (Owner != null && Raised)
            {
                Owner.Block(false, direction, at, felt, true, false);
                Owner.AddKnockback(push * (shove * force));
            }
            else if (Owner != null)
            {
                Owner.Stamina?.PayBlock(felt * carriedJar);
                Owner.AddKnockback(push * (0.6f * force));
            }
            if (PlayerMovement.Mine(attacker) || PlayerMovement.Mine(Owner))
                CameraShaker.Shake(CameraShaker.Kind.Block, 0.7f);
            // When the shield has given out, it breaks where offline play or Authority decides,
            // and is otherwise reported as worn for the deciding side.
            if (GivenOut)
            {
                if (!Authority.Online || Authority.Decides)
                {
                    Break(direction);
                    return;
                }
                StuckNet.Worn(this);
            }
        }

        /// <summary>
        /// Builds worn sprites once, for wood or metal with a face and not headless. It swaps
        /// front, back and side for their worn copies and keeps showing the same view.
        /// </summary>
        ShieldWear Wear()
        {
            bool wearable = material == HitMaterial.Wood || material == HitMaterial.Metal;
            if (_wear == null && wearable && front != null && _sprite != null && !Headless.Active)
            {
                Sprite showing = _sprite.sprite;
                _wear = new ShieldWear(front, back, side, material == HitMaterial.Metal, edge, _madeFront);
                front = _wear.Front;
                back = _wear.Back;
                if (_wear.Side != null) side = _wear.Side;
                if (showing == _wear.FrontWas) _sprite.sprite = front;
                else if (showing == _wear.BackWas) _sprite.sprite = back;
                else if (showing == _wear.SideWas && _wear.Side != null) _sprite.sprite = side;
            }
            return _wear;
        }

        /// <summary>
        /// Wood builds its wear at the start; metal waits until the first blow that needs it.
        /// </summary>
        void Start()
        {
            if (material == HitMaterial.Wood) Wear();
        }

        /// <summary>
        /// A new edge needs new wear sprites. It puts back the bare sprites, throws away the wear
        /// and hanging pieces, then builds wear again and lays every kept scar on it without
        /// effects.
        /// </summary>
        public void SetEdge(ShieldEdge to)
        {
            if (edge == to) return;
            edge = to;
            if (_wear == null) return;
            Sprite showing = _sprite.sprite;
            bool wasBack = showing == back;
            bool wasSide = showing == side;
            front = _wear.FrontWas;
            back = _wear.BackWas;
            if (_wear.SideWas != null) side = _wear.SideWas;
            _sprite.sprite = wasBack ? back : wasSide ? side : front;
            _wear.Destroy();
            _wear = null;
            foreach (HangingPiece piece in _hanging)
                if (piece != null) piece.Vanish();
            _hanging.Clear();
            if (Wear() != null)
                for (int i = 0; i < _scars.Count; i++) Lay(_scars[i], i, false, Vector2.zero);
        }

        public Sprite BareFront => _wear == null ? front : _wear.FrontWas;

        /// <summary>
        /// With wear, the new face goes to ShieldWear. Without it, the front is swapped and shown
        /// if it was showing.
        /// </summary>
        public void Reface(Sprite painted)
        {
            if (painted == null) return;
            if (_wear != null)
            {
                _wear.Reface(painted);
                return;
            }
            if (_sprite != null && _sprite.sprite == front) _sprite.sprite = painted;
            front = painted;
        }

        public IReadOnlyList<ShieldScar> Scars => _scars;

        /// <summary>
        /// Index for the next scar, or -1 once 64 are kept.
        /// </summary>
        int Counted => _scars.Count >= 64 ? -1 : _scars.Count;

        Sprite FaceSprite => _wear == null ? front : _wear.FrontWas;

        /// <summary>
        /// Turns a world hit into a pixel on the bare face sprite. Edge-on, the x is picked across
        /// the face's width from the salted seed. From the back, x and the direction are mirrored.
        /// It returns null without a face or for materials other than wood and metal.
        /// </summary>
        ShieldScar? Place(Vector2 at, Vector2 direction, WoundKind kind, float strength, float wear, int seed, bool tear = false)
        {
            Sprite face = FaceSprite;
            if (!HasFace || face == null || material != HitMaterial.Wood && material != HitMaterial.Metal) return null;
            float ppu = face.pixelsPerUnit;
            Vector2 local = _look.InverseTransformPoint(at);
            Vector2 way = _look.InverseTransformDirection(direction);
            if (_sprite.sprite == side && side != null)
            {
                using (NetRandom.Scope(seed ^ PlaceSalt))
                    local.x = Random.Range(-0.5f, 0.5f) * face.rect.width / ppu;
            }
            else if (_sprite.sprite == back)
            {
                local.x = -local.x;
                way.x = -way.x;
            }
            return ScarWire.Exact(new ShieldScar
            {
                Pixel = local * ppu + face.pivot, Way = way, Kind = kind, Strength = strength,
                Wear = wear, Tear = tear, Seed = seed, At = Time.time
            });
        }

        /// <summary>
        /// Accepts a scar that is next in order or carries no index. A scar from further ahead
        /// means some were missed, so the look is asked for again within 0.25 s. One already held
        /// is refused.
        /// </summary>
        bool Takes(int index)
        {
            if (index < 0 || index == _scars.Count) return true;
            if (index > _scars.Count)
            {
                _lookAsked = false;
                _lookAgain = Mathf.Min(_lookAgain, Time.time + 0.25f);
            }
            return false;
        }

        /// <summary>
        /// Keeps at most 64 scars but lays every one on the sprites.
        /// </summary>
        void Scar(ShieldScar scar, bool live, Vector2 direction)
        {
            int number = _scars.Count;
            if (number < 64) _scars.Add(scar);
            Lay(scar, number, live, direction);
        }

        /// <summary>
        /// Pieces that are no longer hanging are pruned. When replaying, hanging pieces that should
        /// already have fallen by this scar's time vanish. Otherwise each non-tear blow jolts them,
        /// using two rolls from the scar's seed per piece.
        /// </summary>
        void Lay(ShieldScar scar, int number, bool live, Vector2 direction)
        {
            if (Wear() == null) return;
            _hanging.RemoveAll(piece => piece == null || !piece.Hanging);
            foreach (HangingPiece piece in _hanging.ToArray())
            {
                if (!live && piece.Until <= scar.At) piece.Vanish();
                else if (!scar.Tear)
                    piece.Jolt(scar.Strength, direction, Roll(scar.Seed, piece.Id * 2), Roll(scar.Seed, piece.Id * 2 + 1), !live);
            }
            // Bite grows with wear against the toughness per plank. For example, 20 wear on a 150
            // toughness, 5 plank shield bites 20 * 1.6 / 30, about 1.07. A tear always bites 0.35.
            float bite = scar.Tear ? 0.35f : scar.Wear * 1.6f / (toughness / _wear.Planks);
            using (NetRandom.Scope(scar.Seed ^ WoodSalt))
                _wear.Struck(scar.Pixel, scar.Way, scar.Kind, scar.Strength, bite);
            Throw(direction, scar.Strength, scar.Seed, scar.At, number, live);
        }

        /// <summary>
        /// Hashes a seed and a number into [0, 1) by multiply and xor-shift mixing, keeping the top
        /// 24 bits over 2^24. The same pair always gives the same value.
        /// </summary>
        static float Roll(int seed, int n)
        {
            uint h = (uint)seed * 2654435761u ^ (uint)n * 2246822519u;
            h = (h ^ h >> 15) * 739982445u;
            h = (h ^ h >> 12) * 695872825u;
            return ((h ^ h >> 15) >> 8) / 16777216f;
        }

        /// <summary>
        /// Lays, without effects, the told scars past the ones already held, then takes the told
        /// health and resets the retry count.
        /// </summary>
        public void Told(float health, List<ShieldScar> scars)
        {
            for (int i = _scars.Count; i < scars.Count; i++) Scar(scars[i], false, Vector2.zero);
            Health = health;
            _lookTries = 0;
        }

        /// <summary>
        /// Asks for the look again a second later, at most 5 times.
        /// </summary>
        public void AskAgain()
        {
            if (++_lookTries > 5) return;
            _lookAsked = false;
            _lookAgain = Time.time + 1f;
        }

        /// <summary>
        /// Applies a tear reported from elsewhere, if it is the next one in order. A splinter sound
        /// plays when no pieces came off to make their own.
        /// </summary>
        public void TornThere(ShieldScar scar, int index, Vector2 toward)
        {
            if (_dropped || !Takes(index)) return;
            scar.At = Time.time;
            Scar(scar, true, toward);
            if (_wear == null || _wear.Face.Pieces.Count == 0)
                CombatSounds.Splinter(_wear != null ? FaceWorld(scar.Pixel) : (Vector2)transform.position, 0.8f);
        }

        public bool ShowingBack => _sprite != null && _sprite.sprite == back;

        public bool ShowingSide => _sprite != null && _sprite.sprite == side;

        /// <summary>
        /// Turns a face pixel into a world point. Edge-on, x is squeezed to 15% of its width, and
        /// from the back it is mirrored.
        /// </summary>
        Vector2 FaceWorld(Vector2 pixel)
        {
            Vector2 local = (pixel - _wear.Pivot) / _wear.PixelsPerUnit;
            if (_sprite.sprite == side) local.x *= 0.15f;
            else if (_sprite.sprite == back) local.x = -local.x;
            return _look.TransformPoint(local);
        }

        /// <summary>
        /// How open the wooden face is at a world point. It returns 0 without worn wood, edge-on or
        /// without a face.
        /// </summary>
        public float OpenAt(Vector2 world)
        {
            if (_wear == null || !(_wear.Face is ShieldWood wood) || _sprite == null || _sprite.sprite == side || !HasFace)
                return 0f;
            Vector2 local = _look.InverseTransformPoint(world);
            if (_sprite.sprite == back) local.x = -local.x;
            return wood.Open(local * _wear.PixelsPerUnit + _wear.Pivot, 4);
        }

        /// <summary>
        /// A worn wooden face gives out below a quarter left whatever Health says. Anything else
        /// gives out at zero health.
        /// </summary>
        bool GivenOut => _wear == null || !(_wear.Face is ShieldWood) ? Health <= 0f : _wear.Left < 0.25f;

        public float GroundUnder => Owner != null ? Owner.GroundY : transform.position.y - height;

        /// <summary>
        /// Throws the chips and torn pieces the last strike made. Chips only fly live. Hinged
        /// pieces on a held shield become hanging pieces, numbered number * 16 plus their order,
        /// and when replaying are skipped if they would already have fallen. Other pieces fly off
        /// live.
        /// </summary>
        void Throw(Vector2 direction, float strength, int seed, float laid, int number, bool live)
        {
            float ground = GroundUnder;
            Vector2 way = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.down;
            int count = 0;
            foreach (var (pixel, colour) in _wear.Face.Chips)
            {
                if (!live) break;
                Vector2 from = FaceWorld(pixel + Vector2.one * 0.5f);
                Vector2 fling = (-way * Random.Range(0.3f, 1.2f) + Random.insideUnitCircle * 0.8f) * Mathf.Lerp(1f, 2.2f, strength);
                Debris.Throw(new Vector2(from.x, ground), Mathf.Max(0.05f, from.y - ground),
                    new Vector3(fling.x, fling.y, Random.Range(0.5f, 2f)), colour, Random.value < 0.25f ? 2 : 1);
            }
            foreach (ShieldTorn torn in _wear.Face.Pieces)
            {
                Vector2 middle = FaceWorld(torn.box.center);
                int id = number * 16 + count++;
                if (torn.hinge.HasValue && !_dropped)
                {
                    float until = laid + HangingPiece.Lasts(torn.byRim, Roll(seed, 1000 + id));
                    if (!live && until <= Time.time) continue;
                    Vector2 boxSize = torn.box.size;
                    // Hinge position normalized within the piece's box, used as the sprite pivot
                    // so the piece swings on it.
                    Vector2 pivot = new Vector2((torn.hinge.Value.x - torn.box.x) / boxSize.x, (torn.hinge.Value.y - torn.box.y) / boxSize.y);
                    float ppu = _wear.PixelsPerUnit;
                    _hanging.Add(HangingPiece.Make(this, _look, _wear.Picture(torn.box, torn.front, pivot),
                        _wear.Picture(torn.box, torn.back, pivot), (torn.hinge.Value - _wear.Pivot) / ppu,
                        (torn.box.center - torn.hinge.Value) / ppu, torn.byRim, until, id));
                }
                else if (live)
                {
                    ShieldPiece.Make(_wear.Picture(torn.box, torn.front, new Vector2(0.5f, 0.5f)), middle, _sprite,
                        _sprite.sprite == back, ground, way * Random.Range(0.8f, 2f) + Random.insideUnitCircle * 0.6f,
                        Random.Range(0.6f, 1.6f));
                }
                if (live) ImpactEffects.Hit(material, middle, way, 0.8f, middle.y - ground);
            }
            if (live && _wear.Face.Pieces.Count > 0)
                CombatSounds.Splinter(transform.position, Mathf.Clamp01(0.6f + strength * 0.4f));
        }

        /// <summary>
        /// Chance a blade bites into held wood that is not already caught. It grows from 0 at 6
        /// dealt to full at 28. For example, KeenBite 0.2 from an axe edge at 17 dealt gives 0.2 *
        /// 3 * 0.5 = 0.3.
        /// </summary>
        public bool Bites(MeleeWeapon blade, float dealt)
        {
            if (material != HitMaterial.Wood || _dropped || Owner == null || _caughtUntil > 0f) return false;
            return Random.value < blade.KeenBite * (blade.AxeEdge ? 3f : 1.4f) * Mathf.InverseLerp(6f, 28f, dealt);
        }

        /// <summary>
        /// Holds the shield at the bite for the given seconds and ties the holder's and the
        /// catcher's bodies together that long.
        /// </summary>
        public void Caught(Character by, Vector2 at, float seconds, WoundKind kind)
        {
            _caughtBy = by;
            _caughtUntil = Time.time + seconds;
            _caughtPoint = at;
            _caughtFrom = (Vector2)transform.position - at;
            _caughtKind = kind;
            BodyPress.Tie(Owner, by, seconds);
        }

        /// <summary>
        /// Wrenches the shield toward the catcher and knocks the holder after it. Offline, or where
        /// Authority decides, it tears out a scar that bites but adds no wear, reports it with its
        /// index and lays it.
        /// </summary>
        void Freed()
        {
            _caughtUntil = 0f;
            Vector2 toward = _caughtBy != null
                ? (Vector2)_caughtBy.transform.position - (Vector2)transform.position
                : -Outward;
            Wrench(toward);
            if (Owner != null) Owner.AddKnockback(toward.normalized * 1.2f);
            if (!Authority.Online || Authority.Decides)
            {
                int seed = NetRandom.Fresh();
                ShieldScar? scar = Place(_caughtPoint, toward, _caughtKind, 0.8f, 0f, seed, true);
                if (scar.HasValue)
                {
                    ShieldScar torn = scar.Value;
                    StuckNet.Tore(this, in torn, Counted, toward);
                    Scar(scar.Value, true, toward);
                }
                if (_wear == null || _wear.Face.Pieces.Count == 0) CombatSounds.Splinter(_caughtPoint, 0.8f);
            }
            _caughtBy = null;
        }

        /// <summary>
        /// Lays one old scar per 15 health lost, seeded by the name's hash and the loss, so the
        /// same name and loss give the same marks within a run. For example, a loss of 40 lays 3.
        /// Their time is an hour back, so they count as long past.
        /// </summary>
        void Batter()
        {
            Sprite face = FaceSprite;
            if (Health >= toughness || !HasFace || face == null
                || material != HitMaterial.Wood && material != HitMaterial.Metal) return;
            float lost = toughness - Health;
            using (NetRandom.Scope(name.GetHashCode() ^ Mathf.RoundToInt(lost * 100f)))
            {
                for (float done = 0f; done < lost; done += 15f)
                {
                    Vector2 pixel = new Vector2(Random.Range(0f, face.rect.width), Random.Range(0f, face.rect.height));
                    WoundKind kind = Random.value < 0.6f ? WoundKind.Cut : Random.value < 0.5f ? WoundKind.Blunt : WoundKind.Stab;
                    Vector2 way = Random.insideUnitCircle.normalized;
                    int seed = Random.Range(int.MinValue, int.MaxValue);
                    Scar(ScarWire.Exact(new ShieldScar
                    {
                        Pixel = pixel, Way = way, Kind = kind, Strength = 0.5f, Wear = 15f, Seed = seed,
                        At = Time.time - 3600f
                    }), false, Vector2.zero);
                }
            }
        }

        /// <summary>
        /// Paints a simple mark when there are no wear sprites. On metal a blunt blow dents and
        /// glints, and anything else draws a glint line of 5 pixels. On wood, stabs and arrows
        /// gouge with a splinter, blunt blows draw a short upright gouge, and cuts draw a line
        /// along the blow.
        /// </summary>
        void Mark(Vector2 at, Vector2 direction, WoundKind kind, float strength)
        {
            BloodCanvas canvas = BloodCanvas.On(_sprite);
            if (canvas == null) return;
            float px = canvas.PixelSize;
            Vector2 way = direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.insideUnitCircle.normalized;
            if (material == HitMaterial.Metal)
            {
                if (kind == WoundKind.Blunt)
                {
                    canvas.Blot(at, strength > 0.6f ? 1 : 0, Dent);
                    canvas.Paint(at + new Vector2(px, -px), Glint);
                    return;
                }
                for (int i = -2; i <= 2; i++) canvas.Paint(at + way * (px * i), Glint);
                return;
            }
            switch (kind)
            {
                case WoundKind.Stab:
                case WoundKind.Arrow:
                    canvas.Paint(at, Gouge);
                    canvas.Paint(at + Random.insideUnitCircle.normalized * px, Splinter);
                    return;
                case WoundKind.Blunt:
                    for (int i = -2; i <= 2; i++)
                        canvas.Paint(at + Vector2.up * (px * i) + Vector2.right * (px * Random.Range(-1, 2) * 0.5f), Gouge);
                    return;
                default:
                    // A cut's line runs from -reach to reach. For example, strength 0.5 gives
                    // reach 3, so 7 pixels.
                    int reach = Mathf.RoundToInt(Mathf.Lerp(2f, 4f, strength));
                    Vector2 across = new Vector2(-way.y, way.x);
                    for (int i = -reach; i <= reach; i++)
                    {
                        canvas.Paint(at + way * (px * i), Gouge);
                        if (Random.value < 0.5f) canvas.Paint(at + way * (px * i) + across * px, Splinter);
                    }
                    return;
            }
        }

        /// <summary>
        /// Reports the break and drops hanging pieces. A metal shield with a face survives: it is
        /// left at health 1 and dropped. Others shatter their wear or split into quarters, shed
        /// arrows and are destroyed.
        /// </summary>
        public void Break(Vector2 direction)
        {
            if (_dropped) return;
            StuckNet.Broke(this, direction);
            LetGo(direction);
            if (material == HitMaterial.Metal && HasFace)
            {
                Health = 1f;
                Drop();
                return;
            }
            Vector2 at = transform.position;
            float ground = Owner != null ? Owner.GroundY : at.y - height;
            Sprite whole = _sprite.sprite;
            if (_wear != null)
            {
                _wear.Shatter();
                // Piece number 65 is past any scar index, so the final pieces get their own ids.
                Throw(direction, 1f, NetRandom.Fresh(), Time.time, 65, true);
                CombatSounds.ShieldBreaks(at);
                whole = null;
            }
            if (whole != null)
            {
                Rect rect = whole.textureRect;
                float ppu = whole.pixelsPerUnit;
                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        Rect quarter = new Rect(rect.x + rect.width * 0.5f * x, rect.y + rect.height * 0.5f * y,
                            rect.width * 0.5f, rect.height * 0.5f);
                        Sprite piece = Sprite.Create(whole.texture, quarter, new Vector2(0.5f, 0.5f), ppu);
                        // Moves each quarter to its own centre. For example, the lower-left one
                        // moves half the sprite's width and height, divided by pixels per unit and
                        // halved.
                        Vector2 shift = new Vector2((x - 0.5f) * rect.width, (y - 0.5f) * rect.height) / ppu * 0.5f;
                        GameObject pieceObject = new GameObject("Shield Piece");
                        pieceObject.transform.position = at + shift;
                        SpriteRenderer pieceSprite = pieceObject.AddComponent<SpriteRenderer>();
                        pieceSprite.sprite = piece;
                        pieceSprite.sortingLayerID = _sprite.sortingLayerID;
                        pieceSprite.sortingOrder = _sprite.sortingOrder;
                        ArmorPiece.OntoTheGround(pieceObject.transform);
                        Vector2 fling = direction.normalized * Random.Range(1f, 2.5f) + shift.normalized * 1.2f;
                        FlyingPart.Launch(pieceObject.transform, ground, fling, Random.Range(1f, 2.5f), Random.Range(-600f, 600f), false);
                        DespawnFade.Schedule(pieceObject, 30f, 2f);
                    }
                }
            }
            for (int i = 0; i < 4; i++)
                ImpactEffects.Hit(material, at + Random.insideUnitCircle * 0.1f, direction, 1f, height);
            foreach (Arrow arrow in GetComponentsInChildren<Arrow>()) arrow.Drop(Random.insideUnitCircle);
            _dropped = true;
            Destroy(gameObject);
        }

        bool HasFace => front != null && _sprite != null;

        /// <summary>
        /// Applies a break reported from elsewhere. A metal shield with a face is destroyed here
        /// without being dropped; any other goes through Break.
        /// </summary>
        public void BrokeThere(Vector2 direction)
        {
            if (_dropped) return;
            if (material == HitMaterial.Metal && HasFace)
            {
                LetGo(direction);
                _dropped = true;
                Destroy(gameObject);
                return;
            }
            Break(direction);
        }

        void LetGo(Vector2 away)
        {
            foreach (HangingPiece piece in _hanging)
                if (piece != null) piece.Fall(away);
            _hanging.Clear();
        }

        /// <summary>
        /// Drops a held or planted shield to the ground. A planted shield's own y is its ground
        /// point, a held one's is its owner's ground, and otherwise the ground is height below it.
        /// </summary>
        public void Drop()
        {
            if (_dropped) return;
            LetGo(Random.insideUnitCircle);
            bool wasPlanted = Planted;
            Unplant();
            float ground = Owner != null ? Owner.GroundY
                : wasPlanted ? transform.position.y : transform.position.y - height;
            transform.SetParent(null, true);
            Owner = null;
            Stowed = false;
            _carriedFrame = -1;
            // A planted shield is told to WorldThings as taken before Loose lists it as loose
            // again.
            if (wasPlanted) WorldThings.Taken(gameObject);
            Loose();
            FlyingPart.Toss(transform, ground, Random.insideUnitCircle * 1.4f, material);
        }
    }
}
