/*
 * Layers a procedural pose over a character's rig in every LateUpdate. It first resets a set of
 * per-frame accumulators: lean, drop, shift, squash, narrow, head tilt and head shift, and one
 * target and weight for each hand. It then runs each posture routine in a fixed order, each adding
 * to those values, and writes the result onto the body, head and hand transforms. Hands keep the
 * strongest want of the frame rather than a sum. Events from the character and legs only stamp
 * times and directions, which the routines later read back as curves over time. FixedUpdate
 * separately pushes the rigidbody for stagger steps, lurches, giving way, hopping aside and
 * limping, and static counters share a small per-frame budget of environment probes among all
 * characters.
 */
using System;
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Environment;
using UnityEngine;
using World;
using WorldLight;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;

namespace Player {
	using Camera = UnityEngine.Camera;
	/// <summary>
	/// Posture layered over a character's rig every frame: leaning, sagging, head tilts and where the
	/// hands reach. Slips, stumbles, crowds, near misses, dizziness, limping, cowering, weather,
	/// shaking off rain, touching walls, talking, greeting, emotes and idle fidgets all add to it.
	/// </summary>
	[DefaultExecutionOrder(216)]
	public class BodyLanguage : MonoBehaviour {
		/// <summary>How slick the ground has to be before a foot can go out from under it.</summary>
		[Header("Slipping"), Tooltip("How slick the ground has to be before a foot can go out from under it."), Range(0, 1f)]
		public float slipAt = 0.2f;
		/// <summary>Chance a step slips on the slickest ground, walking. Running and turning make it likelier.</summary>
		[Tooltip("Chance a step slips on the slickest ground, walking. Running and turning make it likelier."), Range(0, 1f)]
		public float slipChance = 0.06f;
		/// <summary>
		/// Seconds a slip lasts: SlipOn holds for this long after a slip, and Slipping spreads its
		/// rise-and-fall curve over it.
		/// </summary>
		public float slipTime = 0.75f;

		/// <summary>Dizzy enough it leans and makes a step, and how often.</summary>
		[Header("Dizzy"), Tooltip("How dizzy before it starts to lurch.")]
		[Range(0, 1)]
		public float lurchAt = .15f;

		/// <summary>Seconds between lurches - the dizzier, the nearer the second number.</summary>
		[Tooltip("Seconds between lurches - the dizzier, the nearer the second number.")]
		public Vector2 lurchEvery = new Vector2(4, 1.2f);

		/// <summary>Degrees it tips in a lurch, as dizzy as it gets.</summary>
		[Tooltip("Degrees it tips in a lurch, as dizzy as it gets.")]
		public float lurchLean = 15f;

		/// <summary>
		/// Seconds a lurch lasts. Both the pose in Dizzy and the velocity push in LurchStep measure
		/// their progress against it.
		/// </summary>
		public float lurchTime = 0.75f;

		/// <summary>
		/// OnBrushed compares this against the speed along the line between the two. Below it on
		/// both sides, a contact is ignored.
		/// </summary>
		[Header("Crowds"), Tooltip("Going into somebody faster than this (units/s) is pushing past them.")]
		public float pushPast = 0.4f;

		/// <summary>Going into somebody faster than this, as a fraction of its top speed, barges them.</summary>
		[Tooltip("Going into somebody faster than this, as a fraction of its top speed, barges them.")]
		public float bargeAt = 1.3f;

		/// <summary>How fast the one pushed past steps aside, units/s.</summary>
		[Tooltip("How fast the one pushed past steps aside, units/s.")]
		public float giveWay = 1.1f;

		/// <summary>
		/// Ground subtracts this from the grass height and divides by 0.12. The hands are fully up
		/// once the grass stands 0.12 above it, so 0.28 against the default gives 0.5.
		/// </summary>
		[Header("Ground"), Tooltip("Grass this high (world units) and more and the hands come up out of it.")]
		public float handsAboveGrass = 0.22f;

		/// <summary>
		/// InverseLerp maps this slip to 0 and full slip to 1, so care grows steadily from here to
		/// the slickest ground.
		/// </summary>
		[Tooltip("Ground this slick and more and it goes carefully, arms out."), Range(0, 1f)]
		public float carefulAt = 0.35f;

		/// <summary>
		/// The wall probes each side only go out to 0.6 of this, so a side with nothing that close
		/// counts as open.
		/// </summary>
		[Header("Squeezing"), Tooltip("A gap narrower than this, wall to wall across the way it goes, is squeezed through.")]
		public float squeezeGap = 0.8f;

		/// <summary>Something heavy going at it fast, close past it, counts as a miss. Running at it, not jogging past.</summary>
		[Header("Near Misses"), Tooltip("Something coming at it faster than this (units/s) and passing closer than missBy makes it flinch - running at it, not jogging past.")]
		public float missSpeed = 3.8f;

		/// <summary>
		/// Compared against the predicted closest distance after a mover's bulk is taken off, so a
		/// big mover can pass further out and still count.
		/// </summary>
		public float missBy = 0.45f;

		/// <summary>How fast somebody not the player hops out of the way, units/s.</summary>
		[Tooltip("How fast somebody not the player hops out of the way, units/s.")]
		public float hopAside = 2.4f;

		/// <summary>
		/// Rolled once, each time a wall is newly found after more than 0.8 seconds without one,
		/// not every frame. Needy characters skip the roll.
		/// </summary>
		[Header("Wall Touch"), Tooltip("Chance a hand goes out to a wall it walks along, out of a fight. Out of breath or dizzy it always does."), Range(0, 1f)]
		public float wallTouchChance = 0.45f;

		/// <summary>
		/// The search radius grows to 1.2 times this when unsteadiness is above 0.25. A wall found
		/// earlier is dropped once the feet are more than 1.5 times this from it.
		/// </summary>
		[Tooltip("How far a wall can be for a hand to reach it.")]
		public float wallReach = 0.42f;

		/// <summary>
		/// Body drop at a full-size duck, scaled by the duck's size, which is halved while
		/// crouched.
		/// </summary>
		[Header("Ducking"), Tooltip("How far it ducks from an arrow going close past.")]
		public float duckDrop = 0.08f;

		/// <summary>
		/// Also gates repeat ducks: within the first half of a duck, only a bigger one restarts it.
		/// Occupied counts the full length.
		/// </summary>
		public float duckTime = 0.55f;

		/// <summary>
		/// Multiplies the smoothed rain amount before the hunch's drop, squash, head shift and
		/// forward lean are worked out.
		/// </summary>
		[Header("Weather"), Tooltip("How much it hunches in the rain.")]
		public float rainHunch = 1f;

		/// <summary>
		/// The shading hand is mapped by InverseLerp from 0 here to 1 at full rain, then weighted
		/// by 0.9.
		/// </summary>
		[Tooltip("Rain harder than this and a hand goes up over its eyes."), Range(0, 1f)]
		public float rainHandAt = 0.55f;

		/// <summary>
		/// Compared against the Wetness value once it is under cover; at or below this it doesn't
		/// shake off at all.
		/// </summary>
		[Header("Shaking Off"), Tooltip("Wetter than this coming in out of the rain, it stops and shakes itself off."), Range(0, 1f)]
		public float shakeOffAt = 0.3f;

		/// <summary>
		/// The shake's phases are fractions of this length: face 20%, shudder to 42%, arms to 68%,
		/// legs to 84%, then stamping.
		/// </summary>
		public float shakeOffTime = 2.6f;

		/// <summary>
		/// Wrung off at a steady rate over shakeOffTime, so a full shake removes this share of the
		/// wetness it started with. Starting at 0.6 with 0.45 takes off 0.27.
		/// </summary>
		[Tooltip("Share of how wet it is that shaking off gets rid of."), Range(0, 1f)]
		public float shakeOffDries = 0.45f;

		/// <summary>Whether it's posed at all - off, the rig is left as the animation has it.</summary>
		public bool Posed { get; set; } = true;

		/// <summary>
		/// Crouch multiplies this by the smoothed crouch amount and leans it toward the facing
		/// side; face-on it squashes instead.
		/// </summary>
		[Header("Crouch"), Tooltip("Degrees it leans into the way it faces, crouched side-on.")]
		public float crouchLean = 8;

		/// <summary>How quickly it gets down and back up.</summary>
		[Tooltip("How quickly it gets down and back up.")]
		public float crouchSpeed = 10;

		/// <summary>Steps it takes back when its stance breaks.</summary>
		[Header("Stagger Steps"), Tooltip("Steps it takes back when its stance breaks.")]
		public int staggerSteps = 3;

		/// <summary>Seconds each step takes.</summary>
		[Tooltip("Seconds each step takes.")]
		public float stepTime = 0.17f;

		/// <summary>How fast the first step goes. Each after is weaker.</summary>
		[Tooltip("How fast the first step goes. Each after is weaker.")]
		public float stepSpeed = 1.8f;

		/// <summary>Degrees each step can wander off the line. Far more after a knock to the head.</summary>
		[Tooltip("Degrees each step can wander off the line - many more after a knock to the head.")]
		public Vector2 stepWander = new Vector2(15, 60);

		/// <summary>
		/// Scaled by how far away the aim point is, up to full at 2 units.
		/// </summary>
		[Header("Looking (player)"), Tooltip("How far the head leans toward the mouse.")]
		public float lookShift = 0.05f;

		/// <summary>
		/// Only applied side-on, scaled by the vertical part of the aim direction and signed by the
		/// facing.
		/// </summary>
		[Tooltip("Degrees the head tips up or down toward the mouse.")]
		public float lookTilt = 20f;

		/// <summary>
		/// Smoothing rate for the head's follow of the aim, handed to Smooth.Factor each frame.
		/// </summary>
		public float lookSpeed = 8f;

		/// <summary>
		/// When false, the idle check in Fidgets always fails, so no fidget is picked.
		/// </summary>
		[Header("Fidgets")]
		public bool fidgets = true;

		/// <summary>How long standing about before it starts to fidget - longer for the player, so it doesn't fidget under you.</summary>
		[Tooltip("Seconds of standing about before it starts to fidget - longer for the player.")]
		public Vector2 idleBefore = new Vector2(2.5f, 6f);

		/// <summary>Seconds between fidgets. Picked between these.</summary>
		[Tooltip("Seconds between fidgets. Picked between these.")]
		public Vector2 fidgetEvery = new Vector2(3, 8);

		/// <summary>Degrees it bends over, out of breath.</summary>
		[Header("Winded"), Tooltip("Degrees it bends over, out of breath.")]
		public float windedBend = 14f;

		/// <summary>How far it sags, bent over.</summary>
		[Tooltip("How far it sags, bent over.")]
		public float windedDrop = 0.07f;

		/// <summary>Pants per second.</summary>
		[Tooltip("Pants per second.")]
		public float pantSpeed = 2.8f;

		/// <summary>
		/// Drop added at the peak of each breath, on top of the steady sag, scaled by how winded it
		/// is.
		/// </summary>
		public float pant = 0.012f;

		/// <summary>
		/// LimpAmount maps legs worse than this into 0.3 to 1, so a limp starts at a noticeable 0.3
		/// instead of fading in from nothing.
		/// </summary>
		[Header("Limp"), Tooltip("How hurt the legs have to be before it limps."), Range(0, 1f)]
		public float limpAt = 0.2f;

		/// <summary>
		/// Scaled by the limp amount and by the footfall curve of each stride.
		/// </summary>
		[Tooltip("How far it dips onto the bad leg.")]
		public float limpDip = 0.05f;

		/// <summary>
		/// Signed by BadLeg so the lean goes onto the worse leg.
		/// </summary>
		[Tooltip("Degrees it lurches onto the bad leg.")]
		public float limpLean = 5f;

		/// <summary>
		/// Ground covered per full turn of the limp phase, 2π. The phase advances by the distance
		/// moved divided by this, floored at 0.05.
		/// </summary>
		[Tooltip("Ground covered per full stride, both legs.")]
		public float stride = 0.4f;

		/// <summary>
		/// Only checked for an unarmed NPC that won't arm, has a target, is fleeing, startled or
		/// retreating, and is moving slower than 0.3 of its top speed.
		/// </summary>
		[Header("Cower"), Tooltip("How close whatever it is scared of has to be before it cowers or begs, cornered and unarmed.")]
		public float cowerRange = 2.5f;

		/// <summary>
		/// Nearer than this, the hands go over the head; between this and cowerRange they go out
		/// toward the threat.
		/// </summary>
		[Tooltip("Nearer than this it cowers with its arms over its head; further it begs, hands out.")]
		public float cowerClose = 1.3f;

		/// <summary>
		/// Body drop at full cower, scaled by the smoothed cower amount.
		/// </summary>
		public float cowerDrop = 0.2f;

		/// <summary>
		/// How many wall or squeeze probes are handed out per frame, shared by every instance
		/// through the static counters below.
		/// </summary>
		const int   LooksAFrame = 6;
		/// <summary>
		/// World units added around the camera's half-extents before a character counts as unseen.
		/// </summary>
		const float UnseenPast  = 10f;

		/// <summary>
		/// Includes None, so the odds array can be indexed directly by enum value.
		/// </summary>
		static readonly int FidgetCount = Enum.GetValues(typeof(Fidget)).Length;
		/// <summary>
		/// One scratch list for every instance, filled by HittableNear right before each probe
		/// reads it, so a probe must finish with it before another fills it.
		/// </summary>
		static readonly List<HeightVolume> Near = new List<HeightVolume>();

		/// <summary>
		/// Per-frame look budget. The first TakeLook of a new frame resets these, and the count of
		/// requests made the frame before is kept for Pressure.
		/// </summary>
		static int  _looksLeft;
		/// <summary>
		/// Requests made so far this frame, including ones refused once the budget ran out.
		/// </summary>
		static int  _askedNow;
		/// <summary>
		/// Request count of the previous frame, or 0 if no request came then. Pressure scales probe
		/// intervals by it.
		/// </summary>
		static int  _askedLast;
		/// <summary>
		/// Frame the look counters belong to; -1 forces a reset on first use.
		/// </summary>
		static int  _looksFrame = -1;
		/// <summary>
		/// Frame the cached camera rect was worked out for, so Unseen builds it once per frame for
		/// everybody.
		/// </summary>
		static int  _viewFrame  = -1;
		/// <summary>
		/// Camera view grown by UnseenPast on every side; zero width when there is no camera.
		/// </summary>
		static Rect _view;

		/// <summary>
		/// Time of the last slip. Starting at -10 makes every "time since" check read as long past
		/// on the first frame.
		/// </summary>
		float _slipAt = -10f;

		/// <summary>How bad the slip was, 0.6 to 1.</summary>
		float   _slipSize;

		/// <summary>Where the body is thrown for a moment while the foot goes out.</summary>
		Vector2 _slipDir;

		/// <summary>Velocity at the last step, to work out how sharp a turn it is.</summary>
		Vector2 _lastStep;

		/// <summary>
		/// Time and direction of the last stumble, read by Recovering for 0.6 seconds.
		/// </summary>
		float   _stumbleAt = -10f;
		Vector2 _stumbleDir;

		/// <summary>
		/// Lurch schedule and shape. The size and direction are rolled when a lurch starts and read
		/// by both Dizzy and LurchStep.
		/// </summary>
		float   _nextLurch;
		float   _lurchSize;
		Vector2 _lurchDir;
		float   _lurchAt   = -10f;

		/// <summary>
		/// Mud stepping: when the last muddy foot landed, its signed depth (negative for the left
		/// foot) and the smoothed sink that follows it.
		/// </summary>
		float _mudStepAt = -10f;
		float _mudStep;
		float _mudSink;

		/// <summary>
		/// Who this character is pushing past, and when it last touched them. Jostling keeps the
		/// pose for 0.2 seconds after the last contact.
		/// </summary>
		Character _pushing;
		/// <summary>
		/// Smoothed push amount from 0 to 1, eased in at rate 12 and out at rate 5.
		/// </summary>
		float     _push;
		bool      _barging;
		/// <summary>
		/// Time of the last brush where this character was the one pushing.
		/// </summary>
		float     _pushedAt = -10f;
		/// <summary>
		/// Who last pushed past this character, and from which way. GiveWay and the jolt in
		/// Jostling read these.
		/// </summary>
		Character _shover;
		/// <summary>
		/// The shover's closing speed as a share of their top speed, clamped to 0 to 1.
		/// </summary>
		float     _shove;
		Vector2   _shoveWay;
		/// <summary>
		/// Time of the last shove; contacts within a second from the same shover only refresh it.
		/// </summary>
		float     _shovedAt = -10f;

		/// <summary>
		/// Emote in progress: its kind, start time, length, where it points and which hand leads,
		/// taken when Perform is called.
		/// </summary>
		Emote       _emote;
		float       _emoteAt   = -10f;
		float       _emoteLength;
		Vector2     _emoteTo;
		float       _emoteSide = 1f;
		bool        _emoteBare;
		MeleeWeapon _emoteWeapon;

		/// <summary>
		/// Next time to sample grass height, and the grass and care amounts that ease toward their
		/// targets in between.
		/// </summary>
		float _nextGroundLook;
		float _grassWant;
		float _grass;
		float _careful;

		/// <summary>
		/// While Time.time is before this, WipeBrow can be picked. Being winded past 0.3 pushes it
		/// to 25 seconds ahead.
		/// </summary>
		float            _hotUntil;
		/// <summary>
		/// The fidget picked last. Its odds are cut to 15% so the same one seldom plays twice
		/// running.
		/// </summary>
		Fidget           _lastFidget;
		/// <summary>
		/// Weights for PickFidget, indexed by enum value and cleared before each pick.
		/// </summary>
		readonly float[] _fidgetOdds = new float[FidgetCount];

		/// <summary>
		/// Squeeze probe schedule, the target from the last probe, and the smoothed amount chasing
		/// it at 5 per second.
		/// </summary>
		float _nextSqueezeLook;
		float _squeezeWant;
		float _squeeze;

		/// <summary>
		/// Near-miss probe schedule and the last startle: when it was, how big, where it came from,
		/// and which way to hop.
		/// </summary>
		float   _nextMissLook;
		float   _startleAt = -10f;
		float   _startleSize;
		Vector2 _startleFrom;
		Vector2 _startleAway;

