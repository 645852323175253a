using System;
using System.Collections.Generic;
using Net.Combat;

namespace Net.Wire
{
    /// <summary>
    /// The remote side, for one client. It is fed snapshots and keeps, per entity, a buffer of states to
    /// interpolate between at a render tick that lags the server's tick counter by a jitter-derived delay.
    ///
    /// It knows nothing of sockets or sprites: the caller gives it the bits of a snapshot the moment they arrive
    /// (Read) and asks, when it wants to draw a frame, what each entity looked like at the render tick (Sample).
    ///
    /// Each entity keeps an EntityHistory of the snapshots it appeared in, and an incoming record either carries a
    /// full state or names how many snapshots back its delta baseline lies. A record whose baseline has fallen out of
    /// that history cannot be decoded: Read skips the entity and reports false, so the snapshot is not acked and the
    /// server sends a full state again.
    ///
    /// Seq is the server's packet counter. The client keys snapshots by its own running count rather than by the
    /// 16 bit value (which wraps at 65535), records which of the last 64 arrived and which were decoded entirely, and
    /// builds from that the ack it sends back.
    /// </summary>
    public sealed class ReplicationClient
    {
        readonly ReplicationConfig _cfg;

        bool _hasSnapshot;
        bool _hasAck;
        long _newestFull;   // newest snapshot decoded ENTIRELY - the only thing accepted as an ack
        long _seenFull;     // newest snapshot of any kind - what the orphan clock runs against
        ulong _seenMask;    // the last 64 snapshots, bit 0 is _seenFull
        // The same bits for "complete". A partial snapshot must not become an ack, or the server would go on
        // sending deltas against a baseline this client does not have.
        ulong _completeMask;
        long _lastFull;     // own full seq of the newest snapshot read, whose header is _last
        SnapshotHeader _last;

        // ---- the jitter estimator ----

        // The last _cfg.JitterWindow arrivals' lateness, and a sorted copy of them.
        readonly float[] _lateness;
        readonly float[] _sorted;
        int _latenessCount, _latenessNext;
        float _delayMs;
        float _targetMs;
        float _jitterMs;
        // The smallest lateness in the window - the floor the jitter is measured from, so a steady connection reads
        // as zero jitter.
        float _baseMs;
        // Recent worst send lag: max(last, slowly faded max).
        float _lagMostMs;
        bool _hasLag;
        uint _lagTick;

        public const float LagFadeMsPerSecond = 0.25f;
        // False until enough arrivals were seen, so the first ones seat the delay at its target rather than at the
        // floor and then wait behind however much of a climb that is.
        bool _delayStarted;

        double _lastNow, _lastRender;
        bool _hasRender;

        float[] _needs, _needSorted;
        int _needCount, _needNext;
        float _needMs;
        bool _needDirty;

        // How far past the newest buffered sample a new one may lie and still count as a late fill.
        public const double NeedGapTicks = 4d;

        // Ids dropped recently, so a delta for one of them does not mark its snapshot incomplete.
        int _goneNext;
        public const float NeedMarginMs = 2f;

        readonly Dictionary<uint, Track> _tracks = new Dictionary<uint, Track>();
        readonly List<Track> _trackList = new List<Track>();
        readonly Stack<Track> _pool = new Stack<Track>();

        public SnapshotDelivery Delivery { get; } = new SnapshotDelivery();

        /// <summary>The server tick now, used by the Read overload that takes none.</summary>
        public double ServerTickNow { get; set; } = double.NaN;

        readonly uint[] _gone = new uint[256];

        /// <summary>
        /// A null config gets the defaults. Validate throws before any buffer is sized, so a bad
        /// setting never yields a half-built client.
        /// </summary>
        public ReplicationClient(ReplicationConfig cfg) {
            _cfg = cfg ?? new ReplicationConfig();
            _cfg.Validate();
            // Both windows hold at least 4 entries, whatever the config says.
            _lateness = new float[Math.Max(4, _cfg.JitterWindow)];
            _sorted = new float[_lateness.Length];
            _needs = new float[Math.Max(4, _cfg.NeedWindow)];
            _needSorted = new float[_needs.Length];
            // Until arrivals come in, the delay is seated as for zero jitter. At the defaults (25
            // Hz, loose) that is 2 ticks = 80 ms, raised to the 90 ms floor.
            _targetMs = _delayMs = BaseDelayMs(0);
        }

