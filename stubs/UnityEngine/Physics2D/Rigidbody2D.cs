// Stand-in for Unity's Rigidbody2D: a body that carries its object's colliders and moves it on each physics step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds a 2D body's settings and motion. Nothing collides: on each physics step a dynamic body
    /// takes gravity (times its gravity scale), the forces added since the last step and its damping
    /// into its velocity, and a dynamic or kinematic body then moves its transform by its velocity,
    /// or to where MovePosition/MoveRotation asked. A dynamic body that stays nearly still for half a
    /// second falls asleep, as Unity's bodies do, until something moves it again.
    /// </summary>
    public sealed class Rigidbody2D : Component
    {
        private const float SleepSpeed = 0.01f;
        private const float SleepTurn = 2f;
        private const float TimeToSleep = 0.5f;

        private RigidbodyType2D _bodyType = RigidbodyType2D.Dynamic;
        private bool _simulated = true;
        private float _mass = 1f;
        private float _linearDamping;
        private float _angularDamping = 0.05f;
        private float _gravityScale = 1f;
        private RigidbodyConstraints2D _constraints;
        private RigidbodyInterpolation2D _interpolation;
        private CollisionDetectionMode2D _collisionDetectionMode;
        private bool _useFullKinematicContacts;

        [NonSerialized]
        private Vector2 _linearVelocity;

        [NonSerialized]
        private float _angularVelocity;

        [NonSerialized]
        private Vector2 _force;

        [NonSerialized]
        private bool _placed;

        [NonSerialized]
        private Vector2 _placedAt;

        [NonSerialized]
        private Vector3 _placedFrom;

        [NonSerialized]
        private float _torque;

        [NonSerialized]
        private bool _sleeping;

        [NonSerialized]
        private float _stillFor;

        [NonSerialized]
        private bool _hasMove;

        [NonSerialized]
        private Vector2 _moveTo;

        [NonSerialized]
        internal bool _inWorld;

        public RigidbodyType2D bodyType
        {
            get { return _bodyType; }
            set
            {
                _bodyType = value;
                if (value == RigidbodyType2D.Static)
                {
                    _linearVelocity = Vector2.zero;
                    _angularVelocity = 0f;
                }
                WakeUp();
            }
        }

        /// <summary>Off: the body and its colliders leave the physics world (queries no longer find them).</summary>
        public bool simulated
        {
            get { return _simulated; }
            set { _simulated = value; }
        }

        public float mass
        {
            get { return _mass; }
            set { _mass = Math.Max(1e-4f, value); }
        }

        public float linearDamping
        {
            get { return _linearDamping; }
            set { _linearDamping = Math.Max(0f, value); }
        }

        public float angularDamping
        {
            get { return _angularDamping; }
            set { _angularDamping = Math.Max(0f, value); }
        }

        public float gravityScale
        {
            get { return _gravityScale; }
            set { _gravityScale = value; }
        }

        public RigidbodyConstraints2D constraints
        {
            get { return _constraints; }
            set
            {
                _constraints = value;
                ApplyConstraints();
            }
        }

        public bool freezeRotation
        {
            get { return (_constraints & RigidbodyConstraints2D.FreezeRotation) != 0; }
            set { constraints = value ? _constraints | RigidbodyConstraints2D.FreezeRotation : _constraints & ~RigidbodyConstraints2D.FreezeRotation; }
        }

        /// <summary>
        /// Only stored: nothing here reads it, unlike Unity, where interpolation eases the
        /// transform between physics steps each frame.
        /// </summary>
        public RigidbodyInterpolation2D interpolation
        {
            get { return _interpolation; }
            set { _interpolation = value; }
        }

        public CollisionDetectionMode2D collisionDetectionMode
        {
            get { return _collisionDetectionMode; }
            set { _collisionDetectionMode = value; }
        }

        public bool useFullKinematicContacts
        {
            get { return _useFullKinematicContacts; }
            set { _useFullKinematicContacts = value; }
        }

        public Vector2 linearVelocity
        {
            get { return _linearVelocity; }
            set
            {
                if (_bodyType == RigidbodyType2D.Static)
                {
                    return;
                }
                _linearVelocity = value;
                ApplyConstraints();
                if (value.sqrMagnitude > 0f)
                {
                    WakeUp();
                }
            }
        }

        /// <summary>Degrees a second, anticlockwise.</summary>
        public float angularVelocity
        {
            get { return _angularVelocity; }
            set
            {
                if (_bodyType == RigidbodyType2D.Static)
                {
                    return;
                }
                _angularVelocity = value;
                ApplyConstraints();
                if (value != 0f)
                {
                    WakeUp();
                }
            }
        }

        /// <summary>
        /// The body's place in the plane. Setting it places the body; as in Unity, its transform
        /// follows at the next physics step, unless the transform itself was moved since.
        /// </summary>
        public Vector2 position
        {
            get
            {
                if (_placed)
                {
                    return _placedAt;
                }
                Transform t = transform;
                return t is null ? Vector2.zero : (Vector2)t.position;
            }
            set
            {
                Transform t = transform;
                if (t is null)
                {
                    return;
                }
                _placed = true;
                _placedAt = value;
                _placedFrom = t.position;
            }
        }

        /// <summary>The body's turn about z, in degrees.</summary>
        public float rotation
        {
            get
            {
                Transform t = transform;
                // Read back from the transform's Euler angle, so it always comes out between 0 and
                // 360. Unity's body rotation is not wrapped and can pass 360 or go below 0.
                return t is null ? 0f : t.eulerAngles.z;
            }
            set
            {
                Transform t = transform;
                if (t is null)
                {
                    return;
                }
                // The transform turns at once here. Unity instead sets the body's rotation and
                // lets the transform follow at the next physics step, as position does.
                t.rotation = Quaternion.Euler(0f, 0f, value);
                CollidersMoved();
            }
        }

        /// <summary>Moves the body to <paramref name="position"/> on the next physics step.</summary>
        public void MovePosition(Vector2 position)
        {
            _hasMove = true;
            _moveTo = position;
            WakeUp();
        }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (_bodyType != RigidbodyType2D.Dynamic)
            {
                return;
            }
            if (mode == ForceMode2D.Impulse)
            {
                _linearVelocity += force / _mass;
                ApplyConstraints();
            }
            else
            {
                _force += force;
            }
            WakeUp();
        }

        /// <summary>A force applied at a world point: it pushes the body and turns it about its position.</summary>
        public void AddForceAtPosition(Vector2 force, Vector2 position, ForceMode2D mode = ForceMode2D.Force)
        {
            if (_bodyType != RigidbodyType2D.Dynamic)
            {
                return;
            }
            // The lever arm runs from the body's position, not from its centre of mass as in
            // Unity, so colliders offset from the transform give a different turn than Unity
            // would.
            Vector2 arm = position - this.position;
            float torque = arm.x * force.y - arm.y * force.x;
            AddForce(force, mode);
            if (mode == ForceMode2D.Impulse)
            {
                _angularVelocity += torque / Inertia() * Mathf.Rad2Deg;
                ApplyConstraints();
            }
            else
            {
                _torque += torque;
            }
        }

        public bool IsSleeping()
        {
            return _sleeping;
        }

        public void Sleep()
        {
            _sleeping = true;
            _linearVelocity = Vector2.zero;
            _angularVelocity = 0f;
            _force = Vector2.zero;
            _torque = 0f;
        }

        /// <summary>
        /// Internal here, while Unity's Rigidbody2D.WakeUp is public, so outside code can only wake
        /// a body through the setters and Add/Move calls that call this.
        /// </summary>
        internal void WakeUp()
        {
            _sleeping = false;
            _stillFor = 0f;
        }

        /// <summary>The colliders the body carries (enabled and active, with no nearer body above them).</summary>
        public int GetAttachedColliders(List<Collider2D> results)
        {
            results.Clear();
            Transform t = transform;
            if (t is not null)
            {
                Collect(t, results);
            }
            return results.Count;
        }

        /// <summary>Sweeps the body's solid colliders (not its triggers) along <paramref name="direction"/>; one hit per collider met, nearest first.</summary>
        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            var own = new List<Collider2D>();
            GetAttachedColliders(own);
            var merged = new List<RaycastHit2D>();
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D collider in own)
            {
                if (collider.isTrigger)
                {
                    continue;
                }
                hits.Clear();
                PhysicsWorld.Cast(collider.WorldShape, direction, distance, contactFilter, collider, this, hits);
                foreach (RaycastHit2D hit in hits)
                {
                    int same = merged.FindIndex(h => ReferenceEquals(h.collider, hit.collider));
                    if (same >= 0)
                    {
                        if (merged[same].distance <= hit.distance)
                        {
                            continue;
                        }
                        merged.RemoveAt(same);
                    }
                    PhysicsWorld.InsertByDistance(merged, hit);
                }
            }
            return PhysicsWorld.Fill(merged, results);
        }

        // ---------------------------------------------------------------- the engine's side

        internal override void EngineAwake()
        {
            PhysicsWorld.Add(this);
        }

        internal override void EngineDestroy()
        {
            PhysicsWorld.Remove(this);
        }

        /// <summary>The nearest live Rigidbody2D on <paramref name="t"/> or above it.</summary>
        internal static Rigidbody2D Above(Transform t)
        {
            for (; t is not null; t = t._parent)
            {
                foreach (Component component in t._gameObject._components)
                {
                    if (component is Rigidbody2D body && !body._destroyed)
                    {
                        return body;
                    }
                }
            }
            return null;
        }

        /// <summary>One physics step of <paramref name="dt"/> seconds.</summary>
        internal void Step(float dt)
        {
            if (_placed)
            {
                _placed = false;
                Transform placed = transform;
                if (placed.position == _placedFrom)
                {
                    placed.position = new Vector3(_placedAt.x, _placedAt.y, _placedFrom.z);
                    CollidersMoved();
                }
            }
            GameObject go = gameObject;
            if (!_simulated || _bodyType == RigidbodyType2D.Static || go is null || !go.activeInHierarchy)
            {
                _force = Vector2.zero;
                _torque = 0f;
                return;
            }
            if (_sleeping && !_hasMove)
            {
                return;
            }
            if (_bodyType == RigidbodyType2D.Dynamic)
            {
                _linearVelocity += (Physics2D.gravity * _gravityScale + _force / _mass) * dt;
                _angularVelocity += _torque / Inertia() * Mathf.Rad2Deg * dt;
                _linearVelocity *= 1f / (1f + dt * _linearDamping);
                _angularVelocity *= 1f / (1f + dt * _angularDamping);
                ApplyConstraints();
            }
            _force = Vector2.zero;
            _torque = 0f;

            Transform t = transform;
            Vector3 at = t.position;
            Vector2 to = _hasMove ? _moveTo : (Vector2)at + _linearVelocity * dt;
            _hasMove = false;
            if (to.x != at.x || to.y != at.y)
            {
                t.position = new Vector3(to.x, to.y, at.z);
            }
            if (_angularVelocity != 0f)
            {
                t.rotation = Quaternion.Euler(0f, 0f, t.eulerAngles.z + _angularVelocity * dt);
            }

            if (_bodyType == RigidbodyType2D.Dynamic && _linearVelocity.magnitude < SleepSpeed && Math.Abs(_angularVelocity) < SleepTurn)
            {
                _stillFor += dt;
                if (_stillFor >= TimeToSleep)
                {
                    Sleep();
                }
            }
            else
            {
                _stillFor = 0f;
            }
        }

        private void ApplyConstraints()
        {
            if ((_constraints & RigidbodyConstraints2D.FreezePositionX) != 0)
            {
                _linearVelocity.x = 0f;
            }
            if ((_constraints & RigidbodyConstraints2D.FreezePositionY) != 0)
            {
                _linearVelocity.y = 0f;
            }
            if ((_constraints & RigidbodyConstraints2D.FreezeRotation) != 0)
            {
                _angularVelocity = 0f;
            }
        }

        /// <summary>A plain moment of inertia: a box of the body's mass as big as its colliders' bounds.</summary>
        private float Inertia()
        {
            var own = new List<Collider2D>();
            GetAttachedColliders(own);
            float inertia = 0f;
            foreach (Collider2D collider in own)
            {
                Vector3 size = collider.bounds.size;
                // Each collider counts the body's full mass as a box about its own centre, while
                // Unity shares the mass among the colliders' real shapes about the centre of mass.
                // One 2 by 1 collider with mass 1 gives 1 × (4 + 1) / 12 ≈ 0.42, but two such
                // colliders give about 0.83 here.
                inertia += _mass * (size.x * size.x + size.y * size.y) / 12f;
            }
            return Math.Max(inertia, 1e-4f);
        }

        private void Collect(Transform t, List<Collider2D> into)
        {
            foreach (Component component in t._gameObject._components)
            {
                if (component is Collider2D collider && PhysicsWorld.Holds(collider))
                {
                    into.Add(collider);
                }
            }
            foreach (Transform child in t._children)
            {
                if (!HasOwnBody(child))
                {
                    Collect(child, into);
                }
            }
        }

        /// <summary>The body was moved: its colliders take their new place at once, as Unity moves a body's shapes with it.</summary>
        private void CollidersMoved()
        {
            Transform t = transform;
            if (t is not null)
            {
                MarkMoved(t);
            }
        }

        private static void MarkMoved(Transform t)
        {
            foreach (Component component in t._gameObject._components)
            {
                if (component is Collider2D collider)
                {
                    collider.ShapeChanged();
                }
            }
            foreach (Transform child in t._children)
            {
                if (!HasOwnBody(child))
                {
                    MarkMoved(child);
                }
            }
        }

        private static bool HasOwnBody(Transform t)
        {
            foreach (Component component in t._gameObject._components)
            {
                if (component is Rigidbody2D body && !body._destroyed)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
