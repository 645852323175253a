using System.Collections.Generic;
using World;
using MyBox;
using UnityEngine;
using UnityEngine.Splines;
using Environment;
using WorldLight;

namespace UI.Pixel
{
    /// Gathers what an authored world holds - areas, lines and places, buildings, walls, fences, trees and
    /// cliffs - into the map's region and feature data.
    public static class SceneRegion
    {
        /// Scratch list for a height volume's world points.
        static readonly List<Vector2> Points = new List<Vector2>();

        /// <summary>
        /// Indexed by tree kind minus 10, so it covers kinds 10 through 22; entries repeat on
        /// purpose.
        /// </summary>
        static readonly MapFeatures.Crown[] WoodsCrowns =
        {
            MapFeatures.Crown.Autumn, MapFeatures.Crown.Olive, MapFeatures.Crown.Autumn,
            MapFeatures.Crown.Pale,   MapFeatures.Crown.Red,   MapFeatures.Crown.Pale,
            MapFeatures.Crown.Green,  MapFeatures.Crown.Fir,   MapFeatures.Crown.Red,
            MapFeatures.Crown.Pale,   MapFeatures.Crown.Olive, MapFeatures.Crown.Olive,
            MapFeatures.Crown.Bare,
        };

        /// <summary>
        /// Scale for jetty, eaves and raised values: 32 of them make one world unit.
        /// </summary>
        const float Pixel = 1f / 32f;

        // Reused scratch list for a wall's run-outs.
        static readonly List<(float From, float To, float Reach, bool Left)> RunOuts = new List<(float, float, float, bool)>();

        /// The area, line and place data an authored world hands to its map, or null when there is none.
        public static MapRegion Build(IReadOnlyList<MapPin> places)
        {
            // With neither areas nor lines, no region is built and the places are never scattered.
            if (MapArea.All.Count == 0 && MapLine.All.Count == 0) return null;

            var region = new MapRegion();
            foreach (var area in MapArea.All)
            {
                if (area == null) continue;
                // The cast relies on the area's kind sharing values with MapRegion.AreaKind.
                region.AddArea(area.Outline(2f), (MapRegion.AreaKind)area.kind, area.detail, area.density, area.firs, area.displayName);
            }
            // Lines next: water or road, each with its detail.
            foreach (var line in MapLine.All)
            {
                if (line == null) continue;
                if (line.IsWater) region.AddWater(line.Points(1f), line.width, line.detail);
                else region.AddRoad(line.Points(1f), line.width, line.RoadKind, line.detail);
            }
            region.Scatter(places);
            return region.Empty ? null : region;
        }

        /// A hash of the places a map is given: the named, unsealed pins that are neither words nor scattered,
        /// by position and in order.
        public static int Places(IReadOnlyList<MapPin> places)
        {
            // Unlike Standing, this running hash depends on order: the same pins in another order
            // give another value.
            int hash = 17;
            if (places != null)
                foreach (var pin in places)
                    if (!pin.Words && pin.Seal < 0 && pin.Tag != MapRegion.Scattered && !string.IsNullOrEmpty(pin.Name))
                        hash = hash * 31 + pin.At.GetHashCode();
            return hash;
        }

        /// The cliff faces into `into`. With nothing laid and no source every cliff is redrawn; otherwise a cliff
        /// is redrawn when it was laid or has no faces to keep.
        public static void GatherFaces(MapFeatures into, ICollection<EntityId> laid = null, MapFeatures from = null)
        {
            bool all = laid == null && from == null;
            // Kept faces come from `from` when given, else from what `into` already holds.
            var preserve = from ?? into;
            var vertices = new List<Vector2[]>();
            var books = new List<Vector2[]>();
            into.BeginFaces();
            foreach (var cliff in Cliff.All)
            {
                if (cliff == null) continue;
                EntityId handle = cliff.GetEntityId();
                // KeepFaces is reached only when the cliff is not already redrawn because of the
                // first two conditions. When it returns false, the cliff is redrawn too.
                if (all || (laid != null && laid.Contains(handle)) || !into.KeepFaces(handle, preserve))
                {
                    vertices.Clear();
                    books.Clear();
                    cliff.MapFaces(vertices, books);
                    into.PutFaces(handle, vertices, books, cliff.Bounds);
                }
            }
            into.EndFaces();
        }

