/*
 * Damagable takes blows and turns them into health loss, wounds, stagger, shoves and
 * dismemberment. Damage is the entry point. It drops blows on remote characters unless CombatNet
 * is replaying, and when CombatNet.Tells holds it broadcasts the blow with a seed, then lands it
 * under that seed. Land runs in order: buckler, armour, the static next-blow modifiers, stamina
 * soaking, health, wounds and vitals, concussion, poise, flinch, knockback, part impulses and
 * severing. While CombatNet.Presenting is set, Land copies the outcomes in CombatNet.Told instead
 * of rolling them, and health never drops below PresentedLeast. Health lives in a CharacterStats
 * if one is found, otherwise in a saved local float, and every death passes through Die and then
 * GoDown.
 */
using static Core.Enums;
using Net.Combat;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using CameraShaker = Camera.CameraShaker;

/// <summary>
/// Anything that takes blows: health (its own or a <see cref="CharacterStats"/>), armour,
/// stamina soaking, poise, wounds and what a blow does to the body after it lands.
/// </summary>
public class Damagable : MonoBehaviour, Saving.ISaved
{
    /// <summary>
    /// Only HitMaterial.Flesh goes through armour, stamina soaking, wounds, gore and blood; any
    /// other value skips all of those.
    /// </summary>
    public HitMaterial material;
    /// <summary>
    /// Awake fills this from parents, then from the Character's children; if it is still null,
    /// Health, MaxHealth, IsInvincible and saving use the local fields.
    /// </summary>
    [Tooltip("Leaving empty uses local health")]
    public CharacterStats stats;
    /// <summary>
    /// Only used when no Character was found: the effect spawns at the transform plus this offset
    /// and is destroyed after 20 seconds.
    /// </summary>
    public Vector2 hitEffectOffset;
    public GameObject hitEffect;
    public UnityEngine.Events.UnityEvent onDamaged;
    public UnityEngine.Events.UnityEvent onStaggered;
    public UnityEngine.Events.UnityEvent onDied;

    /// <summary>
    /// IsInvincible reads this only when stats is null; any negative value counts, not just -1.
    /// </summary>
    [Header("Health")]
    [Tooltip("-1 means it cannot be killed. It still reacts to hits, it just never runs out. Ignored if CharacterStats is also present on object")]
    public float localMaxHealth = 100f;
    /// <summary>
    /// HitCorpse reuses this to space out blows on a fallen body as well.
    /// </summary>
    [Tooltip("Seconds after a hit where nothing can hit it again. One swing already lands only once per target on its own - this spaces out separate attacks.")]
    public float invulnerability = 0.15f;

    [Header("Player's Buffer")]
    [Tooltip("Share of a hit taken on armour that still goes to health while stamina soaks it.")]
    [Range(0f, 1f)]
    public float staminaLeak = 0.4f;
    /// <summary>
    /// Land uses the larger of this and staminaLeak for head hits, so setting it below staminaLeak
    /// has no effect.
    /// </summary>
    [Tooltip("The same for a hit to the head: rolling with a blow saves the shoulders, not the skull inside the helmet.")]
    [Range(0f, 1f)]
    public float headStaminaLeak = 0.7f;
    /// <summary>
    /// With MaxHealth 100 and 0.2, a blow of 20 or more after armour still wounds even when stamina
    /// soaks all of it.
    /// </summary>
    [Tooltip("A hit this big a share of max health wounds even while stamina soaks it.")]
    [Range(0f, 1f)]
    public float woundsThrough = 0.2f;

    /// <summary>
    /// Shove is knockback times damage over knockbackDamage, clamped to knockbackRange. With 4, 25
    /// and (0.4, 2.5): 50 damage gives 2, so a shove of 8; 5 damage gives 0.2, clamped to 0.4, so
    /// 1.6.
    /// </summary>
    [Header("Hit Reaction")]
    [Tooltip("How hard a hit of Knockback Damage shoves the body. Needs a Rigidbody2D to do anything.")]
    public float knockback = 4f;
    [Tooltip("The damage that shoves by exactly Knockback. Harder hits throw further, lighter ones barely nudge.")]
    [Min(0.01f)]
    public float knockbackDamage = 25f;
    /// <summary>
    /// x is the lower multiple and y the upper; Land clamps the damage ratio to them.
    /// </summary>
    [Tooltip("Knockback never goes below or above these multiples of Knockback, however small or big the hit.")]
    public Vector2 knockbackRange = new Vector2(0.4f, 2.5f);
    [Tooltip("How hard a hit throws the body parts around.")]
    public float hitImpulse = 2f;
    /// <summary>
    /// GoDown passes knockback times this to the active ragdoll, or as velocity to the plain
    /// ragdoll.
    /// </summary>
    [Tooltip("Extra shove multiplier on the blow that kills it. The ragdoll caps the result.")]
    public float deathKnockback = 1.2f;

    /// <summary>
    /// Starting poise is max(0, maxPoise). At 0, any positive poise damage drops it below zero and
    /// staggers, except inside the stagger-proof window.
    /// </summary>
    [Header("Poise")]
    [Tooltip("Poise damage it soaks before staggering. 0 staggers on every hit, -1 never staggers.")]
    public float maxPoise = 40f;
    [Tooltip("Seconds a broken stance leaves it unable to move, attack or roll.")]
    public float staggerDuration = 0.6f;
    [Tooltip("Seconds without taking a hit before poise starts coming back.")]
    public float poiseRegenDelay = 1.5f;
    /// <summary>
    /// Applied lazily in SettlePoise from elapsed time, not per frame.
    /// </summary>
    [Tooltip("Poise recovered per second once it does.")]
    public float poiseRegen = 25f;
    /// <summary>
    /// A stagger blocks new staggers for its own duration plus this.
    /// </summary>
    [Tooltip("Seconds after a stagger ends where it cannot be staggered again, so it cannot be stunlocked.")]
    public float staggerImmunity = 0.8f;
    [Tooltip("Body part impulse on a stagger, used instead of the normal hit impulse.")]
    public float staggerImpulse = 2.5f;
    /// <summary>
    /// With 2.5, a head blow carrying 20 poise damage takes 50, more than the default 40 poise, so
    /// it staggers alone.
    /// </summary>
    [Tooltip("Poise damage landing on the head, times the blow's. A knock to the head breaks a stance far sooner.")]
    public float headPoiseMultiplier = 2.5f;
    [Tooltip("Seconds a stance broken by a head hit leaves it dazed, instead of the normal stagger.")]
    public float headStaggerDuration = 1.3f;
    /// <summary>
    /// Scale is lerp(armourPoise, 1, afterArmour / rawDamage). A blow of 40 reduced to 10 gives
    /// lerp(0.4, 1, 0.25) = 0.55 of its poise damage.
    /// </summary>
    [Tooltip("Share of a blow's poise damage still landing when the armour it met took all of the blow - steel and padding spread the knock, so an armoured body keeps its feet far longer. In between it goes with how much got through.")]
    [Range(0f, 1f)]
    public float armourPoise = 0.4f;

