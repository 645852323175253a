/*
 * Runs one network session at a time and drives it through its phases. A caller claims a fresh
 * generation through Begin, which sets Connecting; async Relay calls compare that generation after
 * each await, so an attempt overtaken by Leave or a newer start gives up quietly. StartServer and
 * StartClient build a persistent GameObject holding this component, a Netcode manager and
 * transport, an NgoPipe, an optional conditioned pipe and a SessionRunner. Two sibling components,
 * given this session, call EarlyTick and LateTick, and either tick ends the session once the
 * runner is over. Every phase change goes through SetState, which raises Changed; End tears down
 * and raises Ended.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Modes;
using MyBox;
using Net.Wire;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Core;
using Unity.Services.Relay.Models;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Net.Session
{
	/// <summary>
	/// The bridge between a running game and a network session: loads it, sets up Netcode
	/// for GameObjects over a direct link or Relay, steps the session each frame, and turns
	/// sessions over.
	///
	/// A session is one connection to one server. The host's own game is a server with the
	/// home game plugged into it, and one ends that server's session like any other.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class NetSession : MonoBehaviour
	{
		/// <summary>
		/// Clients move Connecting to Loading in OnWelcomed, to Joining in SendReady, and to
		/// Playing in EarlyTick once the local player has a body. Servers go straight from
		/// Connecting to Playing. End passes through Leaving back to Off.
		/// </summary>
		public enum Phase : byte { Off, Connecting, Loading, Joining, Playing, Leaving }

		public const string AlreadyRunning = "A session is already running.";
		public const string ShutdownReason = "The server is shutting down.";

		/// <summary>
		/// The same seed is handed to every conditioned pipe, server and client alike.
		/// </summary>
		const int SimSeed = 1438;

		/// <summary>
		/// Raised by Begin and by Leave. An async start keeps the value it was given and drops its
		/// result if this has moved: HostRelay gets 1, Leave raises this to 2 during the await, so
		/// the start returns false and builds nothing.
		/// </summary>
		static int _generation;

		NetworkManager _manager;
		UnityTransport _transport;
		NgoPipe _ngo;
		INetPipe _pipe;
		SessionRunner _runner;
		SessionSetup.ServerPlan _plan;
		/// <summary>
		/// The first reason the runner's Ended event gave. Wire never overwrites it, and it takes
		/// priority over the runner's EndReason.
		/// </summary>
		string _endedBySession;
		/// <summary>
		/// Set by End or TearDown and never cleared. It stops the ticks and any second End on a
		/// session that is going away.
		/// </summary>
		bool _ending;

		//--- Singleton ---------------------------------------------------------

		public static NetSession Instance { get; private set; }

		public static Phase State { get; private set; } = Phase.Off;

		/// <summary>
		/// What emptied the seat, if something did and the player has not seen yet.
		/// </summary>
		public static string LastError { get; private set; }

		/// <summary>
		/// The join code of a Relay'd session, or null for anything else.
		/// </summary>
		public static string JoinCode { get; private set; }

		/// <summary>The running session's runner, or null between sessions.</summary>
		public static SessionRunner Runner => Instance != null ? Instance._runner : null;

		/// <summary>
		/// Null on a client, between sessions, or when the server has no admission.
		/// </summary>
		public static Admission Admission => Runner?.Server?.Admission;

		/// <summary>The running server's permanent whitelist.</summary>
		public static WhitelistFile Whitelist => Instance != null ? Instance._plan?.Whitelist : null;

		public static string DataFolder => Instance != null ? Instance._plan?.DataFolder : null;

		public static string BansPath => Instance != null ? Instance._plan?.BansPath : null;

		/// <summary>
		/// Set before Begin runs, so a refused or failed join still records it, as "ip_port" or
		/// "code_" plus the trimmed upper-case code.
		/// </summary>
		public static string Joined { get; private set; }

		public static NgoPipe Ngo => Instance != null ? Instance._ngo : null;

		public static event Action<Phase> Changed;
		public static event Action<string> Ended;
		public static event Action<Role> Live;
		public static event Action<WelcomeInfo> Welcomed;
		public static event Action<PlayerSlot, LeaveReason> PlayerLeaving;

		// Statics do not survive domain reloads on their own, so they are put back here.
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			Instance = null;
			State = Phase.Off;
			LastError = null;
			JoinCode = null;
			Changed = null;
			Ended = null;
			Live = null;
			Welcomed = null;
			PlayerLeaving = null;
			_generation = 0;
			// Also clears the conditioned pipe that NetSim keeps findable.
			NetSim.Reset();
		}

		//--- Entry points ------------------------------------------------------

		public static bool StartDedicated(ushort port, string listen = "0.0.0.0")
		{
			int attempt;
			if (!Begin(out attempt)) return false;
			return StartServer(attempt, true, null, port, listen, 0);
		}

		public static bool HostDirect(ushort port, int maxPlayers = 0)
		{
			int attempt;
			if (!Begin(out attempt)) return false;
			return StartServer(attempt, false, null, port, "0.0.0.0", maxPlayers);
		}

		public static async Task<bool> HostRelay(int maxPlayers)
		{
			int attempt;
			if (!Begin(out attempt)) return false;

			// The cap is worked out before the Relay allocation, so the room and the server plan
			// get the same player count.
			int players = SessionSetup.Cap(maxPlayers, ModeArgs.Current, GameModes.Current.Info, false);
			RelayLink.Room room;
			try { room = await RelayLink.Host(players); }
			catch (RequestFailedException ex)
			{
				// Only a still-current attempt reports failure. && skips FailBegin otherwise,
				// leaving LastError and State to the attempt that overtook this one.
				return attempt == _generation
					&& FailBegin("Could not host: " + RelayCode.Explain(ex.ErrorCode, ex.Message, joining: false));
			}
			catch (Exception ex)
			{
				return attempt == _generation
					&& FailBegin("Could not host: " + RelayCode.Explain(0, ex.Message, joining: false));
			}
			// The await may have outlived this attempt, so it is checked again before anything is
			// built.
			if (attempt != _generation) return false;

			return StartServer(attempt, false, room, 0, null, players);
		}

		public static bool JoinDirect(string address, ushort port, in JoinPayload me)
		{
			string ip;
			ushort p;
			string why;
			// A bad address is refused before Begin, so State stays Off.
			if (!SessionSetup.TryAddress(address, port, out ip, out p, out why))
				return Refused(why);

			Joined = ip + "_" + p.ToString();
			int attempt;
			if (!Begin(out attempt)) return false;
			return StartClient(attempt, me, null, ip, p);
		}

		public static Task<bool> JoinRelay(string code, in JoinPayload me) => JoinRelayAsync(code, me);

		/// <summary>
		/// Async methods cannot take in parameters, so the public wrapper passes the payload here
		/// by value.
		/// </summary>
		static async Task<bool> JoinRelayAsync(string code, JoinPayload me)
		{
			// A null code gives "code_".
			Joined = "code_" + (code ?? "").Trim().ToUpperInvariant();

			if (!RelayCode.LooksLikeCode(code))
				return Refused("Type the join code the host gave you.");

			int attempt;
			if (!Begin(out attempt)) return false;

			JoinAllocation alloc;
			try { alloc = await RelayLink.Join(code); }
			catch (RequestFailedException ex)
			{
				return attempt == _generation
					&& FailBegin(RelayCode.Explain(ex.ErrorCode, ex.Message, joining: true));
			}
			catch (Exception ex)
			{
				return attempt == _generation
					&& FailBegin(RelayCode.Explain(0, ex.Message, joining: true));
			}
			if (attempt != _generation) return false;

			return StartClient(attempt, me, alloc, null, 0);
		}

		/// <summary>
		/// Called when the game finishes loading: tells the server this side is ready and moves
		/// the session on to Joining.
		/// </summary>
		public static void SendReady()
		{
			// Does nothing between sessions or on a runner with no client, such as a dedicated
			// server.
			if (Instance == null || Instance._runner == null || Instance._runner.Client == null) return;
			if (State != Phase.Loading)
				Debug.LogWarning($"[net] Ready while {State}");

			Instance._runner.SendReady();
			// Also moves on from Connecting, for a ready that is sent before the welcome arrived.
			if (State == Phase.Loading || State == Phase.Connecting)
				SetState(Phase.Joining);
		}

		public static void Leave(string why)
		{
			// The generation is raised first, so a HostRelay or JoinRelay still awaiting Relay
			// returns false. With no instance yet, only the phase is reset.
			_generation++;
			if (Instance != null) Instance.End(why, bySession: false);
			else if (State != Phase.Off) SetState(Phase.Off);
		}

		//--- The loop ----------------------------------------------------------

		internal void EarlyTick()
		{
			if (_runner == null || _ending) return;
			// A throwing frame is logged and the loop goes on. Only Over ends the session.
			try { _runner.Early(Clock()); }
			catch (Exception ex) { Debug.LogException(ex); }

			// A transport failure stops the runner with the pipe's message. The Over check below
			// then ends the session in the same tick.
			if (_ngo != null && _ngo.Failure != null && !_runner.Over)
				_runner.Stop(_ngo.Failure);

			if (_runner.Over)
			{
				End(_endedBySession ?? _runner.EndReason, bySession: true);
				return;
			}
			// Playing starts once the local player has a body.
			if (State == Phase.Joining && Roster.Local != null && Roster.Local.Body != null)
				SetState(Phase.Playing);
		}

		internal void LateTick()
		{
			if (_runner == null || _ending) return;
			try { _runner.Late(); }
			catch (Exception ex) { Debug.LogException(ex); }
			if (_runner.Over) End(_endedBySession ?? _runner.EndReason, bySession: true);
		}

		/// <summary>
		/// A host or dedicated server ends with ShutdownReason, so the runner is stopped with that
		/// reason. A client ends with "Left".
		/// </summary>
		void OnApplicationQuit()
		{
			// Only while this session is still current: a later one has claimed the statics.
			if (Instance == this && !_ending)
				End(_runner is { Server: not null } ? ShutdownReason : "Left", bySession: false);
		}

		/// <summary>
		/// TearDown sets _ending before it destroys the object, so its own OnDestroy does not end
		/// the session again.
		/// </summary>
		void OnDestroy()
		{
			if (Instance == this && !_ending) End("Left", bySession: false);
		}

		//--- Setup and teardown ------------------------------------------------

		static bool Begin(out int generation)
		{
			generation = 0;
			// Any phase but Off, or a leftover instance, counts as running.
			if (State != Phase.Off || Instance != null)
				return Refused(AlreadyRunning);
			LastError = null;
			JoinCode = null;
			// Anything still in flight belongs to an attempt that was overtaken.
			generation = _generation = _generation + 1;
			SetState(Phase.Connecting);
			return true;
		}

		/// <summary>
		/// Unlike Refused, this tears down a half-built session and puts the phase back to Off.
		/// </summary>
		static bool FailBegin(string why)
		{
			LastError = why;
			JoinCode = null;
			Debug.LogWarning("[net] " + why);
			if (Instance != null) Instance.TearDown();
			SetState(Phase.Off);
			return false;
		}

		/// <summary>
		/// Leaves State and the generation alone. It is used before Begin, and by Begin itself.
		/// </summary>
		internal static bool Refused(string why)
		{
			LastError = why;
			Debug.LogWarning("[net] " + why);
			return false;
		}

		//--- Starting ----------------------------------------------------------

		static bool StartServer(int generation, bool dedicated, RelayLink.Room room,
		                        ushort port, string listen, int maxPlayers)
		{
			if (generation != _generation) return false;

			var mode = GameModes.Current;
			ModeArgs args = ModeArgs.Current;
			// && binds tighter than ||: a dedicated start needs the Dedicated flag, and a listen
			// start needs the Listen flag.
			if (dedicated && (mode.Info.Hosting & Hosting.Dedicated) == 0
			 || !dedicated && (mode.Info.Hosting & Hosting.Listen) == 0)
				return FailBegin(mode.Info.Title + " cannot be " + (dedicated ? "served" : "hosted")
				                 + " (" + mode.Info.Id + ").");

			string variant = SessionSetup.DataFolder(Application.persistentDataPath, args, dedicated);
			// Joins are judged by whichever mode is current when they arrive.
			SessionSetup.ServerPlan plan;
			string why;
			var server = ServerFactsUnity.Mine(mode);
			if (!SessionSetup.TryServer(in server, mode.Info, args, variant,
			                            listenHost: !dedicated, maxPlayers, (JoinInfo j) => GameModes.Current.Admit(in j),
			                            out plan, out why))
				return FailBegin(why);
			foreach (var note in plan.Notes) Debug.LogWarning("[net] " + note);

			var session = Create();
			session._plan = plan;
			try
			{
				session._manager = NgoSetup.Make(out session._transport);
				// The server's packet queue is sized from the plan's player cap.
				session._transport.MaxPacketQueueSize = NgoSetup.ServerPacketQueue(plan.Admission.MaxPlayers);

				session._ngo = new NgoPipe(session._manager, session._transport, server: true) { Clock = Clock };
				// Debug builds always wrap the pipe, so the netsim command can change conditions
				// later even when none were set at start.
				session._pipe = NetSim.Wrap(session._ngo, args.NetSim, Debug.isDebugBuild, Clock, SimSeed);
				session._runner = SessionRunner.ForServer(session._pipe, plan.Admission, in plan.Welcome,
				                                          host: !dedicated, tickHz: plan.TickHz);
				session._runner.WhitelistFile = plan.Whitelist;
				session.Wire();

				if (room != null) RelayLink.Apply(session._transport, room.Allocation);
				else NgoSetup.Direct(session._transport, "127.0.0.1", port, string.IsNullOrEmpty(listen) ? "0.0.0.0" : listen);
			}
			catch (Exception ex) { Debug.LogException(ex); return FailBegin("Could not set the session up: " + ex.Message); }

			// A dedicated server has no local player; a listen host also runs a client.
			if (!(dedicated ? session._manager.StartServer() : session._manager.StartHost()))
				return FailBegin(room != null ? "Could not start hosting through Unity Relay."
				                              : $"Could not open UDP port {port} (is something else using it?).");

			// Listening and the UTP simulator come after Netcode has started. The runner is
			// started last, once the transport is up.
			session._ngo.Listen();
			session.ApplyUtpSim(args);
			session._runner.Start();
			if (room != null) JoinCode = room.JoinCode;

			SetState(Phase.Playing);
			Debug.Log("[net] "
				+ (dedicated ? "dedicated server" : "hosting")
				+ " " + mode.Info.Id + " "
				+ (room != null ? "through Relay, join code " + room.JoinCode
				                : $"on UDP port {port}")
				+ $", up to {plan.Admission.MaxPlayers} players, data {plan.DataFolder}"
				+ (plan.Admission.List != null ? $", whitelist {(plan.Admission.List.Open ? "open" : "closed")} with {plan.Admission.List.Count}" : ""));
			return true;
		}

		static bool StartClient(int generation, JoinPayload me, JoinAllocation room,
		                        string host, ushort port)
		{
			if (generation != _generation) return false;

			ModeArgs args = ModeArgs.Current;
			var session = Create();
			try
			{
				// The join payload's bytes go to Netcode with the manager.
				session._manager = NgoSetup.Make(me.ToArray(), out session._transport);
				session._ngo = new NgoPipe(session._manager, session._transport, server: false) { Clock = Clock };
				session._pipe = NetSim.Wrap(session._ngo, args.NetSim, Debug.isDebugBuild, Clock, SimSeed);
				// Clients always tick at 25 Hz, while the server takes its rate from the plan.
				session._runner = SessionRunner.ForClient(session._pipe, me.Account, me.Name, tickHz: 25);
				session.Wire();

				if (room != null) RelayLink.Apply(session._transport, room);
				else NgoSetup.Direct(session._transport, host, port, null);
			}
			catch (Exception ex) { Debug.LogException(ex); return FailBegin("Could not set the session up: " + ex.Message); }

			// On success the client stays Connecting until OnWelcomed moves it to Loading.
			if (!session._manager.StartClient())
				return FailBegin(room != null ? "Could not connect through Unity Relay."
				                              : $"Could not connect to {host}:{port}.");
			session._ngo.Listen();
			session.ApplyUtpSim(args);
			Debug.Log("[net] joining " + (room != null ? "a Relay room" : $"{host}:{port}") + " as " + (me.Account ?? "?"));
			return true;
		}

		/// <summary>
		/// Instance is set before the loop components are added, so they find a current session
		/// from the start.
		/// </summary>
		static NetSession Create()
		{
			// Finish whatever earlier sessions left behind before a new one starts.
			NgoReaper.FinishAll();
			var go = new GameObject("NetSession");
			// Kept across scene loads, because the Loading phase may load scenes while the session
			// lives.
			DontDestroyOnLoad(go);
			var session = go.AddComponent<NetSession>();
			Instance = session;
			go.AddComponent<NetLoop>().Session = session;
			go.AddComponent<NetFlush>().Session = session;
			return session;
		}

		/// <summary>
		/// Real time since startup, which does not scale or pause with Time.timeScale.
		/// </summary>
		static double Clock() => Time.realtimeSinceStartupAsDouble;

		void Wire()
		{
			_runner.WentLive += role => Live?.Invoke(role);
			_runner.Welcomed += OnWelcomed;
			_runner.Leaving += (slot, why) =>
			{
				ModeFlow.NoteLeaving(slot, why);
				PlayerLeaving?.Invoke(slot, why);
			};
			_runner.Ended += why => { if (_endedBySession == null) _endedBySession = why; };
		}

		void OnWelcomed(WelcomeInfo welcome)
		{
			if (State == Phase.Connecting) SetState(Phase.Loading);
			Welcomed?.Invoke(welcome);
		}

		void ApplyUtpSim(ModeArgs args)
		{
			NetConditions conditions;
			string why;
			// TryUtp returns false with no error when the flag is absent or its conditions are
			// inactive. Only a malformed flag is logged.
			if (NetSim.TryUtp(args, out conditions, out why))
			{
				_ngo.SetUtpSimulator(conditions);
				return;
			}
			if (why != null) Debug.LogWarning("[net] " + why);
		}

		//--- Ending ------------------------------------------------------------

		void End(string why, bool bySession)
		{
			// End runs once. Leaving is announced before teardown and Off after it.
			if (_ending) return;
			_ending = true;
			SetState(Phase.Leaving);

			why = string.IsNullOrEmpty(why) ? "Left" : why;
			// An empty reason becomes "Left". A runner that is still going is stopped with that
			// reason before the transport is torn down.
			if (_runner != null && !_runner.Over) _runner.Stop(why);

			// A player's own leave prefers the reason the session already gave. LastError is
			// written only when the session ended itself, so a plain Leave leaves no error to
			// show.
			string message = bySession ? why : (_endedBySession ?? why);
			if (bySession) { LastError = message; Debug.Log("[net] session ended: " + message); }

			TearDown();
			SetState(Phase.Off);
			// Ended fires after State is already Off, so handlers may start a new session.
			try { Ended?.Invoke(message); }
			catch (Exception ex) { Debug.LogException(ex); }
		}

		void TearDown()
		{
			// Set here as well, because FailBegin reaches TearDown without End.
			_ending = true;
			NetSim.Forget(_pipe);
			// The network manager is handed to the reaper, which keeps it for as long as the
			// pipe still wants to linger.
			float linger = _ngo != null ? (float)_ngo.LingerSeconds : 0f;
			_ngo?.Dispose();
			if (_manager != null) NgoReaper.Reap(_manager, linger, 6f);
			_manager = null;
			_transport = null;
			_ngo = null;
			_pipe = null;
			JoinCode = null;

			// A newer session that has already claimed Instance keeps it.
			if (Instance == this) Instance = null;
			Destroy(gameObject);
		}

		static void SetState(Phase phase)
		{
			// Setting the phase it already has raises no event.
			if (State == phase) return;
			State = phase;
			try { Changed?.Invoke(phase); }
			catch (Exception ex) { Debug.LogException(ex); }
		}
	}
}
