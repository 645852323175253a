using UnityEngine;
using static Core.Enums;

namespace Player
{
    /// <summary>
    /// The two hands of a body. They take the grips of the weapon held, reach for things the
    /// inventory asks for, tend a spot, hold or touch a point, and otherwise ease back to rest
    /// beside the body. A hand that is not busy here is left to whatever else poses it
    /// (BodyLanguage, SpotUser, FallOver, ActiveRagdoll).
    ///
    /// Only the left hand runs errands (items, holds, touches); the right one keeps the weapon.
    /// </summary>
    public class ProceduralHands : MonoBehaviour
    {
        [Header("References")]
        public Transform leftHand;
        public Transform rightHand;

        [Tooltip("The weapon these hands hold. Left empty, they hold what the body wields.")]
        public ProceduralWeapon weapon;

        [Header("Idle")]
        public float restSpacing = 0.12f; // Hands hang either side of the body while free
        public float restYOffset = 0.02f;
        public float idleReturnSpeed = 3f;

        [Header("Reaching")]
        [Tooltip("How fast a hand travels to what it reaches for, world units per second.")]
        public float reachSpeed = 2.5f;

        [Tooltip("How near a hand must come to count as having taken hold.")]
        public float attachDistance = 0.04f;

        [Header("Sorting")]
        public int freeSortingOrder = 12; // A free hand on the near side of the body
        public int freeBehindOrder = -2; // A free hand on the far side

        /// <summary>Whether the hands are moved at all.</summary>
        public bool Posed { get; set; } = true;

        /// <summary>Calls that last a frame (Tend, Touch, Hold) hold this long after the last.</summary>
        const float Lasts = 0.15f;

        /// <summary>A hand closer than this to its rest is back.</summary>
        const float Back = 0.03f;

        Character _body;
        CharacterInventory _kit;
        ProceduralWeapon _reachWeapon;
        Transform _item;
        Vector2 _tendAt;
        bool _tendWinds;
        SpriteRenderer _tendOver;
        float _tendUntil = -1f;
        Vector2 _touchAt;
        float _touchUntil = -1f;
        Vector2 _holdAt;
        float _holdUntil = -1f;
        bool _leftOut;
        bool _rightOut;
        bool _rightOnWeapon;
        bool _leftOnWeapon;

        /// <summary>Both hands are at work on a spot (tending, bandaging, hauling).</summary>
        public bool Tending => Time.time < _tendUntil;

        bool Touching => Time.time < _touchUntil;

        bool Holding => Time.time < _holdUntil;

        bool Errand => _item != null || Holding || Touching;

        /// <summary>The right hand is on a weapon or at work.</summary>
        public bool RightBusy => rightHand != null && (Tending || _rightOnWeapon || _reachWeapon != null);

        /// <summary>The left hand is on a weapon, on an errand or at work.</summary>
        public bool LeftBusy => leftHand != null && (Tending || Errand || _leftOnWeapon);

        /// <summary>The left hand is done with an errand but not yet back at rest.</summary>
        public bool LeftAway => leftHand != null && !LeftBusy && _leftOut;

        /// <summary>The left hand is gone, or taken by something that is not a weapon.</summary>
        public bool LeftOff => leftHand == null || Tending || Errand;

        /// <summary>The left hand cannot take a two-handed weapon's off grip.</summary>
        public bool OffHandFull => LeftOff || OffWeapon() != null;

        /// <summary>A hand is free to hold something.</summary>
        public bool CanHold => (leftHand != null && _item == null) || (rightHand != null && !_rightOnWeapon && _reachWeapon == null);

        /// <summary>The hand sent last is where it was sent.</summary>
        public bool IsAttached
        {
            get
            {
                if (_item != null) return Near(leftHand, _item.position);
                var held = _reachWeapon != null ? _reachWeapon : MainWeapon();
                if (held == null) return false;
                return Near(held.InOffHand ? leftHand : rightHand, held.MainGripNow);
            }
        }

