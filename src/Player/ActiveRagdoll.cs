using UnityEngine;

#nullable enable

namespace Player
{
    /// <summary>
    /// Makes the body react to being hurt and to being killed, rather than going limp at once.
    ///
    /// While alive, layered quietly over whatever else poses the body:
    ///
    ///  - A hit rocks the torso and snaps the head back; a hard hit to the head leaves them dazed for a moment.
    ///  - A bad enough wound pulls a free hand to it and keeps it pressed there, and a badly hurt arm hangs.
    ///  - A cut throat sags the body and rolls the head.
    ///
    /// Once a killing blow is committed - `IsDying` goes true:
    ///
    ///  1. The blow staggers them and they stumble on with it for a moment.
    ///  2. They go down on their knees. A hit to the head takes them straight down; a hit to a leg topples them at once.
    ///  3. They tip over along their fall, slowly at first and faster as it goes, a hand out to brace.
    ///  4. They touch the ground, settle for a moment and are handed over to the ragdoll.
    /// </summary>
    [DefaultExecutionOrder(220)]
    public class ActiveRagdoll : MonoBehaviour
    {
        [Header("Flinch")]
        [Tooltip("Degrees per second a normal hit rocks the torso with.")]
        public float flinchLean = 115f;
        [Tooltip("Degrees per second a hit to the head snaps it with.")]
        public float headSnap = 340f;
        [Tooltip("How far a hit makes the body dip, per second.")]
        public float flinchDip = 0.4f;
        public float leanStiffness = 120f;
        [Tooltip("Below 1 it wobbles back.")]
        public float leanDamping = 0.65f;
        public float headStiffness = 90f;
        public float headDamping = 0.65f;

        [Header("Dazed")]
        [Tooltip("Degrees the head rolls about while dazed from a head hit.")]
        public float dazeHeadSway = 6.5f;
        [Tooltip("Degrees the body sways while dazed.")]
        public float dazeBodySway = 2.5f;
        [Tooltip("Sways per second.")]
        public float dazeSpeed = 1.6f;
        [Tooltip("How far the body sags while its stance is broken.")]
        public float reelSag = 0.03f;

        [Header("Wounded")]
        [Tooltip("How bad a wound has to be before a free hand goes to it and holds it.")]
        [Range(0f, 1f)]
        public float clutchAt = 0.35f;
        [Tooltip("How bad a wound in an arm has to be before that arm hangs useless.")]
        [Range(0f, 1f)]
        public float dangleAt = 0.55f;
        [Tooltip("How quickly a hand goes to a wound, and comes away when it needs to.")]
        public float tendSpeed = 5f;

        [Header("Dying")]
        [Tooltip("Fastest the killing blow makes it stumble.")]
        public float stumbleSpeed = 2.2f;
        [Tooltip("Seconds it stumbles with the blow before the legs go.")]
        public float stumbleTime = 0.35f;
        [Tooltip("How far the body drops going down on its knees.")]
        public float kneelDrop = 0.2f;
        [Tooltip("Degrees it leans into the fall while on its knees.")]
        public float kneelLean = 10f;
        [Tooltip("Seconds it stays on its knees before tipping over, when it gets there alive. Picked between these.")]
        public Vector2 kneelHold = new Vector2(0.3f, 0.8f);
        [Tooltip("How fast it tips over - higher is a shorter body falling faster. The fall starts slow and speeds up on its own, the way anything tipping off its feet does.")]
        public float toppleSpeed = 5f;
        [Tooltip("Degrees it lies at once down.")]
        [Range(45f, 90f)]
        public float lieAngle = 84f;
        [Tooltip("How much of the fall bounces back off the ground.")]
        [Range(0f, 0.5f)]
        public float groundBounce = 0.1f;
        [Tooltip("Seconds between hitting the ground and going limp.")]
        public float settleTime = 0.2f;
        [Tooltip("How quickly the hands get to the wound.")]
        public float clutchSpeed = 12f;
        [Tooltip("How quickly limp hands follow the body. Low trails further behind.")]
        public float limpSpeed = 7f;
        [Tooltip("How far out a hand reaches to catch the fall.")]
        public float braceReach = 0.5f;
        [Tooltip("Speed the ragdoll takes over at, along the fall. Keep it low - it is lying down already.")]
        public float limpSlide = 0.4f;

        /// <summary>
        /// Static, so it counts every ActiveRagdoll woken, across all characters.
        /// </summary>
        static int madeThisLife;
        public static int Made => madeThisLife;

        Character _character;
        Ragdoll _ragdoll;
        Crawl _crawl;
        FallOver _fallOver;
        int _spotMade = -1;
        SpotUser _spotUser;
        Transform _body;
        Transform _neck;
        Transform _head;
        Transform _leftHand;
        Transform _rightHand;
        ProceduralHands _hands;
        Wounds _wounds;

        Quaternion _neckRest = Quaternion.identity;

