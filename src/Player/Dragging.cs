using UnityEngine;
using System.Collections.Generic;
using Core;


namespace Player
{
    /// <summary>
    /// Taking hold of a body - living, or a dead man's torso - and walking off with it:
    /// the hauler walks slower, faces the body and holds it with his hands, and the
    /// body is pulled along to trail behind him.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public class Dragging : MonoBehaviour
    {
        /// <summary>
        /// What is dragged right now, by anyone, so one body is not taken by two.
        /// </summary>
        static readonly HashSet<Object> Dragged = new HashSet<Object>();
        /// <summary>
        /// Shared by every hauler. A body held by anyone, this one included, cannot be grabbed
        /// again until it is released.
        /// </summary>
        public static bool IsDragged(Object who) => who != null && Dragged.Contains(who);

        [Tooltip("How fast it walks while hauling, as a share of its speed.")]
        [Range(0.1f, 1f)] public float pace = 0.4f;

        [Tooltip("How far in front of it the body trails.")]
        public float hold = 0.5f;

        [Tooltip("Fastest the body is pulled along.")]
        public float pull = 3f;

        Character _self;
        Rigidbody2D _body;
        Object _held;
        float _lift;
        ProceduralHands _hands;
        bool _faced;

        public bool Active => _body != null;
        public Object Holding => _held;

        /// <summary>
        /// 1 when not hauling, so callers can multiply by it either way.
        /// </summary>
        public float Pace => Active ? pace : 1f;

        /// <summary>
        /// Where the hauler's hands hold the body.
        /// </summary>
        public Vector2 Grip => _body == null ? (Vector2)transform.position : _body.position + Vector2.up * _lift;

        void Awake() => _self = GetComponent<Character>();

        void Start() => _hands = GetComponentInChildren<ProceduralHands>(true);

        void OnDisable() => Release();

        // ---------------------------------------------------------------------
        // TAKING HOLD

        public bool Grab(Character living)
        {
            if (living == null || living.rb == null || IsDragged(living)) return false;

            // The lift raises the grip above the body's centre: 0.35 for the living, 0.05 for a
            // torso.
            return Take(living.rb, living, 0.35f);
        }

        /// <summary>
        /// A dead man, held by his torso, so every limb comes along with it.
        /// </summary>
        public bool Grab(Transform torso)
        {
            if (torso == null || IsDragged(torso)
                || !torso.TryGetComponent(out Rigidbody2D body)) return false;

            return Take(body, torso, 0.05f);
        }

        bool Take(Rigidbody2D body, Object held, float lift)
        {
            // Lets go of any body already held first, so neither the set nor the facing override
            // keeps the old one.
            Release();

            _body = body;
            _held = held;
            _lift = lift;
            Dragged.Add(held);
            return true;
        }

        public void Release()
        {
            if (_faced && _self != null)
            {
                _faced = false;
                _self.ClearFacingOverride();
            }

            if (!ReferenceEquals(_held, null)) Dragged.Remove(_held);

            _body = null;
            _held = null;
        }

        void Update()
        {
            if (_body == null)
            {
                // The rigidbody can be destroyed while held, and this still takes the entry out of
                // the set.
                if (!ReferenceEquals(_held, null)) Release();
                return;
            }

            // Any of these ends the haul at once.
            if (_self == null || !_self.IsAlive || _self.IsStaggered || _self.IsRolling)
            {
                Release();
                return;
            }

            if (_hands != null) _hands.Tend(Grip, false);

            var across = Grip - (Vector2)_self.transform.position;
            // Closer than 0.02 there is no direction to face.
            if (across.sqrMagnitude > 0.0004f)
            {
                _self.SetFacingOverride(across);
                _faced = true;
            }
        }

        // ---------------------------------------------------------------------
        // THE PULL

        void FixedUpdate()
        {
            if (_body == null || _self == null) return;

            var from = (Vector2)_self.transform.position;

            // Directly underneath, there is no side to trail on: put it opposite the facing.
            var offset = _body.position - from;
            var behind = offset.sqrMagnitude > 1e-4f ? offset.normalized : -_self.FacingVector;

            var target = from + behind * hold;

            // The speed that would close the gap in one physics step. The floor keeps the divide
            // finite.
            var pull = (target - _body.position) / Mathf.Max(Time.fixedDeltaTime, 0.001f);

            // Velocity, not position: the held body keeps falling and being struck while
            // it trails, which teleporting it would not.
            _body.linearVelocity = Vector2.ClampMagnitude(pull * 0.25f, this.pull);

            // Leaves a smear of blood where it is dragged.
            if (_held is Character corpse) Blood.Smear(corpse, new Vector2(_body.position.x, corpse.GroundY), 3f, 0.08f);
            else Blood.Smear(_body, _body.position, 8f, 0.12f);

            // Far enough and there is no trailing any more - it is a body being left.
            if (Vector2.Distance(_body.position, from) > hold + 1.2f) Release();
        }
    }
}