		/// <summary>
		/// Talking gestures: the current one, its start, its length and which hand leads.
		/// </summary>
		Gesture _gesture;
		float   _gestureStart;
		float   _gestureLength;
		float   _gestureSide = 1f;
		/// <summary>
		/// Listening nods come every 1.5 to 4 seconds. _listenHabit is -1 until a conversation
		/// rolls one.
		/// </summary>
		float   _nextNod;
		float   _nodAt       = -10f;
		int     _listenHabit = -1;

		/// <summary>
		/// The last greeting: its start, whether it waves, and who is being greeted.
		/// </summary>
		float   _greetAt = -10f;
		bool    _greetWave;
		Vector2 _greetTo;

		/// <summary>
		/// The last signal: where it points, and an optional spot to beckon toward afterwards.
		/// </summary>
		float    _signalAt = -10f;
		Vector2  _signalTo;
		Vector2? _beckonTo;

		/// <summary>
		/// Wall touch state: the next probe time, whether a wall or a shoulder is found, and
		/// whether this character chose to reach for it.
		/// </summary>
		float     _nextWallLook;
		bool      _wallFound;
		bool      _wallWanted;
		Vector2   _wallFace;    // first wall along the way it goes
		Vector2   _wallHand;    // where a hand goes, smoothed
		Character _leaningOn;
		float     _wallWeight;
		float     _wallSide;    // -1 left, 1 right
		float     _wallHeight;  // how high up the wall the hand goes
		/// <summary>
		/// Time a wall was last lost. A wall found again within 0.8 seconds keeps the earlier
		/// choice instead of rolling again.
		/// </summary>
		float     _wallLostAt = -10f;

		/// <summary>
		/// Duck timing, the side it ducks away to (-1 or 1), and its size, at least 0.35.
		/// </summary>
		float _duckAt = -10f;
		float _duckAway;
		float _duckSize;

		/// <summary>
		/// Rain and snow as felt here, eased toward the weather's values, or toward 0 when under
		/// cover or not calm.
		/// </summary>
		float _rain;
		float _snow;
		/// <summary>
		/// Fractional carry-overs for drops and floor spots, so low per-frame rates still add up to
		/// whole ones over several frames. _shakeFrom is the wetness when the shake began.
		/// </summary>
		float _shakeFrom, _shakeBudget, _shakeSpots;
		/// <summary>
		/// Starting at -100 puts any earlier rain far outside the 8-second window, so no shake
		/// happens before real rain.
		/// </summary>
		float _rainedOnAt = -100f;
		float _cameInAt   = -100f;
		float _shakeAt    = -100f;
		float _shakeStart = -10f;
		/// <summary>
		/// Starts true, so a shake only becomes possible after being rained on sets it false.
		/// </summary>
		bool  _shookOff   = true;
		bool  _wasCovered;
		/// <summary>
		/// Cover this frame and the frame before, so coming in from outside can be noticed.
		/// </summary>
		bool  _covered;

		Character       _character;
		NpcBrain        _brain;
		Crawl           _crawl;
		FallOver        _fallOver;
		ActiveRagdoll   _active;
		/// <summary>
		/// Count of ActiveRagdoll instances when this last searched for one. Active searches again
		/// only when that count changes.
		/// </summary>
		int             _activeMade;
		ProceduralHands _hands;
		ProceduralLegs  _legs;
		SpotUser        _spotUser;
		/// <summary>
		/// -1 makes the first Active check look for a SpotUser. After that it only looks again when
		/// SpotUser.Made changes.
		/// </summary>
		int             _spotMade = -1;
		Wetness         _wetness;
		HeightVolume    _volume;
		Transform       _body;
		DrawnTurn       _turn;
		Transform       _head;
		Transform       _leftHand;
		Transform       _rightHand;
		Outfit          _outfit;

		/// <summary>
		/// Applies the girth stretch to the body. Restretch marks it dirty when the outfit changes.
		/// </summary>
		readonly GirthStretch _stretch = new GirthStretch();

		/// <summary>
		/// Rest values captured in Start: the height volume's standing height, the body's local
		/// height (at least 0.05) and its rest scale.
		/// </summary>
		float   _restHeight;
		float   _bodyHeight;
		Vector3 _restScale;
		bool    _started;

		// What the rig had before we layered onto it, and what we wrote - so the next frame can tell
		// whether the animation has moved it since.
		Quaternion _bodyBaseRot, _bodyWroteRot, _headBaseRot, _headWroteRot;
		/// <summary>
		/// ApplyBody and ApplyHead compare the rig against the Wrote values to see whether anything
		/// else moved it since the last write.
		/// </summary>
		Vector3    _bodyBasePos, _bodyWrotePos, _headBasePos, _headWrotePos;
		bool       _bodyLayered;
		bool       _headLayered;

		/// <summary>
		/// Smoothed states that last across frames: crouch, winded and cower amounts, the limp
		/// phase and the aim-follow values.
		/// </summary>
		float   _crouch;
		float   _winded;
		float   _cower;
		float   _limpPhase;
		Vector2 _look;
		float   _lookTiltNow;
		Vector2 _lastPosition;

		/// <summary>
		/// Stagger timing and direction, and whether the last push hit the head. Being dazed adds
		/// two steps and keeps some reeling after the steps end.
		/// </summary>
		float   _staggerStart = -10f;
		Vector2 _staggerDir;
		bool    _dazed;

		/// <summary>Where each step is heading, rolled fresh per stagger - see <see cref="RollSteps"/>.</summary>
		float[] _stepTurns = new float[8];

		/// <summary>
		/// Idle time, next allowed fidget, and the fidget playing now with its start, length and
		/// side.
		/// </summary>
		float  _idleFor;
		float  _nextFidget;
		Fidget _fidget;
		float  _fidgetStart;
		float  _fidgetLength;
		float  _fidgetSide;

		// The pose being built this frame.
		float   _lean;
		/// <summary>
		/// The pose built this frame. These are reset in LateUpdateTimed before any routine runs.
		/// _squash and _narrow multiply, so they start at 1; the rest add and start at 0.
		/// </summary>
		float   _drop;
		float   _shift;
		float   _squash;
		float   _narrow = 1;
		float   _headTilt;
		Vector2 _headShift;
		Vector2 _leftTarget;
		Vector2 _rightTarget;
		float   _leftWeight, _rightWeight;

		/// <summary>How strongly the hands are actually shown, chasing the weights rather than cutting to them.</summary>
		float _leftShown, _rightShown;

		/// <summary>Spreads the characters that are far from the camera across frames.</summary>
		int _stagger = -1;

		/// <summary>
		/// True for slipTime seconds after a slip. It blocks new slips and lurches and counts as
		/// Occupied.
		/// </summary>
		bool SlipOn => Time.time - _slipAt < slipTime;

		/// <summary>
		/// 0.6 seconds, the same span Recovering plays over.
		/// </summary>
		bool RecoverOn => Time.time - _stumbleAt < 0.6f;

		/// <summary>
		/// The rig's body transform, found by name in Awake; null if the rig has none.
		/// </summary>
		public Transform Torso => _body;

		/// <summary>A foot came down - <see cref="ProceduralLegs.Landed"/>.</summary>
		void OnFootLanded(bool left, float strength) {
			// Mud is recorded before the Active check, so the sink still plays out once posing
			// resumes. The sign carries which foot went in.
			Footing stands = _character != null ? _character.Footing : null;
			if (stands != null && stands.Mud > 0.15f) {
				_mudStepAt = Time.time;
				_mudStep   = stands.Mud * (left ? -1f : 1f);
			}
			// No new slip within 2.5 seconds of the last one, and none while a slip is still
			// playing.
			if (!Active || _character.rb == null || SlipOn || Time.time - _slipAt < 2.5f) {
				return;
			}
			Footing lastTouched = _character.Footing;
			float   slick       = lastTouched != null ? lastTouched.Slip : 0;
			Vector2 goingTo     = _character.rb.linearVelocity;
			// Knocked back or staggered, it only remembers the velocity, so the turn measure at
			// the next step compares against fresh motion.
			if (_character.IsKnockedBack || _character.IsStaggered) {
				_lastStep = goingTo;
				return;
			}
			// Only when actually going somewhere - standing still or pottering slowly there's
			// nothing to slip FROM.
			float pace   = goingTo.magnitude / Mathf.Max(0.01f, _character.maxSpeed);
			// 1 minus the dot of the two directions: 0 going straight on, 1 at a right angle, 2
			// doubling back.
			float turned = _lastStep.sqrMagnitude > 0.01f && goingTo.sqrMagnitude > 0.01f
				? 1 - Vector2.Dot(goingTo.normalized, _lastStep.normalized) : 0;
			_lastStep       = goingTo;
			if (slick < slipAt || pace < 0.35f) {
				return;
			}
			// On the default slipAt of 0.2, ground slick at 0.6 gives danger 0.5. Squared, that
			// gives a chance of 0.25 × 0.06 = 0.015 walking straight. Sprinting (×3) through a
			// right-angle turn (×3.5) raises it to about 0.16.
			float    danger = Mathf.InverseLerp(slipAt, 1, slick);
			// Squared so the edge of it stays safe: barely frozen has to be iffy, not certain.
			float    chance = danger * danger * slipChance * (_character.IsSprinting ? 3 : 1) * (1 + turned * 2.5f);
			// Random.value is in [0, 1], so a chance of 0 never slips.
			if (Random.value >= chance) {
				return;
			}
			_slipAt    = Time.time;
			_slipDir   = goingTo.normalized;
			if (_brain != null && Random.value < 0.6f) {
				BarkCaller.Remark(_brain, "slipped");
			}
			// The worst slip, at full danger, is 1; the barest one is 0.6.
			_slipSize  = Mathf.Lerp(0.6f, 1, danger);
			if (_legs != null) {
				_legs.Slide(left, _slipDir * .14f * _slipSize);
			}
			// The player only goes down if it's set to trip.
			FallOver fall = _fallOver != null ? _fallOver : _character.GetComponent<FallOver>();
			// Only the worst slips can floor it: danger over 0.5, sprinting or a turn sharper than
			// 0.8, and a further roll of danger × 0.12. At full danger that roll is 12%.
			if (fall != null && (!(_character is PlayerMovement) || fall.playerTrips) && danger > .5f &&
			    (_character.IsSprinting || turned > .8f) && Random.value < danger * .12f) {
				fall.Fall(_slipDir, -1, -1);
			}
		}

		/// <summary>
		/// Trudging runs first and on every frame, so mud sink applies whether or not a slip is
		/// playing.
		/// </summary>
		void Slipping(float side) {
			Trudging(side);
			float t = (Time.time - _slipAt) / slipTime;
			if (t >= 1) {
				return;
			}
			// Rises over the first 15% and eases back to 0 over the rest, so the peak comes 15% of
			// the way in.
			float amount = (t < 0.15f ? Mathf.SmoothStep(0, 1, t / 0.15f) : Mathf.SmoothStep(1, 0, (t - 0.15f) / 0.85f)) * _slipSize;
			// The x part of the slip direction throws the lean sideways. The sine adds a wobble of
			// up to 4 degrees.
			_lean     += Mathf.Sign(_slipDir.x) * Mathf.Abs(_slipDir.x) * 11 * amount + Mathf.Sin(t * 20) * 4 * amount;
			_drop     += 0.05f * amount;
			_headTilt += Mathf.Sign(_slipDir.x) * 8 * amount;
			// Arms flung out for balance, flapping.
			Vector2 up    = _body.up;
			Vector2 right = _body.right;
			Vector2 torso = _body.position;
			float   flap  = (Time.time - _slipAt) * 18;
			Want(ref _leftTarget,  ref _leftWeight,  torso - right * 0.26f + up * (0.12f + Mathf.Sin(flap) * 0.08f), amount * 1.2f);
			Want(ref _rightTarget, ref _rightWeight, torso + right * 0.26f + up * (0.12f + Mathf.Sin(flap + 2.2f) * 0.08f), amount * 1.2f);
		}

		/// <summary>Each step into mud sinks a little, rocking toward the foot that went in.</summary>
		void Trudging(float side) {
			// Each muddy step is a half-sine bump lasting 0.45 seconds, peaking at the step's
			// signed mud depth.
			float t    = (Time.time - _mudStepAt) / 0.45f;
			float sink = t < 1 ? Mathf.Sin(t * Mathf.PI) * _mudStep : 0;
			// Easing toward the bump smooths over steps that come close together.
			_mudSink = Mathf.Lerp(_mudSink, sink, Smooth.Factor(10f, Time.deltaTime));
			if (Mathf.Abs(_mudSink) < 0.001f) {
				return;
			}
			float deep = Mathf.Abs(_mudSink);
			_drop += 0.025f * deep;
			// The sign of _mudSink follows the foot, so the lean rocks toward whichever foot went
			// in.
			_lean -= _mudSink * 3.5f;
			LeanForward(side, 4 * deep);
		}

		void OnStumbled(Vector2 going) {
			_stumbleAt = Time.time;
			// With no usable direction it catches itself falling toward the bottom of the screen.
			_stumbleDir = going.sqrMagnitude > 1e-4f ? going.normalized : Vector2.down;
		}

		/// <summary>Catching itself after a stumble: a dip, a lean back, hands out the way it was going.</summary>
		void Recovering(float side) {
			float t = (Time.time - _stumbleAt) / 0.6f;
			if (t >= 1) {
				return;
			}
			// The same 15% rise and long fall as a slip, over 0.6 seconds.
			float amount = t < 0.15f ? Mathf.SmoothStep(0, 1, t / 0.15f) : Mathf.SmoothStep(1, 0, (t - 0.15f) / 0.85f);
			// A separate dip, largest 22% of the way in and gone outside ±22%.
			_drop      += 0.09f * Pulse(t, 0.22f, 0.22f);
			_lean      -= Mathf.Sign(_stumbleDir.x) * Mathf.Abs(_stumbleDir.x) * 12 * amount;
			_headShift += Vector2.down * (0.015f * amount);
			Vector2 up    = _body.up;
			Vector2 right = _body.right;
			Vector2 catchAt = (Vector2)_body.position + _stumbleDir * 0.14f + up * 0.02f;
			Want(ref _leftTarget,  ref _leftWeight,  catchAt - right * 0.14f, amount * 1.2f);
			Want(ref _rightTarget, ref _rightWeight, catchAt + right * 0.14f + up * 0.04f, amount * 1.2f);
		}

		/// <summary>
		/// The impairment's head value, or 0 without one. Both lurching and the dizzy sway key off
		/// this.
		/// </summary>
		float Dizziness {
			get {
				Impairment hurt = _character.Impairment;
				return hurt != null ? hurt.Head : 0;
			}
		}

		void Dizzy(float dt, float pace, float side) {
			float dizzy = Dizziness;
			// Below the threshold, the next lurch keeps being pushed off, so the first lurch comes
			// a full lurchEvery.x after dizziness starts.
			if (dizzy < lurchAt) {
				_nextLurch = Time.time + lurchEvery.x;
				return;
			}
			Impairment hurt   = _character.Impairment;
			// 1 standing still, falling to 0 at a third of top speed. The head lolls only when
			// still.
			float      still  = 1 - Mathf.Clamp01(pace * 3);
			// Steadied is the wall weight while needy, so leaning on something cuts the sway to as
			// little as 20%.
			float      steady = 1 - 0.8f * _character.Steadied;
			if (Time.time >= _nextLurch && !SlipOn && !RecoverOn) {
				// With lurchAt 0.15 and dizziness at 0.575, how is 0.5. The interval is then
				// lerp(4, 1.2, 0.5) = 2.6 seconds, times a random 0.6 to 1.4.
				float how = Mathf.InverseLerp(lurchAt, 1, dizzy);
				_nextLurch = Time.time + Mathf.Lerp(lurchEvery.x, lurchEvery.y, how) * Random.Range(0.6f, 1.4f);
				_lurchAt   = Time.time;
				_lurchSize = Random.Range(0.5f, 1f) * Mathf.Lerp(0.4f, 1, how) * steady;
				float way  = Random.value < 0.5f ? -1 : 1;
				// Always fully sideways in x before normalising, so a lurch goes left or right
				// with some up or down in it.
				_lurchDir  = new Vector2(way, Random.Range(-0.6f, 0.6f)).normalized;
			}
			Vector2 up    = _body.up;
			Vector2 right = _body.right;
			Vector2 torso = _body.position;
			// Swaying where it stands, head lolling.
			float loll = hurt.Wander(0.35f, 5f);
			_headTilt  += loll * 14 * dizzy * still * steady;
			_headShift += Vector2.down * (0.01f * dizzy * still);
			_lean      += hurt.Wander(0.22f, 6f) * 3.5f * dizzy * steady;
			// Arms go out only when moving, since the still factor cancels them when standing.
			float arms = Mathf.Clamp01(dizzy * 1.2f) * 0.35f * (1 - still) * steady;
			Want(ref _leftTarget,  ref _leftWeight,  torso - right * 0.17f - up * 0.03f, arms);
			Want(ref _rightTarget, ref _rightWeight, torso + right * 0.17f - up * 0.03f, arms);

			float t = (Time.time - _lurchAt) / lurchTime;
			if (t >= 1) {
				return;
			}
			// Rises over the first 30%, then falls away over the rest.
			float lurch = (t < 0.3f ? Mathf.SmoothStep(0, 1, t / 0.3f) : Mathf.SmoothStep(1, 0, (t - 0.3f) / 0.7f)) * _lurchSize;
			_lean     -= _lurchDir.x * lurchLean * lurch;
			_drop     += 0.035f * lurch;
			_headTilt -= _lurchDir.x * 10f * lurch;
			Vector2 toward   = right * Mathf.Sign(_lurchDir.x);
			Vector2 reaching = torso + toward * 0.26f + up * 0.08f;
			Vector2 trailing = torso - toward * 0.2f + up * 0.16f;
			float   hands    = Mathf.Clamp01(lurch * 1.6f);
			// The hand on the side it lurches toward reaches out. The other is held up behind, at
			// 80% of the weight.
			WantHand(Mathf.Sign(_lurchDir.x), reaching, hands);
			WantHand(-Mathf.Sign(_lurchDir.x), trailing, hands * 0.8f);
		}

		/// <summary>
		/// Called from FixedUpdate. It reads the same lurch timing that Dizzy poses from, so the
		/// push and the lean stay in step.
		/// </summary>
		void LurchStep(Rigidbody2D rb) {
			float t = (Time.time - _lurchAt) / lurchTime;
			if (t >= 1 || _lurchSize <= 0) {
				return;
			}
			// Scaled by fixedDeltaTime, so this acts as an acceleration. The push is strongest 35%
			// of the way through and spans ±25% around that.
			rb.linearVelocity += _lurchDir * (Pulse(t, 0.35f, 0.25f) * 5 * _lurchSize * Time.fixedDeltaTime);
		}

