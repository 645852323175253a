/*
 * Adapts the static NetSession to the ISessionControl interface and installs one instance into
 * SessionControl.Impl before the first scene loads. The constructor relays NetSession's Welcomed
 * and Ended to this object's own events. Join builds a join payload from this end's facts and
 * local identity, dials by Relay code or direct address, then waits for the session to go Live or
 * end. Host chooses Relay or direct hosting from its flag.
 */
using System;
using System.Threading.Tasks;
using Modes;
using Net.Wire;
using UnityEngine;

namespace Net.Session
{
    /// <summary>
    /// ISessionControl over <see cref="NetSession"/>, registered before the first scene loads.
    /// </summary>
    public sealed class SessionControlImpl : ISessionControl
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            SessionControl.Impl = new SessionControlImpl();
        }

        /// <summary>The mode argument extra that asks for the game master's seat.</summary>
        public const string GmFlag = "gm";

        public SessionControlImpl()
        {
            // Each forwarder copies the handler into a local before the null check, so an
            // unsubscribe between the check and the call cannot invoke null.
            NetSession.Welcomed += w => { var call = Welcomed; if (call != null) call(w); };

            NetSession.Ended += why => { var call = Ended; if (call != null) call(why); };
        }

        public event Action<WelcomeInfo> Welcomed;

        public event Action<string> Ended;

        public string JoinCode
        {
            get { return NetSession.JoinCode; }
        }

        public string LastError
        {
            get { return NetSession.LastError; }
        }

        public bool StartDedicated(ushort port)
        {
            return NetSession.StartDedicated(port, "0.0.0.0");
        }

        public Task<bool> Host(bool relay, ushort port, int maxPlayers)
        {
            // Direct hosting finishes synchronously, so its result is wrapped in an
            // already-completed task.
            return relay ? NetSession.HostRelay(maxPlayers) : Task.FromResult(NetSession.HostDirect(port, maxPlayers));
        }

        public async Task<bool> Join(ConnectRequest request)
        {
            // ask for the game master's seat when the mode arguments name it
            var wants = ModeArgs.Current.HasExtra(GmFlag) ? Wire.JoinFlags.WantsGm : Wire.JoinFlags.None;

            JoinPayload payload;

            string error;
            ServerFacts mine = ServerFactsUnity.Mine();

            if (!SessionSetup.TryJoinPayload(in mine, request.Name, request.Key,
                    LocalIdentity.SteamId(), LocalIdentity.Locale(), LocalIdentity.InstallKey, wants,
                    out payload, out error))
            {
                // A payload that cannot be built is reported as a refusal, and no connection is
                // attempted.
                NetSession.Refused(error);
                return false;
            }

            // remember where this client is joining
            Invite.Joining(request.Relay ? null : request.Address, request.Port);

            // TrySetResult lets whichever of Live or Ended fires first decide the answer; any
            // later call is ignored.
            var answer = new TaskCompletionSource<bool>();

            Action<Role> live = role => answer.TrySetResult(true);

            Action<string> ended = why => answer.TrySetResult(false);

            // Both handlers are attached before dialing, so an event raised during the dial is
            // still caught.
            NetSession.Live += live;

            NetSession.Ended += ended;

            try
            {
                bool dialed = request.Relay
                    ? await NetSession.JoinRelay(request.JoinCode, in payload)
                    : NetSession.JoinDirect(request.Address, request.Port, in payload);

                if (!dialed) return false;

                // already Live: no event is coming
                if (NetSession.Runner != null && NetSession.Runner.Live) return true;

                return await answer.Task;
            }
            finally
            {
                // Runs on every exit, whether a failed dial, an early true, or an exception, so
                // these handlers never outlive this call.
                NetSession.Live -= live;

                NetSession.Ended -= ended;
            }
        }

        public void SendReady()
        {
            NetSession.SendReady();
        }

        public void Leave(string why)
        {
            NetSession.Leave(why);
        }
    }
}
