using Core;
using Environment;
using UnityEngine;

namespace Player {
    /// <summary>
    /// Something on an incline goes downhill a little faster and uphill slower, pays for
    /// the climb in stamina, leans into it and lets the camera look ahead. Read from the
    /// ground under the walker a tenth of a second at a time, so a man, a wolf and a
    /// player all meet the same hill.
    /// </summary>
    public class Incline : MonoBehaviour {
        // Where a climb counts as hard.
        private const float Hard = 0.25f;

        // Going down: careful starts past this, full careful here.
        private const float CarefulFrom = 0.08f;
        private const float CarefulAt = 0.30f;

        /// <summary>
        /// Pace is Lerp(1, PaceOn(Grade), follows): at a grade of 0.25, 1 - 0.7 * (1 - 0.42) gives
        /// about 0.59.
        /// </summary>
        [Tooltip("How much of a walker's pace over the grade it keeps to: 1 all of it, 0 none - flat ground everywhere.")]
        [Range(0f, 1f)] public float follows = 0.7f;
        [Tooltip("Sprinting, share more off for each grade going up.")]
        public float sprintClimb = 0.8f;
        [Tooltip("How much more a sprint or a roll costs for each grade going up.")]
        public float climbEffort = 3f;
        [Tooltip("Stamina a second climbing at a jog, for each grade past a gentle one.")]
        public float climbLabour = 90f;
        [Tooltip("Share of the stamina coming back it loses, climbing hard.")]
        [Range(0f, 1f)] public float climbBreath = 0.6f;
        [Tooltip("How far ahead the camera looks climbing hard, and going steeply down, world units.")]
        public Vector2 cameraLead = new Vector2(0.8f, 0.4f);

        private Character _body;
        private Vector2 _rise; // lifting, world units rise per unit run
        private float _nextLook;

        // The slope along the way the body is going: above 0 uphill, below 0 downhill.
        public float Grade { get; private set; }

        // How hard the climb is, 0 flat to 1 hard.
        public float Up => Mathf.Clamp01(Grade / Hard);

        // How careful the descent is, 0 gentle to 1 steep.
        public float Down => Mathf.Clamp01((-Grade - CarefulFrom) / (CarefulAt - CarefulFrom));

        // The share of a stride left on the slope.
        public float StepShare => 1f - CarefulAt * Up - Hard * Down;

        // Where the camera looks ahead of the body, world units.
        public Vector2 CameraLead { get; private set; }

        private void Awake() {
            _body = GetComponent<Character>();
            // Spread over the first tenth of a second.
            _nextLook = Time.time + Random.value * 0.1f; // bodies not all asking in one tick
        }

        private void Update() {
            if (_body == null || _body.rb == null) return;
            float dt = Time.deltaTime;
            // A body inside a level reads level ground.
            if (Time.time >= _nextLook) {
                _nextLook = Time.time + 0.1f;
                // The ground is only sampled every 0.1 s, and the grade is smoothed in between.
                _rise = Levels.LevelOf(_body) != null ? Vector2.zero : RiseAt(transform.position);
            }
            // A mounted body's own rigidbody is asleep and still.
            var on = _body.Mounted ? Vector2.zero : _body.rb.linearVelocity;
            float speed = on.magnitude;
            // Below 0.2 units a second the last heading is kept, so a body slowing to a stop does
            // not spin its way.
            if (speed > 0.2f) Way = Vector2.Lerp(Way, on / speed, Core.Smooth.Factor(8f, dt)).normalized;
            // A body standing still reads level.
            float drive = Mathf.Clamp01(speed / 0.5f);
            Grade = Core.Smooth.Damp(Grade, Vector2.Dot(_rise, Way) * drive, 4f, dt);
            Squash = Core.Smooth.Damp(Squash, 1f - 0.06f * (Up - 0.5f * Down) * Way.y, 1.5f, dt);
            // The camera gets the same grade the body does, along the way it is going: a climb
            // shows what is ahead, and a descent too.
            Vector2 lead = Way * (cameraLead.x * Up + cameraLead.y * Down);
            // Eases toward the lead with a 1.2 s time constant, the same whatever the frame rate.
            CameraLead = Vector2.Lerp(CameraLead, lead, 1f - Mathf.Exp(-dt / 1.2f));
        }

        // How fast going at this pace is going along the way ahead thanks to the grade:
        // downhill gives some back, a rise takes some out.
        public float Pace(bool sprinting) {
            float p = Mathf.Lerp(1f, PaceOn(Grade), follows);
            // Sprinting at a grade of 0.25 keeps 0.8 of that, and a steep descent halves it again.
            if (sprinting) p *= (1f - sprintClimb * Mathf.Max(0f, Grade)) * (1f - 0.5f * Down);
            // Never below 0.30 of the pace, however steep.
            return Mathf.Max(CarefulAt, p);
        }

        // What the grade is doing to the effort of sprinting and rolling, and to the stamina
        // coming back: both only going up.
        public float Effort => 1f + climbEffort * Mathf.Max(0f, Grade);
        /// <summary>
        /// Climbing hard, only 0.4 of the stamina comes back.
        /// </summary>
        public float Breath => 1f - climbBreath * Up;

        // And what the climb costs while it lasts, in stamina per second: only climbing
        // past a gentle grade counts, and proportionally less moving slower.
        // Each character takes its own stamina off what this says.
        public float Labour {
            get {
                if (_body == null || _body.rb == null || Grade <= CarefulFrom) return 0f;
                // The speed share tops out at 1.5, and maxSpeed is floored at 0.1 so a zero never
                // divides.
                float moving = Mathf.Clamp(_body.rb.linearVelocity.magnitude / Mathf.Max(0.1f, _body.maxSpeed), 0f, 1.5f);
                // At a grade of 0.18 and full speed: 90 * 0.10 * 1 = 9 stamina a second.
                return climbLabour * (Grade - CarefulFrom) * moving;
            }
        }

        // The one place the grade decides the pace.
        public static float PaceOn(float grade) {
            // Fastest at a grade of -0.05, about 1.19; level is 1, 0.25 up about 0.42, 0.30 down
            // about 0.50.
            return Mathf.Exp(-3.5f * (Mathf.Abs(grade + 0.05f) - 0.05f));
        }

        // The rise of the ground at a point: the relief's slope, plus any hill's.
        public static Vector2 RiseAt(Vector2 at) {
            Vector2 r = Relief.GradientAt(at) / 1.45f;
            if (Hill.All.Count > 0)
                r += new Vector2(
                    Hill.HeightAt(at + 0.15f * Vector2.right) - Hill.HeightAt(at - 0.15f * Vector2.right),
                    Hill.HeightAt(at + 0.15f * Vector2.up) - Hill.HeightAt(at - 0.15f * Vector2.up)) / CarefulAt;
            return r;
        }

        // The slope along a walk: how much faster (or slower) going this way is.
        public static float GradeAlong(Vector2 at, Vector2 way) {
            // A way of next to no length reads level.
            if (way.sqrMagnitude <= 1e-6f) return 0f;
            return Vector2.Dot(RiseAt(at), way.normalized);
        }

        // The way the body is going, eased, unit length.
        public Vector2 Way { get; private set; } = Vector2.down;

        // How the body is standing: 1 square, off it on a climb or a descent.
        public float Squash { get; private set; } = 1f;
    }
}
