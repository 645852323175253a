using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UI.Pixel
{
    using Camera = UnityEngine.Camera;
    /// <summary>The pixel HUD: the vigour bar, the weapon row, the quest tab, the clock, the minimap, the
    /// name over whoever is under the mouse, the bow sight and the alert tab.</summary>
    public class Hud : MonoBehaviour
    {
        /// <summary>The parts of the pixel HUD the player can blank.</summary>
        [Flags]
        public enum Parts
        {
            None = 0,
            [Tooltip("The vigour bar, with what ails the body and what is carried over it.")]
            Vigour = 1 << 0,
            [Tooltip("The weapons carried and the item to hand, bottom right.")]
            Weapons = 1 << 1,
            Minimap = 1 << 2,
            [Tooltip("The time of day, top right.")]
            Clock = 1 << 3,
            [Tooltip("The quest followed, and the pointers to its places.")]
            Quests = 1 << 4,
            [Tooltip("The tab at the top saying how it stands with the people about.")]
            Alert = 1 << 5,
            [Tooltip("The name over whoever is under the mouse.")]
            Names = 1 << 6,
            [Tooltip("The bow sight and the ring round the player when hit.")]
            Aim = 1 << 7,
            Everything = -1,
        }

        /// <summary>Which part the gamepad's stick has opened.</summary>
        private enum Peek
        {
            None,
            Clock,
            Map,
            Quests,
        }

        public const string HiddenFlag = "hud_hidden";

        private static Hud _instance;

        /// <summary>Asked first for a quest's colour, so another mode can give its own.</summary>
        public static Func<Story.Quest, int?> SealOf;

        /// <summary>The ground walked in this scene.</summary>
        public static SceneMap Land => _instance != null ? _instance._land : null;

        /// <summary>The pins laid on the map last.</summary>
        public static System.Collections.Generic.IReadOnlyList<MapPin> MapPins => _instance != null ? _instance._pins : null;

        /// <summary>The lines the minimap is being drawn from, with its region and the count of its places.
        /// False while nothing has been gathered for the scene that is open.</summary>
        public static bool Gathered(out MapFeatures features, out MapRegion region, out int places)
        {
            // Only the open scene's gathering counts. After a scene change this stays false until
            // Minimap gathers again.
            bool now = _instance != null && _instance._mapGathered &&
                       _instance._mapScene == SceneManager.GetActiveScene();
            features = now ? _instance._mapFeatures : null;
            region = now ? _instance._mapRegion : null;
            places = now ? _instance._regionPlaces : 0;
            return now;
        }

        public static MapInk MinimapInk => Gathered(out _, out _, out _) ? _instance._mapInk : null;

        /// <summary>The quests in order, and the one followed.</summary>
        public static System.Collections.Generic.IReadOnlyList<Story.Quest> ActiveQuests => _instance != null ? _instance._active : null;
        public static Story.Quest Tracked => _instance != null ? _instance._tracked : null;

        /// <summary>The colour a quest wears on the map, the tab and its pointers.</summary>
        public static int ColourFor(Story.Quest quest) => _instance != null && quest != null ? _instance.ColourOf(quest) : 0;

        /// <summary>The text of the quest's next unfinished objective, a plain one before an optional one,
        /// else the title of its stage.</summary>
        public static string NextOf(Story.Quest quest)
        {
            Story.Quest.Stage stage = quest != null ? quest.GetStage(Story.QuestLog.StageOf(quest)) : null;
            if (stage == null) return "";
            // Two passes, so an unfinished plain objective beats an optional one listed before it.
            // This must pick the same objective as ReadQuests.
            foreach (bool optional in new[] { false, true })
                foreach (Story.Quest.Objective o in stage.objectives)
                    if (o.optional == optional && o.Shown && !Story.QuestLog.IsDone(quest, o.id))
                        return o.text;
            return stage.title ?? "";
        }

        /// <summary>Gathers the pins again, asked when what is on the map changes while the game is on.</summary>
        public static void RefreshPins() { if (_instance != null) _instance.Pins(); }

        /// <summary>The zone the player is in.</summary>
        public static World.MapZone Zone => _instance != null ? _instance._zone : null;

        /// <summary>True while a peek on the pad's stick is open or being asked for, so the stick is not
        /// read for anything else.</summary>
        public static bool TakesStick => _instance != null && _instance._peek != Peek.None ||
            (_instance != null && _instance._peekFree && Core.Pad.Shifted && Core.Pad.Look.sqrMagnitude > 0.04f);

        /// <summary>Clears the statics carried between play sessions.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _instance = null; }

        /// <summary>Puts the HUD into the game before the first scene loads, unless it runs headless.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Appear()
        {
            // With no HUD made, every static here gives null, zero or its default.
            if (Core.Headless.Active) return;
            if (_instance != null) return;
            GameObject host = new GameObject("Hud");
            // Kept across scenes, so one HUD lives for the whole run.
            DontDestroyOnLoad(host);
            host.AddComponent<Hud>();
        }

        /// <summary>
        /// Zero while the alert tab is blanked, so nothing is pushed down for it.
        /// </summary>
        public static int TopTaken
            => _instance != null && (Off & Parts.Alert) == 0 ? _instance._alert.Taken : 0;

        /// <summary>How far down the clock reaches while it is shown.</summary>
        public static int ClockBottom
            => _instance != null && _instance._clockPart?.Image != null && _instance._clockPart.Image.enabled ? _instance._clock.Bottom : 0;

        /// <summary>How far in from the left the minimap reaches.</summary>
        public static int LeftTaken => _instance != null ? _instance._leftTaken : 16;

        /// <summary>How much room the speaker list takes while it is shown.</summary>
        public static int SpeakersTaken
            => _instance != null && _instance._speakers.Showing ? _instance._speakers.Height + 2 : 0;

        /// <summary>Where the quest tab begins on the right, or a default while it is not laid out.</summary>
        public static int RightFloor
            => _instance != null && _instance._rightFloor > 0 ? _instance._rightFloor : PixelUI.Size.y - 110;

        /// <summary>The weapons in their hands: asked when the tutorial makes a point of them.</summary>
        public static void ShowWeapons()
        {
            if (_instance != null) _instance._row.Wake();
        }

        private PixelCanvas _canvas;
        private Part _barPart;
        private Part _rowPart;
        private Part _questPart;
        private Part _ringPart;
        private Part _chipPart;
        private Part _carryPart;
        private Part _hungerPart;
        private Part _clockPart;
        private Part _sightPart;
        private Part _alertPart;
        private Part _mapPart;
        private Part _tagPart;
        private Part _speakerPart;
        private Player.Character _body;
        private float _heldFull;
        private Minimap _map;
        private MapInk _mapInk;
        private float _nextSee;
        private float _nextStore;
        private bool _placesKnown;
        private MapRegion _mapRegion;
        private bool _mapGathered;
        private List<MapPin> _regionPins;
        private int _regionPlaces;
        private Scene _mapScene;
        private Peek _peek;
        private float _peekIdle;
        private bool _stickOut;
        private bool _peekFree;
        private float _arrowSpin;
        private float _overFor;

        private readonly VigourBar _bar = new VigourBar();
        private readonly WeaponRow _row = new WeaponRow();
        private readonly CarryTag _carry = new CarryTag();
        private readonly HungerTag _hunger = new HungerTag();
        private readonly QuestTab _quests = new QuestTab();
        private readonly HitRing _ring = new HitRing();
        private readonly StatusChips _chips = new StatusChips();
        private readonly SunClock _clock = new SunClock();
        private readonly Dictionary<Story.QuestMarker, Pointer> _pointers = new Dictionary<Story.QuestMarker, Pointer>();
        private readonly List<Story.QuestMarker> _dropped = new List<Story.QuestMarker>();
        private readonly List<Story.Quest> _active = new List<Story.Quest>();
        private readonly List<QuestTab.Entry> _entries = new List<QuestTab.Entry>();
        private readonly List<QuestTab.Entry> _shownEntries = new List<QuestTab.Entry>();
        private readonly Dictionary<Story.Quest, int> _colours = new Dictionary<Story.Quest, int>();
        private readonly BowSight _sight = new BowSight();
        private readonly AlertEmblem _alert = new AlertEmblem();
        private readonly List<Player.NpcBrain> _people = new List<Player.NpcBrain>();
        /// <summary>How far in from the left the minimap reaches, for what is laid out beside it.</summary>
        private int _leftTaken = 16;
        private readonly SceneMap _land = new SceneMap();
        private readonly List<MapPin> _pins = new List<MapPin>();
        private readonly List<MapPin> _nearPins = new List<MapPin>();
        /// <summary>
        /// -1 matches no pin version, so the first frame always counts the near pins.
        /// </summary>
        private int _nearFor = -1;
        private MapFeatures _mapFeatures = new MapFeatures();
        private readonly Dictionary<World.MapZone, float> _namedAt = new Dictionary<World.MapZone, float>();
        private readonly NameTag _tag = new NameTag();
        private readonly Dictionary<Player.Character, Talker> _talkers = new Dictionary<Player.Character, Talker>();
        private readonly List<Audio.VoiceSpeaker> _talking = new List<Audio.VoiceSpeaker>();
        private readonly SpeakerList _speakers = new SpeakerList();
        private readonly List<Player.Character> _quiet = new List<Player.Character>();
        private readonly List<VigourBar.Cut> _cuts = new List<VigourBar.Cut>();
        private readonly WeaponRow.Slot[] _slots = new WeaponRow.Slot[5];
        private readonly int[] _keys = new int[5];
        private readonly Dictionary<UnityEngine.Object, PixelPaint> _icons = new Dictionary<UnityEngine.Object, PixelPaint>();
        private readonly List<Rect> _rockLaid = new List<Rect>();
        private readonly HashSet<EntityId> _rockIds = new HashSet<EntityId>();
        /// <summary>What a building touches, redrawn on the map once it is put up.</summary>
        private readonly List<Rect> _built = new List<Rect>();
        /// <summary>What was taken away, so its lines come off the map too.</summary>
        private readonly HashSet<EntityId> _gone = new HashSet<EntityId>();
        /// <summary>The buildings put up during play, added to the map's lines.</summary>
        private readonly List<Environment.Building> _settled = new List<Environment.Building>();
        private readonly List<Rect> _mapDropped = new List<Rect>();
        /// <summary>How much of each part is still shown, moved toward what the settings ask so it fades
        /// rather than snaps.</summary>
        private readonly float[] _kept = { 1, 1, 1, 1, 1, 1, 1, 1 };

        /// <summary>The map arrow's heading, eased toward the one read.</summary>
        private float _arrow = float.NaN;
        private readonly List<MapDot> _dots = new List<MapDot>();

        /// <summary>
        /// One delegate made once, reused for the whole map.
        /// </summary>
        private static readonly Func<Vector2, float> KnownAll = _ => 1f;

        private static readonly Unity.Profiling.ProfilerMarker QuestsMarker = new Unity.Profiling.ProfilerMarker("Hud.Quests");
        private static readonly Unity.Profiling.ProfilerMarker ClockMarker = new Unity.Profiling.ProfilerMarker("Hud.Clock");
        private static readonly Unity.Profiling.ProfilerMarker HoverMarker = new Unity.Profiling.ProfilerMarker("Hud.Hover");
        private static readonly Unity.Profiling.ProfilerMarker MinimapMarker = new Unity.Profiling.ProfilerMarker("Hud.Minimap");
        private static readonly Unity.Profiling.ProfilerMarker PointersMarker = new Unity.Profiling.ProfilerMarker("Hud.Pointers");
        private static readonly Unity.Profiling.ProfilerMarker SendMarker = new Unity.Profiling.ProfilerMarker("Hud.Send");
        private static readonly Unity.Profiling.ProfilerMarker UploadMarker = new Unity.Profiling.ProfilerMarker("Hud.Send Upload");

        /// <summary>Where each of the player's jobs has its targets, and the title each job is pinned
        /// under, kept from its first lookup.</summary>
        private static readonly List<UnityEngine.Vector2> JobSpots = new List<UnityEngine.Vector2>(4);
        private static readonly Dictionary<uint, string> JobTitles = new Dictionary<uint, string>();

        private void Awake()
        {
            _instance = this;
            _canvas = PixelCanvas.Make("Hud Canvas", order: 20);
            _canvas.transform.SetParent(transform, false);
            _barPart = new Part { Image = PixelUI.Picture("Vigour", _canvas.Content) };
            _rowPart = new Part { Image = PixelUI.Picture("Weapons", _canvas.Content) };
            _questPart = new Part { Image = PixelUI.Picture("Quests", _canvas.Content) };
            _ringPart = new Part { Image = PixelUI.Picture("Hits", _canvas.Content) };
            _chipPart = new Part { Image = PixelUI.Picture("Ailments", _canvas.Content) };
            _carryPart = new Part { Image = PixelUI.Picture("Load", _canvas.Content) };
            _hungerPart = new Part { Image = PixelUI.Picture("Hunger", _canvas.Content) };
            _speakerPart = new Part { Image = PixelUI.Picture("Speakers", _canvas.Content) };
            _clockPart = new Part { Image = PixelUI.Picture("Clock", _canvas.Content) };
            _tagPart = new Part { Image = PixelUI.Picture("Name", _canvas.Content) };
            _sightPart = new Part { Image = PixelUI.Picture("Sight", _canvas.Content) };
            _alertPart = new Part { Image = PixelUI.Picture("Alert", _canvas.Content) };
            _mapPart = new Part { Image = PixelUI.Picture("Minimap", _canvas.Content) };
            _talkers.Clear();
            // Replaced with a scene's own ink when Minimap first sees the scene.
            _mapInk = new MapInk(_land, 1.6f);
            _map = new Minimap(_mapInk);
            Hide();
            Story.QuestLog.Changed += OnQuest;
            Damagable.AnyDamaged += OnDamaged;
            Environment.Cliff.Laid += OnRockLaid;
            Environment.Building.Settled += OnBuilt;
            Environment.Building.Gone += OnBuildingGone;
            Environment.Fence.Dropped += OnFenceGone;
            SceneManager.activeSceneChanged += OnScene;
            // The scene already open raises no change, so it is taken here.
            OnScene(default, SceneManager.GetActiveScene());
        }

        /// <summary>The key the walked ground is saved under for a scene: the scene's name alone in the
        /// campaign, otherwise under the mode and under where it was played, a joined session's name, the
        /// server, or here.</summary>
        private static string SeenKey(string scene)
        {
            string mode = Modes.GameModes.Current?.Info?.Id;
            if (string.IsNullOrEmpty(mode) || mode == "campaign") return scene;
            // ?? binds before the conditional: a client without a joined name saves under
            // "server", a host under "here".
            string end = Net.Authority.IsClient ? Net.Session.NetSession.Joined ?? "server" : "here";
            foreach (char bad in Path.GetInvalidFileNameChars()) end = end.Replace(bad, '_');
            // Mode "brawl" joined to "a/b" in scene "X" saves under "brawl/a_b/X". No mode, or
            // "campaign", saves under "X" alone.
            return mode + "/" + end + "/" + scene;
        }

        private void OnScene(Scene _, Scene now)
        {
            _land.Remember(Application.isBatchMode ? null : SeenKey(now.name));
            _placesKnown = false;
            // Only the open world has an edge to measure the walk against.
            _openWorld = now.name == OpenWorld;
            // The share sent before was of another scene's ground.
            _sentExplored = 0f;
        }

        /// <summary>The edge read out of the relief file, the fallback for a scene whose map carries no
        /// boundary of its own.</summary>
        private static Vector2[] _valleyEdge;
        /// <summary>The scene the open world is played in, the only one with an edge to walk to.</summary>
        private const string OpenWorld = "MainGame";
        private bool _openWorld;
        private float _nextExplored;
        private float _sentExplored;
        private static Vector2[] ValleyEdge()
        {
            if (_valleyEdge != null) return _valleyEdge;
            TextAsset file = Modding.ModResources.Load<TextAsset>("Relief/Edge");
            EdgeFile data = file != null ? JsonUtility.FromJson<EdgeFile>(file.text) : null;
            // At least 6 numbers, three points, are needed. Nothing is kept on failure, so the
            // file is read again on the next call.
            if (data?.edge == null || data.edge.Length < 6) return null;
            // An odd last number is dropped: 7 numbers give 3 points.
            _valleyEdge = new Vector2[data.edge.Length / 2];
            for (int i = 0; i < _valleyEdge.Length; i++) _valleyEdge[i] = new Vector2(data.edge[i * 2], data.edge[i * 2 + 1]);
            return _valleyEdge;
        }

        /// <summary>The edge as the build wrote it, x and y by turns.</summary>
        [Serializable] private class EdgeFile { public float[] edge; }
        /// <summary>The least time between two checks of what was taken away or put up.</summary>
        private const float RecheckEvery = 1f;
        private float _nextRecheck;

        private void OnApplicationQuit() => _land.Store(now: true);

        private void OnBuilt(Environment.Building building)
        {
            if (building == null) return;
            // A 20 × 20 square centred on the building: at (5,5) it runs from (-5,-5) to (15,15).
            _built.Add(new Rect((Vector2)building.transform.position - Vector2.one * 10f, Vector2.one * 20f));
            _settled.Add(building);
        }

        private void OnBuildingGone(Environment.Building building)
        {
            if (building != null) _gone.Add(building.GetEntityId());
        }

        private void OnFenceGone(Environment.Fence fence)
        {
            if (fence != null) _gone.Add(fence.GetEntityId());
        }

        /// <summary>Takes what was taken away off the map's lines and adds what was put up, when either
        /// changes them, and redraws where lines came off.</summary>
        private void Recheck()
        {
            // Checked at most once a second, so quick removals are handled together.
            _nextRecheck = Time.unscaledTime + RecheckEvery;
            bool touched = false;
            foreach (EntityId id in _gone)
                if (_mapFeatures.From.ContainsKey(id)) { touched = true; break; }
            // A building counts only while it is active and not yet among the lines.
            for (int i = 0; !touched && i < _settled.Count; i++)
                touched = _settled[i] != null && _settled[i].isActiveAndEnabled && !_mapFeatures.From.ContainsKey(_settled[i].GetEntityId());
            if (touched)
            {
                _mapDropped.Clear();
                MapFeatures redone = _mapFeatures.Without(_gone, _mapDropped);
                foreach (Environment.Building building in _settled) SceneRegion.AddBuilding(redone, building);
                _mapFeatures = redone;
                _mapInk.Features = redone;
                // What came off the lines comes off the picture too.
                foreach (Rect area in _mapDropped) _mapInk.Redraw(new Rect(area.position - Vector2.one, area.size + Vector2.one * 2f));
            }
            // Both lists are emptied even when nothing touched the map; a building that was not
            // active at the check is not looked at again.
            _gone.Clear();
            _settled.Clear();
        }

        private void OnRockLaid(Environment.Cliff cliff)
        {
            if (cliff == null) return;
            _rockLaid.Add(cliff.Bounds);
            _rockIds.Add(cliff.GetEntityId());
        }

        private void OnDestroy()
        {
            Watch(null);
            Story.QuestLog.Changed -= OnQuest;
            Damagable.AnyDamaged -= OnDamaged;
            Environment.Cliff.Laid -= OnRockLaid;
            Environment.Building.Settled -= OnBuilt;
            Environment.Building.Gone -= OnBuildingGone;
            Environment.Fence.Dropped -= OnFenceGone;
            SceneManager.activeSceneChanged -= OnScene;
            _land.Store(now: true);
            // Only this HUD clears the static, so another one made since is not lost.
            if (_instance == this) _instance = null;
        }

        private Player.Stamina _stamina;

        /// <summary>Moves the vigour bar's watch to whoever's stamina is to be watched.</summary>
        private void Watch(Player.Stamina stamina)
        {
            // Called every frame; the early return keeps the handlers from being added twice.
            if (_stamina == stamina) return;
            if (_stamina != null)
            {
                _stamina.Soaked -= OnSoaked;
                _stamina.GuardBroken -= OnGuardBroken;
            }
            _stamina = stamina;
            if (_stamina != null)
            {
                _stamina.Soaked += OnSoaked;
                _stamina.GuardBroken += OnGuardBroken;
            }
        }

        /// <summary>Which quest the tab and the pointers follow, set from the journal.</summary>
        public static void Track(Story.Quest quest)
        {
            if (_instance == null) return;
            _instance._tracked = quest;
        }

        private Story.Quest _tracked;

        private void OnQuest(Story.Quest quest, Story.QuestChange change, string objective)
        {
            if (quest == null) return;
            if (change == Story.QuestChange.Completed || change == Story.QuestChange.Failed)
            {
                // Freeing the colour lets the next quest take it.
                _colours.Remove(quest);
                if (_tracked == quest) _tracked = null;
                return;
            }
            // Any other change makes the changed quest the followed one.
            _tracked = quest;
        }

        private void OnDamaged(Damagable hurt, Player.Character attacker, float damage)
        {
            if (_body == null || hurt != _body.Health || attacker == null || damage <= 0f) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 me = cam.WorldToScreenPoint(_body.transform.position);
            Vector3 them = cam.WorldToScreenPoint(attacker.transform.position);
            // Screen y is turned over so the angle is measured with y down, as the HUD draws.
            Vector2 dir = new Vector2(them.x - me.x, me.y - them.y);
            if (dir.sqrMagnitude < 1f) return;
            // Damage 15 gives strength 0.5; 30 and more give 1. An attacker under the same pixel
            // has no direction and adds nothing.
            _ring.Add(Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg, Mathf.Clamp01(damage / 30f));
        }

        private void OnSoaked(float share)
        {
            _bar.Hit(share);
        }

        private void OnGuardBroken()
        {
            _bar.GuardBroken();
        }

        /// <summary>A hot reload lost the parts: built again, and the events taken again with them.</summary>
        private void Remade()
        {
            if (_canvas != null) Destroy(_canvas.gameObject);
            Awake();
        }

        private void Update()
        {
            using (Environment.BuildTimes.Timer timing = Environment.BuildTimes.Time("HUD"))
                TimedUpdate();
        }

        private void TimedUpdate()
        {
            // A part left null means the fields were lost, so everything is built again before
            // use.
            if (_ringPart == null) Remade();
            Player.PlayerMovement player = JournalGame.Player;
            if (_body == null || player == null || _body.gameObject != player.gameObject)
                _body = player != null ? player.GetComponent<Player.Character>() : null;
            Watch(_body != null ? _body.Stamina : null);
            if (_body == null || !_body.IsAlive || Journal.IsOpen || SettingsMenu.IsOpen ||
                PixelGameHost.IsOpen || Lockpicking.IsOpen || MapScreen.IsOpen)
            {
                Hide();
                // Resets what is laid out beside the minimap and the quest tab to their defaults
                // while the HUD is hidden.
                _leftTaken = 16;
                _rightFloor = 0;
                return;
            }
            Player.CharacterInventory inventory = JournalGame.Inventory;
            float dt = Time.unscaledDeltaTime;
            bool busy = ReadSlots(inventory);
            _bar.Step(dt, ReadVigour(busy));
            _row.Step(dt, new WeaponRow.Reading { Slots = _slots, Keys = _keys, Item = ItemIcon(inventory, out int itemCount, out int itemId), ItemCount = itemCount, ItemId = itemId, ItemKey = UseItemKey() });
            _ring.Step(dt);
            _chips.Step(dt, ReadAilments());
            Vector2Int screen = PixelUI.Size;
            int barY = screen.y - 26 - 4;
            Show(_chipPart, _chips.Showing ? 1f : 0f, _chips.Paint, 9, barY - 18 + 6);
            // Hungry must run before Carry, which sits past the hunger tag and reads its width and
            // shown amount this frame.
            Hungry(dt, barY);
            Carry(dt, barY);
            ReadPeek(dt, inventory);
            using (QuestsMarker.Auto()) Quests(dt, screen);
            Ring(screen);
            using (ClockMarker.Auto()) Clock(dt, screen);
            using (HoverMarker.Auto()) Hover(dt, screen);
            Sight(dt, screen);
            Watch(dt, screen);
            Talkers(dt, screen);
            // Speakers runs after Talkers because it empties _talking when voice names are off.
            // The voice marks over heads are still drawn from the full list; only the list of
            // names goes empty.
            Speakers(dt, barY);
            using (MinimapMarker.Auto()) Minimap(dt, screen);
            using (PointersMarker.Auto()) Pointers(dt, screen);
            Show(_barPart, _bar.Shown, _bar.Paint, 8, barY);
            Show(_rowPart, _row.Shown, _row.Paint, screen.x - WeaponRow.Width - 6, screen.y - 36 - 2);
            // Fade runs after every Show of the frame, because DimOne scales the alpha that Show
            // has just set. Moved earlier, Show would overwrite the fade and it would never be
            // seen.
            Fade(dt);
        }

        /// <summary>How much of a part the screen is keeping.</summary>
        private float Kept(Parts part)
        {
            // Only a single flag may be passed. For None, Everything or a combination no shift
            // ever equals the value, so the loop never ends. Parts.Clock is 8, which gives bit 3
            // and _kept[3].
            int bit = 0;
            while ((1 << bit) != (int)part) bit++;
            return _kept[bit];
        }

        private void Fade(float dt)
        {
            Parts off = Off;
            // One slot per bit of Parts, bits 0 to 7. Each slot moves 3 a second toward 0 when its
            // bit is off and toward 1 otherwise, so a full fade takes a third of a second. Minimap
            // and Clock are stepped here too, but nothing below dims them; they close through
            // their own Shut state.
            for (int i = 0; i < _kept.Length; i++)
                _kept[i] = Mathf.MoveTowards(_kept[i], (off & (Parts)(1 << i)) != 0 ? 0f : 1f, dt * 3f);
            Dim(Kept(Parts.Vigour), _barPart, _chipPart, _carryPart, _hungerPart);
            Dim(Kept(Parts.Weapons), _rowPart);
            Dim(Kept(Parts.Alert), _alertPart);
            Dim(Kept(Parts.Names), _tagPart);
            Dim(Kept(Parts.Aim), _sightPart, _ringPart);
            float keptQuests = Kept(Parts.Quests);
            Dim(keptQuests, _questPart);
            foreach (Pointer pointer in _pointers.Values) Dim(keptQuests, pointer.Part);
            if (keptQuests <= 0f) _rightFloor = 0;
        }

        /// <summary>Fades the parts by how much of them is kept, eased so the fade starts and ends softly.</summary>
        private void Dim(float kept, params Part[] parts)
        {
            if (kept >= 1f) return;
            // Smoothstep: kept 0.5 stays 0.5, kept 0.25 becomes 0.156 and kept 0.75 becomes 0.844.
            // A part that is fully kept keeps the alpha Show gave it untouched.
            float k = kept * kept * (3f - 2f * kept);
            foreach (Part part in parts) DimOne(k, part);
        }

        private static void DimOne(float k, Part part)
        {
            if (part?.Image == null || !part.Image.enabled) return;
            // Nearly faded parts are switched off outright, so a picture is not drawn at almost no
            // opacity. The next Show enables it again once it is wanted.
            if (k <= 0.01f)
            {
                part.Image.enabled = false;
                return;
            }
            Color c = part.Image.color;
            c.a *= k;
            part.Image.color = c;
        }

        private void Hide()
        {
            _barPart.Image.enabled = _rowPart.Image.enabled = _questPart.Image.enabled = false;
            _ringPart.Image.enabled = _chipPart.Image.enabled = _clockPart.Image.enabled = _tagPart.Image.enabled = false;
            _carryPart.Image.enabled = _hungerPart.Image.enabled = false;
            if (_speakerPart != null) _speakerPart.Image.enabled = false;
            _sightPart.Image.enabled = _alertPart.Image.enabled = _mapPart.Image.enabled = false;
            foreach (Pointer pointer in _pointers.Values) pointer.Part.Image.enabled = false;
            foreach (Talker talker in _talkers.Values) talker.Part.Image.enabled = false;
        }

        /// <summary>The hunger tag above the bar, past the ailment chips, sliding along as they change.</summary>
        private void Hungry(float dt, int barY)
        {
            Player.Hunger hunger;
            _body.TryGetComponent(out hunger);
            _hunger.Step(dt, hunger == null ? HungerTag.State.Fed : hunger.IsStarving ? HungerTag.State.Starving : hunger.IsHungry ? HungerTag.State.Hungry : HungerTag.State.Fed);
            float high = 9 + (_chips.Taken > 0 ? _chips.Taken + 3 : 0);
            // While hidden, the spring is reset onto its place, so the tag appears there rather
            // than sliding in.
            if (_hunger.Shown < 0.02f) _hungerX = new HudArt.Spring(high);
            _hungerX.Step(high, dt, 3f, 0.8f);
            Show(_hungerPart, _hunger.Shown, _hunger.Paint, Mathf.RoundToInt(_hungerX.Value), barY + 6 - 16 - 2);
        }

        private HudArt.Spring _hungerX;

        private void Carry(float dt, int barY)
        {
            _carry.Step(dt, _body.Footing != null ? _body.Footing.LoadKg : 0f);
            // Chips 20 wide and a hunger tag 24 wide put the load tag at 9 + 23 + 27 = 59.
            float high = 9 + (_chips.Taken > 0 ? _chips.Taken + 3 : 0) + (_hunger.Shown > 0.02f ? _hunger.Width + 3 : 0);
            if (_carry.Shown < 0.02f) _carryX = new HudArt.Spring(high);
            _carryX.Step(high, dt, 3f, 0.8f);
            Show(_carryPart, _carry.Shown, _carry.Paint, Mathf.RoundToInt(_carryX.Value), barY + 6 - 16 - 2);
        }

        private HudArt.Spring _carryX;

        private void Ring(Vector2Int screen)
        {
            Camera cam = Camera.main;
            if (!_ring.Showing || cam == null)
            {
                _ringPart.Image.enabled = false;
                return;
            }
            // 0.45 units above the standing height. Pixels are screen points divided by the scale,
            // and y is turned over for the top-down HUD.
            Vector3 world = cam.WorldToScreenPoint(_body.transform.position + Vector3.up * (_body.standingHeight + 0.45f));
            int x = Mathf.RoundToInt(world.x / PixelUI.Scale);
            int y = screen.y - Mathf.RoundToInt(world.y / PixelUI.Scale);
            Show(_ringPart, 1f, _ring.Paint, x - 60, y - 60);
        }

        /// <summary>The voice mark over everyone whose voice comes through, made when the voice comes in
        /// and fed its loudness, and taken down once it has faded.</summary>
        private void Talkers(float dt, Vector2Int screen)
        {
            Camera cam = Camera.main;
            Net.Voice.VoiceNet.Talking(_talking);
            foreach (Audio.VoiceSpeaker speaker in _talking)
            {
                if (!_talkers.TryGetValue(speaker.Who, out Talker talker))
                {
                    // The head height is read once, when the voice first comes in, and kept for as
                    // long as the mark lives.
                    talker = new Talker { Part = new Part { Image = PixelUI.Picture("Voice", _canvas.Content) }, Head = HeadOf(speaker.Who) };
                    _talkers[speaker.Who] = talker;
                }
                talker.Art.Step(dt, true, speaker.Loudness);
            }
            // Removal is put off to _quiet because the dictionary cannot change while it is
            // enumerated.
            foreach (KeyValuePair<Player.Character, Talker> entry in _talkers)
            {
                Player.Character who = entry.Key;
                Talker talker = entry.Value;
                // Speakers not heard this frame are stepped with no voice, so their marks fade
                // instead of vanishing.
                if (who != null && !_talking.Exists(s => s.Who == who)) talker.Art.Step(dt, false, 0f);
                if (who == null || talker.Art.Shown <= 0f) { _quiet.Add(who); continue; }
                if (cam == null) { talker.Part.Image.enabled = false; continue; }
                Vector3 at = cam.WorldToScreenPoint(new Vector3(who.transform.position.x, who.transform.position.y + talker.Head, 0f));
                int x = Mathf.RoundToInt(at.x / PixelUI.Scale) - 4;
                int y = screen.y - Mathf.RoundToInt(at.y / PixelUI.Scale) - 9 - 2;
                // z below zero is behind the camera. The -9 lets a mark stay while part of it is
                // still on screen.
                bool offScreen = at.z < 0f || x < -9 || y < -9 || x > screen.x || y > screen.y;
                Show(talker.Part, offScreen ? 0f : talker.Art.Shown * 0.75f, talker.Art.Paint, x, y);
            }
            foreach (Player.Character gone in _quiet)
            {
                Destroy(_talkers[gone].Part.Image.gameObject);
                _talkers.Remove(gone);
            }
            _quiet.Clear();
        }

        /// <summary>The list of who is speaking, above the ailment chips, left empty while voice names are
        /// not to be shown.</summary>
        private void Speakers(float dt, int barY)
        {
            // Only the list of names is emptied; the voice marks were already drawn from the full
            // list.
            if (!Net.Voice.VoiceNet.ShowNames) _talking.Clear();
            _speakers.Step(dt, _talking, NameOf);
            int y = barY - 18 + 6 - 3 - _speakers.Height;
            Show(_speakerPart, _speakers.Showing ? 1f : 0f, _speakers.Paint, 8, y);
        }

        private static string NameOf(ulong peer) => Net.Chat.ChatNet.Inbox.People.TryGet(peer, out Net.Chat.Person who) ? who.Name : null;

        /// <summary>How high over a character's feet the voice mark sits: just above its head box, or a
        /// height from its standing height when it has none.</summary>
        private static float HeadOf(Player.Character who)
        {
            foreach (Player.Hurtbox hurtbox in who.GetComponentsInChildren<Player.Hurtbox>(true))
                if (hurtbox.region == Player.Hurtbox.Region.Head && hurtbox.Box != null)
                    return hurtbox.Box.bounds.max.y - who.transform.position.y + 0.1f;
            return who.standingHeight + 1.45f;
        }

        /// <summary>The bow sight, held on the body's aim point while a bow or crossbow is out, and hidden
        /// while a screen or window has the world.</summary>
        private void Sight(float dt, Vector2Int screen)
        {
            Camera cam = Camera.main;
            Player.ProceduralWeapon held = Player.ProceduralWeapon.Wielded(_body);
            Player.BowWeapon bow = held as Player.BowWeapon;
            Player.CrossbowWeapon crossbow = held as Player.CrossbowWeapon;
            // The sight is stepped even then, but its picture stays off.
            bool mapping = !Modal.WorldFree || ReportWindow.IsOpen || Journal.IsOpen || SettingsMenu.IsOpen ||
                           PixelGameHost.IsOpen || MapScreen.IsOpen || Lockpicking.IsOpen;
            bool show = (bow != null || crossbow != null) && !held.Stowed && !held.IsSheathed && !mapping;
            float drawn = bow != null ? bow.Drawn : 0f;
            // Seconds held at full draw, 0.97 or more. Letting go resets them.
            _heldFull = drawn >= 0.97f ? _heldFull + dt : 0f;
            Player.Impairment impairment = Player.Impairment.Of(_body);
            float tired = _stamina != null ? 1f - _stamina.Fraction : 0f;
            // A bow held 2 s (0.25 × 0.5) with half stamina (0.3) and no impairment gives 0.425.
            // Past four seconds, the draw alone adds 0.5.
            float jitter = Mathf.Clamp01(Mathf.Clamp01(_heldFull / 4f) * 0.5f + tired * 0.6f + (impairment != null ? impairment.Hands * 0.8f : 0f));
            _sight.Step(dt, new BowSight.Reading
            {
                Out = show,
                Crossbow = crossbow != null,
                Drawn = drawn,
                Pulling = bow != null && bow.IsPullingBack,
                Nocked = bow != null && bow.ArrowReady,
                Loaded = crossbow != null && crossbow.Loaded,
                Aiming = crossbow != null && crossbow.IsAiming,
                Reloading = crossbow != null && crossbow.IsReloading,
                Shake = jitter
            });
            if (!_sight.Showing || cam == null || mapping)
            {
                _sightPart.Image.enabled = false;
                return;
            }
            Vector3 world = cam.WorldToScreenPoint(_body.AimPoint);
            int x = Mathf.RoundToInt(world.x / PixelUI.Scale) - 24;
            int y = screen.y - Mathf.RoundToInt(world.y / PixelUI.Scale) - 24;
            Show(_sightPart, 1f, _sight.Paint, x, y);
            // The system cursor is hidden while the sight stands in for it.
            Cursors.Want(CursorArt.Kind.Hidden);
        }

        /// <summary>The alert tab at the top: the people about gathered every two seconds, judged five
        /// times a second, and how exposed the player is shown while crouching.</summary>
        private void Watch(float dt, Vector2Int screen)
        {
            // Scaled time, so while game time stands still the people are not gathered again nor
            // judged.
            float now = Time.time;
            if (now >= _nextPeople)
            {
                _nextPeople = now + 2f;
                _people.Clear();
                foreach (Player.Character character in Player.Character.All)
                    if (character is Player.NpcBrain brain) _people.Add(brain);
            }
            if (now >= _nextWatch)
            {
                _nextWatch = now + 0.2f;
                Judge();
            }
            // -1 tells the alert there is no exposure to show while standing.
            _alert.Step(dt, _alertNow, _alertAmount, _body.IsCrouching ? _exposure : -1f);
            if (!_alert.Showing)
            {
                _alertPart.Image.enabled = false;
                return;
            }
            PixelPaint art = _alert.Paint(out int width);
            Show(_alertPart, 1f, () => art, (screen.x - width) / 2, 0);
        }

        private float _nextWatch;
        private float _nextPeople;
        private AlertEmblem.Alert _alertNow;
        private float _alertAmount;
        private float _exposure;

        /// <summary>How it stands with the people about: the server's word when it sends one, judged here
        /// otherwise; hidden when nothing is afoot and the player crouches.</summary>
        private void Judge()
        {
            if (!Net.Npcs.NpcAlerts.Replicated(out _alertNow, out _alertAmount))
                _alertNow = Net.Npcs.NpcAlerts.Judge(_body, _people, out _alertAmount);
            if (_alertNow == AlertEmblem.Alert.None && _body.IsCrouching) _alertNow = AlertEmblem.Alert.Hidden;
            // Visibility 0.3 shows as 0.5; 0.6 and above show full.
            _exposure = _body.IsCrouching
                ? Mathf.Clamp01(Player.NpcSenses.Visibility(_body) / 0.6f)
                : 0f;
        }

        /// <summary>The top of the quest tab, for what is laid out above it on the right.</summary>
        private int _rightFloor;

        /// <summary>The parts the player has blanked, kept in the story flags.</summary>
        public static Parts Hidden
        {
            // Stored as an int; Everything is -1, every bit set.
            get => (Parts)Story.StoryFlags.Get(HiddenFlag);
            set => Story.StoryFlags.Set(HiddenFlag, (int)value);
        }

        /// <summary>What is blanked now: everything while an overlay bars the screen, otherwise what the
        /// player hid.</summary>
        private static Parts Off => Story.ScreenOverlay.Barred ? Parts.Everything : Hidden;

        /// <summary>The last heading read, and whose it was.</summary>
        private static Vector2 _headed;
        private static Player.Character _headedBy;

        /// <summary>The way a character is heading, for the map arrow: along what it rides, toward what it
        /// is locked on, or along its going; kept while it stands still, and started from its facing when
        /// asked of another character.</summary>
        public static Vector2 Heading(Player.Character who)
        {
            if (who == null) return Vector2.right;
            // The cache is shared by all characters. Asking for another one starts again from its
            // facing, so asking for two in turn keeps resetting it.
            if (who != _headedBy) { _headedBy = who; _headed = who.FacingVector; }
            Animals.Horse horse = who.Riding != null ? who.Riding.Horse : null;
            if (who.Mounted && horse != null)
            {
                float heading = horse.Heading;
                // Radians from the horse. The up part is squashed to 0.4 before normalising: 45°
                // gives (0.707, 0.283) and then (0.928, 0.371), while 90° stays straight up.
                Vector2 straight = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading) * 0.4f);
                _headed = straight.normalized;
            }
            else if (who.FaceLock != null && who.FaceLock.IsAlive)
            {
                Vector2 focus = (Vector2)who.FaceLock.transform.position - (Vector2)who.transform.position;
                // A target closer than 0.1 units gives no direction, so the last heading is kept.
                if (focus.sqrMagnitude > 0.01f) _headed = focus.normalized;
            }
            else if (who.rb != null)
            {
                // Below 0.5 units a second the character counts as standing, and the last heading
                // is kept.
                if (who.rb.linearVelocity.sqrMagnitude > 0.25f) _headed = who.rb.linearVelocity.normalized;
            }
            return _headed;
        }

        /// <summary>Until when the player counts as fighting after pressing to attack or guard, locking on,
        /// or holding a drawn weapon.</summary>
        private float _foughtUntil;
        private float _nextWieldCheck;
        private Player.Character _hovered;
        private float _hoverLost;

        /// <summary>Whether the alert says fighting, or the player is in combat mode.</summary>
        private bool Fighting
            => _alertNow == AlertEmblem.Alert.Fighting || (_body is Player.PlayerMovement drawn && drawn.InCombatMode);

        /// <summary>Whether the player is in a fight or was lately: fighting, struck or striking within six
        /// seconds, or within three of an attack, guard, lock-on or drawn weapon. The weapon is only asked
        /// four times a second.</summary>
        private bool InFight()
        {
            if (Fighting) return true;
            float now = Time.time;
            // Pressing to attack or guard, or holding a lock-on, keeps the fight on for 3 s after
            // it stops.
            if (Core.Controls.Held(Core.Control.Attack) || Core.Controls.Held(Core.Control.AltAttack) ||
                Core.Controls.Held(Core.Control.Guard) || (_body.FaceLock != null && _body.FaceLock.IsAlive)) _foughtUntil = now + 3f;
            // Being struck or striking counts for 6 s, without moving _foughtUntil.
            if (_body.Health != null && (now - _body.Health.LastStruckAt < 6f || now - _body.Health.LastAttackerAt < 6f)) return true;
            if (now >= _nextWieldCheck)
            {
                _nextWieldCheck = now + 0.25f;
                Player.ProceduralWeapon wielded = Player.ProceduralWeapon.Wielded(_body);
                if (wielded != null && !wielded.IsSheathed) _foughtUntil = Mathf.Max(_foughtUntil, now + 3f);
            }
            return now < _foughtUntil;
        }
        private void Minimap(float dt, Vector2Int screen)
        {
            Vector2 at = _body.transform.position;
            Scene scene = SceneManager.GetActiveScene();
            if (scene != _mapScene)
            {
                _mapScene = scene;
                _gone.Clear();
                _settled.Clear();
                // The scene's lines gathered, then its region built from the pins.
                SceneRegion.Gather(_mapFeatures, null, null);
                Pins();
                MapRegion region = SceneRegion.Build(_pins);
                _regionPlaces = SceneRegion.Places(_pins);
                _mapRegion = region;
                _mapGathered = true;
                _regionPins = region?.Pins;
                // A scene with a region draws from its layered shapes over the walked ground; one
                // without draws from the walked ground alone.
                _mapInk = new MapInk(region == null ? _land : (IMapWorld)new LayeredMap(region.Shapes, _land).At(1, MapView.Widths(MapScreen.RegionLevels, 1.6f)),
                    1.6f) { Features = _mapFeatures };
                _map = new Minimap(_mapInk);
            }
            // Cliffs laid during play: their faces gathered, and the picture under them forgotten.
            if (_rockLaid.Count > 0 && _mapGathered)
            {
                SceneRegion.GatherFaces(_mapFeatures, _rockIds, null);
                foreach (Rect bounds in _rockLaid)
                    _mapInk.Forget(new Rect(bounds.position - Vector2.one, bounds.size + Vector2.one * 2f));
                _rockLaid.Clear();
                _rockIds.Clear();
            }
            if ((_gone.Count > 0 || _settled.Count > 0) && _mapGathered && Time.unscaledTime >= _nextRecheck) Recheck();
            if (_built.Count > 0 && _mapGathered)
            {
                foreach (Rect bounds in _built) _mapInk.Redraw(bounds);
                _built.Clear();
            }
            bool off = (Off & Parts.Minimap) != 0 || Zenrilin.ZenrilinMode.Active;
            // Blanked only once the map has closed, so it shuts rather than vanishes.
            if (off && _map.Shut)
            {
                _mapPart.Image.enabled = false;
                _leftTaken = 16;
                return;
            }
            // Twice a second: the ground around the player seen, and the places near it revealed.
            if (Time.time >= _nextSee)
            {
                _nextSee = Time.time + 0.5f;
                _land.See(at, 14f);
                // Once a scene's places are there, those on ground already walked are revealed.
                if (!_placesKnown && World.MapMarker.All.Count > 0)
                {
                    _placesKnown = true;
                    foreach (World.MapMarker marker in World.MapMarker.All)
                        if (marker != null && !marker.Known && _land.Known(marker.transform.position) >= 0.5f) marker.Reveal();
                }
                if (Time.time >= _nextStore) { _nextStore = Time.time + 10f; _land.Store(now: false); }
                // In the open world the walk is measured against the valley's edge, and the share walked
                // is sent to the account once a minute when it has grown.
                if (_openWorld)
                {
                    // The region's own boundary is preferred. Without it the relief file's edge is
                    // used, which may be null.
                    if (!_land.Measured && Gathered(out MapFeatures measure, out MapRegion measured, out int _))
                        _land.Measure(measured != null && measured.Shapes.Boundary != null ? measured.Shapes.Boundary : ValleyEdge());
                    _land.Settle();
                    if (_land.Measured && Time.time >= _nextExplored)
                    {
                        _nextExplored = Time.time + 60f;
                        // Sent only when the share has grown by 0.01 points since the last send,
                        // and at most once a minute: 12.34% after 12.33% sends, 12.335% does not.
                        float percent = _land.Explored * 100f;
                        if (percent - _sentExplored >= 0.01f)
                        {
                            _sentExplored = percent;
                            Modes.Brawl.PlayAccount.Explored(percent);
                        }
                    }
                }
                foreach (World.MapMarker marker in World.MapMarker.All)
                    if (marker != null && !marker.Known && ((Vector2)marker.transform.position - at).sqrMagnitude <= marker.revealWithin * marker.revealWithin) marker.Reveal();
                Zones(at);
                Pins();
            }
            int radius = _map.Radius;
            Vector2Int middle = UI.Pixel.Minimap.Middle;
            // Puts the map's middle at radius in from the left edge (8) and the top edge (16).
            // Radius 30 with middle (40,40) gives ox -2 and oy 6.
            int ox = 8 + radius - middle.x;
            int oy = 16 + radius - middle.y;
            // Radius 30 leaves 86 pixels taken on the left.
            _leftTaken = 16 + radius * 2 + 10;
            Vector2 near = Core.Pointer.At;
            // Screen points run bottom up and HUD pixels top down, hence Screen.height - y.
            Vector2Int wanted = new Vector2Int(Mathf.FloorToInt(near.x / PixelUI.Scale) - ox,
                Mathf.FloorToInt((Screen.height - near.y) / PixelUI.Scale) - oy);
            // In a fight the map does not open under the mouse.
            bool fighting = Fighting;
            bool fought = InFight();
            // The map can open under the mouse only outside a fight, while shown and without the
            // pad, within radius + 4 of its middle.
            bool hovered = !fought && !off && (wanted - middle).sqrMagnitude <= (radius + 4) * (radius + 4) && !MenuInput.Pad;
            _overFor = hovered ? _overFor + dt : 0f;
            // Opens after 0.3 s of hovering, at once while it is already open past radius 40.
            bool looked = hovered && (_overFor >= 0.3f || _map.Radius > 40);
            // The mouse point is set far off so nothing on the map reads as under the mouse while
            // the pad peeks.
            if (_peek == Peek.Map && !fought && !off) { looked = true; wanted = new Vector2Int(-1000, -1000); }
            Vector2 facing = Heading(_body);
            float arrow = Mathf.Atan2(facing.y, facing.x) * Mathf.Rad2Deg;
            // NaN means no heading yet, so the first reading is taken as is. After that the arrow
            // eases over about 0.08 s, turning the short way across ±180°.
            _arrow = float.IsNaN(_arrow) ? arrow : Mathf.SmoothDampAngle(_arrow, arrow, ref _arrowSpin, 0.08f, float.PositiveInfinity, dt);
            // The pins near enough to draw are counted again when the pins change or the player has moved.
            if (_nearFor != _pinsVersion || (at - _nearAt).sqrMagnitude > NearMove * NearMove) Near(at);
            // Kept once because turning a method group into a delegate makes a new delegate on
            // each conversion.
            if (_known == null) _known = _land.Known;
            MapDot.Gather(_body, _dots);
            // While the whole map is shown, its known-version is -1 - version: version 5 gives -6.
            // That never equals a real version while versions are not negative, so switching
            // between whole and walked forces a redraw.
            _map.Step(dt, new Minimap.Reading
            {
                Player = at, Facing = _arrow, Hovered = looked, Fighting = fighting,
                Mouse = wanted,
                Pins = _nearPins, PinsVersion = _nearVersion,
                Known = MapScreen.Whole ? KnownAll : _known, KnownVersion = MapScreen.Whole ? -1 - _land.Version : _land.Version,
                Gone = off,
                Atlas = _mapRegion != null,
                Dots = _dots, Edges = Modes.Brawl.Siege.MapLines(Modes.Brawl.CaptureChest.MapLines(Net.Authority.Online ? World.PlayArea.Outlines : null))
            });
            PixelPaint paint = _map.Paint(out bool changed);
            Show(_mapPart, paint, changed, ox, oy);
            // While closing, opacity follows the radius: radius 7 gives 0.5, and from 14 up it is
            // opaque. This runs after Show, which has just set it opaque.
            if (off) _mapPart.Image.color = new Color(1f, 1f, 1f, Mathf.Clamp01(_map.Radius / 14f));
        }

        private Vector2 _nearAt;

        /// <summary>Bumped on every re-count, so the map knows its pins changed.</summary>
        private int _nearVersion;

        /// <summary>How far the player walks before the pins near it are counted again.</summary>
        private const float NearMove = 8f;

        /// <summary>How much of a point has been seen, taken once as a method group.</summary>
        private Func<Vector2, float> _known;

        /// <summary>The pins the map draws: seals and the waypoint always, others without words when near.</summary>
        private void Near(Vector2 at)
        {
            _nearFor = _pinsVersion;
            _nearAt = at;
            _nearVersion++;
            _nearPins.Clear();
            const int Margin = 2;
            const float Reach = 66f;
            // At 1.6 pixels a unit, 66/1.6 + 8 + 2 gives 51.25 units.
            float near = Reach / _mapInk.PixelsPerUnit + 8f + Margin;
            foreach (MapPin pin in _pins)
                if (pin.Seal >= 0 || pin.Waypoint || (!pin.Words && (pin.At - at).sqrMagnitude <= near * near))
                    _nearPins.Add(pin);
        }

        /// <summary>Bumped whenever a gather of the pins comes out different from the last.</summary>
        private int _pinsVersion;

        /// <summary>The zone the player is in.</summary>
        private World.MapZone _zone;
        /// <summary>True once a zone has been read, so the first one met is not told as a passing.</summary>
        private bool _zoned;
        /// <summary>Tells the zone the player walks into: its name when first found, and again when passing
        /// into it after half a minute away.</summary>
        private void Zones(Vector2 at)
        {
            World.MapZone now = World.MapZone.At(at);
            // Only a change of zone is told; staying in one says nothing.
            if (_zoned && now == _zone) return;
            // The zone the player starts in is never told as a passing, though it is still named
            // if undiscovered.
            bool noticed = !_zoned;
            _zoned = true;
            _zone = now;
            // Leaving for no zone or a quiet one updates _zone but tells nothing.
            if (now == null || now.quiet) return;
            World.MapZone region = now.Region;
            string district = region != null ? region.Name : null;
            if (!now.Discovered)
            {
                now.Discover();
                Popups.Area(now.Name, district);
                _namedAt[now] = Time.time;
            }
            else if (!noticed && (!_namedAt.TryGetValue(now, out float last) || Time.time - last >= 30f))
            {
                // Told again only 30 s after the last telling: named at 100 s, back at 125 s says
                // nothing, back at 131 s is told. Time here is scaled.
                Popups.Passing(now.Name, district);
                _namedAt[now] = Time.time;
            }
        }

        /// <summary>Gathers the pins for the map: the places known, the quests' markers, the merchants, the
        /// player's jobs, the waypoint and the region's own pins.</summary>
        private void Pins()
        {
            _pins.Clear();
            foreach (World.MapMarker marker in World.MapMarker.All)
            {
                if (marker == null || !marker.Known) continue;
                Vector2 at = marker.transform.position;
                RectInt icon = IconOf(marker.kind);
                bool wild = marker.kind == World.MapMarker.Kind.Forest || marker.kind == World.MapMarker.Kind.Mountain;
                if (wild && marker.area > 0f)
                {
                    // A named wood or mountain is drawn over the ground it covers, its trees or peaks
                    // scattered inside the place's circle.
                    int count = Mathf.Clamp(Mathf.RoundToInt(marker.area * marker.area * 0.35f), 3, 40);
                    // count is round(area² × 0.35) kept within 3 to 40: area 2 gives 3, area 5
                    // gives 9, and area 12 gives 40.
                    for (int i = 0; i < count; i++)
                    {
                        // Hashed from the index and the name, so each gather puts the trees in the
                        // same spots and the list compares equal. The square root spreads them
                        // over the circle rather than crowding its middle.
                        float angle = PixelPaint.Hash(i, 1, marker.Name.GetHashCode()) * Mathf.PI * 2f;
                        float reach = Mathf.Sqrt(PixelPaint.Hash(i, 2, marker.Name.GetHashCode())) * marker.area;
                        RectInt tree = marker.kind == World.MapMarker.Kind.Forest ? (i % 3 == 0 ? MapIcons.Tree : i % 3 == 1 ? MapIcons.Pine : MapIcons.Pine2) : (i % 2 == 0 ? MapIcons.Mountain : MapIcons.Hill);
                        _pins.Add(new MapPin { At = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach, Icon = tree, Seal = -1, Glyph = -1, Name = marker.Name, Footprint = true, Detail = marker.showFrom });
                    }
                    continue;
                }
                bool footprint = marker.kind != World.MapMarker.Kind.Landmark && marker.kind != World.MapMarker.Kind.Bridge;
                // showUntil 0 gives HideFrom 1 and 1 gives 2; 2 and above give 0.
                _pins.Add(new MapPin { At = at, Icon = icon, Seal = -1, Glyph = -1, Name = marker.Name, Footprint = footprint, Detail = marker.showFrom, HideFrom = marker.showUntil < 2 ? marker.showUntil + 1 : 0, Great = marker.kind == World.MapMarker.Kind.Town || marker.kind == World.MapMarker.Kind.Castle });
            }
            foreach (Story.QuestMarker marker in Story.QuestMarker.All)
            {
                if (marker == null || marker.quest == null || !marker.IsShown) continue;
                _pins.Add(new MapPin { At = marker.transform.position, Seal = ColourOf(marker.quest), Glyph = -1, Name = marker.quest.DisplayName, Tag = marker.quest });
            }
            // The merchants, while they are active and whoever keeps them is alive.
            foreach (Interaction.Merchant merchant in Interaction.Merchant.All)
            {
                if (merchant == null || !merchant.isActiveAndEnabled || merchant.GetComponentInParent<Player.Character>() is not { IsAlive: true }) continue;
                // Rounded to whole units, so a merchant drifting a little does not make a new pin
                // list and bump the version.
                _pins.Add(new MapPin { At = new Vector2(Mathf.Round(merchant.transform.position.x), Mathf.Round(merchant.transform.position.y)), Seal = -1, Glyph = 2, Name = merchant.Title, Detail = 1 });
            }
            // The player's jobs, a pin at each of their targets under the job's title.
            foreach (RP.Jobs.Job job in Modes.Rp.JobsNet.MyJobs)
            {
                // JobSpots is one shared list, refilled for each job.
                Modes.Rp.JobsNet.Targets(job, JobSpots);
                if (JobSpots.Count == 0) continue;
                if (!JobTitles.TryGetValue(job.Id, out string title))
                    JobTitles[job.Id] = title = Modes.Rp.JobWords.Title(job);
                // Job 7 with five colours takes colour 2.
                int colour = (int)(job.Id % (uint)QuestTab.Light.Length);
                foreach (Vector2 spot in JobSpots)
                    _pins.Add(new MapPin { At = new Vector2(Mathf.Round(spot.x), Mathf.Round(spot.y)), Seal = colour, Glyph = -1, Name = title, Tag = job });
            }
            // The mark the player set on the map.
            if (MapScreen.Waypoint.HasValue)
                _pins.Add(new MapPin { At = MapScreen.Waypoint.Value, Seal = -1, Glyph = -1, Name = "Your mark", Waypoint = true });
            if (_regionPins != null) foreach (MapPin pin in _regionPins) if (!pin.Words && pin.Detail <= 1) _pins.Add(pin);
            // The version changes only when the gather differs, so the near pins are not counted
            // again for a gather that came out the same. The copy is kept because _pins is cleared
            // and refilled.
            if (!SamePins(_pins, _pinsSeenInputs))
            {
                _pinsVersion++;
                _pinsSeenInputs.Clear();
                _pinsSeenInputs.AddRange(_pins);
            }
        }

        /// <summary>The pins laid on the map last, so a re-gather that comes out the same is told apart.</summary>
        private readonly List<MapPin> _pinsSeenInputs = new List<MapPin>();

        /// <summary>Whether two lists of pins are the same pins in the same order, value for value.</summary>
        private static bool SamePins(List<MapPin> a, List<MapPin> b)
        {
            // The order matters: the same pins in another order count as different.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].At.x != b[i].At.x || a[i].At.y != b[i].At.y || !a[i].Icon.Equals(b[i].Icon) || a[i].Seal != b[i].Seal ||
                    a[i].Name != b[i].Name || a[i].Glyph != b[i].Glyph || a[i].Words != b[i].Words || a[i].Detail != b[i].Detail ||
                    a[i].HideFrom != b[i].HideFrom || a[i].Great != b[i].Great || a[i].Waypoint != b[i].Waypoint || a[i].Footprint != b[i].Footprint ||
                    a[i].Tag != b[i].Tag) return false;
            }
            return true;
        }

        /// <summary>The icon a kind of place wears on the map; a kind without its own takes the landmark's.</summary>
        private static RectInt IconOf(World.MapMarker.Kind kind)
        {
            switch (kind)
            {
                case World.MapMarker.Kind.Village: return MapIcons.Village;
                case World.MapMarker.Kind.Town: return MapIcons.Town;
                case World.MapMarker.Kind.Castle: return MapIcons.Castle;
                case World.MapMarker.Kind.Church: return MapIcons.Church;
                case World.MapMarker.Kind.Mill: return MapIcons.Mill;
                case World.MapMarker.Kind.Farm: return MapIcons.Farm;
                case World.MapMarker.Kind.Inn: return MapIcons.Inn;
                case World.MapMarker.Kind.Ruin: return MapIcons.Ruin;
                case World.MapMarker.Kind.Camp: return MapIcons.Camp;
                case World.MapMarker.Kind.Bridge: return MapIcons.Bridge;
                case World.MapMarker.Kind.Forest: return MapIcons.Pine;
                case World.MapMarker.Kind.Mountain: return MapIcons.Mountain;
                default: return MapIcons.Landmark;
            }
        }
        private void Hover(float dt, Vector2Int screen)
        {
            // The body under the aim point, the one nearest it when more than one stands under it.
            Camera cam = Camera.main;
            Player.Character body = null;
            if (cam != null)
            {
                // The stick's cursor while it aims, the mouse's otherwise.
                Player.PlayerMovement mover = _body as Player.PlayerMovement;
                Vector2 aim = mover != null && mover.StickAim ? mover.Cursor : (Vector2)cam.ScreenToWorldPoint(Core.Pointer.At);
                float nearest = float.MaxValue;
                foreach (Player.Hurtbox hurtbox in Player.Hurtbox.All)
                {
                    Player.Character who = hurtbox != null ? hurtbox.Owner : null;
                    if (who == null || who == _body || !who.IsAlive || hurtbox.Box == null) continue;
                    Bounds bounds = hurtbox.Box.bounds;
                    // Grows the box by 0.15 in width and height, so the aim need not be on it
                    // exactly.
                    bounds.Expand(0.15f);
                    // Depth is ignored: the point is tested at the box's own z.
                    if (!bounds.Contains(new Vector3(aim.x, aim.y, bounds.center.z))) continue;
                    float away = ((Vector2)bounds.center - aim).sqrMagnitude;
                    if (away < nearest)
                    {
                        nearest = away;
                        body = who;
                    }
                }
            }
            // The one locked on takes the tag over whoever is under the cursor.
            Player.Character locked = _body != null ? _body.FaceLock : null;
            if (locked != null && locked.IsAlive && locked != _body) body = locked;
            if (body != null)
            {
                _hovered = body;
                _hoverLost = 0f;
            }
            else if (_hovered != null)
            {
                _hoverLost += dt;
                // A short grace keeps the tag from flickering while the aim slips between boxes.
                if (_hoverLost > 0.15f) _hovered = null;
            }
            if (_hovered != null && !_hovered.IsAlive) _hovered = null;
            // No name for someone apart from the player in a building, or unseen.
            if (_hovered != null)
            {
                if (Environment.Building.Apart(_body, _hovered) || Environment.Unseen.Is(_hovered)) _hovered = null;
            }

            Dialogue.DialogueSpeaker speaker = _hovered != null ? Dialogue.DialogueSpeaker.Of(_hovered) : null;
            string me = Net.Bodies.BodyNet.NameOf(_hovered) ?? (speaker != null && speaker.Known ? speaker.DisplayName : "???");
            _tag.Step(dt, me, MoodOf(_hovered), _hovered != null);
            if (!_tag.Showing || cam == null)
            {
                _tagPart.Image.enabled = false;
                return;
            }
            // The last position is kept, so a tag fading out stays where it was.
            if (_hovered != null) _tagAt = cam.WorldToScreenPoint(_hovered.Drawn);
            PixelPaint art = _tag.Paint();
            int x = Mathf.RoundToInt(_tagAt.x / PixelUI.Scale) - art.W / 2;
            int y = screen.y - Mathf.RoundToInt(_tagAt.y / PixelUI.Scale) + 3;
            Show(_tagPart, 1f, () => art, x, y);
        }

        private Vector3 _tagAt;

        /// <summary>How another body is marked: by its side in a match, hostile when it means harm to the
        /// player, allied by faction, wary for soldiers and the edgy, peaceable otherwise.</summary>
        private NameTag.Mood MoodOf(Player.Character who)
        {
            if (who == null || _body == null) return NameTag.Mood.Peaceable;
            // A match's two sides, whatever the factions say between them.
            if (Modes.GameModes.Current.SameSide(who, _body) is bool sided)
                return sided ? NameTag.Mood.Ally : NameTag.Mood.Hostile;
            // A match's sides come first. Hostility is checked before alliance, so an ally that
            // means the player harm shows as hostile.
            if ((who is Player.NpcBrain brain && ((brain.IsFighting && brain.Target == _body) || brain.Grudge == _body)) || Core.Factions.StartsFightsWith(who, _body))
                return NameTag.Mood.Hostile;
            if (Core.Factions.AreAllies(who, _body)) return NameTag.Mood.Ally;
            return who.faction == Core.Enums.Faction.Soldier || (who is Player.NpcBrain soldierAi && soldierAi.Edgy)
                ? NameTag.Mood.Wary : NameTag.Mood.Peaceable;
        }

        private void ReadPeek(float dt, Player.CharacterInventory inventory)
        {
            Player.PlayerMovement movement = _body as Player.PlayerMovement;
            bool combat = inventory != null && inventory.CurrentWeaponHeld != null &&
                          inventory.CurrentWeaponHeld.Weapon != null && !inventory.CurrentWeaponHeld.Weapon.IsSheathed;
            // && binds before ||: the shift always frees the stick, and without it the stick is
            // free only outside combat mode with no unsheathed weapon held.
            _peekFree = movement != null && !Core.Controls.Blocked && Core.Pad.Connected &&
                        (Core.Pad.Shifted || !movement.InCombatMode && !combat);
            if (!_peekFree) { _peek = Peek.None; _stickOut = false; return; }
            Vector2 look = Core.Pad.Look;
            float held = look.magnitude;
            // Hysteresis: the stick counts as out past 0.7 and as back only below 0.4. A choice is
            // made only on the frame it goes out, so holding it does not repeat.
            bool out_ = held > 0.7f && !_stickOut;
            if (held > 0.7f) _stickOut = true;
            else if (held < 0.4f) _stickOut = false;
            // Idle time grows only while the stick rests below 0.4. Four seconds of it close the
            // peek.
            _peekIdle = held > 0.4f ? 0f : _peekIdle + dt;
            if (out_)
            {
                float angle = Mathf.Atan2(look.y, look.x) * Mathf.Rad2Deg;
                // The four diagonals open the clock, map or quests, or close the peek. Straight up
                // or down steps the quest shown while quests are open; positive angles step back.
                // The gaps between the ranges leave doubtful pushes doing nothing.
                if (angle > 20f && angle < 70f) _peek = Peek.Clock;
                else if (angle > 110f && angle < 160f) _peek = Peek.Map;
                else if (angle < -20f && angle > -70f) _peek = Peek.Quests;
                else if (angle < -110f && angle > -160f) _peek = Peek.None;
                else if (_peek == Peek.Quests && Mathf.Abs(angle) > 70f && Mathf.Abs(angle) < 110f) StepQuest(angle > 0f ? -1 : 1);
            }
            if (_peek != Peek.None && Core.Pad.Down(Core.PadButton.East))
            {
                // The press is swallowed so the same East press does nothing else.
                Core.Pad.Swallow(Core.PadButton.East);
                _peek = Peek.None;
            }
            if (_peekIdle > 4f) _peek = Peek.None;
        }

        private void StepQuest(int direction)
        {
            if (_active.Count == 0) return;
            int at = _active.IndexOf(_tracked);
            // Wraps both ways: with 3 quests at index 0 and direction -1, ((-1 % 3) + 3) % 3 = 2.
            // A followed quest not in the list gives index 0 whichever way the stick went.
            _tracked = _active[(((at < 0 ? 0 : at + direction) % _active.Count) + _active.Count) % _active.Count];
            _peekIdle = 0f;
        }

        private void Clock(float dt, Vector2Int screen)
        {
            World.WorldClock world = World.WorldClock.Instance;
            if (world == null)
            {
                _clockPart.Image.enabled = false;
                return;
            }
            int left = screen.x - 112 - 2;
            RectInt hit = _clock.HoverRect;
            Vector2 at = Core.Pointer.At;
            int px = Mathf.FloorToInt(at.x / PixelUI.Scale) - left;
            int py = Mathf.FloorToInt((Screen.height - at.y) / PixelUI.Scale);
            // The clock opens while not fighting, on the hover rect without the pad, or by the
            // pad's peek.
            bool hovered = !Fighting && (px >= hit.x && px < hit.xMax && py >= hit.y && py < hit.yMax && !MenuInput.Pad || _peek == Peek.Clock);
            bool off = (Off & Parts.Clock) != 0;
            _clock.Step(dt, new SunClock.Reading { Hours = world.Hours, DayStart = world.dayStart, NightStart = world.nightStart, Day = world.Day }, hovered, off);
            // Blanked only once the clock has shut, so it closes rather than vanishing.
            Show(_clockPart, off && _clock.Shut ? 0f : 1f, _clock.Paint, left, 0);
        }
        private void Pointers(float dt, Vector2Int screen)
        {
            Camera cam = Camera.main;
            foreach (Story.QuestMarker marker in Story.QuestMarker.All)
            {
                // One pointer per shown marker, made on first sight and kept while it fades.
                if (marker != null && !_pointers.ContainsKey(marker) && marker.quest != null && marker.IsShown)
                    _pointers[marker] = new Pointer { Part = new Part { Image = PixelUI.Picture("Quest Pointer", _canvas.Content) } };
            }
            Vector2 middle = new Vector2(screen.x, screen.y) * 0.5f;
            foreach (KeyValuePair<Story.QuestMarker, Pointer> entry in _pointers)
            {
                Story.QuestMarker marker = entry.Key;
                Pointer pointer = entry.Value;
                // With no camera every pointer is dropped. Those still shown are made again from
                // the markers on a later frame.
                if (marker == null || cam == null) { _dropped.Add(marker); continue; }
                Vector3 world = cam.WorldToScreenPoint(marker.transform.position);
                // A point behind the camera comes back mirrored with z below zero. It is turned
                // back through the screen's middle so the pointer faces toward the marker, not
                // away.
                bool behind = world.z < 0f;
                if (behind) world = new Vector3(Screen.width - world.x, Screen.height - world.y, 0f);
                Vector2 pixels = new Vector2(world.x / PixelUI.Scale, (Screen.height - world.y) / PixelUI.Scale);
                // Shown while the marker is off screen and the quest tab is open.
                bool wanted = (behind || pixels.x < 0 || pixels.y < 0 || pixels.x > screen.x || pixels.y > screen.y) &&
                              _quests.Opened && marker.quest != null && marker.IsShown && marker.isActiveAndEnabled;
                pointer.Art.Step(dt, wanted);
                if (!wanted && pointer.Art.Shown < 0.01f)
                {
                    pointer.Part.Image.enabled = false;
                    if (!marker.IsShown) _dropped.Add(marker);
                    continue;
                }
                Vector2 direction = pixels - middle;
                if (direction.sqrMagnitude < 0.01f) direction = Vector2.up;
                // Where the line toward the marker meets the screen's edge, 16px in, times the
                // pointer's reach.
                float along = Mathf.Min((middle.x - 16f) / Mathf.Max(0.001f, Mathf.Abs(direction.x)), (middle.y - 16f) / Mathf.Max(0.001f, Mathf.Abs(direction.y)));
                // With a 480×270 screen, the middle is (240,135). For a marker straight right at x
                // 720, direction is (480,0) and along is 224/480 = 0.467, so the rim lands at x
                // 464, 16 in from the edge, before Reach scales it.
                Vector2 rim = middle + direction * (behind ? along : Mathf.Min(1f, along)) * pointer.Art.Reach;
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                const int Half = 8;
                int colour = ColourOf(marker.quest);
                Show(pointer.Part, pointer.Art.Shown, () => pointer.Art.Paint(angle, QuestTab.Light[colour], QuestTab.Mid[colour]), Mathf.RoundToInt(rim.x) - Half, Mathf.RoundToInt(rim.y) - Half);
            }
            foreach (Story.QuestMarker marker in _dropped)
            {
                // The cast tests the reference itself. A destroyed marker compares equal to null
                // through Unity's overload but is still a key, and it must still come out of the
                // dictionary.
                if ((object)marker != null && _pointers.TryGetValue(marker, out Pointer pointer))
                {
                    Destroy(pointer.Part.Image.gameObject);
                    if (pointer.Part.Texture != null) Destroy(pointer.Part.Texture);
                    _pointers.Remove(marker);
                }
            }
            _dropped.Clear();
        }
        private void Quests(float dt, Vector2Int screen)
        {
            int left = screen.x - 230 - 4;
            // The panel's area ends just above the weapon row, which is placed at screen.y - 36 -
            // 2.
            int panel = screen.y - 36 - 2 - 240;
            Vector2 at = Core.Pointer.At;
            Vector2Int point = new Vector2Int(Mathf.FloorToInt(at.x / PixelUI.Scale) - left, Mathf.FloorToInt((Screen.height - at.y) / PixelUI.Scale) - panel);
            RectInt panelRect = _quests.Panel;
            // A small margin round the panel, so it need not be hit to the pixel.
            bool hovered = _quests.Showing && (point.x >= panelRect.x - 3 && point.x < panelRect.xMax + 3 && point.y >= panelRect.y - 3 && point.y < panelRect.yMax + 3 && !MenuInput.Pad || _peek == Peek.Quests);
            // The quests are read before the click, so the index QuestAt returns is looked up in
            // the list just read. The new choice shows in the reading from the next frame.
            QuestTab.Reading reading = ReadQuests();
            int pressed = hovered && Core.Pointer.Down(0) ? _quests.QuestAt(point) : -1;
            if (pressed >= 0 && pressed < _active.Count) _tracked = _active[pressed];
            _quests.Step(dt, reading, hovered);
            Show(_questPart, _quests.Showing ? 1f : 0f, _quests.Paint, left, panel);
            // With no tab shown the floor sits 8 above the weapon row's top.
            _rightFloor = _quests.Showing && _quests.Panel.height > 0 ? panel + _quests.Panel.y - 4 : screen.y - 36 - 8;
            // The markers in the world are shown while the tab is open, each in its quest's colour.
            Story.QuestMarker.Revealed = _quests.Opened;
            foreach (Story.QuestMarker marker in Story.QuestMarker.All)
            {
                if (marker != null && marker.quest != null) marker.Tint(QuestTab.Light[ColourOf(marker.quest)]);
            }
        }

        /// <summary>The colour another mode gives the quest, or the one it was given, or the first of five
        /// not worn by another active quest, kept from then on.</summary>
        private int ColourOf(Story.Quest quest)
        {
            // Another mode's colour wins; a null answer falls through to the HUD's own choice.
            if (SealOf != null && quest != null && SealOf(quest) is int seal) return seal;
            if (_colours.TryGetValue(quest, out int own)) return own;
            int taken = 0;
            foreach (Story.Quest one in _active)
                if (one != quest && _colours.TryGetValue(one, out int used)) taken |= 1 << used;
            // With active quests holding 0, 1 and 3, taken is 0b1011 and free comes out 2. When
            // all five are taken, free reaches 5 and wraps to 0, so two quests share a colour.
            // Results stay within 0 to 4, and QuestTab.Light and Mid are indexed by them.
            int free = 0;
            while (free < 5 && (taken & (1 << free)) != 0) free++;
            _colours[quest] = free %= 5;
            return free;
        }

        private QuestTab.Reading ReadQuests()
        {
            _active.Clear();
            foreach (Story.Quest quest in Story.QuestLog.Active) _active.Add(quest);
            // A followed quest no longer active gives way to the first in the list.
            if (_tracked == null || !Story.QuestLog.IsActive(_tracked)) _tracked = _active.Count > 0 ? _active[0] : null;
            _shownEntries.Clear();
            QuestTab.Reading reading = new QuestTab.Reading { Quests = _shownEntries, Tracked = -1 };
            for (int i = 0; i < _active.Count; i++)
            {
                Story.Quest quest = _active[i];
                // Entries are reused by index, so the list grows to the most quests seen and never
                // shrinks. _shownEntries holds only this frame's.
                if (_entries.Count <= i) _entries.Add(new QuestTab.Entry());
                QuestTab.Entry entry = _entries[i];
                entry.Title = quest.DisplayName;
                entry.Colour = ColourOf(quest);
                entry.Objectives.Clear();
                _shownEntries.Add(entry);
                Story.Quest.Stage stage = quest.GetStage(Story.QuestLog.StageOf(quest));
                if (stage != null)
                {
                    foreach (Story.Quest.Objective objective in stage.objectives)
                    {
                        if (!objective.Shown) continue;
                        entry.Objectives.Add(new QuestTab.Objective { Text = objective.text, Progress = Story.QuestLog.ProgressOf(quest, objective.id), Needed = Mathf.Max(1, objective.required), Done = Story.QuestLog.IsDone(quest, objective.id), Optional = objective.optional });
                    }
                }
                if (quest != _tracked) continue;
                reading.Tracked = i;
                reading.Line = stage?.title ?? "";
                // The first unfinished plain objective, else the first unfinished optional one.
                Story.Quest.Objective tracked = null;
                if (stage != null)
                    foreach (Story.Quest.Objective objective in stage.objectives)
                    {
                        if (!objective.Shown || Story.QuestLog.IsDone(quest, objective.id)) continue;
                        // A single pass with the same outcome as NextOf: an optional one is held
                        // until a plain one replaces it, and the first plain one ends the search.
                        if (tracked == null || (tracked.optional && !objective.optional)) tracked = objective;
                        if (!objective.optional) break;
                    }
                if (tracked != null)
                {
                    reading.Line = tracked.text;
                    reading.Needed = Mathf.Max(1, tracked.required);
                    reading.Progress = Story.QuestLog.ProgressOf(quest, tracked.id);
                }
            }
            return reading;
        }

        private StatusChips.Reading ReadAilments()
        {
            Player.Impairment impairment = Player.Impairment.Of(_body);
            // The voice chip shows while speaking, while muted with the mic not off, or just after a change.
            bool mic = Net.Voice.VoiceNet.Live && Net.Voice.VoiceNet.SelfMuted && Net.Voice.VoiceNet.MicMode != Net.Voice.VoiceNet.Mic.Off;
            // The voice chip stays for 1.5 s after a capture change.
            bool shows = Net.Voice.VoiceNet.Live && (Net.Voice.VoiceNet.Speaking || mic || UnityEngine.Time.unscaledTime - Net.Voice.VoiceCapture.ChangedAt < 1.5f);
            return new StatusChips.Reading
            {
                Voice = shows ? (byte)Net.Voice.VoiceNet.Effort + 1 : 0,
                Speaking = Net.Voice.VoiceNet.Speaking,
                Muted = Net.Voice.VoiceNet.SelfMuted,
                Legs = impairment != null ? impairment.Legs : 0f,
                Hands = impairment != null ? impairment.Hands : 0f,
                Head = impairment != null ? impairment.Head : 0f,
                Breath = impairment != null ? impairment.Breath : 0f,
                Burning = Player.Burning.IsBurning(_body),
            };
        }

        private VigourBar.Reading ReadVigour(bool busy)
        {
            Player.Stamina stamina = _stamina;
            Player.Wounds wounds = _body.Wounds;
            _cuts.Clear();
            if (wounds != null)
                foreach (Player.Wounds.Wound wound in wounds.All)
                    _cuts.Add(new VigourBar.Cut { Loss = wounds.StaminaLossOf(wound), Bleeding = wound.Bleeding > 0.02f, Dressed = wound.dressed });
            // With no stamina the bar shows full, with the wounds still drawn.
            if (stamina == null) return new VigourBar.Reading { Current = 1f, Cap = 1f, Full = 1f, Cuts = _cuts };
            return new VigourBar.Reading
            {
                Current = stamina.infinite ? stamina.Max : stamina.Current,
                Cap = stamina.Max,
                Full = stamina.Unhurt,
                Winded = stamina.Winded,
                Busy = busy || _body.IsGuarding,
                Bleeding = wounds != null ? wounds.Bleeding : 0f,
                Health = _body.Health != null ? _body.Health.Health : 0f,
                HealthMax = _body.Health != null ? _body.Health.MaxHealth : 0f,
                Cuts = _cuts
            };
        }

        private bool ReadSlots(Player.CharacterInventory inventory)
        {
            bool held = false;
            for (int button = 0; button < 5; button++)
            {
                int place = inventory != null ? inventory.SlotForKey(button) : button;
                Component weapon = inventory != null ? inventory.InSlot(place) : null;
                bool drawn = weapon != null && inventory.IsOut(weapon) && !Sheathed(weapon);
                _slots[button] = new WeaponRow.Slot { Icon = Icon(weapon), Out = drawn, Place = place };
                // Keys 1 to 5 are shown for the mouse and keyboard; the pad shows none.
                _keys[button] = MenuInput.Pad ? 0 : button + 1;
                held |= drawn;
            }
            // A held item that is not a weapon pickup counts as drawn, since Sheathed is false for
            // it.
            return held || inventory != null && inventory.HasWeapon && !Sheathed(inventory.CurrentWeaponHeld);
        }

        /// <summary>True when the item is a weapon pickup whose weapon is sheathed.</summary>
        private static bool Sheathed(Component item)
        {
            // Anything else, including null, counts as not sheathed.
            return item is Player.WeaponPickup { Weapon: { } weapon } && weapon.IsSheathed;
        }

        private PixelPaint Icon(Component item)
        {
            if (item == null) return null;
            // Cached by the item object for as long as the HUD lives, so a sprite changed later is
            // not picked up.
            if (_icons.TryGetValue(item, out PixelPaint cached)) return cached;
            Sprite sprite;
            switch (item)
            {
                case Player.WeaponPickup pickup when pickup.Weapon != null && pickup.Weapon.weaponSprite != null:
                    sprite = pickup.Weapon.weaponSprite.sprite;
                    break;
                case Player.Shield shield:
                    sprite = shield.front != null ? shield.front : shield.Look != null ? shield.Look.sprite : null;
                    break;
                default:
                    sprite = item.GetComponentInChildren<SpriteRenderer>() != null ? item.GetComponentInChildren<SpriteRenderer>().sprite : null;
                    break;
            }
            PixelPaint art = PixelUI.Pixels(sprite);
            _icons[item] = art;
            return art;
        }

        private static string UseItemKey()
        {
            if (MenuInput.Pad)
            {
                // An unbound pad button shows no key.
                if (Core.Controls.PadKey(Core.Control.UseItem).Button == Core.PadButton.None) return null;
                return Core.Controls.Cap(Core.Control.UseItem);
            }
            KeyCode key = Core.Controls.Key(Core.Control.UseItem);
            return key != KeyCode.None ? JournalGame.KeyName(key) : null;
        }

        private PixelPaint ItemIcon(Player.CharacterInventory inventory, out int count, out int id)
        {
            Player.ItemData item = inventory != null ? inventory.SelectedItem : null;
            count = item != null ? (int)inventory.ShownAt(inventory.SelectedIndex - 2) : 0;
            id = item != null ? item.GetHashCode() : 0;
            if (item == null) return null;
            if (_icons.TryGetValue(item, out PixelPaint cached)) return cached;
            PixelPaint art = PixelUI.Pixels(item.ItemSprite);
            _icons[item] = art;
            return art;
        }

        /// <summary>Shows a paint at a position, with the opacity on the picture rather than in its pixels so
        /// all the fades share one paint. A part whose paint has come out the same for a while is only asked
        /// for it every few frames.</summary>
        private static void Show(Part part, float shown, Func<PixelPaint> paint, int x, int y)
        {
            if (part?.Image == null) return;
            // Same is reset on hiding, so a part that comes back is asked for its paint every
            // frame until it settles again.
            if (shown <= 0.01f)
            {
                part.Image.enabled = false;
                part.Same = 0;
                return;
            }
            // A part whose paint came out the same for 12 frames in a row is asked for it only
            // every 4th frame; the frames between only place it and set its alpha from the last W
            // and H. A change in a settled paint therefore shows up to 4 frames late. If PaintedAt
            // is 100, frames 101 to 103 skip and frame 104 asks again.
            if (part.Same >= SettledAfter && part.Image.enabled && UnityEngine.Time.frameCount - part.PaintedAt < SettledEvery)
            {
                PixelUI.Place(part.Image.rectTransform, x, y, part.W, part.H);
                part.Image.color = new Color(1f, 1f, 1f, shown);
                return;
            }
            PixelPaint pixels = paint();
            Send(part, pixels);
            PixelUI.Place(part.Image.rectTransform, x, y, pixels.W, pixels.H);
            part.Image.color = new Color(1f, 1f, 1f, shown);
            part.Image.enabled = true;
        }

        private static void Show(Part part, PixelPaint pixels, bool changed, int x, int y)
        {
            if (part?.Image == null) return;
            // Sent again when the map says its picture changed, when it was off, or when the size
            // differs.
            if (changed || !part.Image.enabled || part.Texture == null || part.Texture.width != pixels.W || part.Texture.height != pixels.H) Send(part, pixels);
            PixelUI.Place(part.Image.rectTransform, x, y, pixels.W, pixels.H);
            // Opaque here; Minimap lowers it afterward while closing.
            part.Image.color = Color.white;
            part.Image.enabled = true;
        }

        private static void Send(Part part, PixelPaint pixels)
        {
            using (SendMarker.Auto()) Sending(part, pixels);
        }

        private static void Sending(Part part, PixelPaint pixels)
        {
            part.PaintedAt = UnityEngine.Time.frameCount;
            part.W = pixels.W;
            part.H = pixels.H;
            // The texture and its turned-over buffer are only remade when the size changes. The
            // old texture is destroyed so it is not left behind, and Sent 0 marks nothing as sent
            // to the new one.
            if (part.Texture == null || part.Texture.width != pixels.W || part.Texture.height != pixels.H)
            {
                if (part.Texture != null) Destroy(part.Texture);
                part.Texture = new Texture2D(pixels.W, pixels.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                part.Flipped = new UnityEngine.Color32[pixels.Px.Length];
                part.Image.texture = part.Texture;
                part.Sent = 0;
            }
            ulong hash = PixelPaint.HashOf(pixels.Px);
            // Counts the uploads in a row whose hash matched the last one sent. Show reads this
            // count against SettledAfter.
            part.Same = hash == part.Sent ? part.Same + 1 : 0;
            // Uploads when the pixels changed, and also when the image was off, so a part coming
            // back is sent its paint afresh.
            if (hash != part.Sent || !part.Image.enabled)
            {
                part.Sent = hash;
                // The texture's rows run bottom up, the paint's top down: copied in turned over.
                using (UploadMarker.Auto())
                {
                    // Paint row y goes to texture row H-1-y: with H 3, row 0 lands in row 2. Px
                    // must hold W×H entries, the size Flipped was made with.
                    for (int y = 0; y < pixels.H; y++) System.Array.Copy(pixels.Px, y * pixels.W, part.Flipped, (pixels.H - 1 - y) * pixels.W, pixels.W);
                    part.Texture.SetPixelData(part.Flipped, 0);
                    part.Texture.Apply(false);
                }
            }
        }

        private sealed class Part
        {
            public UnityEngine.UI.RawImage Image;
            public Texture2D Texture;
            /// <summary>The width of the paint last sent.</summary>
            public int W;
            /// <summary>The paint's rows turned over for the upload, kept with the texture.</summary>
            public UnityEngine.Color32[] Flipped;
            /// <summary>Hash of the last paint sent, the frames in a row it came out the same, and the frame
            /// it was last painted.</summary>
            public ulong Sent;
            public int Same;
            public int PaintedAt;
            /// <summary>The height of the paint last sent.</summary>
            public int H;
        }

        private sealed class Pointer
        {
            public Part Part;
            public QuestPointer Art = new QuestPointer();
        }

        /// <summary>How many frames a part's paint must come out the same before it is no longer asked for
        /// every frame.</summary>
        private const int SettledAfter = 12;
        /// <summary>How many frames a settled part goes before its paint is asked for again.</summary>
        private const int SettledEvery = 4;
        private sealed class Talker
        {
            public Part Part;
            public float Head;
            public VoiceMark Art = new VoiceMark();
        }
    }
}