    [Header("Wounded")]
    [Tooltip("Chance a cut to the head opens the throat, at a blow of throatFullDamage or more - it pumps blood and bleeds out fast. Less for a lighter blow (none below throatDamage), and less for a point (throatStab); never a blunt one.")]
    [Range(0f, 1f)]
    public float throatChance = 0.35f;
    [Tooltip("Wound damage a head blow needs before it can open the throat at all.")]
    public float throatDamage = 15f;
    [Tooltip("Wound damage at which a cut to the head opens the throat at the full throatChance; the chance rises to it from nothing at throatDamage.")]
    public float throatFullDamage = 60f;
    [Tooltip("A point to the head opens the throat this much less often than an edge drawn across it.")]
    [Range(0f, 1f)]
    public float throatStab = 0.4f;
    /// <summary>
    /// Multiplies the bleed of the fresh wound the throat cut came with.
    /// </summary>
    [Tooltip("How much harder an opened throat bleeds than any other wound - deadly, but seconds, not one: time to clutch it or get it bound.")]
    public float throatBleed = 4f;
    [Tooltip("Seconds it clutches its throat.")]
    public float throatClutch = 2.5f;
    /// <summary>
    /// For an NpcBrain the chance is scaled by lerp(1, 0.25, skill), so at skill 1 it is 0.25 *
    /// 0.25 = 0.0625.
    /// </summary>
    [Tooltip("Chance a hard enough blow to an arm knocks the weapon out of the hand - anybody's, the player's too.")]
    [Range(0f, 1f)]
    public float disarmChance = 0.25f;
    [Tooltip("Wound damage an arm blow needs before it can disarm.")]
    public float disarmDamage = 12f;
    [Tooltip("Chance a blow to the head hard enough to stagger knocks the weapon out of the hand - anybody's, the player's too.")]
    [Range(0f, 1f)]
    public float headDisarmChance = 0.2f;

    /// <summary>
    /// Chance is corpseSever * strength * (1 - armour against chop), where strength is damage / 30
    /// clamped to 0..1. A 15-damage blow on bare flesh gives 0.3 * 0.5 = 0.15.
    /// </summary>
    [Header("Corpse")]
    [Tooltip("Chance a full-strength blow on a body already down takes the part it lands on clean off.")]
    [Range(0f, 1f)]
    public float corpseSever = 0.3f;
    /// <summary>
    /// Impulse is corpsePush * part mass * (0.5 + strength), so even a weak blow moves a part by
    /// half of full force.
    /// </summary>
    [Tooltip("How fast a blow shoves a body part lying on the ground.")]
    public float corpsePush = 1.5f;

    /// <summary>One-shot modifiers for the next blow, set by whatever lands it.</summary>
    public static float PierceNext;
    /// <summary>
    /// These are static and shared by every Damagable. Land only reads them: PierceNext and GapNext
    /// pull armoured damage back toward the unarmoured value, GapNext also skips the armour pieces,
    /// BleedNext raises the fresh wound's bleed by 1 + BleedNext, ThroatSureNext drops the damage
    /// and stab scaling from ThroatOdds, and RingNext goes to Concussion as at least 1.
    /// </summary>
    public static float BleedNext;
    public static float GapNext;
    public static bool ThroatSureNext;
    public static float RingNext;

    /// <summary>The least health a presented (replayed) blow leaves; only the deciding side kills.</summary>
    private const float PresentedLeast = 0.01f;

    /// <summary>
    /// Set when the blow's wound is blunt; passed to Dismemberment.TrySever in Land and again on
    /// death.
    /// </summary>
    private bool _crushing;
    private Character _character;
    private Rigidbody2D _body;
    private BodyPartSway[] _parts;
    private Ragdoll _ragdoll;
    private Dismemberment _dismemberment;
    private ActiveRagdoll _active;
    private Wounds _wounds;
    /// <summary>
    /// Time before which IgnoresHits is true; each landed blow sets it to now plus invulnerability.
    /// </summary>
    private float _nextHitTime;
    /// <summary>
    /// Poise is stored as of _poiseStamp; SettlePoise adds regen from then up to now before anyone
    /// reads or changes it.
    /// </summary>
    private float _poise;
    private float _poiseStamp;
    /// <summary>
    /// Time before which BreakPoise and stagger are refused.
    /// </summary>
    private float _staggerProofUntil;
    private float _localHealth;
    /// <summary>
    /// True while stats.ApplyDamage runs from inside this class, so OnStatsDepleted leaves the
    /// death to the caller, which can give it a direction.
    /// </summary>
    private bool _inHit;
    /// <summary>
    /// The part, hurtbox and region of the latest blow; GoDown and LastRegion still read them after
    /// Land returns.
    /// </summary>
    private RagdollPart _hitPart;
    private Hurtbox _hitBox;
    private Hurtbox.Region? _hitRegion;
    /// <summary>
    /// Last non-zero blow direction, used by GoDown when it is handed a zero direction.
    /// </summary>
    private Vector2 _lastDirection;
    private float _nextCorpseHit;
    private float _lastPoiseHit = float.NegativeInfinity;
    /// <summary>
    /// Reused buffer that ArmorPiece.Take fills with the pieces a blow met. A non-empty list later
    /// means the blow landed on armour; GapNext clears it.
    /// </summary>
    private readonly System.Collections.Generic.List<ArmorPiece> _caught = new System.Collections.Generic.List<ArmorPiece>();

