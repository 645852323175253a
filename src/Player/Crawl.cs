using UnityEngine;
using Core;
using static Core.Enums;
using Camera;
using Net;

namespace Player
{
    /// Dragging yourself along the ground, arm over arm, after something has
    /// broken your legs.
    ///
    /// There are no legs left to tuck, so what walked - the torso, the head, the
    /// arms - goes flat, face down, and is pulled. It is the life-drawing
    /// crawl: one hand comes up and reaches a little way out, then goes back.
    /// Which hand follows which is what turning to the side looks like - you do
    /// not stop, there is nothing left to stop with: you go a little way on
    /// one, then a little way on the other.
    ///
    /// Every motion is a transition the way the rest of them are: the fall
    /// itself, the first reach, the hand that plants progressively - so the
    /// body does not snap flat and then start.
    [DefaultExecutionOrder(210)]
    public class Crawl : MonoBehaviour
    {
        [Header("References")]
        public Character player;

        [Tooltip("The torso. Found by name if left empty.")]
        public Transform body;
        public Transform head;
        public Transform leftHand;
        public Transform rightHand;
        [Tooltip("Whichever of these is still attached gets dragged along behind.")]
        public Transform leftFoot;
        public Transform rightFoot;

        [Header("Going Down")]
        [Tooltip("Seconds it takes to drop from standing onto its front.")]
        public float collapseTime = 0.45f;

        [Header("Lying")]
        [Tooltip("Average speed, as a fraction of its walk. Dragging yourself should hurt.")]
        [Range(0.02f, 1f)] public float speed = 0.16f;

        [Tooltip("How flat the ground looks from the camera. A body lying up or down the screen is squashed to this much of its length.")]
        [Range(0.2f, 1f)] public float flatten = 0.5f;

        [Tooltip("How high the middle of the torso rides above the ground.")]
        public float lieHeight = 0.08f;

        [Tooltip("How far ahead of the feet the middle of the torso lies.")]
        public float bodyAhead = 0.1f;

        [Tooltip("Degrees per second it can turn itself round on the ground.")]
        public float turnSpeed = 140f;

        [Tooltip("How far past the shoulders the head sits, along the body.")]
        public float headAhead = 0.1f;

        [Tooltip("How high it holds its head up off the ground.")]
        public float headLift = 0.06f;

        [Tooltip("Degrees the head tips toward where it is going when crawling sideways.")]
        public float headTip = 15f;

        [Header("Stroke")]
        [Tooltip("Seconds for one hand to reach and pull.")]
        public float strokeTime = 0.6f;

        /// <summary>
        /// Capped below 1 so that 1 - reachPart never reaches zero in the divisions in Stroke.
        /// </summary>
        [Tooltip("Part of each stroke spent reaching; the rest is the pull.")]
        [Range(0.1f, 0.8f)] public float reachPart = 0.4f;

        [Tooltip("Speed while a hand is reaching, times the average. The pull makes up the rest, so it goes in surges.")]
        [Range(0f, 1f)] public float reachSpeed = 0.3f;

        [Tooltip("How far ahead of the shoulders a hand plants.")]
        public float reach = 0.3f;

        [Tooltip("How far apart the hands plant, across the way it is going.")]
        public float handSpacing = 0.1f;

        [Tooltip("How high a hand lifts off the ground while it reaches.")]
        public float handArc = 0.05f;

        [Tooltip("How far a planted hand can end up from the shoulders before it lets go.")]
        public float maxStretch = 0.55f;

        [Tooltip("Degrees the torso twists toward the arm doing the pulling.")]
        public float roll = 7f;

        [Tooltip("How far the shoulders heave up with each pull.")]
        public float heave = 0.025f;

        [Header("Legs")]
        [Tooltip("How far behind the hips the feet trail.")]
        public float legLength = 0.3f;

        [Tooltip("How far apart the feet trail.")]
        public float legSpread = 0.07f;

        [Tooltip("How loosely the legs follow. Low is limper.")]
        public float legFollow = 6f;

        [Tooltip("How far the leg it has left draws up and pushes with each stroke.")]
        public float kick = 0.08f;

        [Header("Idle")]
        [Tooltip("How far the body rises and falls with its breathing while it lies still.")]
        public float breathe = 0.012f;

        [Tooltip("Breaths per second - fast, it is in a bad way.")]
        public float breatheSpeed = 0.7f;

        [Tooltip("Seconds between a hand scrabbling at the ground while it lies still. Picked between these.")]
        public Vector2 twitchEvery = new Vector2(1.5f, 4f);