        /// A hash of what stands: the building, wall, shed, fence, tree and cliff handles, each with its kind,
        /// and the cliff lay count.
        public static long Standing()
        {
            // The marks are summed, so the order of the lists never changes the result, but a
            // thing listed twice counts twice.
            long hash = 0;
            foreach (var building in Building.All)
                if (building != null) hash += Mix(building.GetEntityId(), 1);
            foreach (var wall in CastleWall.All)
                if (wall != null) hash += Mix(wall.GetEntityId(), 2);
            for (int i = 0; i < WallShed.All.Count; i++)
                if (WallShed.All[i] != null) hash += Mix(WallShed.All[i].GetEntityId(), 3);
            for (int i = 0; i < Fence.All.Count; i++)
                if (Fence.All[i] != null) hash += Mix(Fence.All[i].GetEntityId(), 4);
            for (int i = 0; i < ProceduralTree.All.Count; i++)
            {
                var tree = ProceduralTree.All[i];
                if (tree != null) hash += Mix(tree.GetEntityId(), tree.CrownWidth > 0f ? 5 : 6);
            }
            foreach (var cliff in Cliff.All)
                if (cliff != null) hash += Mix(cliff.GetEntityId(), 7);
            // The lay count is folded in last, so relaying cliffs changes the hash even when the
            // same handles stand.
            return hash * 31 + (long)Cliff.LaidCount;
        }

        /// One standing thing's mark: its handle spread with the kind the sum reads it by, so a swapped kind
        /// is not the same count.
        static long Mix(EntityId id, int kind)
        {
            // The handle's 32-bit hash fills the low half and the kind the high half, so one
            // handle as a building and as a wall gives two different inputs. The two
            // multiply-and-shift rounds are the SplitMix64 finalizer, which spreads every input
            // bit over the whole result.
            long x = ((long)(uint)id.GetHashCode()) | ((long)kind << 32);
            x = (x ^ (long)((ulong)x >> 30)) * unchecked((long)0xbf58476d1ce4e5b9);
            x = (x ^ (long)((ulong)x >> 27)) * unchecked((long)0x94d049bb133111eb);
            return x ^ (long)((ulong)x >> 31);
        }

        /// The fallback mark: a square around the building's position, for any building with no volume to
        /// make a house of.
        static void MarkAround(MapFeatures into, Building building)
        {
            var at = (Vector2)building.transform.position;
            // A 20 × 20 square centred on the position.
            into.Mark(building.GetEntityId(), new Rect(at - Vector2.one * 10f, Vector2.one * 20f), at.GetHashCode());
        }

