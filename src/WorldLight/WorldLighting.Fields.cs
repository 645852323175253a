/*
 * Holds the settings and the runtime state of the WorldLighting component, which is one part of a
 * partial MonoBehaviour. The public fields, grouped under inspector headers, are the tuning values
 * for detail, sun and moon, shadows, weather, 2D lights, inside haze, probes, occlusion, clouds
 * and wetness. Unity serializes them, so values saved in a scene replace the defaults written
 * here. The private fields below are maps, lists, stacks and arrays of lights, height volumes,
 * sprites and cells, kept across frames. Most of the collections are readonly, which fixes each
 * reference while its contents can still change. A few come in current and next pairs declared
 * without readonly, so each pair can be reassigned.
 */
using System.Collections.Generic;
using MyBox;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.U2D;

namespace WorldLight
{
    public partial class WorldLighting : MonoBehaviour
    {
        /// <summary>The sky's light the shade is lit with. Starts white.</summary>
        public Color SkyLight { get; private set; } = Color.white;
        // --- Presentation ---------------------------------------------------------
        [Tooltip("The light is laid over everything drawn below this - put rain, fog and the UI above it.")]
        public string sortingLayer = "Effects";
        /// <summary>
        /// Within the named sorting layer, a lower order draws earlier. At -1000 this sits well
        /// before renderers left at the default order of 0 in that same layer.
        /// </summary>
        public int sortingOrder = -1000;

        /// <summary>
        /// Cells grow with the square of cellsPerUnit. At 16, one square unit holds 16 × 16 = 256
        /// cells. At 32 it holds 1024, four times as many.
        /// </summary>
        [Header("Detail")]
        [Tooltip("How finely the world is mapped, cells per unit. 16 is two art pixels; 32 is one, and much heavier.")]
        [Range(2, 32)] public int cellsPerUnit = 16;
        /// <summary>
        /// This follows the same square rule. The default of 16 gives 256 texels per square unit,
        /// and the maximum of 32 gives 1024.
        /// </summary>
        [Tooltip("How finely the light is worked out, texels per unit - the cost "
               + "goes up with its square. It is smoothed when laid over.")]
        [Range(2, 32)] public int lightPerUnit = 16;
        /// <summary>
        /// This is measured in world units, not texels. With lightPerUnit at 16, the default 0.25
        /// spans 0.25 × 16 = 4 light texels, and the maximum 0.5 spans 8.
        /// </summary>
        [Tooltip("How far the light is blurred, in units - softens shadow edges and the grain of the rays.")]
        [Range(0f, 0.5f)] public float smoothing = 0.25f;
        [Tooltip("How much the blur stops at a jump in height, so a roof's light stays off the ground in front of it.")]
        [Range(0f, 20f)] public float keepEdges = 6f;
        /// <summary>
        /// The reach is always 64 × sliceHeight. At the low end of the range, 0.05 gives steps a
        /// quarter as tall but reaches only 3.2 up. At the high end, 0.5 reaches 32.
        /// </summary>
        [Tooltip("Height of one of the 64 slices the world is cut into. 0.2 reaches 12.8 up - taller is cut off.")]
        [Range(0.05f, 0.5f)] public float sliceHeight = 0.2f;