        void Awake()
        {
            madeThisLife++;
            _character = GetComponentInParent<Character>();
            var root = _character != null ? _character.transform : transform;
            _ragdoll = root.GetComponentInChildren<Ragdoll>(true);
            _crawl = root.GetComponentInChildren<Crawl>(true);
            _fallOver = root.GetComponentInChildren<FallOver>(true);

            var rig = root.GetComponentsInChildren<Transform>(true);
            _body = Find(rig, "Body");
            _head = Find(rig, "Head");
            _leftHand = Find(rig, "HandL");
            _rightHand = Find(rig, "HandR");

            // The neck is its own limb between the torso and the head. Without it the head has
            // no shoulders to turn on.
            _neck = Find(rig, "HeadHolder");
            // Falls back to the head's parent, but not when that parent is the body itself, which
            // the lean already turns.
            if (_neck == null && _head != null && _head.parent != null && _head.parent != _body)
            {
                _neck = _head.parent;
            }
            if (_neck != null)
            {
                // Every neck rotation is written relative to this, captured once here.
                _neckRest = _neck.localRotation;
            }
            if (_body != null)
            {
                _hands = _body.GetComponentInChildren<ProceduralHands>(true);
            }

            // A random phase per character, so several dazed bodies do not sway in step.
            _dazePhase = Random.Range(0f, 10f);
        }

        static Transform Find(Transform[] rig, string name)
        {
            for (int i = 0; i < rig.Length; i++)
            {
                if (rig[i].name == name)
                {
                    return rig[i];
                }
            }
            return null;
        }

        /// <summary>True from the killing blow until the body is handed over to the ragdoll.</summary>
        public bool IsDying => _stage != Stage.Alive && _stage != Stage.Limp;

        /// <summary>
        /// A hit that did not kill: the body pulls back away from it.
        /// </summary>
        public void Flinch(Vector2 direction, float weight, Hurtbox.Region region, float stagger)
        {
            // Ignored once dying, when the death owns the body.
            if (_stage != Stage.Alive)
            {
                return;
            }
            if (direction.sqrMagnitude > 0.0001f)
            {
                direction.Normalize();
            }
            // Only the sideways part of the unit direction drives the lean and snap. A hit
            // straight up or down gives none.
            float away = direction.x;

            // A head hit also carries a random roll of up to ±68°/s at the default headSnap,
            // whatever the weight.
            switch (region)
            {
                case Hurtbox.Region.Head:
                    // Sideways and back, with a little of its own roll.
                    _headTiltVel -= away * headSnap * weight + Random.Range(-0.2f, 0.2f) * headSnap;
                    _leanVel -= away * flinchLean * 0.5f * weight;
                    break;

                case Hurtbox.Region.Leg:
                    // The body gives with a leg under it rather than leaning away from the shot.
                    _dipVel += flinchDip * 1.8f * weight;
                    _leanVel -= away * flinchLean * 0.6f * weight;
                    break;

                default:
                    _leanVel -= away * flinchLean * weight;
                    _dipVel += flinchDip * weight;
                    _headTiltVel -= away * headSnap * 0.25f * weight;
                    break;
            }

            if (stagger > 0f)
            {
                // Max, so a short stagger never cuts a longer one short.
                _reelUntil = Mathf.Max(_reelUntil, Time.time + stagger);
                if (region == Hurtbox.Region.Head)
                {
                    _dazedUntil = Mathf.Max(_dazedUntil, Time.time + stagger);
                }
            }
        }

        float _reelUntil;
        float _dazedUntil;
        float _dazePhase;

        // What was last written, to recognise it next frame.
        Quaternion _wroteRotation;
        Vector3 _wrotePosition;
        Quaternion _baseRotation;
        Vector3 _basePosition;
        bool _layered;

        void LateUpdate()
        {
            if (_stage == Stage.Alive)
            {
                Layer(Time.deltaTime);
                return;
            }
            // Nothing here sets Alive again, so after Limp the component does nothing more.
            if (_stage != Stage.Limp)
            {
                Dying(Time.deltaTime);
            }
        }