        /// Gathers the standing world into `into`: buildings, ground rises, walls and their sheds, cliff faces,
        /// fences and trees.
        public static void Gather(MapFeatures into, MapFeatures from = null, ICollection<EntityId> laid = null)
        {
            into.Clear();
            // Recorded before gathering, so the stored hash matches the standing set this pass
            // reads.
            into.Stood = Standing();
            // Every building first: a house from its volume, else a mark around its position.
            foreach (var building in Building.All)
            {
                if (building == null) continue;
                var volume = building.GetComponent<HeightVolume>();
                var handle = building.GetEntityId();
                // Buildings with no volume, a roofless sphere volume, or a castle wall above them
                // are only marked.
                if (volume == null || (volume.shape == HeightVolume.Shape.Sphere && !volume.HasRoof)
                    || building.GetComponentInParent<CastleWall>() != null)
                {
                    MarkAround(into, building);
                    continue;
                }

                Points.Clear();
                volume.WorldPoints(Points);
                // HouseOf reads the shared Points list, so it must be filled just before this
                // call. Under three points there is no footprint, and a refused house still gets a
                // mark.
                if (Points.Count < 3 || !into.AddHouse(HouseOf(building, volume), handle))
                    MarkAround(into, building);
            }

            // Ground: taken over from `from` when given, else from the authored heights.
            if (from != null) into.TakeRises(from);
            else foreach (var height in World.MapHeight.All)
                if (height != null && !Relief.On)
                    into.AddRise(height.Outline(0.5f), height.height, height.fade, height.stacked);

            // Walls, and the sheds raised against the nearest of them.
            var sheltered = new List<(CastleWall wall, Vector2[] line)>();
            foreach (var wall in CastleWall.All)
            {
                if (wall == null) continue;
                // A wall sampled to fewer than two points is skipped, and sheds cannot lean on it
                // either.
                var line = MapLine.Sample(wall.GetComponent<SplineContainer>(), 0.5f);
                if (line.Length < 2) continue;
                sheltered.Add((wall, line));
                into.AddWall(WallOf(wall, line), wall.GetEntityId());
            }
            // Sheds come after the walls, since they only look at walls gathered above.
            for (int i = 0; i < WallShed.All.Count; i++)
            {
                var shed = WallShed.All[i];
                if (shed == null) continue;
                // A shed with no wall within reach is left off the map.
                if (ShedOf(shed, sheltered, out var lean)) into.AddHouse(lean, shed.GetEntityId());
            }

            GatherFaces(into, laid, from);

            // Fences and trees, each with its handle.
            for (int i = 0; i < Fence.All.Count; i++)
            {
                var fence = Fence.All[i];
                if (fence == null) continue;
                var line = MapLine.Sample(fence.GetComponent<SplineContainer>(), 0.5f);
                if (line.Length < 2) continue;
                // Any style other than Posts or Palisade is drawn as a rail.
                into.AddFence(line, fence.style switch
                {
                    Fence.Style.Posts => MapFeatures.Fencing.Posts,
                    Fence.Style.Palisade => MapFeatures.Fencing.Palisade,
                    _ => MapFeatures.Fencing.Rail,
                }, fence.spacing, fence.GetEntityId());
            }
            for (int i = 0; i < ProceduralTree.All.Count; i++)
            {
                var tree = ProceduralTree.All[i];
                if (tree == null) continue;
                float width = tree.CrownWidth;
                // Trees without a crown width are left out here, and Standing marks them with kind
                // 6 instead of 5.
                if (width <= 0f) continue;
                int kind = tree.Kind;
                // The crown radius is 0.42 of the crown width. Kinds 0-7 cast straight to a crown.
                // Kinds 10-22 index WoodsCrowns, for example 17 gives entry 7, Fir. Any other kind
                // is Green.
                into.AddTree((Vector2)tree.transform.position, width * 0.42f,
                    kind >= 0 && kind <= 7 ? (MapFeatures.Crown)kind
                        : kind >= 10 && kind - 10 < WoodsCrowns.Length
                            ? WoodsCrowns[kind - 10] : MapFeatures.Crown.Green,
                    tree.GetEntityId());
            }
        }

        /// Gather's per-building step for one building; false when it is missing, inactive or already there.
        public static bool AddBuilding(MapFeatures into, Building building)
        {
            // Keyed by handle, so a building already in `into` is not added twice.
            if (building == null || !building.isActiveAndEnabled || into.From.ContainsKey(building.GetEntityId()))
                return false;
            var volume = building.GetComponent<HeightVolume>();
            if (volume == null || (volume.shape == HeightVolume.Shape.Sphere && !volume.HasRoof)
                || building.GetComponentInParent<CastleWall>() != null)
            {
                MarkAround(into, building);
                return true;
            }

            Points.Clear();
            volume.WorldPoints(Points);
            if (Points.Count < 3 || !into.AddHouse(HouseOf(building, volume), building.GetEntityId()))
                MarkAround(into, building);
            return true;
        }

