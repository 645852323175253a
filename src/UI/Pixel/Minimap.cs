using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The HUD's round map: the inked ground around the player, fogged where it is not known,
    /// with the near pins, dots and lines, and the player's arrow in the middle. It opens wider
    /// while looked at, draws in while fighting, and shuts to nothing when put away.
    /// </summary>
    public sealed class Minimap
    {
        /// <summary>The map's radius at rest, opened, in a fight.</summary>
        public const int Rest = 30, Open = 56, Fight = 24;

        /// <summary>The middle of the painted buffer, which is two open radii and a rim across.</summary>
        public static readonly Vector2Int Middle = new Vector2Int(Open + 4, Open + 4);

        /// <summary>A frame's inking budget, in milliseconds.</summary>
        const float Budget = 1.5f;

        /// <summary>What the HUD hands over every frame.</summary>
        public struct Reading
        {
            public Vector2 Player;
            /// <summary>The player's heading in degrees, anticlockwise from east.</summary>
            public float Facing;
            public bool Hovered, Fighting, Gone, Atlas;
            /// <summary>The mouse in the buffer's pixels.</summary>
            public Vector2Int Mouse;
            public IReadOnlyList<MapPin> Pins;
            public int PinsVersion;
            public System.Func<Vector2, float> Known;
            public int KnownVersion;
            public IReadOnlyList<MapDot> Dots;
            public IReadOnlyList<Vector2[]> Edges;
        }

        private readonly MapInk _ink;
        private readonly Stopwatch _clock = new Stopwatch();
        private PixelPaint _paint;
        private Reading _r;
        private float _radius = Rest;
        private float _radiusSpeed;
        private long _drawn = long.MinValue;

        public Minimap(MapInk ink)
        {
            _ink = ink;
        }

        /// <summary>The radius as drawn this frame, in pixels.</summary>
        public int Radius => Mathf.RoundToInt(_radius);

        /// <summary>Put away and fully closed.</summary>
        public bool Shut => _r.Gone && Radius <= 0;

        public void Step(float dt, Reading r)
        {
            _r = r;
            float target = r.Gone ? 0f : r.Hovered ? Open : r.Fighting ? Fight : Rest;
            // A stiff spring with a touch of give, so opening overshoots a pixel or two.
            _radiusSpeed += (120f * (target - _radius) - 18f * _radiusSpeed) * dt;
            _radius = Mathf.Clamp(_radius + _radiusSpeed * dt, 0f, Open + 2f);
            if (r.Gone && _radius < 0.5f)
            {
                _radius = 0f;
                _radiusSpeed = 0f;
            }
            if (_ink == null || Shut)
                return;
            _ink.Focus = r.Player;
            _ink.KeepWithin = Mathf.CeilToInt(Open / 48f) + 2;
            _ink.Most = (2 * _ink.KeepWithin + 1) * (2 * _ink.KeepWithin + 1) * 3 / 2;
            _clock.Restart();
            _ink.Work(_clock, Core.Detail.Light ? Budget * 0.5f : Budget);
        }

        /// <summary>The map's picture; <paramref name="changed"/> is false when it is the same as last frame's.</summary>
        public PixelPaint Paint(out bool changed)
        {
            int size = Middle.x * 2;
            _paint ??= new PixelPaint(size, size);
            float ppu = _ink != null ? _ink.PixelsPerUnit : 1f;
            int radius = Radius;
            // Everything the picture is drawn from, folded into one number.
            long sign = radius;
            sign = sign * 31 + Mathf.RoundToInt(_r.Player.x * ppu);
            sign = sign * 31 + Mathf.RoundToInt(_r.Player.y * ppu);
            sign = sign * 31 + Mathf.RoundToInt(_r.Facing / 10f);
            sign = sign * 31 + (_ink != null ? _ink.Version : 0);
            sign = sign * 31 + _r.PinsVersion;
            sign = sign * 31 + _r.KnownVersion;
            sign = sign * 31 + (_r.Mouse.x * 1031 + _r.Mouse.y);
            sign = sign * 31 + (_r.Dots != null ? _r.Dots.Count : 0);
            changed = sign != _drawn || _r.Dots != null && _r.Dots.Count > 0;
            if (!changed)
                return _paint;
            _drawn = sign;

            PixelPaint p = _paint;
            System.Array.Clear(p.Px, 0, p.Px.Length);
            if (radius <= 0)
                return p;
            Ground(p, radius, ppu);

            int mx = Middle.x, my = Middle.y;
            System.Func<Vector2, Vector2> screenOf = world => new Vector2(mx + (world.x - _r.Player.x) * ppu, my - (world.y - _r.Player.y) * ppu);
            float inner = Mathf.Max(0f, radius - 3f);
            System.Func<Vector2, bool> inside = s => (s - (Vector2)Middle).sqrMagnitude <= inner * inner;
            if (_r.Edges != null)
                foreach (Vector2[] edge in _r.Edges)
                    MapEdge.Dash(p, edge, screenOf, inside);
            if (_r.Dots != null)
                foreach (MapDot dot in _r.Dots)
                {
                    Vector2 at = screenOf(dot.At);
                    if (inside(at))
                        MapDot.Draw(p, Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y), in dot, false);
                }

            string label = null;
            int labelX = 0, labelY = 0;
            if (_r.Pins != null)
            {
                foreach (MapPin pin in _r.Pins)
                {
                    Vector2 at = screenOf(pin.At);
                    bool rim = pin.Seal >= 0 || pin.Waypoint;
                    if (!inside(at))
                    {
                        // Seals and the waypoint are held to the rim; the rest are left off.
                        if (!rim)
                            continue;
                        at = (Vector2)Middle + (at - (Vector2)Middle).normalized * inner;
                    }
                    int x = Mathf.RoundToInt(at.x), y = Mathf.RoundToInt(at.y);
                    if (pin.Waypoint)
                        MapGlyphs.Cross(p, x, y);
                    else if (pin.Seal >= 0)
                        QuestTab.Wax(p, x, y, 3f, pin.Seal, pin.Seal * 5 + 1);
                    else if (_r.Known == null || _r.Atlas || _r.Known(pin.At) >= 0.5f)
                    {
                        Vector2Int mark = MapGlyphs.SizeOf(in pin);
                        MapGlyphs.Put(p, in pin, x - mark.x / 2, y - mark.y / 2);
                    }
                    else
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(pin.Name) && (new Vector2(_r.Mouse.x - x, _r.Mouse.y - y)).sqrMagnitude < 30f)
                    {
                        label = pin.Name;
                        labelX = x;
                        labelY = y + 6;
                    }
                }
            }
            Arrow(p, mx, my, _r.Facing);
            Rim(p, radius);
            if (label != null)
                Label(p, label, labelX, labelY);
            return p;
        }

        /// <summary>The inked ground inside the circle, fogged where it is not known.</summary>
        void Ground(PixelPaint p, int radius, float ppu)
        {
            const int size = MapInk.Size;
            int r2 = radius * radius;
            int mx = Middle.x, my = Middle.y;
            // The player's pixel in the ink's pixels (rows run down).
            float px0 = _r.Player.x * ppu, py0 = -_r.Player.y * ppu;
            for (int y = -radius; y <= radius; y++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    if (x * x + y * y > r2)
                        continue;
                    int gx = Mathf.FloorToInt(px0 + x), gy = Mathf.FloorToInt(py0 + y);
                    int cx = gx < 0 ? (gx - size + 1) / size : gx / size;
                    int cy = gy < 0 ? (gy - size + 1) / size : gy / size;
                    PixelPaint chunk = _ink?.ChunkAt(cx, cy);
                    Color32 c = chunk != null ? chunk.Px[(gy - cy * size) * size + gx - cx * size] : MapInk.ParchmentShade;
                    if (c.a == 0)
                        c = MapInk.ParchmentShade;
                    if (_r.Known != null && !_r.Atlas
                        && _r.Known(new Vector2((gx + 0.5f) / ppu, -(gy + 0.5f) / ppu)) * 16f <= HudArt.Bayer(gx, gy) + 0.5f)
                        c = MapInk.Unknown(gx, gy, c);
                    p.Set(mx + x, my + y, c);
                }
            }
        }

        /// <summary>The ring round the map.</summary>
        static void Rim(PixelPaint p, int radius)
        {
            for (float a = 0f; a < 360f; a += 0.5f)
            {
                float rad = a * Mathf.Deg2Rad;
                for (int k = 0; k < 2; k++)
                {
                    float r = radius - k;
                    p.Set(Middle.x + Mathf.RoundToInt(Mathf.Cos(rad) * r), Middle.y + Mathf.RoundToInt(Mathf.Sin(rad) * r),
                        k == 0 ? MapInk.Ink : MapInk.InkLight);
                }
            }
        }

        /// <summary>The player's arrow at x, y, pointing along <paramref name="facing"/> (degrees anticlockwise from east, world up).</summary>
        public static void Arrow(PixelPaint p, int x, int y, float facing)
        {
            float a = facing * Mathf.Deg2Rad;
            // Screen rows run down, so world up is screen minus.
            Vector2 ahead = new Vector2(Mathf.Cos(a), -Mathf.Sin(a));
            Vector2 side = new Vector2(-ahead.y, ahead.x);
            Vector2 tip = new Vector2(x, y) + ahead * 4f;
            Vector2 left = new Vector2(x, y) - ahead * 3f + side * 3f;
            Vector2 right = new Vector2(x, y) - ahead * 3f - side * 3f;
            for (int oy = -5; oy <= 5; oy++)
            {
                for (int ox = -5; ox <= 5; ox++)
                {
                    Vector2 q = new Vector2(x + ox + 0.5f, y + oy + 0.5f);
                    if (InTriangle(q, tip, left, right))
                        p.Set(x + ox, y + oy, PixelUI.Blood);
                    else if (InTriangle(q, tip + ahead, left + side - ahead * 0.5f, right - side - ahead * 0.5f))
                        p.Set(x + ox, y + oy, PixelUI.Black);
                }
            }
        }

        static bool InTriangle(Vector2 q, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(q, a, b), d2 = Cross(q, b, c), d3 = Cross(q, c, a);
            bool negative = d1 < 0f || d2 < 0f || d3 < 0f;
            bool positive = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(negative && positive);
        }

        static float Cross(Vector2 q, Vector2 a, Vector2 b) => (q.x - b.x) * (a.y - b.y) - (a.x - b.x) * (q.y - b.y);

        /// <summary>A name centred under x, y on a small parchment slip.</summary>
        public static void Label(PixelPaint p, string text, int x, int y)
        {
            if (string.IsNullOrEmpty(text))
                return;
            int w = PixelText.Width(text, PixelArt.Body);
            int left = Mathf.Clamp(x - w / 2, 2, Mathf.Max(2, p.W - w - 2));
            p.Slab(left - 3, y - 1, w + 6, 12, MapInk.Ink, 1);
            p.Slab(left - 2, y, w + 4, 10, MapInk.Parchment, 1);
            PixelText.Draw(p, text, PixelArt.Body, left, y + 1, MapInk.Ink);
        }
    }
}