        void Awake()
        {
            _body = GetComponentInParent<Character>();
            _kit = CharacterInventory.Of(_body);
        }

        void OnDisable()
        {
            _reachWeapon = null;
            _item = null;
            _tendUntil = _touchUntil = _holdUntil = -1f;
            _leftOut = _rightOut = _rightOnWeapon = _leftOnWeapon = false;
        }

        /// <summary>The hands go to the weapon's grips.</summary>
        public void ReachFor(ProceduralWeapon target)
        {
            _reachWeapon = target;
        }

        public void StopReaching()
        {
            _reachWeapon = null;
        }

        /// <summary>The left hand goes to the thing.</summary>
        public void ReachForTransform(Transform target)
        {
            _item = target;
            if (target != null) _leftOut = true;
        }

        public void StopReachingForItem()
        {
            _item = null;
        }

        /// <summary>True when the hand this weapon is in has taken its grip.</summary>
        public bool Holds(ProceduralWeapon held)
        {
            if (held == null) return false;
            return Near(held.InOffHand ? leftHand : rightHand, held.MainGripNow);
        }

        /// <summary>
        /// Both hands work at a spot for this frame; winding, they circle it. Over a renderer, they
        /// are drawn in front of it.
        /// </summary>
        public void Tend(Vector2 at, bool winds, SpriteRenderer over = null)
        {
            _tendAt = at;
            _tendWinds = winds;
            _tendOver = over;
            _tendUntil = Time.time + Lasts;
            _leftOut = true;
        }

        /// <summary>The left hand touches a point for this frame; without one, the right hand if free.</summary>
        public void Touch(Vector2 at)
        {
            _touchAt = at;
            _touchUntil = Time.time + Lasts;
            if (leftHand != null) _leftOut = true;
        }

        /// <summary>A hand holds a point for this frame. Returns that hand, or null with none free.</summary>
        public Transform Hold(Vector2 at)
        {
            Transform hand = leftHand != null && _item == null ? leftHand
                : rightHand != null && !_rightOnWeapon && _reachWeapon == null ? rightHand : null;
            if (hand == null) return null;
            _holdAt = at;
            _holdUntil = Time.time + Lasts;
            if (hand == leftHand) _leftOut = true;
            return hand;
        }

        void LateUpdate()
        {
            if (!Posed || _body == null) return;
            float dt = Time.deltaTime;

            ProceduralWeapon main = _reachWeapon != null ? _reachWeapon : MainWeapon();
            ProceduralWeapon off = OffWeapon();
            bool mainOn = main != null && (main == _reachWeapon || main.WantsHands);
            bool offOn = off != null && off.WantsHands;

            Transform rightGrip = mainOn && !main.InOffHand ? main.MainGripNow : null;
            Transform leftGrip = mainOn && main.InOffHand ? main.MainGripNow
                : offOn ? off.MainGripNow
                : mainOn ? main.OffGripNow : null;
            _rightOnWeapon = rightGrip != null;
            _leftOnWeapon = leftGrip != null;

            Vector2 centre = transform.position;
            Dir facing = _body.LastDirection;
            // Side-on the hands close in; facing down the figure is seen from the front, so the sides swap.
            float away = facing == Dir.Left || facing == Dir.Right ? 0.3f : 1f;
            float sign = facing == Dir.Down ? -1f : 1f;
            Vector2 leftRest = centre + new Vector2(-sign * restSpacing * away, restYOffset);
            Vector2 rightRest = centre + new Vector2(sign * restSpacing * away, restYOffset);

            if (rightHand != null)
            {
                _rightOut |= Tending || rightGrip != null || (leftHand == null && (Holding || Touching));
                if (Tending) Move(rightHand, TendPoint(1f), reachSpeed, dt);
                else if (rightGrip != null) Grip(rightHand, rightGrip, dt);
                else if (leftHand == null && Holding) Move(rightHand, _holdAt, reachSpeed, dt);
                else if (leftHand == null && Touching) Move(rightHand, _touchAt, reachSpeed, dt);
                else _rightOut = Free(rightHand, rightRest, _rightOut, facing == Dir.Up || facing == Dir.Left, dt);
            }

            if (leftHand != null)
            {
                _leftOut |= Tending || Errand || leftGrip != null;
                if (Tending) Move(leftHand, TendPoint(-1f), reachSpeed, dt);
                else if (_item != null) Move(leftHand, _item.position, reachSpeed, dt);
                else if (Holding) Move(leftHand, _holdAt, reachSpeed, dt);
                else if (Touching) Move(leftHand, _touchAt, reachSpeed, dt);
                else if (leftGrip != null) Grip(leftHand, leftGrip, dt);
                else _leftOut = Free(leftHand, leftRest, _leftOut, facing == Dir.Up || facing == Dir.Right, dt);
            }

            if (Tending && _tendOver != null)
            {
                Over(leftHand, _tendOver);
                Over(rightHand, _tendOver);
            }
        }

