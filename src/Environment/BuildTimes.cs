using System.Collections.Generic;
using System.Collections.Concurrent;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Core;
using Net.Admin;
using UI.Pixel;
using UnityEngine;
using UnityEngine.Profiling;

namespace Environment
{
    /// <summary>
    /// How long the named stretches of work take: totals over the loading screen, the long
    /// frames while it is up, and the hitches in play afterwards.
    /// </summary>
    public static class BuildTimes
    {
        /// <summary>
        /// Totals since the last Report.
        /// </summary>
        private static readonly Dictionary<string, (double ms, int count)> Spent = new();
        /// <summary>
        /// Filled only while loading, or in play when not headless.
        /// </summary>
        private static readonly Dictionary<string, (double ms, int count)> ThisFrame = new();

        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // Marks taken on other threads, handed over to the main thread.
        private static readonly ConcurrentQueue<(string what, double ms)> Threads = new();
        /// <summary>
        /// Stays -1 until registration. Until then every thread counts as the main one.
        /// </summary>
        private static int MainThread = -1;

        /// <summary>
        /// Runs on the main thread as play is entered.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void NoteMainThread() => MainThread = Thread.CurrentThread.ManagedThreadId;

        private static double _lastAt;
        private static bool _waiting;

        // Times a stretch of work under a name; added to the totals when disposed.
        public static Timer Time(string what) => new(what, Clock.Elapsed.TotalMilliseconds, false);

        // The same, and also writes its own [Startup] line on the way out.
        public static Timer Step(string what) => new(what, Clock.Elapsed.TotalMilliseconds, true);

        public readonly struct Timer : IDisposable
        {
            private readonly string _what;
            private readonly double _from;
            private readonly bool _step;
            private readonly bool _main;
            private readonly string _was;
            private readonly PerfClock.Scope _perf;
            private readonly long _heap;

            public Timer(string what, double from, bool step)
            {
                _what = what;
                _from = from;
                _step = step;
                // Decided where the timer was made, even if it is disposed elsewhere.
                _main = Thread.CurrentThread.ManagedThreadId == MainThread;
                // Kept so a nested timer puts the outer name back.
                _was = _main ? HangWatch.Doing : null;
                if (_main) HangWatch.Doing = what;

                _perf = _main ? Net.Admin.PerfClock.Named(what) : default;
                // -1 means not sampling.
                _heap = _main && SamplingGarbage ? UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() : -1;
            }

            public void Dispose()
            {
                _perf.Dispose();

                // Puts back what was running before, and names this as the last thing done.
                if (_main)
                {
                    HangWatch.Doing = _was ?? "";
                    HangWatch.Done = _what;
                }

                // Heap growth while this ran, in kilobytes, when sampling.
                if (_heap >= 0)
                {
                    // Memory freed while the timer ran makes this negative; only growth is added.
                    long grown = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() - _heap;
                    if (grown > 0)
                    {
                        Garbage.TryGetValue(_what, out double so_far);
                        // Bytes to kilobytes: 2048 bytes adds 2.0.
                        Garbage[_what] = so_far + grown / 1024.0;
                    }
                }

                double ms = Clock.Elapsed.TotalMilliseconds - _from;
                Add(_what, ms);
                if (_step) Took(_what, ms);
            }
        }

        /// <summary>
        /// Rounded to whole ms: 12.6 shows as 13.
        /// </summary>
        public static void Took(string what, double ms)
            => UnityEngine.Debug.Log($"[Startup] {what} {ms:0} ms");

        // The clock the marks are taken on.
        public static double Now => Clock.Elapsed.TotalMilliseconds;

        // Counts an event by name, without a time.
        public static void Count(string what)
        {
            // Off the main thread, -1 ms marks a count rather than a time.
            if (Elsewhere(what, -1)) return;
            Drain();
            Counted.TryGetValue(what, out int n);
            Counted[what] = n + 1;

            // A null name adds no total and only marks that something happened.
            Add(null, 0);
        }

        // Off the main thread a mark is queued for the main thread to take over.
        private static bool Elsewhere(string what, double ms)
        {
            if (MainThread < 0 || Thread.CurrentThread.ManagedThreadId == MainThread) return false;
            Threads.Enqueue((what, ms));
            return true;
        }

