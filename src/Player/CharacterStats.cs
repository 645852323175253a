/*
 * Tracks an entity's health, a non-regenerating extra health pool and a list of timed or permanent
 * stat modifiers, and derives each stat as a base value plus the summed modifiers of one effect
 * type. Sum rebuilds the per-type totals only when _needUpdate is set, so every change to _effects
 * must set that flag. Each frame, Update expires effects, counts down cooldowns, runs periodic
 * heals and damage, regenerates health, then trims health to the maximum. Damage passes through
 * resistance, then extra health, then health, and raises HealthDepleted when health first reaches
 * zero. Save and Load persist health, extra health, effects without a source entity, and running
 * cooldowns.
 */
using System.Collections.Generic;
using static Core.Enums;
using MyBox;
using Net;
using Net.Combat;
using Newtonsoft.Json.Linq;
using Saving;
using UnityEngine;
using UnityEngine.Serialization;

namespace Player
{
    public class CharacterStats : MonoBehaviour, ISaved
    {
        #region Fields

        [Header("Base stats")]
        [Tooltip("Current health")]
        public float health;
        [Tooltip("Whether this entity is invincible")]
        public bool isInvincible;
        
        [Tooltip("Maximum health pool")]
        public float baseMaxHealth = 100f;
        
        [Tooltip("Extra health pool that absorbs damage on top of max health and does not regenerate")]
        [FormerlySerializedAs("baseExtraHealth")]
        public float extraHealth;
        [Tooltip("Amount of health regenerated every health regeneration interval")]
        public float baseHealthRegen = 1f;
        [Tooltip("Additional % multiplying the health regenerated, for effects like 'increase health regen by 5%'")]
        public float baseHealthRegenMultiplier = 1f;
        [Tooltip("Time in seconds between health regeneration ticks")]
        public float baseHealthRegenRate = 5f;
        [Tooltip("Multiplier applied to physical weapon damage dealt")]
        public float basePhysicalDamageMultiplier = 1f;
        /// <summary>
        /// A fraction, while modifiers for it are percentages divided by 100; GetResistance clamps
        /// the total to 0-1.
        /// </summary>
        [Tooltip("Fraction of incoming physical damage negated")]
        public float basePhysicalResistance;
        [Tooltip("Multiplier applied to magical weapon damage dealt")]
        public float baseMagicalDamageMultiplier = 1f;
        [Tooltip("Fraction of incoming magical damage negated")]
        public float baseMagicalResistance;
        [Tooltip("Multiplier applied to mental weapon damage dealt")]
        public float baseMentalDamageMultiplier = 1f;
        [Tooltip("Fraction of incoming mental damage negated")]
        public float baseMentalResistance;
        [Tooltip("Multiplier applied to attack speed")]
        public float baseAttackSpeedMultiplier = 1f;
        [Tooltip("Multiplier applied to movement and sprint speed")]
        public float baseMovementSpeedMultiplier = 1f;
        [Tooltip("Multiplier applied to both attack and pickup/use reach")]
        [FormerlySerializedAs("baseAttackReachMultiplier")]
        public float baseReachMultiplier = 1f;

        [Header("Skills")]
        [Tooltip("Lockpicking skill, 0-100. The higher, the slower the pick sweeps round a lock.")]
        [Range(0f, 100f)]
        public float baseLockpicking = 10f;
        [Tooltip("Pickpocketing skill, 0-100. The higher, the less a purse sways and the less each brush against it is felt.")]
        [Range(0f, 100f)]
        public float basePickpocketing = 10f;

        /// <summary>
        /// StatEffect is a struct, so any change to an element only takes hold when the copy is
        /// written back into the list.
        /// </summary>
        private readonly List<StatEffect> _effects = new  List<StatEffect>();

        /// <summary>
        /// Per-type totals of _effects, rebuilt by Recalculate only when _needUpdate is true.
        /// </summary>
        private readonly Dictionary<EffectType, float> _effectSums = new();

