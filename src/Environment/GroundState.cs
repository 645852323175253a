/*
 * Records wear, laid paths, charring, blood and standing water on an 8 m chunk grid around the
 * main camera, and turns each chunk into a 64x64 texture. Public calls such as Wear, Path, Char
 * and Blood write into per-chunk float arrays, created on demand by MapOf, and queue the chunk in
 * Changed and, where it can fade, in Healing. LateUpdate is the only place that turns that state
 * into pictures. In order, it relays chunks queued by Unlaid, pushes wetness and rain to global
 * shader floats, measures hollows a slice at a time while the ground is wet, heals every half
 * second, draws or refills the queued chunks, and sweeps away chunks far from the view. Every
 * collection is static and shared through the single instance that Begin creates, so nothing here
 * works before Begin has run.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Audio;
using static Core.Enums;
using Player;
using World;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    /// Keeps what has happened to the ground in chunks around the camera: worn and laid paths,
    /// charring, blood and standing water in hollows. Each chunk's state becomes a small texture
    /// drawn over the floor with the `GroundState` shader.
    public class GroundState : MonoBehaviour
    {
        /// World metres per chunk; 64x64 cells.
        public const float Chunk = 8f;
        /// Cells along one edge of a chunk's picture.
        public const int Size = 64;
        /// <summary>
        /// 8 m / 64 = 0.125 m per cell; the stamping loops step by this, so each sample lands in
        /// its own cell.
        /// </summary>
        const float CellSize = Chunk / Size;

        // How fast it goes away, in seconds.
        const float PathsGrowOver = 15f * 60f;
        /// <summary>
        /// Charring fades from 1 to 0 over 420 s.
        /// </summary>
        const float BurntGreens = 7f * 60f;
        /// <summary>
        /// Blood fades from 1 to 0 over 300 s.
        /// </summary>
        const float BloodFades = 5f * 60f;

        // How far past the camera's edge a chunk is kept, dry and wet.
        const float KeepDry = 8f * Chunk;
        /// <summary>
        /// Used in place of KeepDry while the ground is wet, and always used when pruning
        /// NoHollows, so the hollow results live longer than the pictures.
        /// </summary>
        const float KeepWet = 150f;
        /// <summary>
        /// Seconds between fresh snapshots of Maps for Sweep to walk.
        /// </summary>
        const float SweepEvery = 2f;
        /// <summary>
        /// The number of chunks Sweep checks per frame, so one sweep of N chunks is spread over
        /// about N/64 frames.
        /// </summary>
        const int SweepPerFrame = 64;
        /// <summary>
        /// Above this many remembered keys, Sweep drops the ones far from the view.
        /// </summary>
        const int HollowCacheMax = 1024;

        /// <summary>
        /// The one live component; every static entry point returns early while it is null.
        /// </summary>
        static GroundState _instance;
        /// <summary>
        /// Built from the GroundState shader in Begin; stays null if the shader is not found, and
        /// then Overlay never makes sprites.
        /// </summary>
        static Material _overlay;
        static Texture2D _blank;
        /// <summary>
        /// Time.time at which the next heal tick runs.
        /// </summary>
        float _nextHeal;
        /// <summary>
        /// Time.time at which Sweep takes its next snapshot.
        /// </summary>
        float _nextSweep;
        /// <summary>
        /// Position of the next chunk to check in the `_sweep` snapshot.
        /// </summary>
        int _sweepAt;
        // The hollows, measured a row at a time (`Hollows`).
        static bool _hollowing;
        /// <summary>
        /// Whether any cell measured so far in the current chunk came out deeper than 0.02.
        /// </summary>
        static bool _hollowAny;
        /// <summary>
        /// The chunk being measured while `_hollowing` is true; only one chunk is measured at a
        /// time because `Hollowed` is shared.
        /// </summary>
        static Vector2Int _hollowKey;
        /// <summary>
        /// Next row to measure, always even, because rows are done in pairs.
        /// </summary>
        static int _hollowRow;
        // Milliseconds per frame spent measuring hollows.
        const double HollowBudget = 1.5;

        /// Raised on the keys that were just drawn or taken away - the texture, or the
        /// blank where there is none.
        public static event System.Action<Vector2Int, Texture2D> StateChanged;

        // ---- begins and ends ----

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // No ground state is kept when running headless.
            if (Core.Headless.Active)
            {
                return;
            }

            // Only one instance ever exists; later scene loads keep the first one, because it is
            // marked DontDestroyOnLoad.
            if (_instance != null)
            {
                return;
            }

            // Starts from empty shared state before the instance exists.
            Maps.Clear();
            Healing.Clear();
            Changed.Clear();
            NoHollows.Clear();
            Relays.Clear();
            _hollowing = false;

            var go = new GameObject("Ground State");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<GroundState>();

            var shader = Resources.Load<Shader>(ShaderName);
            if (shader != null)
            {
                _overlay = new Material(shader) { name = "Ground State", hideFlags = HideFlags.DontSave };
            }

            // Removing before adding keeps Left subscribed exactly once.
            SceneManager.sceneUnloaded -= Left;
            SceneManager.sceneUnloaded += Left;
        }

        // ---- everyone else's way in ----

        /// The chunk `world` is in.
        public static Vector2Int KeyOf(Vector2 world) => new(Mathf.FloorToInt(world.x / Chunk), Mathf.FloorToInt(world.y / Chunk));

        /// The chunk's picture - one pixel per 12.5 cm cell: red is wear, green charring,
        /// blue standing water, alpha blood. The blank texture where nothing has happened.
        public static Texture2D TextureOf(Vector2Int key)
        {
            // Null rather than blank while there is no instance.
            if (_instance == null)
            {
                return null;
            }

            // A chunk nothing has touched needs no texture of its own; the shared 1x1 blank stands
            // for it.
            if (!Maps.TryGetValue(key, out var map))
            {
                return Blank;
            }

            // The picture is built lazily when asked for, even for a chunk that LateUpdate would
            // not draw yet.
            if (map.texture == null)
            {
                _instance.Draw(map);
            }

            return map.texture;
        }

        /// <summary>
        /// One all-zero pixel, so every channel reads as nothing happened; it is linear and
        /// point-filtered, and shared by every empty chunk.
        /// </summary>
        static Texture2D Blank
        {
            get
            {
                if (_blank != null)
                {
                    return _blank;
                }

                _blank = new Texture2D(1, 1, TextureFormat.RGBA32, false, true)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "Ground State Blank",
                    hideFlags = HideFlags.DontSave
                };
                _blank.SetPixelData(new Color32[1], 0, 0);
                _blank.Apply(false, true);
                return _blank;
            }
        }

        /// <summary>
        /// Only the stamping and measuring paths create chunks; readers such as Read and WaterAt
        /// never call this.
        /// </summary>
        static Map MapOf(Vector2Int key)
        {
            if (Maps.TryGetValue(key, out var map))
            {
                return map;
            }

            // A key found in NoHollows was already measured and found flat, so it comes back with
            // basinDone set and is not measured again; the key leaves the set because the map now
            // carries that fact.
            map = new Map { key = key, basinDone = NoHollows.Remove(key) };
            Maps[key] = map;
            // For a new chunk, WornPath.StampsOn is called at once, which is why Lay returns
            // straight after creating one.
            WornPath.StampsOn(key);
            return map;
        }

        /// <summary>
        /// The flag keeps a map from being queued twice in Changed, however many cells in it are
        /// touched in one frame.
        /// </summary>
        static void Dirty(Map map)
        {
            if (map.dirty)
            {
                return;
            }

            map.dirty = true;
            Changed.Add(map);
        }

        /// <summary>
        /// The flag keeps a map in Healing once; Heal clears it when nothing can fade any further,
        /// and LateUpdate then drops the map from the list.
        /// </summary>
        static void Heals(Map map)
        {
            if (map.healing)
            {
                return;
            }

            map.healing = true;
            Healing.Add(map);
        }

        // ---- things that happen to the ground ----

        public static void Wear(Vector2 at, float radius, float amount)
        {
            // No wear where the road is paved.
            if (Road.PavedAt(at))
            {
                // A paved spot takes no wear at all.
                return;
            }

            // Kind 0 adds to wear and caps it at 1.
            Spread(at, radius, amount, 0);
        }

        // A laid path: it sets a floor under the wear that does not heal away.
        public static void Path(Vector2 at, float radius, float amount)
        {
            // Nothing is laid for a zero or negative amount.
            if (_instance == null || amount <= 0f)
            {
                return;
            }

            // At least half a cell, so even a tiny radius samples its centre cell.
            radius = Mathf.Max(radius, CellSize * 0.5f);

            for (float y = -radius; y <= radius; y += CellSize)
            {
                for (float x = -radius; x <= radius; x += CellSize)
                {
                    // d is the distance from the centre as a fraction of the radius, 0 at the
                    // centre and 1 at the rim.
                    var d = Mathf.Sqrt(x * x + y * y) / radius;
                    if (d > 1f)
                    {
                        continue;
                    }

                    Cell(at + new Vector2(x, y), out var map, out var i);
                    // Flat out to about the middle, then tapering: d = 0.5 gives (0.5 * 2.2) =
                    // 1.1, clamped to the full amount; d = 0.8 gives 0.44 of it; the rim gives 0.
                    var a = amount * Mathf.Clamp01((1f - d) * 2.2f);

                    // Max, not sum: laying the same path twice changes nothing. The path does not
                    // join Healing, so cells whose wear equals their worn floor keep it until
                    // Unpath.
                    map.worn[i] = Mathf.Max(map.worn[i], a);
                    map.wear[i] = Mathf.Max(map.wear[i], a);
                    map.anything = true;
                    map.pathed |= a > 0f;
                    map.wearing |= a > 0f;
                    Dirty(map);
                }
            }
        }

        /// A stamp's footprint laid on the cells of `key` only.
        internal static void Stamp(Vector2Int key, Vector2 at, float radius, float amount)
        {
            // Never creates a chunk: an unknown key is skipped, unlike in Path.
            if (_instance == null || amount <= 0f || !Maps.TryGetValue(key, out var map))
            {
                return;
            }

            radius = Mathf.Max(radius, CellSize * 0.5f);
            var hit = false;

            for (float y = -radius; y <= radius; y += CellSize)
            {
                for (float x = -radius; x <= radius; x += CellSize)
                {
                    var d = Mathf.Sqrt(x * x + y * y) / radius;
                    if (d > 1f)
                    {
                        continue;
                    }

                    var world = at + new Vector2(x, y);
                    // Samples falling in a neighbouring chunk are left for that chunk's own stamp
                    // call, so each chunk can be stamped on its own.
                    if (KeyOf(world) != key)
                    {
                        continue;
                    }

                    // IndexIn clamps, but the key test above already keeps the point inside this
                    // chunk.
                    var i = IndexIn(key, world);
                    var a = amount * Mathf.Clamp01((1f - d) * 2.2f);
                    map.worn[i] = Mathf.Max(map.worn[i], a);
                    map.wear[i] = Mathf.Max(map.wear[i], a);
                    map.pathed |= a > 0f;
                    map.wearing |= a > 0f;
                    hit = true;
                }
            }

            // A footprint that missed this chunk leaves its flags and the Changed queue untouched.
            if (!hit)
            {
                return;
            }

            map.anything = true;
            Dirty(map);
        }

        /// The chunks a stamp's footprint touches.
        internal static void KeysOf(Vector2 at, float radius, System.Collections.Generic.HashSet<Vector2Int> into)
        {
            // The same minimum radius as Stamp, so both see the same sample points.
            radius = Mathf.Max(radius, CellSize * 0.5f);

            // The bounding box is padded by one cell. If both corners fall in one chunk, the
            // footprint cannot leave it: at (4, 4) with radius 1, both corners give key (0, 0).
            var least = KeyOf(at - Vector2.one * (radius + CellSize));
            var most = KeyOf(at + Vector2.one * (radius + CellSize));

            if (least == most)
            {
                into.Add(least);
                return;
            }

            // Otherwise the same sample grid as Stamp is walked, and the set removes duplicate
            // keys.
            for (float y = -radius; y <= radius; y += CellSize)
            {
                for (float x = -radius; x <= radius; x += CellSize)
                {
                    if (Mathf.Sqrt(x * x + y * y) / radius <= 1f)
                    {
                        into.Add(KeyOf(at + new Vector2(x, y)));
                    }
                }
            }
        }

        /// Stamps laid down on one chunk; a chunk not yet known is created, which stamps it itself.
        internal static void Lay(Vector2Int key, System.Collections.Generic.List<Vector3> stamps, float amount)
        {
            // Each entry of `stamps` is x, y for the centre and z for the radius.
            if (_instance == null || amount <= 0f)
            {
                return;
            }

            // Lay returns after creating an unknown chunk, because MapOf hands the new key to
            // WornPath.StampsOn itself.
            if (!Maps.ContainsKey(key))
            {
                MapOf(key);
                return;
            }

            foreach (var stamp in stamps)
            {
                Stamp(key, stamp, stamp.z, amount);
            }
        }

        /// Takes a chunk's laid paths back off and stamps it again.
        internal static void Relay(Vector2Int key)
        {
            // Relays only exist while there is an instance; an unknown key becomes a chunk only if
            // WornPath.On says a path lies on it.
            if (_instance == null)
            {
                return;
            }

            if (!Maps.TryGetValue(key, out var map))
            {
                if (WornPath.On(key))
                {
                    MapOf(key);
                }

                return;
            }

            // The chunk's path floor is subtracted first, so the stamps laid again afterwards
            // start from the wear that is left.
            if (map.pathed)
            {
                Unpath(map);
            }

            WornPath.StampsOn(key);
        }

        /// A stamp just left; the chunk is relaid in the next `LateUpdate`.
        internal static void Unlaid(Vector2Int key)
        {
            if (_instance != null)
            {
                Relays.Add(key);
            }
        }

        /// Takes every laid path on the chunks back off.
        public static void ClearPaths()
        {
            // Each pathed chunk loses its worn floor; wear left above the floor stays and goes on
            // healing.
            foreach (var map in Maps.Values)
            {
                if (map.pathed)
                {
                    Unpath(map);
                }
            }
        }

        /// <summary>
        /// Subtracting `worn` takes away only what the path put there: wear 0.9 over a floor of 0.6
        /// leaves 0.3.
        /// </summary>
        static void Unpath(Map map)
        {
            var changed = false;
            var anything = false;
            var wearing = false;
            for (var i = 0; i < map.worn.Length; i++)
            {
                if (map.worn[i] > 0f)
                {
                    map.wear[i] = Mathf.Max(0f, map.wear[i] - map.worn[i]);
                    map.worn[i] = 0f;
                    changed = true;
                }

                // Recomputed here so the chunk is sent to heal only if something is still there.
                anything |= map.wear[i] > 0f || map.charred[i] > 0f || map.blood[i] > 0f;
                wearing |= map.wear[i] > 0f;
            }

            // `pathed` is cleared even when no cell had a floor.
            map.pathed = false;
            map.wearing = wearing;
            // A chunk with no floor cells is neither queued nor sent to heal.
            if (!changed)
            {
                return;
            }

            Dirty(map);

            if (anything)
            {
                Heals(map);
            }
        }

        /// A flash of fire.
        public static void Char(Vector2 at, float radius)
        {
            // Full strength at the centre; kind 1 keeps the strongest charring rather than adding
            // up.
            Spread(at, radius, 1f, 1);
        }

        public static void Blood(Vector2 at, float radius, float amount)
        {
            // Kind 3 falls to the default branch of Spread, which adds blood and caps it at 1.
            Spread(at, radius, amount, 3);
        }

        /// How worn the ground is right here; 0 wherever nothing has been laid or trodden.
        public static float WearAt(Vector2 at)
        {
            // Read only looks up, so asking about an untouched place creates no chunk.
            return _instance != null && Read(at, out var map, out var i) ? map.wear[i] : 0f;
        }

        /// How much standing water is here, 0..1.
        public static float WaterAt(Vector2 at)
        {
            // No water at all below 0.02 ground wetness, on an unknown chunk, or on one measured
            // with no hollows.
            if (_instance == null || World.GroundWet.Level <= 0.02f
                || !Maps.TryGetValue(KeyOf(at), out var map) || !map.anyBasin)
            {
                return 0f;
            }

            // Cell will not create a chunk here, since it is known to exist.
            Cell(at, out map, out var i);
            // Worn ground in a hollow holds more water, then a threshold turns this into a sharp
            // edge: basin 0.6 and wear 0.5 give 0.825; at wetness 1 that is (1.2375 - 0.75) * 3,
            // which is clamped to 1, and at wetness 0.5 it is (0.619 - 0.75) * 3, which is clamped
            // to 0.
            return Mathf.Clamp01(((map.basin[i] + (map.basin[i] > 0.02f ? map.wear[i] * 0.45f : 0f)) * World.GroundWet.Level * 1.5f - 0.75f) * 3f);
        }

        /// How burnt the ground is right here.
        public static float CharAt(Vector2 at)
        {
            // Same lookup as WearAt, reading the charring array.
            return _instance != null && Read(at, out var map, out var i) ? map.charred[i] : 0f;
        }

        // ---- everyone else's way out ----

        /// Whether any chunk under `area` still carries wear.
        public static bool AnyIn(Rect area)
        {
            // Chunks that do not exist count as unworn.
            if (_instance == null || Maps.Count == 0)
            {
                return false;
            }

            // Each chunk whose square the rect's corners span is checked by its `wearing` flag,
            // without reading cells.
            var (least, most) = (KeyOf(area.min), KeyOf(area.max));

            for (var cy = least.y; cy <= most.y; cy++)
            {
                for (var cx = least.x; cx <= most.x; cx++)
                {
                    // `wearing` is kept up to date by Spread, Path, Stamp, Unpath and Heal.
                    if (Maps.TryGetValue(new Vector2Int(cx, cy), out var map) && map.wearing)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // ---- the machinery ----

        static bool Read(Vector2 at, out Map map, out int index)
        {
            index = 0;
            // Since IndexIn clamps, the index test always passes; the result depends only on
            // whether the chunk exists.
            return Maps.TryGetValue(KeyOf(at), out map) && (index = IndexIn(map.key, at)) >= 0;
        }

        /// The chunk's map, creating it, and the index `at` is at within the chunk.
        static bool Cell(Vector2 at, out Map map, out int index)
        {
            // Cell always returns true and creates the chunk if needed, so callers use its out
            // values directly.
            var key = KeyOf(at);
            map = MapOf(key);
            index = IndexIn(key, at);
            return true;
        }

        static int IndexIn(Vector2Int key, Vector2 at)
        {
            // Cells are row-major from the chunk's lower-left corner: key (1, 0) and point (9.3,
            // 0.2) give local (1.3, 0.2), cell (10, 1), index 1 * 64 + 10 = 74.
            var local = at - (Vector2)key * Chunk;
            // The clamp keeps points on a chunk's upper edge, where float rounding can land,
            // inside the 0..63 range.
            var x = Mathf.Clamp(Mathf.FloorToInt(local.x / CellSize), 0, Size - 1);
            var y = Mathf.Clamp(Mathf.FloorToInt(local.y / CellSize), 0, Size - 1);
            return y * Size + x;
        }

        /// what: 0 wear, 1 charring, 3 blood.
        static void Spread(Vector2 at, float radius, float amount, int what)
        {
            // Zero or negative amounts do nothing for every kind.
            if (_instance == null || amount <= 0f)
            {
                return;
            }

            // Sampling mirrors Path: one sample per cell step across the circle.
            radius = Mathf.Max(radius, CellSize * 0.5f);

            for (float y = -radius; y <= radius; y += CellSize)
            {
                for (float x = -radius; x <= radius; x += CellSize)
                {
                    var d = Mathf.Sqrt(x * x + y * y) / radius;
                    if (d > 1f)
                    {
                        continue;
                    }

                    Cell(at + new Vector2(x, y), out var map, out var i);
                    // A gradient, not a plate: the centre is strongest, the rim is not.
                    var amount2 = amount * (1f - d * 0.6f);

                    switch (what)
                    {
                        case 0:
                            // Accumulates.
                            map.wear[i] = Mathf.Min(1f, map.wear[i] + amount2);
                            map.wearing = true;
                            break;
                        case 1:
                            map.charred[i] = Mathf.Max(map.charred[i], amount2);
                            break;
                        default:
                            map.blood[i] = Mathf.Min(1f, map.blood[i] + amount2);
                            break;
                    }

                    // Every touched chunk is queued for a redraw and for healing, and the flags
                    // keep both queues free of repeats.
                    map.anything = true;
                    Dirty(map);

                    Heals(map);
                }
            }
        }

        // ---- time going by ----

        /// Once per frame, after everything that can have happened to the ground has happened,
        /// so what is drawn is this frame's.
        void LateUpdate()
        {
            // Relays come first, so chunks whose stamps left are stamped again before anything is
            // drawn this frame.
            if (Relays.Count > 0)
            {
                foreach (var key in Relays)
                {
                    Relay(key);
                }

                // The set is cleared only after it has been walked.
                Relays.Clear();
            }

            var wet = World.GroundWet.Level;
            var rain = WeatherSystem.Instance != null ? WeatherSystem.Instance.Rain : 0f;
            // Sent every frame, so the shader always has the current values.
            Shader.SetGlobalFloat(WetId, wet);
            Shader.SetGlobalFloat(RainId, rain);

            // When there is no orthographic main camera, `seen` is false: nothing is drawn because
            // it is visible, no new hollow measurement starts, and nothing is swept.
            var seen = View(out var low, out var high);

            // Wet ground keeps chunks out to 150 m past the view, dry ground out to 64 m.
            var reach = wet > 0.02f ? KeepWet : KeepDry;

            // The hollows are only measured while the ground is wet.
            if (wet > 0.02f)
            {
                // A measurement already under way also waits while the ground is dry, and resumes
                // when it is wet again.
                Hollows(seen, low, high);
            }

            if (Time.time >= _nextHeal)
            {
                // A fixed half second per tick, whatever the frame rate.
                var dt = 0.5f;
                _nextHeal = Time.time + dt;

                // Only what is still healing is walked.
                for (var i = Healing.Count - 1; i >= 0; i--)
                {
                    // Walking backwards makes swap-removal safe: the last entry, moved into slot
                    // i, has already been healed this tick.
                    var map = Healing[i];
                    Heal(map, dt);
                    if (!map.healing)
                    {
                        Healing[i] = Healing[Healing.Count - 1];
                        Healing.RemoveAt(Healing.Count - 1);
                    }
                }
            }

            // Only what can be seen gets its picture built.
            if (seen)
            {
                // The view padded by one chunk on each side, so pictures exist before they scroll
                // into sight.
                var (least, most) = (KeyOf(low - Vector2.one * Chunk), KeyOf(high + Vector2.one * Chunk));

                for (var cy = least.y; cy <= most.y; cy++)
                {
                    for (var cx = least.x; cx <= most.x; cx++)
                    {
                        if (Maps.TryGetValue(new Vector2Int(cx, cy), out var map) && map.texture == null)
                        {
                            Draw(map);
                        }
                    }
                }
            }

            // Each queued chunk is handled once; its dirty flag is cleared so later calls can
            // queue it again next frame.
            for (var i = 0; i < Changed.Count; i++)
            {
                var map = Changed[i];
                if (map.dirty)
                {
                    map.dirty = false;

                    if (map.texture == null)
                    {
                        // A chunk with no texture is drawn only if it is near enough to be kept,
                        // or if there is no view to judge by; otherwise it waits until it is seen
                        // or TextureOf asks for it.
                        if (!seen || Kept(map.key, low, high, reach))
                        {
                            Draw(map);
                        }
                    }
                    else
                    {
                        // An existing texture is refilled in place, and Overlay adds a sprite if
                        // the chunk has just gained something to show.
                        Fill(map);
                        Overlay(map);
                    }
                }
            }

            // Cleared after the loop; the dirty flags above keep this list in step with them.
            Changed.Clear();

            // What is out of reach is taken away.
            if (seen)
            {
                Sweep(low, high, reach);
            }
        }

        /// What the camera covers, in world metres, with a metre's margin.
        static bool View(out Vector2 low, out Vector2 high)
        {
            // Zeroed so the out values are set even when there is no usable camera.
            low = high = Vector2.zero;

            var camera = Camera.main;
            if (camera == null || !camera.orthographic)
            {
                return false;
            }

            // Half-extents of an orthographic view, each with a 1 m margin: size 5 at aspect 16:9
            // gives about 9.9 by 6 m.
            var vertical = camera.orthographicSize + 1f;
            var horizontal = camera.orthographicSize * camera.aspect + 1f;
            var centre = (Vector2)camera.transform.position;
            low = centre - new Vector2(horizontal, vertical);
            high = centre + new Vector2(horizontal, vertical);
            return true;
        }

        /// Whether a chunk lies within `reach` metres of the view.
        static bool Kept(Vector2Int key, Vector2 low, Vector2 high, float reach)
        {
            // The chunk spans [x, x + 8] by [y, y + 8]; it is kept if that square overlaps the
            // view grown by `reach` on every side.
            var x = key.x * Chunk;
            var y = key.y * Chunk;
            return x + Chunk >= low.x - reach && x <= high.x + reach
                && y + Chunk >= low.y - reach && y <= high.y + reach;
        }

        /// <summary>
        /// `keep` is the reach chosen in LateUpdate, dry or wet.
        /// </summary>
        void Sweep(Vector2 low, Vector2 high, float keep)
        {
            if (Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + SweepEvery;
                // A snapshot, so removing from Maps during the walk is allowed, and a whole sweep
                // can span many frames.
                _sweep.Clear();
                _sweep.AddRange(Maps.Values);
                _sweepAt = 0;

                // `Gone` is its own list: removing from the set while enumerating it would throw.
                if (NoHollows.Count > HollowCacheMax)
                {
                    Gone.Clear();
                    foreach (var key in NoHollows)
                    {
                        if (!Kept(key, low, high, KeepWet))
                        {
                            Gone.Add(key);
                        }
                    }

                    foreach (var key in Gone)
                    {
                        NoHollows.Remove(key);
                    }
                }
            }

            // A few chunks at a time, every frame.
            var budget = SweepPerFrame;
            while (budget-- > 0 && _sweepAt < _sweep.Count)
            {
                var map = _sweep[_sweepAt];
                // The identity check skips entries that were removed or replaced since the
                // snapshot, so a newer map under the same key is not removed.
                if (Maps.TryGetValue(map.key, out var copy) && copy == map && !Kept(map.key, low, high, keep))
                {
                    // A healing or pathed chunk keeps its state; only its picture goes.
                    if (map.healing || map.pathed)
                    {
                        // Only the texture, sprite and pixel buffer go; the arrays stay, and the
                        // picture is rebuilt when the chunk comes back into view.
                        Undraw(map, true);
                    }
                    else
                    {
                        Undraw(map, true);
                        // Cleared because the map may still sit in Changed this frame; LateUpdate
                        // skips maps that are not dirty.
                        map.dirty = false;

                        // A chunk measured without hollows is remembered as such.
                        if (map.basinDone && !map.anyBasin)
                        {
                            // Remembering a flat measured chunk means it need not be measured
                            // again when it comes back.
                            NoHollows.Add(map.key);
                        }

                        Maps.Remove(map.key);

                        // A measurement of a removed chunk is dropped; Hollows will start over on
                        // whatever chunk is unmeasured next.
                        if (_hollowing && _hollowKey == map.key)
                        {
                            _hollowing = false;
                        }
                    }
                }

                _sweepAt++;
            }

            // Once the snapshot is used up it is emptied, and no more work is done until the next
            // `SweepEvery` tick.
            if (_sweepAt >= _sweep.Count)
            {
                _sweep.Clear();
            }
        }

        /// How much longer what has happened here takes to stop mattering.
        static void Heal(Map map, float dt)
        {
            // Per-tick steps: at dt 0.5, wear falls by 0.5 / 900, so full wear takes 15 minutes to
            // go.
            var worn = dt / PathsGrowOver;
            var burnt = dt / BurntGreens;
            var blood = dt / BloodFades;
            var changed = false;
            var anything = false;
            var healing = false;
            var wearing = false;
            for (var i = 0; i < map.wear.Length; i++)
            {
                // Never below what a laid path has left.
                if (map.wear[i] > map.worn[i])
                {
                    // Wear falls no lower than the path's floor; a cell sitting on its floor is
                    // not counted as changed.
                    map.wear[i] = Mathf.Max(map.worn[i], map.wear[i] - worn);
                    changed = true;
                }

                if (map.charred[i] > 0f)
                {
                    map.charred[i] = Mathf.Max(0f, map.charred[i] - burnt);
                    changed = true;
                }

                if (map.blood[i] > 0f)
                {
                    map.blood[i] = Mathf.Max(0f, map.blood[i] - blood);
                    changed = true;
                }

                anything |= map.wear[i] > 0f || map.charred[i] > 0f || map.blood[i] > 0f;
                // `healing` counts only what can still fade; wear resting on a floor does not keep
                // the chunk in Healing.
                healing |= map.wear[i] > map.worn[i] || map.charred[i] > 0f || map.blood[i] > 0f;
                wearing |= map.wear[i] > 0f;
            }

            // Standing water keeps a chunk worth drawing even when every mark has faded.
            map.anything = anything || map.anyBasin;
            map.healing = healing;
            map.wearing = wearing;

            if (changed)
            {
                Dirty(map);
            }
        }

        /// Carries on measuring a chunk's hollows, or starts on the first visible chunk not yet measured.
        void Hollows(bool seen, Vector2 min, Vector2 max)
        {
            // A measurement under way is carried on even while the view is unknown.
            if (_hollowing)
            {
                Hollow();
                return;
            }

            if (!seen)
            {
                return;
            }

            var (least, most) = (KeyOf(min), KeyOf(max));

            for (var cy = least.y; cy <= most.y; cy++)
            {
                for (var cx = least.x; cx <= most.x; cx++)
                {
                    var key = new Vector2Int(cx, cy);
                    // A chunk counts as measured if its map says so, or, with no map, if its key
                    // is in NoHollows.
                    if (!(Maps.TryGetValue(key, out var map) ? map.basinDone : NoHollows.Contains(key)))
                    {
                        _hollowing = true;
                        _hollowKey = key;
                        _hollowRow = 0;
                        _hollowAny = false;
                        // The first slice is measured in the same frame it starts.
                        Hollow();
                        return;
                    }
                }
            }
        }

        /// Measures two rows of cells at a time, within `HollowBudget`, then stores the result on the chunk.
        static void Hollow()
        {
            // The clock is restarted each call, so the 1.5 ms budget is per frame.
            HollowClock.Restart();
            var origin = (Vector2)_hollowKey * Chunk;
            // Height volumes are gathered over the chunk plus a 1 m margin, from the origin - 1 to
            // the origin + 9 on each axis, and reused for every probe.
            WorldLight.HeightVolume.Near(origin - Vector2.one, origin + Vector2.one * 9f, Near);
            Near.RemoveAll(volume => volume == null || !volume.isActiveAndEnabled || volume.OnBody || volume.ignoredByHits || volume.baseHeight > 0.01f);
            // Excludes the Hurtbox layer from the ground test when that layer is valid; otherwise
            // every layer counts.
            LayerMask ground = Hurtbox.Layer >= 0 ? ~(1 << Hurtbox.Layer) : -1;

            while (_hollowRow < Size)
            {
                // The budget is checked only between row pairs, so a pair that has started is
                // always finished.
                if (HollowClock.Elapsed.TotalMilliseconds > HollowBudget)
                {
                    return;
                }

                var row = _hollowRow;
                for (var column = 0; column < Size; column += 2)
                {
                    // One probe per 2x2 block, at the corner the four cells share, so Lies and
                    // Shelter.At are sampled a quarter as often as cells.
                    var probe = origin + new Vector2(column + 1f, row + 1f) * CellSize;
                    var lies = Lies(probe, ground);
                    // Shelter below 0.25 adds nothing: shelter 0.75 gives (0.5 * 1.6) = 0.8.
                    var sheltered = lies > 0f ? Mathf.Clamp01((Shelter.At(probe) - 0.25f) * 1.6f) : 0f;

                    for (var dy = 0; dy < 2; dy++)
                    {
                        for (var dx = 0; dx < 2; dx++)
                        {
                            var at = origin + new Vector2(column + dx + 0.5f, row + dy + 0.5f) * CellSize;
                            // Two noise layers, weighted 0.7 and 0.3, minus 0.42 and scaled by 3;
                            // a sum of 0.6 gives 0.54, which becomes 0.648 on ground where `lies`
                            // is 1.2.
                            var depth = Mathf.Clamp01((Mathf.PerlinNoise(at.x * 0.42f + 31f, at.y * 0.42f + 17f) * 0.7f
                                + Mathf.PerlinNoise(at.x * 1.4f + 5f, at.y * 1.4f + 9f) * 0.3f - 0.42f) * 3f) * lies;
                            // Sheltered ground holds water even where the noise is shallow.
                            depth = Mathf.Max(depth, sheltered * lies * 0.9f);
                            // Written to the shared scratch array, because the chunk may not exist
                            // yet.
                            Hollowed[(row + dy) * Size + column + dx] = depth;
                            _hollowAny |= depth > 0.02f;
                        }
                    }
                }

                _hollowRow += 2;
            }

            _hollowing = false;

            // A flat chunk with no map is only recorded in NoHollows, so measuring never creates
            // empty maps.
            if (!Maps.TryGetValue(_hollowKey, out var map))
            {
                if (!_hollowAny)
                {
                    NoHollows.Add(_hollowKey);
                    return;
                }

                map = MapOf(_hollowKey);
            }

            // Copied whole, so earlier basin values are replaced.
            System.Array.Copy(Hollowed, map.basin, Hollowed.Length);
            map.anyBasin |= _hollowAny;
            map.basinDone = true;
            map.anything |= map.anyBasin;
            Dirty(map);
        }

        /// How readily water lies on the ground at `at`: none indoors or under a height volume.
        static float Lies(Vector2 at, LayerMask ground)
        {
            // Indoors holds no water.
            if (InteriorZone.Covers(at))
            {
                return 0f;
            }

            foreach (var volume in Near)
            {
                if (volume.Contains(at))
                {
                    return 0f;
                }
            }

            // No footing found counts as grass.
            var footing = World.GroundWet.Under(at, ground);
            if (footing == null)
            {
                return 0.75f;
            }

            switch (footing.material)
            {
                case GroundMaterial.Snow:
                    return 0.3f;
                case GroundMaterial.Grass:
                    return 0.75f;
                case GroundMaterial.Dirt:
                case GroundMaterial.Mud:
                    // Bare dirt and mud hold the most; values above 1 can make `depth` exceed 1,
                    // which Fill clamps when drawing.
                    return 1.2f;
                case GroundMaterial.Gravel:
                    return 0.9f;
                default:
                    // Any other material holds no water.
                    return 0f;
            }
        }

        void Draw(Map map)
        {
            // The pixel buffer is kept with the map and reused by every Fill until Undraw drops
            // it.
            if (map.pixels == null)
            {
                map.pixels = new Color32[Size * Size];
            }

            // Linear, with no mipmaps, so each channel's byte reaches the shader as written.
            map.texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "Ground State",
                hideFlags = HideFlags.DontSave
            };
            // Drawing covers any pending change, so a Changed entry for this map is skipped later
            // in the frame.
            map.dirty = false;
            Fill(map);
            Overlay(map);
            // Listeners switch from the blank to this texture.
            StateChanged?.Invoke(map.key, map.texture);
        }

        static void Fill(Map map)
        {
            for (var i = 0; i < map.pixels.Length; i++)
            {
                // One byte per channel, truncated: wear 0.5 becomes 127.
                map.pixels[i] = new Color32((byte)(map.wear[i] * 255f), (byte)(map.charred[i] * 255f), (byte)(Mathf.Clamp01(map.basin[i]) * 255f), (byte)(map.blood[i] * 255f));
            }

            map.texture.SetPixelData(map.pixels, 0, 0);
            // Uploads the buffer to the GPU while keeping a CPU copy, so later Fills can rewrite
            // it.
            map.texture.Apply(false);
        }

        /// <summary>
        /// The state arrays are left alone; only what was built for drawing goes.
        /// </summary>
        static void Undraw(Map map, bool tell)
        {
            if (map.overlay != null)
            {
                var sprite = map.overlay.sprite;
                Destroy(map.overlay.gameObject);
                if (sprite != null)
                {
                    Destroy(sprite);
                }
            }

            map.overlay = null;

            if (map.texture != null)
            {
                if (tell)
                {
                    // Listeners are handed the blank before the texture is destroyed.
                    StateChanged?.Invoke(map.key, Blank);
                }

                Destroy(map.texture);
            }

            map.texture = null;
            map.pixels = null;
        }

        void Overlay(Map map)
        {
            // No sprite is made for an empty chunk, a missing shader, or a chunk with no texture
            // yet.
            if (map.overlay != null || _overlay == null || !map.anything || map.texture == null)
            {
                return;
            }

            var go = new GameObject("Ground State");
            go.transform.SetParent(transform, false);
            // The pivot is the sprite's lower-left corner, so the sprite sits exactly on the
            // chunk's square.
            go.transform.position = new Vector3(map.key.x * Chunk, map.key.y * Chunk, 0f);
            map.overlay = go.AddComponent<SpriteRenderer>();

            // 64 px / 8 m = 8 pixels per unit, so the 64-pixel sprite spans the 8 m chunk.
            var sprite = Sprite.Create(map.texture, new Rect(0f, 0f, Size, Size), Vector2.zero, Size / Chunk);
            sprite.hideFlags = HideFlags.DontSave;
            map.overlay.sprite = sprite;
            map.overlay.sharedMaterial = _overlay;
            map.overlay.sortingLayerName = "GroundClutter";
            map.overlay.sortingOrder = -4;
        }

        /// <summary>
        /// Every chunk is dropped when a scene unloads, and listeners are told.
        /// </summary>
        static void Left(Scene scene)
        {
            if (_instance == null)
            {
                return;
            }

            Forget(true);
            // The snapshot is cleared so Sweep does not walk maps that are gone.
            _instance._sweep.Clear();

            // Chunks that WornPath has keys for are created again straight away, and are stamped
            // as they are created.
            foreach (var key in WornPath.Keys)
            {
                MapOf(key);
            }
        }

        /// <summary>
        /// `tell` decides whether listeners get the blank for each chunk whose texture is
        /// destroyed.
        /// </summary>
        static void Forget(bool tell)
        {
            foreach (var map in Maps.Values)
            {
                Undraw(map, tell);
            }

            Maps.Clear();
            Healing.Clear();
            Changed.Clear();
            NoHollows.Clear();
            Relays.Clear();
            _hollowing = false;
        }

        void OnDestroy()
        {
            // The shader globals are reset so nothing stays drawn wet.
            Shader.SetGlobalFloat(WetId, 0f);
            Shader.SetGlobalFloat(RainId, 0f);
            SceneManager.sceneUnloaded -= Left;

            // Only the live instance clears the shared state.
            if (_instance == this)
            {
                Forget(false);

                if (_blank != null)
                {
                    Destroy(_blank);
                    _blank = null;
                }
            }
        }

        /// <summary>
        /// The snapshot of Maps that Sweep walks across frames.
        /// </summary>
        readonly List<Map> _sweep = new();

        /// <summary>
        /// Scratch list filled by HeightVolume.Near and filtered before each Hollow call.
        /// </summary>
        static readonly List<WorldLight.HeightVolume> Near = new();

        // The chunk's hollows while they are being measured.
        static readonly float[] Hollowed = new float[Size * Size];
        /// <summary>
        /// Measures each frame's hollow slice against `HollowBudget`.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch HollowClock = new();

        const string ShaderName = "GroundState";

        /// <summary>
        /// Every known chunk by key; MapOf adds, Sweep and Forget remove.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Vector2Int, Map> Maps = new();
        /// <summary>
        /// Maps whose charring, blood or wear above the floor can still fade; walked every half
        /// second.
        /// </summary>
        static readonly List<Map> Healing = new();

        // Every chunk whose picture has to change this frame.
        static readonly System.Collections.Generic.List<Map> Changed = new();

        // Chunks measured and found to hold no hollows.
        static readonly System.Collections.Generic.HashSet<Vector2Int> NoHollows = new();

        /// <summary>
        /// Scratch list of NoHollows keys to drop, so the set is not changed while it is walked.
        /// </summary>
        static readonly System.Collections.Generic.List<Vector2Int> Gone = new();
        // Chunks whose stamps just left, relaid in the next `LateUpdate`.
        static readonly System.Collections.Generic.HashSet<Vector2Int> Relays = new();

        /// <summary>
        /// The global shader properties that LateUpdate sets each frame and OnDestroy zeroes.
        /// </summary>
        static readonly int WetId = Shader.PropertyToID("_GroundWet");
        static readonly int RainId = Shader.PropertyToID("_GroundRain");

        /// <summary>
        /// A chunk's state: five 64x64 arrays indexed row-major by IndexIn, and the texture, sprite
        /// and pixel buffer built from them only while it is drawn.
        /// </summary>
        class Map
        {
            public Vector2Int key;
            /// <summary>
            /// Set once the hollows have been measured, or when the key came back from NoHollows.
            /// </summary>
            public bool basinDone;
            /// <summary>
            /// Whether any cell's basin depth came out above 0.02.
            /// </summary>
            public bool anyBasin;

            /// <summary>
            /// CPU copy of the texture's pixels; null while the chunk is not drawn.
            /// </summary>
            public Color32[] pixels;
            public Texture2D texture;
            public SpriteRenderer overlay;

            /// <summary>
            /// Set while the map sits in Changed waiting for a redraw.
            /// </summary>
            public bool dirty;

            /// Whether there is anything above the base colour to show.
            public bool anything;

            /// Whether something on it is still healing - `GroundState.Heal` maintains this.
            public bool healing;

            /// Whether a laid path is on it.
            public bool pathed;

            /// <summary>
            /// Whether any cell has wear; AnyIn reads this instead of scanning cells.
            /// </summary>
            public bool wearing;

            /// <summary>
            /// Wear 0..1 in Spread and Path, shown in the red channel.
            /// </summary>
            public readonly float[] wear = new float[Size * Size];
            /// What a laid path worked the surface down to - `wear`'s floor.
            public readonly float[] worn = new float[Size * Size];
            /// <summary>
            /// Charring, kept as the strongest flash at each cell; green channel.
            /// </summary>
            public readonly float[] charred = new float[Size * Size];
            /// <summary>
            /// Blood, added up to 1; alpha channel.
            /// </summary>
            public readonly float[] blood = new float[Size * Size];
            /// <summary>
            /// Hollow depth from Hollow, not faded by Heal; blue channel, clamped to 1 in Fill.
            /// </summary>
            public readonly float[] basin = new float[Size * Size];
        }
    }
}