    /// <summary>
    /// Raised only by Suffer, with the damage applied after any presented cap.
    /// </summary>
    public event System.Action<float> Suffered;
    public static event System.Action<Damagable> AnyDied;
    /// <summary>
    /// Carries the damage after buckler, armour and soaking, not the health actually lost, and
    /// fires even when invincible.
    /// </summary>
    public static event System.Action<Damagable, Character, float> AnyDamaged;

    /// <summary>
    /// Only local health is saved; health held by a CharacterStats is left out, and this returns
    /// null.
    /// </summary>
    Saving.SavePhase Saving.ISaved.Phase => Saving.SavePhase.Final;

    JToken Saving.ISaved.Save()
    {
        if (stats == null)
            return new JValue(Saving.Saves.Round(_localHealth));
        return null;
    }

    /// <summary>
    /// Expects the numeric token written by Save.
    /// </summary>
    void Saving.ISaved.Load(JToken data)
    {
        if (stats == null)
            _localHealth = (float)data;
    }

    /// <summary>
    /// True when armour changed the wound kind or left under a quarter of the unarmoured damage.
    /// </summary>
    public bool LastBlowStopped { get; private set; }
    /// <summary>
    /// True when stamina soaked the blow so well that it did not wound.
    /// </summary>
    public bool LastBlowSoaked { get; private set; }
    /// <summary>
    /// The highest ArmorPiece.Kind value among the pieces the last blow met.
    /// </summary>
    public ArmorPiece.Kind? LastBlowMet { get; private set; }
    public Character LastAttacker { get; private set; }
    /// <summary>
    /// Only updated when a blow from an attacker actually lowered health.
    /// </summary>
    public float LastAttackerAt { get; private set; } = float.NegativeInfinity;
    /// <summary>
    /// Only updated by blows that carry a direction.
    /// </summary>
    public float LastStruckAt { get; private set; } = float.NegativeInfinity;
    public float LastHealthDamage { get; private set; }
    public Hurtbox.Region? LastRegion => _hitRegion;

    public float Health => stats != null ? stats.health : _localHealth;

    public float MaxHealth => stats != null ? stats.MaxHealth : localMaxHealth;

    public bool IsDead { get; private set; }

    /// <summary>
    /// Under stats the flag lives there; locally, a negative localMaxHealth means the health never
    /// runs out.
    /// </summary>
    public bool IsInvincible => stats != null ? stats.isInvincible : localMaxHealth < 0f;

    /// <summary>
    /// Reading this applies pending regen and moves _poiseStamp, so it is not a pure read.
    /// </summary>
    public float Poise
    {
        get
        {
            SettlePoise();
            return _poise;
        }
    }

    /// <summary>
    /// Roll and parry invulnerability come from the Character; Damage still lets ignored blows
    /// through while CombatNet is replaying or resolving.
    /// </summary>
    public bool IgnoresHits =>
        IsDead
        || Time.time < _nextHitTime
        || (_character != null && (_character.IsRollInvulnerable || _character.IsParryInvulnerable));

    public Character Owner => _character;

    public Faction Faction => _character != null ? _character.faction : Faction.Neutral;

    public bool HasHurtboxes { get; private set; }

    /// <summary>
    /// The upper bound is at least throatDamage + 1, so InverseLerp never gets an empty range. With
    /// ThroatSureNext, the full throatChance applies however light the blow.
    /// </summary>
    private float ThroatOdds(float woundDamage, WoundKind? wound)
    {
        if (ThroatSureNext)
            return throatChance;
        return throatChance
               * Mathf.InverseLerp(throatDamage, Mathf.Max(throatDamage + 1f, throatFullDamage), woundDamage)
               * (wound.GetValueOrDefault() == WoundKind.Stab ? throatStab : 1f);
    }

    private void Awake()
    {
        // Components are found up the hierarchy first, then the body parts, ragdoll and
        // dismemberment under the Character root, or under this object when there is no Character.
        _character = GetComponentInParent<Character>();
        _body = GetComponentInParent<Rigidbody2D>();
        if (stats == null)
            stats = GetComponentInParent<CharacterStats>(true);
        if (stats == null && _character != null)
            stats = _character.GetComponentInChildren<CharacterStats>(true);

        Transform root = _character != null ? _character.transform : transform;
        _parts = root.GetComponentsInChildren<BodyPartSway>(true);
        _ragdoll = root.GetComponentInChildren<Ragdoll>(true);
        _dismemberment = root.GetComponentInChildren<Dismemberment>(true);
        HasHurtboxes = root.GetComponentInChildren<Hurtbox>(true) != null;
        _active = root.GetComponentInChildren<ActiveRagdoll>(true);
        // Adds an ActiveRagdoll only when a ragdoll exists and Dismemberment.Spares is false for
        // this character.
        if (_active == null && _ragdoll != null && !Dismemberment.Spares(_character))
            _active = _ragdoll.gameObject.AddComponent<ActiveRagdoll>();

        // A negative maxPoise starts poise at 0; BreakPoise then refuses all poise damage.
        _poise = Mathf.Max(0f, maxPoise);
        if (stats == null)
            _localHealth = localMaxHealth;
    }

    private void OnEnable()
    {
        // The subscription matches OnDisable, so a disabled object does not react to its stats
        // running out.
        if (stats != null)
            stats.HealthDepleted += OnStatsDepleted;
    }

    private void OnDisable()
    {
        if (stats != null)
            stats.HealthDepleted -= OnStatsDepleted;
    }

    /// <summary>
    /// Handles deaths that stats reports on its own, from outside Land and Suffer. It dies with no
    /// direction and no chopping.
    /// </summary>
    private void OnStatsDepleted()
    {
        if (_inHit || IsDead)
            return;
        Die(Vector2.zero, false);
    }

    /// <summary>
    /// Runs before scene load, so statics left over from a previous play session in the editor
    /// start at zero.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetCombo()
    {
        PierceNext = 0f;
        BleedNext = 0f;
        GapNext = 0f;
        ThroatSureNext = false;
        RingNext = 0f;
    }