        [Header("Sun")]
        [Tooltip("The hour shown while editing, and while playing without a World Clock.")]
        [Range(0f, 24f)] public float previewHour = 15f;
        /// <summary>
        /// The two ranges keep sunrise in the first half of the day and sunset in the second, so
        /// inspector values never put sunrise after sunset. Range only limits the inspector slider,
        /// so values set from code are not held to it.
        /// </summary>
        [Range(0f, 12f)]   public float sunrise = 5.5f;
        [Range(12f, 24f)]  public float sunset  = 19.5f;
        [Tooltip("Which way the sun stands at noon, in degrees - 270 is straight down "
               + "the screen, so shadows fall up it and behind things. It rises to the "
               + "right of this and sets to the left.")]
        [Range(0f, 360f)]  public float noonDirection    = 270f;
        [Tooltip("How high the sun climbs at noon, in degrees.")]
        [Range(10f, 85f)]  public float noonElevation    = 50f;
        [Tooltip("The lowest it gets near sunrise and sunset - lower makes longer shadows.")]
        [Range(2f, 30f)]   public float lowestElevation  = 7f;
        /// <summary>
        /// DefaultSunColor is called from a field initializer, so it must be static. It runs when
        /// each instance is constructed, before Unity writes in any saved gradient.
        /// </summary>
        [Tooltip("The sun's colour from sunrise (left) to sunset (right).")]
        public Gradient sunColor = DefaultSunColor();
        [Tooltip("How strong the sun is.")]
        [Range(0f, 2f)]    public float sunIntensity     = 0.55f;
        /// <summary>
        /// Unlike sunColor, which covers only sunrise to sunset, this gradient is read across the
        /// whole day from one midnight to the next.
        /// </summary>
        [Tooltip("The light in the shade, through the whole day - midnight on the left.")]
        public Gradient ambient = DefaultAmbient();
        // The daylight from the scene's own Day Night Lighting - its sun, ambient and weather.
        [Header("Day Night Lighting")]
        [Tooltip("Takes the daylight - its colour and strength through the day, and the "
               + "weather's tint - from the scene's Day Night Lighting, so open ground "
               + "looks as it does without this. The sun, ambient and moon colours here "
               + "are then not used.")]
        public bool useDayNight = true;
        /// <summary>
        /// With the default 0.45, 45% of the daylight is direct and can be shadowed. The other 55%
        /// reaches the shade as skylight.
        /// </summary>
        [Tooltip("How much of the daylight comes straight from the sun or moon, so "
               + "shadows take it away. The rest is the sky, lighting the shade too.")]
        [Range(0f, 1f)] public float directShare = 0.45f;
        /// <summary>
        /// At the default 0.4, only 40% of the moonlight is direct and 60% lights the shade. Moon
        /// shadows therefore take away less than sun shadows at 0.45.
        /// </summary>
        [Tooltip("The same at night, of the moonlight - the night sky lights the shade "
               + "nearly as much, so moon shadows are faint.")]
        [Range(0f, 1f)] public float moonShare = 0.4f;
        /// <summary>
        /// At 0.7, outdoor shade at night keeps at least 70% of the light on open ground. The
        /// deepest a night shadow can cut is therefore 30%.
        /// </summary>
        [Tooltip("At night nothing outside goes darker than this much of open ground - "
               + "the dark of the night is already the darkness, shade and nooks under "
               + "it would read as black holes.")]
        [Range(0f, 1f)] public float nightShadeFloor = 0.7f;
        /// <summary>
        /// The blue component is 1.05, above 1. Color does not clamp, so a tint can raise a channel
        /// as well as lower it.
        /// </summary>
        [Tooltip("The shade against the sunlit ground - skylight is a little bluer.")]
        public Color shadeTint = new Color(0.9f, 0.95f, 1.05f);
        [Tooltip("How much the shade takes the blue of the sky when the daylight is "
               + "warm - at golden hour the sun is orange but the shadows are lit by the sky. 0 keeps the shade the daylight's colour.")]
        [Range(0f, 1f)] public float warmShadeCooling = 0.6f;
        // The moon by night, with its own height and strength.
        [Header("Moon")]
        public Color moonColor = new Color(0.45f, 0.55f, 0.9f);
        /// <summary>
        /// Together with moonColor and moonElevation, this takes the place of the sun's gradient
        /// and intensity at night. The moon has one fixed elevation, with no noon and lowest pair
        /// as the sun has.
        /// </summary>
        [Range(0f, 1f)]    public float moonIntensity = 0.18f;
        [Range(10f, 80f)]  public float moonElevation = 40f;
        // --- Shadows --------------------------------------------------------------
        [Header("Shadows")]
        [Range(0f, 1f)]  public float shadowStrength = 1f;
        [Tooltip("How wide the sun is, in degrees - soft edges that blur more the "
               + "further they are from what casts them.")]
        [Range(0f, 10f)] public float softness       = 2.5f;
        [Tooltip("Sweeps round the sun's disc - more is softer at the edges and slower. The graphics preset sets it while playing.")]
        [Range(1, 4)] public int rays = 4;
        [Tooltip("No shadow reaches further than this, in units.")]
        [Min(1f)]        public float maxShadowLength = 18f;
        [Tooltip("How much a roof or wall over a spot takes away the sky's light - "
               + "dark rooms, and a little shade at the foot of walls.")]
        [Range(0f, 1f)]  public float skyOcclusion   = 1f;
        [Tooltip("How much the valley's hillsides show in the sun (Environment.Relief): a "
               + "slope facing it brighter, one turned away darker. 0 the ground lit as if flat.")]
        [Range(0f, 2f)] public float reliefShade = 1f;
        [Tooltip("How much of the sky's light is left under a roof - light bouncing in through doors and windows.")]
        [Range(0f, 1f)]  public float indoorLight    = 0.3f;
        [Header("Weather")]
        [Tooltip("How much clouds dim the sun and soften the shadows, and lightning lights the world.")]
        [Range(0f, 1f)] public float weatherInfluence = 1f;
        /// <summary>
        /// Like shadeTint, one component passes 1, so the flash colour can lift blue above the
        /// light it is applied to.
        /// </summary>
        public Color lightningColor = new Color(0.85f, 0.9f, 1.1f);
        [Range(0f, 4f)] public float lightningStrength = 1.4f;
        /// <summary>
        /// At the default 0.25, a quarter of a flash is even fill. The remaining three quarters
        /// comes from the strike and throws shadows.
        /// </summary>
        [Tooltip("How much of a flash lights everything evenly, the sky all round. The rest comes from the strike itself, off the screen, and throws shadows.")]
        [Range(0f, 1f)] public float lightningFill = 0.25f;
        [Header("2D Lights")]
        [Tooltip("Point 2D lights - torches, lamps, fires - are lit here instead of by URP: "
               + "in 3D, blocked by the volumes. The global 2D light is held at plain white "
               + "while drawing, so this is the only daylight.")]
        public bool drive2DLights = true;
        /// <summary>
        /// This is used only for a light with no Light Height of its own. The same holds for
        /// lightSize below.
        /// </summary>
        [Tooltip("How high a 2D light hangs above the ground when it has no Light Height of its own.")]
        [Min(0f)] public float lightHeight = 1f;
        [Tooltip("Multiplies every 2D light's intensity.")]
        [Range(0f, 4f)] public float lightStrength = 1f;
        [Range(0f, 1f)] public float lightShadowStrength = 1f;
        /// <summary>
        /// At 0, height is ignored and the reach is measured across the ground. At 1, it is
        /// measured straight from the flame. The default 0.35 sits closer to the ground reading.
        /// </summary>
        [Tooltip("How much height counts in a 2D light's reach. Low keeps its radius the pool on the ground round it, bright in the middle, as URP draws it; 1 measures straight from the flame.")]
        [Range(0f, 1f)] public float lightUpright = 0.35f;
        [Tooltip("How big a 2D light's flame is when it has no Light Height of its own - bigger makes softer shadows.")]
        [Range(0f, 1f)] public float lightSize = 0.3f;
        /// <summary>
        /// In the default, x is the nearer distance at 0.5 units and y the farther at 5. A shadow
        /// is at full strength nearer than x and faded out beyond y.
        /// </summary>
        [Tooltip("Shadows from 2D lights lighten between these distances from what casts them.")]
        public Vector2 lightShadowFade = new Vector2(0.5f, 5f);
        [Header("Inside Haze")]
        [Tooltip("Light caught in the air under roofs - shafts through the windows, a glow round the lamps. 0 is off.")]
        [Range(0f, 2f)] public float haze = 0.3f;
        [Tooltip("How far up through a room's air it looks, in units - about the height of the walls.")]
        [Min(0.1f)] public float hazeReach = 2.5f;
        [Tooltip("Points looked at through the air - more is smoother and slower.")]
        [Range(2, 32)] public int hazeSteps = 12;
        [Tooltip("How much lamps and torches glow in the air, against the sun.")]
        [Range(0f, 2f)] public float hazeLights = 0.3f;
        [Tooltip("How thick the air is - light fades through it, so lamp glows stay close and the far side of a room goes a little hazy.")]
        [Range(0f, 3f)] public float hazeDensity = 0.1f;
        [Tooltip("How much the air throws light onwards rather than back - higher makes shafts shine brightest looking into the light.")]
        [Range(-0.9f, 0.9f)] public float hazeForward = 0.45f;
        [Tooltip("How strongly lamps and torches outside shine into a room as shafts through its windows and doors.")]
        [Range(0f, 8f)] public float hazeShafts = 3f;
        [Tooltip("Specks of dust drifting in the lit air. 0 is none.")]
        [Range(0f, 20f)] public float dust        = 4f;
        [Tooltip("About how far apart the specks are, in units.")]
        [Range(0.1f, 2f)] public float dustSpacing = 0.6f;
        // --- Light Probes ---
        [Header("Light Probes")]
        [Tooltip("How far apart the points that keep the sky's light and the light bounced about are, in units. Closer is finer round walls and slower.")]
        [Range(0.25f, 2f)] public float probeSpacing = 0.5f;
        /// <summary>
        /// The x, y and z components are the three layer heights. Their defaults run from lowest to
        /// highest: 0.35, 1.3 and 2.8 units.
        /// </summary>
        [Tooltip("How high the three layers of them stand.")]
        public Vector3 probeHeights = new Vector3(0.35f, 1.3f, 2.8f);
        [Tooltip("Rays each looks out with when it is looked at again.")]
        [Range(4, 64)] public int probeRays = 16;
        [Tooltip("Rays each texel of a lamp's shadows looks at its flame with when they are worked out - more is softer and smoother edges.")]
        [Range(1, 16)] public int lampRays = 6;
        /// <summary>
        /// At the default 4, a full round of every point takes four frames, so a change can take up
        /// to four frames to reach its first look.
        /// </summary>
        [Tooltip("One in this many is looked at again each frame - higher is cheaper and slower to follow a change.")]
        [Range(1, 8)] public int probeEvery = 4;
        /// <summary>
        /// At 0.8, a point keeps 80% of what it had each time it is looked at. After three looks,
        /// 0.8³ ≈ 0.51 of the old value remains, which is about twelve frames at probeEvery 4. The
        /// range stops at 0.98, so at least 2% of each new look always comes in.
        /// </summary>
        [Tooltip("How much of what it had a point keeps each time - higher is smoother and slower to follow.")]
        [Range(0f, 0.98f)] public float probeKeep = 0.8f;
        [Tooltip("How much light the ground and walls throw back onwards - the bounce round a room.")]
        [Range(0f, 1f)] public float probeAlbedo = 0.35f;
        [Header("Ambient Occlusion")]
        [Tooltip("How much the nooks darken - the foot of a wall, under a tree, a narrow alley. 0 is off.")]
        [Range(0f, 1f)] public float occlusion = 0.6f;
        [Tooltip("How far round a spot it looks for what hems it in, in units.")]
        [Range(0.2f, 4f)] public float occlusionReach = 1.2f;
        /// <summary>
        /// At 0, occlusion darkens only the sky's light in the shade. At the default 0.25, a
        /// quarter of that darkening also reaches the sun and lamps.
        /// </summary>
        [Tooltip("How much it darkens the sun and lamps too, not just the sky's light in the shade.")]
        [Range(0f, 1f)] public float occlusionDirect = 0.25f;
        [Header("Clouds")]
        [Tooltip("How dark the shadows of clouds drifting over are. 0 is none.")]
        [Range(0f, 1f)]  public float  cloudShadows = 0.45f;
        /// <summary>
        /// This is the cover under a clear sky only. Clouded weather raises it, per the tooltip.
        /// </summary>
        [Tooltip("How much of a clear sky is cloud. Clouded weather covers more.")]
        [Range(0f, 1f)]  public float  clouds       = 0.4f;
        [Tooltip("About how big a cloud is, in units.")]
        [Range(2f, 60f)] public float  cloudSize    = 14f;
        [Tooltip("How high they float, in units - their shadows fall the way the sun throws them.")]
        [Range(2f, 40f)] public float  cloudHeight  = 12f;
        /// <summary>
        /// The x component is the calm speed and y the gale speed, 0.3 and 2.5 units a second by
        /// default.
        /// </summary>
        [Tooltip("How fast the wind carries them, in units a second, calm to a gale.")]
        public Vector2 cloudSpeed = new Vector2(0.3f, 2.5f);
        /// <summary>
        /// With the defaults, drying at 150 minutes takes 7.5 times as long as soaking at 20.
        /// </summary>
        [Header("Wet")]
        [Tooltip("Game minutes of full rain to soak everything.")]
        [Min(0.1f)] public float soakMinutes  = 20f;
        [Tooltip("Game minutes to dry out once it stops.")]
        [Min(0.1f)] public float dryMinutes   = 150f;
        [Tooltip("How much darker soaked ground and roofs are.")]
        [Range(0f, 1f)] public float wetDarken = 0.3f;
        [Tooltip("How strongly wet ground shines back the lamps and the sun.")]
        [Range(0f, 3f)] public float sheen    = 1f;
        [Header("While Playing")]
        [Tooltip("Hides the painted shadow sprites under things while playing, so shadows "
               + "are not doubled. Put back when stopped.")]
        public bool hidePaintedShadows = true;
        /// <summary>
        /// A texture counts as a painted shadow when its name contains any one of these strings.
        /// </summary>
        [Tooltip("Sprites whose texture name has any of these in it are painted shadows.")]
        public string[] paintedShadowTextures = { "ShadowsSheet" };