        public ReplicationConfig Config { get { return _cfg; } }

        /// <summary>The server seq of the newest snapshot decoded entirely, which the next outgoing packet acks.</summary>
        public ushort NewestSeq { get { return _hasAck ? (ushort)_newestFull : (ushort)0; } }

        /// <summary>
        /// Delta-ack bitfield for the next outgoing packet.
        /// Bit n stands for the snapshot n + 1 before NewestSeq; a set bit means that older snapshot was decoded
        /// entirely and is available as a delta baseline. Bits whose packet was lost or incomplete remain zero.
        /// </summary>
        public uint AckBits {
            // The result is 32 bits, so only 32 older snapshots can be acked.
            get {
                if (!_hasAck) return 0u;
                // Example: _seenFull 100, _newestFull 98 gives shift 3, so result bit 0 is mask
                // bit 3, which is snapshot 97, one before the ack.
                var shift = _seenFull - _newestFull + 1;
                return shift < 64 ? (uint)(_completeMask >> (int)shift) : 0u;
            }
        }

        public bool HasSnapshot { get { return _hasSnapshot; } }

        /// <summary>The header of the newest snapshot read.</summary>
        public SnapshotHeader LastHeader { get { return _last; } }

        public int Tracked { get { return _trackList.Count; } }
        public int SpawnedCount {
            get {
                var n = 0;
                for (var i = 0; i < _trackList.Count; i++)
                    if (_trackList[i].Spawned) n++;
                return n;
            }
        }

        /// <summary>
        /// Feed one snapshot's bits, read at <see cref="ServerTickNow"/>.
        /// </summary>
        public bool Read(ref BitReader snapshot, out ushort seq) {
            var ok = Read(ref snapshot, ServerTickNow, out var header);
            seq = header.Seq;
            return ok;
        }

        /// <summary>
        /// Feed one snapshot's bits, from its header on.
        ///
        /// False for a snapshot too old to place, one read before, or one with a record whose baseline is unknown.
        /// Only a snapshot decoded entirely moves the ack, and the ack never moves backwards.
        /// </summary>
        public bool Read(ref BitReader snapshot, double serverTickNow, out SnapshotHeader header) {
            header = SnapshotReader.ReadHeader(ref snapshot);
            var seq = header.Seq;
            // The 16 bit seq is placed on the running count by its distance from the newest one
            // seen. The first snapshot starts the count at its own seq.
            var full = _hasSnapshot ? _seenFull + Seq.Diff(seq, (ushort)_seenFull) : seq;
            // Anything 64 or more behind the newest cannot be recorded in the masks, so it is
            // refused outright.
            if (_hasSnapshot && full <= _seenFull - 64) return false;

            var repeat = Seen(full);
            var count = SnapshotReader.ReadCount(ref snapshot);
            // A repeat does not feed the jitter window twice. A NaN clock means no timing at all.
            // Example for the lag: 20 half ms = 40 ms = 1 tick at 25 Hz.
            if (!repeat && !double.IsNaN(serverTickNow)) {
                // The sender's lag arrives as half milliseconds; Arrived wants ticks.
                Arrived(header.ServerTick, header.SendLagHalfMs * 2d * _cfg.TickHz / 1000d, serverTickNow);
            }

            var complete = true;
            uint id = 0;
            for (var i = 0; i < count; i++) {
                StateCodec.ReadRecordHead(ref snapshot, out uint gap, out int refBack, out StateField fields);
                // Ids arrive as positive gaps from the previous id, so they strictly increase. A
                // zero gap, or one that would pass uint.MaxValue, is a broken stream.
                if (gap == 0 || gap > uint.MaxValue - id) throw new WireException("Snapshot ids out of order");
                id += gap;
                var isFull = refBack == 0;
                _tracks.TryGetValue(id, out var t);
                EntityState next = default;
                var haveBase = true;
                if (!isFull) {
                    // A delta for an id dropped recently leaves the snapshot complete. Any other
                    // unknown id means a baseline is missing.
                    if (t == null) { haveBase = false; if (!RecentlyGone(id)) complete = false; }
                    else if (!t.History.TryGet(full - refBack, out next)) {
                        haveBase = false; complete = false;
                    }
                }
                // The fields are read either way, to keep the stream in step.
                StateCodec.ReadFields(ref snapshot, ref next, fields, isFull);
                // A repeat is still decoded to stay in step, but its states are already held.
                if (haveBase && !repeat) {
                    if (t == null) t = NewTrack(id);
                    Keep(t, full, header.ServerTick, in next, serverTickNow);
                }
            }

            // A repeat leaves Delivery, the masks and the ack alone.
            if (repeat) return false;
            Delivery.Observe(seq);
            MarkSeen(full, complete);
            // Only a complete snapshot newer than the current ack moves it.
            if (complete && (!_hasAck || full > _newestFull)) {
                _newestFull = full;
                _hasAck = true;
            }
            if (!_hasSnapshot || full > _lastFull) {
                _last = header;
                _lastFull = full;
            }
            _hasSnapshot = true;
            // This runs after MarkSeen, so the orphan clock uses the newest _seenFull.
            ForgetOrphans();
            return complete;
        }

