using System.Collections.Generic;
using Core;
using static Core.Enums;
using UnityEngine;
using UnityEngine.Splines;
using WorldLight;

namespace Environment
{
    /// <summary>
    /// A raised walkway along a spline: a planked deck on posts, with stairs
    /// or a ladder at either end and at any access point placed beside it.
    /// A deck too low to walk under is blocked off and carved out of the
    /// navigation, and so are its stairs.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class Walkway : MonoBehaviour
    {
        public enum Access
        {
            None,
            [Tooltip("Stairs on down along the way the walkway runs.")]
            Stairs,
            [Tooltip("A ladder straight up to the end of it.")]
            Ladder,
        }

        [Tooltip("How wide the deck is.")]
        [Range(0.5f, 1.6f)] public float width = 0.8f;
        [Tooltip("How high the deck is over the ground, pixels. The palisade's logs stand a little over a hundred.")]
        [Range(32, 96)] public int height = 80;
        [Tooltip("The way up at the start of it and at the end.")]
        public Access atStart = Access.Stairs;
        public Access atEnd = Access.Ladder;

        [Tooltip("How far apart the posts it stands on are.")]
        [Range(0.8f, 3f)] public float postSpacing = 1.5f;

        [Tooltip("Lower than this, pixels, and nobody walks under it: the whole of it is in the way. Its posts and the sides of its stairs always are.")]
        [Range(0, 96)] public int headroom = 54;

        [Tooltip("Different numbers, different planks.")]
        public int seed = 1;

        /// <summary>
        /// This is one pixel in world units, 32 to a unit, so a height of 80 is 2.5 units.
        /// </summary>
        private const float Pixel = 0.03125f;
        private SplineContainer _spline;
        private Platform _floor;
        private Rect _reach;        // walkways cross their fences' gateways; a gate near here might have to open
        private const float GateReach = 4.3f;
        private bool _stale = true;

        private void OnEnable()
        {
            using var timer = BuildTimes.Time("Walkway.OnEnable");
            // This is cleared so the next LateUpdate doesn't rebuild over the build done here.
            transform.hasChanged = false;
            _spline = GetComponent<SplineContainer>();
            Spline.Changed += OnSplineChanged;
            WalkwayAccess.Moved += OnAccessMoved;
            FenceGate.MovedAt += OnGateMoved;
            Shaped();
            Build();
            _stale = false;
        }

        private void OnDisable()
        {
            Spline.Changed -= OnSplineChanged;
            WalkwayAccess.Moved -= OnAccessMoved;
            FenceGate.MovedAt -= OnGateMoved;
            Clear();
        }

        /// <summary>
        /// This only flags the walkway: rebuilding is left to LateUpdate, which ExecuteAlways also
        /// runs in the editor.
        /// </summary>
        private void OnValidate() { _stale = true; }
        private void OnAccessMoved() { _stale = true; }
        private void OnGateMoved(Vector2 was, Vector2 now)
        {
            // _reach is Rect.zero until a build gets past its checks, and a zero-size rect
            // contains no point, so such a walkway ignores gates.
            if (_reach.Contains(was) || _reach.Contains(now)) _stale = true;
        }
        private void Reset()
        {
            _spline = GetComponent<SplineContainer>();
            Shaped();
        }

        /// <summary>A fresh walkway is a short level run along its own X axis.</summary>
        private void Shaped()
        {
            // A curve of two or more knots is left alone; only an empty or one-knot container is
            // reshaped.
            if (_spline == null || (_spline.Splines.Count > 0 && _spline.Spline.Count >= 2)) return;
            Spline curve = _spline.Splines.Count > 0 ? _spline.Spline : _spline.AddSpline();
            curve.Clear();
            curve.Add(new Unity.Mathematics.float3(-3f, 0f, 0f), TangentMode.AutoSmooth);
            curve.Add(new Unity.Mathematics.float3(3f, 0f, 0f), TangentMode.AutoSmooth);
            curve.Closed = false;
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            if (_spline == null || _spline.Splines == null) return;
            // Spline.Changed fires for every spline; only this container's own splines mark it
            // stale.
            foreach (Spline s in _spline.Splines) if (s == spline) _stale = true;
        }

        private void LateUpdate()
        {
            if (transform.hasChanged) { transform.hasChanged = false; _stale = true; }
            if (!_stale) return;
            _stale = false;
            Build();
        }

        private static void Kill(Object thing)
        {
            if (thing == null) return;
            // Destroy isn't allowed outside play mode, and ExecuteAlways runs this in the editor
            // too.
            if (Application.isPlaying) Destroy(thing); else DestroyImmediate(thing);
        }

        private readonly List<GameObject> _pieces = new List<GameObject>();
        private readonly List<Object> _made = new List<Object>();

        private void Clear()
        {
            foreach (GameObject piece in _pieces) Kill(piece);
            _pieces.Clear();
            foreach (Object thing in _made) Kill(thing);
            _made.Clear();
            // Any child whose name starts "Walkway " is swept as well, so pieces the lists no
            // longer hold don't pile up. The loop runs backwards because DestroyImmediate takes a
            // child out at once.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                if (child.name.StartsWith("Walkway ")) Kill(child.gameObject);
            }
        }

