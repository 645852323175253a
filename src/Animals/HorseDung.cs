using System.Collections.Generic;
using Environment;
using UnityEngine;

namespace Animals
{
    /// A horse's dung pile. Each dropped ball falls under gravity, may hop once, and settles
    /// onto the ground or onto the balls already lying there. The pile is redrawn into a small
    /// point-filtered texture while anything is falling and every two seconds otherwise. It
    /// fades from fresh to dry colours, loses balls as it wears and is removed once gone. Flies
    /// gather a few seconds after landing and thin out as it stops being fresh. Only a limited
    /// number of piles lie around at once; the oldest are removed first.
    public sealed class HorseDung : MonoBehaviour
    {
        private struct Ball
        {
            public float x;     // centre column in the texture
            public float y;     // bottom row in the texture
            public float vx;
            public float vy;
            public int size;    // ball width in columns (3 or 4)
            public bool down;
            public int bounces; // at most one small hop before the ball settles
        }

        private const int Width = 30, Height = 44, Floor = 3;
        private const float PixelsPerUnit = 24f;
        private const float Gravity = 210f;     // rows/s²
        private const float Fresh = 90f;        // seconds before it starts drying
        private const float Dry = 300f;         // fully dry; starts wearing away
        private const float Gone = 420f;        // removed
        private const int MostLying = 24;

        // fresh and dry palettes, darkest to lightest, the last one the wet highlight
        private static readonly Color32[] FreshTones = { new(36, 29, 16, 255), new(58, 49, 26, 255), new(80, 70, 37, 255), new(102, 91, 50, 255), new(156, 146, 100, 255) };
        /// <summary>
        /// The last dry tone repeats the lightest one, so the highlight fades into the body.
        /// </summary>
        private static readonly Color32[] DryTones = { new(44, 38, 30, 255), new(70, 62, 48, 255), new(92, 83, 66, 255), new(112, 103, 84, 255), new(112, 103, 84, 255) };

        private static readonly List<HorseDung> Lying = new();

        private readonly List<Ball> _balls = new();
        private readonly int[] _top = new int[Width];
        private readonly Color32[] _pixels = new Color32[Width * Height];
        private Texture2D _texture;
        private Sprite _sprite;
        private SpriteRenderer _drawn;
        private FlySwarm _swarm;
        private System.Random _random;
        private float _age, _landed = -1f, _found;
        private bool _pressed;

        public static HorseDung Begin(Vector2 ground, int seed)
        {
            // Destroyed piles compare equal to null and are dropped before counting.
            Lying.RemoveAll(heap => heap == null);
            while (Lying.Count >= MostLying)
            {
                Destroy(Lying[0].gameObject);
                // Destroy is deferred to the end of the frame, so the entry is removed now to make
                // room immediately.
                Lying.RemoveAt(0);
            }
            var pile = new GameObject("Horse Dung") { transform = { position = ground } }.AddComponent<HorseDung>();
            pile._random = new System.Random(seed);
            // Flies arrive 2 to 7 seconds after the first ball lands.
            pile._found = 2f + (float)pile._random.NextDouble() * 5f;
            Lying.Add(pile);
            return pile;
        }

        /// Drops one ball from `from`, `height` units above the ground, carrying some of the
        /// horse's horizontal speed `moving`.
        public void Drop(Vector2 from, float height, Vector2 moving)
        {
            int size = _random.Next(100) < 30 ? 4 : 3;
            // One world unit is 24 columns, with the pile's position at column 15. A drop 1 unit
            // high starts at row 27. The ball keeps 30% of the horse's speed plus up to 5
            // columns/s of jitter either way.
            _balls.Add(new Ball
            {
                x = (from.x - At.x) * PixelsPerUnit + Width * 0.5f, y = Floor + Mathf.Max(0, height) * PixelsPerUnit,
                vx = moving.x * PixelsPerUnit * 0.3f + (float)(_random.NextDouble() - 0.5) * 10f, vy = -6f, size = size
            });
        }

        /// Where the pile lies on the ground.
        public Vector2 At => transform.position;

