using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Animals;
using Environment;
using UI.Pixel;
using Unity.Profiling;
using Unity.Profiling.LowLevel;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering.Universal;

namespace Core
{
	using Camera = UnityEngine.Camera;
	/// <summary>
	/// Runs the game from the menu for a number of seconds, times every frame, and logs the average and
	/// 1% low frame rates, the driver's GPU and main thread times and the GPU profiler markers.
	///
	/// <c>-shot FILE</c> saves a screenshot halfway through, <c>-off post,hdr,light,grass</c> switches those
	/// passes off, and <c>-profile FILE</c> records a profiler log in a development build.
	///
	/// <code>Unity -batchmode -bench 30</code>
	/// </summary>
	public sealed class Bench : MonoBehaviour
	{
		/// <summary>The directions the run steers in turn, five seconds each.</summary>
		static readonly Vector2[] Sides = { Vector2.right, Vector2.up, Vector2.left, Vector2.down };

		float _seconds;
		/// <summary>
		/// Read once, when the component is created. Cleared after the screenshot so only one is
		/// taken.
		/// </summary>
		string _shot = Shot();
		float _offAgain;
		static string Shot()
		{
			var args = System.Environment.GetCommandLineArgs();
			// Stopping one short ignores a flag that is the last argument, with no value after it.
			for (var i = 0; i < args.Length - 1; i++) if (args[i] == "-shot") return args[i + 1];
			return null;
		}

		/// <summary>Starts a run when the command line has <c>-bench SECONDS</c>.</summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Boot()
		{
			var args = System.Environment.GetCommandLineArgs();
			var seconds = 0f;
			for (var i = 0; i < args.Length - 1; i++)
				if (args[i] == "-bench") float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
			if (seconds <= 0f) return;
			// Keeps frames coming when the window loses focus.
			Application.runInBackground = true;
			// Vsync off and no frame target, so frame times measure the work, not the display's
			// refresh.
			QualitySettings.vSyncCount = 0;
			Application.targetFrameRate = -1;
			var bench = new GameObject("Bench");
			// Survives the load from MainMenu into MainGame.
			DontDestroyOnLoad(bench);
			bench.AddComponent<Bench>()._seconds = seconds;
		}

		/// <summary>The passes named to leave off&mdash;<c>post</c>, <c>hdr</c>, <c>light</c> or <c>grass</c>&mdash;given by <c>-off</c>.</summary>
		static readonly string[] Left = Leaving();
		static string[] Leaving()
		{
			var args = System.Environment.GetCommandLineArgs();
			// Split on commas with no trimming and matched exactly: "post, hdr" leaves " hdr"
			// unmatched.
			for (var i = 0; i < args.Length - 1; i++) if (args[i] == "-off") return args[i + 1].Split(',');
			return new string[0];
		}
		void Off()
		{
			// Once a second, so what loads later is switched off too.
			if (Left.Length == 0 || Time.unscaledTime < _offAgain) return;
			_offAgain = Time.unscaledTime + 1f;
			var camera = Camera.main;
			if (camera != null && Array.IndexOf(Left, "post") >= 0
			    && camera.TryGetComponent(out UniversalAdditionalCameraData extra)) extra.renderPostProcessing = false;
			if (camera != null && Array.IndexOf(Left, "hdr") >= 0) camera.allowHDR = false;
			if (Array.IndexOf(Left, "light") >= 0 && WorldLight.WorldLighting.Instance != null) WorldLight.WorldLighting.Instance.enabled = false;
			if (Array.IndexOf(Left, "grass") >= 0)
				foreach (var grass in FindObjectsByType<Grass>(FindObjectsSortMode.None))
					foreach (var fur in grass.GetComponentsInChildren<Renderer>()) fur.enabled = false;
		}

		void Update()
		{
			Off();
		}

		/// <summary>The profiler log file given by <c>-profile</c>.</summary>
		static string Profiled()
		{
			// A development build only.
			if (!Debug.isDebugBuild) return null;
			var args = System.Environment.GetCommandLineArgs();
			for (var i = 0; i < args.Length - 1; i++) if (args[i] == "-profile") return args[i + 1];
			return null;
		}

