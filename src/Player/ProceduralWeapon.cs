/*
 * Poses a held weapon every frame from damped springs, and decides whether it is drawn, stowed on
 * the back or at the hip, planted, stuck in a target or raised in guard. Update handles stagger,
 * stowing, sticking, riding, guarding and draw requests, then passes attack input through
 * cooldown, a short input buffer, stamina and hand checks before calling the subclass's
 * HandleAttackInput, or BeginAttack after a draw. LateUpdate then steps the aim, guard, jolt,
 * hand, blade, reach, attack and draw springs. It blends the stowed, drawn, planted and bitten
 * poses into one transform and sets sorting order and scabbard. Edge state is kept on the weapon,
 * packed to bytes and back, and is dulled or chipped by hits.
 */
using System;
using System.Collections.Generic;
using MyBox;
using UnityEngine;
using UnityEngine.Serialization;

namespace Player
{
    /// <summary>
    /// Shared weapon behaviour: a weapon that follows the wielder's aim around a pivot, is
    /// put away on the back or at the hip when unused, winds up on attack and can guard.
    ///
    /// The prefab structure is:
    ///   Weapon (Pivot)  ← this script orbits this object around its parent
    ///     └ Sword       ← holds the sprite AND the WeaponDamage hitbox.
    ///
    /// The aim, hand, reach, draw and the reactions to blocking are damped springs, so the
    /// weapon has weight and overshoot instead of snapping.
    ///
    /// The attack itself is owned by the subclass, not this class - see MeleeWeapon.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public abstract class ProceduralWeapon : MonoBehaviour
    {
        /// <summary>One explicit back pose.</summary>
        [Serializable]
        public struct BackPose
        {
            [Tooltip("Position on the back, relative to the pivot.")]
            public Vector2 offset;
            [Tooltip("Blade direction, degrees.")]
            public float angle;
            [Tooltip("Sprite scale multiplier - squash it for the side views instead of hiding it.")]
            public Vector2 scale;
        }

        /// <summary>Where a stowed weapon sits - across the back, or in a scabbard at the belt.</summary>
        public enum Stow { Back, Hip }

        [Header("Identity")]
        [Tooltip(
            "What this weapon is, for inventory / UI / quests. The weapon carries its own " +
            "identity, so nothing else has to keep a list of which prefab is which.")]
        public Core.Enums.WeaponType weaponType = Core.Enums.WeaponType.Sword;

        /// <summary>What it meets another weapon with: steel rings and sparks, a waster's wood only clacks.</summary>
        [Tooltip(
            "What it meets another weapon with: steel rings and sparks, a waster's wood only " +
            "clacks.")]
        public Core.Enums.HitMaterial madeOf = Core.Enums.HitMaterial.Metal;

        /// <summary>
        /// What two weapons meeting sound like. Wood on either side makes it wood.
        /// </summary>
        public static Core.Enums.HitMaterial Meets(ProceduralWeapon a, ProceduralWeapon b)
        {
            // A missing weapon counts as not wood, and wood on either side wins. So metal against
            // null gives Metal, and wood against metal gives Wood.
            return (a != null && a.madeOf == Core.Enums.HitMaterial.Wood) ||
                   (b != null && b.madeOf == Core.Enums.HitMaterial.Wood)
                ? Core.Enums.HitMaterial.Wood
                : Core.Enums.HitMaterial.Metal;
        }

        /// <summary>
        /// How big it is to carry. Auto derives it from handedness (one-handed => medium,
        /// two-handed => large); set it explicitly to break that tie.
        /// </summary>
        public Core.Enums.WeaponSize Size
        {
            get
            {
                // An explicit size always wins. Only Auto falls through to handedness, so a
                // one-handed Auto weapon is Medium and a two-handed one Large.
                if (size != Core.Enums.WeaponSize.Auto) return size;
                return oneHanded ? Core.Enums.WeaponSize.Medium : Core.Enums.WeaponSize.Large;
            }
        }
        /// <summary>A practice weapon - a waster, a federschwert, a padded spear: every blow of it only bruises, whatever it is swung like, on every machine.</summary>
        [Tooltip(
            "A practice weapon - a waster, a federschwert, a padded spear: every blow of it only bruises, whatever it is swung like, on every machine.")]
        public bool practice;
        /// <summary>Held in one hand, leaving the other free - for a second weapon or a shield. Picked up with the off-hand key held, it goes in the off hand.</summary>
        [Tooltip(
            "Held in one hand, leaving the other free - for a second weapon or a shield. Picked " +
            "up with the off-hand key held, it goes in the off hand.")]
        public bool oneHanded;
        /// <summary>How big it is to carry. Large goes on the back, medium at the side or on the back, small at the belt or the side. Auto: two-handed is large, one-handed medium.</summary>
        [Tooltip(
            "How big it is to carry. Large goes on the back, medium at the side or on the " +
            "back, small at the belt or the side. Auto: two-handed is large, one-handed medium.")]
        public Core.Enums.WeaponSize size;
        /// <summary>How well its edge and point beat armour, 0 not at all to 1 as well as anything can - a thin point made for it, a heavy spike. The harder the armour, the less it counts.</summary>
        [Tooltip(
            "How well its edge and point beat armour, 0 not at all to 1 as well as anything can " +
            "- a thin point made for it, a heavy spike. The harder the armour, the less it counts.")]
        [Range(0f, 1f)]
        public float armorPierce;

        /// <summary>Chance a blow landing on the arm holding it is caught on the hilt instead - a crossguard, langets, a basket. Caught, it is a block: paid for in breath, no wound, the weapon kept.</summary>
        [Tooltip(
            "Chance a blow landing on the arm holding it is caught on the hilt instead - a " +
            "crossguard, langets, a basket. Caught, it is a block: paid for in breath, no " +
            "wound, the weapon kept.")]
        [Range(0f, 1f)]
        public float handGuard;

        /// <summary>
        /// StartAttack applies this only while DualWielding, on top of the per-strike cost. The
        /// inspector keeps it at 1 or more.
        /// </summary>
        [Tooltip("Stamina each swing costs, times this, while a weapon is held in each hand.")]
        [Min(1f)]
        public float dualStaminaCost = 1.3f;

        [Header("Edge")]
        [Tooltip(
            "Whether it can be put to a grindstone at all - off for a weapon that should stay as " +
            "it is. Only weapons ArtTools/edges.py found an edge on can be, either way.")]
        public bool sharpenable = true;
        /// <summary>
        /// The default of 0.8 is also the reference value in EdgeTouched: any sharpness further
        /// than 1e-6 from it marks the edge as touched.
        /// </summary>
        [Tooltip(
            "How keen its edge is, 0 dull as a spoon to 1 fresh off the stone, as a grindstone " +
            "shows it and leaves it. Cuts scale by 0.7 + 0.375 x this and thrusts by 0.9 + 0.125 " +
            "x this - exactly as before at the default 0.8. It dulls with use only under a " +
            "gamemode that wears edges (RP), never in the campaign.")]
        [Range(0f, 1f)]
        public float sharpness = 0.8f;
        /// <summary>
        /// Runtime edge state, never serialized by Unity. UnpackEdge, Dull and Blocked set it, and
        /// PackEdge carries it to and from storage.
        /// </summary>
        [NonSerialized] public float edgeMetal = 1f;
        [NonSerialized] public int edgeQuality = 100;
        [NonSerialized] public float edgeDullRate = 1f;
        /// <summary>
        /// Per-point arrays along the blade's edge. They are only kept while their length equals
        /// Blade.Edge.Length; UnpackEdge and SetLook drop them to null otherwise.
        /// </summary>
        [NonSerialized] public float[] edgeKeenness;
        [NonSerialized] public bool[] edgeBurnt;
        [NonSerialized] public bool edgeBrittle;
        /// <summary>
        /// Created on first use in Blocked and seeded from the entity id's hash, so one weapon
        /// rolls the same chip sequence each time.
        /// </summary>
        private System.Random _chips;
        /// <summary>
        /// Cached result of the edge lookup by icon name. Once _bladeLooked is set, even a null
        /// result stays cached until Repaint clears the flag.
        /// </summary>
        private Games.WeaponEdges.Blade _blade;
        private bool _bladeLooked;

        [Header("Throw")]
        [Tooltip("Whether the secondary button hurls this weapon. A bow has its own use for that button.")]
        public bool throwable = true;
        [Tooltip("How fast it leaves the hand. Too slow and it goes inert before it arrives.")]
        public float throwSpeed = 14f;
        [Tooltip("Damage in the air, as a multiple of a normal hit. A weapon you no longer have in your hands should be worth the loss.")]
        public float throwDamageMultiplier = 1.5f;

        [Header("Aim")]
        [Tooltip("How the aim follows the wielder's aim point. Softer = the whole weapon drags behind fast turns.")]
        public float aimStiffness = 300f;
        public float aimDamping = 0.8f;
        [Tooltip("Aim spring while an attack is in flight. Much softer and heavier than the idle one, so an attack commits to the line it started on instead of whipping round after the aim.")]
        public float attackAimStiffness = 30f;
        public float attackAimDamping = 1.2f;

        [Header("Hand")]
        [Tooltip("Degrees to the side of the aim the hand waits at.")]
        public float restOffset = 60f;
        [FormerlySerializedAs("_holdRadius")]
        [FormerlySerializedAs("holdRadius")]
        [Tooltip("Distance from the pivot to the hand.")]
        public float restRadius = 0.35f;
        /// <summary>
        /// Drives _handOffset toward HandTarget in StepHand. Subclasses may replace StepHand, and
        /// with it this spring.
        /// </summary>
        [Tooltip("Spring settling the hand onto its rest side, outside an attack.")]
        public float holdStiffness = 200f;
        public float holdDamping = 0.75f;

        /// <summary>
        /// StartAttack writes this into _cooldownTimer, scaled by 1.3 while dual wielding, plus any
        /// tired penalty. Interrupt also tops the cooldown up to this value.
        /// </summary>
        [Header("Attack")]
        [Tooltip("Seconds you cannot attack again after starting an attack.")]
        public float swingCooldown = 0.2f;
        [Tooltip("Extra degrees the hand is drawn back at a full windup. The main tell - the bigger it is, the more warning an attack gives.")]
        public float windupOffset = 60f;
        [Tooltip("How far the weapon is pulled in toward the body at a full windup. Small, but coiling before it strikes is what sells the pose.")]
        public float windupPull = 0.1f;

        /// <summary>
        /// Steps _reach toward ReachTarget, which shrinks with the windup. PosedPosition places the
        /// weapon this far from the pivot along WeaponAngle.
        /// </summary>
        [Header("Reach")]
        [Tooltip("Spring sliding the weapon along the hand line outside an attack.")]
        public float reachStiffness = 250f;
        public float reachDamping = 0.6f;

        /// <summary>
        /// IsSheathed is simply _timeSinceAttack at or past this value. Sheathe, KeepSheathed and
        /// ResetPose put the weapon away at once by setting the timer to it.
        /// </summary>
        [Header("Sheathe")]
        [Tooltip("Seconds without attacking before the weapon goes on the back.")]
        public float sheatheDelay = 2.5f;

        /// <summary>
        /// Used by Threatened. Zero or below turns the check off, so nothing nearby keeps the
        /// weapon out.
        /// </summary>
        [Tooltip("It stays out while anybody within this far is out for the wielder - after them, or of a side that starts fights with theirs.")]
        public float keepOutNear = 7f;

        /// <summary>Back pose while facing the camera.</summary>
        [Tooltip("Back pose while facing the camera.")]
        public BackPose sheathedDown = new BackPose
            { offset = new Vector2(-0.15f,  0.35f), angle = -60f, scale = Vector2.one };
        /// <summary>Back pose while facing away - it is in front of the body here.</summary>
        [Tooltip("Back pose while facing away - it is in front of the body here.")]
        public BackPose sheathedUp = new BackPose
            { offset = new Vector2(-0.15f,  0.25f), angle = -60f, scale = Vector2.one };
        /// <summary>Back pose while facing left.</summary>
        [Tooltip("Back pose while facing left.")]
        public BackPose sheathedLeft = new BackPose
            { offset = new Vector2(-0.15f,  0.35f), angle = -60f, scale = Vector2.one };
        /// <summary>Back pose while facing right.</summary>
        [Tooltip("Back pose while facing right.")]
        public BackPose sheathedRight = new BackPose
            { offset = new Vector2(-0.15f,  0.35f), angle = -60f, scale = Vector2.one };

        /// <summary>
        /// Read by HipPose as the belt point. For facing left it becomes a height only: beltAt.y
        /// less half of beltAt.x, signed by the carried side.
        /// </summary>
        [Tooltip(
            "Where the scabbard hangs from the belt, from the feet: x out to the side from the " +
            "middle of the body, y up.")]
        public Vector2 beltAt = new Vector2(0.1f, 0.54f);

        /// <summary>
        /// Normalized before use. A vector of near-zero length falls back to hanging straight down.
        /// HipPose also shortens the downward share when the weapon would reach too near the
        /// ground.
        /// </summary>
        [Tooltip(
            "Which way it hangs, as the body stands: x back, y down, z out to the side. Mostly " +
            "back and down - seen from the front it goes away from you and is short, seen from " +
            "the side it slants back its whole length.")]
        public Vector3 hangs = new Vector3(0.75f, 0.55f, 0.2f);

        /// <summary>
        /// Only matters when the weapon hangs head up, without a hip scabbard sprite, and is not
        /// one InScabbard accepts. HipBelow and HipToMiddle then measure from this point along the
        /// sprite.
        /// </summary>
        [Tooltip(
            "With no scabbard (an axe, a mace, a sickle, a quiver) it goes through the belt head " +
            "up: how far down from the head end the belt holds it, as a share of its length.")]
        [Range(0.05f, 0.95f)]
        public float beltGrip = 0.14f;

        /// <summary>
        /// Multiplies the scale of every back pose in BackPoseFor and both axes of the hip pose.
        /// ApplyPose lerps from it back to 1 as the draw completes.
        /// </summary>
        [Tooltip(
            "How big it looks put away - on the back or at the hip - against in the hand. Under " +
            "1 so a weapon slung on the body does not dwarf it.")]
        [Min(0.1f)]
        public float stowSize = 0.75f;

        /// <summary>
        /// These settings drive StepSwing. The swing it returns is faded out by the draw amount, so
        /// only a stowed weapon visibly rocks.
        /// </summary>
        [Header("Swing")]
        [Tooltip("How stiffly it swings back to hang straight, put away - lower swings wider and slower.")]
        public float hangStiffness = 45f;
        [Tooltip("Damping ratio of the swing - under 1 it rocks back and forth a while.")]
        public float hangDamping = 0.3f;
        [Tooltip("Degrees it trails behind for every metre a second the body moves.")]
        public float swingLag = 9f;
        [Tooltip("How hard starting, stopping and turning throw it about.")]
        public float swingKick = 1.2f;
        [Tooltip("Degrees it rocks with each step while walking.")]
        public float swingStep = 4f;

        /// <summary>
        /// When false, the sheathe timer only runs once the weapon is already sheathed. A drawn
        /// weapon then stays out until Sheathe or stowing puts it away.
        /// </summary>
        public bool AutoSheathe { get; set; } = true;

        [Tooltip("Spring for drawing and sheathing.")]
        public float sheatheStiffness = 120f;
        public float sheatheDamping = 0.7f;
        /// <summary>
        /// StartDraw waits this long through _pendingAttackTimer before BeginAttack. At zero or
        /// below, the attack starts on the same frame as the draw.
        /// </summary>
        [Tooltip("Seconds between the weapon leaving the back and the first attack.")]
        public float drawDelay = 0.15f;

        /// <summary>
        /// Planted offsets are added to player.Drawn rather than to the pivot. PlantedPoseFor
        /// mirrors them in the off hand.
        /// </summary>
        [Tooltip("Planted pose while facing the camera, relative to the character's position. Angle 90 = upright.")]
        public BackPose plantedDown = new BackPose
            { offset = new Vector2(0.25f, 0.1f), angle = 90f, scale = Vector2.one };
        [Tooltip("Planted pose while facing away - it is behind the body here.")]
        public BackPose plantedUp = new BackPose
            { offset = new Vector2(0.25f, 0.1f), angle = 90f, scale = Vector2.one };
        [Tooltip("Planted pose while facing left.")]
        public BackPose plantedLeft = new BackPose
            { offset = new Vector2(-0.12f, 0.05f), angle = 90f, scale = Vector2.one };
        [Tooltip("Planted pose while facing right.")]
        public BackPose plantedRight = new BackPose
            { offset = new Vector2(0.12f, 0.05f), angle = 90f, scale = Vector2.one };

        /// <summary>
        /// ApplySorting and PoseScabbard push any negative order down to at most -2. The default -2
        /// is kept as is.
        /// </summary>
        [Tooltip("Sorting orders relative to the body - the weapon goes behind it when raised, in front when low.")]
        public int sortingOrderInFront = 2;
        public int sortingOrderBehind = -2;

        [Header("Reactions")]
        [Tooltip("How hard an attack shoves the body parts.")]
        public float bodyImpulse = 0.6f;
        /// <summary>
        /// Used by FacingImpulse: at the defaults, an up or down facing shoves with 0.6 x 0.25 =
        /// 0.15.
        /// </summary>
        [Tooltip("Body impulse multiplier while facing up or down - the recoil reads too big front-on.")]
        public float verticalImpulseScale = 0.25f;
        /// <summary>
        /// Interrupt adds Side times this to the hand spring's velocity, so a stagger throws the
        /// hand outward on its current side.
        /// </summary>
        [Tooltip("Degrees/s the hand is knocked out to its side when the wielder is staggered.")]
        public float staggerKick = 250f;

        [Header("Stamina")]
        [Tooltip("Stamina each attack takes. Heavier weapons, more.")]
        [Min(0f)]
        public float staminaCost = 12f;

        [Header("Guard")]
        [Tooltip("Chance a raised guard catches an arrow on this. A blade is a thin thing to find one with; a shield is not.")]
        [Range(0f, 1f)]
        public float catchesArrows = 0.2f;
        [Tooltip("Whether the wielder can block with this. A bow cannot.")]
        public bool canGuard = true;
        [Tooltip("Degrees off the aim the hand sits at while guarding. Small = weapon held out in front.")]
        public float guardHandAngle = 20f;
        [Tooltip("Degrees off the hand line the blade sits at while guarding. 90 = held across the aim.")]
        public float guardBladeAngle = 90f;
        [Tooltip("How fast the weapon moves into and out of the guard pose.")]
        public float guardPoseSpeed = 25f;
        [Tooltip("How fast a raised guard swings across when the grip changes sides - turning around, or a parry beating it over.")]
        public float guardSideSpeed = 14f;
        [Tooltip("Draw spring when the player guards with the weapon on the back. High = out almost instantly.")]
        public float guardDrawStiffness = 2500f;

        /// <summary>
        /// Rolled in ReactToBlock on each new block the wielder makes. A successful roll flips the
        /// side and skips the jolts entirely.
        /// </summary>
        [Header("Guard Reaction")]
        [Tooltip("Chance a block knocks the weapon over to the other side.")]
        [Range(0f, 1f)]
        public float blockFlipChance = 0.25f;
        [Tooltip("Chance a parry beats the weapon across to the other side.")]
        [Range(0f, 1f)]
        public float parryFlipChance = 0.6f;
        [Tooltip("Degrees/s a block knocks the weapon back.")]
        public float blockJolt = 500f;
        [Tooltip("Degrees/s a parry throws the weapon out, when it does not flip.")]
        public float parryJolt = 900f;
        [Tooltip("How fast a block shoves the weapon in toward the body.")]
        public float blockRecoil = 2f;
        [Tooltip("How fast a parry drives the weapon out.")]
        public float parryThrust = 3f;
        /// <summary>
        /// Both jolt springs in LateUpdateTimed pull back to zero with this, whatever kick
        /// ReactToBlock or Twitch gave them.
        /// </summary>
        [Tooltip("Spring pulling the weapon back after a jolt.")]
        public float joltStiffness = 250f;
        public float joltDamping = 0.5f;

        /// <summary>
        /// Example from StartAttack: a cost of 12 with 6 stamina left leaves a ratio of 0.5, so the
        /// penalty is 0.6 x (0.5 + 0.5 x 0.5) = 0.45 s added to the cooldown.
        /// </summary>
        [Tooltip("Seconds added before the next blow when this one was thrown without the stamina to pay for it - more the emptier it was.")]
        public float tiredDelay = 0.6f;

        [Header("References")]
        public Character player;
        public CharacterStats playerStats;
        /// <summary>
        /// Awake fills this with the parent, or with the weapon itself when it has no parent.
        /// </summary>
        [Tooltip("Point the weapon orbits - a shoulder transform. Defaults to the parent.")]
        public Transform pivot;
        public SpriteRenderer weaponSprite;

        [Header("Hands")]
        [Tooltip("The hands that reach for this weapon. With none assigned it draws on its own.")]
        public ProceduralHands hands;
        [Tooltip("Child of the weapon on the grip. The right hand goes here.")]
        public Transform mainGrip;
        [Tooltip("Child of the weapon further up the handle. The left hand goes here; leave empty for one-handed.")]
        public Transform offGrip;

        [Header("Scabbard")]
        [Tooltip("Where it is carried put away: across the back, or in a scabbard at the hip.")]
        public Stow stowAt;
        [Tooltip("The weapon in its scabbard, hilt showing - drawn instead of the blade while it is put away at the hip.")]
        public Sprite sheathedSprite;
        [Tooltip("The scabbard empty - left hanging at the hip while the blade is out.")]
        public Sprite scabbardSprite;
        private bool _stowed;

        [Header("Stand Guard")]
        [Tooltip("Stood upright beside the wielder at a guard post, butt on the ground - spears, halberds.")]
        public bool plantable;
        [Tooltip("Where the hand holds it while planted. Empty uses the main grip.")]
        public Transform plantedGrip;

        [Header("Sprite")]
        [Tooltip("Angle the blade points at in the sprite with zero rotation. 0 = right, 90 = up.")]
        public float spriteBladeAngle;

        /// <summary>
        /// Rate ApplyPose uses to ease the back and planted poses toward the pose for the current
        /// facing, so turning slides the weapon rather than snapping it.
        /// </summary>
        private const float BackPoseSpeed = 20f;
        /// <summary>
        /// Seconds a draw request waits for the hands before the draw starts regardless.
        /// </summary>
        private const float HandsTimeout = 1f;
        /// <summary>
        /// Rate at which the pickup offset and the present weight ease in ApplyPose.
        /// </summary>
        private const float LiftSpeed = 12f;

        /// <summary>
        /// Shared result buffer for Wielded, reused on every call so the search does not allocate a
        /// new list.
        /// </summary>
        private static readonly List<ProceduralWeapon> Found = new List<ProceduralWeapon>();

        /// <summary>
        /// Each spring is an angle or distance paired with its velocity. Subclasses read and write
        /// them, and MirrorPose negates the hand and blade pairs together.
        /// </summary>
        protected float _aimAngle;
        protected float _aimVelocity;
        protected float _handOffset;
        protected float _handVelocity;
        protected float _bladeOffset;
        protected float _bladeVelocity;
        protected float _reach;
        protected float _reachVelocity;
        /// <summary>
        /// Counts down in Update, faster by the rush unless the server judges combat. Attack input
        /// is ignored or buffered while it is above zero.
        /// </summary>
        protected float _cooldownTimer;
        protected float _timeSinceAttack;
        /// <summary>
        /// Draw spring state: 0 is stowed and 1 is in the hand. The spring can overshoot, which is
        /// why most readers clamp it or lerp unclamped on purpose.
        /// </summary>
        private float _draw;
        private float _drawVelocity;
        /// <summary>
        /// HearDraw's memory: the last out-or-in state it saw, whether it has seen one yet, and a
        /// pending sound (1 for a draw, -1 for a sheathe, 0 for none).
        /// </summary>
        private bool _heardOut;
        private bool _heardKnown;
        private int _drawPending;
        /// <summary>
        /// The stow pose currently shown. ApplyPose eases it toward BackPoseFor each frame, and
        /// OnEnable and ResetPose snap it.
        /// </summary>
        private Vector2 _backOffset;
        private Vector2 _backScale;
        private float _backAngle;
        private float _plant;
        private float _plantVelocity;
        /// <summary>
        /// Planting lasts only until this time, so Plant has to be called again within 0.1 s to
        /// keep it.
        /// </summary>
        private float _plantUntil;
        private Vector2 _plantOffset;
        private Vector2 _plantScale;
        private float _plantAngle;
        /// <summary>
        /// The gap between where the weapon was and its held pose at a ResetPose into the hand.
        /// ApplyPose eases it to zero, so a pickup glides instead of jumping.
        /// </summary>
        private Vector2 _liftOffset;
        private float _liftAngle;
        /// <summary>
        /// Delay left between a draw and the attack it started. Update calls BeginAttack when it
        /// runs out.
        /// </summary>
        private float _pendingAttackTimer;
        /// <summary>
        /// A press made during cooldown is remembered until this time, so it fires as soon as the
        /// cooldown ends.
        /// </summary>
        private float _attackBufferedUntil;
        private bool _drawRequested;
        private float _drawRequestTime;
        /// <summary>
        /// Set by ResetPose, so Start does not undo a pose that was set before it ran.
        /// </summary>
        private bool _posed;
        private bool _staggered;
        /// <summary>
        /// Guard blend from 0 to 1, eased in LateUpdateTimed. WeaponAngle and BladeAngle lerp
        /// toward the guard angles by it.
        /// </summary>
        private float _guard;
        private float _joltAngle;
        private float _joltVelocity;
        private float _joltBlade;
        private float _joltBladeVelocity;
        private bool _wasAttacking;
        /// <summary>
        /// Bite state. The weapon is held at _bitAt and _bitAngle until _bitUntil, optionally
        /// blended in from _bitFrom over _bitIn seconds, and optionally pinned to a moving
        /// transform, in world offset or in its local space.
        /// </summary>
        private Vector2 _bitAt;
        private float _bitAngle;
        private Vector2 _bitFrom;
        private float _bitFromAngle;
        private float _bitFromAt;
        private float _bitIn;
        private Transform _bitOn;
        private Vector2 _bitLocal;
        private bool _bitTurns;
        private Vector2 _bitDirLocal;
        /// <summary>
        /// Present state. The lift and weight are eased toward their targets, and the blade angle
        /// is overridden only when _shownTurns is set.
        /// </summary>
        private Vector2 _shownLift;
        private Vector2 _shownLiftTo;
        private float _shown;
        private float _shownTo;
        private float _shownAngle;
        private bool _shownTurns;
        private IHeldUse _use;
        private CharacterInventory _wielding;
        private Character _wieldingOf;
        /// <summary>
        /// The shield search in KeepsSide runs at most twice a second, and its answer is reused in
        /// between.
        /// </summary>
        private float _nextShieldLook;
        private bool _besideShield;
        private Sprite _bladeSprite;
        private SpriteRenderer _scabbard;
        /// <summary>
        /// Swing spring for the stowed weapon, plus the last position and velocity used to estimate
        /// the body's speed and acceleration.
        /// </summary>
        private float _swing;
        private float _swingVelocity;
        private Vector2 _lastStowAt;
        private Vector2 _lastStowVelocity;
        private bool _swingStarted;
        /// <summary>
        /// Extra time from player.Rush, added to this frame's step so the weapon speeds along with
        /// the wielder.
        /// </summary>
        private float _rush;
        private Impairment _impairment;
        private Character _impairedOf;
        /// <summary>
        /// Threatened's answer is cached for 0.3 s to avoid walking every character each frame.
        /// </summary>
        private float _nextThreatCheck;
        private bool _threatened;
        /// <summary>
        /// Set while this weapon holds a facing override on the wielder, so it clears only an
        /// override it set itself.
        /// </summary>
        private bool _turnedBody;
        /// <summary>
        /// The scale at Awake. Every pose scale multiplies it rather than the current scale, so
        /// repeated posing never compounds.
        /// </summary>
        private Vector3 _baseScale = Vector3.one;
        /// <summary>
        /// Whether the next StartDraw also starts an attack.
        /// </summary>
        private bool _drawAttack = true;
        /// <summary>
        /// A negative value means the blade has not been measured. BladeExtent measures lazily and
        /// RemeasureBlade resets it.
        /// </summary>
        private float _bladeExtent = -1f;
        private float _guardSide = 1f;
        /// <summary>
        /// Time of the last block already reacted to. Starting at negative infinity makes the first
        /// real block count.
        /// </summary>
        private float _seenBlock = float.NegativeInfinity;
        private float _attackEndedAt = float.NegativeInfinity;
        private BodyPartSway[] _bodyParts = new BodyPartSway[0];
        /// <summary>
        /// These start in the past, so no bite, free-up ease, flourish or present is active at
        /// spawn.
        /// </summary>
        private float _bitUntil = -1f;
        private float _bitFreed = -10f;
        private float _flourishAt = -10f;
        private float _flourishLength = 1f;
        private int _flourishTurns = 2;
        private float _shownUntil = -10f;

        /// <summary>
        /// Which side of the aim the hand waits on, +1 or -1. HandTarget, the guard side and the
        /// jolt directions are signed by it.
        /// </summary>
        public int Side { get; protected set; } = 1;

        protected abstract float BladeTarget { get; }
        protected abstract void HandleAttackInput(float dt);
        protected abstract void BeginAttack();

        public bool EdgeTouched
        {
            get
            {
                // True as soon as any edge value departs from a fresh weapon's defaults, including
                // per-point arrays merely existing.
                return edgeKeenness != null || edgeBurnt != null || edgeMetal < 1f || edgeQuality != 100 ||
                       edgeBrittle || Math.Abs(sharpness - 0.8f) > 1e-6f;
            }
        }

        public byte[] PackEdge()
        {
            return RP.Sharpening.EdgeState.Pack(sharpness, edgeKeenness, edgeBurnt, edgeMetal, edgeQuality, edgeBrittle);
        }

        public void UnpackEdge(byte[] data)
        {
            // Empty or null data leaves the edge as it is.
            if (data == null || data.Length == 0) return;
            RP.Sharpening.EdgeState.Unpack(data, out float keen, out float[] keenness, out bool[] burnt,
                out float metal, out int quality, out bool brittle);
            sharpness = keen;
            edgeMetal = metal;
            edgeQuality = quality;
            edgeBrittle = brittle;
            // Per-point arrays from storage survive only if they match this blade's edge length.
            // With no blade, the length is -1, which no array has, so both are dropped.
            int edgeLength = Blade != null ? Blade.Edge.Length : -1;
            edgeKeenness = keenness != null && keenness.Length == edgeLength ? keenness : null;
            edgeBurnt = burnt != null && burnt.Length == edgeLength ? burnt : null;
        }

        public float EdgeFactor => EdgeFactorFor(Mix);

        public float EdgeFactorFor(DamageMix mix)
        {
            // The result is the product of three factors. The last runs from 0.85 at a worn-out
            // WeaponWear blade to 1 when unworn, and is 1 with no WeaponWear at all.
            return RP.Sharpening.Edge.DamageFactor(mix.cut, mix.stab, mix.blunt, sharpness)
                   * RP.Sharpening.Edge.WornFactor(edgeMetal)
                   * (TryGetComponent(out WeaponWear wear) ? Mathf.Lerp(0.85f, 1f, wear.Blade) : 1f);
        }

        public float Heft
        {
            get
            {
                // Example: a Large axe blade held in both hands gives 0.65 + 0.1 + 0.1 = 0.85. A
                // Medium blunt one-hander gives 0.4 + 0.2 = 0.6. Any size other than Small or
                // Medium takes the large base, and the sum is clamped to 1.
                float heft;
                switch (Size)
                {
                    case Core.Enums.WeaponSize.Small: heft = 0.15f; break;
                    case Core.Enums.WeaponSize.Medium: heft = 0.4f; break;
                    default: heft = 0.65f; break;
                }
                return Mathf.Clamp01(heft
                    + (weaponType == Core.Enums.WeaponType.Blunt ? 0.2f : 0f)
                    + (AxeEdge ? 0.1f : 0f)
                    + (InBothHands ? 0.1f : 0f));
            }
        }

        public bool AxeEdge
        {
            get
            {
                // True when the blade's name contains "axe" in any case, or is exactly "Hatchet".
                // With no blade it is false.
                string bladeName = Blade != null ? Blade.Name : null;
                return bladeName != null &&
                       (bladeName.IndexOf("axe", StringComparison.OrdinalIgnoreCase) >= 0 || bladeName == "Hatchet");
            }
        }

        public void Dull(RP.Sharpening.EdgeHit hit)
        {
            // Dulling happens only while edge wear is switched on, the weapon is sharpenable and
            // its blade is known. The wear per hit is scaled by edgeDullRate.
            if (!RP.Sharpening.Edge.Wear || !sharpenable || Blade == null) return;
            sharpness = RP.Sharpening.Edge.Dull(edgeKeenness, sharpness, RP.Sharpening.Edge.DullBy(hit) * edgeDullRate);
        }

        public void Blocked()
        {
            // Only a brittle edge chips, under the same wear conditions as Dull.
            if (!RP.Sharpening.Edge.Wear || !edgeBrittle || !sharpenable || Blade == null) return;
            if (_chips == null) _chips = new System.Random(GetEntityId().GetHashCode());
            // NextDouble is below 0.1 one time in ten, so about a tenth of blocks chip the edge.
            if (_chips.NextDouble() >= 0.1f) return;
            sharpness = RP.Sharpening.Edge.Chip(edgeKeenness, sharpness, (float)_chips.NextDouble(), Blade.Edge.Length);
        }

        public Games.WeaponEdges.Blade Blade
        {
            get
            {
                // The lookup waits until there is an icon. Until then, each read tries again.
                if (!_bladeLooked && Icon != null)
                {
                    _blade = Games.WeaponEdges.Of(Icon.name);
                    _bladeLooked = true;
                }
                return _blade;
            }
        }

        public void SetLook(Sprite blade, Sprite sheathed, Sprite scabbard, Games.WeaponEdges.Blade edge)
        {
            // Whether the sheathed sprite was on show is noted before the sprites change, so the
            // new sheathed sprite takes its place instead of the blade. The old edge length is
            // noted too.
            bool showingSheathed = weaponSprite != null && sheathedSprite != null && weaponSprite.sprite == sheathedSprite;
            int edgeLength = Blade != null ? Blade.Edge.Length : -1;
            // A null blade sprite keeps the current one, while null sheathed or scabbard sprites
            // do clear those fields.
            if (blade != null) _bladeSprite = blade;
            sheathedSprite = sheathed;
            scabbardSprite = scabbard;
            if (weaponSprite != null && _bladeSprite != null)
                weaponSprite.sprite = showingSheathed && sheathed != null ? sheathed : _bladeSprite;
            if (_scabbard != null)
            {
                if (scabbard != null)
                {
                    _scabbard.sprite = scabbard;
                }
                else
                {
                    // A weapon that no longer has a scabbard sprite loses its scabbard object.
                    Destroy(_scabbard.gameObject);
                    _scabbard = null;
                }
            }
            else
            {
                // MakeScabbard does nothing unless both a scabbard sprite and a weapon sprite
                // exist.
                MakeScabbard();
            }
            // The given edge replaces the lookup. A null edge leaves _bladeLooked false, so Blade
            // looks it up again from the icon.
            _blade = edge;
            _bladeLooked = edge != null;
            // Per-point edge data is cleared only when the edge length changed, so a reskin with
            // the same edge keeps its wear.
            if ((Blade != null ? Blade.Edge.Length : -1) != edgeLength)
            {
                edgeKeenness = null;
                edgeBurnt = null;
            }
        }

        public bool CanSharpen => sharpenable && Blade != null && Games.SharpeningGame.Grindable(Blade);

        public bool InOffHand { get; set; }

        /// <summary>
        /// -1 in the off hand. WeaponAngle and BladeAngle multiply the hand and blade offsets by
        /// it, so the off hand mirrors the main hand's pose.
        /// </summary>
        protected float Mirror => InOffHand ? -1f : 1f;

        /// <summary>
        /// A weapon counts as made to throw only if thrown damage is at least double. At the
        /// default 1.5 it is not.
        /// </summary>
        public bool MadeToThrow => throwable && !HandlesSecondary && throwDamageMultiplier >= 2f;

        /// <summary>Its place at the belt - each slot hangs a little further back than the one before.</summary>
        public int StowSlot
        {
            get;
            set;
        }

        /// <summary>
        /// Where a stowed weapon sits - across the back, or in a scabbard at the belt. Left
        /// unset, the weapon's own <see cref="stowAt"/> decides.
        /// </summary>
        public Stow? CarriedAt
        {
            get;
            set;
        }

        /// <summary>
        /// Worn on the mirror side - the other shoulder on the back, the other hip at the belt.
        /// </summary>
        public bool CarriedMirrored
        {
            get;
            set;
        }

        public bool Stowed
        {
            get { return _stowed; }
            set
            {
                // Setting the same value does nothing, so none of the side effects repeat.
                if (_stowed == value) return;
                _stowed = value;
                if (Core.Headless.Active) GetComponentInParent<WeaponPickup>()?.ServerCarried();
                // Unstowing only records the flag. Drawing is left to the normal draw path.
                if (!value) return;
                // A swing in flight, a draw waiting to strike or a windup is cut off before the
                // weapon goes away.
                if (IsAttacking || _pendingAttackTimer > 0f || Windup > 0f) Interrupt();
                KeepSheathed();
                Windup = 0f;
                // Hands the wielder's facing back if this weapon had turned the body.
                if (player != null && _turnedBody)
                {
                    player.ClearFacingOverride();
                    _turnedBody = false;
                }
                OnStowed();
            }
        }

        protected virtual void OnStowed()
        {
        }

        private void KeepSheathed()
        {
            // Max keeps the timer at or past the delay without lowering it, so it only ever pushes
            // the weapon toward sheathed.
            _timeSinceAttack = Mathf.Max(_timeSinceAttack, sheatheDelay);
            _drawRequested = false;
            _pendingAttackTimer = 0f;
        }

        /// <summary>Whether an attack is in flight this instant.</summary>
        public bool IsAttacking { get; protected set; }

        public StuckBlade Stuck { get; protected set; }

        /// <summary>
        /// Stuck means held by a StuckBlade, bitten into wood, or bound by a haft bind. Update then
        /// skips attack input altogether.
        /// </summary>
        public bool IsStuck => (Stuck != null && Stuck.Holding) || InWood || BoundBy != null;

        public HaftBind BoundBy { get; set; }

        public bool InWood => Time.time < _bitUntil;

        /// <summary>
        /// Freezes the weapon at its current position and blade angle. _bitIn of 0 means the bite
        /// pose applies at once, with no blend.
        /// </summary>
        protected void Bite(float seconds)
        {
            _bitOn = null;
            _bitAt = transform.position;
            _bitAngle = transform.eulerAngles.z + spriteBladeAngle;
            _bitUntil = Time.time + seconds;
            _bitIn = 0f;
        }

        /// <summary>
        /// Records the current pose and time as the start, so ApplyPose blends into the given pose
        /// over blendIn seconds. A negative blendIn counts as 0.
        /// </summary>
        protected void Bite(float seconds, Vector2 at, float angle, float blendIn)
        {
            _bitOn = null;
            _bitFrom = transform.position;
            _bitFromAngle = transform.eulerAngles.z + spriteBladeAngle;
            _bitFromAt = Time.time;
            _bitIn = Mathf.Max(0f, blendIn);
            _bitAt = at;
            _bitAngle = angle;
            _bitUntil = Time.time + seconds;
        }

        /// <summary>
        /// Follows the target's position only. The offset is kept in world space, so the bite does
        /// not rotate with the target. Ignored outside a bite.
        /// </summary>
        public void PinBite(Transform on)
        {
            if (on == null || !InWood) return;
            _bitOn = on;
            _bitLocal = _bitAt - (Vector2)on.position;
            _bitTurns = false;
        }

        /// <summary>
        /// Stores the bite point and blade direction in the target's local space. ApplyPose then
        /// rebuilds both each frame, so the weapon turns with the target.
        /// </summary>
        public void PinBiteTurning(Transform on)
        {
            if (on == null || !InWood) return;
            _bitOn = on;
            _bitTurns = true;
            _bitLocal = on.InverseTransformPoint(_bitAt);
            float radians = _bitAngle * Mathf.Deg2Rad;
            _bitDirLocal = on.InverseTransformDirection(new Vector3(Mathf.Cos(radians), Mathf.Sin(radians), 0f));
        }

        public void KeepBite(float seconds)
        {
            // Can only lengthen an active bite, never shorten it or start one.
            if (InWood) _bitUntil = Mathf.Max(_bitUntil, Time.time + seconds);
        }

        public void Unbite()
        {
            // Ends the bite now. ApplyPose then eases from the bite pose back to the normal pose
            // over 0.16 s.
            if (InWood) _bitUntil = Time.time;
        }

        public void Repaint(Sprite sprite)
        {
            if (sprite == null) return;
            // A new sprite may mean a new edge and a new hitbox length, so the edge lookup and the
            // measured extent both reset.
            _bladeSprite = sprite;
            if (weaponSprite != null) weaponSprite.sprite = sprite;
            _bladeLooked = false;
            RemeasureBlade();
        }

        public void Remeasure()
        {
            RemeasureBlade();
        }

        public void HoldOff(float seconds)
        {
            // Extends the cooldown without shortening it, and drops any buffered press so it
            // cannot fire when the cooldown ends.
            _cooldownTimer = Mathf.Max(_cooldownTimer, seconds);
            _attackBufferedUntil = 0f;
        }

        /// <summary>
        /// A cooldown running outside an attack, i.e. the weapon is waiting between blows.
        /// </summary>
        public bool IsLockedOut => !IsAttacking && _cooldownTimer > 0f;

        public float TimeSinceAttackEnded => IsAttacking ? 0f : Time.time - _attackEndedAt;

        public int AttackId { get; private set; }

        /// <summary>
        /// Sheathed means intending to be put away. The draw spring may still be partway.
        /// IsRestingOnBack adds that the spring has nearly arrived.
        /// </summary>
        public bool IsSheathed => _timeSinceAttack >= sheatheDelay;

        public bool IsRestingOnBack => IsSheathed && _draw < 0.05f;

        /// <summary>
        /// The hands stay on the weapon while a draw is pending, while it is out or moving, or
        /// while it is even slightly planted.
        /// </summary>
        public bool WantsHands => _drawRequested || !IsRestingOnBack || _plant > 0.05f;

        public bool IsPlanted => _plant > 0.5f;

        public Transform MainGripNow => IsPlanted && plantedGrip != null ? plantedGrip : mainGrip;

        public Transform OffGripNow
        {
            get
            {
                // The off grip is used only by a two-handed weapon that is not planted, and whose
                // hands' off hand is not already full.
                if (!IsPlanted && InBothHands && !(hands != null && hands.OffHandFull)) return offGrip;
                return null;
            }
        }

        public virtual bool InBothHands => !oneHanded;

        public static ProceduralWeapon Wielded(Component who)
        {
            if (who == null) return null;
            // A character is searched through OnBody, anything else through its children. Both
            // fill the shared Found buffer.
            if (who is Character character)
                character.OnBody<ProceduralWeapon>(false, Found);
            else
                who.GetComponentsInChildren(Found);
            foreach (ProceduralWeapon weapon in Found)
            {
                // Returns the first enabled, unbroken, unstowed weapon in search order, or null.
                if (weapon.enabled && weapon.IsWeapon && !weapon.Stowed) return weapon;
            }
            return null;
        }

        public void Plant()
        {
            // A plant lasts only 0.1 s, so a caller must keep calling this each frame to keep the
            // weapon standing.
            _plantUntil = Time.time + 0.1f;
        }

        /// <summary>
        /// Only a plantable weapon plants, and only while sheathed with no draw pending, so drawing
        /// lifts it out of the ground.
        /// </summary>
        private bool WantsPlant => plantable && Time.time < _plantUntil && IsSheathed && !_drawRequested;

        /// <summary>
        /// Fully in the hand, past 0.9 of the draw spring, with no draw still waiting for the
        /// hands.
        /// </summary>
        public bool IsDrawn => !IsSheathed && !_drawRequested && _draw > 0.9f;

        public float DrawnAmount => _draw;

        public bool Mounted => player != null && player.Riding != null && player.Riding.Busy;

        public bool Couched { get; set; }

        public bool HangsAtHip => AtHip;

        public void FreshBlow()
        {
            AttackId++;
        }

        public int SortingOrder { get; private set; }

        /// <summary>
        /// How far from the pivot the blade can reach: the hand distance, any attack extension, the
        /// measured blade and any bonus from a subclass.
        /// </summary>
        public float Reach => HoldRadius + AttackExtension + BladeExtent + ReachBonus;

        protected virtual float ReachBonus => 0f;

        public virtual float InnerReach => 0.3f;

        protected virtual float AttackExtension => 0f;

        public virtual bool IsRanged => false;

        public virtual bool OffHandUnder => false;

        /// <summary>
        /// The left hand is needed in the off hand, for a left-handed hold, or for a two-handed
        /// weapon that has an off grip.
        /// </summary>
        public bool NeedsLeftHand => InOffHand || HeldInLeftHand || (InBothHands && offGrip != null);

        public virtual bool HeldInLeftHand => InOffHand;

        public virtual bool IsWeapon => !BrokenInTwo;

        public bool BrokenInTwo { get; internal set; }

        protected virtual bool TurnsBody => true;

        public void KeepDrawn()
        {
            // A stowed weapon is left put away.
            if (!_stowed) _timeSinceAttack = 0f;
        }

        public void Sheathe()
        {
            // Refuses mid-attack. Otherwise it puts the weapon away at once and cancels any
            // pending draw or draw-attack.
            if (IsAttacking) return;
            _timeSinceAttack = sheatheDelay;
            _drawRequested = false;
            _pendingAttackTimer = 0f;
        }

        public Vector2 BladeTip
        {
            get
            {
                // An override set from outside wins over the measured tip.
                if (TipOverride.HasValue) return TipOverride.Value;
                // TransformVector includes the weapon's scale and rotation. A degenerate transform
                // returns the position rather than a direction of length zero.
                Vector3 along = transform.TransformVector(AngleToDirection(spriteBladeAngle));
                if (!(along.sqrMagnitude > 1e-6f)) return transform.position;
                return (Vector2)transform.position + (Vector2)along.normalized * BladeExtent;
            }
        }

        public Vector2? TipOverride { get; set; }

        private float BladeExtent
        {
            get
            {
                // Measured once at base scale, and again only after RemeasureBlade.
                if (_bladeExtent < 0f) _bladeExtent = MeasureBlade();
                return _bladeExtent;
            }
        }

        protected void RemeasureBlade()
        {
            _bladeExtent = -1f;
        }

        /// <summary>
        /// Measured at the current scale, so a stowed weapon shrunk by stowSize reports a shorter
        /// blade.
        /// </summary>
        public float BladeLying => MeasureBlade(transform.localScale);

        private float MeasureBlade()
        {
            return MeasureBlade(_baseScale);
        }

        private float MeasureBlade(Vector3 scale)
        {
            // The hitbox is found on the WeaponDamage child, including inactive ones. With none,
            // the blade measures 0.
            WeaponDamage damage = GetComponentInChildren<WeaponDamage>(true);
            Collider2D hitbox = damage != null ? damage.GetComponent<Collider2D>() : null;
            if (hitbox == null) return 0f;
            float half;
            switch (hitbox)
            {
                case CapsuleCollider2D capsule:
                    // Half the collider's length along its long axis. Example: a vertical capsule
                    // of size (0.2, 1) gives 0.5.
                    half = (capsule.direction == CapsuleDirection2D.Vertical ? capsule.size.y : capsule.size.x) * 0.5f;
                    break;
                case BoxCollider2D box:
                    half = Mathf.Max(box.size.x, box.size.y) * 0.5f;
                    break;
                case CircleCollider2D circle:
                    half = circle.radius;
                    break;
                default:
                    half = 0f;
                    break;
            }
            // Both ends of the hitbox along the sprite's blade direction are brought into the
            // weapon's local space, then scaled, so rotation drops out and only the chosen scale
            // counts.
            Vector2 along = AngleToDirection(spriteBladeAngle);
            Vector3 tip = hitbox.transform.TransformPoint(hitbox.offset + along * half);
            Vector3 butt = hitbox.transform.TransformPoint(hitbox.offset - along * half);
            Vector3 tipLocal = Vector3.Scale(transform.InverseTransformPoint(tip), scale);
            Vector3 buttLocal = Vector3.Scale(transform.InverseTransformPoint(butt), scale);
            // The farther end from the pivot wins. Example: half 0.5 and offset (0, 0.3) with the
            // blade pointing up put the ends at 0.8 and -0.2, giving 0.8 at unit scale.
            return Mathf.Max(((Vector2)tipLocal).magnitude, ((Vector2)buttLocal).magnitude);
        }

        /// <summary>
        /// Aim plus the mirrored hand offset, lerped toward the guard angle by _guard, plus jolt
        /// and flourish. Example: aim 0, Side 1, full guard and guardHandAngle 20 give 20.
        /// </summary>
        public float WeaponAngle =>
            _aimAngle + Mirror * (Mathf.Lerp(_handOffset, _guardSide * guardHandAngle, _guard) + _joltAngle + FlourishHand);

        /// <summary>
        /// Built on WeaponAngle. The flourish spin is added outside Mirror, so it turns the same
        /// way in either hand.
        /// </summary>
        public float BladeAngle =>
            WeaponAngle + Mirror * (Mathf.Lerp(_bladeOffset, _guardSide * guardBladeAngle, _guard) + _joltBlade) + FlourishBlade;

        public bool Flourishing => !IsAttacking && Time.time - _flourishAt < _flourishLength;

        private float FlourishT => Mathf.Clamp01((Time.time - _flourishAt) / _flourishLength);

        /// <summary>
        /// The blade turns 360 degrees times the turn count, eased by SmoothStep over the flourish.
        /// </summary>
        private float FlourishBlade => Flourishing ? Mathf.SmoothStep(0f, 1f, FlourishT) * 360f * _flourishTurns : 0f;

        /// <summary>
        /// The hand swings out on a half sine, peaking at 35 degrees mid-flourish and back to 0 at
        /// the end.
        /// </summary>
        private float FlourishHand => Flourishing ? Mathf.Sin(FlourishT * Mathf.PI) * 35f : 0f;

        public void Flourish(float seconds, int turns = 2)
        {
            // No flourish during an attack, while stuck or while planted. A sheathed weapon is
            // drawn first, without attacking.
            if (IsAttacking || IsStuck || IsPlanted) return;
            if (IsSheathed) Draw(false);
            _flourishAt = Time.time;
            // The flourish lasts at least 0.4 s and makes at least one turn.
            _flourishLength = Mathf.Max(0.4f, seconds);
            _flourishTurns = Mathf.Max(1, turns);
        }

        public void Present(Vector2 lift, float weight, float bladeAngle = float.NaN)
        {
            _shownLiftTo = lift;
            _shownTo = Mathf.Clamp01(weight);
            // A present lasts only 0.1 s, so the caller repeats it each frame. It also keeps the
            // weapon drawn.
            _shownUntil = Time.time + 0.1f;
            // NaN as the blade angle means only lift the weapon and leave the blade's angle alone.
            _shownTurns = !float.IsNaN(bladeAngle);
            if (_shownTurns) _shownAngle = bladeAngle;
            KeepDrawn();
        }

        public Vector2 AimDirection => AngleToDirection(_aimAngle);

        /// <summary>
        /// A held use that is in progress sets the hand distance; otherwise the rest radius does.
        /// </summary>
        protected virtual float HoldRadius => InUse == null ? restRadius : InUse.Radius;

        protected IHeldUse InUse => _use == null || !_use.Using ? null : _use;

        public float HoldReach => HoldRadius;

        public float Windup { get; set; }

        protected virtual float DrawScale => 1f;

        protected float DrawnBack => Windup * DrawScale;

        /// <summary>
        /// Example: Side 1, restOffset 60, full windup at DrawScale 1 and windupOffset 60 give 120
        /// degrees, plus any stance shift.
        /// </summary>
        protected virtual float HandTarget => Side * (restOffset + DrawnBack * windupOffset) + StanceShift;

        protected float StanceShift { get; set; }

        public virtual bool HandlesSecondary => false;

        protected virtual bool BusyHands => false;

        public virtual bool EdgeLive => IsAttacking;

        public virtual Core.Enums.WeaponType WoundType => practice ? Core.Enums.WeaponType.Blunt : weaponType;

        public virtual DamageMix Mix => DamageMix.Of(Wounds.KindFor(WoundType)).WithPierce(armorPierce);

        public virtual float StrikePower => 1f;

        public virtual bool ThrowSpins => true;

        /// <summary>
        /// Example: restRadius 0.35 and windupPull 0.1 at full windup give 0.25, pulling the weapon
        /// in.
        /// </summary>
        protected virtual float ReachTarget => HoldRadius - DrawnBack * windupPull;

        protected virtual Vector2 PosedPosition => (Vector2)pivot.position + AngleToDirection(WeaponAngle) * _reach;

        protected virtual bool ReadsInputThisFrame => Pressed;

        protected bool Pressed
        {
            get
            {
                if (player == null) return false;
                return InOffHand ? player.OffAttackPressed : player.AttackPressed;
            }
        }

        protected bool Held
        {
            get
            {
                if (player == null) return false;
                return InOffHand ? player.OffAttackHeld : player.AttackHeld;
            }
        }

        private CharacterInventory Wielding
        {
            get
            {
                // The inventory lookup is cached per wielder, and repeats only when the wielder
                // changes.
                if (_wieldingOf != player)
                {
                    _wieldingOf = player;
                    _wielding = player != null ? player.GetComponentInChildren<CharacterInventory>(true) : null;
                }
                return _wielding;
            }
        }

        public bool DualWielding => Wielding != null && Wielding.DualWielding;

        /// <summary>
        /// The off hand counts as taken by an equipped off-hand item or by a shield on the wielder.
        /// </summary>
        public bool OffHandTaken =>
            (Wielding != null && Wielding.OffHandHeld != null && Wielding.OffHandHeld.IsEquipped) ||
            (player != null && Shield.On(player) != null);

        protected bool KeepsSide
        {
            get
            {
                if (Time.time >= _nextShieldLook)
                {
                    _nextShieldLook = Time.time + 0.5f;
                    _besideShield = player != null && Shield.On(player) != null;
                }
                // A dual wielder, or one carrying a shield, keeps the hand on its own side.
                return DualWielding || _besideShield;
            }
        }

        private bool InCombatStance => _drawRequested || !IsSheathed;

        protected virtual void Awake()
        {
            Modding.Mods.Restyle(gameObject);
            // Awake fills in the pivot, sprite, held use and scabbard before recording the base
            // scale, so later poses scale from the prefab's own size.
            if (pivot == null) pivot = transform.parent != null ? transform.parent : transform;
            if (weaponSprite == null) weaponSprite = GetComponentInChildren<SpriteRenderer>();
            if (weaponSprite != null) _bladeSprite = weaponSprite.sprite;
            _use = GetComponent<IHeldUse>();
            MakeScabbard();
            _baseScale = transform.localScale;
            // Every weapon gets a WeaponSmear if it lacks one.
            if (GetComponent<WeaponSmear>() == null) gameObject.AddComponent<WeaponSmear>();
            if (player == null) player = GetComponentInParent<Character>();
            // Without a Character above it, the weapon switches itself off, so none of its Update
            // or LateUpdate runs.
            if (player == null)
            {
                enabled = false;
                return;
            }
            playerStats = player.GetComponent<CharacterStats>();
        }

        private void Start()
        {
            // Poses the weapon stowed, unless ResetPose already ran.
            if (!_posed) ResetPose(false);
        }

        protected virtual void OnEnable()
        {
            // Clearing _swingStarted makes the next StepSwing re-seed its last position, so a
            // re-enabled weapon does not read the jump as a huge speed.
            _swingStarted = false;
            _swing = _swingVelocity = 0f;
            if (player == null) return;
            // Snaps the stow pose to the current facing, with no easing.
            BackPose pose = BackPoseFor(player.DrawnDirection);
            _backOffset = pose.offset;
            _backAngle = pose.angle;
            _backScale = pose.scale;
        }

        protected virtual void OnDisable()
        {
            // Gives the facing back and restores the blade sprite and its rendering, so a disabled
            // weapon is not left looking sheathed or hidden. The scabbard is hidden.
            if (player != null) player.ClearFacingOverride();
            if (weaponSprite != null && _bladeSprite != null) weaponSprite.sprite = _bladeSprite;
            if (weaponSprite != null) weaponSprite.forceRenderingOff = false;
            if (_scabbard != null) _scabbard.enabled = false;
        }

        public Sprite Icon
        {
            get
            {
                // The blade sprite recorded at Awake or in a look change is preferred over
                // whatever the renderer shows, which may be the sheathed sprite.
                if (_bladeSprite != null) return _bladeSprite;
                return weaponSprite != null ? weaponSprite.sprite : null;
            }
        }

        /// <summary>
        /// A CarriedAt set from outside overrides the prefab's stowAt.
        /// </summary>
        private bool AtHip => (CarriedAt ?? stowAt) == Stow.Hip;

        /// <summary>
        /// The hip measures from player.Drawn (beltAt is measured from the feet), and the back from
        /// the pivot.
        /// </summary>
        private Vector2 StowOrigin => AtHip && player != null ? player.Drawn : (Vector2)pivot.position;

        private BackPose HipPose(Core.Enums.Dir facing)
        {
            // Facing right is facing left mirrored: the x offset flipped, the angle reflected, and
            // the sprite flipped across its width when hung head up.
            if (facing == Core.Enums.Dir.Right)
            {
                BackPose left = HipPose(Core.Enums.Dir.Left);
                return new BackPose
                {
                    offset = new Vector2(-left.offset.x, left.offset.y),
                    angle = 180f - left.angle,
                    scale = new Vector2(HeadUp ? -left.scale.x : left.scale.x, left.scale.y)
                };
            }
            // Each facing gets a screen basis: which way the body's back, down and outward
            // directions fall on screen. The mirrored side flips the outward axis.
            float side = CarriedMirrored ? -1f : 1f;
            Vector2 back;
            Vector2 outward;
            Vector2 belt;
            switch (facing)
            {
                case Core.Enums.Dir.Up:
                    back = Vector2.down * 0.15f;
                    outward = Vector2.left * side;
                    belt = new Vector2(-beltAt.x * side, beltAt.y);
                    break;
                case Core.Enums.Dir.Left:
                    back = Vector2.right;
                    outward = Vector2.down * (0.5f * side);
                    belt = new Vector2(0f, beltAt.y - beltAt.x * side * 0.5f);
                    break;
                default:
                    back = Vector2.up * 0.5f;
                    outward = Vector2.right * side;
                    belt = new Vector2(beltAt.x * side, beltAt.y);
                    break;
            }
            // Each belt slot moves 0.08 along the back direction.
            belt += back.normalized * (0.08f * StowSlot);
            Vector3 hang = hangs.sqrMagnitude > 0.0001f ? hangs.normalized : new Vector3(0f, 1f, 0f);
            // How far the weapon hangs below the belt in world units, at stow size and base scale.
            float below = HipBelow * stowSize * _baseScale.y;
            if (below > 0.01f)
            {
                // Caps the downward share, so the weapon's low end stays 0.12 (head up) or 0.3
                // above the feet. Example: beltAt.y 0.54 with 0.6 below gives (0.54 - 0.3) / 0.6 =
                // 0.4.
                float maxDown = Mathf.Clamp01((beltAt.y - (HeadUp ? 0.12f : 0.3f)) / below);
                if (hang.y > maxDown)
                {
                    // The lost downward share goes to the back and outward directions, keeping
                    // their ratio, so the hang vector stays unit length. At 0.4 down, the flat
                    // part becomes sqrt(1 - 0.16), about 0.92.
                    float across = Mathf.Sqrt(Mathf.Max(0f, 1f - maxDown * maxDown));
                    float flat = Mathf.Sqrt(hang.x * hang.x + hang.z * hang.z);
                    hang = flat > 0.0001f
                        ? new Vector3(hang.x / flat * across, maxDown, hang.z / flat * across)
                        : new Vector3(across, maxDown, 0f);
                }
            }
            // The unit hang projected on screen. Its length is the foreshortening, so a weapon
            // hanging mostly toward the viewer draws short, but never under 0.3.
            Vector2 onScreen = back * hang.x + Vector2.down * hang.y + outward * hang.z;
            float length = Mathf.Max(0.3f, onScreen.magnitude);
            Vector2 direction = onScreen / Mathf.Max(0.0001f, onScreen.magnitude);
            // A head-up weapon points its blade the opposite way to how it hangs.
            Vector2 blade = HeadUp ? -direction : direction;
            // The offset runs from the belt along the blade to the weapon's origin, and the length
            // shortens the sprite along the blade.
            return new BackPose
            {
                offset = belt + blade * (HipToMiddle * length * stowSize * _baseScale.y),
                angle = Mathf.Atan2(blade.y, blade.x) * Mathf.Rad2Deg,
                scale = new Vector2(stowSize, length * stowSize)
            };
        }

        private float HipBelow
        {
            get
            {
                // The sheathed sprite is measured when there is one, otherwise the blade sprite,
                // as seen along the blade direction.
                Sprite shown = sheathedSprite != null ? sheathedSprite : _bladeSprite;
                if (shown == null) return 0f;
                float along = Mathf.Abs(Vector2.Dot(shown.rect.size / shown.pixelsPerUnit, AngleToDirection(spriteBladeAngle)));
                // Head up, the part below the belt is what lies past the grip point. A scabbarded
                // weapon hangs the scabbard's height. Without a scabbard sprite it hangs 70% of
                // its length.
                float below = HeadUp
                    ? along * (1f - beltGrip)
                    : scabbardSprite != null ? scabbardSprite.rect.height / scabbardSprite.pixelsPerUnit : along * 0.7f;
                return SpriteScale * below;
            }
        }

        private bool InHipScabbard => sheathedSprite != null;

        /// <summary>
        /// Head up applies to anything with no hip-scabbard sprite that InScabbard does not count
        /// as scabbarded.
        /// </summary>
        private bool HeadUp => !InHipScabbard && !InScabbard;

        protected virtual bool HiddenEdgeOn => true;

        private float HipToMiddle
        {
            get
            {
                Sprite shown = sheathedSprite != null ? sheathedSprite : _bladeSprite;
                if (shown == null) return 0f;
                Vector2 bladeDirection = AngleToDirection(spriteBladeAngle);
                float along = Mathf.Abs(Vector2.Dot(shown.rect.size / shown.pixelsPerUnit, bladeDirection));
                // How far the sprite's pivot sits from its centre along the blade, in world units,
                // so the belt point lands on the right spot whatever pivot the sprite was cut
                // with.
                float pivotAlong = Vector2.Dot((shown.pivot - shown.rect.size * 0.5f) / shown.pixelsPerUnit, bladeDirection);
                float hangPoint = HeadUp
                    ? along * beltGrip
                    : scabbardSprite != null ? scabbardSprite.rect.height / scabbardSprite.pixelsPerUnit : along * 0.7f;
                // The distance from the belt point to the weapon's own origin along the blade,
                // taking away any offset of the sprite child.
                return (hangPoint - along * 0.5f + pivotAlong) * SpriteScale - SpriteAlong;
            }
        }

        private float SpriteAlong
        {
            get
            {
                // Only a sprite that is a direct child of the weapon shifts or scales the hip
                // measurements.
                if (weaponSprite == null || weaponSprite.transform.parent != transform) return 0f;
                return Vector2.Dot(weaponSprite.transform.localPosition, AngleToDirection(spriteBladeAngle));
            }
        }

        private float SpriteScale
        {
            get
            {
                if (weaponSprite == null || weaponSprite.transform.parent != transform) return 1f;
                return Mathf.Abs(weaponSprite.transform.localScale.y);
            }
        }

        private float StepSwing(float dt)
        {
            Vector2 at = player != null ? (Vector2)player.transform.position : (Vector2)pivot.position;
            // The first step, or a step with no time, only records the position, so no velocity
            // comes from a jump.
            if (!_swingStarted || dt <= 0f)
            {
                _swingStarted = true;
                _lastStowAt = at;
                _lastStowVelocity = Vector2.zero;
                return _swing;
            }
            Vector2 velocity = (at - _lastStowAt) / dt;
            Vector2 acceleration = (velocity - _lastStowVelocity) / dt;
            _lastStowAt = at;
            _lastStowVelocity = velocity;
            // Speeds above 20 units a second (400 squared) are treated as a teleport and give no
            // lag or step rocking.
            if (velocity.sqrMagnitude > 400f) velocity = Vector2.zero;
            // Acceleration is capped at 60 so a sudden start or stop kicks the swing without
            // flinging it.
            acceleration = Vector2.ClampMagnitude(acceleration, 60f);
            float speed = velocity.magnitude;
            // Walking rocks the swing on a 9 rad/s sine, at full swingStep from 2 units a second
            // and scaled down below that. Below 0.2 it does not rock.
            float step = speed > 0.2f ? Mathf.Sin(Time.time * 9f) * swingStep * Mathf.Clamp01(speed / 2f) : 0f;
            // Example: moving right at 1 unit a second with swingLag 9 gives a target of -9
            // degrees, plus the step. The lag part is capped at plus or minus 35.
            float target = Mathf.Clamp(-velocity.x * swingLag, -35f, 35f) + step;
            // The kick scales with dt x 60, so its strength does not depend on the frame rate. It
            // adds to the velocity, and the spring then settles it.
            _swingVelocity += acceleration.x * swingKick * dt * 60f;
            Core.Spring.Step(ref _swing, ref _swingVelocity, target, hangStiffness, hangDamping, dt);
            // The swing never goes beyond 60 degrees either way.
            _swing = Mathf.Clamp(_swing, -60f, 60f);
            return _swing;
        }

        private void MakeScabbard()
        {
            if (scabbardSprite == null || weaponSprite == null || _scabbard != null) return;
            // The scabbard is a child of the weapon on the same sorting layer and material. It
            // stays hidden until PoseScabbard shows it.
            GameObject holder = new GameObject("Scabbard");
            holder.transform.SetParent(transform, false);
            _scabbard = holder.AddComponent<SpriteRenderer>();
            _scabbard.sprite = scabbardSprite;
            _scabbard.sortingLayerID = weaponSprite.sortingLayerID;
            _scabbard.sharedMaterial = weaponSprite.sharedMaterial;
            _scabbard.enabled = false;
        }

        private void PoseScabbard(Core.Enums.Dir facing, float stowAngle, Vector2 stowPosition)
        {
            if (weaponSprite == null) return;
            // Below 0.2 of the draw and not planted, the weapon counts as in its sheath for the
            // purpose of sprite swapping.
            bool sheathed = _draw < 0.2f && _plant < 0.5f;
            if (sheathedSprite != null && _bladeSprite != null)
            {
                weaponSprite.sprite = sheathed ? sheathedSprite : _bladeSprite;
                if (sheathed) Marks.Hide(weaponSprite);
            }
            // At the hip, facing up or down, a weapon with its edge hidden is not drawn while
            // sheathed, and its empty scabbard is not drawn either.
            bool hidden = AtHip && HiddenEdgeOn && (facing == Core.Enums.Dir.Up || facing == Core.Enums.Dir.Down);
            weaponSprite.forceRenderingOff = sheathed && hidden;
            if (_scabbard == null) return;
            _scabbard.enabled = !sheathed && !hidden;
            if (sheathed) return;
            // The scabbard is slid along the stow angle by half the difference between the
            // sheathed and scabbard sprite heights, so it hangs where the sheathed sprite did.
            float sheathedLength = sheathedSprite != null ? sheathedSprite.rect.height / sheathedSprite.pixelsPerUnit : 0f;
            float scabbardLength = scabbardSprite.rect.height / scabbardSprite.pixelsPerUnit;
            Vector2 along = AngleToDirection(stowAngle);
            Vector2 at = stowPosition + along * ((SpriteAlong + (sheathedLength - scabbardLength) * 0.5f) * _backScale.y * _baseScale.y);
            Transform scabbardTransform = _scabbard.transform;
            scabbardTransform.SetPositionAndRotation(new Vector3(at.x, at.y, transform.position.z),
                Quaternion.Euler(0f, 0f, stowAngle - spriteBladeAngle));
            // The scabbard's scale is divided by the weapon's world scale to cancel it, since the
            // weapon's own scale changes while it is drawn.
            Vector3 lossy = transform.lossyScale;
            scabbardTransform.localScale = new Vector3(
                _baseScale.x * _backScale.x / Mathf.Max(0.0001f, Mathf.Abs(lossy.x)),
                _baseScale.y * _backScale.y / Mathf.Max(0.0001f, Mathf.Abs(lossy.y)),
                1f);
            int order = StowSorting(facing);
            _scabbard.sortingOrder = order < 0 ? Mathf.Min(order, -2) : order;
        }

        private int StowSorting(Core.Enums.Dir facing)
        {
            // On the back, the weapon shows in front only when the body faces up, away from the
            // camera.
            if (!AtHip) return facing == Core.Enums.Dir.Up ? sortingOrderInFront : sortingOrderBehind;
            // At the hip it shows in front when facing up or down, or when turned so the carrying
            // side faces the camera.
            if (facing == Core.Enums.Dir.Up || facing == Core.Enums.Dir.Down ||
                facing == (CarriedMirrored ? Core.Enums.Dir.Right : Core.Enums.Dir.Left))
                return sortingOrderInFront;
            return sortingOrderBehind;
        }

        public void ResetPose(bool inHand = false)
        {
            // The current pose is noted first, so an in-hand reset can ease from it.
            Vector2 wasAt = transform.position;
            float wasAngle = transform.eulerAngles.z;
            _posed = true;
            // The body parts to shove are gathered here, so ShoveBody only reaches parts found at
            // the last reset.
            if (player != null) _bodyParts = player.GetComponentsInChildren<BodyPartSway>();
            IsAttacking = false;
            ResetAttackState();
            _aimAngle = AimAngle();
            _aimVelocity = 0f;
            UpdateSide();
            // Every spring snaps to its target with zero velocity, so the weapon starts at rest.
            _handOffset = HandTarget;
            _handVelocity = 0f;
            _bladeOffset = BladeTarget;
            _bladeVelocity = 0f;
            _reach = HoldRadius;
            _reachVelocity = 0f;
            // In hand means fully drawn with the sheathe timer restarted. Otherwise it means fully
            // sheathed at once.
            _timeSinceAttack = inHand ? 0f : sheatheDelay;
            _draw = inHand ? 1f : 0f;
            _drawVelocity = 0f;
            _drawRequested = false;
            _drawAttack = true;
            _pendingAttackTimer = 0f;
            Core.Enums.Dir facing = player != null ? player.DrawnDirection : Core.Enums.Dir.Down;
            BackPose back = BackPoseFor(facing);
            _backOffset = back.offset;
            _backAngle = back.angle;
            _backScale = back.scale;
            BackPose planted = PlantedPoseFor(facing);
            _plantOffset = planted.offset;
            _plantAngle = planted.angle;
            _plantScale = planted.scale;
            _plant = 0f;
            _plantVelocity = 0f;
            _plantUntil = 0f;
            transform.localScale = _baseScale;
            if (inHand)
            {
                // Where the hand would hold the weapon now. The gap from the old pose becomes the
                // lift offset that ApplyPose eases out.
                Vector2 held = (Vector2)pivot.position + AngleToDirection(WeaponAngle) * HoldRadius;
                float heldAngle = BladeAngle - spriteBladeAngle;
                _liftOffset = wasAt - held;
                _liftAngle = Mathf.DeltaAngle(heldAngle, wasAngle);
                SyncFacing();
                return;
            }
            _liftOffset = Vector2.zero;
            _liftAngle = 0f;
            // A stowed reset jumps straight to the stow spot without easing.
            transform.position = StowOrigin + _backOffset;
        }

        private void Update()
        {
            using (Environment.BuildTimes.Time("Weapon"))
            {
                UpdateTimed();
            }
        }

        private void UpdateTimed()
        {
            float dt = Time.deltaTime;
            // The rush is fetched once per frame and reused in LateUpdate.
            _rush = player != null ? player.Rush(dt) : 0f;
            // The cooldown counts the rush only when combat is not judged on the server. The rest
            // of this frame's logic does use the rushed time.
            _cooldownTimer -= Net.Combat.CombatNet.ServerJudged ? dt : dt + _rush;
            dt += _rush;

            // A staggered wielder cuts off attacks, except in weapons replaying network play,
            // which keep their motion.
            bool staggered = player != null && player.IsStaggered
                && !(this is MeleeWeapon playedMelee && playedMelee.NetworkPlayback)
                && !(this is Firearms.Firearm playedFirearm && playedFirearm.NetworkPlayback);
            // Interrupt runs only on the frame the stagger begins.
            if (staggered && !_staggered) Interrupt();
            _staggered = staggered;
            if (staggered) return;

            if (Stowed)
            {
                // A stowed weapon only stays put away, with no draws, guards or attacks.
                KeepSheathed();
                return;
            }

            if (IsStuck)
            {
                // While stuck, the cooldown is kept topped at 0.15 s and the weapon stays drawn.
                HoldOff(0.15f);
                _timeSinceAttack = 0f;
                if (InWood && player != null && player.Footing != null) player.Footing.Underfoot(0.8f);
                return;
            }

            if (Mounted)
            {
                if (_drawRequested) StartDraw();
                // Mounted, a melee weapon in the off or left hand, or one that can only be
                // couched, takes no input here.
                if (!IsRanged && (InOffHand || HeldInLeftHand || MountedHands.CouchOnly(this)))
                {
                    // The property is read and its value dropped, so a torch's own reading of the
                    // input still happens.
                    if (this is TorchWeapon) _ = ReadsInputThisFrame;
                    return;
                }
            }

            // Guarding is offered only with a guard-capable weapon that is free. It must not be
            // riding, ranged, attacking, waiting to strike, dual wielding, short of a left hand,
            // busy, throwing, barred by its melee, or in a held use.
            if (player != null && canGuard && !Mounted && !IsRanged && !IsAttacking && _pendingAttackTimer <= 0f && !DualWielding
                && !(NeedsLeftHand && hands != null && hands.LeftOff)
                && !BusyHands
                && !(Wielding != null && Wielding.Throwing)
                && !(this is MeleeWeapon guardingMelee && guardingMelee.BarsGuard)
                && InUse == null)
            {
                player.AllowGuard();
            }

            if (player != null && player.IsGuarding)
            {
                // A quick guard cancels any waiting draw and keeps the weapon out. StepDraw then
                // uses the stiff guard spring to bring it out almost at once.
                if (player.QuickGuardDraw)
                {
                    _drawRequested = false;
                    KeepDrawn();
                }
                else if (IsSheathed && !_drawRequested)
                {
                    // A sheathed weapon is drawn to guard, without attacking.
                    Draw(false);
                }
                else
                {
                    KeepDrawn();
                }
            }

            if (_drawRequested)
            {
                _drawRequestTime += dt;
                // The draw starts as soon as the hands hold the weapon, or after HandsTimeout
                // seconds. Until then nothing else in Update runs.
                if (hands == null || hands.Holds(this) || _drawRequestTime > HandsTimeout) StartDraw();
                return;
            }

            if (Wielding != null && Wielding.Throwing)
            {
                _attackBufferedUntil = 0f;
                _pendingAttackTimer = 0f;
                return;
            }

            if (InUse != null)
            {
                _pendingAttackTimer = 0f;
                _attackBufferedUntil = 0f;
                return;
            }

            if (_pendingAttackTimer > 0f)
            {
                // The pending draw attack counts down with rushed time, and nothing else runs
                // meanwhile.
                _pendingAttackTimer -= dt;
                if (_pendingAttackTimer <= 0f) BeginAttack();
                return;
            }

            // A press during cooldown is kept for 0.25 s. Pressed 0.1 s before the cooldown ends,
            // it fires on the frame it does.
            if (ReadsInputThisFrame && _cooldownTimer > 0f) _attackBufferedUntil = Time.time + 0.25f;
            if (_cooldownTimer > 0f || (!ReadsInputThisFrame && !(Time.time < _attackBufferedUntil))) return;
            _attackBufferedUntil = 0f;

            if (player == null || player.IsRolling) return;
            if (player.Stamina != null && !player.Stamina.CanAct) return;
            // With the left hand off, a weapon that needs it cannot attack once drawn.
            if (NeedsLeftHand && hands != null && hands.LeftOff && IsDrawn) return;
            // Holding attack while sheathed draws with an attack, and the swing comes from the
            // draw delay rather than from this press.
            if (IsSheathed && Held)
            {
                Draw(true);
                return;
            }
            HandleAttackInput(dt);
        }

        /// <summary>
        /// Whether to show the guard pose. The default shows it whenever the wielder guards.
        /// </summary>
        protected virtual bool ShowsGuard => player.IsGuarding;

        private void LateUpdate()
        {
            using (Environment.BuildTimes.Time("Weapon"))
            {
                LateUpdateTimed();
            }
        }

        private void LateUpdateTimed()
        {
            float dt = Time.deltaTime;
            // Step order: aim first, since hand, reach and pose all build on it, then guard and
            // jolts, then the hand, blade, reach and attack springs, then the draw, then the pose.
            StepAim(dt);
            bool guarding = player != null && ShowsGuard && !IsAttacking;
            _guard = Core.Smooth.Damp(_guard, guarding ? 1f : 0f, guardPoseSpeed, dt);
            // Once the guard is nearly down, its side snaps to Side. While it is raised, it eases
            // across, so a flip swings the guard over.
            _guardSide = _guard < 0.01f ? Side : Core.Smooth.Damp(_guardSide, Side, guardSideSpeed, dt);
            // A block is noticed by its newer timestamp, so each block is reacted to once, even if
            // several happen before a frame.
            if (player != null && player.LastBlockTime > _seenBlock)
            {
                _seenBlock = player.LastBlockTime;
                ReactToBlock(player.LastBlockWasParry);
            }
            Core.Spring.Step(ref _joltAngle, ref _joltVelocity, 0f, joltStiffness, joltDamping, dt);
            Core.Spring.Step(ref _joltBlade, ref _joltBladeVelocity, 0f, joltStiffness, joltDamping, dt);
            UpdateSide();
            // Hand, blade, reach and attack steps use rushed time, slowed by up to 35% by hand
            // impairment. Example: full impairment runs them at 0.65 of the frame.
            float stepDt = (dt + _rush) * (1f - 0.35f * Hands);
            StepHand(stepDt);
            StepBlade(stepDt);
            StepReach(stepDt);
            // The attack does not advance while stuck or throwing.
            if (!IsStuck && !(Wielding != null && Wielding.Throwing)) StepAttack(stepDt);
            StepDraw(dt);
            ApplyPose(dt);
            AfterPose();
            // The attack's end time is noted on the frame it stops, for TimeSinceAttackEnded.
            if (_wasAttacking && !IsAttacking) _attackEndedAt = Time.time;
            _wasAttacking = IsAttacking;
        }

        private void ReactToBlock(bool parried)
        {
            // A lucky roll knocks the weapon to its other side instead of jolting it.
            if (UnityEngine.Random.value < (parried ? parryFlipChance : blockFlipChance))
            {
                FlipSideForGuard();
                return;
            }
            if (parried)
            {
                // A parry throws the hand outward on its side, turns the blade half as hard, and
                // drives the reach out.
                _joltVelocity += Side * parryJolt;
                _joltBladeVelocity += Side * parryJolt * 0.5f;
                _reachVelocity += parryThrust;
                return;
            }
            // A block knocks the hand back the other way, twists the blade a random amount either
            // way, and pulls the reach in.
            _joltVelocity -= Side * blockJolt;
            _joltBladeVelocity += UnityEngine.Random.Range(-0.5f, 0.5f) * blockJolt;
            _reachVelocity -= blockRecoil;
        }

        protected virtual void FlipSideForGuard()
        {
            Side = -Side;
        }

        protected void Twitch(float hand, float blade)
        {
            _joltVelocity += hand;
            _joltBladeVelocity += blade;
        }

        protected virtual void Interrupt()
        {
            // Cuts off any attack and any pending draw attack, adds at least a swing's cooldown,
            // and kicks the hand outward.
            IsAttacking = false;
            Windup = 0f;
            _pendingAttackTimer = 0f;
            _drawRequested = false;
            _cooldownTimer = Mathf.Max(_cooldownTimer, swingCooldown);
            _handVelocity += Side * staggerKick;
            ResetAttackState();
        }

        protected float Hands
        {
            get
            {
                // The impairment is fetched once per wielder, and again if it was missing.
                if (_impairedOf != player || _impairment == null)
                {
                    _impairedOf = player;
                    _impairment = player != null ? player.Impairment : null;
                }
                return _impairment != null ? _impairment.Hands : 0f;
            }
        }

        protected virtual bool AimsExact => false;

        private void StepAim(float dt)
        {
            float impaired = Hands;
            // At full hand impairment the aim spring is half as stiff, so the weapon drags further
            // behind.
            float stiffness = (IsAttacking ? attackAimStiffness : aimStiffness) * (1f - 0.5f * impaired);
            float damping = IsAttacking ? attackAimDamping : aimDamping;
            float wander = 0f;
            // Impairment adds a slow, wide wander and a fast, small tremor to the aim, scaled by
            // how impaired the hands are.
            if (impaired > 0.01f && _impairment != null)
                wander = (_impairment.Wander(0.8f, 3f) * 20f + _impairment.Wander(9f, 5f) * 3f) * impaired;
            // The target is unwrapped next to the current angle, so the spring goes the short way
            // round. Example: at 170 aiming at -170 gives a target of 190, 20 degrees on.
            float target = _aimAngle + Mathf.DeltaAngle(_aimAngle, AimAngle() + wander);
            if (AimsExact)
            {
                // An exact-aiming subclass skips the spring and snaps to the aim.
                _aimAngle = target;
                _aimVelocity = 0f;
            }
            else
            {
                Core.Spring.Step(ref _aimAngle, ref _aimVelocity, target, stiffness, damping, dt);
            }
            // Keeps the stored angle within -180 to 180 after the unwrapped step.
            _aimAngle = Mathf.Repeat(_aimAngle + 180f, 360f) - 180f;
        }

        protected virtual void StepHand(float dt)
        {
            Core.Spring.Step(ref _handOffset, ref _handVelocity, HandTarget, holdStiffness, holdDamping, dt);
        }

        protected virtual void StepBlade(float dt)
        {
            // The base blade has no spring: it sits on its target each frame.
            _bladeOffset = BladeTarget;
            _bladeVelocity = 0f;
        }

        protected virtual void StepReach(float dt)
        {
            Core.Spring.Step(ref _reach, ref _reachVelocity, ReachTarget, reachStiffness, reachDamping, dt);
        }

        protected virtual void StepAttack(float dt)
        {
        }

        protected virtual void AfterPose()
        {
        }

        private bool Threatened()
        {
            // With no wielder, or a radius of zero, there is no threat.
            if (player == null || keepOutNear <= 0f) return false;
            if (Time.time < _nextThreatCheck) return _threatened;
            _nextThreatCheck = Time.time + 0.3f;
            _threatened = false;
            Vector2 origin = player.transform.position;
            foreach (Character other in Character.All)
            {
                if (other == null || other == player || !other.IsAlive) continue;
                // Squared distances skip the square root. Dead characters and the wielder
                // themselves never count.
                if (((Vector2)other.transform.position - origin).sqrMagnitude > keepOutNear * keepOutNear) continue;
                // A threat is an NPC targeting the wielder, or anyone whose side starts fights
                // with the wielder's.
                if ((other is NpcBrain brain && brain.Target == player) || Core.Factions.StartsFightsWith(other, player))
                {
                    _threatened = true;
                    break;
                }
            }
            return _threatened;
        }

        private void HearDraw()
        {
            bool isOut = !IsSheathed;
            // The first call with a wielder only records the state, so spawning drawn or sheathed
            // makes no sound.
            if (!_heardKnown || player == null)
            {
                _heardOut = isOut;
                _heardKnown = player != null;
                return;
            }
            if (isOut != _heardOut)
            {
                _heardOut = isOut;
                _drawPending = isOut ? 1 : -1;
            }
            if (_drawPending == 0) return;
            bool scabbarded = !IsRanged && InScabbard;
            // A scabbarded blade sounds 0.2 s before a draw lands, or 0.15 s before a sheathe.
            // Anything else has an unlimited lead and sounds at once.
            float lead = !scabbarded ? float.MaxValue : _drawPending > 0 ? 0.2f : 0.15f;
            // The time left is estimated from the spring's current speed. Example: at 0.5 drawn,
            // moving 5 a second, 0.1 s is left, within the 0.2 lead.
            float arrivesIn = _drawPending > 0
                ? (_drawVelocity > 0.01f ? (1f - _draw) / _drawVelocity : float.MaxValue)
                : (_drawVelocity < -0.01f ? _draw / -_drawVelocity : float.MaxValue);
            // Reaching 97% of the way also triggers the sound, even if the spring slowed before
            // the lead time.
            bool arrived = _drawPending > 0 ? _draw > 0.97f : _draw < 0.03f;
            if (arrivesIn > lead && !arrived) return;
            Audio.GameSounds.At(
                scabbarded ? (_drawPending > 0 ? "World/Weapon/Draw" : "World/Weapon/Sheathe") : "World/Weapon/Haft",
                (Vector2)transform.position, _drawPending > 0 ? 0.9f : 0.75f, 7f, Audio.AudioBus.World);
            _drawPending = 0;
        }

        private bool InScabbard
        {
            get
            {
                // Only swords count as scabbarded, and only those whose object name contains none
                // of these hafted-blade words.
                if (weaponType != Core.Enums.WeaponType.Sword) return false;
                string lower = name.ToLowerInvariant();
                return !lower.Contains("axe") && !lower.Contains("bardiche") && !lower.Contains("halberd") &&
                       !lower.Contains("glaive") && !lower.Contains("scythe") && !lower.Contains("sickle") &&
                       !lower.Contains("billhook") && !lower.Contains("hoe") && !lower.Contains("cleaver") &&
                       !lower.Contains("hatchet") && !lower.Contains("valaska") && !lower.Contains("pick");
            }
        }

        private void StepDraw(float dt)
        {
            // With AutoSheathe off, a drawn weapon's timer stands still, so it stays out.
            if (AutoSheathe || IsSheathed) _timeSinceAttack += dt;
            // A threat nearby resets the timer, so the weapon stays out while anyone is after the
            // wielder.
            if (!IsSheathed && Threatened()) _timeSinceAttack = 0f;
            if (Flourishing) KeepDrawn();
            bool quickGuard = player != null && player.IsGuarding && player.QuickGuardDraw;
            float stiffness = quickGuard ? guardDrawStiffness : sheatheStiffness;
            float damping = quickGuard ? 1f : sheatheDamping;
            // The draw spring aims at 0 or 1 from IsSheathed alone. A quick guard uses a
            // critically damped, very stiff spring.
            Core.Spring.Step(ref _draw, ref _drawVelocity, IsSheathed ? 0f : 1f, stiffness, damping, dt);
            HearDraw();
            // Planting shares the draw spring's settings.
            Core.Spring.Step(ref _plant, ref _plantVelocity, WantsPlant ? 1f : 0f, stiffness, damping, dt);
            SyncFacing();
        }

        private void ApplyPose(float dt)
        {
            Vector2 handDirection = AngleToDirection(WeaponAngle);
            Vector2 drawnPosition = PosedPosition;
            // Presenting only shows while drawn and not attacking. It otherwise eases back to
            // nothing.
            bool presenting = Time.time < _shownUntil && !IsAttacking && !IsSheathed;
            _shown = Mathf.Lerp(_shown, presenting ? _shownTo : 0f, Core.Smooth.Factor(LiftSpeed, dt));
            _shownLift = Vector2.Lerp(_shownLift, _shownLiftTo, Core.Smooth.Factor(16f, dt));
            if (_shown > 0.001f) drawnPosition += _shownLift * _shown;

            Core.Enums.Dir facing = player != null ? player.DrawnDirection : Core.Enums.Dir.Down;
            BackPose back = BackPoseFor(facing);
            float follow = Core.Smooth.Factor(BackPoseSpeed, dt);
            _backOffset = Vector2.Lerp(_backOffset, back.offset, follow);
            // The stow angle eases the short way round, so a facing change never spins it the long
            // way.
            _backAngle += Mathf.DeltaAngle(_backAngle, back.angle) * follow;
            _backScale = Vector2.Lerp(_backScale, back.scale, follow);

            // The swing fades as the weapon draws, and is gone once fully out.
            float swing = StepSwing(dt) * (1f - Mathf.Clamp01(_draw));
            Vector2 stowPosition = StowOrigin + _backOffset;
            float stowAngle = _backAngle + swing;
            if (AtHip)
            {
                // At the hip, the swing turns the weapon about its belt point, not about its own
                // middle. The belt point is worked back from the stow spot, and the swung angle is
                // reapplied from it.
                Vector2 hung = AngleToDirection(_backAngle);
                float toMiddle = HipToMiddle * _backScale.y * _baseScale.y;
                Vector2 belt = stowPosition - hung * toMiddle;
                if (Mounted) MountedHands.Hang(this, ref belt, ref stowAngle);
                stowPosition = belt + AngleToDirection(stowAngle) * toMiddle;
            }

            float lift = Core.Smooth.Factor(LiftSpeed, dt);
            _liftOffset = Vector2.Lerp(_liftOffset, Vector2.zero, lift);
            _liftAngle = Mathf.Lerp(_liftAngle, 0f, lift);
            // Unclamped, so the draw spring's overshoot carries the weapon slightly past the hand
            // and back.
            Vector2 position = Vector2.LerpUnclamped(stowPosition, drawnPosition, _draw) + _liftOffset;
            float angle = stowAngle + Mathf.DeltaAngle(stowAngle, BladeAngle) * _draw + _liftAngle;
            if (_shown > 0.001f && _shownTurns)
                angle += Mathf.DeltaAngle(angle, _shownAngle) * _shown * Mathf.Clamp01(_draw);
            Vector2 scale = Vector2.Lerp(_backScale, Vector2.one, Mathf.Clamp01(_draw));

            BackPose planted = PlantedPoseFor(facing);
            _plantOffset = Vector2.Lerp(_plantOffset, planted.offset, follow);
            _plantAngle += Mathf.DeltaAngle(_plantAngle, planted.angle) * follow;
            _plantScale = Vector2.Lerp(_plantScale, planted.scale, follow);
            // Planting pulls the result toward the spot beside the feet in proportion to the plant
            // spring.
            if (_plant > 0.0001f)
            {
                Vector2 feet = player != null ? player.Drawn : (Vector2)pivot.position;
                position = Vector2.LerpUnclamped(position, feet + _plantOffset, _plant);
                angle += Mathf.DeltaAngle(angle, _plantAngle) * _plant;
                scale = Vector2.Lerp(scale, _plantScale, Mathf.Clamp01(_plant));
            }

            // An active stuck blade may move the weapon after all other blending.
            if (Stuck != null && Stuck.Active) Stuck.Pose(dt, ref position, ref angle);

            if (InWood)
            {
                if (_bitOn != null && _bitTurns)
                {
                    _bitAt = _bitOn.TransformPoint(_bitLocal);
                    Vector3 bitDirection = _bitOn.TransformDirection(_bitDirLocal);
                    _bitAngle = Mathf.Atan2(bitDirection.y, bitDirection.x) * Mathf.Rad2Deg;
                }
                else if (_bitOn != null)
                {
                    _bitAt = (Vector2)_bitOn.position + _bitLocal;
                }
                // Blends from the pose held when bitten over _bitIn seconds. A bite with no blend
                // jumps straight to the bite pose.
                float blend = _bitIn > 0f ? Mathf.Clamp01((Time.time - _bitFromAt) / _bitIn) : 1f;
                position = blend < 1f ? Vector2.Lerp(_bitFrom, _bitAt, blend) : _bitAt;
                angle = blend < 1f ? Mathf.LerpAngle(_bitFromAngle, _bitAngle, blend) : _bitAngle;
                // Refreshed each bitten frame, so after release the weapon eases out over 0.16 s
                // from where it was held.
                _bitFreed = Time.time;
            }
            else if (Time.time < _bitFreed + 0.16f)
            {
                _bitOn = null;
                float freed = (Time.time - _bitFreed) / 0.16f;
                position = Vector2.Lerp(_bitAt, position, freed);
                angle = Mathf.LerpAngle(_bitAngle, angle, freed);
            }

            // The sprite's own blade angle is taken off, so the blade points along the computed
            // angle.
            transform.SetPositionAndRotation(new Vector3(position.x, position.y, transform.position.z),
                Quaternion.Euler(0f, 0f, angle - spriteBladeAngle));
            transform.localScale = new Vector3(_baseScale.x * scale.x, _baseScale.y * scale.y, _baseScale.z);

            // A planted weapon goes behind when the body faces up and in front otherwise. A mostly
            // stowed one uses the stow order, and a drawn one the hand direction.
            if (_plant > 0.5f)
                SortingOrder = facing == Core.Enums.Dir.Up ? sortingOrderBehind : sortingOrderInFront;
            else
                SortingOrder = _draw < 0.5f ? StowSorting(facing)
                    : DrawnBehind(handDirection) ? sortingOrderBehind : sortingOrderInFront;
            ApplySorting(SortingOrder);
            PoseScabbard(facing, stowAngle, stowPosition);
        }

        protected virtual bool DrawnBehind(Vector2 handDirection)
        {
            // A hand pointing above the pivot puts the weapon behind the body.
            return handDirection.y > 0f;
        }

        protected virtual void ApplySorting(int order)
        {
            // Negative orders go to -2 or lower. Example: -1 becomes -2.
            if (order < 0) order = Mathf.Min(order, -2);
            if (weaponSprite != null) weaponSprite.sortingOrder = order;
        }

        private BackPose BackPoseFor(Core.Enums.Dir facing)
        {
            // At the hip the pose is built from the belt, not read from the four back poses.
            if (AtHip) return HipPose(facing);
            bool mirror = MirroredOnBack(facing);
            BackPose pose;
            switch (facing)
            {
                case Core.Enums.Dir.Up: pose = sheathedUp; break;
                case Core.Enums.Dir.Left: pose = sheathedLeft; break;
                case Core.Enums.Dir.Right: pose = sheathedRight; break;
                default: pose = sheathedDown; break;
            }
            BackPose result = Mirrored(mirror, pose);
            // Only the scale is shrunk by the stow size. The offset stays as set.
            result.scale *= stowSize;
            return result;
        }

        private BackPose PlantedPoseFor(Core.Enums.Dir facing)
        {
            // The planted pose mirrors in the off hand only.
            bool mirror = InOffHand;
            BackPose pose;
            switch (facing)
            {
                case Core.Enums.Dir.Up: pose = plantedUp; break;
                case Core.Enums.Dir.Left: pose = plantedLeft; break;
                case Core.Enums.Dir.Right: pose = plantedRight; break;
                default: pose = plantedDown; break;
            }
            return Mirrored(mirror, pose);
        }

        protected virtual bool MirroredOnBack(Core.Enums.Dir facing)
        {
            // By default, carrying on the mirror side changes only the front and back views; side
            // views stay as set.
            return CarriedMirrored && (facing == Core.Enums.Dir.Up || facing == Core.Enums.Dir.Down);
        }

        private BackPose Mirrored(bool mirror, BackPose pose)
        {
            if (!mirror) return pose;
            // The x offset is flipped and the angle reflected across the vertical. Example: -60
            // becomes 240. The length is flipped only for a sprite pointing right, so its art is
            // mirrored too.
            return new BackPose
            {
                offset = new Vector2(-pose.offset.x, pose.offset.y),
                angle = 180f - pose.angle,
                scale = new Vector2(pose.scale.x, spriteBladeAngle == 0f ? -pose.scale.y : pose.scale.y)
            };
        }

        public void Draw(bool attack = true)
        {
            _drawAttack = attack;
            // Hands that are not attached yet turn the draw into a request that Update fulfils
            // later. The body is turned already.
            if (hands != null && !hands.IsAttached)
            {
                _drawRequested = true;
                _drawRequestTime = 0f;
                SyncFacing();
                return;
            }
            StartDraw();
        }

        private void StartDraw()
        {
            _drawRequested = false;
            // Restarting the timer is what draws the weapon. The draw spring follows in StepDraw.
            _timeSinceAttack = 0f;
            SyncFacing();
            // A draw without an attack ends here.
            if (!_drawAttack) return;
            if (drawDelay <= 0f)
            {
                BeginAttack();
                return;
            }
            _pendingAttackTimer = drawDelay;
        }

        public virtual void Bounce()
        {
        }

        protected virtual void UpdateSide()
        {
        }

        protected void MirrorPose()
        {
            // Negates the hand and blade springs together, so a side change mirrors the pose with
            // its motion.
            _handOffset = -_handOffset;
            _handVelocity = -_handVelocity;
            _bladeOffset = -_bladeOffset;
            _bladeVelocity = -_bladeVelocity;
        }

        protected virtual void ResetAttackState()
        {
        }

        public bool Riposting { get; protected set; }

        protected float LastStrikeCost { get; private set; }

        protected bool Rethrowing { get; set; }

        protected virtual bool TakeFreeBlow()
        {
            return false;
        }

        protected virtual float StrikeCost => 1f;

        protected float TiredPenalty { get; private set; }

        protected void StartAttack(float cooldown)
        {
            // Each blow gets a new id, which FreshBlow can also bump.
            Windup = 0f;
            AttackId++;
            if (!IsRanged && IsWeapon && !Rethrowing) Brawler.Maybe(player);
            // A free blow, as the subclass decides, costs no stamina. Rethrows keep the previous
            // decision.
            if (!Rethrowing) Riposting = TakeFreeBlow();
            // Example: staminaCost 12 at StrikeCost 1 while dual wielding costs 12 x 1.3 = 15.6,
            // before the stamina's own dual factor.
            float cost = Riposting ? 0f : staminaCost * StrikeCost * (DualWielding ? dualStaminaCost : 1f);
            bool hasStamina = player != null && player.Stamina != null;
            if (DualWielding && cost > 0f && hasStamina) cost *= player.Stamina.DualString();
            TiredPenalty = 0f;
            // The penalty only applies when stamina is finite and too short to pay. It grows from
            // half of tiredDelay to all of it as stamina runs out.
            if (hasStamina && !player.Stamina.infinite && cost > 0f && player.Stamina.Current < cost)
                TiredPenalty = tiredDelay * (0.5f + 0.5f * (1f - Mathf.Clamp01(player.Stamina.Current / cost)));
            float before = hasStamina ? player.Stamina.Current : 0f;
            if (hasStamina) player.Stamina.Spend(cost);
            // Records what was actually spent, which can be less than the cost when stamina was
            // short.
            LastStrikeCost = hasStamina ? Mathf.Max(0f, before - player.Stamina.Current) : 0f;
            // Dual wielding slows the cooldown by 1.3 on top of the tired penalty.
            if (DualWielding) cooldown *= 1.3f;
            _cooldownTimer = cooldown + TiredPenalty;
            _timeSinceAttack = 0f;
            SyncFacing();
        }

        protected void ShoveBody(Vector2 direction, float strength)
        {
            // Only parts gathered by the last ResetPose are shoved, and destroyed ones are
            // skipped.
            foreach (BodyPartSway part in _bodyParts)
            {
                if (part != null) part.AddImpulse(direction, strength);
            }
        }

        protected float FacingImpulse
        {
            get
            {
                // Uses the wielder's last direction, not the drawn one.
                bool vertical = player != null &&
                                (player.LastDirection == Core.Enums.Dir.Up || player.LastDirection == Core.Enums.Dir.Down);
                return vertical ? bodyImpulse * verticalImpulseScale : bodyImpulse;
            }
        }

        private void SyncFacing()
        {
            if (player == null) return;
            // Riding never turns the body, and the flag is dropped without clearing an override.
            if (Mounted)
            {
                _turnedBody = false;
                return;
            }
            // In a combat stance the body faces the aim. Weapons that do not turn the body skip
            // this.
            if (InCombatStance && TurnsBody)
            {
                player.SetFacingOverride(AimDirection);
                _turnedBody = true;
                return;
            }
            // The override is cleared once, the first time the stance ends.
            if (_turnedBody)
            {
                player.ClearFacingOverride();
                _turnedBody = false;
            }
        }

        protected virtual float AimAngle()
        {
            if (player == null) return _aimAngle;
            Vector2 toAim = AimAt - (Vector2)pivot.position;
            // An aim point almost on the pivot keeps the previous angle rather than taking an
            // undefined direction.
            if (toAim.sqrMagnitude < 0.0001f) return _aimAngle;
            return Mathf.Atan2(toAim.y, toAim.x) * Mathf.Rad2Deg;
        }

        protected virtual Vector2 AimAt => player.AimPoint;

        protected static Vector2 AngleToDirection(float degrees)
        {
            // Degrees to a unit vector: 0 is right and 90 is up.
            float radians = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }

        /// <summary>
        /// An inspector button that mirrors the sprite and the x of both grips and the pickup
        /// capsule's offset, for setting up a new weapon by hand.
        /// </summary>
        [ButtonMethod(ButtonMethodDrawOrder.AfterInspector)]
        [Tooltip("Flips the sprite, grips and pickup-collider. Use only for speed of curation (fancyass word, making new weapons).")]
        protected void EditorFlip()
        {
            if (weaponSprite) weaponSprite.flipX = !weaponSprite.flipX;
            if (mainGrip) mainGrip.transform.localPosition = MyVectors.InvertX(mainGrip.transform.localPosition);
            if (offGrip) offGrip.transform.localPosition = MyVectors.InvertX(offGrip.transform.localPosition);
            CapsuleCollider2D pickup = GetComponent<CapsuleCollider2D>();
            if (pickup) pickup.offset = MyVectors.InvertX(pickup.offset);
        }
    }
}
