using System;
using System.Collections.Generic;
using UnityEngine;

namespace Core
{
/// <summary>
/// <para>
/// The one navigation: the ground cut into cells a quarter of a unit across, each knowing what it is -
/// open ground, road, wading water, deep water or solid - worked out from the marks and water lying there
/// the first time it is wanted, and forgotten again where something moves.
/// </para>
/// <para>
/// Ground is laid in chunks: `Want` asks for an area ahead of time and a runner lays it a few chunks a
/// frame (`Busy` while any are waiting, `Known` once an area is laid); asking a cell that is not laid yet
/// lays its chunk there and then. On top of it: routes round what is in the way (`Route`, `Ask`), floods
/// of how far walking it is (`Spread`), fields shared by everyone making for the same spot, boxes laid
/// by things that stand for a while (a fire, a building, a planted shield), danger, and places to hide.
/// </para>
/// </summary>
public static class NavGrid
{
	/// <summary> What a cell is, in order of how much it stands in the way. </summary>
	public const byte Open = 0;
	public const byte Road = 1;
	public const byte Wading = 2;
	public const byte Deep = 3;
	public const byte Solid = 4;

	/// <summary> Cells to the world unit. </summary>
	public const int PerUnit = 4;
	public const float Size = 1f / PerUnit;

	/// <summary> Cells a chunk is across. </summary>
	const int Chunk = 64;

	/// <summary> Water this deep and more is swum, not waded. </summary>
	const float DeepWater = 0.7f;

	/// <summary> The most cells a search looks at before giving up. </summary>
	const int MostSearched = 40000;

	/// <summary> The most rings of open ground `RoomAt` counts. </summary>
	const int MostRoom = 8;

	/// <summary> The private-ground bit kept beside a cell's kind. </summary>
	const byte PrivateBit = 0x80;

	/// <summary> Chunks laid per frame by the runner. </summary>
	const int LaidPerFrame = 4;

	static readonly Dictionary<long, byte[]> Chunks = new Dictionary<long, byte[]>();
	static readonly Queue<long> Waiting = new Queue<long>();
	static readonly HashSet<long> Queued = new HashSet<long>();

	static readonly Dictionary<int, Box> Boxes = new Dictionary<int, Box>();
	static int _nextBox;

	static readonly List<Dread> Dangers = new List<Dread>();
	static readonly Dictionary<Vector2Int, float> LookedAt = new Dictionary<Vector2Int, float>();
	static readonly Dictionary<Environment.Platform, Layer> Layers = new Dictionary<Environment.Platform, Layer>();

	static readonly Collider2D[] Under = new Collider2D[16];

	/// <summary> Whether a point is being watched by someone who minds - answered by whoever sets it. </summary>
	public static Func<Vector2, bool> WatchedNow;

	/// <summary> Whether ground is still waiting to be laid. </summary>
	public static bool Busy => Waiting.Count > 0;

	struct Box
	{
		public Vector2[] corners;
		public byte kind;
		public Rect bounds;
	}

	struct Dread
	{
		public Vector2 at;
		public float radius;
		public float amount;
		public float until;
	}

	// --- cells ---------------------------------------------------------------

	public static Vector2Int CellOf(Vector2 at) => new Vector2Int(Mathf.FloorToInt(at.x * PerUnit), Mathf.FloorToInt(at.y * PerUnit));

	/// <summary> The middle of a cell, in the world. </summary>
	public static Vector2 Middle(Vector2Int cell) => new Vector2((cell.x + 0.5f) * Size, (cell.y + 0.5f) * Size);

	/// <summary> The whole unit a point lies in. </summary>
	static Vector2Int Unit(Vector2 at) => new Vector2Int(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y));

	static long KeyOf(int chunkX, int chunkY) => ((long)chunkX << 32) ^ (uint)chunkY;

	static int Down(int value, int by) => value >= 0 ? value / by : (value + 1) / by - 1;

	/// <summary> What the cell is. </summary>
	public static byte At(Vector2Int cell) => (byte)(Raw(cell) & ~PrivateBit);

	/// <summary> What the cell under the point is. </summary>
	public static byte At(Vector2 at) => At(CellOf(at));