		void OnBrushed(Character other) {
			if (!Active || other == null || other.rb == null || _character.rb == null) {
				return;
			}
			// The line between the two, from this character's root toward them, decides who is
			// pushing whom.
			Vector2 toThem = (Vector2)other.transform.position - (Vector2)Root.position;
			if (toThem.sqrMagnitude < 0.0001f) {
				return;
			}
			toThem.Normalize();
			// Closing speeds along that line: this one's toward them, and theirs toward this one.
			float mine   = Vector2.Dot(_character.rb.linearVelocity, toThem);
			float theirs = Vector2.Dot(other.rb.linearVelocity, -toThem);
			float now    = Time.time;
			// This character is the pusher when it closes faster than pushPast and at least as
			// fast as they do; a tie goes to this side.
			if (mine > pushPast && mine >= theirs) {
				_pushing  = other;
				_pushedAt = now;
				// Barging needs more than bargeAt times its own top speed. At the default 1.3,
				// that means going faster than its normal top speed.
				_barging  = mine > _character.maxSpeed * bargeAt;
				return;
			}
			if (theirs <= pushPast) {
				return;
			}
			// A contact counts as fresh from a new shover, or after more than a second. Repeated
			// contact inside a second only refreshes the values, with no new stumble or remark.
			bool fresh = now - _shovedAt > 1 || _shover != other;
			_shover   = other;
			_shovedAt = now;
			_shoveWay = -toThem;
			// Their closing speed as a share of their top speed. It scales both the jolt and how
			// fast this one gives way.
			_shove    = Mathf.Clamp01(theirs / Mathf.Max(0.01f, other.maxSpeed));
			if (!fresh) {
				return;
			}
			// A shove faster than bargeAt times the shover's top speed stumbles this character
			// away from them.
			if (theirs > other.maxSpeed * bargeAt) {
				OnStumbled(-toThem);
			}
			if (_brain != null && (theirs > other.maxSpeed * 0.8f || Random.value < 0.3f)) {
				BarkCaller.Remark(_brain, "bumped");
			}
		}

		/// <summary>An NPC shoved past steps sideways out of the shover's way.</summary>
		void GiveWay(Rigidbody2D rb) {
			// Only for NPCs, only in the first 0.45 seconds after a shove, and only while this
			// character is nearly still (speed at most 1).
			float since = Time.time - _shovedAt;
			if (_brain == null || since > 0.45f || _shover == null || _shover.rb == null || rb.linearVelocity.sqrMagnitude > 1) {
				return;
			}
			Vector2 theirWay = _shover.rb.linearVelocity;
			if (theirWay.sqrMagnitude < 0.01f) {
				return;
			}
			theirWay.Normalize();
			Vector2 off = (Vector2)Root.position - (Vector2)_shover.transform.position;
			// Removing the part of the offset along the shover's path leaves the sideways part,
			// which is the way out of their line.
			off -= theirWay * Vector2.Dot(off, theirWay);
			// When this character stands right on the shover's line, it steps to the perpendicular
			// of the shover's heading.
			Vector2 aside = off.sqrMagnitude > 0.0001f ? off.normalized : new Vector2(-theirWay.y, theirWay.x);
			// A half-sine over 0.45 seconds, added each fixed step. A full-strength shove (_shove
			// 1) gives 1.5 times giveWay at the peak.
			rb.linearVelocity += aside * (giveWay * Mathf.Sin(since / 0.45f * Mathf.PI) * (0.5f + _shove));
		}

		void Jostling(float dt, float side) {
			float now     = Time.time;
			bool  pushing = now - _pushedAt < 0.2f && _pushing != null;
			// Pushing holds for 0.2 seconds after the last brush event, so the pose doesn't
			// flicker between contacts.
			_push = Mathf.Lerp(_push, pushing ? 1 : 0, Smooth.Factor(pushing ? 12 : 5, dt));
			Vector2 up    = _body.up;
			Vector2 torso = _body.position;
			if (_push > 0.01f && _pushing != null) {
				Vector2 toThem = (Vector2)_pushing.transform.position - (Vector2)Root.position;
				// The side of the one being pushed. If they are straight above or below, the
				// facing is used, or right when face-on.
				float   toward = Mathf.Abs(toThem.x) > 0.01f ? Mathf.Sign(toThem.x) : side != 0 ? side : 1;
				Vector2 way    = toward > 0 ? Vector2.right : Vector2.left;
				_lean      -= toward * (_barging ? 11 : 6) * _push;
				_drop      += 0.015f * _push;
				_headShift += Vector2.down * (0.01f * _push);
				Vector2 shoulder = Shoulder(_pushing);
				Vector2 chest    = torso + up * 0.06f;
				if (_barging) {
					// Shoulder down, forearms up in front.
					WantHand(toward, chest + way * 0.12f, _push);
					WantHand(-toward, chest + way * 0.05f + up * 0.03f, _push);
				} else {
					// A hand on their shoulder to ease past.
					WantHand(toward, Vector2.Lerp(torso + way * 0.2f, shoulder - way * 0.05f, 0.7f), _push * 0.9f);
					WantHand(-toward, chest - way * 0.04f, _push * 0.6f);
				}
			}
			float since = now - _shovedAt;
			if (since > 2 || _shover == null) {
				return;
			}
			// The jolt is strongest 0.08 seconds after the shove and gone 0.35 seconds either
			// side. A harder shove scales it up by as much as 1.5.
			float jolt = Pulse(since, 0.08f, 0.35f) * (0.5f + _shove);
			float away = Mathf.Abs(_shoveWay.x) > 0.01f ? Mathf.Sign(_shoveWay.x) : 0;
			_lean  -= away * 9 * jolt;
			_shift += _shoveWay.x * 0.03f * jolt;
			Vector2 toShover = (Vector2)_shover.transform.position - (Vector2)Root.position;
			float   hand     = toShover.x < 0 ? -1 : 1;
			WantHand(hand, torso + new Vector2(hand * 0.16f, 0) + up * 0.1f, jolt);
			// A look after whoever it was.
			float glare = Mathf.Clamp01((since - 0.25f) / 0.3f) * Mathf.Clamp01((2 - since) / 0.6f);
			// The glare rises from 0.25 to 0.55 seconds after the shove and fades out between 1.4
			// and 2 seconds.
			if (glare > 0 && toShover.sqrMagnitude > 0.0001f) {
				_headShift += toShover.normalized * (0.025f * glare);
				_headTilt  += (toShover.x < 0 ? 1 : -1) * 6 * glare;
			}
		}

		/// <summary>
		/// True until the emote's length has run out, unless EmotePose or Perform with None has
		/// cleared it first.
		/// </summary>
		public bool Emoting => _emote != Emote.None && Time.time - _emoteAt < _emoteLength;

		/// <summary>
		/// Perform with None cancels any emote. Otherwise it starts the emote now, leading with the
		/// right hand if that hand is free, and remembers any wielded melee weapon for armed
		/// variants.
		/// </summary>
		public void Perform(Emote kind, Vector2 toward) {
			if (kind == Emote.None) {
				_emote = Emote.None;
				return;
			}
			_emote       = kind;
			_emoteAt     = Time.time;
			_emoteLength = Emotes.Length(kind);
			_emoteTo     = toward;
			_emoteSide   = HandFree(1) ? 1 : -1;
			ProceduralWeapon wielded = _character != null ? ProceduralWeapon.Wielded(_character) : null;
			_emoteWeapon = wielded as MeleeWeapon;
			_emoteBare   = _emoteWeapon == null;
		}

		/// <summary>
		/// Only a drawn weapon that is not mid-attack is shown off; a sheathed or swinging one
		/// leaves the hands to do it.
		/// </summary>
		bool EmoteArmed => _emoteWeapon != null && !_emoteWeapon.IsSheathed && !_emoteWeapon.IsAttacking;

		/// <summary>
		/// 0 before from, 1 after to, smooth between. This lets one emote run several stages over
		/// its 0 to 1 progress.
		/// </summary>
		static float Seg(float t, float from, float to) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(from, to, t));

		/// <summary>Bends forward (or back, negative) - side-on a lean, face-on a squash and a dip.</summary>
		void Fold(float side, float degrees) {
			if (side != 0) {
				LeanForward(side, degrees);
				return;
			}
			// Face-on, 40 degrees counts as a full bend. Bending forward squashes by up to 24%,
			// while bending back only squashes by 5% and gives no drop.
			float amount = degrees / 40;
			_squash    *= 1 - (amount > 0 ? 0.24f : 0.05f) * amount;
			_drop      += 0.05f * Mathf.Max(0, amount);
			_headShift += Vector2.down * ((amount > 0 ? 0.09f : 0.03f) * amount);
		}

		/// <summary>A hand for an emote - a busy hand only touches the spot instead.</summary>
		void ShowHand(float hand, Vector2 to, float weight) {
			// A free hand takes the want at 1.5 times the weight. A busy left hand only touches
			// the spot once the weight passes 0.2, and a busy right hand is left alone.
			bool left = hand < 0;
			bool busy = _hands != null && _hands.enabled && (left ? _hands.LeftBusy : _hands.RightBusy);
			if (!busy) {
				WantHand(hand, to, weight * 1.5f);
				return;
			}
			if (left && weight > 0.2f) {
				_hands.Touch(to);
			}
		}

		void EmotePose(float pace, float side) {
			if (_emote == Emote.None) {
				return;
			}
			float t = Time.time - _emoteAt;
			// Moving faster than a quarter of top speed, staggering or guarding cancels the emote
			// outright rather than pausing it.
			if (t >= _emoteLength || pace > 0.25f || _character.IsStaggered || _character.IsGuarding) {
				_emote = Emote.None;
				return;
			}
			float   p      = t / _emoteLength;
			// The fade is at most 0.22 seconds, and shorter for brief emotes: 15% of a 1-second
			// emote is 0.15.
			float   fade   = Mathf.Min(0.22f, _emoteLength * 0.15f);
			float   weight = Mathf.SmoothStep(0, 1, t / fade) * Mathf.SmoothStep(0, 1, (_emoteLength - t) / fade);
			Vector2 up     = _body.up;
			Vector2 right  = _body.right;
			Vector2 torso  = _body.position;
			Vector2 head   = _head != null ? (Vector2)_head.position : torso + up * 0.3f;
			Vector2 front  = FrontOnScreen(side);
			float   hand   = _emoteSide;
			float   facing = side != 0 ? side : hand;
			Vector2 toTarget   = _emoteTo - (Vector2)Root.position;
			// Which side the target is on. Within 0.05 in x it uses the facing, or right when
			// face-on.
			float   targetSide = Mathf.Abs(toTarget.x) > 0.05f ? Mathf.Sign(toTarget.x) : side != 0 ? side : 1;
			// The vertical part is halved before normalising, so pointing up or down the screen
			// reads shallower than pointing sideways.
			Vector2 toward     = toTarget.sqrMagnitude > 0.01f ? new Vector2(toTarget.x, toTarget.y * 0.5f).normalized : front;
			switch (_emote) {
				case Emote.Wave: {
					// Waves with the hand on the target's side if it is free, else the other hand,
					// else the left, which ShowHand turns into a touch.
					float waving = HandFree(targetSide) ? targetSide : HandFree(-targetSide) ? -targetSide : -1;
					// Three full waves over the emote's length.
					float swing  = Mathf.Sin(p * Mathf.PI * 6);
					Vector2 raised = head + up * 0.36f + Vector2.right * (0.24f * waving);
					ShowHand(waving, raised + Vector2.right * (swing * 0.16f) + Vector2.down * (swing * swing * 0.06f), weight);
					_lean     -= swing * 3.5f * weight;
					_shift    += swing * 0.012f * weight;
					_drop     -= 0.025f * weight;
					_headTilt += (waving * 6 - swing * 4) * weight;
					return;
				}
				case Emote.Bow: {
					// Down between 10% and 34%, holding, and back up between 68% and 94%.
					float bow = Seg(p, 0.1f, 0.34f) * (1 - Seg(p, 0.68f, 0.94f));
					Fold(side, 42 * bow);
					_drop     += 0.04f * bow - 0.02f * Pulse(p, 0.07f, 0.07f);
					_headTilt -= side * 22 * bow;
					Vector2 outAt   = torso + right * (0.3f * hand) + up * 0.12f;
					Vector2 onChest = torso + up * 0.04f - right * (0.03f * hand) + front * 0.03f;
					ShowHand(hand, Vector2.Lerp(outAt, onChest, Seg(p, 0.14f, 0.36f)), weight);
					WantHand(-hand, torso - right * (0.2f * hand) - up * 0.1f - front * 0.1f, bow * 1.4f);
					return;
				}
				case Emote.Flourish: {
					Fold(side, -9 * weight);
					_headTilt += facing * 8 * weight;
					if (_emoteBare) {
						float   settle = Seg(p, 0.6f, 0.9f);
						// Two circles over the emote, shrinking to nothing as the hand settles
						// between 60% and 90%.
						Vector2 circle = new Vector2(Mathf.Cos(p * Mathf.PI * 4), Mathf.Sin(p * Mathf.PI * 4) * 0.6f) * (0.2f * (1 - settle));
						Vector2 rest   = torso + up * 0.08f - right * (0.03f * hand);
						ShowHand(hand, Vector2.Lerp(torso + up * 0.2f + front * 0.14f + circle, rest, settle), weight);
						return;
					}
					float swing = Mathf.Sin(p * Mathf.PI * 2);
					WantHand(hand, torso + up * (0.1f + swing * 0.08f) + right * (0.28f * hand), weight * 1.5f);
					return;
				}
				case Emote.Salute: {
					float raise   = Seg(p, 0.1f, 0.2f);
					float snap    = Pulse(p, 0.22f, 0.07f);
					float nod     = Pulse(p, 0.8f, 0.14f);
					_drop      -= 0.03f * weight;
					_squash    *= 1 + 0.05f * weight - 0.07f * snap;
					_headTilt  += side * 8 * weight * (1 - nod);
					Fold(side, 14 * nod);
					_headShift += Vector2.down * (0.03f * nod);
					Vector2 chest = torso + up * 0.09f - right * (0.04f * hand);
					if (EmoteArmed) {
						// The weapon rises and then dips with the closing nod.
						_emoteWeapon.Present(Vector2.up * (0.16f - 0.2f * nod), weight, 90f);
						WantHand(hand, chest, weight * 1.5f);
						return;
					}
					ShowHand(hand, Vector2.Lerp(torso + right * (0.3f * hand) + up * 0.14f, chest, raise), weight);
					return;
				}
				case Emote.Beckon: {
					// The hand curls in three times, from half a unit out to 0.12, lifting in the
					// middle of each curl.
					float   curl = 0.5f - 0.5f * Mathf.Cos(p * Mathf.PI * 6);
					Vector2 at   = torso + up * 0.12f + toward * Mathf.Lerp(0.5f, 0.12f, curl) + up * (0.04f + 0.1f * Mathf.Sin(curl * Mathf.PI));
					ShowHand(hand, at, weight);
					Fold(side, -7 * curl * weight);
					_headShift -= toward * (0.02f * curl * weight);
					_headTilt  += facing * 6 * curl * weight;
					return;
				}
				case Emote.Cheer: {
					float crouch = Pulse(p, 0.08f, 0.09f);
					// Three bounces between 14% and 90%, after a small crouch at 8%.
					float bounce = p > 0.14f && p < 0.9f ? Mathf.Abs(Mathf.Sin(Mathf.InverseLerp(0.14f, 0.9f, p) * Mathf.PI * 3)) * weight : 0;
					_drop      += 0.05f * crouch - 0.09f * bounce;
					_squash    *= 1 - 0.08f * crouch + 0.07f * bounce;
					_headTilt  += (side != 0 ? side * 12 : Mathf.Sin(p * Mathf.PI * 6) * 8) * weight;
					_headShift += Vector2.up * (0.015f * bounce);
					float high = 0.34f + 0.14f * bounce - 0.3f * crouch;
					WantHand(-1, head - right * 0.27f + up * high, weight * 1.5f);
					WantHand(1, head + right * 0.27f + up * high, weight * 1.5f);
					if (EmoteArmed) {
						_emoteWeapon.Present(Vector2.up * (0.34f + 0.12f * bounce), weight, 90f);
					}
					return;
				}
				case Emote.Laugh: {
					float shake = Mathf.Sin(Time.time * 24) * weight;
					// Leans back early (2% to 55%), then folds over (45% to 100%), with a fast
					// shake through both.
					float back  = Seg(p, 0.02f, 0.15f) * (1 - Seg(p, 0.4f, 0.55f));
					float over  = Seg(p, 0.45f, 0.6f) * (1 - Seg(p, 0.85f, 1));
					Fold(side, 24 * over - 12 * back);
					_squash    *= 1 + 0.05f * shake;
					_drop      += 0.02f * Mathf.Abs(shake) + 0.03f * over;
					_headTilt  += side * (14 * back - 10f * over) + (side == 0 ? shake * 6 : 0);
					_headShift += Vector2.up * (0.02f * shake);
					ShowHand(hand, torso - up * 0.03f + front * 0.07f + right * (0.03f * hand) + Vector2.up * (0.015f * shake), weight);
					float slap = Mathf.Abs(Mathf.Sin(Time.time * 12));
					WantHand(-hand, torso - up * (0.16f + 0.06f * slap) - right * (0.13f * hand) + front * 0.05f, over * 1.5f);
					return;
				}
				case Emote.Shrug: {
					// Up between 8% and 28%, down again between 70% and 92%.
					float shrug = Seg(p, 0.08f, 0.28f) * (1 - Seg(p, 0.7f, 0.92f));
					_drop      -= 0.045f * shrug;
					_squash    *= 1 + 0.06f * shrug;
					_headShift += Vector2.down * (0.035f * shrug);
					_headTilt  -= facing * 14 * shrug;
					Vector2 palms = torso + up * (0.16f * shrug - 0.02f) + front * 0.05f;
					WantHand(-1, palms - right * (0.16f + 0.2f * shrug), weight * 1.5f);
					WantHand(1, palms + right * (0.16f + 0.2f * shrug), weight * 1.5f);
					if (EmoteArmed) {
						_emoteWeapon.Present(Vector2.up * 0.1f, shrug, float.NaN);
					}
					return;
				}
			}
		}

