/*
 * Declares the data a Building keeps: its inspector settings, the serializable records for
 * storeys, cellars, stairs, partitions, passages and room looks, static colour palettes and shared
 * scratch lists, and the per-instance caches and display state used by the rest of the class. A
 * few small helpers sit here too. StepTo advances a breadth-first step count over indexed cells,
 * PutWall writes one wall pixel into a picture, and SheetFor places one cropped part onto a
 * reusable room-sized sheet. Poly holds a closed outline that Ready keeps counter-clockwise, with
 * cumulative edge lengths that PointAt and Nearest use to convert between distance along the
 * outline and position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using MyBox;
using WorldLight;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>
        /// A fade value only counts as shown once it is past the halfway mark, so 0.5 itself reads
        /// as hidden.
        /// </summary>
        bool TunnelShown() => _tunnelShown > .5f;
        /// <summary>
        /// Reads the kind stored for cell i of the scope's picture; both Wall and Hole count, so a
        /// punched hole still reads as part of the wall.
        /// </summary>
        static bool IsWallOrHole(int i, ref PictureScope scope) => scope.picture.what[i] is Is.Wall or Is.Hole;
        /// <summary>
        /// One breadth-first expansion from current to cell j. A cell is taken only while its
        /// roomOf is -2 and its step count is still int.MaxValue, so once a cell has a count it is
        /// never enqueued again. It then gets current's count plus one; for example, from a cell at
        /// 3 steps, j gets 4.
        /// </summary>
        static void StepTo(int j, ref StepSearch search, ref StepCell current)
        {
            if (search.roomOf[j] != -2 || search.steps[j] != int.MaxValue) return;
            search.steps[j] = search.steps[current.i] + 1;
            search.open.Enqueue(j);
        }
        /// <summary>
        /// Writes one wall pixel at picture coordinates x, y, where gy is the ground row the frame
        /// height is measured from. It marks wallAt only when a wall colour is actually put, and
        /// not when a hole is punched instead.
        /// </summary>
        void PutWall(int x, int y, Color32 colour, int gy, Vector2 foot, ref WallScope scope)
        {
            // Row-major index into the picture, relative to its origin. For example, with x0 = 5,
            // y0 = 10 and w = 64, the pixel (7, 12) gives (12 - 10) * 64 + 7 - 5 = 130.
            var k = (y - scope.picture.y0) * scope.picture.w + x - scope.picture.x0;
            // The row test is needed as well as the range test, because a row above the picture
            // combined with a large x can still produce a k inside the array. Cells already drawn
            // are left as they are, so whatever was put there first stays.
            if (y < scope.picture.y0 || k < 0 || k >= scope.wallAt.Length || scope.picture.drawn[k]) return;
            // Framed is asked about the height above the ground row, y - gy. When it holds a
            // colour, that colour replaces the wall colour passed in.
            if (Framed(scope.room, foot, y - gy, out var held))
            {
                // The frame in it. None is a hole punched in it.
                if (held.a == 0) { scope.picture.Hole(x, y, gy, Is.Hole); return; }
                // Any held colour with non-zero alpha is drawn in place of the wall colour, and it
                // still passes through Tinted below.
                colour = held;
            }
            scope.picture.Put(x, y, Tinted(colour), gy, Is.Wall, -1, 0f, 0);
            scope.wallAt[k] = true;
        }
        /// <summary>
        /// Hands back part j's image and normals. With no crops, the part's own arrays are
        /// returned. With crops, the part is copied into its crop rectangle on a sheet the size of
        /// the room, and the sheet is returned instead. The sheet lives in the scope and is reused,
        /// so each call wipes what the previous call placed, and a caller keeps only one part's
        /// sheet valid at a time.
        /// </summary>
        static void SheetFor(int j, RectInt room, out Color32[] image, out Color32[] normals, ref SheetScope scope)
        {
            image = scope.parts[j].image;
            normals = scope.bumps[j];
            if (scope.drawn.crops == null) return;
            var w = room.width;
            // The sheet is rebuilt only when none exists yet or the room's width or area has
            // changed. A fresh normals sheet is filled with Unbumped, and on is reset, so that
            // there is no stale rectangle left to clear.
            if (scope.sheet == null || scope.sheetW != w || scope.sheet.Length != w * room.height)
            {
                scope.sheet = new Color32[w * room.height];
                scope.sheetBumps = new Color32[scope.sheet.Length];
                Array.Fill(scope.sheetBumps, Unbumped);
                scope.sheetW = w; scope.on = default;
            }
            // Clears just the rectangle the previous part covered, setting colour to zero and
            // normals to Unbumped, rather than wiping the whole sheet.
            for (var i = 0; i < scope.on.height; i++)
            {
                Array.Clear(scope.sheet, (scope.on.y + i) * w + scope.on.x, scope.on.width);
                Array.Fill(scope.sheetBumps, Unbumped, (scope.on.y + i) * w + scope.on.x, scope.on.width);
            }
            scope.on = scope.drawn.crops[j];
            // Copies row i of the crop from i * width in the part's arrays. For example, with a
            // room 40 wide and a crop at (5, 3) that is 10 wide, row 0 lands at 3 * 40 + 5 = 125.
            // The part's arrays must hold width * height entries, and the crop must lie inside the
            // room.
            for (var i = 0; i < scope.on.height; i++)
            {
                Array.Copy(image, i * scope.on.width, scope.sheet, (scope.on.y + i) * w + scope.on.x, scope.on.width);
                Array.Copy(normals, i * scope.on.width, scope.sheetBumps, (scope.on.y + i) * w + scope.on.x, scope.on.width);
            }
            image = scope.sheet; normals = scope.sheetBumps;
        }
        sealed class Ahead
        {
            public Plan[] plans;
            public List<Poly>[] into;
            public bool stood, waits;
        }
        [Serializable]
        public class Partition
        {
            public Vector2 a, b;
        }
        [Serializable]
        public class RoomLook
        {
            public Vector2 at;
            public string name = "Room";
            public Floor floor;
        }
        [Serializable]
        public class Passage
        {
            public Vector2 a, b;
            public float width = 1f, top = 1.5f;
            public bool arched = true;
            public HeightVolume.Opening.Frame frame = HeightVolume.Opening.Frame.Stone;
            /// <summary>
            /// These two delegates are marked NonSerialized, so Unity does not save them and they
            /// are null until set at runtime.
            /// </summary>
            [NonSerialized] public Func<bool> wanted;
            [NonSerialized] public Action<bool> setWanted;
            public bool floored = true;
            public bool barsA, barsB;
            public bool barTowardB = true;
            public int doorsAt = -1;
            public Fence.DoorStyle doorStyle = Fence.DoorStyle.Banded;
        }
        [Serializable]
        public class Level
        {
            public Floor floor;
            public string name = "Upper Floor";
            public float height = 1.6f;
            public List<Partition> partitions = new List<Partition>();
            public List<HeightVolume.Opening> innerOpenings = new List<HeightVolume.Opening>();
            public List<RoomLook> roomLooks = new List<RoomLook>();
        }
        [Serializable]
        public class Stair
        {
            public int from;
            public Vector2 foot, head;
            public float width = .7f;
            public bool ladder;
        }
        /// <summary>
        /// A row-major block of pixels: At(x, y) reads pixels[y * w + x].
        /// </summary>
        sealed class Cut
        {
            public Color32[] pixels;
            public int w, h;
            int[] _laps;
            public Color32 At(int x, int y) => pixels[y * w + x];
            /// <summary>
            /// Computed on first use over the whole w by h rectangle and then cached. Any change
            /// made to pixels after that first read is not reflected.
            /// </summary>
            public int[] Laps => _laps ??= RoofMoss.Laps(pixels, w, new RectInt(0, 0, w, h));
        }
        sealed partial class Poly
        {
            public Vector2 low, high;
            public bool round, reversed;
            public float Perimeter => run[run.Length - 1];
            /// <summary>
            /// Copies the given points, so later changes to from do not reach the poly, and then
            /// calls Ready to orient it and measure it.
            /// </summary>
            public static Poly Of(List<Vector2> from, bool round)
            {
                var poly = new Poly { round = round };
                poly.points.AddRange(from);
                poly.Ready();
                return poly;
            }
            /// <summary>
            /// Maps a distance along the outline to a point on it. First along is wrapped into the
            /// perimeter, which is floored at 0.0001 so an empty outline does not divide by zero.
            /// Then the first edge whose cumulative end reaches along is found, and the point is
            /// interpolated between that edge's ends. For example, on a unit square, where run is
            /// 0, 1, 2, 3, 4, an along of 5.5 wraps to 1.5 and gives the midpoint of edge 1.
            /// </summary>
            public Vector2 PointAt(float along)
            {
                if (points.Count == 0) return Vector2.zero;
                along = Mathf.Repeat(along, Mathf.Max(.0001f, Perimeter));
                for (var i = 0; i < points.Count; i++)
                    if (along <= run[i + 1] || i == points.Count - 1)
                        return Vector2.Lerp(points[i], points[(i + 1) % points.Count], Mathf.InverseLerp(run[i], run[i + 1], along));
                return points[0];
            }
            /// <summary>
            /// Must be called after points change, because PointAt, Perimeter and Nearest all read
            /// run, low and high. A negative signed area means the points run clockwise, so they
            /// are reversed to run counter-clockwise, and reversed records that this happened.
            /// </summary>
            public void Ready()
            {
                if (Area() < 0f) { points.Reverse(); reversed = true; }
                // run[i] is the distance from points[0] to points[i], and run has one extra entry
                // for the closing edge, which makes run[Count] the perimeter.
                run = new float[points.Count + 1];
                low = high = points.Count > 0 ? points[0] : Vector2.zero;
                for (var i = 0; i < points.Count; i++)
                {
                    run[i + 1] = run[i] + Vector2.Distance(points[i], points[(i + 1) % points.Count]);
                    low = Vector2.Min(low, points[i]);
                    high = Vector2.Max(high, points[i]);
                }
            }
            /// <summary>
            /// Signed area by the shoelace sum, positive for counter-clockwise points. For example,
            /// (0,0), (1,0), (1,1), (0,1) sum to 0 + 1 + 1 + 0 = 2, giving an area of 1.
            /// </summary>
            public float Area()
            {
                var sum = 0f;
                for (var i = 0; i < points.Count; i++)
                {
                    var p = points[i];
                    var q = points[(i + 1) % points.Count];
                    sum += p.x * q.y - q.x * p.y;
                }
                return sum * .5f;
            }
            /// <summary>
            /// Even-odd test that casts a ray toward +x and flips inside at each edge it crosses.
            /// Edges are taken only when they straddle y, so horizontal edges, whose q.y - p.y is
            /// zero, are never divided by.
            /// </summary>
            public bool Inside(float x, float y)
            {
                var inside = false;
                for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
                {
                    var p = points[i];
                    var q = points[j];
                    if (p.y > y != q.y > y && x < (q.x - p.x) * (y - p.y) / (q.y - p.y) + p.x) inside = !inside;
                }
                return inside;
            }
            public void Nearest(float x, float y, out float away, out float along, out Vector2 faces) =>
                Nearest(x, y, out away, out along, out faces, out _);
            /// <summary>
            /// Finds the closest point on any edge. away is its distance, along is its distance
            /// around the outline, edge is that edge's index, and faces is the edge's right-hand
            /// normal, which points outward once Ready has made the points counter-clockwise. On a
            /// tie, the earlier edge is kept. With no points, away is the square root of
            /// float.MaxValue and faces stays down.
            /// </summary>
            public void Nearest(float x, float y, out float away, out float along, out Vector2 faces, out int edge)
            {
                var best = float.MaxValue;
                along = 0f;
                faces = Vector2.down;
                edge = 0;
                for (var i = 0; i < points.Count; i++)
                {
                    var p = points[i];
                    var q = points[(i + 1) % points.Count];
                    var dx = q.x - p.x;
                    var dy = q.y - p.y;
                    var lengthSq = dx * dx + dy * dy;
                    // The projection onto the edge is clamped to the edge's ends, and an edge of
                    // near-zero length falls back to its start point.
                    var t = lengthSq > 1e-9f ? Mathf.Clamp01(((x - p.x) * dx + (y - p.y) * dy) / lengthSq) : 0f;
                    var ox = x - (p.x + dx * t);
                    var oy = y - (p.y + dy * t);
                    var distSq = ox * ox + oy * oy;
                    if (distSq >= best) continue;
                    best = distSq;
                    edge = i;
                    var length = Mathf.Sqrt(lengthSq);
                    along = run[i] + length * t;
                    // (dy, -dx) over the length: for the counter-clockwise edge (0,0) to (1,0)
                    // this is (0, -1), which points out of the shape.
                    faces = length > 1e-6f ? new Vector2(dy / length, -dx / length) : Vector2.down;
                }
                away = Mathf.Sqrt(best);
                // A round poly keeps the distance measured to its edges but replaces faces with
                // the normal of the ellipse that fills its bounds. Each radius is at least 1,
                // which avoids dividing by zero on a flat outline. The direction is left alone at
                // the exact centre.
                if (!round) return;
                var centre = (low + high) * .5f;
                var radii = Vector2.Max((high - low) * .5f, Vector2.one);
                var normal = new Vector2((x - centre.x) / (radii.x * radii.x), (y - centre.y) / (radii.y * radii.y));
                if (normal.sqrMagnitude > 1e-12f) faces = normal.normalized;
            }
        }

        public Wall upperWall = Wall.Planks;
        [Tooltip("A colour washed over its stone and its plaster - ochre, rose, grey - as strong as its alpha. Clear leaves it as it is.")]
        public Color tint = new Color(1, .82f, .5f, 0);
        [Tooltip("A stone wall standing on the ground: its lowest course of stones stands out from it, with a ledge along the top - broken at its doors.")]
        public bool plinth = true;
        [Tooltip("A flat top has battlements round it.")]
        public bool battlements = true;
        [Tooltip("How far a roof hangs out past the walls, pixels - where the volume does not say."), Range(0, 12)]
        public int eaves = 5;
        [Tooltip("What the ends of a gable roof are.")]
        public Gable gables = Gable.Timber;
        [Tooltip("Its roof and the roof of any building it touches, as high as it, are one roof - running round the corner from one onto the other.")]
        public bool joinsRoofs = true;
        [HideInInspector] public List<bool> parapetSides = new List<bool>();
        [Tooltip("Its walls drawn on down past their foot, into the ground - only drawn so: where it stands on an edge, to hug the rock under it. One depth for each of as many places spaced evenly round its foot, world units, blended between them; dragged in the scene. Empty: none.")]
        public List<float> sink = new List<float>();
        [HideInInspector] public List<Level> levels = new List<Level>();
        [HideInInspector] public List<Stair> stairs = new List<Stair>();
        [HideInInspector] public List<Level> cellars = new List<Level>();
        [HideInInspector] public List<Stair> cellarStairs = new List<Stair>();
        [HideInInspector] public List<Partition> partitions = new List<Partition>();
        [HideInInspector] public List<Passage> passages = new List<Passage>();
        [HideInInspector] public List<HeightVolume.Opening> innerOpenings = new List<HeightVolume.Opening>();
        [HideInInspector] public List<RoomLook> roomLooks = new List<RoomLook>();
        [Header("Age")]
        [Tooltip("Damp and moss up the foot of its walls - more by water - and moss on its roof. 0 none."), Range(0, 1)]
        public float moss = .5f;
        [Tooltip("What colour its render is.")] public Color renderColour = new Color(0.86f, 0.80f, 0.68f);
        [Header("All Of It")]
        [Tooltip("Nobody walks through its walls, and nobody finds a way through them.")]
        public bool blocksWay = true;
        [Tooltip("Different numbers, different stains.")] public int seed = 1;
        /// <summary>
        /// These statics are shared by every Building, as are the scratch lists and caches below.
        /// </summary>
        static int _feetFrame = -1, _chamberedAt = -1;
        static readonly Vector2[] Corners4 = new Vector2[4];
        static readonly List<Building> BareRow = new List<Building>();
        static int _bareRowFrame = -1, _bareRowChanges = -1;
        /// <summary>
        /// Public list, readable from outside the class.
        /// </summary>
        public static readonly List<Building> All = new List<Building>();
        static readonly List<Vector2> Outline = new List<Vector2>();
        /// <summary>
        /// Cache of pixel arrays keyed by texture, shared across all buildings.
        /// </summary>
        static readonly Dictionary<Texture2D, Color32[]> Read = new Dictionary<Texture2D, Color32[]>();
        static readonly Color32 Within = new Color32(0x1e, 0x19, 0x16, 0xff);
        static readonly Color32 Muntin = new Color32(0x38, 0x28, 0x1e, 0xff);
        static readonly Color32 Iron = new Color32(0x2c, 0x2a, 0x2c, 0xff);
        static readonly Color32 Glass = new Color32(0x4a, 0x68, 0x74, 0xff);
        static readonly Color32 GlassLit = new Color32(0x68, 0x8a, 0x94, 0xff);
        static readonly Color32 GlassDark = new Color32(0x38, 0x50, 0x5c, 0xff);
        static readonly Color32 Gap = new Color32(0x2c, 0x20, 0x18, 0xff);
        static readonly Color32 Line = new Color32(0x4e, 0x46, 0x3e, 0xff);
        static readonly Color32 DarkWood = new Color32(0x34, 0x26, 0x1c, 0xff);
        static readonly Color32 LitWood = new Color32(0x60, 0x46, 0x30, 0xff);
        static readonly Color32 MossLit = new Color32(0x68, 0x7e, 0x38, 0xff);
        static readonly Color32 MossMid = new Color32(0x4e, 0x64, 0x2c, 0xff);
        static readonly Color32 MossDark = new Color32(0x36, 0x4a, 0x22, 0xff);
        static readonly Color32 MossDeep = new Color32(0x28, 0x38, 0x1c, 0xff);
        static readonly Color32 Mud = new Color32(0x3a, 0x2c, 0x1e, 0xff);
        static readonly Color32 Damp = new Color32(0x18, 0x16, 0x10, 0xff);
        static readonly Color32 Soot = new Color32(0x16, 0x12, 0x10, 0xff);
        static int _mainThread = -1;
        /// <summary>
        /// Eight offsets round a point: the four axis offsets are 3 long, and the diagonals (2, 2)
        /// are about 2.83 long.
        /// </summary>
        static readonly Vector2[] Round =
        {
            new Vector2(3, 0), new Vector2(-3, 0), new Vector2(0, 3), new Vector2(0, -3),
            new Vector2(2, 2), new Vector2(-2, 2), new Vector2(2, -2), new Vector2(-2, -2),
        };
        static readonly List<Building> Primed = new List<Building>();
        static readonly Color32 Slit = new Color32(0x16, 0x12, 0x0f, 0xff);
        static readonly Color32 Mouth = new Color32(0x14, 0x12, 0x10, 0xff);
        static readonly Color32 Lichen = new Color32(0xb0, 0xa4, 0x54, 0xff);
        static readonly Color32 LichenPale = new Color32(0x96, 0xa0, 0x60, 0xff);
        static readonly Color32[] Tufts =
        {
            new Color32(0x40, 0x56, 0x22, 0xff), new Color32(0x56, 0x70, 0x2c, 0xff), new Color32(0x76, 0x8c, 0x3a, 0xff),
        };
        static readonly Color32 Bed = new Color32(0x30, 0x2a, 0x24, 0xff);
        static readonly Color32 Ashlar = new Color32(0xb0, 0xa4, 0x90, 0xff);
        static readonly Color32 AshlarGrey = new Color32(0xa0, 0x9d, 0x96, 0xff);
        static readonly Color32 Scar = new Color32(0x46, 0x3e, 0x34, 0xff);
        static readonly Color32 Dirt = new Color32(0x22, 0x1e, 0x16, 0xff);
        static readonly Color32[] Hays =
        {
            new Color32(0x54, 0x48, 0x28, 0xff), new Color32(0x76, 0x66, 0x38, 0xff),
            new Color32(0x94, 0x82, 0x4a, 0xff), new Color32(0xac, 0x9a, 0x5e, 0xff),
        };
        static readonly Color32 Char = new Color32(0x20, 0x1c, 0x1a, 0xff);
        static readonly Color32 CharDeep = new Color32(0x0e, 0x0c, 0x0c, 0xff);
        static readonly Color32 Ash = new Color32(0x60, 0x5c, 0x56, 0xff);
        static readonly Color32 Pit = new Color32(0x0c, 0x0a, 0x09, 0xff);
        static readonly Color32 Rope = new Color32(0x8a, 0x74, 0x50, 0xff);
        static readonly Color32[] Gravel =
        {
            new Color32(0x34, 0x30, 0x2b, 0xff), new Color32(0x4a, 0x44, 0x3c, 0xff),
            new Color32(0x5e, 0x57, 0x4c, 0xff), new Color32(0x75, 0x6c, 0x5e, 0xff),
        };
        static readonly Color32[] Water =
        {
            new Color32(0x28, 0x34, 0x36, 0xff), new Color32(0x3a, 0x4c, 0x4e, 0xff),
            new Color32(0x56, 0x6c, 0x6a, 0xff), new Color32(0x96, 0xaa, 0xa4, 0xff),
        };
        static readonly Color32 Gilt = new Color32(0xb0, 0x8c, 0x3e, 0xff);
        /// <summary>
        /// The 16 entries of the standard 4 by 4 Bayer ordered-dither matrix, each from 0 to 15.
        /// </summary>
        static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
        /// <summary>
        /// The flat normal-map colour with zero alpha. SheetFor uses it to blank the normals sheet
        /// wherever no part lies.
        /// </summary>
        static readonly Color32 Unbumped = new Color32(0x80, 0x80, 0xff, 0x00);
        static readonly List<Building> Storeyed = new List<Building>();
        static readonly Color32 Shut = new Color32(0x0a, 0x08, 0x07, 0xff);
        static readonly Dictionary<SortingGroup, (int, int)> Unlayered = new Dictionary<SortingGroup, (int, int)>();
        public static readonly List<Building> Floors = new List<Building>();

        /// <summary>
        /// Starts true, so a new instance begins marked stale.
        /// </summary>
        bool _stale = true;
        readonly List<GameObject> _pieces = new List<GameObject>();
        readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();
        /// <summary>
        /// Cache of cut pixel blocks keyed by their rectangle.
        /// </summary>
        readonly Dictionary<RectInt, Cut> _cuts = new Dictionary<RectInt, Cut>();
        readonly Dictionary<Wall, Color32> _averages = new Dictionary<Wall, Color32>();
        readonly List<Vector2> _points = new List<Vector2>();
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        float[] _run = new float[0];
        readonly List<Building> _linked = new List<Building>();
        int _drivenAt = -10, _drivenRoom = -1;
        readonly Dictionary<long, List<(Building of, int at, int away)>> _joinedOf = new Dictionary<long, List<(Building, int, int)>>();
        readonly Dictionary<string, SpriteRenderer> _joinedDarks = new Dictionary<string, SpriteRenderer>();
        readonly List<Building> _merged = new List<Building>();
        int _parapetAt = -1;
        readonly List<Shell> _shells = new List<Shell>();
        readonly List<Building> _joined = new List<Building>();
        readonly List<(int, float)> _near = new List<(int, float)>();
        Matrix4x4 _toLocal = Matrix4x4.identity;
        Matrix4x4 _toWorld = Matrix4x4.identity;
        Vector3 _lossy = Vector3.one;
        readonly List<Building> _neighbours = new List<Building>();
        readonly List<Building> _over = new List<Building>();
        readonly List<Building> _under = new List<Building>();
        readonly List<int> _courses = new List<int>();
        readonly Dictionary<RectInt, Cut> _barked = new Dictionary<RectInt, Cut>();
        public readonly List<Vector3> poleTops = new List<Vector3>();
        readonly List<Solid> _solids = new List<Solid>();
        readonly List<int> _fronts = new List<int>();
        readonly List<(Vector2 from, Vector2 tip, float hang, float reach)> _mouths = new List<(Vector2 from, Vector2 tip, float hang, float reach)>();
        readonly List<Marking> _marks = new List<Marking>();
        readonly List<Vector4> _spans = new List<Vector4>();
        Plan _planHere = new Plan();
        readonly List<Plan> _plans = new List<Plan>();
        int _firstUp = int.MaxValue;
        readonly Dictionary<Stair, Vector2> _offHere = new Dictionary<Stair, Vector2>();
        readonly Dictionary<Stair, (Vector3 from, Vector3 to)> _stairsAt = new Dictionary<Stair, (Vector3 from, Vector3 to)>();
        WaterArea.Shore _shore = new WaterArea.Shore();
        Overgrowth[] _growing = Array.Empty<Overgrowth>();
        /// <summary>
        /// NonSerialized, so Unity does not save it and it starts at -1 each time the object is
        /// loaded.
        /// </summary>
        [NonSerialized] public int stub = -1;
        readonly List<SpriteRenderer> _overStub = new List<SpriteRenderer>();
        float _overShown = 1f;
        int _insideAsked = -10;
        readonly List<SpriteRenderer> _passageSides = new List<SpriteRenderer>();
        float _insideShown = 1f;
        readonly List<Building> _insideCuts = new List<Building>();
        int _within = -1;
        readonly List<SpriteRenderer> _seen = new List<SpriteRenderer>();
        int _inRoom = -1, _inAlso = -1;
        int _peekHole = -1, _peekShare = -1;
        readonly Dictionary<Steps, int> _flights = new Dictionary<Steps, int>();
        readonly Dictionary<Steps, Stair> _stairOf = new Dictionary<Steps, Stair>();
        int _blending = -1;
        readonly List<Faded> _faded = new List<Faded>();
        readonly Dictionary<Stair, SpriteRenderer> _pairs = new Dictionary<Stair, SpriteRenderer>();
        readonly List<(SpriteRenderer, bool, bool)> _doors = new List<(SpriteRenderer, bool, bool)>();
        readonly Dictionary<Player.Character, int> _layered = new Dictionary<Player.Character, int>();
        readonly List<EdgeCollider2D> _lowMouths = new List<EdgeCollider2D>();
        readonly List<Collider2D> _attached = new List<Collider2D>();
        readonly List<Vector4> _sights = new List<Vector4>();
        readonly List<Vector4> _blocks = new List<Vector4>();
        readonly List<float> _into = new List<float>();
        readonly List<Core.Doorways.Way> _ways = new List<Core.Doorways.Way>();
        readonly List<(float, float)> _gaps = new List<(float, float)>();
        int _phase = -1;
        readonly List<float> _fronted = new List<float>();
        readonly HashSet<Vector2Int> _picked = new HashSet<Vector2Int>();
        readonly Dictionary<int, (Vector2 from, Vector2 to)> _doorEnds = new Dictionary<int, (Vector2, Vector2)>();
        readonly Dictionary<int, Interaction.Lock> _locks = new Dictionary<int, Interaction.Lock>();
        readonly Dictionary<Vector2Int, int> _boardsOff = new Dictionary<Vector2Int, int>();
        readonly Dictionary<int, BoardedDoor> _boards = new Dictionary<int, BoardedDoor>();
        readonly List<int> _boxes = new List<int>();
        /// <summary>
        /// Keyed by an int, and each entry holds an inside count together with two int arrays.
        /// </summary>
        readonly Dictionary<int, (int inside, int[] sides, int[] inches)> _roomSizes = new Dictionary<int, (int, int[], int[])>();
    }
}
