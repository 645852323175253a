// Stand-in for UnityEngine.Profiling's Profiler and Recorder: samples by name, the switches the game sets, and memory figures from the runtime and the process.
using System;
using Unity.Profiling;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>Whether the profiler records; held for the game, nothing is written.</summary>
        public static bool enabled { get; set; }

        public static string logFile { get; set; } = "";

        public static bool enableBinaryLog { get; set; }

        public static int maxUsedMemory { get; set; } = 16 << 20;

        public static bool supported
        {
            get { return true; }
        }

        public static void BeginSample(string name)
        {
            new ProfilerMarker(name).Begin();
        }

        public static void BeginSample(string name, Object targetObject)
        {
            new ProfilerMarker(name).Begin();
        }

        public static void EndSample()
        {
            // The marker ends the innermost sample open on this thread, whatever its name.
            default(ProfilerMarker).EndAny();
        }

        /// <summary>The managed heap in use (live objects and not yet collected garbage).</summary>
        public static long GetMonoUsedSizeLong()
        {
            return GC.GetTotalMemory(false);
        }

        /// <summary>The managed heap the runtime has taken from the system.</summary>
        public static long GetMonoHeapSizeLong()
        {
            return Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GC.GetTotalMemory(false));
        }

        /// <summary>The memory the process uses (its working set).</summary>
        public static long GetTotalAllocatedMemoryLong()
        {
            return ProcessMemory.Used();
        }

        public static long GetTotalReservedMemoryLong()
        {
            return ProcessMemory.Reserved();
        }

        /// <summary>Nothing: there is no graphics driver.</summary>
        public static long GetAllocatedMemoryForGraphicsDriver()
        {
            return 0;
        }
    }

    /// <summary>Reads how long a named sample took in the last frame, on the CPU (no GPU here, so gpu figures stay 0).</summary>
    public sealed class Recorder
    {
        private readonly ProfilerMetric _metric;
        private readonly ProfilerRecording _recording;
        private bool _enabled;

        private Recorder(ProfilerMetric metric)
        {
            _metric = metric;
            if (metric != null)
            {
                _recording = new ProfilerRecording(metric, 1, ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.WrapAroundWhenCapacityReached);
            }
        }

        /// <summary>The recorder of the sample with this name; a name not seen yet is kept, and is timed once code samples it.</summary>
        public static Recorder Get(string samplerName)
        {
            return new Recorder(string.IsNullOrEmpty(samplerName) ? null : ProfilerMetrics.Get(samplerName, ProfilerCategory.Scripts, false));
        }

        public bool isValid
        {
            get { return _metric != null; }
        }

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_recording == null || value == _enabled)
                {
                    return;
                }
                _enabled = value;
                if (value)
                {
                    _recording.Start();
                }
                else
                {
                    _recording.Stop();
                    _recording.Reset();
                }
            }
        }

        public long gpuElapsedNanoseconds
        {
            get { return 0; }
        }
    }
}
