// Stand-in for the profiler's native side: the named markers and counters, what each frame they gather, and the recorders reading them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Profiling.LowLevel;
using UnityEngine;

namespace Unity.Profiling
{
    /// <summary>
    /// One named marker or counter. A marker adds up the nanoseconds of its samples while some recorder
    /// listens to it (and costs nothing otherwise); a counter holds a value. At each frame's end the
    /// frame's figure goes to the listening recorders.
    /// </summary>
    internal sealed class ProfilerMetric
    {
        internal readonly int Id;
        internal readonly string Name;
        internal ProfilerCategory Category;
        internal ProfilerMarkerDataType DataType;
        internal ProfilerMarkerDataUnit Unit;
        internal readonly bool IsCounter;
        internal bool FlushEachFrame;
        internal bool ResetOnFlush;
        /// <summary>The engine's own figure, read at each frame's end (memory, draw counts).</summary>
        internal Func<long> Source;

        internal volatile int Listeners;
        private readonly List<ProfilerRecording> _recordings = new List<ProfilerRecording>();
        private long _frameSum;
        private int _frameCount;
        private long _value;

        internal ProfilerMetric(int id, string name, ProfilerCategory category, bool counter)
        {
            Id = id;
            Name = name;
            Category = category;
            IsCounter = counter;
            DataType = ProfilerMarkerDataType.Int64;
            Unit = counter ? ProfilerMarkerDataUnit.Count : ProfilerMarkerDataUnit.TimeNanoseconds;
        }

        internal void Listen(ProfilerRecording recording)
        {
            lock (this)
            {
                if (!_recordings.Contains(recording))
                {
                    _recordings.Add(recording);
                    Listeners = _recordings.Count;
                }
            }
        }

        internal void Unlisten(ProfilerRecording recording)
        {
            lock (this)
            {
                _recordings.Remove(recording);
                Listeners = _recordings.Count;
            }
        }

        /// <summary>A marker's sample of this many nanoseconds ended.</summary>
        internal void AddSample(long nanoseconds)
        {
            lock (this)
            {
                _frameSum += nanoseconds;
                _frameCount++;
                foreach (ProfilerRecording recording in _recordings)
                {
                    if (!recording.SumsFrames)
                    {
                        recording.Push(nanoseconds, 1);
                    }
                }
            }
        }

        /// <summary>A counter's value, as the bits of its data type.</summary>
        internal long Value
        {
            get { return System.Threading.Interlocked.Read(ref _value); }
            set { System.Threading.Interlocked.Exchange(ref _value, value); }
        }

        /// <summary>What a recorder reads as the figure so far: a counter's value, or the time a marker has taken this frame.</summary>
        internal long Current
        {
            get
            {
                if (IsCounter)
                {
                    return Value;
                }
                lock (this)
                {
                    return _frameSum;
                }
            }
        }

        /// <summary>Hands a counter's value to the recorders now.</summary>
        internal void SampleValue()
        {
            long value = Value;
            lock (this)
            {
                foreach (ProfilerRecording recording in _recordings)
                {
                    recording.Push(value, 1);
                }
            }
        }

        internal void EndFrame()
        {
            if (Source != null)
            {
                if (Listeners == 0)
                {
                    return;
                }
                Value = Source();
                SampleValue();
                return;
            }
            if (IsCounter)
            {
                if (FlushEachFrame)
                {
                    SampleValue();
                    if (ResetOnFlush)
                    {
                        Value = 0;
                    }
                }
                return;
            }
            lock (this)
            {
                foreach (ProfilerRecording recording in _recordings)
                {
                    if (recording.SumsFrames)
                    {
                        recording.Push(_frameSum, _frameCount);
                    }
                }
                _frameSum = 0;
                _frameCount = 0;
            }
        }
    }

    /// <summary>What one recorder has gathered: a ring of samples, the newest last.</summary>
    internal sealed class ProfilerRecording
    {
        internal readonly ProfilerMetric Metric;
        internal readonly bool SumsFrames;
        private readonly bool _wraps;
        private readonly ProfilerRecorderSample[] _samples;
        private int _first;
        private int _count;
        private bool _running;
        internal bool Disposed;
        internal ProfilerRecorderSample Last;

        internal ProfilerRecording(ProfilerMetric metric, int capacity, ProfilerRecorderOptions options)
        {
            Metric = metric;
            SumsFrames = (options & ProfilerRecorderOptions.SumAllSamplesInFrame) != 0;
            _wraps = (options & ProfilerRecorderOptions.WrapAroundWhenCapacityReached) != 0;
            _samples = new ProfilerRecorderSample[Math.Max(1, capacity)];
        }

        internal bool Running
        {
            get { return _running; }
        }

        internal int Count
        {
            get
            {
                lock (this)
                {
                    return _count;
                }
            }
        }

        internal int Capacity
        {
            get { return _samples.Length; }
        }

        internal void Start()
        {
            if (!_running && !Disposed)
            {
                _running = true;
                Metric.Listen(this);
            }
        }

        internal void Stop()
        {
            if (_running)
            {
                _running = false;
                Metric.Unlisten(this);
            }
        }

        internal void Reset()
        {
            lock (this)
            {
                _first = 0;
                _count = 0;
                Last = default;
            }
        }

