/*
 * Draws a page being turned by bending it around a cylinder at a fold line. Fold.Hold keeps the
 * dragged corner within reach of the spine, and Fold.Of turns corner and drag into a fold point, a
 * direction toward the corner and a curl radius. PageTurn.Show calls Fold.Of and fills its own
 * texture pixel by pixel from three paint buffers: the page front, its back, and what lies under
 * it.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel
{
    public static class Fold
    {
        public const float Curl = 16f;

        public static Vector2 Hold(Vector2 drag, RectInt page, bool spineLeft, bool bottom)
        {
            float side = spineLeft ? page.x : page.xMax;
            Vector2 one = new(side, bottom ? page.yMax : page.y);
            Vector2 other = new(side, bottom ? page.y : page.yMax);
            float width = page.width;
            float height = Mathf.Sqrt(page.width * page.width + page.height * page.height);
            // Distance from the spine corner selected by bottom is held to the page width, and
            // from the other spine corner to the diagonal; each clamp can undo the other, so both
            // run twice.
            for (int i = 0; i < 2; i++)
            {
                if ((drag - one).magnitude > width)
                    drag = one + (drag - one).normalized * width;
                if ((drag - other).magnitude > height)
                    drag = other + (drag - other).normalized * height;
            }
            return drag;
        }

        public static void Of(Vector2 corner, Vector2 drag, float pageWidth,
            out Vector2 at, out Vector2 across, out float curl)
        {
            Vector2 chord = corner - drag;
            float mag = chord.magnitude;
            across = mag > 0.001f ? chord / mag : corner.x > pageWidth ? Vector2.right : Vector2.left;
            // The radius peaks at 16.5 when the chord equals the page width and is capped near
            // chord / π: a 100-pixel drag on a 100-wide page gives 16.5, and turned = (100 + π ×
            // 16.5) / 2 ≈ 75.9 back from the corner.
            curl = Curl * Mathf.Sin(Mathf.PI * Mathf.Clamp01(mag / (2f * pageWidth))) + 0.5f;
            curl = Mathf.Min(curl, mag / Mathf.PI + 0.01f);
            float turned = (mag + Mathf.PI * curl) * 0.5f;
            at = corner - across * turned;
        }
    }

    public class PageTurn : RawImage
    {
        [NonSerialized] public PixelPaint front;
        [NonSerialized] public PixelPaint back;
        [NonSerialized] public PixelPaint under;
        public RectInt page;
        public Vector2 corner;
        public Vector2 drag;

        private Texture2D _picture;
        private Color32[] _px;
        private int _w, _h;
        private PixelPaint _wasFront, _wasBack, _wasUnder;
        private Vector2 _wasCorner, _wasDrag;
        private RectInt _wasPage;

        protected override void Awake()
        {
            base.Awake();
            // Raycasts are off so the image doesn't take clicks from the UI beneath.
            raycastTarget = false;
            material = PixelUI.BookMaterial;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_picture != null)
                Destroy(_picture);
        }

        /// <summary>
        /// Paints are compared by reference, so clearing the remembered front forces a redraw after
        /// a buffer was changed in place.
        /// </summary>
        public void Repainted() => _wasFront = null;

        public void Show()
        {
            if (front == null || back == null || under == null)
                return;
            Vector2 size = rectTransform.rect.size;
            int w = Mathf.RoundToInt(size.x), h = Mathf.RoundToInt(size.y);
            if (_picture == null || _w != w || _h != h)
            {
                if (_picture != null)
                    Destroy(_picture);
                _w = w;
                _h = h;
                _px = new Color32[w * h];
                _picture = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "Turning leaf",
                };
                texture = _picture;
                _wasFront = null;
            }
            if (ReferenceEquals(front, _wasFront) && ReferenceEquals(back, _wasBack) &&
                ReferenceEquals(under, _wasUnder) && page.Equals(_wasPage) &&
                (corner - _wasCorner).sqrMagnitude < 0.0001f && (drag - _wasDrag).sqrMagnitude < 0.0001f)
                return;
            _wasFront = front;
            _wasBack = back;
            _wasUnder = under;
            _wasPage = page;
            _wasCorner = corner;
            _wasDrag = drag;

            Fold.Of(corner, drag, page.width, out Vector2 at, out Vector2 across, out float r);
            float radius = Mathf.Max(r, 0.001f);
            // Each row writes only its own slice of _px, so rows can fill in parallel.
            Parallel.For(0, h, j => Row(j, at, across, radius));
            _picture.SetPixels32(_px);
            _picture.Apply(false);
        }

        private void Row(int j, Vector2 at, Vector2 n, float r)
        {
            // Texture rows start at the bottom, so page row j goes to texture row _h - 1 - j;
            // sampling uses pixel centres.
            int line = (_h - 1 - j) * _w;
            float ry = j + 0.5f;
            for (int i = 0; i < _w; i++)
            {
                float rx = i + 0.5f;
                // v is the signed distance past the fold point, measured toward the corner.
                float v = (rx - at.x) * n.x + (ry - at.y) * n.y;
                _px[line + i] = Pixel(rx, ry, v, n, r, i, j);
            }
        }

        private Color32 Pixel(float px, float py, float v, Vector2 n, float r, int i, int j)
        {
            // Layers win in order: turned-over back, curled front, flat front, then the page
            // beneath. For v ≤ 0 the back is sampled π r − 2v further along n, which mirrors the
            // pixel across the fold and adds half the curl's circumference.
            if (v <= r)
            {
                float on = v <= 0 ? Mathf.PI * r - v : Mathf.PI * r - r * Mathf.Asin(Mathf.Clamp01(v / r));
                float ox = on - v;
                if (Read(back, px + ox * n.x, py + ox * n.y, true, out Color32 c))
                {
                    float dark = v <= 0 ? 0.12f * Mathf.Clamp01(1 + v / 24f) : 0.06f + 0.2f * (v / r);
                    return Shade(c, dark, i, j);
                }
            }
            if (v > 0 && v <= r)
            {
                float or = r * Mathf.Asin(Mathf.Clamp01(v / r)) - v;
                if (Read(front, px + or * n.x, py + or * n.y, false, out Color32 c))
                    return Shade(c, 0.15f + 0.5f * (v / r), i, j);
            }
            if (v <= 0 && Read(front, px, py, false, out Color32 flat))
                return flat;
            if (Read(under, px, py, false, out Color32 u))
                return Shade(u, v > 0 ? 0.55f * Mathf.Clamp01(1 - (v - r) / 22f) : 0f, i, j);
            return PixelUI.Clear;
        }

        private bool Read(PixelPaint from, float x, float y, bool mirrored, out Color32 c)
        {
            int dx = Mathf.FloorToInt(x - page.x), dy = Mathf.FloorToInt(y - page.y);
            c = default;
            // A point outside the page, or with alpha 127 or below, counts as a miss so the next
            // layer shows through; the back is read mirrored in x.
            if (dx < 0 || dy < 0 || dx >= page.width || dy >= page.height)
                return false;
            if (mirrored)
                dx = page.width - 1 - dx;
            c = from.Get(dx, dy);
            return c.a > 127;
        }

        private static Color32 Shade(Color32 c, float dark, int i, int j)
        {
            // A 4-step ordered dither chooses among seven levels: dark 0.45 gives 2.7, so level 2
            // where the dither is 0 or 0.25 and level 3 where it is 0.5 or 0.75. The darkest level
            // halves each channel.
            float dither = ((i + j * 2) & 3) / 4f;
            float s = Mathf.Floor(Mathf.Clamp01(dark) * 6f + dither) / 6f;
            float f = 1f - s * 0.5f;
            return new(
                (byte)(c.r * f),
                (byte)(c.g * f),
                (byte)(c.b * f),
                c.a);
        }
    }
}
