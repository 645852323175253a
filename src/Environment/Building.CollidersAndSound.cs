using UnityEngine;
using System.Collections.Generic;
using Core;
using Player;

namespace Environment
{
	public partial class Building : MonoBehaviour
	{
		private void Walled()
		{
			var holder = new GameObject("Building Walls") { hideFlags = HideFlags.DontSave };
			// Colliders are added while the holder is inactive, and it is switched on only at the
			// end.
			holder.SetActive(false);
			holder.transform.SetParent(transform, false);
			// The holder is placed at the origin with no rotation, so world points map into it
			// through InverseTransformPoint.
			holder.transform.position = Vector3.zero;
			holder.transform.rotation = Quaternion.identity;
			_pieces.Add(holder);

			if (!interior)
			{
				// The outline, cut apart along the course of each passage through it
				var parts = new List<List<Vector2>> { new List<Vector2>(_points) };
				for (int i = 0; Passaged && i < passages.Count; i++)
				{
					if (!Course(passages[i], out Vector2 mouth, out Vector2 dir, out float half)) continue;

					Vector2 side = new(-dir.y, dir.x);
					var split = new List<List<Vector2>>();
					foreach (List<Vector2> part in parts)
					{
						// Each part keeps what lies more than half beyond the course's middle
						// line, on one side or the other, so the passage's strip is cut out;
						// pieces under 3 points are dropped.
						List<Vector2> left = Clip(part, mouth, side, half);
						List<Vector2> right = Clip(part, mouth, -side, half);
						if (left.Count >= 3) split.Add(left);
						if (right.Count >= 3) split.Add(right);
					}
					parts = split;
				}

				// What an overlapping interior building covers is left to that building
				var inside = new List<Poly>();
				foreach (Building other in All)
				{
					if (other == null || other == this || !other.interior || !other.isActiveAndEnabled || other.kit == null) continue;
					// A zero-width standing box is taken as unset, and the polygon test alone
					// decides.
					if (other._standsIn.width > 0f && !other._standsIn.Overlaps(_standsIn)) continue;

					Poly own = other.Own();
					if (own != null && Overlap(_base, own)) inside.Add(own);
				}
				if (inside.Count > 0) parts = Outside(parts, inside);

				var shape = holder.AddComponent<PolygonCollider2D>();
				shape.pathCount = parts.Count;
				for (int u = 0; u < parts.Count; u++)
				{
					var path = new Vector2[parts[u].Count];
					for (int v = 0; v < path.Length; v++) path[v] = holder.transform.InverseTransformPoint(parts[u][v] * Pixel);
					shape.SetPath(u, path);
				}

				// Tunnel mouths that are barred or too low to walk through get an edge across them
				_lowMouths.Clear();
				foreach (Hole h in _holes)
				{
					if (!h.tunnel) continue;

					Passage passage = passages[h.passage];
					bool barred = h.filling == WorldLight.HeightVolume.Opening.Filling.Bars;
					bool shallow = TopOf(passage) < 1f;
					// Barred or shallow mouths always get the edge, others only when lower than
					// StandTall.
					if (!barred && !shallow && TopOf(passage) >= StandTall) continue;

					// The edge reaches 2 past each side, so a mouth 10 wide gets an edge 14 long.
					Vector2 left = h.at - h.along * (h.wide * 0.5f + 2f);
					Vector2 right = h.at + h.along * (h.wide * 0.5f + 2f);
					var across = holder.AddComponent<EdgeCollider2D>();
					across.points = new Vector2[] { holder.transform.InverseTransformPoint(left * Pixel), holder.transform.InverseTransformPoint(right * Pixel) };
					across.edgeRadius = 0.0625f;
					// Only the mouths that are low but neither barred nor shallow go into
					// _lowMouths.
					if (!barred && !shallow) _lowMouths.Add(across);
				}

				// Both sides of each passage's course
				for (int i = 0; Passaged && i < passages.Count; i++)
				{
					if (!Course(passages[i], out Vector2 mouth, out Vector2 dir, out float half)) continue;

					Vector2 side = new(-dir.y, dir.x);
					// by takes -1 and then 1, giving one wall on each side of the course.
					for (int by = -1; by <= 1; by += 2) Sides(holder, mouth + side * (half * by), dir);
				}
			}

			// Interior walls sit 6 in from the outline and are twice as thick.
			Poly core = interior ? _base.Pushed(-6f) : _base;
			float wallThick = interior ? 6f : 3f;

			// Where a joined building's floor overlaps this one we leave the wall out, so you can walk
			// between them without the adjoining wall in the way
			var reaches = new List<Poly>();
			// Only a joined building with a floor at this one's ground-floor height opens the
			// wall.
			float stamping = FloorWorld(0);
			foreach (Building other in _linked)
			{
				var room = other != null && other.FloorAt(stamping) ? other.Own() : null;
				if (room != null) reaches.Add(room);
			}

			for (int i = 0; i < core.points.Count; i++)
			{
				Vector2 a = core.points[i];
				Vector2 b = core.points[(i + 1) % core.points.Count];

				if (reaches.Count == 0) { Stretch(holder, a, b, -1, wallThick); continue; }

				const float step = 2f;
				int samples = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / step));
				int runStart = -1;
				// Samples every 2 units or less along the edge. `covered` is true where a sample
				// lies outside every joined floor, and each unbroken run of such samples becomes
				// one wall. On a 10-unit edge, samples fall at 0, 2, 4, 6, 8 and 10. If 6 and 8
				// lie inside a joined floor, one wall runs from 0 to 4 and the lone sample at 10
				// makes none, so the gap can be up to one step wider on each side than the
				// overlap.
				for (int s = 0; s <= samples; s++)
				{
					Vector2 p = Vector2.Lerp(a, b, s / (float)samples);
					bool covered = true;
					foreach (Poly roof in reaches) covered &= !roof.Inside(p.x, p.y);

					if (covered && runStart < 0) runStart = s;
					if (!covered || s == samples)
					{
						// Close the run at the last test that was still outside
						if (runStart >= 0)
						{
							int end = covered ? s : s - 1;
							if (end > runStart) Stretch(holder, Vector2.Lerp(a, b, runStart / (float)samples), Vector2.Lerp(a, b, end / (float)samples), -1, wallThick);
							runStart = -1;
						}
					}
				}
			}

