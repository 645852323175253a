/*
 * Runs a GPU lighting pass for a 2D world each LateUpdate, in the editor as well as in play, built
 * on a compute shader and an orthographic camera. Render computes a light grid snapped around the
 * view and a larger, chunk-snapped map window that also covers shadow, flash and lamp reach. It
 * rebuilds the still map only when something forces it, draws movers over a kept copy of that map,
 * then sweeps the sun and flash, settles lights, draws the sprite, sway, cover and body layers,
 * and places the overlay. FindKernels must succeed before any buffer is bound. Release frees every
 * GPU resource together and resets the flags, so the next frame allocates again and rebuilds in
 * full.
 */
using System.Collections.Generic;
using System.Linq;
using MyBox;
using Core;
using Environment;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using Shader = UnityEngine.Shader;

namespace WorldLight
{
    using Camera = UnityEngine.Camera;
    [ExecuteAlways]
    [DefaultExecutionOrder(30000)]
    public partial class WorldLighting : MonoBehaviour
    {
        [Header("Setup")]
        [Tooltip("Empty = the one in Resources/WorldLight.")]
        public ComputeShader compute;
        [Tooltip("Empty = Hidden/WorldLight/Composite.")]
        public Shader compositeShader;
        [Tooltip("Empty = the main camera.")]
        public Camera targetCamera;
        [Tooltip("Empty = the one in the scene.")]
        public World.DayNightLighting dayNight;

        [Tooltip("At least this wet, whatever the weather - to look at it without rain.")]
        [Range(0f, 1f)] public float wetnessPreview;

        public DebugView debugView;

        public static bool SnapSun;

        private float _wetness;
        private Vector2 _cloudOffset;

        /// <summary>
        /// The map volume is this many slices tall, so Render's worldTop is sliceHeight times
        /// Slices.
        /// </summary>
        private const int Slices = 64;
        /// <summary>
        /// Caps the light grid and the map window on each axis, whatever the camera size or the
        /// shadow reach.
        /// </summary>
        private const int MaxCells = 4096;
        private const int MaxLights = 64;
        private const int LampTile = 128;
        private const int LampSlots = 64;
        private const int LampBudget = 8;

        private RenderTexture _lampAtlas;
        private int _lampShadow;
        private int _lampFrame;
        private int _bodyFrame;
        private RenderTexture _moverShade;
        private CommandBuffer _moverCommands;
        private Material _bodyMaterial;
        private RenderTexture _lampBodies;

        private ComputeBuffer _shadow;
        private ComputeBuffer _view;
        private ComputeBuffer _flags;
        private ComputeBuffer _others;
        private int _otherCapacity;
        private ComputeBuffer _points;
        private ComputeBuffer _lights;
        private RenderTexture _light;
        private RenderTexture _blurred;
        private RenderTexture _haze;
        private RenderTexture _rain;
        private int _cellCapacity;
        private int _pointCapacity;

        private GameObject _overlay;
        private Material _material;
        private GameObject _hazeOverlay;
        private Material _hazeMaterial;
        private MeshRenderer _overlayRenderer;
        private MeshRenderer _hazeRenderer;
        private Mesh _quad;

        private int _clear;
        private int _clearArea;
        private int _volume;
        private int _carve;
        private int _settle;
        private int _lightKernel;
        private int _blur;
        private int _coarseKernel;
        private int _mist;
        private int[] _mapKernels;
        private int[] _keptKernels;
        private int[] _spriteKernels;
        private int[] _readKernels;

        /// <summary>
        /// The map window's corners snap to multiples of this many world units, so small pans keep
        /// the same window.
        /// </summary>
        private const float Chunk = 4f;
        private ComputeBuffer _coarse;
        private int _coarseCapacity;
        private Vector2 _mapOrigin;
        private Vector2Int _mapSize;
        private int _mapSignature;
        private float _mapTop;
        private int _changesRead;
        private int _renders;
        private bool _changesTold;
        private int _mapMoverSet;
        private int _keep;
        private int _restore;
        private int _shift;
        private bool _clipping;
        private Vector2Int _clipMin;
        private Vector2Int _clipMax;
        private ComputeBuffer _idMapBuffer;

