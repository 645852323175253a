using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using World;

namespace WorldLight
{
    /// <summary>
    /// The day's colour - saturation, golden at sunrise, night kept away from
    /// muddiness, stormy days drained a little.
    ///
    /// It builds its own profile over URP's Volume system, so it needs nothing
    /// in the inspector and asks nothing of the scene. On its own it grades
    /// every camera it renders with; when something layers on top through
    /// <see cref="LayeredOnTop"/> it yields its colour grading and keeps the rest.
    ///
    /// All day and weather state is read from WorldLighting, so there is one
    /// source of truth between this and the lights.
    /// </summary>
    [ExecuteAlways]
    public class WorldGrading : MonoBehaviour
    {
        [Tooltip("How much of it shows. 0 is off.")]
        [Range(0f, 1f)] public float strength = 1f;

        [Tooltip("Over the scene's own post processing volumes, which are usually 0.")]
        public float priority = 10f;

        [Header("Day")]
        [Range(-100f, 100f)] public float daySaturation = 26f;
        [Range(-100f, 100f)] public float dayContrast = 10f;

        [Header("Sunrise And Sunset")]
        [Tooltip("Hours either side of sunrise and sunset the warm light lasts.")]
        [Range(0.25f, 4f)] public float goldenHours = 1.5f;
        [Range(-100f, 100f)] public float goldenSaturation = 32f;
        [Range(-100f, 100f)] public float goldenContrast = 12f;
        [Tooltip("How much warmer it turns.")] [Range(0f, 100f)] public float goldenWarmth = 18f;
        [Tooltip("The bright parts lean this way.")]
        public Color goldenHighlights = new(1f, 0.78f, 0.52f);

        [Header("Night")]
        [Range(-100f, 100f)] public float nightSaturation = -20f;
        [Range(-100f, 100f)] public float nightContrast = 12f;
        [Tooltip("How much colder it turns.")] [Range(0f, 100f)] public float nightCold = 14f;
        [Tooltip("The dark parts lean this way.")]
        public Color nightShadows = new(0.32f, 0.42f, 0.78f);

        [Header("Weather")]
        [Tooltip("Rain and heavy cloud drain the colour.")]
        [Range(-100f, 100f)] public float stormSaturation = -10f;
        [Tooltip("And turn it colder.")] [Range(0f, 100f)] public float stormCold = 10f;
        [Tooltip("Fog flattens it.")] [Range(-100f, 100f)] public float fogContrast = -18f;

        GameObject _holder;
        Volume _volume;
        VolumeProfile _profile;
        ColorAdjustments _color;
        SplitToning _split;
        WhiteBalance _white;

        /// <summary>What it currently applies - other things may layer on top of this.</summary>
        public static float Saturation { get; private set; }
        public static float Contrast { get; private set; }
        public static float Temperature { get; private set; }
        public static Color NightShadows { get; private set; } = Color.grey;
        public static Color GoldenHighlights { get; private set; } = Color.grey;
        public static float NightShade { get; private set; }
        public static float GoldenLight { get; private set; }

        /// <summary>True while it is applying this frame.</summary>
        public static bool Active => Time.frameCount - _appliedFrame <= 2;

        /// <summary>
        /// Starting at -10 keeps Active false until the first Apply, since frame 0 minus -10 is
        /// above 2.
        /// </summary>
        static int _appliedFrame = -10;

        // Whatever layers on top announces itself each frame it is there, so
        // the call lands regardless of the order scripts run in.
        static int _layeredFrame = -10;
        /// <summary>
        /// The two-frame window holds the yield whether the caller runs before or after this
        /// script.
        /// </summary>
        public static void LayeredOnTop() { _layeredFrame = Time.frameCount; }

        // --------------------------------------------------------------------

        void OnEnable() { Build(); }
        void OnDisable() { Release(); }

        void Build()
        {
            using var timer = Environment.BuildTimes.Time("WorldGrading.Build");

            // Building again releases the previous holder and profile first, so repeated enables
            // don't leave copies behind.
            Release();

            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.name = "World Grading";
            // HideAndDontSave keeps edit-mode builds out of the scene file and hierarchy. Unity
            // won't clean them up, so Release destroys them.
            _profile.hideFlags = HideFlags.HideAndDontSave;

            // Parameters start without overrides and take effect only once Apply overrides them.
            _color = _profile.Add<ColorAdjustments>(overrides: false);
            _split = _profile.Add<SplitToning>(overrides: false);
            _white = _profile.Add<WhiteBalance>(overrides: false);

            _holder = new GameObject("World Grading") { hideFlags = HideFlags.HideAndDontSave };
            _volume = _holder.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.sharedProfile = _profile;

            Apply();
        }

