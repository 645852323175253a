// Stand-in for Unity's player loop: boots the game, runs its frames until Application.Quit, and hands back the exit code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    /// <summary>
    /// The engine's side of the host: <see cref="Boot"/> starts the game as a player starts,
    /// <see cref="Frame"/> runs one frame, and <see cref="Run"/> does both until the game quits.
    /// The start program and the tests drive the game through it.
    /// </summary>
    public static class EngineHost
    {
        private static readonly ConcurrentQueue<Action> _mainThreadWork = new ConcurrentQueue<Action>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly Dictionary<Type, Action> _engineSteps = new Dictionary<Type, Action>
        {
            [typeof(PlayerLoop.Initialization.PlayerUpdateTime)] = AdvanceTime,
            [typeof(PlayerLoop.EarlyUpdate.ExecuteMainThreadJobs)] = RunMainThreadWork,
            [typeof(PlayerLoop.EarlyUpdate.UpdatePreloading)] = SceneManagement.SceneManager.RunRequests,
            [typeof(PlayerLoop.EarlyUpdate.UpdateInputManager)] = () => InputUpdate?.Invoke(),
            [typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)] = Engine.RunFixedUpdates,
            [typeof(PlayerLoop.FixedUpdate.Physics2DFixedUpdate)] = () => PhysicsStep?.Invoke(),
            [typeof(PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate)] = Scheduler.RunAfterFixedStep,
            [typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate)] = Engine.RunUpdates,
            [typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)] = Scheduler.RunAfterUpdate,
            [typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)] = Engine.RunLateUpdates,
            [typeof(PlayerLoop.PostLateUpdate.FinishFrameRendering)] = () => Rendering?.Invoke(),
            [typeof(PlayerLoop.PostLateUpdate.PlayerSendFrameComplete)] = Scheduler.RunEndOfFrame
        };

        private static Assembly _game;
        private static bool _booted;
        private static bool _quitAsked;
        private static bool _quitDone;
        private static int _exitCode;
        private static int _mainThreadId = -1;
        private static double _frameStart;
        private static bool _firstFrame;

        /// <summary>
        /// When above 0, each frame advances game time by exactly this many seconds and the loop
        /// does not wait between frames, so a test steps time the same way every run. At 0 (the
        /// default) frames follow real time, paced to Application.targetFrameRate (60 when unset).
        /// </summary>
        public static float FixedFrameTime { get; set; }

        /// <summary>True once Application.Quit has been accepted (no wantsToQuit handler refused it).</summary>
        public static bool Quitting
        {
            get { return _quitAsked; }
        }

        /// <summary>The code given to Application.Quit; what <see cref="Run"/> returns.</summary>
        public static int ExitCode
        {
            get { return _exitCode; }
        }

        /// <summary>Engine parts' hooks: input state for the frame (early in it), a 2D physics step (each fixed step), drawing (after LateUpdate).</summary>
        internal static event Action InputUpdate;

        internal static event Action PhysicsStep;

        internal static event Action Rendering;

        /// <summary>Raised at each boot after the engine's state is cleared, for engine parts to clear theirs.</summary>
        internal static event Action Resetting;

        /// <summary>The game's assembly, as given to <see cref="Boot"/>.</summary>
        internal static Assembly Game
        {
            get { return _game; }
        }

        internal static bool OnMainThread
        {
            get { return _mainThreadId < 0 || Environment.CurrentManagedThreadId == _mainThreadId; }
        }

        /// <summary>Runs the action on the main thread early in the next frame (await continuations come this way too).</summary>
        internal static void RunOnMainThread(Action action)
        {
            if (action != null)
            {
                _mainThreadWork.Enqueue(action);
            }
        }

        /// <summary>Boots the game, then runs frames until it quits; returns the code it quit with.</summary>
        public static int Run(Assembly game, string[] buildScenes)
        {
            Boot(game, buildScenes);
            while (Frame())
            {
            }
            return _exitCode;
        }

        /// <summary>
        /// Starts the game afresh: clears the engine's state (objects, time, scenes, the quit), then
        /// calls the [RuntimeInitializeOnLoadMethod] statics of the engine's parts and the game in
        /// Unity's order: SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen,
        /// BeforeSceneLoad, then the first scene of <paramref name="buildScenes"/> loads, then
        /// AfterSceneLoad.
        /// </summary>
        public static void Boot(Assembly game, string[] buildScenes)
        {
            if (_booted && !_quitDone)
            {
                Engine.DestroyAll();
            }
            _game = game;
            _mainThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            while (_mainThreadWork.TryDequeue(out _))
            {
            }
            Engine.Reset();
            Scheduler.Reset();
            Time.Reset();
            LowLevel.PlayerLoop.Reset();
            SceneManagement.SceneManager.Reset(buildScenes);
            _quitAsked = false;
            _quitDone = false;
            _exitCode = 0;
            _firstFrame = true;
            _booted = true;
            Application.isPlaying = true;
            Application.targetFrameRate = -1;
            Engine.Guard(() => Resetting?.Invoke(), null);

            Dictionary<RuntimeInitializeLoadType, List<MethodInfo>> initializers = FindInitializers(game);
            SceneManagement.SceneManager.BeginFirst();
            Initialize(initializers, RuntimeInitializeLoadType.SubsystemRegistration);
            Initialize(initializers, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Initialize(initializers, RuntimeInitializeLoadType.BeforeSplashScreen);
            Initialize(initializers, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManagement.SceneManager.FinishFirst();
            Initialize(initializers, RuntimeInitializeLoadType.AfterSceneLoad);
            _frameStart = _clock.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// Runs one frame: time, main-thread work and scene loads, fixed steps as time needs
        /// (FixedUpdate, physics, WaitForFixedUpdate), Update, coroutines and invokes, LateUpdate,
        /// drawing and end-of-frame coroutines, then the frame's destroys. False once the game has quit.
        /// </summary>
        public static bool Frame()
        {
            if (!_booted)
            {
                throw new InvalidOperationException("EngineHost.Boot has to run before the first frame.");
            }
            if (_quitDone)
            {
                return false;
            }
            if (_quitAsked)
            {
                FinishQuit();
                return false;
            }
            RunSystem(LowLevel.PlayerLoop.Current, false);
            try
            {
                Engine.RunPendingDestroys();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (_quitAsked)
            {
                FinishQuit();
                return false;
            }
            Pace();
            return true;
        }

        // ---------------------------------------------------------------- the frame's steps

        private static void RunSystem(PlayerLoopSystem system, bool inFixed)
        {
            if (!inFixed && system.type == typeof(PlayerLoop.FixedUpdate))
            {
                while (Time.NextFixedStep())
                {
                    Scheduler.FixedSteps++;
                    Time._inFixedStep = true;
                    try
                    {
                        RunSteps(system, true);
                    }
                    finally
                    {
                        Time._inFixedStep = false;
                    }
                }
                return;
            }
            RunSteps(system, inFixed);
        }

        private static void RunSteps(PlayerLoopSystem system, bool inFixed)
        {
            if (system.updateDelegate != null)
            {
                PlayerLoopSystem.UpdateFunction call = system.updateDelegate;
                Engine.Guard(() => call(), null);
            }
            if (system.type != null && _engineSteps.TryGetValue(system.type, out Action step))
            {
                Engine.Guard(step, null);
            }
            if (system.subSystemList == null)
            {
                return;
            }
            foreach (PlayerLoopSystem child in system.subSystemList)
            {
                RunSystem(child, inFixed);
            }
        }

        private static void AdvanceTime()
        {
            double now = _clock.Elapsed.TotalSeconds;
            float delta;
            if (FixedFrameTime > 0f)
            {
                delta = FixedFrameTime;
            }
            else if (Time.captureDeltaTime > 0f)
            {
                delta = Time.captureDeltaTime;
            }
            else if (_firstFrame)
            {
                // As in Unity, the first frame does not count the time the boot took.
                delta = Time.fixedDeltaTime;
            }
            else
            {
                delta = (float)Math.Max(0.0, now - _frameStart);
            }
            _firstFrame = false;
            _frameStart = now;
            Time.BeginFrame(delta, FixedFrameTime > 0f || Time.captureDeltaTime > 0f);
        }

        private static void RunMainThreadWork()
        {
            int count = _mainThreadWork.Count;
            for (int i = 0; i < count && _mainThreadWork.TryDequeue(out Action work); i++)
            {
                Engine.Guard(work, null);
            }
        }

        /// <summary>Waits out the rest of the frame's share of a second, unless time is stepped by hand.</summary>
        private static void Pace()
        {
            if (FixedFrameTime > 0f || Time.captureDeltaTime > 0f)
            {
                return;
            }
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double end = _frameStart + 1.0 / rate;
            double left = end - _clock.Elapsed.TotalSeconds;
            if (left > 0.0005)
            {
                Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        // ---------------------------------------------------------------- quitting

        /// <summary>Asks the game's wantsToQuit handlers, on the main thread (a call from another thread waits for the next frame).</summary>
        internal static void RequestQuit(int code)
        {
            if (!OnMainThread)
            {
                RunOnMainThread(() => RequestQuit(code));
                return;
            }
            if (_quitAsked)
            {
                return;
            }
            if (!Application.AskToQuit())
            {
                return;
            }
            _quitAsked = true;
            _exitCode = code;
        }

        /// <summary>OnApplicationQuit to every behaviour, Application.quitting, then every object goes.</summary>
        private static void FinishQuit()
        {
            if (_quitDone)
            {
                return;
            }
            _quitDone = true;
            Engine.Broadcast("OnApplicationQuit");
            Application.RaiseQuitting();
            try
            {
                Engine.DestroyAll();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Application.isPlaying = false;
        }

        // ---------------------------------------------------------------- start-up methods

        private static Dictionary<RuntimeInitializeLoadType, List<MethodInfo>> FindInitializers(Assembly game)
        {
            var found = new Dictionary<RuntimeInitializeLoadType, List<MethodInfo>>();
            var assemblies = new List<Assembly> { typeof(Object).Assembly };
            if (game != null && !assemblies.Contains(game))
            {
                assemblies.Add(game);
            }
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in TypesOf(assembly))
                {
                    if (type.ContainsGenericParameters)
                    {
                        continue;
                    }
                    MethodInfo[] methods;
                    try
                    {
                        methods = type.GetMethods(flags);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    Array.Sort(methods, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                    foreach (MethodInfo method in methods)
                    {
                        RuntimeInitializeOnLoadMethodAttribute attribute;
                        try
                        {
                            attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (attribute == null || method.GetParameters().Length != 0 || method.ContainsGenericParameters)
                        {
                            continue;
                        }
                        if (!found.TryGetValue(attribute.loadType, out List<MethodInfo> list))
                        {
                            list = new List<MethodInfo>();
                            found[attribute.loadType] = list;
                        }
                        list.Add(method);
                    }
                }
            }
            return found;
        }

        private static Type[] TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, t => t != null);
            }
        }

        private static void Initialize(Dictionary<RuntimeInitializeLoadType, List<MethodInfo>> initializers, RuntimeInitializeLoadType when)
        {
            if (!initializers.TryGetValue(when, out List<MethodInfo> methods))
            {
                return;
            }
            foreach (MethodInfo method in methods)
            {
                try
                {
                    Messages.Invoke(null, method, null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>Sends await continuations and posted work to the main thread's next frame, as Unity's context does.</summary>
        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                RunOnMainThread(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnMainThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Exception failed = null;
                    RunOnMainThread(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        catch (Exception e)
                        {
                            failed = e;
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                    if (failed != null)
                    {
                        throw new TargetInvocationException(failed);
                    }
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