        /// <summary>Everything is set on the pixel grid, because that's what
        /// the sprites are made of.</summary>
        private static Vector2 Snap(Vector2 at)
        {
            // This rounds to the nearest 1/32, so 0.3375 becomes 0.34375.
            return new Vector2(Mathf.Round(at.x / Pixel) * Pixel, Mathf.Round(at.y / Pixel) * Pixel);
        }

        private void Build()
        {
            using var timer = BuildTimes.Time("Walkway.Build");
            Clear();
            _reach = Rect.zero;
            // Only the first spline of the container is built.
            if (_spline == null || _spline.Splines == null || _spline.Splines.Count == 0 || _spline.Spline.Count < 2) return;

            float length = _spline.CalculateLength(0);
            if (length < 0.4f) return;  // too short to be a walkway

            // resampled all the same way — surface, stairs, posts — so they
            // agree however many knots the spline was given
            int samples = Mathf.Max(1, Mathf.RoundToInt(length / 0.2f));
            var line = new List<Vector2>();
            for (int i = 0; i <= samples; i++)
            {
                var at = (Vector2)(Vector3)_spline.EvaluatePosition(0, (float)i / samples);
                // Points within 0.05 of the last kept one are dropped, so no segment is near zero
                // length. A length of 6 gives 30 samples and 31 points.
                if (line.Count == 0 || (at - line[line.Count - 1]).sqrMagnitude > 0.05f * 0.05f) line.Add(at);
            }
            if (line.Count < 2) return;

            Vector2 low = line[0], high = line[0];
            foreach (Vector2 at in line) { low = Vector2.Min(low, at); high = Vector2.Max(high, at); }
            _reach = Rect.MinMaxRect(low.x - GateReach, low.y - GateReach, high.x + GateReach, high.y + GateReach);

            // each point's distance from the start, so anywhere along it can
            // be found
            float[] run = new float[line.Count];
            for (int i = 1; i < line.Count; i++) run[i] = run[i - 1] + Vector2.Distance(line[i - 1], line[i]);
            float total = run[run.Length - 1];

            float half = width * 0.5f;
            float yard = height * Pixel;                               // how high the deck is over the foot of it

            // the deck: the floor a body walks on, drawn as ribbons of planks
            // along the line
            var floorPiece = new GameObject("Walkway Floor") { hideFlags = HideFlags.DontSave };
            floorPiece.transform.SetParent(transform, false);
            _pieces.Add(floorPiece);
            var floor = floorPiece.AddComponent<Platform>();
            floor.height = yard;
            floor.width = width;
            floor.line.AddRange(line);
            // There is about one ribbon per 0.75 units and at least one, so a 6-unit line gets 8.
            // Each ribbon's box has to fit 512 pixels either way, or that ribbon isn't drawn.
            int deckRibbons = Mathf.Max(1, Mathf.RoundToInt(total / 0.75f));
            var drawn = new List<SpriteRenderer>();
            for (int r = 0; r < deckRibbons; r++)
            {
                var piece = Ribbon(line, run, total * r / deckRibbons, total * (r + 1) / deckRibbons, r == deckRibbons - 1,
                    half, height, 4);
                if (piece != null) drawn.Add(piece);
            }
            // This is set before the posts go up, since each post adds its collider to _floor's
            // blocks. Clear has already destroyed the previous floor.
            _floor = floor;

            // the outline of the deck: out along one edge and back along the
            // other
            int steps = Mathf.Max(1, Mathf.CeilToInt(total / 0.4f));
            var outer = new List<Vector2>();
            var inner = new List<Vector2>();
            for (int i = 0; i <= steps; i++)
            {
                Vector2 point = PointAt(line, run, total * i / steps, out Vector2 with);
                Vector2 across = new Vector2(-with.y, with.x) * half;
                outer.Add(point + across);
                inner.Add(point - across);
            }
            // The inner edge, reversed onto the outer one, makes a single loop round the deck.
            for (int i = inner.Count - 1; i >= 0; i--) outer.Add(inner[i]);

            if (drawn.Count > 0)
            {
                var body = Shape(drawn[0]);
                var centre = (Vector2)drawn[0].transform.position;
                var outline = new List<Vector2>();
                // The points are relative to the first ribbon, which carries the body.
                foreach (Vector2 at in outer) outline.Add(at - centre);
                // the rest of the ribbons cast with the first
                for (int r = 1; r < drawn.Count; r++) body.sprites.Add(drawn[r]);
                body.shape = HeightVolume.Shape.Polygon;
                body.points = outline;
                // At height 80 the planks span 76 to 80 pixels, 2.375 to 2.5 units. The 4 matches
                // the plank thickness Ribbon is given.
                body.baseHeight = Mathf.Max(0f, (height - 4) * Pixel);  // the plank part: the posts carry the rest
                body.height = yard;
                body.MarkChanged();
            }

            // too low to walk under: the whole deck is in the way, and is
            // carved out of the navigation
            if (height < headroom)
            {
                var edge = floorPiece.AddComponent<EdgeCollider2D>();
                // EdgeCollider2D doesn't close its path, so the first point is repeated. The
                // outline was already copied, so the shadow's points don't get it.
                outer.Add(outer[0]);
                var local = new Vector2[outer.Count];
                for (int i = 0; i < outer.Count; i++) local[i] = floorPiece.transform.InverseTransformPoint(outer[i]);
                edge.points = local;
                floor.blocks.Add(edge);
                for (int r = 0; r < deckRibbons; r++)
                    Carve(PointAt(line, run, total * r / deckRibbons, out _),
                          PointAt(line, run, total * (r + 1) / deckRibbons, out _), width);
            }

            // the posts it stands on, a pair at a time, placed by distance
            // along the line
            {
                // Starting a full spacing in gives the first point a pair. The last point always
                // gets one too, unless it is in a gateway.
                float travelled = postSpacing;
                for (int i = 0; i < line.Count; i++)
                {
                    if (i > 0) travelled += Vector2.Distance(line[i - 1], line[i]);
                    if (i != 0 && i != line.Count - 1 && travelled < postSpacing) continue;
                    // A point in a gateway gets no posts and keeps the distance counting, so the
                    // first point past the gate gets a pair straight away.
                    if (i != line.Count - 1 && InGateway(line[i])) continue;    // a gate has to be able to open
                    travelled = 0f;
                    if (InGateway(line[i])) continue;
                    // The direction comes from the neighbours, clamped to the line at its ends.
                    Vector2 slope = line[Mathf.Min(i + 1, line.Count - 1)] - line[Mathf.Max(i - 1, 0)];
                    Vector2 across = slope.normalized;
                    // Posts are inset two pixels from each edge of the deck.
                    Vector2 side = new Vector2(-across.y, across.x) * (width * 0.5f - Pixel * 2f);
                    // Both posts of a pair measure from the lower, front one, and Post shortens
                    // the one further up by its rise. For a deck along X, 0.8 wide and 80 high,
                    // the posts snap about 0.34 either side: the front one is 76 pixels tall, the
                    // back one 54.
                    float front = Mathf.Min(line[i].y + side.y, line[i].y - side.y);
                    // Every post of every pair gets its own seed.
                    Post(Snap(line[i] + side), front, seed + i * 2);
                    Post(Snap(line[i] - side), front, seed + i * 2 + 1);
                }
            }

            // the ways up, one at each end
            Vector2 ahead = line[0] - line[1], behind = line[line.Count - 1] - line[line.Count - 2];
            Vector2 forward = ahead.normalized;
            Vector2 back = behind.normalized;

            if (atStart != Access.None)
                Way(floor, line[0] + forward * Run(atStart == Access.Ladder), line[0], atStart == Access.Ladder, Mathf.Max(0.5f, width - 0.1f));
            if (atEnd != Access.None)
                Way(floor, line[line.Count - 1] + back * Run(atEnd == Access.Ladder), line[line.Count - 1], atEnd == Access.Ladder, Mathf.Max(0.5f, width - 0.1f));

            // and any access point placed beside it: pulled in onto the
            // edge of the deck, and the way up set off from there
            foreach (WalkwayAccess way in WalkwayAccess.All)
            {
                if (way == null || !way.isActiveAndEnabled) continue;
                var where = (Vector2)way.transform.position;
                var deck = floor.Point(floor.Along(where));
                var off = where - deck;
                float slip = off.magnitude;
                bool ladder = way.kind == WalkwayAccess.Kind.Ladder;
                // Anything further than 2.5 deck heights plus the width is taken as another
                // walkway's: 7.05 with the defaults.
                if (slip > height * Pixel * 2.5f + width) continue;     // wrong walkway
                if (slip < width * 0.5f + 0.1f) continue;              // dead centre on it already
                var bank = off / slip;
                // The foot of the way is set 0.05 inside the deck's edge, on the access point's
                // side.
                var foot = deck + bank * (width * 0.5f - 0.05f);
                if (ladder) where = foot + bank * Run(true);
                else if (Vector2.Distance(where, foot) < height * Pixel * 0.5f) where = foot + bank * Run(false);
                Way(floor, where, foot, ladder, way.width);
            }
        }