	static byte Raw(Vector2Int cell)
	{
		int cx = Down(cell.x, Chunk), cy = Down(cell.y, Chunk);
		byte[] cells = Laid(cx, cy);
		return cells[(cell.x - cx * Chunk) + (cell.y - cy * Chunk) * Chunk];
	}

	static byte[] Laid(int cx, int cy)
	{
		long key = KeyOf(cx, cy);
		if (Chunks.TryGetValue(key, out byte[] cells)) return cells;

		cells = new byte[Chunk * Chunk];
		for (int y = 0; y < Chunk; y++)
			for (int x = 0; x < Chunk; x++)
				cells[x + y * Chunk] = Lay(new Vector2Int(cx * Chunk + x, cy * Chunk + y));

		Chunks[key] = cells;
		return cells;
	}

	/// <summary> What one cell is, from what lies on it now. </summary>
	static byte Lay(Vector2Int cell)
	{
		Vector2 at = Middle(cell);
		byte kind = Open;
		bool kept = false;

		ContactFilter2D filter = ContactFilter2D.noFilter;
		filter.useTriggers = true;
		int found = Physics2D.OverlapPoint(at, filter, Under);
		for (int i = 0; i < found; i++)
		{
			if (Under[i] == null || !Under[i].TryGetComponent(out NavMark mark) || !mark.isActiveAndEnabled) continue;
			switch (mark.Means)
			{
				case NavMark.Way.Blocked: kind = Solid; break;
				case NavMark.Way.Wading: if (kind < Wading) kind = Wading; break;
				case NavMark.Way.Private: kept = true; break;
			}
		}

		foreach (Box box in Boxes.Values)
			if (box.kind > kind && box.bounds.Contains(at) && Inside(box.corners, at)) kind = box.kind;

		if (kind < Wading)
		{
			float depth = Environment.WaterArea.DepthAt(at);
			if (depth >= DeepWater) kind = Deep;
			else if (depth > 0f) kind = Wading;
			else if (Environment.Road.OnRoad(at, out _)) kind = Road;
		}

		return kept ? (byte)(kind | PrivateBit) : kind;
	}

