using System.Collections.Generic;
using UnityEngine;
using World;

namespace Environment
{
    /// <summary>
    /// A fountain's spout as water: one arc of spray from the mouth to where it lands,
    /// built once per height and reach into four frames shared by every spout that
    /// asks for the same, and cycled through while it's raining.
    /// </summary>
    public class SpoutWater : MonoBehaviour
    {
        /// <summary>
        /// Sprites are made at 32 per unit, so one texel here is one pixel of the art.
        /// </summary>
        const float Pixel = 1f / 32f;
        const int Frames = 4;

        /// <summary>
        /// Never cleared; its textures and sprites are DontSave and stay as long as this holds
        /// them.
        /// </summary>
        static readonly Dictionary<(int height, int x, int y), List<Sprite>> Shared
            = new Dictionary<(int, int, int), List<Sprite>>();

        readonly List<Sprite> _frames = new List<Sprite>();
        SpriteRenderer _drawn;
        float _shown;
        float _clock;
        int _frame;

        /// <summary>
        /// One shot of water away from the mouth, anchored where the spout is and
        /// reaching `outward` from it.
        /// </summary>
        public void Pour(Vector2 mouth, float high, Vector2 outward, List<Object> made)
        {
            // Snapped to the pixel grid, so equal spouts draw identically.
            mouth = new Vector2(Mathf.Round(mouth.x / Pixel), Mathf.Round(mouth.y / Pixel)) * Pixel;
            int height = Mathf.RoundToInt(high / Pixel);
            // Quantised to sixteenths for the cache key: outward (0.5, -0.25) becomes (8, -4).
            Vector2Int reach = new Vector2Int(
                Mathf.RoundToInt(outward.x * 16f), Mathf.RoundToInt(outward.y * 16f));

            // Over the same spout is the same arc.
            Vector2 hangsAt = mouth + ((Vector2)reach / 16f) * 0.4f;
            // The sprite's pivot sits on the landing point, which is this same offset, so the
            // arc's start lands back on the mouth.
            transform.position = new Vector3(hangsAt.x, hangsAt.y, 0f);

            // Made again if the cached sprites were destroyed, since a destroyed Unity object
            // compares equal to null.
            if (!Shared.TryGetValue((height, reach.x, reach.y), out List<Sprite> frames)
                || frames.Count == 0 || frames[0] == null)
            {
                frames = Poured(height * Pixel, ((Vector2)reach / 16f) * 0.4f);
                // An arc past the 256 × 512 limit leaves no renderer, and Update then does
                // nothing.
                if (frames == null) return;
                Shared[(height, reach.x, reach.y)] = frames;
            }
            _frames.AddRange(frames);

            _drawn = gameObject.AddComponent<SpriteRenderer>();
            _drawn.sprite = _frames[0];
            _drawn.sortingLayerName = "Default";
            _drawn.spriteSortPoint = SpriteSortPoint.Pivot;
            // Starts transparent and off; Update fades it in.
            _drawn.color = new Color(1f, 1f, 1f, 0f);
            _drawn.enabled = false;
        }

