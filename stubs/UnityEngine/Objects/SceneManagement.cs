// Stand-in for Unity's SceneManagement: scenes load by name from the build's list, empty, and raise their events.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public enum LocalPhysicsMode
    {
        None = 0,
        /// <summary>
        /// Unity also defines Physics3D = 2, which this stub lacks.
        /// </summary>
        Physics2D = 1
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;

        public LoadSceneParameters(LoadSceneMode mode)
        {
            loadSceneMode = mode;
            localPhysicsMode = LocalPhysicsMode.None;
        }

        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode)
        {
            loadSceneMode = mode;
            localPhysicsMode = physicsMode;
        }
    }

    /// <summary>A handle to a scene; it stays valid while the scene is loaded (or loading).</summary>
    public struct Scene : IEquatable<Scene>
    {
        private readonly int _handle;

        internal Scene(int handle)
        {
            _handle = handle;
        }

        public int handle
        {
            get { return _handle; }
        }

        public string name
        {
            get { return SceneManager.DataOf(_handle)?.Name ?? string.Empty; }
        }

        public string path
        {
            get { return SceneManager.DataOf(_handle)?.Path ?? string.Empty; }
        }

        public int buildIndex
        {
            get { return SceneManager.DataOf(_handle)?.BuildIndex ?? -1; }
        }

        public bool isLoaded
        {
            get
            {
                SceneManager.SceneData data = SceneManager.DataOf(_handle);
                return data != null && data.Valid && data.IsLoaded;
            }
        }

        public bool isDirty
        {
            get { return false; }
        }

        public bool IsValid()
        {
            SceneManager.SceneData data = SceneManager.DataOf(_handle);
            return data != null && data.Valid;
        }

        /// <summary>The scene's live root objects, in the order they were made.</summary>
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            GetRootGameObjects(roots);
            return roots.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            // This stub returns an empty list for an invalid scene, and for a valid scene that is
            // still loading it gives that scene's roots. Unity throws an ArgumentException when
            // the scene is not loaded.
            if (!IsValid())
            {
                return;
            }
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (go._transform._parent is null && go._sceneHandle == _handle)
                {
                    rootGameObjects.Add(go);
                }
            }
        }

        public bool Equals(Scene other)
        {
            return _handle == other._handle;
        }

        public override bool Equals(object obj)
        {
            return obj is Scene other && other._handle == _handle;
        }

        public override int GetHashCode()
        {
            return _handle;
        }

        public override string ToString()
        {
            return name;
        }

        public static bool operator ==(Scene a, Scene b)
        {
            return a._handle == b._handle;
        }

        public static bool operator !=(Scene a, Scene b)
        {
            return a._handle != b._handle;
        }
    }

    /// <summary>
    /// Loads scenes named in the build's list (no scene files exist, so each starts empty). A load
    /// asked for in one frame happens at the start of the next. A single-mode load destroys every
    /// object of the loaded scenes except those kept by DontDestroyOnLoad (and roots marked
    /// HideFlags.DontSave), then raises sceneUnloaded,
    /// activeSceneChanged and sceneLoaded.
    /// </summary>
    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public string Path;
            public int BuildIndex;
            public bool IsLoaded;
            public bool Valid;
        }

        private sealed class Request
        {
            public AsyncOperation Operation;
            public int BuildIndex;
            public LoadSceneMode Mode;
            public SceneData Unload;
            public int Frame;
        }

        private static string[] _build = Array.Empty<string>();
        private static readonly Dictionary<int, SceneData> _scenes = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> _loaded = new List<SceneData>();
        private static readonly List<Request> _requests = new List<Request>();
        private static int _lastHandle;
        private static int _active;
        private static int _keep;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static event Action<Scene> sceneUnloaded;

        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount
        {
            get { return _loaded.Count; }
        }

        public static int sceneCountInBuildSettings
        {
            get { return _build.Length; }
        }

        public static Scene GetActiveScene()
        {
            return new Scene(ActiveHandle);
        }

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = DataOf(scene.handle);
            if (data == null || !data.Valid || !data.IsLoaded || data.Handle == _keep)
            {
                throw new ArgumentException("SceneManager.SetActiveScene failed; the scene is not loaded and can't be set active.");
            }
            if (data.Handle != _active)
            {
                Scene previous = new Scene(_active);
                _active = data.Handle;
                RaiseActiveChanged(previous, scene);
            }
            return true;
        }

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= _loaded.Count)
            {
                throw new ArgumentException("The scene index is out of range.");
            }
            return new Scene(_loaded[index].Handle);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData data in _loaded)
            {
                if (string.Equals(data.Name, name, StringComparison.OrdinalIgnoreCase) || data.Path == name)
                {
                    return new Scene(data.Handle);
                }
            }
            return default;
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (SceneData data in _loaded)
            {
                if (data.BuildIndex == buildIndex)
                {
                    return new Scene(data.Handle);
                }
            }
            return default;
        }

        public static void LoadScene(string sceneName)
        {
            LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            LoadSceneAsync(sceneName, mode);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            LoadSceneAsync(sceneBuildIndex, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        /// <summary>Null (with an error logged) when the scene is not in the build's list.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = BuildIndexOf(sceneName);
            if (index < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            return Queue(index, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters)
        {
            // The localPhysicsMode is ignored here, so the scene is loaded as if it were None.
            // Unity gives the loaded scene its own physics scene when a local physics mode is set.
            return LoadSceneAsync(sceneName, parameters.loadSceneMode);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            return LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= _build.Length)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            return Queue(sceneBuildIndex, mode);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = DataOf(scene.handle);
            if (data == null || !data.Valid || data.Handle == _keep)
            {
                throw new ArgumentException("Scene to unload is invalid");
            }
            if (_loaded.Count <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + data.Name + ", is not supported.");
                return null;
            }
            var operation = new AsyncOperation();
            _requests.Add(new Request { Operation = operation, Unload = data, Frame = Time.frameCount });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            Scene scene = GetSceneByName(sceneName);
            return scene.IsValid() ? UnloadSceneAsync(scene) : null;
        }

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex)
        {
            Scene scene = GetSceneByBuildIndex(sceneBuildIndex);
            return scene.IsValid() ? UnloadSceneAsync(scene) : null;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go is null || go._destroyed)
            {
                throw new ArgumentException("The GameObject to move is null or destroyed.");
            }
            SceneData data = DataOf(scene.handle);
            if (data == null || !data.Valid)
            {
                throw new ArgumentException("The scene to move the GameObject to is invalid.");
            }
            if (go._transform._parent is not null)
            {
                Debug.LogError("Gameobject is not a root in a scene");
                return;
            }
            go.MoveToScene(data.Handle);
        }

        // ---------------------------------------------------------------- engine side

        internal static SceneData DataOf(int handle)
        {
            if (handle == 0)
            {
                return null;
            }
            _scenes.TryGetValue(handle, out SceneData data);
            return data;
        }

        /// <summary>The active scene, where new objects go; one is made if nothing has booted yet.</summary>
        internal static int ActiveHandle
        {
            get
            {
                if (_active == 0)
                {
                    SceneData untitled = Make("Untitled", string.Empty, -1);
                    untitled.IsLoaded = true;
                    _loaded.Add(untitled);
                    _active = untitled.Handle;
                }
                return _active;
            }
        }

        /// <summary>The scene that DontDestroyOnLoad puts objects in; it is never unloaded or counted.</summary>
        internal static int DontDestroyScene
        {
            get
            {
                if (_keep == 0)
                {
                    SceneData keep = Make("DontDestroyOnLoad", string.Empty, -1);
                    keep.IsLoaded = true;
                    _keep = keep.Handle;
                }
                return _keep;
            }
        }

        /// <summary>The build index of a scene given by name or by path; -1 when it is not in the build.</summary>
        internal static int BuildIndexOf(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath))
            {
                return -1;
            }
            for (int pass = 0; pass < 2; pass++)
            {
                StringComparison comparison = pass == 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                for (int i = 0; i < _build.Length; i++)
                {
                    if (string.Equals(NameOf(_build[i]), nameOrPath, comparison)
                        || string.Equals(PathOf(_build[i]), nameOrPath, comparison)
                        || string.Equals(_build[i], nameOrPath, comparison))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        private static string NameOf(string entry)
        {
            string name = entry.Replace('\\', '/');
            int slash = name.LastIndexOf('/');
            if (slash >= 0)
            {
                name = name.Substring(slash + 1);
            }
            if (name.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - ".unity".Length);
            }
            return name;
        }

        private static string PathOf(string entry)
        {
            string path = entry.Replace('\\', '/');
            if (!path.Contains('/'))
            {
                // A build entry with no folder in it gets the made-up path
                // "Assets/Scenes/<entry>.unity" in this stub. Unity reports the scene's real asset
                // path.
                path = "Assets/Scenes/" + path;
            }
            if (!path.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
            {
                path += ".unity";
            }
            return path;
        }

        private static SceneData Make(string name, string path, int buildIndex)
        {
            var data = new SceneData
            {
                Handle = ++_lastHandle,
                Name = name,
                Path = path,
                BuildIndex = buildIndex,
                Valid = true
            };
            _scenes[data.Handle] = data;
            return data;
        }

        private static SceneData MakeFromBuild(int buildIndex)
        {
            return Make(NameOf(_build[buildIndex]), PathOf(_build[buildIndex]), buildIndex);
        }

        private static AsyncOperation Queue(int buildIndex, LoadSceneMode mode)
        {
            var operation = new AsyncOperation();
            _requests.Add(new Request { Operation = operation, BuildIndex = buildIndex, Mode = mode, Frame = Time.frameCount });
            return operation;
        }

        /// <summary>Forgets every scene and takes the build's list, at boot.</summary>
        internal static void Reset(string[] buildScenes)
        {
            _build = buildScenes ?? Array.Empty<string>();
            _scenes.Clear();
            _loaded.Clear();
            _requests.Clear();
            _active = 0;
            _keep = 0;
        }

        /// <summary>Makes the first scene of the build the active one, still loading, so boot's objects go in it.</summary>
        internal static void BeginFirst()
        {
            SceneData first = _build.Length > 0 ? MakeFromBuild(0) : Make("Untitled", string.Empty, -1);
            _loaded.Add(first);
            _active = first.Handle;
        }

        /// <summary>The first scene has loaded: its events, as for any load.</summary>
        internal static void FinishFirst()
        {
            SceneData first = DataOf(_active);
            if (first == null)
            {
                return;
            }
            first.IsLoaded = true;
            Time.LevelLoaded();
            RaiseActiveChanged(default, new Scene(first.Handle));
            RaiseLoaded(new Scene(first.Handle), LoadSceneMode.Single);
        }

        /// <summary>Runs the loads and unloads asked for in earlier frames, in order, at the start of a frame.</summary>
        internal static void RunRequests()
        {
            while (_requests.Count > 0)
            {
                Request request = _requests[0];
                if (request.Frame >= Time.frameCount)
                {
                    return;
                }
                if (request.Unload == null && !request.Operation.allowSceneActivation)
                {
                    // Held at 0.9 until the caller lets the scene in, as Unity holds it; later requests wait behind it.
                    request.Operation.SetProgress(0.9f);
                    return;
                }
                _requests.RemoveAt(0);
                if (request.Unload != null)
                {
                    Unload(request.Unload);
                }
                else
                {
                    Load(request.BuildIndex, request.Mode);
                }
                request.Operation.Finish();
            }
        }

        private static void Load(int buildIndex, LoadSceneMode mode)
        {
            SceneData made = MakeFromBuild(buildIndex);
            if (mode == LoadSceneMode.Additive)
            {
                made.IsLoaded = true;
                _loaded.Add(made);
                RaiseLoaded(new Scene(made.Handle), mode);
                return;
            }
            Scene previous = new Scene(_active);
            SceneData[] old = _loaded.ToArray();
            // The new scene is active first, so anything made while the old ones go lands in it.
            _loaded.Add(made);
            _active = made.Handle;
            foreach (SceneData scene in old)
            {
                Unload(scene);
            }
            made.IsLoaded = true;
            Time.LevelLoaded();
            RaiseActiveChanged(previous, new Scene(made.Handle));
            RaiseLoaded(new Scene(made.Handle), mode);
        }

        private static void Unload(SceneData scene)
        {
            if (!scene.Valid)
            {
                return;
            }
            foreach (GameObject go in Engine.LiveObjectsCopy())
            {
                // A root marked DontSave is not destroyed with its scene, as Unity documents; its owner destroys it.
                if (!go._destroyed && go._sceneHandle == scene.Handle && go._transform._parent is null
                    && (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                {
                    Engine.DestroyNow(go);
                }
            }
            scene.IsLoaded = false;
            scene.Valid = false;
            _loaded.Remove(scene);
            if (_active == scene.Handle)
            {
                Scene previous = new Scene(scene.Handle);
                _active = _loaded.Count > 0 ? _loaded[0].Handle : 0;
                if (_active != 0)
                {
                    RaiseActiveChanged(previous, new Scene(_active));
                }
            }
            Action<Scene> handlers = sceneUnloaded;
            if (handlers != null)
            {
                foreach (Action<Scene> handler in handlers.GetInvocationList())
                {
                    Engine.Guard(() => handler(new Scene(scene.Handle)), null);
                }
            }
        }

        private static void RaiseLoaded(Scene scene, LoadSceneMode mode)
        {
            Action<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null)
            {
                return;
            }
            foreach (Action<Scene, LoadSceneMode> handler in handlers.GetInvocationList())
            {
                Engine.Guard(() => handler(scene, mode), null);
            }
        }

        private static void RaiseActiveChanged(Scene previous, Scene next)
        {
            Action<Scene, Scene> handlers = activeSceneChanged;
            if (handlers == null)
            {
                return;
            }
            foreach (Action<Scene, Scene> handler in handlers.GetInvocationList())
            {
                Engine.Guard(() => handler(previous, next), null);
            }
        }
    }
}
