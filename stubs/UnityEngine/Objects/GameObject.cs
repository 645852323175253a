// Stand-in for Unity's GameObject: a named thing in a scene that holds a transform and components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal int _sceneHandle;

        /// <summary>A prefab asset: never active, gets no messages, is not found, but can be cloned.</summary>
        internal bool _isAsset;

        /// <summary>Set on a clone's root while Instantiate fills it, so nothing in it wakes too early.</summary>
        internal bool _building;

        /// <summary>Set on each object of a hierarchy being destroyed, so its messages see it inactive.</summary>
        internal bool _destroying;

        private int _layer;
        private string _tag = "Untagged";

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
            : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            base.SetName(name);
            Type transformType = typeof(Transform);
            if (components != null)
            {
                foreach (Type type in components)
                {
                    if (type != null && typeof(Transform).IsAssignableFrom(type))
                    {
                        transformType = type;
                    }
                }
            }
            AttachTransform(transformType);
            Engine.Register(this);
            if (components != null)
            {
                foreach (Type type in components)
                {
                    if (type != null && !typeof(Transform).IsAssignableFrom(type))
                    {
                        AddComponent(type);
                    }
                }
            }
        }

        /// <summary>A bare object for the engine's own building (clones, prefab assets): no messages run.</summary>
        private GameObject(string name, Type transformType, bool asset)
        {
            base.SetName(name);
            _isAsset = asset;
            AttachTransform(transformType ?? typeof(Transform));
            if (!asset)
            {
                Engine.Register(this);
            }
        }

        /// <summary>
        /// Makes the root (or a part) of a prefab asset, as Resources loads it: it is never active,
        /// finds skip it, its components get no Awake, and Instantiate makes live copies of it.
        /// </summary>
        internal static GameObject CreateAsset(string name)
        {
            return new GameObject(name, typeof(Transform), true);
        }

        internal static GameObject CreateBare(string name, Type transformType, bool asset)
        {
            return new GameObject(name, transformType, asset);
        }

        private void AttachTransform(Type transformType)
        {
            Transform transform = (Transform)Activator.CreateInstance(transformType, true);
            transform._gameObject = this;
            _transform = transform;
            _components.Add(transform);
        }

        public Transform transform
        {
            get { return _transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public int layer
        {
            get { return _layer; }
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                _layer = value;
            }
        }

        public string tag
        {
            get { return _tag; }
            // Any string is accepted, and null or empty becomes Untagged. Unity rejects a tag that
            // is not defined in the project's tag list with an error and keeps the old tag.
            set { _tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag)
        {
            // This is a plain ordinal string comparison that gives false for an undefined tag.
            // Unity reports an error when the tag is not defined in the project.
            return string.Equals(_tag, tag, StringComparison.Ordinal);
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                GameObject go = this;
                while (go is not null)
                {
                    if (!go._activeSelf || go._isAsset || go._building || go._destroying || go._destroyed)
                    {
                        return false;
                    }
                    Transform parent = go._transform._parent;
                    go = parent is null ? null : parent._gameObject;
                }
                return true;
            }
        }

        /// <summary>activeSelf all the way up, ignoring whether the object is live; what child searches go by.</summary>
        internal bool ActiveInChain
        {
            get
            {
                for (Transform t = _transform; t is not null; t = t._parent)
                {
                    if (!t._gameObject._activeSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool isStatic { get; set; }

        public SceneManagement.Scene scene
        {
            get { return new SceneManagement.Scene(_isAsset ? 0 : _sceneHandle); }
        }

        public void SetActive(bool value)
        {
            // Calling this on a destroyed object returns quietly in this stub. Unity throws a
            // MissingReferenceException when a destroyed game object is used.
            if (_destroyed || _activeSelf == value)
            {
                return;
            }
            _activeSelf = value;
            Engine.Sync(this);
        }

        internal void MoveToScene(int handle)
        {
            SetSceneOfTree(_transform, handle);
        }

        private static void SetSceneOfTree(Transform t, int handle)
        {
            t._gameObject._sceneHandle = handle;
            foreach (Transform child in t._children)
            {
                SetSceneOfTree(child, handle);
            }
        }

        // ---------------------------------------------------------------- components

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            // A destroyed object gives null here with no message. Unity throws a
            // MissingReferenceException for a call on a destroyed game object.
            if (_destroyed)
            {
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                return ReplaceTransform(componentType);
            }
            if (Engine.DisallowsMultiple(componentType) && GetComponent(componentType) is not null)
            {
                Debug.LogWarning("The component " + componentType.Name + " can't be added to '" + name + "' because it already holds one and allows only one.");
                return null;
            }
            foreach (Type required in Engine.RequiredComponents(componentType))
            {
                if (required != null && GetComponent(required) is null)
                {
                    AddComponent(required);
                }
            }
            Component component = AddComponentBare(componentType);
            Engine.SyncComponent(component);
            return component;
        }

        /// <summary>Adds the component with no messages; the caller decides when it wakes.</summary>
        internal Component AddComponentBare(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component._gameObject = this;
            _components.Add(component);
            return component;
        }

        /// <summary>A RectTransform (or another kind) takes the plain transform's place, hierarchy and all.</summary>
        private Component ReplaceTransform(Type transformType)
        {
            Transform old = _transform;
            if (old.GetType() == transformType)
            {
                return old;
            }
            Transform made = (Transform)Activator.CreateInstance(transformType, true);
            made._gameObject = this;
            made.TakeOver(old);
            _transform = made;
            _components[_components.IndexOf(old)] = made;
            old._destroyed = true;
            return made;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found && !component._destroyed)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            if (type == null)
            {
                return null;
            }
            foreach (Component component in _components)
            {
                if (type.IsInstanceOfType(component) && !component._destroyed)
                {
                    return component;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component component in _components)
            {
                if (component.GetType().Name == type && !component._destroyed)
                {
                    return component;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component is not null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            GetComponents(found);
            return found.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component component in _components)
            {
                if (component is T found && !component._destroyed)
                {
                    results.Add(found);
                }
            }
        }

        public Component[] GetComponents(Type type)
        {
            var found = new List<Component>();
            foreach (Component component in _components)
            {
                if (type.IsInstanceOfType(component) && !component._destroyed)
                {
                    found.Add(component);
                }
            }
            return found.ToArray();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return FirstInChildren<T>(_transform, includeInactive);
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            CollectInChildren(_transform, type, includeInactive, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(_transform, includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            GetComponentsInChildren(false, results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(_transform, includeInactive, results);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            CollectInChildren(_transform, type, includeInactive, found, false);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t is not null; t = t._parent)
            {
                GameObject go = t._gameObject;
                if (!includeInactive && !go.ActiveInChain)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = _transform; t is not null; t = t._parent)
            {
                GameObject go = t._gameObject;
                if (!includeInactive && !go.ActiveInChain)
                {
                    continue;
                }
                Component found = go.GetComponent(type);
                if (found is not null)
                {
                    return found;
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            GetComponentsInParent(includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = _transform; t is not null; t = t._parent)
            {
                GameObject go = t._gameObject;
                if (!includeInactive && !go.ActiveInChain)
                {
                    continue;
                }
                foreach (Component component in go._components)
                {
                    if (component is T match && !component._destroyed)
                    {
                        results.Add(match);
                    }
                }
            }
        }

        private static T FirstInChildren<T>(Transform t, bool includeInactive)
        {
            GameObject go = t._gameObject;
            if (!includeInactive && !go.ActiveInChain)
            {
                return default;
            }
            T found = go.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            foreach (Transform child in t._children)
            {
                found = FirstInChildren<T>(child, includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> into)
        {
            GameObject go = t._gameObject;
            if (!includeInactive && !go.ActiveInChain)
            {
                return;
            }
            foreach (Component component in go._components)
            {
                if (component is T match && !component._destroyed)
                {
                    into.Add(match);
                }
            }
            foreach (Transform child in t._children)
            {
                CollectInChildren(child, includeInactive, into);
            }
        }

        private static bool CollectInChildren(Transform t, Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            GameObject go = t._gameObject;
            if (!includeInactive && !go.ActiveInChain)
            {
                return false;
            }
            foreach (Component component in go._components)
            {
                if (type.IsInstanceOfType(component) && !component._destroyed)
                {
                    into.Add(component);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            foreach (Transform child in t._children)
            {
                if (CollectInChildren(child, type, includeInactive, into, firstOnly))
                {
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- finds

        /// <summary>The first active object of that name; a name with slashes is a path from a root.</summary>
        public static GameObject Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in Engine.LiveObjects())
                {
                    if (go._transform._parent is null && go.GetName() == rootName && go.activeInHierarchy)
                    {
                        if (slash < 0)
                        {
                            return go;
                        }
                        Transform found = go._transform.Find(path.Substring(slash + 1));
                        if (found is not null && found._gameObject.activeInHierarchy)
                        {
                            return found._gameObject;
                        }
                    }
                }
                return null;
            }
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (go.GetName() == name && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Engine.LiveObjects())
            {
                // An undefined tag simply finds nothing and gives null in this stub. Unity throws
                // a UnityException for a tag that is not defined.
                if (go._tag == tag && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }
    }
}