    /// <summary>
    /// True damage with no direction, poise, attacker or part: no shove, flinch, stagger or armour.
    /// </summary>
    public void Damage(float damage)
    {
        Damage(damage, DamageType.True);
    }

    public void Damage(float damage, DamageType damageType)
    {
        Damage(damage, Vector2.zero, damageType, 0f, null, null, null, null);
    }

    /// <summary>
    /// Damage takes every optional argument straight through to Land. Only the direction, poise
    /// damage and part enable shoves, stagger and armour.
    /// </summary>
    public void Damage(float damage, Vector2 direction, DamageType damageType, float poiseDamage = 0f, Character attacker = null, Hurtbox hitPart = null, WoundKind? wound = null, DamageMix? mix = null)
    {
        // A character CombatNet counts as remote only takes blows when they are being replayed.
        if (CombatNet.Remote(_character) && !CombatNet.Replaying)
            return;
        // Invulnerability windows are skipped while replaying or resolving, so a blow the other
        // side has already decided still plays out.
        if (IgnoresHits && !CombatNet.Replaying && !CombatNet.Resolving)
            return;

        // Wakes an NPC that its LOD had stilled before any of the hit logic reads its state.
        Rouse();

        if (CombatNet.Tells(_character))
        {
            // The blow is told to the others with the seed its rolls run off, so they land it alike.
            int seed = NetRandom.Fresh();
            CombatNet.Damaged(this, seed, damage, direction, damageType, poiseDamage, attacker, hitPart, wound, mix);
            BlowRecord record = CombatNet.Decide(this);
            // The finally makes sure Decided always pairs with Decide, even when Land throws.
            try
            {
                using (NetRandom.Scope(seed))
                {
                    Land(damage, direction, damageType, poiseDamage, attacker, hitPart, wound, mix);
                }
            }
            finally
            {
                CombatNet.Decided(record);
            }
            return;
        }

        Land(damage, direction, damageType, poiseDamage, attacker, hitPart, wound, mix);
    }

    /// <summary>
    /// Clamps to [PresentedLeast, max(PresentedLeast, MaxHealth)]: with MaxHealth 100, -5 becomes
    /// 0.01 and 150 becomes 100, so the presenting side cannot kill by itself.
    /// </summary>
    private void HoldHealth(float health)
    {
        float held = Mathf.Clamp(health, PresentedLeast, Mathf.Max(PresentedLeast, MaxHealth));
        if (stats != null)
        {
            stats.SetHealth(held, true);
            return;
        }
        _localHealth = held;
    }

