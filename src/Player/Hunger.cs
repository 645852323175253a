using System;
using static Core.Enums;
using Newtonsoft.Json.Linq;
using Saving;
using Net;
using Net.Admin;
using Net.Combat;
using Net.Needs;
using UnityEngine;

namespace Player
{
    // One gauge, emptied by game time and faster by effort, with CONDITION tied to it. Hungry reins in the stamina
    // cap and slows stamina and health regen. Starving slows them further and weakens hands and legs. It also bites
    // health each game hour down to a floor, so hunger alone never kills. Eating (Ate, Eat) and Feed fill it.
    // GameModes' Feature.Hunger switches it on (Active).
    //
    // MULTIPLAYER: attach with Hunger.On(body) or AddComponent<Hunger>() in code. The host drains and
    // condition-ties every body and tells each body its own gauge. The owner's copy keeps what it is told.
    // NeedsNoFood is the hook that keeps a body full while it returns true.
    public class Hunger : MonoBehaviour, ISaved
    {
        [Tooltip("Game hours from full to empty at rest.")]
        [Min(1f)] public float lastsHours = 18f;
        [Tooltip("How much faster it empties at full effort - a sprint the whole while (more spent than that counts up to half again).")]
        [Min(0f)] public float effortDrain = 0.6f;

        [Tooltip("Hungry below this much.")]
        [Range(0.05f, 0.9f)] public float hungryBelow = 0.3f;
        [Header("Hungry, at its worst")]
        [Tooltip("Share of the breath's pool it cannot hold.")]
        [Range(0f, 1f)] public float hungryCap = 0.2f;
        [Tooltip("How much slower the breath comes back.")]
        [Range(0f, 1f)] public float hungryRegen = 0.3f;
        [Tooltip("How much slower health comes back.")]
        [Range(0f, 1f)] public float hungryHeal = 0.5f;

        [Header("Starving")]
        [Range(0f, 1f)] public float starvingCap = 0.3f;
        [Range(0f, 1f)] public float starvingRegen = 0.45f;
        // Weak with hunger while starving: the hands (the weapon wanders and swings slow) and the legs (a slower walk).
        [Tooltip("Weak in the arms: the weapon wanders and swings slow (kept under the hurt-hands chip's threshold).")]
        [Range(0f, 1f)] public float weakHands = 0.18f;
        [Tooltip("Weak in the legs: a slower walk.")]
        [Range(0f, 1f)] public float weakLegs = 0.15f;
        [Tooltip("Health lost each game hour.")]
        [Min(0f)] public float starveHealthPerHour = 6f;
        [Tooltip("Share of its health it never starves below: hunger alone does not kill.")]
        [Range(0f, 1f)] public float starveFloor = 0.2f;

        public static Predicate<Character> NeedsNoFood;
        public static bool Active => Modes.GameModes.Allows(Modes.Feature.Hunger);

        public float Satiety { get; private set; } = 1f;
        /// <summary>
        /// Worked example with hungryBelow 0.3: satiety 0.15 gives 0.5, and satiety 0 gives 1.
        /// Anything at or above 0.3 clamps to 0, so the ties only start below the threshold.
        /// </summary>
        public float Hungry01 => Active ? Mathf.InverseLerp(hungryBelow, 0f, Satiety) : 0f; // 0 sated .. 1 at empty
        public bool IsHungry => Active && Satiety < hungryBelow;
        public bool IsStarving => Active && Satiety <= 0f;

        // The condition ties, as shares of what they would be.
        public float CapShare => IsStarving ? 1f - starvingCap : 1f - hungryCap * Hungry01;
        /// <summary>
        /// With hungryRegen 0.3 and Hungry01 0.5 this is 0.85. Starving jumps straight to 1 -
        /// starvingRegen (0.55), with no ramp.
        /// </summary>
        public float RegenShare => IsStarving ? 1f - starvingRegen : 1f - hungryRegen * Hungry01;
        /// <summary>
        /// Starving gives 0, so health does not come back at all while the gauge is empty.
        /// </summary>
        private float HealShare => IsStarving ? 0f : 1f - hungryHeal * Hungry01;