        [Header("Blood")]
        [Tooltip("Drops left on the ground with each stroke.")]
        public int trail = 2;

        public bool IsCrawling { get; private set; }
        /// <summary>
        /// True only after the full collapse time since Begin.
        /// </summary>
        public bool IsDown => IsCrawling && _down >= 1f;

        // How far from the middle of the torso, along it, the shoulders and
        // the hips are.
        const float Shoulders = 0.12f;
        /// <summary>
        /// Both are scaled by the on-screen length, like every other along-body distance.
        /// </summary>
        const float Hips = 0.12f;

        Transform _neck;
        DirectionFlipper[] _back;
        float _started, _down;
        bool _landed;
        float _seed;

        // Where everything was standing, so it comes back to it when stopped.
        Vector2 _standBody, _standLeft, _standRight, _standLeftFoot, _standRightFoot;
        float _standAngle;
        Vector3 _bodyScale, _neckScale, _leftScale, _rightScale;

        float _heading;        // the way it is going, in degrees
        float _phase;          // where along a stroke it is
        float _pulse = 1f;     // its speed this frame, against the average
        bool _leftLeads;       // which hand leads the next stroke
        bool _twitching;       // a half stroke, not going anywhere
        float _nextTwitch;
        float _pull;           // how much the arm is pulling, for the pose

        bool _planted;
        Vector2 _leftPlant, _rightPlant;
        Vector2 _reachFrom;

        // Where the limbs last were, so they can be eased rather than snap.
        Vector2 _leftAt, _rightAt, _leftFootAt, _rightFootAt;
        Vector2 _dir, _across;
        float _length;

        Vector2 _headStand;
        bool _headCaptured;

        void Awake()
        {
            if (player == null)
                player = GetComponentInParent<Character>();

            var all = GetComponentsInChildren<Transform>(true);
            if (body == null) body = Find(all, "Body");
            if (head == null) head = Find(all, "Head");
            if (leftHand == null) leftHand = Find(all, "HandL");
            if (rightHand == null) rightHand = Find(all, "HandR");
            if (leftFoot == null) leftFoot = Find(all, "FootL");
            if (rightFoot == null) rightFoot = Find(all, "FootR");

            _neck = Find(all, "HeadHolder");
            // The fallback is skipped when the head's parent is the torso itself. Otherwise the
            // un-squash would be applied to the torso.
            if (_neck == null && head != null && head.parent != body)
                _neck = head.parent;

            // Offsets the breathing so that several crawlers do not breathe in step.
            _seed = Random.Range(0f, 10f);
        }

        static Transform Find(Transform[] rig, string name)
        {
            foreach (var t in rig)
                if (t.name == name) return t;
            return null;
        }

        public void Begin() => Begin(true);

        public void Begin(bool dropsWeapon)
        {
            // Repeated calls do nothing, and without a torso it never starts.
            if (IsCrawling || body == null) return;

            // A break is not a death: the flag that would stop the movement
            // gate from holding it still until the blackout ends.
            var fall = GetComponentInParent<FallOver>();
            if (fall != null) fall.Cancel();

            IsCrawling = true;
            _started = Time.time;
            _down    = 0f;
            _landed  = false;
            _planted = false;

            foreach (var s in GetComponentsInChildren<ProceduralLegs>(true))
                s.enabled = false;
            foreach (var s in GetComponentsInChildren<ProceduralHands>(true))
                s.enabled = false;
            foreach (var s in GetComponentsInChildren<ProceduralRoll>(true))
                s.enabled = false;

            // Walking sway sets the body's angle by setting localRotation -
            // which is world rotation, and the body's parent is not turned, so
            // it comes out upright. Lying there it would stand back up to walk
            // on its ruined legs, one frame after the flip put it on its front.
            if (body.TryGetComponent(out BodyPartSway s1))
                s1.enabled = false;
            if (head != null && head.TryGetComponent(out BodyPartSway s2))
                s2.enabled = false;

            // Your gun dropped the moment your legs did: nobody lets go of
            // one mid-collapse any other way, and you cannot shoot it either.
            if (dropsWeapon)
                DropWeapon();

            // Offsets from the root rather than world positions, so the collapse blends from the
            // standing pose even while the root moves.
            var root = (Vector2)transform.position;
            _standBody  = (Vector2)body.position - root;
            _standAngle = body.eulerAngles.z;
            _bodyScale  = body.localScale;
            _neckScale  = _neck != null ? _neck.localScale : Vector3.one;
            _standLeft  = Offset(leftHand, root);
            _standRight = Offset(rightHand, root);
            _standLeftFoot = Offset(leftFoot, root);
            _standRightFoot = Offset(rightFoot, root);
            _leftScale  = leftHand != null ? leftHand.localScale : Vector3.one;
            _rightScale = rightHand != null ? rightHand.localScale : Vector3.one;

            // The first heading comes from the input, then the facing, then straight down the
            // screen.
            var go = player != null && player.MoveInput.sqrMagnitude > 0.0001f
                ? player.MoveInput
                : player != null ? player.FacingVector : Vector2.down;
            // Covers a facing of zero.
            if (go.sqrMagnitude < 0.0001f) go = Vector2.down;
            _heading = Mathf.Atan2(go.y, go.x) * Mathf.Rad2Deg;

            // The first twitch is never due before the collapse has finished.
            _nextTwitch = Time.time + collapseTime + Random.Range(twitchEvery.x, twitchEvery.y);

            ShowBacks();
        }

