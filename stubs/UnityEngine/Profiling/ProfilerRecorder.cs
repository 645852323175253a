// Stand-in for Unity.Profiling's ProfilerRecorder: reads a named marker's time or counter's value, a sample each frame (or each marker sample).
using System;
using Unity.Profiling.LowLevel;
using Unity.Profiling.LowLevel.Unsafe;

namespace Unity.Profiling
{
    public readonly struct ProfilerRecorderSample
    {
        private readonly long _value;
        private readonly long _count;

        internal ProfilerRecorderSample(long value, long count)
        {
            _value = value;
            _count = count;
        }

        public long Value
        {
            get { return _value; }
        }

        public long Count
        {
            get { return _count; }
        }
    }

    public struct ProfilerRecorder : IDisposable
    {
        private readonly ProfilerRecording _recording;

        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            ProfilerMetrics.Touch();
            ProfilerMetric metric = ProfilerMetrics.Find(statName) ?? ProfilerMetrics.Get(statName, category, false);
            _recording = new ProfilerRecording(metric, capacity, options);
            if ((options & ProfilerRecorderOptions.StartImmediately) != 0)
            {
                _recording.Start();
            }
        }

        public ProfilerRecorder(string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(ProfilerCategory.Scripts, statName, capacity, options)
        {
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return new ProfilerRecorder(category, statName, capacity, options | ProfilerRecorderOptions.StartImmediately);
        }

        public static ProfilerRecorder StartNew(string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return StartNew(ProfilerCategory.Scripts, statName, capacity, options);
        }

        public bool Valid
        {
            get { return _recording != null && !_recording.Disposed; }
        }

        public bool IsRunning
        {
            get { return Valid && _recording.Running; }
        }

        public ProfilerMarkerDataType DataType
        {
            get { return Live().Metric.DataType; }
        }

        public int Count
        {
            get { return Live().Count; }
        }

        public int Capacity
        {
            get { return Live().Capacity; }
        }

        /// <summary>The last frame's figure (or the last sample).</summary>
        public long LastValue
        {
            get { return Live().Last.Value; }
        }

        public ProfilerRecorderSample GetSample(int index)
        {
            return Live().Get(index);
        }

        public void Start()
        {
            Live().Start();
        }

        public void Stop()
        {
            Live().Stop();
        }

        public void Reset()
        {
            Live().Reset();
        }

        public void Dispose()
        {
            if (_recording == null || _recording.Disposed)
            {
                return;
            }
            _recording.Stop();
            _recording.Disposed = true;
        }

        private ProfilerRecording Live()
        {
            if (!Valid)
            {
                throw new InvalidOperationException("ProfilerRecorder object is not initialized or has been disposed.");
            }
            return _recording;
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    /// <summary>Names one of the markers or counters there are.</summary>
    public readonly struct ProfilerRecorderHandle
    {
        internal readonly ulong _id;

        internal ProfilerRecorderHandle(ulong id)
        {
            _id = id;
        }

        public bool Valid
        {
            get { return ProfilerMetrics.ById(_id) != null; }
        }

        /// <summary>Fills the list with a handle for each marker and counter made so far.</summary>
        public static void GetAvailable(System.Collections.Generic.List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            if (outRecorderHandleList == null)
            {
                throw new ArgumentNullException(nameof(outRecorderHandleList));
            }
            ProfilerMetrics.Touch();
            outRecorderHandleList.Clear();
            foreach (ProfilerMetric metric in ProfilerMetrics.All())
            {
                outRecorderHandleList.Add(new ProfilerRecorderHandle((ulong)metric.Id));
            }
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            ProfilerMetric metric = ProfilerMetrics.ById(handle._id);
            if (metric == null)
            {
                throw new ArgumentException("ProfilerRecorderHandle is not initialized or is not available", nameof(handle));
            }
            return new ProfilerRecorderDescription(metric);
        }
    }

    public readonly struct ProfilerRecorderDescription
    {
        private readonly ProfilerMetric _metric;

        internal ProfilerRecorderDescription(ProfilerMetric metric)
        {
            _metric = metric;
        }

        public string Name
        {
            get { return _metric?.Name; }
        }

        public ProfilerCategory Category
        {
            get { return _metric?.Category ?? default; }
        }

        public ProfilerMarkerDataType DataType
        {
            get { return _metric?.DataType ?? default; }
        }
    }
}
