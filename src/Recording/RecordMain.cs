using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Recording
{
  /// <summary>
  /// Read with JsonUtility, so fields absent from the file keep these defaults.
  /// </summary>
  [Serializable]
  public class RecordJob
  {
    public string name = "clip"; // file stem
    public string outDir = "";
    public string scene = ""; // e.g. Assets/Scenes/Unity/Forkwood.unity ("" = keep)
    public string shot = "";
    public string ffmpeg = "";
    public int width = 1920, height = 1080;
    public int frames = 100;       // bench: the number of timed frames
    public int fps = 20;
    public bool bench = false;     // time the frames, no video
    /// <summary>
    /// Must hold two entries, since Hold and Placed read at[0] and at[1]. to and player count only
    /// when they have exactly two.
    /// </summary>
    public float[] at = new float[]{0, 0};
    public float size = 5f;
    public float tosize = -1f;     // default: steady
    public string follow = "";     // object to hold center on
    public float hour = -1;        // 0..24: the day/night hour
    public string weather = "";
    public string look = "pop";  // "pop" applies the showcase grading
    public float sat = -2f;
    public float settle = 3f;      // real s before the first frame
    public float loadWait = 120f;  // real s to wait for the game camera
    public int seed = 1438;
    public int crf = 12;     // higher = smaller and coarser
    public bool flip = true;       // frames are bottom-up; vflip at encode
    public float[] to = null;            // where the camera moves to (default: at)
    public float[] player = null;        // where to stand the player (default: at)
    public bool loop = false;            // render a seamless lap
    public int loopframes = 0;           // the lap length in frames (default: frames)
    public bool pngs = false;            // keep the per-frame stills next to the video
  }

  // Renders a showcase clip from a job file given on the command line: each
  // frame is rendered into a texture, read back from the GPU and handed to
  // ffmpeg (or, for a bench, only timed).
  [DefaultExecutionOrder(32000)]
  public class Recorder : MonoBehaviour
  {
    [Serializable]
    class Report
    {
      public bool ok;
      public string why;
      public int frames;
      public float seconds;
      public bool pngsUpright;
    }

    public static bool On { get; private set; }
    public static RecordJob Job { get; private set; }

    readonly Stopwatch _clock = Stopwatch.StartNew();
    int            _n = -1;           // frame in flight, -1 before the loop
    IShot          _shot;
    int            _asked, _got;      // readbacks that came, out of those requested
    bool           _ended;
    Transform      _followed;
    RenderTexture  _rt;
    UnityEngine.Camera _cam;          // the game's camera, reused every frame
    FramePipe      _pipe;             // a thread doing png + ffmpeg
    string         _failed;
    float          _shadowsWas = -1f; // the cloud shadows, restored at the end
    float[]        _times;  // bench: ms per frame

    // Runs in every player; it only arms when the command line has -record
    // with a job file.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
      // A player only: the editor is left alone.
      if (Application.isEditor)
      {
        return;
      }

      var args = System.Environment.GetCommandLineArgs();
      string path = null;
      // Stops one short so a value follows -record; the last -record wins.
      for (int i = 0; i < args.Length - 1; i++)
      {
        if (args[i] == "-record")
        {
          path = args[i + 1];
        }
      }

      if (path == null)
      {
        return;
      }

      // An unreadable job file throws here, before On is set.
      Job = JsonUtility.FromJson<RecordJob>(File.ReadAllText(path));
      On = true;
      Application.runInBackground = true; // keep rendering without focus
      QualitySettings.vSyncCount = 0;
      Application.targetFrameRate = -1;
      // Seeds the scene's UnityEngine.Random so the same seed repeats the scene.
      UnityEngine.Random.InitState(Job.seed);
      AudioListener.volume = 0; // a recording is silent
      AudioListener.pause = true;
      // Stand the player where the job says as soon as the scene is loaded.
      SceneManager.sceneLoaded += Placed;
      var go = new GameObject("Recorder");
      DontDestroyOnLoad(go);
      go.AddComponent<Recorder>();
    }

    static void Placed(Scene scene, LoadSceneMode mode)
    {
      // With scene "" every loaded scene qualifies.
      if (!string.IsNullOrEmpty(Job.scene) && scene.path != Job.scene)
      {
        return;
      }

      var to = Job.player is { Length: 2 } ? Job.player : Job.at;
      foreach (var root in scene.GetRootGameObjects())
      {
        // Only root objects named exactly "Player"; z is kept.
        if (root.name != "Player")
        {
          continue;
        }

        root.transform.position = new Vector3(to[0], to[1], root.transform.position.z);
        if (root.GetComponent<Rigidbody2D>() is { } body)
        {
          // The body is moved as well, so the next physics step starts from the new place.
          body.position = new Vector2(to[0], to[1]);
        }
      }
    }

    IEnumerator Start()
    {
      var job = Job;
      for (int i = 0; Array.IndexOf(System.Environment.GetCommandLineArgs(),
        "-hidewindow") >= 0 && i < 10; i++)
      {
        HideWindow();
        yield return null;
      }

      if (!string.IsNullOrEmpty(job.outDir))
      {
        Directory.CreateDirectory(job.outDir);
      }
      Log($"job {job.name} {job.width}x{job.height} {job.frames} frames");

      if (!string.IsNullOrEmpty(job.scene) &&
        SceneManager.GetActiveScene().path != job.scene)
      {
        var loading = SceneManager.LoadSceneAsync(job.scene);
        // LoadSceneAsync gives null for a scene it cannot find, which ends this wait at once.
        while (loading is { isDone: false })
        {
          yield return null;
        }
      }

      // Wait for the game camera, at most loadWait seconds.
      float until = Time.realtimeSinceStartup + job.loadWait;
      while (Camera.CameraMovement.Active == null &&
        Time.realtimeSinceStartup < until)
      {
        yield return null;
      }

      if (Camera.CameraMovement.Active == null)
      {
        Fail("no game camera");
        yield break;
      }

      // Park the camera on the first view and wait at least 2 s, and until
      // the world build and the loading screen are done.
      Hold(0);
      // This shares the loadWait deadline set above, so loadWait bounds both waits together.
      float least = Time.realtimeSinceStartup + 2f;
      while ((Time.realtimeSinceStartup < least ||
          Environment.BuildQueue.Busy || UI.Pixel.LoadingScreen.IsUp) &&
        Time.realtimeSinceStartup < until)
      {
        Hold(0);
        yield return null;
      }

      Log($"world built after {Time.realtimeSinceStartup:0.0} s");

      Dress(job);
      if (!string.IsNullOrEmpty(job.shot))
      {
        try
        {
          var asm = Assembly.LoadFrom(job.shot);
          foreach (var t in asm.GetTypes())
          {
            // Every concrete IShot is created; the last one found is kept.
            if (typeof(IShot).IsAssignableFrom(t) && !t.IsAbstract)
            {
              _shot = (IShot)Activator.CreateInstance(t);
            }
          }

          if (_shot == null)
          {
            throw new Exception("no IShot in " + job.shot);
          }

          _shot.Setup();
        }
        catch (Exception e)
        {
          Fail("shot setup: " + e);
          yield break;
        }
      }

      // Let the scene's own scripts take their placement in (saved position,
      // objects that move themselves) before the first frame is read.
      float settled = Time.realtimeSinceStartup + job.settle;
      while (Time.realtimeSinceStartup < settled)
      {
        Hold(0);
        yield return null;
      }

      if (job.follow.Length > 0)
      {
        // Found by name among the active objects.
        if (GameObject.Find(job.follow) is { } f)
        {
          _followed = f.transform;
        }
      }

      _cam = Camera.CameraMovement.Active.GetComponent<UnityEngine.Camera>();

      if (job.bench)
      {
        // Timed frames: no vsync, no frame cap, and the game runs on real time.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        // 0 returns the game to real time.
        Time.captureDeltaTime = 0;
        // At least one slot, so frames 0 still leaves WriteTimes an array.
        _times = new float[Mathf.Max(1, job.frames)];
        Guard(() =>
        {
          _shot?.Begin();
        });
        // One frame passes after Begin before _n = 0, so the first timed delta does not carry the
        // Begin call.
        yield return null;
        _n = 0;
        Log("bench");
        yield break;
      }

      _rt = new RenderTexture(job.width, job.height, 24, RenderTextureFormat.ARGB32);
      // A single frame makes no video, only a still. With name "clip" that is clip_f0000.png.
      bool one = job.frames <= 1;
      _pipe = new FramePipe(job, Path.Combine(job.outDir, job.name + ".mp4"),
        Path.Combine(job.outDir, job.name + "_f"), !one,
        one || job.pngs);
      // Subscribed only once _pipe exists, because Rendered feeds it.
      RenderPipelineManager.endCameraRendering += Rendered;
      // A few warm-up renders into the texture before the clock starts.
      for (int i = 0; i < 3; i++)
      {
        Hold(0);
        _cam.targetTexture = _rt;
        if (Application.isBatchMode)
        {
          _cam.Render();
        }
        yield return null;
      }

      // Game time steps a fixed amount per frame however long a render takes. At fps 20 that is
      // 0.05 s.
      Time.captureDeltaTime = 1 / (float)job.fps;
      if (job.loop)
      {
        // The lap in seconds, with loopframes 0 meaning frames: 100 frames at 20 fps is 5 s.
        Showcase.LoopClock.Begin((float)(job.loopframes > 0 ? job.loopframes :
          job.frames) / job.fps);
        // Cloud shadows drift with time and would break the seamless lap;
        // they are restored at the end.
        if (FindFirstObjectByType<WorldLight.WorldLighting>() is { } light)
        {
          // If there is no WorldLighting, _shadowsWas stays -1 and End restores nothing.
          _shadowsWas = light.cloudShadows;
          light.cloudShadows = 0;
        }
      }

      Guard(() =>
      {
        _shot?.Begin();
      });
      yield return null;
      _n = 0;
      Log("recording");
    }

    // Sets the scene up for the clip: stops the clock, shows the hour, picks
    // the weather and applies the showcase grading.
    static void Dress(RecordJob job)
    {
      if (World.WorldClock.Instance != null)
      {
        World.WorldClock.Instance.Pause(); // a record runs no game time of its own
      }

      if (job.hour >= 0)
      {
        Showcase.Photo.ShowHour(job.hour);
      }

      if (job.weather.Length > 0 && World.WeatherSystem.Instance != null)
      {
        var sys = World.WeatherSystem.Instance;
        // The first state whose name contains the wanted one, in any case.
        string want = null;
        foreach (var state in sys.states)
        {
          // Case-insensitive containment, first in list order, so "rain" would match a state named
          // HeavyRain.
          if (state != null &&
            state.name.ToLower().Contains(job.weather.ToLower()))
          {
            want = state.name;
            break;
          }
        }

        if (want != null)
        {
          sys.SetWeather(want, 0, true);
        }
        else
        {
          Log("no weather " + job.weather);
        }
      }

      if (job.look == "pop")
      {
        if (FindFirstObjectByType<World.PostEffects>() is { } fx)
        {
          fx.saturation = job.sat;
          fx.grain = 0.04f;
          fx.wetDrain = 6;
        }
        if (FindFirstObjectByType<WorldLight.WorldGrading>() is { } grade)
        {
          grade.nightSaturation = -6;
          grade.stormSaturation = -2;
        }
      }
    }

    // Keeps the audio off and ticks the shot every frame.
    void Update()
    {
      // Set every frame, so anything that turns audio back on is undone within a frame.
      AudioListener.volume = 0;
      AudioListener.pause = true;
      if (_shot != null && !_ended)
      {
        Guard(_shot.Tick);
      }
    }

    void LateUpdate()
    {
      // Nothing happens before the loop starts or after End.
      if (_n < 0 || _ended)
      {
        return;
      }

      if (Job.bench)
      {
        if (_n >= Job.frames)
        {
          StartCoroutine(End("ok"));
          return;
        }

        // The previous frame's real duration in ms, e.g. 16.7 at 60 fps.
        _times[_n] = Time.unscaledDeltaTime * 1000;
        // t runs 0..1 across the frames: with frames 100, frame 99 gives 1. A single frame keeps t
        // at 0 and avoids dividing by zero.
        Hold(Job.frames > 1 ? (float)_n / (Job.frames - 1) : 0);
        int at = _n++;
        Guard(() =>
        {
          _shot?.Frame(at);
        });
        return; // still render: the cost being measured is the game's render
      }

      if (_n >= Job.frames)
      {
        Time.captureDeltaTime = 0;
        // Waits until every requested readback has come back, so Finish never closes the pipe
        // ahead of a frame.
        if (_got >= _asked)
        {
          StartCoroutine(End("ok"));
        }

        return;
      }

      float t = Job.frames > 1 ? (float)_n / (Job.frames - 1) : 0;
      Hold(t);
      if (Job.loop)
      {
        // Frame 40 at 20 fps puts the lap clock at 2 s.
        Showcase.LoopClock.At(_n / (float)Job.fps);
      }

      int i = _n;
      Guard(() =>
      {
        _shot?.Frame(i);
      });
      _cam.targetTexture = _rt;
      if (Application.isBatchMode)
      {
        _cam.Render(); // guarantee one render between readbacks
      }
    }

    // After the game camera has rendered into the texture, ask for its
    // pixels; every other camera is skipped.
    void Rendered(ScriptableRenderContext context, UnityEngine.Camera cam)
    {
      if (cam != _cam || _n < 0 || _n >= Job.frames || _ended)
      {
        return; // the editor's own SceneView cameras too
      }

      // _n advances here rather than in LateUpdate, so a frame counts only once the game camera
      // actually rendered it.
      int i = _n++;
      _asked++;
      // Read back asynchronously; the data arrives on the main thread.
      AsyncGPUReadback.Request(_rt, 0, TextureFormat.RGBA32, r =>
      {
        _got++;
        if (r.hasError)
        {
          // The frame is dropped and the clip goes on, but the report ends not ok.
          _failed = "readback failed at frame " + i;
          return;
        }

        // ToArray copies the data out of the readback buffer before the callback returns.
        _pipe.Add(i, r.GetData<byte>().ToArray());
      });
    }

    void Hold(float t)
    {
      var cam = Camera.CameraMovement.Active;
      if (cam == null)
      {
        return;
      }

      var job = Job;
      var from = new Vector2(job.at[0], job.at[1]);
      var to = job.to is { Length: 2 } ? new Vector2(job.to[0], job.to[1]) : from;
      // For example, t 0.25 gives e 0.15625.
      float e = t * t * (3 - 2 * t); // ease in and out: the bounds are no jump
      var target = Vector2.Lerp(from, to, e);
      // Following overrides the at/to path, and a shot's Aim overrides both.
      if (_followed != null)
      {
        target = (Vector2)_followed.position + Vector2.up * 0.6f;
      }
      if (_shot != null && _shot.Aim(out var aim))
      {
        target = aim;
      }

      float size = Mathf.Lerp(job.size,
        job.tosize > 0 ? job.tosize : job.size, e);
      if (_shot != null && _shot.Size(out var shotSize))
      {
        size = shotSize;
      }
      // Park the camera controller, and the camera itself, on the target.
      cam.Hold(target, size);
      cam.transform.position = new Vector3(target.x, target.y,
        cam.transform.position.z);
      cam.GetComponent<UnityEngine.Camera>().orthographicSize = size;
    }

    // A shot must not kill the clip: report, and keep rendering what can render.
    void Guard(Action a)
    {
      try
      {
        a();
      }
      catch (Exception e)
      {
        UnityEngine.Debug.LogException(e);
        // Only the first failure is kept.
        _failed ??= "shot: " + e.Message;
      }
    }

    void Fail(string why)
    {
      _failed = why;
      StartCoroutine(End("failed"));
    }

    IEnumerator End(string how)
    {
      // End runs once; later calls return at once.
      if (_ended)
      {
        yield break;
      }

      _ended = true;
      RenderPipelineManager.endCameraRendering -= Rendered;
      if (_cam != null)
      {
        _cam.targetTexture = null;
      }

      Guard(() =>
      {
        _shot?.End();
      });
      if (Job.loop)
      {
        Showcase.LoopClock.End();
        if (FindFirstObjectByType<WorldLight.WorldLighting>() is { } light &&
          _shadowsWas >= 0)
        {
          light.cloudShadows = _shadowsWas;
        }
      }
      _pipe?.Finish(); // drain the queue and close ffmpeg before the report
      if (_pipe?.Error is { } pe && _failed == null)
      {
        _failed = "frames: " + pe;
      }
      if (Job.bench && _times != null)
      {
        WriteTimes();
      }
      // Any failure recorded on the way, a shot exception too, makes the run not ok even when
      // every frame finished.
      bool ok = how == "ok" && _failed == null;
      var report = new Report { ok = ok, why = _failed ?? how,
        frames = Job.bench ? Mathf.Max(0, _n) : (_pipe?.Written ?? 0),
        seconds = (float)_clock.Elapsed.TotalSeconds,
        pngsUpright = true };
      string json = JsonUtility.ToJson(report, true);
      File.WriteAllText(Path.Combine(Job.outDir, Job.name + ".json"), json);
      Log($"done {report.why} {report.frames} frames in " +
        $"{report.seconds:0} s");
      yield return null;
      // Exit code 0 for ok, 2 otherwise.
      Application.Quit(ok ? 0 : 2);
    }

    static void Log(string s)
    {
      UnityEngine.Debug.Log("[Record] " + s);
    }

    void WriteTimes()
    {
      int n = Mathf.Clamp(_n, 0, _times.Length);
      // One value per line under the header "ms".
      var sb = new System.Text.StringBuilder("ms\n");
      for (int i = 0; i < n; i++)
      {
        sb.Append(_times[i].ToString("0.000",
          CultureInfo.InvariantCulture)).Append('\n');
      }

      File.WriteAllText(Path.Combine(Job.outDir, Job.name + "_frames.csv"),
        sb.ToString());
      if (n == 0)
      {
        return;
      }

      var sorted = new float[n];
      Array.Copy(_times, sorted, n);
      Array.Sort(sorted);
      // Floor rank, capped at the last element: n 100 gives q .95 index 95 and q .99 index 99.
      float At(float q) => sorted[Mathf.Min(n - 1, (int)(q * n))];
      int over = 0;
      foreach (float t in sorted)
      {
        if (t > 33.3f) // over a 30 fps frame
        {
          over++;
        }
      }
      Log($"bench p50 {At(.5f):0.0} p95 {At(.95f):0.0} p99 {At(.99f):0.0} " +
        $"max {sorted[n - 1]:0.0} over33 {over} of {n}");
    }

    static void HideWindow()
    {
    }
  }
}
