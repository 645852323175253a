/*
 * Runs one horse in a top-down 2D world whose ground depth axis appears on screen at 0.4 of its
 * true length. In play mode, each Update first chooses who controls the horse: the network, a lead
 * rein, a driver, a live rider, a flight after release, or idle wandering. Sense then turns the
 * yaw toward that goal, and Life animates the head, ears, tail, breathing and habits. Drawing
 * takes one of two routes. On the live route, Ask rebuilds and repaints the model only when the
 * pose or yaw has moved enough, and LateUpdate uploads the textures. On the baked route,
 * pre-rendered sprite layers chosen through GearKey are stacked and cross-faded over FadeFor
 * seconds. Static lists shared by every horse ration network-held and slow-painted horses once per
 * frame, and local ground points pass through Placed and ToLocal to reach or leave the world.
 */
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Player;
using UI.Pixel;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using World;

namespace Animals
{
    /// <summary>
    /// A horse drawn live or from baked sheets: it wanders, grazes, can be led, ridden, held over the network and knocked down.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(29000)]
    public class Horse : MonoBehaviour
    {
        /// <summary>
        /// Every enabled horse in play mode. OnEnable adds a horse at most once and OnDisable
        /// removes it. InNetCap and SlowTurn scan this list once per frame to hand out their
        /// budgets.
        /// </summary>
        public static readonly List<Horse> All = new();

        /// <summary>
        /// Seconds for the baked layers to fade fully in or out. Baked moves _bakedShow by dt /
        /// FadeFor, so at 60 fps a full fade takes 18 frames.
        /// </summary>
        private const float FadeFor = 0.3f;
        /// <summary>
        /// Upper bound on stacked baked layers (body, marks and gear pieces). If Art would need
        /// more, it fails and the horse stays on live drawing.
        /// </summary>
        private const int MostLayers = 42;

        private Transform _baked;
        private BakedSet _set;
        private BakedLayer _seatLayer;
        private string _bodyLook;
        private int _layers;
        /// <summary>
        /// GearKey value that the cached Art result belongs to. _artFound says whether any result
        /// is cached, and _artOk says whether that result succeeded, so a failure is also
        /// remembered until the key changes.
        /// </summary>
        private int _artKey;
        private bool _artFound;
        private bool _artOk;
        /// <summary>
        /// Drawing mode last chosen by Drawing. Unbaked and Update's slow-paint branch read it
        /// between calls.
        /// </summary>
        private HorseLod.Mode _mode = HorseLod.Mode.Smooth;
        /// <summary>
        /// Time at which HorseLod.Own last asked for smooth drawing. Drawing passes the time since
        /// then as SinceOwn.
        /// </summary>
        private float _ownSmoothAt = float.MinValue;
        private readonly SpriteRenderer[] _bakedDrawn = new SpriteRenderer[MostLayers];
        private readonly BakedLayer[] _bakedLayers = new BakedLayer[MostLayers];
        private readonly Color[] _bakedTints = new Color[MostLayers];
        private readonly int[] _bakedLooks = new int[MostLayers];
        private readonly string[] _bakedLookNames = new string[MostLayers];
        private readonly BakedLayer.Clip[] _bakedClips = new BakedLayer.Clip[MostLayers];
        /// <summary>
        /// Index in the baked layer arrays of the required tack layer whose sheet holds the seat
        /// point. The value -1 means there is none, and SeatRider then leaves the rider at zero
        /// offset.
        /// </summary>
        private int _seatAt = -1;
        private float _bakedScale = 1f;
        /// <summary>
        /// Last baked heading that FitLight was run for. The value -1 makes the first fully baked
        /// frame refit the light volumes.
        /// </summary>
        private int _bakedHeading = -1;
        private float _bakedShow;
        private string _bakedClip;
        private float _clipTime;
        private float _bakedYaw;
        /// <summary>
        /// Time of the last visible tail swish. For 0.6 s afterwards, ShowBaked plays the "swish"
        /// clip when standing.
        /// </summary>
        private float _swishedAt = float.MinValue;
        private readonly Sprite[] _bakedSprites = new Sprite[MostLayers];
        private readonly Color[] _bakedColours = new Color[MostLayers];
        private float _bakedScaleSet = 1f;
        /// <summary>
        /// Scratch buffers shared by all horses. HorseArt.Pieces and HorseArt.Marks fill them, and
        /// their contents are read at once in the same call, so they only hold meaning inside
        /// NotBaked or Art.
        /// </summary>
        private static readonly HorseArt.Piece[] Pieces = new HorseArt.Piece[16];
        private static readonly string[] Marks = new string[5];

        private Vector3 _drawnAt;
        private Vector3 _liftedAt;
        private Vector3 _bakedAt;
        /// <summary>
        /// Local x range along the spine that Spread measures from. A point level with any part of
        /// this stretch counts only its sideways distance.
        /// </summary>
        private const float SpineBack = -0.3f;
        private const float SpineFront = 0.45f;
        /// <summary>
        /// In Spread units. Closer than this, Follow drops its crumb trail and heads straight for
        /// the point beside the leader.
        /// </summary>
        public const float LeadNear = 0.6f;
        /// <summary>
        /// Rein length in local units. ReinPull divides the mouth-to-leader distance by ReinReach *
        /// Unit, so a value of 1 means the rein is fully stretched.
        /// </summary>
        public const float ReinReach = 1.1f;
        /// <summary>
        /// Local x of the chest point. Follow measures trail length and slack from this point.
        /// </summary>
        private const float Chest = 0.55f;
        /// <summary>
        /// Base gap, in local units, that a led horse keeps behind the point beside its leader.
        /// Willingness and leader speed then scale it in Follow.
        /// </summary>
        private const float Behind = 0.95f;
        /// <summary>
        /// Sideways offset, in local units, of the point beside the leader. Crumbs are laid there
        /// rather than on the leader itself.
        /// </summary>
        private const float Aside = 0.3f;
        /// <summary>
        /// World distance the leader must cover before Mark drops another crumb. Crumbs caps the
        /// trail, and the oldest crumb is dropped first.
        /// </summary>
        private const float Crumb = 0.12f;
        private const int Crumbs = 96;
        /// <summary>
        /// Acceleration limits for a led horse's pacing, used by LedPacing. They are divided by
        /// Across so that screen speed changes at the same rate whichever way the horse faces.
        /// </summary>
        private const float LedBrake = 9f;
        private const float LedSpeedUp = 5f;
        /// <summary>
        /// Upper clamp on a led horse's drive pace, in pacing units.
        /// </summary>
        private const float LedTop = 15f;
        private const float TossTime = 0.3f;
        private Transform _leadBy;
        private Transform _leadHand;
        private Vector2 _markedAt;
        private Vector2 _leadWas;
        private Vector2 _leadGoing;
        /// <summary>
        /// Crumbs beside the leader's path, oldest first. The chest walks them in order, and Passed
        /// removes each one once it has been reached.
        /// </summary>
        private readonly List<Vector2> _trail = new();
        private bool _trailing;
        /// <summary>
        /// ReinPull toward the leader, refreshed each Follow. Values near 1 make the horse set off
        /// at once, cut a snatch short and lift its head toward the leader.
        /// </summary>
        private float _tight;
        private float _snatchAt;
        private Vector2 _leadWay = Vector2.right;
        /// <summary>
        /// Time at which a led horse will start trailing. The value -1 means no start is pending.
        /// </summary>
        private float _setOffAt = -1f;
        /// <summary>
        /// End time of the current grass snatch. The value -1 means the horse is not snatching.
        /// </summary>
        private float _snatchUntil = -1f;
        /// <summary>
        /// Blend from 0 to 1 that moves the reins from the neck hook to the leader's hand. Reins
        /// moves it toward the target over 0.3 s.
        /// </summary>
        private float _reinsIn;
        private Vector3 _handHeld;
        private bool _netHas;
        private float _netHeading;
        /// <summary>
        /// Frame in which InNetCap last picked this horse. It starts at -2 so it never matches a
        /// real frame before the first pick.
        /// </summary>
        private int _cappedFrame = -2;

        [Tooltip("The way it faces when put down, degrees: 0 right, 90 away up the screen, -90 toward the camera.")]
        public float facing;

        /// <summary>
        /// Scratch lists shared by all horses. The first horse to call InNetCap in a frame fills
        /// them and stamps the chosen horses' _cappedFrame.
        /// </summary>
        private static readonly List<Horse> HeldHorses = new();

        private static readonly List<float> HeldFar = new();
        private static readonly List<bool> HeldSmooth = new();
        private static readonly List<bool> HeldChosen = new();
        private static int _capFrame = -1;
        /// <summary>
        /// Exponent that softens the 0.4 depth squash for speeds and facings. Depth motion counts
        /// for more than its screen length, but for less than a full unsquash.
        /// </summary>
        private const float Foreshorten = 0.65f;

        /// <summary>
        /// Equal to 0.4 raised to 0.65, about 0.551. Ground divides screen y by it to place hair
        /// and drape in model space.
        /// </summary>
        private static readonly float Upward = Mathf.Pow(0.4f, Foreshorten);

        [Tooltip("Ambles round where it was put, this far - 0 stays where it is until something else moves it.")]
        [Min(0f)]
        public float wander;

        /// <summary>
        /// Pixel size of every painted texture and canvas buffer that Build creates.
        /// </summary>
        private const int LayerWidth = 176;
        private const int LayerHeight = 144;
        /// <summary>
        /// Layer bits removed from the collision mask that Slide casts against. Colliders on these
        /// layers do not stop a kinematic horse.
        /// </summary>
        private const int SlidesThrough = 1732;

        private ContactFilter2D _solid;
        /// <summary>
        /// Gap that Slide leaves between the footprint and any wall it stops at, so the next cast
        /// does not begin already touching.
        /// </summary>
        private const float Skin = 0.01f;
        /// <summary>
        /// Hit buffer for Slide's casts. Any hits beyond six are not reported.
        /// </summary>
        private readonly RaycastHit2D[] _hits = new RaycastHit2D[6];
        private PolygonCollider2D _footprint;

        private Transform _drawn;
        private Transform _lifted;
        private SpriteRenderer _body;
        private SpriteRenderer _parts;
        private HorseHair _hair;
        private HorseLayer _layer;
        private Texture2D _partsTexture;
        private Texture2D _fleshTexture;
        private Texture2D _fleshBumps;

        private WorldLight.HeightVolume _trunkLight;

        private WorldLight.HeightVolume _headLight;

        private HorseFall _fall;
        private HorseDrape _drape;
        private Sprite _flesh;
        private HorseRider _rider;
        private HorseSounds _sounds;
        private HorseColours _colours;
        /// <summary>
        /// Seconds the dead horse has met every condition in Sleeping. Once this reaches
        /// SleepAfter, Update skips animation and drawing.
        /// </summary>
        private float _stillFor;

        private const float SleepAfter = 2f;

        private HorsePicture _canvas;

        private HorseShape _shape;

        /// <summary>
        /// Pose that was last painted. Ask compares the new pose against it to skip repaints, and
        /// the hair, lights, rider and footprint all read it as the drawn pose.
        /// </summary>
        private HorsePose _painted;
        private float _paintedYaw;

        /// <summary>
        /// Time handed from Update to LateUpdate's Draw. It holds every frame skipped since the
        /// last draw, so hair physics catches up in one step.
        /// </summary>
        private float _dt;
        /// <summary>
        /// Set by Ask after a repaint and cleared by Draw. While set, Draw refits the lights and
        /// uploads the flesh textures.
        /// </summary>
        private bool _fresh;
        private bool _drawing;
        /// <summary>
        /// Whether the previous Draw used the layer's soft flesh picture. If so, the next Draw
        /// uploads again even when nothing was repainted, so the textures return to the canvas.
        /// </summary>
        private bool _wasSoft;

        /// <summary>
        /// Set while offscreen or when leaving baked drawing. The next Draw calms the hair and
        /// drape and pre-steps the hair twice before real stepping.
        /// </summary>
        private bool _unseen;
        /// <summary>
        /// Set by the gear changers. It forces the next Ask to repaint and keeps Sleeping false
        /// until then.
        /// </summary>
        private bool _retacked;

        private HorsePose _pose;
        private float _neckV;
        private float _turnV;

        private float _bendV;
        private float _nodV;
        private float _earsV;
        private float _yaw;
        private float _turning;
        private Vector2 _velocity;
        private Vector2 _was;
        private Rigidbody2D _rb;
        private Mood _mood;
        private float _moodUntil;
        private float _glanceAt;

        private float _glance;

        private float _shakeAt;
        private float _tossAt;
        private float _swishAt;
        private float _flickAt;
        private float _stampAt;
        private float _sniffAt;
        private float _stretchAt;
        private float _snortAt;
        private float _pawAt;

        /// <summary>
        /// Tail lift from 0 to 1 while dunging. Draw passes it to the hair.
        /// </summary>
        private float _tailUp;

        private int _dungBalls;
        private int _dungDropped;
        private HorseDung _heap;
        private float _chewUntil;
        private float _breath;
        private float _spent;
        private Vector2 _lookAt;
        private Vector2 _home;
        private Vector2 _goal;
        private Vector2 _move;
        private float _pacing;
        private float _pacingV;
        private float _spin;
        private float _spinV;
        private float _aim;
        private float _grade;

        /// <summary>
        /// Route used by Wander. It is cleared for each new goal and asked for a direction every
        /// frame.
        /// </summary>
        private readonly NavPath _route = new() { Wide = 3 };

        /// <summary>
        /// Displacement from turning on the spot, collected by Sense. Step adds it to the frame's
        /// motion so the feet see the swing, and the offscreen path clears it.
        /// </summary>
        private Vector2 _shift;

        /// <summary>
        /// Raw velocity from this frame's position change, before any smoothing. Step feeds it to
        /// the gait.
        /// </summary>
        private Vector2 _stepped;

        /// <summary>
        /// Yaw before Sense turned the horse this frame. Step rotates motion into the horse's frame
        /// with it, so that motion matches the pose the feet were in.
        /// </summary>
        private float _yawBefore;

        /// <summary>
        /// Unit drive direction filtered with a 0.08 s half-life. Sense steers toward it so a
        /// sudden change in input eases into a turn.
        /// </summary>
        private Vector2 _driveSmooth;

        private Vector2 _driveWay;

        private float _drivePace;
        private bool _going;
        private Vector2 _heading;
        private float _goingUntil;
        /// <summary>
        /// Hash from Style. OnValidate compares it to decide whether the inspector changed
        /// something that needs a rebuild.
        /// </summary>
        private ulong _style;
        private float _pace;
        private float _restUntil;
        private bool _worldUp;
        /// <summary>
        /// Time of the last Hold. For 0.1 s afterwards, Life does not stamp or paw.
        /// </summary>
        private float _stillAt = float.MinValue;

        private readonly Vector2[] _outline = new Vector2[8];
        /// <summary>
        /// Yaw that the footprint was last fitted to. NaN makes the first FitFootprint comparison
        /// fail, so the first call always fits.
        /// </summary>
        private float _fitYaw = float.NaN;
        private bool _fitDown;
        private bool _trunkMoved;
        private float _bob;
        /// <summary>
        /// Flight pace after Release. The value -1 means the horse is not running off, and any
        /// value of 0 or more sends Update to RunOn.
        /// </summary>
        private float _runOn = -1f;
        private float _runFor;
        private float _fright;
        private Vector2 _runFrom;
        private float _bear;
        private float _bearAt = float.MinValue;

        /// <summary>
        /// Shared buffer of resting foot spots. Rested fills it, and Step or Draw reads it at once.
        /// </summary>
        private static readonly Vector2[] Rest = new Vector2[4];
        /// <summary>
        /// Set to 0 or 1 by creation order. At low detail, horses with different values ask on
        /// alternate frames, halving the repaints per frame.
        /// </summary>
        private readonly int _drawTurn = _horsesMade++ & 1;
        /// <summary>
        /// Seconds a resting horse may go without redrawing before Update draws it anyway.
        /// </summary>
        private const float RestRedraw = 0.25f;
        /// <summary>
        /// Time piled up over frames that skipped drawing. It is handed to Draw as one step and
        /// then zeroed.
        /// </summary>
        private float _owedDt;
        private float _sinceDrawn;

        private static int _horsesMade;

        /// <summary>
        /// Frame in which SlowTurn last granted this horse a paint. The value -2 never matches a
        /// real frame.
        /// </summary>
        private int _slowTurnFrame = -2;
        private bool _paintsSlow;
        private float _slowWaited;
        /// <summary>
        /// World margin around the view rectangle within which NearView still counts a horse as
        /// near.
        /// </summary>
        private const float NearViewBy = 5f;
        private const float Footprint = 0.55f;

        /// <summary>
        /// Scratch shared by all horses. The first SlowTurn call in a frame collects every horse
        /// waiting to paint slowly, with its wait, and stamps the horses chosen to paint.
        /// </summary>
        private static int _slowFrame = -1;
        private static readonly List<Horse> SlowHorses = new();
        private static readonly List<float> SlowWaited = new();
        private static readonly List<bool> SlowChosen = new();

        [Tooltip(
            "How willingly it is led - 0 lags on the reins and snatches at the grass, 1 walks on eagerly at its leader's back.")]
        [Range(0f, 1f)]
        public float willing = 0.5f;

        public HorseLook look = new();

