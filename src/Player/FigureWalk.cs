using UnityEngine;

namespace Player
{
    // Plays a walking cycle on the body's sprite, one frame for each stride of ground covered, picked by the way it faces.
    // Standing still hands the pose back to the direction flipper.
    [DefaultExecutionOrder(60)]
    public sealed class FigureWalk : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the body's drawn direction cast to int. A missing or empty cycle stands the
        /// figure.
        /// </summary>
        public Sprite[][] frames = new Sprite[4][];

        [Tooltip("Ground covered to each frame, world units.")]
        public float stride = 0.16f;

        Character _body;
        SpriteRenderer _drawn;
        DirectionFlipper _ways;
        float _covered;
        bool _stepping;

        void Awake()
        {
            _body = GetComponent<Character>();
            var body = BodyKit.Find(transform, "Body");
            if (body != null) { _drawn = body.GetComponent<SpriteRenderer>(); _ways = body.GetComponent<DirectionFlipper>(); }
        }

        void OnDisable() { Stand(); }

        void Stand()
        {
            // The flipper is told only once, on leaving the walk.
            if (!_stepping) return;
            _stepping = false;
            if (_ways != null) _ways.Refresh();
        }

        void LateUpdate()
        {
            if (_body == null || _drawn == null || Core.Headless.Active) return;
            float speed = _body.rb != null ? _body.rb.linearVelocity.magnitude : 0f;
            if (speed < 0.15f || !_body.IsAlive || WheelForm.Rolled(_body)) { Stand(); return; }
            var cycle = frames[(int)_body.DrawnDirection];
            if (cycle == null || cycle.Length == 0) { Stand(); return; }
            // Ground covered is kept across stops, so walking resumes mid-cycle.
            _covered += speed * Time.deltaTime;
            _stepping = true;
            // With covered 0.5 and stride 0.16, the step is 3, so four frames show frame 3. Stride
            // is floored at 0.02.
            _drawn.sprite = cycle[(int)Mathf.Repeat(Mathf.Floor(_covered / Mathf.Max(0.02f, stride)), cycle.Length)];
        }
    }
}
