/*
 * Turns the splines of a SplineContainer into a pixel-art cliff, and keeps it up to date as the
 * spline, its transform, roads, water, height points, buildings, caves and other cliffs change.
 * OnEnable hooks those events, and each one that matters calls Touched, which marks the cliff
 * stale. LateUpdate, or while editing a deferred callback, then clears the stale mark and asks
 * BuildQueue to run Build. A baked cliff is restored from its bake instead and is only laid again
 * when its transform moves. The building steps work on one pixel grid: Outlines makes polygon
 * rings in pixels, Fill rasterises them into _inside, Passes cuts road gaps out of it, and
 * Chamfer, Noise, Roll, Take and Tile supply distance fields, noise and mirrored texture pieces
 * cut from the kit.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// Distances are in pixels - one pixel is one world unit divided by the pixels per unit the art is cut at.
    /// </summary>
    [RequireComponent(typeof(SplineContainer)), ExecuteAlways]
    public partial class Cliff : MonoBehaviour
    {
        /// <summary>
        /// World units per pixel, as World applies it: with a zero anchor, pixel (32, 0) lands at
        /// world (1, 0).
        /// </summary>
        private const float Pixel = 1f / 32f;

        [Tooltip("The kit its pieces are cut from.")]
        public Texture2D kit;

        [Header("Shape")]
        [Tooltip("A new one starts as a line for a cliff face to run along, not a round.")]
        public bool startsAsLine;

        [Header("Ledge")]
        [Tooltip("Only its face is there - a step in the land, faked: the ground behind it is the top of the hill, and nothing on it is up off the ground at all. " +
                 "Its face shades only what is in front of it; only the strip the face hides is walled off; its ends run down into the ground, to be walked round and up.")]
        public bool asLedge;
        /// <summary>
        /// Either this or asLedge makes IsLedge true. In Outlines an open line becomes a polygon
        /// running from its foot up to its top, and a closed line sets _drawnFace and wobbles by
        /// wobble instead of ragged.
        /// </summary>
        [Tooltip("Only its face, drawn exactly where its line is: an open line is the foot of the face, the hill behind it; a closed line is the rock's own outline to the pixel, its face along the front of it. Drawn as a ledge is.")]
        public bool faceOnLine;
        [Tooltip("A face drawn as a closed outline: how far its outline wanders off the line as drawn. 0 exactly as drawn.")]
        [Range(0, 1)] public float wobble;
        [Tooltip("A face on its own: how far its foot runs out in front of it, as a share of its height - " +
                 "0 sheer, 1 a slope running out as far as it is high, 4 and more a great hill of rock: " +
                 "steep crags over a long slope of bare rock and loose stone, its ends running far out into the ground.")]
        [Range(0, 8)] public float flare;
        [Tooltip("A ledge seen from the top of it: the land drops away from the camera - its lip along the line, its face going down away up the screen, its foot at the far side. Walking off the lip away from the camera drops whoever does it down to the land beyond.")]
        public bool flipY;

        private bool IsLedge => asLedge || faceOnLine;

        [NonSerialized] private bool _parked;

        [NonSerialized] private bool _plain;
        /// <summary>
        /// Side of the square that RoadsHere searches before the cliff has bounds; it is placed 20
        /// units down-left of the transform, so it is centred there.
        /// </summary>
        private const float ViewReach = 40f;
        private const float ViewKeep = 70f;
        /// <summary>
        /// True only for a flipped ledge; flipY on a full cliff leaves this false.
        /// </summary>
        private bool Away => flipY && IsLedge;

        [Header("Rock")]
        [Tooltip("What rock it is: the jointed columns of the pack's art, or rounded crags of limestone, sandstone or granite.")]
        public Stone stone;

        public Top top;

        [Tooltip("What happens where a road runs into it.")]
        public RoadsMeet roads;

        /// <summary>
        /// While set, Touched does nothing, OnEnable restores instead of queuing a build, and
        /// LateUpdate lays the cliff again only after the transform moves.
        /// </summary>
        [SerializeField, HideInInspector] private CliffBake baked;
        private bool _restore;
        private float _tallest;

        private SplineContainer _spline;
        private float _changedAt;
        private Rect _bounds;
        private int _roadsSeen;
        [NonSerialized] private Color32[] _kitPixels;
        private int _kitWidth;
        private int _x0, _y0, _w, _h;
        private Vector2 _anchor;
        [NonSerialized] private bool[] _inside;
        [NonSerialized] private float[] _deep, _away;
        [NonSerialized] private int[] _label, _high;
        private const int Cell = 8;
        private const float Climbs = 0.22f;
        [NonSerialized] private float[] _walk, _raw;
        private int _cw, _ch, _othersSeen;
        [NonSerialized] private float[] _ramp;
        private bool _drawnFace;
        private (int id, Vector2 p, float p2) _hit;

        private const int Gone = 3;
        private const int Wearing = 16;
        [NonSerialized] private int[] _foot;
        [NonSerialized] private int[] _face;
        [NonSerialized] private int[] _shown;

        public const float Fringe = 0.4f;
        [NonSerialized] private float[] _slopeX, _slopeY, _crease;
        private Cut _tiles;
        [NonSerialized] private Color32[] _pixels;
        [NonSerialized] private bool[] _drawn;
        [NonSerialized] private int[] _depth, _owner;
        [NonSerialized] private byte[] _kind;
        private int _pw, _ph;
        private const byte Face = 1, Cap = 2, Plateau = 3;
        [NonSerialized] private int[] _heapAt;
        private int _standingSeen;
        private float _buildingsLooked;
        private const int CutBack = 9;
        private const int Apron = 18;
        private List<Band> _bands;

        [NonSerialized] private bool[] _sloped;
        private const int MostAlong = 24;
        /// <summary>
        /// ThreadStatic gives each thread its own field, starting null on every thread, so a build
        /// running in the background does not share these scratch collections with one on the main
        /// thread.
        /// </summary>
        [ThreadStatic] private static List<(Vector2Int, Vector2Int)> _chainPieces;
        [ThreadStatic] private static Dictionary<Vector2Int, List<int>> _meeting;
        [ThreadStatic] private static List<Vector2> _run, _straight;

        // A build may be written in the background; nothing of the settled cliff is touched until it comes back whole.
        [NonSerialized] private bool _drawing, _again;
        [NonSerialized] private bool _now;
        [NonSerialized] private bool _ended;
        /// <summary>
        /// When the last build was asked for in play mode; LateUpdate asks again if nothing came of
        /// it within 3 seconds.
        /// </summary>
        [NonSerialized] private float _askedAt;
        /// <summary>
        /// Static, so the lost-build warning is logged once for all cliffs, not once per cliff.
        /// </summary>
        private static bool _toldLost;
        /// <summary>
        /// Bumped on every enable and on every disable.
        /// </summary>
        [NonSerialized] private int _drawGen;
        private int _step;
        private int _stepAt;
        private int _stepGen;
        private Rect _stepWas;
        private float[] _stepGround;
        private bool[] _stepMine;
        [NonSerialized] private float[] _awayHashed;
        private int _awayHash;


        /// <summary>
        /// Raised on disable and after a baked cliff is laid again; every enabled cliff hears it
        /// through OnCliffLaid.
        /// </summary>
        public static event Action<Cliff> Laid;
        public static int LaidCount { get; private set; }

        public Rect Bounds => _bounds;
        /// <summary>
        /// Raised each time LateUpdate lays a baked cliff again.
        /// </summary>
        public int Version { get; private set; }

        public bool IsBaked => baked != null;

        private void OnEnable()
        {
            using (BuildTimes.Time("Cliff.OnEnable"))
            {
                // Cleared so that enabling is not taken for a move on the next LateUpdate.
                transform.hasChanged = false;
                _spline = GetComponent<SplineContainer>();
                if (!All.Contains(this)) All.Add(this);
                _drawGen++;

                // Each handler added here is removed in OnDisable.
                Spline.Changed += OnSplineChanged;
                Road.Laid += OnRoadLaid;
                WaterArea.Laid += OnWaterLaid;
                CliffHeight.Moved += OnHeightMoved;
                Building.Settled += OnBuildingPlaced;
                CaveMouth.Settled += OnCaveSettled;
                Laid += OnCliffLaid;
                // Unsubscribed first so it is never added twice; only followed while editing.
                ViewLod.Moved -= ViewMoved;
                if (!Application.isPlaying) ViewLod.Moved += ViewMoved;

                Kit();
                Shaped();
                // A baked cliff returns here, so no build is ever queued for it.
                if (baked != null)
                {
                    Restore();
                    Seen(true);
                    _restore = true;
                    return;
                }

                if (Application.isPlaying)
                {
                    // In play the build is asked for at once. _stale is cleared so LateUpdate does
                    // not ask a second time, and _askedAt starts the 3-second watch.
                    _stale = false;
                    _ended = false;
                    _askedAt = Time.unscaledTime;
                    BuildQueue.Ask(this, 0, () =>
                    {
                        if (this != null && isActiveAndEnabled) Build();
                    }, null, null);
                }
                else
                {
                    // Touched stamps the current time; overwriting it with -10 puts the 0.35 s
                    // editing wait in LateUpdate already in the past.
                    Touched();
                    _changedAt = -10; // editing: draw as soon as it is wanted
                }
            }
        }

        private void OnDisable()
        {
            _drawGen++;
            All.Remove(this);
            Spline.Changed -= OnSplineChanged;
            Road.Laid -= OnRoadLaid;
            WaterArea.Laid -= OnWaterLaid;
            CliffHeight.Moved -= OnHeightMoved;
            Building.Settled -= OnBuildingPlaced;
            CaveMouth.Settled -= OnCaveSettled;
            Laid -= OnCliffLaid;
            ViewLod.Moved -= ViewMoved;

            // Bounds are kept before Clear so grass and clutter are redone where the cliff stood.
            var was = _bounds;
            if (baked != null) Seen(false);
            else Clear();
            // A draw still in hand keeps what it works on.
            if (!_drawing) Forgot();

            // Raised so overlapping cliffs can wall themselves again without this one.
            Laid?.Invoke(this);
            Grass.Regrow(was);
            GroundClutter.Repaint(was);
        }

        private void Forgot()
        {
            // Drops the large per-pixel arrays; the next build has to make them again.
            _away = _walk = _raw = null;
            _foot = null;
        }


        private void OnValidate()
        {
            // Height is held at 0.5 or more on every inspector change, before the cliff is
            // rebuilt.
            height = Mathf.Max(0.5f, height);
            Touched();
        }

        private void Reset()
        {
            _spline = GetComponent<SplineContainer>();
            Kit();
            Shaped();
        }

        private void Kit()
        {
        }

        private void Touched()
        {
            // A baked cliff ignores every change that comes through here.
            if (baked != null) return;

            _stale = true;
            _changedAt = Application.isPlaying ? Time.unscaledTime : (float)Time.realtimeSinceStartup;
            // While editing, a deferred callback is scheduled as well. It rechecks that the cliff
            // still exists, is enabled and is still stale, then clears _stale and asks the queue.
            // Whichever of it and LateUpdate runs first does the asking, and the other then finds
            // _stale false.
            if (!Application.isPlaying) Later.Do(this, 0, Fringe, () =>
            {
                if (this == null || !isActiveAndEnabled || !_stale) return;
                _stale = false;
                BuildQueue.Ask(this, 0, () =>
                {
                    if (this != null && isActiveAndEnabled) Build();
                }, null, null);
            });
        }

        private void Shaped()
        {
            // Only a container with no spline, or with a first spline of fewer than two knots, is
            // given a starting shape.
            if (_spline == null || (_spline.Splines.Count > 0 && _spline.Spline.Count >= 2)) return;
            var spline = _spline.Splines.Count > 0 ? _spline.Spline : _spline.AddSpline();
            spline.Clear();
            if (startsAsLine)
            {
                spline.Add(new BezierKnot(new float3(-8, 0, 0)), TangentMode.AutoSmooth);
                spline.Add(new BezierKnot(new float3(-3, 1, 0)), TangentMode.AutoSmooth);
                spline.Add(new BezierKnot(new float3(2, -0.5f, 0)), TangentMode.AutoSmooth);
                spline.Add(new BezierKnot(new float3(8, 0.5f, 0)), TangentMode.AutoSmooth);
                spline.Closed = false;
                return;
            }
            // Eight knots around an ellipse. The radius is 4.5 scaled by 0.85 to 1.15 through
            // Perlin noise, and y is squashed to 0.6, so knot 0 sits at (reach, 0) and knot 2 at
            // (0, 0.6 * reach).
            for (var i = 0; i < 8; i++)
            {
                var angle = i / 8f * Mathf.PI * 2;
                var reach = 4.5f * (0.85f + 0.3f * Mathf.PerlinNoise(i * 1.7f, 0.3f));
                spline.Add(new BezierKnot(new float3(Mathf.Cos(angle) * reach, Mathf.Sin(angle) * reach * 0.6f, 0)), TangentMode.AutoSmooth);
            }
            spline.Closed = true;
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            // Spline.Changed is raised for splines anywhere, so only this container's own splines
            // count.
            if (_spline == null || _spline.Splines == null) return;
            foreach (var mine in _spline.Splines)
                if (mine == spline) Touched();
        }

        // A road is read only while it lies nearby.
        private void OnRoadLaid(Road road)
        {
            // Roads matter only when they cut through. Once the cliff has bounds, roads that do
            // not touch them are ignored, and a rebuild happens only if the road fingerprint
            // differs from the last one seen.
            if (this == null || !isActiveAndEnabled || roads != RoadsMeet.CutThrough || road == null) return;
            if (_bounds.width > 0 && !road.Touches(_bounds)) return;
            if (RoadsHere() != _roadsSeen) Touched();
        }

        private void OnHeightMoved(CliffHeight point)
        {
            if (this == null || !isActiveAndEnabled || point == null) return;
            // Before the first build the bounds are empty, so every moved height point touches it.
            if (_bounds.width > 0 && !point.Reached.Overlaps(_bounds)) return;
            Touched();
        }


        private void OnCliffLaid(Cliff other)
        {
            if (this == null || !isActiveAndEnabled || baked != null || other == this || other == null) return;
            // _walk is null until a build has run, so cliffs laid before that are ignored. A
            // change in the set of overlapping others forces a rebuild; otherwise only the walls
            // are redone, and never during a draw.
            if (_walk == null || !other._bounds.Overlaps(_bounds)) return;
            if (Others() != _othersSeen) Touched();
            else if (!_drawing) Rewall();
        }

        private void OnBuildingPlaced(Building building)
        {
            // Only ledges that are not already waiting for a rebuild look at buildings.
            if (this == null || !isActiveAndEnabled || baked != null || !IsLedge || _stale) return;
            if (_bounds.width <= 0) return;
            var was = building != null ? building.StandsIn : default;
            // A building outside Reach is skipped unless it is already in _standingOn, so one that
            // moves off the ledge is still counted. A null building skips this test and always
            // rechecks.
            if (building != null && was.width > 0 && !was.Overlaps(Reach)
                && !_standingOn.Contains(building)) return;
            if (Standing(false) != _standingSeen) Touched();
        }

        private void OnCaveSettled(CaveMouth cave)
        {
            // Passes null so the standing check runs without the overlap test.
            OnBuildingPlaced(null);
        }

        /// <summary>A lake beside the cliff, re-drawn to a new edge - only while it is overgrown at all.</summary>
        private void OnWaterLaid(WaterArea area)
        {
            // Water matters only to an overgrown cliff, and only when the area reports a reshape
            // within the bounds.
            if (this != null && isActiveAndEnabled && overgrown > 0 && area != null && area.Reshaped(_bounds)) Touched();
        }

        /// <summary>A fingerprint of every road near enough to matter.</summary>
        private int RoadsHere()
        {
            Tracks.Clear();
            Road.Trace(_bounds.width > 0 ? _bounds : new Rect((Vector2)transform.position - Vector2.one * 20, Vector2.one * ViewReach), Tracks);
            // Each track folds in x and y rounded to eighths and z rounded to sixteenths, in
            // order. A change of about 1/16 unit can therefore alter the sum, while no tracks at
            // all leave it at 17.
            var sum = 17;
            foreach (var toll in Tracks) sum = ((sum * 31 + Mathf.RoundToInt(toll.x * 8)) * 31 + Mathf.RoundToInt(toll.y * 8)) * 31 + Mathf.RoundToInt(toll.z * 16);
            return sum;
        }

        private void LateUpdate()
        {
            if (baked != null)
            {
                var was = _bounds;
                // Moving a baked cliff restores it and sets _restore, which lays it again in the
                // same frame.
                if (transform.hasChanged) { transform.hasChanged = false; Restore(); _restore = true; }
                if (!_restore) return;
                _restore = false;
                Version++;
                Rewall();
                Laid?.Invoke(this);
                Grass.Regrow(_bounds);
                GroundClutter.Repaint(_bounds);
                // If the bounds moved, the old area is redone as well as the new one.
                if (was != _bounds) { Grass.Regrow(was); GroundClutter.Repaint(was); }
                return;
            }

            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                Touched();
            }

            // Asked but not yet built, and no longer waiting in the queue: asked again.
            if (Application.isPlaying && !_ended && !_stale && !_drawing
                && Time.unscaledTime > _askedAt + 3f && !BuildQueue.Waits(this))
            {
                if (!_toldLost)
                {
                    _toldLost = true;
                    Debug.LogWarning($"[Cliff] {name} was asked to build and never was - asked again", this);
                }
                _stale = true;
                _askedAt = Time.unscaledTime;
            }

            // While editing, buildings that settle onto a ledge are looked for every half second.
            if (!Application.isPlaying && !_stale && !_parked && IsLedge
                && Time.realtimeSinceStartup > _buildingsLooked + 0.5f)
            {
                _buildingsLooked = Time.realtimeSinceStartup;
                if (Standing(false) != _standingSeen) Touched();
            }

            if (!_stale) return;
            var now = Application.isPlaying ? Time.unscaledTime : (float)Time.realtimeSinceStartup;
            // While editing, a build waits until 0.35 s after the last change, so dragging a knot
            // does not build on every frame.
            if (!Application.isPlaying && now < _changedAt + 0.35f) return;

            // Cleared before asking so the build is asked for once per change.
            _stale = false;
            BuildQueue.Ask(this, 0, () =>
            {
                if (this != null && isActiveAndEnabled) Build();
            }, null, null);
        }

        private static void Kill(UnityEngine.Object thing)
        {
            if (thing == null) return;
            // Destroy only defers the removal to the end of the frame and is not allowed outside
            // play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying) Destroy(thing); else DestroyImmediate(thing);
        }

        /// <summary>
        /// Everything drawn for it goes.
        /// </summary>
        private void Clear()
        {
            KillWalls();
            foreach (var piece in _pieces)
            {
                if (piece != null && piece.TryGetComponent<SpriteRenderer>(out var seen)) SeeThrough.Remove(seen);
                Kill(piece);
            }
            _pieces.Clear();
            foreach (var made in _made) Kill(made);
            _made.Clear();
            // Children named as its pieces are swept too.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i);
                if (child.name.StartsWith("Cliff ")) Kill(child.gameObject);
            }
        }

        /// <summary>
        /// Cuts are cached by rectangle, so asking again for the same rectangle returns the same
        /// Cut. Row r of the cut is kit row where.y + r, read _kitWidth pixels per row.
        /// </summary>
        private Cut Take(RectInt where)
        {
            if (_cuts.TryGetValue(where, out var piece)) return piece;
            var from = _kitPixels;
            piece = new Cut { w = where.width, h = where.height, pixels = new Color32[where.width * where.height] };
            for (var r = 0; r < piece.h; r++)
                for (var c = 0; c < piece.w; c++)
                    piece.pixels[r * piece.w + c] = from[(where.y + r) * _kitWidth + where.x + c];
            _cuts[where] = piece;
            return piece;
        }

        private static Color32 Tile(Cut piece, int u, int v)
        {
            // Mirrored across, so neighbouring pieces meet.
            var m = ((u % (piece.w * 2)) + piece.w * 2) % (piece.w * 2);
            if (m >= piece.w) m = piece.w * 2 - 1 - m;
            return piece.At(m, ((v % piece.h) + piece.h) % piece.h);
        }

        private static Color32 TileDown(Cut piece, int u, int v)
            => Tile(piece, u, piece.h - 1 - (((v % piece.h) + piece.h) % piece.h));

        private static Color32 Shade(Color32 colour, float by)
        {
            // Scales red, green and blue by the same factor, capped at 255; alpha is kept.
            return new Color32((byte)Mathf.Min(255, colour.r * by), (byte)Mathf.Min(255, colour.g * by),
                (byte)Mathf.Min(255, colour.b * by), colour.a);
        }

        private static float Roll(int a, int b, int seed)
        {
            // The three coordinates are mixed by large multipliers before hashing. Keeping 24 bits
            // and dividing by 2^24 gives a value in [0, 1).
            return (Fence.Hash((uint)((a * 73856093) ^ (b * 19349663) ^ (seed * 83492791))) & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Value noise: the four lattice corners are rolled and blended with the smoothstep 3f² -
        /// 2f³. A fraction of 0.25 weighs 0.15625 toward the far corner, 0.5 weighs half. Results
        /// stay in [0, 1), and the same seed and point always give the same value.
        /// </summary>
        private static float Noise(float x, float y, int seed)
        {
            var left = Mathf.FloorToInt(x);
            var down = Mathf.FloorToInt(y);
            var fx = x - left;
            var fy = y - down;
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            var bl = Roll(left, down, seed);
            var br = Roll(left + 1, down, seed);
            var tl = Roll(left, down + 1, seed);
            var tr = Roll(left + 1, down + 1, seed);
            var bottom = bl + (br - bl) * fx;
            var top = tl + (tr - tl) * fx;
            return bottom + (top - bottom) * fy;
        }

        /// <summary>
        /// _anchor shifts grid pixels back to origin-based pixels. With _anchor (100, 50), pixel
        /// (28, 14) becomes (128, 64) / 32 = world (4, 2).
        /// </summary>
        private Vector2 World(float px, float py) => (new Vector2(px, py) + _anchor) * Pixel;
        private Vector2 World(Vector2 px) => (px + _anchor) * Pixel;

        /// <summary>Each spline's outline, in pixels: an open face line with its foot and top, a closed round,
        /// or an open line widened to a strip on both sides.</summary>
        private void Outlines()
        {
            _shapes.Clear();
            _drawnFace = false;
            for (var s = 0; s < _spline.Splines.Count; s++)
            {
                var line = _spline.Splines[s];
                if (line.Count < 2) continue;
                // About one sample per quarter unit, kept between 8 and 40000; a 10-unit spline
                // gets 40.
                var steps = Mathf.Clamp(Mathf.CeilToInt(_spline.CalculateLength(s) / 0.25f), 8, 40000);
                var ring = new List<Vector2>();
                if (faceOnLine && line.Closed && line.Count >= 3) _drawnFace = true;
                if (faceOnLine && !line.Closed)
                {
                    var back = new List<Vector2>();
                    var rise = height + 1f;
                    var run = flare * height * 0.5f;
                    Vector2 start = (Vector3)_spline.EvaluatePosition(s, 0f);
                    Vector2 end = (Vector3)_spline.EvaluatePosition(s, 1f);
                    Vector2 startDir = ((Vector3)_spline.EvaluateTangent(s, 0f)).normalized;
                    Vector2 endDir = ((Vector3)_spline.EvaluateTangent(s, 1f)).normalized;
                    var beyond = run > 0.01f ? Mathf.CeilToInt(run * 0.9f / 0.25f) : 0;
                    for (var n = -beyond; n <= steps + beyond; n++)
                    {
                        // Samples before 0 and after steps are carried straight out along the end
                        // tangents, so the foot runs past both ends of the line.
                        var at = n < 0 ? start + startDir * (n * 0.25f)
                            : n > steps ? end + endDir * ((n - steps) * 0.25f)
                            : (Vector2)(Vector3)_spline.EvaluatePosition(s, (float)n / steps);
                        var local = at - _anchor * Pixel;
                        // Noise minus 0.5 lies in [-0.5, 0.5), so the foot's run varies by up to
                        // ±25% along the line.
                        var reach = run * (1f + (Noise(local.x * 0.3f, local.y * 0.3f, seed + 13) - 0.5f) * 0.5f);
                        ring.Add((at - Vector2.up * reach) / Pixel - _anchor);
                        back.Add((at + Vector2.up * (rise * (1f + (Noise(local.x * 0.5f, local.y * 0.5f, seed + 9) - 0.5f) * ragged * Fringe))) / Pixel - _anchor);
                    }
                    // The top is reversed so the ring goes along the foot one way and back along
                    // the top the other, making one non-crossing polygon.
                    back.Reverse();
                    ring.AddRange(back);
                }
                else if (line.Closed && line.Count >= 3)
                {
                    for (var n = 0; n < steps; n++)
                    {
                        var t = (float)n / steps;
                        Vector2 at = (Vector3)_spline.EvaluatePosition(s, t);
                        Vector2 dir = ((Vector3)_spline.EvaluateTangent(s, t)).normalized;
                        var local = at - _anchor * Pixel;
                        var push = (Noise(local.x * 0.9f, local.y * 0.9f, seed + 1) - 0.5f) * (faceOnLine ? wobble : ragged) * 0.9f;
                        // Pushes each sample along the curve's normal by up to ±0.45 of wobble or
                        // ragged.
                        ring.Add((at + new Vector2(dir.y, -dir.x) * push) / Pixel - _anchor);
                    }
                }
                else
                {
                    var other = new List<Vector2>();
                    for (var n = 0; n <= steps; n++)
                    {
                        var t = (float)n / steps;
                        Vector2 at = (Vector3)_spline.EvaluatePosition(s, t);
                        Vector2 dir = ((Vector3)_spline.EvaluateTangent(s, t)).normalized;
                        var side = new Vector2(-dir.y, dir.x);
                        var local = at - _anchor * Pixel;
                        // The two sides are noised with different seeds so the strip's edges
                        // wander independently.
                        var left = width * 0.5f * (1f + (Noise(local.x * 0.7f, local.y * 0.7f, seed + 1) - 0.5f) * ragged);
                        var right = width * 0.5f * (1f + (Noise(local.x * 0.7f, local.y * 0.7f, seed + 2) - 0.5f) * ragged);
                        ring.Add((at + side * left) / Pixel - _anchor);
                        other.Add((at - side * right) / Pixel - _anchor);
                    }
                    other.Reverse();
                    ring.AddRange(other);
                }
                if (ring.Count >= 3) _shapes.Add(ring);
            }
        }

        /// <summary>Marks every pixel whose centre lies inside the ring, row by row.</summary>
        private void Fill(List<Vector2> ring)
        {
            var low = float.MaxValue;
            var high = float.MinValue;
            foreach (var point in ring)
            {
                low = Mathf.Min(low, point.y);
                high = Mathf.Max(high, point.y);
            }
            // One row of padding on each side, clamped to the grid, so no row the ring covers is
            // missed.
            var first = Mathf.Max(0, Mathf.FloorToInt(low - _y0) - 1);
            var last = Mathf.Min(_h - 1, Mathf.CeilToInt(high - _y0) + 1);
            for (var r = first; r <= last; r++)
            {
                var y = _y0 + r + 0.5f;
                _crossings.Clear();
                for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                {
                    var a = ring[i];
                    var b = ring[j];
                    // An edge counts only when exactly one end lies above the row's centre line. A
                    // vertex on that line is then counted once, and a horizontal edge never is.
                    if ((a.y > y) != (b.y > y)) _crossings.Add(a.x + (y - a.y) / (b.y - a.y) * (b.x - a.x));
                }
                _crossings.Sort();
                for (var k = 0; k + 1 < _crossings.Count; k += 2)
                {
                    // A cell is filled when its centre lies between a pair of crossings. With _x0
                    // = 0 and crossings 10.2 and 14.8, cells 10 to 14 are filled, their centres
                    // running from 10.5 to 14.5.
                    var from = Mathf.Max(0, Mathf.CeilToInt(_crossings[k] - _x0 - 0.5f));
                    var to = Mathf.Min(_w - 1, Mathf.FloorToInt(_crossings[k + 1] - _x0 - 0.5f));
                    for (var c = from; c <= to; c++) _inside[r * _w + c] = true;
                }
            }
        }

        /// <summary>Chamfer distance from each cell to the nearest cell whose value in set is not want.</summary>
        private void Chamfer(bool[] set, bool want, float[] into)
        {
            var w = _w;
            var h = _h;
            // Cells equal to want start far away and the rest start at 0. The forward pass pulls
            // distances from the left and from above (straight 1, diagonal 1.4142), and the
            // backward pass from the right and from below. Together they approximate Euclidean
            // distance in cells, and a grid with no other cell stays at 1e6.
            for (var i = 0; i < into.Length; i++) into[i] = set[i] == want ? 1e6f : 0;
            for (var r = 0; r < h; r++)
                for (var c = 0; c < w; c++)
                {
                    var i = r * w + c;
                    if (into[i] == 0) continue;
                    var best = into[i];
                    if (c > 0) best = Mathf.Min(best, into[i - 1] + 1);
                    if (r > 0) best = Mathf.Min(best, into[i - w] + 1);
                    if (c > 0 && r > 0) best = Mathf.Min(best, into[i - w - 1] + 1.4142f);
                    if (c + 1 < w && r > 0) best = Mathf.Min(best, into[i - w + 1] + 1.4142f);
                    into[i] = best;
                }
            for (var r = h - 1; r >= 0; r--)
                for (var c = w - 1; c >= 0; c--)
                {
                    var i = r * w + c;
                    if (into[i] == 0) continue;
                    var best = into[i];
                    if (c + 1 < w) best = Mathf.Min(best, into[i + 1] + 1);
                    if (r + 1 < h) best = Mathf.Min(best, into[i + w] + 1);
                    if (c + 1 < w && r + 1 < h) best = Mathf.Min(best, into[i + w + 1] + 1.4142f);
                    if (c > 0 && r + 1 < h) best = Mathf.Min(best, into[i + w - 1] + 1.4142f);
                    into[i] = best;
                }
        }

        /// <summary>A road that comes to the rock is taken through where it does: what is cut away is taken out of the
        /// rock's outline first.</summary>
        private void Passes()
        {
            if (roads != RoadsMeet.CutThrough || Road.All.Count == 0) return;
            // Works in 4×4 blocks: an empty block is skipped, and a block with rock is tested once
            // at its centre pixel. For the block at left 8, top 4 that is pixel (_x0 + 10, _y0 +
            // 6).
            for (var top = 0; top < _h; top += 4)
                for (var left = 0; left < _w; left += 4)
                {
                    var filled = false;
                    for (var r = top; !filled && r < top + 4 && r < _h; r++)
                        for (var c = left; c < left + 4 && c < _w; c++)
                            if (_inside[r * _w + c]) { filled = true; break; }
                    if (!filled) continue;
                    var middle = World(_x0 + left + 2, _y0 + top + 2);
                    // A block is cleared whole if its centre lies closer than roadRoom to a road
                    // edge or stands over a bridge.
                    if (Road.EdgeDistance(middle) >= roadRoom && !Bridge.Over(middle)) continue;
                    for (var r = top; r < top + 4 && r < _h; r++)
                        for (var c = left; c < left + 4 && c < _w; c++) _inside[r * _w + c] = false;
                }
        }

        private Vector2 SeedPoint(int i, int j)
        {
            // Jittered grid points - Voronoi seeds.
            var across = columns / Pixel;
            var down = across * 0.62f;
            return new Vector2((i + 0.15f + 0.7f * Roll(i, j, seed + 11)) * across,
                               (j + 0.15f + 0.7f * Roll(i, j, seed + 29)) * down);
        }
    }
}
