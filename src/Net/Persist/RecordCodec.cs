using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Net.Persist
{
    /// <summary>
    /// A character file: a header (who, where, when) and one JSON part per section, in the
    /// order they were read. Text, same family as the other JSON the game writes.
    ///
    /// A member of the file that is not known here is kept in <see cref="CharacterRecord.Extra"/>
    /// and written back unchanged.
    /// </summary>
    public static class RecordCodec
    {
        public const string Format  = "blackautumn-character";
        public const int    Version = 1;

        public static bool IsWhole(Stream s) => StoreJson.IsWhole(s, Format);

        /// <summary>
        /// The header of a record, as a part of its own.
        /// </summary>
        public static JObject Header(CharacterRecord r)
        {
            // These keys are always written, with "" standing in for a null account or name.
            var o = new JObject
            {
                ["format"]      = Format,
                ["v"]           = Version,
                ["account"]     = r.Account ?? "",
                ["name"]        = r.Name ?? "",
                ["created"]     = StoreJson.Iso(r.Created),
                ["lastSeen"]    = StoreJson.Iso(r.LastSeen),
                ["playMinutes"] = Math.Round(r.PlayMinutes, 2),
            };
            // Empty strings are left out, so they read back as null, not "".
            if (!string.IsNullOrEmpty(r.Role))  o["role"]  = r.Role;
            if (!string.IsNullOrEmpty(r.House)) o["house"] = r.House;
            if (!string.IsNullOrEmpty(r.Bed))   o["bed"]   = r.Bed;
            if (r.Appearance != null && r.Appearance.Type != JTokenType.Null) o["appearance"] = r.Appearance.DeepClone();
            // Rounded to three places, so (1.23456, 2) is written as [1.235, 2].
            if (r.Pos.HasValue) o["pos"] = new JArray(Math.Round(r.Pos.Value.x, 3), Math.Round(r.Pos.Value.y, 3));
            if (!string.IsNullOrEmpty(r.Floor))   o["floor"]       = r.Floor;
            if (r.Dead)                           o["dead"]        = true;
            if (r.JailedUntil.HasValue)           o["jailedUntil"] = StoreJson.Iso(r.JailedUntil.Value);

            // The wardrobe.
            if (r.Instances != null && r.Instances.Count > 0) o["instances"] = r.Instances.DeepClone();

            // not ours to read, but not ours to drop either
            if (r.Extra != null)
                foreach (var kv in r.Extra)
                    if (!Known.Contains(kv.Key)) o[kv.Key] = kv.Value?.DeepClone();
            return o;
        }

        /// <summary>
        /// Any key Header writes must be listed here. Otherwise FromJson copies it into Extra, and
        /// the next Header call writes it over the record's own value.
        /// </summary>
        static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        {
            "format", "v", "account", "name", "created", "lastSeen", "playMinutes",
            "role", "house", "bed", "appearance", "pos", "floor", "dead", "jailedUntil",
            "sections", "instances",
        };

        public static List<KeyValuePair<string, JToken>> SectionList(CharacterRecord r)
        {
            var list = new List<KeyValuePair<string, JToken>>(r.SectionOrder.Count);
            // Keeps the set order. A key whose section is missing or null is skipped.
            foreach (var key in r.SectionOrder)
                if (r.Sections.TryGetValue(key, out var p) && p != null)
                    list.Add(new KeyValuePair<string, JToken>(key, p));
            return list;
        }

        public static JObject ToJson(CharacterRecord r)
        {
            var o = Header(r);
            var sections = new JObject();
            foreach (var kv in SectionList(r)) sections[kv.Key] = kv.Value.DeepClone();
            o["sections"] = sections;
            return o;
        }

        public static string ToText(CharacterRecord r)
        {
            using var ms = new MemoryStream();
            StoreJson.WriteDocument(ms, Header(r), "sections", SectionList(r));
            return StoreJson.Utf8.GetString(ms.ToArray());
        }

        public static CharacterRecord FromJson(JObject o, out string error)
        {
            error = null;
            if (o == null || (string)o["format"] != Format) { error = "not a character record"; return null; }
            // A missing "v" counts as 0. A newer version is refused rather than misread.
            var version = (int?)o["v"] ?? 0;
            if (version > Version) { error = $"saved by a newer version of the game (v{version})"; return null; }

            var account = (string)o["account"];
            // The account is the only required field. Every other field falls back to a default.
            if (string.IsNullOrEmpty(account)) { error = "a record without an account"; return null; }

            var r = new CharacterRecord
            {
                Account     = account,
                Name        = (string)o["name"] ?? "",
                Created     = StoreJson.ParseIso(o["created"]) ?? default,
                LastSeen    = StoreJson.ParseIso(o["lastSeen"]) ?? default,
                PlayMinutes = (double?)o["playMinutes"] ?? 0,
                Role        = (string)o["role"],
                House       = (string)o["house"],
                Bed         = (string)o["bed"],
                Appearance  = o["appearance"],
                Floor       = (string)o["floor"],
                Dead        = (bool?)o["dead"] ?? false,
                JailedUntil = StoreJson.ParseIso(o["jailedUntil"]),
            };
            // A pos with fewer than two entries is ignored, and entries past the second are never
            // read.
            if (o["pos"] is JArray p && p.Count >= 2) r.Pos = new Vector2((float)p[0], (float)p[1]);

            if (o["sections"] is JObject sections)
                foreach (var kv in sections) r.SetSection(kv.Key, kv.Value);
            if (o["instances"] is JObject wardrobe) r.Instances = wardrobe;

            // Every top-level key not in Known is kept for writing back.
            foreach (var kv in o)
                if (!Known.Contains(kv.Key)) r.Extra[kv.Key] = kv.Value?.DeepClone();
            return r;
        }

        public static CharacterRecord FromText(string text, out string error)
        {
            try { return FromJson(StoreJson.Parse(text), out error); }
            catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is FormatException
                || e is InvalidCastException || e is ArgumentException || e is OverflowException)
            { error = e.Message; return null; }
        }

        // --- ids of objects made in the game

        /// <summary>An id that starts with '#' or holds a ':'.</summary>
        public static bool IsBornId(string id) => !string.IsNullOrEmpty(id) && (id[0] == '#' || id.IndexOf(':') >= 0);

        /// <summary>
        /// The paths of every object in <paramref name="data"/> whose "id" is a string that
        /// <see cref="IsBornId"/> accepts.
        /// </summary>
        public static List<string> BornRefs(JToken data)
        {
            var refs = new List<string>();
            Walk(data, refs);
            return refs;
        }

        /// <summary>
        /// Sections that belong to the body and are left where the character died.
        /// </summary>
        public static bool LeftOnTheDead(string sectionKey) => sectionKey == "inventory" || sectionKey == "outfit";

        /// <summary>
        /// The section with every part that marks a death cleaned: its 'dead' removed, and its
        /// 'health' too when that is zero or less. A section without such a part comes back as it is.
        /// </summary>
        public static JToken Revived(JToken section)
        {
            if (!(section is JObject parts)) return section;
            JObject copy = null;
            foreach (var p in parts)
            {
                if (!(p.Value is JObject part) || !MarksDeath(part)) continue;
                // The copy is made only at the first death-marked part. An untouched section comes
                // back as the same instance.
                copy ??= (JObject)parts.DeepClone();
                var mine = (JObject)copy[p.Key];
                mine.Remove("dead");
                // Health is removed only when it is a number at or below zero, so 0 or -5 goes and
                // 12 stays.
                if (IsNumber(mine["health"]) && (double)mine["health"] <= 0) mine.Remove("health");
            }
            return copy ?? section;
        }

        /// <summary>
        /// Only a JSON boolean true counts as dead. A string "true" does not.
        /// </summary>
        static bool MarksDeath(JObject part)
            => (part["dead"] is JValue d && d.Type == JTokenType.Boolean && (bool)d) || (IsNumber(part["health"]) && (double)part["health"] <= 0);

        static bool IsNumber(JToken t) => t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float);

        static void Walk(JToken t, List<string> found)
        {
            switch (t)
            {
                case JObject o:
                    // o.Path is the path from the root of o's token tree, in the form "slots[2]".
                    if (o["id"] is JValue v && v.Type == JTokenType.String && IsBornId((string)v)) found.Add(o.Path);
                    // Recurses after the check, so an object inside an object that was already
                    // matched is reported as well.
                    foreach (var p in o) Walk(p.Value, found);
                    break;
                case JArray a:
                    foreach (var e in a) Walk(e, found);
                    break;
            }
        }
    }
}
