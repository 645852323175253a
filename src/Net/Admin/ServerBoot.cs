using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Modes;
using Net.Admin;
using Net.Session;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Profiling;

namespace Net.Admin
{
    /// <summary>
    /// Dedicated-server boot, when <see cref="Core.Headless.Active"/> is set.
    /// The world already runs unattended - <see cref="Modes.ModeBoot"/> starts it from the
    /// launch flags. This adds the operator side: a line console on standard input plus a folder
    /// of command files (works without a terminal attached and on hosts with no pipe either),
    /// a bounded log file, frame timing, and audit lines for everything that
    /// joins, leaves, dies and changes.
    /// </summary>
    public static partial class ServerBoot
    {
        public const int DefaultWorkers = 2;

        private static ServerLife _life;
        private static AdminConsole _console;
        private static ServerRunner _runner;
        private static ServerRunner _hostRunner;
        private static double _startedAt;
        private static double _censusAt = -1;
        private static double _netAt;
        private static long _windowIn, _windowOut;
        private static readonly Dictionary<ulong, (long In, long Out)> Bytes = new();
        private static PerfCensus _counted;

        public static bool Started { get; private set; }
        public static ServerWorld World { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Each handler is removed before it is added, so running this boot again never
            // double-subscribes. These two are wired before the headless check because hosted
            // sessions need them too.
            NetSession.Live -= OnLive;
            NetSession.Live += OnLive;
            NetSession.Ended -= OnEnded;
            NetSession.Ended += OnEnded;

            if (!Core.Headless.Active) return;

            var argv = new List<string>(System.Environment.GetCommandLineArgs());
            var source = ServerConfig.AddTo(argv, Application.persistentDataPath);
            Begin(ModeArgs.Parse(argv, out _), true, source);
        }

        /// <summary>
        /// Starts the admin side when the boot plan asks for a dedicated server but the process
        /// did not boot headless, as in an editor run. There is no standard input console then;
        /// commands come through the command folder.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EditorDedicated()
        {
            // Runs after scene load, so a headless boot that already started wins and this
            // returns.
            if (Started || ModeBoot.Plan.Action != BootAction.Dedicated) return;
            Begin(ModeArgs.Current, false, null);
        }

        private static void Begin(ModeArgs args, bool headless, string configError)
        {
            // Started is set before anything can throw, so a failed start is not retried by
            // EditorDedicated.
            Started = true;
            _startedAt = Time.realtimeSinceStartupAsDouble;
            string data = SessionSetup.DataFolder(Application.persistentDataPath, args, true);
            ServerConfig config = ServerConfig.Current;
            // Only a headless boot writes the log file; a logfile value of exactly "-" sets the
            // third argument.
            if (headless)
                ServerLog.Start(data, config.LogKeepDays, string.Equals(args.ExtraValue("logfile"), "-", StringComparison.Ordinal));

            try
            {
                Debug.Log($"[ServerBoot] Black Autumn 1438 server {Application.version} (Unity {Application.unityVersion}), pid {ProcessId()}, data {data}");
                Debug.Log("[ServerBoot] command line: " + string.Join(" ", System.Environment.GetCommandLineArgs()));
                if (ServerConfig.Note != null) Debug.Log("[ServerBoot] " + ServerConfig.Note);
                if (configError != null) Debug.LogError("[ServerBoot] " + configError);

                if (headless) Settle(args);

                World = new ServerWorld(data, true);
                _life = new ServerLife(World, line => Debug.Log("[admin] " + line)) { QuitAfter = args.QuitAfter };
                // A parse that succeeds with no time means no daily restart is scheduled.
                if (headless && DailyRestart.TryParse(config.RestartAt, out TimeSpan? at) && at.HasValue)
                {
                    _life.Daily = new DailyRestart(at.Value, config.RestartWarnSeconds, DateTime.Now);
                    Debug.Log($"[ServerBoot] daily restart at {config.RestartAt} (next {_life.Daily.Next:yyyy-MM-dd HH:mm}), warned {config.RestartWarnSeconds} s before");
                }

                _console = new AdminConsole(ServerLog.Audit, ServerLog.Reply)
                {
                    Drop = new CommandDrop(Path.Combine(data, "commands")),
                };
                // A missing command folder is only a warning; the rest of the admin side still
                // starts.
                if (!_console.Drop.Ensure())
                    Debug.LogWarning("[ServerBoot] no command folder: " + _console.Drop.Problem);
                if (headless)
                {
                    _console.Stdin = new StdinLines(Console.In);
                    _console.Stdin.Start();
                }

                AdminNet.Console = _console;
                AdminCommands.Register(World, _life);

                _runner = new GameObject("Server Admin").AddComponent<ServerRunner>();
                _runner.Console = _console;
                _runner.Life = _life;
                _runner.Dedicated = true;

                Roster.Joined -= OnJoined;
                Roster.Joined += OnJoined;
                NetSession.PlayerLeaving -= OnLeaving;
                NetSession.PlayerLeaving += OnLeaving;
                ModeFlow.StageChanged -= OnStage;
                ModeFlow.StageChanged += OnStage;
                Damagable.AnyDied -= OnDied;
                Damagable.AnyDied += OnDied;
                Application.wantsToQuit -= WantsToQuit;
                Application.wantsToQuit += WantsToQuit;

                Debug.Log("[ServerBoot] admin console: " + (headless ? "standard input, " : "")
                    + _console.Drop.Folder + " (*.cmd, answers in done/)");
            }
            catch (Exception error)
            {
                Debug.LogError("[ServerBoot] the admin side could not start: " + error.Message);
                Debug.LogException(error);
            }
        }

