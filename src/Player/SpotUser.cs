using UnityEngine;

namespace Player
{
    /// <summary>
    /// Puts an NPC's actual body into whatever it is using, for anything it works for too
    /// long to hold a pose: the blacksmith at the anvil, a farmer at the plough, the monk in
    /// the temple.
    ///
    /// The body is not turned into a separate prop; the same Character is moved and posed.
    /// It keeps being an NPC the whole time - its brain keeps talking, greeting, reacting to
    /// noise - because none of that is stopped, only the walking is.
    ///
    /// Takes a graduated, deterministic, interruptible lower-body-led transform toward a
    /// posture at a Spot. Hips and spine are the spine.
    ///
    /// What it arranges, in order of importance:
    ///
    /// 1. A smooth trajectory from wherever the feet are to the seat. Not a pose at the
    ///    end - the path down, which is most of what 'sitting down' looks like.
    /// 2. Weight arriving last. The body settles, eases, looks for a way of sitting that's
    ///    comfortable.
    /// 3. Weight leaving first. The posture lets go before the walk starts, because it
    ///    can't hand control back while it's still settling.
    ///
    /// Interruptible at every stage, so all of this reads TARGETS each frame and eases
    /// towards them. No timer state, no step indices, nothing to resume half-way through
    /// and be wrong about.
    ///
    /// The spot claims itself through it (see Spot) and the body comes back the moment it
    /// is let go of.
    /// </summary>
    [DefaultExecutionOrder(217)]
    public class SpotUser : MonoBehaviour
    {
        /// <summary>
        /// Seconds for _p to go the full way from 0 to 1 for each posture.
        /// </summary>
        [Header("Getting In and Out")]
        public float sitTime = 1f;
        public float lieTime = 2f;
        public float leanTime = .6f;
        public float kneelTime = 1.1f;
        public float standTime = .35f;

        /// <summary>
        /// A hurried rise takes this share of the normal time. At .4, a one-second sit ends in .4
        /// s.
        /// </summary>
        [Tooltip("Getting up in a hurry takes this share of the time.")]
        [Range(.1f, 1f)]
        public float hurry = .4f;

        // Counted up in Awake - every spot user made.
        public static int Made { get; private set; }

        [Header("Body")]
        [Tooltip("How far above the seat the middle of the torso sits.")]
        public float hipAbove = .13f;
        [Tooltip("How far it drops going down on one knee.")]
        public float kneelDrop = .2f;

        [Tooltip("How flat a bed looks from the camera - same as lying on the floor.")]
        [Range(.2f, 1f)]
        public float flatten = .5f;

        public Spot Spot { get; private set; }

        /// <summary>
        /// True in every stage, including the rise back out.
        /// </summary>
        public bool HoldsBody => _stage != Stage.None;

        /// <summary>
        /// Getting into the spot or settled at it - not on the way back out.
        /// </summary>
        public bool InUse => _stage == Stage.Settling || _stage == Stage.Holding;

        public bool Busy => _stage == Stage.Settling || _stage == Stage.Rising;

        /// <summary>Lying, not just on the sprite - this character, in this place, for now.</summary>
        public bool Lying => HoldsBody && Spot != null && Spot.posture == Spot.Posture.Lie && _p > .5f;

        private Character _character;
        private NpcBrain _brain;
        private CharacterInventory _inventory;
        private ProceduralHands _hands;
        private ProceduralLegs[] _legs;
        private DirectionFlipper[] _flippers;
        private Transform _body, _neck, _head;
        private Transform _leftHand, _rightHand, _leftFoot, _rightFoot;
        private Vector2 _standBody;
        private Vector2 _standFootL, _standFootR;
        private float _standAngle;
        private Vector3 _bodyScale, _neckScale, _headBase;
        private Quaternion _headRot;
        private bool _showingFace;
        public Vector2 FaceWay { get; private set; } = Vector2.down;
        private int _habit;                        // which way they incline, per character
        private float _breathRate = 1f;

        // The restlessness, in one place so the spot can describe how a task fits.
        private float _nextShift, _shiftStart, _shiftLength;
        private int _shift;                        // 0 none, else the shift number

        private bool _legsCrossed;
        private float _headSide;

        private Stage _stage = Stage.None;
        private float _p;
        private float _heldSince;
        private float _rate;

        Transform Root => _character.transform;
        private float _cycle;
        private float _cycleLength = 1f;
        private float _pauseUntil;
        private int _blows, _blowsBeforePause;
        private float _lastPhase;

        // What they're holding, built once and left hidden between uses.

        private SpriteRenderer _held;
        private float _heldLength;
        private Sprite _tool;
        private SpriteRenderer _heldEnd;
        private bool _hasEnd;
        private Vector2 _endWay = Vector2.down;
        private float _breathPhase;                // their own, or every sitter breathes on one beat
        private float _nextDust;
        private float _lastToss;
        private float _cheerTempo = 1f;

        private Cheer _cheer;
        private float _cheerUntil;
        private float _cheerSeed;                  // their own drift through how interested they are
        private float _nextWhoop;
        private bool _cheerHops;
        private bool _cheerHandsSet;
        private Vector2 _cheerL, _cheerR;          // where they're eased to, so a change of arm reaches and doesn't cut
        private HumanVoice _voice;

        /// <summary>
        /// None, then Settling, Holding, Rising and back to None. An instant Use starts at Holding,
        /// and Abort goes straight to None from anywhere.
        /// </summary>
        enum Stage
        {
            None,
            Settling,
            Holding,
            Rising
        }

        enum Cheer
        {
            Watch,
            Clap,
            ClapHigh,
            Pump,
            Arms,
            Wave
        }

        // Awake, not Start: the rig is looked up once, before anything asks this to use a spot.

        void Awake()
        {
            Made++;

            // Per-character phase and rate, so a row of sitters doesn't breathe in step.
            _breathPhase = Random.value * 10f;
            _breathRate = Random.Range(.85f, 1.15f);
            _character = GetComponent<Character>();
            // Going through object lets the cast compile whatever the types; it is null for a
            // character that isn't an NpcBrain.
            _brain = (object)_character as NpcBrain;
            _inventory = GetComponentInChildren<CharacterInventory>();

            var rig = GetComponentsInChildren<Transform>(true);
            _body = Find(rig, "Body");
            _neck = Find(rig, "HeadHolder");
            _head = Find(rig, "Head");
            _leftHand = Find(rig, "HandL");
            _rightHand = Find(rig, "HandR");
            _flippers = GetComponentsInChildren<DirectionFlipper>(true);
            _legs = GetComponentsInChildren<ProceduralLegs>(true);

            // Only the first legs component supplies the feet that the pose drives.
            if (_legs.Length > 0)
            {
                _leftFoot = _legs[0].leftFoot;
                _rightFoot = _legs[0].rightFoot;
            }

            if (_body != null)
                _hands = _body.GetComponentInChildren<ProceduralHands>(true);
        }

        static Transform Find(Transform[] rig, string name)
        {
            foreach (var t in rig)
                if (t.name == name) return t;

            return null;
        }

        void OnDisable()
        {
            Abort();
        }

        /// <summary>
        /// Start using a spot. Returns false - and does nothing - if it's someone else's,
        /// or this character has no settable body.
        ///
        /// Instant puts them there at once, for a body despawned and set back up, and for
        /// a first frame nobody was looking at.
        /// </summary>
        public bool Use(Spot spot, bool instant = false)
        {
            // A body on its way out can't be taken again until Restore has run and the stage is
            // None. Someone else's spot is refused before the current one is let go of.
            if (spot == null || _body == null || !_character.IsAlive || !_body.IsChildOf(Root) ||
                _stage == Stage.Rising || !spot.IsFreeFor(_character))
                return false;

            // Already using one and this is a different one: let go of the first.
            if (_stage != Stage.None)
                Abort();

            if (!spot.Claim(_character))
                return false;

            Spot = spot;

            var standing = (Vector2)Root.position;

            // Kept relative to the root, so Standing() follows a root that moves while they are
            // posed.
            _standBody = (Vector2)_body.position - standing;
            // Their own pose, as left - not upright.
            _standAngle = _body.eulerAngles.z;
            _bodyScale = _body.localScale;
            _neckScale = _neck != null ? _neck.localScale : Vector3.one;
            _headBase = _head != null ? _head.localPosition : Vector3.zero;
            _headRot = _head != null ? _head.localRotation : Quaternion.identity;
            _standFootL = _leftFoot != null ? (Vector2)_leftFoot.position - standing : new Vector2(-.08f, -.15f);
            _standFootR = _rightFoot != null ? (Vector2)_rightFoot.position - standing : new Vector2(.08f, -.15f);

            // The legs would otherwise place the feet themselves every frame; Restore enables them
            // again.
            foreach (var leg in _legs)
                leg.enabled = false;

            // A bed's entrance is along its edge; everything else faces the way the spot does.
            FaceWay = spot.posture == Spot.Posture.Lie ? EdgeFacing(spot) : spot.Facing;
            _habit = Random.Range(0, 3);
            _legsCrossed = Random.value < .3f;
            _headSide = Random.value < .5f ? -1f : 1f;
            _shift = 0;
            _nextShift = Time.time + Random.Range(4f, 9f);

            _cycle = Random.value;
            _cycleLength = CycleLength();
            _blows = 0;
            _blowsBeforePause = Random.Range(4, 8);
            _pauseUntil = 0;
            _cheerHandsSet = false;     // a man left applauding starts again from his own arms
            _cheerUntil = 0;            // and is allowed to start a different way of it

            // Instant skips Settling and starts at full posture.
            _p = instant ? 1f : 0f;
            _stage = instant ? Stage.Holding : Stage.Settling;
            // The start of Settled's .6 s ease-in, reset again when Settling ends.
            _heldSince = Time.time;

            // Seconds to get fully in become a rate in _p per second. sitTime 1 gives 1/s and
            // lieTime 2 gives .5/s. The .05 floor caps the rate at 20 and keeps a zero time from
            // dividing by zero.
            _rate = 1f / Mathf.Max(.05f, TimeFor(spot.posture));

            _tool = WorkTools.For(spot, out var end);
            ShowHeld(_tool, end);

            return true;
        }