        public static Hunger Of(Component anything) => anything != null ? anything.GetComponentInParent<Hunger>() : null;
        public static Hunger On(PlayerMovement body) =>
            body == null ? null : body.TryGetComponent(out Hunger h) ? h : body.gameObject.AddComponent<Hunger>();
        // Food eaten tops up the eater's gauge by what it is worth (HungerFoods); an item with no worth,
        // or a body without the gauge, does nothing here.
        public static void Ate(Character who, ItemData item, float share = 1f)
        {
            Hunger h = who != null ? who.GetComponent<Hunger>() : null;
            // Share is clamped to 0..1, so half a RyeLoaf (0.8) fills 0.4. An unlisted item gives
            // 0, which Eat ignores.
            if (h != null) h.Eat(HungerFoods.Of(item) * Mathf.Clamp01(share));
        }

        public void Eat(float amount)
        {
            // While the feature is off, eating does not fill the gauge either.
            if (!Active || amount <= 0f) return;
            Satiety = Mathf.Clamp01(Satiety + amount);
        }

        // Fills the gauge outright.
        public void Feed() { Satiety = 1f; }

        // The host's word for this body's gauge.
        internal void Told(float value) { Satiety = Mathf.Clamp01(value); }

        void Awake()
        {
            _body = GetComponent<Character>();
            _stamina = GetComponent<Stamina>();
        }

        void Start()
        {
            _stats = GetComponentInChildren<CharacterStats>(true);
            // Re-enter: the host's last word.
            if (Authority.IsClient && HungerNet.Known is float known) Satiety = known;
        }

        void OnDisable() { Unapply(); }

        void Update()
        {
            using (PerfClock.Time(PerfClock.Slot.Vitals)) Tick();
        }

        void Tick()
        {
            // Switching the feature off, or losing the body, takes off any weakness and health
            // effect already placed.
            if (!Active || _body == null) { Unapply(); return; }
            if (!_body.IsAlive) return;
            bool host = Authority.Decides;
            // Other clients' copies do nothing. The owner's copy runs Apply and Starve on the told
            // gauge but never drains it.
            if (!host && !Authority.IsOwner(_body)) return;           // your own body: yours
            float minutes = GameMinutes();
            if (host) Drain(minutes);
            Apply();                                                  // condition ties: the host claims the body, or restores
            Starve(minutes);
            if (host && Authority.Online && Authority.IsPuppet(_body)) Tell();
        }

        // World-clock game minutes since the last tick. A clock jump (a load, a join) is not a gap to fill; then nothing.
        private float GameMinutes()
        {
            World.WorldClock clock = World.WorldClock.Instance;
            if (clock == null) return 0f;
            double now = clock.TotalMinutes;
            double gap = now - _lastMinutes;
            // A gap is dropped on the first tick (_lastMinutes below 0), when the clock runs back,
            // or when it exceeds 2880 minutes (two game days).
            bool jump = _lastMinutes < 0d || gap < 0d || gap > 2880d;
            _lastMinutes = now;
            return jump ? 0f : (float)gap;
        }

        // Game hours from full to empty at rest; stamina spent at up to one and a half times the sprint rate
        // empties it up to (1 + 1.5 x effortDrain) times quicker. While NeedsNoFood holds, it stays full.
        private void Drain(float minutes)
        {
            float dt = Time.deltaTime;
            if (_stamina != null && dt > 0f)
            {
                float spent = _stamina.Spent;
                // The first sample gives rate 0. A fall in Spent counts as no effort rather than
                // negative effort.
                float rate = _lastSpent < 0f ? 0f : Mathf.Max(0f, spent - _lastSpent) / dt;
                _lastSpent = spent;
                // Effort is capped at 1.5, so the drain factor tops out at 1 + 0.6 x 1.5 = 1.9.
                float effort = _stamina.sprint > 0f ? Mathf.Clamp(rate / _stamina.sprint, 0f, 1.5f) : 0f;
                // Time constant of 4 s: after 4 s of steady sprinting the smoothed effort has
                // moved about 63% of the way.
                _effort = Mathf.Lerp(_effort, effort, 1f - Mathf.Exp(-dt / 4f));   // a few seconds up and back down
            }
            // This runs after effort smoothing, so effort stays current. It also runs before the
            // minutes check, so the gauge refills even on a tick with no game time.
            if (NeedsNoFood != null && NeedsNoFood(_body)) { Satiety = 1f; return; }
            if (minutes <= 0f) return;
            // With 18 hours, a game minute at rest takes 1/1080 of the gauge. At effort 1 it takes
            // 1.6/1080.
            Satiety = Mathf.Max(0f, Satiety - (minutes / (lastsHours * 60f)) * (1f + effortDrain * _effort));
        }

