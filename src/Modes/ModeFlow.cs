using System;
using System.Collections;
using System.Collections.Generic;
using Core;
using Environment;
using Interaction;
using Net;
using Net.Wire;
using Player;
using Saving;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Modes
{
    /// <summary>
    /// what the menu does in the gap between "the player chose a mode" and "the world is playing"
    /// - load the mode's scene, run [Prepare], host or join, wait for the bodies, take the curtain down
    /// </summary>
    public static class ModeFlow
    {
        /// <summary>
        /// seconds a client waits for the server's welcome once its join has completed; if none
        /// comes, the flow fails
        /// </summary>
        public const float WelcomeWait = 20f;

        /// <summary>
        /// seconds the host or a client waits for its own player's body; when it runs out the host
        /// goes on, and a client goes on with a warning
        /// </summary>
        public const float BodyWait = 30f;

        public const float Linger = 10f;

        public const float LingerFighting = 30f;

        /// <summary>
        /// the port the host or dedicated flow was told to use, 7777 unless the command line or
        /// caller gave another
        /// </summary>
        public static ushort HostPort => _port;

        /// <summary>the relay choice the host flow was told to use</summary>
        public static bool HostRelay => _relay;

        /// <summary>the slot count the host flow was told to use, already capped by the mode</summary>
        public static int HostMaxPlayers => _maxPlayers;

        /// <summary>what the player typed at the menu, where it came from, for the menu's own fields</summary>
        public static ConnectRequest JoinedWith => _connect;

        public static FlowKind Kind => _machine.Kind;

        public static FlowStage Stage => _machine.Stage;

        public static bool Running => _machine.Running;

        public static bool Online => _machine.Online;

        /// <summary>
        /// the mode flow is running or queued, so it takes the boot over from the mainline start
        /// </summary>
        public static bool TakesOver => _primed != null || _machine.Running;

        public static string LastError { get; private set; }

        /// <summary>
        /// fires on every stage change, so the boot's screen stays truthful about what it is doing.
        /// each listener is isolated: the screen must not be able to fail the boot it is describing
        /// </summary>
        public static event Action<FlowStage> StageChanged;

        public static event Action<string> Failed;

        /// <summary>
        /// telling the components to put a body back the way it was, one phase at a time
        /// </summary>
        public static event Action<PlayerSlot, PlayerMovement, SpawnCause, int> Restoring;

        /// <summary>a body is there for the player to use</summary>
        public static event Action<PlayerSlot, PlayerMovement, SpawnCause> Arrived;

        public static event Action<PlayerSlot, LeaveReason> Departed;

        /// <summary>opens the connect screen over the menu; the screen reads what it needs from the mode</summary>
        public static void OpenConnect(GameMode mode)
        {
            if (ModeHooks.ConnectScreen == null)
                LoadingScreen.Notice(SessionControl.Available ? "Joining is not in this build yet." : "Multiplayer is not available in this build");
            else
                ModeHooks.ConnectScreen(mode);
        }

        /// <summary>opens the connect screen over the menu with the given answers already in it, ready to join</summary>
        public static void OpenConnect(GameMode mode, ConnectOptions options)
        {
            if (options == null)
                OpenConnect(mode);
            else if (ModeHooks.ConnectWith == null || mode == null)
                LoadingScreen.Notice(SessionControl.Available ? "Joining is not in this build yet." : "Multiplayer is not available in this build");
            else
                ModeHooks.ConnectWith(mode, options);
        }

        /// <summary>
        /// the command line chose what to play: set the mode and arm the boot to take the
        /// screen over. the flow starts in [StartPrimed]
        /// </summary>
        internal static void Prime(BootPlan plan)
        {
            Listen();
            // the first mode in the list is the one the flow falls back to whenever it finishes
            var campaign = GameModes.All[0];
            switch (plan.Action)
            {
                case BootAction.Campaign:
                    // a campaign start leaves _primed unset, so [StartPrimed] only shows the
                    // notice and the menu comes up as usual
                    GameModes.Select(plan.Mode ?? campaign);
                    _notice = plan.Problem;
                    if (plan.Problem != null)
                        Debug.LogWarning($"[{nameof(ModeFlow)}] {plan.Problem}");
                    return;

                case BootAction.Join:
                    // the stages that [Begin] raises are held from here on and told on [Release],
                    // once the boot's screen is listening
                    _holding = true;
                    _connect = plan.Connect;
                    // no mode yet: a client learns what to play from the server's welcome and
                    // chooses it then
                    Begin(FlowKind.Client, mode: null);
                    break;

                case BootAction.Exit:
                    // nothing begins: parked with the boot, so [StartPrimed] quits with the plan's exit code
                    Debug.LogError($"[{nameof(ModeFlow)}] {plan.Problem} - exiting");
                    // _holding stays false here, so the only work left for [StartPrimed] is
                    // quitting with the plan's exit code
                    _primed = plan;
                    return;

                default:
                    _holding = true;
                    _relay = plan.Relay;
                    _port = plan.Port;
                    _maxPlayers = plan.MaxPlayers;
                    Begin(plan.Action == BootAction.Host ? FlowKind.Host
                        : plan.Action == BootAction.Dedicated ? FlowKind.Dedicated
                        : FlowKind.Offline, plan.Mode);
                    break;
            }
            _primed = plan;
            Debug.Log($"[{nameof(ModeFlow)}] command line: {plan}");
        }

        /// <summary>
        /// the boot has reached the point where the menu would come up: any parked notice is shown,
        /// an exit plan quits, and otherwise the primed flow starts on the next frame
        /// </summary>
        internal static void StartPrimed()
        {
            if (_notice != null)
            {
                LoadingScreen.Notice(_notice);
                _notice = null;
            }
            if (_primed == null)
            {
                Release();
                return;
            }
            var plan = _primed.Value;
            if (plan.Action == BootAction.Exit)
            {
                _primed = null;
                Release();
                Quit(plan.ExitCode);
                return;
            }
            // only a throw out of the routine fails the flow; a stage that fails inside it goes
            // through [Fail] itself
            Runner().Run(StartNextFrame(), e =>
            {
                Fail($"Something went wrong: {e.Message}");
            });
        }

        private static IEnumerator StartNextFrame()
        {
            // the primed flow is deliberately held back one frame after the boot reaches the menu
            // point
            yield return null;
            Release();
            // [Finish] clears _primed, so a flow that ended during the waited frame does not start
            if (_primed == null)
                yield break;
            _primed = null;
            Run();
        }

        private static void Release()
        {
            if (!_holding)
                return;
            _holding = false;
            // the list is copied and emptied before anyone hears it, so a listener that causes a
            // new stage never sees the held ones again
            var held = Held.ToArray();
            Held.Clear();
            // the stages held while priming, in the order they came
            foreach (var stage in held)
                SafeEventRaise(StageChanged, stage);
        }

        /// <summary>plays the chosen mode with nobody else there</summary>
        public static bool BeginOffline(GameMode mode)
        {
            if (!CanBegin(mode, Hosting.Offline, "played alone")) return false;
            // alone means one slot, whatever a host or dedicated flow left behind
            _maxPlayers = 1;
            Begin(FlowKind.Offline, mode);
            Run();
            return true;
        }

        /// <summary>plays the chosen mode for anyone who joins</summary>
        public static bool BeginHost(GameMode mode, bool relay, ushort port = 7777,
            int maxPlayers = 0)
        {
            if (!CanBegin(mode, Hosting.Listen, "hosted from the game")) return false;
            if (!SessionControl.Available) return Refuse("Multiplayer is not available in this build");
            _relay = relay;
            _port = port;
            // a request is capped by the mode and zero or less takes the mode's limit: 16 against
            // a mode limit of 8 gives 8, and 0 gives 8
            _maxPlayers = maxPlayers > 0
                ? Math.Min(maxPlayers, mode.Info.MaxPlayers)
                : mode.Info.MaxPlayers;
            Begin(FlowKind.Host, mode);
            Run();
            return true;
        }

        /// <summary>joins a host somewhere, described as the player typed it and built with [ConnectRequest]</summary>
        public static bool BeginClient(ConnectRequest request)
        {
            if (_machine.Running) return Refuse("Something else is under way.");
            if (!SessionControl.Available) return Refuse("Multiplayer is not available in this build");
            _connect = request;
            Begin(FlowKind.Client, mode: null);
            Run();
            return true;
        }

        /// <summary>serves the chosen mode with nobody to play through it</summary>
        public static bool BeginDedicated(GameMode mode, ushort port = 7777,
            int maxPlayers = 0)
        {
            if (!CanBegin(mode, Hosting.Dedicated, "served by a dedicated server")) return false;
            _port = port;
            // a request is capped by MostPlayers(true), while zero or less takes Info.MaxPlayers
            _maxPlayers = maxPlayers > 0
                ? Math.Min(maxPlayers, mode.Info.MostPlayers(true))
                : mode.Info.MaxPlayers;
            Begin(FlowKind.Dedicated, mode);
            Run();
            return true;
        }

        private static bool CanBegin(GameMode mode, Hosting how, string what)
        {
            if (_machine.Running) return Refuse("Something else is under way.");
            if (mode == null) return Refuse("There is no such mode.");
            // Hosting is a set of flags, and the mode must carry the one asked for
            return (mode.Info.Hosting & how) != 0 || Refuse($"{mode.Info.Title} cannot be {what}.");
        }

        /// <summary>
        /// raises Failed and sets LastError without touching the machine, so a refused start leaves
        /// any running flow as it was
        /// </summary>
        private static bool Refuse(string why)
        {
            LastError = why;
            Debug.LogWarning($"[{nameof(ModeFlow)}] {why}");
            SafeEventRaise(Failed, why);
            return false;
        }

        private static void Begin(FlowKind kind, GameMode mode)
        {
            // everything one flow leaves behind is put back here, before the new flow's mode is
            // chosen
            _machine.Begin(kind);
            _sceneIn = false;
            _started = false;
            _shutDown = false;
            _welcome = null;
            _tickErrors = 0;
            LastError = null;
            // set for the whole flow and turned back in [Finish] or [InMenu]
            PlayerMovement.RetireScenePlayers = FlowMachine.RetiresScenePlayer(kind, ModeHooks.Bodies != null);
            _pendingLoad = null;
            Players.Reset();
            // taken off first, so starting twice never attaches it twice; only the sides that host
            // the world count fights
            Damagable.AnyDamaged -= OnAnyDamaged;
            if (kind is FlowKind.Host or FlowKind.Dedicated)
                Damagable.AnyDamaged += OnAnyDamaged;

            // a null mode leaves the current selection and _scene alone until [Choose] is called
            if (mode != null)
                Choose(mode);
        }

        private static void Choose(GameMode mode)
        {
            GameModes.Select(mode);
            // Configure runs before the scene name is read, with the arguments this process was
            // started with
            Hook(() => mode.Configure(ModeArgs.Current), nameof(GameMode.Configure));
            _scene = mode.Info.Scene;
        }

        private static void Run()
        {
            // offline and host go straight through [WithScreen]; a client reaches it only after
            // the welcome
            var routine = _machine.Kind switch
            {
                FlowKind.Dedicated => Dedicated(),
                FlowKind.Client => Client(),
                _ => WithScreen(),
            };
            // only one flow coroutine is ever tracked, so a previous one is stopped before the
            // next starts
            StopFlow();
            var flow = Runner().Run(routine, e =>
            {
                Fail($"Something went wrong: {e.Message}");
            });
            // a flow that ended synchronously already called back through [Finish], so
            // the tracker must not be left holding a coroutine that is no longer there
            if (!Over)
                _flow = flow;
        }

        private static void StopFlow()
        {
            var flow = _flow;
            _flow = null;
            if (flow != null && _runner != null)
                _runner.StopCoroutine(flow);
        }

        /// <summary>
        /// fire and forget: a throw here is only logged and never fails the flow
        /// </summary>
        private static void Go(IEnumerator routine)
        {
            if (routine != null)
                Runner().Run(routine, e => Debug.LogException(e));
        }

        private static IEnumerator WithScreen()
        {
            // the world behind the curtain goes first, the curtain then rises over it
            if (_machine.Kind == FlowKind.Host && !SessionControl.Available)
            {
                Fail("Multiplayer is not available in this build");
                yield break;
            }
            var card = LoadingScreen.Starting();
            if (_sceneIn && SceneIs(_scene))
            {
                // the named world is already loaded, so the curtain is carried up as its own step
                LoadingScreen.Show(card);
                while (!LoadingScreen.IsDown)
                    yield return null;
                yield return LoadingScreen.Settle(0.75f);
            }
            else
                yield return LoadingScreen.Loading(_scene, card, op => _pendingLoad = op);
            // Fail, Leave and Finish can all change the stage while a routine waits, so every wait
            // is followed by this check
            if (Over)
                yield break;
            // _sceneIn is set only by [OnSceneLoaded] when the flow's own scene arrives during
            // Loading, so any other outcome fails here
            if (!_sceneIn)
            {
                Fail($"The world ({_scene}) could not be loaded.");
                yield break;
            }
            var mode = GameModes.Current;

            switch (_machine.Kind)
            {
                case FlowKind.Offline:
                    _machine.Advance(FlowStage.Preparing);
                    yield return Prepare(mode);
                    if (Over) yield break;
                    Started(mode);
                    break;

                case FlowKind.Host:
                    // a host settles the world before preparing it; offline play skips the settle
                    yield return Settle();
                    _machine.Advance(FlowStage.Preparing);
                    yield return Prepare(mode);
                    if (Over) yield break;
                    _machine.Advance(FlowStage.Starting);
                    // watched before hosting, so an end or welcome raised while the session starts
                    // is not missed
                    Watch(SessionControl.Impl);
                    var hosting = SessionControl.Impl.Host(_relay, _port, _maxPlayers);
                    // the task is polled a frame at a time instead of blocking the main thread,
                    // and a Leave or Fail stops the wait
                    while (!hosting.IsCompleted && !Over)
                        yield return null;
                    if (Over) yield break;
                    if (!Succeeded(hosting))
                    {
                        Fail($"Could not host: {SessionControl.LastError ?? "the session did not start."}");
                        yield break;
                    }
                    Started(mode);
                    Debug.Log($"[{nameof(ModeFlow)}] hosting {mode.Info.Id} for {_maxPlayers}" +
                              (_relay ? $", join code {SessionControl.Impl.JoinCode}" : $" on port {_port}"));
                    _machine.Advance(FlowStage.Waiting);
                    // after Started, so the mode's session hooks have run before its own player
                    // joins the roster
                    JoinOwnSlot();
                    // the host goes on after BodyWait whether or not a body came
                    var hostUntil = Time.realtimeSinceStartup + BodyWait;
                    while (_local == null && !Over && Time.realtimeSinceStartup < hostUntil)
                        yield return null;
                    if (Over) yield break;
                    yield return LoadingScreen.Settle(0.9f);
                    break;

                case FlowKind.Client:
                    _machine.Advance(FlowStage.Waiting);
                    SessionControl.Impl?.SendReady();
                    var until = Time.realtimeSinceStartup + BodyWait;
                    // a mode whose local player sits out ends the wait at once instead of waiting
                    // out BodyWait
                    while (_local == null && !Over && !GameModes.Current.LocalSitsOut && Time.realtimeSinceStartup < until)
                        yield return null;
                    if (Over) yield break;
                    // a mode whose local player sits out waits for its next round without a body
                    if (_local == null && GameModes.Current.LocalSitsOut)
                        Debug.Log($"[{nameof(ModeFlow)}] watching until the next round - in without a body");
                    else if (_local == null)
                        Debug.LogWarning($"[{nameof(ModeFlow)}] no body of this player's own after {BodyWait}s - going on without one");
                    else
                        yield return LoadingScreen.Settle(0.9f);
                    break;
            }

            // the client case can fall through here after a Fail raised during its settle
            if (Over) yield break;
            _machine.Advance(FlowStage.Playing);
            LoadingScreen.Hide();
        }

        /// <summary>
        /// stages in which the flow has stopped; every routine checks this after a yield
        /// </summary>
        private static bool Over => _machine.Stage is FlowStage.Failed or FlowStage.Leaving or FlowStage.Idle;

        private static void Started(GameMode mode)
        {
            _started = true;
            Hook(mode.OnSessionStarted, nameof(GameMode.OnSessionStarted));
        }

        private static IEnumerator Dedicated()
        {
            // no curtain on a dedicated server: the scene loads directly unless the flow's own
            // scene is already the active one
            if (!_sceneIn || !SceneIs(_scene))
            {
                var op = SceneManager.LoadSceneAsync(_scene);
                if (op == null) { Fail($"The scene {_scene} is not in this build."); yield break; }
                while (!op.isDone) yield return null;
            }
            // one more frame before _sceneIn is read, which only [OnSceneLoaded] sets
            yield return null;
            if (!_sceneIn)
            {
                Fail($"The world ({_scene}) could not be loaded.");
                yield break;
            }
            var mode = GameModes.Current;
            yield return Settle();

            _machine.Advance(FlowStage.Preparing);
            yield return Prepare(mode);
            if (Over) yield break;

            _machine.Advance(FlowStage.Starting);
            // checked after preparing, so a build without multiplayer still prepares the world
            // before it fails
            if (!SessionControl.Available)
            {
                Fail("Multiplayer is not available in this build");
                yield break;
            }
            Watch(SessionControl.Impl);
            // unlike hosting, starting a dedicated server answers at once with a bool
            if (!SessionControl.Impl.StartDedicated(_port))
            {
                Fail($"Could not start the server: {SessionControl.LastError ?? "the session did not start."}");
                yield break;
            }
            Started(mode);
            _machine.Advance(FlowStage.Playing);
            Debug.Log($"READY port={_port} world={ModeArgs.Current.World} mode={mode.Info.Id} " +
                      $"{Roster.All.Count}/{_maxPlayers}");
        }

        private static IEnumerator Client()
        {
            var session = SessionControl.Impl;
            if (session == null) { Fail("Multiplayer is not available in this build"); yield break; }
            Watch(session);

            LoadingScreen.Show(new LoadingCard
            {
                Plain = true, Title = "Joining",
                Sub = _connect.Relay ? _connect.JoinCode : _connect.Address,
            });
            var joining = session.Join(_connect);
            // a welcome may arrive before the join task completes, and either one ends this wait
            while (!joining.IsCompleted && _welcome == null && !Over)
                yield return null;
            if (Over) yield break;
            // a welcome counts as joined even when the task has not finished or did not succeed
            if (_welcome == null && !Succeeded(joining))
            {
                Fail(session.LastError ?? "Could not join.");
                yield break;
            }
            // then up to WelcomeWait more seconds, e.g. a join done at 100s waits for a welcome
            // until 120s
            var arrivedBy = Time.realtimeSinceStartup + WelcomeWait;
            while (_welcome == null && !Over && Time.realtimeSinceStartup < arrivedBy)
                yield return null;
            if (Over) yield break;
            if (_welcome == null)
            {
                Fail("The server never said what it plays.");
                yield break;
            }

            var welcome = _welcome.Value;
            // a non-null answer is the reason this client cannot play what the server plays
            var why = ModeRules.Welcome(in welcome, GameModes.Find, out var mode, out var scene);
            if (why != null)
            {
                Fail(why);
                yield break;
            }

            Choose(mode);
            // after [Choose], which would otherwise leave the mode's own scene name in place of
            // the one the server sent
            _scene = scene;
            _machine.Advance(FlowStage.Loading);
            yield return WithScreen();
        }

        private static IEnumerator Prepare(GameMode mode)
        {
            IEnumerator routine = null;
            Exception thrown = null;
            // the mode's Prepare can throw before giving any step; a throw from a later step goes
            // through the FlowSteps callback
            try { routine = mode.Prepare(); }
            catch (Exception e) { thrown = e; }
            if (thrown != null) { Debug.LogException(thrown); Fail($"The world could not be prepared: {thrown.Message}"); yield break; }
            // a mode with nothing to prepare returns null and goes straight on
            if (routine == null) yield break;
            yield return new FlowSteps(routine, e =>
            {
                Debug.LogException(e);
                Fail($"The world could not be prepared: {e.Message}");
            });
        }

        private static IEnumerator Settle()
        {
            // the same routine the mainline boot runs
            yield return WorldSettle.Run(p => LoadingScreen.Progress = p);
        }

        /// <summary>
        /// true only when the task ran to completion and returned true; a cancelled task is false,
        /// and a faulted one is logged and false
        /// </summary>
        private static bool Succeeded(System.Threading.Tasks.Task<bool> task)
        {
            if (task.IsFaulted && task.Exception != null)
                Debug.LogException(task.Exception.GetBaseException());
            return task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && task.Result;
        }

        /// <summary>
        /// the host plays too, so it gets a slot of its own unless the session already made one
        /// </summary>
        private static void JoinOwnSlot()
        {
            // an online session may already have given this process its local slot, and a second
            // one is never added
            if (Authority.Online && Roster.Local is { IsLocal: true })
                return;
            Roster.Add(new PlayerSlot
            {
                Peer = ulong.MaxValue,
                Account = "local",
                Name = string.IsNullOrEmpty(ModeArgs.Current.Name) ? "Host" : ModeArgs.Current.Name,
                Roles = PlayerRoles.Player | PlayerRoles.Admin,
                IsLocal = true,
            });
        }

        // the roster events stay attached all along, so this decides whether they mean anything
        private static bool WorldOnline => _machine.Online && _machine.WorldProcess && Authority.Decides;

        private static void OnRosterJoined(PlayerSlot slot)
        {
            if (slot == null || !WorldOnline)
                return;
            Go(Players.Join(slot));
        }

        private static void OnRosterLeft(PlayerSlot slot)
        {
            if (slot == null || !WorldOnline)
                return;
            // a slot with no noted reason counts as a quit; the entry goes so that a reused slot
            // carries nothing over
            var why = Reasons.TryGetValue(slot, out var noted) ? noted : LeaveReason.Quit;
            Reasons.Remove(slot);
            var mode = GameModes.Current;
            // the mode hears first, then the Departed listeners, and only then is the body dealt
            // with
            Hook(() => mode.OnPlayerLeft(slot, why), nameof(GameMode.OnPlayerLeft));
            SafeEventRaise(Departed, slot, why);
            Go(Players.Left(slot));
        }

        /// <summary>
        /// the transport calls this just before a slot goes, because one transport reports both a quit
        /// and a drop through the same event and the mode needs to know which it was
        /// </summary>
        public static void NoteLeaving(PlayerSlot slot, LeaveReason why)
        {
            if (slot != null)
                Reasons[slot] = why;
        }

        /// <summary>
        /// puts a body on a player again; false when this side does not decide, has nothing to make
        /// bodies with, or the player has nothing to respawn
        /// </summary>
        public static bool Respawn(PlayerSlot slot, SpawnCause why = SpawnCause.Respawn)
        {
            if (slot == null || !Authority.Decides || ModeHooks.Bodies == null)
                return false;
            var routine = Players.Respawn(slot, why);
            if (routine == null)
                return false;
            Go(routine);
            return true;
        }

        // where to put a player: a plan that is set wins, then the spot a retired scene player left
        private static SpawnPlan Resolve(SpawnPlan plan)
        {
            if (plan.IsSet)
                return plan;
            var retired = PlayerMovement.RetiredSpot;
            return retired is { } spot ? SpawnPlan.At(spot) : plan;
        }

        /// <summary>
        /// a player who hurts or is hurt is in a fight
        /// </summary>
        private static void OnAnyDamaged(Damagable hit, Character attacker, float _)
        {
            if (!WorldOnline || hit == null)
                return;
            if (hit.Owner is PlayerMovement hurt)
                Players.Fought(hurt);
            if (attacker is PlayerMovement who)
                Players.Fought(who);
        }

        /// <summary>
        /// a player's body died: the deciding side tells the mode, and the local player's own side
        /// hears of its own death
        /// </summary>
        public static void PlayerDied(PlayerMovement body, Character killer)
        {
            var mode = GameModes.Current;
            var slot = Players.Whose(body);
            // only the deciding side tells the mode about a player's death; the local player hears
            // of its own on any side
            if (Authority.Decides)
            {
                try { mode.OnPlayerDied(slot, body, killer); }
                catch (Exception e) { Debug.LogException(e); }
            }
            // with no slot known, the body is compared by reference with the local body
            if (!(slot != null ? slot.IsLocal : body is not null && ReferenceEquals(body, _local)))
                return;
            try { mode.OnLocalDied(body); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// every death the deciding side sees: a player's untold death goes through [PlayerDied]
        /// first, then the mode hears of the character
        /// </summary>
        private static void OnAnyDied(Damagable dead)
        {
            if (dead == null || !Authority.Decides)
                return;
            var owner = dead.Owner;
            if (owner is null)
                return;
            // online only, and only when Players.UntoldDeath returns non-null, does the death go
            // through [PlayerDied] before the character death
            if (Authority.Online && owner is PlayerMovement slotOwner
                                 && Players.UntoldDeath(slotOwner, slotOwner.TryGetComponent(out PlayerDeath _)) != null)
                PlayerDied(slotOwner, dead.LastAttacker);
            var mode = GameModes.Current;
            try { mode.OnCharacterDied(owner, dead.LastAttacker); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>back to the menu, with the game left running and nothing bound on either side</summary>
        public static void Leave(string why = null)
        {
            // with no flow there is nothing to wind down, only the menu to load
            if (!_machine.Running)
            {
                LoadingScreen.Load("MainMenu", new LoadingCard { Plain = true });
                return;
            }
            // a dedicated server has no menu, so leaving ends the process with exit code 0
            if (_machine.Kind == FlowKind.Dedicated)
            {
                Shutdown(0, why ?? "The server is shutting down.");
                return;
            }
            // a flow that cannot move to Leaving, because it is already leaving or has failed,
            // ignores a second leave
            if (!_machine.Advance(FlowStage.Leaving)) return;
            Go(Back(why ?? "Left", notice: null));
        }

        /// <summary>
        /// the process is going: save, unbind and end the transport, in that order and for every kind
        /// of flow, then quit
        /// </summary>
        public static void Shutdown(int exitCode = 0, string why = "The server is shutting down.")
        {
            // [Wind] runs once; a second shutdown only quits
            if (!_shutDown)
                Wind(why, save: true);
            Quit(exitCode);
        }

        private static void Wind(string why, bool save)
        {
            // set before the session leaves, so the Ended it may raise is ignored by [OnEnded]
            _shutDown = true;
            var mode = GameModes.Current;
            // saved only on a started, online world process that decides; offline play does not
            // save here
            if (save && _started && _machine.Online && _machine.WorldProcess && Authority.Decides)
                Hook(() => mode.Save(SaveReason.Shutdown), nameof(GameMode.Save));
            // OnShutdown runs for every kind of flow, saved or not
            Hook(mode.OnShutdown, nameof(GameMode.OnShutdown));
            if (_machine.Online && _session != null)
            {
                try { _session.Leave(why); }
                catch (Exception e) { Debug.LogException(e); }
            }
            Finish();
        }

        private static void Finish()
        {
            Unwatch();
            StopFlow();
            Players.Reset();
            Damagable.AnyDamaged -= OnAnyDamaged;
            // the view goes back to unpinned before the machine ends
            Pin(null);
            // turned back only where no load is still in flight
            if (!Loading)
                PlayerMovement.RetireScenePlayers = false;
            _pendingLoad = null;
            Reasons.Clear();
            _sceneIn = false;
            _started = false;
            _welcome = null;
            _primed = null;
            _machine.End();
            // the mode goes after the last hook is run
            if (GameModes.Current != GameModes.All[0])
                GameModes.Select(GameModes.All[0]);
        }

        private static bool Loading => _pendingLoad is { isDone: false };

        private static IEnumerator Back(string why, string notice)
        {
            // the curtain comes fully down and any load in flight ends before anything is wound
            LoadingScreen.Show(new LoadingCard { Plain = true });
            while (!LoadingScreen.IsDown) yield return null;
            while (Loading) yield return null;
            // let the session say goodbye while the world is hidden, then the menu comes up behind it
            Wind(why, save: true);
            // the notice waits until the menu is the active scene and the curtain has lifted, so
            // it is not shown under it
            LoadingScreen.Load("MainMenu", new LoadingCard { Plain = true });
            if (notice == null) yield break;
            while (!SceneIs("MainMenu")) yield return null;
            while (LoadingScreen.IsUp) yield return null;
            LoadingScreen.Notice(notice);
        }

        private static void Fail(string why)
        {
            LastError = why;
            Debug.LogWarning($"[{nameof(ModeFlow)}] failed: {why}");
            // taken before the machine moves to Failed, so the stage the failure came from can be
            // told below
            var before = _machine.Stage;
            // only the first failure acts; a machine that will not move to Failed leaves
            // everything as it is
            if (!_machine.Fail(why)) return;
            StopFlow();
            SafeEventRaise(Failed, why);
            if (_machine.Kind == FlowKind.Dedicated)
            {
                Debug.LogError($"[{nameof(ModeFlow)}] the server cannot run: {why}");
                // exit code 1 marks a server that could not run
                Shutdown(1, why);
                return;
            }
            // a client failing while it joins with the menu still up is wound without a save and
            // stays at the menu
            if (_machine.Kind == FlowKind.Client && before == FlowStage.Joining && MainMenu.IsUp)
            {
                // no world loaded yet, so there is nothing behind the menu to protect
                Wind(why, save: false);
                LoadingScreen.Hide();
                LoadingScreen.Notice(why);
                return;
            }
            Go(Back(why, why));
        }

        private static void Watch(ISessionControl session)
        {
            // watching the same session again is a no-op and never doubles the handlers
            if (session == _session)
                return;
            Unwatch();
            _session = session;
            if (session == null)
                return;
            session.Welcomed += OnWelcomed;
            session.Ended += OnEnded;
        }

        private static void Unwatch()
        {
            if (_session == null)
                return;
            _session.Welcomed -= OnWelcomed;
            _session.Ended -= OnEnded;
            _session = null;
        }

        private static void OnWelcomed(WelcomeInfo welcome) => _welcome = welcome;

        private static void OnEnded(string why)
        {
            // ignored when offline, already leaving or failed, or after [Wind] has begun
            if (!_machine.Online || _machine.Stage is FlowStage.Leaving or FlowStage.Failed || _shutDown)
                return;
            why = string.IsNullOrEmpty(why) ? "The session ended." : why;
            // unwatched first, so this session can end the flow only once
            Unwatch();
            if (_machine.Kind == FlowKind.Dedicated)
            {
                Shutdown(1, why);
                return;
            }
            // an end during play goes back to the menu with the reason shown; an end before play
            // fails the flow
            if (_machine.Stage == FlowStage.Playing)
            {
                _machine.Advance(FlowStage.Leaving);
                Go(Back(why, notice: why));
            }
            else
                Fail(why);
        }

        // ---------------------------------------------------------------------------- detection

        private static void Listen()
        {
            // each handler is taken off before it is put on, so priming more than once never
            // attaches it twice
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            PlayerMovement.LocalChanged -= OnLocalChanged;
            PlayerMovement.LocalChanged += OnLocalChanged;
            Roster.Joined -= OnRosterJoined;
            Roster.Joined += OnRosterJoined;
            Roster.Left -= OnRosterLeft;
            Roster.Left += OnRosterLeft;
            Damagable.AnyDied -= OnAnyDied;
            Damagable.AnyDied += OnAnyDied;
            Application.quitting -= OnQuitting;
            Application.quitting += OnQuitting;
            Saves.Rules.Remove(SaveRule);
            Saves.Rules.Add(SaveRule);
        }

        private static string SaveRule() => ModeRules.WhyNoLocalSave();

        /// <summary>
        /// a single-scene load: the menu ends the flow, the flow's own scene advances it, and with no
        /// flow running the current mode's scene still gets its hooks
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode how)
        {
            // additive loads never move the flow
            if (how != LoadSceneMode.Single)
                return;
            if (scene.name == "MainMenu")
            {
                InMenu();
                return;
            }
            var mode = GameModes.Current;
            // with no flow, or offline play reloading its own scene, only the mode's scene gets
            // its hooks
            if (!_machine.Running || (_machine.Kind == FlowKind.Offline && _machine.Stage == FlowStage.Playing))
            {
                if (scene.name == mode.Info.Scene)
                    SceneHooks(mode);
                return;
            }
            // a scene other than the flow's own, or one that arrives outside Loading, is ignored
            if (scene.name != _scene || _machine.Stage != FlowStage.Loading)
                return;

            _sceneIn = true;
            _machine.Advance(FlowStage.SceneLoaded);
            Hook(mode.OnSceneLoaded, nameof(GameMode.OnSceneLoaded));
            // only a process that runs the world pins the view to the mode's bounds
            if (_machine.WorldProcess && mode.SimBounds is { } bounds)
                Pin(bounds);
            _machine.Advance(FlowStage.Settling);
        }

        /// <summary>
        /// the hooks for a mode's scene loaded with no flow tracking it, so no completion is raised
        /// </summary>
        private static void SceneHooks(GameMode mode)
        {
            Hook(mode.OnSceneLoaded, nameof(GameMode.OnSceneLoaded));
            // Prepare is run through Hook, so a throw leaves prepare null
            FlowSteps prepare = null;
            Hook(() => prepare = new FlowSteps(mode.Prepare(), e => Debug.LogException(e)),
                nameof(GameMode.Prepare));
            // the session starts only once the mode's preparation is done
            if (prepare == null || prepare.TryFinishNow())
                Hook(mode.OnSessionStarted, nameof(GameMode.OnSessionStarted));
            else
                Go(ThenStarted(prepare, mode));
        }

        private static IEnumerator ThenStarted(FlowSteps prepare, GameMode mode)
        {
            yield return prepare;
            // the session starts only if the mode is still current and its preparation did not
            // fail
            if (GameModes.Current == mode && prepare.Error == null)
                Hook(mode.OnSessionStarted, nameof(GameMode.OnSessionStarted));
        }

        private static void InMenu()
        {
            // a primed boot is still on its way in and is left alone by the menu load
            if (_primed != null)
                return;
            // a flow still running under the menu must not play its hooks on a dead world
            if (_machine.Running && _machine.Stage is not FlowStage.Leaving and not FlowStage.Failed)
            {
                Debug.Log($"[{nameof(ModeFlow)}] the main menu was loaded under a running flow - ending it");
                // [Wind] ends the machine through [Finish], so the branch below is not needed then
                Wind("Back to the menu", save: true);
                return;
            }
            if (_machine.Running)
                Finish();
            else if (GameModes.Current != GameModes.All[0])
            {
                // played without a flow: its listeners still need to hear it stop
                Hook(GameModes.Current.OnShutdown, nameof(GameMode.OnShutdown));
                GameModes.Select(GameModes.All[0]);
            }
            // a menu always means scene players are no longer retired
            PlayerMovement.RetireScenePlayers = false;
        }

        private static void OnLocalChanged(PlayerMovement body)
        {
            // the body is always noted, but while a flow without a screen runs the mode is not
            // told
            _local = body;
            if (_machine.Running && !_machine.HasScreen)
                return;
            var mode = GameModes.Current;
            Hook(() => mode.OnLocalBodyChanged(body), nameof(GameMode.OnLocalBodyChanged));
        }

        private static void OnQuitting()
        {
            if (!_machine.Running || _shutDown)
                return;
            Debug.Log($"[{nameof(ModeFlow)}] quitting: {_machine}");
            Wind("The game was closed.", save: true);
        }

        /// <summary>
        /// ticks the current mode while it is playing in a process that runs the world
        /// </summary>
        internal static void Tick(float dt)
        {
            // only the Playing stage of a process that runs the world ticks the mode
            if (_machine.Stage != FlowStage.Playing || !_machine.WorldProcess)
                return;
            // failures 1 to 10 are logged, then only the 100th, 200th and so on
            try { GameModes.Current.Tick(dt); }
            catch (Exception e)
            {
                // one failing mode tick must not starve every other consumer of Time.deltaTime this frame
                if (_tickErrors++ < 10 || _tickErrors % 100 == 0)
                    Debug.LogException(e);
            }
        }

        private static FlowMachine Fresh()
        {
            var machine = new FlowMachine();
            // the only route by which stage changes reach [OnStage]
            machine.Changed += OnStage;
            return machine;
        }

        private static void OnStage(FlowStage stage)
        {
            Debug.Log($"[{nameof(ModeFlow)}] {_machine.Kind} {GameModes.Current.Info.Id}: {stage}");
            // held while priming, told on [Release]
            if (_holding)
            {
                Held.Add(stage);
                return;
            }
            SafeEventRaise(StageChanged, stage);
        }

        private static void Pin(Rect? bounds)
        {
            // through Hook, so a throw while pinning is logged and does not stop [Finish]
            Hook(() => Environment.ViewLod.Pinned = bounds, "pin");
        }

        private static bool SceneIs(string scene) =>
            !string.IsNullOrEmpty(scene) && SceneManager.GetActiveScene().name == scene;

        /// <summary>
        /// made lazily and kept across scene loads, so coroutines survive the move to the menu;
        /// [ResetStatics] forgets it
        /// </summary>
        private static ModeFlowRunner Runner()
        {
            if (_runner != null) return _runner;
            var go = new GameObject("Mode Flow");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<ModeFlowRunner>();
            return _runner;
        }

        /// <summary>
        /// a mode's own code runs in these flows too, so a throw out of one of its hooks is logged
        /// rather than breaking the flow around it
        /// </summary>
        private static void Hook(Action call, string what)
        {
            try { call(); }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(ModeFlow)}] {GameModes.Current.Info.Id}.{what} threw: {e.Message}");
                UnityEngine.Debug.LogException(e);
            }
        }

        private static void SafeEventRaise<T>(Action<T> e, T arg) => SafeEvent.Raise(e, arg);

        private static void SafeEventRaise<T1, T2>(Action<T1, T2> e, T1 a, T2 b)
        {
            if (e == null) return;
            foreach (var sub in e.GetInvocationList())
                try { ((Action<T1, T2>)sub).Invoke(a, b); }
                catch (Exception ex) { Debug.LogException(ex); }
        }

        private static void SafeEventRaise<T1, T2, T3>(Action<T1, T2, T3> e, T1 a, T2 b, T3 c)
        {
            if (e == null) return;
            foreach (var sub in e.GetInvocationList())
                try { ((Action<T1, T2, T3>)sub).Invoke(a, b, c); }
                catch (Exception ex) { Debug.LogException(ex); }
        }

        private static void SafeEventRaise<T1, T2, T3, T4>(Action<T1, T2, T3, T4> e, T1 a, T2 b, T3 c, T4 d)
        {
            if (e == null) return;
            foreach (var sub in e.GetInvocationList())
                try { ((Action<T1, T2, T3, T4>)sub).Invoke(a, b, c, d); }
                catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>ends the process with the given exit code</summary>
        private static void Quit(int code)
        {
            Application.Quit(code);
        }

        /// <summary>
        /// a domain reload that is skipped leaves every field holding the last run's state; this puts
        /// them back before the next one
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // events are emptied as well, so listeners from the last run are not called in the
            // next
            _machine = Fresh();
            _runner = null;
            _flow = null;
            _pendingLoad = null;
            Players.Reset();
            _primed = null;
            _notice = null;
            _holding = false;
            Held.Clear();
            _scene = null;
            // together with the lines below, these match the values the fields are declared with
            _shutDown = _started = _relay = _sceneIn = false;
            _port = 7777;
            _maxPlayers = 1;
            _connect = default;
            _welcome = null;
            _session = null;
            _local = null;
            _tickErrors = 0;
            Reasons.Clear();
            LastError = null;
            StageChanged = null;
            Failed = null;
            Restoring = null;
            Arrived = null;
            Departed = null;
        }

        private readonly static PlayerFlow<PlayerMovement> Players = new(new WorldPlayers());

        private sealed class WorldPlayers : IPlayerWorld<PlayerMovement>
        {
            public float Now => Time.realtimeSinceStartup;

            /// <summary>
            /// found by reference, never by equality
            /// </summary>
            public bool Present(PlayerSlot slot)
            {
                var roster = Roster.All;
                for (var i = 0; i < roster.Count; i++)
                    if (ReferenceEquals(roster[i], slot))
                        return true;
                return false;
            }

            public PlayerSlot Holding(PlayerMovement body) => Roster.ByBody(body);

            public PlayerMovement BodyOf(PlayerSlot slot) => slot.Body;

            public void Bind(PlayerSlot slot, PlayerMovement body)
            {
                slot.Body = body;
            }

            public bool Exists(PlayerMovement body) => body != null;

            public bool Alive(PlayerMovement body) => body != null && body.IsAlive;

            /// <summary>
            /// a body is in a fight while in combat mode or while a living npc that targets it is in
            /// one of its fighting states
            /// </summary>
            public bool InFight(PlayerMovement body)
            {
                if (body == null)
                    return false;
                if (body.InCombatMode)
                    return true;
                foreach (var character in Character.All)
                {
                    // only living npcs that target this very body count
                    if (character is not NpcBrain brain || !brain.IsAlive || brain.Target != body)
                        continue;
                    if (brain.Current is NpcBrain.State.Chase or NpcBrain.State.Attack
                        or NpcBrain.State.Circle or NpcBrain.State.BackOff)
                        return true;
                }
                return false;
            }

            public void Joined(PlayerSlot slot) => Hook(() => GameModes.Current.OnPlayerJoined(slot), nameof(GameMode.OnPlayerJoined));

            public PlayerMovement Make(PlayerSlot slot, SpawnCause why)
            {
                // the mode plans the spawn first; a plan of none makes no body
                SpawnPlan plan = default;
                var mode = GameModes.Current;
                Hook(() => plan = mode.PlanSpawn(slot, why), nameof(GameMode.PlanSpawn));

                // the plan is read after Hook, so a throwing PlanSpawn leaves the default plan
                if (plan.None)
                    return null;
                plan = ModeFlow.Resolve(plan);
                var body = ModeHooks.Bodies;
                PlayerMovement resolved;
                // with nothing to make bodies, a local slot takes the body already there, and only
                // while scene players are not retired
                if (body != null)
                    resolved = body.Spawn(slot, plan, slot.IsLocal ? BodyMode.Local : BodyMode.Puppet);
                else if (slot.IsLocal && !PlayerMovement.RetireScenePlayers)
                    resolved = _local;
                else
                    resolved = null;
                if (resolved != null)
                    return resolved;
                Debug.LogWarning($"[{nameof(ModeFlow)}] no body for {slot}" +
                    (body == null ? " - nothing to make bodies with in this build (B1)" : ""));
                return null;
            }

            /// <summary>
            /// a returning player takes back the body they left
            /// </summary>
            public void Rebind(PlayerSlot slot, PlayerMovement body)
            {
                Debug.Log($"[{nameof(ModeFlow)}] {slot} is back inside the linger: the body they left is theirs again");
                (ModeHooks.Bodies as IBodyRebinder)?.Rebind(slot, body);
            }

            public void Unmake(PlayerSlot slot, PlayerMovement body)
            {
                // the remains of a dead body are noted while it still exists, before it is taken away
                if (body != null && !body.IsAlive && GameModes.Current.KeepsTheDead)
                    Remains.Left(body);
                if (ModeHooks.Bodies != null)
                    ModeHooks.Bodies.Despawn(slot, body);
                else
                    Debug.LogWarning($"[{nameof(ModeFlow)}] {slot}'s body stays: nothing to take bodies away with in this build (B1)");
            }

            public void Restoring(PlayerSlot slot, PlayerMovement body, SpawnCause why, int phase)
                => SafeEventRaise(ModeFlow.Restoring, slot, body, why, phase);

            public void Spawned(PlayerSlot slot, PlayerMovement body, SpawnCause why)
            {
                Hook(() => GameModes.Current.OnPlayerSpawned(slot, body), nameof(GameMode.OnPlayerSpawned));
                SafeEventRaise(ModeFlow.Arrived, slot, body, why);
            }
        }

        private static FlowMachine _machine = Fresh();

        private static readonly List<FlowStage> Held = new();

        private static ModeFlowRunner _runner;
        private static Coroutine _flow;
        private static AsyncOperation _pendingLoad;
        private static BootPlan? _primed;

        private static string _notice;
        private static bool _holding;

        private static ushort _port = 7777;
        private static int _maxPlayers = 1;
        private static string _scene;
        private static bool _shutDown, _started, _relay, _sceneIn;
        private static ConnectRequest _connect;

        // why each slot went, noted before the transport leaves - it reports a quit and a drop
        // through the same event and never says which
        private static readonly Dictionary<PlayerSlot, LeaveReason> Reasons = new();

        private static WelcomeInfo? _welcome;
        private static ISessionControl _session;
        private static PlayerMovement _local;

        private static int _tickErrors;
    }
}