        void Keep(Track t, long seq, uint tick, in EntityState s, double serverTickNow) {
            t.History.Put(seq, in s);
            // A state arriving out of order is still kept as a baseline, but it does not set
            // LatestTick.
            if (t.History.NewestSeq == seq) t.LatestTick = tick;
            if (seq > t.LastFull) t.LastFull = seq;
            // Nothing older than the spawn state goes into the interpolation buffer.
            if (t.Spawned && (int)(tick - t.SpawnTick) < 0) return;

            var time = PlayTime(tick, in s);
            // At a clamped offset the play time is unreliable. An older state is dropped, and an
            // unmoved one is held at the last time so the entity stays put.
            if (OffsetClamped(in s) && t.Interp.Count > 0) {
                var last = t.Interp.StateAt(t.Interp.Count - 1, out var lastTime, out _);
                if (time < lastTime) return;
                if (SamePlace(in last, in s)) {
                    t.Interp.Add(lastTime, tick, in s);
                    return;
                }
            }
            // This records how far behind the server clock the buffer's newest sample already was
            // when a close follower arrived. Example: 3 ticks at 25 Hz = 120 ms.
            if (_cfg.TightDelay && s.SampleDt != 0 && t.Interp.Count > 0 && !double.IsNaN(serverTickNow)) {
                var newest = t.Interp.NewestTime;
                if (time > newest && time - newest <= NeedGapTicks)
                    Needed((float)((serverTickNow - newest) * 1000d / _cfg.TickHz));
            }
            t.Interp.Add(time, tick, in s);
        }

        /// <summary>The tick a state is played at: its snapshot tick shifted by its sample offset.</summary>
        public double PlayTime(uint tick, in EntityState s) {
            // SampleDt is in 2 ms steps. Example: 10 at 25 Hz = 10 * 0.002 * 25 = 0.5 tick.
            return tick + s.SampleDt * 0.002 * _cfg.TickHz;
        }

        /// <summary>Whether the state's sample offset sits at the end of its range.</summary>
        public static bool OffsetClamped(in EntityState s) {
            // 127 steps is about 254 ms either way.
            return s.SampleDt >= 127 || s.SampleDt <= -127;
        }

        static bool SamePlace(in EntityState a, in EntityState b) {
            return a.X == b.X && a.Y == b.Y && a.VX == b.VX && a.VY == b.VY;
        }

        // ---- receive windows ----

        bool Seen(long seq) {
            if (!_hasSnapshot) return false;
            var behind = _seenFull - seq;
            // A seq outside the 64 wide window counts as unseen.
            return behind >= 0 && behind < 64 && ((_seenMask >> (int)behind) & 1UL) != 0;
        }