        // --- State ----------------

        // A point light's lamp record keyed by the light itself.
        readonly Dictionary<Light2D, Lamp>   _lamps = new Dictionary<Light2D, Lamp>();
        /// <summary>
        /// This is a stack, so the slot pushed most recently is the first one popped back out.
        /// </summary>
        readonly Stack<int>                  _freeLampSlots = new Stack<int>();
        readonly List<Vector2Int>            _lampsToDo = new List<Vector2Int>();
        readonly List<Light2D>               _lampsGone = new List<Light2D>();
        /// <summary>
        /// The key types line up with _bodyOf: the Transform that _bodyOf gives for a HeightVolume
        /// is the same key type _bodies uses.
        /// </summary>
        readonly Dictionary<Transform, Body> _bodies = new Dictionary<Transform, Body>();
        readonly Dictionary<HeightVolume, Transform> _bodyOf  = new Dictionary<HeightVolume, Transform>();
        readonly List<Transform>             _bodiesGone = new List<Transform>();
        readonly List<Body>                  _bodiesNow = new List<Body>();
        readonly Dictionary<HeightVolume, int> _indexOf = new Dictionary<HeightVolume, int>();
        readonly List<Vector2>               _outline = new List<Vector2>();
        readonly Dictionary<HeightVolume, int> _shapeWas = new Dictionary<HeightVolume, int>();
        readonly List<HeightVolume> _drawnWas = new List<HeightVolume>();
        readonly List<uint> _idMap = new List<uint>();
        readonly List<Vector2Int> _lineRuns = new List<Vector2Int>();
        readonly List<Vector2Int> _otherRanges = new List<Vector2Int>();
        readonly List<int> _otherStarts = new List<int>();
        /// <summary>
        /// These arrays have fixed lengths of two and four. They are allocated once with the
        /// component, and readonly keeps them from being replaced.
        /// </summary>
        readonly int[] _int2 = new int[2];
        readonly int[] _int4 = new int[4];
        bool _mapDirty = true;
        readonly List<Rect> _changed = new List<Rect>();
        float _switchedAt    = -10f;
        /// <summary>
        /// Both arrays hold two entries, so index 0 and index 1 in _bankSun line up with the same
        /// indices in _bankSwept.
        /// </summary>
        readonly Vector2[]   _bankSun    = { new Vector2(0f, -999f), new Vector2(0f, -999f) };
        readonly int[]       _bankSwept  = { -1, -1 };
        float                _bankBlend  = 1f;
        readonly List<RectInt> _dirtyCells = new List<RectInt>();
        int         _mapMoving = -1;

