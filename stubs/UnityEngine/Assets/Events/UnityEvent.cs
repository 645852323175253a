// Stand-in for Unity's UnityEvent family: listeners added in code plus persistent calls set in the data, called in turn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// What every UnityEvent shares: the persistent calls (what the inspector would set; here they
    /// come from a prefab or asset file as {"calls":[{"target":..., "method":..., "argument":...}]})
    /// and the listeners added in code. Invoke calls the persistent ones first, then the others in
    /// the order they were added; a listener added or removed during a call counts from the next.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField]
        private List<PersistentCall> _calls = new List<PersistentCall>();

        [NonSerialized]
        private List<Delegate> _listeners = new List<Delegate>();

        public int GetPersistentEventCount()
        {
            return _calls == null ? 0 : _calls.Count;
        }

        private List<Delegate> Listeners
        {
            get { return _listeners ??= new List<Delegate>(); }
        }

        protected void AddDelegate(Delegate listener)
        {
            if (listener != null)
            {
                Listeners.Add(listener);
            }
        }

        protected void RemoveDelegate(Delegate listener)
        {
            if (listener == null)
            {
                return;
            }
            int at = Listeners.FindIndex(d => d.Equals(listener));
            if (at >= 0)
            {
                Listeners.RemoveAt(at);
            }
        }

        /// <summary>
        /// Runs the persistent calls with the event's arguments, then hands back the code listeners
        /// as they stand, so changes made while they run wait for the next Invoke.
        /// </summary>
        protected Delegate[] Begin(params object[] args)
        {
            if (_calls != null && _calls.Count > 0)
            {
                foreach (PersistentCall call in _calls.ToArray())
                {
                    call?.Run(args ?? Array.Empty<object>());
                }
            }
            return Listeners.ToArray();
        }
    }

    /// <summary>
    /// A call set in data: a method on an object, called with a fixed argument (text read as the
    /// parameter's kind, or an object), or with the event's own arguments when none is fixed.
    /// </summary>
    [Serializable]
    internal sealed class PersistentCall
    {
        public Object target;
        public string method = string.Empty;
        public string argument = string.Empty;
        public Object objectArgument;

        internal void Run(object[] eventArgs)
        {
            if (target == null || string.IsNullOrEmpty(method))
            {
                return;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo chosen = null;
            object[] args = null;
            foreach (MethodInfo candidate in target.GetType().GetMethods(flags))
            {
                if (candidate.Name != method || candidate.ContainsGenericParameters)
                {
                    continue;
                }
                args = ArgumentsFor(candidate.GetParameters(), eventArgs);
                if (args != null)
                {
                    chosen = candidate;
                    break;
                }
            }
            if (chosen == null)
            {
                Debug.LogError("The persistent call " + target.GetType().Name + "." + method + " has no method that takes what it is given.", target);
                return;
            }
            try
            {
                chosen.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
        }

        private object[] ArgumentsFor(ParameterInfo[] parameters, object[] eventArgs)
        {
            if (objectArgument != null)
            {
                return parameters.Length == 1 && parameters[0].ParameterType.IsInstanceOfType(objectArgument) ? new object[] { objectArgument } : null;
            }
            if (!string.IsNullOrEmpty(argument))
            {
                if (parameters.Length != 1)
                {
                    return null;
                }
                object parsed = Parse(argument, parameters[0].ParameterType);
                return parsed == null ? null : new[] { parsed };
            }
            if (parameters.Length == 0)
            {
                return Array.Empty<object>();
            }
            if (parameters.Length != eventArgs.Length)
            {
                return null;
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (eventArgs[i] == null ? type.IsValueType : !type.IsInstanceOfType(eventArgs[i]))
                {
                    return null;
                }
            }
            return eventArgs;
        }

        private static object Parse(string text, Type type)
        {
            try
            {
                if (type == typeof(string))
                {
                    return text;
                }
                if (type.IsEnum)
                {
                    return Enum.Parse(type, text, true);
                }
                if (type == typeof(bool))
                {
                    return text == "1" || bool.Parse(text);
                }
                if (type.IsPrimitive)
                {
                    return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction call)
        {
            RemoveDelegate(call);
        }

        public void Invoke()
        {
            foreach (Delegate listener in Begin())
            {
                ((UnityAction)listener)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            RemoveDelegate(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate listener in Begin(arg0))
            {
                ((UnityAction<T0>)listener)(arg0);
            }
        }
    }
}