        void MarkSeen(long seq, bool complete) {
            var c = complete ? 1UL : 0UL;
            if (!_hasSnapshot) { _seenFull = seq; _seenMask = 1UL; _completeMask = c; return; }
            var ahead = seq - _seenFull;
            if (ahead > 0) {
                // The explicit 64 check is needed because C# masks a ulong shift count to 6 bits,
                // so << 64 would leave the mask unchanged.
                _seenMask = ahead >= 64 ? 0UL : _seenMask << (int)ahead;
                _completeMask = ahead >= 64 ? 0UL : _completeMask << (int)ahead;
                _seenMask |= 1UL;
                _completeMask |= c;
                _seenFull = seq;
            } else {
                var behind = -ahead;
                if (behind < 64) { _seenMask |= 1UL << (int)behind; _completeMask |= c << (int)behind; }
            }
        }

        void ForgetOrphans() {
            // The loop walks backwards because Drop moves the last entry into the removed slot.
            for (var i = _trackList.Count - 1; i >= 0; i--) {
                var t = _trackList[i];
                // Only unspawned tracks age out. Their clock starts at creation or despawn,
                // through LastFull.
                if (!t.Spawned && _seenFull - t.LastFull > _cfg.OrphanForgetSnapshots) Drop(t, i);
            }
        }

        /// <summary>
        /// Prime an entity with a full state at <paramref name="tick"/>, creating its track if none exists, and make
        /// it answer Sample. Interpolation samples older than that tick are dropped.
        /// </summary>
        public void Spawned(NetId id, uint tick, in EntityState full) {
            // A None id is ignored.
            if (id.IsNone) return;
            if (!_tracks.TryGetValue(id.Value, out var t)) t = NewTrack(id.Value);
            t.Spawned = true;
            t.SpawnTick = tick;
            // Samples older than the spawn are cleared before the spawn state is added, so
            // interpolation cannot start from a previous life.
            t.Interp.DropBefore(tick);
            t.Interp.Add(PlayTime(tick, in full), tick, in full);
        }

        /// <summary>
        /// Return the entity to Sample -> false and forget its interpolation history.
        /// But keep the Track itself: its last received state is a valid baseline, so a later respawn can receive
        /// a delta rather than a full state.
        /// </summary>
        public void Despawned(NetId id) {
            if (!_tracks.TryGetValue(id.Value, out var t)) return;
            t.Spawned = false;
            t.SpawnTick = 0;
            t.Interp.Clear();
            // Restarting the orphan clock at despawn gives the kept baseline a full
            // OrphanForgetSnapshots window.
            if (_hasSnapshot && _seenFull > t.LastFull)
                t.LastFull = _seenFull;
        }

        /// <summary>True between Spawned and Despawned, and for exactly the entities Sample can answer.</summary>
        public bool IsSpawned(NetId id) {
            return _tracks.TryGetValue(id.Value, out var t) && t.Spawned;
        }

        /// <summary>Whether a state has been received for this id, spawned or not. To say "I don't know" apart from "not here".</summary>
        public bool IsKnown(NetId id) {
            return _tracks.ContainsKey(id.Value);
        }

        /// <summary>
        /// Sample one entity at render tick.
        /// False when the id is unknown or not spawned, in which case the caller keeps its own last position.
        /// </summary>
        public bool Sample(NetId id, double renderTick, out InterpSample s) {
            if (_tracks.TryGetValue(id.Value, out var t) && t.Spawned)
                return t.Interp.Sample(renderTick, out s);
            s = default;
            return false;
        }

        /// <summary>The newest state received for this id and its server seq, spawned or not.</summary>
        public bool Latest(NetId id, out EntityState s, out ushort seq) {
            return Latest(id, out s, out seq, out _);
        }

        /// <summary>Newest state plus the server tick of the snapshot it came in.</summary>
        public bool Latest(NetId id, out EntityState s, out ushort seq, out uint tick) {
            if (_tracks.TryGetValue(id.Value, out var t) && t.History.Any) {
                // The running count is cut back to the server's 16 bit seq.
                seq = (ushort)t.History.NewestSeq;
                tick = t.LatestTick;
                return t.History.TryGet(t.History.NewestSeq, out s);
            }
            s = default; seq = 0; tick = 0; return false;
        }

