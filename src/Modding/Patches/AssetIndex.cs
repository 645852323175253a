using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Patches
{
    /// <summary>What a named piece of the stock game is, per the index shipped with the game.</summary>
    /// <remarks>The index is read once and held by name afterwards.</remarks>
    public static class AssetIndex
    {
        /// <summary>The Resources file - no extension: Resources.Load names it.</summary>
        public const string Resource = "ModAssetIndex";

        // type -> name -> path ("" where the name has no path of its own)
        static Dictionary<string, Dictionary<string, string>> _types;
        static bool _read;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _types = null;
            _read = false;
        }

        /// <summary>True when the index could be read.</summary>
        public static bool Has { get { Read(); return _types != null; } }

        /// <summary>Whether the stock game has a piece of this type and name, and its path when it has one of its own.</summary>
        public static bool Holds(string type, string name, out string path)
        {
            path = null;
            Read();
            if (_types == null || !_types.TryGetValue(type, out var named) || !named.TryGetValue(name, out path)) return false;
            // The name exists but has no path of its own: true is returned with a null path.
            if (path.Length == 0) path = null;
            return true;
        }

        /// <summary>Every type this install holds.</summary>
        public static IEnumerable<string> Types { get { Read(); return _types == null ? Array.Empty<string>() : (IEnumerable<string>)_types.Keys; } }

        public static IEnumerable<string> TypeNames() { Read(); return _types == null ? Array.Empty<string>() : (IEnumerable<string>)_types.Keys; }

        public static IEnumerable<string> Names(string type)
        {
            Read();
            return _types != null && _types.TryGetValue(type, out var named) ? (IEnumerable<string>)named.Keys : Array.Empty<string>();
        }

        public static Dictionary<string, Dictionary<string, string>> Parse(string text)
        {
            // Keys compare by exact characters, so case matters.
            var r = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // Invalid JSON throws here; Read catches it and leaves the index unset.
            var json = JObject.Parse(text);
            // With no "types" object the index is empty but not null, so Has is still true.
            if (!(json["types"] is JObject types)) return r;
            foreach (var type in types.Properties())
            {
                var named = new Dictionary<string, string>(StringComparer.Ordinal);
                if (type.Value is JObject names)
                    foreach (var n in names.Properties())
                        named[n.Name] = n.Value.Type == JTokenType.String ? (string)n.Value : "";
                r[type.Name] = named;
            }
            return r;
        }

        static void Read()
        {
            if (_read) return;
            // Marked read before loading, so a missing or broken index is tried only once per
            // session.
            _read = true;
            var ta = Resources.Load<TextAsset>(Resource);
            if (ta == null) return;
            try { _types = Parse(ta.text); }
            catch (Exception ex) { Debug.LogWarning($"[Mods] {Resource} can't be read - {ex.Message}"); }
            // Its text has been copied into the dictionaries, so the asset can be let go.
            Resources.UnloadAsset(ta);
        }
    }
}