        /// <summary>
        /// Exact component equality, not Unity's ==, which allows a small tolerance. Any change by
        /// another writer, however slight, must count as theirs and become the new base.
        /// </summary>
        static bool Same(Quaternion a, Quaternion b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        static bool Same(Vector3 a, Vector3 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        void Layer(float dt)
        {
            // A body no longer under the character gets no layer.
            if (_body == null || !_body.IsChildOf(_character != null ? _character.transform : transform))
            {
                return;
            }

            // Lying down for anything other than dying - being knocked flat.
            if (_fallOver == null && _character != null)
            {
                _fallOver = _character.GetComponent<FallOver>();
            }
            if (_fallOver != null && _fallOver.IsDown)
            {
                return;
            }
            // Lying in a spot, where its body is being posed by that instead.
            if (_spotUser == null && _character != null && _spotMade != SpotUser.Made)
            {
                // The lookup is retried only when SpotUser.Made has changed since the last try, so
                // a character without one is not searched every frame.
                _spotMade = SpotUser.Made;
                _character.TryGetComponent(out _spotUser);
            }
            if (_spotUser != null && _spotUser.Lying)
            {
                return;
            }

            // What the shot did to them. Every amount is zero until something is wrong.
            bool reeled = Time.time < _reelUntil;
            bool dazed = Time.time < _dazedUntil;
            // The head sways dazeSpeed times a second and the body at half that: 1.6 and 0.8 at
            // the defaults.
            float phase = (Time.time + _dazePhase) * dazeSpeed * Mathf.PI * 2f;
            float bodyTilt = dazed ? Mathf.Sin(phase * 0.5f) * dazeBodySway : 0f;
            float bodySag = reeled ? reelSag : 0f;
            float headRoll = dazed ? Mathf.Sin(phase) * dazeHeadSway : 0f;

            if (Time.time < _throatUntil)
            {
                // A cut throat: the head rolls about and the body sags.
                bodySag += reelSag * 1.5f;
                headRoll += Mathf.Sin(phase * 0.7f) * dazeHeadSway * 0.5f;
            }

            // Impaired: the body and the head wander, and the legs sag, as far as Impairment says.
            var imp = _character != null ? _character.Impairment : null;
            if (imp != null)
            {
                float head = imp.Head;
                bodyTilt += imp.Wander(0.30f, 2f) * dazeBodySway * 1.5f * head;
                headRoll += imp.Wander(0.45f, 3f) * dazeHeadSway * head;
                bodySag += reelSag * 0.6f * imp.Legs;
            }

            // Flinch and Flail add to these velocities, and the springs carry the values back
            // toward the targets.
            Core.Spring.Step(ref _lean, ref _leanVel, bodyTilt, leanStiffness, leanDamping, dt);
            Core.Spring.Step(ref _dip, ref _dipVel, bodySag, leanStiffness, 0.6f, dt);
            Core.Spring.Step(ref _headTilt, ref _headTiltVel, headRoll, headStiffness, headDamping, dt);
            // However hard the hits stack, the body rises at most 0.05 and sinks at most 0.25.
            _dip = Mathf.Clamp(_dip, -0.05f, 0.25f);

            // When nothing else wrote the body since last frame, what is there is our own write,
            // so the base goes back first rather than being layered on twice.
            if (_layered && Same(_body.localRotation, _wroteRotation) && Same(_body.localPosition, _wrotePosition))
            {
                _body.localRotation = _baseRotation;
                _body.localPosition = _basePosition;
            }

            // Whatever is on the body now is another writer's pose, or ours undone above. It
            // becomes the base the lean and dip are added to.
            _baseRotation = _body.localRotation;
            _basePosition = _body.localPosition;
            _body.localRotation = _baseRotation * Quaternion.Euler(0f, 0f, _lean);
            _body.localPosition = _basePosition + Vector3.down * _dip;
            // Remembered so the next frame can tell whether anything wrote the body in between.
            _wroteRotation = _body.localRotation;
            _wrotePosition = _body.localPosition;
            _layered = true;

            if (_neck != null)
            {
                // Crawling poses the neck itself.
                if (_crawl == null || !_crawl.IsCrawling)
                {
                    // Written from the rest rotation every frame, so the tilt never accumulates.
                    _neck.localRotation = _neckRest * Quaternion.Euler(0f, 0f, _headTilt);
                }
            }

            // While flailing, the arms flail instead of tending wounds.
            if (Flailing)
            {
                Flail(dt);
                return;
            }
            // Cleared so the next flail starts again from the hands' current positions.
            _flailed = false;

            Tend(dt);
        }

        /// <summary>
        /// Their throat has been cut: blood spurts from the neck, they stagger, and for the
        /// given seconds the head rolls, the body sags and the hands go to the throat.
        /// </summary>
        public void CutThroat(Vector2 direction, float seconds)
        {
            if (_stage != Stage.Alive || _neck == null)
            {
                return;
            }

            // Replaces any earlier end time.
            _throatUntil = Time.time + seconds;

            // The blood spurts opposite the cut's direction, or somewhere random when there is no
            // direction.
            Vector2 away = direction.sqrMagnitude > 0.0001f ? -direction.normalized : Random.insideUnitCircle.normalized;
            Blood.Spurt(_neck, _character, away + Vector2.up * 0.3f, seconds * 5f, 2.2f);

            CombatSounds.Gore("Throat", _neck.position, 1f, 12f);
            Camera.CameraShaker.ShakeAt(Camera.CameraShaker.Kind.Gore, _neck.position, 8f, 1f);

            if (_character != null)
            {
                // Staggers for 60% of the bleed: 2 s gives 1.2 s.
                _character.Stagger(seconds * 0.6f, false);
            }
        }

        /// <summary>
        /// They have lost the use of a hand, so they let go of what they were holding: the
        /// inventory weapon is dropped and any equipped pickup that is not stowed is tossed away.
        /// Only where the network authority decides.
        /// </summary>
        public void Disarm()
        {
            if (!Net.Authority.Decides)
            {
                return;
            }

            Transform root = RootTransform;

            var inventory = root.GetComponentInChildren<CharacterInventory>(true);
            if (inventory != null && inventory.HasWeapon)
            {
                inventory.Drop(true, false, false);
            }

            var pickups = root.GetComponentsInChildren<WeaponPickup>(true);
            for (int i = 0; i < pickups.Length; i++)
            {
                var pickup = pickups[i];
                if (pickup == null || !pickup.IsEquipped)
                {
                    continue;
                }

                // A stowed weapon is not in the hand, so it stays.
                if (pickup.Weapon != null && pickup.Weapon.Stowed)
                {
                    continue;
                }

                // Thrown in a random direction at 0.8 to 1.6. Without a character, it lands 0.5
                // below the pickup.
                pickup.Toss(pickup.transform.position, Random.insideUnitCircle.normalized * Random.Range(0.8f, 1.6f), _character != null ? _character.GroundY : pickup.transform.position.y - 0.5f);
            }
        }

        // ----- What was done to them, as something they do about it -----

        Transform _woundPart;
        Vector2 _woundLocal;
        Transform _dangling;
        float _dangleSeverity;
        float _nextLook;

        float _leftHold;
        float _rightHold;
        float _dangle;
        float _throatUntil;

        // The body's own settling, a second layer over the reaction.
        float _lean;
        float _leanVel;
        float _dip;
        float _dipVel;
        float _headTilt;
        float _headTiltVel;

        /// <summary>
        /// While true, the arms flail about the body instead of tending wounds, and the body jerks.
        /// </summary>
        public bool Flailing { get; set; }

        bool _flailed;

        // When the body next jerks while flailing.
        float _nextJerk;

        /// <summary>
        /// Both hands flail around points relative to the body, so they move with it as it sways.
        /// </summary>
        void Flail(float dt)
        {
            if (Time.time >= _nextJerk)
            {
                // A jerk every 0.12 to 0.3 s, each adding up to half of flinchLean to the lean
                // velocity.
                _nextJerk = Time.time + Random.Range(0.12f, 0.3f);
                _leanVel += Random.Range(-1f, 1f) * flinchLean * 0.5f;
                _headTiltVel += Random.Range(-1f, 1f) * headSnap * 0.2f;
            }

            Vector2 up = _body.up;
            Vector2 side = _body.right;
            Vector2 middle = (Vector2)_body.position + up * 0.2f;

            // 11 rad/s is about 1.75 cycles a second. The hands use different phases and rates, so
            // they move out of step.
            float p = (Time.time + _dazePhase) * 11f;
            Vector2 leftAt = middle - side * 0.11f + up * (0.07f * Mathf.Sin(p)) + side * (0.04f * Mathf.Cos(p * 1.3f));
            Vector2 rightAt = middle + side * 0.11f + up * (0.07f * Mathf.Sin(p + 2.1f)) - side * (0.04f * Mathf.Cos(p * 1.1f + 1f));

            // Eased toward the targets, starting from wherever the hands were.
            float t = Core.Smooth.Factor(clutchSpeed * 1.5f, dt);

            // The first flail frame starts from where the hands are, so they do not jump to the
            // targets.
            if (!_flailed)
            {
                _flailed = true;
                _leftAt = _leftHand != null ? (Vector2)_leftHand.position : leftAt;
                _rightAt = _rightHand != null ? (Vector2)_rightHand.position : rightAt;
            }
            _leftAt = Vector2.Lerp(_leftAt, leftAt, t);
            _rightAt = Vector2.Lerp(_rightAt, rightAt, t);

            if (_leftHand != null && _leftHand.IsChildOf(_body))
            {
                _leftHand.position = new Vector3(_leftAt.x, _leftAt.y, _leftHand.position.z);
            }
            if (_rightHand != null && _rightHand.IsChildOf(_body))
            {
                _rightHand.position = new Vector3(_rightAt.x, _rightAt.y, _rightHand.position.z);
            }
        }

        void LookAtWounds()
        {
            // Wounds are re-read four times a second, not every frame.
            _nextLook = Time.time + 0.25f;
            _woundPart = null;
            _dangling = null;

            if (_wounds == null && _character != null)
            {
                _wounds = _character.GetComponent<Wounds>();
            }
            if (_wounds == null)
            {
                return;
            }

            // Starting at clutchAt means only a wound felt at least that bad is chosen. Equal
            // values replace, so the later of two equal wounds wins.
            float worst = clutchAt;
            var all = _wounds.All;
            // An arm hangs only from dangleAt up, and only if it is within 1% of the worst hanging
            // severity so far. That value carries over from the last look.
            for (int i = 0; i < all.Count; i++)
            {
                var wound = all[i];
                if (wound.part == null)
                {
                    continue;
                }

                // Legs are not tended by hand, nor parts no longer on the body.
                if (wound.region != Hurtbox.Region.Leg && wound.part.transform.IsChildOf(_body))
                {
                    // A badly hurt arm hangs. The worst one wins.
                    if (wound.region == Hurtbox.Region.Arm && wound.severity >= dangleAt && wound.severity > _dangleSeverity * 0.99f)
                    {
                        _dangling = wound.part.transform;
                        _dangleSeverity = wound.severity;
                    }

                    // Bleeding counts 30% worse: a bleeding wound of 0.27 is felt at 0.351, over
                    // the default 0.35.
                    float felt = wound.severity * (wound.Bleeding > 0f ? 1.3f : 1f);
                    if (felt < worst)
                    {
                        continue;
                    }

                    worst = felt;
                    _woundPart = wound.part.transform;
                    _woundLocal = wound.local;
                }
            }

            if (_dangling == null)
            {
                _dangleSeverity = 0f;
            }
        }

        void Tend(float dt)
        {
            // Crawling. Crawl owns both arms for as long as it is on.
            if (_crawl != null && _crawl.IsCrawling)
            {
                // The holds drop at once rather than easing off, since Crawl poses the arms.
                _leftHold = _rightHold = _dangle = 0f;
                return;
            }

            if (Time.time >= _nextLook)
            {
                LookAtWounds();
            }

            // A fresh cut to the neck takes precedence over a limb wound.
            bool throat = Time.time < _throatUntil && _neck != null;
            bool clutch = throat || _woundPart != null;
            Vector2 at = throat
                ? (Vector2)_neck.position + Vector2.down * 0.04f
                : _woundPart != null ? (Vector2)_woundPart.TransformPoint(_woundLocal) : Vector2.zero;

            // And not while the hands are holding something, or pulling one out of the gear.
            bool leftFree = Free(_leftHand, _hands == null || !_hands.enabled || (!_hands.LeftBusy && !_hands.LeftAway));
            bool rightFree = Free(_rightHand, _hands == null || !_hands.enabled || !_hands.RightBusy);

            float t = Core.Smooth.Factor(tendSpeed, dt);

            // A hand that is gone or no longer on the body lets go at once rather than easing off.
            if (!Free(_leftHand, true))
            {
                _leftHold = 0f;
            }
            if (!Free(_rightHand, true))
            {
                _rightHold = 0f;
            }

            // A hand that is itself the wounded part does not reach for it.
            float wantsLeft = leftFree && clutch && _woundPart != _leftHand ? 1f : 0f;
            float wantsRight = rightFree && clutch && _woundPart != _rightHand ? 1f : 0f;
            _leftHold = Mathf.Lerp(_leftHold, wantsLeft, t);
            _rightHold = Mathf.Lerp(_rightHold, wantsRight, t);

            // The hands tremble on the wound when impaired.
            Vector2 right = _body.right;
            Vector2 up = _body.up;
            Impairment imp = _character != null ? _character.Impairment : null;
            Vector2 tremor = imp != null
                ? new Vector2(imp.Wander(9f, 1f), imp.Wander(9f, 2f)) * 0.006f
                : Vector2.zero;

            Press(_leftHand, _leftHold, at - right * 0.035f + tremor);
            // The hands sit 0.035 either side of the wound, the right a little higher, and tremble
            // in opposite directions.
            Press(_rightHand, _rightHold, at + right * 0.035f + up * 0.02f - tremor);

            // A badly hurt arm hangs down, unless its hand is busy.
            Transform from = _dangling != null && Free(_dangling, _dangling == _leftHand
                ? (_hands == null || !_hands.LeftBusy)
                : (_hands == null || !_hands.RightBusy))
                ? _dangling : null;

            _dangle = Mathf.Lerp(_dangle, from != null ? 1f : 0f, t);
            if (from != null)
            {
                float side = from == _leftHand ? -1f : 1f;
                // Offset from where the hand is now: 0.08 down per unit of severity (0.064 at 0.8)
                // and 0.02 outward.
                Vector2 held = from.position + (Vector3)(Vector2.down * (0.08f * _dangleSeverity) + right * (side * 0.02f));
                Press(from, _dangle, held);
            }
        }

        bool Free(Transform hand, bool notHolding)
        {
            // A hand counts only while present, not holding anything, and still under the body.
            return hand != null && notHolding && hand.IsChildOf(_body);
        }

        /// <summary>
        /// Moves a hand toward a point by a weight, eased, without snapping there.
        /// </summary>
        static void Press(Transform hand, float weight, Vector2 to)
        {
            if (hand == null || weight < 0.01f)
            {
                return;
            }

            // SmoothStep softens partial weights: 0.5 stays 0.5, and 0.25 becomes about 0.16.
            Vector2 at = Vector2.Lerp(hand.position, to, Mathf.SmoothStep(0f, 1f, weight));
            hand.position = new Vector3(at.x, at.y, hand.position.z);
        }

        // ----- The hits a body does not get back up from -----

        /// <summary>
        /// How a body was put down.
        /// </summary>
        enum Cause
        {
            Decapitated,
            Headshot,
            Wounded,
            Legs,
        }

        /// <summary>
        /// The whole of a killing as the body has it, in one place.
        ///
        ///   Alive   - not dying; only the quiet layer runs.
        ///   Stumble - carried on with the blow for a moment.
        ///   Kneel   - dropping onto the knees, leaning into the fall.
        ///   Topple  - the body is going over along its fall, slowly at first and faster as it goes.
        ///   Settle  - down, for a moment, so the ground has been touched before anything else happens.
        ///   Limp    - handed over to the ragdoll.
        /// </summary>
        enum Stage
        {
            Alive,
            Stumble,
            Kneel,
            Topple,
            Settle,
            Limp,
        }

        Stage _stage;
        Cause _cause;

        /// <summary>
        /// The killing blow. Decides the cause and the side it falls to, takes the body over from
        /// what else poses it, and starts the fall. A body already down goes limp at once.
        /// </summary>
        public void Die(Vector2 direction, float force, Hurtbox.Region? region)
        {
            if (_ragdoll == null)
            {
                _ragdoll = (_character != null ? _character.transform : transform).GetComponentInChildren<Ragdoll>(true);
            }
            // Without a ragdoll the blow is ignored and the body stays Alive.
            if (_stage != Stage.Alive || _ragdoll == null)
            {
                return;
            }

            // Already down, or without a body on the character: there is nothing to fall over.
            bool alreadyDown = _body == null || !_body.IsChildOf(_character != null ? _character.transform : transform);

            if (_fallOver == null && _character != null)
                _fallOver = _character.GetComponent<FallOver>();

            // && binds tighter than ||, so this reads: crawling, or knocked down.
            bool prone = _crawl != null && _crawl.IsCrawling || _fallOver != null && _fallOver.IsDown;

            if (alreadyDown || prone)
            {
                _stage = Stage.Limp;
                // The normalized form of a zero direction is zero in Unity, so this goes limp
                // without a slide.
                _ragdoll.Go(direction.normalized * limpSlide, 0.25f);
                return;
            }

            bool headGone = _head == null || !_head.IsChildOf(_body);
            // A missing head wins over the region that was hit.
            _cause = headGone ? Cause.Decapitated : region == Hurtbox.Region.Head ? Cause.Headshot : region == Hurtbox.Region.Leg ? Cause.Legs : Cause.Wounded;

            // Without a direction, away from where they were facing, or anywhere.
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = _character != null ? -_character.FacingVector : Vector2.zero;
            }
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = Random.insideUnitCircle;
            }
            direction.Normalize();
            // A mostly vertical blow, with |x| at most 0.2 after normalising, gives no side, so
            // one is picked at random.
            _fallSide = Mathf.Abs(direction.x) > 0.2f ? Mathf.Sign(direction.x) : Random.value < 0.5f ? -1f : 1f;

            // Scaled by force: 0 gives 40% of stumbleSpeed, 6 or more gives all of it. Force 3
            // with the default 2.2 gives 2.2 × 0.7 = 1.54.
            _stumble = direction * (stumbleSpeed * Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(force / 6f)));
            if (_character != null)
            {
                // Stops the character's own updates from driving the body.
                _character.enabled = false;
            }

