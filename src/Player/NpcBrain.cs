/*
 * Steers an NPC body when its target carries a bow, crossbow or firearm, and holds the field state
 * for much else the brain does. AgainstArcher is the entry point: it checks whether the target's
 * weapon is a live ranged threat, then picks one of five answers. She can advance behind a big
 * shield, ignore arrows her armour stops, rush the archer, shelter in the lee of a shield bearer,
 * or take cover through UseCover and TakeCover. Flank and Weave then bend whatever MoveInput was
 * set, and DodgeArrow times one sidestep per seen draw. The shelter and cover flags persist
 * between frames, but AgainstArcher drops them if a frame passes without it being called.
 */
using MyBox;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A body's NPC brain: the decisions it fights, runs and goes about its day by.
    /// </summary>
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        /// <summary>
        /// The cached answer of ArrowProof, refreshed at most once every two seconds.
        /// </summary>
        private bool _arrowProof;
        /// <summary>
        /// Set once the dodge owed for the current draw is spent, whether or not the odds let her
        /// step. It is cleared only when DodgeArrow sees a new draw time.
        /// </summary>
        private bool _arrowDodged;

        /// <summary>For how long the bow has been held on her.</summary>
        private float _drawHeld;

        private const float PickOutWithin = 13f;

        private float _nextMarkLook;

        private const float MarkReach = 28f;

        private Character _shotAt;
        private Vector2 _shotFrom;
        private Vector2 _shotLead;
        private Vector2 _shotVelocity;
        private float _shotLoosed;

        /// <summary>Who she is holding away from, if anyone - left when that
        /// one is no longer the nearest mark.</summary>
        private Character _biasFor;

        /// <summary>Where the hold lets her stand. Remembered while she is
        /// still within reach of it, because the nearest foot of navmesh
        /// shifts with every one of her steps and would drag her the last
        /// half-metre they keep her apart by.</summary>
        private Vector2 _firingSpot;

        /// <summary>For how long she holds it - a while after the feet back up,
        /// so lingering at the boundary is not how she leaves.</summary>
        private float _firingUntil;

        private bool _hasFiringSpot;

        /// <summary>When she noticed she was nothing like the distance she was
        /// holding at - what gives her a short while to find that, and the rate
        /// of it once found.</summary>
        private float _giveSince;

        /// <summary>The distance she was at when she noticed.</summary>
        private float _giveFrom;

        private float _standUntil;

        /// <summary>The sidearm's stand-off: the weapon's reach with this much
        /// more behind it.</summary>
        private const float SidearmAt = 3.5f;

        private float _nextArmsLook;

        private bool _arming;

        private WeaponPickup _upgrade;

        private WeaponPickup _thrownAtIt;

        private WeaponPickup _hadBefore;

        private float _shaken;

        /// <summary>
        /// For this long after a weapon is thrown, and until this close to it.
        /// </summary>
        private const float ThrownFor = 10f;

        private const float ThrownReach = 2.5f;

        /// <summary>
        /// A weapon she is carrying, as the pickup it came from.
        /// </summary>
        private WeaponPickup _held;

        private WeaponPickup _lost;

        private float _nextShorterLook;

        private float _onTopFor;

        private float _keepShortUntil;

        private float _shortDrawnAt;

        private const float MostShort = 6f;

        private float _nextKnifeLook;
        private WeaponPickup _thrownJudged;
        private bool _thrownTake;

        /// <summary>How far from her way she will turn aside for one.</summary>
        private const float FetchDetour = 1.6f;

        /// <summary>Metres by which a blade has to beat her current one.</summary>
        private const float FetchSpare = 2.5f;

        private const float TakeFrom = 1.4f;

        /// <summary>
        /// How long a way she could not walk is left out of her choosing.
        /// </summary>
        private const float NoWayFor = 6f;

        private const float WayFor = 2f;

        /// <summary>
        /// Arm's reach, plus a little.
        /// </summary>
        private const float ArmsReach = 0.6f;

        /// <summary>
        /// The blades she could not get to, and until when.
        /// </summary>
        private System.Collections.Generic.List<(WeaponPickup Pickup, float Until)> _noWay;

        private Core.NavGrid.Job _wayJob;
        private WeaponPickup _wayFor;
        private WeaponPickup _wayOk;
        private float _wayOkUntil;

        private float _nextRoutLook;

        private float _lastReputationFade;

        /// <summary>
        /// Static, so one buffer serves every brain.
        /// </summary>
        private static readonly System.Collections.Generic.List<Character> FadeBuffer = new();

        private const float SeesViolence = 14f;

        private const float SeesBody = 7f;

        private float _nextBodyLook;

        /// <summary>
        /// Static and shared by every brain, like the other static lists here.
        /// </summary>
        private static readonly System.Collections.Generic.List<Character> Bodies = new();

        private CareStep _care;
        private Character _careFor;
        private Transform _careBody;
        private Vector2 _dragTo;
        private float _careTimer;
        private float _nextCareLook;

        private Vector2 _withdrawTo;

        private Wounds.Wound _holding;

        private float _nextCall;

        private Character _grudge;

        private float _grudgeUntil;

        /// <summary>
        /// How many places she is still going to look before giving the
        /// hiding up and turning for home.
        /// </summary>
        private int _searchLeft;

        /// <summary>
        /// Five fixed offsets, held in one static list for every brain.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector2> Hideouts = new()
        {
            new(-6f, 0.5f), new(-4f, 3f), new(6f, 3f),
            new(-3f, -3.5f), new(3f, -3.5f),
        };
        private float _edgyUntil;


        /// <summary>How many faced blows in a row met nothing.</summary>
        private int _blockedStreak;

        private float _riposteUntil;

        private float _noFlinchUntil;

        private float _nextChargeRoll;
        private float _meetChargeUntil;
        private float _chargeReact;

        [Header("Chivalry")]
        [Tooltip("How surely it gives quarter: 0 it finishes a man who is down, 1 it lets him rise - until he has had his chances, or shown it murder.")]
        [Range(0f, 1f)] public float chivalry = 0.55f;

        private const float IntentOnKill = 0.8f;
        private const float IntentPerSpare = 0.3f;

        private const float QuarterAbove = 0.2f;
        private float _intent;
        private float _intentAt;
        private bool _sawDown;
        private bool _quarter;

        /// <summary>The closest she will let it come - hitbox to hitbox.</summary>
        private const float SpareRoom = 1.2f;

        private float _outpacedFor;
        private bool _outpaced;

        private float _answers;
        private bool _offAfterAnswer;
        private float _reloadDoneAt;
        private bool _wasReloading;
        private Vector2 _spanCover;
        private bool _hasSpanCover;
        private float _nextSpanLook;
        private float _nextDecide;
        private NpcCareChoice _careChoice;

        private Character _helpFriend;
        private Transform _helpBody;
        private Character _calledBy;
        private float _calledUntil;
        private float _nextPatchUp;

        private float _nextRegroupLook;
        private Character _regroupTo;

        private const float DoorSight = 7f;
        private const float DoorLook = 1.2f;

        /// <summary>
        /// Static and shared by every brain.
        /// </summary>
        private static readonly System.Collections.Generic.List<Core.Doorways.Way> DoorsNear = new();

        private float _nextDoorLook;

        private Core.Doorways.Way _doorToLock;

        private float _doorSince;
        private bool _doorQuiet;

        private const float DoorSeenTo = 300f;

        private DrillOrders _drill;

        private bool _drillWinding;

        private bool _drillFeinted;

        private float _drillWait;

        private float _drillLeft;

        private int _drillLane;

        private ProceduralWeapon _watchedSwing;
        private bool _sawRecovering;

        private float _parryHabit;

        /// <summary>Whether a match is running.</summary>
        private bool _dueling;

        private float _nextDuelLook;
        private ProceduralWeapon _rolledWeapon;

        private float _bracedUntil;

        private float _stepOutUntil;

        private float _expectWhiff;
        private float _nextBreathGuard;

        private const float breathClear = 0.6f;
        private float _delayLeft;

        private float _nextProbe;
        private float _probeUntil;
        private bool _baiting;

        private float _nextMovesetLook;
        private bool _gapIn;

        private bool _arriving;
        private float _arriveLookAt;

        private float _ringRadius;
        private float _nextSlotLook;

        private float _nextGuardShift;
        private bool _afterPress;
        private bool _stringNext;
        private bool _readTheirGuard;

        private bool _relaned;

        private bool _leaveRolled;
        private bool _missRolled;
        private bool _readsMiss;
        private int _friendHolds;

        private float _windupStartedAt;
        private bool _drawNoted;

        private bool _feintPlanned;
        private float _feintPoint;

        private float _slot;
        private float _slotWant;
        private bool _slotSet;
        private float _nextSlot;

        private Character _slotFor;

        /// <summary>
        /// The direction to aim at while nothing is in front of her - set the
        /// moment one is, to the way she was walking, and left alone after, so a man
        /// backing off keeps the mark <i>with</i> him rather than swinging round to
        /// walk backwards at it.
        /// </summary>
        private Vector2 _aimWay;
        private bool _aimSet;
        private Vector2 _dreadFrom;
        private float _nextFleeLook;
        private float _seekUntil;
        private float _seekMovedAt;
        private Vector2 _seekFrom;

        private const float SeekStall = 1.2f;
        private Vector2? _tendAt;

        private const float ScopeReach = 3.8f;

        private const float ScopeRange = 45f;

        private const float GunReloadRoom = 6f;

        private GunStep _gunStep;
        private bool _gunHasCover;

        private Vector2 _gunCover;
        private Vector2 _gunPeek;
        private Vector2 _oldCover;
        private float _gunStepAt;

        private float _gunUntil;

        private float _nextGunLook;

        private float _nextCoverCheck;

        private int _gunPeeks;

        private bool _suppressing;
        private float _nextSuppress;
        private bool _bursting;
        private float _burstUntil;
        private float _nextBurst;
        private float _nextTap;

        /// <summary>What is left of the tap she is in.</summary>
        private int _tapsLeft;

        private Vector2 _wobble;
        private Vector2 _lastSawAt;
        private float _underFireUntil;
        private float _strafeUntil;

        private bool _planted;

        private float _nextInitiative;

        /// <summary>
        /// Not serialized, so Unity neither saves nor restores it, and it starts out null.
        /// </summary>
        [System.NonSerialized] public Vector2? MarchOn;

        [System.NonSerialized] public Vector2? MarchGoal;

        [System.NonSerialized] public bool Reckless;

        private float _nextPrey;

        private float _nextStuckLook;

        private float _sideUntil;

        private float _side;
        private Vector2 _stuckFrom;

        private const float BandCalls = 9f;

        private const float GateNear = 2.2f;

        private const float GateSeek = 30f;

        private const float GateDetour = 1.5f;

        private const float ReachUp = 1f;
        private Environment.SwingingGate _batter;
        private float _nextGateLook;
        private float _nextBatterBlow;

        private Character _getsAtOf;

        private const float HuntReach = 60f;

        private static readonly System.Collections.Generic.List<(float d, Character c)> PreyNear = new();

        /// <summary>
        /// A single static list seen by every brain; null until something assigns it.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<Character> MarchPrey;

        private const int MostLooked = 3;

        private const int MostAtGate = 8;

        private bool _crowded;

        private const float SpeakRange = 7f;

        /// <summary>How near she must be to have her hand on the man.</summary>
        private const float TakeReach = 1.8f;

        private Character _suspect;
        private Law.Confrontation _case;
        private Environment.PrivateArea _caseArea;

        private string _castleCase;

        private Core.NavMark _caseYard;

        private Vector2 _wayOut;
        private bool _hasWayOut;

        private Vector2 _escortFrom;
        private float _escortRadius;
        private Vector2 _suspectAt;
        private float _suspectSeenAt;

        private float _lastDistance;
        private float _caseStruck;
        private float _nextCaseLook;
        private float _nextLawLook;

        private float _nextSteelWord;
        private bool _drewForCase;
        private Character _lastCase;
        private float _caseAgainAt;

        private string _sayNext;
        private float _sayNextAt;

        public const float GuestFor = 300f;

        private const float HueReach = 40f;

        private static Character _weighedOn;
        private static Character _weighedBy;
        private static Law.BlowFacts _weighedFacts;
        private static int _weighedFrame;

        private HomePost _post;
        private float _nextPostLook;
        private float _nextLeashLook;

        private const float CastleChaseMargin = 8f;

        private Vector2? _sentTo;
        private bool _goingBack;
        private Vector2 _backTo;
        private Character _backFrom;

        private float _letBeUntil;
        private float _nextLookBack;
        private float _lookBackUntil;
        private float _nextLifeLook;
        private float _nextFireLook;
        private float _nextFetchStep;

        private Character _shunned;
        private float _shunnedUntil;

        private Character _challenged;
        private float _challengedUntil;

        private NpcBrain _fetching;
        private Vector2 _fetchTo;
        private float _fetchUntil;

        /// <summary>
        /// Static, so its entries are shared across every brain.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> HourCalled = new();

        /// <summary>
        /// Keyed by whole-number grid cells and shared by every brain.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Vector2Int, float> FireSpoken = new();
        private string _lifeKey;
        private bool _lifeKeyMade;
        private Character _armedSeen;
        private float _armedSeenUntil;
        internal const float LineFrom = 0.3f;
        private const float HoldWeight = 1.2f;
        private const float RangeWeight = 1f;
        private const float ExposureWeight = 0.8f;
        private const float CrowdWeight = 2f;
        private const float DuelWeight = 3f;
        private float _lineWeight;
        private float _nextLineLook;
        private float _nextPlaceLook;
        private float _nextLineTarget;
        private float _lineTargetSince;
        private const float TargetLeast = 3f;
        private const float PlaceEvery = 0.5f;
        private const float FaceReach = 8f;
        private Vector2 _place;
        private bool _placeIsDuel;
        private bool _atPlace;
        private float _intentSince;
        private float _intentUntil;
        private float _restUntil;
        private float _nextIntentLook;
        private const float PressStep = 0.9f;
        private const float GiveStep = 1.2f;
        private const float IntentMargin = 0.25f;
        private const float IntentLeast = 2f;
        private static readonly System.Collections.Generic.List<Vector2> Spots = new();
        /// <summary>
        /// Static and null until assigned; one delegate serves every brain.
        /// </summary>
        public static System.Func<NpcBrain, NpcMindPlan> PlanFor;
        public static int PlansMade;
        private NpcMindPlan _mindPlan;
        private float _nextPlanLook;
        private WeaponPickup _loose;
        private float _doingSince;
        private Character _whomHostile;
        private Character _whomAttacker;
        private MeleeWeapon _guardTheirs;
        private bool _guardArmed;
        private Character _bodyFound;
        private NpcMindOwn _own;
        /// <summary>
        /// Six trait names, in a fixed order.
        /// </summary>
        private static readonly string[] Traits = { "nerve", "aggression", "discipline", "awareness", "loyalty", "skill" };
        /// <summary>
        /// Static, so one name-to-field map, built through reflection, is shared by all brains.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo> _tuned;
        private static string[] _settingNames;
        private WeaponPickup _missile;
        private float _nextMissile;
        /// <summary>
        /// Headings in degrees, running from straight ahead outward and alternating sides at each
        /// width.
        /// </summary>
        private static readonly float[] SafeTurns = { 0f, 30f, -30f, 60f, -60f, 90f, -90f };
        private float _pinnedUntil;
        private const float PinnedFor = 1.5f;
        private Vector2 _feetFrom;
        private float _feetLook;
        private const float FeetWindow = 0.8f;
        private const float FeetMoved = 0.15f;
        private Character _bearingDown;
        private float _nextWayLook;
        private static readonly System.Collections.Generic.List<Core.Doorways.Way> DoorsAhead = new();
        private float _runningDownUntil;
        private Character _chasing;
        private Character _letGo;
        private float _chaseFrom;
        private float _letGoUntil;
        private float _pressUntil;
        private bool _awaitingSwing;
        private const float RideOnLeast = 1.1f;
        private const float RideOnMost = 2.2f;
        private const float PassBy = 0.6f;
        private const float GallopFrom = 7f;
        private const float CouchFrom = 9f;
        private const float RingNear = 6f;
        private const float RingFar = 12f;
        private const float HoldGreen = 0.5f;
        private const float HoldPractised = 1.1f;
        private bool _ridingOn;
        private float _rideOnUntil;
        private float _mountedHold;
        private float _nextPackCount;
        private bool _rushing;
        private float _nextRushRoll;
        private float _wadingIn;
        private float _nextWadeLook;
        private float _nextQuickLook;
        private const float WadeReach = 4.5f;
        private bool _cutter;
        private Vector2 _cutTo;
        private float _nextCutLook;
        private const float CutStep = 0.25f;
        private const float CutHorizon = 4f;
        private Character _hookSeenOn;
        private float _hookSeenAt;
        private float _hookGoAt;
        private float _hookOpenUntil;
        private bool _hookGoing;
        private Shield _pavise;
        private float _nextPaviseLook;
        private const float PaviseArc = 55f;
        private const float PaviseReach = 7f;
        private const float PaviseRange = 22f;
        private const float PaviseFetch = 25f;
        private float _nextHeard;
        private bool _lostDead;
        private bool _lostFighting;
        private Character _sought;
        private Vector2 _lostHeading;
        private float _nextSteelLook;

        [Tooltip("Up to no good - a thief, a prowler: goes into other people's private areas as if they were its own.")]
        public bool meansHarm;

        private const float KeysEvery = 2f;
        private Vector2? _peekAt;
        private ProceduralWeapon _theirWeapon;
        private Character _theirWeaponOf;
        private float _nextTheirLook;
        private float _nextKeepLook;
        private bool _keepsOut;
        private bool _rushingIn;
        private float _nextRushLook;
        private float _nextOpeningLook;
        private float _rushStand;
        private bool _rushWilling;
        private Character _readingThem;
        private bool _theyWereSwinging;
        private Answer _answer;
        private float _answerUntil;
        private Falter _falter;
        private float _falterUntil;
        private float _nextFalterRoll;
        private Vector2 _falterLook;
        private int _hitsSinceAnswer;
        private bool _parryThis;
        private bool _parryFumbled;
        private Defence _plan;
        private float _defendAt;
        private float _planRelease;
        private int? _guessAs;
        private int _readAs;
        private float _readAt;
        private bool _aimHead;
        private float _nextGlance;
        private float _glanceUntil;
        private Vector2 _glance;
        private float _nextRefusal;
        private const float HearsWithin = 600f;

        private static readonly System.Collections.Generic.List<Character> PruneBuffer = new();

        private string _grudgeAccount;
        private float _grudgeLeft;
        private float _grudgeLeftAt;

        private float _nextShove;

        private Chat _chat;
        private float _nextChatLook;
        private float _nextGreetLook;
        private float _greetedUntil;
        private float _greetFaceUntil;
        private bool _greetNear;
        private Character _waveBackTo;

        private PlayerMovement _greetedPlayer;
        private BodyLanguage _body;
        private float _nextNodLook;
        private float _noddedUntil;
        private NpcBrain _noddedTo;

        private SpotUser _spotUser;

        private NpcSchedule _schedule;
        private bool _scheduleLooked;
        private Spot _spotGoing;
        private Spot _lastSpot;
        private float _spotLeaveAt;
        private float _lastSpotUntil;
        private bool _spotHeld;
        private float _nextStep;
        private float _steppingUntil;

        /// <summary>Which side the pass goes past the man on - chosen once, so
        /// it never flips frame to frame.</summary>
        private Vector2 _stepDir;
        private float _runDownUntil;
        private float _nextRunnerLook;

        [Header("Torch")]
        [Tooltip("Taken out at night. Empty and it never carries one.")]
        public WeaponPickup nightTorch;
        [System.NonSerialized] public bool torchOutdoorsOnly;
        private bool _torchRolled;
        private bool _carriesTorch;
        float _aggression = 0.5f;

        private WeaponPickup _torch;
        private float _nextTorchLook;

        private float _lightTorchAt;
        private bool _torchBusy;

        [Tooltip("Use the courage below for every one of these instead of rolling it.")]
        public bool setCourage;

        private float _discipline = 0.5f;
        private float _awareness = 0.5f;
        private float _loyalty = 0.5f;

        private float _furyUntil;
        private Visor _visor;
        private float _nextVisorLook;
        private float _calmSince;
        private bool _visorWanted;

        private const float StoneReach = 6.5f;

        private const float PileReach = 18f;

        private const float Below = 1f;

        private static readonly Vector2 StoneEvery = new(0.7f, 0.9f);
        private Heavy _stoneLoad;
        private float _nextStone;
        private Environment.CastleWall _wallPost;
        private Vector2 _wallPostFor;

        private const int MotionSamples = 8;
        private int _seenHead;
        private int _seenCount;
        private float _nextMotionSample;

        private Character _watching;
        private ProceduralWeapon _watchedTheirs;
        private bool _theyWinding;
        private bool _theySwinging;
        private bool _theyRolling;
        private bool _theyGuarding;
        private bool _theyDrawing;

        private float _lastWindupLook;
        private float _lastWindupValue;
        private float _theirWindupRate;
        private float _theirSwingReact;
        private float _theirWindupReact;
        private float _theirRollReact;
        private float _theirGuardReact;
        private float _theirDrawReact;
        private float _theirLooseReact;
        private int _parriedStreak;
        private int _guardedStreak;
        private float _blowReact;
        private float _theirStanceReact;
        private float _nextArmorLook;

        private float _theirSpent;
        private float _lastSpentValue;
        private float _rollHabit;
        private float _swingHabit;

        [Header("Tuning")]
        [Tooltip("The fine settings for how it fights, runs and goes about its day - shared by its whole kind. Empty uses its faction's preset in Resources/NpcTuning, or the Default one there.")]
        public NpcTuning tuning;

        [Header("Patrol")]
        [Tooltip("Walked in order, looping. Leave empty and it wanders near where it was placed instead.")]
        public Transform[] patrolPoints;

        [Header("Weapon")]
        [Tooltip("Where a held weapon hangs. Found by name if left empty. What it carries is its inventory's business - weapons and shields put under the holder in the prefab or scene.")]
        public Transform weaponHolder;

        [Tooltip("Use the skill below for every one of these instead of rolling it - a unit type of its own.")]
        public bool setSkill;

        [Tooltip("No human in it at all: a master's skill, and nothing slow or unsure - no reaction time, no misjudged timing, no misread side, never fooled by a feint, every blow met on time, every opening taken, dead-on aim, no fear. Its body is still a man's: the same weapons, breath and wounds.")]
        public bool perfect;

        [System.NonSerialized] public bool fearless;

        [System.NonSerialized] public bool mute;

        /// <summary>
        /// The second coordinate Weave samples Perlin noise at. A different seed gives a different
        /// wobble over the same times.
        /// </summary>
        private float _weaveSeed;

        [Header("Debug")]
        [Tooltip("Draws the route in the scene view: green is a solved navmesh path, red means it found none and is walking straight at the goal.")]
        public bool debugDraw;
        private NpcSenses _senses;
        private Crawl _crawl;
        private ProceduralHands _hands;
        private CharacterInventory _inventory;
        private Vector2 _home;
        private Vector2 _target;
        private Vector2? _errand;
        private Vector2[] _spots;
        private Vector2 _idleFacing;
        private Vector2 _fleeTo;
        private float _timer;
        private int _waypoint;
        private float _armedCheck;
        private float _windup;
        /// <summary>
        /// Pushed dodgeCooldown past now whenever DodgeArrow's roll succeeds.
        /// </summary>
        private float _nextDodge;
        private float _nextPanic;
        private float _nextRetarget;
        private bool _willThrow;
        private int _extraArrows;
        private float _nextNock;
        private bool _committed;
        private int _comboLeft;
        private float _punishUntil;
        private float _nextPunishRoll;
        private float _wounds;
        private float _lastHealth;
        /// <summary>
        /// Kept 0.25 s ahead by the big-shield branch for as long as the archer has a shot ready or
        /// nocked.
        /// </summary>
        private float _guardUntil;
        private float _nextBlockRoll;
        private Character _watched;
        private ProceduralWeapon _watchedWeapon;
        private float _nextWatchLook;
        private ProceduralWeapon _weapon;
        private WeaponPickup _wanted;
        private bool _paused;

        public UnityEngine.Events.UnityEvent StateChanged;

        private State _current;

        private Character _ordered;

        private bool _gettingBreath;

        /// <summary>Who she is sheltering behind - see
        /// <see cref="NpcTactics.ShieldFor"/>.</summary>
        private NpcBrain _behind;
        /// <summary>
        /// Running for _coverSpot but not yet there. This and _inCover are never both set by
        /// UseCover.
        /// </summary>
        private bool _toCover;
        private bool _inCover;
        /// <summary>
        /// The cover point, whether she is running to it or already settled in it.
        /// </summary>
        private Vector2 _coverSpot;
        private float _coverSince;
        /// <summary>
        /// When a settled stay in cover ends, whatever the bow is doing.
        /// </summary>
        private float _coverUntil;
        /// <summary>
        /// Before this time UseCover will not look for cover again, after she has just left some.
        /// </summary>
        private float _noCoverUntil;
        private float _nextCoverLook;
        /// <summary>
        /// A multiplier on flankAngle, used only for its sign after the sight test. Zero means no
        /// side yet, and Flank reads a zero as 1 when it rotates the test points.
        /// </summary>
        private float _flank;
        private float _nextFlankLook;
        /// <summary>
        /// The frame AgainstArcher last ran. A gap of more than one frame means the shelter and
        /// cover state is stale.
        /// </summary>
        private int _tacticsFrame;

        private float _lookingUntil;

        private float _nextSuspect;
        private const float FarAway = 10f;

        private static int _viewFrame;
        private static Rect _view;
        private float _nextMind;
        private float _mindOwed;

        /// <summary>Who she is under the spear of.</summary>
        public NpcBrain ShelteringBehind => _behind;

        /// <summary>How many other bodies are keeping this one behind them.</summary>
        public int Sheltering
        {
            // Scans every Character on each read, so the cost grows with the number of bodies.
            get
            {
                var count = 0;
                for (var i = 0; i < Character.All.Count; i++)
                {
                    // Skips non-brains and herself, so she is never counted as sheltering behind
                    // herself.
                    if (Character.All[i] is not NpcBrain brain || ReferenceEquals(brain, this)) continue;
                    // Dead bodies whose _behind still points here are not counted.
                    if (ReferenceEquals(brain._behind, this) && brain.IsAlive) count++;
                }
                return count;
            }
        }

        /// <summary>Its place among its bearer's other bearers, in
        /// <see cref="GetHashCode"/> order.</summary>
        private int SlotBehind(NpcBrain bearer)
        {
            // Counts the living bodies behind the same bearer whose hash code is lower than hers.
            // With three behind one bearer hashing 5, 9 and 12, the one hashing 9 gets slot 1.
            // Equal hashes would share a slot.
            var slot = 0;
            for (var i = 0; i < Character.All.Count; i++)
            {
                if (Character.All[i] is not NpcBrain brain || ReferenceEquals(brain, this)) continue;
                if (ReferenceEquals(brain._behind, bearer) && brain.IsAlive
                    && brain.GetHashCode() < GetHashCode()) slot++;
            }
            return slot;
        }

        private bool AgainstArcher(float distance)
        {
            // If the previous frame had no call, the old shelter and cover flags are cleared
            // before anything reads them.
            if (_tacticsFrame < Time.frameCount - 1) { _behind = null; _toCover = _inCover = false; }

            _tacticsFrame = Time.frameCount;

            // Every branch below keys off this weapon, so a target without a shooting weapon ends
            // the method at the first check.
            var weapon = WeaponOf(Target);
            // A ranged weapon counts as no threat inside closeIn, or while a crossbow or firearm
            // is reloading. Shelter and cover are released and she is left to other handling.
            if (!Shoots(weapon) || distance < closeIn
                || (weapon as CrossbowWeapon) is { IsReloading: true } || (weapon as Firearms.Firearm) is { IsReloading: true })
            {
                _behind = null;
                _toCover = _inCover = false;
                return false;
            }

            // The two positions used throughout, flattened to 2D.
            var here = (Vector2)transform.position;
            var archer = (Vector2)Target.transform.position;
            // Whether a shot could come now, with a loaded shot or a nocked arrow. It sets pace,
            // guarding and sprinting in every branch below.
            var threat = ShotReady(weapon) || Nocked(weapon);

            // A big shield outranks every other answer, so a shield carrier never shelters behind
            // another or looks for cover.
            if (Shield.Big(this))
            {
                _behind = null;
                // Re-armed each call while the threat lasts, so the guard ends a quarter-second
                // after the shot is gone.
                if (threat) _guardUntil = Time.time + 0.25f;
                // Asks for a place in a shield wall against this target, with the line's size
                // returned in line.
                var spot = NpcTactics.WallSpot(this, Target, wallWithin, wallSpacing, out var line);
                // Only a wall of more than one joins up; a lone shield goes straight at the
                // archer.
                if (line > 1)
                {
                    var away = Vector2.Distance(here, spot);
                    // Pace falls as she nears the spot. At 0.4 m away, 0.4 × 1.5 gives 0.6 of
                    // chaseSpeed, and from 0.8 m the clamp caps it at 1.2. Under threat it is
                    // further scaled by ShieldPace.
                    MoveAlong(spot, chaseSpeed * (threat ? ShieldPace : 1f) * Mathf.Clamp(away * 1.5f, 0.3f, 1.2f));
                }
                else
                {
                    // Walks at the archer under the shield, slowed by ShieldPace while a shot is
                    // ready.
                    MoveAlong(archer, chaseSpeed * (threat ? ShieldPace : 1f));
                    if (!threat)
                    {
                        // Sprints only between shots, and only when the target is pulling away or
                        // the run is judged worth it.
                        if (TargetGettingAway || WorthRunning(distance))
                        {
                            // No stamina component, or infinite stamina, always allows the sprint.
                            // Otherwise she needs 36 above Reserve.
                            if (Stamina == null || Stamina.infinite || Stamina.Current > Reserve + 36f)
                                IsSprinting = true;
                        }
                    }
                }
                return true;
            }

            // Armour that lets through no more than arrowProofBelow of an arrow wound lets her
            // ignore the bow.
            if (ArrowProof)
            {
                _behind = null;
                _toCover = _inCover = false;
                // Sprint is set every call, so it turns off by itself once she is within 3 m, a
                // shot is ready, or stamina runs low.
                IsSprinting = distance > 3f && !threat && (Stamina == null || Stamina.infinite || Stamina.Current > Reserve + 36f);
                // Returns false although IsSprinting was set, because her movement is not steered
                // here.
                return false;
            }

            // Going straight for the archer clears shelter and cover, the same as armour does.
            if (RushingArcher())
            {
                _behind = null;
                _toCover = _inCover = false;
                IsSprinting = distance > 3f;
                return false;
            }

            // Looks for a shield bearer to shelter behind against this target.
            var keeper = NpcTactics.ShieldFor(this, Target, shieldCover);
            // A bearer within closeIn plus 0.4 m of the archer is passed over, since the bow there
            // is no longer treated as a threat.
            if (keeper != null && Vector2.Distance((Vector2)keeper.transform.position, archer) > closeIn + 0.4f)
            {
                _behind = keeper;
                _toCover = _inCover = false;
                // Each body sheltering behind the same bearer gets its own lee slot from
                // SlotBehind, so they line up instead of piling onto one point.
                var spot = NpcTactics.Lee(keeper, archer, SlotBehind(keeper));
                var away = Vector2.Distance(here, spot);
                // Speed is proportional to the gap: at 0.3 m, 0.3 × 2 gives 0.6 of chaseSpeed, and
                // from 0.5 m on it runs at full chaseSpeed. Anything nearer than 0.125 m stays at
                // the 0.25 floor.
                MoveAlong(spot, chaseSpeed * Mathf.Clamp(away * 2f, 0.25f, 1f));
                // Sprints to the lee only when more than 2 m short of it with a shot ready.
                IsSprinting = away > 2f && threat;
                return true;
            }

            // No bearer found, so any earlier one is let go before cover is tried.
            _behind = null;
            // The last resort; its return becomes this method's return.
            return UseCover(weapon, here, archer, distance, threat);
        }

        /// <summary>
        /// How she is rigged against an arrow - read every couple of seconds.
        /// </summary>
        private bool ArrowProof
        {
            // Reading this property can run the armour query, so it is not a pure getter.
            get
            {
                var now = Time.time;
                // At most one armour check every two seconds. In between, a piece put on or taken
                // off is not noticed.
                if (now >= _arrowProofAt)
                {
                    _arrowProofAt = now + 2f;
                    // True when the armour's share of an arrow wound is at or below
                    // arrowProofBelow.
                    _arrowProof = ArmorPiece.Through(this, WoundKind.Arrow) <= arrowProofBelow;
                }
                return _arrowProof;
            }
        }

        /// <summary>
        /// Getting out from under it. Returns whether it has the body for this look.
        /// </summary>
        private bool UseCover(ProceduralWeapon bow, Vector2 here, Vector2 archer, float distance, bool threat)
        {
            // The three phases are checked in order: settled in cover, then running to it, then
            // deciding whether to look.
            var now = Time.time;

            // Once settled, she stays until the hold expires or the bow is no longer ready. The
            // bow check only counts after 0.35 s, so a stay is not ended on the frame it starts.
            if (_inCover)
            {
                // The && binds first. The stay ends on timeout, or when the bow is not ready and
                // 0.35 s have passed since settling.
                if (now > _coverUntil || !ShotReady(bow) && now > _coverSince + 0.35f)
                {
                    _inCover = false;
                    // Leaving starts a random 1.2–2.4 s pause before cover can be sought again.
                    // Returning false here hands her back the same frame.
                    _noCoverUntil = now + Random.Range(1.2f, 2.4f);
                    return false;
                }
                // Within 0.15 m she is held still; beyond it she drifts back at 0.6 of chaseSpeed.
                if (Vector2.Distance(here, _coverSpot) > 0.15f) MoveAlong(_coverSpot, chaseSpeed * 0.6f);
                else MoveInput = Vector2.zero;
                return true;
            }

            // A run for cover is dropped the moment no shot is ready, instead of being finished.
            if (_toCover)
            {
                if (!threat) { _toCover = false; return false; }
                // Arrival counts within 0.25 m, a little looser than the 0.15 m she holds to once
                // settled.
                if (Vector2.Distance(here, _coverSpot) < 0.25f)
                {
                    _toCover = false;
                    TakeCover(here);
                    return true;
                }
                MoveAlong(_coverSpot, chaseSpeed);
                IsSprinting = true;
                return true;
            }

            // A search needs all four conditions: a ready shot, no recent leave of cover, at least
            // 5 m to the archer, and the half-second look timer run out.
            if (!ShotReady(bow) || now < _noCoverUntil || distance < 5f || now < _nextCoverLook) return false;
            _nextCoverLook = now + 0.5f;

            // Nerve check scaled by skill. At skill 0 she looks 45% of the time; at skill 1 she
            // always looks. A failed check also pushes the next look out to 1.5 s.
            if (Random.value > Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(skill)))
            {
                _nextCoverLook = now + 1.5f;
                return false;
            }

            // If the archer's line to her is already blocked where she stands, she settles at once
            // without moving.
            if (NpcTactics.Sheltered(archer, here, true)) { TakeCover(here); return true; }
            else if (NpcTactics.FindCover(here, archer, coverRadius, out var spot))
            {
                // Otherwise she heads for the cover point found within coverRadius and runs for it
                // this same frame.
                _coverSpot = spot;
                _toCover = true;
                MoveAlong(spot, chaseSpeed);
                IsSprinting = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// When she reaches cover - settles and holds it for a spell before looking
        /// again.
        /// </summary>
        private void TakeCover(Vector2 at)
        {
            // Any point she settles at becomes the anchor that the settled branch holds her to.
            _inCover = true;
            _coverSpot = at;
            _coverSince = Time.time;
            // A brave one holds the ground they took, and a coward keeps
            // hunting for better.
            _coverUntil = Time.time + Mathf.Lerp(coverHold.y, coverHold.x, Courage);
            // Stops her on the frame she settles, so she does not carry on past the spot.
            MoveInput = Vector2.zero;
        }

        /// <summary>
        /// Bends her existing MoveInput off the straight line to the target. The bend fades to
        /// nothing at close range.
        /// </summary>
        private void Flank(float distance)
        {
            // It only bends movement already chosen. With no input, or a flankAngle of zero or
            // less, it does nothing.
            if (MoveInput.sqrMagnitude < 1e-4f || flankAngle <= 0f) return;

            var here = (Vector2)transform.position;
            // The side is re-chosen once a second, not every frame, so the bend does not flicker.
            if (Time.time >= _nextFlankLook)
            {
                _nextFlankLook = Time.time + 1f;
                _flank = NpcTactics.FlankSide(this, Target);

                // The test points lie 3 m out along her current heading, rotated each way by
                // flankAngle.
                var towards = MoveInput.normalized * 3f;
                var threat = (Vector2)Target.transform.position;
                // A zero side is read as 1 here, so both test points exist even before a side is
                // chosen.
                var right = here + (Vector2)(Quaternion.Euler(0f, 0f, (_flank != 0f ? _flank : 1) * flankAngle) * towards);
                var left = here + (Vector2)(Quaternion.Euler(0f, 0f, -(_flank != 0f ? _flank : 1) * flankAngle) * towards);
                // Each point is tested with NavGrid.SightLine from the target's position. "Clear"
                // means the test came back false.
                var clearRight = !Core.NavGrid.SightLine(threat, right);
                var clearLeft = !Core.NavGrid.SightLine(threat, left);
                // A chosen side is flipped when only the other point tests clear. A zero side
                // becomes 1 when only the first point does. Otherwise FlankSide's answer stands.
                if (clearLeft && !clearRight) _flank = -(_flank != 0f ? _flank : 1);
                else if (_flank == 0f && clearRight && !clearLeft) _flank = 1;
            }

            // The bend scales with distance. With flankAngle 40 and 3.5 m to go, (3.5 − 1.5) / 4 =
            // 0.5 gives 20°. It is zero at 1.5 m or nearer and full from 5.5 m out.
            var angle = _flank * flankAngle * Mathf.Clamp01((distance - 1.5f) / 4f);
            var turned = (Vector2)(Quaternion.Euler(0f, 0f, angle) * MoveInput);
            // If 1.2 m along the bent heading is not walkable, the unbent MoveInput is kept.
            if (angle != 0f && !Core.NavPath.IsWalkable(here, here + turned.normalized * 1.2f)) return;
            MoveInput = turned;
        }

        /// <summary>
        /// Only moving bodies facing a shooter weave.
        /// </summary>
        private void Weave()
        {
            if (MoveInput.sqrMagnitude < 1e-4f || !IsShooter(Target)) return;

            // Perlin noise, roughly 0 to 1, is mapped to about −1 to 1 and scaled. The heading
            // therefore swings smoothly within about ±weaveAngle, at a rate set by weaveSpeed.
            var swing = (Mathf.PerlinNoise(Time.time * weaveSpeed, _weaveSeed) * 2f - 1f) * weaveAngle;
            MoveInput = (Vector2)(Quaternion.Euler(0f, 0f, swing) * MoveInput);
        }

        /// <summary>
        /// Stepping off the line of an arrow.
        /// </summary>
        private void DodgeArrow(ProceduralWeapon bow)
        {
            // No dodging while sheltering behind a bearer or settled in cover; those already
            // answer the shot.
            if (_behind != null || _inCover || Target == null) return;

            // A new draw owes a fresh dodge, and it is spent once.
            if (_theyDrawing && _arrowDrawFor != _theirDrawAt)
            {
                // A draw time not seen before sets a new due time. The lag adds her reaction to
                // the draw plus a random hold: 0.15–0.7 s for a crossbow, 0.3–0.9 s otherwise.
                _arrowDrawFor = _theirDrawAt;
                _arrowDueAt = _theirDrawAt + _theirDrawReact
                    + (bow is CrossbowWeapon ? Random.Range(0.15f, 0.7f) : Random.Range(0.3f, 0.9f));
                _arrowDodged = false;
            }

            // Nothing happens unless the target is aiming at her, so a draw aimed at someone else
            // costs her nothing.
            if (_arrowDodged || !AimingAt(Target, this)) return;
            // The planned dodge needs the draw to be seen, an arrow nocked, and the due time
            // reached.
            var firing = SeesDraw && Nocked(bow) && Time.time >= _arrowDueAt;
            // A loose seen within the last quarter-second also triggers the dodge, late, even when
            // no draw was read in time.
            var imminent = SeesLoose && Time.time - _theirLooseAt < 0.25f;
            if (!firing && !imminent) return;

            // Spent before the roll, so a failed roll still uses up this draw's dodge. The
            // infinite due time keeps the planned trigger from firing again.
            _arrowDodged = true;
            _arrowDueAt = float.PositiveInfinity;
            // A perfect body always dodges. For others, a dodge triggered by the loose is rolled
            // at half the odds.
            var odds = perfect ? 1f : NpcNerve.DodgeChance(arrowDodgeChance, skill, dodgeSkillScale) * (imminent ? 0.5f : 1f);
            if (Random.value > odds) return;

            // The cooldown starts only on a dodge actually taken.
            _nextDodge = Time.time + dodgeCooldown;

            var aim = (Vector2)Target.transform.position - (Vector2)transform.position;
            // The step direction comes from the line to the archer, with her idle facing passed in
            // alongside.
            Step(NpcNerve.DodgeDirection(aim, _idleFacing, 1f));
        }
    }
}