        [Tooltip("How much the flies bother it - how often the tail swishes, the ears flick and a foot stamps.")]
        [Range(0f, 1f)]
        public float flies = 0.3f;

        [Tooltip("How often it drops dung, times an hour, at random.")] [Min(0f)]
        public float dung = 10f;

        [Tooltip("Always drawn live, never from its baked sheets - for cutscenes.")]
        public bool alwaysLive;

        private readonly HorseGait _gait = new();
        private readonly HorseMotion _motion = new();
        /// <summary>
        /// Every object that Child, Texture and Build create. Clear destroys them all, so each
        /// rebuild starts from nothing.
        /// </summary>
        private readonly List<Object> _made = new();
        /// <summary>
        /// Starts true so the first Update, or Build through OnEnable, runs Restyle.
        /// </summary>
        private bool _dirty = true;
        private readonly HorsePainter.Scratch _scratch = new();
        private readonly bool[] _sides = new bool[4];
        private float _ears = 0.4f;
        private float _earsWant = 0.4f;
        /// <summary>
        /// Action timers. The value -1 means idle; otherwise each runs from 0 to 1 (for _dunging,
        /// in seconds) and resets to -1 when done.
        /// </summary>
        private float _shaking = -1f;
        private float _tossing = -1f;
        private float _sniffing = -1f;
        private float _stretching = -1f;
        private float _snorting = -1f;
        private float _groomSide = 1f;
        private float _dungAt = -1f;
        private float _dunging = -1f;

        /// <summary>
        /// Smoothed cap on the in-place turn rate. Sense lowers it quickly and raises it slowly as
        /// the gait's Worst value changes.
        /// </summary>
        private float _spotMost = 1.8f;
        /// <summary>
        /// Last Drive time and frame. Driven stays true for 2 frames or 0.25 s after the last
        /// Drive, whichever lasts longer.
        /// </summary>
        private float _drivenAt = float.MinValue;
        private int _drivenFrame = -10;

        /// <summary>
        /// Profiler markers for the step, sense, ask and draw phases, so each shows separately in a
        /// capture.
        /// </summary>
        private static readonly ProfilerMarker DrawMarker = new("Horse.Draw");
        private static readonly ProfilerMarker RiderMarker = new("Horse.Draw Rider");
        private static readonly ProfilerMarker HairMarker = new("Horse.Draw Hair");
        private static readonly ProfilerMarker DrapeMarker = new("Horse.Draw Drape");
        private static readonly ProfilerMarker StepMarker = new("Horse.Step");
        private static readonly ProfilerMarker TreadMarker = new("Horse.Tread");
        private static readonly ProfilerMarker AskMarker = new("Horse.Ask");
        private static readonly ProfilerMarker BuildMarker = new("Horse.Ask Build");
        private static readonly ProfilerMarker PrepareMarker = new("Horse.Ask Prepare");
        private static readonly ProfilerMarker AnchorMarker = new("Horse.Ask Anchor");
        private static readonly ProfilerMarker AnchorHairMarker = new("Horse.Ask Anchor Hair");
        private static readonly ProfilerMarker AnchorDrapeMarker = new("Horse.Ask Anchor Drape");
        private static readonly ProfilerMarker SenseMarker = new("Horse.Sense");
        private static readonly ProfilerMarker FlushMarker = new("Horse.Draw Flush");
        private static readonly ProfilerMarker LayerMarker = new("Horse.Draw Layer");
        private static readonly ProfilerMarker UploadMarker = new("Horse.Draw Upload");

        /// <summary>
        /// Idle behaviour when not moving or steered. NextMood draws one by weight, and Life shapes
        /// the head and ears for it.
        /// </summary>
        private enum Mood
        {
            Stand,
            Graze,
            Doze,
            Look,
            Groom
        }

        /// <summary>
        /// True only when the baked layers are fully faded in, and so the live renderers are off.
        /// </summary>
        public bool DrawnBaked => _bakedShow >= 1f;

        /// <summary>
        /// Camera visibility of whichever renderers are in use. The baked body layer counts only
        /// while baked layers show at all.
        /// </summary>
        private bool Seen => _body.isVisible || _parts.isVisible ||
                             _baked != null && _bakedShow > 0f && _bakedDrawn[0] != null && _bakedDrawn[0].isVisible;

        /// <summary>
        /// Folds every look field that changes which baked sheets, marks or tints apply into one
        /// int. Art and NotBaked use it as a cache key. Float fields are rounded to hundredths, so
        /// a size change smaller than 0.005 gives the same key and Art keeps its current layers.
        /// </summary>
        private int GearKey()
        {
            int key = (int)look.coat * 31 + (int)look.face;
            for (int leg = 0; leg < 4; leg++)
                key = key * 7 + (int)look.Leg(leg);
            key = key * 31 + (look.halter ? 1 : 0) + (look.tack ? 2 : 0) + (look.drape ? 4 : 0) + (look.armour ? 8 : 0) +
                  (look.maneLeft ? 16 : 0);
            key = key * 31 + (int)look.saddle * 997 + (int)look.livery * 89 + (int)look.drapeSkin * 13 + (int)look.drapeColour * 3;
            key = key * 31 + (int)look.drapeSecond * 101 + (int)look.armourSkin * 17 + (int)look.armourFinish * 5 + (int)look.armourColour;
            key = key * 31 + Mathf.RoundToInt(look.size * 100f) + Mathf.RoundToInt(look.heavy * 100f) * 211 +
                  Mathf.RoundToInt(look.neck * 100f) * 307;
            key = key * 31 + Mathf.RoundToInt(look.head * 100f) + Mathf.RoundToInt(look.tail * 100f) * 211 +
                  Mathf.RoundToInt(look.mane * 100f) * 307;
            return key;
        }

        public string BakedSize =>
            Mathf.Approximately(_bakedScale, 1f) ? "" : string.Format(", a baked size scaled {0:F2}", _bakedScale);

        /// <summary>
        /// Explains why the horse is not drawn from sheets, or returns an empty string when it is.
        /// If Art succeeds but the mode is not Baked, the cause is control or alwaysLive. Otherwise
        /// this repeats Art's lookups and lists each missing layer by name.
        /// </summary>
        public string NotBaked()
        {
            if (Art())
                return _mode != HorseLod.Mode.Baked ? "ridden, led, held, down, just let go of or always live" : "";

            // The scale is discarded here because only the presence of layers matters for the
            // message.
            BakedSet set = Nearest(out _);
            if (set == null)
                return Unbaked("no sheets for the build " + HorseArt.KindOf(look) + " at any size");

            BakedLayer body = set.Layer("body");
            // The body sheet must hold either the full look name or at least the plain coat. In
            // the coat-only case, separate mark layers have to exist.
            if (body == null || !body.HasLook(HorseArt.LookOf(look)) && !body.HasLook(look.coat.ToString()))
                return Unbaked("no coat " + HorseArt.LookOf(look));

            int pieces = HorseArt.Pieces(look, Pieces);
            var missing = new System.Text.StringBuilder("missing");
            // Marks are needed only when the body lacks the combined look, the same rule that Art
            // follows.
            int marks = body.HasLook(HorseArt.LookOf(look)) ? 0 : HorseArt.Marks(look, Marks);
            for (int i = 0; i < marks; i++)
            {
                if (set.Layer(Marks[i]) == null)
                    missing.Append(' ').Append(Marks[i]);
            }

            for (int i = 0; i < pieces; i++)
            {
                if (!Pieces[i].optional && set.Layer(Pieces[i].layer) == null)
                    missing.Append(' ').Append(Pieces[i].layer);
            }

            return Unbaked(missing.ToString());
        }

        /// <summary>
        /// Adds a note that slow mode paints the horse in turns, so the message says why the horse
        /// is neither baked nor painted every frame.
        /// </summary>
        private string Unbaked(string why) => _mode == HorseLod.Mode.Slow ? why + " - painted in turns" : why;

        /// <summary>
        /// Finds baked sheets for this build. An exact size match comes first. Otherwise each baked
        /// size is tried and the closest one kept, with scale set to wanted size / sheet size. For
        /// example, look.size 0.95 with sheets at 0.8 and 1.0 picks 1.0 with scale 0.95. On a tie,
        /// the earlier size stays because the test uses &gt;=.
        /// </summary>
        private BakedSet Nearest(out float scale)
        {
            scale = 1f;
            BakedSet exact = BakedSet.Of("Horses", HorseArt.KindOf(look));
            if (exact != null)
                return exact;

            BakedSet best = null;
            float bestOff = float.MaxValue;
            foreach (float size in HorseArt.BakedSizes)
            {
                HorseLook sized = look.Copy();
                sized.size = size;
                BakedSet set = BakedSet.Of("Horses", HorseArt.KindOf(sized));
                if (set == null || Mathf.Abs(size - look.size) >= bestOff)
                    continue;
                best = set;
                bestOff = Mathf.Abs(size - look.size);
                scale = look.size / size;
            }

            return best;
        }

        /// <summary>
        /// Builds the baked layer stack once per GearKey. The body goes at index 0, then mark
        /// layers, then gear pieces, which are tinted ones possibly split into numbered parts ".0"
        /// to ".5". Any required layer that is missing, or a stack past MostLayers, returns false,
        /// and that result stays cached with _artOk false until the look changes.
        /// </summary>
        private bool Art()
        {
            int key = GearKey();
            if (_artFound && key == _artKey)
                return _artOk;

            _artFound = true;
            _artKey = key;
            _artOk = false;
            _set = Nearest(out _bakedScale);
            BakedLayer body = _set?.Layer("body");
            _bodyLook = HorseArt.LookOf(look);
            // The body exists but lacks the combined look, so it falls back to the plain coat and
            // must stack mark layers on top.
            bool marked = body != null && !body.HasLook(_bodyLook);
            if (marked)
                _bodyLook = look.coat.ToString();
            if (body == null || !body.HasLook(_bodyLook))
                return false;

            _bakedLayers[0] = body;
            _bakedTints[0] = Color.white;
            _bakedLooks[0] = body.Look(_bodyLook);
            _bakedLookNames[0] = _bodyLook;
            _layers = 1;
            _seatLayer = null;
            _seatAt = -1;

            int marks = marked ? HorseArt.Marks(look, Marks) : 0;
            for (int i = 0; i < marks; i++)
            {
                BakedLayer mark = _set.Layer(Marks[i]);
                if (mark == null)
                    return false;
                _bakedLayers[_layers] = mark;
                _bakedTints[_layers] = Color.white;
                _bakedLooks[_layers] = 0;
                _bakedLookNames[_layers] = "";
                _layers++;
            }

            int pieces = HorseArt.Pieces(look, Pieces);
            for (int i = 0; i < pieces; i++)
            {
                var piece = Pieces[i];
                // A tinted piece with a ".0" layer is drawn as numbered parts. Each part gets its
                // own tint from the same source, and the run stops at the first missing number.
                if (piece.tint != null && _set.Layer(piece.layer + ".0") != null)
                {
                    for (int part = 0; part < 6; part++)
                    {
                        BakedLayer split = _set.Layer(piece.layer + "." + part);
                        if (split == null)
                            break;
                        if (_layers >= MostLayers)
                            return false;
                        _bakedLayers[_layers] = split;
                        _bakedTints[_layers] = split.TintOf(piece.tint);
                        _bakedLooks[_layers] = 0;
                        _bakedLookNames[_layers] = "";
                        _layers++;
                    }

                    continue;
                }

                BakedLayer layer = _set.Layer(piece.layer);
                if (layer == null)
                {
                    if (!piece.optional)
                        return false;
                    continue;
                }

                // A required tack piece becomes the seat layer. If several match, the last one
                // wins.
                if (!piece.optional && piece.layer.StartsWith("tack."))
                {
                    _seatLayer = layer;
                    _seatAt = _layers;
                }

                if (_layers >= MostLayers)
                    return false;
                _bakedLayers[_layers] = layer;
                _bakedTints[_layers] = piece.tint != null ? layer.TintOf(piece.tint) : Color.white;
                _bakedLooks[_layers] = 0;
                _bakedLookNames[_layers] = "";
                _layers++;
            }

            // Blanks renderers past the new layer count so sprites left from a longer earlier
            // stack do not stay on screen.
            for (int i = _layers; i < _bakedDrawn.Length; i++)
            {
                if (_bakedDrawn[i] != null)
                    _bakedDrawn[i].sprite = null;
                _bakedSprites[i] = null;
            }

            _artOk = true;
            return true;
        }

        /// <summary>
        /// Gathers the control and detail facts and lets HorseLod choose the drawing mode. Sheets
        /// are looked up only in play mode. The network cap is checked only for horses held
        /// elsewhere at above the lowest detail, and an unseen horse always counts as settled.
        /// </summary>
        private HorseLod.Mode Drawing(bool unseen)
        {
            float now = Time.time;
            var facts = new HorseLod.Facts
            {
                Playing = Application.isPlaying,
                AlwaysLive = alwaysLive,
                Down = IsDown,
                Least = Detail.Life == 0,
                RiddenHere = _rider != null && _rider.Live,
                LedHere = Led,
                HeldHere = Driven,
                HeldElsewhere = NetHeld,
                SinceOwn = now - _ownSmoothAt
            };
            facts.Sheets = facts.Playing && Art();
            facts.InCap = facts.HeldElsewhere && !facts.Least && InNetCap();
            facts.Settled = unseen || facts.Sheets && HorseLod.Settled(_turning, _gait.Blend, _yaw, _set.headings);
            if (HorseLod.Own(in facts))
                _ownSmoothAt = now;
            _mode = HorseLod.Of(in facts);
            return _mode;
        }

        /// <summary>
        /// Fades the baked layers toward 1 when the mode is Baked and toward 0 otherwise. It
        /// returns true only when fully baked, after turning off the live renderers, so Update
        /// skips live painting. Reaching 0 hides the baked child, and dropping below 1 wakes live
        /// drawing first.
        /// </summary>
        private bool Baked(float dt)
        {
            float was = _bakedShow;
            _bakedShow = Mathf.MoveTowards(_bakedShow, Drawing(false) == HorseLod.Mode.Baked ? 1f : 0f, dt / FadeFor);
            if (_bakedShow <= 0f)
            {
                if (was > 0f)
                    Hide();
                return false;
            }

            if (was >= 1f && _bakedShow < 1f)
                Wake();
            ShowBaked(dt);
            if (_bakedShow < 1f)
                return false;
            _body.enabled = _parts.enabled = false;
            return true;
        }

        /// <summary>
        /// Offscreen version of Baked. It jumps straight to full or none without fading, and
        /// returns early when the current state already matches the wanted mode.
        /// </summary>
        private void BakedUnseen()
        {
            bool baked = Drawing(true) == HorseLod.Mode.Baked;
            if (baked == (_bakedShow >= 1f) && (baked || _bakedShow <= 0f))
                return;

            if (baked)
            {
                _bakedShow = 1f;
                ShowBaked(0f);
                _body.enabled = _parts.enabled = false;
                return;
            }

            if (_bakedShow >= 1f)
                Wake();
            _bakedShow = 0f;
            Hide();
        }

        /// <summary>
        /// Deactivates the baked child and tells the rider it is no longer on baked art.
        /// </summary>
        private void Hide()
        {
            if (_baked != null)
                _baked.gameObject.SetActive(false);
            if (_rider != null)
                _rider.Baked(false);
        }

        /// <summary>
        /// Brings back live renderers and forces a repaint. _unseen makes the next Draw settle the
        /// hair, which has not stepped while baked.
        /// </summary>
        private void Wake()
        {
            _body.enabled = _parts.enabled = true;
            _unseen = true;
            if (_rider != null)
                _rider.Baked(false);
            Ask(true);
        }