            _ragdoll.RememberOrders();
            _ragdoll.LetGo();

            // Each of these writes the body every frame; turning them off lets this state hold
            // the body rather than fighting them for it.

            // The body sway, which would otherwise pull the torso back up after each turn.
            foreach (var sway in _body.GetComponentsInChildren<BodyPartSway>(true))
            {
                // Only the sway on the torso itself is turned off. Sways on other parts keep
                // running.
                if (sway.transform == _body)
                {
                    sway.enabled = false;
                }
            }

            // The hands, which would take the clutch's aim straight back off the wound.
            foreach (var hands in _body.GetComponentsInChildren<ProceduralHands>(true))
            {
                hands.enabled = false;
            }

            foreach (var roll in _body.GetComponentsInChildren<ProceduralRoll>(true))
            {
                roll.enabled = false;
            }

            // If the layer still held last frame's numbers, the base it records now would be its
            // own output, so the base goes back first.
            if (_layered && Same(_body.localRotation, _wroteRotation))
            {
                _body.localRotation = _baseRotation;
                _body.localPosition = _basePosition;
            }

            var root = RootTransform;
            // Taken after the layer is undone, so this is the unlayered body's offset. Pose swings
            // it about the root to tip the whole body over.
            _bodyRest = (Vector2)_body.position - (Vector2)root.position;
            // Pose applies -_fallSide × _angle, so the fall starts tilted at 0.3 of the current
            // lean, keeping its sign, whichever side it falls to.
            _angle = -_fallSide * _lean * 0.3f;
            _angleVel = 0f;
            _drop = 0f;

