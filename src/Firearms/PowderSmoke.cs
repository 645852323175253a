using System.Collections.Generic;
using UnityEngine;
using Core;

namespace Firearms
{
    /// <summary>
    /// Powder smoke: a cloud of white puffs that rises from a discharge and drifts with the wind.
    /// It is drawn as one soft-edged blob, shaded so that puffs in front shadow the ones behind them.
    /// It only drifts, spreads and thins. While it is in the air it dims the light along any line
    /// that passes through it.
    ///
    /// The puffs are logical data. What is drawn is a rasterised copy of them, redrawn only now
    /// and then. When running headless nothing is drawn, and the puffs are queried directly.
    /// </summary>
    public class PowderSmoke : MonoBehaviour
    {
        /// <summary>Every plume still in the air. <see cref="At"/> and <see cref="Through"/> query these.</summary>
        static readonly List<PowderSmoke> Clouds = new();

        /// <summary>
        /// Shared by every drawn cloud; made for the first one and cleared with the other statics.
        /// </summary>
        static Material _material;

        /// <summary>Texture pixels per world unit.</summary>
        const float WorldPixels = 24f;

        /// <summary>Puffs thinner than this no longer count as smoke.</summary>
        const float Least = 0.06f;

        /// <summary>How strongly the smoke blocks light along a line.</summary>
        const float Density = 1.2f;

        // Colours: lit by the sun (Lit), turned away from it (Body), in the shadow of a puff above (Under).
        static readonly Color32 Lit = new(232, 234, 238, 255), Body = new(206, 209, 215, 255), Under = new(172, 176, 186, 255);

        /// <summary>Where the cloud is lit from: nearly overhead, from the left.</summary>
        static readonly Vector3 Sun = new Vector3(-0.45f, 0.7f, 0.55f).normalized;

        struct Puff
        {
            public Vector2 at, velocity;
            /// <summary><see cref="radius"/> is how wide the puff is now; <see cref="size"/> is how wide it will grow.</summary>
            public float radius, size;
            /// <summary><see cref="age"/> is how long it has lasted, <see cref="start"/> how thick it began and <see cref="fade"/> how quickly it thins out.</summary>
            public float age, start, fade;
        }

        /// <summary>
        /// Puffs are never removed. Once too thin they are skipped, and the whole cloud goes when
        /// all of them are.
        /// </summary>
        readonly List<Puff> _puffs = new();

        Texture2D _texture;
        Color32[] _pixels;
        float[] _alpha;
        // Scratch buffers reused across each redraw: the best rank at each pixel, how lit it is,
        // its noise value, and which puff is in front there.
        float[] _best, _lit, _noise;
        /// <summary>
        /// Every scratch buffer is sized to the whole texture and indexed with the texture's width
        /// as the row stride, not the region's.
        /// </summary>
        int[] _which;

        /// <summary>
        /// Total wind displacement so far. The noise is sampled against it, so the grain travels
        /// with the cloud.
        /// </summary>
        Vector2 _drift;
        /// <summary>
        /// Bounds of the puffs still thick enough, padded to cover their haze. They are rebuilt
        /// every Update, and At and Through cull against them.
        /// </summary>
        Vector2 _min, _max;
        float _sinceDrawn, _age;

        SpriteRenderer _drawn;

        /// <summary>
        /// Runs before each play session, so clouds and the material don't carry over when domain
        /// reload is turned off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Clouds.Clear(); _material = null; }