        /// <summary>
        /// Sets up a batchmode server: a frame cap from the frame and tick rates, no vsync,
        /// a bounded longest step, running in the background, no sound, the worker count,
        /// and the frame timing hooks.
        /// </summary>
        private static void Settle(ModeArgs args)
        {
            int frames = Net.Combat.CompetitiveTiming.ServerFrameRate(args.Fps, args.TickHz);
            Application.targetFrameRate = frames;
            QualitySettings.vSyncCount = 0;
            // One frame's step is capped at 0.1 s, so a long stall does not become one huge
            // simulation step.
            Time.maximumDeltaTime = 0.1f;
            // Batchmode already runs in the background; say it so nothing pauses on focus loss.
            Application.runInBackground = true;
            AudioListener.volume = 0f;
            // Zero or a negative worker count falls back to DefaultWorkers.
            Core.Work.Wanted = args.Workers > 0 ? args.Workers : DefaultWorkers;
            PerfClock.Reset();
            PerfClock.Enabled = true;
            HookFrames();
            // Max guards the physics rate against a zero fixed step.
            Debug.Log($"[ServerBoot] frame cap {frames} fps, vsync off, physics " + $"{1f / Mathf.Max(0.001f, Time.fixedDeltaTime):0} Hz, "
                + $"longest step {Time.maximumDeltaTime:0.0#} s, {Core.Work.Threads} worker threads, sound off");
        }

        private static int ProcessId()
        {
            // Zero stands for a process id that could not be read.
            try { return System.Diagnostics.Process.GetCurrentProcess().Id; }
            catch (Exception) { return 0; }
        }

        // ------------------------------------------------------------------ layer timing

        private static PerfClock.Scope _physics, _update, _late, _fixed;

