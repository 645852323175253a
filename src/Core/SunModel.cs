/*
 * Computes where the sun, or the moon at night, sits for a given hour of the day. It returns a
 * horizontal direction vector and an elevation in degrees. Direction and Elevation both call Place
 * with the shared static Settings. Place can also be called with any other SunSettings. Settings
 * is reset to the defaults at subsystem registration.
 */
using UnityEngine;

namespace Core
{
    public struct SunSettings
    {
        public float sunrise;
        public float sunset;
        public float noonDirection;
        public float noonElevation;
        public float lowestElevation;
        public float moonElevation;

        public static SunSettings Default => new SunSettings
        {
            sunrise = 5.5f,
            sunset = 19.5f,
            noonDirection = 270f,
            noonElevation = 50f,
            lowestElevation = 7f,
            moonElevation = 40f,
        };
    }

    public static class SunModel
    {
        public static SunSettings Settings = SunSettings.Default;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Settings = SunSettings.Default;
        }

        public static Vector2 Direction(float hours)
        {
            return Place(hours, in Settings, out _);
        }

        public static float Elevation(float hours)
        {
            Place(hours, in Settings, out var elevation);
            return elevation;
        }

        public static Vector2 Place(float hours, in SunSettings s, out float elevation)
        {
            // Day length is kept to at least 0.1 hours, so the phase division below never divides
            // by zero.
            float day = Mathf.Max(0.1f, s.sunset - s.sunrise);

            float phase;
            if (hours >= s.sunrise && hours <= s.sunset)
            {
                phase = (hours - s.sunrise) / day;
                // The sine of phase times pi rises from 0 to 1 at the midpoint and falls back to
                // 0. With the defaults, a 14-hour day and hours 12.5 give phase 0.5 and an
                // elevation of 50.
                elevation = Mathf.Lerp(s.lowestElevation, s.noonElevation, Mathf.Sin(phase * Mathf.PI));
            }
            else
            {
                float night = 24f - day;
                // Repeat wraps the time past sunset across midnight. With the defaults, hours 2
                // gives 6.5 hours after sunset over a 10-hour night, so phase is 0.65.
                phase = Mathf.Repeat(hours - s.sunset, 24f) / Mathf.Max(0.1f, night);
                elevation = Mathf.Lerp(s.lowestElevation, s.moonElevation, Mathf.Sin(phase * Mathf.PI));
            }

            // Each phase sweeps 180 degrees: phase 0 gives noonDirection+90, phase 0.5 gives
            // noonDirection, and phase 1 gives noonDirection-90.
            float angle = (s.noonDirection + 90f - phase * 180f) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
    }
}