        private static void Drain()
        {
            while (Threads.TryDequeue(out var dropped))
            {
                // A negative time means a Count.
                if (dropped.ms < 0) { Counted.TryGetValue(dropped.what, out int c); Counted[dropped.what] = c + 1; }
                else Add(dropped.what, dropped.ms);
            }
        }

        private static void Add(string what, double ms)
        {
            if (Elsewhere(what, ms)) return;
            if (what != null)
            {
                Spent.TryGetValue(what, out var so_far);
                Spent[what] = (so_far.ms + ms, so_far.count + 1);
                // && binds first: while loading, or in play when not headless.
                if (_loadFrom >= 0 || !Headless.Active && Application.isPlaying)
                {
                    ThisFrame.TryGetValue(what, out so_far);
                    ThisFrame[what] = (so_far.ms + ms, so_far.count + 1);
                }
            }
            _lastAt = Clock.Elapsed.TotalMilliseconds;
            _waiting = true;
        }

        // The totals so far, largest first, then the counts; both start over afterwards.
        private static void Report()
        {
            // Marks from other threads are included first.
            Drain();
            _waiting = false;
            var lines = new List<KeyValuePair<string, (double ms, int count)>>(Spent);
            lines.Sort((a, b) => b.Value.ms.CompareTo(a.Value.ms));
            var line = new StringBuilder("[Build Times] ");
            foreach (var spent in lines)
                line.Append($"{spent.Key} {spent.Value.ms:0}ms x{spent.Value.count}, ");
            foreach (var counted in Counted)
                line.Append($"{counted.Key} x{counted.Value}, ");
            UnityEngine.Debug.Log(line.ToString());
            // Both start over; Window and Tally are left alone.
            Spent.Clear();
            Counted.Clear();
        }

        private static readonly Dictionary<string, int> Counted = new();

        // Which phase the load is in, stamped on every long frame's line.
        public static string Phase = "";

        // After the load, each Played()-to-Played() spell is its own "frame" here.
        private static double _playedAt = -1;

        // When the last [Hitch] line was written, and the collection count at the last Played().
        private static double _lastHitchLine = -10000;
        /// <summary>
        /// -1 means the first spell never reports a collection.
        /// </summary>
        private static int _collections = -1;

        // When the loading screen went up, or -1.
        private static double _loadFrom = -1;

        public static bool Loading => _loadFrom >= 0;

        public static void LoadBegan()
        {
            // A second begin while loading is ignored.
            if (_loadFrom >= 0) return;
            // The first Frame measures from here.
            _loadFrom = _frameAt = Clock.Elapsed.TotalMilliseconds;
            _long = 0; _worst = 0; _worstIn = "";
            Phase = "covering";
            ThisFrame.Clear();
        }

        public static void LoadEnded()
        {
            if (_loadFrom < 0) return;
            double took = Clock.Elapsed.TotalMilliseconds - _loadFrom;
            // 12345 ms shows as "12.3 s".
            UnityEngine.Debug.Log($"[Startup] loading screen down {took / 1000:0.0} s, {_long} long frames, worst {_worst:0} ms ({_worstIn})");
            _loadFrom = -1;
            ThisFrame.Clear();
            Phase = "";
            Report();
        }

        private static double _worst;

        private static int _long;

        // A frame during the load that measures this long or longer gets its own line.
        private const double LongFrame = 100;

        private static double _frameAt;
        private static string _worstIn;

        public static void Frame()
        {
            if (_loadFrom < 0) return;
            Drain();
            double now = Clock.Elapsed.TotalMilliseconds;
            // The time since the previous Frame, or since LoadBegan.
            double cost = now - _frameAt;
            _frameAt = now;
            if (cost >= LongFrame)
            {
                _long++;
                if (cost > _worst) { _worst = cost; _worstIn = Phase; }
                var lines = new List<KeyValuePair<string, (double ms, int count)>>(ThisFrame);
                lines.Sort((a, b) => b.Value.ms.CompareTo(a.Value.ms));
                var line = new StringBuilder($"[Startup] long frame {cost:0} ms ({Phase})");
                for (int i = 0; i < lines.Count && i < 8; i++)
                    line.Append(i == 0 ? ": " : ", ").Append($"{lines[i].Key} {lines[i].Value.ms:0}ms x{lines[i].Value.count}");
                UnityEngine.Debug.Log(line.ToString());
            }
            // Cleared every frame, long or not.
            ThisFrame.Clear();
        }