            if (_leftHand != null)
            {
                // Kept in the body's own frame, so PoseHands can bring the hands back to these
                // points with the body turned over.
                _leftRest = _body.InverseTransformPoint(_leftHand.position);
                // Seeds the eased hand positions, so the first dying frame starts from where the
                // hands are.
                _leftAt = _leftHand.position;
            }
            if (_rightHand != null)
            {
                _rightRest = _body.InverseTransformPoint(_rightHand.position);
                _rightAt = _rightHand.position;
            }

            // At the default headSnap of 340 the shove below is 272°/s.
            if (_cause == Cause.Headshot)
            {
                // A shove of the head backwards, at the moment it drops.
                _headTiltVel -= direction.x * headSnap * 0.8f;
            }

            switch (_cause)
            {
                case Cause.Headshot:
                    Enter(Stage.Kneel);
                    // No stumble worth the name: a shot through the head drops you where you stood.
                    _stumble *= 0.3f;
                    break;

                case Cause.Legs:
                    Enter(Stage.Topple);
                    // Skips the knees and starts already tipping at 40°/s, cutting short the slow
                    // start from near upright.
                    _angleVel = 40f;
                    break;

                default:
                    Enter(Stage.Stumble);
                    break;
            }

            // A shot through the head goes over without a pause on the knees.
            _hold = _cause == Cause.Headshot ? 0f : Random.Range(kneelHold.x, kneelHold.y);
            // Cleared so Land fires once per death.
            _landed = false;
        }