        /// A castle wall as the map's wall: its line, thickness, battlements, gates, roof and run-outs.
        static MapFeatures.Wall WallOf(CastleWall wall, Vector2[] line)
        {
            // True for Left, Both or any other value; false only for Right.
            var battlement = wall.battlements != CastleWall.Side.Right;
            var gates = new List<MapFeatures.Gateway>();
            // The built gates, or the planned ones while none are built.
            var openings = wall.BuiltGates.Count > 0 ? wall.BuiltGates : wall.gates;
            foreach (var gate in openings)
                if (gate != null)
                    gates.Add(new MapFeatures.Gateway { At = Mathf.Clamp01(gate.at), Width = gate.width, Barred = gate.barredIn || gate.barredOut, Floored = gate.floored });

            var runOuts = new List<MapFeatures.RunOut>();
            wall.RunOutsInto(RunOuts);
            foreach (var (from, to, reach, left) in RunOuts)
                runOuts.Add(new MapFeatures.RunOut { From = from, To = to, Reach = reach, Left = left == battlement });

            return new MapFeatures.Wall
            {
                Line = line, Thick = wall.thickness,
                Battlements = wall.battlements switch { CastleWall.Side.Left => 1, CastleWall.Side.Right => -1, CastleWall.Side.Both => 0, _ => 2 },
                Gates = gates.ToArray(), Roofed = wall.roofed, Roofing = RoofOf(wall.roofing),
                HighLeft = battlement != wall.roofFlipped, Eaves = wall.roofEaves, RunOuts = runOuts.ToArray(),
            };
        }

        /// A lean-to's house, set against the nearest wall; false when no wall is within reach.
        static bool ShedOf(WallShed shed, List<(CastleWall wall, Vector2[] line)> walls, out MapFeatures.House house)
        {
            house = null;
            var at = (Vector2)shed.transform.position;
            float best = float.MaxValue;
            float width = 1f;
            Vector2 point = at, along = Vector2.right;
            foreach (var (wall, line) in walls)
                for (int i = 0; i + 1 < line.Length; i++)
                {
                    Vector2 a = line[i], ab = line[i + 1] - a;
                    // Skips near-zero segments, whose projection would divide by almost nothing.
                    if (ab.sqrMagnitude < 1e-8f) continue;
                    // Nearest point on the segment, clamped to its ends.
                    var t = a + ab * Mathf.Clamp01(Vector2.Dot(at - a, ab) / ab.sqrMagnitude);
                    float distance = Vector2.Distance(at, t);
                    // On equal distance the first segment found is kept.
                    if (distance >= best) continue;
                    best = distance; point = t; along = ab.normalized; width = wall.thickness;
                }

            // A shed counts only within 12 units of a wall's centreline.
            if (best > 12f) return false;
            // Out from the face of the wall the shed stands on.
            var across = new Vector2(-along.y, along.x);
            // Turns `across` towards the side the shed stands on.
            if (Vector2.Dot(at - point, across) < 0f) across = -across;
            // The shed starts at the wall's face, half its thickness out. For example, thickness 2
            // and deep 3 put near at 1 and far at 4 from the centreline.
            var near = point + across * width * 0.5f;
            var far = near + across * shed.deep;
            var half = along * (shed.length * 0.5f);
            // Local: along the wall and back towards it, centred on the shed.
            var net = (near + far) * 0.5f;
            var toLocal = Matrix4x4.identity;
            // Local x runs along the wall and local y back towards it, with the shed's centre
            // `net` as origin.
            toLocal.SetRow(0, new Vector4(along.x, along.y, 0f, -Vector2.Dot(along, net)));
            toLocal.SetRow(1, new Vector4(-across.x, -across.y, 0f, Vector2.Dot(across, net)));
            house = new MapFeatures.House
            {
                Outline = new[]
                {
                    near - half, near + half, far + half, far - half,
                },
                Roof = RoofOf(shed.roofing),
                Top = MapFeatures.Top.Shed, Box = true, Spread = false,
                Eave = .1f, Tall = shed.low,
                ToLocal = toLocal,
                LocalBox = new Rect(-shed.length * .5f, -shed.deep * .5f, shed.length, shed.deep),
            };
            return true;
        }

