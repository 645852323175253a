using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>
    /// Drives replication on the client, given a <see cref="Net.Wire.SessionClient"/> that is
    /// already <see cref="Net.Wire.SessionPhase.Ready"/>. Once per frame (<see cref="Frame"/>)
    /// it reads arrived snapshots, interpolates every remote entity to a render tick, and
    /// applies the result through an <see cref="IEntitySink"/>. It also reassembles chunk
    /// records into <see cref="JoinAssembler"/>, routes event records to their handlers, and
    /// uplinks the owner acknowledgement state plus requests peeked entities.
    ///
    /// Instead of wall-clock delay it follows the server tick the session's clock already
    /// tracks. Remote entities run on render = server tick - delay; the owner's own body is
    /// never positioned here.
    ///
    /// Records read straight out of the received buffer; owned bytes are copied out only
    /// when the ordering buffers hold one, into pooled arrays.
    /// </summary>
    public sealed class ClientReplication
    {
        readonly Net.Wire.SessionClient _session;
        readonly IEntitySink _sink;
        readonly ReplicationSettings _settings;

        Net.Wire.ReplicationClient _repl;

        readonly JoinAssembler _join;

        // coalesces repeated peek requests for one target on its own timer; expired
        // entries are removed in a batch every ten seconds so the table stays small
        readonly Dictionary<Net.Wire.TargetRef, double> _peeks = new Dictionary<Net.Wire.TargetRef, double>();
        readonly List<Net.Wire.TargetRef> _peekScratch = new List<Net.Wire.TargetRef>();
        double _nextPeekPrune;

        // engine state -------------------------------------------------------
        Net.Wire.NetId _ownBody;
        bool _bodyCame;
        bool _joined;
        int _snapsSinceBody;
        double _serverNow;
        double _render;
        bool _hasRender;
        bool _disposed;
        bool _warnedCorrupt;

        // change detection for the two feedback blocks
        ushort _lastHeaderSeq;
        bool _hasHeader;
        Net.Wire.Correction _lastCorrection;
        bool _hasCorrection;

        readonly Action<Net.Wire.BitReader> _onSnapshot;
        readonly Action<uint, Net.Wire.BitReader> _onSpawn;
        readonly Action<uint, Net.Wire.BitReader> _onDespawn;
        readonly Action<uint, Net.Wire.BitReader> _onAppearance;
        readonly Action<uint, Net.Wire.BitReader> _onEvent;
        readonly Action<uint, Net.Wire.BitReader> _onReply;
        readonly Action<uint, Net.Wire.BitReader> _onYourBody;
        readonly Action<uint, Net.Wire.BitReader> _onOwns;
        readonly Action<uint, Net.Wire.BitReader> _onChunk;

        public event Action<Net.Wire.Correction> Corrected;
        public event Action<Net.Wire.OwnVitals> Vitals;
        public event Action<Net.Wire.NetId, bool> OwnBodyArrived;
        public event Action Joined;
        public event Action<byte, ushort, Deny> Reverted;

        // ordering buffers ---------------------------------------------------
        readonly Net.Wire.BytePool _pool = new Net.Wire.BytePool();
        readonly List<Buffered> _snaps = new List<Buffered>(8);
        readonly List<Op> _ops = new List<Op>(64);
        readonly Dictionary<uint, int> _opsOf = new Dictionary<uint, int>(64);
        readonly HashSet<uint> _queuedSpawn = new HashSet<uint>();
        readonly List<Held> _events = new List<Held>(32);
        readonly HashSet<uint> _blocked = new HashSet<uint>();

        // shown set (dense array + id -> index)
        readonly List<uint> _shown = new List<uint>(256);
        readonly Dictionary<uint, int> _shownAt = new Dictionary<uint, int>(256);
        readonly HashSet<uint> _owned = new HashSet<uint>();

        readonly NetEventHandler[] _handlers = new NetEventHandler[256];
        readonly bool[] _atRender = new bool[256];

        readonly Net.Wire.Ledger _ledger = new Net.Wire.Ledger();
        readonly Dictionary<ushort, ReplyHandler> _done = new Dictionary<ushort, ReplyHandler>();

        // uplink -------------------------------------------------------------
        readonly Net.Wire.OwnerStatePacket _ack = new Net.Wire.OwnerStatePacket();
        readonly Net.Wire.BitWriter _ackWriter = new Net.Wire.BitWriter(64);
        readonly Net.Wire.BitWriter _reqWriter = new Net.Wire.BitWriter(512);
        readonly Net.Wire.BitWriter _args = new Net.Wire.BitWriter(64);
        /// <summary>
        /// Negative infinity lets the first ack go out without waiting for the quiet window or a
        /// slot.
        /// </summary>
        double _lastBodyUplink = double.NegativeInfinity;
        double _nextAck = double.NegativeInfinity;

        public ClientReplication(Net.Wire.SessionClient session, IEntitySink sink,
                                 ReplicationSettings settings = null)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
            _settings = settings ?? new ReplicationSettings();
            _join = new JoinAssembler(_pool);

            // member delegates are created once
            _onSnapshot = OnSnapshot;
            _onSpawn = OnSpawn;
            _onDespawn = OnDespawn;
            _onAppearance = OnAppearance;
            _onEvent = OnEvent;
            _onReply = OnReply;
            _onYourBody = OnYourBody;
            _onOwns = OnOwns;
            _onChunk = OnChunk;
            _session.Route(Net.Wire.Msg.Snapshot, _onSnapshot);
            _session.OnRecord(Net.Wire.Rec.Spawn, _onSpawn);
            _session.OnRecord(Net.Wire.Rec.Despawn, _onDespawn);
            _session.OnRecord(Net.Wire.Rec.Appearance, _onAppearance);
            _session.OnRecord(Net.Wire.Rec.Event, _onEvent);
            _session.OnRecord(Net.Wire.Rec.Reply, _onReply);
            _session.OnRecord(Net.Wire.Rec.YourBody, _onYourBody);
            _session.OnRecord(Net.Wire.Rec.Owns, _onOwns);
            _session.OnRecord(Net.Wire.Rec.JoinChunk, _onChunk);

            _ledger.Reverted += OnReverted;
        }

        public Net.Wire.SessionClient Session => _session;

        /// <summary>
        /// The reading core. It is created on first use rather than by the constructor: the
        /// rate it is built at comes from the session, which is not connected yet.
        /// </summary>
        public Net.Wire.ReplicationClient Core
        {
            get
            {
                if (_repl == null)
                {
                    // The session's tick rate is pushed into the settings before the core is built
                    // from them.
                    _settings.SynchronizeTickRate(_session.Clock.TickHz);
                    _repl = new Net.Wire.ReplicationClient(_settings.Wire);
                }

                return _repl;
            }
        }

        public ReplicationSettings Settings => _settings;

        /// <summary>True once the reading core has been created.</summary>
        public bool HasCore => _repl != null;
        public Net.Wire.Ledger Ledger => _ledger;
        public JoinAssembler JoinSections => _join;

        /// <summary>The local body's id once the server has announced it, else none.</summary>
        public Net.Wire.NetId OwnBodyId => _ownBody;

        public double ServerTickNow => _serverNow;
        public double RenderTick => _render;
        public bool IsJoined => _joined;

        public int ShownCount => _shown.Count;
        public bool IsShown(Net.Wire.NetId id) => _shownAt.ContainsKey(id.Value);
        public bool IsOwned(Net.Wire.NetId id) => _owned.Contains(id.Value);

        public int QueuedOps => _ops.Count;
        public int HeldEvents => _events.Count;

        // ---------------------------------------------------------------------
        // counters (diagnostics only)

        public long Snapshots { get; private set; }
        public long CorruptSnapshots { get; private set; }
        public long DroppedEvents { get; private set; }
        public long UnhandledEvents { get; private set; }
        public long FailedSpawns { get; private set; }
        public long AckStates { get; private set; }
        public long EarlyComebacks { get; private set; }

        // ---------------------------------------------------------------------
        // lifecycle

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            // Null handlers unhook this instance from the session.
            _session.Route(Net.Wire.Msg.Snapshot, null);
            _session.OnRecord(Net.Wire.Rec.Spawn, null);
            _session.OnRecord(Net.Wire.Rec.Despawn, null);
            _session.OnRecord(Net.Wire.Rec.Appearance, null);
            _session.OnRecord(Net.Wire.Rec.Event, null);
            _session.OnRecord(Net.Wire.Rec.Reply, null);
            _session.OnRecord(Net.Wire.Rec.YourBody, null);
            _session.OnRecord(Net.Wire.Rec.Owns, null);
            _session.OnRecord(Net.Wire.Rec.JoinChunk, null);

            _ledger.Abandon();
            _ledger.Reverted -= OnReverted;
            _done.Clear();
            _join.Clear();

            // Every buffer still held in the ordering queues goes back to the pool.
            foreach (Buffered b in _snaps)
                _pool.Return(b.Data);
            foreach (Op op in _ops)
                _pool.Return(op.Data);
            foreach (Held h in _events)
                _pool.Return(h.Data);
            _snaps.Clear();
            _ops.Clear();
            _opsOf.Clear();
            _events.Clear();
        }

        /// <summary>
        /// Despawns every entity the engine has shown, including the local body.
        /// </summary>
        public void DespawnAll(byte reason)
        {
            // reverse order: Unshow swap-removes, so walking down keeps every unvisited
            // entry at its index without copying the ids into a snapshot
            for (int i = _shown.Count - 1; i >= 0; i--)
                Unshow(_shown[i], reason);

            // The own body is not in the shown set (YourBody unshows its id and OnSpawn ignores
            // it), so it is despawned separately.
            if (!_ownBody.IsNone)
                Safe(() => _sink.Despawn(_ownBody, reason));
            _ownBody = Net.Wire.NetId.None;
        }

        /// <summary>
        /// Registers the handler for an event kind (0..255). <paramref name="atRenderTime"/>
        /// holds an event of a remote subject until the render tick reaches the tick it was
        /// written for; otherwise the event runs as it arrives.
        /// </summary>
        public void On(byte kind, NetEventHandler handler, bool atRenderTime)
        {
            // A byte indexes the 256-entry tables, so every kind is in range; a later call for the
            // same kind replaces its handler.
            _handlers[kind] = handler;
            _atRender[kind] = atRenderTime;
        }

        /// <summary>Attach a reader for one bulk section; fired when its tail chunk arrives.</summary>
        public void ReadJoin(string key, JoinAssembler.SectionReader reader)
        {
            _join.Read(key, reader);
        }

        // ---------------------------------------------------------------------
        // the five stages, in the order they run each frame

        /// <summary>
        /// Called once per frame after the session loop has polled the transport and drained
        /// datagrams (<see cref="Net.Wire.SessionClient.Poll"/>).
        /// </summary>
        public void Frame(double now)
        {
            // After the session ends nothing here runs again, including the uplink.
            if (_disposed || _session.Phase == Net.Wire.SessionPhase.Ended)
                return;

            Net.Wire.ClockSync clock = _session.Clock;
            bool synced = clock.Synced;
            _serverNow = clock.ServerTickNow;

            if (_snaps.Count > 0)
                ReadSnapshots(synced);

            // the interpolation clock waits until the clock estimate has converged:
            // interpolating against an offset that is still being corrected slides every
            // shown entity by the correction itself
            if (synced && _repl != null)
            {
                // _hasRender stays true once set, so if the clock later loses sync the last render
                // tick keeps being used.
                _render = _repl.RenderTick(_serverNow);
                _hasRender = true;
            }

            // Order matters: ops run after the render tick is set so due spawns can see it, events
            // run after ops so a subject spawned this frame counts as shown, and Trim comes after
            // ApplyShown has sampled.
            RunOps();
            RunEvents(now);
            ApplyShown();

            if (_hasRender)
                _repl.Trim(_render);

            _ledger.Update(now);
            if (now >= _nextPeekPrune)
                PrunePeeks(now);

            // the uplink writes the acknowledgements and the state block together, in one
            // datagram, from the same reader
            Uplink(now);
        }

        // ---------------------------------------------------------------------
        // stage 1a: read arrived snapshots into the core

        void ReadSnapshots(bool synced)
        {
            Net.Wire.ReplicationClient repl = Core;
            for (int i = 0; i < _snaps.Count; i++)
            {
                Buffered b = _snaps[i];
                var r = new Net.Wire.BitReader(b.Data, 0, b.Length);
                try
                {
                    // An unsynced clock passes NaN rather than its estimate of the server tick.
                    repl.Read(ref r, synced ? _serverNow : double.NaN, out _);
                    Snapshots++;

                    // counted from the body record rather than the join byte, so the gate
                    // works whether or not a join packet ever follows
                    if (_bodyCame && !_joined)
                        _snapsSinceBody++;
                }
                catch (Net.Wire.WireException e)
                {
                    // a snapshot that does not read is counted and skipped; only the first
                    // is logged
                    CorruptSnapshots++;
                    if (!_warnedCorrupt)
                    {
                        _warnedCorrupt = true;
                        Debug.LogWarning("[net] a snapshot did not read: " + e.Message);
                    }
                }

                // The pooled buffer goes back whether the read succeeded or threw.
                _pool.Return(b.Data);
            }
            _snaps.Clear();

            if (repl.HasSnapshot)
            {
                Net.Wire.SnapshotHeader h = repl.LastHeader;
                // Vitals and corrections fire once per new header sequence, not once per frame.
                // Only equality is tested, so sequence wrap does not matter.
                if (!_hasHeader || h.Seq != _lastHeaderSeq)
                {
                    _hasHeader = true;
                    _lastHeaderSeq = h.Seq;

                    if (h.HasVitals)
                        Vitals?.Invoke(h.Vitals);

                    if (h.HasCorrection)
                    {
                        if (!_hasCorrection || !Same(in h.Correction, in _lastCorrection))
                        {
                            _hasCorrection = true;
                            _lastCorrection = h.Correction;
                            Corrected?.Invoke(h.Correction);
                        }
                        // else: the same correction repeated; say it once
                    }
                    else
                        _hasCorrection = false;
                }
            }

            // Joined fires once, after JoinSnapshots snapshots have been read since the latest
            // YourBody record; a new YourBody before that restarts the count.
            if (_bodyCame && !_joined && _snapsSinceBody >= _settings.JoinSnapshots)
            {
                _joined = true;
                Safe(Joined);
            }
        }

        static bool Same(in Net.Wire.Correction a, in Net.Wire.Correction b)
            => a.X == b.X && a.Y == b.Y && a.AfterOwnerSeq == b.AfterOwnerSeq && a.Reason == b.Reason;

        // ---------------------------------------------------------------------
        // stage 1b: ordered entity operations

        void RunOps()
        {
            _blocked.Clear();
            int spawns = 0;
            int write = 0;

            for (int i = 0; i < _ops.Count; i++)
            {
                Op op = _ops[i];
                bool owned = _owned.Contains(op.Id);
                // Once any op for an id is held, the id is blocked and every later op for it waits
                // too, so one entity's spawn, appearance and despawn always apply in arrival
                // order. Owned entities ignore Due, and a Due of 0 runs at once.
                bool runnable = !_blocked.Contains(op.Id) && (op.Due == 0 || owned || (_hasRender && _render >= op.Due));

                // the per-frame drain cap (spread spawn cost over frames)
                if (runnable && op.Kind == OpKind.Spawn && !owned && spawns >= _settings.MaxSpawnsPerFrame)
                    runnable = false;

                if (!runnable)
                {
                    _blocked.Add(op.Id);
                    // Compaction in place: kept ops slide down to the write index in their
                    // original order, and the tail is cut after the loop.
                    _ops[write++] = op;
                    continue;
                }

                // Owned spawns skip the cap but still count toward it, so they can hold back
                // remote spawns later in the list.
                if (op.Kind == OpKind.Spawn)
                    spawns++;

                Execute(op);
                // One executed op lowers the id's count by one; Flush and Cancel drop the whole
                // entry instead.
                Uncount(op.Id);
            }

            _ops.RemoveRange(write, _ops.Count - write);
        }

        void Execute(in Op op)
        {
            switch (op.Kind)
            {
                case OpKind.Spawn:
                    _queuedSpawn.Remove(op.Id);
                    var br = new Net.Wire.BitReader(op.Data, 0, op.Length);
                    bool ok;
                    // A false return or a throw from the sink leaves the id unshown and counts as
                    // a failed spawn; nothing here retries it.
                    try { ok = _sink.Spawn(new Net.Wire.NetId(op.Id), op.EntityKind, op.Binding, ref br, op.State); }
                    catch (Exception e) { Debug.LogException(e); ok = false; }
                    if (ok)
                    {
                        Show(op.Id);
                        // Ownership may have been announced before the spawn ran; OnOwns tells the
                        // sink only about shown ids, so it is reported here.
                        if (_owned.Contains(op.Id))
                            Owned(op.Id, true);
                    }
                    else
                        FailedSpawns++;
                    break;

                case OpKind.Appearance:
                    // an entity the sink does not hold skips the read
                    if (_shownAt.ContainsKey(op.Id))
                    {
                        var a = new Net.Wire.BitReader(op.Data, 0, op.Length);
                        try { _sink.ApplyBlob(new Net.Wire.NetId(op.Id), ref a); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                    break;

                case OpKind.Despawn:
                    // Events stamped at or before the despawn tick reach their handlers while the
                    // entity is still shown. Later ones stay held and, once the id is unshown, run
                    // out through the hold timeout in RunEvents unless the id is shown again in
                    // time.
                    DeliverHeld(op.Id, op.Due, every: false);
                    Unshow(op.Id, op.Reason);
                    Core.Despawned(new Net.Wire.NetId(op.Id));
                    break;
            }

            _pool.Return(op.Data);
        }

        /// <summary>
        /// Release everything ordered for an entity: a queued spawn is dropped, its
        /// appearance and despawn run now.
        /// </summary>
        void Flush(uint id)
        {
            if (!_opsOf.ContainsKey(id))
                return;
            int write = 0;
            for (int i = 0; i < _ops.Count; i++)
            {
                Op op = _ops[i];
                if (op.Id != id)
                {
                    _ops[write++] = op;
                    continue;
                }
                // A queued spawn for the old entity was never built, so it is dropped rather than
                // run.
                if (op.Kind == OpKind.Spawn)
                {
                    _queuedSpawn.Remove(id);
                    _pool.Return(op.Data);
                    continue;
                }
                if (op.Kind == OpKind.Despawn)
                    EarlyComebacks++;
                Execute(op);
            }

            _ops.RemoveRange(write, _ops.Count - write);
            // Every op for the id has been removed, so its count goes entirely.
            _opsOf.Remove(id);
        }

        /// <summary>
        /// Drop every queued operation for an id without running any of them.
        /// </summary>
        void Cancel(uint id)
        {
            if (!_opsOf.ContainsKey(id))
                return;
            int write = 0;
            for (int i = 0; i < _ops.Count; i++)
            {
                Op op = _ops[i];
                if (op.Id == id)
                    _pool.Return(op.Data);
                else
                    _ops[write++] = op;
            }
            _ops.RemoveRange(write, _ops.Count - write);
            _opsOf.Remove(id);
            _queuedSpawn.Remove(id);
        }

        void Queue(in Op op)
        {
            _ops.Add(op);
            // A per-id count lets _opsOf tell whether anything is queued for an id without
            // scanning _ops.
            _opsOf[op.Id] = _opsOf.TryGetValue(op.Id, out int n) ? n + 1 : 1;
        }

        void Uncount(uint id)
        {
            if (!_opsOf.TryGetValue(id, out int n))
                return;
            if (n <= 1)
                _opsOf.Remove(id);
            else
                _opsOf[id] = n - 1;
        }

        /// <summary>Copy the rest of a record's bytes into a pooled buffer for a queued op.</summary>
        byte[] Copy(ref Net.Wire.BitReader r, out int length)
        {
            // Whole bytes only: 21 bits left give 2 bytes, and the trailing bits are not copied.
            // At least one byte is rented, so a zero-length record still has a buffer.
            length = r.BitsLeft >> 3;
            byte[] data = _pool.Rent(Math.Max(1, length));
            r.Bytes(data, 0, length);
            return data;
        }

        // ---------------------------------------------------------------------
        // shown set (dense array + id -> index)

        void Show(uint id)
        {
            if (_shownAt.ContainsKey(id))
                return;
            _shownAt.Add(id, _shown.Count);
            _shown.Add(id);
        }

        void Unshow(uint id, byte reason)
        {
            if (!_shownAt.TryGetValue(id, out int index))
                return; // a despawn for an id the client never showed is a no-op

            // Swap-remove: the last id fills the freed slot. Removing index 1 from [7, 9, 12]
            // gives [7, 12], with 12's index updated to 1, so _shown is not kept in arrival order.
            int last = _shown.Count - 1;
            if (index != last)
            {
                uint moved = _shown[last];
                _shown[index] = moved;
                _shownAt[moved] = index;
            }
            _shown.RemoveAt(last);
            _shownAt.Remove(id);

            // The sink is called after the bookkeeping, so a throwing sink still leaves the shown
            // set consistent.
            try { _sink.Despawn(new Net.Wire.NetId(id), reason); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------------------------------------------------------------
        // stage 2: apply interpolated state

        void ApplyShown()
        {
            if (!_hasRender)
                return;
            for (int i = 0; i < _shown.Count; i++)
            {
                uint id = _shown[i];
                // Owned entities are not moved from snapshots here.
                if (_owned.Contains(id))
                    continue;
                var nid = new Net.Wire.NetId(id);
                if (_repl.Sample(nid, _render, out Net.Wire.InterpSample s))
                    try { _sink.Apply(nid, s); }
                    catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Interpolated sample for one entity at the current render tick (sinks may pull).</summary>
        public bool Sample(Net.Wire.NetId id, out Net.Wire.InterpSample s)
        {
            if (_hasRender && _repl != null)
                return _repl.Sample(id, _render, out s);
            s = default;
            return false;
        }

        // ---------------------------------------------------------------------
        // stage 3: event records

        bool SubjectShown(uint subject) => subject == 0 || _shownAt.ContainsKey(subject)
                                           || subject == _ownBody.Value;

        /// <summary>
        /// Events without a subject follow the render clock if their kind asks for it; events of
        /// the own body or an owned entity never wait, since neither is interpolated here.
        /// </summary>
        bool Timed(byte kind, uint subject)
            => _atRender[kind] && (subject == 0 || (subject != _ownBody.Value && !_owned.Contains(subject)));

        void RunEvents(double now)
        {
            // _blocked is scratch shared with RunOps; each clears it before use.
            _blocked.Clear();
            int write = 0;
            for (int i = 0; i < _events.Count; i++)
            {
                Held h = _events[i];
                if (!SubjectShown(h.Subject))
                {
                    // A subject whose spawn is still queued gets the longer hold, since its events
                    // have a spawn to wait for.
                    double hold = _queuedSpawn.Contains(h.Subject)
                        ? _settings.QueuedSpawnHoldSeconds : _settings.EventHoldSeconds;
                    if (now - h.At > hold)
                    {
                        DroppedEvents++;
                        _pool.Return(h.Data);
                        continue;
                    }
                    _blocked.Add(h.Subject);
                    _events[write++] = h;
                    continue;
                }

                // keep ordering between held events of one subject
                if (h.Subject != 0 && _blocked.Contains(h.Subject))
                {
                    _events[write++] = h;
                    continue;
                }

                // Timed events run once the render tick reaches their tick, inclusive.
                if (Timed(h.Kind, h.Subject) && !(_hasRender && _render >= h.Tick))
                {
                    if (h.Subject != 0)
                        _blocked.Add(h.Subject);
                    _events[write++] = h;
                    continue;
                }

                NetEventHandler handler = _handlers[h.Kind];
                if (handler != null)
                {
                    var r = new Net.Wire.BitReader(h.Data, 0, h.Length);
                    Deliver(handler, h.Tick, ref r);
                }
                else
                    UnhandledEvents++;
                _pool.Return(h.Data);
            }

            _events.RemoveRange(write, _events.Count - write);
        }

        /// <summary>Deliver held events for a subject, in order: all of them, or up to a despawn's tick.</summary>
        void DeliverHeld(uint id, uint upTo, bool every)
        {
            // Only events of a shown subject are delivered here, so a despawn must call this
            // before Unshow removes the id.
            if (_events.Count == 0 || !SubjectShown(id))
                return;

            int write = 0;
            for (int i = 0; i < _events.Count; i++)
            {
                Held h = _events[i];
                // The tick difference is read as a signed 32-bit value, so a tick just past a wrap
                // still counts as later. With upTo 4294967290 and a held tick of 5 the difference
                // is 11, which is positive, so that event stays held.
                if (h.Subject != id || (!every && unchecked((int)(h.Tick - upTo)) > 0))
                {
                    _events[write++] = h;
                    continue;
                }

                if (_handlers[h.Kind] != null)
                {
                    var r = new Net.Wire.BitReader(h.Data, 0, h.Length);
                    Deliver(_handlers[h.Kind], h.Tick, ref r);
                }
                else
                    UnhandledEvents++;
                _pool.Return(h.Data);
            }

            _events.RemoveRange(write, _events.Count - write);
        }

        static void Deliver(NetEventHandler handler, uint tick, ref Net.Wire.BitReader r)
        {
            try { handler(tick, ref r); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------------------------------------------------------------
        // requests and their replies

        /// <param name="done">
        /// Optional per-call callback, invoked once with the result. Its reader is valid
        /// only while it runs; a caller that needs the bytes later must copy them out.
        /// </param>
        public ushort Send(byte req, Net.Wire.BitWriter args, Prediction prediction, ReplyHandler done)
        {
            ushort seq = _ledger.Send(req, prediction, _session.Now);
            // The callback is stored under the ledger's sequence before the request goes out.
            if (done != null)
                _done[seq] = done;

            ReplicationRecords.WriteRequest(_reqWriter, seq, req, args);
            _session.Send(Net.Wire.Channel.Reliable, _reqWriter);
            return seq;
        }

        /// <summary>
        /// Asks the server about a target. At most one request per target per
        /// <see cref="ReplicationSettings.PeekEverySeconds"/>.
        /// </summary>
        public void Peek(Net.Wire.TargetRef target)
        {
            if (target.Tag == Net.Wire.RefTag.None)
                return;
            double now = _session.Now;
            if (_peeks.TryGetValue(target, out double last) && now - last < _settings.PeekEverySeconds)
                return;

            // The window counts from the request, not from its reply.
            _peeks[target] = now;
            _args.Reset();
            target.Write(_args);
            Send(Net.Wire.ReqCore.Peek, _args, null, null);
        }

        void PrunePeeks(double now)
        {
            // Scheduled before the empty check, so an empty table is not rescanned every frame.
            _nextPeekPrune = now + 10;
            if (_peeks.Count == 0)
                return;
            // Keys are collected first because a Dictionary cannot be changed while it is
            // enumerated.
            _peekScratch.Clear();
            foreach (KeyValuePair<Net.Wire.TargetRef, double> kv in _peeks)
                if (now - kv.Value >= _settings.PeekEverySeconds)
                    _peekScratch.Add(kv.Key);
            for (int i = 0; i < _peekScratch.Count; i++)
                _peeks.Remove(_peekScratch[i]);
        }

        void OnReverted(byte req, ushort seq, Deny why)
        {
            // a timed-out call resolves as a reply with empty args; a call reverted for
            // any other reason does not get one
            if (why == Deny.Timeout && _done.TryGetValue(seq, out ReplyHandler h))
            {
                _done.Remove(seq);
                var empty = new Net.Wire.BitReader(Empty, 0, 0);
                try { h(Deny.Timeout, ref empty); }
                catch (Exception e) { Debug.LogException(e); }
            }

            // peek requests are internal; their reverts are not reported
            if (req != Net.Wire.ReqCore.Peek)
                Reverted?.Invoke(req, seq, why);
        }

        // ---------------------------------------------------------------------
        // stage 4: acknowledgements

        /// <summary>
        /// The two acknowledgement streams for the owner's own uplink: the newest snapshot
        /// sequence decoded and the window behind it. Taking them marks the body uplink as
        /// carrying the acknowledgements, which keeps this class's own ack uplink quiet for
        /// <see cref="ReplicationSettings.UplinkQuietSeconds"/>.
        /// </summary>
        public void TakeAcks(out ushort snapAck, out uint ackBits)
        {
            // Stamped even before the core exists, which still quiets the ack uplink.
            _lastBodyUplink = _session.Now;
            if (_repl == null)
            {
                snapAck = 0;
                ackBits = 0;
                return;
            }
            snapAck = _repl.NewestSeq;
            ackBits = _repl.AckBits;
        }

        void Uplink(double now)
        {
            if (_session.Phase != Net.Wire.SessionPhase.Ready || _repl == null || !_repl.HasSnapshot)
                return;
            // Body uplinks carry the acks themselves (see TakeAcks), so this one stays quiet while
            // they flow.
            if (now - _lastBodyUplink < _settings.UplinkQuietSeconds || now < _nextAck)
                return;

            // at most one acknowledgement per tick
            double period = 1d / Math.Max(1, _session.Clock.TickHz);
            // Advances one period from the last slot, but restarts from now when behind, so missed
            // slots are not sent as a burst. At 30 Hz (period about 0.0333 s), a slot at 10.00
            // with now at 10.01 gives 10.0333; with now at 10.5 it gives 10.5333.
            _nextAck = _nextAck + period > now ? _nextAck + period : now + period;
            // This packet carries only acknowledgement fields; Seq and Count are zeroed.
            _ack.Seq = 0;
            _ack.SnapAck = _repl.NewestSeq;
            _ack.AckBits = _repl.AckBits;
            _ack.ClientTimeMs = _session.Stamp();
            _ack.RenderTick = _render;
            _ack.Count = 0;

            _ackWriter.Reset();
            Net.Wire.OwnerStateCodec.Write(_ackWriter, _ack);
            _session.Send(Net.Wire.Channel.Unreliable, _ackWriter);
            AckStates++;
        }

        // ---------------------------------------------------------------------
        // record handlers (run inside Poll, before the datagram it was in is returned)

        void OnSnapshot(Net.Wire.BitReader r)
        {
            // hr is a separate reader, so parsing the header leaves r at the record start, and the
            // buffered copy still holds the header that the core parses again.
            Net.Wire.BitReader hr = r;
            Net.Wire.SnapshotHeader h;
            try { h = Net.Wire.SnapshotReader.ReadHeader(ref hr); }
            catch (Net.Wire.WireException e)
            {
                CorruptSnapshots++;
                Debug.LogWarning("[net] a snapshot header did not read: " + e.Message);
                return;
            }

            // every snapshot whose header reads feeds the clock, whether or not its body
            // reads later
            _session.Clock.OnSnapshot(h.ServerTick, h.EchoClientTimeMs,
                h.HoldHalfMs * 2, h.SendLagHalfMs * 2, _session.Now);

            // The snapshot is read later in Frame, after the datagram is returned, so its bytes
            // are copied now.
            byte[] copy = Copy(ref r, out int length);
            _snaps.Add(new Buffered { Data = copy, Length = length });
        }

        void OnSpawn(uint batchTick, Net.Wire.BitReader r)
        {
            SpawnRecord rec = ReplicationRecords.ReadSpawn(ref r, out Net.Wire.BitReader blob);
            uint id = rec.Id.Value;

            // the own body travels by YourBody; a general spawn record for it is ignored
            if (rec.Id == _ownBody)
            {
                Debug.LogWarning($"[net] the server spawned this client's own body {rec.Id}; ignored");
                return;
            }

            Flush(id); // anything still queued for a reused id applies to the old entity

            // the same id arriving again before its despawn does: one entry per id holds
            if (_shownAt.ContainsKey(id))
            {
                DeliverHeld(id, 0, every: true);
                Unshow(id, Net.Wire.DespawnReason.ServerCulled);
                Core.Despawned(rec.Id);
            }

            // The core is told at arrival, while the sink's spawn may still wait for its tick.
            Core.Spawned(rec.Id, rec.Tick, rec.State);

            Op op = default;
            op.Kind = OpKind.Spawn;
            op.Id = id;
            // a player applies on arrival; every other kind waits for its spawn tick
            op.Due = rec.Kind == Net.Wire.EntityKind.Player ? 0 : rec.Tick;
            op.EntityKind = rec.Kind;
            op.Binding = rec.Binding;
            op.State = rec.State;
            op.Data = Copy(ref blob, out int length);
            op.Length = length;
            Queue(op);
            // Marks the spawn as pending: RunEvents holds this subject's events longer, and a cull
            // despawn can cancel it outright.
            _queuedSpawn.Add(id);
        }

        void OnDespawn(uint batchTick, Net.Wire.BitReader r)
        {
            Net.Wire.NetId nid = ReplicationRecords.ReadDespawn(ref r, batchTick,
                out byte reason, out uint due, out bool confirmed);
            uint id = nid.Value;

            if (nid == _ownBody)
            {
                _ownBody = Net.Wire.NetId.None;
                Safe(() => _sink.Despawn(nid, reason));
                return;
            }

            // Owned entities and confirmed despawns skip the ordering: pending ops run or drop
            // through Flush and the entity leaves at once.
            if (_owned.Contains(id) || confirmed)
            {
                Flush(id);
                DeliverHeld(id, 0, every: true);
                Unshow(id, reason);
                Core.Despawned(nid);
                return;
            }

            // a culled entity whose spawn is still queued was never built: drop its ops
            if (reason == Net.Wire.DespawnReason.ServerCulled && _queuedSpawn.Contains(id))
            {
                Cancel(id);
                Core.Despawned(nid);
                return;
            }

            // Only an id with something shown or queued gets a timed despawn; it waits behind the
            // id's queued ops and for its due tick.
            if (_shownAt.ContainsKey(id) || _opsOf.ContainsKey(id))
            {
                var op = new Op { Kind = OpKind.Despawn, Id = id, Due = due, Reason = reason, Data = null };
                Queue(op);
                return;
            }

            // an entity the client never showed only leaves the core
            Core.Despawned(nid);
        }

        void OnAppearance(uint batchTick, Net.Wire.BitReader r)
        {
            Net.Wire.NetId nid = ReplicationRecords.ReadAppearance(ref r, out Net.Wire.BitReader blob);
            uint id = nid.Value;

            // the own body, and a shown entity with nothing queued, take it at once
            if (nid == _ownBody || (_shownAt.ContainsKey(id) && !_opsOf.ContainsKey(id)))
            {
                try { _sink.ApplyBlob(nid, ref blob); }
                catch (Exception e) { Debug.LogException(e); }
                return;
            }

            if (!_opsOf.ContainsKey(id)) // unknown id: drop
                return;

            // Queued behind the id's earlier ops, so it applies after the spawn it belongs to.
            Op op = default;
            op.Kind = OpKind.Appearance;
            op.Id = id;
            op.Due = 0;
            op.Data = Copy(ref blob, out int length);
            op.Length = length;
            Queue(op);
        }

        void OnEvent(uint batchTick, Net.Wire.BitReader r)
        {
            EventHead head = ReplicationRecords.ReadEvent(ref r, batchTick, out Net.Wire.BitReader blob);

            NetEventHandler handler = _handlers[head.Kind];
            // Kinds without a handler are dropped on arrival rather than held.
            if (handler == null)
            {
                UnhandledEvents++;
                return;
            }

            uint id = head.Subject.Value;
            // Untimed events of a shown subject read straight from the received buffer; all others
            // are copied and held with their arrival time for the hold timeout.
            if (!Timed(head.Kind, id) && SubjectShown(id))
            {
                Deliver(handler, head.Tick, ref blob);
                return;
            }

            byte[] data = Copy(ref blob, out int length);
            _events.Add(new Held { Kind = head.Kind, Tick = head.Tick, Subject = id,
                                   Data = data, Length = length, At = _session.Now });
        }

        void OnReply(uint batchTick, Net.Wire.BitReader r)
        {
            ushort seq = ReplicationRecords.ReadReply(ref r, out Deny result, out Net.Wire.BitReader blob);
            _ledger.OnReply(seq, result);

            if (!_done.TryGetValue(seq, out ReplyHandler h))
                return;
            _done.Remove(seq);
            try { h(result, ref blob); }
            catch (Exception e) { Debug.LogException(e); }
        }

        void OnYourBody(uint batchTick, Net.Wire.BitReader r)
        {
            SpawnRecord rec = ReplicationRecords.ReadSpawn(ref r, out Net.Wire.BitReader blob);
            uint id = rec.Id.Value;

            if (_opsOf.ContainsKey(id) || _shownAt.ContainsKey(id))
            {
                // anything queued or shown under the body's id is dropped
                Cancel(id);
                Unshow(id, Net.Wire.DespawnReason.ServerCulled);
            }
            // Checked only if the core exists, so this record never creates it.
            if (_repl != null && _repl.IsSpawned(rec.Id))
                _repl.Despawned(rec.Id);

            // A different earlier body is despawned as replaced before the new one is taken.
            if (!_ownBody.IsNone && _ownBody != rec.Id)
            {
                Net.Wire.NetId was = _ownBody;
                _ownBody = Net.Wire.NetId.None;
                Safe(() => _sink.Despawn(was, Net.Wire.DespawnReason.Replaced));
            }
            _ownBody = rec.Id;

            bool made;
            try { made = _sink.OwnBody(rec.Id, rec.Kind, ref blob, rec.State); }
            catch (Exception e) { Debug.LogException(e); made = false; }

            // The join gate counts from this record.
            _bodyCame = true;
            _snapsSinceBody = 0;

            // The delegate is copied so the lambda calls the listeners registered now.
            var listeners = OwnBodyArrived;
            if (listeners != null)
                Safe(() => listeners(rec.Id, made));
        }

        void OnOwns(uint batchTick, Net.Wire.BitReader r)
        {
            Net.Wire.NetId nid = ReplicationRecords.ReadOwns(ref r, out bool owned);
            if (owned)
                _owned.Add(nid.Value);
            else
                _owned.Remove(nid.Value);

            // The sink hears of ownership only for shown ids; a spawn still queued reports it when
            // it runs.
            if (_shownAt.ContainsKey(nid.Value))
                Owned(nid.Value, owned);
        }

        void Owned(uint id, bool owned)
        {
            try { _sink.Owned(new Net.Wire.NetId(id), owned); }
            catch (Exception e) { Debug.LogException(e); }
        }

        void OnChunk(uint batchTick, Net.Wire.BitReader r)
        {
            ChunkHead h = ReplicationRecords.ReadChunk(ref r, out Net.Wire.BitReader body);
            _join.Add(h, ref body);
        }

        static void Safe(Action a)
        {
            if (a == null)
                return;
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static readonly byte[] Empty = new byte[1]; // non-null, read at zero length for a timeout resolution

        struct Buffered
        {
            public byte[] Data;
            public int Length;
        }

        struct Held
        {
            public byte Kind;
            public uint Tick;
            public uint Subject;
            public byte[] Data;
            public int Length;
            public double At;
        }

        struct Op
        {
            public OpKind Kind;
            public uint Id;
            /// <summary>Server tick to wait for before applying; 0 applies on arrival.</summary>
            public uint Due;
            public Net.Wire.EntityKind EntityKind;
            public Net.Wire.Binding Binding;
            public Net.Wire.EntityState State;
            public byte Reason;
            /// <summary>Pooled copy of the record's remaining bytes (spawn, appearance).</summary>
            public byte[] Data;
            public int Length;
        }

        enum OpKind : byte { Spawn, Appearance, Despawn }
    }
}
