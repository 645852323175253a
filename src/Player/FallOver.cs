using static Core.Enums;
using Net.Combat;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Knocking something over is a decision, not one of the five that loses its footing on
    /// its own.
    ///
    /// This is the other half. Something with a feet-hit those five do not give it, swings
    /// at the player and connects, and this is what it does about it - not only the player.
    /// An NPC can lose its footing just as well.
    ///
    /// What it does is the same either way, and it is all shared with what <see cref="Crawl"/>
    /// already does, because that is exactly what this is: the torso carried
    /// horizontal. The light lowers to the far side and fades - all
    /// <see cref="Crawl"/>'s, looked up rather than copied. The hands reach past it
    /// <see cref="Roll"/>-fashion, and the legs are switched off the way they are for the roll,
    /// because the shoulders have come level and there is nothing for them to animate to.
    ///
    /// Added as a component so that everything that already puts a body on the ground at a
    /// moment of its own choosing finds it without being asked for it. A brute that a blast
    /// knows about is none of this script's business, and writing a check for it in there is
    /// how this grows a special case per enemy. <see cref="Blast"/>,
    /// <see cref="HitRecovery"/> and <see cref="Crate"/> already reach a knock-back that
    /// leaves its feet, and all of them go through <c>SetDown</c>. So does this one, when
    /// what was hit is off its feet for some other reason - hitting the ground is what hitting
    /// the ground is.
    /// </summary>
    [DefaultExecutionOrder(215)]
    public class FallOver : MonoBehaviour
    {
        [Header("Tripping")]
        [Tooltip("How often it trips running calmly, per hour of running. Very rare.")]
        public float tripsPerHour = 1.5f;
        [Tooltip("How many times more often at the worst of it - terrified, winded, hurt.")]
        public float stressMultiplier = 15f;
        [Tooltip("Fraction of its top speed it has to be going before it can trip.")]
        [Range(0f, 1f)] public float tripSpeed = 0.5f;

        [Tooltip("Whether the player trips on their own too. Being knocked over works either way.")]
        public bool playerTrips;

        [Header("Going Down")]
        [Tooltip("Seconds from losing its feet to hitting the ground.")]
        public float fallTime = 0.4f;
        [Tooltip("How much of its speed it keeps sliding with as it goes down.")]
        [Range(0f, 1f)] public float carry = 0.6f;
        [Tooltip("Seconds it lies there before starting to get up. Picked between these.")]
        public Vector2 lieFor = new Vector2(0.7f, 1.8f);

        [Header("Getting Up")]
        [Tooltip("Seconds from starting to push up to standing.")]
        public float riseTime = 1f;
        [Tooltip("How far the body is lowered when it is up on one knee.")]
        public float kneelDrop = 0.2f;

        [Header("Lying")]
        [Tooltip("How flat the ground looks from the camera - same as the crawl's.")]
        [Range(0.2f, 1f)] public float flatten = 0.5f;
        [Tooltip("How high the middle of the torso lies above the ground.")]
        public float lieHeight = 0.08f;
        [Tooltip("How far ahead of the feet the middle of the torso lies.")]
        public float bodyAhead = 0.1f;
        [Tooltip("How far ahead of the shoulders the hands land.")]
        public float reach = 0.22f;

        Character _character;
        NpcBrain _brain;
        Crawl _crawl;
        ProceduralHands _hands;
        Transform _body, _neck, _leftHand, _rightHand;
        DirectionFlipper[] _flippers;

        Stage _stage;
        float _stageStart;
        float _lie;
        Vector2 _dir;
        float _length;
        Vector2 _carry;
        float _standAngle;
        float _fromAngle;
        Vector2 _standBody;
        Vector3 _bodyScale;
        Vector3 _neckScale;
        Vector2 _leftAt;
        Vector2 _rightAt;
        bool _showingBack;
        bool _onBack;

        /// <summary>
        /// True through Falling, Lying and Rising alike.
        /// </summary>
        public bool IsDown => _stage != Stage.Standing;

        void Awake()
        {
            _character = GetComponentInParent<Character>();
            Transform root = _character != null ? _character.transform : transform;
            _brain = _character as NpcBrain;
            _crawl = root.GetComponentInChildren<Crawl>(true);

            Transform[] rig = root.GetComponentsInChildren<Transform>(true);
            _body = Find(rig, "Body");
            _neck = Find(rig, "HeadHolder");
            _leftHand = Find(rig, "HandL");
            _rightHand = Find(rig, "HandR");
            _flippers = root.GetComponentsInChildren<DirectionFlipper>(true);

            if (_body != null) _hands = _body.GetComponentInChildren<ProceduralHands>(true);
        }

        static Transform Find(Transform[] rig, string name)
        {
            // The first transform with that exact name wins; null when there is none, which every
            // caller checks.
            foreach (var t in rig) if (t.name == name) return t;
            return null;
        }

        Transform Root => _character != null ? _character.transform : transform;
        float Elapsed => Time.time - _stageStart;

        /// <summary>Put the body on the ground, heading toward <paramref name="direction"/>.</summary>
        /// <param name="lying">Seconds down; -1 picks one of <see cref="lieFor"/>.</param>
        /// <param name="onBack">Lay onto the camera and leave feet-up - what a killing blow does.</param>
        public bool Fall(Vector2 direction, float lying = -1f, float rising = -1f, bool onBack = false,
                         float? upright = null)
        {
            // Every refusal returns false before anything is recorded or changed.
            if (IsDown || _body == null || _character == null || !_character.enabled || !_character.IsAlive) return false;

            // Crawling is already on the ground and owns the body. Being knocked over in
            // the middle of a crawl is `Crawl.Crawled`'s case, not this script's.
            if (_crawl != null && _crawl.IsCrawling) return false;
            if (!_body.IsChildOf(Root)) return false;

            // Driven by the wire, the same answer everywhere:
            // it lays down because the host hit it. Laying
            // down again here could also reach for _ownerSide - unpushed on a brute - and writes
            // AttackerFrames, which the host's record would be overwritten by.
            if (CombatNet.Remote(_character) && !CombatNet.Replaying) return false;

            // Shown rather than decided. Laying down again - onto the attacker, feet-up - is a
            // command the body is walked into, and issuing that is what makes the player's own
            // collider push the one on the way back down.
            if (CombatNet.Presenting) return false;

            // Saying that it laid down there is the whole of it: everyone else laying it down
            // for itself, each on their own roll, is what made it bounce later.
            if (CombatNet.Tells(_character))
                CombatNet.Fell(_character, direction, lying, rising, onBack);

            // A zero direction falls back to the way it faces, and then to straight down, so the
            // normalizing below never divides by zero.
            if (direction.sqrMagnitude < 0.0001f) direction = _character.FacingVector;
            if (direction.sqrMagnitude < 0.0001f) direction = Vector2.down;

            // Squashes the vertical part by flatten, the way the ground looks from the camera.
            // _length is the torso's on-screen length when flat and stays between flatten and 1.
            // For example, straight up with flatten 0.5 gives away (0, 0.5), _length 0.5 and _dir
            // (0, 1); straight sideways gives _length 1.
            Vector2 away = new Vector2(direction.normalized.x, direction.normalized.y * flatten);
            _length = away.magnitude;
            _dir = away / _length;

            float weakness = _character.Weakness;
            // Only a positive value is taken as given, so 0 picks at random as -1 does. Weakness
            // lengthens the lie: at weakness 1, lieFor (0.7, 1.8) becomes 1.75 to 4.5 seconds.
            _lie = lying > 0f ? lying : Random.Range(lieFor.x, lieFor.y) * (1f + weakness * 1.5f);
            // At weakness 1, a riseTime of 1 becomes 2 seconds.
            _rise = rising > 0f ? rising : riseTime * (1f + weakness);
            _onBack = onBack;

            // Taken once, at the moment of the fall; FixedUpdate only scales it down from here.
            _carry = _character.rb != null ? _character.rb.linearVelocity * carry : Vector2.zero;
            _fromAngle = _body.localEulerAngles.z;

            // Asked for when it lands, from the body that is there. That is what makes the body
            // come up where it went down - the attacker's side and the victim's side are told two
            // different stories about where they stood, and this is not beholden to either one.
            _standAngle = upright ?? _fromAngle;
            // Kept relative to the root, so the body comes up over wherever the slide left the
            // root rather than at the world spot it was hit.
            _standBody = (Vector2)_body.position - (Vector2)Root.position;

            _bodyScale = _body.localScale;
            _neckScale = _neck != null ? _neck.localScale : Vector3.one;
            _leftAt = _leftHand != null ? (Vector2)_leftHand.position : Vector2.zero;
            _rightAt = _rightHand != null ? (Vector2)_rightHand.position : Vector2.zero;

            // However long it lies there and gets up is a stagger as far as everything
            // that reads one is concerned: nothing attacks it while it is there.
            _character.Stagger(fallTime + _lie + _rise, force: true);

            foreach (var legs in Root.GetComponentsInChildren<ProceduralLegs>(true))
                legs.enabled = false;

            Enter(Stage.Falling);
            return true;
        }

        /// <summary>
        /// Whether <see cref="Fall"/> would go through. SWAT asks before it knocks the police
        /// over, so that they are left whole when it cannot.
        /// </summary>
        public bool CanFall =>
            IsDown == false && _body != null && _character != null
            && _character.enabled && _character.IsAlive
            && (_crawl == null || !_crawl.IsCrawling)
            && _body.IsChildOf(Root);

        /// <summary>Get up now, as though nothing had happened. Cutscenes do this.</summary>
        public void Cancel()
        {
            // Puts the scales, flippers and legs back at once, from any stage.
            if (!IsDown) return;
            Vector2 stand = (Vector2)Root.position + _standBody;
            _body.position = new Vector3(stand.x, stand.y, _body.position.z);
            _body.rotation = Quaternion.Euler(0f, 0f, _standAngle);
            Restore();
            _stage = Stage.Standing;
        }

        void Enter(Stage stage)
        {
            _stage = stage;
            _stageStart = Time.time;
        }

        // ---- tripping ---------------------------------------------------

        void Update()
        {
            if (IsDown || _character == null || !_character.enabled || !_character.IsAlive) return;
            if (_character is Player.PlayerMovement && !playerTrips) return;
            if (Time.timeScale <= 0f || _character.IsRolling || _character.IsStaggered) return;

            // Only while it is moving. Looked at every frame rather than every physics step.
            float speed = _character.rb != null ? _character.rb.linearVelocity.magnitude : 0f;
            // The floor stops a zero maxSpeed from dividing by zero.
            float pace = speed / Mathf.Max(0.01f, _character.maxSpeed);
            if (pace < tripSpeed) return;

            float stress = Stress();
            // A per-second chance scaled to this frame. Stress is squared, so half stress gives
            // Lerp(1, 15, 0.25) = 4.5 times, not 8. At full stress and full pace that is 1.5 /
            // 3600 * 15 ≈ 0.00625 a second, about 0.0001 a frame at 60 fps.
            float perSecond = tripsPerHour / 3600f * Mathf.Lerp(1f, stressMultiplier, stress * stress) * pace;
            if (Random.value < perSecond * Time.deltaTime)
                Fall(_character.rb.linearVelocity);
        }

        /// <summary>
        /// How close to its breaking point it is, from 0 to 1.
        ///
        /// Affects <b>how often</b> it trips, not what lets it trip - calmness is a chance,
        /// not a condition.
        /// </summary>
        public float Stress()
        {
            float stress = 0f;
            // Takes the share of courage it has lost, worth up to 0.6. For example, courage 10 and
            // Courage 4 gives 0.6 * 0.6 = 0.36. The courage > 0 check keeps this from dividing by
            // zero.
            if (_brain != null && _brain.courage > 0f)
                stress += Mathf.Clamp01((_brain.courage - _brain.Courage) / _brain.courage) * 0.6f;

            if (_character.IsSprinting) stress += 0.15f;

            var stamina = _character.Stamina;
            if (stamina != null) stress += (1f - stamina.Fraction) * 0.25f + (stamina.Winded ? 0.2f : 0f);

            var impairment = _character.Impairment;
            if (impairment != null) stress += impairment.Legs * 0.5f + impairment.Head * 0.15f;

            stress += _character.Weakness * 0.5f;

            // The terms can add up to more than 1 when several are at their worst, so the result
            // is clamped.
            return Mathf.Clamp01(stress);
        }

        // ---- the fall ----------------------------------------------------

        void FixedUpdate()
        {
            if (!IsDown || _character == null || _character.rb == null || !_character.rb.simulated) return;

            // A knock-back owns the body's velocity while it runs, and the carried slide
            // would push it along it for the length of the fall.
            if (_character.IsKnockedBack) return;

            // Slides and slows down - a foot is not planted while it falls, so there is
            // nothing for the legs to push on, but it lands going a little way rather than
            // stopping dead at the spot it was hit.
            float slide = _stage == Stage.Falling ? 1f - Mathf.Clamp01(Elapsed / fallTime) : 0f;
            _character.rb.linearVelocity = _carry * slide;
        }

        void LateUpdate()
        {
            if (!IsDown) return;

            if (_character == null || !_character.IsAlive || (_crawl != null && _crawl.IsCrawling) || !_body.IsChildOf(Root))
            {
                // Killed, or something else took the body over: get out of the way rather
                // than fight it for the transform.
                _stage = Stage.Standing;
                return;
            }

            float down, drop, hands;
            switch (_stage)
            {
                case Stage.Falling:
                    float fell = Mathf.Clamp01(Elapsed / fallTime);
                    // At half the fall time it is a quarter of the way down.
                    down = fell * fell;                // gravity, not a steady drop
                    drop = 0f;
                    // The hands are fully placed at half of fallTime.
                    hands = Mathf.Clamp01(fell * 2f);  // shoulders are level before it is done
                    // Land runs once, because Enter moves the stage on in the same frame.
                    if (fell >= 1f)
                    {
                        Land();
                        Enter(Stage.Lying);
                    }
                    break;

                case Stage.Lying:
                    down = 1f;
                    drop = 0f;
                    hands = 1f;
                    if (Elapsed >= _lie)
                    {
                        Enter(Stage.Rising);
                        // Only as the actual get-up is decided - otherwise an NPC that stays
                        // down for the whole level would make the sound too.
                        if (Legs != null && MoveSounds.Ready) Legs.Sounds.GetUp(_body.position);
                    }
                    break;

                default: // Rising
                    float up = Mathf.Clamp01(Elapsed / _rise);

                    // On one knee, then the other, then upright - dropping the body first
                    // so the motion reads as pushing up off the ground rather than standing
                    // on it.
                    if (up < 0.35f)
                    {
                        float t = Mathf.SmoothStep(0f, 1f, up / 0.35f);
                        down = Mathf.Lerp(1f, 0.6f, t);
                        drop = kneelDrop * t;
                        hands = 1f;
                    }
                    else if (up < 0.65f)
                    {
                        float t = Mathf.SmoothStep(0f, 1f, (up - 0.35f) / 0.3f);
                        down = Mathf.Lerp(0.6f, 0.1f, t);
                        drop = kneelDrop;
                        hands = 1f - t;
                    }
                    else
                    {
                        float t = Mathf.SmoothStep(0f, 1f, (up - 0.65f) / 0.35f);
                        down = Mathf.Lerp(0.1f, 0f, t);
                        drop = kneelDrop * (1f - t);
                        hands = 0f;
                    }

                    if (up >= 1f)
                    {
                        Restore();
                        _stage = Stage.Standing;
                        return;
                    }
                    break;
            }

            Pose(down, drop, hands);
        }

        void Pose(float down, float drop, float hands)
        {
            Vector2 root = Root.position;
            // Turns the body so its up axis points along _dir. For example, _dir (1, 0) gives -90
            // degrees, and rotating up (0, 1) by -90 lands on (1, 0), so the head lies to the
            // right.
            float flat = Mathf.Atan2(-_dir.x, _dir.y) * Mathf.Rad2Deg;
            Vector2 lie = root + _dir * (bodyAhead * _length) + Vector2.up * lieHeight;

            Vector2 at = Vector2.Lerp(root + _standBody + Vector2.down * drop, lie, down);
            // LerpAngle takes the short way round. A fall starts from the angle it had when hit;
            // the rise ends at _standAngle, so both ends meet the standing pose.
            float angle = Mathf.LerpAngle(_stage == Stage.Falling ? _fromAngle : _standAngle, flat, down);

            // The direction alone is not the length of the torso: it is the unit it starts from,
            // so without this the body shortens as it turns flat and is its ordinary length again
            // by the time it is up - which is footage of it shrinking, not of it standing.
            float scale = Mathf.Lerp(1f, _length, down);

            _body.position = new Vector3(at.x, at.y, _body.position.z);
            _body.rotation = Quaternion.Euler(0f, 0f, angle);
            _body.localScale = new Vector3(_body.localScale.x, _bodyScale.y * scale, _bodyScale.z);

            // The head's own scale up by the same amount, so what stretches without scaling with it
            // is the legs and arms and not the head - which otherwise reads as the head being
            // pulled out as well.
            if (_neck != null)
                _neck.localScale = new Vector3(_neck.localScale.x, _neckScale.y / scale, _neckScale.z);

            // Turns its back to the camera once it is more than halfway down; laid onto its back,
            // it keeps its front showing.
            ShowBack(down > 0.5f && !_onBack);
            PoseHands(hands, down);
        }

        void PoseHands(float weight, float down)
        {
            // Reaches across to the far side - the attacker's side - so the arms spread out
            // the way they would to stop the fall, rather than hanging in front of the chest.
            Vector2 up = _body.up;
            Vector2 side = _body.right;
            Vector2 reaching = (Vector2)_body.position
                + up * (0.12f * Mathf.Lerp(1f, _length, down))
                + _dir * (reach * _length) + Vector2.down * (lieHeight * 0.5f);

            // A hand that ProceduralHands reports busy is left to it.
            Place(_leftHand, ref _leftAt, reaching - side * 0.1f, weight, _hands == null || !_hands.LeftBusy);
            Place(_rightHand, ref _rightAt, reaching + side * 0.1f, weight, _hands == null || !_hands.RightBusy);
        }

        void Place(Transform hand, ref Vector2 at, Vector2 target, float weight, bool free)
        {
            if (hand == null || !free) return;

            // Parented or not, the same two lines wrote the hand - which is what left it where the
            // fall started: throwing one while it lies sets `_leftAt`, so the hand carried the
            // throw's world position onto the body's transform and snapped back on the next frame.
            if (!hand.IsChildOf(_body)) return;

            // The target is eased toward first, then blended in by weight, so the hands drift
            // rather than snap as hands goes from 0 to 1.
            at = Vector2.Lerp(at, target, Core.Smooth.Factor(18f, Time.deltaTime));
            Vector2 pos = Vector2.Lerp(hand.position, at, weight);
            hand.position = new Vector3(pos.x, pos.y, hand.position.z);
        }

        void ShowBack(bool back)
        {
            // Overrides are set or cleared only on a change, not every frame.
            if (back == _showingBack) return;
            _showingBack = back;

            var dir = back ? Core.Enums.Dir.Up : Core.Enums.Dir.Down;
            foreach (var f in _flippers)
            {
                if (f == null) continue;
                if (back) f.SetOverride(dir);
                else f.ClearOverride();
            }
        }

        /// <summary>
        /// Looked up on first use and cached after that.
        /// </summary>
        ProceduralLegs _legs;
        ProceduralLegs Legs => _legs != null ? _legs : _legs = Root.GetComponentInChildren<ProceduralLegs>(true);

        void Land()
        {
            Vector2 at = _body.position;
            ImpactEffects.BodyDown(at, _dir, 0.6f, _character);
            if (Legs != null && MoveSounds.Ready)
                Legs.Sounds.Fall(at, _character.Footing != null ? (GroundMaterial?)_character.Footing.Ground : null, 1f);
            Camera.CameraShaker.ShakeAt(Camera.CameraShaker.Kind.BodyFall, at, 8f, 0.4f);
        }

        void Restore()
        {
            if (_body != null) _body.localScale = _bodyScale;
            if (_neck != null) _neck.localScale = _neckScale;
            ShowBack(false);

            foreach (var legs in Root.GetComponentsInChildren<ProceduralLegs>(true))
                legs.enabled = true;
        }

        /// <summary>
        /// Holds 1 until Fall sets it.
        /// </summary>
        float _rise = 1f;

        enum Stage { Standing, Falling, Lying, Rising }
    }
}