        /// A building's volume as the map's house: its footprint (a round one as a 32-sided ring), roof, height
        /// and local frame.
        static MapFeatures.House HouseOf(Building building, HeightVolume volume)
        {
            var flat = !volume.HasRoof;
            var boxed = volume.shape == HeightVolume.Shape.Box;
            // Only a box or a polygon with one of the first three pitched roof shapes spreads, a box only
            // without a set peak.
            var roofShape = (int)volume.roof;
            // Roof shapes 1 to 3 count as pitched, compared by number.
            var pitched = (boxed || volume.shape == HeightVolume.Shape.Polygon) && roofShape >= 1 && roofShape <= 3;
            var spread = pitched && (volume.shape == HeightVolume.Shape.Polygon || volume.roofPeak == Vector2.zero);
            var point = volume.transform;
            var outline = Points.ToArray();
            // A jetty only widens the outline when an upper storey is set. For example, jetty 4
            // pushes out 4 / 32 = 0.125.
            if (building.upperFrom > .01f && building.jetty > 0) outline = Pushed(outline, building.jetty * Pixel);
            var toLocal = point.worldToLocalMatrix * Matrix4x4.Translate(new Vector3(0f, volume.Raised, 0f));
            var book = volume.LocalBounds();
            // Any shape other than Box or Polygon is treated as round.
            if (volume.shape != HeightVolume.Shape.Box && volume.shape != HeightVolume.Shape.Polygon)
            {
                // A round footprint stands as a 32-sided ring around the volume's lowered position.
                var center = (Vector2)point.position - new Vector2(0f, volume.Raised);
                var radius = volume.radius * Mathf.Abs(point.lossyScale.x);
                outline = new Vector2[32];
                for (int i = 0; i < outline.Length; i++)
                {
                    float angle = i * Mathf.PI * 2f / outline.Length;
                    outline[i] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                }
                // The round frame is a plain translation to the centre, so the radius already
                // carries the x scale.
                toLocal = Matrix4x4.Translate(new Vector3(-center.x, -center.y, 0f));
                book = new Rect(-radius, -radius, radius * 2f, radius * 2f);
            }
            return new MapFeatures.House
            {
                Outline = outline,
                Roof = flat ? MapFeatures.Roof.Flat : RoofOf(building.roofing),
                Top = (MapFeatures.Top)(flat ? HeightVolume.RoofShape.Flat : volume.roof),
                Round = volume.shape != HeightVolume.Shape.Box && volume.shape != HeightVolume.Shape.Polygon,
                Box = boxed, Spread = spread && !flat, Joins = spread && !flat && building.joinsRoofs,
                Battlements = flat && building.battlements,
                Eave = flat ? 0f : Mathf.Max(building.eaves * Pixel, volume.MaxOverhang),
                Tall = volume.height * Mathf.Abs(point.lossyScale.y) + building.raised * Pixel,
                ToLocal = toLocal, LocalBox = book, Peak = volume.roofPeak,
            };
        }

        /// The loop with each corner pushed outward along its bisector by `by`, the push capped at sharp corners.
        static Vector2[] Pushed(Vector2[] loop, float by)
        {
            // Twice the signed area by the shoelace sum. Its sign gives the winding, so the
            // normals below point outward either way round.
            float area = 0f;
            for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
                area += loop[j].x * loop[i].y - loop[i].x * loop[j].y;
            float sign = area < 0f ? -1f : 1f;
            var result = new Vector2[loop.Length];
            for (int i = 0; i < loop.Length; i++)
            {
                var previous = loop[(i + loop.Length - 1) % loop.Length];
                var corner = loop[i];
                var next = loop[(i + 1) % loop.Length];
                var previousDirection = (corner - previous).normalized;
                var nextDirection = (next - corner).normalized;
                var outNext = new Vector2(nextDirection.y, -nextDirection.x) * sign;
                var outPrevious = new Vector2(previousDirection.y, -previousDirection.x) * sign;
                var bisector = (outPrevious + outNext).normalized;
                // The dot is the cosine of half the corner's turn, and dividing by it keeps each
                // edge `by` from its old place. A square corner gives 0.707, a push of about 1.41
                // × by. The 0.3 floor caps the push at about 3.3 × by at very sharp corners.
                float cap = Mathf.Max(0.3f, Vector2.Dot(bisector, outPrevious));
                result[i] = corner + bisector * (by / cap);
            }

            return result;
        }

        static MapFeatures.Roof RoofOf(Building.Roofing roofing) => roofing switch
        {
            Building.Roofing.Slate => MapFeatures.Roof.Slate,
            Building.Roofing.MossyTiles => MapFeatures.Roof.Mossy,
            Building.Roofing.Shingles or Building.Roofing.Bark => MapFeatures.Roof.Shingles,
            Building.Roofing.Thatch => MapFeatures.Roof.Thatch,
            _ => MapFeatures.Roof.Tiles,
        };
    }
}
