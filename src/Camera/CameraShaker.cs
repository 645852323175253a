using System;
using UnityEngine;

namespace Camera
{
    /// <summary>
    /// Shakes whatever camera it sits on. Two ways in: add it to a camera
    /// yourself, or never add it and call the static helpers, which put one on
    /// the main camera. The offset is added on top of whatever the transform
    /// already holds, each LateUpdate, so any camera controller keeps running
    /// underneath.
    ///
    /// <code>
    /// CameraShaker.Shake(CameraShaker.Kind.Kill);
    /// CameraShaker.ShakeAt(CameraShaker.Kind.BodyFall, position);
    /// </code>
    /// </summary>
    public class CameraShaker : MonoBehaviour
    {
        /// <summary>
        /// Bump comes from the default branch in For, so any kind without its own case shakes as a
        /// bump.
        /// </summary>
        public enum Kind
        {
            PlayerHurt, LandedHit, Kill, Parry, Block, Staggered, Thunder, Bump,
            Gore, BodyFall, Heartbeat, Blast
        }

        [Serializable]
        public struct Preset
        {
            [Min(0f)] public float duration;
            [Min(0f)] public float strength;

            public Preset(float duration, float strength)
            {
                this.duration = duration;
                this.strength = strength;
            }
        }

        public enum ShakeMode
        {
            Position,
            Rotation,
            Both
        }

        // Game-facing shakes, one preset per kind.
        [Header("Game Shakes")]
        [Tooltip("The player taking a hit - scaled by how much it hurt.")]
        public Preset playerHurt = new Preset(0.18f, 0.07f);
        [Tooltip("The player landing a hit - a light tick, scaled by damage.")]
        public Preset landedHit = new Preset(0.05f, 0.015f);
        [Tooltip("The player's killing blow, on top of the hit.")]
        public Preset kill = new Preset(0.10f, 0.04f);
        public Preset parry = new Preset(0.08f, 0.045f);
        [Tooltip("Blocking, being blocked, or a swing bouncing off a wall.")]
        public Preset block = new Preset(0.05f, 0.02f);
        public Preset staggered = new Preset(0.14f, 0.05f);
        [Tooltip("Thunder rolling - long and low.")]
        public Preset thunder = new Preset(0.50f, 0.025f);
        [Tooltip("Crashing into something - scaled by how fast.")]
        public Preset bump = new Preset(0.06f, 0.025f);
        [Tooltip("A limb coming off nearby - a hard jolt, fading with distance.")]
        public Preset gore = new Preset(0.15f, 0.06f);
        [Tooltip("A body hitting the ground nearby - a low thud, fading with distance.")]
        public Preset bodyFall = new Preset(0.08f, 0.025f);
        [Tooltip("Each beat of the heart when hurt or near death - barely there, scaled by how bad it is.")]
        public Preset heartbeat = new Preset(0.08f, 0.007f);
        [Tooltip("A charge of black powder going off in the hands - one hard kick that dies away fast.")]
        public Preset blast = new Preset(0.25f, 0.06f);

        [Header("Shake Settings")]
        public float defaultDuration = 0.2f;
        /// <summary>
        /// Used only by the raw ShakeThis(); far stronger than any preset.
        /// </summary>
        public float defaultStrength = 0.5f;
        [Tooltip("How many times per second the shake jumps to a new offset. " +
                 "Keeps it the same at 30 and 240 fps.")]
        public float shakeFrequency = 60f;

        [Header("Rotation Settings")]
        [Tooltip("Maximum rotation angle in degrees at full strength.")]
        public float rotationIntensity = 5f;

        [Header("Falloff")]
        [Tooltip("Shake strength over the life of the shake (1 = full, 0 = none).")]
        public AnimationCurve falloff = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
        [Tooltip("Keep shaking while the game is paused - useful for hit-stop.")]
        public bool useUnscaledTime = true;
        public ShakeMode defaultShakeMode = ShakeMode.Position;

        /// <summary>
        /// The last shaker enabled; static calls only reach this one.
        /// </summary>
        private static CameraShaker _activeShaker;
        private float _shakeTimer;
        private float _shakeDuration;
        private float _shakeStrength;
        private ShakeMode _currentShakeMode;
        private Vector2 _rolledPosition;
        private Vector3 _rolledRotation;
        private float _rerollTimer;
        private Quaternion _appliedRotationOffset = Quaternion.identity;
        /// <summary>
        /// Remembered so exactly what was added can be taken back out next frame.
        /// </summary>
        private Vector3 _appliedPositionOffset;

        private Preset For(Kind kind)
        {
            switch (kind)
            {
                case Kind.PlayerHurt: return playerHurt;
                case Kind.LandedHit: return landedHit;
                case Kind.Kill: return kill;
                case Kind.Parry: return parry;
                case Kind.Block: return block;
                case Kind.Staggered: return staggered;
                case Kind.Thunder: return thunder;
                case Kind.Gore: return gore;
                case Kind.BodyFall: return bodyFall;
                case Kind.Heartbeat: return heartbeat;
                case Kind.Blast: return blast;
                default: return bump;
            }
        }

        private void OnEnable()
        {
            _activeShaker = this;
        }

        private void OnDisable()
        {
            if (_activeShaker == this) _activeShaker = null;
            // Takes its offset out so a disabled shaker leaves no displacement behind.
            RemoveAppliedOffset();
        }