        Transform RootTransform => _character != null ? _character.transform : transform;

        float Elapsed => Time.time - _stageStart;

        void Enter(Stage stage)
        {
            _stage = stage;
            _stageStart = Time.time;
            // Stumble leaves the legs enabled.
            if (stage == Stage.Kneel || stage == Stage.Topple)
            {
                // Both take the legs away, so neither may keep ownership of them.
                foreach (var legs in RootTransform.GetComponentsInChildren<ProceduralLegs>(true))
                {
                    legs.enabled = false;
                }
            }
        }

        void FixedUpdate()
        {
            // Carries the body on with the blow while it stumbles, and takes the speed off
            // quickly once it kneels. Only where the body is simulated here.
            if (!IsDying || _character == null || _character.rb == null || !_character.rb.simulated || Net.Authority.IsPuppet(_character))
            {
                return;
            }

            // In Stumble the push starts at full weight, falls linearly to 0.3 by stumbleTime and
            // holds at 0.3 after that. In Kneel it starts at 0.3 and reaches 0 over 0.15 s. In
            // Topple and Settle it is 0.
            float weight = _stage == Stage.Stumble ? 1f - Mathf.Clamp01(Elapsed / stumbleTime) * 0.7f
                : _stage == Stage.Kneel ? Mathf.Clamp01(1f - Elapsed / 0.15f) * 0.3f
                : 0f;
            // Overwritten every fixed step, so the body's velocity is only the stumble while
            // dying. From Topple on it stays at zero.
            _character.rb.linearVelocity = _stumble * weight;
        }