        private const int MaxSweeps = 4;
        private const float SweepSpread = 0.35f;
        private int _sunSweep;
        private int _sunSoftKernel;
        private int _probeUpdate;
        private int _nookLow;
        private int _nookBlur;
        private GraphicsBuffer _probes;
        private ComputeBuffer _nookLowBuffer;
        private ComputeBuffer _nookBuffer;
        private Vector2Int _probeDims;
        private int _nookCapacity;
        private int _probeFrame;
        private ComputeBuffer _sunVis;
        private int _sunVisCapacity;
        private ComputeBuffer _sweepTemp;
        /// <summary>
        /// In DirtyCells, once there are more than this many changed boxes they collapse into one
        /// bounding box.
        /// </summary>
        private const int SoftWords = 16;
        private ComputeBuffer _sunSoft;
        private int _bankNow;
        private int _stillSwept;
        private bool _sweepPartial;
        private int _sweepFrom;
        private RectInt _softBand;
        private bool _softAny;
        private GraphicsBuffer _probesWas;
        private ComputeBuffer _keptShadow;
        private ComputeBuffer _keptView;
        private ComputeBuffer _keptFlags;
        private float _stillTop;
        private float _moversTop;

        private RenderTexture _mask;
        private Material _maskMaterial;
        private CommandBuffer _maskCommands;
        private bool _kernelsFound;
        private float _nextLightScan;
        private World.DayNightLighting _foundDayNight;
        private float _nextDayNightLookup;
        private ComputeBuffer _rises;
        private int _riseCapacity;
        private ComputeBuffer _rims;
        private int _rimCapacity;

        private RenderTexture _sway;
        private Material _swayMaterial;
        private CommandBuffer _swayCommands;
        private RenderTexture _cover;
        private RenderTexture _noCover;
        private CommandBuffer _coverCommands;
        private int _gathered;
        private int _swayCellsX;
        private int _swayCellsY;
        private Vector2 _swayCellsMin;
        private float _nextSwayScan;
        private Vector2 _swayScale;
        private static Texture2D _noPlan;
        private Material _maskHoledMaterial;
        private Shader _seeThroughShader;

        private const float SpriteCell = 8f;
        private const double SpriteSlice = 0.0004;
        private bool _kindsFresh;
        private int _spriteScans;
        private int _spritePasses;
        private SpriteRenderer[] _passSprites;
        private int _passLayer;
        private bool _passHides;

        private static List<Light2D> _liveLights;
        private static bool _liveLooked;
        private static Vector2 _nearFrom;
        private const float FarLampRadius = 3f;

        /// <summary>
        /// True for the default view and for the Collision view, and false for every other debug
        /// view.
        /// </summary>
        private bool LightPlain => debugView == default || debugView == DebugView.Collision;

        public static WorldLighting Instance { get; private set; }
        public Vector2 SunDirection { get; private set; }
        public float SunElevation { get; private set; }
        public float Hour { get; private set; }
        public float Wetness => Mathf.Max(_wetness, wetnessPreview);
        public IReadOnlyList<Light2D> PointLights => _pointLights;