    /// <summary>
    /// Land resolves one blow into its effects. It copies the outcomes of CombatNet.Told when
    /// presenting, and otherwise rolls them and writes them into the BlowRecord for the other side.
    /// </summary>
    private void Land(float damage, Vector2 direction, DamageType damageType, float poiseDamage, Character attacker, Hurtbox hitPart, WoundKind? wound, DamageMix? mix)
    {
        // When presenting, there is a told result to copy and no record is made; when deciding,
        // the record is filled and no told result exists.
        bool presenting = CombatNet.Presenting;
        ResultWord? told = presenting ? CombatNet.Told : (ResultWord?)null;
        BlowRecord record = presenting ? null : BlowRecord.Of(_character);
        // Sampled before any change, so LastHealthDamage is the real drop in health.
        float healthBefore = Health;

        _hitPart = hitPart != null ? hitPart.Part : null;
        _hitBox = hitPart;
        _hitRegion = hitPart != null ? hitPart.region : (Hurtbox.Region?)null;
        // Directionless blows keep the previous direction and strike time.
        if (direction.sqrMagnitude > 0.0001f)
        {
            _lastDirection = direction.normalized;
            LastStruckAt = Time.time;
        }
        _nextHitTime = Time.time + invulnerability;
        LastBlowStopped = false;
        LastBlowSoaked = false;
        LastBlowMet = null;
        _crushing = wound.GetValueOrDefault() == WoundKind.Blunt;

        // Only arrows into flesh on a Character are scaled by depth, but depth is also passed to
        // Vitals.Struck for every wound kind.
        float depth = Vitals.Depth(wound);
        if (wound.GetValueOrDefault() == WoundKind.Arrow && _character != null && material == HitMaterial.Flesh)
            damage *= depth;

        // The pre-armour damage and wound kind, kept for Concussion and armourPoise.
        float rawDamage = damage;
        WoundKind rawWound = wound.GetValueOrDefault(WoundKind.Blunt);

        if (_character != null && material == HitMaterial.Flesh && damage > 0f)
        {
            WoundKind landed = wound.GetValueOrDefault(WoundKind.Blunt);
            float unarmoured = damage;

            // The buckler cuts frontStop of the blow when the blow comes from within about 60
            // degrees of facing (dot above 0.5) and does not hit a leg.
            Shield buckler = Shield.Buckler(_character);
            if (buckler != null && direction.sqrMagnitude > 0.0001f && _hitRegion.GetValueOrDefault() != Hurtbox.Region.Leg
                && Vector2.Dot(_character.FacingVector.normalized, -direction.normalized) > 0.5f)
                damage *= 1f - buckler.frontStop;

            // ArmorPiece.Take hands back the damage left, updates landed with the wound kind that
            // reaches flesh, and fills _caught with the pieces met; an unknown region counts as
            // Torso.
            damage = ArmorPiece.Take(_character, _hitRegion.GetValueOrDefault(Hurtbox.Region.Torso), direction, ref landed, damage, _caught, mix);
            foreach (ArmorPiece piece in _caught)
            {
                if (piece != null && (!LastBlowMet.HasValue || piece.material > LastBlowMet.Value))
                    LastBlowMet = piece.material;
            }

            // PierceNext of 0.5 with 40 raw and 10 after armour gives 25.
            if (PierceNext > 0f)
                damage = Mathf.Lerp(damage, unarmoured, PierceNext);
            // A gap bypasses the armour: damage moves toward raw, the wound becomes the blow's own
            // kind or a stab, and the list empties, so the blow no longer counts as on armour.
            if (GapNext > 0f)
            {
                damage = Mathf.Lerp(damage, unarmoured, GapNext);
                landed = wound.GetValueOrDefault(WoundKind.Stab);
                _caught.Clear();
            }

            ArmorPiece.MaybeKnockOff(_character, _hitRegion.GetValueOrDefault(Hurtbox.Region.Torso), direction, unarmoured, wound.GetValueOrDefault(WoundKind.Blunt), _caught);
            // Compares with the blow's own kind, defaulting to Blunt. A blunt blow that armour
            // turned into nothing else is only stopped when under a quarter gets through.
            LastBlowStopped = landed != wound.GetValueOrDefault(WoundKind.Blunt) || damage < unarmoured * 0.25f;
            // Keeps wound null for a kindless blow that stayed blunt, so later defaults still
            // apply.
            if (wound.HasValue || landed != WoundKind.Blunt)
                wound = landed;
        }

        // Presented blows take the deciding side's wound kind and stopped flag over the local
        // armour result.
        if (told.HasValue)
        {
            wound = told.Value.Wound;
            LastBlowStopped = told.Value.Stopped;
        }

        float afterArmour = damage;
        float felt = damage;
        bool wounded = true;
        // Only flesh that met at least one armour piece counts, unless the told result says
        // otherwise.
        bool onArmour = told.HasValue ? told.Value.OnArmour : _caught.Count > 0 && material == HitMaterial.Flesh;

        // Soak returns the share stamina took, 0 to 1. Damage becomes the unsoaked part plus the
        // leak of the soaked part: 20 fully soaked with 0.4 leak leaves 8.
        if (_character != null && _character.Stamina != null && damage > 0f && !IsInvincible && onArmour)
        {
            float soaked = _character.Stamina.Soak(damage);
            float leak = _hitRegion == Hurtbox.Region.Head ? Mathf.Max(staminaLeak, headStaminaLeak) : staminaLeak;
            damage = damage * (1f - soaked) + damage * soaked * leak;
            bool through = afterArmour >= MaxHealth * woundsThrough;
            // Anything under 0.99 soaked still wounds; so does a blow past woundsThrough of max
            // health.
            wounded = soaked < 0.99f || through;
            LastBlowSoaked = !wounded;
            // A fully soaked blow is felt at half its after-armour damage, for blood and wound
            // size.
            felt = soaked < 0.99f ? damage : afterArmour * 0.5f;
        }

        if (told.HasValue)
        {
            wounded = told.Value.Wounded;
            LastBlowSoaked = told.Value.Soaked;
            felt = told.Value.Felt;
        }

        // What is written here is what the others copy when the blow is presented to them.
        if (record != null)
        {
            record.Wound = wound;
            record.Felt = felt;
            record.Stopped = LastBlowStopped;
            record.Soaked = LastBlowSoaked;
            record.Wounded = wounded && material == HitMaterial.Flesh;
            record.OnArmour = onArmour;
        }

        // Invincible bodies skip health, but wounds, shoves and stagger below still happen.
        if (!IsInvincible)
        {
            if (told.HasValue)
            {
                // The presenting side sets health to the decided value instead of subtracting.
                HoldHealth(told.Value.After);
            }
            else if (stats != null)
            {
                _inHit = true;
                stats.ApplyDamage(damage, damageType);
                _inHit = false;
            }
            else
            {
                _localHealth = Mathf.Max(0f, _localHealth - damage);
            }
            // Keeps a presented blow from killing locally; death comes from the deciding side.
            if (presenting && Health <= 0f)
                HoldHealth(0f);
        }

        LastHealthDamage = Mathf.Max(0f, healthBefore - Health);
        if (attacker != null && LastHealthDamage > 0f)
        {
            LastAttacker = attacker;
            LastAttackerAt = Time.time;
        }

        // Shake weight is afterArmour / 25 clamped to 0.5..2: 10 damage gives 0.5 and 50 damage
        // gives 2.
        float weight = Mathf.Clamp(afterArmour / 25f, 0.5f, 2f);
        // The camera shakes for the local player being hit, or for landing a hit that CombatNet
        // has not already foretold.
        if (PlayerMovement.Mine(_character))
            CameraShaker.Shake(CameraShaker.Kind.PlayerHurt, weight);
        else if (PlayerMovement.Mine(attacker) && !CombatNet.Foretold(attacker, _character))
            CameraShaker.Shake(CameraShaker.Kind.LandedHit, weight);

        onDamaged?.Invoke();
        AnyDamaged?.Invoke(this, attacker, damage);

        // Only characters get blood, wounds, vitals and gore; bare objects only spawn hitEffect.
        if (_character != null)
        {
            if (material == HitMaterial.Flesh && wounded)
            {
                Blood.Wound(_character, hitPart, direction, felt, attacker);
                // Wounds is looked up once, on the first wounding blow, and cached.
                if (_wounds == null)
                    _wounds = _character.GetComponent<Wounds>();
                Wounds.Wound fresh = _wounds != null
                    ? _wounds.Take(hitPart, wound.GetValueOrDefault(WoundKind.Blunt), felt, hitPart != null ? hitPart.Center : (Vector2)_character.transform.position)
                    : null;
                if (fresh != null && BleedNext > 0f)
                    fresh.bleed *= 1f + BleedNext;

                // Cut, stab or arrow count as edged, but the throat check below also rules arrows
                // out.
                bool edged = wound == WoundKind.Cut
                             || wound.GetValueOrDefault() == WoundKind.Stab
                             || wound.GetValueOrDefault() == WoundKind.Arrow;

                bool throatCut;
                // When presenting, the throat is cut only if told so. Otherwise it needs an edged
                // non-arrow head blow of at least throatDamage, a roll under ThroatOdds, and a
                // second roll at or above the neck armour's cover.
                if (presenting)
                    throatCut = told.HasValue && told.Value.Vital == VitalHit.ThroatCut;
                else
                    throatCut = fresh != null && _active != null && edged
                                && wound.GetValueOrDefault() != WoundKind.Arrow
                                && _hitRegion == Hurtbox.Region.Head
                                && felt >= throatDamage
                                && Random.value < ThroatOdds(felt, wound)
                                && Random.value >= ArmorPiece.OverNeck(_character, direction);

                // A throat cut replaces the normal vital check, so Vitals.Struck is not rolled for
                // this blow.
                if (throatCut && fresh != null && _active != null)
                {
                    fresh.bleed *= throatBleed;
                    _active.CutThroat(direction, throatClutch);
                    if (record != null)
                        record.Vital = VitalHit.ThroatCut;
                }
                else if (fresh != null && presenting)
                {
                    // Presented blows replay the decided vital on the fresh wound.
                    if (told.HasValue)
                        Vitals.Apply(told.Value.Vital, this, _character, fresh, direction, false);
                }
                else if (fresh != null)
                {
                    // Vitals.Struck picks and applies the vital hit locally; the result goes into
                    // the record.
                    VitalHit vital = Vitals.Struck(this, _character, fresh, wound.GetValueOrDefault(WoundKind.Blunt), depth, felt, direction);
                    if (record != null)
                        record.Vital = vital;
                }
            }

            // Gore strength is afterArmour / 30, at a point jittered by up to 0.04 around the
            // part.
            if (hitPart != null && material == HitMaterial.Flesh)
                Gore.Strike(hitPart, hitPart.Center + Random.insideUnitCircle * 0.04f, direction, wound.GetValueOrDefault(WoundKind.Blunt), afterArmour / 30f, _caught);
        }
        else if (hitEffect != null)
        {
            Destroy(Instantiate(hitEffect, transform.position + (Vector3)hitEffectOffset, Quaternion.identity), 20f);
        }

        // A blow that empties health dies through Die, with its direction and chopping allowed.
        if (!IsInvincible && Health <= 0f)
        {
            if (PlayerMovement.Mine(attacker))
                CameraShaker.Shake(CameraShaker.Kind.Kill, 1f);
            Die(direction, true);
            return;
        }

        // A presented killing blow stops here without dying locally; the deciding side's death is
        // told separately.
        if (told.HasValue && told.Value.Killed)
        {
            if (PlayerMovement.Mine(attacker))
                CameraShaker.Shake(CameraShaker.Kind.Kill, 1f);
            return;
        }

        // Better fighters keep hold of their weapon.
        NpcBrain npc = _character as NpcBrain;
        // Skill 0 keeps full chances, skill 1 cuts them to a quarter; non-NPCs always use 1.
        float skillScale = npc != null ? Mathf.Lerp(1f, 0.25f, Mathf.Clamp01(npc.skill)) : 1f;

        // Disarm rolls only happen on the deciding side.
        if (!presenting && _active != null && _hitRegion.GetValueOrDefault() == Hurtbox.Region.Arm && wounded
            && felt >= disarmDamage && Random.value < disarmChance * skillScale)
            _active.Disarm();

        bool headHit = _hitRegion == Hurtbox.Region.Head;
        // Concussion gets the pre-armour and after-armour damage when deciding, or replays the
        // told ring and reel when presenting.
        if (headHit && _character != null && material == HitMaterial.Flesh && _character.TryGetComponent(out Concussion concussion))
        {
            if (!presenting)
                concussion.Blow(rawDamage, afterArmour, rawWound, _caught.Count > 0, direction, Mathf.Max(1f, RingNext));
            else if (told.HasValue)
                concussion.Ring(told.Value.Rung, told.Value.Reel);
        }

        // Character.PoiseTaken scales poise damage first; armour then lowers it further with how
        // much of the blow it held back.
        float poiseScale = _character != null ? _character.PoiseTaken : 1f;
        if (onArmour && rawDamage > 0f)
            poiseScale *= Mathf.Lerp(armourPoise, 1f, Mathf.Clamp01(afterArmour / rawDamage));

        // Presented blows stagger for exactly the told seconds; deciding blows run the poise math,
        // where head hits take more poise and daze for longer.
        float stagger = presenting
            ? Staggered(told.HasValue ? told.Value.Stagger : 0f)
            : BreakPoise((headHit ? poiseDamage * headPoiseMultiplier : poiseDamage) * poiseScale, headHit ? headStaggerDuration : staggerDuration);
        bool staggered = stagger > 0f;
        if (record != null)
            record.Stagger = stagger;

        if (!presenting && staggered && headHit && _active != null && Random.value < headDisarmChance * skillScale)
            _active.Disarm();

        // The flinch happens for any directed blow or any stagger, unless CaptureChest reports the
        // character as unshaken.
        if (_active != null && (direction.sqrMagnitude > 0.0001f || staggered) && !Modes.Brawl.CaptureChest.Unshaken(_character))
            _active.Flinch(direction, weight, _hitRegion.GetValueOrDefault(Hurtbox.Region.Torso), stagger);

        if (staggered && _character != null && _character.TryGetComponent(out BodyLanguage bodyLanguage))
            bodyLanguage.Pushed(direction, headHit);

        // Everything below needs a direction, so directionless blows end here.
        if (direction.sqrMagnitude < 0.0001f)
            return;

        direction = direction.normalized;
        // Uses damage after soaking, not afterArmour, so a soaked blow shoves less.
        float shove = knockback * Mathf.Clamp(damage / knockbackDamage, knockbackRange.x, knockbackRange.y);
        if (_character != null)
        {
            if (!Modes.Brawl.CaptureChest.Unshaken(_character))
                _character.AddKnockback(direction * shove);
            // Dust appears only when the shove exceeds the base knockback, that is when the ratio
            // is above 1.
            if (shove > knockback)
                ImpactEffects.Dust(new Vector2(_character.transform.position.x, _character.GroundY), 0.4f);
        }
        else if (_body != null)
        {
            // Bodies without a Character but with a Rigidbody2D get the shove as an impulse.
            _body.AddForce(direction * shove, ForceMode2D.Impulse);
        }

        // Every sway part is pushed against the blow, harder on a stagger.
        float impulse = staggered ? staggerImpulse : hitImpulse;
        foreach (BodyPartSway part in _parts)
        {
            if (part != null)
                part.AddImpulse(-direction, impulse);
        }

        // A Lightsaber attacker severs the struck part outright unless the blow was soaked; other
        // blows try a sever scaled by how hurt that hurtbox is.
        if (!presenting && _dismemberment != null && !LastBlowSoaked && _hitPart != null && Lightsaber.Cuts(attacker))
        {
            _dismemberment.Sever(_hitPart, Fling(direction, attacker));
            return;
        }

        if (!presenting && _dismemberment != null && !LastBlowSoaked)
            _dismemberment.TrySever(Fling(direction, attacker), false, _hitPart, _crushing,
                _wounds != null && _hitBox != null ? _wounds.Hurt(_hitBox) : 1f);
    }

