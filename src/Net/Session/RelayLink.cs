using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using System.Threading.Tasks;

namespace Net.Session
{
    /// <summary>
    /// Sign-in, allocation and join for Relay, and applying the result to a transport over "dtls".
    /// </summary>
    public static class RelayLink
    {
        public const string ConnectionType = "dtls";

        /// <summary>Anonymous sign-in, once per process: initializes Unity's services if they are not yet, then signs in if not signed in.</summary>
        public static async Task SignIn()
        {
            // Initialization is skipped when already done, so calling SignIn before every request
            // costs nothing after the first.
            if (UnityServices.State != ServicesInitializationState.Initialized)
                await UnityServices.InitializeAsync();

            if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        /// <summary>The host side: one call wires the allocation's server data into the transport.</summary>
        public static void Apply(UnityTransport transport, Allocation room)
        {
            // "dtls" makes the transport encrypt traffic to the Relay server.
            transport.SetRelayServerData(AllocationUtils.ToRelayServerData(room, ConnectionType));
        }

        /// <summary>The guest side: the joined allocation's server data into the transport.</summary>
        public static void Apply(UnityTransport transport, JoinAllocation room)
        {
            transport.SetRelayServerData(AllocationUtils.ToRelayServerData(room, ConnectionType));
        }

        /// <summary>A fresh allocation and its join code: the host's side of a room, allocated for the room's cap (RelayCode.Allocation).</summary>
        public static async Task<Room> Host(int maxPlayers)
        {
            await SignIn();

            // Relay's connection count excludes the host, which is why RelayCode.Allocation counts
            // guests.
            Allocation allocation = await RelayService.Instance.CreateAllocationAsync(RelayCode.Allocation(maxPlayers));

            string code = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
            return new Room { Allocation = allocation, JoinCode = code };
        }

        /// <summary>The guest side: signs in if the process has not yet, resolves the code, and hands back the allocation to Apply.</summary>
        public static async Task<JoinAllocation> Join(string code)
        {
            await SignIn();
            // The code is normalized, so lower case, spaces or dashes in a typed code still match.
            return await RelayService.Instance.JoinAllocationAsync(RelayCode.Normalize(code));
        }

        public sealed class Room
        {
            public Allocation Allocation;
            public string JoinCode;
        }
    }
}
