using System.Collections.Generic;
using UnityEngine;
namespace Environment
{
    /// <summary>
    /// What the fields are painted with: one texture over the ground about the camera, rebuilt
    /// as the view moves or the fields change, so the soil needs no drawn mesh per field.
    /// </summary>
    public static class FieldSoil
    {
        /// <summary>
        /// Texels per side. One texel covers span / 512 units: 0.5 for a 256 span.
        /// </summary>
        private const int Size = 512;
        /// <summary>
        /// The window's origin falls on multiples of this, and the view must stay this far inside
        /// the window's edges.
        /// </summary>
        private const float Snap = 8f;
        /// <summary>
        /// Seconds between rebuilds for field changes alone. Germ, Weedy and Flat use it as their
        /// noise scale too, so changing it also moves those patterns.
        /// </summary>
        private const float Settle = 0.3f;

        /// <summary>R is where a field is, G its crop, B and A which way its rows run.</summary>
        private static readonly int TexId = Shader.PropertyToID("_FieldTex");
        private static readonly int RectId = Shader.PropertyToID("_FieldRect");
        private static readonly int OnId = Shader.PropertyToID("_FieldOn");
        private static readonly List<Shape> Shapes = new List<Shape>();
        private static readonly List<FoliageArea> Near = new List<FoliageArea>();
        private static readonly List<Vector2> Points = new List<Vector2>();
        private static readonly List<float> Crossings = new List<float>();

        private struct Shape
        {
            public Vector2[] edge;
            public Color32 fill;
        }

        private static Texture2D _tex;
        private static Color32[] _pixels;
        private static Rect _window;
        private static Rect _working;
        /// <summary>
        /// Lay sets these two and Keep reads them, and the two need not run on the same thread.
        /// </summary>
        private static volatile bool _busy;
        private static volatile bool _done;
        private static bool _any;
        private static bool _anyWorking;
        private static int _version = -1;
        /// <summary>
        /// Far enough in the past that the first field change does not wait.
        /// </summary>
        private static float _startedAt = -10f;

        /// <summary>Asks for the ground about the camera again when the view leaves the texture's window or the fields have changed, and never while one is still being laid.</summary>
        public static void Keep()
        {
            // A finished lay is shown before the busy check, so the texture upload stays in Keep's
            // call.
            if (_done) { _done = false; Show(); }
            if (_busy) return;
            ViewLod.Look();
            Rect seen = ViewLod.Seen;
            if (seen.width <= 0f) return;
            float now = Application.isPlaying ? Time.unscaledTime : (float)Time.realtimeSinceStartupAsDouble;
            float span = Span(seen);
            // The window shrunk by 8 on each side. A 256 window at (0, 0) gives a well from (8, 8)
            // to (248, 248).
            Rect well = new Rect(_window.position + Vector2.one * Snap, _window.size - Vector2.one * Snap * 2f);
            // The width also changes when the view's size moves it into another span bucket.
            bool moved = _window.width != span || !well.Contains(seen.min) || !well.Contains(seen.max);
            // Field edits are taken at most once per 0.3 s, so a burst of edits gives one lay, not
            // one per edit.
            bool told = FieldVersion != _version && now - _startedAt > Settle;
            if (!moved && !told) return;
            Vector2 c = seen.center;
            // Centred on the view, then snapped. A centre x of 100 with span 256 gives -28 / 8 =
            // -3.5, which rounds to -4, so x = -32.
            Start(new Rect(new Vector2(Mathf.Round((c.x - span * 0.5f) / Snap) * Snap,
                Mathf.Round((c.y - span * 0.5f) / Snap) * Snap), Vector2.one * span), now);
        }

        /// <summary>Drops the texture and turns the fields off.</summary>
        public static void Forget()
        {
            Shader.SetGlobalFloat(OnId, 0f);
            if (_tex != null)
            {
                if (Application.isPlaying) Object.Destroy(_tex);
                else Object.DestroyImmediate(_tex);
            }
            _tex = null;
            _window = Rect.zero;
            _version = -1;
        }

        /// <summary>Changes whenever the fields do.</summary>
        private static int FieldVersion => FoliageArea.Version;

        private static float Span(Rect seen)
        {
            // The longest side plus a 48 margin, raised to 128, 256 or 512. A view 100 wide gives
            // 148, so 256. Anything over 464 still gets 512.
            float longest = Mathf.Max(seen.width, seen.height) + 48f;
            if (longest <= 128f) return 128f;
            if (longest <= 256f) return 256f;
            return 512f;
        }