        private void Awake()
        {
            _texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = "Horse Dung", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            // Uploads the cleared buffer so the sprite is transparent until the first draw.
            _texture.SetPixels32(_pixels);
            _texture.Apply(false);
            // The centre of row Floor sits on the ground point. The ground mark is drawn one row
            // below it.
            _sprite = Sprite.Create(_texture, new Rect(0, 0, Width, Height), new Vector2(0.5f, (Floor + 0.5f) / Height), PixelsPerUnit);
            _sprite.hideFlags = HideFlags.DontSave;
            _drawn = gameObject.AddComponent<SpriteRenderer>();
            _drawn.sprite = _sprite;
            _drawn.spriteSortPoint = SpriteSortPoint.Pivot;
            for (int column = 0; column < Width; column++) _top[column] = Floor;
            _swarm = gameObject.AddComponent<FlySwarm>();
            _swarm.count = 5;
            _swarm.radius = 0.22f;
            _swarm.volume = 0.12f;
            _swarm.range = 3f;
            _swarm.off = true;
        }

        /// <summary>
        /// The sprite and texture are not freed with the object, so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            Lying.Remove(this);
            Destroy(_sprite);
            Destroy(_texture);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A paused game does not age the pile.
            if (dt <= 0) return;
            _age += dt;
            if (_age > Gone)
            {
                Destroy(gameObject);
                return;
            }
            bool falling = Fall(dt);
            Flies();
            // Fires on the frame whose step crosses a multiple of two seconds: at age 4.01 with dt
            // 0.016 the remainder 0.01 is below dt, so the pile redraws. Frames longer than two
            // seconds redraw every time.
            if (falling || (_age % 2f) < dt) Draw();
        }

        /// Moves the falling balls. A ball bounces at most once - a small hop - and then
        /// settles on the lowest nearby spot, preferring columns close to where it landed.
        private bool Fall(float dt)
        {
            bool falling = false;
            for (int i = 0; i < _balls.Count; i++)
            {
                var pat = _balls[i];
                if (pat.down) continue;
                falling = true;
                pat.vy -= Gravity * dt;
                pat.x += pat.vx * dt;
                pat.y += pat.vy * dt;
                // Keeps the ball's whole footprint inside the texture. For size 4 the centre stays
                // in columns 2 to 27.
                int body = Mathf.Clamp(Mathf.RoundToInt(pat.x), pat.size / 2, Width - 1 - pat.size / 2);
                int below = Surface(body, pat.size);
                if (pat.y <= below)
                {
                    pat.y = below;
                    // Only a ball arriving faster than 60 rows/s hops, at 22% of that speed: -100
                    // becomes 22 upward.
                    if (pat.vy < -60f && pat.bounces < 1)
                    {
                        pat.vy = -pat.vy * 0.22f;
                        pat.vx *= 0.5f;
                        pat.bounces++;
                    }
                    else
                    {
                        // within six columns either way, the spot that is lowest and nearest wins
                        int spot = body;
                        int grass = below;
                        float best = float.MaxValue;
                        for (int step = -6; step <= 6; step++)
                        {
                            int probe = Mathf.Clamp(body + step, pat.size / 2, Width - 1 - pat.size / 2);
                            int rest = Surface(probe, pat.size);
                            // One row of height costs as much as 1.8 columns of distance, so a
                            // spot two columns away and one row lower wins. On equal cost the
                            // strict comparison keeps the leftmost.
                            float cost = rest - Floor + Mathf.Abs(step) * 0.55f;
                            if (cost < best)
                            {
                                best = cost;
                                spot = probe;
                                grass = rest;
                            }
                        }
                        pat.x = spot;
                        pat.y = grass;
                        pat.down = true;
                        for (int column = spot - pat.size / 2; column < spot - pat.size / 2 + pat.size; column++)
                            if (column >= 0 && column < Width) _top[column] = Mathf.Max(_top[column], grass + pat.size - 2);
                        if (!_pressed)
                        {
                            _pressed = true;
                            Grass.Tread(At, 0.14f, Vector2.zero, 1f); // the first ball to land presses the grass down
                        }
                    }
                }
                _balls[i] = pat;
            }
            return falling;
        }

        /// The highest resting row under a ball of this size centred on this column.
        private int Surface(int column, int size)
        {
            int surface = Floor;
            for (int c = column - size / 2; c < column - size / 2 + size; c++)
                if (c >= 0 && c < Width) surface = Mathf.Max(surface, _top[c]);
            return surface;
        }