        /// <summary>
        /// Inserts timing markers into the player loop: the frame begins at the start of
        /// Initialization and ends at the end of PostLateUpdate, and the 2D physics step and
        /// the scripts' FixedUpdate, Update and LateUpdate steps are each bracketed by a begin
        /// and an end step. Markers from an earlier call are removed first.
        /// </summary>
        private static void HookFrames()
        {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                Type type = loop.subSystemList[i].type;
                if (type != typeof(UnityEngine.PlayerLoop.Initialization) && type != typeof(UnityEngine.PlayerLoop.PostLateUpdate)
                    && type != typeof(UnityEngine.PlayerLoop.FixedUpdate) && type != typeof(UnityEngine.PlayerLoop.Update)
                    && type != typeof(UnityEngine.PlayerLoop.PreLateUpdate)) continue;

                // A stage can have no sub steps; an empty list stands in for the null.
                var steps = new List<PlayerLoopSystem>(loop.subSystemList[i].subSystemList ?? Array.Empty<PlayerLoopSystem>());
                // Removing every marker type first means a second call replaces the hooks instead
                // of doubling them.
                steps.RemoveAll(s => s.type == typeof(FrameBegin) || s.type == typeof(FrameEnd)
                    || s.type == typeof(PhysicsBegin) || s.type == typeof(PhysicsEnd)
                    || s.type == typeof(ScriptsBegin) || s.type == typeof(ScriptsEnd));

                if (type == typeof(UnityEngine.PlayerLoop.Initialization))
                    steps.Insert(0, new PlayerLoopSystem { type = typeof(FrameBegin), updateDelegate = PerfClock.FrameBegin });
                else if (type == typeof(UnityEngine.PlayerLoop.PostLateUpdate))
                    steps.Add(new PlayerLoopSystem { type = typeof(FrameEnd), updateDelegate = OnFrameEnd });
                else if (type == typeof(UnityEngine.PlayerLoop.FixedUpdate))
                {
                    // Begin/end bracket the 2D physics step and the scripts' fixed update.
                    int p = steps.FindIndex(s => s.type == typeof(UnityEngine.PlayerLoop.FixedUpdate.Physics2DFixedUpdate));
                    if (p >= 0)
                    {
                        // End goes in at p + 1 before begin goes in at p, so p still points at the
                        // physics step. Inserting begin first would shift the step to p + 1 and
                        // the end marker would land before it.
                        steps.Insert(p + 1, new PlayerLoopSystem { type = typeof(PhysicsEnd), updateDelegate = () => Close(ref _physics) });
                        steps.Insert(p, new PlayerLoopSystem { type = typeof(PhysicsBegin), updateDelegate = () => _physics = PerfClock.Time(PerfClock.Slot.Physics) });
                    }
                    Around(steps, typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate),
                        () => _fixed = PerfClock.Time(PerfClock.Slot.Fixed), () => Close(ref _fixed));
                }
                else if (type == typeof(UnityEngine.PlayerLoop.Update))
                    Around(steps, typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate),
                        () => _update = PerfClock.Time(PerfClock.Slot.Update), () => Close(ref _update));
                else
                    Around(steps, typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate),
                        () => _late = PerfClock.Time(PerfClock.Slot.Late), () => Close(ref _late));
                // PlayerLoopSystem is a struct, so the edited list has to be written back into the
                // array, and the whole loop reapplied below.
                loop.subSystemList[i].subSystemList = steps.ToArray();
            }
            PlayerLoop.SetPlayerLoop(loop);
        }

        private static void Around(List<PlayerLoopSystem> steps, Type step,
            PlayerLoopSystem.UpdateFunction begin, PlayerLoopSystem.UpdateFunction end)
        {
            int at = steps.FindIndex(s => s.type == step);
            if (at < 0) return;
            // Same order as in the physics bracket: insert after the step first, then before it,
            // so at stays valid.
            steps.Insert(at + 1, new PlayerLoopSystem { type = typeof(ScriptsEnd), updateDelegate = end });
            steps.Insert(at, new PlayerLoopSystem { type = typeof(ScriptsBegin), updateDelegate = begin });
        }

        private static void Close(ref PerfClock.Scope scope)
        {
            scope.Dispose();
            // The field is left at default, so no finished scope stays in it.
            scope = default;
        }

        // ------------------------------------------------------------------ frame timing

        private static void OnFrameEnd()
        {
            string spike = PerfClock.FrameEnd(out bool boundary);
            if (spike != null && World != null)
            {
                World.HitchLine = spike;
                Debug.LogWarning("[Hitch] " + spike);
                // A long stall also reports memory and object counts right after it.
                if (PerfClock.LastFrameMs >= LongHitchMs)
                {
                    // A separate local census, so the periodic counts and their timing are left
                    // alone.
                    PerfCensus counts = default; Census(ref counts);
                    // 1048576 bytes to a megabyte, rounded down.
                    Debug.LogWarning("[Hitch] after it: mem " + Memory() / 1048576 + " MB | " + PerfClock.Objects(in counts));
                }
            }
            Climbing();
            if (!boundary || World == null) return;

            PerfWindow last = PerfClock.Last;
            PerfCensus count = World.Count();
            Traffic(last.Seconds, ref count);
            count.MemoryBytes = Memory();
            // The census walks every transform in the scene; it runs only when due, and the
            // counts are carried from the last one in between.
            double now = Time.realtimeSinceStartupAsDouble;
            // _counted is zeroed before the census refills it, so no field from an older census
            // survives alongside new ones.
            if (PerfClock.CensusDue(now, _censusAt, CensusEvery)) { _censusAt = now; _counted = default; Census(ref _counted); }
            PerfClock.CarryObjects(ref count, in _counted);
            // Managed memory is read after the carry, so it is fresh every window even when the
            // object counts are carried.
            count.ManagedBytes = GC.GetTotalMemory(false);

            // Published as well as logged: the admin app shows the line a button away, and the
            // log is on the other side of a disk the tool has no reason to read.
            World.PerfLine = PerfClock.Line(last, count);
            Debug.Log("[Server] " + World.PerfLine);
            Debug.Log("[perf] " + PerfClock.Breakdown(last));
        }

        /// <summary>
        /// 1024 × 1048576 = 1073741824 bytes.
        /// </summary>
        private const long ClimbBytes = 1024L * 1048576; // one gigabyte
        private const float ClimbEvery = 2f;
        private static float _climbAt;
        private static bool _climbTold;

        /// <summary>
        /// Once the process memory passes <see cref="ClimbBytes"/>, logs once what holds it:
        /// the object counts and the commonest textures and objects.
        /// </summary>
        private static void Climbing()
        {
            // Checks resident memory at most every ClimbEvery seconds, and does no more work once
            // it has reported.
            if (_climbTold || Time.unscaledTime < _climbAt) return;
            _climbAt = Time.unscaledTime + ClimbEvery;
            long rss = MemoryCensus.Rss();
            if (rss < ClimbBytes) return;
            _climbTold = true;
            PerfCensus counts = default; Census(ref counts);
            Debug.LogWarning("[Climb] mem " + rss / 1048576 + " MB | " + PerfClock.Objects(in counts));
            Debug.LogWarning("[Climb] textures " + Most(Resources.FindObjectsOfTypeAll<Texture2D>(),
                t => t.name + " " + t.width + "x" + t.height));
            Debug.LogWarning("[Climb] objects " + Most(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                t => t.name + (t.parent != null ? " in " + t.parent.name : "")));
        }

        private static string Most<T>(T[] all, Func<T, string> name)
        {
            var tally = new Dictionary<string, int>();
            // A null name is tallied under the empty string.
            foreach (T item in all) { string key = name(item) ?? ""; tally[key] = tally.TryGetValue(key, out int n) ? n + 1 : 1; }
            var worst = new List<KeyValuePair<string, int>>(tally);
            worst.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new System.Text.StringBuilder();
            // Only the ten commonest names are listed; the total count still covers every item.
            for (int i = 0; i < Math.Min(10, worst.Count); i++) sb.Append(i > 0 ? ", " : "").Append(worst[i].Key).Append(" x").Append(worst[i].Value);
            return all.Length + " in all: " + sb;
        }

        private static void Census(ref PerfCensus c)
        {
            c.Objects = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length;
            Rigidbody2D[] dynamics = UnityEngine.Object.FindObjectsByType<Rigidbody2D>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            c.Bodies = dynamics.Length;
            // Past 150 bodies, name the roots that hold them, at most once per census period.
            if (dynamics.Length > 150 && Time.unscaledTime >= _bodiesToldAt + CensusEvery)
            {
                _bodiesToldAt = Time.unscaledTime;
                var witness = new Dictionary<string, int>();
                foreach (Rigidbody2D body in dynamics)
                {
                    // A destroyed body still in the array is counted under "?".
                    string name = body != null ? body.transform.root.name : "?";
                    // Cuts a trailing "(...)" so copies of one thing share a row: "Crate (Clone)"
                    // counts as "Crate". A name that starts with '(' stays whole.
                    int at = name.IndexOf('(');
                    name = at > 0 ? name.Substring(0, at).Trim() : name;
                    witness[name] = witness.TryGetValue(name, out int n) ? n + 1 : 1;
                }
                var ranked = new List<KeyValuePair<string, int>>(witness);
                ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < Math.Min(8, ranked.Count); i++)
                    sb.Append(i > 0 ? ", " : "").Append(ranked[i].Key).Append(" x").Append(ranked[i].Value);
                Debug.Log($"[perf] {dynamics.Length} bodies: {sb}");
            }
            c.Arrows = UnityEngine.Object.FindObjectsByType<Player.Arrow>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length;
            c.Debris = UnityEngine.Object.FindObjectsByType<Player.Debris>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length;
            c.Textures = Resources.FindObjectsOfTypeAll<Texture2D>().Length;
            c.Sprites = Resources.FindObjectsOfTypeAll<Sprite>().Length;
            c.ManagedBytes = GC.GetTotalMemory(false);
            c.HasObjects = true;
        }

        /// <summary>
        /// Totals every peer connection at a checkpoint, turns the byte delta into bytes per
        /// second over the window, and takes the average and largest round trip.
        /// </summary>
        private static void Traffic(double seconds, ref PerfCensus c)
        {
            Net.Wire.SessionServer runner = NetSession.Runner?.Server;
            // A zero or negative window would divide by zero, so the census keeps HasNet false and
            // no rates.
            if (runner == null || seconds <= 0) return;
            long inNow = 0, outNow = 0;
            int rttSum = 0, rttPeers = 0;
            foreach (ulong peer in runner.Peers)
            {
                if (!runner.TryGetStats(peer, out var s)) continue;
                inNow += s.BytesIn;
                outNow += s.BytesOut;
                int rtt = runner.RttMs(peer);
                rttSum += rtt;
                rttPeers++;
                c.RttMaxMs = Math.Max(c.RttMaxMs, rtt);
            }
            // The totals can fall when a peer leaves, so a negative delta counts as zero. For
            // example, 60000 new bytes over a 5 s window give 12000 bytes per second.
            c.BytesInPerSecond = (long)(Math.Max(0, inNow - _windowIn) / seconds);
            c.BytesOutPerSecond = (long)(Math.Max(0, outNow - _windowOut) / seconds);
            _windowIn = inNow;
            _windowOut = outNow;
            // Integer average, rounded down: round trips of 40 and 45 ms give 42.
            c.RttAvgMs = rttPeers > 0 ? rttSum / rttPeers : 0;
            c.HasNet = true;
        }

        /// <summary>
        /// The resident memory of the process, or Unity's reserved memory where that cannot be read.
        /// </summary>
        private static long Memory()
        {
            long process = MemoryCensus.Rss();
            return process > 0 ? process : Profiler.GetTotalReservedMemoryLong();
        }

        // ------------------------------------------------------------------ console loop

        /// <summary>
        /// Logs one line per peer: round trip, kilobits per second down and up since the last
        /// call, and the dropped count. Peers that left are forgotten.
        /// </summary>
        internal static void NetLines(double now)
        {
            Net.Wire.SessionServer runner = NetSession.Runner?.Server;
            // The clock moves on even when there is no server, so the next window starts from now.
            double window = now - _netAt;
            _netAt = now;
            if (runner == null || window <= 0) return;
            var present = new HashSet<ulong>();
            foreach (ulong peer in runner.Peers)
            {
                if (!runner.TryGetStats(peer, out var totals)) continue;
                present.Add(peer);
                // A peer not seen before reads as zero totals, so its first line covers everything
                // since it connected.
                Bytes.TryGetValue(peer, out var last);
                Bytes[peer] = (totals.BytesIn, totals.BytesOut);
                // Bytes times 8 over 1000 over seconds is kbit/s: 25000 bytes out over 10 s is
                // 20.0 kbit/s up.
                double up = (totals.BytesOut - last.Out) * 8.0 / 1000.0 / window;
                double down = (totals.BytesIn - last.In) * 8.0 / 1000.0 / window;
                PlayerSlot slot = Roster.ByPeer(peer);
                Debug.Log("[net] " + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "peer={0} name={1} rtt={2} down={3:0.0}kbit/s up={4:0.0}kbit/s dropped={5}",
                    peer, slot?.Name ?? "?", runner.RttMs(peer), Math.Max(0, down), Math.Max(0, up), totals.Dropped));
            }
            // Keys are collected first because the dictionary cannot be changed while its keys are
            // enumerated.
            var gone = new List<ulong>();
            foreach (ulong peer in Bytes.Keys) if (!present.Contains(peer)) gone.Add(peer);
            foreach (ulong peer in gone) Bytes.Remove(peer);
        }

        // ------------------------------------------------------------------ lifecycle events

        private static void OnJoined(PlayerSlot slot)
        {
            // Only a dedicated server writes join lines and the message of the day.
            if (slot == null || !Authority.Dedicated) return;
            Debug.Log($"[join] account={slot.Account} name={slot.Name} peer={slot.Peer} roles={Net.Wire.Whitelist.RolesText(slot.Roles).Replace(" ", "")} rtt={(int)slot.RttMs}");
            string motd = ServerConfig.Current.Motd;
            if (!string.IsNullOrWhiteSpace(motd)) World?.Notice(slot, "Server", motd);
        }

        private static void OnLeaving(PlayerSlot slot, LeaveReason why)
        {
            if (slot == null || !Authority.Dedicated) return;
            Debug.Log($"[leave] account={slot.Account} name={slot.Name} peer={slot.Peer} reason={why}");
        }

        private static void OnDied(Damagable dead)
        {
            // Only deaths of player bodies that are on the roster are logged.
            if (dead == null || dead.Owner is not Player.PlayerMovement body) return;
            PlayerSlot victim = Roster.ByBody(body);
            if (victim == null) return;
            Player.Character killer = dead.LastAttacker;
            PlayerSlot slain = Roster.ByBody(killer);
            // The killer is named by account when on the roster, by object name otherwise, and
            // "none" when no attacker is recorded.
            Debug.Log($"[death] account={victim.Account} name={victim.Name} killer={(slain != null ? slain.Account : killer != null ? killer.name : "none")}");
        }

        private static void OnStage(FlowStage stage)
        {
            double seconds = Time.realtimeSinceStartupAsDouble - _startedAt;
            switch (stage)
            {
                // The world exists here, before play starts.
                case FlowStage.Preparing:
                    Debug.Log($"[ServerBoot] world built after {seconds:0.0}s: {Environment.Building.All.Count} buildings | {Safe(() => Player.LodRunner.Census())}");
                    break;
                case FlowStage.Playing:
                    Debug.Log($"[ServerBoot] up after {seconds:0.0}s: {Safe(() => World.Census())} | {Safe(() => World.Door())}");
                    World.ApplyDoor();
                    break;
            }
        }

        /// <summary>Runs a diagnostics line; an exception becomes its message instead of escaping.</summary>
        private static string Safe(Func<string> line)
        {
            try { return line(); }
            catch (Exception error) { return "(" + error.Message + ")"; }
        }

        /// <summary>
        /// A server resets its traffic counters and applies the door. A host also serves the
        /// village console, with its own world and lifecycle and the same audited lines as the
        /// dedicated server's.
        /// </summary>
        private static void OnLive(Role role)
        {
            AdminNet.Live(role);
            // A new server session starts its traffic windows from zero, so the first rates are
            // not measured against an older session's totals.
            if (role == Role.Server) { World?.ApplyDoor(); Bytes.Clear(); _windowIn = _windowOut = 0; _netAt = Time.realtimeSinceStartupAsDouble; return; }
            if (role != Role.Host) return;

            var hostWorld = new ServerWorld(NetSession.DataFolder, false);
            var hostLife = new ServerLife(hostWorld, line => Debug.Log("[admin] " + line));
            // The hosted console is given no reply writer.
            AdminNet.Console = new AdminConsole(ServerLog.Audit, null);
            AdminCommands.Register(hostWorld, hostLife);

            // One server runner only: top up its lifecycle for this session instead of stacking a second.
            if (_hostRunner == null) _hostRunner = new GameObject("Hosted village console").AddComponent<ServerRunner>();
            _hostRunner.Life = hostLife;
        }

        private static void OnEnded(string why)
        {
            // Only a hosted session created a runner to tear down; a dedicated server's runner
            // stays.
            if (_hostRunner == null) return;
            UnityEngine.Object.Destroy(_hostRunner.gameObject);
            _hostRunner = null;
            AdminNet.Console = null;
        }

        // ------------------------------------------------------------------ quit holdback

        private static bool _quitHeld;
        private static bool _quitPending;
        private static int _quitCode;
        private static double _holdUntil;
        public const double QuitHoldSeconds = 4;

        /// <summary>
        /// Hold the process open until NGO has closed its sockets, bounded by
        /// <see cref="QuitHoldSeconds"/>: exiting first leaves the peers talking to a dead
        /// process until their own health check fires.
        /// </summary>
        internal static void HoldQuit(int exitCode)
        {
            _quitHeld = true;
            _quitCode = exitCode;
            // The bound counts from this call. A hold of 4 s set at 100.0 s lets the quit through
            // at 104.0 s at the latest.
            _holdUntil = Time.realtimeSinceStartupAsDouble + QuitHoldSeconds;
        }

        /// <summary>Unity's veto point: say no while NGO is still connected or shutting down.</summary>
        private static bool WantsToQuit()
        {
            // Without a prior HoldQuit, quitting is never delayed.
            if (!_quitHeld) return true;
            // A veto is allowed only until the deadline; past it, or once NGO is idle, the quit
            // proceeds.
            if (Time.realtimeSinceStartupAsDouble < _holdUntil && NgoBusy())
            {
                _quitPending = true;
                return false;
            }
            // The hold is used up, so a later quit request is not held again unless HoldQuit is
            // called again.
            _quitHeld = false;
            return true;
        }

        /// <summary>
        /// Called from the admin update: once NGO stops listening the process follows, and the
        /// bound stops the stuck case from holding it forever.
        /// </summary>
        internal static void QuitWatch(double now)
        {
            // && binds tighter than ||, so this waits only while a quit is pending and NGO is
            // still busy within the bound. A deadline that has passed lets the quit through even
            // if NGO is stuck.
            if (!_quitPending || NgoBusy() && now < _holdUntil) return;
            _quitPending = false;
            // Clearing the hold before quitting makes the WantsToQuit call that Application.Quit
            // triggers return true instead of vetoing again.
            _quitHeld = false;
            Debug.Log($"[ServerBoot] exit {_quitCode}");
            Application.Quit(_quitCode);
        }

        private static bool NgoBusy()
        {
            var manager = Unity.Netcode.NetworkManager.Singleton;
            return manager != null && (manager.IsListening || manager.ShutdownInProgress);
        }

        /// <summary>
        /// SubsystemRegistration runs before the BeforeSceneLoad boot, so every static starts clean
        /// even when the domain is not reloaded between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Started = false;
            World = null;
            _life = null;
            _console = null;
            _hostRunner = null;
            _runner = null;
            // _censusAt goes back to -1 below, matching its declared start.
            _startedAt = _netAt = 0;
            Bytes.Clear();
            _windowIn = _windowOut = 0;
            _quitCode = 0;
            _holdUntil = 0;
            _quitHeld = _quitPending = false;
            _physics = _fixed = _late = _update = default;
            _censusAt = -1;
            _counted = default;
        }

        // Expensive searches, run only this often.
        private const double CensusEvery = 300;
        private const double LongHitchMs = 1000;
        /// <summary>
        /// Starts far in the past, so the first census over the limit reports at once.
        /// </summary>
        private static float _bodiesToldAt = -1000;
    }
}