        /// <summary>How far from the end of the deck the foot of a way up
        /// onto it is set.</summary>
        private float Run(bool ladder)
        {
            return ladder ? AccessReach : height * Pixel * 0.95f;
        }
        private const float AccessReach = 0.12f;

        /// <summary>Close enough to a fence's gateway that a post would be in
        /// the way of the gate.</summary>
        private static bool InGateway(Vector2 at)
        {
            foreach (FenceGate gate in FenceGate.All)
            {
                if (gate == null || !gate.isActiveAndEnabled) continue;
                // A gateway is a circle of the gate's width plus 0.25 around the gate's position.
                float span = gate.width + 0.25f;
                if (((Vector2)gate.transform.position - at).sqrMagnitude < span * span) return true;
            }
            return false;
        }

        /// <summary>A child carrying a sprite, on the default layer, sorted
        /// by its pivot.</summary>
        private SpriteRenderer Piece(string name, Vector2 at, Sprite sprite)
        {
            var go = new GameObject("Walkway " + name) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(at.x, at.y, 0f);
            var drawn = go.AddComponent<SpriteRenderer>();
            drawn.sprite = sprite;
            drawn.sortingLayerName = "Default";
            drawn.spriteSortPoint = SpriteSortPoint.Pivot;
            _pieces.Add(go);
            return drawn;
        }