        private void LateUpdate()
        {
            // Take last frame's offset back out first, so the shake layers onto
            // whatever the camera controller wrote this frame instead of
            // piling up.
            RemoveAppliedOffset();
            // The offset was already removed, so an idle shaker leaves the transform alone.
            if (_shakeTimer <= 0f) return;

            float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            _shakeTimer -= dt;

            if (_shakeTimer <= 0f)
            {
                // The final frame adds nothing, so the shake ends with no offset left.
                _shakeTimer = 0f;
                return;
            }

            _rerollTimer -= dt;
            if (_rerollTimer <= 0f)
            {
                _rerollTimer = 1f / Mathf.Max(1f, shakeFrequency);
                // Inside the unit circle, so the offset never exceeds the strength.
                _rolledPosition = UnityEngine.Random.insideUnitCircle;
                _rolledRotation = new Vector3(
                    UnityEngine.Random.Range(-1f, 1f),
                    UnityEngine.Random.Range(-1f, 1f),
                    UnityEngine.Random.Range(-1f, 1f));
            }

            // Duration 0.2 with 0.05 left gives 0.75.
            float normalizedTime = _shakeDuration > 0f ? 1f - (_shakeTimer / _shakeDuration) : 1f;
            float strength = _shakeStrength * Mathf.Max(0f, falloff.Evaluate(normalizedTime));

            if (_currentShakeMode == ShakeMode.Position || _currentShakeMode == ShakeMode.Both)
            {
                _appliedPositionOffset = (Vector3)(_rolledPosition * strength);
                transform.localPosition += _appliedPositionOffset;
            }

            if (_currentShakeMode == ShakeMode.Rotation || _currentShakeMode == ShakeMode.Both)
            {
                _appliedRotationOffset = Quaternion.Euler(_rolledRotation * (rotationIntensity * strength));
                transform.localRotation *= _appliedRotationOffset;
            }
        }

        private void RemoveAppliedOffset()
        {
            if (_appliedPositionOffset != Vector3.zero)
            {
                transform.localPosition -= _appliedPositionOffset;
                _appliedPositionOffset = Vector3.zero;
            }

            if (_appliedRotationOffset != Quaternion.identity)
            {
                transform.localRotation *= Quaternion.Inverse(_appliedRotationOffset);
                _appliedRotationOffset = Quaternion.identity;
            }
        }

        /// <summary>
        /// Start shaking with default duration and strength.
        /// </summary>
        public void ShakeThis()
        {
            ShakeThis(defaultDuration, defaultStrength, defaultShakeMode);
        }

        /// <summary>
        /// Start shaking with a custom duration and strength.
        /// </summary>
        public void ShakeThis(float duration, float strength)
        {
            ShakeThis(duration, strength, defaultShakeMode);
        }

        /// <summary>
        /// Start shaking with a custom duration, strength, and mode.
        /// </summary>
        public void ShakeThis(float duration, float strength, ShakeMode mode)
        {
            // A weaker, shorter shake is dropped. A stronger or longer one replaces the running
            // shake outright, so a long weak call can lower the strength.
            if (_shakeTimer > 0f && strength < _shakeStrength && duration < _shakeTimer)
                return;  // Don't interrupt with weaker shake

            // The floor keeps normalizedTime from dividing by zero.
            _shakeDuration = Mathf.Max(0.0001f, duration);
            _shakeTimer = _shakeDuration;
            _shakeStrength = strength;
            _currentShakeMode = mode;
            _rerollTimer = 0f;  // jump to a fresh offset on the next frame
        }

        /// <summary>
        /// Shake the one active shaker - nothing needed on any camera. Every
        /// game-facing event routes through this with a named strength.
        /// </summary>
        /// <param name="scale">Multiplier on the preset - amount hurt, distance falloff.</param>
        public static void Shake(Kind kind, float scale = 1f)
        {
            // OnEnable runs during AddComponent on an active object, setting _activeShaker for the
            // check below; an inactive camera gets the component but no shake.
            if (_activeShaker == null && UnityEngine.Camera.main != null)
                UnityEngine.Camera.main.gameObject.AddComponent<CameraShaker>();   // zero-setup fallback
            // A zero or negative scale never shakes, though a shaker may already have been added
            // above.
            if (_activeShaker == null || scale <= 0f) return;
            var p = _activeShaker.For(kind);
            _activeShaker.ShakeThis(p.duration, p.strength * scale);
        }

        /// <summary>
        /// Shake scaled by proximity to a world point - gore, falls. Full at the
        /// camera, gone by <paramref name="reach"/> units.
        /// </summary>
        public static void ShakeAt(Kind kind, Vector2 where, float reach = 8f, float scale = 1f)
        {
            var cam = UnityEngine.Camera.main;
            if (cam == null) return;
            // Linear by flat x,y distance: reach 8 at distance 2 gives 0.75.
            float falloff = 1f - Mathf.Clamp01(
                Vector2.Distance(cam.transform.position, where) / Mathf.Max(0.1f, reach));
            // Under 5% is skipped; at reach 8, beyond 7.6 units.
            if (falloff > 0.05f) Shake(kind, scale * falloff);
        }

        // --- Static raw interface: shake the one active shaker ---

        public static void Shake()
        {
            // Unlike Shake(Kind), the raw calls never add a shaker; they only warn.
            if (_activeShaker == null) { WarnNoShaker(); return; }
            _activeShaker.ShakeThis();
        }

        public static void Shake(float duration, float strength)
        {
            if (_activeShaker == null) { WarnNoShaker(); return; }
            _activeShaker.ShakeThis(duration, strength);
        }

        public static void Shake(float duration, float strength, ShakeMode mode)
        {
            if (_activeShaker == null) { WarnNoShaker(); return; }
            _activeShaker.ShakeThis(duration, strength, mode);
        }

        private static void WarnNoShaker()
        {
            Debug.LogWarning("CameraShaker: No active shaker in the scene.");
        }
    }
}
