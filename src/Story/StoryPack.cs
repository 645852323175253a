/*
 * Provides story building blocks that read and drive the world clock, the weather, areas, combat,
 * NPC brains, quests and flags. Instant actions change the clock or the weather when run, and
 * conditions answer a yes/no question about current clock or weather state. Triggers subscribe to
 * an event in OnBind, call Fire when the event matches their settings, and detach in OnUnbind;
 * each one resets its own counters in OnBind, so a rebind starts fresh. Ticking triggers report
 * Ticks as true and count time down in Tick(dt). Holds, where overridden, reports whether the
 * watched state is true right now rather than waiting for a change.
 */
using System;
using System.Collections.Generic;
using Player;
using UnityEngine;
using UnityEngine.Events;
using World;

namespace Story
{
    // ============================================================ SYSTEM

    [System.Serializable, StoryMenu("Time/Stop, Start or Speed")]
    public class TimeFlowAction : InstantAction
    {
        public enum Mode { Stop, Start, SetSpeed }
        public Mode mode = Mode.Stop;

        [Tooltip("Used by SetSpeed: 1 is normal, 2 twice as fast, 0.5 half.")]
        [Min(0)] public float speed = 1f;

        /// <summary>
        /// Does nothing when there is no WorldClock instance or QuestLog.Runs is false, so the
        /// action is skipped silently rather than failing.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            WorldClock clock = WorldClock.Instance;
            if (clock == null || !QuestLog.Runs)
                return;
            switch (mode)
            {
                case Mode.Stop:     clock.Pause();          break;
                case Mode.Start:    clock.Resume();         break;
                // Any mode other than Stop or Start lands here, so SetSpeed writes speed as the
                // multiplier. [Min(0)] lets this be 0, and this branch never calls Pause.
                default:            clock.SpeedMultiplier = speed; break;
            }
        }