        /// <summary>
        /// Seconds left per effect type; TickCooldown counts the values down and isOnCooldown
        /// treats only positive values as active.
        /// </summary>
        private readonly Dictionary<EffectType, float> _effectCooldown = new();

        private readonly List<EffectOverTime> _effectsOverTime = new();

        /// <summary>
        /// Starts true so the first Sum builds the totals.
        /// </summary>
        private bool _needUpdate = true;

        /// <summary>
        /// Seconds gathered toward the next regeneration tick; the remainder after whole ticks
        /// carries over.
        /// </summary>
        private float _regenClock;
        /// <summary>
        /// Found once in the parents by TickRegen and reused after that.
        /// </summary>
        private Character _body;

        [Header("debugging")] 
        [Tooltip("Logs every effect added, expired or removed, every hit and every heal. Off in play - it runs every frame a bow is drawn.")]
        public bool logEffects;
        /// <summary>
        /// Inputs for the inspector debug buttons below.
        /// </summary>
        public EffectType select;
        public int value;
        public int duration;
        public int cooldown;

        /// <summary>
        /// Overwritten every frame by DebugUpdate, so edits made here in the inspector do not
        /// change the stats.
        /// </summary>
        [Header("stats")] public float currenthealth;
        public float maxhealth;
        public float extrahealth;
        public float healing;
        public float healingRate;
        public float physdamage;
        public float physresistance;
        public float speed;

        #endregion

        #region ISaved
        SavePhase ISaved.Phase => SavePhase.Final;

        /// <summary>
        /// Values pass through Saves.Round; effects with a source entity are skipped.
        /// </summary>
        JToken ISaved.Save()
        {
            var effects = new JArray();
            foreach (var effect in _effects)
            {
                // Effects tied to an entity belong to that entity and are not saved
                if (effect.EntityId != default) continue;

                effects.Add(new JObject
                {
                    ["type"] = effect.Type.ToString(),
                    ["value"] = Saves.Round(effect.Value),
                    ["duration"] = Saves.Round(effect.Duration),
                    ["left"] = Saves.Round(effect.TimeRemaining),
                });
            }

            var cooldowns = new JObject();
            foreach (var kvp in _effectCooldown)
            {
                // Cooldowns that have run out are left out of the save.
                if (kvp.Value <= 0f) continue;
                cooldowns[kvp.Key.ToString()] = Saves.Round(kvp.Value);
            }

            return new JObject
            {
                ["health"] = Saves.Round(health),
                ["extra"] = Saves.Round(extraHealth),
                ["effects"] = effects,
                ["cooldowns"] = cooldowns
            };
        }

