/*
 * Models a solid shape standing on the ground (a box, barrel, sphere, or polygon with walls and an
 * optional roof) and keeps a static spatial index of every enabled one. Per-shape queries (TopAt,
 * WallTopAt, SolidAt, Contains, the outline methods) work from the serialized fields in the
 * shape's local plane, with heights measured from the ground. Enabling, disabling, MarkChanged,
 * OnValidate and some setters only queue the shape through Pending. Refresh, at most once a frame
 * in play, applies those queues through Reread, or refiles everything through Full and Sort, and
 * updates the cached position, reach, top, reveal state and version counters. Static queries
 * (Near, Gather, SolidAtAny, HittableNear, Cover) call Refresh, rebuild the grid of CellSize cells
 * if it is stale, then read cells and the body list, while TakeChanges lets readers replay the
 * changed areas from a ring log.
 */
using System.Collections.Generic;
using Player;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Serialization;

namespace WorldLight
{
    /// <summary>Solid geometry that shade casts on and onto. A box stands on the ground and its sides are just planes, so a box drawn
    /// in a shade is painted like anything else and the art shows where the shadow lands. A polygon comes up out of the ground -
    /// a wall, or a house with its front cut away - and its top can be level or sloped.</summary>
    [ExecuteAlways]
    public class HeightVolume : MonoBehaviour, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Every geometric query switches on this: Box takes its footprint from size, Barrel from
        /// radius and depth, Sphere from SphereAxes, and Polygon from points.
        /// </summary>
        public enum Shape
        {
            Box,

            [Tooltip("A cylinder with a flat top and bottom - tree trunks, posts, towers.")]
            Barrel,
            Sphere,

            [Tooltip("Any footprint you draw point by point.")]
            Polygon
        }

        /// <summary>
        /// RoofProfile gives a height only for RidgeX, RidgeY, Peak, Dome and Shed. Every other
        /// value falls to its default case and adds no height at any point.
        /// </summary>
        public enum RoofShape
        {
            Flat,

            [InspectorName("Gable (ridge left-right)")]
            RidgeX,

            [InspectorName("Gable (ridge front-back)")]
            RidgeY,

            [Tooltip("Up to a point in the middle - a pyramid on a box, a cone on a barrel.")]
            Peak,
            Dome,

            [Tooltip("One slope, low at the front and high at the back.")]
            Shed,

            [Tooltip("No roof: the walls stand open at the top.")]
            None,

            Gabled,

            Crossed
        }

        /// <summary>How a SeenAt caller came through: past the ground, down onto the top, or into the side wall.</summary>
        public enum Seen { Ground, Top, Side }

        /// <summary>What of the shape the light treats as drawn.</summary>
        public enum SeenAs
        {
            [Tooltip("The whole shape is what is drawn there.")]
            Shape,

            [InspectorName("Its Sprites")][Tooltip("Only the pixels of its sprites - lit as the shape; everywhere else the light looks past it.")]
            Sprites,

            [InspectorName("Nothing (only blocks light)")][Tooltip("It throws shadows and blocks light, but is never what is drawn.")]
            Nothing
        }

        /// <summary>
        /// The index keeps a reach and top read from these fields. After changing any of them at
        /// runtime, call MarkChanged; otherwise the still-shape index only notices through its slow
        /// sampling in Reread (Quietly and Rebox).
        /// </summary>
        public Shape shape;

        [Tooltip("Box: how wide and how deep it is on the ground.")]
        public Vector2 size = new Vector2(4f, 2.5f);

        [Tooltip("Barrel and sphere: how far out it reaches.")]
        [Min(0.01f)] public float radius = 0.35f;

        [Tooltip("Barrel and sphere: how deep its footprint looks, as a share of its width. The camera sees the ground at an angle, so something round stands on an ellipse - 1 is a circle, as if seen from straight above.")]
        [Range(0.2f, 1f)] public float depth = 0.5f;

        [Tooltip("Sphere: stretched along each way - across, back along the ground, and up. 1, 1, 1 is a ball.")]
        public Vector3 stretch = Vector3.one;

        [Tooltip("Polygon: the footprint on the ground, relative to this object.")]
        public List<Vector2> points = new List<Vector2> { new Vector2(-2f, -1.25f), new Vector2(2f, -1.25f), new Vector2(2f, 1.25f), new Vector2(-2f, 1.25f) };

        /// <summary>
        /// A negative value means nothing to carry over. OnAfterDeserialize copies any value of 0
        /// or more into all four overhang sides and resets this to -1, so data stored under the
        /// single old field loads as equal overhangs once.
        /// </summary>
        [FormerlySerializedAs("overhang")] [HideInInspector] [SerializeField] float legacyOverhang = -1f;

        [Tooltip("Polygon: how much higher than Sides Up To the walls reach at each point, in the points' order - negative is lower. The top runs straight along each wall between two points and smoothly across the inside.")]
        public List<float> pointRises = new List<float>();

        [Tooltip("Height of the top of its sides - the walls, the barrel's rim. The roof goes on top.")]
        [FormerlySerializedAs("wallHeight")]
        public float height = 2f;

        [Tooltip("What sits on top of the sides.")]
        public RoofShape roof;

        [Tooltip("Where the top of the roof is, across it: -1 the left / front edge, 0 the middle, 1 the right / back edge. A gable's ridge only moves front-back (or left-right when it runs front-back).")]
        public Vector2 roofPeak;

        /// <summary>
        /// With 0.95, the shorter side in Bend has a length of at least 0.05, so the profile can be
        /// at most about 20 times steeper on that side.
        /// </summary>
        public const float MaxPeak = 0.95f;

        [Tooltip("How far the roof rises above the sides.")]
        public float roofRise = 1.5f;

        [Tooltip("How thick the roof is where it hangs out past the sides - light gets in under it.")]
        [Min(0.01f)] public float roofThickness = 0.2f;
        /// <summary>
        /// InsideRoom treats any point closer than this to an outline edge as wall rather than
        /// room.
        /// </summary>
        public float wallThickness = 0.25f;

        [Tooltip("How much of the walls facing the camera still shows while inside - the strip the art draws along the front of the room.")]
        [Min(0f)] public float frontStub = 0.3f;

        /// <summary>
        /// InOpening tests each entry as a box aligned with the local axes (size.x along local x,
        /// size.y along local y) and spanning from bottom to top in height. SolidAt counts a point
        /// inside one as air while it is below the wall top.
        /// </summary>
        public List<Opening> openings = new List<Opening>();

        [Tooltip("How far the roof reaches out past each side. Its slope carries on down, so the eaves hang lower than the wall tops.")]
        [Min(0f)] public float overhangLeft;
        [Min(0f)] public float overhangRight;
        [Tooltip("The side facing the camera - down the screen.")]
        [Min(0f)] public float overhangFront;
        [Tooltip("The far side - up the screen.")]
        [Min(0f)] public float overhangBack;

        /// <summary>
        /// A sphere never has an overhang, whatever these fields hold.
        /// </summary>
        public bool HasOverhang => shape != Shape.Sphere && MaxOverhang > 0f;

        /// <summary>
        /// ReachAt adds this to the farthest footprint corner, so the indexed reach covers eaves on
        /// every side.
        /// </summary>
        public float MaxOverhang => Mathf.Max(Mathf.Max(overhangLeft, overhangRight), Mathf.Max(overhangFront, overhangBack));

        /// <summary>How far the roof reaches out past a side whose outward direction - past the walls - is this.</summary>
        public float OverhangToward(Vector2 outward) => Toward(outward, new Vector4(overhangLeft, overhangRight, overhangFront, overhangBack));

        /// <summary>Walls round an empty room, so light through a window lands on the floor inside.</summary>
        [Tooltip("Walls round an empty room, so light through a window lands on the floor inside.")]
        public bool hollow;

        [Tooltip("Arrows fly straight through it - a tree's canopy, a bush. It still blocks the light.")]
        public bool ignoredByHits;

        /// <summary>
        /// FromGrid leaves it out of grid results. Bodies are added from MoverList without this
        /// test.
        /// </summary>
        [System.NonSerialized] public bool unlit;
        /// <summary>
        /// The SolidAtAny overload with clearFrom skips a parapet when the tested point is within
        /// clearWithin of clearFrom.
        /// </summary>
        [System.NonSerialized] public bool parapet;

        [Tooltip("Off: it never darkens itself - its own shadow does not fall on it. Other things still shade it.")]
        public bool selfShadow = true;

        /// <summary>
        /// A negative value turns the cap off. Otherwise Cover, when not looking at everything,
        /// lowers a shape's top to this height before testing.
        /// </summary>
        [System.NonSerialized] public float cutHeight = -1f;

        [Tooltip("What an arrow meets - how often it sticks, glances off or snaps.")]
        public Core.Enums.HitMaterial material = Core.Enums.HitMaterial.Wood;

        [Tooltip("What of it the light treats as drawn. Its Sprites fits a character exactly - the shape only counts on its sprite's pixels.")]
        public SeenAs seenAs = SeenAs.Shape;

        [Tooltip("Its Sprites: the sprites that are it. Empty = the ones under this object, or under its parent when it has none.")]
        public List<SpriteRenderer> sprites = new List<SpriteRenderer>();
        /// <summary>
        /// Cache of the sprites found by searching. In play it is reused once it is non-empty.
        /// </summary>
        readonly List<SpriteRenderer> _found = new List<SpriteRenderer>();
        /// <summary>
        /// Frame of the last search that found nothing. It starts at int.MinValue so the first call
        /// searches; SeenSprites subtracts it as a long so that value cannot overflow.
        /// </summary>
        int _foundNoneAt = int.MinValue;

        [Tooltip("Joins with the other merging shapes under the same parent into one building - walls between them are left out, so an L-shaped house from two boxes is one room. They are seen into together.")]
        public bool mergeWalls;

        [Tooltip("Where it starts above the ground - a bridge, an overhang, a canopy.")]
        public float baseHeight;

        [System.NonSerialized] public bool shadesFrontOnly;

        [System.NonSerialized] public int lightGroup;

        /// <summary>Asked about a point inside this shape - a world point and its height above the ground. When it says something
        /// is there, the shape does not block there. Set from outside.</summary>
        [System.NonSerialized] public System.Func<Vector2, float, bool> airAt;

        [System.NonSerialized] public Renderer covers;

        /// <summary>
        /// OnBody caches its answer the first time it is read, so this must be set before then to
        /// count.
        /// </summary>
        [System.NonSerialized] public bool mover;

        [System.NonSerialized] public float rimIn;
        [System.NonSerialized] public float rimOut;
        /// <summary>
        /// TopHeight uses the larger of this and the roof rise above the highest wall.
        /// </summary>
        [System.NonSerialized] public float rimHigh;

        /// <summary>Per edge of a polygon: false where the rim along it is left out. Null draws every rim.</summary>
        [System.NonSerialized] public List<bool> rimSides;

        [Tooltip("While this fades out - the roof hiding as the player walks in - the light sees into the room. The roof still throws its shadow. Empty = the Player Opacity beside it, the building's own roof fade.")]
        public SpriteRenderer revealedWhenHidden;
        /// <summary>
        /// Filled by RoofFade; _lookedForRoofFade records that the lookup has run.
        /// </summary>
        Environment.PlayerOpacity _roofFade;
        bool _lookedForRoofFade;

        /// <summary>
        /// Backing field for revealedBy. Its setter queues a Touching pass so the next Reread
        /// reruns Classify and moves the shape into or out of Revealable.
        /// </summary>
        [System.NonSerialized] System.Func<bool> _revealedBy;

        /// <summary>Asked instead of the roof fade whether it is seen into.</summary>
        public System.Func<bool> revealedBy
        {
            get => _revealedBy;
            set
            {
                _revealedBy = value;
                if (_listed) Pending(Touching);
            }
        }

        // What a cell of the plan holds. PlanOpen and above is an opening through the wall, as high above the base as the
        // value past PlanOpen.
        public const float PlanOutside = -1f;
        /// <summary>
        /// The values are spaced whole numbers apart so PlanAt callers can compare loosely: SolidAt
        /// treats anything above -0.5 as on the plan and uses Mathf.Approximately for PlanRoom.
        /// </summary>
        public const float PlanSolid = 0f;

        public const float PlanWall = 1f;

        // The strip of the walls facing the camera that still shows from inside.
        public const float PlanFront = 2f;
        public const float PlanRoom = 3f;
        /// <summary>
        /// An opening cell stores PlanOpen plus its height above the base. For example 11.5 is an
        /// opening whose top is 1.5 above baseHeight.
        /// </summary>
        public const float PlanOpen = 10f;
        /// <summary>
        /// Plan cells per world unit. PlanAt floors world*32, so x 1.5 falls in column 48 before
        /// the frame offset is taken off.
        /// </summary>
        public const int PlanPixels = 32;
        /// <summary>
        /// Row-major, frame.width by frame.height. It is the caller's array, held by reference.
        /// </summary>
        [System.NonSerialized] float[] _plan;
        /// <summary>
        /// In plan cells, not world units: x and y are the world corner times PlanPixels.
        /// </summary>
        [System.NonSerialized] RectInt _planFrame;
        [System.NonSerialized] Texture2D _planTexture;

        public RectInt PlanFrame => _planFrame;

        /// <summary>The plan on the GPU - one RFloat texel per cell, Point-sampled, clamped at its edges. Null until SetPlan
        /// is given one.</summary>
        public Texture2D PlanTexture => _planTexture;

        /// <summary>
        /// While true, SolidAt and InOwnRoom answer from the plan cells instead of from the walls
        /// and InsideRoom.
        /// </summary>
        public bool HasPlan => _plan != null;

        /// <summary>Holes in its walls the light looks through into its room. Filled from outside.</summary>
        [System.NonSerialized] public List<LightHole> lightHoles;

        /// <summary>
        /// Filled from outside; no member of this class reads these fields.
        /// </summary>
        public struct LightHole
        {
            public Vector2 at;
            public Vector2 inward;

            /// <summary>Half its width, along the wall.</summary>
            public float half;
            public float bottom;
            public float top;

            /// <summary>Into the building, from the wall.</summary>
            public float deep;

            /// <summary>1 an arch, 0 flat.</summary>
            public float arch;
            public bool sky;
        }

        [System.NonSerialized] public bool inDoorway;

        [System.NonSerialized] public HeightVolume lightHost;

        [System.NonSerialized] public float lightRaise;

