using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace World
{
   /// <summary>
    /// The world's light, through the day. Found on the Global Light 2D rather than asked for by
    /// anything else, because the terrain is drawn with it and nothing else should need to know it is
    /// there.
    ///
    /// The light's own intensity, as the scene sets it, is remembered once and the day's strength is
    /// a multiple of it; the colour follows a gradient, tinted and darkened by the weather, brightened
    /// by lightning, and lifted at night by the moon.
    /// </summary>
    public class DayNightLighting : MonoBehaviour
    {
        /// <summary>The scene's global 2D light. Found on its own when empty.</summary>
        [Tooltip("The scene's global 2D light. Found on its own when empty.")]
        public UnityEngine.Rendering.Universal.Light2D globalLight;

        /// <summary>What colour the light is through the day: 0 and 1 are midnight, 0.5 noon.</summary>
        [Tooltip("Light colour through the day, midnight to midnight.")]
        public Gradient color = DefaultColor();

        /// <summary>How strong it is through the day, as a multiple of the light's own intensity.</summary>
        [Tooltip("Light strength through the day, midnight to midnight, as a multiple of the light's own intensity.")]
        public AnimationCurve intensity = DefaultIntensity();

        /// <summary>How much the weather darkens and tints it. 0 ignores what the clouds and rain are doing.</summary>
        [Tooltip("How much the weather darkens and tints the light. 0 ignores it.")]
        [Range(0f, 1f)]
        public float weatherInfluence = 1f;

        /// <summary>How much a lightning flash brightens it while it lasts.</summary>
        [Tooltip("How much a lightning flash brightens everything.")]
        public float lightningBoost = 1.5f;

        [Header("Moonlight")]
        /// <summary>
        /// What a clear night under a full moon can still show of the world: the dark part of the
        /// gradient is lifted to this. Strongest where it is dark, off where the gradient is bright,
        /// so it tops the night up rather than changing the day. Clouds take it away as well: the
        /// moon does not light a storm.
        /// </summary>
        [Tooltip("The least light a clear night under a full moon gets - the dark of the gradient is lifted to this. Clouds take it away.")]
        public Color moonlight = new Color(0.26f, 0.31f, 0.5f);

        /// <summary>How much of the moonlight is left at new moon, which is not nothing: a night with no moon in it still sees by starlight.</summary>
        [Tooltip("How much of the moonlight is left at new moon - starlight. The moon waxes and wanes over 29.5 days.")]
        [Range(0f, 1f)]
        public float newMoon = 0.4f;

        /// <summary>Days into the cycle the first day starts at. 0 is full moon.</summary>
        [Tooltip("Days into the cycle the first day starts at. 0 is full moon.")]
        public float moonPhaseOffset;

        /// <summary>
        /// Read once in Awake. LateUpdate overwrites the light's intensity every frame, so reading
        /// it again would compound.
        /// </summary>
        float _baseIntensity = 1f;

        void Awake()
        {
            if (globalLight == null) globalLight = FindGlobalLight();
            if (globalLight != null) _baseIntensity = globalLight.intensity;
        }

        void LateUpdate()
        {
            if (globalLight == null) return;
            var clock = WorldClock.Instance;
            // Without a clock the day is held at noon.
            float day = clock != null ? clock.Day01 : 0.5f;

            float strength = Strength(day);
            var tint = Moonlit(Tint(day), strength, day);
            var weather = WeatherSystem.Instance;
            if (weather != null)
            {
                // Lightning is added after the moon, so a flash can exceed any night level.
                strength += weather.Flash * lightningBoost;
                // A full flash takes the colour 70% of the way to white.
                tint = Color.Lerp(tint, Color.white, weather.Flash * 0.7f);
            }

            tint.a = 1f;
            globalLight.color = tint;
            globalLight.intensity = _baseIntensity * strength;
        }

        /// <summary>
        /// The sky at one point in the day, for whatever is drawn flat across the whole screen and has
        /// no lights on it at all: the gradient, the weather's reading of the light and the moon,
        /// times the strength, with no lightning.
        /// </summary>
        public Color SkyAt(float day01)
        {
            // Outside play Awake has not run, so the light is looked for here.
            if (!Application.isPlaying && globalLight == null) globalLight = FindGlobalLight();
            // What Awake remembered in play, the light's own intensity before that.
            float baseIntensity = Application.isPlaying ? _baseIntensity
                : globalLight != null ? globalLight.intensity : 1f;

            float strength = Strength(day01);
            // No weather flash term here.
            var tint = Moonlit(Tint(day01), strength, day01) * (strength * baseIntensity);
            tint.a = 1f;
            return tint;
        }

        Color Moonlit(Color tint, float strength, float day01)
        {
            // Where the gradient is bright the moon is not added at all.
            float darkness = 1f - Mathf.InverseLerp(0.05f, 0.3f,
                color.Evaluate(day01).grayscale);
            if (darkness <= 0f) return tint;

            // The clouds take it: a storm does not leave a moon-lit sea.
            float sky = 1f;
            var weather = WeatherSystem.Instance;
            // Weather light of 0.35 or less takes the moon away entirely. A weatherInfluence of 0
            // leaves it whole.
            if (weather != null) sky = Mathf.Lerp(1f, Mathf.InverseLerp(0.35f, 1f, weather.Light), weatherInfluence);

            // Where the moon is in its cycle, from the days gone by.
            var clock = WorldClock.Instance;
            double days = (clock != null ? clock.TotalMinutes / 1440d : 0.0) + moonPhaseOffset;
            // The fraction of a 29.53-day cycle. A negative total gives a negative fraction, which
            // cos treats the same. At 0 the cos is 1, full moon; halfway it is -1, giving newMoon.
            float phase = (float)(days / 29.53 % 1.0);
            float fullness = Mathf.Lerp(newMoon, 1f, 0.5f + 0.5f * Mathf.Cos(phase * 2f * Mathf.PI));

            // Divided by the strength, which multiplies the colour back up afterwards.
            var moon = moonlight * (fullness * sky * darkness / Mathf.Max(strength, 0.01f));
            // Per channel the greater value wins, so the moon only ever lifts the tint.
            return new Color(Mathf.Max(tint.r, moon.r), Mathf.Max(tint.g, moon.g),
                Mathf.Max(tint.b, moon.b), tint.a);
        }

        Color Tint(float day01)
        {
            var c = color.Evaluate(day01);
            var weather = WeatherSystem.Instance;
            if (weather == null) return c;
            return c * Color.Lerp(Color.white, weather.Tint, weatherInfluence);
        }

        float Strength(float day01)
        {
            float dark = intensity.Evaluate(day01);
            var weather = WeatherSystem.Instance;
            if (weather == null) return dark;
            return dark * Mathf.Lerp(1f, weather.Light, weatherInfluence);
        }

        static Light2D FindGlobalLight()
        {
            // The first active global light found is used.
            foreach (var l in FindObjectsByType<Light2D>(FindObjectsInactive.Exclude))
                if (l.lightType == Light2D.LightType.Global) return l;
            return null;
        }

        static Gradient DefaultColor()
        {
            var g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.0229f, 0.0251f, 0.0472f), 0f),
                    new GradientColorKey(new Color(0.0431f, 0.0471f, 0.0863f), 0.2f),
                    new GradientColorKey(new Color(0.9137f, 0.2694f, 0.1333f), 0.25f),
                    new GradientColorKey(Color.white, 0.35f),
                    new GradientColorKey(Color.white, 0.65f),
                    new GradientColorKey(new Color(0.9137f, 0.2706f, 0.1333f), 0.75f),
                    new GradientColorKey(new Color(0.0431f, 0.0471f, 0.0863f), 0.8f),
                    new GradientColorKey(new Color(0.0235f, 0.0235f, 0.0471f), 1f),
                },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return g;
        }

        /// <summary>
        /// Flat at 1 all day, so by default only the weather changes the strength.
        /// </summary>
        static AnimationCurve DefaultIntensity() => AnimationCurve.Constant(0f, 1f, 1f);
    }
}
