/*
 * Snapshots the current sky for the boards into an Outside value, read from the world clock and
 * weather singletons. Outside.At and NightAt turn an hour into a night level, ramping across dawn
 * and dusk.
 */
namespace RP.Boards
{
    using UnityEngine;
    using World;

    public static class LiveOutside
    {
        public static Outside Now()
        {
            WorldClock clock = WorldClock.Instance;
            WeatherSystem weather = WeatherSystem.Instance;

            // Without an instance (scene load, test harness) the evening
            // default stands.
            Outside o = clock != null ? Outside.At(clock.Hours) : Outside.Evening;
            if (clock != null)
            {
                // The clock's own night level replaces the one At derived from the hour.
                o.Night = Mathf.Clamp01(clock.Night01);
            }
            if (weather != null)
            {
                o.Rain = Mathf.Clamp01(weather.Rain);
                o.Snow = Mathf.Clamp01(weather.Snow);
                o.Fog = Mathf.Clamp01(weather.Fog);
                o.Wind = Mathf.Clamp01(weather.Wind);
                o.Flash = Mathf.Clamp01(weather.Flash);
                // Cloud is the larger of what the light level implies and what is falling. Rain
                // counts 1.4 times, so rain 0.5 gives at least 0.7 cloud, while snow counts as it
                // is. The clamp on the next line is needed because rain above about 0.71 would
                // push the value past 1.
                o.Cloud = Mathf.Max(Outside.CloudFromLight(weather.Light),
                                    Mathf.Max(o.Rain * 1.4f, o.Snow));
                o.Cloud = Mathf.Clamp01(o.Cloud);
            }
            return o;
        }
    }

    // The sky outside: the clock's hour, the weather's cloud and falls.
    public struct Outside
    {
        public float Hour;
        // 1 is night, 0 is day.
        public float Night;
        public float Cloud;
        public float Rain;
        public float Snow;
        public float Fog;
        public float Wind;
        // A lightning flash, 1 while it lasts.
        public float Flash;

        /// <summary>
        /// These are hours on a 24-hour clock. Night fades out from 4.8 to 7.2 and fades back in
        /// from 16.8 to 19.2.
        /// </summary>
        public const float DawnStart = 4.8f;
        public const float DayStart = 7.2f;
        public const float DuskStart = 16.8f;
        public const float NightStart = 19.2f;

        public static Outside At(float hour, float cloud = 0f, float rain = 0f, float fog = 0f,
                                 float snow = 0f, float wind = 0.2f)
        {
            // Repeat wraps any hour into the 0 to 24 range, so 25 reads as 1 and -1 reads as 23.
            hour = Mathf.Repeat(hour, 24f);
            return new Outside
            {
                Hour = hour,
                Night = NightAt(hour),
                Rain = Mathf.Clamp01(rain),
                Snow = Mathf.Clamp01(snow),
                Fog = Mathf.Clamp01(fog),
                Wind = Mathf.Clamp01(wind),
                // Rain is always cloud.
                Cloud = Mathf.Clamp01(Mathf.Max(cloud, Mathf.Max(rain * 1.4f, snow)))
            };
        }

        /// <summary>
        /// An hour of 18.1 lies on the dusk ramp, giving Night = (18.1 - 16.8) / 2.4, about 0.54.
        /// </summary>
        public static Outside Evening => At(18.1f, 0f, 0f, 0f, 0f, 0.2f);

        public static float NightAt(float hour)
        {
            hour = Mathf.Repeat(hour, 24f);
            if (hour >= DawnStart && hour < DayStart)
            {
                // At hour 6.0 this gives 1 - 1.2 / 2.4 = 0.5.
                return 1f - (hour - DawnStart) / (DayStart - DawnStart);
            }

            if (hour >= DayStart && hour < DuskStart)
            {
                return 0f;
            }

            if (hour >= DuskStart && hour < NightStart)
            {
                return (hour - DuskStart) / (NightStart - DuskStart);
            }

            // Hours from 19.2 through midnight up to 4.8 are full night.
            return 1f;
        }

        /// <summary>
        /// This reads the wrapped hour, so midnight up to just before noon counts as morning.
        /// </summary>
        public bool Morning => Hour < 12f;

        // Cloud read back from the weather's light level, on a 0..1 scale.
        public static float CloudFromLight(float light) => Mathf.Clamp01((1f - light) / 0.4f);

        public override string ToString() =>
            $"{Hour:0.0} h, night {Night:0.00}, cloud {Cloud:0.00}, "
            + $"rain {Rain:0.00}, fog {Fog:0.00}, snow {Snow:0.00}";
    }
}