    /// <summary>
    /// Applies a decided stagger with no poise math: it refills poise, starts the proof window and
    /// staggers the character. Zero seconds or no Character does nothing.
    /// </summary>
    private float Staggered(float seconds)
    {
        if (seconds <= 0f || _character == null)
            return 0f;

        _lastPoiseHit = Time.time;
        _poise = Mathf.Max(0f, maxPoise);
        _staggerProofUntil = Time.time + seconds + staggerImmunity;
        _character.Stagger(seconds, false);
        onStaggered?.Invoke();
        return seconds;
    }

    /// <summary>Plays out a blow the deciding side has already landed.</summary>
    public void Told(ResultWord word, Vector2 direction, Hurtbox part)
    {
        // Told plays out a blow the deciding side has already landed. It sets health to the
        // decided value, then replays stagger, concussion and the vital hit on the newest wound at
        // that part, with the same throat handling as Land.
        if (IsDead)
            return;

        if (!IsInvincible)
            HoldHealth(word.After);

        if (_character == null)
            return;

        if (word.Stagger > 0f)
        {
            Staggered(word.Stagger);
            if (_active != null && !Modes.Brawl.CaptureChest.Unshaken(_character))
                _active.Flinch(direction, 1f, part != null ? part.region : Hurtbox.Region.Torso, word.Stagger);
        }

        if ((word.Rung > 0f || word.Reel > 0f) && _character.TryGetComponent(out Concussion concussion))
            concussion.Ring(word.Rung, word.Reel);

        if (word.Vital == VitalHit.None)
            return;

        if (_wounds == null)
            _wounds = _character.GetComponent<Wounds>();
        // Newest(part) is read on the assumption that the local blow already opened the wound this
        // result refers to; when there is none, only the clutch plays for a throat cut.
        Wounds.Wound newest = _wounds != null ? _wounds.Newest(part) : null;

        if (word.Vital != VitalHit.ThroatCut)
        {
            Vitals.Apply(word.Vital, this, _character, newest, direction, false);
            return;
        }

        if (newest != null)
            newest.bleed *= throatBleed;
        if (_active != null)
            _active.CutThroat(direction, throatClutch);
    }