		IEnumerator Start()
		{
			while (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu") yield return null;
			yield return new WaitForSecondsRealtime(2);
			Games.Money.StartOver();
			Games.Gambler.StartOver();
			LoadingScreen.Load("MainGame", LoadingScreen.Starting());
			while (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainGame" || LoadingScreen.IsUp) yield return null;
			yield return new WaitForSecondsRealtime(8); // let the world stream in around the spawn point

			// Say whether each horse runs from its baked sheets or live.
			foreach (var horse in FindObjectsByType<Animals.Horse>(FindObjectsSortMode.None))
			{
				var why = horse.NotBaked();
				Debug.Log("[Bench] horse " + horse.name + ": " +
					(why.Length == 0 ? "from its sheets" + horse.BakedSize : "live - " + why));
			}

			var frames = new List<float>();
			var t = 0f;
			double gpu = 0, main = 0;
			var timed = 0;
			var timing = new FrameTiming[1];
			var record = Profiled();
			// 512 << 20 is 536,870,912 bytes, 512 MB.
			if (record != null) { Profiler.maxUsedMemory = 512 << 20; Profiler.logFile = record; Profiler.enableBinaryLog = true; Profiler.enabled = true; }
			// Record every GPU marker the profiler offers.
			var spans = new List<(string, ProfilerRecorder)>();
			var markers = new List<ProfilerRecorderHandle>();
			ProfilerRecorderHandle.GetAvailable(markers);
			foreach (var marker in markers)
			{
				var name = ProfilerRecorderHandle.GetDescription(marker).Name;
				// The match needs "GPU " with the trailing space. Each keeps at most its last 4096
				// per-frame sums.
				if (name.StartsWith("GPU ")) spans.Add((name, ProfilerRecorder.StartNew(ProfilerCategory.Render, name, 4096,
					ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame)));
			}
			while (t < _seconds)
			{
				// Changes direction every 5 s: t = 12 gives index 2, left. The cycle repeats every
				// 20 s.
				Controls.Steered = Sides[Mathf.FloorToInt(t / 5) % Sides.Length];
				if (_shot != null && t >= _seconds * 0.5f) { ScreenCapture.CaptureScreenshot(_shot); _shot = null; } // one frame of the play, from the middle of the run
				yield return null;
				// Read after the yield, so it is the time of the frame just finished.
				frames.Add(Time.unscaledDeltaTime * 1000f);
				t += Time.unscaledDeltaTime;
				// The driver's own timings, counted for frames that report a GPU time.
				FrameTimingManager.CaptureFrameTimings();
				// Frames without a GPU time are skipped, so both averages divide by timed, not by
				// the frame count.
				if (FrameTimingManager.GetLatestTimings(1, timing) > 0 && timing[0].gpuFrameTime > 0)
				{
					gpu += timing[0].gpuFrameTime;
					main += timing[0].cpuMainThreadFrameTime;
					timed++;
				}
			}
			Controls.Steered = Vector2.zero;
			if (record != null) { Profiler.enabled = false; Profiler.enableBinaryLog = false; Profiler.logFile = ""; }

			frames.Sort();
			var average = 0f;
			foreach (var f in frames) average += f;
			// Never empty: a run starts only with seconds above 0, so the loop adds at least one
			// frame.
			average /= frames.Count;
			// The 99th percentile - a stutter a player feels more of than the average says.
			var slow = frames[Mathf.Min(frames.Count - 1, Mathf.FloorToInt(frames.Count * 0.99f))];
			Debug.Log(string.Format(
				"[Bench] {0}{1}, {2:P0} drawn, {3}x{4} | {5} frames in {6:F1} s | avg {7:F1} fps ({8:F1} ms) | 1% low {9:F1} fps ({10:F1} ms)",
				Detail.Names[(int)Detail.Current], Left.Length == 0 ? "" : " without " + string.Join(",", Left),
				Detail.Scale, Screen.width, Screen.height, frames.Count, t,
				1000f / average, average, 1000f / slow, slow) +
				(timed > 0 ? string.Format(" | GPU avg {0:F1} ms, main thread avg {1:F1} ms", gpu / timed, main / timed)
				: " | no driver timings"));
			foreach (var (method, recorder) in spans)
			{
				// Markers with no samples are not logged but are still disposed.
				if (recorder.Count > 0) Debug.Log(string.Format("[Bench] {0}: {1:F2} ms a frame", method, SpanMs(recorder)));
				recorder.Dispose();
			}
			Application.Quit();
		}

		/// <summary>The average of a recorder's samples, converted from nanoseconds to milliseconds; a float marker's sample is read from the bit pattern of the float it holds.</summary>
		static double SpanMs(ProfilerRecorder recorder)
		{
			double total = 0;
			var floats = recorder.DataType == ProfilerMarkerDataType.Float;
			for (var i = 0; i < recorder.Count; i++)
			{
				var sample = recorder.GetSample(i).Value;
				total += floats ? BitConverter.Int32BitsToSingle((int)sample) : sample;
			}
			return total / recorder.Count / 1e6;
		}
	}
}