        float _stageStart;
        float _hold;

        // What was killed, and which way it was falling, decided once.
        Vector2 _stumble;
        float _fallSide;
        float _angle;
        float _angleVel;
        float _drop;

        // The body's own hang while alive, and our reach for it, in the body's own frame.
        Vector2 _bodyRest;
        Vector2 _leftRest;
        Vector2 _rightRest;
        Vector2 _leftAt;
        Vector2 _rightAt;
        bool _landed;

        void Dying(float dt)
        {
            if (_body == null)
            {
                return;
            }

            // Something else pulled it off the character between our updates.
            if (!_body.IsChildOf(RootTransform))
            {
                // Goes Limp without calling the ragdoll. Whatever took the body keeps it.
                _stage = Stage.Limp;
                return;
            }

            switch (_stage)
            {
                case Stage.Stumble:
                    // A body without its head stumbles on for longer.
                    float stumble = _cause == Cause.Decapitated ? stumbleTime * 1.6f : stumbleTime;
                    // A headless body stumbles 1.6 times longer: 0.56 s at the default 0.35.
                    if (Elapsed >= stumble)
                    {
                        Enter(Stage.Kneel);
                    }
                    break;

                case Stage.Kneel:
                    // Drops onto the knees, fast for a head shot, then holds there before tipping.
                    float low = _cause == Cause.Headshot ? 0.18f : 0.35f;
                    float u = Mathf.Clamp01(Elapsed / low);
                    // Ease-out, so the drop is fastest at first. Halfway through, u = 0.5 gives
                    // 0.75 of kneelDrop, which is 0.15 at the default 0.2.
                    _drop = kneelDrop * (1f - (1f - u) * (1f - u));
                    _angle = Mathf.Lerp(_angle, kneelLean, Core.Smooth.Factor(6f, dt));
                    // Time on the knees is low plus _hold. A head shot has no hold, so it lasts
                    // 0.18 s.
                    if (Elapsed >= low + _hold)
                    {
                        Enter(Stage.Topple);
                    }
                    break;

                case Stage.Topple:
                    // Speeds up as it goes over, the way anything tipping off its feet does.
                    float run = toppleSpeed * toppleSpeed;
                    // Tips like an inverted pendulum. Angular acceleration is toppleSpeed squared
                    // times the sine of the angle, turned into degrees. At the default 5 and a 10°
                    // kneel lean that is 25 × 0.174 ≈ 4.3 rad/s², about 250°/s². The 3° floor gets
                    // an upright body started, since sin 0 is 0.
                    _angleVel += run * Mathf.Sin(Mathf.Max(_angle, 3f) * Mathf.Deg2Rad) * Mathf.Rad2Deg * dt;
                    _angle += _angleVel * dt;

                    if (_angle >= lieAngle)
                    {
                        _angle = lieAngle;
                        // The bounce reverses what is left of the fall: 300°/s with 0.1 comes back
                        // up at 30°/s.
                        _angleVel = -_angleVel * groundBounce;
                        Land();
                        Enter(Stage.Settle);
                    }
                    break;

                case Stage.Settle:
                    // The ground bringing them down rather than holding them up.
                    _angleVel += 900f * dt;
                    // At 900°/s² a 30°/s bounce turns back in about 0.03 s. The Min keeps the body
                    // from passing the lying angle on the way down.
                    _angle = Mathf.Min(lieAngle, _angle + _angleVel * dt);
                    if (Elapsed >= settleTime)
                    {
                        GoLimp();
                        // Returns so Pose does not write a body the ragdoll now owns.
                        return;
                    }
                    break;
            }

            Pose(dt);
        }

