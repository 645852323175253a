// Stand-in for Unity's Instantiate: copies an object, or a game object with its whole hierarchy, as serialization would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Copies objects the way Unity's Instantiate does: a game object comes with all its children
    /// and components, and each script's serialized fields (public or [SerializeField], of a kind
    /// Unity serializes) are copied by value, with references to objects inside the copied
    /// hierarchy pointed at their copies. The engine's own components (the stand-ins in this
    /// assembly) copy all their fields except [NonSerialized] ones and delegates. The copy wakes
    /// (Awake, OnEnable) only once it is whole.
    /// </summary>
    internal static class Cloner
    {
        internal enum Place
        {
            AsOriginal,
            Local,
            At
        }

        private const int MaxDepth = 10;
        private static readonly Assembly _engineAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> _holdsReferences = new Dictionary<Type, bool>();

        private sealed class Context
        {
            public readonly Dictionary<object, object> Map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        }

        internal static Object Instantiate(Object original, Transform parent, Place place, Vector3 position, Quaternion rotation)
        {
            if (original is null || original._destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?._gameObject;
            if (source is null)
            {
                return CloneObject(original);
            }
            var context = new Context();
            bool asset = parent is not null && parent._gameObject._isAsset;
            GameObject root = CloneTree(source._transform, context, asset);
            root._building = true;
            root.SetName(source.GetName() + "(Clone)");

            // Fields are copied once every object of the copy exists, so references can be remapped.
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(context.Map))
            {
                if (pair.Key is Component from && pair.Value is Component to)
                {
                    CopyComponent(from, to, context);
                }
            }

            Transform made = root._transform;
            Transform sourceTransform = source._transform;
            Vector3 scale = sourceTransform.localScale;
            switch (place)
            {
                case Place.Local:
                    made.SetLocalBare(sourceTransform.localPosition, sourceTransform.localRotation, scale);
                    if (parent is not null)
                    {
                        parent.AddChildBare(made);
                    }
                    break;
                case Place.At:
                    if (parent is not null)
                    {
                        parent.AddChildBare(made);
                    }
                    made.SetLocalBare(Vector3.zero, Quaternion.identity, scale);
                    made.rotation = rotation;
                    made.position = position;
                    break;
                default:
                    Vector3 worldPosition = sourceTransform.position;
                    Quaternion worldRotation = sourceTransform.rotation;
                    if (parent is not null)
                    {
                        parent.AddChildBare(made);
                    }
                    made.SetLocalBare(Vector3.zero, Quaternion.identity, scale);
                    made.rotation = worldRotation;
                    made.position = worldPosition;
                    break;
            }
            int scene = parent is not null ? parent._gameObject._sceneHandle : SceneManagement.SceneManager.ActiveHandle;
            root.MoveToScene(scene);

            foreach (object copy in context.Map.Values)
            {
                if (copy is Component component)
                {
                    AfterDeserialize(component);
                }
            }
            root._building = false;
            Engine.Sync(root);
            return (Object)context.Map[original];
        }

        private static GameObject CloneTree(Transform source, Context context, bool asset)
        {
            GameObject from = source._gameObject;
            GameObject go = GameObject.CreateBare(from.GetName(), source.GetType(), asset);
            go._activeSelf = from._activeSelf;
            go.layer = from.layer;
            go.tag = from.tag;
            go.hideFlags = from.hideFlags;
            go.isStatic = from.isStatic;
            context.Map[from] = go;
            context.Map[source] = go._transform;
            go._transform.SetLocalBare(source.localPosition, source.localRotation, source.localScale);
            foreach (Component component in from._components)
            {
                if (component is Transform || component._destroyed)
                {
                    continue;
                }
                context.Map[component] = go.AddComponentBare(component.GetType());
            }
            foreach (Transform child in source._children)
            {
                GameObject childCopy = CloneTree(child, context, asset);
                go._transform.AddChildBare(childCopy._transform);
            }
            return go;
        }

        private static void CopyComponent(Component from, Component to, Context context)
        {
            BeforeSerialize(from);
            if (from is Behaviour behaviour)
            {
                ((Behaviour)to)._enabled = behaviour._enabled;
            }
            CopyFields(from, to, from.GetType(), context, 0);
        }

        /// <summary>A copy of an object that is not part of a game object: a ScriptableObject, a material, a texture ...</summary>
        private static Object CloneObject(Object original)
        {
            Type type = original.GetType();
            Object copy;
            try
            {
                copy = (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                copy = (Object)RuntimeHelpers.GetUninitializedObject(type);
                copy.TakeNewId();
            }
            var context = new Context();
            context.Map[original] = copy;
            BeforeSerialize(original);
            CopyFields(original, copy, type, context, 0);
            copy.SetName(original.GetName() + "(Clone)");
            copy.hideFlags = original.hideFlags;
            AfterDeserialize(copy);
            if (copy is ScriptableObject scriptable)
            {
                scriptable.Wake();
            }
            return copy;
        }

        // ---------------------------------------------------------------- fields

        /// <summary>True for the engine's base classes, whose own bookkeeping is never copied as fields.</summary>
        private static bool IsBase(Type type)
        {
            return type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour)
                || type == typeof(MonoBehaviour) || type == typeof(Transform) || type == typeof(ScriptableObject)
                || type == typeof(GameObject) || type == typeof(object) || type == typeof(ValueType);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (_fields)
            {
                if (!_fields.TryGetValue(type, out FieldInfo[] fields))
                {
                    var list = new List<FieldInfo>();
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    for (Type t = type; t != null && !IsBase(t); t = t.BaseType)
                    {
                        bool engine = t.Assembly == _engineAssembly;
                        foreach (FieldInfo field in t.GetFields(flags))
                        {
                            if (engine ? CopiesAsEngineField(field) : IsSerialized(field))
                            {
                                list.Add(field);
                            }
                        }
                    }
                    fields = list.ToArray();
                    _fields[type] = fields;
                }
                return fields;
            }
        }

        private static void CopyFields(object from, object to, Type type, Context context, int depth)
        {
            foreach (FieldInfo field in FieldsOf(type))
            {
                bool engine = field.DeclaringType.Assembly == _engineAssembly;
                object value = field.GetValue(from);
                object copied = engine
                    ? CopyEngineValue(value, context)
                    : CopySerialized(value, field.FieldType, context, depth, HasAttribute(field, "SerializeReference"));
                field.SetValue(to, copied);
            }
        }

        private static bool CopiesAsEngineField(FieldInfo field)
        {
            if (NotSerialized(field) || field.IsLiteral)
            {
                return false;
            }
            return !IsDelegateLike(field.FieldType);
        }

        private static bool NotSerialized(FieldInfo field)
        {
            return field.IsDefined(typeof(NonSerializedAttribute), false);
        }

        private static bool IsDelegateLike(Type type)
        {
            if (typeof(Delegate).IsAssignableFrom(type))
            {
                return true;
            }
            Type element = ElementOf(type);
            return element != null && typeof(Delegate).IsAssignableFrom(element);
        }

        /// <summary>Unity's rule: public or [SerializeField], not [NonSerialized], not readonly, and of a kind it serializes.</summary>
        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || NotSerialized(field))
            {
                return false;
            }
            if (HasAttribute(field, "SerializeReference"))
            {
                return !field.FieldType.IsValueType;
            }
            if (!field.IsPublic && !HasAttribute(field, "SerializeField"))
            {
                return false;
            }
            return IsSerializableType(field.FieldType, true);
        }

        private static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
            {
                return true;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (type.IsPointer || type.IsByRef || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (!allowCollection || (type.IsArray && type.GetArrayRank() != 1))
                {
                    return false;
                }
                return IsSerializableType(ElementOf(type), false);
            }
            if (type.Assembly == _engineAssembly)
            {
                return !type.IsInterface && !type.IsAbstract;
            }
            if (type.IsInterface || type.IsAbstract || type.IsGenericTypeDefinition)
            {
                return false;
            }
            string space = type.Namespace ?? string.Empty;
            if (space == "System" || space.StartsWith("System.", StringComparison.Ordinal)
                || space.StartsWith("Newtonsoft", StringComparison.Ordinal) || space.StartsWith("Microsoft", StringComparison.Ordinal))
            {
                return false;
            }
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static Type ElementOf(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return type.GetGenericArguments()[0];
            }
            return null;
        }

        internal static bool HasAttribute(MemberInfo member, string name)
        {
            foreach (object attribute in member.GetCustomAttributes(true))
            {
                if (Engine.IsNamed(attribute, name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A serialized value of the game's, copied as Unity's serializer would: by value, nulls filled.</summary>
        private static object CopySerialized(object value, Type declared, Context context, int depth, bool byReference)
        {
            if (byReference)
            {
                return CopyManagedReference(value, context, depth);
            }
            if (declared.IsPrimitive || declared.IsEnum)
            {
                return value;
            }
            if (declared == typeof(string))
            {
                return value ?? string.Empty;
            }
            if (typeof(Object).IsAssignableFrom(declared))
            {
                return Remap(value as Object, context);
            }
            if (declared.Assembly == _engineAssembly && ElementOf(declared) == null)
            {
                // A null engine value (a UnityEvent, a curve) comes back made, as Unity's serializer fills it.
                return value == null ? Make(declared) : CopyEngineValue(value, context);
            }
            Type element = ElementOf(declared);
            if (element != null)
            {
                IList source = value as IList;
                int count = source?.Count ?? 0;
                IList copy = declared.IsArray ? Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(declared);
                for (int i = 0; i < count; i++)
                {
                    object item = CopySerialized(source[i], element, context, depth + 1, false);
                    if (declared.IsArray)
                    {
                        copy[i] = item;
                    }
                    else
                    {
                        copy.Add(item);
                    }
                }
                return copy;
            }
            if (depth >= MaxDepth)
            {
                return declared.IsValueType ? value : null;
            }
            if (declared.IsValueType)
            {
                if (value == null)
                {
                    return null;
                }
                if (!HoldsReferences(declared))
                {
                    return value;
                }
                object boxed = RuntimeHelpers.GetUninitializedObject(declared);
                CopyFields(value, boxed, declared, context, depth + 1);
                return boxed;
            }
            // A serializable class is copied as its declared kind, and a null one comes back made, as Unity's do.
            object made = Make(declared);
            if (made != null && value != null)
            {
                CopyFields(value, made, declared, context, depth + 1);
            }
            return made;
        }

        /// <summary>A [SerializeReference] value: its own kind kept, null kept, one copy per object shared.</summary>
        private static object CopyManagedReference(object value, Context context, int depth)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object unityObject)
            {
                return Remap(unityObject, context);
            }
            if (context.Map.TryGetValue(value, out object done))
            {
                return done;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || value is string || type.IsEnum)
            {
                return value;
            }
            object made = Make(type);
            if (made == null)
            {
                return value;
            }
            context.Map[value] = made;
            CopyFields(value, made, type, context, depth + 1);
            return made;
        }

        private static object Make(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static object Remap(Object value, Context context)
        {
            if (value is null)
            {
                return null;
            }
            return context.Map.TryGetValue(value, out object copy) ? copy : value;
        }

        /// <summary>A value held by one of the engine's own parts: collections and engine classes copied, the rest shared.</summary>
        private static object CopyEngineValue(object value, Context context)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object unityObject)
            {
                return Remap(unityObject, context);
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate)
            {
                return value;
            }
            if (type.IsValueType)
            {
                if (!HoldsReferences(type))
                {
                    return value;
                }
                object boxed = RuntimeHelpers.GetUninitializedObject(type);
                CopyAllFields(value, boxed, type, context);
                return boxed;
            }
            if (context.Map.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is Array array)
            {
                Type element = type.GetElementType();
                if (element.IsPrimitive || element.IsEnum || (element.IsValueType && !HoldsReferences(element)) || element == typeof(string))
                {
                    object plain = array.Clone();
                    context.Map[value] = plain;
                    return plain;
                }
                if (array.Rank != 1)
                {
                    return array.Clone();
                }
                Array copy = Array.CreateInstance(element, array.Length);
                context.Map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyEngineValue(array.GetValue(i), context), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var source = (IList)value;
                var copy = (IList)Activator.CreateInstance(type);
                context.Map[value] = copy;
                foreach (object item in source)
                {
                    copy.Add(CopyEngineValue(item, context));
                }
                return copy;
            }
            if (value is IDictionary dictionary && type.IsGenericType && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                context.Map[value] = copy;
                foreach (DictionaryEntry entry in dictionary)
                {
                    copy[entry.Key] = CopyEngineValue(entry.Value, context);
                }
                return copy;
            }
            if (type.Assembly == _engineAssembly && !type.IsAbstract)
            {
                object made = Make(type);
                if (made == null)
                {
                    return value;
                }
                context.Map[value] = made;
                CopyAllFields(value, made, type, context);
                return made;
            }
            return value;
        }

        private static void CopyAllFields(object from, object to, Type type, Context context)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    // Delegates are never copied: a copy's listeners are its own, as a fresh one has them.
                    if (field.IsStatic || NotSerialized(field) || IsDelegateLike(field.FieldType))
                    {
                        continue;
                    }
                    field.SetValue(to, CopyEngineValue(field.GetValue(from), context));
                }
            }
        }

        private static bool HoldsReferences(Type type)
        {
            lock (_holdsReferences)
            {
                if (_holdsReferences.TryGetValue(type, out bool holds))
                {
                    return holds;
                }
                _holdsReferences[type] = false;
                holds = false;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    Type fieldType = field.FieldType;
                    if (!fieldType.IsValueType || (!fieldType.IsPrimitive && !fieldType.IsEnum && HoldsReferences(fieldType)))
                    {
                        holds = true;
                        break;
                    }
                }
                _holdsReferences[type] = holds;
                return holds;
            }
        }

        // ---------------------------------------------------------------- serialization callbacks

        private static void BeforeSerialize(object target)
        {
            CallReceiver(target, "OnBeforeSerialize");
        }

        private static void AfterDeserialize(object target)
        {
            CallReceiver(target, "OnAfterDeserialize");
        }

        /// <summary>Calls a method of ISerializationCallbackReceiver on a script that takes it.</summary>
        private static void CallReceiver(object target, string method)
        {
            foreach (Type face in target.GetType().GetInterfaces())
            {
                // Any interface with this name matches here, whatever its namespace, while Unity
                // calls these methods only through its own
                // UnityEngine.ISerializationCallbackReceiver.
                if (face.Name != "ISerializationCallbackReceiver")
                {
                    continue;
                }
                MethodInfo call = face.GetMethod(method, Type.EmptyTypes);
                if (call != null)
                {
                    try
                    {
                        Messages.Invoke(target, call, null);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e, target as Object);
                    }
                }
                return;
            }
        }
    }
}
