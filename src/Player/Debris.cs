using UnityEngine;

namespace Player
{
    /// <summary>
    /// Single pixels thrown off a hit from a shared pool. Each falls under gravity, bounces once
    /// if it lands fast enough, lies for a while and then fades out.
    /// </summary>
    public class Debris : MonoBehaviour
    {
        /// <summary>
        /// At most this many bits are in the world at once. A throw past that takes over the next
        /// slot in line, even one still in flight.
        /// </summary>
        private const int PoolSize = 120;
        /// <summary>
        /// One pixel of the shared sprite is 1/32 of a unit, so a bit thrown with pixels = 3 is
        /// 3/32 ≈ 0.09 units across.
        /// </summary>
        private const float PixelsPerUnit = 32f;
        private const float Gravity = 9f;
        private const float Rest = 2.5f; // seconds a bit lies before it fades

        // Seconds the fade takes once it starts.
        private const float Fade = 1f;

        private static Debris[] _pool;
        private static Transform _root;

        // One white pixel shared by every bit; each bit's visual is scaled to the number of
        // pixels it was thrown with.
        private static Sprite _pixel;
        private static int _next;

        private SpriteRenderer _sprite;
        private Transform _visual;
        private UnityEngine.Rendering.SortingGroup _group;
        private Vector2 _groundVelocity;
        private float _height;
        private float _heightVelocity;
        private float _spin;
        private float _lying;
        private bool _bounced;
        private Color _colour;

        /// <summary>
        /// Throw a bit out from a hit. <paramref name="ground"/> is where it starts on the ground,
        /// <paramref name="height"/> how far up off it, <paramref name="pixels"/> how many pixels
        /// across it is.
        /// </summary>
        public static void Throw(Vector2 ground, float height, Vector3 velocity, Color colour, int pixels = 1)
        {
            var bit = Take();
            if (bit == null)
                return;

            bit.transform.position = new Vector3(ground.x, ground.y, 0f);
            // A bit never starts below the ground; a negative height is raised to zero.
            bit._height = Mathf.Max(0f, height);
            // x and y move it along the ground; z is its speed up off the ground.
            bit._groundVelocity = new Vector2(velocity.x, velocity.y);
            bit._heightVelocity = velocity.z;
            bit._spin = Random.Range(-720f, 720f);
            // Below zero means it is still in the air. From zero up, it counts seconds on the
            // ground.
            bit._lying = -1f;
            bit._bounced = false;
            bit._colour = colour;
            bit._sprite.color = colour;
            bit._visual.localScale = new Vector3(pixels, pixels, 1f);
            bit._visual.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));

            bit.gameObject.SetActive(true);
            bit.Place();
        }

        static Debris Take()
        {
            // Built on first use, and again if the pool's objects were destroyed.
            if (_pool == null || _pool[0] == null)
                Make();

            // Only a free bit off the pool. If every slot is in flight the next one in line gives up
            // its place.
            for (var i = 0; i < _pool.Length; i++)
            {
                var index = (_next + i) % _pool.Length;
                var bit = _pool[index];

                // A slot whose object was destroyed is rebuilt.
                if (bit == null)
                    bit = _pool[index] = MakeBit(index);

                if (bit.gameObject.activeSelf) // still falling; leave it until it has lain down
                    continue;

                // The next search starts just past the slot handed out, so the slots are used in
                // turn.
                _next = (_next + i + 1) % _pool.Length;
                return bit;
            }

            // Every slot is busy. The one at _next is reused as it is, and Throw overwrites its
            // whole state.
            var stolen = _pool[_next];
            _next = (_next + 1) % _pool.Length;
            return stolen;
        }

        static void Make()
        {
            var sprite = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, name = "Debris", hideFlags = HideFlags.HideAndDontSave };
            sprite.SetPixel(0, 0, Color.white);
            sprite.Apply();
            // The pivot is in the middle so the spin turns it about its centre.
            _pixel = Sprite.Create(sprite, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), PixelsPerUnit);

            _root = new GameObject("Debris").transform;
            _pool = new Debris[PoolSize];
            for (var i = 0; i < PoolSize; i++)
                _pool[i] = MakeBit(i);
        }

        static Debris MakeBit(int i)
        {
            // The root may have been destroyed on its own.
            if (_root == null)
                _root = new GameObject("Debris").transform;

            var bit = new GameObject($"Bit {i}");
            bit.transform.SetParent(_root, false);

            var visual = new GameObject("Sprite");
            visual.transform.SetParent(bit.transform, false);

            var script = bit.AddComponent<Debris>();
            script._visual = visual.transform;
            script._sprite = visual.AddComponent<SpriteRenderer>();
            script._sprite.sprite = _pixel;

            // Sorted per bit, not per pool: it will be in front of some things and behind others.
            script._group = bit.AddComponent<UnityEngine.Rendering.SortingGroup>();
            script._group.sortingLayerName = "Default";
            // Inactive means free for Take to hand out.
            bit.SetActive(false);
            return script;
        }

        void Update()
        {
            var delta = Time.deltaTime;

            if (_lying >= 0f)
            {
                _lying += delta;
                // 2.5 s lying plus 1 s fading: a bit is switched off 3.5 s after it comes to rest.
                if (_lying >= Rest + Fade)
                {
                    gameObject.SetActive(false);
                    return;
                }

                // Fades out over the last stretch of its time on the ground.
                var colour = _colour;
                // At 3.0 s on the ground, (3.0 - 2.5) / 1 = 0.5, so it has half its alpha. Before
                // Rest the clamp gives 0, so it keeps full alpha.
                colour.a *= 1f - Mathf.Clamp01((_lying - Rest) / Fade);
                _sprite.color = colour;
                return;
            }

            _heightVelocity -= Gravity * delta;
            _height += _heightVelocity * delta;
            // At 60 fps each frame keeps 1/1.025 of the ground speed, which leaves about 23% after
            // one second.
            _groundVelocity *= 1f / (1f + 1.5f * delta);
            // The object itself only moves along the ground. Height is shown by lifting the sprite
            // in Place.
            transform.position += (Vector3)(_groundVelocity * delta);
            _visual.Rotate(0f, 0f, _spin * delta);

            if (_height <= 0f)
            {
                _height = 0f;

                // Once, and only if it comes down with some speed - a bit drifting off or one that
                // fell straight down just lies there.
                if (!_bounced && _heightVelocity < -1f)
                {
                    _bounced = true;
                    // It rebounds at 30% of the speed it landed with, so landing at -3 sends it
                    // back up at 0.9. Ground speed and spin each lose 60%.
                    _heightVelocity = -_heightVelocity * 0.3f;
                    _groundVelocity *= 0.4f;
                    _spin *= 0.4f;
                }
                else
                {
                    // This starts the clock on the ground. The bit stays fully visible for Rest
                    // seconds.
                    _lying = 0f;
                }
            }

            Place();
        }

        void Place()
        {
            // Only the sprite child is lifted, so the bit's own position stays on the ground point
            // below it.
            _visual.position = transform.position + Vector3.up * _height;
        }
    }
}
