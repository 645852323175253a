/*
 * Runs a building's per-frame upkeep and the joining of buildings whose shapes overlap or whose
 * floors meet. LateUpdate times each frame's work, and TimedLateUpdate then works out whether the
 * player is near, inside or in a room, and from that fades the outside, picks the level to show
 * and keeps the dark around the player's room. It also checks a signature of the volume every so
 * often and queues a delayed Build when it has changed. Linked buildings pass the player's room
 * and level to one another through frame stamps, and where two claim the player, the lower hash
 * code wins. Merged and FloorsJoined use the same lowest-hash rule, so each member of a group
 * reaches the same result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MyBox;
using Unity.Mathematics;
using Unity.Netcode;
using UnityEngine;
using Player;
using WorldLight;

namespace Environment
{
    [RequireComponent(typeof(WorldLight.HeightVolume))]
    [ExecuteAlways]
    public partial class Building : MonoBehaviour
    {
        /// <summary>
        /// Counter shared by every building that hands out phases; Phase masks it to 0..31, so
        /// buildings check their signatures on different frames.
        /// </summary>
        private static int _phases;
        /// <summary>
        /// World units added on every side of _standsIn before Away counts the player as gone.
        /// </summary>
        private const float AwayMargin = 4f;
        /// <summary>
        /// Player feet cached once per frame for all buildings, so only the first building to run
        /// Away in a frame reads PlayerMovement.Local.
        /// </summary>
        private static Vector2 _feet;
        private static bool _hasFeet;
        /// <summary>
        /// Marked NonSerialized, so it starts false again after each load.
        /// </summary>
        [NonSerialized] private bool _viewParked;
        private const float ViewReach = 40f;
        private const float ViewKeep = 70f;
        private bool _unmade;
        private int _upTall;
        private const float WallDoorHealth = 300f;
        private const float WallDoorTough = 2600f;
        private const float WallBarTough = 4800f;
        private static float _bareRowY;
        private static int _standsChanges;
        /// <summary>
        /// World units per kit pixel (1/32), so dividing a world position by Pixel gives pixel
        /// coordinates: x = 2 world units is pixel 64.
        /// </summary>
        private const float Pixel = 0.03125f;
        private const int WalkBand = 8;
        private const int MostWalkBands = 64;

        [Tooltip("The kit its pieces are cut from.")]
        public Texture2D kit;

        [Header("Walls")]
        public Wall wall;
        [Tooltip("Another wall from this far up it: 0 the one wall all the way, 0.5 from half way up - stone below and wood above.")]
        [Range(0f, 0.9f)] public float upperFrom;
        [Tooltip("How far the upper storey hangs out over the one under it, pixels - held up on brackets. 0 flush with it.")]
        [Range(0f, 10f)] public int jetty;
        [Tooltip("Timbers framing the walls - the upper storey's, where it has one. Not on planks or logs.")]
        public Timbering timbers;

        [Header("Foot")]
        [Tooltip("Stood up on a stone foot this many pixels high, with steps up to every door - and whoever walks in is that much higher. 0 on the ground.")]
        [Range(0f, 24f)] public int raised;

        [Header("Castle Details")]
        [Tooltip("Under a flat top's battlements, a row of corbels with dark drop holes between them.")]
        public bool machicolations;
        [Tooltip("Narrow loops in its stone, in rows up each floor - only on one that can be gone into, where they are shot out of.")]
        public bool arrowSlits;
        [Tooltip("Its foot flared out in a slope of stone, up to 10 px out and 40 up. 0 none - in place of a plinth.")]
        [Range(0f, 1f)] public float batter;
        [Tooltip("Dressed stones up its corners, long and short.")]
        public bool quoins;
        [Tooltip("The square holes its scaffolding stood in, in rows across its stone.")]
        public bool putlogs;
        [Tooltip("A band of stone along each floor line, and under its battlements.")]
        public bool stringCourses;
        [Tooltip("The rain run down its stone from under its loops, its spouts and the gaps of its battlements.")]
        [Range(0f, 1f)] public float streaks;
        [Tooltip("Spouts draining the walk along its top out over its battlements' side - water pours out of them in the rain.")]
        public bool spouts;
        [Tooltip("Grass in the gaps of its battlements and along its walk, lichen on its stone tops.")]
        [Range(0f, 1f)] public float topLife;

        [Header("Top")]
        [Tooltip("What a roof is covered with. The roof itself is the shape's own: set its kind and its rise on the volume.")]
        public Roofing roofing;
        [Tooltip("A covered wooden gallery along a flat top in place of battlements: boards between posts, a little window in each bay, hung out over the walls on brackets - and a roof over it.")]
        public bool hoarding;
        [Tooltip("How many dormers stand out of the roof's front - little gabled windows of their own. 0 none.")]
        [Range(0f, 1f)] public float dormers;
        [Tooltip("How many chimneys stand up by its ridge.")]
        [Range(0f, 4f)] public int chimneys;
        [Tooltip("How many windows are let into the roof's front, flush with it. 0 none.")]
        [Range(0f, 1f)] public float hatches;
        [Tooltip("How many flag poles stand up off its top - off the highest of it first. 0 none.")]
        [Range(0f, 4f)] public int flagPoles;
        [Tooltip("A spike with a knob on it up off the point of a pointed roof.")]
        public bool finial;
        [Tooltip("No roof and no floor over it: its walls stand open to the sky, their tops seen, and the inside over them - a burnt-out shell. Set it Flat.")]
        public bool roofless;
        [Tooltip("Roofless: its inside goes on down into a dark shaft - a kiln's pot - in place of the ground.")]
        public bool shaft;
        [Tooltip("Under a roof on posts: hay stacked in this far up the posts - a hay barrack. 0 none.")]
        [Range(0f, 1f)] public float hay;
        [HideInInspector] public bool walkedOn;

        [Header("Doors And Windows")]
        [Tooltip("Its doors and windows are the volume's own openings: add a door or a window there, move and size it with its handles, and choose its frame and what is set in it. This holds every door shut: nobody pushes them open, nobody finds a way through.")]
        public bool doorsBarred;

        [Header("Mining")]
        [Tooltip("A haspel house: through its doorways left open, the windlass over the shaft inside - its drum and cranks on two posts, the rope and the bucket down into the log collar round the hole.")]
        public bool haspel;
        [Tooltip("An adit's mouth: its doorways left open go on into the hill as a timbered tunnel, frame after frame into the dark, a plank track along its floor.")]
        public bool adit;
        [Tooltip("Planks laid on the ground out from its first doorway, this long, world units - a barrow way. 0 none.")]
        [Range(0f, 6f)] public float track;
        [Tooltip("Mine water running out of its first doorway in a little channel beside the planks.")]
        public bool rill;
        [Tooltip("Spoil and fallen stone spread on the ground in front of its first doorway. 0 none.")]
        [Range(0f, 1f)] public float spoil;

        [Header("Inside")]
        [Tooltip("It can be gone into: the outside fades as the player steps in, and the room shows - its floor, its walls cut low. And whatever hole is left open, the room is seen through it from outside.")]
        public bool interior;
        public Floor floor;

        private const float LadderReach = 15f;
        private const float HatchHalf = 9f;
        private const float HeadKept = 1f;
        public const float StandTall = 1.45f;
        public const float CrouchTall = 1f;

        [Tooltip("Vines up its walls from the ground, and sprigs hanging down from the top of them. 0 none.")]
        [Range(0f, 1f)] public float overgrowth = 0f;
        [Tooltip("What is put on its walls: awnings, mended and cracked stones, the rain run down from its sills. 0 bare.")]
        [Range(0f, 1f)] public float decoration = 0f;
        [Tooltip("Lime render over its stone, as much of it as is left - fallen away in patches to the stones under it. 0 bare stone.")]
        [Range(0f, 1f)] public float render = 1f;
        [Tooltip("Dirt run down its walls from their tops in dark streaks. 0 clean.")]
        [Range(0f, 1f)] public float grime = 0f;
        [Tooltip("Burnt: wood charred black and cracked, soot up its stone from its doors and windows. 0 none.")]
        [Range(0f, 1f)] public float charred = 0f;
        [Tooltip("Roofless: how far its walls have fallen - their tops broken off ragged, lower here and there. 0 whole.")]
        [Range(0f, 1f)] public float ruined = 0f;

        private WorldLight.HeightVolume _volume;
        /// <summary>
        /// Signature of the last build, compared in TimedLateUpdate with the current Signature().
        /// </summary>
        private int _built;
        /// <summary>
        /// Signature already asked for, so a rebuild that is still pending is not asked for a
        /// second time.
        /// </summary>
        private int _asked;
        private int _shape = -1;
        /// <summary>
        /// Compared with the player's feet in Away after being grown by AwayMargin.
        /// </summary>
        private Rect _standsIn;
        private Color32[] _kitPixels;
        private int _kitWidth;
        private bool[] _parapet;
        private Vector2 _low;
        private Vector2 _high;
        private bool _round;
        private Poly _base;
        private int _drivenLevel;
        private bool _floorsJoined;
        private Building _absorbedBy;
        private bool _mergeLit;
        private const int Hoarded = 34;
        private const int HoardOut = 4;
        private const int ParapetOut = 4;
        private const int PlinthTall = 9;
        private Poly _top;
        private int _raise;
        private int _wallTop;
        private int _hoard;
        private int _split;
        private int _batterTop;
        private int _talus;
        private Field _field;
        private float _slope;
        private float[] _fieldH;
        private int[] _fieldRun;
        private byte[] _fieldFlags;
        private int _fx0;
        private int _fy0;
        private int _fw;
        private int _fh;
        private float _topDeepest;
        private Field _deepestOf;
        private Poly _deepestTop;
        /// <summary>
        /// Bit flags, combined with OR within each _fieldFlags entry.
        /// </summary>
        private const byte Has = 1;
        private const byte Crest = 2;
        private const byte Valley = 4;
        private const byte Worked = 8;
        private const byte ByValley = 16;
        private const int Rim = 8;
        internal const int Sill = 12;
        internal const int Merlon = 26;
        /// <summary>
        /// Frames between signature checks in play mode, offset per building by Phase.
        /// </summary>
        internal const int Period = 32;
        internal const int Wide = 20;
        [NonSerialized] public float merlonPeriod = -1f;
        private bool _roofed;
        private int _eave;
        private float _scale;
        private Vector2 _middle;
        private Vector2 _half;
        private Rect _footBounds;
        private Vector3 _position;
        private int _alongHint;
        [System.NonSerialized] public Vector2[] line;
        [System.NonSerialized] public float[] lineRun;
        [System.NonSerialized] public List<Vector2> bare;
        private bool _front;
        private byte[] _others;
        private RectInt _othersAt;
        private List<VineGrower.Grown> _vines;
        private float _lush;
        private int _sunk;
        private Vector2 _at;
        private const int FrameEvery = 12;
        private const int PoleTall = 30;
        private const int SpikeTall = 9;
        private sbyte[] _underOf;
        private int[] _underBack;
        private RectInt _underAt;
        private SpriteRenderer _cutFill;
        private float _cutFillFront;
        private int _cutFillShape;
        private int _lowerShell;
        private const int Inner = 10;
        private const int Band = 12;
        private Plan _ground;
        /// <summary>
        /// ThreadStatic, so each thread keeps its own value.
        /// </summary>
        [ThreadStatic] private static Building _outFor;
        [System.NonSerialized] private Plan _planOut;
        [System.NonSerialized] private Dictionary<Stair, Vector2> _offOut;
        [System.NonSerialized] private bool _floorsOut;
        private const int Well = -4;
        private const int Low = 4;
        private const int Slab = 3;
        [System.NonSerialized] private bool _drawing;
        [System.NonSerialized] private bool _again;
        [System.NonSerialized] private int _drawGen;
        [System.NonSerialized] private bool _fresh;
        private ulong _around;
        private float _passageShown;
        private bool _lightLow;
        private float _lift;
        private static Material _glass;
        private PlayerOpacity _fades;
        private bool _planned;
        /// <summary>
        /// Building currently being planned; in edit mode TimedLateUpdate shows PlanningLevel for
        /// it alone and hides its _seen renderers.
        /// </summary>
        public static Building Planning;
        private const float PeekNear = 18f;
        private const float PeekFar = 56f;
        private const float PeekReach = 80f;
        private const float PeekEye = 40f;
        private SpriteMask _peek;
        private Texture2D _peekTexture;
        private Color32[] _peekPixels;
        private float _peeked;
        private Vector2Int _peekFeet;
        private Vector2Int _peekAt;
        public static bool peekWindows;
        private Roomed _roomed;
        private List<VineGrower.Planned> _vinesAhead;
        private System.Func<bool> _roofOnAsked;
        private const int StripSlack = 4;
        private GameObject _wallsHolder;
        private int _shownLevel;
        public static int PlanningLevel;
        private const int OffWalls = 3;
        private bool[] _coverUnder;
        private bool[] _coverOver;
        private RectInt _cover;
        private SpriteRenderer _blendDark;
        private Color32[] _fading;
        private float[] _lightAhead;
        private (Plan, int[], RectInt, int) _lightAheadFrom;
        private int _lightTall;
        private SpriteMask _tunnel;
        private float _tunnelShown;
        private const float Peek = 4f;

        /// <summary>
        /// The ground level counts as a floor of its own, so an empty levels list gives 1.
        /// </summary>
        public int FloorCount
        {
            get { return levels.Count + 1; }
        }

        /// <summary>
        /// Level 0 and any level out of range give 0; level n reads levels[n - 1], so level 2 reads
        /// levels[1].
        /// </summary>
        public float LevelHeight(int level)
        {
            if (level > 0 && level <= levels.Count)
                return levels[level - 1].height;
            return 0f;
        }

        /// <summary>
        /// Negative or out-of-range levels fall back to the ground level's own list, as they also
        /// do in InnerOf and LooksOf.
        /// </summary>
        public List<Partition> PartitionsOf(int level)
        {
            if (level > 0 && level <= levels.Count)
                return levels[level - 1].partitions;
            return partitions;
        }

        public List<WorldLight.HeightVolume.Opening> InnerOf(int level)
        {
            if (level > 0 && level <= levels.Count)
                return levels[level - 1].innerOpenings;
            return innerOpenings;
        }

        public List<RoomLook> LooksOf(int level)
        {
            if (level > 0 && level <= levels.Count)
                return levels[level - 1].roomLooks;
            return roomLooks;
        }

        /// <summary>
        /// A passage index out of range is ignored; end 0 sets side A and any other end sets side
        /// B. Setting _stale makes the next TimedLateUpdate queue a Build.
        /// </summary>
        public void SetBars(int passage, int end, bool on)
        {
            if (passage < 0 || passage >= passages.Count)
                return;
            if (end == 0)
                passages[passage].barsA = on;
            else
                passages[passage].barsB = on;
            _stale = true;
        }

        /// <summary>
        /// Undoes registration so a disabled building gets no more water, rock or growth callbacks
        /// and drops out of every static list. Bumping _drawGen and _standsChanges marks state
        /// built before this point as out of date.
        /// </summary>
        private void OnDisable()
        {
            _drawGen++;
            WaterArea.Laid -= OnWaterLaid;
            Cliff.Laid -= OnRockLaid;
            Overgrowth.Laid -= OnGrowthLaid;
            All.Remove(this);
            _standsChanges++;
            Gone?.Invoke(this);
            Floors.Remove(this);
            Storeyed.Remove(this);
            Primed.Remove(this);
            Unlayer();
            this.Clear();
            // The plans are kept, but their room links and unmade marks are cleared, so
            // re-enabling starts these from nothing.
            foreach (Plan plan in _plans)
            {
                plan.roomed = null;
                plan.unmade = false;
            }
            _unmade = false;
        }

        /// <summary>
        /// Assigned on first read, with a negative _phase meaning unassigned: the fourth building
        /// to ask gets 3, and the 33rd wraps back to 0.
        /// </summary>
        private int Phase
        {
            get
            {
                if (_phase < 0)
                    return _phase = _phases++ & 31;
                return _phase;
            }
        }

        private void LateUpdate()
        {
            using (BuildTimes.Timer timer = BuildTimes.Time("Building"))
            {
                TimedLateUpdate();
            }
        }

        private void TimedLateUpdate()
        {
            // Nothing runs while a draw is in progress or the build queue is holding this
            // building.
            if (_drawing || BuildQueue.Waits(this))
                return;

            bool headless = Core.Headless.Active;
            // A headless run counts as away everywhere, but ChamberedNext still runs there; in a
            // normal run it runs only when the player is near.
            bool away = headless || Away();
            if (_unmade && (!away || headless))
                ChamberedNext();

            if (!away && _fades != null && _roomOf != null)
            {
                // PlayerWithin is told whether the player was already inside, and a linked
                // building driving this one counts as inside too.
                bool inside = PlayerWithin(_within == 1) || Driven;
                // Reveal and Conceal run only when the state flips, once for each crossing, not
                // every frame.
                if ((inside ? 1 : 0) != _within)
                {
                    _within = inside ? 1 : 0;
                    if (inside)
                    {
                        _fades.Reveal();
                        Insiders();
                    }
                    else
                    {
                        _fades.Conceal();
                    }
                    if (_vines != null)
                        VineGrower.Fade(_vines);
                }
                // While inside, every cut listed here is stamped with this frame, so it knows it
                // was asked for this frame.
                if (_within == 1)
                {
                    foreach (Building cut in _insideCuts)
                    {
                        if (cut != null)
                            cut._insideAsked = Time.frameCount;
                    }
                }
            }

            if (stub >= 0 && Application.isPlaying)
                InsideCut();
            if (!away)
                PeekIn();
            if (_under.Count > 0 && Application.isPlaying)
                CutFill();
            if (!_floorsJoined && Application.isPlaying && _linked.Count > 0 && _plans.Count > 1)
                FloorsJoined();
            if (_tunnel != null && (!away || _tunnelShown > 0f || _passageShown > 0f))
                Tunnel();
            if (_lowMouths.Count > 0)
                Crouched();

            if (_plans.Count > 1 && Application.isPlaying)
            {
                // Inside, the level comes from the player, unless a linked building drives this
                // one and the player is over none of its rooms, in which case the level it was
                // handed is used; outside it is always 0, and it is never below 0.
                int level = _within == 1 ? Mathf.Max(0, Driven && PlayerRoomHere() < 0 ? _drivenLevel : PlayerLevel()) : 0;
                if (level != _plan.level)
                    Use(level);
                Blended(_within == 1);
                Layered(level, _within == 1);
            }
            else if (_plans.Count > 1)
            {
                // In edit mode, only the building being planned shows PlanningLevel, clamped to
                // its plans; every other building shows level 0.
                int level = Planning == this ? Mathf.Clamp(PlanningLevel, 0, _plans.Count - 1) : 0;
                if (level != _shownLevel)
                    Shown(level);
            }

            if (_fades != null && _chambers != null && _fades.IsRevealed)
            {
                int room = PlayerRoom(out int also);
                // A linked building drives this one when the player is over none of its rooms, or
                // when Yields finds a lower-hash linked building that has the player in a room.
                bool driven = Driven && (room < 0 || Yields());
                if (driven)
                {
                    room = _drivenRoom;
                    also = -1;
                }
                // Opened runs only when the room or the second room changes, not every frame.
                if (room >= 0 && (room != _inRoom || also != _inAlso))
                {
                    _inRoom = room;
                    _inAlso = also;
                    Opened(room, also);
                }

                // A blend dark, where one exists, comes before the dark built for the current
                // room.
                SpriteRenderer dark = _blendDark != null ? _blendDark : _inRoom >= 0 ? Darkened(_inRoom, _inAlso) : null;
                // Handing room and level to the joined buildings with this frame's stamp keeps
                // their Driven true for this frame and the next, since Driven allows one frame of
                // lag.
                if (!driven && _inRoom >= 0 && _blendDark == null && _linked.Count > 0)
                {
                    List<(Building, int, int)> joined = Joined(_inRoom);
                    foreach (var (other, otherRoom, otherLevel) in joined)
                    {
                        other._drivenAt = Time.frameCount;
                        other._drivenRoom = otherRoom;
                        other._drivenLevel = otherLevel;
                    }
                    if (joined.Count > 0)
                        dark = JoinedDark(_inRoom, _inAlso, joined);
                }
                // A driven building draws no dark of its own; the building driving it does.
                if (driven)
                    dark = null;
                if (dark != null)
                {
                    Sights(_inRoom, false);
                    if (_inAlso >= 0)
                        Sights(_inAlso, true);
                    Indoors.Keep(dark, _sights, _blocks, _into);
                }
            }
            else if (_inRoom != -1)
            {
                _inRoom = -1;
                _inAlso = -1;
                Opened(-1, -1);
            }

            // Planning hides the seen renderers, and they are toggled only when the planned state
            // changes.
            bool planned = Planning == this;
            if (planned != _planned)
            {
                _planned = planned;
                foreach (SpriteRenderer seen in _seen)
                {
                    if (seen != null)
                        seen.forceRenderingOff = planned;
                }
            }

            // Edit mode checks on every frame; play mode checks once in 32 frames, on the frame
            // where frameCount + Phase is a multiple of Period.
            if (_volume != null && (!Application.isPlaying || (Time.frameCount + Phase) % Period == 0))
            {
                int signature = Signature();
                if (signature != _built && signature != _asked)
                {
                    _asked = signature;
                    _stale = true;
                }
            }

            // Cleared before scheduling, so a request made while the build waits queues a new one.
            // The callback checks this != null and isActiveAndEnabled because the building may be
            // destroyed or disabled before it runs.
            if (!_stale)
                return;
            _stale = false;
            Later.Do(this, 0, 0.15f, () =>
            {
                if (this != null && isActiveAndEnabled)
                    Build();
            });
        }

        /// <summary>
        /// Never away in edit mode, while inside, in a room, peeking, or driven within the last
        /// frame. With no local player it is never away either. With _standsIn from x 10 to 20,
        /// feet at x 25 are past 24 and so away, while feet at x 23 are not away unless y is out of
        /// range.
        /// </summary>
        private bool Away()
        {
            if (!Application.isPlaying || _within == 1 || _inRoom != -1 || _peeked > 0f || Time.frameCount - _drivenAt <= 1)
                return false;
            if (_feetFrame != Time.frameCount)
            {
                _feetFrame = Time.frameCount;
                PlayerMovement mover = PlayerMovement.Local;
                _hasFeet = mover != null;
                if (_hasFeet)
                    _feet = new Vector2(mover.transform.position.x, mover.GroundY);
            }
            return _hasFeet
                && (_feet.x < _standsIn.xMin - AwayMargin || _feet.x > _standsIn.xMax + AwayMargin
                    || _feet.y < _standsIn.yMin - AwayMargin || _feet.y > _standsIn.yMax + AwayMargin);
        }

        /// <summary>
        /// True only when a linked building stamped this one this frame or the last, handed it a
        /// room, and the player stands on this building or one linked to it.
        /// </summary>
        private bool Driven
        {
            get { return Time.frameCount - _drivenAt <= 1 && _drivenRoom >= 0 && PlayerOnLinked(); }
        }

        private bool PlayerOnLinked()
        {
            PlayerMovement mover = PlayerMovement.Local;
            if (mover == null)
                return false;
            // Feet are the player's x at ground height, not the transform's own y.
            Vector2 feet = new Vector2(mover.transform.position.x, mover.GroundY);
            if (Covers(feet))
                return true;
            foreach (Building other in _linked)
            {
                if (other != null && other.Covers(feet))
                    return true;
            }
            return false;
        }

        public IReadOnlyList<Building> LinkedTo
        {
            get { return _linked; }
        }

        public float FloorHeight(int level)
        {
            return FloorWorld(level);
        }

        /// <summary>
        /// Runs once, because the flag is set first, even when nothing gets joined. For each linked
        /// pair, only the building whose hash is not above the other's builds steps, so a pair
        /// never gets two sets.
        /// </summary>
        private void FloorsJoined()
        {
            _floorsJoined = true;
            foreach (Building other in _linked)
            {
                if (other == null || other.GetHashCode() < GetHashCode() || other._plans.Count == 0)
                    continue;
                foreach (Plan mine in _plans)
                {
                    // Ground plans and plans without a platform are skipped; platforms join only
                    // when their heights differ by at most 0.12.
                    if (mine.level == 0 || mine.platform == null)
                        continue;
                    foreach (Plan theirs in other._plans)
                    {
                        if (theirs.level == 0 || theirs.platform == null
                            || Mathf.Abs(mine.platform.height - theirs.platform.height) > 0.12f)
                            continue;

                        Vector2 sum = Vector2.zero;
                        int count = 0;
                        // Samples every third pixel centre of this plan's rectangle: a 30 by 30
                        // plan tests 10 by 10 points. The mean of the points inside both platforms
                        // gives the joint's middle.
                        for (int y = 0; y < mine.rh; y += 3)
                        {
                            for (int x = 0; x < mine.rw; x += 3)
                            {
                                Vector2 point = new Vector2(mine.rx0 + x + 0.5f, mine.ry0 + y + 0.5f) * Pixel;
                                if (mine.platform.Contains(point, 0f) && theirs.platform.Contains(point, 0f))
                                {
                                    sum += point;
                                    count++;
                                }
                            }
                        }
                        if (count == 0)
                            continue;

                        Vector2 middle = sum / count;
                        // When the two positions match, normalizing gives a zero vector, so the
                        // steps run to the right instead.
                        Vector2 toward = ((Vector2)other.transform.position - (Vector2)Position).normalized;
                        if (toward.sqrMagnitude < 0.5f)
                            toward = Vector2.right;

                        // DontSave keeps the joint out of saved scenes, and adding it to _pieces
                        // ties it to this building's own pieces.
                        GameObject joint = new GameObject("Building Floor Joined") { hideFlags = HideFlags.DontSave };
                        joint.transform.SetParent(transform, false);
                        joint.transform.position = middle;
                        _pieces.Add(joint);
                        Steps steps = joint.AddComponent<Steps>();
                        // The ends sit 0.4 units either side of the middle along the line between
                        // the buildings, each clamped onto its own platform.
                        steps.bottom = mine.platform.Clamp(middle - toward * 0.4f);
                        steps.top = theirs.platform.Clamp(middle + toward * 0.4f);
                        steps.width = 0.8f;
                        steps.Join(theirs.platform, mine.platform);
                    }
                }
            }
        }

        /// <summary>
        /// Gives -1 when there is no local player or no room map; otherwise looks up the room under
        /// the feet in pixel units.
        /// </summary>
        private int PlayerRoomHere()
        {
            PlayerMovement mover = PlayerMovement.Local;
            if (mover != null && _roomOf != null)
                return RoomAtPixel(new Vector2(mover.transform.position.x, mover.GroundY) / Pixel);
            return -1;
        }

        /// <summary>
        /// True when a linked building with a lower hash, a plan and a room map has a room under
        /// the player, so of two overlapping buildings the lower hash keeps the player.
        /// </summary>
        private bool Yields()
        {
            PlayerMovement mover = PlayerMovement.Local;
            if (mover == null)
                return false;
            Vector2 feet = new Vector2(mover.transform.position.x, mover.GroundY) / Pixel;
            foreach (Building other in _linked)
            {
                if (other != null && other._plan != null && other._roomOf != null
                    && other.GetHashCode() < GetHashCode() && other.RoomAtPixel(feet) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one dark covering this room and every joined building's room, and returns null
        /// when headless.
        /// </summary>
        private SpriteRenderer JoinedDark(int room, int also, List<(Building, int, int)> joined)
        {
            if (Core.Headless.Active)
                return null;

            // The key holds each joined building's hash, built signature, level and room, so a
            // rebuild of any of them gives a new key and a new dark. A cached renderer that has
            // been destroyed fails the null check and is rebuilt.
            string key = room + "/" + also + "/" + _plan.level;
            foreach (var (other, otherRoom, otherLevel) in joined)
                key = key + "|" + other.GetHashCode() + ":" + other._built + ":" + otherLevel + ":" + otherRoom;
            if (_joinedDarks.TryGetValue(key, out SpriteRenderer dark) && dark != null)
                return dark;

            // The canvas is the union of every plan's rectangle, each extended up by far + 4: own
            // rx0 10 and rw 20 against another's rx0 25 and rw 20 gives x from 10 to 45, 35 wide.
            int tall = _rh + _far + 4;
            int x0 = _rx0;
            int y0 = _ry0;
            int x1 = _rx0 + _rw;
            int y1 = _ry0 + tall;
            foreach (var (other, _, otherLevel) in joined)
            {
                Plan plan = other.PlanOf(otherLevel);
                x0 = Mathf.Min(x0, plan.rx0);
                y0 = Mathf.Min(y0, plan.ry0);
                x1 = Mathf.Max(x1, plan.rx0 + plan.rw);
                y1 = Mathf.Max(y1, plan.ry0 + plan.rh + plan.far + 4);
            }

            int width = x1 - x0;
            int height = y1 - y0;
            Color32[] pixels = new Color32[width * height];
            Color32 black = new Color32(0, 0, 0, 255);
            // Everything starts opaque black, and this room's own darkness is then copied into its
            // place.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = black;

            Color32[] own = Darkness(room, also);
            for (int y = 0; y < tall; y++)
            {
                for (int x = 0; x < _rw; x++)
                    pixels[(y + _ry0 - y0) * width + x + _rx0 - x0] = own[y * _rw + x];
            }

            // Chambered is called before the plan's kept masks are read; where another building's
            // room is kept, the pixel becomes fully transparent, and an out-of-range room or mask
            // leaves that building dark.
            foreach (var (other, otherRoom, otherLevel) in joined)
            {
                Plan plan = other.PlanOf(otherLevel);
                other.Chambered(plan);
                bool[] kept = plan.kept != null && otherRoom < plan.kept.Length ? plan.kept[otherRoom] : null;
                if (kept == null)
                    continue;
                int keptTall = plan.rh + plan.far + 4;
                for (int y = 0; y < keptTall; y++)
                {
                    for (int x = 0; x < plan.rw; x++)
                    {
                        int at = y * plan.rw + x;
                        if (at < kept.Length && kept[at])
                            pixels[(y + plan.ry0 - y0) * width + x + plan.rx0 - x0] = default(Color32);
                    }
                }
            }

            dark = Dark(pixels, width, height, x0, y0, "Building Joined Dark");
            _joinedDarks[key] = dark;
            return dark;
        }

        public Building MergedInto
        {
            get { return _absorbedBy; }
        }

        /// <summary>
        /// Groups buildings whose shapes overlap and elects one to hold the union of their shapes.
        /// Walked-on buildings never merge and end up with no group.
        /// </summary>
        private void Merged(Poly own)
        {
            _merged.Clear();
            _absorbedBy = null;
            if (walkedOn)
                return;

            List<Building> group = new List<Building> { this };
            List<Poly> shapes = new List<Poly> { own };
            // The group grows while it is walked, so every new member is tested against all
            // buildings too: A overlapping B and B overlapping C puts all three together even
            // where A and C do not touch. Disabled buildings, walked-on ones and ones without a
            // kit are left out.
            for (int i = 0; i < group.Count; i++)
            {
                foreach (Building other in All)
                {
                    if (other == null || group.Contains(other) || other.walkedOn || !other.isActiveAndEnabled || other.kit == null)
                        continue;
                    Poly shape = other.Own();
                    if (shape != null && Overlap(shapes[i], shape))
                    {
                        group.Add(other);
                        shapes.Add(shape);
                    }
                }
            }
            if (group.Count == 1)
                return;

            int biggest = -1;
            float most = -1f;
            // First finds the largest area in the group, which the pick below measures against.
            for (int i = 0; i < group.Count; i++)
                most = Mathf.Max(most, Mathf.Abs(shapes[i].Area()));
            for (int i = 0; i < group.Count; i++)
            {
                float area = Mathf.Abs(shapes[i].Area());
                // Every member within 0.5 of the largest area may win, and the lowest hash among
                // them does, so 10.0 against 10.3 goes by hash. Every member computes the same
                // winner.
                if (area >= most - 0.5f && (biggest < 0 || group[i].GetHashCode() < group[biggest].GetHashCode()))
                    biggest = i;
            }
            // A building that loses only records its winner and keeps its own base.
            if (group[biggest] != this)
            {
                _absorbedBy = group[biggest];
                return;
            }
            // Index 0 is this building itself, so the merged list holds the other members only,
            // and the base becomes the union of every shape.
            for (int i = 1; i < group.Count; i++)
                _merged.Add(group[i]);
            _base = Union(shapes);
        }
    }
}