        /// <summary>Drop interpolation samples the render tick has passed.</summary>
        public void Trim(double renderTick) {
            for (var i = 0; i < _trackList.Count; i++)
                _trackList[i].Interp.Trim(renderTick);
        }

        bool RecentlyGone(uint id) {
            // Zero never matches a real id, since ids begin at a positive gap.
            for (var i = 0; i < _gone.Length; i++)
                if (_gone[i] == id) return true;
            return false;
        }

        Track NewTrack(uint id) {
            Track t;
            // A pooled track keeps its InterpBuffer, sized from this same config. Every other
            // field is reset below.
            if (_pool.Count > 0) {
                t = _pool.Pop();
            } else {
                t = new Track();
                t.Interp = new InterpBuffer(_cfg.InterpCapacity, _cfg.Interp);
            }
            t.Id = id;
            t.Spawned = false;
            t.SpawnTick = 0;
            t.LatestTick = 0;
            // LastFull starts at the newest seen, so a new track is not dropped as an orphan at
            // once.
            t.LastFull = _seenFull;
            t.History.Clear();
            t.Interp.Clear();
            _tracks.Add(id, t);
            _trackList.Add(t);
            return t;
        }

        void Drop(Track t, int index) {
            // The gone ring holds the last 256 dropped ids, and the oldest is overwritten.
            _gone[_goneNext] = t.Id;
            _goneNext = (_goneNext + 1) % _gone.Length;
            _tracks.Remove(t.Id);
            var last = _trackList.Count - 1;
            // Swap-remove keeps the drop O(1). _trackList order is not preserved.
            _trackList[index] = _trackList[last];
            _trackList.RemoveAt(last);
            _pool.Push(t);
        }

        public float DelayMs { get { return _delayMs; } }
        /// <summary>
        /// This is the part of the delay above the smallest lateness.
        /// </summary>
        public float BufferMs { get { return _delayMs - _baseMs; } }

        /// <summary>The smallest lateness in the window - the estimator's floor.</summary>
        public float LatenessMs { get { return _baseMs; } }
        public float Jitter95Ms { get { return _jitterMs; } }

        /// <summary>
        /// P95 of the delay that late-filled samples needed.
        /// Fed only when TightDelay is on; 0 otherwise.
        /// </summary>
        public float NeedMs { get { Need(); return _needMs; } }

        public void Arrived(uint packetTick, double serverTickNow) {
            Arrived(packetTick, 0d, serverTickNow);
        }

        // lagTicks is how long the sender held the packet, in ticks; it only counts when TightDelay is on.
        public void Arrived(uint packetTick, double lagTicks, double serverTickNow) {
            var lag = _cfg.TightDelay && lagTicks > 0 ? lagTicks : 0d;
            // Lateness is how far the server clock is past the packet's tick, less the time the
            // sender held it, in ms. Example: now 1003, tick 1000, no lag, 25 Hz gives 120 ms. NaN
            // or infinite input, such as a NaN clock, is discarded.
            var lateness = (float)((serverTickNow - packetTick - lag) * 1000.0 / _cfg.TickHz);
            if (float.IsNaN(lateness) || float.IsInfinity(lateness)) return;
            _lateness[_latenessNext] = lateness;
            _latenessNext = (_latenessNext + 1) % _lateness.Length;
            if (_latenessCount < _lateness.Length) _latenessCount++;

            var sorted = _sorted;
            Array.Copy(_lateness, sorted, _latenessCount);
            Array.Sort(sorted, 0, _latenessCount);
            // This is the P95 index. For 64 entries, ceil(60.8) - 1 = 60. For 1 entry it is 0.
            var p95 = Math.Min(_latenessCount - 1, (int)Math.Ceiling(_latenessCount * 0.95) - 1);
            _baseMs = sorted[0];
            // Jitter is measured above the floor, so a constant delay counts as none.
            _jitterMs = Math.Max(0f, sorted[p95] - sorted[0]);

            var lagMs = (float)(lag * 1000.0 / _cfg.TickHz);
            // The uint difference survives tick wraparound.
            var ticks = _hasLag ? (int)(packetTick - _lagTick) : 0;
            _lagMostMs = _hasLag
                ? Math.Max(lagMs, _lagMostMs - (float)(Math.Max(0, ticks) * LagFadeMsPerSecond / _cfg.TickHz))
                : lagMs;
            // An older packet does not rewind the fade clock.
            if (!_hasLag || ticks > 0) _lagTick = packetTick;
            _hasLag = true;
            _targetMs = Target();

            // For the first 8 arrivals the delay snaps straight to the target instead of slewing.
            if (!_delayStarted) {
                _delayMs = _targetMs;
                _delayStarted = _latenessCount >= 8;
            }
        }

