using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UI.Pixel;

namespace Showcase
{
    public class AutoCapture : MonoBehaviour
    {
        [Tooltip("The world loaded first, by its path. Empty takes the shots in the scene this is in.")]
        public string worldScene = "Assets/Scenes/MainGame/MainGame.unity";
        [Tooltip("With no shot points under it: a tour of its own round what is near the player.")]
        public bool tourWhenEmpty = true;
        [Range(1, 12)] public int tourPlaces = 3;
        [Tooltip("The people sent walking across shots, by their prefab paths.")]
        public string[] walkerPrefabs = new[]
        {
            "Assets/Prefabs/NPCs/NPC.prefab",
            "Assets/Prefabs/NPCs/Guards/Village Guard Peasant.prefab",
            "Assets/Prefabs/NPCs/Guards/Village Guard.prefab",
        };
        [Tooltip("Real seconds the world is given to settle before the first shot.")]
        [Min(0)] public float warmUp = 5f;
        public Core.Detail.Preset detail = Core.Detail.Preset.Ultra;
        public bool stopWhenDone = true;

        readonly List<Canvas> _hidden = new List<Canvas>();
        readonly List<GameObject> _walkers = new List<GameObject>();
        readonly List<Renderer> _playerHidden = new List<Renderer>();
        readonly System.Text.StringBuilder _index = new System.Text.StringBuilder();
        float _baseSize = 5f;

        Core.Detail.Preset _detailWas;

        void Awake()
        {
            _detailWas = Core.Detail.Current;
            Core.Detail.Set(detail);
            if (!string.IsNullOrEmpty(worldScene) && UnityEngine.SceneManagement.SceneManager.GetActiveScene().path != worldScene)
                DontDestroyOnLoad(gameObject);
        }

        void OnDestroy()
        {
            Core.Detail.Set(_detailWas);
            Time.captureDeltaTime = 0f;
            _look?.Dispose();
        }

        private PhotoLook _look;
        private string _folder;
        private Color32[] _cropped;

        private IEnumerator Start()
        {
            _folder = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Application.dataPath) ?? ".", "Captures",
                System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            System.IO.Directory.CreateDirectory(_folder);
            if (Screen.height < 1000)
            {
                Debug.LogWarning($"[Capture] the game view is {Screen.width}x{Screen.height} - set it to 1920x1080 for full-size pictures.");
            }

            // The world loads first, on its own: a capture has to work without an open saved game.
            if (!string.IsNullOrEmpty(worldScene) && UnityEngine.SceneManagement.SceneManager.GetActiveScene().path != worldScene)
            {
                var loading = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(System.IO.Path.GetFileNameWithoutExtension(worldScene));
                while (loading != null && !loading.isDone) yield return null;
            }

            // Wait for the game camera to come up and the loading screen to go.
            var settle = Time.realtimeSinceStartup + 30f;
            while ((Camera.CameraMovement.Active == null || LoadingScreen.IsUp) && Time.realtimeSinceStartup < settle)
                yield return null;

            var cam = Camera.CameraMovement.Active;
            if (cam == null) { Debug.LogError("[Capture] no game camera came up - nothing taken."); Done(); yield break; }
            _baseSize = cam.BaseSize;

            Core.Controls.Block(this, true);
            Cursor.visible = false;
            _look = new PhotoLook(transform, cam.GetComponent<UnityEngine.Camera>(), 1000f);

            // Let the world settle: particles in mid-air, mist at depth, trees turned in the wind.
            yield return Wait(warmUp, cam.transform.position, cam.BaseSize);

            var shots = new List<ShotPoint>(GetComponentsInChildren<ShotPoint>());
            if (shots.Count == 0 && tourWhenEmpty) shots = Tour();
            Debug.Log($"[Capture] {shots.Count} shots into {_folder}");

            for (var i = 0; i < shots.Count; i++)
            {
                if (shots[i] == null) continue;
                var name = $"{i + 1:00} {Clean(string.IsNullOrEmpty(shots[i].label) ? shots[i].name : shots[i].label)}";
                Debug.Log($"[Capture] {name}");
                yield return Take(shots[i], name);
            }

            System.IO.File.WriteAllText(System.IO.Path.Combine(_folder, "index.txt"), _index.ToString());
            Debug.Log($"[Capture] done - {shots.Count} shots in {_folder}");
            Done();
        }

        private void Done()
        {
            Time.captureDeltaTime = 0f;
            Core.TimeScale.Set(1f, "AutoCapture");
            Photo.ShowOverlays(_hidden);
            Core.Controls.Block(this, false);
        }