        /// <summary>
        /// Releases smoke from a discharge at <paramref name="muzzle"/>, blowing along <paramref name="forward"/>,
        /// plus a few small puffs at <paramref name="touchHole"/>.
        /// </summary>
        /// <param name="amount">1 is a full discharge; lower values make fewer and smaller puffs. Zero or less makes nothing.</param>
        /// <param name="burst">Scatter the puffs in every direction instead of along <paramref name="forward"/>.</param>
        public static void Fire(Vector2 muzzle, Vector2 forward, Vector2 touchHole, float amount, int sortingLayer, bool burst = false)
        {
            // Mathf.Lerp clamps its factor, so amounts above 1 act as 1.
            if (amount <= 0f)
                return;

            var go = new GameObject("Powder Smoke");
            var cloud = go.AddComponent<PowderSmoke>();

            // A zero-length forward has no angle, so it falls back to pointing right.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector2.right;
            float angle = Mathf.Atan2(forward.y, forward.x) * Mathf.Rad2Deg;

            // At least 10 puffs and 26 for a full discharge; an amount of 0.5 gives 18.
            int puffs = Mathf.RoundToInt(Mathf.Lerp(10f, 26f, amount));
            for (int i = 0; i < puffs; i++)
            {
                float frac = i / (float)Mathf.Max(1, puffs - 1);

                // The first puffs leave fastest and the last slowest. At full amount the first go
                // about 8 to 12 units a second and the last about 1 to 1.4.
                float spread = Mathf.Lerp(10f, Density, frac) * Random.Range(0.8f, Density) * Mathf.Lerp(0.6f, 1f, amount);

                // Spread() lies in -3..3, so the first puffs stay within about 16 degrees of
                // forward and the last within about 43.
                float direction = burst
                    ? Random.Range(0f, 360f)
                    : angle + Spread() * 9f * Mathf.Lerp(0.6f, 1.6f, frac);
                direction *= Mathf.Deg2Rad;
                if (burst) spread *= 0.4f;
                var velocity = new Vector2(Mathf.Cos(direction), Mathf.Sin(direction)) * spread;

                // Every puff starts at radius 0.1 and grows towards its size, and the early puffs
                // are the biggest.
                cloud.Add(
                    muzzle + forward * Random.Range(0f, 0.15f), velocity,
                    radius: 0.1f,
                    size: Mathf.Lerp(1.15f, 0.6f, frac) * Random.Range(0.65f, 1.25f) * Mathf.Lerp(0.6f, 1f, amount),
                    start: Random.Range(0.85f, 1f),
                    fade: Random.Range(5f, 8f));
            }

            // A few small puffs rising off the touch hole.
            for (int i = 0; i < 3; i++)
                cloud.Add(touchHole, Random.insideUnitCircle * 0.25f + Vector2.up * 0.35f, Least, Random.Range(0.25f, 0.4f), 0.8f, 2.5f);

            // Without a renderer _drawn stays null, so Update never draws and only the logical
            // puffs are kept.
            if (!Headless.Active)
                cloud.MakeDrawn(sortingLayer);

            Clouds.Add(cloud);
        }

        /// <summary>A random spread around zero, bunched towards the middle.</summary>
        static float Spread() => Random.Range(-1f, 1f) + Random.Range(-1f, 1f) + Random.Range(-1f, 1f);

        void Add(Vector2 at, Vector2 velocity, float radius, float size, float start, float fade)
        {
            _puffs.Add(new Puff
            {
                at = at,
                velocity = velocity,
                radius = radius,
                size = size,
                start = start,
                fade = fade
            });
        }

        /// <summary>Adds the sprite renderer the smoke is drawn into, on the given sorting layer.</summary>
        void MakeDrawn(int sortingLayer)
        {
            if (_material == null)
                _material = new Material(Shader.Find("Sprites/Default")) { hideFlags = HideFlags.HideAndDontSave };

            _drawn = gameObject.AddComponent<SpriteRenderer>();
            _drawn.sharedMaterial = _material;
            _drawn.sortingLayerID = sortingLayer;
            _drawn.sortingOrder = 120;
        }

        void OnDestroy()
        {
            // Taken out here so At and Through stop seeing a destroyed cloud.
            Clouds.Remove(this);
            // The texture was made here, so nothing else holds a reference to it.
            if (_texture != null)
                Destroy(_texture);
        }

