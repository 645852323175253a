// Stand-in for Unity's FrameTimingManager and FrameTiming: the CPU times of the frames as the player loop measured them (no GPU here, so its times are 0).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public ulong firstSubmitTimestamp;
        public ulong cpuTimePresentCalled;
        public ulong cpuTimeFrameComplete;
        /// <summary>Milliseconds from this frame's start to the next one's.</summary>
        public double cpuFrameTime;
        /// <summary>Milliseconds the main thread worked on the frame (the loop's wait for the frame's end not counted).</summary>
        public double cpuMainThreadFrameTime;
        /// <summary>Milliseconds the main thread waited at the frame's end (the pacing to the frame rate).</summary>
        public double cpuMainThreadPresentWaitTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
        public float heightScale;
        public float widthScale;
        public uint syncInterval;
    }

    public static class FrameTimingManager
    {
        private const int Kept = 8;
        private static readonly FrameTiming[] _done = new FrameTiming[Kept];
        private static readonly FrameTiming[] _captured = new FrameTiming[Kept];
        private static int _doneCount;
        private static int _capturedCount;
        private static long _began;
        private static long _worked;
        private static bool _hooked;

        /// <summary>Takes the frames finished so far as the ones GetLatestTimings reads.</summary>
        public static void CaptureFrameTimings()
        {
            Hook();
            lock (_done)
            {
                Array.Copy(_done, _captured, Kept);
                _capturedCount = _doneCount;
            }
        }

        /// <summary>Copies up to <paramref name="numFrames"/> captured frames, the newest first; returns how many.</summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            Hook();
            if (timings == null)
            {
                return 0;
            }
            lock (_done)
            {
                int n = (int)Math.Min(Math.Min(numFrames, (uint)timings.Length), (uint)_capturedCount);
                Array.Copy(_captured, timings, n);
                return (uint)n;
            }
        }

        private static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            EngineHost.InputUpdate += FrameBegins;
            EngineHost.Rendering += FrameWorked;
        }

        private static void FrameWorked()
        {
            _worked = Stopwatch.GetTimestamp();
        }

        /// <summary>At a frame's start the one before it is complete: its work, then its wait.</summary>
        private static void FrameBegins()
        {
            long now = Stopwatch.GetTimestamp();
            if (_began != 0 && _worked > _began)
            {
                var timing = new FrameTiming
                {
                    frameStartTimestamp = (ulong)_began,
                    firstSubmitTimestamp = (ulong)_worked,
                    cpuTimePresentCalled = (ulong)_worked,
                    cpuTimeFrameComplete = (ulong)now,
                    cpuFrameTime = Milliseconds(now - _began),
                    cpuMainThreadFrameTime = Milliseconds(_worked - _began),
                    cpuMainThreadPresentWaitTime = Milliseconds(now - _worked),
                    heightScale = 1f,
                    widthScale = 1f,
                    syncInterval = 0
                };
                lock (_done)
                {
                    Array.Copy(_done, 0, _done, 1, Kept - 1);
                    _done[0] = timing;
                    _doneCount = Math.Min(Kept, _doneCount + 1);
                }
            }
            _began = now;
        }

        private static double Milliseconds(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }
    }
}