        private void Apply()
        {
            bool starving = IsStarving;
            // Impairment is only written when starving flips, not every frame.
            if (starving != _weak && _body.Impairment != null)
            {
                _body.Impairment.Set(this, Impairment.Part.Hands, starving ? weakHands : 0f);
                _body.Impairment.Set(this, Impairment.Part.Legs, starving ? weakLegs : 0f);
            }
            _weak = starving;
            // The health claim is stepped: rebuilt only when the step moves.
            int step = Mathf.RoundToInt((1f - HealShare) * 10f);
            // _healStep starts at -1, so the first Apply always clears any leftover effect, even
            // at step 0.
            if (step == _healStep || _stats == null) return;
            // The effect is keyed by GetEntityId, so removing and then adding swaps the old step
            // for the new one.
            _stats.RemoveEffect(GetEntityId());
            if (step > 0) _stats.AddEffect(EffectType.HealthRegenMultiplier, -step * 10f, GetEntityId());
            _healStep = step;
        }

        private void Unapply()
        {
            if (_weak && _body != null && _body.Impairment != null) _body.Impairment.Clear(this);
            // Leaves _healStep at 0, not -1: the next Apply at step 0 won't touch the stats.
            if (_healStep > 0 && _stats != null) _stats.RemoveEffect(GetEntityId());
            _weak = false;
            _healStep = 0;
        }

        private void Starve(float minutes)
        {
            // Debt is wiped whenever not starving, so no backlog carries into the next spell of
            // starvation.
            if (!IsStarving || _body.Health == null || !CombatNet.Runs(_body)) { _owed = 0f; return; }
            _owed += (minutes / 60f) * starveHealthPerHour;
            // Bites come at most once per real second, each one paying everything owed since the
            // last.
            if (Time.time < _nextBite || _owed <= 0f) return;
            _nextBite = Time.time + 1f;
            // With MaxHealth 100 and floor 0.2, health stops at 20. At 22 with 5 owed, only 2 is
            // taken and the rest is dropped.
            float headroom = _body.Health.Health - _body.Health.MaxHealth * starveFloor;
            if (headroom > 0f) _body.Health.Suffer(Mathf.Min(_owed, headroom));
            _owed = 0f;
        }

        private const float TellSteps = 50f;            // anything finer is not felt

        private void Tell()
        {
            // 50 steps: a send happens once satiety moves about 0.02, or whenever hungry or
            // starving flips.
            int step = Mathf.RoundToInt(Satiety * TellSteps);
            bool hungry = IsHungry, starving = IsStarving;
            if (step == _toldStep && hungry == _toldHungry && starving == _toldStarving) return;
            PlayerSlot slot = Net.Roster.ByBody(_body);
            // Without a slot the told state stays unchanged, so the send is retried next tick.
            if (slot == null) return;
            _toldStep = step;
            _toldHungry = hungry;
            _toldStarving = starving;
            HungerNet.Tell(slot, Satiety);
        }

        Saving.SavePhase ISaved.Phase => Saving.SavePhase.Late;

        // A full gauge saves nothing; a save without "fed" loads as full.
        JToken ISaved.Save() => Satiety < 0.999f ? new JObject { ["fed"] = Saves.Round(Satiety) } : null;

        void ISaved.Load(JToken data)
        {
            // Missing data or a missing "fed" key loads as full.
            Satiety = Mathf.Clamp01((float?)data?["fed"] ?? 1f);
            _lastMinutes = -1d;                   // no stretch of clock sits between this save and now
            // Forces the next Tell to send, whatever was last told.
            _toldStep = -1;
        }

        private float _lastSpent = -1f, _effort, _nextBite, _owed;
        private int _toldStep = -1, _healStep = -1;
        private double _lastMinutes = -1d;
        private bool _weak, _toldHungry, _toldStarving;
        private Character _body;
        private Stamina _stamina;
        private CharacterStats _stats;
    }
}
