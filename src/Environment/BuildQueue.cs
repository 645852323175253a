using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using Core;
using Net.Admin;
using Player;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    // One queue for the building work a chunk asks for. Work asks here and is done over frames
    // within a budget: a few milliseconds a frame in play, more while rushing and in the editor.
    // Jobs are taken by rank, then nearest the player first, and what is near the player may go
    // on past the budget. Work that can run off the main thread goes through Apart.
    internal static class BuildQueue
    {
        // One thing wanting the time, with what it is about. Whoever asks can say where the piece
        // is, so that within its rank what is away from the player comes later.
        private sealed class Job
        {
            public Object owner;
            public Action work;
            public int rank;
            public Func<bool> ready;
            public Vector2? spot;
            public float away;
            /// <summary>
            /// The pass the job was asked during. Passes are numbered from 1, so 0 lets any pass
            /// take the job.
            /// </summary>
            public int pass;
        }

        /// <summary>
        /// Apart work sent out whose main-thread part has not run yet. It goes up when the work is
        /// sent and down only when that part runs.
        /// </summary>
        private static int _away;

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                using (BuildTimes.Time("Build queue")) Tick();
            }
        }

        private static readonly List<Job> Waiting = new();

        /// <summary>
        /// Compares by reference, not with Unity's ==. A destroyed owner still finds and removes
        /// its own count this way.
        /// </summary>
        private sealed class Same : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        private static bool _hooked;
        private static bool _near;

        // How much is waiting per owner, kept alongside the list.
        private static readonly Dictionary<Object, int> WaitingBy = new(new Same());
        /// <summary>
        /// Main-thread parts of worker jobs. Only Tick and NearNow run them.
        /// </summary>
        private static readonly ConcurrentQueue<Action> Landed = new();
        private static readonly Stopwatch Clock = new();
        private static bool _loadHooked;
        private static Runner _runner;
        /// <summary>
        /// Refreshed only by Sorted. Jobs asked between sorts are measured from the last focus.
        /// </summary>
        private static Vector2 _focus;
        private static int _pass;
        private static double _budget;
        private static bool _nearPass;
        /// <summary>
        /// What Room reports to a near job, which runs whatever the budget.
        /// </summary>
        private const double NearRoom = 5;
        private const double EditorBudget = 24;
        private const double GameBudget = 4;
        /// <summary>
        /// Compared squared: 18 * 18 = 324.
        /// </summary>
        private const float NearFirst = 18;

        // The budget of a tick while rushing, and what the gate questions can spend between
        // them in one frame.
        private const double RushBudget = 20;
        private const double RushShare = 16;
        private static readonly Stopwatch Shared = new();
        /// <summary>
        /// Starts at -1, so the first read in any frame, the very first included, restarts the
        /// shared clock.
        /// </summary>
        private static int _sharedFrame = -1;

        public static bool Running { get; private set; }

        /// How much of the frame the call in hand has to itself still. Ample on its own; inside
        /// NearNow it is NearRoom, held back for the next thing.
        public static double Room
        {
            get
            {
                if (!Running) return 0;
                // With a budget of 4 and 2.5 ms gone, this gives 1.5. Past the budget it gives 0,
                // never less.
                return _nearPass ? NearRoom : Math.Max(0, _budget - Clock.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Counts landed parts not yet run, which Left does not.
        /// </summary>
        public static bool Busy => Waiting.Count > 0 || _away > 0 || !Landed.IsEmpty;

        // How much is still here: left to grind out, or off on a worker thread right now.
        public static int Left => Waiting.Count + _away;

        public static bool Rush { get; set; }

        /// True while rushing or while the loading screen is up.
        public static bool Covered => Rush || (Application.isPlaying && LoadingScreen.IsUp);

        /// Whether the gate questions still have room this frame: the first to ask in a frame
        /// starts the shared clock, and they spend RushShare between them.
        public static bool RushRoom
        {
            get
            {
                // The first to ask in a frame always gets true. Later askers get true until 16 ms
                // have gone on the shared clock.
                if (_sharedFrame != UnityEngine.Time.frameCount)
                {
                    _sharedFrame = UnityEngine.Time.frameCount;
                    Shared.Restart();
                    return true;
                }
                return Shared.Elapsed.TotalMilliseconds < RushShare;
            }
        }

        /// <summary>
        /// Worker jobs running now. Workers decrement it, so it changes only through Interlocked.
        /// </summary>
        private static int _out;
        private static readonly ConcurrentQueue<Action> Pending = new();

        // Work off the main thread, at most one fewer than the cores this machine has.
        private static readonly int Most = Math.Max(1, System.Environment.ProcessorCount - 1);

        /// <summary>
        /// The latest Apart decides this for every job sent from then on, including those a worker
        /// pumps.
        /// </summary>
        private static volatile bool _wide = true;

        /// <summary>
        /// There is at most one job per owner and rank. Asking again replaces its work, condition
        /// and spot.
        /// </summary>
        public static void Ask(Object owner, int rank, Action work,
            Func<bool> ready = null, Vector2? at = null)
        {
            // Asked from inside a job that is running, with nothing to wait for: done at once.
            if (Running && ready == null)
            {
                // Runs inside the running job, so anything thrown here ends that job and is logged
                // by its Done.
                work();
                return;
            }

            foreach (var job in Waiting)
            {
                if (job.owner != owner || job.rank != rank) continue;

                // The job keeps its place, its pass stamp and its count.
                job.work = work;
                job.ready = ready;
                job.spot = at;
                job.away = Away(job);
                return;
            }

            // Asked from inside a pass in play: left for the next pass.
            bool underway = Running && Application.isPlaying && !Rush;
            // Stamped jobs are skipped by the pass underway even though they are appended after
            // it. Outside play or while rushing, the same pass may take them.
            var fresh = new Job
            {
                owner = owner, work = work, rank = rank, ready = ready, spot = at,
                pass = underway ? _pass : 0
            };
            fresh.away = Away(fresh);

            Waiting.Add(fresh);
            Counted(owner, +1);
            Hook();
        }

        private static void Counted(Object owner, int by)
        {
            // Only a true null is skipped. A destroyed owner is still counted and uncounted.
            if (ReferenceEquals(owner, null)) return;
            WaitingBy.TryGetValue(owner, out int n);
            n += by;
            // Removing the entry at zero keeps ContainsKey meaning "at least one waiting".
            if (n > 0) WaitingBy[owner] = n;
            else WaitingBy.Remove(owner);
        }

        /// Anything of this owner still waiting to be built.
        public static bool Waits(Object owner)
        {
            // A null or destroyed owner is not looked up in the count. The list is scanned with
            // Unity's == instead.
            if (owner != null) return WaitingBy.ContainsKey(owner);
            foreach (var job in Waiting) if (job.owner == owner) return true;
            return false;
        }

        /// <summary>
        /// Runs a piece of work on a worker thread while the builds keep the frame, then runs
        /// the last part on the main thread with what it made or how it failed.
        /// </summary>
        public static void Apart<T>(Func<T> work, Action<T, Exception> then) where T : class
        {
            // Raised before queueing, so Busy is true at once.
            _away++;
            Hook();

            // Spread over the cores outside play or while the loading screen is up; otherwise
            // handed to Core.Work.
            bool wide = !Application.isPlaying || LoadingScreen.IsUp;
            _wide = wide;

            Pending.Enqueue(() =>
            {
                // T is a class, so null means nothing was made.
                T made = null;
                Exception failed = null;
                try { made = work(); }
                catch (Exception e) { failed = e; }

                // Then always runs on the main thread, never on the worker.
                Landed.Enqueue(() =>
                {
                    _away--;
                    // Warns once for each exception type, site and first Environment frame. Then
                    // still receives the failure.
                    if (failed != null && Warned.Add(
                            failed.GetType().Name + failed.TargetSite + FirstOurs(failed)))
                        Debug.LogWarning("[Build Queue] drawn here instead of on a thread: " + failed);
                    then(made, failed);
                });
            });
            // With every slot taken, the job stays in Pending until a finishing worker pumps
            // again.
            Pump();
        }

        private static void Pump()
        {
            while (!Pending.IsEmpty)
            {
                int seen = _out;
                // At most Most jobs run at a time. On an 8-core machine that is 7.
                if (seen >= Most) return;
                // Reserves a slot only if no other thread moved the count first. Otherwise it
                // reads again.
                if (System.Threading.Interlocked.CompareExchange(ref _out, seen + 1, seen) != seen)
                    continue;
                if (!Pending.TryDequeue(out var job))
                {
                    // Another pump emptied the queue in between, so the slot is handed back.
                    System.Threading.Interlocked.Decrement(ref _out);
                    continue;
                }

                Action work = () =>
                {
                    try { job(); }
                    finally { System.Threading.Interlocked.Decrement(ref _out); Pump(); }
                };
                if (_wide) System.Threading.Tasks.Task.Run(work);
                else Core.Work.Run("BuildQueue.Job", work, false);
            }
        }

        /// A worker's failure, warned about once on the main thread.
        public static void Failed(Exception failed)
        {
            // Goes through Landed, so the warning and Warned are only touched on the main thread.
            Landed.Enqueue(() =>
            {
                if (Warned.Add(failed.GetType().Name + failed.TargetSite + FirstOurs(failed)))
                    Debug.LogWarning("[Build Queue] done here instead of on a thread: " + failed);
            });
        }

        private static readonly HashSet<string> Warned = new();

        private static string FirstOurs(Exception e)
        {
            // The first stack line inside Environment, or empty when there is none or no trace.
            foreach (var line in (e.StackTrace ?? "").Split('\n'))
                if (line.Contains("Environment.")) return line.Trim();
            return "";
        }

        // Jobs whose owner has been destroyed.
        private static readonly Predicate<Job> Gone = job =>
        {
            // Unity's == also treats a destroyed owner as null.
            if (ReferenceEquals(job.owner, null) || job.owner != null) return false;
            Counted(job.owner, -1);
            return true;
        };

        private static readonly IComparer<Job> Order = Comparer<Job>.Create((a, b) =>
        {
            // Lowest rank first; nearest first within a rank.
            if (a.rank != b.rank) return a.rank.CompareTo(b.rank);
            // Jobs with no spot and no live component owner weigh float.MaxValue and come last in
            // their rank.
            return a.away.CompareTo(b.away);
        });

        private static void Sorted()
        {
            // Jobs whose owner is gone are dropped first.
            Waiting.RemoveAll(Gone);
            _focus = Focus();
            for (int i = 0; i < Waiting.Count; i++)
                Waiting[i].away = Away(Waiting[i]);
            // List.Sort is not stable, so equally distant jobs may swap places.
            if (Waiting.Count > 1) Waiting.Sort(Order);
        }

        // The player, else the pinned view, else the camera, else the origin.
        private static Vector2 Focus()
        {
            // Outside play every distance is from the origin.
            if (!Application.isPlaying) return default;
            var player = PlayerMovement.Local;
            if (player != null) return player.transform.position;
            var pinned = ViewLod.Pinned;
            if (pinned.HasValue) return pinned.Value.center;
            var cam = Camera.main;
            // The cast drops z.
            return cam ? (Vector2)cam.transform.position : default;
        }

        // Squared distance from the focus to where the job is, or else to its owner.
        private static float Away(Job job) => job.spot.HasValue
            ? (job.spot.Value - _focus).sqrMagnitude
            : job.owner is Component comp && comp != null ? ((Vector2)comp.transform.position - _focus).sqrMagnitude : float.MaxValue;

        /// <summary>
        /// Outside play no runner is made.
        /// </summary>
        private static void Hook()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            // Also true once the host is destroyed, so a new one is made then.
            if (_runner == null)
            {
                var host = new GameObject("Build Queue") { hideFlags = HideFlags.HideAndDontSave };

                UnityEngine.Object.DontDestroyOnLoad(host);
                _runner = host.AddComponent<Runner>();
                // The first tick drains what is near at once.
                _near = true;

                // The scene handler is attached once, however often the runner is remade.
                if (!_loadHooked)
                {
                    _loadHooked = true;
                    // A half-built world is typically what's waiting at a scene switch.
                    SceneManager.sceneLoaded += (_, _) =>
                    {
                        if (Application.isPlaying && Waiting.Count > 0) NearNow();
                    };
                }
            }
        }

        private static void Tick()
        {
            // When play has stopped, the host destroys itself on its own tick.
            if (!Application.isPlaying && _runner != null)
            {
                UnityEngine.Object.DestroyImmediate(_runner.gameObject);
                _runner = null;
            }
            Clock.Restart();

            // 20 ms rushing, 4 ms in play, 24 ms in the editor.
            double gate = Application.isPlaying
                ? Rush ? RushBudget : GameBudget
                : EditorBudget;
            if (Application.isPlaying && !Rush) gate = FrameBudget.Spend(gate, 1);
            bool moved = false;

            // The budget is checked before dequeuing, so nothing taken off the queue is dropped.
            while (Clock.Elapsed.TotalMilliseconds < gate && Landed.TryDequeue(out var landed))
            {
                moved = true;
                Done(landed);
            }

            // Sorted after the landed parts run, since they may Ask.
            Sorted();

            moved |= Started(gate, false);

            // _near is true here only right after Hook made a runner.
            if (_near && Application.isPlaying)
            {
                NearNow();
            }
        }

        // Runs what is near the player, and whatever lands from the workers, until nothing
        // moves any more, all in one go.
        internal static void NearNow()
        {
            _near = true;
            double from = BuildTimes.Now;
            int before = Left;
            Sorted();
            // Bounded at 20000 rounds, so a job that never becomes ready cannot hold the frame
            // forever.
            for (int step = 0; step < 20000; step++)
            {
                bool moved = false;
                while (Landed.TryDequeue(out var landed))
                {
                    moved = true;
                    Done(landed);
                }

                // Near only.
                moved |= Started(0, true);

                // A near job that is not ready with no workers out ends the loop as well.
                if (!moved && _away == 0) break;

                // Waits on the workers.
                if (!moved) System.Threading.Thread.Sleep(1);
            }

            _near = false;
            // Only said when it took a millisecond or more.
            double spent = BuildTimes.Now - from;
            if (spent >= 1) BuildTimes.Took(
                $"BuildQueue.NearNow ({before - Left} of {before} builds done here)", spent);
        }

        // Runs waiting jobs in order until the budget is spent; near ones go on past it.
        private static bool Started(double budget, bool nearOnly)
        {
            const float near = NearFirst * NearFirst;
            bool any = false;

            // A fresh number each call, so jobs stamped with the previous pass are now eligible.
            int pass = ++_pass;

            _budget = budget;

            for (int i = 0; i < Waiting.Count; i++)
            {
                Job job = Waiting[i];
                // Asked during this very pass: left for the next one.
                if (job.pass == pass) continue;
                // Only during NearNow or the first tick after Hook does nearness count.
                bool nearBy = _near && job.away < near;
                // Once the budget's spent, only what's near goes on.
                if (!nearOnly && Clock.Elapsed.TotalMilliseconds >= budget && !nearBy) break;
                // A near-only pass passes over the rest.
                if (nearOnly && !nearBy) continue;
                // Not ready yet: stays where it is.
                if (job.ready != null && !job.ready()) continue;

                // Removed before running. Asking again for the same owner and rank from inside the
                // work adds a new job instead of editing this one.
                Waiting.RemoveAt(i--);
                Counted(job.owner, -1);
                any = true;
                Running = true;
                _nearPass = nearBy;
                // Running lets Ask run ready-less work inline, and lets Room report.
                try { Done(job.work); } finally { Running = false; }
            }
            return any;
        }

        private static void Done(Action work)
        {
            // A throwing job is logged and the queue goes on.
            try { work(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