        /// <summary>Where an open cell of the plan starts above the base.</summary>
        [System.NonSerialized] public float lightFoot;
        [System.NonSerialized] public float lightFloor;
        /// <summary>
        /// A null array or an empty frame clears the plan and frees its texture. Otherwise the
        /// texture is made anew when the size changes or it is no longer readable. Because Apply
        /// below marks it unreadable, every later call builds a fresh one. Afterwards PlanAt reads
        /// the array the caller still holds, while the texture keeps the values it was given here.
        /// </summary>
        public void SetPlan(float[] cells, RectInt frame)
        {
            _plan = cells;
            _planFrame = frame;

            if (cells == null || frame.width <= 0 || frame.height <= 0)
            {
                _plan = null;
                if (_planTexture != null)
                {
                    // Destroy can only be used in play; in edit mode the texture must go through
                    // DestroyImmediate.
                    if (Application.isPlaying) Destroy(_planTexture);
                    else DestroyImmediate(_planTexture);
                }
                _planTexture = null;
                MarkChanged();
                return;
            }

            if (_planTexture == null || _planTexture.width != frame.width || _planTexture.height != frame.height || !_planTexture.isReadable)
            {
                if (_planTexture != null)
                {
                    if (Application.isPlaying) Destroy(_planTexture);
                    else DestroyImmediate(_planTexture);
                }

                // RFloat with linear colour and no mipmaps stores each cell as one exact float.
                // Point filtering and clamping stop neighbouring cells from blending on the GPU.
                _planTexture = new Texture2D(frame.width, frame.height, TextureFormat.RFloat, false, true)
                {
                    name = "Building Light Plan",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            // SetPixelData takes the floats as they are, so cells must hold at least width*height
            // values for an RFloat texture of this size.
            _planTexture.SetPixelData(cells, 0);
            _planTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // A plan changes what SolidAt answers, so the shape is marked changed for the index
            // and its readers.
            MarkChanged();
        }

        /// <summary>
        /// The texture is hidden and never saved, so it has to be freed here with the shape.
        /// </summary>
        void OnDestroy()
        {
            if (_planTexture == null) return;
            if (Application.isPlaying) Destroy(_planTexture);
            else DestroyImmediate(_planTexture);
            _planTexture = null;
        }

        /// <summary>What the cell under a world point says - one of the Plan* heights - or Outside off the footprint.</summary>
        public float PlanAt(Vector2 world)
        {
            // Converts the world point to plan cells and takes the frame's origin off. Example:
            // frame x 40, world x 1.5 gives column 48 - 40 = 8.
            if (_plan == null) return PlanOutside;

            var column = Mathf.FloorToInt(world.x * PlanPixels) - _planFrame.x;
            var row = Mathf.FloorToInt(world.y * PlanPixels) - _planFrame.y;
            return column >= 0 && row >= 0 && column < _planFrame.width && row < _planFrame.height
                ? _plan[row * _planFrame.width + column]
                : PlanOutside;
        }

        // ---------------------------------------------------------------- the index of all shapes

        /// <summary>All enabled ones, in the order they joined.</summary>
        public static readonly List<HeightVolume> All = new List<HeightVolume>();

        /// <summary>A number that changes whenever any still shape is changed, joins or goes.</summary>
        public static int Changes { get; private set; }

        /// <summary>
        /// Bumped once per refresh when the still world changed or a shape's reveal flipped.
        /// MovingVersion is bumped when a body moved, and MoverSetVersion when the set or order of
        /// bodies changed. Readers compare these to the last values they saw.
        /// </summary>
        public static int StaticVersion { get; private set; }
        public static int MovingVersion { get; private set; }
        public static int MoverSetVersion { get; private set; }

        /// <summary>
        /// Given from a rising counter each time the shape becomes listed in OnEnable, so a shape
        /// that is re-enabled gets a new, larger order. Bodies and grid cells are kept sorted by
        /// it.
        /// </summary>
        internal int Order { get; private set; }

        // Where it stood, how far it reaches and how high it goes, as last read.
        Vector2 _at;
        float _reach;
        float _top;
        /// <summary>
        /// In edit mode, whether it is active and enabled; in play it is set true at every read.
        /// </summary>
        bool _live;
        /// <summary>
        /// Larger of the absolute lossy x and y scale at the last read, so ReachAt covers
        /// non-uniform scales.
        /// </summary>
        [System.NonSerialized] float _scale = 1f;

        // A box round its footprint in the world, for quick misses.
        [System.NonSerialized] Vector2 _footMin;
        [System.NonSerialized] Vector2 _footMax;
        /// <summary>
        /// Box builds the world box lazily on the next SolidAt. Until then the bounds are infinite,
        /// which means no early reject.
        /// </summary>
        [System.NonSerialized] bool _boxDue;
        [System.NonSerialized] Vector2 _boxMin = Vector2.negativeInfinity;
        [System.NonSerialized] Vector2 _boxMax = Vector2.positiveInfinity;
        /// <summary>
        /// Makes the reshaped-without-MarkChanged warning in Rebox appear once per run.
        /// </summary>
        static bool _outwornSaid;

        [System.NonSerialized] Transform _t;
        bool _revealed;
        /// <summary>
        /// Compared against _stamp in FromGrid, so a shape filed in several cells is returned once
        /// per query.
        /// </summary>
        int _visited;

        const int NotFiled = 0;
        const int FiledStill = 1;
        const int FiledBody = 2;
        /// <summary>
        /// NotFiled, FiledStill or FiledBody. It only counts while _filedIn equals _filedNow (see
        /// Filed).
        /// </summary>
        [System.NonSerialized] int _filed;
        /// <summary>
        /// The _filedNow value at filing. Sort raises _filedNow, which voids every earlier filing
        /// at once without visiting the shapes.
        /// </summary>
        [System.NonSerialized] int _filedIn = -1;
        [System.NonSerialized] int _filedOrder;
        /// <summary>
        /// Index in Statics, so Unslot removes the shape by swapping with the last entry instead of
        /// searching.
        /// </summary>
        [System.NonSerialized] int _stillSlot = -1;
        [System.NonSerialized] int _revealSlot = -1;
        /// <summary>
        /// The Reread pass in which it was last read. It keeps a shape from being read twice in one
        /// pass through the sampling loops.
        /// </summary>
        [System.NonSerialized] int _readPass = -1;
        /// <summary>
        /// Cell range it is filed in. UnfileCells walks this same range, so it must stay what
        /// FileCells used.
        /// </summary>
        [System.NonSerialized] Vector2Int _cellMin;
        [System.NonSerialized] Vector2Int _cellMax;

        /// <summary>
        /// Bit flags in _waiting. Each marks which queue (Joined, Gone or Touched) already holds
        /// the shape, so Pending never adds it twice.
        /// </summary>
        const int Joining = 1;
        const int Leaving = 2;
        const int Touching = 4;
        [System.NonSerialized] int _waiting;
        /// <summary>
        /// Set by MarkChanged, OnValidate and the lift setter. When Reread takes the shape off
        /// Touched, this decides between a full re-read with Moved and a plain Classify.
        /// </summary>
        [System.NonSerialized] bool _reshaped;

        /// <summary>
        /// World units per grid cell. A shape at (3,3) with reach 2 spans from (1,1) to (5,5), so
        /// it is filed in cells (0,0) to (1,1).
        /// </summary>
        const float CellSize = 4f;
        static int _stamp;
        /// <summary>
        /// Set by MarkChanged on a body. The next refresh bumps MovingVersion even if no transform
        /// moved.
        /// </summary>
        static bool _bodyChanged;
        static float _tallest;

        /// <summary>
        /// Must stay a power of two: log slots are picked with index &amp; (LogSize - 1). It also
        /// caps the steps Cover takes down one column.
        /// </summary>
        const int LogSize = 4096;
        static int _logged;
        static int _logFloor;

        /// <summary>
        /// How many still shapes are checked for a transform change per frame. With 1024 still
        /// shapes, each is checked about every fourth frame.
        /// </summary>
        const int StaticsAFrame = 256;
        /// <summary>
        /// How many still shapes per frame are checked for a changed reach or top that nobody
        /// reported.
        /// </summary>
        const int QuietAFrame = 32;
        static int _staticAt;
        static int _quietAt;
        static float _staticTallest;
        /// <summary>
        /// Set when the tallest still shape may have left or shrunk. TallestAgain then rescans
        /// Statics instead of trusting _staticTallest.
        /// </summary>
        static bool _tallestStale;
        static int _filedNow;
        /// <summary>
        /// False until the first full refile in play. Until then, and always in edit mode, Reread
        /// refiles everything.
        /// </summary>
        static bool _filing;
        static int _pass;
        static bool _stillChanged;
        static bool _bodiesChanged;
        static int _checkAt;
        static bool _misfiledSaid;
        static bool _unsaidSaid;
        static bool _fadesKept;
        static int _orders;
        /// <summary>
        /// While true, FileCells and UnfileCells leave Grid alone, and the next query rebuilds it
        /// wholesale through EnsureGrid.
        /// </summary>
        static bool _gridStale = true;
        /// <summary>
        /// Besides limiting Refresh to once a frame, Contains and SolidAt use it to trust the
        /// cached _at, _reach and _top only when they were read this frame.
        /// </summary>
        static int _refreshedFrame = -1;
        /// <summary>
        /// Changes and All.Count as last refreshed. A difference means something changed that the
        /// queues may not cover.
        /// </summary>
        static int _seenChanges = -1;
        static int _seenCount = -1;

        bool _listed;
        [System.NonSerialized] int _slot;
        /// <summary>
        /// Set in OnEnable when, in play, it is not yet known whether the shape is a body. Enter
        /// then counts the change only if it turns out still.
        /// </summary>
        [System.NonSerialized] bool _comingUncounted;

        static readonly List<HeightVolume> MoverList = new List<HeightVolume>();
        /// <summary>
        /// Parents of merging shapes of which at least one member is revealed this frame.
        /// </summary>
        static readonly Dictionary<Transform, bool> MergedRevealed = new Dictionary<Transform, bool>();
        static readonly Dictionary<Vector2Int, List<HeightVolume>> Grid = new Dictionary<Vector2Int, List<HeightVolume>>();
        /// <summary>
        /// Cell lists returned to a pool here and reused, so rebuilding the grid does not allocate.
        /// </summary>
        static readonly Stack<List<HeightVolume>> SpareCells = new Stack<List<HeightVolume>>();
        /// <summary>
        /// Ring buffer of changed world rects. LogStamps holds the log index last written to each
        /// slot, so TakeChanges can tell when a slot has been overwritten.
        /// </summary>
        static readonly Rect[] LogRects = new Rect[LogSize];
        static readonly int[] LogStamps = new int[LogSize];
        static readonly ProfilerMarker RefreshMarker = new ProfilerMarker("HeightVolume.Refresh");
        static readonly ProfilerMarker GridMarker = new ProfilerMarker("HeightVolume.BuildGrid");
        static readonly ProfilerMarker CheckMarker = new ProfilerMarker("HeightVolume.CheckIndex");
        static readonly List<HeightVolume> Bodies = new List<HeightVolume>();
        static readonly List<HeightVolume> Revealable = new List<HeightVolume>();
        static readonly List<HeightVolume> Statics = new List<HeightVolume>();
        static readonly List<HeightVolume> Joined = new List<HeightVolume>();
        static readonly List<HeightVolume> Gone = new List<HeightVolume>();
        static readonly List<HeightVolume> Touched = new List<HeightVolume>();
        static readonly List<HeightVolume> JustCome = new List<HeightVolume>();
        static readonly List<HeightVolume> CameLast = new List<HeightVolume>();
        static readonly List<HeightVolume> Flipped = new List<HeightVolume>();
        static readonly List<HeightVolume> WereBodies = new List<HeightVolume>();
        /// <summary>
        /// Scratch grid CheckIndex fills the way BuildGrid would, to compare with Grid.
        /// </summary>
        static readonly Dictionary<Vector2Int, List<HeightVolume>> CheckGrid = new Dictionary<Vector2Int, List<HeightVolume>>();
        static readonly Stack<List<HeightVolume>> CheckSpare = new Stack<List<HeightVolume>>();
        static readonly System.Comparison<HeightVolume> ByOrder = (a, b) => a.Order.CompareTo(b.Order);
        /// <summary>
        /// Only filled while a refresh runs (_fadesKept), so many shapes under one parent search it
        /// once; it is cleared when the refresh ends.
        /// </summary>
        static readonly Dictionary<Transform, Environment.PlayerOpacity> ParentFades = new Dictionary<Transform, Environment.PlayerOpacity>();
        static readonly List<HeightVolume> CoverFound = new List<HeightVolume>();
        static readonly List<float> Spans = new List<float>();
        static readonly List<float> RunSpans = new List<float>();

        /// <summary>
        /// Caches transform, which is a property call on the engine side.
        /// </summary>
        Transform Cached => _t != null ? _t : (_t = transform);

        /// <summary>
        /// A filing from before the last Sort does not count, whatever _filed still says.
        /// </summary>
        bool Filed => _filedIn == _filedNow && _filed != NotFiled;

        /// <summary>The ones on a body or moving, read afresh every frame.</summary>
        public static List<HeightVolume> Movers
        {
            get
            {
                // The returned list is reused and refilled on every refresh, so its contents
                // change from frame to frame.
                Refresh();
                return MoverList;
            }
        }

        internal static int ChangesLogged => _logged;

        internal Vector2 StoodAt => _at;
        internal float StoodReach => _reach;

        /// <summary>The highest any shape reaches.</summary>
        public static float Tallest
        {
            get
            {
                Refresh();
                return _tallest;
            }
        }

        /// <summary>A copy of its footprint as it stands now, to be read off the main thread or without asking it again.</summary>
        public Footprint Snapshot(Footprint into = null)
        {
            // Reuses into when given one. Its point array grows to the next power of two, so
            // count, not the array length, tells how many points are valid. box keeps the inside
            // growth current at this moment, and shelters is true only for an active, still,
            // hittable shape standing on the ground (baseHeight at most 0.01).
            Refresh();
            if (into == null) into = new Footprint();
            into.volume = this;
            into.toLocal = Cached.worldToLocalMatrix;
            into.at = _at;
            into.reach = _reach;
            into.shape = shape;
            into.count = points.Count;
            if (into.points.Length < into.count) into.points = new Vector2[Mathf.NextPowerOfTwo(into.count)];
            points.CopyTo(into.points);
            into.box = FootBox(InsideGrowth);
            into.bounds = LocalBounds();
            into.radius = radius;
            into.squash = Squash;
            into.sphereAxes = SphereAxes;
            into.height = height;
            into.extra = 0f;
            into.shelters = isActiveAndEnabled && !OnBody && !ignoredByHits && baseHeight <= 0.01f;
            return into;
        }

        /// <summary>The areas changed since cursor, and moves cursor on. False when they are no longer all known - then
        /// everything is to be taken as changed.</summary>
        public static bool TakeChanges(ref int cursor, List<Rect> into)
        {
            // Example: cursor 10 with _logged 15 returns the rects logged at 10 through 14 and
            // sets cursor to 15. The cursor moves on even when false is returned, so the caller
            // treats everything as changed once and then resumes from there.
            if (Application.isPlaying) Refresh();
            into.Clear();
            var from = cursor;
            cursor = _logged;
            // False when the cursor is below the floor LogAll set, ahead of the log, or more than
            // LogSize behind, since those entries are gone or never existed.
            if (from < _logFloor || from > _logged || _logged - from > LogSize) return false;

            for (var i = from; i < _logged; i++)
            {
                var slot = i & (LogSize - 1);
                // A slot whose stamp differs was overwritten by a later entry, so the run is
                // incomplete and nothing partial is returned.
                if (LogStamps[slot] != i)
                {
                    into.Clear();
                    return false;
                }

                into.Add(LogRects[slot]);
            }

            return true;
        }

        static void Log(Vector2 at, float reach)
        {
            // One unit of margin on every side. Example: at (5,2) with reach 2 logs the rect from
            // (2,-1) to (8,5).
            var grown = reach + 1f;
            var slot = _logged & (LogSize - 1);
            LogRects[slot] = Rect.MinMaxRect(at.x - grown, at.y - grown, at.x + grown, at.y + grown);
            LogStamps[slot] = _logged;
            _logged++;
        }

        static void LogAll()
        {
            // Skips one index and makes it the floor, so every cursor taken before now falls below
            // the floor and TakeChanges reports everything changed.
            _logFloor = _logged = _logged + 1;
        }

        /// <summary>Brings the index up to date - once a frame in play.</summary>
        public static void Refresh()
        {
            if (Application.isPlaying && _refreshedFrame == Time.frameCount) return;

            using (RefreshMarker.Auto())
            {
                // The try and finally make sure the parent-fade cache never outlives a refresh,
                // even when Reread throws.
                _fadesKept = true;
                try
                {
                    Reread();
                }
                finally
                {
                    _fadesKept = false;
                    ParentFades.Clear();
                }
            }
        }

        void Pending(int what)
        {
            // In edit mode nothing is queued: Reread there refiles every shape on each call
            // anyway.
            if ((_waiting & what) != 0 || !Application.isPlaying) return;
            // A Touching request is dropped while a Joining one waits, because Enter reads the
            // shape fresh in any case.
            if (what == Touching && (_waiting & Joining) != 0) return;
            _waiting |= what;
            (what == Leaving ? Gone : what == Joining ? Joined : Touched).Add(this);
        }

        static void Reread()
        {
            // Edit mode: every call re-reads and refiles all shapes and never runs the incremental
            // path.
            if (!Application.isPlaying)
            {
                _filing = false;
                Full(true);
                Sort();
                return;
            }

            // Refiles everything when not yet filing, or when queued changes exceed a quarter of
            // all shapes. Example: with 100 shapes, 26 queued entries take the full path.
            if (!_filing || Joined.Count + Gone.Count + Touched.Count > All.Count / 4)
            {
                Full(true, true);
                Sort();
                _filing = true;
                return;
            }

            _refreshedFrame = Time.frameCount;
            _pass++;
            // True when Changes moved on since the last refresh, for instance from OnValidate or a
            // change on a shape that was not listed.
            var changed = Changes != _seenChanges;
            _seenChanges = Changes;
            _seenCount = All.Count;
            var moving = _bodyChanged;
            _bodyChanged = false;
            _stillChanged = _bodiesChanged = false;

            // Leaves run before joins, so a shape that was disabled and re-enabled since the last
            // pass is unfiled and then filed afresh.
            foreach (var volume in Gone)
            {
                volume._waiting &= ~Leaving;
                Leave(volume);
            }
            Gone.Clear();

            foreach (var volume in Joined)
            {
                volume._waiting &= ~Joining;
                // Checked again here, since the shape may have left after it was queued, or been
                // filed by a Sort in between.
                if (volume._listed && !volume.Filed) Enter(volume);
            }
            Joined.Clear();

            foreach (var volume in Touched)
            {
                var reshaped = volume._reshaped;
                volume._reshaped = false;
                volume._waiting &= ~Touching;
                // Bodies are read every frame anyway, and a shape already read this pass needs no
                // second read.
                if (volume._listed && volume.Filed && volume._filed == FiledStill && volume._readPass != _pass)
                {
                    volume.Classify();
                    if (reshaped) Moved(volume);
                }
            }
            Touched.Clear();

            // Ones that joined last frame are looked at once more, after whatever set them up has run.
            foreach (var volume in CameLast)
            {
                if (!volume._listed || !volume.Filed || volume._filed != FiledStill || volume._readPass == _pass || volume._t == null) continue;
                // Either the transform moved or the reach or top changed since Enter read it: both
                // need a full Moved. Otherwise Rebox only checks the lazy world box.
                if (volume._t.hasChanged || volume.Quietly()) Moved(volume);
                else volume.Rebox();
            }
            CameLast.Clear();

            // A few still ones a frame are checked for having been moved; once one has, all are.
            var anyMoved = false;
            for (int i = 0, n = Mathf.Min(StaticsAFrame, Statics.Count); i < n; i++)
            {
                // The cursor walks round Statics, so every still shape is sampled within
                // Statics.Count / 256 frames, rounded up.
                _staticAt = (_staticAt + 1) % Statics.Count;
                var volume = Statics[_staticAt];
                if (volume != null && volume._t != null && volume._readPass != _pass && volume._t.hasChanged)
                {
                    anyMoved = true;
                    break;
                }
            }

            // A single moved sample triggers a scan of all still shapes, because moves often come
            // in groups (a parent carrying several).
            if (anyMoved)
                foreach (var volume in Statics)
                    if (volume != null && volume._t != null && volume._t.hasChanged) Moved(volume);

            // And a few a frame for having been reshaped without saying so.
            for (int i = 0, n = Mathf.Min(QuietAFrame, Statics.Count); i < n; i++)
            {
                // Same rotating cursor idea as above, but separate, and it checks for reach or top
                // changes that were made without MarkChanged.
                _quietAt = (_quietAt + 1) % Statics.Count;
                var volume = Statics[_quietAt];
                if (volume == null || volume._t == null || volume._readPass == _pass) continue;
                if (volume.Quietly()) Moved(volume);
                else volume.Rebox();
            }

            MoverList.Clear();
            moving |= _bodiesChanged;
            var bodiesTop = 0f;
            foreach (var volume in Bodies)
            {
                if (volume == null) continue;
                var t = volume.Cached;
                moving |= t.hasChanged;
                // Cleared here so next frame's check sees only new moves. Bodies are never put in
                // the grid; they stay in MoverList.
                t.hasChanged = false;
                volume.Read(t);
                MoverList.Add(volume);
                bodiesTop = Mathf.Max(bodiesTop, volume._top);
            }

            // Two passes: the first collects each parent with any revealed merging member; the
            // second reveals every merging member under such a parent, so a building made of
            // several merged shapes opens as one.
            MergedRevealed.Clear();
            foreach (var volume in Revealable)
            {
                if (volume == null || !volume.mergeWalls) continue;
                var parent = volume._t != null ? volume._t.parent : null;
                if (parent != null && volume.OwnRevealed) MergedRevealed[parent] = true;
            }

            var flipped = Flipped.Count > 0;
            foreach (var volume in Revealable)
            {
                if (volume == null) continue;
                var revealed = volume.OwnRevealed;
                if (!revealed && volume.mergeWalls && MergedRevealed.Count > 0)
                {
                    var parent = volume._t != null ? volume._t.parent : null;
                    revealed = parent != null && MergedRevealed.ContainsKey(parent);
                }

                // A body's reveal flip is stored but does not count as a change to the still
                // world.
                if (revealed != volume._revealed && !volume.OnBody)
                {
                    flipped = true;
                    Flipped.Add(volume);
                }

                volume._revealed = revealed;
            }

            // Revealing switches InsideGrowth on or off, which changes LocalBounds and so the
            // reach. Moved re-reads it, refiles the cells and logs both areas.
            foreach (var volume in Flipped) Moved(volume);
            Flipped.Clear();

            if (_tallestStale) TallestAgain();
            _tallest = Mathf.Max(_staticTallest, bodiesTop);
            if (changed || _stillChanged || flipped) StaticVersion++;
            if (moving) MovingVersion++;
            if (_bodiesChanged) MoverSetVersion++;
            // Shapes entered in this pass are looked at once more on the next pass.
            CameLast.AddRange(JustCome);
            JustCome.Clear();
            // Only in development builds, and at most every 600 frames (see CheckIndex).
            if (Debug.isDebugBuild) CheckIndex();
        }

        void Read(Transform t)
        {
            // The z of the position is dropped: the index works in the 2D ground plane.
            _at = t.position;
            var scale = t.lossyScale;
            _scale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            _reach = ReachAt(_scale);
            _top = TopHeight;
            // The world box belongs to the old position, so it is dropped and built again on
            // demand.
            Unbox();
        }

        void Unbox()
        {
            _boxDue = true;
            _boxMin = Vector2.negativeInfinity;
            _boxMax = Vector2.positiveInfinity;
        }

        /// <summary>The world box round its footprint, with a margin for rounding; endless when the transform is too skewed to trust.</summary>
        void Box(Transform t)
        {
            // Maps the local footprint box into world space by inverting the 2x2 part of
            // worldToLocal. The centre and a half-extent made from absolute entries give an
            // axis-aligned box round the rotated one.
            _boxDue = false;
            var span = FootSpan(out var lo, out var hi);
            _footMin = lo;
            _footMax = hi;

            var m = t.worldToLocalMatrix;
            var det = m.m00 * m.m11 - m.m01 * m.m10;
            // 2 for a rotation at any uniform scale, larger with shear or uneven stretch. A zero
            // determinant makes it infinite or NaN, which the test below turns into an endless
            // box.
            var skew = (m.m00 * m.m00 + m.m01 * m.m01 + m.m10 * m.m10 + m.m11 * m.m11) / Mathf.Abs(det);
            var i00 = m.m11 / det;
            var i01 = -m.m01 / det;
            var i10 = -m.m10 / det;
            var i11 = m.m00 / det;

            var mid = (lo + hi) * 0.5f - new Vector2(m.m03, m.m13);
            var half = (hi - lo) * 0.5f;
            var centre = new Vector2(i00 * mid.x + i01 * mid.y, i10 * mid.x + i11 * mid.y);
            var extent = new Vector2(Mathf.Abs(i00) * half.x + Mathf.Abs(i01) * half.y, Mathf.Abs(i10) * half.x + Mathf.Abs(i11) * half.y);
            // A margin for float rounding: 0.01 plus a share that grows with skew and with the
            // size of the coordinates involved.
            var slack = 0.01f + 1e-05f * skew * (Mathf.Abs(_at.x) + Mathf.Abs(_at.y) + Mathf.Abs(centre.x) + Mathf.Abs(centre.y) + extent.x + extent.y);
            var min = centre - extent - new Vector2(slack, slack);
            var max = centre + extent + new Vector2(slack, slack);

            // The negated comparison also catches a NaN skew. Any NaN or infinity in the footprint
            // gives up the box and leaves every point to the exact test.
            if (!(skew < 10000f) || float.IsNaN(span) || float.IsInfinity(span) || float.IsNaN(min.x + min.y + max.x + max.y))
            {
                min = Vector2.negativeInfinity;
                max = Vector2.positiveInfinity;
            }

            _boxMin = min;
            _boxMax = max;
        }

        /// <summary>The footprint's local box, grown or not, and a sum of its numbers to catch NaN and infinity.</summary>
        float FootSpan(out Vector2 lo, out Vector2 hi)
        {
            // For a box, both the plain and the grown footprint are covered, so the world box
            // stays valid whether or not the shape is revealed.
            var sum = 0f;
            switch (shape)
            {
                case Shape.Box:
                {
                    var plain = FootBox(Vector4.zero);
                    var grown = FootBox(InsideGrowSetting);
                    lo = Vector2.Min(Vector2.Min(plain.min, plain.max), Vector2.Min(grown.min, grown.max));
                    hi = Vector2.Max(Vector2.Max(plain.min, plain.max), Vector2.Max(grown.min, grown.max));
                    sum = plain.xMin + plain.yMin + plain.width + plain.height + grown.xMin + grown.yMin + grown.width + grown.height;
                    break;
                }
                case Shape.Barrel:
                    hi = new Vector2(Mathf.Abs(radius), Mathf.Abs(radius * depth));
                    lo = -hi;
                    break;
                case Shape.Sphere:
                {
                    var axes = SphereAxes;
                    hi = new Vector2(Mathf.Abs(axes.x), Mathf.Abs(axes.y));
                    lo = -hi;
                    break;
                }
                default:
                    // An empty polygon gives a zero box at the origin.
                    lo = hi = points != null && points.Count > 0 ? points[0] : Vector2.zero;
                    for (var i = 0; points != null && i < points.Count; i++)
                    {
                        var p = points[i];
                        lo = Vector2.Min(lo, p);
                        hi = Vector2.Max(hi, p);
                        sum += p.x + p.y;
                    }
                    break;
            }

            return sum;
        }

        void Rebox()
        {
            // Nothing to check when no box has been built since the last read, or when it is
            // already endless.
            if (_boxDue || float.IsNegativeInfinity(_boxMin.x)) return;

            var span = FootSpan(out var lo, out var hi);
            // The box is kept while the current local footprint still lies inside the one it was
            // built from.
            if (lo.x >= _footMin.x && lo.y >= _footMin.y && hi.x <= _footMax.x && hi.y <= _footMax.y && !float.IsNaN(span) && !float.IsInfinity(span)) return;

            Unbox();
            if (!_outwornSaid && Debug.isDebugBuild)
            {
                _outwornSaid = true;
                Debug.LogWarning("HeightVolume index: " + name + " was reshaped without MarkChanged - hits past its old footprint were missed till now");
            }
        }

        /// <summary>
        /// Compares a fresh reach and top with the stored ones, without touching the transform.
        /// </summary>
        bool Quietly() => Differs(ReachAt(_scale), _reach) || Differs(TopHeight, _top);

        /// <summary>
        /// Two NaNs count as equal, so a shape whose reach is NaN does not register as changed on
        /// every check.
        /// </summary>
        static bool Differs(float a, float b) => a != b && (!float.IsNaN(a) || !float.IsNaN(b));

        static void Enter(HeightVolume volume)
        {
            // Clearing hasChanged first means the sampling loops only see moves made after this
            // read.
            var t = volume.Cached;
            t.hasChanged = false;
            volume._revealed = false;
            volume._reshaped = false;
            volume.Read(t);
            volume._live = true;
            volume._readPass = _pass;
            volume._filedIn = _filedNow;
            volume._filedOrder = volume.Order;
            volume._revealSlot = -1;
            var uncounted = volume._comingUncounted;
            volume._comingUncounted = false;

            // Bodies go into Bodies, sorted by order, and are re-read every frame instead of being
            // put in grid cells.
            if (volume.OnBody)
            {
                volume._filed = FiledBody;
                volume._stillSlot = -1;
                InsertByOrder(Bodies, volume);
                _bodiesChanged = true;
                return;
            }

            // A still shape whose change OnEnable left uncounted is counted now. _seenChanges
            // moves with it, so this alone does not look like an unseen change on the next
            // refresh.
            if (uncounted)
            {
                Changes++;
                _seenChanges++;
            }

            volume._filed = FiledStill;
            volume._stillSlot = Statics.Count;
            Statics.Add(volume);
            volume.Classify();
            volume.FileCells();
            // Taller shapes raise the maximum at once; lower ones never lower it.
            _staticTallest = Mathf.Max(_staticTallest, volume._top);
            Log(volume._at, volume._reach);
            _stillChanged = true;
            JustCome.Add(volume);
        }

        static void Leave(HeightVolume volume)
        {
            if (!volume.Filed) return;

            if (volume._filed == FiledBody)
            {
                RemoveByOrder(Bodies, volume);
                _bodiesChanged = true;
            }
            else
            {
                // Order matters: UnfileCells uses _cellMin and _cellMax, which must still describe
                // where the shape was filed.
                volume.UnfileCells();
                volume.Unslot(Statics, ref volume._stillSlot, true);
                if (volume._revealSlot >= 0) volume.Unslot(Revealable, ref volume._revealSlot, false);
                // This shape may have been the tallest, so TallestAgain rescans on this refresh.
                if (volume._top >= _staticTallest) _tallestStale = true;
                Log(volume._at, volume._reach);
                _stillChanged = true;
            }

            volume._filed = NotFiled;
        }

        static void Moved(HeightVolume volume)
        {
            var wasAt = volume._at;
            var wasReach = volume._reach;
            var wasTop = volume._top;
            var t = volume.Cached;
            t.hasChanged = false;
            volume.Read(t);
            volume._readPass = _pass;

            // The grid is only touched when the covered cell range actually changed. Small moves
            // inside the same cells cost nothing there.
            if (CellOf(volume._at - Vector2.one * volume._reach) != volume._cellMin || CellOf(volume._at + Vector2.one * volume._reach) != volume._cellMax)
            {
                volume.UnfileCells();
                volume.FileCells();
            }

            // A taller top raises the maximum at once. A shape that was the tallest and has shrunk
            // needs a rescan.
            if (volume._top >= _staticTallest) _staticTallest = volume._top;
            else if (wasTop >= _staticTallest) _tallestStale = true;

            // Both the old and the new area are logged, so readers redo whatever the shape left as
            // well as whatever it now covers.
            Log(wasAt, wasReach);
            Log(volume._at, volume._reach);
            _stillChanged = true;
        }

        /// <summary>Keeps it among the ones whose being seen into is read every frame, or takes it out.</summary>
        void Classify()
        {
            // RoofFade() runs its lookup here if it has not yet, so Revealable only keeps shapes
            // that have something able to reveal them.
            var revealable = mergeWalls || _revealedBy != null || revealedWhenHidden != null || RoofFade() != null;
            if (revealable == (_revealSlot >= 0)) return;

            if (revealable)
            {
                _revealSlot = Revealable.Count;
                Revealable.Add(this);
                return;
            }

            Unslot(Revealable, ref _revealSlot, false);
            // A shape leaving Revealable while revealed is queued to flip back, and its reach is
            // re-read in Reread.
            if (_revealed)
            {
                _revealed = false;
                Flipped.Add(this);
            }
        }

        void Unslot(List<HeightVolume> list, ref int slot, bool still)
        {
            // The stored slot is used if it still holds this shape; otherwise the list is
            // searched.
            var at = slot >= 0 && slot < list.Count && ReferenceEquals(list[slot], this) ? slot : Find(list, this);
            slot = -1;
            if (at < 0) return;

            // Swap removal: the last entry fills the hole. Example: removing A from [A,B,C] leaves
            // [C,B], and C's slot becomes 0.
            var last = list.Count - 1;
            var moved = list[last];
            list[at] = moved;
            list.RemoveAt(last);
            // When the removed entry was the last one, no other shape moved and no slot needs
            // updating.
            if (at == last) return;

            if (still) moved._stillSlot = at;
            else moved._revealSlot = at;
        }

        static int Find(List<HeightVolume> list, HeightVolume volume)
        {
            // Searches from the end, since recent arrivals sit there.
            for (var i = list.Count - 1; i >= 0; i--)
                if (ReferenceEquals(list[i], volume)) return i;
            return -1;
        }

        static void InsertByOrder(List<HeightVolume> list, HeightVolume volume)
        {
            var order = volume._filedOrder;
            var count = list.Count;
            // The common case: the newest shape goes at the end without a search.
            if (count == 0 || list[count - 1]._filedOrder < order)
            {
                list.Add(volume);
                return;
            }

            var lo = 0;
            var hi = count;
            // Binary search for the first entry whose order is not less, which keeps the list
            // sorted by join order.
            while (lo < hi)
            {
                var mid = (lo + hi) >> 1;
                if (list[mid]._filedOrder < order) lo = mid + 1;
                else hi = mid;
            }

            list.Insert(lo, volume);
        }

        static void RemoveByOrder(List<HeightVolume> list, HeightVolume volume)
        {
            var order = volume._filedOrder;
            var lo = 0;
            var hi = list.Count - 1;
            while (lo <= hi)
            {
                var mid = (lo + hi) >> 1;
                var at = list[mid]._filedOrder;
                if (at < order) lo = mid + 1;
                else if (at > order) hi = mid - 1;
                else
                {
                    // An order match holding another shape means the list is not as expected; the
                    // loop stops and the linear search below takes over.
                    if (!ReferenceEquals(list[mid], volume)) break;
                    list.RemoveAt(mid);
                    return;
                }
            }

            // Fallback when the binary search missed. A shape not in the list at all is left
            // alone.
            var slot = Find(list, volume);
            if (slot >= 0) list.RemoveAt(slot);
        }

        static List<HeightVolume> CellAt(Dictionary<Vector2Int, List<HeightVolume>> grid, Stack<List<HeightVolume>> spare, Vector2Int key)
        {
            // A new cell takes a pooled list if one is free.
            if (!grid.TryGetValue(key, out var cell)) grid[key] = cell = spare.Count > 0 ? spare.Pop() : new List<HeightVolume>();
            return cell;
        }

        void FileCells()
        {
            // The range is recorded even while the grid is stale, so Moved and CheckIndex compare
            // against what BuildGrid will use.
            _cellMin = CellOf(_at - Vector2.one * _reach);
            _cellMax = CellOf(_at + Vector2.one * _reach);
            if (_gridStale) return;

            for (var x = _cellMin.x; x <= _cellMax.x; x++)
            {
                for (var y = _cellMin.y; y <= _cellMax.y; y++)
                    InsertByOrder(CellAt(Grid, SpareCells, new Vector2Int(x, y)), this);
            }
        }

        void UnfileCells()
        {
            if (_gridStale) return;

            for (var x = _cellMin.x; x <= _cellMax.x; x++)
            {
                for (var y = _cellMin.y; y <= _cellMax.y; y++)
                {
                    var key = new Vector2Int(x, y);
                    if (!Grid.TryGetValue(key, out var cell)) continue;
                    RemoveByOrder(cell, this);
                    // An emptied cell is dropped from Grid and its list goes back to the pool.
                    if (cell.Count > 0) continue;
                    Grid.Remove(key);
                    SpareCells.Push(cell);
                }
            }
        }

        static void TallestAgain()
        {
            _tallestStale = false;
            _staticTallest = 0f;
            // Only live shapes count. The result starts from 0, so with no still shapes the
            // maximum is 0.
            foreach (var volume in Statics)
                if (volume != null && volume._live) _staticTallest = Mathf.Max(_staticTallest, volume._top);
        }

        /// <summary>Files every shape afresh, as a body or a still one.</summary>
        static void Sort()
        {
            // Raising the generation voids every earlier filing at once. The queues are cleared
            // too, since this refile covers everything they held.
            _filedNow++;
            WereBodies.Clear();
            WereBodies.AddRange(Bodies);
            Bodies.Clear();
            Revealable.Clear();
            Statics.Clear();
            _staticTallest = 0f;
            _tallestStale = false;
            Forget(Joined, Joining);
            Forget(Gone, Leaving);
            Forget(Touched, Touching);
            JustCome.Clear();
            CameLast.Clear();
            Flipped.Clear();

            foreach (var volume in All)
            {
                if (volume == null) continue;
                // Shapes found here may never have passed through Enter, so their transform is
                // cached here.
                if (volume._t == null) volume._t = volume.transform;
                volume._filedIn = _filedNow;
                volume._filedOrder = volume.Order;
                volume._revealSlot = -1;

                if (volume.OnBody)
                {
                    volume._filed = FiledBody;
                    volume._stillSlot = -1;
                    Bodies.Add(volume);
                    continue;
                }

                volume._filed = FiledStill;
                volume._stillSlot = Statics.Count;
                Statics.Add(volume);
                if (volume._live) _staticTallest = Mathf.Max(_staticTallest, volume._top);
                // !_lookedForRoofFade keeps a shape whose roof fade has not yet been looked up,
                // since OwnRevealed will run that lookup. Classify later drops it if none is
                // found.
                if (volume.mergeWalls || volume._revealedBy != null || volume.revealedWhenHidden != null || !volume._lookedForRoofFade || volume._roofFade != null)
                {
                    volume._revealSlot = Revealable.Count;
                    Revealable.Add(volume);
                }
            }

            // Compares membership and order with the bodies before this refile.
            if (!Same(WereBodies, Bodies)) MoverSetVersion++;
            WereBodies.Clear();
        }

        static void Forget(List<HeightVolume> waiting, int what)
        {
            foreach (var volume in waiting)
            {
                volume._waiting &= ~what;
                // A shape dropped from Touched loses its reshaped flag too, so a later touch
                // starts clean.
                if (what == Touching) volume._reshaped = false;
            }

            waiting.Clear();
        }

        static bool Same(List<HeightVolume> a, List<HeightVolume> b)
        {
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
                if (!ReferenceEquals(a[i], b[i])) return false;
            return true;
        }

        /// <summary>Reads every shape again - all of them, or in play a quarter of the unchanged still ones a frame.</summary>
        static void Full(bool all, bool force = false)
        {
            _refreshedFrame = Time.frameCount;
            // force and a changed Changes or shape count all mean the still world is rebuilt: the
            // grid is made stale and the log reset.
            var changed = force || Changes != _seenChanges || All.Count != _seenCount;
            var moving = _bodyChanged;
            _bodyChanged = false;
            _seenChanges = Changes;
            _seenCount = All.Count;
            MoverList.Clear();
            var playing = Application.isPlaying;
            // Splits the frames into four phases for the partial reading below.
            var quarter = Time.frameCount & 3;

            for (var i = 0; i < All.Count; i++)
            {
                var volume = All[i];
                if (volume == null) continue;
                var t = volume.Cached;
                var onBody = volume.OnBody;
                var live = playing || volume.isActiveAndEnabled;
                // The partial mode: when all is false and nothing changed, a live still shape is
                // read only when (i + quarter) & 3 is 0. Example: frame 6 gives quarter 2, so
                // indices 2, 6, 10 and so on are read. Both callers pass all as true.
                if (playing && !changed && !all && !onBody && volume._live && ((i + quarter) & 3) != 0) continue;

                if (changed || onBody || t.hasChanged || live != volume._live)
                {
                    // A still shape that moved or changed liveness sets changed for the rest of
                    // this loop, so every later shape is then read too.
                    if (!onBody) changed |= t.hasChanged || live != volume._live;
                    else moving |= t.hasChanged || live != volume._live;
                    t.hasChanged = false;
                    volume.Read(t);
                    volume._live = live;
                }

                // Only live bodies go to MoverList; in play every listed shape counts as live.
                if (onBody && live) MoverList.Add(volume);
            }

            MergedRevealed.Clear();
            foreach (var volume in All)
            {
                if (volume == null || !volume.mergeWalls || !volume._live) continue;
                var parent = volume._t.parent;
                if (parent != null && volume.OwnRevealed) MergedRevealed[parent] = true;
            }

            _tallest = 0f;
            var flipped = false;
            Flipped.Clear();
            foreach (var volume in All)
            {
                if (volume == null) continue;
                // A shape needs a reveal source to count as revealed. !_lookedForRoofFade lets
                // OwnRevealed run its first roof-fade lookup.
                var revealed = (volume._revealedBy != null || volume.revealedWhenHidden != null || !volume._lookedForRoofFade || volume._roofFade != null) && volume.OwnRevealed;
                if (!revealed && volume.mergeWalls && MergedRevealed.Count > 0)
                {
                    var parent = volume._t.parent;
                    revealed = parent != null && MergedRevealed.ContainsKey(parent);
                }

                if (revealed != volume._revealed && !volume.OnBody)
                {
                    flipped = true;
                    Flipped.Add(volume);
                }

                volume._revealed = revealed;
                if (volume._live) _tallest = Mathf.Max(_tallest, volume._top);
            }

            // Being seen into grows a room, so its reach is read again.
            foreach (var volume in Flipped)
            {
                // When nothing else changed, the area is logged before and after, since the log is
                // not being reset.
                if (!changed) Log(volume._at, volume._reach);
                var reach = volume.ReachAt(volume._scale);
                if (Differs(reach, volume._reach))
                {
                    volume._reach = reach;
                    // A changed reach makes the grid stale rather than patching cells: Full does
                    // not keep cells up to date itself.
                    _gridStale = true;
                    if (!changed) Log(volume._at, reach);
                }
            }
            Flipped.Clear();

            if (changed)
            {
                _gridStale = true;
                // Every reader's cursor becomes invalid, so all of them redo everything.
                LogAll();
            }

            if (changed || flipped) StaticVersion++;
            if (moving) MovingVersion++;
        }

        /// <summary>
        /// Floors, so negative coordinates go to the cell below: x -0.5 is in cell -1.
        /// </summary>
        static Vector2Int CellOf(Vector2 world) =>
            new Vector2Int(Mathf.FloorToInt(world.x / CellSize), Mathf.FloorToInt(world.y / CellSize));

        static void BuildGrid()
        {
            _gridStale = false;
            foreach (var cell in Grid.Values)
            {
                cell.Clear();
                SpareCells.Push(cell);
            }
            Grid.Clear();

            foreach (var volume in All)
            {
                // Only live still shapes of the current generation that are not waiting to leave.
                // Bodies stay in MoverList.
                if (volume == null || !volume._live || volume._filed != FiledStill || volume._filedIn != _filedNow || (volume._waiting & Leaving) != 0) continue;

                volume._cellMin = CellOf(volume._at - Vector2.one * volume._reach);
                volume._cellMax = CellOf(volume._at + Vector2.one * volume._reach);
                // Shapes are added in All order, which is join order, so each cell comes out
                // sorted the way InsertByOrder keeps it. CheckIndex relies on that.
                for (var x = volume._cellMin.x; x <= volume._cellMax.x; x++)
                {
                    for (var y = volume._cellMin.y; y <= volume._cellMax.y; y++)
                        CellAt(Grid, SpareCells, new Vector2Int(x, y)).Add(volume);
                }
            }
        }

        static void EnsureGrid()
        {
            if (!_gridStale) return;
            using (GridMarker.Auto()) BuildGrid();
        }

        /// <summary>Now and then in a development build: files everything afresh and warns once when the kept index differs.</summary>
        static void CheckIndex()
        {
            // Skipped while the grid is stale, since it would be rebuilt anyway, and otherwise run
            // at most every 600 frames.
            if (_gridStale || Time.frameCount < _checkAt) return;
            _checkAt = Time.frameCount + 600;

            using (CheckMarker.Auto())
            {
                foreach (var cell in CheckGrid.Values)
                {
                    cell.Clear();
                    CheckSpare.Push(cell);
                }
                CheckGrid.Clear();

                string wrong = null;
                string unsaid = null;
                var bodies = 0;
                var stills = 0;

                foreach (var volume in All)
                {
                    if (volume == null) continue;

                    if (!volume.Filed)
                    {
                        if (wrong == null) wrong = volume.name + " is listed but not filed";
                    }
                    else if (volume._filed == FiledBody)
                    {
                        // Bodies in All order must match the Bodies list entry for entry, because
                        // both follow join order.
                        if ((bodies >= Bodies.Count || !ReferenceEquals(Bodies[bodies], volume)) && wrong == null) wrong = "the bodies are not in their order";
                        bodies++;
                    }
                    else
                    {
                        stills++;
                        var t = volume._t;
                        // Looks for a still shape whose transform reports no change but whose
                        // position, reach or top differs from the stored one. That means it was
                        // altered without MarkChanged.
                        if (!_unsaidSaid && unsaid == null && t != null && !t.hasChanged
                            && ((Vector2)t.position != volume._at || Differs(volume.HitReach, volume._reach) || Differs(volume.TopHeight, volume._top)))
                            unsaid = volume.name;

                        var min = CellOf(volume._at - Vector2.one * volume._reach);
                        var max = CellOf(volume._at + Vector2.one * volume._reach);
                        // The cells it is recorded in must match what its stored position and
                        // reach give now.
                        if ((min != volume._cellMin || max != volume._cellMax) && wrong == null) wrong = volume.name + " is kept in the wrong cells";

                        for (var x = min.x; x <= max.x; x++)
                        {
                            for (var y = min.y; y <= max.y; y++)
                                CellAt(CheckGrid, CheckSpare, new Vector2Int(x, y)).Add(volume);
                        }
                    }
                }

                if ((bodies != Bodies.Count || stills != Statics.Count) && wrong == null)
                    wrong = "bodies " + bodies + "/" + Bodies.Count + ", still ones " + stills + "/" + Statics.Count;

                // Each kept cell must hold the same shapes in the same order as the fresh one.
                foreach (var pair in Grid)
                    if ((!CheckGrid.TryGetValue(pair.Key, out var fresh) || !Same(fresh, pair.Value)) && wrong == null)
                        wrong = "cell " + pair.Key + " differs from one filed afresh";

                if (Grid.Count != CheckGrid.Count && wrong == null) wrong = Grid.Count + " cells kept, " + CheckGrid.Count + " filed afresh";

                // The misfile warning appears once per run; the unsaid one likewise, through
                // _unsaidSaid.
                if (wrong != null && !_misfiledSaid)
                {
                    _misfiledSaid = true;
                    Debug.LogWarning("HeightVolume index: " + wrong);
                }

                if (unsaid != null)
                {
                    _unsaidSaid = true;
                    Debug.LogWarning("HeightVolume index: " + unsaid + " was changed without MarkChanged - it is read again later");
                }
            }
        }

        /// <summary>Every lit shape that may reach into the box, bodies too.</summary>
        public static void Near(Vector2 min, Vector2 max, List<HeightVolume> into)
        {
            // Bodies are tested with the same reach square as still shapes, but unlit is not
            // checked for them.
            Near(min, max, into, true);
        }

        static void Near(Vector2 min, Vector2 max, List<HeightVolume> into, bool bodies)
        {
            FromGrid(min, max, into);
            if (!bodies) return;

            foreach (var volume in MoverList)
                if (volume != null && volume.Reaches(min, max)) into.Add(volume);
        }

        public static void Near(Vector2 world, float distance, List<HeightVolume> into)
        {
            // The square of half side distance round the point, not a circle.
            Near(world - Vector2.one * distance, world + Vector2.one * distance, into);
        }

        /// <summary>The lit still shapes that may reach into the box and every body, in the order they joined.</summary>
        public static void Gather(Vector2 min, Vector2 max, List<HeightVolume> into)
        {
            // Unlike Near, every body is added without a reach test. The final sort returns
            // results in join order however the grid and body lists mix.
            FromGrid(min, max, into);
            foreach (var volume in MoverList)
                if (volume != null) into.Add(volume);
            into.Sort(ByOrder);
        }

        static void FromGrid(Vector2 min, Vector2 max, List<HeightVolume> into)
        {
            // Refreshing first brings cached positions and reaches up to date before the grid is
            // read.
            Refresh();
            EnsureGrid();
            into.Clear();
            // A new stamp per query, so a shape that sits in several cells is taken once.
            _stamp++;
            var from = CellOf(min);
            var to = CellOf(max);
            for (var x = from.x; x <= to.x; x++)
            {
                for (var y = from.y; y <= to.y; y++)
                {
                    if (!Grid.TryGetValue(new Vector2Int(x, y), out var cell)) continue;
                    foreach (var volume in cell)
                    {
                        if (volume == null || volume._visited == _stamp) continue;
                        volume._visited = _stamp;
                        if (!volume.unlit && volume.Reaches(min, max)) into.Add(volume);
                    }
                }
            }
        }

        /// <summary>
        /// Square test: the square of half side _reach round _at against the query box.
        /// </summary>
        bool Reaches(Vector2 min, Vector2 max) =>
            _at.x + _reach >= min.x && _at.x - _reach <= max.x && _at.y + _reach >= min.y && _at.y - _reach <= max.y;

        HeightVolume Measured
        {
            get
            {
                // Refreshes so that _revealed, read through it, is this frame's.
                Refresh();
                return this;
            }
        }

        static Environment.PlayerOpacity ParentFade(Transform parent)
        {
            // Outside a refresh the search is not cached.
            if (!_fadesKept) return parent.GetComponentInChildren<Environment.PlayerOpacity>(true);
            if (!ParentFades.TryGetValue(parent, out var fade))
                ParentFades[parent] = fade = parent.GetComponentInChildren<Environment.PlayerOpacity>(true);
            return fade;
        }

        /// <summary>Call after changing anything about this shape at runtime.</summary>
        public void MarkChanged()
        {
            // A body is re-read every frame anyway. Only the moving version needs a bump.
            if (OnBody) { _bodyChanged = true; return; }
            Changes += 1;
            // A disabled shape only bumps the counter. When it is listed, it is queued with
            // _reshaped set so Reread re-reads its reach and top and refiles it.
            if (!_listed) return;
            _reshaped = true;
            Pending(Touching);
        }

        /// <summary>
        /// Example: radius 0.35, stretch (1,1,1), depth 0.5 gives axes (0.35, 0.175, 0.35).
        /// </summary>
        public Vector3 SphereAxes => new Vector3(radius * Mathf.Max(0.01f, stretch.x), radius * Mathf.Max(0.01f, stretch.y) * depth, radius * Mathf.Max(0.01f, stretch.z));

        float SphereOut(Vector2 local)
        {
            var axes = SphereAxes;
            // 1 on the rim of the ellipse footprint, below 1 inside.
            return new Vector2(local.x / axes.x, local.y / axes.y).magnitude;
        }

        /// <summary>
        /// Only a barrel is flattened by depth; a sphere puts depth into SphereAxes instead.
        /// </summary>
        float Squash => shape != Shape.Barrel ? 1f : depth;

        public Vector2 Squashed(Vector2 round) => new Vector2(round.x, round.y * Squash);

        Vector2 Unsquashed(Vector2 local) => new Vector2(local.x, local.y / Squash);

        public float PointRise(int i)
        {
            // 0 for any shape other than a polygon and for any index outside the list.
            if (shape != Shape.Polygon || i < 0 || i >= pointRises.Count) return 0f;
            return pointRises[i];
        }

        bool Uneven
        {
            get
            {
                if (shape != Shape.Polygon) return false;
                // Only pairs present in both lists count, so extra rises past the points do
                // nothing.
                for (var i = 0; i < pointRises.Count && i < points.Count; i++)
                    if (pointRises[i] != 0f) return true;
                return false;
            }
        }

        /// <summary>The sprites that are it: the ones set, else the ones under it, else the ones under its parent. In play a
        /// search that found none is not tried again for 30 frames.</summary>
        public List<SpriteRenderer> SeenSprites()
        {
            // Set sprites always win. In play a non-empty found list is reused without searching
            // again.
            if (sprites.Count > 0) return sprites;
            if (_found.Count > 0 && Application.isPlaying) return _found;
            // In play a search that found nothing is not repeated for 30 frames. In edit mode
            // every call searches afresh.
            if (Application.isPlaying && (long)Time.frameCount - _foundNoneAt < 30) return _found;

            _found.Clear();
            // Inactive children are included. The parent search is a fallback only when this
            // object holds none.
            GetComponentsInChildren(true, _found);
            if (_found.Count == 0 && transform.parent != null) transform.parent.GetComponentsInChildren(true, _found);
            if (_found.Count == 0) _foundNoneAt = Time.frameCount;
            return _found;
        }

        /// <summary>How far along outward the four sides' values - left, right, front, back - reach, each axis weighted by its
        /// squared share of the direction.</summary>
        static float Toward(Vector2 outward, Vector4 sides)
        {
            // A zero direction is taken as straight down, the front side.
            outward = outward.sqrMagnitude > 0f ? outward.normalized : Vector2.down;
            // The weights x squared and y squared add up to 1. Example: outward (0.6, -0.8) gives
            // 0.36 times the right value plus 0.64 times the front value.
            return outward.x * outward.x * (outward.x < 0f ? sides.x : sides.y) + outward.y * outward.y * (outward.y < 0f ? sides.z : sides.w);
        }

        Rect FootBox(Vector4 grow)
        {
            var half = size * 0.5f;
            // grow.x moves the left edge, y the right, z the front and w the back.
            return Rect.MinMaxRect(-half.x - grow.x, -half.y - grow.z, half.x + grow.y, half.y + grow.w);
        }

        [Tooltip("How far each wall moves out while the player is inside - the room's art is often drawn bigger than the house outside. The roof grows with it.")]
        [Min(0f)] public float insideGrowLeft;
        [Min(0f)] public float insideGrowRight;
        [Min(0f)] public float insideGrowFront;
        [Min(0f)] public float insideGrowBack;
        public Vector4 InsideGrowSetting => new Vector4(insideGrowLeft, insideGrowRight, insideGrowFront, insideGrowBack);

        // Only a shape with walls grows, and only while it is seen into.
        public Vector4 InsideGrowth => HasWalls && InsideGrowSetting != Vector4.zero && Revealed ? InsideGrowSetting : Vector4.zero;

        // Reused lists, so outlines need no allocation.
        static readonly List<Vector2> Scratch = new List<Vector2>();
        /// <summary>
        /// PushOut copies the loop here first, so every corner is computed from the original
        /// neighbours and not from ones already moved.
        /// </summary>
        static readonly List<Vector2> PushCopy = new List<Vector2>();

        /// <summary>Moves every edge of a loop out along its own normal: a corner between two edges moves along the line that splits
        /// the angle between them, far enough that both edges are that far out - square ends stay square, a corner from two walls at
        /// an angle goes out at the diagonal, and an edge with its own grow is all that far outside. An edge between two equals
        /// stays parallel, so a square footprint grown in its own sides is another square.</summary>
        static void PushOut(List<Vector2> loop, Vector4 sides)
        {
            PushCopy.Clear();
            PushCopy.AddRange(loop);
            // Winding picks the side of each edge that is outside. For a loop of positive winding,
            // (d.y, -d.x) points out.
            var winding = Winding(PushCopy);

            for (var i = 0; i < PushCopy.Count; i++)
            {
                var into = (PushCopy[i] - PushCopy[(i - 1 + PushCopy.Count) % PushCopy.Count]).normalized;
                var onward = (PushCopy[(i + 1) % PushCopy.Count] - PushCopy[i]).normalized;
                // Outward normals of the edge coming in and the edge going on, each pushed out by
                // its own side value through Toward.
                var a = new Vector2(into.y, -into.x) * winding;
                var b = new Vector2(onward.y, -onward.x) * winding;
                var da = Toward(a, sides);
                var db = Toward(b, sides);
                var cross = a.x * b.y - a.y * b.x;

                // A cross product below 0.05 is an angle of about 3 degrees or less between the
                // normals (or a hairpin turn). Solving for the corner would blow up there, so the
                // average normal is used.
                if (Mathf.Abs(cross) < 0.05f)
                {
                    // Both edges run nearly the same way - out along their shared normal.
                    loop[i] = PushCopy[i] + (a + b).normalized * ((da + db) * 0.5f);
                    continue;
                }

                // Solves push dot a = da and push dot b = db by Cramer's rule, so both edges end
                // up exactly their own distance out. At a square corner with da 1 and db 2 the
                // corner moves 1 along one normal and 2 along the other.
                var push = new Vector2(da * b.y - db * a.y, db * a.x - da * b.x) / cross;
                // Clamped to four times the larger distance, so a very sharp corner cannot shoot
                // far out.
                loop[i] = PushCopy[i] + Vector2.ClampMagnitude(push, Mathf.Max(da, db) * 4f);
            }
        }

        /// <summary>The shape's footprint relative to this object, pushed out by its inside grow while the player is inside.</summary>
        public void LocalOutline(List<Vector2> into) { LocalOutline(into, InsideGrowth); }

        public void LocalOutline(List<Vector2> into, Vector4 grow)
        {
            into.Clear();
            switch (shape)
            {
                // Corners run counterclockwise from the front-left, so Winding gives 1 for a box
                // outline.
                case Shape.Box:
                {
                    var r = FootBox(grow);
                    into.Add(new Vector2(r.xMin, r.yMin));
                    into.Add(new Vector2(r.xMax, r.yMin));
                    into.Add(new Vector2(r.xMax, r.yMax));
                    into.Add(new Vector2(r.xMin, r.yMax));
                    break;
                }
                case Shape.Polygon:
                    into.AddRange(points);
                    // Growth needs at least three points; a shorter polygon is copied as it is.
                    if (grow != Vector4.zero && into.Count >= 3) PushOut(into, grow);
                    break;
                // Barrel and sphere: 24 points round the ellipse. Inside growth does not apply to
                // round shapes.
                default:
                    for (var i = 0; i < RoundSteps; i++)
                    {
                        var outline = RoundPoints[i];
                        into.Add(shape == Shape.Sphere
                            ? Vector2.Scale(outline, (Vector2)SphereAxes)
                            : Squashed(outline * radius));
                    }
                    break;
            }
        }

        static Vector2[] MakeRound()
        {
            var into = new Vector2[RoundSteps];
            for (var i = 0; i < RoundSteps; i++)
            {
                // 15 degrees apart, starting on the +x axis and going counterclockwise.
                var angle = i * Mathf.PI * 2f / RoundSteps;
                into[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }

            return into;
        }

        const int RoundSteps = 24;
        static readonly Vector2[] RoundPoints = MakeRound();

        public void WorldPoints(List<Vector2> into)
        {
            LocalOutline(into);
            // Raised is nonzero only for a shape on a body.
            var lift = Raised;
            var m = Cached.localToWorldMatrix;
            for (var i = 0; i < into.Count; i++)
            {
                var p = into[i];
                // Only the 2D part of localToWorld is used, and y is lowered by Raised.
                into[i] = new Vector2(m.m00 * p.x + m.m01 * p.y + m.m03, m.m10 * p.x + m.m11 * p.y + m.m13 - lift);
            }
        }

        public Rect LocalBounds()
        {
            switch (shape)
            {
                case Shape.Box:
                    return FootBox(InsideGrowth);
                case Shape.Barrel:
                    return new Rect(-radius, -radius * depth, radius * 2f, radius * depth * 2f);
                case Shape.Sphere:
                {
                    var sides = SphereAxes;
                    return new Rect(-sides.x, -sides.y, sides.x * 2f, sides.y * 2f);
                }
                default:
                    // An empty polygon gives an empty rect at the origin.
                    if (points.Count == 0) return new Rect();
                    // While grown, the pushed outline decides the bounds rather than the raw
                    // points.
                    if (InsideGrowth != Vector4.zero) { LocalOutline(Scratch); return BoundsOf(Scratch); }
                    var lo = points[0];
                    var hi = points[0];
                    foreach (var p in points)
                    {
                        lo = Vector2.Min(lo, p);
                        hi = Vector2.Max(hi, p);
                    }

                    return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
            }
        }

        /// <summary>Where the roof is highest, relative to this object.</summary>
        public Vector2 RoofPeakPoint()
        {
            var box = LocalBounds();
            var half = box.size * 0.5f;
            switch (roof)
            {
                // A ridge running left-right can only move front-back, so x stays at the centre.
                // RidgeY is the same with the axes swapped.
                case RoofShape.RidgeX:
                    return new Vector2(box.center.x, box.center.y + roofPeak.y * half.y);
                case RoofShape.RidgeY:
                    return new Vector2(box.center.x + roofPeak.x * half.x, box.center.y);
                case RoofShape.Shed:
                    // A shed is highest along its back edge, whatever roofPeak says.
                    return new Vector2(box.center.x, box.yMax);
                default:
                    return box.center + Vector2.Scale(roofPeak, half);
            }
        }

        // Moves where across the shape is 0 to the peak, stretching each side back out to -1 and 1.
        static float Bend(float at, float peak)
        {
            peak = Mathf.Clamp(peak, -MaxPeak, MaxPeak);
            // Example with peak 0.5: 0.5 maps to 0, 1 to 1, -1 to -1, and 0 to -0.333. The short
            // side is stretched, so both slopes reach their edge.
            return at <= peak ? (at - peak) / (1f + peak) : (at - peak) / (1f - peak);
        }

        // How high the roof is at a point, where its top is 1 and the top of the sides 0. The peak sits where roofPeak puts it
        // across the shape, and each side slopes down from it over its own distance to the edge.
        public float RoofProfile(Vector2 local)
        {
            // Bounds are read again on every call. Callers sampling many points can use the
            // overload that takes them.
            var box = LocalBounds();
            return RoofProfile(local, box);
        }

        public float RoofProfile(Vector2 local, Rect box)
        {
            // box, which the caller can read once for many points.
            float du = (local.x - box.center.x) / Mathf.Max(box.width * 0.5f, 0.0001f);
            // du and dv are -1 to 1 across the bounds; points past the edge, such as under an
            // overhang, go beyond that range.
            float dv = (local.y - box.center.y) / Mathf.Max(box.height * 0.5f, 0.0001f);
            var u = Bend(du, roofPeak.x);
            var v = Bend(dv, roofPeak.y);

            // Distance from the bent peak, used by the round profiles.
            var across = Mathf.Sqrt(u * u + v * v);
            // Example: a 4-wide RidgeY roof with peak 0 at local x 1 gives u 0.5 and a profile of
            // 0.5. Past the edges the ridge, peak and shed profiles go negative, so the roof slope
            // carries on down over the eaves. Shed uses the unbent dv, so roofPeak has no effect
            // on it.
            bool round = shape == Shape.Barrel; switch (roof) { case RoofShape.RidgeX: return Mathf.Min(1f, 1f - Mathf.Abs(v)); case RoofShape.RidgeY: return Mathf.Min(1f, 1f - Mathf.Abs(u)); case RoofShape.Peak: return Mathf.Min(1f, 1f - (round ? across : Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)))); case RoofShape.Dome: return Mathf.Min(1f, Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Min(1f, across * across)))); case RoofShape.Shed: return Mathf.Min(1f, (dv + 1f) * 0.5f); default: return 0f; }
        }

        /// <summary>Whether a point is under the shape's roof, its overhang included. Always true for a shape without an
        /// overhang and for a polygon.</summary>
        public bool UnderRoof(Vector2 local)
        {
            if (!HasOverhang) return true;

            switch (shape)
            {
                case Shape.Box:
                {
                    var b = FootBox(InsideGrowth);
                    // The walls' box, inside growth included, widened by each side's overhang.
                    return local.x >= b.xMin - overhangLeft && local.x <= b.xMax + overhangRight && local.y >= b.yMin - overhangFront && local.y <= b.yMax + overhangBack;
                }
                case Shape.Barrel:
                {
                    // Unsquashing turns the ellipse into a circle of the plain radius, and the
                    // overhang is added toward that direction.
                    var p = Unsquashed(local);
                    return p.magnitude <= radius + OverhangToward(p);
                }
                default:
                    return true;
            }
        }

        /// <summary>The roof's footprint - its walls' loop, grown to each side's reach past them: a box outside the walls, per-edge
        /// on a polygon, and out along each way on the ellipse of a barrel.</summary>
        public void RoofOutline(List<Vector2> into)
        {
            LocalOutline(into);
            // A shape without overhang, or an outline with fewer than three points, keeps the
            // plain wall outline.
            if (!HasOverhang || into.Count < 3) return;

            if (shape == Shape.Box)
            {
                var b = FootBox(InsideGrowth);
                // Overwrites the four box corners in the order LocalOutline added them.
                into[0] = new Vector2(b.xMin - overhangLeft, b.yMin - overhangFront);
                into[1] = new Vector2(b.xMax + overhangRight, b.yMin - overhangFront);
                into[2] = new Vector2(b.xMax + overhangRight, b.yMax + overhangBack);
                into[3] = new Vector2(b.xMin - overhangLeft, b.yMax + overhangBack);
                return;
            }

            // A barrel's eaves follow the same ellipse its rim does, each way its own reach past it.
            if (shape == Shape.Barrel)
            {
                for (var i = 0; i < into.Count; i++)
                {
                    // Each rim point is taken back to the circle, pushed out to radius plus the
                    // overhang toward it, then squashed again.
                    var p = Unsquashed(into[i]).normalized;
                    into[i] = Squashed(p * (radius + OverhangToward(p)));
                }
                return;
            }

            // Polygons and anything else with an overhang: each edge moves out by the overhang of
            // the side it faces.
            PushOut(into, new Vector4(overhangLeft, overhangRight, overhangFront, overhangBack));
        }

        static Rect BoundsOf(List<Vector2> loop)
        {
            // Needs a non-empty loop.
            var lo = loop[0];
            var hi = loop[0];
            foreach (var p in loop)
            {
                lo = Vector2.Min(lo, p);
                hi = Vector2.Max(hi, p);
            }

            return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
        }

        /// <summary>1 if the footprint runs one way around, -1 the other - it decides which side of each edge is outside.</summary>
        public static float Winding(List<Vector2> loop)
        {
            var sum = 0f;
            for (var i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                // Shoelace sum, twice the signed area. A loop of zero area counts as winding 1.
                sum += a.x * b.y - b.x * a.y;
            }

            return sum < 0f ? -1f : 1f;
        }

        /// <summary>How high the shape's roof is at a point of its own plane.</summary>
        public float TopAt(Vector2 local)
        {
            if (shape == Shape.Sphere)
            {
                var axes = SphereAxes;
                var across = SphereOut(local);
                // The ellipsoid is centred axes.z above the base, so its top at the centre is
                // baseHeight + 2z. Outside the footprint the height is the base.
                return across > 1f ? baseHeight : baseHeight + axes.z + axes.z * Mathf.Sqrt(1f - across * across);
            }

            // Example: height 2, roofRise 1.5 and a profile of 0.5 give 2.75. A flat roof adds
            // nothing.
            return WallTopAt(local) + (HasRoof ? roofRise * RoofProfile(local) : 0f);
        }

        /// <summary>The same, with its local bounds already read.</summary>
        public float TopAt(Vector2 local, Rect box) => shape == Shape.Sphere ? TopAt(local) : WallTopAt(local) + (HasRoof ? roofRise * RoofProfile(local, box) : 0f);

        /// <summary>How high its walls reach at a point: Sides Up To plus the corners' rises blended across a polygon, never
        /// below its base.</summary>
        public float WallTopAt(Vector2 local)
        {
            if (!Uneven) return height;
            // Never below the base, so a large negative rise cannot drop a wall under the point
            // where it starts.
            return Mathf.Max(baseHeight, height + BlendRises(local));
        }

        /// <summary>The highest its walls reach anywhere.</summary>
        float HighestWall
        {
            get
            {
                // Starts at 0, so corners that only sink never lower the maximum below height.
                var rise = 0f;
                if (Uneven)
                    for (var i = 0; i < points.Count; i++) rise = Mathf.Max(rise, PointRise(i));
                return height + rise;
            }
        }

        /// <summary>The corners' rises blended at a point: straight along each wall between two corners, and across the inside
        /// weighted by each corner's angle as seen from the point.</summary>
        float BlendRises(Vector2 local)
        {
            // Fewer than three points cannot bound an area; the top is then the plain height.
            var count = points.Count;
            if (count < 3) return 0f;

            var sum = 0f;
            var weight = 0f;
            for (var i = 0; i < count; i++)
            {
                var fromThis = points[i] - local;
                var distance = fromThis.magnitude;
                // At a corner its own rise is exact, and the weights below would divide by zero.
                if (distance < 0.0001f) return PointRise(i);  // standing on the corner

                var toPrevious = points[(i + count - 1) % count] - local;
                var ahead = points[(i + 1) % count] - local;
                var cross = fromThis.x * ahead.y - fromThis.y * ahead.x;
                var back = Vector2.Dot(fromThis, ahead);
                var onwardLength = ahead.magnitude;
                // A cross product near 0 with a negative dot means this corner and the next lie on
                // opposite sides of the point, that is on the wall between them. Example: at the
                // midpoint between rises 0 and 1 the result is 0.5.
                if (Mathf.Abs(cross) < 0.0001f && back < 0f)  // on the wall between this corner and the next: the wall runs straight
                    return Mathf.Lerp(PointRise(i), PointRise((i + 1) % count), distance / (distance + onwardLength));

                // These are mean value weights: the tangents of the two half angles next to the
                // corner, divided by its distance. The weights stay smooth inside the polygon and
                // reach each corner's rise at that corner.
                var w = (HalfTan(toPrevious, fromThis) + HalfTan(fromThis, ahead)) / distance;
                sum += w * PointRise(i);
                weight += w;
            }

            // A weight sum that is zero (a point where the weights cancel) falls back to no rise.
            return Mathf.Abs(weight) > 1e-6f ? sum / weight : 0f;

            static float HalfTan(Vector2 a, Vector2 b)
            {
                var cross = a.x * b.y - a.y * b.x;
                var dot = a.magnitude * b.magnitude;
                var cos = Vector2.Dot(a, b);
                // tan(theta/2) = (1 - cos theta) / sin theta
                return Mathf.Abs(cross) < 1e-6f ? 0f : (dot - cos) / cross;
            }
        }

        /// <summary>Whether the rim along edge i is drawn - true unless rimSides leaves it out on a polygon.</summary>
        public bool RimAlong(int i)
        {
            if (rimSides == null || shape != Shape.Polygon) return true;
            // An index outside rimSides counts as drawn.
            return i < 0 || i >= rimSides.Count || rimSides[i];
        }

        /// <summary>The highest it reaches: its walls and roof, or the top of a sphere.</summary>
        public float TopHeight => shape != Shape.Sphere ? HighestWall + Mathf.Max(HasRoof ? roofRise : 0f, rimHigh) : baseHeight + SphereAxes.z * 2f;

        /// <summary>Whether a world point is on its footprint.</summary>
        public bool Contains(Vector2 world)
        {
            // The cached circle is only trusted when it was read this frame and the shape is live.
            // Boxes skip it and go straight to the exact test.
            if (shape != Shape.Box && _live && Application.isPlaying && _refreshedFrame == Time.frameCount && (world - _at).sqrMagnitude > _reach * _reach) return false;
            return Holds(Cached.InverseTransformPoint(world));
        }

        bool Contains(Vector2 world, Vector2 local, bool refreshed)
        {
            // SolidAt passes the local point it already has and whether this frame's cache is
            // fresh, to avoid a second transform.
            if (shape != Shape.Box && _live && refreshed && (world - _at).sqrMagnitude > _reach * _reach) return false;
            return Holds(local);
        }

        bool Holds(Vector2 local)
        {
            switch (shape)
            {
                case Shape.Box:
                    return FootBox(InsideGrowth).Contains(local);
                case Shape.Barrel:
                    return Unsquashed(local).magnitude <= radius;
                case Shape.Sphere:
                    return SphereOut(local) <= 1f;
                default:
                    var inside = false;
                    // Even-odd crossing count. Horizontal edges never straddle the point's y, so
                    // the division below never meets a zero.
                    for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
                    {
                        var a = points[i];
                        var b = points[j];
                        if (a.y > local.y != b.y > local.y && local.x < (b.x - a.x) * (local.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                    }
                    return inside;
            }
        }

        /// <summary>Whether it is solid at a world point and a height above the ground.</summary>
        public bool SolidAt(Vector2 world, float h)
        {
            // Below the base is always air, whatever the shape.
            if (ignoredByHits || h < baseHeight) return false;
            if (airAt != null && airAt(world, h)) return false;

            var refreshed = _refreshedFrame == Time.frameCount && Application.isPlaying;
            // The stored top is only used when read this frame for a still shape of the current
            // generation with nothing queued. Otherwise the top is computed fresh.
            var indexed = refreshed && _filed == FiledStill && _waiting == 0 && _filedIn == _filedNow;
            if (h > (indexed ? _top : TopHeight) + 0.01f) return false;

            // The quick reject covers the footprint only, not the eaves, so roofed shapes and
            // plans go to the exact tests.
            if (indexed && _plan == null && (shape == Shape.Sphere || !HasRoof))
            {
                if (Mathf.Abs(world.x - _at.x) > _reach || Mathf.Abs(world.y - _at.y) > _reach) return false;
                // The world box is built at first use. A moved transform has not been re-read, so
                // its stale box is neither built nor trusted.
                if (_boxDue && !_t.hasChanged) Box(_t);
                if ((world.x < _boxMin.x || world.x > _boxMax.x || world.y < _boxMin.y || world.y > _boxMax.y) && !_t.hasChanged) return false;
            }

            var local = (Vector2)Cached.InverseTransformPoint(world);

            if (shape == Shape.Sphere)
            {
                var axes = SphereAxes;
                // Centred on the ellipsoid's middle height and scaled by its axes; the sphere
                // holds every point within 1.
                var p = new Vector3(local.x / axes.x, local.y / axes.y, (h - (baseHeight + axes.z)) / axes.z);
                return p.sqrMagnitude <= 1f;
            }

            if (_plan != null)
            {
                var cell = PlanAt(world);
                // Anything above -0.5 is a plan cell; PlanOutside (-1) goes on to the overhang
                // check below.
                if (cell > -0.5f)
                {
                    // Above the roof is air; between the wall top and the roof is the solid roof,
                    // over any plan cell.
                    if (h > TopAt(local)) return false;
                    if (h > WallTopAt(local)) return true;
                    // An opening cell is air from lightFoot up to its stored height above the
                    // base. Example: cell 11.5 and lightFoot 0.1 leave air from 0.1 to 1.5 above
                    // the base and solid above and below.
                    if (cell >= PlanOpen) return h > baseHeight + (cell - PlanOpen) || h < baseHeight + lightFoot;
                    if (Mathf.Approximately(cell, PlanRoom)) return false;
                    if (InOpening(local, h)) return false;
                    if (InMade(local, h)) return false;
                    return true;
                }
            }
            else if (Contains(world, local, refreshed))
            {
                // The same order as the plan path: roof above the walls, then openings, then the
                // hollow room.
                if (h > TopAt(local)) return false;
                if (h > WallTopAt(local)) return true;
                if (InOpening(local, h)) return false;
                if (InMade(local, h)) return false;
                return !hollow || !HasWalls || !InsideRoom(local);
            }

            // Past the walls: only the overhanging roof is left.
            if (!HasRoof || !HasOverhang || !UnderRoof(local)) return false;
            // Here the point lies outside the walls but within the overhang; the roof is solid
            // only in the thin band under its top.
            var top = TopAt(local);
            return h <= top && h >= top - roofThickness;
        }

        /// <summary>The first still shape solid at a point and height, leaving out parapets within clearWithin of clearFrom.</summary>
        public static HeightVolume SolidAtAny(Vector2 world, float h, Vector2 clearFrom, float clearWithin) =>
            SolidAtAny(world, h, clearFrom, clearWithin, null, 0f);

        /// <summary>
        /// The extra pair skips the one shape under when the point is within underWithin of
        /// clearFrom.
        /// </summary>
        public static HeightVolume SolidAtAny(Vector2 world, float h, Vector2 clearFrom, float clearWithin, HeightVolume under, float underWithin)
        {
            Refresh();
            EnsureGrid();
            // Only the cell holding the point is read. That is enough because every still shape is
            // filed in every cell its reach square touches.
            if (!Grid.TryGetValue(CellOf(world), out var cell)) return null;

            var clear = clearWithin * clearWithin;
            var clearUnder = underWithin * underWithin;
            foreach (var volume in cell)
            {
                if (volume == null || volume.ignoredByHits || volume.OnBody) continue;
                if (volume.parapet && (world - clearFrom).sqrMagnitude <= clear) continue;
                if (volume == under && (world - clearFrom).sqrMagnitude <= clearUnder) continue;
                // The first hit in cell order, which is join order, is returned.
                if ((volume._at - world).sqrMagnitude <= volume._reach * volume._reach && volume.SolidAt(world, h)) return volume;
            }

            return null;
        }

        /// <summary>
        /// The plain form with no parapet or under exclusions.
        /// </summary>
        public static HeightVolume SolidAtAny(Vector2 world, float h)
        {
            Refresh();
            EnsureGrid();
            if (!Grid.TryGetValue(CellOf(world), out var cell)) return null;

            foreach (var volume in cell)
            {
                if (volume == null || volume.ignoredByHits || volume.OnBody) continue;
                if ((volume._at - world).sqrMagnitude <= volume._reach * volume._reach && volume.SolidAt(world, h)) return volume;
            }

            return null;
        }

        /// <summary>Whether a world point is inside its room, or the room of one it merges with.</summary>
        public bool RoomHolds(Vector2 world)
        {
            // A merging shape also counts points in any enabled sibling merging with it, checked
            // through MergesWith over all shapes.
            if (InOwnRoom(world)) return true;
            if (!mergeWalls) return false;

            foreach (var other in All)
                if (MergesWith(other) && other.InOwnRoom(world)) return true;

            return false;
        }

        bool InOwnRoom(Vector2 world)
        {
            // Without a plan the room is the inside of a hollow walled shape, away from its walls.
            if (_plan == null) return hollow && HasWalls && Contains(world) && InsideRoom(transform.InverseTransformPoint(world));
            // With a plan, only PlanRoom cells count.
            return Mathf.Approximately(PlanAt(world), PlanRoom);
        }

        /// <summary>The still shapes an arrow can meet within distance of a point.</summary>
        public static void HittableNear(Vector2 world, float distance, List<HeightVolume> into)
        {
            // Bodies are left out from the start; the loop then keeps shapes whose reach circle,
            // widened by distance, holds the point.
            Near(world - Vector2.one * distance, world + Vector2.one * distance, into, false);
            for (var i = into.Count - 1; i >= 0; i--)
            {
                var volume = into[i];
                var reach = volume._reach + distance;
                if (volume.ignoredByHits || volume.OnBody || (volume._at - world).sqrMagnitude > reach * reach) into.RemoveAt(i);
            }
        }

        /// <summary>Keeps only the shapes that reach the line from one point to another.</summary>
        public static void Along(List<HeightVolume> volumes, Vector2 from, Vector2 to)
        {
            // Reach circles are tested against the closest point of the segment.
            var line = to - from;
            var length = line.sqrMagnitude;
            for (var i = volumes.Count - 1; i >= 0; i--)
            {
                var volume = volumes[i];
                // The closest point's position along the segment, clamped to the ends. A segment
                // of near zero length uses its start.
                var along = length > 1e-08f ? Mathf.Clamp01(Vector2.Dot(volume._at - from, line) / length) : 0f;
                // Example: from (0,0) to (10,0), a shape at (5,3) with reach 2.5 is 3 from the
                // line and is removed.
                if ((from + line * along - volume._at).magnitude > volume._reach + 0.01f) volumes.RemoveAt(i);
            }
        }

        public static HeightVolume SolidAmong(List<HeightVolume> volumes, Vector2 world, float h)
        {
            // Returns the first in list order whose reach circle holds the point and which is
            // solid there.
            foreach (var volume in volumes)
                if ((volume._at - world).sqrMagnitude <= volume._reach * volume._reach && volume.SolidAt(world, h)) return volume;
            return null;
        }

        Character _body;
        /// <summary>
        /// -1 not yet known, 0 still, 1 on a body or a mover. It is set once and then kept.
        /// </summary>
        int _onBody = -1;

        /// <summary>Whether it is carried by a character or marked as a mover.</summary>
        public bool OnBody
        {
            get
            {
                if (_onBody < 0)
                {
                    // GetComponentInParent looks at this object first, then up the hierarchy.
                    _body = GetComponentInParent<Character>();
                    _onBody = _body != null || mover ? 1 : 0;
                }

                return _onBody == 1;
            }
        }

        /// <summary>
        /// Tested exactly like openings, through InMade.
        /// </summary>
        [System.NonSerialized] public readonly List<Opening> madeOpenings = new List<Opening>();

        /// <summary>
        /// SolidAt only reads center, size, bottom and top, as an axis-aligned box in the shape's
        /// local plane; the other fields are read elsewhere.
        /// </summary>
        [System.Serializable]
        public class Opening
        {
            public enum Filling
            {
                [Tooltip("Nothing in it: the room is seen through it, and a hole down to the ground is walked through.")]
                Open,

                [Tooltip("A door of planks, pushed open by whoever walks into it. Up off the ground it is a hatch, shut.")]
                Door,

                [Tooltip("Two leaves that meet in the middle.")]
                DoubleDoor,

                [Tooltip("Shutters of planks, shut.")]
                Shutters,

                [Tooltip("Panes of glass in wooden bars, as many as fit the hole.")]
                Glass,

                [Tooltip("Iron bars.")]
                Bars,

                Gate,

                Grilled,

                Loop,

                WolfLoop
            }

            public enum Frame
            {
                [Tooltip("The hole cut straight through the wall, nothing round it.")]
                None,

                [Tooltip("Stones cut from the wall's own stone: long and short up its sides, a lintel or an arch over it, a sill under a window.")]
                Stone,

                [Tooltip("Beams of dark timber.")]
                Timber
            }

            public string name = "Window";

            [Tooltip("Middle of the hole on the ground, relative to the shape.")]
            public Vector2 center;

            [Tooltip("How wide and how deep through the wall.")]
            public Vector2 size = new Vector2(0.6f, 0.5f);

            [Tooltip("Height of the sill.")]
            public float bottom = 0.9f;

            [Tooltip("Height of the top of the hole.")]
            public float top = 1.6f;

            [Tooltip("For a Building beside this volume: what is set in the hole.")]
            public Filling filling;

            [Tooltip("For a Building beside this volume: what is set round the hole.")]
            public Frame frame = Frame.Stone;

            [Tooltip("For a Building beside this volume: its top is an arch, as wide as the hole.")]
            public bool arched;

            [Tooltip("For a Building beside this volume, a door in it: what the door is made of.")]
            public Environment.Fence.DoorStyle door = Environment.Fence.DoorStyle.Banded;

            [Tooltip("For a Building beside this volume, a door in it: locked - the player has to pick it; those who live there have the key.")]
            public bool locked;

            [Tooltip("How well the lock is made: its pins and how fine its gates are are rolled from it, a little different for every door.")]
            public Interaction.LockKind lockKind = Interaction.LockKind.Simple;

            [Tooltip("For a Building beside this volume, a door in it: boarded up - planks nailed across it on the outside, prised off one by one or hacked off before the door opens.")]
            public bool boarded;

            [Tooltip("Its boards can't be prised or hacked off - for the story, or a building nobody goes into.")]
            public bool boardsSealed;

            [Tooltip("Sealed boards: a dialogue played when the player tries them. Empty: they can't be used at all.")]
            public Dialogue.DialogueScript boardsDialogue;

            [Tooltip("Where that dialogue starts. Empty = the script's first node.")]
            [Story.DialogueNode(nameof(boardsDialogue))] public string boardsNode;
        }

        /// <summary>A copy of a shape's footprint, read without asking the shape again.</summary>
        public sealed class Footprint
        {
            public HeightVolume volume;
            public Matrix4x4 toLocal;
            public Vector2 at;
            public float reach;
            public Shape shape;
            public int count;
            public Vector2[] points = new Vector2[0];
            public Rect box;
            public Rect bounds;
            public float radius;
            public float squash;
            public float height;
            public Vector3 sphereAxes;
            public float extra;
            public bool shelters;

            /// <summary>
            /// Uses the matrix copied at snapshot time, not the live transform.
            /// </summary>
            Vector2 Local(Vector2 world) => toLocal.MultiplyPoint3x4(world);

            public bool Contains(Vector2 world)
            {
                // The reach circle rejects quickly for every shape but a box, the same as the
                // shape's own Contains.
                if (shape != Shape.Box && (world - at).sqrMagnitude > reach * reach) return false;

                var local = Local(world);
                switch (shape)
                {
                    case Shape.Box:
                        // box was taken with the inside growth current at snapshot time.
                        return box.Contains(local);
                    case Shape.Barrel:
                        return new Vector2(local.x, local.y / squash).magnitude <= radius;
                    case Shape.Sphere:
                        return new Vector2(local.x / sphereAxes.x, local.y / sphereAxes.y).magnitude <= 1f;
                    default:
                        var inside = false;
                        for (int i = 0, j = count - 1; i < count; j = i++)
                        {
                            var a = points[i];
                            var b = points[j];
                            if (a.y > local.y != b.y > local.y && local.x < (b.x - a.x) * (local.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                        }
                        return inside;
                }
            }

            /// <summary>
            /// Unlike the rest of this class, it calls into the shape itself, reading its current
            /// roof and wall fields with the copied bounds.
            /// </summary>
            public float TopAt(Vector2 world) => volume.TopAt(Local(world), bounds);

            /// <summary>The runs of grid cells whose middles are on the footprint: column, first row, last row.</summary>
            public void Runs(Vector2 origin, Vector2 cell, int columns, int rows, List<Vector3Int> into, List<float> spans)
            {
                into.Clear();
                // The rows and columns covering the reach square, clipped to the grid. An empty
                // range means the shape lies outside the grid.
                var firstColumn = Mathf.Max(0, Mathf.FloorToInt((at.x - reach - origin.x) / cell.x));
                var lastColumn = Mathf.Min(columns - 1, Mathf.CeilToInt((at.x + reach - origin.x) / cell.x));
                var firstRow = Mathf.Max(0, Mathf.FloorToInt((at.y - reach - origin.y) / cell.y));
                var lastRow = Mathf.Min(rows - 1, Mathf.CeilToInt((at.y + reach - origin.y) / cell.y));
                if (firstColumn > lastColumn || firstRow > lastRow) return;

                if (shape == Shape.Polygon && count >= 3)
                {
                    var y0 = origin.y + firstRow * cell.y;
                    var y1 = origin.y + (lastRow + 1) * cell.y;
                    for (var column = firstColumn; column <= lastColumn; column++)
                    {
                        // Each column's middle line is cut against the polygon into spans of
                        // inside.
                        Spans(origin.x + (column + 0.5f) * cell.x, y0, y1, spans);
                        for (var i = 0; i + 1 < spans.Count; i += 2)
                        {
                            // A span from ya to yb covers the rows whose middles lie within it.
                            // Example: cell 1, origin 0, span 2.3 to 5.6 gives rows ceil(1.8) = 2
                            // to floor(5.1) = 5, whose middles run from 2.5 to 5.5.
                            var from = Mathf.Max(firstRow, Mathf.CeilToInt((spans[i] - origin.y) / cell.y - 0.5f));
                            var to = Mathf.Min(lastRow, Mathf.FloorToInt((spans[i + 1] - origin.y) / cell.y - 0.5f));
                            if (from <= to) into.Add(new Vector3Int(column, from, to));
                        }
                    }
                    return;
                }

                for (var column = firstColumn; column <= lastColumn; column++)
                {
                    var start = -1;
                    // The row loop runs one past lastRow, so a run still open at the top is closed
                    // and added.
                    for (var row = firstRow; row <= lastRow + 1; row++)
                    {
                        var inside = row <= lastRow && Contains(origin + new Vector2((column + 0.5f) * cell.x, (row + 0.5f) * cell.y));
                        if (inside && start < 0) start = row;
                        else if (!inside && start >= 0)
                        {
                            into.Add(new Vector3Int(column, start, row - 1));
                            start = -1;
                        }
                    }
                }
            }

            void Spans(float x, float y0, float y1, List<float> into)
            {
                into.Clear();
                // Done in local space, so a rotated or scaled shape still works. The share along
                // the segment is linear, so it maps straight back to world y.
                var start = Local(new Vector2(x, y0));
                var along = Local(new Vector2(x, y1)) - start;
                var inside = false;
                for (int i = 0, j = count - 1; i < count; j = i++)
                {
                    var a = points[j];
                    var b = points[i];
                    // Crossing test at the start point: whether the column starts inside.
                    if (b.y > start.y != a.y > start.y && start.x < (a.x - b.x) * (start.y - b.y) / (a.y - b.y) + b.x) inside = !inside;

                    var sideA = along.x * (a.y - start.y) - along.y * (a.x - start.x);
                    var sideB = along.x * (b.y - start.y) - along.y * (b.x - start.x);
                    // Only edges whose ends lie on opposite sides of the column line can cross it.
                    if (sideA > 0f == sideB > 0f) continue;

                    var edge = b - a;
                    var cross = along.x * edge.y - along.y * edge.x;
                    if (Mathf.Abs(cross) < 1e-09f) continue;

                    var share = ((a.x - start.x) * edge.y - (a.y - start.y) * edge.x) / cross;
                    // Only crossings strictly inside the segment count. The ends are handled by
                    // the inside flag and by the padding below.
                    if (share > 0f && share < 1f) into.Add(y0 + share * (y1 - y0));
                }

                into.Sort();
                // Starting inside opens a span at y0, and an odd count closes the last span at y1,
                // so the list always holds from and to pairs.
                if (inside) into.Insert(0, y0);
                if (into.Count % 2 == 1) into.Add(y1);
            }
        }

        private void OnEnable()
        {
            using (Environment.BuildTimes.Time("HeightVolume.OnEnable"))
            {
                if (!_listed)
                {
                    _listed = true;
                    // The order is assigned only when the shape becomes listed, so it cannot
                    // change while the shape stays enabled.
                    Order = ++_orders;
                    _slot = All.Count;
                    All.Add(this);
                }

                // In play a body is no change to the still world; one not yet known as either is counted when it is filed.
                if (!Application.isPlaying || _onBody == 0) Changes += 1;
                // In play a shape not yet known as body or still leaves the counting to Enter.
                _comingUncounted = Application.isPlaying && _onBody < 0;
                // The parent, and so the roof fade, may differ after re-enabling, so the lookup
                // runs again.
                _lookedForRoofFade = false;
                // In edit mode Pending queues nothing; the next Refresh refiles all shapes anyway.
                Pending(Joining);
            }
        }

        /// <summary>The roof fade that reveals it: one beside it, else the first under its parent. In play it is looked for once.</summary>
        public Environment.PlayerOpacity RoofFade()
        {
            // In play the result of the first lookup is kept even when it found none. In edit mode
            // a missing fade is looked for on every call.
            if (_lookedForRoofFade) { if (_roofFade != null || Application.isPlaying) return _roofFade; }
            _lookedForRoofFade = true;
            _roofFade = GetComponent<Environment.PlayerOpacity>();
            if (_roofFade == null)
            {
                var parent = Cached.parent;
                // Searches under the parent, inactive children included, and shares one search per
                // parent while a refresh runs.
                if (parent != null) _roofFade = ParentFade(parent);
            }

            return _roofFade;
        }

        void OnDisable()
        {
            if (_listed)
            {
                // Most likely still in the slot it joined at or below it; failing that, the whole list is searched.
                var slot = Mathf.Min(_slot, All.Count - 1);
                while (slot >= 0 && All[slot] != this) slot--;
                // Searching down from the stored slot finds it when earlier removals only shifted
                // it lower; otherwise the whole list is searched.
                if (slot < 0) slot = Find(All, this);
                if (slot >= 0) All.RemoveAt(slot);
            }

            _listed = false;
            // In play a known body's leaving does not count as a still-world change.
            if (!Application.isPlaying || _onBody != 1) Changes += 1;
            Pending(Leaving);
        }

        void OnValidate()
        {
            Changes += 1;
            // Keeps the peak where Bend can use it. The editor calls this on every edit, before
            // the shape is re-read.
            roofPeak = new Vector2(Mathf.Clamp(roofPeak.x, -MaxPeak, MaxPeak), Mathf.Clamp(roofPeak.y, -MaxPeak, MaxPeak));
            if (!_listed) return;
            _reshaped = true;
            Pending(Touching);
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            // A negative value means there is nothing old to carry over.
            if (legacyOverhang < 0f) return;
            overhangLeft = overhangRight = overhangFront = overhangBack = legacyOverhang;
            legacyOverhang = -1f;
        }

        /// <summary>How far from its position it reaches, at its current scale.</summary>
        public float HitReach
        {
            get
            {
                var scale = transform.lossyScale;
                // Unlike the cached reach, this reads the live transform on every call.
                return ReachAt(Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)));
            }
        }

        /// <summary>The radius round its position that holds its footprint and overhang at this scale, with a little to spare.</summary>
        float ReachAt(float scale)
        {
            var box = LocalBounds();
            // Farthest corner of the local bounds from the origin, which holds every footprint
            // point even when the footprint is off-centre.
            var corners = Mathf.Max(Mathf.Max(box.min.magnitude, box.max.magnitude), Mathf.Max(new Vector2(box.xMin, box.yMax).magnitude, new Vector2(box.xMax, box.yMin).magnitude));
            // Example: a 4 by 2.5 box, no overhang, scale 1: corner (2, 1.25) is about 2.358 away,
            // so the reach is about 2.458.
            return ((corners + MaxOverhang) * scale) + 0.1f;
        }

        /// <summary>True further than a wall's thickness from every wall - in the room, not in a wall.</summary>
        bool InsideRoom(Vector2 local)
        {
            LocalOutline(Scratch);
            for (int i = 0, j = Scratch.Count - 1; i < Scratch.Count; j = i++)
            {
                var a = Scratch[j];
                var side = Scratch[i] - a;
                // Projects the point onto each edge, clamped to the segment. The guard on the
                // length keeps a zero-length edge from dividing by zero.
                var at = Mathf.Clamp01(Vector2.Dot(local - a, side) / Mathf.Max(side.sqrMagnitude, 1e-6f));
                if ((a + side * at - local).sqrMagnitude < wallThickness * wallThickness) return false;
            }

            return true;
        }

        bool InOpening(Vector2 local, float h)
        {
            // Inclusive bounds on every side.
            foreach (var opening in openings)
                if (h >= opening.bottom && h <= opening.top && Mathf.Abs(local.x - opening.center.x) <= opening.size.x * 0.5f && Mathf.Abs(local.y - opening.center.y) <= opening.size.y * 0.5f) return true;
            return false;
        }

        bool InMade(Vector2 local, float h)
        {
            foreach (var opening in madeOpenings)
                if (h >= opening.bottom && h <= opening.top && Mathf.Abs(local.x - opening.center.x) <= opening.size.x * 0.5f && Mathf.Abs(local.y - opening.center.y) <= opening.size.y * 0.5f) return true;
            return false;
        }

        /// <summary>How high it is raised, for a shape not on a body. Setting it marks it changed.</summary>
        [System.NonSerialized] float _lift;

        public float lift
        {
            get => _lift;
            set
            {
                // Setting the same value, or NaN over NaN, queues nothing.
                if (!Differs(value, _lift)) return;
                _lift = value;
                if (!_listed) return;
                _reshaped = true;
                Pending(Touching);
            }
        }

        public float Lift
        {
            get
            {
                // lift only applies to still shapes. On a body the character's standing height and
                // hop decide, and a mover with no character gives 0.
                if (!OnBody) return lift;
                // On a body: how high the character stands, with its hop.
                return _body != null ? _body.standingHeight + _body.hop : 0f;
            }
        }

        /// <summary>How far it is drawn up off its place: only a shape on a body is.</summary>
        public float Raised => OnBody ? Lift : 0f;

        /// <summary>What is seen at a screen point: the ground, or the top or side of a shape.</summary>
        public static Seen SeenAt(Vector2 screen) => Cover(screen, true, out _, out _);

        public static Seen SeenAt(Vector2 screen, out HeightVolume volume, out Vector2 ground)
        {
            // ground is the ground point the hit stands on: screen x, with the y where the scan
            // stopped.
            var seen = Cover(screen, true, out var groundY, out volume);
            ground = new Vector2(screen.x, groundY);
            return seen;
        }

        /// <summary>How steeply its top rises at a world point, each way, at most 2.</summary>
        public Vector2 SlopeAt(Vector2 world)
        {
            // Samples the top 0.05 to each side along both world axes.
            var right = TopAt(transform.InverseTransformPoint(world + Vector2.right * 0.05f));
            var left = TopAt(transform.InverseTransformPoint(world - Vector2.right * 0.05f));
            var up = TopAt(transform.InverseTransformPoint(world + Vector2.up * 0.05f));
            var down = TopAt(transform.InverseTransformPoint(world - Vector2.up * 0.05f));
            // Central differences over 0.1 units. Example: tops 2.2 to the right and 2.0 to the
            // left give an x slope of 2. The vector is clamped to length 2.
            return Vector2.ClampMagnitude(new Vector2(right - left, up - down) / 0.1f, 2f);
        }

        /// <summary>Whether a still, hittable shape is what is seen at a screen point, and the ground point under it.</summary>
        public static bool SolidUnder(Vector2 screen, out Vector2 ground, out HeightVolume volume) =>
            SolidUnder(screen, out ground, out volume, null);

        public static bool SolidUnder(Vector2 screen, out Vector2 ground, out HeightVolume volume, System.Func<HeightVolume, Vector2, bool> unseen)
        {
            // Not looking at everything skips shapes ignored by hits and bodies, and applies
            // cutHeight. unseen can veto the first hit in a shape, which passes on to the next
            // shape.
            var seen = Cover(screen, false, out var groundY, out volume, unseen);
            ground = new Vector2(screen.x, groundY);
            return seen != Seen.Ground;
        }

        /// <summary>The runs of grid cells whose middles are on its footprint: column, first row, last row.</summary>
        public void FootprintRuns(Vector2 origin, float cell, int columns, int rows, List<Vector3Int> into)
        {
            FootprintRuns(origin, new Vector2(cell, cell), columns, rows, into);
        }

        public void FootprintRuns(Vector2 origin, Vector2 cell, int columns, int rows, List<Vector3Int> into)
        {
            into.Clear();
            // Uses the reach as of this frame's refresh.
            Refresh();
            var firstColumn = Mathf.Max(0, Mathf.FloorToInt((_at.x - _reach - origin.x) / cell.x));
            var lastColumn = Mathf.Min(columns - 1, Mathf.CeilToInt((_at.x + _reach - origin.x) / cell.x));
            var firstRow = Mathf.Max(0, Mathf.FloorToInt((_at.y - _reach - origin.y) / cell.y));
            var lastRow = Mathf.Min(rows - 1, Mathf.CeilToInt((_at.y + _reach - origin.y) / cell.y));
            if (firstColumn > lastColumn || firstRow > lastRow) return;

            // The same cutting into runs as Footprint.Runs, but against the live transform and
            // points.
            if (shape == Shape.Polygon && points.Count >= 3)
            {
                var y0 = origin.y + firstRow * cell.y;
                var y1 = origin.y + (lastRow + 1) * cell.y;
                for (var column = firstColumn; column <= lastColumn; column++)
                {
                    ColumnSpans(origin.x + (column + 0.5f) * cell.x, y0, y1, RunSpans);
                    for (var i = 0; i + 1 < RunSpans.Count; i += 2)
                    {
                        var from = Mathf.Max(firstRow, Mathf.CeilToInt((RunSpans[i] - origin.y) / cell.y - 0.5f));
                        var to = Mathf.Min(lastRow, Mathf.FloorToInt((RunSpans[i + 1] - origin.y) / cell.y - 0.5f));
                        if (from <= to) into.Add(new Vector3Int(column, from, to));
                    }
                }
                return;
            }

            for (var column = firstColumn; column <= lastColumn; column++)
            {
                var start = -1;
                for (var row = firstRow; row <= lastRow + 1; row++)
                {
                    var inside = row <= lastRow && Contains(origin + new Vector2((column + 0.5f) * cell.x, (row + 0.5f) * cell.y));
                    if (inside && start < 0) start = row;
                    else if (!inside && start >= 0)
                    {
                        into.Add(new Vector3Int(column, start, row - 1));
                        start = -1;
                    }
                }
            }
        }

        /// <summary>Where a world column from y0 to y1 is on the polygon, as pairs of from and to.</summary>
        void ColumnSpans(float x, float y0, float y1, List<float> into)
        {
            into.Clear();
            // Maps the column into local space through the live transform.
            var start = (Vector2)transform.InverseTransformPoint(new Vector2(x, y0));
            var along = (Vector2)transform.InverseTransformPoint(new Vector2(x, y1)) - start;
            var inside = false;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                var a = points[j];
                var b = points[i];
                if (b.y > start.y != a.y > start.y && start.x < (a.x - b.x) * (start.y - b.y) / (a.y - b.y) + b.x) inside = !inside;

                var sideA = along.x * (a.y - start.y) - along.y * (a.x - start.x);
                var sideB = along.x * (b.y - start.y) - along.y * (b.x - start.x);
                if (sideA > 0f == sideB > 0f) continue;

                var edge = b - a;
                var cross = along.x * edge.y - along.y * edge.x;
                if (Mathf.Abs(cross) < 1e-09f) continue;

                var share = ((a.x - start.x) * edge.y - (a.y - start.y) * edge.x) / cross;
                if (share > 0f && share < 1f) into.Add(y0 + share * (y1 - y0));
            }

            into.Sort();
            if (inside) into.Insert(0, y0);
            if (into.Count % 2 == 1) into.Add(y1);
        }

        /// <summary>Walks down the screen column under a point, shape by shape, for the nearest one drawn over it.</summary>
        static Seen Cover(Vector2 screen, bool everything, out float groundY, out HeightVolume hit, System.Func<HeightVolume, Vector2, bool> unseen = null)
        {
            // A ground point y with height z above it is drawn at screen y + z. The scan walks
            // ground rows up from screen.y - _tallest to screen.y and keeps the lowest hit, which
            // is the nearest to the camera.
            var nearest = float.MaxValue;
            var seen = Seen.Ground;
            hit = null;
            Refresh();
            // The query box is a thin column tall enough for the highest shape to reach the point.
            Near(new Vector2(screen.x, screen.y - _tallest - 0.05f), new Vector2(screen.x, screen.y + 0.05f), CoverFound);

            foreach (var volume in CoverFound)
            {
                // A revealed shape is looked through; what is behind it, or the ground, shows.
                if (volume._revealed) continue;
                if (!everything && (volume.ignoredByHits || volume.OnBody)) continue;

                var at = volume._at;
                var reach = volume._reach;
                // The column lies outside the shape's reach square.
                if (Mathf.Abs(screen.x - at.x) > reach) continue;

                // Rows lower than screen.y minus the shape's top cannot rise high enough to reach
                // the point.
                var from = Mathf.Max(at.y - reach, screen.y - volume._top - 0.05f);
                var to = Mathf.Min(at.y + reach, screen.y + 0.05f);
                // Polygons use exact column spans and skip the gaps; other shapes test each step
                // with Contains.
                var bySpans = volume.shape == Shape.Polygon && volume.points.Count >= 3 && from < to;
                if (bySpans) volume.ColumnSpans(screen.x, from, to, Spans);

                var span = 0;
                var steps = 0;
                // 0.03-unit steps. A shape stops once it reaches a row already hit nearer, and the
                // step count is capped at LogSize.
                for (var y = from; y <= to && y < nearest && steps < LogSize; y += 0.03f, steps++)
                {
                    var p = new Vector2(screen.x, y);
                    if (bySpans)
                    {
                        while (span < Spans.Count && Spans[span + 1] < y) span += 2;
                        // Past the last span nothing is left on this shape.
                        if (span >= Spans.Count) break;
                        if (y < Spans[span])
                        {
                            // Skip ahead to the first step inside the next span.
                            var next = from + Mathf.Ceil((Spans[span] - from) / 0.03f) * 0.03f;
                            // Example: from 1.0 and span start 1.1 give 1.12, the first step on
                            // the grid at or past the span.
                            if (next < Spans[span]) next += 0.03f;
                            // The loop adds 0.03 again after continue, so one step is taken off
                            // here.
                            y = Mathf.Max(next, y + 0.03f) - 0.03f;
                            continue;
                        }
                    }
                    else if (!volume.Contains(p)) continue;

                    var above = screen.y - y;
                    // Rows under the shape's base are not covered by it at this point.
                    if (above < volume.baseHeight - 0.05f) continue;

                    var top = volume.TopAt(volume.transform.InverseTransformPoint(p));
                    if (!everything && volume.cutHeight >= 0f) top = Mathf.Min(top, volume.cutHeight);
                    // The screen point is above the top at this row, so the shape does not reach
                    // it.
                    if (above > top + 0.05f) continue;

                    if (unseen != null && unseen(volume, p)) break;
                    nearest = y;
                    hit = volume;
                    // Within 0.05 of the top is the top; lower down is the side.
                    seen = above >= top - 0.05f ? Seen.Top : Seen.Side;
                    break;
                }
            }

            // A miss reports the screen point itself as the ground.
            groundY = seen == Seen.Ground ? screen.y : nearest;
            return seen;
        }

        public bool Revealed
        {
            // Edit mode works it out now. Play mode reads the value from this frame's refresh.
            get => !Application.isPlaying ? RevealedNow : Measured._revealed;
        }

        bool RevealedNow
        {
            get
            {
                // Its own reveal source first; a merging shape also opens when any sibling merging
                // with it under the same parent is revealed.
                if (OwnRevealed) return true;

                if (!mergeWalls) return false;

                foreach (var other in All)
                    if (other != this && other.mergeWalls && other.transform.parent == transform.parent && other.OwnRevealed) return true;

                return false;
            }
        }

        /// <summary>
        /// Siblings only: both merge and both share the same parent. A disabled sibling does not
        /// count.
        /// </summary>
        public bool MergesWith(HeightVolume other) =>
            other != this && mergeWalls && other.mergeWalls && other.isActiveAndEnabled && other.transform.parent == transform.parent;
        bool OwnRevealed
        {
            get
            {
                // A callback decides alone when set. Otherwise the roof fade is used, and with
                // neither the shape is never revealed.
                if (_revealedBy != null) return _revealedBy();

                if (revealedWhenHidden == null)
                {
                    var fade = RoofFade();
                    return fade != null && fade.isActiveAndEnabled && fade.IsRevealed;
                }

                // The sprite counts as hidden when disabled, inactive, or below half alpha.
                return !revealedWhenHidden.enabled || !revealedWhenHidden.gameObject.activeInHierarchy || revealedWhenHidden.color.a < 0.5f;
            }
        }

        public bool IsRound => shape == Shape.Barrel || shape == Shape.Sphere;
        public bool HasWalls => shape == Shape.Box || shape == Shape.Polygon;
        /// <summary>
        /// A flat roof and a sphere add nothing over the walls. Every other roof value counts here,
        /// including those whose profile is zero.
        /// </summary>
        public bool HasRoof => shape != Shape.Sphere && roof != RoofShape.Flat;
    }
}
