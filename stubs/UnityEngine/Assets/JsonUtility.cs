// Stand-in for Unity's JsonUtility: an object's serialized fields to JSON and back, by Unity's field rules.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Only serialized fields count (public or [SerializeField], of kinds Unity writes), never
    /// properties or dictionaries. The JSON must be an object. References to engine objects are
    /// written and read as {"instanceID":n}, found among the objects that exist.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null || obj is Object unityObject && unityObject == null)
            {
                return string.Empty;
            }
            Type type = obj.GetType();
            if (type.IsPrimitive || type.IsEnum || obj is string)
            {
                return string.Empty;
            }
            return SerialWriter.Write(obj, prettyPrint);
        }

        public static T FromJson<T>(string json)
        {
            object made = FromJson(json, typeof(T));
            return made == null ? default : (T)made;
        }

        public static object FromJson(string json, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            if (type.IsAbstract || type.IsInterface || type.IsPrimitive || type == typeof(string))
            {
                throw new ArgumentException("Cannot deserialize JSON to type '" + type.Name + "': it must be a class or struct that can be made.");
            }
            using (JsonDocument document = ParseObject(json))
            {
                object made = SerialLayout.Make(type);
                return Reader().Fill(made, document.RootElement);
            }
        }

        /// <summary>Fills the fields the JSON names; the others keep their values. Works on MonoBehaviours and ScriptableObjects too.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            if (objectToOverwrite.GetType().IsValueType)
            {
                throw new ArgumentException("Cannot overwrite a struct: it is passed as a copy.");
            }
            using (JsonDocument document = ParseObject(json))
            {
                Reader().Fill(objectToOverwrite, document.RootElement);
            }
        }

        private static JsonDocument ParseObject(string json)
        {
            JsonDocument document;
            try
            {
                document = SerialReader.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return document;
        }

        /// <summary>A reader that finds {"instanceID":n} among the live objects, looked up once per read.</summary>
        private static SerialReader Reader()
        {
            Dictionary<int, Object> byId = null;
            return new SerialReader((element, wanted) =>
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("instanceID", out JsonElement idElement)
                    || !idElement.TryGetInt32(out int id) || id == 0)
                {
                    return null;
                }
                if (byId == null)
                {
                    byId = new Dictionary<int, Object>();
                    foreach (Object o in Object.AllLoaded(typeof(Object)))
                    {
                        byId[o.GetInstanceID()] = o;
                    }
                }
                return byId.TryGetValue(id, out Object found) ? found : null;
            });
        }
    }
}
