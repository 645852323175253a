using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Net.Replication;
using Net.Wire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Saving;
using UnityEngine;

namespace Net.Fixtures
{
    /// <summary>
    /// Section <c>"fixtures"</c>: the dynamic state of the world's fixtures — lock engaged, door open.
    /// Up to 65,535 entries travel in a join snapshot.
    /// </summary>
    public sealed class FixtureTable : IFixtures
    {
        // ---- host side -----------------------------------------------------------------

        const string Section = "fixtures";
        /// <summary>
        /// Cap on entries in a join snapshot. ReadJoin rejects any count above the same figure, so
        /// the two must change together.
        /// </summary>
        const int Most = 65535;

        /// <summary>
        /// The current table. It is null while no role is held.
        /// </summary>
        private static FixtureTable _table;
        /// <summary>
        /// The last match-world table. Saves still read it after the role drops to None.
        /// </summary>
        private static FixtureTable _lastWorld;
        /// <summary>
        /// Save rows restored while no table existed. The next world table adopts them.
        /// </summary>
        private static readonly Dictionary<WorldKey, Entry> Restored = new();

        // Dictionary, not SortedDictionary: WorldKeys are well mixed and full sorted order is never
        // read or printed -- only joins (one not-found per new fixture against up to 65,535 keys) and
        // the save descriptor iterate, and neither wants an order.
        private readonly bool _world; // a match's world — else a session scene's
        private readonly Dictionary<WorldKey, Entry> _known = new();

        // The fixtures alive on this peer, for Apply. Identity-sensitive at teardown:
        // a re-opened match may have rebuilt a fixture under the same key before the old scene's
        // objects are destroyed.
        private readonly Dictionary<WorldKey, INetFixture> _live = new();

        /// <summary>The registered fixture with this key, or null — Apply's question. O(1).</summary>
        public static INetFixture Live(WorldKey key) => _table != null && _table._live.TryGetValue(key, out var f) ? f : null;

        // ---- bootstrap -------------------------------------------------------------

        private FixtureTable(bool world) { _world = world; }

        /// <summary>Entries known.</summary>
        public static int KnownCount => _table?._known.Count ?? 0;

        /// <summary>
        /// Unsubscribing first keeps exactly one handler if Boot runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]        private static void Boot()
        {
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
            NetEvents.On(52, OnHeard);
            JoinState.Write(Section, WriteJoin);
            JoinState.Read(Section, ReadJoin);
            Stores.Register(new Store());
        }

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so statics are cleared before Boot
        /// registers again. Without this, an editor session with domain reload off would keep the
        /// old tables.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]        private static void ResetStatics()
        {
            _table = null;
            _lastWorld = null;
            Restored.Clear();
        }

        private static void RoleChanged(Role role)
        {
            // Role.Offline drops the table. Every other role builds one, and every role except Client
            // gets a world table.
            _table = role == Role.Offline ? null : new FixtureTable(role != Role.Client);
            if (_table is { _world: true })
            {
                // Restored fixtures adopt once the world's fixtures register; addressed by key, not by
                // (scene, siblingIndex) — which is unstable across builds.
                foreach (var kv in Restored)
                {
                    // A restored row overwrites any entry already known under the same key.
                    _table._known[kv.Key] = kv.Value;
                }
                // Cleared so a later world table cannot adopt the same rows a second time.
                Restored.Clear();
                _lastWorld = _table;
            }
            // Setting Impl re-registers every kept fixture with this table, which applies the
            // adopted rows to the fixtures already alive.
            Fixtures.Impl = _table;
        }

        // ---- IFixtures -------------------------------------------------------------

        /// <summary>New fixture — or scene reloaded / zone re-streamed (the object is rebuilt, the key
        /// is not): adopt the known record if there is one.</summary>
        public void Register(INetFixture f)
        {
            var key = f.Key;
            // Keyless fixtures are never tracked or applied.
            if (key.IsNone) return;
            _live[key] = f;
            if (_known.TryGetValue(key, out var e)) Put(f, e);
        }

        public void Unregister(INetFixture f)
        {
            var key = f.Key;
            // Identity guard: a rebuilt fixture with the same key has already
            // registered; the dead one's teardown must not evict it.
            if (_live.TryGetValue(key, out var e) && ReferenceEquals(e, f)) _live.Remove(key);
        }

