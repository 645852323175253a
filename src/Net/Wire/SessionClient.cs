using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// The client end of a session: the server's Welcome in, Ready out, then records and messages until the session
    /// ends, either by a Kick record, a lost link, a protocol error, or the game calling <see cref="Leave"/>.
    ///
    ///  * <b>Records.</b> One handler per record kind (see <see cref="OnRecord"/>) and/or the <see cref="Record"/> event.
    ///    A record with nothing handling it is skipped and counted in <see cref="SkippedRecords"/>.
    ///  * <b>Route replaces.</b> A second <see cref="Route"/> call for the same message byte silently replaces the first;
    ///    <see cref="OnRecord"/> replaces by the same rule.
    ///  * <b>Batches.</b> A batch carries a tick and a count of length-prefixed records.
    ///  * <b>Server loss.</b> A lost or refused server raises <see cref="Ended"/> on the next <see cref="Tick"/>.
    /// </summary>
    public sealed class SessionClient
    {
        /// <summary>The fixed end reasons a client can pass <see cref="Ended"/>.</summary>
        public const string ProtocolError = "Protocol error";
        public const string DifferentVersion = "The server runs a different version of the game.";
        public const string ConnectionLost = "Connection lost";
        public const string KickedReason = "Kicked";
        public const string LeftReason = "Left";

        /// <summary>
        /// Message bytes and record kinds are separate numberings; BatchMsg and WelcomeRec both
        /// being 1 do not clash.
        /// </summary>
        const byte BatchMsg = 1;
        const byte ReadyMsg = 5;
        const byte PingMsg = 8;
        const byte WelcomeRec = 1;
        const byte KickRec = 2;
        const ulong ServerPeer = 0;

        readonly INetPipe _pipe;
        /// <summary>
        /// 256 slots, one per byte value, so a byte index never needs a bounds check.
        /// </summary>
        readonly Action<BitReader>[] _routes = new Action<BitReader>[256];
        readonly Action<uint, BitReader>[] _records = new Action<uint, BitReader>[256];
        readonly bool[] _unroutedWarned = new bool[256];
        readonly List<Packet> _inbox = new List<Packet>();
        readonly BitWriter _small = new BitWriter(64);

        string _lost;                          // the reason the link was lost, read between Ticks
        double _lastPing = double.NegativeInfinity;
        double _lastOutsideSample = double.NegativeInfinity;  // when the clock last accepted a sample that was not ours
        int _ownSamples;                       // ping answers accepted, ever
        int _outsideSamples;                   // the other accepted samples, as of the last check
        bool _disposed;

        public double PingInterval { get; set; } = 0.1;    // seconds; <= 0 turns the pings off
        public double PlayingPingInterval { get; set; } = 1.0;  // seconds, while other samples keep arriving

        public ClockSync Clock { get; }
        public SessionPhase Phase { get; private set; }
        public WelcomeInfo Welcome { get; private set; }
        public string EndReason { get; private set; }
        public double Now { get; private set; }
        public INetPipe Pipe => _pipe;
        public PeerStats Stats;
        /// <summary>Records skipped because nothing handles them, since connect.</summary>
        public long SkippedRecords { get; private set; }

        /// <summary>The game records. The Welcome and the Kick are the session's own and not reported here.</summary>
        public event Action<byte, uint, BitReader> Record;
        public event Action<WelcomeInfo> Welcomed;
        public event Action<string> Ended;     // the reason; the peer is gone, or is shutting us down

        /// <summary>Seconds since the last outside sample during which the slower playing ping rate applies.</summary>
        const double FedWindow = 0.5;

        public SessionClient(INetPipe pipe, int tickHz = 25)
        {
            _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
            if (pipe.IsServer) throw new ArgumentException("A client session needs a client end of a pipe");
            Clock = new ClockSync(tickHz);
            _pipe.Connected += OnConnected;
            _pipe.Disconnected += OnDisconnected;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _pipe.Connected -= OnConnected;
            _pipe.Disconnected -= OnDisconnected;
        }

        /// <summary>
        /// Register the handler for one message byte. <b>Silently REPLACES any existing route for that byte</b>, while
        /// byte <c>0</c>, the batch byte and the ping byte stay reserved.
        /// </summary>
        public void Route(byte msg, Action<BitReader> handler)
        {
            if (msg == 0 || msg == BatchMsg || msg == PingMsg)
                throw new ArgumentException($"Msg {msg} is not routable on the client");
            _routes[msg] = handler;
        }

        /// <summary>
        /// Register one kind of game record. Kind 1 is the Welcome and kind 2 the Kick, which are the session's own.
        /// <b>Silently REPLACES an existing record kind's handler</b> (same replace rule as <see cref="Route"/>).
        /// </summary>
        public void OnRecord(byte recKind, Action<uint, BitReader> handler)
        {
            if (recKind == WelcomeRec || recKind == KickRec)
                throw new ArgumentException($"Record {recKind} is the session's own");
            _records[recKind] = handler;
        }

        /// <summary>Send a message to the server on the given channel.</summary>
        public void Send(Channel ch, BitWriter message)
        {
            // Messages are silently dropped before the link is up and after the session ends.
            if (message == null || Phase == SessionPhase.None || Phase == SessionPhase.Ended) return;
            int n = message.ByteLength;
            // Empty messages and those over 1150 bytes unreliable or 16384 bytes otherwise are
            // logged and dropped.
            if (n == 0 || n > (ch == Channel.Unreliable ? 1150 : 16384))
            { UnityEngine.Debug.LogError($"[net] a {ch} message of {n} bytes was not sent"); return; }
            _pipe.Send(ServerPeer, ch, message.Buffer, 0, n);
            Stats.MessagesOut++; Stats.BytesOut += n;
        }

        /// <summary>Ready: sent once, after the Welcome.</summary>
        public void SendReady()
        {
            if (Phase != SessionPhase.Welcomed)
            { UnityEngine.Debug.LogWarning($"[net] Ready while {Phase}; not sent"); return; }
            _small.Reset(); _small.U8(ReadyMsg); Send(Channel.Reliable, _small);
            Phase = SessionPhase.Ready;
        }

        /// <summary>A 16.16 stamp of now, to fold into an input.</summary>
        public ushort Stamp() { return Clock.Stamp(Now); }

        /// <summary>
        /// Disconnect. "" means a voluntary leave and is sent as <see cref="LeftReason"/>; anything else is passed as the
        /// reason.
        /// </summary>
        public void Leave(string reason)
        {
            End(string.IsNullOrEmpty(reason) ? LeftReason : reason);
        }

        /// <summary>Once per frame: read, hand the records out, send the ping.</summary>
        public void Tick(double now)
        {
            // Now never moves backwards; Stamp and the ping answers use it, not the raw argument.
            if (now > Now) Now = now;
            _pipe.Pump(now);
            _inbox.Clear();
            _pipe.Drain(_inbox);
            // Stops as soon as a record or fault ends the session; packets still in the inbox are
            // dropped by the next line.
            for (int i = 0; i < _inbox.Count && Phase != SessionPhase.Ended; i++) Dispatch(_inbox[i]);
            _inbox.Clear();
            // The lost link becomes an End only here, after the drained packets are dispatched, so
            // a Kick record that arrived before the disconnect keeps its own reason.
            if (_lost != null && Phase != SessionPhase.Ended) End(_lost);
            if (Phase == SessionPhase.Ended) return;
            // No pings before the pipe reports a connection.
            if (Phase != SessionPhase.None) MaybePing(now);
            Clock.Update(now);
        }

        void OnConnected(ulong peer) { if (Phase == SessionPhase.None) Phase = SessionPhase.Connected; }
        void OnDisconnected(ulong peer, string reason)
        {
            // The first reason wins. An empty reason before any Connected means the handshake was
            // refused, which reads as a version mismatch.
            if (Phase == SessionPhase.Ended || _lost != null) return;
            _lost = !string.IsNullOrEmpty(reason) ? reason
                  : Phase == SessionPhase.None ? DifferentVersion : ConnectionLost;
        }

        void End(string reason)
        {
            // Guarded by Phase, so Ended fires at most once whichever path gets here first.
            if (Phase == SessionPhase.Ended) return;
            Phase = SessionPhase.Ended; EndReason = reason;
            _pipe.Kick(ServerPeer, reason);
            // A throwing subscriber is logged; the session stays ended.
            try { Ended?.Invoke(reason); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        void Fault(string detail)  // something from the server that would not read; ends with "Protocol error"
        {
            UnityEngine.Debug.LogWarning($"[net] protocol error from the server: {detail}");
            End(ProtocolError);
        }

        void Dispatch(Packet packet)
        {
            Stats.MessagesIn++; Stats.BytesIn += packet.Length;
            // Empty packets still count in the stats, but carry no envelope byte.
            if (packet.Length <= 0) return;
            byte envelope = packet.Data[packet.Offset];
            var body = new BitReader(packet.Data, packet.Offset + 1, packet.Length - 1);
            if (envelope == BatchMsg) { ReadBatch(body); return; }
            if (envelope == PingMsg) { AcceptSample(body); return; }
            var handler = _routes[envelope];
            if (handler == null)
            {
                // Warns once per message byte, not once per packet.
                if (!_unroutedWarned[envelope]) { _unroutedWarned[envelope] = true;
                    UnityEngine.Debug.LogWarning($"[net] nothing handles message {envelope} from the server; dropped"); }
                return;
            }
            try { handler(body); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        void ReadBatch(BitReader r)
        {
            uint tick;
            uint n;
            try { tick = r.U32(); n = r.VarU(); }
            catch (WireException e) { Fault($"a batch header: {e.Message}"); return; }
            for (uint i = 0; i < n; i++)
            {
                byte kind;
                BitReader payload;
                try
                {
                    kind = r.U8();
                    uint len = r.VarU();
                    // Checked before the cast so a huge length cannot turn into a negative int.
                    if (len > int.MaxValue) throw new WireException($"A record of {len} bytes");
                    payload = r.Sub((int)len);
                }
                catch (WireException e) { Fault($"record {i + 1} of {n}: {e.Message}"); return; }
                DispatchRecord(kind, tick, payload);
                // A Kick record ends the session, and the records after it in the same batch are
                // not dispatched.
                if (Phase == SessionPhase.Ended) return;
            }
        }

        void DispatchRecord(byte kind, uint tick, BitReader payload)
        {
            if (kind == WelcomeRec)
            {
                WelcomeInfo info;
                try { info = WelcomeInfo.Read(ref payload); }
                catch (WireException e) { Fault($"the Welcome: {e.Message}"); return; }
                Welcome = info;
                // The Welcome carries the host's simulation rate; the clock follows it.
                if (info.TickHz > 0 && info.TickHz != Clock.TickHz) Clock.Retune(info.TickHz);
                // A repeated Welcome updates the info but never moves a Ready session back.
                if (Phase == SessionPhase.None || Phase == SessionPhase.Connected) Phase = SessionPhase.Welcomed;
                try { Welcomed?.Invoke(info); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
                return;
            }
            if (kind == KickRec)
            {
                string reason;
                // An unreadable reason falls back to KickedReason, like an empty one.
                try { reason = payload.Str16(1024); } catch (WireException) { reason = string.Empty; }
                End(string.IsNullOrEmpty(reason) ? KickedReason : reason);
                return;
            }
            var onRecord = _records[kind];
            // Taken once, so the null check and the call see the same subscribers.
            var whole = Record;
            // Counted only when neither a kind handler nor the event would see it.
            if (onRecord == null && whole == null) { SkippedRecords++; return; }
            if (onRecord != null) { try { onRecord(tick, payload); } catch (Exception e) { UnityEngine.Debug.LogWarning($"[net] record {kind} failed: {e.Message}"); } }
            if (whole != null) { try { whole(kind, tick, payload); } catch (Exception e) { UnityEngine.Debug.LogWarning($"[net] record {kind} failed: {e.Message}"); } }
        }

        void MaybePing(double now)
        {
            // Samples the clock accepted that were not answers to our own pings.
            int outside = Clock.Accepted - _ownSamples;
            // The count is a difference, so the time is marked only when it changes, i.e. when an
            // outside sample was accepted since the last check.
            if (outside != _outsideSamples) { _outsideSamples = outside; _lastOutsideSample = now; }
            // The playing rate while other samples keep arriving, the faster rate otherwise.
            bool playing = now - _lastOutsideSample < FedWindow;
            double interval = playing ? PlayingPingInterval : PingInterval;
            // _lastPing starts at negative infinity, so the first ping goes out on the first Tick
            // after connecting.
            if (interval <= 0 || now - _lastPing < interval) return;
            _lastPing = now;
            _small.Reset(); _small.U8(PingMsg); _small.U16(Clock.Stamp(now));
            _pipe.Send(ServerPeer, Channel.Unreliable, _small.Buffer, 0, _small.ByteLength);
            Stats.MessagesOut++; Stats.BytesOut += _small.ByteLength;
        }

        void AcceptSample(BitReader r)
        {
            uint seconds;
            ushort fraction, echoed;
            byte slow;
            try { seconds = r.U32(); fraction = r.U16(); echoed = r.U16(); slow = r.U8(); }
            catch (WireException e) { UnityEngine.Debug.LogWarning($"[net] a ping answer did not read: {e.Message}"); return; }
            // 16.16 time, e.g. seconds 3 and fraction 32768 give 3.5. The slow byte is doubled, so
            // 0 to 510. Only samples the clock accepts count as ours.
            if (Clock.OnEcho(seconds + fraction / 65536.0, echoed, slow * 2.0, Now)) _ownSamples++;
        }
    }
}