		/// <summary>Hands held up out of tall grass, and arms out on slick ground.</summary>
		void Ground(float dt, float pace, float side) {
			// Grass is sampled every 0.15 to 0.25 seconds, and only while moving. Standing still
			// reads as no grass, so the hands come down.
			if (Time.time >= _nextGroundLook) {
				_nextGroundLook = Time.time + Random.Range(0.15f, 0.25f);
				float thicket = pace > 0.05f ? Grass.Thicket(Root.position) : 0;
				// Thicket 0.28 against the default 0.22 gives a want of 0.5, and full at 0.34 or
				// more.
				_grassWant = Mathf.Clamp01((thicket - handsAboveGrass) / 0.12f);
			}
			_grass = Mathf.MoveTowards(_grass, _grassWant, dt * 3);
			Footing footing = _character.Footing;
			float   slick   = footing != null ? Mathf.InverseLerp(carefulAt, 1, footing.Slip) : 0;
			// Walking on slick ground it goes fully careful. Standing or sprinting keeps only 40%
			// of it.
			_careful = Mathf.MoveTowards(_careful, pace > 0.03f && !_character.IsSprinting ? slick : slick * 0.4f, dt * 3);
			Vector2 up    = _body.up;
			Vector2 torso = _body.position;
			if (_grass > 0.01f) {
				// Hands rise and fall against each other with the stride, one up as the other goes
				// down.
				float swing = _legs != null ? _legs.Stride * 0.02f : 0;
				WantHand(-1, torso + new Vector2(-0.17f, swing) + up * 0.04f, _grass * 0.7f);
				WantHand(1, torso + new Vector2(0.17f, -swing) + up * 0.06f, _grass * 0.7f);
			}
			if (_careful < 0.01f) {
				return;
			}
			// Perlin noise mapped from 0..1 to -1..1, so the wobble drifts smoothly instead of
			// jittering.
			float wobble = (Mathf.PerlinNoise(Time.time * 2.3f, 7.1f) - 0.5f) * 2;
			_lean += wobble * 5 * _careful;
			LeanForward(side, -2 * _careful);
			_drop += 0.02f * _careful;
			WantHand(-1, torso + new Vector2(-0.24f, 0.02f - wobble * 0.04f), _careful * 0.85f);
			WantHand(1, torso + new Vector2(0.24f, 0.02f + wobble * 0.04f), _careful * 0.85f);
		}

		/// <summary>Neck twitching, stretching, whatever the lucky one came out as.</summary>
		enum Fidget {
			/// <summary>
			/// None means no fidget is playing. PickFidget's roll starts after it, so it is never
			/// picked.
			/// </summary>
			None,
			LookAround,
			ShiftWeight,
			Stretch,
			Scratch,
			Sigh,
			ScratchArm,
			RubNeck,
			CrackNeck,
			RollShoulders,
			BrushOff,
			HandsOnHips,
			CrossArms,
			LookAtHands,
			Yawn,
			BlowOnHands,
			RubHands,
			WipeBrow,
			Cough,
			AdjustBelt,
			LookUp,
		}

		/// <summary>What it does with its hands while it talks.</summary>
		enum Gesture {
			/// <summary>
			/// Rest is chosen only as a pause after another gesture. The random pick for a new
			/// gesture runs from Palm to Beat.
			/// </summary>
			Rest,
			Palm,
			Spread,
			Point,
			Count,
			Shrug,
			Chest,
			Beat,
		}

		/// <summary>
		/// Picks and plays idle fidgets. One plays only after idling long enough and once the gap
		/// since the last one has passed, and any movement, combat, other pose or chat ends it at
		/// once.
		/// </summary>
		void Fidgets(float dt, float pace, float side) {
			bool isPlayer = _character is PlayerMovement;
			bool tending  = _hands != null && _hands.Tending;
			// Idle means almost still, not tending with the hands, not in any fight or other pose,
			// and for an NPC without a target.
			bool idle     = fidgets && !tending && pace < 0.05f && !_character.IsStaggered && !_character.IsGuarding &&
			                _crouch < 0.1f && _winded < 0.1f && _cower < 0.1f && !Occupied &&
			                (_brain == null || _brain.Target == null);
			// Being out of breath leaves it hot for 25 seconds, which is what lets WipeBrow be
			// picked.
			if (_winded > 0.3f) {
				_hotUntil = Time.time + 25;
			}
			_idleFor = idle ? _idleFor + dt : 0;
			if (!idle) {
				_fidget = Fidget.None;
				return;
			}
			if (_fidget == Fidget.None) {
				// The player waits the longer idleBefore.y, others the shorter x. Both also wait
				// out the fidget gap.
				if (_idleFor < (isPlayer ? idleBefore.y : idleBefore.x) || Time.time < _nextFidget) {
					return;
				}
				_fidget       = PickFidget();
				_fidgetStart  = Time.time;
				_fidgetLength = LengthOf(_fidget);
				_fidgetSide   = Random.value < 0.5f ? -1 : 1;
				// If the chosen hand is busy but the other is free, it uses the other.
				if (!HandFree(_fidgetSide) && HandFree(-_fidgetSide)) {
					_fidgetSide = -_fidgetSide;
				}
			}
			float t = Time.time - _fidgetStart;
			float p = t / _fidgetLength;
			if (p >= 1) {
				_fidget     = Fidget.None;
				_nextFidget = Time.time + Random.Range(fidgetEvery.x, fidgetEvery.y);
				return;
			}
			// Fades over at most 0.4 seconds, or 30% of a short fidget.
			float   fade  = Mathf.Min(0.4f, _fidgetLength * 0.3f);
			float   w     = Mathf.SmoothStep(0, 1, t / fade) * Mathf.SmoothStep(0, 1, (_fidgetLength - t) / fade);
			Vector2 up    = _body.up;
			Vector2 right = _body.right;
			Vector2 torso = _body.position;
			Vector2 head  = _head != null ? (Vector2)_head.position : torso + up * 0.3f;
			Vector2 front = FrontOnScreen(side);
			float   hand  = _fidgetSide;
			switch (_fidget) {
				case Fidget.LookAround: {
					float look = Mathf.Sin(p * Mathf.PI * 2) * hand;
					_headShift += Vector2.right * (look * 0.025f) * w;
					_headTilt  += look * 8 * w;
					return;
				}
				case Fidget.ShiftWeight:
					_shift += hand * 0.025f * w;
					_lean  += hand * 3 * w;
					_drop  += 0.01f * w;
					return;
				case Fidget.Stretch:
					_drop     -= 0.03f * w;
					_squash   *= 1 + 0.04f * w;
					_headTilt += hand * 6 * w;
					Want(ref _leftTarget,  ref _leftWeight,  head - right * 0.09f + up * 0.16f, w);
					Want(ref _rightTarget, ref _rightWeight, head + right * 0.09f + up * 0.16f, w);
					return;
				case Fidget.Scratch:
					_headTilt -= hand * 7 * w;
					WantHand(hand, head + right * (0.08f * hand) + up * 0.02f + Vector2.up * (Mathf.Sin(Time.time * 30) * 0.01f), w);
					return;
				case Fidget.Sigh: {
					// The breath goes in over 45%, then out past rest to -0.4, so the chest sinks
					// a little below normal at the end.
					float breath = p < 0.45f ? Mathf.SmoothStep(0, 1, p / 0.45f) : Mathf.SmoothStep(1, -0.4f, (p - 0.45f) / 0.55f);
					_squash *= 1 + 0.035f * breath;
					_drop   += -0.012f * breath;
					return;
				}
				case Fidget.ScratchArm:
					_headTilt -= hand * 4 * w;
					WantHand(hand, torso - right * (0.1f * hand) + up * (0.04f + Mathf.Sin(Time.time * 22) * 0.018f), w);
					return;
				case Fidget.RubNeck:
					_headTilt  += Mathf.Sin(p * Mathf.PI * 3) * 9 * w;
					_headShift += Vector2.down * (0.008f * w);
					WantHand(hand, head - up * 0.07f + right * (0.035f * hand) + Vector2.up * (Mathf.Sin(Time.time * 9) * 0.008f), w);
					return;
				case Fidget.CrackNeck:
					// A tilt one way 30% of the way in, then the other way at 68%.
					_headTilt += hand * 15 * (Pulse(p, 0.3f, 0.12f) - Pulse(p, 0.68f, 0.12f));
					return;
				case Fidget.RollShoulders: {
					float roll = p * Mathf.PI * 4;
					_drop   += Mathf.Sin(roll) * 0.012f * w;
					_squash *= 1 + Mathf.Sin(roll + 1.2f) * 0.022f * w;
					_lean   += Mathf.Sin(roll * 0.5f) * 2 * w;
					return;
				}
				case Fidget.BrushOff: {
					// 2.2 downward strokes over the fidget, each starting again from the top.
					float   stroke = Mathf.SmoothStep(0, 1, Mathf.Repeat(p * 2.2f, 1));
					Vector2 from   = torso + up * 0.1f - right * (0.05f * hand);
					Vector2 to     = torso - up * 0.12f + right * (0.02f * hand);
					_headShift += Vector2.down * (0.012f * w);
					WantHand(hand, Vector2.Lerp(from, to, stroke), w);
					return;
				}
				case Fidget.HandsOnHips:
					LeanForward(side, -3 * w);
					Want(ref _leftTarget,  ref _leftWeight,  torso - up * 0.06f - right * 0.13f, w);
					Want(ref _rightTarget, ref _rightWeight, torso - up * 0.06f + right * 0.13f, w);
					return;
				case Fidget.CrossArms:
					_shift += hand * 0.012f * w;
					Want(ref _leftTarget,  ref _leftWeight,  torso + up * 0.03f + right * 0.05f, w);
					Want(ref _rightTarget, ref _rightWeight, torso + up * 0.05f - right * 0.05f, w);
					return;
				case Fidget.LookAtHands: {
					_headShift += Vector2.down * (0.016f * w);
					_headTilt  -= (side != 0 ? side : hand) * 9 * w;
					float turn = Mathf.Sin(p * Mathf.PI * 3) * 0.012f;
					Want(ref _leftTarget,  ref _leftWeight,  torso + front * 0.1f + up * 0.02f - right * (0.03f + turn), w);
					Want(ref _rightTarget, ref _rightWeight, torso + front * 0.1f + up * 0.02f + right * (0.03f + turn), w);
					return;
				}
				case Fidget.Yawn: {
					float yawn = Pulse(p, 0.45f, 0.35f);
					_headTilt += (side != 0 ? side : hand) * 13 * yawn;
					_squash   *= 1 + 0.04f * yawn;
					_drop     -= 0.012f * yawn;
					WantHand(hand, head + front * 0.035f - up * 0.02f, w);
					WantHand(-hand, head - right * (0.1f * hand) + up * 0.12f, yawn * 0.7f);
					return;
				}
				case Fidget.BlowOnHands:
					_headShift += Vector2.down * (0.01f * w);
					_squash    *= 1 + Mathf.Sin(p * Mathf.PI * 4) * 0.015f * w;
					Want(ref _leftTarget,  ref _leftWeight,  head - up * 0.04f + front * 0.04f - right * 0.015f, w);
					Want(ref _rightTarget, ref _rightWeight, head - up * 0.04f + front * 0.04f + right * 0.015f, w);
					return;
				case Fidget.RubHands: {
					float rub = Mathf.Sin(Time.time * 14) * 0.022f;
					_drop += 0.006f * w;
					Want(ref _leftTarget,  ref _leftWeight,  torso + front * 0.07f + up * 0.02f + right * (rub - 0.012f), w);
					Want(ref _rightTarget, ref _rightWeight, torso + front * 0.07f + up * 0.02f + right * (0.012f - rub), w);
					return;
				}
				case Fidget.WipeBrow: {
					float   wipe  = Mathf.SmoothStep(0, 1, Mathf.Clamp01(p / 0.6f));
					Vector2 brow  = head + up * 0.05f + right * Mathf.Lerp(0.07f * hand, -0.05f * hand, wipe);
					Vector2 flick = torso + right * (0.18f * hand) - up * 0.02f;
					_headShift += Vector2.down * (0.01f * w);
					// The hand wipes across the brow over the first 60%, then flicks out to the
					// side over the next 25%.
					WantHand(hand, p < 0.6f ? brow : Vector2.Lerp(brow, flick, Mathf.SmoothStep(0, 1, (p - 0.6f) / 0.25f)), w);
					return;
				}
				case Fidget.Cough: {
					float cough = Pulse(p, 0.25f, 0.07f) + Pulse(p, 0.45f, 0.07f) + Pulse(p, 0.65f, 0.08f);
					LeanForward(side, 7 * cough);
					_drop      += 0.016f * cough;
					_headShift += Vector2.down * (0.012f * cough);
					WantHand(hand, head + front * 0.04f - up * 0.035f, w);
					return;
				}
				case Fidget.AdjustBelt: {
					float tug = Pulse(p, 0.35f, 0.1f) + Pulse(p, 0.6f, 0.1f);
					_drop      += 0.01f * tug;
					_headShift += Vector2.down * (0.012f * w);
					Want(ref _leftTarget,  ref _leftWeight,  torso - up * (0.1f + 0.02f * tug) - right * 0.07f, w);
					Want(ref _rightTarget, ref _rightWeight, torso - up * (0.1f + 0.02f * tug) + right * 0.07f, w);
					return;
				}
				case Fidget.LookUp:
					if (side != 0) {
						_headTilt += side * 16 * w;
						return;
					}
					_headShift += Vector2.up * (0.012f * w);
					return;
			}
		}

		/// <summary>Picks a fidget, weighted by the weather, the hour, how wet and hot it is and which hands are free.</summary>
		Fidget PickFidget() {
			// Weights each fidget by the situation here and now. Rain and snow count only
			// outdoors, and fidgets that need hands are ruled out when those hands are busy.
			WeatherSystem weather = WeatherSystem.Instance;
			WorldClock    clock   = WorldClock.Instance;
			bool  outside = !InteriorZone.Covers(Root.position);
			float wet     = WetnessNow;
			float night   = clock != null ? clock.Night01 : 0;
			float snow    = weather != null && outside ? weather.Snow : 0;
			float rain    = weather != null && outside ? weather.Rain : 0;
			// Cold is the strongest of snow, wetness × 0.8 and night × 0.35. Night alone never
			// makes it colder than 0.35.
			float cold    = Mathf.Clamp01(Mathf.Max(snow, Mathf.Max(wet * 0.8f, night * 0.35f)));
			float hot     = Time.time < _hotUntil ? 1 : 0;
			bool  hands   = HandFree(-1) || HandFree(1);
			bool  both    = HandFree(-1) && HandFree(1);
			Array.Clear(_fidgetOdds, 0, _fidgetOdds.Length);

			// Zero odds when a needed hand, or both hands, are not free; otherwise the odds,
			// floored at 0.
			void Odds(Fidget fidget, float odds, bool needsHands = false, bool needsBoth = false) {
				_fidgetOdds[(int)fidget] = needsBoth && !both || needsHands && !hands ? 0 : Mathf.Max(0, odds);
			}

			Odds(Fidget.LookAround, 1.4f);
			Odds(Fidget.ShiftWeight, 1.4f);
			Odds(Fidget.Sigh, 0.7f + night * 0.3f);
			Odds(Fidget.CrackNeck, 0.5f);
			Odds(Fidget.RollShoulders, 0.6f);
			Odds(Fidget.LookUp, 0.35f + rain * 0.6f);
			Odds(Fidget.Stretch, 0.4f + night * 0.4f, needsBoth: true);
			Odds(Fidget.Scratch, 0.8f, needsHands: true);
			Odds(Fidget.ScratchArm, 0.6f, needsHands: true);
			Odds(Fidget.RubNeck, 0.6f, needsHands: true);
			Odds(Fidget.BrushOff, 0.5f + wet * 0.8f, needsHands: true);
			Odds(Fidget.HandsOnHips, 0.7f, needsBoth: true);
			Odds(Fidget.CrossArms, 0.8f + cold * 1.2f, needsBoth: true);
			Odds(Fidget.LookAtHands, 0.35f, needsBoth: true);
			Odds(Fidget.Yawn, night * 1.6f, needsHands: true);
			Odds(Fidget.BlowOnHands, cold * 1.6f, needsBoth: true);
			Odds(Fidget.RubHands, cold * 1.4f, needsBoth: true);
			Odds(Fidget.WipeBrow, hot * 2, needsHands: true);
			Odds(Fidget.Cough, 0.25f + cold * 0.4f, needsHands: true);
			Odds(Fidget.AdjustBelt, 0.4f, needsBoth: true);

			// Not the same one twice running, mostly.
			if (_lastFidget != Fidget.None) {
				// Cut to 15%, so a repeat is unlikely but still possible.
				_fidgetOdds[(int)_lastFidget] *= 0.15f;
			}
			float total = 0;
			foreach (float odds in _fidgetOdds) {
				total += odds;
			}
			// A weighted roll. If LookAround and ShiftWeight both weigh 1.4 and the roll is 2.0,
			// it is still 0.6 after LookAround and -0.8 after ShiftWeight, so ShiftWeight is
			// chosen.
			float roll = Random.value * total;
			for (int i = 1; i < FidgetCount; i++) {
				roll -= _fidgetOdds[i];
				if (roll <= 0 && _fidgetOdds[i] > 0) {
					return _lastFidget = (Fidget)i;
				}
			}
			// Reached only if the roll is never used up, as when every weight is zero; LookAround
			// is then the default.
			return _lastFidget = Fidget.LookAround;
		}

		/// <summary>
		/// Holding poses last longest, at 3.5 to 7 seconds. Quick ones like a cough last about a
		/// second.
		/// </summary>
		static float LengthOf(Fidget fidget) {
			switch (fidget) {
				case Fidget.HandsOnHips:
				case Fidget.CrossArms:
					return Random.Range(3.5f, 7f);
				case Fidget.BlowOnHands:
				case Fidget.RubHands:
				case Fidget.LookUp:
					return Random.Range(2f, 3.2f);
				case Fidget.Cough:
					return Random.Range(1.1f, 1.4f);
				case Fidget.CrackNeck:
					return Random.Range(1.2f, 1.6f);
				default:
					return Random.Range(1.4f, 2.4f);
			}
		}