        /// <summary>
        /// Creates the baked child on first use and picks one clip from motion, in this order: gait
        /// while moving, then turning, grazing, recent swish and standing. While moving, the frame
        /// follows gait phase so legs match the steps; otherwise it follows clip time at the clip's
        /// fps. Every layer uses the body's frame and one shared heading.
        /// </summary>
        private void ShowBaked(float dt)
        {
            if (_baked == null)
            {
                _baked = Child("Baked", _drawn);
                _baked.gameObject.AddComponent<SortingGroup>().sortingOrder = 2;
                _bakedHeading = -1;
                _bakedScaleSet = 1f;
                _bakedAt = Vector3.zero;
            }

            if (!_baked.gameObject.activeSelf)
                _baked.gameObject.SetActive(true);

            if (_bakedScale != _bakedScaleSet)
            {
                _bakedScaleSet = _bakedScale;
                _baked.localScale = new Vector3(_bakedScale, _bakedScale, 1f);
            }

            bool moving = Speed > 0.4f;
            string clip;
            if (moving)
            {
                // Until a gait change is half blended, the previous gait's clip keeps playing.
                Gait gait = _gait.Blend < 0.5f ? _gait.was : _gait.gait;
                clip = gait switch
                {
                    Gait.Walk => "walk",
                    Gait.Trot => "trot",
                    Gait.Canter => "canter",
                    _ => "gallop"
                };
            }
            else if (Mathf.Abs(_turning) > 0.25f)
                clip = _turning > 0f ? "turnLeft" : "turnRight";
            else if (Grazing)
                clip = "graze";
            else if (Time.time - _swishedAt < 0.6f)
                clip = "swish";
            else
                clip = "stand";

            // A new clip restarts its clock so standing clips begin at frame 0.
            if (clip != _bakedClip)
            {
                _bakedClip = clip;
                _clipTime = 0f;
            }

            _clipTime += dt;
            for (int i = 0; i < _layers; i++)
                _bakedClips[i] = _bakedLayers[i].Get(clip) ?? _bakedLayers[i].Get("stand");

            int frame = 0;
            BakedLayer.Clip bodyClip = _bakedClips[0];
            if (bodyClip != null)
            {
                // For example, phase 0.5 on an 8-frame clip gives (int)4.5 = frame 4, and phase
                // 0.95 gives (int)8.1 = 8, which wraps to 0. Non-looping clips are held on their
                // last frame.
                frame = moving
                    ? (int)(_gait.phase * bodyClip.count + 0.5f) % bodyClip.count
                    : (int)(_clipTime * bodyClip.fps);
                if (!bodyClip.loop)
                    frame = Mathf.Min(frame, bodyClip.count - 1);
            }

            // BakedSheets.Together picks the heading that all layers share, starting from the
            // sheet heading nearest the current yaw.
            int heading = BakedSheets.Together(_bakedLayers, _bakedLooks, _bakedClips, _layers, _set.Heading(_yaw), true);
            for (int i = 0; i < _layers; i++)
            {
                SpriteRenderer drawn = Layer(i);
                Sprite sprite = BakedSheets.Frame(_bakedLayers[i], _bakedLookNames[i], _bakedClips[i], frame, heading, true);
                // The sprite is reassigned only when it changes, avoiding renderer updates on
                // unchanged frames.
                if (!ReferenceEquals(sprite, _bakedSprites[i]))
                {
                    _bakedSprites[i] = sprite;
                    drawn.sprite = sprite;
                }

                Color tint = _bakedTints[i];
                tint.a = _bakedShow;
                Color shown = _bakedColours[i];
                // Alpha carries the fade amount. The colour is written only when a channel differs
                // from the last colour set.
                if (tint.r != shown.r || tint.g != shown.g || tint.b != shown.b || tint.a != shown.a)
                {
                    _bakedColours[i] = tint;
                    drawn.color = tint;
                }
            }

            // Lowest screen y of the four feet. The Horse child drops by this amount and the baked
            // and lifted children rise by the same, so the sorting pivot sits at the front-most
            // foot while the art does not move.
            float low = 0f;
            float cos = Mathf.Cos(_yaw);
            float sin = Mathf.Sin(_yaw);
            float unit = Unit;
            for (int leg = 0; leg < 4; leg++)
                low = Mathf.Min(low, Placed(_gait.feet[leg].at, cos, sin).y * unit);

            var lift = new Vector3(0f, -low + 0.02f, 0f);
            Put(_drawn, ref _drawnAt, new Vector3(0f, low - 0.02f, 0f));
            Put(_baked, ref _bakedAt, lift);
            // Yaw snapped to the drawn heading. For example, heading 3 of 16 gives 3 * 2π / 16 ≈
            // 1.178 rad, and Projected and the rider use this yaw while fully baked.
            _bakedYaw = heading * Mathf.PI * 2f / _set.headings;
            if (_bakedShow >= 1f)
            {
                Put(_lifted, ref _liftedAt, lift);
                _bob = 0f;
                // Light volumes are refitted only when the baked heading steps, not every frame.
                if (heading != _bakedHeading)
                {
                    _bakedHeading = heading;
                    FitLight(_yaw);
                }

                SeatRider(dt, heading, frame);
            }
        }

        /// <summary>
        /// Writes the local position only when it changed. The cached value in was must stay in
        /// step with every write that goes through here.
        /// </summary>
        private static void Put(Transform t, ref Vector3 was, Vector3 at)
        {
            if (at.x == was.x && at.y == was.y && at.z == was.z)
                return;
            was = at;
            t.localPosition = at;
        }

        public float DrawnYaw => _bakedShow >= 1f ? _bakedYaw : _paintedYaw;

        /// <summary>
        /// Once fully baked without a rider, _painted no longer updates, so points come from the
        /// live pose with motion applied and tiny values flushed. Otherwise the last painted pose
        /// is used.
        /// </summary>
        private HorsePose DrawnPose => _bakedShow >= 1f && _rider == null ? Flushed(_motion.On(_pose)) : _painted;

