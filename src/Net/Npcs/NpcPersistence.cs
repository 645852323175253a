using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Net.Npcs
{
    // What the save remembers about one NPC: whether they are alive, where
    // they were, when they died, and any extra parts.
    public sealed class NpcRecord
    {
        public string Key;
        public bool Alive = true;
        public double DiedAt;
        public float X, Y;
        public JObject Parts;

        public JObject ToJson()
        {
            var o = new JObject { ["key"] = Key, ["alive"] = Alive,
                                  ["x"] = System.Math.Round(X, 3), ["y"] = System.Math.Round(Y, 3) };
            // The death time is written only for the dead, and empty parts are left out.
            if (!Alive) o["died"] = DiedAt;
            if (Parts != null && Parts.Count > 0) o["parts"] = Parts;
            return o;
        }

        public static NpcRecord FromJson(JToken t)
        {
            // Returns null when the key is missing, not a string, or empty. Restore counts such
            // records as skipped.
            if (!(t is JObject o) || o["key"] == null || o["key"].Type != JTokenType.String) return null;
            string key = (string)o["key"];
            if (string.IsNullOrEmpty(key)) return null;
            return new NpcRecord
            {
                Key = key,
                Alive = o["alive"] == null || o["alive"].Type != JTokenType.Boolean || (bool)o["alive"],
                DiedAt = o["died"] != null && (o["died"].Type == JTokenType.Float || o["died"].Type == JTokenType.Integer) ? (double)o["died"] : 0,
                X = Num(o["x"]), Y = Num(o["y"]),
                Parts = o["parts"] as JObject
            };
        }

        private static float Num(JToken t) =>
            t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? (float)(double)t : 0f;
    }

    // The saved NPC records: those waiting to be restored and those who died.
    public sealed class NpcBook
    {
        // How long a dead NPC stays dead when they are allowed to return.
        public double ReturnAfterSeconds = 60 * 60;

        // Saved and not restored yet: the scene they stand in has not entered.
        private readonly Dictionary<string, NpcRecord> _pending = new Dictionary<string, NpcRecord>(System.StringComparer.Ordinal);
        // Dead, until they are allowed back.
        private readonly Dictionary<string, NpcRecord> _dead = new Dictionary<string, NpcRecord>(System.StringComparer.Ordinal);

        public int Pending => _pending.Count;
        public int DeadCount => _dead.Count;

        public NpcBook() { }

        public void Died(string key, double now, float x, float y)
        {
            if (string.IsNullOrEmpty(key)) return;
            // A death removes any pending record and replaces an earlier death record for the same
            // key.
            _pending.Remove(key);
            _dead[key] = new NpcRecord
            {
                Key = key, Alive = false, DiedAt = now, X = x, Y = y
            };
        }

        // Whether this NPC is still dead. One allowed to return comes back
        // once ReturnAfterSeconds have passed since the death.
        public bool IsDead(string key, double now, bool returns)
        {
            if (key == null || !_dead.TryGetValue(key, out NpcRecord r)) return false;
            // Checking has a side effect: once the time is up the record is forgotten. Dying at
            // 100 and checking at 3700 returns false. When returns is false, the NPC stays dead.
            if (returns && now - r.DiedAt >= ReturnAfterSeconds)
            {
                _dead.Remove(key);
                return false;
            }
            return true;
        }

        // Whether a pending record carries parts, or the named part. Not taken.
        public bool HasPending(string key, string part = null) =>
            key != null && _pending.TryGetValue(key, out NpcRecord f)
               && f.Parts != null && (part == null || f.Parts[part] != null);

        public NpcRecord Take(string key)
        {
            // A record is handed out once and then removed from pending.
            if (key == null || !_pending.TryGetValue(key, out NpcRecord r)) return null;
            _pending.Remove(key);
            return r;
        }

        public void Keep(NpcRecord r)
        {
            // Dead or keyless records are ignored. Keeping a living record also lifts an earlier
            // death.
            if (r == null || string.IsNullOrEmpty(r.Key) || !r.Alive) return;
            _dead.Remove(r.Key);
            _pending[r.Key] = r;
        }

        // Replaces the book with the saved records. Returns how many were read.
        public int Restore(JToken data, out int skipped)
        {
            // Both lists are emptied before reading, even when the data turns out to be invalid.
            _pending.Clear();
            _dead.Clear();
            skipped = 0;
            if (!(data is JObject o) || !(o["npcs"] is JArray npcs)) return 0;
            int n = 0;
            foreach (JToken t in npcs)
            {
                NpcRecord r = NpcRecord.FromJson(t);
                if (r == null) { skipped++; continue; }
                // When a key repeats, the last record wins, and each repeat still adds to the
                // count.
                if (r.Alive) _pending[r.Key] = r;
                else _dead[r.Key] = r;
                n++;
            }
            return n;
        }

        // v1: { "v":1, "npcs": [record,…] } - keys ascending; live records
        // override the stored ones.
        public JObject Capture(IEnumerable<NpcRecord> live)
        {
            // Ordinal sorting gives the same key order on every save. When a key appears in more
            // than one list, a death record overrides a pending one and a live record overrides
            // both.
            var all = new SortedDictionary<string, NpcRecord>(System.StringComparer.Ordinal);
            foreach (NpcRecord r in _pending.Values) all[r.Key] = r;
            foreach (NpcRecord r in _dead.Values) all[r.Key] = r;
            if (live != null)
            {
                foreach (NpcRecord r in live)
                    if (r != null && !string.IsNullOrEmpty(r.Key)) all[r.Key] = r;
            }
            var npcs = new JArray();
            foreach (NpcRecord r in all.Values) npcs.Add(r.ToJson());
            return new JObject { ["v"] = 1, ["npcs"] = npcs };
        }

        public void Clear()
        {
            _pending.Clear();
            _dead.Clear();
        }
    }

    // Dead members of each herd, keyed by the herd's id.
    public sealed class HerdBook
    {
        private readonly Dictionary<ulong, SortedSet<int>> _dead = new Dictionary<ulong, SortedSet<int>>();

        public int Count
        {
            get { int n = 0; foreach (SortedSet<int> s in _dead.Values) n += s.Count; return n; }
        }

        public void Died(ulong herd, int member)
        {
            // Herd 0 and negative members are ignored.
            if (herd == 0 || member < 0) return;
            if (!_dead.TryGetValue(herd, out SortedSet<int> s)) _dead[herd] = s = new SortedSet<int>();
            s.Add(member);
        }

        public bool IsDead(ulong herd, int member)
        {
            return _dead.TryGetValue(herd, out SortedSet<int> s) && s.Contains(member);
        }

        // v1: { "v":1, "herds": { "<hex>": [member,…] } } - members ascending,
        // herds ascending.
        public JObject Capture()
        {
            var herds = new JObject();
            var ids = new List<ulong>(_dead.Keys);
            ids.Sort();
            foreach (ulong id in ids)
            {
                if (_dead[id].Count == 0) continue;
                // Ids are written as 16 lowercase hex digits, so 255 becomes 00000000000000ff.
                // Herds with no members are left out.
                herds[id.ToString("x16")] = new JArray(_dead[id]);
            }
            return new JObject { ["v"] = 1, ["herds"] = herds };
        }

        public int Restore(JToken data)
        {
            _dead.Clear();
            if (!(data is JObject o) || !(o["herds"] is JObject herds)) return 0;
            int n = 0;
            foreach (var kv in herds)
            {
                // Keys that are not hex are skipped, along with values that are not arrays and
                // entries that are not integers.
                if (!ulong.TryParse(kv.Key, NumberStyles.HexNumber, null, out ulong herd)) continue;
                if (!(kv.Value is JArray a)) continue;
                foreach (JToken t in a)
                {
                    if (t.Type != JTokenType.Integer) continue;
                    Died(herd, (int)t);
                    // Counts every integer entry read, including ones Died ignores and repeats of
                    // the same member.
                    n++;
                }
            }
            return n;
        }

        public void Clear() { _dead.Clear(); }
    }
}