		/// <summary>A smooth bump, 1 at <paramref name="at"/> and 0 further than <paramref name="width"/> from it.</summary>
		static float Pulse(float t, float at, float width) {
			// At 0.5 with width 0.4, t = 0.7 is half the width away, which gives 0.5. At 0.9 or
			// beyond it is 0.
			float off = Mathf.Abs(t - at) / width;
			return off >= 1 ? 0 : 0.5f + 0.5f * Mathf.Cos(off * Mathf.PI);
		}

		/// <summary>Which way is in front of it on screen.</summary>
		Vector2 FrontOnScreen(float side) {
			if (side == 0) {
				// Face-on, the front is up the screen only when facing up, and down otherwise. It
				// is kept short, at 0.4, so face-on reaches stay near the body.
				return _character.LastDirection == Dir.Up ? Vector2.up * 0.4f : Vector2.down * 0.4f;
			}
			return new Vector2(side, 0);
		}

		/// <summary>
		/// The left hand is not free when busy or put away, the right only when busy. With no hands
		/// component, or a disabled one, both count as free.
		/// </summary>
		bool HandFree(float side) {
			if (side < 0) {
				return _hands == null || !_hands.enabled || !_hands.LeftBusy && !_hands.LeftAway;
			}
			return _hands == null || !_hands.enabled || !_hands.RightBusy;
		}

		/// <summary>
		/// Any side that isn't negative, 0 included, goes to the right hand.
		/// </summary>
		void WantHand(float side, Vector2 to, float strength) {
			if (side < 0) {
				Want(ref _leftTarget, ref _leftWeight, to, strength);
			} else {
				Want(ref _rightTarget, ref _rightWeight, to, strength);
			}
		}

		/// <summary>
		/// Looks the component up again while it is missing, so a Wetness added later is picked up.
		/// </summary>
		float WetnessNow {
			get {
				if (_wetness == null) {
					_wetness = Root.GetComponent<Wetness>();
				}
				return _wetness != null ? _wetness.Value : 0;
			}
		}

		/// <summary>Arms in and a little sideways through a narrow gap.</summary>
		void Squeezing(float dt, float pace) {
			// Probes for a narrow gap on a throttled schedule, spreading the work out when many
			// characters are asking, and eases the squeeze toward the last result.
			if (Time.time >= _nextSqueezeLook) {
				// Only while moving and not rolling, and off screen only when unsteady enough to
				// need it.
				bool may = pace > 0.05f && !_character.IsRolling && (!Unseen() || Needy(Unsteadiness));
				// When probing isn't allowed, it reschedules and clears the want without using a
				// look. When a look is refused, it keeps the old want and tries again next frame.
				if (!may || TakeLook(false)) {
					_nextSqueezeLook = Time.time + Random.Range(0.08f, 0.14f) * Pressure(false);
					_squeezeWant     = may ? Squeeze() : 0;
				}
			}
			_squeeze = Mathf.MoveTowards(_squeeze, _squeezeWant, dt * 5);
			if (_squeeze < 0.01f) {
				return;
			}
			Vector2 up     = _body.up;
			Vector2 torso  = _body.position;
			float   stride = _legs != null ? _legs.Stride : 0;
			_narrow    *= 1 - 0.12f * _squeeze;
			_drop      += 0.02f * _squeeze;
			_headShift += Vector2.down * (0.012f * _squeeze);
			_lean      += stride * 3 * _squeeze;
			WantHand(-1, torso + new Vector2(-0.05f, 0) + up * 0.05f, _squeeze * 0.8f);
			WantHand(1, torso + new Vector2(0.05f, 0) + up * 0.08f, _squeeze * 0.8f);
		}

		/// <summary>
		/// Measures the free space on both sides across the direction of travel, at chest height.
		/// </summary>
		float Squeeze() {
			Vector2 going = _character.rb != null ? _character.rb.linearVelocity : Vector2.zero;
			if (going.sqrMagnitude < 0.01f) {
				return 0;
			}
			Vector2 feet = Root.position;
			HeightVolume.HittableNear(feet, squeezeGap * 0.6f + 0.1f, Near);
			if (Near.Count == 0) {
				return 0;
			}
			// The standing height plus however far the body sits above that, at least 0.25.
			float   chest  = _character.standingHeight + Mathf.Max(0.25f, _body.position.y - feet.y - _character.standingHeight);
			Vector2 ahead  = going.normalized;
			Vector2 across = new Vector2(-ahead.y, ahead.x);
			float   left   = Clearance(feet, across, chest);
			float   right  = Clearance(feet, -across, chest);
			if (left < 0 || right < 0) {
				return 0;
			}
			// Left 0.25 plus right 0.29 is 0.54 against a gap of 0.8. That gives (0.8 - 0.54) /
			// 0.3, about 0.87. A gap 0.3 narrower than squeezeGap or more squeezes fully.
			return Mathf.Clamp01((squeezeGap - (left + right)) / 0.3f);
		}

		/// <summary>How far to the nearest wall that way at chest height, or -1 if none within reach.</summary>
		float Clearance(Vector2 from, Vector2 way, float chest) {
			// Steps out 0.04 at a time from 0.05, so a wall is found to within 0.04. Beyond 0.6 of
			// squeezeGap the side counts as open.
			for (float dist = 0.05f; dist <= squeezeGap * 0.6f; dist += 0.04f) {
				if (HeightVolume.SolidAmong(Near, from + way * dist, chest) != null) {
					return dist;
				}
			}
			return -1;
		}

		/// <summary>
		/// Probes every 0.08 to 0.13 seconds when calm and not rolling or staggered, but not within
		/// 1.5 seconds of the last startle.
		/// </summary>
		void NearMisses(float dt, float side) {
			if (Time.time >= _nextMissLook && Time.time - _startleAt > 1.5f) {
				_nextMissLook = Time.time + Random.Range(0.08f, 0.13f);
				if (!_character.IsRolling && !_character.IsStaggered && Calm) {
					LookForNearMiss();
				}
			}
			float since = Time.time - _startleAt;
			if (since > 0.8f) {
				return;
			}
			// The flinch is sharpest 0.06 seconds in and lasts up to 0.66 seconds, scaled by the
			// startle size.
			float   flinch = Pulse(since, 0.06f, 0.6f) * _startleSize;
			Vector2 toIt   = (_startleFrom - (Vector2)Root.position).normalized;
			// The sign of the threat's side. Nothing comes in sideways when the threat is straight
			// above or below.
			float   away   = Mathf.Abs(toIt.x) > 0.05f ? Mathf.Sign(toIt.x) : 0;
			_lean      += away * 10f * flinch;
			_shift     -= toIt.x * 0.03f * flinch;
			_drop      += 0.035f * flinch;
			_headShift -= toIt * (0.02f * flinch);
			Vector2 up    = _body.up;
			Vector2 guard = (Vector2)_body.position + toIt * 0.15f + up * 0.14f;
			WantHand(-1, guard + new Vector2(-0.06f, 0), flinch * 1.1f);
			WantHand(1, guard + new Vector2(0.06f, 0.02f), flinch * 1.1f);
		}

		/// <summary>
		/// Checks characters within 1.6 units first, then stirs of size 0.5 or more within 2.5
		/// units. The first one found to miss ends the search, so at most one startle comes from
		/// each probe.
		/// </summary>
		void LookForNearMiss() {
			Vector2 at   = Root.position;
			Vector2 mine = _character.rb != null ? _character.rb.linearVelocity : Vector2.zero;
			foreach (Character other in Character.All) {
				if (other == null || other == _character || !other.IsAlive || other.rb == null) {
					continue;
				}
				Vector2 offset = (Vector2)other.transform.position - at;
				if (offset.sqrMagnitude <= 1.6f * 1.6f && Misses(offset, other.rb.linearVelocity, mine, 0, false)) {
					return;
				}
			}
			foreach (Wake.Stir stir in Wake.All) {
				Vector2 offset = stir.at - at;
				if (stir.size >= 0.5f && offset.sqrMagnitude <= 2.5f * 2.5f && offset.sqrMagnitude >= 0.02f &&
				    Misses(offset, stir.way * stir.speed, mine, stir.size * 0.5f, true)) {
					return;
				}
			}
		}

		/// <summary>Whether something this far off, going this fast, is about to go close past - and if so, flinches.</summary>
		bool Misses(Vector2 offset, Vector2 theirs, Vector2 mine, float bulk, bool horse) {
			// How fast the other comes toward this character, from their velocity alone. Running
			// away from something fast doesn't lessen it.
			float   closing  = -Vector2.Dot(theirs, offset.normalized);
			Vector2 relative = theirs - mine;
			if (closing < missSpeed) {
				return false;
			}
			// Time of closest approach for the relative motion. It has to fall in the next 0.45
			// seconds.
			float when = -Vector2.Dot(offset, relative) / relative.sqrMagnitude;
			if (when < 0 || when > 0.45f) {
				return false;
			}
			// Distance at closest approach, minus the mover's bulk. A horse-sized stir can pass
			// further off and still count.
			if ((offset + relative * when).magnitude - bulk > missBy) {
				return false;
			}
			_startleAt   = Time.time;
			_startleFrom = (Vector2)Root.position + offset;
			// 0.5 at exactly missSpeed, up to 1 at two units per second faster. Closing at 4.8
			// against 3.8 gives 0.75.
			_startleSize = Mathf.Clamp01(0.5f + (closing - missSpeed) / 4);
			Vector2 line  = relative.normalized;
			// The offset with its part along the line removed, then reversed, points away from
			// where the other passes.
			Vector2 aside = -(offset - line * Vector2.Dot(offset, line));
			_startleAway = aside.sqrMagnitude > 0.0001f ? aside.normalized : new Vector2(-line.y, line.x);
			if (_brain != null) {
				BarkCaller.Remark(_brain, horse ? "near_miss_horse" : "near_miss");
			}
			return true;
		}

		/// <summary>
		/// Only NPCs hop aside. It is a half-sine of velocity over 0.3 seconds, added each fixed
		/// step.
		/// </summary>
		void HopAside(Rigidbody2D rb) {
			float since = Time.time - _startleAt;
			if (_brain == null || since > 0.3f) {
				return;
			}
			rb.linearVelocity += _startleAway * (hopAside * _startleSize * Mathf.Sin(since / 0.3f * Mathf.PI));
		}

		/// <summary>
		/// True while this NPC speaks or listens; always false for the player.
		/// </summary>
		bool Chatting => _brain != null && (_brain.Speaking || _brain.Listening);

		/// <summary>
		/// Leaving a conversation clears the listening habit, so the next conversation rolls a new
		/// one.
		/// </summary>
		void Talking(float dt, float side) {
			if (!Chatting) {
				_listenHabit = -1;
				return;
			}
			NpcBrain other = _brain.TalkingWith;
			if (other == null) {
				return;
			}
			Vector2 up     = _body.up;
			Vector2 right  = _body.right;
			Vector2 torso  = _body.position;
			Vector2 head   = _head != null ? (Vector2)_head.position : torso + up * 0.3f;
			Vector2 toThem = (Vector2)other.transform.position - (Vector2)Root.position;
			Vector2 to     = new Vector2(toThem.x, toThem.y * 0.5f).normalized;
			// Five habits; 3 and 4 add no arm pose in Listen.
			if (_listenHabit < 0) {
				_listenHabit = Random.Range(0, 5);
			}
			// A laugh fades out over 1.3 seconds after the brain's LaughedAt time.
			float laugh = Mathf.Clamp01(1 - (Time.time - _brain.LaughedAt) / 1.3f);
			if (laugh > 0) {
				float shake = Mathf.Sin(Time.time * 26) * laugh;
				_squash   *= 1 + 0.02f * shake;
				_drop     += 0.006f * Mathf.Abs(shake);
				_headTilt += (side != 0 ? side : 1) * 8 * laugh;
			}
			if (_brain.Speaking) {
				Speak(side, up, right, torso, head, to);
				return;
			}
			Listen(side, up, right, torso);
		}

		/// <summary>
		/// Rolls a new gesture each time the last one ends. Its pose fades in and out, and the head
		/// keeps a small bob as it talks.
		/// </summary>
		void Speak(float side, Vector2 up, Vector2 right, Vector2 torso, Vector2 headAt, Vector2 to) {
			float t = Time.time - _gestureStart;
			if (t >= _gestureLength) {
				Gesture last = _gesture;
				// After a gesture there is a 35% chance of a rest. Otherwise a gesture is drawn
				// evenly from Palm to Beat, which may repeat the last one.
				_gesture       = last != Gesture.Rest && Random.value < 0.35f ? Gesture.Rest : (Gesture)Random.Range((int)Gesture.Palm, (int)Gesture.Beat + 1);
				_gestureStart  = Time.time;
				_gestureLength = _gesture == Gesture.Rest ? Random.Range(0.5f, 1.4f) : Random.Range(0.8f, 1.8f);
				// Right-handed 60% of the time, or whenever the left hand is busy, provided the
				// right is free; otherwise left.
				_gestureSide   = HandFree(1) && (Random.value < 0.6f || !HandFree(-1)) ? 1 : -1;
				t              = 0;
			}
			float   p     = t / _gestureLength;
			float   fade  = Mathf.Min(0.25f, _gestureLength * 0.3f);
			float   w     = Mathf.SmoothStep(0, 1, t / fade) * Mathf.SmoothStep(0, 1, (_gestureLength - t) / fade);
			float   hand  = _gestureSide;
			Vector2 chest = torso + up * 0.06f;
			float   bob   = Mathf.Sin(Time.time * 9);
			_headTilt += bob * 1.5f + (side != 0 ? side : 0) * 2;
			switch (_gesture) {
				case Gesture.Palm:
					WantHand(hand, chest + to * 0.15f + right * (0.05f * hand) + up * (bob * 0.008f), w);
					return;
				case Gesture.Spread:
					Want(ref _leftTarget,  ref _leftWeight,  chest + to * 0.1f - right * 0.12f, w);
					Want(ref _rightTarget, ref _rightWeight, chest + to * 0.1f + right * 0.12f, w);
					return;
				case Gesture.Point: {
					float jab = Pulse(p, 0.35f, 0.15f) + Pulse(p, 0.65f, 0.15f);
					WantHand(hand, chest + up * 0.03f + to * (0.18f + 0.04f * jab), w);
					return;
				}
				case Gesture.Count: {
					Vector2 fingers = chest + to * 0.08f + up * 0.03f;
					WantHand(hand, fingers + right * (0.02f * hand), w);
					WantHand(-hand, fingers - right * (0.02f * hand) + up * (Mathf.Repeat(p * 3, 1) * 0.02f), w);
					return;
				}
				case Gesture.Shrug: {
					float shrug = Pulse(p, 0.5f, 0.4f);
					_drop     -= 0.015f * shrug;
					_headTilt += (side != 0 ? -side : 1) * 6 * shrug;
					Want(ref _leftTarget,  ref _leftWeight,  torso - up * 0.04f + to * 0.06f - right * 0.14f, w);
					Want(ref _rightTarget, ref _rightWeight, torso - up * 0.04f + to * 0.06f + right * 0.14f, w);
					return;
				}
				case Gesture.Chest:
					WantHand(hand, chest + right * (0.02f * hand), w);
					LeanForward(side, 2 * w);
					return;
				case Gesture.Beat: {
					float beat = Mathf.Abs(Mathf.Sin(p * Mathf.PI * 3));
					WantHand(hand, chest + to * 0.12f + up * (0.05f - 0.07f * beat), w);
					return;
				}
			}
		}

		void Listen(float side, Vector2 up, Vector2 right, Vector2 torso) {
			// A double nod every 1.5 to 4 seconds. The second nod comes at 65% of 0.6 seconds and
			// is 70% as deep.
			if (Time.time >= _nextNod) {
				_nextNod = Time.time + Random.Range(1.5f, 4f);
				_nodAt   = Time.time;
			}
			float t = (Time.time - _nodAt) / 0.6f;
			if (t < 1) {
				float nod = Pulse(t, 0.25f, 0.2f) + Pulse(t, 0.65f, 0.2f) * 0.7f;
				_headShift += Vector2.down * (0.012f * nod);
				_headTilt  -= (side != 0 ? side : 0) * 6 * nod;
			}
			switch (_listenHabit) {
				case 0: // arms folded
					Want(ref _leftTarget,  ref _leftWeight,  torso + up * 0.03f + right * 0.05f, 0.9f);
					Want(ref _rightTarget, ref _rightWeight, torso + up * 0.05f - right * 0.05f, 0.9f);
					break;
				case 1: // hands on hips
					Want(ref _leftTarget,  ref _leftWeight,  torso - up * 0.06f - right * 0.13f, 0.9f);
					Want(ref _rightTarget, ref _rightWeight, torso - up * 0.06f + right * 0.13f, 0.9f);
					break;
				case 2: // weight on one leg
					_shift += 0.015f;
					_lean  += 2;
					break;
			}
			_headTilt += Mathf.Sin(Time.time * 0.7f) * 3;
		}

		/// <summary>
		/// Stamps the greeting. It only waves when a hand is free; otherwise Greeting gives a nod.
		/// </summary>
		public void Greet(Vector2 at, bool wave) {
			_greetAt   = Time.time;
			_greetWave = wave && (HandFree(1) || HandFree(-1));
			_greetTo   = at;
		}

		void Greeting(float side) {
			// A wave lasts 1.6 seconds and a nod 0.9. Occupied counts 1.6 seconds either way.
			float length = _greetWave ? 1.6f : 0.9f;
			float t      = (Time.time - _greetAt) / length;
			if (t >= 1) {
				return;
			}
			float   w      = Mathf.SmoothStep(0, 1, t / 0.2f) * Mathf.SmoothStep(0, 1, (1 - t) / 0.2f);
			Vector2 up     = _body.up;
			Vector2 torso  = _body.position;
			// Mathf.Sign returns 1 for zero, so someone straight above or below is treated as
			// being to the right.
			float   toward = Mathf.Sign(_greetTo.x - Root.position.x);
			if (_greetWave) {
				float   hand   = HandFree(toward) ? toward : -toward;
				Vector2 raised = torso + up * 0.38f + Vector2.right * (0.12f * hand);
				WantHand(hand, raised + Vector2.right * (Mathf.Sin(t * Mathf.PI * 6) * 0.04f), w);
				_headTilt += (side != 0 ? side : 0) * 3 * w;
				return;
			}
			// Just a nod.
			float nod = Pulse(t, 0.4f, 0.3f);
			_headShift += Vector2.down * (0.016f * nod);
			LeanForward(side, 5 * nod);
		}

