// Stand-in for Unity's JSON transfer: writes an object's serialized fields as JSON and reads JSON back into them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Writes as JsonUtility does: fields in order, base class first; enums as numbers; a null
    /// string as ""; a null array or list as []; a null [Serializable] class as a new one; an
    /// engine object as {"instanceID":n} (0 for none); a [SerializeReference] value as
    /// {"$type":"Full.Name", ...} or null. Nesting stops at ten levels, as Unity's does.
    /// </summary>
    internal sealed class SerialWriter
    {
        private const int MaxDepth = 10;
        private readonly Utf8JsonWriter _json;

        private SerialWriter(Utf8JsonWriter json)
        {
            _json = json;
        }

        internal static string Write(object target, bool pretty)
        {
            using (var stream = new MemoryStream())
            {
                var options = new JsonWriterOptions
                {
                    Indented = pretty,
                    IndentSize = 4,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    SkipValidation = false
                };
                using (var json = new Utf8JsonWriter(stream, options))
                {
                    new SerialWriter(json).WriteBody(target, target.GetType(), 0);
                }
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private void WriteBody(object target, Type type, int depth)
        {
            SerialLayout.Notify(target, true);
            _json.WriteStartObject();
            if (depth <= MaxDepth)
            {
                foreach (SerialField field in SerialLayout.FieldsOf(type))
                {
                    _json.WritePropertyName(field.Name);
                    WriteValue(field.Info.GetValue(target), field.Info.FieldType, field.ByReference, depth + 1);
                }
            }
            _json.WriteEndObject();
        }

        private void WriteValue(object value, Type declared, bool byReference, int depth)
        {
            if (typeof(Object).IsAssignableFrom(declared) || (byReference && value is Object))
            {
                Object reference = value as Object;
                _json.WriteStartObject();
                _json.WriteNumber("instanceID", reference != null ? reference.GetInstanceID() : 0);
                _json.WriteEndObject();
                return;
            }
            Type element = SerialLayout.ElementOf(declared);
            if (element != null)
            {
                _json.WriteStartArray();
                if (value is IList items)
                {
                    foreach (object item in items)
                    {
                        WriteValue(item, element, byReference, depth + 1);
                    }
                }
                _json.WriteEndArray();
                return;
            }
            if (byReference)
            {
                if (value == null)
                {
                    _json.WriteNullValue();
                    return;
                }
                Type own = value.GetType();
                SerialLayout.Notify(value, true);
                _json.WriteStartObject();
                _json.WriteString("$type", own.FullName);
                if (depth <= MaxDepth)
                {
                    foreach (SerialField field in SerialLayout.FieldsOf(own))
                    {
                        _json.WritePropertyName(field.Name);
                        WriteValue(field.Info.GetValue(value), field.Info.FieldType, field.ByReference, depth + 1);
                    }
                }
                _json.WriteEndObject();
                return;
            }
            if (declared == typeof(string))
            {
                _json.WriteStringValue((string)value ?? string.Empty);
                return;
            }
            if (declared == typeof(bool))
            {
                _json.WriteBooleanValue(value is bool b && b);
                return;
            }
            if (declared.IsEnum)
            {
                Type underlying = Enum.GetUnderlyingType(declared);
                if (underlying == typeof(ulong))
                {
                    _json.WriteNumberValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    _json.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
                return;
            }
            if (declared == typeof(float) || declared == typeof(double))
            {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    _json.WriteStringValue(number.ToString(CultureInfo.InvariantCulture));
                }
                else if (declared == typeof(float))
                {
                    _json.WriteNumberValue((float)value);
                }
                else
                {
                    _json.WriteNumberValue(number);
                }
                return;
            }
            if (declared == typeof(ulong))
            {
                _json.WriteNumberValue((ulong)value);
                return;
            }
            if (declared.IsPrimitive)
            {
                _json.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            MethodInfo toNumber = SerialLayout.NumberForm(declared, true);
            if (toNumber != null && value != null)
            {
                // An engine value that is a number at heart (a LayerMask) is written as that number.
                _json.WriteNumberValue((int)toNumber.Invoke(null, new[] { value }));
                return;
            }
            if (value == null)
            {
                value = depth <= MaxDepth ? SerialLayout.Make(declared) : null;
                if (value == null)
                {
                    _json.WriteStartObject();
                    _json.WriteEndObject();
                    return;
                }
            }
            WriteBody(value, declared, depth);
        }
    }

    /// <summary>
    /// Reads JSON into serialized fields. Fields the JSON does not name keep their values; an
    /// engine type's public settable property may also be named (a prefab's SpriteRenderer
    /// "sprite"). Engine objects come from the resolver given (by instance id for JsonUtility, by
    /// path for asset files). Enums take numbers or names; vectors and colours also take [x, y, ...]
    /// and colours "#RRGGBB(AA)"; an engine value with no fields of its own that converts
    /// to and from int (a LayerMask) is a number. Afterwards null strings, arrays, lists and [Serializable] classes
    /// are filled in, as Unity's loaded objects never hold them null, and OnAfterDeserialize runs.
    /// </summary>
    internal sealed class SerialReader
    {
        internal delegate Object Resolver(JsonElement element, Type wanted);

        private const int MaxFillDepth = 8;
        private static readonly Dictionary<Type, Dictionary<string, SerialField>> _byName = new Dictionary<Type, Dictionary<string, SerialField>>();
        private readonly Resolver _resolve;

        internal SerialReader(Resolver resolve)
        {
            _resolve = resolve;
        }

        internal static JsonDocument Parse(string json)
        {
            var options = new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            };
            return JsonDocument.Parse(json, options);
        }

        /// <summary>Reads the JSON object into <paramref name="target"/> (a boxed struct is filled in place) and returns it.</summary>
        internal object Fill(object target, JsonElement json)
        {
            Type type = target.GetType();
            Dictionary<string, SerialField> fields = NamesOf(type);
            foreach (JsonProperty property in json.EnumerateObject())
            {
                if (fields.TryGetValue(property.Name, out SerialField field))
                {
                    object current = field.Info.GetValue(target);
                    object value = Read(property.Value, field.Info.FieldType, current, field.ByReference);
                    field.Info.SetValue(target, value);
                }
                else if (SerialLayout.IsEngine(type))
                {
                    SetProperty(target, type, property);
                }
            }
            FillNulls(target, type, 0);
            SerialLayout.Notify(target, false);
            return target;
        }

        private void SetProperty(object target, Type type, JsonProperty property)
        {
            PropertyInfo info = type.GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public);
            if (info == null || !info.CanWrite || info.GetIndexParameters().Length != 0)
            {
                return;
            }
            try
            {
                object current = info.CanRead && !info.PropertyType.IsValueType ? info.GetValue(target) : null;
                info.SetValue(target, Read(property.Value, info.PropertyType, current, false));
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not set " + type.Name + "." + property.Name + " from data: " + (e.InnerException ?? e).Message);
            }
        }

        private static Dictionary<string, SerialField> NamesOf(Type type)
        {
            lock (_byName)
            {
                if (!_byName.TryGetValue(type, out Dictionary<string, SerialField> names))
                {
                    names = new Dictionary<string, SerialField>(StringComparer.Ordinal);
                    foreach (SerialField field in SerialLayout.FieldsOf(type))
                    {
                        foreach (string former in field.Former)
                        {
                            names[former] = field;
                        }
                    }
                    foreach (SerialField field in SerialLayout.FieldsOf(type))
                    {
                        names[field.Name] = field;
                    }
                    _byName[type] = names;
                }
                return names;
            }
        }

        internal object Read(JsonElement json, Type type, object current, bool byReference)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                Object found = _resolve(json, type);
                return found != null && type.IsInstanceOfType(found) ? found : null;
            }
            Type element = SerialLayout.ElementOf(type);
            if (element != null)
            {
                return ReadList(json, type, element, current, byReference);
            }
            if (byReference)
            {
                return ReadReference(json, type);
            }
            if (type == typeof(string))
            {
                switch (json.ValueKind)
                {
                    case JsonValueKind.String:
                        return json.GetString();
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        return json.GetRawText();
                    case JsonValueKind.Null:
                        return string.Empty;
                    default:
                        return current;
                }
            }
            if (type.IsEnum)
            {
                return ReadEnum(json, type, current);
            }
            if (type.IsPrimitive)
            {
                return ReadPrimitive(json, type, current);
            }
            if (json.ValueKind == JsonValueKind.Null)
            {
                return type.IsValueType ? current : null;
            }
            if (type.IsValueType)
            {
                return ReadStruct(json, type, current);
            }
            if (json.ValueKind != JsonValueKind.Object || type.IsAbstract || type.IsInterface)
            {
                return current;
            }
            return Fill(current ?? SerialLayout.Make(type), json);
        }

        private object ReadReference(JsonElement json, Type declared)
        {
            if (json.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            Type type = declared;
            if (json.TryGetProperty("$type", out JsonElement named) && named.ValueKind == JsonValueKind.String)
            {
                type = TypeFinder.Find(named.GetString());
                if (type == null || !declared.IsAssignableFrom(type))
                {
                    Debug.LogWarning("No type " + named.GetString() + " that fits a field of " + declared.Name + "; it is left empty.");
                    return null;
                }
            }
            if (type.IsAbstract || type.IsInterface)
            {
                return null;
            }
            return Fill(SerialLayout.Make(type), json);
        }

        private object ReadList(JsonElement json, Type type, Type element, object current, bool byReference)
        {
            if (json.ValueKind == JsonValueKind.String && element == typeof(byte))
            {
                byte[] bytes = Convert.FromBase64String(json.GetString());
                return type.IsArray ? bytes : new List<byte>(bytes);
            }
            if (json.ValueKind != JsonValueKind.Array)
            {
                return json.ValueKind == JsonValueKind.Null ? null : current;
            }
            int count = json.GetArrayLength();
            IList made = type.IsArray ? Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(type);
            int i = 0;
            foreach (JsonElement item in json.EnumerateArray())
            {
                object value = Read(item, element, null, byReference);
                if (value == null && element.IsValueType)
                {
                    value = Activator.CreateInstance(element);
                }
                if (type.IsArray)
                {
                    made[i] = value;
                }
                else
                {
                    made.Add(value);
                }
                i++;
            }
            return made;
        }

        private object ReadStruct(JsonElement json, Type type, object current)
        {
            object boxed = current ?? Activator.CreateInstance(type);
            if (json.ValueKind == JsonValueKind.Object)
            {
                return Fill(boxed, json);
            }
            if (json.ValueKind == JsonValueKind.String && (type == typeof(Color) || type == typeof(Color32)))
            {
                Color colour = ParseColour(json.GetString());
                return type == typeof(Color) ? colour : (object)(Color32)colour;
            }
            MethodInfo fromNumber = json.ValueKind == JsonValueKind.Number ? SerialLayout.NumberForm(type, false) : null;
            if (fromNumber != null && json.TryGetInt32(out int number))
            {
                return fromNumber.Invoke(null, new object[] { number });
            }
            if (json.ValueKind == JsonValueKind.Array)
            {
                // [x, y, z] fills the public fields in order.
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                int i = 0;
                foreach (JsonElement item in json.EnumerateArray())
                {
                    if (i >= fields.Length)
                    {
                        break;
                    }
                    fields[i].SetValue(boxed, Read(item, fields[i].FieldType, fields[i].GetValue(boxed), false));
                    i++;
                }
            }
            return boxed;
        }

        private static Color ParseColour(string text)
        {
            string hex = (text ?? string.Empty).Trim().TrimStart('#');
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint packed))
            {
                return Color.white;
            }
            if (hex.Length == 6)
            {
                packed = (packed << 8) | 0xFF;
            }
            return new Color(((packed >> 24) & 0xFF) / 255f, ((packed >> 16) & 0xFF) / 255f, ((packed >> 8) & 0xFF) / 255f, (packed & 0xFF) / 255f);
        }

        private static object ReadEnum(JsonElement json, Type type, object current)
        {
            if (json.ValueKind == JsonValueKind.Number)
            {
                return json.TryGetInt64(out long number) ? Enum.ToObject(type, number) : Enum.ToObject(type, json.GetUInt64());
            }
            if (json.ValueKind == JsonValueKind.String && Enum.TryParse(type, json.GetString(), true, out object named))
            {
                return named;
            }
            return current ?? Activator.CreateInstance(type);
        }

        private static object ReadPrimitive(JsonElement json, Type type, object current)
        {
            object fallback = current ?? Activator.CreateInstance(type);
            try
            {
                switch (json.ValueKind)
                {
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        bool flag = json.ValueKind == JsonValueKind.True;
                        return type == typeof(bool) ? flag : Convert.ChangeType(flag ? 1 : 0, type, CultureInfo.InvariantCulture);
                    case JsonValueKind.Number:
                        if (type == typeof(bool))
                        {
                            return json.GetDouble() != 0.0;
                        }
                        if (type == typeof(float))
                        {
                            return (float)json.GetDouble();
                        }
                        if (type == typeof(double))
                        {
                            return json.GetDouble();
                        }
                        if (type == typeof(char))
                        {
                            return (char)json.GetInt32();
                        }
                        if (type == typeof(ulong))
                        {
                            return json.GetUInt64();
                        }
                        if (json.TryGetInt64(out long whole))
                        {
                            return Convert.ChangeType(whole, type, CultureInfo.InvariantCulture);
                        }
                        return Convert.ChangeType(Math.Round(json.GetDouble()), type, CultureInfo.InvariantCulture);
                    case JsonValueKind.String:
                        string text = json.GetString();
                        if (type == typeof(char))
                        {
                            return text.Length > 0 ? text[0] : fallback;
                        }
                        if (type == typeof(bool))
                        {
                            return bool.TryParse(text, out bool parsed) ? parsed : fallback;
                        }
                        if (type == typeof(float) || type == typeof(double))
                        {
                            double number = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                            return type == typeof(float) ? (float)number : (object)number;
                        }
                        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
            return fallback;
        }

        /// <summary>Null strings, arrays, lists and serializable classes made present, as Unity's serializer leaves them.</summary>
        private static void FillNulls(object target, Type type, int depth)
        {
            if (depth > MaxFillDepth)
            {
                return;
            }
            foreach (SerialField field in SerialLayout.FieldsOf(type))
            {
                if (field.ByReference)
                {
                    continue;
                }
                Type fieldType = field.Info.FieldType;
                object value = field.Info.GetValue(target);
                if (value != null)
                {
                    if (!fieldType.IsValueType && !fieldType.IsPrimitive && fieldType != typeof(string)
                        && !typeof(Object).IsAssignableFrom(fieldType) && SerialLayout.ElementOf(fieldType) == null)
                    {
                        FillNulls(value, fieldType, depth + 1);
                    }
                    continue;
                }
                if (fieldType == typeof(string))
                {
                    field.Info.SetValue(target, string.Empty);
                }
                else if (fieldType.IsArray)
                {
                    field.Info.SetValue(target, Array.CreateInstance(fieldType.GetElementType(), 0));
                }
                else if (SerialLayout.ElementOf(fieldType) != null)
                {
                    field.Info.SetValue(target, Activator.CreateInstance(fieldType));
                }
                else if (!typeof(Object).IsAssignableFrom(fieldType) && !fieldType.IsValueType && depth < MaxFillDepth)
                {
                    object made;
                    try
                    {
                        made = SerialLayout.Make(fieldType);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                        continue;
                    }
                    FillNulls(made, fieldType, depth + 1);
                    field.Info.SetValue(target, made);
                }
            }
        }
    }
}
