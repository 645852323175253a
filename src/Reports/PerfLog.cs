/*
 * Measures how the game runs while the active scene is "MainGame" and keeps the results as
 * gzip-compressed JSON pieces under persistentDataPath/PerfLog. Feed, called through Frame, adds
 * each frame to shared static totals. Every ten seconds Row turns those totals into one JSON row.
 * Slow frames become hitch entries through Hitch, and large managed-heap growth becomes memory
 * notes through Memory and Jump. End wraps the rows, hitches and notes with machine and settings
 * data and writes one piece to disk, either at 120 seconds or when measuring stops; SendAll later
 * posts the stored pieces oldest first. Start must run before any frame is added, because it
 * creates the profiler recorders that Feed and Row read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UI.Pixel;
using Debug = UnityEngine.Debug;

namespace Reports
{
    /// Tells us what the game feels like on computers we don't own. It's on by default.
    /// A piece of run is written to the player's disk every couple of minutes.
    /// `-bench` and `-record` fix the time step, so their pieces would be nothing but
    /// measurements of a harness.
    public static class PerfLog
    {
        /// <summary>
        /// PlayerPrefs key for the player's choice, where 1 means on and 0 off; Begin reads it with
        /// a default of 1, so a player who never chose is on.
        /// </summary>
        public const string Pref = "Setting.SharePerf";
        /// <summary>
        /// Written as the first field of every piece, ahead of all the other data.
        /// </summary>
        public const int Format = 1;
        /// <summary>
        /// _on is the player's setting; _wanted is set only when Begin passes its checks, and it is
        /// cleared for the rest of the process if Feed throws.
        /// </summary>
        private static bool _on = true;
        private static bool _wanted;

        // What a run keeps about itself. A row is one line of a graph: how fast it
        // was, how often it stuttered, where the time went.
        private const float RowSeconds = 10f;
        // The most a run can lose when the game dies under it.
        private const float PieceSeconds = 120f;
        /// <summary>
        /// A frame counts as a hitch at 50 ms or more, since the test is ms &gt;= HitchMs.
        /// </summary>
        private const double HitchMs = 50d;

        // 400 buckets of half a millisecond is 200 ms, past anything a playable
        // frame time looks like.
        private const int Buckets = 400;
        /// <summary>
        /// Caps the hitch entries written into one piece; _hitches still counts every hitch for the
        /// row.
        /// </summary>
        private const int MostHitches = 60;
        /// <summary>
        /// The bucket index is ms / 0.5 truncated, so a 16.7 ms frame lands in bucket 33, and
        /// anything at 199.5 ms or more is clamped into bucket 399.
        /// </summary>
        private const float BucketMs = 0.5f;

        private static string _folder;
        private static PerfLogRunner _runner;
        /// <summary>
        /// Rises with each piece End builds and is never reset, so pieces from one session are
        /// numbered 0, 1, 2 and so on.
        /// </summary>
        private static int _pieceIndex;
        /// <summary>
        /// The first 12 hex characters of a fresh GUID, shared by every piece this process writes;
        /// its first six also go into each file name.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 12);

        /// Set once a piece has been written to disk.
        internal static volatile bool Fresh;

        /// <summary>
        /// _rowTime goes back to zero with every row, _pieceTime only in Start, and _clock never,
        /// so _clock is the "t" stamp shared by rows, hitches and memory notes.
        /// </summary>
        private static float _rowTime, _pieceTime;
        /// <summary>
        /// _timed and _gpuTimed count only the frames that carried CPU or GPU timings, so those
        /// averages divide by them rather than by _frames.
        /// </summary>
        private static int _frames, _hitches, _timed, _gpuTimed;
        private static float _worst, _clock;
        /// <summary>
        /// The gen-0 collection count seen on the previous frame; a change marks a hitch frame as
        /// having collected.
        /// </summary>
        private static int _gcLast;
        private static int[] _histogram = new int[Buckets];
        private static double _sum, _cpu, _gpu, _render, _wait;
        /// <summary>
        /// The gen-0 count when the row began, so a row's "gc" is the number of collections during
        /// that row.
        /// </summary>
        private static int _gcFrom = -1;
        /// <summary>
        /// -1 means no baseline yet: the next frame only records the heap size and adds nothing to
        /// _alloc.
        /// </summary>
        private static long _heapLast = -1;
        /// <summary>
        /// Only growth between two frames is added; a drop caused by a collection adds nothing.
        /// </summary>
        private static double _alloc;

        /// <summary>
        /// Per-part sums over _partFrames, sized to FrameParts.Last the first time it is seen.
        /// </summary>
        private static double[] _parts = new double[0];
        /// <summary>
        /// _partsSeen is the FrameParts.Frames value already added, so each frame's parts are
        /// counted once.
        /// </summary>
        private static int _partsSeen, _partFrames;

        /// <summary>
        /// Feed compares the active scene to this one on every frame and checks the name again only
        /// when it changes.
        /// </summary>
        private static Scene _scene = default;
        /// <summary>
        /// The number of frames still to skip after a pause or load; set to 2 every time measuring
        /// is held back.
        /// </summary>
        private static int _settle;

        /// <summary>
        /// Counts frames on which garbage sampling was on. It is raised one frame after the flag
        /// was set, and it is the divisor for the row's "garbage" figures.
        /// </summary>
        private static int _garbageFrames;
        private static int _garbageTick;
        private static bool _inGame, _sceneSeen;
        /// <summary>
        /// Entries already in Rows and Hitches; at zero the next entry opens without a leading
        /// comma.
        /// </summary>
        private static int _rowCount, _hitchCount;
        private static float _pieceStarted;

        // The rows are built as text the moment they are taken.
        private static readonly StringBuilder Rows = new StringBuilder(4096 * 16);
        // A hitch is saved about the instant it stops being one.
        private static readonly StringBuilder Hitches = new StringBuilder(8192);

        /// <summary>
        /// Heap size that growth is measured from. It is -1 until the first reading, drops to any
        /// lower reading, and moves up to the new size after each jump.
        /// </summary>
        private static long _jumpFrom = -1;
        /// <summary>
        /// Starts far in the past, so the 30-second spacing in Memory never blocks the first jump.
        /// </summary>
        private static float _jumpTaken = -1000f;

        /// <summary>
        /// Each entry holds a JSON key, a profiler category, a counter name and a scale. Row
        /// averages the samples per frame and then multiplies by the scale, so 150000 triangles a
        /// frame is written as "tris": 150 and a byte count becomes megabytes.
        /// </summary>
        private static readonly (string, ProfilerCategory, string, double)[] CounterList =
        {
            ("setpass", ProfilerCategory.Render, "SetPass Calls Count", 1),
            ("tris", ProfilerCategory.Render, "Triangles Count", 0.001),
            ("memMB", ProfilerCategory.Memory, "Total Used Memory", 1.0 / (1024 * 1024)),
            ("gcMB", ProfilerCategory.Memory, "GC Used Memory", 1.0 / (1024 * 1024)),
        };
        /// <summary>
        /// Indexed like CounterList and _counters, and zeroed by Clear at the start of each row.
        /// </summary>
        private static readonly double[] CounterSums = new double[CounterList.Length];
        /// <summary>
        /// Memory notes are gathered whenever logging is wanted and on, even outside a game. They
        /// are kept across pieces that have no rows.
        /// </summary>
        private static readonly StringBuilder Jumps = new StringBuilder(4096);
        /// <summary>
        /// _deepWanted is set after a jump of a gigabyte or more and held until the game pauses or
        /// a screen is up. _deepTaken limits the deep note to one per process.
        /// </summary>
        private static bool _deepWanted, _deepTaken;
        /// <summary>
        /// Heap growth of 256 MB over the baseline makes a jump; growth of 1 GB or more also asks
        /// for the deep note.
        /// </summary>
        private const long JumpBytes = 268435456;
        private const long DeepBytes = 1073741824;
        /// <summary>
        /// _jumpsThisRun caps regular jumps at six per process and is never reset; Jump separately
        /// caps the notes in one piece at seven, so the deep note still fits.
        /// </summary>
        private const int MostJumps = 6;
        private static int _jumpsThisRun, _jumpCount;
        private static float _jumpLooked;

        /// <summary>
        /// Setting this saves it at once. Turning it off ends the current piece on the next frame,
        /// and SendAll stops before its next file.
        /// </summary>
        public static bool On
        {
            get { return _on; }
            set
            {
                _on = value;
                PlayerPrefs.SetInt(Pref, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Created on first use and cached; CreateDirectory does nothing when the folder already
        /// exists.
        /// </summary>
        private static string Folder
        {
            get
            {
                if (_folder != null) return _folder;
                _folder = Path.Combine(Application.persistentDataPath, "PerfLog");
                Directory.CreateDirectory(_folder);
                return _folder;
            }
        }

        /// <summary>
        /// Runs once, after the first scene has loaded. When it returns early, _wanted stays false
        /// and no runner exists, so nothing is ever measured.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Not under a test of the game: a benchmark's frames are a harness, and
            // would be mistaken for a player's machine.
            if (Application.isEditor || Core.Headless.Active
                || Array.IndexOf(System.Environment.GetCommandLineArgs(), "-record") >= 0
                || Array.IndexOf(System.Environment.GetCommandLineArgs(), "-bench") >= 0) return;
            _on = PlayerPrefs.GetInt(Pref, 1) == 1;
            _wanted = true;
            // HideAndDontSave together with DontDestroyOnLoad keeps the runner out of the
            // hierarchy and alive through scene loads.
            var go = new GameObject("PerfLog") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<PerfLogRunner>();
        }

        /// <summary>
        /// An exception switches logging off for good: _wanted is never set again, and frame-part
        /// timing and build tallying are turned off with it.
        /// </summary>
        public static void Frame(FrameTiming timing)
        {
            // A player's machine must never learn the log is broken.
            try { Feed(timing); }
            catch (Exception e)
            {
                _wanted = false;
                Core.FrameParts.On = false; Environment.BuildTimes.Tallying = false;
                Debug.LogWarning("[PerfLog] stopped: " + e);
            }
        }

        /// <summary>
        /// Order per frame: check the scene, set the live flags, watch the heap, toggle garbage
        /// sampling, hold back paused frames, start a piece, settle, add the frame, record hitches,
        /// then run the row and piece timers.
        /// </summary>
        private static void Feed(FrameTiming timing)
        {
            var active = SceneManager.GetActiveScene();
            if (!_sceneSeen || active != _scene)
            {
                _sceneSeen = true; _scene = active;
                _inGame = active.name == "MainGame";
            }
            bool live = _wanted && _on && _inGame;
            // Frame-part timing and build tallying follow live on every frame, so they run only
            // while a game is being measured.
            Core.FrameParts.On = live; Environment.BuildTimes.Tallying = live;
            if (_wanted && _on) Memory();
            // The flag is read before it is recomputed, so this counts the previous frame.
            // _garbageTick cycles 1 to 7 and back to 0, so while live one frame in eight is
            // sampled.
            if (Environment.BuildTimes.SamplingGarbage) _garbageFrames++;
            Environment.BuildTimes.SamplingGarbage =
                live && ((_garbageTick = (_garbageTick + 1) & 7) == 0);
            // A paused, unfocused or loading frame is not measured. Only a lost live state ends
            // the piece; a pause keeps it but drops partial tallies and makes the next two frames
            // settle.
            if (!live || Time.timeScale <= 0 || !Application.isFocused
                || LoadingScreen.IsUp || Environment.BuildTimes.Loading)
            {
                if (!live && _measuring) End();
                Environment.BuildTimes.Tally.Clear();
                Environment.BuildTimes.Garbage.Clear(); _garbageFrames = 0;
                // Moving _partsSeen forward means the parts of skipped frames are never added
                // later.
                _partsSeen = Core.FrameParts.Frames; _settle = 2;
                return;
            }
            // The beginning of a piece is the start of a game.
            if (!_measuring) Start();
            float dt = Time.unscaledDeltaTime;
            // Settling frames reset the heap and collection baselines and drop any stall and
            // tallies from the paused stretch, so none of it is charged to the first measured
            // frame.
            if (_settle > 0)
            {
                // The frames the game comes up in belong to loading, not to how the
                // rest of the run feels, and the heap baseline starts over with them.
                _settle--;
                _heapLast = Profiler.GetMonoUsedSizeLong();
                _gcLast = System.GC.CollectionCount(0);
                _partsSeen = Core.FrameParts.Frames;
                Environment.BuildTimes.Tally.Clear();
                Environment.BuildTimes.Garbage.Clear(); _garbageFrames = 0;
                Core.HangWatch.Stalled = null;
                return;
            }
            float ms = dt * 1000f;
            _frames++; _sum += ms; _worst = Mathf.Max(_worst, ms);
            // 200 ms or more clamps into the last bucket, so only _worst keeps the true size of a
            // very long frame.
            _histogram[Mathf.Min(Buckets - 1, (int)(ms / BucketMs))]++;

            // A CPU time of zero means no timing was reported for that frame. GPU times of 1000 ms
            // or more are dropped, which keeps a stray value out of the GPU average.
            if (timing.cpuMainThreadFrameTime > 0) { _timed++; _cpu += timing.cpuMainThreadFrameTime; _render += timing.cpuRenderThreadFrameTime; _wait += timing.cpuMainThreadPresentWaitTime; }
            if (timing.gpuFrameTime > 0 && timing.gpuFrameTime < 1000) { _gpuTimed++; _gpu += timing.gpuFrameTime; }

            long heap = Profiler.GetMonoUsedSizeLong();
            // Only increases are added; for example, 40 MB then 42 MB then 30 MB adds 2 MB.
            if (_heapLast >= 0 && heap > _heapLast) _alloc += heap - _heapLast;
            _heapLast = heap;
            int counters;
            // Adds each valid recorder's latest sample for this frame; Row divides the sums by
            // _frames.
            for (int i = 0; i < _counters.Length; i++) if (_counters[i].Valid) CounterSums[i] += _counters[i].LastValue;

            Parts();
            // Read after this frame, so a hitch is marked as collected when the count moved since
            // the previous frame.
            counters = System.GC.CollectionCount(0);
            // What stood still when this frame started, read while it still stands still.
            var stalled = Core.HangWatch.Stalled;
            if (ms >= HitchMs)
            {
                // The stall is cleared once it has been charged to this hitch, so the next hitch
                // cannot claim it.
                Hitch(ms, counters != _gcLast, stalled);
                Core.HangWatch.Stalled = null;
            }
            else if (stalled != null
                     && Stopwatch.GetTimestamp() - Core.HangWatch.StalledAt > Stopwatch.Frequency * 2)
                // Stood still past the window: the frame is out, and the next one is not
                // this one's to hear about.
                Core.HangWatch.Stalled = null;
            _gcLast = counters;

            // Row runs at 10 seconds and End at 120. On the frame where both fire, Row has already
            // zeroed _rowTime, so End adds no second, short row.
            _rowTime += dt; _pieceTime += dt; _clock += dt;
            if (_rowTime >= RowSeconds) Row();
            if (_pieceTime >= PieceSeconds) End();
        }

        /// <summary>
        /// Adds FrameParts.Last only when its frame counter has moved. A change in the number of
        /// parts replaces _parts with a zeroed array, so earlier sums for that row are dropped.
        /// </summary>
        private static void Parts()
        {
            if (Core.FrameParts.Frames == _partsSeen) return;
            _partsSeen = Core.FrameParts.Frames;
            double[] last = Core.FrameParts.Last;
            if (_parts.Length != last.Length) _parts = new double[last.Length];
            for (int i = 0; i < last.Length; i++) _parts[i] += last[i];
            _partFrames++;
        }

        /// <summary>
        /// True from Start until End or Forget; End, Forget and Feed's accumulation all depend on
        /// it.
        /// </summary>
        private static bool _measuring;

        /// <summary>
        /// Each piece gets new recorders. A recorder that fails to start stays default, so it is
        /// not Valid and Feed and Row skip it.
        /// </summary>
        private static void Start()
        {
            _measuring = true; _heapLast = -1;
            _pieceStarted = Time.realtimeSinceStartup;
            _pieceTime = 0;
            _counters = new ProfilerRecorder[CounterList.Length];
            for (int i = 0; i < CounterList.Length; i++)
            {
                try { _counters[i] = ProfilerRecorder.StartNew(CounterList[i].Item2, CounterList[i].Item3, 1, ProfilerRecorderOptions.Default); }
                catch (Exception) { _counters[i] = default; }
            }
            Clear();
        }

        /// <summary>
        /// Resets only the row totals; the row, hitch and memory text, _clock, _pieceTime and the
        /// entry counts survive it.
        /// </summary>
        private static void Clear()
        {
            Array.Clear(_histogram, 0, Buckets); Array.Clear(CounterSums, 0, CounterSums.Length); Array.Clear(_parts, 0, _parts.Length);
            _rowTime = 0; _worst = 0;
            _frames = _partFrames = _gpuTimed = _timed = _hitches = 0;
            _sum = _cpu = _gpu = _render = _wait = _alloc = 0;
            _gcFrom = _gcLast = System.GC.CollectionCount(0);
            Environment.BuildTimes.Tally.Clear();
            Environment.BuildTimes.Garbage.Clear(); _garbageFrames = 0;
        }

        /// <summary>
        /// The local player's position cut to 2D, or zero when there is no local player.
        /// </summary>
        private static Vector2 Where()
        {
            var me = Player.PlayerMovement.Local;
            return me != null ? (Vector2)me.transform.position : Vector2.zero;
        }

        // ── Where the heap went ───────────────────────────────────────────────
        private static void Memory()
        {
            // Every half-second, not every frame.
            float at = Time.realtimeSinceStartup;
            // The heap is sampled twice a second. For example, with a baseline of 500 MB and a
            // reading of 780 MB, the 280 MB growth passes 256 MB, so a jump is logged from 500 to
            // 780 and 780 becomes the new baseline.
            if (at - _jumpLooked < 0.5f) return;
            _jumpLooked = at;
            long now = Profiler.GetMonoUsedSizeLong();

            // The pending deep note is written only while the game is paused, loading or showing
            // the map or journal. Both sizes in it are the current heap size.
            if (_deepWanted && (Time.timeScale <= 0f || LoadingScreen.IsUp || MapScreen.IsOpen || Journal.IsOpen))
            {
                _deepWanted = false; _deepTaken = true;
                Jump(now, now, true);
                return;
            }
            if (_jumpFrom < 0 || now < _jumpFrom) { _jumpFrom = now; return; }
            if (now - _jumpFrom < JumpBytes) return;
            long from = _jumpFrom;
            _jumpFrom = now;
            // A jump past a gigabyte gets the deep note once.
            if (now - from >= DeepBytes && !_deepTaken) _deepWanted = true;
            // The baseline has already moved, so a jump that is skipped because of the
            // six-per-process cap or the 30-second spacing is not logged later.
            if (_jumpsThisRun >= MostJumps || at - _jumpTaken < 30f) return;
            _jumpsThisRun++; _jumpTaken = at;
            Jump(from, now, false);
        }

        /// <summary>
        /// Always writes the census to the Unity log. The JSON note is added only while the piece
        /// holds fewer than seven, and its census is cut to 6000 characters.
        /// </summary>
        private static void Jump(long from, long used, bool deep)
        {
            string census;
            try { census = Net.Admin.MemoryCensus.Of(deep); }
            catch (Exception e) { census = "census failed: " + e.Message; }
            Debug.Log(string.Format("[PerfLog] managed heap {0} -> {1} MB{2}\n{3}",
                from >> 20, used >> 20, deep ? " (deep)" : "", census));
            if (_jumpCount >= MostJumps + 1) return;
            var pos = Where();
            var cache = Environment.GenCache.Size();
            var s = Jumps;
            s.Append(_jumpCount == 0 ? "{" : ",{");
            Num(s, "uptime", Time.realtimeSinceStartup, true);
            Num(s, "t", _clock);
            Num(s, "x", pos.x); Num(s, "y", pos.y);
            Num(s, "fromMB", from / 1048576.0);
            Num(s, "usedMB", used / 1048576.0);
            Num(s, "heapMB", Profiler.GetMonoHeapSizeLong() / 1048576.0);
            Num(s, "nativeMB", Profiler.GetTotalAllocatedMemoryLong() / 1048576.0);
            Num(s, "reservedMB", Profiler.GetTotalReservedMemoryLong() / 1048576.0);
            Num(s, "gfxMB", Profiler.GetAllocatedMemoryForGraphicsDriver() / 1048576.0);
            Num(s, "cacheMB", cache.Item1);
            s.Append(",\"cacheWriting\":").Append(cache.Item2);
            Num(s, "cacheWritingMB", cache.Item3);
            s.Append(",\"gcs\":").Append(System.GC.CollectionCount(0));
            s.Append(",\"deep\":").Append(deep ? "true" : "false");
            Str(s, "scene", _scene.IsValid() ? _scene.name : "");
            Str(s, "phase", Environment.BuildTimes.Phase ?? "");
            s.Append(",\"loading\":").Append(LoadingScreen.IsUp ? "true" : "false");
            s.Append(",\"map\":").Append(MapScreen.IsOpen ? "true" : "false");
            s.Append(",\"people\":").Append(Player.Character.All.Count);
            s.Append(",\"queue\":").Append(Environment.BuildQueue.Left);
            Str(s, "busy", Busy());
            var garbage = new StringBuilder();
            // The eight largest garbage sources this piece has gathered, largest first.
            foreach (var g in Environment.BuildTimes.Garbage.OrderByDescending(p => p.Value).Take(8))
                garbage.Append(garbage.Length == 0 ? "" : ", ").Append(g.Key).Append(' ')
                       .Append(Math.Round(g.Value / 1024, 1).ToString(CultureInfo.InvariantCulture))
                       .Append(" MB");
            Str(s, "garbage", garbage.ToString());
            Str(s, "census", census.Length > 6000 ? census.Substring(0, 6000) : census);
            s.Append('}');
            _jumpCount++;
        }

        private static void Hitch(float ms, bool collected, string stalled)
        {
            // Counted for the row before the cap is checked, so a row's "hitches" includes frames
            // whose entries were not written.
            _hitches++;
            if (_hitchCount >= MostHitches) return; // the most a run can record, but the count stays true
            var pos = Where();
            var s = Hitches;
            s.Append(_hitchCount == 0 ? "{" : ",{");
            Num(s, "t", _clock, true);
            Num(s, "ms", ms);
            Num(s, "x", pos.x);
            Num(s, "y", pos.y);
            s.Append(",\"gc\":").Append(collected ? "true" : "false");
            // With frames set to 1, this lists this frame's own parts, at most four of them, each
            // 0.5 ms or more.
            Str(s, "parts", TopParts(Core.FrameParts.Last, 1, 4));
            Str(s, "built", Environment.BuildTimes.HitchBuilt ?? "");
            if (!string.IsNullOrEmpty(stalled)) Str(s, "stalled", stalled);
            s.Append('}');
            _hitchCount++;
        }

        // The parts that took the time, the biggest first.
        private static string TopParts(double[] ms, int frames, int most)
        {
            // Each value is divided by frames; values under 0.5 ms are dropped; the rest are
            // sorted largest first and rounded to whole milliseconds. For example, [3.2, 0.4, 7.9]
            // with frames 1 gives the third name with 8, then the first name with 3.
            var names = Core.FrameParts.Names;
            var s = new List<(double, int)>();
            for (int i = 0; i < ms.Length && i < names.Count; i++)
                if (ms[i] / frames >= 0.5) s.Add((ms[i] / frames, i));
            s.Sort((a, b) => b.Item1.CompareTo(a.Item1));
            var sb = new StringBuilder();
            for (int i = 0; i < s.Count && i < most; i++)
                sb.Append(i == 0 ? "" : ", ").Append(names[s[i].Item2]).Append(' ')
                  .Append(s[i].Item1.ToString("0", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // ── Rows and pieces ───────────────────────────────────────────────────
        private static ProfilerRecorder[] _counters;

        /// <summary>
        /// Adds up the buckets until the running count reaches ceil(frames × p) and returns that
        /// bucket's upper edge. For example, with 600 frames, p95 needs 570; if the 570th frame
        /// falls in bucket 33, the result is 17 ms.
        /// </summary>
        private static float Percentile(float p)
        {
            int want = Mathf.CeilToInt(_frames * p), to = 0;
            for (int b = 0; b < Buckets; b++)
            {
                to += _histogram[b];
                if (to >= want) return (b + 1) * BucketMs;
            }
            return _worst;
        }

        /// <summary>
        /// A row with no frames only resets the totals. Otherwise most averages divide by _frames,
        /// while CPU and GPU divide by their own timed counts; Clear then starts the next row.
        /// </summary>
        private static void Row()
        {
            if (_frames == 0) { Clear(); return; }
            var pos = Where();
            var s = Rows;
            s.Append(_rowCount == 0 ? "{" : ",{");
            Num(s, "t", _clock, true);
            Num(s, "x", pos.x); Num(s, "y", pos.y);
            Num(s, "s", _rowTime);
            s.Append(",\"n\":").Append(_frames);
            Num(s, "avg", _sum / _frames);
            Num(s, "p50", Percentile(.50f));
            Num(s, "p95", Percentile(.95f));
            Num(s, "p99", Percentile(.99f));
            Num(s, "max", _worst);
            s.Append(",\"hitches\":").Append(_hitches);
            s.Append(",\"gc\":").Append(System.GC.CollectionCount(0) - _gcFrom);
            if (_timed > 0) { Num(s, "cpu", _cpu / _timed); Num(s, "render", _render / _timed); Num(s, "wait", _wait / _timed); }
            if (_gpuTimed > 0) Num(s, "gpu", _gpu / _gpuTimed);
            // Heap growth in the row spread over its frames, in kilobytes per frame.
            Num(s, "allocKB", _alloc / _frames / 1024);
            Num(s, "heapMB", Profiler.GetMonoHeapSizeLong() / 1048576.0);
            Num(s, "nativeMB", Profiler.GetTotalAllocatedMemoryLong() / 1048576.0);
            Num(s, "gfxMB", Profiler.GetAllocatedMemoryForGraphicsDriver() / 1048576.0);
            Num(s, "cacheMB", Environment.GenCache.Size().Item1);
            for (int i = 0; i < _counters.Length; i++)
                // Scaled to a human unit.
                if (_counters[i].Valid) Num(s, CounterList[i].Item1, CounterSums[i] / _frames * CounterList[i].Item4);
            s.Append(",\"people\":").Append(Player.Character.All.Count);
            s.Append(",\"horses\":").Append(Animals.Horse.All.Count);
            s.Append(",\"queue\":").Append(Environment.BuildQueue.Left);
            if (World.WeatherSystem.Instance != null) Num(s, "rain", World.WeatherSystem.Instance.Rain);
            if (World.WorldClock.Instance != null) Num(s, "hour", World.WorldClock.Instance.Hours);
            Str(s, "busy", Busy());
            // What the frame was spent on, what got built, and the garbage it made.
            s.Append(",\"parts\":{");
            var names = Core.FrameParts.Names; bool first = true;
            // Per-part averages over the frames that reported parts; anything under 0.05 ms is
            // left out.
            for (int i = 0; i < _parts.Length && i < names.Count && _partFrames > 0; i++)
            {
                double ms = _parts[i] / _partFrames;
                if (ms < 0.05) continue;
                s.Append(first ? "" : ",").Append(Quote(names[i])).Append(':').Append(Math.Round(ms, 2).ToString(CultureInfo.InvariantCulture));
                first = false;
            }
            s.Append("},\"work\":{");
            first = true;
            // The 30 biggest tallies by their first value, plus every Grass. and Clutter. entry;
            // Union drops duplicates. Each is written as [first value per frame, second value per
            // frame].
            foreach (var t in Environment.BuildTimes.Tally.OrderByDescending(p => p.Value.Item1).Take(30)
                               .Union(Environment.BuildTimes.Tally.Where(p => p.Key.StartsWith("Grass.") || p.Key.StartsWith("Clutter."))))
            {
                s.Append(first ? "" : ",").Append(Quote(t.Key)).Append(":[")
                 .Append(Math.Round(t.Value.Item1 / _frames, 3).ToString(CultureInfo.InvariantCulture))
                 .Append(',').Append(Math.Round(t.Value.Item2 / (double)_frames, 2).ToString(CultureInfo.InvariantCulture))
                 .Append(']');
                first = false;
            }
            s.Append("},\"garbage\":{");
            first = true;
            // Averaged over the sampled frames only. The list is sorted largest first, so the
            // first value under 0.1 ends the loop.
            if (_garbageFrames > 0)
                foreach (var g in Environment.BuildTimes.Garbage.OrderByDescending(p => p.Value).Take(20))
                {
                    double mb = g.Value / _garbageFrames;
                    if (mb < .1) break;
                    s.Append(first ? "" : ",").Append(Quote(g.Key)).Append(':').Append(Math.Round(mb, 1).ToString(CultureInfo.InvariantCulture));
                    first = false;
                }
            s.Append("}}");
            _rowCount++;
            Clear();
        }

        // What was being produced while the frames were being measured.
        private static string Busy()
        {
            // The names of the producers that report busy, joined with commas; the result is empty
            // when none are busy.
            var s = new List<string>();
            if (Environment.Grass.Busy) s.Add("grass");
            if (Environment.GroundClutter.Busy) s.Add("clutter");
            if (Environment.SurfaceTiles.Busy) s.Add("surfaces");
            if (Environment.WaterArea.Busy) s.Add("water");
            if (Environment.ValleyRelief.Busy) s.Add("land");
            if (World.BakedSheets.Busy) s.Add("sheets");
            return string.Join(",", s);
        }

        // What this session measured, spent as a finished piece. `now` only for the
        // game's own end handlers: by the time those run, background work stops and
        // a task never finishes.
        internal static void End(bool now = false)
        {
            // A trailing row is written only if it covers 2 seconds or more. When the piece has no
            // rows, its hitches are dropped but Jumps is kept for the next piece.
            if (!_measuring) return;
            if (_frames > 0 && _rowTime >= 2f) Row();
            _measuring = false;
            foreach (var c in _counters ?? new ProfilerRecorder[0]) c.Dispose();
            _counters = null;
            if (_rowCount == 0) { Rows.Clear(); Hitches.Clear(); _hitchCount = 0; return; }

            // Rows, hitches and memory notes are added as JSON arrays, and the buffers are cleared
            // at once, so the next piece can start while this one is written.
            var r = new StringBuilder(Rows.Length + Hitches.Length + 4096);
            r.Append("{\"format\":").Append(Format);
            Str(r, "install", GameReports.Install);
            Str(r, "session", Session);
            r.Append(",\"piece\":").Append(_pieceIndex++);
            Str(r, "version", Application.version);
            Str(r, "build", GameReports.BuildKind);
            Str(r, "platform", Application.platform.ToString());
            Str(r, "scene", SceneManager.GetActiveScene().name);
            // Unix time in milliseconds, UTC.
            r.Append(",\"at\":").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Num(r, "seconds", Time.realtimeSinceStartup - _pieceStarted);
            // Since the game opened, not the piece.
            Num(r, "uptime", Time.realtimeSinceStartup);
            r.Append(",\"machine\":{");
            r.Append("\"cpu\":").Append(Quote(SystemInfo.processorType));
            r.Append(",\"cores\":").Append(SystemInfo.processorCount);
            r.Append(",\"ramMB\":").Append(SystemInfo.systemMemorySize);
            Str(r, "gpu", SystemInfo.graphicsDeviceName);
            Str(r, "api", SystemInfo.graphicsDeviceType.ToString());
            r.Append(",\"vramMB\":").Append(SystemInfo.graphicsMemorySize);
            Str(r, "os", SystemInfo.operatingSystem);
            r.Append("},\"settings\":{");
            // Names is indexed by the current detail level.
            r.Append("\"preset\":").Append(Quote(Core.Detail.Names[(int)Core.Detail.Current]));
            Num(r, "drawn", Core.Detail.Scale);
            r.Append(",\"w\":").Append(Screen.width).Append(",\"h\":").Append(Screen.height);
            Num(r, "hz", (float)Screen.currentResolution.refreshRateRatio.value);
            Str(r, "window", Screen.fullScreenMode.ToString());
            r.Append(",\"vsync\":").Append(QualitySettings.vSyncCount);
            r.Append(",\"fpsCap\":").Append(Application.targetFrameRate);
            r.Append("},\"rows\":[").Append(Rows).Append("],\"hitches\":[").Append(Hitches).Append("],\"memory\":[").Append(Jumps).Append("]}");
            Rows.Clear(); Hitches.Clear(); Jumps.Clear(); _jumpCount = _hitchCount = _rowCount = 0;

            // The file name is a UTC timestamp to the millisecond, so names sort by time; Trim and
            // SendAll both rely on that order.
            string text = r.ToString(), file = Path.Combine(Folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Session.Substring(0, 6) + ".json.gz");
            if (now)
            {
                var job = new { file, text };
                try
                {
                    // Written under .tmp and renamed when complete, so an unfinished file never
                    // matches *.json.gz for Trim or SendAll.
                    using (var f = File.Create(job.file + ".tmp"))
                    using (var gz = new GZipStream(f, CompressionLevel.Optimal))
                    {
                        var b = new UTF8Encoding(false).GetBytes(job.text);
                        gz.Write(b, 0, b.Length);
                    }
                    File.Move(job.file + ".tmp", job.file);
                    Trim();
                    Fresh = true;
                }
                catch (Exception e) { Debug.LogWarning("[PerfLog] couldn't keep the piece: " + e.Message); }
            }
            else
            {
                // The thread-pool task holds only its own copies of text and file, so cleared or
                // refilled builders do not affect it; Fresh is set from that thread.
                Task.Run(() =>
                {
                    try
                    {
                        using (var f = File.Create(file + ".tmp"))
                        using (var gz = new GZipStream(f, CompressionLevel.Optimal))
                        {
                            var b = new UTF8Encoding(false).GetBytes(text);
                            gz.Write(b, 0, b.Length);
                        }
                        File.Move(file + ".tmp", file);
                        Trim();
                        Fresh = true;
                    }
                    catch (Exception e) { Debug.LogWarning("[PerfLog] couldn't keep the piece: " + e.Message); }
                });
            }
        }

        private static void Trim()
        {
            // Newest first. Sizes are added up in that order, so a file is deleted once it is past
            // the hundredth or once the running total passes 10 MB, and so is every older file.
            // For example, with files of 4, 4 and 3 MB, the third takes the total to 11 MB and is
            // deleted.
            var all = new DirectoryInfo(Folder).GetFiles("*.json.gz").OrderByDescending(x => x.Name).ToArray();
            long size = 0;
            for (int i = 0; i < all.Length; i++)
            {
                size += all[i].Length;
                if (i >= 100 || size > 10 << 20) all[i].Delete();
            }
        }

        private static string Quote(string v)
        {
            // Null becomes an empty string. Backslashes, quotes and newlines are escaped, carriage
            // returns are removed and tabs become spaces.
            return "\"" + (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "").Replace("\t", " ") + "\"";
        }
        /// <summary>
        /// Always writes a leading comma, so it never writes the first field of an object.
        /// </summary>
        private static void Str(StringBuilder s, string key, string v) { s.Append(",\"").Append(key).Append("\":").Append(Quote(v)); }
        private static void Num(StringBuilder s, string key, double v, bool first = false)
        {
            // NaN and infinity become 0, and the value is rounded to two decimals in the invariant
            // culture, so the decimal point is always a dot.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            s.Append(first ? "\"" : ",\"").Append(key).Append("\":").Append(Math.Round(v, 2).ToString(CultureInfo.InvariantCulture));
        }

        // ── Sending ────────────────────────────────────────────────
        internal static IEnumerator SendAll()
        {
            // A coroutine that sends pieces oldest first. A file that cannot be read is skipped;
            // the first failed send stops the loop and leaves the rest for a later call.
            string[] files;
            try { files = Directory.GetFiles(Folder, "*.json.gz").OrderBy(x => x).ToArray(); }
            catch { yield break; }
            foreach (string file in files)
            {
                if (!_on) break;
                byte[] data;
                try { data = File.ReadAllBytes(file); } catch { continue; }
                using (var req = new UnityWebRequest(GameReports.Url + "/api/perflog", "POST"))
                {
                    req.uploadHandler = new UploadHandlerRaw(data);
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/gzip");
                    // The bearer header is sent only when a key is set.
                    if (!string.IsNullOrEmpty(GameReports.Key)) req.SetRequestHeader("Authorization", "Bearer " + GameReports.Key);
                    req.timeout = 60;
                    yield return req.SendWebRequest();
                    long status = req.responseCode;
                    // Stored or refused-for-shape both mean the piece is done with.
                    if (req.result == UnityWebRequest.Result.Success || status == 400 || status == 413)
                    {
                        try { File.Delete(file); } catch { }
                    }
                    else break;
                }
            }
        }

        public static void Forget()
        {
            // Ends the current piece without writing it, clears all gathered text and deletes
            // every stored piece. On keeps its value.
            if (_measuring) foreach (var r in _counters) r.Dispose();
            _measuring = false;
            _counters = null;
            Rows.Clear(); Hitches.Clear(); Jumps.Clear(); _jumpCount = _hitchCount = _rowCount = 0;
            try { foreach (string f in Directory.GetFiles(Folder, "*.json.gz")) File.Delete(f); } catch { }
        }
    }
}