        // ---------------------------------------------------------------- shooting

        private IEnumerator Take(ShotPoint shot, string name)
        {
            var cam = Camera.CameraMovement.Active;
            if (cam == null) yield break;
            // Weather and time first.
            var weather = World.WeatherSystem.Instance;
            var state = Named(weather, shot.weather);
            if (state != null) weather.SetWeather(state, 0f, true);
            Photo.ShowHour(shot.hour);
            _look.Set((int)shot.look, shot.brightness, shot.vignette, shot.grain);
            ShowPlayer(shot.showPlayer);
            var middle = (Vector2)shot.transform.position;
            var size = shot.zoom;
            Walkers(shot, middle, cam.BaseSize / size);

            Core.TimeScale.Set(1f, "AutoCapture");
            // The clip opens on the frame it holds, so the hold must already be there when it plays.
            Pose(shot, 0f, out var pose, out var poseSize);
            // The wider the view, the longer the world is given to fill it in.
            var settleFor = 2f + 2f * Mathf.InverseLerp(1f, 4f, poseSize / Mathf.Max(0.01f, cam.BaseSize));
            yield return Wait(shot.settle + settleFor, pose, poseSize);

            if (shot.kind == ShotPoint.Kind.Still) yield return Still(shot, name, pose, poseSize);
            else yield return Clip(shot, name);

            foreach (var w in _walkers) if (w != null) Destroy(w);
            _walkers.Clear();
            Core.TimeScale.Set(1f, "AutoCapture");
            Time.captureDeltaTime = 0f;
        }

        private IEnumerator Wait(float seconds, Vector2 at, float size)
        {
            var cam = Camera.CameraMovement.Active;
            var until = Time.realtimeSinceStartup + seconds;
            // Never forever: a build queue that never empties would otherwise hold the capture.
            var most = until + 15f;
            while (Time.realtimeSinceStartup < until || (Environment.BuildQueue.Busy && Time.realtimeSinceStartup < most))
            {
                if (cam != null) cam.Hold(at, size);
                Photo.HideOverlays(_hidden, null);
                yield return null;
            }
        }

        private IEnumerator Still(ShotPoint shot, string name, Vector2 at, float size)
        {
            var cam = Camera.CameraMovement.Active;
            if (shot.freeze) Core.TimeScale.Set(0f, "AutoCapture");
            cam.Hold(at, size);
            Photo.HideOverlays(_hidden, null);
            // One clean frame with the overlays hidden first, then the grab.
            yield return null;
            yield return new WaitForEndOfFrame();

            Grab(shot, out var w, out var h);
            var file = System.IO.Path.Combine(_folder, name + ".png");
            Photo.SavePng((Color32[])_cropped.Clone(), w, h, file);
            Note(shot, name + ".png", w, h);
        }

        private IEnumerator Clip(ShotPoint shot, string name)
        {
            var cam = Camera.CameraMovement.Active;
            var frames = Mathf.Max(2, Mathf.RoundToInt(shot.seconds * shot.fps));
            // The world runs at the clip's frame rate, whatever the screen manages.
            Time.captureDeltaTime = 1f / shot.fps;
            if (shot.loop) LoopClock.Begin(frames / (float)shot.fps);
            var w = 0; var h = 0;
            for (var i = 0; i < frames; i++)
            {
                var t = i / (float)(frames - 1);
                Pose(shot, t, out var at, out var size);
                LoopClock.At(i / (float)shot.fps);
                cam.Hold(at, size);
                if (i % 15 == 0) Photo.HideOverlays(_hidden, null);
                yield return new WaitForEndOfFrame();
                Grab(shot, out w, out h);
                // Once, halfway: a still from the clip.
                if (i == frames / 2)
                    Photo.SavePng((Color32[])_cropped.Clone(), w, h, System.IO.Path.Combine(_folder, name + " (still).png"));
            }
            Note(shot, name + " (still).png", w, h);
        }

        // Cut from the finished frame, with every full-screen effect already in it.
        private void Grab(ShotPoint shot, out int w, out int h)
        {
            var source = ScreenCapture.CaptureScreenshotAsTexture();
            var pixels = source.GetPixels32();
            var sw = source.width; var sh = source.height;
            Destroy(source);
            var cut = Photo.Cut(sw, sh, Photo.FrameAspects[(int)shot.frame]);
            // With an odd scale the cut is kept to even sizes.
            var between = Mathf.Clamp(shot.scale, 1, 4);
            if (between % 2 == 1) { cut.width -= cut.width % 2; cut.height -= cut.height % 2; }
            Photo.Crop(pixels, sw, cut, between, ref _cropped, out w, out h);
        }

