using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Showcase
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// The look a picture is taken in - colour, close vignette and film grain - put on the cameras already drawing the
    /// game through a global volume, so it reaches everything they draw and nothing they do not. Post-processing is
    /// switched on for the given camera while any look is alive, and put back as it was when the last one goes.
    /// </summary>
    public sealed class PhotoLook
    {
        public static readonly string[] Names = { "As it is", "Autumn", "Faded", "Chronicle", "Ink", "Cold morning", "Dusk" };
        /// <summary>
        /// One row per entry in Names, in the same order. Row 0 is neutral.
        /// </summary>
        private static readonly (float saturation, float contrast, Color filter, float exposure)[] Values =
        {
            (0f,    0f,  Color.white,                   0f),
            (-8f,   12f, new Color(1.00f, 0.90f,0.76f), 0.05f),
            (-40f, -20f, new Color(1.00f, 0.97f,0.92f), 0.10f),
            (-100f, 8f,  new Color(1.00f, 0.84f,0.62f), 0.15f),
            (-100f, 30f, Color.white,                   0.00f),
            (-20f,  5f,  new Color(0.85f, 0.93f,1.00f), 0.00f),
            (-15f, 18f,  new Color(1.00f, 0.82f,0.78f),-0.10f),
        };

        private readonly GameObject _holder;
        private readonly Volume _volume;
        private readonly VolumeProfile _profile;
        private readonly ColorAdjustments _colour;
        private readonly Vignette _vignette;
        private readonly FilmGrain _grain;
        private readonly UniversalAdditionalCameraData _camera;

        /// <summary>
        /// One count for all looks alive. Only the first one records the camera's own
        /// post-processing setting, and the last to go puts it back on its own camera.
        /// </summary>
        private static int _live;
        private static bool _postWas;

        /// <summary>Static state outlives the play it was made in.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _live = 0;

        public float Weight { set => _volume.weight = Mathf.Clamp01(value); }

        public PhotoLook(Transform parent, Camera view, float priority = 1000f)
        {
            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Nothing in these overrides anything until Set calls Override on it.
            _colour = _profile.Add<ColorAdjustments>(overrides: false);
            _vignette = _profile.Add<Vignette>(overrides: false);
            _grain = _profile.Add<FilmGrain>(overrides: false);

            _holder = new GameObject("Photo Look");
            _holder.transform.SetParent(parent, false);
            _volume = _holder.AddComponent<Volume>();
            _volume.isGlobal = true;
            // A high priority by default, so this volume's values win over lower-priority global
            // volumes on the same components.
            _volume.priority = priority;
            _volume.sharedProfile = _profile;

            _camera = view != null ? view.GetUniversalAdditionalCameraData() : null;
            if (_live++ == 0) { _postWas = _camera != null && _camera.renderPostProcessing; }
            if (_camera != null) { _camera.renderPostProcessing = true; }

            // Starts neutral, with colour, vignette and grain all off.
            Set(0, 0f, 0f, 0f);
        }

        /// <summary>One of the named colour treatments, with the brightness trim on top.</summary>
        public void Set(int look, float brightness, float vignette, float grain)
        {
            var value = Values[Mathf.Clamp(look, 0, Values.Length - 1)];
            Set(value.saturation, value.contrast, value.filter, value.exposure + brightness, vignette, Color.black, grain);
            // This comes after the call above, which always turns colour on. It is left on only
            // when the look or the brightness differs from neutral.
            _colour.active = look != 0 || Mathf.Abs(brightness) > 0.001f;
        }

        public void Set(float saturation, float contrast, Color filter, float exposure, float vignette, Color vignetteColour, float grain)
        {
            _colour.active = true;
            _colour.postExposure.Override(exposure);
            _colour.saturation.Override(saturation);
            _colour.contrast.Override(contrast);
            _colour.colorFilter.Override(filter);

            _vignette.active = vignette > 0.001f;
            // A vignette of 1 gives an intensity of 0.6.
            _vignette.intensity.Override(vignette * 0.6f);
            _vignette.smoothness.Override(0.45f);
            _vignette.color.Override(vignetteColour);

            _grain.active = grain > 0.001f;
            _grain.type.Override(FilmGrainLookup.Medium3);
            _grain.intensity.Override(grain);
            _grain.response.Override(0.8f);
        }

        public void Dispose()
        {
            // Never goes below zero, and only the look that takes the count to zero restores the
            // camera.
            if (--_live <= 0)
            {
                _live = 0;
                if (_camera != null) { _camera.renderPostProcessing = _postWas; }
            }
            if (_holder != null) { Object.Destroy(_holder); }
            if (_profile != null) { Object.Destroy(_profile); }
        }
    }
}