        void Needed(float ms) {
            if (float.IsNaN(ms) || float.IsInfinity(ms)) return;
            _needs[_needNext] = ms;
            _needNext = (_needNext + 1) % _needs.Length;
            if (_needCount < _needs.Length) _needCount++;
            _needDirty = true;
        }

        void Need() {
            // The sort happens lazily, only after new entries.
            if (!_needDirty) return;
            _needDirty = false;
            Array.Copy(_needs, _needSorted, _needCount);
            Array.Sort(_needSorted, 0, _needCount);
            var pos = Math.Min(_needCount - 1, (int)Math.Ceiling(_needCount * 0.95) - 1);
            // An empty window reads 0, and pos is clamped because it would be -1 there.
            _needMs = _needCount > 0 ? _needSorted[Math.Max(0, pos)] : 0f;
        }

        float Target() {
            if (!_cfg.TightDelay) {
                return _baseMs + BaseDelayMs(_jitterMs);
            }

            Need();
            var target = _baseMs + _lagMostMs + BaseDelayMs(_jitterMs);

            if (_needCount > 0) {
                // Late fills can lift the target to their P95. That lift is capped at floor + lag
                // + MaxDelayMs, plus the margin.
                target = Math.Max(target, Math.Min(_needMs, _baseMs + _lagMostMs + _cfg.MaxDelayMs) + NeedMarginMs);
            }

            return target;
        }

        public float BaseDelayMs(float jitter95Ms) {
            var tick = 1000f / _cfg.TickHz;
            // Example at 25 Hz with 10 ms jitter: tight gives 40 + 10 = 50, which rises to the 90
            // ms floor. Loose gives 80 + 20 = 100.
            var raw = _cfg.TightDelay
                ? tick + jitter95Ms
                : 2f * tick + 2f * jitter95Ms;
            return Math.Max(_cfg.MinDelayMs, Math.Min(_cfg.MaxDelayMs, raw));
        }

        /// <summary>The render tick for this frame: the server's tick count a jitter-derived delay ago.</summary>
        public double RenderTick(double serverTickNow) {
            double render;
            if (_hasRender) {
                if (_cfg.TightDelay) _targetMs = Target();
                // dt is seconds of server time since the last frame.
                var dt = (serverTickNow - _lastNow) / _cfg.TickHz;
                var gap = _targetMs - _delayMs;
                // A gap wider than DelayJumpMs snaps at once. A smaller one is slewed, and growth
                // uses the faster of the two rates.
                if (Math.Abs(gap) > _cfg.DelayJumpMs) _delayMs = _targetMs;
                else if (dt > 0) {
                    var rate = gap > 0 ? Math.Max(_cfg.DelayGrowMsPerSecond, _cfg.DelaySlewMsPerSecond) : _cfg.DelaySlewMsPerSecond;
                    var step = (float)(dt * rate);
                    _delayMs += Math.Max(-step, Math.Min(step, gap));
                }
            }
            // Example: a 100 ms delay at 25 Hz renders 2.5 ticks behind.
            render = serverTickNow - _delayMs * _cfg.TickHz / 1000.0;
            // The render tick never moves backwards.
            if (_hasRender && render < _lastRender) render = _lastRender;
            _hasRender = true;
            _lastNow = serverTickNow;
            _lastRender = render;
            return render;
        }

        sealed class Track {
            public uint Id;
            public bool Spawned;
            public uint SpawnTick;
            public long LastFull;
            public uint LatestTick;
            public InterpBuffer Interp;
            public readonly EntityHistory History = new EntityHistory();
        }
    }
}
