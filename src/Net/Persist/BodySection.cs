using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UnityEngine;

namespace Net.Persist
{
    /// <summary>
    /// The anchored-body set, generic: a character's own file also carries
    /// the Saving components its prefab marks as body components - the companion and vehicle state
    /// that belongs with the body rather than with the world or the player. New anchorings add only
    /// prefab markup; no code here names a MonoBehaviour.
    /// </summary>
    public sealed class BodySection : IRecordSection
    {
        readonly System.Type[] _types;

        public BodySection(string key, params System.Type[] types)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            _types = types ?? Array.Empty<System.Type>();
        }

        public string Key { get; }

        bool Wanted(MonoBehaviour mb)
        {
            foreach (var t in _types) if (t.IsInstanceOfType(mb)) return true;
            return false;
        }

        public JToken Capture(PlayerMovement body, PlayerSlot who)
        {
            if (body == null) return null;
            var o = new JObject();
            var order = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var mb in body.GetComponents<MonoBehaviour>()) {
                // Only components that are both ISaved and one of the given types; a destroyed or
                // missing component compares equal to null.
                if (mb == null || mb is not ISaved saved || !Wanted(mb)) continue;
                var name = mb.GetType().Name;
                // The counter advances even when the entry is omitted, so a suffix always matches
                // the component's position among those counted here.
                order.TryGetValue(name, out var n);
                order[name] = n + 1;
                var t = saved.Save();
                // null (the marked default: the component added afterwards) omits the entry, and
                // null-as-'no bank yet' reads back the same
                if (t != null && t.Type != JTokenType.Null)
                    o[n == 0 ? name : $"{name}~{n}"] = t;
            }
            // A body with nothing to save contributes no section at all.
            return o.Count > 0 ? o : null;
        }

        public void Restore(PlayerMovement body, PlayerSlot who, JToken data, int phase)
        {
            if (body == null || data is not JObject o) return;
            List<string> failed = null;
            foreach (var kv in o) {
                var name = kv.Key;
                var nth = 0;
                var at = name.LastIndexOf('~');
                // at > 0 keeps a leading '~' as part of the name; a suffix that is not a number
                // leaves the whole key as the name.
                if (at > 0 && int.TryParse(name.Substring(at + 1), out var k)) { nth = k; name = name[..at]; }
                foreach (var mb in body.GetComponents<MonoBehaviour>()) {
                    if (mb == null || mb.GetType().Name != name) continue;
                    if (nth-- > 0) continue;
                    // An entry for another phase or an unmarked type is left alone for this call.
                    if (mb is not ISaved s || (int)s.Phase != phase || !Wanted(mb)) break;
                    try { s.Load(kv.Value); }
                    catch (Exception e) { Debug.LogException(e, body); (failed ??= new()).Add(kv.Key); }
                    break;
                }
            }
            if (failed != null)
                throw new InvalidDataException($"{string.Join(", ", failed)} did not load (phase {phase})");
        }
    }
}