        /// <summary>
        /// Steps the rider against the baked horse. If the seat layer has a seat point for this
        /// clip, frame and heading, the rider is offset by that point (scaled to the sheet) minus
        /// the seat point projected from the model. The offset is divided by 24 pixels per world
        /// unit.
        /// </summary>
        private void SeatRider(float dt, int heading, int frame)
        {
            if (_rider == null)
                return;
            float yaw = _bakedYaw;
            if (!_rider.Step(dt, look, _painted, yaw, _gait, Speed, Unit, 0f, _turning, false, _hair, _drape, _shape, Scale))
                return;
            _rider.Baked(true);
            _rider.Place(yaw, Scale, Unit, null, null);
            if (_seatLayer != null && _seatLayer.PointOf(_bakedClips[_seatAt], frame, heading, out Vector2 seat))
            {
                Vector2 drawnSeat = HorsePainter.Project(HorseModel.Spine(_painted, HorseTack.Of(look.saddle).seat), yaw) * Scale;
                // For example, a sheet seat of (10, 30) px at scale 1 against a model seat of (10,
                // 24) px gives an offset of (0, 6) / 24 = 0.25 units up.
                _rider.transform.localPosition = (seat * _bakedScale - drawnSeat) / 24f;
                return;
            }

            _rider.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Creates baked layer renderers on first use, ordered by index so gear draws over the
        /// body. Each shares the live body's material and joins the trunk and head light volumes.
        /// </summary>
        private SpriteRenderer Layer(int i)
        {
            if (_bakedDrawn[i] != null)
                return _bakedDrawn[i];
            SpriteRenderer drawn = Child(i == 0 ? "Body" : "Gear " + i, _baked).gameObject.AddComponent<SpriteRenderer>();
            drawn.spriteSortPoint = SpriteSortPoint.Pivot;
            drawn.sortingOrder = i;
            drawn.sharedMaterial = _body.sharedMaterial;
            _bakedDrawn[i] = drawn;
            _bakedSprites[i] = null;
            _bakedColours[i] = Color.white;
            if (_trunkLight != null)
                _trunkLight.sprites.Add(drawn);
            if (_headLight != null)
                _headLight.sprites.Add(drawn);
            return drawn;
        }

        public Transform LedBy => _leadBy;

        public bool Led => _leadBy != null;

        private bool Snatching => Led && Time.time < _snatchUntil;

        /// <summary>
        /// Starts or refreshes a lead. Trail state and the first snatch timer reset only when the
        /// leader changes, so calling again with the same leader just swaps the hand. inHand puts
        /// the reins fully in at once, with no 0.3 s blend.
        /// </summary>
        public void Lead(Transform by, Transform hand, bool inHand = false)
        {
            if (_leadBy != by)
            {
                _markedAt = _leadWas = by.position;
                _leadGoing = Vector2.zero;
                _trail.Clear();
                _trailing = false;
                _setOffAt = -1f;
                _snatchAt = Time.time + Rate(SnatchRate);
                if (inHand)
                    _reinsIn = 1f;
            }

            _leadBy = by;
            _leadHand = hand;
            _runOn = -1f;
            _going = false;
        }

        /// <summary>
        /// Ends a lead. Home moves to the current spot, so later wandering centres where the horse
        /// was let go.
        /// </summary>
        public void Unlead()
        {
            if (_leadBy is null)
                return;
            _leadBy = null;
            _leadHand = null;
            _trail.Clear();
            _trailing = false;
            _snatchUntil = -1f;
            _home = transform.position;
        }

        /// <summary>
        /// Local-unit distance from the spine segment. For example, local (1.0, 0.2) clamps x to
        /// 0.45, leaving (0.55, 0.2), which has a length of about 0.585.
        /// </summary>
        public float Spread(Vector2 world)
        {
            Vector2 local = ToLocal(world);
            return new Vector2(local.x - Mathf.Clamp(local.x, SpineBack, SpineFront), local.y).magnitude;
        }

        /// <summary>
        /// 1 means the rein is fully stretched between mouth and point; values above 1 mean the
        /// point is past reach.
        /// </summary>
        public float ReinPull(Vector2 world) => Vector2.Distance(MouthGround, world) / (ReinReach * Unit);

        public Vector2 MouthGround
        {
            get
            {
                Vector3 bit = Bit();
                return ToWorld(new Vector2(bit.x, bit.z));
            }
        }

        public Vector2 Mouth => Projected(Bit());

        /// <summary>
        /// Bit position as the midpoint between the two rein rings on the current drawn head.
        /// </summary>
        private Vector3 Bit()
        {
            HorseModel.HeadFrame head = HorseModel.HeadOf(look, DrawnPose);
            return (HorseTack.Ring(head, -1f) + HorseTack.Ring(head, 1f)) * 0.5f;
        }

        /// <summary>
        /// Snatches per minute, from 4 at willing 0 down to 0.4 at willing 1.
        /// </summary>
        private float SnatchRate => Mathf.Lerp(4f, 0.4f, willing);

        /// <summary>
        /// Leads the horse along the crumb trail toward a point beside the leader while holding a
        /// gap. Slack beyond that gap makes the horse set off after a delay that shrinks with
        /// willingness, or at once if the rein is tight. The pace chases the leader's speed plus a
        /// catch-up share and eases off as the slack closes.
        /// </summary>
        private void Follow(float dt)
        {
            float now = Time.time;
            float unit = Unit;
            Vector2 at = transform.position;
            Vector2 leader = _leadBy.position;
            Mark(leader, dt);
            Vector2 chest = ToWorld(new Vector2(Chest, 0f));
            Vector2 end = Beside(leader);
            Passed(chest, end);
            float along = Along(chest, end);
            _tight = ReinPull(leader);
            // When the horse is right by the leader, or the trail runs 0.8 units longer than a
            // straight line, it drops the trail and measures straight.
            if (Spread(leader) < LeadNear || along > Vector2.Distance(chest, end) + 0.8f * unit)
            {
                _trail.Clear();
                along = Vector2.Distance(chest, end);
            }

            float leaderSpeed = _leadGoing.magnitude;
            // For example, willing 0.5 scales Behind by 0.975 to about 0.93 local units, and a
            // leader at 2 units/s adds 2 * 0.265 = 0.53, so a faster leader is followed from
            // further back.
            float keep = Behind * Mathf.Lerp(1.1f, 0.85f, willing) * unit + leaderSpeed * Mathf.Lerp(0.35f, 0.18f, willing);
            float slack = along - keep;
            if (slack <= 0f)
            {
                _trailing = false;
                _setOffAt = -1f;
            }
            else if (!_trailing && slack > 0.15f * unit)
            {
                if (_setOffAt < 0f)
                    _setOffAt = now + Mathf.Lerp(0.8f, 0.25f, willing) * Random.Range(0.7f, 1.3f);
                if (now >= _setOffAt || _tight > 0.85f)
                {
                    _trailing = true;
                    _setOffAt = -1f;
                }
            }

            Snatch(now);
            if (!_trailing || Snatching)
            {
                _driveWay = Vector2.zero;
                _drivePace = 0f;
            }
            else
            {
                // Aims 0.45 units ahead along the trail, plus more as pacing grows, so the horse
                // cuts smoothly round crumbs.
                _driveWay = Ahead(chest, end, 0.45f * unit + 0.25f * _pacing * Across()) - at;
                float catchUp = Mathf.Min(1.2f * slack, 0.15f * leaderSpeed + 0.6f);
                // The cap of sqrt(18 * slack) brakes the approach. For example, 0.5 units of slack
                // allows at most 3.
                float pace = Mathf.Min(leaderSpeed + catchUp, Mathf.Sqrt(18f * slack));
                if (_tight < 0.7f)
                    pace *= Mathf.Lerp(0.85f, 1f, willing);
                // Screen pace is turned into pacing units by dividing by Across, then clamped to
                // 0.6 .. LedTop so a trailing horse never stalls.
                _drivePace = Mathf.Clamp(pace / Across(), 0.6f, LedTop);
            }

            // Marks the horse as driven so Grazing, Life and NextMood treat it as handled.
            _drivenAt = now;
            Ride(dt, true);
        }

        private float Across() => Facing.magnitude;

        /// <summary>
        /// Moves pacing toward a target at the led speed-up or brake rate.
        /// </summary>
        private float LedPacing(float pace, float dt) =>
            Mathf.MoveTowards(_pacing, pace, (pace > _pacing ? LedSpeedUp : LedBrake) / Across() * dt);

        /// <summary>
        /// Smooths the leader's velocity with a rate of 8/s. After each Crumb of movement it
        /// records the leader's heading and drops a crumb beside the new spot, keeping at most
        /// Crumbs.
        /// </summary>
        private void Mark(Vector2 by, float dt)
        {
            _leadGoing = Vector2.Lerp(_leadGoing, (by - _leadWas) / dt, 1f - Mathf.Exp(-8f * dt));
            _leadWas = by;
            Vector2 moved = by - _markedAt;
            if (moved.magnitude < Crumb)
                return;
            _leadWay = moved.normalized;
            _markedAt = by;
            _trail.Add(Beside(by));
            if (_trail.Count > Crumbs)
                _trail.RemoveAt(0);
        }

        /// <summary>
        /// Offsets to the right of the leader's way by Aside units. A leader heading right, (1, 0),
        /// puts the point at (0, -1) times the offset, below it on screen.
        /// </summary>
        private Vector2 Beside(Vector2 by) => by + new Vector2(_leadWay.y, -_leadWay.x) * (Aside * Unit);

        /// <summary>
        /// Removes leading crumbs that the chest has reached (within 0.2 units) or passed, meaning
        /// the chest is already nearer the next point than that point is to the crumb.
        /// </summary>
        private void Passed(Vector2 chest, Vector2 end)
        {
            while (_trail.Count > 0)
            {
                Vector2 next = _trail[0];
                Vector2 after = _trail.Count > 1 ? _trail[1] : end;
                if (Vector2.Distance(next, chest) > 0.2f * Unit &&
                    Vector2.Distance(after, chest) > Vector2.Distance(after, next))
                    break;
                _trail.RemoveAt(0);
            }
        }

        /// <summary>
        /// Path length from the chest through every crumb to the end point.
        /// </summary>
        private float Along(Vector2 chest, Vector2 end)
        {
            float length = 0f;
            Vector2 from = chest;
            foreach (Vector2 crumb in _trail)
            {
                length += Vector2.Distance(from, crumb);
                from = crumb;
            }

            return length + Vector2.Distance(from, end);
        }

        /// <summary>
        /// Walks far units along chest, crumbs, end and interpolates inside the segment it lands
        /// in. Going past the end returns the end. The 1e-05 floor avoids dividing by a zero-length
        /// segment.
        /// </summary>
        private Vector2 Ahead(Vector2 chest, Vector2 end, float far)
        {
            Vector2 from = chest;
            for (int i = 0; i <= _trail.Count; i++)
            {
                Vector2 to = i < _trail.Count ? _trail[i] : end;
                float length = Vector2.Distance(from, to);
                if (length >= far)
                    return Vector2.Lerp(from, to, far / Mathf.Max(length, 1e-05f));
                far -= length;
                from = to;
            }

            return end;
        }

        /// <summary>
        /// Cuts a snatch short when the rein goes tight, and starts a head toss. When a snatch
        /// ends, the horse chews for 2 to 4 s. A new snatch is tried at exponential intervals and
        /// starts only while trailing slowly on a slack rein with grass at the mouth.
        /// </summary>
        private void Snatch(float t)
        {
            if (_snatchUntil >= 0f)
            {
                if (_tight > 0.9f && t < _snatchUntil)
                {
                    _snatchUntil = t;
                    _tossing = 0f;
                }

                if (t < _snatchUntil)
                    return;
                _snatchUntil = -1f;
                _chewUntil = t + Random.Range(2f, 4f);
            }

            if (t < _snatchAt)
                return;
            _snatchAt = t + Rate(SnatchRate);
            if (_trailing && Speed < Paced(2.6f) && _tight < 0.7f && Environment.Grass.GrowsAt(MouthGround))
                _snatchUntil = t + Random.Range(1f, 3f);
        }

        /// <summary>
        /// Overrides the head for a led horse. Snatching drops it to the grass. Otherwise chewing
        /// nods the head, and a rein pull from 0.8 to 1 blends the neck up and the head toward the
        /// leader.
        /// </summary>
        private void LedHead(float t, ref float neck, ref float turn, ref float nod)
        {
            if (!Led)
                return;
            if (Snatching)
            {
                neck = -1f;
                turn = 0.08f * Mathf.Sin(t * 1.3f);
                nod = Mathf.Sin(t * 7f) > 0.7f ? 0.4f : 0f;
                _earsWant = 0.1f;
                return;
            }

            if (t < _chewUntil)
                nod += 0.15f * Mathf.Sin(t * 13f);
            float pull = Mathf.InverseLerp(0.8f, 1f, _tight);
            if (pull <= 0f)
                return;
            neck = Mathf.Lerp(neck, Mathf.Max(neck, 0.2f), pull);
            turn = Mathf.Lerp(turn, Mathf.Clamp(Off(_leadBy.position) / 0.95f, -1f, 1f), pull);
            _earsWant = Mathf.Lerp(_earsWant, 0.9f, pull);
        }

        /// <summary>
        /// Blends the rein ends from the neck hook to the leader's hand with a smoothstep over 0.3
        /// s, bowing them upward mid-blend, then hands both ends to the hair. A rider zeroes the
        /// blend because the rider handles the reins. The rein length is slack for a standing
        /// horse, shorter when moving or blending, and exact when tight.
        /// </summary>
        private void Reins(float dt, float yaw)
        {
            if (_rider != null)
            {
                _reinsIn = 0f;
                return;
            }

            bool held = Led && _leadHand != null;
            if (held)
                _handHeld = OwnPoint(_leadHand.position, _leadBy.position, yaw);
            else if (_reinsIn <= 0f)
                return;

            _reinsIn = Mathf.MoveTowards(_reinsIn, held ? 1f : 0f, dt / 0.3f);
            if (_reinsIn <= 0f)
            {
                _hair.Free();
                return;
            }

            float blend = _reinsIn * _reinsIn * (3f - 2f * _reinsIn);
            Vector3 arc = Vector3.up * (0.12f * Mathf.Sin(blend * Mathf.PI));
            var apart = new Vector3(0f, 0f, 0.025f);
            float length = _reinsIn < 1f ? 1.04f : _tight >= 1f ? 1f : Speed > 0.4f ? 1.04f : 1.1f;
            _hair.Hold(Vector3.Lerp(HorseModel.Spine(_painted, Cut.hook - apart), _handHeld, blend) + arc,
                Vector3.Lerp(HorseModel.Spine(_painted, Cut.hook + apart), _handHeld, blend) + arc, length);
        }

        /// <summary>
        /// Turns a world hand point into horse-local 3D. The ground point beneath gives x and z in
        /// the horse's frame, and height is the hand's screen rise above that ground, less the
        /// drawn bob, in local units.
        /// </summary>
        private Vector3 OwnPoint(Vector2 world, Vector2 ground, float yaw)
        {
            Vector2 off = ground - (Vector2)transform.position;
            Vector2 flat = new Vector2(off.x, off.y / 0.4f) / Unit;
            float cos = Mathf.Cos(-yaw);
            float sin = Mathf.Sin(-yaw);
            return new Vector3(flat.x * cos - flat.y * sin, (world.y - ground.y - _bob) / Unit, flat.x * sin + flat.y * cos);
        }

        public bool NetDriven { get; private set; }

        public byte NetGait => (byte)Gait;

        /// <summary>
        /// Switching network control either way drops the last net heading, any wander trip and any
        /// flight.
        /// </summary>
        public void NetDrive(bool on)
        {
            if (NetDriven == on)
                return;
            NetDriven = on;
            _netHas = false;
            _going = false;
            _runOn = -1f;
        }

        /// <summary>
        /// Moves both the rigidbody and the transform so physics and drawing agree, and keeps the
        /// transform's z.
        /// </summary>
        public void NetPlace(Vector2 at, float heading)
        {
            if (_rb != null)
                _rb.position = at;
            transform.position = new Vector3(at.x, at.y, transform.position.z);
            _netHeading = heading;
            _netHas = true;
        }

        public void NetRestyle()
        {
            _dirty = true;
        }

        /// <summary>
        /// Only when nearly still (0.25 or less) does the horse turn toward the network heading, at
        /// up to 240°/s. While moving, Sense steers by velocity.
        /// </summary>
        private void NetFace(float dt)
        {
            if (!_netHas || Speed > 0.25f)
                return;
            _yaw = Mathf.MoveTowardsAngle(_yaw * Mathf.Rad2Deg, _netHeading * Mathf.Rad2Deg, 240f * dt) * Mathf.Deg2Rad;
        }

        public bool NetHeld { get; internal set; }

        /// <summary>
        /// The first call in a frame collects every active network-held horse with its distance
        /// from the view centre. HorseLod.Nearest then marks which ones fit the cap for the current
        /// detail. Later calls in the same frame just read their own stamp.
        /// </summary>
        private bool InNetCap()
        {
            int frame = Time.frameCount;
            if (_capFrame != frame)
            {
                _capFrame = frame;
                HeldHorses.Clear();
                HeldFar.Clear();
                HeldSmooth.Clear();
                Vector2 centre = Environment.ViewLod.Seen.center;
                foreach (Horse horse in All)
                {
                    if (horse == null || !horse.NetHeld || !horse.isActiveAndEnabled)
                        continue;
                    HeldHorses.Add(horse);
                    HeldFar.Add(Vector2.Distance(horse.transform.position, centre));
                    HeldSmooth.Add(horse._mode == HorseLod.Mode.Smooth);
                }

                HorseLod.Nearest(HeldFar, HeldSmooth, HorseLod.Cap(Detail.Life), HeldChosen);
                for (int i = 0; i < HeldHorses.Count; i++)
                {
                    if (HeldChosen[i])
                        HeldHorses[i]._cappedFrame = frame;
                }

                HeldHorses.Clear();
            }

            return _cappedFrame == frame;
        }

        /// <summary>
        /// Clears the shared budget lists at subsystem registration, so stale entries do not carry
        /// into a new play session when statics survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetBudget()
        {
            HeldHorses.Clear();
            HeldFar.Clear();
            HeldSmooth.Clear();
            HeldChosen.Clear();
            _capFrame = -1;
        }

        public Gait Gait => _gait.gait;

        public float Heading => _yaw;

        public Vector2 Velocity => _velocity;

        public Character RiddenBy { get; set; }

        public Vector2 HoofAt(int leg) => ToWorld(_gait.feet[leg].at);

        public bool LeftLead => _gait.leftLead;

        internal HorseGait Steps => _gait;

        internal HorseFall Fallen => _fall;

        public float Spent => _spent;

        public float Breaths => _breath / (2f * Mathf.PI);

        /// <summary>
        /// True for a grazing mood (if free, or if led), or during a snatch. It is false when down,
        /// moving, or under a live rider.
        /// </summary>
        public bool Grazing =>
            (_mood == Mood.Graze && (!Driven || Led) || Snatching) && !IsDown && Speed < 0.4f &&
            (_rider == null || !_rider.Live);

        public float Speed => OverGround(_velocity).magnitude;

        /// <summary>
        /// Turns screen velocity into ground speed. y is unsquashed and the result scaled by seen /
        /// (seen / real)^0.65. Moving 0.4/s straight up the screen gives 0.4 / 0.551 ≈ 0.73, and
        /// moving sideways stays unchanged. This is the exact inverse of Facing * pacing, so Speed
        /// equals pacing whichever way the horse faces.
        /// </summary>
        private static Vector2 OverGround(Vector2 moved)
        {
            var flat = new Vector2(moved.x, moved.y / 0.4f);
            float seen = moved.magnitude;
            float real = flat.magnitude;
            if (real < 1e-05f)
                return Vector2.zero;
            return flat / real * (seen / Mathf.Pow(seen / real, Foreshorten));
        }

        /// <summary>
        /// Screen-space facing with the same softened squash. Its length is 1 when facing sideways
        /// and about 0.551 when facing up or down the screen.
        /// </summary>
        private Vector2 Facing
        {
            get
            {
                var way = new Vector2(Mathf.Cos(_yaw), Mathf.Sin(_yaw) * 0.4f);
                float length = way.magnitude;
                return way / length * Mathf.Pow(length, Foreshorten);
            }
        }

        /// <summary>
        /// World size of one model unit. Sprites are made at 24 pixels per unit, and a model unit
        /// is 31 * size pixels, so size 1 gives about 1.29.
        /// </summary>
        private float Unit => 31f * look.size / 24f;

        private float Scale => 31f * look.size;

        /// <summary>
        /// True within 2 frames or 0.25 s of the last Drive, so a caller that drives every frame
        /// keeps control through frame hitches.
        /// </summary>
        private bool Driven => Time.frameCount - _drivenFrame <= 2 || Time.time - _drivenAt < 0.25f;

        public bool IsDown => _fall != null && _fall.Down;

        public bool IsDead => _fall != null && _fall.Down && _fall.Dead;

        public Drops.Body DropBody => new Drops.Body("Horse", false, false, false, false);

        public void Kill(Vector2 from, float strength = 1f)
        {
            GoDown(from, strength, true);
        }

        public void KnockDown(Vector2 from, float strength = 1f)
        {
            GoDown(from, strength, false);
        }

        public void GetUp()
        {
            if (IsDown)
                _fall.Rise();
        }

        private void Gasped()
        {
            _sounds?.Gasped();
        }

        /// <summary>
        /// Starts the fall, creating HorseFall on first use. A repeat blow while down is ignored
        /// unless it kills a horse that was only knocked down, or the fall has reached phase index
        /// 6. The hit point goes into the horse's frame and forward ground speed carries into the
        /// fall. Drops spawn only on the first death.
        /// </summary>
        private void GoDown(Vector2 from, float strength, bool dead)
        {
            if (_fall == null)
                _fall = new HorseFall(look);
            if (_fall.Down && (_fall.Dead || !dead) && (int)_fall.phase < 6)
                return;

            if (dead && !IsDead)
                Drops.Fall(DropBody, transform.position, (Vector2)transform.position - from, DropTable.When.Killed, 0.3f);

            float cos = Mathf.Cos(-_yaw);
            float sin = Mathf.Sin(-_yaw);
            Vector2 off = from - (Vector2)transform.position;
            var flat = new Vector2(off.x, off.y / 0.4f);
            var local = new Vector2(flat.x * cos - flat.y * sin, flat.x * sin + flat.y * cos);
            Vector2 over = OverGround(_velocity);
            float forward = (over.x * Mathf.Cos(_yaw) + over.y * Mathf.Sin(_yaw)) / Unit;
            _fall.Start(_motion.On(_pose), local, strength, dead, Mathf.Max(0f, forward), Random.Range(0, int.MaxValue));
            // Removing before adding keeps exactly one Gasped handler across repeated falls on the
            // same HorseFall.
            _fall.Gasped -= Gasped;
            _fall.Gasped += Gasped;
            _sounds?.Downed(dead, strength);
            _dunging = -1f;
            _tailUp = 0f;
            _motion.Still();
            _gait.Calm();
            // Motion, gait and steering are zeroed so getting up starts from rest.
            _pacing = _pacingV = _spin = _spinV = _aim = 0f;
            _turning = 0f;
            _velocity = Vector2.zero;
            Set(Vector2.zero);
        }

        /// <summary>
        /// True after the dead horse has lain still for SleepAfter seconds: not sliding, drape
        /// asleep, not regeared, not moved since last frame, and no wind at its spot. Any change
        /// resets the count.
        /// </summary>
        private bool Sleeping(float dt)
        {
            Vector2 at = transform.position;
            bool still = IsDown && _fall.Dead && !_fall.Moving && (_drape == null || _drape.Asleep) && !_retacked &&
                         at == _was && Wind(at) == Vector3.zero;
            _stillFor = still ? _stillFor + dt : 0f;
            return _stillFor >= SleepAfter;
        }

        /// <summary>
        /// Steps the fall and moves the body by its slide, through physics if dynamic and otherwise
        /// through Move. On the frame the fall ends, the lying head pose is copied into the
        /// standing pose with zeroed velocities so the springs start where the fall left off.
        /// </summary>
        private void Lie(float dt)
        {
            HorsePose lying = _fall.On(_pose);
            _fall.Step(dt, _gait, out Vector2 slid);
            Vector2 moved = Placed(slid, Mathf.Cos(_yaw), Mathf.Sin(_yaw)) * Unit;
            if (_rb != null && _rb.bodyType == RigidbodyType2D.Dynamic)
                _rb.position += moved;
            else
                Move(moved / dt, dt);
            _was = transform.position;
            _velocity = Vector2.zero;
            _stepped = Vector2.zero;
            _shift = Vector2.zero;
            _turning = 0f;
            _ears = _fall.ears;
            Set(Vector2.zero);
            if (!_fall.Down)
            {
                _yawBefore = _yaw;
                _earsWant = _ears;
                _pose.neck = lying.neck;
                _pose.turn = lying.turn;
                _pose.nod = lying.nod;
                _pose.bend = 0f;
                _neckV = _turnV = _nodV = _bendV = 0f;
            }
        }

        /// <summary>
        /// Each gear changer does nothing if the look already matches. Otherwise it refreshes
        /// style, colours and hair, and sets _retacked so the next Ask repaints and Art rechecks
        /// its key.
        /// </summary>
        public void Tack(bool on, Saddle saddle, Livery livery)
        {
            if (look.tack == on && look.saddle == saddle && look.livery == livery)
                return;
            look.tack = on;
            look.saddle = saddle;
            look.livery = livery;
            _style = Style();
            _colours = look.Colours();
            _hair?.Retack(look);
            _retacked = true;
        }

        public void Drape(bool on, DrapeSkin skin)
        {
            if (look.drape == on && look.drapeSkin == skin)
                return;
            look.drape = on;
            look.drapeSkin = skin;
            _style = Style();
            _colours = look.Colours();
            _hair?.Retack(look);
            _drape = on ? new HorseDrape(look) : null;
            if (_hair != null)
                _hair.drape = _drape;
            _retacked = true;
        }

        /// <summary>
        /// Turns on a halved drape in two liveries and always builds a fresh drape, because the
        /// colours live in the look it copies.
        /// </summary>
        public void Caparison(Livery first, Livery second)
        {
            if (look.drape && look.drapeSkin == DrapeSkin.Halved && look.drapeColour == first && look.drapeSecond == second)
                return;
            look.drape = true;
            look.drapeSkin = DrapeSkin.Halved;
            look.drapeColour = first;
            look.drapeSecond = second;
            _style = Style();
            _colours = look.Colours();
            _hair?.Retack(look);
            _drape = new HorseDrape(look);
            if (_hair != null)
                _hair.drape = _drape;
            _retacked = true;
        }

        /// <summary>
        /// An existing drape is rebuilt so it takes in the new armour.
        /// </summary>
        public void Armour(bool on, ArmourSkin skin, ArmourFinish finish)
        {
            if (look.armour == on && look.armourSkin == skin && look.armourFinish == finish)
                return;
            look.armour = on;
            look.armourSkin = skin;
            look.armourFinish = finish;
            _style = Style();
            _colours = look.Colours();
            _hair?.Retack(look);
            if (_drape != null)
            {
                _drape = new HorseDrape(look);
                if (_hair != null)
                    _hair.drape = _drape;
            }

            _retacked = true;
        }

        public HorseRider Rider => _rider;

        public Transform Lifted => _lifted;

        public SpriteRenderer BodyDrawn => _body;

        public float PixelScale => Scale;

        /// <summary>
        /// Unseats any previous rider first. The new rider is attached only once Build has made the
        /// lifted child, and Build seats it otherwise.
        /// </summary>
        public void Ride(HorseRider rider)
        {
            if (_rider == rider)
                return;
            Unride();
            _rider = rider;
            if (_rider != null && _lifted != null)
                Seat();
        }

        /// <summary>
        /// Lands the two legs on one side. Legs 1 and 3 are used for a positive side, and legs 0
        /// and 2 otherwise.
        /// </summary>
        public void Jolt(float side, float strength)
        {
            _motion.Landed(side > 0f ? 1 : 0, strength);
            _motion.Landed(side > 0f ? 3 : 2, strength);
        }

        public HorseSounds Sounds => _sounds;

        /// <summary>
        /// Makes the horse stare at a spot for the given time and cancels any flight fright. It is
        /// ignored while down.
        /// </summary>
        public void Notice(Vector2 at, float seconds)
        {
            if (IsDown)
                return;
            _mood = Mood.Look;
            _moodUntil = Time.time + seconds;
            _lookAt = at;
            _fright = 0f;
            _runFor = 0f;
        }

        /// <summary>
        /// -1 when facing right of vertical, 1 otherwise.
        /// </summary>
        public float NearSide => Mathf.Cos(_yaw) >= 0f ? -1f : 1f;

        public float FallSide => _fall == null || !_fall.Down ? 0f : _fall.Side;

        public float UnitSize => Unit;

        public float Withers => Unit * 1.45f;

        public float Paced(float speed) => speed * _gait.Faster;

        public float HalfWidth => 0.2f * HorseModel.Width(look);

        public TackCut Cut => HorseTack.Of(look.saddle);

        public bool CanBeRidden => look.tack && HorseTack.Of(look.saddle).Ridden && !IsDown;

        public bool Reined => look.tack && HorseTack.Of(look.saddle).reins;

        public bool Held => Driven;

        public float Turning => _turning;

        public float Phase => _gait.phase;

        public Gait GaitWas => _gait.was;

        public float GaitBlend => _gait.Blend;

        public float Pacing => _pacing;

        /// <summary>
        /// Local x is forward and y is toward the horse's left side, both in model units. The point
        /// is rotated by yaw, squashed and scaled into the world.
        /// </summary>
        public Vector2 ToWorld(Vector2 local) =>
            (Vector2)transform.position + Placed(local, Mathf.Cos(_yaw), Mathf.Sin(_yaw)) * Unit;

        /// <summary>
        /// Inverse of ToWorld. For example, a horse at the origin with yaw 0 and Unit 1.29 maps
        /// world (1.29, 0.4) to flat (1.29, 1) / 1.29 = local (1, 0.775).
        /// </summary>
        public Vector2 ToLocal(Vector2 world)
        {
            Vector2 off = world - (Vector2)transform.position;
            Vector2 flat = new Vector2(off.x, off.y / 0.4f) / Unit;
            float cos = Mathf.Cos(-_yaw);
            float sin = Mathf.Sin(-_yaw);
            return new Vector2(flat.x * cos - flat.y * sin, flat.x * sin + flat.y * cos);
        }

        public Vector2 WayToWorld(Vector2 local) => Placed(local, Mathf.Cos(_yaw), Mathf.Sin(_yaw));

        public float SideOf(Vector2 world) => ToLocal(world).y >= 0f ? 1f : -1f;

        /// <summary>
        /// Screen point of a spot on the drawn body, following whatever pose and yaw are on screen.
        /// </summary>
        public Vector2 DrawnAt(Vector3 local) => Projected(HorseModel.Spine(DrawnPose, local));

        private Vector2 Projected(Vector3 drawn) =>
            (Vector2)transform.position + new Vector2(0f, _bob) + HorsePainter.Project(drawn, DrawnYaw) * Unit;

        public float HeightOf(Vector3 local) => HorseModel.Spine(DrawnPose, local).y * Unit + _bob;

        /// <summary>
        /// Ground spot beside the saddle bar, 0.14 units past the flank, on the side given by the
        /// sign.
        /// </summary>
        public Vector2 MountSpot(float side)
        {
            TackCut cut = Cut;
            return ToWorld(new Vector2(cut.bar.x - 0.04f, Mathf.Sign(side) * (HalfWidth + 0.14f)));
        }

        /// <summary>
        /// With a rider, this follows the rider's tread points. Otherwise it hangs from the saddle
        /// bar by the leather length.
        /// </summary>
        public Vector2 StirrupAt(float side)
        {
            if (_rider != null)
                return Projected(side > 0f ? _rider.TreadLeft : _rider.TreadRight);
            TackCut cut = Cut;
            return DrawnAt(cut.bar + new Vector3(0f, -cut.leather, Mathf.Sign(side) * (HalfWidth + 0.02f)));
        }

        /// <summary>
        /// Counts as driven to a standstill, and stops stamping for 0.1 s.
        /// </summary>
        public void Hold()
        {
            Drive(Vector2.zero, 0f);
            _stillAt = Time.time;
        }

        /// <summary>
        /// The side load is held only while refreshed. Life ignores it 0.1 s after the last call.
        /// </summary>
        public void Bear(float side, float weight)
        {
            _bear = Mathf.Clamp(side, -1f, 1f) * Mathf.Clamp01(weight);
            _bearAt = Time.time;
        }

        /// <summary>
        /// Lets go and sets the horse running from a point. The flight pace is the larger of the
        /// current pacing and fright * 9 (scaled by gait), for 2 to 4 s times fright. With fright
        /// 0, the horse coasts off at its current pace and slows.
        /// </summary>
        public void Release(Vector2 from, float fright = 0f)
        {
            Unlead();
            _drivenAt = float.MinValue;
            _driveWay = Vector2.zero;
            _drivePace = 0f;
            _going = false;
            _fright = Mathf.Clamp01(fright);
            _runFrom = from;
            _runOn = Mathf.Max(_pacing, _fright * Paced(9f));
            _runFor = _fright * Random.Range(2f, 4f);
            _lookAt = from;
            _sounds?.Frightened(_fright);
        }

        /// <summary>
        /// Switches collision between the footprint and one other collider.
        /// </summary>
        public void Pass(Collider2D other, bool through)
        {
            if (_footprint != null && other != null)
                Physics2D.IgnoreCollision(_footprint, other, through);
        }

        public void Unride()
        {
            if (_rider == null)
                return;
            Unseat();
            _rider = null;
            _hair?.Free();
        }

        /// <summary>
        /// Attaches the rider and adds its front sprites to both light volumes so they are lit as
        /// part of the horse.
        /// </summary>
        private void Seat()
        {
            _rider.Attach(_lifted, _body, transform, GetHashCode());
            foreach (WorldLight.HeightVolume volume in new[] { _trunkLight, _headLight })
            {
                if (volume == null)
                    continue;
                volume.sprites.Add(_rider.FrontBody);
                volume.sprites.Add(_rider.FrontParts);
            }
        }

        /// <summary>
        /// Must run before the rider is cleared or the children destroyed, so the rider's sprites
        /// leave the volumes.
        /// </summary>
        private void Unseat()
        {
            foreach (WorldLight.HeightVolume volume in new[] { _trunkLight, _headLight })
            {
                if (volume == null)
                    continue;
                volume.sprites.Remove(_rider.FrontBody);
                volume.sprites.Remove(_rider.FrontParts);
            }

            _rider.Detach();
        }

        /// <summary>
        /// Makes the next Dung call start at once, unless a drop is already under way.
        /// </summary>
        public void DropDung()
        {
            if (_dunging < 0f)
                _dungAt = 0f;
        }

        /// <summary>
        /// Sets the direction and pace that Ride follows. It must be called every frame or Driven
        /// lapses after 0.25 s.
        /// </summary>
        public void Drive(Vector2 way, float pace)
        {
            _driveWay = way;
            _drivePace = Mathf.Max(0f, pace);
            _drivenAt = Time.time;
            _drivenFrame = Time.frameCount;
        }

        /// <summary>
        /// Hooks the gait's footfalls to motion, and in play mode to sounds and ground effects.
        /// Each hook is removed before it is added, so repeated enables never double it. It then
        /// fetches physics parts, builds the collision filter without the SlidesThrough layers,
        /// resets yaw from facing and rebuilds.
        /// </summary>
        private void OnEnable()
        {
            _gait.Landed -= _motion.Landed;
            _gait.Landed += _motion.Landed;
            if (Application.isPlaying)
            {
                if (!All.Contains(this))
                    All.Add(this);
                if (_sounds == null)
                    _sounds = new HorseSounds(this);
                _gait.Landed -= _sounds.Hoof;
                _gait.Landed += _sounds.Hoof;
                _gait.Landed -= Scuffed;
                _gait.Landed += Scuffed;
            }

            _rb = GetComponent<Rigidbody2D>();
            _footprint = GetComponent<PolygonCollider2D>();
            _fitYaw = float.NaN;
            _solid = new ContactFilter2D { useTriggers = false, useLayerMask = true };
            _solid.SetLayerMask(Physics2D.GetLayerCollisionMask(gameObject.layer) & ~SlidesThrough);
            _yaw = facing * Mathf.Deg2Rad;
            _was = transform.position;
            _home = transform.position;
            _dirty = true;
            Build();
        }

        /// <summary>
        /// Ground clutter reacts to every footfall. Puffs and step effects run only when visible,
        /// with mud lowered in wading water, and bigger horses strike harder, capped at 1.2 times.
        /// </summary>
        private void Scuffed(int leg, float strength)
        {
            if (IsDown)
                return;
            Vector2 hoof = HoofAt(leg);
            float big = Mathf.Min(1.2f, look.size / 0.87f);
            Environment.GroundClutter.Hoof(hoof, _velocity, strength * big);
            if (!Seen)
                return;

            LayerMask mask = Hurtbox.Layer >= 0 ? ~(1 << Hurtbox.Layer) : -1;
            Audio.FootstepSoundMaterial under = GroundWet.Under(hoof, mask);
            GroundMaterial? material = under != null ? under.material : (GroundMaterial?)null;
            bool wading = Environment.WaterArea.DepthAt(hoof) > 0.03f;
            float mud = wading ? 0f : Mathf.Max(GroundWet.Mud(hoof, material), Environment.WaterArea.MarshAt(hoof) * 0.5f);
            float force = Mathf.Clamp01(strength * big * (0.55f + Speed / 9f));
            ImpactEffects.Step(hoof, wading ? GroundMaterial.Water : material, force, mud, GroundWet.Level);
        }

        /// <summary>
        /// Unhooks the footfall handlers, stops sounds and destroys everything built, so a later
        /// OnEnable rebuilds from scratch.
        /// </summary>
        private void OnDisable()
        {
            All.Remove(this);
            _gait.Landed -= _motion.Landed;
            _gait.Landed -= Scuffed;
            if (_sounds != null)
            {
                _gait.Landed -= _sounds.Hoof;
                _sounds.Stop();
                _sounds = null;
            }

            Clear();
        }

        /// <summary>
        /// Inspector edits trigger a rebuild only when they change the style hash.
        /// </summary>
        private void OnValidate()
        {
            if (Style() != _style)
                _dirty = true;
        }

        /// <summary>
        /// Hash of the look parts that need new hair or colours. Gear changes made through the
        /// changers update it directly.
        /// </summary>
        private ulong Style()
        {
            Environment.GenCache.Key key = Environment.GenCache.Key.Of("horse style");
            key.Add(HorseFrames.KeyOf(look));
            key.Add(look.mane);
            key.Add(look.tail);
            key.Add(look.maneLeft);
            for (int leg = 0; leg < 4; leg++)
                key.Add((int)look.Leg(leg));
            return key.Value;
        }

        /// <summary>
        /// Destroys leftover unsaved children with these names, then builds the hierarchy: a Horse
        /// child with a sorting group, a Lifted child holding the Body and Legs and Hair renderers,
        /// and two light volumes. The parts normal map is filled once with one constant colour and
        /// is not painted afterwards.
        /// </summary>
        private void Build()
        {
            Clear();
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                if (child.name != "Horse" && child.name != "Light Trunk" && child.name != "Light Head" &&
                    child.name != "Light Rider")
                    continue;
                if ((child.hideFlags & HideFlags.DontSave) == 0)
                    continue;
                if (Application.isPlaying)
                    Destroy(child.gameObject);
                else
                    DestroyImmediate(child.gameObject);
            }

            _drawn = Child("Horse", transform);
            _drawn.gameObject.AddComponent<SortingGroup>();
            _lifted = Child("Lifted", _drawn);
            _drawnAt = _liftedAt = Vector3.zero;
            _body = Renderer("Body", _lifted);
            _parts = Renderer("Legs and Hair", _lifted);
            _parts.sortingOrder = 1;
            _trunkLight = LightVolume("Light Trunk", WorldLight.HeightVolume.Shape.Polygon);
            _headLight = LightVolume("Light Head", WorldLight.HeightVolume.Shape.Sphere);
            if (_rider != null)
                Seat();

            _layer = new HorseLayer(LayerWidth, LayerHeight);
            Texture2D partsBumps = Texture("Parts Bumps", LayerWidth, LayerHeight, true);
            var flat = new Color32[LayerWidth * LayerHeight];
            for (int i = 0; i < flat.Length; i++)
                flat[i] = new Color32(128, 140, 240, 255);
            partsBumps.SetPixels32(flat);
            partsBumps.Apply(false);

            _partsTexture = Texture("Parts", LayerWidth, LayerHeight, false);
            HorsePicture picture = _layer.picture;
            // Sprites share the canvas pivot at 24 pixels per unit. That is why Unit is Scale /
            // 24.
            Sprite parts = Sprite.Create(_partsTexture, new Rect(0f, 0f, picture.width, picture.height),
                new Vector2(picture.pivot.x / picture.width, picture.pivot.y / picture.height), 24f, 0u,
                SpriteMeshType.FullRect, Vector4.zero, false,
                new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = partsBumps } });
            parts.hideFlags = HideFlags.DontSave;
            _made.Add(parts);
            _parts.sprite = parts;