        private void Draw()
        {
            System.Array.Clear(_pixels, 0, _pixels.Length);
            // Dryness goes from 0 to 1 between 90 s and 300 s, so at 195 s it is 0.5. Wear then
            // goes from 0 to 1 by 420 s.
            float dry = Mathf.Clamp01((_age - Fresh) / (Dry - Fresh));
            float worn = Mathf.Clamp01((_age - Dry) / (Gone - Dry));
            // a dark mark on the ground under the settled balls, fading as the pile wears
            int trampleFirst = Width, trampleLast = -1;
            foreach (var pat in _balls)
                if (pat.down)
                {
                    // The mark reaches one column past each side of the settled balls.
                    trampleFirst = Mathf.Min(trampleFirst, Mathf.RoundToInt(pat.x) - pat.size / 2 - 1);
                    trampleLast = Mathf.Max(trampleLast, Mathf.RoundToInt(pat.x) - pat.size / 2 + pat.size);
                }
            for (int column = Mathf.Max(0, trampleFirst); column <= Mathf.Min(Width - 1, trampleLast); column++)
                _pixels[(Floor - 1) * Width + column] = new Color32(40, 44, 28, (byte)(110 * (1f - worn)));
            for (int i = 0; i < _balls.Count; i++)
            {
                var pat = _balls[i];
                // Each ball gets a fixed threshold (i * 0.37) mod 1: ball 0 at 0, ball 3 at 0.11,
                // ball 1 at 0.37, ball 2 at 0.74. Balls vanish in that order as wear rises, and
                // all are gone as wear reaches 1.
                if (pat.down && worn > 0 && (i * 0.37f) % 1f < worn) continue; // worn balls drop out one by one
                // Past half wear, each ball shrinks by one column but never below 2.
                Paint(Mathf.RoundToInt(pat.x), Mathf.RoundToInt(pat.y), worn > 0.5f ? Mathf.Max(2, pat.size - 1) : pat.size, dry, pat.down);
            }
            _texture.SetPixels32(_pixels);
            _texture.Apply(false);
        }

        /// One rounded ball in four shading steps, lit from the upper left.
        private void Paint(int cx, int bottom, int size, float dry, bool down)
        {
            float radius = size * 0.5f;
            int left = cx - size / 2;
            for (int dy = 0; dy < size; dy++)
                for (int dx = 0; dx < size; dx++)
                {
                    // Rows count upward. Top corners are always cut, and bottom corners are cut
                    // only on 4-wide balls.
                    if ((dx == 0 || dx == size - 1) && (dy == size - 1 || (size >= 4 && dy == 0))) continue;
                    int column = left + dx, row = bottom + dy;
                    if (column < 0 || row < 0 || column >= Width || row >= Height) continue;
                    float along = dx + 0.5f - radius;
                    float rise = dy + 0.5f - radius;
                    float light = -along * 0.6f + rise * 0.8f;
                    int tone = light > 0.7f ? 3 : light > -0.2f ? 2 : light > -0.9f ? 1 : 0;
                    if (dy == 0) tone = Mathf.Min(tone, 1); // the bottom row stays dark
                    _pixels[row * Width + column] = Tone(tone, dry);
                }
            // a fresh ball gets a wet highlight near its top left
            int shine = left + 1, top = bottom + size - 1;
            // The highlight is drawn only while dryness is under 0.3, and only onto a painted
            // pixel.
            if (dry < 0.3f && size >= 3 && shine >= 0 && top >= 0 && shine < Width && top < Height && _pixels[top * Width + shine].a != 0)
                _pixels[top * Width + shine] = Tone(4, dry);
        }

        private static Color32 Tone(int tone, float dry) => Color32.Lerp(FreshTones[tone], DryTones[tone], dry);

        private void Flies()
        {
            if (_landed < 0)
                foreach (var pat in _balls)
                    if (pat.down) { _landed = _age; break; }
            // Scent is full until 90 s and reaches 0 at 135 s. The swarm shrinks from 5 flies to 1
            // and then turns off.
            float scent = 1f - Mathf.Clamp01((_age - Fresh) / 45f);
            _swarm.off = _landed < 0 || _age - _landed < _found || scent <= 0;
            _swarm.count = Mathf.Max(1, Mathf.RoundToInt(5f * scent));
        }
    }
}
