using Core;
using Modes;
using Net;
using UnityEngine;
using World;

namespace Player
{
    /// <summary>
    /// A body that folds into a wheel when it moves fast, and goes back on its
    /// feet when it slows down.
    ///
    /// Velocity, not a button: the body rolls when it is going fast and walks
    /// when it slows down. An NPC also unfolds once somebody it can fight is
    /// near. The wish has to hold for a moment before it changes, so it does
    /// not flicker at the threshold.
    /// </summary>
    public sealed class WheelForm : MonoBehaviour
    {
        [Tooltip("The wheel edge on, coming or going: frames of one segment passing.")]
        public Sprite[] edge = System.Array.Empty<Sprite>();
        [Tooltip("The wheel from its side: turned as it rolls.")]
        public Sprite side;
        [Tooltip("How many times faster it goes rolled.")] public float speed = 1.7f;
        [Tooltip("How fast it walks unfolded, against a person's pace: a destroyer droid on its feet is slow.")]
        public float walk = 1f;
        [Tooltip("An NPC unfolds once somebody it can fight is this near, world units.")]
        public float unfold = 11f;
        [Tooltip("The wheel's radius, world units.")] public float radius = 0.36f;

        Character _body;
        bool _npc;
        SpriteRenderer _wheel;

        public bool IsRolled { get; private set; }

        [Tooltip("Seconds it takes to make up its mind to roll up, and to unfold.")]
        public float rollAfter = 0.35f;
        [Tooltip("Seconds it takes to make up its mind to roll up, and to unfold.")]
        public float unfoldAfter = 0.2f;

        /// <summary>Is this body rolled? False with the component off.</summary>
        public static bool Rolled(Character body)
        {
            // A disabled component reads as not rolled.
            return body != null && body != null && body.TryGetComponent(out WheelForm form)
                   && form.enabled && form.IsRolled;
        }

        void Awake()
        {
            _body = GetComponent<Character>();
            // Decided once here. An NpcBrain added later does not make this body an NPC.
            _npc = GetComponent<NpcBrain>() != null;
        }

        void OnDisable()
        {
            // Unroll paces by 1 here because the component is already off. The second Pace covers
            // a body that was not rolled.
            Unroll();
            Pace(1f);
        }

        /// <summary>
        /// Walking and rolling are different PACES: the body's plain speed and
        /// force times a factor.
        /// </summary>
        void Pace(float times)
        {
            // Until the plain pace is read, nothing is scaled. Scaling always starts from the
            // plain values, so factors never compound.
            if (_body == null || _plainSpeed <= 0f) return;
            _body.maxSpeed = _plainSpeed * times;
            _body.moveForce = _plainForce * times;
        }

        float _plainSpeed;
        float _plainForce;
        float _since;
        float _turned;
        float _gone;
        bool _want;

        /// <summary>The body's renderers hide while it rolls: this is a wheel.</summary>
        readonly System.Collections.Generic.List<SpriteRenderer> _hidden
            = new System.Collections.Generic.List<SpriteRenderer>();

        /// <summary>
        /// How far the nearest character it can fight is. An NPC unfolds when
        /// somebody is near, and stays rolled the rest of the time. A sweep for
        /// it a few times a second, and that still reads every frame.
        /// </summary>
        float _foeAt = float.NegativeInfinity;
        float _foe = float.MaxValue;

        float NearestFoe()
        {
            // _foeAt starts at negative infinity, so the first call always sweeps.
            if (Time.time - _foeAt < 0.3f) return _foe;
            _foeAt = Time.time;
            _foe = float.MaxValue;

            Vector2 at = transform.position;
            foreach (Character other in Character.All)
            {
                if (other == null || other == _body || !other.IsAlive) continue;
                if (!GameModes.Current.CanHarm(_body, other)) continue;

                // Squared distances are compared and the root taken once. With no foe the result
                // stays MaxValue, which never triggers unfolding.
                float d = ((Vector2)other.transform.position - at).sqrMagnitude;
                if (d < _foe) _foe = d;
            }
            _foe = _foe < float.MaxValue ? Mathf.Sqrt(_foe) : float.MaxValue;
            return _foe;
        }