        /// <summary>
        /// Stand up and give the body back. Runs the reverse of Use: the posture eases out
        /// and the character walks on only when it's clear. Returns immediately; the pose
        /// finishes handing back by itself.
        /// </summary>
        public void Leave(bool hurried = false)
        {
            // A second calm Leave while rising keeps the current pace; a hurried one re-times it
            // faster.
            if (_stage == Stage.None || (_stage == Stage.Rising && !hurried))
                return;

            // The rate is for a full 0 to 1, but rising starts from the current _p. Leaving a
            // bench half-settled takes .5 s, and a hurried full rise from it takes 1 * .4 = .4 s.
            var time = TimeFor(Spot.posture) * (hurried ? hurry : 1f);

            _rate = 1f / Mathf.Max(.05f, time);
            _stage = Stage.Rising;
        }

        void Abort()
        {
            if (_stage == Stage.None) return;
            Restore();
        }

        float TimeFor(Spot.Posture posture)
        {
            switch (posture)
            {
                case Spot.Posture.Sit: return sitTime;
                case Spot.Posture.Lie: return lieTime;
                case Spot.Posture.Lean: return leanTime;
                case Spot.Posture.Kneel: return kneelTime;
                default: return standTime;
            }
        }

        void Restore()
        {
            // The body, back. Legs, facing and the old target are owned by the movement
            // again from the next frame.

            if (_body != null) _body.localScale = _bodyScale;
            if (_neck != null) _neck.localScale = _neckScale;

            if (_head != null)
            {
                _head.localPosition = _headBase;
                _head.localRotation = _headRot;
            }

            ShowFace(false);
            _tool = null;
            ShowHeld(null, null);

            foreach (var leg in _legs)
                if (leg != null) leg.enabled = true;

            Spot?.Release(_character);
            Spot = null;

            // _p at 0 keeps Lying false once the body is back.
            _stage = Stage.None;
            _p = 0;
        }

        // --- Ticking ---
        //
        // Everything that could turn the body back (a fight, the spot being taken) is checked
        // at the TOP, not inside Posed, so no phase outlives what made it ineligible.

        // A man posed at a seat doesn't walk off it on the next frame because his target is
        // somewhere else.

        void FixedUpdate()
        {
            // Only a knockback keeps its velocity, so a hit character is still thrown while Posed
            // gets them up in a hurry.
            if (_stage != Stage.None && _character.rb != null && _character.rb.simulated
                && !_character.IsKnockedBack)
                _character.rb.linearVelocity = Vector2.zero;
        }

        /// <summary>
        /// Late in the frame, so it corrects what the body did by itself.
        /// </summary>
        void LateUpdate()
        {
            if (_stage == Stage.None) return;

            using (Environment.BuildTimes.Time("Spot users"))
                Posed();
        }

        void Posed()
        {
            // Checked before any easing, so a body that has become ineligible snaps back at once
            // rather than rising.
            if (!StillMine())
            {
                Abort();
                return;
            }

            // Actually hurt gets them up first, in a hurry.
            if ((_character.IsStaggered || _character.IsKnockedBack) && _stage != Stage.Rising)
                Leave(true);

            var dt = Time.deltaTime;

            switch (_stage)
            {
                case Stage.Settling:
                    _p = Mathf.MoveTowards(_p, 1, _rate * dt);

                    if (_p >= 1)
                    {
                        _stage = Stage.Holding;
                        _heldSince = Time.time;
                    }
                    break;

                case Stage.Rising:
                    _p = Mathf.MoveTowards(_p, 0, _rate * dt);

                    if (_p <= 0)
                    {
                        // The body is back. What they hold goes with it.
                        Restore();
                        // Restore cleared Spot, so no pose may be built or applied this frame.
                        return;
                    }
                    break;
            }

            SheatheAll();
            Shifts();
            // Shifts first, so Settled reads this frame's shift.
            Apply(Posed(dt));
        }

        /// <summary>
        /// The body is still ours, whatever else is going on - for the whole of the posture.
        /// Use and StillMine test the same things.
        /// </summary>
        bool StillMine()
        {
            if (Spot == null || !_character.enabled || !_character.IsAlive) return false;
            if (_body == null || !_body.IsChildOf(Root)) return false;

            // Rolling is a different posture, owned by someone else.
            if (_character.IsRolling) return false;

            // Down or flat is a body the spot wasn't put down for, and neither is crawling.
            var fall = _character.GetComponent<FallOver>();
            if (fall != null && fall.IsDown) return false;

            var crawl = GetComponentInChildren<Crawl>();
            return crawl == null || !crawl.IsCrawling;
        }

        /// <summary>
        /// Weapons away, either hand, for as long as the body is posed.
        /// </summary>
        void SheatheAll()
        {
            if (_inventory == null) return;

            if (_inventory.CurrentWeaponHeld != null && _inventory.CurrentWeaponHeld.Weapon != null)
                _inventory.CurrentWeaponHeld.Weapon.Sheathe();

            if (_inventory.OffHandHeld != null && _inventory.OffHandHeld.Weapon != null)
                _inventory.OffHandHeld.Weapon.Sheathe();
        }

        // --- The poses ---

        struct Pose
        {
            public Vector2 Body;       // torso position
            public float Angle;
            public float Squash;       // torso scale
            public float Head;          // torso-local rotation
            public Vector2 HeadShift;
            public Vector2 FootL, FootR;
            public Vector2 HandL, HandR;
            public float HandWeightL, HandWeightR;
        }

        Pose Standing()
        {
            var standing = (Vector2)Root.position;

            return new Pose
            {
                Body = standing + _standBody,
                Angle = _standAngle,
                Squash = 1,
                FootL = standing + _standFootL,
                FootR = standing + _standFootR,
                HandL = _leftHand != null ? (Vector2)_leftHand.position : standing,
                HandR = _rightHand != null ? (Vector2)_rightHand.position : standing,
            };
        }

        Pose Posed(float dt)
        {
            var stand = Standing();
            var spot = Spot;

            switch (spot.posture)
            {
                case Spot.Posture.Sit:
                    return Sitting(stand, spot.Surface, spot.Ground, spot.Facing, _p, spot.backrest, true);

                case Spot.Posture.Lie:
                    return InBed(stand);

                case Spot.Posture.Lean:
                    return Leaning(stand);

                case Spot.Posture.Kneel:
                    return Kneeling(stand);

                default:
                    return Standing(stand);
            }
        }

        /// <summary>
        /// A ground direction as the camera sees it: the depth axis drawn at half height.
        /// </summary>
        static Vector2 Screen(Vector2 ground) => new(ground.x, ground.y * .5f);

        // --- Across the facing ---
        //
        // Their left as the camera sees it, screen-axis - the "across" figures every hand
        // placement and every face direction is built from.

        /// <summary>
        /// Across the facing, in screen space: what the camera calls across keeps its size
        /// and only what it calls facing squashes.
        /// </summary>
        static Vector2 Across(Vector2 facing) => Screen(new Vector2(-facing.y, facing.x));

        /// <summary>-1, 1, or 0 when facing straight at or away from the camera.</summary>
        static float SideOf(Vector2 facing) => facing.x > .35f ? 1 : facing.x < -.35f ? -1 : 0;

