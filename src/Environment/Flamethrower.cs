/*
 * Simulates a flamethrower stream as a fixed pool of licks, each a point with a spot on the
 * ground, a height above that spot and a velocity whose z part is vertical. Each frame, Update
 * tops the pool up through Emit and moves each live lick with Step. Step stops licks against
 * solids and on the ground, and there it may call Fire.Start or Burning.Ignite. LateUpdate then
 * draws the licks through the particle system built in Start as pixel-snapped squares, and puts a
 * point light at their average position.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Player;
using WorldLight;

namespace Environment
{
    /// <summary>
    /// A flamethrower. The stream is licks: pixels, each one rising, drifting
    /// and fading, drawn through a particle system with a light that follows
    /// them. A lick that strikes wood or comes down on the ground may start a
    /// fire, and one on somebody may set them burning.
    /// </summary>
    public class Flamethrower : MonoBehaviour
    {
        [Tooltip("Firing or not.")]
        public bool firing = true;

        [Tooltip("How high the nozzle is above the ground under this object.")]
        [Min(0)]
        public float height = 0.6f;

        [Tooltip("Burning pixels a second.")]
        [Min(0)]
        public float rate = 400f;

        [Tooltip("How fast the stream leaves, across the ground, the way the red axis points.")]
        [Min(0)]
        public float speed = 6f;

        [Range(0f, 1f)]
        public float speedJitter = 0.3f;

        [Tooltip("How far off the aim it can go, degrees either way.")]
        [Range(0f, 90f)]
        public float spread = 8f;

        [Tooltip("How fast it is thrown upward as it leaves. Negative throws it down.")]
        public float lift = 0.3f;

        [Tooltip("Seconds each pixel burns for.")]
        public Vector2 lifetime = new Vector2(0.5f, 0.9f);

        [Header("Setting Alight")]
        [Tooltip("Chance, each time it gets to try, that wood it is on catches.")]
        [Range(0f, 1f)]
        public float woodCatches = 0.5f;

        [Tooltip("Chance, each time it gets to try, that the ground it is on catches.")]
        [Range(0f, 1f)]
        public float groundCatches = 0.25f;

        [Tooltip("Chance, for each burning pixel on somebody, that they catch.")]
        [Range(0f, 1f)]
        public float peopleCatch = 0.08f;

        [Tooltip("Seconds between tries at starting a fire.")]
        [Min(0.02f)]
        public float tryEvery = 0.15f;

        public Color core = new Color(1f, 0.96f, 0.72f);
        public Color flame = new Color(1f, 0.62f, 0.16f);
        public Color edge = new Color(0.86f, 0.25f, 0.05f);

        /// <summary>
        /// Max caps the pool and the draw buffer; Pixels is pixels per world unit, used to snap
        /// positions and sizes to a grid.
        /// </summary>
        const int Max = 1500;
        const float Pixels = 32f;

        /// <summary>
        /// ground is the spot on the ground plane, height how far above it, and velocity.z the
        /// upward speed. Once licking is set the lick stops testing for solids and only climbs.
        /// </summary>
        struct Lick
        {
            public Vector2 ground;
            public float   height;
            public Vector3 velocity;
            public float   life;
            public float   lifetime;
            public bool    licking;
        }

        readonly Lick[]                 _licks = new Lick[Max];
        readonly ParticleSystem.Particle[] _draw = new ParticleSystem.Particle[Max];
        int                  _count;
        /// <summary>
        /// Keeps the fraction of a lick left over between frames: rate 400 at dt 0.016 owes 6.4, so
        /// six are emitted and 0.4 carries over.
        /// </summary>
        float                _owed;
        float                _nextTry;
        /// <summary>
        /// Shifts which quarter of the licks tests for people, so each lick is tested every fourth
        /// frame.
        /// </summary>
        int                  _frame;
        ParticleSystem      _system;
        Transform           _sorted;
        Light2D              _light;
        LightHeight          _lightHeight;

        /// <summary>
        /// Shared buffer for OverlapPoint; it reports at most 8 colliders a lick.
        /// </summary>
        static readonly Collider2D[] Touching = new Collider2D[8];

        void Start()
        {
            // The particles live under their own child with a SortingGroup on the Default layer.
            _sorted = new GameObject("Stream").transform;
            _sorted.SetParent(transform, false);
            _sorted.gameObject.AddComponent<SortingGroup>().sortingLayerName = "Default";
            _system = Fire.MakeSystem(_sorted, Fire.PixelMaterial(), Max, "Default", 0);

            GameObject lightObject = new GameObject("Light");
            lightObject.transform.SetParent(transform, false);
            _light = lightObject.AddComponent<Light2D>();
            _light.lightType             = Light2D.LightType.Point;
            _light.color                 = new Color(1f, 0.58f, 0.25f);
            _light.pointLightOuterRadius = 5f;
            _light.pointLightInnerRadius = 0.4f;
            _light.falloffIntensity      = 0.6f;
            _lightHeight                 = lightObject.AddComponent<LightHeight>();
            _lightHeight.size            = 0.3f;
        }

        void Update()
        {
            // Capping dt at 0.05 keeps a long hitch from throwing licks far in one step; a zero
            // dt, as when paused, skips everything, frame counter included.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            _frame++;

            if (firing) Emit(dt);

            // At most one fire-start try every tryEvery seconds. tried lets only the first lick
            // that reaches a try point this frame use it.
            bool tryThisFrame = Time.time >= _nextTry;
            if (tryThisFrame) _nextTry = Time.time + tryEvery;

            bool tried = false;
            // Goes backwards because a spent lick is overwritten by the last one, which has
            // already been stepped. With five licks and lick 2 spent, lick 4 moves into slot 2 and
            // the loop carries on at 1.
            for (int i = _count - 1; i >= 0; i--)
            {
                if (!Step(ref _licks[i], i, dt, tryThisFrame && !tried, ref tried))
                {
                    _licks[i] = _licks[--_count];
                }
            }
        }

        void Emit(float dt)
        {
            // Fractional debt builds until it covers whole licks.
            _owed += dt * rate;
            Vector2 origin    = transform.position;
            Vector2 direction = transform.right;
            while (_owed >= 1f)
            {
                // With the pool full the debt is still paid off, so skipped licks don't pile up
                // for later.
                if (_count < Max)
                {
                    // Turns the aim by a random angle within spread either way, then scales it.
                    // With speed 6 and jitter 0.3 the speed falls between 4.2 and 7.8.
                    Vector2 heading = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-spread, spread)) * (Vector3)direction)
                                    * (speed * Random.Range(1f - speedJitter, 1f + speedJitter));
                    _licks[_count++] = new Lick
                    {
                        ground   = origin,
                        height   = height,
                        velocity = new Vector3(heading.x, heading.y, lift + Random.Range(-0.3f, 0.3f)),
                        lifetime = Random.Range(lifetime.x, lifetime.y),
                    };
                }
                _owed -= 1f;
            }
        }

        /// <summary>Returns false when the lick is spent.</summary>
        bool Step(ref Lick lick, int index, float dt, bool mayTry, ref bool tried)
        {
            lick.life += dt;
            // Spent once life reaches its lifetime, which is drawn from the lifetime range at
            // emission.
            if (lick.life >= lick.lifetime) return false;

            // Horizontal drag divides speed by 1 + 2.2·dt, about 0.957 at dt 0.02. Upward speed
            // gains 1.6 a second, so even a lick thrown down turns and rises.
            lick.velocity.x *= 1f / (1f + 2.2f * dt);
            lick.velocity.y *= 1f / (1f + 2.2f * dt);
            lick.velocity.z += 1.6f * dt;

            Vector2 ahead = lick.ground + new Vector2(lick.velocity.x, lick.velocity.y) * dt;
            // Height never goes below the ground.
            float upper = Mathf.Max(0f, lick.height + lick.velocity.z * dt);

            // Only a lick that is not yet licking asks Fire.SolidAt for a solid at its next spot.
            HeightVolume struck = lick.licking ? null : Fire.SolidAt(ahead, upper);
            if (struck != null)
            {
                lick.licking   = true;
                // On striking, it keeps 15% of its x speed, loses its y speed and rises at no less
                // than 0.8. It stays at its current spot rather than moving into the solid.
                lick.velocity  = new Vector3(lick.velocity.x * 0.15f, 0f, Mathf.Max(lick.velocity.z, 0.8f));
                ahead          = lick.ground;

                if (mayTry)
                {
                    // Setting tried uses up the frame's try even when the chance roll fails.
                    tried = true;
                    // The point on the wood is the spot raised by the height, the same point the
                    // lick is drawn at. No fire starts when Fire.BurningNear reports one within
                    // 0.3 of it.
                    Vector2 onIt = new Vector2(ahead.x, ahead.y + upper);
                    if (struck.material == Core.Enums.HitMaterial.Wood
                        && Random.value < woodCatches
                        && !Fire.BurningNear(onIt, 0.3f))
                    {
                        Fire.Start(ahead, upper, struck, 0.5f, 14f, Fire.Spreading.Local);
                    }
                }
            }

            // A lick that reaches the ground while falling stops falling and rests there. Its
            // ground try is skipped if this frame's try is already used, including by this lick
            // against a solid.
            if (upper <= 0f && lick.velocity.z < 0f)
            {
                lick.velocity.z = 0f;
                if (mayTry && !tried)
                {
                    tried = true;
                    if (Random.value < groundCatches && !Fire.BurningNear(ahead, 0.3f))
                    {
                        Fire.Start(ahead, 0f, null, 0.45f, 8f, Fire.Spreading.Local);
                    }
                }
            }

            lick.ground = ahead;
            lick.height = upper;

            // A player in it burns too.
            if ((index + _frame) % 4 == 0 && peopleCatch > 0f)
            {
                // Since each lick is tested one frame in four, the chance is multiplied by 4 to
                // keep the rate per frame: 0.08 becomes 0.32. The point tested is the drawn point,
                // but AtDepth gets the ground y.
                int found = Physics2D.OverlapPoint(new Vector2(lick.ground.x, lick.ground.y + lick.height), Hurtbox.Filter, Touching);
                for (int i = 0; i < found; i++)
                {
                    Hurtbox box = Hurtbox.Of(Touching[i]);
                    if (box != null && box.Owner != null && box.AtDepth(lick.ground.y, 0f)
                        && Random.value < peopleCatch * 4f)
                    {
                        Burning.Ignite(box.Owner);
                    }
                }
            }
            return true;
        }

        void LateUpdate()
        {
            // Nothing can be drawn before Start builds the system.
            if (_system == null) return;

            _sorted.position = transform.position;
            Vector2 middle = Vector2.zero;
            float high = 0f;
            for (int i = 0; i < _count; i++)
            {
                Lick l = _licks[i];
                // Age runs from 0 to 1. The colour goes from core to flame up to 0.2, from flame
                // to edge up to 0.6, then to a transparent dark grey.
                float age = l.life / l.lifetime;
                Color shade = age < 0.2f ? Color.Lerp(core, flame, age / 0.2f)
                            : age < 0.6f ? Color.Lerp(flame, edge, (age - 0.2f) / 0.4f)
                                         : Color.Lerp(edge, new Color(0.25f, 0.22f, 0.2f, 0f), (age - 0.6f) / 0.4f);
                // Licks are 2 pixels across, 3 in mid-life from 0.4 to 0.8.
                float size = age < 0.4f ? 2f : age < 0.8f ? 3f : 2f;

                // Snaps to the grid, then centres the square on it. An x of 1.01 gives
                // floor(32.32) = 32, plus 1, which is 33/32 = 1.03125.
                float x = (Mathf.Floor(l.ground.x * Pixels) + size * 0.5f) / Pixels;
                float y = (Mathf.Floor((l.ground.y + l.height) * Pixels) + size * 0.5f) / Pixels;
                // No drift. A drifting lick crosses a pixel boundary between
                // one frame and the next.
                _draw[i] = new ParticleSystem.Particle
                {
                    position      = new Vector3(x, y, 0f),
                    startSize     = size / Pixels,
                    startColor    = shade,
                    velocity      = Vector3.zero,
                    startLifetime = 1f,
                    remainingLifetime = 1f,
                };

                // Sums for the light's average position and height.
                middle += l.ground;
                high   += l.height;
            }
            // Only the first _count entries are handed over, replacing last frame's particles.
            _system.SetParticles(_draw, _count);

            // The light goes out when no licks are left, and the return that follows avoids
            // dividing by zero.
            _light.enabled = _count > 0;
            if (_count == 0) return;
            middle /= _count;
            high   /= _count;
            _light.transform.position = new Vector3(middle.x, middle.y + high, 0f);
            // Brightness grows with the lick count, reaching 1.6 at 240 licks. Perlin noise scales
            // it by roughly 0.85 to 1.15 for flicker.
            _light.intensity = Mathf.Min(1.6f, _count / (Max * 0.1f))
                             * (0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 9f, 0f));
            // LightHeight gets the licks' average height above their spots.
            _lightHeight.height = high;
        }

        void OnDrawGizmos()
        {
            Vector3 origin = transform.position;
            // The nozzle is drawn straight up by height, with the aim line and two fainter lines
            // at plus and minus spread.
            Vector3 nozzle = origin + Vector3.up * height;
            Vector3 aim    = transform.right;
            Gizmos.color = new Color(1f, 0.5f, 0.1f, 0.9f);
            Gizmos.DrawLine(origin, nozzle);
            Gizmos.DrawWireSphere(origin, 0.05f);
            Gizmos.DrawSphere(nozzle, 0.04f);
            Gizmos.DrawLine(nozzle, nozzle + aim * 0.6f);
            Gizmos.color = new Color(1f, 0.5f, 0.1f, 0.35f);
            Gizmos.DrawLine(nozzle, nozzle + Quaternion.Euler(0, 0, spread) * aim * 0.5f);
            Gizmos.DrawLine(nozzle, nozzle + Quaternion.Euler(0, 0, -spread) * aim * 0.5f);
        }
    }
}