        private void Note(ShotPoint shot, string file, int w, int h)
        {
            _index.AppendLine($"{file} | {w}x{h} | {shot.kind} {(shot.kind == ShotPoint.Kind.Clip ? shot.move + " " + shot.seconds + "s" : "")} | " +
                $"hour {(shot.hour < 0 ? "as is" : shot.hour.ToString("0.0"))} | weather {(string.IsNullOrEmpty(shot.weather) ? "as is" : shot.weather)} | " +
                $"{shot.look} | {shot.frame} | walkers {shot.walkers} | at {(Vector2)shot.transform.position}");
            System.IO.File.WriteAllText(System.IO.Path.Combine(_folder, "index.txt"), _index.ToString());
        }

        // Where the hold is at t of a clip, and how wide it is then.
        private void Pose(ShotPoint shot, float t, out Vector2 at, out float size)
        {
            var s = t * t * (3f - 2f * t);       // ease in and out: a camera does not start a move at full speed
            var centre = (Vector2)shot.transform.position;
            var baseW = _baseSize / shot.zoom;   // the view's size at the shot's zoom
            var w = baseW * 16f / 9f;
            at = centre; size = baseW;

            if (shot.kind == ShotPoint.Kind.Still) return;
            switch (shot.move)
            {
                case ShotPoint.Move.PushIn: size = baseW / Mathf.Lerp(1f, 1f + shot.moveAmount, s); break;
                case ShotPoint.Move.PullOut: size = baseW * Mathf.Lerp(1f, 1f + shot.moveAmount, s); break;
                case ShotPoint.Move.PanAcross: at = centre + Vector2.right * (w * shot.moveAmount * (s - 0.5f)); break;
                case ShotPoint.Move.Rise: at = centre + Vector2.up * (baseW * 2f * shot.moveAmount * (s - 0.5f)); break;
                case ShotPoint.Move.Follow:
                {
                    var target = Followed(shot.follow);
                    if (target != null) at = (Vector2)target.position + Vector2.up * 0.6f;
                    break;
                }
                case ShotPoint.Move.ToPoint:
                    if (shot.moveTo != null) at = Vector2.Lerp(centre, (Vector2)shot.moveTo.position, s);
                    size = Mathf.Lerp(baseW, _baseSize / shot.endZoom, s);
                    break;
            }
        }

        private static Transform Followed(Transform follow)
        {
            if (follow == null) return null;
            // A Cast is followed by its body, not the wrapper around it.
            var cast = follow.GetComponent<Cast>();
            return cast != null && cast.Body != null ? cast.Body.transform : follow;
        }

        // ---------------------------------------------------------------- the people in the shot

        private void Walkers(ShotPoint shot, Vector2 middle, float size)
        {
            if (shot.walkers <= 0 || walkerPrefabs == null || walkerPrefabs.Length == 0) return;
            var w = size * 16f / 9f;
            var h = size;
            for (var i = 0; i < shot.walkers; i++)
            {
                var prefab = Prefab(walkerPrefabs[i % walkerPrefabs.Length]);
                if (prefab == null) continue;
                // Into a corner of the frame, standing; and a goal across the picture they then walk.
                var side = i % 2 == 0 ? -1f : 1f;
                Vector2 from = default, to = default;
                var found = false;
                for (var tries = 0; tries < 8 && !found; tries++)
                {
                    var up = Random.Range(-h * 0.45f, h * 0.35f);
                    from = middle + new Vector2(side * w * Random.Range(0.55f, 0.85f), up);
                    to = middle + new Vector2(-side * w * 1.1f, up + Random.Range(-1f, 1f));
                    Core.NavGrid.Place(from, 4f, out from);
                    Core.NavGrid.Place(to, 6f, out to);
                    // A person beside a wall or under a bridge would pace on the spot.
                    found = Environment.Platform.At(from) == null && Environment.Platform.At(to) == null;
                }
                if (!found) continue;
                var walker = Instantiate(prefab, from, Quaternion.identity);
                _walkers.Add(walker);
                StartCoroutine(SendOff(walker, to, Random.Range(0.3f, 0.45f)));      // a walk, not their run
            }
        }