        static Vector2 Offset(Transform part, Vector2 root)
            => part != null ? (Vector2)part.position - root : Vector2.zero;

        void DropWeapon()
        {
            var inventory = GetComponentInChildren<CharacterInventory>(true);
            if (inventory != null && inventory.HasWeapon)
                inventory.Drop(true, false, false);

            foreach (var loose in GetComponentsInChildren<WeaponPickup>(true))
            {
                if (loose == null || !loose.IsEquipped) continue;
                // A stowed weapon stays with the body.
                if (loose.Weapon != null && loose.Weapon.Stowed) continue;
                // Thrown loose with a random velocity of at most 0.8.
                loose.Drop(loose.transform.position, Random.insideUnitCircle * 0.8f);
            }

            var shield = Shield.On(player);
            if (shield != null) shield.Drop();
        }

        // Every flipper outside the head is turned to show its back, so the
        // body lying face down reads from the camera. The head's own flippers
        // are left alone; PoseHead owns the head.
        void ShowBacks()
        {
            var list = new System.Collections.Generic.List<DirectionFlipper>();
            foreach (var f in GetComponentsInChildren<DirectionFlipper>(true))
                if (head == null || !f.transform.IsChildOf(head))
                    list.Add(f);

            _back = list.ToArray();
            foreach (var f in _back)
                f.SetOverride(Dir.Up);
        }

        void FixedUpdate()
        {
            if (!IsCrawling || player == null || player.rb == null
                || !player.rb.simulated || !player.enabled) return;

            // A stroke moves the body it belongs to. A pulled copy must not
            // author its own, or the strokes fight the puppet.
            if (Authority.IsPuppet(player)) return;

            // Knockback owns the body while it lasts: dragging yourself must
            // not cancel the shove that is slamming you onto your front.
            if (player.IsKnockedBack) return;

            var want = player.MoveInput;

            // Only once down, and not while staggered: a spray must not be
            // able to walk its target along.
            if (_down < 1f || want.sqrMagnitude < 0.0001f || player.IsStaggered)
            {
                // Held at zero every physics step while it may not move, so nothing left over from
                // walking carries it along.
                player.rb.linearVelocity = Vector2.zero;
                return;
            }

            // Dragging yourself sideways is worse than going forwards.
            var forward = Heading();
            // Dot is clamped, so sideways or backwards input gives 0.2 of the speed. At 60 degrees
            // off the heading, the dot is 0.5 and the speed 0.6.
            float along = Mathf.Lerp(0.2f, 1f,
                Mathf.Clamp01(Vector2.Dot(forward, want.normalized)));

            float max = player.maxSpeed * player.SpeedMultiplier * speed;
            player.rb.linearVelocity =
                want.normalized * (Mathf.Min(1f, want.magnitude) * max * _pulse * along);
        }

        Vector2 Heading()
            => new Vector2(Mathf.Cos(_heading * Mathf.Deg2Rad), Mathf.Sin(_heading * Mathf.Deg2Rad));

        void LateUpdate()
        {
            if (!IsCrawling || player == null || body == null) return;

            // Once the torso has been taken off this rig, it is no longer
            // this one's to pose.
            if (!body.IsChildOf(transform)) return;

            float dt = Time.deltaTime;

            // A collapse time of zero or less puts it down at once and avoids dividing by zero.
            _down = collapseTime > 0f
                ? Mathf.Clamp01((Time.time - _started) / collapseTime)
                : 1f;

            if (_down >= 1f && !_landed)
                Land();

            // Order matters: Pose reads the phase and pull that Stroke sets this frame. Stroke's
            // plants use the direction and torso position left by the previous Pose.
            Steer(dt);
            Stroke(dt);
            Pose(dt);
        }

