// Stand-in for Unity's serializer rules: which fields of a type are written out and read back, by what name.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>A field Unity would serialize, with the name it goes by in JSON.</summary>
    internal sealed class SerialField
    {
        public FieldInfo Info;
        public string Name;
        public string[] Former;
        public bool ByReference;
    }

    /// <summary>
    /// Unity's rule, used by JsonUtility and the asset files: a game field is serialized when it is
    /// public or [SerializeField], not static, readonly or [NonSerialized], and of a kind Unity
    /// writes (primitives, enums, strings, engine objects and values, [Serializable] classes and
    /// structs, and one-level arrays or lists of those); a [SerializeReference] field holds any
    /// object by its own kind. Base classes' fields come first. The engine's own types follow the
    /// same rule, and go by their field names without the leading underscore ("_keys" is "keys").
    /// </summary>
    internal static class SerialLayout
    {
        private static readonly Assembly _engine = typeof(Object).Assembly;
        private static readonly Dictionary<Type, SerialField[]> _fields = new Dictionary<Type, SerialField[]>();

        internal static bool IsEngine(Type type)
        {
            return type.Assembly == _engine;
        }

        internal static SerialField[] FieldsOf(Type type)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(type, out SerialField[] found))
                {
                    return found;
                }
                var chain = new List<Type>();
                for (Type t = type; t != null && !IsBase(t); t = t.BaseType)
                {
                    chain.Add(t);
                }
                chain.Reverse();
                var list = new List<SerialField>();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (Type t in chain)
                {
                    foreach (FieldInfo field in t.GetFields(flags))
                    {
                        if (!IsSerialized(field))
                        {
                            continue;
                        }
                        var former = new List<string>();
                        foreach (object attribute in field.GetCustomAttributes(false))
                        {
                            if (attribute is Serialization.FormerlySerializedAsAttribute was)
                            {
                                former.Add(was.oldName);
                            }
                        }
                        list.Add(new SerialField
                        {
                            Info = field,
                            Name = IsEngine(t) && field.Name.Length > 1 && field.Name[0] == '_' ? field.Name.Substring(1) : field.Name,
                            Former = former.ToArray(),
                            ByReference = HasAttribute(field, "SerializeReference")
                        });
                    }
                }
                found = list.ToArray();
                _fields[type] = found;
                return found;
            }
        }

        /// <summary>The engine's bases, whose own bookkeeping is never part of an object's data.</summary>
        private static bool IsBase(Type type)
        {
            return type == typeof(object) || type == typeof(ValueType) || type == typeof(Object) || type == typeof(Component)
                || type == typeof(Behaviour) || type == typeof(MonoBehaviour) || type == typeof(ScriptableObject)
                || type == typeof(GameObject) || type == typeof(Transform);
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false))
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

        internal static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsEnum || type == typeof(string) || (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)))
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
            Type element = ElementOf(type);
            if (element != null)
            {
                return allowCollection && (!type.IsArray || type.GetArrayRank() == 1) && IsSerializableType(element, false);
            }
            if (type.IsInterface || type.IsAbstract || type.ContainsGenericParameters)
            {
                return false;
            }
            if (IsEngine(type))
            {
                return type.IsValueType || type.IsSerializable;
            }
            string space = type.Namespace ?? string.Empty;
            if (space == "System" || space.StartsWith("System.", StringComparison.Ordinal)
                || space.StartsWith("Newtonsoft", StringComparison.Ordinal) || space.StartsWith("Microsoft", StringComparison.Ordinal))
            {
                return false;
            }
            return type.IsSerializable;
        }

        /// <summary>The element kind of a one-level array or List, or null.</summary>
        internal static Type ElementOf(Type type)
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
                string typeName = attribute.GetType().Name;
                if (typeName == name || typeName == name + "Attribute")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For an engine value with no serialized fields that converts to and from int (a
        /// LayerMask): the conversion to int (<paramref name="toInt"/>) or from it; else null.
        /// </summary>
        internal static MethodInfo NumberForm(Type type, bool toInt)
        {
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum || !IsEngine(type) || FieldsOf(type).Length != 0)
            {
                return null;
            }
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name != "op_Implicit" && method.Name != "op_Explicit")
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 1)
                {
                    continue;
                }
                if (toInt ? method.ReturnType == typeof(int) && parameters[0].ParameterType == type
                          : method.ReturnType == type && parameters[0].ParameterType == typeof(int))
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>A new one of the kind, by its own constructor when it has one.</summary>
        internal static object Make(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        /// <summary>Calls OnBeforeSerialize or OnAfterDeserialize, telling the log of a failure rather than passing it on.</summary>
        internal static void Notify(object target, bool before)
        {
            if (target is not ISerializationCallbackReceiver receiver)
            {
                return;
            }
            try
            {
                if (before)
                {
                    receiver.OnBeforeSerialize();
                }
                else
                {
                    receiver.OnAfterDeserialize();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
            }
        }
    }

    /// <summary>Finds a type by the name an asset file or "$type" gives: full name first (with + or . for nested ones), then the plain name.</summary>
    internal static class TypeFinder
    {
        private static readonly Dictionary<string, Type> _found = new Dictionary<string, Type>();

        internal static Type Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            name = name.Trim();
            lock (_found)
            {
                if (_found.TryGetValue(name, out Type known))
                {
                    return known;
                }
            }
            Type type = Search(name);
            lock (_found)
            {
                _found[name] = type;
            }
            return type;
        }

        private static Type Search(string name)
        {
            Type type = Type.GetType(name, false);
            if (type != null)
            {
                return type;
            }
            var assemblies = new List<Assembly>();
            if (EngineHost.Game != null)
            {
                assemblies.Add(EngineHost.Game);
            }
            assemblies.Add(typeof(Object).Assembly);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assemblies.Contains(assembly) && !assembly.IsDynamic)
                {
                    assemblies.Add(assembly);
                }
            }
            foreach (Assembly assembly in assemblies)
            {
                type = assembly.GetType(name, false);
                if (type != null)
                {
                    return type;
                }
            }
            // A nested type written with dots, or a plain name: looked for in the game and the engine only.
            string dotted = name.Replace('+', '.');
            Type byName = null;
            for (int i = 0; i < Math.Min(2, assemblies.Count); i++)
            {
                foreach (Type candidate in TypesOf(assemblies[i]))
                {
                    string full = candidate.FullName?.Replace('+', '.');
                    if (full == dotted)
                    {
                        return candidate;
                    }
                    if (byName == null && candidate.Name == name)
                    {
                        byName = candidate;
                    }
                }
            }
            return byName;
        }

        private static Type[] TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, t => t != null);
            }
        }
    }
}
