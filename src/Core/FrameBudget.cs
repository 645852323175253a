using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using Debug = UnityEngine.Debug;

namespace Core {
    // What is left of THIS frame, in one place.
    //
    // The clock starts at the first thing the game does each frame, so whatever
    // fills the frame after that is being spoken for; Reserve is held back from
    // every answer.
    public static class FrameBudget {
        /// <summary>
        /// Milliseconds held back from every answer.
        /// </summary>
        private const double Reserve = 6;
        private static readonly double TickMs = 1000.0 / Stopwatch.Frequency;

        private static long _start;
        private static double _frame = 1000.0 / 60;
        private static float _lookedAt = -1;

        /// <summary>
        /// Before the first Began, the whole frame less the reserve is reported: 16.67 - 6 = 10.67
        /// ms at the default rate.
        /// </summary>
        public static double Left => _start == 0
            ? _frame - Reserve
            : _frame - Reserve - (Stopwatch.GetTimestamp() - _start) * TickMs;

        /// <summary>
        /// The least amount wins even when the frame is overspent. With wanted 4 and least 1, Left
        /// 2.5 gives 2.5 and Left -3 gives 1.
        /// </summary>
        public static double Spend(double wanted, double least) {
            return Math.Max(least, Math.Min(wanted, Left));
        }

        // First in Initialization, so the clock starts with the frame.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook() {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            if (loop.subSystemList == null) return;
            for (int i = 0; i < loop.subSystemList.Length; i++) {
                PlayerLoopSystem group = loop.subSystemList[i];
                if (group.type != typeof(Initialization)) continue;
                // One slot longer, so this system goes in front of everything else in
                // Initialization.
                PlayerLoopSystem[] next = new PlayerLoopSystem[(group.subSystemList?.Length ?? 0) + 1];
                next[0] = new PlayerLoopSystem {
                    type = typeof(FrameBudget),
                    updateDelegate = Began
                };
                group.subSystemList?.CopyTo(next, 1);
                group.subSystemList = next;
                // PlayerLoopSystem is a struct, so the changed group has to be written back and
                // the loop set again.
                loop.subSystemList[i] = group;
                PlayerLoop.SetPlayerLoop(loop);
                return;
            }
        }

        private static void Began() {
            _start = Stopwatch.GetTimestamp();
            // The display's rate is asked once a second, not once a frame.
            float now = Time.unscaledTime;
            // The first call always reads, because _lookedAt starts at -1.
            if (now - _lookedAt < 1f && _lookedAt >= 0) return;
            _lookedAt = now;
            double rate = Screen.currentResolution.refreshRateRatio.value;
            // With vsync on, the rate the screen actually shows - the display's
            // rate divided by the vsync count. Otherwise whatever the engine is
            // capped at, and never shorter than a frame at 60.
            if (QualitySettings.vSyncCount > 0 && rate > 1) _frame = 1000.0 * QualitySettings.vSyncCount / rate;
            else if (Application.targetFrameRate > 0) _frame = 1000.0 / Application.targetFrameRate;
            else _frame = 1000.0 / 60;
            // The frame is never taken as shorter than 16.67 ms. A 144 Hz display with vsync 1
            // gives 6.94 ms, which is raised to 16.67; vsync 2 at 60 Hz gives 33.3 ms.
            _frame = Math.Max(_frame, 1000.0 / 60);
        }
    }
}
