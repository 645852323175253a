// Stand-in for Unity.Profiling's ProfilerMarker: a named span of code; it is timed only while some recorder listens to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        [ThreadStatic]
        private static Stack<(ProfilerMetric, long)> _open;

        private readonly ProfilerMetric _metric;

        public ProfilerMarker(string name)
            : this(ProfilerCategory.Scripts, name)
        {
        }

        public ProfilerMarker(ProfilerCategory category, string name)
        {
            _metric = ProfilerMetrics.Get(name, category, false);
        }

        public void Begin()
        {
            if (_metric == null)
            {
                return;
            }
            // Pushed even when nobody listens, so each End finds its own Begin.
            (_open ??= new Stack<(ProfilerMetric, long)>()).Push((_metric, _metric.Listeners > 0 ? Stopwatch.GetTimestamp() : 0));
        }

        public void Begin(UnityEngine.Object contextUnityObject)
        {
            Begin();
        }

        public void End()
        {
            if (_metric != null)
            {
                EndAny();
            }
        }

        /// <summary>Ends the innermost sample open on this thread (Profiler.EndSample names none).</summary>
        internal void EndAny()
        {
            if (_open == null || _open.Count == 0)
            {
                return;
            }
            (ProfilerMetric metric, long began) = _open.Pop();
            if (began != 0)
            {
                metric.AddSample(Nanoseconds(Stopwatch.GetTimestamp() - began));
            }
        }

        public AutoScope Auto()
        {
            return new AutoScope(_metric, _metric != null && _metric.Listeners > 0 ? Stopwatch.GetTimestamp() : 0);
        }

        internal static long Nanoseconds(long ticks)
        {
            return (long)(ticks * (1_000_000_000.0 / Stopwatch.Frequency));
        }

        /// <summary>Ends the marker's sample when disposed; made by <see cref="Auto"/>.</summary>
        public readonly struct AutoScope : IDisposable
        {
            private readonly ProfilerMetric _metric;
            private readonly long _began;

            internal AutoScope(ProfilerMetric metric, long began)
            {
                _metric = metric;
                _began = began;
            }

            public void Dispose()
            {
                if (_began != 0)
                {
                    _metric.AddSample(Nanoseconds(Stopwatch.GetTimestamp() - _began));
                }
            }
        }
    }
}