        void Steer(float dt)
        {
            if (_down < 1f || player.MoveInput.sqrMagnitude < 0.0001f) return;
            var want = player.MoveInput;
            float target = Mathf.Atan2(want.y, want.x) * Mathf.Rad2Deg;
            // Turns the shortest way round, at most turnSpeed degrees a second: about 1.3 seconds
            // to turn right round at 140.
            _heading = Mathf.MoveTowardsAngle(_heading, target, turnSpeed * dt);
        }

        void Stroke(float dt)
        {
            bool moving = _down >= 1f
                          && player.MoveInput.sqrMagnitude > 0.0001f
                          && !player.IsStaggered;

            if (moving)
            {
                _twitching = false;

                float was = _phase;
                _phase += dt / Mathf.Max(0.05f, strokeTime);

                // The plant fires once per stroke, on the frame the phase crosses reachPart.
                // Coming from rest, the phase is parked at 1, so the first moving frame wraps at
                // once, switching hands and leaving blood.
                if (was < reachPart && _phase >= reachPart) Plant();
                if (_phase >= 1f)
                {
                    // Subtracting rather than zeroing keeps the overshoot, so a long frame does
                    // not lose travel.
                    _phase -= 1f;
                    NextHand();
                    Smear();
                }
            }
            else if (_twitching)
            {
                // A twitch runs at 0.7 of the stroke time, quicker than a real stroke.
                _phase += dt / Mathf.Max(0.05f, strokeTime * 0.7f);
                if (_phase >= reachPart)
                {
                    Plant();
                    // Parked at 1, the pull half with no pull, so pulse is zero and the idle
                    // branch takes over next frame.
                    _phase = 1f;       // back, with nothing gained
                    _twitching = false;
                }
            }
            else
            {
                // At rest the phase sits past the reach, where _pull is zero: no heave, roll or
                // speed.
                _phase = 1f;
                if (_down >= 1f && Time.time >= _nextTwitch)
                {
                    _nextTwitch = Time.time + Random.Range(twitchEvery.x, twitchEvery.y);
                    _twitching = true;
                    _phase = 0f;
                    NextHand();
                }
            }

            if (_phase < reachPart)
            {
                // Reaching is slow, the pull is quick, so it goes in surges
                // rather than at one speed the whole way - which read as
                // floating. The pull covers the rest.
                _pull = 0f;
                _pulse = reachSpeed;
                return;
            }
            float p = Mathf.Clamp01((_phase - reachPart) / (1f - reachPart));
            // Zero while twitching, so a twitch never heaves, rolls or moves the body.
            _pull = moving ? Mathf.Sin(p * Mathf.PI) : 0f;

            // The pull's sine averages 2/pi, so this keeps the whole stroke at
            // the average speed.
            float rest = (1f - reachPart * reachSpeed) / ((1f - reachPart) * (2f / Mathf.PI));
            _pulse = rest * _pull;
        }

        void NextHand()
        {
            _leftLeads = !_leftLeads;
            // The new leading hand starts its reach from wherever it currently is.
            _reachFrom = _leftLeads ? _leftAt : _rightAt;
        }

        void Plant()
        {
            // A twitch reaches only 0.4 of the way, matching the reach target in PoseHands.
            float far = _twitching ? 0.4f : 1f;
            if (_leftLeads) _leftPlant = PlantSpot(-1f, far);
            else            _rightPlant = PlantSpot(1f, far);
        }

        void Smear()
        {
            // Blood lands a little behind the root, along the heading as drawn on screen.
            var behind = (Vector2)transform.position - OnScreen(Heading()) * 0.08f;
            for (int i = 0; i < trail; i++)
                Blood.Drip(behind + Random.insideUnitCircle * 0.05f, 0.04f, default(Vector3), player, 1);
        }

        void Land()
        {
            _landed = true;

            var at = (Vector2)body.position;
            ImpactEffects.BodyDown(at, _dir, 0.7f, player);
            CameraShaker.ShakeAt(CameraShaker.Kind.BodyFall, at, 8f, 0.6f);
        }