        // The arc itself: from the mouth to `lands`, rising `high` at the mouth, drawn
        // as dashes along it - four frames with the dashes at a different offset along
        // it, so the cycle looks as if the water is moving along the arc.
        static List<Sprite> Poured(float high, Vector2 lands)
        {
            var curve = new List<Vector2>();
            for (int step = 0; step <= 64; step++)
            {
                float t = step / 64f;
                Vector2 travelled = lands * t;
                // Starts `high` above the mouth and falls faster towards the end; halfway along it
                // is still 0.75 × high up.
                curve.Add(travelled + Vector2.up * (high * (1f - t * t)));
            }

            Vector2 low = curve[0], top = curve[0];
            foreach (Vector2 c in curve) { low = Vector2.Min(low, c); top = Vector2.Max(top, c); }
            // Margins leave room for the extra pixel at x+1 and the splash, up to 4 pixels aside
            // and 3 up; Put drops whatever still falls outside.
            int originX = Mathf.FloorToInt(low.x / Pixel) - 4;
            int originY = Mathf.FloorToInt(low.y / Pixel) - 3;
            int width = Mathf.CeilToInt(top.x / Pixel) + 5 - originX;
            int rows = Mathf.CeilToInt(top.y / Pixel) + 3 - originY;
            if (width <= 0 || rows <= 0 || width > 256 || rows > 512) return null;

            var frames = new List<Sprite>();
            const int Period = 6; // the dashes' spacing along the arc, in pixels
            for (int frame = 0; frame < Frames; frame++)
            {
                var image = new Color32[width * rows];
                float run = 0f;
                for (int n = 0; n < curve.Count; n++)
                {
                    if (n > 0) run += Vector2.Distance(curve[n - 1], curve[n]) / Pixel;
                    // A 4-pixel dash, then a 2-pixel gap. Frames shift it 0, 3, 6 and 9 pixels,
                    // which is 0 or 3 within the 6-pixel period.
                    if (Mathf.Repeat(run - frame * 3f, Period) > Period - 2f) continue;
                    int x = Mathf.FloorToInt(curve[n].x / Pixel) - originX;
                    int y = Mathf.FloorToInt(curve[n].y / Pixel) - originY;
                    Put(image, width, rows, x, y, new Color32(186, 210, 228, 200));
                    // A second, darker pixel beside it, so it reads as water rather than a hair.
                    Put(image, width, rows, x + 1, y, new Color32(140, 170, 196, 170));
                }
                // The splash where it comes down.
                int landedX = Mathf.FloorToInt(lands.x / Pixel) - originX;
                int landedY = Mathf.FloorToInt(lands.y / Pixel) - originY;
                for (int drop = 0; drop < 5; drop++)
                {
                    // Kept under π, so every drop sits at or above the landing point.
                    float angle = (drop * 1.7f + frame * 0.9f) % Mathf.PI;
                    int x = Mathf.RoundToInt(Mathf.Cos(angle) * (2 + (drop + frame) % 3));
                    int y = Mathf.RoundToInt(Mathf.Sin(angle) * (1 + (drop * 2 + frame) % 3));
                    Put(image, width, rows, landedX + x, landedY + y, new Color32(200, 222, 236, 180));
                }

                var texture = new Texture2D(width, rows, TextureFormat.RGBA32, false) { name = "Spout Water" };
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.hideFlags = HideFlags.DontSave;
                texture.SetPixels32(image);
                // No mipmaps, and the CPU copy is released once uploaded.
                texture.Apply(false, true);
                var sprite = Sprite.Create(
                    texture, new Rect(0, 0, width, rows),
                    new Vector2((lands.x / Pixel - originX) / width, (lands.y / Pixel - originY) / rows),
                    32f);
                sprite.hideFlags = HideFlags.DontSave;
                frames.Add(sprite);
            }
            return frames;
        }

        static void Put(Color32[] image, int w, int h, int x, int y, Color32 colour)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            image[y * w + x] = colour;
        }

        void Update()
        {
            if (_drawn == null || _frames.Count == 0) return;
            WeatherSystem weather = WeatherSystem.Instance;
            // Nothing at rain 0.1 or below, full from about 0.43; rain 0.25 gives 0.45.
            float wet = weather ? Mathf.Clamp01((weather.Rain - 0.1f) * 3f) : 0f;

            // Fades in and out rather than popping, and is switched off outright once
            // it's fully faded.
            if (wet <= 0f && _shown <= 0f) return;
            _shown = Mathf.MoveTowards(
                _shown, wet, Time.deltaTime * (wet > _shown ? 0.5f : 0.15f));
            bool visible = _shown > 0.01f;
            if (_drawn.enabled != visible) _drawn.enabled = visible;
            if (!visible) return;
            // The colour is only written when it actually changes.
            if (Mathf.Abs(_drawn.color.a - _shown) > 0.01f) _drawn.color = new Color(1f, 1f, 1f, _shown);

            _clock += Time.deltaTime;
            // One frame every 0.08 s, a full cycle in 0.32 s; leftover time is dropped on each
            // advance.
            if (_clock < 0.08f) return;
            _clock = 0f;
            _frame = (_frame + 1) % _frames.Count;
            _drawn.sprite = _frames[_frame];
        }
    }
}
