using UnityEngine;

namespace Showcase
{
    /// <summary>
    /// The shared clock a loop's shaders follow. Set to the length of the clip being cut, it makes the end of a loop
    /// run into its start: the wind in the grass, the dust across the water and the drift of the fog all repeat on
    /// that period instead of restarting in the middle of a move.
    /// </summary>
    public static class LoopClock
    {
        public static float Period { get; private set; }

        public static void Begin(float seconds)
        {
            // A negative length counts as 0, and 0 means no loop: At then passes time through
            // unchanged.
            Period = Mathf.Max(0f, seconds);
            Shader.SetGlobalFloat(PeriodId, Period);
            Shader.SetGlobalFloat(TimeId, 0f);
        }

        public static void At(float seconds)
            => Shader.SetGlobalFloat(TimeId, Period > 0f ? Mathf.Repeat(seconds, Period) : seconds);

        public static void End()
        {
            Period = 0f;
            Shader.SetGlobalFloat(PeriodId, 0f);
        }

        /// <summary>Static state outlives the play it was made in.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => End();

        /// <summary>
        /// These names have to match the global properties the shaders read.
        /// </summary>
        private static readonly int PeriodId = Shader.PropertyToID("_LoopPeriod");
        private static readonly int TimeId = Shader.PropertyToID("_LoopTime");
    }
}
