using UnityEngine;

namespace Player
{
    /// <summary>
    /// The player's rush from an oil: a level that rises over the first moments,
    /// holds, and falls off over the last of it.
    /// </summary>
    public static class Rush
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _from = _until = float.NegativeInfinity;
        }

        static float _from = float.NegativeInfinity, _until = float.NegativeInfinity;

        /// <summary>Another dose lands while one is still on: long as it is, never less than that.</summary>
        public static void Start(float seconds)
        {
            if (seconds <= 0f) return;

            // Only a dose landing after the last has faded restarts the rise. Otherwise the rise
            // keeps going.
            if (Level <= 0.01f) _from = Time.time;
            // A shorter dose never cuts a longer one.
            _until = Mathf.Max(_until, Time.time + seconds);
        }

        /// <summary>
        /// 0 to 1, and it falls off over the last of it rather than cutting.
        /// </summary>
        public static float Level
        {
            get
            {
                float left = _until - Time.time;
                if (left <= 0f) return 0f;

                // The floor keeps a near-zero span from dividing by zero.
                float length = Mathf.Max(_until - _from, 0.1f);
                // E.g. a 10 second dose rises over the first 0.6 s and falls over the last 4.5 s.
                return Mathf.Clamp01((Time.time - _from) / 0.6f) * Mathf.Clamp01(left / (length * 0.45f));
            }
        }

        /// <summary>
        /// A slow swell, -1 to 1, about 8 seconds a beat.
        /// </summary>
        public static float Swell => Mathf.Sin(Time.time * 0.8f);

        /// <summary>
        /// A pulse, 0 to 1, about two seconds a beat.
        /// </summary>
        public static float Pulse => Mathf.Sin(Time.time * 3.1f) * 0.5f + 0.5f;
    }
}