        void Update()
        {
            float delta = Mathf.Min(Time.deltaTime, 0.05f); // one hitch mustn't scatter it

            // The wind, as the smoke is carried by it.
            Vector2 weight = ClothPhysics.WeatherWind / 12f * 0.9f;
            _drift += weight * delta;
            _age += delta;

            // Whether any puff is still thick enough to count, and the bounds of those that are.
            bool alive = false;
            // Starts inverted so that the first live puff sets both corners.
            _min = new Vector2(float.MaxValue, float.MaxValue);
            _max = new Vector2(float.MinValue, float.MinValue);

            for (int i = 0; i < _puffs.Count; i++)
            {
                var puff = _puffs[i];
                puff.age += delta;

                // Each puff's own velocity dies away; the wind and a slow rise carry it on.
                puff.velocity *= Mathf.Exp(-2.6f * delta);
                // The rise grows from 0.06 to 0.15 units a second over the first 3 seconds.
                puff.at += (puff.velocity + weight + (Vector2.up * (Least + 0.03f * Mathf.Min(puff.age, 3f)))) * delta;
                // Each second this closes about 78% of the gap to size, plus a steady 0.025 so the
                // puff keeps spreading past it.
                puff.radius += (puff.size - puff.radius) * (1f - Mathf.Exp(-1.5f * delta)) + 0.025f * delta;
                // Puff is a struct, so the changed copy has to be written back.
                _puffs[i] = puff;

                // A puff starting at 1 with a fade of 5 drops below Least after about 14 seconds;
                // with a fade of 8, after about 22.
                if (Thickness(puff) < Least) continue;

                alive = true;
                // The widest edge is 1.14 radii and its haze reaches 1.25 times that, 1.425, so
                // 1.45 covers both.
                float rise = puff.radius * 1.45f;
                _min = Vector2.Min(_min, puff.at - Vector2.one * rise);
                _max = Vector2.Max(_max, puff.at + Vector2.one * rise);
            }

            if (!alive)
            {
                // Destroyed at the end of the frame, and OnDestroy then drops it from Clouds.
                Destroy(gameObject);
                return;
            }

            // Redrawn every frame while the smoke is young, then only every tenth of a second.
            _sinceDrawn += delta;
            if (_drawn != null && (_age < 1.5f || _sinceDrawn >= 0.1f))
            {
                _sinceDrawn = 0f;
                Draw();
            }
        }

        /// <summary>
        /// How thick a puff is now: it builds up almost instantly, then thins exponentially,
        /// losing a factor of e every <see cref="Puff.fade"/> seconds.
        /// </summary>
        static float Thickness(Puff p) => p.start * Mathf.Exp(-p.age / p.fade) * Mathf.Clamp01(p.age / 0.03f);

