/*
 * Lays a fence along every spline of the SplineContainer on the same object, drawing each post,
 * rail, wattle panel, palisade log, gate and beam as a sprite generated pixel by pixel, with a
 * normal map. Spline, transform, gate, cut and inspector changes mark the fence stale; LateUpdate
 * then runs the Built iterator, all at once in the editor (Build) or a few milliseconds per frame
 * through BuildQueue in play (Ask, Turn), keeping the old drawing until the new one is done. Built
 * sends each spline to Posts (posts, rails or panels, gates, per-bay NavBlocks) or to Palisade
 * (logs, gateways, lintels) followed by Wall. Generated pictures live in static caches keyed by
 * shape; Use and LetGo count which fences hold each one, and door cuts have their own hold and
 * release with a byte budget. Breakable and WoodChunk events on the pieces lead back to Felled,
 * Fell and Reblock, which switch the NavBlocks off as the fence comes down.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Modes;
using Player;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;
using WorldLight;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Environment
{
    /// <summary>
    /// A fence laid along a spline: posts, posts and rails, woven wattle or a palisade of logs. Every
    /// piece is a sprite made at runtime, can be hacked down, and blocks the way while it stands.
    /// </summary>
    [RequireComponent(typeof(SplineContainer)), ExecuteAlways]
    public class Fence : MonoBehaviour
    {
        /// <summary>
        /// Picks the builder Built runs for each spline: Palisade goes to Palisade and then Wall,
        /// every other style to Posts. There Posts stops once the posts are placed, Wattle weaves
        /// panels and PostAndRail lays rails.
        /// </summary>
        public enum Style
        {
            [Tooltip("Posts alone, nothing between them.")]
            Posts,
            [Tooltip("Posts with rails from one to the next.")]
            PostAndRail,
            [Tooltip("Pointed logs stood side by side - the logs themselves cut from the palisade art.")]
            Palisade,
            [Tooltip("Hazel and willow rods woven between stakes - the yard and garden fence of every village.")]
            Wattle
        }

        /// <summary>
        /// Picks the colouring Face and Leafed give a door. Iron and Grate take iron colours for
        /// edges, sides and backs as well as faces; every gate and leaf built in this class asks
        /// for Banded.
        /// </summary>
        public enum DoorStyle
        {
            [Tooltip("Planks, nothing on them.")]
            Planks,
            [Tooltip("Planks bound across with iron.")]
            Banded,
            [Tooltip("Planks bound with iron and studded with nails.")]
            Studded,
            [Tooltip("Planks with an iron brace across them.")]
            Braced,
            [Tooltip("Iron plates riveted together.")]
            Iron,
            [Tooltip("An iron grate: seen through.")]
            Grate
        }

        /// <summary>
        /// One pixel in world units. Every sprite here is created at 32 pixels per unit, so a pixel
        /// count times Pixel is a world distance, and a world offset divided by Pixel is a pixel
        /// offset inside a picture.
        /// </summary>
        private const float Pixel = 0.03125f;

        /// <summary>
        /// Read at build time only; changing it marks the fence stale through OnValidate, and the
        /// next LateUpdate builds it again.
        /// </summary>
        public Style style = Style.PostAndRail;

        /// <summary>
        /// The base step between posts. Posts scales each step by 1 plus or minus up to uneven, so
        /// with 1.1 and 0.25 one step falls anywhere from 0.825 to 1.375 world units.
        /// </summary>
        [Header("Posts"), Tooltip("How far apart the posts stand, world units."), Range(0.2f, 3f)]
        public float spacing = 1.1f;
        /// <summary>
        /// A share of the spacing, applied to each step separately, so the spread does not build up
        /// along the run.
        /// </summary>
        [Tooltip("How unevenly they are spaced, as a share of the spacing."), Range(0f, 0.6f)]
        public float uneven = 0.25f;
        /// <summary>
        /// The chance that Posts skips a post position, never the first or the last; Palisade rolls
        /// it for each log as well.
        /// </summary>
        [Tooltip("Share of the posts gone."), Range(0f, 0.5f)]
        public float missing;
        /// <summary>
        /// Both ends are inclusive when a post is rolled. OnValidate keeps x at 6 or more and y at
        /// x or more, and gate posts add 5 pixels on top.
        /// </summary>
        [Tooltip("How tall a post stands, in pixels - the shortest and the tallest.")]
        public Vector2Int height = new Vector2Int(23, 27);

        /// <summary>
        /// Posts derives the number of rail levels as 1 + round((highest - lowest) / railGap),
        /// where lowest is 6 and highest is height.x - 8 but at least 6. With height.x 23: highest
        /// 15, 9 / 11 rounds to 1, so there are two levels, at 6 and 15 pixels.
        /// </summary>
        [Header("Rails"), Tooltip("How far apart the rails are up the posts, pixels. The taller the posts, the more rails there is room for."), Range(6, 24)]
        public int railGap = 11;
        /// <summary>
        /// Rolled for each rail; a rail runs on past a post only when the next bay has no gate and
        /// Straight finds the three posts within 1.5 pixels of one line.
        /// </summary>
        [Tooltip("Chance a rail runs on past a post to the one after, where the fence is straight enough - so the joints fall in different places."), Range(0f, 1f)]
        public float longRails = 0.4f;
        /// <summary>
        /// For each rail, a roll under broken / 2 leaves it out and a roll under broken lays it
        /// with its far end on the ground. A wattle panel is left out at broken / 2.
        /// </summary>
        [Tooltip("Share of the rails broken - one end down on the ground - or gone."), Range(0f, 0.5f)]
        public float broken = 0.05f;
        /// <summary>
        /// Each log rolls 0 to sink inclusive. Log and SawnLog raise the pivot row by that many
        /// pixels, so the log stands lower, and its top is uneven against its neighbours.
        /// </summary>
        [Tooltip("How far each log is set down into the ground at most, pixels - what makes the tops, and the feet, uneven."), Range(0, 12)]
        public int sink = 5;

        /// <summary>
        /// When set, Openings looks only at FenceGate components under this object, and the gate
        /// and cut move events no longer mark the fence stale.
        /// </summary>
        [NonSerialized] public bool ownGates;

        /// <summary>
        /// Read as each spline is built: Spanned adds no bay blocks and Built runs no Wall while it
        /// is off, though gates still get their blocks.
        /// </summary>
        [Header("All Of It"), Tooltip("Nobody finds their way through it while it stands - and they do, through any stretch of it that is down.")]
        public bool blocksWay = true;

        [Tooltip("It can be hacked down, a piece at a time.")]
        public bool breakable = true;

        [Tooltip("A palisade's logs can be hacked down too - cut into and torn through like any wood, slowly with a sword, quicker with an axe. Off: only posts and rails break.")]
        public bool breakablePalisade = true;

        /// <summary>
        /// Both this field and the game mode must allow breaking. It is read as each piece is made,
        /// so a change takes hold only for pieces built after it.
        /// </summary>
        private bool Breaks => breakable && GameModes.Allows(Feature.BreakFences);

        [Header("Palisade"), Tooltip("The palisade art the logs are cut from.")]
        public Texture2D palisadeSheet;

        [Header("Age"), Tooltip("Moss up the foot of it: thick where it stands by water, a little in patches anywhere. 0 none."), Range(0f, 1f)]
        public float moss = 0.6f;
        [Tooltip("Earth heaped along the foot of a palisade, in stretches - washed down, trodden, grown over. 0 none."), Range(0f, 1f)]
        public float earth = 0.5f;
        [Tooltip("Left to rot, or fought over long ago: a palisade's logs split, hacked at, broken off - their tops lying by them or long gone - and a way through wherever enough of them are down. 0 whole."), Range(0f, 1f)]
        public float ruin;

        [Tooltip("How much it takes to cut through a post, a rail, and a palisade log.")]
        public float postHealth = 45f;
        /// <summary>
        /// Wattle panels take railHealth times 1.5, and palisade gateways and their lever are
        /// measured against logHealth.
        /// </summary>
        public float railHealth = 25f, gateHealth = 55f, logHealth = 220f;

        /// <summary>
        /// Seeds the build's one System.Random, so the same seed and spline always give the same
        /// fence; moss, earth and ruin also mix it into per-position hashes.
        /// </summary>
        [Tooltip("Different numbers, different fences.")]
        public int seed = 1;

        private SplineContainer _spline;
        /// <summary>
        /// Once more shared sprites than this sit with no holder, LetGo runs Evict and all of them
        /// go at once.
        /// </summary>
        private const int MostLoose = 300;
        /// <summary>
        /// The fence whose build steps are running right now; Use credits each shared sprite to its
        /// _holds. Build and Turn set it only around their MoveNext calls and clear it in finally.
        /// </summary>
        private static Fence _building;
        /// <summary>
        /// This fence's index in Listed, or -1 while it is not listed; Unlist's swap removal keeps
        /// the index of the moved fence up to date.
        /// </summary>
        private int _listed = -1;
        /// <summary>
        /// Set by spline, transform, gate, cut and inspector changes; the next LateUpdate clears it
        /// and builds the fence again.
        /// </summary>
        private bool _stale = true;
        /// <summary>
        /// Every GameObject the current drawing made; Clear, Gone and the break handlers kill from
        /// this list.
        /// </summary>
        private readonly List<GameObject> _pieces = new List<GameObject>();
        /// <summary>
        /// Shared cached sprites this fence's build credited through Use; LetGo hands them back.
        /// </summary>
        private readonly List<Sprite> _holds = new List<Sprite>();
        /// <summary>
        /// Sprites this fence made over shared textures to give a piece its own pivot (Placed,
        /// Thrown, lintel slices). They belong to this fence and are destroyed with its pieces; the
        /// textures under them are not.
        /// </summary>
        private readonly List<Sprite> Placements = new List<Sprite>();
        /// <summary>
        /// Union of the padded bounds of every spline, filled by Reached; until _reached is set,
        /// Opens and Saws answer true so no change is missed.
        /// </summary>
        private Rect _reach;
        private bool _reached;
        /// <summary>
        /// Points sampled along each spline every 0.1 world units, made lazily by Run and dropped
        /// by Reached.
        /// </summary>
        private List<Vector2[]> _runs;
        /// <summary>
        /// Bounds of every placed piece grown by half a unit, tested by OnWaterLaid; _stands is
        /// false until Piece places the first one.
        /// </summary>
        private Rect _standsIn;
        private bool _stands, _anyFalling;
        /// <summary>
        /// Posts or logs whose spring is still moving; Move steps them and drops each one once it
        /// settles.
        /// </summary>
        private readonly List<PostPiece> _shaking = new List<PostPiece>();
        /// <summary>
        /// The frame of the last Turn. _ready lets the queue run the build again only on a later
        /// frame, unless BuildQueue is covered.
        /// </summary>
        private int _turnedOn = -1;
        /// <summary>
        /// Milliseconds of build steps one Turn may run, measured against BuildTimes.Now.
        /// </summary>
        private const double TurnMs = 1.25;
        /// <summary>
        /// The running Built iterator, or null when no build is under way.
        /// </summary>
        private IEnumerator _steps;
        /// <summary>
        /// _gen goes up with every Begin and OnDisable; Turn ignores a call whose gen differs, so a
        /// turn queued for an earlier build never steps a later one.
        /// </summary>
        private int _gen, _askedGen;
        /// <summary>
        /// Made once and reused, so every Asked hands BuildQueue the same delegates.
        /// </summary>
        private Action _turned;
        private Func<bool> _ready;
        /// <summary>
        /// Whether the current drawing was finished; Begin keeps only a finished drawing standing
        /// while a new one is spread over frames.
        /// </summary>
        private bool _whole;
        /// <summary>
        /// The previous finished drawing, kept while a spread build runs; Done and Clear drop it.
        /// </summary>
        private readonly List<GameObject> _was = new List<GameObject>();
        private readonly List<Sprite> _wasPlaced = new List<Sprite>(), _wasHeld = new List<Sprite>();
        private readonly List<(FenceGate gate, GameObject bar)> _wasBars = new List<(FenceGate, GameObject)>();

        /// <summary>
        /// Rows across a gateway beam, one per entry of BeamRows.
        /// </summary>
        private const int BeamThick = 7;
        /// <summary>
        /// Sum of the bytes of every door cut waiting in Unheld.
        /// </summary>
        private static long _unheldBytes;
        /// <summary>
        /// Byte ceiling for waiting door cuts; Release discards the oldest until the sum is back
        /// under it.
        /// </summary>
        private const long MostUnheld = 14680064L;
        /// <summary>
        /// Multiplier Paler applies to each colour channel of door wood.
        /// </summary>
        private const float DoorWood = 1.3f;
        /// <summary>
        /// Sprites made so far by Made and Unseen; every 128th runs Swept.
        /// </summary>
        private static int _made;
        /// <summary>
        /// Scales the height difference between neighbouring pixels into the slope of the normal in
        /// BumpPixels.
        /// </summary>
        private const float Bump = 3.2f;

        /// <summary>
        /// A standing piece that can be shaken: a post in Posts, or a palisade log in Stake, where
        /// only at, drawn, volume and broken are set.
        /// </summary>
        private sealed class PostPiece
        {
            /// <summary>
            /// The snapped ground point the piece stands on.
            /// </summary>
            public Vector2 at;
            /// <summary>
            /// Height in pixels.
            /// </summary>
            public int tall;
            public SpriteRenderer drawn;
            public HeightVolume volume;
            public bool broken;
            /// <summary>
            /// Position in _posts; Held compares these to tell which bays a rail spans.
            /// </summary>
            public int index;
            /// <summary>
            /// The gate whose opening lies between this post and the next one, or null.
            /// </summary>
            public FenceGate gateAfter;
            /// <summary>
            /// Spring state in degrees: angle is the current tilt, spin its speed, lean the tilt it
            /// is pulled back to.
            /// </summary>
            public float angle, spin;
            public float lean;
        }

        /// <summary>
        /// One rail between two posts; it may span more than one bay when it runs on past a post.
        /// </summary>
        private sealed class RailPiece
        {
            public PostPiece from, to;
            /// <summary>
            /// Rail height as a share of height.x; Rail draws it at the shorter post's height times
            /// share, so rails line up from post to post.
            /// </summary>
            public float share;
            /// <summary>
            /// Pixels the rail sticks out past each post.
            /// </summary>
            public int overFrom, overTo;
            /// <summary>
            /// Picks one of four looks in the Bar cache.
            /// </summary>
            public int look;
            /// <summary>
            /// Which ends lie on the ground.
            /// </summary>
            public bool downFrom, downTo;
            public GameObject piece;
            /// <summary>
            /// Set when an end starts falling; Move redraws the rail every frame until both ends
            /// have landed.
            /// </summary>
            public bool falling;
            public float speedFrom, speedTo;
            /// <summary>
            /// Each end's height in pixels while falling; -1 until Rail first draws the rail and
            /// sets them.
            /// </summary>
            public float heightFrom = -1f, heightTo = -1f;
        }

        private readonly List<PostPiece> _posts = new List<PostPiece>();
        private readonly List<RailPiece> _rails = new List<RailPiece>();
        /// <summary>
        /// Opening stretches, as distances along the current spline, sorted by their start;
        /// Openings refills the list for each spline.
        /// </summary>
        private readonly List<(float from, float to, FenceGate gate)> _openings = new List<(float, float, FenceGate)>();
        /// <summary>
        /// Distances along the spline where posts go; gate and from mark the post that starts an
        /// opening.
        /// </summary>
        private readonly List<(float at, FenceGate gate, bool from)> _places = new List<(float, FenceGate, bool)>();
        /// <summary>
        /// The NavBlock across each ordinary bay with its two posts; Reblock switches it on while
        /// Held finds the bay closed.
        /// </summary>
        private readonly List<(PostPiece from, PostPiece to, NavBlock block)> _spans = new List<(PostPiece, PostPiece, NavBlock)>();
        private readonly List<(FenceGate gate, GameObject bar)> _bars = new List<(FenceGate, GameObject)>();
        /// <summary>
        /// Ground points of palisade logs that still stand and block; Held(Vector2) looks for one
        /// within 0.28 world units.
        /// </summary>
        private readonly List<Vector2> _standing = new List<Vector2>();
        /// <summary>
        /// Each 0.4 unit stretch of palisade wall with its middle and NavBlock.
        /// </summary>
        private readonly List<(Vector2 middle, NavBlock block)> _wallBlocks = new List<(Vector2, NavBlock)>();
        /// <summary>
        /// Post pairs whose wattle panel still stands.
        /// </summary>
        private readonly List<(PostPiece from, PostPiece to)> _panels = new List<(PostPiece, PostPiece)>();

        /// <summary>The live fences.</summary>
        private static readonly List<Fence> Listed = new List<Fence>();
        /// <summary>
        /// Read-only view of the listed fences; order changes as Unlist moves the last one into a
        /// gap.
        /// </summary>
        public static IReadOnlyList<Fence> All => Listed;

        /// <summary>Raised when one leaves the list.</summary>
        public static event Action<Fence> Dropped;

        /// <summary>Sprites made once and shared by every fence that asks for the same one.</summary>
        private static readonly Dictionary<long, Sprite> Drawn = new Dictionary<long, Sprite>();

        /// <summary>
        /// How many fence builds hold each shared sprite; a sprite with no entry is held by none.
        /// </summary>
        private static readonly Dictionary<Sprite, int> Holding = new Dictionary<Sprite, int>();
        /// <summary>
        /// Loose sprites have no holder and wait for Evict; Pinned ones were handed out outside any
        /// build and are never added to Loose.
        /// </summary>
        private static readonly HashSet<Sprite> Loose = new HashSet<Sprite>(), Pinned = new HashSet<Sprite>();
        /// <summary>
        /// Scratch list of keys for Forget, so no cache is changed while it is enumerated.
        /// </summary>
        private static readonly List<object> Forgotten = new List<object>();

        /// <summary>
        /// Palisade log sprites, keyed by sheet and which * 64 + sunk.
        /// </summary>
        private static readonly Dictionary<(Texture2D, int), Sprite>
            Cut = new Dictionary<(Texture2D, int), Sprite>();

        private static readonly Color32 Outline = new Color32(57, 42, 28, 255), Sawn = new Color32(169, 132, 96, 255),
            Lit = new Color32(120, 86, 56, 255), Bright = new Color32(127, 96, 70, 255), Mid = new Color32(105, 77, 52, 255),
            Grain = new Color32(112, 86, 53, 255), Low = new Color32(93, 70, 48, 255), Dull = new Color32(96, 78, 63, 255),
            Shade = new Color32(77, 61, 46, 255);

        private static readonly Color32 MossLit = new Color32(92, 114, 50, 255), MossMid = new Color32(70, 92, 40, 255),
            MossDark = new Color32(56, 76, 34, 255), MossDeep = new Color32(40, 56, 28, 255);

        private static readonly Color32 Earth = new Color32(102, 88, 64, 255), EarthLit = new Color32(113, 99, 68, 255),
            EarthDark = new Color32(94, 80, 56, 255), EarthDeep = new Color32(74, 62, 44, 255), Pebble = new Color32(128, 120, 106, 255);

        /// <summary>
        /// Moss strips, earth heaps and wattle panels, keyed by the values that make two pictures
        /// alike.
        /// </summary>
        private static readonly Dictionary<(int, int, int), Sprite> Mossy = new Dictionary<(int, int, int), Sprite>();
        private static readonly Dictionary<(int, int, int), Sprite> Heaps = new Dictionary<(int, int, int), Sprite>();
        private static readonly Dictionary<(int, int, int, int), Sprite> Panels = new Dictionary<(int, int, int, int), Sprite>();
        /// <summary>
        /// Scratch list Openings fills from this object's children when ownGates is set, cleared
        /// after each use.
        /// </summary>
        private static readonly List<FenceGate> Own = new List<FenceGate>();
        /// <summary>
        /// Whole pictures of gate leaves; the fourth key part is always 0 here.
        /// </summary>
        private static readonly Dictionary<(int, int, int, int), Sprite> Leaves = new Dictionary<(int, int, int, int), Sprite>();
        /// <summary>
        /// Logs with a cut sawn out of them, keyed by sheet, log, sinking and the cut's pixel
        /// range.
        /// </summary>
        private static readonly Dictionary<(Texture2D, int, int, int, int), Sprite> SawnLogs = new Dictionary<(Texture2D, int, int, int, int), Sprite>();

        private static readonly Color32 EndGrain = new Color32(204, 170, 124, 255), EndLit = new Color32(218, 188, 142, 255),
            EndRing = new Color32(176, 140, 98, 255), EndHeart = new Color32(150, 114, 78, 255), Bark = new Color32(74, 54, 36, 255);

        internal static readonly Color32 Plank = new Color32(84, 64, 48, 255), PlankDark = new Color32(76, 57, 41, 255),
            PlankPale = new Color32(90, 70, 54, 255), PlankTop = new Color32(103, 80, 59, 255), PlankSide = new Color32(69, 54, 41, 255),
            Seam = new Color32(61, 42, 27, 255), Edge = new Color32(48, 34, 23, 255);

        private static readonly Color32 Iron = new Color32(91, 86, 81, 255), IronLit = new Color32(127, 120, 114, 255),
            IronDark = new Color32(49, 47, 46, 255);

        /// <summary>
        /// One colour per beam row, bottom to top, both rims in Edge.
        /// </summary>
        private static readonly Color32[] BeamRows =
            { Edge, new Color32(65, 47, 33, 255), PlankSide, Plank, PlankTop, new Color32(120, 101, 79, 255), Edge };

        // Doors, leaves and beams are built once per shape and shared by every opening that uses it.
        private static readonly Dictionary<(int, int, int, int, int), DoorCut> Doors = new Dictionary<(int, int, int, int, int), DoorCut>();
        /// <summary>
        /// Shared door cuts nothing holds, oldest first; each cut keeps its node so it can be taken
        /// out in constant time.
        /// </summary>
        private static readonly LinkedList<DoorCut> Unheld = new LinkedList<DoorCut>();
        /// <summary>
        /// Cut leaf pictures keyed by size and bar layout.
        /// </summary>
        private static readonly Dictionary<(int, int, int), DoorCut> LeafCuts = new Dictionary<(int, int, int), DoorCut>();
        /// <summary>
        /// Every texture made by Made or Unseen with its normal map; Swept destroys a normal map
        /// once the texture beside it is gone.
        /// </summary>
        private static readonly List<(Texture2D whole, Texture2D normals)> Kept = new List<(Texture2D, Texture2D)>();
        /// <summary>
        /// Float buffers lent to BumpPixels; a rented array can be longer than asked, and only the
        /// first count entries are used.
        /// </summary>
        private static readonly ArrayPool<float> Heights = ArrayPool<float>.Create(1 << 20, 4);

        /// <summary>
        /// A shared sprite used by the fence being built is counted as held by it; one used outside any
        /// build is pinned for good.
        /// </summary>
        private static Sprite Use(Sprite made)
        {
            // In edit mode nothing is counted. Outside a build the sprite is pinned for good.
            // During a build one more hold is counted and the sprite comes out of Loose, so a
            // sprite that was about to be evicted is kept.
            if (made == null || !Application.isPlaying) return made;
            if (_building == null)
            {
                Pinned.Add(made);
                return made;
            }
            Holding.TryGetValue(made, out int held);
            Holding[made] = held + 1;
            Loose.Remove(made);
            _building._holds.Add(made);
            return made;
        }

        /// <summary>
        /// Each hold given back lowers the count; the last one moves the sprite into Loose unless
        /// it is pinned. Eviction waits until more than MostLoose are loose, so sprites a rebuild
        /// is about to ask for again usually survive.
        /// </summary>
        private static void LetGo(List<Sprite> holds)
        {
            foreach (var sprite in holds)
            {
                if (sprite == null || !Holding.TryGetValue(sprite, out int held)) continue;
                if (held > 1) Holding[sprite] = held - 1;
                else
                {
                    Holding.Remove(sprite);
                    if (!Pinned.Contains(sprite)) Loose.Add(sprite);
                }
            }
            holds.Clear();
            if (Loose.Count > MostLoose) Evict();
        }

        /// <summary>Drops every sprite nothing holds any more, with the textures made for it.</summary>
        private static void Evict()
        {
            // The cache entries go first, so a later lookup builds a new picture instead of
            // returning a destroyed one. Only textures flagged DontSave, as every texture made in
            // this class is, are destroyed along with the sprite.
            Forget(Drawn);
            Forget(Cut);
            Forget(Mossy);
            Forget(Heaps);
            Forget(Panels);
            Forget(SawnLogs);
            foreach (var sprite in Loose)
            {
                if (sprite == null) continue;
                var texture = sprite.texture;
                var bumps = BumpsOf(sprite);
                Destroy(sprite);
                if (texture != null && (texture.hideFlags & HideFlags.DontSave) != 0) Destroy(texture);
                if (bumps != null && (bumps.hideFlags & HideFlags.DontSave) != 0) Destroy(bumps);
            }
            Loose.Clear();
        }

        /// <summary>
        /// Drops entries whose sprite is destroyed or loose; the keys are gathered first because a
        /// Dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static void Forget<TKey>(Dictionary<TKey, Sprite> cache)
        {
            Forgotten.Clear();
            foreach (var entry in cache)
                if (entry.Value == null || Loose.Contains(entry.Value)) Forgotten.Add(entry.Key);
            foreach (var key in Forgotten) cache.Remove((TKey)key);
        }

        private void OnEnable()
        {
            using BuildTimes.Timer _ = BuildTimes.Time("Fence.OnEnable");
            // Cleared first, so the first LateUpdate does not take this enable for a move and
            // build a second time.
            transform.hasChanged = false;
            _spline = GetComponent<SplineContainer>();
            Spline.Changed += OnSplineChanged;
            FenceGate.MovedAt += OnGateMoved;
            FenceCut.MovedAt += OnCutMoved;
            WaterArea.Laid += OnWaterLaid;
            // Guards against listing the fence twice.
            if (_listed < 0)
            {
                _listed = Listed.Count;
                Listed.Add(this);
            }

            // Shaped makes sure there is a spline with two knots before the first build.
            Shaped();
            Sheet();
            // In play the build is spread over frames; in the editor it is finished before
            // OnEnable returns.
            if (Application.isPlaying) Ask();
            else Build();
            _stale = false;
        }

        private void OnDisable()
        {
            Spline.Changed -= OnSplineChanged;
            FenceGate.MovedAt -= OnGateMoved;
            FenceCut.MovedAt -= OnCutMoved;
            WaterArea.Laid -= OnWaterLaid;
            Unlist();
            // Raising _gen makes any turn already queued return without stepping, and nulling
            // _steps ends the build.
            _gen++;
            _steps = null;
            Clear();
        }

        private void Unlist()
        {
            // Swap removal: the last fence takes this slot and learns its new index, so removal
            // costs the same however many fences are live. If the stored index is stale, a plain
            // Remove is used instead.
            if (_listed < 0) return;
            int last = Listed.Count - 1;
            if (_listed <= last && Listed[_listed] == this)
            {
                Listed[_listed] = Listed[last];
                Listed[_listed]._listed = _listed;
                Listed.RemoveAt(last);
            }
            else Listed.Remove(this);
            _listed = -1;
            Dropped?.Invoke(this);
        }

        /// <summary>A gate moving to or from anywhere near this fence's run has it built again.</summary>
        private void OnGateMoved(Vector2 was, Vector2 now)
        {
            // A gate counts when its old spot, or its new one if it differs, lies within reach of
            // the run.
            if (ownGates || _stale) return;
            if (Opens(was) || now != was && Opens(now)) _stale = true;
        }

        private void OnCutMoved(Vector2 was, Vector2 now)
        {
            // Only a palisade saws its logs where a cut lies, so other styles ignore cuts.
            if (ownGates || _stale || style != Style.Palisade) return;
            if (Saws(was) || Saws(now)) _stale = true;
        }

        private void Reached()
        {
            // Marked reached even when there is no spline, so Opens and Saws then answer false
            // instead of true.
            _reached = true;
            // The sampled runs go too, since the spline may have changed since they were taken.
            _runs = null;
            _reach = Rect.zero;
            bool anywhere = false;
            if (_spline == null || _spline.Splines == null) return;
            // Splines with fewer than two knots are skipped. Each remaining spline's padded bounds
            // is merged into the union, the first one taken as it is.
            for (int s = 0; s < _spline.Splines.Count; s++)
            {
                if (_spline.Splines[s].Count < 2) continue;
                var seen = Reach(s);
                _reach = anywhere
                    ? Rect.MinMaxRect(Mathf.Min(_reach.xMin, seen.xMin), Mathf.Min(_reach.yMin, seen.yMin),
                        Mathf.Max(_reach.xMax, seen.xMax), Mathf.Max(_reach.yMax, seen.yMax))
                    : seen;
                anywhere = true;
            }
        }

        private bool Opens(Vector2 at)
        {
            // Until the bounds are known, any gate might matter.
            if (!_reached) return true;
            if (!_reach.Contains(at) || _spline == null || _spline.Splines == null) return false;
            for (int s = 0; s < _spline.Splines.Count; s++)
            {
                // The cheap bounds test runs first; only then is the run walked, looking for a
                // sample within 0.85 of the point, a little wider than the 0.8 Openings accepts.
                if (_spline.Splines[s].Count < 2 || !Reach(s).Contains(at)) continue;
                foreach (var from in Run(s))
                    if ((from - at).sqrMagnitude <= 0.85f * 0.85f) return true;
            }
            return false;
        }

        /// <summary>The spline's run, point by point - cached once.</summary>
        private Vector2[] Run(int s)
        {
            // The list is made again whenever the number of splines changes, with one empty slot
            // per spline.
            if (_runs == null || _runs.Count != _spline.Splines.Count) _runs = new List<Vector2[]>(new Vector2[_spline.Splines.Count][]);
            if (_runs[s] != null) return _runs[s];
            var from = new List<Vector2>();
            float end = _spline.CalculateLength(s);
            // One point every 0.1 along the length, converted to a fraction for EvaluatePosition;
            // a spline shorter than 0.05 gives an empty run.
            if (end >= 0.05f) for (float along = 0f; along <= end; along += 0.1f) from.Add((Vector2)(Vector3)_spline.EvaluatePosition(s, along / end));
            return _runs[s] = from.ToArray();
        }

        /// <summary>Whether a cut at this point could fall on any log of this fence.</summary>
        private bool Saws(Vector2 at)
        {
            // Pads the fence's bounds by 0.75 each way; a width of 0 means no spline was found.
            if (!_reached) return true;
            if (_reach.width <= 0f) return false;
            return Rect.MinMaxRect(_reach.xMin - 0.75f, _reach.yMin - 0.75f,
                _reach.xMax + 0.75f, _reach.yMax + 0.75f).Contains(at);
        }

        /// <summary>Water laid over where the fence stands changes its moss - in the editor it is built again.</summary>
        private void OnWaterLaid(WaterArea area)
        {
            // Only a fence that has moss, has placed pieces, and whose pieces overlap the reshaped
            // water reacts.
            if (this == null || !isActiveAndEnabled || moss <= 0f || area == null || !_stands || !area.Reshaped(_standsIn)) return;
            if (Application.isPlaying) return;
            // The rebuild is scheduled through Later.Do rather than run at once; the check inside
            // repeats because the fence may be gone or disabled by then.
            Later.Do(this, 0, 0.4f, () => { if (this != null && isActiveAndEnabled) Build(); });
        }

        internal static int MossBy(Vector2 at) => Mathf.RoundToInt(WaterArea.DampAt(at) * 2f);

        private int MossOn(Vector2 at, int most)
        {
            // Mixes dampness with patches of noise, then nudges the result by a per-position hash
            // so neighbours differ. With moss 0.6, damp 0.5 and no patch, by is 0.5; for most 3
            // that is 1.5 plus a nudge within ±0.45, giving 1 or 2.
            if (moss <= 0f) return 0;
            float damp = WaterArea.DampAt(at);
            // Only noise above 0.6 makes a patch, scaled so the strongest patch counts as 0.4
            // dampness.
            float large = Mathf.Clamp01((Mathf.PerlinNoise(at.x * 0.3f + seed * 3.7f, at.y * 0.3f + 11f) - 0.6f) * 3f) * 0.4f;
            // A value from -0.5 to just under 0.5, fixed by the position rounded to the pixel
            // grid.
            float lean = ((Hash(unchecked((uint)(Mathf.RoundToInt(at.x * 32f) * 7919 + Mathf.RoundToInt(at.y * 32f) * 104729))) % 1000) / 1000f) - 0.5f;
            float by = moss / 0.6f * Mathf.Max(damp, large);
            // Under 0.08 there is no moss at all, so dry stretches stay bare instead of rounding
            // up.
            return by < 0.08f ? 0 : Mathf.Clamp(Mathf.RoundToInt(by * most + lean * 0.9f), 0, most);
        }

        /// <summary>Moss up the foot and earth heaped against it.</summary>
        private void Aged(SpriteRenderer drawn, HeightVolume volume, Vector2 at, int wide, bool flipped)
        {
            // One hash per log position and seed; different bits of it pick the moss look, whether
            // earth shows, and the heap's size, skew and flip, so a rebuild looks the same.
            uint key = Hash(unchecked((uint)(Mathf.RoundToInt(at.x * 32f) * 31 + Mathf.RoundToInt(at.y * 32f) * 131 + seed * 17)));
            int mossed = MossOn(at, 3);
            if (mossed > 0)
            {
                // The tuft is parented to the log and added to its see-through volume, so it moves
                // and fades with the log.
                var tuft = Piece("Moss", at - Vector2.up * 0.002f, Moss(Mathf.Max(6, wide - 4), mossed, (int)(key % 5)));
                tuft.flipX = flipped;
                tuft.transform.SetParent(drawn.transform, true);
                volume.sprites.Add(tuft);
                SeeThrough.Add(tuft, volume.height);
            }
            if (earth <= 0f) return;
            float large = Mathf.PerlinNoise(at.x * 0.45f + seed * 5.3f, at.y * 0.45f + 3.1f);
            // Earth shows only where noise is above 1 - earth * 0.8, 0.6 at earth 0.5, and one key
            // in four is skipped even there.
            if (large < 1f - earth * 0.8f || (key >> 4) % 4 == 0) return;
            int along = wide + 2 + (int)((key >> 8) % 4) * 3;
            // Heaps where the noise is well above the threshold stand one pixel higher.
            int up = 6 + (int)((key >> 12) % 3) + (large > 1f - earth * 0.4f ? 1 : 0);
            float skew = (((key >> 16) % 7) - 3f) * Pixel;
            // Looks 6 and up are the mossed heaps in Heap, so a mossed log gets a mossed heap.
            var heap = Piece("Earth", Snap(at + new Vector2(skew, -0.04f)), Heap(along, up, (int)((key >> 20) % 6) + (mossed > 0 ? 6 : 0)));
            heap.flipX = (key >> 24) % 2 == 0;
        }

        /// <summary>A strip of moss laid over the foot of a log, worn to nothing going up. Cached by what makes two alike.</summary>
        private static Sprite Moss(int wide, int level, int which)
        {
            // Returns the cached strip if it is still alive, counting a hold on it either way.
            if (Mossy.TryGetValue((wide, level, which), out var made) && made != null) return Use(made);
            // The peak rises by 6 pixels per level, and the picture is 8 pixels taller than the
            // peak for the ragged top.
            int peak = 3 + level * 6, width = wide, top = peak + 8;
            var image = new Color32[width * top];
            var rng = new System.Random(wide * 7919 + level * 131 + which * 31);
            // The crest sits somewhere in the middle half of the width.
            float crest = 0.25f + (float)rng.NextDouble() * 0.5f;
            float rise = peak * 0.6f;
            for (int column = 0; column < width; column++)
            {
                float share = (float)column / Mathf.Max(1, width - 1);
                float mound = Mathf.Max(0.25f, 1f - Mathf.Abs(share - crest) * 1.1f);
                // Each column moves halfway toward its target height, so the top edge wanders
                // without jumping.
                rise = Mathf.Lerp(rise, peak * mound * (0.65f + 0.35f * (float)rng.NextDouble()), 0.5f);
                int reach = Mathf.Max(2, Mathf.RoundToInt(rise)) + 3;
                for (int y = 0; y < reach && y < top; y++)
                {
                    float upShare = (float)y / reach;
                    // Above 55% of a column's height pixels thin out more and more, so the moss
                    // fades toward its top.
                    if (upShare > 0.55f && rng.NextDouble() < (upShare - 0.55f) * 1.3f) continue;
                    Color32 lit;
                    if (y >= reach - 1) lit = share < 0.5f && rng.NextDouble() < 0.5 ? MossLit : MossMid;
                    else if (share > 0.72f || column == 0) lit = MossDeep;
                    else if (share < 0.4f && rng.NextDouble() < 0.3) lit = MossMid;
                    else lit = rng.NextDouble() < 0.8 ? MossDark : MossDeep;
                    image[y * width + column] = lit;
                }
            }
            // Pivot 3 pixels up, so the strip's foot sinks a little below the log's foot.
            made = Made(image, width, top, new Vector2(0.5f, 3f / top), "Fence Moss");
            Mossy[(wide, level, which)] = made;
            return Use(made);
        }

        /// <summary>Earth heaped at the foot of a log, rounded across its width.</summary>
        private static Sprite Heap(int wide, int high, int which)
        {
            // Looks 6 and up add moss along the top.
            if (Heaps.TryGetValue((wide, high, which), out var made) && made != null) return Use(made);
            bool mossed = which >= 6;
            int width = wide, top = high + 4;
            var image = new Color32[width * top];
            var rng = new System.Random(wide * 131 + high * 7919 + which * 977);
            float wave = (float)rng.NextDouble() * 6f;
            for (int column = 0; column < width; column++)
            {
                float across = ((column + 0.5f) / width) * 2f - 1f;
                // A half ellipse across the width, wobbled by a sine wave, so the middle stands at
                // about high and the ends taper to nothing.
                int here = Mathf.RoundToInt(high * Mathf.Sqrt(Mathf.Max(0f, 1f - across * across)) * (0.8f + 0.25f * Mathf.Sin(column * 0.9f + wave)));
                for (int y = 0; y < here; y++)
                {
                    Color32 lit = y == here - 1 ? EarthLit : y == 0 ? EarthDeep : rng.NextDouble() < 0.25 ? EarthDark : Earth;
                    if (rng.NextDouble() < 0.035) lit = Pebble;
                    else if (y == here - 1 && rng.NextDouble() < (mossed ? 0.45 : 0.15)) lit = rng.NextDouble() < 0.4 ? MossLit : MossDark;
                    image[y * width + column] = lit;
                }
                // Now and then a short tuft of moss sits on top of the heap's column, kept inside
                // the picture.
                if (here >= 2 && rng.NextDouble() < (mossed ? 0.22 : 0.12))
                    for (int y = here, run = rng.Next(1, 4); y < here + run && y < top; y++) image[y * width + column] = y == here + run - 1 ? MossLit : MossDark;
            }
            // The pivot is 35% of the heap's height up, so the heap overlaps the foot of the log.
            made = Made(image, width, top, new Vector2(0.5f, high * 0.35f / top), "Fence Earth");
            Heaps[(wide, high, which)] = made;
            return Use(made);
        }

        private void OnValidate()
        {
            // Keeps both heights at 6 or more and the tallest no lower than the shortest, so the
            // range rolled in Posts is valid.
            height = new Vector2Int(Mathf.Max(6, height.x), Mathf.Max(height.x, height.y));
            _stale = true;
        }

        private void Reset()
        {
            // The editor's reset on a new or reset component: a short spline is added if none is
            // there.
            _spline = GetComponent<SplineContainer>();
            Shaped();
            Sheet();
        }

        private void Sheet() { }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            // Only changes to one of this container's own splines make the fence stale.
            if (_spline == null || _spline.Splines == null) return;
            foreach (var one in _spline.Splines)
                if (one == spline) _stale = true;
        }

        private void LateUpdate()
        {
            using BuildTimes.Timer _ = BuildTimes.Time("Fence");
            // A moved transform moves the spline in the world, so gates and cuts near it must be
            // matched again.
            if (transform.hasChanged) { transform.hasChanged = false; _stale = true; }
            if (_stale)
            {
                _stale = false;
                if (Application.isPlaying) Ask(); else Build();
                // A rebuild frame does no shaking or falling.
                return;
            }
            if (!Application.isPlaying) return;
            // Both the new and the kept old drawing follow their gates' barred state.
            Barred(_bars);
            Barred(_wasBars);
            // The step is capped at 0.05 seconds, so a long frame cannot throw a spring or a
            // falling rail far out.
            Move(Mathf.Min(Time.deltaTime, 0.05f));
        }

        private static void Barred(List<(FenceGate gate, GameObject bar)> bars)
        {
            foreach (var (gate, bar) in bars)
                if (gate != null && bar != null && bar.activeSelf != gate.barred) bar.SetActive(gate.barred);
        }

        /// <summary>
        /// A struck post swings on its spring, and a rail whose post went falls to the ground. Only
        /// while one is shaking or falling.
        /// </summary>
        private void Move(float dt)
        {
            // Walks backwards so settled posts can be removed while iterating.
            for (int p = _shaking.Count - 1; p >= 0; p--)
            {
                var post = _shaking[p];
                if (post.drawn == null || post.broken) { _shaking.RemoveAt(p); continue; }
                // The spring pulls angle toward lean, with stiffness 170 and damping 0.3.
                Core.Spring.Step(ref post.angle, ref post.spin, post.lean, 170f, 0.3f, dt);
                post.drawn.transform.rotation = Quaternion.Euler(0f, 0f, post.angle);
                // Settled once within 0.05 degrees of rest and spinning slower than 0.5.
                if (Mathf.Abs(post.angle - post.lean) < 0.05f && Mathf.Abs(post.spin) < 0.5f) _shaking.RemoveAt(p);
            }
            // Nothing falls most of the time, so the rail loop is skipped.
            if (!_anyFalling) return;
            bool any = false, falling = false;
            foreach (var rail in _rails)
            {
                if (!rail.falling) continue;
                falling = true;
                // Both ends gain 320 pixels per second of speed each second; an end that is not
                // down just keeps its height.
                rail.speedFrom += 320f * dt;
                rail.speedTo += 320f * dt;
                bool from = Drop(ref rail.heightFrom, ref rail.speedFrom, rail.downFrom, dt);
                bool to = Drop(ref rail.heightTo, ref rail.speedTo, rail.downTo, dt);
                // A rail whose ends have both landed no longer holds its bays, so Reblock runs
                // once after the loop.
                if (from && to) { rail.falling = false; any = true; }
                // A falling rail is drawn again every frame at its new heights.
                Rail(rail);
            }
            _anyFalling = falling;
            if (any) Reblock();
        }

        private static bool Drop(ref float height, ref float speed, bool down, float dt)
        {
            // Heights are pixels above the ground, which is height 1. An end landing faster than
            // 60 bounces back at a quarter of its speed: 200 lands, rises at 50, lands again at
            // about 50 and stops.
            if (!down) { speed = 0f; return true; }
            height -= speed * dt;
            if (height > 1f) return false;
            height = 1f;
            if (speed <= 60f) { speed = 0f; return true; }
            speed = -speed * 0.25f;
            return false;
        }

        /// <summary>A post taking a hit sways away from it.</summary>
        private void Shake(PostPiece post, float damage, Vector2 way, float left, float heavy)
        {
            // The kick swings away from the blow along x, scaled by damage and by heavy.
            post.spin -= way.x * damage * 9f * heavy;
            // The new rest tilt is capped at 9 degrees each way. Both callers pass left as 1, so
            // the blow's part drops out and each hit halves the earlier lean.
            post.lean = Mathf.Clamp(-way.x * (1f - left) * 9f * heavy + post.lean * 0.5f, -9f, 9f);
            if (!_shaking.Contains(post)) _shaking.Add(post);
        }

        /// <summary>A new fence gets a short straight spline; one already shaped is left as it stands.</summary>
        private void Shaped()
        {
            // Leaves the spline alone once it has at least two knots; otherwise it is cleared and
            // given two knots six units apart.
            if (_spline == null || _spline.Splines.Count > 0 && _spline.Spline.Count >= 2) return;
            var path = _spline.Splines.Count > 0 ? _spline.Spline : _spline.AddSpline();
            path.Clear();
            path.Add(new float3(-3, 0, 0), TangentMode.AutoSmooth);
            path.Add(new float3(3, 0, 0), TangentMode.AutoSmooth);
            path.Closed = false;
        }

        private static void Kill(Object thing)
        {
            if (thing == null) return;
            // Destroy waits for the end of the frame in play; the editor needs DestroyImmediate.
            if (Application.isPlaying) Destroy(thing);
            else DestroyImmediate(thing);
        }

        /// <summary>Takes every piece and sprite of the drawing off.</summary>
        private void Clear()
        {
            // Both the current and any kept old drawing go.
            Gone(_holds, _pieces, Placements);
            Gone(_wasHeld, _was, _wasPlaced);
            _wasBars.Clear();
            _whole = false;
            // Children named with the prefix Piece and the builders give their objects are killed
            // even when no list holds them.
            for (int child = transform.childCount - 1; child >= 0; child--)
            {
                var one = transform.GetChild(child);
                if (one.name.StartsWith("Fence ")) Kill(one.gameObject);
            }
        }

        /// <summary>Lets the held sprites go and kills the pieces and the sprites placed for them.</summary>
        private static void Gone(List<Sprite> held, List<GameObject> pieces, List<Sprite> placed)
        {
            // Holds are given back before the pieces are killed, so the shared pictures stay
            // cached until Evict decides.
            LetGo(held);
            foreach (var piece in pieces) Kill(piece);
            pieces.Clear();
            foreach (var sprite in placed) Kill(sprite);
            placed.Clear();
        }

        /// <summary>Builds the whole fence at once.</summary>
        private void Build()
        {
            using (BuildTimes.Timer _ = BuildTimes.Time("Fence.Build"))
            {
                // Begin resets everything; since keep is false the old drawing is cleared first.
                Begin(false);
                _building = this;
                // The iterator is run to its end in one go; finally clears _building even on an
                // exception, so Use does not credit a later sprite to this fence.
                try { while (_steps.MoveNext()) { } }
                finally { _building = null; }
                Done();
            }
        }

        /// <summary>In play the build is asked of the build queue and spread over frames.</summary>
        private void Ask()
        {
            // Begin keeps a finished drawing standing; Asked queues the first turn.
            Begin(true);
            Asked(_gen);
        }

        private void Asked(int gen)
        {
            _askedGen = gen;
            // The delegate reads _askedGen when it runs, so one delegate serves every generation.
            _turned ??= () => Turn(_askedGen);
            // Ready when BuildQueue is covered, or on any frame after the last turn, so otherwise
            // a fence takes at most one turn a frame.
            _ready ??= () => BuildQueue.Covered || Time.frameCount != _turnedOn;
            BuildQueue.Ask(this, 1, _turned, _ready);
        }

        /// <summary>One turn's worth of the build, then asked again if there is more.</summary>
        private void Turn(int gen)
        {
            // A destroyed, disabled or superseded fence drops the turn.
            if (this == null || !isActiveAndEnabled || gen != _gen || _steps == null) return;
            _turnedOn = Time.frameCount;
            bool idle = BuildQueue.Covered;
            bool more;
            double on = BuildTimes.Now;
            using (BuildTimes.Timer _ = BuildTimes.Time("Fence.Build"))
            {
                _building = this;
                // Each MoveNext places about one piece. While the queue is covered everything runs
                // at once; otherwise steps run until TurnMs is spent.
                try { do { more = _steps.MoveNext(); } while (more && (idle || BuildTimes.Now - on < TurnMs)); }
                finally { _building = null; }
            }
            // An unfinished build queues itself again with the same generation.
            if (more) Asked(gen);
            else Done();
        }

        /// <summary>
        /// Starts a build. A build spread over frames keeps the old finished drawing standing until the
        /// new one is done.
        /// </summary>
        private void Begin(bool keep)
        {
            // Raising the generation stops turns still queued for an older build.
            _gen++;
            // A finished drawing moves into the _was lists and stays on screen. If a spread build
            // was cut short while an older drawing was kept, only the partial new one is dropped.
            // Otherwise everything is cleared.
            if (keep && _whole)
            {
                _was.AddRange(_pieces);
                _pieces.Clear();
                _wasPlaced.AddRange(Placements);
                Placements.Clear();
                _wasHeld.AddRange(_holds);
                _holds.Clear();
                _wasBars.AddRange(_bars);
                _whole = false;
            }
            else if (keep && _was.Count > 0) Gone(_holds, _pieces, Placements);
            else Clear();
            _stands = false;
            _posts.Clear();
            _rails.Clear();
            _spans.Clear();
            _bars.Clear();
            _standing.Clear();
            _wallBlocks.Clear();
            _panels.Clear();
            // Bounds and runs are worked out again for the new build.
            Reached();
            _steps = Built();
        }

        private void Done()
        {
            _steps = null;
            _whole = true;
            // the old drawing goes once the new one stands
            Gone(_wasHeld, _was, _wasPlaced);
            _wasBars.Clear();
        }

        private IEnumerator Built()
        {
            // Starts with no pieces if there is no spline container.
            if (_spline == null || _spline.Splines == null) yield break;
            // One generator for the whole build, so each spline's rolls follow on from the
            // previous spline's.
            var roll = new System.Random(seed * 7919 + 17);
            for (int s = 0; s < _spline.Splines.Count; s++)
            {
                // Splines with fewer than two knots, or shorter than 0.05, get no fence.
                if (_spline.Splines[s].Count < 2) continue;
                float length = _spline.CalculateLength(s);
                if (length < 0.05f) continue;
                var run = style == Style.Palisade ? Palisade(s, length, roll) : Posts(s, length, roll);
                while (run.MoveNext()) yield return null;
                // A palisade's blocks are laid along the spline separately from its logs, and only
                // when blocksWay is set.
                if (blocksWay && style == Style.Palisade)
                {
                    run = Wall(s, length);
                    while (run.MoveNext()) yield return null;
                }
            }
        }

        /// <summary>
        /// Rounds to the 1/32 grid, so every piece sits on whole pixels.
        /// </summary>
        private static Vector2 Snap(Vector2 at) => new Vector2(Mathf.Round(at.x / Pixel), Mathf.Round(at.y / Pixel)) * Pixel;

        /// <summary>A sprite placed on the point it stands on.</summary>
        private SpriteRenderer Piece(string name, Vector2 at, Sprite sprite)
        {
            // DontSave keeps generated pieces out of the scene file; they are made again on each
            // enable.
            var made = new GameObject("Fence " + name) { hideFlags = HideFlags.DontSave };
            made.transform.SetParent(transform, false);
            made.transform.position = new Vector3(at.x, at.y, 0f);
            // The first piece starts the bounds at its own point; each piece then grows them by
            // half a unit all round.
            if (!_stands) _standsIn = new Rect(at, Vector2.zero);
            _stands = true;
            _standsIn = Rect.MinMaxRect(Mathf.Min(_standsIn.xMin, at.x - 0.5f), Mathf.Min(_standsIn.yMin, at.y - 0.5f),
                Mathf.Max(_standsIn.xMax, at.x + 0.5f), Mathf.Max(_standsIn.yMax, at.y + 0.5f));
            var drawn = made.AddComponent<SpriteRenderer>();
            drawn.sprite = sprite;
            drawn.sortingLayerName = "Default";
            // Sorted by pivot, which each picture places at its foot, so pieces order by where
            // they stand.
            drawn.spriteSortPoint = SpriteSortPoint.Pivot;
            _pieces.Add(made);
            return drawn;
        }

        private static void Stepped(GameObject piece)
        {
            // The layer is set only if the project defines it.
            int layer = LayerMask.NameToLayer("ArrowPassable");
            if (layer >= 0) piece.layer = layer;
        }

        /// <summary>The see-through volume on one sprite.</summary>
        private static HeightVolume Shape(SpriteRenderer drawn)
        {
            // A flat-roofed wooden volume drawing the given sprite; callers then set its shape and
            // height.
            var volume = drawn.gameObject.AddComponent<HeightVolume>();
            volume.roof = HeightVolume.RoofShape.Flat;
            volume.material = Core.Enums.HitMaterial.Wood;
            volume.seenAs = HeightVolume.SeenAs.Sprites;
            volume.sprites.Clear();
            volume.sprites.Add(drawn);
            volume.selfShadow = false;
            volume.parapet = true;
            return volume;
        }

        private IEnumerator Posts(int s, float length, System.Random roll)
        {
            // Posts from earlier splines stay in _posts; this spline's start at first.
            int first = _posts.Count;
            Openings(s, length);
            _places.Clear();
            // The loop has no end test of its own: it stops after the post it marks done.
            for (float at = 0f; ; at += spacing * (1f + ((float)roll.NextDouble() - 0.5f) * 2f * uneven))
            {
                // Once within 0.35 spacing of the end, the last post goes exactly at the end, so
                // no thin bay is left.
                bool done = at >= length - spacing * 0.35f;
                float along = done ? length : at;
                // whatever lands inside an opening is left out - the opening sets its own posts
                if (!(!done && at > 0f && roll.NextDouble() < missing) && !InOpening(along)) _places.Add((along, null, false));
                if (done) break;
            }
            // Each opening adds its own pair of posts; the first one carries the gate, and the
            // sort puts them in order among the rest.
            foreach (var (from, to, gate) in _openings) { _places.Add((from, gate, true)); _places.Add((to, gate, false)); }
            _places.Sort((a, b) => a.at.CompareTo(b.at));
            foreach (var (along, gate, from) in _places)
            {
                Vector2 at = Snap((Vector2)(Vector3)_spline.EvaluatePosition(s, Mathf.Clamp01(along / length)));
                // Gate posts stand 5 pixels taller.
                int tall = roll.Next(height.x, height.y + 1) + (gate != null ? 5 : 0);
                var post = Post(at, tall, roll.Next(0, 6));
                post.index = _posts.Count;
                post.gateAfter = from ? gate : null;
                _posts.Add(post);
                // One post per step, so a spread build places one at a time.
                yield return null;
            }
            // A run with fewer than two posts has no bays, and Posts style stops here.
            if (_posts.Count - first < 2 || style == Style.Posts) yield break;
            if (style == Style.Wattle)
            {
                // a woven panel in every bay but the gates, a few of them gone
                for (int i = first; i < _posts.Count - 1; i++)
                {
                    // No panel goes across a gate.
                    if (_posts[i].gateAfter != null) continue;
                    if (roll.NextDouble() < broken * 0.5f) continue;
                    Panel(_posts[i], _posts[i + 1], roll.Next(0, 4));
                    yield return null;
                }
                // These heights are the bars handed to each gate's Gate call in a wattle fence.
                var heights = new[] { 6, 12, Mathf.Max(13, height.x - 6) };
                var spanned = Spanned(first, heights);
                while (spanned.MoveNext()) yield return null;
                yield break;
            }
            // Rails run from 6 pixels up to 8 below the shortest post height, at least 6. With
            // height.x 30: highest 22, 16 / 11 rounds to 1, so two levels at 6 and 22.
            int lowest = 6, highest = Mathf.Max(lowest, height.x - 8);
            int levels = Mathf.Max(1, 1 + Mathf.RoundToInt((highest - lowest) / (float)railGap));
            var heightsPer = new int[levels];
            for (int i = 0; i < levels; i++)
            {
                // A single level sits at the middle of the range plus 3; more are spread evenly
                // from lowest to highest.
                float up = levels == 1 ? (lowest + highest) * 0.5f + 3f : Mathf.Lerp(lowest, highest, (float)i / (levels - 1));
                heightsPer[i] = Mathf.RoundToInt(up);
                int p = first;
                while (p < _posts.Count - 1)
                {
                    if (_posts[p].gateAfter != null) { p++; continue; } // no rail across a gate
                    int to = p + 1;
                    // A rail may run on past a post only if the next bay has no gate and the three
                    // posts are nearly in line; p then jumps past the post it skips.
                    if (to + 1 < _posts.Count && _posts[to].gateAfter == null && roll.NextDouble() < longRails
                        && Straight(_posts[p].at, _posts[to].at, _posts[to + 1].at)) to++;
                    double was = roll.NextDouble();
                    // One roll decides: under broken / 2 no rail, under broken a rail with its far
                    // end down, otherwise a whole rail.
                    if (was >= broken * 0.5f)
                    {
                        var rail = new RailPiece
                        {
                            from = _posts[p], to = _posts[to], share = up / height.x,
                            overFrom = roll.Next(1, 4), overTo = roll.Next(1, 4), look = roll.Next(0, 4),
                            downTo = was < broken
                        };
                        _rails.Add(rail);
                        Rail(rail);
                        yield return null;
                    }
                    p = to;
                }
            }

            // Gates and bay blocks come last, once every rail is laid.
            var top = Spanned(first, heightsPer);
            while (top.MoveNext()) yield return null;
        }

        private IEnumerator Spanned(int first, int[] heights)
        {
            for (int i = first; i < _posts.Count - 1; i++)
            {
                // A gate bay gets its gate and never a bay block.
                if (_posts[i].gateAfter != null) { Gate(_posts[i], _posts[i + 1], _posts[i].gateAfter, heights); yield return null; continue; }
                if (!blocksWay) continue;
                // Each ordinary bay gets its own 0.24 thick block, whether or not a rail crosses
                // it.
                var block = Block(_posts[i].at, _posts[i + 1].at, 0.24f);
                // A bay is blocked only while a rail across it still has an end up, or its wattle panel stands.
                block.enabled = Held(_posts[i], _posts[i + 1]);
                _spans.Add((_posts[i], _posts[i + 1], block));
                yield return null;
            }
            // Sets every block from the rails and panels as they now stand.
            Reblock();
        }

        /// <summary>
        /// A panel of wattle between two posts. The panel's picture is made once for each size and look
        /// and shared by every bay that has the same.
        /// </summary>
        private void Panel(PostPiece a, PostPiece b, int look)
        {
            // Works from the left post to the right, so dx is never negative and the cache key
            // stays small.
            var left = a.at.x <= b.at.x ? a : b;
            var right = left == a ? b : a;
            int dx = Mathf.RoundToInt((right.at.x - left.at.x) / Pixel);
            int dy = Mathf.RoundToInt((right.at.y - left.at.y) / Pixel);
            // Three pixels under the shorter post, but at least 8.
            int tall = Mathf.Max(8, Mathf.Min(left.tall, right.tall) - 3);
            // A flat panel steps across in x; a steep one steps in y and is drawn 5 pixels wider
            // so it has body.
            bool flat = Mathf.Abs(dx) >= Mathf.Abs(dy);
            int span = flat ? dx : Mathf.Abs(dy), w = flat ? dx + 1 : dx + 5, h = Mathf.Abs(dy) + tall + 3;
            // When the right post is lower, the picture is raised by -dy so nothing falls below
            // its bottom.
            int yBase = dy >= 0 ? 0 : -dy;
            if (!Panels.TryGetValue((dx, dy, tall, look), out var made) || made == null)
            {
                made = Woven(dx, dy, tall, look, flat, span, w, h, yBase);
                Panels[(dx, dy, tall, look)] = made;
            }
            // Cached or made now, the picture is held by this build either way.
            Use(made);
            _panels.Add((a, b));
            var ground = (left.at + right.at) * 0.5f + Vector2.up * 0.012f;
            // The bottom left of the picture sits at the left post, and Placed turns that into a
            // pivot at the bay's middle ground point.
            var bottom = Snap(left.at) - new Vector2(0, yBase) * Pixel;
            var drawn = Piece("Wattle", ground, Placed(made, (ground - bottom) / Pixel));
            var piece = drawn.gameObject;
            // the collider and the see-through volume run straight from post to post
            var leanBack = new Vector2(-(right.at.y - left.at.y), right.at.x - left.at.x).normalized * 0.046875f;
            var atLeft = left.at - ground;
            var atRight = right.at - ground;
            var shape = Shape(drawn);
            shape.shape = HeightVolume.Shape.Polygon;
            shape.points = new List<Vector2> { atLeft - leanBack, atRight - leanBack, atRight + leanBack, atLeft + leanBack };
            shape.baseHeight = 0f;
            shape.height = tall * Pixel;
            shape.MarkChanged();
            var collider = piece.AddComponent<EdgeCollider2D>();
            collider.points = new[] { atLeft, atRight };
            collider.edgeRadius = 0.046875f;
            Stepped(piece);
            // Without breaking there is no trigger and no Breakable.
            if (!Breaks) return;
            var trigger = piece.AddComponent<PolygonCollider2D>();
            trigger.isTrigger = true;
            trigger.pathCount = 1;
            var rise = Vector2.up * (tall * Pixel);
            trigger.SetPath(0, new[] { atLeft, atRight, atRight + rise, atLeft + rise });
            var breakable = piece.AddComponent<Breakable>();
            breakable.health = railHealth * 1.5f;
            breakable.ground = ground;
            breakable.tall = tall * Pixel;
            // A broken panel throws chips, goes, and Reblock opens its bay.
            breakable.Broke += (_, way) =>
            {
                Chips(ground, tall * Pixel * 0.5f, way, 7);
                _pieces.Remove(piece);
                Kill(piece);
                _panels.Remove((a, b));
                Reblock();
            };
        }

        /// <summary>The picture of a wattle panel: rods woven over and under between the stakes.</summary>
        private static Sprite Woven(int dx, int dy, int tall, int look, bool flat, int span, int w, int h, int yBase)
        {
            var image = new Color32[w * h];
            // Seeded from the panel's shape and look, so a cached picture and a freshly made one
            // always match.
            var rng = new System.Random(dx * 7349 + dy * 131 + look * 17 + tall);
            var rod = new Color32(134, 110, 76, 255);
            var rodDark = new Color32(112, 90, 62, 255);
            var rodShade = new Color32(90, 72, 50, 255);
            var rodLit = new Color32(118, 108, 92, 255);
            var rodGrain = new Color32(76, 58, 40, 255);
            var rodEdge = new Color32(48, 38, 28, 255);
            for (int x = 0; x <= span; x++)
            {
                // Flat panels step one column per pixel; steep ones share x across the span, with
                // y following the slope.
                int colX = flat ? x : Mathf.RoundToInt(dx * (span > 0 ? (float)x / span : 0f));
                int colY = yBase + (flat ? Mathf.RoundToInt(dy * (dx > 0 ? (float)x / dx : 0f)) : (dy >= 0 ? x : -x));
                int offsets = flat ? 1 : 2;
                bool dark = flat && (x % 5) == 2;
                int reach = tall - (rng.NextDouble() < 0.18 ? 1 : 0) + (rng.NextDouble() < 0.06 ? 1 : 0);
                for (int off = 0; off < offsets; off++)
                {
                    int col = colX + off;
                    for (int y = 0; y <= reach; y++)
                    {
                        // Every two rows is one band; odd rows run across, even rows are stakes.
                        int stake = y / 2;
                        bool horizontal = y % 2 == 1;
                        // The over and under alternate every 5 columns and every band, like a
                        // checkerboard.
                        bool plainKnot = (x / 5 + stake) % 2 == 0;
                        Color32 lit;
                        // The top and bottom rows are outline; steep panels also outline their
                        // first column near the top.
                        if (y == 0 || y == reach || (!flat && off == 0 && y > reach - 2)) lit = Outline;
                        else
                        {
                            // Steep panels skip every third row, so the rods read as strands.
                            if (!flat && y % 3 == 2) continue;
                            if (dark && !plainKnot) lit = rodGrain;
                            else if (!horizontal && rng.NextDouble() < 0.12) lit = rodEdge;
                            else
                            {
                                // over and under, one colour or the other square by square
                                lit = horizontal ? (plainKnot ? rod : rodDark) : (plainKnot ? rodDark : rodShade);
                                if (look == 1 && rng.NextDouble() < 0.25) lit = rodLit;
                            }
                        }
                        Set(image, w, h, col, colY + y, lit);
                    }
                }
            }
            // Pivot at the bottom left; Panel places it with its own pivot.
            return Made(image, w, h, Vector2.zero, "Fence Wattle");
        }

        /// <summary>The stretches of the run the gates near it open, in order along it.</summary>
        private void Openings(int s, float length)
        {
            _openings.Clear();
            List<FenceGate> gates = FenceGate.All;
            if (ownGates)
            {
                // GetComponentsInChildren with true also finds inactive children, which is why
                // ownGates tests enabled rather than isActiveAndEnabled.
                GetComponentsInChildren(true, Own);
                gates = Own;
            }
            var reach = Reach(s);
            foreach (var gate in gates)
            {
                if (gate == null) continue;
                if (ownGates ? !gate.enabled : !gate.isActiveAndEnabled) continue;
                var at = (Vector2)gate.transform.position;
                // Gates outside the spline's padded bounds are skipped before any sampling.
                if (!reach.Contains(at)) continue;
                float from = float.MaxValue, middle = 0f;
                // Finds the spline sample nearest the gate, every 0.1 along the length.
                for (float along = 0f; along <= length; along += 0.1f)
                {
                    float close = ((Vector2)(Vector3)_spline.EvaluatePosition(s, along / length) - at).sqrMagnitude;
                    if (close >= from) continue;
                    from = close;
                    middle = along;
                }
                // A gate more than 0.8 from the run opens nothing.
                if (from > 0.8f * 0.8f) continue;
                // The opening is the gate's width centred on the nearest point and kept 0.05
                // inside both ends: a width 1.2 gate at 3.0 opens 2.4 to 3.6.
                float a = Mathf.Max(0.05f, middle - gate.width * 0.5f), b = Mathf.Min(length - 0.05f, middle + gate.width * 0.5f);
                // Openings shorter than 0.4 are dropped.
                if (b - a > 0.4f) _openings.Add((a, b, gate));
            }
            _openings.Sort((a, b) => a.from.CompareTo(b.from));
            Own.Clear();
        }

        /// <summary>The spline's bounds in the world, padded.</summary>
        private Rect Reach(int s)
        {
            // The bounds are in the container's own space, so all four corners are moved into the
            // world and the box around them is padded by 1.5.
            var box = SplineUtility.GetBounds(_spline.Splines[s]);
            var lower = Vector2.positiveInfinity;
            var upper = Vector2.negativeInfinity;
            for (int corner = 0; corner < 4; corner++)
            {
                var point = new Vector3(corner % 2 == 0 ? box.min.x : box.max.x, corner < 2 ? box.min.y : box.max.y, box.center.z);
                var at = (Vector2)transform.TransformPoint(point);
                lower = Vector2.Min(lower, at);
                upper = Vector2.Max(upper, at);
            }
            return Rect.MinMaxRect(lower.x - 1.5f, lower.y - 1.5f, upper.x + 1.5f, upper.y + 1.5f);
        }

        private bool InOpening(float along)
        {
            foreach (var (from, to, _) in _openings)
                if (along > from - 0.2f && along < to + 0.2f) return true;
            return false;
        }

        /// <summary>A hinged gate between two posts, thrown apart in planks when it is smashed.</summary>
        private void Gate(PostPiece a, PostPiece b, FenceGate gate, int[] bars)
        {
            // hingeOnFar hangs the gate from the later post.
            var hinge = gate.hingeOnFar ? b : a;
            var end = gate.hingeOnFar ? a : b;
            var along = end.at - hinge.at;
            // The gate stops 6 pixels short of the far post, and a gate under 0.2 wide is not
            // hung.
            float opens = along.magnitude - 0.1875f;
            if (opens < 0.2f) return;
            var pivot = new GameObject("Fence Gate") { hideFlags = HideFlags.DontSave };
            pivot.transform.SetParent(transform, false);
            _pieces.Add(pivot);
            var swing = pivot.AddComponent<SwingingGate>();
            // Hung 3 pixels out from the hinge post, with a top 5 pixels over the last bar and
            // gateHealth only when the fence breaks.
            swing.Hang(hinge.at + along.normalized * 0.09375f, along, opens, bars, bars[bars.Length - 1] + 5, gate, Breaks ? gateHealth : 0f, 0, 1f,
                0.35f, 0.4f, DoorStyle.Banded);
            // Thrown planks are 60% of the opening, at least 6 pixels.
            int long_ = Mathf.Max(6, Mathf.RoundToInt(opens / Pixel * 0.6f));
            swing.Smashed += (middle, way) =>
            {
                Chips(middle, 0.4f, way, 12);
                // One plank per bar and one more, each thrown from near its bar's height with a
                // random length and look.
                for (int i = 0; i < bars.Length + 1; i++)
                {
                    var plank = Bar(Mathf.Max(5, long_ - Random.Range(0, long_ / 2)), 0, Random.Range(0, 4), out _);
                    Thrown(plank, middle + Vector2.up * ((bars[Mathf.Min(i, bars.Length - 1)] + 2) * Pixel) + Random.insideUnitCircle * 0.1f,
                        middle.y, (way + Random.insideUnitCircle * 0.5f).normalized);
                }
            };
        }

        /// <summary>A box that blocks the way along a straight run between two points.</summary>
        private NavBlock Block(Vector2 a, Vector2 b, float thick)
        {
            var along = b - a;
            float length = along.magnitude;
            // Two points closer than 0.05 give no block, and callers check for null.
            if (length < 0.05f) return null;
            var made = new GameObject("Fence Block") { hideFlags = HideFlags.DontSave };
            made.transform.SetParent(transform, false);
            made.transform.position = (a + b) * 0.5f;
            float turn = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg;
            // Turns the box so its length lies along the run in the 2D plane.
            made.transform.rotation = Quaternion.Euler(-90f, 0f, 0f) * Quaternion.Euler(0f, -turn, 0f);
            _pieces.Add(made);
            var wall = made.AddComponent<NavBlock>();
            wall.shape = NavBlock.Shape.Box;
            wall.center = Vector3.zero;
            // As long as the run, 2 high, and thick across it.
            wall.size = new Vector3(length, 2f, thick);
            wall.carving = true;
            wall.carveOnlyStationary = true;
            return wall;
        }

        /// <summary>The way between two posts is blocked only while a rail, or a wattle panel, across them still stands.</summary>
        private void Reblock()
        {
            foreach (var (from, to, block) in _spans)
            {
                if (block == null) continue;
                // The variable holds whether the block should be on, which is true while the bay
                // is held.
                bool down = Held(from, to);
                if (block.enabled != down) block.enabled = down;
            }
        }

        private bool Held(PostPiece from, PostPiece to)
        {
            // A wattle bay is held only while its panel is listed.
            if (style == Style.Wattle) return _panels.Contains((from, to));
            foreach (var rail in _rails)
            {
                int lowIndex = Mathf.Min(rail.from.index, rail.to.index);
                int highIndex = Mathf.Max(rail.from.index, rail.to.index);
                // A rail holds every bay between its two posts while either end is up; a rail from
                // post 3 to post 5 holds bays 3 to 4 and 4 to 5.
                if (from.index >= lowIndex && to.index <= highIndex && (!rail.downFrom || !rail.downTo)) return true;
            }
            return false;
        }

        /// <summary>A palisade blocks the way along its spline, everywhere but its openings.</summary>
        private IEnumerator Wall(int s, float length)
        {
            // Walks the openings in order, walling up to each one's start and going on from its
            // end.
            float at = 0f;
            foreach (var (from, to, _) in _openings)
            {
                var walls = Stretch(s, length, at, from);
                while (walls.MoveNext()) yield return null;
                at = Mathf.Max(at, to);
            }
            var rest = Stretch(s, length, at, length);
            while (rest.MoveNext()) yield return null;
        }

        private IEnumerator Stretch(int s, float length, float from, float to)
        {
            // Stretches under 0.05 get nothing.
            if (to - from < 0.05f) yield break;
            // Blocks about 0.4 long each, at least one.
            int steps = Mathf.Max(1, Mathf.CeilToInt((to - from) / 0.4f));
            var last = (Vector2)(Vector3)_spline.EvaluatePosition(s, from / length);
            for (int i = 1; i <= steps; i++)
            {
                var at = (Vector2)(Vector3)_spline.EvaluatePosition(s, Mathf.Lerp(from, to, (float)i / steps) / length);
                var block = Block(last, at, 0.5f);
                if (block != null)
                {
                    var middle = (last + at) * 0.5f;
                    _wallBlocks.Add((middle, block));
                    // A block starts on only if a standing log is near its middle.
                    block.enabled = Held(middle);
                }
                last = at;
                yield return null;
            }
        }

        private bool Held(Vector2 middle)
        {
            // Within 0.28 world units, the square root of 0.0784.
            foreach (var stood in _standing)
                if ((stood - middle).sqrMagnitude < 0.0784f) return true;
            return false;
        }

        /// <summary>A felled log opens the stretch of the wall no standing log still holds.</summary>
        private void Fell(Vector2 at)
        {
            // Only blocks within 0.5 of the log are tested again, and each goes off only when no
            // other log still holds it.
            _standing.Remove(at);
            foreach (var (middle, block) in _wallBlocks)
                if (block != null && (middle - at).sqrMagnitude < 0.5f * 0.5f && block.enabled && !Held(middle))
                    block.enabled = false;
        }

        public static Sprite Leaf(int dx, int dy, int[] bars, int tall)
        {
            // one leaf shape per size and per bar layout
            int barKey = tall * 31 + bars.Length * 7 + (bars.Length > 0 ? bars[0] : 0);
            // Whole leaf pictures are not counted with Use; LeafStrips and Discard look after
            // them.
            if (Leaves.TryGetValue((dx, dy, barKey, 0), out var hit) && hit != null) return hit;
            // Nine pixels wider than the run for the uprights either side, and 4 taller than the
            // leaf plus its slope.
            int grows = Mathf.Abs(dx) + 9, high = tall + Mathf.Abs(dy) + 4;
            var image = new Color32[grows * high];
            // The hinge upright stands 4 pixels in from the side it hangs on, raised when the run
            // goes down.
            var at = new Vector2Int(dx >= 0 ? 4 : grows - 5, dy >= 0 ? 0 : -dy);
            var far = at + new Vector2Int(dx, dy);
            int top = bars.Length > 0 ? bars[0] : 4;
            int bottom = bars.Length > 0 ? bars[bars.Length - 1] : tall - 4;
            // A brace from the top bar at the hinge to the bottom bar at the far end, then each
            // bar straight across.
            Stick(image, grows, high, at + new Vector2Int(0, top), far + new Vector2Int(0, bottom));
            foreach (var between in bars) Stick(image, grows, high, at + new Vector2Int(0, between), far + new Vector2Int(0, between));
            // Uprights start 3 pixels under the top bar and reach the leaf's full height.
            Upright(image, grows, high, at.x, at.y + Mathf.Max(0, top - 3), at.y + tall);
            Upright(image, grows, high, far.x, far.y + Mathf.Max(0, top - 3), far.y + tall);
            // Pivot at the hinge upright's foot.
            hit = MadeCut(image, grows, high, new Vector2((at.x + 0.5f) / grows, (float)at.y / high), "Fence Gate");
            Leaves[(dx, dy, barKey, 0)] = hit;
            return hit;
        }

        /// <summary>A wooden rail between two points in a picture's own pixels, outlined, lit on one side.</summary>
        internal static void Stick(Color32[] image, int w, int h, Vector2Int a, Vector2Int b)
        {
            int dx = b.x - a.x, dy = b.y - a.y;
            // Mostly level rails step in x and lay 4 pixels up and down; steep ones step in y and
            // lay 4 pixels across.
            bool wide = Mathf.Abs(dx) >= Mathf.Abs(dy);
            int span = Mathf.Max(1, wide ? Mathf.Abs(dx) : Mathf.Abs(dy));
            for (int step = 0; step <= span; step++)
            {
                int x = a.x + Mathf.RoundToInt(dx * (step / (float)span));
                int y = a.y + Mathf.RoundToInt(dy * (step / (float)span));
                if (wide)
                {
                    Set(image, w, h, x, y - 1, Outline);
                    Set(image, w, h, x, y, Grain);
                    Set(image, w, h, x, y + 1, Lit);
                    Set(image, w, h, x, y + 2, Outline);
                }
                else
                {
                    Set(image, w, h, x - 1, y, Outline);
                    Set(image, w, h, x, y, Lit);
                    Set(image, w, h, x + 1, y, Shade);
                    Set(image, w, h, x + 2, y, Outline);
                }
            }
        }

        /// <summary>An upright standing at a column between two heights, its top sawn.</summary>
        private static void Upright(Color32[] image, int w, int h, int x, int from, int to)
        {
            for (int y = from; y <= to; y++)
            {
                bool edge = y == from || y == to;
                // The foot and top rows draw only the middle three pixels, rounding the corners
                // off.
                Set(image, w, h, x - 2, y, edge ? default : Outline);
                Set(image, w, h, x - 1, y, edge ? Outline : y == to - 1 ? Sawn : Lit);
                Set(image, w, h, x, y, edge ? Outline : y == to - 1 ? Sawn : Mid);
                Set(image, w, h, x + 1, y, edge ? Outline : Shade);
                Set(image, w, h, x + 2, y, edge ? default : Outline);
            }
        }

        private PostPiece Post(Vector2 at, int tall, int look)
        {
            var post = new PostPiece { at = at, tall = tall };
            // The post's picture is chosen by height, look and how much moss its spot gets.
            post.drawn = Piece("Post", at, Post(tall, look, MossOn(at, 2)));
            post.volume = Shape(post.drawn);
            post.volume.shape = HeightVolume.Shape.Barrel;
            post.volume.radius = 3f * Pixel;
            post.volume.depth = 0.6f;
            post.volume.baseHeight = 0f;
            post.volume.height = tall * Pixel;
            post.volume.MarkChanged();
            var piece = post.drawn.gameObject;
            // A small solid circle at the foot blocks walking; the taller trigger is what blows
            // strike.
            var collider = piece.AddComponent<CircleCollider2D>();
            collider.radius = 2.5f * Pixel;
            collider.offset = new Vector2(0f, 1.5f * Pixel);
            Stepped(piece);
            if (!Breaks) return post;
            var trigger = piece.AddComponent<BoxCollider2D>();
            trigger.isTrigger = true;
            trigger.size = new Vector2(6f, tall) * Pixel;
            trigger.offset = new Vector2(0f, tall * 0.5f * Pixel);
            var breakable = piece.AddComponent<Breakable>();
            breakable.health = postHealth;
            breakable.ground = at;
            breakable.tall = tall * Pixel;
            // Each blow shakes the post.
            breakable.Struck += (hit, damage, way) => Shake(post, damage, way, 1f, 1f);
            // When a chop goes through, Felled deals with the stump and the rails.
            WoodChunk.Stand(post.drawn, post.volume, breakable).Snapped += (stump, _, _) => Felled(post, stump);
            return post;
        }

        /// <summary>
        /// A post chopped through: a low stump stops blocking, and the rails it held that are not below
        /// the cut come down.
        /// </summary>
        private void Felled(PostPiece post, WoodChunk stump)
        {
            // A post already cleared away is ignored.
            if (post.drawn == null) return;
            post.broken = true;
            var piece = post.drawn.gameObject;
            // The stump stands upright again whatever its shake.
            piece.transform.rotation = Quaternion.identity;
            // A stump under 10 pixels loses its solid colliders and no longer blocks; triggers
            // stay.
            if (stump == null || stump.Height < 10f * Pixel)
                foreach (var part in piece.GetComponents<Collider2D>()) if (!part.isTrigger) Kill(part);
            float cut = stump != null ? stump.Height : 0f;
            foreach (var rail in _rails)
            {
                if (rail.piece == null) continue;
                if (rail.from != post && rail.to != post) continue;
                // Rails more than 2 pixels under the cut stay up. With a cut at 8 pixels, a rail
                // at 6 comes down, since 6 is not under 6, while a rail at 4 stays.
                if (Mathf.Min(rail.from.tall, rail.to.tall) * rail.share * Pixel < cut - 2f * Pixel) continue;
                // Only the end at this post falls; its other end stays where it is.
                if (rail.from == post) rail.downFrom = true;
                else rail.downTo = true;
                rail.falling = true;
                _anyFalling = true;
            }
        }

        private static bool Straight(Vector2 a, Vector2 b, Vector2 c)
        {
            var along = c - a;
            float length = along.magnitude;
            if (length < 0.01f) return false;
            // The cross product over the length is how far b lies off the line from a to c; under
            // 1.5 pixels counts as straight.
            return Mathf.Abs((b.x - a.x) * along.y - (b.y - a.y) * along.x) / length < 0.046875f;
        }

        /// <summary>
        /// A rail between two posts, still or falling - a falling one is drawn again every frame it falls.
        /// </summary>
        private void Rail(RailPiece rail)
        {
            // The old picture goes first; a falling rail is redrawn every frame.
            if (rail.piece != null)
            {
                _pieces.Remove(rail.piece);
                Kill(rail.piece);
                rail.piece = null;
            }
            var from = rail.from;
            var to = rail.to;
            bool downFrom = rail.downFrom;
            bool downTo = rail.downTo;
            int overFrom = rail.overFrom;
            int overTo = rail.overTo;
            // Drawn left to right, so the picture is always built with dx zero or more; the end
            // flags and overhangs swap with the posts.
            if (from.at.x > to.at.x)
            {
                var was = to;
                to = from;
                from = was;
                (downFrom, downTo) = (downTo, downFrom);
                (overFrom, overTo) = (overTo, overFrom);
            }
            int up = Mathf.RoundToInt(Mathf.Min(rail.from.tall, rail.to.tall) * rail.share);
            var along = (to.at - from.at).normalized;
            // a rail lying on the ground at both ends
            bool still = downFrom && downTo && !rail.falling;
            // The first draw starts each end at its resting height: 1 for one on the ground, up
            // for one held.
            if (rail.heightFrom < 0f)
            {
                rail.heightFrom = rail.downFrom ? 1f : up;
                rail.heightTo = rail.downTo ? 1f : up;
            }
            bool swapped = from != rail.from;
            // A falling rail draws at its live heights, swapped when its posts were swapped so
            // each height stays with its own end.
            float heightFrom = rail.falling ? (swapped ? rail.heightTo : rail.heightFrom) : downFrom ? 1f : up;
            float heightTo = rail.falling ? (swapped ? rail.heightFrom : rail.heightTo) : downTo ? 1f : up;
            // Each end reaches past its post by the overhang and stands at its height rounded to a
            // whole pixel.
            var atFrom = from.at - along * (overFrom * Pixel) + Vector2.up * (Mathf.Round(heightFrom) * Pixel);
            var atTo = to.at + along * (overTo * Pixel) + Vector2.up * (Mathf.Round(heightTo) * Pixel);
            int long_ = Mathf.RoundToInt((atTo.x - atFrom.x) / Pixel);
            int high = Mathf.RoundToInt((atTo.y - atFrom.y) / Pixel);
            var bar = Bar(long_, high, rail.look, out Vector2Int start);
            // placed on the ground between the posts, its picture pinned so its left end falls where it should
            var ground = (from.at + to.at) * 0.5f + Vector2.up * 0.012f;
            // The picture's start point is pinned to the left end; Placed turns that into a pivot
            // at the middle ground point.
            var bottom = Snap(atFrom) - (Vector2)start * Pixel;
            var drawn = Piece("Rail", ground, Placed(bar, (ground - bottom) / Pixel));
            var piece = drawn.gameObject;
            rail.piece = piece;
            // A falling rail gets no colliders or volume until it lands.
            if (rail.falling) return;
            if (still)
            {
                // a rail on the ground is a loose, heavily damped body that can be pushed about
                var hold = piece.AddComponent<Rigidbody2D>();
                hold.gravityScale = 0f;
                hold.linearDamping = 7f;
                hold.angularDamping = 7f;
                hold.mass = 0.8f;
                // A body 2 pixels either side of the line between the posts, pushed about but soon
                // stopped by the damping.
                var leanBack = new Vector2(-along.y, along.x) * 0.0625f;
                var aheadAt = from.at - ground;
                var behindAt = to.at - ground;
                var solid = piece.AddComponent<PolygonCollider2D>();
                solid.pathCount = 1;
                solid.SetPath(0, new[] { aheadAt - leanBack, behindAt - leanBack, behindAt + leanBack, aheadAt + leanBack });
                Stepped(piece);
                piece.AddComponent<LooseWood>().Settle();
                return;
            }
            else
            {
                // the volume and the collider run from post to post
                var behind = new Vector2(-along.y, along.x) * 0.046875f;
                var aheadAt = from.at - ground;
                var behindAt = to.at - ground;
                var shape = Shape(drawn);
                shape.shape = HeightVolume.Shape.Polygon;
                shape.points = new List<Vector2> { aheadAt - behind, behindAt - behind, behindAt + behind, aheadAt + behind };
                // A rail with one end down rises from the ground; a whole one floats from 2 pixels
                // under its height to 3 over.
                shape.baseHeight = downFrom || downTo ? 0f : (up - 2) * Pixel;
                shape.height = still ? 3f * Pixel : (up + 3) * Pixel;
                shape.MarkChanged();
                var collider = piece.AddComponent<EdgeCollider2D>();
                collider.points = new[] { aheadAt, behindAt };
                collider.edgeRadius = 0.046875f;
                Stepped(piece);
            }
            if (!Breaks) return;
            var atLeft = atFrom - ground;
            var atRight = atTo - ground;
            var rise = Vector2.up * (3f * Pixel);
            var trigger = piece.AddComponent<PolygonCollider2D>();
            trigger.isTrigger = true;
            trigger.pathCount = 1;
            // The trigger follows the drawn rail, 3 pixels either side of it.
            trigger.SetPath(0, new[] { atLeft - rise, atRight - rise, atRight + rise, atLeft + rise });
            var breakable = piece.AddComponent<Breakable>();
            breakable.health = railHealth;
            breakable.ground = ground;
            breakable.tall = (up + 3) * Pixel;
            // A broken rail drops both ends and falls; Move opens its bays once it lands.
            breakable.Broke += (_, way) =>
            {
                Chips(ground, up * Pixel, way, 5);
                rail.downFrom = rail.downTo = true;
                rail.falling = true;
                _anyFalling = true;
            };
        }

        private static void Chips(Vector2 ground, float height, Vector2 way, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var throwing = way * Random.Range(0.6f, 2f) + Random.insideUnitCircle * 0.8f;
                // Half the chips are Lit, a quarter Sawn, a quarter Shade.
                Color piece = Random.value < 0.5f ? Lit : Random.value < 0.5f ? Sawn : Shade;
                Debris.Throw(ground, height * Random.Range(0.5f, 1.1f), new Vector3(throwing.x, throwing.y, Random.Range(1f, 2.6f)), piece, Random.Range(1, 3));
            }
        }

        /// <summary>A torn piece flying off over the ground.</summary>
        private void Thrown(Sprite sprite, Vector2 middle, float groundY, Vector2 way)
        {
            var made = new GameObject("Fence Fallen") { hideFlags = HideFlags.DontSave };
            made.transform.SetParent(transform, false);
            made.transform.position = new Vector3(middle.x, middle.y, 0f);
            var rect = sprite.rect;
            // A new sprite over the same texture with a centre pivot, so the piece spins about its
            // middle.
            var thrown = Sprite.Create(sprite.texture, rect, new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            thrown.hideFlags = HideFlags.DontSave;
            Placements.Add(thrown);
            var drawn = made.AddComponent<SpriteRenderer>();
            drawn.sprite = thrown;
            drawn.sortingLayerName = "Default";
            var body = made.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.linearDamping = 7f;
            body.angularDamping = 7f;
            // Mass grows with the sprite's area in world units, four per square unit, at least
            // 0.4.
            body.mass = Mathf.Max(0.4f, rect.width * rect.height / (sprite.pixelsPerUnit * sprite.pixelsPerUnit) * 4f);
            var shape = made.AddComponent<CapsuleCollider2D>();
            shape.direction = CapsuleDirection2D.Vertical;
            shape.size = new Vector2(rect.width * 0.8f, rect.height) / sprite.pixelsPerUnit;
            Stepped(made);
            FlyingPart.Toss(made.transform, groundY, way * Random.Range(1.6f, 3f), Core.Enums.HitMaterial.Wood);
            made.AddComponent<LooseWood>();
            _pieces.Add(made);
        }

        /// <summary>A shared picture placed with its own pivot, in pixels.</summary>
        private Sprite Placed(Sprite bar, Vector2 pivotPixels)
        {
            var rect = bar.rect;
            // The pivot is given in pixels and turned into a share of the rect.
            var sprite = Sprite.Create(bar.texture, rect, new Vector2(pivotPixels.x / rect.width, pivotPixels.y / rect.height), 32f,
                0, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontSave;
            Placements.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// A stockade: logs cut from the palisade art stood side by side along the run, with a gateway
        /// at each opening and a log filling the gap before it where there is room.
        /// </summary>
        private IEnumerator Palisade(int s, float length, System.Random roll)
        {
            // Without the sheet or any logs to cut from it, the run gets no palisade.
            if (palisadeSheet == null || FenceArt.PalisadeLogs.Length == 0) yield break;
            Openings(s, length);
            int gateway = 0;
            // down is where the last log stood, or the minimum float before the first.
            float along = 0f, down = float.MinValue;
            while (along <= length)
            {
                float share = along / length;
                var at = Snap((Vector2)(Vector3)_spline.EvaluatePosition(s, share));
                var tangent = (Vector2)((Vector3)_spline.EvaluateTangent(s, share)).normalized;
                int which = roll.Next(0, FenceArt.PalisadeLogs.Length);
                var log = FenceArt.PalisadeLogs[which];
                int sunk = roll.Next(0, sink + 1);
                // The step narrows from the log's width less 2 pixels toward 8 pixels as the run
                // turns upright, so a run going up the screen packs its logs closer.
                float step = Mathf.Lerp(log.width - 2, 8f, Mathf.Abs(tangent.y)) * Pixel;
                // The point where the next opening starts, less half a log; float.MaxValue once
                // every opening is used.
                float hanging = gateway < _openings.Count ? _openings[gateway].from - log.width * 0.5f * Pixel : float.MaxValue;
                // Within half a step of the opening the gateway is built in place of the log.
                if (along > hanging - step * 0.5f)
                {
                    var (from, to, gate) = _openings[gateway++];
                    // An opening that ends behind the current point is used up without a gateway.
                    if (to > along)
                    {
                        float room = down > float.MinValue ? hanging - down : step;
                        // If the gap since the last log is more than 1.1 steps, one log goes
                        // halfway into it.
                        if (room > step * 1.1f)
                        {
                            room *= 0.5f;
                            var filled = Snap((Vector2)(Vector3)_spline.EvaluatePosition(s, Mathf.Clamp01((down + room) / length)));
                            Stake(filled, which, sunk, room, roll.NextDouble() < 0.5);
                            yield return null;
                        }
                        var open = Gateway(s, length, from, to, gate, roll, Mathf.Max(room, 0.1875f), step);
                        while (open.MoveNext()) yield return null;
                        // Logs start again half a log past the opening's end.
                        down = to + log.width * 0.5f * Pixel;
                        along = down + step;
                    }
                }
                else
                {
                    // missing leaves a gap in the wall, but the walk still moves on by a step.
                    if (roll.NextDouble() >= missing)
                    {
                        Stake(at, which, sunk, step, roll.NextDouble() < 0.5);
                        yield return null;
                    }
                    down = along;
                    along += step;
                }
            }
        }

        /// <summary>
        /// A log set butt-down where it stands, sawn where a cut lies over it, aged, and breakable unless
        /// it is a gate post or the palisade is not.
        /// </summary>
        private void Stake(Vector2 at, int which, int sunk, float step, bool flipped, bool gatePost = false)
        {
            var log = FenceArt.PalisadeLogs[which];
            // Gate posts are never sawn.
            var reaching = gatePost ? null : CutAt(at);
            // The cut's range in pixels; a cut reaching within 4 pixels of the log's top severs
            // it.
            int from = reaching != null ? Mathf.RoundToInt(reaching.from * 32f) : 0;
            int to = reaching != null ? Mathf.RoundToInt(reaching.to * 32f) : 0;
            bool severed = reaching != null && to >= log.height - sunk - 4;
            var drawn = Piece("Log", at, reaching != null ? SawnLog(which, sunk, from, to) : Log(which, sunk));
            drawn.flipX = flipped;
            var volume = Shape(drawn);
            volume.shape = HeightVolume.Shape.Barrel;
            volume.radius = Mathf.Min(log.width * 0.5f * Pixel, step * 0.5f + Pixel);
            volume.depth = 0.6f;
            volume.baseHeight = 0f;
            // A severed log stands only as high as the cut's foot.
            volume.height = (severed ? from : log.height - sunk - 4) * Pixel;
            volume.MarkChanged();
            SeeThrough.Add(drawn, volume.height);
            Aged(drawn, volume, at, log.width, flipped);
            var collider = drawn.gameObject.AddComponent<CapsuleCollider2D>();
            collider.direction = CapsuleDirection2D.Horizontal;
            collider.size = new Vector2(log.width * Pixel, log.width * 0.55f * Pixel);
            collider.offset = new Vector2(0f, 3f * Pixel);
            // A per-position generator, so a log's ruin is the same on every build and does not
            // take rolls from the build's generator.
            var random = new System.Random(seed * 7919 + Mathf.RoundToInt(at.x * 32f) * 31 + Mathf.RoundToInt(at.y * 32f) * 131);
            // Chance of ruin is 1.3 times ruin; stripped ones are a share of those.
            bool chewed = !gatePost && ruin > 0f && random.NextDouble() < ruin * 1.3;
            bool stripped = chewed && random.NextDouble() < ruin * 0.55;
            // A log that cannot break and is not ruined just stands and blocks.
            if ((!Breaks || !breakablePalisade) && !chewed) { _standing.Add(at); return; }
            int taller = log.height - sunk;
            var trigger = drawn.gameObject.AddComponent<BoxCollider2D>();
            trigger.isTrigger = true;
            trigger.size = new Vector2(log.width, taller) * Pixel;
            trigger.offset = new Vector2(0f, taller * 0.5f * Pixel);
            var breakable = drawn.gameObject.AddComponent<Breakable>();
            breakable.health = logHealth;
            breakable.ground = at;
            breakable.tall = taller * Pixel;
            var stands = new PostPiece { at = at, drawn = drawn, volume = volume };
            // A log shakes only a fortieth as much as a post.
            breakable.Struck += (hit, damage, way) => Shake(stands, damage, way, 1f, 0.025f);
            var part = WoodChunk.Stand(drawn, volume, breakable);
            part.toughness = 12f;
            bool low = false;
            // A stump 0.5 or taller still blocks; a lower one opens the wall and loses its solid
            // colliders.
            part.Snapped += (stump, _, _) =>
            {
                stands.broken = true;
                drawn.transform.rotation = Quaternion.identity;
                if (stump != null && stump.Height >= 0.5f) return; // a tall stump still stands in the way
                low = true;
                Fell(at);
                foreach (var solid in drawn.GetComponents<Collider2D>()) if (!solid.isTrigger) Kill(solid);
            };
            // low is read after this, so a log Ruin leaves as a low stump is not listed as
            // standing.
            if (chewed) part.Ruin(random, ruin, stripped);
            // A ruined log shows its damage, but the Breakable is turned off so it can be hacked
            // no further when breaking is off.
            if (!Breaks || !breakablePalisade) breakable.enabled = false;
            if (!low) _standing.Add(at);
        }

        /// <summary>The cut lying over this point, if any.</summary>
        private static FenceCut CutAt(Vector2 at)
        {
            // The first active cut whose width spans the point, with at least 0.3 of play up and
            // down.
            foreach (var cut in FenceCut.All)
                if (cut != null && cut.isActiveAndEnabled && Mathf.Abs(at.x - cut.transform.position.x) <= cut.width * 0.5f + Pixel
                    && Mathf.Abs(at.y - cut.transform.position.y) <= Mathf.Max(0.3f, cut.width * 0.5f))
                    return cut;
            return null;
        }

        /// <summary>
        /// A log with a stretch sawn out of it: the end grain shown on the stump's top, and the piece
        /// above rounded off where it was cut.
        /// </summary>
        private Sprite SawnLog(int which, int sunk, int from, int to)
        {
            if (SawnLogs.TryGetValue((palisadeSheet, which, sunk, from, to), out var hit) && hit != null) return Use(hit);
            // Starts from the log's own pixels.
            var image = WoodChunk.Read(Log(which, sunk), out int width, out int high);
            // The rows from the cut's foot to its top, counted up from the pivot row at 4 + sunk,
            // are cleared.
            int off = 4 + sunk, f = Mathf.Clamp(off + from, 1, high), t = Mathf.Clamp(off + to, f, high);
            for (int y = f; y < t; y++)
                for (int x = 0; x < width; x++) image[y * width + x] = default;
            // The row just under the cut is the stump's top; a and b are its leftmost and
            // rightmost solid pixels.
            int a = -1, b = -1, row = f - 1;
            for (int x = 0; x < width; x++)
                if (image[row * width + x].a != 0) { if (a < 0) a = x; b = x; }
            if (a >= 0 && b > a)
            {
                // An ellipse as wide as the stump, at least 2 pixels deep, painted as the end
                // grain.
                float centre = (a + b) * 0.5f, rad = (b - a + 1) * 0.5f, depth = Mathf.Max(2f, Mathf.Round(rad * 0.5f));
                for (int y = Mathf.FloorToInt(row - depth); y <= Mathf.CeilToInt(row + depth); y++)
                {
                    if (y < 0 || y >= high || (y >= f && y >= t)) continue;
                    for (int x = a; x <= b; x++)
                    {
                        float ex = (x + 0.5f - centre) / rad, wy = (y + 0.5f - row - 0.5f) / depth;
                        float reach = Mathf.Sqrt(ex * ex + wy * wy);
                        // Nothing is painted above the stump into rows that belong to the piece
                        // above.
                        if (reach > 1f || y > row && y >= t) continue;
                        // The rim is bark or outline, the centre heartwood, one ring in between,
                        // and the lit side toward the upper right.
                        var lit = reach > 0.8f ? wy > 0f ? Outline : Bark
                            : reach < 0.2f ? EndHeart
                            : reach > 0.5f && reach < 0.62f ? EndRing
                            : ex + wy > 0.1f ? EndLit : EndGrain;
                        image[y * width + x] = lit;
                    }
                }
            }
            // The piece above the cut has its foot rounded off by an arch up to half its width
            // deep.
            if (t < high)
            {
                int c = -1, d = -1;
                for (int x = 0; x < width; x++)
                    if (image[t * width + x].a != 0) { if (c < 0) c = x; d = x; }
                if (c >= 0 && d > c)
                {
                    float middle = (c + d) * 0.5f, rad = (d - c + 1) * 0.5f;
                    float arch = Mathf.Max(2f, Mathf.Round(rad * 0.5f));
                    for (int x = c; x <= d; x++)
                    {
                        float ex = (x + 0.5f - middle) / rad, reach = Mathf.Sqrt(Mathf.Max(0f, 1f - ex * ex));
                        int gone = t + Mathf.RoundToInt(arch - arch * reach);
                        for (int y = t; y < Mathf.Min(high, gone); y++) image[y * width + x] = default;
                        // The pixel just above the arch is shaded as the cut edge.
                        if (gone < high && image[gone * width + x].a > 0) image[gone * width + x] = Shade;
                    }
                }
            }
            // Pivot at the same ground row as the whole log.
            hit = Made(image, width, high, new Vector2(0.5f, (float)off / high), "Fence Sawn Log");
            SawnLogs[(palisadeSheet, which, sunk, from, to)] = hit;
            return Use(hit);
        }

        /// <summary>
        /// A gateway in a palisade: a gate post on either side, a bar across that blocks while the gate
        /// is barred, the lever that bars it, two door leaves and the beam over them.
        /// </summary>
        private IEnumerator Gateway(int s, float length, float from, float to, FenceGate gate, System.Random roll, float roomBefore, float roomAfter)
        {
            var a = Snap((Vector2)(Vector3)_spline.EvaluatePosition(s, from / length));
            var b = Snap((Vector2)(Vector3)_spline.EvaluatePosition(s, to / length));
            var along = (b - a).normalized;
            var stood = new Vector2[2];
            for (int side = 0; side < 2; side++)
            {
                int which = roll.Next(0, FenceArt.PalisadeLogs.Length);
                var log = FenceArt.PalisadeLogs[which];
                float half = Mathf.Lerp(log.width * 0.5f, 4f, Mathf.Abs(along.y)) * Pixel;
                // Each gate post stands half a log outside the opening, less where the run turns
                // upright.
                stood[side] = side == 0 ? a - along * half : b + along * half;
                Stake(stood[side], which, 0, side == 0 ? roomBefore : roomAfter, roll.NextDouble() < 0.5, true);
                yield return null;
            }
            var bar = new GameObject("Fence Gate Bar") { hideFlags = HideFlags.DontSave };
            bar.transform.SetParent(transform, false);
            // The bar runs from post to post; its edge collider and NavBlock exist only while it
            // is active.
            bar.transform.position = a;
            _pieces.Add(bar);
            var chord = bar.AddComponent<EdgeCollider2D>();
            chord.points = new[] { Vector2.zero, b - a };
            chord.edgeRadius = 3f * Pixel;
            var wall = Block(a, b, 0.5f);
            if (wall != null) wall.transform.SetParent(bar.transform, true);
            // Active while barred; LateUpdate keeps it in step with the gate after this.
            bar.SetActive(gate.barred);

            yield return null;
            int tall = 66;
            // Each leaf covers half the opening, less half a pixel.
            float reach = (b - a).magnitude * 0.5f - 0.015625f;
            // About one plank every 7 pixels, at least 2.
            int planks = Mathf.Max(2, Mathf.RoundToInt(reach / Pixel / 7f));
            // 0 means the gate cannot break; the lever's strengths are then set so high they never
            // give.
            float health = breakable && breakablePalisade && GameModes.Allows(Feature.BreakGates) ? logHealth : 0f;

            var beamAlong = new Vector2(along.x, along.y / 0.6f).normalized;
            var across = new Vector2(-beamAlong.y, beamAlong.x);
            // barSide picks which face of the beam the lever sits on.
            var gateBar = GateBar.Make(transform, a, b, (int)gate.barSide == 0 ? across : -across, 0.6f, tall,
                () => gate != null && gate.barred, v => { if (gate != null) gate.barred = v; }, health > 0f ? logHealth * 8f : 1e9f,
                health > 0f ? logHealth * 15f : 1e9f, bar);
            _pieces.Add(gateBar.gameObject);
            // a leaf hangs from each side, folding back away from the opening
            for (int side = 0; side < 2; side++)
            {
                var wallAt = side == 0 ? a : b;
                var moving = side == 0 ? b - a : a - b;
                var door = new GameObject("Fence Gate Door") { hideFlags = HideFlags.DontSave };
                door.transform.SetParent(transform, false);
                _pieces.Add(door);
                // Each leaf folds back the opposite way to the one it opens along.
                float foldTo = (Mathf.Abs(moving.x) > 0.01f ? moving.x : moving.y) > 0 ? -1f : 1f;
                var swing = door.AddComponent<SwingingGate>();
                swing.barredBy = gateBar;
                swing.part = side;
                swing.Hang(wallAt, moving, reach, new int[0], tall, gate, health, planks, foldTo, 0.35f,
                    0.4f, DoorStyle.Banded);
                yield return null;
            }
            // Ready must come after both leaves are hung.
            gateBar.Ready(); // the door leaves exist now - the lever needs to move them too
            // The beam sits 2 pixels above the leaves, resting on the two gate posts.
            Lintel(a, b, along, tall + 2, stood[0].y, stood[1].y);
        }

        /// <summary>
        /// The beam across an opening's top, cut into slices: the ones over the gate posts sit on their
        /// logs, the ones between follow the line from post to post and carry one see-through volume.
        /// </summary>
        private void Lintel(Vector2 a, Vector2 b, Vector2 along, int up, float logA, float logB)
        {
            // Worked left to right, swapping the log heights and the direction with the ends.
            if (a.x > b.x) { (a, b) = (b, a); (logA, logB) = (logB, logA); along = -along; }
            // The beam reaches 9 pixels beyond each post, up pixels above the ground.
            var top = a - along * 0.28125f + Vector2.up * (up * Pixel);
            var underside = b + along * 0.28125f + Vector2.up * (up * Pixel);
            int dx = Mathf.RoundToInt((underside.x - top.x) / Pixel), dy = Mathf.RoundToInt((underside.y - top.y) / Pixel);
            var bar = Beam(dx, dy, out Vector2Int start);
            int w = (int)bar.rect.width, h = (int)bar.rect.height;
            bool withX = dx >= Mathf.Abs(dy);
            var pivot = Snap(top) - (Vector2)start * Pixel;
            // o and e are where the two posts fall inside the beam picture, along x or along y as
            // the beam lies.
            int o = Mathf.RoundToInt(withX ? (a.x - pivot.x) / Pixel : (a.y - pivot.y) / Pixel + up), e = Mathf.RoundToInt(withX ? (b.x - pivot.x) / Pixel : (b.y - pivot.y) / Pixel + up);
            int span = withX ? w : h;
            int from = Mathf.Clamp(Mathf.Min(o, e), 0, span), to = Mathf.Clamp(Mathf.Max(o, e), from, span);
            bool rising = o <= e;
            var parts = new List<SpriteRenderer>();
            var standing = new Vector2((a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f);
            const int sawLength = 6;
            // Six-pixel slices between the posts; everything before the first post is one slice,
            // and everything past the second is one more.
            for (int fromPx = 0; fromPx < span; fromPx += sawLength)
            {
                int toPx = fromPx < from ? from : fromPx < to ? Mathf.Min(to, fromPx + sawLength) : span;
                Vector2 sample;
                if (fromPx < from || fromPx >= to)
                {
                    // The end slices sort as if standing on their logs, just in front of them.
                    bool before = (fromPx < from) == rising;
                    sample = new Vector2(before ? a.x : b.x, (before ? logA : logB) + 0.006f);
                }
                else
                {
                    // A slice between the posts sorts at the point of the run under its middle,
                    // pulled slightly forward.
                    float sampleAlong = (fromPx + toPx) * 0.5f;
                    float share = Mathf.Clamp01(withX ? Mathf.InverseLerp(a.x, b.x, pivot.x + sampleAlong * Pixel)
                        : Mathf.InverseLerp(a.y, b.y, pivot.y + (sampleAlong - up) * Pixel));
                    sample = Vector2.Lerp(a, b, share) - Vector2.up * 0.02f;
                }
                var rect = withX ? new Rect(fromPx, 0, toPx - fromPx, h) : new Rect(0, fromPx, w, toPx - fromPx);
                var at = (sample - pivot) / Pixel;
                // The pivot is set so the slice lands where it belongs in the whole beam.
                var sprite = Sprite.Create(bar.texture, rect, new Vector2((at.x - rect.min.x) / rect.width, (at.y - rect.min.y) / rect.height), 32f,
                    0, SpriteMeshType.FullRect);
                sprite.hideFlags = HideFlags.DontSave;
                Placements.Add(sprite);
                var drawn = Piece("Gate Beam", sample, sprite);
                drawn.maskInteraction = SpriteMaskInteraction.VisibleOutsideMask;
                if (fromPx >= from && fromPx < to) // only the slices between the logs carry the volume
                {
                    if (parts.Count == 0) standing = sample;
                    parts.Add(drawn);
                }
            }
            // With no slice between the posts, no volume is made.
            if (parts.Count == 0) return;
            var shade = Shape(parts[0]);
            var long_ = new Vector2(-along.y, along.x) * 3f * Pixel;
            // The volume runs post to post, 2 pixels in at each end and 3 pixels either side.
            Vector2 before_ = a - standing + along * 2f * Pixel, after_ = b - standing - along * 2f * Pixel;
            shade.shape = HeightVolume.Shape.Polygon;
            shade.points = new List<Vector2> { before_ - long_, after_ - long_, after_ + long_, before_ + long_ };
            shade.baseHeight = up * Pixel;
            shade.height = (up + 7) * Pixel; // the beam's own top
            for (int i = 1; i < parts.Count; i++) shade.sprites.Add(parts[i]);
            shade.MarkChanged();
            foreach (var part in parts) SeeThrough.Add(part, shade.height);
        }

        internal static uint Hash(uint n)
        {
            // Shifts and multiplies mix every input bit into every output bit, so nearby positions
            // get unrelated values.
            n ^= n >> 16;
            n *= 0x7feb352du;
            n ^= n >> 15;
            n *= 0x846ca68bu;
            n ^= n >> 16;
            return n;
        }

        /// <summary>
        /// A door or leaf in use is held; one nothing holds waits in a list, and the oldest are let go
        /// once the waiting ones take too much memory.
        /// </summary>
        internal static void Hold(DoorCut cut)
        {
            // Only in play; the first holder takes the cut off the waiting list.
            if (cut == null || !Application.isPlaying) return;
            if (cut.holders++ == 0) Unlisted(cut);
        }

        internal static void Release(DoorCut cut)
        {
            // A cut still held, pinned or already waiting stays as it is.
            if (cut == null || !Application.isPlaying || cut.holders <= 0) return;
            if (--cut.holders > 0 || cut.pinned || cut.unheld != null) return;
            // Worn doors belong to one user and go as soon as it lets go.
            if (cut.own)
            {
                Discard(cut);
                return;
            }
            cut.unheld = Unheld.AddLast(cut);
            // The list is cleared from its oldest end until the waiting bytes are back under the
            // ceiling.
            _unheldBytes += cut.bytes;
            while (_unheldBytes > MostUnheld && Unheld.First != null) Discard(Unheld.First.Value);
        }

        private static DoorCut Pin(DoorCut cut)
        {
            cut.pinned = true;
            Unlisted(cut);
            return cut;
        }

        private static void Unlisted(DoorCut cut)
        {
            if (cut.unheld == null) return;
            Unheld.Remove(cut.unheld);
            cut.unheld = null;
            _unheldBytes -= cut.bytes;
        }

        private static void Discard(DoorCut cut)
        {
            Unlisted(cut);
            // A cut that was taken back or pinned is only taken off the list.
            if (cut.holders > 0 || cut.pinned) return;
            bool shared = false;
            if (cut.isLeaf)
            {
                // A leaf's cache entry goes only if it is this cut; another cut listed with the
                // same picture marks the picture shared, so it is kept.
                if (LeafCuts.TryGetValue(cut.leaf, out var listed))
                {
                    if (listed == cut) LeafCuts.Remove(cut.leaf);
                    else shared = listed.whole == cut.whole;
                }
                var key = (cut.leaf.Item1, cut.leaf.Item2, cut.leaf.Item3, 0);
                // The whole leaf picture leaves Leaves only if that entry is this cut's picture.
                if (!shared && Leaves.TryGetValue(key, out var leaf) && leaf == cut.whole) Leaves.Remove(key);
            }
            else if (Doors.TryGetValue(cut.door, out var door) && door == cut) Doors.Remove(cut.door);
            // Strips are always this cut's own.
            foreach (var strip in cut.strips) Kill(strip);
            if (shared || cut.whole == null) return;
            var texture = cut.whole.texture;
            Kill(cut.whole);
            // The texture goes only if made here.
            if (texture != null && (texture.hideFlags & HideFlags.DontSave) != 0) Kill(texture);
        }

        public static DoorCut Door(int dx, int dy, int tall, int planks, int ox, int oy, DoorStyle style = DoorStyle.Banded, Arch arch = default)
            => Door(dx, dy, tall, planks, ox, oy, style, arch, null, 0, null);

        public static DoorCut WornDoor(int dx, int dy, int tall, int planks, int ox, int oy, DoorStyle style, Arch arch, Color32[] worn, int wornW, DoorCut was = null)
            => Door(dx, dy, tall, planks, ox, oy, style, arch, worn, wornW, was);

        public static Color32[] DoorFace(int columns, int tall, int planks, DoorStyle style, Arch arch)
        {
            // A flat face at least 3 columns wide, drawn straight up from the bottom left.
            columns = Mathf.Max(3, columns);
            var face = new Color32[columns * tall];
            Face(face, columns, tall, columns, 0, 0, 0, tall, planks, 0, style, arch);
            return face;
        }

        private static DoorCut Door(int dx, int dy, int tall, int planks, int ox, int oy, DoorStyle style, Arch arch, Color32[] worn, int wornW, DoorCut was = null)
        {
            // Key packing: style and planks share one number, and the thickness offsets are biased
            // by 32 so negatives pack.
            var key = (dx, dy, tall * 64 + planks + (int)style * 1000000, (ox + 32) * 64 + oy + 32, arch.Key);
            // Worn doors never come from the cache; a cached cut whose first strip was destroyed
            // is made again.
            if (worn == null && Doors.TryGetValue(key, out var hit) && hit.strips[0] != null) return hit;
            int span = Mathf.Abs(dx), columns = Mathf.Max(1, span);
            // a door this narrow is drawn as one piece
            bool small = span < 3;
            // Room for the hinge and the thickness offsets on each side.
            int before = 2 + Mathf.Max(0, -ox), after = 2 + Mathf.Max(0, ox);
            int wide = columns + before + after, high = tall + Mathf.Abs(dy) + 2 + Mathf.Abs(oy);
            var whole = new Color32[wide * high];
            int hingeX = dx >= 0 ? before : wide - after;
            int hingeY = Mathf.Max(0, -oy) + (dy >= 0 ? 0 : -dy);
            int curve = Mathf.Max(Mathf.Abs(ox), Mathf.Abs(oy));
            // The back is drawn first and the face last, stepping the offset across the layers, so
            // the door shows its thickness.
            for (int layer = curve; layer >= 0; layer--)
            {
                float share = curve > 0 ? (float)(oy < 0 ? curve - layer : layer) / curve : 0f;
                Face(whole, wide, high, dx, dy, hingeX + Mathf.RoundToInt(ox * share), hingeY + Mathf.RoundToInt(oy * share), tall, planks,
                    layer == 0 ? 0 : layer == curve ? 2 : 1, style, arch, worn, wornW);
            }
            // A worn door whose previous picture has the same key and size is painted over in
            // place and keeps its strips.
            var texture = worn != null && was != null && was.own && was.door == key && was.whole != null ? was.whole.texture : null;
            if (texture != null && texture.isReadable && texture.width == wide && texture.height == high)
            {
                texture.SetPixels32(whole);
                texture.Apply(false);
                return was;
            }
            var door = Strips(MadeCut(whole, wide, high, Vector2.zero, "Fence Gate Door", worn != null), hingeX, hingeY, dx >= 0 ? hingeX : hingeX - columns,
                columns, dx, dy, small ? 1 : Mathf.Min(planks, columns), dy > 0 ? 0.012f : -0.012f, false);
            door.door = key;
            // Worn doors belong to their caller; other doors are cached.
            if (worn != null) door.own = true; else Doors[key] = door;
            return door;
        }

        private static Color32 Leafed(DoorStyle style, int k, int rows, int c, int columns, float t, int band, bool strapped, bool seam, Color32 wood)
        {
            switch (style)
            {
                case DoorStyle.Iron:
                    // Iron plates: dark band lines, lit rivets every 4 columns along the bands, a
                    // lit edge at the hinge.
                    if (band == 1) return IronDark;
                    if ((band == 0 || band == 2 || k == 2 || k == rows - 3) && c % 4 == 1) return IronLit;
                    return t < .12f ? IronLit : Iron;
                case DoorStyle.Grate:
                    // A grate: bars every 3 columns and cross rails every 4 rows, the rest
                    // see-through.
                    return c % 3 == 1 ? Iron : k % 4 == 1 ? IronDark : default;
                case DoorStyle.Planks:
                    return k == rows - 2 ? PlankTop : seam ? Seam : wood;
                case DoorStyle.Braced: // a plain plank with an iron brace across its middle
                    // The brace runs diagonally, so its row climbs with t across the door.
                    if (Mathf.Abs(k - t * (rows - 2)) < 1.5f) return Mathf.Abs(k - t * (rows - 2)) < 0.5f ? IronLit : Iron;
                    return k == rows - 2 ? PlankTop : seam ? Seam : wood;
                default:
                    // Banded and Studded: plank top, iron bands where strapped, studs every 6 rows
                    // and 4 columns for Studded.
                    if (k == rows - 2) return PlankTop;
                    if (strapped && band >= 0) return band == 0 ? IronDark : band == 2 && c % 5 == 2 ? IronLit : Iron;
                    if (style == DoorStyle.Studded && k % 6 == 3 && c % 4 == 2) return IronLit;
                    return seam ? Seam : wood;
            }
        }

        /// <summary>Cuts a door's picture into upright strips, each pivoted where it hangs from the hinge line.</summary>
        private static DoorCut Strips(Sprite whole, float hingeX, int hy, int first, int columns, int dx, int dy, int count, float bias, bool pinned)
        {
            int w = (int)whole.rect.width, h = (int)whole.rect.height;
            // One strip means a solid door; more are cut evenly across the columns.
            bool solid = count <= 1;
            count = Mathf.Max(1, count);
            var cut = new DoorCut { strips = new Sprite[count], at = new Vector2[count], whole = whole, bytes = w * h * 4 };
            for (int i = 0; i < count; i++)
            {
                int from = first + columns * i / count, to = first + columns * (i + 1) / count;
                // The first and last strips stretch to the picture's edges, so the margins go with
                // them.
                int left = i == 0 ? 0 : from, right = i == count - 1 ? w : to;
                float middle = (from + to) * 0.5f;
                // Each strip's pivot row follows the slope at its middle; a solid door pivots at
                // its lowest hinge row.
                float along = solid ? hy + Mathf.Min(0, dy) : hy + Mathf.Abs(middle - hingeX) / columns * dy;
                float added = bias;
                // Pinned leaves hold their hinge strip at the hinge row, sorted a little forward
                // of the rest.
                if (pinned && i == (dx >= 0 ? 0 : count - 1)) { along = Mathf.Min(along, hy); added = -0.11f; }
                var sprite = Sprite.Create(whole.texture, new Rect(left, 0, right - left, h), new Vector2((middle - left) / (right - left), (along + added / Pixel) / h),
                    32f, 0, SpriteMeshType.FullRect);
                sprite.hideFlags = HideFlags.DontSave;
                cut.strips[i] = sprite;
                // Where each strip sits relative to the hinge, in world units.
                cut.at[i] = new Vector2((middle - hingeX) * Pixel, (along - hy) * Pixel + added);
            }
            return cut;
        }

        /// <summary>Sprites for the bars a leaf carries, cached by the geometry they were made for.</summary>
        public static DoorCut LeafStrips(int dx, int dy, int[] bars, int tall)
        {
            int barKey = tall * 31 + bars.Length * 7 + (bars.Length > 0 ? bars[0] : 0);
            // A cached cut is reused while its strips live.
            if (LeafCuts.TryGetValue((dx, dy, barKey), out var hit) && hit.strips[0] != null) return hit;
            var whole = Leaf(dx, dy, bars, tall);
            int hingeX = dx >= 0 ? 4 : (int)whole.rect.width - 5;
            int hingeY = dy >= 0 ? 0 : -dy;
            int canFit = Mathf.Abs(dx) + 1;
            // About one strip every 5 pixels; a leaf under 3 pixels wide is one strip.
            hit = Strips(whole, hingeX + 0.5f, hingeY, Mathf.Min(hingeX, hingeX + dx), canFit, dx, dy,
                Mathf.Abs(dx) < 3 ? 1 : Mathf.Max(1, canFit / 5), -0.012f, true);
            hit.leaf = (dx, dy, barKey);
            hit.isLeaf = true;
            LeafCuts[(dx, dy, barKey)] = hit;
            return hit;
        }

        /// <summary>
        /// One layer of a door drawn into a picture: the face (0), its edge (1) or its back (2), planked,
        /// banded or iron, arched if it has an arch, and taken from a worn picture where one is given.
        /// </summary>
        private static void Face(Color32[] image, int w, int h, int dx, int dy, int hx, int hy, int tall, int planks, int which,
            DoorStyle style = DoorStyle.Banded, Arch arch = default, Color32[] worn = null, int wornW = 0)
        {
            bool iron = style == DoorStyle.Iron || style == DoorStyle.Grate;
            int span = Mathf.Abs(dx), columns = Mathf.Max(1, span);
            bool small = span < 3;
            // A narrow door draws its slope as part of its rows, since it has no columns to step.
            int rows = small ? tall + Mathf.Abs(dy) : tall;
            // Iron bands 3 rows thick at 20% and 70% of the height.
            int lowBand = Mathf.RoundToInt(tall * 0.2f), highBand = Mathf.RoundToInt(tall * 0.7f);
            int lastPlank = -1;
            int wornH = worn != null && wornW > 0 ? worn.Length / wornW : 0;
            for (int column = 0; column < columns; column++)
            {
                int x = dx >= 0 ? hx + column : hx - 1 - column;
                float t = (column + 0.5f) / columns;
                // Which plank the column falls in; a seam runs down the first column of each new
                // plank.
                int plank = Mathf.Min(planks - 1, (int)(t * planks));
                bool seam = !small && column > 0 && plank != lastPlank;
                lastPlank = plank;
                int foot = small ? hy + Mathf.Min(0, dy) : hy + Mathf.RoundToInt(t * dy);
                int top = rows;
                if (arch.radius > 0f && !small)
                {
                    float off = t * arch.length - arch.radius;
                    // An arched top rises from spring by the circle's height at this column,
                    // clamped to 3 and the full height.
                    top = Mathf.Clamp(Mathf.RoundToInt(arch.spring + Mathf.Sqrt(Mathf.Max(0f, arch.radius * arch.radius - off * off))), 3, rows);
                }
                bool side = column == 0 || column == columns - 1;
                bool strapped = !small && t > 0.06f && t < 0.9f;
                uint grain = Hash((uint)((int)(t * planks * 7f) * 7 + tall));
                // A hashed pick per plank band, so planks alternate in tone with an occasional
                // pale one.
                Color32 wood = grain % 5 == 0 ? PlankPale : (plank + (grain % 3 == 0 ? 1 : 0)) % 2 == 0 ? Plank : PlankDark;
                for (int y = 0; y < top; y++)
                {
                    bool crown = y == top - 1;
                    bool edge = y == 0 || crown || side;
                    int band = y >= lowBand && y < lowBand + 3 ? y - lowBand : y >= highBand && y < highBand + 3 ? y - highBand : -1;
                    Color32 colour;
                    if (wornH > 0)
                    {
                        // Worn pictures stretch to the door; a narrow one takes the most common
                        // row colour.
                        var was = small ? WornRow(worn, wornW, wornH, y * wornH / Mathf.Max(1, top))
                            : worn[Mathf.Min(wornH - 1, y) * wornW + Mathf.Min(wornW - 1, (int)(t * wornW))];
                        // Where the worn picture is empty the door has a hole.
                        if (was.a == 0) continue;
                        if (which == 0 && !small)
                        {
                            Set(image, w, h, x, foot + y, was);
                            continue;
                        }
                    }
                    // Back and edge layers use side colours and outline rims; the face uses
                    // Leafed.
                    if (which == 2) colour = edge ? (iron ? IronDark : Edge) : iron ? Iron : PlankSide;
                    else if (which == 1) colour = y == 0 || crown && side ? (iron ? IronDark : Edge) : crown ? (iron ? IronLit : PlankTop) : iron ? Iron : PlankSide;
                    else if (edge) colour = iron ? IronDark : Edge;
                    else colour = Leafed(style, y, top, column, columns, t, band, strapped, seam, wood);
                    Set(image, w, h, x, foot + y, Paler(colour));
                }
            }
        }

        /// <summary>The colour a worn picture's row has, or nothing where the row is almost empty.</summary>
        private static Color32 WornRow(Color32[] worn, int w, int h, int row)
        {
            row = Mathf.Clamp(row, 0, h - 1);
            int count = 0;
            Color32 found = default;
            for (int x = 0; x < w; x++)
            {
                if (worn[row * w + x].a == 0) continue;
                found = worn[row * w + x];
                count++;
            }
            // Rows with fewer than two pixels count as empty.
            return count < 2 ? default : found;
        }

        private static Color32 Paler(Color32 c)
        {
            // Iron and outline stay as they are; wood is brightened by DoorWood, capped at 255.
            if (c.a == 0 || c.Equals(Edge) || c.Equals(Iron) || c.Equals(IronLit) || c.Equals(IronDark)) return c;
            return new Color32((byte)Mathf.Min(255f, c.r * DoorWood), (byte)Mathf.Min(255f, c.g * DoorWood), (byte)Mathf.Min(255f, c.b * DoorWood), c.a);
        }

        /// <summary>The beam over a gateway between two points, cached by its run.</summary>
        private static Sprite Beam(int dx, int dy, out Vector2Int start)
        {
            dx = Mathf.Max(0, dx);
            // Bit 41 keeps beam keys apart from rail keys, which set bit 40, and from post keys.
            long key = 1L << 41 | (long)(dx & 4095) << 16 | (long)((dy + 2048) & 4095) << 4;
            bool wide = dx >= Mathf.Abs(dy);
            int w = wide ? dx + 1 : dx + BeamThick;
            int h = wide ? Mathf.Abs(dy) + BeamThick : Mathf.Abs(dy) + 1;
            // Where the run starts inside the picture; a steep beam lies 3 columns in.
            start = new Vector2Int(wide ? 0 : 3, dy >= 0 ? 0 : -dy);
            if (Drawn.TryGetValue(key, out var made) && made != null) return Use(made);
            var image = new Color32[w * h];
            int span = wide ? dx : Mathf.Abs(dy);
            for (int step = 0; step <= span; step++)
            {
                float share = span > 0 ? (float)step / span : 0f;
                bool end = step == 0 || step == span;
                for (int row = 0; row < BeamThick; row++)
                {
                    bool rim = row == 0 || row == BeamThick - 1;
                    // The ends draw only their inner rows as outline.
                    Color32 colour = !end ? BeamRows[row] : !rim ? Edge : default;
                    // Every third or so column gets a lighter row near the top.
                    if (!end && row == 5 && Hash((uint)(step * 13 + dx)) % 3 == 0) colour = PlankTop;
                    if (wide) Set(image, w, h, step, start.y + Mathf.RoundToInt(dy * share) + row, colour);
                    else Set(image, w, h, Mathf.RoundToInt(dx * share) + BeamThick - 1 - row, start.y + (dy >= 0 ? step : -step), colour);
                }
            }
            made = Made(image, w, h, Vector2.zero, "Fence Gate Beam");
            Drawn[key] = made;
            return Use(made);
        }

        /// <summary>One log cut from the palisade sheet, its foot set down by how far it is sunk.</summary>
        private Sprite Log(int which, int sunk)
        {
            if (Cut.TryGetValue((palisadeSheet, which * 64 + sunk), out var made) && made != null) return Use(made);
            var log = FenceArt.PalisadeLogs[which];
            // The sheet is cut at its own resolution relative to 1344 rows, and pixels per unit
            // are scaled alike so logs stay the same world size.
            float scale = palisadeSheet.height / 1344f;
            var rect = new Rect(log.x * scale, log.y * scale, log.width * scale, log.height * scale);
            // The pivot sits 4 + sunk pixels up the log, so a deeper sunk log stands lower.
            made = Sprite.Create(palisadeSheet, rect, new Vector2(0.5f, (4f + sunk) / log.height), 32f * scale, 0, SpriteMeshType.FullRect);
            made.hideFlags = HideFlags.DontSave;
            Cut[(palisadeSheet, which * 64 + sunk)] = made;
            return Use(made);
        }

        /// <summary>A post six pixels wide, sawn at the top, mossed up the foot if it has moss.</summary>
        internal static Sprite Post(int tall, int look, int moss = 0)
        {
            // Packs height, look and moss into one key; they sit below bit 40, so they cannot meet
            // a rail or beam key.
            long key = (uint)tall | (long)look << 8 | (long)moss << 16;
            if (Drawn.TryGetValue(key, out var made) && made != null) return Use(made);
            var image = new Color32[6 * tall];
            // Seeded from the key, so cached and new pictures match.
            var rng = new System.Random((int)key * 7919 + 3);
            for (int y = 0; y < tall; y++)
            {
                bool top = y == tall - 1, foot = y == 0, sawn = y == tall - 2;
                for (int x = 0; x < 6; x++)
                {
                    bool rim = x == 0 || x == 5;
                    Color32 colour;
                    // The top and foot rows draw only the middle, rounding the corners.
                    if (top || foot) colour = !rim ? Outline : default;
                    else if (rim) colour = Outline;
                    else if (x == 4) colour = Shade;
                    else if (sawn) colour = Sawn;
                    else if (x == 1) colour = y > tall * 0.45f ? (rng.NextDouble() < 0.12 ? Low : Lit) : (rng.NextDouble() < 0.12 ? Lit : Low);
                    else if (x == 2) colour = rng.NextDouble() < 0.3 ? Lit : rng.NextDouble() < 0.3 ? Dull : y > tall * 0.7f ? Bright : Mid;
                    else colour = rng.NextDouble() < 0.25 ? Lit : rng.NextDouble() < 0.2 ? Dull : Mid;
                    image[y * 6 + x] = colour;
                }
            }
            // Moss climbs 2 + 3 per level plus a little more, thinning as it rises and stopping 3
            // pixels under the top.
            for (int x = 1; moss > 0 && x < 5; x++)
                for (int reach = 2 + moss * 3 + rng.Next(0, 2 + moss * 2), y = 1; y < reach && y < tall - 3; y++)
                    if (rng.NextDouble() < 0.9 - (float)y / reach * 0.45)
                        image[y * 6 + x] = y >= reach - 1 || rng.NextDouble() < 0.16 ? MossLit : x == 4 ? MossDeep : MossDark;
            // Pivot 1 pixel up, so the outline row sinks into the ground.
            made = Made(image, 6, tall, new Vector2(0.5f, 1f / tall), "Fence Post");
            Drawn[key] = made;
            return Use(made);
        }

        /// <summary>A rail's picture between two points, cached by its run and look.</summary>
        private static Sprite Bar(int dx, int dy, int look, out Vector2Int start)
        {
            dx = Mathf.Max(0, dx);
            // Bit 40 marks a rail; dx and dy, biased by 2048, take 12 bits each, and look the
            // lowest bits.
            long key = 1L << 40 | (long)(dx & 4095) << 16 | (long)((dy + 2048) & 4095) << 4 | (uint)look;
            bool wide = dx >= Mathf.Abs(dy);
            int w = wide ? dx + 1 : dx + 5;
            int h = wide ? Mathf.Abs(dy) + 5 : Mathf.Abs(dy) + 1;
            // Where the run's first pixel sits inside the picture.
            start = wide ? new Vector2Int(0, dy >= 0 ? 2 : -dy + 2) : new Vector2Int(2, dy >= 0 ? 0 : -dy);
            if (Drawn.TryGetValue(key, out var made) && made != null) return Use(made);
            var image = new Color32[w * h];
            var rng = new System.Random((int)key * 31 + look);
            if (wide)
            {
                for (int x = 0; x <= dx; x++)
                {
                    // Each column follows the slope; the rail is 5 pixels tall, outline top and
                    // bottom.
                    int y = start.y - 2 + Mathf.RoundToInt(dy * (dx > 0 ? (float)x / dx : 0f));
                    bool end = x == 0 || x == dx;
                    Color32 lit = rng.NextDouble() < 0.2 ? Mid : Lit;
                    Color32 grain = rng.NextDouble() < 0.2 ? Mid : Grain;
                    Set(image, w, h, x, y, end ? default : Outline);
                    Set(image, w, h, x, y + 1, end ? Outline : Shade);
                    Set(image, w, h, x, y + 2, end ? Outline : grain);
                    Set(image, w, h, x, y + 3, end ? Outline : lit);
                    Set(image, w, h, x, y + 4, end ? default : Outline);
                }
            }
            else
            {
                for (int span = Mathf.Abs(dy), step = 0; step <= span; step++)
                {
                    int y = dy >= 0 ? step : span - step;
                    int x = Mathf.RoundToInt(dx * (span > 0 ? (float)step / span : 0f));
                    bool end = step == 0 || step == span;
                    Color32 lit = rng.NextDouble() < 0.2 ? Mid : Lit;
                    Color32 grain = rng.NextDouble() < 0.2 ? Mid : Grain;
                    Set(image, w, h, x, y, end ? default : Outline);
                    Set(image, w, h, x + 1, y, end ? Outline : lit);
                    Set(image, w, h, x + 2, y, end ? Outline : grain);
                    Set(image, w, h, x + 3, y, end ? Outline : Shade);
                    Set(image, w, h, x + 4, y, end ? default : Outline);
                }
            }
            made = Made(image, w, h, Vector2.zero, "Fence Rail");
            Drawn[key] = made;
            return Use(made);
        }

        private static void Set(Color32[] image, int w, int h, int x, int y, Color32 colour)
        {
            // Pixels outside the picture are dropped, and see-through colours never overwrite.
            if (x >= 0 && y >= 0 && x < w && y < h && colour.a > 0) image[y * w + x] = colour;
        }

        /// <summary>A sprite made from pixels, with a normal map worked out from how light each pixel is.</summary>
        internal static Sprite Made(Color32[] image, int w, int h, Vector2 pivot, string name, Color32[] normals = null, bool readable = true)
        {
            // With no display in play, a blank sprite of the same size is made.
            if (Core.Headless.Active && Application.isPlaying) return Unseen(w, h, pivot, name);
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave
            };
            texture.SetPixels32(image);
            // Pixels stay readable unless asked otherwise; WoodChunk.Read relies on that for
            // SawnLog.
            texture.Apply(false, !readable);
            // A normal map given at the right size is used as it is; otherwise one is worked out
            // from the picture.
            var bumps = normals != null && normals.Length == w * h ? BumpTexture(normals, w, h, name) : Bumps(image, w, h, name);
            var sprite = Sprite.Create(texture, new Rect(0, 0, w, h), pivot, 32f, 0, SpriteMeshType.FullRect, Vector4.zero, false,
                new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = bumps } });
            sprite.hideFlags = HideFlags.DontSave;
            Kept.Add((texture, bumps));
            Swept();
            return sprite;
        }

        /// <summary>Every so often, drops the normal maps whose picture is gone.</summary>
        private static void Swept()
        {
            // Runs once every 128 sprites.
            if (++_made % 128 != 0) return;
            for (int i = Kept.Count - 1; i >= 0; i--)
            {
                // whole compares equal to null once Unity has destroyed the texture.
                if (Kept[i].whole != null) continue;
                if (Kept[i].normals != null)
                {
                    if (Application.isPlaying) Destroy(Kept[i].normals);
                    else DestroyImmediate(Kept[i].normals);
                }
                Kept.RemoveAt(i);
            }
        }

        /// <summary>A sprite of the right size with nothing in it, for when nothing is drawn.</summary>
        private static Sprite Unseen(int w, int h, Vector2 pivot, string name)
        {
            // Alpha-only textures, no longer readable after Apply, so they take little memory.
            var texture = new Texture2D(Mathf.Max(1, w), Mathf.Max(1, h), TextureFormat.Alpha8, false, false, true) { name = name, hideFlags = HideFlags.DontSave };
            texture.Apply(false, true);
            var bumps = new Texture2D(1, 1, TextureFormat.Alpha8, false, false, true) { name = name + " Bumps", hideFlags = HideFlags.DontSave };
            bumps.Apply(false, true);
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), pivot, 32f, 0, SpriteMeshType.FullRect, Vector4.zero, false,
                new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = bumps } });
            sprite.hideFlags = HideFlags.DontSave;
            Kept.Add((texture, bumps));
            Swept();
            return sprite;
        }

        /// <summary>A sprite made from pixels with no normal map.</summary>
        private static Sprite MadeCut(Color32[] image, int w, int h, Vector2 pivot, string name, bool painted = false)
        {
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave
            };
            texture.SetPixels32(image);
            // Painted doors stay readable so Door can paint over them.
            texture.Apply(false, !painted);
            var sprite = Sprite.Create(texture, new Rect(0, 0, w, h), pivot, 32f, 0, SpriteMeshType.FullRect, Vector4.zero, false);
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        internal static Texture2D BumpsOf(Sprite sprite)
        {
            // Made's sprites carry their normal map as the first secondary texture.
            if (sprite == null || sprite.GetSecondaryTextureCount() == 0) return null;
            var textures = new SecondarySpriteTexture[sprite.GetSecondaryTextureCount()];
            sprite.GetSecondaryTextures(textures);
            return textures[0].texture;
        }

        internal static Texture2D Bumps(Color32[] image, int w, int h, string name) => BumpTexture(BumpPixels(image, w, h), w, h, name);

        /// <summary>The normal maps of several pictures, worked out side by side unless already on a worker thread.</summary>
        internal static Color32[][] BumpPixels(IList<(Color32[] image, int w, int h)> images)
        {
            var made = new Color32[images.Count][];
            // Already on a pool thread the pictures are done one by one, without nesting
            // Parallel.For.
            if (Thread.CurrentThread.IsThreadPoolThread)
                for (int i = 0; i < images.Count; i++) made[i] = BumpPixels(images[i].image, images[i].w, images[i].h);
            else Parallel.For(0, images.Count, i => made[i] = BumpPixels(images[i].image, images[i].w, images[i].h));
            return made;
        }

        internal static Color32[] BumpPixels(Color32[] image, int w, int h)
        {
            int count = w * h;
            // Headless runs skip the work and return a blank array.
            if (Core.Headless.Active) return new Color32[count];
            var high = Heights.Rent(count);
            var soft = Heights.Rent(count);
            try { return BumpPixels(image, w, h, count, high, soft); }
            finally
            {
                Heights.Return(high);
                Heights.Return(soft);
            }
        }

        private static Color32[] BumpPixels(Color32[] image, int w, int h, int count, float[] high, float[] soft)
        {
            // A neighbour outside the picture or empty counts as the pixel's own height.
            float At(int x, int y, float own) => x >= 0 && y >= 0 && x < w && y < h && high[y * w + x] >= 0f ? soft[y * w + x] : own;

            // how high each pixel stands is how light it is; the empty ones are not there
            for (int i = 0; i < count; i++)
                high[i] = image[i].a == 0 ? -1f : (image[i].r * 0.3f + image[i].g * 0.55f + image[i].b * 0.15f) / 255f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int at = y * w + x;
                    if (high[at] < 0f) continue;
                    // Smooths each pixel with its solid neighbours, its own height weighted twice.
                    float sum = high[at] * 2f, weight = 2f;
                    for (int side = 0; side < 4; side++)
                    {
                        int nx = x + (side == 0 ? 1 : side == 1 ? -1 : 0);
                        int ny = y + (side == 2 ? 1 : side == 3 ? -1 : 0);
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h || high[ny * w + nx] < 0f) continue;
                        sum += high[ny * w + nx];
                        weight++;
                    }
                    soft[at] = sum / weight;
                }
            var bumps = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int at = y * w + x;
                    if (high[at] < 0f)
                    {
                        // Empty pixels face straight out and are see-through.
                        bumps[at] = new Color32(128, 128, 255, 0);
                        continue;
                    }
                    float own = soft[at];
                    // With soft heights 0.4 to the left and 0.6 to the right, across is 0.2 times
                    // 3.2, 0.64; the normal (-0.64, 0, 1) comes out as red 58, green 127, blue
                    // 234.
                    float across = (At(x + 1, y, own) - At(x - 1, y, own)) * Bump;
                    float up = (At(x, y + 1, own) - At(x, y - 1, own)) * Bump;
                    var normal = new Vector3(-across, -up, 1f).normalized;
                    bumps[at] = new Color32((byte)((normal.x * 0.5f + 0.5f) * 255f), (byte)((normal.y * 0.5f + 0.5f) * 255f),
                        (byte)((normal.z * 0.5f + 0.5f) * 255f), 255);
                }
            return bumps;
        }

        private static Texture2D BumpTexture(Color32[] normals, int w, int h, string name)
        {
            // Linear, so the normal values are not colour corrected.
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false, true)
            {
                name = name + " Bumps", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave
            };
            texture.SetPixels32(normals);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>A door's picture cut into strips, with what keeps it from being let go.</summary>
        public sealed class DoorCut
        {
            /// <summary>
            /// One sprite per strip, and each strip's place from the hinge in world units.
            /// </summary>
            public Sprite[] strips;
            public Vector2[] at;
            public Sprite whole;
            /// <summary>
            /// Four bytes per pixel of the whole picture, counted against MostUnheld.
            /// </summary>
            public int bytes;

            // held while something uses it, pinned when it must never go
            public int holders;
            public bool pinned;
            internal (int, int, int, int, int) door;
            internal (int, int, int) leaf;
            internal bool isLeaf;
            /// <summary>
            /// Its node in Unheld while it waits there.
            /// </summary>
            internal LinkedListNode<DoorCut> unheld;
            /// <summary>
            /// Set for worn doors, which are never cached.
            /// </summary>
            internal bool own;
        }

        /// <summary>The arch a door's top is cut to.</summary>
        public struct Arch
        {
            public float radius, spring, length;
            /// <summary>
            /// Radius, spring and length rounded and packed into one number, 0 for no arch.
            /// </summary>
            public int Key => radius > 0 ? Mathf.RoundToInt(radius) * 1000000 + Mathf.RoundToInt(spring) * 1000 + Mathf.RoundToInt(length) : 0;
        }
    }
}