        /// <summary>How the deck, the stairs and a post cast their shadow: a
        /// flat wooden body seen as its sprites.</summary>
        private static HeightVolume Shape(SpriteRenderer drawn)
        {
            var body = drawn.gameObject.AddComponent<HeightVolume>();
            body.roof = HeightVolume.RoofShape.Flat;
            body.material = HitMaterial.Wood;
            body.seenAs = HeightVolume.SeenAs.Sprites;
            body.sprites.Clear();
            body.sprites.Add(drawn);
            body.selfShadow = false;
            return body;
        }

        /// <summary>Where the line has got to after a given run of it, and
        /// which way along it is.</summary>
        private static Vector2 PointAt(List<Vector2> line, float[] run, float along, out Vector2 way)
        {
            int i = 0;
            while (i < line.Count - 2 && run[i + 1] < along) i++;
            float span = run[i + 1] - run[i];
            way = (line[i + 1] - line[i]).normalized;
            return Vector2.Lerp(line[i], line[i + 1], span > 0.0001f ? Mathf.Clamp01((along - run[i]) / span) : 0f);
        }

        /// <summary>One ribbon of the deck: the part of the line between
        /// <paramref name="from"/> and <paramref name="to"/>, as its own
        /// sprite on a box around just itself. Only the last one
        /// (<paramref name="end"/>) runs on to the end of the line; every
        /// other one is cut where its neighbour takes over.</summary>
        private SpriteRenderer Ribbon(List<Vector2> line, float[] run, float from, float to, bool end, float half, int up, int thick)
        {
            var low = new Vector2(float.MaxValue, float.MaxValue);
            var high = new Vector2(float.MinValue, float.MinValue);
            void Take(float along)
            {
                var deck = PointAt(line, run, along, out var way);
                var across = new Vector2(-way.y, way.x) * half;
                low = Vector2.Min(low, Vector2.Min(deck + across, deck - across));
                high = Vector2.Max(high, Vector2.Max(deck + across, deck - across));
            }
            Take(from);
            for (int i = 1; i < run.Length - 1; i++) if (run[i] > from + 0.02f && run[i] < to - 0.02f) Take(run[i]);
            Take(to);

            // The line traces the ground, and the deck is drawn up pixels above it. The box is
            // raised to match, with thick extra rows below for the face and a two-pixel margin.
            float bank = up * Pixel;
            int x0 = Mathf.FloorToInt(low.x / Pixel) - 2;
            int y0 = Mathf.FloorToInt((low.y + bank) / Pixel) - 2 - thick;
            int w = Mathf.CeilToInt(high.x / Pixel) + 2 - x0;
            int h = Mathf.CeilToInt((high.y + bank) / Pixel) + 2 - y0;
            if (w <= 0 || h <= 0 || w > 512 || h > 512) return null;

            // segments too far off for any pixel of it to reach aren't tested
            float reach = half * 2f + 0.4f;
            // Only segments near this ribbon's stretch are searched for each pixel.
            int first = 0, last = line.Count - 2;
            while (first < last && run[first + 1] < from - reach) first++;
            while (last > first && run[last] > to + reach) last--;

            var pixels = new Color32[w * h];
            var level = new byte[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // The pixel centre is taken back down to the line's level before it is measured.
                var at = new Vector2((x0 + x + 0.5f) * Pixel, (y0 + y + 0.5f) * Pixel - bank);
                if (!Nearest(line, run, first, last, at, out float along, out float over)) continue;
                if (over > half) continue;      // off the side of it
                // A pixel belongs to this ribbon from its start up to, but not including, its end,
                // so two ribbons never both claim the cut. Only the last one also takes the line's
                // very end.
                bool inside = along >= from && (along < to || end);
                // 2 marks this ribbon's deck, 1 another ribbon's, 0 open ground. The front face
                // below is drawn only over 0, so it never paints over a neighbour's planks.
                level[y * w + x] = (byte)(inside ? 2 : 1);
                if (!inside) continue;          // another ribbon's, under the cut
                // The plank pattern is counted along the whole line, not along the ribbon, so
                // planks and their colours carry on unbroken across the cuts. Each plank is five
                // pixels, with its first fifth drawn as the seam.
                float grain = along / (Pixel * 5f);
                uint pick = Fence.Hash((uint)(Mathf.FloorToInt(grain) * 131 + seed * 977));
                pixels[y * w + x] = over > half - Pixel ? Fence.Edge : grain - Mathf.Floor(grain) < 0.2f ? Fence.Seam :
                    pick % 5u == 0 ? Fence.PlankPale : pick % 2u == 0 ? Fence.Plank : Fence.PlankDark;
            }

            // the front face of the planks, <paramref name="thick"/> pixels
            // down under the deck wherever nothing of the deck is below
            for (int x = 0; x < w; x++)
                for (int y = 1; y < h; y++)
                    if (level[y * w + x] == 2 && level[(y - 1) * w + x] == 0)
                        for (int t = 1; t <= thick && y - t >= 0 && level[(y - t) * w + x] == 0; t++)
                            pixels[(y - t) * w + x] = t == thick ? Fence.Edge : t == 1 ? Fence.Plank : Fence.PlankSide;

            var at2 = new Vector2((low.x + high.x) * 0.5f, high.y + 0.01f);
            // The pivot is at2's place in the pixel box, as fractions of w and h, so the sprite's
            // pivot pixel lands on at2.
            var drawn = Fence.Made(pixels, w, h, new Vector2(((at2.x / Pixel) - x0) / w, ((at2.y / Pixel) - y0) / h), "Walkway Deck",
                null, true);
            _made.Add(drawn.texture);
            _made.Add(Fence.BumpsOf(drawn));
            _made.Add(drawn);
            var piece = Piece("Deck", at2, drawn);
            // a sprite mask the shape of the ribbon
            var mask = new GameObject("Walkway Cover") { hideFlags = HideFlags.DontSave };
            mask.transform.SetParent(piece.transform, false);
            var frame = mask.AddComponent<SpriteMask>();
            frame.sprite = drawn;
            frame.alphaCutoff = 0.1f;
            // over the whole range of the default sorting layer
            int look = SortingLayer.NameToID("Default");
            // The custom range covers every sorting order the Default layer can hold, -32768 to
            // 32767.
            frame.isCustomRangeActive = true;
            frame.frontSortingLayerID = look;
            frame.frontSortingOrder = 32767;
            frame.backSortingLayerID = look;
            frame.backSortingOrder = -32768;
            return piece;
        }

