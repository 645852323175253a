/*
 * Controls Unity's global Time.timeScale. TimeGate permits pausing or scale effects only when not
 * online and when the current game mode allows the feature. TimeScale records one pause hold per
 * caller key and sets the scale to 0 when a hold is taken. It restores the value that Release
 * hands back, and Paused reports whether any hold remains.
 */
using UnityEngine;

namespace Core
{
    public static class TimeGate
    {
        public static bool Pause => Allows(Modes.Feature.Pause);
        public static bool Effects => Allows(Modes.Feature.TimeScale);
        public static bool Photo => Effects && Modes.GameModes.Allows(Modes.Feature.PhotoMode);

        public static bool Allows(Modes.Feature need)
        {
            return !Net.Authority.Online && Modes.GameModes.Allows(need);
        }
    }

    public static class TimeScale
    {
        private static readonly PauseHolds Holds = new PauseHolds();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Holds.Clear();
        }

        public static bool PauseAllowed => TimeGate.Pause;
        public static bool EffectsAllowed => TimeGate.Effects;
        public static bool Paused => Holds.Any;

        public static void Pause(bool paused, string who)
        {
            if (paused)
            {
                // When pausing isn't allowed, no hold is recorded, so a later unpause by the same
                // caller finds nothing to release.
                if (!PauseAllowed) return;
                Holds.Take(who, Time.timeScale);
                Time.timeScale = 0f;
                return;
            }

            // Unpausing isn't gated by PauseAllowed. The scale changes only when Release reports a
            // value to restore.
            if (Holds.Release(who, out float restore))
                Time.timeScale = restore;
        }

        public static bool Set(float scale, string who)
        {
            if (!EffectsAllowed) return false;
            // Negative scales are clamped to 0.
            Time.timeScale = Mathf.Max(0f, scale);
            return true;
        }

        /// <summary>
        /// The caller key is ignored: every hold is dropped and the scale returns to 1.
        /// </summary>
        public static void Reset(string who)
        {
            Holds.Clear();
            Time.timeScale = 1f;
        }
    }
}
