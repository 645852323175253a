// Stand-in for Unity's Time: the game clock, advanced by the engine loop each frame.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Game time (scaled by <see cref="timeScale"/>), unscaled time and real time. Inside a fixed
    /// step, time and deltaTime are the fixed step's, as in Unity.
    /// </summary>
    public static class Time
    {
        private static readonly Stopwatch _real = Stopwatch.StartNew();
        private static double _time;
        private static double _unscaledTime;
        private static float _deltaTime;
        private static float _unscaledDeltaTime;
        private static double _fixedTime;
        private static double _fixedUnscaledTime;
        private static double _levelLoadTime;
        private static float _timeScale = 1f;
        private static float _fixedDeltaTime = 0.02f;
        private static float _maximumDeltaTime = 1f / 3f;
        private static float _captureDeltaTime;
        private static float _smoothDeltaTime;

        internal static bool _inFixedStep;

        public static float time
        {
            get { return (float)timeAsDouble; }
        }

        public static double timeAsDouble
        {
            get { return _inFixedStep ? _fixedTime : _time; }
        }

        public static float deltaTime
        {
            get { return _inFixedStep ? _fixedDeltaTime : _deltaTime; }
        }

        public static float unscaledTime
        {
            get { return (float)_unscaledTime; }
        }

        public static double unscaledTimeAsDouble
        {
            get { return _unscaledTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return _inFixedStep ? _fixedDeltaTime : _unscaledDeltaTime; }
        }

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup
        {
            get { return (float)_real.Elapsed.TotalSeconds; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return _real.Elapsed.TotalSeconds; }
        }

        public static float timeSinceLevelLoad
        {
            get { return (float)(timeAsDouble - _levelLoadTime); }
        }

        public static float fixedTime
        {
            get { return (float)_fixedTime; }
        }

        public static double fixedTimeAsDouble
        {
            get { return _fixedTime; }
        }

        public static double fixedUnscaledTimeAsDouble
        {
            get { return _fixedUnscaledTime; }
        }

        public static float timeScale
        {
            get { return _timeScale; }
            set
            {
                if (value < 0f || float.IsNaN(value))
                {
                    Debug.LogError("Time.timeScale is out of range. It needs to be greater than or equal to 0.");
                    return;
                }
                _timeScale = value;
            }
        }

        public static float fixedDeltaTime
        {
            get { return _fixedDeltaTime; }
            set { _fixedDeltaTime = Math.Max(0.0001f, value); }
        }

        public static float maximumDeltaTime
        {
            get { return _maximumDeltaTime; }
            set { _maximumDeltaTime = Math.Max(value, _fixedDeltaTime); }
        }

        /// <summary>When above 0, each frame advances exactly this much, however long it really took.</summary>
        public static float captureDeltaTime
        {
            get { return _captureDeltaTime; }
            set { _captureDeltaTime = Math.Max(0f, value); }
        }

        // ---------------------------------------------------------------- driven by the loop

        /// <summary>
        /// Starts a frame that lasted <paramref name="unscaled"/> seconds of unscaled time. A frame
        /// that really took that long is capped at maximumDeltaTime of game time; a stepped one is not.
        /// </summary>
        internal static void BeginFrame(float unscaled, bool stepped)
        {
            frameCount++;
            _unscaledDeltaTime = unscaled;
            _unscaledTime += unscaled;
            _deltaTime = (stepped ? unscaled : Math.Min(unscaled, _maximumDeltaTime)) * _timeScale;
            _time += _deltaTime;
            _smoothDeltaTime = _smoothDeltaTime <= 0f ? _deltaTime : _smoothDeltaTime + (_deltaTime - _smoothDeltaTime) * 0.2f;
        }

        /// <summary>Advances the fixed clock by one step if game time has got that far; false when it has not.</summary>
        internal static bool NextFixedStep()
        {
            if (_fixedTime + _fixedDeltaTime > _time + 1e-7)
            {
                return false;
            }
            _fixedTime += _fixedDeltaTime;
            _fixedUnscaledTime += _fixedDeltaTime;
            return true;
        }

        internal static void LevelLoaded()
        {
            _levelLoadTime = _time;
        }

        internal static void Reset()
        {
            frameCount = 0;
            _time = 0;
            _unscaledTime = 0;
            _deltaTime = 0f;
            _unscaledDeltaTime = 0f;
            _fixedTime = 0;
            _fixedUnscaledTime = 0;
            _levelLoadTime = 0;
            _timeScale = 1f;
            _fixedDeltaTime = 0.02f;
            _maximumDeltaTime = 1f / 3f;
            _captureDeltaTime = 0f;
            _smoothDeltaTime = 0f;
            _inFixedStep = false;
        }
    }
}