		/// <summary>Points at something, and then, if given somewhere to go, beckons that way.</summary>
		public void Signal(Vector2 at, Vector2? beckon) {
			// An inactive character ignores the signal entirely, rather than keeping it for later.
			if (!Active) {
				return;
			}
			_signalAt = Time.time;
			_signalTo = at;
			_beckonTo = beckon;
		}

		void Signalling(float side) {
			float t      = Time.time - _signalAt;
			// Pointing takes 1.1 seconds; a beckon adds 0.9 seconds after it.
			float length = _beckonTo.HasValue ? 2f : 1.1f;
			if (t >= length) {
				return;
			}
			Vector2 up       = _body.up;
			Vector2 shoulder = (Vector2)_body.position + up * 0.12f;
			// Left hand if it is free, otherwise right, even if the right is busy too.
			float   hand     = HandFree(-1) ? -1 : 1;
			if (t < 1.1f) {
				float   w    = Mathf.SmoothStep(0, 1, t / 0.15f) * Mathf.SmoothStep(0, 1, (1.1f - t) / 0.2f);
				Vector2 toIt = _signalTo - shoulder;
				Vector2 way  = new Vector2(toIt.x, toIt.y * 0.5f).normalized;
				WantHand(hand, shoulder + way * 0.26f, w * 1.3f);
				_headTilt += (side != 0 ? side * way.y : 0) * 12 * w;
				return;
			}
			// Progress through the beckon part alone, 0 to 1 over the time left after pointing.
			float   p      = (t - 1.1f) / (length - 1.1f);
			float   weight = Mathf.SmoothStep(0, 1, p / 0.15f) * Mathf.SmoothStep(0, 1, (1 - p) / 0.2f);
			Vector2 toGo   = _beckonTo.Value - shoulder;
			Vector2 go     = new Vector2(toGo.x, toGo.y * 0.5f).normalized;
			float   wave   = Mathf.Abs(Mathf.Sin(p * Mathf.PI * 2));
			WantHand(hand, shoulder + go * Mathf.Lerp(0.24f, 0.08f, wave) + up * 0.05f, weight * 1.3f);
		}

		/// <summary>Busy with something else the body's doing - no fidgeting over it.</summary>
		bool Occupied => Shaking || Time.time - _duckAt < duckTime || SlipOn || RecoverOn || Chatting || Emoting ||
		                 Time.time - _greetAt < 1.6f;

		/// <summary>
		/// True for shakeOffTime after the shake started. Setting _shakeStart to -10 cancels it.
		/// </summary>
		bool Shaking => Time.time - _shakeStart < shakeOffTime;

		/// <summary>Out of any fight.</summary>
		bool Calm {
			// Not calm with a brain target, with the player in combat mode, or while guarding or
			// staggered.
			get {
				if (_brain != null && _brain.Target != null) {
					return false;
				}
				if (_character is PlayerMovement player && player.InCombatMode) {
					return false;
				}
				return !_character.IsGuarding && !_character.IsStaggered;
			}
		}

		/// <summary>
		/// Run while inactive. It drops the wall and shoulder, cancels any shake-off, and stops
		/// steadying, so the character is not left steadied while posing is off.
		/// </summary>
		void StandAside() {
			_wallWeight = 0;
			_wallFound  = false;
			_leaningOn  = null;
			_shakeStart = -10f;
			if (_character != null) {
				_character.Steadied = 0;
			}
		}

		/// <summary>Something shot close past - ducks away from it.</summary>
		public void Duck(Vector2 from, float closeness, Character shooter = null) {
			// Ignored while inactive. A shot passing under cover of a crouch counts half as close.
			if (!Active) {
				return;
			}
			float size = Mathf.Clamp01(closeness) * (_character.IsCrouching ? 0.5f : 1);
			// Within the first half of a duck, a shot no bigger than the current one is ignored; a
			// bigger one restarts the duck.
			if (Time.time - _duckAt < duckTime * 0.5f && size <= _duckSize) {
				return;
			}
			// Remarks only when the last duck was more than 4 seconds ago, so a volley draws one
			// remark.
			if (_brain != null && Time.time - _duckAt > 4) {
				BarkCaller.Remark(_brain, BarkCaller.ShotAt(_brain, shooter), true);
			}
			_duckAt   = Time.time;
			// Even a grazing shot ducks at 0.35 at least.
			_duckSize = Mathf.Max(0.35f, size);
			float dx  = Root.position.x - from.x;
			// Away from the shot in x. A shot from straight above or below picks a side at random.
			_duckAway = Mathf.Abs(dx) > 0.02f ? Mathf.Sign(dx) : Random.value < 0.5f ? -1 : 1;
		}

		void Ducking(float side) {
			float t = (Time.time - _duckAt) / duckTime;
			if (t >= 1) {
				return;
			}
			// Drops over the first 12%, then comes back up slowly over the rest.
			float duck = (t < 0.12f ? Mathf.SmoothStep(0, 1, t / 0.12f) : Mathf.SmoothStep(1, 0, (t - 0.12f) / 0.88f)) * _duckSize;
			_drop      += duckDrop * duck;
			_squash    *= 1 - 0.04f * duck;
			_lean      -= _duckAway * 8 * duck;
			_headShift += Vector2.down * (0.022f * duck);
			_headTilt  -= _duckAway * 10f * duck;
			Vector2 head = _head != null ? (Vector2)_head.position : (Vector2)_body.position + (Vector2)_body.up * 0.3f;
			// The guarding hand is on the shot's side, switched to the other hand if that one is
			// busy and the other free.
			float   hand = -_duckAway;
			if (!HandFree(hand) && HandFree(-hand)) {
				hand = -hand;
			}
			WantHand(hand, head + Vector2.up * 0.07f + Vector2.right * (0.04f * -_duckAway), duck * 1.2f);
		}

		/// <summary>Hunched in the rain with a hand over the eyes; arms hugged in the snow.</summary>
		void Weather(float dt, float pace, float side) {
			WeatherSystem weather = WeatherSystem.Instance;
			_covered = InteriorZone.Covers(Root.position);
			bool out_ = weather != null && !_covered;
			bool calm = Calm;
			// Rain and snow ease in over a few seconds and ease out the same way under cover or in
			// a fight, rather than cutting off.
			_rain = Mathf.Lerp(_rain, out_ && calm ? weather.Rain : 0, Smooth.Factor(2, dt));
			_snow = Mathf.Lerp(_snow, out_ && calm ? weather.Snow : 0, Smooth.Factor(1.5f, dt));
			float   moving = Mathf.Clamp01(pace * 2);
			Vector2 up     = _body.up;
			Vector2 right  = _body.right;
			Vector2 torso  = _body.position;
			Vector2 head   = _head != null ? (Vector2)_head.position : torso + up * 0.3f;
			if (_rain > 0.02f) {
				float hunch = _rain * rainHunch;
				_drop      += 0.018f * hunch;
				_squash    *= 1 - 0.025f * hunch;
				_headShift += Vector2.down * (0.014f * hunch);
				LeanForward(side, (2 + 4 * moving) * hunch);
				float shade = Mathf.InverseLerp(rainHandAt, 1, _rain);
				if (shade > 0.01f) {
					// Side-on, the hand away from the viewer shades the eyes if free; face-on, the
					// right if free.
					float hand = HandFree(-side) ? -side : side;
					if (side == 0) {
						hand = HandFree(1) ? 1 : -1;
					}
					WantHand(hand, head + up * 0.075f + FrontOnScreen(side) * 0.035f, shade * 0.9f);
				}
			}
			if (_snow > 0.05f) {
				_drop      += 0.012f * _snow;
				_headShift += Vector2.down * (0.01f * _snow);
				float hug = _snow * 0.8f;
				Want(ref _leftTarget,  ref _leftWeight,  torso + up * 0.06f + right * 0.06f, hug);
				Want(ref _rightTarget, ref _rightWeight, torso + up * 0.08f - right * 0.06f, hug);
			}
		}

		/// <summary>Come in wet out of the rain, it stops and shakes itself off - throwing drops as it goes.</summary>
		void ShakingOff(float dt, float pace, float side) {
			// Decides when to start shaking off, then plays it in five phases, throwing drops and
			// floor spots from wherever the hands are and wringing wetness out as it goes.
			WeatherSystem weather = WeatherSystem.Instance;
			bool  covered = _covered;
			float wet     = WetnessNow;
			// Any rain over 0.15 outdoors stamps the time and arms a new shake.
			if (!covered && weather != null && weather.Rain > 0.15f) {
				_rainedOnAt = Time.time;
				_shookOff   = false;
			}
			// Coming under cover schedules the shake 0.3 to 1.2 seconds later, so it happens just
			// after stepping in.
			if (covered && !_wasCovered) {
				_cameInAt = Time.time;
				_shakeAt  = Time.time + Random.Range(0.3f, 1.2f);
			}
			_wasCovered = covered;
			// A shake starts once per spell of rain, only within 8 seconds of last being rained
			// on, when wet enough, nearly still, calm and not tending.
			if (!Shaking && !_shookOff && covered && Time.time >= _shakeAt && Time.time - _rainedOnAt < 8 &&
			    wet > shakeOffAt && pace < 0.35f && Calm && (_hands == null || !_hands.Tending)) {
				_shookOff   = true;
				_shakeStart = Time.time;
				if (_brain != null && Random.value < 0.5f) {
					BarkCaller.Remark(_brain, "shake_off");
				}
				_shakeFrom   = wet;
				_shakeBudget = _shakeSpots = 0;
				// Uses the movement sound set when it is ready, else the legs' rustle sound if
				// they have one.
				if (_legs != null && MoveSounds.Ready) {
					_legs.Sounds.Shift((Vector2)Root.position, 1);
				} else if (_legs != null && _legs.rustleSound != null) {
					AudioManager.SpawnSound(_legs.rustleSound, Root.position, true, _legs.soundRange, 0.8f, false, 0.9f, 1.1f, 1f,
					                        false, true, null, 1f, AudioBus.Footsteps, false, false);
				}
			}
			if (!Shaking) {
				return;
			}
			// Moving off or getting into a fight cancels the shake. It won't start again until
			// rained on afresh.
			if (pace > 0.5f || !Calm) {
				_shakeStart = -10f;
				return;
			}
			float   t       = Time.time - _shakeStart;
			float   p       = t / shakeOffTime;
			// Fades in and out over 0.25 seconds at either end of the whole shake, not of each
			// phase.
			float   w       = Mathf.SmoothStep(0, 1, t / 0.25f) * Mathf.SmoothStep(0, 1, (shakeOffTime - t) / 0.25f);
			Vector2 up      = _body.up;
			Vector2 right   = _body.right;
			Vector2 torso   = _body.position;
			Vector2 head    = _head != null ? (Vector2)_head.position : torso + up * 0.3f;
			Vector2 front   = FrontOnScreen(side);
			Vector2 feet    = Root.position;
			Wetness wetness = _wetness;
			float   soaked  = Mathf.Clamp01(_shakeFrom);
			float   rate    = 0;
			Vector2 from    = torso;
			Vector2 fling   = Vector2.zero;
			float   spread  = 0.1f;
			// Each phase sets where drops come from, which way they're flung, how widely and how
			// many per second. The shared code after the phases spends them.
			if (p < 0.2f) {
				// Wiping the face and pushing the hair back.
				float   stroke = Mathf.SmoothStep(0, 1, Mathf.Repeat(p / 0.2f * 1.6f, 1));
				Vector2 hands  = Vector2.Lerp(head + up * 0.05f + front * 0.035f, head + up * 0.07f - front * 0.045f, stroke);
				Want(ref _leftTarget,  ref _leftWeight,  hands - right * 0.04f, w);
				Want(ref _rightTarget, ref _rightWeight, hands + right * 0.04f, w);
				_headShift += Vector2.down * (0.02f * w);
				LeanForward(side, 8 * w);
				rate  = 40;
				from  = head + up * 0.04f;
				fling = -front * 0.4f + Vector2.up * 0.3f;
			} else if (p < 0.42f) {
				// A shudder all over, like a dog.
				float shudder = Mathf.Sin((p - 0.2f) / 0.22f * Mathf.PI) * w;
				_lean     += Mathf.Sin(Time.time * 38) * 9 * shudder;
				_shift    += Mathf.Sin(Time.time * 38 + 1) * 0.014f * shudder;
				_headTilt += Mathf.Sin(Time.time * 38 + 2) * 12 * shudder;
				_drop     += 0.02f * shudder;
				Want(ref _leftTarget,  ref _leftWeight,  torso - right * (0.16f + Mathf.Sin(Time.time * 38) * 0.03f) - up * 0.05f, shudder * 0.7f);
				Want(ref _rightTarget, ref _rightWeight, torso + right * (0.16f + Mathf.Sin(Time.time * 38 + 1) * 0.03f) - up * 0.05f, shudder * 0.7f);
				rate   = 120 * shudder;
				from   = torso;
				fling  = new Vector2(Mathf.Sin(Time.time * 38) * 1.2f, 0.4f);
				spread = 0.2f;
			} else if (p < 0.68f) {
				// Brushing down one arm, then the other.
				float   q       = (p - 0.42f) / 0.26f;
				float   arm     = q < 0.5f ? 1 : -1;
				float   stroke  = Mathf.SmoothStep(0, 1, Mathf.Repeat(q * 2, 1));
				Vector2 top     = torso + up * 0.1f + right * (0.1f * arm);
				Vector2 bottom  = torso - up * 0.1f + right * (0.16f * arm);
				Vector2 brushAt = Vector2.Lerp(top, bottom, stroke);
				WantHand(-arm, brushAt, w);
				WantHand(arm, bottom + right * (0.02f * arm), w * 0.8f);
				_headTilt -= arm * 6 * w;
				rate   = 30;
				from   = brushAt;
				fling  = new Vector2(arm * 0.8f, -0.2f);
				spread = 0.04f;
			} else if (p < 0.84f) {
				// Patting down the legs.
				float   q     = (p - 0.68f) / 0.16f;
				float   pat   = Pulse(q, 0.2f, 0.12f) + Pulse(q, 0.5f, 0.12f) + Pulse(q, 0.8f, 0.12f);
				Vector2 left  = torso - right * 0.17f - up * (0.1f + 0.04f * pat);
				Vector2 rightAt = torso + right * 0.17f - up * (0.1f + 0.04f * pat);
				Want(ref _leftTarget,  ref _leftWeight,  left, w);
				Want(ref _rightTarget, ref _rightWeight, rightAt, w);
				rate   = 70 * pat;
				from   = Random.value < 0.5f ? left : rightAt;
				fling  = new Vector2((from.x < torso.x ? -1 : 1) * 0.6f, -0.8f);
				spread = 0.03f;
			} else {
				// Stamping the feet.
				float q     = (p - 0.84f) / 0.16f;
				float stamp = Pulse(q, 0.3f, 0.18f) + Pulse(q, 0.7f, 0.18f);
				_drop      += 0.025f * stamp;
				_squash    *= 1 - 0.02f * stamp;
				_headShift += Vector2.down * (0.01f * w);
				rate   = 50 * stamp;
				from   = feet + Vector2.up * 0.05f;
				fling  = new Vector2(0, 0.6f);
				spread = 0.12f;
				// Stamping adds extra floor spots, on top of the quarter-rate spots every phase
				// makes.
				_shakeSpots += stamp * 60 * soaked * dt;
			}
			if (wetness == null) {
				return;
			}
			// Fractional drops carry over. At 40 a second, half soaked, at 0.016 seconds a frame,
			// that is 0.32 a frame, so about one drop every third frame.
			_shakeBudget += rate * soaked * dt;
			int drops = Mathf.FloorToInt(_shakeBudget);
			_shakeBudget -= drops;
			if (drops > 0) {
				wetness.Shake(from, fling, drops, spread);
			}
			// Floor spots come at a quarter of the drop rate, carried over the same way.
			_shakeSpots += rate * soaked * 0.25f * dt;
			int spots = Mathf.FloorToInt(_shakeSpots);
			_shakeSpots -= spots;
			if (spots > 0) {
				wetness.Spatter(feet, spots, 0.35f);
			}
			// Spread evenly over the whole duration, so a cancelled shake dries only the share it
			// got through.
			wetness.Wring(_shakeFrom * shakeOffDries * dt / shakeOffTime);
		}

		/// <summary>A hand out to a wall alongside - or a friend's shoulder - and leaning on it when dizzy or winded.</summary>
		void WallTouch(float dt, float pace, float side) {
			// Reaches a hand to a nearby wall or friendly shoulder and leans toward it. When dizzy
			// or winded it also steadies the character, which Dizzy reads back to damp its sway.
			float unsteady  = Unsteadiness;
			bool  needy     = Needy(unsteady);
			bool  sprinting = _character.IsSprinting;
			// Only when calm, not sprinting, not crouched much and not shaking off. It needs to be
			// moving, unless it is needy.
			bool  may       = Calm && !sprinting && _crouch < 0.5f && (pace > 0.08f || needy) && !Shaking;
			if (Time.time >= _nextWallLook) {
				LookForWall(may, needy, unsteady);
			}
			bool touching = _wallFound && _wallWanted && may && HandFree(_wallSide);
			// A needy touch goes to full weight, a casual one to 0.85. It reaches out at 4 per
			// second and lets go faster, at 6.
			_wallWeight = Mathf.MoveTowards(_wallWeight, touching ? needy ? 1 : 0.85f : 0, dt * (touching ? 4 : 6));
			// Steadied is only set while needy; a casual hand on a wall steadies nothing.
			_character.Steadied = needy ? _wallWeight : 0;
			if (_wallWeight < 0.01f) {
				return;
			}
			Vector2 torso = _body.position;
			Vector2 reach = _leaningOn != null ? Shoulder(_leaningOn) : _wallFace + Vector2.up * _wallHeight;
			Vector2 going = _character.rb != null ? _character.rb.linearVelocity : Vector2.zero;
			// The hand reaches a little behind the direction of travel, as if trailing along the
			// wall.
			reach -= going * 0.03f;
			// The hand jumps when the target moves more than 0.3 away, as after switching walls,
			// and otherwise follows smoothly.
			_wallHand = Vector2.Distance(_wallHand, reach) > 0.3f ? reach : Smooth.Damp(_wallHand, reach, 14, dt);
			// -1 to 1 by how far the hand is to the side, full at 0.3 units.
			float toward = Mathf.Clamp(_wallHand.x - torso.x, -0.3f, 0.3f) / 0.3f;
			float weight = needy ? Mathf.Max(unsteady, _winded) : 0.15f;
			_lean  += toward * 7 * weight * _wallWeight;
			_shift += toward * 0.015f * weight * _wallWeight;
			if (_winded > 0.4f) {
				_headShift += Vector2.down * (0.015f * _wallWeight);
			}
			WantHand(_wallSide, _wallHand, _wallWeight);
		}

