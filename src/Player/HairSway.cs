using static Core.Spring;
using UnityEngine;

namespace Player
{
    /// A part hung from a spring, its pivot at the root. It trails behind
    /// when the head moves sideways and is laid over by the wind.
    public class HairSway : MonoBehaviour
    {
        [Tooltip("How far it swings, degrees - long hair more than a beard.")]
        public float swing = 10;
        [Tooltip("How fast it comes back, and how little it bounces.")]
        public float spring = 60;
        [Range(0.1f, 1.5f)]
        public float damping = 0.55f;
        [Tooltip("Degrees it is thrown per unit a second the head moves sideways.")]
        public float lag = 4;
        [Tooltip("Degrees the wind lays it over at full strength.")]
        public float wind = 4;

        [Tooltip("Stands up from its root (an antenna) rather than hanging from it: the same turn sends the tip the other way, so it is thrown and blown with the signs turned over - still trailing behind and laid over downwind.")]
        public bool standing;

        private float _angle;
        private float _velocity;
        private Vector3 _lastAt;
        private bool _started;

        private void OnEnable()
        {
            _started = false;
            // Fresh state on each enable. Hang straightens the rotation when it switches the sway
            // off.
            _angle = _velocity = 0;
        }

        private void LateUpdate()
        {
            var dt = Time.deltaTime;
            var at = transform.position;
            // The first frame after enabling only records the position. A stale _lastAt, or a dt
            // of zero, would make the velocity spike or divide by zero.
            if (!_started || dt <= 0)
            {
                _started = true;
                _lastAt = at;
                return;
            }

            var velocity = (at - _lastAt) / dt;
            _lastAt = at;

            // The wind lays it over, at most `wind` degrees, harder in a gust;
            // moving sideways throws it the other way.
            var draft = ClothPhysics.WeatherWind / 12;
            var gust = Environment.Grass.GustAt(at);
            // Only the wind term is clamped, to ±wind; the movement term is not. Gust 0 gives half
            // strength and gust 1 full: draft.x -1, gust 1 and wind 4 give 4. Moving right gives a
            // negative push.
            var force = Mathf.Clamp(-draft.x * (0.5f + gust * 0.5f) * wind, -wind, wind)
                      - velocity.x * lag;
            if (standing) force = -force;   // the other end: both turn it the other way
            Step(ref _angle, ref _velocity, force, spring, damping, dt);
            // Only the angle is clamped. The velocity Step returned is kept as is.
            _angle = Mathf.Clamp(_angle, -swing, swing);
            transform.localRotation = Quaternion.Euler(0, 0, _angle);
        }
    }
}