			// Interior divisions
			for (int w = 0; interior && w < _wallA.Count; w++) Stretch(holder, _wallA[w], _wallB[w], w, 5f);

			// Where there is a floor above, the open side of each ground-floor stair gets a railing
			foreach (var stair in stairs)
			{
				// Only ground-floor flights that are not ladders, and only when a floor above
				// exists.
				if (!interior || _plans.Count < 2 || stair.ladder || stair.from != 0) continue;
				if (!Flight(stair, out Vector2 foot, out Vector2 ahead, out float along, out float ease)) continue;

				// The railing starts past half the flight, capped at 11, plus the ease and 1 more.
				// With along 30 and ease 2 it runs from 14 to 30; a flight too short for that gets
				// none.
				float cap = Mathf.Min(along * 0.5f, 11f) + ease + 1f;
				if (cap < along) Side(holder, (foot + ahead * cap) * Pixel, (foot + ahead * along) * Pixel, ease + 1f);
			}

			holder.SetActive(true);
			_wallsHolder = holder;
		}

		/// <summary>
		/// Keeps the part of a polygon lying at least `by` beyond the line through p, on the side n
		/// points to, walking its edges in order.
		/// </summary>
		private static List<Vector2> Clip(List<Vector2> poly, Vector2 p, Vector2 n, float by)
		{
			var output = new List<Vector2>();
			for (int i = 0; i < poly.Count; i++)
			{
				Vector2 a = poly[i];
				Vector2 b = poly[(i + 1) % poly.Count];
				// This is the signed distance beyond the line, less `by`, in units of n's length.
				// With p at the origin, n = (0, 1) and by = 2, an edge from (0, 5) to (0, -1)
				// keeps (0, 5) and adds the crossing (0, 2).
				float da = Vector2.Dot(a - p, n) - by;
				float db = Vector2.Dot(b - p, n) - by;
				if (da >= 0) output.Add(a);
				if (da * db < 0) output.Add(a + (b - a) * (da / (da - db)));
			}
			return output;
		}

		/// <summary>
		/// Walls along one side of a passage's course: the line is cut by the outline, and each span
		/// between a pair of crossings lies inside the footprint
		/// </summary>
		private void Sides(GameObject holder, Vector2 p, Vector2 dir)
		{
			var faces = new List<float>();
			for (int i = 0; i < _points.Count; i++)
			{
				Vector2 a = _points[i];
				Vector2 along = _points[(i + 1) % _points.Count] - a;
				float cross = dir.x * along.y - dir.y * along.x;
				// Outline edges parallel to the course never cross it.
				if (Mathf.Abs(cross) < 1e-4f) continue;

				Vector2 d = a - p;
				// t is where the course crosses this outline edge, as a fraction of the edge.
				// Leaving out 1 counts a corner shared by two edges only once. The value kept is
				// the distance along dir, which can be negative because the line runs both ways.
				float t = (d.x * dir.y - d.y * dir.x) / cross;
				if (t < 0f || t >= 1f) continue;
				faces.Add((d.x * along.y - d.y * along.x) / cross);
			}
			// Sorted crossings alternate entering and leaving, so with an odd count the last
			// crossing is unused.
			faces.Sort();

			// Between each pair of crossings we are inside, and that is where the wall goes
			for (int i = 0; i + 1 < faces.Count; i += 2)
				Side(holder, (p + dir * faces[i]) * Pixel, (p + dir * faces[i + 1]) * Pixel, 3f);
		}

		/// <summary>
		/// One edge as wall segments, broken where a way opening sits in it. Openings of other walls
		/// are skipped
		/// </summary>
		private void Stretch(GameObject holder, Vector2 a, Vector2 b, int which, float thick)
		{
			float length = Vector2.Distance(a, b);
			if (length < 0.5f) return;

			Vector2 along = (b - a) / length;

			// Gaps as [from..to] along this edge, collected and merged
			_gaps.Clear();

			foreach (var h in _holes)
			{
				// Without interior walls or passages the edge takes no gaps.
				if (!interior && !Passaged) break;
				Hole w = h;
				// Only ways, and only those of this wall, or of the shell for the outline
				if (!w.way) continue;
				// An inner wall takes only its own openings, and the outline (-1) only shell
				// openings.
				if (which >= 0 ? w.wall != which : w.wall >= 0) continue;

				float from = 0f, to = length;

				// Where the edge runs through the opening: within its width, and within reach of its
				// face, further out for the outline
				float into = thick + 6f + (which < 0 ? w.inset + 12f : 0f);
				Span(Vector2.Dot(a - w.at, w.along), Vector2.Dot(along, w.along), -w.wide * 0.5f, w.wide * 0.5f, ref from, ref to);
				Span(Vector2.Dot(a - w.at, w.faces.normalized), Vector2.Dot(along, w.faces.normalized), which < 0 ? -into : -(thick + 6f), thick + 6f, ref from, ref to);

				if (to > from) _gaps.Add((from, to));
			}

			_gaps.Sort((one, other) => one.Item1.CompareTo(other.Item1));
			float start = 0f;
			// Indoors each gap is widened by the wall thickness at both ends, because the edge
			// colliders carry that thickness as their radius and their rounded ends would
			// otherwise reach into the opening. With a length of 40, a thickness of 5 and one gap
			// from 10 to 20, walls run from 0 to 5 and from 25 to 40.
			float edge = interior ? thick : 0f;
			for (int s = 0; s <= _gaps.Count; s++)
			{
				float stop = s < _gaps.Count ? _gaps[s].Item1 - edge : length;
				if (stop - start > 1f) Side(holder, (a + along * start) * Pixel, (a + along * stop) * Pixel, thick);
				// Max keeps the start from moving backwards when gaps overlap, so overlapping gaps
				// act as one.
				if (s < _gaps.Count) start = Mathf.Max(start, _gaps[s].Item2 + edge);
			}
		}

		/// <summary>
		/// Where a line, given as a starting point and how far it moves for each step along it, stays
		/// inside one band: it only narrows the span the caller holds, so each limit and each band can
		/// be called in turn and what is left is the region all of them allow
		/// </summary>
		private static void Span(float v0, float dv, float low, float high, ref float from, ref float to)
		{
			// An empty span is marked by `to` falling below `from`.
			if (Mathf.Abs(dv) < 1e-5f)
			{
				// Not moving across the band, so it is either always inside or never
				if (v0 < low || v0 > high) to = from - 1f;
				return;
			}
			// From v0 -10, dv 1 and a band of -5 to 5, the span is narrowed to at most 5 to 15.
			float at1 = (low - v0) / dv;
			float at2 = (high - v0) / dv;
			from = Mathf.Max(from, Mathf.Min(at1, at2));
			to = Mathf.Min(to, Mathf.Max(at1, at2));
		}

		/// <summary>Takes this building's wall boxes out of the nav grid</summary>
		private void Unboxed()
		{
			foreach (int id in _boxes) NavGrid.RemoveBox(id);
			_boxes.Clear();
		}

		/// <summary>
		/// One wall segment in world units: an edge collider indoors, and a block for navigation - a
		/// box in the nav grid while playing, a carving nav block in the editor
		/// </summary>
		private void Side(GameObject holder, Vector2 a, Vector2 b, float thick)
		{
			if (interior)
			{
				var edge = holder.AddComponent<EdgeCollider2D>();
				edge.points = new Vector2[] { holder.transform.InverseTransformPoint(a), holder.transform.InverseTransformPoint(b) };
				edge.edgeRadius = thick * Pixel;
			}

			Vector2 span = b - a;
			float length = span.magnitude;
			// A segment shorter than 0.05 still gets its collider indoors, but no nav block.
			if (length < 0.05f) return;

			// Indoors the block is lengthened by the collider's radius at each end.
			float overlap = interior ? thick * 2f * Pixel : 0f;
			if (Application.isPlaying)
			{
				Vector2 dir = span / length;
				Vector2 half = dir * ((length + overlap) * 0.5f);
				Vector2 side = new Vector2(-dir.y, dir.x) * (Mathf.Max(0.3f, thick * 2f * Pixel) * 0.5f);
				Vector2 middle = (a + b) * 0.5f;
				Corners4[0] = middle - half - side;
				Corners4[1] = middle + half - side;
				Corners4[2] = middle + half + side;
				Corners4[3] = middle - half + side;
				int id = NavGrid.AddBox(Corners4, 4);
				// An id of 0 is not kept, so Unboxed never removes it.
				if (id != 0) _boxes.Add(id);
				return;
			}

			var block = new GameObject("Building Block") { hideFlags = HideFlags.DontSave };
			block.transform.SetParent(transform, false);
			block.transform.position = (a + b) * 0.5f;
			float angle = Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg;
			block.transform.rotation = Quaternion.Euler(-90f, 0f, 0f) * Quaternion.Euler(0f, -angle, 0f);
			_pieces.Add(block);

			var nav = block.AddComponent<NavBlock>();
			nav.shape = NavBlock.Shape.Box;
			nav.center = Vector3.zero;
			nav.size = new Vector3(length + overlap, 2f, Mathf.Max(0.3f, thick * 2f * Pixel));
			nav.carving = true;
			nav.carveOnlyStationary = true;
		}

		/// <summary>True where a point is inside or close to a building's shell, or under the course
		/// over one of its tunnelled ways. On the main thread only the buildings on the point's row
		/// are walked.</summary>
		public static bool Bare(Vector2 at)
		{
			// The row cache is static and keyed on Time.frameCount, a main-thread Unity call, so
			// any other thread walks every building. So does any call made before the main thread
			// id is recorded.
			var near = _mainThread >= 0 && System.Threading.Thread.CurrentThread.ManagedThreadId == _mainThread ? BareRowOf(at.y) : All;

			for (int a = 0; a < near.Count; a++)
			{
				Building b = near[a];
				// The standing box is in world units, while shells are tested after dividing by
				// Pixel.
				if (b == null || b._base == null || !b._standsIn.Contains(at)) continue;

				Vector2 p = at / Pixel;
				Poly home = b._shells.Count > 0 ? b._shells[0].poly : b._base;
				if (home.Inside(p.x, p.y)) return true;

				// Just outside the shell still counts
				home.Nearest(p.x, p.y, out float gap, out float _, out Vector2 __);
				if (gap < 6f) return true;

				// Under the course over a tunnelled way in the shell
				if (b._ground == null) continue;

				foreach (Hole w in b._ground.holes)
				{
					if (!w.way || w.wall >= 0) continue;

					Vector2 off = p - w.at;
					float beyond = Mathf.Abs(Vector2.Dot(off, w.along));
					float into = Vector2.Dot(off, w.faces);
					// The depth grows with how far the building is raised
					float under = PeekNear + Mathf.CeilToInt(b._raise / 5f) * 4f;
					// A point counts within half the width plus 5 sideways, and from 2 behind the
					// face to that depth.
					if (beyond < w.wide * 0.5f + 5f && into > -2f && into < under) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The buildings whose standing box spans a row, cached for the frame as long as the row and
		/// the standing boxes stay the same
		/// </summary>
		private static List<Building> BareRowOf(float y)
		{
			int frame = Time.frameCount;
			// A different row in the same frame rebuilds, and so does enabling any building.
			if (frame == _bareRowFrame && _bareRowChanges == _standsChanges && y == _bareRowY) return BareRow;

			BareRow.Clear();
			for (int a = 0; a < All.Count; a++)
			{
				Building b = All[a];
				// The lower edge is inclusive and the upper exclusive.
				if (!ReferenceEquals(b, null) && y >= b._standsIn.yMin && y < b._standsIn.yMax) BareRow.Add(b);
			}

			_bareRowFrame = frame;
			_bareRowChanges = _standsChanges;
			_bareRowY = y;
			return BareRow;
		}

		/// <summary>The level that is currently shown</summary>
		public int ShownLevel { get { return _shownLevel; } }

		/// <summary>
		/// Openings in one level, in world units
		/// </summary>
		public void GapsOf(int level, List<WallHole> into)
		{
			into.Clear();

			Plan plan = PlanOf(level);
			if (plan == null) return;

			foreach (Hole h in plan.holes)
			{
				// Tunnelled openings are left out; a way counts as a door
				if (h.tunnel) continue;

				into.Add(new WallHole
				{
					at = h.at * Pixel,
					along = h.along,
					wide = h.wide * Pixel,
					sill = h.bottom * Pixel,
					tall = h.tall * Pixel,
					door = h.door || h.way,
					outside = h.wall < 0,
				});
			}
		}

		/// <summary>
		/// The stairs and ladders of this building in world units, with their half width scaled by the
		/// building's scale
		/// </summary>
		public void WaysOf(List<FloorWay> into)
		{
			into.Clear();

			// Only the x scale sets the width.
			float scale = Mathf.Abs(transform.lossyScale.x);
			foreach (Stair stair in stairs)
			{
				if (stair == null) continue;

				into.Add(new FloorWay
				{
					foot = World(stair.foot),
					head = World(stair.head),
					half = stair.width * scale * 0.5f,
					ladder = stair.ladder,
					from = stair.from,
				});
			}
		}

		/// <summary>The building, level and room a character stands in, judged at their feet. True
		/// only when a room was found</summary>
		public static bool SoundWhere(Character who, out Building building, out int level, out int room)
		{
			building = null;
			level = room = -1;
			if (who == null) return false;

			// The feet rather than the transform
			Vector2 feet = new(who.transform.position.x, who.GroundY);
			foreach (Building home in All)
			{
				// The first building whose box holds the feet and that finds the character's level
				// decides, even when it then finds no room.
				if (home == null || !home.interior || home._base == null || home._plans.Count == 0 || !home._standsIn.Contains(feet)) continue;

				int upstairs = home.LevelOf(who);
				if (upstairs < 0) continue;

				building = home;
				level = upstairs;
				room = home.SoundRoomAt(upstairs, feet);
				return room >= 0;
			}
			return false;
		}

		/// <summary>The building and ground-floor room a point is in. True only when a room was
		/// found</summary>
		public static bool SoundWhere(Vector2 feet, out Building building, out int level, out int room)
		{
			building = null;
			level = room = -1;

			foreach (Building home in All)
			{
				if (home == null || !home.interior || home._base == null || home._plans.Count == 0 || !home._standsIn.Contains(feet)) continue;

				Vector2 p = feet / Pixel;
				// Only the ground floor is searched.
				if (!home._base.Inside(p.x, p.y)) continue;

				building = home;
				level = 0;
				room = home.SoundRoomAt(0, feet);
				return room >= 0;
			}
			return false;
		}

		/// <summary>Which room of one floor a point is in, searching outward in rings around it for
		/// the nearest cell that belongs to a room</summary>
		private int SoundRoomAt(int level, Vector2 world)
		{
			Plan plan = PlanOf(level);
			if (plan == null || plan.roomOf == null) return -1;

			Vector2 at = world / Pixel;
			for (int reach = 0; reach <= 14; reach += 2)
				for (int dz = -reach; dz <= reach; dz += 2)
					for (int dx = -reach; dx <= reach; dx += 2)
					{
						// Only cells on the ring at exactly this reach are tested, two cells
						// apart, so odd offsets are never looked at and the search ends 14 cells
						// out. The first hit in ring order wins, which need not be the nearest in
						// straight distance.
						if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != reach) continue;

						int cx = Mathf.FloorToInt(at.x) + dx - plan.rx0;
						int cz = Mathf.FloorToInt(at.y) + dz - plan.ry0;
						if (cx < 0 || cz < 0 || cx >= plan.rw || cz >= plan.rh) continue;

						int room = plan.roomOf[cz * plan.rw + cx];
						if (room >= 0) return room;
					}
			return -1;
		}

		/// <summary>The acoustics of one room: its area, its edge, the height to the ceiling above it,
		/// and how much its walls and floor absorb and pass. An unknown room gets the defaults</summary>
		public SoundRoom SoundOf(int level, int room)
		{
			Plan plan = PlanOf(level);
			// These defaults come back for an unknown level or room, so WallPass gives 0.05 on a
			// floor without room 0.
			var asked = new SoundRoom { area = 12f, height = 2.5f, edge = 14f, wallAbsorb = 0.05f, floorAbsorb = 0.1f, wallPass = 0.05f };
			if (plan == null || plan.roomOf == null || room < 0 || room >= plan.roomCount) return asked;

			// Room sizes are counted once per build rather than on every sound
			if (!_roomSizes.TryGetValue(level, out var note) || note.Item1 != _built || note.Item2 == null || note.Item2.Length != plan.roomCount)
				_roomSizes[level] = note = (_built, CountRooms(plan, out var counted), counted);

			// Area is the cell count times Pixel squared, never below 1; the edge is the edge cell
			// count times Pixel, never below 4.
			asked.area = Mathf.Max(1f, note.Item2[room] * Pixel * Pixel);
			asked.edge = Mathf.Max(4f, note.Item3[room] * Pixel);

			// From this floor up to the next one, or to the top of the shell
			int shell = _volume != null ? Mathf.RoundToInt(_volume.height * _scale) : plan.up + 80;
			// The next floor's height, else the volume height scaled and rounded, else 80 above
			// this floor.
			int ceiling = level + 1 < _plans.Count ? _plans[level + 1].up : shell;
			asked.height = Mathf.Max(1.2f, (ceiling - plan.up) * Pixel);

			// What this floor's walls are made of: the upper wall where that is split off, else the wall
			Wall made = upperFrom > 0.01f && plan.up >= shell * upperFrom ? upperWall : wall;
			// With a shell of 100 and upperFrom 0.5, floors starting at 50 or above use the upper
			// wall.
			asked.wallAbsorb = Absorbs(made);
			asked.wallPass = Passes(made);

			asked.floorAbsorb = plan.floor == Floor.Flagstones ? 0.02f : plan.floor == Floor.Earth ? 0.15f : 0.1f;
			return asked;
		}

		/// <summary>How much of a sound a wall of this material absorbs</summary>
		private static float Absorbs(Wall made)
		{
			switch (made)
			{
				case Wall.RoughStone: return 0.03f;
				case Wall.PaleStone: return 0.04f;
				case Wall.Brick: return 0.04f;
				case Wall.Planks: return 0.10f;
				case Wall.Logs: return 0.12f;
				default: return 0.15f;
			}
		}

		/// <summary>How much of a sound a wall of this material lets through</summary>
		private static float Passes(Wall made)
		{
			switch (made)
			{
				case Wall.RoughStone: return 0.02f;
				case Wall.PaleStone: return 0.03f;
				case Wall.Brick: return 0.035f;
				case Wall.Planks: return 0.12f;
				case Wall.Logs: return 0.07f;
				default: return 0.15f;
			}
		}

		/// <summary>Cells of each room, and how many of its cells sit at the grid's border or next to
		/// a different room
		/// </summary>
		private static int[] CountRooms(Plan plan, out int[] edges)
		{
			int[] cells = new int[plan.roomCount];
			edges = new int[plan.roomCount];
			int[] grid = plan.roomOf;
			int wide = plan.rw, high = plan.rh;

			// The border tests come first, so the neighbour lookups after them short-circuit
			// before stepping outside the grid.
			for (int cz = 0; cz < high; cz++)
				for (int cx = 0; cx < wide; cx++)
				{
					int room = grid[cz * wide + cx];
					if (room < 0 || room >= cells.Length) continue;

					cells[room]++;

					// A cell on the border of the grid counts as an edge
					if (cx == 0 || cz == 0 || cx == wide - 1 || cz == high - 1 ||
						grid[cz * wide + cx - 1] != room || grid[cz * wide + cx + 1] != room ||
						grid[(cz - 1) * wide + cx] != room || grid[(cz + 1) * wide + cx] != room) edges[room]++;
				}

			return cells;
		}

		/// <summary>The ways sound leaves a room: its openings into neighbouring rooms or outside, by
		/// whether a door is shut or by what fills the opening and how large it is, and the stairs to
		/// the floor above or below</summary>
		public void SoundWays(int level, int room, List<SoundWay> into)
		{
			into.Clear();

			Plan plan = PlanOf(level);
			if (plan == null || plan.sides == null || room < 0 || room >= plan.sides.Length) return;

			foreach (Border side in plan.sides[room])
			{
				if (side.hole < 0 || side.hole >= plan.holes.Count) continue;

				Hole h = plan.holes[side.hole];
				// An opening in an inner wall with no room on its far side is left out; only shell
				// openings lead outside.
				if (side.other < 0 && h.wall >= 0) continue;

				float gain, cutoff;
				if (h.door)
				{
					// Open as soon as any of its leaves is open
					bool shut = true;
					// A door counts as shut unless a leaf is registered for it and at least one
					// leaf is open, so a door with no leaves hung passes sound as shut.
					if (plan.leaves.TryGetValue(side.hole, out List<SwingingGate> hung)) foreach (SwingingGate leaf in hung) if (leaf != null && !leaf.Shut) shut = false;
					gain = shut ? 0.16f : 1f;
					cutoff = shut ? 900f : 22000f;
				}
				else switch (h.filling)
				{
					case WorldLight.HeightVolume.Opening.Filling.WolfLoop:
					case WorldLight.HeightVolume.Opening.Filling.Loop:
					case WorldLight.HeightVolume.Opening.Filling.Bars:
						gain = 0.2f;
						cutoff = 1200f;
						break;

					case WorldLight.HeightVolume.Opening.Filling.Glass:
						gain = 0.3f;
						cutoff = WallDoorTough;
						break;

					default:
						gain = 1f;
						cutoff = 22000f;
						break;
				}

				// Scaled by how large the opening is: a small one passes less and cuts off lower
				float open = Mathf.Clamp01(h.wide * h.tall * Pixel * Pixel / 1.6f);
				gain *= Mathf.Lerp(0.45f, 1f, open);
				cutoff = Mathf.Min(cutoff, Mathf.Lerp(5000f, 22000f, open));
				// A way outside is given level 0 whatever floor the room is on.
				into.Add(new SoundWay { room = side.other, level = side.other >= 0 ? level : 0, at = h.at * Pixel, gain = gain, cutoff = cutoff });
			}

			// A stair joins the room at its foot to the room at its head on the floor above
			foreach (Stair stair in stairs)
			{
				if (stair.from != level && stair.from + 1 != level) continue;

				Vector2 foot = World(stair.foot);
				Vector2 head = World(stair.head);
				int from = SoundRoomAt(stair.from, foot);
				int to = SoundRoomAt(stair.from + 1, head);
				// Both ends must land in a room, or the stair carries no sound.
				if (from < 0 || to < 0) continue;

				if (level == stair.from && room == from) into.Add(new SoundWay { room = to, level = stair.from + 1, at = (foot + head) * 0.5f, gain = 0.75f, cutoff = 6000f });
				else if (level == stair.from + 1 && room == to) into.Add(new SoundWay { room = from, level = stair.from, at = (foot + head) * 0.5f, gain = 0.75f, cutoff = 6000f });
			}
		}

		/// <summary>What a wall on this floor lets through</summary>
		public float WallPass(int level)
		{
			return SoundOf(level, 0).wallPass;
		}

		public bool JoinedTo(Building other)
		{
			return other != null && _linked.Contains(other);
		}

		public Floor FloorOf(int level)
		{
			// Level 0, and any level past the list, use the building's own floor.
			return level > 0 && level <= levels.Count ? levels[level - 1].floor : floor;
		}

		/// <summary>The passage's top in world units.</summary>
		private float TopOf(Passage passage)
		{
			return passage.top * Mathf.Abs(Lossy.y);
		}

		/// <summary>
		/// Raised when a building has settled.
		/// </summary>
		public static event System.Action<Building> Settled;

		/// <summary>Raised when a building is gone</summary>
		public static event System.Action<Building> Gone;

		private void OnEnable()
		{
			using var _ = BuildTimes.Time("Building.OnEnable");

			Primed.Remove(this);
			_drawGen++;
			_volume = GetComponent<WorldLight.HeightVolume>();

			// Rebuild when water, rock or growth around the building changes
			WaterArea.Laid += OnWaterLaid;
			Cliff.Laid += OnRockLaid;
			Overgrowth.Laid += OnGrowthLaid;

			// Re-enabling never lists a building twice.
			if (!All.Contains(this)) All.Add(this);
			// Invalidates BareRowOf's cache.
			_standsChanges++;

			Kit();
			_stale = false;

			// While the build queue is running, build now; otherwise prime and queue the build
			if (BuildQueue.Running) Build();
			else
			{
				Prime();
				// The build may run after the building is destroyed or disabled.
				BuildQueue.Ask(this, 1, () => { if (this != null && isActiveAndEnabled) Build(); });
			}
		}

		private void OnValidate()
		{
			// Cannot build here - the next settling will pick it up
			_stale = true;
		}

		private void Reset()
		{
			_volume = GetComponent<WorldLight.HeightVolume>();
			Kit();
		}

		private void Kit()
		{
		}

		/// <summary>
		/// Rock laid or taken away under the building: rebuild, but only when the ground height at its
		/// middle really moved
		/// </summary>
		private void OnRockLaid(Cliff rock)
		{
			if (this == null || !isActiveAndEnabled || rock == null || !rock.Bounds.Overlaps(_standsIn)) return;
			// A height change under 0.01 from _lift needs no rebuild.
			if (Mathf.Abs(Cliff.HeightAt(_middle * Pixel) - _lift) < 0.01f) return;

			Later.Do(this, 2, 0.4f, () => { if (this != null && isActiveAndEnabled) Build(); });
		}

		/// <summary>Growth laid over the building's area: rebuild what is around it
		/// </summary>
		private void OnGrowthLaid(Rect around)
		{
			if (this == null || !isActiveAndEnabled || !around.Overlaps(_standsIn)) return;
			Later.Do(this, 1, 0.4f, RebuiltForAround);
		}

		/// <summary>Water reshaped over the building's area: rebuild what is around it, only for a
		/// building with moss
		/// </summary>
		private void OnWaterLaid(WaterArea area)
		{
			if (this == null || !isActiveAndEnabled || moss <= 0f || area == null || !area.Reshaped(_standsIn)) return;
			Later.Do(this, 1, 0.4f, RebuiltForAround);
		}

		/// <summary>A hash of everything about this shell's shape: the outline and its heights, the
		/// roof, the overhang, the upper floors and the scale. Not its position.</summary>
		private int ShapeSignature()
		{
			_volume.WorldPoints(Outline);
			int hash = (int)_volume.shape * 31 + _volume.height.GetHashCode();
			hash = hash * 31 + (int)_volume.roof;
			hash = hash * 31 + _volume.roofRise.GetHashCode();
			hash = hash * 31 + _volume.roofPeak.GetHashCode();
			hash = hash * 31 + _volume.MaxOverhang.GetHashCode();
			hash = hash * 31 + raised * 7 + jetty * 131 + (hoarding ? 1 : 0) + (joinsRoofs ? 2 : 0);
			hash = hash * 31 + upperFrom.GetHashCode();
			hash = hash * 31 + Lossy.GetHashCode();
			// The outline is rounded to 1/32 unit, and the arithmetic wraps on overflow.
			foreach (Vector2 p in Outline) hash = (hash * 31 + Mathf.RoundToInt(p.x * 32f)) * 31 + Mathf.RoundToInt(p.y * 32f);
			for (int i = 0; i < _volume.pointRises.Count; i++) hash = hash * 31 + _volume.pointRises[i].GetHashCode();
			return hash;
		}
	}
}
