// Stand-in for Unity's coroutines, yield instructions and Invoke: what a script's routine can wait on, and the runner that resumes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The base of the things a coroutine can yield for the engine to wait on.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running routine of a MonoBehaviour; yielding it waits until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _root;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal string _methodName;
        internal bool _done;
        internal Scheduler.Wait _wait;
        internal int _frame;
        internal double _until;
        internal object _on;
        internal List<Coroutine> _waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            _owner = owner;
            _root = root;
            _stack.Push(root);
        }
    }

    /// <summary>Waits this many seconds of game time (scaled by Time.timeScale).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    /// <summary>Waits until the frame's end, after LateUpdate and drawing.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>Waits until just after the next fixed step.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    /// <summary>A wait of the script's own: the routine is held each frame while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits this many seconds of real time, whatever the time scale.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double _waitUntil = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (_waitUntil < 0)
                {
                    _waitUntil = now + waitTime;
                }
                bool waiting = now < _waitUntil;
                if (!waiting)
                {
                    // Ready to be yielded again from the start, as Unity's is.
                    _waitUntil = -1;
                }
                return waiting;
            }
        }

        public override void Reset()
        {
            _waitUntil = -1;
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !_predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return _predicate(); }
        }
    }

    /// <summary>
    /// Work the engine finishes over frames (a scene load, a web request). Yielding it waits until
    /// it is done. An engine part that owns one marks it with <see cref="SetProgress"/> and
    /// <see cref="Finish"/>; Finish may come from any thread.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private readonly object _lock = new object();
        private volatile bool _isDone;
        private float _progress;
        private Action<AsyncOperation> _completed;

        public bool isDone
        {
            get { return _isDone; }
        }

        public float progress
        {
            get { return _isDone ? 1f : _progress; }
        }

        public int priority { get; set; }

        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Raised once when the work is done, on the main thread; a handler added after that runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                bool now;
                lock (_lock)
                {
                    now = _isDone && _told;
                    if (!now)
                    {
                        _completed += value;
                    }
                }
                if (now)
                {
                    value?.Invoke(this);
                }
            }
            remove
            {
                lock (_lock)
                {
                    _completed -= value;
                }
            }
        }

        private bool _told;

        internal void SetProgress(float value)
        {
            _progress = value;
        }

        /// <summary>Marks the work done and tells the completed handlers (on the main thread).</summary>
        internal void Finish()
        {
            if (EngineHost.OnMainThread)
            {
                FinishHere();
            }
            else
            {
                EngineHost.RunOnMainThread(FinishHere);
            }
        }

        private void FinishHere()
        {
            Action<AsyncOperation> handlers;
            lock (_lock)
            {
                if (_told)
                {
                    return;
                }
                _progress = 1f;
                _isDone = true;
                _told = true;
                handlers = _completed;
                _completed = null;
            }
            if (handlers != null)
            {
                Engine.Guard(() => handlers(this), null);
            }
        }
    }

    /// <summary>Runs the coroutines and the invokes, each in its place in the frame.</summary>
    internal static class Scheduler
    {
        internal enum Wait
        {
            Frame,
            Seconds,
            EndOfFrame,
            FixedStep,
            Coroutine,
            Operation
        }

        private sealed class Invocation
        {
            public MonoBehaviour Owner;
            public string Name;
            public MethodInfo Method;
            public double Due;
            public float Repeat;
            public bool Cancelled;
        }

        private static readonly List<Coroutine> _running = new List<Coroutine>();
        private static readonly List<Invocation> _invocations = new List<Invocation>();
        private static bool _inEndOfFrame;

        /// <summary>How many fixed steps have run since boot; WaitForFixedUpdate waits for the next one.</summary>
        internal static int FixedSteps;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            (owner._coroutines ??= new List<Coroutine>()).Add(coroutine);
            _running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void Stop(Coroutine coroutine)
        {
            if (coroutine._done)
            {
                return;
            }
            coroutine._done = true;
            coroutine._owner._coroutines?.Remove(coroutine);
            // The routines are disposed, so their finally blocks run.
            while (coroutine._stack.Count > 0)
            {
                if (coroutine._stack.Pop() is IDisposable disposable)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e, coroutine._owner);
                    }
                }
            }
        }

        private static void Finish(Coroutine coroutine)
        {
            coroutine._done = true;
            coroutine._stack.Clear();
            coroutine._owner._coroutines?.Remove(coroutine);
            List<Coroutine> waiters = coroutine._waiters;
            coroutine._waiters = null;
            if (waiters == null)
            {
                return;
            }
            foreach (Coroutine waiter in waiters)
            {
                if (!waiter._done && waiter._wait == Wait.Coroutine && ReferenceEquals(waiter._on, coroutine))
                {
                    Step(waiter);
                }
            }
        }

        /// <summary>Runs the routine until it yields something to wait on, or ends.</summary>
        private static void Step(Coroutine coroutine)
        {
            while (!coroutine._done)
            {
                IEnumerator top = coroutine._stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, coroutine._owner);
                    Finish(coroutine);
                    return;
                }
                if (coroutine._done)
                {
                    return;
                }
                if (!more)
                {
                    coroutine._stack.Pop();
                    if (coroutine._stack.Count == 0)
                    {
                        Finish(coroutine);
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                coroutine._on = null;
                switch (yielded)
                {
                    case null:
                        WaitFrame(coroutine);
                        return;
                    case WaitForSeconds seconds:
                        coroutine._wait = Wait.Seconds;
                        coroutine._frame = Time.frameCount;
                        coroutine._until = Time.timeAsDouble + seconds._seconds;
                        return;
                    case WaitForEndOfFrame _:
                        coroutine._wait = Wait.EndOfFrame;
                        coroutine._frame = _inEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                        return;
                    case WaitForFixedUpdate _:
                        coroutine._wait = Wait.FixedStep;
                        coroutine._frame = FixedSteps;
                        return;
                    case Coroutine inner:
                        if (inner._done)
                        {
                            continue;
                        }
                        coroutine._wait = Wait.Coroutine;
                        coroutine._on = inner;
                        (inner._waiters ??= new List<Coroutine>()).Add(coroutine);
                        return;
                    case AsyncOperation operation:
                        coroutine._wait = Wait.Operation;
                        coroutine._on = operation;
                        coroutine._frame = Time.frameCount;
                        return;
                    case IEnumerator nested:
                        coroutine._stack.Push(nested);
                        continue;
                    default:
                        WaitFrame(coroutine);
                        return;
                }
            }
        }

        private static void WaitFrame(Coroutine coroutine)
        {
            coroutine._wait = Wait.Frame;
            coroutine._frame = Time.frameCount + 1;
        }

        private static bool Ready(Coroutine coroutine, bool endOfFrame, bool fixedStep)
        {
            switch (coroutine._wait)
            {
                case Wait.Frame:
                    return !endOfFrame && !fixedStep && Time.frameCount >= coroutine._frame;
                case Wait.Seconds:
                    return !endOfFrame && !fixedStep && Time.frameCount > coroutine._frame && Time.timeAsDouble >= coroutine._until;
                case Wait.Operation:
                    return !endOfFrame && !fixedStep && ((AsyncOperation)coroutine._on).isDone && Time.frameCount > coroutine._frame;
                case Wait.EndOfFrame:
                    return endOfFrame && Time.frameCount >= coroutine._frame;
                case Wait.FixedStep:
                    return fixedStep && FixedSteps > coroutine._frame;
                default:
                    return false;
            }
        }

        private static void Pass(bool endOfFrame, bool fixedStep)
        {
            if (_running.Count == 0)
            {
                return;
            }
            Coroutine[] now = _running.ToArray();
            foreach (Coroutine coroutine in now)
            {
                if (coroutine._done)
                {
                    continue;
                }
                MonoBehaviour owner = coroutine._owner;
                if (owner._destroyed || owner._gameObject is null || !owner._gameObject.activeInHierarchy)
                {
                    Stop(coroutine);
                    continue;
                }
                if (Ready(coroutine, endOfFrame, fixedStep))
                {
                    Step(coroutine);
                }
            }
            _running.RemoveAll(c => c._done);
        }

        /// <summary>After Update: routines waiting a frame, for seconds, or on an operation; then the invokes.</summary>
        internal static void RunAfterUpdate()
        {
            Pass(false, false);
            RunInvokes();
        }

        internal static void RunAfterFixedStep()
        {
            Pass(false, true);
        }

        internal static void RunEndOfFrame()
        {
            _inEndOfFrame = true;
            try
            {
                Pass(true, false);
            }
            finally
            {
                _inEndOfFrame = false;
            }
        }

        // ---------------------------------------------------------------- invokes

        internal static void Invoke(MonoBehaviour owner, string name, float time, float repeat)
        {
            MethodInfo method = Messages.Find(owner.GetType(), name);
            if (method == null || method.GetParameters().Length != 0)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called.");
                return;
            }
            _invocations.Add(new Invocation
            {
                Owner = owner,
                Name = name,
                Method = method,
                Due = Time.timeAsDouble + Math.Max(0f, time),
                Repeat = repeat
            });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string name)
        {
            foreach (Invocation invocation in _invocations)
            {
                if (ReferenceEquals(invocation.Owner, owner) && (name == null || invocation.Name == name))
                {
                    invocation.Cancelled = true;
                }
            }
        }

        internal static bool IsInvoking(MonoBehaviour owner, string name)
        {
            foreach (Invocation invocation in _invocations)
            {
                if (!invocation.Cancelled && ReferenceEquals(invocation.Owner, owner) && (name == null || invocation.Name == name))
                {
                    return true;
                }
            }
            return false;
        }

        private static void RunInvokes()
        {
            if (_invocations.Count == 0)
            {
                return;
            }
            double now = Time.timeAsDouble;
            foreach (Invocation invocation in _invocations.ToArray())
            {
                if (invocation.Cancelled)
                {
                    continue;
                }
                if (invocation.Owner._destroyed)
                {
                    invocation.Cancelled = true;
                    continue;
                }
                if (invocation.Due > now)
                {
                    continue;
                }
                if (invocation.Repeat > 0f)
                {
                    invocation.Due += invocation.Repeat;
                    if (invocation.Due <= now)
                    {
                        invocation.Due = now + invocation.Repeat;
                    }
                }
                else
                {
                    invocation.Cancelled = true;
                }
                try
                {
                    Messages.Invoke(invocation.Owner, invocation.Method, null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, invocation.Owner);
                }
            }
            _invocations.RemoveAll(i => i.Cancelled);
        }

        internal static void Reset()
        {
            _running.Clear();
            _invocations.Clear();
            FixedSteps = 0;
            _inEndOfFrame = false;
        }
    }
}