        // One spell of play since the last call: added to the window's totals, said as a hitch
        // when it ran long, and summed up every ten seconds.
        public static void Played(Vector2 where)
        {
            Drain();
            double now = Clock.Elapsed.TotalMilliseconds;

            // During the load, and on the first call after it, only the start is set.
            if (_loadFrom >= 0 || _playedAt < 0)
            {
                _playedAt = _windowFrom = now;
                // What was counted before the first spell is not this spell's.
                if (_loadFrom < 0) ThisFrame.Clear();
                return;
            }

            double cost = now - _playedAt;
            _playedAt = now;

            int collections = GC.CollectionCount(0);
            // Whether any gen-0 collection happened during this spell.
            bool garbage = _collections >= 0 && collections != _collections;
            _collections = collections;

            foreach (var landed in ThisFrame)
            {
                Window.TryGetValue(landed.Key, out var so_far);
                Window[landed.Key] = (so_far.ms + landed.Value.ms, so_far.count + landed.Value.count);
                if (Tallying)
                {
                    Tally.TryGetValue(landed.Key, out so_far);
                    Tally[landed.Key] = (so_far.ms + landed.Value.ms, so_far.count + landed.Value.count);
                }
            }

            HitchBuilt = null;
            if (cost >= Hitch)
            {
                // An empty head gives ": a 3ms x1", so the leading separator is trimmed.
                if (Tallying) HitchBuilt = Top("", ThisFrame, 4).TrimStart(':', ' ');
                _windowHitches++;
                _windowWorst = Math.Max(_windowWorst, cost);
                // At most one line a second; the rest are counted into the next one.
                if (now - _lastHitchLine >= 1000)
                {
                    _lastHitchLine = now;
                    UnityEngine.Debug.Log(Top($"[Hitch] {cost:0} ms at {where.x:0},{where.y:0}"
                                              + (garbage ? ", garbage collected" : "")
                                              + (_unwritten > 0 ? $" ({_unwritten} more since)" : ""), ThisFrame, 6));
                    _unwritten = 0;
                }
                else _unwritten++;
            }

            ThisFrame.Clear();

            // The summary comes once 10 s have passed. Hitches alone do not reset the window.
            if (now - _windowFrom < Window_) return;
            // Nothing is written for a quiet window, though its totals are still cleared.
            if (_windowHitches > 0)
                UnityEngine.Debug.Log(Top($"[Hitches] {_windowHitches} over {Hitch:0} ms in " +
                                          $"{(now - _windowFrom) / 1000:0} s, worst {_windowWorst:0} ms - most built", Window, 8));
            _windowFrom = now;
            _windowHitches = 0;
            _windowWorst = 0;
            Window.Clear();
        }

        /// The head followed by the largest entries, at most that many of them.
        private static string Top(string head, Dictionary<string, (double ms, int count)> spent, int most)
        {
            var lines = new List<KeyValuePair<string, (double ms, int count)>>(spent);
            lines.Sort((a, b) => b.Value.ms.CompareTo(a.Value.ms));
            var line = new StringBuilder(head);
            // Entries beyond the top most are dropped from the line.
            for (int i = 0; i < lines.Count && i < most; i++)
                line.Append(i == 0 ? ": " : ", ").Append($"{lines[i].Key} {lines[i].Value.ms:0}ms x{lines[i].Value.count}");
            return line.ToString();
        }

        public static bool Tallying;

        // Every spell's totals while tallying.
        public static readonly Dictionary<string, (double ms, int count)> Tally = new();

        // What each named stretch allocated, in kilobytes, while sampling.
        public static bool SamplingGarbage;
        public static readonly Dictionary<string, double> Garbage = new();

        public static string HitchBuilt;

        // What the [Hitches] summary reports: the totals since it last reported, how many spells
        // were hitches and the worst of them.
        private static readonly Dictionary<string, (double ms, int count)> Window = new();
        private static double _windowFrom;
        private static int _windowHitches;
        private static double _windowWorst;
        private const double Hitch = 50;
        private const double Window_ = 10000;
        private static int _unwritten;

    }
}
