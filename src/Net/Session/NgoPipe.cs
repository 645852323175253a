using System;
using System.Collections.Generic;
using Net.Wire;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Net.Session
{
    /// <summary>
    /// INetPipe over Unity's NetworkManager: unnamed custom messages carry the packets, NGO's callbacks
    /// become INetPipe's events, and Pump runs on the game loop with `nowSeconds` as the game's clock.
    /// One NgoPipe per session, be it host, lone server, or client.
    /// </summary>
    public sealed class NgoPipe : INetPipe, IDisposable
    {
        private readonly NetworkManager _manager;
        private readonly UnityTransport _transport;
        private readonly NgoLink _link;

        // the runner's approver, called from NGO's approval callback

        private Func<ulong, byte[], int, AdmitResult> _approver;

        private CustomMessagingManager _messages;

        // the latest game clock handed to Pump, 0 before the first Pump

        private double _pumped;

        private bool _disposed;

        private readonly BytePool _pool = new BytePool();

        private List<Packet> _arriving = new List<Packet>(64);

        private List<Packet> _given = new List<Packet>(64);

        public NgoPipe(NetworkManager manager, UnityTransport transport, bool server)
        {
            if (manager == null) throw new ArgumentNullException("manager");

            _manager = manager;
            _transport = transport;
            _link = new NgoLink(server);

            // Assigning with = replaces any approval callback already on the manager; a manager
            // carries only one.
            _manager.ConnectionApprovalCallback = OnApproval;
            _manager.OnClientConnectedCallback += OnClientConnected;
            _manager.OnClientDisconnectCallback += OnClientDisconnected;
            _manager.OnTransportFailure += OnTransportFailure;
            _manager.OnServerStopped += OnServerStopped;
            _manager.OnClientStopped += OnClientStopped;
        }

        /// <summary>The live manager behind the pipe, so the host can ask NGO the roster's display names.</summary>
        public NetworkManager Manager
        {
            get { return _manager; }
        }

        /// <summary>The transport BEHIND the pipe, so the host can find the Relay allocation to shut down.</summary>
        public UnityTransport Transport
        {
            get { return _transport; }
        }

        /// <summary>The policy behind this pipe, for the wiring's client checks and its tests.</summary>
        public NgoLink Link
        {
            get { return _link; }
        }

        /// <summary>The host's fixed-step clock, set by the runner's pump binding; tests use their own.</summary>
        public Func<double> Clock { get; set; }

        /// <summary>
        /// How long a server should keep pumping before it is reaped, so a farewell gets its air time, else 0.
        /// Always 0 after Dispose.
        /// </summary>
        public double LingerSeconds
        {
            // Clients never linger. A server asks its link how long is still owed to pending
            // farewells, measured on the same clock as the kicks.
            get { return _disposed || !_link.IsServer ? 0 : _link.Linger(Now); }
        }

        // the wired clock when there is one, else the latest pumped time

        private double Now
        {
            // With no wired clock, time is whatever Pump last saw, so kicks fall due only as fast
            // as the game loop pumps.
            get { return Clock != null ? Clock() : _pumped; }
        }

        /// <summary>A server's transport failure or stop, else null.</summary>
        public string Failure { get; private set; }

        public bool IsServer
        {
            get { return _link.IsServer; }
        }

        public ulong LocalPeer
        {
            // On NGO a server is always client id 0, so a client addresses and names the server as
            // 0.
            get { return _link.IsServer ? 0 : _manager.LocalClientId; }
        }

        private Action<ulong> _connected;

        public event Action<ulong> Connected
        {
            add { _connected += value; }
            remove { _connected -= value; }
        }

        private Action<ulong, string> _disconnected;

        public event Action<ulong, string> Disconnected
        {
            add { _disconnected += value; }
            remove { _disconnected -= value; }
        }

        public Func<ulong, byte[], int, AdmitResult> Approver
        {
            set { _approver = value; }
        }

        /// <summary>Register the unnamed message handler; call once before NGO's Start*. Idempotent.</summary>
        public void Listen()
        {
            // Registers once. If the manager has no messaging manager yet, nothing is registered
            // and a later call can try again.
            if (_messages != null || _manager.CustomMessagingManager == null) return;

            _messages = _manager.CustomMessagingManager;
            _messages.OnUnnamedMessage += OnMessage;
        }

        /// <summary>Called by the game loop via the runner's transmit, and by tests; the span is kept only for this call. A server sends only to peers its link allows.</summary>
        public void Send(ulong to, Channel ch, byte[] data, int offset, int length)
        {
            // Comparing length with data.Length - offset avoids the overflow that offset + length
            // could hit with large values.
            if (data == null || offset < 0 || length < 0 || length > data.Length - offset)
                throw new ArgumentOutOfRangeException("length");
            // Empty packets never go out. The receiving side drops them too and reads the first
            // byte for the channel.
            if (length == 0 || _disposed || !_manager.IsListening || _manager.CustomMessagingManager == null)
                return;
            // A client always sends to the server (0), whatever `to` holds.
            ulong peer = _link.IsServer ? to : 0;
            if (_link.IsServer && !_link.CanSend(peer)) return;

            // The writer is sized to exactly `length` on the Temp allocator. The finally block
            // disposes it even when the send throws.
            var writer = new FastBufferWriter(length, Unity.Collections.Allocator.Temp);
            try
            {
                writer.WriteBytesSafe(data, length, offset);
                // Reliable uses the fragmented sequenced pipeline, so packets bigger than one
                // datagram still arrive whole and in order. Every other channel is unreliable.
                _manager.CustomMessagingManager.SendUnnamedMessage(peer, writer,
                    ch == Channel.Reliable ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.Unreliable);
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>Main thread, each loop iteration: hands the accumulated packets to `into`; the previous drain's packets go back to the pool.</summary>
        public int Drain(List<Packet> into)
        {
            // the previous drain's packets have been consumed by now (the contract above);
            // return them so allocation stops once the working set is seen
            for (int i = 0; i < _given.Count; i++) _pool.Return(_given[i].Data);
            // Callers must not hold a packet's Data past the next Drain, because by then the array
            // is back in the pool.
            _given.Clear();

            // The two lists swap roles. Packets that arrived since the last drain are handed out,
            // and the emptied list collects new arrivals.
            List<Packet> arriving = _given;
            _given = _arriving;
            _arriving = arriving;
            for (int i = 0; i < _given.Count; i++) into.Add(_given[i]);
            return _given.Count;
        }

        public int RttMs(ulong peer)
        {
            if (_disposed || !_manager.IsListening || _transport == null) return 0;
            // A client measures its RTT to the server, id 0.
            ulong rtt = _transport.GetCurrentRtt(_link.IsServer ? peer : 0);
            // The transport reports a ulong; anything beyond int.MaxValue is clamped rather than
            // wrapping negative.
            return rtt <= int.MaxValue ? (int)rtt : int.MaxValue;
        }

        /// <summary>On a client this leaves; on a server the link decides whether the peer is dropped now or later.</summary>
        public void Kick(ulong peer, string reason)
        {
            if (_disposed) return;

            if (!_link.IsServer)
            {
                _link.Leaving(reason);
                // Shutdown(false) keeps the message queue, so anything already sent can still
                // flush. The ShutdownInProgress check avoids a second shutdown.
                if (_manager.IsListening && !_manager.ShutdownInProgress) _manager.Shutdown(false);
                return;
            }

            string given;
            // The RTT is passed so the link can time a delayed kick. Kicks it defers are released
            // later by Pump.
            if (_link.Kick(peer, reason, Now, RttMs(peer), out given) == KickWhen.Now) Disconnect(peer, given);
        }

        /// <summary>Main thread, the game loop's frame: a server disconnects every peer whose kick is due.</summary>
        public void Pump(double nowSeconds)
        {
            // The pumped clock only moves forward; an earlier time is ignored.
            if (nowSeconds > _pumped) _pumped = nowSeconds;

            if (_disposed || !_link.IsServer) return;

            // Every kick that is due is disconnected in the same frame, not just one per frame.
            string reason;
            ulong peer;
            while (_link.NextDueKick(Now, out peer, out reason)) Disconnect(peer, reason);
        }

        private void Disconnect(ulong peer, string reason)
        {
            // Failures are logged rather than thrown, so one bad disconnect does not stop the rest
            // of Pump's loop.
            if (!_manager.IsListening) return;
            try
            {
                _manager.DisconnectClient(peer, reason);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_messages != null) _messages.OnUnnamedMessage -= OnMessage;
            _messages = null;

            if (_manager != null)
            {
                _manager.OnClientConnectedCallback -= OnClientConnected;
                _manager.OnClientDisconnectCallback -= OnClientDisconnected;
                _manager.OnTransportFailure -= OnTransportFailure;
                _manager.OnServerStopped -= OnServerStopped;
                _manager.OnClientStopped -= OnClientStopped;
            }

            // Buffers from the last drain go back to the pool, so callers must not use them after
            // Dispose.
            for (int i = 0; i < _given.Count; i++) _pool.Return(_given[i].Data);
            _given.Clear();
            _arriving.Clear();
        }

        public bool SetUtpSimulator(NetConditions c)
        {
            // Always declines and logs; the caller sees false.
            Debug.LogWarning("[net] -utpsim: UTP's simulator is only in editor and development builds; use -netsim");
            return false;
        }

        private void OnApproval(NetworkManager.ConnectionApprovalRequest request,
                                NetworkManager.ConnectionApprovalResponse response)
        {
            AdmitResult result;
            // A missing payload reaches the approver as an empty array, with length 0.
            byte[] payload = request.Payload ?? Array.Empty<byte>();
            if (_disposed || _approver == null)
            {
                // With no approver, or after Dispose, only the server's own client is admitted, so
                // a host can still start.
                result = request.ClientNetworkId == NetworkManager.ServerClientId
                    ? AdmitResult.Yes
                    : AdmitResult.No(_disposed ? "The server is shutting down." : "Not admitted");
            }
            else
            {
                try
                {
                    result = _approver(request.ClientNetworkId, payload, payload.Length);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    // An approver that throws refuses the player without a reason.
                    result = AdmitResult.No(null);
                }
            }

            // The link has the final word, even over the approver's answer.
            result = _link.Approved(request.ClientNetworkId, result);
            response.Approved = result.Ok;
            // No player object, to match a config with no player prefab. The answer is never left
            // pending.
            response.CreatePlayerObject = false;
            response.Reason = result.Ok ? null : result.Reason;
            response.Pending = false;
        }

        private void OnClientConnected(ulong id)
        {
            if (_disposed) return;

            if (!_link.IsServer)
            {
                // on a client only the local client's own connection counts, and only once the link agrees
                if (id == _manager.LocalClientId && _link.ClientConnected())
                    {
                        var call = _connected;

                        // A client reports its own connection as peer 0.
                        if (call != null) call(0);
                    }
                return;
            }

            string kicking;
            // When the link refuses, kicking holds the reason and no Connected event is raised.
            if (_link.Connected(id, out kicking))
                {
                    var call = _connected;

                    if (call != null) call(id);
                }
            else if (kicking != null && _manager.IsListening)
            {
                // the link refused this connection: the wire dies and no event is raised
                try
                {
                    _manager.DisconnectClient(id, kicking);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void OnClientDisconnected(ulong id)
        {
            if (_disposed) return;

            // NGO's disconnect event is read here and mapped through EndOf before the link sees
            // it.
            LinkEnd end = EndOf(_manager.DisconnectEvent);

            string reason;

            if (!_link.IsServer)
            {
                if (_link.ClientEnded(_manager.DisconnectReason, end, out reason))
                    {
                        var call = _disconnected;

                        if (call != null) call(0, reason);
                    }

                return;
            }

            if (_link.Disconnected(id, end, out reason))
                {
                    var call = _disconnected;

                    if (call != null) call(id, reason);
                }
        }

        // a server records the failure; a client reports it once, as the link allows
        private void OnTransportFailure()
        {
            if (_disposed) return;

            string reason;
            if (_link.IsServer)
            {
                // Only the first failure is kept; a later stop does not overwrite it.
                if (Failure == null) Failure = "The connection failed.";
                return;
            }

            if (_link.ClientFailed(out reason))
            {
                var call = _disconnected;

                if (call != null) call(0, reason);
            }
        }

        private void OnServerStopped(bool wasHost)
        {
            if (!_disposed && _link.IsServer && Failure == null) Failure = "The connection failed.";
        }

        private void OnClientStopped(bool wasHost)
        {
            if (_disposed || _link.IsServer) return;
            string reason;
            if (_link.ClientStopped(out reason))
            {
                var call = _disconnected;

                if (call != null) call(0, reason);
            }
        }

        private void OnMessage(ulong sender, FastBufferReader reader)
        {
            if (_disposed) return;

            // The payload is only what remains after the reader's current position.
            int length = reader.Length - reader.Position;
            // Empty messages are dropped, which also keeps data[0] readable below.
            if (length <= 0) return;

            byte[] data = _pool.Rent(length);
            try
            {
                reader.ReadBytesSafe(ref data, length, 0);
            }
            catch (Exception e)
            {
                // an unreadable message is dropped and its buffer goes back to the pool
                _pool.Return(data);
                Debug.LogWarning("[net] a message from " + sender + " did not read: " + e.Message);
                return;
            }
            // The first byte decides the channel. The packet's Length, not the array's size,
            // bounds the payload. A client tags everything as from 0.
            _arriving.Add(new Packet { From = _link.IsServer ? sender : 0, Channel = NgoLink.ChannelOf(data[0]), Data = data, Offset = 0, Length = length });
        }

        /// <summary>NGO's disconnect events as the link's ends; anything unlisted is a plain disconnect.</summary>
        private static LinkEnd EndOf(NetworkTransport.DisconnectEvents e)
        {
            // Any event not listed falls to a plain disconnect.
            switch (e)
            {
                case NetworkTransport.DisconnectEvents.TransportShutdown: return LinkEnd.Shutdown;
                case NetworkTransport.DisconnectEvents.ProtocolTimeout: return LinkEnd.TimedOut;
                case NetworkTransport.DisconnectEvents.MaxConnectionAttempts: return LinkEnd.Unreachable;
                case NetworkTransport.DisconnectEvents.ClosedByRemote: return LinkEnd.ClosedByRemote;
                case NetworkTransport.DisconnectEvents.ClosedRemoteConnection: return LinkEnd.ClosedByUs;
                case NetworkTransport.DisconnectEvents.AuthenticationFailure: return LinkEnd.AuthFailed;
                case NetworkTransport.DisconnectEvents.ProtocolError: return LinkEnd.Error;
                default: return LinkEnd.Disconnected;
            }
        }
    }
}