        // How a ground direction amplifies on screen. A body standing on the
        // flat looks the same either way round; lie it along the screen and it
        // becomes a strip shorter than it is long.
        Vector2 OnScreen(Vector2 ground) => new Vector2(ground.x, ground.y * flatten);

        // -------------------------------------------------------------------
        // Pose

        void Pose(float dt)
        {
            var root = (Vector2)transform.position;

            var go = OnScreen(Heading());

            // The length is between flatten and 1. Sideways, go is (1, 0) and the length is 1.
            // Straight up the screen with flatten 0.5, go is (0, 0.5) and the length is 0.5, so
            // every along-body distance below halves.
            _length = go.magnitude;
            _dir    = go / _length;
            // _dir turned a quarter clockwise. Heading up the screen, it points right, so a side
            // of -1 is the left of the way it is going.
            _across = new Vector2(_dir.y, -_dir.x);

            // Squared, so the fall starts slowly: at half the collapse time it is a quarter of the
            // way down.
            float w    = _down * _down;
            float side = _leftLeads ? -1f : 1f;

            float idle = Mathf.Sin((Time.time + _seed) * breatheSpeed * Mathf.PI * 2f) * breathe;

            // The torso lies along the way it is going, ahead of its feet,
            // rolling whichever way the hand that is doing the pulling is.
            var bodyGround = root
                             + _dir * (bodyAhead * _length)
                             + Vector2.up * (lieHeight + heave * _pull + idle)
                             // A little off the line, so a stroke pulls the
                             // torso to one side rather than driving it
                             // straight along its length.
                             + _across * (side * 0.012f * _pull);

            // The angle that lays the torso's local up along _dir: 0 heading up the screen, -90
            // heading right.
            float bodyAngle = Mathf.Atan2(-_dir.x, _dir.y) * Mathf.Rad2Deg
                              - side * roll * _pull;

            var bodyAt = Vector2.Lerp(root + _standBody, bodyGround, w);
            float angle = Mathf.LerpAngle(_standAngle, bodyAngle, w);

            // Wider than it was tall, along the way it goes.
            float squash = Mathf.Lerp(1f, _length, w);
            body.position = new Vector3(bodyAt.x, bodyAt.y, body.position.z);
            body.rotation = Quaternion.Euler(0f, 0f, angle);
            body.localScale = new Vector3(
                body.localScale.x, _bodyScale.y * squash, _bodyScale.z);

            if (_neck != null)
                _neck.localScale = new Vector3(
                    _neck.localScale.x, _neckScale.y / squash, _neckScale.z);

            PoseHead(w, side);
            PoseHands(dt, root, w, squash);
            PoseLegs(dt, root, w, side);
        }

        // The head at the front and held up a little, turned the way it is
        // going, so the body reads.
        void PoseHead(float w, float side)
        {
            // Once the head is off the torso, this no longer moves it.
            if (head == null || !head.IsChildOf(body)) return;

            // Set once, to the offset from the ORIGINAL parenting. Read on
            // later frames from the body it has been placed in, it would drag
            // the head out by the body's own offset a frame at a time, until
            // it was left holding still in the world while the body moved on.
            var root = (Vector2)transform.position;
            if (!_headCaptured)
            {
                _headStand = (Vector2)head.position - root;
                _headCaptured = true;
            }

            var ground = ShoulderPoint()
                         + _dir * (headAhead * _length)
                         + Vector2.up * (headLift + heave * 0.6f * _pull)
                         + _across * (side * 0.008f * _pull);

            var at = Vector2.Lerp(root + _headStand, ground, w);

            // Tipped a little toward the way it is going when that is sideways.
            float angle = -_dir.x * headTip * w;

            head.position = new Vector3(at.x, at.y, head.position.z);
            head.rotation = Quaternion.Euler(0f, 0f, angle);
        }

        Vector2 ShoulderPoint()
            => (Vector2)body.position + _dir * (Shoulders * _length);

        Vector2 PlantSpot(float side, float scale = 1f)
            => ShoulderPoint()
               + _dir * (reach * _length * scale)
               + _across * (handSpacing * side)
               + Vector2.down * (lieHeight * 0.5f);

