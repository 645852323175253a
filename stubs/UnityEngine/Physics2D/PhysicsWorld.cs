// Stand-in for the 2D physics world: the colliders and bodies that exist, the settings, the step, and the searches the queries share.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds every enabled, active collider and every awake body. Each physics step moves the
    /// bodies, syncs the colliders with their transforms, then sends the trigger messages. The
    /// colliders are kept in a grid of square cells by the box around their shape, so a search
    /// looks only at the colliders near it (very large ones are always looked at).
    /// </summary>
    internal static class PhysicsWorld
    {
        private const float CellSize = 4f;
        private const int MostCellsPerCollider = 64;
        private const int MostCellsPerSearch = 1024;

        private static readonly List<Collider2D> _colliders = new List<Collider2D>();
        private static readonly List<Rigidbody2D> _bodies = new List<Rigidbody2D>();
        private static readonly Dictionary<long, List<Collider2D>> _grid = new Dictionary<long, List<Collider2D>>();
        private static readonly List<Collider2D> _largeColliders = new List<Collider2D>();
        private static readonly List<Collider2D> _dirty = new List<Collider2D>();
        private static readonly List<Collider2D> _near = new List<Collider2D>();
        private static readonly List<Collider2D> _scratchColliders = new List<Collider2D>();
        private static readonly List<RaycastHit2D> _scratchHits = new List<RaycastHit2D>();
        private static readonly int[] _layerMasks = new int[32];
        private static int _searchStamp;

        /// <summary>Counts bodies coming and going, so colliders know to look again for the body they are on.</summary>
        internal static int BodiesVersion;
        internal static Vector2 Gravity;
        internal static bool QueriesHitTriggers;

        static PhysicsWorld()
        {
            ResetSettings();
            EngineHost.PhysicsStep += Step;
            EngineHost.Resetting += Reset;
        }

        /// <summary>What each layer collides with, as a mask per layer (every layer unless told otherwise).</summary>
        internal static int[] LayerMasks
        {
            get { return _layerMasks; }
        }

        private static void ResetSettings()
        {
            Gravity = new Vector2(0f, -9.81f);
            QueriesHitTriggers = true;
            for (int i = 0; i < _layerMasks.Length; i++)
            {
                _layerMasks[i] = -1;
            }
        }

        private static void Reset()
        {
            foreach (Collider2D collider in _colliders)
            {
                collider._worldIndex = -1;
                collider._placed = false;
                collider._dirty = false;
            }
            _colliders.Clear();
            _grid.Clear();
            _largeColliders.Clear();
            _dirty.Clear();
            foreach (Rigidbody2D body in _bodies)
            {
                body._inWorld = false;
            }
            _bodies.Clear();
            ResetSettings();
            TriggerContacts.Reset();
            BodiesVersion++;
        }

        // ---------------------------------------------------------------- membership

        internal static void Add(Collider2D collider)
        {
            if (collider._worldIndex >= 0)
            {
                return;
            }
            collider._worldIndex = _colliders.Count;
            _colliders.Add(collider);
            collider.Rebuild();
            Place(collider);
        }

        internal static void Remove(Collider2D collider)
        {
            int at = collider._worldIndex;
            if (at < 0)
            {
                return;
            }
            Unplace(collider);
            int last = _colliders.Count - 1;
            Collider2D moved = _colliders[last];
            _colliders[at] = moved;
            moved._worldIndex = at;
            _colliders.RemoveAt(last);
            collider._worldIndex = -1;
            if (collider._dirty)
            {
                collider._dirty = false;
                _dirty.Remove(collider);
            }
        }

        /// <summary>Whether the world holds the collider now: enabled, active, and its body (if any) simulated.</summary>
        internal static bool Holds(Collider2D collider)
        {
            if (collider is null || collider._worldIndex < 0)
            {
                return false;
            }
            Rigidbody2D body = collider.SyncedBody;
            return body is null || body._destroyed || body.simulated;
        }

        internal static void Add(Rigidbody2D body)
        {
            if (!body._inWorld)
            {
                body._inWorld = true;
                _bodies.Add(body);
                BodiesVersion++;
            }
        }

        internal static void Remove(Rigidbody2D body)
        {
            if (body._inWorld)
            {
                body._inWorld = false;
                _bodies.Remove(body);
                BodiesVersion++;
            }
        }

        // ---------------------------------------------------------------- syncing

        /// <summary>A collider changed itself (or its body moved it): it takes its new shape before the next search.</summary>
        internal static void MarkDirty(Collider2D collider)
        {
            if (collider._worldIndex >= 0 && !collider._dirty)
            {
                collider._dirty = true;
                _dirty.Add(collider);
            }
        }

        internal static void Flush()
        {
            for (int i = 0; i < _dirty.Count; i++)
            {
                Collider2D collider = _dirty[i];
                collider._dirty = false;
                if (collider._worldIndex >= 0)
                {
                    collider.Rebuild();
                    Place(collider);
                }
            }
            _dirty.Clear();
        }

        /// <summary>Reads every collider's transform again, as the world does before and after each step.</summary>
        internal static void SyncTransforms()
        {
            Flush();
            foreach (Collider2D collider in _colliders)
            {
                if (collider.TransformMoved)
                {
                    collider.Rebuild();
                    Place(collider);
                }
            }
        }

        private static void Step()
        {
            SyncTransforms();
            float dt = Time.fixedDeltaTime;
            foreach (Rigidbody2D body in _bodies.ToArray())
            {
                if (!body._destroyed)
                {
                    Engine.Guard(() => body.Step(dt), body);
                }
            }
            SyncTransforms();
            TriggerContacts.Step(_colliders);
        }

        // ---------------------------------------------------------------- the grid

        private static long Key(int x, int y)
        {
            return ((long)x << 32) | (uint)y;
        }

        private static int Cell(float at)
        {
            return (int)Math.Clamp(Math.Floor(at / CellSize), -1e9, 1e9);
        }

        private static void Place(Collider2D collider)
        {
            Shape2D shape = collider.BuiltShape;
            if (shape == null)
            {
                Unplace(collider);
                return;
            }
            int minX = Cell(shape.Min.x);
            int minY = Cell(shape.Min.y);
            int maxX = Cell(shape.Max.x);
            int maxY = Cell(shape.Max.y);
            if (collider._placed && minX == collider._cellMinX && minY == collider._cellMinY && maxX == collider._cellMaxX && maxY == collider._cellMaxY)
            {
                return;
            }
            Unplace(collider);
            collider._placed = true;
            collider._cellMinX = minX;
            collider._cellMinY = minY;
            collider._cellMaxX = maxX;
            collider._cellMaxY = maxY;
            if ((long)(maxX - minX + 1) * (maxY - minY + 1) > MostCellsPerCollider)
            {
                collider._large = true;
                _largeColliders.Add(collider);
                return;
            }
            collider._large = false;
            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    long key = Key(x, y);
                    if (!_grid.TryGetValue(key, out List<Collider2D> cell))
                    {
                        cell = new List<Collider2D>(4);
                        _grid[key] = cell;
                    }
                    cell.Add(collider);
                }
            }
        }

        private static void Unplace(Collider2D collider)
        {
            if (!collider._placed)
            {
                return;
            }
            collider._placed = false;
            if (collider._large)
            {
                _largeColliders.Remove(collider);
                return;
            }
            for (int x = collider._cellMinX; x <= collider._cellMaxX; x++)
            {
                for (int y = collider._cellMinY; y <= collider._cellMaxY; y++)
                {
                    long key = Key(x, y);
                    if (_grid.TryGetValue(key, out List<Collider2D> cell))
                    {
                        cell.Remove(collider);
                        if (cell.Count == 0)
                        {
                            _grid.Remove(key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The colliders whose cells touch the box from <paramref name="min"/> to <paramref name="max"/>,
        /// each once, in a list reused by the next search (every collider when the box is very big).
        /// </summary>
        internal static List<Collider2D> Near(Vector2 min, Vector2 max)
        {
            Flush();
            _near.Clear();
            int minX = Cell(min.x);
            int minY = Cell(min.y);
            int maxX = Cell(max.x);
            int maxY = Cell(max.y);
            if (float.IsNaN(min.x + min.y + max.x + max.y) || (long)(maxX - minX + 1) * (maxY - minY + 1) > MostCellsPerSearch)
            {
                _near.AddRange(_colliders);
                return _near;
            }
            int stamp = ++_searchStamp;
            foreach (Collider2D collider in _largeColliders)
            {
                collider._searchStamp = stamp;
                _near.Add(collider);
            }
            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    if (!_grid.TryGetValue(Key(x, y), out List<Collider2D> cell))
                    {
                        continue;
                    }
                    foreach (Collider2D collider in cell)
                    {
                        if (collider._searchStamp != stamp)
                        {
                            collider._searchStamp = stamp;
                            _near.Add(collider);
                        }
                    }
                }
            }
            return _near;
        }

        // ---------------------------------------------------------------- searches

        /// <summary>A collider the filter takes, that the world holds, and whose shape is not empty; null otherwise.</summary>
        private static Shape2D Candidate(Collider2D collider, in ContactFilter2D filter)
        {
            if (!filter.Takes(collider))
            {
                return null;
            }
            Shape2D shape = collider.WorldShape;
            if (shape == null || shape.IsEmpty)
            {
                return null;
            }
            Rigidbody2D body = collider.SyncedBody;
            if (body is not null && !body._destroyed && !body.simulated)
            {
                return null;
            }
            return shape;
        }

        internal static void Overlap(Shape2D query, in ContactFilter2D filter, Collider2D self, List<Collider2D> into)
        {
            foreach (Collider2D collider in Near(query.Min, query.Max))
            {
                if (ReferenceEquals(collider, self))
                {
                    continue;
                }
                Shape2D shape = Candidate(collider, filter);
                if (shape != null && Shape2D.Overlaps(query, shape))
                {
                    into.Add(collider);
                }
            }
        }

        internal static void OverlapPoint(Vector2 point, in ContactFilter2D filter, List<Collider2D> into)
        {
            foreach (Collider2D collider in Near(point, point))
            {
                Shape2D shape = Candidate(collider, filter);
                if (shape != null && shape.MayTouch(point, point) && shape.Contains(point))
                {
                    into.Add(collider);
                }
            }
        }

        /// <summary>
        /// Sweeps <paramref name="moving"/> and adds one hit per collider met, nearest first; passes over
        /// <paramref name="self"/> and the colliders of <paramref name="skipBody"/>.
        /// </summary>
        internal static void Cast(Shape2D moving, Vector2 direction, float distance, in ContactFilter2D filter, Collider2D self, Rigidbody2D skipBody, List<RaycastHit2D> into)
        {
            if (moving == null || moving.IsEmpty)
            {
                return;
            }
            Vector2 dir = direction.sqrMagnitude > 1e-12f ? direction.normalized : Vector2.zero;
            float reach = float.IsNaN(distance) || distance < 0f ? 0f : distance;
            Vector2 end = dir * (float.IsInfinity(reach) ? 1e7f : reach);
            foreach (Collider2D collider in Near(Vector2.Min(moving.Min, moving.Min + end), Vector2.Max(moving.Max, moving.Max + end)))
            {
                if (ReferenceEquals(collider, self))
                {
                    continue;
                }
                Shape2D shape = Candidate(collider, filter);
                if (shape == null)
                {
                    continue;
                }
                if (skipBody is not null && ReferenceEquals(collider.SyncedBody, skipBody))
                {
                    continue;
                }
                if (Shape2D.Cast(moving, dir, reach, shape, out float at, out Vector2 point, out Vector2 normal))
                {
                    float fraction = float.IsInfinity(reach) || reach <= 0f ? 0f : at / reach;
                    InsertByDistance(into, new RaycastHit2D(collider, point, normal, moving.Centroid + dir * at, at, fraction));
                }
            }
        }

        internal static void InsertByDistance(List<RaycastHit2D> hits, RaycastHit2D hit)
        {
            int at = hits.Count;
            while (at > 0 && hits[at - 1].distance > hit.distance)
            {
                at--;
            }
            hits.Insert(at, hit);
        }

        // ---------------------------------------------------------------- results

        internal static List<Collider2D> ScratchColliders()
        {
            _scratchColliders.Clear();
            return _scratchColliders;
        }

        internal static List<RaycastHit2D> ScratchHits()
        {
            _scratchHits.Clear();
            return _scratchHits;
        }

        /// <summary>Copies as many as fit into the array; the count copied.</summary>
        internal static int Fill<T>(List<T> found, T[] results)
        {
            int count = results == null ? 0 : Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = found[i];
            }
            return count;
        }

        /// <summary>The list is replaced by what was found; the count found.</summary>
        internal static int Fill<T>(List<T> found, List<T> results)
        {
            if (results == null)
            {
                return found.Count;
            }
            if (!ReferenceEquals(found, results))
            {
                results.Clear();
                results.AddRange(found);
            }
            return results.Count;
        }
    }
}
