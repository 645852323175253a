using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace Core {
    // What the GPU says one of our renderers took of the current frame.
    //
    // A pair of command buffers brackets the work in a named sample, and a
    // Recorder reads that sample's GPU time back, a frame behind, into a
    // profiler counter of its own.
    public readonly struct GpuSpan : System.IDisposable {
        /// <summary>
        /// One pair of buffers and one counter per name, built on first use and kept for the life
        /// of the process.
        /// </summary>
        private static readonly Dictionary<string, Timed> All = new Dictionary<string, Timed>();

        private readonly CommandBuffer _end;

        private GpuSpan(CommandBuffer end) {
            _end = end;
        }

        public static GpuSpan Of(string name) {
            // Spans are timed in development builds only.
            if (!Debug.isDebugBuild) return default;
            if (!All.TryGetValue(name, out Timed t)) {
                t = new Timed {
                    begin = new CommandBuffer { name = name },
                    end = new CommandBuffer { name = name },
                    counter = new ProfilerCounterValue<float>(ProfilerCategory.Render, "GPU " + name,
                        ProfilerMarkerDataUnit.Count, ProfilerCounterOptions.FlushOnEndOfFrame)
                };
                // The samples are recorded into the buffers once, and the same buffers are
                // executed on every use.
                t.begin.BeginSample(name);
                t.end.EndSample(name);
                All[name] = t;
            }
            Graphics.ExecuteCommandBuffer(t.begin);
            // Dispose must be called exactly once for each Of, or the sample is left open or
            // closed twice.
            return new GpuSpan(t.end);
        }

        public void Dispose() {
            if (_end != null) Graphics.ExecuteCommandBuffer(_end);
        }

        // Called once a frame: adopts a recorder for any span that has none yet,
        // or whose recorder is no longer valid, and publishes what it measured.
        public static void Publish() {
            foreach (KeyValuePair<string, Timed> kv in All) {
                Timed t = kv.Value;
                // A recorder that is not valid yet is simply tried again on the next Publish.
                if (t.recorder == null || !t.recorder.isValid) {
                    t.recorder = Recorder.Get(kv.Key);
                    if (!t.recorder.isValid) continue;
                    t.recorder.enabled = true;
                }
                // Nanoseconds to milliseconds: 2,500,000 ns gives 2.5.
                t.counter.Value = t.recorder.gpuElapsedNanoseconds / 1e6f;
            }
        }

        private sealed class Timed {
            public CommandBuffer begin;
            public CommandBuffer end;
            public Recorder recorder;
            public ProfilerCounterValue<float> counter;
        }
    }
}