        // NpcBrain wakes in its Start, on its own frame: the order is given a frame or two after, or it is overwritten.
        private static IEnumerator SendOff(GameObject walker, Vector2 to, float speed)
        {
            yield return null; yield return null;
            var brain = walker != null ? walker.GetComponentInChildren<Player.NpcBrain>() : null;
            if (brain != null) brain.Travel(to, speed);
        }

        private static GameObject Prefab(string path)
        {
#if UNITY_EDITOR
            return UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(path);
#else
            return null;
#endif
        }

        private void ShowPlayer(bool show)
        {
            foreach (var r in _playerHidden) if (r != null) r.enabled = true;
            _playerHidden.Clear();
            var player = Player.PlayerMovement.Local;
            if (show || player == null) return;
            foreach (var r in player.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; _playerHidden.Add(r); }
        }

        // ---------------------------------------------------------------- the tour: what is worth a picture here

        private List<ShotPoint> Tour()
        {
            var player = Player.PlayerMovement.Local;
            var home = player != null ? (Vector2)player.transform.position : (Vector2)Camera.CameraMovement.Active.transform.position;

            // What the world says there is - buildings, castle walls, bridges, the river, cliffs, ivy, horses - each with
            // the ground it stands on, nearest first, so the tour shows this village before it shows the next.
            var subjects = new List<(string what, Bounds where)>();
            Gather<Environment.Building>("building", home, subjects);
            Gather<Environment.CastleWall>("castle wall", home, subjects);
            Gather<Environment.Bridge>("bridge", home, subjects);
            Gather<Environment.WaterArea>("river", home, subjects);
            Gather<Environment.Cliff>("rock", home, subjects);
            Gather<Environment.Overgrowth>("ivy", home, subjects);
            Gather<Animals.Horse>("horse", home, subjects);
            subjects.Sort((a, b) => ((Vector2)a.where.center - home).sqrMagnitude.CompareTo(((Vector2)b.where.center - home).sqrMagnitude));

            // A few of the nearest, none of them on top of another.
            var chosen = new List<(string what, Bounds where)>();
            foreach (var s in subjects)
            {
                var taken = false;
                foreach (var c in chosen) taken |= ((Vector2)(c.where.center - s.where.center)).magnitude < 10f;
                if (!taken) chosen.Add(s);
                if (chosen.Count >= tourPlaces) break;
            }

            var weather = World.WeatherSystem.Instance;
            var clear = Weather(weather, wet: false);
            var rain = Weather(weather, wet: true);

            var shots = new List<ShotPoint>();

            // Yourself first: a still in the golden hour, then a clip closing in with people walking past.
            shots.Add(Shot("you - golden hour", home + Vector2.up * 0.5f, 1.4f, s =>
            {
                s.hour = 17.6f; s.weather = clear; s.showPlayer = true;
                s.look = ShotLook.Autumn; s.frame = ShotFrame.Cinema; s.vignette = 0.35f; s.grain = 0.12f;
            }));
            shots.Add(Shot("you - push in", home + Vector2.up * 0.5f, 1.1f, s =>
            {
                s.kind = ShotPoint.Kind.Clip; s.move = ShotPoint.Move.PushIn; s.moveAmount = 0.35f;
                s.hour = 16.8f; s.weather = clear; s.showPlayer = true; s.walkers = 3;
                s.frame = ShotFrame.Upright916;
            }));

            var portraitLooks = new[] { ShotLook.Faded, ShotLook.ColdMorning, ShotLook.Dusk, ShotLook.Chronicle };
            var portraitHours = new[] { 10.0f, 6.7f, 19.1f, 13.0f };
            var moves = new[] { ShotPoint.Move.PanAcross, ShotPoint.Move.Rise, ShotPoint.Move.PullOut, ShotPoint.Move.PushIn };

            for (var i = 0; i < chosen.Count; i++)
            {
                var (what, where) = chosen[i];
                var zoom = Fit(where);
                var k = i % 4;

                // Wide and 16:9: a place in its weather.
                shots.Add(Shot(what + " - cinema", where.center, zoom, s =>
                {
                    s.hour = 17.4f; s.weather = clear;
                    s.look = ShotLook.Autumn; s.frame = ShotFrame.Cinema; s.vignette = 0.35f; s.grain = 0.12f;
                }));

                // Closer and upright, each place in another look and hour.
                shots.Add(Shot(what + " - portrait", where.center, zoom * 1.5f, s =>
                {
                    s.hour = portraitHours[k]; s.weather = clear;
                    s.look = portraitLooks[k]; s.frame = ShotFrame.Portrait45; s.vignette = 0.25f; s.grain = 0.1f;
                }));

                // A clip with people walking through, each place with another move.
                shots.Add(Shot($"{what} - {moves[k]}", where.center, zoom * 1.2f, s =>
                {
                    s.kind = ShotPoint.Kind.Clip; s.move = moves[k]; s.moveAmount = moves[k] == ShotPoint.Move.PanAcross ? 0.4f : 0.3f;
                    s.hour = 16.5f; s.weather = clear; s.walkers = 3;
                    s.frame = ShotFrame.Upright916; s.look = ShotLook.Autumn;
                }));
            }

            if (!string.IsNullOrEmpty(rain) && chosen.Count > 0)
            {
                var where = chosen[0].where;
                var zoom = Fit(where);

                shots.Add(Shot("rain at night", where.center, zoom, s =>
                {
                    s.hour = 21.8f; s.weather = rain; s.settle = 5f;
                    s.look = ShotLook.ColdMorning; s.frame = ShotFrame.Cinema; s.vignette = 0.45f; s.grain = 0.2f;
                }));
                shots.Add(Shot("rain - push in", where.center, zoom * 1.1f, s =>
                {
                    s.kind = ShotPoint.Kind.Clip; s.move = ShotPoint.Move.PushIn; s.seconds = 4f; s.scale = 1;
                    s.hour = 18.4f; s.weather = rain; s.settle = 4f;
                    s.look = ShotLook.Faded; s.frame = ShotFrame.WholeScreen;
                }));
            }
            return shots;
        }

