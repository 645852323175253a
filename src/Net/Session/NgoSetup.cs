using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Net.Session
{
    /// <summary>
    /// Builds and tears down the NetworkManager and its transport. TakeDown shuts the manager down with
    /// discardMessageQueue=true and destroys its holder, so whatever must reach the peers is sent BEFORE
    /// the take-down starts.
    /// </summary>
    public static class NgoSetup
    {
        // NGO's network tick rate
        public const uint NgoTickRate = 30;

        /// <summary>Both ends: the player has this long between Connect and the approval.</summary>
        public const int ApprovalTimeoutSeconds = 20;

        /// <summary>The transport's largest payload.</summary>
        public const int MaxPayloadBytes = 64 * 1024;

        /// <summary>The transport's packet queue size.</summary>
        public const int PacketQueue = 1024;

        /// <summary>A server's packet queue: sixteen packets per player, never fewer than <see cref="PacketQueue"/>.</summary>
        public static int ServerPacketQueue(int maxPlayers)
        {
            // For example, 32 players give 512, so 1024 is used; 100 players give 1600.
            return System.Math.Max(PacketQueue, 16 * maxPlayers);
        }

        /// <summary>The transport's timings, written out here so a package upgrade cannot move them.</summary>
        public const int HeartbeatMs = 500;

        public const int ConnectTimeoutMs = 1000;

        public const int ConnectAttempts = 10;

        public const int DisconnectTimeoutMs = 20000;

        /// <summary>A GameObject, a transport, and a NetworkManager wired for the session protocol: connection approval on, no player prefab, no scene management, and no prefab check (the session compares its own content).</summary>
        public static NetworkManager Make(byte[] connectionData, out UnityTransport transport)
        {
            var holder = new GameObject("NetworkManager");
            // The holder survives scene loads; only TakeDown or the reaper destroys it.
            Object.DontDestroyOnLoad(holder);

            transport = holder.AddComponent<UnityTransport>();
            transport.MaxPayloadSize = MaxPayloadBytes;
            transport.MaxPacketQueueSize = PacketQueue;
            transport.HeartbeatTimeoutMS = HeartbeatMs;
            transport.ConnectTimeoutMS = ConnectTimeoutMs;
            transport.MaxConnectAttempts = ConnectAttempts;
            transport.DisconnectTimeoutMS = DisconnectTimeoutMs;

            var manager = holder.AddComponent<NetworkManager>();
            // Approval must stay on for OnApproval to run. The prefab check is off because the
            // session compares its own content. ProtocolVersion feeds NGO's config check, so both
            // ends must carry the same value.
            manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                // no deprecated scene-management handoff for active session joins
                EnableSceneManagement = false,
                ConnectionApproval = true,
                PlayerPrefab = null,
                ForceSamePrefabs = false,
                ProtocolVersion = 1438,
                TickRate = NgoTickRate,
                ClientConnectionBufferTimeout = ApprovalTimeoutSeconds,
                ConnectionData = connectionData ?? new byte[0]
            };
            // Makes this manager NetworkManager.Singleton.
            manager.SetSingleton();
            return manager;
        }

        public static NetworkManager Make(out UnityTransport transport)
        {
            return Make(null, out transport);
        }

        /// <summary>Point the transport at an address and port; `listen` is the address a server binds, if given.</summary>
        public static void Direct(UnityTransport transport, string address, ushort port, string listen = null)
        {
            // Without `listen`, the transport uses its own default bind address.
            if (listen != null) transport.SetConnectionData(address, port, listen);
            else transport.SetConnectionData(address, port);
        }

        /// <summary>Stop the manager and destroy its holder.</summary>
        public static void TakeDown(NetworkManager manager)
        {
            if (manager == null) return;
            // Shutdown(true) discards queued messages.
            if (manager.IsListening) manager.Shutdown(true);
            // Unity destroys the object at the end of the frame, not immediately.
            Object.Destroy(manager.gameObject);
        }
    }
}