        /// <summary>A user-facing change happened (called by the fixtures' shims from their mutating methods).
        /// No-op unless a match world is up.</summary>
        public void Changed(INetFixture f)
        {
            var key = f.Key;
            // Only a world table records and broadcasts. On a client table a local change is
            // neither known nor sent.
            if (!_world || key.IsNone) return;
            var e = Capture(f);
            _known[key] = e;
            var w = BitWriter.Rent();
            Write(w, key, e);
            // Event 52 is the one OnHeard reads, with the entry layout of Write.
            NetEvents.ToAll(52, w);
            w.Return();
        }

        // ---- lookup ----------------------------------------------------------------

        public bool TryGet(WorldKey key, out ushort flags, out byte extra)
        {
            // On a miss, e is the default entry, so flags and extra come out zero.
            var found = _known.TryGetValue(key, out var e);
            flags = e.flags;
            extra = e.extra;
            return found;
        }

        // ---- helpers ---------------------------------------------------------------

        private static Entry Capture(INetFixture f) => new()
        {
            kind = f.Kind,
            flags = f.Capture(),
            extra = f is INetFixtureExtra x ? x.CaptureExtra() : (byte)0,
        };

        private static void Put(INetFixture f, Entry e)
        {
            var c = Capture(f);
            // Apply runs only when the live state differs, so re-registering a fixture already in
            // the known state leaves it untouched.
            if (c.flags != e.flags || c.extra != e.extra) f.Apply(e.flags, e.extra);
        }

        private void Know(WorldKey key, Entry e)
        {
            _known[key] = e;
            if (_live.TryGetValue(key, out var f) && f != null) Put(f, e);
        }

        private static void Write(BitWriter w, WorldKey key, Entry e)
        {
            // Wire layout per entry: 64-bit key, kind byte, 16-bit flags, extra byte. Read must
            // take them in this order.
            w.U64(key.Value);
            w.U8((byte)e.kind);
            w.U16(e.flags);
            w.U8(e.extra);
        }

        private static WorldKey Read(ref BitReader r, out Entry e)
        {
            var key = new WorldKey(r.U64());
            e = new Entry { kind = (FixtureKind)r.U8(), flags = r.U16(), extra = r.U8() };
            return key;
        }

        private static void OnHeard(uint tick, ref BitReader r)
        {
            var key = Read(ref r, out var e);
            // Only a non-world table adopts a broadcast, since the world table already holds what
            // it sent. With no table the entry is read and dropped.
            if (_table is { _world: false }) _table.Know(key, e);
        }

        // ---- join snapshot ---------------------------------------------------------

        // Nothing known -> the writer returns false. Past Most entries the rest are left out; the joiner
        // converges from the host's next Changed per fixture.
        private static bool WriteJoin(PlayerSlot who, BitWriter data)
        {
            if (_table == null || _table._known.Count == 0) return false;
            // Clipped to the cap. For example, 70,000 known gives 65,535 written, and the rest
            // catch up on that fixture's next Changed.
            var n = Mathf.Min(Most, _table._known.Count);
            data.VarU((uint)n);
            foreach (var kv in _table._known)
            {
                // Stops after exactly the count written in the header, so the reader stays
                // aligned.
                if (n-- <= 0) break;
                Write(data, kv.Key, kv.Value);
            }
            return true;
        }

        private static void ReadJoin(ref BitReader data)
        {
            uint n = data.VarU();
            // A count above the cap drops the whole section without reading any entry.
            if (n > 65535) return;
            for (int i = 0; i < n; i++)
            {
                var key = Read(ref data, out var e);
                // With no table, entries are still read through but dropped.
                _table?.Know(key, e);
            }
        }

        // ---- save section ----------------------------------------------------------

        // Only locks are saved: their state isn't re-creatable on its own.
        private static bool Kept(FixtureKind kind) => kind == FixtureKind.Lock;

        private struct Entry { public FixtureKind kind; public ushort flags; public byte extra; }

        private sealed class Store : IStoreSection
        {
            public string Key => Section;