        private static void Start(Rect window, float now)
        {
            // The version is read at the start, so edits made during the lay bring on another one.
            _version = FieldVersion;
            _startedAt = now;
            _working = window;
            Shapes.Clear();
            FoliageArea.Over(window, Near);
            Rect working = Rect.zero;
            bool any = false;
            // Bounds of the soil grounds only. A ground without soil matters only where it
            // overlaps these.
            foreach (FoliageArea area in Near)
            {
                if (area == null || !area.Soil) continue;
                working = !any ? area.Area
                    : Rect.MinMaxRect(Mathf.Min(working.xMin, area.Area.xMin), Mathf.Min(working.yMin, area.Area.yMin),
                        Mathf.Max(working.xMax, area.Area.xMax), Mathf.Max(working.yMax, area.Area.yMax));
                any = true;
            }
            _anyWorking = any;
            // With no soil near, the window is still taken, so nothing is laid again until the
            // view moves or the fields change.
            if (!any)
            {
                _window = window;
                Shader.SetGlobalFloat(OnId, 0f);
                _any = false;
                return;
            }
            // Largest first, so a smaller ground inside a larger one is drawn over it.
            Near.Sort((a, b) => (b.size.x * b.size.y).CompareTo(a.size.x * a.size.y));
            foreach (FoliageArea area in Near)
            {
                if (area == null) continue;
                if (!area.Soil)
                {
                    // A ground without soil only blanks out what it covers of the fields.
                    if (!area.Area.Overlaps(working) || area.covers != null && !area.Outlined) continue;
                }
                area.Edge(Points);
                // Fewer than three points enclose nothing.
                if (Points.Count < 3) continue;
                // A ground without soil fills with R 0, which blanks the fields under it.
                Color32 fill = default;
                if (area.Soil)
                {
                    Vector2 way = area.RowWay;
                    // R 255 marks a field.
                    fill = new Color32(255, (byte)area.crop, PackX(way.x), PackY(way.y));
                }
                // Copied because Points is reused for every ground.
                Shapes.Add(new Shape { edge = Points.ToArray(), fill = fill });
            }
            // Allocated once and reused by every lay.
            if (_pixels == null) _pixels = new Color32[Size * Size];
            _busy = true;
            // One lay at a time: _busy holds off the next until this one is done.
            Core.Work.Run("FieldSoil.Lay", Lay, true);
        }

        private static void Lay()
        {
            try
            {
                // Cleared because the buffer holds the last lay.
                System.Array.Clear(_pixels, 0, _pixels.Length);
                float texel = _working.width / Size;
                foreach (Shape shape in Shapes) Fill(shape, _working.position, texel);
                Spread();
            }
            finally
            {
                // Set even if filling throws, so _busy never stays set and Keep goes on working.
                _done = true;
                _busy = false;
            }
        }

        /// <summary>Even-odd scan fill of one ground's edge, sampled at the texel centres.</summary>
        private static void Fill(Shape shape, Vector2 origin, float texel)
        {
            Vector2[] edge = shape.edge;
            float low = float.MaxValue;
            float high = float.MinValue;
            foreach (Vector2 p in edge) { low = Mathf.Min(low, p.y); high = Mathf.Max(high, p.y); }
            // Only rows inside the texture are scanned. A ground partly outside the window is cut
            // at its edge.
            int y0 = Mathf.Max(0, Mathf.FloorToInt((low - origin.y) / texel));
            int y1 = Mathf.Min(Size - 1, Mathf.CeilToInt((high - origin.y) / texel));
            for (int cy = y0; cy <= y1; cy++)
            {
                float y = origin.y + (cy + 0.5f) * texel;
                Crossings.Clear();
                for (int i = 0, j = edge.Length - 1; i < edge.Length; j = i++)
                {
                    Vector2 a = edge[i];
                    Vector2 b = edge[j];
                    // The half-open test counts a vertex lying exactly on y once and skips flat
                    // edges, so b.y - a.y is never zero here.
                    if (a.y > y != b.y > y) Crossings.Add(a.x + (y - a.y) / (b.y - a.y) * (b.x - a.x));
                }
                Crossings.Sort();
                // Crossings pair up inside and outside. An odd one left over is dropped.
                for (int span = 0; span + 1 < Crossings.Count; span += 2)
                {
                    // A texel is filled when its centre lies inside. A crossing at 3.2 texels
                    // gives ceil(2.7) = 3, and texel 3's centre at 3.5 is inside.
                    int x0 = Mathf.Max(0, Mathf.CeilToInt((Crossings[span] - origin.x) / texel - 0.5f));
                    int x1 = Mathf.Min(Size - 1, Mathf.FloorToInt((Crossings[span + 1] - origin.x) / texel - 0.5f));
                    int row = cy * Size;
                    // Later shapes overwrite earlier ones, which is why the list is sorted largest
                    // first.
                    for (int cx = x0; cx <= x1; cx++) _pixels[row + cx] = shape.fill;
                }
            }
        }