        private void OnEnable()
        {
            // In a headless play session the component switches itself off after handing the sun
            // settings over.
            if (Headless.Active && Application.isPlaying)
            {
                // Headless there is nobody to see the light, but the sun
                // model still needs its settings.
                SunModel.Settings = Sky;
                enabled = false;
                return;
            }

            using (global::Environment.BuildTimes.Time("WorldLighting.OnEnable"))
            {
                Instance = this;
                _nextLightScan = 0f;

                // Makes sure a WorldGrading sits beside this component and removes any HeightBlur.
                // Destroy is used in play and DestroyImmediate in the editor, where deferred
                // Destroy is not allowed.
                if (GetComponent<WorldGrading>() == null) gameObject.AddComponent<WorldGrading>();
                if (TryGetComponent(out HeightBlur old))
                    if (Application.isPlaying) Destroy(old); else DestroyImmediate(old);

                // Lights are held while a camera renders and released after.
                RenderPipelineManager.beginCameraRendering += HoldLights;
                // OnDisable removes exactly these two handlers, so repeated enable and disable
                // cycles do not pile up subscriptions.
                RenderPipelineManager.endCameraRendering += ReleaseLights;
            }
        }
        private void OnDisable()
        {
            // Instance is cleared only when it still points here, so a newer enabled instance
            // stays registered.
            if (Instance == this) Instance = null;
            Shader.SetGlobalFloat(WorldLightOnId, 0f);
            RenderPipelineManager.beginCameraRendering -= HoldLights;
            RenderPipelineManager.endCameraRendering -= ReleaseLights;
            // Called directly because no endCameraRendering will arrive once the handler is
            // removed, and lights held by a render in progress would otherwise stay held.
            ReleaseLights(default, null);
            ShowPaintedShadows();
            Release();
        }
        /// <summary>
        /// Any inspector edit forces a full map rebuild and drops the cached painted shadows.
        /// </summary>
        private void OnValidate()
        {
            _mapDirty = true;
            _paintedShadow.Clear();
        }
        /// <summary>
        /// Frees every buffer, texture, command buffer, material and overlay object, then nulls
        /// them and zeroes their capacities so allocation starts over. Setting _mapDirty forces a
        /// full rebuild and clearing _kernelsFound makes FindKernels look the kernels up again. The
        /// null-conditional calls let it run when nothing is allocated.
        /// </summary>
        private void Release()
        {
            _shadow?.Release(); _view?.Release(); _points?.Release();
            _rises?.Release(); _rises = null; _rims?.Release(); _rims = null;
            _keptShadow?.Release(); _keptView?.Release(); _keptFlags?.Release();
            _keptShadow = _keptView = null; _keptFlags = null;
            _sunVis?.Release(); _sunVis = null;
            _sweepTemp?.Release(); _sweepTemp = null;
            _sunSoft?.Release(); _sunSoft = null;
            _idMapBuffer?.Release(); _idMapBuffer = null; _sunVisCapacity = 0;
            _probes?.Release(); _probesWas?.Release(); _nookLowBuffer?.Release(); _nookBuffer?.Release();
            _probes = _probesWas = null;
            _nookLowBuffer = null; _nookBuffer = null; _probeDims = Vector2Int.zero; _nookCapacity = 0;
            KillTexture(ref _lampAtlas);
            KillTexture(ref _moverShade);
            _moverCommands?.Release();
            KillTexture(ref _lampBodies);
            Kill(_bodyMaterial);
            _bodyMaterial = null; _moverCommands = null;
            _bodies.Clear(); _bodyOf.Clear(); _lamps.Clear(); _freeLampSlots.Clear();
            _lights?.Release(); _flags?.Release(); _others?.Release(); _coarse?.Release();
            _shadow = _view = _points = _lights = _flags = _others = null; _coarse = null;
            _otherCapacity = _coarseCapacity = 0;
            _mapDirty = true;
            _cellCapacity = _pointCapacity = 0;
            KillTexture(ref _light);
            KillTexture(ref _blurred);
            KillTexture(ref _haze);
            KillTexture(ref _rain);
            KillTexture(ref _mask);
            Kill(_maskMaterial);
            Kill(_maskHoledMaterial);
            _maskMaterial = null; _maskHoledMaterial = null; _maskCommands?.Release(); _maskCommands = null;
            KillTexture(ref _sway); Kill(_swayMaterial);
            KillTexture(ref _cover); KillTexture(ref _noCover); _coverCommands?.Release(); _coverCommands = null;
            _sprites.Clear();
            _swayMaterial = null; _swayCommands?.Release(); _swayCommands = null; _swaying.Clear(); _swayKindOf.Clear();
            _nextSwayScan = 0f;
            _passSprites = null; _passAt = -1;
            _artStill.Clear();
            Kill(_overlay);
            Kill(_material);
            Kill(_hazeOverlay);
            Kill(_hazeMaterial);
            Kill(_quad);
            _overlay = _hazeOverlay = null; _overlayRenderer = _hazeRenderer = null;
            _material = _hazeMaterial = null; _quad = null;
            _kernelsFound = false;
        }
        /// <summary>
        /// Release frees the GPU memory before the object is destroyed. The ref parameter lets the
        /// caller's field be nulled in the same step.
        /// </summary>
        private static void KillTexture(ref RenderTexture texture)
        {
            if (texture == null) return;
            texture.Release(); Kill(texture); texture = null;
        }
        private static void Kill(Object thing)
        {
            // Unity's overloaded null check also treats already destroyed objects as null, so they
            // are skipped here.
            if (thing == null) return;
            if (Application.isPlaying) Destroy(thing); else DestroyImmediate(thing);
        }
        /// <summary>
        /// DefaultExecutionOrder(30000) makes this LateUpdate run after scripts with a lower order,
        /// so it sees the camera where they left it.
        /// </summary>
        private void LateUpdate()
        {
            using (Environment.BuildTimes.Time("World light"))
            {
                TimedLateUpdate();
            }
        }

