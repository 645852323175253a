// Stand-in for Unity's Object: the base of everything the engine owns, with its null semantics, clones, destroys and finds.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// A thing the engine owns. Once destroyed it compares equal to null, as a Unity object
    /// whose native side is gone does, though the managed reference still exists.
    /// </summary>
    public class Object
    {
        private static int _lastId;

        private int _id;
        private string _name;

        /// <summary>Set once the object is really gone (at the end of the frame for Destroy).</summary>
        internal bool _destroyed;

        private static readonly List<WeakReference<Object>> _loaded = new List<WeakReference<Object>>();
        private static int _loadedAtCompact = 1024;

        public Object()
        {
            _id = Interlocked.Increment(ref _lastId);
            Remember(this);
        }

        private static void Remember(Object made)
        {
            lock (_loaded)
            {
                if (_loaded.Count >= _loadedAtCompact)
                {
                    _loaded.RemoveAll(w => !w.TryGetTarget(out Object o) || o._destroyed);
                    _loadedAtCompact = Math.Max(1024, _loaded.Count * 2);
                }
                _loaded.Add(new WeakReference<Object>(made));
            }
        }

        /// <summary>
        /// Every object of the kind that exists and is not destroyed, assets and inactive ones too,
        /// in the order they were made: what Resources.FindObjectsOfTypeAll answers from.
        /// </summary>
        internal static List<Object> AllLoaded(Type type)
        {
            var found = new List<Object>();
            lock (_loaded)
            {
                foreach (WeakReference<Object> reference in _loaded)
                {
                    if (reference.TryGetTarget(out Object o) && !o._destroyed && type.IsInstanceOfType(o))
                    {
                        found.Add(o);
                    }
                }
            }
            return found;
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName()
        {
            return _name ?? string.Empty;
        }

        internal virtual void SetName(string value)
        {
            _name = value;
        }

        /// <summary>Gives an object made without its constructor (a clone) an id of its own.</summary>
        internal void TakeNewId()
        {
            _id = Interlocked.Increment(ref _lastId);
            Remember(this);
        }

        internal int Id
        {
            get { return _id; }
        }

        /// <summary>Runs when the object is destroyed; an engine part that holds something for it lets go here.</summary>
        internal virtual void EngineDestroyed()
        {
        }

        public int GetInstanceID()
        {
            return _id;
        }

        public EntityId GetEntityId()
        {
            return new EntityId(_id);
        }

        public override int GetHashCode()
        {
            return _id;
        }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return Compare(this, null);
            }
            Object otherObject = other as Object;
            return otherObject is not null && Compare(this, otherObject);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static implicit operator bool(Object exists)
        {
            return !Compare(exists, null);
        }

        public static bool operator ==(Object x, Object y)
        {
            return Compare(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !Compare(x, y);
        }

        private static bool Compare(Object x, Object y)
        {
            bool xNull = x is null;
            bool yNull = y is null;
            if (xNull && yNull)
            {
                return true;
            }
            if (yNull)
            {
                return x._destroyed;
            }
            if (xNull)
            {
                return y._destroyed;
            }
            return ReferenceEquals(x, y);
        }

        // ---------------------------------------------------------------- clones

        public static Object Instantiate(Object original)
        {
            return Cloner.Instantiate(original, null, Cloner.Place.AsOriginal, default, default);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Cloner.Instantiate(original, parent, Cloner.Place.Local, default, default);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Cloner.Instantiate(original, parent, instantiateInWorldSpace ? Cloner.Place.AsOriginal : Cloner.Place.Local, default, default);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Instantiate(original, null, Cloner.Place.At, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Instantiate(original, parent, Cloner.Place.At, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, Cloner.Place.AsOriginal, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, Cloner.Place.Local, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, worldPositionStays ? Cloner.Place.AsOriginal : Cloner.Place.Local, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, Cloner.Place.At, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, Cloner.Place.At, position, rotation);
        }

        // ---------------------------------------------------------------- destroys

        /// <summary>Destroys the object at the end of this frame, or <paramref name="t"/> seconds of game time from now.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj._destroyed)
            {
                return;
            }
            Engine.DestroyLater(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj._destroyed)
            {
                return;
            }
            // In this stub, allowDestroyingAssets is never read, so an asset is destroyed whatever
            // its value. Unity instead refuses to destroy an asset unless allowDestroyingAssets is
            // true.
            Engine.DestroyNow(obj);
        }

        /// <summary>Keeps a root object (and all under it) through single-mode scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go is null && target is Component component)
            {
                go = component.gameObject;
            }
            if (go is null || go._destroyed)
            {
                return;
            }
            if (go._transform._parent is not null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            if (go._isAsset)
            {
                return;
            }
            go.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        // ---------------------------------------------------------------- finds

        public static T[] FindObjectsByType<T>() where T : Object
        {
            return Engine.Find<T>(typeof(T), false, false);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.Find<T>(typeof(T), false, sortMode == FindObjectsSortMode.InstanceID);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return Engine.Find<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.Find<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID);
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            return Engine.Find<Object>(type, false, sortMode == FindObjectsSortMode.InstanceID);
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            return Engine.Find<Object>(type, findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID);
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return Engine.FindFirst<T>(typeof(T), false);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return Engine.FindFirst<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        }

        public static Object FindAnyObjectByType(Type type)
        {
            return Engine.FindFirst<Object>(type, false);
        }

        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            return Engine.FindFirst<Object>(type, findObjectsInactive == FindObjectsInactive.Include);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return Engine.FindFirst<T>(typeof(T), false);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return Engine.FindFirst<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        }
    }

    /// <summary>Whether a find also returns objects under inactive game objects.</summary>
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    /// <summary>Whether a find sorts what it returns by instance id.</summary>
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>An object's handle: equal for the same object, a plain number when written out.</summary>
    [Serializable]
    public struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
    {
        private int _value;

        internal EntityId(int value)
        {
            _value = value;
        }

        public static EntityId None
        {
            get { return default; }
        }

        public bool IsValid()
        {
            return _value != 0;
        }

        public bool Equals(EntityId other)
        {
            return _value == other._value;
        }

        public override bool Equals(object obj)
        {
            return obj is EntityId other && other._value == _value;
        }

        public override int GetHashCode()
        {
            return _value;
        }

        public int CompareTo(EntityId other)
        {
            return _value.CompareTo(other._value);
        }

        public override string ToString()
        {
            return _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool operator ==(EntityId a, EntityId b)
        {
            return a._value == b._value;
        }

        public static bool operator !=(EntityId a, EntityId b)
        {
            return a._value != b._value;
        }
    }
}