        /// <summary>Where a tending hand works: either side of the spot, circling it while winding.</summary>
        Vector2 TendPoint(float side)
        {
            if (!_tendWinds) return _tendAt + new Vector2(side * 0.04f, 0f);
            float turn = Time.time * 9f + (side > 0f ? Mathf.PI : 0f);
            return _tendAt + new Vector2(Mathf.Cos(turn) * 0.05f, Mathf.Sin(turn) * 0.03f);
        }

        /// <summary>A hand travels to a grip and, once there, stays on it.</summary>
        void Grip(Transform hand, Transform grip, float dt)
        {
            if (Near(hand, grip)) Place(hand, grip.position);
            else Move(hand, grip.position, reachSpeed, dt);
        }

        /// <summary>
        /// A free hand just let go of something eases back to rest; once there it is left to whatever
        /// else poses it. Returns whether it is still on its way back.
        /// </summary>
        bool Free(Transform hand, Vector2 rest, bool out_, bool behind, float dt)
        {
            if (hand.TryGetComponent(out SpriteRenderer r)) r.sortingOrder = behind ? freeBehindOrder : freeSortingOrder;
            if (!out_) return false;
            Move(hand, rest, idleReturnSpeed, dt);
            return Vector2.Distance(hand.position, rest) >= Back;
        }

        static void Move(Transform hand, Vector2 to, float speed, float dt)
        {
            Place(hand, Vector2.MoveTowards(hand.position, to, speed * dt));
        }

        static void Place(Transform hand, Vector2 at)
        {
            // The z is kept so the draw depth is not disturbed.
            hand.position = new Vector3(at.x, at.y, hand.position.z);
        }

        static void Over(Transform hand, SpriteRenderer over)
        {
            if (hand == null || !hand.TryGetComponent(out SpriteRenderer r)) return;
            r.sortingLayerID = over.sortingLayerID;
            r.sortingOrder = over.sortingOrder + 1;
        }

        bool Near(Transform hand, Transform target) => target != null && Near(hand, target.position);

        bool Near(Transform hand, Vector2 at) => hand != null && Vector2.Distance(hand.position, at) <= attachDistance;

        /// <summary>The weapon held in the main hand (or alone in the off hand).</summary>
        ProceduralWeapon MainWeapon()
        {
            if (weapon != null) return weapon.Stowed ? null : weapon;
            if (_kit != null)
            {
                var held = _kit.CurrentWeaponHeld != null ? _kit.CurrentWeaponHeld.Weapon : null;
                return held != null && !held.Stowed ? held : null;
            }
            return ProceduralWeapon.Wielded(_body);
        }

        /// <summary>A second weapon held in the off hand, beside the main one.</summary>
        ProceduralWeapon OffWeapon()
        {
            var off = _kit != null && _kit.OffHandHeld != null ? _kit.OffHandHeld.Weapon : null;
            return off != null && !off.Stowed && off != MainWeapon() ? off : null;
        }
    }
}