        private ShotPoint Shot(string label, Vector2 at, float zoom, System.Action<ShotPoint> set)
        {
            var go = new GameObject("Shot " + label);
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(at.x, at.y, 0f);
            var point = go.AddComponent<ShotPoint>();
            point.label = label;
            point.zoom = zoom;
            set(point);
            return point;
        }

        private float Fit(Bounds b)
        {
            var half = Mathf.Max(b.extents.y, b.extents.x / (16f / 9f)) * 1.3f;
            return Mathf.Clamp(1f / Mathf.Max(0.01f, half / _baseSize), 0.55f, 1.8f);
        }

        private static void Gather<T>(string what, Vector2 home, List<(string what, Bounds where)> into) where T : Component
        {
            foreach (var c in Object.FindObjectsByType<T>(FindObjectsInactive.Exclude))
            {
                // The bounds of everything the subject draws, leaving out what is far too big to aim at.
                var renderers = c.GetComponentsInChildren<Renderer>();
                Bounds bounds = new Bounds(c.transform.position, new Vector3(6f, 6f, 0f));
                var found = false;
                foreach (var r in renderers)
                {
                    if (!r.enabled || r.bounds.size.magnitude > 80f) continue;       // skyboxes, giant fog volumes
                    if (!found) { bounds = r.bounds; found = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                if (bounds.size.magnitude > 40f)
                {
                    // Too big to frame whole: the single thing nearest home, or failing that
                    // a frame at the edge of the whole nearest home.
                    Renderer nearest = null;
                    foreach (var r in renderers)
                        if (r.enabled && (nearest == null || ((Vector2)r.bounds.center - home).sqrMagnitude < ((Vector2)nearest.bounds.center - home).sqrMagnitude))
                            nearest = r;
                    if (nearest != null && nearest.bounds.size.magnitude < 40f) bounds = nearest.bounds;
                    else bounds = new Bounds(bounds.ClosestPoint(home), new Vector3(16f, 9f, 0f));
                }
                into.Add((what, bounds));
            }
        }

        // Find the state a shot names among the states there are - exact, then by a word,
        // since a run names its own ("Summer Rain").
        private static string Named(World.WeatherSystem weather, string name)
        {
            if (weather == null || string.IsNullOrEmpty(name)) return null;
            if (weather.Find(name) != null) return name;
            foreach (var s in weather.states)
                if (s != null && s.name.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0) return s.name;
            return null;
        }

        private static string Weather(World.WeatherSystem weather, bool wet)
        {
            if (weather == null || weather.states == null) return "";
            World.WeatherState best = null;
            foreach (var s in weather.states)
            {
                if (s == null) continue;
                // Wet: the most rain. Dry: the least rain and fog together.
                if (wet ? (best == null || s.rain > best.rain) : (best == null || s.rain + s.fog < best.rain + best.fog)) best = s;
            }
            return best != null && (!wet || best.rain > 0.3f) ? best.name : "";
        }

        private static string Clean(string name)
        {
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
            return name;
        }
    }
}
