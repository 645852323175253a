using Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using World;

namespace Environment
{
    /// <summary>Makes a torch's 2D light flicker - both its intensity and its
    /// radius - instead of sitting perfectly still. Satisfying to watch as
    /// the player moves around with a torch equipped.</summary>
    [RequireComponent(typeof(Light2D))]
    public class TorchLight : MonoBehaviour
    {
        [Header("Flicker Intensity")]
        public float intensityMin = 0.8f;
        public float intensityMax = 1.2f;

        [Header("Flicker Radius")]
        /// <summary>How far the radius flickers - only the spread between
        /// these counts, around the light’s own radius. 3.8 to 4.2 is 5%
        /// either way.</summary>
        [Tooltip("How far the radius flickers - only the spread between these counts, around the light's own radius. 3.8 to 4.2 is 5% either way.")]
        public float radiusMin = 3.8f;
        public float radiusMax = 4.2f;

        [Header("Flicker Speed")]
        /// <summary>Seconds between new flicker targets.</summary>
        [Tooltip("Seconds between new flicker targets.")]
        public float flickerSpeed = 0.1f;

        /// <summary>How fast the light eases toward each target. Lower is
        /// softer, higher is twitchier.</summary>
        [Tooltip("How fast the light eases toward each target. Lower is softer, higher is twitchier.")]
        public float smoothing = 10f;

        [Header("Time of Day")]
        /// <summary>Lit only in the dark: fades in through dusk and out
        /// through dawn with the world clock.</summary>
        [Tooltip("Lit only in the dark: fades in through dusk and out through dawn with the world clock.")]
        public bool onlyAtNight;

        private Light2D _torchLight;
        private float _targetIntensity;
        private float _targetScale = 1f;
        private float _outerRadius;
        private float _innerRadius;
        private float _scale = 1f;
        private float _flickerTimer;

        private void Awake()
        {
            _torchLight = GetComponent<Light2D>();
            // The radii are captured once. ApplyRadius overwrites the light's radius every frame,
            // so later edits to it do not stick.
            _outerRadius = _torchLight.pointLightOuterRadius;
            _innerRadius = _torchLight.pointLightInnerRadius;
            PickNewTargets();
            // The light starts at its first target rather than easing in from the scene's value.
            _torchLight.intensity = _targetIntensity;
            _scale = _targetScale;
            ApplyRadius();
            // A random first wait keeps torches woken together from flickering in step.
            _flickerTimer = Random.Range(0f, Mathf.Max(0.0001f, flickerSpeed));
        }

        private void Update()
        {
            // Dimmed by day when it only burns at night.
            float level = onlyAtNight && WorldClock.Instance != null ? WorldClock.Instance.Night01 : 1f;
            // Night01 scales only the target, and the smoothing carries the fade. Without a
            // WorldClock it stays at full.
            _torchLight.intensity = Smooth.Damp(_torchLight.intensity, _targetIntensity * level, smoothing, Time.deltaTime);

            _scale = Smooth.Damp(_scale, _targetScale, smoothing, Time.deltaTime);
            ApplyRadius();

            _flickerTimer -= Time.deltaTime;
            if (_flickerTimer <= 0f)
                PickNewTargets();
        }

        private void ApplyRadius()
        {
            _torchLight.pointLightOuterRadius = _outerRadius * _scale;
            _torchLight.pointLightInnerRadius = _innerRadius * _scale;
        }

        private void PickNewTargets()
        {
            _targetIntensity = Random.Range(intensityMin, intensityMax);
            float mean = Mathf.Max(0.0001f, (radiusMin + radiusMax) * 0.5f);
            // Only the ratio to the mean counts. 3.8 to 4.2 has a mean of 4, giving 0.95 to 1.05
            // of the light's own radius. The Max guards the division when both are 0.
            _targetScale = Random.Range(radiusMin, radiusMax) / mean;
            // A zero or negative flickerSpeed still waits a tiny positive time, so new targets
            // come at most once a frame.
            _flickerTimer = Mathf.Max(0.0001f, flickerSpeed);
        }
    }
}
