using System;
using System.Collections.Generic;
using Core;
using Modes;
using Net.Session;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>Where the module labels meet NetSession and the
    /// transport.
    ///
    /// Built when a session goes live and stopped when it ends, with its
    /// components on the NetSession object, so it exists exactly while a
    /// session does.
    ///
    /// Game code does not hold a runtime: it checks for null through
    /// Server/Client the same way it checks for a runner.
    /// </summary>
    public static class ReplicationRuntime
    {
        /// <summary>
        /// Set only between a successful start and Stop; null otherwise.
        /// </summary>
        public static ServerReplication Server { get; private set; }

        /// <summary>The despawn reason under which a dead body's adapter leaves its corpse lying (PlayerAdapter keeps it) rather than taking it away.</summary>
        public const byte LingerCorpses = DespawnReason.Died;
        public static ClientReplication Client { get; private set; }
        public static EntityRegistry Registry { get; private set; }

        /// <summary>
        /// True whenever either side is up, and it turns false as soon as Stop has cleared both.
        /// </summary>
        public static bool Running => Server != null || Client != null;

        /// <summary>The agreed rate while a session is live; 25
        /// when nothing is running.</summary>
        public static int TickHz => Server?.Settings.Wire.TickHz
                                    ?? Client?.Settings.Wire.TickHz
                                    ?? 25;

        /// <summary>After the runtime is up and entities can be named.</summary>
        public static event Action Started;

        public static event Action Stopped;

        /// <summary>The server timeline now: the server's own, or on a
        /// client the estimate it keeps. Zero while no replication runtime
        /// is up.</summary>
        public static double ServerTickNow
            => Server != null ? Server.ServerTickNow
               : Client != null ? Client.ServerTickNow : 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Play can restart without a domain reload, so the statics are wiped. Otherwise a
            // runtime and event handlers from the last run would survive.
            Server = null;
            Client = null;
            Registry = null;
            Started = null;
            Stopped = null;
            _requests = null;
            _events = null;
            _commands = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Removing before adding means a repeated Boot leaves exactly one handler each.
            NetSession.Live -= OnLive;
            NetSession.Live += OnLive;
            NetSession.Ended -= OnEnded;
            NetSession.Ended += OnEnded;
            ModeFlow.Arrived -= OnArrived;
            ModeFlow.Arrived += OnArrived;
        }

        // --- Lifecycle ------------------------------------------------

        static RequestsRuntime _requests;
        static EventsRuntime _events;
        static bool _commands;
        static bool _tunedPhysics;
        static float _previousFixedDelta;

        static void OnLive(Role role)
        {
            var runner = NetSession.Runner;
            var session = NetSession.Instance;
            // Without a runner and a session nothing is built, and anything already running is
            // left alone.
            if (runner == null || session == null) return;

            // A second Live without an End between (a client leaving one
            // host for another) is still one claim: rebuild rather than
            // stack two.
            Stop();
            // Built before either side starts, because both sides bind to it and NetEntities
            // forwards to it.
            Registry = new EntityRegistry();

            try
            {
                // If the runner has both roles, the server role wins.
                if (runner.Server != null) StartServer(runner.Server, session.gameObject);
                else if (runner.Client != null) StartClient(runner.Client, session.gameObject);
            }
            catch (Exception e)
            {
                // A failed start never joins an existing session: roll
                // back whatever it built and let the next Live try fresh.
                Debug.LogException(e);
                Stop();
                return;
            }
            // Raised only after a successful start. Each handler runs on its own so one failure
            // cannot stop the others.
            SafeRaise(Started);
        }

        static void StartServer(SessionServer session, GameObject holder)
        {
            var settings = ReplicationSettings.For(session.TickHz);
            settings.Wire.KeepPlayers = Net.Combat.CombatNet.ServerJudged;
            if (Core.Headless.Active)
            {
                // A dedicated host leaves its network pump and operating
                // system something to run on: two cores fewer than the
                // machine has, at most three.
                settings.Wire.BuildThreads =
                    Mathf.Clamp(System.Environment.ProcessorCount - 2, 0, 3);
            }
            Server = new ServerReplication(session, Registry, settings, null);
            // The registry is bound before the join sections are applied, so it is attached to the
            // server when the sections go on.
            Registry.Bind(Server);
            JoinState.ApplyTo(Server);
            _requests = new RequestsRuntime(Server, null);
            _events = new EventsRuntime(Server, null);
            // The static entry points switch over only once the objects they forward to exist.
            NetEntities.Impl = Registry;
            Requests.Impl = _requests;
            NetEvents.Impl = _events;
            // A headless server caps its frame rate and runs physics
            // once per net tick.
            if (Core.Headless.Active)
            {
                Application.targetFrameRate = Combat.CompetitiveTiming.ServerFrameRate(
                    Modes.ModeArgs.Current.Fps, session.TickHz);
                // The old step is saved so Stop can restore it. At 30 Hz the step becomes about
                // 0.0333 s.
                _previousFixedDelta = Time.fixedDeltaTime;
                _tunedPhysics = true;
                Time.fixedDeltaTime = 1f / session.TickHz;
                Debug.Log($"[net] server simulation: {session.TickHz} Hz " +
                          $"snapshots, {Application.targetFrameRate} fps cap, " +
                          $"{1f / Time.fixedDeltaTime:0.##} Hz physics");
            }
            // On the session object, so these components go with it.
            holder.AddComponent<ServerReplicator>();
            holder.AddComponent<RelevanceFeed>();
            // Admin command for replication statistics.
            Net.Admin.CommandTable.Register("netstats", PlayerRoles.Gm,
                "netstats", NetStats);
            // Recorded so Stop unregisters the command only if this start added it.
            _commands = true;
            Debug.Log($"[net] replication up on the world process " +
                      $"({session.TickHz} Hz net tick)");
        }

        /// <summary>A connected machine's side of the session:
        /// replicated entities come from the server, and the machine's
        /// own body is announced through OwnBodyArrived.
        /// </summary>
        static void StartClient(SessionClient session, GameObject holder)
        {
            Client = new ClientReplication(session, Registry,
                ReplicationSettings.For(session.Clock.TickHz));
            Registry.Bind(Client);
            JoinState.ApplyTo(Client);
            // Unsubscribed in Stop before the client is disposed.
            Client.OwnBodyArrived += OnOwnBody;
            _requests = new RequestsRuntime(null, Client);
            _events = new EventsRuntime(null, Client);
            NetEntities.Impl = Registry;
            Requests.Impl = _requests;
            NetEvents.Impl = _events;
            holder.AddComponent<ClientReplicator>();
        }

        static void OnEnded(string why) => Stop();

        public static void Stop()
        {
            // Stopped is raised only when something was running.
            bool was = Running;
            // Physics is restored first, even if nothing else was running.
            if (_tunedPhysics)
            {
                Time.fixedDeltaTime = _previousFixedDelta;
                _tunedPhysics = false;
            }
            if (Client != null)
            {
                Client.OwnBodyArrived -= OnOwnBody;
                // Local entities are despawned before the client is disposed.
                Client.DespawnAll(2);
                Client.Dispose();
                Client = null;
            }
            if (Server != null)
            {
                Server.Dispose();
                Server = null;
            }
            if (Registry != null)
            {
                // Only unbind what is still ours.
                if (NetEntities.Impl == (INetEntities)Registry) NetEntities.Impl = null;
                Registry.Clear();
                Registry = null;
            }
            // Same rule as NetEntities: Requests and NetEvents are cleared only while they still
            // point at these runtimes.
            if (_requests != null && Requests.Impl == (IRequests)_requests) Requests.Impl = null;
            if (_events != null && NetEvents.Impl == (INetEvents)_events) NetEvents.Impl = null;
            _requests = null;
            _events = null;
            if (_commands)
            {
                Net.Admin.CommandTable.Unregister("netstats");
                _commands = false;
            }
            // Always unfeeds, even when nothing was running.
            Relevance.Unfeed();
            // Running is false by now, so the value taken on entry decides.
            if (was) SafeRaise(Stopped);
        }

        // --- Players -------------------------------------------

        /// <summary>ModeFlow has the body; the slot is what binds the
        /// body to a peer and the peer to its snapshots.</summary>
        static void OnArrived(PlayerSlot slot, PlayerMovement body, SpawnCause cause)
        {
            if (Server == null || slot == null || body == null) return;
            // The host's own body has no peer to bind to snapshots.
            if (slot.IsLocal || slot.Peer == ulong.MaxValue) return; // the host's own
            // Also looks at parents, so the movement component can sit below the replicated
            // object.
            var id = Registry.IdOfOrParent(body.gameObject);
            if (id.IsNone)
            {
                // The join gets no YourBody and the body is invisible to
                // everyone else: the prefab needs its NetEntity wired.
                Debug.LogWarning($"[net] {slot}'s body is not replicated (NetEntities.Add when it is made): no YourBody");
                return;
            }
            slot.BodyId = id;
            // The last argument tells the server whether this arrival is
            // a join.
            Server.Arrived(slot.Peer, id, cause == SpawnCause.Join);
        }

        static void OnOwnBody(NetId id, bool made)
        {
            // Falls back to Roster.Local when the runner has no own slot.
            var slot = NetSession.Runner?.Own ?? Roster.Local;
            if (slot == null) return;
            slot.BodyId = id;
            // The id is stored even when the body could not be made. A missing body leaves
            // slot.Body as it was.
            var go = made ? Registry?.Find(id) : null;
            // Including inactive children finds a body that is disabled.
            var body = go != null ? go.GetComponentInChildren<PlayerMovement>(true) : null;
            if (body != null) slot.Body = body;
            if (!made)
                Debug.LogWarning($"[net] YourBody {id} could not be made here (no body package for its kind)");
        }

        // --- Diagnostics ----------------------------------------------

        static string NetStats(in Net.Admin.CommandContext ctx, IReadOnlyList<string> args)
        {
            if (Server == null) return "Not serving.";
            // Named rather than "player N": the report is the only
            // place in a multiplayer log that says which machine a
            // figure belongs to, and a number alone is not diagnosable.
            string text = Server.Report(peer => Roster.ByPeer(peer)?.Name);
            if (Combat.CombatNet.ServerJudged)
                text += $"\ncombat: pending "
                    + $"{Combat.CombatRuntime.Pending}, judged "
                    + $"{Combat.CombatRuntime.Judged}, "
                    + $"defence timeouts "
                    + $"{Combat.CombatRuntime.DefenceTimeouts}, "
                    + $"refused reports {Combat.CombatRuntime.Refused}";
            return text;
        }

        /// <summary>One module's failure is its bug, never the net's.</summary>
        static void SafeRaise(Action a)
        {
            if (a == null) return;
            // Each handler is called separately, so one that throws does not stop the rest.
            foreach (var d in a.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>Everything the replication runtime configures:
    /// the wire configuration and the per-session limits and timings.
    /// </summary>
    public sealed class ReplicationSettings
    {
        public ReplicationConfig Wire = new ReplicationConfig();

        /// Live entities per session, not per payload.
        public int MaxEntities = 16384;
        public int SpawnBytesPerFrame = 4096; // whole spawn records, oldest first
        public int JoinBytesPerFrame = 16384; // join chunk bytes per frame
        /// <summary>Spawn records sent per frame at most.</summary>
        public int MaxSpawnsPerFrame = 8;
        /// <summary>How long an observed event of one kind holds its
        /// slot against the next of the same kind.</summary>
        public double EventHoldSeconds = 1.0;
        /// <summary>How long a client keeps a queued spawn before
        /// despawning it locally.</summary>
        public double QueuedSpawnHoldSeconds = 5.0;
        public double PeekEverySeconds = 5.0;       // not more per entity than this
        public double PeekSlackSeconds = 1.0;       // outside the known horizon only within this
        public double PeeksPerSecond = 10.0;       // the per-connection envelope: server upload and client CPU
        public double PeekBurst = 20.0;              // a joiner's first peeks may exceed the steady rate
        public double UplinkQuietSeconds = 0.1;      // input unsent by then is empty
        public int JoinSnapshots = 2;
        public double StatsEverySeconds = 1.0;

        /// <summary>A config for a port, with the numbers that differ by
        /// rate. A rate of zero or less means 25 Hz. Rates at
        /// 50 Hz and above use the tight delay, a floor of one tick,
        /// fixed slew and grow rates, and a bucket that scales with the
        /// rate.
        /// </summary>
        public static ReplicationSettings For(int tickHz)
        {
            var s = new ReplicationSettings();
            // Zero or a negative rate becomes 25.
            s.Wire.TickHz = tickHz > 0 ? tickHz : 25;
            if (s.Wire.TickHz >= 50)
            {
                s.Wire.TightDelay = true;
                // The floor is one tick: 16.67 ms at 60 Hz.
                s.Wire.MinDelayMs = 1000f / s.Wire.TickHz; // the derived floor
                s.Wire.DelaySlewMsPerSecond = 80f;         // lower is smoother
                s.Wire.DelayGrowMsPerSecond = 320f;        // higher bounds the lag
                // 60 Hz gives 0.05 s and 100 Hz is raised to the 0.05 s floor, but 50 Hz gives
                // 0.06 s.
                s.Wire.ExtrapolateSeconds = Math.Max(0.05f, 3f / s.Wire.TickHz);
                // 16 KiB per second at 50 Hz, scaled with the rate; the
                // capacity is three seconds of it.
                s.Wire.BucketBytesPerSecond = 16 * 1024f * s.Wire.TickHz / 50f;
                s.Wire.BucketCapacity = 3 * s.Wire.BucketBytesPerSecond;
            }
            return s;
        }

        /// <summary>Change the rate before a port is up: only
        /// values still at the old rate's default move, so a value the
        /// caller chose survives.</summary>
        public void SynchronizeTickRate(int tickHz)
        {
            // The same rate changes nothing.
            if (Wire.TickHz == tickHz) return;
            // A field moves only if it still equals the old rate's default, compared exactly
            // because both come from For. Going from 50 to 60 Hz, a MinDelayMs of 20 moves to
            // 16.67, while one the caller set to 30 stays.
            var previous = For(Wire.TickHz).Wire;
            var next = For(tickHz).Wire;
            if (Wire.MinDelayMs == previous.MinDelayMs) Wire.MinDelayMs = next.MinDelayMs;
            if (Wire.DelaySlewMsPerSecond == previous.DelaySlewMsPerSecond)
                Wire.DelaySlewMsPerSecond = next.DelaySlewMsPerSecond;
            if (Wire.DelayGrowMsPerSecond == previous.DelayGrowMsPerSecond)
                Wire.DelayGrowMsPerSecond = next.DelayGrowMsPerSecond;
            if (Wire.TightDelay == previous.TightDelay) Wire.TightDelay = next.TightDelay;
            if (Wire.ExtrapolateSeconds == previous.ExtrapolateSeconds)
                Wire.ExtrapolateSeconds = next.ExtrapolateSeconds;
            if (Wire.BucketBytesPerSecond == previous.BucketBytesPerSecond)
                Wire.BucketBytesPerSecond = next.BucketBytesPerSecond;
            if (Wire.BucketCapacity == previous.BucketCapacity)
                Wire.BucketCapacity = next.BucketCapacity;
            // Set last, because the comparisons above need the old rate.
            Wire.TickHz = next.TickHz;
        }
    }

    /// <summary>Requests over the replication connection.
    /// The catalogue and handlers are game code's; this is the wiring.</summary>
    public sealed class RequestsRuntime : IRequests
    {
        readonly ServerReplication _server;
        readonly ClientReplication _client;
        bool _warned;

        public RequestsRuntime(ServerReplication server, ClientReplication client)
        {
            _server = server;
            _client = client;
        }

        public ushort Send(byte req, BitWriter args, Prediction prediction,
            ReplyHandler done)
        {
            // Only a client sends. Elsewhere 0 is returned and the warning is logged once per
            // runtime.
            if (_client != null) return _client.Send(req, args, prediction, done);
            if (!_warned)
            {
                _warned = true;
                Debug.LogWarning($"[net] Requests.Send({req}) on the world process: act directly; not sent");
            }
            return 0;
        }

        /// <summary>
        /// A no-op without a server, as Peek is without a client.
        /// </summary>
        public void Handle(byte req, RequestHandler handler) => _server?.Handle(req, handler);

        public void Peek(Net.Wire.TargetRef target) => _client?.Peek(target);
    }
}