        /// <summary>One texel past each edge of a field, with R off, so the texture's filtering at the line blends the field's crop and rows with no field rather than with nothing.</summary>
        private static void Spread()
        {
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    int at = y * Size + x;
                    // Only texels with no crop take a neighbour's values. Left, right, below, then
                    // above decides which neighbour wins.
                    if (_pixels[at].g != 0) continue;
                    Color32 near;
                    if (x > 0 && _pixels[at - 1].r == 255) near = _pixels[at - 1];
                    else if (x < Size - 1 && _pixels[at + 1].r == 255) near = _pixels[at + 1];
                    else if (y > 0 && _pixels[at - Size].r == 255) near = _pixels[at - Size];
                    else if (y < Size - 1 && _pixels[at + Size].r == 255) near = _pixels[at + Size];
                    else continue;
                    // With R 0, a texel written here does not spread further, so the band stays
                    // one texel wide.
                    _pixels[at] = new Color32(0, near.g, near.b, near.a);
                }
            }
        }

        private static void Show()
        {
            _window = _working;
            _any = _anyWorking;
            if (_tex == null)
            {
                // Linear, so the packed bytes reach the shader without sRGB conversion, and with
                // no mips.
                _tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true) { name = "Field Soil" };
                _tex.filterMode = FilterMode.Bilinear;
                // Clamp repeats the edge texels past the window instead of wrapping to the far
                // side.
                _tex.wrapMode = TextureWrapMode.Clamp;
                // Not saved with the scene. Forget destroys it.
                _tex.hideFlags = HideFlags.HideAndDontSave;
            }
            _tex.SetPixelData(_pixels, 0);
            _tex.Apply(false);
            Shader.SetGlobalTexture(TexId, _tex);
            // Origin and inverse size, so the texture coordinate is (p - xy) * zw.
            Shader.SetGlobalVector(RectId, new Vector4(_window.x, _window.y, 1f / _window.width, 1f / _window.height));
            Shader.SetGlobalFloat(OnId, _any ? 1f : 0f);
        }

        /// <summary>The way the rows run, packed into two bytes and back.</summary>
        public static byte PackX(float x) { return (byte)Mathf.Clamp(Mathf.RoundToInt(x * 127f) + 128, 1, 255); }
        /// <summary>
        /// 0 to 1 maps to 0 to 255. A negative y clamps to 0, so only row ways with y &gt;= 0
        /// survive packing.
        /// </summary>
        public static byte PackY(float y) { return (byte)Mathf.Clamp(Mathf.RoundToInt(y * 255f), 0, 255); }
        public static Vector2 Unpack(byte x, byte y) { return new Vector2((x - 128) / 127f, y / 255f); }

        /// <summary>Which of the six texels across a row a texel falls in, with the row's number and how far along the rows it lies.</summary>
        public static int Furrow(int px, int py, Vector2 way, float wobble, out int row, out float along)
        {
            // Sampled at the texel's centre.
            float ax = px + 0.5f;
            float ay = py + 0.5f;
            along = ax * way.x + ay * way.y;
            float across = ax * -way.y + ay * way.x + wobble;
            // Rows are six texels across. An across of 13.5 gives row 2, texel 1, and -0.5 gives
            // row -1, texel 5. The clamp guards against float rounding at the edges.
            float rows = Mathf.Floor(across / 6f);
            row = (int)rows;
            return Mathf.Clamp(Mathf.FloorToInt(across - rows * 6f), 0, 5);
        }

        /// <summary>A few texels of slow noise that bend the rows.</summary>
        public static float Wobble(Vector2 at)
        {
            return GrassGround.Noise(at.x * 0.08f + 3.1f, at.y * 0.08f + 7.7f) * 3.0f;
        }

        /// <summary>A number in [0, 1) fixed by where it falls and the channel.</summary>
        public static float Roll(int x, int y, uint channel)
        {
            // Integer overflow wraps here. The + binds tighter than ^, so the added constant joins
            // only the channel term.
            int h = x * 73856093 ^ y * 19349663 ^ (int)channel * 40503 + -1640531527;
            int m = (h ^ (int)((uint)h >> 16)) * unchecked((int)0x7feb352d);
            int n = (m ^ (int)((uint)m >> 15)) * unchecked((int)0x846caa8b);
            // The low 24 bits over 2^24, so the largest result is 16777215 / 16777216, just under
            // 1.
            return (float)((uint)(n ^ (int)((uint)n >> 16)) & 0xffffff) / 16777216f;
        }

        /// <summary>How well the seed takes to this patch of soil, from the ground's slow noise.</summary>
        public static float Germ(Vector2 at)
        {
            // Settle doubles here as the noise scale.
            return 0.7f + GrassGround.Noise(at.x * Settle + 2.2f, at.y * Settle + 6.6f) * 0.9f;
        }

        /// <summary>How readily the soil grows weeds: the ground's noise at its own shift, so the weeds keep patches of their own.</summary>
        public static float Weedy(Vector2 at)
        {
            return GrassGround.Noise(at.x * Settle + 9.2f, at.y * Settle + 1.3f);
        }

        /// <summary>The same slow noise at another shift, for where the ground lies flat.</summary>
        public static float Flat(Vector2 at)
        {
            return GrassGround.Noise(at.x * Settle + 5.5f, at.y * Settle + 2.5f);
        }
    }
}