		/// <summary>
		/// Runs the wall search when a look is granted: first a wall, then for a dizzy character a
		/// shoulder. It also decides whether a newly found wall is reached for.
		/// </summary>
		void LookForWall(bool may, bool needy, float dizzy) {
			bool looking = may && (needy || !Unseen());
			// A look is wanted but none is left this frame.
			if (looking && !TakeLook(needy)) {
				// No look to spare this frame - but a wall walked away from is let go of anyway.
				if (_wallFound && _leaningOn == null &&
				    ((Vector2)Root.position - _wallFace).sqrMagnitude > wallReach * wallReach * 2.25f) {
					// A wall more than 1.5 times wallReach behind is let go without probing.
					_wallFound  = false;
					_wallLostAt = Time.time;
				}
				return;
			}
			// Probes every 0.1 to 0.18 seconds, stretched by Pressure when many characters were
			// asking last frame.
			_nextWallLook = Time.time + Random.Range(0.1f, 0.18f) * Pressure(needy);
			bool had = _wallFound;
			// Dizziness over 0.25 searches 20% further for a wall.
			_wallFound = looking && FindWall(dizzy > 0.25f ? wallReach * 1.2f : wallReach);
			// Only the dizzy fall back on a friendly shoulder when no wall is found.
			if (!_wallFound && looking && dizzy > 0.25f) {
				_wallFound = FindShoulder();
			} else if (!_wallFound) {
				_leaningOn = null;
			}
			if (_wallFound && !had) {
				// A wall regained within 0.8 seconds of losing one keeps the last choice, so gaps
				// along a wall don't roll the chance again.
				if (Time.time - _wallLostAt > 0.8f) {
					_wallWanted = needy || Random.value < wallTouchChance;
				}
			} else if (!_wallFound && had) {
				_wallLostAt = Time.time;
			}
			// A needy character always reaches for what it found, whatever was rolled.
			if (needy && _wallFound) {
				_wallWanted = true;
			}
		}

		/// <summary>
		/// The worse of head impairment and 80% of weakness; 0 with no impairment.
		/// </summary>
		float Unsteadiness {
			get {
				Impairment hurt = _character.Impairment;
				return hurt != null ? Mathf.Max(hurt.Head, _character.Weakness * 0.8f) : 0;
			}
		}

		/// <summary>
		/// Needy when unsteady past 0.25 or winded past 0.4. Either makes it reach for walls every
		/// time, probe off screen and search further.
		/// </summary>
		bool Needy(float dizzy) => dizzy > 0.25f || _winded > 0.4f;

		/// <summary>Well off the camera's view - not worth looking around for.</summary>
		bool Unseen() {
			// With no rendering, everybody is unseen. The local player is never unseen, so its own
			// pose is always probed for.
			if (Headless.Active) {
				return true;
			}
			if (_character is PlayerMovement && !Net.Authority.IsPuppet(_character)) {
				return false;
			}
			// Built once per frame and shared through statics by every instance.
			if (_viewFrame != Time.frameCount) {
				_viewFrame = Time.frameCount;
				Camera cam = Camera.main;
				if (cam == null) {
					_view = Rect.zero;
				} else {
					// A perspective camera has no orthographic size, so half its height is taken
					// as 20 units.
					float   half   = cam.orthographic ? cam.orthographicSize : 20;
					Vector2 extent = new Vector2(half * cam.aspect, half) + Vector2.one * UnseenPast;
					_view = new Rect((Vector2)cam.transform.position - extent, extent * 2);
				}
			}
			// With no camera the rect has no width, so nothing counts as unseen.
			return _view.width > 0 && !_view.Contains(Root.position);
		}

		/// <summary>Only so many looks around a frame, shared between everybody; the player always gets one.</summary>
		bool TakeLook(bool must) {
			// The first request of a new frame resets the budget. Last frame's request count is
			// kept only if the last request really was the frame before.
			if (_looksFrame != Time.frameCount) {
				_askedLast  = _looksFrame == Time.frameCount - 1 ? _askedNow : 0;
				_askedNow   = 0;
				_looksFrame = Time.frameCount;
				_looksLeft  = LooksAFrame;
			}
			_askedNow++;
			if (_looksLeft > 0) {
				_looksLeft--;
				return true;
			}
			// Past the budget, a look is still granted when it must be, or for the player, so
			// those can go over LooksAFrame.
			return must || _character is PlayerMovement;
		}

		/// <summary>How much to spread the next look out, by how many were asking last frame.</summary>
		float Pressure(bool must) {
			// Stretches probe intervals by how crowded the budget was: 18 requests last frame
			// against 6 looks a frame makes the interval three times as long.
			if (must || _character is PlayerMovement) {
				return 1;
			}
			int frame = Time.frameCount;
			// The request count from the previous frame, whether or not this frame's counters have
			// rolled over yet.
			int asked = _looksFrame == frame ? _askedLast : _looksFrame == frame - 1 ? _askedNow : 0;
			return Mathf.Max(1, asked / (float)LooksAFrame);
		}

		/// <summary>
		/// Searches outward in rings for the nearest wall at shoulder height, or for anything
		/// waist-high, and records where the hand goes and at what height.
		/// </summary>
		bool FindWall(float reach) {
			Vector2 feet = Root.position;
			HeightVolume.HittableNear(feet, reach + 0.1f, Near);
			if (Near.Count == 0) {
				return false;
			}
			float   standing = _character.standingHeight;
			// How far the body sits above its standing height, at least 0.25.
			float   chestUp  = Mathf.Max(0.25f, _body.position.y - feet.y - standing);
			float   shoulder = standing + chestUp;
			Vector2 going    = _character.rb != null ? _character.rb.linearVelocity : Vector2.zero;
			Vector2 heading  = going.sqrMagnitude > 0.01f ? going.normalized : Vector2.zero;
			// Waist height, 55% of the way up to the shoulder.
			float   waist    = standing + chestUp * 0.55f;
			float   found    = float.MaxValue;
			Vector2 face     = Vector2.zero;
			float   height   = shoulder;
			// Eight directions 45° apart, starting to the right. Ones more than a little behind
			// the heading are skipped.
			Span<Vector2> dirs   = stackalloc Vector2[8];
			Span<bool>    behind = stackalloc bool[8];
			for (int i = 0; i < 8; i++) {
				float   angle = i * Mathf.PI * 0.25f;
				Vector2 dir   = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
				dirs[i]   = dir;
				behind[i] = heading != Vector2.zero && Vector2.Dot(dir, heading) < -0.2f;
			}
			// Rings 0.05 apart, so the nearest hit wins. Within one ring, the first direction in
			// order wins.
			for (float dist = 0.1f; dist <= reach && found == float.MaxValue; dist += 0.05f) {
				for (int i = 0; i < 8; i++) {
					if (behind[i]) {
						continue;
					}
					Vector2 dir = dirs[i];
					Vector2 at  = feet + dir * dist;
					if (HeightVolume.SolidAmong(Near, at, shoulder) != null) {
						found  = dist;
						// Pulled back 0.03 toward the feet, so the hand rests on the wall's face
						// instead of inside it.
						face   = feet + dir * (dist - 0.03f);
						height = shoulder;
						break;
					}
					if (HeightVolume.SolidAmong(Near, at, waist) != null) {
						// Something lower - a rail, a table - the hand goes on its top.
						float top = waist;
						// Climbs in 0.03 steps while still solid, to find the top of the rail or
						// table.
						while (top + 0.03f < shoulder && HeightVolume.SolidAmong(Near, at, top + 0.03f) != null) {
							top += 0.03f;
						}
						found  = dist;
						face   = at;
						height = top;
						break;
					}
				}
			}
			if (found == float.MaxValue) {
				return false;
			}
			_leaningOn  = null;
			_wallHeight = height;
			_wallFace   = face;
			_wallSide   = PickHand(face.x - feet.x);
			// On the first find the hand starts at the wall, so it doesn't sweep in from an old
			// spot.
			if (!_wallFound) {
				_wallHand = face + Vector2.up * height;
			}
			return true;
		}

		/// <summary>Somebody friendly close by to lean on instead.</summary>
		bool FindShoulder() {
			// Leans on the nearest character within 0.55 units that is alive, not rolling, and not
			// one this character can harm.
			Vector2   at      = Root.position;
			Character nearest = null;
			float     best    = 0.55f * 0.55f;
			foreach (Character other in Character.All) {
				if (other == null || other == _character || !other.IsAlive || other.IsRolling || Factions.CanHarm(_character, other)) {
					continue;
				}
				float dist = ((Vector2)other.transform.position - at).sqrMagnitude;
				if (dist < best) {
					best    = dist;
					nearest = other;
				}
			}
			if (nearest == null) {
				return false;
			}
			// Snaps the hand to a new shoulder; for the same person it keeps its smoothed place.
			if (_leaningOn != nearest) {
				_wallHand = Shoulder(nearest);
			}
			_leaningOn = nearest;
			_wallSide  = PickHand(nearest.transform.position.x - at.x);
			return true;
		}

		/// <summary>
		/// Their position raised by this character's own body height above its feet (at least 0.25)
		/// plus 0.06, which assumes they are of a similar build.
		/// </summary>
		Vector2 Shoulder(Character other) =>
			(Vector2)other.transform.position + Vector2.up * (Mathf.Max(0.25f, _body.position.y - Root.position.y) + 0.06f);

		/// <summary>
		/// The hand on the wall's side, or the facing side when the wall is straight above or
		/// below. It switches if that hand is busy and the other free.
		/// </summary>
		float PickHand(float dx) {
			float hand = Mathf.Abs(dx) > 0.05f ? Mathf.Sign(dx) : _character.LastDirection == Dir.Left ? -1 : 1;
			if (!HandFree(hand) && HandFree(-hand)) {
				return -hand;
			}
			return hand;
		}

		/// <summary>
		/// Finds rig parts by transform name under the character's root, and subscribes to the
		/// events that drive stagger, stumble, brush and foot-landing poses.
		/// </summary>
		void Awake() {
			_character = GetComponentInParent<Character>();
			Transform  root      = Root;
			_brain     = _character as NpcBrain;
			_crawl     = root.GetComponentInChildren<Crawl>(true);
			_active    = root.GetComponentInChildren<ActiveRagdoll>(true);
			_activeMade = ActiveRagdoll.Made;
			_volume    = root.GetComponent<HeightVolume>();
			Transform[] rig = root.GetComponentsInChildren<Transform>(true);
			_body      = Find(rig, "Body");
			_head      = Find(rig, "Head");
			_leftHand  = Find(rig, "HandL");
			_rightHand = Find(rig, "HandR");
			if (_body != null) {
				_hands = _body.GetComponentInChildren<ProceduralHands>(true);
			}
			_legs      = root.GetComponentInChildren<ProceduralLegs>(true);
			_wetness   = root.GetComponent<Wetness>();
			if (_character != null) {
				_character.Staggered += OnStaggered;
				_character.Stumbled  += OnStumbled;
				_character.Brushed   += OnBrushed;
			}
			if (_legs != null) {
				_legs.Landed += OnFootLanded;
			}
		}

		/// <summary>
		/// Unsubscribes from the same events and the outfit.
		/// </summary>
		void OnDestroy() {
			if (_character != null) {
				_character.Staggered -= OnStaggered;
				_character.Stumbled  -= OnStumbled;
				_character.Brushed   -= OnBrushed;
			}
			if (_legs != null) {
				_legs.Landed -= OnFootLanded;
			}
			if (_outfit != null) {
				_outfit.Changed -= Restretch;
			}
		}

		/// <summary>
		/// Rest scale and height are read here, after other components' Awake, and _started lets
		/// LateUpdate begin posing.
		/// </summary>
		void Start() {
			if (_body != null) {
				_restScale  = _body.localScale;
				_bodyHeight = Mathf.Max(0.05f, _body.localPosition.y);
			}
			if (_volume != null) {
				_restHeight = _volume.height;
			}
			_lastPosition = (Vector2)Root.position;
			_nextFidget   = Time.time + Random.Range(fidgetEvery.x, fidgetEvery.y);
			_started      = true;
			_outfit       = GetComponentInParent<Outfit>();
			if (_outfit != null) {
				_outfit.Changed += Restretch;
			}
		}

		/// <summary>A change of clothes redoes the stretch.</summary>
		void Restretch() => _stretch.Dirty = true;

		/// <summary>
		/// The first transform with the exact name, in the order the rig was searched.
		/// </summary>
		static Transform Find(Transform[] rig, string name) {
			foreach (Transform t in rig) {
				if (t.name == name) {
					return t;
				}
			}
			return null;
		}

		/// <summary>
		/// The character's transform, or this object's when there is no character.
		/// </summary>
		Transform Root => _character != null ? _character.transform : transform;

		/// <summary>
		/// The moment it's thrown off balance. Steps back the way it faces, reeling.
		/// </summary>
		void OnStaggered() {
			// Staggers back away from the way it faces, or toward the top of the screen without a
			// character. Not dazed until Pushed says so.
			_staggerStart = Time.time;
			_staggerDir   = _character != null ? -_character.FacingVector : Vector2.down;
			_dazed        = false;
			RollSteps();
		}

		/// <summary>
		/// Thrown off balance the way it was pushed - and a knock to the head rolls the steps again,
		/// since they wander most then.
		/// </summary>
		public void Pushed(Vector2 direction, bool toTheHead) {
			// A zero direction keeps whatever direction the stagger already had.
			if (direction.sqrMagnitude > 0.0001f) {
				_staggerDir = direction.normalized;
			}
			_dazed = toTheHead;
			RollSteps();
		}

		/// <summary>
		/// Fresh steps for the next stagger, and how far off the line they wander. Rolled once, when it
		/// goes over, rather than per fixed-update.
		/// </summary>
		void RollSteps() {
			// Fills every slot, though only as many steps as are taken get used.
			float wander = _dazed ? stepWander.y : stepWander.x;
			for (int i = 0; i < _stepTurns.Length; i++) {
				_stepTurns[i] = Random.Range(-wander, wander);
			}
		}

		/// <summary>Down on the ground - crawling or fallen over.</summary>
		bool Floored => (_crawl != null && _crawl.IsCrawling) || (_fallOver != null && _fallOver.IsDown);

		/// <summary>
		/// Decides whether posing and physics nudges apply. Missing optional components are looked
		/// up lazily, and searched for again only when their global counts change.
		/// </summary>
		bool Active {
			get {
				if (_character == null || !_character.enabled || !_character.IsAlive || _body == null) {
					return false;
				}
				if (!_body.IsChildOf(Root) || _character.IsRolling) {
					return false;
				}
				if (_character.Riding != null && _character.Riding.Busy) {
					return false;
				}
				if (_fallOver == null) {
					_fallOver = _character.GetComponent<FallOver>();
				}
				// Searching children is costly, so it only runs again after a new ActiveRagdoll
				// has been made somewhere.
				if (_active == null && _activeMade != ActiveRagdoll.Made) {
					_activeMade = ActiveRagdoll.Made;
					_active     = Root.GetComponentInChildren<ActiveRagdoll>(true);
				}
				if (_spotUser == null && _spotMade != SpotUser.Made) {
					_spotMade = SpotUser.Made;
					_spotUser = Root.GetComponent<SpotUser>();
				}
				if (_spotUser != null && _spotUser.HoldsBody) {
					return false;
				}
				return !Floored && (_active == null || (!_active.Flailing && !_active.IsDying));
			}
		}

		/// <summary>
		/// Wrapped in the same timing label as LateUpdate, so both show up together.
		/// </summary>
		void FixedUpdate() {
			using (BuildTimes.Time("Body language")) {
				FixedUpdateTimed();
			}
		}

		void FixedUpdateTimed() {
			// Puppets and knocked-back characters have their motion set elsewhere, so nothing is
			// added here.
			if (!Active || _character.rb == null || !_character.rb.simulated || _character.IsKnockedBack ||
			    Net.Authority.IsPuppet(_character)) {
				return;
			}

			Rigidbody2D rb = _character.rb;
			if (_character.IsStaggered) {
				// The steps move it, each weaker than the one before, more of them when dazed.
				float elapsed = Time.time - _staggerStart;
				// Which stagger step it is on. Each step lasts stepTime seconds.
				int   step    = Mathf.FloorToInt(elapsed / stepTime);
				// 3 steps by default, 5 when dazed, never more than the 8 rolled turns.
				int   places  = Mathf.Min(staggerSteps + (_dazed ? 2 : 0), _stepTurns.Length);
				if (step < places) {
					float within = (elapsed / stepTime) - step;
					Vector2 heading = (Vector2)(Quaternion.Euler(0, 0, _stepTurns[step]) * (Vector3)_staggerDir);
					// Each step is weaker than the last. Over 5 steps the strengths are 1, 0.88,
					// 0.76, 0.64 and 0.52.
					float   strong  = 1 - step / (float)places * 0.6f;
					// Sets the velocity outright, a half-sine within each step, so the character
					// visibly steps rather than slides.
					rb.linearVelocity = heading * (stepSpeed * strong * Mathf.Sin(within * Mathf.PI));
				}
				return;
			}

			// Chained after whatever the body was already going to do.
			LurchStep(rb);
			GiveWay(rb);
			HopAside(rb);
			// At the peak of each footfall the velocity is cut by 0.45 times the limp amount; at
			// full limp that is down to 55%.
			float limping = LimpAmount();
			if (limping > 0) {
				rb.linearVelocity *= 1f - .45f * limping * Mathf.Pow(Mathf.Max(0, Mathf.Sin(_limpPhase)), 2);
			}
		}

		/// <summary>How bad the legs are for limping - zero while they're serviceable.</summary>
		float LimpAmount() {
			// With limpAt 0.2, legs at 0.6 give InverseLerp 0.5, then 0.5 × 0.7 + 0.3 = 0.65.
			Impairment hurt = _character.Impairment;
			float legs = hurt != null ? hurt.Legs : 0;
			return legs > limpAt ? Mathf.InverseLerp(limpAt, 1, legs) * 0.7f + .3f : 0;
		}