        void Pose(float dt)
        {
            var root = RootTransform;
            // A positive _angle tips the top of the body toward _fallSide: a fall toward +x turns
            // it clockwise.
            float angle = -_fallSide * _angle;

            Vector2 rest = _bodyRest + Vector2.down * _drop;
            Vector2 at = (Vector2)root.position + (Vector2)(Quaternion.Euler(0f, 0f, angle) * (Vector3)rest);
            _body.position = new Vector3(at.x, at.y, _body.position.z);
            // Set in world space, so any parent rotation is overridden.
            _body.rotation = Quaternion.Euler(0f, 0f, angle);

            // The head lolls toward the fall for a head shot and once it is down.
            if (_neck != null)
            {
                bool caught = _cause == Cause.Headshot || _stage == Stage.Settle;
                // It carries on in the direction it was falling rather than stopping where it was pushed.
                float drift = _fallSide * _angleVel * 0.025f;
                // The drift is 10° at 400°/s. The 12° goal has the same sign as the body's tilt,
                // so the head rolls further over toward the fall.
                float goal = (caught ? -_fallSide * 12f : 0f) + drift;
                Core.Spring.Step(ref _headTilt, ref _headTiltVel, goal, headStiffness, headDamping, dt);
                _neck.localRotation = _neckRest * Quaternion.Euler(0f, 0f, _headTilt);
            }

            PoseHands(dt);
        }

        /// <summary>
        /// A hand out to break the fall, or covering the neck, or on the wound, or down at the
        /// sides once it has let go.
        /// </summary>
        void PoseHands(float dt)
        {
            Vector2 up = _body.up;
            Vector2 right = _body.right;
            Vector2 centre = _body.position;
            Vector2 head = _neck != null ? (Vector2)_neck.position : centre + up * 0.28f;

            // Here "alive" means still acting: not shot through the head, and not yet down.
            bool alive = _cause != Cause.Headshot && _stage != Stage.Settle;
            bool brace = alive && _cause != Cause.Decapitated && _stage == Stage.Topple;
            float speed = alive ? clutchSpeed : limpSpeed;

            Vector2 leftAt;
            Vector2 rightAt;
            if (brace)
            {
                // Out toward the fall, low, to catch the ground.
                Vector2 hand = new Vector2(RootTransform.position.x + _fallSide * braceReach, RootTransform.position.y);
                // Aimed in world space at root height, braceReach out on the fall side. It does
                // not follow the tipping body.
                leftAt = hand + Vector2.left * 0.06f + Vector2.up * 0.05f;
                rightAt = hand + Vector2.right * 0.06f;

                // A body trying to stop itself.
                speed = clutchSpeed * 1.4f;
            }
            else if (alive && _cause == Cause.Decapitated)
            {
                // Held close in at the neck, covering it.
                leftAt = head - right * 0.06f - up * 0.04f;
                rightAt = head + right * 0.06f - up * 0.04f;
            }
            else if (alive)
            {
                Vector2 wound = Time.time < _throatUntil ? head - up * 0.04f
                    : _woundPart != null && _woundPart.IsChildOf(_body) && _woundPart != _leftHand && _woundPart != _rightHand
                        ? (Vector2)_woundPart.TransformPoint(_woundLocal) : centre;
                leftAt = wound - right * 0.05f - up * 0.02f;
                rightAt = wound + right * 0.05f - up * 0.06f;
            }
            else
            {
                // Back down at the sides, where they hung while alive.
                leftAt = _body.TransformPoint(_leftRest + Vector2.down * 0.05f);
                rightAt = _body.TransformPoint(_rightRest + Vector2.down * 0.05f);
            }

            float t = Core.Smooth.Factor(speed, dt);

            if (_leftHand != null && _leftHand.IsChildOf(_body))
            {
                // Eased from the stored point rather than from the hand's current position, so
                // other writes to the hand do not change the path.
                _leftAt = Vector2.Lerp(_leftAt, leftAt, t);
                _leftHand.position = new Vector3(_leftAt.x, _leftAt.y, _leftHand.position.z);
            }
            if (_rightHand != null && _rightHand.IsChildOf(_body))
            {
                _rightAt = Vector2.Lerp(_rightAt, rightAt, t);
                _rightHand.position = new Vector3(_rightAt.x, _rightAt.y, _rightHand.position.z);
            }
        }

        /// <summary>
        /// The moment they are down: the impact effect, a camera shake and the sound of the fall.
        /// </summary>
        void Land()
        {
            if (_landed)
            {
                return;
            }
            _landed = true;

            Vector2 at = (Vector2)_body.position;

            ImpactEffects.BodyDown(at, _stumble, 1f, _character);
            // Camera shake because they hit the ground.
            Camera.CameraShaker.ShakeAt(Camera.CameraShaker.Kind.BodyFall, at, 8f, 1f);

            var legs = _character != null ? _character.GetComponentInChildren<ProceduralLegs>(true) : null;
            // The fall sound plays only once MoveSounds is ready.
            if (legs != null && MoveSounds.Ready)
            {
                legs.Sounds.Fall(at, _character.Footing != null ? _character.Footing.Ground : null, 1.1f);
            }
        }

        void GoLimp()
        {
            _stage = Stage.Limp;
            // Horizontal only, toward the fall side.
            Vector2 slide = new Vector2(_fallSide, 0f) * limpSlide;
            // Hands the ragdoll 30% of the leftover rotation speed, signed like the pose's
            // rotation.
            _ragdoll.Go(slide, 0.15f, -_fallSide * _angleVel * 0.3f);
        }
    }
}
