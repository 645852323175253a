using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// A page's land at every scale as one continuous zoom: pins at their places, the player arrowed
    /// where they face, and the land beyond what is known fogged over. Opening lifts it into full
    /// view; scrolling steps along the scale's ladder and a pip down the side says which rung you
    /// stand on; dragging passes over, reticle back at centre.
    public sealed class MapView
    {
        /// A region's scales in pixels per world unit, farthest first.
        public static readonly float[] RegionLevels = { 0.45f, 0.7f, 1.1f, 1.7f, 2.6f, 4f };
        private static readonly Color32 Black = new(20, 14, 13, 255);
        private static readonly Color32 Edge = new(27, 18, 17, 255);
        private static readonly bool[] GreatFirst = { true, false };

        public struct QuestRow
        {
            public string Title;
            public string Line;   // the next waypoint along the way
            public int Colour;    // the wax's seed - its banner's own colour
            public bool Tracked;  // this one is the way pinned to the way-card
        }

        /// Where the scrolled-along list's left edge and first row sit on the screen.
        public const int ListX = 12;
        public const int ListY = 44;
        public const int ListW = 138;
        public const int RowH = 13;
        public const int LineH = 10;

        public struct Reading
        {
            public bool Open;
            public Vector2Int Size;
            public Vector2 Player;
            public float Facing;
            public Vector2Int Mouse;
            public float Wheel;       // scroll clicks this frame
            public Vector2 Drag;      // pixels this frame
            public IReadOnlyList<MapPin> Pins;
            public System.Func<Vector2, float> Known; // how known a place is, 0..1
            public string Title;                       // written in a banner at the top
            public IReadOnlyList<QuestRow> Quests;     // the quest list, for a page that holds one
            public int Selected;                       // its row that shows a second line
            public bool Reticle;                       // mark the screen's centre
            public bool Bare;                          // the land, pins and names only - no player, title or list
            public int KnownVersion;                   // bumps when the known answer changes - redraws within the fog
            public System.Func<Rect, bool> KnownIn;    // whether any of a chunk's place is known - skips the fog
            public bool Atlas;                         // the king's map: all of it known, the fog never wanted
            public IReadOnlyList<MapDot> Dots;         // dots at their places - the other players, a bird's eye's view
            public IReadOnlyList<Vector2[]> Edges;     // dashed lines between their places - a vine, a caravan's road
        }

        public float Budget = 6f;   // milliseconds of chunk-baking per frame
        /// The quest list's row under the cursor this frame, or -1 - so a page can turn the cursor
        /// into a pointing hand while it rests on one.
        public int HoverRow => _hoverRow;
        /// Whether the cursor rests on the quest list's panel.
        public bool OverList(Vector2Int mouse) => _r.Quests != null && _r.Quests.Count > 0
            && mouse.x >= ListX && mouse.x < ListX + ListW && mouse.y >= ListY && mouse.y < ListY + ListHeight;
        private int _hoverRow = -1;

        /// <summary>
        /// Whichever is smaller: the room down to 40 pixels above the screen's foot, or the
        /// content. The content is a 20-pixel header, the rows, one second line and 6 spare; three
        /// quests need 75.
        /// </summary>
        private int ListHeight => _r.Quests != null
            ? Mathf.Min(_r.Size.y - ListY - 40, 20 + _r.Quests.Count * RowH + LineH + 6) : 0;

        public bool Hovering(out MapPin pin) { pin = _hover; return _hovering; }

        /// Fly to a place - the quest list's answer to a click.
        public void CentreOn(Vector2 at) { _gliding = true; _glideTo = at; _anchored = false; }

        private readonly System.Diagnostics.Stopwatch _clock = new();
        private HudArt.Spring _open = new(0f);
        /// Set to lift on from the place the player chose to look, rather than wherever they already are - true for a frame only.
        public Vector2? OpensOver;
        private bool _wasOpen;
        private MapPin _hover;
        private bool _hovering;
        private Reading _r;

        // Every level's scale - farther first - with its ink, the detail it shows, how far beyond the
        // screen its chunks are kept, and its fogged copies of them; and the detail's fade, by tier.
        private readonly float[] _levels;
        private readonly MapInk[] _inks;
        private readonly int[] _detailAt;
        private readonly float[] _shown = new float[3];
        private readonly float[] _stretch;
        private readonly List<long> _fogGone = new();
        private readonly System.Diagnostics.Stopwatch _fogClock = new();
        private readonly Dictionary<long, Fogged>[] _fog;
        private int _fogMade;

        private const float Opening = 0.82f;
        private const float Band = 52f;
        private const float FogBudget = 2f;
        private int _level = 2;
        private HudArt.Spring _scroll;
        private HudArt.Spring _zoom;
        private Vector2 _centre;
        private bool _gliding;
        private Vector2 _glideTo;
        private bool _anchored;
        private Vector2 _anchorWorld;
        private Vector2 _anchorScreen;

        public MapView(IMapWorld land, Rect bounds, float[] levels = null,
            MapFeatures features = null, float[] farther = null)
        {
            _land = bounds;
            levels ??= RegionLevels;
            farther ??= System.Array.Empty<float>();
            _levels = new float[farther.Length + levels.Length];
            farther.CopyTo(_levels, 0);
            levels.CopyTo(_levels, farther.Length);
            _detailAt = new int[_levels.Length];
            _inks = new MapInk[_levels.Length];
            _fog = new Dictionary<long, Fogged>[_levels.Length];
            _stretch = new float[_levels.Length];
            for (var i = 0; i < _levels.Length; i++)
            {
                var ownIndex = i - farther.Length;
                // Levels added in front always get detail 0. The level's own levels split into
                // three tiers by position: with six levels, indices 0-1 give 0, 2-3 give 1 and 4-5
                // give 2.
                _detailAt[i] = ownIndex < 0 ? 0 : Mathf.Clamp(Mathf.FloorToInt(ownIndex * 3f / levels.Length), 0, 2);
                // How much a level's chunks must reach past the screen. It is at least 1/Opening
                // (about 1.22) for the zoomed-out opening, or the step up from the previous level
                // if larger, such as 0.7 / 0.45 = 1.56.
                _stretch[i] = Mathf.Max(1f / Opening, i > 0 ? _levels[i] / _levels[i - 1] : 1f);
                // Each level's detail is asked at the stroke width its own scale is inked at.
                var sample = Widths(levels, _levels[i]);
                _inks[i] = new MapInk(land is IMapLevels lod ? lod.At(_detailAt[i], sample) : land, _levels[i])
                    { Features = features };
                _fog[i] = new Dictionary<long, Fogged>();
            }
            // Starts on the middle of the level's own levels. With the six region levels and none
            // farther, that is index 3 (1.7).
            _level = farther.Length + levels.Length / 2;
            // The zoom springs in log2 of the scale, so every rung is an even step however far
            // apart the scales are.
            _zoom = new HudArt.Spring(Mathf.Log(_levels[_level], 2f));
            _shown[0] = _shown[1] = 1f;
        }

        /// <summary>
        /// Stays true while the map is closing, until it has faded out.
        /// </summary>
        public bool Showing => _open.Value > 0.01f || _r.Open;
        /// <summary>
        /// Opaque from an opening of 0.4, the same point where Paint's opening dither finishes.
        /// </summary>
        public bool Covers => _r.Open && Mathf.Clamp01(_open.Value) * 2.5f >= 1f; // opaque - parchment fills the frame

        /// Pixels per world unit right now - the opener's map zooms in as it opens, while the drawing
        /// stays full size the whole way.
        public float PixelsPerUnit => Mathf.Pow(2f, _zoom.Value)
            * Mathf.Lerp(Opening, 1f, Mathf.Clamp01(_open.Value));

        /// The relative stroke width a scale is inked at - whole up to the third of the levels,
        /// finer as the scale nears.
        public static float Widths(float[] levels, float ppu) =>
            Mathf.Min(1f, Mathf.Pow(levels[Mathf.Min(2, levels.Length - 1)] / ppu, 0.85f));
        public bool AtNearest => _level >= _levels.Length - 1;
        public int Level { get => _level; set
        {
            // Setting the level jumps there, with no zoom and no anchor.
            _level = Mathf.Clamp(value, 0, _levels.Length - 1);
            _zoom = new HudArt.Spring(Mathf.Log(_levels[_level], 2f));
            // Set at once, not faded through.
            for (var i = 0; i < _shown.Length; i++) _shown[i] = i <= _detailAt[_level] ? 1f : 0f;
        } }

        /// How far the land runs - the centre is kept within it.
        private Rect _land;
        public Rect Bounds { get => _land; set => _land = value; }

        /// Forget everything drawn - every level's chunks and fog.
        public void Clear()
        {
            foreach (var ink in _inks) ink.Clear();
            foreach (var fog in _fog) fog.Clear();
        }

        /// A ready-made ink, lent to the level of the same scale.
        public MapInk Twin
        {
            set
            {
                for (var i = 0; i < _inks.Length; i++)
                    _inks[i].Twin = value != null && Mathf.Approximately(_levels[i], value.PixelsPerUnit) ? value : null;
            }
        }

        public MapFeatures Features
        {
            set { foreach (var ink in _inks) ink.Features = value; }
        }

        /// Forget the chunks its old ground covered, at every sampled level.
        public void Forget(List<Rect> world)
        {
            foreach (var ink in _inks) ink.Forget(world, 8f);
        }

        public Vector2 ScreenOf(Vector2 world)
        {
            var ppu = PixelsPerUnit;
            return new Vector2(_r.Size.x * 0.5f + (world.x - _centre.x) * ppu,
                               _r.Size.y * 0.5f - (world.y - _centre.y) * ppu);
        }

        public Vector2 WorldOf(Vector2 screen)
        {
            var ppu = PixelsPerUnit;
            return new Vector2(_centre.x + (screen.x - _r.Size.x * 0.5f) / ppu,
                               _centre.y - (screen.y - _r.Size.y * 0.5f) / ppu);
        }

        public void Step(float dt, in Reading r)
        {
            if (r.Open && !_wasOpen)
            {
                // Opening recentres, either on the chosen place or on the player. OpensOver is
                // used up here.
                _centre = OpensOver ?? r.Player; OpensOver = null; _gliding = false; _anchored = false;
            }
            _wasOpen = r.Open;
            _r = r;
            // Shown by whether a place is known - one test and one version, the same for every level.
            var known = r.Atlas ? null : r.KnownIn;
            // Without a test, the version is pinned to int.MinValue.
            foreach (var ink in _inks) { ink.Shows = known; ink.ShowsVersion = known != null ? r.KnownVersion : int.MinValue; }
            _open.Step(r.Open ? 1f : 0f, dt, 2.2f, 0.9f);
            // Closed and faded out, nothing below runs: no zoom, no list and no chunk work.
            if (!r.Open && _open.Value < 0.01f) return;

            // The wheel steps one level - up seeing more, down nearer - anchored on the cursor, since
            // the scales share an origin by construction and what was under the mouse stays under it.
            if (Mathf.Abs(r.Wheel) > 0.01f)
            {
                // One level per frame however many clicks arrive. A positive wheel moves to the
                // next index, which is the larger scale.
                var next = Mathf.Clamp(_level + (r.Wheel > 0 ? 1 : -1), 0, _levels.Length - 1);
                if (next != _level)
                {
                    // The anchor is taken at the scale still showing, before the level changes.
                    _anchorWorld = WorldOf(r.Mouse);
                    _anchorScreen = r.Mouse;
                    _anchored = true;
                    _level = next;
                }
            }
            var target = Mathf.Log(_levels[_level], 2f);
            _zoom.Step(target, dt, 2.6f, 1f);
            // Snaps to the exact target once settled. The exact-scale copy in Paint and the
            // anchor's release below both test for equality.
            if (Mathf.Abs(_zoom.Value - target) < 0.003f && Mathf.Abs(_zoom.Speed) < 0.01f)
            { _zoom.Value = target; _zoom.Speed = 0f; }

            // Screen y grows downward and world y upward, hence the flipped drag.
            if (r.Drag.sqrMagnitude > 0f) { _anchored = false; _gliding = false; _centre -= new Vector2(r.Drag.x, -r.Drag.y) / PixelsPerUnit; }
            else if (_anchored)
            {
                var ppu = PixelsPerUnit;
                // Solves for the centre that keeps the anchored world point under the anchored
                // screen pixel at this frame's scale.
                _centre = _anchorWorld - new Vector2(_anchorScreen.x - r.Size.x * 0.5f,
                    -(_anchorScreen.y - r.Size.y * 0.5f)) / ppu;
                if (_zoom.Value == target) _anchored = false;
            }
            // A glide waits while an anchored zoom is still holding the cursor's point.
            if (_gliding && !_anchored)
            {
                // Frame-rate independent easing: at 60 fps each frame closes 1 - e^(-0.15), about
                // 14%, of the gap.
                _centre = Vector2.Lerp(_centre, _glideTo, 1f - Mathf.Exp(-9f * dt));
                // Within 0.1 world units.
                if ((_centre - _glideTo).sqrMagnitude < 0.01f) _gliding = false;
            }
            // The centre stays within the land's bounds whatever moved it.
            _centre.x = Mathf.Clamp(_centre.x, _land.xMin, _land.xMax);
            _centre.y = Mathf.Clamp(_centre.y, _land.yMin, _land.yMax);
            for (var i = 0; i < _shown.Length; i++)
                _shown[i] = Mathf.MoveTowards(_shown[i], i <= _detailAt[_level] ? 1f : 0f, dt * 2.5f);

            // The list, scrolled by one spring: clamped to its top, and to the selected row's second
            // line - the way's next rung - when that would be off-screen, so both read together.
            if (_r.Quests != null && _r.Quests.Count > 0)
            {
                // The panel's height less its 20-pixel header and 4 at the foot, matching
                // QuestList.
                var visible = ListHeight - 20 - 4;
                // A negative selection scrolls as if the first row were selected.
                var top = Mathf.Max(0, _r.Selected) * RowH;
                var bottom = top + RowH + LineH;
                var want = _scroll.Value;
                // With RowH 13 and 40 pixels visible, selecting row 3 gives top 39 and bottom 62,
                // so the list wants a scroll of 22.
                if (top < want) want = top; else if (bottom > want + visible) want = bottom - visible;
                // Never scrolls above the top. Nothing here clamps the bottom.
                _scroll.Step(Mathf.Max(0f, want), dt, 3.5f, 1f);
            }

            _clock.Restart();
            // The farthest first - what every gap falls back on - then the current scale and the
            // levels below and above it.
            for (var k = 0; k < 4; k++)
            {
                // Order matters because every ink shares one clock, so later levels get what
                // budget is left. Near the ends of the ladder, some indices fall out of range and
                // are skipped.
                var li = k switch { 0 => 0, 1 => _level, 2 => _level - 1, _ => _level + 1 };
                if (li < 0 || li >= _inks.Length) continue;
                // Chunks kept around the centre: half the larger screen side, stretched, in
                // 48-pixel chunks, plus two. At 640x360 with a stretch of 1.56, that is ceil(320 *
                // 1.56 / 48) + 2 = 13, and Most becomes 27 * 27 * 3 / 2 = 1093.
                var stretch = Mathf.CeilToInt(Mathf.Max(r.Size.x, r.Size.y) * 0.5f * _stretch[li]
                    / 48f) + 2;
                _inks[li].KeepWithin = stretch;
                _inks[li].Most = (2 * stretch + 1) * (2 * stretch + 1) * 3 / 2;
                _inks[li].Focus = _centre;
                _inks[li].Work(_clock, Core.Detail.Light ? Budget * 0.5f : Budget);
            }
            // Fog whose chunk the ink has forgotten goes with it.
            for (var i = 0; i < _inks.Length; i++)
            {
                var fog = _fog[i];
                // Swept only once the fog outnumbers the ink's chunks by more than 32, so the scan
                // isn't paid every frame.
                if (fog.Count <= _inks[i].Count + 32) continue;
                _fogGone.Clear();
                foreach (var kv in fog)
                    if (_inks[i].Drawn((int)(kv.Key >> 32), (int)kv.Key) == null) _fogGone.Add(kv.Key);
                foreach (var key in _fogGone) fog.Remove(key);
            }
        }


        // --- Drawing the screenful --------------------------------------------------------------

        // The last screenful of land, and what it was drawn from - kept so an unchanged view is
        // copied rather than sampled again.
        private bool _fogBehind;
        private PixelPaint _paint;
        private float[] _edgeDepth;
        private float[] _strokeFrom;
        private float[] _hatch;
        private int[] _hatched = new int[0];
        private int _hatchedCount;
        private int _hatchW;
        private int _hatchH;
        private float _hatchOpen = -1f;
        private Color32[] _landPx;
        private Vector2 _landCentre;
        private float _landPpu;
        private float _landOpen;
        private float _landAt;
        private int _landW;
        private int _landH;
        private int _landInks = -1;
        private int _landKnown = -1;
        private Color32[] _row = new Color32[0];
        private PixelPaint _rows;
        private readonly List<RectInt> _taken = new();
        private readonly HashSet<string> _written = new();
        private readonly Vector2Int[] _tries = new Vector2Int[4];

        private static readonly Dictionary<(string, PixelFace), Vector2Int> Sizes = new();
        private static int _sizesIn = -1;
        private static readonly Dictionary<(string, int), string> Fitted = new();
        private static int _fittedIn = -1;

        private sealed class Fogged
        {
            public PixelPaint From;
            public PixelPaint Px;
            public int Known;
        }

        /// A level's chunk as shown - the ink's own where there is nothing to fog, else its fogged
        /// copy, made afresh only while this frame's fog budget lasts.
        private PixelPaint Chunk(int level, int cx, int cy)
        {
            var ink = _inks[level];
            var drawn = ink.ChunkAt(cx, cy);
            // Without a known test, or on a blank chunk, the ink's own pixels are shown unfogged.
            if (drawn == null || _r.Known == null || ink.Blank(cx, cy)) return drawn;
            // Packs the chunk's column into the high half and its row into the low. The row goes
            // through uint so a negative row doesn't sign-extend over the column. The key is
            // unpacked the same way when stale fog is swept in Step.
            var key = (long)cx << 32 ^ (uint)cy;
            var fog = _fog[level];
            // A fogged copy is good only for the exact chunk object it was made from and the
            // current known version.
            if (fog.TryGetValue(key, out var fogged) && ReferenceEquals(fogged.From, drawn) && fogged.Known == _r.KnownVersion)
                return fogged.Px;
            // Out of fog time this frame. The stale copy, or null, is returned, and the flag stops
            // the next frame reusing this bake as unchanged.
            if (_fogClock.Elapsed.TotalMilliseconds > (Core.Detail.Light ? FogBudget * 0.5f : FogBudget))
            {
                _fogBehind = true;
                return fogged?.Px;
            }
            if (fogged == null) fog[key] = fogged = new Fogged { Px = new PixelPaint(48, 48) };
            Fog(drawn, fogged.Px.Px, cx, cy, ink.PixelsPerUnit);
            fogged.From = drawn;
            fogged.Known = _r.KnownVersion;
            _fogMade++;
            return fogged.Px;
        }

        /// A chunk's pixels with the unknown dithered away by how little each place is known.
        private void Fog(PixelPaint chunk, Color32[] into, int cx, int cy, float ppu)
        {
            const int size = 48;
            var known = _r.Known;
            var atlas = _r.Atlas;
            for (var y = 0; y < size; y++)
            {
                var py = cy * size + y;
                // World y is negated, since chunk rows grow downward.
                var wy = -(py + 0.5f) / ppu;
                for (var x = 0; x < size; x++)
                {
                    var px = cx * size + x;
                    var i = y * size + x;
                    var c = chunk.Px[i];
                    // The fraction known sets how many pixels of the ordered dither survive.
                    // Transparent pixels are never fogged. On an atlas, the chunk's own colour is
                    // handed to Unknown in place of clear.
                    if (c.a != 0 && known(new Vector2((px + 0.5f) / ppu, wy)) * 16f <= HudArt.Bayer(px, py) + 0.5f)
                        c = MapInk.Unknown(px, py, atlas ? c : PixelUI.Clear);
                    into[i] = c;
                }
            }
        }

        /// <summary>
        /// Division that rounds toward negative infinity, which chunk indices left of or above the
        /// origin need. With size 48: -1 gives -1, -48 gives -1, -49 gives -2, where plain division
        /// would give 0, -1 and -1.
        /// </summary>
        private static int FloorDiv(int a, int b) => a < 0 ? (a - b + 1) / b : a / b;

        /// One screen row sampled from a level at any scale; true if a chunk was missing.
        private bool SampleRow(int level, int y, int w, int h, float ppu, Color32[] into, int at, bool onlyClear)
        {
            var lppu = _inks[level].PixelsPerUnit;
            const int size = 48;
            // The screen row's centre is mapped to the level's pixel row at its own scale.
            var py = Mathf.FloorToInt(-(_centre.y - (y + 0.5f - h * 0.5f) / ppu) * lppu);
            var cy = FloorDiv(py, size);
            var row = py - cy * size;
            // The first screen pixel's centre in level pixels. Each screen pixel then steps lppu /
            // ppu level pixels.
            var x0 = (_centre.x + (0.5f - w * 0.5f) / ppu) * lppu;
            var step = lppu / ppu;
            var lastCx = int.MinValue;
            PixelPaint chunk = null;
            var missing = false;
            for (var x = 0; x < w; x++)
            {
                // In fallback mode, pixels already filled are left alone, so only the gaps take
                // the farther level.
                if (onlyClear && into[at + x].a != 0) continue;
                var px = Mathf.FloorToInt(x0 + x * step);
                var cx = FloorDiv(px, size);
                // A chunk is looked up once each time the sample crosses into a new chunk, not
                // once per pixel.
                if (cx != lastCx)
                {
                    lastCx = cx;
                    chunk = Chunk(level, cx, cy);
                }
                if (chunk != null) into[at + x] = chunk.Px[row * size + px - cx * size];
                else
                {
                    // A missing chunk leaves transparent pixels for Fallback to find.
                    into[at + x] = default;
                    missing = true;
                }
            }
            return missing;
        }

        /// Gaps filled from the levels farther out, and what none of them has filled with parchment.
        private void Fallback(PixelPaint p, int level, int w, int h, float ppu)
        {
            for (var y = 0; y < h; y++)
            {
                var at = y * w;
                var gap = false;
                for (var x = 0; x < w && !gap; x++) gap = p.Px[at + x].a == 0;
                // Walks to ever farther levels while this row still met a missing chunk.
                for (var l = level - 1; l >= 0 && gap; l--) gap = SampleRow(l, y, w, h, ppu, p.Px, at, true);
                if (!gap) continue;
                for (var x = 0; x < w; x++)
                    if (p.Px[at + x].a == 0) p.Px[at + x] = MapInk.Parchment;
            }
        }

        private bool Unseen(Vector2 at) => !_r.Atlas && _r.Known != null && _r.Known(at) < 0.5f;

        /// The land at exactly a level's own scale - whole runs copied from its chunks; true if a
        /// chunk was missing.
        private bool LandExact(PixelPaint p, int level, int w, int h)
        {
            var ppu = _inks[level].PixelsPerUnit;
            const int size = 48;
            // The level's pixel grid aligned to the screen, rounded at half pixels, so every row
            // is a straight copy.
            var left = Mathf.FloorToInt(_centre.x * ppu + 0.5f - w * 0.5f);
            var top = Mathf.FloorToInt(-_centre.y * ppu + 0.5f - h * 0.5f);
            var missing = false;
            for (var y = 0; y < h; y++)
            {
                var py = top + y;
                var cy = FloorDiv(py, size);
                var row = py - cy * size;
                var x = 0;
                while (x < w)
                {
                    var px = left + x;
                    var cx = FloorDiv(px, size);
                    var col = px - cx * size;
                    // Each run ends at the chunk's right edge or the screen's, whichever comes
                    // first.
                    var run = Mathf.Min(w - x, size - col);
                    var chunk = Chunk(level, cx, cy);
                    if (chunk != null) System.Array.Copy(chunk.Px, row * size + col, p.Px, y * w + x, run);
                    else
                    {
                        System.Array.Clear(p.Px, y * w + x, run);
                        missing = true;
                    }
                    x += run;
                }
            }
            return missing;
        }

        /// The edge hatching for a screen size and opening - its depths kept per size, its weights
        /// per opening, and the list of pixels it touches at all.
        private void Hatches(int w, int h, float open)
        {
            // Depths and stroke thresholds depend only on size, so they are rebuilt only on a
            // resize. The weights are then forced to rebuild.
            if (_edgeDepth == null || _hatchW != w || _hatchH != h)
            {
                _edgeDepth = new float[w * h];
                _strokeFrom = new float[w * h];
                _hatch = new float[w * h];
                _hatched = new int[w * h];
                for (var y = 0; y < h; y++)
                    for (var x = 0; x < w; x++)
                    {
                        _edgeDepth[y * w + x] = EdgeDepth(x, y, w, h);
                        _strokeFrom[y * w + x] = StrokeFrom(x, y);
                    }
                _hatchW = w;
                _hatchH = h;
                _hatchOpen = -1f;
            }
            // Once the opening settles, its value repeats exactly and the weights are kept.
            if (_hatchOpen == open) return;
            _hatchedCount = 0;
            for (var i = 0; i < _hatch.Length; i++)
            {
                var k = HatchAt(_edgeDepth[i], w, h, open);
                _hatch[i] = k;
                // Only pixels with any weight are listed, so the per-frame pass skips the
                // untouched middle.
                if (k > 0f) _hatched[_hatchedCount++] = i;
            }
            _hatchOpen = open;
        }

        /// The whole screenful: the land, names and pins, the hatched edge, then the player, the
        /// page's banner, pips and list - dithered in as the map opens.
        public PixelPaint Paint()
        {
            var w = _r.Size.x;
            var h = _r.Size.y;
            if (_paint == null || _paint.W != Mathf.Max(1, w) || _paint.H != Mathf.Max(1, h)) _paint = new PixelPaint(w, h);
            var p = _paint;
            var open = Mathf.Clamp01(_open.Value);
            // Fully closed: transparent.
            if (open <= 0.005f && !_r.Open)
            {
                System.Array.Clear(p.Px, 0, p.Px.Length);
                return p;
            }
            var ppu = PixelsPerUnit;
            Between(ppu, out var lo, out var hi, out var blend);
            Hatches(w, h, open);
            var hatch = _hatch;
            _fogClock.Restart();
            var fogBefore = _fogMade;
            // The total changes whenever any ink's version changes or fog is made.
            var inks = _fogMade;
            foreach (var ink in _inks) inks += ink.Version;
            // The last bake is reused only when nothing that shapes it has moved. While only
            // chunks are arriving, the ink count is ignored for 0.1 s after a bake, so rebakes run
            // at most about ten times a second.
            var same = _landPx != null && _landPx.Length == p.Px.Length && _landW == w && _landH == h
                && _landCentre == _centre && _landPpu == ppu && _landOpen == open
                && (_r.Known == null || _landKnown == _r.KnownVersion) && !_fogBehind
                && (_landInks == inks || Time.unscaledTime - _landAt < 0.1f);
            // Exact only on one level within 0.1% of its scale. Whole runs are then copied, not
            // sampled.
            var exact = lo == hi && Mathf.Abs(ppu - _levels[lo]) <= _levels[lo] * 0.001f;
            if (same) System.Array.Copy(_landPx, p.Px, p.Px.Length);
            else
            {
                _fogBehind = false;
                bool missing;
                if (exact) missing = LandExact(p, lo, w, h);
                else
                {
                    if (_row.Length < w) _row = new Color32[w];
                    missing = false;
                    for (var y = 0; y < h; y++)
                    {
                        var at = y * w;
                        missing |= SampleRow(lo, y, w, h, ppu, p.Px, at, false);
                        if (hi == lo || blend <= 0f) continue;
                        SampleRow(hi, y, w, h, ppu, _row, 0, false);
                        for (var x = 0; x < w; x++)
                            if (blend * 16f > HudArt.Bayer(x, y) + 0.5f && _row[x].a != 0) p.Px[at + x] = _row[x];
                    }
                }
                if (missing) Fallback(p, lo, w, h, exact ? _levels[lo] : ppu);
                if (_landPx == null || _landPx.Length != p.Px.Length) _landPx = new Color32[p.Px.Length];
                System.Array.Copy(p.Px, _landPx, p.Px.Length);
                _landAt = Time.unscaledTime;
                _landW = w;
                _landH = h;
                _landCentre = _centre;
                _landPpu = ppu;
                _landOpen = open;
                // Adds the fog made during this bake, so the next frame's sum doesn't count this
                // bake's own fogging as a change.
                _landInks = inks + _fogMade - fogBefore;
                _landKnown = _r.KnownVersion;
            }

            string label = null;
            int labelX = 0, labelY = 0;
            var taken = _taken;
            taken.Clear();
            _hovering = false;
            if (_r.Pins != null)
            {
                foreach (var pin in _r.Pins)
                {
                    // Words, seals and waypoints are drawn elsewhere. Pins on unseen land are
                    // never drawn.
                    if (pin.Words || pin.Seal >= 0 || pin.Waypoint || Unseen(pin.At)) continue;
                    var shown = Shown(in pin);
                    if (shown <= 0f) continue;
                    // Partly faded pins come in one by one, each at a threshold seeded by its
                    // position, so a pin doesn't flicker between frames.
                    if (shown < 1f && shown * 16f <= PixelPaint.Hash((int)pin.At.x, (int)pin.At.y, 61) * 16f) continue;
                    if (Bare(in pin)) continue;
                    var at = ScreenOf(pin.At);
                    var size = MapGlyphs.SizeOf(in pin);
                    var x = Mathf.RoundToInt(at.x) - size.x / 2;
                    var y = Mathf.RoundToInt(at.y) - size.y / 2;
                    if (x > w || y > h || x + size.x < 0 || y + size.y < 0) continue;
                    MapGlyphs.Put(p, in pin, x, y);
                    // Hovered within 2 pixels of its mark.
                    if (!string.IsNullOrEmpty(pin.Name) && _r.Mouse.x >= x - 2 && _r.Mouse.x <= x + size.x + 2
                        && _r.Mouse.y >= y - 2 && _r.Mouse.y <= y + size.y + 2)
                    {
                        _hover = pin;
                        _hovering = true;
                        label = pin.Name;
                        labelX = x + size.x / 2;
                        labelY = y + size.y + 3;
                    }
                    // Only named marks reserve room, so names may be written over unnamed ones.
                    if (!string.IsNullOrEmpty(pin.Name)) taken.Add(new RectInt(x, y, size.x, size.y));
                }
                var written = Names(p, taken);
                // No hover label for a name already on the map.
                if (label != null && written.Contains(label)) label = null;
            }

            var px = p.Px;
            var strokeFrom = _strokeFrom;
            var hatched = _hatched;
            for (var n = 0; n < _hatchedCount; n++)
            {
                var i = hatched[n];
                var k = hatch[i];
                // Black at full weight, pen strokes where the weight passes the pixel's threshold,
                // and dimming past 0.55.
                if (k >= 1f) px[i] = Black;
                else if (k > strokeFrom[i]) px[i] = Edge;
                else if (k > 0.55f) px[i] = Darker(px[i], k);
            }
            // A bare map returns here, before the overlays and the opening dither below.
            if (_r.Bare) return p;

            // Dots and routes beyond this margin are left out, while the player, seals and
            // waypoints are held to it at the rim.
            const float inset = 31.2f;
            if (_r.Edges != null)
                foreach (var edge in _r.Edges)
                    MapEdge.Dash(p, edge, ScreenOf, s => s.x >= inset && s.y >= inset && s.x <= w - inset && s.y <= h - inset);
            if (_r.Dots != null)
                foreach (var dot in _r.Dots)
                {
                    var at = ScreenOf(dot.At);
                    if (at.x >= inset && at.y >= inset && at.x <= w - inset && at.y <= h - inset)
                        MapDot.Draw(p, Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y), in dot, true);
                }
            var player = ScreenOf(_r.Player);
            Minimap.Arrow(p, Mathf.RoundToInt(Mathf.Clamp(player.x, inset, w - inset)),
                Mathf.RoundToInt(Mathf.Clamp(player.y, inset, h - inset)), _r.Facing);
            if (_r.Pins != null)
            {
                foreach (var pin in _r.Pins)
                {
                    if (pin.Seal < 0 && !pin.Waypoint) continue;
                    var at = ScreenOf(pin.At);
                    var x = Mathf.RoundToInt(Mathf.Clamp(at.x, inset, w - inset));
                    var y = Mathf.RoundToInt(Mathf.Clamp(at.y, inset, h - inset));
                    if (pin.Waypoint) MapGlyphs.Cross(p, x, y);
                    else QuestTab.Wax(p, x, y, 4f, pin.Seal, pin.Seal * 5 + 1);
                    // Within about 5.5 pixels (the square root of 30).
                    if (new Vector2(_r.Mouse.x - x, _r.Mouse.y - y).sqrMagnitude < 30f)
                    {
                        _hover = pin;
                        _hovering = true;
                        label = pin.Name;
                        labelX = x;
                        labelY = y + 6;
                    }
                }
            }
            if (_r.Reticle) Reticle(p, w / 2, h / 2);
            Title(p, open);
            Pips(p, open);
            QuestList(p, open);
            if (!string.IsNullOrEmpty(label)) Minimap.Label(p, label, labelX, labelY);

            // Full at an opening of 0.4, matching Covers.
            var fade = Mathf.Clamp01(open * 2.5f);
            if (fade < 1f)
                for (var y = 0; y < h; y++)
                    for (var x = 0; x < w; x++)
                        if (fade * 16f <= HudArt.Bayer(x, y) + 0.5f) p.Px[y * w + x] = PixelUI.Clear;
            return p;
        }

        /// A footprint drawn as land, not as a mark, at the finest detail.
        private bool Bare(in MapPin pin) => pin.Footprint && _detailAt[_level] >= 2;

        private float Shown(in MapPin pin)
        {
            var shown = _shown[Mathf.Clamp(pin.Detail, 0, _shown.Length - 1)];
            // A pin with HideFrom fades out as that finer tier fades in.
            if (pin.HideFrom > 0) shown *= 1f - _shown[Mathf.Clamp(pin.HideFrom, 0, _shown.Length - 1)];
            return shown;
        }

        /// The two levels a scale lies between, and how far along from the first.
        private void Between(float ppu, out int lo, out int hi, out float f)
        {
            lo = 0;
            hi = 0;
            f = 0f;
            // At or below the farthest scale: that level alone, with no blend.
            if (ppu <= _levels[0]) return;
            for (var i = 0; i + 1 < _levels.Length; i++)
            {
                if (ppu > _levels[i + 1]) continue;
                lo = i;
                hi = i + 1;
                // The fraction is measured in log space. A scale of 0.9 between 0.7 and 1.1 gives
                // log2(1.286) / log2(1.571), about 0.56.
                f = Mathf.Log(ppu / _levels[i], 2f) / Mathf.Log(_levels[i + 1] / _levels[i], 2f);
                return;
            }
            // Past the nearest scale: that level alone.
            lo = hi = _levels.Length - 1;
        }

        /// The land's own words, then place names - the great first - each beside its mark where it
        /// has room; the names written.
        private HashSet<string> Names(PixelPaint p, List<RectInt> taken)
        {
            var detail = _detailAt[_level];
            var written = _written;
            written.Clear();
            foreach (var pin in _r.Pins)
            {
                if (!pin.Words || Shown(in pin) < 0.5f) continue;
                var at = ScreenOf(pin.At);
                var size = Measured(pin.Name, PixelArt.Script);
                var box = new RectInt(Mathf.RoundToInt(at.x) - size.x / 2 - 1, Mathf.RoundToInt(at.y) - 7, size.x + 2, size.y + 2);
                // Land words take no alternative place. One that would overlap anything is
                // dropped.
                if (Overlaps(taken, box, null)) continue;
                MapChart.Haloed(p, pin.Name, PixelArt.Script, box.x + 1, box.y + 1, MapInk.InkLight);
                taken.Add(box);
            }
            foreach (var great in GreatFirst)
            {
                // Lesser names only from detail 1. Great names come first, so leaving here skips
                // only the lesser.
                if (!great && detail < 1) break;
                foreach (var pin in _r.Pins)
                {
                    if (pin.Great != great || pin.Words || pin.Seal >= 0 || pin.Waypoint || string.IsNullOrEmpty(pin.Name)
                        || Shown(in pin) < 0.5f || Unseen(pin.At)) continue;
                    var at = ScreenOf(pin.At);
                    var centre = new Vector2Int(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y));
                    // The margin lets names whose mark is just off screen still reach in.
                    if (centre.x < -60 || centre.y < -20 || centre.x > p.W + 60 || centre.y > p.H + 20) continue;
                    var mark = Bare(in pin) ? Vector2Int.zero : MapGlyphs.SizeOf(in pin);
                    var face = great ? PixelArt.Caps : PixelArt.Body;
                    var size = Measured(pin.Name, face);
                    var lift = great ? 7 : 4;
                    var tries = _tries;
                    // Tried to the right, then left, below and above the mark.
                    tries[0] = new Vector2Int(centre.x + mark.x / 2 + 3, centre.y - lift);
                    tries[1] = new Vector2Int(centre.x - mark.x / 2 - 4 - size.x, centre.y - lift);
                    tries[2] = new Vector2Int(centre.x - size.x / 2, centre.y + mark.y / 2 + 2);
                    tries[3] = new Vector2Int(centre.x - size.x / 2, centre.y - mark.y / 2 - size.y - 2);
                    // The pin's own mark doesn't block its own name.
                    var own = new RectInt(centre.x - mark.x / 2, centre.y - mark.y / 2, mark.x, mark.y);
                    foreach (var spot in tries)
                    {
                        var box = new RectInt(spot.x - 1, spot.y - 1, size.x + 2, size.y + 2);
                        if (Overlaps(taken, box, own)) continue;
                        MapChart.Haloed(p, pin.Name, face, spot.x, spot.y, great ? MapInk.Ink : MapInk.InkLight);
                        taken.Add(box);
                        written.Add(pin.Name);
                        break;
                    }
                }
            }
            return written;
        }

        private static Vector2Int Measured(string text, PixelFace face)
        {
            // Cleared when the language changes or past 512 entries, so the cache can't grow
            // without end.
            if (_sizesIn != Core.Loc.Version || Sizes.Count > 512)
            {
                Sizes.Clear();
                _sizesIn = Core.Loc.Version;
            }
            if (!Sizes.TryGetValue((text, face), out var size))
                Sizes[(text, face)] = size = PixelText.Measure(text, face, 0);
            return size;
        }

        private static bool Overlaps(List<RectInt> taken, RectInt box, RectInt? own)
        {
            for (var i = 0; i < taken.Count; i++)
            {
                if (!taken[i].Overlaps(box)) continue;
                if (own.HasValue && taken[i].Equals(own.Value)) continue;
                return true;
            }
            return false;
        }

        internal static float Hatch(int x, int y, int w, int h, float open) => HatchAt(EdgeDepth(x, y, w, h), w, h, open);

        /// How deep a pixel lies from the frame's edge, rounded at the corners and wavered.
        private static float EdgeDepth(int x, int y, int w, int h)
        {
            var dx = Mathf.Max(Mathf.Min(x + 0.5f, w - x - 0.5f), 0.5f);
            var dy = Mathf.Max(Mathf.Min(y + 0.5f, h - y - 0.5f), 0.5f);
            // Rounds the corners: where dx equals dy, the depth is dx / 1.41. Far from a corner,
            // it is near the nearer edge's distance. The sines add a waver of up to 5 pixels
            // either way.
            return 1f / Mathf.Sqrt(1f / (dx * dx) + 1f / (dy * dy))
                + (Mathf.Sin(x * 0.071f + y * 0.023f) * 3f + Mathf.Sin(y * 0.13f - x * 0.05f) * 2f);
        }

        /// The hatching's weight at a depth - a band at the edge, wider while the map opens.
        private static float HatchAt(float d, int w, int h, float open)
        {
            // At an opening of 1, the band is 52 pixels. Closed, on a 640-wide screen, it is 52 +
            // 384 = 436.
            var band = Band + (1f - open) * Mathf.Max(w, h) * 0.6f;
            // The weight peaks at 1.18, so roughly the outer 15% of the band (about 8 pixels at
            // 52) is solid black.
            return Mathf.Clamp01(1f - d / band) * (1f + 0.25f * (1f - open)) * 1.18f;
        }

        internal static bool Stroke(int x, int y, float k) => k > StrokeFrom(x, y);

        /// The weight at which a pixel joins a pen stroke - the diagonals one way, then crossed.
        private static float StrokeFrom(int x, int y)
        {
            var from = float.MaxValue;
            // Every third diagonal. Its threshold is seeded per diagonal, so a whole stroke
            // appears at once.
            if ((x + y) % 3 == 0) from = 0.06f + PixelPaint.Hash((x + y) / 3, 0, 73) * 0.42f;
            // The offset keeps the difference non-negative for rows up to 4095, so the modulo and
            // the division behave the same on either side.
            var cross = x - y + 4095;
            if (cross % 3 == 0) from = Mathf.Min(from, 0.5f + PixelPaint.Hash(cross / 3, 1, 79) * 0.3f);
            return from;
        }

        private static Color32 Darker(Color32 c, float k)
        {
            // Dims by 0.47 to 0.65 over the weights that reach it (0.55 to 1).
            var dim = 0.25f + k * 0.4f;
            return new Color32((byte)(c.r * (1f - dim)), (byte)(c.g * (1f - dim)), (byte)(c.b * (1f - dim)), 255);
        }

        /// The page's title on a scroll-ended banner, dropping in from above as the map opens.
        private void Title(PixelPaint p, float open)
        {
            if (string.IsNullOrEmpty(_r.Title)) return;
            var width = PixelText.Width(_r.Title, PixelArt.Display) + 28;
            var x = (p.W - width) / 2;
            var y = Mathf.RoundToInt(Mathf.Lerp(-30f, 8f, open));
            for (var dy = 0; dy < 24; dy++)
                for (var dx = 0; dx < width; dx++)
                    p.Blend(x + 2 + dx, y + 3 + dy, HudArt.Shade);
            p.Slab(x, y, width, 24, Edge, 2);
            p.Slab(x + 1, y + 1, width - 2, 22, MapInk.Parchment, 2);
            p.HLine(x + 3, y + 2, width - 6, PixelUI.PaperLight);
            p.HLine(x + 4, y + 21, width - 8, MapInk.ParchmentShade);
            for (var side = 0; side < 2; side++)
            {
                var rx = side == 0 ? x - 4 : x + width - 1;
                p.Slab(rx, y + 2, 5, 20, Edge, 2);
                p.Slab(rx + 1, y + 3, 3, 18, MapInk.ParchmentShade, 1);
                p.VLine(rx + (side == 0 ? 1 : 3), y + 4, 16, MapInk.InkFaint);
            }
            PixelText.Draw(p, _r.Title, PixelArt.Display, x + 14, y + 4, PopupArt.Rubric, 0, PixelText.Align.Left, null);
        }

        /// The quest list's panel, sliding in from the left: its rows scrolled within it, the
        /// selected one with its next waypoint, and arrows where there is more above or below.
        private void QuestList(PixelPaint p, float open)
        {
            _hoverRow = -1;
            if (_r.Quests == null || _r.Quests.Count == 0) return;
            var x = ListX + Mathf.RoundToInt((1f - open) * -(ListW + 20f));
            var y = ListY;
            var height = ListHeight;
            for (var dy = 0; dy < height; dy++)
                for (var dx = 0; dx < ListW; dx++)
                    p.Blend(x + 2 + dx, y + 3 + dy, HudArt.Shade);
            p.Slab(x, y, ListW, height, Edge, 2);
            p.Slab(x + 1, y + 1, ListW - 2, height - 2, MapInk.Parchment, 2);
            p.HLine(x + 3, y + 2, ListW - 6, PixelUI.PaperLight);
            PixelText.Draw(p, "Quests", PixelArt.Caps, x + 8, y + 4, PopupArt.Rubric, 0, PixelText.Align.Left, null);
            p.HLine(x + 6, y + 17, ListW - 12, MapInk.InkFaint);
            var visible = height - 20 - 4;
            // Rows are drawn into their own buffer, so a half-scrolled row is clipped at the
            // panel's edges.
            var rows = PixelPaint.Fresh(ref _rows, ListW - 4, visible);
            var scroll = Mathf.RoundToInt(_scroll.Value);
            var top = -scroll;
            for (var i = 0; i < _r.Quests.Count; i++)
            {
                var quest = _r.Quests[i];
                var selected = i == _r.Selected;
                var tall = RowH + (selected ? LineH : 0);
                if (top + tall > 0 && top < visible)
                {
                    if (selected)
                    {
                        rows.Fill(2, top, rows.W - 4, tall - 1, MapInk.ParchmentShade);
                        for (var k = 0; k < 4; k++) rows.VLine(2 + k, top + 3 + k, 7 - k * 2, PopupArt.Rubric);
                    }
                    QuestTab.Wax(rows, ListX, top + 6, 3.2f, quest.Colour, quest.Colour * 5 + 1);
                    PixelText.Draw(rows, Fit(quest.Title, PixelArt.Body, rows.W - 34), PixelArt.Body, 19, top + 2,
                        selected ? MapInk.Ink : MapInk.InkLight, 0, PixelText.Align.Left, null);
                    if (quest.Tracked)
                    {
                        var sx = rows.W - 9;
                        var sy = top + 6;
                        rows.Set(sx, sy - 2, PopupArt.GiltDark);
                        rows.HLine(sx - 1, sy - 1, 3, PopupArt.GiltLight);
                        rows.HLine(sx - 2, sy, 5, PopupArt.Gilt);
                        rows.HLine(sx - 1, sy + 1, 3, PopupArt.Gilt);
                        rows.Set(sx, sy + 2, PopupArt.GiltDark);
                    }
                    if (selected && !string.IsNullOrEmpty(quest.Line))
                        PixelText.Draw(rows, Fit(quest.Line, PixelArt.Body, rows.W - 26), PixelArt.Body, 19, top + RowH - 1,
                            MapInk.InkLight, 0, PixelText.Align.Left, null);
                    // The cursor's height measured from the top of the rows.
                    var my = _r.Mouse.y - (y + 20);
                    // Only a row's visible part counts as hovered.
                    if (_r.Mouse.x >= x && _r.Mouse.x < x + ListW && my >= Mathf.Max(0, top) && my < Mathf.Min(visible, top + tall))
                        _hoverRow = i;
                }
                top += tall;
            }
            for (var ry = 0; ry < rows.H; ry++)
                for (var rx = 0; rx < rows.W; rx++)
                {
                    var c = rows.Px[ry * rows.W + rx];
                    if (c.a > 0) p.Set(x + 2 + rx, y + 20 + ry, c);
                }
            if (scroll > 0) Arrowhead(p, x + ListW / 2, y + 19, -1);
            // After the loop, top is the content's end less the scroll. Past the visible height,
            // there is more below.
            if (top > visible) Arrowhead(p, x + ListW / 2, y + height - 3, 1);
        }

        private static void Arrowhead(PixelPaint p, int x, int y, int down)
        {
            for (var i = 0; i < 3; i++)
                p.HLine(x - i, y + (down > 0 ? -i : i), i * 2 + 1, MapInk.InkLight);
        }

        /// A line cut to a width, remembered until the language changes.
        private static string Fit(string text, PixelFace face, int width)
        {
            if (_fittedIn != Core.Loc.Version || Fitted.Count > 256)
            {
                Fitted.Clear();
                _fittedIn = Core.Loc.Version;
            }
            string fitted;
            // Null text is never cached.
            if (text != null && Fitted.TryGetValue((text, width), out fitted)) return fitted;
            fitted = Cut(text, face, width);
            if (text != null) Fitted[(text, width)] = fitted;
            return fitted;
        }

        private static string Cut(string text, PixelFace face, int width)
        {
            // Translated before measuring, while the cache is keyed on the untranslated text. That
            // is why the cache clears with the language.
            text = Core.Loc.T(text);
            if (string.IsNullOrEmpty(text) || PixelText.Width(text, face) <= width) return text ?? "";
            for (var n = text.Length - 1; n > 0; n--)
            {
                var cut = text.Substring(0, n).TrimEnd() + "..";
                if (PixelText.Width(cut, face) <= width) return cut;
            }
            // Not even one character fits.
            return "..";
        }

        private static void Reticle(PixelPaint p, int x, int y)
        {
            for (var i = 3; i <= 6; i++)
            {
                p.Set(x + i, y, Edge);
                p.Set(x - i, y, Edge);
                p.Set(x, y + i, Edge);
                p.Set(x, y - i, Edge);
            }
            p.Set(x, y, PopupArt.Rubric);
        }

        /// A diamond for each level down the right side, farthest at the bottom, the current one gilt.
        private void Pips(PixelPaint p, float open)
        {
            var x = p.W - Mathf.RoundToInt(Mathf.Lerp(-4f, 18f, open));
            var top = p.H / 2 - _levels.Length * 4;
            for (var i = 0; i < _levels.Length; i++)
            {
                var y = top + (_levels.Length - 1 - i) * 8;
                var here = i == _level;
                for (var dy = -3; dy <= 3; dy++)
                {
                    var half = 3 - Mathf.Abs(dy);
                    for (var dx = -half; dx <= half; dx++)
                    {
                        var rim = Mathf.Abs(dx) == half;
                        p.Set(x + dx, y + dy, rim ? Edge : here ? dy < 0 ? PopupArt.GiltLight : PopupArt.Gilt : MapInk.InkLight);
                    }
                }
            }
        }
    }
}
