using System;
using Player;

namespace Net
{
    /// <summary>Who owns the truth for this process.</summary>
    public static class Authority
    {
        public static Role Role { get; private set; } = Role.Offline;

        /// <summary>A session is running; host and dedicated server are both online.</summary>
        public static bool Online => Role != Role.Offline;

        /// <summary>This process decides the world: the host or an offline game, not a client.</summary>
        public static bool Decides => Role != Role.Client;

        /// <summary>
        /// Decides is true for every role but Client.
        /// </summary>
        public static bool IsClient => Role == Role.Client;
        public static bool Dedicated => Role == Role.Server;
        /// <summary>
        /// Only a dedicated server has no local player.
        /// </summary>
        public static bool HasLocalPlayer => Role != Role.Server;

        /// <summary>A span in seconds set by SetOneWay; always zero offline.</summary>
        public static float OneWay { get; private set; }

        /// <summary>A puppet belongs to the machine that owns it; every other body, and none, is ours to simulate.</summary>
        public static bool IsPuppet(Character c) => c is not null && c.NetMode == BodyMode.Puppet;
        public static bool IsOwner(Character c) => c is not null && c.NetMode == BodyMode.Owner;
        /// <summary>
        /// A null body is simulated here, but it is neither a puppet nor owned.
        /// </summary>
        public static bool Simulates(Character c) => c is null || c.NetMode != BodyMode.Puppet;

        public static event Action<Role> Changed;

        public static void Set(Role role)
        {
            // Setting the role it already has raises no Changed.
            if (Role == role) return;
            Role = role;
            // OneWay is zeroed before listeners run, so they never see a stale span offline.
            if (role == Role.Offline) OneWay = 0f;
            Changed?.Invoke(role);
        }

        /// <summary>
        /// !(seconds &gt; 0) also turns NaN into 0.
        /// </summary>
        public static void SetOneWay(float seconds) => OneWay = Role == Role.Offline || !(seconds > 0f) ? 0f : seconds;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Role = Role.Offline;
            OneWay = 0f;
            // Runs before any scene loads, so a new play session starts offline. Subscribers are
            // dropped, and CharacterName subscribes again in its own reset.
            Changed = null;
        }
    }
}