        private SpriteRenderer Slab(string name, Vector2 a, Vector2 b, float half, int up, int thick, int look)
        {
            var across = (b - a).normalized;
            var side = new Vector2(-across.y, across.x);
            float run = (b - a).magnitude;

            // the slab's own box: its run on itself, deck the top face with
            // edges the depth of the plank — pixels outside of it aren't the
            // slab and stay clear
            Vector2 bank = Vector2.up * (up * Pixel);
            Vector2 start = a + bank;
            Vector2 corner = Vector2.Min(Vector2.Min(a - side * half, a + side * half), Vector2.Min(b - side * half, b + side * half)) + bank;
            Vector2 opposite = Vector2.Max(Vector2.Max(a - side * half, a + side * half), Vector2.Max(b - side * half, b + side * half)) + bank;
            int x0 = Mathf.FloorToInt(corner.x / Pixel) - 1;
            int y0 = Mathf.FloorToInt(corner.y / Pixel) - 1 - thick;
            int w = Mathf.CeilToInt(opposite.x / Pixel) + 1 - x0;
            int h = Mathf.CeilToInt(opposite.y / Pixel) + 1 - y0;
            if (w <= 0 || h <= 0 || w > 512 || h > 512) return null;
            var pixels = new Color32[w * h];
            for (int x = 0; x < w; x++)
            {
                int bottom = -1;
                for (int y = 0; y < h; y++)
                {
                    var at = new Vector2((x0 + x + 0.5f) * Pixel, (y0 + y + 0.5f) * Pixel) - start;
                    float along = Vector2.Dot(at, across), over = Vector2.Dot(at, side);
                    if (along < 0 || along > run || Mathf.Abs(over) > half) continue;
                    // bottom is the lowest slab pixel in the column, and the face hangs thick
                    // pixels under it.
                    if (bottom < 0) bottom = y;
                    float grain = along / (Pixel * 5f);     // five pixels a plank
                    uint pick = Fence.Hash((uint)(Mathf.FloorToInt(grain) * 131 + look * 977));
                    pixels[y * w + x] = Mathf.Abs(over) > half - Pixel ? Fence.Edge : grain - Mathf.Floor(grain) < 0.2f ? Fence.Seam :
                        pick % 5 == 0 ? Fence.PlankPale : pick % 2 == 0 ? Fence.Plank : Fence.PlankDark;
                }

                // the front face, under the slab
                for (int t = 1; t <= thick && bottom - t >= 0; t++)
                    pixels[(bottom - t) * w + x] = t == thick ? Fence.Edge : t == 1 ? Fence.Plank : Fence.PlankSide;
            }
            var at2 = new Vector2((a.x + b.x) * 0.5f, Mathf.Max(a.y, b.y) + Mathf.Abs(side.y) * half + 0.01f);
            var drawn = Fence.Made(pixels, w, h, new Vector2(((at2.x / Pixel) - x0) / w, ((at2.y / Pixel) - y0) / h), "Walkway " + name, null, true);
            _made.Add(drawn.texture);
            _made.Add(Fence.BumpsOf(drawn));
            _made.Add(drawn);
            return Piece(name, at2, drawn);
        }