        /// <summary>
        /// Effects are restored and _needUpdate set before health is capped against MaxHealth, so
        /// restored MaxHealth modifiers count in that cap. Type names that EffectType no longer has
        /// are skipped, and missing health or extra keys keep the current values.
        /// </summary>
        void ISaved.Load(JToken data)
        {
            // Drop the saveable effects before restoring; effects tied to an entity stay
            _effects.RemoveAll(effect => effect.EntityId == default);

            // Restored effects get the default EntityId, the same as the ones that were saved; a
            // saved negative duration makes them infinite again.
            if (data["effects"] is JArray effects)
                foreach (var token in effects)
                    if (System.Enum.TryParse((string)token["type"], out EffectType type))
                        _effects.Add(new StatEffect
                        {
                            Type = type, Value = (float)token["value"], Duration = (float)token["duration"],
                            TimeRemaining = (float)token["left"],
                        });

            // Cleared even when the data has no cooldowns key.
            _effectCooldown.Clear();
            if (data["cooldowns"] is JObject cooldowns)
                foreach (var kvp in cooldowns)
                    if (System.Enum.TryParse(kvp.Key, out EffectType type))
                        _effectCooldown[type] = (float)kvp.Value;

            _needUpdate = true;
            extraHealth = (float?)data["extra"] ?? extraHealth;
            // For example, a saved health of 150 with MaxHealth 120 loads as 120.
            health = Mathf.Min((float?)data["health"] ?? health, MaxHealth);
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised only by ApplyDamage, when health goes from above zero to zero; SetHealth and
        /// AddHealth never raise it.
        /// </summary>
        public event System.Action HealthDepleted;

        #endregion
        
        #region Properties
        public float MaxHealth => baseMaxHealth + Sum(EffectType.MaxHealth);
        public float ExtraHealth => Mathf.Max(0, extraHealth);
        public bool IsInvincible => isInvincible;
        /// <summary>
        /// For example, base 1 with +2 flat regen and a +50 multiplier modifier gives (1 + 2) × (1
        /// + 50/100) = 4.5 per tick.
        /// </summary>
        public float HealthRegen => (baseHealthRegen + Sum(EffectType.HealthRegen)) * (baseHealthRegenMultiplier + Sum(EffectType.HealthRegenMultiplier) / 100f);
        public float HealthRegenRate => Mathf.Max(0.01f, baseHealthRegenRate + Sum(EffectType.HealthRegenRate));
        /// <summary>
        /// For example, base 0.1 with a modifier of 20 gives 0.1 + 20/100 = 0.3.
        /// </summary>
        public float PhysicalResistance => basePhysicalResistance + + Sum(EffectType.PhysicalDamageResistance) / 100f;
        /// <summary>
        /// Modifiers are percentages: base 1 with +25 gives 1.25.
        /// </summary>
        public float PhysicalDamageMultiplier => (basePhysicalDamageMultiplier + Sum(EffectType.PhysicalDamageMultiplier) / 100f);
        public float MagicalResistance => baseMagicalResistance + + Sum(EffectType.MagicalDamageResistance) / 100f;
        public float MagicalDamageMultiplier => baseMagicalDamageMultiplier + Sum(EffectType.MagicalDamageMultiplier) / 100f;
        public float MentalResistance => baseMentalResistance +  + Sum(EffectType.MentalDamageResistance) / 100f;
        public float MentalDamageMultiplier => baseMentalDamageMultiplier  + Sum(EffectType.MentalDamageMultiplier) / 100f;
        public float AttackSpeedMultiplier => (baseAttackSpeedMultiplier + Sum(EffectType.AttackSpeedMultiplier) / 100f);
        public float MovementSpeedMultiplier => (baseMovementSpeedMultiplier + Sum(EffectType.MovementSpeedMultiplier) / 100f);
        public float ReachMultiplier => baseReachMultiplier + Sum(EffectType.ReachMultiplier) / 100f;

        /// Kept within 0-100 whatever the modifiers add.
        public float Lockpicking => Mathf.Clamp(baseLockpicking + Sum(EffectType.Lockpicking), 0f, 100f);
        /// <summary>
        /// Clamped to 0-100 in the same way as Lockpicking.
        /// </summary>
        public float Pickpocketing => Mathf.Clamp(basePickpocketing + Sum(EffectType.Pickpocketing), 0f, 100f);

        /// A flat bonus added to how much stamina the body can hold.
        public float MaxStaminaBonus => Sum(EffectType.MaxStamina);

        /// A flat bonus added to how fast the body's stamina comes back.
        public float StaminaRegenBonus => Sum(EffectType.StaminaRegen);

        /// Never below 10%, so -100 cannot leave a swing free.
        public float StaminaCostMultiplier => Mathf.Max(0.1f, 1f + Sum(EffectType.StaminaCostMultiplier) / 100f);
        /// <summary>
        /// Negative totals are floored at zero; any other damage type, such as True, gets 1.
        /// </summary>
        public float GetDamageMultiplier(DamageType type) => Mathf.Max(0f, type switch
        {
            DamageType.Physical => PhysicalDamageMultiplier,
            DamageType.Magical => MagicalDamageMultiplier,
            DamageType.Mental => MentalDamageMultiplier,
            _ => 1f
        });
        /// <summary>
        /// The clamp keeps incoming damage from growing or going negative; any other damage type,
        /// such as True, gets 0, so it hits in full.
        /// </summary>
        public float GetResistance(DamageType type) => Mathf.Clamp01(type switch
        {
            DamageType.Physical => PhysicalResistance,
            DamageType.Magical => MagicalResistance,
            DamageType.Mental => MentalResistance,
            _ => 0f
        });

        /// <summary>
        /// A missing entry or an entry at or below zero counts as off cooldown.
        /// </summary>
        public bool isOnCooldown(EffectType effectType) => _effectCooldown.TryGetValue(effectType, out var cd) && cd > 0f;


        #endregion

        #region Effects

        /// <summary>
        /// Reads go through here, so totals are refreshed lazily after any change to _effects.
        /// </summary>
        private float Sum(EffectType type)
        {
            if (_needUpdate) Recalculate();
            return _effectSums.GetValueOrDefault(type, 0f);
        }
        /// <summary>
        /// Effects of one type stack additively: movement modifiers of 10 and -30 sum to -20, which
        /// gives a multiplier of 0.8.
        /// </summary>
        private void Recalculate()
        {
            _effectSums.Clear();

            foreach (var effect in _effects)
            {
                _effectSums.TryGetValue(effect.Type, out var current);
                _effectSums[effect.Type] = current + effect.Value;
            }

            _needUpdate = false;
        }
        /// <summary>
        /// These types change health or extra health at once and are never stored in _effects.
        /// </summary>
        private bool IsInstant(EffectType type) => type is EffectType.ExtraHealth 
            or EffectType.InstantHealth 
            or EffectType.InstantDamage;
        /// <summary>
        /// The cooldown is only recorded here, never checked; callers ask isOnCooldown. A negative
        /// duration makes the effect infinite, and a duration of zero expires on the next
        /// TickDuration.
        /// </summary>
        public void AddEffect(EffectType effect, float value, float duration, float cooldown = 0f, EntityId entityId = default)
        {
            if (cooldown > 0f) _effectCooldown[effect] = cooldown;

            if (IsInstant(effect))
            {
                // With two arguments, C# picks the (EffectType, float) overload because it needs
                // no optional parameters; duration and entityId are dropped.
                AddEffect(effect, value);
                return;
            }

            _effects.Add(new StatEffect
            {
                Type = effect,
                Duration = duration,
                TimeRemaining = duration,
                EntityId = entityId,
                Value = value,
            });

            _needUpdate = true;
            
            // Burning is stored like any effect and also adds its value to health once, when it is
            // added.
            if (effect == EffectType.Burning) AddHealth(value);
            if (logEffects) Debug.Log($"Added effect: {effect} | " + $"Value: {value} | " + $"Duration: {duration} | " + $"Cooldown: {cooldown} | " + $"Source: {entityId}");
        }
        /// <summary>
        /// With a duration of -1, TickDuration never expires the effect; only RemoveEffect takes it
        /// off.
        /// </summary>
        public void AddEffect(EffectType effect, float value, EntityId entityId = default)
        {
            if (IsInstant(effect))
            {
                AddEffect(effect, value);
                return;
            }
            _effects.Add(new StatEffect
            {
                Type = effect,
                Duration = -1,
                EntityId = entityId,
                Value = value,
            });
            
            _needUpdate = true;
            
            if (effect == EffectType.Burning) AddHealth(value);
            if (logEffects) Debug.Log($"Added static effect: {effect} | " + $"Value: {value} | " + $"Source: {entityId}");
        }
        /// <summary>
        /// Other effect types do nothing here apart from setting _needUpdate.
        /// </summary>
        public void AddEffect(EffectType effect, float value)
        {
            switch (effect)
            {
                case EffectType.ExtraHealth:
                    // Floored at zero: 30 extra health plus -50 leaves 0.
                    extraHealth = Mathf.Max(0, extraHealth + value);
                    break;
                case EffectType.InstantHealth:
                    AddHealth(value);
                    break;
                case EffectType.InstantDamage:
                    // True damage has no resistance, but extra health still absorbs it first, and
                    // invincibility still blocks it.
                    ApplyDamage(value, DamageType.True);
                    break;
            }

            _needUpdate = true;
        }
        /// <summary>
        /// Removes every effect of that type, whatever its source; cooldowns are left untouched.
        /// </summary>
        public void RemoveEffect(EffectType effect)
        {
            if(_effects.RemoveAll(f => f.Type == effect) > 0) _needUpdate = true;
            if(logEffects) Debug.Log("removing effect by type: " + effect);
        }
        /// <summary>
        /// Passing the default id removes every effect that has no source.
        /// </summary>
        public void RemoveEffect(EntityId entityId)
        {
            if (_effects.RemoveAll(f => f.EntityId == entityId) > 0) _needUpdate = true;
            if(logEffects) Debug.Log("removing effect by id: " + entityId);
        }
        /// <summary>
        /// There is no upper cap here; ClampHealth trims health on the next Update, and dead
        /// entities stay at zero.
        /// </summary>
        public void AddHealth(float val) => SetHealth(health + val);

        /// <summary>
        /// When alive, val is taken as given, even when it is zero or negative, and HealthDepleted
        /// is not raised.
        /// </summary>
        public void SetHealth(float val, bool revive = false) => health = health <= 0 ? (revive ? val : 0) : val;

        /// <summary>
        /// For example, 50 damage at 0.2 resistance becomes 40; 15 extra health absorbs 15, and the
        /// remaining 25 takes health from 30 to 5.
        /// </summary>
        public void ApplyDamage(float damage, DamageType type)
        {
            // Zero or negative damage is ignored, as is all damage while invincible.
            if (damage <= 0f || isInvincible) return;

            var wasAlive = health > 0f;

            damage *= 1f - GetResistance(type);

            var fromExtra = Mathf.Min(ExtraHealth, damage);
            if (fromExtra > 0f)
            {
                extraHealth -= fromExtra;
                damage -= fromExtra;
                if (logEffects) Debug.Log("extra health absorbed: " + fromExtra);
            }

            if (damage > 0f)
            {
                health = Mathf.Max(0f, health - damage);
                if(logEffects) Debug.Log("health damaged: " + damage);
            }

            // Damage to an entity that is already dead does not raise the event again.
            if(wasAlive && health <= 0f) HealthDepleted?.Invoke();
        }
        
        /// <summary>
        /// Negative values damage through ApplyDamage with resistance for the given type, and
        /// positive values heal, as TickEffectOverTime applies them.
        /// </summary>
        public void AddEffectPerTick(float value, float tickRate, float duration, DamageType type)
        {
            // Zero amounts, and zero or negative rates or durations, are ignored and never added.
            if (value == 0f || tickRate <= 0f || duration <= 0) return;

            _effectsOverTime.Add(new EffectOverTime(value, tickRate, duration, type));
        }
        public void SetCooldown(EffectType effect, float cooldown)
        {
            // -1 becomes float.MaxValue, a cooldown that does not run out; other values are stored
            // as given.
            cooldown = cooldown == -1 ? float.MaxValue : cooldown;
            _effectCooldown[effect] = cooldown;
            if (logEffects) Debug.Log("set cd: " + effect + cooldown);
        }

        #endregion

        #region Unity messages
        /// <summary>
        /// Uses baseMaxHealth, not MaxHealth, so modifiers present at this point do not raise
        /// starting health.
        /// </summary>
        private void Awake() => health = baseMaxHealth;

        /// <summary>
        /// Effects expire before regeneration reads MaxHealth, and the clamp runs after
        /// regeneration and periodic heals, so any overshoot is trimmed in the same frame.
        /// </summary>
        private void Update()
        {
            TickDuration();
            TickCooldown();
            TickEffectOverTime();
            TickRegen();
            ClampHealth();
            DebugUpdate();
        }
        private void TickDuration()
        {
            // Walks backward so RemoveAt does not skip the next element.
            for (var i = _effects.Count - 1; i >= 0; i--)
            {
                var effect = _effects[i];
                if (effect.IsInfinite) continue;
                // Decrements a copy; the else branch writes it back, since StatEffect is a struct.
                effect.TimeRemaining -= Time.deltaTime;

                if (effect.TimeRemaining <= 0f)
                {
                    _effects.RemoveAt(i);
                    _needUpdate = true;
                    if(logEffects) Debug.Log("effect expired: " + effect.Type);
                }
                else _effects[i] = effect;
            }
        }
        /// <summary>
        /// A static scratch list shared by all instances; Unity calls Update one object at a time
        /// on the main thread, so reuse avoids allocating each frame.
        /// </summary>
        private static readonly List<EffectType> CooldownKeys = new();

        private void TickCooldown()
        {
            if (_effectCooldown.Count == 0) return;

            // Taken into a list because an effect finishing removes its own entry
            CooldownKeys.Clear();
            // Modifying a Dictionary while enumerating its keys would throw, so the loop below
            // works on this copy.
            foreach (var key in _effectCooldown.Keys) CooldownKeys.Add(key);

            foreach (var key in CooldownKeys)
            {
                var left = _effectCooldown[key];
                _effectCooldown[key] = left - Time.deltaTime;
                // Tests the value from before the decrement, so an entry stays one frame below
                // zero: 0.01 left with a 0.016 frame stores -0.006 and is removed on the next
                // frame.
                if (left <= 0f) _effectCooldown.Remove(key);
            }
        }
        private void TickRegen()
        {
            // Online, health regenerates only where the body is run; a client's copy is sent to it.
            if (Authority.Online && !CombatNet.Runs(_body != null ? _body : _body = GetComponentInParent<Character>())) return;

            // No regeneration while dead, invincible, at full health or with zero or negative
            // regen.
            if (health <= 0 || IsInvincible || health >= MaxHealth || HealthRegen <= 0f) return;

            _regenClock += Time.deltaTime;
            
            if (_regenClock < HealthRegenRate) return;

            // A long frame yields several ticks: a clock of 11 with a rate of 5 gives 2 ticks and
            // leaves 1 second over.
            var ticks = (int)(_regenClock / HealthRegenRate);
            _regenClock -= ticks * HealthRegenRate;

            // Capped at MaxHealth, so the last tick never overshoots.
            health = Mathf.Min(MaxHealth, health + HealthRegen * ticks);
            if(logEffects) Debug.Log("healed: " + HealthRegen * ticks);
        }
        private void TickEffectOverTime()
        {
            // Where the server judges hits, only the server runs effects over time: two runs
            // of one list would apply each tick twice and spend each duration twice.
            if (CombatNet.ServerJudged && Authority.IsClient) return;

            for (var i = _effectsOverTime.Count - 1; i >= 0; i--)
            {
                var effect = _effectsOverTime[i];
                // Tick reports true once at least one whole tick has passed; zero deltas are
                // skipped.
                if (effect.Tick(out var delta))
                {
                    if (delta < 0f) ApplyDamage(-delta, effect.Type);
                    else if (delta > 0f) AddHealth(delta);
                }
                // Checked after Tick, so the frame in which time runs out can still apply its last
                // ticks.
                if (effect.IsExpired) _effectsOverTime.RemoveAt(i);
            }
        }
        private void ClampHealth()
        {
            // While invincible, health may stay above MaxHealth.
            if (IsInvincible) return;
            if (health > MaxHealth) health = MaxHealth;
        }

        #endregion
        #region DEBUG METHODS

        /// <summary>
        /// MyBox draws this method as a button in the inspector.
        /// </summary>
        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        public void debugSetCooldown()
        {
            SetCooldown(select, cooldown);
        }
        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        public void debugAddEffect()
        {
            // Passes the int inspector fields; a duration of 0 gives an effect that expires on the
            // next frame.
            AddEffect(select, value, duration, cooldown);
        }
        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        public void debugRemoveEffect()
        {
            RemoveEffect(select);
        }
        private void DebugUpdate()
        {
            currenthealth = health;
            maxhealth = MaxHealth;
            extrahealth = ExtraHealth;
            healing = HealthRegen;
            healingRate = HealthRegenRate;
            physdamage = PhysicalDamageMultiplier;
            physresistance = PhysicalResistance;
            speed = MovementSpeedMultiplier;
        }
        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        public void DebugLogAllStats()
        {
            // Logs nothing unless logEffects is on.
            if(!logEffects) return;
            Debug.Log($"" +
                      $"===== CHARACTER STATS [{name}] =====\n" +
                      $"Health:              {health:F2}\n" +
                      $"Max Health:          {MaxHealth:F2}\n" +
                      $"Extra Health:        {ExtraHealth:F2}\n" +
                      $"Health Regen:        {HealthRegen:F2}\n" +
                      $"Health Regen Rate:   {HealthRegenRate:F2}\n" +
                      $"Physical Damage:     {PhysicalDamageMultiplier:F2}x\n" +
                      $"Physical Resistance: {PhysicalResistance:P1}\n" +
                      $"Magical Damage:      {MagicalDamageMultiplier:F2}x\n" +
                      $"Magical Resistance:  {MagicalResistance:P1}\n" +
                      $"Mental Damage:       {MentalDamageMultiplier:F2}x\n" +
                      $"Mental Resistance:   {MentalResistance:P1}\n" +
                      $"Attack Speed:        {AttackSpeedMultiplier:F2}x\n" +
                      $"Movement Speed:      {MovementSpeedMultiplier:F2}x\n" +
                      $"Reach:               {ReachMultiplier:F2}x\n" +
                      $"====================================");
        }


        #endregion

    }