    public void ChopOff(RagdollPart part, bool crushed, Vector2 direction, Character attacker)
    {
        // Parts already severed, or bodies with no Dismemberment, are ignored.
        if (part == null || part.IsSevered || _dismemberment == null)
            return;

        // A crushed part with a Hurtbox is mashed by Gore instead of cut off.
        Hurtbox crushedBox = crushed ? part.GetComponent<Hurtbox>() : null;
        if (crushedBox != null)
        {
            Gore.Crush(crushedBox, direction);
            return;
        }
        _dismemberment.Sever(part, Fling(direction, attacker));
    }

    /// <summary>
    /// BreakPoise returns the stagger seconds, or 0 if the stance held. Regen is settled first, and
    /// the hit time is stamped before the proof check, so blows inside the immunity window still
    /// delay regen.
    /// </summary>
    private float BreakPoise(float amount, float duration)
    {
        if (amount <= 0f || maxPoise < 0f || _character == null || !_character.Stunnable)
            return 0f;

        SettlePoise();
        _lastPoiseHit = Time.time;
        if (Time.time < _staggerProofUntil)
            return 0f;

        // With 40 poise, a 25 hit leaves 15 and holds; a second 25 brings it to -10 and staggers.
        _poise -= amount;
        if (_poise > 0f)
            return 0f;

        // Poise refills on a stagger, so the next stagger needs a full bar again.
        _poise = maxPoise;
        _staggerProofUntil = Time.time + duration + staggerImmunity;
        _character.Stagger(duration, false);
        onStaggered?.Invoke();
        return duration;
    }

    private void SettlePoise()
    {
        // Regen starts from the later of the last settle and the last hit plus the delay. A hit at
        // 10 with a 1.5 delay, read at 12, adds 0.5 * 25 = 12.5.
        float regenFrom = Mathf.Max(_poiseStamp, _lastPoiseHit + poiseRegenDelay);
        if (Time.time > regenFrom)
            _poise = Mathf.Min(Mathf.Max(0f, maxPoise), _poise + (Time.time - regenFrom) * poiseRegen);
        _poiseStamp = Time.time;
    }

    /// <summary>Damage from within - bleeding and the like - with no blow behind it.</summary>
    public void Suffer(float damage)
    {
        // Dead, invincible or non-positive damage does nothing.
        if (IsDead || damage <= 0f || IsInvincible)
            return;

        Rouse();
        // When presenting, the damage is capped so health stays at PresentedLeast at least; a cap
        // of zero or less skips everything, including Suffered.
        if (CombatNet.Presenting)
        {
            damage = Mathf.Min(damage, Health - PresentedLeast);
            if (damage <= 0f)
                return;
        }

        if (stats != null)
        {
            _inHit = true;
            stats.ApplyDamage(damage, DamageType.True);
            _inHit = false;
        }
        else
        {
            _localHealth = Mathf.Max(0f, _localHealth - damage);
        }

        Suffered?.Invoke(damage);
        // Dies with no direction and no chopping, whatever the damage source.
        if (Health <= 0f)
            Die(Vector2.zero, false);
    }

    public bool TakesCorpseHit(Hurtbox part)
    {
        // A corpse hit needs a fallen part and an elapsed corpse cooldown.
        return part != null && part.Fallen && Time.time >= _nextCorpseHit;
    }