        /// <summary>
        /// On a seat - a bench at `seat`, with the camera's ground at `ground`.
        ///
        /// `p` goes 0 to 1 over the drop in, so it's what the trajectory is driven by.
        /// </summary>
        Pose Sitting(Pose stand, Vector2 seat, Vector2 ground, Vector2 facing, float p, bool backrest, bool withTask)
        {
            var front = Screen(facing);
            var across = Across(facing);
            var side = SideOf(facing);
            // settle is sin(p * pi): 0 at both ends and 1 at p .5. That makes the lean back and
            // the hands on the thighs a mid-drop thing only.
            var drop = Mathf.SmoothStep(0, 1, p);
            var settle = Mathf.Sin(p * Mathf.PI);

            var pose = stand;
            pose.Body = Vector2.Lerp(stand.Body, seat + Vector2.up * hipAbove - front * .02f, drop);
            pose.Body -= front * (.04f * settle);                        // falls back, then settles forward
            // Without a backrest, at p .5 the body tips 2 * .5 + 16 = 17 degrees toward the side
            // it faces; seated it rests at 2, or -5 against a backrest.
            pose.Angle = stand.Angle - side * ((backrest ? -5f : 2f) * drop + 16f * settle);
            pose.Squash = side == 0 ? Mathf.Lerp(1, .96f, drop) : 1;    // flatter seen from the side
            pose.Head = side * 4 * settle;

            // The feet come up after the body, and land square to what's ahead.
            var seatHeight = Mathf.Max(0, Spot.height - .35f);                          // the cushion up off the floor
            // Feet go .13 ahead of the ground point plus a fifth of the seat height, at most .1. A
            // .5 high seat gives .23.
            var foot = ground + front * (.13f + Mathf.Min(.1f, Spot.height * .2f)) + Vector2.up * seatHeight;
            var left = foot - across * .06f;
            var right = foot + across * .06f;

            if (_legsCrossed)
            {
                left = foot + across * .02f + front * .02f;
                right = foot + across * .05f;
            }

            pose.FootL = Step(stand.FootL, left, p, 0);
            pose.FootR = Step(stand.FootR, right, p, .3f);

            // Hands to the front of the seat, up the thighs.
            var thigh = seat - across * .13f + Vector2.up * .02f;
            var thighR = seat + across * .13f + Vector2.up * .02f;

            // In the lap once seated; the hands come after the feet.

            var lapL = pose.Body - Vector2.up * .1f + front * .08f - across * .06f;
            var lapR = pose.Body - Vector2.up * .1f + front * .08f + across * .06f;
            pose.HandL = lapL;
            pose.HandR = lapR;
            // Hands start taking over at p .3 and have it fully at 1. At p .65 the weight is .5.
            pose.HandWeightL = pose.HandWeightR = Mathf.SmoothStep(0, 1, Mathf.Clamp01((p - .3f) / .7f));

            // Tasks first, so while settle is above zero the thigh bracing below wins over the
            // task hands.
            if (withTask) Tasks(ref pose, facing, drop);
            if (settle > .01f)
            {
                pose.HandL = Vector2.Lerp(pose.HandL, thigh, settle);
                pose.HandR = Vector2.Lerp(pose.HandR, thighR, settle);
                pose.HandWeightL = Mathf.Max(pose.HandWeightL, settle);
                pose.HandWeightR = Mathf.Max(pose.HandWeightR, settle);
            }

            return pose;
        }

        /// <summary>One foot arriving in its place: a short arc, not a slide.</summary>
        static Vector2 Step(Vector2 from, Vector2 to, float p, float delay)
        {
            // The foot moves over a .6 span of p starting at `delay`, lifting up to .03 at
            // halfway. Delay .3 lands it at p .9, and delay .4 at exactly 1.
            var t = Mathf.Clamp01((p - delay) / .6f);
            var eased = Mathf.SmoothStep(0, 1, t);

            return Vector2.Lerp(from, to, eased) + Vector2.up * (Mathf.Sin(t * Mathf.PI) * .03f);
        }

        /// <summary>
        /// Which way a bed's patient gets in along its side (Spot.approach), or, with nothing
        /// set, across the bed's own facing.
        /// </summary>
        static Vector2 EdgeFacing(Spot spot)
        {
            if (spot.approach.sqrMagnitude > .0001f)
                return spot.approach.normalized;

            // Across the prefab's own facing.
            var dir = spot.Facing;
            // The facing turned a quarter clockwise. The copy pointing down the screen is taken,
            // so they get in on the camera side. A flat result, as for facing (0, 1), gives (-1,
            // 0).
            var along = new Vector2(dir.y, -dir.x);
            return along.y < 0 ? along : -along;
        }

        /// <summary>In a bed: the torso down flat, hips first onto the pillow.</summary>
        Pose InBed(Pose stand)
        {
            var spot = Spot;
            var edge = EdgeFacing(spot);
            var ground = spot.Ground + Screen(edge) * .1f;
            var seat = ground + Vector2.up * spot.height;
            // The first 45% of _p is the whole sit-down on the bed's edge; lying down takes the
            // rest.
            var drop = Mathf.Clamp01(_p / .45f);
            var pose = Sitting(stand, seat, ground, edge, drop, false, false);

            // Seated up first; only then do they go down.
            if (_p <= .45f)
            {
                FaceWay = edge;
                ShowFace(false);
                return pose;
            }

            var lie = Mathf.SmoothStep(0, 1, (_p - .45f) / .55f);
            var fwd = spot.Facing;
            // The bed's length as seen, with depth flattened. Facing (0, 1) at flatten .5 gives
            // length .5, and the torso squashes to half. Facing (1, 0) keeps its full length of 1.
            var across = new Vector2(fwd.x, fwd.y * flatten);
            var lenAcross = across.magnitude;
            var head = across / Mathf.Max(.0001f, lenAcross);
            var shoulder = new Vector2(head.y, -head.x);
            var mattress = spot.Surface + Vector2.up * .02f;

            pose.Body = Vector2.Lerp(pose.Body, mattress + head * (.08f * lenAcross), lie);
            // Turns the torso's up axis along `head`. Head (1, 0) gives -90 degrees, up pointing
            // right.
            pose.Angle = Mathf.LerpAngle(pose.Angle, Mathf.Atan2(-head.x, head.y) * Mathf.Rad2Deg, lie);
            pose.Squash = Mathf.Lerp(pose.Squash, lenAcross, lie);
            pose.Head = Mathf.Lerp(pose.Head, 0, lie);

            // Their feet stay where they were until the body is going down, then swing up
            // onto the mattress, square with the head.

            var settle = Mathf.SmoothStep(0, 1, Mathf.Clamp01((lie - .2f) / .8f));
            var feetAt = mattress - head * (.3f * lenAcross);
            pose.FootL = Vector2.Lerp(pose.FootL, feetAt - shoulder * .05f, settle) + Vector2.up * (Mathf.Sin(settle * Mathf.PI) * .08f);
            pose.FootR = Vector2.Lerp(pose.FootR, feetAt + shoulder * .05f, settle) + Vector2.up * (Mathf.Sin(settle * Mathf.PI) * .06f);

            // Turned to the camera once more than half lain; ShowFace acts only on a change.
            FaceWay = lie > .5f ? Vector2.down : edge;
            ShowFace(lie > .5f);

            // Hands at the chest, or at the side - they're asleep, not at a table.
            var chest = pose.Body + head * .02f;
            var handedL = _habit == 0 ? chest - shoulder * .03f : pose.Body - shoulder * .12f - head * .06f;
            var handedR = chest + shoulder * .03f;

            // Asleep by default. A man on a bed who has something to do is not a sleeper, and
            // doesn't get his arms folded for him.
            if (spot.task == Spot.Task.Rest)
            {
                pose.HandL = Vector2.Lerp(pose.HandL, handedL, lie);
                pose.HandR = Vector2.Lerp(pose.HandR, handedR, lie);
                pose.HandWeightL = pose.HandWeightR = Mathf.Max(pose.HandWeightL, lie);

                Settled(ref pose, fwd);
            }
            else Tasks(ref pose, fwd, lie);

            return pose;
        }

        Pose Leaning(Pose stand)
        {
            var spot = Spot;
            var facing = spot.Facing;

            var front = Screen(facing);
            var across = Across(facing);
            var side = SideOf(facing);
            var p = Mathf.SmoothStep(0, 1, _p);
            var ankles = ((Vector2)Root.position + new Vector2(0, (_standFootL.y + _standFootR.y) * .5f));

            var pose = stand;
            var target = stand.Body;
            var feetL = stand.FootL;
            var feetR = stand.FootR;
            Vector2 armL, armR;        // forward along the wall, or folded
            float leanDeg = 0;

            switch (spot.lean)
            {
                case Spot.LeanStyle.Shoulder:
                    // Shoulder to the wall, the body leaning into it a little and turning
                    // away from it.
                    var wall = across.normalized * Mathf.Sign(spot.wallSide);
                    target += wall * .03f - Vector2.up * .02f;
                    leanDeg = -Mathf.Sign(wall.x) * 9f;

                    var sole = ankles - wall * .04f;
                    feetL = sole + across * .01f + front * .02f;    // weight on the wall foot
                    feetR = sole + across * .04f;

                    armL = target + Vector2.up * .03f + across * .05f;
                    armR = target + Vector2.up * .05f - across * .05f;
                    break;

                case Spot.LeanStyle.Elbows:
                    // Their chest comes down to lean on the counter.

                    var counter = spot.Ground + front * .2f + Vector2.up * spot.height;
                    target = Vector2.Lerp(target, counter - Vector2.up * .02f - front * .1f, .5f) - Vector2.up * .03f;
                    leanDeg = -side * 22f;

                    feetL = ankles - across * .07f - front * .03f;
                    feetR = ankles + across * .07f + front * .01f;

                    // Elbows down on the lean, hands together.
                    armL = counter - across * .08f;
                    armR = counter + across * .07f + front * .02f;

                    pose.HeadShift = Vector2.down * .015f;
                    break;

                default:
                    // Back to it: a foot set, a lean to shift the weight, arms.
                    target += -front * .03f - Vector2.up * .03f;
                    leanDeg = side * 10f;

                    feetL = ankles + front * .06f - across * .07f;
                    feetR = ankles + front * .06f + across * .07f;
                    if (_habit == 1) feetR = ankles - front * .06f + across * .03f + Vector2.up * .07f;

                    // Arms folded on the body, or hanging low.
                    armL = _habit == 2 ? target - Vector2.up * .09f - front * .02f - across * .08f : target + Vector2.up * .03f + across * .05f;
                    armR = _habit == 2 ? target - Vector2.up * .09f - front * .02f + across * .08f : target + Vector2.up * .05f - across * .05f;
                    break;
            }

            pose.Body = Vector2.Lerp(stand.Body, target, p);
            pose.Angle = stand.Angle + leanDeg * p;
            // Feet follow the raw _p while the body uses the eased p, so the steps keep their own
            // timing.
            pose.FootL = Step(stand.FootL, feetL, _p, 0);
            pose.FootR = Step(stand.FootR, feetR, _p, .25f);
            pose.HeadShift *= p;
            pose.HandL = armL;
            pose.HandR = armR;
            pose.HandWeightL = pose.HandWeightR = p;

            if (spot.task != Spot.Task.Rest)
                Tasks(ref pose, facing, p);
            else
                Settled(ref pose, facing);

            return pose;
        }

