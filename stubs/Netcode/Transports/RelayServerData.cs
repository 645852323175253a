// Stand-in for Unity Transport's RelayServerData: the relay endpoint a transport goes through.
using System;

namespace Unity.Networking.Transport.Relay
{
    /// <summary>The stand-in relay is a loopback endpoint: the host listens on it and guests connect to it.</summary>
    public struct RelayServerData
    {
        public RelayServerData(string address, ushort port, Guid allocationId, string connectionType, bool isHost)
        {
            Address = address;
            Port = port;
            AllocationId = allocationId;
            ConnectionType = connectionType;
            IsHost = isHost;
        }

        public string Address { get; }

        public ushort Port { get; }

        public Guid AllocationId { get; }

        /// <summary>"udp", "dtls", "ws" or "wss"; only recorded.</summary>
        public string ConnectionType { get; }

        /// <summary>True for the host's own allocation (the transport listens), false for a joined one.</summary>
        public bool IsHost { get; }
    }
}