        /// <summary>
        /// Rasterises the puffs into the texture: how opaque each pixel is, which puff is in
        /// front there, and how lit it is, then the colour of each pixel from those.
        /// </summary>
        void Draw()
        {
            // Snapped to whole pixels of the world grid.
            int left = Mathf.FloorToInt(_min.x * WorldPixels) - 1, bottom = Mathf.FloorToInt(_min.y * WorldPixels) - 1;
            // One pixel of margin on every side of the bounds.
            int width = Mathf.CeilToInt(_max.x * WorldPixels) + 1 - left, height = Mathf.CeilToInt(_max.y * WorldPixels) + 1 - bottom;

            // The texture is kept and only ever made bigger, padded past what the cloud needs now
            // so it has room to grow into without being remade.
            if (_texture == null || _texture.width < width || _texture.height < height)
            {
                if (_texture != null)
                    Destroy(_texture);

                // 24 pixels, one world unit, of slack each way before the texture has to be
                // remade.
                _texture = new Texture2D(width + 24, height + 24, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };

                int area = _texture.width * _texture.height;
                _pixels = new Color32[area];
                _alpha = new float[area];
                _best    = new float[area];
                _lit     = new float[area];
                _noise   = new float[area];
                _which   = new int[area];

                // The pivot is the bottom-left corner, so placing the transform at left and bottom
                // lines the pixels up with the world grid.
                _drawn.sprite = Sprite.Create(_texture, new Rect(0, 0, _texture.width, _texture.height), Vector2.zero, WorldPixels);
            }

            int w = _texture.width, h = _texture.height;
            // The whole buffer is reset, because puffs only ever raise alpha and rank.
            System.Array.Clear(_alpha, 0, _alpha.Length);
            // _which: the puff in front at each pixel; _best: its rank there.
            for (int i = 0; i < _which.Length; i++) { _which[i] = -1; _best[i] = float.MinValue; }

            // The grain is sampled once per pixel rather than once per puff per pixel.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    _noise[y * w + x] = Noise((x + left + 0.5f) / WorldPixels - _drift.x, (y + bottom + 0.5f) / WorldPixels - _drift.y);

            for (int p = 0; p < _puffs.Count; p++)
            {
                var puff = _puffs[p];
                float thick = Thickness(puff);
                if (thick < Least) continue;

                float rise = puff.radius * 1.45f;
                // A puff that's run off an edge is simply clipped to it.
                int l = Mathf.Max(0, Mathf.FloorToInt((puff.at.x - rise) * WorldPixels) - left);
                // Clipped to the region this frame needs, not to the whole texture.
                int right = Mathf.Min(width, Mathf.CeilToInt((puff.at.x + rise) * WorldPixels) - left);
                int t = Mathf.Max(0, Mathf.FloorToInt((puff.at.y - rise) * WorldPixels) - bottom);
                int top = Mathf.Min(height, Mathf.CeilToInt((puff.at.y + rise) * WorldPixels) - bottom);

                // Opacity of the puff's core, its body and the haze round its edge, all thinning with it.
                float edge = 0.18f + 0.5f * thick;
                float body = 0.1f + 0.32f * thick;
                float haze = Least + 0.12f * thick;
                for (int y = t; y < top; y++)
                    for (int x = l; x < right; x++)
                    {
                        int index = y * w + x;
                        // The pixel centre relative to the puff, in units of its radius.
                        float dx = ((x + left + 0.5f) / WorldPixels - puff.at.x) / puff.radius;
                        float dy = ((y + bottom + 0.5f) / WorldPixels - puff.at.y) / puff.radius;
                        float distance = dx * dx + dy * dy;
                        float grain = _noise[index];
                        // Noise in 0..1 moves the edge between 1.14 and 0.86 radii. As the puff
                        // thins, grainy spots eat further in, down to 0.39 at grain 1 and
                        // thickness 0.06.
                        float edgeRadius = 1f - 0.28f * (grain - 0.5f) - (1f - thick) * 0.5f * grain;
                        float square = edgeRadius * edgeRadius;

                        // Both sides are squared. The 1.5625 below is 1.25 squared, so the haze
                        // reaches a quarter past the edge.
                        if (distance >= square)
                        {
                            // Just past the puff's edge: a thin haze.
                            if (distance < square * 1.5625f && _alpha[index] < haze)
                                _alpha[index] = haze;
                            continue;
                        }

                        // The height of a hemisphere over this point: 0 at the edge, 1 in the
                        // middle. The floor of 0.05 keeps the divide off zero when the edge has
                        // shrunk far in.
                        float depth = Mathf.Sqrt(Mathf.Clamp01(1f - distance / Mathf.Max(square, 0.05f)));

                        // Opacity is the highest any puff gives here, not a sum, so overlapping
                        // puffs don't build up.
                        float c = depth > 0.45f ? edge : body;
                        if (c > _alpha[index]) _alpha[index] = c;
                        // Which puff is in front at this pixel: the deeper, lower and thicker one.
                        float rank = depth - puff.at.y * 0.05f + thick * 0.3f;
                        if (rank <= _best[index]) continue;

                        _best[index] = rank;
                        _which[index] = p;

                        // Treats (dx, dy, depth) as the sphere's surface direction and measures
                        // how squarely it faces the sun.
                        _lit[index] = Mathf.Clamp01(dx * Sun.x + dy * Sun.y + depth * Sun.z);
                    }
            }

            // Each pixel's colour: in shadow where a puff three pixels below has none in front,
            // otherwise lit or not by how it faces the sun. Opacity is stepped in tenths.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int index = y * w + x;
                    // Rounded to tenths for a stepped look: 0.68 becomes 0.7, and anything under
                    // 0.05 becomes clear.
                    float alpha = x < width && y < height ? Mathf.Round(_alpha[index] * 10f) / 10f : 0f;
                    if (alpha <= 0f)
                    {
                        _pixels[index] = default;
                        continue;
                    }
                    // Haze-only pixels have no puff in front and take the body colour.
                    bool nearest = _which[index] < 0;
                    // The y >= 3 test keeps the row three below inside the buffer.
                    bool under = y >= 3 && _which[index - 3 * w] < 0;
                    var c = nearest ? Body : under ? Under : _lit[index] > 0.8f ? Lit : Body;
                    c.a = (byte)(alpha * 255f);
                    _pixels[index] = c;
                }

            _texture.SetPixels32(_pixels);
            _texture.Apply(false);

            // The sprite is a corner of `width` by `height` pixels; the rest is only room to grow.
            transform.position = new Vector3(left / WorldPixels, bottom / WorldPixels, 0f);
        }

