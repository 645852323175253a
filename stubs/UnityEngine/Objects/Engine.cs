// Stand-in for Unity's object bookkeeping: which objects live, which behaviours get messages, and what waits to be destroyed.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's state: every live game object in the order it was made, the behaviours that
    /// get the frame's messages in execution order, and the destroys that wait for the end of a
    /// frame. It also does the waking, enabling, disabling and destroying in Unity's order.
    /// </summary>
    internal static class Engine
    {
        private struct Pending
        {
            public Object Target;
            public double Due;
        }

        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static int _deadObjects;
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static MonoBehaviour[] _behaviourSnapshot = Array.Empty<MonoBehaviour>();
        private static bool _behavioursDirty;
        private static int _behaviourSequence;
        private static readonly List<Pending> _pendingDestroys = new List<Pending>();
        private static readonly Dictionary<Type, int> _executionOrders = new Dictionary<Type, int>();
        private static readonly Dictionary<Type, Type[]> _requiredComponents = new Dictionary<Type, Type[]>();
        private static readonly Dictionary<Type, bool> _disallowMultiple = new Dictionary<Type, bool>();

        // ---------------------------------------------------------------- objects

        internal static void Register(GameObject go)
        {
            go._sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            _objects.Add(go);
        }


        /// <summary>The live, non-asset game objects in the order they were made.</summary>
        internal static IEnumerable<GameObject> LiveObjects()
        {
            for (int i = 0; i < _objects.Count; i++)
            {
                GameObject go = _objects[i];
                if (!go._destroyed && !go._isAsset)
                {
                    yield return go;
                }
            }
        }

        internal static List<GameObject> LiveObjectsCopy()
        {
            var copy = new List<GameObject>(_objects.Count);
            foreach (GameObject go in _objects)
            {
                if (!go._destroyed && !go._isAsset)
                {
                    copy.Add(go);
                }
            }
            return copy;
        }

        internal static int RootIndexOf(GameObject go)
        {
            int index = 0;
            foreach (GameObject other in _objects)
            {
                if (ReferenceEquals(other, go))
                {
                    return index;
                }
                if (!other._destroyed && other._transform._parent is null && other._sceneHandle == go._sceneHandle)
                {
                    index++;
                }
            }
            return 0;
        }

        private static void Compact()
        {
            if (_deadObjects > 256 && _deadObjects > _objects.Count / 4)
            {
                _objects.RemoveAll(go => go._destroyed);
                _deadObjects = 0;
            }
        }

        // ---------------------------------------------------------------- finds

        internal static T[] Find<T>(Type type, bool includeInactive, bool sortById) where T : Object
        {
            var found = new List<T>();
            Collect(type, includeInactive, found, false);
            if (sortById)
            {
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found.ToArray();
        }

        internal static T FindFirst<T>(Type type, bool includeInactive) where T : Object
        {
            var found = new List<T>(1);
            Collect(type, includeInactive, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        private static void Collect<T>(Type type, bool includeInactive, List<T> into, bool firstOnly) where T : Object
        {
            if (type == null)
            {
                return;
            }
            bool wantsObjects = type.IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in _objects)
            {
                if (go._destroyed || go._isAsset || go._building)
                {
                    continue;
                }
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                if (wantsObjects && go is T asObject)
                {
                    into.Add(asObject);
                    if (firstOnly)
                    {
                        return;
                    }
                }
                foreach (Component component in go._components)
                {
                    if (!component._destroyed && type.IsInstanceOfType(component) && component is T match)
                    {
                        into.Add(match);
                        if (firstOnly)
                        {
                            return;
                        }
                    }
                }
            }
        }

        // ---------------------------------------------------------------- attributes

        internal static int ExecutionOrderOf(Type type)
        {
            lock (_executionOrders)
            {
                if (!_executionOrders.TryGetValue(type, out int order))
                {
                    order = 0;
                    // Any attribute whose type name is DefaultExecutionOrder, with or without the
                    // Attribute ending, counts here, and its order is read from a public property
                    // named order by reflection. Unity honours only its own
                    // DefaultExecutionOrderAttribute type.
                    foreach (object attribute in type.GetCustomAttributes(true))
                    {
                        if (IsNamed(attribute, "DefaultExecutionOrder"))
                        {
                            PropertyInfo property = attribute.GetType().GetProperty("order");
                            if (property != null && property.GetValue(attribute) is int value)
                            {
                                order = value;
                            }
                            break;
                        }
                    }
                    _executionOrders[type] = order;
                }
                return order;
            }
        }

        internal static Type[] RequiredComponents(Type type)
        {
            lock (_requiredComponents)
            {
                if (!_requiredComponents.TryGetValue(type, out Type[] required))
                {
                    var list = new List<Type>();
                    foreach (object attribute in type.GetCustomAttributes(true))
                    {
                        if (!IsNamed(attribute, "RequireComponent"))
                        {
                            continue;
                        }
                        foreach (FieldInfo field in attribute.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                        {
                            if (field.FieldType == typeof(Type) && field.GetValue(attribute) is Type t && !list.Contains(t))
                            {
                                list.Add(t);
                            }
                        }
                        foreach (PropertyInfo property in attribute.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                        {
                            if (property.PropertyType == typeof(Type) && property.GetValue(attribute) is Type t && !list.Contains(t))
                            {
                                list.Add(t);
                            }
                        }
                    }
                    required = list.ToArray();
                    _requiredComponents[type] = required;
                }
                return required;
            }
        }

        internal static bool DisallowsMultiple(Type type)
        {
            lock (_disallowMultiple)
            {
                if (!_disallowMultiple.TryGetValue(type, out bool disallow))
                {
                    disallow = false;
                    for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        foreach (object attribute in t.GetCustomAttributes(false))
                        {
                            if (IsNamed(attribute, "DisallowMultipleComponent"))
                            {
                                disallow = true;
                            }
                        }
                    }
                    _disallowMultiple[type] = disallow;
                }
                return disallow;
            }
        }

        /// <summary>True for an attribute called <paramref name="name"/>, with or without the Attribute ending.</summary>
        internal static bool IsNamed(object attribute, string name)
        {
            string typeName = attribute.GetType().Name;
            return typeName == name || typeName == name + "Attribute";
        }

        // ---------------------------------------------------------------- behaviours

        internal static void AddBehaviour(MonoBehaviour behaviour)
        {
            behaviour._order = ExecutionOrderOf(behaviour.GetType());
            behaviour._sequence = ++_behaviourSequence;
            // The list stays sorted by execution order, then by the order the behaviours woke.
            int at = _behaviours.Count;
            while (at > 0 && _behaviours[at - 1]._order > behaviour._order)
            {
                at--;
            }
            _behaviours.Insert(at, behaviour);
            _behavioursDirty = true;
        }

        internal static void RemoveBehaviour(MonoBehaviour behaviour)
        {
            _behavioursDirty = true;
        }

        /// <summary>The behaviours as they stand at the start of a phase; ones added during it wait for the next.</summary>
        internal static MonoBehaviour[] Behaviours()
        {
            if (_behavioursDirty)
            {
                _behaviours.RemoveAll(b => b._destroyed);
                _behaviourSnapshot = _behaviours.ToArray();
                _behavioursDirty = false;
            }
            return _behaviourSnapshot;
        }

        /// <summary>Start for each enabled behaviour that has not had it yet, before the phase's own message.</summary>
        internal static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                if (behaviour._enableSent && !behaviour._started && !behaviour._destroyed)
                {
                    behaviour._started = true;
                    behaviour.RunStart();
                }
            }
        }

        internal static void RunFixedUpdates()
        {
            RunStarts();
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                Action call = behaviour._fixedUpdate;
                if (call != null && behaviour._started && behaviour._enableSent && !behaviour._destroyed)
                {
                    Guard(call, behaviour);
                }
            }
        }

        internal static void RunUpdates()
        {
            RunStarts();
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                Action call = behaviour._update;
                if (call != null && behaviour._started && behaviour._enableSent && !behaviour._destroyed)
                {
                    Guard(call, behaviour);
                }
            }
        }

        internal static void RunLateUpdates()
        {
            RunStarts();
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                Action call = behaviour._lateUpdate;
                if (call != null && behaviour._started && behaviour._enableSent && !behaviour._destroyed)
                {
                    Guard(call, behaviour);
                }
            }
        }

        /// <summary>Sends a message with no arguments to every live behaviour that has it (OnApplicationQuit ...).</summary>
        internal static void Broadcast(string message, params object[] args)
        {
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                if (!behaviour._destroyed && behaviour._awoken)
                {
                    Guard(() => Messages.Send(behaviour, message, args), behaviour);
                }
            }
        }

        /// <summary>Runs one message; what it throws is logged and the frame goes on, as in Unity.</summary>
        internal static void Guard(Action call, Object context)
        {
            try
            {
                call();
            }
            catch (Exception e)
            {
                Debug.LogException(e, context);
            }
        }

        internal static void SendToTree(GameObject root, string message)
        {
            if (root.activeInHierarchy)
            {
                foreach (GameObject go in Tree(root))
                {
                    SendToObject(go, message);
                }
            }
        }

        internal static void SendToObject(GameObject go, string message)
        {
            if (go._destroyed || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component component in go._components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour._awoken && !behaviour._destroyed)
                {
                    Guard(() => Messages.Send(behaviour, message), behaviour);
                }
            }
        }

        // ---------------------------------------------------------------- waking and sleeping

        /// <summary>The object and everything under it, parents before children.</summary>
        internal static List<GameObject> Tree(GameObject root)
        {
            var list = new List<GameObject>();
            AddTree(root._transform, list);
            return list;
        }

        private static void AddTree(Transform t, List<GameObject> into)
        {
            into.Add(t._gameObject);
            foreach (Transform child in t._children)
            {
                AddTree(child, into);
            }
        }

        /// <summary>
        /// Brings each object under <paramref name="root"/> in line with whether it is now active:
        /// Awake then OnEnable per component for the ones that became active, OnDisable (and the end
        /// of their coroutines) for the ones that stopped being.
        /// </summary>
        internal static void Sync(GameObject root)
        {
            if (root._destroyed)
            {
                return;
            }
            foreach (GameObject go in Tree(root))
            {
                if (go._destroyed)
                {
                    continue;
                }
                foreach (Component component in go._components.ToArray())
                {
                    if (!ReferenceEquals(component._gameObject, go))
                    {
                        continue;
                    }
                    SyncComponent(component);
                }
            }
        }

        internal static void SyncComponent(Component component)
        {
            GameObject go = component._gameObject;
            if (component._destroyed || go is null)
            {
                return;
            }
            if (go.activeInHierarchy)
            {
                if (!component._awoken)
                {
                    component._awoken = true;
                    Guard(component.EngineAwake, component);
                }
                if (component is Behaviour behaviour && behaviour._enabled && !behaviour._enableSent
                    && !behaviour._destroyed && go.activeInHierarchy)
                {
                    behaviour._enableSent = true;
                    Guard(behaviour.EngineEnable, behaviour);
                }
                else if (component is Behaviour off && !off._enabled && off._enableSent)
                {
                    off._enableSent = false;
                    Guard(off.EngineDisable, off);
                }
            }
            else
            {
                if (component is Behaviour behaviour && behaviour._enableSent)
                {
                    behaviour._enableSent = false;
                    Guard(behaviour.EngineDisable, behaviour);
                }
                if (component is MonoBehaviour mono && !go.activeInHierarchy)
                {
                    mono.StopAllCoroutines();
                }
            }
        }

        // ---------------------------------------------------------------- destroying

        internal static void DestroyLater(Object target, float delay)
        {
            _pendingDestroys.Add(new Pending { Target = target, Due = Time.timeAsDouble + Math.Max(0f, delay) });
        }

        /// <summary>The destroys that are due, at the end of the frame; ones they cause in turn go too.</summary>
        internal static void RunPendingDestroys()
        {
            for (int round = 0; round < 64 && _pendingDestroys.Count > 0; round++)
            {
                double now = Time.timeAsDouble;
                var due = new List<Object>();
                for (int i = _pendingDestroys.Count - 1; i >= 0; i--)
                {
                    if (_pendingDestroys[i].Due <= now)
                    {
                        due.Add(_pendingDestroys[i].Target);
                        _pendingDestroys.RemoveAt(i);
                    }
                }
                if (due.Count == 0)
                {
                    break;
                }
                due.Reverse();
                foreach (Object target in due)
                {
                    if (!target._destroyed)
                    {
                        DestroyNow(target);
                    }
                }
            }
            Compact();
        }

        internal static void DestroyNow(Object target)
        {
            if (target is null || target._destroyed)
            {
                return;
            }
            switch (target)
            {
                case GameObject go:
                    DestroyObject(go);
                    break;
                case Transform transform:
                    if (transform._gameObject is null || transform._gameObject._destroyed)
                    {
                        transform._destroyed = true;
                        return;
                    }
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the game object '" + transform.name + "' instead.");
                    break;
                case Component component:
                    DestroyComponent(component);
                    break;
                default:
                    target._destroyed = true;
                    try
                    {
                        target.EngineDestroyed();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e, target);
                    }
                    break;
            }
        }

        private static void DestroyObject(GameObject root)
        {
            if (root._destroying)
            {
                return;
            }
            List<GameObject> tree = Tree(root);
            foreach (GameObject go in tree)
            {
                go._destroying = true;
            }
            // Each object's behaviours are disabled first, then each gets OnDestroy.
            Sync(root);
            foreach (GameObject go in tree)
            {
                foreach (Component component in go._components.ToArray())
                {
                    if (component._awoken && !component._destroyed)
                    {
                        Guard(component.EngineDestroy, component);
                    }
                }
            }
            Transform parent = root._transform._parent;
            if (parent is not null)
            {
                parent._children.Remove(root._transform);
                root._transform._parent = null;
            }
            // Anything made under the object during its OnDestroy goes with it, quietly.
            foreach (GameObject go in Tree(root))
            {
                go._destroyed = true;
                foreach (Component component in go._components)
                {
                    if (!component._destroyed)
                    {
                        component._destroyed = true;
                        SafeDestroyed(component);
                    }
                }
                SafeDestroyed(go);
                _deadObjects++;
            }
            if (parent is not null && !parent._destroyed)
            {
                SendToObject(parent._gameObject, "OnTransformChildrenChanged");
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component is Behaviour behaviour && behaviour._enableSent)
            {
                behaviour._enableSent = false;
                Guard(behaviour.EngineDisable, behaviour);
            }
            if (component._awoken && !component._destroyed)
            {
                Guard(component.EngineDestroy, component);
            }
            component._gameObject?._components.Remove(component);
            component._destroyed = true;
            SafeDestroyed(component);
        }

        private static void SafeDestroyed(Object target)
        {
            try
            {
                target.EngineDestroyed();
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
        }

        // ---------------------------------------------------------------- reset

        /// <summary>Destroys every live object, with its messages, as leaving play does.</summary>
        internal static void DestroyAll()
        {
            foreach (GameObject go in LiveObjectsCopy())
            {
                if (!go._destroyed && go._transform._parent is null)
                {
                    DestroyNow(go);
                }
            }
            foreach (GameObject go in LiveObjectsCopy())
            {
                DestroyNow(go);
            }
        }

        /// <summary>Forgets everything, so a new boot starts clean.</summary>
        internal static void Reset()
        {
            _objects.Clear();
            _deadObjects = 0;
            _behaviours.Clear();
            _behaviourSnapshot = Array.Empty<MonoBehaviour>();
            _behavioursDirty = false;
            _pendingDestroys.Clear();
        }
    }
}
