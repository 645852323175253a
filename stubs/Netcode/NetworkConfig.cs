// Stand-in for Netcode for GameObjects' NetworkConfig: the settings a NetworkManager starts with.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        /// <summary>The transport the manager talks through; when unset, the one on the manager's object.</summary>
        public NetworkTransport NetworkTransport;

        public bool EnableSceneManagement = true;

        /// <summary>When on, every joining client goes through the manager's ConnectionApprovalCallback.</summary>
        public bool ConnectionApproval;

        public GameObject PlayerPrefab;

        public bool ForceSamePrefabs = true;

        /// <summary>Sent with each join; a server refuses a client whose version differs.</summary>
        public ushort ProtocolVersion;

        public uint TickRate = 30;

        /// <summary>Seconds a joining client has to be answered before the server drops it and the client gives up.</summary>
        public int ClientConnectionBufferTimeout = 10;

        /// <summary>The payload a client sends with its join, handed to the server's approval.</summary>
        public byte[] ConnectionData = new byte[0];
    }
}
