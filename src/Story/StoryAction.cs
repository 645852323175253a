using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Story
{
    /// <summary>
    /// A step of a story event, run as a coroutine through a StoryContext. Run may return null,
    /// which counts as finishing at once.
    /// </summary>
    [Serializable]
    public abstract class StoryAction : IStoryPiece
    {
        [Tooltip("Start this and go straight on to the next action instead of waiting for it to finish. The sequence still waits for it before it ends.")]
        public bool dontWait;
        [Tooltip("Off = skipped.")]
        public bool enabled = true;

        public abstract IEnumerator Run(StoryContext ctx);

        /// <summary>Undo what the action was doing when its event is cancelled.</summary>
        public virtual void Cancel(StoryContext ctx) { }

        /// <summary>The line the editor shows for this action; null for none.</summary>
        public virtual string Describe() => null;

        public virtual void DrawGizmos(Vector3 owner) { }
    }

    /// <summary>An action that does its work at once and is finished.</summary>
    [Serializable]
    public abstract class InstantAction : StoryAction
    {
        protected abstract void Do(StoryContext ctx);

        /// <summary>
        /// Do runs on the enumerator's first step, so a yield return of Run has nothing further to
        /// wait on.
        /// </summary>
        public override IEnumerator Run(StoryContext ctx)
        {
            Do(ctx);
            yield break;
        }
    }

    /// <summary>
    /// One coroutine per action while it does things; cancel stops them all, cancels
    /// the actions still running and calls what was registered with OnCancel.
    /// </summary>
    public class StoryContext
    {
        public StoryEvent Event { get; }
        public bool Cancelled { get; private set; }

        private readonly List<Coroutine> _routines = new List<Coroutine>();
        private readonly List<StoryAction> _active = new List<StoryAction>();

        // What an owner does when its event is cancelled. Keyed rather than listed:
        // registering again under the same key replaces the earlier answer.
        private readonly Dictionary<object, Action> _cleanup = new Dictionary<object, Action>();

        public StoryContext(StoryEvent storyEvent) => Event = storyEvent;

        /// <summary>
        /// Whether an action is still running in this context.
        /// </summary>
        public bool IsRunning(StoryAction action) => _active.Contains(action);

        public void OnCancel(object key, Action undo)
        {
            if (key != null && undo != null) _cleanup[key] = undo;
        }

        public void ClearOnCancel(object key)
        {
            if (key != null) _cleanup.Remove(key);
        }

        public Coroutine Start(IEnumerator routine)
        {
            var c = Event.StartCoroutine(routine);
            _routines.Add(c);
            return c;
        }

        public void Cancel()
        {
            // A second call does nothing and returns here.
            if (Cancelled) return;
            Cancelled = true;
            // Coroutines are stopped before any action's Cancel runs, so no action goes on
            // stepping after it has been undone.
            foreach (var c in _routines)
                if (c != null) Event.StopCoroutine(c);
            _routines.Clear();
            // Backwards, so the most recently started action is undone first.
            for (int i = _active.Count - 1; i >= 0; i--)
                _active[i].Cancel(this);
            _active.Clear();
            // Cleanup runs after the actions' own Cancel. It runs only once, because the table is
            // emptied afterwards.
            foreach (var undo in _cleanup.Values)
                undo();
            _cleanup.Clear();
        }

        public IEnumerator RunSequence(IReadOnlyList<StoryAction> actions)
        {
            if (actions == null) yield break;

            // Counts dontWait actions still running. A stopped coroutine never counts down, so the
            // wait at the end also ends when Cancelled is set.
            int pending = 0;
            foreach (var action in actions)
            {
                // Checked between actions, so nothing new starts once the context is cancelled.
                if (Cancelled) yield break;
                if (action == null || !action.enabled) continue;
                if (action.dontWait)
                {
                    // Set going and not waited for here; the sequence waits for it at the end.
                    pending++;
                    // The lambda shares pending with this iterator, so the loop below sees the
                    // count-down made by RunTracked.
                    Start(RunTracked(action, () => pending--));
                }
                else
                {
                    yield return RunAction(action);
                }
            }
            while (pending > 0 && !Cancelled) yield return null;
        }

        /// <summary>
        /// Start all of these at once and wait for all of them before going on.
        /// The wait ends early once the context is cancelled.
        /// </summary>
        public IEnumerator RunTogether(IReadOnlyList<StoryAction> actions)
        {
            if (actions == null) yield break;
            int pending = 0;
            foreach (var action in actions)
            {
                if (action == null || !action.enabled) continue;
                pending++;
                Start(RunTracked(action, () => pending--));
            }
            while (pending > 0 && !Cancelled) yield return null;
        }

        /// <summary>
        /// An action is in _active only while it runs. Cancel calls Cancel only on those still
        /// listed.
        /// </summary>
        public IEnumerator RunAction(StoryAction action)
        {
            _active.Add(action);
            var action_routine = action.Run(this);
            if (action_routine != null)
                yield return action_routine;
            // Not reached when the coroutine is stopped. In that case Cancel clears _active
            // itself.
            _active.Remove(action);
        }

        private IEnumerator RunTracked(StoryAction action, Action done)
        {
            yield return RunAction(action);
            // Called only when the action ends normally, never after a stop.
            done();
        }
    }

    public static class StoryTargets
    {
        private static Player.PlayerMovement _player;
        private static int _localSeen;

        public static Player.PlayerMovement Player
        {
            get
            {
                // _player == null uses Unity's comparison, so a destroyed player is looked up
                // again. It is also looked up again when LocalBinding.Changed reports a change
                // against _localSeen.
                if (_player == null || Net.Bodies.LocalBinding.Changed(ref _localSeen))
                    _player = global::Player.PlayerMovement.Find();
                return _player;
            }
        }

        /// <summary>
        /// The whole health of everything in the list, once each - a group can hold the
        /// same target twice.
        /// </summary>
        public static List<Damagable> HealthOf(IEnumerable<GameObject> objects)
        {
            var result = new List<Damagable>();
            if (objects == null) return result;
            foreach (var o in objects)
            {
                if (o == null) continue;
                // Includes inactive children, so a disabled target's health is still found.
                var health = o.GetComponentInChildren<Damagable>(true);
                // Contains keeps each Damagable once, even when two objects lead to the same one.
                if (health != null && !result.Contains(health)) result.Add(health);
            }
            return result;
        }

        /// <summary>What a target prints: its name, a count for several, or "(none)".</summary>
        public static string Names(GameObject[] objects)
        {
            if (objects == null || objects.Length == 0) return "(none)";
            return objects.Length == 1
                ? (objects[0] != null ? objects[0].name : "(missing)")
                : $"{objects.Length} targets";
        }

        /// <summary>What a list of fixtures, links or triggers prints. Any Unity object will do.</summary>
        public static string Names<T>(T[] objects) where T : UnityEngine.Object
        {
            if (objects == null || objects.Length == 0) return "(none)";
            return objects.Length == 1
                ? (objects[0] != null ? objects[0].name : "(missing)")
                : $"{objects.Length} targets";
        }

        /// <summary>Draw a line from a point in an action's DrawGizmos to the thing it refers to.</summary>
        public static void GizmoLine(Vector3 from, Component to)
        {
            if (to != null) Gizmos.DrawLine(from, to.transform.position);
        }

        /// <summary>As GizmoLine, for the ones that target an object rather than a component.</summary>
        public static void GizmoLine(Vector3 from, GameObject to)
        {
            if (to != null) Gizmos.DrawLine(from, to.transform.position);
        }

    }
}