        void PoseHands(float dt, Vector2 root, float w, float squash)
        {
            if (!_planted)
            {
                _leftPlant  = PlantSpot(-1f);
                _rightPlant = PlantSpot(1f);
                _leftAt  = root + _standLeft;
                _rightAt = root + _standRight;
                _reachFrom = _leftAt;
                _planted = true;
            }

            // Going down: the hands come from where they stood to the ground.
            if (_down < 1f)
            {
                // Eased out, so the hands go down fast and then settle.
                float e = 1f - (1f - _down) * (1f - _down);
                _leftPlant  = PlantSpot(-1f);
                _rightPlant = PlantSpot(1f);
                Place(leftHand, ref _leftAt, Vector2.Lerp(root + _standLeft, _leftPlant, e), _leftScale, squash);
                Place(rightHand, ref _rightAt, Vector2.Lerp(root + _standRight, _rightPlant, e), _rightScale, squash);
                return;
            }

            // Too far off to reach, it lets go and moves on.
            var shoulders = ShoulderPoint();
            // A plant that the body has moved too far from is replaced by a fresh spot ahead.
            if (Vector2.Distance(_leftPlant, shoulders) > maxStretch)
                _leftPlant = PlantSpot(-1f);
            if (Vector2.Distance(_rightPlant, shoulders) > maxStretch)
                _rightPlant = PlantSpot(1f);

            var left = _leftPlant;
            var right = _rightPlant;

            if (_phase < reachPart)
            {
                float t = _phase / reachPart;
                // Recomputed each frame, so the reaching hand follows the body as it moves.
                var far = PlantSpot(_leftLeads ? -1f : 1f, _twitching ? 0.4f : 1f);
                var reaching = Vector2.Lerp(_reachFrom, far, Mathf.SmoothStep(0f, 1f, t))
                               + Vector2.up * (handArc * Mathf.Sin(t * Mathf.PI));
                if (_leftLeads) left = reaching;
                else            right = reaching;
            }

            // Eased quickly toward where they should be.
            const float followSpeed = 30f;
            float ease = Smooth.Factor(followSpeed, dt);
            Place(leftHand, ref _leftAt, Vector2.Lerp(_leftAt, left, ease), _leftScale, squash);
            Place(rightHand, ref _rightAt, Vector2.Lerp(_rightAt, right, ease), _rightScale, squash);
        }

        // Straight to the spot; nothing bends on the way.
        void Place(Transform hand, ref Vector2 current, Vector2 target, Vector3 rest, float squash)
        {
            // Kept even when the hand is missing or detached, so the reach and the easing still
            // have a position to work from.
            current = target;
            if (hand == null || !hand.IsChildOf(body)) return;

            hand.position = new Vector3(target.x, target.y, hand.position.z);
            hand.localScale = new Vector3(
                hand.localScale.x, rest.y / squash, rest.z);
        }

        // -------------------------------------------------------------------

        // The feet that are still attached trail behind the hips. Only a body
        // down to one leg draws it up and pushes with it on each stroke.
        void PoseLegs(float dt, Vector2 root, float w, float side)
        {
            var left = Attached(leftFoot);
            var right = Attached(rightFoot);
            // True only when exactly one foot is still on the rig.
            bool oneLeft = (left == null) != (right == null);

            var hips = (Vector2)body.position - _dir * (Hips * _length);

            // They kick as the body pulls, and rest while it is reaching.
            float kicked = _phase < reachPart
                ? Mathf.Sin(_phase / reachPart * Mathf.PI * 0.5f)
                : 1f - _pull;

            float kick = (oneLeft
                          ? this.kick * _length * kicked
                          : 0f);

            // A kick shortens the trail, drawing the foot toward the hips.
            var trailing = hips - _dir * (legLength * _length - kick)
                                + Vector2.down * (lieHeight * 0.6f);

            float f = Smooth.Factor(legFollow, dt);
            Drag(left, ref _leftFootAt, root + _standLeftFoot, trailing - _across * legSpread, w, f);
            Drag(right, ref _rightFootAt, root + _standRightFoot, trailing + _across * legSpread, w, f);
        }

        // They are not at the end of the body - they are dragged along behind
        // it, so they follow the body with a little give, and drift on once it
        // stops where they were put.
        void Drag(Transform foot, ref Vector2 current, Vector2 standing, Vector2 target, float w, float ease)
        {
            if (foot == null) return;

            // While falling, a foot blends straight from where it stood. Once down, it eases after
            // its target and lags.
            current = _down < 1f
                ? Vector2.Lerp(standing, target, w)
                : Vector2.Lerp(current, target, ease);

            foot.position = new Vector3(current.x, current.y, foot.position.z);
            // The feet turn with the torso.
            foot.rotation = body.rotation;
        }

        Transform Attached(Transform part)
            => part != null && part.IsChildOf(transform) ? part : null;
    }
}
