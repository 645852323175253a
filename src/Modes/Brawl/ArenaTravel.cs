using System;
using System.Collections;
using System.IO;
using Core;
using Net.Session;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl {

    /// <summary>
    /// How the session moves on from one map to the next: a dedicated host restarts on it, a
    /// listen host leaves and hosts again on it, and a client follows the host back in.
    /// </summary>
    public sealed class ArenaTravel : MonoBehaviour {
        /// <summary>
        /// What the host wrote into its data folder before it restarted, for the process that comes
        /// up in its place.
        /// </summary>
        public const string NextMapFile = "nextmap";

        /// <summary>
        /// How long the restart is followed: one that does not come is not waited for any longer.
        /// </summary>
        private const float FollowFor = 180f;

        /// <summary>
        /// Spacing the client's tries at the host's listener.
        /// </summary>
        private const float TryEvery = 4f;

        /// <summary>
        /// The runner lives across scene loads, so the travel outlasts the session's scene.
        /// </summary>
        private static ArenaTravel _runner;
        private static Coroutine _going;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            _runner = null;
            _going = null;
        }

        private static ArenaTravel Runner() {
            if (_runner != null) {
                return _runner;
            }

            var go = new GameObject("Arena Travel");
            DontDestroyOnLoad(go);
            return _runner = go.AddComponent<ArenaTravel>();
        }

        /// <summary>
        /// Only one travel runs; a new one stops the last.
        /// </summary>
        private static void Start(IEnumerator routine) {
            if (_going != null && _runner != null) {
                _runner.StopCoroutine(_going);
            }

            _going = Runner().StartCoroutine(routine);
        }

        /// <summary>
        /// The session's data folder, where the next map is left between processes.
        /// </summary>
        private static string DataFolder =>
            SessionSetup.DataFolder(Application.persistentDataPath, ModeArgs.Current,
                ModeFlow.Kind == FlowKind.Dedicated);

        /// <summary>
        /// Moves the session to the next map: a dedicated host leaves it in its data folder and
        /// restarts, a listen host leaves the session and hosts again on it.
        /// </summary>
        public static void Go(ArenaMap next) {
            if (next == null) {
                return;
            }

            var why = "Next map: " + next.Title;
            // The map is written before the restart, so the process that comes up in its place
            // knows the map. If it cannot be written, the host stays on the current map.
            if (ModeFlow.Kind == FlowKind.Dedicated) {
                try {
                    Directory.CreateDirectory(DataFolder);
                    File.WriteAllText(Path.Combine(DataFolder, NextMapFile), next.Id);
                }
                catch (Exception e) {
                    Debug.LogWarning("[ArenaTravel] could not write the next map, staying: " + e.Message);
                    return;
                }

                Debug.Log("[ArenaTravel] restarting on " + next.Id);
                ModeFlow.Shutdown(3, why);
                return;
            }

            // Clients move through Follow instead.
            if (ModeFlow.Kind != FlowKind.Host) {
                return;
            }

            // These are read before Leave, so the new host starts with the same settings.
            var mode = GameModes.Current;
            var relay = ModeFlow.HostRelay;
            var port = ModeFlow.HostPort;
            var players = ModeFlow.HostMaxPlayers;
            ModeArgs.Current.Extra["map"] = next.Id;

            ModeFlow.Leave(why);
            Start(Rehost(mode, relay, port, players));
        }

        private static IEnumerator Rehost(GameMode mode, bool relay, ushort port, int players) {
            // The new host is only started once the old session is fully down and the main menu is
            // up with no loading screen.
            while (ModeFlow.Running || !MainMenu.IsUp || LoadingScreen.IsUp) {
                yield return null;
            }

            if (!ModeFlow.BeginHost(mode, relay, port, players)) {
                LoadingScreen.Notice(ModeFlow.LastError);
            }

            _going = null;
        }

        /// <summary>
        /// What the host called for, left by the process that asked, and taken rather than read, so
        /// one left behind by a launch that never came back is not followed twice.
        /// </summary>
        public static ArenaMap NextMap() {
            // The file is deleted once read, so it is used once. An id no mod or built-in map has
            // gives null.
            try {
                var file = Path.Combine(DataFolder, NextMapFile);
                if (!File.Exists(file)) {
                    return null;
                }

                var id = File.ReadAllText(file).Trim();
                File.Delete(file);
                return ArenaMap.Find(id);
            }
            catch (Exception e) {
                Debug.LogWarning("[ArenaTravel] could not read the next map: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A client joins the host again on the same address once its session is down; one joined
        /// through the relay does not follow.
        /// </summary>
        public static void Follow(ArenaMap next) {
            var request = ModeFlow.JoinedWith;
            // Only a direct address is joined again.
            if (request.Relay) {
                return;
            }

            Start(Rejoin(request, next));
        }

        private static IEnumerator Rejoin(Net.ConnectRequest request, ArenaMap next) {
            // One deadline covers both the wait for the session to end and every try to join.
            var until = Time.unscaledTime + FollowFor;

            var card = new LoadingCard { Plain = true, Title = Loc.T("Next map"), Sub = Loc.T(next.Title) };
            while (ModeFlow.Running && Time.unscaledTime < until) {
                // Until this session is down.
                yield return null;
            }

            while (Time.unscaledTime < until) {
                while ((!MainMenu.IsUp || ModeFlow.Running) && Time.unscaledTime < until) {
                    yield return null;
                }

                LoadingScreen.Show(card);

                // Each try waits 4 s after the menu comes back.
                var pause = Time.unscaledTime + TryEvery;
                while (Time.unscaledTime < pause) {
                    yield return null;
                }

                // A failed start, or a session that ends before play, leads to another try while
                // time is left.
                if (ModeFlow.BeginClient(request)) {
                    while (ModeFlow.Running && ModeFlow.Stage != FlowStage.Playing) {
                        yield return null;
                    }

                    if (ModeFlow.Stage == FlowStage.Playing) {
                        break;
                    }
                }
            }

            // After the deadline, the loading screen is hidden if no session came up.
            if (!ModeFlow.Running && LoadingScreen.IsUp) {
                LoadingScreen.Hide();
            }

            _going = null;
        }
    }
}