    public struct StatEffect
    {
        public EffectType Type;
        public float Value;
        public float Duration;
        public float TimeRemaining;
        public EntityId EntityId;
        /// <summary>
        /// Any negative duration means the effect never expires.
        /// </summary>
        public bool IsInfinite => Duration < 0;
    }

    /// <summary>
    /// A class, not a struct, so changes made by Tick persist in _effectsOverTime without writing
    /// back.
    /// </summary>
    public class EffectOverTime
    {
        public float HealthPerTick;
        public float TickRate;
        public float TimeRemaining;
        public DamageType Type;
        
        /// <summary>
        /// Time gathered toward the next tick; the remainder after whole ticks carries over.
        /// </summary>
        private float _timer;
        public EffectOverTime(float healthPerTick, float tickRate, float duration, DamageType type)
        {
            HealthPerTick = healthPerTick;
            // Floored at 0.01 seconds so the division in Tick stays finite.
            TickRate = Mathf.Max(0.01f, tickRate);
            TimeRemaining = duration;
            _timer = 0f;
            Type = type;
        }

        /// <summary>
        /// For example, TickRate 1 and HealthPerTick -5 with a 2.5-second frame gives 2 ticks, a
        /// value of -10 and 0.5 seconds left on the timer.
        /// </summary>
        public bool Tick(out float value)
        {
            value = 0f;
            TimeRemaining -= Time.deltaTime;
            _timer += Time.deltaTime;

            if (_timer < TickRate) return false;

            var ticks = Mathf.FloorToInt(_timer / TickRate);
            _timer -= ticks * TickRate;

            value = HealthPerTick * ticks;
            return true;
        }

        public bool IsExpired => TimeRemaining <= 0f;

    }
}
