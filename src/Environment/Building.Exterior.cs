/*
 * Turns a building's outlines and drawn slices into what is seen and touched outside it. Finish
 * runs once the slices exist: Realized makes the sprites, the height volume is filled in, and then
 * interior or tunnels, light plan and arrow-slit openings, hanging, walls, upper storeys, ground
 * repaint, grass, ivy, spouts and the Rebuilt event follow in that order. Public queries answer
 * how to sort feet, where to sink, which rooms lie where and whether a point is covered. CutFill
 * and InsideCut keep fade values that feed Stubbed, while every made GameObject goes into _pieces
 * and made assets go into _made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Core.Enums;
using UI;
using Input = UnityEngine.Input;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using WorldLight;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Environment
{
	public partial class Building
	{
		// Joins whatever outlines overlap into one wall: the outlines are rasterized on a
		// unit grid, and the outer edge of the filled cells is traced and simplified.
		static Poly Union(List<Poly> outlines)
		{
			// The bounding box starts from the first outline, so at least one outline is required.
			Vector2 low = outlines[0].low, high = outlines[0].high;
			foreach (Poly outline in outlines)
			{
				low = Vector2.Min(low, outline.low);
				high = Vector2.Max(high, outline.high);
			}
			// The grid is padded by a cell on every side so filled cells never touch its border.
			// For example, low.x 0.3 and high.x 4.6 give left -1 and width 5 + 2 + 1 = 8, which
			// covers cells -1 to 6.
			int left = Mathf.FloorToInt(low.x) - 1, bottom = Mathf.FloorToInt(low.y) - 1;
			int width = Mathf.CeilToInt(high.x) + 2 - left, height = Mathf.CeilToInt(high.y) + 2 - bottom;
			bool[] inside = new bool[width * height];
			// Cells outside the grid count as empty, so filled cells on the rim still get edges on
			// that side.
			bool In(int x, int y)
			{
				return x >= 0 && y >= 0 && x < width && y < height && inside[y * width + x];
			}
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					foreach (Poly outline in outlines)
					{
						// A cell is filled when its centre lies inside any outline, and the first
						// outline that holds it ends the search.
						if (outline.Inside(left + x + 0.5f, bottom + y + 0.5f)) { inside[y * width + x] = true; break; }
					}
				}
			}
			// Maps each grid corner to the next one along the boundary. Each edge runs with its
			// filled cell on the left, so the boundary goes anticlockwise round filled areas.
			var edge = new Dictionary<Vector2Int, Vector2Int>();
			// A corner shared by two cells touching only diagonally starts two edges; the second
			// is kept here.
			var saddle = new Dictionary<Vector2Int, Vector2Int>();
			void Link(Vector2Int from, Vector2Int to)
			{
				if (edge.ContainsKey(from)) saddle[from] = to;
				else edge[from] = to;
			}
			// Rows are scanned upward, so start is the lower-left corner of the lowest filled cell
			// with an empty cell below it. If no cell is filled, start stays at (-1, -1) and no
			// corners are traced.
			var start = new Vector2Int(-1, -1);
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					if (!In(x, y)) continue;
					if (!In(x, y - 1)) { Link(new Vector2Int(x, y), new Vector2Int(x + 1, y)); if (start.x < 0) start = new Vector2Int(x, y); }
					if (!In(x + 1, y)) Link(new Vector2Int(x + 1, y), new Vector2Int(x + 1, y + 1));
					if (!In(x, y + 1)) Link(new Vector2Int(x + 1, y + 1), new Vector2Int(x, y + 1));
					if (!In(x - 1, y)) Link(new Vector2Int(x, y + 1), new Vector2Int(x, y));
				}
			}
			var corners = new List<Vector2>();
			Vector2Int cursor = start, heading = Vector2Int.right;
			// The cap of four edges per cell bounds the walk. Only the boundary loop through start
			// is followed, so separate pieces or holes elsewhere add no corners.
			for (int n = 0; n < width * height * 4 && edge.TryGetValue(cursor, out Vector2Int onto); n++)
			{
				// Every unit corner is recorded, including those on straight runs, and the whole
				// list goes to Simplified with a tolerance of 0.8.
				corners.Add(new Vector2(left + cursor.x, bottom + cursor.y));
				Vector2Int next = onto;
				// At a corner with two edges, the one turning left from the way in is taken.
				if (saddle.TryGetValue(cursor, out Vector2Int other) && other - cursor == new Vector2Int(-heading.y, heading.x)) next = other;
				heading = next - cursor;
				cursor = next;
				if (cursor == start) break;
			}
			return Poly.Of(Simplified(corners, 0.8f), false);
		}

		// Light openings for the arrow slits of stone storeys: one small opening per slit,
		// set a little inside the wall and reaching through it.
		void Loops()
		{
			// Openings are cleared first so that a rebuild does not add to the old ones. Buildings
			// without slits, walked-on buildings and buildings without an interior end up with
			// none.
			_volume.madeOpenings.Clear();
			if (!arrowSlits || walkedOn || !interior) return;
			// The absolute world scale, kept above zero, is later divided into the sizes to turn
			// them into local units.
			Vector2 lossless = new Vector2(Mathf.Max(0.0001f, Mathf.Abs(Lossy.x)), Mathf.Max(0.0001f, Mathf.Abs(Lossy.y)));
			foreach (Shell piece in _shells)
			{
				if (piece.kind is not (Storey.Lower or Storey.Upper)) continue;
				if (!Stone(piece.wall)) continue;
				// The last shell runs up to the wall top, and the others stop at their own v1.
				int cap = piece.Last ? _wallTop : piece.v1;
				// from is the run length stored at index points.Count, taken as the full length
				// round the wall loop.
				float from = piece.poly.run[piece.poly.points.Count];
				var levels = new HashSet<int>();
				// Heights are probed every 2 units to find slit bottoms. Any within 8 of the
				// storey's bottom or top are dropped, and the set merges repeats.
				for (int v = piece.v0; v < cap; v += 2)
				{
					if (!SlitNear(piece, 0, v, cap, true, out _, out int at)) continue;
					if (at < piece.v0 + 8 || at >= cap - 8) continue;
					levels.Add(at);
				}
				foreach (int bottom in levels)
				{
					var spots = new HashSet<int>();
					// At each slit level the wall is probed every 11 units, and spots keeps one
					// slit per rounded position.
					for (float along = 0; along < from; along += 11)
					{
						if (!SlitNear(piece, along, bottom, cap, true, out float at, out _)) continue;
						if (at < 0 || at >= from || !spots.Add(Mathf.RoundToInt(at))) continue;
						Vector2 wall = piece.poly.PointAt(at);
						piece.poly.Nearest(wall.x, wall.y, out _, out _, out Vector2 normal);
						Vector2 tangent = new Vector2(-normal.y, normal.x);
						// The opening is centred 6 units against the normal that Nearest returns
						// at the slit's point.
						Vector2 center = (wall - normal * 6) * Pixel;
						// The half-size is 1.5 along the wall and 8 across it. For a wall running
						// along x, that gives (1.5, 8) times Pixel, or a 3 by 16 opening before
						// the division by scale.
						Vector2 reach = (new Vector2(Mathf.Abs(tangent.x), Mathf.Abs(tangent.y)) * 1.5f + new Vector2(Mathf.Abs(normal.x), Mathf.Abs(normal.y)) * 8) * Pixel;
						Vector2 middle = LocalOf(center);
						_volume.madeOpenings.Add(new HeightVolume.Opening
						{
							name = "Loop", center = middle,
							size = new Vector2(reach.x * 2 / lossless.x, reach.y * 2 / lossless.y),
							bottom = (bottom - 7) / _scale, top = (bottom + 7) / _scale,
						});
					}
				}
			}
		}

		// For a building walked on, water spouts every 128 pixels along its line, out past
		// the outline on either side wherever the nearest wall there has a parapet.
		void Spouted()
		{
			// Runs only in play mode, with a line of at least three points, run lengths and
			// parapet flags.
			if (!spouts || !walkedOn || !Application.isPlaying || line == null || lineRun == null || line.Length < 3 || _parapet == null) return;
			// Because the range is taken between the second and second-to-last run values, no
			// spout lands on the first or last segment.
			float low = lineRun[1] / Pixel, high = lineRun[lineRun.Length - 2] / Pixel;
			for (float place = SpoutAt(low); place < high; place += 128)
			{
				if (place < low) continue;
				int at = 0;
				while (at + 2 < line.Length && lineRun[at + 1] < place * Pixel) at++;
				// For example, run values 10 and 20 with place times Pixel at 14 give a fraction
				// of 0.4 along that segment.
				float fraction = Mathf.InverseLerp(lineRun[at], lineRun[at + 1], place * Pixel);
				Vector2 spot = Vector2.Lerp(line[at], line[at + 1], fraction);
				Vector2 along = (line[at + 1] - line[at]).normalized, into = new Vector2(-along.y, along.x);
				// Out past the outline on each side of the line.
				for (int side = -1; side <= 1; side += 2)
				{
					Vector2 mouth = spot;
					// Steps one pixel at a time sideways, for at most 200 steps, until the point
					// leaves the base outline. The world position is divided by Pixel for the
					// test.
					for (int step = 0; step < 200 && _base.Inside(mouth.x / Pixel, mouth.y / Pixel); step++) mouth += into * (side * Pixel);
					_base.Nearest(mouth.x / Pixel, mouth.y / Pixel, out float _, out _, out _, out int edge);
					// Spouts only go on a nearest wall whose parapet flag is set.
					if (edge < 0 || edge >= _parapet.Length || !_parapet[edge]) { continue; }
					// Kept in _pieces with the other made objects and marked so that it is not
					// saved.
					var spout = new GameObject("Building Spout Water") { hideFlags = HideFlags.DontSave };
					spout.transform.SetParent(transform, false);
					_pieces.Add(spout);
					// Poured from 17 pixels below the wall top, above the building's lift, facing
					// outward on this side.
					spout.AddComponent<SpoutWater>().Pour(mouth, _lift + (_wallTop - 17) * Pixel, into * side, _made);
				}
			}
		}

		// Ivy over the building's outward faces, as much as its overgrowth asks for; vines
		// grown ahead of time are realized instead.
		void Overgrown()
		{
			if (overgrowth <= 0) return;
			// Outside play mode or when headless, no ivy grows and any vines grown ahead are
			// dropped.
			if (!Application.isPlaying || Core.Headless.Active) { _vinesAhead = null; return; }
			// Vines grown ahead are realized once and then cleared, so a later rebuild grows anew.
			if (_vinesAhead is not null)
			{
				_vines = VineGrower.Realize(_vinesAhead, transform, _pieces, _made, "Building Vine");
				_vinesAhead = null;
				return;
			}
			var faces = new List<(Vector2 at, Vector2 along, Vector2 normal)>();
			if (!Faces(faces, out float high, out float lift)) return;
			// The grower's numbers scale with overgrowth. At 1 they are 1.4, 0.95, 0.04 and 0.25,
			// and at 0.5 they are 0.7, 0.675, 0.02 and 0.125.
			var grower = new VineGrower(VineSeed, overgrowth * 1.4f,
				Mathf.Lerp(0.4f, 0.95f, overgrowth), 0.9f,
				0.04f * overgrowth, overgrowth * 0.25f,
				_ => 1, transform, _pieces, _made, "Building Vine");
			foreach (var face in faces) grower.Face(this, face.at, face.along, high, lift);
			_vines = grower.grown;
		}

		/// <summary>
		/// The smaller of the over-stub and inside fades.
		/// </summary>
		public float StubShown => Mathf.Min(_overShown, _insideShown);
		public bool SeenInto => _within == 1;

		// Each wall of the outline that faces down, as a segment in world units and its
		// outward normal, skipping walls against a neighbour; plus the wall's height and lift.
		public bool Faces(List<(Vector2 at, Vector2 along, Vector2 normal)> into, out float high, out float lift)
		{
			// Faces are reported only once the building has sprites in _seen.
			return Faces(into, out high, out lift, _seen.Count > 0);
		}

		bool Faces(List<(Vector2 at, Vector2 along, Vector2 normal)> into, out float high, out float lift, bool shown)
		{
			// high and lift are set even when the method returns false.
			high = _wallTop * Pixel;
			lift = _lift;
			if (_base == null || _base.points.Count < 3 || !shown) return false;
			List<Vector2> loop = _base.points;
			for (int i = 0; i < loop.Count; i++)
			{
				Vector2 a = loop[i], b = loop[(i + 1) % loop.Count], run = b - a;
				// Edges shorter than 2 units (squared length below 4) are skipped.
				if (run.sqrMagnitude < 4) continue;
				Vector2 middle = (a + b) * 0.5f;
				Vector2 away = new Vector2(run.y, -run.x).normalized;
				// The side normal is flipped if a point 1.5 out lands inside, so away points
				// outward whichever way the loop winds.
				if (_base.Inside(middle.x + away.x * 1.5f, middle.y + away.y * 1.5f)) away = -away;
				// Only faces whose normal has y at or below -0.2 are kept. A normal of (0.99,
				// -0.1) is skipped.
				if (away.y > -0.2f) continue;
				if (_neighbours.Count > 0 && OnTheirs(middle + away * 3)) continue;
				// The second value is the end point b in world units, not a direction.
				into.Add((a * Pixel, b * Pixel, away));
			}
			return true;
		}

		// The line to sort feet against: the highest front or wing sprite at or below the
		// feet, the first such sprite when the building is walked on, else the feet's own.
		public float SortedAt(Vector2 foot)
		{
			float best = float.MinValue;
			foreach (var seen in _seen)
			{
				// Sprites whose names start with neither "Building Front" nor "Building Wing" are
				// skipped.
				if (seen == null || !seen.name.StartsWith("Building Front") && !seen.name.StartsWith("Building Wing")) continue;
				float y = seen.transform.position.y;
				// A walked-on building returns the first front or wing sprite, whatever the feet.
				if (walkedOn) return y;
				// The 0.0625 tolerance lets a line just above the feet still count.
				if (y <= foot.y + 0.0625f && y > best) best = y;
			}
			return best > float.MinValue ? best : foot.y;
		}

		public float SunkUnder(Vector2 world)
		{
			return SinkAt(world.x / Pixel, world.y / Pixel);
		}

		// One of the sink points spread evenly round the outline, in world units.
		public bool SinkFoot(int index, out Vector2 foot)
		{
			foot = default;
			if (_base == null || sink.Count == 0 || _base.Perimeter <= 0) return false;
			// Sink points are spaced evenly by perimeter. With 4 sink entries and a perimeter of
			// 100, index 1 lands 25 along the outline.
			foot = _base.PointAt(_base.Perimeter * index / sink.Count) * Pixel + Vector2.up * _lift;
			return true;
		}

		public Rect StandsIn => _standsIn;

		public bool Covers(Vector2 world)
		{
			// The stand rectangle is a cheap test made before the polygon test.
			if (_base == null || !_standsIn.Contains(world)) return false;
			Vector2 at = world / Pixel;
			return _base.Inside(at.x, at.y);
		}

		// Darkens what shows beneath the buildings over this one while their stubs are cut away.
		void CutFill()
		{
			// shown becomes the smallest over-stub fade among stubbed buildings beneath. shape
			// hashes their stubs with their indices, and 17 means none is stubbed.
			float shown = 1;
			int shape = 17;
			for (int i = 0; i < _under.Count; i++)
			{
				Building under = _under[i];
				if (under == null || under.stub < 0) continue;
				shown = Mathf.Min(shown, under._overShown);
				shape = shape * 31 + under.stub + i;
			}
			if (shape == 17 || _underOf == null) return;
			// The fill image is remade only when the stub set changes while it is still partly
			// faded.
			if (_cutFillShape != shape && shown < 1)
			{
				_cutFillShape = shape;
				MakeCutFill();
			}
			if (_cutFill == null) return;
			Color color = Color.black;
			// Alpha is the inverse of the fade. At shown 0.25 the fill is black at 0.75 and is
			// disabled once nearly clear.
			color.a = 1 - shown;
			_cutFill.color = color;
			_cutFill.enabled = color.a > 0.001f;
		}

		void MakeCutFill()
		{
			if (_cutFill != null) Kill(_cutFill.gameObject);
			_cutFill = null;
			int width = _underAt.width, height = _underAt.height;
			var pixels = new Color32[width * height];
			int minX = width, minY = height, maxX = -1, maxY = -1;
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					// _underOf stores owner index plus one, with 0 meaning no building beneath.
					int owner = _underOf[y * width + x] - 1;
					if (owner < 0 || owner >= _under.Count || _under[owner] == null || _under[owner].stub < 0) continue;
					// Pixels at or below the owner's back line raised by its stub height stay
					// clear.
					if (_underAt.y + y <= _underBack[owner * width + x] + _under[owner].stub) continue;
					pixels[y * width + x] = new Color32(0, 0, 0, 255);
					minX = Mathf.Min(minX, x);
					minY = Mathf.Min(minY, y);
					maxX = Mathf.Max(maxX, x);
					maxY = Mathf.Max(maxY, y);
				}
			}
			// With no darkened pixel, no sprite is made and _cutFill stays null.
			if (maxX < 0) return;
			int croppedWidth = maxX - minX + 1, croppedHeight = maxY - minY + 1;
			var cropped = new Color32[croppedWidth * croppedHeight];
			for (int row = 0; row < croppedHeight; row++)
				Array.Copy(pixels, (minY + row) * width + minX, cropped, row * croppedWidth, croppedWidth);
			Vector2 at = new Vector2(_underAt.x + minX, _cutFillFront);
			// The pivot is placed on the front line, so the fill sorts there rather than at its
			// own bottom.
			_cutFill = Drawn("Cut Fill", cropped, croppedWidth, croppedHeight, at * Pixel, new Vector2(0, _cutFillFront - (_underAt.y + minY)), 0, null, false);
			_cutFill.sortingLayerName = "Default";
			_cutFill.spriteSortPoint = SpriteSortPoint.Pivot;
		}

		public int RoomCountOf(int level)
		{
			return this.On(level, () => _roomCount, 0);
		}

		public bool RoomGrid(int level, out int[] rooms, out RectInt frame)
		{
			Plan plan = PlanOf(level);
			rooms = plan?.roomOf;
			// Without a plan for the level, rooms is null and frame is empty.
			frame = plan == null ? default : new RectInt(plan.rx0, plan.ry0, plan.rw, plan.rh);
			return rooms != null;
		}

		public Vector2 RoomMiddle(int level, int room)
		{
			return this.On<Vector2>(level, () => RoomMiddle(room), Position);
		}

		public int RoomCount => _ground == null ? 0 : _ground.roomCount;

		public bool RoomGrid(out int[] rooms, out RectInt frame)
		{
			return RoomGrid(0, out rooms, out frame);
		}

		public int Version => _built;

		public Vector2 RoomMiddle(int room)
		{
			// An out-of-range room or missing middles falls back to the building's position.
			if (room < 0 || _middles == null || room >= _middles.Length) return Position;
			return _middles[room] * Pixel;
		}

		public bool LadderOff(Stair stair, out Vector2 way)
		{
			return _offTo.TryGetValue(stair, out way);
		}

		/// <summary>
		/// A fixed 0.28125 world height divided by the vertical world scale, kept above zero.
		/// </summary>
		public float HatchSize => 0.28125f / Mathf.Max(0.0001f, Mathf.Abs(Lossy.y));

		// Whether a point on this level lies on the upper part of one of its flights of stairs.
		bool OnStairs(Vector2 at)
		{
			foreach (Stair stair in stairs)
			{
				if (stair.ladder || stair.from != _plan.level) continue;
				if (!Flight(stair, out Vector2 foot, out Vector2 up, out float length, out float half)) continue;
				OnFlight(at, foot, up, out float along, out float across);
				// Only the upper part counts: from half the length, or 11 if less, to one past the
				// top, and two units wider than the half-width. A flight of length 30 gives 11 to
				// 31.
				if (along >= Mathf.Min(length * 0.5f, 11) && along <= length + 1 && Mathf.Abs(across) <= half + 2) return true;
			}
			return false;
		}

		int WellAt(Vector2 at)
		{
			if (_plan.wells == null) return -1;
			// Cells are counted from the plan's grid origin, and points outside the grid give -1.
			int x = Mathf.FloorToInt(at.x) - _rx0, y = Mathf.FloorToInt(at.y) - _ry0;
			if (x >= 0 && y >= 0 && x < _rw && y < _rh) return _plan.wells[y * _rw + x];
			return -1;
		}

		static bool SeenOut(in Hole hole)
		{
			// Every filling except shutters can be seen out of.
			return hole.filling != HeightVolume.Opening.Filling.Shutters;
		}

		// Whether the building stands within the view, widened by a margin.
		bool NearView(bool keep)
		{
			Rect seen = ViewLod.Seen;
			// An empty view rectangle counts as near, and a far view counts as never near.
			if (seen.width <= 0) return true;
			if (ViewLod.Far) return false;
			float margin = keep ? ViewKeep : 40;
			// The stand area is raised 12 at the top before the overlap test.
			Rect stands = new Rect(_standsIn.x, _standsIn.y, _standsIn.width, _standsIn.height + 12);
			return new Rect(seen.position - Vector2.one * margin, seen.size + Vector2.one * margin * 2).Overlaps(stands);
		}

		// Frees the CPU copies of the made textures of a single-storey building.
		void Unreadable()
		{
			// Buildings with more than one plan keep their textures readable.
			if (_plans.Count > 1) return;
			foreach (Object made in _made)
			{
				// Apply with makeNoLongerReadable set uploads the pixels and frees the CPU copy,
				// so later pixel reads of that texture fail.
				if (made is Texture2D texture && texture != null && texture.isReadable) texture.Apply(false, true);
			}
		}

		void Finish(List<Slice> slices, int tall, Pictured made)
		{
			// Only in the editor is a building outside the view parked. It gets no sprites and its
			// light work is dropped.
			_viewParked = !Application.isPlaying && !NearView(false);
			if (_viewParked)
			{
				_lowMouths.Clear();
				LightAheadDropped();
				return;
			}
			List<SpriteRenderer> shown;
			using (BuildTimes.Time("Building.Realized"))
			{
				// Sprites get a height of wall top plus the scaled roof rise, or plus 26 when
				// unroofed.
				shown = Realized(slices, (_wallTop + (_roofed ? _volume.roofRise * _scale : 26f)) * Pixel);
			}
			if (shown.Count == 0)
			{
				LightAheadDropped();
				return;
			}
			_seen.AddRange(shown);
			// Realized puts fronts and wings first, so this is the first front's line when one
			// exists.
			_cutFillFront = shown[0].transform.position.y / Pixel;
			_volume.seenAs = HeightVolume.SeenAs.Sprites;
			_volume.material = Stone(wall) ? HitMaterial.Stone : HitMaterial.Wood;
			_volume.sprites.Clear();
			_volume.sprites.AddRange(shown);
			_volume.hollow = interior;
			_volume.lightRaise = (_raise + _hoard) * Pixel;
			_volume.lightFoot = _raise * Pixel;
			// A rim is shown only with battlements, no roof and no hoard.
			bool rim = battlements && !_volume.HasRoof && _hoard == 0;
			float scaleX = Mathf.Max(0.0001f, Mathf.Abs(Lossy.x));
			float scaleY = Mathf.Max(0.0001f, Mathf.Abs(Lossy.y));
			// Dividing by scale keeps the rim at a fixed world size.
			_volume.rimIn = rim ? 0.25f / scaleX : 0;
			_volume.rimOut = rim && _parapetAt >= 0 ? 0.125f / scaleX : 0;
			_volume.rimHigh = rim ? 0.8125f / scaleY : 0;
			_volume.rimSides = rim && _parapet != null ? parapetSides : null;
			_volume.revealedWhenHidden = interior ? shown[0] : null;
			_volume.MarkChanged();
			using (BuildTimes.Time("Building.Inside"))
			{
				if (interior) Inside(shown, tall);
				else if (Passaged) Tunnels(shown, tall);
			}
			using (BuildTimes.Time("Building.LightPlan"))
			{
				using (BuildTimes.Time("Building.LightPlan cells"))
				{
					LightPlan(tall);
				}
				using (BuildTimes.Time("Building.Loops"))
				{
					Loops();
				}
			}
			_volume.revealedBy = Passaged ? new Func<bool>(() => _tunnelShown > 0.5f) : null;
			using (BuildTimes.Time("Building.Hung"))
			{
				Hung();
			}
			if (blocksWay)
			{
				using (BuildTimes.Time("Building.Walled"))
				{
					Walled();
				}
			}
			// Upper storeys are built only when there is more than one plan, and such buildings
			// join Storeyed.
			if (_plans.Count > 1)
			{
				using (BuildTimes.Time("Building.Upstairs"))
				{
					Upstairs(tall, made.floors, made.offTo);
				}
				Storeyed.Add(this);
			}
			if (_raise > 0) Floors.Add(this);
			// Padded around the footprint, and the grass area is stretched up by the building's
			// height.
			Rect area = Rect.MinMaxRect(_low.x * Pixel - 1, _low.y * Pixel - 1.5f, _high.x * Pixel + 1, _high.y * Pixel + 1);
			using (BuildTimes.Time("Building -> GroundClutter.Repaint"))
			{
				GroundClutter.Repaint(area);
			}
			using (BuildTimes.Time("Building -> Grass.Regrow"))
			{
				Grass.Regrow(Rect.MinMaxRect(area.xMin, area.yMin, area.xMax, area.yMax + Mathf.Max(0, tall) * Pixel + 1));
			}
			using (BuildTimes.Time("Building.Overgrown"))
			{
				Overgrown();
			}
			using (BuildTimes.Time("Building.Spouted"))
			{
				Spouted();
			}
			using (BuildTimes.Time("Building -> Rebuilt"))
			{
				Rebuilt?.Invoke();
			}
			// Texture memory is freed only in the editor, and cut data is dropped when headless.
			if (!Application.isPlaying) Unreadable();
			if (Core.Headless.Active) _cuts.Clear();
		}

		// Draws the slices as sprites; fronts and wings come first in the list, the rest after.
		List<SpriteRenderer> Realized(List<Slice> slices, float tall)
		{
			var fronts = new List<SpriteRenderer>();
			var rest = new List<SpriteRenderer>();
			_fronted.Clear();
			// A foot marker is made only for walked-on buildings.
			Transform foot = walkedOn ? FrontFoot() : null;
			foreach (Slice slice in slices)
			{
				switch (slice.part)
				{
					case Part.Front:
					case Part.Wing:
					case Part.OverStub:
					case Part.Parapet:
					case Part.Eaves:
					{
						string label = slice.part switch
						{
							Part.Front => "Front",
							Part.Wing => "Wing",
							Part.OverStub => "Over Stub",
							Part.Eaves => "Eaves",
							_ => "Parapet",
						};
						bool front = slice.part is Part.Front or Part.Wing;
						if (front) _fronted.Add(slice.at.y);
						SpriteRenderer sprite = Drawn(label, slice.pixels, slice.w, slice.h, slice.at, slice.pivot, 0, slice.normals, false);
						sprite.sortingLayerName = "Default";
						sprite.spriteSortPoint = SpriteSortPoint.Pivot;
						if (front)
						{
							SeeThrough.Add(sprite, tall, foot, walkedOn, null);
							fronts.Add(sprite);
						}
						else
						{
							// Over-stub and eaves sprites always fade, and parapets fade only when
							// the building is walked on.
							if (slice.part is Part.OverStub or Part.Eaves || slice.part == Part.Parapet && walkedOn)
								SeeThrough.Add(sprite, tall, foot, walkedOn, null);
							rest.Add(sprite);
							if (stub >= 0) _overStub.Add(sprite);
						}
						break;
					}
					case Part.Glass:
						rest.Add(Glazed(slice.pixels, slice.w, slice.h, slice.at, slice.pivot));
						break;
					case Part.Steps:
					{
						// Steps go on the ground clutter layer and are not returned in the list.
						SpriteRenderer steps = Drawn("Steps", slice.pixels, slice.w, slice.h, slice.at, slice.pivot, 0, slice.normals, false);
						steps.sortingLayerName = "GroundClutter";
						steps.sortingOrder = PoleTall;
						break;
					}
				}
			}
			fronts.AddRange(rest);
			// Reapplies the current over-stub fade to the newly made sprites.
			ShowOverStub(_overShown);
			return fronts;
		}

		Transform FrontFoot()
		{
			var foot = new GameObject("Building Front Foot") { hideFlags = HideFlags.DontSave };
			foot.transform.SetParent(transform, false);
			// Sits at the bottom middle of the building's bounds.
			foot.transform.position = new Vector3((_low.x + _high.x) * 0.5f * Pixel, _low.y * Pixel, 0);
			_pieces.Add(foot);
			return foot.transform;
		}

		public void ShowOverStub(float shown)
		{
			_overShown = Mathf.Clamp01(shown);
			Stubbed();
		}

		// The stubbed buildings that touch this one or are drawn over its sprites.
		void Insiders()
		{
			_insideCuts.Clear();
			Rect over = DrawnOver();
			foreach (Building other in All)
			{
				if (other == null || other == this || other.stub < 0 || other._base == null) continue;
				// Touching means overlapping stand areas and outlines that meet within Reach.
				bool touching = other._standsIn.Overlaps(_standsIn) && other._base.Touches(Reach);
				if (!touching)
				{
					// Without drawn sprites the rectangle is empty, so only touching buildings are
					// taken.
					if (!(over.width > 0)) continue;
					if (!other.DrawnOver().Overlaps(over)) continue;
				}
				_insideCuts.Add(other);
			}
		}

		Rect DrawnOver()
		{
			bool any = false;
			Bounds bounds = default;
			foreach (SpriteRenderer seen in _seen)
			{
				if (seen == null || seen.sprite == null) continue;
				if (!any) bounds = seen.bounds;
				else bounds.Encapsulate(seen.bounds);
				any = true;
			}
			if (!any) return default;
			return new Rect(bounds.min, bounds.size);
		}

		// Fades the inside cut in while it is asked for every frame, out otherwise.
		void InsideCut()
		{
			// The target is 0 while the cut was asked for this frame or the last, and 1 otherwise.
			// The fade covers the full range in 0.3 seconds, about 18 frames at 60 per second.
			float target = Time.frameCount - _insideAsked <= 1 ? 0 : 1;
			if (Mathf.Approximately(_insideShown, target)) return;
			_insideShown = Mathf.MoveTowards(_insideShown, target, Time.deltaTime / 0.3f);
			Stubbed();
		}
	}
}