        void Update()
        {
            // The character drives its own motor; this only reads what it did.
            if (_body == null) return;

            // The plain pace is read off the body where it is simulated.
            if (_plainSpeed <= 0f && Authority.Simulates(_body))
            {
                // Read once, only where this body is simulated. Elsewhere Pace stays a no-op and
                // only the look changes.
                _plainSpeed = _body.maxSpeed;
                _plainForce = _body.moveForce;
                Pace(walk);
            }

            // Speed is read off the body's rigidbody.
            Vector2 velocity = _body.rb != null ? _body.rb.linearVelocity : Vector2.zero;
            float speedNow = velocity.magnitude;

            // A lower speed keeps it rolled than it takes to roll up. Who
            // counts as a foe hangs off CanHarm, the same question the fight
            // asks.
            bool want;
            // Hysteresis: an NPC rolls above 0.8 and stays rolled down to 0.4. A player rolls
            // above 4.2 and down to 2.5. A dead body always unfolds.
            if (!_body.IsAlive)
                want = false;
            else if (_npc)
                want = speedNow > (IsRolled ? 0.4f : 0.8f)
                       && NearestFoe() > unfold;
            else
                want = speedNow > (IsRolled ? 2.5f : 4.2f);

            // The timer restarts whenever the wish flips. For example, a player must stay above
            // 4.2 for 0.35 s to roll.
            if (want != _want) { _want = want; _since = Time.time; }
            // Change only once the wish has held long enough.
            if (want != IsRolled && Time.time - _since >= (want ? rollAfter : unfoldAfter))
                if (want) Roll(); else Unroll();

            if (IsRolled) Turn(velocity, speedNow);
        }

        void Roll()
        {
            if (IsRolled) return;
            IsRolled = true;
            // Rolled pace is speed times the plain pace, not times walk.
            Pace(speed);
            // The wheel is art only.
            if (Headless.Active || side == null) return;

            // Headless, or without a side sprite, the body rolls in pace only and nothing is
            // hidden.
            if (_wheel == null)
            {
                GameObject wheelObject = new GameObject("Wheel");
                wheelObject.transform.SetParent(transform, false);
                // Lifting the centre by one radius puts the rim at the feet.
                wheelObject.transform.localPosition = new Vector3(0f, radius, 0f);
                _wheel = wheelObject.AddComponent<SpriteRenderer>();
                // The body's own sorting, material and colour.
                Transform body = BodyKit.Find(transform, "Body");
                if (body != null && body.TryGetComponent(out SpriteRenderer styling))
                {
                    _wheel.sortingLayerID = styling.sortingLayerID;
                    _wheel.sortingOrder = styling.sortingOrder;
                    _wheel.sharedMaterial = styling.sharedMaterial;
                    _wheel.color = styling.color;
                }
            }

            // Hide all the body's renderers that are showing.
            _hidden.Clear();
            // Only enabled renderers are switched off and recorded, so Unroll re-enables just
            // those.
            foreach (SpriteRenderer part in GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (part == _wheel || !part.enabled) continue;
                // The energy shield is not part of the body: it stays.
                if (part.gameObject.name == "Energy shield") continue;
                part.enabled = false;
                _hidden.Add(part);
            }

            _wheel.sprite = side;
            _wheel.enabled = true;
        }

        void Unroll()
        {
            if (!IsRolled) return;
            IsRolled = false;
            // Back to the walking pace, or to the plain pace once the
            // component is off.
            Pace(base.enabled ? walk : 1f);
            foreach (SpriteRenderer renderer in _hidden)
                if (renderer != null) renderer.enabled = true;
            _hidden.Clear();
            if (_wheel != null) _wheel.enabled = false;
        }

        void Turn(Vector2 going, float pace)
        {
            // Below 0.01 the wheel holds its last pose.
            if (_wheel == null || pace < 0.01f) return;
            float turn = pace * Time.deltaTime;

            // Going sideways it is seen from the side: turned like a rolling
            // wheel. Going up or down it is seen EDGE ON, and the edge frames
            // play instead of a rotation.
            if (Mathf.Abs(going.x) >= Mathf.Abs(going.y) || edge.Length == 0)
            {
                // Clockwise when it goes right, by the distance rolled over
                // its radius.
                _turned -= Mathf.Sign(going.x) * turn / Mathf.Max(0.05f, radius) * Mathf.Rad2Deg;
                // Rolling 1 unit with radius 0.36 turns it 1/0.36 rad, about 159°. The radius is
                // floored at 0.05.
                _wheel.sprite = side;
                _wheel.flipX = going.x < 0f;
                _wheel.transform.localRotation = Quaternion.Euler(0f, 0f, _turned);
            }
            else
            {
                // Going down (y<0) steps the edge frames forward, going up
                // backward: twelve frames a turn.
                _gone += turn / (Mathf.PI * 2f * Mathf.Max(0.05f, radius)) * 12f * (going.y < 0f ? 1f : -1f);
                // With radius 0.36 a turn is about 2.26 units, so a frame passes every 0.19 units.
                // Twelve steps a turn holds whatever the frame count.
                int count = edge.Length;
                // Repeat keeps the index in range when going up makes _gone negative.
                int frame = (int)Mathf.Repeat(Mathf.Floor(_gone), count);
                _wheel.sprite = edge[frame];
                _wheel.flipX = false;
                _wheel.transform.localRotation = Quaternion.identity;
            }
        }
    }
}