        internal void Push(long value, int count)
        {
            lock (this)
            {
                var sample = new ProfilerRecorderSample(value, count);
                Last = sample;
                if (_count < _samples.Length)
                {
                    _samples[(_first + _count) % _samples.Length] = sample;
                    _count++;
                }
                else if (_wraps)
                {
                    _samples[_first] = sample;
                    _first = (_first + 1) % _samples.Length;
                }
            }
        }

        internal ProfilerRecorderSample Get(int index)
        {
            lock (this)
            {
                if (index < 0 || index >= _count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                return _samples[(_first + index) % _samples.Length];
            }
        }
    }

    /// <summary>Every marker and counter by name, and the frame's end that flushes them.</summary>
    internal static class ProfilerMetrics
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, ProfilerMetric> _byName = new Dictionary<string, ProfilerMetric>();
        private static readonly List<ProfilerMetric> _all = new List<ProfilerMetric>();
        private static long _frameBegan;
        private static long _mainThreadTicks;

        static ProfilerMetrics()
        {
            EngineHost.InputUpdate += BeginFrame;
            EngineHost.Rendering += EndFrame;
            // The engine's own figures: memory from the runtime, and the draws of a renderer that draws nothing.
            Builtin("Total Used Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, ProcessMemory.Used);
            // Unity reports here the memory its own allocators have reserved; this stub reports
            // the larger of the process's working set and private bytes instead.
            Builtin("Total Reserved Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, ProcessMemory.Reserved);
            // This reads the same working set as Total Used Memory, whereas in Unity the two
            // differ: Total Used Memory is what Unity's allocators track, and System Used Memory
            // is what the operating system counts for the process.
            Builtin("System Used Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, ProcessMemory.Used);
            Builtin("GC Used Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, () => GC.GetTotalMemory(false));
            Builtin("GC Reserved Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, () => GC.GetGCMemoryInfo().TotalCommittedBytes);
            // Unity gives the bytes the frame allocated; here the figure is read only at a frame's
            // end while some recorder listens, so the first reading ever is 0 and a reading after
            // frames with no listener covers those frames too.
            Builtin("GC Allocated In Frame", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, AllocatedInFrame);
            // Unity's Main Thread figure is the main thread's time for the frame; here it is the
            // Stopwatch time from the InputUpdate hook to the Rendering hook in nanoseconds
            // (166,667 ticks at a 10,000,000 Hz frequency give 16,666,700 ns), and 0 until the
            // first InputUpdate.
            Builtin("Main Thread", ProfilerCategory.Internal, ProfilerMarkerDataUnit.TimeNanoseconds, () => _mainThreadTicks * 1_000_000_000L / Stopwatch.Frequency);
            foreach (string name in new[] { "SetPass Calls Count", "Draw Calls Count", "Batches Count", "Triangles Count", "Vertices Count" })
            {
                // Unity fills these with the frame's real render statistics; here each stays 0.
                Builtin(name, ProfilerCategory.Render, ProfilerMarkerDataUnit.Count, () => 0L);
            }
        }

        private static long _allocatedBefore;

        private static long AllocatedInFrame()
        {
            long now = GC.GetTotalAllocatedBytes(false);
            long grown = _allocatedBefore == 0 ? 0 : now - _allocatedBefore;
            _allocatedBefore = now;
            return grown;
        }

        private static void Builtin(string name, ProfilerCategory category, ProfilerMarkerDataUnit unit, Func<long> source)
        {
            ProfilerMetric metric = Get(name, category, true);
            metric.Unit = unit;
            metric.Source = source;
        }

        /// <summary>The marker or counter of this name, made on first ask.</summary>
        internal static ProfilerMetric Get(string name, ProfilerCategory category, bool counter)
        {
            name ??= "";
            lock (_lock)
            {
                if (!_byName.TryGetValue(name, out ProfilerMetric metric))
                {
                    metric = new ProfilerMetric(_all.Count + 1, name, category, counter);
                    _byName[name] = metric;
                    _all.Add(metric);
                }
                return metric;
            }
        }

        internal static ProfilerMetric Find(string name)
        {
            lock (_lock)
            {
                return name != null && _byName.TryGetValue(name, out ProfilerMetric metric) ? metric : null;
            }
        }

        internal static ProfilerMetric ById(ulong id)
        {
            lock (_lock)
            {
                return id >= 1 && id <= (ulong)_all.Count ? _all[(int)id - 1] : null;
            }
        }

        internal static ProfilerMetric[] All()
        {
            lock (_lock)
            {
                return _all.ToArray();
            }
        }

        private static void BeginFrame()
        {
            _frameBegan = Stopwatch.GetTimestamp();
        }

        private static void EndFrame()
        {
            _mainThreadTicks = _frameBegan == 0 ? 0 : Stopwatch.GetTimestamp() - _frameBegan;
            foreach (ProfilerMetric metric in All())
            {
                metric.EndFrame();
            }
        }

        /// <summary>Makes sure the frame hooks are in place.</summary>
        internal static void Touch()
        {
        }
    }

    /// <summary>The process's memory as the operating system counts it.</summary>
    internal static class ProcessMemory
    {
        internal static long Used()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                return process.WorkingSet64;
            }
        }

        internal static long Reserved()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                return Math.Max(process.WorkingSet64, process.PrivateMemorySize64);
            }
        }
    }
}
