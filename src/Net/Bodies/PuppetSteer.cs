using System;
using Net.Wire;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>Steers a body onto the path its latest sample describes: a velocity each physics step that
    /// follows the sample's and pulls the body back onto the path, or a placement when it is too far off.</summary>
    public sealed class PuppetSteer
    {
        private SteerSettings _settings;
        private bool _has;
        private Vector2 _pos;
        private Vector2 _vel;
        private double _at;
        /// <summary>
        /// _snapped: the current sample is a snap. _placedForSnap: that snap has been handled.
        /// </summary>
        private bool _snapped;
        private bool _placedForSnap;
        private Vector2 _last;

        public PuppetSteer() : this(SteerSettings.Default) { }

        public PuppetSteer(SteerSettings settings)
        {
            _settings = settings;
        }

        public SteerSettings Settings
        {
            get => _settings;
            set => _settings = value;
        }

        public bool HasSample => _has;
        public Vector2 SamplePosition => _pos;
        public Vector2 SampleVelocity => _vel;
        public Vector2 LastVelocity => _last;

        public void Reset()
        {
            _has = false;
            _snapped = false;
            _placedForSnap = false;
            _last = Vector2.zero;
        }

        /// <summary>Take a new sample, seen at <paramref name="seconds"/>. The first sample counts as a snap.</summary>
        public void Feed(in InterpSample s, double seconds)
        {
            bool first = !_has;
            // Non-finite positions or velocities become zero.
            _pos = Finite(s.Pos);
            _vel = Finite(s.Vel);
            _at = seconds;
            _has = true;
            // A later non-snap sample re-arms the placement, so the next snap places again.
            if (!s.Snapped && !first) _placedForSnap = false;
            _snapped = s.Snapped | first;
        }

        /// <summary>Where the sample's path is at <paramref name="seconds"/>, extrapolated at most
        /// <see cref="SteerSettings.MostAhead"/> past the sample.</summary>
        public Vector2 PathAt(double seconds)
        {
            double ahead = seconds - _at;
            // Example: MostAhead 0.1 and velocity (5, 0) on a sample 0.3 s old extrapolate only
            // 0.5 ahead.
            ahead = ahead < 0 ? 0 : ahead > _settings.MostAhead ? _settings.MostAhead : ahead;
            return _pos + _vel * (float)ahead;
        }

        public SteerStep Step(Vector2 body, double stepEnd, float dt)
        {
            // !(dt > 0) also rejects a NaN dt.
            if (!_has || !(dt > 0f)) return default;

            Vector2 target = PathAt(stepEnd);
            Vector2 vel = _vel;
            Vector2 gap = target - body;
            float dead = _settings.DeadBand;
            // && binds first. The body is placed for a pending snap beyond the dead band, for a
            // gap beyond PlaceDistance, or when its position is not finite.
            if (_snapped && !_placedForSnap && gap.sqrMagnitude > dead * dead ||
                gap.sqrMagnitude > _settings.PlaceDistance * _settings.PlaceDistance || !IsFinite(body))
            {
                _placedForSnap = true;
                _last = ClampSpeed(vel);
                // Placed one step short, so the step's velocity carries it onto the target by step
                // end.
                return new SteerStep { Velocity = _last, Place = true, PlaceAt = target - vel * dt };
            }
            // A snap already within the dead band counts as handled without placing.
            if (_snapped) _placedForSnap = true;

            // The error is measured against where the body ends up after moving at the path
            // velocity for dt.
            Vector2 error = target - (body + vel * dt);
            float miss = error.magnitude;
            Vector2 want = vel;
            if (miss > dead)
            {
                // Example with Default: a miss of 0.5 and dt 0.02 divides 0.48 by 0.12, giving a
                // pull of 4, under MostPull 6.
                float pull = (miss - dead) / Math.Max(dt, _settings.PullSeconds);
                want += error / miss * Math.Min(pull, _settings.MostPull);
            }

            float speed = vel.magnitude;
            if (!_settings.WalksBack && speed > 0.25f)
            {
                // No pull backwards along the way the path is moving.
                Vector2 along = vel / speed;
                float forward = Vector2.Dot(want, along);
                // Only the backward component is removed; the sideways pull stays.
                if (forward < 0f) want -= along * forward;
            }
            else if (!_settings.WalksBack && Vector2.Dot(want, _last) < 0f)
            {
                // On a near-still path, a reversal against the last velocity is capped at
                // MostBack: 1.2 in Default.
                want = Vector2.ClampMagnitude(want, _settings.MostBack);
            }

            _last = ClampSpeed(want);
            return new SteerStep { Velocity = _last };
        }

        /// <summary>
        /// A non-finite value becomes zero before the speed is clamped.
        /// </summary>
        private Vector2 ClampSpeed(Vector2 v) => Vector2.ClampMagnitude(Finite(v), _settings.MostSpeed);

        private static bool IsFinite(Vector2 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y);

        private static Vector2 Finite(Vector2 v) => IsFinite(v) ? v : Vector2.zero;
    }
}
