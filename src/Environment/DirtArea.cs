using System.Collections.Generic;
using System.Threading;
using Audio;
using Core;
using static Core.Enums;
using MyBox;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// A patch of bare earth, mud or gravel whose outline is a closed spline. It lays its
    /// own ground tiles, cuts the grass and ground clutter back over it, and tells the
    /// footsteps what they walk on.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class DirtArea : MonoBehaviour, IPaintsApart
    {
        // Every enabled area, for the lookups by position.
        public static readonly List<DirtArea> All = new List<DirtArea>();

        public enum Kind
        {
            [Tooltip("Bare trodden earth - it goes to mud in the rain.")]
            Dirt,
            [Tooltip("Churned mud whatever the weather.")]
            Mud,
            [Tooltip("Loose stones on packed earth.")]
            Gravel
        }

        public Kind kind;
        [Tooltip("How ragged its edge is.")]
        [Range(0f, 1f)] public float ragged = 0.5f;
        [Tooltip("How far in from the line it takes to go all bare, world units.")]
        [Range(0.1f, 2f)] public float fade = 0.6f;
        [Tooltip("How much grass still gets a hold in it: a tuft here and there, thicker toward the edge.")]
        [Range(0f, 1f)] public float grass = 0.1f;

        /// <summary>Texels per world unit.</summary>
        private const int PerUnit = 16;
        /// <summary>Texels across one tile.</summary>
        private const int Side = PerUnit * 16 + 2;
        /// <summary>How far from the outline distances are measured, world units; anything
        /// further off is clamped to this.</summary>
        private const float Reach = 1.5f;

        private SplineContainer _spline;
        private Material _material;
        private SurfaceTiles _surfaces;
        private PolygonCollider2D _ground;

        private readonly List<Vector2[]> _loops = new List<Vector2[]>();
        private bool _stale = true;
        /// <summary>The tiles the patch covers, each with its distance field once it is filled.</summary>
        private Dictionary<Vector2Int, Depths> _depths = new Dictionary<Vector2Int, Depths>();
        private Rect _bounds;
        private Shape _shape;
        private volatile bool _off;

        /// <summary>Whether <paramref name="at"/> stands inside one of the areas, and how much
        /// grass still grows there: more toward the edge, scaled by the area's grass.</summary>
        public static bool On(Vector2 at, out float grows)
        {
            grows = 0f;
            var on = false;
            foreach (var area in All)
            {
                var depth = area != null ? area.Depth(at) : -Reach;
                // Zero counts as outside: the line itself is not in the area.
                if (depth <= 0f) continue;
                on = true;
                // E.g. fade 0.6: at depth 0.6 edge is 0.5 and grows is grass × 0.7; from depth 1.2
                // in it stays at grass × 0.4.
                var edge = Mathf.Clamp01(1f - depth / (area.fade * 2f));
                grows = Mathf.Max(grows, area.grass * Mathf.Lerp(0.4f, 1f, edge));
            }
            return on;
        }

        /// <summary>How close <paramref name="at"/> stands to one of the lines.
        /// 1 at the line itself, falling to 0 a little way off.</summary>
        public static float EdgeAt(Vector2 at)
        {
            var edge = 0f;
            foreach (var area in All)
            {
                var depth = area != null ? area.Depth(at) : -Reach;
                // Not in any tile of this area, or clamped fully outside.
                if (depth <= -Reach) continue;
                // 1 at the line, falling to 0 at 0.35 inside or 0.5 outside; e.g. 0.25 outside
                // gives 0.5.
                edge = Mathf.Max(edge, depth >= 0
                    ? 1f - depth / 0.35f
                    : 1f + depth / 0.5f);
            }
            return Mathf.Clamp01(edge);
        }

        public GroundMaterial Material => kind switch
        {
            Kind.Mud => GroundMaterial.Mud,
            Kind.Gravel => GroundMaterial.Gravel,
            _ => GroundMaterial.Dirt
        };

        /// <summary>How far <paramref name="at"/> lies inside the outline: the distance to it if
        /// inside, else minus the distance out, clamped to Reach. Read from the tile's filled
        /// field or inside mask where there is one, else worked out for the one texel.</summary>
        private float Depth(Vector2 at)
        {
            var key = SurfaceTiles.At(at);
            if (!_bounds.Contains(at)
                || !_depths.TryGetValue(key, out var tile)) return -Reach;
            var grid = tile.depth;
            var mask = tile.inside;
            // A tile with no field, no mask and no edge is wholly inside.
            if (grid == null && mask == null && !tile.edge) return Reach;
            var corner = SurfaceTiles.Corner(key);
            // Points on the tile's far side land on its last texel.
            var x = Mathf.Clamp((int)((at.x - corner.x) * PerUnit), 0, Side - 1);
            var y = Mathf.Clamp((int)((at.y - corner.y) * PerUnit), 0, Side - 1);
            if (mask != null)
            {
                var texel = y * Side + x;
                // A mask gives only inside or out, so headless On always reads the 0.4 end of its
                // grass range, and EdgeAt reads 0 everywhere.
                return Thinning.IsInside(mask, texel) ? Reach : -Reach;
            }
            // An edge tile whose fill has not landed is worked out for the one texel.
            return grid != null ? grid[y * Side + x] : (_shape != null ? Texel(_shape, key, x, y) : -Reach);
        }

        // --- life -------------------------------------------------------

        private void OnEnable()
        {
            using (BuildTimes.Time("DirtArea.OnEnable"))
            {
                // Cleared so that enabling does not count as a move and trigger a second build in
                // the first LateUpdate.
                transform.hasChanged = false;
                _spline = GetComponent<SplineContainer>();
                _off = false;
                if (!All.Contains(this)) All.Add(this);
                Spline.Changed += OnSplineChanged;
                Shaped();
                Surfaces().Leftovers("Dirt Surface", "Dirt Area Tile");
                _stale = false;
                if (Application.isPlaying && !BuildQueue.Running)
                    BuildQueue.Ask(this, 0, () =>
                    {
                        // The area may have been destroyed or disabled before the queue gets to
                        // it.
                        if (this != null && isActiveAndEnabled) Laid();
                    });
                else Laid();
            }
        }

        /// <summary>Builds the patch, shows its tiles and regrows the grass around where it
        /// was and where it is now.</summary>
        private void Laid()
        {
            // Taken before Build replaces it, so grass comes back where the area no longer
            // reaches.
            var was = _bounds;
            Build();
            _surfaces.Show(true);
            Changed(was);
        }

        private void OnDisable()
        {
            All.Remove(this);
            Spline.Changed -= OnSplineChanged;
            // Read by queued fills on other threads, which then give up.
            _off = true;
            _surfaces?.Show(false);
            if (_ground != null) _ground.enabled = false;
            Changed(_bounds);
        }

        private void OnDestroy()
        {
            // Pending fills compare against _shape, so they all drop out.
            _shape = null;
            _surfaces?.Clear();
            Kill(_material);
        }

        private void OnValidate() => _stale = true;

        private void Reset()
        {
            _spline = GetComponent<SplineContainer>();
            Shaped();
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            if (_spline == null || _spline.Splines == null) return;
            // Spline.Changed fires for every spline in the scene; only this area's own mark it
            // stale.
            foreach (var own in _spline.Splines)
                if (own == spline) _stale = true;
        }

        private void LateUpdate()
        {
            using (BuildTimes.Time("Dirt area"))
                TimedLateUpdate();
        }

        private void TimedLateUpdate()
        {
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                _stale = true;
            }
            if (_stale)
            {
                // Cleared before a deferred rebuild runs, so edits during the wait mark it stale
                // again.
                _stale = false;
                // In play and for small areas it is rebuilt at once; a larger area being
                // edited is rebuilt a moment later instead.
                if (Application.isPlaying || _depths.Count <= PerUnit) Rebuild();
                else Later.Do(this, 1, 0.2f, () =>
                {
                    if (this != null && isActiveAndEnabled) Rebuild();
                });
            }
            if (Application.isPlaying)
                _surfaces?.Stream(false);
        }

        private void Rebuild()
        {
            var was = _bounds;
            Build();
            Changed(was);
        }

        // Regrows the grass and repaints the ground clutter a moment later, over where the
        // area was and, if it still exists, over where it is now.
        private void Changed(Rect was)
        {
            Later.Do(this, 0, 0.3f, () =>
            {
                // Rect.zero is the bounds before any build, which leaves nothing of the old area
                // to regrow.
                if (was != Rect.zero) { Grass.Regrow(was); GroundClutter.Repaint(was); }
                // Unity's null check, true once the area is destroyed; the old bounds are still
                // regrown above.
                if (this == null) return;
                Grass.Regrow(_bounds);
                GroundClutter.Repaint(_bounds);
            });
        }

        /// <summary>Destroys a Unity object, immediately when not playing.</summary>
        private static void Kill(UnityEngine.Object thing)
        {
            if (thing == null) return;
            // Destroy is not allowed outside play mode.
            if (Application.isPlaying) Destroy(thing);
            else DestroyImmediate(thing);
        }

        // --- shape ------------------------------------------------------

        private void Shaped()
        {
            // Leaves a spline of three or more knots alone; a shorter one is cleared and replaced.
            if (_spline == null || (_spline.Splines.Count > 0 && _spline.Spline.Count >= 3)) return;
            var spline = _spline.Splines.Count > 0 ? _spline.Spline : _spline.AddSpline();
            spline.Clear();
            const int knots = 7;
            for (var i = 0; i < knots; i++)
            {
                var angle = i / (float)knots * Mathf.PI * 2f;
                // Radius 2.55 to 3.45 before the vertical squash to 0.75. The Perlin inputs are
                // fixed, so every new area starts with the same shape.
                var distance = 3f * (0.85f + 0.3f * Mathf.PerlinNoise(i * 1.7f, 0.3f));
                spline.Add(new BezierKnot(new Unity.Mathematics.float3(
                    Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance * 0.75f, 0f)),
                    TangentMode.AutoSmooth);
            }
            spline.Closed = true;
        }

        /// <summary>The outline of every closed spline with at least three knots, in world
        /// space, sampled about every 0.15 units along each curve.</summary>
        private void Sample()
        {
            var local = _spline.transform;
            var outline = new List<Vector2>();
            foreach (var spline in _spline.Splines)
            {
                if (spline.Count < 3) continue;
                outline.Clear();
                var curves = spline.GetCurveCount();
                for (var curve = 0; curve < curves; curve++)
                {
                    var segment = spline.GetCurve(curve);
                    // About one point per 0.15 units; e.g. a 3-unit curve gets 20 steps. The cap
                    // of 4000 means curves longer than 600 units are sampled more coarsely.
                    var steps = Mathf.Clamp(Mathf.CeilToInt(CurveUtility.CalculateLength(segment, 30) / 0.15f), 1, 4000);
                    // Each curve after the first starts at step 1, because its point at 0 is the
                    // previous curve's end.
                    for (var step = curve == 0 ? 0 : 1; step <= steps; step++)
                        outline.Add(local.TransformPoint(CurveUtility.EvaluatePosition(segment, step / (float)steps)));
                }
                // A closed spline ends where it began; the repeated point would make a zero-length
                // edge.
                if (outline.Count > 2 && (outline[outline.Count - 1] - outline[0]).sqrMagnitude < 1e-6f)
                    outline.RemoveAt(outline.Count - 1);
                if (outline.Count >= 3) _loops.Add(outline.ToArray());
            }
        }

        /// <summary>Per-thread cache of the last row's crossings for <see cref="Texel"/>, with
        /// the row list, tile row and texel row they were worked out for.</summary>
        [System.ThreadStatic]
        private static List<float> _rowCrossings;
        [System.ThreadStatic]
        private static List<int> _rowList;
        [System.ThreadStatic]
        private static int _rowKey, _rowY;

        /// <summary>Where a scanline cuts the boundary, sorted left to right, into
        /// <paramref name="into"/> - cleared first, so the buffer can be reused.</summary>
        private static void Crossings(
            Vector4[] segments, List<int> list, float rowY, List<float> into)
        {
            into.Clear();
            foreach (var edge in list)
            {
                var segment = segments[edge];
                // Half-open test: a vertex lying exactly on the row counts for only one of its two
                // edges, and a level edge never counts. So each closed loop gives an even number
                // of crossings, and the division below never has equal ends.
                if (segment.y > rowY != segment.w > rowY)
                    into.Add(segment.x + (rowY - segment.y) / (segment.w - segment.y)
                        * (segment.z - segment.x));
            }
            into.Sort();
        }

        /// <summary>The cache key of an edge tile: the base key, the tile, every edge near it,
        /// and whether its corner row starts inside the outline.</summary>
        private ulong TileKey(
            Vector4[] segments, Dictionary<int, List<int>> rows, Vector2Int key, List<int> near)
        {
            var keys = _baseKey;
            keys.Add(key.x);
            keys.Add(key.y);
            foreach (var edge in near) keys.Add(segments[edge]);
            var corner = SurfaceTiles.Corner(key);
            var rowY = corner.y + 0.5f / PerUnit;
            var crossing = 0;
            if (rows.TryGetValue(key.y, out var list))
            {
                Crossings(segments, list, rowY, CrossingsAt);
                // The key holds only the edges near the tile, but whether the tile's texels start
                // inside depends on edges anywhere along the row. The parity of crossings left of
                // the corner carries that, so moving a far edge across the row still changes the
                // key.
                foreach (var at in CrossingsAt) if (at < corner.x) crossing++;
            }
            keys.Add((crossing & 1) == 1);
            return keys.Value;
        }

        /// <summary>One tile of the patch: its distance field or, headless, its inside mask,
        /// the key it was built for, and whether the outline passes near it.</summary>
        private sealed class Depths
        {
            public float[] depth;
            public ulong[] inside;
            public ulong built;
            public bool edge;
        }

        private static readonly List<float> CrossingsAt = new List<float>();
        private static readonly List<Vector2Int> Pending = new List<Vector2Int>();

        private static readonly System.Comparison<Vector2Int> Nearer = (a, b) =>
        {
            var offA = SurfaceTiles.Square(a).center - _middle;
            var offB = SurfaceTiles.Square(b).center - _middle;
            return offA.sqrMagnitude.CompareTo(offB.sqrMagnitude);
        };

        private static Vector2 _middle;
        private GenCache.Key _baseKey;
        private float _seed;

        /// <summary>Samples the outline into edges, works out which tiles and rows each edge
        /// reaches, which tiles lie wholly inside, then lays the tiles, the ground collider and
        /// starts filling the edge tiles' fields.</summary>
        private void Build()
        {
            using var times = BuildTimes.Time("DirtArea.Build");
            _loops.Clear();
            if (_spline != null && _spline.Splines != null) Sample();
            if (_loops.Count == 0)
            {
                _depths = new Dictionary<Vector2Int, Depths>();
                _shape = null;
                Look();
                _surfaces.Build();
                if (_ground != null) _ground.enabled = false;
                return;
            }
            var a = _loops[0][0];
            var b = _loops[0][0];
            var count = 0;
            foreach (var loop in _loops) count += loop.Length;
            var segments = new Vector4[count];
            count = 0;
            foreach (var loop in _loops)
                for (var i = 0; i < loop.Length; i++)
                {
                    var from = loop[i];
                    // The last point joins back to the first, so every sampled spline is treated
                    // as a loop.
                    var to = loop[(i + 1) % loop.Length];
                    a = Vector2.Min(a, from);
                    b = Vector2.Max(b, from);
                    segments[count++] = new Vector4(from.x, from.y, to.x, to.y);
                }
            // Padded by Reach, the furthest a distance is measured from the outline.
            _bounds = Rect.MinMaxRect(a.x - Reach, a.y - Reach, b.x + Reach, b.y + Reach);

            // The tiles each edge reaches within Reach and the tile rows it crosses, each with
            // a small margin, so neither the per-tile reads nor the fill look at the whole outline.
            var reach = new Dictionary<Vector2Int, List<int>>();
            var rows = new Dictionary<int, List<int>>();
            // One texel, so the scanline of a texel row near a tile-row border still sees an edge
            // just across it.
            const float Margin = 1f / 16f;
            for (var i = 0; i < segments.Length; i++)
            {
                var edge = segments[i];
                var from = new Vector2(edge.x, edge.y);
                var to = new Vector2(edge.z, edge.w);
                var lo = SurfaceTiles.At(Vector2.Min(from, to) - Vector2.one * (Reach + Margin));
                var hi = SurfaceTiles.At(Vector2.Max(from, to) + Vector2.one * (Reach + Margin));
                for (var y = lo.y; y <= hi.y; y++)
                    for (var x = lo.x; x <= hi.x; x++)
                    {
                        var key = new Vector2Int(x, y);
                        if (!reach.TryGetValue(key, out var near)) reach[key] = near = new List<int>();
                        near.Add(i);
                    }
                var first = SurfaceTiles.At(new Vector2(0f, Mathf.Min(from.y, to.y) - Margin)).y;
                var last = SurfaceTiles.At(new Vector2(0f, Mathf.Max(from.y, to.y) + Margin)).y;
                for (var y = first; y <= last; y++)
                {
                    if (!rows.TryGetValue(y, out var list)) rows[y] = list = new List<int>();
                    list.Add(i);
                }
            }
            // C# % keeps the sign, so the seed lies between -45 and 55; e.g. position (10, 20)
            // gives 17.9 + 5 = 22.9. Moving the area moves the noise with it.
            _seed = (transform.position.x * 0.37f + transform.position.y * 0.71f) % 50f + 5f;
            _baseKey = GenCache.Key.Of("Dirt Tile");
            _baseKey.Add(GenCache.Code("DirtArea.cs"));
            _baseKey.AddFields(this);
            _baseKey.Add(_seed);
            var depths = new Dictionary<Vector2Int, Depths>(reach.Count);
            foreach (var (key, near) in reach)
            {
                var keyHash = TileKey(segments, rows, key, near);
                // A tile keeps its field only if it was an edge tile with exactly this key; any
                // other tile gets a new, empty one.
                depths[key] = _depths.TryGetValue(key, out var previous)
                    && previous.edge && previous.built == keyHash
                    ? previous : new Depths { built = keyHash, edge = true };
            }
            var first2 = SurfaceTiles.At(_bounds.min);
            var last2 = SurfaceTiles.At(_bounds.max);
            var at = new List<float>();
            for (var y = first2.y; y <= last2.y; y++)
            {
                if (!rows.TryGetValue(y, out var near)) continue;
                // The middle of tile row y, taking tiles as 16 units high; tiles are tested for
                // being wholly inside only along this line.
                var rowY = (y + 0.5f) * 16f;
                Crossings(segments, near, rowY, at);
                for (var run = 0; run + 1 < at.Count; run += 2)
                {
                    var left = SurfaceTiles.At(new Vector2(at[run], rowY)).x;
                    var right = SurfaceTiles.At(new Vector2(at[run + 1], rowY)).x;
                    for (var x = left; x <= right; x++)
                    {
                        var key = new Vector2Int(x, y);
                        var x0 = (x + 0.5f) * 16f;
                        // A tile outside reach has no edge within Reach of it, so all of it lies
                        // on the same side as its centre. A centre between a pair of crossings
                        // makes the whole tile inside, and it needs no field.
                        if (!reach.ContainsKey(key) && x0 >= at[run] && x0 <= at[run + 1])
                        {
                            var keys = _baseKey;
                            keys.Add(key.x);
                            keys.Add(key.y);
                            keys.Add("inside");
                            depths[key] = _depths.TryGetValue(key, out var previous)
                                && !previous.edge && previous.built == keys.Value
                                ? previous : new Depths { built = keys.Value };
                        }
                    }
                }
            }
            // A snapshot of this build, which the fills and the painting work from.
            var built = new Shape
            {
                segments = segments, reaches = reach, rows = rows, depths = depths,
                seed = _seed, ragged = ragged, fade = fade, fresh = GenCache.Fresh,
            };
            // The paint captures this build, not _shape, so painting apart stays on one snapshot
            // even after a newer build replaces it.
            built.paint = (key, pixels) => Paint(built, key, pixels);
            // Set before Look and the surface build, because Wanted, KeyOf and Paint all read
            // _depths and _shape.
            _depths = depths;
            _shape = built;
            Look();
            _surfaces.Build();
            Ground();
            Fill(built);
        }

        /// <summary>Queues the edge tiles still without a field, nearest the view first, to be
        /// filled apart from the main thread; each is dropped if the shape has moved on or the
        /// area is off. A failed fill is done again on the main thread.</summary>
        private void Fill(Shape shape)
        {
            Pending.Clear();
            foreach (var (key, tile) in shape.depths)
                if (tile.edge && tile.depth == null && tile.inside == null) Pending.Add(key);
            if (Pending.Count == 0) return;
            // Static so the static comparison can read it; set just before the sort that uses it.
            _middle = ViewLod.Seen.center;
            // Nearest the view centre first, so visible tiles get their fields soonest.
            Pending.Sort(Nearer);
            foreach (var key in Pending)
            {
                var tile = shape.depths[key];
                BuildQueue.Apart(() =>
                {
                    // A newer build or a disabled area makes this work stale; it is dropped before
                    // any field is computed.
                    if (shape != _shape || _off) return null;
                    return Filled(shape, key, tile);
                }, (_, failed) =>
                {
                    if (failed != null && shape == _shape && !_off)
                        Filled(shape, key, tile);
                });
            }
        }

        /// <summary>The distance field of one edge tile: already there, read from the cache,
        /// or computed and cached. Headless, only its inside mask is kept.</summary>
        private static float[] Filled(Shape shape, Vector2Int key, Depths tile)
        {
            // A worker may have stored the field; Volatile.Read lets this thread see it complete.
            var filled = Volatile.Read(ref tile.depth);
            if (filled != null) return filled;
            var keys = GenCache.Key.Of("Dirt Depth");
            keys.Add(tile.built);
            filled = new float[Side * Side];
            // Fresh skips reading the cache but still writes the result back.
            if (shape.fresh || !GenCache.ReadFloatsInto(GenCache.Get(keys.Value), filled))
            {
                Within(shape, key, filled);
                Near(shape, key, shape.reaches[key], filled);
                GenCache.Put(keys.Value, GenCache.Floats(filled));
            }
            if (Headless.Active)
            {
                // Headless keeps only the mask and leaves depth empty; Fill skips tiles that have
                // a mask.
                Interlocked.CompareExchange(ref tile.inside, Thinning.Inside(filled), null);
                return filled;
            }
            // Whichever thread stores first wins, and every caller gets that same array back, so
            // the main thread and a worker filling one tile agree.
            return Interlocked.CompareExchange(ref tile.depth, filled, null) ?? filled;
        }

        /// <summary>Sets every texel of the tile by scanline against the outline: Reach where
        /// the texel's centre lies between a pair of crossings, else -Reach.</summary>
        private static void Within(Shape shape, Vector2Int key, float[] depth)
        {
            var corner = SurfaceTiles.Corner(key);
            shape.rows.TryGetValue(key.y, out var list);
            var at = new List<float>();
            for (var y = 0; y < Side; y++)
            {
                var at2 = y * Side;
                // Starts the row outside; the runs below then set the inside part.
                for (var x = 0; x < Side; x++) depth[at2 + x] = -Reach;
                if (list == null) continue;
                Crossings(shape.segments, list, corner.y + (y + 0.5f) / PerUnit, at);
                for (var run = 0; run + 1 < at.Count; run += 2)
                {
                    // First texel whose centre lies at or right of the crossing; e.g. a crossing
                    // 0.1 units past the corner gives 1.6 - 0.5 = 1.1, so 2. Texel 2's centre at
                    // 0.156 is inside, texel 1's at 0.094 is not. The last texel below is taken
                    // the same way from the right.
                    var first = Mathf.Max(
                        0, Mathf.CeilToInt((at[run] - corner.x) * PerUnit - 0.5f));
                    var last = Mathf.Min(
                        Side - 1, Mathf.FloorToInt((at[run + 1] - corner.x) * PerUnit - 0.5f));
                    for (var x = first; x <= last; x++) depth[at2 + x] = Reach;
                }
            }
        }

        /// <summary>Brings each texel within Reach of an edge near the tile down to its distance
        /// from the nearest such edge, keeping the sign set by <see cref="Within"/>.</summary>
        private static void Near(Shape shape, Vector2Int key, List<int> near, float[] depth)
        {
            var corner = SurfaceTiles.Corner(key);
            foreach (var edge in near)
            {
                var segment = shape.segments[edge];
                var from = new Vector2(segment.x, segment.y);
                var to = new Vector2(segment.z, segment.w);
                var span = to - from;
                // Floor on the squared length, so a zero-length edge counts as a point instead of
                // dividing by zero.
                var spanLength = Mathf.Max(span.sqrMagnitude, 1e-06f);
                var left = Mathf.Max(
                    0, Mathf.FloorToInt(
                        (Mathf.Min(from.x, to.x) - Reach - corner.x) * PerUnit));
                var right = Mathf.Min(Side - 1, Mathf.CeilToInt(
                    (Mathf.Max(from.x, to.x) + Reach - corner.x) * PerUnit));
                var lowest = Mathf.Max(
                    0, Mathf.FloorToInt(
                        (Mathf.Min(from.y, to.y) - Reach - corner.y) * PerUnit));
                var highest = Mathf.Min(Side - 1, Mathf.CeilToInt(
                    (Mathf.Max(from.y, to.y) + Reach - corner.y) * PerUnit));
                for (var ty = lowest; ty <= highest; ty++)
                    for (var tx = left; tx <= right; tx++)
                    {
                        var position = corner + new Vector2(tx + 0.5f, ty + 0.5f) / PerUnit;
                        var along = Mathf.Clamp01(Vector2.Dot(position - from, span) / spanLength);
                        var distance = Vector2.Distance(position, from + span * along);
                        var texel = ty * Side + tx;
                        var standing = depth[texel];
                        // Only the magnitude shrinks; the side comes from Within. Texels beyond
                        // Reach of every edge stay at ±Reach.
                        if (distance < Mathf.Abs(standing))
                            depth[texel] = standing > 0 ? distance : -distance;
                    }
            }
        }

        /// <summary>One texel's distance, worked out the same way as a whole tile's field, for
        /// a tile whose field is not filled yet.</summary>
        private static float Texel(Shape shape, Vector2Int key, int x, int y)
        {
            // Must give what Within then Near would give for this texel, else a reading jumps when
            // the tile's field lands.
            var corner = SurfaceTiles.Corner(key);
            var depth = -Reach;
            if (shape.rows.TryGetValue(key.y, out var list))
            {
                // Per thread, because painting and reads run on several threads at once.
                var at = _rowCrossings ??= new List<float>();
                // Texel is called again and again along one texel row, so its crossings are kept
                // until the row list, tile row or texel row changes.
                if (!ReferenceEquals(list, _rowList) || key.y != _rowKey || y != _rowY)
                {
                    Crossings(shape.segments, list, corner.y + (y + 0.5f) / PerUnit, at);
                    _rowList = list; _rowKey = key.y; _rowY = y;
                }
                for (var run = 0; run + 1 < at.Count; run += 2)
                {
                    var left = Mathf.Max(0, Mathf.CeilToInt((at[run] - corner.x) * PerUnit - 0.5f));
                    var right = Mathf.Min(Side - 1, Mathf.FloorToInt((at[run + 1] - corner.x) * PerUnit - 0.5f));
                    if (x >= left && x <= right) { depth = Reach; break; }
                }
            }
            if (!shape.reaches.TryGetValue(key, out var near)) return depth;
            foreach (var edge in near)
            {
                var segment = shape.segments[edge];
                var from = new Vector2(segment.x, segment.y);
                var to = new Vector2(segment.z, segment.w);
                var span = to - from;
                var spanLength = Mathf.Max(span.sqrMagnitude, 1e-06f);
                var left = Mathf.Max(
                    0, Mathf.FloorToInt(
                        (Mathf.Min(from.x, to.x) - Reach - corner.x) * PerUnit));
                var right = Mathf.Min(Side - 1, Mathf.CeilToInt(
                    (Mathf.Max(from.x, to.x) + Reach - corner.x) * PerUnit));
                var lowest = Mathf.Max(
                    0, Mathf.FloorToInt(
                        (Mathf.Min(from.y, to.y) - Reach - corner.y) * PerUnit));
                var highest = Mathf.Min(Side - 1, Mathf.CeilToInt(
                    (Mathf.Max(from.y, to.y) + Reach - corner.y) * PerUnit));
                if (x < left || x > right || y < lowest || y > highest) continue;
                var position = corner + new Vector2(x + 0.5f, y + 0.5f) / PerUnit;
                var along = Mathf.Clamp01(Vector2.Dot(position - from, span) / spanLength);
                var distance = Vector2.Distance(position, from + span * along);
                if (distance < Mathf.Abs(depth))
                    depth = depth > 0 ? distance : -distance;
            }
            return depth;
        }

        /// <summary>The surfaces that lay the patch out in tiles, keyed by each tile's build
        /// key, painted from the current shape and drawn in the order of the matching road kind.</summary>
        private SurfaceTiles Surfaces()
        {
            return _surfaces ??= new SurfaceTiles(this, "Dirt Area", -8)
            {
                KeyOf = key => _depths.TryGetValue(key, out var tile) ? tile.built : 0,
                Paint = (key, pixels) => _shape != null && Paint(_shape, key, pixels),
                OrderOf = () => Road.OrderOf(
                    kind == Kind.Gravel ? Road.Kind.Gravel : Road.Kind.Dirt),
            };
        }

        System.Func<Vector2Int, Color32[], bool> IPaintsApart.PaintApart() => _shape?.paint;

        /// <summary>Paints one tile's coverage into <paramref name="pixels"/>: the distance into
        /// the patch, roughened by noise and faded over the fade width. Whether anything was painted.</summary>
        private static bool Paint(
            Shape shape, Vector2Int key, Color32[] pixels)
        {
            if (!shape.depths.TryGetValue(key, out var tile)) return false;
            var grid = tile.edge ? Filled(shape, key, tile) : null;
            var corner = SurfaceTiles.Corner(key);
            var seed = shape.seed;
            var ragged = shape.ragged;
            var fade = shape.fade;
            var result = false;
            for (var y = 0; y < Side; y++)
                for (var x = 0; x < Side; x++)
                {
                    var texel = y * Side + x;
                    // Tiles wholly inside have no field and count as fully inside.
                    var depth = grid != null ? grid[texel] : Reach;
                    // Texels still at -Reach, fully outside, are skipped and left as the caller
                    // gave them.
                    if (depth <= -1.49f) continue;
                    var position = corner + new Vector2(x + 0.5f, y + 0.5f) / PerUnit;
                    // Perlin runs about 0 to 1, so the wobble swings about ±0.75 × ragged; ragged
                    // 0.5 moves the edge up to about 0.375 units either way.
                    var wobble = (Mathf.PerlinNoise(position.x * 1.1f + seed, position.y * 1.1f) - 0.5f)
                        * ragged * 1.1f
                        + (Mathf.PerlinNoise(position.x * 3.7f - seed, position.y * 3.7f) - 0.5f)
                        * ragged * 0.4f;
                    // With fade 0.6 and no wobble: 0.3 at the line, full at 0.42 inside, nothing
                    // past 0.18 outside.
                    var coverage = Mathf.Clamp01((depth + wobble) / fade + 0.3f);
                    if (coverage <= 0f) continue;
                    // Coverage goes in the green channel; the other channels are fixed.
                    pixels[texel] = new Color32(0, (byte)(coverage * 255f), 255, 255);
                    result = true;
                }
            return result;
        }

        // --- look -------------------------------------------------------

        private void Look()
        {
            if (_material == null)
            {
                var shader = Resources.Load<Shader>("Road");
                // Never saved with the scene; OnDestroy destroys it.
                if (shader != null) _material = new Material(shader)
                {
                    name = "Dirt Area", hideFlags = HideFlags.HideAndDontSave
                };
            }
            if (_material != null)
            {
                // Tells the shader which of the three looks to draw: 3 for mud, 1 for gravel, 2
                // for dirt.
                var shade = kind == Kind.Mud ? 3f : kind == Kind.Gravel ? 1f : 2f;
                _material.SetVector("_Size", new Vector4(Side, Side, 0, 0));
                _material.SetVector("_Look", new Vector4(-1f, 0.3f, shade, 1f));
            }
            Surfaces().Material = _material;
            _surfaces.Bounds = _bounds;
            _surfaces.Wanted = _depths.Keys;
        }

        /// <summary>
        /// The surface the feet hear, and the collider that makes it. A trigger: it has to
        /// be there and nothing is allowed to be knocked off course for stepping onto one
        /// of these.
        /// </summary>
        private void Ground()
        {
            if (_ground == null)
            {
                var child = transform.Find("Dirt Ground");
                // A child left from an earlier enable is reused rather than doubled. A new one is
                // not saved with the scene and is rebuilt from the spline.
                var holder = child != null ? child.gameObject : new GameObject("Dirt Ground")
                {
                    hideFlags = HideFlags.DontSave
                };
                holder.transform.SetParent(transform, false);
                _ground = holder.GetComponent<PolygonCollider2D>();
                if (_ground == null) _ground = holder.AddComponent<PolygonCollider2D>();
                _ground.isTrigger = true;
            }
            _ground.enabled = true;
            _ground.transform.localPosition = Vector3.zero;

            var stepping = _ground.GetComponent<FootstepSoundMaterial>();
            if (stepping == null) stepping = _ground.gameObject.AddComponent<FootstepSoundMaterial>();
            stepping.material = Material;
            stepping.priority = 3;

            _ground.pathCount = _loops.Count;
            for (var i = 0; i < _loops.Count; i++)
            {
                var loop = _loops[i];
                var local = new Vector2[loop.Length];
                for (var j = 0; j < loop.Length; j++)
                    local[j] = _ground.transform.InverseTransformPoint(loop[j]);
                // Collider paths are in the child's local space, so the world loop points are
                // brought into it first.
                _ground.SetPath(i, local);
            }
        }

        private sealed class Shape
        {
            public Vector4[] segments;
            public Dictionary<Vector2Int, List<int>> reaches;
            public Dictionary<int, List<int>> rows;
            public Dictionary<Vector2Int, Depths> depths;
            public float seed, ragged, fade;
            public bool fresh;
            /// <summary>Paints a tile of this shape, for painting apart from the main thread.</summary>
            public System.Func<Vector2Int, Color32[], bool> paint;
        }
    }
}