		/// <summary>
		/// Skipped frames leave the rig as the animation has it, and nothing is layered on.
		/// </summary>
		void LateUpdate() {
			if (Skipped()) {
				return;
			}
			using (BuildTimes.Time("Body language")) {
				LateUpdateTimed();
			}
		}

		/// <summary>
		/// Characters other than the local player that aren't near the screen are only posed one frame in four.
		/// </summary>
		bool Skipped() {
			// Each instance gets a random offset of 0 to 3, so the far-away characters posed each
			// frame are about a quarter of them.
			if (_stagger < 0) {
				_stagger = Random.Range(0, 4);
			}
			return _character != null && _character != PlayerMovement.Local && (Time.frameCount + _stagger) % 4 != 0 &&
			       !OnScreen.Near(transform.position, 3f);
		}

		/// <summary>
		/// Runs every posture routine in order on freshly reset accumulators, then writes the
		/// result onto the rig.
		/// </summary>
		void LateUpdateTimed() {
			if (!_started) {
				return;
			}

			float dt     = Time.deltaTime;
			bool  active = Active;

			// Crouch is smoothed and the height volume shrunk even when posing is off, so lighting
			// height follows the crouch regardless.
			float crouching = _character != null && _character.IsCrouching && !Floored ? 1 : 0;
			_crouch = Mathf.Lerp(_crouch, crouching, Smooth.Factor(crouchSpeed, dt));
			Shrink();

			// Unposed, the rig keeps the animation's values; the layered flags stay as they were.
			if (!Posed) {
				return;
			}
			// Inactive, it forgets what it wrote and drops hand weights and fidgets. When posing
			// comes back, it starts from whatever the rig holds then.
			if (!active) {
				_bodyLayered = _headLayered = false;
				_leftShown   = _rightShown = 0;
				_fidget      = Fidget.None;
				_emote       = Emote.None;
				StandAside();
				return;
			}

			// Every routine adds onto these, so they must be reset before the first routine runs.
			_lean = 0;
			_drop = 0;
			_shift = 0;
			_squash = 1;
			_narrow = 1;
			_headTilt = 0;
			_headShift = Vector2.zero;
			_leftWeight = _rightWeight = 0;

			// Speed as a share of top speed: 0 still, 1 at full speed, more when sprinting.
			float pace = (_character.rb != null ? _character.rb.linearVelocity.magnitude : 0) / Mathf.Max(0.01f, _character.maxSpeed);
			float side = Side();

			// Body offsets add up, so their order hardly matters. Hand wants keep the strongest,
			// and on an exact tie the routine that ran earlier keeps the hand.
			Crouch(side);
			Winded(dt, pace, side);
			Limp(dt, side);
			Cower(dt, pace, side);
			Stagger(side);
			Working(side);
			Slipping(side);
			Recovering(side);
			Jostling(dt, side);
			NearMisses(dt, side);
			Squeezing(dt, pace);
			Ground(dt, pace, side);
			Dizzy(dt, pace, side);
			Ducking(side);
			Weather(dt, pace, side);
			ShakingOff(dt, pace, side);
			WallTouch(dt, pace, side);
			Talking(dt, side);
			Greeting(side);
			Signalling(side);
			EmotePose(pace, side);
			Fidgets(dt, pace, side);
			Look(dt, side);

			// Body first, so the head's offsets and the hands' world targets sit on the body as
			// posed this frame.
			ApplyBody();
			ApplyHead();
			ApplyHands(dt);
		}

		/// <summary>-1 facing left, 1 right, 0 facing up or down the screen.</summary>
		float Side() {
			// Up and down both give 0, the face-on case that most routines handle apart.
			switch (_character.LastDirection) {
				case Dir.Left:
					return -1;
				case Dir.Right:
					return 1;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Negative rotation toward the facing side; face-on (side 0) adds nothing. Fold is the
		/// face-on alternative.
		/// </summary>
		void LeanForward(float side, float degrees) {
			_lean -= side * degrees;
		}

		/// <summary>Crouching leans into the way it faces, and sinks.</summary>
		void Crouch(float side) {
			if (_crouch < 0.001f) {
				return;
			}
			// A crouchHeight of 0.6 sinks the body by 40% of its rest height at full crouch. A
			// crouchHeight of 1 or more sinks it not at all.
			float sink = _character.crouchHeight < 1 ? 1 - _character.crouchHeight : 0;
			_drop += _bodyHeight * sink * _crouch;
			LeanForward(side, crouchLean * _crouch);
			if (side == 0) {
				_squash *= 1 - 0.06f * _crouch;
			}
		}

		/// <summary>Crouched, it's shorter for the lighting too.</summary>
		void Shrink() {
			if (_volume == null || _character == null) {
				return;
			}
			// Changes under 0.005 are ignored, so the volume isn't marked changed every frame.
			float height = _restHeight * Mathf.Lerp(1, _character.crouchHeight, _crouch);
			if (Mathf.Abs(_volume.height - height) > 0.005f) {
				_volume.height = height;
				_volume.MarkChanged();
			}
		}

		/// <summary>Out of breath: bent over, panting, hands on the knees when stood still.</summary>
		void Winded(float dt, float pace, float side) {
			// Bent over and panting while stamina says winded and it isn't staggered, with the
			// hands on the knees only when standing still.
			Stamina stamina = _character.Stamina;
			bool    winded  = stamina != null && stamina.Winded && !_character.IsStaggered;
			float   still   = 1 - Mathf.Clamp01(pace * 2);
			_winded = Mathf.Lerp(_winded, winded ? 1 : 0, Smooth.Factor(4, dt));
			if (_winded < 0.01f) {
				return;
			}
			float breath = Mathf.Sin(Time.time * pantSpeed * Mathf.PI * 2);
			// Bends 30% as much while moving as standing still.
			float weight = _winded * Mathf.Lerp(0.3f, 1, still);
			LeanForward(side, windedBend * weight);
			_drop += windedDrop * weight + breath * pant * _winded;
			_squash *= 1f + breath * 0.02f * _winded;
			if (side == 0) {
				_squash *= 1f - 0.05f * weight;
			}
			// Hands go to the knees, a little out front.
			Vector2 knees = (Vector2)Root.position + new Vector2(side * 0.08f, 0.2f);
			// Hands only go to the knees standing still. Moving, the still factor takes them off.
			float hands = _winded * still;
			Want(ref _leftTarget,  ref _leftWeight,  knees + Vector2.left  * 0.07f, hands);
			Want(ref _rightTarget, ref _rightWeight, knees + Vector2.right * 0.07f, hands);
		}

		/// <summary>Dipping and leaning onto the bad leg each stride.</summary>
		void Limp(float dt, float side) {
			// The last position is updated even when not limping, so a limp that starts later
			// doesn't count old distance.
			float   limping = LimpAmount();
			Vector2 at      = Root.position;
			float   took    = Vector2.Distance(at, _lastPosition);
			_lastPosition = at;
			if (limping <= 0) {
				return;
			}
			// With stride 0.4, moving 0.02 in a frame advances the phase by 0.02 / 0.4 × 2π =
			// π/10.
			_limpPhase += took / Mathf.Max(0.05f, stride) * Mathf.PI * 2;
			// Zero through half of each cycle, where the sine is negative. It only dips fully at
			// 0.5 units a second or more, so creeping barely limps.
			float footfall = Mathf.Pow(Mathf.Max(0, Mathf.Sin(_limpPhase)), 2) *
			                 Mathf.Clamp01(took / Mathf.Max(0.0001f, dt) * 2);
			_drop += limpDip * limping * footfall;
			_lean += BadLeg() * limpLean * limping * footfall;
		}

		/// <summary>Which way to lean for the worst-wounded leg: 1 for the left, -1 for the right.</summary>
		float BadLeg() {
			// The leg with the most severe wound. With no wounds, or none to a leg, it leans as
			// for the left.
			Wounds wounds = _character.Wounds;
			float  worst  = 0;
			float  side   = 1;
			if (wounds == null) {
				return side;
			}
			IReadOnlyList<Wounds.Wound> all  = wounds.All;
			Hurtbox                     part = null;
			for (int i = 0; i < all.Count; i++) {
				Wounds.Wound wound = all[i];
				if (wound.region == Hurtbox.Region.Leg && wound.part != null && wound.severity > worst) {
					worst = wound.severity;
					part  = wound.part;
				}
			}
			if (part != null) {
				// A body part named with a trailing L counts as the left leg; any other name as
				// the right.
				side = part.name.EndsWith("L") ? 1 : -1;
			}
			return side;
		}

		/// <summary>Cornered and unarmed: arms over the head up close, begging hands out further off.</summary>
		void Cower(float dt, float pace, float side) {
			// Cowers or begs when an unarmed NPC that won't arm is fleeing, startled or retreating
			// from a target inside cowerRange and barely moving.
			bool  cowering = false;
			float distance = 0;
			if (_brain != null && !_brain.IsArmed && !_brain.WouldArm && _brain.Target != null && pace < 0.3f) {
				NpcBrain.State state = _brain.Current;
				if (state == NpcBrain.State.Flee || state == NpcBrain.State.Startled || state == NpcBrain.State.Retreat) {
					distance = Vector2.Distance(Root.position, _brain.Target.transform.position);
					cowering = distance < cowerRange;
				}
			}
			_cower = Mathf.Lerp(_cower, cowering ? 1 : 0, Smooth.Factor(5, dt));
			if (_cower < 0.01f) {
				return;
			}
			// Begging hands go out when the threat is between cowerClose and cowerRange.
			bool close = distance < cowerClose;
			// Trembling.
			float jitter = Mathf.PerlinNoise(Time.time * 14, 3.7f) - 0.5f;
			_drop      += cowerDrop * _cower;
			_lean      += jitter * 3f * _cower;
			_headShift += Vector2.down * (0.03f * _cower);
			Vector2 up    = _body.up;
			Vector2 right = _body.right;
			if (close) {
				Vector2 head = _head != null ? (Vector2)_head.position : (Vector2)_body.position + up * 0.3f;
				Want(ref _leftTarget,  ref _leftWeight,  head - right * 0.07f + up * 0.03f, _cower);
				Want(ref _rightTarget, ref _rightWeight, head + right * 0.07f + up * 0.05f, _cower);
				return;
			}
			// The hands reach out toward the threat.
			Vector2 toThreat = ((Vector2)_brain.Target.transform.position - (Vector2)Root.position).normalized;
			Vector2 beg      = (Vector2)_body.position + toThreat * 0.16f + up * (0.12f + jitter * 0.02f);
			Want(ref _leftTarget,  ref _leftWeight,  beg - right * 0.05f, _cower);
			Want(ref _rightTarget, ref _rightWeight, beg + right * 0.05f + up * 0.02f, _cower);
		}

		/// <summary>Reeling while staggered: arms flailing, swaying - still a little after it when dazed.</summary>
		void Stagger(float side) {
			// Reels only while the character reports being staggered. The steps themselves come
			// from FixedUpdateTimed.
			if (!_character.IsStaggered) {
				return;
			}
			float since = Time.time - _staggerStart;
			// Fades over two steps' time more than the normal step count.
			float fresh = Mathf.Clamp01(1 - since / (stepTime * (staggerSteps + 2)));
			if (fresh <= 0 && !_dazed) {
				return;
			}
			// Dazed keeps at least 0.4 of the reel for as long as the stagger lasts.
			float reel = Mathf.Max(fresh, _dazed ? 0.4f : 0);
			_lean += Mathf.Sin(since * 9) * 6 * reel;
			Vector2 up    = _body.up;
			Vector2 right = _body.right;
			Vector2 torso = _body.position;
			float   flap  = since * 12;
			Want(ref _leftTarget,  ref _leftWeight,  torso - right * 0.24f + up * (0.1f + Mathf.Sin(flap) * 0.05f), reel);
			Want(ref _rightTarget, ref _rightWeight, torso + right * 0.24f + up * (0.1f + Mathf.Sin(flap + 2) * 0.05f), reel);
		}

		/// <summary>Bent to the work while the hands are tending something - leaning back against a load being dragged.</summary>
		void Working(float side) {
			// Dragging leans away from the grip, clamped to 10 degrees at a unit or more in x, and
			// skips the plain tending pose.
			if (_hands != null && _hands.Tending && _character.Dragging != null && _character.Dragging.Active) {
				Vector2 fromGrip = (Vector2)Root.position - _character.Dragging.Grip;
				_lean      -= Mathf.Clamp(fromGrip.x, -1, 1) * 10f;
				_drop      += 0.03f;
				_headShift += Vector2.down * 0.01f;
				return;
			}
			if (_hands == null || !_hands.Tending) {
				return;
			}
			LeanForward(side, 7);
			_headShift += Vector2.down * 0.02f;
			_headTilt  -= side * 8;
		}

		/// <summary>The player's head tips toward where it's aiming.</summary>
		void Look(float dt, float side) {
			// Only the player follows the aim. Tending with the hands takes precedence.
			if (!(_character is PlayerMovement) || _head == null || (_hands != null && _hands.Tending)) {
				return;
			}
			Vector2 toAim  = _character.AimPoint - (Vector2)_head.position;
			float   dist   = toAim.magnitude;
			Vector2 dir    = dist > 0.01f ? toAim / dist : Vector2.zero;
			// The head shift grows with the aim distance, full at 2 units.
			Vector2 shift  = dir * (lookShift * Mathf.Clamp01(dist / 2));
			float   facing = side != 0 ? side : 1;
			float   tilt   = side != 0 ? dir.y * lookTilt * facing : 0;
			float   blend  = Smooth.Factor(lookSpeed, dt);
			_look        = Vector2.Lerp(_look, shift, blend);
			_lookTiltNow = Mathf.Lerp(_lookTiltNow, tilt, blend);
			_headTilt   += _lookTiltNow;
		}

		/// <summary>Keeps whichever want for a hand is strongest.</summary>
		static void Want(ref Vector2 target, ref float weight, Vector2 to, float strength) {
			// Only a strictly stronger want replaces the current one, so among equals the first
			// caller keeps the hand.
			if (strength <= weight) {
				return;
			}
			target = to;
			weight = strength;
		}

		void ApplyBody() {
			// Untouched since we wrote it, the animation didn't set it this frame - start from what it had.
			if (_bodyLayered && Same(_body.localRotation, _bodyWroteRot) && Same(_body.localPosition, _bodyWrotePos)) {
				// Left untouched since the last write, the transform still holds last frame's
				// offsets. Restoring the base stops them from stacking frame on frame.
				_body.localRotation = _bodyBaseRot;
				_body.localPosition = _bodyBasePos;
			}
			// Whatever the rig holds now, animated or restored, becomes the base the offsets are
			// laid on.
			_bodyBaseRot = _body.localRotation;
			_bodyBasePos = _body.localPosition;
			_body.localRotation = _bodyBaseRot * Quaternion.Euler(0, 0, _lean);
			_body.localPosition = _bodyBasePos + new Vector3(_shift, -_drop, 0);
			if (_turn == null) {
				_body.TryGetComponent(out _turn);
			}
			bool  turning = _character != null && _character.enabled && _turn != null && _turn.enabled;
			float width   = turning ? _character.DrawnWidth : 1;
			// Rounded to steps of 1/500, so tiny changes in incline don't change the scale every
			// frame.
			float incline = turning && _character.Incline != null ? Mathf.Round(_character.Incline.Squash * 500) / 500 : 1;
			// Girth widens the stretch by up to 12%.
			float girth   = _character != null ? 1 + Mathf.Clamp01(_character.girth) * 0.12f : 1;
			_stretch.Apply(_body, girth);
			float x = Mathf.Abs(_restScale.x) * _narrow * width;
			// Keeps the sign of the current x scale, so a flipped body stays flipped.
			_body.localScale = new Vector3(_body.localScale.x < 0 ? -x : x, _restScale.y * _squash * incline, _restScale.z);
			_bodyWroteRot = _body.localRotation;
			_bodyWrotePos = _body.localPosition;
			_bodyLayered  = true;
		}

		/// <summary>
		/// Exact comparison on purpose: any write by someone else, however small, means the rig was
		/// set afresh.
		/// </summary>
		static bool Same(Quaternion a, Quaternion b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

		static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

		/// <summary>
		/// Lays the tilt and shift onto the head, starting again from the base if the head hasn't
		/// been touched since last written. It only poses a head that sits under the body.
		/// </summary>
		void ApplyHead() {
			if (_head == null || !_head.IsChildOf(_body)) {
				return;
			}
			if (_headLayered && Same(_head.localRotation, _headWroteRot) && Same(_head.localPosition, _headWrotePos)) {
				_head.localRotation = _headBaseRot;
				_head.localPosition = _headBasePos;
			}
			_headBaseRot = _head.localRotation;
			_headBasePos = _head.localPosition;
			// The head shift is built in world terms, so it is turned into the parent's local
			// space before it is added.
			Vector3 shift = _head.parent != null ? _head.parent.InverseTransformVector(_headShift) : (Vector3)_headShift;
			_head.localRotation = _headBaseRot * Quaternion.Euler(0, 0, _headTilt);
			_head.localPosition = _headBasePos + new Vector3(shift.x, shift.y, 0);
			_headWroteRot = _head.localRotation;
			_headWrotePos = _head.localPosition;
			_headLayered  = true;
		}

		void ApplyHands(float dt) {
			// The shown weights chase the wanted ones, so a hand eases onto and off a target
			// instead of snapping.
			float blend = Smooth.Factor(8, dt);
			_leftShown  = Mathf.Lerp(_leftShown, _leftWeight, blend);
			_rightShown = Mathf.Lerp(_rightShown, _rightWeight, blend);
			bool tending = _hands != null && _hands.enabled && _hands.Tending;
			Move(_leftHand, _leftTarget, _leftShown,
			     !tending && (_hands == null || !_hands.enabled || !_hands.LeftBusy && !_hands.LeftAway));
			Move(_rightHand, _rightTarget, _rightShown,
			     !tending && (_hands == null || !_hands.enabled || !_hands.RightBusy));
		}

		/// <summary>
		/// Moves the hand partway to the target by the eased weight, keeping its z. A busy or
		/// missing hand, or one not under the body, is left alone.
		/// </summary>
		void Move(Transform hand, Vector2 target, float weight, bool free) {
			if (hand == null || !free || weight < 0.01f || !hand.IsChildOf(_body)) {
				return;
			}
			Vector2 at = Vector2.Lerp(hand.position, target, Mathf.SmoothStep(0, 1, weight));
			hand.position = new Vector3(at.x, at.y, hand.position.z);
		}
	}
}
