/*
 * Decides what each touch of a weapon's trigger hitbox does, for a held swing, a thrown weapon or
 * an arrow. Update turns damage on from the weapon's edge state and linecasts the blade's path
 * between frames, FixedUpdate strikes whatever overlaps, and OnTriggerEnter2D handles bodies,
 * breakables and solid bounces. These paths meet in Strike, which filters by standing height,
 * walls, reach and network route, then works through shields, guards, dodges and finally the body
 * blow. Networked blows are packed as HitClaims by Claim, Build and ArrowClaim and replayed by
 * Resolve on the deciding machine. Per-swing sets keyed on the weapon's AttackId keep a target, a
 * board or a rim or hole roll from counting twice in one swing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Core.Enums;
using MyBox;
using RP.Sharpening;
using RP.Skills;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Environment;
using Random = UnityEngine.Random;
using Audio;
using Camera;
using RP.Skills.Glue;

namespace Player
{
    /// <summary>
    /// The required collider is the hitbox. Awake forces it to be a trigger, so touches arrive
    /// through OnTriggerEnter2D and Overlap instead of as physical collisions.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class WeaponDamage : MonoBehaviour
    {
        /// <summary>Raised whenever a hit is landed, with the victim's attacker.</summary>
        public static event Action<WeaponDamage, Character, Character, Hurtbox> LandedOn;

        /// <summary>
        /// Base of DamageToDeal, which multiplies it by the throw, speed, stats, blow weight,
        /// running, strike power and edge factors. A couched lance uses at least 26, whatever this
        /// is set to.
        /// </summary>
        [Tooltip("Damage one hit takes off.")]
        public float damage = 25;

        /// <summary>
        /// Strike multiplies this by RunningPower and the speed scale. StrikeBoard multiplies it by
        /// the grip's power and compares the result to KnocksOver (55), so at 25 a power of 2.2 or
        /// more knocks a planted board over.
        /// </summary>
        [Tooltip("How much one hit wears down the target's poise. Heavy weapons break a stance in fewer blows.")]
        public float poiseDamage = 25f;

        /// <summary>
        /// Passed as the range of every sound this class spawns and of every CombatSounds call it
        /// makes.
        /// </summary>
        [Tooltip(
            "How far a landed blow carries. The camera sees about nine units either side, so this much reaches just past the edge of the screen and no further.")]
        public float soundRange = 10f;

        /// <summary>
        /// Read only in OnTriggerEnter2D, after damagables and breakables have already been
        /// handled, so it never stops a hit on either.
        /// </summary>
        [Tooltip("Off = solid objects do not stop the swing. It passes straight through them and only ever lands on damagables.")]
        public bool bounceOffSolids = true;

        /// <summary>
        /// Tested as a bit mask against the collider's layer. The default ~0 has every bit set, so
        /// every layer counts until layers are removed.
        /// </summary>
        [Tooltip(
            "What the swing can bounce off. Leave out the layer weapons lie on, or dropped ones stop your attacks.")]
        public LayerMask bounceLayers = ~0;

        /// <summary>
        /// WoundLeft and MixLeft both read this. When it is off, both return what the Wound field
        /// below gives.
        /// </summary>
        [Tooltip("Works out the wound its blows leave from the weapon: a sword cuts, a spear stabs, an arrow is an arrow, anything else bruises and breaks. Off, it leaves the Wound below.")]
        public bool woundFromWeapon = true;

        /// <summary>
        /// Used only while woundFromWeapon is off.
        /// </summary>
        public WoundKind wound = WoundKind.Blunt;

        /// <summary>
        /// OpenWith rolls this only for a Cut wound on the torso whose force tops 0.7. Force is the
        /// dealt damage over 30, so the blow needs more than 21 damage.
        /// </summary>
        [Tooltip("Chance a heavy cut across the belly spills the guts. Twice as likely on the blow that kills.")]
        [Range(0f, 1f)]
        public float spillsGuts = 0.2f;

        /// <summary>
        /// OpenWith rolls this only for a Blunt wound to the head of a body already dead after the
        /// blow, with force over 0.6, which means more than 18 damage.
        /// </summary>
        [Tooltip("Chance a heavy crushing blow that kills bursts the head.")]
        [Range(0f, 1f)]
        public float burstsHeads = 0.1f;

        /// <summary>
        /// Added to the weapon's Reach to give the slack that FixedUpdate and SweepBlade pass to
        /// Strike's AtDepth checks, and that TrackGrass passes to the grass.
        /// </summary>
        [Tooltip(
            "How far up or down the ground from the wielder's feet a swing reaches past the weapon's own length and the target's thickness. A body further off than that only lines up on screen, and the blade passes it by.")]
        [Min(0)]
        public float depthReach = 0.15f;

        /// <summary>
        /// Turning this off makes TrackMark drop any mark in progress and stop.
        /// </summary>
        [Header("Marks")]
        [Tooltip("A swing through a wall or a trunk leaves a gash where the tip went through.")]
        public bool marksWalls = true;

        /// <summary>
        /// Passed to SlashMark.Begin each time a new gash starts.
        /// </summary>
        [Tooltip("Seconds a gash lasts before it has faded away. Off the screen it goes at once.")]
        [Min(0.1f)]
        public float markLifetime = 30f;

        /// <summary>
        /// TrackMark adds this to the wielder's standingHeight to get the highest point above the
        /// ground line that WallAt searches.
        /// </summary>
        [Tooltip(
            "Highest a swing reaches above the ground - a little over the wielder's head. A tip drawn higher up the screen is reaching further back, not up, so a roof overhead is out of reach.")]
        [Min(0.1f)]
        public float highestReach = 1.4f;

        /// <summary>
        /// Fetched in Awake, or lazily by SetDamaging if Awake has not run yet.
        /// </summary>
        private Collider2D _hitbox;
        /// <summary>
        /// The weapon found up the hierarchy. Null for a bare hitbox, which then counts as in
        /// flight when it has a parent Rigidbody2D (see Flight).
        /// </summary>
        private ProceduralWeapon _weapon;
        /// <summary>
        /// Set only by BeginThrow, and read as the flight body while IsThrown is true.
        /// </summary>
        private Rigidbody2D _body;
        /// <summary>
        /// Present when this sits on an arrow. Most held-swing logic checks it and stands aside.
        /// </summary>
        private Arrow _arrow;

        /// <summary>
        /// Throw multiplier from BeginThrow, clamped to zero or more and put back to 1 by EndThrow.
        /// </summary>
        private float _damageScale = 1f;
        /// <summary>
        /// Set by ScaleBySpeed and kept until the next call. It scales damage and poise alike.
        /// </summary>
        private float _speedScale = 1f;
        /// <summary>
        /// Targets struck in the current swing. ClaimHit adds to it; NewSwing and BeginThrow clear
        /// it.
        /// </summary>
        private readonly HashSet<Damagable> _hitThisSwing = new();
        private readonly HashSet<Shield> _boardsThisSwing = new();
        /// <summary>
        /// Starts at -1, which no AttackId matches, so the first NewSwing always clears the sets.
        /// </summary>
        private int _swingId = -1;
        /// <summary>
        /// The AttackId that the current mark belongs to. A new id forces a new mark.
        /// </summary>
        private int _markSwing = -1;

        /// <summary>
        /// Changed only through SetDamaging, which keeps it false while Spent is set.
        /// </summary>
        [HideInInspector] public bool isDamaging;
        /// <summary>
        /// Invoked only when Strike lands a blow on a living body.
        /// </summary>
        public UnityEvent onDamage;

        /// <summary>
        /// The Header belongs to parriedCost below. Guarded spends parriedCost from the attacker's
        /// stamina when a held melee swing is parried, and also passes it to ToAttacker.
        /// </summary>
        [Header("Master Strikes")]

        [Tooltip("Stamina a swing that gets parried costs whoever threw it, on top of the swing.")]
        public float parriedCost = 20f;

        /// <summary>
        /// Multiplies the scale in Strike and Claim, and in Build through BlowFacts; CapStack then
        /// applies the cap.
        /// </summary>
        [Tooltip("How much harder a master strike lands.")]
        public float masterDamage = 1.6f;

        /// <summary>
        /// Divided by StackPower in CapStack, because RunningPower already multiplies DamageToDeal.
        /// Head 1.6 × master 1.6 = 2.56; with a running power of 1.2 the cap is 2.4 / 1.2 = 2.0,
        /// and 2.0 × 1.2 brings the total back to 2.4.
        /// </summary>
        [Tooltip("The most a blow's multipliers together may make of it - the part struck (the head x1.6), a master strike, a running blow, a charge. A head hit stays deadly, but a master riposte to the head is not 3-4 blows in one.")]
        [Min(1f)]
        public float maxStack = 2.4f;

        /// <summary>
        /// TooClose lerps from this up to 1 across the weapon's inner reach.
        /// </summary>
        [Tooltip("What a blow from well inside the weapon's reach - the haft, the hilt - still does, against a full one.")]
        [Range(0f, 1f)]
        public float tooCloseDamage = 0.35f;

        [Tooltip("Fired when the swing is stopped by something solid.")]
        public UnityEvent onBounce;

        /// <summary>
        /// PlayHitSound's last fallback. The first entry whose material matches is the one played.
        /// </summary>
        public HitSound[] hitSounds;

        [Tooltip("Played when the swing is stopped by something solid.")]
        public AudioResource bounceSound;

        /// <summary>
        /// Scales damage through AttackerStats.GetDamageMultiplier and is passed on with every
        /// Damage call and claim.
        /// </summary>
        [Tooltip(
            "Type of damage weapon inflicts, is later scaled by targets resistance to set type. True has no resistance.")]
        public DamageType damageType;

        /// <summary>
        /// Set by BeginThrow. Attacker falls back to it whenever the weapon has no player, and
        /// always uses it for arrows.
        /// </summary>
        [HideInInspector] public Character owner;

        /// <summary>
        /// Spawned once, when a new gash starts in TrackMark. Continuing along the same wall plays
        /// no sound.
        /// </summary>
        [Tooltip("Played where the blade bites into a wall or a trunk, once for each gash.")]
        public AudioResource scrapeSound;

        /// <summary>Lets something else play the hit sound; returns true when it did.</summary>
        public Func<HitMaterial, bool> OwnHitSound;

        /// <summary>
        /// The attacker that _attackerStats was looked up for. A change of attacker triggers a new
        /// lookup.
        /// </summary>
        private Character _cachedAttacker;
        private CharacterStats _attackerStats;

        /// <summary>
        /// Hilt and tip from the previous frame. _grassing false means there is no previous frame
        /// yet, so the grass is not swept from a stale position.
        /// </summary>
        private Vector2 _grassHilt;
        private Vector2 _grassTip;
        private bool _grassing;

        /// <summary>
        /// The same previous-frame pair for SweepBlade. It is reset whenever the blade stops
        /// damaging, so a new swing does not sweep from where the last one ended.
        /// </summary>
        private Vector2 _sweptHilt;
        private Vector2 _sweptTip;
        private bool _swept;

        /// <summary>
        /// Tip velocity in units per second. HitDirection and OpenWith trust it only above a
        /// squared magnitude of 4, that is faster than 2 units a second.
        /// </summary>
        private Vector2 _sweep;
        private Vector2 _sweepTip;

        /// <summary>
        /// The gash being drawn. It is cleared on a new swing, on a different wall or when the tip
        /// leaves the wall.
        /// </summary>
        private SlashMark _mark;
        /// <summary>
        /// The tip at the last mark point, which ImpactEffects.Along uses as the start of a
        /// segment.
        /// </summary>
        private Vector2 _lastTip;

        /// <summary>How far apart in standing height two bodies may be and still reach one another.</summary>
        private const float HeightReach = 1f;

        /// <summary>Poise a blow needs to knock a planted board over.</summary>
        private const float KnocksOver = 55f;

        /// <summary>
        /// Rolled rim results per shield for the swing _rimSwingId, so a shield touched on several
        /// frames rolls once.
        /// </summary>
        private readonly Dictionary<Shield, bool> _pastTheRim = new();
        private int _rimSwingId = -1;
        /// <summary>
        /// The same cache for holes, keyed on _holeSwingId.
        /// </summary>
        private readonly Dictionary<Shield, bool> _throughHole = new();
        private int _holeSwingId = -1;

        /// <summary>
        /// Static scratch buffers shared by every instance. Overlap and Linecast fill at most 16
        /// results each, and anything beyond that in one query is not seen.
        /// </summary>
        private static readonly Collider2D[] Overlaps = new Collider2D[16];
        private static readonly RaycastHit2D[] SweepHits = new RaycastHit2D[16];
        /// <summary>
        /// Distinct colliders gathered across all linecast steps of one SweepBlade call, so a body
        /// crossed by several steps is struck once.
        /// </summary>
        private static readonly List<Collider2D> SweepMet = new();

        /// <summary>
        /// While true, SetDamaging cannot turn damage on.
        /// </summary>
        public bool Spent { get; set; }

        /// <summary>
        /// Precedence: a fixed wound, then the arrow's mix, then a live couch, then the weapon's
        /// own mix, then one built from WoundLeft.
        /// </summary>
        private DamageMix MixLeft
        {
            get
            {
                if (!woundFromWeapon) return DamageMix.Of(wound);
                if (_arrow) return _arrow.Mix;
                // Plate shifts the couched share. With _couchPlate 0 this is (0, 1, 0, pierce);
                // with 1 it is (0, 0.5, 0.5, pierce). _couchPlate is set by Couching, so Strike
                // calls Couching before Damage reads this mix.
                if (CouchLive) return new DamageMix(0f, 1f - 0.5f * _couchPlate, 0.5f * _couchPlate,
                    _weapon.armorPierce);
                return _weapon ? _weapon.Mix : DamageMix.Of(WoundLeft);
            }
        }

        /// <summary>
        /// Follows the same order as MixLeft: a fixed wound, an arrow, a couched lance counting as
        /// a stab, then the weapon's wound type, or the default when there is no weapon.
        /// </summary>
        private WoundKind WoundLeft
        {
            get
            {
                if (!woundFromWeapon) return wound;
                if (_arrow) return WoundKind.Arrow;
                if (CouchLive) return WoundKind.Stab;
                return Wounds.KindFor(_weapon ? _weapon.WoundType : default);
            }
        }

        /// <summary>
        /// Set by BeginThrow and cleared by EndThrow, including when KnockDown ends a throw.
        /// </summary>
        public bool IsThrown { get; private set; }

        /// <summary>Set during a blow to take it past the targets guards.</summary>
        public bool PastGuards { get; set; }

        /// <summary>The person whose swing this is. A thrown weapon credits whoever threw it.</summary>
        public Character Attacker
        {
            // An arrow always credits owner, even when a weapon with a player sits above it.
            get
            {
                if (_arrow == null && _weapon != null && _weapon.player != null) return _weapon.player;
                return owner;
            }
        }

        /// <summary>The attacker's stats component, looked up once per attacker rather than every Strike.</summary>
        private CharacterStats AttackerStats
        {
            // Searches children first, then parents, inactive objects included. The lookup repeats
            // when the attacker changes or the cached component has been destroyed.
            get
            {
                if (!Attacker) return null;
                if (Attacker != _cachedAttacker || !_attackerStats)
                {
                    _cachedAttacker = Attacker;
                    _attackerStats = Attacker.GetComponentInChildren<CharacterStats>(true);
                    if (!_attackerStats) _attackerStats = Attacker.GetComponentInParent<CharacterStats>(true);
                }

                return _attackerStats;
            }
        }

        /// <summary>
        /// Caches the hitbox, the weapon in the parents and any arrow on this object, then makes
        /// the hitbox a trigger.
        /// </summary>
        private void Awake()
        {
            _hitbox = GetComponent<Collider2D>();
            _weapon = GetComponentInParent<ProceduralWeapon>(true);
            _arrow = GetComponent<Arrow>();
            _hitbox.isTrigger = true;
        }

        /// <summary>
        /// Sweeps for anything already inside the hitbox and strikes it, shields first.
        /// </summary>
        private void FixedUpdate()
        {
            // Arrows never strike from here. A disabled hitbox means damage is off, because
            // SetDamaging mirrors isDamaging onto it.
            if (!isDamaging || _arrow != null || _hitbox == null || !_hitbox.enabled) return;
            var attacker = Attacker;
            // A null ground line makes Strike skip its depth checks. Throws and attackerless blows
            // are therefore not limited to the wielder's ground band.
            var groundY = IsThrown || attacker == null ? (float?)null : attacker.GroundY;
            var slack = depthReach + (_weapon != null ? _weapon.Reach : 0f);

            // Shields are struck in a first pass and bodies in a second. A shield therefore takes
            // its turn, and can claim the blow, before the body behind it in the same physics
            // step.
            int overlaps = _hitbox.Overlap(Hurtbox.Filter, Overlaps);
            for (int i = 0; i < overlaps; i++)
                if (Shield.Of(Overlaps[i])) Strike(Overlaps[i], groundY, slack);
            for (int i = 0; i < overlaps; i++)
                if (!Shield.Of(Overlaps[i])) Strike(Overlaps[i], groundY, slack);
        }

        public Collider2D Hitbox => _hitbox;
        public ProceduralWeapon Weapon => _weapon;

        /// <summary>Every live one, so an incoming swing can be weighed without searching the scene for it.</summary>
        public static readonly List<WeaponDamage> All = new();

        /// <summary>
        /// Registers in All and starts with the hitbox off. Update turns it back on when the
        /// weapon's edge goes live.
        /// </summary>
        private void OnEnable()
        {
            All.Add(this);
            SetDamaging(false);
        }

        /// <summary>
        /// Leaves All and turns the hitbox off, so a disabled weapon keeps no active collider.
        /// </summary>
        private void OnDisable()
        {
            All.Remove(this);
            SetDamaging(false);
        }

        /// <summary>
        /// Damage state is set before the sweeps so they use this frame's value. The tip is zero
        /// for arrows and bare hitboxes, and every tracker returns early in those cases, so that
        /// zero is never used.
        /// </summary>
        private void Update()
        {
            // Throws and arrows keep the state that BeginThrow and EndThrow gave them. Only a held
            // weapon follows EdgeLive or a couched lance.
            if (_weapon != null && !IsThrown && _arrow == null) SetDamaging(_weapon.EdgeLive || _weapon.Couched);

            var tip = _weapon != null && _arrow == null ? _weapon.BladeTip : default;
            SweepBlade(tip);
            TrackSweep(tip);
            TrackMark(tip);
            TrackGrass(tip);
        }

        /// <summary>
        /// The blade brushes the grass it passes through; a cutting blow cuts it.
        /// </summary>
        private void TrackGrass(Vector2 tip)
        {
            // The grass needs two frames of blade positions. The first live frame only records
            // hilt and tip; later frames sweep from the recorded pair to the current one.
            var attacker = _weapon != null ? _weapon.player : null;
            // Riding swings and anything but a held player weapon reset the record, so the next
            // live frame starts fresh.
            if (!isDamaging || IsThrown || _arrow != null || attacker == null || attacker.Mounted)
            {
                _grassing = false;
                return;
            }

            var hilt = (Vector2)_weapon.transform.position;
            if (_grassing)
            {
                // Only a Cut wound cuts the grass; any other wound brushes it.
                var cutting = WoundLeft == WoundKind.Cut;
                Environment.Grass.Swing(_grassHilt, _grassTip, hilt, tip, attacker.GroundY,
                    _weapon.Reach + depthReach, cutting);
            }

            _grassHilt = hilt;
            _grassTip = tip;
            _grassing = true;
        }

        /// <summary>
        /// Checks the ground between where the blade was last frame and where it is now, and strikes what was
        /// crossed, once each, that same frame.
        /// </summary>
        private void SweepBlade(Vector2 tip)
        {
            // A fast swing can skip past a body between frames. This linecasts a fan of
            // interpolated blades from last frame's hilt and tip to this frame's, and strikes each
            // collider crossed, once.
            var attacker = Attacker;
            if (!isDamaging || IsThrown || _arrow != null || _weapon == null || attacker == null || _hitbox == null ||
                !_hitbox.enabled)
            {
                _swept = false;
                return;
            }

            var hilt = (Vector2)_weapon.transform.position;
            Vector2 priorHilt;
            Vector2 priorTip;
            if (_swept)
            {
                priorHilt = _sweptHilt;
                priorTip = _sweptTip;
            }
            else
            {
                // On the first live frame the prior pose is the current one, so every step casts
                // the current blade.
                priorHilt = hilt;
                priorTip = tip;
            }

            _sweptHilt = hilt;
            _sweptTip = tip;
            _swept = true;

            // One step per 0.08 units of tip travel, between 1 and 12. A tip that moved 0.5 gives
            // ceil(6.25) = 7 steps; a move of 2.0 would give 25 and is held at 12.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(priorTip, tip) / 0.08f), 1, 12);
            var filter = Hurtbox.Filter;
            SweepMet.Clear();
            // Steps start at 1 because the prior pose was already cast as the last step of the
            // previous frame.
            for (int s = 1; s <= steps; s++)
            {
                float along = s / (float)steps;
                var from = Vector2.Lerp(priorHilt, hilt, along);
                var to = Vector2.Lerp(priorTip, tip, along);
                int crossed = Physics2D.Linecast(from, to, filter, SweepHits);
                for (int i = 0; i < crossed; i++)
                {
                    var seen = SweepHits[i].collider;
                    // Skips nulls, colliders already gathered and anything the attacker owns, such
                    // as their own body parts.
                    if (seen != null && !SweepMet.Contains(seen) && !attacker.Owns(seen.transform)) SweepMet.Add(seen);
                }
            }

            if (SweepMet.Count == 0) return;

            var groundY = attacker.GroundY;
            var slack = depthReach + _weapon.Reach;
            // Shields go first, as in FixedUpdate, so a board can take the blow before the body
            // behind it.
            for (int i = 0; i < SweepMet.Count; i++)
                if (Shield.Of(SweepMet[i])) Strike(SweepMet[i], groundY, slack);
            // Bodies stop being struck as soon as a strike leaves the weapon no longer damaging.
            for (int i = 0; i < SweepMet.Count && isDamaging; i++)
                if (!Shield.Of(SweepMet[i])) Strike(SweepMet[i], groundY, slack);
        }

        /// <summary>
        /// How fast the tip swings, measured over the whole frame.
        /// </summary>
        private void TrackSweep(Vector2 tip)
        {
            // Skipped when deltaTime is zero, such as while paused, which avoids a division by
            // zero and keeps the last velocity.
            if (_weapon == null || _arrow != null || Time.deltaTime <= 0f) return;
            _sweep = (tip - _sweepTip) / Time.deltaTime;
            _sweepTip = tip;
        }

        /// <summary>
        /// Every volume the column under the tip passes through.
        /// </summary>
        private static readonly List<WorldLight.HeightVolume> Column = new();

        /// <summary>
        /// Leaves a gash where the tip cuts through a wall or a trunk, one mark per swing and wall.
        /// </summary>
        private void TrackMark(Vector2 tip)
        {
            // Only a held player swing leaves marks; every other case drops any mark in progress.
            var attacker = _weapon != null ? _weapon.player : null;
            if (!marksWalls || !isDamaging || IsThrown || _arrow != null || attacker == null)
            {
                _mark = null;
                return;
            }

            // A new AttackId starts a fresh gash, even in the same wall.
            if (_weapon.AttackId != _markSwing)
            {
                _markSwing = _weapon.AttackId;
                _mark = null;
            }

            // The highest point searched is highestReach above the wielder's standing height.
            var wall = WallAt(tip, attacker.GroundY, _weapon.Reach, highestReach + attacker.standingHeight,
                out var ground);
            if (wall == null)
            {
                _mark = null;
                return;
            }

            // Points from the tip back toward the wielder and is used as the direction of the
            // impact effects.
            var swing = (Vector2)attacker.transform.position - tip;
            float height = tip.y - ground.y;
            // Entering a new wall starts a mark and plays the bite effect and scrape once. Staying
            // in the same wall only extends the mark, drawing effects along the segment from the
            // last tip.
            if (_mark == null || _mark.Wall != wall)
            {
                _mark = SlashMark.Begin(wall, ground, markLifetime);
                ImpactEffects.Hit(wall.material, tip, swing, 1f, height);
                if (scrapeSound != null)
                    AudioManager.SpawnSound(scrapeSound, tip, true, soundRange, 1f, true, 0.9f, 1.1f, 1f, false,
                        true, null, 1f, AudioBus.Combat, false, false);
            }
            else
            {
                ImpactEffects.Along(wall.material, _lastTip, tip, swing, height);
            }

            _mark.Add(tip);
            _lastTip = tip;
        }

        /// <summary>
        /// The solid volume the tip is in, and the ground line under it, searched up and down from the
        /// wielder's feet within the weapon's reach.
        /// </summary>
        private static WorldLight.HeightVolume WallAt(Vector2 screen, float feetY, float reach, float highest,
            out Vector2 ground)
        {
            // Limits the search to a vertical window around the tip. With feet at 0, reach 1, tip
            // y at -0.5 and highest 1.4: top = max(-1, -1.9) - 0.01 = -1.01 and bottom = min(1,
            // -0.5) + 0.01 = -0.49. An empty window returns at once.
            ground = default;
            float top = Mathf.Max(feetY - reach, screen.y - highest) - 0.01f;
            float bottom = Mathf.Min(feetY + reach, screen.y) + 0.01f;
            if (top > bottom) return null;

            // A cheap first pass: if nothing in the column counts for hits, or every volume there
            // belongs to a body, the step-by-step search below is skipped.
            WorldLight.HeightVolume.Near(new Vector2(screen.x, top), new Vector2(screen.x, bottom), Column);
            bool any = false;
            foreach (var v in Column)
                if (!v.ignoredByHits && !v.OnBody)
                {
                    any = true;
                    break;
                }

            if (!any) return null;

            // Tries ground lines outward from the feet in steps of 0.05: at the feet, then 0.05
            // one way, 0.05 the other, 0.10 one way, and so on. The first solid volume found wins.
            for (float fall = 0f; fall <= reach; fall += 0.05f)
            for (int sign = 1; sign >= -1; sign -= 2)
            {
                // At zero distance both signs give the same line, so the second is skipped.
                if (fall == 0f && sign < 0) continue;
                float down = feetY + sign * fall;
                float above = screen.y - down;
                // A ground line above the tip, or more than highest below it, cannot carry this
                // tip.
                if (above < 0f || above > highest) continue;
                ground = new Vector2(screen.x, down);
                var volume = WorldLight.HeightVolume.SolidAtAny(ground, above);
                if (volume != null) return volume;
            }

            ground = default;
            return null;
        }

        /// <summary>
        /// Starts a swing from a throw, driven by the arc instead of the attack animation.
        /// </summary>
        public void BeginThrow(Character thrower, float damageMultiplier)
        {
            // Starts a throw as a fresh swing. The hit set is cleared and the swing id put back to
            // -1, so NewSwing clears again on the first touch. A negative multiplier becomes zero.
            owner = thrower;
            IsThrown = true;
            _body = GetComponentInParent<Rigidbody2D>();
            _damageScale = Mathf.Max(0f, damageMultiplier);
            _hitThisSwing.Clear();
            _swingId = -1;
            SetDamaging(true);
        }

        /// <summary>
        /// Ends the throw. KnockDown also calls this when a flight is knocked aside.
        /// </summary>
        public void EndThrow()
        {
            IsThrown = false;
            _damageScale = 1f;
            SetDamaging(false);
        }

        /// <summary>
        /// Scales damage by how fast the swing is moving.
        /// </summary>
        public void ScaleBySpeed(float scale)
        {
            // Negative scales become zero. The value stays until the next call.
            _speedScale = Mathf.Max(0f, scale);
        }

        /// <summary>
        /// Spent overrides any request to turn damage on. The hitbox's enabled state follows
        /// isDamaging, so triggers and overlaps only register while damaging.
        /// </summary>
        public void SetDamaging(bool value)
        {
            isDamaging = value && !Spent;
            value = isDamaging;
            // Fetches the collider here when this is called before Awake has run.
            if (_hitbox == null) _hitbox = GetComponent<Collider2D>();
            if (_hitbox != null) _hitbox.enabled = value;
        }

        /// <summary>
        /// Material decides first: stone, metal as plate, and wood split by whether the weapon has
        /// an axe edge. Otherwise the armour the last blow met decides, so this must run after
        /// Damage, as Strike does.
        /// </summary>
        private EdgeHit EdgeHitOf(Damagable struck)
        {
            switch (struck.material)
            {
                case HitMaterial.Stone: return EdgeHit.Stone;
                case HitMaterial.Metal: return EdgeHit.Plate;
                case HitMaterial.Wood: return _weapon != null && _weapon.AxeEdge ? EdgeHit.WoodAxe : EdgeHit.WoodSword;
            }

            var met = struck.LastBlowMet;
            return met == ArmorPiece.Kind.Plate ? EdgeHit.Plate
                : met == ArmorPiece.Kind.Mail ? EdgeHit.Mail
                : EdgeHit.Flesh;
        }

        /// <summary>
        /// Recomputed on every call from current state. With damage 25, stats 1.2, running 1.3,
        /// edge 0.9 and every other factor 1, this gives 25 × 1.2 × 1.3 × 0.9 = 35.1. Throws, bare
        /// hitboxes and a live couch leave out StrikePower.
        /// </summary>
        private float DamageToDeal()
        {
            float scale = AttackerStats ? AttackerStats.GetDamageMultiplier(damageType) : 1f;
            float baseDamage = CouchLive ? Mathf.Max(damage, 26f) : damage;
            float toll = baseDamage * _damageScale * _speedScale * scale
                         * (Attacker ? Attacker.BlowWeight : 1f) * RunningPower
                         * (IsThrown || _weapon == null || CouchLive ? 1f : _weapon.StrikePower)
                         * (_weapon != null ? _weapon.EdgeFactor : 1f);
            return toll;
        }

        /// <summary>
        /// Order: a Damagable goes to Strike, a Breakable is hit directly, and anything else solid
        /// on the bounce layers stops the swing. Arrows do none of this here.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!isActiveAndEnabled || !isDamaging || _arrow != null) return;
            var attacker = Attacker;
            if (attacker != null && attacker.Owns(other.transform)) return;

            if (other.TryGetComponent(out Damagable damagable))
            {
                // Called without a ground line, so Strike makes no depth check for contacts that
                // arrive as triggers.
                Strike(other);
                return;
            }

            // A breakable owns nothing that takes a hit, so it is damaged directly.
            if (other.TryGetComponent(out Breakable breakable))
            {
                var point = _hitbox != null ? _hitbox.ClosestPoint(other.bounds.center) : (Vector2)transform.position;
                var from = attacker != null ? (Vector2)attacker.transform.position : (Vector2)transform.position;
                float groundY = attacker != null ? attacker.GroundY : from.y;
                float reach = _weapon != null ? _weapon.Reach : 1f;
                // Without a weapon the frame count is used as the swing id.
                int swing = _weapon != null ? _weapon.AttackId : Time.frameCount;
                float dealt = DamageToDeal();
                // The sound and edge wear below happen only when Hit returns true.
                if (breakable.Hit(dealt, point, from, groundY, reach, swing, WoundLeft, attacker, _weapon))
                {
                    PlayHitSound(breakable.material);
                    // Bite chance = KeenBite × 2.6 × grips × InverseLerp(6, 28, dealt). With dealt
                    // 17 the last factor is 11/22 = 0.5, so KeenBite 0.2 and grips 1 give 0.2 ×
                    // 2.6 × 0.5 = 0.26. Only a cut can bite, and only into something not yet
                    // broken.
                    if (breakable.grips > 0f && !breakable.Broken
                        && _weapon is MeleeWeapon keen && keen.Current == Player.Strike.Cut
                        && Random.value < keen.KeenBite * 2.6f * breakable.grips
                        * Mathf.InverseLerp(6f, 28f, dealt))
                    {
                        // The bite depth goes from 0.25 to 0.85 with KeenBite × 2.5, clamped.
                        // KeenBite 0.2 gives 0.55, then times a random 0.8 to 1.2.
                        keen.Bitten(
                            Mathf.Lerp(0.25f, 0.85f, Mathf.Clamp01(keen.KeenBite * 2.5f)) * Random.Range(0.8f, 1.2f));
                    }

                    if (_weapon != null)
                        _weapon.Dull(breakable.material == HitMaterial.Stone
                            ? EdgeHit.Stone
                            : _weapon.AxeEdge
                                ? EdgeHit.WoodAxe
                                : EdgeHit.WoodSword);
                }

                return;
            }

            // Trigger colliders never stop a swing, whatever their layer.
            if (!bounceOffSolids || other.isTrigger) return;
            if ((bounceLayers.value & (1 << other.gameObject.layer)) == 0) return;

            // A bounce wears the edge as if it had hit stone.
            if (_weapon != null)
            {
                _weapon.Bounce();
                _weapon.Dull(EdgeHit.Stone);
            }

            if (bounceSound != null)
                AudioManager.SpawnSound(bounceSound, transform.position, true, soundRange, 1f, true, 0.9f,
                    1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);

            onBounce?.Invoke();
        }

        public static bool Allied(Character attacker, Character victim)
        {
            // False when either side is null or both are the same character, so striking oneself
            // is not treated as an allied hit.
            return attacker != null && victim != null && attacker != victim && !Core.Factions.CanHarm(attacker, victim);
        }

        /// <summary>
        /// True when something solid stands between the two of them, seen from above: the straight line between
        /// them crosses a shut gate or a wall.
        /// </summary>
        public static bool Walled(Character attacker, Character victim)
        {
            // Works on the ground plane, using each character's x and ground line. Pairs closer
            // than 0.35 are never walled.
            var a = new Vector2(attacker.transform.position.x, attacker.GroundY);
            var b = new Vector2(victim.transform.position.x, victim.GroundY);
            var line = b - a;
            float dist = line.magnitude;
            if (dist < 0.35f) return false;

            // A volume counts as a wall up to 0.8 above the taller of the two standing heights.
            float height = Mathf.Max(attacker.standingHeight, victim.standingHeight) + 0.8f;
            // A shut gate counts before the shared-floor check, so it separates two characters
            // even on one platform. It only counts when the attacker stands within 0.5 of its
            // height.
            foreach (var gate in SwingingGate.All)
            {
                if (gate == null || !gate.enabled || gate.Planks <= 0 || !gate.Shut) continue;
                if (Mathf.Abs(attacker.standingHeight - gate.StandsAt) > 0.5f) continue;
                var span = gate.Span;
                if (Across(a, b, new Vector2(span.x, span.y), new Vector2(span.z, span.w))) return true;
            }

            // Two characters up on the same platform are not separated by the walls beneath it.
            if (OnOneFloor(attacker, victim, a, b)) return false;

            // Samples every 0.08 from 0.2 to 0.2 short of the victim. At a distance of 1 that is
            // 0.2, 0.28, and so on up to 0.76: eight samples.
            for (float along = 0.2f; along < dist - 0.2f; along += 0.08f)
            {
                if (WorldLight.HeightVolume.SolidAtAny(a + line * (along / dist), height) != null) return true;
            }

            return false;
        }

        /// <summary>
        /// Whether a solid volume stands between a thrown weapon's flight and the victim, other than the one
        /// it is flying over.
        /// </summary>
        private bool ThrownWalled(Character victim)
        {
            // Only a weapon still in flight is checked. The volume it is flying over is skipped,
            // so a spear thrown along a wall top is not stopped by that wall.
            var pickup = _weapon != null ? _weapon.GetComponent<WeaponPickup>() : null;
            if (pickup == null || !pickup.IsFlying) return false;

            var from = pickup.FlightGround;
            var line = new Vector2(victim.transform.position.x, victim.GroundY) - from;
            float dist = line.magnitude;
            float height = Mathf.Max(pickup.FlightHeight, victim.standingHeight + 0.3f);
            for (float along = 0.05f; along < dist - 0.2f; along += 0.08f)
            {
                var volume = WorldLight.HeightVolume.SolidAtAny(from + line * (along / dist), height);
                if (volume != null && volume != pickup.FlightOn) return true;
            }

            return false;
        }

        /// <summary>
        /// Whether two figures stand up on the same platform, so the walls under them do not stand between them.
        /// </summary>
        private static bool OnOneFloor(Character attacker, Character victim, Vector2 a, Vector2 b)
        {
            // The attacker must stand at least 0.3 up and within 0.5 of the victim's height.
            // Platforms that claim ground are left out, and both ground points must lie on the
            // same floor.
            float height = attacker.standingHeight;
            if (height < 0.3f || Mathf.Abs(height - victim.standingHeight) > 0.5f) return false;
            foreach (var floor in Platform.All)
            {
                if (floor != null && floor.HasArea && !floor.claimsGround && Mathf.Abs(floor.height - height) < 0.5f
                    && floor.Contains(a, 0f) && floor.Contains(b, 0f)) return true;
            }

            return false;
        }

        /// <summary>Whether two segments cross one another.</summary>
        private static bool Across(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // Strict cross products: segments that only touch at an end, or lie on one line, do
            // not count as crossing.
            float Side(Vector2 p, Vector2 q, Vector2 r) => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
            return Side(a, b, c) * Side(a, b, d) < 0f && Side(c, d, a) * Side(c, d, b) < 0f;
        }

        /// <summary>
        /// How this swing ended, for whatever struck it.
        /// </summary>
        public enum Outcome
        {
            /// <summary>
            /// Missed is also the result when the blow was sent as a network claim, since its
            /// effect arrives later through Resolve.
            /// </summary>
            Missed,
            Landed,
            Guarded
        }

        /// <summary>
        /// What was hit, and how.
        /// </summary>
        public Outcome Strike(Collider2D other, float? groundY = null, float slack = 0f)
        {
            // The central path for any touch. It filters out own, unreachable and walled targets,
            // routes the blow locally or over the network, then works through shields, dodges,
            // guards and the body in that order. Outcome tells the caller which way it went.
            if (!isDamaging || other == null) return Outcome.Missed;
            var attacker = Attacker;
            if (attacker != null && attacker.Owns(other.transform)) return Outcome.Missed;

            var shield = Shield.Of(other);
            // True for a held melee weapon, as opposed to a throw or an arrow; passed to the
            // network router.
            bool ActiveItem = Flight == null && _weapon is MeleeWeapon;
            var struck = Struck(shield, other);
            if (attacker != null && struck == attacker) return Outcome.Missed;
            // Kept so RiddenPower can weigh the mount's momentum against this target while
            // DamageToDeal runs.
            _struckNow = struck;

            // Held swings only: bodies more than HeightReach (1) apart in standing height, or with
            // a wall between them, cannot reach. An attacker standing at 1.2 misses someone on the
            // ground at 0.
            if (Flight == null && !IsThrown && _arrow == null && attacker != null && struck != null &&
                struck != attacker &&
                (Mathf.Abs(attacker.standingHeight - struck.standingHeight) > HeightReach || Walled(attacker, struck)))
                return Outcome.Missed;
            // A throw misses when a wall other than the one it flies over stands between its
            // flight and the victim.
            if (IsThrown && struck != null && struck != attacker && ThrownWalled(struck))
                return Outcome.Missed;
            // Too close in for a weapon that only meets with its far end.
            if (Flight == null && _weapon is MeleeWeapon staff && !staff.ReachesClose
                && staff.MinGap > 0f && attacker != null && struck != null && struck != attacker
                && Vector2.Distance(attacker.transform.position, struck.transform.position) - attacker.Radius -
                struck.Radius < staff.MinGap)
                return Outcome.Missed;
            // A thrust only lands where its point is.
            if (Flight == null && shield == null && _weapon is MeleeWeapon rapier
                && rapier.MinGap > 0f && rapier.Current == Player.Strike.Thrust && struck != null && struck != attacker
                && !OnPoint(other, rapier)) return Outcome.Missed;

            // Offline everything resolves here. With networking active, the router decides whether
            // this machine resolves the blow, sends a claim, or only foresees it.
            var resolved = Net.Combat.CombatNet.Active
                ? Net.Combat.CombatNet.MeleeRoute(attacker, struck, ActiveItem)
                : Net.Combat.Route.Here;
            // On the deciding machine, when the server does not judge, a throw claims against a
            // remote target and resolves a local one here.
            if (IsThrown && Net.Authority.Decides && !Net.Combat.CombatNet.ServerJudged && struck != null)
                resolved = Net.Combat.CombatNet.Remote(struck) ? Net.Combat.Route.Claim : Net.Combat.Route.Here;
            // Ignored blows can still be shown ahead of time when they land on this machine's own
            // player.
            if (resolved == Net.Combat.Route.Ignore) return Foresee(shield, other, groundY, slack, attacker);
            var claimed = resolved == Net.Combat.Route.Claim;

            // A claimed shield hit. Master, crushing or past-guard blows skip the shield (a throw
            // is knocked out of flight). A held swing misses on the wrong depth or an ally, on a
            // parry shield under server judging, and when the rim or hole rolls let it through.
            if (shield != null && claimed)
            {
                if (Master || CrushingTo(shield.Owner) || PastGuards) return PastTheirCopy();
                if (Flight == null && _weapon is MeleeWeapon)
                {
                    if (shield.Owner == null || Allied(attacker, shield.Owner) ||
                        groundY.HasValue && !shield.AtDepth(groundY.Value, slack)) return Outcome.Missed;
                    // Read as parry shield ? ServerJudged : (PastTheRim or ThroughHole).
                    if (shield.canParry ? Net.Combat.CombatNet.ServerJudged : PastTheRim(shield) || ThroughHole(shield)) return Outcome.Missed;
                }
                return ClaimTouch(shield.Owner.Health, null, other, attacker, true);
            }

            // A local shield hit on an ally's shield ends here.
            if (shield != null && Allied(attacker, shield.Owner)) return Outcome.Missed;

            if (shield != null)
            {
                // Master and past-guard blows do not touch the shield, leaving its holder's
                // hurtboxes to take them.
                if (Master || PastGuards) return Outcome.Missed;
                // A crushing blow also ignores the shield, except that a lit saber burns the board
                // as it passes.
                if (!CrushingTo(shield.Owner)) return StrikeShield(shield, other, groundY, slack, attacker);
                if (Burning) BurnThrough(shield, other, groundY, slack, attacker);
                return Outcome.Missed;
            }

            // A hurtbox names its Damagable. Otherwise the collider itself may carry one.
            var part = Hurtbox.Of(other);
            var damagable = part != null ? part.Damagable : other.GetComponent<Damagable>();
            if (damagable == null) return Outcome.Missed;
            // Every part has its own hurtbox; the body's own collider does not take the blow a second time.
            if (part == null && damagable.HasHurtboxes) return Outcome.Missed;
            // A part whose depth band does not meet the wielder's ground line plus slack is out of
            // reach.
            if (part != null && groundY.HasValue && !part.AtDepth(groundY.Value, slack)) return Outcome.Missed;
            if (part != null && part.Fallen) return StrikeCorpse(part, damagable, other, attacker);

            // Claimed body hits stop here and go out as claims.
            if (claimed) return ClaimTouch(damagable, part, other, attacker, false);

            // Order matters: a perfect dodge and immunity come before ClaimHit, and the ally check
            // after it, so an ally is marked as struck and not weighed again this swing.
            if (PerfectDodge(damagable, attacker)) return Outcome.Missed;
            if (damagable.IgnoresHits) return Outcome.Missed;
            if (!ClaimHit(damagable)) return Outcome.Missed;
            if (Allied(attacker, damagable.Owner)) return Outcome.Missed;

            var victim = damagable.Owner;
            // Scale starts at the part's multiplier and picks up master, set-against-charge and
            // too-close factors before CapStack limits the product.
            var scale = part != null ? part.damageMultiplier : 1f;
            if (Master) scale *= masterDamage;
            // A weapon set against a charge pays more into a body running onto it.
            if (Flight == null && _weapon is PiercingWeapon set && RunningOnto(victim, attacker))
                scale *= set.setAgainstCharge;
            // A blade still edging in does less than once it is home.
            if (Flight == null && _weapon != null && victim != null && attacker != null && !Master)
                scale *= TooClose(attacker, victim);
            // A lit saber warding this victim turns a held blow into a guard.
            if (Flight == null && _arrow == null && Lightsaber.Wards(victim, _weapon))
            {
                Log(victim, attacker, "warded by a saber");
                Guarded(victim, attacker, true, false, 0f);
                return Outcome.Guarded;
            }

            // Rounds in flight can be met on a saber, unless the blow is past guards.
            if (Flight != null && _arrow == null && !PastGuards && Lightsaber.MeetsRound(victim,
                    IncomingFrom(attacker, victim)))
            {
                Log(victim, attacker, "round met on a saber");
                Guarded(victim, attacker, true, false, 0f);
                return Outcome.Guarded;
            }

            // Guarded needs a guard facing the incoming direction. Master, crushing and
            // overpowering blows get through it unless the victim is parrying, and arrows also
            // need the wielded weapon to catch them.
            bool crushes = CrushingTo(victim);
            bool guarded = victim != null && !PastGuards
                           && (!Master && !crushes && !Modes.Brawl.CaptureChest.Overpowers(attacker, victim) || victim.IsParrying)
                           && victim.Guards(IncomingFrom(attacker, victim), Flight == null)
                           && (_arrow == null || CatchesArrow(victim));
            // met is true when the lane can be read at all. lowReach comes back true when the
            // guard is on the swing's lane, and stays true when the lane cannot be read.
            bool lowReach = true;
            bool met = guarded && Lane(victim, attacker, out lowReach);
            bool parrying = guarded && victim.IsParrying;

            // Skill checks on a held swing met on its lane: Slips makes the guard count as on the
            // wrong lane, Beaten drops it altogether. A parry the skill cancels is no defence
            // against a master or crushing blow.
            if (guarded && lowReach && Flight == null && _arrow == null)
            {
                switch (SkillArms.Meet(victim, ref parrying))
                {
                    case GuardOutcome.Slips:
                        Log(victim, attacker, "guard knocked aside (skill)");
                        met = true;
                        lowReach = false;
                        break;
                    case GuardOutcome.Beaten:
                        Log(victim, attacker, "guard beaten (skill)");
                        guarded = false;
                        break;
                }

                if (!parrying && victim.IsParrying && (Master || crushes))
                {
                    guarded = false;
                }
            }

            // A guard on the wrong lane passes wrongSideThrough of the blow: at 0.3, a 30 damage
            // blow blocks 21 and the body takes scale × 0.3. Wrap works the same way over a guard
            // that is not parrying, and everything else is a full block or parry.
            if (guarded)
            {
                // A master or crushing blow whose guard is on the wrong lane skips all of this and
                // lands in full.
                if (lowReach || (!Master && !crushes))
                {
                    if (met && !lowReach)
                    {
                        Log(victim, attacker, "guard on the wrong lane - partial");
                        var push = (Vector2)victim.transform.position - IncomingFrom(attacker, victim);
                        victim.Block(false, push * 0.5f, _hitbox.ClosestPoint(victim.transform.position),
                            DamageToDeal() * (1f - victim.wrongSideThrough), false, true);
                        scale *= victim.wrongSideThrough;
                    }
                    else if (Wrap > 0f && Flight == null && !parrying)
                    {
                        Log(victim, attacker, "wrapped over the guard");
                        var push = (Vector2)victim.transform.position - IncomingFrom(attacker, victim);
                        victim.Block(false, push * 0.5f, _hitbox.ClosestPoint(victim.transform.position),
                            DamageToDeal() * (1f - Wrap));
                        scale *= Wrap;
                    }
                    else
                    {
                        Log(victim, attacker, parrying && !crushes ? "PARRIED" : victim.FullBlock ? "full block" : "blocked");
                        Guarded(victim, attacker, lowReach, parrying && !crushes ? (bool?)null : false);
                        if (_weapon is MeleeWeapon blocker) MeleeWeapon.FinishMet(blocker.FinishingNow, victim);
                        return Outcome.Guarded;
                    }
                }
            }

            // A raised guard facing the wrong way raises PastGuard before the blow lands.
            if (victim != null && !Master && Flight == null && victim.IsGuarding &&
                !victim.Guards(IncomingFrom(attacker, victim), true))
                PastGuard?.Invoke(victim, attacker);

            // A drawn weapon can catch a blow aimed at the arm holding it.
            if (victim != null && !Master && !crushes && !PastGuards && _arrow == null && part != null && part.region == Hurtbox.Region.Arm
                && ProceduralWeapon.Wielded(victim) is { IsDrawn: true } hafted
                && Random.value < hafted.handGuard)
            {
                Log(victim, attacker, "caught on the hilt");
                victim.Block(false, ((Vector2)victim.transform.position - IncomingFrom(attacker, victim)) * 0.5f,
                    _hitbox.ClosestPoint(part.transform.position), DamageToDeal());
                return Outcome.Guarded;
            }

            var finishing = _weapon as MeleeWeapon;
            var combo = finishing != null ? finishing.FinishingNow : null;
            // Poise uses the raw poiseDamage with running and speed, not the damage scale. The
            // finisher may then change both scale and poise.
            float poise = poiseDamage * RunningPower * _speedScale;
            MeleeWeapon.FinishScale(combo, ref scale, ref poise);
            MeleeWeapon.FinishArm(combo);
            // These static Damagable values apply only to the next Damage call. They are set just
            // before it and cleared right after, at the zeroing lines below.
            if (Flight == null && !Master && _weapon is MeleeWeapon keen && victim != null && keen.FindsGap(victim))
                Damagable.GapNext = keen.gapPierce;
            Damagable.ThroatSureNext = Flight == null && _weapon is MeleeWeapon throat && victim != null &&
                                       throat.PointAtGrips(victim);
            Damagable.RingNext = Flight == null && _weapon is MeleeWeapon over && over.OverTheTop
                ? over.overTopRing
                : 0f;
            // An arrow's speed pierce only raises the value, and the couch share below can raise
            // it further.
            if (_arrow != null) Damagable.PierceNext = Mathf.Max(Damagable.PierceNext, _arrow.SpeedPierce);
            // Couching also sets _couchPlate, which MixLeft reads in the Damage call below, so it
            // must come first.
            Damagable.PierceNext = Mathf.Max(Damagable.PierceNext, Couching(victim, part));
            scale = CapStack(scale, part);
            // The same scaled amount is reported to the NPC brain, dealt, and used for wounds and
            // lodging below.
            NpcBrain.Weigh(damagable.Owner, attacker, DamageToDeal() * scale);
            damagable.Damage(DamageToDeal() * scale, HitDirection(other), damageType, poise,
                attacker, part, WoundLeft, MixLeft);
            // Runs after Damage so EdgeHitOf reads the armour this blow met.
            if (_weapon != null && Flight == null) _weapon.Dull(EdgeHitOf(damagable));
            // A riposte that lands breaks off the victim's wielded melee weapon.
            if (Flight == null && _weapon != null && _weapon.Riposting && victim != null &&
                ProceduralWeapon.Wielded(victim) is MeleeWeapon broken)
                broken.BreakOff();
            Damagable.PierceNext = 0f;
            Damagable.BleedNext = 0f;
            Damagable.GapNext = 0f;
            Damagable.ThroatSureNext = false;
            Damagable.RingNext = 0f;

            MeleeWeapon.FinishLanded(combo, victim, HitDirection(other));
            OpenUp(part, damagable, scale);
            // Only a held melee swing can lodge in the body; a throw cannot.
            if (Flight == null && !IsThrown && _weapon is MeleeWeapon lodged)
                StuckBlade.TryLodge(lodged, part, damagable, DamageToDeal() * scale, false);
            if (Master) MasterLanded(victim, attacker);
            if (_weapon is MeleeWeapon setter && !IsThrown)
            {
                setter.Landed();
                // Tells the attacker's side the blow landed, along with how wet the last wound
                // left the blade.
                Net.Combat.CombatNet.ToAttacker(attacker, 0f, false, false, 0f, true, _landedWet);
            }

            Log(victim, attacker, Master ? "MASTER STRIKE landed" : "landed");
            NpcBrain.Struck(damagable.Owner, attacker, true, DamageToDeal() * scale, null);
            onDamage?.Invoke();
            PlayHitSound(damagable.material, damagable);
            // LandedOn is raised only here, on a landed blow to a living body. Corpse hits and
            // network-resolved blows do not raise it.
            LandedOn?.Invoke(this, attacker, victim, part);
            return Outcome.Landed;
        }

        /// <summary>A blade landing on a body that has already fallen.</summary>
        private Outcome StrikeCorpse(Hurtbox part, Damagable damagable, Collider2D other, Character attacker)
        {
            // A corpse part that takes no more hits, or one already struck this swing, is a miss.
            // Cut and stab wounds tell HitCorpse the blade went in.
            if (!damagable.TakesCorpseHit(part) || !ClaimHit(damagable)) return Outcome.Missed;

            float scale = part.damageMultiplier;
            var wound = WoundLeft;
            damagable.HitCorpse(DamageToDeal() * scale, HitDirection(other), part, attacker,
                wound == WoundKind.Cut || wound == WoundKind.Stab);
            OpenUp(part, damagable, scale);
            if (Flight == null && !IsThrown && _weapon is MeleeWeapon laid)
                StuckBlade.TryLodge(laid, part, damagable, DamageToDeal() * scale, true);
            PlayHitSound(damagable.material);
            return Outcome.Landed;
        }

        /// <summary>
        /// What the swing does to a guard's shield.
        /// </summary>
        private Outcome StrikeShield(Shield shield, Collider2D other, float? groundY, float slack, Character attacker)
        {
            // Planted boards take the board path. A held shield needs an owner with a Damagable
            // and must be within depth.
            if (shield.Planted) return StrikeBoard(shield, other, groundY, slack, attacker);

            var holder = shield.Owner;
            var victim = holder != null ? holder.Health : null;
            if (holder == null || victim == null || groundY.HasValue && !shield.AtDepth(groundY.Value, slack))
                return Outcome.Missed;

            // A parry shield counts only while its holder is parrying and the blow is a held
            // swing. It takes no damage here; the guard response does the rest.
            if (shield.canParry)
            {
                if (!holder.IsParrying || Flight != null || victim.IgnoresHits || !ClaimHit(victim)) return Outcome.Missed;

                PlayHitSound(shield.material, null, true);
                Guarded(holder, attacker, haft: false);
                return Outcome.Guarded;
            }

            // Over a held shield's rim, and through an open hole in it, a cut still reaches the body behind.
            if (PastTheRim(shield) || ThroughHole(shield)) return Outcome.Missed;
            // The holder's Damagable is what ClaimHit marks, so a shield hit uses up the holder's
            // hit for this swing.
            if (victim.IgnoresHits || !ClaimHit(victim)) return Outcome.Missed;

            // The contact point is the spot on the shield nearest the blade tip, or nearest this
            // object when there is no weapon.
            var point = other.ClosestPoint(_weapon != null ? _weapon.BladeTip : (Vector2)transform.position);
            var direction = HitDirection(other);
            shield.Take(DamageToDeal(), point, direction, WoundLeft, attacker);
            PlayHitSound(shield.material, null, true);
            BiteInto(shield, point, attacker, WoundLeft, DamageToDeal(), default);
            // A GuardBreak finisher counts as met on the holder.
            if (_weapon is MeleeWeapon finisher)
            {
                var combo = finisher.FinishingNow;
                if (combo != null && combo.bonus == ComboBonus.GuardBreak)
                    MeleeWeapon.FinishMet(combo, holder);
            }

            // Part of the blow carries over the rim to the holder's head or torso.
            if (Wrap > 0f && Flight == null)
                OverTheRim(holder, attacker, DamageToDeal() * Wrap, direction);
            NpcBrain.Struck(holder, attacker, false, 0f, null);
            return Outcome.Guarded;
        }

        /// <summary>
        /// What the swing does to a board planted for the fight. A heavy enough blow knocks it over.
        /// </summary>
        private Outcome StrikeBoard(Shield board, Collider2D other, float? groundY, float slack, Character attacker)
        {
            // The planter's own and allied swings, the wrong depth, a blow through a hole, or a
            // board already struck this swing all miss.
            if (board.PlantedBy == attacker || Allied(attacker, board.PlantedBy) ||
                groundY.HasValue && !board.AtDepth(groundY.Value, slack) || ThroughHole(board) ||
                !ClaimBoard(board)) return Outcome.Missed;

            var point = other.ClosestPoint(_weapon != null ? _weapon.BladeTip : (Vector2)transform.position);
            var direction = HitDirection(other);
            // Whether this blow knocks it over is worked out before the blow changes anything on it.
            float poise = poiseDamage;
            var heldSwing = _weapon as MeleeWeapon;
            bool heavy = poise * (heldSwing != null
                ? heldSwing.PowerOf(heldSwing.CurrentGrip, heldSwing.Current)
                : 1f) >= KnocksOver;
            // A client's own swing reports the board hit, heavy flag included, to the server.
            if (board.Planted && Net.Authority.IsClient && PlayerMovement.Mine(attacker))
                Net.Items.ItemsClient.Board(board, point, DamageToDeal(), WoundLeft, heavy);
            board.Take(DamageToDeal(), point, direction, WoundLeft, attacker);
            PlayHitSound(board.material, null, true);
            if (heavy && board.Planted)
            {
                // Only offline play or the deciding machine actually drops the board.
                if (!Net.Authority.Online || Net.Authority.Decides) board.Drop();
            }

            return Outcome.Guarded;
        }

        /// <summary>A lit beam burning through a board it meets.</summary>
        private void BurnThrough(Shield shield, Collider2D other, float? groundY, float slack, Character attacker)
        {
            // The same reach and once-per-swing rules as StrikeBoard, without the planter checks.
            if (shield.Owner == null || Allied(attacker, shield.Owner) ||
                groundY.HasValue && !shield.AtDepth(groundY.Value, slack) || !ClaimBoard(shield)) return;

            var point = other.ClosestPoint(_weapon != null ? _weapon.BladeTip : (Vector2)transform.position);
            Burn(shield, point, HitDirection(other), DamageToDeal(), attacker);
        }

        /// <summary>
        /// One board burned, with the clash it makes.
        /// </summary>
        private void Burn(Shield shield, Vector2 point, Vector2 direction, float dealt, Character attacker)
        {
            // The board always takes a Cut, and the clash noise carries 9 units.
            shield.Take(dealt, point, direction, WoundKind.Cut, attacker);
            Noise.Make(transform.position, 9f, NoiseKind.Clash, attacker);
            Lightsaber.Burns(_weapon, point);
        }

        /// <summary>
        /// A cutting blow may bite into a board it meets and stick there for a moment.
        /// </summary>
        private void BiteInto(Shield shield, Vector2 point, Character attacker, WoundKind kind, float dealt,
            StuckBlade.Held laid)
        {
            // The bite happens only offline or on the deciding machine. Only a held cut bites, and
            // only when the shield says it bites at this damage.
            if (Net.Authority.Online && !Net.Authority.Decides) return;
            if (Flight != null || IsThrown || _weapon is not MeleeWeapon held || held.Current != Player.Strike.Cut ||
                !shield.Bites(held, dealt)) return;

            // The bite depth goes from 0.3 to 0.75 with KeenBite × 2.5, clamped, then times a
            // random 0.8 to 1.2.
            float bite = Mathf.Lerp(0.3f, 0.75f, Mathf.Clamp01(held.KeenBite * 2.5f)) * Random.Range(0.8f, 1.2f);
            // A known laid pose from the network fixes hilt and angle. Otherwise the held blade's
            // current pose is used.
            var hilt = laid.Known ? laid.Hilt : (Vector2)held.transform.position;
            float angle = laid.Known
                ? Mathf.Atan2(laid.Dir.y, laid.Dir.x) * Mathf.Rad2Deg
                : held.transform.eulerAngles.z + held.spriteBladeAngle;
            if (laid.Known) held.Bitten(bite, hilt, angle, 0.08f);
            else held.Bitten(bite);
            held.PinBite(shield.transform);

            shield.Caught(attacker, point, bite, kind);
            Net.Combat.StuckNet.Bit(held, shield, point, hilt, angle, bite, kind);
        }

        /// <summary>
        /// The share of a blow that carries over a guard or a shield's rim.
        /// </summary>
        private float Wrap => IsThrown || _arrow != null || _weapon is not MeleeWeapon blade ? 0f : blade.wrapThrough;

        /// <summary>
        /// Carries part of a blow past a shield or guard into the holder's head or torso, chosen
        /// evenly at random, with the torso as fallback. Poise is scaled by Wrap, and a replayed
        /// claim supplies its own type, wound and mix.
        /// </summary>
        private void OverTheRim(Character holder, Character attacker, float damage, Vector2 direction,
            Net.Combat.HitClaim? claim = null)
        {
            var victim = holder != null ? holder.Health : null;
            if (victim == null || victim.IsDead || damage <= 0f) return;

            var part = Aiming.Find(holder, Random.value < 0.5f ? Hurtbox.Region.Head : Hurtbox.Region.Torso)
                       ?? Aiming.Find(holder, Hurtbox.Region.Torso);
            var poise = (claim.HasValue ? claim.Value.poise : poiseDamage * _speedScale) * Wrap;
            NpcBrain.Weigh(holder, attacker, damage);
            victim.Damage(damage, direction, claim.HasValue ? claim.Value.type : damageType, poise, attacker, part,
                claim.HasValue ? claim.Value.wound : WoundLeft, claim.HasValue ? claim.Value.mix : MixLeft);
        }

        /// <summary>The character a collider belongs to.</summary>
        private static Character Struck(Shield shield, Collider2D other)
        {
            // A shield resolves to its owner, a hurtbox to its owner, and a plain Damagable to its
            // owner; anything else gives null.
            if (shield != null) return shield.Owner;
            var part = Hurtbox.Of(other);
            if (part != null) return part.Owner;
            return other.TryGetComponent(out Damagable damagable) ? damagable.Owner : null;
        }

        /// <summary>
        /// A remote attacker's swing landing on this machine's own body: shows the block or the blow ahead of
        /// the server's answer.
        /// </summary>
        private Outcome Foresee(Shield shield, Collider2D other, float? groundY, float slack, Character attacker)
        {
            // Runs only on a client under server judging, for a remote puppet's held attack
            // reaching this machine's own player. It shows a block or a blow at once and always
            // returns without dealing damage.
            var struck = Struck(shield, other);
            if (!Net.Combat.CombatNet.ServerJudged || !Net.Authority.IsClient || IsThrown || Flight != null)
                return Outcome.Missed;
            if (_weapon is not MeleeWeapon melee || !melee.IsAttacking || attacker == null ||
                !Net.Authority.IsPuppet(attacker) || !PlayerMovement.Mine(struck) ||
                !struck.IsAlive || struck.Health == null || Allied(attacker, struck))
                return Outcome.Missed;

            var health = struck.Health;
            if (shield != null)
            {
                if (groundY.HasValue && !shield.AtDepth(groundY.Value, slack)) return Outcome.Missed;
                // A master strike, a parry shield not being parried, a rolled rim pass, or a
                // target already struck this swing shows nothing.
                if (melee.MasterStrike || (shield.canParry
                        ? !struck.IsParrying
                        : PastTheRim(shield)) || !ClaimHit(health)) return Outcome.Missed;
                Net.Combat.DuelFidelity.ForeseeBlock(struck, attacker, shield.canParry,
                    other.ClosestPoint(_weapon.BladeTip), shield);
                return Outcome.Guarded;
            }

            var part = Hurtbox.Of(other);
            if (part == null || part.Damagable != health || part.Fallen ||
                groundY.HasValue && !part.AtDepth(groundY.Value, slack)) return Outcome.Missed;

            // Roll and parry invulnerability hide the blow entirely.
            if (!ClaimHit(health) || struck.IsRollInvulnerable || struck.IsParryInvulnerable)
                return Outcome.Missed;

            var at = other.ClosestPoint(_weapon.BladeTip);
            if (Lightsaber.Wards(struck, _weapon))
            {
                Net.Combat.DuelFidelity.ForeseeBlock(struck, attacker, false, at, null);
                return Outcome.Guarded;
            }

            // The guard is on the lane when it is a full block or its stance equals the swing's
            // lane.
            bool met = struck.FullBlock || struck.Stance == melee.StrikeLane;
            // A guard facing the blow holds unless it is a master strike. A master strike is only
            // held by a parry on the right lane.
            if (struck.Guards(IncomingFrom(attacker, struck), true) &&
                (!melee.MasterStrike || struck.IsParrying && met))
            {
                if (met)
                {
                    Net.Combat.DuelFidelity.ForeseeBlock(struck, attacker, struck.IsParrying, at, null);
                    return Outcome.Guarded;
                }

                // A guard on the wrong lane is shown as a partial blow.
                Net.Combat.DuelFidelity.ForeseeBlow(struck, melee, attacker, part, at, HitDirection(other), true);
                return Outcome.Missed;
            }

            Net.Combat.DuelFidelity.ForeseeBlow(struck, melee, attacker, part, at, HitDirection(other), false);
            return Outcome.Missed;
        }

        /// <summary>
        /// The weapon whose claim is being sent right now.
        /// </summary>
        internal static WeaponDamage Striking { get; private set; }

        /// <summary>A blow resolved elsewhere: a held blade sends a claim, anything else is knocked aside.</summary>
        private Outcome ClaimTouch(Damagable damagable, Hurtbox part, Collider2D other, Character attacker,
            bool onShield)
        {
            // A held melee blade sends a claim. A throw also sends one but is then knocked down by
            // PastTheirCopy.
            if (Flight == null && _weapon is MeleeWeapon) return Claim(damagable, part, other, attacker, onShield);
            if (IsThrown) Claim(damagable, part, other, attacker, onShield);
            return PastTheirCopy();
        }

        /// <summary>
        /// Builds the same scaled blow as Strike and sends it as a claim. It returns Missed, since
        /// the victim's machine or the server resolves it.
        /// </summary>
        private Outcome Claim(Damagable damagable, Hurtbox part, Collider2D other, Character attacker, bool onShield)
        {
            if (damagable == null || !ClaimHit(damagable)) return Outcome.Missed;

            var target = damagable.Owner;
            if (Net.Combat.CombatNet.ServerJudged && !IsThrown && _weapon is MeleeWeapon judged &&
                PlayerMovement.Mine(attacker))
            {
                if (Allied(attacker, target)) return Outcome.Missed;
                // whole = damage × part multiplier / 40: 30 damage to a 1.6 head gives 48 / 40 =
                // 1.2.
                float whole = DamageToDeal() * (part != null ? part.damageMultiplier : 1f) / 40f;
                Net.Combat.ContactClient.Touched(attacker, target, judged, Net.Combat.ContactKind.Blade, part,
                    other.ClosestPoint(_weapon.BladeTip), onShield, HitDirection(other), WoundLeft, whole,
                    judged.StrikeLane);
                // A client stops after reporting the touch. The host keeps going and also sends
                // the full claim.
                if (Net.Authority.IsClient) return Outcome.Missed;
            }

            float scale = part != null ? part.damageMultiplier : 1f;
            if (Master) scale *= masterDamage;
            if (_weapon is PiercingWeapon set && RunningOnto(target, attacker)) scale *= set.setAgainstCharge;
            if (target != null && attacker != null && !Master) scale *= TooClose(attacker, target);
            var combo = _weapon is MeleeWeapon writing && writing.IsAttacking ? writing.Finishing : null;
            float poise = poiseDamage * RunningPower * _speedScale;
            float armorPierce = 0f;
            float bleed = 0f;
            float knockdown = 0f;
            // Finisher bonuses: damage and stagger multiply, armour pierce is clamped to 0..1,
            // bleed floors at 0, and knockdown is at least 0.3.
            if (combo != null)
                switch (combo.bonus)
                {
                    case ComboBonus.Damage:
                        scale *= combo.amount;
                        break;
                    case ComboBonus.Stagger:
                        poise *= combo.amount;
                        break;
                    case ComboBonus.ArmorPierce:
                        armorPierce = Mathf.Clamp01(combo.amount);
                        break;
                    case ComboBonus.Bleed:
                        bleed = Mathf.Max(0f, combo.amount);
                        break;
                    case ComboBonus.Knockdown:
                        knockdown = Mathf.Max(0.3f, combo.amount);
                        break;
                }

            // The gap and couch pierce apply only to bodies, not to shields.
            if (!onShield && !Master && _weapon is MeleeWeapon keen && target != null && keen.FindsGap(target))
                armorPierce = Mathf.Max(armorPierce, keen.gapPierce);
            if (!onShield) armorPierce = Mathf.Max(armorPierce, Couching(target, part));
            scale = CapStack(scale, part);

            // The contact point, relative to what was struck, so both machines agree on it.
            var board = onShield ? Shield.Of(other) : null;
            var anchor = board != null ? board.transform : part != null ? part.transform : null;
            // Zero when there is neither a board nor a part to anchor the point to.
            var spot = anchor != null && _weapon != null
                ? (Vector2)anchor.InverseTransformPoint(other.ClosestPoint(_weapon.BladeTip))
                : Vector2.zero;

            // The previous value is restored in finally, so a nested claim cannot leave Striking
            // pointing at the wrong weapon.
            var previous = Striking;
            Striking = this;
            try
            {
                SendClaim(attacker, damagable.Owner, other, onShield, part, scale, poise, armorPierce, bleed,
                    knockdown, spot);
            }
            finally
            {
                Striking = previous;
            }

            return Outcome.Missed;
        }

        private void SendClaim(Character attacker, Character victim, Collider2D other, bool onShield, Hurtbox part,
            float scale, float poise, float pierce, float bleed, float knockdown, Vector2 spot)
        {
            // damage carries the scale and whole does not. Shield handling on the receiving side
            // uses whole, and the body uses damage.
            Net.Combat.CombatNet.Claim(attacker, victim, new Net.Combat.HitClaim
            {
                shield = onShield, part = part != null ? part.name : "",
                point = spot,
                damage = DamageToDeal() * scale, whole = DamageToDeal(),
                direction = HitDirection(other),
                from = IncomingFrom(attacker, victim),
                type = damageType, poise = poise,
                wound = WoundLeft, mix = MixLeft,
                lane = _weapon is MeleeWeapon mine ? mine.StrikeLane : 0,
                master = Master || Modes.Brawl.CaptureChest.Overpowers(attacker, victim),
                riposte = _weapon != null && _weapon.Riposting,
                pierce = pierce, bleed = bleed, knockdown = knockdown
            }, IsThrown ? Net.Combat.BlowKind.Thrown : Net.Combat.BlowKind.Blade);
        }

        /// <summary>
        /// The blow's own part of a <see cref="Net.Combat.HitClaim"/>, read off this weapon at the time of the call.
        /// </summary>
        internal void Fill(ref Net.Combat.BlowFacts f)
        {
            // Captures the weapon's current numbers so Build can lay out the blow later without
            // the weapon.
            f.Whole = DamageToDeal();
            f.Poise = poiseDamage * RunningPower * _speedScale;
            f.Type = damageType;
            f.Wound = WoundLeft;
            f.Mix = MixLeft;
            f.MasterDamage = masterDamage;
            f.MaxStack = maxStack;
            // Stores StackPower, which is 1 while couched, because Build divides the cap by it as
            // CapStack does.
            f.RunningPower = StackPower;
            f.TooCloseDamage = tooCloseDamage;
            // The absolute inner reach; zero without a weapon, which turns the too-close falloff
            // off in Build.
            f.InnerReach = _weapon != null ? _weapon.Reach * _weapon.InnerReach : 0f;
            f.SetAgainstCharge = _weapon is PiercingWeapon set ? set.setAgainstCharge : 0f;
            if (_weapon is MeleeWeapon gap)
            {
                f.GapChance = gap.gapChance;
                f.GapRange = gap.gapRange;
                f.GapPierce = gap.gapPierce;
            }
        }

        /// <summary>
        /// Lays out the same blow <see cref="Claim"/> lays out, using nothing but the state <see cref="Fill"/>
        /// has captured, so it can be run where there is no weapon at all.
        /// </summary>
        internal static Net.Combat.HitClaim Build(in Net.Combat.BlowFacts f, Character attacker, Character victim,
            Hurtbox part, bool onShield, Vector2 attackerAt, Vector2 victimAt)
        {
            // Direction follows the line between the two positions and falls back to f.Aim when
            // they are within 0.01 of each other.
            var gap = victimAt - attackerAt;
            var direction = gap.sqrMagnitude > 0.0001f
                ? gap.normalized
                : f.Aim;
            // An unedged blow goes out flat and physical, without scaling; a hook pulls, so its
            // direction is reversed.
            if (!f.Edged)
                return new Net.Combat.HitClaim
                {
                    shield = onShield, part = part != null ? part.name : "",
                    damage = f.Whole, whole = f.Whole, poise = f.Poise,
                    direction = f.Strike == Player.Strike.Hook ? -direction : direction,
                    from = attackerAt, type = DamageType.Physical,
                    wound = f.Wound, mix = f.Mix
                };

            float scale = part != null ? part.damageMultiplier : 1f;
            if (f.Master) scale *= f.MasterDamage;
            if (f.SetAgainstCharge > 0f && RunningOnto(victim, attacker)) scale *= f.SetAgainstCharge;
            // The too-close falloff uses the given positions, gap length minus the victim's
            // radius, over the inner reach.
            if (!f.Master && f.InnerReach > 0.01f && victim != null)
                scale *= Mathf.Lerp(f.TooCloseDamage, 1f,
                    Mathf.Clamp01((gap.magnitude - victim.Radius) / f.InnerReach));
            var poise = f.Poise;
            float armorPierce = 0f, bleed = 0f, knockdown = 0f;
            var combo = f.Finishing;
            if (combo != null)
                switch (combo.bonus)
                {
                    case ComboBonus.Damage:
                        scale *= combo.amount;
                        break;
                    case ComboBonus.Stagger:
                        poise *= combo.amount;
                        break;
                    case ComboBonus.ArmorPierce:
                        armorPierce = Mathf.Clamp01(combo.amount);
                        break;
                    case ComboBonus.Bleed:
                        bleed = Mathf.Max(0f, combo.amount);
                        break;
                    case ComboBonus.Knockdown:
                        knockdown = Mathf.Max(0.3f, combo.amount);
                        break;
                }

            // The gap roll applies only to thrusts off the shield whose edge-to-edge distance is
            // within GapRange.
            if (!onShield && !f.Master && f.GapChance > 0f && f.Strike == Player.Strike.Thrust && victim != null &&
                attacker != null && gap.magnitude - attacker.Radius - victim.Radius <= f.GapRange &&
                Random.value < Mathf.Clamp01(f.GapChance))
                armorPierce = Mathf.Max(armorPierce, f.GapPierce);
            // The same cap as CapStack. A 1.6 head with maxStack 2.4 and running power 1 is capped
            // at 2.4.
            scale = Mathf.Min(scale,
                Mathf.Max(part != null ? part.damageMultiplier : 1f, Mathf.Max(1f, f.MaxStack)) /
                Mathf.Max(1f, f.RunningPower));

            return new Net.Combat.HitClaim
            {
                shield = onShield, part = part != null ? part.name : "",
                damage = f.Whole * scale, whole = f.Whole, direction = direction,
                from = attackerAt, type = f.Type, poise = poise, wound = f.Wound, mix = f.Mix,
                lane = f.Lane, master = f.Master, riposte = f.Riposte,
                pierce = armorPierce, bleed = bleed, knockdown = knockdown
            };
        }

        /// <summary>
        /// An arrow's <see cref="Net.Combat.HitClaim"/>, with the contact point relative to what it struck.
        /// </summary>
        internal Net.Combat.HitClaim ArrowClaim(Character victim, Hurtbox part, bool onShield, Collider2D other,
            Vector2 point)
        {
            // A shield hit uses the victim's shield transform and unscaled damage. A body hit uses
            // the part's transform and multiplier. The point is turned into that local space so
            // both machines place it the same.
            bool onPlate = onShield && victim != null;
            float scale = !onShield && part != null ? part.damageMultiplier : 1f;
            var board = onPlate ? Shield.On(victim) : null;
            var from = onShield
                ? board != null ? board.transform : null
                : part != null ? part.transform : null;
            if (from != null)
                point = (Vector2)from.InverseTransformPoint(point);

            return new Net.Combat.HitClaim
            {
                shield = onShield, part = part != null ? part.name : "", point = point,
                damage = DamageToDeal() * scale, whole = DamageToDeal(),
                direction = HitDirection(other),
                from = IncomingFrom(Attacker, victim),
                type = damageType, poise = poiseDamage * _speedScale,
                pierce = _arrow != null ? _arrow.SpeedPierce : 0f,
                wound = WoundLeft, mix = MixLeft
            };
        }

        /// <summary>A blow's full sequence - dodge, shields, guards, the body - worked from a
        /// <see cref="Net.Combat.HitClaim"/> and a <see cref="Net.Combat.Defence"/>.
        /// <param name="blow">Which beat of the attacker's combo landed, or -1.</param></summary>
        internal void Resolve(Net.Combat.HitClaim claim, Character victim, Character attacker,
            Net.Combat.Defence defence, int blow = -1, Vector2? at = null, StuckBlade.Held laid = default)
        {
            // Replays a claimed blow on the deciding machine. The order is dodge, burn, shield,
            // saber ward, guard, hilt catch, and then the body.
            var health = victim != null ? victim.Health : null;
            if (health == null || health.IsDead) return;

            var part = Net.Combat.CombatNet.Part(victim, claim.part);
            var incoming = (Vector2)victim.transform.position - claim.from;
            var where = at ?? (part != null ? part.Center : (Vector2)victim.transform.position);

            // Dodged - perfect or good.
            if (!claim.master && defence.perfectDodge || defence.evaded)
            {
                Dodged(claim, victim, attacker, defence);
                return;
            }

            bool crushing = CrushingTo(victim);

            if (claim.shield && crushing && Burning)
            {
                var planted = Shield.On(victim);
                if (planted != null && !planted.canParry)
                    Burn(planted, where, claim.direction, claim.whole, attacker);
            }

            // A plain board takes the whole blow and can be bitten, with wrap over the rim. A
            // parry shield that parried gives a guard. Otherwise the blow falls to the body, torso
            // by default, and the guard counts as met only on the lane.
            if (claim.shield && !crushing)
            {
                var board = Shield.On(victim);
                if (board != null)
                {
                    if (!board.canParry)
                    {
                        board.Take(claim.whole, where, claim.direction, claim.wound, attacker);
                        ShieldSound(victim, board, claim.whole);
                        BiteInto(board, where, attacker, claim.wound, claim.whole, laid);
                        if (Wrap > 0f && !claim.master)
                            OverTheRim(victim, attacker, claim.whole * Wrap, claim.direction, claim);
                        return;
                    }

                    if (defence.parried)
                    {
                        ShieldSound(victim, board, claim.whole);
                        Guarded(victim, attacker, true, true, damage: claim.whole, cameFrom: claim.from,
                            laid: laid);
                        return;
                    }

                    part ??= Aiming.Find(victim, Hurtbox.Region.Torso);
                    where = at ?? (part != null ? part.Center : (Vector2)victim.transform.position);
                    defence.met = defence.met && (victim.FullBlock || victim.Stance == claim.lane);
                }
            }

            if (Lightsaber.Wards(victim, _weapon))
            {
                Guarded(victim, attacker, true, false, 0f, claim.from);
                return;
            }

            // Met - or parried short, which is the same thing the impact looks like.
            float scale = 1f;
            // The same guard rules as in Strike: a wrong lane lets wrongSideThrough pass, wrap
            // lets Wrap pass, and anything else is a full block or parry.
            if (defence.guarded && (!claim.master && !crushing || defence.parried))
            {
                if (!defence.met)
                {
                    victim.Block(false, incoming * 0.5f, where, claim.whole * (1f - victim.wrongSideThrough), false,
                        true);
                    scale = victim.wrongSideThrough;
                }
                else if (Wrap > 0f && !defence.parried)
                {
                    victim.Block(false, incoming * 0.5f, where, claim.whole * (1f - Wrap));
                    scale = Wrap;
                }
                else
                {
                    if (defence.parried)
                    {
                        var board = Shield.Buckler(victim);
                        if (board != null)
                            ShieldSound(victim, board, claim.whole);
                    }

                    Guarded(victim, attacker, true, defence.parried && !crushing, claim.whole, claim.from, laid);
                    return;
                }
            }

            if (!claim.master && !crushing && part != null && part.region == Hurtbox.Region.Arm &&
                ProceduralWeapon.Wielded(victim) is { IsDrawn: true } hafted &&
                Random.value < hafted.handGuard)
            {
                victim.Block(false, incoming * 0.5f, where, claim.whole);
                return;
            }

            // NPC weighing happens here only under server judging.
            bool showdown = Net.Combat.CombatNet.ServerJudged;
            if (showdown) NpcBrain.Weigh(victim, attacker, claim.damage * scale);
            Damagable.PierceNext = claim.pierce;
            Damagable.BleedNext = claim.bleed;
            // The ring applies only to a morphed melee weapon on lane 0.
            Damagable.RingNext = _weapon is MeleeWeapon ringing && ringing.Morphed && claim.lane == 0
                ? ringing.overTopRing
                : 0f;
            health.Damage(claim.damage * scale, claim.direction, claim.type, claim.poise, attacker, part,
                claim.wound, claim.mix);
            Damagable.PierceNext = 0f;
            Damagable.BleedNext = 0f;
            Damagable.RingNext = 0f;
            if (claim.riposte && ProceduralWeapon.Wielded(victim) is MeleeWeapon held) held.BreakOff();
            // The knockdown needs the victim alive after the blow and carrying a FallOver.
            if (claim.knockdown > 0f && victim.IsAlive && victim.TryGetComponent(out FallOver floor))
                floor.Fall(claim.direction, claim.knockdown);

            OpenWith(part, health, claim.damage * scale, claim.wound, at, claim.direction);
            if (_weapon is MeleeWeapon lodged && part != null)
                StuckBlade.TryLodge(lodged, part, health, claim.damage * scale, false, laid);
            if (claim.master) MasterLanded(victim, attacker);
            if (_weapon is MeleeWeapon told)
            {
                // A known combo beat is passed on; -1 uses the plain Landed.
                if (blow >= 0) told.Landed(blow);
                else told.Landed();
            }

            Net.Combat.CombatNet.ToAttacker(attacker, 0f, false, false, 0f, true, _landedWet);
            if (showdown) NpcBrain.Struck(victim, attacker, true, claim.damage * scale, null);
            PlayHitSound(health.material, health);
        }

        /// <summary>The dodge path of <see cref="Resolve"/>.</summary>
        private static void Dodged(in Net.Combat.HitClaim claim, Character victim, Character attacker,
            in Net.Combat.Defence defence)
        {
            // Only a perfect dodge against a non-master blow rewards the dodger. An evasion, or a
            // dodge of a master strike, does nothing here.
            if (claim.master || !defence.perfectDodge) return;

            victim.ReadyMasterStrike();
            // Gives back the roll's stamina cost plus the perfect-dodge bonus.
            if (victim.Stamina != null) victim.Stamina.Give(victim.Stamina.roll + victim.perfectDodgeBreath);
            if (attacker != null) attacker.Stagger(victim.perfectDodgeStagger);
            NpcBrain.Countered(attacker);
            Net.Combat.CombatNet.ToAttacker(attacker, victim.perfectDodgeStagger, false, false, 0f, false);
            CameraFeel.Current?.Slow(0.45f, 0.25f);
        }

        /// <summary>
        /// The shield's own ring when a blow meets it, louder for a harder hit; otherwise the plain hit sound.
        /// </summary>
        private void ShieldSound(Character holder, Shield shield, float whole)
        {
            var clip = shield.material == HitMaterial.Metal ? "Combat/Hit/ShieldMetal"
                : shield.material == HitMaterial.Wood ? "Combat/Hit/ShieldWood"
                : null;
            // Louder for harder hits: 0.7 at 0 damage, up to 1 at 40 or more. 20 damage gives
            // 0.85.
            float degree = Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(whole / 40f));

            // Falls back to the plain hit sound when the shield's material has no clip or the
            // clash is not played.
            if (clip != null && Net.Combat.DuelFidelity.Clash(holder, clip, transform.position, degree * 1f, soundRange, 1f))
            {
                Noise.Make(transform.position, 9f, NoiseKind.Clash, _weapon != null ? _weapon.player : null);
            }
            else
            {
                PlayHitSound(shield.material, null, true);
            }
        }

        /// <summary>A thrown weapon is knocked out of its flight; anything else just misses.</summary>
        private Outcome PastTheirCopy()
        {
            // A throw is knocked out of flight; a held swing just misses.
            if (IsThrown && _body != null) KnockDown(_body);
            return Outcome.Missed;
        }

        /// <summary>
        /// How much a running blow and the ride add to this swing; 1 when neither does.
        /// </summary>
        private float RunningPower
        {
            get
            {
                // A running blow multiplies by runningDamage, and the mounted factor multiplies on
                // top of it.
                var power = _arrow == null && !IsThrown && _weapon is MeleeWeapon blade && blade.RunningBlow
                    ? blade.runningDamage
                    : 1f;
                return power * RiddenPower;
            }
        }

        /// <summary>
        /// The mount's momentum into a blow swung from the saddle.
        /// </summary>
        private float RiddenPower
        {
            get
            {
                // Only a held, mounted swing gets mount momentum. Couched lances and thrusts are
                // flagged, and _struckNow supplies the target.
                if (_arrow != null || IsThrown || _weapon == null || Attacker == null || !Attacker.Mounted)
                    return 1f;
                return MountedPower.Of(Attacker, _struckNow, _weapon.Couched,
                    _weapon.WoundType == WeaponType.Spear || _weapon is MeleeWeapon m && m.IsThrusting);
            }
        }

        /// <summary>The damage the weapon would deal right now, without committing a swing.</summary>
        public float Harm => DamageToDeal();

        /// <summary>
        /// Exposes WoundLeft.
        /// </summary>
        public WoundKind Wound => WoundLeft;

        /// <summary>Whether the victim's weapon catches an arrow.</summary>
        private static bool CatchesArrow(Character victim) =>
            ProceduralWeapon.Wielded(victim) is { } weapon && (Lightsaber.Lit(weapon) || Random.value < weapon.catchesArrows);

        /// <summary>
        /// Opens the wound a landed blow leaves.
        /// </summary>
        private void OpenUp(Hurtbox part, Damagable damagable, float scale) =>
            OpenWith(part, damagable, DamageToDeal() * scale, WoundLeft);

        /// <summary>The wound a blow leaves on flesh. <paramref name="at"/> and <paramref name="way"/> give
        /// where and which way it went through; when missing, the blade's own tip and motion are used.</summary>
        private void OpenWith(Hurtbox part, Damagable damagable, float dealt, WoundKind left, Vector2? at = null,
            Vector2? way = null)
        {
            // _landedWet is reset first, so ToAttacker reports 0 whenever no flesh wound opens.
            _landedWet = 0f;
            if (_weapon == null || _arrow != null || damagable.material != HitMaterial.Flesh ||
                damagable.LastBlowStopped || damagable.LastBlowSoaked) return;

            // Force is the dealt damage over 30, clamped to 0..1, so a blow of 30 or more opens at
            // full force.
            float force = Mathf.Clamp01(dealt / 30f);
            if (part != null)
            {
                var area = part.Box;
                // The wound sits 35% of the way from the box's nearest point to the blade toward
                // the part's centre.
                var through = Vector2.Lerp(area.ClosestPoint(at ?? _weapon.BladeTip), part.Center, 0.35f);
                // Direction precedence: the given way, then the tip velocity when faster than 2
                // units a second, then the weapon's aim.
                var sweep = way.HasValue && way.Value.sqrMagnitude > 0.0001f ? way.Value : _sweep.sqrMagnitude > 4f ? _sweep : _weapon.AimDirection;
                bool cuts = left == WoundKind.Cut || left == WoundKind.Stab;
                bool burst = left == WoundKind.Blunt && part.region == Hurtbox.Region.Head && damagable.IsDead &&
                             force > 0.6f && Random.value < burstsHeads;
                bool guts = left == WoundKind.Cut && part.region == Hurtbox.Region.Torso && force > 0.7f &&
                            Random.value < spillsGuts * (damagable.IsDead ? 2f : 1f);
                // A seed decided where the blow landed makes every machine open it the same way.
                var seed = Net.Combat.CombatNet.Opened(damagable.Owner, part, through, sweep, force, cuts, burst,
                    guts);
                // A non-zero seed runs Open inside a seeded random scope; zero runs it with the
                // ordinary random.
                if (seed != 0)
                {
                    using var scope = Net.Combat.NetRandom.Scope(seed);
                    Open(part, through, sweep, force, cuts, burst, guts);
                }
                else Open(part, through, sweep, force, cuts, burst, guts);
            }

            BloodyBlade.Wet(_weapon, force);
            _landedWet = force;
        }

        /// <summary>Cuts, bursts or spills at the given part.</summary>
        public static void Open(Hurtbox part, Vector2 through, Vector2 sweep, float force, bool cuts, bool burst,
            bool guts)
        {
            // Cut and stab wounds draw blood and gore; a head burst and spilled guts are separate
            // flags.
            if (cuts)
            {
                Blood.Cut(part, through, sweep, force);
                Gore.Cut(part, through, sweep, force);
            }

            if (burst) Gore.BurstHead(part, sweep);
            if (guts) Guts.Spill(part, through, sweep);
        }

        /// <summary>
        /// What happens when a strike is blocked.
        /// </summary>
        private void Guarded(Character victim, Character attacker, bool met = true, bool? parriedAs = null,
            float? damage = null, Vector2? cameFrom = null, StuckBlade.Held laid = default,
            bool haft = true)
        {
            // A parry defaults to the victim parrying on the met lane. A parried bind hits the
            // haft at 60%.
            var from = cameFrom ?? IncomingFrom(attacker, victim);
            var push = (Vector2)victim.transform.position - from;
            var at = _hitbox.ClosestPoint(victim.transform.position);
            bool parried = parriedAs ?? victim.IsParrying && met;
            victim.Block(parried, push, at, damage ?? DamageToDeal());
            if (haft && Flight == null && _weapon is MeleeWeapon bound)
                HaftBind.Met(bound, victim, (damage ?? DamageToDeal()) * (parried ? 0.6f : 1f), laid);
            if (Flight == null && _weapon != null)
            {
                _weapon.Dull(EdgeHit.Blocked);
                _weapon.Blocked();
            }

            if (Flight == null && _weapon is MeleeWeapon notched) notched.Caught(parried, victim);
            if (parried && Flight == null && _weapon is MeleeWeapon)
            {
                victim.ReadyMasterStrike();
                NpcBrain.Countered(attacker);
                // A parried held swing costs its thrower parriedCost stamina.
                if (attacker != null && attacker.Stamina != null) attacker.Stamina.Spend(parriedCost);
            }

            // The shake only happens for the local attacker hitting someone else, stronger for a
            // parry.
            if (PlayerMovement.Mine(attacker) && !PlayerMovement.Mine(victim))
                CameraShaker.Shake(parried ? CameraShaker.Kind.Block : CameraShaker.Kind.LandedHit,
                    parried ? 1.2f : 0.8f);
            var flight = Flight;
            if (flight == null && _weapon is MeleeWeapon)
                Net.Combat.CombatNet.ToAttacker(attacker, parried ? victim.parryStagger : 0f, true, parried,
                    parried ? parriedCost : 0f, false);

            // Flights are deflected; a parried held swing staggers the attacker by the victim's
            // parryStagger.
            if (flight != null) Deflect(flight, push);
            else if (parried && attacker != null)
                attacker.Stagger(victim.parryStagger);

            NpcBrain.Struck(victim, attacker, false, 0f, null);
        }

        /// <summary>The body doing this damage in flight - a thrown weapon or an arrow - or null for a held swing.
        /// </summary>
        private Rigidbody2D Flight
        {
            // Null means a held swing. A bare hitbox with no weapon counts as in flight on any
            // parent Rigidbody2D.
            get
            {
                if (IsThrown) return _body;
                if (_arrow != null) return _arrow.Body;
                if (_weapon == null) return GetComponentInParent<Rigidbody2D>();
                return null;
            }
        }

        /// <summary>
        /// Turns a flying weapon or arrow aside when it is blocked.
        /// </summary>
        private void Deflect(Rigidbody2D flight, Vector2 push)
        {
            // An arrow turns back along the push; anything else is knocked down.
            if (TryGetComponent(out Arrow arrow))
            {
                arrow.Deflect(-push);
                return;
            }

            KnockDown(flight);
        }

        /// <summary>
        /// Turns a thrown weapon's flight across its own motion and ends the throw.
        /// </summary>
        private void KnockDown(Rigidbody2D flight)
        {
            var velocity = flight.linearVelocity;
            // Turns the velocity a quarter turn, at 12% speed, in a random direction, and
            // subtracts 4% of it. (10, 0) becomes (-0.4, ±1.2).
            flight.linearVelocity = new Vector2(-velocity.y, velocity.x) * (Random.value < 0.5f ? -0.12f : 0.12f) -
                                    velocity * 0.04f;
            EndThrow();
        }

        /// <summary>Raised when a blow gets past a raised guard that was facing the wrong way.</summary>
        public static event Action<Character, Character> PastGuard;

        /// <summary>
        /// Caps a blow's stacked multipliers at whatever the struck part is worth on its own, or maxStack,
        /// whichever is more.
        /// </summary>
        private float CapStack(float scale, Hurtbox part) =>
            Mathf.Min(scale, Mathf.Max(part != null ? part.damageMultiplier : 1f, maxStack) /
                             Mathf.Max(1f, StackPower));

        /// <summary><see cref="RunningPower"/>, except while a lance is couched.</summary>
        private float StackPower => CouchLive ? 1f : RunningPower;

        /// <summary>
        /// True while the lance is lowered and the rider is mounted.
        /// </summary>
        private bool CouchLive =>
            _arrow == null && !IsThrown && _weapon != null && _weapon.Couched
            && Attacker != null && Attacker.Mounted;

        /// <summary>
        /// The victim must be sprinting, with velocity toward the attacker above 1.5 units a
        /// second.
        /// </summary>
        private static bool RunningOnto(Character victim, Character attacker)
        {
            if (victim == null || attacker == null || !victim.IsSprinting || victim.rb == null) return false;
            var toward = (Vector2)(attacker.transform.position - victim.transform.position);
            return toward.sqrMagnitude > 0.0001f && Vector2.Dot(victim.rb.linearVelocity, toward.normalized) > 1.5f;
        }

        /// <summary>
        /// How much plate covers the part a couched lance met.
        /// </summary>
        private float _couchPlate;
        /// <summary>
        /// The force of the last wound opened, passed to ToAttacker so the attacker's side knows
        /// how bloody the blow was.
        /// </summary>
        private float _landedWet;

        /// <summary>
        /// The character the current strike is resolving against.
        /// </summary>
        private Character _struckNow;

        /// <summary>
        /// The couch pierce share, reduced by the plate over the part: a share of 0.6 with half
        /// plate gives 0.3. It also stores the plate for MixLeft and zeroes it when not couched.
        /// </summary>
        private float Couching(Character victim, Hurtbox part)
        {
            if (!CouchLive)
            {
                _couchPlate = 0f;
                return 0f;
            }

            _couchPlate = ArmorPiece.PlateOver(victim, part ? part.region : Hurtbox.Region.Torso);
            return MountedPower.CouchShare(Attacker, victim) * (1f - _couchPlate);
        }

        /// <summary>
        /// Whether a master strike is under way.
        /// </summary>
        private bool Master => _weapon is MeleeWeapon swung && swung.MasterStrike && swung.IsAttacking;

        /// <summary>
        /// Whether this held swing crushes through the victim's guard.
        /// </summary>
        private bool CrushingTo(Character victim) =>
            Flight == null && _weapon is MeleeWeapon hand && hand.Crushes(victim);

        /// <summary>
        /// Whether the weapon behind this held swing is a lit saber, read at every touch.
        /// </summary>
        private bool Burning => Flight == null && !IsThrown && Lightsaber.Lit(_weapon);

        /// <summary>
        /// Whether the weapon <paramref name="attacker"/> wields crushes through the victim's guard.
        /// </summary>
        internal static bool Crushes(Character attacker, Character victim)
        {
            // The static form, for callers holding only the two characters.
            return ProceduralWeapon.Wielded(attacker) is MeleeWeapon hand && hand.Crushes(victim);
        }

        /// <summary>
        /// Whether the guard can be read against the swing's lane, and in <paramref name="met"/> whether it
        /// is on that lane.
        /// </summary>
        private bool Lane(Character victim, Character attacker, out bool met)
        {
            // Returns false for flights, non-melee and attackerless blows, leaving met true. For
            // held swings it reports whether the guard stance equals the lane or is a full block.
            met = true;
            if (Flight != null || _weapon is not MeleeWeapon melee || attacker == null) return false;
            met = victim.FullBlock || victim.Stance == melee.StrikeLane;
            return true;
        }

        /// <summary>
        /// A roll timed right through a held swing counts as a perfect dodge: it readies a master strike,
        /// gives back stamina and staggers the attacker.
        /// </summary>
        private bool PerfectDodge(Damagable damagable, Character attacker)
        {
            // The roll must still be invulnerable and within perfectDodgeWithin of starting.
            // ClaimHit is used up, so this swing cannot hit the dodger again.
            var victim = damagable.Owner;
            if (victim == null || Flight != null || _weapon is not MeleeWeapon ||
                !victim.IsRollInvulnerable || victim.SinceRollStart > victim.perfectDodgeWithin ||
                !ClaimHit(damagable))
                return false;

            victim.ReadyMasterStrike();
            if (victim.Stamina != null)
                victim.Stamina.Give(victim.Stamina.roll + victim.perfectDodgeBreath);
            if (attacker != null) attacker.Stagger(victim.perfectDodgeStagger);
            NpcBrain.Countered(attacker);
            Net.Combat.CombatNet.ToAttacker(attacker, victim.perfectDodgeStagger, false, false, 0f, false);
            if (PlayerMovement.Mine(victim)) CameraFeel.Current?.Slow(0.45f, 0.25f);

            return true;
        }

        /// <summary>
        /// The thump of a master strike landing.
        /// </summary>
        private static void MasterLanded(Character victim, Character attacker)
        {
            // Always staggers the victim for 0.5; the camera stop and shake only happen when
            // either side is local.
            if (victim != null) victim.Stagger(0.5f);
            if (PlayerMovement.Mine(attacker) || PlayerMovement.Mine(victim))
            {
                CameraFeel.Current?.Stop(0.1f);
                CameraShaker.Shake(CameraShaker.Kind.LandedHit, 1.5f);
            }
        }

        /// <summary>
        /// Whether a thrust's tip is actually on the part, within a tolerance for the steel's thickness.
        /// </summary>
        private static bool OnPoint(Collider2D part, MeleeWeapon pole)
        {
            // The tolerance is 15% of the reach, clamped to 0.3..0.55: a reach of 2 gives 0.3, 3
            // gives 0.45, and 5 is held at 0.55.
            var tip = pole.BladeTip;
            float thickness = Mathf.Clamp(pole.Reach * 0.15f, 0.3f, 0.55f);
            return (part.ClosestPoint(tip) - tip).sqrMagnitude <= thickness * thickness;
        }

        /// <summary>
        /// Damage share for a blow from inside the weapon's reach: 1 when there is no inner reach, otherwise
        /// between <see cref="tooCloseDamage"/> at the hand and full damage at the weapon's inner reach.
        /// </summary>
        private float TooClose(Character attacker, Character victim)
        {
            // With a reach of 2 and an inner reach of 0.5 the cap is 1. A gap of 0.4 gives 0.35 +
            // 0.65 × 0.4 = 0.61.
            float cap = _weapon.Reach * _weapon.InnerReach;
            if (cap <= 0.01f) return 1f;
            float gap = Vector2.Distance(attacker.transform.position, victim.transform.position) - victim.Radius;
            return Mathf.Lerp(tooCloseDamage, 1f, Mathf.Clamp01(gap / cap));
        }

        /// <summary>
        /// One line per blow weighed - who struck whom, which way the blade came, the defender's guard, and
        /// the outcome.
        /// </summary>
        private void Log(Character victim, Character attacker, string outcome)
        {
            string Name(int lane) => lane switch { 0 => "Top", -1 => "Left", _ => "Right" };
            // Logs only when one side is a PlayerMovement with logBlows on, and only for melee
            // swings.
            if (!((victim as PlayerMovement ?? attacker as PlayerMovement) is { logBlows: true })) return;
            if (_weapon is not MeleeWeapon melee) return;
            Debug.Log($"[blow] {(attacker ? attacker.name : "?")} -> {(victim ? victim.name : "?")}: " +
                      $"came {Name(melee.StrikeLane)}, guard {(victim ? Name(victim.Stance) : "-")}" +
                      $"{(victim != null && victim.IsGuarding ? " (up)" : " (down)")}" +
                      $"{(victim != null && victim.IsParrying ? " parrying" : "")}{(Master ? " MASTER" : "")}" +
                      $" => {outcome}");
        }

        /// <summary>Plays a hit sound for the given material at the weapon.</summary>
        public void ClashSound(HitMaterial met = HitMaterial.Metal) => PlayHitSound(met);

        /// <summary>The sound of a blade stuck in a body or a board.</summary>
        public void StuckSound(bool metal)
        {
            // Falls back to a plain metal or flesh hit sound when CombatSounds is not ready.
            if (CombatSounds.Ready) CombatSounds.Stuck(transform.position, metal, soundRange);
            else PlayHitSound(metal ? HitMaterial.Metal : HitMaterial.Flesh);
        }

        /// <summary>Where a blow came from: back along a flight, else the attacker, else this weapon.</summary>
        private Vector2 IncomingFrom(Character attacker, Character victim)
        {
            // A flight counts as coming from one unit behind the victim along its velocity.
            // Otherwise the attacker's position is used, then this object's.
            var flight = Flight;
            if (flight != null && flight.linearVelocity.sqrMagnitude > 0.0001f)
                return (Vector2)victim.transform.position - flight.linearVelocity.normalized;
            if (attacker != null) return attacker.transform.position;
            return transform.position;
        }

        /// <summary>Whether a held blade goes over or under a shield's rim, rolled once per swing and shield.</summary>
        private bool PastTheRim(Shield shield)
        {
            // A lowered shield is passed with chance 1 - carriedCatch, a raised one with 0. A
            // top-lane cut raises the chance to at least overRim, a thrust to underRim.
            if (_weapon is not MeleeWeapon blade || IsThrown || _arrow != null) return false;
            float chance = shield.Raised ? 0f : 1f - shield.carriedCatch;
            if (blade.Current == Player.Strike.Cut && blade.StrikeLane == 0) chance = Mathf.Max(chance, shield.overRim);
            else if (blade.Current == Player.Strike.Thrust) chance = Mathf.Max(chance, shield.underRim);
            if (chance <= 0f) return false;

            int swing = _weapon.AttackId;
            // A new swing forgets the old rolls, so each swing rolls once per shield.
            if (swing != _rimSwingId)
            {
                _rimSwingId = swing;
                _pastTheRim.Clear();
            }

            if (!_pastTheRim.TryGetValue(shield, out var past))
            {
                past = Random.value < chance;
                _pastTheRim[shield] = past;
            }

            return past;
        }

        /// <summary>Whether the blow goes through an open hole in a shield, rolled once per swing and shield.</summary>
        private bool ThroughHole(Shield shield)
        {
            var tip = _weapon != null && _arrow == null && !IsThrown ? _weapon.BladeTip : (Vector2)transform.position;
            float open = shield.OpenAt(tip);
            // Openings of 0.05 or less never let a blow through. Above that, the opening is the
            // chance.
            if (open <= 0.05f) return false;

            int swing = _weapon != null && _arrow == null ? _weapon.AttackId : 0;
            if (swing != _holeSwingId)
            {
                _holeSwingId = swing;
                _throughHole.Clear();
            }

            if (!_throughHole.TryGetValue(shield, out var through))
            {
                through = Random.value < open;
                _throughHole[shield] = through;
            }

            return through;
        }

        /// <summary>True the first time a target is struck in this swing.</summary>
        private bool ClaimHit(Damagable target)
        {
            // Returns false for a target already struck in this swing.
            NewSwing();
            return _hitThisSwing.Add(target);
        }

        /// <summary>True the first time a board is struck in this swing.</summary>
        private bool ClaimBoard(Shield board)
        {
            NewSwing();
            return _boardsThisSwing.Add(board);
        }

        private void NewSwing()
        {
            // Arrows and bare hitboxes always use 0, so their sets clear only when the id changes
            // from something else, such as the -1 after BeginThrow.
            int swing = _weapon != null && _arrow == null ? _weapon.AttackId : 0;
            if (swing == _swingId) return;
            _swingId = swing;
            _hitThisSwing.Clear();
            _boardsThisSwing.Clear();
        }

        /// <summary>Which way the blow travels.</summary>
        private Vector2 HitDirection(Collider2D other)
        {
            // Precedence: a throw's velocity, then an arrow's ground velocity, then the tip's
            // sweep when fast, then the weapon's aim, and finally the line from this object to the
            // target.
            if (IsThrown)
            {
                var velocity = _body != null ? _body.linearVelocity : Vector2.zero;
                if (velocity.sqrMagnitude > 0.0001f) return velocity.normalized;
            }

            if (_arrow != null && _arrow.GroundVelocity.sqrMagnitude > 0.0001f)
                return _arrow.GroundVelocity.normalized;
            if (_weapon != null && _arrow == null && _sweep.sqrMagnitude > 4f) return _sweep.normalized;
            if (_weapon != null) return _weapon.AimDirection;

            var away = (Vector2)(other.transform.position - transform.position);
            return away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.zero;
        }

        private void PlayHitSound(HitMaterial material, Damagable struck = null, bool shield = false)
        {
            // The noise is made first, even when a later branch plays the sound: a clash for
            // bodies and shields, an impact otherwise.
            Noise.Make(transform.position, 9f, struck != null || shield ? NoiseKind.Clash : NoiseKind.Impact,
                _weapon != null ? _weapon.player : null);
            if (_weapon != null && Lightsaber.Struck(_weapon, transform.position, material,
                    struck != null && struck.LastBlowStopped || shield)) return;
            // A custom player gets the first say when firearms are resolving, when the server does
            // not judge, or when CombatSounds is not ready. A stopped blow is played as metal.
            if ((Firearms.FirearmNet.Resolving || !Net.Combat.CombatNet.ServerJudged || !CombatSounds.Ready) &&
                OwnHitSound != null &&
                OwnHitSound(struck != null && struck.LastBlowStopped ? HitMaterial.Metal : material)) return;
            if (CombatSounds.Ready)
            {
                CombatSounds.Hit(transform.position, material, WoundLeft, _weapon, struck, shield,
                    Mathf.Clamp01(DamageToDeal() / 40f), soundRange);
                return;
            }

            // When WeaponSounds plays, or there is no table, nothing else is played.
            if (WeaponSounds.Struck(_weapon, transform.position, 1f) || hitSounds == null) return;

            HitSound hit = default;
            for (int i = 0; i < hitSounds.Length; i++)
                if (hitSounds[i].material == material)
                {
                    hit = hitSounds[i];
                    break;
                }

            if (hit.audio != null)
                AudioManager.SpawnSound(hit.audio, transform.position, true, soundRange, 1f, false, 0.9f, 1.1f, 1f,
                    false, true, null, 1f, AudioBus.Combat, false, false);
        }
    }

    /// <summary>
    /// One entry of the hitSounds table. PlayHitSound matches on material and plays the first entry
    /// found.
    /// </summary>
    [Serializable]
    public struct HitSound
    {
        public string name;
        public HitMaterial material;
        public AudioResource audio;
    }
}