        /// <summary>
        /// For example, SetSpeed with speed 0.5 reads "Time speed x0.5".
        /// </summary>
        public override string Describe() => mode == Mode.SetSpeed ? $"Time speed x{speed}" : mode == Mode.Stop ? "Stop time" : "Start time";
    }

    [System.Serializable, StoryMenu("Weather/Set Weather")]
    public class SetWeatherAction : InstantAction
    {
        [WeatherName] public string weather = "Rain";
        [Tooltip("Game minutes it takes to turn. Below 0 uses the weather system's own.")]
        public float blendMinutes = -1f;
        [Tooltip("Hold it there until a Release Weather - no changing by chance.")]
        public bool hold = true;

        /// <summary>
        /// The three fields go to SetWeather unchanged, so a negative blendMinutes reaches the
        /// weather system as is, and it is the one that picks its own blend time.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            if (WeatherSystem.Instance != null && QuestLog.Runs)
                WeatherSystem.Instance.SetWeather(weather, blendMinutes, hold);
        }

        public override string Describe() => "Weather to " + weather + (hold ? " (held)" : "");
    }

    [System.Serializable, StoryMenu("Weather/Release Weather")]
    public class ReleaseWeatherAction : InstantAction
    {
        /// <summary>
        /// Pairs with a held Set Weather. Like the other weather actions, it is skipped when there
        /// is no WeatherSystem or QuestLog.Runs is false.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            if (WeatherSystem.Instance != null && QuestLog.Runs)
                WeatherSystem.Instance.Release();
        }

        public override string Describe() => "Let the weather change again";
    }

    [System.Serializable, StoryMenu("Weather/Lightning Strike")]
    public class LightningStrikeAction : InstantAction
    {
        protected override void Do(StoryContext ctx)
        {
            if (WeatherSystem.Instance != null && QuestLog.Runs)
                WeatherSystem.Instance.Strike();
        }

        public override string Describe() => "Lightning strikes";
    }

    // ============================================================ CONDITIONS

    [System.Serializable, StoryMenu("Time/Time Between")]
    public class TimeBetweenCondition : StoryCondition
    {
        [Range(0, 23)] public int fromHour = 20;
        [Range(0, 59)] public int fromMinute;
        [Range(0, 23)] public int toHour = 5;
        [Range(0, 59)] public int toMinute;

        public override bool Check()
        {
            // With no clock the condition is false rather than throwing.
            if (WorldClock.Instance == null)
                return false;
            // Each end becomes a fractional hour, so 20:30 is 20.5. The default window of 20.0 to
            // 5.0 crosses midnight, and how that wrap is read is up to WorldClock.Between.
            return WorldClock.Between(WorldClock.Instance.Hours,
                fromHour + fromMinute / 60f, toHour + toMinute / 60f);
        }

        public override string Describe() => $"Between {fromHour:00}:{fromMinute:00} and {toHour:00}:{toMinute:00}";
    }

    [System.Serializable, StoryMenu("Time/Part Of Day")]
    public class PeriodCondition : StoryCondition
    {
        /// <summary>
        /// Starts with one slot holding the enum's default value, so a fresh condition already
        /// names one period.
        /// </summary>
        public DayPeriod[] periods = new DayPeriod[1];

        /// <summary>
        /// An empty array never matches, so the condition is then always false.
        /// </summary>
        public override bool Check()
            => WorldClock.Instance != null
            && Array.IndexOf(periods, WorldClock.Instance.Period) >= 0;

        /// <summary>
        /// Joins each period's enum name with " or ".
        /// </summary>
        public override string Describe() => "It is " + string.Join(" or ", periods);
    }

    [System.Serializable, StoryMenu("Weather/Weather Is")]
    public class WeatherCondition : StoryCondition
    {
        public enum Is { Named, Raining, Foggy }
        public Is state = Is.Named;
        [WeatherName] public string weather = "Rain";
        [Tooltip("Used by Raining / Foggy: how much counts.")]
        [Range(0, 1)] public float atLeast = 0.2f;

        public override bool Check()
        {
            // This local shadows the weather field, which is why the named comparison below has to
            // write this.weather.
            WeatherSystem weather = WeatherSystem.Instance;
            if (weather == null)
                return false;
            switch (state)
            {
                // The comparison is inclusive, so a Rain value exactly equal to atLeast counts.
                case Is.Raining: return weather.Rain >= atLeast;
                case Is.Foggy:   return weather.Fog >= atLeast;
                // Named mode compares names case-insensitively. A null Current is false.
                default:
                    return weather.Current != null
                        && string.Equals(weather.Current.name, this.weather, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Raining and Foggy lower-case the enum name, giving "It is raining" or "It is foggy".
        /// </summary>
        public override string Describe() => state == Is.Named ? "Weather is " + weather : "It is " + state.ToString().ToLower();
    }

    // ============================================================ TRIGGERS

    [System.Serializable, StoryMenu("Time/At Time")]
    public class AtTimeTrigger : StoryTrigger
    {
        [Range(0, 23)] public int hour = 20;
        [Range(0, 59)] public int minute;

        /// <summary>
        /// The handler sits on a static event, so OnUnbind must run to let go of this trigger.
        /// </summary>
        protected override void OnBind() => WorldClock.Advanced += OnAdvanced;
        protected override void OnUnbind() => WorldClock.Advanced -= OnAdvanced;

        /// <summary>
        /// from and to are minutes that keep counting across days (1440 per day). The target time
        /// is placed in from's day, and it moves to the next day unless it lies strictly after
        /// from. It fires if that moment is no later than to. Example: 00:00 with from 2870 and to
        /// 2890 gives target 0, so when is 1440. That is not after from, so it becomes 2880, which
        /// is at most 2890, so it fires. A tick ending exactly on the time fires, and the next tick
        /// starting there does not fire again.
        /// </summary>
        private void OnAdvanced(double from, double to)
        {
            double target = hour * 60 + minute;
            // The day this last tick belonged to.
            double day = Math.Floor(from / 1440.0) * 1440.0;
            double when = day + target;
            // Using <= here keeps a time equal to from for tomorrow, so two back-to-back ticks
            // never both fire.
            if (when <= from)
                when += 1440.0;
            // At most one Fire per tick, even if a single tick spans more than a day.
            if (when <= to)
                Fire();
        }

        public override string Describe() => $"At {hour:00}:{minute:00}";
    }

    [System.Serializable, StoryMenu("Time/Part Of Day Starts")]
    public class PeriodTrigger : StoryTrigger
    {
        public DayPeriod[] periods = new DayPeriod[1];

        protected override void OnBind() => WorldClock.PeriodChanged += OnPeriod;
        protected override void OnUnbind() => WorldClock.PeriodChanged -= OnPeriod;

        /// <summary>
        /// Fires only when the new period is one of those listed.
        /// </summary>
        private void OnPeriod(DayPeriod period)
        {
            if (Array.IndexOf(periods, period) >= 0)
                Fire();
        }

        public override string Describe() => string.Join(" or ", periods) + " begins";
    }

    [System.Serializable, StoryMenu("Weather/Weather Changes")]
    public class WeatherTrigger : StoryTrigger
    {
        [Tooltip("Empty = any change.")]
        [WeatherName] public string weather;

        protected override void OnBind() => WeatherSystem.WeatherChanged += OnChanged;
        protected override void OnUnbind() => WeatherSystem.WeatherChanged -= OnChanged;

        private void OnChanged(WeatherState state)
        {
            // A null or empty name accepts every change. Otherwise the new state's name must
            // match, ignoring case.
            if (string.IsNullOrEmpty(weather) ||
                string.Equals(state.name, weather, StringComparison.OrdinalIgnoreCase))
                Fire();
        }

        public override string Describe() => string.IsNullOrEmpty(weather) ? "Weather changes" : "Weather turns " + weather;
    }

    [System.Serializable, StoryMenu("Start")]
    public class OnStartTrigger : StoryTrigger
    {
        [Tooltip("Seconds after the scene starts.")]
        [Min(0)] public float delay = 0f;

        /// <summary>
        /// A negative value means not armed, and Tick returns at once while it holds.
        /// </summary>
        private float _left = -1f;

        public override bool Ticks => true;

        protected override void OnBind() { }
        /// <summary>
        /// Unbinding disarms, so a pending start delay is dropped.
        /// </summary>
        protected override void OnUnbind() => _left = -1f;

        /// <summary>
        /// Arms the countdown. Until this runs, Tick does nothing, however long the trigger has
        /// been bound.
        /// </summary>
        public override void OnHostStart() => _left = delay;

        /// <summary>
        /// Example: delay 1 with 0.4s ticks leaves 0.6, then 0.2, then -0.2, so Fire runs on the
        /// third tick. With delay 0, the first tick after arming fires.
        /// </summary>
        public override void Tick(float dt)
        {
            if (_left < 0f)
                return;
            _left -= dt;
            if (_left > 0f)
                return;
            // Disarming before Fire means it fires once per arming.
            _left = -1f;
            Fire();
        }

        public override string Describe() => delay > 0 ? $"On start, after {delay}s" : "On start";
    }

    [System.Serializable, StoryMenu("Timer")]
    public class TimerTrigger : StoryTrigger
    {
        [Min(0.01f)] public float seconds = 5f;
        [Tooltip("Keeps firing every so many seconds instead of once.")]
        public bool repeat;

        private float _left;
        private bool _done;

        public override bool Ticks => true;

        protected override void OnBind()
        {
            // Each bind restarts the countdown and clears the done state.
            _left = seconds;
            _done = false;
        }

        protected override void OnUnbind() { }

        public override void Tick(float dt)
        {
            if (_done)
                return;
            _left -= dt;
            if (_left > 0f)
                return;
            // Fires at most once per tick. If dt skips several periods, _left stays at or below
            // zero, and the missed periods fire on the following ticks.
            Fire();
            if (repeat)
                _left += seconds;
            else
                _done = true;
        }

        public override string Describe() => repeat ? $"Every {seconds}s" : $"After {seconds}s";
    }

    [System.Serializable, StoryMenu("Area/Enter or Exit Area")]
    public class AreaTrigger : StoryTrigger
    {
        public enum When { Enter, Exit }

        [Tooltip("A trigger collider. Empty = one on the event's own object.")]
        public Collider2D area;
        public When when = When.Enter;
        public CharacterFilter who = new CharacterFilter();

        private StoryAreaRelay _relay;

        protected override void OnBind()
        {
            // Falls back to a collider on the host's own object when no area is set.
            Collider2D collider = area != null ? area : Host.GetComponent<Collider2D>();
            _relay = StoryAreaRelay.For(collider);
            // With no relay, no handler is attached, so this trigger never fires and its Holds
            // stays false.
            if (_relay == null)
            {
                Debug.LogWarning("[Story] " + Host.name + ": area trigger has no collider.", Host);
                return;
            }
            // Only the event chosen by when is subscribed.
            if (when == When.Enter)
                _relay.Entered += OnCharacter;
            else
                _relay.Exited += OnCharacter;
        }

        protected override void OnUnbind()
        {
            if (_relay == null)
                return;
            // Both events are unsubscribed because in C# removing a handler that was never added
            // does nothing, so there is no need to check which one when picked.
            _relay.Entered -= OnCharacter;
            _relay.Exited -= OnCharacter;
            _relay = null;
        }

        private void OnCharacter(Player.Character character)
        {
            if (who.Matches(character))
                Fire();
        }

        /// <summary>
        /// True in Enter mode when any matching character is in the relay's Inside set. True in
        /// Exit mode when none is.
        /// </summary>
        public override bool Holds
        {
            get
            {
                if (_relay == null)
                    return false;
                bool inside = false;
                foreach (Player.Character character in _relay.Inside)
                    inside |= who.Matches(character);
                return when == When.Enter ? inside : !inside;
            }
        }

        public override string Describe()
            => $"{who} {(when == When.Enter ? "enters" : "exits")} {(area != null ? area.name : "this area")}";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.green;
            // Draws a line from the owner to the area.
            StoryTargets.GizmoLine(owner, area);
        }
    }

    [System.Serializable, StoryMenu("Area/Near")]
    public class ProximityTrigger : StoryTrigger
    {
        [Tooltip("The point to come near. Empty = the event's own position.")]
        public Transform point;
        [Min(0.1f)] public float radius = 3f;
        [Tooltip("Fire when they leave the radius instead.")]
        public bool onLeave;
        public CharacterFilter who = new CharacterFilter();

        /// <summary>
        /// The inside state seen on the last tick, used to detect crossings.
        /// </summary>
        private bool _wasInside;

        public override bool Ticks => true;

        protected override void OnBind()
        {
            // Seeded with the current state so a character already in range at bind time does not
            // fire on the first tick.
            _wasInside = AnyInside();
        }

        protected override void OnUnbind() { }

        /// <summary>
        /// Without onLeave this holds while someone is in range. With onLeave it holds while nobody
        /// is.
        /// </summary>
        public override bool Holds => AnyInside() != onLeave;

        public override void Tick(float dt)
        {
            bool inside = AnyInside();
            // Fires only on a change into the wanted state. With onLeave, going from inside to
            // outside gives inside=false, which differs from both _wasInside and onLeave, so it
            // fires.
            if (inside != _wasInside && inside != onLeave)
                Fire();
            _wasInside = inside;
        }

        private bool AnyInside()
        {
            // Works in 2D, so z is ignored for both the centre and the characters.
            Vector2 centre = point != null ? (Vector2)point.position : (Vector2)Host.transform.position;
            // Squared lengths avoid a square root. Radius 3 compares against 9, and a character
            // exactly on the edge counts as inside.
            float sqr = radius * radius;
            foreach (Player.Character character in Player.Character.All)
            {
                // Dead or non-matching characters never count.
                if (!character.IsAlive || !who.Matches(character))
                    continue;
                if (((Vector2)character.transform.position - centre).sqrMagnitude <= sqr)
                    return true;
            }
            return false;
        }

        public override string Describe() => $"{who} {(onLeave ? "leaves" : "comes within")} {radius}m";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(point != null ? point.position : owner, radius);
        }
    }

    [System.Serializable, StoryMenu("Interact")]
    public class InteractTrigger : StoryTrigger
    {
        [Tooltip("Fires when the player interacts with this.")]
        public BasicInteractable interactable;

        protected override void OnBind()
        {
            // Fire itself is the listener, so every interaction fires with no filtering.
            if (interactable != null)
                interactable.OnInteract.AddListener(Fire);
        }

        protected override void OnUnbind()
        {
            // Removing the same method group finds the earlier listener, because delegates for the
            // same method and target compare equal.
            if (interactable != null)
                interactable.OnInteract.RemoveListener(Fire);
        }

        public override string Describe() => "Interact with " + (interactable != null ? interactable.name : "(none)");

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.green;
            StoryTargets.GizmoLine(owner, interactable);
        }
    }

    [System.Serializable, StoryMenu("Combat/Hit")]
    public class DamagedTrigger : StoryTrigger
    {
        [Tooltip("What has to be hit - NPCs, dummies, anything with health on or under it. Empty = anything at all.")]
        public GameObject[] targets = new GameObject[0];
        [Tooltip("Who has to land the hits.")]
        public CharacterFilter by = new CharacterFilter();
        [Tooltip("Hits it takes to fire, counted across all targets. It starts counting again after.")]
        [Min(1)] public int hits = 1;

        private List<Damagable> _targets;
        private int _count;

        protected override void OnBind()
        {
            // Targets are resolved once here. Changes to the targets array take effect only on the
            // next bind.
            _targets = StoryTargets.HealthOf(targets);
            _count = 0;
            Damagable.AnyDamaged += OnDamaged;
        }

        protected override void OnUnbind()
        {
            Damagable.AnyDamaged -= OnDamaged;
        }

        private void OnDamaged(Damagable victim, Player.Character attacker, float amount)
        {
            // An empty list, whatever targets holds, lets every victim through.
            if (_targets.Count > 0 && !_targets.Contains(victim))
                return;
            if (!by.Matches(attacker))
                return;
            _count++;
            // With hits 3, the first two matching hits only count, and the third resets and fires.
            // It fires again on the sixth, and so on.
            if (_count < hits)
                return;
            _count = 0;
            Fire();
        }

        public override string Describe()
            => $"{StoryTargets.Names(targets)} hit {(hits > 1 ? hits + "x " : "")}by {by}";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.red;
            foreach (GameObject target in targets)
                StoryTargets.GizmoLine(owner, target);
        }
    }

    [System.Serializable, StoryMenu("Combat/Died")]
    public class DiedTrigger : StoryTrigger
    {
        public enum Mode
        {
            [Tooltip("Every death that matches.")]
            EachDeath,
            [Tooltip("Once every one of the targets is dead.")]
            AllDead,
            [Tooltip("Once this many have died.")]
            Count
        }

        [Tooltip("Who has to die. Empty = anyone matching the filter below.")]
        public GameObject[] targets = new GameObject[0];
        public Mode mode = Mode.EachDeath;
        [Tooltip("Used when there are no targets: which characters count.")]
        public CharacterFilter victims = new CharacterFilter { who = CharacterFilter.Who.Faction };
        [Tooltip("Who has to land the killing blow.")]
        public CharacterFilter killedBy = new CharacterFilter { who = CharacterFilter.Who.Anyone };
        [Tooltip("Used by Count.")]
        [Min(1)] public int count = 1;

        private List<Damagable> _targets;
        /// <summary>
        /// Counts matching deaths for Count mode. Reset on each bind.
        /// </summary>
        private int _deaths;

        protected override void OnBind()
        {
            _targets = StoryTargets.HealthOf(targets);
            _deaths = 0;
            Damagable.AnyDied += OnDied;
        }

        protected override void OnUnbind() => Damagable.AnyDied -= OnDied;

        private void OnDied(Damagable dead)
        {
            // For AllDead, any target's death triggers the check, whoever landed the blow. The
            // killer filter applies only in the other modes.
            if (!Counts(dead))
                return;
            if (mode != Mode.AllDead && !killedBy.Matches(dead.LastAttacker))
                return;
            switch (mode)
            {
                case Mode.EachDeath:
                    Fire();
                    break;
                case Mode.AllDead:
                    if (AllDead())
                        Fire();
                    break;
                default:
                    // Uses == and not >=, so Count fires once, on the death that reaches count.
                    // With count 2, the second death fires and the third does not.
                    if (++_deaths == count)
                        Fire();
                    break;
            }
        }

        /// <summary>
        /// Null entries count as dead, and an empty list is all dead.
        /// </summary>
        private bool AllDead()
        {
            foreach (Damagable target in _targets)
            {
                if (target != null && !target.IsDead)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only AllDead with at least one resolved target can hold. The other modes always report
        /// false.
        /// </summary>
        public override bool Holds => mode == Mode.AllDead && _targets != null && _targets.Count > 0 && AllDead();

        /// <summary>
        /// When targets resolve to at least one health component, membership decides. Otherwise the
        /// victims filter is applied to the dead one's Owner.
        /// </summary>
        private bool Counts(Damagable dead)
        {
            if (_targets.Count > 0)
                return _targets.Contains(dead);
            return victims.Matches(dead.Owner);
        }

        public override string Describe()
        {
            // Names the targets when any are set, and the victims filter otherwise.
            string who = targets.Length > 0 ? StoryTargets.Names(targets) : victims.ToString();
            switch (mode)
            {
                case Mode.AllDead: return "All of " + who + " dead";
                case Mode.Count:   return $"{count} of {who} killed by {killedBy}";
                default:           return $"{who} killed by {killedBy}";
            }
        }

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.red;
            foreach (GameObject target in targets)
                StoryTargets.GizmoLine(owner, target);
        }
    }

    [System.Serializable, StoryMenu("Combat/Health Below")]
    public class HealthBelowTrigger : StoryTrigger
    {
        public GameObject target;
        [Tooltip("Fraction of max health, 0-1.")]
        [Range(0, 1)] public float below = 0.5f;

        private Damagable _health;
        private bool _fired;

        protected override void OnBind()
        {
            // Passing true also searches inactive children. A missing target leaves _health null,
            // so the trigger never fires or holds.
            _health = target != null ? target.GetComponentInChildren<Damagable>(true) : null;
            _fired = false;
            Damagable.AnyDamaged += OnDamaged;
        }

        protected override void OnUnbind() => Damagable.AnyDamaged -= OnDamaged;

        /// <summary>
        /// The MaxHealth &gt; 0 check comes before the division, so a zero maximum reports false.
        /// </summary>
        public override bool Holds => _health != null && _health.MaxHealth > 0
            && (_health.Health / _health.MaxHealth) < below;

        private void OnDamaged(Damagable victim, Player.Character attacker, float amount)
        {
            // Fires at most once per bind. After that, every further hit returns here.
            if (_fired || _health == null || victim != _health || _health.MaxHealth <= 0)
                return;
            // A fraction exactly equal to below does not fire. It has to drop strictly under it.
            if (_health.Health / _health.MaxHealth >= below)
                return;
            _fired = true;
            Fire();
        }

        /// <summary>
        /// 0.5 rounds to 50, giving "below 50% health".
        /// </summary>
        public override string Describe() => $"{(target != null ? target.name : "(none)")} below {Mathf.RoundToInt(below * 100)}% health";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.red;
            StoryTargets.GizmoLine(owner, target);
        }
    }

    [System.Serializable, StoryMenu("NPC/State Changed")]
    public class NpcStateTrigger : StoryTrigger
    {
        public NpcBrain npc;
        [Tooltip("Fires when it goes into any of these.")]
        public NpcBrain.State[] states = { NpcBrain.State.Chase };

        protected override void OnBind()
        {
            // StateChanged carries no argument, so OnChanged reads npc.Current for the new state.
            if (npc != null)
                npc.StateChanged.AddListener(OnChanged);
        }

        protected override void OnUnbind()
        {
            if (npc != null)
                npc.StateChanged.RemoveListener(OnChanged);
        }

        private void OnChanged()
        {
            // Fires on every state change that lands in one of the listed states.
            if (npc != null && Array.IndexOf(states, npc.Current) >= 0)
                Fire();
        }

        public override bool Holds => npc != null && Array.IndexOf(states, npc.Current) >= 0;

        public override string Describe() => (npc != null ? npc.name : "(none)") + " goes " + string.Join("/", states);

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.cyan;
            StoryTargets.GizmoLine(owner, npc);
        }
    }

    [System.Serializable, StoryMenu("Quest/Quest Changed")]
    public class QuestTrigger : StoryTrigger
    {
        public enum When { Started, ReachedStage, ObjectiveDone, Completed, Failed }

        /// <summary>
        /// The stage and objective pickers are tied to this field by its name, "quest".
        /// </summary>
        public Quest quest;
        public When when = When.Completed;
        [Tooltip("Used by ReachedStage.")]
        [QuestStage("quest")] public string stage;
        [Tooltip("Used by ObjectiveDone.")]
        [QuestObjective("quest")] public string objective;

        protected override void OnBind() => QuestLog.Changed += OnChanged;
        protected override void OnUnbind() => QuestLog.Changed -= OnChanged;

        /// <summary>
        /// Reads the quest's current status, so it can report a state that was reached before this
        /// trigger was bound.
        /// </summary>
        public override bool Holds
        {
            get
            {
                if (quest == null)
                    return false;
                QuestStatus status = QuestLog.StatusOf(quest);
                switch (when)
                {
                    case When.Started:       return status == QuestStatus.Active;
                    // The quest has to be active, and its current stage index has to equal the
                    // index of the chosen stage.
                    case When.ReachedStage:  return status == QuestStatus.Active && QuestLog.StageOf(quest) == quest.StageIndex(stage);
                    case When.ObjectiveDone: return QuestLog.IsDone(quest, objective);
                    case When.Completed:     return status == QuestStatus.Completed;
                    default:                 return status == QuestStatus.Failed;
                }
            }
        }

        /// <summary>
        /// Changes to any other quest are ignored, as is everything when quest is null and changed
        /// is not.
        /// </summary>
        private void OnChanged(Quest changed, QuestChange change, string objectiveId)
        {
            if (changed != quest)
                return;
            bool hit;
            switch (when)
            {
                case When.Started:       hit = change == QuestChange.Started; break;
                // Started also counts here, so a quest whose first stage is the chosen one fires
                // as soon as it starts.
                case When.ReachedStage:  hit = (change == QuestChange.Started || change == QuestChange.StageChanged)
                                               && QuestLog.StageOf(quest) == quest.StageIndex(stage); break;
                // The objective id must match exactly, case included.
                case When.ObjectiveDone: hit = change == QuestChange.ObjectiveCompleted && objectiveId == objective; break;
                case When.Completed:     hit = change == QuestChange.Completed; break;
                default:                 hit = change == QuestChange.Failed; break;
            }
            if (hit)
                Fire();
        }

        public override string Describe()
        {
            if (quest == null)
                return "(no quest)";
            string name = quest.DisplayName;
            switch (when)
            {
                case When.ReachedStage:  return name + " reaches '" + quest.StageName(stage) + "'";
                case When.ObjectiveDone: return name + ": '" + quest.ObjectiveName(objective) + "' done";
                // For example, Completed gives "<name> completed", and Failed gives "<name>
                // failed".
                default:                 return name + " " + when.ToString().ToLower();
            }
        }
    }

    [System.Serializable, StoryMenu("Flag Changed")]
    public class FlagTrigger : StoryTrigger
    {
        public string flag;
        public Compare compare = Compare.GreaterOrEqual;
        public int value = 1;

        protected override void OnBind() => StoryFlags.Changed += OnChanged;
        protected override void OnUnbind() => StoryFlags.Changed -= OnChanged;

        /// <summary>
        /// Tests the flag's current value against the same comparison.
        /// </summary>
        public override bool Holds => StoryFlags.Test(StoryFlags.Get(flag), compare, value);

        private void OnChanged(string changed, int before, int after)
        {
            // Flag names match exactly, case included.
            if (changed != flag)
                return;
            // Fires only when a change crosses into passing. With GreaterOrEqual 1, going from 0
            // to 1 fires, going from 1 to 2 does not because before already passed, and going from
            // 2 to 0 does not.
            if (StoryFlags.Test(after, compare, value) && !StoryFlags.Test(before, compare, value))
                Fire();
        }

        public override string Describe() => $"Flag {flag} becomes {StoryFlags.Symbol(compare)} {value}";
    }

    [System.Serializable, StoryMenu("Event Finished")]
    public class EventFinishedTrigger : StoryTrigger
    {
        public StoryEvent storyEvent;

        protected override void OnBind()
        {
            // Only the event set at bind time is subscribed, so unbinding must see the same
            // reference to detach it.
            if (storyEvent != null)
                storyEvent.Finished += OnFinished;
        }

        protected override void OnUnbind()
        {
            if (storyEvent != null)
                storyEvent.Finished -= OnFinished;
        }

        /// <summary>
        /// Fires on every finish of the watched event, and the argument is not used.
        /// </summary>
        private void OnFinished(StoryEvent finished) => Fire();

        public override string Describe() => (storyEvent != null ? storyEvent.name : "(none)") + " finishes";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.yellow;
            // Draws a line from the owner to the watched story event.
            StoryTargets.GizmoLine(owner, storyEvent);
        }
    }
}
