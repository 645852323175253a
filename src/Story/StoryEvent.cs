using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using Saving;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Story
{
    /// <summary>
    /// <para>
    ///     Triggers + an optional condition + actions.
    /// </para>
    ///
    /// <para>
    ///     Any trigger can start it, the condition is checked then (or it runs the else
    ///     actions), the actions play one after another.
    /// </para>
    /// </summary>
    public class StoryEvent : MonoBehaviour, ISaved
    {
        /// <summary>
        /// -1 means no save point. Otherwise it is the index of the next step in the playing list.
        /// </summary>
        int _resumeAt = -1;
        bool _resumeElse;

        StoryContext _run;
        bool _runningElse;
        float _readyAt;
        StoryTrigger _waitingOn;
        float _nextRetry;

        /// <summary>
        /// Seconds between retries, so a held trigger re-checks the condition five times a second,
        /// not every frame.
        /// </summary>
        const float RetryEvery = 0.2f;

        readonly List<StoryTrigger> _ticking = new();

        /// <summary>
        /// Filled in Awake and emptied in OnDestroy, so disabled events stay listed.
        /// </summary>
        static readonly List<StoryEvent> Everyone = new();

        SavePhase ISaved.Phase => SavePhase.Early;

        /// <summary>
        /// Three save shapes: an object while a run is in flight, a bare run count at rest, and
        /// null when it never ran. Two runs paused before step 3 save as
        /// {"runs":2,"resume":3,"else":false}.
        /// </summary>
        JToken ISaved.Save()
        {
            // A run in flight saves the step it goes on from after a load.
            if (_resumeAt >= 0)
                return new JObject
                       {
                           ["runs"] = Runs,
                           ["resume"] = _resumeAt,
                           ["else"] = _resumeElse
                       };

            // A bare number at rest.
            return Runs > 0 ? new JValue(Runs) : null;
        }

        void ISaved.Load(JToken data)
        {
            // Load must accept both shapes Save writes; keys missing from the object read as 0
            // runs and no resume.
            if (data.Type == JTokenType.Integer)
            {
                Runs = (int) data; // The bare-number form.

                return;
            }

            Runs = (int?) data["runs"] ?? 0;

            int from = (int?) data["resume"] ?? -1;
            bool isElse = (bool?) data["else"] ?? false;

            if (from < 0) return; // Nothing in flight - the runs are all there is.

            // Held back to the final phase, after everything else has been restored.
            SaveWorld.Then(SavePhase.Final, () => ResumeFrom(from, isElse));
        }

        /// <summary>
        ///     Marks the step after the given action as where the playing run goes on from after
        ///     a load. False when the action is not part of the playing sequence.
        /// </summary>
        internal bool SavingAt(StoryAction action)
        {
            List<StoryAction> sequence = _runningElse ? elseActions : actions;
            int here = sequence != null ? sequence.IndexOf(action) : -1;

            // Resumes after the saving action. If that action is at index 2, the run goes on from
            // 3. Saving at the last action gives Count, which resumes nothing.
            _resumeAt = here >= 0 ? here + 1 : -1;
            _resumeElse = _runningElse;

            return here >= 0;
        }

        /// <summary>
        /// Cleared once saved, so a later save does not record a step the run has moved past.
        /// </summary>
        internal void Saved() => _resumeAt = -1;

        void ResumeFrom(int index, bool isElse)
        {
            List<StoryAction> sequence = isElse ? elseActions : actions;

            // An index at or past the end means the run had already reached its last step. Nothing
            // replays.
            if (!isActiveAndEnabled || sequence == null || index >= sequence.Count)
                return;

            // No Runs increment and no onStarted: the loaded run count already includes this run.
            Stop();

            _waitingOn = null;

            _runningElse = isElse;
            _run = new(this);

            if (debugLog) Debug.Log($"[Story] {name}: going on from step {index + 1} after a load", this);

            // Plays a copy of the rest of the list, from the saved step to the end.
            _run.Start(Play(_run, sequence.GetRange(index, sequence.Count - index), isElse));
        }

        public enum Overlap
        {
            [Tooltip("A trigger while it is still running is ignored.")]
            Ignore,

            [Tooltip("A trigger while it is still running stops it and starts over.")]
            Restart
        }

        /// <summary>
        ///     Every live story event.
        /// </summary>
        public static IReadOnlyList<StoryEvent> All => Everyone;

        /// <summary>
        ///     Called with this when it finishes - after the main actions only (an else run does
        ///     not announce anything).
        /// </summary>
        public event Action<StoryEvent> Finished;

#pragma warning disable IDE0044 // Serialized by Unity.

        [Tooltip("Any one of these firing starts it. Empty = only other events or code can run it.")]
        [Pick]
        [SerializeReference]
        public List<StoryTrigger> triggers = new();

        [Pick]
        [SerializeReference]
        public List<StoryAction> actions = new();

        [Tooltip("Run instead when a trigger fires but the condition fails. Empty = nothing happens.")]
        [Pick]
        [SerializeReference]
        public List<StoryAction> elseActions = new();

        [Header("Runs")]
        [Tooltip("How many times it may run. 0 = no limit.")]
        [Min(0)]
        public int maxRuns = 1;

        [Tooltip("When the condition fails on a trigger that is still true - someone still " +
                 "standing in the area, the flag still set - keep checking, and run the moment " +
                 "the condition passes. Only when there is no else.")]
        public bool retryWhileHeld = true;

        [Tooltip("Checked when a trigger fires. Empty always passes. Use All / Any / Not to combine several.")]
        [Pick]
        [SerializeReference]
        // ReSharper disable once UnassignedField.Global
        public StoryCondition condition;

        [Tooltip("Seconds after a run finishes before it can run again.")]
        [Min(0)]
        public float cooldown;

        public Overlap whileRunning;

        [Tooltip("An else run counts toward Max Runs too. Off = only the main actions use up runs, " +
                 "so the else can go every time until they have run.")]
        public bool elseUsesRun;

        [Tooltip("Logs every trigger, failed condition and run to the console.")]
        public bool debugLog;

        [Header("Events")]
        public UnityEvent onStarted;
        public UnityEvent onFinished;

#pragma warning restore IDE0044

        /// <summary>
        ///     How many runs have been started - an else run only when it uses up a run.
        /// </summary>
        public int Runs { get; private set; }

        /// <summary>
        ///     True while a run is playing.
        /// </summary>
        public bool IsRunning => _run != null;

        /// <summary>
        ///     True when the run playing now was started by the else path - its actions were
        ///     taken from <see cref="elseActions"/>, not <see cref="actions"/>. False when
        ///     nothing is playing.
        /// </summary>
        public bool IsRunningElse => _run != null && _runningElse;

        /// <summary>
        ///     True when the checked action is part of the run playing now.
        /// </summary>
        public bool IsActionRunning([CanBeNull] StoryAction action)
            => _run != null && _run.IsRunning(action);

        /// <summary>
        ///     Used its runs up.
        /// </summary>
        public bool IsSpent => maxRuns > 0 && Runs >= maxRuns;

        /// <summary>
        ///     The live event whose object has this name, ignoring case - null when none has.
        /// </summary>
        public static StoryEvent Find(string objectName)
        {
            // Null or empty matches nothing. When several events share a name, the first
            // registered wins.
            if (string.IsNullOrEmpty(objectName)) return null;

            foreach (StoryEvent storyEvent in Everyone)
                if (storyEvent != null && string.Equals(storyEvent.name, objectName, StringComparison.OrdinalIgnoreCase))
                    return storyEvent;

            return null;
        }

        void Awake()
        {
            Everyone.Add(this);
        }

        void OnDestroy()
        {
            Everyone.Remove(this);
        }

        void OnEnable()
        {
            if (triggers is null || !QuestLog.Runs) return;

            foreach (StoryTrigger trigger in triggers)
                Listen(trigger, OnTriggerFired);
        }

        void OnDisable()
        {
            if (triggers is not null)
                foreach (StoryTrigger trigger in triggers)
                    StopListening(trigger);

            // The pending retry and any run are dropped. Runs and cooldown stay.
            _waitingOn = null;

            Stop();
        }

        void Start()
        {
            if (triggers is null || !QuestLog.Runs) return;

            foreach (StoryTrigger trigger in triggers)
                trigger?.OnHostStart();
        }

        /// <summary>
        /// Ticks run backwards with a bounds check because a tick can fire, and the run it starts
        /// can unbind triggers and shrink _ticking mid-loop. Ticks get scaled time, unlike the
        /// overlay.
        /// </summary>
        void Update()
        {
            // A loading screen is up: triggers observe nothing, ticks run nothing.
            if (UI.Pixel.LoadingScreen.IsUp) return;

            // Ticking triggers run through here - they have no Update of their own.
            for (int i = _ticking.Count - 1; i >= 0; i--)
                if (i < _ticking.Count) _ticking[i].Tick(Time.deltaTime);

            Retry();
        }

        void Retry()
        {
            if (_waitingOn is null || Time.time < _nextRetry) return;

            _nextRetry = Time.time + RetryEvery;

            // The trigger stopped holding - stop waiting on it.
            if (!_waitingOn.IsBound || IsSpent || !Holds(_waitingOn))
            {
                _waitingOn = null;

                return;
            }

            // While on cooldown or running, it keeps waiting and checks again next interval.
            if (!Allowed() || !Passes(false)) return;

            if (debugLog)
                Debug.Log(
                    $"[Story] {name}: condition passes now, {Label(_waitingOn)} still holds",
                    this);

            _waitingOn = null;

            Run();
        }

        // -----------------------------------------------------------------------------------------
        // Wiring.
        // -----------------------------------------------------------------------------------------

        /// <summary>
        ///     Bind a trigger the way an event does; public so other code can wire a trigger
        ///     from outside it.
        /// </summary>
        public void Listen(StoryTrigger trigger, Action<StoryTrigger> sink)
        {
            if (trigger is null) return;

            trigger.Bind(this, sink);

            // Ticks is read at bind time; binding the same trigger twice does not tick it twice.
            if (trigger.Ticks && !_ticking.Contains(trigger)) _ticking.Add(trigger);
        }

        /// <summary>
        ///     Unbind a trigger the way an event does.
        /// </summary>
        public void StopListening(StoryTrigger trigger)
        {
            if (trigger is null) return;

            trigger.Unbind();

            _ticking.Remove(trigger);

            // ReferenceEquals because triggers are plain serialized objects, not Unity objects.
            if (ReferenceEquals(_waitingOn, trigger)) _waitingOn = null;
        }

        void OnTriggerFired(StoryTrigger source)
        {
            // A game is being loaded: the load puts this event's run back where it was instead.
            if (Saves.Hushed) return;

            if (debugLog) Debug.Log($"[Story] {name}: {Label(source)} fired", this);

            // A failed condition is retried while the trigger goes on holding and there is no
            // else to run instead.
            if (TryRun(out bool conditionFailed) || !conditionFailed)
                return;

            // Moment triggers never hold, so they never start a retry. An else list also rules the
            // retry out, since the else already ran.
            if (retryWhileHeld && !HasElse && Holds(source))
            {
                _waitingOn = source;
                _nextRetry = Time.time + RetryEvery;
            }
        }

        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// <para>
        ///     Try the event - the condition decides between the actions and the else actions
        ///     (a failed condition with no else actions does nothing).
        /// </para>
        ///
        /// <para>
        ///     The way anything that is not a trigger starts an event.
        /// </para>
        /// </summary>
        public bool TryRun() => TryRun(out _);

        // The condition failed rather than the event being on cooldown / spent / already running.
        bool TryRun(out bool conditionFailed)
        {
            conditionFailed = false;

            // Blocked by being spent, cooldown, disabled or running leaves conditionFailed false,
            // so the caller does not start waiting.
            if (!Allowed()) return false;

            if (Passes(debugLog))
            {
                Run();

                return true;
            }

            conditionFailed = true;

            if (!HasElse) return false;

            RunElse();

            return true;
        }

        bool Allowed()
        {
            if (!isActiveAndEnabled || IsSpent || Time.time < _readyAt) return false;

            // With Restart a trigger gets through mid-run; Begin then stops the old run before
            // starting the new one.
            return !IsRunning || whileRunning == Overlap.Restart;
        }
        bool Passes(bool log)
        {
            bool passes;

            try
            {
                passes = StoryCondition.Passes(condition);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);

                // A throwing condition counts as failed, so the else actions may run.
                passes = false;
            }

            if (!passes && log)
                Debug.Log($"[Story] {name}: condition failed{(HasElse ? ", running else" : "")}", this);

            return passes;
        }

        /// <summary>
        ///     A trigger's check may throw instead of answering false - none of its callers
        ///     should carry the risk.
        /// </summary>
        static bool Holds(StoryTrigger trigger)
        {
            try
            {
                return trigger.Holds;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);

                return false;
            }
        }
        bool HasElse
        {
            get
            {
                // Null or disabled actions do not count; a list holding only those means there is
                // no else, and retries stay possible.
                if (elseActions is null) return false;

                foreach (StoryAction action in elseActions)
                    if (action != null && action.enabled) return true;

                return false;
            }
        }

        // -----------------------------------------------------------------------------------------
        // Starting and stopping (also for tools and other code).
        // -----------------------------------------------------------------------------------------

        /// <summary>
        ///     Start the actions now, ignoring the condition and the run budget.
        /// </summary>
        [ContextMenu("Run Now")]
        public void Run() => Begin(actions, false);

        /// <summary>
        ///     Start the else actions now, ignoring the condition - does nothing playable if the
        ///     else list is empty. Mostly useful from the Inspector to test it.
        /// </summary>
        [ContextMenu("Run Else Now")]
        public void RunElse() => Begin(elseActions, true);

        void Begin(List<StoryAction> sequence, bool isElse)
        {
            // Condition and run budget are ignored here, but an inactive event or QuestLog.Runs
            // being false still starts nothing.
            if (!isActiveAndEnabled || !QuestLog.Runs) return;

            // Stopped first, so the replaced run's Play sees _run changed and skips the cooldown
            // and finished events. Runs count when a run starts, so a stopped run still used its
            // run.
            Stop();

            // An else run only uses up a run when Else Uses Run is on.
            if (!isElse || elseUsesRun) Runs++;

            _waitingOn = null;

            _runningElse = isElse;
            _run = new(this);

            if (debugLog) Debug.Log($"[Story] {name}: {(isElse ? "else" : "run")} {Runs}", this);

            onStarted?.Invoke();

            _run.Start(Play(_run, sequence, isElse));
        }

        /// <summary>
        ///     Stop the actions mid-flight (state reset, not cooldown or run count).
        /// </summary>
        [ContextMenu("Stop")]
        public void Stop()
        {
            if (_run is null) return;

            StoryContext active = _run;

            // Cleared before Cancel, so anything reacting to the cancel already sees IsRunning
            // false.
            _run = null;

            active.Cancel();
        }

        /// <summary>
        ///     Back to never having run.
        /// </summary>
        [ContextMenu("Reset Runs")]
        public void ResetRuns()
        {
            Runs = 0;
            // Also clears any cooldown still pending.
            _readyAt = 0;
        }

        IEnumerator Play(StoryContext run, List<StoryAction> sequence, bool isElse)
        {
            yield return run.RunSequence(sequence);

            // Stop() or a restart replaced this run.
            if (!ReferenceEquals(_run, run)) yield break;

            _run = null;
            // Cooldown counts from a natural finish only. Finishing at 10 s with a cooldown of 2
            // allows the next run from 12 s.
            _readyAt = Time.time + cooldown;

            if (debugLog)
                Debug.Log($"[Story] {name}: finished{(isElse ? " else" : "")}", this);

            // An else run raises no finished events.
            if (isElse) yield break;

            onFinished?.Invoke();
            Finished?.Invoke(this);
        }

        // -----------------------------------------------------------------------------------------

        static string Label(IStoryPiece piece) => piece == null ? "(none)" : piece.Describe() ?? piece.GetType().Name;

        void OnDrawGizmosSelected()
        {
            Vector3 point = transform.position;

            if (triggers is not null)
                foreach (StoryTrigger trigger in triggers)
                    trigger?.DrawGizmos(point);

            condition?.DrawGizmos(point);

            if (actions is not null) foreach (StoryAction action in actions) action?.DrawGizmos(point);
            if (elseActions is not null) foreach (StoryAction action in elseActions) action?.DrawGizmos(point);
        }
    }
}
