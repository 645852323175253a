using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The inking of the map at one scale: the ground cut into 48-pixel chunks, each inked from
    /// the map's world (water, roads, built, grown over, rock, height, woods) with the gathered
    /// features laid over it (rises, houses and marks, walls, fences, trees, cliff faces). Chunks
    /// are inked a few at a time near Focus while a frame's budget lasts, kept within KeepWithin
    /// of it and at most Most of them. Chunk x runs right, chunk y runs down (world y is negated).
    /// </summary>
    public sealed partial class MapInk
    {
        public const int Size = 48;

        static readonly Color32 WaterShallow = new Color32(150, 176, 170, 255);
        static readonly Color32 WaterDeep = new Color32(104, 138, 144, 255);
        static readonly Color32 Grown = new Color32(196, 196, 142, 255);
        static readonly Color32 Woods = new Color32(150, 162, 104, 255);
        static readonly Color32 Stone = new Color32(176, 164, 146, 255);
        static readonly Color32 Roofs = new Color32(168, 96, 70, 255);
        static readonly Color32 Thatched = new Color32(190, 160, 96, 255);
        static readonly Color32 Slates = new Color32(110, 112, 118, 255);
        static readonly Color32 Mossed = new Color32(130, 134, 88, 255);

        private readonly IMapWorld _land;
        private readonly Dictionary<long, PixelPaint> _chunks = new Dictionary<long, PixelPaint>();
        private readonly HashSet<long> _blank = new HashSet<long>();
        /// <summary>Chunks whose picture stands but is out of date, redrawn before new ones.</summary>
        private readonly HashSet<long> _stale = new HashSet<long>();
        /// <summary>The ShowsVersion each chunk was inked at.</summary>
        private readonly Dictionary<long, int> _shownAt = new Dictionary<long, int>();
        private readonly List<long> _drop = new List<long>();
        /// <summary>How built up each pixel of the chunk being inked is, when the world gives a whole block at once.</summary>
        private readonly float[] _built = new float[Size * Size];
        private bool _builtBlock;

        public MapInk(IMapWorld land, float pixelsPerUnit)
        {
            _land = land;
            PixelsPerUnit = pixelsPerUnit;
        }

        /// <summary>Map pixels to a world unit.</summary>
        public float PixelsPerUnit { get; }

        /// <summary>What stands on the ground, laid over the inked land.</summary>
        public MapFeatures Features { get; set; }

        /// <summary>A ready-made ink of the same scale whose chunks stand in for ones not yet inked here.</summary>
        public MapInk Twin { get; set; }

        /// <summary>Whether anything in a world area is shown; null shows all. Chunks with nothing shown are left blank.</summary>
        public System.Func<Rect, bool> Shows { get; set; }

        /// <summary>Bumped when Shows answers differently; blank chunks are inked again.</summary>
        public int ShowsVersion { get; set; } = int.MinValue;

        /// <summary>How many chunks around Focus are kept, in chunks either way.</summary>
        public int KeepWithin { get; set; } = 8;

        /// <summary>The most chunks held.</summary>
        public int Most { get; set; } = 300;

        /// <summary>The world point inking starts from.</summary>
        public Vector2 Focus { get; set; }

        /// <summary>Bumped whenever a chunk is inked or dropped.</summary>
        public int Version { get; private set; }

        public int Count => _chunks.Count;

        static long Key(int cx, int cy) => (long)cx << 32 ^ (uint)cy;

        /// <summary>The chunk as inked here, or null.</summary>
        public PixelPaint Drawn(int cx, int cy) => _chunks.TryGetValue(Key(cx, cy), out PixelPaint chunk) ? chunk : null;

        /// <summary>The chunk to show: inked here, else the twin's, else null.</summary>
        public PixelPaint ChunkAt(int cx, int cy) => Drawn(cx, cy) ?? Twin?.Drawn(cx, cy);

        /// <summary>Whether the chunk was inked blank (nothing of it shown).</summary>
        public bool Blank(int cx, int cy) => _blank.Contains(Key(cx, cy));

        public void Clear()
        {
            _chunks.Clear();
            _blank.Clear();
            _stale.Clear();
            _shownAt.Clear();
            Version++;
        }

        /// <summary>Drops the chunks over a world area, so they are inked afresh.</summary>
        public void Forget(Rect world)
        {
            ChunksOver(world, 0f, out int x0, out int y0, out int x1, out int y1);
            for (int cy = y0; cy <= y1; cy++)
                for (int cx = x0; cx <= x1; cx++)
                {
                    long key = Key(cx, cy);
                    if (_chunks.Remove(key))
                    {
                        _blank.Remove(key);
                        _stale.Remove(key);
                        _shownAt.Remove(key);
                        Version++;
                    }
                }
        }

        /// <summary>Drops the chunks over each area grown by <paramref name="pad"/> world units.</summary>
        public void Forget(List<Rect> world, float pad)
        {
            foreach (Rect area in world)
                Forget(new Rect(area.x - pad, area.y - pad, area.width + pad * 2f, area.height + pad * 2f));
        }

        /// <summary>Marks the chunks over a world area out of date: they stay shown until inked again.</summary>
        public void Redraw(Rect world)
        {
            ChunksOver(world, 0f, out int x0, out int y0, out int x1, out int y1);
            for (int cy = y0; cy <= y1; cy++)
                for (int cx = x0; cx <= x1; cx++)
                {
                    long key = Key(cx, cy);
                    if (_chunks.ContainsKey(key))
                        _stale.Add(key);
                }
        }

        void ChunksOver(Rect world, float pad, out int x0, out int y0, out int x1, out int y1)
        {
            float ppu = PixelsPerUnit;
            x0 = Mathf.FloorToInt((world.xMin - pad) * ppu / Size);
            x1 = Mathf.FloorToInt((world.xMax + pad) * ppu / Size);
            // Rows run down: the top of the area is the smallest row.
            y0 = Mathf.FloorToInt(-(world.yMax + pad) * ppu / Size);
            y1 = Mathf.FloorToInt(-(world.yMin - pad) * ppu / Size);
        }

        /// <summary>
        /// Inks chunks around Focus, nearest first (out of date ones before missing ones), until
        /// <paramref name="clock"/> passes <paramref name="budgetMs"/>; then lets go of chunks
        /// beyond KeepWithin while more than Most are held.
        /// </summary>
        public void Work(Stopwatch clock, float budgetMs)
        {
            int fx = Mathf.FloorToInt(Focus.x * PixelsPerUnit / Size);
            int fy = Mathf.FloorToInt(-Focus.y * PixelsPerUnit / Size);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int ring = 0; ring <= KeepWithin; ring++)
                {
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        for (int dx = -ring; dx <= ring; dx++)
                        {
                            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != ring)
                                continue;
                            if (clock.Elapsed.TotalMilliseconds > budgetMs)
                            {
                                Trim(fx, fy);
                                return;
                            }
                            int cx = fx + dx, cy = fy + dy;
                            long key = Key(cx, cy);
                            bool held = _chunks.ContainsKey(key);
                            bool due = pass == 0
                                ? held && (_stale.Contains(key) || _blank.Contains(key) && _shownAt.TryGetValue(key, out int at) && at != ShowsVersion)
                                : !held;
                            if (due)
                                InkChunk(cx, cy);
                        }
                    }
                }
            }
            Trim(fx, fy);
        }

        void Trim(int fx, int fy)
        {
            if (_chunks.Count <= Most)
                return;
            _drop.Clear();
            foreach (long key in _chunks.Keys)
            {
                int cx = (int)(key >> 32), cy = (int)key;
                if (Mathf.Abs(cx - fx) > KeepWithin || Mathf.Abs(cy - fy) > KeepWithin)
                    _drop.Add(key);
            }
            foreach (long key in _drop)
            {
                _chunks.Remove(key);
                _blank.Remove(key);
                _stale.Remove(key);
                _shownAt.Remove(key);
            }
            if (_drop.Count > 0)
                Version++;
        }

        Vector2 WorldOf(float px, float py) => new Vector2(px / PixelsPerUnit, -py / PixelsPerUnit);

        /// <summary>Inks one chunk (if the world can be read there yet).</summary>
        void InkChunk(int cx, int cy)
        {
            long key = Key(cx, cy);
            Rect area = Rect.MinMaxRect(cx * Size / PixelsPerUnit, -(cy + 1) * Size / PixelsPerUnit,
                (cx + 1) * Size / PixelsPerUnit, -cy * Size / PixelsPerUnit);
            if (_land is IMapStretch stretch)
            {
                stretch.Over(area);
                if (!stretch.Ready(area))
                    return;
            }
            _chunks.TryGetValue(key, out PixelPaint chunk);
            chunk ??= new PixelPaint(Size, Size);
            _chunks[key] = chunk;
            _stale.Remove(key);
            _shownAt[key] = ShowsVersion;
            Version++;

            // A chunk with nothing of it shown is left clear.
            if (Shows != null && !Shows(area))
            {
                System.Array.Clear(chunk.Px, 0, chunk.Px.Length);
                _blank.Add(key);
                return;
            }
            _blank.Remove(key);

            _builtBlock = _land is IMapBuilt;
            if (_builtBlock)
                ((IMapBuilt)_land).BuiltIn(new Vector2(area.xMin, area.yMax), 1f / PixelsPerUnit, Size, Size, _built);
            Color32[] px = chunk.Px;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    int gx = cx * Size + x, gy = cy * Size + y;
                    px[y * Size + x] = Ground(WorldOf(gx + 0.5f, gy + 0.5f), gx, gy, y * Size + x);
                }
            }
            if (Features != null)
                Lay(chunk, cx, cy, area);
        }

        /// <summary>One pixel of bare ground, from the map's world.</summary>
        Color32 Ground(Vector2 at, int gx, int gy, int cell)
        {
            if (_land == null)
                return Parchment;
            if (_land.Outside(at))
                return PixelUI.Clear;
            float water = _land.Water(at);
            if (water > 0f)
            {
                Color32 wet = PixelPaint.Mix(WaterShallow, WaterDeep, Mathf.Clamp01(water / 3f));
                // Ripples drawn as short ink dashes on open water.
                return (gx + gy * 3) % 11 == 0 && water > 1f ? PixelPaint.Mix(wet, InkLight, 0.35f) : wet;
            }
            if (_land.Road(at) >= 0)
                return PixelPaint.Mix(ParchmentShade, InkFaint, 0.45f);
            Color32 c = Parchment;
            float grown = Mathf.Clamp01(_land.Growth(at));
            if (grown > 0f)
                c = PixelPaint.Mix(c, Grown, grown * 0.6f);
            float wooded = Mathf.Clamp01(_land.Wooded(at));
            if (wooded > 0f)
                c = PixelPaint.Mix(c, Woods, wooded * 0.7f);
            float rock = Mathf.Clamp01(_land.Rock(at));
            if (rock > 0f)
                c = PixelPaint.Mix(c, Stone, rock * 0.6f);
            float built = Mathf.Clamp01(_builtBlock ? _built[cell] : _land.Built(at));
            if (built > 0f)
                c = PixelPaint.Mix(c, ParchmentShade, built * 0.7f);
            // Height shaded as a faint dither that thickens as the land climbs.
            float high = _land.High(at);
            if (high > 0f && PixelPaint.Hash(gx, gy, 17) < Mathf.Clamp01(high / 40f) * 0.35f)
                c = PixelPaint.Mix(c, InkFaint, 0.35f);
            return c;
        }

        /// <summary>The gathered features that reach into the chunk, laid over its ground.</summary>
        void Lay(PixelPaint chunk, int cx, int cy, Rect area)
        {
            MapFeatures f = Features;
            foreach (MapFeatures.Rise rise in f.Rises)
                if (rise.Bounds.Overlaps(area))
                    Fill(chunk, cx, cy, rise.Outline, ParchmentShade, 0.4f);
            foreach (var (_, mark) in f.Marks)
                if (mark.Area.Overlaps(area))
                    Outline(chunk, cx, cy, new[]
                    {
                        new Vector2(mark.Area.xMin, mark.Area.yMin), new Vector2(mark.Area.xMax, mark.Area.yMin),
                        new Vector2(mark.Area.xMax, mark.Area.yMax), new Vector2(mark.Area.xMin, mark.Area.yMax),
                    }, InkFaint, true);
            foreach (var (_, house) in f.Houses)
            {
                if (!MapFeatures.BoundsOf(house.Outline).Overlaps(area))
                    continue;
                Fill(chunk, cx, cy, house.Outline, RoofColour(house.Roof), 1f);
                Outline(chunk, cx, cy, house.Outline, Ink, true);
            }
            foreach (var (_, wall) in f.Walls)
            {
                if (!MapFeatures.BoundsOf(wall.Line).Overlaps(new Rect(area.x - wall.Thick, area.y - wall.Thick, area.width + wall.Thick * 2f, area.height + wall.Thick * 2f)))
                    continue;
                Thick(chunk, cx, cy, wall.Line, wall.Thick, wall.Roofed ? RoofColour(wall.Roofing) : Stone);
            }
            foreach (var (_, fence) in f.Fences)
                if (MapFeatures.BoundsOf(fence.Line).Overlaps(area))
                    Outline(chunk, cx, cy, fence.Line, fence.Style == MapFeatures.Fencing.Palisade ? Ink : InkLight, false,
                        fence.Style == MapFeatures.Fencing.Posts ? 2 : 1);
            foreach (var (_, tree) in f.Trees)
            {
                if (!new Rect(tree.At.x - tree.Radius, tree.At.y - tree.Radius, tree.Radius * 2f, tree.Radius * 2f).Overlaps(area))
                    continue;
                Disc(chunk, cx, cy, tree.At, tree.Radius, CrownColour(tree.Crown));
            }
            foreach (MapFeatures.Face face in f.Faces.Values)
            {
                if (!face.Bounds.Overlaps(area))
                    continue;
                foreach (Vector2[] foot in face.Feet)
                    Outline(chunk, cx, cy, foot, InkFaint, false);
                foreach (Vector2[] lip in face.Lips)
                    Outline(chunk, cx, cy, lip, Ink, false);
            }
        }

        static Color32 RoofColour(MapFeatures.Roof roof) => roof switch
        {
            MapFeatures.Roof.Thatch => Thatched,
            MapFeatures.Roof.Slate => Slates,
            MapFeatures.Roof.Mossy => Mossed,
            MapFeatures.Roof.Flat => Stone,
            MapFeatures.Roof.Shingles => PixelPaint.Mix(Roofs, InkLight, 0.4f),
            _ => Roofs,
        };

        static Color32 CrownColour(MapFeatures.Crown crown) => crown switch
        {
            MapFeatures.Crown.Fir => new Color32(96, 118, 82, 255),
            MapFeatures.Crown.Autumn => new Color32(190, 140, 70, 255),
            MapFeatures.Crown.Red => new Color32(170, 92, 62, 255),
            MapFeatures.Crown.Pale => new Color32(170, 180, 120, 255),
            MapFeatures.Crown.Olive => new Color32(134, 140, 90, 255),
            MapFeatures.Crown.Bare or MapFeatures.Crown.Sparse => InkFaint,
            _ => new Color32(120, 146, 92, 255),
        };

        /// <summary>A world point as a pixel of the chunk.</summary>
        Vector2 PixelOf(int cx, int cy, Vector2 world) =>
            new Vector2(world.x * PixelsPerUnit - cx * Size, -world.y * PixelsPerUnit - cy * Size);

        /// <summary>Fills a world polygon (even-odd) over the chunk, mixed in by <paramref name="share"/>.</summary>
        void Fill(PixelPaint chunk, int cx, int cy, Vector2[] loop, Color32 c, float share)
        {
            if (loop == null || loop.Length < 3)
                return;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Vector2 at = WorldOf(cx * Size + x + 0.5f, cy * Size + y + 0.5f);
                    if (!Inside(loop, at))
                        continue;
                    int i = y * Size + x;
                    chunk.Px[i] = share >= 1f ? c : PixelPaint.Mix(chunk.Px[i], c, share);
                }
            }
        }

        static bool Inside(Vector2[] loop, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
            {
                Vector2 a = loop[i], b = loop[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>A world line inked over the chunk; every <paramref name="every"/>-th pixel when dotted.</summary>
        void Outline(PixelPaint chunk, int cx, int cy, Vector2[] line, Color32 c, bool closed, int every = 1)
        {
            if (line == null || line.Length < 2)
                return;
            int count = closed ? line.Length : line.Length - 1;
            int step = 0;
            for (int i = 0; i < count; i++)
            {
                Vector2 a = PixelOf(cx, cy, line[i]), b = PixelOf(cx, cy, line[(i + 1) % line.Length]);
                int n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b)));
                for (int k = 0; k <= n; k++, step++)
                {
                    if (step % every != 0)
                        continue;
                    Vector2 at = Vector2.Lerp(a, b, k / (float)n);
                    chunk.Set(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y), c);
                }
            }
        }

        /// <summary>A world line as a band <paramref name="thick"/> wide, edged in ink.</summary>
        void Thick(PixelPaint chunk, int cx, int cy, Vector2[] line, float thick, Color32 c)
        {
            float half = Mathf.Max(0.5f, thick * PixelsPerUnit * 0.5f);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float near = float.MaxValue;
                    for (int i = 0; i + 1 < line.Length; i++)
                        near = Mathf.Min(near, Distance(p, PixelOf(cx, cy, line[i]), PixelOf(cx, cy, line[i + 1])));
                    if (near <= half)
                        chunk.Px[y * Size + x] = near > half - 1f ? Ink : c;
                }
            }
        }

        static float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector2.Distance(p, a + ab * t);
        }

        void Disc(PixelPaint chunk, int cx, int cy, Vector2 world, float radius, Color32 c)
        {
            Vector2 centre = PixelOf(cx, cy, world);
            float r = Mathf.Max(1f, radius * PixelsPerUnit);
            int x0 = Mathf.Max(0, Mathf.FloorToInt(centre.x - r)), x1 = Mathf.Min(Size - 1, Mathf.CeilToInt(centre.x + r));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(centre.y - r)), y1 = Mathf.Min(Size - 1, Mathf.CeilToInt(centre.y + r));
            for (int y = y0; y <= y1; y++)
                for (int x = x0; x <= x1; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centre);
                    if (d <= r)
                        chunk.Px[y * Size + x] = d > r - 1f ? InkLight : c;
                }
        }
    }
}
