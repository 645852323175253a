using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Net.Persist
{
    /// <summary>The store's JSON: UTF-8 without a mark, times as ISO 8601 UTC, documents written as a header and a keyed list of parts.</summary>
    public static class StoreJson
    {
        public static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static string Iso(DateTime at) => at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        /// <summary>A time written by Iso; null for none or one that does not read.</summary>
        public static DateTime? ParseIso(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Date) return ((DateTime)token).ToUniversalTime();
            var text = (string)token;
            if (string.IsNullOrEmpty(text)) return null;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
                ? at : (DateTime?)null;
        }

        public static JObject Parse(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text ?? "")) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        /// <summary>A whole document from the stream; the stream is left open.</summary>
        public static JObject Parse(Stream stream)
        {
            using var text = new StreamReader(stream, Utf8, true, 65536, leaveOpen: true);
            using var reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        /// <summary>The stream holds one whole document of this format: it reads to its end and names the format.</summary>
        public static bool IsWhole(Stream stream, string format)
        {
            try
            {
                if (stream.CanSeek) stream.Position = 0;
                var doc = Parse(stream);
                return doc != null && (format == null || (string)doc["format"] == format);
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is InvalidCastException || e is ArgumentException)
            {
                return false;
            }
        }

        public static void WriteDocument(Stream stream, JObject doc, bool pretty = true)
        {
            using var text = new StreamWriter(stream, Utf8, 65536, leaveOpen: true);
            using var writer = new JsonTextWriter(text) { Formatting = pretty ? Formatting.Indented : Formatting.None };
            (doc ?? new JObject()).WriteTo(writer);
            writer.Flush();
        }

        /// <summary>The header's fields, then the parts in their order as one object under listName.</summary>
        public static void WriteDocument(Stream stream, JObject header, string listName, IEnumerable<KeyValuePair<string, JToken>> parts, bool pretty = true)
        {
            using var text = new StreamWriter(stream, Utf8, 65536, leaveOpen: true);
            using var writer = new JsonTextWriter(text) { Formatting = pretty ? Formatting.Indented : Formatting.None };
            writer.WriteStartObject();
            if (header != null)
                foreach (var p in header.Properties())
                    if (p.Name != listName) p.WriteTo(writer);
            writer.WritePropertyName(listName ?? "sections");
            writer.WriteStartObject();
            if (parts != null)
                foreach (var kv in parts)
                {
                    writer.WritePropertyName(kv.Key);
                    (kv.Value ?? JValue.CreateNull()).WriteTo(writer);
                }
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.Flush();
        }
    }
}
