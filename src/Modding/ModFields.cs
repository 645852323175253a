using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Modding.Patches;
using UnityEngine;

namespace Modding
{
    /// <summary>
    /// Sets and shows the serialised fields of a prefab's script through json.
    /// </summary>
    public static class ModFields
    {
        // A type's own fields, public or not; Find walks up the base types itself.
        private const BindingFlags Own = BindingFlags.Public | BindingFlags.NonPublic |
                                         BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Without a mod, fields holding pictures, sounds or objects are reported instead of
        /// patched.
        /// </summary>
        public static void Apply(UnityEngine.Object target, JToken fields, string what, List<string> problems)
        {
            Apply(target, fields, what, problems, null);
        }

        /// <summary>
        /// Fields holding pictures, sounds or objects are written as patches from the
        /// mod's own files; without a mod they are reported as problems.
        /// </summary>
        public static void Apply(UnityEngine.Object target, JToken fields, string what, List<string> problems, Mods.Mod mod)
        {
            // Missing or null fields mean nothing to set; this is checked before the target, so a
            // missing target is not reported then.
            if (fields == null || fields.Type == JTokenType.Null) return;
            if (target == null) { problems.Add(what + ": the base has nothing to set these on"); return; }

            if (fields is not JObject obj) { problems.Add(what + " must be { ... }"); return; }

            // Plain values are gathered under their declared field names and written in one
            // FromJsonOverwrite, so fields not named keep their values.
            JObject direct = new();
            foreach (JProperty f in obj.Properties())
            {
                // Find returns only fields Unity would save, so a private field without
                // SerializeField is reported as absent.
                FieldInfo field = Find(target.GetType(), f.Name);
                if (field == null)
                {
                    problems.Add(what + ": " + target.GetType().Name + " has no \"" + f.Name + "\"");
                    continue;
                }

                if (HoldsAssets(field.FieldType))
                {
                    if (mod == null)
                        problems.Add(what + ": \"" + f.Name + "\" holds pictures, sounds or objects - not set from here");
                    else
                        try { PatchWriter.Write(target, PatchKey.Field(field.Name), f.Value, ModPatches.FilesOf(mod), null); }
                        catch (ModProblem e) { problems.Add(what + ": " + e.Message); }
                    // Asset fields never reach direct; a ModProblem from one patch is reported and
                    // the other fields still apply.
                    continue;
                }

                JToken value = f.Value;
                // Names match case-insensitively, and Enum.TryParse also takes a number written as
                // text; the result is stored as its integer, the form JsonUtility reads.
                if (field.FieldType.IsEnum && value.Type == JTokenType.String)
                {
                    // By name.
                    if (!Enum.TryParse(field.FieldType, (string)value, true, out object e))
                    {
                        problems.Add(what + ": \"" + f.Name + "\" is one of " + string.Join(", ", Enum.GetNames(field.FieldType)));
                        continue;
                    }
                    value = Convert.ToInt32(e);
                }

                direct[field.Name] = value;
            }

            // JsonUtility is not called when there is nothing plain to set.
            if (direct.Count > 0)
                JsonUtility.FromJsonOverwrite(direct.ToString(Formatting.None), target);
        }

        /// <summary>
        /// Every serialised field of the target as json, without the ones holding
        /// pictures, sounds and objects.
        /// </summary>
        public static JObject Dump(UnityEngine.Object target)
        {
            JObject json = JObject.Parse(JsonUtility.ToJson(target));
            // Iterates over a copy because properties are removed inside the loop.
            foreach (JProperty f in new List<JProperty>(json.Properties()))
            {
                FieldInfo field = Find(target.GetType(), f.Name);
                if (field == null || HoldsAssets(field.FieldType)) f.Remove();
            }
            Tidy(json);
            return json;
        }

