// Stand-in for Unity's MonoBehaviour: a game script that gets the engine's messages, coroutines and invokes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine finds the script's messages (Awake, OnEnable, Start, FixedUpdate, Update,
    /// LateUpdate, OnDisable, OnDestroy ...) by name, whatever their visibility, and sends them in
    /// Unity's order.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal int _order;
        internal int _sequence;
        internal bool _started;
        internal Action _update;
        internal Action _lateUpdate;
        internal Action _fixedUpdate;
        internal List<Coroutine> _coroutines;

        public bool useGUILayout { get; set; } = true;

        public bool runInEditMode { get; set; }

        public static void print(object message)
        {
            Debug.Log(message);
        }

        internal override void EngineAwake()
        {
            _update = Messages.Bind(this, "Update");
            _lateUpdate = Messages.Bind(this, "LateUpdate");
            _fixedUpdate = Messages.Bind(this, "FixedUpdate");
            Engine.AddBehaviour(this);
            Messages.Send(this, "Awake");
        }

        internal override void EngineEnable()
        {
            Messages.Send(this, "OnEnable");
        }

        internal override void EngineDisable()
        {
            Messages.Send(this, "OnDisable");
        }

        internal override void EngineDestroy()
        {
            try
            {
                Messages.Send(this, "OnDestroy");
            }
            finally
            {
                StopAllCoroutines();
                Scheduler.CancelInvokes(this, null);
                Engine.RemoveBehaviour(this);
            }
        }

        /// <summary>Start, run as a coroutine when it is one.</summary>
        internal void RunStart()
        {
            MethodInfo start = Messages.Find(GetType(), "Start");
            if (start == null)
            {
                return;
            }
            try
            {
                if (Messages.Invoke(this, start, null) is IEnumerator routine)
                {
                    StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }

        // ---------------------------------------------------------------- coroutines

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (_destroyed || _gameObject is null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Scheduler.Start(this, routine);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine(methodName, null);
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo method = Messages.Find(GetType(), methodName);
            if (method == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            object[] args = method.GetParameters().Length == 1 ? new[] { value } : null;
            if (Messages.Invoke(this, method, args) is IEnumerator routine)
            {
                Coroutine coroutine = StartCoroutine(routine);
                if (coroutine != null)
                {
                    coroutine._methodName = methodName;
                }
                return coroutine;
            }
            return null;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine._owner, this))
            {
                Scheduler.Stop(routine);
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null || _coroutines == null)
            {
                return;
            }
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                if (ReferenceEquals(coroutine._root, routine))
                {
                    Scheduler.Stop(coroutine);
                }
            }
        }

        public void StopCoroutine(string methodName)
        {
            if (_coroutines == null)
            {
                return;
            }
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                if (coroutine._methodName == methodName)
                {
                    Scheduler.Stop(coroutine);
                }
            }
        }

        public void StopAllCoroutines()
        {
            if (_coroutines == null || _coroutines.Count == 0)
            {
                return;
            }
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                Scheduler.Stop(coroutine);
            }
        }

        // ---------------------------------------------------------------- invokes

        public void Invoke(string methodName, float time)
        {
            Scheduler.Invoke(this, methodName, time, -1f);
        }

        public bool IsInvoking()
        {
            return Scheduler.IsInvoking(this, null);
        }

        public bool IsInvoking(string methodName)
        {
            return Scheduler.IsInvoking(this, methodName ?? string.Empty);
        }
    }

    /// <summary>Finds and sends the messages scripts declare, by name, as Unity does.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _found = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The script's own method of that name (any visibility, the most derived), or null.</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            lock (_found)
            {
                if (_found.TryGetValue((type, name), out MethodInfo method))
                {
                    return method;
                }
                method = null;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject)
                    && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    MethodInfo withArgs = null;
                    foreach (MethodInfo candidate in t.GetMethods(flags))
                    {
                        if (candidate.Name != name || candidate.IsGenericMethodDefinition)
                        {
                            continue;
                        }
                        if (candidate.GetParameters().Length == 0)
                        {
                            method = candidate;
                            break;
                        }
                        withArgs ??= candidate;
                    }
                    method ??= withArgs;
                    if (method != null)
                    {
                        break;
                    }
                }
                _found[(type, name)] = method;
                return method;
            }
        }

        /// <summary>A fast call to a message with no arguments, or null when the script has none.</summary>
        internal static Action Bind(object target, string name)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method == null || method.GetParameters().Length != 0)
            {
                return null;
            }
            if (method.ReturnType == typeof(void))
            {
                return (Action)Delegate.CreateDelegate(typeof(Action), target, method);
            }
            return () => Invoke(target, method, null);
        }

        /// <summary>Sends the message if the script has it; what it throws comes out as itself.</summary>
        internal static void Send(object target, string name, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method == null)
            {
                return;
            }
            int count = method.GetParameters().Length;
            if (count == 0)
            {
                Invoke(target, method, null);
            }
            else if (args != null && args.Length == count)
            {
                Invoke(target, method, args);
            }
        }

        internal static object Invoke(object target, MethodInfo method, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
