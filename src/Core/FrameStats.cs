using System.Text;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using Unity.Profiling;
using Debug = UnityEngine.Debug;

namespace Core {
    /// <summary>
    /// Publishes frame times as profiler counters. The counters use the Count unit, so the profiler
    /// shows plain numbers, which are milliseconds by their names.
    /// </summary>
    public sealed class FrameStats : MonoBehaviour {
        // The frame's GPU and main-thread times, published as profiler counters.
        private static readonly ProfilerCounterValue<float> Gpu =
            new ProfilerCounterValue<float>(ProfilerCategory.Render, "Frame GPU ms", ProfilerMarkerDataUnit.Count,
                ProfilerCounterOptions.FlushOnEndOfFrame);
        private static readonly ProfilerCounterValue<float> Main =
            new ProfilerCounterValue<float>(ProfilerCategory.Render, "Frame Main ms", ProfilerMarkerDataUnit.Count,
                ProfilerCounterOptions.FlushOnEndOfFrame);
        // What the game did by hand in the frame for its renderers, summed.
        private static readonly ProfilerCounterValue<float> Render =
            new ProfilerCounterValue<float>(ProfilerCategory.Render, "Frame Render ms", ProfilerMarkerDataUnit.Count,
                ProfilerCounterOptions.FlushOnEndOfFrame);
        // The part of the frame spent waiting on the present.
        private static readonly ProfilerCounterValue<float> Waited =
            new ProfilerCounterValue<float>(ProfilerCategory.Render, "Frame Present Wait ms", ProfilerMarkerDataUnit.Count,
                ProfilerCounterOptions.FlushOnEndOfFrame);

        /// <summary>
        /// A dedicated server gets no readout at all.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin() {
            if (Headless.Active) return;
            // Hidden, never saved, and kept across scene loads, so exactly one copy lives for the
            // whole run.
            var go = new GameObject("Frame Stats") {
                hideFlags = HideFlags.HideAndDontSave
            };
            DontDestroyOnLoad(go);
            go.AddComponent<FrameStats>();
        }

        // Which of the things that build the world while it is being loaded is
        // still at it, so the readout shows what is going on rather than nothing.
        private static string Streaming() {
            // The build-queue count always shows, and each builder still busy is appended after
            // it, comma-separated.
            var r = new StringBuilder($" | builds waiting {Environment.BuildQueue.Left}");
            if (Environment.Grass.Busy) r.Append(", grass");
            if (Environment.GroundClutter.Busy) r.Append(", clutter");
            if (Environment.SurfaceTiles.Busy) r.Append(", surfaces");
            if (Environment.WaterArea.Busy) r.Append(", water");
            if (Environment.ValleyRelief.Busy) r.Append(", land");
            if (World.BakedSheets.Busy) r.Append(", sheets");
            return r.ToString();
        }

        private float _since;
        private int _frames;
        private int _late;
        private readonly FrameTiming[] _timings = new FrameTiming[1];
        private double _gpu;
        private double _main;
        private float _gpuMost;
        private float _mainMost;
        private float _frameMost;

        /// <summary> Seconds between readouts in the log, in a development build. </summary>
        private const float ReadoutEvery = 5f;

        /// <summary> A frame longer than this, in milliseconds, counts as late. </summary>
        private const float LateMs = 1000f / 30f;

        // Each frame: the last finished frame's timings go to the counters and to PerfLog, and a
        // development build writes what it saw to the log now and then.
        private void Update() {
            FrameTimingManager.CaptureFrameTimings();
            GpuSpan.Publish();

            float frame = Time.unscaledDeltaTime * 1000f;
            _frameMost = Mathf.Max(_frameMost, frame);
            if (frame > LateMs) _late++;
            _frames++;

            if (FrameTimingManager.GetLatestTimings(1, _timings) > 0) {
                FrameTiming timing = _timings[0];
                Gpu.Value = (float)timing.gpuFrameTime;
                Main.Value = (float)timing.cpuMainThreadFrameTime;
                Render.Value = (float)timing.cpuRenderThreadFrameTime;
                Waited.Value = (float)timing.cpuMainThreadPresentWaitTime;

                _gpu += timing.gpuFrameTime;
                _main += timing.cpuMainThreadFrameTime;
                _gpuMost = Mathf.Max(_gpuMost, (float)timing.gpuFrameTime);
                _mainMost = Mathf.Max(_mainMost, (float)timing.cpuMainThreadFrameTime);

                Reports.PerfLog.Frame(timing);
            }

            _since += Time.unscaledDeltaTime;
            if (_since < ReadoutEvery) return;

            if (Debug.isDebugBuild)
                Debug.Log($"[FrameStats] {_frames / _since:0.0} fps, main {_main / _frames:0.0} ms (most {_mainMost:0.0}), " +
                          $"gpu {_gpu / _frames:0.0} ms (most {_gpuMost:0.0}), longest frame {_frameMost:0.0} ms, late {_late}" +
                          Streaming());

            _since = 0f;
            _frames = 0;
            _late = 0;
            _gpu = _main = 0;
            _gpuMost = _mainMost = _frameMost = 0f;
        }
    }
}