        readonly List<Light2D>               _pointLights = new List<Light2D>();
        readonly List<Light2D>               _globalLights = new List<Light2D>();
        readonly List<GpuLight>              _gpuLights = new List<GpuLight>();
        /// <summary>
        /// This list and the colour and intensity lists after it can hold a light alongside a
        /// colour and an intensity.
        /// </summary>
        readonly List<Light2D>               _held = new List<Light2D>();
        readonly List<Color>                 _heldColors = new List<Color>();
        readonly List<float>                 _heldIntensities = new List<float>();
        readonly List<Vector2>               _allPoints = new List<Vector2>();
        readonly List<float>                 _allRises = new List<float>();
        readonly List<float>                 _allRims = new List<float>();
        readonly List<Vector2>               _scratch = new List<Vector2>();
        readonly List<int>                   _starts = new List<int>();
        /// <summary>
        /// This starts as an empty array rather than null, so its Length reads 0 before it is first
        /// filled. _artTop, _artGathered and _swayCells start the same way.
        /// </summary>
        Rect[]                               _pointBounds = new Rect[0];
        readonly List<int>                   _moved = new List<int>();
        readonly List<bool>                  _movedOver = new List<bool>();
        readonly List<int>                   _movedRuns = new List<int>();
        readonly List<SpriteRenderer>        _hiddenShadows = new List<SpriteRenderer>();
        readonly List<SpriteRenderer>        _swaying = new List<SpriteRenderer>();
        readonly List<int>                   _swayKinds = new List<int>();
        readonly List<SpriteRenderer>        _sprites = new List<SpriteRenderer>();
        readonly List<HeightVolume>          _drawn = new List<HeightVolume>();
        readonly List<int>                   _maskOrder = new List<int>();
        float[]                              _artTop = new float[0];
        int[]                                _artGathered = new int[0];
        readonly Dictionary<HeightVolume, bool> _artStill = new Dictionary<HeightVolume, bool>();
        /// <summary>
        /// As a HashSet, this ignores a renderer added a second time, and Add returns false for one
        /// already present. _once behaves the same way.
        /// </summary>
        readonly HashSet<SpriteRenderer>     _shadowLooked = new HashSet<SpriteRenderer>();
        readonly List<MaskDraw>              _swayDraws = new List<MaskDraw>();
        bool[]                               _swayCells = new bool[0];
        readonly Dictionary<Shader, int>     _swayKindOf = new Dictionary<Shader, int>();
        float                                _sceneHaze = -1f;
        int                                  _flashSwept = -1;
        readonly List<int>                   _lightIds = new List<int>();
        readonly Dictionary<int, int>        _groups = new Dictionary<int, int>();
        readonly List<MaskDraw>              _maskDraws = new List<MaskDraw>();
        /// <summary>
        /// A Dictionary keyed by SpriteRenderer holds at most one int per renderer. Setting a
        /// renderer again through the indexer replaces its value.
        /// </summary>
        readonly Dictionary<SpriteRenderer, int> _maskAt = new Dictionary<SpriteRenderer, int>();
        readonly Dictionary<Material, bool>  _holedOf = new Dictionary<Material, bool>();
        readonly Dictionary<Renderer, SortingGroup> _groupOf = new Dictionary<Renderer, SortingGroup>();
        readonly Dictionary<int, int>        _layerValues = new Dictionary<int, int>();
        /// <summary>
        /// This and _cellsNext are not readonly, unlike the maps around them, so the two references
        /// can be reassigned. The same holds for _bigSprites with _bigNext and _spriteKinds with
        /// _kindsNext.
        /// </summary>
        Dictionary<Vector2Int, List<Seen>>   _spriteCells = new Dictionary<Vector2Int, List<Seen>>();
        Dictionary<Vector2Int, List<Seen>>   _cellsNext = new Dictionary<Vector2Int, List<Seen>>();
        /// <summary>
        /// This holds whole List&lt;Seen&gt; instances, of the same list type that _spriteCells and
        /// _cellsNext store per cell.
        /// </summary>
        readonly Stack<List<Seen>>           _spareCells = new Stack<List<Seen>>();
        List<Seen>                           _bigSprites = new List<Seen>();
        List<Seen>                           _bigNext = new List<Seen>();
        Dictionary<SpriteRenderer, int>      _spriteKinds = new Dictionary<SpriteRenderer, int>();
        Dictionary<SpriteRenderer, int>      _kindsNext = new Dictionary<SpriteRenderer, int>();
        readonly List<Seen>                  _nearSprites = new List<Seen>();
        readonly HashSet<SpriteRenderer>     _once = new HashSet<SpriteRenderer>();
        int                                  _passAt = -1;
        readonly Dictionary<Material, int>   _maskPass = new Dictionary<Material, int>();

        readonly List<int> _merging = new List<int>();
        /// <summary>
        /// Being keyed by texture, this holds one answer per Texture2D, however many sprites use
        /// that texture.
        /// </summary>
        readonly Dictionary<Texture2D, bool>   _paintedShadow = new Dictionary<Texture2D, bool>();
    }
}