            _fleshTexture = Texture("Flesh", LayerWidth, LayerHeight, false);
            _fleshBumps = Texture("Flesh Bumps", LayerWidth, LayerHeight, true);
            _flesh = Sprite.Create(_fleshTexture, new Rect(0f, 0f, picture.width, picture.height),
                new Vector2(picture.pivot.x / picture.width, picture.pivot.y / picture.height), 24f, 0u,
                SpriteMeshType.FullRect, Vector4.zero, false,
                new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = _fleshBumps } });
            _flesh.hideFlags = HideFlags.DontSave;
            _made.Add(_flesh);
            _body.sprite = _flesh;

            // Full-size painting buffers that HorseBatch.Paint fills and that Draw uploads when
            // not soft.
            _canvas = new HorsePicture
            {
                width = LayerWidth,
                height = LayerHeight,
                colour = new Color32[LayerWidth * LayerHeight],
                normal = new Color32[LayerWidth * LayerHeight],
                depth = new float[LayerWidth * LayerHeight],
                solid = new bool[LayerWidth * LayerHeight],
                trunk = new bool[LayerWidth * LayerHeight],
                pivot = picture.pivot
            };
            Restyle();
        }

        /// <summary>
        /// Rebuilds hair and drape from the look and drops the cached shape and fall. In the editor
        /// it also resets the pose and yaw. It then repaints, flushes HorseBatch, settles the hair
        /// with 30 steps of 1/30 s (one second) and draws once, so a new horse never shows
        /// unsettled hair.
        /// </summary>
        private void Restyle()
        {
            _dirty = false;
            _stillFor = 0f;
            if (look.legs == null)
                look.legs = new LegMark[4];
            _style = Style();
            _colours = look.Colours();
            _hair = new HorseHair(look);
            _drape = look.drape ? new HorseDrape(look) : null;
            _hair.drape = _drape;
            _shape = null;
            _fall = null;
            if (!Application.isPlaying)
            {
                _pose = default;
                _yaw = facing * Mathf.Deg2Rad;
            }

            Ask(true);
            HorseBatch.Flush();
            _hair.Place(Ground(transform.position), _yaw, 0f);
            for (int i = 0; i < 30; i++)
                _hair.Step(1f / 30f, Vector3.zero);
            Draw(0f);
        }

        /// <summary>
        /// Each volume starts with four zero points. FitLight fills them, and lightGroup ties both
        /// volumes to this horse.
        /// </summary>
        private WorldLight.HeightVolume LightVolume(string name, WorldLight.HeightVolume.Shape shape)
        {
            WorldLight.HeightVolume volume = Child(name, transform).gameObject.AddComponent<WorldLight.HeightVolume>();
            volume.mover = true;
            volume.shape = shape;
            volume.seenAs = WorldLight.HeightVolume.SeenAs.Sprites;
            volume.sprites = new List<SpriteRenderer> { _body, _parts };
            volume.selfShadow = true;
            volume.roof = WorldLight.HeightVolume.RoofShape.Flat;
            volume.depth = 0.4f;
            volume.lightGroup = GetHashCode();
            volume.points = new List<Vector2> { Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero };
            return volume;
        }

        /// <summary>
        /// Sizes the trunk light as a box of body extents, widened for a pack saddle, drape or
        /// armour. When down, the box instead bounds eight corners of the posed trunk. The head
        /// light becomes a stretched sphere over the span from withers to muzzle, all placed at the
        /// given yaw.
        /// </summary>
        private void FitLight(float yaw)
        {
            if (_trunkLight == null || _headLight == null)
                return;

            float cos = Mathf.Cos(yaw);
            float sin = Mathf.Sin(yaw);
            float unit = Unit;
            float half = 0.2f * HorseModel.Width(look);
            if (look.tack && look.saddle == Saddle.Pack)
                half = Mathf.Max(half, 0.38f);
            if (look.drape)
                half = Mathf.Max(half, 0.33f);
            half += HorseArmour.Swell(look);

            float xMin = look.drape ? -0.64f : -0.55f;
            float xMax = look.drape ? 0.68f : 0.6f;
            float zMin = -half;
            float zMax = half;
            xMax = Mathf.Max(xMax, HorseArmour.Front(look));
            float top = look.tack ? Mathf.Max(1f, HorseTack.Of(look.saddle).top) : 1f;
            if (IsDown)
            {
                xMin = zMin = float.MaxValue;
                xMax = zMax = top = float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = HorseModel.Spine(_painted,
                        new Vector3(i % 2 == 0 ? -0.55f : 0.6f, i / 4 == 0 ? 0.52f : 0.97f, i / 2 % 2 == 0 ? -half : half));
                    xMin = Mathf.Min(xMin, corner.x);
                    xMax = Mathf.Max(xMax, corner.x);
                    zMin = Mathf.Min(zMin, corner.z);
                    zMax = Mathf.Max(zMax, corner.z);
                    top = Mathf.Max(top, corner.y);
                }
            }

            _trunkLight.points[0] = Placed(new Vector2(xMin, zMin), cos, sin) * unit;
            _trunkLight.points[1] = Placed(new Vector2(xMax, zMin), cos, sin) * unit;
            _trunkLight.points[2] = Placed(new Vector2(xMax, zMax), cos, sin) * unit;
            _trunkLight.points[3] = Placed(new Vector2(xMin, zMax), cos, sin) * unit;
            _trunkLight.height = Mathf.Max(0.1f, top) * unit;
            _trunkLight.MarkChanged();
            _trunkMoved = true;

            var withers = new Vector3(0.3f, 0.95f, 0f);
            HorseModel.HeadFrame head = HorseModel.HeadOf(look, _painted);
            Vector3 muzzle = head.poll + head.along * head.length;
            var middle = new Vector2((withers.x + muzzle.x) * 0.5f, (withers.z + muzzle.z) * 0.5f);
            // For example, a 0.6-unit span from withers to muzzle gives 0.5 * 0.6 + 0.12 = 0.42
            // units before scaling. The floor is 0.18.
            float radius = Mathf.Max(0.18f, 0.5f * new Vector2(muzzle.x - withers.x, muzzle.z - withers.z).magnitude + 0.12f) * unit;
            float bottom = Mathf.Max(0f, Mathf.Min(withers.y, muzzle.y) - 0.12f);
            float crown = Mathf.Max(withers.y, head.poll.y) + 0.1f;
            _headLight.transform.localPosition = Placed(middle, cos, sin) * unit;
            _headLight.radius = radius;
            _headLight.baseHeight = bottom * unit;
            _headLight.stretch = new Vector3(1f, 1f, (crown - bottom) * unit / (2f * radius));
            _headLight.MarkChanged();
        }

        /// <summary>
        /// Made objects are not saved and cannot be edited, and each is tracked in _made for Clear.
        /// </summary>
        private Transform Child(string name, Transform parent)
        {
            var made = new GameObject(name) { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
            made.transform.SetParent(parent, false);
            _made.Add(made);
            return made.transform;
        }

        private SpriteRenderer Renderer(string name, Transform parent)
        {
            SpriteRenderer drawn = Child(name, parent).gameObject.AddComponent<SpriteRenderer>();
            drawn.spriteSortPoint = SpriteSortPoint.Pivot;
            return drawn;
        }

        /// <summary>
        /// Point-filtered, clamped RGBA32 textures without mipmaps. linear is used for normal maps.
        /// </summary>
        private Texture2D Texture(string name, int w, int h, bool linear)
        {
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false, linear)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            _made.Add(texture);
            return texture;
        }

        /// <summary>
        /// Unseats the rider first, then destroys every made object, choosing Destroy or
        /// DestroyImmediate by mode.
        /// </summary>
        private void Clear()
        {
            if (_rider != null && _lifted != null)
                Unseat();
            foreach (Object made in _made)
            {
                if (made == null)
                    continue;
                if (Application.isPlaying)
                    Destroy(made);
                else
                    DestroyImmediate(made);
            }

            _made.Clear();
            _shape = null;
        }

        /// <summary>
        /// Order matters. Control sets velocity, Sense turns and measures, Life shapes the pose,
        /// then footprint, sounds and wake run. Offscreen horses stop there. Visible ones step the
        /// gait and grass, try baked drawing, and otherwise Ask to repaint and flag LateUpdate to
        /// Draw.
        /// </summary>
        private void Update()
        {
            _paintsSlow = false;
            if (_drawn == null)
                Build();
            // In the editor, turning the facing field rebuilds so the preview follows.
            if (!Application.isPlaying && Mathf.Abs(Mathf.DeltaAngle(facing, _yaw * Mathf.Rad2Deg)) > 0.1f)
                _dirty = true;
            if (_dirty)
                Restyle();
            _gait.height = Withers;
            if (!Application.isPlaying)
                return;

            float dt = Time.deltaTime;
            if (dt <= 0f)
                return;
            if (Sleeping(dt))
            {
                Tread(dt);
                return;
            }

            if (IsDown)
                Lie(dt);
            else
            {
                if (NetDriven)
                    _runOn = -1f;
                else if (Led)
                {
                    _runOn = -1f;
                    Follow(dt);
                }
                else if (Driven)
                {
                    _runOn = -1f;
                    Ride(dt, false);
                }
                else if (_rider != null && _rider.Live)
                {
                    _driveWay = Vector2.zero;
                    _drivePace = 0f;
                    Ride(dt, false);
                }
                else if (_runOn >= 0f)
                    RunOn(dt);
                else
                    Wander(dt);

                using (SenseMarker.Auto())
                {
                    Sense(dt);
                    Life(dt);
                }

                if (NetDriven)
                    NetFace(dt);
            }

            FitFootprint();
            _sounds?.Tick(dt, Seen);
            if (!IsDown)
                Environment.Wake.Make((Vector2)transform.position, _velocity, 1.1f * look.size);

            // Offscreen, only the baked state is kept right. A fully baked horse that never got
            // sprites fills them while near the view, so it is not blank when it scrolls in.
            if (!Seen)
            {
                BakedUnseen();
                if (_bakedShow >= 1f && _baked != null &&
                    (_bakedDrawn[0] == null || _bakedDrawn[0].sprite == null) && NearView())
                    ShowBaked(0f);
                _shift = Vector2.zero;
                _unseen = true;
                return;
            }

            if (!IsDown)
            {
                using (StepMarker.Auto())
                using (Environment.BuildTimes.Time("Horse step"))
                    Step(dt);
            }

            using (TreadMarker.Auto())
                Tread(dt);

            // Fully baked: no live paint or draw this frame.
            if (Baked(dt))
                return;

            _owedDt += dt;
            _sinceDrawn += dt;
            // In slow mode, the horse waits for SlowTurn to grant a paint. The wait builds up so
            // horses that waited longest go first.
            if (_mode == HorseLod.Mode.Slow && _bakedShow <= 0f)
            {
                _paintsSlow = true;
                _slowWaited += dt;
                if (!SlowTurn())
                    return;
                _slowWaited = 0f;
            }
            else if (Detail.Life < 3 && ((Time.frameCount + _drawTurn) & 1) == 1)
                return;

            using (AskMarker.Auto())
            using (Environment.BuildTimes.Time("Horse ask"))
                Ask(false);

            // A resting horse skips redraws for up to RestRedraw seconds unless Ask just
            // repainted.
            if (!_fresh && Resting() && _sinceDrawn < RestRedraw)
                return;
            _dt = _owedDt;
            _owedDt = 0f;
            _sinceDrawn = 0f;
            _drawing = true;
        }

        /// <summary>
        /// The first call in a frame lists every horse waiting to paint slowly, with its wait time,
        /// and HorseLod.Turns picks those that fit this frame's budget. Each horse then learns from
        /// HorseLod.SlowPaints whether it paints.
        /// </summary>
        private bool SlowTurn()
        {
            int frame = Time.frameCount;
            if (_slowFrame != frame)
            {
                _slowFrame = frame;
                SlowHorses.Clear();
                SlowWaited.Clear();
                foreach (Horse horse in All)
                {
                    if (horse is null || !horse._paintsSlow)
                        continue;
                    SlowHorses.Add(horse);
                    SlowWaited.Add(horse._slowWaited);
                }

                HorseLod.Turns(SlowWaited, HorseLod.SlowBudget(SlowWaited.Count, Time.deltaTime), SlowChosen);
                for (int i = 0; i < SlowHorses.Count; i++)
                {
                    if (SlowChosen[i])
                        SlowHorses[i]._slowTurnFrame = frame;
                }

                SlowHorses.Clear();
            }

            return HorseLod.SlowPaints(_slowTurnFrame == frame, _unseen);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSlow()
        {
            _slowFrame = -1;
            SlowHorses.Clear();
            SlowWaited.Clear();
            SlowChosen.Clear();
        }

        /// <summary>
        /// Nearly still, unridden, unled, and with hair barely moving. Its drawing can then be held
        /// back.
        /// </summary>
        private bool Resting() =>
            !IsDown && _rider == null && !Led && Speed < 0.05f && Mathf.Abs(_turning) < 0.01f && _hair != null &&
            _hair.Stirring < 0.05f;

        /// <summary>
        /// Headless runs count as never near. An empty view rectangle counts as near everywhere.
        /// </summary>
        private bool NearView()
        {
            if (Headless.Active)
                return false;
            Rect seen = Environment.ViewLod.Seen;
            if (seen.width <= 0f)
                return true;
            Vector2 at = transform.position;
            return at.x >= seen.xMin - NearViewBy && at.x <= seen.xMax + NearViewBy &&
                   at.y >= seen.yMin - NearViewBy && at.y <= seen.yMax + NearViewBy;
        }

        /// <summary>
        /// Draws after every Update so the hair and rider see final positions. It runs only on
        /// frames where Update flagged drawing.
        /// </summary>
        private void LateUpdate()
        {
            if (!_drawing)
                return;
            _drawing = false;
            using (DrawMarker.Auto())
            using (Environment.BuildTimes.Time("Horse draw"))
                Draw(_dt);
        }

        /// <summary>
        /// Presses grass under each planted hoof and the body centre, and also the belly when down.
        /// </summary>
        private void Tread(float dt)
        {
            Vector2 at = transform.position;
            float cos = Mathf.Cos(_yaw);
            float sin = Mathf.Sin(_yaw);
            float unit = Unit;
            if (IsDown)
            {
                Vector3 belly = HorseModel.Spine(_painted, new Vector3(0f, 0.72f, 0f));
                Environment.Grass.Tread(at + Placed(new Vector2(belly.x, belly.z), cos, sin) * unit, 0.45f * look.size,
                    Vector2.zero, dt);
            }

            for (int leg = 0; leg < 4; leg++)
            {
                HorseGait.Foot foot = _gait.feet[leg];
                if (!foot.raised)
                    Environment.Grass.Tread(at + Placed(foot.at, cos, sin) * unit, 0.12f * look.size, _velocity, dt);
            }

            Environment.Grass.Tread(at, 0.3f * look.size, _velocity, dt);
        }

        /// <summary>
        /// Rotates a local point by yaw (given as cos and sin) and squashes y to 0.4. For example,
        /// (1, 0) at yaw 90° becomes (0, 0.4).
        /// </summary>
        private static Vector2 Placed(Vector2 local, float c, float s) =>
            new(local.x * c - local.y * s, (local.x * s + local.y * c) * 0.4f);

        /// <summary>
        /// Smooths velocity from physics or position change at a rate of 12/s. It then picks a
        /// wanted yaw, in priority order: wander heading, drive direction, travel direction, stare
        /// target. Turn speed approaches a cap through a tanh soft limit and a damped spin, and the
        /// result is wrapped to -π..π. Turning on the spot also swings the body round a point
        /// behind centre.
        /// </summary>
        private void Sense(float dt)
        {
            Vector2 at = transform.position;
            Vector2 moved = _rb != null && _rb.bodyType == RigidbodyType2D.Dynamic ? _rb.linearVelocity : (at - _was) / dt;
            _stepped = (at - _was) / dt;
            _was = at;
            _velocity = Vector2.Lerp(_velocity, moved, 1f - Mathf.Exp(-12f * dt));
            _yawBefore = _yaw;

            float speed = Speed;
            float want = _yaw;
            bool steered = _going || (Driven || _runOn >= 0f) && _driveWay.sqrMagnitude > 0.0001f;
            _driveSmooth = Vector2.Lerp(_driveSmooth, _driveWay.normalized, 1f - Mathf.Exp(-dt * 0.693f / 0.08f));
            if (_going)
                want = Mathf.Atan2((_heading.y - at.y) / 0.4f, _heading.x - at.x);
            else if (steered)
                want = Mathf.Atan2(_driveSmooth.y / 0.4f, _driveSmooth.x);
            else if (speed > 0.25f)
                want = Mathf.Atan2(_velocity.y / 0.4f, _velocity.x);
            else if (!Driven && _mood == Mood.Look && Mathf.Abs(Off(_lookAt)) > 1.9f)
                want = Mathf.Atan2((_lookAt.y - at.y) / 0.4f, _lookAt.x - at.x);

            // Strides per second at the gait's height, which sets how hard a moving horse may
            // turn.
            float strides = speed / Unit * _gait.height;
            // The in-place turn cap falls from 1.8 to 0 as the gait's Worst value rises from 0.16
            // to 0.38. Easing down takes 0.08 s and easing up 0.15 s.
            float spotMost = 1.8f * Mathf.Clamp01(1f - (_gait.Worst - 0.16f) / 0.22f);
            _spotMost = Mathf.Lerp(_spotMost, spotMost,
                1f - Mathf.Exp(-dt * 0.693f / (spotMost < _spotMost ? 0.08f : 0.15f)));
            // Standing uses _spotMost. Steered or driven horses get at most 2.4, less at high
            // stride rates. Free movers get 2.2 to 4 as speed nears a full gallop.
            float most = speed <= 0.25f ? _spotMost
                : steered || Driven ? Mathf.Min(2.4f, 9.3195f / Mathf.Max(strides, 0.5f))
                : Mathf.Lerp(2.2f, 4f, Mathf.Clamp01(speed / Paced(9f)));
            float off = Mathf.DeltaAngle(_yaw * Mathf.Rad2Deg, want * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            float lag = Mathf.Lerp(0.07f, 0.16f, Mathf.Clamp01(strides / 14f));
            float ahead = off - _spin * lag;
            // Soft limit. With most = 2.4, an ahead value of 0.1 gives about 0.35 rad/s, and an
            // ahead value of 2 gives about 2.39, close to the cap.
            _aim = most > 0.001f ? most * (float)System.Math.Tanh(3.5f * ahead / most) : 0f;
            HorseMotion.Damp(ref _spin, ref _spinV, _aim, lag, dt);

            float before = _yaw;
            _yaw = Mathf.Repeat(_yaw + _spin * dt + Mathf.PI, 2f * Mathf.PI) - Mathf.PI;
            _turning = _spin;
            if (speed <= 0.25f && Mathf.Abs(_spin) > 0.05f &&
                (_rb == null || _rb.bodyType != RigidbodyType2D.Dynamic))
            {
                // Pivot 0.38 units behind centre. The position shift keeps that point fixed, so
                // the forehand swings while the quarters stay put.
                var pivot = new Vector2(-0.38f, 0f);
                Vector2 swing = (Placed(pivot, Mathf.Cos(before), Mathf.Sin(before)) -
                                 Placed(pivot, Mathf.Cos(_yaw), Mathf.Sin(_yaw))) * Unit;
                swing = Move(swing / dt, dt);
                _was += swing;
                _shift += swing;
            }
        }

        /// <summary>
        /// Signed angle from facing to a world spot, in radians, with depth unsquashed first.
        /// </summary>
        private float Off(Vector2 spot)
        {
            Vector2 at = transform.position;
            float toward = Mathf.Atan2((spot.y - at.y) / 0.4f, spot.x - at.x);
            return Mathf.DeltaAngle(_yaw * Mathf.Rad2Deg, toward * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        }

        /// <summary>
        /// Once true, stays true, so the later checks stop being made after the world has loaded.
        /// </summary>
        private bool WorldUp()
        {
            if (_worldUp)
                return true;
            _worldUp = Time.timeSinceLevelLoad > 1f && !LoadingScreen.IsUp && !Environment.BuildQueue.Busy;
            return _worldUp;
        }

        /// <summary>
        /// Off a trip and rested, the horse picks a random goal within wander of home on the nav
        /// mesh with room around it. It then walks there along the route at a rolled pace, easing
        /// in at the end. Arrival or a 40 s limit ends the trip with a 5 to 22 s rest, mostly
        /// grazing.
        /// </summary>
        private void Wander(float dt)
        {
            if (wander <= 0f || !WorldUp())
                return;

            Vector2 at = transform.position;
            if (!_going)
            {
                if (Time.time < _restUntil)
                    return;
                Vector2 goal = _home + Random.insideUnitCircle * wander;
                // A goal off the mesh or in a cramped cell is rejected, and another is tried after
                // 0.5 s.
                if (!NavPath.TryPlaceOnMesh(goal, out goal, 1.5f) || NavGrid.RoomAt(NavGrid.CellOf(goal)) < 2)
                {
                    _restUntil = Time.time + 0.5f;
                    return;
                }

                _goal = goal;
                _heading = goal;
                _route.Clear();
                _goingUntil = Time.time + 40f;
                _going = true;
                // About 75% walk-range paces, 19% trot-range, and 6% canter-range, each scaled by
                // gait.
                float roll = Random.value;
                _pace = Paced(roll < 0.75f ? Random.Range(1.2f, 1.8f)
                    : roll < 0.94f ? Random.Range(3.3f, 4.4f)
                    : Random.Range(5.6f, 6.8f));
                _mood = Mood.Stand;
                return;
            }

            Vector2 toGoal = _goal - at;
            float far = toGoal.magnitude;
            Vector2 way = _route.Direction(at, _goal);
            _heading = way.sqrMagnitude > 0.0001f && far > 1.5f ? at + way * 1.5f : _goal;
            if (far < 0.15f || Time.time > _goingUntil)
            {
                _going = false;
                _restUntil = Time.time + Random.Range(5f, 22f);
                _move = Vector2.zero;
                _pacing = 0f;
                Set(Vector2.zero);
                _mood = Random.value < 0.7f ? Mood.Graze : Mood.Stand;
                _moodUntil = _restUntil;
                return;
            }

            float off = Mathf.Abs(Off(_heading));
            // Stops to turn when over 1.2 rad off the heading. Otherwise pace drops linearly with
            // the angle and is capped by sqrt(12 * (far - 0.1)). For example, 0.5 away allows
            // about 2.19.
            float pace = off > 1.2f
                ? 0f
                : Mathf.Min(_pace * Mathf.Clamp01(1.4f - off), Mathf.Sqrt(12f * Mathf.Max(0f, far - 0.1f)));
            pace = Hillside(pace, dt);
            // At least 0.5 while heading the right way, so the horse never stalls short of the
            // goal. Dunging stops it.
            _pacing = Mathf.MoveTowards(_pacing, off > 1.2f || _dunging >= 0f ? 0f : Mathf.Max(pace, 0.5f), 6f * dt);
            _move = Facing * _pacing;
            Set(_move);
            Move(_move, dt);
        }

        /// <summary>
        /// Tracks the slope along the facing, with a rate of 4/s, for Life's tiring. Pace passes
        /// through unchanged.
        /// </summary>
        private float Hillside(float pace, float dt)
        {
            var forward = new Vector2(Mathf.Cos(_yaw), Mathf.Sin(_yaw) * 0.4f);
            _grade = Mathf.Lerp(_grade, Incline.GradeAlong((Vector2)transform.position, forward), 1f - Mathf.Exp(-4f * dt));
            return pace;
        }

        /// <summary>
        /// Follows the drive direction and pace. Pace is cut by up to 70% as the turn needed grows
        /// from 0.12 to 2.4 rad, capped at 2.5 past that. From near stopped (under 0.3), more than
        /// 0.6 rad off turns in place first. Led horses use LedPacing; others use a damped pace
        /// that rises over 0.5 s and falls over 0.35 s.
        /// </summary>
        private void Ride(float dt, bool led = false)
        {
            _going = false;
            bool steering = _driveWay.sqrMagnitude > 0.0001f && _drivePace > 0f;
            float off = steering ? Mathf.Abs(Off((Vector2)transform.position + _driveWay)) : 0f;
            float pace = steering ? _drivePace * (1f - 0.7f * Mathf.InverseLerp(0.12f, 2.4f, off)) : 0f;
            if (steering && off > 2.4f)
                pace = Mathf.Min(pace, 2.5f);
            pace = Hillside(pace, dt);
            if (steering && _pacing < 0.3f && off > 0.6f)
                pace = 0f;
            if (led)
            {
                _pacing = LedPacing(pace, dt);
                _pacingV = 0f;
            }
            else
                HorseMotion.Damp(ref _pacing, ref _pacingV, pace, pace > _pacing ? 0.5f : 0.35f, dt);

            _pacing = Mathf.Max(0f, _pacing);
            _move = Facing * _pacing;
            Set(_move);
            Move(_move, dt);
        }

        /// <summary>
        /// Runs away from the release point while fright lasts, or straight ahead once close or
        /// unafraid. The pace bleeds off at 3/s after the run time. When stopped, the horse settles
        /// to a new home with a rest and a short stare.
        /// </summary>
        private void RunOn(float dt)
        {
            _runFor -= dt;
            if (_runFor <= 0f)
                _runOn = Mathf.MoveTowards(_runOn, 0f, 3f * dt);
            Vector2 away = (Vector2)transform.position - _runFrom;
            float near = 0.6f * Unit;
            _driveWay = _fright > 0f && away.sqrMagnitude > near * near
                ? away.normalized
                : new Vector2(Mathf.Cos(_yaw), Mathf.Sin(_yaw) * 0.4f);
            _drivePace = _runOn;
            Ride(dt, false);
            if (_runOn > 0f || _pacing > 0.1f)
                return;
            _runOn = -1f;
            _driveWay = Vector2.zero;
            _home = transform.position;
            _restUntil = Time.time + Random.Range(6f, 15f);
            _mood = Mood.Look;
            _moodUntil = Time.time + Random.Range(2f, 5f);
        }

        /// <summary>
        /// Only a simulated dynamic body takes a velocity. Other setups move through Move.
        /// </summary>
        private void Set(Vector2 velocity)
        {
            if (_rb != null && _rb.simulated && _rb.bodyType == RigidbodyType2D.Dynamic)
                _rb.linearVelocity = velocity;
        }

        /// <summary>
        /// Moves a non-dynamic horse by one step, kept out of deep water, sliding on walls when
        /// kinematic. It returns the actual displacement, so callers such as the in-place swing
        /// record only what happened. A dynamic body returns zero because physics moves it.
        /// </summary>
        private Vector2 Move(Vector2 velocity, float dt)
        {
            if (velocity.sqrMagnitude < 1e-08f || _rb != null && _rb.simulated && _rb.bodyType == RigidbodyType2D.Dynamic)
                return Vector2.zero;
            Vector2 from = transform.position;
            Vector2 step = Ashore(from, velocity * dt, velocity);
            if (step.sqrMagnitude < 1e-12f)
                return Vector2.zero;
            if (_rb != null && _rb.simulated && _rb.bodyType == RigidbodyType2D.Kinematic)
                Slide(step);
            else
                transform.position += (Vector3)step;
            return (Vector2)transform.position - from;
        }

        /// <summary>
        /// Deepest water a horse walks into: 0.3 times its withers height.
        /// </summary>
        private float WadeLimit => 0.45f * Withers / 1.5f;

        public float WadesDrawn(float deep) => Mathf.Min(deep, 0.5f * Unit);

        /// <summary>
        /// Looks 0.35 units ahead. A step is allowed into water at or under WadeLimit, or no deeper
        /// than where the horse stands. Otherwise the part of the step going down the depth
        /// gradient is removed, and the step stops if the rest would still go too deep.
        /// </summary>
        private Vector2 Ashore(Vector2 at, Vector2 step, Vector2 velocity)
        {
            if (Environment.WaterArea.All.Count == 0 || step.sqrMagnitude < 1e-12f)
                return step;
            Vector2 lead = velocity.sqrMagnitude > 1e-06f ? velocity.normalized * (0.35f * Unit) : Vector2.zero;
            float here = Mathf.Min(Environment.WaterArea.DepthAt(at + lead), Environment.WaterArea.DepthAt(at));
            float there = Environment.WaterArea.DepthAt(at + step + lead);
            if (there <= WadeLimit || there <= here)
                return step;

            Vector2 probe = at + step + lead;
            var slope = new Vector2(
                Environment.WaterArea.DepthAt(probe + Vector2.right * 0.15f) -
                Environment.WaterArea.DepthAt(probe - Vector2.right * 0.15f),
                Environment.WaterArea.DepthAt(probe + Vector2.up * 0.15f) -
                Environment.WaterArea.DepthAt(probe - Vector2.up * 0.15f));
            if (slope.sqrMagnitude < 1e-08f)
                return Vector2.zero;
            slope.Normalize();
            Vector2 along = step - slope * Mathf.Max(0f, Vector2.Dot(step, slope));
            return Environment.WaterArea.DepthAt(at + along + lead) > Mathf.Max(WadeLimit, here) ? Vector2.zero : along;
        }

        /// <summary>
        /// Casts the footprint (or the body) along the step up to twice. It stops Skin short of the
        /// nearest blocking hit, then slides the leftover along that wall. Hits already overlapping
        /// take their normal from the collider gap, and those the move leaves are ignored.
        /// </summary>
        private void Slide(Vector2 step)
        {
            Vector2 at = _rb.position;
            for (int pass = 0; pass < 2 && step.sqrMagnitude > 1e-10f; pass++)
            {
                float length = step.magnitude;
                Vector2 way = step / length;
                float free = length;
                Vector2 wall = Vector2.zero;
                int hits = _footprint != null
                    ? _footprint.Cast(way, _solid, _hits, length + Skin)
                    : _rb.Cast(way, _solid, _hits, length + Skin);
                for (int i = 0; i < hits; i++)
                {
                    Vector2 normal = _hits[i].normal;
                    if (_hits[i].distance <= 0f && _footprint != null && _hits[i].collider != null)
                    {
                        ColliderDistance2D gap = _footprint.Distance(_hits[i].collider);
                        Vector2 apart = gap.pointB - gap.pointA;
                        if (gap.isOverlapped && apart.sqrMagnitude > 1e-10f)
                            normal = apart.normalized;
                    }

                    if (_hits[i].distance <= 0f && Vector2.Dot(normal, way) >= 0f)
                        continue;
                    if (_hits[i].distance - Skin < free)
                    {
                        free = Mathf.Max(0f, _hits[i].distance - Skin);
                        wall = normal;
                    }
                }

                at += way * free;
                _rb.position = at;
                if (wall == Vector2.zero)
                    break;
                Vector2 left = step - way * free;
                step = left - wall * Vector2.Dot(left, wall);
            }

            transform.position = at;
        }

        /// <summary>
        /// Reshapes the collider only when yaw moves 2° or more, or the down state changes. A
        /// downed horse uses the trunk light's box, and a standing one uses a tapered octagon.
        /// </summary>
        private void FitFootprint()
        {
            if (_footprint == null)
                return;
            bool down = IsDown;
            bool wasDown = _fitDown;
            if (!down && !_fitDown && Mathf.Abs(Mathf.DeltaAngle(_fitYaw * Mathf.Rad2Deg, _yaw * Mathf.Rad2Deg)) < 2f)
                return;
            _fitYaw = _yaw;
            _fitDown = down;
            if (down && _trunkLight != null)
            {
                if (_trunkMoved || !wasDown)
                    _footprint.SetPath(0, _trunkLight.points);
                _trunkMoved = false;
                return;
            }

            const float front = 0.58f;
            const float back = -0.52f;
            const float taper = 0.12f;
            float cos = Mathf.Cos(_yaw);
            float sin = Mathf.Sin(_yaw);
            float unit = Unit;
            float half = 0.94f * HalfWidth;
            _outline[0] = Placed(new Vector2(front, -half * 0.5f), cos, sin) * unit;
            _outline[1] = Placed(new Vector2(front, half * 0.5f), cos, sin) * unit;
            _outline[2] = Placed(new Vector2(front - taper, half), cos, sin) * unit;
            _outline[3] = Placed(new Vector2(back + taper, half), cos, sin) * unit;
            _outline[4] = Placed(new Vector2(back, half * 0.5f), cos, sin) * unit;
            _outline[5] = Placed(new Vector2(back, -half * 0.5f), cos, sin) * unit;
            _outline[6] = Placed(new Vector2(back + taper, -half), cos, sin) * unit;
            _outline[7] = Placed(new Vector2(front - taper, -half), cos, sin) * unit;
            _footprint.SetPath(0, _outline);
        }

        /// <summary>
        /// Feeds the gait this frame's motion, including any in-place swing, in the horse's frame
        /// before the turn, plus resting spots from the painted pose.
        /// </summary>
        private void Step(float dt)
        {
            float cos = Mathf.Cos(-_yawBefore);
            float sin = Mathf.Sin(-_yawBefore);
            Vector2 moved = _stepped + _shift / dt;
            _shift = Vector2.zero;
            Vector2 over = OverGround(moved);
            Vector2 local = new Vector2(over.x * cos - over.y * sin, over.x * sin + over.y * cos) / Unit;
            Rested();
            _gait.Step(dt, Rest, Speed, local, _turning);
        }

        /// <summary>
        /// Resting foot spots come from the painted pose, so planted feet match the drawn legs.
        /// </summary>
        private void Rested()
        {
            for (int leg = 0; leg < 4; leg++)
            {
                Vector3 foot = HorseModel.FootAt(look, _painted, leg);
                Rest[leg] = new Vector2(foot.x, foot.z);
            }
        }

        /// <summary>
        /// Sets the head, ears, tail and habits for the mood and motion, then springs the pose
        /// toward them. Moving poses the neck by gait and bends into turns. Steering without moving
        /// raises the head. Otherwise the mood decides. Shakes, tosses, dung, lead pulls, flies,
        /// stamps and paws are layered on top.
        /// </summary>
        private void Life(float dt)
        {
            float speed = Speed;
            bool moving = speed > 0.4f;
            float now = Time.time;
            PlayerMovement player = PlayerMovement.Local;
            Vector2 at = transform.position;
            if (_rider != null)
                player = null;
            // The player counts as near within 3.5 units (12.25 squared), and never while the
            // horse is ridden.
            bool near = player != null && ((Vector2)player.transform.position - at).sqrMagnitude < 12.25f;
            if (!moving && near && _mood != Mood.Look)
            {
                _mood = Mood.Look;
                _moodUntil = now + Random.Range(3f, 7f);
            }

            if (_mood == Mood.Look && near)
                _lookAt = player.transform.position;
            if (now > _moodUntil && !_going)
                NextMood(now);

            float neck;
            float turn = 0f;
            float bend = 0f;
            float nod = 0f;
            _gait.rested = -1;
            bool steered = Driven && _driveWay.sqrMagnitude > 0.0001f;
            // Head turn toward where the horse is going, scaled by 1/1.1 and leaning into the
            // spin, clamped to ±0.9.
            float toward = Mathf.Clamp(
                (steered ? Off(at + _driveWay)
                    : _going ? Off(_heading)
                    : moving ? Mathf.DeltaAngle(_yaw * Mathf.Rad2Deg, Mathf.Atan2(_velocity.y / 0.4f, _velocity.x) * Mathf.Rad2Deg) * Mathf.Deg2Rad
                    : 0f) / 1.1f + _turning * 0.1f, -0.9f, 0.9f);

            if (moving)
            {
                float stride = Mathf.Clamp01(speed / Paced(1.5f));
                neck = _gait.gait switch
                {
                    Gait.Walk => -0.15f,
                    Gait.Trot => 0.05f,
                    Gait.Canter => 0.15f,
                    _ => -0.15f
                };
                turn = toward;
                // Turn rate per stride. The body bends 2.5 times this, clamped to ±0.8.
                float curve = _turning / Mathf.Max(speed / Unit * _gait.height, 0.5f);
                bend = Mathf.Clamp(2.5f * curve, -0.8f, 0.8f);
                nod = _gait.Nod(stride);
                _earsWant = 0.6f;
                // Tires above a paced speed of 4 and on uphill grades. Life later recovers 0.02
                // per second.
                _spent = Mathf.Min(1f, _spent + dt * (Mathf.Clamp01((speed - Paced(4f)) / Paced(6f)) * 0.15f +
                                                      Mathf.Max(0f, _grade) * Mathf.Clamp01(speed / Paced(4f)) * 0.1f));
            }
            else if (steered)
            {
                neck = 0.2f;
                turn = toward;
                _earsWant = 0.8f;
            }
            else
            {
                switch (_mood)
                {
                    case Mood.Groom:
                        neck = -0.35f;
                        turn = _groomSide;
                        bend = _groomSide * 0.7f;
                        nod = 0.25f * Mathf.Sin(now * 11f) - 0.1f;
                        _earsWant = 0.2f;
                        break;
                    case Mood.Graze:
                        bool chewing = now < _chewUntil;
                        if (!chewing && Random.value < dt / 6f)
                            _chewUntil = now + Random.Range(1.5f, 3.5f);
                        neck = chewing ? -0.55f : -1f;
                        turn = 0.1f * Mathf.Sin(now * 0.21f) + (chewing ? 0f : 0.08f * Mathf.Sin(now * 1.3f));
                        nod = chewing ? 0.18f * Mathf.Sin(now * 13f) : Mathf.Sin(now * 7f) > 0.7f ? 0.4f : 0f;
                        _earsWant = 0.05f;
                        break;
                    case Mood.Doze:
                        neck = -0.3f;
                        nod = -0.2f;
                        _earsWant = -0.35f;
                        // Rests hind leg 2 or 3, chosen from the mood's end time so the choice
                        // holds for the whole doze.
                        _gait.rested = 2 + (int)(_moodUntil * 7f) % 2;
                        break;
                    case Mood.Look:
                        neck = 0.55f;
                        turn = Mathf.Clamp(Off(_lookAt) / 0.95f, -1f, 1f);
                        _earsWant = 1f;
                        break;
                    default:
                        if (now > _glanceAt)
                        {
                            _glanceAt = now + Random.Range(1.2f, 4.5f);
                            _glance = Random.value < 0.3f ? 0f : Random.Range(-0.55f, 0.55f);
                            _earsWant = Random.Range(-0.1f, 0.9f);
                        }

                        neck = 0.05f + 0.1f * Mathf.Sin(now * 0.17f) + Mathf.Abs(_glance) * 0.15f;
                        turn = _glance;
                        if (Mathf.Abs(_glance) > 0.5f && Random.value < dt * 0.1f)
                            _glance = Mathf.Sign(_glance);
                        Fidget(now, dt, ref neck, ref nod, ref turn);
                        break;
                }
            }

            // Shakes only while standing or walking. A quick head sway over 0.6 s fades as it
            // goes.
            if ((!moving || _gait.gait == Gait.Walk) && now > _shakeAt)
            {
                _shakeAt = now + Rate(0.6f + flies * 4f);
                _shaking = 0f;
                _sounds?.Shook();
            }

            if (_shaking >= 0f)
            {
                _shaking += dt / 0.6f;
                turn += Mathf.Sin(_shaking * Mathf.PI * 6f) * 0.5f * (1f - _shaking);
                neck += 0.15f * Mathf.Sin(_shaking * Mathf.PI);
                if (_shaking >= 1f)
                    _shaking = -1f;
            }

            if (!moving && _mood == Mood.Stand && now > _tossAt)
            {
                _tossAt = now + Rate(0.5f);
                _tossing = 0f;
            }

            if (_tossing >= 0f)
            {
                _tossing += dt / 0.7f;
                float toss = Mathf.Sin(Mathf.Clamp01(_tossing) * Mathf.PI);
                neck += 0.45f * toss;
                nod += 0.8f * toss * (1f - _tossing);
                if (_tossing >= 1f)
                    _tossing = -1f;
            }

            Dung(now, dt, ref neck);
            LedHead(now, ref neck, ref turn, ref nod);
            // Shakes and tosses use stiffer springs, so they read as sharp moves rather than
            // drifts.
            Spring.Step(ref _pose.turn, ref _turnV, Mathf.Clamp(turn, -1f, 1f), _shaking >= 0f ? 320f : 70f,
                _shaking >= 0f ? 0.5f : 0.75f, dt);
            Spring.Step(ref _pose.neck, ref _neckV, Mathf.Clamp(neck, -1f, 1f), _tossing >= 0f ? 120f : 22f, 0.9f, dt);
            Spring.Step(ref _pose.nod, ref _nodV, Mathf.Clamp(nod, -1f, 1f), moving ? 400f : 160f, 0.8f, dt);
            HorseMotion.Damp(ref _pose.bend, ref _bendV, bend, 0.15f, dt);
            Spring.Step(ref _ears, ref _earsV, _earsWant, 90f, 0.7f, dt);

            // Side load from Bear lasts only 0.1 s after the last call.
            bool bearing = now - _bearAt < 0.1f;
            _motion.load = bearing ? 3f * _bear : 0f;
            _motion.Step(dt, _gait, speed / Unit, _turning, _aim, moving ? Mathf.Clamp01(speed / Paced(1.5f)) : 0f);
            _spent = Mathf.Max(0f, _spent - dt * 0.02f);
            _breath += dt * Mathf.Lerp(0.2f, 1.1f, _spent) * Mathf.PI * 2f;
            // Breathing pace rises with tiredness. The pose only flips between in and out, so
            // Close sees few breath changes.
            _pose.breathe = Mathf.Sin(_breath) > 0f ? 1f : 0f;

            bool seen = Seen;
            if (now > _swishAt)
            {
                _swishAt = now + Rate(1.5f + flies * 30f);
                if (seen)
                {
                    _hair.Swish(Random.value < 0.5f ? -1f : 1f, Random.Range(0.6f, 1.2f));
                    _swishedAt = now;
                }
            }

            if (now > _flickAt)
            {
                _flickAt = now + Rate(1.4f + flies * 6f);
                if (seen)
                    _hair.FlickEar(Random.value < 0.5f);
            }

            bool held = bearing || now - _stillAt < 0.1f;
            if (!moving && !held && now > _stampAt)
            {
                _stampAt = now + Rate(0.4f + flies * 1.5f);
                _gait.Stamp(Random.Range(0, 4));
            }

            if (!moving && !steered && !held && now > _pawAt && _mood != Mood.Doze && _mood != Mood.Graze)
            {
                _pawAt = now + Rate(Driven && !Led ? 2.5f : 0.4f);
                _gait.Paw(Random.Range(0, 2), Random.Range(2, 6));
            }
        }

        /// <summary>
        /// Schedules dung at the hourly rate given. Each drop hunches over 0.6 s, lifts the tail,
        /// drops a ball every 0.22 s after 0.9 s, and ends 0.8 s after the last ball. For example,
        /// 15 balls lasts 0.9 + 3.3 + 0.8 = 5.0 s.
        /// </summary>
        private void Dung(float t, float dt, ref float neck)
        {
            if (_dungAt < 0f)
                _dungAt = t + Rate(Mathf.Max(dung, 0.01f) / 60f);
            if (_dunging < 0f && t > _dungAt)
            {
                _dunging = 0f;
                _dungBalls = Random.Range(12, 20);
                _dungDropped = 0;
                _heap = null;
                _dungAt = t + Rate(Mathf.Max(dung, 0.01f) / 60f);
            }

            if (_dunging < 0f)
            {
                _motion.hunch = 0f;
                _tailUp = 0f;
                return;
            }

            _dunging += dt;
            float until = 0.9f + _dungBalls * 0.22f + 0.8f;
            float hunch = Mathf.Clamp01(_dunging / 0.6f) * Mathf.Clamp01((until - _dunging) / 0.6f);
            _motion.hunch = 0.45f * hunch;
            neck -= 0.12f * hunch;
            _tailUp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_dunging / 0.45f) * Mathf.Clamp01((until - _dunging) / 0.5f));
            if (_dungDropped < _dungBalls && _dunging > 0.9f + _dungDropped * 0.22f)
            {
                DropBall();
                _dungDropped++;
            }

            if (_dunging >= until)
            {
                _dunging = -1f;
                _motion.hunch = 0f;
                _tailUp = 0f;
            }
        }

        /// <summary>
        /// Drops a ball under the tail. A new heap starts when this spot is more than 0.25 units
        /// from the last heap.
        /// </summary>
        private void DropBall()
        {
            Vector3 dock = HorseModel.Dock(_painted) + new Vector3(-0.03f, -0.08f, 0f);
            Vector2 under = (Vector2)transform.position + HorsePainter.Project(new Vector3(dock.x, 0f, dock.z), _yaw) * Unit;
            if (_heap == null || (_heap.At - under).magnitude > 0.25f)
                _heap = HorseDung.Begin(under, Random.Range(0, int.MaxValue));
            _heap.Drop(under, dock.y * Unit, _velocity);
        }

        /// <summary>
        /// Idle sniffs, stretches and snorts. Sniffs and stretches never overlap, and each eases in
        /// and out on a half sine. Pawing keeps the head low.
        /// </summary>
        private void Fidget(float t, float dt, ref float neck, ref float nod, ref float turn)
        {
            if (t > _sniffAt && _sniffing < 0f && _stretching < 0f)
            {
                _sniffAt = t + Rate(0.7f);
                _sniffing = 0f;
            }

            if (t > _stretchAt && _stretching < 0f && _sniffing < 0f)
            {
                _stretchAt = t + Rate(0.25f);
                _stretching = 0f;
            }

            if (t > _snortAt && _snorting < 0f)
            {
                _snortAt = t + Rate(0.5f);
                _snorting = 0f;
                _sounds?.Snort(0.7f);
            }

            if (_sniffing >= 0f)
            {
                _sniffing += dt / 1.8f;
                float sniff = Mathf.Sin(Mathf.Clamp01(_sniffing) * Mathf.PI);
                neck = Mathf.Lerp(neck, -0.85f, sniff);
                nod += -0.2f * sniff;
                turn = Mathf.Lerp(turn, 0.15f * Mathf.Sin(t * 2.3f), sniff);
                if (_sniffing >= 1f)
                    _sniffing = -1f;
            }

            if (_stretching >= 0f)
            {
                _stretching += dt / 2.4f;
                float stretch = Mathf.Sin(Mathf.Clamp01(_stretching) * Mathf.PI);
                neck = Mathf.Lerp(neck, -0.35f, stretch);
                nod += 0.7f * stretch;
                turn = Mathf.Lerp(turn, 0f, stretch);
                if (_stretching >= 1f)
                    _stretching = -1f;
            }

            if (_snorting >= 0f)
            {
                _snorting += dt / 0.45f;
                nod += -0.35f * Mathf.Sin(Mathf.Clamp01(_snorting) * Mathf.PI * 2f);
                if (_snorting >= 1f)
                    _snorting = -1f;
            }

            if (_gait.Pawing)
            {
                neck = Mathf.Min(neck, -0.2f);
                nod -= 0.15f;
            }
        }

        /// <summary>
        /// Exponential wait, in seconds, for a random event occurring perMinute times a minute. The
        /// mean is 60 / perMinute. For example, 0.5 per minute with Random.value 0.5 gives -ln 0.5
        /// * 120 ≈ 83 s.
        /// </summary>
        private static float Rate(float perMinute) =>
            -Mathf.Log(Mathf.Max(0.0001f, Random.value)) * 60f / Mathf.Max(0.01f, perMinute);

        /// <summary>
        /// Weights are 42% graze, 30% stand, 13% doze, 8% groom and 7% look. A driven horse stands
        /// instead of dozing or grooming. Each mood has its own length range.
        /// </summary>
        private void NextMood(float t)
        {
            float roll = Random.value;
            _mood = roll < 0.42f ? Mood.Graze
                : roll < 0.72f ? Mood.Stand
                : roll < 0.85f ? Mood.Doze
                : roll < 0.93f ? Mood.Groom
                : Mood.Look;
            _groomSide = Random.value < 0.5f ? -1f : 1f;
            if (Driven && (_mood == Mood.Doze || _mood == Mood.Groom))
                _mood = Mood.Stand;
            if (_mood == Mood.Look)
                _lookAt = (Vector2)transform.position + Random.insideUnitCircle.normalized * 4f;

            float lasts = _mood switch
            {
                Mood.Graze => Random.Range(12f, 50f),
                Mood.Doze => Random.Range(20f, 60f),
                Mood.Look => Random.Range(3f, 8f),
                Mood.Groom => Random.Range(2.5f, 5f),
                _ => Random.Range(5f, 18f)
            };
            _moodUntil = t + lasts;
        }

        /// <summary>
        /// Repaints the model unless, with no forced paint and no retack, the pose is within the
        /// threshold and yaw within 0.2° moving or 1° still. Building, painting and anchoring hair
        /// and drape all use the same pose.
        /// </summary>
        private void Ask(bool now)
        {
            HorsePose pose = _motion.On(_pose);
            bool moving = Speed > 0.4f || Mathf.Abs(_turning) > 0.05f;
            if (IsDown)
            {
                pose = _fall.On(pose);
                moving = _fall.Moving;
            }

            pose = Flushed(pose);
            // Moving horses repaint on tiny changes. Still ones tolerate coarser drift so idle
            // sway costs fewer paints.
            float step = moving ? 0.01f : 0.0625f;
            float turn = moving ? 0.2f : 1f;
            if (!now && !_retacked && _shape != null && Close(pose, _painted, step) &&
                Mathf.Abs(Mathf.DeltaAngle(_paintedYaw * Mathf.Rad2Deg, _yaw * Mathf.Rad2Deg)) < turn)
                return;

            _retacked = false;
            _painted = pose;
            _paintedYaw = _yaw;
            using (BuildMarker.Auto())
                _shape = HorseModel.Build(look, pose, _shape);
            using (PrepareMarker.Auto())
                HorseBatch.Paint(_shape, _yaw, Scale, _colours, _canvas, _scratch);
            _fresh = true;
            using (AnchorMarker.Auto())
            {
                using (AnchorHairMarker.Auto())
                    _hair.Anchor(_shape, look, pose);
                using (AnchorDrapeMarker.Auto())
                    _drape?.Anchor(_shape, pose);
            }
        }

        /// <summary>
        /// Zeroes values so tiny they are of no use, so they do not slow the float maths
        /// downstream.
        /// </summary>
        private static HorsePose Flushed(HorsePose pose)
        {
            pose.neck = Flushed(pose.neck);
            pose.turn = Flushed(pose.turn);
            pose.nod = Flushed(pose.nod);
            pose.bend = Flushed(pose.bend);
            pose.breathe = Flushed(pose.breathe);
            pose.pitch = Flushed(pose.pitch);
            pose.roll = Flushed(pose.roll);
            pose.arch = Flushed(pose.arch);
            pose.fall = Flushed(pose.fall);
            pose.sit = Flushed(pose.sit);
            pose.lower = Flushed(pose.lower);
            return pose;
        }

        private static float Flushed(float x) => x > -1e-30f && x < 1e-30f ? 0f : x;

        /// <summary>
        /// Every pose channel within step, and breathing exactly equal.
        /// </summary>
        private static bool Close(HorsePose a, HorsePose b, float step) =>
            Mathf.Abs(a.neck - b.neck) < step && Mathf.Abs(a.turn - b.turn) < step && Mathf.Abs(a.nod - b.nod) < step &&
            Mathf.Abs(a.bend - b.bend) < step && a.breathe == b.breathe && Mathf.Abs(a.pitch - b.pitch) < step &&
            Mathf.Abs(a.roll - b.roll) < step && Mathf.Abs(a.arch - b.arch) < step && Mathf.Abs(a.fall - b.fall) < step &&
            Mathf.Abs(a.sit - b.sit) < step && Mathf.Abs(a.lower - b.lower) < step;

        /// <summary>
        /// Places the gait, bob, rider and reins. It then lifts the drawn children so the sort
        /// pivot sits at the front-most point, steps the hair and drape with wind, paints legs,
        /// drape and hair into the layer, and uploads. Flesh textures upload only after a repaint
        /// or while soft.
        /// </summary>
        private void Draw(float dt)
        {
            if (_hair == null || _body == null)
                return;
            if (_shape == null)
                return;

            float yaw = _paintedYaw;
            float unit = Unit;
            float scale = Scale;
            Vector2 at = transform.position;
            Rested();
            if (!Application.isPlaying || !_gait.Placed)
                _gait.Place(Rest);

            float speed = Speed;
            // The bob is rounded to whole pixels so the sprite moves in clean steps.
            float bob = speed > 0.4f ? _gait.Bob(Mathf.Clamp01(speed / Paced(1.5f))) : 0f;
            float pixelBob = Mathf.Round(bob * scale) / scale;
            _bob = pixelBob * unit;
            bool ridden = _rider != null && _rider.Step(dt, look, _painted, yaw, _gait, speed, unit, bob, _turning, IsDown,
                _hair, _drape, _shape, scale);
            Reins(dt, yaw);

            float low = 0f;
            float cos = Mathf.Cos(_yaw);
            float sin = Mathf.Sin(_yaw);
            // The lowest body corner sets the sort pivot, and the drape widens it slightly.
            float half = 0.2f * HorseModel.Width(look) + (_drape != null ? 0.04f : 0f);
            for (int leg = 0; leg < 4; leg++)
                low = Mathf.Min(low,
                    Placed(new Vector2(leg < 2 ? 0.55f : -0.55f, leg % 2 == 0 ? -half : half), cos, sin).y * unit);

            // When down, the lowest hoof sole or flank sets the pivot instead.
            if (IsDown)
            {
                low = float.MaxValue;
                float width = 0.2f * HorseModel.Width(look);
                for (int leg = 0; leg < 4; leg++)
                {
                    Vector3 sole = HorseLegs.SoleOf(leg);
                    Vector3 flank = HorseModel.Spine(_painted,
                        new Vector3(leg < 2 ? 0.5f : -0.5f, 0.72f, leg % 2 == 0 ? -width : width));
                    low = Mathf.Min(low, Placed(new Vector2(sole.x, sole.z), cos, sin).y * unit);
                    low = Mathf.Min(low, Placed(new Vector2(flank.x, flank.z), cos, sin).y * unit);
                }
            }

            if (ridden)
            {
                Vector3 right = _rider.TreadRight;
                Vector3 left = _rider.TreadLeft;
                low = Mathf.Min(low, Placed(new Vector2(right.x, right.z), cos, sin).y * unit);
                low = Mathf.Min(low, Placed(new Vector2(left.x, left.z), cos, sin).y * unit);
            }

            Put(_drawn, ref _drawnAt, new Vector3(0f, low - 0.02f, 0f));
            Put(_lifted, ref _liftedAt, new Vector3(0f, pixelBob * scale / 24f - low + 0.02f, 0f));

            _hair.ears = _ears;
            _hair.carriage = IsDown ? 0f : speed > 0.4f ? _gait.TailCarriage : _mood == Mood.Look ? 0.15f : 0f;
            _hair.raised = _tailUp;
            _hair.Place(Ground(at), yaw, bob);
            // After time offscreen or baked, the hair is calmed and pre-stepped so it does not
            // swing in from stale positions.
            if (_unseen)
            {
                _unseen = false;
                _hair.Calm();
                _drape?.Calm();
                for (int i = 0; i < 2; i++)
                    _hair.Step(1f / 30f, Vector3.zero);
            }

            if (dt > 0f)
            {
                using (HairMarker.Auto())
                    _hair.Step(dt, Wind(at));
            }

            using (FlushMarker.Auto())
                HorseBatch.Flush();

            _layer.stiffFore = _drape != null || HorseArmour.RigidFore(look);
            _layer.stiffHind = _drape != null || HorseArmour.RigidHind(look);
            _layer.Begin(_canvas, yaw, scale);
            HorseLegs.Draw(_layer, look, _painted, _gait, pixelBob, scale, 0f, _sides,
                _fall != null && _fall.Down ? _fall.legs : null);
            if (_drape != null)
            {
                _drape.Legs(look);
                _drape.Place(Ground(at), yaw, bob);
                using (DrapeMarker.Auto())
                    _drape.Step(dt, Wind(at));
                _drape.Draw(_layer, yaw);
            }

            _hair.Draw(_layer);
            _layer.Finish(_colours);
            _partsTexture.SetPixelData(_layer.picture.colour, 0, 0);
            _partsTexture.Apply(false);

            // When the layer drew soft flesh, that picture is uploaded in place of the canvas.
            bool soft = _layer.Soft;
            HorsePicture flesh = soft ? _layer.flesh : _canvas;
            if (_fresh)
                FitLight(yaw);
            if (_fresh || soft || _wasSoft)
            {
                _fleshTexture.SetPixelData(flesh.colour, 0, 0);
                _fleshTexture.Apply(false);
                _fleshBumps.SetPixelData(flesh.normal, 0, 0);
                _fleshBumps.Apply(false);
            }

            _fresh = false;
            _wasSoft = soft;
            if (ridden)
                _rider.Place(yaw, scale, unit, flesh, _layer);
        }

        /// <summary>
        /// World position in model units for hair and drape, with y unsquashed by Upward rather
        /// than 0.4.
        /// </summary>
        private Vector2 Ground(Vector2 at) => new Vector2(at.x, at.y / Upward) / Unit;

        /// <summary>
        /// Weather wind divided by 12 and scaled by the local grass gust. Screen y maps to model z.
        /// Wind that is near zero returns zero, which also lets Sleeping start.
        /// </summary>
        private static Vector3 Wind(Vector2 at)
        {
            Vector2 weather = ClothPhysics.WeatherWind / 12f;
            if (weather.sqrMagnitude < 0.0001f)
                return Vector3.zero;
            float gust = Environment.Grass.GustAt(at);
            return new Vector3(weather.x, 0f, weather.y) * (3f * gust);
        }
    }
}