        void Release()
        {
            if (_holder != null) Kill(_holder);

            if (_profile != null)
            {
                // Components are separate objects from their profile and are destroyed one by one.
                foreach (VolumeComponent component in _profile.components) Kill(component);
                Kill(_profile);
            }

            _holder = null;
            _volume = null;
            _profile = null;
        }

        static void Kill(Object thing)
        {
            // Destroy is not allowed in edit mode, so DestroyImmediate is used there.
            if (Application.isPlaying) Destroy(thing);
            else DestroyImmediate(thing);
        }

        void LateUpdate() { Apply(); }

        void Apply()
        {
            if (_volume == null) return;

            // Set every frame so inspector changes to priority apply at once.
            _volume.priority = priority;

            WorldLighting world = WorldLighting.Instance;
            WeatherSystem weather = WeatherSystem.Instance;

            float night = 0f;
            float golden = 0f;

            if (world != null && world.isActiveAndEnabled)
            {
                night = 1f - world.SunUp;

                // Peaks just after sunrise and just before sunset, and is
                // weaker mid-twilight, where the night is already taking over.
                float hour = world.Hour;
                // With goldenHours 1.5 the peak sits 0.6 hours after sunrise. For sunrise 6 it
                // peaks at 6.6 and is zero before 5.1 and after 8.1.
                golden = Mathf.Max(Near(hour, world.sunrise + goldenHours * 0.4f),
                                   Near(hour, world.sunset - goldenHours * 0.4f));
                // At full night golden keeps 40% of its value.
                golden *= 1f - night * 0.6f;
            }

            // Day takes what night and golden leave: night 0.5 with golden 0.5 gives day 0.25.
            float day = (1f - night) * (1f - golden);

            // Light at 0.6 or above adds no storm, 0.4 gives 0.5, and 0.2 or below gives 1. Rain
            // wins when it is higher.
            float storm = weather != null ? Mathf.Max(weather.Rain, Mathf.InverseLerp(0.6f, 0.2f, weather.Light)) : 0f;
            float fog = weather != null ? weather.Fog : 0f;

            float saturation = day * daySaturation + golden * goldenSaturation
                             + night * nightSaturation + storm * stormSaturation;
            float contrast = day * dayContrast + golden * goldenContrast
                           + night * nightContrast + fog * fogContrast;
            float temperature = golden * goldenWarmth - night * nightCold - storm * stormCold;

            // The shared values are published before the yield, so whatever layers on top can
            // still read them.
            _appliedFrame = Time.frameCount;
            Saturation = saturation * strength;
            Contrast = contrast * strength;
            Temperature = temperature * strength;
            NightShade = night * strength;
            GoldenLight = golden * strength;
            NightShadows = nightShadows;
            GoldenHighlights = goldenHighlights;

            // Yield the colour grading while something layers on top, so the
            // grading is not applied twice. The other volume settings stay.
            if (Time.frameCount - _layeredFrame <= 2)
            {
                // Without overrides the volume leaves these to lower-priority volumes. The return
                // skips the overrides below.
                _color.saturation.overrideState = false;
                _color.contrast.overrideState = false;
                _white.temperature.overrideState = false;
                _split.shadows.overrideState = false;
                _split.highlights.overrideState = false;
                return;
            }

            // The weighted sums can pass the -100..100 slider range, so they are clamped.
            _color.saturation.Override(Mathf.Clamp(Saturation, -100f, 100f));
            _color.contrast.Override(Mathf.Clamp(Contrast, -100f, 100f));
            _white.temperature.Override(Mathf.Clamp(Temperature, -100f, 100f));
            // Grey is neutral for split toning, so zero night leaves the shadows untouched.
            _split.shadows.Override(Color.Lerp(Color.grey, nightShadows, NightShade));
            _split.highlights.Override(Color.Lerp(Color.grey, goldenHighlights, GoldenLight));
        }

        float Near(float hour, float at)
        {
            // At 15 degrees an hour, DeltaAngle gives the short way round the clock: 23 to 1 is 2
            // hours, not 22.
            float apart = Mathf.Abs(Mathf.DeltaAngle(hour * 15f, at * 15f)) / 15f;
            // This is 1 at the mark, falling smoothly to 0 once the distance reaches goldenHours.
            return Mathf.SmoothStep(0f, 1f, 1f - apart / goldenHours);
        }
    }
}
