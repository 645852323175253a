using System.Collections.Generic;
using Core;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Player
{
    using Camera = UnityEngine.Camera;
    // The visible mark a sword stroke leaves on a wall: a line of dark pixels
    // with a lighter line under it, extended point by point as the swing
    // moves, faded over its lifetime, shown only while the wall's reveal
    // state matches the one it was cut in, and removed once off screen.
    public class SlashMark : MonoBehaviour
    {
        // One shared material for every mark, loaded from the "SlashMark"
        // shader and kept out of saving and the hierarchy.
        static Material _material;

        /// <summary>
        /// The Unity bool check also rebuilds after the material is destroyed. A missing shader
        /// yields null, and Begin then leaves the renderer's default material.
        /// </summary>
        static Material Blend()
        {
            if (_material) return _material;
            var shader = Resources.Load<Shader>("SlashMark");
            if (shader) _material = new Material(shader)
            {
                name = "Slash Mark",
                hideFlags = HideFlags.HideAndDontSave
            };
            return _material;
        }

        readonly List<Vector2> _points = new();
        SpriteRenderer _renderer;
        Texture2D _texture;
        float _pixelsPerUnit = 32f;
        float _lifetime;
        float _age;
        bool _cutInside;

        /// <summary>The wall the stroke landed on.</summary>
        public WorldLight.HeightVolume Wall { get; private set; }
        static readonly Color Dark = new(0.3f, 0.3f, 0.3f, 1f);
        static readonly Color Light = new(0.6f, 0.6f, 0.6f, 1f);

        /// <summary>Starts a mark on <paramref name="wall"/> at the given
        /// ground crossing — empty until the swing adds points — borrowing
        /// the sorting of the wall's own sprite.</summary>
        public static SlashMark Begin(WorldLight.HeightVolume wall, Vector2 groundPoint, float lifetime)
        {
            var go = new GameObject("Slash Mark");
            go.transform.position = new Vector3(groundPoint.x, groundPoint.y - 0.02f, 0f);
            var mark = go.AddComponent<SlashMark>();
            mark.Wall = wall;
            // The wall's reveal state at cut time. Update shows the mark only while the wall is
            // back in that state.
            mark._cutInside = wall.Revealed;
            // The floor of 0.1 s keeps the fade's divisor in Update above zero.
            mark._lifetime = Mathf.Max(0.1f, lifetime);
            var child = new GameObject("Gash");
            child.transform.SetParent(go.transform, false);
            mark._renderer = child.AddComponent<SpriteRenderer>();
            // The SortingGroup takes the wall sprite's layer and order, so the gash sorts with the
            // wall it is cut into.
            var group = go.AddComponent<SortingGroup>();
            var sprite = FirstSprite(wall);
            if (sprite)
            {
                group.sortingLayerID = sprite.sortingLayerID;
                group.sortingOrder = sprite.sortingOrder;
                if (sprite.sprite != null) mark._pixelsPerUnit = sprite.sprite.pixelsPerUnit;
            }
            var material = Blend();
            if (material) mark._renderer.sharedMaterial = material;
            return mark;
        }

        static SpriteRenderer FirstSprite(WorldLight.HeightVolume wall)
        {
            foreach (var sprite in wall.SeenSprites())
                if (sprite != null) return sprite;
            return null;
        }

        /// <summary>Extends the stroke — a point is kept only if it moved far
        /// enough to matter, and the picture is redrawn then.</summary>
        public void Add(Vector2 point)
        {
            // Points closer than half a pixel are dropped: 0.25/ppu² is (0.5/ppu)². At 32 ppu that
            // is about 0.0156 units.
            if (_points.Count > 0 && (_points[^1] - point).sqrMagnitude
                < 0.25f / (_pixelsPerUnit * _pixelsPerUnit)) return;
            _points.Add(point);
            // A single point draws nothing, so the texture first appears at the second point.
            if (_points.Count >= 2) Redraw();
        }

        void Update()
        {
            _age += Time.deltaTime;
            if (_age >= _lifetime || Offscreen())
            {
                Destroy(gameObject);
                return;
            }
            _renderer.enabled = Wall == null || Wall.Revealed == _cutInside;
            // Full alpha for the first half of the lifetime, then a linear fall to zero. With a
            // lifetime of 2 s and an age of 1.5 s, the fade is 0.5/1 = 0.5.
            float fade = Mathf.Clamp01((_lifetime - _age) / (_lifetime * 0.5f));
            _renderer.color = new Color(1f, 1f, 1f, fade);
        }

        bool Offscreen()
        {
            var cam = Camera.main;
            // A mark with nothing drawn yet counts as on screen, so only its lifetime can remove
            // it.
            if (cam == null || _points.Count == 0 || _renderer.sprite == null) return false;
            var b = _renderer.bounds;
            var min = cam.WorldToViewportPoint(b.min);
            var max = cam.WorldToViewportPoint(b.max);
            return max.x < 0f || max.y < 0f || min.x > 1f || min.y > 1f;
        }

        void OnDestroy()
        {
            // Textures and sprites made at runtime are not freed with the GameObject, so both are
            // destroyed here.
            if (_texture) Destroy(_texture);
            if (_renderer != null && _renderer.sprite != null) Destroy(_renderer.sprite);
        }

        void Redraw()
        {
            var ppu = _pixelsPerUnit;
            // Bounds in pixels, one row taller for the light line underneath.
            var min = new Vector2Int(int.MaxValue, int.MaxValue);
            var max = new Vector2Int(int.MinValue, int.MinValue);
            foreach (var p in _points)
            {
                var px = Pixel(p, ppu);
                min = Vector2Int.Min(min, px);
                max = Vector2Int.Max(max, px);
            }
            max.y += 1;
            int width = max.x - min.x + 1, height = max.y - min.y + 1;
            // Fresh Color entries have alpha 0, so an untouched pixel counts as neither cut nor
            // light in Set.
            var pixels = new Color[width * height];
            float total = 0f;
            for (int i = 1; i < _points.Count; i++)
                total += Vector2.Distance(_points[i - 1], _points[i]);
            float walked = 0f;
            for (int i = 1; i < _points.Count; i++)
            {
                var a = Pixel(_points[i - 1], ppu) - min;
                var b = Pixel(_points[i], ppu) - min;
                float seg = Vector2.Distance(_points[i - 1], _points[i]);
                Line(a, b, (pixel, t) =>
                {
                    // Opacity swells along the stroke's length and tapers
                    // to nothing at both ends.
                    var fill = Mathf.Clamp01(total > 0f ? (walked + seg * t) / total : 0.5f);
                    // sin(π·fill) is 0 at both ends and 1 at the middle. The square root widens
                    // the strong part: fill 0.1 gives sin 0.309 and an amount of 0.556.
                    float amount = Mathf.Sqrt(Mathf.Sin(fill * Mathf.PI));
                    Set(pixels, width, height, pixel.x, pixel.y, Scaled(Dark, amount), cut: true);
                    Set(pixels, width, height, pixel.x, pixel.y + 1, Scaled(Light, amount), cut: false);
                });
                walked += seg;
            }
            // The texture is reused while the size is unchanged.
            if (_texture == null || _texture.width != width || _texture.height != height)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "Slash Mark"
                };
            }
            _texture.SetPixels(pixels);
            _texture.Apply();
            // Sprite.Create allocates a new sprite on every redraw, so the previous one is
            // destroyed first.
            if (_renderer.sprite != null) Destroy(_renderer.sprite);
            // A bottom-left pivot puts texture pixel (0,0) at min/ppu in world space.
            _renderer.sprite = Sprite.Create(_texture,
                new Rect(0f, 0f, width, height), Vector2.zero, ppu);
            _renderer.transform.position = new Vector3(
                min.x / ppu, min.y / ppu, transform.position.z);
        }

        /// <summary>
        /// FloorToInt rounds negatives down, so -0.1 at 32 ppu maps to pixel -4, not -3.
        /// </summary>
        static Vector2Int Pixel(Vector2 point, float ppu)
            => new(Mathf.FloorToInt(point.x * ppu), Mathf.FloorToInt(point.y * ppu));

        static Color Scaled(Color colour, float amount)
            => new(colour.r, colour.g, colour.b, colour.a * amount);

        // A dark cut pixel replaces anything but a stronger cut; a light pixel
        // never covers a cut and only replaces a weaker light one.
        static void Set(Color[] pixels, int width, int height, int x, int y, Color colour, bool cut)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int i = y * width + x;
            var existing = pixels[i];
            // Dark has red 0.3 and Light has red 0.6, so red below 0.5 tells a cut pixel apart.
            bool isCut = existing.a > 0f && existing.r < 0.5f;
            if (cut)
            {
                if (!isCut || existing.a < colour.a) pixels[i] = colour;
            }
            else if (!isCut && existing.a < colour.a) pixels[i] = colour;
        }

        /// <summary>
        /// Bresenham line. Plots every pixel from a to b inclusive and passes t, which runs from 0
        /// at a to 1 at b over the longer axis.
        /// </summary>
        static void Line(Vector2Int a, Vector2Int b, System.Action<Vector2Int, float> plot)
        {
            int dx = Mathf.Abs(b.x - a.x), sx = a.x < b.x ? 1 : -1;
            int dy = -Mathf.Abs(b.y - a.y), sy = a.y < b.y ? 1 : -1;
            int err = dx + dy, span = Mathf.Max(dx, -dy), step = 0;
            var p = a;
            while (true)
            {
                // When a equals b the span is 0, and the single pixel gets t = 0.
                plot(p, span > 0 ? step / (float)span : 0f);
                if (p == b) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; p.x += sx; }
                if (e2 <= dx) { err += dx; p.y += sy; }
                step++;
            }
        }
    }
}
