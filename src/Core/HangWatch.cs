using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Core {
    // Where a hang is.
    //
    // It watches from outside the main thread: every frame beats, and when no
    // beat comes for StuckFor seconds the watch names the step of the player
    // loop the main thread was in. Outside a dedicated server it then aborts
    // the main thread, so whatever it was doing raises an exception that shows
    // where.
    public sealed class HangWatch : MonoBehaviour {
        /// <summary>
        /// Seconds without a beat before the hang is reported.
        /// </summary>
        public const float StuckFor = 3f;

        private static Thread _main;
        private static string _file;
        // Volatile because it is written on the main thread and read here.
        private static volatile int _beat;
        private static volatile bool _away;
        private static volatile bool _fired;
        private static volatile bool _loading;
        /// <summary>
        /// Set once a stall reaches 0.4 s, well before StuckFor. StalledAt is a Stopwatch
        /// timestamp, not DateTime ticks.
        /// </summary>
        public static volatile string Stalled;
        public static long StalledAt;
        private static volatile bool _quitting;

        // Which part of the frame is running right now, written on the main
        // thread and read here, and says where a frame stopped.
        public static volatile string Stage = "";
        public static volatile string Doing = "";
        public static volatile string Done = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin() {
            // Runs on the main thread, so this is the thread that gets aborted later.
            _main = Thread.CurrentThread;
            _file = Path.Combine(Application.persistentDataPath, "hang.txt");
            // The engine's own teardown is not a hang, so the watch stops once
            // the application quits.
            Application.quitting += () => _quitting = true;
            // This runs after FrameBudget's SubsystemRegistration hook, so its Initialization
            // system gets a stage of its own as well.
            Stages();
            var go = new GameObject("Hang Watch") {
                hideFlags = HideFlags.HideAndDontSave
            };
            DontDestroyOnLoad(go);
            go.AddComponent<HangWatch>();
            // A background thread never keeps the process alive. Above-normal priority helps it
            // get time while the main thread is busy.
            var thread = new Thread(Watch) {
                IsBackground = true,
                Name = "Hang Watch",
                Priority = System.Threading.ThreadPriority.AboveNormal
            };
            thread.Start();
        }

        // One step per system of the player loop, each preceded by one that
        // names it and marks it in FrameParts.
        private static void Stages() {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            if (loop.subSystemList == null) return;
            for (int i = 0; i < loop.subSystemList.Length; i++) {
                PlayerLoopSystem group = loop.subSystemList[i];
                var nested = new System.Collections.Generic.List<PlayerLoopSystem>();
                string prefix = group.type != null ? group.type.Name : "?";
                // If nothing was added to FrameParts before, the first system named here is index
                // 0, and its Mark closes the frame.
                foreach (PlayerLoopSystem sub in group.subSystemList ?? new PlayerLoopSystem[0]) {
                    string name = prefix + "." + (sub.type != null ? sub.type.Name : "?");
                    var part = FrameParts.Add(name);
                    nested.Add(new PlayerLoopSystem {
                        type = typeof(HangWatch),
                        updateDelegate = () => { Stage = name; FrameParts.Mark(part); }
                    });
                    nested.Add(sub);
                }
                group.subSystemList = nested.ToArray();
                loop.subSystemList[i] = group;
            }
            PlayerLoop.SetPlayerLoop(loop);
        }

        private void Update() {
            // No progress is expected while the game is loading, so loading is
            // announced rather than read from other state.
            bool loading = Environment.BuildTimes.Loading ||
                           UI.Pixel.LoadingScreen.IsUp;
            _loading = loading;
            // Only a change in the beat matters, never its count, so wrapping around is harmless.
            _beat++;
        }

        private void LateUpdate() {
            _beat++;
        }

        private void OnApplicationFocus(bool focus) {
            // Without runInBackground an unfocused player stops its frames, which is not a hang.
            _away = !focus && !Application.runInBackground;
            _beat++;
        }

        private void OnApplicationPause(bool paused) {
            _away = paused;
            _beat++;
        }

        private static void Watch() {
            int lastBeat = _beat;
            var since = Stopwatch.StartNew();
            var spoken = false;
            while (true) {
                // Polling every 200 ms means a hang is reported between 3.0 and about 3.2 s.
                Thread.Sleep(200);
                if (_quitting) return;
                if (_beat != lastBeat || _away || _loading ||
                    Stage == "EarlyUpdate.UpdatePreloading") {
                    // Preloading a scene is a load too.
                    lastBeat = _beat;
                    since.Restart();
                    spoken = false;
                    continue;
                }
                // Stalled is published once per stall, and the flag is cleared again by the next
                // beat.
                if (!spoken && since.Elapsed.TotalSeconds >= 0.4) {
                    spoken = true;
                    string doing = Doing;
                    string done = Done;
                    StalledAt = Stopwatch.GetTimestamp();
                    Stalled = Stage +
                              (string.IsNullOrEmpty(doing) ? "" : $", doing {doing}") +
                              (string.IsNullOrEmpty(done) ? "" : $", after {done}");
                }
                // _fired is never reset, so only the first hang of the process is reported and
                // aborted.
                if (_fired || since.Elapsed.TotalSeconds < StuckFor) continue;
                _fired = true;
                bool abort = !Headless.Active;
                string log = $"[Hang] {DateTime.Now:HH:mm:ss} the main thread has ended no frame for " +
                             $"{since.Elapsed.TotalSeconds:0.0} s - in {Stage}" +
                             (string.IsNullOrEmpty(Doing) ? "" : $", doing {Doing}") +
                             (string.IsNullOrEmpty(Done) ? "" : $", after {Done}") +
                             $"; {(abort ? "aborting it, so an exception below shows where" : "(not aborted)")}";
                // A failed file write is ignored so that the error log below still happens.
                try { File.AppendAllText(_file, log + System.Environment.NewLine); } catch (Exception) { }
                Debug.LogError(log);
                // A dedicated server only logs, and nothing is aborted once quitting has begun.
                if (!abort || _quitting) continue;
                try {
                    // Where the runtime refuses to abort a thread, the failure is logged instead.
                    _main.Abort();
                }
                catch (Exception e) {
                    Debug.LogError("[Hang] could not abort the main thread: " + e.Message);
                }
            }
        }
    }
}
