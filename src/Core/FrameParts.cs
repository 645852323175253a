using System.Collections.Generic;
using System.Diagnostics;

namespace Core {
    // Where this frame's time went, by hand, one figure per step of the player
    // loop.
    public static class FrameParts {
        private static readonly List<string> Steps = new List<string>();
        private static readonly double TickMs = 1000.0 / Stopwatch.Frequency;

        public static bool On;
        public static IReadOnlyList<string> Names => Steps;
        public static double[] Last => _last;
        public static int Frames { get; private set; }

        private static long _from;
        private static double[] _now = new double[0];
        private static double[] _last = new double[0];
        private static int _at = -1;

        /// <summary>
        /// Adding a step replaces both arrays, so figures gathered so far are dropped. Steps are
        /// meant to be added before timing begins.
        /// </summary>
        public static int Add(string name) {
            Steps.Add(name);
            _now = new double[Steps.Count];
            _last = new double[Steps.Count];
            return Steps.Count - 1;
        }

        // Closes the step that began at the last Mark and opens this one; index
        // 0's Mark also closes the frame.
        public static void Mark(int index) {
            // Turning it off drops the open step, so turning it back on does not charge the gap to
            // any step.
            if (!On) { _at = -1; return; }
            long now = Stopwatch.GetTimestamp();
            if (_at >= 0) _now[_at] += (now - _from) * TickMs;
            if (index == 0 && _at >= 0) {
                (_last, _now) = (_now, _last);
                System.Array.Clear(_now, 0, _now.Length);
                Frames++;
            }
            _at = index;
            _from = now;
        }
    }
}
