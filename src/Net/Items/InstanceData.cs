using System.Collections.Generic;
using Net.Wire;
using Newtonsoft.Json.Linq;
using RP.Items;

namespace Net.Items
{
    /// One shared (or writable) item-instance payload. `Type` is the
    /// instance-type key; only that type interprets `Data`.
    public sealed class InstanceData
    {
        public string Type = "";
        public ushort Version = 1;
        public InstanceKind Kind;
        /// <summary>
        /// Copy clones this array, so copies never share bytes with the original.
        /// </summary>
        public byte[] Data = System.Array.Empty<byte>();

        public InstanceData Copy() => new InstanceData
        {
            Type = Type, Kind = Kind, Version = Version, Data = (byte[])Data.Clone()
        };

        public bool SameAs(InstanceData o) =>
            o != null && o.Type == Type && o.Kind == Kind && o.Version == Version && Bytes.Equal(o.Data, Data);
    }

    public static class Bytes
    {
        public static bool Equal(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    /// Shared and private item instances in one table.
    ///
    /// Shared instances are content-addressed: equal payloads intern to one id.
    /// Private (unique) instances are distinct versioned identities.
    ///
    /// Ids are allocated from disjoint ranges: shared ids have bit 31 set,
    /// unique ids are clear, and 0 is none.
    public sealed class InstanceTable
    {
        /// <summary>
        /// Example: unique 5 is 0x0000_0005, shared 5 is 0x8000_0005.
        /// </summary>
        public const uint SharedBit = 0x8000_0000;
        public const int MaxData = 4096;

        public event System.Action<InstanceId, InstanceData> Changed;

        /// Data of one instance. Read-only view of the current version.
        public bool TryGet(InstanceId id, out InstanceData data)
        {
            if (id.IsNone) { data = null; return false; }
            // The returned object is the stored one, so a later Rewrite or Put shows through it.
            return _byId.TryGetValue(id.Value, out data);
        }

        /// True if any instance with this id exists.
        public bool Has(InstanceId id) => !id.IsNone && _byId.ContainsKey(id.Value);

        public static bool IsShared(InstanceId id) => (id.Value & SharedBit) != 0;
        public static bool IsUnique(InstanceId id) => id.Value != 0 && (id.Value & SharedBit) == 0;

        public int Count => _byId.Count;

        /// Allocation cursors. The allocators skip ids already present.
        public uint NextUnique => _nextUnique;
        public uint NextShared => _nextShared;

        // ------------------------------------------------------------
        // Shared (tag) instances

        /// Content-address a tag payload: byte-equal payloads of the same type
        /// and kind intern to one id.
        public InstanceId Intern(string type, InstanceKind kind, byte[] data)
        {
            // Unlike Create, an empty payload is refused here.
            if (string.IsNullOrEmpty(type) || data == null || data.Length == 0 || data.Length > MaxData ||
                kind == InstanceKind.None) return InstanceId.None;
            // The hash only narrows the search. Entries are compared byte by byte, so colliding
            // payloads keep separate ids.
            ulong h = Hash(type, kind, data);
            if (_shared.TryGetValue(h, out var ids))
                foreach (uint i in ids)
                    if (_byId.TryGetValue(i, out var d) && d.Type == type && d.Kind == kind &&
                        Bytes.Equal(d.Data, data))
                        return new InstanceId(i);
            uint id;
            // Shared ids skip values already present.
            for (id = SharedBit | _nextShared; _byId.ContainsKey(id);)
                id = SharedBit | (++_nextShared);
            _nextShared++;                                    // wrap back to the start of the shared range
            // Example: a cursor of 0x7FFF_FFFF yields id 0xFFFF_FFFF, after which the cursor
            // reaches bit 31 and wraps to 1.
            if ((_nextShared & SharedBit) != 0) _nextShared = 1;
            // The payload is cloned, so the caller's array can change without moving the content
            // address.
            var v1 = new InstanceData { Type = type, Kind = kind, Version = 1, Data = (byte[])data.Clone() };
            Keep(id, v1);
            return new InstanceId(id);
        }

        // ------------------------------------------------------------
        // Unique (instanced) instances

        /// Allocate a new private instance. Many may share the same type and
        /// bytes because they are distinct versioned identities, not
        /// content-interned.
        public InstanceId Create(string type, InstanceKind kind, byte[] data)
        {
            // A null payload is allowed and stored as empty.
            if (string.IsNullOrEmpty(type) || kind == InstanceKind.None || data != null && data.Length > MaxData)
                return InstanceId.None;
            // Skip 0, the shared range, and any instance that already uses this ID.
            uint id = _nextUnique;
            // A cursor at 0 or inside the shared range restarts at 1, and ids already taken are
            // stepped over.
            for (; id == 0 || (id & SharedBit) != 0 || _byId.ContainsKey(id);
                 id = id == 0 || (id & SharedBit) != 0 ? 1 : id + 1) { }
            // After id 0x7FFF_FFFF the cursor becomes 0x8000_0000, which the next Create turns
            // back into 1.
            _nextUnique = id + 1;
            var d = new InstanceData { Type = type, Kind = kind, Version = 1,
                Data = data != null ? (byte[])data.Clone() : System.Array.Empty<byte>() };
            Keep(id, d);
            return new InstanceId(id);
        }

        /// Rewrite a unique instance's content and bump its version.
        /// Identity survives, content does not.
        public bool Rewrite(InstanceId id, byte[] data)
        {
            if (!IsUnique(id) || !_byId.TryGetValue(id.Value, out var d) || data == null || data.Length > MaxData)
                return false;
            d.Data = (byte[])data.Clone();
            // Versions run from 1 to 65535 and wrap to 1, never to 0.
            d.Version = (ushort)(d.Version == ushort.MaxValue ? 1 : d.Version + 1);
            // Unique entries are not in _shared, so changing their bytes needs no rehash.
            Raise(id, d);
            return true;
        }

        /// Store an instance under the id it arrived with.
        /// Returns `id` itself when it's honoured, or a fresh id when the id
        /// already holds different content.
        ///
        /// For shared ids: a colliding id with the same type/kind/bytes keeps that
        /// exact address. For unique ids, an existing entry at the id is updated
        /// when type and kind match the incoming data — otherwise a new unique
        /// id is allocated (`Create`).
        public InstanceId Put(InstanceId id, InstanceData data)
        {
            if (data == null || string.IsNullOrEmpty(data.Type) || data.Kind == InstanceKind.None ||
                data.Data == null || data.Data.Length > MaxData) return InstanceId.None;
            // No id: Tag payloads are interned, and every other kind gets a fresh unique id.
            if (id.IsNone) { return IsSharedData(data) ? Intern(data.Type, data.Kind, data.Data) : Create(data.Type, data.Kind, data.Data); }
            if (_byId.TryGetValue(id.Value, out var existing))
            {
                // Same content at the same id keeps it, shared or unique, and raises no Changed.
                if (existing.Type == data.Type && existing.Kind == data.Kind && Bytes.Equal(existing.Data, data.Data)) return id;
                // A unique id keeps its identity and takes the incoming bytes and version.
                if (IsUnique(id) && existing.Type == data.Type && existing.Kind == data.Kind)
                { existing.Data = (byte[])data.Data.Clone(); existing.Version = data.Version; Raise(id, existing); return id; }
                // Callers must use the returned id, because here it differs from the one passed
                // in.
                return IsShared(id) ? Intern(data.Type, data.Kind, data.Data) : Create(data.Type, data.Kind, data.Data);
            }
            if (IsShared(id))
            {
                // A shared id is content-addressed first: if the payload is already held under
                // another id, that id is returned instead of the one that arrived.
                var found = Find(data.Type, data.Kind, data.Data);
                if (!found.IsNone) return found;
                // The cursor moves past a stored shared id, so later allocations start above it.
                uint low = id.Value & ~SharedBit; if (low >= _nextShared) _nextShared = low + 1;
            }
            else if (id.Value >= _nextUnique) _nextUnique = id.Value + 1;
            // Version 0 is stored as 1.
            Keep(id.Value, new InstanceData { Type = data.Type, Kind = data.Kind,
                Version = data.Version == 0 ? (ushort)1 : data.Version, Data = (byte[])data.Data.Clone() });
            return id;
        }

        /// <summary>
        /// Only the kind decides sharing here; the id bit is not consulted.
        /// </summary>
        static bool IsSharedData(InstanceData d) => d.Kind == InstanceKind.Tag;

        public InstanceId Find(string type, InstanceKind kind, byte[] data)
        {
            if (string.IsNullOrEmpty(type) || data == null) return InstanceId.None;
            if (_shared.TryGetValue(Hash(type, kind, data), out var ids))
                foreach (uint i in ids)
                    if (_byId.TryGetValue(i, out var d) && d.Type == type && d.Kind == kind &&
                        Bytes.Equal(d.Data, data))
                        return new InstanceId(i);
            return InstanceId.None;
        }

        /// <summary>
        /// Both cursors restart at 1, because 0 is none.
        /// </summary>
        public void Clear() { _byId.Clear(); _shared.Clear(); _nextUnique = 1; _nextShared = 1; }

        /// Drops only shared ids `used` does not claim as live; never unique.
        /// Returns how many were removed.
        public int DropUnusedShared(System.Func<InstanceId, bool> used)
        {
            List<uint> stale = null;
            // Ids are gathered first because _byId cannot change while it is enumerated.
            foreach (var kv in _byId)
                if ((kv.Key & SharedBit) != 0 && !used(new InstanceId(kv.Key)))
                    (stale ?? (stale = new List<uint>())).Add(kv.Key);
            if (stale == null) return 0;
            foreach (uint id in stale)
            {
                var d = _byId[id];
                // Removal raises no Changed event.
                _byId.Remove(id);
                // Rehashing the stored bytes finds the right bucket because the table never
                // changes a shared entry's bytes after Keep.
                ulong h = Hash(d.Type, d.Kind, d.Data);
                if (_shared.TryGetValue(h, out var ids))
                {
                    ids.Remove(id);
                    if (ids.Count == 0) _shared.Remove(h);
                }
            }
            return stale.Count;
        }

        /// Every instance in the table.
        public IEnumerable<KeyValuePair<InstanceId, InstanceData>> All()
        {
            foreach (var kv in _byId) yield return new KeyValuePair<InstanceId, InstanceData>(new InstanceId(kv.Key), kv.Value);
        }

        void Raise(InstanceId id, InstanceData d)
        {
            // A failing listener must not abort the caller.
            try { Changed?.Invoke(id, d); }
            catch (System.Exception e) { UnityEngine.Debug.LogError("[items] instance listener failed: " + e); }
        }
        void Keep(uint id, InstanceData d)
        {
            _byId[id] = d;
            if (IsShared(new InstanceId(id)))
            {
                ulong h = Hash(d.Type, d.Kind, d.Data);
                if (!_shared.TryGetValue(h, out var ids)) _shared[h] = ids = new List<uint>(1);
                ids.Add(id);
            }
            Raise(new InstanceId(id), d);
        }
        static ulong Hash(string type, InstanceKind kind, byte[] data)
            => (Fnv.Hash64(type) ^ (byte)kind) * 0x100000001b3UL ^ Fnv.Hash64(data, 0, data.Length) * 31;

        // -- save shape --------------------------------------------

        public JObject Capture()
        {
            // Deterministic order: snapshot bytes must not depend on Dictionary
            // internal layout.
            var ids = new List<uint>(_byId.Keys);
            ids.Sort();
            var all = new JArray();
            foreach (uint k in ids) all.Add(Entry(new InstanceId(k), _byId[k]));
            return new JObject { ["v"] = 1, ["next"] = _nextUnique, ["nextShared"] = _nextShared, ["all"] = all };
        }

        // One instance as JSON. `id` is written only when it is not none.
        public static JObject Entry(InstanceId id, InstanceData d)
        {
            var o = new JObject
            {
                ["t"] = d.Type, ["k"] = (int)d.Kind,
                ["d"] = System.Convert.ToBase64String(d.Data ?? System.Array.Empty<byte>())
            };
            // Defaults are omitted; ReadEntry restores id none and version 1.
            if (!id.IsNone) o["id"] = id.Value;
            if (d.Version != 1) o["ver"] = d.Version;
            return o;
        }

        /// Inverse of `Entry`. Null if the entry is structurally wrong.
        public static InstanceData ReadEntry(JToken t, out InstanceId id)
        {
            id = InstanceId.None;
            if (!(t is JObject o)) return null;
            try
            {
                string type = (string)o["t"];
                // Kind is cut to a byte, so 256 reads as None and is rejected.
                var kind = (InstanceKind)(byte)(int)(o["k"] ?? 0);
                // A missing payload reads as empty, which passes the checks.
                byte[] data = System.Convert.FromBase64String((string)o["d"] ?? "");
                if (string.IsNullOrEmpty(type) || kind == InstanceKind.None || data.Length > MaxData) return null;
                id = new InstanceId((uint?)o["id"] ?? 0);
                return new InstanceData { Type = type, Kind = kind, Version = (ushort?)o["ver"] ?? 1, Data = data };
            }
            catch (System.FormatException) { return null; }
            catch (System.ArgumentException) { return null; }
        }

        /// Restore a saved table. Both cursors take the higher of the saved and
        /// the live value.
        public void Restore(JToken data)
        {
            if (!(data is JObject o)) return;
            if (o["all"] is JArray all)
                foreach (var t in all)
                {
                    var d = ReadEntry(t, out var id);
                    // Restore merges into what the table already holds; it does not clear first.
                    if (d != null) Put(id, d);
                }
            uint nu = (uint?)o["next"] ?? 1, ns = (uint?)o["nextShared"] ?? 1;
            // Applied after the entries: Put has already moved the cursors past every restored id,
            // and a saved cursor can only raise them further. A value with bit 31 set is ignored.
            if (nu > _nextUnique && (nu & SharedBit) == 0) _nextUnique = nu;
            if (ns > _nextShared && (ns & SharedBit) == 0) _nextShared = ns;
        }

        // -- wire -------------------------------------------------------------

        /// Wire shape of one instance.
        public static void Write(BitWriter w, InstanceId id, ContentId type, InstanceData d)
        {
            w.VarU(id.Value);
            // Only the ContentId goes on the wire, not the Type string.
            w.U16(type.Value);
            w.U8((byte)d.Kind); w.U16(d.Version);
            var b = d.Data ?? System.Array.Empty<byte>();
            w.VarU((uint)b.Length); w.Bytes(b, 0, b.Length);
        }

        /// Inverse of `Write`. Throws `WireException` on a bad shape.
        public static InstanceData Read(ref BitReader r, out InstanceId id, out ContentId type)
        {
            id = new InstanceId(r.VarU());
            type = new ContentId(r.U16());
            var kind = (InstanceKind)r.U8();
            ushort ver = r.U16();
            uint len = r.VarU();
            // Checked before allocating, so one instance costs at most MaxData bytes.
            if (id.IsNone || kind == InstanceKind.None || (byte)kind > 3 || len > MaxData)
                throw new WireException("Bad instance " + id.Value);
            var b = new byte[len]; r.Bytes(b, 0, (int)len);
            // Type is left empty. The caller must set it from `type` before Put, which refuses an
            // empty Type.
            return new InstanceData { Kind = kind, Version = ver, Data = b };
        }

        // Private ids come first (low half); shared ids carry bit 31.
        uint _nextUnique = 1;
        uint _nextShared = 1;
        readonly Dictionary<uint, InstanceData> _byId = new Dictionary<uint, InstanceData>();
        readonly Dictionary<ulong, List<uint>> _shared = new Dictionary<ulong, List<uint>>();
    }
}