            /// <summary>
            /// Source order: the live world table, then the last world table, then rows restored
            /// and not yet adopted.
            /// </summary>
            public JToken Capture()
            {
                // World wins; else the last world table, else what was restored and not yet adopted.
                var src = (_table is { _world: true } ? _table : _lastWorld)?._known
                          ?? (IEnumerable<KeyValuePair<WorldKey, Entry>>)Restored;
                var arr = new JArray();
                foreach (var kv in src)
                {
                    if (!Kept(kv.Value.kind)) continue;
                    // Row layout: the key as 16 hex digits, then kind, flags and extra as
                    // integers. Restore parses the key back with HexNumber.
                    arr.Add(new JArray(kv.Key.Value.ToString("x16"), (int)kv.Value.kind, (int)kv.Value.flags, (int)kv.Value.extra));
                }
                return arr;
            }

            public void Restore(JToken data, int phase)
            {
                // Acts only in the CoresRestored phase. A client table ignores saves. With no
                // table, rows wait in Restored.
                if ((SectionPhase)phase != SectionPhase.CoresRestored || data is not JArray arr || _table is { _world: false }) return;
                var t = _table;
                if (t == null) _lastWorld = null;
                foreach (var tok in arr)
                {
                    // A malformed row is skipped on its own, and the rest of the section still
                    // loads.
                    if (tok is not JArray row || row.Count < 4) continue;
                    if (!ulong.TryParse((string)row[0], System.Globalization.NumberStyles.HexNumber, null, out var key)) continue;
                    var e = new Entry { kind = (FixtureKind)(byte)(int)row[1], flags = (ushort)(int)row[2], extra = (byte)(int)row[3] };
                    // Rows for kinds that Kept excludes are dropped, matching what Capture writes.
                    if (!Kept(e.kind) || key == 0) continue;
                    var wk = new WorldKey(key);
                    // No table yet: held until a world table is built and adopts them.
                    if (t == null) Restored[wk] = e;
                    else { t._known[wk] = e; if (t._live.TryGetValue(wk, out var f) && f != null) Put(f, e); }
                }
            }
        }
    }

    /// <summary>
    /// The fixture layer's entry point: a tiny Fixtures.Impl seam, set only while a table is built,
    /// so the call sites pay a null-check in single player.
    /// </summary>
    public static class Fixtures
    {
        // The fixtures held for the next table, compared by identity.
        private sealed class Same : IEqualityComparer<INetFixture>
        {
            /// <summary>
            /// Identity comparison keeps two distinct fixture objects apart even when their own
            /// Equals calls them equal.
            /// </summary>
            public bool Equals(INetFixture a, INetFixture b) => ReferenceEquals(a, b);
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, so hashing agrees
            /// with the reference comparison.
            /// </summary>
            public int GetHashCode(INetFixture f) => RuntimeHelpers.GetHashCode(f);
        }
        private static readonly HashSet<INetFixture> Kept = new(new Same());

        private static IFixtures _impl;
        /// <summary>
        /// Iterates a copy so Kept can change during the Register callbacks without breaking the
        /// enumeration.
        /// </summary>
        public static IFixtures Impl { get => _impl; set { _impl = value; if (value != null) foreach (var f in new List<INetFixture>(Kept)) value.Register(f); } }
        public static int KeptCount => Kept.Count;
        /// <summary>
        /// A fixture is held only when a table exists, the session is online, or RetireScenePlayers
        /// is set. In other cases it is not kept at all.
        /// </summary>
        public static void Register(INetFixture f) { if (f != null && (_impl != null || Authority.Online || Player.PlayerMovement.RetireScenePlayers)){ Kept.Add(f); _impl?.Register(f); } }
        public static void Unregister(INetFixture f) { if (f == null) return; if (Kept.Count > 0) Kept.Remove(f); _impl?.Unregister(f); }
        public static void Changed(INetFixture f) => _impl?.Changed(f);

        /// <summary>A fixture's wire state by key. False/zero before a table is built or for an
        /// unknown key.</summary>
        public static bool TryGet(WorldKey key, out ushort flags, out byte extra)
        {
            if (_impl != null) return _impl.TryGet(key, out flags, out extra);
            flags = 0; extra = 0; return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]        private static void ResetStatics() { _impl = null; Kept.Clear(); }
    }
}