        Pose Kneeling(Pose stand)
        {
            var facing = Spot.Facing;
            var front = Screen(facing);
            var across = Across(facing);
            var side = SideOf(facing);

            var ankles = ((Vector2)Root.position + new Vector2(0, (_standFootL.y + _standFootR.y) * .5f));
            // Sixty percent of kneelDrop comes over _p 0 to .6 and the rest over .4 to 1, giving a
            // full kneelDrop at 1.
            var down = Mathf.SmoothStep(0, 1, Mathf.Clamp01(_p / .6f));
            var settle = Mathf.SmoothStep(0, 1, Mathf.Clamp01((_p - .4f) / .6f));
            var sway = Mathf.Sin(_p * Mathf.PI);

            var pose = stand;
            pose.Body = stand.Body
                - Vector2.up * (kneelDrop * (.6f * down + .4f * settle))
                - front * (.03f * sway);
            pose.Angle = stand.Angle - side * 10 * sway;

            // The feet go back behind them, so the knee stays put and the leg reads out
            // rather than vanishing.
            pose.FootL = Step(stand.FootL, ankles - front * .07f - across * .05f, _p, 0);
            // Delay .4 lands the second foot exactly at _p 1.
            pose.FootR = Step(stand.FootR, ankles - front * .06f + across * .05f, _p, .4f);

            // Hands to wherever it's about; until then at the sides.
            pose.HandL = pose.Body - Vector2.up * .1f + front * .06f - across * .06f;
            pose.HandR = pose.Body - Vector2.up * .1f + front * .06f + across * .06f;
            pose.HandWeightL = pose.HandWeightR = settle;

            Tasks(ref pose, facing, settle);
            return pose;
        }

        Pose Standing(Pose stand)
        {
            var pose = stand;
            var t = Mathf.SmoothStep(0, 1, _p);

            Tasks(ref pose, Spot.Facing, t);
            return pose;
        }

        // --- Restless ---
        //
        // A body that has been still a while starts looking for a way of being more
        // comfortable.

        /// <summary>Picks the next shift, and what it means for each kind of seat.</summary>
        void Shifts()
        {
            // A shift in flight is waited out first.
            if (_stage != Stage.Holding || Time.time < _nextShift) return;
            // A running shift is waited out. Once it ends the next comes 4 to 11 s later.
            if (_shift != 0 && Time.time < _shiftStart + _shiftLength) return;

            if (_shift != 0)
            {
                _shift = 0;
                _nextShift = Time.time + Random.Range(4f, 11f);
                return;
            }

            // The integer range excludes 6: shifts 1 to 5.
            _shift = Random.Range(1, 6);
            _shiftStart = Time.time;
            // Leaning forward, shift 3, is held 5 to 10 s; the others pass in 1.6 to 3.2.
            _shiftLength = _shift == 3 ? Random.Range(5f, 10f) : Random.Range(1.6f, 3.2f);

            // Crossing or uncrossing the legs.
            if (_shift == 4 && Spot.posture == Spot.Posture.Sit)
                _legsCrossed = !_legsCrossed;

            // A different way round on the pillow, sometimes.
            if (Spot.posture == Spot.Posture.Lie && Random.value < .5f)
                _headSide = -_headSide;
        }

        /// <summary>
        /// How far into its movement a shift is, 0 up to 1 back to 0 - so every kind
        /// arrives and gets away from it, and the beat is the same whatever the length.
        /// </summary>
        float ShiftEase()
        {
            if (_shift == 0) return 0;

            var into = Time.time - _shiftStart;
            // Eased in and out over .3 of the length, at most .5 s. A 1.6 s shift eases over .48 s
            // at each end.
            var edge = Mathf.Min(.5f, _shiftLength * .3f);
            return Mathf.SmoothStep(0, 1, into / edge) * Mathf.SmoothStep(0, 1, (_shiftLength - into) / edge);
        }

        void Settled(ref Pose pose, Vector2 facing)
        {
            // Eased in over the first 0.6 seconds of holding.

            var settle = Mathf.SmoothStep(0, 1, (Time.time - _heldSince) / .6f) * (_stage == Stage.Holding ? 1 : 0);
            if (settle <= 0) return;

            // True only for a bed.
            var sitting = Spot.posture == Spot.Posture.Lie;
            var side = SideOf(facing);
            var front = Screen(facing);
            var across = Across(facing);

            // Their own time, not a shared one.

            var breath = Mathf.Sin((Time.time * _breathRate + _breathPhase) * Mathf.PI * 2 * (sitting ? .2f : .28f));
            pose.Squash *= 1 + breath * (sitting ? .04f : .028f) * settle;

            // Lying on the pillow their face is turned to one side and they lie still except
            // for breathing.

            if (sitting)
            {
                pose.Head += _headSide * 14f * settle;
                return;
            }

            var shifting = ShiftEase() * settle;
            // A task owns the hands and head, so restlessness gives way to it.
            if (shifting <= 0 || Spot.task != Spot.Task.Rest) return;

            switch (_shift)
            {
                // One full sine over the shift, so the head is back where it started when it ends.
                case 1: // looking about and back
                    pose.Head += Mathf.Sin((Time.time - _shiftStart) / _shiftLength * Mathf.PI * 2) * 10 * shifting;
                    break;

                case 2: // weight from one hip over to the other
                    pose.Angle += side * 5 * shifting;
                    pose.Squash *= 1 - .015f * shifting;
                    break;

                case 3: // bent forward on the knees, arms over them
                    if (Spot.posture == Spot.Posture.Sit)
                    {
                        pose.Angle -= side * 12 * shifting;
                        pose.Body -= Vector2.up * .01f * shifting;

                        var knees = pose.Body + Vector2.up * .2f + front * .04f;
                        pose.HandR = Vector2.Lerp(pose.HandR, knees, shifting);
                    }
                    break;

                case 5: // stood up a little, arms out as they get the feel for the place

                    pose.Squash *= 1 + .03f * shifting;
                    pose.HandL = Vector2.Lerp(pose.HandL, pose.Body + Vector2.up * .4f - across * .08f, shifting);
                    pose.HandR = Vector2.Lerp(pose.HandR, pose.Body + Vector2.up * .4f + across * .08f, shifting);
                    break;
            }
        }

        // --- A task ---
        //
        // The same every time it's done, which is what makes it read as the same
        // practised movement and not a randomised animation. Varies by looking at `p`
        // - how long they've been on it - and a phase of their own, so they don't sit in step.

        float CycleLength()
        {
            if (Spot == null) return 1f;

            switch (Spot.task)
            {
                case Spot.Task.Eat: return Random.Range(2.6f, 4f);
                case Spot.Task.Drink: return Random.Range(6f, 11f);
                case Spot.Task.WarmHands: return Random.Range(6f, 10f);
                case Spot.Task.Pray: return Random.Range(5f, 8f);
                case Spot.Task.Hammer: return Random.Range(.85f, 1.1f);

                case Spot.Task.Chop: return Random.Range(1.5f, 1.9f);
                case Spot.Task.Sweep: return Random.Range(.8f, 1.05f);
                case Spot.Task.Dig: return Random.Range(2f, 2.5f);
                case Spot.Task.Stir: return Random.Range(1.1f, 1.5f);
                case Spot.Task.Scrub: return Random.Range(.45f, .6f);

                case Spot.Task.Milk: return Random.Range(.5f, .65f);
                case Spot.Task.Pour: return Random.Range(2.2f, 2.8f);
                case Spot.Task.Gather: return Random.Range(1.3f, 1.8f);
            }

            return 1f;
        }

