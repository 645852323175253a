// Stand-in for Netcode for GameObjects' NetworkManager: starts a server, host or client over its transport, admits clients and passes unnamed messages.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Unity.Netcode
{
    /// <summary>
    /// Only the pipe the game uses: no objects are spawned and no scenes are synchronised. A joining
    /// client says hello with its protocol version and connection data; the server answers through
    /// the approval callback and numbers admitted clients from 1 (a host's own client is 0).
    /// The transport's threads only queue what happens; it is handled here on the main thread, early
    /// in the next frame (through EngineHost.RunOnMainThread) and again in this component's Update.
    /// A shutdown asked for takes effect at the next of those.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private const string HostShutdownText = "Disconnected due to host shutting down.";
        private const string ServerShutdownText = "Disconnected due to server shutting down.";

        /// <summary>How long the component waits for queued frames to leave when it is destroyed while running.</summary>
        private const int DestroyFlushMs = 250;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public NetworkConfig NetworkConfig = new NetworkConfig();

        /// <summary>Asked on the server for every joining client (and a host's own); see <see cref="ConnectionApprovalResponse"/>.</summary>
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        private readonly Dictionary<ulong, Joining> _joining = new Dictionary<ulong, Joining>();
        private readonly List<ulong> _clients = new List<ulong>();
        private readonly Queue<Action> _later = new Queue<Action>();
        private CustomMessagingManager _messaging;
        private NetworkTransport _transport;
        private Role _role;
        private bool _shutdownAsked;
        private long _shutdownAt;
        private long _helloAt = -1;
        private bool _stepping;
        private int _wakeQueued;

        private enum Role
        {
            None,
            Server,
            Host,
            Client
        }

        public static NetworkManager Singleton { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>On a server, an admitted client left or was disconnected; on a client, its own connection ended (see <see cref="DisconnectReason"/>).</summary>
        public event Action<ulong> OnClientDisconnectCallback;

        public event Action OnTransportFailure;

        public event Action OnServerStarted;

        public event Action<bool> OnServerStopped;

        public event Action<bool> OnClientStopped;

        public CustomMessagingManager CustomMessagingManager
        {
            get { return _messaging ?? (_messaging = new CustomMessagingManager(this)); }
        }

        public bool IsListening { get; private set; }

        /// <summary>From Shutdown until the transport has sent what it had queued.</summary>
        public bool ShutdownInProgress { get; private set; }

        public bool IsServer
        {
            get { return _role == Role.Server || _role == Role.Host; }
        }

        public bool IsClient
        {
            get { return _role == Role.Client || _role == Role.Host; }
        }

        public bool IsHost
        {
            get { return _role == Role.Host; }
        }

        /// <summary>A client once the server admitted it; a host from its start.</summary>
        public bool IsConnectedClient { get; private set; }

        public ulong LocalClientId { get; private set; }

        /// <summary>The server's word when this client was refused or disconnected, else empty.</summary>
        public string DisconnectReason { get; private set; } = string.Empty;

        /// <summary>How the connection in the latest disconnect callback ended.</summary>
        public NetworkTransport.DisconnectEvents DisconnectEvent { get; private set; }

        public void SetSingleton()
        {
            Singleton = this;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Singleton = null;
        }

        // ---------------------------------------------------------------- starting and stopping

        public bool StartServer()
        {
            return Begin(Role.Server);
        }

        public bool StartHost()
        {
            return Begin(Role.Host);
        }

        public bool StartClient()
        {
            return Begin(Role.Client);
        }

        /// <summary>Stops at the next step: a server tells its clients it is going, then the transport closes (what was already sent still goes out) and the stopped callbacks run.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is never read in this stub, so frames already handed to the
            // transport always go out and the stop always waits for the next step. In Netcode for
            // GameObjects, true shuts down at once and discards unsent and unhandled messages.
            if (!IsListening || _shutdownAsked)
            {
                return;
            }
            _shutdownAsked = true;
            ShutdownInProgress = true;
            Wake();
        }

        /// <summary>A server drops a client, telling it <paramref name="reason"/>; the disconnect callback follows at the next step.</summary>
        public void DisconnectClient(ulong clientId, string reason = null)
        {
            if (!IsServer)
            {
                // The stub throws InvalidOperationException here, unlike Netcode for GameObjects,
                // which throws its own NotServerException when a non-server calls
                // DisconnectClient.
                throw new InvalidOperationException("Only the server can disconnect clients.");
            }
            if (clientId == ServerClientId)
            {
                Debug.LogWarning("[NetworkManager] the host's own client cannot be disconnected; shut down instead");
                return;
            }
            byte[] text = Encoding.UTF8.GetBytes(reason ?? string.Empty);
            if (_joining.Remove(clientId))
            {
                _transport.Send(clientId, TransportFrame.Refused, text, 0, text.Length, NetworkDelivery.Reliable);
                _transport.Close(clientId, true);
                return;
            }
            if (!_clients.Remove(clientId))
            {
                return;
            }
            _transport.Send(clientId, TransportFrame.Bye, text, 0, text.Length, NetworkDelivery.Reliable);
            _transport.Close(clientId, true);
            _later.Enqueue(() => RaiseDisconnect(clientId, NetworkTransport.DisconnectEvents.ClosedRemoteConnection, string.Empty));
            Wake();
        }

        private bool Begin(Role role)
        {
            if (IsListening || _role != Role.None)
            {
                Debug.LogWarning("[NetworkManager] already running as " + _role);
                return false;
            }
            _transport = NetworkConfig != null && NetworkConfig.NetworkTransport != null ? NetworkConfig.NetworkTransport : GetComponent<NetworkTransport>();
            if (_transport == null)
            {
                Debug.LogError("[NetworkManager] no transport set in the NetworkConfig");
                return false;
            }
            if (NetworkConfig == null)
            {
                NetworkConfig = new NetworkConfig();
            }
            _joining.Clear();
            _clients.Clear();
            _later.Clear();
            _helloAt = -1;
            DisconnectReason = string.Empty;
            LocalClientId = ServerClientId;
            IsConnectedClient = false;
            _transport.Wake = QueueStep;
            bool started = role == Role.Client ? _transport.StartClientLink() : _transport.StartServerLink();
            if (!started)
            {
                return false;
            }
            _role = role;
            IsListening = true;
            ShutdownInProgress = false;
            if (role == Role.Client)
            {
                return true;
            }
            Raise(OnServerStarted);
            if (role == Role.Host)
            {
                // The host's own client is asked about too, but it cannot be refused.
                ConnectionApprovalResponse answer = Ask(ServerClientId, NetworkConfig.ConnectionData);
                if (!answer.Approved)
                {
                    Debug.LogWarning("[NetworkManager] the host's own client cannot be declined; it was approved anyway");
                }
                _clients.Add(ServerClientId);
                IsConnectedClient = true;
                Raise(OnClientConnectedCallback, ServerClientId);
            }
            return true;
        }

        /// <summary>Closes the transport and raises the stopped callbacks; a server first says goodbye to its clients.</summary>
        private void Stop()
        {
            Role was = _role;
            if (was == Role.None)
            {
                return;
            }
            if (was != Role.Client)
            {
                byte[] text = Encoding.UTF8.GetBytes(was == Role.Host ? HostShutdownText : ServerShutdownText);
                foreach (ulong client in _clients)
                {
                    if (client != ServerClientId)
                    {
                        _transport.Send(client, TransportFrame.Bye, text, 0, text.Length, NetworkDelivery.Reliable);
                    }
                }
            }
            _transport.StopLink(true);
            _role = Role.None;
            IsListening = false;
            IsConnectedClient = false;
            _joining.Clear();
            _clients.Clear();
            _later.Clear();
            _shutdownAsked = false;
            _shutdownAt = Clock.ElapsedMilliseconds;
            if (was != Role.Client)
            {
                Raise(OnServerStopped, was == Role.Host);
            }
            if (was != Role.Server)
            {
                Raise(OnClientStopped, was == Role.Host);
            }
        }

        // ---------------------------------------------------------------- the main-thread step

        private void QueueStep()
        {
            if (Interlocked.CompareExchange(ref _wakeQueued, 1, 0) == 0)
            {
                EngineHost.RunOnMainThread(() =>
                {
                    if (this != null)
                    {
                        Step();
                    }
                });
            }
        }

        private void Wake()
        {
            QueueStep();
        }

        private void Update()
        {
            Step();
        }

        /// <summary>Handles everything the transport queued, the local messages and late callbacks, the join timeouts, and an asked-for shutdown.</summary>
        private void Step()
        {
            if (_stepping)
            {
                return;
            }
            _stepping = true;
            Interlocked.Exchange(ref _wakeQueued, 0);
            try
            {
                if (_shutdownAsked)
                {
                    Stop();
                }
                if (IsListening)
                {
                    while (IsListening && !_shutdownAsked && _transport.Poll(out TransportEvent happened))
                    {
                        if (IsServer)
                        {
                            OnServerEvent(happened);
                        }
                        else
                        {
                            OnClientEvent(happened);
                        }
                    }
                    for (int n = _later.Count; n > 0 && IsListening && !_shutdownAsked && _later.Count > 0; n--)
                    {
                        _later.Dequeue()();
                    }
                    if (IsListening && !_shutdownAsked)
                    {
                        CheckTimeouts();
                    }
                }
                if (ShutdownInProgress && !IsListening && !_shutdownAsked && (_transport == null || !_transport.Flushing || Clock.ElapsedMilliseconds - _shutdownAt > 5000))
                {
                    ShutdownInProgress = false;
                }
            }
            finally
            {
                _stepping = false;
            }
        }

        private void OnServerEvent(TransportEvent happened)
        {
            ulong id = happened.Connection;
            switch (happened.Kind)
            {
                case TransportEventKind.Accepted:
                    _joining[id] = new Joining { At = Clock.ElapsedMilliseconds };
                    break;
                case TransportEventKind.Frame:
                    if (happened.Frame == TransportFrame.Data)
                    {
                        if (_clients.Contains(id))
                        {
                            CustomMessagingManager.Deliver(id, happened.Data);
                        }
                    }
                    else if (happened.Frame == TransportFrame.Hello && _joining.TryGetValue(id, out Joining joining) && joining.Answer == null)
                    {
                        Hello(id, joining, happened.Data);
                    }
                    break;
                case TransportEventKind.Closed:
                    if (!_joining.Remove(id) && _clients.Remove(id))
                    {
                        RaiseDisconnect(id, happened.Reason, string.Empty);
                    }
                    break;
                case TransportEventKind.Failed:
                    Debug.LogError("[NetworkManager] the transport failed; shutting down");
                    Raise(OnTransportFailure);
                    Stop();
                    break;
            }
        }

        private void OnClientEvent(TransportEvent happened)
        {
            switch (happened.Kind)
            {
                case TransportEventKind.Connected:
                    byte[] payload = NetworkConfig.ConnectionData ?? Array.Empty<byte>();
                    var hello = new byte[2 + payload.Length];
                    BinaryPrimitives.WriteUInt16LittleEndian(hello, NetworkConfig.ProtocolVersion);
                    Buffer.BlockCopy(payload, 0, hello, 2, payload.Length);
                    _transport.Send(ServerClientId, TransportFrame.Hello, hello, 0, hello.Length, NetworkDelivery.Reliable);
                    _helloAt = Clock.ElapsedMilliseconds;
                    break;
                case TransportEventKind.Frame:
                    switch (happened.Frame)
                    {
                        case TransportFrame.Approved:
                            if (!IsConnectedClient && happened.Data.Length >= 8)
                            {
                                LocalClientId = BinaryPrimitives.ReadUInt64LittleEndian(happened.Data);
                                IsConnectedClient = true;
                                Raise(OnClientConnectedCallback, LocalClientId);
                            }
                            break;
                        case TransportFrame.Data:
                            if (IsConnectedClient)
                            {
                                CustomMessagingManager.Deliver(ServerClientId, happened.Data);
                            }
                            break;
                        case TransportFrame.Refused:
                        case TransportFrame.Bye:
                            ClientEnded(NetworkTransport.DisconnectEvents.ClosedByRemote, Encoding.UTF8.GetString(happened.Data));
                            break;
                    }
                    break;
                case TransportEventKind.Closed:
                    ClientEnded(happened.Reason, string.Empty);
                    break;
            }
        }

        /// <summary>A joining client's hello: the protocol version must match, then the approval decides.</summary>
        private void Hello(ulong id, Joining joining, byte[] data)
        {
            if (data.Length < 2)
            {
                Refuse(id, "Malformed join.");
                return;
            }
            ushort version = BinaryPrimitives.ReadUInt16LittleEndian(data);
            if (version != NetworkConfig.ProtocolVersion)
            {
                Refuse(id, "The server runs protocol version " + NetworkConfig.ProtocolVersion + ", this game " + version + ".");
                return;
            }
            var payload = new byte[data.Length - 2];
            Buffer.BlockCopy(data, 2, payload, 0, payload.Length);
            joining.Answer = Ask(id, payload);
            if (!joining.Answer.Pending)
            {
                Answer(id, joining.Answer);
            }
        }

        private ConnectionApprovalResponse Ask(ulong id, byte[] payload)
        {
            var answer = new ConnectionApprovalResponse { Approved = true };
            Action<ConnectionApprovalRequest, ConnectionApprovalResponse> approve = ConnectionApprovalCallback;
            if (!NetworkConfig.ConnectionApproval || approve == null)
            {
                return answer;
            }
            answer.Approved = false;
            try
            {
                approve(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload ?? Array.Empty<byte>() }, answer);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                answer.Approved = false;
                answer.Pending = false;
            }
            return answer;
        }

        private void Answer(ulong id, ConnectionApprovalResponse answer)
        {
            if (!answer.Approved)
            {
                Refuse(id, answer.Reason);
                return;
            }
            _joining.Remove(id);
            _clients.Add(id);
            var number = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(number, id);
            _transport.Send(id, TransportFrame.Approved, number, 0, 8, NetworkDelivery.Reliable);
            Raise(OnClientConnectedCallback, id);
        }

        private void Refuse(ulong id, string reason)
        {
            _joining.Remove(id);
            byte[] text = Encoding.UTF8.GetBytes(reason ?? string.Empty);
            _transport.Send(id, TransportFrame.Refused, text, 0, text.Length, NetworkDelivery.Reliable);
            _transport.Close(id, true);
        }

        /// <summary>Pending approvals that were decided, joins that took too long, and a client the server never answered.</summary>
        private void CheckTimeouts()
        {
            long now = Clock.ElapsedMilliseconds;
            long limit = Math.Max(1, NetworkConfig.ClientConnectionBufferTimeout) * 1000L;
            if (IsServer && _joining.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_joining.Keys))
                {
                    if (!_joining.TryGetValue(id, out Joining joining))
                    {
                        continue;
                    }
                    if (joining.Answer != null && !joining.Answer.Pending)
                    {
                        Answer(id, joining.Answer);
                    }
                    else if (now - joining.At > limit)
                    {
                        _joining.Remove(id);
                        _transport.Close(id, false);
                    }
                }
            }
            if (_role == Role.Client && !IsConnectedClient && _helloAt >= 0 && now - _helloAt > limit)
            {
                ClientEnded(NetworkTransport.DisconnectEvents.ProtocolTimeout, string.Empty);
            }
        }

        /// <summary>A client's connection is over: the disconnect callback with the reason, then the client stops.</summary>
        private void ClientEnded(NetworkTransport.DisconnectEvents how, string reason)
        {
            if (_role != Role.Client)
            {
                return;
            }
            RaiseDisconnect(LocalClientId, how, reason);
            Stop();
        }

        // ---------------------------------------------------------------- messages

        internal void SendMessage(ulong to, byte[] bytes, int length, NetworkDelivery delivery)
        {
            if (!IsListening || _shutdownAsked)
            {
                return;
            }
            if (IsServer)
            {
                if (to == ServerClientId)
                {
                    if (IsHost)
                    {
                        var copy = new byte[length];
                        Buffer.BlockCopy(bytes, 0, copy, 0, length);
                        _later.Enqueue(() => CustomMessagingManager.Deliver(ServerClientId, copy));
                        Wake();
                    }
                    return;
                }
                if (_clients.Contains(to))
                {
                    _transport.Send(to, TransportFrame.Data, bytes, 0, length, delivery);
                }
                return;
            }
            if (to != ServerClientId)
            {
                Debug.LogWarning("[NetworkManager] a client can only send to the server (0), not to " + to);
                return;
            }
            if (IsConnectedClient)
            {
                _transport.Send(ServerClientId, TransportFrame.Data, bytes, 0, length, delivery);
            }
        }

        // ---------------------------------------------------------------- callbacks

        private void RaiseDisconnect(ulong id, NetworkTransport.DisconnectEvents how, string reason)
        {
            DisconnectEvent = how;
            if (!IsServer)
            {
                DisconnectReason = reason ?? string.Empty;
            }
            Raise(OnClientDisconnectCallback, id);
        }

        private static void Raise(Action handlers)
        {
            try
            {
                handlers?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void Raise<T>(Action<T> handlers, T value)
        {
            try
            {
                handlers?.Invoke(value);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private void OnDestroy()
        {
            if (_role != Role.None)
            {
                Stop();
                long until = Clock.ElapsedMilliseconds + DestroyFlushMs;
                while (_transport != null && _transport.Flushing && Clock.ElapsedMilliseconds < until)
                {
                    Thread.Sleep(10);
                }
            }
            ShutdownInProgress = false;
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        /// <summary>Filled in by the approval callback. A Pending answer is acted on once Pending goes false (or the join times out).</summary>
        public class ConnectionApprovalResponse
        {
            public bool Approved;
            /// <summary>
            /// CreatePlayerObject is never read in this stub, so an approved client gets no player
            /// object. In Netcode for GameObjects, true spawns the configured player prefab for
            /// that client.
            /// </summary>
            public bool CreatePlayerObject;
            public string Reason;
            public bool Pending;
        }

        private sealed class Joining
        {
            public long At;
            public ConnectionApprovalResponse Answer;
        }
    }
}
