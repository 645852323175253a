using System;
using System.Diagnostics;
using Player;

namespace Modding.Brains
{
    /// <summary>
    /// What graph-run brains cost: time spent per mind's decide and per frame, with totals,
    /// the worst single run, and how often a budget was exceeded.
    /// </summary>
    public static class BrainCost
    {
        public static long Calls, Ticks, Overs;
        public static double Worst;
        public static double Milliseconds => Ticks * MsPerTick;
        /// <summary>
        /// Budgets are in milliseconds.
        /// </summary>
        public static double PerDecide = 1, PerFrame = 2;

        /// <summary>The current frame number. Until set at boot every frame reads as 0.</summary>
        public static Func<int> Frame = () => 0;

        private static int _frame = -1;
        private static long _frameTicks;
        private static INpcMind _mind;
        private static long _mindTicks;
        private static int _depth;
        /// <summary>
        /// With a 10,000,000 Hz stopwatch, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        public static void Reset()
        {
            Calls = Ticks = Overs = 0;
            Worst = 0;
            _frame = -1;
            _frameTicks = 0;
            _mind = null;
            _mindTicks = 0;
            _depth = 0;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Boot()
        {
            Frame = () => UnityEngine.Time.frameCount;
            Reset();
        }

        public static void Begin(INpcMind who)
        {
            Roll(who);
            _mind = who;
            _mindTicks = 0;
        }

        public static bool Allows(INpcMind who)
        {
            Roll(who);
            // This checks time already spent before the run. A run that starts under budget can
            // still go over it.
            if (_mindTicks * MsPerTick <= PerDecide && _frameTicks * MsPerTick <= PerFrame) return true;
            Overs++;
            return false;
        }

        private static void Roll(INpcMind who)
        {
            int f = Frame();
            // A new frame clears the frame total and forgets the mind, so that mind's total
            // restarts too.
            if (f != _frame) { _frame = f; _frameTicks = 0; _mind = null; }
            // Switching minds restarts the mind total. A mind asked again after another one in the
            // same frame starts from zero.
            if (!ReferenceEquals(who, _mind)) { _mind = who; _mindTicks = 0; }
        }

        // A function running a function is inside the one already timed.
        internal static long Start() { _depth++; return _depth == 1 ? Stopwatch.GetTimestamp() : 0L; }

        internal static void Stop(INpcMind who, long started)
        {
            _depth--;
            // Only the outermost Stop adds time. Nested Starts returned 0.
            if (_depth > 0 || started == 0L) return;
            long d = Stopwatch.GetTimestamp() - started;
            Roll(who);
            _frameTicks += d;
            _mindTicks += d;
            Calls++;
            Ticks += d;
            Worst = Math.Max(Worst, d * MsPerTick);
        }
    }
}