        void Tasks(ref Pose pose, Vector2 facing, float k)
        {
            // Competent at what they're doing: a purposeful rhythm, mapped per task below.
            Settled(ref pose, facing);

            var spot = Spot;

            if (spot.task == Spot.Task.Rest)
            {
                ToolAlong(Vector2.zero, Vector2.up, false);
                return;
            }

            var holding = _stage == Stage.Holding;
            var dt = Time.deltaTime;

            if (holding && Time.time >= _pauseUntil)
            {
                // Advances only while Holding and not paused, so a settling or paused worker keeps
                // a fixed phase.
                _cycle += dt / _cycleLength;

                if (_cycle >= 1)
                {
                    // Keeps the overshoot so no time is lost at the wrap, and draws a fresh length
                    // so no two beats match.
                    _cycle -= 1;
                    _cycleLength = CycleLength();

                    // Striking tools rest between a few beats, not on every one -
                    // nobody swings on a machine's tempo, and the pause is the tell.
                    if (spot.Strikes && ++_blows >= _blowsBeforePause)
                    {
                        _blows = 0;
                        _blowsBeforePause = Random.Range(4, 9);
                        _pauseUntil = Time.time + Random.Range(1.2f, 2.8f);
                    }
                }
            }

            var paused = Time.time < _pauseUntil;
            var c = _cycle;
            var front = Screen(facing);               // away from them, into the task
            var across = Across(facing);                 // their left
            var side = SideOf(facing);

            var bodyAt = pose.Body;
            var lap = bodyAt + Vector2.up * .3f;       // where the elbows rest
            var lapSpot = lap - Vector2.up * .03f + front * .03f;
            var bowl = bodyAt + Vector2.up * .1f;

            var tool = 0f;
            var shake = 0f;

            var handL = pose.HandL;
            var handR = pose.HandR;
            var handTurn = 0f;

            switch (spot.task)
            {
                // --- Eating - to a bowl held near the lap, brought up and back with a tip
                case Spot.Task.Eat:
                {
                    var bowlAt = Vector2.Distance(spot.Work, bodyAt) < .4f ? spot.Work : bodyAt - Vector2.up * .08f + front * .1f;

                    // Other hand just holds the bowl's other side.
                    handL = bowlAt - across * .04f;

                    // Piecewise in the cycle: at the bowl until .2, up over .2 to .4, held to .7,
                    // down by .9. For example, c .3 gives .5.
                    var toMouth = c < .2f ? 0 : c < .4f ? Mathf.SmoothStep(0, 1, (c - .2f) / .2f) : c < .7f ? 1f : Mathf.SmoothStep(1, 0, (c - .7f) / .2f);
                    var back = c > .45f && c < .9f ? Mathf.Sin(Time.time * 40) * 1.5f : 0f;   // chewing

                    handR = Vector2.Lerp(bowlAt + across * .02f + Vector2.up * .01f, lapSpot, paused ? 0 : toMouth);
                    handTurn = -side * 5 * toMouth + back;

                    // Lifted, not rotated towards the bowl - toMouth is 0 while it's still
                    // down on the lap.
                    const float lift = 4f;
                    tool = lift;
                    ToolAt(handR, Vector2.Lerp(Vector2.up, (lapSpot - bowlAt).normalized, toMouth), true);

                    if (Crossed(c, .45f) && !paused)
                        Audio.GameSounds.At("World/Work/Eat", transform.position, .7f, 4, Audio.AudioBus.World);
                    break;
                }

                // --- Drinking - head back, the cup up and tipped over

                case Spot.Task.Drink:
                {
                    var cupAt = Vector2.Distance(spot.Work, bodyAt) < .4f ? spot.Work + Vector2.up * .03f : bodyAt - Vector2.up * .02f + front * .08f;
                    // Up over .7 to .76, held to .9, back by .96. Most of the cycle the cup rests.
                    var throat = c < .7f ? 0 : c < .76f ? Mathf.SmoothStep(0, 1, (c - .7f) / .06f) : c < .9f ? 1f : Mathf.SmoothStep(1, 0, (c - .9f) / .06f);
                    var tip = c > .76f && c < .9f ? Mathf.Sin((c - .76f) / .14f * Mathf.PI) : 0f;

                    handR = Vector2.Lerp(cupAt + across * .04f, lapSpot + front * .02f, throat);
                    handL = cupAt - across * .05f;

                    handTurn = side * 14f * tip;
                    if (c > .97f && _habit == 1)
                        handL = lapSpot - across * .02f;      // left hand up to hold it with the right

                    var upright = Vector2.up;
                    var tipped = (Vector2)(Quaternion.Euler(0, 0, side * 70f * tip) * upright);

                    ToolAt(handR, tipped, true);

                    if (Crossed(c, .8f))
                        Audio.GameSounds.At("World/Work/Drink", transform.position, .7f, 4, Audio.AudioBus.World);
                    break;
                }

                // --- Warming hands - out over the fire, turning in it now and then
                case Spot.Task.WarmHands:
                {
                    // Points from the chest toward the work; Work on the chest itself gives no
                    // direction and the hands stay over it.
                    var fire = (spot.Work - bowl).normalized;                            // towards it
                    var over = bowl + fire * .17f - Vector2.up * .04f;     // over the fire, lower down
                    var turn = c > .65f && c < .85f ? Mathf.Sin((c - .65f) / .2f * Mathf.PI) : 0f;
                    var rub = Mathf.Sin(Time.time * 15) * .02f * turn;

                    handL = over - across * (.035f * (1 - turn) + .005f) + across * rub;
                    handR = over + across * (.035f * (1 - turn) + .005f) - across * rub;
                    tool = 5;
                    handTurn = -side * 4;
                    ToolAlong(Vector2.zero, Vector2.up, false);
                    break;
                }

                // --- Praying - hands together at chest height

                case Spot.Task.Pray:
                {
                    // Hands folded, head down a little, bowing now and then.

                    var clasped = bodyAt + Vector2.up * .06f + front * .05f;
                    handL = clasped - across * .008f;
                    handR = clasped + across * .008f;

                    var bow = c > .6f && c < .9f ? Mathf.Sin((c - .6f) / .3f * Mathf.PI) : 0f;
                    tool = 6f + 8f * bow + Mathf.Sin(Time.time * 1.8f) * 1.5f;
                    handTurn = -side * (12f + 6f * bow);
                    pose.HeadShift += Vector2.down * (.015f + .01f * bow);
                    ToolAlong(Vector2.zero, Vector2.up, false);
                    break;
                }

                // --- Hammering - down onto the work, back up
                case Spot.Task.Hammer:
                {
                    // The off hand holds the work still.
                    handL = spot.Work - across * .07f + Vector2.up * .01f;

                    var rest = spot.Work + Vector2.up * .2f - front * .06f + across * .03f;
                    var strike = spot.Work + across * .02f + Vector2.up * .03f;    // the tip comes down on it

                    // A pause mid-swing carries the raised hammer still - it never
                    // jumps back up to the previous value first.
                    var hammerK = paused ? .15f
                        : c < .55f ? 1 - (1 - c / .55f) * (1 - c / .55f)      // raise, slow at the top
                        : c < .63f ? 1 - Mathf.Pow((c - .55f) / .08f, 2)      // quick down
                        : c < .72f ? Mathf.Sin((c - .63f) / .09f * Mathf.PI) * .15f    // rebound
                        : Mathf.Lerp(0, .1f, (c - .72f) / .28f);         // rest with it

                    handR = Vector2.Lerp(strike, rest, hammerK);
                    tool = 7 + 3 * hammerK;
                    // Shake brackets the strike at .63.
                    shake = c > .62f && c < .7f ? .012f : 0;
                    handTurn = -side * (paused ? 10 : 5);
                    var tipped = (Vector2)(Quaternion.Euler(0, 0, side * 70f * hammerK) * (Vector3)(-front.normalized * .2f + Vector2.up).normalized);

                    ToolAt(handR, side == 0 ? Vector2.Lerp(Vector2.up, Vector2.up + across.normalized * .3f, hammerK) : tipped, true);

                    // Fired at .63, the frame hammerK reaches 0 at the strike.
                    if (holding && !paused) Blow(c, .63f);
                    break;
                }

                // --- Chopping - an axe, swung up over the shoulder and brought through
                //      onto the work.

                case Spot.Task.Chop:
                {
                    var target = spot.Work;

                    // Up over the shoulder, sweep through, dead by the time it lands.
                    var hand = lap + Vector2.up * .12f - front * .04f;

                    // Held low until .15, raised by .68, brought down by .78, where Blow fires.
                    var riseK = paused ? 0
                        : c < .15f ? 0
                        : c < .68f ? Mathf.SmoothStep(0, 1, (c - .15f) / .53f)
                        : c < .78f ? 1 - Mathf.Pow((c - .68f) / .1f, 2)
                        : 0f;

                    // Towards the target at rest, level when raised.
                    var toward = _hasEnd ? (front + Vector2.down * .35f).normalized : (target - bowl).normalized;
                    var level = (Vector2.up * .7f - front * .7f).normalized;
                    var pointing = Vector2.Lerp(toward, level, riseK).normalized;
                    // With a sprite, reach is the handle below the grip, kept to 85% of the
                    // distance to the target so the head never passes it.
                    var reach = _heldLength > 0
                        ? Mathf.Min(_heldLength * (1 - spot.grip), Vector2.Distance(bowl, target) * .85f)
                        : .25f;

                    var head = Vector2.Lerp(_hasEnd ? bowl + front * .18f - Vector2.up * .12f : target - toward * reach, hand, riseK);
                    handL = head;
                    handR = head + pointing * .07f;
                    // The body leans 14 degrees into the work at rest and 5 back with the axe
                    // raised.
                    tool = Mathf.Lerp(14f, -5f, riseK);
                    shake = c > .76f && c < .86f ? .03f : 0;
                    handTurn = -side * 6;
                    ToolAlong(head, pointing, true);

                    if (holding && !paused) Blow(c, .78f);
                    break;
                }

                // --- Sweeping - a broad side-to-side at the floor, not a single stroke

                case Spot.Task.Sweep:
                {
                    var strokeK = Mathf.Sin(c * Mathf.PI * 2);
                    var reachSet = spot.WorkGround + across.normalized * (strokeK * .12f) + front * .04f;

                    var hand = bodyAt - Vector2.up * .04f + front * .07f + across * (strokeK * .03f);
                    var pointing = (reachSet - hand).normalized;

                    handL = hand;
                    handR = hand - pointing * .12f;
                    tool = 10 + strokeK * 2;
                    handTurn = -side * 8;
                    ToolAlong(Reaching(reachSet, hand, pointing, .1f), pointing, true);

                    // The ends of each stroke, at most once every .3 seconds.
                    if (holding && Mathf.Abs(strokeK) > .98f && Time.time > _nextDust)
                    {
                        _nextDust = Time.time + .3f;
                        ImpactEffects.Dust(reachSet, .15f);
                    }
                    break;
                }

                // --- Digging - lift, then drive the tool in before coming back up with
                //     the earth

                case Spot.Task.Dig:
                {
                    var target = spot.WorkGround;
                    var raisedUp = target + across.normalized * .22f + Vector2.up * .18f;

                    var atTarget = target + Vector2.up * .02f;
                    Vector2 blade;
                    float depth;

                    // Dig phases by cycle: a small lift to .3, the push in over .3 to .45 (Blow at
                    // .45), a press to .65, the lift with the earth to .85, and the return.
                    if (paused) { blade = target + Vector2.up * .02f; depth = .2f; }
                    else if (c < .3f) { blade = Vector2.Lerp(atTarget, target + Vector2.up * .08f, Mathf.Sin(c / .3f * Mathf.PI)); depth = .4f; }
                    else if (c < .45f) { blade = Vector2.Lerp(target + Vector2.up * .05f, target - Vector2.up * .03f, (c - .3f) / .15f); depth = .8f; }
                    else if (c < .65f) { blade = target - Vector2.up * .03f; depth = Mathf.Lerp(.8f, 1f, (c - .45f) / .2f); }
                    else if (c < .85f) { blade = Vector2.Lerp(target, raisedUp, Mathf.SmoothStep(0, 1, (c - .65f) / .2f)); depth = Mathf.Lerp(1f, .3f, (c - .65f) / .2f); }
                    else { blade = Vector2.Lerp(raisedUp, target + Vector2.up * .02f, Mathf.SmoothStep(0, 1, (c - .85f) / .15f)); depth = .3f; }

                    var hand = bodyAt - Vector2.up * .05f + front * .08f;
                    var pointing = (blade - hand).normalized;

                    // Both hands on the handle, one further up it than the other.
                    handL = hand;
                    handR = hand - pointing * .15f;
                    tool = 6 + 12 * depth;
                    shake = .02f * depth;
                    handTurn = -side * 8;
                    ToolAlong(Reaching(blade, hand, pointing, .12f), pointing, true);

                    if (holding && !paused)
                    {
                        Blow(c, .45f);
                        // Kept apart from _lastPhase so the toss at .8 and the blow at .45 can
                        // each be caught in the same cycle.
                        if (_lastToss < .8f && c >= .8f)
                            ImpactEffects.HitGround(raisedUp - Vector2.up * .18f, across.normalized, .5f);
                        _lastToss = c;
                    }
                    break;
                }

                // --- Stirring - a slow circle over the pot

                case Spot.Task.Stir:
                {
                    handL = spot.Work - across * .08f;

                    var round = c * Mathf.PI * 2;
                    // An ellipse half as tall as it is wide, the pot's rim seen from above.
                    handR = spot.Work + Vector2.up * .06f + new Vector2(Mathf.Cos(round), Mathf.Sin(round) * .5f) * .04f;
                    tool = 8;
                    handTurn = -side * 9;
                    ToolAt(handR, (spot.Work - handR + Vector2.down * .05f).normalized, true);
                    break;
                }

                // --- Scrubbing - over the board, back and forth

                case Spot.Task.Scrub:
                {
                    var back = Mathf.Sin(c * Mathf.PI * 2);
                    handL = spot.Work - across * (.04f + back * .05f);
                    handR = spot.Work + across * (.04f - back * .05f) + Vector2.up * .01f;
                    tool = 12 + back * 1.5f;
                    shake = .01f + Mathf.Abs(back) * .005f;
                    handTurn = -side * 9;
                    ToolAt(handR, Vector2.up, _tool != null);
                    break;
                }

                case Spot.Task.Cheer:
                    Cheering(ref pose, ref handL, ref handR, ref handTurn, ref shake, ref tool, front, across, side, bodyAt, lap, holding);
                    ToolAlong(Vector2.zero, Vector2.up, false);
                    break;

                // --- Milking - both hands at the udder, squeezing in turn
                case Spot.Task.Milk:
                {
                    var udder = Vector2.Distance(spot.Work, bodyAt) < .5f ? spot.Work : bodyAt - Vector2.up * .1f + front * .16f;
                    var squeeze = paused ? 0 : Mathf.Sin(c * Mathf.PI * 2);
                    // The two hands alternate: the left pulls down while the sine is positive, the
                    // right while it is negative.
                    var offHand = udder - across * .035f - Vector2.up * (.015f + Mathf.Max(0, squeeze) * .03f);
                    handR = udder + across * .035f - Vector2.up * (.015f + Mathf.Max(0, -squeeze) * .03f);

                    handL = offHand;
                    tool = 9;
                    handTurn = -side * 11f;
                    ToolAlong(Vector2.zero, Vector2.up, false);
                    break;
                }

                // --- Pouring - a bucket or a kettle, carried up to the work and tipped
                case Spot.Task.Pour:
                {
                    var carry = bodyAt + Vector2.up * .02f + front * .08f;
                    var target = Vector2.Distance(spot.Work, bodyAt) < .55f ? spot.Work + Vector2.up * .08f : bodyAt + front * .22f;
                    // Tipped over the first quarter, held to .75, back by the end. A pause keeps
                    // it level.
                    var tip = paused ? 0 : c < .25f ? Mathf.SmoothStep(0, 1, c / .25f) : c < .75f ? 1f : Mathf.SmoothStep(1, 0, (c - .75f) / .25f);
                    var spill = c > .3f && c < .7f && !paused ? Mathf.Sin((c - .3f) / .4f * Mathf.PI) : 0f;   // coming out in bursts
                    var hold = Vector2.Lerp(carry, target, tip);
                    handL = hold - across * .05f;
                    handR = hold + across * .05f + Vector2.up * .02f * spill;

                    tool = 5 + 9 * tip;
                    handTurn = -side * 8;
                    ToolAt(hold, Quaternion.Euler(0, 0, -side * 75f * spill) * Vector2.up, _tool != null);

                    if (holding && Crossed(c, .45f) && !paused)
                        Audio.GameSounds.At("World/Drop/Soft", spot.WorkGround, .5f, 6, Audio.AudioBus.World);
                    break;
                }

                // --- Gathering - off the ground. Bent forward, working sideways - the ground
                //     spots have no height, so the body comes down to it.
                case Spot.Task.Gather:
                    {
                        var them = spot.WorkGround + Vector2.up * .03f;
                        var reachedA = bodyAt + front * .06f - Vector2.up * .02f;
                        var working = paused ? .2f : c < .45f ? Mathf.SmoothStep(0, 1, c / .45f) : Mathf.SmoothStep(1, 0, (c - .45f) / .55f);
                        var sweep = across * (.03f + .03f * Mathf.Sin(c * 7f));
                        handR = Vector2.Lerp(reachedA + across * .04f, them + sweep, working);
                        handL = reachedA - across * .04f;
                        tool = 10 + 14 * working;
                        shake = .02f * working;
                        handTurn = -side * 12f;
                        ToolAt(handR, Vector2.up, _tool != null);
                        break;
                    }
            }

            // k brings the task in with the posture: 0 leaves the hands as they were, 1 hands them
            // fully to the task.
            pose.HandL = Vector2.Lerp(pose.HandL, handL, k);
            pose.HandR = Vector2.Lerp(pose.HandR, handR, k);
            pose.HandWeightL = Mathf.Max(pose.HandWeightL, k);
            pose.HandWeightR = Mathf.Max(pose.HandWeightR, k);

            // Seated or lying, the body leans into the work far less.

            var freeHands = spot.posture == Spot.Posture.Sit || spot.posture == Spot.Posture.Lie ? .3f : 1f;
            pose.Angle -= side * tool * freeHands * k;

            pose.Body -= Vector2.up * (shake * k);
            pose.Head += handTurn * k;
        }