        /// <summary>
        /// A float read as a double carries noise digits - 0.15000000596 for 0.15. Each
        /// one is replaced by the shortest text of its float value, read back.
        /// </summary>
        public static JToken Tidy(JToken t)
        {
            switch (t)
            {
                // Only finite values below 3.0e38 are cast, which keeps them inside float range so
                // the cast cannot turn into infinity. 0.15000000596 becomes 0.15f, then "0.15",
                // then 0.15. Integers are left alone.
                case JValue v when v.Type == JTokenType.Float
                                   && (double)v is var x
                                   && !double.IsNaN(x) && !double.IsInfinity(x) && Math.Abs(x) < 3.0e38:
                    v.Value = double.Parse(((float)x).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    break;
                case JContainer c:
                    foreach (JToken child in c.Children())
                        Tidy(child is JProperty p ? p.Value : child);
                    break;
            }
            return t;
        }

        /// <summary>
        /// A value as text: a string as it is, anything else as compact json, with its
        /// floats tidied.
        /// </summary>
        public static string Shown(JToken t)
        {
            if (t == null) return "";
            // Tidies a clone so the caller's token is not changed.
            JToken v = Tidy(t.DeepClone());
            return v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None);
        }

        /// <summary>
        /// Numbers compare within a small tolerance - 0.15 against 0.1500000059604645,
        /// which is what a <c>0.15f</c> decodes to and must not read as a change.
        /// </summary>
        public static bool Same(JToken a, JToken b)
        {
            // Null equals only null.
            if (a == null || b == null) return a == null && b == null;
            if (a.Type is JTokenType.Float or JTokenType.Integer
             && b.Type is JTokenType.Float or JTokenType.Integer)
                return Math.Abs((double)a - (double)b) <= 1e-6 * Math.Max(1, Math.Abs((double)a));
            // Anything else compares exactly after tidying clones, so floats nested in arrays or
            // objects match by their float text.
            return JToken.DeepEquals(Tidy(a.DeepClone()), Tidy(b.DeepClone()));
        }

        /// <summary>What a field is, before anything is set. Pictures, sounds and
        /// objects have no type here.</summary>
        public static Type TypeOf(UnityEngine.Object target, string field)
        {
            FieldInfo f = target != null ? Find(target.GetType(), field) : null;
            return f != null && !HoldsAssets(f.FieldType) ? f.FieldType : null;
        }

        /// <summary>What a field is for, in the game's own words.</summary>
        public static string Tip(UnityEngine.Object target, string field)
        {
            FieldInfo f = target != null ? Find(target.GetType(), field) : null;
            return f?.GetCustomAttribute<TooltipAttribute>()?.tooltip;
        }

        /// <summary>The limits a field wears, where it wears one at all.</summary>
        public static (float? Least, float? Most) Limits(UnityEngine.Object target, string field)
        {
            FieldInfo f = target != null ? Find(target.GetType(), field) : null;
            if (f == null) return (null, null);
            // When a field has both, Range takes the place of Min.
            if (f.GetCustomAttribute<RangeAttribute>() is { } r) return (r.min, r.max);
            if (f.GetCustomAttribute<MinAttribute>() is { } m) return (m.min, null);
            return (null, null);
        }

        /// <summary>
        /// Sets one field directly, when the value is of the field's type.
        /// </summary>
        public static bool Set(UnityEngine.Object target, string field, object value)
        {
            FieldInfo f = target != null ? Find(target.GetType(), field) : null;
            // The value is not converted: a boxed int for a float field fails and returns false.
            // Null skips the type check.
            if (f == null || value != null && !f.FieldType.IsInstanceOfType(value)) return false;
            f.SetValue(target, value);
            return true;
        }

        private static FieldInfo Find(Type type, string name)
        {
            // The walk stops before MonoBehaviour and ScriptableObject, so Unity's own base fields
            // are never found; the nearest declaring type wins.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Own);
                if (f != null && Saved(f)) return f;
            }
            return null;
        }

        /// <summary>
        /// Public or SerializeField, and neither static nor NonSerialized.
        /// </summary>
        private static bool Saved(FieldInfo f) =>
            !f.IsNotSerialized && !f.IsStatic && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        /// <summary>The game's own things - Sprite, Texture2D, AudioClip, any UnityEngine
        /// object - and arrays and lists of them. Everything else is a plain value.</summary>
        private static bool HoldsAssets(Type t, int depth = 0)
        {
            if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return HoldsAssets(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return HoldsAssets(t.GetGenericArguments()[0], depth + 1);

            // Past depth 4 a type counts as plain, which ends recursion on deep or
            // self-referencing types. UnityEngine structs such as Vector3 and Color are plain.
            if (depth > 4 || t.IsPrimitive || t.IsEnum || t == typeof(string) || t.Namespace == "UnityEngine") return false;

            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (Saved(f) && HoldsAssets(f.FieldType, depth + 1)) return true;
            return false;
        }
    }
}
