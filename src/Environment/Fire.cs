/*
 * Simulates and draws a fire as a list of burning spots, each with its own fuel, heat, smoulder
 * and particle system, plus one pool of flame, ember and glow bits and another of smoke bits.
 * Start builds the smoke system and the light, and lighting seeds one spot, or one per body part.
 * Each Update steps every spot (rain, fuel, heat, emission, scorching, spreading) and then moves
 * the bits. LateUpdate hands the bits to the particle systems as snapped pixels, then places the
 * light and sets the crackle. All fires share the Active list, the set of burnt ground cells, and
 * caches of solid and roofed space that are cleared when they grow old or volumes change near
 * them.
 */
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Player;
using UnityEngine;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// A fire drawn in pixel particles. It burns in spots: on the ground, on a wall
    /// or roof, or on the parts of a body. Each spot runs on fuel, heats up and dies
    /// down, throws flames, embers, glow and smoke, and scorches what it stands on.
    /// A spreading fire sets new spots going on wood and, briefly, on bare ground.
    /// Rain out in the open douses it, and people standing in it catch fire.
    /// </summary>
    public class Fire : MonoBehaviour
    {
        /// <summary>
        /// Only Local fires call Spread, and only Local fires are listed by Loose; only a Contained
        /// fire off a body can put a blocking box on the pathfinder.
        /// </summary>
        public enum Spreading { Contained, Local }

        // ------------------------------------------------------------------ the shape

        [Header("Fire")]
        public Spreading spreading = Spreading.Contained;
        /// <summary>
        /// Becomes the radius of the first spot Seed makes, and sets the nav box half-size (radius
        /// + 0.15) and the gizmo ellipse.
        /// </summary>
        [Tooltip("How wide it burns where it is put.")]
        [Min(0.05f)] public float radius = 0.3f;
        /// <summary>
        /// Multiplies every spot's Scale, so flame rate, rise speed, smoke start height, scorch
        /// reach on walls and the light all grow with it.
        /// </summary>
        [Tooltip("How tall the flames reach - 1 a campfire.")]
        [Min(0.1f)] public float size = 1f;
        /// <summary>
        /// Read only by Seed, and only when no volume was handed in through Start.
        /// </summary>
        [Tooltip("Burns on the wall or roof drawn where it is put. Off, or with nothing " +
                 "there, it burns Height above the ground under it.")]
        public bool onSurface = true;
        /// <summary>
        /// Start calls SetLit(true) right after Build when this is set; otherwise the fire waits
        /// dark until SetLit is called.
        /// </summary>
        public bool startLit = true;

        /// <summary>Every enabled fire.</summary>
        public static readonly List<Fire> Active = new List<Fire>();

        // ---------------------------------------------------------------- finding it

        /// <summary>
        /// True when a spot of some fire, not on a body, still has fuel within
        /// `within` of the drawn point.
        /// </summary>
        public static bool BurningNear(Vector2 drawn, float within)
        {
            // Walks every spot of every enabled fire, so each call costs the total spot count;
            // squared distances skip the root, so within 0.5 is tested against 0.25.
            foreach (var fire in Active)
            {
                foreach (var spot in fire._spots)
                {
                    // Spent spots still smoulder but are passed over; body spots are left out by
                    // OnBody, whatever their fuel.
                    if (spot.fuel <= 0f || spot.OnBody) continue;
                    if ((spot.Drawn - drawn).sqrMagnitude < within * within) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The ground under every spot of the spreading fires that still has fuel
        /// and burns low on the bare ground - not on a body, a wall or a roof.
        /// </summary>
        public static void Loose(List<Vector2> into)
        {
            // Cleared first, so a caller can hand in the same list every time.
            into.Clear();
            foreach (var fire in Active)
            {
                // A destroyed component still in the list compares equal to null in Unity, so it
                // is skipped.
                if (fire == null) continue;
                if (fire.spreading != Spreading.Local) continue;
                foreach (var spot in fire._spots)
                {
                    if (spot.fuel <= 0f || spot.OnBody) continue;
                    // Spots on a volume, or 0.3 or more above the ground, are left out, close to
                    // the height above which Spread stops stepping onto bare ground.
                    if (spot.volume != null || spot.height >= 0.3f) continue;
                    into.Add(spot.ground);
                }
            }
        }

        [Tooltip("How far above the ground it burns - a brazier's bowl. It sits where it " +
                 "is drawn; the ground is this far below.")]
        [Min(0f)] public float height;
        [Tooltip("Rain out in the open puts it out.")]
        public bool rainPutsOut = true;
        [Tooltip("Seconds of full rain before a spot out in the open goes out.")]
        [Min(0.1f)] public float douseTime = 8f;
        [Tooltip("Seconds it burns before dying down. 0 burns forever.")]
        [Min(0f)] public float burnTime;
        [Tooltip("Chance, every third of a second, that somebody standing in it catches " +
                 "fire. 0 for a fire nobody can catch from.")]
        [Range(0f, 1f)] public float catchesPeople = 0.5f;

        [Header("Spreading")]
        [Tooltip("How far from where it started it can reach.")]
        [Min(0f)] public float reach = 2.5f;
        [Tooltip("How many burning spots it can grow to.")]
        [Range(1, 64)] public int maxSpots = 24;
        [Tooltip("Seconds, on average, before a burning spot sets the next one going.")]
        [Min(0.1f)] public float catchTime = 2f;
        [Tooltip("Seconds a wooden spot it spread to burns before it is spent. Grass burns " +
                 "a third of it.")]
        [Min(1f)] public float spotBurnTime = 20f;
        [Tooltip("Catches on the bare ground too - grass, straw - briefly. Off, it only " +
                 "climbs what is wooden.")]
        public bool spreadsOnGround = true;

        [Header("Look")]
        public Color core = new Color(1f, 0.96f, 0.72f);
        public Color flame = new Color(1f, 0.62f, 0.16f);
        /// <summary>
        /// Also tints low smoke and the glow bits left on charred ground.
        /// </summary>
        public Color edge = new Color(0.86f, 0.25f, 0.05f);
        /// <summary>
        /// Its alpha caps every smoke bit's alpha in Draw.
        /// </summary>
        public Color smokeColour = new Color(0.22f, 0.21f, 0.2f, 0.55f);
        /// <summary>
        /// Also silences Puff, so a doused spot gives no burst.
        /// </summary>
        public bool smoke = true;
        public bool embers = true;

        [Tooltip("Leaves the ground and walls it burns on scorched, black in the middle.")]
        public bool scorch = true;

        // --------------------------------------------------------------------- light

        [Header("Light")]
        public Color lightColour = new Color(1f, 0.58f, 0.25f);
        /// <summary>
        /// Shine multiplies it by the square root of total heat, capped at 2.5, and by a flicker of
        /// 0.85 to 1.15.
        /// </summary>
        [Min(0f)] public float lightIntensity = 1.4f;
        /// <summary>
        /// Also widens the on-camera margin in Seen, so the light is kept while the fire is just
        /// off screen.
        /// </summary>
        [Min(0.1f)] public float lightRadius = 6f;

        [Header("Sound")]
        [Tooltip("Loops while it burns, louder the bigger it is. Empty = silent.")]
        public UnityEngine.Audio.AudioResource crackle;
        /// <summary>
        /// Crackle multiplies it by the square root of heat, held between 0.5 and 1.6.
        /// </summary>
        [Range(0f, 1f)] public float crackleVolume = 0.06f;
        [Tooltip("Takes the harsh top off the crackle, in Hz - lower is softer and " +
                 "further away.")]
        [Range(500f, 22000f)] public float crackleCutoff = 2500f;
        /// <summary>
        /// Handed to AudioManager.SpawnSound with the clip when the crackle is first made.
        /// </summary>
        [Min(1f)] public float crackleRange = 9f;

        // How many smoke bits are gathered under a roof, so the layer thickens.
        int _trapped;
        // The last crackle any fire was given, for fires given none of their own.
        static UnityEngine.Audio.AudioResource _anyCrackle;
        /// <summary>
        /// Non-null marks a fire made by OnBody: SetLit seeds one spot per part through SeedBody,
        /// and KeptOffIt never blocks for it.
        /// </summary>
        List<Hurtbox> _bodyParts;
        /// <summary>
        /// Given to each body spot as its owner, whose GroundY the spot stands on while alive.
        /// </summary>
        Character _body;

        // The ground that has burnt out, in cells of BurntCell, so it is not lit
        // again. Kept while play lasts; a scene loaded afresh starts it clean.
        const float BurntCell = 0.12f;
        /// <summary>
        /// MarkBurnt fills it when a spot that burned for more than one heat-second goes out; Start
        /// and Spread refuse points in it.
        /// </summary>
        static readonly HashSet<Vector2Int> Burnt = new HashSet<Vector2Int>();

        // Pixels per unit; every bit is drawn snapped to this grid.
        const float Pixels = 32f;

        /// <summary>
        /// _flameCount and _smokeCount are the live lengths of _flames and _smoke; bits past them
        /// are dead and are overwritten.
        /// </summary>
        int _flameCount;
        int _smokeCount;
        /// <summary>
        /// The pools double until they reach these caps; after that Room turns new bits away.
        /// </summary>
        const int MaxFlames = 2500;
        const int MaxSmoke = 900;

        /// <summary>
        /// Draws smoke that has risen above the top of its spot, on the "Roof" sorting layer at
        /// order 500.
        /// </summary>
        ParticleSystem _smokeSystem;
        UnityEngine.Rendering.Universal.Light2D _light;
        WorldLight.LightHeight _lightHeight;
        AudioSource _sound;

        /// <summary>
        /// Indoor muffle at the light, sampled every 0.25 s by Crackle and kept between samples.
        /// </summary>
        float _muffle;
        float _nextMuffle;
        /// <summary>
        /// Counts down in Update; CatchPeople runs each time it reaches zero, then it is set back
        /// to 0.33.
        /// </summary>
        float _nextCatchPeople;

        /// <summary>
        /// The ground under the first seeded spot, and the centre of both reach and the nav box.
        /// </summary>
        Vector2 _origin;
        bool _lit;
        /// <summary>
        /// Added to the bit index, it staggers costly solid lookups so each bit checks only every
        /// second or third frame.
        /// </summary>
        int _frame;
        /// <summary>
        /// A volume given to Start; Seed stands the first spot on it instead of probing.
        /// </summary>
        WorldLight.HeightVolume _startOn;
        /// <summary>
        /// Zero means no box is held; otherwise it is the id NavGrid.AddBox returned, which
        /// RemoveBox needs.
        /// </summary>
        int _navBox;
        /// <summary>
        /// Total heat from this fire's last Shine; other fires compare their own heat with it to
        /// decide whose light shows.
        /// </summary>
        float _shownHeat;

        /// <summary>
        /// Shared by every fire and refilled just before each AddBox call.
        /// </summary>
        static readonly Vector2[] NavCorners = new Vector2[4];

        // Where solid and roofed space is, cached in cells, until the volumes change.
        const float CacheCell = 0.0625f;
        /// <summary>
        /// Answer of SolidAtAny per cell and height, for flames meeting roofs, smoke turning back
        /// and rain cover.
        /// </summary>
        static readonly Dictionary<(int, int, int), WorldLight.HeightVolume> SolidCache =
            new Dictionary<(int, int, int), WorldLight.HeightVolume>();
        /// <summary>
        /// Whether a cell at a height has a roof or solid right there, asked by smoke.
        /// </summary>
        static readonly Dictionary<(int, int, int), bool> CappedCache =
            new Dictionary<(int, int, int), bool>();
        /// <summary>
        /// Volume under a drawn point, keyed by whole pixels rather than CacheCell.
        /// </summary>
        static readonly Dictionary<(int, int), WorldLight.HeightVolume> UnderCache =
            new Dictionary<(int, int), WorldLight.HeightVolume>();
        /// <summary>
        /// Read cursor handed to TakeChanges, moved on by it.
        /// </summary>
        static int _changesRead;
        /// <summary>
        /// The change count the caches were last checked against; when it matches ChangesLogged and
        /// the caches are fresh, KeepCache returns at once.
        /// </summary>
        static int _cachedChanges = -1;
        /// <summary>
        /// Time of the last clear; caches older than 4 s are thrown away.
        /// </summary>
        static float _cacheBorn;
        /// <summary>
        /// Bounding rects of every cell cached so far; a volume change outside both leaves the
        /// caches alone.
        /// </summary>
        static Rect _solidSpan;
        static Rect _underSpan;
        /// <summary>
        /// False until the first cell of that cache is remembered, so the span is meaningless until
        /// then.
        /// </summary>
        static bool _anySolid;
        static bool _anyUnder;
        /// <summary>
        /// Tallest volume height seen while filling UnderCache; ChangedNear stretches the under
        /// span down by it.
        /// </summary>
        static float _underTallest;
        /// <summary>
        /// Reused each check to take volume changes into, so no list is made per call.
        /// </summary>
        static readonly List<Rect> Changed = new List<Rect>();
        /// <summary>
        /// Reused by CappedNow for the volumes near a point.
        /// </summary>
        static readonly List<WorldLight.HeightVolume> CappedFound = new List<WorldLight.HeightVolume>();

        /// <summary>
        /// Handed to BodyMarks.Put; Scorch picks between them by a roll against the blackness
        /// fraction.
        /// </summary>
        const byte BurntBrown = 110;
        const byte BurntBlack = 235;
        /// <summary>
        /// Ground and wall scorch colours: Scorched outside the blackness radius, Char inside it,
        /// and on the ground one in ten of those Ash.
        /// </summary>
        static readonly Color32 Scorched = new Color32(48, 34, 24, 140);
        static readonly Color32 Char = new Color32(20, 17, 15, 235);
        static readonly Color32 Ash = new Color32(66, 62, 58, 220);

        /// <summary>
        /// Every spot, burning or smouldering; Update removes one only when StepSpot returns false.
        /// </summary>
        readonly List<Spot> _spots = new List<Spot>();
        /// <summary>
        /// Flame, ember and glow bits share this pool; smoke has its own, so heavy smoke cannot
        /// crowd out flames.
        /// </summary>
        Bit[] _flames = new Bit[128];
        Bit[] _smoke = new Bit[64];
        /// <summary>
        /// Sized to MaxSmoke; smoke bits never exceed that, so the shared smoke draw list cannot
        /// overflow.
        /// </summary>
        readonly ParticleSystem.Particle[] _smokeDraw = new ParticleSystem.Particle[MaxSmoke];

        /// <summary>
        /// Set each Update by Seen; while false no bits are emitted or kept, and the light is off.
        /// </summary>
        bool _seen = true;
        /// <summary>
        /// 6 ÷ spot count, held to 0.35..1: 3 spots give 1, 12 give 0.5, 24 give 0.35, so big fires
        /// emit fewer bits per spot.
        /// </summary>
        float _density = 1f;
        /// <summary>
        /// Made once by PixelMaterial and shared by every fire's particle systems.
        /// </summary>
        static Material _material;

        /// <summary>True once it has been set going.</summary>
        public bool IsLit => _lit;

        /// <summary>
        /// Makes a fire `height` above `ground`, standing on `on` when one is given.
        /// Returns null where that point has already burnt out.
        /// </summary>
        public static Fire Start(
            Vector2 ground,
            float height,
            WorldLight.HeightVolume on = null,
            float size = 0.5f,
            float seconds = 12f,
            Spreading spreading = Spreading.Local)
        {
            // It burns `height` above its seat, so test the point it lights.
            if (IsBurnt(new Vector2(ground.x, ground.y + height))) return null;

            // The object sits at the lit point, ground plus height, which is where Seed starts
            // from.
            var go = new GameObject("Fire");
            go.transform.position = new Vector3(ground.x, ground.y + height, 0f);
            var fire = go.AddComponent<Fire>();
            // Off, Seed uses the volume handed in, or else stays height above ground, without
            // probing for a surface.
            fire.onSurface = false;
            fire.height = height;
            fire.size = size;
            // A first spot one burnt cell wide, 0.12.
            fire.radius = BurntCell;
            fire.burnTime = seconds;
            fire.spreading = spreading;
            fire.lightIntensity = 1f;
            fire.lightRadius = 4f;
            // Read once by Seed when the fire is lit.
            fire._startOn = on;
            return fire;
        }

        /// <summary>
        /// Only enabled fires are found by BurningNear, Loose and Shine.
        /// </summary>
        void OnEnable() => Active.Add(this);

        void OnDisable()
        {
            Active.Remove(this);
            // A disabled fire gives back its nav box; if it is enabled again, the next Update's
            // KeptOffIt puts the box back.
            Unblocked();
        }

        /// <summary>
        /// While a contained fire off any body is lit and can catch people, a deadly
        /// box round it keeps the pathfinder away; it is taken out when that ends.
        /// </summary>
        void KeptOffIt()
        {
            // Needed only while lit, Contained, off a body and able to catch people.
            bool needed = _lit && spreading == Spreading.Contained && _bodyParts == null
                          && catchesPeople > 0f;
            // Does nothing unless the need and the held box disagree, so the box is added or
            // removed only on a change.
            if (needed == (_navBox != 0)) return;
            if (!needed) { Unblocked(); return; }

            // Out a little way, so standing by it does not count.
            float half = radius + 0.15f;
            // A square centred on the first spot's ground: radius 0.3 gives half 0.45, a box 0.9
            // wide.
            NavCorners[0] = _origin + new Vector2(-half, -half);
            NavCorners[1] = _origin + new Vector2(half, -half);
            NavCorners[2] = _origin + new Vector2(half, half);
            NavCorners[3] = _origin + new Vector2(-half, half);
            // The id is kept so Unblocked can take the box away later.
            _navBox = Core.NavGrid.AddBox(NavCorners, 3);
        }

        void Unblocked()
        {
            // Called both by KeptOffIt and OnDisable; with no box held it does nothing.
            if (_navBox == 0) return;
            Core.NavGrid.RemoveBox(_navBox);
            _navBox = 0;
        }

        // ------------------------------------------------------------- seated on a body

        /// <summary>
        /// A fire that burns on the given parts of a character, following them.
        /// </summary>
        public static Fire OnBody(Character who, List<Hurtbox> parts, float size = 1f)
        {
            // Placed at the character; Contained means it never spreads, and rain cannot douse it.
            var go = new GameObject("Fire On " + who.name);
            go.transform.position = who.transform.position;
            var fire = go.AddComponent<Fire>();
            fire.spreading = Spreading.Contained;
            fire.onSurface = false;
            fire.size = size;
            fire.rainPutsOut = false;
            fire.lightIntensity = 1.3f;
            fire.lightRadius = 5f;
            // Holding the parts makes SetLit seed from them rather than from the transform.
            fire._bodyParts = parts;
            fire._body = who;
            return fire;
        }

        /// <summary>
        /// A spot on every part of the body, burning until the fire is put out.
        /// </summary>
        void SeedBody()
        {
            // Parts that are gone are skipped; each remaining part gets one spot with infinite
            // fuel, so only SetLit(false) or losing the part ends it.
            foreach (var part in _bodyParts)
            {
                if (part == null) continue;

                // Head 0.09, torso 0.14, anything else 0.07, so a bigger part throws more flames
                // through Scale.
                var radius = part.region switch
                {
                    Hurtbox.Region.Head => 0.09f,
                    Hurtbox.Region.Torso => 0.14f,
                    _ => 0.07f
                };

                var spot = new Spot
                {
                    radius = radius,
                    fuel = float.PositiveInfinity,
                    phase = Random.value * 10f,
                    follow = part.transform,
                    owner = _body,
                    look = part.Renderer
                };
                // Follow runs before AddSpot, so ground and height are set before the holder is
                // placed from them.
                Follow(spot);
                AddSpot(spot);
            }
        }

        /// <summary>
        /// Puts the spot where the part it follows is, standing on its living owner's
        /// ground. A spot whose part is gone runs out of fuel.
        /// </summary>
        static void Follow(Spot spot)
        {
            // Min with 0 brings fuel to zero unless it is already below, so the spot goes spent
            // and smoulders out.
            if (spot.follow == null) { spot.fuel = Mathf.Min(spot.fuel, 0f); return; }

            var drawn = (Vector2)spot.follow.position;
            // While the owner lives and the part is still under it, the spot stands on the owner's
            // ground; otherwise 0.06 below the part, so a part at y 2.0 gets ground 1.94 and
            // height 0.06.
            float ground = spot.owner != null && spot.owner.IsAlive
                           && spot.follow.IsChildOf(spot.owner.transform)
                ? spot.owner.GroundY
                : drawn.y - 0.06f;

            spot.ground = new Vector2(drawn.x, ground);
            spot.height = Mathf.Max(0f, drawn.y - ground);

            // Only holders off a volume are moved; a volume spot's system is parented under the
            // volume's canvas.
            if (spot.holder != null && spot.volume == null)
                spot.holder.transform.position = new Vector3(drawn.x, ground - 0.02f, 0f);
        }

        // -------------------------------------------------------------- burnt ground

        /// <summary>
        /// Burnt ground lasts until a scene is loaded on its own.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget()
        {
            // Runs on entering play before any scene loads, so burnt ground from a prior session
            // is wiped; removing the handler before adding keeps exactly one.
            Burnt.Clear();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
        }

        static void Loaded(UnityEngine.SceneManagement.Scene scene,
                           UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Additive loads keep burnt ground; only a whole new scene clears it.
            if (mode == UnityEngine.SceneManagement.LoadSceneMode.Single) Burnt.Clear();
        }

        /// <summary>
        /// Floors rather than truncates, so x = -0.05 falls in cell -1 and x = 0.05 in cell 0.
        /// </summary>
        static Vector2Int Cell(Vector2 drawn)
            => new Vector2Int(Mathf.FloorToInt(drawn.x / BurntCell),
                              Mathf.FloorToInt(drawn.y / BurntCell));
        public static bool IsBurnt(Vector2 drawn) => Burnt.Contains(Cell(drawn));

        /// <summary>
        /// Marks the cells its scorch covers as burnt - round it on the ground, and
        /// up from it on a wall.
        /// </summary>
        void MarkBurnt(Spot spot)
        {
            // a is the charred radius: radius 0.12 after 12 heat-seconds gives 0.12 × 1.6 = 0.192.
            float a = Charred(spot);
            var at = spot.Drawn;
            // dy runs from -above to below, so on a wall the marked strip goes 0.05 under the spot
            // and a over it, and on the ground ±0.6a.
            float above = spot.OnWall ? 0.05f : a * 0.6f;
            float below = spot.OnWall ? a : a * 0.6f;
            // Steps of 0.06, half a 0.12 cell, so no cell inside the box is skipped.
            for (float dx = -a; dx <= a; dx += 0.06f)
                for (float dy = -above; dy <= below; dy += 0.06f)
                    Burnt.Add(Cell(at + new Vector2(dx, dy)));
        }

        // ------------------------------------------------------------------ lighting

        /// <summary>Sets it going, or runs every spot out of fuel.</summary>
        public void SetLit(bool lit)
        {
            // Asking for the state it already has does nothing, so a lit fire is not seeded twice.
            if (lit == _lit) return;
            _lit = lit;
            if (lit)
            {
                // A body fire seeds one spot per part; any other seeds one spot from the
                // transform.
                if (_bodyParts != null) { SeedBody(); return; }
                Seed();
                return;
            }
            // Putting out only zeroes fuel; heat then falls and each spot smoulders until StepSpot
            // drops it.
            foreach (var spot in _spots) spot.fuel = 0f;
        }

        void Start()
        {
            // Build first, so the smoke system and light exist before any spot is stepped or
            // drawn.
            Build();
            if (startLit) SetLit(true);
        }

        void Seed()
        {
            // Three cases: a volume handed in, a surface found under the point, or bare ground
            // height below.
            var at = (Vector2)transform.position;
            var spot = new Spot
            {
                radius = radius,
                fuel = burnTime > 0f ? burnTime : float.PositiveInfinity,
                phase = Random.value * 10f
            };
            // With a volume handed in, the seat is height below the transform and the height is
            // passed as the rise above it.
            if (_startOn != null)
                OnVolume(spot, _startOn, at - Vector2.up * height, height);
            else if (onSurface && WorldLight.HeightVolume.SolidUnder(at, out var ground, out var volume)
                     && volume != null)
                OnVolume(spot, volume, ground, at.y - ground.y);
            else
            {
                // Nothing to stand on: burns height above the ground beneath.
                spot.ground = at - Vector2.up * height;
                spot.height = height;
            }
            // Taken from the first spot only, so reach and the nav box stay centred where the fire
            // began.
            _origin = spot.ground;
            AddSpot(spot);
        }

        void AddSpot(Spot spot)
        {
            // A volume spot's system goes under the parent of that volume's blood canvas at
            // sorting order 1, so it is drawn with the wall or roof.
            _spots.Add(spot);
            if (spot.volume != null)
            {
                // top picks the roof-top canvas or the wall canvas.
                var parent = BloodCanvas.OnVolume(spot.volume, spot.top).transform.parent;
                spot.system = MakeSystem(parent, PixelMaterial(), MaxFlames, "Default", 1);
                spot.holder = spot.system.gameObject;
                return;
            }
            var holder = new GameObject("Burning");
            holder.transform.SetParent(transform, false);
            // Placed slightly below the ground, a third of the radius lower.
            holder.transform.position = new Vector3(spot.ground.x, spot.ground.y - spot.radius * 0.3f, 0f);
            holder.AddComponent<UnityEngine.Rendering.SortingGroup>().sortingLayerName = "Default";
            spot.system = MakeSystem(holder.transform, PixelMaterial(), MaxFlames, "Default", 0);
            spot.holder = holder;
        }

        static void RemoveSpot(Spot spot)
        {
            // Destroying the holder takes the particle system with it; system is cleared so Draw
            // skips bits still pointing at this spot.
            if (spot.holder != null) Destroy(spot.holder);
            spot.system = null;
        }

        static void OnVolume(Spot spot, WorldLight.HeightVolume volume, Vector2 ground, float up)
        {
            // The volume's top is read at the point in its local space, then compared with how
            // high the spot is.
            float top = volume.TopAt((Vector2)volume.transform.InverseTransformPoint(ground));
            spot.volume = volume;
            // Within 0.08 of the top it sits on the roof: top 1.0 and rise 0.95 counts as on top,
            // 0.9 as on the wall.
            spot.top = up >= top - 0.08f;
            // Roof spots keep the given ground and take the top as height; wall spots move 0.02
            // lower and keep their rise.
            spot.ground = spot.top ? ground : ground - Vector2.up * 0.02f;
            spot.height = spot.top ? top : Mathf.Max(0f, up);
        }

        void Build()
        {
            // Remembered so fires made by Start or OnBody, which are given no clip, still crackle.
            if (crackle != null) _anyCrackle = crackle;
            // One smoke system per fire for smoke that has risen above its spots.
            _smokeSystem = MakeSystem(transform, PixelMaterial(), MaxSmoke, "Roof", 500);

            var go = new GameObject("Light");
            go.transform.SetParent(transform, false);
            _light = go.AddComponent<UnityEngine.Rendering.Universal.Light2D>();
            _light.lightType = UnityEngine.Rendering.Universal.Light2D.LightType.Point;
            _light.color = lightColour;
            // Starts dark; Shine sets the real intensity each LateUpdate.
            _light.intensity = 0f;
            _light.pointLightOuterRadius = lightRadius;
            _light.pointLightInnerRadius = lightRadius * 0.1f;
            _light.falloffIntensity = 0.6f;
            _lightHeight = go.AddComponent<WorldLight.LightHeight>();
            // Crackle later places the sound at this light, so the light object is also where the
            // fire is heard from.
            _lightHeight.size = 0.3f;
        }

        internal static ParticleSystem MakeSystem(Transform parent, Material material, int max,
                                                  string layer, int order)
        {
            var go = new GameObject("Pixels");
            go.transform.SetParent(parent, false);
            var system = go.AddComponent<ParticleSystem>();
            // Stopped and cleared, set up, then played; with emission off and zero start speed,
            // particles only ever come from SetParticles.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            main.startLifetime = 1f;
            main.maxParticles = max;
            // World space, so the positions Place writes are world positions whatever the parent.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = system.emission;
            emission.enabled = false;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.sortingLayerName = layer;
            renderer.sortingOrder = order;
            system.Play();
            return system;
        }

        internal static Material PixelMaterial()
        {
            // One shared material for every fire, made on first use.
            if (_material != null) return _material;

            // One white pixel with point filtering, so each particle is a flat square tinted by
            // its colour.
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixel(0, 0, Color.white);
            texture.Apply();

            // The URP 2D unlit sprite shader, or the built-in sprite shader when that is not
            // found.
            var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            _material = new Material(shader)
            {
                name = "Fire Pixels",
                mainTexture = texture,
                hideFlags = HideFlags.HideAndDontSave
            };
            return _material;
        }

        void OnDestroy()
        {
            // The sound and the holders of volume spots do not live under this object, so they are
            // torn down by hand.
            if (_sound != null) Destroy(_sound.gameObject);
            foreach (var spot in _spots) RemoveSpot(spot);
        }

        // ------------------------------------------------------------------ burning

        void Update()
        {
            // Clamped to 0.05: a 0.2 s hitch steps only 0.05, so fuel, spreading and bits run
            // slower than real time then; a paused frame does nothing.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;

            // Checked every frame, so the nav box follows lighting, putting out and changes to
            // catchesPeople.
            KeptOffIt();
            _frame++;
            var wind = Wind();
            _seen = Seen();
            _density = Mathf.Clamp(6f / Mathf.Max(1, _spots.Count), 0.35f, 1f);

            // Backwards, so RemoveAt does not skip the next spot.
            for (int i = _spots.Count - 1; i >= 0; i--)
            {
                if (!StepSpot(_spots[i], wind, dt))
                {
                    RemoveSpot(_spots[i]);
                    _spots.RemoveAt(i);
                }
            }

            // Off screen all bits are dropped; spots still burn, scorch and spread, just without
            // emitting.
            if (!_seen)
            {
                _flameCount = 0;
                _smokeCount = 0;
            }
            else
            {
                StepFlames(wind, dt);
                StepSmoke(wind, dt);
            }

            // CatchPeople runs about three times a second, not once per frame.
            _nextCatchPeople -= dt;
            if (_nextCatchPeople <= 0f)
            {
                _nextCatchPeople = 0.33f;
                CatchPeople();
            }
        }

        bool Seen()
        {
            var camera = Camera.main;
            // No main camera or a perspective one counts as seen; the test below assumes an
            // orthographic view.
            if (camera == null || !camera.orthographic) return true;

            // Orthographic size 5, aspect 1.78 and light radius 6 give half-height 12 and
            // half-width 15.9 around the camera.
            float margin = lightRadius + 1f;
            float halfHigh = camera.orthographicSize + margin;
            float halfWide = camera.orthographicSize * camera.aspect + margin;
            var middle = (Vector2)camera.transform.position;
            foreach (var spot in _spots)
            {
                var at = spot.Drawn;
                if (Mathf.Abs(at.x - middle.x) < halfWide && Mathf.Abs(at.y - middle.y) < halfHigh)
                    return true;
            }
            // No spot inside, including a fire with no spots, counts as unseen.
            return false;
        }

        void CatchPeople()
        {
            if (catchesPeople <= 0f) return;

            foreach (var spot in _spots)
            {
                // Body spots, spots cooler than 0.5 and spots more than 1.2 up are passed over.
                if (spot.OnBody || spot.heat < 0.5f || spot.height > 1.2f) continue;
                float within = spot.radius + 0.1f;
                var everyone = Character.All;
                for (int i = 0; i < everyone.Count; i++)
                {
                    var who = everyone[i];
                    // Someone standing more than 0.5 above the spot is out of reach.
                    if (who == null || who.standingHeight > spot.height + 0.5f) continue;
                    // The vertical gap is divided by 0.6, so depth counts more: radius 0.3 gives
                    // within 0.4, and a gap of (0.2, 0.15) becomes (0.2, 0.25), squared 0.1025 <
                    // 0.16, so a roll is made.
                    var apart = new Vector2(who.transform.position.x - spot.ground.x,
                                            (who.GroundY - spot.ground.y) / 0.6f);
                    // Each hot spot rolls on its own, so someone inside several overlapping spots
                    // gets several chances per tick.
                    if (apart.sqrMagnitude <= within * within && Random.value < catchesPeople)
                        Burning.Ignite(who);
                }
            }
        }

        void LateUpdate()
        {
            // Draw, then Shine, then Crackle: Crackle puts the sound at the light Shine just
            // moved.
            Draw();
            Shine();
            Crackle();
        }

        bool StepSpot(Spot spot, Vector2 wind, float dt)
        {
            // Body spots move first, so rain, emission and scorching use where the part is now.
            if (spot.OnBody) Follow(spot);

            // Rain of 0.02 or less does not soak; douse time scales by rain, and dousing also lets
            // off a puff of 14 smoke bits.
            float rain = RainOn(spot);
            if (rain > 0.02f && spot.fuel > 0f)
            {
                spot.soaked += rain * dt / douseTime;
                if (spot.soaked >= 1f)
                {
                    spot.fuel = 0f;
                    Puff(spot, 14);
                }
            }

            // Infinite fuel stays infinite; spent fuel keeps going negative, which changes nothing
            // since only above zero counts.
            spot.fuel -= dt;
            bool burning = spot.fuel > 0f;
            // spent turns true once, so burnt ground is marked once, and only if more than one
            // heat-second was burned.
            if (!burning && !spot.spent)
            {
                spot.spent = true;
                if (spot.burned > 1f && !spot.OnBody) MarkBurnt(spot);
            }

            // The last 3 s of fuel fade the heat: 1.5 s left gives 0.5; full rain halves that.
            float target = burning ? Mathf.Min(1f, spot.fuel / 3f) * (1f - rain * 0.5f) : 0f;
            // Heat rises at 1/0.8 per second and falls at 1/1.5, so flames flare in about 0.8 s
            // and die over 1.5 s.
            spot.heat = Mathf.MoveTowards(spot.heat, target, dt / (target > spot.heat ? 0.8f : 1.5f));

            if (spot.heat > 0f || burning)
            {
                // burned counts heat-seconds; smoulder becomes 6 + burned capped at 20, so burned
                // 4 smoulders 10 s after going cold.
                spot.burned += dt * spot.heat;
                spot.smoulder = Mathf.Min(20f, 6f + spot.burned);
            }
            else
            {
                spot.smoulder -= dt;
                // A cold spot counts its smoulder down, and returning false has Update remove it.
                if (spot.smoulder <= 0f) return false;
            }

            // Emission is skipped off screen; scorching and spreading still go on.
            if (_seen) Emit(spot, wind, dt);
            if (Scorches(spot)) Scorch(spot, dt);
            // Only a Local fire whose spot is burning and above heat 0.7 tries to spread.
            if (burning && spreading == Spreading.Local && spot.heat > 0.7f) Spread(spot, wind, rain);
            return true;
        }

        /// <summary>
        /// Square root of the radius against 0.3, times size: radius 0.12 at size 0.5 gives 0.632 ×
        /// 0.5 = 0.316.
        /// </summary>
        float Scale(Spot spot) => Mathf.Sqrt(spot.radius / 0.3f) * size;

        void Emit(Spot spot, Vector2 wind, float dt)
        {
            float scale = Scale(spot);
            // 1 while any heat is left, then smoulder ÷ 10, fading the last 10 s of smouldering.
            float glowing = spot.heat > 0f ? 1f : Mathf.Clamp01(spot.smoulder / 10f);

            // Fractions carry between frames: dt 0.016, heat 1, scale 1, density 1 owes 4.16
            // flames, 4 are made and 0.16 is kept.
            spot.owedFlame += dt * 260f * spot.heat * scale * _density;
            // Hot spots smoke at 22 × heat per second; cold glowing spots keep a thin 4 per
            // second.
            spot.owedSmoke += smoke
                ? dt * (22f * spot.heat + 4f * glowing * (1f - spot.heat)) * scale * Mathf.Sqrt(_density)
                : 0f;
            spot.owedEmber += embers ? dt * 5f * spot.heat * scale : 0f;
            // Glowing bits start only after 3 heat-seconds, and only where the spot would scorch
            // and is off a body.
            spot.owedGlow += Scorches(spot) && !spot.OnBody && spot.burned > 3f
                ? dt * 2.5f * glowing * scale
                : 0f;

            while (spot.owedFlame >= 1f)
            {
                AddFlame(spot, wind, scale);
                spot.owedFlame--;
            }
            while (spot.owedSmoke >= 1f)
            {
                // Smoke starts 0.35 × size above a hot spot, but only 0.05 above a cold one.
                AddSmoke(spot, wind, scale, spot.heat > 0f ? 0.35f * size : 0.05f);
                spot.owedSmoke--;
            }
            while (spot.owedEmber >= 1f)
            {
                AddEmber(spot, wind, scale);
                spot.owedEmber--;
            }
            while (spot.owedGlow >= 1f)
            {
                AddGlow(spot);
                spot.owedGlow--;
            }
        }

        Vector2 OnSpot(Spot spot, float across)
        {
            // On the ground a bit gets a random depth of ±0.3 radius; on a wall none, since the
            // wall is upright.
            float deep = spot.OnWall ? 0f : Random.Range(-0.5f, 0.5f) * spot.radius * 0.6f;
            return new Vector2(spot.ground.x + across, spot.ground.y + deep);
        }

        void AddFlame(Spot spot, Vector2 wind, float scale)
        {
            if (!Room(ref _flames, _flameCount, MaxFlames)) return;

            // One of five tongues; tongue 2 sways about the middle, and 0 and 4 sit about 0.7 of
            // the half-width either side.
            int tongue = Random.Range(0, 5);
            float now = Time.time;
            // Each tongue sways with its own sine speed, clamped to ±0.8 radius, so flames bunch
            // into moving tongues.
            float anchor = spot.ground.x + spot.radius * 0.8f * Mathf.Clamp(
                (tongue - 2) * 0.35f + 0.5f * Mathf.Sin(now * (1.3f + tongue * 0.37f) + tongue * 2.1f + spot.phase),
                -1f, 1f);
            // Perlin noise makes a tongue's flames briefly taller or shorter together, stretching
            // their lifetime from 0.45 to 1 times.
            float tall = 0.45f + 0.55f * Mathf.PerlinNoise(now * 2.5f, tongue * 3.1f + spot.phase);
            var at = OnSpot(spot, anchor - spot.ground.x + Random.Range(-1f, 1f) * spot.radius * 0.15f);

            _flames[_flameCount++] = new Bit
            {
                kind = Kind.Flame,
                spot = spot,
                ground = at,
                height = spot.height + (spot.OnWall
                    ? Random.Range(-0.4f, 0.3f) * spot.radius
                    : Random.Range(0f, 0.04f)),
                velocity = new Vector3(0f, 0f, Random.Range(0.35f, 0.6f) * size),
                lifetime = Random.Range(0.3f, 0.65f) * tall * Mathf.Sqrt(Mathf.Max(0.3f, scale)),
                anchor = anchor,
                size = Random.value < 0.6f * scale ? 2f : 1f,
                underRoofs = spot.volume != null
            };
        }

        void AddEmber(Spot spot, Vector2 wind, float scale)
        {
            if (!Room(ref _flames, _flameCount, MaxFlames)) return;

            // Embers start anywhere in ±0.6 radius and drift with the wind from the start.
            var at = OnSpot(spot, Random.Range(-1f, 1f) * spot.radius * 0.6f);
            var drift = Random.insideUnitCircle * 0.35f + wind * 0.3f;
            _flames[_flameCount++] = new Bit
            {
                kind = Kind.Ember,
                spot = spot,
                ground = at,
                height = spot.height + 0.1f * size,
                velocity = new Vector3(drift.x, drift.y, Random.Range(1.4f, 2.8f) * size),
                lifetime = Random.Range(0.8f, 2.2f),
                size = 1f,
                underRoofs = true
            };
        }

        void AddGlow(Spot spot)
        {
            if (!Room(ref _flames, _flameCount, MaxFlames)) return;

            // Glows lie within half the charred radius of the spot.
            float within = Charred(spot) * 0.5f;
            Vector2 at;
            float up;
            // On a wall glows spread across and up the scorch; on the ground over a flattened
            // disc.
            if (spot.OnWall)
            {
                at = spot.ground + Vector2.right * Random.Range(-within, within);
                up = spot.height + Random.Range(-0.05f, within * 0.8f);
            }
            else
            {
                var offset = Random.insideUnitCircle * within;
                at = spot.ground + new Vector2(offset.x, offset.y * 0.6f);
                up = spot.height;
            }
            // Glows have no velocity; StepFlames only ages them.
            _flames[_flameCount++] = new Bit
            {
                kind = Kind.Glow,
                spot = spot,
                ground = at,
                height = Mathf.Max(0f, up),
                lifetime = Random.Range(1f, 3.5f),
                size = 1f
            };
        }

        void AddSmoke(Spot spot, Vector2 wind, float scale, float above)
        {
            if (!Room(ref _smoke, _smokeCount, MaxSmoke)) return;

            // Smoke starts within half the radius of the spot.
            var at = OnSpot(spot, Random.Range(-1f, 1f) * spot.radius * 0.5f);
            var drift = Random.insideUnitCircle * 0.1f;
            _smoke[_smokeCount++] = new Bit
            {
                kind = Kind.Smoke,
                spot = spot,
                ground = at,
                height = spot.height + above * Random.Range(0.6f, 1.2f),
                velocity = new Vector3(drift.x, drift.y, Random.Range(0.4f, 0.7f)),
                lifetime = Random.Range(3.5f, 6.5f),
                size = Random.value < 0.5f ? 2f : 3f,
                anchor = Random.value * 100f
            };
        }

        void Puff(Spot spot, int count)
        {
            // Scale 1 and a start 0 to 0.2 above the spot, whatever the spot's size.
            if (!smoke) return;
            for (int i = 0; i < count; i++)
                AddSmoke(spot, Vector2.zero, 1f, Random.Range(0f, 0.2f));
        }

        void StepFlames(Vector2 wind, float dt)
        {
            // Dead bits are swapped with the last live one; counting down means the bit swapped in
            // has already been stepped.
            for (int i = _flameCount - 1; i >= 0; i--)
            {
                ref Bit bit = ref _flames[i];
                bit.life += dt;
                if (bit.life >= bit.lifetime)
                {
                    _flames[i] = _flames[--_flameCount];
                    continue;
                }

                // t runs 0 to 1 over a bit's life and drives motion and colour.
                float t = bit.life / bit.lifetime;
                switch (bit.kind)
                {
                    case Kind.Flame:
                    {
                        // Flames speed up as they rise, 1.4 × size per second per second.
                        bit.velocity.z += 1.4f * size * dt;
                        float flicker = Mathf.Sin(Time.time * 17f + bit.anchor * 40f) * 0.15f * t;
                        // Each flame is pulled back to its tongue's x at 2.5 per unit apart per
                        // second, and wind pushes it more as it ages.
                        float pull = (bit.anchor - bit.ground.x) * 2.5f;
                        bit.ground.x += (pull + flicker + wind.x * 0.35f * t) * dt;
                        bit.ground.y += wind.y * 0.2f * t * dt;
                        float rise = bit.velocity.z * dt;
                        // Every other frame, per bit in turn, a flame under a roof that would rise
                        // into something solid moves its ground toward lower y by 1.5 × the rise
                        // instead.
                        if (bit.underRoofs && ((i + _frame) & 1) == 0
                            && SolidAt(bit.ground, bit.height + rise) != null)
                            bit.ground.y -= rise * 1.5f;
                        else
                            bit.height += rise;
                        // Past half its life a flame shrinks to one pixel.
                        if (t > 0.5f) bit.size = 1f;
                        break;
                    }
                    case Kind.Ember:
                        // Embers fall under 1.6 per second per second, are steered toward 1.2 ×
                        // wind and jitter sideways.
                        bit.velocity.z -= 1.6f * dt;
                        bit.velocity.x = Mathf.Lerp(bit.velocity.x, wind.x * 1.2f, dt * 1.5f)
                                         + Random.Range(-1f, 1f) * 2f * dt;
                        bit.velocity.y = Mathf.Lerp(bit.velocity.y, wind.y * 1.2f, dt * 1.5f);
                        // Upward speed is damped each step, so an ember slows before it falls.
                        bit.velocity.z *= 1f / (1f + 1.2f * dt);
                        bit.ground += new Vector2(bit.velocity.x, bit.velocity.y) * dt;
                        bit.height += bit.velocity.z * dt;
                        // Height counts from the ground, not the spot, so an ember thrown from a
                        // brazier falls all the way down.
                        if (bit.height <= 0f) _flames[i] = _flames[--_flameCount];
                        break;
                }
            }
        }

        void StepSmoke(Vector2 wind, float dt)
        {
            // Counted fresh each frame and stored at the end; Gather reads last frame's count.
            int trapped = 0;
            for (int i = _smokeCount - 1; i >= 0; i--)
            {
                ref Bit bit = ref _smoke[i];
                // Trapped smoke ages at 0.15 of the rate, so it lingers about 6.7 times longer.
                bit.life += dt * (bit.underRoofs ? 0.15f : 1f);
                // Smoke that has risen above 12 is dropped, whatever its age.
                if (bit.life >= bit.lifetime || bit.height > 12f)
                {
                    _smoke[i] = _smoke[--_smokeCount];
                    continue;
                }

                float curl = Mathf.PerlinNoise(bit.anchor, Time.time * 0.6f) - 0.5f;
                // Each bit checks the roof only every third frame, staggered by its index.
                bool check = (i + _frame) % 3 == 0;
                if (bit.underRoofs)
                {
                    trapped++;
                    // Trapped smoke that finds no roof just above its ceiling is let go and rises
                    // again.
                    if (check && !Capped(bit.ground, bit.ceiling + 0.06f))
                        bit.underRoofs = false;
                    else
                        Gather(ref bit, curl, wind, dt, check);
                }
                else
                {
                    // Rise eases toward 0.3 per second; wind takes 0.2 of it at the ground and 0.9
                    // at height 2 or more.
                    bit.velocity.z = Mathf.Lerp(bit.velocity.z, 0.3f, dt * 0.4f);
                    float carried = Mathf.Clamp01(bit.height / 2f) * 0.7f + 0.2f;
                    bit.velocity.x = Mathf.Lerp(bit.velocity.x, wind.x * carried + curl * 0.4f, dt);
                    bit.velocity.y = Mathf.Lerp(bit.velocity.y, wind.y * carried * 0.5f, dt);
                    // Smoke meeting a roof stops rising, takes its height as the ceiling and
                    // scatters sideways.
                    if (check && Capped(bit.ground, bit.height + 0.06f))
                    {
                        bit.underRoofs = true;
                        bit.ceiling = bit.height;
                        var spread = Random.insideUnitCircle * 0.3f;
                        bit.velocity = new Vector3(spread.x, spread.y, 0f);
                    }
                    else
                    {
                        bit.height += bit.velocity.z * dt;
                        bit.ground += new Vector2(bit.velocity.x, bit.velocity.y) * dt;
                    }
                }
            }
            // Stored for Gather in the next frame, so the layer thickens with what is trapped now.
            _trapped = trapped;
        }

        /// <summary>
        /// Smoke under a roof: it settles into a layer below the ceiling that thickens
        /// the more is trapped, drifts, and turns back off what is solid.
        /// </summary>
        void Gather(ref Bit bit, float curl, Vector2 wind, float dt, bool check)
        {
            // Each bit's depth in the layer is a fixed fraction from its seed, spreading bits
            // through the layer.
            float depth = Mathf.Repeat(bit.anchor * 7.31f, 1f);
            // The layer is 0.2 deep plus 0.004 per trapped bit, never more than 0.8 of the
            // ceiling: 100 bits give 0.6.
            float layer = Mathf.Min(bit.ceiling * 0.8f, 0.2f + _trapped * 0.004f);
            // Heights ease toward their place in the layer at 0.2 per second, so smoke does not
            // snap down.
            bit.height = Mathf.MoveTowards(bit.height, bit.ceiling - layer * depth, 0.2f * dt);
            float drift = Mathf.PerlinNoise(bit.anchor * 1.7f, Time.time * 0.3f) - 0.5f;
            bit.velocity.x = Mathf.Lerp(bit.velocity.x, curl * 0.5f + wind.x * 0.03f, dt * 0.5f);
            bit.velocity.y = Mathf.Lerp(bit.velocity.y, drift * 0.4f + wind.y * 0.03f, dt * 0.5f);
            var next = bit.ground + new Vector2(bit.velocity.x, bit.velocity.y) * dt;
            // If 0.05 ahead of the next step is solid, the bit turns back and does not move this
            // frame.
            if (check && SolidAt(next + new Vector2(bit.velocity.x, bit.velocity.y).normalized * 0.05f,
                                 bit.height) != null)
            {
                bit.velocity = -bit.velocity;
                return;
            }
            bit.ground = next;
        }

        // ------------------------------------------------------------- what is solid

        static bool Capped(Vector2 ground, float h)
        {
            // KeepCache runs first, so an answer is never read from caches that are due to be
            // cleared.
            KeepCache();
            var key = Key(ground, h);
            if (!CappedCache.TryGetValue(key, out var capped))
            {
                CappedCache[key] = capped = CappedNow(ground, h);
                // The cell joins the solid span, so a volume change there clears the caches.
                Remember(ref _solidSpan, ref _anySolid, key.Item1 * CacheCell, key.Item2 * CacheCell, CacheCell);
            }
            return capped;
        }

        /// <summary>
        /// Clears the caches when they are old or large, or when the volumes changed
        /// near what they hold.
        /// </summary>
        static void KeepCache()
        {
            // Fresh means younger than 4 s and fewer than 80000 entries in the solid and capped
            // caches together.
            bool fresh = Time.time - _cacheBorn < 4f && SolidCache.Count + CappedCache.Count < 80000;
            // No new volume changes while fresh: nothing to do.
            if (fresh && _cachedChanges == WorldLight.HeightVolume.ChangesLogged) return;

            bool taken = WorldLight.HeightVolume.TakeChanges(ref _changesRead, Changed);
            _cachedChanges = _changesRead;
            // Otherwise the changes are taken; fresh caches survive only if some were taken and
            // none lies near them.
            if (fresh && taken && !ChangedNear(Changed)) return;

            // Every cache and span is reset together, so spans always match what is cached.
            _cacheBorn = Time.time;
            SolidCache.Clear();
            CappedCache.Clear();
            UnderCache.Clear();
            _anySolid = _anyUnder = false;
            _underTallest = 0f;
        }

        static bool ChangedNear(List<Rect> changed)
        {
            // No changes, or nothing cached, means nothing can be stale.
            if (changed.Count == 0 || (!_anySolid && !_anyUnder)) return false;

            // The under span is stretched down by the taller of the tallest volume seen and the
            // tallest now, plus 0.1, and up by 0.1.
            var under = _anyUnder
                ? Rect.MinMaxRect(_underSpan.xMin,
                                  _underSpan.yMin - Mathf.Max(_underTallest, WorldLight.HeightVolume.Tallest) - 0.1f,
                                  _underSpan.xMax,
                                  _underSpan.yMax + 0.1f)
                : default;
            foreach (var rect in changed)
            {
                if ((_anySolid && rect.Overlaps(_solidSpan)) || (_anyUnder && rect.Overlaps(under)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Grows a bounding rect by one cell; the first cell sets it outright.
        /// </summary>
        static void Remember(ref Rect span, ref bool any, float x, float y, float cell)
        {
            var rect = new Rect(x, y, cell, cell);
            if (!any)
            {
                span = rect;
                any = true;
                return;
            }
            span = Rect.MinMaxRect(Mathf.Min(span.xMin, rect.xMin), Mathf.Min(span.yMin, rect.yMin),
                                   Mathf.Max(span.xMax, rect.xMax), Mathf.Max(span.yMax, rect.yMax));
        }

        /// <summary>
        /// Point (0.2, -0.1) at height 0.5 keys as (3, -2, 8).
        /// </summary>
        static (int, int, int) Key(Vector2 ground, float h)
            => (Mathf.FloorToInt(ground.x / CacheCell),
                Mathf.FloorToInt(ground.y / CacheCell),
                Mathf.FloorToInt(h / CacheCell));

        public static WorldLight.HeightVolume SolidAt(Vector2 ground, float h)
        {
            KeepCache();
            var key = Key(ground, h);
            if (!SolidCache.TryGetValue(key, out var volume))
            {
                // Empty answers are stored too, so open air is not asked again.
                SolidCache[key] = volume = WorldLight.HeightVolume.SolidAtAny(ground, h);
                Remember(ref _solidSpan, ref _anySolid, key.Item1 * CacheCell, key.Item2 * CacheCell, CacheCell);
            }
            return volume;
        }

        static WorldLight.HeightVolume SolidUnder(Vector2 screen)
        {
            KeepCache();
            // Keyed by whole screen pixels at 32 per unit, not by CacheCell.
            var key = (Mathf.FloorToInt(screen.x * Pixels), Mathf.FloorToInt(screen.y * Pixels));
            if (!UnderCache.TryGetValue(key, out var found))
            {
                found = WorldLight.HeightVolume.SolidUnder(screen, out _, out var volume) ? volume : null;
                UnderCache[key] = found;
                Remember(ref _underSpan, ref _anyUnder, key.Item1 / Pixels, key.Item2 / Pixels, 1f / Pixels);
                // The tallest volume is recorded so ChangedNear can reach volumes drawn above
                // their base.
                _underTallest = Mathf.Max(_underTallest, WorldLight.HeightVolume.Tallest);
            }
            return found;
        }

        static bool CappedNow(Vector2 ground, float h)
        {
            // Something solid at that height is a cap by itself.
            if (SolidAt(ground, h) != null) return true;

            WorldLight.HeightVolume.Near(ground, 0f, CappedFound);
            foreach (var volume in CappedFound)
            {
                // Only hollow, active volumes that take hits can cap; each must lie within its hit
                // reach of the point and contain it.
                if (volume == null || !volume.hollow || volume.ignoredByHits || !volume.isActiveAndEnabled)
                    continue;
                float within = volume.HitReach;
                if (((Vector2)volume.transform.position - ground).sqrMagnitude > within * within
                    || !volume.Contains(ground))
                    continue;
                float top = volume.TopAt((Vector2)volume.transform.InverseTransformPoint(ground));
                // The roof band runs from top minus the larger of 0.1 and roof thickness up to top
                // + 0.02: top 3, thickness 0.05 gives 2.9 to 3.02.
                if (h >= top - Mathf.Max(0.1f, volume.roofThickness) && h <= top + 0.02f) return true;
            }
            return false;
        }

        // ----------------------------------------------------------------- spreading

        void Spread(Spot spot, Vector2 wind, float rain)
        {
            // nextCatch is reset before the spot-count check, so a full fire still waits a full
            // interval before trying again.
            if (Time.time < spot.nextCatch) return;
            spot.nextCatch = Time.time + catchTime * Random.Range(0.5f, 1.5f) * (1f + rain * 4f);
            if (_spots.Count >= maxSpots) return;

            // A random way, leaning up by 0.5 and downwind, so fire climbs walls more than it
            // falls.
            var way = (Random.insideUnitCircle.normalized + Vector2.up * 0.5f + wind * 0.15f).normalized;
            // The probe lands 0.16 to 0.32 from where the spot is drawn.
            var at = spot.Drawn + way * Random.Range(0.16f, 0.32f);
            var next = new Spot
            {
                radius = Random.Range(BurntCell, 0.18f),
                phase = Random.value * 10f,
                nextCatch = Time.time + catchTime
            };

            // Where a volume is drawn at the probe, the fire catches only wood, as a wall or roof
            // spot.
            if (WorldLight.HeightVolume.SolidUnder(at, out var ground, out var volume) && volume != null)
            {
                if (volume.material != HitMaterial.Wood) return;
                OnVolume(next, volume, ground, at.y - ground.y);
                next.fuel = spotBurnTime * Random.Range(0.7f, 1.3f);
            }
            else
            {
                // Otherwise bare ground is tried, only from low spots and only when allowed, by a
                // separate ground step from the spot's ground.
                if (!spreadsOnGround || spot.height > 0.3f) return;
                var step = (Random.insideUnitCircle.normalized + wind * 0.3f).normalized
                           * Random.Range(0.22f, 0.38f);
                // The step is flattened to 0.7 in y, the same squash used for depth elsewhere.
                next.ground = spot.ground + new Vector2(step.x, step.y * 0.7f);
                next.height = 0f;
                next.radius = Random.Range(0.18f, 0.26f);
                next.fuel = spotBurnTime * Random.Range(0.3f, 0.5f);
                // Ground spots are wider, burn briefly and pass fire on sooner, so grass fire runs
                // fast and burns out.
                next.nextCatch = Time.time + catchTime * 0.5f;
                spot.nextCatch = Time.time + catchTime * Random.Range(0.3f, 0.8f) * (1f + rain * 4f);
            }

            // Rejected if outside reach from the first spot or on burnt ground.
            if ((next.ground - _origin).sqrMagnitude > reach * reach || IsBurnt(next.Drawn)) return;
            foreach (var other in _spots)
            {
                // New spots stay 0.14 or 0.7 of each existing spot's charred radius apart,
                // whichever is more, spent spots included.
                float apart = Mathf.Max(0.14f, Charred(other) * 0.7f);
                if ((other.Drawn - next.Drawn).sqrMagnitude < apart * apart) return;
            }
            AddSpot(next);
        }

        // ------------------------------------------------------------------ scorching

        bool Scorches(Spot spot)
        {
            // Nothing scorches when scorch is off.
            if (!scorch) return false;
            // Off a body: volume spots always scorch, ground spots only below 0.15.
            if (!spot.OnBody) return spot.volume != null || spot.height < 0.15f;
            return spot.look != null;
        }

        float Charred(Spot spot)
            => spot.radius * (0.7f + 0.9f * Mathf.Clamp01(spot.burned / 12f));

        void Scorch(Spot spot, float dt)
        {
            // Cold spots leave no new marks, even while they smoulder.
            if (spot.heat <= 0f) return;

            // 45 marks per second at full heat and scale 1, four times that on a body, carried
            // over like the emission counters.
            spot.owedScorch += dt * 45f * spot.heat * Scale(spot) * (spot.OnBody ? 4f : 1f);
            while (spot.owedScorch >= 1f)
            {
                float within = Charred(spot);
                // Blackness runs from 0.15 to 0.75 over 10 heat-seconds and is both a chance and a
                // fraction of the scorch radius.
                float black = Mathf.Clamp01(spot.burned / 10f) * 0.6f + 0.15f;
                if (spot.OnBody)
                {
                    // A body spot marks a random point in its renderer's bounds only if BodyMarks
                    // takes that renderer.
                    if (BodyMarks.Takes(spot.look))
                    {
                        var bounds = spot.look.bounds;
                        var at = new Vector2(Random.Range(bounds.min.x, bounds.max.x),
                                             Random.Range(bounds.min.y, bounds.max.y));
                        BodyMarks.Put(spot.look, at, 0, Mark.Burn,
                                      Random.value < black ? BurntBlack : BurntBrown,
                                      BodyMarks.From.Outside);
                        // Gore burning starts after one heat-second and reaches 0.6 at 3.5.
                        Gore.Burn(spot.look, at, 0.6f * Mathf.Clamp01((spot.burned - 1f) / 2.5f));
                    }
                }
                else if (spot.OnWall)
                {
                    // On a wall, marks reach within + 0.5 × size upward and narrow as they rise;
                    // below the spot they reach only 0.08.
                    var offset = Random.insideUnitCircle;
                    float upward = Mathf.Max(0f, offset.y);
                    var at = spot.Drawn + new Vector2(
                        offset.x * within * (1f - 0.5f * upward),
                        offset.y > 0f ? offset.y * (within + 0.5f * size) : offset.y * 0.08f);
                    // Painted only where the same volume is drawn, so scorch does not spill onto a
                    // wall in front.
                    if (SolidUnder(at) == spot.volume)
                        BloodCanvas.OnVolume(spot.volume, false)
                            .Scorch(at, offset.magnitude < black ? Char : Scorched);
                }
                else
                {
                    // On the ground marks fill a disc flattened to 0.6, black inside the blackness
                    // fraction, with one in ten of those ash.
                    var offset = Random.insideUnitCircle;
                    var on = spot.ground + new Vector2(offset.x, offset.y * 0.6f) * within;
                    var at = new Vector2(on.x, on.y + spot.height);
                    (spot.volume != null ? BloodCanvas.OnVolume(spot.volume, true) : BloodCanvas.OnGround(on))
                        .Scorch(at, offset.magnitude < black ? (Random.value < 0.1f ? Ash : Char) : Scorched);
                }
                spot.owedScorch--;
            }
        }

        // -------------------------------------------------------------------- drawing

        void Draw()
        {
            // Per-spot lists are rebuilt each frame from the bits.
            foreach (var spot in _spots) spot.drawCount = 0;

            int count = 0;
            for (int i = 0; i < _smokeCount; i++)
            {
                var bit = _smoke[i];
                float t = bit.life / bit.lifetime;
                // Smoke pales toward grey over its life and takes up to 0.4 of a dim edge tint
                // while low near the flames.
                var colour = Color.Lerp(smokeColour, new Color(0.45f, 0.4f, 0.37f), t);
                colour = Color.Lerp(colour, edge * 0.6f, Mathf.Clamp01(1f - bit.height / (0.8f * size)) * 0.4f);
                // Alpha fades in over the first sixth of life and out with (1 - t)^1.3.
                colour.a = smokeColour.a * Mathf.Clamp01(t * 6f) * Mathf.Pow(1f - t, 1.3f);
                // bit is a copy, so the grown size is for drawing only: three times as large at
                // the end, 2 pixels more under a roof.
                bit.size = bit.size * (1f + t * 1.5f) + (bit.underRoofs ? 2f : 0f);
                if (bit.underRoofs) colour.a *= 0.7f;

                // Smoke still below what it burns on is drawn with that spot.
                var spot = bit.spot;
                // The spot's volume top, or 1.5 with no volume, is where smoke stops being drawn
                // with the spot.
                float top = spot != null && spot.volume != null ? spot.volume.TopHeight : 1.5f;
                if (spot != null && spot.system != null && (bit.height < top || bit.underRoofs))
                    Place(ref Next(spot), bit, colour);
                else
                    Place(ref _smokeDraw[count++], bit, colour);
            }
            _smokeSystem.SetParticles(_smokeDraw, count);

            for (int i = 0; i < _flameCount; i++)
            {
                var bit = _flames[i];
                // Bits whose spot was removed are not drawn, though they live out their lifetime.
                if (bit.spot == null || bit.spot.system == null) continue;

                float t = bit.life / bit.lifetime;
                Color colour;
                switch (bit.kind)
                {
                    case Kind.Flame:
                        // Flames go core to flame over the first quarter, flame to edge until 0.6,
                        // then fade to a clear dark red.
                        colour = t < 0.25f ? Color.Lerp(core, flame, t / 0.25f)
                            : t < 0.6f ? Color.Lerp(flame, edge, (t - 0.25f) / 0.35f)
                            : Color.Lerp(edge, new Color(0.35f, 0.06f, 0.03f, 0f), (t - 0.6f) / 0.4f);
                        break;
                    case Kind.Ember:
                        // Embers flash the flame colour 15 % of frames and fade as 1 - t².
                        colour = Random.value < 0.15f ? flame : Color.Lerp(core, edge, t);
                        colour.a = 1f - t * t;
                        break;
                    default:
                        // Glows pulse up and down once over their life on a sine.
                        colour = Color.Lerp(new Color(0.22f, 0.04f, 0.02f), edge * 0.8f,
                                            Mathf.Sin(t * Mathf.PI) * 0.7f);
                        colour.a = Mathf.Sin(t * Mathf.PI);
                        break;
                }
                Place(ref Next(bit.spot), bit, colour);
            }

            // Each spot's system shows exactly this frame's particles.
            foreach (var spot in _spots)
                if (spot.system != null) spot.system.SetParticles(spot.draw, spot.drawCount);
        }

        static ref ParticleSystem.Particle Next(Spot spot)
        {
            // A spot's list doubles when full, starting from 256.
            if (spot.drawCount >= spot.draw.Length)
                System.Array.Resize(ref spot.draw, spot.draw.Length * 2);
            return ref spot.draw[spot.drawCount++];
        }

        static void Place(ref ParticleSystem.Particle particle, Bit bit, Color colour)
        {
            // Snapped to the 32-per-unit grid and centred on a block of whole pixels: x 1.01 at 2
            // pixels gives (32 + 1) ÷ 32 = 1.03125.
            float pixels = Mathf.Round(bit.size);
            float x = (Mathf.Floor(bit.ground.x * Pixels) + pixels * 0.5f) / Pixels;
            float y = (Mathf.Floor((bit.ground.y + bit.height) * Pixels) + pixels * 0.5f) / Pixels;
            particle.position = new Vector3(x, y, 0f);
            particle.startSize = pixels / Pixels;
            particle.startColor = colour;
            particle.velocity = Vector3.zero;
            // A full remaining lifetime keeps the particle alive until the next SetParticles
            // replaces it.
            particle.startLifetime = 1f;
            particle.remainingLifetime = 1f;
        }

        static bool Room(ref Bit[] pool, int count, int max)
        {
            // Grows by doubling up to the cap; at the cap the new bit is dropped.
            if (count < pool.Length) return true;
            if (pool.Length >= max) return false;
            System.Array.Resize(ref pool, Mathf.Min(max, pool.Length * 2));
            return true;
        }

        /// <summary>
        /// Puts the light at the heat-weighted middle of its spots. A hotter fire's
        /// light close by stands in for this one's.
        /// </summary>
        void Shine()
        {
            float heat = 0f;
            var middle = Vector2.zero;
            float up = 0f;
            foreach (var spot in _spots)
            {
                // Heat weighted by Scale, so bigger spots pull the light toward them.
                float h = spot.heat * Scale(spot);
                heat += h;
                middle += spot.ground * h;
                up += spot.height * h;
            }
            // Stored even when the light is then off, for other fires to compare against.
            _shownHeat = heat;

            if (heat <= 0.001f || !_seen)
            {
                _light.intensity = 0f;
                _light.enabled = false;
                return;
            }

            middle /= heat;
            // Light height is the weighted spot height plus 0.3 × size, above the flames.
            up = up / heat + 0.3f * size;

            // A hotter, lit fire whose light is within 2.5 units, squared 6.25, shows instead and
            // this light turns off.
            foreach (var other in Active)
            {
                if (other == this || other._light == null || !other._light.enabled
                    || other._shownHeat <= heat)
                    continue;
                if (((Vector2)other._light.transform.position - middle).sqrMagnitude < 6.25f)
                {
                    _light.enabled = false;
                    return;
                }
            }

            float flicker = 0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 7f, 0.3f);
            // Heat 4 gives grow 2: intensity 2 × lightIntensity × flicker, outer radius 1.2 ×
            // lightRadius.
            float grow = Mathf.Sqrt(heat);
            _light.enabled = true;
            _light.transform.position = new Vector3(middle.x, middle.y + up, 0f);
            _light.intensity = lightIntensity * Mathf.Min(grow, 2.5f) * flicker;
            _light.pointLightOuterRadius = lightRadius * Mathf.Min(0.8f + 0.2f * grow, 2f) * (0.95f + 0.1f * flicker);
            _light.pointLightInnerRadius = _light.pointLightOuterRadius * 0.1f;
            _lightHeight.height = up;
            _lightHeight.size = Mathf.Clamp(0.15f * grow, 0.15f, 0.6f);
        }

        void Crackle()
        {
            // Falls back to the last clip any fire was given.
            var clip = crackle != null ? crackle : _anyCrackle;
            if (clip == null) return;

            float heat = 0f;
            foreach (var spot in _spots) heat += spot.heat * Scale(spot);

            // Below 0.01 heat the loop is paused, not stopped, so it resumes where it was.
            if (heat <= 0.01f)
            {
                if (_sound != null && _sound.isPlaying) _sound.Pause();
                return;
            }

            if (_sound == null)
            {
                // Made once, on the first frame with heat, at the light Shine just placed.
                _sound = AudioManager.SpawnSound(clip, _light.transform.position, true, crackleRange, 0f,
                                                 false, 0.9f, 1.1f, 1f, true, false, transform, 1f,
                                                 AudioBus.World, false, false);
                if (_sound == null) return;
                // Start somewhere in the loop, so fires side by side do not crackle as one.
                _sound.time = Random.value * Mathf.Max(0f, _sound.clip != null ? _sound.clip.length - 0.1f : 0f);
            }

            // Follows the light each frame, so the crackle comes from the fire's hot middle.
            if (!_sound.isPlaying) _sound.UnPause();
            _sound.transform.position = _light.transform.position;
            float volume = crackleVolume * Mathf.Clamp(Mathf.Sqrt(heat), 0.5f, 1.6f);

            // With a SoundPlace the loudness goes through it and the filter below is skipped.
            if (_sound.TryGetComponent<SoundPlace>(out _))
            {
                SoundPlace.Loudness(_sound, volume);
                return;
            }

            // The indoor muffle and filter are refreshed every 0.25 s, not every frame.
            if (Time.time >= _nextMuffle)
            {
                _nextMuffle = Time.time + 0.25f;
                _muffle = InteriorZone.MuffleAt(_light.transform.position);
                if (!_sound.TryGetComponent<AudioLowPassFilter>(out var filter))
                    filter = _sound.gameObject.AddComponent<AudioLowPassFilter>();
                // No muffle means 22000 Hz, so crackleCutoff alone decides.
                float cutoff = _muffle > 0.001f ? InteriorZone.CutoffFor(_muffle) : 22000f;
                filter.cutoffFrequency = Mathf.Min(cutoff, crackleCutoff);
            }
            _sound.volume = volume * InteriorZone.VolumeFor(_muffle);
        }

        // ------------------------------------------------------------------- weather

        static Vector2 Wind()
        {
            var weather = World.WeatherSystem.Instance;
            if (weather == null) return Vector2.zero;
            // A near-zero wind direction falls back to rightward; strength is Wind × windStrength.
            return (weather.windDirection.sqrMagnitude > 0.0001f ? weather.windDirection.normalized : Vector2.right)
                   * (weather.Wind * weather.windStrength);
        }

        float RainOn(Spot spot)
        {
            var weather = World.WeatherSystem.Instance;
            if (!rainPutsOut || weather == null || weather.Rain <= 0.01f) return 0f;
            // Under an interior or anything solid up to 0.3 above the spot, rain does not reach
            // it.
            if (InteriorZone.Covers(spot.Drawn) || SolidAt(spot.ground, spot.height + 0.3f) != null) return 0f;
            return weather.Rain;
        }

        void OnDrawGizmosSelected()
        {
            var at = (Vector2)transform.position;
            // Drawn at the transform when on a surface, else height below it, matching where Seed
            // puts the first spot.
            var ground = onSurface ? at : at - Vector2.up * height;
            Gizmos.color = new Color(1f, 0.5f, 0.1f);
            DrawEllipse(ground, radius, radius * 0.6f);
            Gizmos.DrawLine(ground, at);
            // Spreading fires also show their reach.
            if (spreading == Spreading.Local)
            {
                Gizmos.color = new Color(1f, 0.3f, 0.1f, 0.4f);
                DrawEllipse(ground, reach, reach);
            }
        }

        static void DrawEllipse(Vector2 middle, float width, float depth)
        {
            Vector3 last = middle + new Vector2(width, 0f);
            // 32 segments closed back to the start point.
            for (int i = 1; i <= 32; i++)
            {
                float angle = i / 32f * Mathf.PI * 2f;
                Vector3 next = middle + new Vector2(Mathf.Cos(angle) * width, Mathf.Sin(angle) * depth);
                Gizmos.DrawLine(last, next);
                last = next;
            }
        }

        // --------------------------------------------------------------- what it is

        class Spot
        {
            /// <summary>
            /// The floor point under the spot; height is how far above it, and Drawn adds the two.
            /// </summary>
            public Vector2 ground;
            public float height;
            /// <summary>
            /// The wall or roof it burns on, null on bare ground or a body; top marks the roof top,
            /// otherwise it is on the wall.
            /// </summary>
            public WorldLight.HeightVolume volume;
            public bool top;

            public float radius;
            // Burning-ness, 0 to 1, follows fuel but takes a moment to die down, so
            // the flames do not snap off.
            public float heat;
            /// <summary>
            /// Seconds left; infinite for body spots and for fires with burnTime 0.
            /// </summary>
            public float fuel;
            /// <summary>
            /// Seconds left once cold, set to 6 + burned up to 20 while hot.
            /// </summary>
            public float smoulder;
            /// <summary>
            /// 0 to 1; the spot is doused when it reaches 1.
            /// </summary>
            public float soaked;
            /// <summary>
            /// Heat-seconds so far; drives charring, glow, scorch blackness and smoulder.
            /// </summary>
            public float burned;
            /// <summary>
            /// The Time.time before which Spread does nothing for this spot.
            /// </summary>
            public float nextCatch;
            /// <summary>
            /// Random 0 to 10, so neighbouring spots sway out of step.
            /// </summary>
            public float phase;
            /// <summary>
            /// Set once when fuel first runs out, so MarkBurnt runs once.
            /// </summary>
            public bool spent;

            // Fractions of particles and scorches owed, so each kind comes out at
            // its own rate.
            public float owedFlame, owedSmoke, owedEmber, owedGlow, owedScorch;

            /// <summary>
            /// Null once RemoveSpot runs, which is how bits know their spot is gone.
            /// </summary>
            public ParticleSystem system;
            // What its system lives on, torn down with the spot, and the particles
            // built for it this frame and how many are in it.
            public GameObject holder;
            /// <summary>
            /// Starts at 256 and is doubled by Next when a frame needs more.
            /// </summary>
            public ParticleSystem.Particle[] draw = new ParticleSystem.Particle[256];
            public int drawCount;

            // On a body: the part it follows, whose it is, and the renderer it
            // scorches.
            public Transform follow;
            public Character owner;
            public SpriteRenderer look;
            /// <summary>
            /// A body spot has a renderer or a part it follows; a followed part lost leaves follow
            /// null, but look keeps it on the body.
            /// </summary>
            public bool OnBody => look != null || follow != null;

            public Vector2 Drawn => new Vector2(ground.x, ground.y + height);
            /// <summary>
            /// On a volume but not on its top.
            /// </summary>
            public bool OnWall => volume != null && !top;
        }

        /// <summary>
        /// One pixel of flame, ember, glow or smoke, kept by value in the pooled arrays and stepped
        /// through refs.
        /// </summary>
        struct Bit
        {
            public Kind kind;
            public Vector2 ground;
            public float height;
            /// <summary>
            /// x and y move its ground point; z is the upward speed added to height.
            /// </summary>
            public Vector3 velocity;
            /// <summary>
            /// Seconds lived; the bit dies when life reaches lifetime.
            /// </summary>
            public float life;
            public float lifetime;

            // The x a flame is pulled back to, or the seed of a smoke bit's drift.
            public float anchor;
            /// <summary>
            /// Side in whole pixels once rounded in Place.
            /// </summary>
            public float size;

            // For smoke: gathered under a roof, and the height of that roof.
            public bool underRoofs;
            public float ceiling;
            /// <summary>
            /// The spot it came from, whose system draws it while low and whose removal hides it.
            /// </summary>
            public Spot spot;
        }

        /// <summary>
        /// A byte, keeping each pooled bit smaller.
        /// </summary>
        enum Kind : byte { Flame, Ember, Glow, Smoke }
    }
}