        /// <summary>A smooth value noise, 0 to 1, for breaking up the edge of a cloud.</summary>
        static float Noise(float x, float y)
        {
            // The weights add to 1, so the result stays in 0..1. The offset of 9 keeps the two
            // layers from lining up.
            return 0.6f * Value(x * 2.4f, y * 2.4f)
                 + 0.4f * Value(x * 5.5f + 9f, y * 5.5f);
        }

        static float Value(float x, float y)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float u = x - xi, v = y - yi;
            u = u * u * (3f - 2f * u); // smooth-stepped, so the grid isn't visible in the cloud
            v = v * v * (3f - 2f * v);

            return Mathf.Lerp(Mathf.Lerp(Hash(xi, yi), Hash(xi + 1, yi), u),
                              Mathf.Lerp(Hash(xi, yi + 1), Hash(xi + 1, yi + 1), u), v);
        }

        /// <summary>
        /// Integer products wrap rather than throw in the default unchecked context, and the cast
        /// to uint keeps the bits.
        /// </summary>
        static float Hash(int x, int y)
        {
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177;
            // Divided by the largest uint, so the result lies in 0..1.
            return (float)(h ^ (h >> 16)) / uint.MaxValue;
        }

        /// <summary>
        /// How much smoke there is at a point, from every cloud, clamped to 0..1.
        /// </summary>
        public static float At(Vector2 spot)
        {
            // The bounds are from the last Update and hold only puffs that were thick enough then.
            float sum = 0f;
            foreach (var cloud in Clouds)
            {
                // A cloud whose bounds don't hold the point can't add to it.
                if (spot.x < cloud._min.x || spot.x > cloud._max.x || spot.y < cloud._min.y || spot.y > cloud._max.y)
                    continue;

                foreach (var puff in cloud._puffs)
                {
                    float dx = spot.x - puff.at.x, dy = spot.y - puff.at.y;
                    float reach = puff.radius * puff.radius;
                    float colourDeviation = dx * dx + dy * dy;
                    // Falls off with the squared distance: at half a radius, a puff adds three
                    // quarters of its thickness.
                    if (colourDeviation < reach)
                        sum += Thickness(puff) * (1f - colourDeviation / reach);
                }
            }
            // Overlapping puffs can add up past 1, hence the clamp.
            return Mathf.Clamp01(sum);
        }

        /// <summary>
        /// How much light gets through the smoke along a line: 1 is untouched, towards 0 blocked.
        /// Each puff the line crosses adds the length of its chord, weighted by its thickness.
        /// </summary>
        public static float Through(Vector2 from, Vector2 to)
        {
            if (Clouds.Count == 0) return 1f;

            float thickness = 0f;
            // Bounding box of the segment, for the cheap cloud test below.
            Vector2 min = Vector2.Min(from, to), max = Vector2.Max(from, to);
            Vector2 direction = to - from;
            // Floored so that a zero-length line doesn't divide by zero.
            float lengthSq = Mathf.Max(0.0001f, direction.sqrMagnitude);

            foreach (var cloud in Clouds)
            {
                // A cloud nowhere near the line can't be in its way.
                if (cloud._max.x < min.x || cloud._min.x > max.x || cloud._max.y < min.y || cloud._min.y > max.y)
                    continue;

                foreach (var puff in cloud._puffs)
                {
                    float thick = Thickness(puff);
                    if (thick < Least) continue;

                    // How far along the segment its nearest point to the puff lies, clamped so it
                    // stays between the ends.
                    float nearness = Mathf.Clamp01(Vector2.Dot(puff.at - from, direction) / lengthSq);
                    float gap = (from + direction * nearness - puff.at).sqrMagnitude;
                    float radiusSq = puff.radius * puff.radius;
                    // gap is a squared distance, so the half chord is the root of radiusSq minus
                    // it. A puff of radius 1 crossed through its middle at thickness 0.5 adds 1.
                    if (gap < radiusSq)
                    {
                        // The chord the line cuts through the puff.
                        thickness += 2f * Mathf.Sqrt(radiusSq - gap) * thick;
                    }
                }
            }

            // That example alone lets through e^-1.2, about 0.30 of the light; no smoke at all
            // gives 1.
            return Mathf.Exp(-thickness * Density);
        }
    }
}