        // --- Cheering ---
        //
        // The audience at a bout.

        // A drift, -1 to 1, so a man warms up and settles through the bout rather than
        // being worked out twice a second. Seeded, so identical men still aren't twins.

        float Swell()
        {
            // Perlin gives 0 to 1, stretched to -1 to 1. The result moves excitement by at most
            // .45 either way before clamping to 0 to 1.
            var drift = Mathf.PerlinNoise(Time.time * .12f, _cheerSeed) * 2 - 1;
            return Mathf.Clamp01(Spot.excitement + drift * .45f);
        }

        /// <summary>
        /// What this one does next, when the last thing has gone on long enough. Frozen
        /// until then. The livelier ways of cheering are weighted up by how interested
        /// they are.
        /// </summary>
        void PickCheer(float swell)
        {
            // Weights, not odds. At swell 0: still 1.4, eyes .9, lead .35, total 2.65, giving
            // about 53% Watch, 34% Clap and 13% Wave. At swell 1 Watch drops out and Arms (1.3)
            // and Pump (1.1) lead a total of 4.25.
            var still = (1 - swell) * 1.4f;
            var eyes = 0.9f;
            var loud = swell * .6f;
            var both = swell * 1.1f;
            var arms = swell * swell * 1.3f;
            var lead = .35f;

            var at = Random.value * (still + eyes + loud + both + arms + lead);

            var old = _cheer;

            // Walks the weights in order, subtracting each until one takes `at` below zero.
            // Whatever remains falls to Wave, which carries the `lead` weight.
            _cheer = (at -= still) < 0 ? Cheer.Watch
                : (at -= eyes) < 0 ? Cheer.Clap
                : (at -= loud) < 0 ? Cheer.ClapHigh
                : (at -= both) < 0 ? Cheer.Pump
                : (at -= arms) < 0 ? Cheer.Arms
                : Cheer.Wave;

            // Watching and plain clapping last 2.5 to 5 s; the livelier ways 1.6 to 3.2 s.
            _cheerUntil = Time.time + (_cheer == Cheer.Watch || _cheer == Cheer.Clap ? Random.Range(2.5f, 5f) : Random.Range(1.6f, 3.2f));
            _cheerTempo = Random.Range(.85f, 1.2f);
            _cheerHops = Spot.posture == Spot.Posture.Sit && Random.value < .7f;

            // Whoops only on a change into one of the lively ways, and not before the cooldown set
            // by the last one.
            if (_cheer != old && (_cheer == Cheer.Arms || _cheer == Cheer.Pump || _cheer == Cheer.Wave) && Time.time >= _nextWhoop)
                Whoop();
        }

