/*
 * Keeps a settlement's ground as a closed spline loop and samples it into a Ring: a polygon in the
 * world's x,y plane plus its bounding box. Remember rebuilds the ring on enable, on validate, when
 * the transform moves and when one of this container's splines is edited. When the outline really
 * changes, it raises Laid with the old box and then the new one. Other code gathers every area's
 * ring with Round and tests points against them with Covers and Holds. The layout's VillageStream
 * is made lazily by Stream and dropped by Restream and OnDisable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// A place where people live - the hamlet, the market town, the town - drawn
    /// on the level as a spline loop. Unless it is laid out by hand, the
    /// generator lays the place out inside the loop.
    ///
    /// The area only marks where it is, so the land round it leaves it room.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(SplineContainer))]
    public class VillageArea : MonoBehaviour
    {
        public enum Kind
        {
            [Tooltip("Farmsteads along the roads, the green with the church and the well, the field strips behind.")]
            Village,
            [Tooltip("A village grown into a market town: a broad market place with stalls, more craftsmen, the plots closer together.")]
            Market,
            [Tooltip("A mining or royal town: a long square with the church, the town hall and the stalls in it, narrow deep burgher plots built house to house round it, lanes behind them, no fields.")]
            Town,
        }

        [Tooltip("What kind of place it is.")]
        public Kind kind;

        [Tooltip("Laid out by hand: the generator leaves it alone. The area only marks where the place is, so the land round it leaves it room.")]
        public bool byHand;

        [Tooltip("Different numbers, different villages.")]
        public int seed = 1438;

        [Header("Roads")]
        [Tooltip("How far apart the roads run, roughly - the size of the blocks between them, world units.")]
        [Range(16f, 80f)]
        public float blockSize = 24f;

        [Tooltip("How many of the roads that close a loop are kept, past those needed to reach everywhere.")]
        [Range(0f, 1f)]
        public float loops = 0.45f;

        [Tooltip("How many roads leave the village through its edge.")]
        [Range(1, 6)]
        public int ways = 3;

        public float mainWidth = 3f;
        public float laneWidth = 2f;

        [Tooltip("How much the roads wander off a straight line, world units.")]
        [Range(0f, 4f)]
        public float wander = 1.6f;

        // ---- the inside of the blocks ----

        [Header("Plots")]
        [Tooltip("How wide a plot is along its road, the narrowest and the widest.")]
        public Vector2 plotWidth = new Vector2(8.5f, 12.5f);

        [Tooltip("How deep a plot goes back from its road at most.")]
        [Range(12f, 50f)]
        public float plotDepth = 26f;

        [Tooltip("Field strips carried on behind the plots, as far as the ground allows, up to this long.")]
        [Range(0f, 40f)]
        public float fieldLength = 24f;

        [Tooltip("Of the farmsteads, how many are cottars' - a small house and a garden, no barn.")]
        [Range(0f, 1f)]
        public float cottars = 0.15f;

        [Tooltip("Plots left deserted and gone to brambles - raided, burned, the family dead or gone.")]
        [Range(0, 4)]
        public int deserted = 1;

        [Tooltip("How well off its peasants are: the more, the more full holdings - the farmhouse of three rooms, the big barn, the cow shed and the cart shed - and the fewer smallholders' cottages.")]
        [Range(0f, 1f)]
        public float wealth = 0.5f;

        [Tooltip("A miners' village: shaft houses and spoil heaps about it, a stamp mill on the brook, charcoal burnt in the woods, few fields. Villages laid out with short fields and half of them cottars count as one anyway.")]
        public bool mining;

        [Tooltip("At most this many plots, those nearest the green or the square - and the roads and what lies about cut down with them. Every household is people to be met. 0, as many as the ground takes.")]
        [Min(0)]
        public int maxPlots;

        [Header("Town")]
        [Tooltip("How long a town's square is from end to end, world units - as much of it as the line round it lets in.")]
        [Range(50f, 100f)]
        public float squareLength = 75f;

        [Tooltip("A stone wall round a town just inside its line, towers along it and a gate tower where each road goes out.")]
        public bool wall = true;

        [Tooltip("The village as Generate laid it out: made round the view as it comes near, let go behind it, never saved into the scene. Make Permanent puts it in as ordinary objects, to be changed by hand.")]
        public VillageLayout layout;

        [Header("What Goes In")]
        public bool church = true;
        public bool tavern = true;
        public bool smithy = true;
        public bool fences = true;
        public bool props = true;
        public bool lanterns = true;
        public bool greenery = true;

        /// <summary>The outline of a village's ground and the box round it.</summary>
        public sealed class Ring
        {
            /// <summary>
            /// Sampled spline points in world x,y, taken as a closed polygon: the last point joins
            /// back to the first.
            /// </summary>
            public Vector2[] line;
            public Rect box;

            /// <summary>Inside the line, or with a margin, also within that
            /// distance of it. Without a margin the crossings of the row are
            /// counted, kept for the rows asked last.</summary>
            public bool Holds(Vector2 at, float margin = 0f)
            {
                // The box, grown by the margin on every side, rejects far points before any edge
                // is looked at.
                if (at.x < box.xMin - margin || at.x > box.xMax + margin || at.y < box.yMin - margin || at.y > box.yMax + margin) return false;
                bool inside = false;
                // Even-odd rule on the cached crossings of this row: each crossing right of the
                // point flips the result. With crossings at x=2 and x=10, x=5 sees one and is
                // inside, x=0 sees two and x=12 none, both outside.
                if (margin <= 0f)
                {
                    var row = Row(at.y);
                    for (int r = 0; r < row.Count; r++)
                        if (at.x < row[r]) inside = !inside;
                    return inside;
                }
                // Squared, to be compared with sqrMagnitude without a square root.
                float near = margin * margin;
                for (int i = 0, j = line.Length - 1; i < line.Length; j = i++)
                {
                    // The same crossing test as Row, done inline because each edge is also
                    // measured for distance. The strict > on both ends means a horizontal edge
                    // never counts, and a vertex shared by two edges counts once.
                    if (line[i].y > at.y != line[j].y > at.y && at.x < (line[j].x - line[i].x) * (at.y - line[i].y) / (line[j].y - line[i].y) + line[i].x)
                        inside = !inside;
                    var from = line[j];
                    var along = line[i] - from;
                    // Projects the point onto the edge, clamped to its ends, to find the nearest
                    // point on it. The Max keeps a zero-length edge from dividing by zero. From
                    // (0,0) along (10,0), the point (4,3) gives 40/100 = 0.4: nearest (4,0),
                    // distance² 9, so inside a margin of 4 (16).
                    float out_ = Mathf.Clamp01(Vector2.Dot(at - from, along) / Mathf.Max(along.sqrMagnitude, 1e-6f));
                    // Returns as soon as the point is near enough, so parity counting stops early.
                    if ((from + along * out_ - at).sqrMagnitude < near) return true;
                }
                return inside;
            }

            /// <summary>How many rows are kept, the last ones asked for.</summary>
            const int Kept = 8;
            /// <summary>
            /// One cache per thread, so threads never share slots; it is created lazily because a
            /// ThreadStatic initializer would run on one thread only.
            /// </summary>
            [ThreadStatic] private static Rows _rows;

            private sealed class Rows
            {
                /// <summary>
                /// The slot the next new row overwrites, in rotation.
                /// </summary>
                public int next;
                public readonly Ring[] of = new Ring[Kept];
                public readonly float[] at = new float[Kept];
                public readonly List<double>[] crossings = new List<double>[Kept];
            }

            /// <summary>Where the line of this y crosses the ring, in x.</summary>
            private List<double> Row(float y)
            {
                var rows = _rows ??= new Rows();
                for (int r = 0; r < Kept; r++)
                    if (rows.of[r] == this && rows.at[r] == y) return rows.crossings[r];
                int slot = rows.next;
                rows.next = (slot + 1) % Kept;
                rows.of[slot] = this;
                rows.at[slot] = y;
                var row = rows.crossings[slot] ??= new List<double>();
                // The slot's list is reused; callers must not keep a returned row past eight
                // further new rows on the same thread.
                row.Clear();
                for (int i = 0, j = line.Length - 1; i < line.Length; j = i++)
                    if (line[i].y > y != line[j].y > y)
                        row.Add((line[j].x - line[i].x) * (y - line[i].y) / (line[j].y - line[i].y) + line[i].x);
                return row;
            }
        }

        /// <summary>
        /// Every enabled area, added on enable and removed on disable; Round still skips null
        /// entries.
        /// </summary>
        public static readonly List<VillageArea> All = new List<VillageArea>();

        /// <summary>Raised with the box of a village's ground when it comes,
        /// goes or changes.</summary>
        public static event Action<Rect> Laid;

        private SplineContainer _spline;
        private Ring _ring;

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
            // Cleared before Remember runs below, so the next Update does not read the same move
            // and remember a second time.
            transform.hasChanged = false;
            Spline.Changed += OnSplineChanged;
            Remember();
            Restream();
        }

        private void OnDisable()
        {
            Spline.Changed -= OnSplineChanged;
            All.Remove(this);
            _stream?.Clear();
            _stream = null;
            // The last box is raised so the land under the area is redone; with _ring cleared,
            // Round no longer returns it.
            if (_ring != null) Laid?.Invoke(_ring.box);
            _ring = null;
        }

        // The outline of the ground is remembered when the spline changes -
        // dragging a knot, turning on the loop - not read when the ground
        // asks, which is every few frames as the world wakes about the camera.

        private void OnValidate() { if (isActiveAndEnabled) Remember(); }

        private void Update()
        {
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            Remember();
        }

        private void LateUpdate()
        {
            // Runs only in play mode.
            if (Application.isPlaying) VillageStream.SettleAll();
        }

        /// <summary>The stream of this village's layout, remade when the
        /// layout changes.</summary>
        private VillageStream _stream;

        /// <summary>
        /// Null without a layout. If the layout asset is swapped, the old stream is cleared before
        /// a new one is made for the new asset.
        /// </summary>
        public VillageStream Stream
        {
            get
            {
                if (layout == null) return null;
                if (_stream == null || _stream.Layout != layout)
                {
                    _stream?.Clear();
                    _stream = new VillageStream(this, layout);
                }
                return _stream;
            }
        }

        /// <summary>Drops the stream and what it left under the area; the next
        /// Stream makes it afresh.</summary>
        public void Restream()
        {
            _stream?.Clear();
            _stream = null;
            VillageStream.Leftovers(transform);
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            // Spline.Changed fires for every spline in the scene; only this container's splines
            // cause a Remember.
            if (_spline != null && _spline.Splines != null && _spline.Splines.Contains(spline)) Remember();
        }

        /// <summary>The rings of every village, but those the asking transform
        /// lies under.</summary>
        public static Ring[] Round(Transform asking)
        {
            // Stays null until a ring is found, so the empty result is the shared Array.Empty
            // instead of a new list.
            List<Ring> rings = null;
            foreach (var village in All)
                if (village != null && village._ring != null && (asking == null || !asking.IsChildOf(village.transform))) (rings ??= new List<Ring>()).Add(village._ring);
            return rings == null ? Array.Empty<Ring>() : rings.ToArray();
        }

        /// <summary>
        /// True if any ring holds the point; false for an empty array.
        /// </summary>
        public static bool Covers(Vector2 at, Ring[] rings, float margin = 0f)
        {
            foreach (Ring ring in rings)
                if (ring.Holds(at, margin)) return true;
            return false;
        }

        public void Remember()
        {
            // Six samples per knot, at least 12, fewer than Outline's default.
            var now = Outline(6);
            var was = _ring;
            _ring = null;
            // Fewer than three points leaves no ring; then only the old box, if any, is raised.
            if (now.Count >= 3)
            {
                var min = now[0];
                var max = now[0];
                foreach (var p in now)
                {
                    min = Vector2.Min(min, p);
                    max = Vector2.Max(max, p);
                }
                _ring = new Ring { line = now.ToArray(), box = Rect.MinMaxRect(min.x, min.y, max.x, max.y) };
            }
            // An identical line raises nothing, so validating without a change does not make the
            // land redo its work.
            if (was != null && _ring != null && was.line.SequenceEqual(_ring.line)) return;
            if (was != null) Laid?.Invoke(was.box);
            if (_ring != null) Laid?.Invoke(_ring.box);
        }

        /// <summary>Points along the spline, perKnot to a knot and at least 12.</summary>
        public List<Vector2> Outline(int perKnot = 10)
        {
            var line = new List<Vector2>();
            if (_spline == null) _spline = GetComponent<SplineContainer>();
            if (_spline == null || _spline.Splines.Count == 0 || _spline.Spline.Count < 3) return line;
            var spline = _spline.Spline;
            // Three or more knots times 6 is already 18 or more, so the floor of 12 matters only
            // for perKnot of 3 or less. Five knots give 30 points.
            int count = Mathf.Max(12, spline.Count * perKnot);
            for (int i = 0; i < count; i++)
            {
                // Closed: t stops one step short of 1, so the last point does not repeat the first
                // (12 points: 0/12 to 11/12). Open: the last point lands on t = 1.
                float t = spline.Closed ? (float)i / count : (float)i / (count - 1);
                // EvaluatePosition gives a world position; going through Vector3 to Vector2 drops
                // z, so the area lies in the x,y plane.
                line.Add((Vector3)_spline.EvaluatePosition(0, t));
            }
            return line;
        }

        private void Reset()
        {
            _spline = GetComponent<SplineContainer>();
            var spline = _spline.Splines.Count > 0 ? _spline.Spline : _spline.AddSpline();
            // A spline that already has three or more knots is kept as it is.
            if (spline.Count >= 3) return;
            spline.Clear();
            for (int i = 0; i < 9; i++)
            {
                float a = i / 9f * Mathf.PI * 2f;
                float r = 0.85f + 0.3f * Mathf.PerlinNoise(i * 1.7f, 0.3f);
                // Nine knots round an ellipse of radii 75 by 50, each pushed out or in by about
                // 0.85 to 1.15 through Perlin noise. The result is an irregular loop about 150 by
                // 100 units.
                spline.Add(new BezierKnot(new float3(Mathf.Cos(a) * 75f * r, Mathf.Sin(a) * 50f * r, 0f)), TangentMode.AutoSmooth);
            }
            spline.Closed = true;
        }

        private void OnDrawGizmos()
        {
            var line = Outline(6);
            Gizmos.color = new Color(0.95f, 0.75f, 0.3f, 0.9f);
            for (int i = 0; i < line.Count; i++)
                Gizmos.DrawLine(line[i], line[(i + 1) % line.Count]);
        }
    }
}
