// Stand-in for Unity Transport's UnityTransport component: where to listen or connect, its timings, and the socket link it runs.
using System;
using System.Collections.Generic;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Carries a manager's frames over TCP (see <see cref="SocketLink"/>). A server listens on the
    /// connection data's listen address and port, a client connects to its address and port; with
    /// relay data set, both use the relay allocation's loopback endpoint instead.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        /// <summary>Where a client connects and a server listens.</summary>
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public int MaxPayloadSize = 6 * 1024;

        public int MaxPacketQueueSize = 128;

        public int HeartbeatTimeoutMS = 500;

        public int ConnectTimeoutMS = 1000;

        public int MaxConnectAttempts = 60;

        public int DisconnectTimeoutMS = 30000;

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        private readonly List<SocketLink> _stopping = new List<SocketLink>();
        private SocketLink _link;
        private RelayServerData _relay;
        private bool _useRelay;

        /// <summary>The port the running server listens on, or 0.</summary>
        internal int ListeningPort
        {
            // Unity's UnityTransport has no such member; the stub reads it from its own link.
            get { return _link != null ? _link.ListeningPort : 0; }
        }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData
            {
                Address = ipv4Address,
                Port = port,
                ServerListenAddress = listenAddress
            };
            _useRelay = false;
        }

        public void SetRelayServerData(RelayServerData serverData)
        {
            _relay = serverData;
            _useRelay = true;
        }

        /// <summary>The round trip to a connection in milliseconds, measured by the link's pings; 0 before the first answer.</summary>
        public ulong GetCurrentRtt(ulong clientId)
        {
            return Rtt(clientId);
        }

        internal override ulong Rtt(ulong connection)
        {
            return _link != null ? _link.Rtt(connection) : 0;
        }

        internal override bool StartServerLink()
        {
            if (_link != null)
            {
                return false;
            }
            string address;
            ushort port;
            if (_useRelay)
            {
                address = _relay.Address;
                port = _relay.Port;
            }
            else
            {
                address = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
                port = ConnectionData.Port;
            }
            SocketLink link = NewLink();
            if (!link.Listen(address, port, out string error))
            {
                Debug.LogError("[UnityTransport] could not listen on " + address + ":" + port + ": " + error);
                return false;
            }
            _link = link;
            return true;
        }

        internal override bool StartClientLink()
        {
            if (_link != null)
            {
                return false;
            }
            string address = _useRelay ? _relay.Address : ConnectionData.Address;
            ushort port = _useRelay ? _relay.Port : ConnectionData.Port;
            if (string.IsNullOrEmpty(address))
            {
                Debug.LogError("[UnityTransport] no address to connect to");
                return false;
            }
            _link = NewLink();
            _link.Connect(address, port);
            return true;
        }

        internal override bool Send(ulong connection, TransportFrame kind, byte[] data, int offset, int length, NetworkDelivery delivery)
        {
            if (_link == null)
            {
                return false;
            }
            if (kind == TransportFrame.Data && length > MaxPayloadSize)
            {
                Debug.LogError("[UnityTransport] a message of " + length + " bytes is over the payload limit of " + MaxPayloadSize + "; dropped");
                return false;
            }
            bool droppable = delivery == NetworkDelivery.Unreliable || delivery == NetworkDelivery.UnreliableSequenced;
            return _link.Send(connection, kind, data, offset, length, droppable);
        }

        internal override void Close(ulong connection, bool flush)
        {
            _link?.Close(connection, flush);
        }

        internal override void StopLink(bool flush)
        {
            if (_link == null)
            {
                return;
            }
            _link.Stop(flush);
            _stopping.Add(_link);
            _link = null;
            if (_useRelay && _relay.IsHost)
            {
                Unity.Services.Relay.RelayService.Release(_relay.AllocationId);
            }
        }

        internal override bool Flushing
        {
            get
            {
                _stopping.RemoveAll(link => !link.Flushing);
                return _stopping.Count > 0;
            }
        }

        internal override bool Poll(out TransportEvent happened)
        {
            if (_link == null)
            {
                happened = default;
                return false;
            }
            return _link.Poll(out happened);
        }

        private SocketLink NewLink()
        {
            return new SocketLink(HeartbeatTimeoutMS, DisconnectTimeoutMS, ConnectTimeoutMS, MaxConnectAttempts, MaxPacketQueueSize, () => Wake?.Invoke());
        }

        private void OnDestroy()
        {
            StopLink(false);
        }
    }
}
