// Stand-in for Unity's Physics2D: the 2D physics settings and the queries, answered from the colliders that exist.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The queries test the enabled colliders of active objects where the world last synced them
    /// with their transforms (each physics step, or <see cref="SyncTransforms"/>): circles,
    /// capsules and boxes as shapes, polygons and edges by their points. Ray and shape casts list
    /// one hit per collider, nearest first; a cast that starts inside a collider meets it at 0.
    /// </summary>
    public static class Physics2D
    {
        /// <summary>Every layer but Ignore Raycast: what the plain overloads search by default.</summary>
        internal const int DefaultRaycastLayers = ~(1 << 2);

        public static Vector2 gravity
        {
            get { return PhysicsWorld.Gravity; }
            set { PhysicsWorld.Gravity = value; }
        }

        /// <summary>Reads the transforms into the world now, so the next queries see where things are (it is otherwise done each physics step).</summary>
        public static void SyncTransforms()
        {
            PhysicsWorld.SyncTransforms();
        }

        // ---------------------------------------------------------------- what meets what

        /// <summary>Marks two colliders as passing through each other (contacts only; the queries still find both).</summary>
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null || ReferenceEquals(collider1, collider2))
            {
                return;
            }
            if (ignore)
            {
                (collider1._ignored ??= new HashSet<Collider2D>()).Add(collider2);
                (collider2._ignored ??= new HashSet<Collider2D>()).Add(collider1);
            }
            else
            {
                collider1._ignored?.Remove(collider2);
                collider2._ignored?.Remove(collider1);
            }
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2)
        {
            return collider1 is not null && collider2 is not null && collider1._ignored != null && collider1._ignored.Contains(collider2);
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
            {
                throw new ArgumentOutOfRangeException(layer1 < 0 || layer1 > 31 ? nameof(layer1) : nameof(layer2), "Layer numbers must be between 0 and 31.");
            }
            int[] masks = PhysicsWorld.LayerMasks;
            if (ignore)
            {
                masks[layer1] &= ~(1 << layer2);
                masks[layer2] &= ~(1 << layer1);
            }
            else
            {
                masks[layer1] |= 1 << layer2;
                masks[layer2] |= 1 << layer1;
            }
        }

        /// <summary>The layers <paramref name="layer"/> collides with, as a mask.</summary>
        public static int GetLayerCollisionMask(int layer)
        {
            if (layer < 0 || layer > 31)
            {
                throw new ArgumentOutOfRangeException(nameof(layer), "Layer numbers must be between 0 and 31.");
            }
            return PhysicsWorld.LayerMasks[layer];
        }

        /// <summary>The gap between two colliders: negative when they overlap; all zero when either is out of the world.</summary>
        public static ColliderDistance2D Distance(Collider2D colliderA, Collider2D colliderB)
        {
            if (!PhysicsWorld.Holds(colliderA) || !PhysicsWorld.Holds(colliderB) || ReferenceEquals(colliderA, colliderB))
            {
                return new ColliderDistance2D();
            }
            Shape2D a = colliderA.WorldShape;
            Shape2D b = colliderB.WorldShape;
            if (a.IsEmpty || b.IsEmpty)
            {
                return new ColliderDistance2D();
            }
            float gap = Shape2D.Separation(a, b, out Vector2 pointA, out Vector2 pointB, out _);
            return new ColliderDistance2D { distance = gap, pointA = pointA, pointB = pointB };
        }

        // ---------------------------------------------------------------- overlaps

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
        {
            return PhysicsWorld.Fill(OverlapCircleList(point, radius, contactFilter), results);
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            return PhysicsWorld.Fill(OverlapCircleList(point, radius, contactFilter), results);
        }

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers)
        {
            return PhysicsWorld.Fill(OverlapCircleList(point, radius, ContactFilter2D.ForMask(layerMask)), results);
        }

        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, Collider2D[] results)
        {
            return PhysicsWorld.Fill(OverlapPointList(point, contactFilter), results);
        }

        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            return PhysicsWorld.Fill(OverlapPointList(point, contactFilter), results);
        }

        /// <summary>The colliders overlapping the box with corners <paramref name="pointA"/> and <paramref name="pointB"/>.</summary>
        public static int OverlapArea(Vector2 pointA, Vector2 pointB, ContactFilter2D contactFilter, Collider2D[] results)
        {
            return PhysicsWorld.Fill(OverlapAreaList(pointA, pointB, contactFilter), results);
        }

        public static int OverlapArea(Vector2 pointA, Vector2 pointB, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            return PhysicsWorld.Fill(OverlapAreaList(pointA, pointB, contactFilter), results);
        }

        private static List<Collider2D> OverlapCircleList(Vector2 point, float radius, in ContactFilter2D filter)
        {
            List<Collider2D> found = PhysicsWorld.ScratchColliders();
            PhysicsWorld.Overlap(Shape2D.Circle(point, Math.Max(0f, radius)), filter, null, found);
            return found;
        }

        private static List<Collider2D> OverlapPointList(Vector2 point, in ContactFilter2D filter)
        {
            List<Collider2D> found = PhysicsWorld.ScratchColliders();
            PhysicsWorld.OverlapPoint(point, filter, found);
            return found;
        }

        private static List<Collider2D> OverlapAreaList(Vector2 pointA, Vector2 pointB, in ContactFilter2D filter)
        {
            Vector2 min = Vector2.Min(pointA, pointB);
            Vector2 max = Vector2.Max(pointA, pointB);
            List<Collider2D> found = PhysicsWorld.ScratchColliders();
            Shape2D area = Shape2D.Quad(min, new Vector2(max.x, min.y), max, new Vector2(min.x, max.y));
            PhysicsWorld.Overlap(area, filter, null, found);
            return found;
        }

        // ---------------------------------------------------------------- rays and casts

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            return CastInto(Shape2D.Circle(origin, 0f), direction, distance, contactFilter, results);
        }

        /// <summary>A ray from <paramref name="start"/> to <paramref name="end"/>.</summary>
        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D contactFilter, RaycastHit2D[] results)
        {
            Vector2 way = end - start;
            return CastInto(Shape2D.Circle(start, 0f), way, way.magnitude, contactFilter, results);
        }

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            return CastInto(Shape2D.Circle(origin, Math.Max(0f, radius)), direction, distance, contactFilter, results);
        }

        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return CastInto(Shape2D.Circle(origin, Math.Max(0f, radius)), direction, distance, ContactFilter2D.ForMask(layerMask), results);
        }

        private static int CastInto(Shape2D moving, Vector2 direction, float distance, in ContactFilter2D filter, RaycastHit2D[] results)
        {
            List<RaycastHit2D> hits = PhysicsWorld.ScratchHits();
            PhysicsWorld.Cast(moving, direction, distance, filter, null, null, hits);
            return PhysicsWorld.Fill(hits, results);
        }
    }
}
