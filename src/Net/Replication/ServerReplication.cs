using System;
using System.Collections.Generic;
using System.Text;
using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>
    /// Server-side replication bound to a SessionServer, run on the main thread, in order.
    ///
    /// Callers add and remove entities, mark appearance changes and report events; this
    /// decides who hears of them, how often, and what a late joiner gets first:
    ///   - snapshots: this class captures, builds and sends; callers only Add/Remove
    ///   - spawn/despawn/owner records and join chunks are written through the session with
    ///     ReplicationRecords
    ///   - owner state, requests and peeks land here by channel
    /// </summary>
    public sealed class ServerReplication
    {
        readonly SessionServer _session;
        readonly ReplicationServer _repl;
        readonly IWorldEntities _world;
        readonly ReplicationSettings _settings;
        readonly Func<ulong, PlayerSlot> _slotOf;

        // peers are split into two groups of near equal size; group 1 is sent later in
        // the tick than group 0
        int _group0, _group1;

        double _nextPeekPrune;
        ulong _answering;
        bool _inRequest;

        // -- created once, detached by handing null ----------------------

        readonly Action<ulong, BitReader> _onOwnerState;
        readonly Action<ulong, BitReader> _onRequest;
        readonly Action<JoinInfo> _onReadied;
        readonly Action<ulong, string> _onLeft;
        public event Action<ulong, OwnerStatePacket> OwnerStateReceived;

        bool _hasCaptured;
        bool _hasLate;
        bool _disposed;
        uint _capturedTick;
        double _lastLate;
        double _statsAt;
        double _nextStats = double.NegativeInfinity;

        readonly Dictionary<uint, Meta> _meta = new Dictionary<uint, Meta>(1024);
        readonly List<uint> _ids = new List<uint>(1024);
        readonly Stack<Meta> _metaPool = new Stack<Meta>();
        readonly List<uint> _dirty = new List<uint>(64);
        readonly List<uint> _gone = new List<uint>(16);
        uint _nextId = 1;

        readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        readonly List<Peer> _peerList = new List<Peer>();
        readonly Dictionary<ulong, RequestWindow> _windows = new Dictionary<ulong, RequestWindow>();

        readonly RequestHandler[] _handlers = new RequestHandler[256];

        readonly List<PeekHandler> _peeks = new List<PeekHandler>();
        readonly Dictionary<ulong, PeekLog> _peekLogs = new Dictionary<ulong, PeekLog>();
        readonly List<TargetRef> _peekScratch = new List<TargetRef>();

        readonly List<Section> _sections = new List<Section>();

        readonly BitWriter _snap = new BitWriter(1214);
        readonly BitWriter _blob = new BitWriter(512);
        readonly BitWriter _reply = new BitWriter(256);
        readonly BitWriter _join = new BitWriter(4096);
        readonly OwnerStatePacket _owner = new OwnerStatePacket();
        readonly List<NetId> _entered = new List<NetId>(64);
        readonly List<NetId> _left = new List<NetId>(64);
        /// <summary>
        /// Shared scratch, refilled by each caller before use.
        /// </summary>
        readonly List<ulong> _peerScratch = new List<ulong>(32);

        // the due peers' snapshots are built together (when build threads are configured
        // and enough peers stream), then each is sent and drained on the main thread in
        // the order the peers were added
        readonly List<Peer> _due = new List<Peer>(128);
        /// <summary>
        /// Not readonly because it is resized in place.
        /// </summary>
        ReplicationServer.BuildJob[] _jobs = new ReplicationServer.BuildJob[64];
        readonly List<BitWriter> _snaps = new List<BitWriter>(64);
        readonly List<List<NetId>> _enteredOf = new List<List<NetId>>(64);
        readonly List<List<NetId>> _leftOf = new List<List<NetId>>(64);

        // -- construction -------------------------------------------------------------

        public ServerReplication(SessionServer session, IWorldEntities world, ReplicationSettings settings = null, Func<ulong, PlayerSlot> slotOf = null)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _world = world ?? throw new ArgumentNullException(nameof(world));
            // The session's tick rate overrides the wire settings, even when settings are passed
            // in.
            _settings = settings ?? ReplicationSettings.For(session.TickHz);
            _settings.Wire.TickHz = session.TickHz;

            _repl = new ReplicationServer(_settings.MaxEntities, _settings.Wire);
            _slotOf = slotOf ?? Roster.ByPeer;

            // one delegate of each kind, so the same instance can be detached later
            _onOwnerState = OnOwnerState;
            _onRequest = OnRequest;
            _onReadied = OnReadied;
            _onLeft = OnLeft;

            _session.Route(3, _onOwnerState);
            _session.Route(4, _onRequest);
            _session.Readied += _onReadied;
            _session.Left += _onLeft;

            _handlers[2] = OnPeek;

            // Peers already ready before construction start streaming at once.
            IReadOnlyList<ulong> ready = _session.ReadyPeers;
            for (int i = 0; i < ready.Count; i++) AddPeer(ready[i]);
        }

        public SessionServer Session => _session;
        public ReplicationServer Core => _repl;
        public ReplicationSettings Settings => _settings;
        public uint CapturedTick => _capturedTick;
        public double ServerTickNow => _session.NetTickExact;
        public int EntityCount => _ids.Count;

        // -- telemetry -------------------------------------------------------------------

        public long Requests { get; private set; }

        /// <summary>A request already answered while its window was still open.</summary>
        public long RepeatedRequests { get; private set; }
        public long OwnerStates { get; private set; }
        public long ThrottledPeeks { get; private set; }

        public void Dispose()
        {
            // A second Dispose does nothing, and Late stops once disposed.
            if (_disposed) return;
            _disposed = true;
            _session.Route(3, null);
            _session.Route(4, null);
            _session.Readied -= _onReadied;
            _session.Left -= _onLeft;
            _repl.Dispose();
        }

        // -- identity and lifetime ---------------------------------------------------------

        /// <summary>Registers an entity under the next id and captures its state once;
        /// returns NetId.None if its kind is not replicated.</summary>
        public NetId Add(EntityKind kind, in Binding binding, ulong owner = 0)
        {
            NetId id = new NetId(_nextId);
            // _nextId only advances once the core accepts the entity, so a refused Add uses no
            // number.
            try { _repl.Add(id, kind, owner); }
            catch (InvalidOperationException ex)
            {
                Debug.LogError("[net] " + ex.Message + ": a " + kind + " is not replicated");
                return NetId.None;
            }

            _nextId++;
            // 0 is never handed out as an id; after 4294967295 the counter wraps to 1.
            if (_nextId == 0) _nextId = 1;

            Meta m = _metaPool.Count > 0 ? _metaPool.Pop() : new Meta();
            m.Kind = kind;
            m.Binding = binding;
            m.Dirty = false;
            m.Index = _ids.Count;
            _ids.Add(id.Value);
            _meta.Add(id.Value, m);

            // a clean capture now, so the first snapshot already carries the true
            // position and the spawn record that precedes it is not zeroed
            ref EntityState state = ref _repl.State(id);
            // A failed capture leaves a zeroed state rather than whatever the slot held before.
            if (!_world.Capture(id, kind, ref state)) state = default;
            return id;
        }

        public bool Contains(NetId id)
        {
            return _meta.ContainsKey(id.Value);
        }

        public EntityKind KindOf(NetId id)
        {
            return _meta.TryGetValue(id.Value, out Meta m) ? m.Kind : EntityKind.None;
        }

        /// <summary>Removes an entity and despawns it for every peer that held it, a peer
        /// whose body it is included; a spawn still queued for a peer is dropped instead.</summary>
        public void Remove(NetId id, byte reason)
        {
            if (!_meta.TryGetValue(id.Value, out Meta m)) return;

            // One tick for all the despawns this removal writes.
            uint tick = EventTick();

            // a spawn still queued means that peer never saw it: drop it quietly instead
            // of announcing an entity it never knew existed
            _peerScratch.Clear();
            _repl.Peers(id, _peerScratch);
            for (int i = 0; i < _peerScratch.Count; i++)
            {
                // A peer's own body is skipped here. The loop below despawns it exactly once,
                // whether or not the core lists that peer.
                if (!_peers.TryGetValue(_peerScratch[i], out Peer peer) || peer.Body == id) continue;
                if (peer.Pending.Remove(id.Value)) peer.Spawns.Remove(id.Value);
                else Despawn(peer.Id, id, reason, tick);
            }

            for (int i = 0; i < _peerList.Count; i++)
            {
                Peer peer = _peerList[i];
                if (peer.Body == id)
                {
                    Despawn(peer.Id, id, reason, tick);
                    peer.Body = NetId.None;
                    if (peer.HasFocus) _repl.SetFocus(peer.Id, peer.Focus, NetId.None);
                }

                // Clearing JoinBody keeps Join from sending YourBody for a removed entity.
                if (peer.JoinBody == id) peer.JoinBody = NetId.None;
                if (peer.Pending.Remove(id.Value)) peer.Spawns.Remove(id.Value);
            }

            _repl.Remove(id);
            _meta.Remove(id.Value);

            int lastIndex = _ids.Count - 1;
            // Swap-remove: the last id takes the freed slot and its Meta.Index is updated, so _ids
            // order is not kept. Example: [5, 8, 9] minus 5 becomes [9, 8].
            if (m.Index != lastIndex)
            {
                uint moved = _ids[lastIndex];
                _ids[m.Index] = moved;
                _meta[moved].Index = m.Index;
            }
            _ids.RemoveAt(lastIndex);

            if (m.Dirty) _dirty.Remove(id.Value);
            _metaPool.Push(m);
        }

        /// <summary>Hands control of an entity to a peer (0 for the server) and tells the old
        /// and the new owner; a spawn still queued for the new owner is sent first. A player's
        /// avatar gets no ownership records.</summary>
        public void SetOwner(NetId id, ulong peer)
        {
            if (!_meta.ContainsKey(id.Value)) return;

            ulong old = _repl.OwnerOf(id);
            if (old == peer) return;

            _repl.SetOwner(id, peer);
            // The core still records the new owner of a player avatar.
            if (_meta[id.Value].Kind == EntityKind.Player) return;

            // The old owner hears first. Peer 0, the server, never gets a record.
            if (old != 0) Owns(old, id, false);

            if (peer == 0) return;

            // The queued spawn goes out before the Owns record, so the new owner knows the entity
            // before it is told it owns it.
            if (_peers.TryGetValue(peer, out Peer p) && p.Pending.Remove(id.Value))
            {
                p.Spawns.Remove(id.Value);
                SendSpawn(p, id, _meta[id.Value]);
            }
            Owns(peer, id, true);
        }

        public ulong OwnerOf(NetId id)
        {
            return _meta.ContainsKey(id.Value) ? _repl.OwnerOf(id) : 0; // 0 for unknown and for the server
        }

        /// <summary>Marks an entity's appearance changed; the new blob is sent at the end of
        /// this tick, to each peer once. Movement needs nothing: the next snapshot carries
        /// the latest state.</summary>
        public void Touch(NetId id)
        {
            // The Dirty flag keeps _dirty free of duplicates; repeated Touch calls in one tick
            // cost nothing.
            if (!_meta.TryGetValue(id.Value, out Meta m) || m.Dirty) return;
            m.Dirty = true;
            _dirty.Add(id.Value);
        }

        public EntityState StateOf(NetId id)
        {
            return _meta.ContainsKey(id.Value) ? _repl.State(id) : default;
        }

        public NetId BodyOf(ulong peer)
        {
            return _peers.TryGetValue(peer, out Peer p) ? p.Body : NetId.None;
        }

        public bool IsStreaming(ulong peer)
        {
            return _peers.ContainsKey(peer);
        }

        // -- interest, spectating, delivery ----------------------------------------------------

        public bool SpectatorOf(ulong peer, out Vector2 at)
        {
            at = default;
            if (!_peers.TryGetValue(peer, out Peer p) || !p.HasSpectator) return false;
            at = p.Spectator;
            return true;
        }

        public void SetSpectator(ulong peer, Vector2? at)
        {
            if (!_peers.TryGetValue(peer, out Peer p)) return;
            // Clearing the spectator leaves the old focus in place until the next capture
            // recomputes it from the body.
            p.HasSpectator = at != null;
            p.Spectator = at ?? default;
            if (at != null) Focus(p, at.Value);
        }

        /// <summary>Adds every peer's spectating position.</summary>
        public void Foci(List<Vector2> into)
        {
            for (int i = 0; i < _peerList.Count; i++)
                if (_peerList[i].HasSpectator) into.Add(_peerList[i].Spectator);
        }

        public void Arrived(ulong peer, NetId body, bool join)
        {
            if (!_peers.TryGetValue(peer, out Peer p))
            {
                if (!_session.IsReady(peer))
                {
                    Debug.LogWarning($"[net] a body arrived for peer {peer}, who is not ready; no {nameof(YourBody)}");
                    // A peer that is not ready is not added, and its body is dropped.
                    return;
                }
                AddPeer(peer);
                p = _peers[peer];
            }

            if (join)
            {
                p.Joining = true;
                p.NextSection = 0;
                p.JoinBody = body;
                // YourBody follows the last section, so the client never holds a body for
                // a world it has not finished building
                return;
            }

            // while join sections are still being sent, the body waits for the last one
            if (p.Joining) p.JoinBody = body;
            else YourBody(p, body);
        }

        // -- requests, peeks and join sections ------------------------------------------------

        /// <summary>Sets the handler for a request code; null restores the default (the peek
        /// handler for peeks, none otherwise).</summary>
        public void Handle(byte req, RequestHandler handler)
        {
            // Codes are bytes, so any code indexes the 256-entry table.
            _handlers[req] = handler ?? (req == 2 ? new RequestHandler(OnPeek) : null);
        }

        /// <summary>Adds a handler asked, in order, to answer a peek that passed the rate
        /// limit; the first one that returns true answers it.</summary>
        public void AddPeek(PeekHandler handler)
        {
            // A handler already added is not added twice.
            if (handler != null && !_peeks.Contains(handler)) _peeks.Add(handler);
        }

        public void RemovePeek(PeekHandler handler)
        {
            _peeks.Remove(handler);
        }

        /// <summary>Registers the writer of one section of a late joiner's data, by key; it
        /// is written from the joining peer's slot. Re-registering a key replaces its writer.</summary>
        public void AddJoinSection(string key, JoinSectionWriter writer)
        {
            uint id = JoinChunks.SectionOf(key);
            for (int i = 0; i < _sections.Count; i++)
                if (_sections[i].Id == id) { _sections[i] = new Section { Id = id, Key = key, Writer = writer }; return; }
            _sections.Add(new Section { Id = id, Key = key, Writer = writer });
        }

        // -- per-peer snapshot header ---------------------------------------------------------

        /// <summary>Sets the correction carried in the peer's snapshot header until cleared.</summary>
        public void Correct(ulong peer, in Correction c)
        {
            if (!_repl.HasClient(peer)) return;
            ref SnapshotHeader header = ref _repl.Header(peer);
            header.HasCorrection = true;
            header.Correction = c;
        }

        public void ClearCorrection(ulong peer)
        {
            if (_repl.HasClient(peer)) _repl.Header(peer).HasCorrection = false;
        }

        /// <summary>Sets the peer's own vitals carried in its snapshot header; null clears them.</summary>
        public void SetOwnVitals(ulong peer, OwnVitals? v)
        {
            if (!_repl.HasClient(peer)) return;
            ref SnapshotHeader header = ref _repl.Header(peer);
            header.HasVitals = v != null;
            header.Vitals = v ?? default;
        }

        // -- events: strictly after this frame's snapshots ---------------------------------------

        /// <summary>The tick an event reported now is assigned: the current one, or the
        /// next when its snapshots are already out.</summary>
        public uint EventTick()
        {
            uint now = (uint)Math.Floor(_session.NetTickExact);
            // Example: NetTickExact 41.7 gives 41. If tick 41 was already captured this frame, its
            // snapshots are built, so the event goes to 42.
            return !_hasCaptured || now != _capturedTick ? now : now + 1;
        }

        /// <summary>One event to one peer, assigned at EventTick().</summary>
        public void ToPeer(ulong peer, byte kind, NetId subject, BitWriter payload)
        {
            Event(peer, kind, EventTick(), subject, payload);
        }

        /// <summary>To everyone who currently holds the entity in interest.</summary>
        public void ToInterest(NetId subject, byte kind, BitWriter payload)
        {
            if (!_meta.ContainsKey(subject.Value)) return;

            uint tick = EventTick();
            _peerScratch.Clear();
            _repl.Peers(subject, _peerScratch);
            for (int i = 0; i < _peerScratch.Count; i++)
            {
                // As in Remove, the body's peer is left to the second loop, so it gets exactly one
                // event.
                if (_peers.TryGetValue(_peerScratch[i], out Peer p) && p.Body == subject) continue;
                Event(_peerScratch[i], kind, tick, subject, payload);
            }

            for (int i = 0; i < _peerList.Count; i++)
                if (_peerList[i].Body == subject) Event(_peerList[i].Id, kind, tick, subject, payload);
        }

        /// <summary>To anyone whose focus is within the radius.</summary>
        public void ToRadius(Vector2 at, float radius, byte kind, BitWriter payload)
        {
            uint tick = EventTick();
            // Squared distances avoid a square root: radius 3 compares against 9. Peers with no
            // focus yet never match.
            float r = radius * radius;
            for (int i = 0; i < _peerList.Count; i++)
            {
                Peer p = _peerList[i];
                if (!p.HasFocus || (p.Focus - at).sqrMagnitude > r) continue;
                Event(p.Id, kind, tick, NetId.None, payload);
            }
        }

        /// <summary>To every peer ready to play.</summary>
        public void ToAll(byte kind, BitWriter payload)
        {
            uint tick = EventTick();
            IReadOnlyList<ulong> ready = _session.ReadyPeers;
            // Goes to every ready peer in the session, streaming or not.
            for (int i = 0; i < ready.Count; i++) Event(ready[i], kind, tick, NetId.None, payload);
        }

        /// <summary>Writes one event record, its tick stored as an offset from the peer's
        /// batch tick.</summary>
        void Event(ulong peer, byte kind, uint tick, NetId subject, BitWriter payload)
        {
            // The unchecked subtraction survives wraparound. Tick 100 against batch tick 102 gives
            // -2; tick 1 against 4294967295 gives 2.
            int offset = (int)unchecked(tick - _session.BatchTick(peer));
            ReplicationRecords.WriteEvent(_session.Record(peer, 8), kind, offset, subject, payload);
            _session.EndRecord(peer);
        }

        // -- the replication frame, after game logic writes the tick's state -------------------------

        /// <summary>Call once per frame: captures state on a new tick and flushes appearance
        /// changes, then for each streaming peer, in the order the peers were added, sends
        /// pending join data, its snapshot when due, and queued spawns. Stats and peek logs
        /// are refreshed on their own timers.</summary>
        public void Late(double now)
        {
            if (_disposed) return;

            // Frame length in ticks: 0.016 s at 60 Hz is 0.96 ticks. It is 0 on the first call,
            // and a clock going backwards counts as 0.
            double dt = _hasLate ? Math.Max(0.0, now - _lastLate) * _settings.Wire.TickHz : 0;
            _lastLate = now;
            _hasLate = true;

            double exact = _session.NetTickExact;
            uint tick = (uint)Math.Floor(exact);

            // Capture runs once per tick, however many frames fall inside it. With no peers the
            // tick is still marked captured, and AddPeer clears that so the first peer gets a
            // fresh capture.
            if (!_hasCaptured || tick != _capturedTick)
            {
                _capturedTick = tick;
                _hasCaptured = true;
                if (_peerList.Count > 0) CaptureAll();
            }

            // Appearance is flushed before spawns drain. Peers with a queued spawn are skipped
            // there, since SendSpawn writes the blob as it is when the spawn goes out.
            FlushAppearance();

            if (_settings.Wire.BuildThreads > 0 && _peerList.Count >= _settings.Wire.ParallelFrom)
                SnapshotsTogether(exact, tick, dt);
            else
                for (int i = 0; i < _peerList.Count; i++)
                {
                    Peer p = _peerList[i];
                    // Per peer: join data, then snapshot, then spawns. Entities that entered
                    // interest in this snapshot are queued and can drain the same frame.
                    if (p.Joining) Join(p);
                    if (Due(p, exact, tick, dt)) Snapshot(p, tick);
                    DrainSpawns(p);
                }

            if (now >= _nextStats) UpdateTraffic(now);
            if (_session.Now >= _nextPeekPrune) PrunePeeks(_session.Now);
        }

        void CaptureAll()
        {
            _gone.Clear();
            for (int i = 0; i < _ids.Count; i++)
            {
                uint mask = _ids[i];
                NetId id = new NetId(mask);
                // Capture writes straight into the core's state slot by reference.
                if (!_world.Capture(id, _meta[mask].Kind, ref _repl.State(id)))
                    _gone.Add(mask); // gone from the world
            }
            // Removal waits until the loop ends because Remove swaps the last id into the freed
            // slot of _ids, so removing mid-loop would skip the entry moved into index i. Entities
            // whose capture fails are removed with reason 2.
            for (int i = 0; i < _gone.Count; i++) Remove(new NetId(_gone[i]), 2);

            // focus is the body's position this tick, or the spectating spot
            for (int i = 0; i < _peerList.Count; i++)
            {
                Peer p = _peerList[i];
                // A spectating spot wins over the body. A body no longer registered leaves the
                // focus unchanged.
                if (p.HasSpectator) Focus(p, p.Spectator);
                else if (!p.Body.IsNone && _meta.ContainsKey(p.Body.Value))
                {
                    ref EntityState s = ref _repl.State(p.Body);
                    Focus(p, new Vector2(Quant.Pos(s.X), Quant.Pos(s.Y)));
                }
            }
        }

        void Focus(Peer p, Vector2 at)
        {
            p.HasFocus = true;
            p.Focus = at;
            _repl.SetFocus(p.Id, at, p.Body);
        }

        static bool Due(Peer p, double exact, uint tick, double dtTicks)
        {
            // At most one snapshot per peer per tick.
            if (p.Started && p.LastSent == tick) return false;
            if (p.Group == 0) return true;

            // group 1 is sent from halfway through the tick, or now if the next frame
            // would already be past it, or when it has missed a tick
            double lead = exact - (double)tick;
            // Example: exact 41.3 gives tick 41 and lead 0.3. With a 0.96-tick frame, 0.3 + 0.96 ≥
            // 1, so it sends now; with 0.5, it waits. LastSent 39 at tick 41 is a missed tick and
            // sends at once.
            return lead >= 0.5 || lead + dtTicks >= 1.0 || (p.Started && tick - p.LastSent >= 2);
        }

        void Snapshot(Peer p, uint tick)
        {
            // The header is stamped before the build, so the snapshot carries this frame's echo
            // timing and owner ack.
            Stamp(p, tick);

            _entered.Clear();
            _left.Clear();
            _repl.Build(p.Id, tick, _snap, _entered, _left);
            Sent(p, tick, _snap, _entered, _left);
        }

        /// <summary>Every due peer's snapshot built at once on the configured threads, then
        /// each is sent and drained in the order the peers were added.</summary>
        void SnapshotsTogether(double exact, uint tick, double dtTicks)
        {
            _due.Clear();
            for (int i = 0; i < _peerList.Count; i++)
            {
                Peer p = _peerList[i];
                if (p.Joining) Join(p);
                if (Due(p, exact, tick, dtTicks)) { Stamp(p, tick); _due.Add(p); }
            }

            // Capacity at least doubles when it grows, and is never shrunk.
            if (_jobs.Length < _due.Count)
                Array.Resize(ref _jobs, Math.Max(_due.Count, _jobs.Length * 2));
            // Writers and lists are reused per index across frames; the three lists always grow
            // together.
            while (_snaps.Count < _due.Count)
            {
                _snaps.Add(new BitWriter(1214));
                _enteredOf.Add(new List<NetId>(64));
                _leftOf.Add(new List<NetId>(64));
            }

            for (int i = 0; i < _due.Count; i++)
            {
                _enteredOf[i].Clear();
                _leftOf[i].Clear();
                _jobs[i] = new ReplicationServer.BuildJob
                {
                    Peer = _due[i].Id, Snapshot = _snaps[i], Entered = _enteredOf[i], Left = _leftOf[i],
                };
            }
            _repl.BuildMany(tick, _jobs, _due.Count);

            // _due holds the due peers in _peerList order, so one cursor d walks both lists
            // together. Every peer drains its spawns, due or not.
            for (int i = 0, d = 0; i < _peerList.Count; i++)
            {
                Peer p = _peerList[i];
                if (d < _due.Count && ReferenceEquals(_due[d], p))
                {
                    Sent(p, tick, _snaps[d], _enteredOf[d], _leftOf[d]);
                    d++;
                }
                DrainSpawns(p);
            }
            _due.Clear();
        }

        void Stamp(Peer p, uint tick)
        {
            ref SnapshotHeader h = ref _repl.Header(p.Id);
            _session.EchoFor(p.Id, tick, out ushort echo, out byte hold, out byte sendLag);
            h.EchoClientTimeMs = echo;
            h.HoldHalfMs = hold;
            h.SendLagHalfMs = sendLag;
            h.OwnerAck = p.NewestOwnerSeq;
        }

        void Sent(Peer p, uint tick, BitWriter snap, List<NetId> entered, List<NetId> left)
        {
            _session.Send(p.Id, Channel.Unreliable, snap);
            p.Started = true;
            p.LastSent = tick;
            p.Packets++;
            if (_repl.Stats(p.Id).BudgetLimited) p.Limited++;

            // whatever entered this peer's interest this frame is queued for a spawn
            // record (one already queued is not queued twice).
            // its own body rides on YourBody: a row here too would spawn it twice
            for (int i = 0; i < entered.Count; i++)
            {
                uint mask = entered[i].Value;
                if (mask == p.Body.Value || OwnArriving(p, entered[i])) continue;

                // HashSet.Add returns false when the id is already queued, so Spawns never holds
                // an id twice. Pending and Spawns always hold the same ids.
                if (p.Pending.Add(mask)) p.Spawns.Add(mask);
            }

            for (int i = 0; i < left.Count; i++)
            {
                NetId id = left[i];
                if (id == p.Body || OwnArriving(p, id)) continue;

                // let go just after a spawn that was never drained: the pair cancels
                // silently and the entity is never built on this peer
                if (p.Pending.Remove(id.Value)) p.Spawns.Remove(id.Value);
                else Despawn(p.Id, id, 1, tick);
            }
        }

        /// <summary>A player avatar owned by this peer: never spawned or despawned for it
        /// through interest.</summary>
        bool OwnArriving(Peer p, NetId id)
        {
            return _meta.TryGetValue(id.Value, out Meta m)
                && m.Kind == EntityKind.Player && _repl.OwnerOf(id) == p.Id;
        }

        /// <summary>Sends a peer's queued spawns in order, up to the spawn byte budget per
        /// frame; a record is never split, so the last one may run over it. Entities gone or
        /// out of interest by now are dropped from the queue.</summary>
        void DrainSpawns(Peer p)
        {
            int budget = _settings.SpawnBytesPerFrame;
            int n = 0;
            // The budget is checked before each record. With 1000 bytes and two 600-byte records,
            // both go (1200 bytes) and the third waits. Skipped entries cost nothing.
            while (n < p.Spawns.Count && budget > 0)
            {
                uint mask = p.Spawns[n++];
                // The id leaves Pending even when skipped. It was never spawned on this peer, so
                // it needs no despawn.
                p.Pending.Remove(mask);
                NetId id = new NetId(mask);
                if (!_meta.TryGetValue(mask, out Meta m) || !_repl.InInterest(p.Id, id)) continue;

                budget -= SendSpawn(p, id, m);
            }
            // One RemoveRange from the front drops everything consumed this frame, sent or
            // skipped.
            if (n > 0) p.Spawns.RemoveRange(0, n);
        }

        int SendSpawn(Peer p, NetId id, Meta m)
        {
            _blob.Reset();
            _world.WriteBlob(id, m.Kind, _blob);

            SpawnRecord rec = new SpawnRecord
            {
                Id = id, Kind = m.Kind, Tick = _capturedTick, Binding = m.Binding, State = _repl.State(id)
            };
            BitWriter w = _session.Record(p.Id, 5);
            ReplicationRecords.WriteSpawn(w, in rec, _blob);
            // The spawn budget is charged the record's byte length plus 3.
            int bytes = w.ByteLength + 3;
            _session.EndRecord(p.Id);
            return bytes;
        }

        void FlushAppearance()
        {
            for (int i = 0; i < _dirty.Count; i++)
            {
                uint mask = _dirty[i];
                if (!_meta.TryGetValue(mask, out Meta m)) continue;
                m.Dirty = false;

                NetId id = new NetId(mask);
                _blob.Reset();
                _world.WriteBlob(id, m.Kind, _blob);

                _peerScratch.Clear();
                _repl.Peers(id, _peerScratch);
                for (int k = 0; k < _peerScratch.Count; k++)
                {
                    if (!_peers.TryGetValue(_peerScratch[k], out Peer p)) continue;
                    // The body's peer is reached by the loop below, so it gets one appearance
                    // record.
                    if (p.Pending.Contains(mask) || p.Body == id) continue; // the new blob rides the spawn record
                    Appearance(p.Id, id);
                }
                for (int p = 0; p < _peerList.Count; p++)
                    if (_peerList[p].Body == id) Appearance(_peerList[p].Id, id);
            }
            _dirty.Clear();
        }

        void Appearance(ulong peer, NetId id)
        {
            ReplicationRecords.WriteAppearance(_session.Record(peer, 7), id, _blob);
            _session.EndRecord(peer);
        }

        void Despawn(ulong peer, NetId id, byte reason, uint tick)
        {
            // the tick is stored as an offset from the peer's batch tick
            int offset = (int)unchecked(tick - _session.BatchTick(peer));
            ReplicationRecords.WriteDespawn(_session.Record(peer, 6), id, reason, offset, _inRequest && peer == _answering);
            _session.EndRecord(peer);
        }

        void Owns(ulong peer, NetId id, bool owned)
        {
            ReplicationRecords.WriteOwns(_session.Record(peer, 4), id, owned);
            _session.EndRecord(peer);
        }

        // -- join, in order, paced --------------------------------------------------------------

        void Join(Peer p)
        {
            int budget = _settings.JoinBytesPerFrame;
            PlayerSlot slot = _slotOf(p.Id);
            // A section is never split across frames. One longer than the remaining budget is
            // still sent whole, and the next waits for the next frame.
            while (p.NextSection < _sections.Count && budget > 0)
            {
                Section s = _sections[p.NextSection++];
                _join.Reset();
                bool wrote;
                try { wrote = s.Writer(slot, _join); }
                catch (Exception ex) { Debug.LogException(ex); wrote = false; }
                // A section whose writer returns false or throws is skipped for good, and the peer
                // moves on to the next.
                if (!wrote) continue;

                int length = _join.ByteLength;
                int parts = JoinChunks.PartsFor(length);
                // Oversized sections are skipped without charging the budget.
                if (parts > 1024)
                {
                    Debug.LogError($"[net] join section '{s.Key}' is {length} bytes; not sent");
                    continue;
                }

                for (int part = 0; part < parts; part++)
                {
                    // Each part carries up to 8192 bytes from offset part × 8192; 20000 bytes in
                    // three parts go as 8192, 8192 and 3616.
                    int offset = part * 8192;
                    int count = Math.Min(8192, length - offset);

                    BitWriter w = _session.Record(p.Id, 12);
                    ChunkHead head = new ChunkHead { Section = s.Id, Part = part, Parts = parts };
                    ReplicationRecords.WriteChunk(w, in head, _join.Buffer, offset, count);
                    _session.EndRecord(p.Id);
                }

                budget -= length;
            }

            // YourBody goes only after the last section, and Joining stays true until then.
            if (p.NextSection < _sections.Count) return; // the rest waits for next frame

            p.Joining = false;
            if (!p.JoinBody.IsNone) YourBody(p, p.JoinBody);
            p.JoinBody = NetId.None;
        }

        void YourBody(Peer p, NetId body)
        {
            if (!_meta.TryGetValue(body.Value, out Meta m))
            {
                Debug.LogWarning($"[net] {nameof(YourBody)} for peer {p.Id}: {body} is not replicated");
                return;
            }

            // The body's spawn goes on record 3 with a local binding, so a queued interest spawn
            // would duplicate it.
            if (p.Pending.Remove(body.Value)) p.Spawns.Remove(body.Value); // sent here instead

            _blob.Reset();
            _world.WriteBlob(body, m.Kind, _blob);

            SpawnRecord rec = new SpawnRecord
            {
                Id = body, Kind = m.Kind, Tick = _capturedTick, Binding = Binding.Local(), State = _repl.State(body),
            };
            ReplicationRecords.WriteSpawn(_session.Record(p.Id, 3), in rec, _blob);
            _session.EndRecord(p.Id);

            p.Body = body;
            // A spectating peer keeps its spectator focus, but the core still learns its body.
            if (!p.HasSpectator)
                Focus(p, new Vector2(Quant.Pos(rec.State.X), Quant.Pos(rec.State.Y)));
            else
                _repl.SetFocus(p.Id, p.Spectator, body);
        }

        // -- dispatcher routes --------------------------------------------------------------------

        void OnOwnerState(ulong peer, BitReader r)
        {
            // the handler gets a reused packet, overwritten by the next one
            OwnerStateCodec.Read(ref r, _owner);
            NoteOwnerState(peer, _owner);
            var handler = OwnerStateReceived;
            if (handler != null) try { handler(peer, _owner); } catch (Exception ex) when (!(ex is WireException)) { Debug.LogException(ex); }
        }

        /// <summary>Records what the server itself reads from an owner-state packet: client
        /// time, snapshot acks and the newest sequence. Public so a packet decoded elsewhere
        /// is noted too.</summary>
        public void NoteOwnerState(ulong peer, OwnerStatePacket packet)
        {
            if (packet == null) return;
            OwnerStates++;
            _session.NoteClientTime(peer, packet.ClientTimeMs);
            // Acks are applied only for peers the core has registered.
            if (_repl.HasClient(peer)) _repl.OnAck(peer, packet.SnapAck, packet.AckBits);

            // Seq 0 is never stored; otherwise only a sequence Seq.Newer judges newer replaces the
            // stored one.
            if (packet.Seq != 0 && _peers.TryGetValue(peer, out Peer pd)
                && (!pd.HasOwnerSeq || Seq.Newer(packet.Seq, pd.NewestOwnerSeq)))
            {
                pd.NewestOwnerSeq = packet.Seq;
                pd.HasOwnerSeq = true;
            }
        }

        /// <summary>Adds the binding key of every scene-placed entity.</summary>
        public void SceneKeys(List<ulong> into)
        {
            foreach (KeyValuePair<uint, Meta> pair in _meta)
                if (pair.Value.Binding.Kind == BindingKind.Scene) into.Add(pair.Value.Binding.Key);
        }

        void OnRequest(ulong peer, BitReader r)
        {
            ushort id = ReplicationRecords.ReadRequest(ref r, out byte req, out BitReader args);

            if (!_windows.TryGetValue(peer, out RequestWindow window))
            {
                window = new RequestWindow();
                _windows.Add(peer, window);
            }

            // A repeated request id gets no reply record at all.
            if (!window.Accept(id))
            {
                RepeatedRequests++;
                return;
            }

            Requests++;

            PlayerSlot who = _slotOf(peer);
            RequestHandler handler = _handlers[req];
            _reply.Reset();

            Deny deny;
            // An unknown code or a peer without a slot is refused without running any handler.
            if (handler == null) deny = Deny.NotMigrated;
            else if (who == null) deny = Deny.NotAllowed;
            else
            {
                // While the handler runs, despawns written to this peer are flagged as part of the
                // reply (see Despawn). The finally clears the flag even when the handler throws.
                _answering = peer;
                _inRequest = true;
                try { deny = handler(who, ref args, _reply); }
                catch (Exception ex) when (!(ex is WireException))
                {
                    Debug.LogException(ex);
                    deny = Deny.Unknown;
                    // A partly written reply from a failed handler is discarded.
                    _reply.Reset();
                }
                finally { _inRequest = false; }

                if (_dirty.Count > 0) FlushAppearance(); // appearance the handler changed goes out before the reply
            }

            ReplicationRecords.WriteReply(_session.Record(peer, 9), id, deny, _reply);
            _session.EndRecord(peer);
        }

        /// <summary>Reads a peek's target, applies the per-peer rate limit, and lets the
        /// first peek handler that knows the target answer it.</summary>
        Deny OnPeek(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            TargetRef target = TargetRef.Read(ref args);
            // Throttled peeks never reach the peek handlers.
            if (!AllowPeek(who.Peer, in target))
            {
                ThrottledPeeks++;
                return Deny.TooSoon;
            }

            for (int i = 0; i < _peeks.Count; i++)
            {
                // A throwing handler is logged and the next one is asked.
                try { if (_peeks[i](who, in target)) return Deny.None; }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            return Deny.Gone; // no handler answered for the target
        }

        bool AllowPeek(ulong peer, in TargetRef target)
        {
            double now = _session.Now;
            if (!_peekLogs.TryGetValue(peer, out PeekLog log))
            {
                log = new PeekLog { Tokens = _settings.PeekBurst, At = now };
                _peekLogs.Add(peer, log);
            }
            // Token bucket: at 2 per second, 0.75 s adds 1.5 tokens, capped at PeekBurst. A new
            // peer starts with a full bucket.
            log.Tokens = Math.Min(_settings.PeekBurst, log.Tokens + Math.Max(0, now - log.At) * _settings.PeeksPerSecond);
            log.At = now;

            // Repeating a target within PeekEverySeconds minus the slack is refused (5 − 0.5 gives
            // 4.5 s). This is checked before tokens, so a refused repeat costs none.
            if (log.Answered.TryGetValue(target, out double last) && now - last < _settings.PeekEverySeconds - _settings.PeekSlackSeconds)
                return false;
            if (log.Tokens < 1) return false;

            log.Tokens -= 1;
            log.Answered[target] = now;
            return true;
        }

        void PrunePeeks(double now)
        {
            // Runs every 10 seconds of session time.
            _nextPeekPrune = now + 10;
            foreach (KeyValuePair<ulong, PeekLog> pair in _peekLogs)
            {
                Dictionary<TargetRef, double> answered = pair.Value.Answered;
                if (answered.Count == 0) continue;
                // Collected first because removing from a Dictionary while enumerating it throws.
                _peekScratch.Clear();
                foreach (KeyValuePair<TargetRef, double> t in answered)
                    if (now - t.Value >= _settings.PeekEverySeconds) _peekScratch.Add(t.Key);
                for (int i = 0; i < _peekScratch.Count; i++) answered.Remove(_peekScratch[i]);
            }
        }

        void OnReadied(JoinInfo join)
        {
            AddPeer(join.Peer);
        }

        void AddPeer(ulong peer)
        {
            if (_peers.ContainsKey(peer)) return;

            // A new peer joins group 1 only when group 0 is larger: counts 3/2 give group 1, 3/3
            // give group 0. Leaving peers are never rebalanced.
            Peer p = new Peer { Id = peer, Group = _group0 > _group1 ? 1 : 0 };
            if (p.Group == 0) _group0++; else _group1++;

            _peers.Add(peer, p);
            _peerList.Add(p);
            _repl.AddClient(peer);

            // the first peer while nothing was streaming has missed the capture pass, so
            // the next frame captures and resamples foci instead of waiting for the next tick
            if (_peerList.Count == 1) _hasCaptured = false;
        }

        void OnLeft(ulong peer, string why)
        {
            // Request and peek state is dropped even for peers that never streamed.
            _windows.Remove(peer);
            _peekLogs.Remove(peer);

            if (!_peers.TryGetValue(peer, out Peer p)) return;
            if (p.Group == 0) _group0--; else _group1--;
            _peers.Remove(peer);
            // List.Remove keeps the remaining peers in order, which the send order relies on.
            _peerList.Remove(p);
            _repl.RemoveClient(peer);
        }

        void UpdateTraffic(double now)
        {
            // The first run has no baseline, so every rate reports 0.
            double elapsed = _statsAt > 0 ? now - _statsAt : 0.0;
            _statsAt = now;
            _nextStats = now + _settings.StatsEverySeconds;

            for (int i = 0; i < _peerList.Count; i++)
            {
                Peer p = _peerList[i];
                ReplicationStats rs = _repl.Stats(p.Id);
                long all = _session.TryGetStats(p.Id, out PeerStats ps) ? ps.BytesOut : 0L;

                long snapDelta = rs.TotalBytes - p.SnapBytesAt;
                long allDelta = all - p.AllBytesAt;
                p.SnapBytesAt = rs.TotalBytes;
                p.AllBytesAt = all;

                // all outbound minus snapshot outbound is what the reliable channels cost
                p.Traffic = new PeerTraffic
                {
                    Peer = p.Id,
                    SnapshotBytesPerSecond = elapsed > 0 ? (float)(snapDelta / elapsed) : 0f,
                    ReliableBytesPerSecond = elapsed > 0 ? (float)(Math.Max(0, allDelta - snapDelta) / elapsed) : 0f,
                    LimitedShare = p.Packets > 0 ? (float)p.Limited / p.Packets : 0f,
                    InInterest = rs.InInterest,
                    PendingSpawns = p.Spawns.Count,
                    LastSnapshotBytes = rs.Bytes,
                    Body = p.Body,
                };
                // Reset each period, so LimitedShare covers one period only.
                p.Packets = 0;
                p.Limited = 0;
            }
        }

        public void Traffic(List<PeerTraffic> into)
        {
            for (int i = 0; i < _peerList.Count; i++) into.Add(_peerList[i].Traffic);
        }

        /// <summary>A multi-line report: tick, rate, entity and peer counts, then for each
        /// streaming peer its snapshot and reliable rates, last snapshot size, entities in
        /// interest, queued spawns and the share of budget-limited snapshots; with names
        /// supplied, who each line is.</summary>
        public string Report(Func<ulong, string> nameOf = null)
        {
            StringBuilder b = new StringBuilder();
            b.Append($"tick {_capturedTick} @ {_settings.Wire.TickHz} Hz, {_ids.Count} entities, {_peerList.Count} peers");
            for (int i = 0; i < _peerList.Count; i++)
            {
                PeerTraffic t = _peerList[i].Traffic;
                string name = nameOf != null ? nameOf(t.Peer) : null;
                b.Append($"\npeer {t.Peer}{(name != null ? " " + name : "")}: snapshots {t.SnapshotBytesPerSecond / 1024f:0.0} KB/s (last {t.LastSnapshotBytes} B), reliable {t.ReliableBytesPerSecond / 1024f:0.0} KB/s, "
                       + $"in interest {t.InInterest}, spawns queued {t.PendingSpawns}, budget-limited {t.LimitedShare * 100f:0}%");
            }
            return b.ToString();
        }

        sealed class Meta
        {
            public EntityKind Kind;
            public Binding Binding;
            /// <summary>
            /// Position of this entity's id in _ids.
            /// </summary>
            public int Index;
            /// <summary>
            /// True exactly while the id is in _dirty.
            /// </summary>
            public bool Dirty;
        }

        sealed class Peer
        {
            public ulong Id;
            public int Group;
            public bool Started;
            /// <summary>
            /// Meaningful only once Started is true.
            /// </summary>
            public uint LastSent;

            public NetId Body;
            public bool HasSpectator;
            public bool HasFocus;
            public Vector2 Spectator;
            public Vector2 Focus;

            /// <summary>
            /// Echoed back to the peer as OwnerAck in every snapshot header.
            /// </summary>
            public ushort NewestOwnerSeq;
            public bool HasOwnerSeq;

            public bool Joining;
            public int NextSection;
            public NetId JoinBody;

            /// <summary>
            /// Spawns keeps the send order; Pending holds the same ids for membership tests. Every
            /// path that removes from one removes from the other.
            /// </summary>
            public readonly List<uint> Spawns = new List<uint>(64);
            public readonly HashSet<uint> Pending = new HashSet<uint>();

            public long SnapBytesAt;
            public long AllBytesAt;
            public int Packets;
            public int Limited;
            public PeerTraffic Traffic;
        }

        sealed class PeekLog
        {
            public double Tokens;
            public double At;
            /// <summary>
            /// When each target was last answered; entries older than PeekEverySeconds are pruned.
            /// </summary>
            public readonly Dictionary<TargetRef, double> Answered = new Dictionary<TargetRef, double>();
        }

        struct Section
        {
            public uint Id;
            public string Key;
            public JoinSectionWriter Writer;
        }
    }
}
