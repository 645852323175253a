/*
 * Holds one body's stamina pool and the rules for spending, regaining and running out of it.
 * Actions take stamina through Spend, Soak and PayBlock or add it through Give, while Update
 * regains it each frame after a delay and drains uphill labour. Max is worked out again on every
 * read from health, wounds and hunger, so the cap follows the body's condition. Reaching zero sets
 * Winded through RunDry, and Winded clears once the pool climbs back to windedUntil of Max. For
 * networked duels, Note writes the pool into a per-tick book, Book shifts that record when stamina
 * changes, and Told corrects it by the host's word for a tick.
 */
using System;
using Net.Combat;
using Net.Replication;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// One breath for everything the body does: sprinting, rolling, blocking. It regenerates on
    /// its own, so every action eats a real slice of it and a fight has an end - without it
    /// both sides hit block and hold it.
    /// </summary>
    public class Stamina : MonoBehaviour
    {
        [Header("Pool")]
        [Min(1f)] public float max = 180f;
        [Tooltip("Stamina a second it gets back.")]
        [Min(0f)] public float regen = 27f;
        [Tooltip("Seconds after spending any before it starts coming back.")]
        [Min(0f)] public float regenDelay = 0.5f;
        [Tooltip("Spent to nothing: seconds more it waits before any breath comes back at all.")]
        [Min(0f)] public float emptyPause = 1f;
        [Tooltip("Seconds it takes for the breath coming back to reach its full rate - it starts slow and builds.")]
        [Min(0f)] public float regenRamp = 0f;
        [Tooltip("Blows from two hands strung together: each one in the string costs this many times the one before.")]
        [Min(1f)] public float dualStringGrowth = 1.45f;
        [Tooltip("Seconds between two blows that still count as one string.")]
        [Min(0f)] public float dualStringGap = 1.4f;
        [Tooltip("How much of the regen it keeps while guarding.")]
        [Range(0f, 1f)] public float guardRegen = 0.55f;
        /// <summary>
        /// With the defaults, an unhurt pool of 180 stays winded until it is back to 54.
        /// </summary>
        [Tooltip("Spent to nothing, how much of the pool has to come back before it can sprint or roll again.")]
        [Range(0f, 1f)] public float windedUntil = 0.3f;
        [Tooltip("Spent to nothing it catches its breath: once it is coming back (after the empty pause and the ramp) it comes back this many times faster (y) until it is no longer winded - so running dry is a bad moment, not the end of the fight. x is unused.")]
        public Vector2 secondWind = new Vector2(0.5f, 1.5f);
        [Tooltip("Never runs out - for testing, or for something that should not tire.")]
        public bool infinite = false;

        [Header("Costs")]
        [Tooltip("Stamina a second sprinting takes.")]
        [Min(0f)] public float sprint = 18f;
        /// <summary>A whole roll.</summary>
        [Min(0f)] public float roll = 50f;
        [Tooltip("Stamina a blocked blow takes, for each point of damage it would have done.")]
        [Min(0f)] public float blockPerDamage = 1f;
        [Tooltip("The least a blocked blow takes, however light.")]
        [Min(0f)] public float blockMinimum = 8f;
        [Tooltip("Seconds staggered when a blow breaks the guard - there was not enough left to hold it.")]
        [Min(0f)] public float guardBreakStagger = 0.6f;

        [Header("Bar")]
        [Tooltip("A thin bar under the body while it is not full. The player's is on the HUD instead.")]
        public bool showBar = false;
        public Color barColor = new Color(0.45f, 0.85f, 0.35f, 0.9f);
        public Color windedColor = new Color(0.9f, 0.45f, 0.25f, 0.9f);
        public Vector2 barOffset = new Vector2(0f, -0.35f);
        public Vector2 barSize = new Vector2(0.7f, 0.06f);

        [Header("Hurt")]
        [Tooltip("Share of the pool it can hold at no health left.")]
        [Range(0f, 1f)] public float atNoHealth = 0.4f;
        [Tooltip("However hurt and wounded, it can always hold at least this share.")]
        [Range(0f, 1f)] public float lowestMax = 0.25f;
        [Tooltip("Stamina a hit takes from the buffer, for each point of damage it soaks.")]
        [Min(0f)] public float soakPerDamage = 2f;
        [Tooltip("How much slower it comes back, short of breath at the worst.")]
        [Range(0f, 1f)] public float breathlessRegen = 0.6f;

        CharacterStats _stats;
        Character _body;
        Wounds _wounds;
        Impairment _impairment;
        Hunger _hunger;
        /// <summary>
        /// Time.time at which regeneration may begin; spending and soaking push it later.
        /// </summary>
        float _regenAt;
        /// <summary>
        /// When the current stretch of regeneration began, used by the ramp; -1 means it has not
        /// begun and is set on the next regenerating frame.
        /// </summary>
        float _regenFrom = -1f;
        int _string;
        /// <summary>
        /// Starts far in the past so the first blow always opens a new string.
        /// </summary>
        float _lastStrungAt = -10f;
        SpriteRenderer _back;
        SpriteRenderer _fill;
        /// <summary>
        /// Bar visibility from 0 to 1, faded so the bar does not pop in or out.
        /// </summary>
        float _shown;
        BreathBook _book;
        BreathCheck _check;
        /// <summary>
        /// Seconds back that Book records changes, set only inside a Backdated scope.
        /// </summary>
        float _backdate;
        float _toldAt = float.NegativeInfinity;
        float _lastAbove = float.NegativeInfinity;
        float _windedAt = float.NegativeInfinity;
        /// <summary>
        /// Server tick of the latest winding, compared in Told so stale word from the host cannot
        /// clear a later winding.
        /// </summary>
        double _windedTick = double.NegativeInfinity;

        public event Action GuardBroken;
        /// <summary>A hit was at least partly taken out of the buffer: the share of the pool it took.</summary>
        public event Action<float> Soaked;

        public float Current { get; private set; }

        public float Max
        {
            get
            {
                // For example, 180 unhurt at half health with 10 wound and no hunger cap gives 180
                // * Lerp(0.4, 1, 0.5) - 10 = 116, above the floor of 180 * 0.25 = 45.
                var unhurt = Unhurt;
                var health = _body != null ? _body.Health : null;
                var fraction = health != null && health.MaxHealth > 0f
                    ? Mathf.Clamp01(health.Health / health.MaxHealth) : 1f;
                var wound = _wounds != null ? _wounds.StaminaLoss : 0f;
                // Hunger is a wall on the pool: a body that is not fed cannot fill it.
                var capped = _hunger != null ? _hunger.CapShare : 1f;
                return Mathf.Max(unhurt * lowestMax, unhurt * capped * Mathf.Lerp(atNoHealth, 1f, fraction) - wound);
            }
        }

        /// <summary>Stamina this body has spent.</summary>
        public float Spent { get; private set; }
        /// <summary>What the pool would hold at a body at full strength - wounds aside.</summary>
        public float Unhurt => max + (_stats != null ? _stats.MaxStaminaBonus : 0f);

        /// <summary>Takes a hit out of the buffer; gives the share of the hit it held back.</summary>
        public float Soak(float damage)
        {
            // An infinite pool reports the whole hit as held back and loses nothing.
            if (infinite) return 1f;
            // For example, 10 damage wants 20 stamina; with 15 left it takes 15 and returns 0.75.
            var wanted = damage * soakPerDamage;
            if (wanted <= 0f) return 0f;
            var taken = Mathf.Min(Current, wanted);
            if (Current > 0f) _lastAbove = Time.time;
            Current -= taken;
            // Delays regeneration but, unlike Spend, leaves the ramp running.
            _regenAt = Time.time + regenDelay;
            Soaked?.Invoke(Max > 0f ? taken / Max : 0f);
            // Worked out before RunDry so it is true only on the hit that first empties the pool.
            var nowDry = Current <= 0f && !Winded;
            if (Current <= 0f) RunDry();
            Book(-taken, nowDry);
            return taken / wanted;
        }

        public float Fraction => Max > 0f ? Current / Max : 0f;

        public bool Winded { get; private set; }

        /// <summary>
        /// Besides a non-empty pool, a client run may still act within a quarter second of last
        /// being above zero.
        /// </summary>
        public bool CanAct => infinite || Current > 0f || Graced(_lastAbove);

        /// <summary>
        /// Winded but not yet past the quarter-second grace of a client run.
        /// </summary>
        public bool HoldsBack => Winded && !Graced(_windedAt);

        void Awake()
        {
            _stats = GetComponent<CharacterStats>();
            _body = GetComponent<Character>();
            // Wounds and hunger are only fetched in Start, so here Max reflects only stats and
            // health.
            Current = Max;   // progression can raise the cap before the first Start
        }

        void Start()
        {
            _wounds = GetComponent<Wounds>();
            _impairment = GetComponent<Impairment>();
            // Only a player body has a hunger cap; other bodies keep a cap and regen share of 1.
            if (_body is PlayerMovement player) _hunger = Hunger.On(player);
        }

        void Update()
        {
            // A client's puppet gets its value from the host.
            if (Net.Authority.IsClient && Net.Authority.IsPuppet(_body)) { UpdateBar(); return; }

            var pool = Max;
            if (Time.time >= _regenAt && Current < pool)
            {
                if (_regenFrom < 0f) _regenFrom = Time.time;
                var rate = regen + (_stats != null ? _stats.StaminaRegenBonus : 0f);
                // With a ramp of 2 seconds, one second in gives SmoothStep 0.5, so Lerp(0.15, 1,
                // 0.5) = 0.575 of the rate, about 15.5 a second from 27.
                rate *= regenRamp > 0f ? Mathf.Lerp(0.15f, 1f, Mathf.SmoothStep(0f, 1f, (Time.time - _regenFrom) / regenRamp)) : 1f;
                // The winded boost applies to every frame of regeneration until the pool reaches
                // windedUntil.
                if (Winded) rate *= secondWind.y;
                if (_body != null && _body.IsGuarding)
                {
                    rate *= guardRegen;
                    // A raised shield that cannot parry slows it further.
                    var shield = Shield.On(_body);
                    if (shield != null && !shield.canParry && shield.Raised) rate *= shield.raisedRegen;
                }
                if (_impairment != null) rate *= 1f - breathlessRegen * _impairment.Breath;
                if (_body != null && _body.Footing != null) rate *= _body.Footing.Breath;
                if (_body != null && _body.Incline != null) rate *= _body.Incline.Breath;
                if (_hunger != null) rate *= _hunger.RegenShare;
                Current = Mathf.Min(pool, Current + rate * Time.deltaTime);
            }
            if (!infinite && _body != null && _body.Incline != null)
            {
                // Uphill labour drains even while regenerating, scaled by the same cost multiplier
                // as actions.
                var labour = _body.Incline.Labour * CostMultiplier * Time.deltaTime;
                if (labour > 0f)
                {
                    Spent += Mathf.Min(Current, labour);
                    Current = Mathf.Max(0f, Current - labour);
                    if (Current <= 0f) RunDry();
                }
            }
            // Max can drop between frames through wounds, health or hunger, so the pool is trimmed
            // to it.
            Current = Mathf.Min(Current, pool);
            if (Winded && Current >= pool * windedUntil) Winded = false;
            // Keeps the grace window used by CanAct current while stamina remains.
            if (Current > 0f) _lastAbove = Time.time;
            UpdateBar();
        }

        /// <summary>The host's value - the owner ignores it for a second after its own book was checked.</summary>
        public void Sync(float value)
        {
            // For one second after the host's word reaches the owner, plain syncs are ignored so
            // they cannot undo the correction Told just made.
            if (Time.unscaledTime - _toldAt < 1f && Net.Authority.IsOwner(_body)) return;
            Current = Mathf.Clamp(value, 0f, Max);
        }

        public void Give(float amount)
        {
            if (infinite || amount <= 0f) return;
            var prior = Current;
            Current = Mathf.Min(Max, Current + amount);
            Book(Current - prior, false);
        }

        public void Spend(float cost)
        {
            // A client's puppet gets its value from the host, so local spending is dropped.
            if (infinite || cost <= 0f || (Net.Authority.IsClient && Net.Authority.IsPuppet(_body))) return;
            var prior = Current;
            if (Current > 0f) _lastAbove = Time.time;
            // Spent counts only what was actually lost, so spending past zero adds just the
            // remainder.
            Current = Mathf.Max(0f, Current - cost * CostMultiplier);
            Spent += prior - Current;
            _regenAt = Time.time + regenDelay - _backdate;
            // Resets the ramp so regeneration starts slow again after every spend.
            _regenFrom = -1f;
            var nowDry = false;
            // Emptying the pool adds emptyPause on top of the usual regenDelay.
            if (Current <= 0f) { nowDry = !Winded; RunDry(); _regenAt += emptyPause; }
            Book(Current - prior, nowDry);
        }

        /// <summary>Any body running dry.</summary>
        public static event Action<Character> AnyWinded;

        void RunDry()
        {
            // The event and the timestamps are set only on the transition into winded, not on
            // every further spend at zero.
            if (!Winded) { _windedAt = Time.time; _windedTick = ReplicationRuntime.ServerTickNow; AnyWinded?.Invoke(_body); }
            Winded = true;
        }

        /// <summary>A moment's grace on a client run, so a frame's difference does not refuse a move.</summary>
        bool Graced(float since) => Time.time - since <= 0.25f && CombatNet.ClientRun(_body);

        /// <summary>Writes where the pool stands at this tick into the book.</summary>
        internal void Note(double tick)
        {
            // The book keeps 96 entries and is made on first use, so Book does nothing before the
            // first Note.
            if (_book == null) _book = new BreathBook(96);
            _book.Record(tick, Current, Winded);
        }

        internal bool Booked(double tick, out float value, out bool winded)
        {
            value = 0f;
            winded = false;
            return _book != null && _book.At(tick, out value, out winded);
        }

        /// <summary>The host's word on a tick: corrects the pool by what the book had for it.</summary>
        internal void Told(double tick, float value, bool winded)
        {
            _toldAt = Time.unscaledTime;
            if (infinite || _book == null || !_book.At(tick, out var booked, out var bookedWinded)) return;
            var pool = Max;
            // The size of the correction comes from the check with a slack from the duel rules for
            // this pool size; zero means no change.
            var correction = _check.Take(value, booked, DuelRules.BreathSlack(pool));
            if (correction != 0f)
            {
                Current = Mathf.Clamp(Current + correction, 0f, pool);
                // The same correction is shifted into the book from that tick so later checks
                // compare against the corrected record.
                _book.Shift(tick, correction, null);
            }
            var verdict = _check.Winded(winded, bookedWinded);
            if (verdict > 0 && !Winded)
            {
                RunDry();
                // RunDry stamped the current tick; the winding is moved back to the tick the host
                // named.
                _windedTick = tick;
                // Seconds since the told tick; 6 ticks at 60 Hz gives 0.1, so regeneration begins
                // 0.1 s sooner than a fresh winding would.
                var late = Mathf.Max(0f, (float)((ReplicationRuntime.ServerTickNow - tick) / ReplicationRuntime.TickHz));
                _regenAt = Mathf.Max(_regenAt, Time.time + regenDelay + emptyPause - late);
                _regenFrom = -1f;
                _book.Shift(tick, 0f, true);
                return;
            }
            // Clears winded only for a winding at or before the told tick, so a newer local
            // winding stands.
            if (verdict < 0 && Winded && _windedTick <= tick)
            {
                Winded = false;
                _book.Shift(tick, 0f, false);
            }
        }

        void Book(float delta, bool dry)
        {
            // Nothing is booked unless the pool changed or it has just run dry.
            if (_book == null || (delta == 0f && !dry)) return;
            var now = ReplicationRuntime.ServerTickNow;
            var hz = ReplicationRuntime.TickHz;
            bool? winded = null;
            if (dry) winded = true;
            // Inside a Backdated scope the change is booked that many seconds back, converted to
            // ticks by the tick rate.
            if (_backdate > 0f) { _book.Shift(now - _backdate * hz, delta, winded); return; }
            // Otherwise only an owner receiving duel fidelity books, dated back by the one-way
            // delay; other bodies book nothing here.
            if (DuelFidelity.Receiving && Net.Authority.IsOwner(_body)) _book.Shift(now - CombatNet.OneWay * hz, delta, winded);
        }

        /// <summary>Spending inside the scope is booked this many seconds back.</summary>
        public static Backdated Back(Stamina stamina, float seconds) => new Backdated(stamina, seconds);

        public float DualString()
        {
            // Blows within the gap grow the string; a longer pause resets it to zero.
            _string = Time.time - _lastStrungAt <= dualStringGap ? _string + 1 : 0;
            _lastStrungAt = Time.time;
            // With growth 1.45 the multipliers run 1, 1.45, about 2.10, about 3.05.
            return Mathf.Pow(dualStringGrowth, _string);
        }

        /// <summary>Spends what holding a blow takes - or breaks the guard and reports it.</summary>
        public bool PayBlock(float damage)
        {
            if (infinite) return true;
            // For 5 damage the cost is the 8 minimum; Spend applies the multiplier itself, so it
            // is divided back out before the call.
            var cost = Mathf.Max(blockMinimum, damage * blockPerDamage) * CostMultiplier;
            if (Current >= cost) { Spend(cost / CostMultiplier); return true; }
            // Spending the rest plus one multiplied unit always takes the pool to zero, so the
            // broken guard also winds.
            Spend(Current / CostMultiplier + 1f);
            if (_body != null) _body.Stagger(guardBreakStagger, false);
            GuardBroken?.Invoke();
            return false;
        }

        /// <summary>Back to full, and no longer winded.</summary>
        public void Refill() { Current = Max; Winded = false; }

        float CostMultiplier => _stats != null ? _stats.StaminaCostMultiplier : 1f;

        void UpdateBar()
        {
            if (!showBar)
            {
                // Only built bars need hiding; _fill is built together with _back.
                if (_back != null) _back.enabled = _fill.enabled = false;
                return;
            }
            if (_back == null) BuildBar();
            // Fades in over a quarter second while below Max and out once full.
            _shown = Mathf.MoveTowards(_shown, Current < Max - 0.01f ? 1f : 0f, Time.deltaTime * 4f);
            _back.enabled = _fill.enabled = _shown > 0.001f;
            if (!_back.enabled) return;
            var at = transform.position + (Vector3)barOffset + Vector3.up * (_body != null ? _body.standingHeight : 0f);
            _back.transform.position = at;
            _back.transform.localScale = new Vector3(barSize.x, barSize.y, 1f);
            _back.color = new Color(0f, 0f, 0f, 0.5f * _shown);
            var width = barSize.x * Fraction;
            // Shifted left by half the missing width so the fill stays anchored to the bar's left
            // edge.
            _fill.transform.position = at + Vector3.left * (barSize.x - width) * 0.5f;
            _fill.transform.localScale = new Vector3(width, barSize.y, 1f);
            var color = Winded ? windedColor : barColor;
            color.a *= _shown;
            _fill.color = color;
        }

        void BuildBar()
        {
            var texture = Texture2D.whiteTexture;
            // Pixels per unit equals the texture width, so the square sprite is one unit across
            // and localScale sets the bar's world size directly.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.width);
            _back = MakeBarPart("Stamina Bar", sprite, 30000);
            // The fill's higher sorting order draws it over the backing.
            _fill = MakeBarPart("Stamina Fill", sprite, 30001);
        }

        SpriteRenderer MakeBarPart(string label, Sprite sprite, int order)
        {
            var part = new GameObject(label);
            part.transform.SetParent(transform, false);
            var renderer = part.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sortingLayerName = "Effects";
            renderer.sortingOrder = order;
            renderer.enabled = false;
            return renderer;
        }

        /// <summary>While alive, spending is booked the given seconds back; disposing restores the earlier setting.</summary>
        public readonly struct Backdated : IDisposable
        {
            private readonly Stamina _stamina;
            private readonly float _was;

            internal Backdated(Stamina stamina, float seconds)
            {
                _stamina = stamina;
                // Remembers the earlier setting so nested scopes restore correctly; a null stamina
                // makes the scope do nothing.
                _was = stamina != null ? stamina._backdate : 0f;
                // Negative seconds are clamped to zero, which Book treats as not backdated.
                if (stamina != null) stamina._backdate = Mathf.Max(0f, seconds);
            }

            public void Dispose()
            {
                if (_stamina != null) _stamina._backdate = _was;
            }
        }
    }
}
