/*
 * Procedurally grows pixel grass, flowers, reeds, crops and bushes in 8-unit square chunks around
 * the orthographic main camera. It also keeps per-chunk touch state that characters, fallen
 * bodies, loose items, blows and blade swings press, bend or cut. On most frames LateUpdate
 * advances the global wind offsets and weather values, stamps every contact into each chunk's
 * 64x64 state arrays, lets them relax, and uploads them into a small field texture set on every
 * row mesh. Keep then decides which chunks to build, reshow, shelve or retire, and steps the Make
 * iterator under a millisecond budget. Make surveys cells, grows plants into per-row lists and
 * packs each row into a half-float mesh. Chunks move between the live, stale-but-showing and
 * shelved dictionaries and pools of patches, textures and row objects. Static readers such as
 * FuelAt and Thicket answer from the same arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using static Core.Enums;
using Player;
using Unity.Collections;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using World;
using Random = UnityEngine.Random;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Only one instance exists: Begin creates it on a persistent object after the first scene
    /// loads, and every static entry point returns early or answers zero while _instance is
    /// missing.
    /// </summary>
    public class Grass : MonoBehaviour
    {
        /// <summary>
        /// Live chunks keyed by chunk coordinates (world position divided by Chunk and floored);
        /// only these are pressed, settled, queried by the static readers and counted toward the
        /// Grown bounds.
        /// </summary>
        private readonly Dictionary<Vector2Int, Patch> _patches = new();
        /// <summary>
        /// Chunks hidden after going unseen for over 3 seconds while more than KeepChunks were
        /// live; their rows and field survive, so coming back only reactivates them, and Shelve
        /// caps this set at ShelvedChunks.
        /// </summary>
        private readonly Dictionary<Vector2Int, Patch> _shelved = new();
        /// <summary>
        /// Chunks that a Regrow overlapped while they were live; their old rows stay drawn until
        /// Make finishes the replacement for the same key and calls Unshow, or until Keep drops
        /// them for leaving the range.
        /// </summary>
        private readonly Dictionary<Vector2Int, Patch> _showing = new();
        /// <summary>
        /// Scratch list so Keep can collect keys to unshow without changing _showing while
        /// enumerating it.
        /// </summary>
        private readonly List<Vector2Int> _unshow = new();
        /// <summary>
        /// Keys inside the visible rectangle with nothing built yet; Keep rebuilds it every frame
        /// and Work drains it before _ahead.
        /// </summary>
        private readonly List<Vector2Int> _wanted = new();
        /// <summary>
        /// Keys in the margin and lead area that still need building; Work only takes from it once
        /// _wanted is empty.
        /// </summary>
        private readonly List<Vector2Int> _ahead = new();
        /// <summary>
        /// Scratch list shared by Keep and Unstale; each clears it before filling it.
        /// </summary>
        private readonly List<Vector2Int> _gone = new();
        /// <summary>
        /// Wall-clock timer that Work checks against its millisecond budget between iterator steps.
        /// </summary>
        private readonly Stopwatch _clock = new();
        /// <summary>
        /// Shelter field for the chunk being built, filled by Covering on a worker or by its
        /// Building iterator on fallback, and read by Grow and PlaceBushes through At.
        /// </summary>
        private readonly Shelter.Field _shelter = new();
        /// <summary>
        /// Pools: patches keep their arrays, fields are the 64x64 textures and rows are mesh
        /// objects; Retire fills them, and Fresh, Make and BuildRow take from them.
        /// </summary>
        private readonly Stack<Patch> _sparePatches = new();
        private readonly Stack<Texture2D> _spareFields = new();
        private readonly Stack<GameObject> _spareRows = new();
        /// <summary>
        /// Set whenever _patches gains or loses members, so Grown rebuilds the union rectangle only
        /// when it is next asked after a change.
        /// </summary>
        bool _grownStale = true;
        /// <summary>
        /// The first time Held saw each ahead key overlapping a recent change. Keep empties it once
        /// Recent is empty, so a key is held at most HoldLongest from its first check.
        /// </summary>
        readonly Dictionary<Vector2Int, float> _heldSince = new();
        /// <summary>
        /// Item pickups and dropped shields collected by Gather once a second; Press stamps each of
        /// them every frame.
        /// </summary>
        readonly List<Component> _lying = new();
        /// <summary>
        /// Per lying object, its cached sprite renderers; Lying refreshes the cache at most once a
        /// second, and Gather returns entries unused for 2 seconds to _spareLooks.
        /// </summary>
        readonly Dictionary<Component, Looked> _looked = new();
        readonly Stack<Looked> _spareLooks = new();
        readonly List<Component> _lookGone = new();
        /// <summary>
        /// Shader property ids are hashed once here. _Field, _FieldRect and _State go per row
        /// through a property block; wind, drift, dew, dryness and wall-cut values are set
        /// globally.
        /// </summary>
        private static readonly int FieldId = Shader.PropertyToID("_Field");
        private static readonly int FieldRectId = Shader.PropertyToID("_FieldRect");
        private static readonly int WindId = Shader.PropertyToID("_GrassWind");
        private static readonly int GustDriftId = Shader.PropertyToID("_GustDrift");
        private static readonly int GlintDriftId = Shader.PropertyToID("_GlintDrift");
        private static readonly int StateId = Shader.PropertyToID("_State");
        private static readonly int DewId = Shader.PropertyToID("_GrassDew");
        private static readonly int DryId = Shader.PropertyToID("_GrassDry");
        private static readonly int WallsCutId = Shader.PropertyToID("_GrassWallsCut");
        /// <summary>
        /// Dryness from 0 to 1, static so it persists across scenes; Weather raises it while the
        /// ground is dry and lowers it while the ground is wet.
        /// </summary>
        private static float _dry = 0.15f;
        /// <summary>
        /// Profiler markers around the build stages, pressing and settling; they only label time
        /// and change no state.
        /// </summary>
        private static readonly ProfilerMarker MakeMarker = new("Grass.Make");
        private static readonly ProfilerMarker LookMarker = new("Grass.Make Look");
        private static readonly ProfilerMarker GroundMarker = new("Grass.Make Ground");
        private static readonly ProfilerMarker GrowMarker = new("Grass.Make Grow");
        private static readonly ProfilerMarker BushMarker = new("Grass.Make Bushes");
        private static readonly ProfilerMarker RowMarker = new("Grass.Make Rows");
        private static readonly ProfilerMarker SettleMarker = new("Grass.Settle");
        private static readonly ProfilerMarker PressMarker = new("Grass.Press");
        /// <summary>
        /// Rectangles queued by Regrow, paired by index with StaleSeq; Keep merges and processes
        /// both lists, then clears them together.
        /// </summary>
        private static readonly List<Rect> Stale = new();
        private static readonly List<int> StaleSeq = new();
        /// <summary>
        /// Stale rectangles after Merge, each with the highest sequence number among those it
        /// absorbed.
        /// </summary>
        private static readonly List<(Rect rect, int seq)> Changes = new();
        /// <summary>
        /// Processed change rectangles with the unscaled time Keep handled them, kept for HoldFor
        /// seconds; Held uses them to delay ahead builds over ground that just changed.
        /// </summary>
        private static readonly List<(Rect, float)> Recent = new();

        /// <summary>
        /// Last camera centre and smoothed camera velocity for Lead; _tracking stays false until
        /// the first sample, so the first frame doesn't read a jump from the origin.
        /// </summary>
        Vector2 _lastMiddle;
        Vector2 _velocity;
        bool _tracking;
        /// <summary>
        /// Extra world units built beyond the visible rectangle on every side.
        /// </summary>
        const float Ahead = 4f;

        /// <summary>
        /// Static so the static API can reach the one component; _material is shared by every row
        /// renderer.
        /// </summary>
        static Grass _instance;
        static Material _material;
        /// <summary>
        /// Wind offsets integrated each frame by Drift: x and y scroll, z and w sway, plus a
        /// separate glint offset, all published as shader globals.
        /// </summary>
        static Vector4 _gustDrift;
        static Vector2 _glintDrift;

        /// <summary>
        /// World units per chunk side; a chunk key times Chunk gives the chunk's lower-left corner.
        /// </summary>
        private const float Chunk = 8f;
        /// <summary>
        /// One art pixel in world units, 32 pixels per unit, so plant heights and offsets are
        /// counted in whole pixels.
        /// </summary>
        private const float Pixel = 1f / 32f;
        /// <summary>
        /// A survey cell is 8 pixels (0.25 units), so Cells is 8 / 0.25 = 32 cells per chunk side.
        /// </summary>
        private const float Cell = Pixel * 8f;
        private const int Cells = (int)(Chunk / Cell);
        /// <summary>
        /// Cut height meaning untouched grass, in world units. Cut arrays start here and regrow
        /// back toward it, and the field alpha stores cut / Uncut. Swing also reaches this far
        /// below the blade.
        /// </summary>
        private const float Uncut = 1.2f;
        /// <summary>
        /// A chunk is split into 32 horizontal rows of 0.25 units (32 x 0.25 = 8), and each row
        /// becomes its own mesh placed at its base y.
        /// </summary>
        const int Rows = 32;
        const float RowHeight = 0.25f;
        /// <summary>
        /// Field texels per chunk side: 8 / 64 = 0.125 units per texel, which is 4 art pixels.
        /// </summary>
        const int FieldSize = 64;
        /// <summary>
        /// Seconds of smoothed camera velocity to lead by.
        /// </summary>
        const float LookAhead = 1f;
        /// <summary>
        /// Above this many live chunks, Keep shelves those unseen for over 3 seconds.
        /// </summary>
        const int KeepChunks = 28;
        const int ShelvedChunks = 12;
        /// <summary>
        /// Per-frame build budgets in milliseconds: visible work, each extra visible chunk or idle
        /// ahead work, and ahead work while the camera moves fast.
        /// </summary>
        const double BudgetShowing = 3.0;
        const double BudgetAhead = 1.0;
        const double BudgetFast = 4.0;
        /// <summary>
        /// Cap on the lead in world units, scaled by Core.Detail.Ahead. Keep also compares it with
        /// the lead's squared length, so fast means a lead longer than 4 units.
        /// </summary>
        const float MostLead = 16f;

        /// <summary>
        /// The patch being built and its iterator. The patch sits in none of the dictionaries until
        /// Make finishes, and Abandon retires it.
        /// </summary>
        Patch _made;
        IEnumerator _making;
        /// <summary>
        /// Sentinel that Make yields while the cover worker runs; on seeing it, Work stops stepping
        /// for the frame.
        /// </summary>
        static readonly object WaitingForWorker = new();
        MaterialPropertyBlock _block;

        /// <summary>
        /// Clipping particles still allowed this frame; LateUpdate resets it to 8, and every CutAt
        /// call draws from it.
        /// </summary>
        static int _clippings;
        bool _bare;
        /// <summary>
        /// Counts Regrow calls. A patch stores the value when its build starts reading the world,
        /// so Overlapped can tell whether a change came after that read.
        /// </summary>
        static int _seq;
        /// <summary>
        /// Seconds a Recent entry lasts; Survey also treats water deeper than this value as
        /// covering the cell.
        /// </summary>
        const float HoldFor = 0.3f;
        const float HoldLongest = 1f;
        /// <summary>
        /// Cut height regained per second, so a cell cut to one pixel needs about (1.2 - 0.03) /
        /// 0.004 = 292 seconds to stand fully again; Settle also zeroes live values below it.
        /// </summary>
        const float RegrowPerSecond = 0.004f;
        /// <summary>
        /// Patch hit last by CutAt, saving dictionary lookups while a cut scans down one column;
        /// Swing clears it on each call.
        /// </summary>
        Patch _lastCut;
        float _nextLying;
        /// <summary>
        /// Random source seeded from the chunk key in Make and reseeded in PlaceBushes. Every
        /// growth helper draws from it through R, so the order of calls fixes the layout.
        /// </summary>
        System.Random _roll;
        /// <summary>
        /// Patch whose tallest, blades, tips, petals and crop arrays the growth helpers write into.
        /// </summary>
        Patch _growing;
        /// <summary>
        /// Bush kinds from 10 up name a BigBush species as kind - 10; 21 is bracken, drawn as a
        /// fern.
        /// </summary>
        const int SpeciesBase = 10;
        const int Bracken = 21;
        /// <summary>
        /// Cover map for the chunk being built. Culled drops plants it hides entirely, and
        /// HiddenCut feeds the partial hide height.
        /// </summary>
        GrassCover.Map _cover;

        /// <summary>
        /// Filled by Look for the chunk being built: nearby volumes, the ground-level solids with
        /// their bounds, and raised volumes treated as tree crowns.
        /// </summary>
        static readonly List<WorldLight.HeightVolume> Near = new();
        static readonly List<WorldLight.HeightVolume> Solid = new();
        static readonly List<Rect> SolidBounds = new();
        static readonly List<(Vector2 at, float size)> Canopies = new();
        /// <summary>
        /// Union of the rectangles of every non-empty live chunk, valid only while _anyGrown is
        /// true.
        /// </summary>
        Rect _grown;
        bool _anyGrown;
        MaterialPropertyBlock _rebind;

        /// <summary>
        /// True while visible chunks wait to be built or a build is running, unless the place is
        /// bare ground.
        /// </summary>
        public static bool Busy =>
            _instance != null && !BareGround.Here &&
            (_instance._wanted.Count > 0 || _instance._making != null);

        /// <summary>
        /// Smooths the observed camera velocity with a time-constant blend and turns it into a
        /// lead. At 60 fps the blend factor is 1 - e^(-4/60), about 0.064. At 6 units per second
        /// with Detail.Ahead 1 it returns a 6-unit lead, capped at 16.
        /// </summary>
        Vector2 Lead(Vector2 middle, float dt)
        {
            if (_tracking && dt > 0)
            {
                var seen = (middle - _lastMiddle) / dt;
                // Steps faster than 80 units per second (squared 6400) count as a teleport, and
                // the velocity is pulled toward zero instead.
                if (seen.sqrMagnitude > 6400f) seen = Vector2.zero;
                _velocity = Vector2.Lerp(_velocity, seen, 1 - Mathf.Exp(-dt * 4f));
            }

            _lastMiddle = middle;
            _tracking = true;
            return Vector2.ClampMagnitude(_velocity * LookAhead * Core.Detail.Ahead, MostLead * Core.Detail.Ahead);
        }

        /// <summary>
        /// Runs once after the first scene loads; a headless run or a missing Grass shader leaves
        /// no instance, so the whole system stays inert.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (Core.Headless.Active || _instance) return;
            var shader = Resources.Load<Shader>("Grass");
            if (!shader) return;
            _material = new Material(shader)
            {
                name = "Grass",
                hideFlags = HideFlags.DontSave
            };
            var holder = new GameObject("Grass");
            // The holder survives scene loads, so built chunks and pools carry over.
            DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<Grass>();
        }

        /// <summary>
        /// Paired with OnDisable, so a disabled component gets no state-texture updates.
        /// </summary>
        void OnEnable() => GroundState.StateChanged += OnStateChanged;
        void OnDisable() => GroundState.StateChanged -= OnStateChanged;

        /// <summary>
        /// A key can sit in more than one collection at once, for example _showing and the build in
        /// progress, so each one is checked rather than stopping at the first match.
        /// </summary>
        void OnStateChanged(Vector2Int key, Texture2D state)
        {
            if (_patches.TryGetValue(key, out var patch)) Rebind(patch, state);
            if (_shelved.TryGetValue(key, out patch)) Rebind(patch, state);
            if (_showing.TryGetValue(key, out patch)) Rebind(patch, state);
            // The patch being made is outside all three, and its rows already hold
            // what this answer changes.
            if (_made != null && _made.key == key) Rebind(_made, state);
        }

        /// <summary>
        /// Reads each row's existing block first, so the field texture and rect set by BuildRow
        /// stay and only _State is replaced.
        /// </summary>
        void Rebind(Patch patch, Texture2D state)
        {
            _rebind ??= new MaterialPropertyBlock();
            foreach (var row in patch.rows)
            {
                if (row == null || !row.TryGetComponent(out MeshRenderer mesh)) continue;
                mesh.GetPropertyBlock(_rebind);
                _rebind.SetTexture(StateId, state);
                mesh.SetPropertyBlock(_rebind);
            }
        }

        /// <summary>
        /// Floors each axis, so (-0.5, 9) gives key (-1, 1) rather than (0, 1).
        /// </summary>
        static Vector2Int KeyOf(Vector2 world) =>
            new(Mathf.FloorToInt(world.x / Chunk), Mathf.FloorToInt(world.y / Chunk));

        /// <summary>
        /// Coarse test against the union rectangle with a margin. It can pass over gaps between
        /// chunks; the callers then look up each chunk anyway.
        /// </summary>
        bool Reaches(Vector2 min, Vector2 max, float margin) =>
            Grown() && max.x + margin >= _grown.xMin && min.x - margin <= _grown.xMax &&
            max.y + margin >= _grown.yMin && min.y - margin <= _grown.yMax;

        /// <summary>
        /// Recomputed only after _grownStale is set. Empty chunks don't widen it, and with none
        /// left it returns false, so Press and the tread calls skip all work.
        /// </summary>
        bool Grown()
        {
            if (_grownStale)
            {
                _grownStale = false;
                _anyGrown = false;
                foreach (var patch in _patches.Values)
                {
                    if (patch.empty) continue;
                    var rect = new Rect((Vector2)patch.key * Chunk, Vector2.one * Chunk);
                    _grown = _anyGrown
                        ? Rect.MinMaxRect(Mathf.Min(_grown.xMin, rect.xMin), Mathf.Min(_grown.yMin, rect.yMin),
                            Mathf.Max(_grown.xMax, rect.xMax), Mathf.Max(_grown.yMax, rect.yMax))
                        : rect;
                    _anyGrown = true;
                }
            }

            return _anyGrown;
        }

        /// <summary>
        /// Integrates the offsets rather than computing them from time, so a change of wind
        /// direction bends their path instead of making it jump. With no wind the direction is
        /// right, scroll advances 0.6 units per second and glint 4.
        /// </summary>
        static void Drift()
        {
            var wind = ClothPhysics.WeatherWind / 12f;
            var strength = wind.magnitude;
            var dt = Time.deltaTime;
            var toward = strength > 0.0001f ? wind / strength : Vector2.right;
            var scroll = toward * ((0.6f + strength * Uncut) * dt);
            var sway = toward * ((0.3f + strength * 0.8f) * dt);
            _gustDrift += new Vector4(scroll.x, scroll.y, sway.x, sway.y);
            _glintDrift += toward * ((4f + strength * 8f) * dt);
            Shader.SetGlobalVector(GustDriftId, _gustDrift);
            Shader.SetGlobalVector(GlintDriftId, _glintDrift);
        }

        /// <summary>
        /// Drift runs before the bare-ground check so the wind offsets keep moving everywhere;
        /// everything after it is skipped on bare ground.
        /// </summary>
        private void LateUpdate()
        {
            Drift();
            if (BareGround.Skip(this, ref _bare)) return;
            // Caps dt at 0.05 so one long frame can't settle or regrow several seconds of grass at
            // once.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);
            _clippings = 8;
            Shader.SetGlobalVector(WindId, ClothPhysics.WeatherWind / 12f);
            Weather();
            // Press runs before Settle so marks made this frame reach the field texture in the
            // same frame; Keep runs last because it may retire or shelve patches.
            if (Grown())
                using (PressMarker.Auto()) Press(dt);
            using (SettleMarker.Auto())
                foreach (var patch in _patches.Values) Settle(patch, dt);
            Keep();
        }

        /// <summary>
        /// Recomputes gust strength on the CPU from the same two noise octaves. The offset is
        /// direction times time since level load times speed rather than an integral, so it follows
        /// _gustDrift only while the wind stays steady. The smoothstep maps noise below 0.35 to 0
        /// and above 0.85 to 1, and 0.6 gives 0.5.
        /// </summary>
        public static float GustAt(Vector2 world)
        {
            var wind = ClothPhysics.WeatherWind / 12f;
            var strength = wind.magnitude;
            var drift = (strength > 0.0001f ? wind / strength : Vector2.right) *
                        (Time.timeSinceLevelLoad * (0.6f + strength * Uncut));
            var gust = GustNoise(world * 0.28f - drift) * 0.65f +
                       GustNoise(world * 0.7f - drift * 1.6f + Vector2.one * 17) * 0.35f;
            return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.35f, 0.85f, gust));
        }

        /// <summary>
        /// Returns a value in [0, 1) that depends only on p, so the same lattice point always gets
        /// the same value.
        /// </summary>
        static float GustHash(Vector2 p)
        {
            p = new Vector2(Frac(p.x * 123.34f), Frac(p.y * 456.21f));
            float dot = Vector2.Dot(p, p + Vector2.one * 45.32f);
            p += Vector2.one * dot;
            return Frac(p.x * p.y);
        }

        static float Frac(float x) => x - Mathf.Floor(x);

        /// <summary>
        /// Value noise: hashes the four corners of the unit cell and blends them with 3f^2 - 2f^3
        /// weights, which keeps the slope continuous across cell edges.
        /// </summary>
        static float GustNoise(Vector2 p)
        {
            var cell = new Vector2(Mathf.Floor(p.x), Mathf.Floor(p.y));
            var f = p - cell;
            f = new Vector2(f.x * f.x * (3 - 2 * f.x), f.y * f.y * (3 - 2 * f.y));
            var lower = Mathf.Lerp(GustHash(cell), GustHash(cell + Vector2.right), f.x);
            var upper = Mathf.Lerp(GustHash(cell + Vector2.up), GustHash(cell + Vector2.one), f.x);
            return Mathf.Lerp(lower, upper, f.y);
        }

        /// <summary>
        /// Without a clock, dew stays 0 and dryness doesn't change; rain and ground wetness are
        /// read either way.
        /// </summary>
        static void Weather()
        {
            var clock = WorldClock.Instance;
            var rain = WeatherSystem.Instance != null ? WeatherSystem.Instance.Rain : 0f;
            var wet = GroundWet.Level;
            var dew = 0f;
            if (clock != null)
            {
                var hours = clock.Hours;
                // Dew rises over the 1.5 hours before dawnStart and fades over the 2.5 hours after
                // dayStart; the minimum of the two ramps gives a flat top between them.
                dew = Mathf.Min(Mathf.InverseLerp(clock.dawnStart - 1.5f, clock.dawnStart, hours),
                    1 - Mathf.InverseLerp(clock.dayStart, clock.dayStart + 2.5f, hours));
                var minutes = clock.DeltaMinutes;
                // Dry ground gains minutes / 4320, so 0 to 1 takes 4320 in-game minutes, three
                // days. Wet ground loses minutes times wetness / 120, so at wetness 1 full dryness
                // falls to 0 in 120 minutes.
                if (wet < 0.05f) _dry = Mathf.Min(1, _dry + minutes / 4320f);
                else _dry = Mathf.Max(0, _dry - minutes * wet / 120f);
            }

            // Ground that is wet but not being rained on still reads as dew, up to 0.6.
            Shader.SetGlobalFloat(DewId, Mathf.Max(Mathf.Clamp01(dew), wet * (1 - rain) * 0.6f));
            Shader.SetGlobalFloat(WallsCutId, CastleArea.Cutting);
            Shader.SetGlobalFloat(DryId, _dry);
        }

        /// <summary>
        /// Highest standing height (grown height capped by cut) in the 3x3 texels around the point,
        /// 0.375 units across. Neighbours that fall into another chunk are skipped rather than
        /// looked up. Under five pixels, about 0.16 units, counts as no fuel.
        /// </summary>
        public static float FuelAt(Vector2 at)
        {
            if (_instance == null || !_instance._patches.TryGetValue(KeyOf(at), out var patch) ||
                patch.empty || patch.field == null) return 0;
            var step = Chunk / FieldSize;
            var most = 0f;
            for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                var near = at + new Vector2(dx, dy) * step;
                if (KeyOf(near) != patch.key) continue;
                var spot = FieldIndex(patch, near);
                most = Mathf.Max(most, Mathf.Min(patch.tallest[spot], patch.cut[spot]));
            }

            return most > Pixel * 5 ? most : 0;
        }

        /// <summary>
        /// Weighted mean standing height over 5x5 texels, scaled so sparse grass reads low, then
        /// raised to any bush profile under the feet. Each texel weighs blades / 2, up to 1, and
        /// the divisor is at least about 15. Five full texels 0.4 tall give 2.0 / 15, about 0.13.
        /// </summary>
        public static float Thicket(Vector2 feet)
        {
            if (_instance == null || !_instance._patches.TryGetValue(KeyOf(feet), out var patch) ||
                patch.empty || patch.field == null) return 0;
            var step = Chunk / FieldSize;
            var sum = 0f;
            var weight = 0f;
            for (var dy = -2; dy <= 2; dy++)
            for (var dx = -2; dx <= 2; dx++)
            {
                var near = feet + new Vector2(dx, dy) * step;
                if (KeyOf(near) != patch.key) continue;
                var spot = FieldIndex(patch, near);
                var blades = Mathf.Clamp01(patch.blades[spot] / 2f);
                sum += Mathf.Min(patch.tallest[spot], patch.cut[spot]) * blades *
                       (1 - (patch.crop[spot] ? patch.trodden[spot] * 0.75f : 0));
                weight += blades;
            }

            var height = sum / Mathf.Max(weight, 15.000001f);
            // Bushes use a half-ellipse profile across their spread and only count within 0.25
            // units above or below the root, capped by the cut value at the feet.
            foreach (var (root, spread, tall, _) in patch.bushes)
            {
                var across = (feet.x - root.x) / spread;
                if (Mathf.Abs(across) >= 1 || Mathf.Abs(feet.y - root.y) > 0.25f) continue;
                var top = tall * Mathf.Sqrt(1 - across * across);
                height = Mathf.Max(height, Mathf.Min(top, patch.cut[FieldIndex(patch, feet)]));
            }

            return height;
        }

        /// <summary>
        /// True when any plant was recorded in the texel under the point; cut or trodden plants
        /// still count.
        /// </summary>
        public static bool GrowsAt(Vector2 at)
        {
            if (_instance == null || !_instance._patches.TryGetValue(KeyOf(at), out var patch) ||
                patch.empty || patch.field == null) return false;
            return patch.blades[FieldIndex(patch, at)] > 0;
        }

        /// <summary>
        /// Takes up to 16 random points in the circle, using Unity's shared random state, and
        /// accepts the first texel holding petals whose cut is at least 80% of its tallest, so cut
        /// flowers don't count. The returned point is the texel centre.
        /// </summary>
        public static bool FlowerNear(Vector2 around, float radius, out Vector2 flower, out float high)
        {
            flower = around;
            high = 0;
            if (_instance == null) return false;
            for (var ask = 0; ask < 16; ask++)
            {
                var tried = around + Random.insideUnitCircle * radius;
                if (!_instance._patches.TryGetValue(KeyOf(tried), out var patch) || patch.empty ||
                    patch.field == null) continue;
                var spot = FieldIndex(patch, tried);
                if (patch.petals[spot].a == 0 || patch.cut[spot] < patch.tallest[spot] * 0.8f) continue;
                var step = Chunk / FieldSize;
                flower = (Vector2)patch.key * Chunk +
                         new Vector2(spot % FieldSize + 0.5f, spot / FieldSize + 0.5f) * step;
                high = patch.tallest[spot];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cuts one texel down to two pixels and clears its petals; marking it active and touching
        /// it lets Settle regrow it and upload the change.
        /// </summary>
        public static void Scorch(Vector2 at)
        {
            if (!_instance || !_instance._patches.TryGetValue(KeyOf(at), out var patch) ||
                patch.empty || patch.field == null) return;
            var spot = FieldIndex(patch, at);
            patch.cut[spot] = Pixel * 2;
            patch.petals[spot] = default;
            patch.active = true;
            patch.Touch(spot % FieldSize, spot / FieldSize, spot % FieldSize, spot / FieldSize);
        }

        /// <summary>
        /// The same stamp Press gives characters, for callers that move something themselves: an
        /// ellipse of radius by 0.7 radius, full press, and treading that grows with speed. Above
        /// 0.4 units per second it also wears the ground state.
        /// </summary>
        public static void Tread(Vector2 at, float radius, Vector2 velocity, float dt)
        {
            if (!_instance || !_instance.Reaches(at, at, radius)) return;
            _instance.Stamp(at, radius, radius * 0.7f, 1, velocity.magnitude * 0.25f * dt, velocity.x);
            _instance.Rustle(at, velocity, dt);
            if (velocity.magnitude > 0.4f)
                GroundState.Wear(at, 0.08f, velocity.magnitude * 0.006f * dt);
        }

        /// <summary>
        /// Very weak blows are ignored; the reach test uses the larger of the two radii.
        /// </summary>
        public static void Blow(Vector2 at, float wide, float deep, Vector2 way, float strength)
        {
            if (!_instance || strength <= 0.01f || !_instance.Reaches(at, at, Mathf.Max(wide, deep)))
                return;
            _instance.Bend(at, wide, deep, strength * 0.45f, way.x);
        }

        /// <summary>
        /// Like Stamp but without treading: raises live to falloff times press and leans each texel
        /// toward the travel direction and away from the centre. The Perlin term, scrolled by time,
        /// keeps 60 to 100% of the falloff, so the push is uneven rather than a smooth oval.
        /// </summary>
        void Bend(Vector2 at, float wide, float deep, float press, float going)
        {
            var low = KeyOf(at - new Vector2(wide, deep));
            var high = KeyOf(at + new Vector2(wide, deep));
            for (var y = low.y; y <= high.y; y++)
            for (var x = low.x; x <= high.x; x++)
            {
                // The texel rectangle is clamped to the chunk, and Touch widens the patch's dirty
                // region before writing so Settle will visit these texels.
                if (!_patches.TryGetValue(new Vector2Int(x, y), out var patch) || patch.empty) continue;
                var origin = new Vector2(x, y) * Chunk;
                var step = Chunk / FieldSize;
                var left = Mathf.Max(0, Mathf.FloorToInt((at.x - wide - origin.x) / step));
                var right = Mathf.Min(FieldSize - 1, Mathf.CeilToInt((at.x + wide - origin.x) / step));
                var bottom = Mathf.Max(0, Mathf.FloorToInt((at.y - deep - origin.y) / step));
                var top = Mathf.Min(FieldSize - 1, Mathf.CeilToInt((at.y + deep - origin.y) / step));
                if (left > right || bottom > top) continue;
                patch.Touch(left, bottom, right, top);
                for (var sample = bottom; sample <= top; sample++)
                for (var column = left; column <= right; column++)
                {
                    var cell = origin + new Vector2(column + 0.5f, sample + 0.5f) * step;
                    var rx = (cell.x - at.x) / wide;
                    var ry = (cell.y - at.y) / deep;
                    var spread = rx * rx + ry * ry;
                    // Texels outside the ellipse, where rx^2 + ry^2 >= 1, are left alone.
                    if (spread >= 1) continue;
                    var falloff = (1 - spread) * (0.6f + 0.4f * Mathf.PerlinNoise(cell.x * 3 + Time.time * 4, cell.y * 3));
                    var spot = sample * FieldSize + column;
                    // Takes the max rather than adding, so overlapping pushes never exceed the
                    // strongest one.
                    patch.live[spot] = Mathf.Max(patch.live[spot], falloff * press);
                    patch.lean[spot] =
                        Mathf.Lerp(patch.lean[spot], Mathf.Clamp(going * 1.5f + rx * 0.6f, -1, 1), falloff * 0.4f);
                    patch.active = true;
                }
            }
        }

        /// <summary>
        /// Passes press 0, so Stamp leaves live untouched (it keeps the max) and only treads and
        /// leans the grass under the wound.
        /// </summary>
        public static void Bleed(Vector2 at, float amount)
        {
            if (!_instance) return;
            GroundState.Blood(at, 0.04f + amount * 0.03f, 0.3f * amount);
            _instance.Stamp(at, 0.06f + amount * 0.04f, 0.04f + amount * 0.02f, 0, 0.4f * amount, 0);
        }

        /// <summary>
        /// Clamped, so points just outside the chunk map to the edge texel. Example: chunk (1, 0)
        /// at (9.3, 0.2) gives local (1.3, 0.2), column 10, row 1 and index 74.
        /// </summary>
        static int FieldIndex(Patch patch, Vector2 at)
        {
            var local = at - (Vector2)patch.key * Chunk;
            var step = Chunk / FieldSize;
            var column = Mathf.Clamp(Mathf.FloorToInt(local.x / step), 0, FieldSize - 1);
            return Mathf.Clamp(Mathf.FloorToInt(local.y / step), 0, FieldSize - 1) * FieldSize + column;
        }

        /// <summary>
        /// The nav grid is marked dirty even when no instance exists; the rectangle and a new
        /// sequence number wait for the next Keep.
        /// </summary>
        public static void Regrow(Rect ground)
        {
            Core.NavGrid.Dirty(ground);
            if (_instance == null) return;
            Stale.Add(ground);
            StaleSeq.Add(++_seq);
        }

        /// <summary>
        /// Per-frame chunk management in this order: expire old change records, apply queued
        /// regrows, pick which chunks to build, spend the build budget, then shelve unseen chunks.
        /// </summary>
        private void Keep()
        {
            var camera = Camera.main;
            var now = Time.unscaledTime;
            // Recent is appended in time order, so the expired entries form a prefix.
            var expired = 0;
            while (expired < Recent.Count && now - Recent[expired].Item2 >= HoldFor) expired++;
            Recent.RemoveRange(0, expired);
            // With nothing recent, held times are forgotten, and the next change starts fresh
            // holds.
            if (Recent.Count == 0) _heldSince.Clear();
            if (Stale.Count > 0)
            {
                // Live patches built before a change move to _showing so their rows stay up until
                // a rebuild replaces them. Shelved ones are simply retired, and a build in
                // progress that read the world too early is abandoned.
                Merge();
                Unstale(_patches, true);
                Unstale(_shelved, false);
                if (_made != null && Overlapped(_made)) Abandon();
                foreach (var (rect, _) in Changes) Recent.Add((rect, now));
                Stale.Clear();
                StaleSeq.Clear();
            }

            // Without an orthographic main camera nothing new is queued, but chunks already built
            // stay.
            if (camera == null || !camera.orthographic)
            {
                _wanted.Clear();
                return;
            }

            // Half the view plus one unit of margin on each axis; the top reaches one unit further
            // than the bottom.
            var high = camera.orthographicSize + 1f;
            var wide = camera.orthographicSize * camera.aspect + 1f;
            var middle = (Vector2)camera.transform.position;
            var low = KeyOf(middle - new Vector2(wide, high));
            var top = KeyOf(middle + new Vector2(wide, high + 1f));
            var lead = Lead(middle, Time.deltaTime);
            // The build range covers the view plus Ahead, stretched only in the direction of the
            // lead: a negative lead component extends the minimum and a positive one the maximum.
            var from = KeyOf(middle + Vector2.Min(lead, Vector2.zero) - new Vector2(wide + Ahead, high + Ahead));
            var to = KeyOf(middle + Vector2.Max(lead, Vector2.zero) + new Vector2(wide + Ahead, high + 1f + Ahead));
            var fast = lead.sqrMagnitude > MostLead;
            _wanted.Clear();
            _ahead.Clear();
            for (var y = from.y; y <= to.y; y++)
            for (var x = from.x; x <= to.x; x++)
            {
                var key = new Vector2Int(x, y);
                // Live chunks in range are marked seen now, which is what later keeps them from
                // being shelved.
                if (_patches.TryGetValue(key, out var patch)) patch.seen = Time.time;
                else if (_shelved.TryGetValue(key, out var shelved))
                {
                    _shelved.Remove(key);
                    Unshelve(shelved);
                }
                else if (_made == null || _made.key != key)
                {
                    var showing = x >= low.x && x <= top.x && y >= low.y && y <= top.y;
                    // While fast, off-screen keys whose centre lies behind the camera relative to
                    // the lead (negative dot product) are skipped.
                    if (showing || !fast ||
                        Vector2.Dot((Vector2)key * Chunk + Vector2.one * (Chunk * 0.5f) - middle, lead) >= 0)
                        (showing ? _wanted : _ahead).Add(key);
                }
            }

            // A build more than one chunk outside the range is dropped, and its rows go back to
            // the pools.
            if (_made != null &&
                (_made.key.x < from.x - 1 || _made.key.x > to.x + 1 || _made.key.y < from.y - 1 || _made.key.y > to.y + 1))
                Abandon();

            // Out-of-range stale copies are retired even though no replacement was built.
            if (_showing.Count > 0)
            {
                _unshow.Clear();
                foreach (var key in _showing.Keys)
                    if (key.x < from.x - 1 || key.x > to.x + 1 || key.y < from.y - 1 || key.y > to.y + 1)
                        _unshow.Add(key);
                foreach (var key in _unshow) Unshow(key);
            }

            // Visible work gets 3 ms plus 1 ms per extra visible chunk, at most 5 ms: three wanted
            // chunks give min(5, 3 + 2) = 5. Otherwise it gets 4 ms while fast and 1 ms when idle.
            var urgent = _wanted.Count > 0 || _made != null && _made.key.x >= low.x && _made.key.x <= top.x &&
                _made.key.y >= low.y && _made.key.y <= top.y;
            var want = urgent
                ? Math.Min(5.0, BudgetShowing + BudgetAhead * Math.Max(0, _wanted.Count - 1))
                : fast ? BudgetFast : BudgetAhead;
            // Centres are in chunk units; the ahead centre is shifted by the full lead while fast
            // and by half of it otherwise.
            Work(Core.FrameBudget.Spend(want, urgent ? 2.0 : fast ? 2.5 : 0.25), middle / Chunk,
                (middle + (fast ? lead : lead * 0.5f)) / Chunk);
            // Shelving starts only above KeepChunks live chunks, and then takes every chunk unseen
            // for more than 3 seconds.
            if (_patches.Count <= KeepChunks) return;
            _gone.Clear();
            foreach (var patch in _patches.Values)
                if (Time.time - patch.seen > 3f) _gone.Add(patch.key);
            foreach (var key in _gone)
            {
                Shelve(_patches[key]);
                _patches.Remove(key);
            }

            _grownStale |= _gone.Count > 0;
        }

        /// <summary>
        /// Steps the build iterator until the time budget is used, starting a new build from
        /// _wanted before _ahead whenever none is running. A finished iterator clears _made, so the
        /// next pass of the loop picks another key.
        /// </summary>
        private void Work(double budget, Vector2 centre, Vector2 aheadCentre)
        {
            // While the loading screen is up, the budget is at least 8 ms.
            if (UI.Pixel.LoadingScreen.IsUp) budget = Math.Max(budget, BudgetAhead * 8);
            if (_making == null && _wanted.Count == 0 && _ahead.Count == 0) return;
            using var timer = BuildTimes.Time("Grass.Make");
            using var ticks = MakeMarker.Auto();
            _clock.Restart();
            while (_clock.Elapsed.TotalMilliseconds < budget)
            {
                if (_making == null)
                {
                    var from = _wanted.Count > 0 ? _wanted : _ahead;
                    if (from.Count == 0) break;
                    // The key leaves its list and any held time it had, and Fresh supplies a
                    // cleared or new patch for it.
                    var key = Next(from, from == _wanted ? centre : aheadCentre, from == _ahead);
                    from.Remove(key);
                    _heldSince.Remove(key);
                    _made = Fresh();
                    _making = Make(key, _made);
                }

                // Stopping on the sentinel ends the frame's work while the worker thread runs.
                if (_making.MoveNext()) { if (_making.Current == WaitingForWorker) break; }
                else { _making = null; _made = null; BuildTimes.Time("Grass.Patch").Dispose(); }
            }
        }

        /// <summary>
        /// Returns the key closest to centre, except that in the ahead list any key that isn't held
        /// beats every held key; held keys are chosen only when all are held. For _wanted, ahead is
        /// false, so nothing is held and only distance counts.
        /// </summary>
        private Vector2Int Next(List<Vector2Int> from, Vector2 centre, bool ahead)
        {
            var key = from[0];
            var distance = float.MaxValue;
            // Records whether the current best is held; starting at true lets the first key
            // replace the placeholder distance. A candidate with the same held state wins on
            // distance; one with a different state wins only when the current best is held.
            var cool = true;
            foreach (var one in from)
            {
                // Distance in chunk units from the chunk's centre, matching the centres Work
                // passes.
                var c = ((Vector2)one + Vector2.one * 0.5f - centre).sqrMagnitude;
                var held = ahead && Held(one);
                if (held == cool ? c < distance : cool)
                {
                    key = one; distance = c; cool = held;
                }
            }

            return key;
        }

        /// <summary>
        /// A key is held when its chunk overlaps a recent change, for up to HoldLongest after the
        /// first time it was asked about; the first call records that start time.
        /// </summary>
        bool Held(Vector2Int key)
        {
            if (Recent.Count == 0) return false;
            var rect = new Rect((Vector2)key * Chunk, Vector2.one * Chunk);
            var wanted = false;
            foreach (var (r, _) in Recent)
                if (rect.Overlaps(r)) { wanted = true; break; }
            if (!wanted) return false;
            var now = Time.unscaledTime;
            if (!_heldSince.TryGetValue(key, out var since)) _heldSince[key] = since = now;
            return now - since < HoldLongest;
        }

        /// <summary>
        /// Reduces the queued rectangles to a set where none contains another, keeping the highest
        /// sequence number each one covered. Example: A with seq 5, then B inside A with seq 6,
        /// leaves A with seq 6. A later rectangle that contains earlier ones removes them and takes
        /// their seq. Partial overlaps stay separate entries.
        /// </summary>
        static void Merge()
        {
            Changes.Clear();
            for (var i = 0; i < Stale.Count; i++)
            {
                var rect = Stale[i];
                var seq = StaleSeq[i];
                var absorbed = false;
                for (var j = 0; j < Changes.Count; j++)
                {
                    var (other, seen) = Changes[j];
                    if (Holds(other, rect)) { Changes[j] = (other, Mathf.Max(seen, seq)); absorbed = true; break; }
                    if (Holds(rect, other))
                    {
                        seq = Mathf.Max(seq, seen);
                        // Removes by swapping the last entry in; j-- makes the loop test the entry
                        // that was swapped in.
                        Changes[j] = Changes[^1];
                        Changes.RemoveAt(Changes.Count - 1);
                        j--;
                    }
                }

                if (!absorbed) Changes.Add((rect, seq));
            }
        }

        /// <summary>
        /// Inclusive, so equal rectangles hold each other and a duplicate is absorbed into the
        /// first.
        /// </summary>
        static bool Holds(Rect outer, Rect inner) =>
            outer.xMin <= inner.xMin && outer.yMin <= inner.yMin &&
            outer.xMax >= inner.xMax && outer.yMax >= inner.yMax;

        /// <summary>
        /// True when a change with a sequence number above the patch's readSeq overlaps its square.
        /// A patch still waiting for the worker has readSeq int.MaxValue from Fresh, so it never
        /// counts as overlapped.
        /// </summary>
        static bool Overlapped(Patch patch)
        {
            var rect = new Rect((Vector2)patch.key * Chunk, Vector2.one * Chunk);
            foreach (var (rect2, seq) in Changes)
                if (patch.readSeq < seq && rect.Overlaps(rect2)) return true;
            return false;
        }

        /// <summary>
        /// Removes overlapped patches from the given dictionary. For live patches, the first
        /// overlapped copy of a key moves to _showing; if one is already showing, the newer live
        /// copy is retired instead.
        /// </summary>
        void Unstale(Dictionary<Vector2Int, Patch> patches, bool shown)
        {
            _gone.Clear();
            foreach (var (key, patch) in patches)
                if (Overlapped(patch)) _gone.Add(key);
            foreach (var key in _gone)
            {
                if (shown && !_showing.ContainsKey(key)) _showing[key] = patches[key];
                else Retire(patches[key]);
                patches.Remove(key);
            }

            _grownStale |= _gone.Count > 0;
        }

        /// <summary>
        /// Retires a stale copy once its replacement exists or it leaves the range; a missing key
        /// does nothing.
        /// </summary>
        void Unshow(Vector2Int key)
        {
            if (!_showing.TryGetValue(key, out var patch)) return;
            _showing.Remove(key);
            Retire(patch);
        }

        /// <summary>
        /// Retires whatever rows the unfinished build made and drops the iterator; a running cover
        /// worker keeps going, and the next Make waits for it.
        /// </summary>
        void Abandon()
        {
            if (_made != null) Retire(_made);
            _made = null;
            _making = null;
        }

        /// <summary>
        /// Hides the rows, records the time, then evicts the earliest shelved patch until at most
        /// ShelvedChunks remain. The scan is linear, but the set holds at most 13 entries.
        /// </summary>
        void Shelve(Patch patch)
        {
            foreach (var row in patch.rows) if (row != null) row.SetActive(false);
            patch.shelved = Time.time;
            _shelved[patch.key] = patch;
            while (_shelved.Count > ShelvedChunks)
            {
                Patch oldest = null;
                foreach (var other in _shelved.Values)
                    if (oldest == null || other.shelved < oldest.shelved) oldest = other;
                _shelved.Remove(oldest.key);
                Retire(oldest);
            }
        }

        /// <summary>
        /// Unshows any stale copy of the key first, so two versions never draw at once. Each row's
        /// _State texture is set again from GroundState before the row is shown.
        /// </summary>
        void Unshelve(Patch patch)
        {
            Unshow(patch.key);
            patch.seen = Time.time;
            _patches[patch.key] = patch;
            _grownStale = true;
            var state = GroundState.TextureOf(patch.key);
            _block ??= new MaterialPropertyBlock();
            foreach (var row in patch.rows)
                if (row != null)
                {
                    row.SetActive(true);
                    if (state != null && row.TryGetComponent(out MeshRenderer mesh))
                    {
                        mesh.GetPropertyBlock(_block);
                        _block.SetTexture(StateId, state);
                        mesh.SetPropertyBlock(_block);
                    }
                }
        }

        /// <summary>
        /// Deactivates the rows and pools them, along with the field texture and the patch itself.
        /// The patch's arrays stay allocated for Fresh to clear; bushes and flags are left until
        /// Fresh resets them.
        /// </summary>
        void Retire(Patch patch)
        {
            foreach (var row in patch.rows)
                if (row != null) { row.SetActive(false); _spareRows.Push(row); }
            patch.rows.Clear();
            if (patch.field != null) _spareFields.Push(patch.field);
            patch.field = null;
            _sparePatches.Push(patch);
        }

        /// <summary>
        /// Sweeps a weapon blade from its previous pose to its current one, sampling points along
        /// the blade and cutting or flattening the grass under each. Each substep interpolates the
        /// hilt and the tip separately.
        /// </summary>
        public static void Swing(Vector2 hiltWas, Vector2 tipWas, Vector2 hilt, Vector2 tip, float feetY, float reach, bool edge)
        {
            if (_instance == null || _instance._patches.Count == 0 || BareGround.Here) return;
            var moved = tip - tipWas;
            // A tip that moved more than 2 units in one frame is taken as a teleport and cuts
            // nothing.
            if (moved.sqrMagnitude > 4f) return;
            var min = Vector2.Min(Vector2.Min(hiltWas, tipWas), Vector2.Min(hilt, tip));
            var max = Vector2.Max(Vector2.Max(hiltWas, tipWas), Vector2.Max(hilt, tip));
            // The box extends Uncut below the blade because CutAt scans that far down from each
            // sample point.
            min.y -= Uncut;
            if (!_instance.Reaches(min, max, 0.1f)) return;
            _instance._lastCut = null;
            // Substeps are two pixels (0.0625) of the faster end's travel, 1 to 24, and samples
            // along the blade are two pixels apart, 1 to 48. A 1-unit blade gives along 16 and k
            // from 5 to 16, so the third nearest the hilt never cuts.
            var steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(Vector2.Distance(tip, tipWas),
                Vector2.Distance(hilt, hiltWas)) / 0.0625f), 1, 24);
            var along = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(hilt, tip) / 0.0625f), 1, 48);
            // Clippings are thrown at 0.4 times the tip speed in the direction it moved, at most 4
            // units per second.
            var fling = moved.sqrMagnitude > 0.0001f
                ? moved.normalized * Mathf.Min(4f, moved.magnitude / Mathf.Max(Time.deltaTime, 0.001f) * 0.4f)
                : Vector2.zero;
            for (var step = 0; step <= steps; step++)
            {
                var t = step / (float)steps;
                var from = Vector2.Lerp(hiltWas, hilt, t);
                var to = Vector2.Lerp(tipWas, tip, t);
                for (var k = along / 3; k <= along; k++)
                    _instance.CutAt(Vector2.Lerp(from, to, k / (float)along), feetY, reach, edge, fling);
            }
        }

        /// <summary>
        /// Scans one column of texels from Uncut below the point up to the point, limited to feetY
        /// plus or minus reach. A texel is hit when the point's height above the texel centre lies
        /// within the grass standing there.
        /// </summary>
        void CutAt(Vector2 point, float feetY, float reach, bool edge, Vector2 fling)
        {
            var step = Chunk / FieldSize;
            var bottom = Mathf.Max(point.y - Uncut, feetY - reach);
            var top = Mathf.Min(point.y, feetY + reach);
            for (var y = bottom; y <= top; y += step)
            {
                var at = new Vector2(point.x, y);
                var key = KeyOf(at);
                var patch = _lastCut;
                // The cached patch is reused while the scan stays inside the same chunk.
                if ((patch == null || patch.key != key) && _patches.TryGetValue(key, out patch)) _lastCut = patch;
                if (patch == null || patch.key != key || patch.empty || patch.field == null) continue;
                var origin = (Vector2)patch.key * Chunk;
                var column = Mathf.Clamp(Mathf.FloorToInt((at.x - origin.x) / step), 0, FieldSize - 1);
                var row = Mathf.Clamp(Mathf.FloorToInt((at.y - origin.y) / step), 0, FieldSize - 1);
                var spot = row * FieldSize + column;
                var standing = Mathf.Min(patch.tallest[spot], patch.cut[spot]);
                // Height of the blade point above this texel's centre; negative means the point is
                // below the texel, and nothing is hit.
                var height = point.y - (origin.y + (row + 0.5f) * step);
                if (height < 0 || height >= standing) continue;
                patch.active = true;
                patch.Touch(column, row, column, row);
                // A flat hit only knocks the grass down: full live and trodden of at least 0.6,
                // with no cutting.
                if (!edge)
                {
                    patch.live[spot] = 1;
                    patch.trodden[spot] = Mathf.Max(patch.trodden[spot], 0.6f);
                    continue;
                }

                // An edge cuts the grass down to the blade's height, but never below one pixel.
                patch.cut[spot] = Mathf.Max(Pixel, height);
                // Petals in a cut texel fly off as three clippings and are cleared, so FlowerNear
                // no longer finds them.
                if (patch.petals[spot].a > 0)
                {
                    var centre = new Vector2(origin.x + (column + 0.5f) * step, origin.y + (row + 0.5f) * step);
                    for (var p = 0; p < 3; p++)
                        GroundClutter.Clipping(centre, standing, patch.petals[spot],
                            fling * Random.Range(0.3f, 0.9f) + Random.insideUnitCircle * 0.6f, -1);
                    patch.petals[spot] = default;
                }

                // Removing less than two pixels, or having used up the frame's clipping allowance,
                // gives no grass clippings. Each texel gives one, or two with 4 or more blades: 6
                // blades give min(2, 1 + 6/4) = 2.
                if (standing - height < 0.0625f || _clippings <= 0) continue;
                var count = Mathf.Min(_clippings, Mathf.Min(2, 1 + patch.blades[spot] / 4));
                _clippings -= count;
                var from = new Vector2(origin.x + (column + Random.value) * step, origin.y + (row + Random.value) * step);
                for (var c = 0; c < count; c++)
                {
                    var thrown = fling * Random.Range(0.4f, 1.1f) + Random.insideUnitCircle * 0.8f;
                    GroundClutter.Clipping(from, height + Random.Range(0, standing - height), patch.tips[spot], thrown, -1);
                }
            }
        }

        /// <summary>
        /// Characters, fallen bodies, loose weapons and gathered items all press the grass by
        /// stamping an ellipse; only characters rustle bushes and wear the ground.
        /// </summary>
        private void Press(float dt)
        {
            foreach (var character in Character.All)
            {
                if (character == null || !character.isActiveAndEnabled) continue;
                var at = (Vector2)character.transform.position;
                // A radius of 0.3 gives a stamp 0.54 wide and 0.378 deep.
                var radius = character.Radius * 1.4f + 0.12f;
                if (!Reaches(at, at, radius)) continue;
                var velocity = character.rb != null ? character.rb.linearVelocity : Vector2.zero;
                Stamp(at, radius, radius * 0.7f, 1, velocity.magnitude * 0.25f * dt, velocity.x);
                Rustle(at, velocity, dt);
                var speed = velocity.magnitude;
                if (speed > 0.4f) GroundState.Wear(at, 0.1f, speed * 0.012f * dt);
            }

            // The item list is refreshed once a second rather than every frame.
            if (Time.time >= _nextLying)
            {
                _nextLying = Time.time + 1f;
                Gather();
            }

            // A fallen body presses the grass down like a standing one does, only flatter.
            foreach (var down in Hurtbox.All)
            {
                if (down == null || !down.Fallen || down.Renderer == null || !down.isActiveAndEnabled)
                    continue;
                // Treading is 1, so a fallen body flattens its texels fully within a frame or two;
                // the stamp's depth is half the body's height, at least 0.05.
                var bounds = down.Renderer.bounds;
                if (!Reaches(bounds.min, bounds.max, 0.1f)) continue;
                Stamp(bounds.center, bounds.extents.x * 0.9f + 0.03f,
                    Mathf.Max(0.05f, bounds.extents.y * 0.5f), 1, 1, 0);
            }

            foreach (var loose in WeaponPickup.LooseWeapons)
                if (loose != null && loose.isActiveAndEnabled)
                    Lying(loose);

            foreach (var thing in _lying)
                if (thing != null)
                    Lying(thing);
        }

        /// <summary>
        /// Sheds leaf clippings from bushes whose footprint the feet are inside, when moving at 0.3
        /// units per second or more. Each bush rolls its chance every frame: at speed 2 and 60 fps
        /// the chance is dt * 2 * 3 = 0.1, about six leaves a second.
        /// </summary>
        void Rustle(Vector2 feet, Vector2 velocity, float dt)
        {
            var going = velocity.magnitude;
            if (going < 0.3f || !_patches.TryGetValue(KeyOf(feet), out var patch)) return;
            foreach (var (root, width, top, colour) in patch.bushes)
            {
                if (Mathf.Abs(feet.x - root.x) > width || Mathf.Abs(feet.y - root.y) > 0.3f) continue;
                if (Random.value > dt * going * 3) continue;
                GroundClutter.Clipping(
                    new Vector2(root.x + (Random.value * 2 - 1) * width * 0.8f, root.y), top * Random.Range(0.4f, 0.9f),
                    colour, velocity * 0.15f + Random.insideUnitCircle * 0.25f, Random.Range(0, 0.4f));
            }
        }

        /// <summary>
        /// Rebuilds the item list from every item pickup and only the dropped shields. It also
        /// returns look caches whose owner was destroyed or that went unused for two seconds.
        /// </summary>
        private void Gather()
        {
            _lying.Clear();
            foreach (var thing in ItemPickup.All) _lying.Add(thing);
            foreach (var thing in Shield.All) if (thing.Dropped) _lying.Add(thing);
            _lookGone.Clear();
            foreach (var (touched, looked) in _looked)
                if (touched == null || Time.time - looked.used > 2) _lookGone.Add(touched);
            foreach (var touched in _lookGone)
            {
                _spareLooks.Push(_looked[touched]);
                _looked.Remove(touched);
            }
        }

        /// <summary>
        /// Stamps the combined bounds of a lying object's visible sprites. Objects more than 4
        /// units from any grown chunk are skipped before the cache is touched.
        /// </summary>
        private void Lying(Component thing)
        {
            var at = (Vector2)thing.transform.position;
            if (!Reaches(at, at, 4) || !thing.gameObject.activeInHierarchy) return;
            if (!_looked.TryGetValue(thing, out var looked))
            {
                // New cache entries start with until set to 0, so the renderers are fetched on
                // first use.
                looked = _spareLooks.Count > 0 ? _spareLooks.Pop() : new Looked();
                looked.until = 0;
                _looked[thing] = looked;
            }

            looked.used = Time.time;
            if (Time.time >= looked.until)
            {
                looked.until = Time.time + 1;
                // Renderers are refreshed at most once a second, so sprites added in between are
                // missed until the next refresh.
                thing.GetComponentsInChildren(false, looked.looks);
            }

            var combined = new Bounds();
            var found = false;
            foreach (var look in looked.looks)
            {
                if (look == null || !look.enabled || look.sprite == null || !look.gameObject.activeInHierarchy)
                    continue;
                if (!found) combined = look.bounds;
                else combined.Encapsulate(look.bounds);
                found = true;
            }

            // Objects more than 4 units wide or tall (half-extents above 2) are ignored.
            if (!found || combined.extents.x > 2 || combined.extents.y > 2) return;
            Stamp(combined.center, combined.extents.x * 0.9f + 0.03f,
                Mathf.Max(0.04f, combined.extents.y * 0.6f), 1, 1, 0);
        }

        /// <summary>
        /// Presses an ellipse, wide by deep, around at into every overlapped live chunk. Each texel
        /// gets falloff 1 - (rx^2 + ry^2); a texel halfway out on the x axis gets 0.75. Live takes
        /// the max of falloff times press, trodden adds falloff times tread up to 1, and lean moves
        /// toward the texel's side plus 0.3 of the motion.
        /// </summary>
        void Stamp(Vector2 at, float wide, float deep, float press, float tread, float going)
        {
            var low = KeyOf(at - new Vector2(wide, deep));
            var high = KeyOf(at + new Vector2(wide, deep));
            for (var y = low.y; y <= high.y; y++)
            for (var x = low.x; x <= high.x; x++)
            {
                // Empty chunks have no field and no plants, so they are skipped.
                if (!_patches.TryGetValue(new Vector2Int(x, y), out var patch) || patch.empty) continue;
                var origin = new Vector2(x, y) * Chunk;
                var step = Chunk / FieldSize;
                var left = Mathf.Max(0, Mathf.FloorToInt((at.x - wide - origin.x) / step));
                var right = Mathf.Min(FieldSize - 1, Mathf.CeilToInt((at.x + wide - origin.x) / step));
                var bottom = Mathf.Max(0, Mathf.FloorToInt((at.y - deep - origin.y) / step));
                var top = Mathf.Min(FieldSize - 1, Mathf.CeilToInt((at.y + deep - origin.y) / step));
                if (left > right || bottom > top) continue;
                patch.Touch(left, bottom, right, top);
                for (var sample = bottom; sample <= top; sample++)
                for (var column = left; column <= right; column++)
                {
                    var cell = origin + new Vector2(column + 0.5f, sample + 0.5f) * step;
                    var rx = (cell.x - at.x) / wide;
                    var ry = (cell.y - at.y) / deep;
                    var spread = rx * rx + ry * ry;
                    if (spread >= 1) continue;
                    var falloff = 1 - spread;
                    var spot = sample * FieldSize + column;
                    patch.live[spot] = Mathf.Max(patch.live[spot], falloff * press);
                    patch.trodden[spot] = Mathf.Min(1, patch.trodden[spot] + falloff * tread);
                    var bent = Mathf.Clamp(rx + going * 0.3f, -1, 1);
                    patch.lean[spot] = Mathf.Lerp(patch.lean[spot], bent, falloff * 0.5f);
                    patch.active = true;
                }
            }
        }

        /// <summary>
        /// Relaxes one patch's touched region by dt seconds and packs the result into the field
        /// texture. The region shrinks on each call to the texels that still hold a change, so a
        /// quiet patch costs nothing.
        /// </summary>
        void Settle(Patch patch, float dt)
        {
            if (!patch.active || patch.field == null) return;
            // Live decays exponentially, halving about every 0.46 seconds.
            var stand = Mathf.Exp(-1.5f * dt);
            // Trodden grass rises again at 0.02 per second, up to 60% slower on wet ground. Crops
            // use patient, 0.0012 per second, so a fully trodden crop takes about 833 seconds.
            var flatten = dt * 0.02f * (1 - World.GroundWet.Level * 0.6f);
            var patient = dt * 0.0012f;
            var returns = dt * RegrowPerSecond;
            var changed = false;
            var made = false;
            var low = FieldSize;
            var lowRow = FieldSize;
            var high = -1;
            var topRow = -1;
            for (var sample = patch.lowY; sample <= patch.highY; sample++)
            for (var column = patch.lowX; column <= patch.highX; column++)
            {
                var spot = sample * FieldSize + column;
                var living = patch.live[spot] * stand;
                var laid = Mathf.Max(0, patch.trodden[spot] - (patch.crop[spot] ? patient : flatten));
                // Snapping small values to zero lets texels settle fully and leave the region.
                if (living < RegrowPerSecond) living = 0;
                patch.live[spot] = living;
                patch.trodden[spot] = laid;
                var bend = patch.lean[spot];
                if (living <= 0 && laid <= 0)
                {
                    // Once the touch is gone the leaning eases away too, instead of
                    // locking in at whichever angle it was trodden flat to.
                    bend *= stand;
                    if (bend is > -0.003f and < 0.003f) bend = 0;
                    patch.lean[spot] = bend;
                }

                var cut = patch.cut[spot];
                if (cut < Uncut)
                {
                    cut = Mathf.Min(Uncut, cut + returns);
                    patch.cut[spot] = cut;
                }

                // A texel stays in the region while anything in it is still recovering or it still
                // leans.
                var full = living > 0 || laid > 0 || cut < Uncut;
                made |= full;
                if (full || bend != 0)
                {
                    low = Mathf.Min(low, column);
                    lowRow = Mathf.Min(lowRow, sample);
                    high = Mathf.Max(high, column);
                    topRow = Mathf.Max(topRow, sample);
                }

                // Packs the state as red live, green trodden, blue lean mapped from -1..1 to
                // 0..255, and alpha cut / Uncut. Zero lean gives (byte)127.5 = 127, the same value
                // as the starting fill.
                var colour = new Color32(
                    (byte)(living * 255),
                    (byte)(laid * 255),
                    (byte)((bend * 0.5f + 0.5f) * 255),
                    (byte)(cut / Uncut * 255));
                // Pixels are compared first, so an upload only happens when some byte changed.
                var held = patch.fieldPixels[spot];
                if (colour.r != held.r || colour.g != held.g || colour.b != held.b || colour.a != held.a)
                {
                    patch.fieldPixels[spot] = colour;
                    changed = true;
                }
            }

            patch.lowX = low;
            patch.lowY = lowRow;
            patch.highX = high;
            patch.highY = topRow;
            patch.active = made;
            if (!changed) return;
            // Uploads the whole 64x64 texture without regenerating mipmaps, even when only one
            // texel changed.
            patch.field.SetPixelData(patch.fieldPixels, 0);
            patch.field.Apply(false);
        }

        /// <summary>
        /// Every growth helper draws from this seeded source, so adding, removing or reordering a
        /// draw changes the layout of every chunk built afterwards.
        /// </summary>
        private float R() => (float)_roll.NextDouble();

        /// <summary>
        /// System.Random.Next excludes max, so R(0, 8) gives 0 to 7.
        /// </summary>
        private int R(int min, int max) => _roll.Next(min, max);

        /// <summary>
        /// Recycled patches have all state arrays and bushes cleared. fieldPixels aren't cleared,
        /// because Make fills every pixel before the first upload. readSeq stays at int.MaxValue
        /// until Make reads the world, so Overlapped ignores the patch until then.
        /// </summary>
        Patch Fresh()
        {
            Patch patch;
            if (_sparePatches.Count > 0)
            {
                patch = _sparePatches.Pop();
                Array.Clear(patch.live, 0, patch.live.Length);
                Array.Clear(patch.trodden, 0, patch.trodden.Length);
                Array.Clear(patch.lean, 0, patch.lean.Length);
                Array.Clear(patch.cut, 0, patch.cut.Length);
                Array.Clear(patch.tallest, 0, patch.tallest.Length);
                Array.Clear(patch.blades, 0, patch.blades.Length);
                Array.Clear(patch.tips, 0, patch.tips.Length);
                Array.Clear(patch.petals, 0, patch.petals.Length);
                Array.Clear(patch.crop, 0, patch.crop.Length);
                patch.bushes.Clear();
                patch.active = false;
                patch.dirty = false;
                patch.lowX = patch.lowY = FieldSize;
                patch.highX = patch.highY = -1;
            }
            else
            {
                const int size = FieldSize * FieldSize;
                patch = new Patch
                {
                    live = new float[size], trodden = new float[size], lean = new float[size], cut = new float[size],
                    tallest = new float[size], blades = new byte[size], tips = new Color32[size],
                    petals = new Color32[size], crop = new bool[size], fieldPixels = new Color32[size]
                };
            }

            patch.rows.Clear();
            patch.field = null;
            patch.readSeq = int.MaxValue;
            return patch;
        }

        readonly List<WorldLight.HeightVolume.Footprint> _footprints = new();
        readonly List<WorldLight.HeightVolume.Footprint> _footprintPool = new();
        GrassCover.Map _coverMap;
        readonly List<Vector3Int> _coverRuns = new();
        readonly List<float> _coverSpans = new();
        float[] _coverTall;
        float[] _coverTallCut;
        /// <summary>
        /// Set by the main thread before the worker is queued and cleared by the worker in a
        /// finally block; volatile, so Make's wait loop sees the clear.
        /// </summary>
        volatile bool _covering;
        volatile bool _coverFailed;

        /// <summary>
        /// Snapshots each solid volume on the main thread so the worker reads copies. The pool
        /// grows to the largest count seen, and its entries are reused in order. extra holds the
        /// building's stub divided by 32, or float.MaxValue when there is none.
        /// </summary>
        private void Footprints()
        {
            _footprints.Clear();
            foreach (var volume in Solid)
            {
                if (volume == null) continue;
                if (_footprintPool.Count <= _footprints.Count)
                    _footprintPool.Add(new WorldLight.HeightVolume.Footprint());
                var footprint = volume.Snapshot(_footprintPool[_footprints.Count]);
                var building = volume.GetComponent<Building>();
                footprint.extra = building != null && building.stub >= 0 ? building.stub / 32f : float.MaxValue;
                _footprints.Add(footprint);
            }
        }

        /// <summary>
        /// Runs on the worker: builds the cover map into reused buffers, then the shelter field.
        /// Any exception only sets _coverFailed, which makes Make redo the work with main-thread
        /// iterators.
        /// </summary>
        void Covering(Vector2 origin)
        {
            try
            {
                _coverMap = GrassCover.BuildFrom(origin, Chunk, _footprints,
                    ref _coverMap, ref _coverTall, ref _coverTallCut, _coverRuns, _coverSpans);
                _shelter.BuildFrom(new Rect(origin, Vector2.one * Chunk), _footprints);
            }
            catch (Exception)
            {
                _coverFailed = true;
            }
            finally
            {
                _covering = false;
            }
        }

        /// <summary>
        /// Builds one chunk in small steps, yielding between stages so Work can spread it over
        /// frames. The order matters: gather nearby objects, compute cover on the worker, survey
        /// every cell, grow plants into per-row lists, place bushes, then allocate the field and
        /// build row meshes. Only at the end are the rows shown and the patch added to _patches.
        /// </summary>
        private IEnumerator Make(Vector2Int key, Patch patch)
        {
            // Local copied into the worker lambda. An abandoned earlier build may still have the
            // worker running, so the wait below comes before any shared state is touched.
            Vector2 coverAt;
            while (_covering) yield return WaitingForWorker;
            patch.key = key;
            patch.seen = Time.time;
            // Records the sequence number of the world state this build is about to read.
            patch.readSeq = _seq;
            _growing = patch;
            // Seeded only from the key, so a chunk grows the same plants every time it is rebuilt.
            _roll = new System.Random(key.x * 83492791 ^ key.y * 297121507 ^ 739982445);
            for (var row = 0; row < Rows; row++)
            {
                // The lists are created once and reused; clearing them here drops anything an
                // abandoned build left behind.
                _byRow[row] ??= new List<Blade>();
                _byRow[row].Clear();
                _piecesByRow[row] ??= new List<Piece>();
                _piecesByRow[row].Clear();
            }

            var middle = (Vector2)key * Chunk;
            using (LookMarker.Auto())
            {
                Look(middle, middle + Vector2.one * Chunk);
                AreasRound(middle);
            }

            yield return null;
            using (LookMarker.Auto()) Footprints();
            _coverFailed = false;
            // Set before the job is queued, so the wait below can't pass before the worker has
            // run.
            _covering = true;
            coverAt = middle;
            Core.Work.Run("Grass.Covering", () => Covering(coverAt), true);
            while (_covering) yield return WaitingForWorker;

            // If the worker failed, the cover map and shelter are rebuilt by main-thread
            // iterators, one step per frame.
            if (_coverFailed)
            {
                var building = GrassCover.Building(middle, Chunk, Solid);
                while (building.MoveNext()) yield return null;
                _cover = GrassCover.Built;
                var sheltering = _shelter.Building(new Rect(middle, Vector2.one * Chunk));
                while (sheltering.MoveNext()) yield return null;
            }
            else
                _cover = _coverMap;
            yield return null;

            // Static grid of (Cells + 2)^2 = 34 x 34 entries with a one-cell border, indexed (row
            // + 1) * 34 + column + 1.
            var grassy = Grassy;
            // Leaves out the hurtbox layer when one is set, so ground queries don't hit bodies; -1
            // means every layer.
            var ground = (LayerMask)(Hurtbox.Layer >= 0 ? ~(1 << Hurtbox.Layer) : -1);
            var span = new Rect(middle - Vector2.one * Cell, Vector2.one * (Cells + 2) * Cell);
            for (var sample = -1; sample <= Cells; sample++)
            {
                // Limits water queries to this chunk plus its border; finally restores the global
                // scope even if a survey throws.
                var laid = WaterArea.Within(span);
                try
                {
                    // Surveys the border cells too, so cells on the chunk's edge can read their
                    // neighbours across the chunk line.
                    for (var x = -1; x <= Cells; x++) Survey(middle, x, sample, ground, laid);
                }
                finally { WaterArea.Everywhere(); }
                yield return null;
            }

            var placed = 0;
            for (var sample = 0; sample < Cells; sample++)
            {
                for (var x = 0; x < Cells; x++)
                {
                    var here = (sample + 1) * (Cells + 2) + x + 1;
                    // A cell without grass can still get lilies if it is deep, still water.
                    if (!grassy[here])
                    {
                        placed += Lilies(middle + new Vector2(x, sample) * Cell, here);
                        continue;
                    }

                    var below = sample * (Cells + 2) + x + 1;
                    var above = (sample + 2) * (Cells + 2) + x + 1;
                    var beside = (sample + 1) * (Cells + 2) + x;
                    var past = (sample + 1) * (Cells + 2) + x + 2;
                    // A cell next to a covered cell grows as a wall edge. A cell next to bare
                    // ground that isn't covered is a cut face, which Grow thins and shortens.
                    var wall = Walled[below] || Walled[above] || Walled[beside] || Walled[past];
                    var cutFace = !wall &&
                                  (!grassy[below] || !grassy[above] || !grassy[beside] || !grassy[past]);
                    var at = middle + new Vector2(x, sample) * Cell;
                    placed += Grow(at, cutFace, wall, here);
                }

                yield return null;
            }

            var bushes = PlaceBushes(middle, grassy);
            placed += bushes.Count;
            // An empty chunk is still stored as live so it isn't built again; it gets no field and
            // no rows.
            patch.empty = placed == 0;
            if (patch.empty)
            {
                Unshow(key);
                _patches[key] = patch;
                _grownStale = true;
                yield break;
            }

            yield return null;
            // Takes a texture from the pool when there is one; a pooled texture keeps its earlier
            // settings.
            patch.field = _spareFields.Count > 0 ? _spareFields.Pop() : null;
            if (patch.field == null)
            {
                patch.field = new Texture2D(FieldSize, FieldSize, TextureFormat.RGBA32, false, true)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "Grass Field",
                    hideFlags = HideFlags.DontSave
                };
            }

            _grownStale = true;
            for (var i = 0; i < patch.fieldPixels.Length; i++)
            {
                // Start state: no live, no trodden, lean 127 for upright, alpha 255 for uncut; the
                // cut values match.
                patch.fieldPixels[i] = new Color32(0, 0, 127, 255);
                patch.cut[i] = Uncut;
            }

            patch.field.SetPixelData(patch.fieldPixels, 0);
            patch.field.Apply(false);
            // Rows with no blades and no pieces make no mesh; each row that is built takes one
            // step of the iterator.
            for (var row = 0; row < Rows; row++)
            {
                if (_byRow[row].Count == 0 && _piecesByRow[row].Count == 0) continue;
                // Each row mesh sits at the chunk's left edge and the row's base height; its
                // bounds span the chunk plus half a unit on each side.
                using (RowMarker.Auto()) patch.rows.Add(BuildRow(patch, middle, middle.y + row * RowHeight, middle.x + Chunk * 0.5f, Chunk + 1f, _byRow[row], _piecesByRow[row]));
                yield return null;
            }

            for (var number = 0; number < bushes.Count; number++)
            {
                // Kind 3 and bracken become ferns; every other kind goes through Bush.
                var (root, kind) = bushes[number];
                float spread, tall;
                Color32 colour;
                using (BushMarker.Auto())
                {
                    BushPieces.Clear();
                    BushBlades.Clear();
                    switch (kind)
                    {
                        case 3:
                        case Bracken:
                            spread = Fern(root, out tall, out colour, kind == Bracken);
                            break;
                        default:
                            spread = Bush(patch, root, kind, out tall, out colour);
                            break;
                    }
                }

                // A bush whose every piece was culled is not recorded, so Thicket and Rustle
                // ignore it.
                if (BushPieces.Count == 0) continue;
                yield return null;
                using (BushMarker.Auto())
                {
                    // Each bush gets its own row mesh at its root height, wide enough for its
                    // spread.
                    patch.bushes.Add((root, spread, tall, colour));
                    patch.rows.Add(BuildRow(patch, middle, root.y, root.x,
                        spread * 2 + 1, BushBlades, BushPieces));
                }

                yield return null;
            }

            // Rows are activated together so a chunk appears whole; Unshow then retires the stale
            // copy it replaces.
            foreach (var row in patch.rows) row.SetActive(true);
            Unshow(key);
            _patches[key] = patch;
            _grownStale = true;
        }

        /// <summary>
        /// Fills the grid entries for one cell, border cells included: whether it is covered,
        /// whether grass may grow, and the terrain values Grow reads later. Border cells stop after
        /// the fields their neighbours need.
        /// </summary>
        static void Survey(Vector2 origin, int cx, int cy, LayerMask ground, bool water)
        {
            var i = (cy + 1) * (Cells + 2) + cx + 1;
            ref var one = ref Spots[i];
            var underFoot = origin + new Vector2(cx + 0.5f, cy + 0.5f) * Cell;
            var surface = GroundWet.Under(underFoot, ground);
            var road = RoadUnder();
            var under = surface != null ? surface.material : (GroundMaterial?)null;
            var area = AreaAt(underFoot);
            var depth = water ? WaterArea.DepthAt(underFoot) : 0;
            // Water deeper than HoldFor (0.3) counts as cover, like a wall.
            var cover = Covered(underFoot) || depth > HoldFor;
            Walled[i] = cover;
            // An area that sets a grass kind other than None, or any crop, makes the cell grassy
            // whatever material lies under it.
            var owned = area != null &&
                        (area.grass != default(FoliageArea.GrassKind) && area.grass != FoliageArea.GrassKind.None ||
                         area.crop != default(FoliageArea.CropKind));
            var bridge = Bridge.Over(underFoot);
            float grass;
            // On road colliders, the road decides how much grass it allows and reports that
            // amount; elsewhere, a bridge over the cell marks it as road with no grass.
            if (road) road = Road.OnRoad(underFoot, out grass);
            else
            {
                road = Bridge.All.Count > 0 && bridge;
                grass = 0;
            }

            var dirt = DirtArea.On(underFoot, out var dirtGrass);
            var laid = GroundAt(underFoot, out var into);
            // Grass may grow when the area or the material allows it, or when a road, dirt area or
            // ground area lets some through. It also requires that the cell isn't covered, isn't
            // in an area set to None and isn't under a bridge.
            Grassy[i] = (owned || under == null || under == GroundMaterial.Grass ||
                         (road && grass > 0) || (dirt && dirtGrass > 0) ||
                         (laid != null && laid.Grows)) && !cover &&
                        (area == null || area.grass != FoliageArea.GrassKind.None ||
                         area.crop != default(FoliageArea.CropKind)) && !bridge;
            one.area = area;
            one.laid = laid;
            one.into = into;
            one.road = road;
            one.roadGrass = grass;
            one.dirt = dirt;
            one.dirtGrass = dirtGrass;
            one.depth = depth;
            // Border cells need only the fields above.
            if (cx < 0 || cy < 0 || cx >= Cells || cy >= Cells) return;
            // Cells without grass only need still, for lilies; dry land and shallow water count as
            // still.
            if (!Grassy[i]) { one.still = !water || depth < 0.25f || WaterArea.StillAt(underFoot); return; }
            // Crop cells need only the road edge distance, which Grow uses to keep crops off the
            // road.
            if (area != null && area.crop != default(FoliageArea.CropKind)) { one.edge = Road.EdgeDistance(underFoot); return; }
            one.marsh = water ? WaterArea.MarshAt(underFoot) : 0;
            one.reeds = water && (depth > 0.06f || one.marsh > 0.05f) ? WaterArea.ReedsAt(underFoot) : 0;
            // Cells in water deeper than 0.06 skip the bank, verge and edge readings; Grow turns
            // them into reeds.
            if (depth > 0.06f) return;
            one.bank = water ? WaterArea.BankAt(underFoot) : 0;
            one.dirtEdge = DirtArea.EdgeAt(underFoot);
            one.verge = Road.VergeAt(underFoot);
            one.edge = Road.EdgeDistance(underFoot);
        }

        /// <summary>
        /// Answers whether any collider from GroundWet's last query belongs to a Road, caching the
        /// answer per collider. The cache is emptied wholesale once it passes 4096 entries, which
        /// bounds its size.
        /// </summary>
        static bool RoadUnder()
        {
            if (GroundWet.LastFull) return true;
            foreach (var hit in GroundWet.LastHits)
            {
                if (!RoadGround.TryGetValue(hit, out var road))
                {
                    if (RoadGround.Count > 4096) RoadGround.Clear();
                    road = hit.GetComponentInParent<Road>(true) != null;
                    RoadGround[hit] = road;
                }

                if (road) return true;
            }

            return false;
        }

        /// <summary>
        /// Collects foliage and ground areas over the chunk plus 2 units on every side, and caches
        /// their rectangles in parallel lists for fast containment tests. Margin probes up to 0.6
        /// units beyond a cell, which stays inside that margin.
        /// </summary>
        static void AreasRound(Vector2 origin)
        {
            var around = new Rect(origin - Vector2.one * 2f, Vector2.one * 12f);
            FoliageArea.Over(around, AreasNear);
            GroundArea.Over(around, GroundsNear);
            AreasNearAt.Clear();
            GroundsNearAt.Clear();
            foreach (var area in AreasNear) AreasNearAt.Add(area.Area);
            foreach (var ground in GroundsNear) GroundsNearAt.Add(ground.Area);
        }

        /// <summary>
        /// The smallest area containing the point wins, so an area nested inside a bigger one
        /// overrides it; covers refines an area's shape.
        /// </summary>
        static FoliageArea AreaAt(Vector2 at)
        {
            FoliageArea hit = null;
            var smallest = float.MaxValue;
            for (var i = 0; i < AreasNear.Count; i++)
            {
                var one = AreasNear[i];
                if (one == null || !AreasNearAt[i].Contains(at) ||
                    one.covers != null && !one.covers(at)) continue;
                var size = one.size.x * one.size.y;
                if (size >= smallest) continue;
                smallest = size;
                hit = one;
            }

            return hit;
        }

        /// <summary>
        /// The ground area with the greatest strength at the point wins, and strength comes out as
        /// 0 when none applies.
        /// </summary>
        static GroundArea GroundAt(Vector2 at, out float strength)
        {
            GroundArea hit = null;
            strength = 0;
            for (var i = 0; i < GroundsNear.Count; i++)
            {
                var one = GroundsNear[i];
                if (one == null || !GroundsNearAt[i].Contains(at)) continue;
                var s = one.Strength(at);
                if (s <= strength) continue;
                strength = s;
                hit = one;
            }

            return hit;
        }

        /// <summary>
        /// Decides what one grassy cell grows and how much. Crops take over completely and deep
        /// water turns to reeds. Otherwise a tuft count and a height range in pixels are adjusted
        /// step by step by area, marsh, walls, crowns, roads, ground kinds, shelter and field
        /// edges. Returns the number of items placed, which Make uses to recognise an empty chunk.
        /// </summary>
        private int Grow(Vector2 cellAt, bool edge, bool wall, int here)
        {
            var cell = cellAt + Vector2.one * (Cell * 0.5f);
            var touch = Spots[here];
            var area = touch.area;
            if (area != null && area.crop != default(FoliageArea.CropKind))
                return touch.edge < 0.1f ? 0 : Crop(cellAt, area);
            // Density noise is remapped so values below 0.28 give 0 and 0.78 gives 1, then scaled
            // by 0.6 to 1.3 with finer noise, which leaves patches with bare gaps.
            var patch = Mathf.PerlinNoise(cell.x * 0.11f + 17, cell.y * 0.11f + 17);
            patch = Mathf.Clamp01((patch - 0.28f) / 0.5f) * Mathf.Lerp(0.6f, 1.3f,
                Mathf.PerlinNoise(cell.x * 0.7f + 3, cell.y * 0.7f + 3));
            // Slow noise picks one of four height bands in pixels, from short turf to long grass.
            var mood = Mathf.PerlinNoise(cell.x * 0.08f + 61, cell.y * 0.08f + 61);
            var height = mood < 0.38f ? new Vector2Int(2, 5) :
                mood < 0.6f ? new Vector2Int(4, 9) :
                mood < 0.75f ? new Vector2Int(7, 14) : new Vector2Int(11, 20);
            if (area != null)
            {
                switch (area.grass)
                {
                    case FoliageArea.GrassKind.Lawn:
                        height = new Vector2Int(2, 4);
                        patch = Mathf.Max(patch, 0.85f);
                        break;
                    case FoliageArea.GrassKind.Grass:
                        height = new Vector2Int(4, 9);
                        patch = Mathf.Max(patch, 0.7f);
                        break;
                    case FoliageArea.GrassKind.Long:
                        height = new Vector2Int(8, 15);
                        patch = Mathf.Max(patch, 0.75f);
                        break;
                    case FoliageArea.GrassKind.Overgrown:
                        height = new Vector2Int(12, 22);
                        patch = Mathf.Max(patch, 0.8f);
                        break;
                }

                patch *= area.grassDensity;
            }

            var marsh = touch.marsh;
            if (touch.depth > 0.06f)
            {
                // Deep water grows reeds except at crossings.
                if (!WaterArea.CrossingAt(cell)) return Reeds(cellAt, cell, Mathf.Max(marsh, 0.5f), true, touch.reeds, touch.marsh);
                return 0;
            }

            var bank = touch.bank;
            var reedGrown = 0;
            if (marsh > 0.05f)
            {
                if (area == null || area.grass == default(FoliageArea.GrassKind))
                {
                    height = new Vector2Int(Mathf.Max(height.x, Mathf.RoundToInt(Mathf.Lerp(5, 10, marsh))),
                        Mathf.Max(height.y, Mathf.RoundToInt(Mathf.Lerp(12, 22, marsh))));
                    patch = Mathf.Max(patch, Mathf.Lerp(0.7f, 0.95f, marsh));
                    reedGrown = Reeds(cellAt, cell, marsh, false, touch.reeds, touch.marsh);
                }
            }

            // Quiet cells have no area or an AsIs area. room picks a flower kind index for
            // Flowers, where -1 lets Flowers choose by noise.
            var quiet = area == null || area.grass == FoliageArea.GrassKind.AsIs;
            var room = -1;
            var least = 0.35f;
            // Along walls, quiet grass grows tall, with kind 4 or kind 1 flowers.
            if (quiet && wall)
            {
                height = new Vector2Int(Mathf.Max(height.x, 8), Mathf.Max(height.y, 17));
                patch = Mathf.Max(patch, 0.8f);
                room = Mathf.PerlinNoise(cell.x * 0.5f, cell.y * 0.5f) < 0.5f ? 4 : 1;
            }
            else if (quiet && marsh > 0.2f)
            {
                room = Mathf.PerlinNoise(cell.x * 0.45f + 70, cell.y * 0.45f) < 0.5f ? 6 : 7;
            }
            else if (quiet)
            {
                var margin = Margin(cell);
                if (margin != null)
                {
                    height = new Vector2Int(Mathf.Max(height.x, 7), Mathf.Max(height.y, 15));
                    patch = Mathf.Max(patch, 0.8f);
                    var which = Mathf.PerlinNoise(cell.x * 0.6f + 40, cell.y * 0.6f);
                    // Beside standing crops the margin takes kind 2 or 3; otherwise it takes 0, 3
                    // or 4, with a lower minimum weight.
                    if (margin.Standing) room = which < 0.55f ? 2 : 3;
                    else
                    {
                        room = which < 0.4f ? 0 : which < 0.75f ? 3 : 4;
                        least = 0.1f;
                    }
                }
            }

            Crowns(cell, out var shade, out var forest, out var rim);
            if (rim > 0)
                if (area == null || area.grass == default(FoliageArea.GrassKind))
                {
                    height = new Vector2Int(Mathf.Max(height.x, 6), Mathf.Max(height.y, Mathf.RoundToInt(Mathf.Lerp(12, 18, rim))));
                    patch = Mathf.Max(patch, 0.7f);
                }

            // Up to 14 tufts per 0.25-unit cell. A cut face keeps 35%, a crown removes up to 85%,
            // forest up to 70% and a bank up to 85%, then the detail setting scales the result.
            var tufts = Mathf.Lerp(0, 14, patch) * (edge ? 0.35f : 1) * (1 - shade * 0.85f) * (1 - forest * 0.7f);
            tufts *= (1 - bank * 0.85f) * Core.Detail.Thick;
            // Road and dirt scale the tufts by the grass they allow and replace the height band
            // outright.
            if (touch.road)
            {
                var wanted = touch.roadGrass;
                tufts *= wanted;
                height = new Vector2Int(2, Mathf.RoundToInt(Mathf.Lerp(4, 9, wanted)));
            }

            if (touch.dirt)
            {
                var wanted = touch.dirtGrass;
                tufts *= wanted;
                height = new Vector2Int(2, Mathf.RoundToInt(Mathf.Lerp(4, 8, wanted)));
            }

            var dirtEdge = touch.dirtEdge;
            if (dirtEdge > 0)
            {
                tufts *= Mathf.Lerp(1f, 0.5f, dirtEdge);
                height.y = Mathf.RoundToInt(Mathf.Lerp(height.y, Mathf.Max(height.x + 1, 7), dirtEdge * 0.7f));
            }

            var verge = touch.verge;
            if (verge > 0)
            {
                tufts *= Mathf.Lerp(1f, 0.4f, verge);
                height.y = Mathf.RoundToInt(Mathf.Lerp(height.y, Mathf.Max(height.x + 1, 6), verge * 0.8f));
            }

            var weeds = 0;
            var laid = touch.laid;
            var into = touch.into;
            // Laid ground kinds thin and shorten the grass by how far into them the cell lies.
            if (laid != null && into > 0)
            {
                switch (laid.kind)
                {
                    case GroundArea.Kind.LooseStone:
                        // Not bare: the gaps between the stones grow, low.
                        tufts *= Mathf.Lerp(1f, 0.35f, into);
                        height = new Vector2Int(3, Mathf.Max(6, Mathf.RoundToInt(Mathf.Lerp(height.y, 11, into))));
                        break;
                    case GroundArea.Kind.Farmyard:
                        tufts *= Mathf.Lerp(1f, 0.1f, into);
                        height = new Vector2Int(2, Mathf.Max(3, Mathf.RoundToInt(Mathf.Lerp(height.y, 5, into))));
                        break;
                    case GroundArea.Kind.ForestFloor:
                        tufts *= Mathf.Lerp(1f, 0.08f, into);
                        break;
                    case GroundArea.Kind.BeechLitter:
                        tufts *= Mathf.Lerp(1f, 0.01f, into);
                        break;
                    case GroundArea.Kind.FernMoss:
                        tufts *= Mathf.Lerp(1f, 0.1f, into);
                        break;
                    case GroundArea.Kind.Heath:
                        // Ling crops hard: little grass, kept short.
                        tufts *= Mathf.Lerp(1f, 0.3f, into);
                        height = new Vector2Int(3, Mathf.Max(6, Mathf.RoundToInt(Mathf.Lerp(height.y, 10, into))));
                        break;
                    case GroundArea.Kind.Leaves:
                        tufts *= Mathf.Lerp(1f, 0.55f, into);
                        break;
                    case GroundArea.Kind.WoodYard:
                        tufts *= Mathf.Lerp(1f, 0.25f, into);
                        height = new Vector2Int(2, Mathf.Max(4, Mathf.RoundToInt(Mathf.Lerp(height.y, 6, into))));
                        break;
                    default:
                        tufts *= 1 - into;
                        break;
                }

                bool weedy;
                switch (laid.kind)
                {
                    case GroundArea.Kind.Farmyard:
                    case GroundArea.Kind.Midden:
                    case GroundArea.Kind.WellMud:
                        weedy = true;
                        break;
                    default:
                        weedy = false;
                        break;
                }

                // Weedy yards get up to 3 tall weeds near their edge, falling to none halfway in.
                if (weedy && into < 0.5f)
                    weeds += Mathf.RoundToInt(Mathf.Lerp(3, 0, into / 0.5f) * R());
            }

            // Sheltered spots get denser, taller grass and a few weeds, unless an area sets the
            // grass kind.
            var shelter = _shelter.At(cell);
            if (shelter > 0.15f)
                if (area == null || area.grass == default(FoliageArea.GrassKind))
                {
                    tufts *= 1 + shelter * 0.4f;
                    height.y = Mathf.Max(height.y, Mathf.RoundToInt(Mathf.Lerp(height.y, 20, shelter)));
                    weeds += Mathf.RoundToInt(shelter * 4 * R());
                }

            var border = touch.edge;
            if (border > 0.45f && border < 1.5f)
                if (area == null || area.grass == default(FoliageArea.GrassKind))
                {
                    // lip peaks at an edge distance of 0.95 and falls to 0 at 0.4 and 1.5; at 0.45
                    // it is about 0.09.
                    var lip = 1 - Mathf.Abs(border - 0.95f) / 0.55f;
                    tufts *= 1 + lip * 0.3f;
                    height = new Vector2Int(Mathf.Max(height.x, 6), Mathf.Max(height.y, Mathf.RoundToInt(Mathf.Lerp(10, 18, lip))));
                    if (room < 0 && lip > 0.3f)
                    {
                        var which = Mathf.PerlinNoise(cell.x * 0.8f + 55, cell.y * 0.8f);
                        room = which < 0.3f ? 4 : which < 0.5f ? 0 : which < 0.7f ? 3 : 1;
                    }
                }

            if (height.x >= 7) tufts *= 0.7f;
            // Rounds the fractional count stochastically: 3.4 tufts give 3, plus a fourth with a
            // 40% chance.
            var floor = Mathf.FloorToInt(tufts) + (R() < tufts - Mathf.Floor(tufts) ? 1 : 0);
            for (var tuft = 0; tuft < floor; tuft++)
            {
                var root = cellAt + new Vector2(R(0, 8), R(0, 8)) * Pixel;
                var tall = R(height.x, height.y + 1);
                // Cut faces and shade make blades 60% as tall, but at least 2 pixels.
                if (edge || shade > 0.3f) tall = Mathf.Max(2, Mathf.RoundToInt(tall * 0.6f));
                var over = _cover != null ? _cover.Over(root) : float.MinValue;
                // Blades the cover hides entirely are dropped; the others keep a hidden height of
                // at least one unit below the root.
                if (Culled(root, root.y + tall * Pixel)) continue;
                var blade = new Blade
                {
                    root = root, tall = tall * Pixel, phase = R(),
                    lean = (R() - 0.5f) * 0.7f, hidden = Mathf.Max(over, root.y - 1)
                };
                Colour(ref blade, tall);
                var row = RowOf(root);
                _byRow[row].Add(blade);
                // The same texel lookup as Keep; it writes the field arrays that FuelAt, Thicket
                // and cutting read.
                var cut = root - new Vector2(Mathf.Floor(root.x / Chunk), Mathf.Floor(root.y / Chunk)) * Chunk;
                var spot = Mathf.Clamp(Mathf.FloorToInt(cut.y / (Chunk / FieldSize)), 0, FieldSize - 1) * FieldSize +
                           Mathf.Clamp(Mathf.FloorToInt(cut.x / (Chunk / FieldSize)), 0, FieldSize - 1);
                var open = _growing;
                if (open != null)
                {
                    open.tallest[spot] = Mathf.Max(open.tallest[spot], blade.tall);
                    open.blades[spot] = (byte)Mathf.Min(255, open.blades[spot] + 1);
                    open.tips[spot] = Color.Lerp(blade.mid, blade.high, 0.3f).gamma;
                }
            }

            // Flowers draw from the same random source, so their count depends on every draw made
            // above.
            Flowers(cellAt, cell, patch, height, edge || shade > 0.3f, area, room, least);
            return floor + reedGrown + Rank(cellAt, weeds) + Wild(cellAt, cell, area, laid, into);
        }

        /// <summary>
        /// Adds reed belts from area settings and heath plants on heath ground.
        /// </summary>
        private int Wild(Vector2 cellAt, Vector2 middle, FoliageArea area, GroundArea ground, float into)
        {
            var placed = 0;
            if (area != null && area.reeds > 0) placed += Belt(cellAt, middle, area.reeds);
            if (ground != null && into > 0 && ground.kind == GroundArea.Kind.Heath)
                placed += Heath(cellAt, middle, into);
            return placed;
        }

        /// <summary>
        /// Where the noise clumps pass 0.45, places dense tall stems 30 to 53 pixels high with
        /// heads. Elsewhere, by chance, it places one cluster of 7 to 12 short canes. Returns how
        /// many stems were placed.
        /// </summary>
        private int Belt(Vector2 cellAt, Vector2 middle, float thick)
        {
            var clumps = Mathf.PerlinNoise(middle.x * 0.45f + 31, middle.y * 0.45f + 87);
            var placed = 0;
            if (clumps > 0.45f)
            {
                // Example: thick 1 and clumps 0.6 give 1 * 0.6 * 7 = 4.2 stems.
                var weight = thick * Mathf.Clamp01((clumps - 0.45f) * 4) * 7;
                for (int blade = 0, count = Mathf.FloorToInt(weight) + (R() < weight - Mathf.Floor(weight) ? 1 : 0); blade < count; blade++)
                {
                    var from = cellAt + new Vector2(R(0, 8), R(0, 8)) * Pixel;
                    var tall = R(30, 54);
                    if (Culled(from, from.y + tall * Pixel)) continue;
                    var over = Mathf.Max(_cover != null ? _cover.Over(from) : float.MinValue, from.y - 1);
                    var phase = R();
                    var lean = (R() - 0.5f) * 0.2f;
                    var born = new Blade
                    {
                        root = from, tall = tall * Pixel, phase = phase, lean = lean, hidden = over,
                        low = ((Color)new Color32(74, 72, 42, 255)).linear, mid = ((Color)new Color32(142, 128, 76, 255)).linear,
                        high = ((Color)new Color32(180, 162, 104, 255)).linear
                    };
                    var row = RowOf(from);
                    _byRow[row].Add(born);
                    var piece = new Piece { root = from, tall = tall * Pixel, phase = phase, lean = lean, hidden = over, stiff = 0f };
                    var out1 = R() < 0.5f ? -1 : 1; // Each head drifts one way or the other.
                    _piecesByRow[row].Add(With(piece, 0, -6, 1, 6, Vary(new Color32(120, 92, 84, 255), 8)));
                    _piecesByRow[row].Add(With(piece, out1, -5, 1, 4, Vary(new Color32(150, 126, 112, 255), 8)));
                    _piecesByRow[row].Add(With(piece, out1 * 2, -5, 1, 2, Vary(new Color32(104, 80, 74, 255), 6)));
                    if (R() < 0.5f)
                        _piecesByRow[row].Add(With(piece, -out1, -R(14, Mathf.Max(15, tall - 8)), 2, 1,
                            Vary(new Color32(150, 140, 88, 255), 10)));
                    Keep(from, born.tall, new Color32(160, 146, 92, 255), false);
                    placed++;
                }

                return placed;
            }

            if (R() > thick * 0.35f) return 0;
            var center = cellAt + new Vector2(R(1, 7), R(1, 7)) * Pixel;
            var hidden = Mathf.Max(_cover != null ? _cover.Over(center) : float.MinValue, center.y - 1);
            for (int stem = 0, stems = R(7, 13); stem < stems; stem++)
            {
                var tall = R(9, 19);
                if (Culled(center, center.y + tall * Pixel)) continue;
                var seed = R() < 0.45f;
                var cane = new Blade
                {
                    root = center + new Vector2(R(-1, 2) * Pixel, 0), tall = tall * Pixel,
                    phase = R(), lean = (R() - 0.5f) * 1.6f, hidden = hidden,
                    low = ((Color)new Color32(44, 58, 30, 255)).linear,
                    mid = ((Color)(seed ? new Color32(122, 112, 62, 255) : new Color32(74, 96, 46, 255))).linear,
                    high = ((Color)(seed ? new Color32(168, 152, 90, 255) : new Color32(112, 126, 62, 255))).linear
                };
                _byRow[RowOf(cane.root)].Add(cane);
                placed++;
            }

            Keep(center, 0.5f, new Color32(96, 104, 54, 255), false);
            return placed;
        }

        /// <summary>
        /// Places one plant with chance into * 0.4: gorse where the noise is below 0.42, ling
        /// elsewhere. A placed plant always counts as one item.
        /// </summary>
        private int Heath(Vector2 cellAt, Vector2 middle, float into)
        {
            if (R() > into * 0.4f) return 0;
            var gorse = Mathf.PerlinNoise(middle.x * 0.25f + 140, middle.y * 0.25f + 9) < 0.42f;
            var root = cellAt + new Vector2(R(1, 7), R(1, 7)) * Pixel;
            var tall = gorse ? R(4, 8) : R(5, 10);
            if (Culled(root, root.y + tall * Pixel)) return 0;
            var over = Mathf.Max(_cover != null ? _cover.Over(root) : float.MinValue, root.y - 1);
            var piece = new Piece { root = root, tall = tall * Pixel, phase = R(), lean = 0, hidden = over, stiff = 0.6f };
            var pieces = _piecesByRow[RowOf(root)];
            if (gorse)
            {
                var pale = new[]
                {
                    new Color32(118, 72, 86, 255), new Color32(140, 92, 98, 255), new Color32(110, 74, 58, 255)
                };
                // Gorse is nine pixel columns whose height drops by half a pixel per pixel
                // outward, each topped with a pale pixel.
                for (var dx = -4; dx <= 4; dx++)
                {
                    var rise = Mathf.Max(1, tall - Mathf.Abs(dx) / 2 - R(0, 2));
                    pieces.Add(With(piece, dx, -tall, 1, rise - 1, Vary(new Color32(58, 62, 38, 255), 6)));
                    pieces.Add(With(piece, dx, -tall + rise - 1, 1, 1, Vary(pale[R(0, pale.Length)], 10)));
                }
            }
            else
            {
                var green = new[] { new Color32(72, 98, 44, 255), new Color32(150, 56, 46, 255), new Color32(118, 42, 56, 255), new Color32(176, 84, 52, 255) };
                for (int blade = 0, blades = R(14, 22); blade < blades; blade++)
                {
                    var dx = R(-4, 5);
                    var rise = Mathf.Max(1, tall - Mathf.Abs(dx) / 2);
                    pieces.Add(With(piece, dx, -tall + R(0, rise), R() < 0.4f ? 2 : 1, 1,
                        Vary(green[R(0, green.Length)], 10)));
                }

                for (int flecks = 0, count = R(0, 3); flecks < count; flecks++)
                    pieces.Add(With(piece, R(-3, 4), -tall + R(1, tall), 1, 1,
                        new Color32(46, 44, 82, 255)));
            }

            Keep(root, tall * Pixel, gorse ? new Color32(118, 72, 86, 255) : new Color32(150, 56, 46, 255), false);
            return 1;
        }

        /// <summary>
        /// Places count tall weeds: 60% standing, with leaf pairs every three pixels up the stem;
        /// the rest are shorter, with a broad low form and a reddish stalk.
        /// </summary>
        private int Rank(Vector2 cellAt, int count)
        {
            var placed = 0;
            for (var i = 0; i < count; i++)
            {
                var root = cellAt + new Vector2(R(0, 8), R(0, 8)) * Pixel;
                var over = _cover != null ? _cover.Over(root) : float.MinValue;
                var standing = R() < 0.6f;
                var tall = standing ? R(14, 27) : R(10, 19);
                if (Culled(root, root.y + tall * Pixel)) continue;
                over = Mathf.Max(over, root.y - 1);
                var phase = R();
                var lean = (R() - 0.5f) * 0.2f;
                var low = standing ? new Color32(46, 76, 34, 255) : new Color32(66, 90, 40, 255);
                var blade = new Blade
                {
                    root = root, tall = tall * Pixel, phase = phase, lean = lean, hidden = over,
                    low = ((Color)new Color32(30, 50, 24, 255)).linear, mid = ((Color)new Color32(44, 70, 32, 255)).linear,
                    high = ((Color)(standing ? new Color32(60, 90, 42, 255) : new Color32(120, 70, 44, 255))).linear
                };
                var row = RowOf(root);
                _byRow[row].Add(blade);
                var spike = new Piece { root = root, tall = tall * Pixel, phase = phase, lean = lean, hidden = over, stiff = 0.1f };
                var pieces = _piecesByRow[row];
                if (standing)
                {
                    for (var dy = -2; dy > -tall + 3; dy -= 3)
                    {
                        pieces.Add(With(spike, -2, dy, 2, 1, Vary(low, 6)));
                        pieces.Add(With(spike, 1, dy - 1, 2, 1, Vary(low, 6)));
                    }
                }
                else
                {
                    pieces.Add(With(spike, -3, -tall + 3, 3, 2, Vary(low, 6)));
                    pieces.Add(With(spike, 1, -tall + 4, 3, 2, Vary(low, 6)));
                    pieces.Add(With(spike, 0, -4, 1, 5, new Color32(132, 64, 40, 255)));
                    pieces.Add(With(spike, 1, -2, 1, 2, new Color32(110, 52, 34, 255)));
                }

                Keep(root, blade.tall, low, false);
                placed++;
            }

            return placed;
        }

        /// <summary>
        /// Density scales with reeds relative to marsh at the spot and with wetness: at most 10 per
        /// cell in water and 6 on land. 40% are lush and shorter, and 15% of the others get a brown
        /// head.
        /// </summary>
        private int Reeds(Vector2 cellAt, Vector2 middle, float wet, bool inWater, float reedsAt, float marshAt)
        {
            var holes = reedsAt / Mathf.Max(0.01f, marshAt) * wet;
            var reed = Mathf.Clamp01(
                (Mathf.PerlinNoise(middle.x * 0.9f + 13, middle.y * 0.9f + 7) - 0.35f) * 2.5f);
            var heads = holes * reed * (inWater ? 10f : 6f);
            var floor = Mathf.FloorToInt(heads) + (R() < heads - Mathf.Floor(heads) ? 1 : 0);
            for (var reed2 = 0; reed2 < floor; reed2++)
            {
                var root = cellAt + new Vector2(R(0, 8), R(0, 8)) * Pixel;
                var over = _cover != null ? _cover.Over(root) : float.MinValue;
                var lush = R() < 0.4f;
                var tall = lush ? R(12, 23) : R(22, 39);
                if (Culled(root, root.y + tall * Pixel)) continue;
                over = Mathf.Max(over, root.y - 1);
                var phase = R();
                var lean = (R() - 0.5f) * 0.25f;
                var blade = new Blade
                {
                    root = root, tall = tall * Pixel, phase = phase, lean = lean, hidden = over,
                    low = ((Color)(lush ? new Color32(34, 58, 30, 255) : new Color32(58, 74, 40, 255))).linear,
                    mid = ((Color)(lush ? new Color32(52, 84, 40, 255) : new Color32(96, 114, 58, 255))).linear,
                    high = ((Color)(lush ? new Color32(70, 100, 48, 255) : new Color32(146, 146, 84, 255))).linear
                };
                var row = RowOf(root);
                _byRow[row].Add(blade);
                if (!lush && R() < 0.15f)
                {
                    var head = new Piece { root = root, tall = tall * Pixel, phase = phase, lean = lean, hidden = over, stiff = 0 };
                    var pieces = _piecesByRow[row];
                    pieces.Add(With(head, 0, -5, 1, 4, new Color32(96, 60, 34, 255)));
                    pieces.Add(With(head, 1, -4, 1, 2, new Color32(72, 44, 26, 255)));
                }

                Keep(root, blade.tall, lush ? new Color32(52, 84, 40, 255) : new Color32(96, 114, 58, 255), false);
            }

            return floor;
        }

        // Floating leaves and bloom in the deeper water where the surface is still.
        private int Lilies(Vector2 cellAt, int here)
        {
            // Needs water at least 0.25 deep and still. Noise clumps above 0.55, plus a roll,
            // decide whether the cell gets one or two leaves.
            var cell = cellAt + Vector2.one * (Cell * 0.5f);
            if (Spots[here].depth < 0.25f || !Spots[here].still) return 0;
            var clumps = Mathf.Clamp01((Mathf.PerlinNoise(cell.x * 0.6f + 91, cell.y * 0.6f + 3) - 0.55f) * 3);
            if (clumps <= 0 || R() > clumps) return 0;
            var rosettes = 0;
            for (int f = 0, count = R(1, 3); f < count; f++)
            {
                var root = cellAt + new Vector2(R(0, 8), R(0, 8)) * Pixel;
                var piece = new Piece { root = root, tall = Pixel, phase = R(), lean = 0, hidden = root.y - 1, stiff = 1 };
                var pieces = _piecesByRow[RowOf(root)];
                var reach = R(3, 6);
                var spread = Mathf.Max(1, Mathf.RoundToInt(reach * 0.55f));
                var face = Vary(new Color32(58, 98, 44, 255), 8);
                var inset = Vary(new Color32(38, 70, 32, 255), 6);
                var edge = Vary(new Color32(92, 132, 62, 255), 8);
                for (var dx = -spread; dx <= spread; dx++)
                {
                    // Each dx is a horizontal strip at that vertical offset, with its half-width
                    // taken from a circle. Example: reach 5 gives spread 3; dx 0 spans 5 pixels to
                    // each side, while dx 3 spans only round(5 * 0.515) = 3.
                    var half = Mathf.Sqrt(Mathf.Max(0, 1 - dx / (spread + 0.5f) * (dx / (spread + 0.5f))));
                    var length = Mathf.Max(1, Mathf.RoundToInt(reach * half));
                    var colour = dx == spread ? edge : dx == -spread ? inset : face;
                    // A wedge out of the leaf, so it reads as a leaf and not a disc.
                    var cut = dx > 0 ? dx / 2 : -1;
                    // For dx > 0, the gap covers 2 * cut + 1 pixels around the centre; dx 2 leaves
                    // three pixels, -1 to 1, empty.
                    if (cut < 0) pieces.Add(With(piece, -length, dx, length * 2 + 1, 1, colour));
                    else if (length - cut > 0)
                    {
                        pieces.Add(With(piece, -length, dx, length - cut, 1, colour));
                        pieces.Add(With(piece, cut + 1, dx, length - cut, 1, colour));
                    }
                }

                if (R() < 0.18f)
                {
                    Color colour = R() < 0.7f ? new Color32(238, 234, 224, 255) : new Color32(226, 150, 176, 255);
                    Color outer = R() < 0.7f ? new Color32(196, 190, 180, 255) : new Color32(184, 110, 140, 255);
                    var flower = R(-reach / 2, reach / 2 + 1);
                    pieces.Add(With(piece, flower - 1, 1, 3, 1, outer));
                    pieces.Add(With(piece, flower - 1, 2, 3, 1, colour));
                    pieces.Add(With(piece, flower, 3, 1, 1, colour));
                    pieces.Add(With(piece, flower, 2, 1, 1, new Color32(230, 190, 70, 255)));
                }

                rosettes++;
            }

            return rosettes;
        }

        /// <summary>
        /// Returns the crop area found 0.6 units to the left, right, above or below, checked in
        /// that order, or null.
        /// </summary>
        static FoliageArea Margin(Vector2 at)
        {
            foreach (var way in Round4)
            {
                var area = AreaAt(at + way * 0.6f);
                if (area != null && area.crop != default(FoliageArea.CropKind)) return area;
            }

            return null;
        }

        /// <summary>
        /// Plants stalks on every other furrow line of a crop field, at about 85% of positions,
        /// each with an ear or bud piece. Soil fields go to Tilled instead.
        /// </summary>
        private int Crop(Vector2 cellAt, FoliageArea field)
        {
            if (field.Soil) return Tilled(cellAt, field);
            var planted = 0;
            var x0 = Mathf.RoundToInt(cellAt.x / Pixel);
            var sample0 = Mathf.RoundToInt(cellAt.y / Pixel);
            var way = field.RowWay;
            for (var sample = 0; sample < 8; sample++)
            for (var x = 0; x < 8; x++)
            {
                // Furrow must return 0 and v must be even; Mod keeps the parity right for negative
                // v.
                if (FieldSoil.Furrow(x0 + x, sample0 + sample, way, 0, out _, out var v) != 0 ||
                    Mod(Mathf.FloorToInt(v), 2) != 0 || R() > 0.85f)
                    continue;
                var stalk = new Vector2(x0 + x, sample0 + sample) * Pixel;
                var tall = field.crop switch
                {
                    FoliageArea.CropKind.Barley => R(28, 36),
                    FoliageArea.CropKind.Flax => R(25, 33),
                    _ => R(32, 41)
                };
                var over = _cover != null ? _cover.Over(stalk) : float.MinValue;
                if (Culled(stalk, stalk.y + tall * Pixel)) continue;
                over = Mathf.Max(over, stalk.y - 1);
                var phase = R();
                var lean = (R() - 0.5f) * 0.15f;
                var flax = field.crop == FoliageArea.CropKind.Flax;
                var blade = new Blade
                {
                    root = stalk, tall = tall * Pixel, phase = phase, lean = lean, hidden = over,
                    low = ((Color)(flax ? new Color32(66, 86, 50, 255) : new Color32(118, 108, 52, 255))).linear,
                    mid = ((Color)(flax ? new Color32(92, 112, 70, 255) : new Color32(168, 148, 70, 255))).linear,
                    high = ((Color)(flax ? new Color32(118, 138, 88, 255) : new Color32(196, 172, 88, 255))).linear
                };
                var row = RowOf(stalk);
                _byRow[row].Add(blade);
                var head = new Piece { root = stalk, tall = tall * Pixel, phase = phase, lean = lean, hidden = over, stiff = 0 };
                var heads = _piecesByRow[row];
                switch (field.crop)
                {
                    case FoliageArea.CropKind.Wheat:
                        heads.Add(With(head, 0, -3, 1, 4, new Color32(212, 184, 96, 255)));
                        heads.Add(With(head, 1, -2, 1, 2, new Color32(176, 150, 74, 255)));
                        break;
                    case FoliageArea.CropKind.Barley: // A thicker ear with an awn each side
                        heads.Add(With(head, 0, -3, 1, 4, new Color32(196, 180, 102, 255)));
                        heads.Add(With(head, -1, 0, 1, 2, new Color32(222, 210, 150, 255)));
                        heads.Add(With(head, 1, 0, 1, 2, new Color32(222, 210, 150, 255)));
                        break;
                    default: // A blue bud, white at its centre
                        heads.Add(With(head, -1, 0, 3, 1, new Color32(110, 140, 208, 255)));
                        heads.Add(With(head, 0, -1, 1, 3, new Color32(110, 140, 208, 255)));
                        heads.Add(With(head, 0, 0, 1, 1, new Color32(236, 232, 210, 255)));
                        break;
                }

                // Flax records its blue as petals and marks the crop. Grain records its gold as
                // the tip with the crop flag; the second call then writes the straw colour over
                // the tip while the flag stays set.
                Keep(stalk, blade.tall, flax
                    ? new Color32(110, 140, 208, 255)
                    : new Color32(212, 184, 96, 255), flax, true);
                if (!flax) Keep(stalk, blade.tall, new Color32(196, 172, 88, 255), false);
                planted++;
            }

            return planted;
        }

        /// <summary>
        /// Non-negative remainder: Mod(-3, 2) is 1 where -3 % 2 is -1.
        /// </summary>
        private static int Mod(int a, int b) => (a % b + b) % b;

        /// <summary>
        /// Ploughed fields grow nothing, and sown fields sprout on furrow spot 1. Other fields keep
        /// stubble on spots 3 and 4 where the ground isn't flat, plus weeds. FieldSoil.Roll with
        /// separate salts gives each choice its own value per pixel, independent of _roll.
        /// </summary>
        private int Tilled(Vector2 cellAt, FoliageArea field)
        {
            if (field.crop == FoliageArea.CropKind.Ploughed) return 0;
            var sown = field.crop == FoliageArea.CropKind.Sown;
            var x0 = Mathf.RoundToInt(cellAt.x / Pixel);
            var sample0 = Mathf.RoundToInt(cellAt.y / Pixel);
            var way = field.RowWay;
            var underFoot = cellAt + Vector2.one * (Cell * 0.5f);
            var wobble = FieldSoil.Wobble(underFoot);
            var germ = FieldSoil.Germ(underFoot);
            var weedy = FieldSoil.Weedy(underFoot) - 0.12f;
            var flat = FieldSoil.Flat(underFoot);
            var planted = 0;
            for (var sample = 0; sample < 8; sample++)
            for (var x = 0; x < 8; x++)
            {
                var spot = FieldSoil.Furrow(x0 + x, sample0 + sample, way, wobble, out _, out _);
                if (sown)
                {
                    if (spot == 1 && FieldSoil.Roll(x0 + x, sample0 + sample, 15) < 0.5f * germ)
                        planted += Sprout(x0 + x, sample0 + sample, 1 + (int)(FieldSoil.Roll(x0 + x, sample0 + sample, 16) * 3), new Color32(62, 98, 38, 255), new Color32(92, 136, 50, 255), new Color32(124, 168, 64, 255), false);
                }
                else
                {
                    var until = FieldSoil.Roll(x0 + x, sample0 + sample, 21);
                    // Stubble stands on half of spot-3 pixels and a tenth of spot-4 pixels, and
                    // only where flatness plus up to 0.1 of jitter is at most 0.3.
                    if ((spot == 3 && until < 0.5f) || (spot == 4 && until < 0.1f))
                        if (flat + (FieldSoil.Roll(x0 + x, sample0 + sample, 11) - 0.5f) * 0.2f <= 0.3f)
                        {
                            var height = 3 + (int)(FieldSoil.Roll(x0 + x, sample0 + sample, 22) * 4);
                            planted += FieldSoil.Roll(x0 + x, sample0 + sample, 23) < 0.3f
                                ? Sprout(x0 + x, sample0 + sample, height, new Color32(112, 104, 82, 255), new Color32(146, 138, 112, 255), new Color32(170, 162, 134, 255), stubble: true)
                                : Sprout(x0 + x, sample0 + sample, height, new Color32(118, 102, 70, 255), new Color32(162, 144, 96, 255), new Color32(190, 170, 118, 255), stubble: true);
                        }

                    if (weedy > 0 && FieldSoil.Roll(x0 + x, sample0 + sample, 24) < weedy * 0.5f)
                        planted += Sprout(x0 + x, sample0 + sample, 2 + (int)(FieldSoil.Roll(x0 + x, sample0 + sample, 27) * 3),
                            new Color32(52, 72, 32, 255), new Color32(78, 104, 44, 255), new Color32(104, 130, 56, 255), stubble: false);
                }
            }

            return planted;
        }

        /// <summary>
        /// One blade at a whole-pixel position; returns 1 if placed and 0 if culled.
        /// </summary>
        private int Sprout(int wx, int wy, int tall, Color32 low, Color32 mid, Color32 high, bool stubble)
        {
            var stalk = new Vector2(wx, wy) * Pixel;
            var over = _cover != null ? _cover.Over(stalk) : float.MinValue;
            if (Culled(stalk, stalk.y + tall * Pixel)) return 0;
            var blade = new Blade
            {
                root = stalk, tall = tall * Pixel, phase = R(),
                // Stubble stands straighter than a second sowing taking hold.
                lean = (R() - 0.5f) * (stubble ? 0.1f : 0.3f),
                hidden = Mathf.Max(over, stalk.y - 1), low = ((Color)low).linear, mid = ((Color)mid).linear, high = ((Color)high).linear
            };
            _byRow[RowOf(stalk)].Add(blade);
            Keep(stalk, blade.tall, high, false, stubble);
            return 1;
        }

        /// <summary>
        /// Adds flower stems to one cell. The kind with the strongest noise at the spot wins, so
        /// kinds form drifts; weeds at 0 or more forces a kind and a minimum weight. Nothing grows
        /// where lush is below 0.15 or the spot is poor, even with a forced kind.
        /// </summary>
        private void Flowers(Vector2 cellAt, Vector2 middle, float lush, Vector2Int grass, bool poor,
            FoliageArea area, int weeds = -1, float least = 0.35f)
        {
            if (lush < 0.15f || poor) return;
            var want = 0;
            var heads = 0f;
            for (var i = 0; i < FlowerKinds.Length; i++)
            {
                var tale = Mathf.PerlinNoise(middle.x * 0.13f + i * 29.7f + 5, middle.y * 0.13f + i * 13.1f + 5);
                if (tale <= heads) continue;
                heads = tale;
                want = i;
            }

            // Only noise above 0.66 flowers: 0.8 gives 0.98 stems before detail scaling.
            var weight = Mathf.Max(0, heads - 0.66f) * 7 * Core.Detail.Thick;
            if (area != null)
                weight = area.flowers > 1
                    ? Mathf.Max(weight * area.flowers, (area.flowers - 1f) * 0.15f)
                    : weight * area.flowers;
            if (weeds >= 0)
            {
                want = weeds;
                weight = Mathf.Max(weight, least);
            }

            var stems = Mathf.FloorToInt(weight) + (R() < weight - Mathf.Floor(weight) ? 1 : 0);
            var kind = FlowerKinds[want];
            for (var stem = 0; stem < stems; stem++)
            {
                var root = cellAt + new Vector2(R(0, 8), R(0, 8)) * Pixel;
                // Stems stand at least two pixels above the shortest grass in the band.
                var tall = Mathf.Max(R(kind.stem.x, kind.stem.y + 1), grass.x + 2);
                var over = _cover != null ? _cover.Over(root) : float.MinValue;
                if (Culled(root, root.y + tall * Pixel)) continue;
                over = Mathf.Max(over, root.y - 1);
                var phase = R();
                var lean = (R() - 0.5f) * 0.3f;
                var blade = new Blade
                {
                    root = root, tall = tall * Pixel, phase = phase, lean = lean, hidden = over,
                    low = ((Color)new Color32(40, 58, 28, 255)).linear, mid = ((Color)new Color32(62, 88, 40, 255)).linear,
                    high = ((Color)new Color32(74, 102, 46, 255)).linear
                };
                var row = RowOf(root);
                _byRow[row].Add(blade);
                var petal = Vary(kind.petal, 10);
                Color centre = kind.centre;
                var head = new Piece { root = root, tall = tall * Pixel, phase = phase, lean = lean, hidden = over, stiff = 0 };
                var pieces = _piecesByRow[row];
                switch (kind.shape)
                {
                    case 0: // Radial: a ring of petals round the heart
                        pieces.Add(With(head, -1, 0, 3, 1, petal));
                        pieces.Add(With(head, 0, -1, 1, 3, petal));
                        pieces.Add(With(head, 0, 0, 1, 1, centre));
                        break;
                    case 1:
                        pieces.Add(With(head, 0, 0, 2, 2, petal));
                        pieces.Add(With(head, 1, 1, 1, 1, centre));
                        break;
                    case 2:
                        pieces.Add(With(head, -1, 0, 3, 2, petal));
                        pieces.Add(With(head, 0, 0, 1, 1, centre));
                        break;
                    case 3:
                        pieces.Add(With(head, 0, -1, 2, 1, centre));
                        pieces.Add(With(head, 0, 0, 2, 2, petal));
                        break;
                    default:
                        for (var t = 0; t < 4; t++)
                            pieces.Add(With(head, t % 2 == 0 ? 1 : -1, -t * 2, 1, 1, t == 0 ? centre : petal));
                        break;
                }

                // Vary with 0 still consumes one draw, which the layout of later plants depends
                // on.
                Keep(root, blade.tall, Vary(kind.petal, 0), true);
            }
        }

        /// <summary>
        /// Piece is a struct, so the template passed in is copied and the caller's copy stays
        /// unchanged.
        /// </summary>
        static Piece With(Piece piece, int dx, int dy, int wide, int high, Color colour)
        {
            piece.dx = dx;
            piece.dy = dy;
            piece.wide = wide;
            piece.high = high;
            piece.colour = colour;
            return piece;
        }

        /// <summary>
        /// Adds one shift to all three channels, so the colour lightens or darkens with little
        /// change of hue.
        /// </summary>
        Color Vary(Color32 colour, int by)
        {
            var shift = R(-by, by + 1);
            return new Color32((byte)Mathf.Clamp(colour.r + shift, 0, 255), (byte)Mathf.Clamp(colour.g + shift, 0, 255),
                (byte)Mathf.Clamp(colour.b + shift, 0, 255), 255);
        }

        /// <summary>
        /// Row within the chunk from the root's height: root y -0.3 lies 7.7 units above the base
        /// of chunk row -1, giving row 30.
        /// </summary>
        static int RowOf(Vector2 root) =>
            Mathf.Clamp(Mathf.FloorToInt((root.y - Mathf.Floor(root.y / Chunk) * Chunk) / RowHeight), 0, Rows - 1);

        /// <summary>
        /// Records a plant in the texel under its root: tallest height, plant count capped at 255,
        /// and its colour as either petal or tip. The crop flag only ever turns on.
        /// </summary>
        private void Keep(Vector2 root, float tall, Color32 flies, bool petal, bool crop = false)
        {
            var open = _growing;
            if (open == null) return;
            var cut = root - new Vector2(Mathf.Floor(root.x / Chunk), Mathf.Floor(root.y / Chunk)) * Chunk;
            var spot = Mathf.Clamp(Mathf.FloorToInt(cut.y / (Chunk / FieldSize)), 0, FieldSize - 1) * FieldSize +
                       Mathf.Clamp(Mathf.FloorToInt(cut.x / (Chunk / FieldSize)), 0, FieldSize - 1);
            open.tallest[spot] = Mathf.Max(open.tallest[spot], tall);
            open.blades[spot] = (byte)Mathf.Min(255, open.blades[spot] + 1);
            if (petal) open.petals[spot] = flies; else open.tips[spot] = flies;
            open.crop[spot] |= crop;
        }

        /// <summary>
        /// Collects bush positions and kinds for one chunk from several sources, in a fixed order.
        /// Reseeding here makes the bushes independent of how many draws the grass used. The
        /// returned list is static and reused, so it must be read before the next call.
        /// </summary>
        private List<(Vector2, int)> PlaceBushes(Vector2 origin, bool[] grassy)
        {
            Placed.Clear();
            // origin is a multiple of Chunk, so rounding gives the chunk key.
            var key = Vector2Int.RoundToInt(origin / Chunk);
            _roll = new System.Random(key.x * 19349663 ^ key.y * 73856093 ^ 1779033703);
            for (int i = 0, loose = R(1, 5); i < loose; i++)
                TryBush(origin, grassy, origin + new Vector2(R() * Chunk, R() * Chunk), R() < 0.35f ? 1 : 0);

            var square = new Rect(origin, Vector2.one * Chunk);
            FoliageArea.Over(square, Areas);
            foreach (var area in Areas)
            {
                if (area.bushes != FoliageArea.BushKind.Scattered && area.bushes != FoliageArea.BushKind.Thicket) continue;
                var overlap = Overlap(area.Area, square);
                // Thickets place 0.9 bushes per square unit of overlap, scattered areas 0.12.
                var count = overlap.width * overlap.height * (area.bushes == FoliageArea.BushKind.Thicket ? 0.9f : 0.12f);
                for (int i = 0, n = Mathf.FloorToInt(count) + (R() < count - Mathf.Floor(count) ? 1 : 0); i < n; i++)
                {
                    var at = new Vector2(R(overlap.xMin, overlap.xMax), R(overlap.yMin, overlap.yMax));
                    var kind = R() < area.big ? 4 : R(0, 3);
                    if (area.species != default(FoliageArea.Species)) kind = SpeciesKind(area.species, at);
                    if (area.covers == null || area.covers(at))
                        TryBush(origin, grassy, at, kind, area.bushes == FoliageArea.BushKind.Thicket);
                }
            }

            foreach (var (centre, size) in Canopies)
                for (int i = 0, n = R(1, 5); i < n; i++)
                {
                    var angle = R() * Mathf.PI * 2;
                    // Bushes ring each crown on an ellipse flattened to 0.6 of its height, 0.6 to
                    // 1.5 times the crown size out; only those landing in this chunk are tried.
                    var at = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.6f) * (size * Mathf.Lerp(0.6f, 1.5f, R()));
                    if (at.x >= origin.x && at.x < origin.x + Chunk && at.y >= origin.y && at.y < origin.y + Chunk)
                        TryBush(origin, grassy, at, R() < 0.3f ? 3 : R() < 0.5f ? 2 : R() < 0.5f ? 1 : 0);
                }

            Wayside.Clear();
            Road.Wayside(new Rect(origin, Vector2.one * Chunk), Wayside, 1.5f);
            foreach (var at in Wayside)
                if (R() < 0.55f)
                    TryBush(origin, grassy, at + new Vector2(R(-0.3f, 0.3f), R(-0.15f, 0.15f)),
                        R() < 0.4f ? 1 : R() < 0.5f ? 0 : R() < 0.5f ? 2 : 3);

            for (int i = 0, n = R(6, 14); i < n; i++)
            {
                var at = origin + new Vector2(R() * Chunk, R() * Chunk);
                var shelter = _shelter.At(at);
                if (shelter > 0.3f && R() < shelter * 0.6f) TryBush(origin, grassy, at, R() < 0.55f ? 3 : 0, true);
            }

            GroundArea.Over(square, Grounds);
            foreach (var ground in Grounds)
            {
                if (ground.kind != GroundArea.Kind.ForestFloor && ground.kind != GroundArea.Kind.FernMoss &&
                    ground.kind != GroundArea.Kind.Heath) continue;
                var overlap = Overlap(ground.Area, square);
                var rate = ground.kind == GroundArea.Kind.FernMoss ? 0.6f : ground.kind == GroundArea.Kind.Heath ? 0.12f : 0.35f;
                // Bushes per square unit: 0.6 on fern moss, 0.12 on heath and 0.35 on forest
                // floor, scaled by amount. Each one is kept with a chance equal to the ground
                // strength at its spot.
                for (int i = 0, n = Mathf.RoundToInt(overlap.width * overlap.height * rate * ground.amount); i < n; i++)
                {
                    var at = new Vector2(R(overlap.xMin, overlap.xMax), R(overlap.yMin, overlap.yMax));
                    if (R() >= ground.Strength(at)) continue;
                    if (ground.kind == GroundArea.Kind.ForestFloor)
                        TryBush(origin, grassy, at, R() < 0.7f ? 3 : 0, true);
                    else if (ground.kind == GroundArea.Kind.FernMoss)
                        TryBush(origin, grassy, at, R() < 0.85f ? 3 : SpeciesBase, true);
                    else
                        TryBush(origin, grassy, at, R() < 0.8f ? Bracken : 18, true);
                }
            }

            // Extra forest undergrowth wherever crowns crowd together, except on beech litter.
            for (int i = 0, n = R(10, 22); i < n; i++)
            {
                var at = origin + new Vector2(R() * Chunk, R() * Chunk);
                var forest = Forest(at);
                if (forest > 0.05f && R() < forest && !LeafCarpet(at))
                    TryBush(origin, grassy, at, R() < 0.55f ? 3 : R() < 0.5f ? 0 : R() < 0.5f ? 2 : 1, R() < 0.5f);
            }

            return Placed;
        }

        /// <summary>
        /// Picks a named species from the area's flag bits, weighted by SpeciesShare; noise plus a
        /// small random term makes nearby picks tend to match. Example: bits 0 and 1 set give a
        /// total of 6, and a pick of 4 subtracts 3 and then 3, ending on bit 1 for kind 11. Bit 10
        /// gives kind 3 and bit 9 gives kind 1 instead.
        /// </summary>
        int SpeciesKind(FoliageArea.Species species, Vector2 at)
        {
            var total = 0f;
            for (var i = 0; i < SpeciesShare.Length; i++)
                if (((int)species & (1 << i)) != 0) total += SpeciesShare[i];
            // If none of the known bits is set, the result is the generic big bush.
            if (total <= 0) return 4;
            var pick = Mathf.Repeat(Mathf.PerlinNoise(at.x * 0.3f + 77.7f, at.y * 0.3f + 19.3f) * 2.3f + R() * 0.45f, 1f) * total;
            for (var i = 0; i < SpeciesShare.Length; i++)
            {
                if (((int)species & (1 << i)) == 0) continue;
                pick -= SpeciesShare[i];
                if (pick >= 0) continue;
                switch (i)
                {
                    case 10: return 3;
                    case 9: return 1;
                }

                return SpeciesBase + i;
            }

            return 4;
        }

        static bool LeafCarpet(Vector2 at)
        {
            foreach (var ground in Grounds)
                if (ground != null && ground.kind == GroundArea.Kind.BeechLitter &&
                    ground.Area.Contains(at) && ground.Strength(at) > 0.4f)
                    return true;
            return false;
        }

        static Rect Overlap(Rect a, Rect b)
        {
            var x = Mathf.Max(a.xMin, b.xMin);
            var y = Mathf.Max(a.yMin, b.yMin);
            return new Rect(x, y, Mathf.Max(0, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0, Mathf.Min(a.yMax, b.yMax) - y));
        }

        /// <summary>
        /// Weight per species bit, by index.
        /// </summary>
        static readonly float[] SpeciesShare = { 3.0f, 3.0f, 1.5f, 3.0f, 2.0f, 1.2f, 0.5f, 3, 2, 2, 3, 3 };

        private float R(float min, float max) => Mathf.Lerp(min, max, R());

        /// <summary>
        /// Adds a bush unless the area, the grid, the road or spacing forbids it. Areas allow
        /// shrubs (0), brambles (1) and tall bushes (2), and a disallowed kind below 3 moves on to
        /// the next allowed one in turn. Named species skip the area checks.
        /// </summary>
        void TryBush(Vector2 origin, bool[] grassy, Vector2 at, int kind, bool close = false)
        {
            var wood = AreaAt(at);
            if (wood != null)
            {
                if (wood.bushes == FoliageArea.BushKind.None) return;
                bool[] wanted = { wood.shrubs, wood.brambles, wood.tallBushes };
                if (kind >= SpeciesBase) wanted = null;
                // A big bush in an area with neither shrubs nor tall bushes becomes a bramble, or
                // nothing if brambles aren't allowed either.
                if (wanted != null && kind == 4 && !wood.shrubs && !wood.tallBushes)
                {
                    if (!wood.brambles) return;
                    kind = 1;
                }

                // Ferns stay only where shrubs are allowed; otherwise they become kind 0 and go
                // through the check below.
                if (kind == 3 && wanted != null) kind = wood.shrubs ? 3 : 0;
                if (wanted != null && kind < 3 && !wanted[kind])
                {
                    for (var h = 0; h < 3 && !wanted[kind]; h++, kind = (kind + 1) % 3) { }
                    if (!wanted[kind]) return;
                }
            }

            var x = Mathf.FloorToInt((at.x - origin.x) / Cell);
            var sample = Mathf.FloorToInt((at.y - origin.y) / Cell);
            // The root must be in a grassy cell of this chunk and at least 0.35 units from a road
            // edge.
            if (x < 0 || sample < 0 || x >= Cells || sample >= Cells ||
                !grassy[(sample + 1) * (Cells + 2) + x + 1]) return;
            if (Road.EdgeDistance(at) < 0.35f) return;
            // Minimum spacing is 2 by 1 units if either bush is big and 1.2 by 0.6 otherwise;
            // close placement shrinks these to 1.3 by 0.65 and 0.55 by 0.3.
            foreach (var already in Placed)
            {
                var tall = Big(kind) || Big(already.Item2);
                var across = tall ? (close ? 1.3f : 2f) : (close ? 0.55f : 1.2f);
                var along = tall ? (close ? 0.65f : 1f) : (close ? 0.3f : 0.6f);
                if (Mathf.Abs(already.Item1.x - at.x) < across && Mathf.Abs(already.Item1.y - at.y) < along)
                    return;
            }

            // Snapped to the pixel grid after the checks.
            at = new Vector2(Mathf.Round(at.x / Pixel) * Pixel, Mathf.Round(at.y / Pixel) * Pixel);
            Placed.Add((at, kind));
        }

        /// <summary>
        /// Big means the generic big bush or any named species except bracken.
        /// </summary>
        static bool Big(int kind) => kind == 4 || kind >= SpeciesBase && kind != Bracken;

        /// <summary>
        /// Fans 6 to 10 fronds from -80 to 80 degrees, tracing each one pixel by pixel along a
        /// curve that rises and then droops; points below ground are skipped. Returns half the
        /// width, at least three pixels, and reports the top height, at least four pixels.
        /// </summary>
        private float Fern(Vector2 at, out float tall, out Color32 flies, bool bracken = false)
        {
            var g0 = new Color32(38, 66, 30, 255);
            var g1 = new Color32(62, 100, 40, 255);
            var g2 = new Color32(96, 136, 56, 255);
            if (bracken)
            {
                g0 = new Color32(92, 52, 30, 255);
                g1 = new Color32(146, 84, 40, 255);
                g2 = new Color32(190, 128, 62, 255);
            }

            flies = g1;
            var over = _cover != null ? _cover.Over(at) : float.MinValue;
            var phase = R();
            var reach = R(0.28f, 0.45f) * (bracken ? 1.5f : 1f);
            var spread = 0f;
            tall = 0f;
            for (int f = 0, fronds = R(6, 11); f < fronds; f++)
            {
                var angle = Mathf.Lerp(-80, 80, (f + R() * 0.8f) / fronds) * Mathf.Deg2Rad;
                var length = reach * R(0.75f, 1.10f);
                for (int steps = Mathf.CeilToInt(length / Pixel), k = 1; k <= steps; k++)
                {
                    var t = k / (float)steps;
                    var x = Mathf.Sin(angle) * length * t;
                    // At the tip, t = 1, y is length * (0.8 cos - 0.45 + 0.12), so fronds near 80
                    // degrees end below ground and are cut short.
                    var y = Mathf.Cos(angle) * length * t * 0.8f - t * t * length * 0.45f + length * 0.12f;
                    if (y < 0) continue;
                    var colour = t > 0.75f ? g2 : t < 0.25f ? g0 : g1;
                    Leaf(at, x, y, 1, 1, colour, phase, over);
                    // Crossbars to either side give the frond its ladder edge.
                    if (k % 2 == 0 && t < 0.92f)
                    {
                        Leaf(at, x + Pixel, y + Pixel * 0.5f, 1, 1, Shade32(colour, 1.12f), phase, over);
                        Leaf(at, x - Pixel, y - Pixel * 0.5f, 1, 1, Shade32(colour, 0.85f), phase, over);
                    }
                    tall = Mathf.Max(tall, y);
                    spread = Mathf.Max(spread, Mathf.Abs(x));
                }
            }

            tall = Mathf.Max(tall, Pixel * 4);
            return Mathf.Max(spread, Pixel * 3);
        }

        /// <summary>
        /// Scales RGB and clamps at 255, keeping alpha.
        /// </summary>
        private static Color32 Shade32(Color32 c, float by) => new(
            (byte)Mathf.Min(255, c.r * by), (byte)Mathf.Min(255, c.g * by),
            (byte)Mathf.Min(255, c.b * by), c.a);

        /// <summary>
        /// Draws a small bush for kinds 0 to 2: a few woody stems, dark inner blobs, then many leaf
        /// specks inside a half-ellipse, brighter toward the top and the left. Brambles add arching
        /// shoots and berries. Returns half the reach.
        /// </summary>
        private float Bush(Patch patch, Vector2 at, int kind, out float tall, out Color32 flies)
        {
            if (kind == 4) return BigBush(at, out tall, out flies);
            if (kind >= SpeciesBase) return BigBush(at, out tall, out flies, kind - SpeciesBase);
            float reach;
            switch (kind)
            {
                case 1: reach = R(0.6f, 1.1f); break;
                case 2: reach = R(0.7f, 1.2f); break;
                default: reach = R(0.45f, 0.85f); break;
            }

            switch (kind)
            {
                case 1: tall = R(0.35f, 0.6f); break;
                case 2: tall = R(0.7f, 1.05f); break;
                default: tall = R(0.3f, 0.55f); break;
            }

            var low = kind switch { 2 => new Color32(46, 70, 34, 255), 1 => new Color32(34, 52, 30, 255), _ => new Color32(40, 60, 30, 255) };
            var mid = kind switch { 2 => new Color32(78, 110, 50, 255), 1 => new Color32(54, 80, 40, 255), _ => new Color32(64, 94, 44, 255) };
            var high = kind switch { 2 => new Color32(112, 144, 64, 255), 1 => new Color32(78, 106, 52, 255), _ => new Color32(96, 128, 58, 255) };
            flies = mid;
            var over = _cover != null ? _cover.Over(at) : float.MinValue;
            var phase = R();
            var half = reach * 0.5f;
            var dark = kind == 1 ? new Color32(88, 56, 44, 255) : new Color32(84, 64, 46, 255);
            var trunk = new Color32(56, 42, 32, 255);
            for (int weave = 0, stems = R(3, 8); weave < stems; weave++)
            {
                var x1 = (R() * 2 - 1) * half * 0.85f;
                var height = tall * R(0.55f, 0.9f);
                Wood(at, R(-2, 3) * Pixel, 0, x1, height, 2, dark, trunk, phase, over);
            }

            {
                // Counts scale with size: reach 0.6 and tall 0.4 give 14 blobs and 125 specks.
                var blobs = Mathf.RoundToInt(reach * tall * 60);
                for (var blob = 0; blob < blobs; blob++)
                {
                    var x = (R() * 2 - 1) * half * 0.8f;
                    var surface = tall * Mathf.Sqrt(Mathf.Max(0, 1 - (x / half) * (x / half)));
                    Leaf(at, x, R() * surface * 0.75f, 2, 2, low, phase, over);
                }
            }

            {
                var specks = Mathf.RoundToInt(reach * tall * 520);
                for (var speck = 0; speck < specks; speck++)
                {
                    var x = (R() * 2 - 1) * half;
                    var edge = tall * Mathf.Sqrt(Mathf.Max(0, 1 - (x / half) * (x / half)));
                    var up = Mathf.Sqrt(R());
                    var surface = edge * up + (R() - 0.5f) * 2 * Pixel;
                    // side mixes height with a left bias (+0.15 for x < 0, -0.05 to the right) and
                    // noise, and picks high above 0.62, mid above 0.25, and low otherwise.
                    var side = surface / tall * 0.8f + (x < 0 ? 0.15f : -0.05f) + (R() - 0.5f) * 0.35f;
                    var colour = side > 0.62f ? high : side > 0.25f ? mid : low;
                    var big = R() < 0.35f;
                    Leaf(at, x, Mathf.Max(0, surface), big ? 2 : 1, !big && R() < 0.15f ? 2 : 1, colour, phase, over);
                }
            }

            if (kind == 1)
            {
                // Long shoots arched off the top and the sides.
                for (int spray = 0, sprays = R(2, 5); spray < sprays; spray++)
                {
                    var side = R() < 0.5f ? -1f : 1f;
                    var reach2 = half * Mathf.Lerp(0.8f, 1.3f, R());
                    var crest = tall * Mathf.Lerp(0.5f, 1.1f, R());
                    for (var s = 0.3f; s <= 1f; s += 0.08f)
                        Leaf(at, side * reach2 * s, crest * Mathf.Sin(s * Mathf.PI) * 0.9f, 1, 1,
                            new Color32(86, 54, 44, 255), phase, over, true);
                }

                var berries = new[] { new Color32(40, 22, 42, 255), new Color32(120, 30, 40, 255), new Color32(64, 28, 50, 255) };
                for (int b = 0, count = Mathf.RoundToInt(reach * tall * 40); b < count; b++)
                {
                    var x = (R() * 2 - 1) * half * 0.9f;
                    var surface = tall * Mathf.Sqrt(Mathf.Max(0, 1 - (x / half) * (x / half)));
                    Leaf(at, x, surface * Mathf.Lerp(0.5f, 1f, R()), 1, 1, berries[R(0, berries.Length)],
                        phase, over);
                }
            }

            // Records the profile every texel width (0.125) across the bush, so FuelAt and Thicket
            // read its heights.
            for (var sample = -half; sample <= half; sample += 0.125f)
            {
                var height = tall * Mathf.Sqrt(Mathf.Max(0, 1 - (sample / half) * (sample / half)));
                Keep(new Vector2(at.x + sample, at.y), height, flies, false);
            }

            return half;
        }

        /// <summary>
        /// Draws a large bush from forks, each ending in two or three round leaf clumps; shed is
        /// the share of clumps drawn in turning colours. Unnamed bushes pick species 0 to 3 at
        /// random, and named ones adjust size and shedding. tops tracks the highest leaf per pixel
        /// column for the recorded profile.
        /// </summary>
        private float BigBush(Vector2 at, out float tall, out Color32 flies, int named = -1)
        {
            var reach = Mathf.Lerp(1.6f, 2.8f, R());
            tall = Mathf.Lerp(1.2f, 2f, R());
            var half = reach * 0.5f;
            var species = R(0, 4);
            var shed = Mathf.Lerp(0.15f, 0.6f, R());
            if (named >= 0)
            {
                species = named;
                reach *= species == 8 ? 0.42f : species == 4 ? 0.8f : species == 6 ? 0.85f : 1;
                tall *= species == 8 ? 1.05f : species == 7 ? 1.2f : species == 4 ? 0.72f : 1;
                half = reach * 0.5f;
                // Species 8 never sheds; named species from 4 up shed 45 to 85%.
                if (species == 8) shed = 0;
                else if (species >= 4) shed = Mathf.Lerp(0.45f, 0.85f, shed);
            }

            var low = species switch
            {
                0 => new Color32(52, 64, 30, 255),
                1 => new Color32(40, 56, 30, 255),
                2 => new Color32(34, 52, 30, 255),
                4 => new Color32(48, 56, 28, 255),
                5 => new Color32(52, 30, 34, 255),
                6 => new Color32(58, 40, 36, 255),
                7 => new Color32(44, 54, 42, 255),
                8 => new Color32(24, 40, 34, 255),
                _ => new Color32(38, 50, 32, 255)
            };
            var mid = species switch
            {
                0 => new Color32(96, 112, 46, 255),
                1 => new Color32(72, 92, 42, 255),
                2 => new Color32(62, 88, 40, 255),
                4 => new Color32(92, 104, 46, 255),
                5 => new Color32(96, 54, 56, 255),
                6 => new Color32(110, 92, 60, 255),
                7 => new Color32(92, 108, 82, 255),
                8 => new Color32(44, 66, 56, 255),
                _ => new Color32(66, 82, 44, 255)
            };
            var high = species switch
            {
                0 => new Color32(140, 146, 62, 255),
                1 => new Color32(104, 122, 54, 255),
                2 => new Color32(90, 118, 52, 255),
                4 => new Color32(134, 140, 64, 255),
                5 => new Color32(140, 74, 72, 255),
                6 => new Color32(156, 128, 82, 255),
                7 => new Color32(140, 156, 124, 255),
                8 => new Color32(70, 98, 80, 255),
                _ => new Color32(96, 112, 58, 255)
            };
            var turn = species switch
            {
                0 => new Color32(196, 164, 70, 255),
                1 => new Color32(160, 84, 46, 255),
                2 => new Color32(150, 140, 66, 255),
                4 => new Color32(206, 150, 64, 255),
                5 => new Color32(156, 46, 58, 255),
                6 => new Color32(206, 84, 98, 255),
                7 => new Color32(188, 176, 94, 255),
                8 => new Color32(70, 98, 80, 255),
                _ => new Color32(132, 70, 52, 255)
            };
            var shadow = species switch
            {
                0 => new Color32(150, 118, 48, 255),
                1 => new Color32(116, 58, 36, 255),
                2 => new Color32(110, 100, 46, 255),
                4 => new Color32(160, 98, 42, 255),
                5 => new Color32(110, 32, 46, 255),
                6 => new Color32(160, 58, 72, 255),
                7 => new Color32(140, 130, 70, 255),
                8 => new Color32(44, 66, 56, 255),
                _ => new Color32(96, 50, 40, 255)
            };
            // Species without a fruit colour get alpha 0, which skips berries.
            var fruit = species switch
            {
                1 => new Color32(150, 30, 34, 255),
                2 => new Color32(34, 22, 38, 255),
                3 => new Color32(52, 60, 96, 255),
                4 => new Color32(186, 40, 28, 255),
                5 => new Color32(30, 26, 36, 255),
                6 => new Color32(226, 112, 128, 255),
                8 => new Color32(70, 82, 120, 255),
                _ => default
            };
            flies = mid;
            var over = _cover != null ? _cover.Over(at) : float.MinValue;
            var phase = R();
            var branchColour = new Color32(84, 64, 46, 255);
            var bark = new Color32(56, 42, 32, 255);
            var cones = Clumps;
            cones.Clear();
            for (int f = 0, forks = R(5, 10); f < forks; f++)
            {
                var x1 = (f + 0.5f) / forks * 2 - 1 + (R() - 0.5f) * 0.3f;
                var sx = x1 * half * Mathf.Lerp(0.7f, 1.05f, R());
                var streak = tall * Mathf.Lerp(0.55f, 1f, 1 - Mathf.Abs(x1) * 0.6f) * Mathf.Lerp(0.8f, 1f, R());
                Wood(at, R(-3, 4) * Pixel, 0, sx, streak, 2, branchColour, bark, phase, over);
                for (int branch = 0, reach2 = R(2, 4); branch < reach2; branch++)
                {
                    var growth = branch == reach2 - 1 ? 1f : Mathf.Lerp(0.45f, 0.9f, R());
                    cones.Add((sx * Mathf.Sqrt(growth) + (R() - 0.5f) * 0.12f, streak * growth,
                        Mathf.Lerp(0.17f, 0.32f, R()) * (reach / 2.2f)));
                }
            }

            // Sorted by height, highest first.
            cones.Sort((p, q) => q.Item2.CompareTo(p.Item2));
            // One column per pixel of reach plus a margin; the static buffer only ever grows.
            var cells = Mathf.CeilToInt(reach / Pixel) + 3;
            if (_tops.Length < cells) _tops = new float[cells];
            var tops = _tops;
            Array.Clear(tops, 0, cells);
            foreach (var (sx, streak, r) in cones)
            {
                var into = R() < shed;
                // Specks scale with the clump's area: radius 0.2 gives 104.
                var specks = Mathf.RoundToInt(r * r * 2600);
                for (var s = 0; s < specks; s++)
                {
                    var angle = R() * Mathf.PI * 2;
                    var radius = Mathf.Sqrt(R());
                    var xx = Mathf.Cos(angle) * radius * r;
                    var yy = Mathf.Sin(angle) * radius * r * 0.85f;
                    // Dropping 45% of the specks beyond 0.8 of the radius roughens the clump edge.
                    if (radius > 0.8f && R() < 0.45f) continue;
                    var side = yy / r * 0.6f - xx / r * 0.25f + (R() - 0.5f) * 0.5f;
                    var hue = into ? R() < 0.7f : R() < shed * 0.3f;
                    var colour = side > 0.35f ? hue ? turn : high : side > -0.25f ? hue ? shadow : mid : low;
                    var big = R() < 0.45f;
                    var wx = sx + xx;
                    var wy = Mathf.Max(0, streak + yy);
                    Leaf(at, wx, wy, big ? 2 : 1, big ? 1 : R() < 0.3f ? 2 : 1, colour, phase, over);
                    var column = Mathf.Clamp(Mathf.RoundToInt((wx + half) / Pixel) + 1, 0, cells - 1);
                    tops[column] = Mathf.Max(tops[column], wy);
                }

                if (fruit.a > 0)
                    for (int berry = 0, berries = R(1, 5); berry < berries; berry++)
                    {
                        var a = R() * Mathf.PI * 2;
                        Leaf(at, sx + Mathf.Cos(a) * r * 0.6f,
                            Mathf.Max(0, streak + Mathf.Abs(Mathf.Sin(a)) * r * 0.5f), 1, 1, fruit, phase, over);
                    }
            }

            // A few twigs poke out of randomly chosen clumps.
            for (int branch = 0, count = R(3, 7); branch < count; branch++)
            {
                var (sx, streak, r) = cones[R(0, cones.Count)];
                var angle = (R() * 0.8f + 0.1f) * Mathf.PI;
                Wood(at, sx, streak,
                    sx + Mathf.Cos(angle) * (r + 0.18f), streak + Mathf.Sin(angle) * (r + 0.14f), 1,
                    branchColour, bark, phase, over);
            }

            for (var sample = -half; sample <= half; sample += 0.125f)
            {
                var column = Mathf.Clamp(Mathf.RoundToInt((sample + half) / Pixel) + 1, 0, cells - 1);
                Keep(new Vector2(at.x + sample, at.y), tops[column], flies, false);
            }

            return half;
        }

        /// <summary>
        /// Draws a branch pixel by pixel; x follows the square root of t, so it spreads early and
        /// then rises. Every fourth step takes the second colour. Thick branches are two pixels
        /// wide in their lower 40% and sprout one thin side branch in their middle third.
        /// </summary>
        private void Wood(Vector2 at, float x0, float y0, float x1, float y1, int thick, Color32 bark, Color32 dark, float phase, float hidden)
        {
            var length = Mathf.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            var steps = Mathf.Max(2, Mathf.CeilToInt(length / Pixel));
            var side = R(steps / 3, steps * 2 / 3 + 1);
            for (var step = 0; step <= steps; step++)
            {
                var t = step / (float)steps;
                var x = Mathf.Lerp(x0, x1, Mathf.Sqrt(t));
                var y = Mathf.Lerp(y0, y1, t);
                Leaf(at, x, y, t < 0.4f && thick > 1 ? 2 : 1, 1, step % 4 == 0 ? dark : bark, phase, hidden, true);
                if (step == side && thick > 1)
                {
                    var sx = x1 > x0 ? 1f : -1f;
                    Wood(at, x, y, x + sx * (R() * 0.5f + 0.2f) * (y1 - y) +
                                   (R() - 0.5f) * 0.1f, y + (y1 - y) * Mathf.Lerp(0.5f, 0.9f, R()), 1, bark, dark, phase, hidden);
                }
            }
        }

        /// <summary>
        /// Adds one bush block: x and height are snapped to whole pixels, and the block is dropped
        /// if hidden by cover. The root is the bush base with the x offset, and tall carries the
        /// height above it; wood is stiffer than leaves.
        /// </summary>
        private void Leaf(Vector2 at, float x, float height, int wide, int high, Color32 colour, float phase, float hidden,
            bool wood = false)
        {
            var root = new Vector2(Mathf.Round((at.x + x) / Pixel) * Pixel, at.y);
            var tall = Mathf.Round(height / Pixel) * Pixel;
            if (Culled(root, at.y + tall)) return;
            BushPieces.Add(new Piece
            {
                root = root, tall = Mathf.Max(Pixel, tall), dx = 0, dy = 0, wide = wide, high = high,
                colour = colour, phase = phase + R() * 0.15f, lean = 0, hidden = Mathf.Max(hidden, at.y - 1),
                stiff = wood ? 0.9f : 0.75f, wood = wood
            });
        }

        /// <summary>
        /// Gives a grass blade a base, middle and tip colour, all shifted by one small temper. The
        /// second draw runs only when the first test fails, so blades of 8 pixels or more get straw
        /// tips with chance 0.8 + 0.2 * 0.3 = 0.86, and shorter ones with 0.3.
        /// </summary>
        void Colour(ref Blade blade, int tall)
        {
            var temper = (R() - 0.5f) * 0.12f;
            Color low = new Color32(50, 62, 30, 255);
            var mid = Color.Lerp(new Color32(92, 106, 46, 255), new Color32(116, 122, 54, 255), R());
            var high = tall >= 8 && R() < 0.8f || R() < 0.3f
                ? Color.Lerp(new Color32(164, 148, 78, 255), new Color32(188, 168, 92, 255), R())
                : Color.Lerp(new Color32(130, 138, 62, 255), new Color32(150, 150, 70, 255), R());
            blade.low = Shift(low, temper).linear;
            blade.mid = Shift(mid, temper).linear;
            blade.high = Shift(high, temper).linear;
        }

        /// <summary>
        /// Blue moves half as far as red and green.
        /// </summary>
        static Color Shift(Color c, float by) => new(
            Mathf.Clamp01(c.r + by), Mathf.Clamp01(c.g + by), Mathf.Clamp01(c.b + by * 0.5f), 1f);

        /// <summary>
        /// Half-float conversion for the 16-bit vertex fields.
        /// </summary>
        static ushort H(float value) => Mathf.FloatToHalf(value);

        /// <summary>
        /// Table of half floats for the whole numbers -128 to 127, the pixel offsets pieces use.
        /// </summary>
        static ushort[] WholeHalves()
        {
            var halves = new ushort[256];
            for (var i = 0; i < halves.Length; i++) halves[i] = H(i - 128);
            return halves;
        }

        static ushort HalfOf(int value) =>
            value is >= -128 and < 128 ? Halves[value + 128] : H(value);

        /// <summary>
        /// A plant is dropped when the cover's cut height reaches its top.
        /// </summary>
        bool Culled(Vector2 root, float top) => _cover != null && _cover.OverCut(root) >= top;

        /// <summary>
        /// The hidden height written into the mesh: no higher than hidden, and never below the
        /// cover cut or one unit under the root.
        /// </summary>
        float HiddenCut(Vector2 root, float hidden) =>
            _cover == null ? hidden : Mathf.Min(hidden, Mathf.Max(_cover.OverCut(root), root.y - 1));

        /// <summary>
        /// Fills the fields a vertex shares; w is 1 and z is 0, while cx, cy, colour and up are set
        /// by the caller.
        /// </summary>
        static Corner CornerAt(Vector2 at, float tall, float phase, float lean, float hidden, float hiddenCut, float kind, float stiff) =>
            new()
            {
                hiddenCut = hiddenCut, x = H(at.x), y = H(at.y), z = 0, w = One, tall = H(tall), phase = H(phase),
                lean = H(lean), hidden = hidden, kind = H(kind), stiff = H(stiff)
            };

        /// <summary>
        /// Packs one row's blades and pieces into a mesh of half-float vertices, reusing a pooled
        /// row object when a valid one exists. Positions are relative to the chunk's left edge at
        /// baseY. The row comes back inactive, with the field, its rect and the state texture set
        /// in its property block.
        /// </summary>
        private GameObject BuildRow(Patch patch, Vector2 origin, float baseY, float middleX, float width, List<Blade> blades, List<Piece> pieces)
        {
            Corners.Clear();
            Tris.Clear();
            float grew = 0;
            var local = new Vector2(origin.x, baseY);
            foreach (var blade in blades)
            {
                grew = Mathf.Max(grew, blade.tall);
                var root = blade.root - local;
                // Blades taller than 5 pixels get three vertex pairs (low, mid and high colour);
                // shorter ones get two (low and high).
                var steps = blade.tall > Pixel * 5 ? 3 : 2;
                var first = Corners.Count;
                var hidden = HiddenCut(blade.root, blade.hidden);
                var proto = CornerAt(root, blade.tall, blade.phase, blade.lean, blade.hidden, hidden, 0, 0);
                proto.cx = proto.cy = HalfOf(0);
                var x = proto.x;
                var y = proto.y;
                // Each pair sits at the root and one pixel to its right; the positions carry no
                // height, which goes into up (0 to 1 along the blade) and tall.
                var tip = root + new Vector2(Pixel, 0);
                var tipX = H(tip.x);
                var tipY = H(tip.y);
                for (var step = 0; step < steps; step++)
                {
                    var fraction = step / (steps - 1f);
                    proto.colour = (fraction < 0.5f
                        ? Color.Lerp(blade.low, blade.mid, fraction * 2)
                        : Color.Lerp(blade.mid, blade.high, (fraction - 0.5f) * 2)).gamma;
                    proto.up = H(fraction);
                    proto.x = x;
                    proto.y = y;
                    Corners.Add(proto);
                    proto.x = tipX;
                    proto.y = tipY;
                    Corners.Add(proto);
                }

                // Two triangles per segment, so a blade with 3 pairs has 6 vertices and 12
                // indices.
                for (var step = 0; step < steps - 1; step++)
                {
                    int o = first + step * 2;
                    Tris.Add(o);
                    Tris.Add(o + 2);
                    Tris.Add(o + 1);
                    Tris.Add(o + 1);
                    Tris.Add(o + 2);
                    Tris.Add(o + 3);
                }
            }

            // Each piece is one quad; its four corners share a position and differ only in cx and
            // cy, the pixel offsets.
            foreach (var piece in pieces)
            {
                // grew tracks the tallest extent so the bounds cover it.
                grew = Mathf.Max(grew, piece.tall + piece.high * Pixel);
                var root = piece.root - local;
                var first = Corners.Count;
                var hidden = HiddenCut(piece.root, piece.hidden);
                var proto = CornerAt(root, piece.tall, piece.phase, piece.lean, piece.hidden, hidden, piece.wood ? 2 : 1, piece.stiff);
                proto.colour = piece.colour;
                proto.up = One;
                var left = HalfOf(piece.dx);
                var right = HalfOf(piece.dx + piece.wide);
                var lower = HalfOf(piece.dy);
                var upper = HalfOf(piece.dy + piece.high);
                proto.cx = left;
                proto.cy = lower;
                Corners.Add(proto);
                proto.cx = right;
                Corners.Add(proto);
                proto.cx = left;
                proto.cy = upper;
                Corners.Add(proto);
                proto.cx = right;
                Corners.Add(proto);
                Tris.Add(first);
                Tris.Add(first + 2);
                Tris.Add(first + 1);
                Tris.Add(first + 1);
                Tris.Add(first + 2);
                Tris.Add(first + 3);
            }

            GameObject fresh = null;
            MeshFilter filter = null;
            MeshRenderer shown = null;
            // Popped rows whose object or mesh was destroyed are discarded.
            while (_spareRows.Count > 0 && fresh == null)
            {
                fresh = _spareRows.Pop();
                if (fresh == null || !fresh.TryGetComponent(out filter) ||
                    !fresh.TryGetComponent(out shown) || filter.sharedMesh == null) fresh = null;
            }

            // UploadMeshData(true) leaves every mesh built before unreadable, so a reused row gets
            // a fresh mesh.
            if (fresh != null && !filter.sharedMesh.isReadable)
            {
                Destroy(filter.sharedMesh);
                filter.sharedMesh = new Mesh
                {
                    name = "Grass Row", hideFlags = HideFlags.DontSave
                };
            }

            if (fresh == null)
            {
                fresh = new GameObject("Grass Row");
                fresh.transform.SetParent(transform, false);
                filter = fresh.AddComponent<MeshFilter>();
                filter.sharedMesh = new Mesh
                {
                    name = "Grass Row", hideFlags = HideFlags.DontSave
                };
                shown = fresh.AddComponent<MeshRenderer>();
                shown.sharedMaterial = _material;
                shown.sortingLayerName = "Default";
                shown.sortingOrder = 0;
                shown.shadowCastingMode = ShadowCastingMode.Off;
                shown.receiveShadows = false;
            }

            var built = filter.sharedMesh;
            built.Clear();
            // More than 65000 vertices need 32-bit indices.
            built.indexFormat = Corners.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            built.SetVertexBufferParams(Corners.Count, CornerLayout);
            built.SetVertexBufferData(Corners, 0, 0, Corners.Count, 0,
                MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            built.SetIndices(Tris, MeshTopology.Triangles, 0, false, 0);
            // The bounds are centred on the base, so a height of (grew + 0.3) * 2 reaches grew +
            // 0.3 above it.
            built.bounds = new Bounds(new Vector3(middleX - origin.x, 0, 0),
                new Vector3(width, (grew + 0.3f) * 2, 1));
            // Frees the CPU copy; the mesh can't be rewritten after this.
            built.UploadMeshData(true);
            fresh.transform.position = new Vector3(origin.x, baseY, 0);
            fresh.SetActive(false);
            _block ??= new MaterialPropertyBlock();
            _block.Clear();
            _block.SetTexture(FieldId, patch.field);
            // x and y are the chunk corner and z is the texel size, 0.125.
            _block.SetVector(FieldRectId, new Vector4(origin.x, origin.y, Chunk / FieldSize, 0));
            var state = GroundState.TextureOf(patch.key);
            if (state != null) _block.SetTexture(StateId, state);
            shown.SetPropertyBlock(_block);
            return fresh;
        }

        /// <summary>
        /// Destroys a patch's rows, meshes and field instead of pooling them; only OnDestroy uses
        /// it.
        /// </summary>
        static void Drop(Patch patch)
        {
            foreach (var row in patch.rows) DropRow(row);
            patch.rows.Clear();
            if (patch.field != null) Destroy(patch.field);
        }

        static void DropRow(GameObject row)
        {
            if (row == null) return;
            if (row.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
                Destroy(filter.sharedMesh);
            Destroy(row);
        }

        /// <summary>
        /// Destroys every Unity object held by live, shelved, showing, in-progress or pooled
        /// entries; spare patches hold no textures or rows after Retire.
        /// </summary>
        void OnDestroy()
        {
            foreach (var patch in _patches.Values) Drop(patch);
            foreach (var patch in _shelved.Values) Drop(patch);
            foreach (var patch in _showing.Values) Drop(patch);
            if (_made != null) Drop(_made);
            _patches.Clear();
            _shelved.Clear();
            _showing.Clear();
            _made = null;
            _making = null;
            foreach (var row in _spareRows) DropRow(row);
            foreach (var field in _spareFields)
                if (field != null) Destroy(field);
            _spareRows.Clear();
            _spareFields.Clear();
            _sparePatches.Clear();
        }

        /// <summary>
        /// Gathers volumes within 3 units of the chunk. Raised volumes that ignore hits become
        /// crowns with a radius of at least 0.5; ground-level volumes that block and have bounds
        /// become solids. Volumes on bodies are ignored.
        /// </summary>
        static void Look(Vector2 min, Vector2 max)
        {
            Solid.Clear();
            SolidBounds.Clear();
            Canopies.Clear();
            WorldLight.HeightVolume.Near(min - Vector2.one * 3f, max + Vector2.one * 3f, Near);
            foreach (var volume in Near)
            {
                if (volume == null || !volume.isActiveAndEnabled || volume.OnBody) continue;
                if (volume.ignoredByHits && volume.baseHeight > 0)
                {
                    Canopies.Add((volume.transform.position, Mathf.Max(0.5f, volume.radius)));
                    continue;
                }

                if (volume.ignoredByHits || volume.baseHeight > 0.01f) continue;
                if (!GrassCover.Bounds(volume, out var lo, out var hi)) continue;
                Solid.Add(volume);
                SolidBounds.Add(Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y));
            }
        }

        /// <summary>
        /// A cell is covered where Building.Bare reports true, inside a solid volume, or behind a
        /// cliff ledge.
        /// </summary>
        static bool Covered(Vector2 at)
        {
            if (Building.All.Count > 0 && Building.Bare(at)) return true;
            for (var i = 0; i < Solid.Count; i++)
                if (SolidBounds[i].Contains(at) && Solid[i] != null && Solid[i].Contains(at))
                    return true;
            return Cliff.All.Count > 0 && Cliff.BehindLedge(at, 0.4f);
        }

        /// <summary>
        /// Reads the nearby crowns. shade is how deep under a crown the point is, rim peaks 1.1
        /// radii out, and wide sums each crown's falloff over size * 2.5 + 1.5. Example: a crown of
        /// size 1 at a distance of 1.1 gives shade 0, rim 1, and adds 1 - 1.1 / 4 = 0.725 to wide.
        /// </summary>
        static void Crowns(Vector2 at, out float shade, out float forest, out float rim)
        {
            float under = 0, wide = 0, edge = 0;
            for (var i = 0; i < Canopies.Count; i++)
            {
                var (from, size) = Canopies[i];
                var d = Vector2.Distance(at, from);
                if (d >= size * 2.5f + 1.5f) continue;
                var r = d / size;
                if (r < 1) under = Mathf.Max(under, 1 - r);
                if (r >= 0.85f && r < 1.6f) edge = Mathf.Max(edge, 1 - Mathf.Abs(r - 1.1f) / 0.5f);
                var s = d / (size * 2.5f + 1.5f);
                if (s < 1) wide += 1 - s;
            }

            shade = under;
            // wide must pass 0.8 before any forest counts and reach 2.3 for full forest, so it
            // takes several nearby crowns.
            forest = Mathf.Clamp01((wide - 0.8f) / 1.5f);
            rim = Mathf.Clamp01(edge);
        }

        static float Forest(Vector2 at)
        {
            Crowns(at, out _, out var f, out _);
            return f;
        }

        // Per-row working lists, kept allocated across patches instead of rebuilt.
        readonly List<Blade>[] _byRow = new List<Blade>[Rows];
        /// <summary>
        /// The static buffers below are shared by every build, and only one chunk is ever being
        /// built, so they hold that build's data.
        /// </summary>
        readonly List<Piece>[] _piecesByRow = new List<Piece>[Rows];

        static readonly List<Blade> NoBlades = new();
        static readonly List<Piece> BushPieces = new();
        static readonly List<Blade> BushBlades = new();
        /// <summary>
        /// Per-cell grids for one chunk plus a one-cell border, written by Survey and read by the
        /// growth helpers.
        /// </summary>
        static readonly bool[] Grassy = new bool[(Cells + 2) * (Cells + 2)];
        static readonly bool[] Walled = new bool[(Cells + 2) * (Cells + 2)];
        static readonly Spot[] Spots = new Spot[(Cells + 2) * (Cells + 2)];
        /// <summary>
        /// Collider-to-road cache for RoadUnder.
        /// </summary>
        static readonly Dictionary<Collider2D, bool> RoadGround = new();
        /// <summary>
        /// Areas near the chunk and their rectangles, kept as parallel lists by index.
        /// </summary>
        static readonly List<FoliageArea> AreasNear = new();
        static readonly List<Rect> AreasNearAt = new();
        static readonly List<GroundArea> GroundsNear = new();
        static readonly List<Rect> GroundsNearAt = new();
        static readonly Vector2[] Round4 = { Vector2.left, Vector2.right, Vector2.up, Vector2.down };

        // Per kind: the colours, the shape - 0 a radial ring, 1 a cup, 2 two long
        // petals, 3 a flat head over its centre, 4 a stacked head - and the stalk's height range.
        static readonly FlowerKind[] FlowerKinds =
        {
            // Daisy: white petals round a warm gold heart
            new() { petal = new Color32(232, 228, 214, 255), centre = new Color32(222, 186, 60, 255), shape = 0, stem = new Vector2Int(4, 8) },
            new() { petal = new Color32(226, 196, 58, 255), centre = new Color32(246, 222, 110, 255), shape = 1, stem = new Vector2Int(5, 11) },
            // Poppy: red petals with a near-black centre
            new() { petal = new Color32(196, 52, 42, 255), centre = new Color32(40, 24, 24, 255), shape = 2, stem = new Vector2Int(8, 15) },
            new() { petal = new Color32(84, 110, 196, 255), centre = new Color32(60, 70, 150, 255), shape = 0, stem = new Vector2Int(8, 14) },
            new() { petal = new Color32(150, 86, 170, 255), centre = new Color32(78, 110, 54, 255), shape = 3, stem = new Vector2Int(13, 22) },
            new() { petal = new Color32(196, 104, 160, 255), centre = new Color32(236, 190, 214, 255), shape = 4, stem = new Vector2Int(15, 24) },
            new() { petal = new Color32(232, 202, 60, 255), centre = new Color32(150, 116, 40, 255), shape = 1, stem = new Vector2Int(14, 22) },
            new() { petal = new Color32(176, 70, 150, 255), centre = new Color32(122, 48, 104, 255), shape = 4, stem = new Vector2Int(16, 26) },
        };

        /// <summary>
        /// Bush positions and kinds from PlaceBushes; Make reads them before any other build can
        /// start.
        /// </summary>
        static readonly List<(Vector2, int)> Placed = new();
        static readonly List<FoliageArea> Areas = new();
        static readonly List<Vector2> Wayside = new();
        static readonly List<GroundArea> Grounds = new();
        /// <summary>
        /// Leaf clumps of the current big bush as x, height and radius.
        /// </summary>
        static readonly List<(float, float, float)> Clumps = new();
        static float[] _tops = new float[FieldSize * 2];

        /// <summary>
        /// Must match the Corner field order: four half-float position values, four colour bytes,
        /// up and tall, phase and lean, hidden and hiddenCut as floats, then cx, cy, kind and
        /// stiff, 36 bytes per vertex.
        /// </summary>
        static readonly VertexAttributeDescriptor[] CornerLayout =
        {
            new(VertexAttribute.Position, VertexAttributeFormat.Float16, 4),
            new(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4),
            new(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 2),
            new(VertexAttribute.TexCoord1, VertexAttributeFormat.Float16, 2),
            new(VertexAttribute.TexCoord2, VertexAttributeFormat.Float32, 2),
            new(VertexAttribute.TexCoord3, VertexAttributeFormat.Float16, 4),
        };

        static readonly ushort One = H(1f);
        static readonly ushort[] Halves = WholeHalves();
        /// <summary>
        /// Vertex and index buffers shared by every BuildRow call.
        /// </summary>
        static readonly List<Corner> Corners = new();
        static readonly List<int> Tris = new();

        /// <summary>
        /// State of one chunk; every array holds 64 x 64 texels indexed row * 64 + column.
        /// </summary>
        class Patch
        {
            public Vector2Int key;
            /// <summary>
            /// Texture uploaded from fieldPixels by Settle; null for empty chunks.
            /// </summary>
            public Texture2D field;
            public Color32[] fieldPixels;
            /// <summary>
            /// Live push, trodden flatness and lean from -1 to 1, all relaxed by Settle.
            /// </summary>
            public float[] live;
            public float[] trodden;
            public float[] lean;
            /// <summary>
            /// Cut height in world units, Uncut when whole.
            /// </summary>
            public float[] cut;
            /// <summary>
            /// Written while growing: tallest plant height, plant count, tip and petal colours, and
            /// whether a crop stands there.
            /// </summary>
            public float[] tallest;
            public byte[] blades;
            public Color32[] tips;
            public Color32[] petals;
            public bool[] crop;
            /// <summary>
            /// active asks Settle to process the patch; Settle turns it off once nothing is
            /// changing.
            /// </summary>
            public bool active, dirty;
            /// <summary>
            /// Time.time when the patch was last in range and when it was last shelved.
            /// </summary>
            public float seen, shelved;
            public bool empty;
            /// <summary>
            /// Sequence number of the world state the build read.
            /// </summary>
            public int readSeq;
            public readonly List<GameObject> rows = new();
            /// <summary>
            /// Each bush's root, half-width, height and colour, for Thicket and Rustle.
            /// </summary>
            public readonly List<(Vector2 root, float spread, float tall, Color32 colour)> bushes = new();
            /// <summary>
            /// Dirty rectangle in texels for Settle; low above high means empty.
            /// </summary>
            public int lowX = FieldSize, lowY = FieldSize, highX = -1, highY = -1;

            public void Touch(int x0, int y0, int x1, int y1)
            {
                lowX = Mathf.Min(lowX, x0);
                lowY = Mathf.Min(lowY, y0);
                highX = Mathf.Max(highX, x1);
                highY = Mathf.Max(highY, y1);
            }
        }

        /// <summary>
        /// Cached sprite renderers of one lying object, with the time to refresh them and the time
        /// they were last used.
        /// </summary>
        sealed class Looked
        {
            public float until, used;
            public readonly List<SpriteRenderer> looks = new();
        }

        /// <summary>
        /// Build-time grass blade: root position, height in world units, linear colours and the
        /// phase, lean and hidden values.
        /// </summary>
        struct Blade
        {
            public Vector2 root;
            public float tall;
            public Color low, mid, high;
            public float phase, lean, hidden;
        }

        /// <summary>
        /// One mesh vertex, laid out field by field as CornerLayout describes.
        /// </summary>
        struct Corner
        {
            public ushort x, y, z, w;
            public Color32 colour;
            public ushort up, tall, phase, lean;
            public float hidden;
            public float hiddenCut;
            public ushort cx, cy;
            // 0 grass, 1 flower, 2 bark.
            public ushort kind;
            public ushort stiff;
        }

        struct FlowerKind
        {
            public Color32 petal, centre;
            public int shape;
            public Vector2Int stem;
        }

        /// <summary>
        /// Build-time block of pixels attached to a stalk; dx, dy, wide and high are whole pixels
        /// that become the corner offsets cx and cy.
        /// </summary>
        struct Piece
        {
            public Vector2 root;
            public float tall;
            public int dx, dy, wide, high;
            public Color32 colour;
            public float phase, lean, hidden, stiff;
            public bool wood;
        }

        /// <summary>
        /// Survey results for one cell, read by Grow and Lilies.
        /// </summary>
        struct Spot
        {
            public FoliageArea area;
            public GroundArea laid;
            public float into;
            public float roadGrass, dirtGrass;
            public bool road, dirt, still;
            public float depth, marsh, bank, reeds, dirtEdge, verge, edge;
        }
    }
}
