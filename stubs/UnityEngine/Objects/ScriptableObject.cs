// Stand-in for Unity's ScriptableObject: a data object of the game's own kind, outside any scene.
using System;

namespace UnityEngine
{
    /// <summary>Gets Awake and OnEnable when made, OnDisable and OnDestroy when destroyed.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            return CreateLoaded(type, null);
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(className, false);
                if (type == null)
                {
                    foreach (Type candidate in SafeTypes(assembly))
                    {
                        if (candidate.Name == className && typeof(ScriptableObject).IsAssignableFrom(candidate))
                        {
                            type = candidate;
                            break;
                        }
                    }
                }
                if (type != null && typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    return CreateInstance(type);
                }
            }
            Debug.LogError("Instance of " + className + " couldn't be created because there is no script with that name.");
            return null;
        }

        /// <summary>
        /// Makes one the way an asset load does: <paramref name="fill"/> sets its fields first, then it
        /// gets Awake and OnEnable, so those see the loaded values.
        /// </summary>
        internal static ScriptableObject CreateLoaded(Type type, Action<ScriptableObject> fill)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject kind that can be made.");
                return null;
            }
            var made = (ScriptableObject)Activator.CreateInstance(type, true);
            fill?.Invoke(made);
            made.Wake();
            return made;
        }

        /// <summary>Awake then OnEnable, as a new or loaded one gets.</summary>
        internal void Wake()
        {
            Engine.Guard(() => Messages.Send(this, "Awake"), this);
            Engine.Guard(() => Messages.Send(this, "OnEnable"), this);
        }

        internal override void EngineDestroyed()
        {
            Engine.Guard(() => Messages.Send(this, "OnDisable"), this);
            Engine.Guard(() => Messages.Send(this, "OnDestroy"), this);
        }

        private static Type[] SafeTypes(System.Reflection.Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, t => t != null);
            }
        }
    }
}