        private void TimedLateUpdate()
        {
            // In play, Shift+F9 steps debugView through its first four values and wraps back to
            // zero, recording when it switched.
            if (Application.isPlaying && Input.GetKeyDown(KeyCode.F9) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
            {
                debugView = (DebugView)(((int)debugView + 1) % 4);
                _switchedAt = Time.unscaledTime;
            }

            // Turning hidePaintedShadows off while some shadows are still hidden brings them back.
            if (!hidePaintedShadows && _hiddenShadows.Count > 0) ShowPaintedShadows();

            // The sprite pass runs before Render, which reads what it gathered.
            using (Environment.BuildTimes.Time("World light sprites")) SpritePass();

            Render();
        }

        /// Takes the lighting detail the player chose.
        private void Detailed()
        {
            // In the editor nothing is overridden, so the inspector values stand.
            if (!Application.isPlaying) return;
            // A negative _sceneHaze means not yet recorded. The first call stores the scene's
            // haze, so switching haze detail off and on again restores it.
            if (_sceneHaze < 0f) _sceneHaze = haze;

            Detail.Lighting level = Detail.LitNow;
            // Only a change of resolution marks the map dirty. The ray, probe and haze settings
            // below apply frame by frame without a rebuild.
            if (level.cellsPerUnit != cellsPerUnit || level.lightPerUnit != lightPerUnit)
            {
                cellsPerUnit = level.cellsPerUnit;
                lightPerUnit = level.lightPerUnit;
                _mapDirty = true;
            }
            rays = level.sunSweeps;
            probeRays = level.probeRays;
            probeEvery = level.probeEvery;
            lampRays = level.lampRays;
            hazeSteps = Mathf.Max(2, level.hazeSteps);
            haze = level.haze ? _sceneHaze : 0f;
        }

        private void Render()
        {
            // Nothing is drawn while the map screen covers the view.
            if (Application.isPlaying && UI.Pixel.MapScreen.Covering) return;
            Detailed();

            Camera cam = targetCamera != null ? targetCamera : Camera.main;
            // Needs an orthographic camera, compute support and the kernels. Failing any of these,
            // the overlay is hidden and the frame is skipped.
            if (cam == null || !cam.orthographic || !SystemInfo.supportsComputeShaders || !FindKernels())
            {
                ShowOverlay(false);
                return;
            }

            UpdateSun();
            Soak();
            _renders++;

            // What was edited in the world since the last frame.
            _changesTold = HeightVolume.TakeChanges(ref _changesRead, _changed);
            DirtyLamps();

            float cell = 1f / cellsPerUnit;
            float worldTop = sliceHeight * Slices;
            float halfHeight = cam.orthographicSize;
            float halfWidth = halfHeight * cam.aspect;
            Vector2 viewCenter = cam.transform.position;

            // Snapped to two light cells, so the light does not slide under a pan.
            float lightCell = 1f / lightPerUnit;
            float lightSnap = lightCell * 2f;
            Vector2 gridMin = new Vector2(
                Mathf.Floor((viewCenter.x - halfWidth) / lightSnap) - 2f,
                Mathf.Floor((viewCenter.y - halfHeight) / lightSnap) - 2f) * lightSnap;
            Vector2Int gridSize = new Vector2Int(
                Mathf.CeilToInt(halfWidth / lightCell) + 5,
                Mathf.CeilToInt(halfHeight / lightCell) + 5) * 2;
            gridSize = Vector2Int.Min(gridSize, new Vector2Int(MaxCells, MaxCells));
            Vector2 gridSpan = (Vector2)gridSize * lightCell;

            // Shadows reach out along the sun's direction, and their
            // softness spreads them sideways.
            float minSlope = Mathf.Tan(Mathf.Max(SunElevation - softness, 1f) * Mathf.Deg2Rad);
            float maxShift = Mathf.Min(maxShadowLength, worldTop / minSlope) + 1f;
            float margin = maxShift * Mathf.Sin(Mathf.Min(softness * 2f, 30f) * Mathf.Deg2Rad) + 1f;
            Vector2 gridTop = gridMin + gridSpan;
            // The bottom edge reaches down by the whole volume height, worldTop, below the light
            // grid.
            Vector2 gridBase = new Vector2(gridMin.x, gridMin.y - worldTop);
            // The box grows by maxShift only on the side the sun direction points to, and by the
            // margin on every side.
            Vector2 sweepMin = gridBase - Vector2.one * margin + Vector2.Min(Vector2.zero, SunDirection * maxShift);
            Vector2 sweepMax = gridTop + Vector2.one * margin + Vector2.Max(Vector2.zero, SunDirection * maxShift);

            float flash = Flash(out Vector3 strike);
            if (flash > 0f)
            {
                // A lightning strike widens the box toward the strike. The ratio of the view's
                // half diagonal to the strike's distance is capped at 1, so distant strikes widen
                // it less.
                Vector2 back = (Vector2)strike - viewCenter;
                float backDistance = Mathf.Max(back.magnitude, 1f);
                float backShift = maxShadowLength + 1f;
                float backReach = backShift * Mathf.Min(1f, new Vector2(halfWidth, halfHeight).magnitude / backDistance) + 1f;
                sweepMin = Vector2.Min(sweepMin, gridBase - Vector2.one * backReach
                    + Vector2.Min(Vector2.zero, back / backDistance * backShift));
                sweepMax = Vector2.Max(sweepMax,
                    gridTop + Vector2.one * backReach + Vector2.Max(Vector2.zero, back / backDistance * backShift));
            }

            float lampReach;
            using (Environment.BuildTimes.Time("World light lamps")) using (GatherMarker.Auto())
                lampReach = GatherLights(cam, gridMin, gridTop, worldTop);

            // Lamp reach, returned by GatherLights, grows the box evenly on all sides.
            sweepMin -= Vector2.one * lampReach;
            sweepMax += Vector2.one * lampReach;

            // Snapped to chunks, so small pans do not regather the map.
            Vector2 sweepOrigin = new Vector2(
                Mathf.Floor(sweepMin.x / Chunk),
                Mathf.Floor(sweepMin.y / Chunk)) * Chunk;
            Vector2 sweepCorner = new Vector2(
                Mathf.Ceil(sweepMax.x / Chunk),
                Mathf.Ceil(sweepMax.y / Chunk)) * Chunk;
            Vector2Int gridSizeNow = new Vector2Int(
                Mathf.Clamp(Mathf.CeilToInt((sweepCorner.x - sweepOrigin.x) * cellsPerUnit), 1, MaxCells),
                Mathf.Clamp(Mathf.CeilToInt((sweepCorner.y - sweepOrigin.y) * cellsPerUnit), 1, MaxCells));
            // Only in play: if the current map is clean and Holds reports it already covers the
            // box, the old window is kept so nothing shifts.
            if (Application.isPlaying && !_mapDirty && Holds(sweepOrigin, gridSizeNow))
            {
                // The map already made still covers this box, so it is kept.
                sweepOrigin = _mapOrigin;
                gridSizeNow = _mapSize;
            }
            // Allocate's result feeds the full-rebuild decision below.
            bool regather = Allocate(gridSizeNow, gridSize);

            // Uniforms and buffers are bound again every frame, because Allocate may have replaced
            // the buffers.
            SetInts(compute, GridSizeId, gridSizeNow.x, gridSizeNow.y);
            compute.SetVector(GridOriginId, sweepOrigin);
            compute.SetFloat(CellsPerUnitId, cellsPerUnit);
            compute.SetFloat(SliceHeightId, sliceHeight);
            SetInts(compute, CoarseSizeId, CoarseSize(gridSizeNow).x, CoarseSize(gridSizeNow).y);
            foreach (int kernel in _mapKernels)
            {
                compute.SetBuffer(kernel, ShadowId, _shadow);
                compute.SetBuffer(kernel, ViewId, _view);
                compute.SetBuffer(kernel, FlagsId, _flags);
                compute.SetBuffer(kernel, CoarseId, _coarse);
            }
            foreach (int kernel in _keptKernels)
            {
                compute.SetBuffer(kernel, KeptShadowId, _keptShadow);
                compute.SetBuffer(kernel, KeptViewId, _keptView);
                compute.SetBuffer(kernel, KeptFlagsId, _keptFlags);
            }

            // Where the map lies, in the world.
            var drawnRect = new Rect(sweepOrigin, (Vector2)gridSizeNow * cell);

            int signature;
            using (SignatureMarker.Auto())
                signature = MapSignature();
            // In the editor the map is remade every frame.
            if (!Application.isPlaying) _mapDirty = true;
            // A full rebuild follows from a dirty map, an Allocate result that asks for it, a new
            // signature, or edits that HeightVolume did not report. Otherwise only edits near the
            // window count.
            bool full = _mapDirty || regather || signature != _mapSignature || !_changesTold;
            bool attributed = full || ChangedNear(drawnRect);
            bool moved = sweepOrigin != _mapOrigin || gridSizeNow != _mapSize;

            // Movers are drawn over a kept copy of the still map.
            int moverSets = HeightVolume.MoverSetVersion;
            // The still map is redone when edits touch it, when the window moved, or when the set
            // of movers changed.
            bool stillNeeded = attributed || moved || moverSets != _mapMoverSet;

            // The moving version is read before drawing, so a change made during the draw shows up
            // next frame.
            int was = HeightVolume.MovingVersion;

            _sweepPartial = false;
            if (stillNeeded)
            {
                // The old window is kept for ShiftStill and LampsReached.
                Vector2 wasOrigin = _mapOrigin;
                Vector2Int wasSize = _mapSize;
                bool rescaled = signature != _mapSignature;
                Rect wasRect = new Rect(wasOrigin, (Vector2)wasSize * cell);

                _mapOrigin = sweepOrigin;
                _mapSize = gridSizeNow;
                _mapSignature = signature;
                _mapDirty = false;
                _mapMoverSet = moverSets;

                if (attributed || moved)
                {
                    // _sweepFrom takes the counter's value before it is incremented.
                    _sweepFrom = _stillSwept++;
                    // Only the changed cells are swept again when the map
                    // neither moved nor has to be remade whole.
                    _sweepPartial = !full && !moved && Application.isPlaying;
                    if (_sweepPartial) DirtyCells(sweepOrigin, gridSizeNow);
                }

                if (rescaled || moved)
                    LampsReached(wasRect, drawnRect, rescaled);

                using (GpuSpan.Of("Light Still"))
                {
                    using (Environment.BuildTimes.Time("World light still"))
                    using (StillMarker.Auto())
                    {
                        // In play, edits try a partial shift over the dirty cells, and a plain
                        // move tries a shift with no dirty cells. If the shift is not done, or in
                        // the editor, the whole map is cleared and redrawn. Either way Keep then
                        // copies the still map into the kept buffers.
                        if (!(Application.isPlaying && (attributed
                                ? _sweepPartial && ShiftStill(compute, drawnRect, sweepOrigin, gridSizeNow, wasOrigin, wasSize, _dirtyCells)
                                : ShiftStill(compute, drawnRect, sweepOrigin, gridSizeNow, wasOrigin, wasSize, null))))
                        {
                            compute.Dispatch(_clear, Groups(gridSizeNow.x * 2, 8), Groups(gridSizeNow.y, 8), 1);
                            DrawStill(compute, drawnRect, sweepOrigin, gridSizeNow);
                        }
                        compute.Dispatch(_keep, Groups(gridSizeNow.x * 2, 8), Groups(gridSizeNow.y, 8), 1);
                    }
                }
                _stillTop = TallestIn(drawnRect);
            }

            // When only movers changed, Restore first copies the kept still map back, wiping last
            // frame's movers. The coarse map is then rebuilt from the result.
            if (stillNeeded || was != _mapMoving)
            {
                _mapMoving = was;
                using (GpuSpan.Of("Light Movers"))
                {
                    if (!stillNeeded) compute.Dispatch(_restore, Groups(gridSizeNow.x * 2, 8), Groups(gridSizeNow.y, 8), 1);
                    using (Environment.BuildTimes.Time("World light movers"))
                    using (MoversMarker.Auto())
                        DrawMovers(compute, drawnRect, sweepOrigin, gridSizeNow);
                    compute.Dispatch(_coarseKernel, Groups(CoarseSize(gridSizeNow).x, 8), Groups(CoarseSize(gridSizeNow).y, 8), 1);
                }
                // The top is the tallest still or moving thing plus one slice, clamped between one
                // slice and worldTop.
                _mapTop = Mathf.Clamp(Mathf.Max(_stillTop, _moversTop) + sliceHeight, sliceHeight, worldTop);
            }

            using (Environment.BuildTimes.Time("World light sweep"))
            using (GpuSpan.Of("Light Sweep"))
            {
                // The passes below run in order, each on what the one before left.
                SweepSun(compute, gridSizeNow);
                SweepFlash(compute, gridSizeNow, viewCenter, flash, strike);
            }
            using (Environment.BuildTimes.Time("World light settle"))
            using (GpuSpan.Of("Light Settle")) SettleLights(compute);
            using (Environment.BuildTimes.Time("World light mask"))
            using (GpuSpan.Of("Light Sprite Mask")) DrawSpriteMask(gridMin, gridSpan, gridSize);
            using (Environment.BuildTimes.Time("World light sway"))
            using (GpuSpan.Of("Light Sway")) DrawSway(gridMin, gridSpan, gridSize);
            using (Environment.BuildTimes.Time("World light cover"))
            using (GpuSpan.Of("Light Cover")) DrawCover(gridMin, gridSpan, gridSize);
            using (Environment.BuildTimes.Time("World light bodies"))
            using (GpuSpan.Of("Light Bodies")) DrawBodyShadows(gridMin, gridSpan, gridSize);
            using (Environment.BuildTimes.Time("World light draw"))
            using (LightMarker.Auto())
            using (GpuSpan.Of("Light Draw"))
                DrawLight(compute, gridMin, gridSize, worldTop, _mapTop, flash, strike);
            // The overlay is placed over the light grid, not over the wider map window.
            PlaceOverlay(gridMin, gridSpan, gridSize);
        }

        private float Flash(out Vector3 strike)
        {
            World.WeatherSystem weather = World.WeatherSystem.Instance;
            strike = Vector3.zero;
            // Returns zero, with strike at the origin, when there is no weather, the influence is
            // off or the flash is at most 0.001.
            if (weather == null || weatherInfluence <= 0f || weather.Flash <= 0.001f) return 0f;
            strike = new Vector3(weather.FlashPoint.x, weather.FlashPoint.y, weather.strikeHeight);
            return weather.Flash * weatherInfluence;
        }

        /// <summary>
        /// Ceiling division by eight on each axis, so 100 cells give (100 + 7) / 8 = 13 coarse
        /// cells.
        /// </summary>
        private static Vector2Int CoarseSize(Vector2Int gridSize)
        {
            return new Vector2Int((gridSize.x + 7) / 8, (gridSize.y + 7) / 8);
        }

        /// What the map was made for: its cell size and slice height.
        private int MapSignature()
        {
            // Refreshing HeightVolume is a side effect here. A different value forces a full
            // rebuild and tells LampsReached the map was rescaled.
            HeightVolume.Refresh();
            return cellsPerUnit * 31 + sliceHeight.GetHashCode();
        }

        private bool ChangedNear(Rect grid)
        {
            // Edits count when they fall within two world units of the map window.
            var relevant = new Rect(grid.min - Vector2.one * 2f, grid.size + Vector2.one * 4f);
            foreach (Rect area in _changed)
                if (area.Overlaps(relevant)) return true;
            return false;
        }

        /// The changed areas as boxes of cells in the sweep window; past
        /// SoftWords of them, one box around them all.
        private void DirtyCells(Vector2 origin, Vector2Int gridSize)
        {
            // For example, with origin (0,0), cellsPerUnit 2 and an area from (1.2,3) to (2.5,4),
            // min is (2,6), max is (5,8) and the box is (2,6) sized (3,2). Areas clipped to
            // nothing are skipped. lo starts at gridSize and hi at zero so the first box sets
            // both.
            _dirtyCells.Clear();
            Vector2Int lo = gridSize, hi = Vector2Int.zero;
            foreach (Rect area in _changed)
            {
                Vector2Int min = Vector2Int.Max(Vector2Int.FloorToInt((area.min - origin) * cellsPerUnit), Vector2Int.zero);
                Vector2Int max = Vector2Int.Min(Vector2Int.CeilToInt((area.max - origin) * cellsPerUnit), gridSize);
                if (max.x <= min.x || max.y <= min.y) continue;
                _dirtyCells.Add(new RectInt(min, max - min));
                lo = Vector2Int.Min(lo, min);
                hi = Vector2Int.Max(hi, max);
            }
            // Sixteen boxes or fewer stay as they are, and past that one bounding box replaces
            // them.
            if (_dirtyCells.Count <= SoftWords) return;
            _dirtyCells.Clear();
            _dirtyCells.Add(new RectInt(lo, hi - lo));
        }

        private bool FindKernels()
        {
            // Loading runs on every call while compute is null, but the kernels are looked up only
            // once until Release clears the flag.
            if (compute == null) compute = Resources.Load<ComputeShader>("WorldLight/WorldLight");
            if (compute == null) return false;
            if (_kernelsFound) return true;

            _clear = compute.FindKernel("Clear");
            _clearArea = compute.FindKernel("ClearArea");
            _volume = compute.FindKernel("Volume");
            _carve = compute.FindKernel("Carve");
            _settle = compute.FindKernel("Settle");
            _lightKernel = compute.FindKernel("Light");
            _blur = compute.FindKernel("Blur");
            _coarseKernel = compute.FindKernel("Coarse");
            _mist = compute.FindKernel("Mist");
            _keep = compute.FindKernel("Keep");
            _restore = compute.FindKernel("Restore");
            _shift = compute.FindKernel("Shift");
            _sunSweep = compute.FindKernel("SunSweep");
            _sunSoftKernel = compute.FindKernel("SunSoft");
            _probeUpdate = compute.FindKernel("ProbeUpdate");
            _nookLow = compute.FindKernel("NookLow");
            _nookBlur = compute.FindKernel("NookBlur");
            _lampShadow = compute.FindKernel("LampShadow");
            // Render binds the map buffers to _mapKernels and the kept copies to _keptKernels. A
            // kernel can appear in several of these lists.
            _mapKernels = new[] { _clear, _clearArea, _volume, _carve, _settle, _coarseKernel, _lightKernel, _mist, _keep, _restore, _sunSweep, _probeUpdate, _nookLow, _nookBlur, _lampShadow, _shift };
            _keptKernels = new[] { _keep, _restore, _sunSweep, _nookLow, _shift };
            _spriteKernels = new[] { _lightKernel, _mist };
            _readKernels = new[] { _lightKernel, _mist, _probeUpdate };
            _kernelsFound = true;
            return true;
        }
    }
}