        /// <summary>Oi!</summary>
        void Whoop()
        {
            // The voice is looked up once, not for every cheer.
            if (_voice == null) _voice = GetComponentInChildren<HumanVoice>();
            if (_voice != null) _voice.Cheer();

            _nextWhoop = Time.time + Random.Range(1.5f, 4);
        }

        /// <summary>
        /// Clap, pump, wave - chosen one by one. Everything they do is of a scale with
        /// how interested they are. Their arms are eased rather than set, so the choice reads.
        /// </summary>
        void Cheering(ref Pose pose, ref Vector2 handL, ref Vector2 handR, ref float head, ref float drop, ref float lean,
            Vector2 front, Vector2 across, float side, Vector2 torso, Vector2 headAt, bool working)
        {
            // Zero marks 'not yet seeded'. The range starts at 1, so a seeded value is never taken
            // for an unseeded one.
            if (_cheerSeed == 0) _cheerSeed = Random.Range(1f, 100f);

            var s = Swell();

            // A new way of cheering is chosen only while Holding. Settling or rising, the switch
            // below falls back to Watch.
            if (working && Time.time >= _cheerUntil)
                PickCheer(s);

            var phase = (Time.time + _cheerSeed) * _cheerTempo;
            var up = Vector2.up;

            var chest = torso + up * .06f;
            var above = torso + up * .1f;

            // Where the arms are put, then eased towards below.

            var tL = pose.HandL;
            var tR = pose.HandR;

            var low = Spot.posture == Spot.Posture.Sit;
            var rise = 0f;

            switch (working ? _cheer : Cheer.Watch)
            {
                case Cheer.Watch:   // eyes on it, the whole body a little with it - and
                                    // now and again a clap.
                    lean = 3f + s * 4f;
                    head = Mathf.Sin(phase * .9f) * 3;

                    // The sine is above .85 for about 18% of its period, so a watcher claps now
                    // and then rather than steadily.
                    if (Mathf.Sin(phase * .7f) > .85f)
                        tR = above + across * .08f + up * (.02f + Mathf.Sin(phase * 18f) * .015f);
                    break;

                case Cheer.Clap:    // in front, down low
                    var clapS = Mathf.Repeat(phase * 2.2f, 1f);
                    // The half-gap between the hands runs from .015 closed to .09 open. The .7
                    // power holds them apart longer than a plain sine.
                    var parted = .015f + .075f * Mathf.Pow(Mathf.Sin(clapS * Mathf.PI), .7f);
                    var face = chest + front * .1f;
                    tL = face - across * parted;
                    tR = face + across * parted;
                    drop = .006f * Mathf.Abs(Mathf.Sin(clapS * Mathf.PI));
                    head = Mathf.Sin(phase * 4.4f) * 1.5f;
                    break;

                case Cheer.ClapHigh:    // above their own head
                    var hiS = Mathf.Repeat(phase * 2f, 1f);
                    var hiParted = .012f + .06f * Mathf.Pow(Mathf.Sin(hiS * Mathf.PI), .7f);
                    var hiAt = headAt + up * .13f + front * .03f;
                    tL = hiAt - across * hiParted;
                    tR = hiAt + across * hiParted;
                    head = side * 8f;
                    rise = .4f;
                    break;

                case Cheer.Pump:    // a pump of the right fist to the pace, the head turned up towards it
                    var thrust = Mathf.Repeat(phase * 1.7f, 1f);
                    var punch = thrust < .18f ? Mathf.SmoothStep(0, 1, thrust / .18f) : 1 - Mathf.SmoothStep(0, 1, (thrust - .18f) / .82f);
                    tR = Vector2.Lerp(above + across * .1f + up * .02f, headAt + up * .17f + across * .07f, punch);
                    tL = torso - across * .09f + up * (.02f + Mathf.Sin(phase * 16f) * .01f);
                    drop = .014f * (1f - punch);
                    lean = -3f * punch;
                    head = side * 6f * punch;
                    rise = .7f;
                    break;

                case Cheer.Arms:    // both up and swinging with it
                    tL = headAt + up * (.14f + Mathf.Sin(phase * 7f) * .03f) - across * .13f + front * .02f;
                    tR = headAt + up * (.14f + Mathf.Sin(phase * 7f + Mathf.PI) * .03f) + across * .13f + front * .02f;
                    lean = -4f;
                    head = side * 10;
                    rise = 1;
                    break;

                case Cheer.Wave:    // one arm up and waving
                    tR = headAt + up * .15f + across * (.06f + Mathf.Sin(phase * 4f) * .07f);
                    head = side * 6;
                    rise = .3f;
                    break;
            }

            // Eased, not jumped to - choosing a different way of being interested mid-cheer
            // no more reads as his arms snapping than starting to was.

            if (!_cheerHandsSet) { _cheerL = pose.HandL; _cheerR = pose.HandR; _cheerHandsSet = true; }
            var dt = Time.deltaTime;
            _cheerL = Core.Smooth.Damp(_cheerL, tL, 18f, dt);
            _cheerR = Core.Smooth.Damp(_cheerR, tR, 18f, dt);
            handL = _cheerL;
            handR = _cheerR;

            // How excited they are is how far it goes; the livelier, the more the body
            // goes with it.

            rise *= s;
            if (!working || rise <= .05f) return;

            if (low)
            {
                // Seated: a bounce in the seat and a lean into it.
                drop -= .01f * Mathf.Abs(Mathf.Sin(phase * Mathf.PI * 2)) * rise;
                lean += 6 * rise;
                return;
            }

            if (!_cheerHops)
            {
                drop += .012f * Mathf.Abs(Mathf.Sin(phase * Mathf.PI * 2.4f)) * rise;
                return;
            }

            // A hop every 1 / (1.6 * tempo) seconds. Wind-up centres on t .1, the air runs from .2
            // to .7, and the landing centres on .78.
            var t = Mathf.Repeat(phase * 1.6f, 1f);
            var wind = Pulse(t, .1f, .1f);
            var spring = t > .2f && t < .7f ? Mathf.Sin((t - .2f) / .5f * Mathf.PI) : 0;
            var land = Pulse(t, .78f, .08f);

            // `drop` is subtracted from the body's height in Tasks, so a negative total lifts it.
            // At full rise the spring lifts by .06, and the wind-up and landing lower it by up to
            // .025 and .02.
            drop += (.025f * wind + .02f * land - .06f * spring) * rise;
            pose.Squash *= 1 + (.035f * spring - .05f * wind - .04f * land) * rise;
            pose.FootL += up * (.035f * spring * rise);
            pose.FootR += up * (.035f * spring * rise);

            if (spring > .95f && Time.time >= _nextWhoop && Random.value < .08f)
                Whoop();
        }

        /// <summary>
        /// A raised cosine: 1 at `at`, falling to 0 at `at` plus or minus `width`, and 0 beyond.
        /// </summary>
        static float Pulse(float t, float at, float width)
        {
            var d = Mathf.Abs(t - at) / width;
            return d < 1 ? .5f + .5f * Mathf.Cos(d * Mathf.PI) : 0;
        }

        /// <summary>
        /// True the once as the cycle crosses `at` - each beat has exactly one landing.
        /// </summary>
        bool Crossed(float c, float at)
        {
            // Updates _lastPhase on every call. Call it once per frame per task, or a second call
            // would see this frame's c as the last one and never fire. A cycle wrapping from .99
            // to .01 resets it, so each cycle fires once.
            var did = _lastPhase < at && c >= at;
            _lastPhase = c;
            return did;
        }

        /// <summary>
        /// One beat's arrival - dust and noise where it comes down, at the spot's
        /// WorkGround - not the character's feet.
        /// </summary>
        void Blow(float c, float at)
        {
            if (!Crossed(c, at)) return;

            var spot = Spot;

            // Digging and threshing throw the ground up; everything else is a hit on
            // what the work lands on.

            if (spot.blowEffects)
            {
                // Digging and threshing throw the ground up, threshing lightly; anything else is a
                // hit on LandsOn's material.
                if (spot.task == Spot.Task.Dig || Flail(spot))
                    ImpactEffects.HitGround(spot.WorkGround, -spot.Facing, Flail(spot) ? .25f : .6f);
                else
                    ImpactEffects.Hit(LandsOn(spot), spot.WorkGround, -spot.Facing, .5f, spot.workHeight);
            }

            // The spot's own sound, or one picked for the work.

            if (spot.blowSound != null)
                Audio.AudioManager.SpawnSound(spot.blowSound, spot.WorkGround,
                    volume: spot.blowVolume, pitchVariation: true);
            else
                Audio.GameSounds.At(WorkSound(spot, out var range), spot.WorkGround, spot.blowVolume, range, Audio.AudioBus.World);
        }