    /// <summary>
    /// HitCorpse tries the outcomes in order and stops at the first that applies: sever the part,
    /// kick a part already flying loose, or push its simulated Rigidbody2D. A blow with no
    /// direction picks a random one.
    /// </summary>
    public void HitCorpse(float damage, Vector2 direction, Hurtbox part, Character attacker = null, bool canChop = true)
    {
        if (!TakesCorpseHit(part))
            return;

        _nextCorpseHit = Time.time + invulnerability;
        // Damage of 30 or more counts as full strength.
        float strength = Mathf.Clamp01(damage / 30f);
        Vector2 blow = direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.insideUnitCircle.normalized;

        if (material == HitMaterial.Flesh && _character != null)
            Blood.Wound(_character, part, blow, damage * 0.5f, attacker);

        RagdollPart limb = part.Part;
        if (canChop && _dismemberment != null && limb != null && !limb.IsSevered
            && (Lightsaber.Cuts(attacker) || Random.value < corpseSever * strength * (1f - ArmorPiece.AgainstChop(_character, part.region))))
        {
            _dismemberment.Sever(limb, Fling(blow, attacker));
            return;
        }

        if (part.TryGetComponent(out FlyingPart flying))
        {
            flying.Kick(blow, strength);
            return;
        }

        if (part.TryGetComponent(out Rigidbody2D rigidbody) && rigidbody.simulated)
        {
            rigidbody.AddForce(blow * (corpsePush * rigidbody.mass * (0.5f + strength)), ForceMode2D.Impulse);
            rigidbody.angularVelocity += Random.Range(-250f, 250f) * strength;
        }
    }

    /// <summary>Which way a severed part flies: mostly away from the attacker, a little along the blow.</summary>
    private Vector2 Fling(Vector2 blow, Character attacker)
    {
        // Without an attacker, the part flies along the blow. With one, the throw is 0.7 away plus
        // 0.3 along, normalized: away (1,0) and along (0,1) give (0.7,0.3), about (0.92,0.39).
        Vector2 along = blow.sqrMagnitude > 0.0001f ? blow.normalized : Vector2.zero;
        if (attacker == null || _character == null)
            return along;

        Vector2 away = _character.transform.position - attacker.transform.position;
        if (away.sqrMagnitude < 0.0001f)
            return along;

        Vector2 mixed = away.normalized * 0.7f + along * 0.3f;
        return mixed.sqrMagnitude > 0.0001f ? mixed.normalized : away.normalized;
    }

    /// <summary>
    /// Kill dies without a direction, so GoDown falls back to the last blow direction, and chopping
    /// is allowed.
    /// </summary>
    public void Kill()
    {
        Die(Vector2.zero, true);
    }

    public void KillFrom(Vector2 direction, bool chop = false)
    {
        Die(direction, chop);
    }

    private void Rouse()
    {
        NpcBrain npc = _character as NpcBrain;
        // Only NPCs stilled by their LOD are woken.
        if (npc != null && npc.LodStilled && npc.Lod != null)
            npc.Lod.Rouse();
    }

    private void Die(Vector2 direction, bool chop = true)
    {
        // Die ignores repeat calls. Remote bodies die only during replay, and the presenting side
        // never kills on its own.
        if (IsDead)
            return;

        Rouse();
        if (CombatNet.Remote(_character) && !CombatNet.Replaying)
            return;
        if (CombatNet.Presenting)
            return;

        // Decide and Decided wrap the death the same way Damage wraps a told blow.
        BlowRecord record = CombatNet.Decide(this);
        try
        {
            GoDown(direction, chop);
        }
        finally
        {
            CombatNet.Decided(record);
        }
    }

    private void GoDown(Vector2 direction, bool chop)
    {
        // The death is broadcast before IsDead flips, and only by the side that tells.
        if (CombatNet.Tells(_character))
            CombatNet.Died(_character, direction, chop);

        IsDead = true;
        if (stats != null)
            stats.SetHealth(0f, false);
        else
            _localHealth = 0f;

        // A chopping death tries to sever the last hit part, flung away from the last attacker.
        if (_dismemberment != null && chop)
            _dismemberment.TrySever(Fling(direction, LastAttacker), true, _hitPart, _crushing, 1f);

        foreach (WorldLight.HeightVolume volume in GetComponentsInChildren<WorldLight.HeightVolume>())
            volume.enabled = false;

        // A player body with no ragdoll gets one at death that despawns after 120 seconds.
        if (_ragdoll == null && _character is PlayerMovement)
        {
            _ragdoll = _character.gameObject.AddComponent<Ragdoll>();
            _ragdoll.despawnAfter = 120f;
        }
        // In headless mode, no ActiveRagdoll is added at death.
        if (_active == null && _ragdoll != null && !Core.Headless.Active)
            _active = _ragdoll.gameObject.AddComponent<ActiveRagdoll>();

        onDied?.Invoke();
        AnyDied?.Invoke(this);

        if (_character != null && !PlayerMovement.Mine(_character) && PlayerMovement.Mine(LastAttacker))
            Core.Achievements.Unlock("FIRST_BLOOD");

        if (direction.sqrMagnitude < 0.0001f)
            direction = _lastDirection;

        // A headless player's ragdoll just lets go. Otherwise an active ragdoll not yet ragdolled
        // runs its own death fall with the region hit, and failing that the plain ragdoll is
        // thrown.
        bool headlessPlayer = Core.Headless.Active && _character is PlayerMovement;
        bool activeFall = !headlessPlayer && _active != null && _ragdoll != null && !_ragdoll.IsRagdolled;
        if (headlessPlayer)
            _ragdoll.LetGo();
        else if (activeFall)
            _active.Die(direction, knockback * deathKnockback, _hitRegion);
        else if (_ragdoll != null)
            _ragdoll.Go(direction.normalized * (knockback * deathKnockback));

        if (_character != null)
        {
            // Dust and a body-fall shake play here only when the active ragdoll is not doing its
            // own fall.
            if (!activeFall)
            {
                Vector2 ground = new Vector2(_character.transform.position.x, _character.GroundY);
                ImpactEffects.Dust(ground, 1f);
                CameraShaker.ShakeAt(CameraShaker.Kind.BodyFall, ground, 8f, 1f);
            }
            if (material == HitMaterial.Flesh)
                Blood.BleedOut(_character);
        }
    }
}
