using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// The world's end of a session, the counterpart of <see cref="SessionClient"/>: it judges each
    /// join through its <see cref="Admission"/> (the pipe's approver), sends the Welcome when the
    /// peer connects, raises <see cref="Readied"/> on its Ready, then gathers each peer's records
    /// into batches sent at <see cref="Flush"/>, routes the messages peers send, answers their
    /// pings with the server tick, and raises <see cref="Left"/> once per admitted peer that goes.
    /// </summary>
    public sealed class SessionServer : IConnectedPlayers
    {
        const byte BatchMsg = 1;
        const byte ReadyMsg = 5;
        const byte PingMsg = 8;
        const byte WelcomeRec = 1;
        const byte KickRec = 2;
        /// <summary>Room kept in a batch for its envelope byte, tick and record count.</summary>
        const int BatchHead = 10;

        sealed class Peer
        {
            public ulong Id;
            public JoinInfo Join;
            public string KeyHash;
            public bool Connected;
            public bool Ready;
            public PeerStats Stats;
            public readonly BitWriter Batch = new BitWriter(1280);
            public uint Records;
            public uint BatchTick;
            public bool HasBatchTick;
            public bool HasClientTime;
            public ushort ClientTimeMs;
            public double ClientTimeAt;
        }

        readonly INetPipe _pipe;
        readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        readonly List<ulong> _ready = new List<ulong>();
        readonly List<ulong> _scratch = new List<ulong>();
        readonly Action<ulong, BitReader>[] _routes = new Action<ulong, BitReader>[256];
        readonly bool[] _unroutedWarned = new bool[256];
        readonly List<Packet> _inbox = new List<Packet>();
        readonly BitWriter _record = new BitWriter(1280);
        readonly BitWriter _small = new BitWriter(64);
        readonly BitWriter _out = new BitWriter(1280);
        ulong _recordPeer;
        bool _recordOpen;
        long _seenRevision;
        bool _disposed;

        public Admission Admission { get; }
        public INetPipe Pipe => _pipe;
        public WelcomeInfo Welcome { get; set; }
        public int TickHz { get; set; } = 25;
        /// <summary>The newest time given to <see cref="Receive"/>, in seconds.</summary>
        public double Now { get; private set; }
        /// <summary>The server timeline: ticks since the session's clock began.</summary>
        public double NetTickExact => Now * TickHz;
        public IReadOnlyList<ulong> ReadyPeers => _ready;

        /// <summary>Every admitted peer still here, ready or not.</summary>
        public IEnumerable<ulong> Peers
        {
            get
            {
                _scratch.Clear();
                _scratch.AddRange(_peers.Keys);
                return _scratch.ToArray();
            }
        }

        /// <summary>A peer was welcomed and said Ready.</summary>
        public event Action<JoinInfo> Readied;
        /// <summary>An admitted peer went, with the reason.</summary>
        public event Action<ulong, string> Left;

        public SessionServer(INetPipe pipe, Admission admission)
        {
            _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
            Admission = admission ?? throw new ArgumentNullException(nameof(admission));
            if (!pipe.IsServer) throw new ArgumentException("A server session needs the server end of a pipe");
            _seenRevision = admission.Revision;
            // Without a source of its own (a listen host brings one), the admission counts and
            // finds players among this session's peers.
            if (admission.Connected == null) admission.Connected = this;
            // The joins are judged here: nothing else answers the pipe's approval.
            _pipe.Approver = Approve;
            _pipe.Connected += OnConnected;
            _pipe.Disconnected += OnDisconnected;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _pipe.Approver = null;
            if (ReferenceEquals(Admission.Connected, this)) Admission.Connected = null;
            _pipe.Connected -= OnConnected;
            _pipe.Disconnected -= OnDisconnected;
        }

        // ---- joining ------------------------------------------------------------------

        AdmitResult Approve(ulong peer, byte[] data, int length)
        {
            Admission.Result r;
            try { r = Admission.Decide(peer, data ?? Array.Empty<byte>(), 0, data == null ? 0 : length); }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return AdmitResult.No("The server could not decide on your join request. Try again later.");
            }
            if (!r.Ok) return AdmitResult.No(r.Reason);
            // One run per account: the older connection of a resuming account goes.
            if (r.KicksOld && r.KickOld != peer) Kick(r.KickOld, Admission.JoinedElsewhere);
            _peers[peer] = new Peer { Id = peer, Join = r.Info, KeyHash = r.KeyHash ?? string.Empty };
            return AdmitResult.Yes;
        }

        void OnConnected(ulong peer)
        {
            if (!_peers.TryGetValue(peer, out Peer p) || p.Connected) return;
            p.Connected = true;
            WelcomeInfo welcome = Welcome;
            welcome.YourPeer = peer;
            welcome.Roles = p.Join.Roles;
            welcome.ServerTick = (uint)Math.Floor(NetTickExact);
            welcome.TickHz = (byte)Math.Min(255, Math.Max(1, TickHz));
            welcome.Write(Record(peer, WelcomeRec));
            EndRecord(peer);
            FlushPeer(p);
        }

        void OnDisconnected(ulong peer, string reason) => Drop(peer, string.IsNullOrEmpty(reason) ? "Connection lost" : reason);

        void Drop(ulong peer, string reason)
        {
            if (!_peers.TryGetValue(peer, out Peer p)) return;
            _peers.Remove(peer);
            _ready.Remove(peer);
            try { Left?.Invoke(peer, reason); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        public bool TryGetJoin(ulong peer, out JoinInfo join)
        {
            if (_peers.TryGetValue(peer, out Peer p)) { join = p.Join; return true; }
            join = default;
            return false;
        }

        public bool IsReady(ulong peer) => _peers.TryGetValue(peer, out Peer p) && p.Ready;

        public bool TryGetStats(ulong peer, out PeerStats stats)
        {
            if (_peers.TryGetValue(peer, out Peer p)) { stats = p.Stats; return true; }
            stats = default;
            return false;
        }

        public int RttMs(ulong peer) => _pipe.RttMs(peer);

        // ---- IConnectedPlayers --------------------------------------------------------------

        public int Players => _peers.Count;

        public bool TryFind(string account, out ulong peer, out string keyHash)
        {
            foreach (Peer p in _peers.Values)
                if (string.Equals(p.Join.Account, account, StringComparison.OrdinalIgnoreCase))
                {
                    peer = p.Id;
                    keyHash = p.KeyHash;
                    return true;
                }
            peer = 0;
            keyHash = null;
            return false;
        }

        // ---- leaving ------------------------------------------------------------------

        /// <summary>Tells the peer why in a Kick record and cuts it off; it leaves at once.</summary>
        public void Kick(ulong peer, string reason)
        {
            if (!_peers.TryGetValue(peer, out Peer p))
            {
                _pipe.Kick(peer, reason ?? "");
                return;
            }
            if (p.Connected)
            {
                Record(peer, KickRec).Str16(reason ?? "", 1024);
                EndRecord(peer);
                FlushPeer(p);
            }
            _pipe.Kick(peer, reason ?? "");
            Drop(peer, string.IsNullOrEmpty(reason) ? "Kicked" : reason);
        }

        /// <summary>Every peer is told the reason and cut off.</summary>
        public void Shutdown(string reason)
        {
            _scratch.Clear();
            _scratch.AddRange(_peers.Keys);
            for (int i = 0; i < _scratch.Count; i++) Kick(_scratch[i], reason);
            _scratch.Clear();
        }

        // ---- messages in --------------------------------------------------------------

        /// <summary>
        /// Sets the handler for one message byte; a second call replaces it, null removes it. Byte 0,
        /// Ready and Ping are the session's own.
        /// </summary>
        public void Route(byte msg, Action<ulong, BitReader> handler)
        {
            if (msg == 0 || msg == ReadyMsg || msg == PingMsg || msg == BatchMsg)
                throw new ArgumentException($"Msg {msg} is not routable on the server");
            _routes[msg] = handler;
        }

        /// <summary>Once per frame, before the game: reads what the peers sent and hands it out.</summary>
        public void Receive(double now)
        {
            if (_disposed) return;
            if (now > Now) Now = now;
            _pipe.Pump(now);
            Recheck();
            _inbox.Clear();
            _pipe.Drain(_inbox);
            for (int i = 0; i < _inbox.Count; i++) Dispatch(_inbox[i]);
            _inbox.Clear();
        }

        /// <summary>A changed list or ban list is applied to the peers already in: roles and names follow it, and who no longer belongs goes.</summary>
        void Recheck()
        {
            long revision = Admission.Revision;
            if (revision == _seenRevision) return;
            _seenRevision = revision;
            _scratch.Clear();
            _scratch.AddRange(_peers.Keys);
            for (int i = 0; i < _scratch.Count; i++)
            {
                if (!_peers.TryGetValue(_scratch[i], out Peer p)) continue;
                string why = Admission.Recheck(ref p.Join, p.KeyHash);
                if (why != null) Kick(p.Id, why);
            }
            _scratch.Clear();
        }

        void Dispatch(Packet packet)
        {
            if (!_peers.TryGetValue(packet.From, out Peer p)) return;
            p.Stats.MessagesIn++;
            p.Stats.BytesIn += packet.Length;
            if (packet.Length <= 0) return;
            byte envelope = packet.Data[packet.Offset];
            var body = new BitReader(packet.Data, packet.Offset + 1, packet.Length - 1);
            if (envelope == PingMsg) { AnswerPing(p, body); return; }
            if (envelope == ReadyMsg)
            {
                if (p.Ready) return;
                p.Ready = true;
                _ready.Add(p.Id);
                try { Readied?.Invoke(p.Join); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
                return;
            }
            var handler = _routes[envelope];
            if (handler == null)
            {
                if (!_unroutedWarned[envelope])
                {
                    _unroutedWarned[envelope] = true;
                    UnityEngine.Debug.LogWarning($"[net] nothing handles message {envelope} from peers; dropped");
                }
                return;
            }
            try { handler(p.Id, body); }
            catch (WireException e)
            {
                UnityEngine.Debug.LogWarning($"[net] protocol error from peer {p.Id}: {e.Message}");
                Kick(p.Id, "Protocol error");
            }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        void AnswerPing(Peer p, BitReader r)
        {
            ushort stamp;
            try { stamp = r.U16(); }
            catch (WireException) { return; }
            double tick = NetTickExact;
            uint whole = (uint)Math.Floor(tick);
            _small.Reset();
            _small.U8(PingMsg);
            _small.U32(whole);
            _small.U16((ushort)Math.Min(65535, (tick - whole) * 65536.0));
            _small.U16(stamp);
            // Answered as it is read, so the server held it no time at all.
            _small.U8(0);
            SendRaw(p, Channel.Unreliable, _small);
        }

        /// <summary>The latest client time an owner sent, so the snapshots can echo it.</summary>
        public void NoteClientTime(ulong peer, ushort clientTimeMs)
        {
            if (!_peers.TryGetValue(peer, out Peer p)) return;
            p.HasClientTime = true;
            p.ClientTimeMs = clientTimeMs;
            p.ClientTimeAt = Now;
        }

        /// <summary>
        /// What a snapshot of this tick echoes: the peer's latest client time, how long it was held
        /// here and how late the tick is sent, both in half milliseconds (255: no usable echo).
        /// </summary>
        public void EchoFor(ulong peer, uint tick, out ushort echo, out byte hold, out byte sendLag)
        {
            echo = 0;
            hold = 255;
            double late = (Now - (double)tick / Math.Max(1, TickHz)) * 1000.0 / 2.0;
            sendLag = (byte)Math.Max(0, Math.Min(255, Math.Round(late)));
            if (!_peers.TryGetValue(peer, out Peer p) || !p.HasClientTime) return;
            echo = p.ClientTimeMs;
            hold = (byte)Math.Max(0, Math.Min(255, Math.Round((Now - p.ClientTimeAt) * 1000.0 / 2.0)));
        }

        // ---- messages out -------------------------------------------------------------

        /// <summary>A message to one peer, as it is.</summary>
        public void Send(ulong to, Channel ch, BitWriter message)
        {
            if (message == null || !_peers.TryGetValue(to, out Peer p) || !p.Connected) return;
            int n = message.ByteLength;
            if (n == 0 || n > (ch == Channel.Unreliable ? 1150 : 16384))
            {
                UnityEngine.Debug.LogError($"[net] a {ch} message of {n} bytes to peer {to} was not sent");
                p.Stats.Dropped++;
                return;
            }
            SendRaw(p, ch, message);
        }

        public void SendUnreliable(ulong to, BitWriter message) => Send(to, Channel.Unreliable, message);

        void SendRaw(Peer p, Channel ch, BitWriter message)
        {
            int n = message.ByteLength;
            _pipe.Send(p.Id, ch, message.Buffer, 0, n);
            p.Stats.MessagesOut++;
            p.Stats.BytesOut += n;
        }

        /// <summary>The tick the peer's next batch carries; records written now are stamped against it.</summary>
        public uint BatchTick(ulong peer)
        {
            if (!_peers.TryGetValue(peer, out Peer p)) return (uint)Math.Floor(NetTickExact);
            if (!p.HasBatchTick)
            {
                p.BatchTick = (uint)Math.Floor(NetTickExact);
                p.HasBatchTick = true;
            }
            return p.BatchTick;
        }

        /// <summary>Starts one record of a kind for a peer; write its payload, then <see cref="EndRecord"/>.</summary>
        public BitWriter Record(ulong peer, int kind)
        {
            _record.Reset();
            _record.U8((byte)kind);
            _recordPeer = peer;
            _recordOpen = true;
            return _record;
        }

        /// <summary>The record begun for this peer goes into its batch; a record for nobody here is dropped.</summary>
        public void EndRecord(ulong peer)
        {
            if (!_recordOpen || peer != _recordPeer) return;
            _recordOpen = false;
            if (!_peers.TryGetValue(peer, out Peer p)) return;
            // The first byte written was the kind; the rest is the payload.
            int payload = _record.ByteLength - 1;
            if (payload + BatchHead + 6 > 16384)
            {
                UnityEngine.Debug.LogError($"[net] a record of {payload} bytes to peer {peer} was not sent");
                p.Stats.Dropped++;
                return;
            }
            if (p.Batch.ByteLength + payload + 6 + BatchHead > 16384)
            {
                // The record was stamped against this batch's tick, so the next batch keeps it.
                uint tick = p.BatchTick;
                bool had = p.HasBatchTick;
                FlushPeer(p);
                p.BatchTick = tick;
                p.HasBatchTick = had;
            }
            BatchTick(peer);
            p.Batch.U8(_record.Buffer[0]);
            p.Batch.VarU((uint)payload);
            p.Batch.Bytes(_record.Buffer, 1, payload);
            p.Records++;
            p.Stats.Records++;
        }

        /// <summary>Once per frame, after the game: every peer's gathered records go out as one batch.</summary>
        public void Flush()
        {
            foreach (Peer p in _peers.Values) FlushPeer(p);
        }

        void FlushPeer(Peer p)
        {
            // Records for a peer still connecting wait for it.
            if (p.Records == 0 || !p.Connected) return;
            _out.Reset();
            _out.U8(BatchMsg);
            _out.U32(p.BatchTick);
            _out.VarU(p.Records);
            _out.Bytes(p.Batch.Buffer, 0, p.Batch.ByteLength);
            SendRaw(p, Channel.Reliable, _out);
            p.Stats.Batches++;
            p.Batch.Reset();
            p.Records = 0;
            p.HasBatchTick = false;
        }
    }
}
