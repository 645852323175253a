using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// What stands on the map's ground, gathered from the scene by SceneRegion: houses and marks,
    /// ground rises, castle walls, cliff faces, fences and trees, each under the handle of the
    /// thing it came from, so a later gather can be compared with this one and a thing taken away
    /// can be taken off.
    /// </summary>
    public sealed class MapFeatures
    {
        /// <summary>A tree's crown, in the order of the tree kinds 0 to 7.</summary>
        public enum Crown { Green, Pale, Olive, Autumn, Red, Sparse, Bare, Fir }

        public enum Fencing { Rail, Posts, Palisade }

        public enum Roof { Tiles, Slate, Mossy, Shingles, Thatch, Flat }

        /// <summary>The roof's shape, in the order of HeightVolume.RoofShape.</summary>
        public enum Top { Flat, RidgeX, RidgeY, Peak, Dome, Shed, None, Gabled, Crossed }

        /// <summary>A building's (or a lean-to's) footprint, roof and frame.</summary>
        public sealed class House
        {
            public Vector2[] Outline;
            public Roof Roof;
            public Top Top;
            public bool Round, Box, Spread, Joins, Battlements;
            public float Eave, Tall;
            /// <summary>World to the house's own frame, where LocalBox is its box.</summary>
            public Matrix4x4 ToLocal;
            public Rect LocalBox;
            public Vector2 Peak;
        }

        /// <summary>An opening in a wall, At along the wall from 0 to 1.</summary>
        public struct Gateway
        {
            public float At, Width;
            public bool Barred, Floored;
        }

        /// <summary>A stretch of wall walk running out from the wall, From and To along it.</summary>
        public struct RunOut
        {
            public float From, To, Reach;
            public bool Left;
        }

        /// <summary>A castle wall along its line. Battlements: 1 left, -1 right, 0 both, 2 none.</summary>
        public sealed class Wall
        {
            public Vector2[] Line;
            public float Thick;
            public int Battlements;
            public Gateway[] Gates;
            public bool Roofed;
            public Roof Roofing;
            public bool HighLeft;
            public float Eaves;
            public RunOut[] RunOuts;
        }

        public sealed class Fence
        {
            public Vector2[] Line;
            public Fencing Style;
            public float Spacing;
        }

        public struct Tree
        {
            public Vector2 At;
            public float Radius;
            public Crown Crown;
        }

        /// <summary>A raised patch of ground: its outline, how high, how far it fades out, and whether it stacks on others.</summary>
        public sealed class Rise
        {
            public Vector2[] Outline;
            public float Height, Fade;
            public bool Stacked;
            public Rect Bounds;
        }

        /// <summary>A cliff's faces: its lips and its feet.</summary>
        public sealed class Face
        {
            public Vector2[][] Lips, Feet;
            public Rect Bounds;
        }

        /// <summary>A thing shown only as a mark: a square with a seed for its drawing.</summary>
        public struct Marked
        {
            public Rect Area;
            public int Seed;
        }

        /// <summary>The standing hash (SceneRegion.Standing) these were gathered at.</summary>
        public long Stood;

        /// <summary>Every handle on the map, with the ground its lines cover.</summary>
        public readonly Dictionary<EntityId, Rect> From = new Dictionary<EntityId, Rect>();

        public readonly List<(EntityId Id, House House)> Houses = new List<(EntityId, House)>();
        public readonly List<(EntityId Id, Marked Mark)> Marks = new List<(EntityId, Marked)>();
        public readonly List<(EntityId Id, Wall Wall)> Walls = new List<(EntityId, Wall)>();
        public readonly List<(EntityId Id, Fence Fence)> Fences = new List<(EntityId, Fence)>();
        public readonly List<(EntityId Id, Tree Tree)> Trees = new List<(EntityId, Tree)>();
        public readonly List<Rise> Rises = new List<Rise>();
        public readonly Dictionary<EntityId, Face> Faces = new Dictionary<EntityId, Face>();

        /// <summary>A hash of each handle's lines, so a thing changed in place reads as changed.</summary>
        private readonly Dictionary<EntityId, int> _signs = new Dictionary<EntityId, int>();

        /// <summary>The faces of the gather before BeginFaces, kept for KeepFaces until EndFaces.</summary>
        private Dictionary<EntityId, Face> _facesWere;

        public void Clear()
        {
            Stood = 0;
            From.Clear();
            _signs.Clear();
            Houses.Clear();
            Marks.Clear();
            Walls.Clear();
            Fences.Clear();
            Trees.Clear();
            Rises.Clear();
            Faces.Clear();
        }

        /// <summary>Adds a house; false (and nothing added) when its outline encloses no ground.</summary>
        public bool AddHouse(House house, EntityId id)
        {
            if (house == null || house.Outline == null || house.Outline.Length < 3)
                return false;
            float area = 0f;
            for (int i = 0, j = house.Outline.Length - 1; i < house.Outline.Length; j = i++)
            {
                Vector2 a = house.Outline[j], b = house.Outline[i];
                if (!float.IsFinite(b.x) || !float.IsFinite(b.y))
                    return false;
                area += a.x * b.y - b.x * a.y;
            }
            if (Mathf.Abs(area) < 1e-4f)
                return false;
            Houses.Add((id, house));
            int sign = Hash(house.Outline) * 31 + (int)house.Roof * 7 + (int)house.Top + house.Tall.GetHashCode();
            Note(id, Pad(BoundsOf(house.Outline), house.Eave), sign);
            return true;
        }

        /// <summary>Marks a thing with no house to show: a square over it.</summary>
        public void Mark(EntityId id, Rect area, int seed)
        {
            Marks.Add((id, new Marked { Area = area, Seed = seed }));
            Note(id, area, area.GetHashCode() * 31 + seed);
        }

        public void AddWall(Wall wall, EntityId id)
        {
            if (wall == null || wall.Line == null || wall.Line.Length < 2)
                return;
            float reach = 0f;
            if (wall.RunOuts != null)
                foreach (RunOut run in wall.RunOuts)
                    reach = Mathf.Max(reach, run.Reach);
            Walls.Add((id, wall));
            int sign = Hash(wall.Line) * 31 + wall.Thick.GetHashCode() + wall.Battlements * 3 + (wall.Roofed ? 1 : 0)
                + (wall.Gates != null ? wall.Gates.Length * 17 : 0);
            Note(id, Pad(BoundsOf(wall.Line), wall.Thick + wall.Eaves + reach), sign);
        }

        public void AddFence(Vector2[] line, Fencing style, float spacing, EntityId id)
        {
            if (line == null || line.Length < 2)
                return;
            Fences.Add((id, new Fence { Line = line, Style = style, Spacing = spacing }));
            Note(id, Pad(BoundsOf(line), 0.5f), Hash(line) * 31 + (int)style);
        }

        public void AddTree(Vector2 at, float radius, Crown crown, EntityId id)
        {
            Trees.Add((id, new Tree { At = at, Radius = radius, Crown = crown }));
            Note(id, new Rect(at.x - radius, at.y - radius, radius * 2f, radius * 2f), at.GetHashCode() * 31 + (int)crown);
        }

        public void AddRise(Vector2[] outline, float height, float fade, bool stacked)
        {
            if (outline == null || outline.Length < 3)
                return;
            Rises.Add(new Rise { Outline = outline, Height = height, Fade = fade, Stacked = stacked, Bounds = Pad(BoundsOf(outline), fade) });
        }

        /// <summary>Takes the ground rises over from an earlier gather, as they were.</summary>
        public void TakeRises(MapFeatures from)
        {
            if (from == null || from == this)
                return;
            Rises.AddRange(from.Rises);
        }

        /// <summary>Starts a pass over the cliffs: the faces held so far are set aside for KeepFaces.</summary>
        public void BeginFaces()
        {
            _facesWere = new Dictionary<EntityId, Face>(Faces);
            foreach (EntityId id in Faces.Keys)
            {
                From.Remove(id);
                _signs.Remove(id);
            }
            Faces.Clear();
        }

        /// <summary>Keeps the faces <paramref name="preserve"/> holds for a cliff; false when it holds none.</summary>
        public bool KeepFaces(EntityId id, MapFeatures preserve)
        {
            Dictionary<EntityId, Face> faces = preserve == this || preserve == null ? _facesWere : preserve.Faces;
            if (faces == null || !faces.TryGetValue(id, out Face face))
                return false;
            Faces[id] = face;
            Note(id, face.Bounds, SignOf(face));
            return true;
        }

        /// <summary>Puts a cliff's faces in; the lists are copied, so the caller may reuse them.</summary>
        public void PutFaces(EntityId id, List<Vector2[]> lips, List<Vector2[]> feet, Rect bounds)
        {
            var face = new Face { Lips = lips.ToArray(), Feet = feet.ToArray(), Bounds = bounds };
            Faces[id] = face;
            Note(id, bounds, SignOf(face));
        }

        public void EndFaces()
        {
            _facesWere = null;
        }

        /// <summary>
        /// A copy without the things under <paramref name="gone"/>; the ground each of those
        /// covered goes into <paramref name="dropped"/>. The copy has no standing hash, so the
        /// next look regathers.
        /// </summary>
        public MapFeatures Without(ICollection<EntityId> gone, List<Rect> dropped)
        {
            var next = new MapFeatures();
            foreach (var house in Houses)
                if (!gone.Contains(house.Id)) next.Houses.Add(house);
            foreach (var mark in Marks)
                if (!gone.Contains(mark.Id)) next.Marks.Add(mark);
            foreach (var wall in Walls)
                if (!gone.Contains(wall.Id)) next.Walls.Add(wall);
            foreach (var fence in Fences)
                if (!gone.Contains(fence.Id)) next.Fences.Add(fence);
            foreach (var tree in Trees)
                if (!gone.Contains(tree.Id)) next.Trees.Add(tree);
            foreach (var face in Faces)
                if (!gone.Contains(face.Key)) next.Faces.Add(face.Key, face.Value);
            next.Rises.AddRange(Rises);
            foreach (var kept in From)
            {
                if (gone.Contains(kept.Key))
                {
                    dropped?.Add(kept.Value);
                    continue;
                }
                next.From[kept.Key] = kept.Value;
                if (_signs.TryGetValue(kept.Key, out int sign))
                    next._signs[kept.Key] = sign;
            }
            return next;
        }

        /// <summary>
        /// Adds to <paramref name="dirty"/> the ground where this gather and <paramref name="before"/>
        /// differ: things come, gone, moved or changed, and rises that are not in both.
        /// </summary>
        public void Differences(MapFeatures before, List<Rect> dirty)
        {
            if (before == null)
            {
                dirty.AddRange(From.Values);
                foreach (Rise rise in Rises)
                    dirty.Add(rise.Bounds);
                return;
            }
            foreach (var now in From)
            {
                if (!before.From.TryGetValue(now.Key, out Rect was))
                {
                    dirty.Add(now.Value);
                    continue;
                }
                before._signs.TryGetValue(now.Key, out int signWas);
                _signs.TryGetValue(now.Key, out int signNow);
                if (was != now.Value || signWas != signNow)
                {
                    dirty.Add(was);
                    dirty.Add(now.Value);
                }
            }
            foreach (var was in before.From)
                if (!From.ContainsKey(was.Key))
                    dirty.Add(was.Value);
            foreach (Rise rise in Rises)
                if (!HasRise(before.Rises, rise))
                    dirty.Add(rise.Bounds);
            foreach (Rise rise in before.Rises)
                if (!HasRise(Rises, rise))
                    dirty.Add(rise.Bounds);
        }

        private static bool HasRise(List<Rise> rises, Rise rise)
        {
            foreach (Rise other in rises)
            {
                if (other == rise || other.Bounds == rise.Bounds && other.Height == rise.Height
                    && other.Fade == rise.Fade && other.Stacked == rise.Stacked)
                    return true;
            }
            return false;
        }

        /// <summary>Records a handle's ground, grown to take in what it already covers.</summary>
        private void Note(EntityId id, Rect area, int sign)
        {
            if (From.TryGetValue(id, out Rect had))
            {
                area = Rect.MinMaxRect(Mathf.Min(had.xMin, area.xMin), Mathf.Min(had.yMin, area.yMin),
                    Mathf.Max(had.xMax, area.xMax), Mathf.Max(had.yMax, area.yMax));
                _signs.TryGetValue(id, out int before);
                sign = before * 31 + sign;
            }
            From[id] = area;
            _signs[id] = sign;
        }

        private static int SignOf(Face face)
        {
            int sign = face.Bounds.GetHashCode();
            foreach (Vector2[] lip in face.Lips)
                sign = sign * 31 + Hash(lip);
            foreach (Vector2[] foot in face.Feet)
                sign = sign * 31 + Hash(foot);
            return sign;
        }

        private static int Hash(Vector2[] points)
        {
            int hash = points.Length;
            foreach (Vector2 point in points)
                hash = hash * 31 + point.GetHashCode();
            return hash;
        }

        public static Rect BoundsOf(Vector2[] points)
        {
            if (points == null || points.Length == 0)
                return new Rect();
            Vector2 min = points[0], max = points[0];
            foreach (Vector2 point in points)
            {
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static Rect Pad(Rect rect, float by) =>
            new Rect(rect.x - by, rect.y - by, rect.width + by * 2f, rect.height + by * 2f);
    }
}
