using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Modding.Patches
{
    /// <summary>
    /// A field or a property by the name a patch writes - shared by everything that patches the live World.
    /// </summary>
    public static class PatchMembers
    {
        /// <summary>
        /// DeclaredOnly, because the chain is walked one level at a time and each level decides
        /// what it offers.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Runs as play starts, before the first scene loads, so the cache starts empty even when
        /// statics outlive the last run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Found.Clear();
        }

        /// <summary>Whether a type comes from one of UnityEngine's namespaces.</summary>
        public static bool Engines(Type t) => t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);

        /// <summary>
        /// title.bigFontSize, camera.cullingMask, movement.moveSpeed. Looked up by the exact name first,
        /// then ignoring case.
        ///
        /// What is found by name is REMEMBERED - a patch names the same field every time, and the search
        /// walks a component's whole declaring chain to prove a name is NOT there.
        /// </summary>
        public static MemberInfo Find(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;

            // Only the dictionary is locked. Two threads may both search for the same name, which
            // finds the same member, and the last write wins.
            lock (Found)
                if (Found.TryGetValue((type, name), out MemberInfo hit)) return hit;

            // The whole chain is searched by exact name before case is ignored anywhere, so an
            // exact match on a base beats a case-only match on the derived type.
            MemberInfo found = Look(type, name, false) ?? Look(type, name, true);
            // A miss is cached as null too, so a wrong name is not searched for again.
            lock (Found) Found[(type, name)] = found;
            return found;
        }

        static MemberInfo Look(Type type, string name, bool anyCase)
        {
            StringComparison comparison = anyCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            for (Type declaring = type; declaring != null && declaring != typeof(object) && declaring != typeof(ValueType); declaring = declaring.BaseType)
            {
                // an engine class offers its public fields and settable properties - but only when the
                // type asked for is an engine type itself
                if (Engines(declaring))
                {
                    // For a mod's type, the walk ends at the first engine base. Only Behaviour's
                    // enabled lies past it.
                    if (declaring != type && !Engines(type))
                    {
                        // a mod's class reaches the engine base only for Behaviour's enabled
                        if (string.Equals(name, "enabled", comparison) && typeof(Behaviour).IsAssignableFrom(type))
                            return typeof(Behaviour).GetProperty("enabled");
                        return null;
                    }
                    foreach (FieldInfo f in declaring.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (string.Equals(f.Name, name, comparison) && !f.IsInitOnly) return f;

                    foreach (PropertyInfo p in declaring.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (string.Equals(p.Name, name, comparison) && Settable(p)) return p;
                }
                else
                {
                    // a mod's behaviour is serialized by FIELD: a property is there to be read, and one
                    // with no backing field has nothing to swap and nothing to put back
                    foreach (FieldInfo f in declaring.GetFields(Any))
                        if (string.Equals(f.Name, name, comparison) && Saved(f)) return f;
                }
            }
            return null;
        }

        /// <summary>What is read and WRITTEN: a property with nothing to give or take is not one.</summary>
        static bool Settable(PropertyInfo p)
        {
            // GetSetMethod and GetGetMethod with no arguments return only public accessors, so a
            // property with a private setter is refused even though CanWrite is true.
            return p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                && p.GetSetMethod() != null && p.GetGetMethod() != null
                && !Refused.Contains(p.Name) && !p.IsDefined(typeof(ObsoleteAttribute), true);
        }

        /// <summary>
        /// What a mod's file holds - a public field, or one Unity serializes on purpose. Never a
        /// compiler's own <c>&lt;Name&gt;k__BackingField</c>: that is the PROPERTY's storage, not a setting.
        /// </summary>
        public static bool Saved(FieldInfo f)
        {
            // The "<" test drops compiler-made names such as backing fields.
            return !f.IsNotSerialized && !f.IsStatic && !f.IsInitOnly && !f.IsLiteral
                && (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true))
                && !f.Name.Contains("<");
        }

        /// <summary>Everything a patch could write into this type - for a hint when its name is wrong.</summary>
        public static List<string> Names(Type type)
        {
            List<string> names = new List<string>();
            for (Type declaring = type; declaring != null && declaring != typeof(object) && declaring != typeof(ValueType); declaring = declaring.BaseType)
            {
                if (Engines(declaring))
                {
                    // Stops where Look stops, so the hint lists only what a patch could reach.
                    if (declaring != type && !Engines(type)) break;
                    foreach (FieldInfo f in declaring.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly) names.Add(f.Name);
                    foreach (PropertyInfo p in declaring.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (Settable(p)) names.Add(p.Name);
                }
                else
                {
                    foreach (FieldInfo f in declaring.GetFields(Any))
                        if (Saved(f)) names.Add(f.Name);
                }
            }
            return names;
        }

        /// <summary>One close name or nothing - a character off, not a different word.</summary>
        public static string Hint(Type type, string name) => PatchHints.Near(Names(type), name);

        /// <summary>
        /// Properties never offered: they hand out copies, handles or the object's own identity
        /// rather than a setting.
        /// </summary>
        static readonly HashSet<string> Refused = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "material", "materials", "mesh", "parent", "hideFlags", "name", "runInEditMode", "useGUILayout", "sharedMesh",
            "hierarchyCapacity", "worldToLocalMatrix", "localToWorldMatrix", "gameObject", "transform", "tag",
            "attachedRigidbody", "attachedColliderCount", "isActiveAndEnabled", "scene", "sceneCullingMask",
        };

        /// <summary>Found by name - the same field a patch names every time, found before by walking its whole chain.</summary>
        static readonly Dictionary<(Type, string), MemberInfo> Found = new Dictionary<(Type, string), MemberInfo>();

        /// <summary>The name a Unity Object reports - null until it is set.</summary>
        public static Func<UnityEngine.Object, string> NameOf = o => null;

        /// <summary>A layer's index by its NAME - a LayerMask never stores the name a patch writes.</summary>
        public static Func<string, int> LayerOf = n => -1;

        /// <summary>Whether an object is BELOW a root.</summary>
        public static Func<object, UnityEngine.Object, bool> Within = (root, part) => false;

        /// <summary>
        /// m must be a FieldInfo or a PropertyInfo. Anything else fails the cast.
        /// </summary>
        public static Type TypeOf(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
        public static object Get(MemberInfo m, object owner) => m is FieldInfo f ? f.GetValue(owner) : ((PropertyInfo)m).GetValue(owner);
        public static void Set(MemberInfo m, object owner, object value)
        {
            if (m is FieldInfo f) f.SetValue(owner, value);
            else ((PropertyInfo)m).SetValue(owner, value);
        }
    }
}
