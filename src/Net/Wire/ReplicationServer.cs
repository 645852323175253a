using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// The server's replication brain. Each peer has its own interest set, a priority
    /// accumulator per view and a token bucket; every build accrues credit for pending views,
    /// picks the due ones in priority order and pays the snapshot out of that peer's bucket.
    /// </summary>
    public sealed class ReplicationServer
    {
        private readonly ReplicationConfig _cfg;
        private readonly int _max;
        private readonly Entity[] _entities;
        private readonly EntityState[] _states;
        private readonly Vector2[] _pos; // quantized, cached at Prepare
        private readonly int[] _free;
        private int _freeCount;
        private int _high;
        private int _live;
        private readonly Dictionary<uint, int> _slotOf;
        private readonly InterestGrid _grid;

        // Refs are edges: who currently points at each entity, rebuilt at Prepare.
        private readonly int[] _refHead;
        private readonly int[] _refNext;
        private readonly int[] _refFrom;

        private bool _prepared;
        private uint _preparedTick;

        // Scratch for builds that run on the calling thread.
        private readonly Scratch _main;
        private readonly Dictionary<ulong, Client> _clients = new();
        private readonly List<Client> _clientList = new();
        private Client[] _jobClients = new Client[64];
        private Crew _crew;

        public ReplicationServer(int maxEntities, ReplicationConfig cfg)
        {
            if (maxEntities <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxEntities));
            _cfg = cfg ?? new ReplicationConfig();
            _cfg.Validate();
            _max = maxEntities;
            _entities = new Entity[maxEntities];
            _states = new EntityState[maxEntities];
            _pos = new Vector2[maxEntities];
            _free = new int[maxEntities];
            _slotOf = new Dictionary<uint, int>(maxEntities);
            _grid = new InterestGrid(_cfg.CellSize);
            _refHead = new int[maxEntities];
            // Each entity holds at most two refs (Ref1, Ref2), so there are at most 2 × max edges.
            _refNext = new int[2 * maxEntities];
            _refFrom = new int[2 * maxEntities];
            _main = new Scratch(maxEntities);
        }

        public ReplicationConfig Config => _cfg;
        public int Capacity => _max;
        public int Count => _live;
        public int ClientCount => _clientList.Count;

        // -- Entities ----------------------------------------------------------

        public void Add(NetId id, EntityKind kind, ulong owner)
        {
            if (id.IsNone)
                throw new ArgumentException("NetId none cannot be replicated", nameof(id));
            if (_slotOf.ContainsKey(id.Value))
                throw new ArgumentException($"{id} is already replicated", nameof(id));

            int slot;
            if (_freeCount > 0)
                slot = _free[--_freeCount];
            else if (_high < _max)
                slot = _high++;
            else
                throw new InvalidOperationException($"Replication is full ({_max} entities)");

            _entities[slot] = new Entity { Id = id.Value, Kind = kind, Owner = owner, Live = true };
            // A reused slot must not carry the previous entity's state.
            _states[slot] = default;
            _pos[slot] = Vector2.zero;
            _slotOf.Add(id.Value, slot);
            // The entity sits at the origin until a position is set or Prepare reads its state.
            _grid.Place(slot, Vector2.zero);
            _live++;
            // A slot was added, so the next build re-runs Prepare even within the same tick.
            _prepared = false;
        }

        public void Remove(NetId id)
        {
            if (!_slotOf.TryGetValue(id.Value, out int slot))
                return;
            // The entity is gone: unlike a client that merely left interest, it will never be
            // Added again this tick, so eviction is immediate for everyone.
            for (int i = 0; i < _clientList.Count; i++)
                _clientList[i].Views.Leave(slot);
            _grid.Remove(slot);
            _slotOf.Remove(id.Value);
            _entities[slot] = default;
            _states[slot] = default;
            _free[_freeCount++] = slot;
            _live--;
            _prepared = false;
        }

        public bool Contains(NetId id) => _slotOf.ContainsKey(id.Value);

        public void SetOwner(NetId id, ulong peer) => _entities[SlotOf(id)].Owner = peer;

        public ulong OwnerOf(NetId id) => _entities[SlotOf(id)].Owner;

        public EntityKind KindOf(NetId id) => _entities[SlotOf(id)].Kind;

        /// <summary>
        /// The world's own storage for this entity, so callers write the record in place
        /// instead of copying it. Positions written here are quantized on the next Prepare.
        /// </summary>
        public ref EntityState State(NetId id) => ref _states[SlotOf(id)];

        public void SetPosition(NetId id, Vector2 pos)
        {
            int slot = SlotOf(id);
            _states[slot].X = Quant.Pos(pos.x);
            _states[slot].Y = Quant.Pos(pos.y);
            // Caches the same quantized position Prepare would compute, so interest sees it before
            // the next Prepare.
            _pos[slot] = new Vector2(Quant.Pos(_states[slot].X), Quant.Pos(_states[slot].Y));
            _grid.Place(slot, _pos[slot]);
        }

        public Vector2 PositionOf(NetId id) => _pos[SlotOf(id)];

        private int SlotOf(NetId id)
        {
            if (!_slotOf.TryGetValue(id.Value, out int slot))
                throw new ArgumentException($"{id} is not replicated", nameof(id));
            return slot;
        }

        // -- Clients -----------------------------------------------------------

        public void AddClient(ulong peer)
        {
            if (_clients.ContainsKey(peer))
                return;
            var client = new Client
            {
                Peer = peer,
                Views = new ServerBaselines(_max, _cfg.History),
                Bucket = new TokenBucket(_cfg.BucketBytesPerSecond, _cfg.BucketCapacity),
            };
            _clients.Add(peer, client);
            _clientList.Add(client);
        }

        public void RemoveClient(ulong peer)
        {
            if (!_clients.TryGetValue(peer, out Client client))
                return;
            _clients.Remove(peer);
            _clientList.Remove(client);
        }

        public bool HasClient(ulong peer) => _clients.ContainsKey(peer);

        public void SetFocus(ulong peer, Vector2 focus, NetId ownBody)
        {
            Client client = ClientOf(peer);
            client.Focus = focus;
            client.HasFocus = true;
            client.OwnBody = ownBody;
        }

        /// <summary>An ack confirms the sender actually received that snapshot.</summary>
        public void OnAck(ulong peer, ushort snapSeq) => OnAck(peer, snapSeq, 0);

        public void OnAck(ulong peer, ushort snapSeq, uint ackBits)
        {
            if (!_clients.TryGetValue(peer, out Client client))
                return;
            // Acks run from oldest to newest and finish with snapSeq itself. For snapSeq 100 and
            // ackBits 0b101, this acks 97, then 99, then 100.
            for (int i = 31; i >= 0; i--)
                if (((int)ackBits & (1 << i)) != 0)
                    // bit i names snapSeq - 1 - i.
                    client.Views.Ack((ushort)(snapSeq - 1 - i));
            client.Views.Ack(snapSeq);
        }

        /// <summary>
        /// The header Build last wrote for this peer. Build sets seq, server tick and the
        /// budget flag; every other field keeps what the host stamped into it.
        /// </summary>
        public ref SnapshotHeader Header(ulong peer) => ref ClientOf(peer).Header;

        public ReplicationStats Stats(ulong peer) => ClientOf(peer).Stats;

        public bool InInterest(ulong peer, NetId id)
        {
            if (!_clients.TryGetValue(peer, out Client client))
                return false;
            return _slotOf.TryGetValue(id.Value, out int slot) && client.Views.Has(slot);
        }

        public void Peers(NetId id, List<ulong> into)
        {
            if (!_slotOf.TryGetValue(id.Value, out int slot))
                return;
            for (int i = 0; i < _clientList.Count; i++)
                if (_clientList[i].Views.Has(slot))
                    into.Add(_clientList[i].Peer);
        }

        public void Interest(ulong peer, List<NetId> into)
        {
            Client client = ClientOf(peer);
            for (int i = 0; i < client.Views.Count; i++)
                into.Add(new NetId(client.Views[i].Id));
        }

        private Client ClientOf(ulong peer)
        {
            if (!_clients.TryGetValue(peer, out Client client))
                throw new ArgumentException($"Unknown client {peer}", nameof(peer));
            return client;
        }

        // -- Build 1: shared precompute ------------------------------------------

        /// <summary>
        /// Shared across every peer this step: re-quantize positions and rebuild the
        /// reference edges.
        /// </summary>
        public void Prepare()
        {
            // Reset reference heads, quantize and cache positions, then rebuild the edges.
            for (int slot = 0; slot < _high; slot++)
            {
                // Heads reset for dead slots too, so an edge walk on any slot below _high ends at
                // -1.
                _refHead[slot] = -1;
                if (_entities[slot].Live)
                {
                    // positions cache the quantized values
                    var p = new Vector2(Quant.Pos(_states[slot].X), Quant.Pos(_states[slot].Y));
                    _pos[slot] = p;
                    // The grid is re-placed here because State writes positions in place without
                    // touching it.
                    _grid.Place(slot, p);
                }
            }
            int nodes = 0;
            for (int slot = 0; slot < _high; slot++)
            {
                if (!_entities[slot].Live)
                    continue;
                Link(slot, _states[slot].Ref1, ref nodes);
                Link(slot, _states[slot].Ref2, ref nodes);
            }
            _prepared = true;
        }

        private void Link(int from, uint target, ref int nodes)
        {
            // Empty refs and self-refs make no edge. A target that is not replicated is skipped
            // too.
            if (target == 0 || target == _entities[from].Id)
                return;
            if (!_slotOf.TryGetValue(target, out int to))
                return;
            _refFrom[nodes] = from;
            _refNext[nodes] = _refHead[to];
            _refHead[to] = nodes;
            nodes++;
        }

        // -- Build 2: per peer ---------------------------------------------------

        /// <summary>
        /// Call once per client per send step. `entered` and `left` collect the views that
        /// joined or left this peer's interest during the build.
        /// </summary>
        public void Build(ulong peer, uint tick, BitWriter snapshot,
            List<NetId> entered, List<NetId> left)
        {
            Client c = ClientOf(peer);
            PrepareFor(tick);
            Build(c, peer, tick, snapshot, entered, left, _main);
        }

        /// <summary>
        /// Build several peers' snapshots for one tick. The shared precompute is done once
        /// for the whole batch; with Config.BuildThreads above zero the builds run on the
        /// build crew together with the calling thread.
        ///
        /// Every shared structure a build reads is left unchanged here (positions, grid,
        /// entity states, reference lists, client lists), each job carries its own output
        /// writer and each thread its own scratch.
        /// </summary>
        public void BuildMany(uint tick, BuildJob[] jobs, int count)
        {
            if (_jobClients.Length < count)
                Array.Resize(ref _jobClients,
                    Math.Max(count, _jobClients.Length * 2));
            for (int i = 0; i < count; i++)
                _jobClients[i] = ClientOf(jobs[i].Peer);
            PrepareFor(tick);

            // A single job, or zero threads configured, runs on the caller with _main.
            if (_cfg.BuildThreads > 0 && count > 1)
            {
                if (_crew == null)
                    _crew = new Crew(this, _cfg.BuildThreads);
                _crew.Run(jobs, count, tick);
            }
            else
                for (int i = 0; i < count; i++)
                {
                    BuildJob job = jobs[i];
                    Build(_jobClients[i], job.Peer, tick, job.Snapshot,
                        job.Entered, job.Left, _main);
                }
            // Release this batch's clients before the caller may Remove one.
            Array.Clear(_jobClients, 0, count);
        }

        public void Dispose()
        {
            // A later BuildMany with threads configured starts a fresh crew.
            _crew?.Stop();
            _crew = null;
        }

        private void PrepareFor(uint tick)
        {
            // One shared build per tick; Prepare reads only world state, which does not
            // change between a tick's sends.
            if (!_prepared || tick != _preparedTick)
            {
                Prepare();
                _preparedTick = tick;
            }
        }

        private void Build(Client c, ulong peer, uint tick, BitWriter snapshot,
            List<NetId> entered, List<NetId> left, Scratch sc)
        {
            // -- Interest, distances, requirements.
            int ownSlot = !c.OwnBody.IsNone && _slotOf.TryGetValue(c.OwnBody.Value, out int so)
                ? so : -1;
            int enteredCount = UpdateInterest(c, ownSlot, entered, left, out int leftCount, sc);

            // -- Header, and the refill for the ticks since this peer's last build.
            // seq 0 stays reserved: on wrap, skip it.
            c.Seq++;
            if (c.Seq == 0)
                c.Seq = 1;
            ushort seq = c.Seq;
            // BeginPacket must run before Choose, which asks BaselineFor about this seq.
            c.Views.BeginPacket(seq);
            int player = Choose(c, peer, seq, sc);

            // Link rate follows the number of players in this peer's interest.
            c.Bucket.RatePerSecond = _cfg.RateFor(player);
            if (c.Started)
            {
                uint elapsed = tick - c.LastTick;
                // Unsigned subtraction makes this monotonic. Tick 100 after 97 gives 3 ticks of
                // refill. Tick 97 after 100 wraps to 4294967293, fails the test and refills
                // nothing.
                if (elapsed < 2147483648u) // monotonic: a stall refills, a reorder does not refund
                    c.Bucket.Refill(elapsed / (float)_cfg.TickHz);
            }
            c.Started = true;
            c.LastTick = tick;

            c.Header.Seq = seq;
            c.Header.ServerTick = tick;
            int headerBits = c.Header.Bytes;
            // Payload room: available link bytes capped at MaxPacketBytes, minus the header
            // and two bytes of framing.
            int payloadBytes = Math.Min(_cfg.MaxPacketBytes,
                Math.Max(c.Bucket.Available, headerBits + 2)) - headerBits - 2;
            bool budgetLimited = Select(c, payloadBytes * 8, sc);
            c.Header.BudgetLimited = budgetLimited;
            // Select chose in priority order, and this re-sorts by id. prevId starts at 0, so ids
            // 5, 9, 12 go out as deltas 5, 4, 3.
            SortPicks(sc);
            sc.Records.Reset();
            uint prevId = 0;
            int fullSelected = 0;
            for (int i = 0; i < sc.PickCount; i++)
            {
                ref Pick pick = ref sc.Picks[i];
                ref BaselineView view = ref c.Views[pick.View];
                // A full record is encoded against the empty state with age 0.
                EntityState baseline = pick.Full ? default : view.Acked;
                StateCodec.WriteRecord(sc.Records, pick.Id - prevId,
                    pick.Full ? 0 : pick.Age, pick.Mask, pick.State, baseline);
                prevId = pick.Id;
                // Sender semantics: the cached baseline becomes what was sent.
                EntityState merged = baseline;
                StateCodec.Merge(ref merged, pick.State, pick.Mask);
                c.Views.Sent(pick.View, merged);
                // Credit is spent when the record is written.
                Priority.Written(ref view.Accum, view.Weight);
                if (pick.Full)
                    fullSelected++;
            }

            snapshot.Reset();
            SnapshotWriter.WriteHeader(snapshot, in c.Header);
            SnapshotWriter.WriteCount(snapshot, sc.PickCount);
            SnapshotWriter.Append(snapshot, sc.Records);
            c.Bucket.Spend(snapshot.ByteLength);
            // Value snapshot for inspectors: everything above is already final.
            c.Stats.Bytes = snapshot.ByteLength;
            c.Stats.Records = sc.PickCount;
            c.Stats.FullRecords = fullSelected;
            // Due but left out of this packet.
            c.Stats.Pending = sc.OrderCount - sc.PickCount;
            c.Stats.InInterest = c.Views.Count;
            c.Stats.Entered = enteredCount;
            c.Stats.Left = leftCount;
            c.Stats.BudgetLimited = budgetLimited;
            c.Stats.Tokens = c.Bucket.Tokens;
            c.Stats.TotalBytes += snapshot.ByteLength;
            c.Stats.Packets++;
        }

        // -- Interest ------------------------------------------------------------

        /// <summary>Whether an entity must stay in this peer's interest regardless of range.</summary>
        private bool Forced(int slot, int ownSlot, float distance)
        {
            // With KeepPlayers, players are forced at any distance. Otherwise forcing needs an own
            // body and distance within ForceMaxRadius. A NaN distance fails this test.
            if (_cfg.KeepPlayers && _entities[slot].Kind == EntityKind.Player)
                return true;
            if (ownSlot < 0 || !(distance <= _cfg.ForceMaxRadius))
                return false;
            uint ownId = _entities[ownSlot].Id;
            uint id = _entities[slot].Id;
            ref EntityState theirs = ref _states[slot];
            if (theirs.Ref1 == ownId || theirs.Ref2 == ownId)
                return true;
            ref EntityState ours = ref _states[ownSlot];
            // A ref from the own body forces only within LeaveRadius as well. A ref to the own
            // body needs only ForceMaxRadius.
            return distance <= _cfg.LeaveRadius && (ours.Ref1 == id || ours.Ref2 == id);
        }

        private int UpdateInterest(Client c, int ownSlot,
            List<NetId> entered, List<NetId> left, out int leftCount, Scratch sc)
        {
            leftCount = 0;
            var views = c.Views;
            // Without a focus, interest is left exactly as it was.
            if (!c.HasFocus)
                return 0;
            Vector2 f = c.Focus;
            // Walks from the end because Leave changes the view list during the walk.
            for (int i = views.Count - 1; i >= 0; i--)
            {
                ref BaselineView v = ref views[i];
                int slot = v.Slot;
                float d = (_pos[slot] - f).magnitude;
                bool forced = Forced(slot, ownSlot, d);
                // The own body is always dropped, even when forced. Leaving needs distance past
                // LeaveRadius, while entering needs EnterRadius.
                if (slot == ownSlot || (!forced && d > _cfg.LeaveRadius))
                {
                    // Drop from interest.
                    left?.Add(new NetId(v.Id));
                    views.Leave(slot);
                    leftCount++;
                }
                else
                {
                    // Kept view: distance and forced flag refresh each build.
                    v.Distance = d;
                    v.Forced = forced;
                }
            }
            // Enter proposals. Collect every legal candidate first, then sort and apply
            // the per-build cap.
            sc.EnterCount = 0;
            // Bumping the stamp dedupes candidates across grid, player and ref sources without
            // clearing the array.
            sc.StampNow++;
            sc.Query.Clear();
            _grid.Query(f, _cfg.EnterRadius, sc.Query);
            for (int i = 0; i < sc.Query.Count; i++)
            {
                int slot = sc.Query[i];
                if (slot == ownSlot || views.Has(slot) || sc.Stamp[slot] == sc.StampNow)
                    continue;
                float d = (_pos[slot] - f).magnitude;
                // The grid returns cell-level candidates, so exact distance is checked here.
                if (!(d <= _cfg.EnterRadius))
                    continue;
                AddEnter(sc, slot, d, Forced(slot, ownSlot, d));
            }
            // Required entities join the candidates wherever they are; forced candidates
            // sort ahead of the rest.
            if (_cfg.KeepPlayers)
                for (int slot = 0; slot < _high; slot++)
                    if (_entities[slot].Live && _entities[slot].Kind == EntityKind.Player)
                        TryForce(sc, slot, ownSlot, views, f);
            if (ownSlot >= 0)
            {
                // Entities that reference this body.
                for (int e = _refHead[ownSlot]; e >= 0; e = _refNext[e])
                    TryForce(sc, _refFrom[e], ownSlot, views, f);
                // Entities this body references.
                ref EntityState own = ref _states[ownSlot];
                if (own.Ref1 != 0 && _slotOf.TryGetValue(own.Ref1, out int r1))
                    TryForce(sc, r1, ownSlot, views, f);
                if (own.Ref2 != 0 && _slotOf.TryGetValue(own.Ref2, out int r2))
                    TryForce(sc, r2, ownSlot, views, f);
            }
            SortEnter(sc);
            // Forced candidates sort first, so they take the cap before nearer unforced ones. Any
            // beyond the cap wait for a later build.
            int enterCount = Math.Min(sc.EnterCount, _cfg.MaxEnterPerBuild);
            for (int i = 0; i < enterCount; i++)
            {
                EnterCandidate c2 = sc.Enter[i];
                int slot = c2.Slot;
                int v = views.Enter(slot, _entities[slot].Id);
                ref BaselineView view = ref views[v];
                view.Distance = c2.Distance;
                view.Forced = c2.Forced;
                entered?.Add(new NetId(_entities[slot].Id));
            }
            return enterCount;
        }

        private void TryForce(Scratch sc, int slot, int ownSlot, ServerBaselines views,
            Vector2 focus)
        {
            if (slot == ownSlot || views.Has(slot) || sc.Stamp[slot] == sc.StampNow)
                return;
            float d = (_pos[slot] - focus).magnitude;
            if (!Forced(slot, ownSlot, d))
                return;
            AddEnter(sc, slot, d, true);
        }

        private void AddEnter(Scratch sc, int slot, float d, bool forced)
        {
            sc.Stamp[slot] = sc.StampNow;
            if (sc.EnterCount == sc.Enter.Length)
                Array.Resize(ref sc.Enter, sc.Enter.Length * 2);
            sc.Enter[sc.EnterCount++] = new EnterCandidate
                { Slot = slot, Distance = d, Forced = forced };
        }

        /// <summary>
        /// Deterministic, allocation-free Shell sort: forced candidates first, then the
        /// nearest, then the lowest slot.
        /// </summary>
        private static void SortEnter(Scratch sc)
        {
            for (int gap = Gap(sc.EnterCount); gap > 0; gap = NextGap(gap))
                for (int i = gap; i < sc.EnterCount; i++)
                {
                    EnterCandidate item = sc.Enter[i];
                    int j = i;
                    while (j >= gap && EnterBefore(in item, in sc.Enter[j - gap]))
                    {
                        sc.Enter[j] = sc.Enter[j - gap];
                        j -= gap;
                    }
                    sc.Enter[j] = item;
                }
        }

        private static bool EnterBefore(in EnterCandidate a, in EnterCandidate b)
        {
            if (a.Forced != b.Forced)
                return a.Forced;
            // The slot tiebreak makes the order total and deterministic.
            return a.Distance != b.Distance
                ? a.Distance < b.Distance
                : a.Slot < b.Slot;
        }

        // -- Choose + spend ------------------------------------------------------

        /// <summary>
        /// The cadence decision: every view accrues priority credit, and every pending view
        /// that is due joins this packet's candidate order.
        /// </summary>
        private int Choose(Client c, ulong peer, ushort seq, Scratch sc)
        {
            var views = c.Views;
            sc.OrderCount = 0;
            int playerRecords = 0;
            for (int i = 0; i < views.Count; i++)
            {
                ref BaselineView v = ref views[i];
                int slot = v.Slot;
                if (_entities[slot].Kind == EntityKind.Player)
                    playerRecords++;
                // Owner 0 means unowned. Owned entities never enter this peer's order.
                if (_entities[slot].Owner != 0 && _entities[slot].Owner == peer)
                {
                    // Entities the peer owns are not sent to it and hold no credit.
                    v.Accum = 0;
                    continue;
                }
                // Pending uses the normalized state the build sends.
                EntityState now = _states[slot];
                StateCodec.Normalize(ref now);
                bool haveBaseline = views.BaselineFor(i, seq, out int _);
                // A view is pending while never acked, while anything it counts changed since the
                // ack, or while a send is still unacked. Only the low 16 bits count, minus bit
                // 0x4000 (see Changes).
                bool pending = !v.HasAcked || (ushort)(Changes(now.Diff(v.Acked))) != 0 || v.SentSinceAck;
                v.Weight = Priority.Weight(v.Distance, v.Forced, _cfg);
                Priority.Accrue(ref v.Accum, v.Weight, pending);
                if (!pending || !Priority.Due(v.Accum))
                    continue;
                if (sc.OrderCount == sc.Order.Length)
                {
                    Array.Resize(ref sc.Order, sc.Order.Length * 2);
                    Array.Resize(ref sc.OrderFull, sc.OrderFull.Length * 2);
                }
                sc.Order[sc.OrderCount] = i;
                // Full when no baseline exists for this seq.
                sc.OrderFull[sc.OrderCount] = !haveBaseline;
                sc.OrderCount++;
            }
            // The static comparator reads views through scratch. Clearing the field afterwards
            // keeps scratch from holding this client's views.
            sc.SortViews = views;
            SortOrder(sc);
            sc.SortViews = null;
            return playerRecords;
        }

        private static void SortOrder(Scratch sc)
        {
            for (int gap = Gap(sc.OrderCount); gap > 0; gap = NextGap(gap))
                for (int i = gap; i < sc.OrderCount; i++)
                {
                    int view = sc.Order[i];
                    bool full = sc.OrderFull[i];
                    int j = i;
                    while (j >= gap && OrderBefore(sc, view, full,
                        sc.Order[j - gap], sc.OrderFull[j - gap]))
                    {
                        sc.Order[j] = sc.Order[j - gap];
                        sc.OrderFull[j] = sc.OrderFull[j - gap];
                        j -= gap;
                    }
                    sc.Order[j] = view;
                    sc.OrderFull[j] = full;
                }
        }

        private static bool OrderBefore(Scratch sc, int a, bool aFull, int b, bool bFull)
        {
            ref BaselineView av = ref sc.SortViews[a];
            ref BaselineView bv = ref sc.SortViews[b];
            int decision = Priority.Compare(aFull, av.Accum, av.Distance,
                bFull, bv.Accum, bv.Distance);
            // The id tiebreak makes the order total, so equal priorities sort the same way every
            // build.
            return decision != 0 ? decision < 0
                : av.Id < bv.Id;
        }

        /// <summary>
        /// Fill the packet in priority order. A due view whose record does not fit this packet
        /// STAYS due and its accumulator is untouched, which is what puts it first next packet.
        /// </summary>
        private bool Select(Client c, int budgetBits, Scratch sc)
        {
            var views = c.Views;
            sc.PickCount = 0;
            int bitsUsed = 0;
            int fullUsed = 0;
            bool budgetLimited = false;
            for (int pass = 0; pass < sc.OrderCount; pass++)
            {
                // Order holds view indices, not entity slots, so this index goes to views[] and
                // BaselineFor. v.Slot is the entity slot.
                int slot = sc.Order[pass];
                bool full = sc.OrderFull[pass];
                ref BaselineView v = ref views[slot];
                // This is continue, not break: a later delta record may still fit after a full
                // record is skipped.
                if (full && fullUsed >= _cfg.MaxFullPerPacket)
                {
                    // Records over the full-record cap remain due, keep their credit, and
                    // mark the packet budget limited.
                    budgetLimited = true;
                    continue;
                }
                EntityState now = _states[v.Slot];
                StateCodec.Normalize(ref now); // the send path the diff saw
                int age = 0;
                StateField diff;
                int recordBits;
                if (full)
                {
                    // Exact diff against an empty state.
                    EntityState truth = default; // empty base for a full record
                    diff = StateCodec.ExactDiff(now, truth);
                    recordBits = StateCodec.RecordBits(v.Id, 0, diff, now, truth);
                }
                else
                {
                    views.BaselineFor(slot, c.Seq, out age);
                    diff = now.Diff(v.Acked); // exact copied-field mask
                    // A view pending only through SentSinceAck carries an empty record.
                    if (Changes(diff) == StateField.None)
                        diff = StateField.None;
                    recordBits = StateCodec.RecordBits(v.Id, age, diff, now, v.Acked);
                }
                // Stopping here keeps priority order. A due view that does not fit keeps its
                // credit.
                if (bitsUsed + recordBits > budgetBits)
                {
                    // Byte budget: stop in priority order rather than skipping to pack
                    // smaller later records (skipping starves the big ones forever).
                    budgetLimited = true;
                    break;
                }
                bitsUsed += recordBits;
                if (full)
                    fullUsed++;
                if (sc.PickCount == sc.Picks.Length)
                    Array.Resize(ref sc.Picks, sc.Picks.Length * 2);
                sc.Picks[sc.PickCount++] = new Pick
                {
                    View = slot, Id = v.Id, Full = full, Age = age, Mask = diff, State = now,
                };
            }
            return budgetLimited;
        }

        /// <summary>
        /// Bit 0x4000 alone never makes a view differ from its acked state.
        /// </summary>
        private static StateField Changes(StateField diff) =>
            diff & (StateField)0xBFFF;

        private static void SortPicks(Scratch sc)
        {
            // Records carry id deltas, so picks go out in ascending id order.
            for (int gap = Gap(sc.PickCount); gap > 0; gap = NextGap(gap))
                for (int i = gap; i < sc.PickCount; i++)
                {
                    Pick item = sc.Picks[i];
                    int j = i;
                    while (j >= gap && sc.Picks[j - gap].Id > item.Id)
                    {
                        sc.Picks[j] = sc.Picks[j - gap];
                        j -= gap;
                    }
                    sc.Picks[j] = item;
                }
        }

        private static int Gap(int n)
        {
            // Gaps grow 1, 3, 7, 16, 37 while below n/3. For n = 20 the first gap is 7, then 3,
            // then 1. For n ≤ 1 there is no pass.
            int gap = 1;
            while (gap < n / 3)
                gap = gap * 9 / 4 + 1;
            return n > 1 ? gap : 0;
        }

        /// <summary>
        /// The last pass always uses gap 1, a plain insertion sort, so the result is fully sorted.
        /// </summary>
        private static int NextGap(int gap) => gap == 1 ? 0 : Math.Max(1, gap * 4 / 9);

        // -- Types ---------------------------------------------------------------

        private struct EnterCandidate
        {
            public int Slot;
            public float Distance;
            public bool Forced;
        }

        private sealed class Client
        {
            public ulong Peer;
            public ServerBaselines Views;
            public Vector2 Focus;
            public bool HasFocus;
            public NetId OwnBody;
            public ushort Seq;
            public TokenBucket Bucket;
            public bool Started;
            public uint LastTick;
            public SnapshotHeader Header;
            public ReplicationStats Stats;
        }

        /// <summary>Every per-peer scratch one select/build pass touches, so passes for
        /// different peers may run concurrently without sharing any of it.</summary>
        private sealed class Scratch
        {
            public readonly List<int> Query = new(256);
            public EnterCandidate[] Enter = new EnterCandidate[64];
            public int EnterCount;
            public readonly int[] Stamp;
            public int StampNow;
            public int[] Order = new int[64];
            public bool[] OrderFull = new bool[64];
            public int OrderCount;
            public Pick[] Picks = new Pick[64];
            public int PickCount;
            public readonly BitWriter Records = new(2048);
            public ServerBaselines SortViews; // comparator view, set for the sort's duration
            public Scratch(int maxEntities) => Stamp = new int[maxEntities];
        }

        /// <summary>
        /// The build crew: long-lived helper threads that claim work items off a shared
        /// cursor. Threads cost a wake once per batch, never an allocation per tick.
        /// </summary>
        private sealed class Crew
        {
            private readonly ReplicationServer _owner;
            private readonly Scratch[] _scratch;
            private BuildJob[] _jobs;
            private int _next, _count, _busy, _helpers;
            private uint _tick;
            private Exception _failed;
            private volatile bool _stop;
            private readonly System.Threading.SemaphoreSlim _go = new(0);
            private readonly System.Threading.ManualResetEventSlim _done = new(false);

            public Crew(ReplicationServer owner, int helpers)
            {
                _owner = owner;
                _helpers = helpers;
                _scratch = new Scratch[helpers];
                for (int i = 0; i < helpers; i++)
                {
                    _scratch[i] = new Scratch(owner._max);
                    var t = new System.Threading.Thread(Loop)
                    {
                        IsBackground = true, Name = "Net build " + i,
                    };
                    // Each helper gets its own scratch. The caller uses _main, so no two
                    // concurrent builds share one.
                    t.Start(_scratch[i]);
                }
            }

            // The caller works too (a build's main thread is otherwise only waiting),
            // so `helpers` threads plus the caller are the whole crew.
            public void Run(BuildJob[] jobs, int count, uint tick)
            {
                _jobs = jobs;
                _count = count;
                _tick = tick;
                // Starts at -1 so the first Interlocked.Increment claims job 0. Each index goes to
                // exactly one thread, and any claim at or past _count ends that thread's loop.
                _next = -1;
                _failed = null;
                // Only helpers count down. The caller's own Work is covered by the call returning.
                _busy = _helpers;
                // Reset before the release, so the last helper's Set for this batch cannot be
                // lost.
                _done.Reset();
                _go.Release(_helpers);
                try
                {
                    Work(_owner._main);
                }
                finally
                {
                    // An exception from the caller's own Work still waits here for the helpers
                    // before it propagates.
                    _done.Wait(); // helpers never touch _jobs once _busy reaches zero
                    _jobs = null;
                }
                if (_failed != null)
                    throw new InvalidOperationException(
                        "A snapshot build failed on the build crew", _failed);
            }

            public void Stop()
            {
                _stop = true;
                // Wakes each parked helper once, so it sees _stop and exits its loop.
                _go.Release(_helpers);
            }

            private void Loop(object state)
            {
                var sc = (Scratch)state;
                while (true)
                {
                    _go.Wait();
                    if (_stop)
                        return;
                    try
                    {
                        Work(sc);
                    }
                    catch (Exception e)
                    {
                        // The first failure is kept and later ones are dropped. The helper still
                        // counts down, so Run's wait always ends.
                        System.Threading.Interlocked.CompareExchange(ref _failed, e, null);
                    }
                    if (System.Threading.Interlocked.Decrement(ref _busy) == 0)
                        _done.Set();
                }
            }

            private void Work(Scratch sc)
            {
                int i;
                while ((i = System.Threading.Interlocked.Increment(ref _next)) < _count)
                {
                    BuildJob job = _jobs[i];
                    _owner.Build(_owner._jobClients[i], job.Peer, _tick,
                        job.Snapshot, job.Entered, job.Left, sc);
                }
            }
        }

        /// <summary>
        /// One send step inside a batch: the peer, its output writer, and the
        /// entered/left lists the build fills.
        /// </summary>
        public struct BuildJob
        {
            public ulong Peer;
            public BitWriter Snapshot;
            public List<NetId> Entered;
            public List<NetId> Left;
        }

        private struct Pick
        {
            public int View;
            public uint Id;
            public bool Full;
            public int Age;
            public StateField Mask;
            public EntityState State; // already normalized for this peer's build
        }

        private struct Entity
        {
            public uint Id;
            public EntityKind Kind;
            public ulong Owner;
            public bool Live;
        }
    }
}