        /// <summary>The nearest point on the searched part of the line: how
        /// far along it that is and how far across. False if it's off either
        /// end of the line.</summary>
        private static bool Nearest(List<Vector2> line, float[] run, int first, int last, Vector2 at, out float along, out float off)
        {
            float best = float.MaxValue;
            float step = 0f;
            int pick = first;
            for (int i = first; i <= last; i++)
            {
                var from = line[i];
                var over = line[i + 1] - from;
                // The floor of 1e-6 keeps a zero-length segment from dividing by zero.
                float length = Vector2.Dot(at - from, over) / Mathf.Max(1e-6f, over.sqrMagnitude);
                var gap = at - (from + over * Mathf.Clamp01(length));
                if (gap.sqrMagnitude < best) { best = gap.sqrMagnitude; pick = i; step = length; }
            }
            along = Mathf.Lerp(run[pick], run[pick + 1], Mathf.Clamp01(step));
            off = Mathf.Sqrt(best);
            // Only the true ends of the line count as off it. Past the ends of a narrowed range,
            // the point just clamps to the nearest searched segment.
            return !(pick == 0 && step < 0f) && !(pick == line.Count - 2 && step > 1f);
        }

        /// <summary>A navigation block carved along a stretch from
        /// <paramref name="a"/> to <paramref name="b"/>.</summary>
        private void Carve(Vector2 a, Vector2 b, float thick)
        {
            Vector2 span = b - a;
            float length = span.magnitude;
            if (length < 0.05f) return;

            var go = new GameObject("Walkway Block") { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(transform, false);
            go.transform.position = (Vector3)((a + b) * 0.5f);
            float angle = Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg;
            // Local X ends up along a to b, local Z across it in the XY plane, and local Y along
            // world Z.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f) * Quaternion.Euler(0f, -angle, 0f);
            _pieces.Add(go);
            var block = go.AddComponent<NavBlock>();
            block.shape = NavBlock.Shape.Box;
            block.center = Vector3.zero;
            // The box is length along the stretch, thick across it, and 2 along world Z.
            block.size = new Vector3(length, 2f, thick);
            block.carving = true;
            block.carveOnlyStationary = true;
        }

        /// <summary>A post from the ground up to the underside of the deck,
        /// shorter the further back it stands from <paramref name="front"/>.</summary>
        private void Post(Vector2 at, float front, int look)
        {
            int tall = height - Mathf.RoundToInt((at.y - front) / Pixel) - 4;
            // A post shorter than 8 pixels gets neither a sprite nor a collider.
            if (tall < 8) return;

            // The height is capped at 250 pixels, and the variant folds look into 0 to 5, never
            // negative.
            var drawn = Piece("Post", at, Fence.Post(Mathf.Min(tall, 250), Mathf.Abs(look) % 6, Fence.MossBy(at)));
            var body = Shape(drawn);
            body.shape = HeightVolume.Shape.Barrel;
            body.radius = 3 * Pixel;
            body.depth = 0.6f;
            body.baseHeight = 0f;
            body.height = tall * Pixel;
            body.MarkChanged();

            var hit = drawn.gameObject.AddComponent<CircleCollider2D>();
            hit.radius = 2.5f * Pixel;
            hit.offset = new Vector2(0f, 1.5f * Pixel);
            // Posts are in the way at any deck height.
            if (_floor != null) _floor.blocks.Add(hit);
        }

        private void Way(Platform floor, Vector2 foot, Vector2 end, bool ladder, float wide)
        {
            foot = Snap(foot);
            // A foot under 0.1 from where it joins gets no way up.
            if ((end - foot).sqrMagnitude < 0.1f * 0.1f) return;

            var go = new GameObject(ladder ? "Walkway Ladder" : "Walkway Stairs") { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(transform, false);
            go.transform.position = (Vector3)foot;
            _pieces.Add(go);
            var stair = go.AddComponent<Steps>();
            stair.bottom = foot;
            stair.top = end;
            // A ladder is always 0.5 wide, whatever width it was asked for.
            stair.width = ladder ? 0.5f : wide;
            stair.ladder = ladder;
            stair.Join(floor);

            if (ladder) { Ladder(foot, end); return; }

            // treads, lowest first, each raised its share of the height; the
            // risers between them are the treads' own front faces
            int steps = Mathf.Max(2, Mathf.RoundToInt(height / 5f));
            Vector2 up = (end - foot) / steps;
            // Each face is one pixel deeper than the rise between treads, so a tread's face
            // reaches down over the one below with no gap. At height 80 that gives 16 treads, each
            // 5 pixels above the last, faces 6 deep, and the top tread at 80, level with the deck.
            int risers = Mathf.CeilToInt((float)height / steps) + 1;
            var drawn = new List<SpriteRenderer>();
            for (int i = 0; i < steps; i++)
            {
                var tread = Slab("Tread", foot + up * i, foot + up * (i + 1), stair.width * 0.5f,
                    Mathf.RoundToInt((float)(height * (i + 1)) / steps), risers, seed * 17 + i);
                if (tread != null) drawn.Add(tread);
            }

            // the shadow of the flight: one thin sheet rising from the foot
            // to the height of the deck
            Vector2 across = (end - foot).normalized;
            Vector2 side = new Vector2(-across.y, across.x) * (stair.width * 0.5f);
            if (drawn.Count > 0)
            {
                var body = Shape(drawn[0]);
                var centre = (Vector2)drawn[0].transform.position;
                for (int i = 1; i < drawn.Count; i++) body.sprites.Add(drawn[i]);
                // The sheet rises from the ground at the foot to the deck height at the top, less
                // its own 0.03 thickness.
                float over = height * Pixel - 0.03f;
                body.shape = HeightVolume.Shape.Polygon;
                body.points = new List<Vector2> { foot - side - centre, end - side - centre, end + side - centre, foot + side - centre };
                body.pointRises = new List<float> { 0f, over, over, 0f };
                body.baseHeight = 0f;
                body.height = 0.03f;
                body.MarkChanged();
            }

            // the sides of the stairs are in the way
            var edge = go.AddComponent<EdgeCollider2D>();
            // Relative to the foot, the edge runs up one side, across the top and down the other,
            // leaving the foot end open.
            edge.points = new[] { -side, end - foot - side, end - foot + side, side };
            floor.blocks.Add(edge);

            // and carved out of the navigation under them
            Carve(foot + across * 0.3f, end, stair.width);
        }

        /// <summary>A ladder: two rails up off the floor, and rungs between
        /// them.</summary>
        private void Ladder(Vector2 foot, Vector2 head)
        {
            var along = (head - foot).normalized;
            var side = new Vector2(-along.y, along.x) * 0.16f;
            // The line marks the ground, so the rails run on up to the deck's drawn height.
            var to = head + Vector2.up * (height * Pixel);
            // the rails keep some width apart when it's nearly plumb
            if (Mathf.Abs(side.x) < 5 * Pixel) side = new Vector2(5 * Pixel * (side.x < 0 ? -1 : 1), side.y * 0.25f);
            var low = Vector2.Min(Vector2.Min(foot - side, foot + side), Vector2.Min(to - side, to + side));
            var high = Vector2.Max(Vector2.Max(foot - side, foot + side), Vector2.Max(to - side, to + side));
            int x0 = Mathf.FloorToInt(low.x / Pixel) - 3;
            int y0 = Mathf.FloorToInt(low.y / Pixel) - 3;
            Vector2Int In(Vector2 at) { return new Vector2Int(Mathf.RoundToInt(at.x / Pixel) - x0, Mathf.RoundToInt(at.y / Pixel) - y0); }
            int w = Mathf.CeilToInt(high.x / Pixel) + 4 - x0;
            int h = Mathf.CeilToInt(high.y / Pixel) + 4 - y0;
            // A ladder too big to draw is left undrawn, but its Steps already exists.
            if (w <= 0 || h <= 0 || w > 512 || h > 512) return;
            var pixels = new Color32[w * h];
            // At height 80 this gives 13, with 12 rungs drawn between foot and top and none on the
            // ends.
            int rungs = Mathf.Max(2, height / 6);
            for (int i = 1; i < rungs; i++)
            {
                var center = Vector2.Lerp(foot, to, (float)i / rungs);
                Fence.Stick(pixels, w, h, In(center - side), In(center + side));
            }
            Fence.Stick(pixels, w, h, In(foot - side), In(to - side));
            Fence.Stick(pixels, w, h, In(foot + side), In(to + side));
            var at2 = new Vector2(head.x, head.y + (foot.y > head.y + 0.02f ? 0.1f : 0.01f));
            var drawn = Fence.Made(pixels, w, h, new Vector2(((at2.x / Pixel) - x0) / w, ((at2.y / Pixel) - y0) / h), "Walkway Ladder", null, true);
            _made.Add(drawn.texture);
            _made.Add(Fence.BumpsOf(drawn));
            _made.Add(drawn);
            Piece("Ladder Rails", at2, drawn);
        }
    }
}
