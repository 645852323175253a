using System;
using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Session
{
    /// <summary>The game's INetHub over one session: a world's server side
    /// (<see cref="SessionServer"/>) or a client (<see cref="SessionClient"/>).</summary>
    public sealed class NetHubImpl : INetHub
    {
        private readonly SessionServer _server;
        private readonly SessionClient _client;
        private bool _warnedSendToServer;
        private bool _warnedRecord;
        private bool _warnedOnRecord;
        private bool _warnedKick;

        /// <summary>Where a client's records go: they are the world's alone to
        /// send, but the INetHub contract returns a writer for both roles; it
        /// is reset at every BeginRecord, so whatever a misdirected caller
        /// wrote is dropped.</summary>
        private readonly BitWriter _nowhere = new BitWriter(64);

        /// <summary>
        /// A shared empty array returned on a client, so reading ReadyPeers allocates nothing.
        /// </summary>
        private static readonly ulong[] NoPeers = new ulong[0];

        public NetHubImpl(SessionServer server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            // Only the server side subscribes; Dispose removes exactly these two handlers.
            _server.Readied += OnReadied;
            _server.Left += OnLeft;
        }

        public NetHubImpl(SessionClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>This world's server side (null on a client session)</summary>
        public SessionServer Server => _server;

        /// <summary>This user's client (null on a host or dedicated session)</summary>
        public SessionClient Client => _client;

        public bool IsServer => _server != null;

        public IReadOnlyList<ulong> ReadyPeers => _server == null ? NoPeers : _server.ReadyPeers;

        /// <summary>Install into NetHub and take the role</summary>
        public void Install(Role role)
        {
            // Offline is not a session role; Uninstall is the way back to it.
            if (role == Role.Offline) throw new ArgumentException(
                "A session's role is Server, Host or Client");
            NetHub.Impl = this;
            Authority.Set(role);
        }

        /// <summary>Back to no session: NetHub off, role Offline</summary>
        public void Uninstall()
        {
            // Clears NetHub only while this hub is still the installed one, so a newer hub stays.
            // The role goes to Offline either way.
            if (ReferenceEquals(NetHub.Impl, this)) NetHub.Impl = null;
            Authority.Set(Role.Offline);
        }

        /// <summary>On a client, sets the one-way delay to half the measured
        /// round trip, in seconds.</summary>
        public void UpdateOneWay()
        {
            // Only the installed client hub sets the delay.
            if (_client == null || !ReferenceEquals(NetHub.Impl, this)) return;
            float rttMs = _client.Clock.RttMs;
            // Milliseconds to seconds, halved: a 120 ms round trip gives 0.06 s. A round trip not
            // yet measured (0 or less) gives 0.
            Authority.SetOneWay(rttMs > 0 ? rttMs / 2000f : 0f);
        }

        private readonly HashSet<ulong> _kicked = new HashSet<ulong>();

        /// <summary>Whether <see cref="Kick"/> is what is cutting a peer off</summary>
        public bool Kicking(ulong peer) => _kicked.Contains(peer);

        public event Action<ulong> PeerReady;
        public event Action<ulong> PeerLeft;

        public void Dispose()
        {
            if (_server == null) return;
            _server.Readied -= OnReadied;
            _server.Left -= OnLeft;
        }

        public void Send(ulong to, Channel ch, BitWriter message)
        {
            // On a client, to is ignored: everything goes to the server.
            if (_server != null) _server.Send(to, ch, message);
            else _client.Send(ch, message);
        }

        public void SendToServer(Channel ch, BitWriter message)
        {
            if (_client != null) _client.Send(ch, message);
            else Warn(ref _warnedSendToServer,
                "SendToServer on the world process: it never sends to itself (act directly); dropped");
        }

        public BitWriter BeginRecord(ulong peer, byte recKind)
        {
            if (_server != null) return _server.Record(peer, recKind);
            Warn(ref _warnedRecord,
                "BeginRecord on a client: records go from the world process only; dropped");
            // Reset on every call, so anything written to it earlier is gone.
            _nowhere.Reset();
            return _nowhere;
        }

        public void EndRecord(ulong peer)
        {
            // Nothing to end on a client, matching the dropped writer from BeginRecord.
            if (_server != null) _server.EndRecord(peer);
        }

        public void Register(byte msg, MsgHandler handler)
        {
            // A null handler passes on as null. A client's handler always sees sender 0, the
            // server.
            if (_server != null)
                _server.Route(msg, handler == null ? null : (from, r) => handler(from, ref r));
            else
                _client.Route(msg, handler == null ? null : r => handler(0, ref r));
        }

        public void OnRecord(byte recKind, RecordHandler handler)
        {
            if (_client != null)
                _client.OnRecord(recKind, handler == null ? null : (tick, r) => handler(tick, ref r));
            else Warn(ref _warnedOnRecord,
                $"OnRecord({recKind}) on the world process: records come to clients only; ignored");
        }

        public int RttMs(ulong peer)
        {
            if (_server != null) return _server.RttMs(peer);
            float srtt = _client.Clock.RttMs;
            // The clock's smoothed round trip, rounded. Until it has one, the pipe's figure for
            // peer 0 is used.
            return srtt > 0 ? (int)Math.Round(srtt) : _client.Pipe.RttMs(0);
        }

        /// <summary>Cut one player off, with a reason; only the world process
        /// kicks.</summary>
        public void Kick(ulong peer, string reason)
        {
            if (_server != null)
            {
                // The peer is in _kicked only while _server.Kick runs, so Kicking is true only for
                // handlers called from inside it.
                _kicked.Add(peer);
                _server.Kick(peer, reason);
                _kicked.Remove(peer);
            }
            else Warn(ref _warnedKick,
                "Kick on a client: only the world process kicks (a client leaves: NetSession.Leave); ignored");
        }

        // ---- lifecycle to subscribers -------------------------------------

        private void OnReadied(JoinInfo join) => Each(PeerReady, join.Peer);

        private void OnLeft(ulong peer, string why) => Each(PeerLeft, peer);

        private static void Each(Action<ulong> listeners, ulong peer)
        {
            if (listeners == null) return;
            // Each listener runs in its own try, so one that throws is logged and the rest still
            // run.
            foreach (var fn in listeners.GetInvocationList())
            {
                try { ((Action<ulong>)fn)(peer); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static void Warn(ref bool once, string text)
        {
            // Each kind of warning is logged at most once per hub instance.
            if (once) return;
            once = true;
            Debug.LogWarning($"[net] {text}");
        }
    }
}
