// Stand-in for Unity's Collider2D: the base of the 2D colliders, a shape the queries find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A 2D shape on a game object. While it is enabled and active the physics world holds it and
    /// the queries answer from it. As in Unity, the world reads the transforms when it syncs (each
    /// physics step and Physics2D.SyncTransforms); a change to the collider itself, to its body's
    /// position, or enabling it, takes effect at once.
    /// </summary>
    public class Collider2D : Behaviour
    {
        private Vector2 _offset;
        private bool _isTrigger;
        private LayerMask _excludeLayers;

        [NonSerialized]
        private Shape2D _shape;

        [NonSerialized]
        private Transform _builtFrom;

        [NonSerialized]
        private int _builtVersion;

        [NonSerialized]
        private int _bodiesVersion;

        [NonSerialized]
        private Rigidbody2D _body;

        [NonSerialized]
        internal int _worldIndex = -1;

        /// <summary>The world's bookkeeping: the grid cells the shape's box covers, a pending change, the last search that saw it.</summary>
        [NonSerialized]
        internal int _cellMinX, _cellMinY, _cellMaxX, _cellMaxY;

        [NonSerialized]
        internal bool _placed;

        [NonSerialized]
        internal bool _large;

        [NonSerialized]
        internal bool _dirty;

        [NonSerialized]
        internal int _searchStamp;

        [NonSerialized]
        internal HashSet<Collider2D> _ignored;

        public Vector2 offset
        {
            get { return _offset; }
            set
            {
                _offset = value;
                ShapeChanged();
            }
        }

        public bool isTrigger
        {
            get { return _isTrigger; }
            set { _isTrigger = value; }
        }

        /// <summary>Layers this collider makes no contacts with; kept for the game, as contacts are not simulated.</summary>
        public LayerMask excludeLayers
        {
            get { return _excludeLayers; }
            set { _excludeLayers = value; }
        }

        /// <summary>The Rigidbody2D on this object or the nearest parent that has one.</summary>
        public Rigidbody2D attachedRigidbody
        {
            get { return Rigidbody2D.Above(transform); }
        }

        /// <summary>The world-space box around the shape (zero depth, at the transform's z).</summary>
        public Bounds bounds
        {
            get
            {
                Shape2D shape = WorldShape;
                if (shape == null || shape.IsEmpty)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Vector2 size = shape.Max - shape.Min;
                Vector2 centre = (shape.Min + shape.Max) * 0.5f;
                return new Bounds(new Vector3(centre.x, centre.y, transform.position.z), new Vector3(size.x, size.y, 0f));
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            Shape2D shape = WorldShape;
            return shape != null && shape.Contains(point);
        }

        /// <summary>The point of the collider nearest <paramref name="position"/>; the position itself when inside.</summary>
        public Vector2 ClosestPoint(Vector2 position)
        {
            Shape2D shape = WorldShape;
            return shape == null || shape.IsEmpty ? position : shape.ClosestPoint(position);
        }

        public ColliderDistance2D Distance(Collider2D collider)
        {
            return Physics2D.Distance(this, collider);
        }

        /// <summary>The colliders the filter takes that overlap this one (never itself).</summary>
        public int Overlap(ContactFilter2D contactFilter, Collider2D[] results)
        {
            return PhysicsWorld.Fill(OverlapList(contactFilter), results);
        }

        public int Overlap(ContactFilter2D contactFilter, List<Collider2D> results)
        {
            return PhysicsWorld.Fill(OverlapList(contactFilter), results);
        }

        /// <summary>
        /// Sweeps this collider's shape along <paramref name="direction"/> and lists what it meets,
        /// nearest first. Colliders on the same Rigidbody2D are passed over when asked (the default).
        /// </summary>
        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity, bool ignoreSiblingColliders = true)
        {
            List<RaycastHit2D> hits = PhysicsWorld.ScratchHits();
            if (PhysicsWorld.Holds(this))
            {
                Rigidbody2D body = ignoreSiblingColliders ? attachedRigidbody : null;
                PhysicsWorld.Cast(WorldShape, direction, distance, contactFilter, this, body, hits);
            }
            return PhysicsWorld.Fill(hits, results);
        }

        /// <summary>The collider's shapes, in world space (the group's matrix is the identity).</summary>
        public int GetShapes(PhysicsShapeGroup2D physicsShapeGroup)
        {
            physicsShapeGroup.Clear();
            Shape2D shape = WorldShape;
            if (shape == null || shape.IsEmpty)
            {
                return 0;
            }
            foreach (Vector2[] outline in shape.Outlines)
            {
                if (outline.Length > 0)
                {
                    physicsShapeGroup.Add(shape.Kind, shape.Radius, outline);
                }
            }
            return physicsShapeGroup.shapeCount;
        }

        // ---------------------------------------------------------------- the engine's side

        internal override void EngineEnable()
        {
            PhysicsWorld.Add(this);
        }

        internal override void EngineDisable()
        {
            PhysicsWorld.Remove(this);
        }

        internal override void EngineDestroy()
        {
            PhysicsWorld.Remove(this);
            if (_ignored != null)
            {
                foreach (Collider2D other in _ignored)
                {
                    other._ignored?.Remove(this);
                }
                _ignored = null;
            }
        }

        /// <summary>
        /// The shape in world space: as the world last synced it while the world holds the
        /// collider, else as its transform is now; null for a collider with no transform.
        /// </summary>
        internal Shape2D WorldShape
        {
            get
            {
                if (_dirty)
                {
                    PhysicsWorld.Flush();
                }
                if (_shape == null || (_worldIndex < 0 && TransformMoved))
                {
                    Rebuild();
                }
                return _shape;
            }
        }

        /// <summary>The shape as last worked out, with no syncing.</summary>
        internal Shape2D BuiltShape
        {
            get { return _shape; }
        }

        /// <summary>The body the collider is attached to; its simulated switch takes the collider out of the world.</summary>
        internal Rigidbody2D SyncedBody
        {
            get
            {
                if (_shape == null)
                {
                    Rebuild();
                }
                else if (_bodiesVersion != PhysicsWorld.BodiesVersion)
                {
                    FindBody();
                }
                return _body;
            }
        }

        /// <summary>Whether the transform (or a parent) has changed since the shape was worked out.</summary>
        internal bool TransformMoved
        {
            get
            {
                Transform t = transform;
                return t is not null && (!ReferenceEquals(_builtFrom, t) || _builtVersion != t._version);
            }
        }

        /// <summary>Works the shape out from the transform as it is now.</summary>
        internal void Rebuild()
        {
            Transform t = transform;
            if (t is null)
            {
                return;
            }
            Vector3 origin = t.TransformPoint(Vector3.zero);
            Vector2 ex = (Vector2)(t.TransformPoint(Vector3.right) - origin);
            Vector2 ey = (Vector2)(t.TransformPoint(Vector3.up) - origin);
            _shape = Build(new Space2D(origin, ex, ey)) ?? Shape2D.Chain(Array.Empty<Vector2>(), 0f);
            _builtFrom = t;
            _builtVersion = t._version;
            FindBody();
        }

        internal void FindBody()
        {
            _body = Rigidbody2D.Above(transform);
            _bodiesVersion = PhysicsWorld.BodiesVersion;
        }

        /// <summary>Makes the shape be worked out afresh before its next use.</summary>
        internal void ShapeChanged()
        {
            _shape = null;
            PhysicsWorld.MarkDirty(this);
        }

        /// <summary>The collider's shape, from its local values placed by <paramref name="space"/>.</summary>
        internal virtual Shape2D Build(Space2D space)
        {
            return null;
        }

        private List<Collider2D> OverlapList(ContactFilter2D contactFilter)
        {
            List<Collider2D> found = PhysicsWorld.ScratchColliders();
            Shape2D shape = WorldShape;
            if (shape != null && PhysicsWorld.Holds(this))
            {
                PhysicsWorld.Overlap(shape, contactFilter, this, found);
            }
            return found;
        }
    }

    /// <summary>A transform's placing of local 2D points in the world: origin plus the scaled, turned x and y axes.</summary>
    internal readonly struct Space2D
    {
        internal readonly Vector2 Origin;
        internal readonly Vector2 X;
        internal readonly Vector2 Y;

        internal Space2D(Vector2 origin, Vector2 x, Vector2 y)
        {
            Origin = origin;
            X = x;
            Y = y;
        }

        internal Vector2 Point(Vector2 local)
        {
            return Origin + X * local.x + Y * local.y;
        }

        internal Vector2[] Points(IList<Vector2> local)
        {
            var world = new Vector2[local.Count];
            for (int i = 0; i < world.Length; i++)
            {
                world[i] = Point(local[i]);
            }
            return world;
        }

        /// <summary>How much a length grows: the larger of the two axes' scales, as Unity scales a circle.</summary>
        internal float Scale
        {
            get { return Math.Max(X.magnitude, Y.magnitude); }
        }
    }
}