        /// <summary>
        /// Threshing counts as ground work for effects and sound.
        /// </summary>
        static bool Flail(Spot spot) => spot.needs == "flail" || spot.Called == "thresh";

        /// <summary>What the beat lands on - a workbench is wood, else the spot's own material.</summary>
        static Core.Enums.HitMaterial LandsOn(Spot spot) =>
            spot.needs == "workbench" || spot.Called == "workbench" ? Core.Enums.HitMaterial.Wood : spot.blowMaterial;

        static string WorkSound(Spot spot, out float range)
        {
            range = 12f;

            if (Flail(spot)) return "World/Work/Dig";

            switch (spot.task)
            {
                case Spot.Task.Chop: return "World/Work/Chop";
                case Spot.Task.Dig: return "World/Work/Dig";
                default:
                    switch (LandsOn(spot))
                    {
                        // Metal is heard from further: 22 against 12.
                        case Core.Enums.HitMaterial.Metal: range = 22f; return "World/Work/Anvil";
                        case Core.Enums.HitMaterial.Wood: return "World/Work/Nail";
                        default: return "World/Work/Stone";
                    }
            }
        }

        /// <summary>
        /// What's actually in the hand, and its end piece if it has one. Built once, hidden
        /// until a task asks for it; none of the character's own held items are touched.
        /// </summary>
        void ShowHeld(Sprite sprite, Sprite end)
        {
            // The end piece is hidden first, so a tool without one never shows a previous tool's
            // end.
            if (_heldEnd != null) _heldEnd.enabled = false;

            if (sprite == null)
            {
                if (_held != null) _held.enabled = false;
                return;
            }

            if (end != null)
            {
                if (_heldEnd == null)
                {
                    _heldEnd = new GameObject("Held End").AddComponent<SpriteRenderer>();
                    _heldEnd.transform.SetParent(_body, false);
                }

                _heldEnd.sprite = end;
                _heldEnd.enabled = true;
                _endWay = Vector2.down;
            }

            _hasEnd = end != null;

            if (_held == null)
            {
                _held = new GameObject("Held").AddComponent<SpriteRenderer>();
                _held.transform.SetParent(_body, false);
            }

            _held.sprite = sprite;
            _held.enabled = true;
            // Sprite height in its own units, used as the handle length by grip, reach and the
            // end's placement.
            _heldLength = sprite.bounds.size.y;

            // Just behind the hand it's in.

            var hand = _rightHand != null ? _rightHand.GetComponentInChildren<SpriteRenderer>() : null;
            if (hand != null)
            {
                _held.sortingLayerID = hand.sortingLayerID;
                // One below the hand, so the hand is drawn over the handle.
                _held.sortingOrder = hand.sortingOrder - 1;

                if (_heldEnd != null)
                {
                    _heldEnd.sortingLayerID = hand.sortingLayerID;
                    _heldEnd.sortingOrder = hand.sortingOrder - 1;
                }
            }
        }

        /// <summary>
        /// Where the bottom of the handle goes: a full length back from the work, or, when
        /// that would come out past the hands, `behind` back from the hands.
        /// </summary>
        Vector2 Reaching(Vector2 work, Vector2 hands, Vector2 along, float behind)
        {
            // Two candidates for the bottom of the handle. A negative dot means `bottom` lies
            // further back along `along` than `handled`, so the full-length placement is used.
            // Otherwise the handle stops `behind` short of the hands.
            var bottom = work - along * _heldLength;
            var handled = hands - along * behind;

            return Vector2.Dot(bottom - handled, along) < 0 ? bottom : handled;
        }

        /// <summary>
        /// Points it the way given, held at the spot's grip along the handle.
        /// </summary>
        void ToolAt(Vector2 hand, Vector2 pointing, bool shown)
        {
            // The hand sits `grip` of the way up the handle. With grip 0 the hand is at the
            // bottom; with .5 it is in the middle, and the bottom goes half a length back along
            // `pointing`.
            ToolAlong(hand - pointing.normalized * (_heldLength * Spot.grip), pointing, shown);
        }

        void ToolAlong(Vector2 bottom, Vector2 pointing, bool shown)
        {
            if (_held == null || Spot == null || _tool == null) return;

            // Not shown until they're most of the way there.

            _held.enabled = shown && _p > .5f;
            if (_heldEnd != null) _heldEnd.enabled = _hasEnd && _held.enabled;
            if (!_held.enabled) return;

            // Sprite space - drawn pointing up.

            var angle = Mathf.Atan2(pointing.y, pointing.x) * Mathf.Rad2Deg - 90f;
            var rotation = Quaternion.Euler(0, 0, angle);

            // Offset of the sprite's bottom edge from its origin, turned with it. Subtracting it
            // puts the bottom edge, not the origin, on `bottom`.
            var pivot = rotation * new Vector3(0f, _held.sprite.bounds.min.y, 0f);

            _held.transform.SetPositionAndRotation(
                new Vector3(bottom.x, bottom.y, _body.position.z) - pivot, rotation);

            // Just behind the hand it's in.

            if (_rightHand != null)
            {
                var hand = _rightHand.GetComponentInChildren<SpriteRenderer>();
                if (hand != null) _held.sortingOrder = hand.sortingOrder - 1;
            }

            if (_hasEnd && _heldEnd != null) Beater(bottom, pointing.normalized);
        }

        void Beater(Vector2 bottom, Vector2 along)
        {
            var tip = bottom + along * _heldLength;

            // The end hangs towards the ground, turning towards it rather than snapping.

            var wanted = (along + Vector2.down * .5f).normalized;
            // Frame-rate independent easing. At 60 fps the end covers about 14% of the gap each
            // frame.
            var blend = 1 - Mathf.Exp(-Time.deltaTime * 9f);
            _endWay = Vector2.Lerp(_endWay, wanted, blend);
            // Near-opposite directions can lerp through almost nothing. Normalising that would
            // give no usable direction, so take the wanted one outright.
            if (_endWay.sqrMagnitude < .0001f) _endWay = wanted;
            _endWay.Normalize();

            // +90 makes an end hanging straight down, (0, -1), come out at 0 degrees.
            var angle = Mathf.Atan2(_endWay.y, _endWay.x) * Mathf.Rad2Deg + 90f;

            _heldEnd.transform.SetPositionAndRotation(
                new Vector3(tip.x, tip.y, _body.position.z),
                Quaternion.Euler(0, 0, angle));

            _heldEnd.sortingOrder = _held.sortingOrder;
        }

        // --- Applying ---

        void Apply(Pose pose)
        {
            _body.position = new Vector3(pose.Body.x, pose.Body.y, _body.position.z);
            _body.rotation = Quaternion.Euler(0, 0, pose.Angle);
            // Only height is squashed; width keeps whatever it has.
            _body.localScale = new Vector3(_body.localScale.x, _bodyScale.y * pose.Squash, _bodyScale.z);

            if (_neck != null)
                _neck.localScale = new Vector3(_neck.localScale.x,
                    _neckScale.y / Mathf.Max(.2f, pose.Squash), _neckScale.z);

            if (_head != null)
            {
                _head.localRotation = _headRot * Quaternion.Euler(0, 0, pose.Head);
                // HeadShift is a world offset, turned into the head's parent space.
                var shift = _head.parent != null ? _head.parent.InverseTransformVector(pose.HeadShift) : (Vector3)pose.HeadShift;
                _head.localPosition = _headBase + new Vector3(shift.x, shift.y, 0);
            }

            if (_leftFoot != null)
                _leftFoot.position = new Vector3(pose.FootL.x, pose.FootL.y, _leftFoot.position.z);

            if (_rightFoot != null)
                _rightFoot.position = new Vector3(pose.FootR.x, pose.FootR.y, _rightFoot.position.z);

            // The pose moves a hand only when no hands component is working it.
            MoveHand(_leftHand, pose.HandL, pose.HandWeightL, _hands == null || !_hands.enabled || !_hands.LeftBusy);
            MoveHand(_rightHand, pose.HandR, pose.HandWeightR, _hands == null || !_hands.enabled || !_hands.RightBusy);
        }

        void MoveHand(Transform hand, Vector2 target, float weight, bool free)
        {
            // Hands no longer under the body are not moved; under .01 the hand is left as it is.
            if (hand == null || !free || weight < .01f || !hand.IsChildOf(_body))
                return;

            // Moves only a share `weight` of the way each frame, so a partial weight closes in
            // over several frames rather than landing. At weight .5 the gap halves every frame; at
            // 1 the hand is set outright.
            var to = Vector2.Lerp(hand.position, target, weight);
            hand.position = new Vector3(to.x, to.y, hand.position.z);
        }

        // --- Which way they're showing ---

        /// <summary>
        /// Turn them to face the camera, through the direction flippers' override, or hand
        /// the facing back.
        /// </summary>
        void ShowFace(bool face)
        {
            if (face == _showingFace) return;
            _showingFace = face;

            foreach (var f in _flippers)
                if (f != null)
                {
                    if (face) f.SetOverride(Core.Enums.Dir.Down);
                    else f.ClearOverride();
                }
        }
    }
}
