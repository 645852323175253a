/*
 * Runs one networking session over an INetPipe, either as server or host around a SessionServer or
 * as a client around a SessionClient, and builds a NetHubImpl for whichever exists. The caller
 * drives it each frame with Early (receive or client tick, plus a roster refresh once per second)
 * and Late (server flush). A server goes live on Start; a client goes live on connect or welcome.
 * Server-side player slots keyed by peer mirror the shared Roster and raise Leaving when a player
 * goes. Finish ends the session once: it departs every slot, unhooks events, disposes the parts
 * and raises Ended. Listener and roster calls are wrapped so an exception is logged instead of
 * halting the session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Session
{
    using Wire;

    public sealed class SessionRunner
    {
        public const double RosterInterval = 1.0;
        /// <summary>
        /// The format text before its first brace, "Banned until ", so Classify can recognise ban
        /// reasons whatever date and reason were filled in.
        /// </summary>
        private static readonly string BannedPrefix = "Banned until {0}: {1}".Substring(0, "Banned until {0}: {1}".IndexOf('{'));

        public const string ShutdownReason = "The server is shutting down.";
        public const string HostLeftReason = "The host has left the village.";

        private readonly INetPipe _pipe;
        private readonly Role _role;
        private readonly SessionServer _server;
        private readonly SessionClient _client;
        private readonly NetHubImpl _hub;
        private readonly HostCounted _hostCounted;
        private readonly string _ownAccount;
        private readonly string _ownName;
        /// <summary>
        /// Server only: filled by OnReadied, emptied by OnLeft and Finish.
        /// </summary>
        private readonly Dictionary<ulong, PlayerSlot> _slots = new();
        /// <summary>
        /// Snapshot list, so Depart and roster removal never run while the source collection is
        /// being iterated.
        /// </summary>
        private readonly List<PlayerSlot> _scratch = new();

        private PlayerSlot _own;
        private WhitelistFile _whitelist;
        /// <summary>
        /// Negative infinity makes the first Early refresh at once.
        /// </summary>
        private double _nextRoster = double.NegativeInfinity;
        private bool _live;
        private bool _over;
        /// <summary>
        /// Set by Stop before shutdown, so players who leave during it are classified as Shutdown.
        /// </summary>
        private bool _stopping;

        public Role Role => _role;
        public INetPipe Pipe => _pipe;
        public SessionServer Server => _server;
        public SessionClient Client => _client;
        public NetHubImpl Hub => _hub;
        public bool Live => _live;
        public bool Over => _over;
        public string EndReason { get; private set; }
        public PlayerSlot Own => _own;
        public WhitelistFile WhitelistFile
        {
            get => _whitelist;
            // Moves the Changed subscription to the new file; on a client the value is dropped and
            // null is stored.
            set
            {
                if (_whitelist != null)
                    _whitelist.Changed -= OnWhitelist;

                _whitelist = _server != null ? value : null;

                if (_whitelist != null)
                    _whitelist.Changed += OnWhitelist;
            }
        }

        public event Action<Role> WentLive;
        public event Action<WelcomeInfo> Welcomed;
        public event Action<string> Ended;
        public event Action<PlayerSlot, Modes.LeaveReason> Leaving;

        /// <summary>
        /// The factories pass exactly one of server or client; the branch below subscribes to that
        /// side only.
        /// </summary>
        private SessionRunner(INetPipe pipe, Role role, SessionServer server,
            SessionClient client, string account, string name, HostCounted hostCounted = null)
        {
            _pipe = pipe;
            _role = role;
            _server = server;
            _client = client;
            _ownAccount = account;
            _ownName = name;
            _hostCounted = hostCounted;

            if (server != null)
            {
                server.Readied += OnReadied;
                server.Left += OnLeft;
                _hub = new NetHubImpl(server);
            }
            else
            {
                client.Welcomed += OnWelcomed;
                client.Ended += OnClientEnded;
                pipe.Connected += OnClientConnected;
                _hub = new NetHubImpl(client);
            }
        }

        public static SessionRunner ForServer(INetPipe pipe, Admission admission,
            in WelcomeInfo welcome, bool host, int tickHz = 25)
        {
            if (pipe == null) throw new ArgumentNullException(nameof(pipe));
            if (admission == null) throw new ArgumentNullException(nameof(admission));

            HostCounted counted = null;

            // A listen host with no connected-players source gets a HostCounted, which adds the
            // host itself to the count.
            if (host && admission.Connected == null)
                admission.Connected = counted = new HostCounted();

            SessionServer server = new(pipe, admission)
            {
                Welcome = welcome,
                TickHz = Math.Max(1, tickHz),
            };

            // Linked after construction, because the server is built from the admission that
            // already holds the counter.
            if (counted != null) counted.Server = server;
            return new SessionRunner(pipe, host ? Role.Host : Role.Server, server, null, null, null, counted);
        }

        public static SessionRunner ForClient(INetPipe pipe, string account, string name, int tickHz = 25)
        {
            if (pipe == null) throw new ArgumentNullException(nameof(pipe));
            // A tick rate below 1 is raised to 1.
            return new SessionRunner(pipe, Role.Client, null, new SessionClient(pipe, Math.Max(1, tickHz)), account, name);
        }

        public void Start()
        {
            // Only servers go live here; clients wait for OnClientConnected or OnWelcomed.
            if (_server != null && !_over)
                GoLive();
        }

        public void Early(double now)
        {
            if (_over) return;

            if (_server != null)
            {
                // The whitelist file is polled before Receive handles this frame's traffic.
                _whitelist?.Poll(now);
                _server.Receive(now);

                if (now >= _nextRoster)
                {
                    // Schedules from the current time, so a check at 10.3 s makes the next refresh
                    // due at 11.3 s.
                    _nextRoster = now + RosterInterval;
                    RefreshSlots();
                }
                return;
            }

            _client.Tick(now);
            // The tick can end the session through the client's Ended event, and the hub must not
            // be touched after Finish.
            if (_over) return;

            _hub.UpdateOneWay();

            if (_own != null && now >= _nextRoster)
            {
                _nextRoster = now + RosterInterval;
                // A client refreshes only its own round-trip time.
                _own.RttMs = _client.Clock.RttMs;
            }
        }

        public void Late()
        {
            if (!_over && _server != null)
                _server.Flush();
        }

        public void SendReady()
        {
            _client?.SendReady();
        }

        public void Stop(string why)
        {
            if (_over) return;

            // An empty reason becomes "Left", which GuestReason turns into the host-left or
            // shutdown message for guests.
            why = string.IsNullOrEmpty(why) ? "Left" : why;
            _stopping = true;

            if (_server != null)
            {
                try
                {
                    // Shutdown then Flush sends the goodbye before the pipe is released; errors
                    // are logged so Finish still runs.
                    _server.Shutdown(GuestReason(why, _role == Role.Host));
                    _server.Flush();

                    (_pipe as ConditionedPipe)?.ReleaseAll();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }

                Finish(why);
                return;
            }

            _client.Leave(why);

            try
            {
                (_pipe as ConditionedPipe)?.ReleaseAll();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }

            Finish(why);
        }

        public static string GuestReason(string why, bool listenHost)
        {
            // A specific reason passes through unchanged. A plain "Left" from a listen host
            // becomes HostLeftReason; otherwise it becomes ShutdownReason.
            if (!string.IsNullOrEmpty(why) && why != "Left")
                return why;

            return listenHost ? HostLeftReason : ShutdownReason;
        }

        public static Modes.LeaveReason Classify(string why, bool stopping, bool kicked = false)
        {
            // Order decides: stopping overrides everything, so "Kicked" during Stop is Shutdown.
            // "Joined from elsewhere" stays Quit even when the kicked flag is set.
            if (stopping) return Modes.LeaveReason.Shutdown;
            if (why == "Timed out") return Modes.LeaveReason.Timeout;
            if (why != null && why.StartsWith(BannedPrefix, StringComparison.Ordinal)) return Modes.LeaveReason.Banned;
            if (why == "Joined from elsewhere") return Modes.LeaveReason.Quit;

            if (kicked || IsSessionKick(why))
                return Modes.LeaveReason.Kicked;

            return Modes.LeaveReason.Quit;
        }

        /// <summary>
        /// Server reasons that count as the player being removed rather than quitting.
        /// </summary>
        private static bool IsSessionKick(string why) =>
            why == "Protocol error" || why == "Too much traffic" || why == "Kicked" ||
            why == "Not admitted" ||
            why == "The server could not decide on your join request. Try again later." ||
            why == "Removed from the village list." ||
            why == "Your join key was changed." ||
            why == "Someone of that name is already here.";

        private void GoLive()
        {
            // The guard makes the hub install and the WentLive event happen once per session.
            if (_live || _over) return;
            _live = true;

            _hub.Install(_role);

            try
            {
                WentLive?.Invoke(_role);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private void OnClientConnected(ulong peer)
        {
            // A connect that arrives after the client has ended does not bring the session back
            // live.
            if (_client.Phase != SessionPhase.Ended)
                GoLive();
        }

        private void OnWelcomed(WelcomeInfo welcome)
        {
            if (_over) return;
            GoLive();

            // The first welcome creates the local slot and adds it to the roster; a later welcome
            // only updates its peer and roles.
            if (_own == null)
            {
                _own = new PlayerSlot
                {
                    Peer = welcome.YourPeer,
                    Account = _ownAccount ?? string.Empty,
                    Name = _ownName ?? string.Empty,
                    Roles = welcome.Roles,
                    IsLocal = true,
                };

                SafeRoster(() => Roster.Add(_own));
            }
            else
            {
                _own.Peer = welcome.YourPeer;
                _own.Roles = welcome.Roles;
            }

            try
            {
                Welcomed?.Invoke(welcome);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private void OnClientEnded(string why)
        {
            Finish(why);
        }

        private void OnReadied(JoinInfo join)
        {
            // A peer that is already slotted is ignored, so a repeated ready adds no second roster
            // entry.
            if (_over || _slots.ContainsKey(join.Peer))
                return;

            PlayerSlot slot = new()
            {
                Peer = join.Peer,
                Account = join.Account,
                Name = join.Name,
                Roles = join.Roles,
                IsLocal = false,
                RttMs = _server.RttMs(join.Peer),
            };

            _slots.Add(join.Peer, slot);
            SafeRoster(() => Roster.Add(slot));
        }

        private void OnLeft(ulong peer, string why)
        {
            // Peers that never became ready have no slot and raise no Leaving.
            if (!_slots.TryGetValue(peer, out PlayerSlot slot))
                return;

            _slots.Remove(peer);
            // The hub reports whether this peer is being kicked, which turns an otherwise plain
            // leave into Kicked.
            Depart(slot, Classify(why, _stopping, _hub.Kicking(peer)));
        }

        private void Depart(PlayerSlot slot, Modes.LeaveReason why)
        {
            try
            {
                // Leaving fires before roster removal, so listeners still see the slot listed.
                Leaving?.Invoke(slot, why);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }

            SafeRoster(() => Roster.Remove(slot));
        }

        private void RefreshSlots()
        {
            foreach (KeyValuePair<ulong, PlayerSlot> entry in _slots)
            {
                PlayerSlot slot = entry.Value;
                // RTT is refreshed on every pass; roles and a non-empty name update only when the
                // server still has the join.
                slot.RttMs = _server.RttMs(entry.Key);

                if (_server.TryGetJoin(entry.Key, out JoinInfo join))
                {
                    slot.Roles = join.Roles;

                    if (!string.IsNullOrEmpty(join.Name))
                        slot.Name = join.Name;
                }
            }
        }

        private void OnWhitelist(Whitelist list)
        {
            // A newly loaded list replaces the one admission checks joins against.
            if (_server != null && list != null)
                _server.Admission.List = list;
        }

        private void Finish(string why)
        {
            // Finish can be reached from Stop and from the client's Ended event; the guard makes
            // later calls no-ops.
            if (_over) return;
            _over = true;

            EndReason = string.IsNullOrEmpty(why) ? "Left" : why;

            if (_server != null)
            {
                // The slots are copied and cleared first, so every remaining server player departs
                // as Shutdown.
                _scratch.Clear();
                _scratch.AddRange(_slots.Values);
                _slots.Clear();

                foreach (PlayerSlot slot in _scratch)
                    Depart(slot, Modes.LeaveReason.Shutdown);

                _scratch.Clear();
            }

            // Anything still in the roster, including the local slot, is removed. Servers raise
            // Leaving for each; clients remove quietly.
            if (Authority.Online)
            {
                _scratch.Clear();
                _scratch.AddRange(Roster.All);

                foreach (PlayerSlot slot in _scratch)
                {
                    if (_server != null)
                        Depart(slot, Modes.LeaveReason.Shutdown);
                    else
                        SafeRoster(() => Roster.Remove(slot));
                }

                _scratch.Clear();
            }

            _own = null;
            WhitelistFile = null;

            // The hub is always disposed, but uninstalled only if GoLive installed it.
            _hub.Dispose();
            if (_live) _hub.Uninstall();

            if (_server != null)
            {
                _server.Readied -= OnReadied;
                _server.Left -= OnLeft;
                _server.Dispose();

                // The admission's Connected is cleared only while it still holds this session's
                // HostCounted.
                if (_hostCounted != null && ReferenceEquals(_server.Admission.Connected, _hostCounted))
                    _server.Admission.Connected = null;
            }
            else
            {
                _client.Welcomed -= OnWelcomed;
                _client.Ended -= OnClientEnded;
                _pipe.Connected -= OnClientConnected;
                _client.Dispose();
            }

            try
            {
                // Ended fires last, after every hook is removed and every part disposed.
                Ended?.Invoke(EndReason);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private static void SafeRoster(Action change)
        {
            try
            {
                change.Invoke();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private sealed class HostCounted : IConnectedPlayers
        {
            public SessionServer Server;
            /// <summary>
            /// Remote players plus one for the host, so 3 connected guests count as 4, and 1 before
            /// the server is linked.
            /// </summary>
            public int Players => (Server != null ? ((IConnectedPlayers)Server).Players : 0) + 1;
            public bool TryFind(string account, out ulong peer, out string keyHash) =>
                Server != null ? ((IConnectedPlayers)Server).TryFind(account, out peer, out keyHash) : (peer = 0, keyHash = null, false).Item3;
        }
    }
}