	static bool Inside(Vector2[] corners, Vector2 at)
	{
		bool inside = false;
		for (int i = 0, j = corners.Length - 1; i < corners.Length; j = i++)
		{
			Vector2 a = corners[i], b = corners[j];
			if ((a.y > at.y) != (b.y > at.y) && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
		}
		return inside;
	}

	/// <summary> Whether a point can be walked on. </summary>
	public static bool Walkable(Vector2 at) => At(at) <= Wading;

	/// <summary> How many rings of walkable ground lie round a cell, up to 8 - the room a wide body needs. </summary>
	public static int RoomAt(Vector2Int cell)
	{
		if (At(cell) > Wading) return 0;
		for (int ring = 1; ring <= MostRoom; ring++)
			for (int i = -ring; i <= ring; i++)
				if (At(new Vector2Int(cell.x + i, cell.y - ring)) > Wading || At(new Vector2Int(cell.x + i, cell.y + ring)) > Wading
					|| At(new Vector2Int(cell.x - ring, cell.y + i)) > Wading || At(new Vector2Int(cell.x + ring, cell.y + i)) > Wading)
					return ring - 1;
		return MostRoom;
	}

	/// <summary> How dear a cell is to cross: a road half, open ground 1, more for water, kept ground and danger; below 0 where nobody walks. </summary>
	public static float CostAt(Vector2Int cell) => CostAt(cell, null);

	static float CostAt(Vector2Int cell, int[] keys)
	{
		byte raw = Raw(cell);
		byte kind = (byte)(raw & ~PrivateBit);
		if (kind > Wading) return -1f;

		float cost = kind == Road ? 0.5f : kind == Wading ? 3f : 1f;
		if ((raw & PrivateBit) != 0 && !Keyed(cell, keys)) cost += 4f;

		if (Dangers.Count > 0)
		{
			Vector2 at = Middle(cell);
			float now = Time.time;
			for (int i = 0; i < Dangers.Count; i++)
			{
				Dread d = Dangers[i];
				if (d.until < now) continue;
				if ((d.at - at).sqrMagnitude <= d.radius * d.radius) cost += d.amount * 4f;
			}
		}
		return cost;
	}

	static bool Keyed(Vector2Int cell, int[] keys)
	{
		if (keys == null) return false;
		Environment.PrivateArea area = Environment.PrivateArea.At(Middle(cell));
		if (area == null) return true;
		return Array.IndexOf(keys, area.Id) >= 0;
	}

	// --- laying and forgetting -------------------------------------------------

	/// <summary> Ask for the ground of an area to be laid, a few chunks a frame. </summary>
	public static void Want(Rect area)
	{
		Runner.Make();
		Chunked(area, (cx, cy) =>
		{
			long key = KeyOf(cx, cy);
			if (Chunks.ContainsKey(key) || !Queued.Add(key)) return;
			Waiting.Enqueue(key);
		});
	}

	/// <summary> Whether all the ground of an area is laid. </summary>
	public static bool Known(Rect area)
	{
		bool known = true;
		Chunked(area, (cx, cy) => known &= Chunks.ContainsKey(KeyOf(cx, cy)));
		return known;
	}

	/// <summary> The ground of an area changed: it is laid again when next asked. </summary>
	public static void Dirty(Rect area)
	{
		Chunked(area, (cx, cy) => Chunks.Remove(KeyOf(cx, cy)));
		Fields.Clear();
	}

	/// <summary> A collider that marked the ground is gone or changing: what it covered is laid again. </summary>
	public static void Forget(Collider2D shape)
	{
		if (shape == null) return;
		Bounds b = shape.bounds;
		Dirty(Rect.MinMaxRect(b.min.x, b.min.y, b.max.x, b.max.y));
	}

	static void Chunked(Rect area, Action<int, int> each)
	{
		Vector2Int low = CellOf(area.min), high = CellOf(area.max);
		int x0 = Down(low.x, Chunk), y0 = Down(low.y, Chunk), x1 = Down(high.x, Chunk), y1 = Down(high.y, Chunk);
		for (int cy = y0; cy <= y1; cy++)
			for (int cx = x0; cx <= x1; cx++)
				each(cx, cy);
	}

	/// <summary> A shape laid on the ground as `kind` (Deep or Solid) while something stands there; the id takes it off again. </summary>
	public static int AddBox(Vector2[] corners, int kind)
	{
		if (corners == null || corners.Length < 3) return 0;

		Vector2 min = corners[0], max = corners[0];
		foreach (Vector2 c in corners) { min = Vector2.Min(min, c); max = Vector2.Max(max, c); }

		int id = ++_nextBox;
		Rect bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
		Boxes[id] = new Box { corners = (Vector2[])corners.Clone(), kind = (byte)Mathf.Clamp(kind, 0, Solid), bounds = bounds };
		Dirty(bounds);
		return id;
	}

	public static void RemoveBox(int id)
	{
		if (!Boxes.TryGetValue(id, out Box box)) return;
		Boxes.Remove(id);
		Dirty(box.bounds);
	}

	// --- lines and places ------------------------------------------------------

	/// <summary> The nearest walkable point within `radius` of `point`: the point itself where it is walkable. </summary>
	public static bool Place(Vector2 point, float radius, out Vector2 placed)
	{
		placed = point;
		if (Walkable(point)) return true;

		Vector2Int middle = CellOf(point);
		int rings = Mathf.CeilToInt(radius * PerUnit);
		float best = float.MaxValue;
		for (int ring = 1; ring <= rings; ring++)
		{
			for (int y = -ring; y <= ring; y++)
				for (int x = -ring; x <= ring; x++)
				{
					if (Mathf.Abs(x) != ring && Mathf.Abs(y) != ring) continue;
					Vector2Int cell = new Vector2Int(middle.x + x, middle.y + y);
					if (At(cell) > Wading) continue;
					Vector2 at = Middle(cell);
					float d = (at - point).sqrMagnitude;
					if (d < best && d <= radius * radius) { best = d; placed = at; }
				}
			// The nearest lies in the first ring with any; one more ring can still hold a nearer corner case.
			if (best < float.MaxValue && ring * Size > Mathf.Sqrt(best) + Size) break;
		}
		if (best < float.MaxValue) return true;
		placed = point;
		return false;
	}

	/// <summary> Whether every cell along the straight line can be walked. </summary>
	public static bool WalkLine(Vector2 from, Vector2 to) => Line(from, to, Wading, null);

	static bool WalkLine(Vector2 from, Vector2 to, Layer floor) => floor != null ? Line(from, to, 0, floor) : Line(from, to, Wading, null);

	/// <summary> Whether nothing solid stands between the two. </summary>
	public static bool SightLine(Vector2 from, Vector2 to) => Line(from, to, Deep, null);

	/// <summary> Whether a sound carries straight from one to the other, and how far it goes. </summary>
	public static bool SoundLine(Vector2 from, Vector2 to, out float line)
	{
		line = Vector2.Distance(from, to);
		return Line(from, to, Deep, null);
	}

	static bool Line(Vector2 from, Vector2 to, byte most, Layer floor)
	{
		float length = Vector2.Distance(from, to);
		int steps = Mathf.Max(1, Mathf.CeilToInt(length / (Size * 0.5f)));
		for (int i = 0; i <= steps; i++)
		{
			Vector2Int cell = CellOf(Vector2.Lerp(from, to, (float)i / steps));
			if (floor != null ? !floor.Walkable(cell) : At(cell) > most) return false;
		}
		return true;
	}

	// --- danger, watching and hiding ---------------------------------------------

	/// <summary> Ground round a point kept off for a while: something screamed or died there. </summary>
	public static void Danger(Vector2 at, float radius, float amount, float seconds)
	{
		float now = Time.time;
		Dangers.RemoveAll(d => d.until < now);
		Dangers.Add(new Dread { at = at, radius = radius, amount = amount, until = now + seconds });
	}

	/// <summary> A hiding place was searched: it is not offered again for a minute. </summary>
	public static void Looked(Vector2 at) => LookedAt[Unit(at)] = Time.time + 60f;

	/// <summary>
	/// Up to `count` places someone last seen at `lastKnown` could have got to within `went` and hide
	/// in - out of the seeker's sight, unwatched, not searched lately, along the way he went first.
	/// </summary>
	public static void Hideouts(Vector2 lastKnown, float went, Vector2 heading, Vector2 seeker, int count, List<Vector2> into)
	{
		into.Clear();
		if (count <= 0) return;

		Reach reach = Spread(lastKnown, went, false);
		Vector2 lean = heading.sqrMagnitude > 0.0001f ? heading.normalized : Vector2.zero;
		List<(float score, Vector2 at)> found = new List<(float, Vector2)>();
		float now = Time.time;

		for (float y = -went; y <= went; y += 1f)
			for (float x = -went; x <= went; x += 1f)
			{
				Vector2 at = lastKnown + new Vector2(x, y);
				if (!reach.To(at, out float walked) || walked < 1f) continue;
				if (SightLine(seeker, at)) continue;
				if (LookedAt.TryGetValue(Unit(at), out float until) && until > now) continue;
				if (WatchedNow != null && WatchedNow(at)) continue;

				float along = lean == Vector2.zero ? 0f : Vector2.Dot((at - lastKnown).normalized, lean);
				found.Add((along * 2f - walked / Mathf.Max(1f, went), Middle(CellOf(at))));
			}

		found.Sort((a, b) => b.score.CompareTo(a.score));
		for (int i = 0; i < found.Count && into.Count < count; i++) into.Add(found[i].at);
	}

	// --- searching ---------------------------------------------------------------

	/// <summary> A floor of its own - a platform's walkable top - kept apart from the ground's cells. </summary>
	public sealed class Layer
	{
		public readonly Environment.Platform floor;

		internal Layer(Environment.Platform floor) { this.floor = floor; }

		public bool Walkable(Vector2Int cell) => floor != null && floor.Contains(Middle(cell), 0f);
	}

	/// <summary> The layer a platform is walked as, the same one each time. </summary>
	public static Layer LayerOf(Environment.Platform floor)
	{
		if (floor == null) return null;
		if (!Layers.TryGetValue(floor, out Layer layer)) Layers[floor] = layer = new Layer(floor);
		return layer;
	}

	/// <summary> A search asked for, and its answer once `Done`. </summary>
	public sealed class Job
	{
		public Vector2 from;
		public Vector2 to;
		public bool found;
		public readonly List<Vector2> corners = new List<Vector2>();
		public bool Done { get; internal set; }
	}

	/// <summary> A search from one point to another, answered in the job. </summary>
	public static Job Ask(Vector2 from, Vector2 to, int wide = 0, Layer floor = null, int[] keys = null)
	{
		Job job = new Job { from = from, to = to };
		job.found = Route(from, to, job.corners, wide, floor, keys);
		job.Done = true;
		return job;
	}

	struct Node
	{
		public Vector2Int cell;
		public float score;
	}

	static readonly Vector2Int[] Ways =
	{
		new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
		new Vector2Int(1, 1), new Vector2Int(-1, 1), new Vector2Int(1, -1), new Vector2Int(-1, -1),
	};

	/// <summary>
	/// The corners of the cheapest way from one point to the other - round what stands, by roads where
	/// they help, off kept ground unless a key lets it in, with room for a body `wide` rings across -
	/// from the start to the goal, straightened where a straight line can be walked.
	/// </summary>
	public static bool Route(Vector2 from, Vector2 to, List<Vector2> corners, int wide = 0, Layer floor = null, int[] keys = null)
	{
		corners.Clear();

		if ((wide == 0 || floor != null) && WalkLine(from, to, floor))
		{
			corners.Add(from);
			corners.Add(to);
			return true;
		}

		Vector2Int start = CellOf(from), goal = CellOf(to);
		if (!Passable(goal, wide, floor))
		{
			if (floor != null || !Place(to, 1.5f, out Vector2 near)) return false;
			goal = CellOf(near);
			to = near;
		}

		Dictionary<Vector2Int, float> spent = new Dictionary<Vector2Int, float>();
		Dictionary<Vector2Int, Vector2Int> came = new Dictionary<Vector2Int, Vector2Int>();
		List<Node> open = new List<Node>();
		spent[start] = 0f;
		Push(open, new Node { cell = start, score = Guess(start, goal) });

		bool reached = false;
		int searched = 0;
		while (open.Count > 0 && searched++ < MostSearched)
		{
			Node next = Pop(open);
			if (next.cell == goal) { reached = true; break; }

			float so = spent[next.cell];
			if (next.score > so + Guess(next.cell, goal) + 0.001f) continue;

			for (int i = 0; i < Ways.Length; i++)
			{
				Vector2Int step = next.cell + Ways[i];
				if (!Passable(step, wide, floor)) continue;
				// No cutting a corner between two cells that stand in the way.
				if (i >= 4 && (!Passable(new Vector2Int(step.x, next.cell.y), wide, floor) || !Passable(new Vector2Int(next.cell.x, step.y), wide, floor))) continue;

				float cost = floor != null ? 1f : CostAt(step, keys);
				if (cost < 0f) continue;
				float total = so + cost * (i >= 4 ? 1.4142f : 1f);
				if (spent.TryGetValue(step, out float had) && had <= total) continue;

				spent[step] = total;
				came[step] = next.cell;
				Push(open, new Node { cell = step, score = total + Guess(step, goal) });
			}
		}

		if (!reached) return false;

		List<Vector2> way = new List<Vector2>();
		for (Vector2Int at = goal; at != start; at = came[at]) way.Add(Middle(at));
		way.Reverse();

		corners.Add(from);
		Vector2 last = from;
		for (int i = 0; i < way.Count; i++)
		{
			Vector2 ahead = i + 1 < way.Count ? way[i + 1] : to;
			if (!WalkLine(last, ahead, floor))
			{
				corners.Add(way[i]);
				last = way[i];
			}
		}
		corners.Add(to);
		return true;
	}

	static bool Passable(Vector2Int cell, int wide, Layer floor)
	{
		if (floor != null) return floor.Walkable(cell);
		if (At(cell) > Wading) return false;
		return wide <= 0 || RoomAt(cell) >= wide;
	}

	static float Guess(Vector2Int a, Vector2Int b)
	{
		int dx = Mathf.Abs(a.x - b.x), dy = Mathf.Abs(a.y - b.y);
		// Half the plain cost, since a road costs half.
		return 0.5f * (Mathf.Max(dx, dy) + 0.4142f * Mathf.Min(dx, dy));
	}

	static void Push(List<Node> heap, Node item)
	{
		heap.Add(item);
		int i = heap.Count - 1;
		while (i > 0)
		{
			int parent = (i - 1) / 2;
			if (heap[parent].score <= heap[i].score) break;
			(heap[parent], heap[i]) = (heap[i], heap[parent]);
			i = parent;
		}
	}

	static Node Pop(List<Node> heap)
	{
		Node top = heap[0];
		int last = heap.Count - 1;
		heap[0] = heap[last];
		heap.RemoveAt(last);
		int i = 0;
		while (true)
		{
			int left = i * 2 + 1, right = left + 1, least = i;
			if (left < heap.Count && heap[left].score < heap[least].score) least = left;
			if (right < heap.Count && heap[right].score < heap[least].score) least = right;
			if (least == i) break;
			(heap[least], heap[i]) = (heap[i], heap[least]);
			i = least;
		}
		return top;
	}

	// --- floods --------------------------------------------------------------------

	/// <summary> How far walking it is from one point to everywhere within a radius. </summary>
	public sealed class Reach
	{
		readonly Dictionary<Vector2Int, float> _walked;

		internal Reach(Dictionary<Vector2Int, float> walked) { _walked = walked; }

		/// <summary> Whether the point is reached, and how far it is walked to. </summary>
		public bool To(Vector2 at, out float distance) => _walked.TryGetValue(CellOf(at), out distance);
	}

	/// <summary>
	/// How far it is to everywhere within `radius` of a point: walked, or as a sound carries (through
	/// water, round walls). With `until`, the flood stops once all of those points are reached.
	/// </summary>
	public static Reach Spread(Vector2 at, float radius, bool sound, List<Vector2> until = null)
	{
		return new Reach(Flood(CellOf(at), radius, sound ? Deep : Wading, null, until));
	}

	/// <summary> How far it is walked to everywhere within `radius` on a floor of its own. </summary>
	public static Reach Spread(Vector2 at, float radius, Layer floor)
	{
		return new Reach(Flood(CellOf(at), radius, Wading, floor, null));
	}

	static Dictionary<Vector2Int, float> Flood(Vector2Int start, float radius, byte most, Layer floor, List<Vector2> until)
	{
		Dictionary<Vector2Int, float> walked = new Dictionary<Vector2Int, float>();
		HashSet<Vector2Int> wanted = null;
		if (until != null && until.Count > 0)
		{
			wanted = new HashSet<Vector2Int>();
			foreach (Vector2 p in until) wanted.Add(CellOf(p));
		}

		List<Node> open = new List<Node>();
		walked[start] = 0f;
		Push(open, new Node { cell = start, score = 0f });
		int searched = 0;

		while (open.Count > 0 && searched++ < MostSearched * 2)
		{
			Node next = Pop(open);
			if (next.score > walked[next.cell] + 0.0001f) continue;
			if (wanted != null && wanted.Remove(next.cell) && wanted.Count == 0) break;

			for (int i = 0; i < Ways.Length; i++)
			{
				Vector2Int step = next.cell + Ways[i];
				bool free = floor != null ? floor.Walkable(step) : At(step) <= most;
				if (!free) continue;
				if (i >= 4)
				{
					Vector2Int a = new Vector2Int(step.x, next.cell.y), b = new Vector2Int(next.cell.x, step.y);
					if (floor != null ? !floor.Walkable(a) || !floor.Walkable(b) : At(a) > most || At(b) > most) continue;
				}

				float total = next.score + (i >= 4 ? 1.4142f : 1f) * Size;
				if (total > radius) continue;
				if (walked.TryGetValue(step, out float had) && had <= total) continue;

				walked[step] = total;
				Push(open, new Node { cell = step, score = total });
			}
		}
		return walked;
	}

	// --- shared fields -----------------------------------------------------------

	/// <summary> How far round its goal a shared field reaches. </summary>
	const float FieldReach = 24f;

	/// <summary> Seconds a field is kept with nobody asking for it. </summary>
	const float FieldKept = 5f;

	static readonly Dictionary<Vector2Int, Field> Fields = new Dictionary<Vector2Int, Field>();
	static readonly Dictionary<Vector2Int, float> AskedFor = new Dictionary<Vector2Int, float>();

	/// <summary>
	/// How far it is walked to one goal from everywhere round it, worked out once for everyone making
	/// for it; each walker only reads which way is down.
	/// </summary>
	public sealed class Field
	{
		public Vector2 goal;
		internal Dictionary<Vector2Int, float> walked;
		internal float usedAt;

		/// <summary> How far it is walked from a point to the goal, or -1 where the field does not reach. </summary>
		public float Distance(Vector2 at) => walked.TryGetValue(CellOf(at), out float d) ? d : -1f;

		/// <summary> The farthest point down the field that can be walked to in a straight line from `from`. </summary>
		public bool Toward(Vector2 from, out Vector2 next)
		{
			next = goal;
			Vector2Int cell = CellOf(from);
			if (!walked.TryGetValue(cell, out float here)) return false;

			Vector2 best = from;
			bool moved = false;
			for (int steps = 0; steps < 64; steps++)
			{
				Vector2Int lowest = cell;
				float least = here;
				for (int i = 0; i < Ways.Length; i++)
				{
					Vector2Int step = cell + Ways[i];
					if (walked.TryGetValue(step, out float d) && d < least) { least = d; lowest = step; }
				}
				if (lowest == cell) break;

				Vector2 at = least <= 0f ? goal : Middle(lowest);
				if (!WalkLine(from, at)) break;
				best = at;
				moved = true;
				cell = lowest;
				here = least;
				if (least <= 0f) break;
			}

			next = best;
			return moved;
		}
	}

	/// <summary>
	/// The shared field for a goal, if there is one - made once a second walker asks for the same goal
	/// within a couple of seconds of another.
	/// </summary>
	public static Field FieldFor(Vector2 goal)
	{
		Vector2Int key = Unit(goal);
		float now = Time.time;

		if (Fields.TryGetValue(key, out Field field))
		{
			if (now - field.usedAt <= FieldKept && (field.goal - goal).sqrMagnitude < 1f)
			{
				field.usedAt = now;
				return field;
			}
			Fields.Remove(key);
		}

		if (AskedFor.TryGetValue(key, out float asked) && now - asked < 2f)
		{
			if (!Walkable(goal)) return null;
			field = new Field { goal = goal, walked = Flood(CellOf(goal), FieldReach, Wading, null, null), usedAt = now };
			Fields[key] = field;
			return field;
		}

		AskedFor[key] = now;
		if (AskedFor.Count > 1024) AskedFor.Clear();
		return null;
	}

	/// <summary> How far down the nearest shared field a point lies, or -1 where none reaches. </summary>
	public static float FieldDistance(Vector2 at)
	{
		float best = -1f;
		foreach (Field field in Fields.Values)
		{
			float d = field.Distance(at);
			if (d >= 0f && (best < 0f || d < best)) best = d;
		}
		return best;
	}

	// --- the runner ------------------------------------------------------------

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void Reset()
	{
		Chunks.Clear();
		Waiting.Clear();
		Queued.Clear();
		Boxes.Clear();
		Dangers.Clear();
		LookedAt.Clear();
		Layers.Clear();
		Fields.Clear();
		AskedFor.Clear();
		WatchedNow = null;
	}

	/// <summary> Lays the wanted ground a few chunks a frame. </summary>
	sealed class Runner : MonoBehaviour
	{
		static Runner _made;

		public static void Make()
		{
			if (_made != null || !Application.isPlaying) return;
			GameObject holder = new GameObject("Nav Grid") { hideFlags = HideFlags.HideAndDontSave };
			DontDestroyOnLoad(holder);
			_made = holder.AddComponent<Runner>();
		}

		void Update()
		{
			for (int i = 0; i < LaidPerFrame && Waiting.Count > 0; i++)
			{
				long key = Waiting.Dequeue();
				Queued.Remove(key);
				if (Chunks.ContainsKey(key)) continue;
				Laid((int)(key >> 32), (int)(uint)key);
			}
		}
	}
}
}
