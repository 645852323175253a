/*
 * Grows vines along one stretch of a building face and turns each into its own mesh. Face places
 * climbing stems at the ground and hanging stems at the top, and Stem grows each one as a random
 * walk into a grid of stem cells, leaves and blooms. Drawn turns that grid into one quad per
 * pixel, with sway, anchor and height data on each vertex. A grower made with sortedAt only
 * collects plans for Realize to build later; otherwise each mesh is built at once into grown. Fade
 * then feeds each renderer its building's cut and fade through a property block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = System.Random;
using Object = UnityEngine.Object;

namespace Environment {

/// <summary>
/// Grows pixel vines on a building's face, climbing from the ground or
/// hanging from the top, as one mesh each that the vine shader sways and
/// cuts where the building is seen into.
/// </summary>
public sealed class VineGrower {
	/// <summary>
	/// One grid cell in world units (1/32); stem, leaf and shadow positions are counted in these
	/// cells.
	/// </summary>
	private const float Pixel = 0.03125f;

	private readonly float vines;
	private readonly float climb;
	private readonly float leafiness;
	private readonly float flowers;
	private readonly float hanging;
	private readonly Func<Vector2, float> _strength;
	private readonly Transform _parent;
	private readonly List<GameObject> _pieces;
	private readonly List<Object> _made;
	private readonly string _name;
	/// <summary>
	/// Shared by every grower. It is created on the first Fade call that has to write, and reused
	/// after that.
	/// </summary>
	private static MaterialPropertyBlock _block;
	private static Material _material;
	private Random _rng;
	/// <summary>
	/// Set only by the sortedAt constructor; it sends Drawn's output to planned instead of building
	/// meshes.
	/// </summary>
	private readonly bool _later;
	/// <summary>
	/// When not null, this replaces building.SortedAt as the source of the vine's sort line.
	/// </summary>
	private readonly Func<Vector2, float> _sortedAt;

	public readonly List<Grown> grown = new List<Grown>();
	/// <summary>
	/// Scratch buffers for the vine being drawn. Drawn clears them first, then copies them into a
	/// Planned.
	/// </summary>
	private readonly List<Vector3> Points = new List<Vector3>();
	private readonly List<Vector2> Coords = new List<Vector2>();
	private readonly List<Vector4> Sways = new List<Vector4>();
	private readonly List<Vector4> Anchors = new List<Vector4>();
	private readonly List<Color32> Colours = new List<Color32>();
	private readonly List<int> Corners = new List<int>();
	public readonly List<Planned> planned = new List<Planned>();

	private static readonly int CutId = Shader.PropertyToID("_VineCut");
	private static readonly Color32 StemDark = new Color32(52, 54, 30, 255);
	private static readonly Color32 StemMid = new Color32(74, 76, 38, 255);
	private static readonly Color32 Wood = new Color32(72, 58, 40, 255);
	private static readonly Color32 LeafDark = new Color32(46, 66, 30, 255);
	private static readonly Color32 LeafMid = new Color32(70, 98, 40, 255);
	private static readonly Color32 LeafLit = new Color32(104, 132, 54, 255);
	private static readonly Color32 LeafShine = new Color32(140, 164, 74, 255);
	private static readonly Color32 Shadow = new Color32(0, 0, 0, 92);
	private static readonly Color32[] Blooms =
	{
		new Color32(226, 220, 200, 255),
		new Color32(214, 160, 176, 255),
		new Color32(226, 196, 90, 255)
	};
	/// <summary>
	/// Leaf masks, where 'X' marks a pixel. Only masks 0, 1 and 4 appear within six rows of a
	/// stem's end.
	/// </summary>
	private static readonly string[][] Shapes =
	{
		new[] { ".X.", "XXX", ".X." },
		new[] { "XX.", "XXX", ".XX" },
		new[] { ".XX.", "XXXX", "XXX.", ".X.." },
		new[] { ".X.X.", "XXXXX", ".XXX.", "..X.." },
		new[] { "XX", "XX" }
	};

	/// <summary>
	/// Parent, pieces and made are null here, so meshes can only come from Realize on planned.
	/// </summary>
	public VineGrower(int seed, float vines, float climb, float leafiness, float flowers, float hanging, Func<Vector2, float> strength, Func<Vector2, float> sortedAt)
		: this(seed, vines, climb, leafiness, flowers, hanging, strength, null, null, null, "Vine")
	{
		_later = true;
		_sortedAt = sortedAt;
	}

	public VineGrower(int seed, float vines, float climb, float leafiness, float flowers, float hanging, Func<Vector2, float> strength, Transform parent, List<GameObject> pieces, List<Object> made, string name = "Vine")
	{
		_name = name;
		_rng = new Random(seed);
		this.vines = vines;
		this.climb = climb;
		this.leafiness = leafiness;
		this.flowers = flowers;
		this.hanging = hanging;
		_strength = strength;
		_parent = parent;
		_pieces = pieces;
		_made = made;
	}

	public static void Fade(List<Grown> vines)
	{
		foreach (Grown vine in vines)
			Fade(vine);
	}

	/// <summary>
	/// cut is the stub height in world units, so stub 40 gives 1.25; a negative stub gives 1000,
	/// which cuts nothing. A building that is seen into forces -1000 and hides the vine. When
	/// nothing has changed, the write is skipped.
	/// </summary>
	private static void Fade(Grown vine)
	{
		if (vine.drawn == null || vine.on == null)
			return;
		float cut = vine.on.stub >= 0 ? vine.on.stub * Pixel : 1000f;
		float shown = vine.on.StubShown;
		if (vine.on.SeenInto)
		{
			cut = -1000f;
			shown = 0f;
		}
		if (Mathf.Approximately(cut, vine.cut) && Mathf.Approximately(shown, vine.shown))
			return;
		vine.cut = cut;
		vine.shown = shown;
		if (_block == null)
			_block = new MaterialPropertyBlock();
		// The block is read back first so other properties already on the renderer are kept.
		vine.drawn.GetPropertyBlock(_block);
		_block.SetVector(CutId, new Vector4(cut, shown, 0f, 0f));
		vine.drawn.SetPropertyBlock(_block);
	}

	private float Range(float min, float max)
	{
		return min + (float)_rng.NextDouble() * (max - min);
	}

	private bool Chance(float p)
	{
		return _rng.NextDouble() < p;
	}

	/// <summary>
	/// The stem climbs one row per step while bend drifts its column. Each step adds ±0.2 of noise
	/// and pulls bend 6% back toward zero, within ±2.6. Growth stops at top or at the first cell
	/// that solid rejects. Branches recurse into the same vine, so overlapping cells are
	/// overwritten.
	/// </summary>
	private void Stem(Vine vine, int x, int y, float lean, int length, int depth, bool thick, int top, Func<int, int, bool> solid, float freeFrom)
	{
		float bend = lean;
		float across = x;
		int sinceLeaf = 0;
		int side = Chance(0.5f) ? 1 : -1;
		Vector2Int last = new Vector2Int(x, y);
		for (int step = 0; step < length; step++)
		{
			bend += Range(-0.2f, 0.2f) - bend * 0.06f;
			bend = Mathf.Clamp(bend, -2.6f, 2.6f);
			across += bend;
			y++;
			int column = Mathf.RoundToInt(across);
			if (y >= top || !solid(column, y))
				break;
			int remaining = length - step;
			// Sway freedom rises from 0 to 0.8 over the last 45% of the length and never drops
			// below freeFrom. For length 20 at step 19 it is about 0.77.
			float free = Mathf.Max(freeFrom, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(length * 0.55f, length, step)) * 0.8f);
			// Only the first quarter of the main stem is wood-coloured.
			Color32 colour = depth == 0 && step < length * 0.25f ? Wood : Chance(0.35f) ? StemDark : StemMid;
			vine.stem[new Vector2Int(column, y)] = (colour, free);
			if (thick && step < length * 0.4f)
				vine.stem[new Vector2Int(column + 1, y)] = (StemDark, free);
			// When the column jumps by more than one between rows, the gap is filled on the row
			// below to keep the stem joined. Going from 3 to 6 fills columns 4 and 5.
			if (last.y == y - 1 && Mathf.Abs(column - last.x) > 1)
			{
				int dir = column > last.x ? 1 : -1;
				for (int fill = last.x + dir; fill != column; fill += dir)
					vine.stem[new Vector2Int(fill, y - 1)] = (colour, free);
			}
			last = new Vector2Int(column, y);
			sinceLeaf++;
			// A leaf is tried every third row, or every second in the last 30% of the length.
			// Leaves alternate sides and sit one to two columns out and up to one row off.
			if (sinceLeaf >= (remaining > length * 0.3f ? 3 : 2) && Chance(leafiness))
			{
				sinceLeaf = 0;
				side = -side;
				int shape = _rng.Next(remaining > 6 ? Shapes.Length : 3);
				if (remaining <= 6 && shape == 2)
					shape = 4;
				vine.leaves.Add((new Vector2Int(column + side * _rng.Next(1, 3), y + _rng.Next(-1, 2)), shape, side < 0, Mathf.Max(0.5f, free)));
				if (Chance(flowers))
					vine.blooms.Add((new Vector2Int(column - side * 2, y + 1), Blooms[_rng.Next(Blooms.Length)]));
			}
			// Branches start only at depth below 3 with more than 8 rows left, and grow rarer with
			// depth. Each leans 1.4–2.6 sideways, runs 40–80% of what remains and starts freer.
			if (depth < 3 && remaining > 8 && Chance(0.09f / (depth + 1)))
			{
				Stem(vine, column, y, (Chance(0.5f) ? 1 : -1) * Range(1.4f, 2.6f), Mathf.RoundToInt(remaining * Range(0.4f, 0.8f)),
					depth + 1, false, top, solid, Mathf.Max(freeFrom, 0.15f * (depth + 1)));
			}
		}
		// Stems longer than 8 steps end in a two-pixel hook beside the last cell drawn.
		if (length > 8)
		{
			int tip = Chance(0.5f) ? 1 : -1;
			vine.stem[new Vector2Int(last.x + tip, last.y)] = (StemMid, 1f);
			vine.stem[new Vector2Int(last.x + tip, last.y - 1)] = (StemMid, 0.9f);
		}
	}

	/// <summary>
	/// Returns how many vines were placed, including any whose mesh ends up with no pixels.
	/// </summary>
	public int Face(Building building, Vector2 a, Vector2 b, float high, float lift)
	{
		float distance = Vector2.Distance(a, b);
		Vector2 way = (b - a) / Mathf.Max(0.0001f, distance);
		// top is the face height in pixels less 3; faces shorter than 12 pixels get no vines.
		int top = Mathf.RoundToInt(high / Pixel) - 3;
		int count = 0;
		if (top < 12)
			return 0;
		// Climbing feet are 9–22 pixels apart. under counts the rows the building sinks below the
		// foot, so the stem can also climb those.
		for (float along = 0.2f; along < distance - 0.2f; along += Range(9f, 22f) * Pixel)
		{
			Vector2 foot = a + way * along;
			float strength = _strength(foot);
			if (!(strength <= 0.01f) && Chance(vines * strength * 0.5f))
			{
				Vine vine = new Vine();
				int under = Mathf.RoundToInt(building.SunkUnder(foot) / Pixel);
				int reach = top + under;
				// For reach 100, climb 0.8, a roll of 0.5 and strength 1, the length is 40. It is
				// thick when over 55% of reach.
				int length = Mathf.RoundToInt(reach * climb * Range(0.35f, 1f) * (0.5f + strength * 0.5f));
				Stem(vine, 0, 0, Range(-0.3f, 0.3f), length, 0, length > reach * 0.55f, reach,
					(x, y) => building.SolidAt(foot + way * (x * Pixel), (y - under) * Pixel), 0f);
				Drawn(vine, foot, way, lift - under * Pixel, false,
					(_sortedAt ?? new Func<Vector2, float>(building.SortedAt))(foot), lift, building);
				count++;
			}
		}
		// Hanging feet are 0.6–1.6 units apart. Each hangs 14–35 rows and starts at depth 1, so it
		// gets no wood and fewer branches. solid is measured down from the top row, and freedom
		// starts at 0.25.
		for (float along = 0.3f; along < distance - 0.3f; along += Range(0.6f, 1.6f))
		{
			Vector2 foot = a + way * along;
			float strength = _strength(foot);
			if (!(strength <= 0.01f) && Chance(hanging * strength))
			{
				Vine vine = new Vine();
				Stem(vine, 0, 0, Range(-0.2f, 0.2f), _rng.Next(14, 36), 1, false, top - 8,
					(x, y) => building.SolidAt(foot + way * (x * Pixel), (top - y) * Pixel), 0.25f);
				Drawn(vine, foot, way, lift + top * Pixel, true,
					(_sortedAt ?? new Func<Vector2, float>(building.SortedAt))(foot), lift, building);
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Vertices are kept relative to stands, where Made puts the object. stands sits just below the
	/// sort line.
	/// </summary>
	private void Drawn(Vine vine, Vector2 foot, Vector2 way, float up, bool hanging, float sorted, float lift, Building on)
	{
		Points.Clear();
		Coords.Clear();
		Sways.Clear();
		Anchors.Clear();
		Colours.Clear();
		Corners.Clear();
		float phase = Range(0f, 10f);
		Vector2 stands = new Vector2(foot.x, sorted - 0.002f);

		Vector2 At(int across, int rise)
		{
			// Grid rows run downward in the world for hanging vines. Positions snap to the world
			// pixel grid before stands is taken off.
			Vector2 world = foot + way * (across * Pixel) + Vector2.up * (up + (hanging ? -rise : rise) * Pixel);
			return new Vector2(Mathf.Round(world.x / Pixel), Mathf.Round(world.y / Pixel)) * Pixel - stands;
		}

		// Each quad is two triangles over four corners. UV1 holds freedom, a phase shifted by the
		// anchor, a leaf flag and the height above the face's ground line. UV2 holds the world
		// anchor the quad sways about.
		void Quad(Vector2 corner, Color32 colour, float free, float leaf, Vector2 anchor)
		{
			int first = Points.Count;
			Points.Add(corner);
			Points.Add(corner + new Vector2(Pixel, 0f));
			Points.Add(corner + new Vector2(Pixel, Pixel));
			Points.Add(corner + new Vector2(0f, Pixel));
			Vector2 world = corner + stands;
			// The ground line runs through foot along way. For near-vertical faces, with |way.x|
			// at or below 0.05, foot.y is used as is.
			float ground = foot.y + (Mathf.Abs(way.x) > 0.05f ? way.y * (world.x - foot.x) / way.x : 0f);
			float height = world.y - ground - lift;
			for (int i = 0; i < 4; i++)
			{
				Coords.Add(new Vector2(0.5f, 0.5f));
				Sways.Add(new Vector4(free, phase + anchor.x * 3.1f + anchor.y * 1.7f, leaf, height));
				Anchors.Add(anchor + stands);
				Colours.Add(colour);
			}
			Corners.Add(first);
			Corners.Add(first + 2);
			Corners.Add(first + 1);
			Corners.Add(first);
			Corners.Add(first + 3);
			Corners.Add(first + 2);
		}

		List<(Vector2Int spot, Color32 colour, float free, Vector2Int from)> leafPixels = new List<(Vector2Int spot, Color32 colour, float free, Vector2Int from)>();
		foreach ((Vector2Int at, int shape, bool flipped, float free) leaf in vine.leaves)
		{
			string[] shape = Shapes[leaf.shape];
			int wide = shape[0].Length;
			for (int row = 0; row < shape.Length; row++)
			{
				for (int col = 0; col < wide; col++)
				{
					if (shape[row][col] != 'X')
						continue;
					int across = leaf.flipped ? wide - 1 - col : col;
					// The shading follows the mask. A top-row pixel with no 'X' to its left is
					// shine, one with nothing below is dark, a left edge or top-row pixel is lit,
					// and the rest are mid. In mask 0 the centre is mid and the bottom and sides
					// are dark.
					Color32 colour = row == 0 && (col == 0 || shape[0][col - 1] != 'X') ? LeafShine
						: row == shape.Length - 1 || shape[row + 1][col] != 'X' ? LeafDark
						: col == 0 || shape[row][col - 1] != 'X' || row == 0 ? LeafLit
						: LeafMid;
					// Rows are centred on leaf.at and mirror for hanging vines; flipped mirrors
					// the columns.
					int rise = shape.Length / 2 - row;
					leafPixels.Add((new Vector2Int(leaf.at.x + across - wide / 2, leaf.at.y + (hanging ? -rise : rise)), colour, leaf.free, leaf.at));
				}
			}
		}

		// Each stem and leaf pixel casts one shadow cell a column right and a row toward the
		// ground. The set merges overlaps, and cells at row 0 or below are dropped.
		HashSet<Vector2Int> shade = new HashSet<Vector2Int>();
		foreach (Vector2Int spot in vine.stem.Keys)
			shade.Add(new Vector2Int(spot.x + 1, spot.y + (hanging ? 1 : -1)));
		foreach (var pixel in leafPixels)
			shade.Add(new Vector2Int(pixel.spot.x + 1, pixel.spot.y + (hanging ? 1 : -1)));
		foreach (Vector2Int spot in shade)
		{
			if (spot.y > 0)
				Quad(At(spot.x, spot.y), Shadow, 0f, 0f, At(spot.x, spot.y));
		}
		foreach (KeyValuePair<Vector2Int, (Color32 colour, float free)> part in vine.stem)
			Quad(At(part.Key.x, part.Key.y), part.Value.colour, part.Value.free, 0f, At(part.Key.x, part.Key.y));
		foreach (var pixel in leafPixels)
			Quad(At(pixel.spot.x, pixel.spot.y), pixel.colour, pixel.free, 1f, At(pixel.from.x, pixel.from.y));
		// Each bloom is a 2×2 block whose top-right pixel always takes the third bloom colour.
		foreach ((Vector2Int at, Color32 colour) bloom in vine.blooms)
		{
			Vector2 anchor = At(bloom.at.x, bloom.at.y);
			Quad(At(bloom.at.x, bloom.at.y), bloom.colour, 0.6f, 1f, anchor);
			Quad(At(bloom.at.x + 1, bloom.at.y), bloom.colour, 0.6f, 1f, anchor);
			Quad(At(bloom.at.x, bloom.at.y + 1), bloom.colour, 0.6f, 1f, anchor);
			Quad(At(bloom.at.x + 1, bloom.at.y + 1), Blooms[2], 0.6f, 1f, anchor);
		}
		// A vine with no pixels is neither planned nor built.
		if (Points.Count == 0)
			return;

		Planned plan = new Planned
		{
			points = Points.ToArray(),
			coords = Coords.ToArray(),
			sways = Sways.ToArray(),
			anchors = Anchors.ToArray(),
			colours = Colours.ToArray(),
			corners = Corners.ToArray(),
			stands = stands,
			on = on
		};
		if (_later)
		{
			planned.Add(plan);
			return;
		}
		grown.Add(Made(plan, _parent, _pieces, _made, _name));
	}

	public static List<Grown> Realize(List<Planned> vines, Transform parent, List<GameObject> pieces, List<Object> made, string name)
	{
		List<Grown> result = new List<Grown>(vines.Count);
		foreach (Planned vine in vines)
			result.Add(Made(vine, parent, pieces, made, name));
		return result;
	}

	private static Grown Made(Planned vine, Transform parent, List<GameObject> pieces, List<Object> made, string name)
	{
		Mesh mesh = new Mesh { name = "Vine", hideFlags = HideFlags.DontSave };
		// Meshes over 65000 vertices switch to 32-bit indices.
		mesh.indexFormat = vine.points.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
		mesh.SetVertices(vine.points);
		mesh.SetUVs(0, vine.coords);
		mesh.SetUVs(1, vine.sways);
		mesh.SetUVs(2, vine.anchors);
		mesh.SetColors(vine.colours);
		mesh.SetTriangles(vine.corners, 0);
		Bounds bounds = mesh.bounds;
		// The bounds are widened to leave room for the shader's sway.
		bounds.Expand(0.3f);
		mesh.bounds = bounds;
		made.Add(mesh);

		GameObject go = new GameObject(name) { hideFlags = HideFlags.DontSave };
		go.transform.SetParent(parent, false);
		go.transform.position = new Vector3(vine.stands.x, vine.stands.y, 0f);
		go.transform.rotation = Quaternion.identity;
		Vector3 scale = parent.lossyScale;
		// Scale is the inverse of the parent's lossy scale, so vertices stay in world units under
		// a scaled parent.
		go.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(scale.x)), 1f / Mathf.Max(0.0001f, Mathf.Abs(scale.y)), 1f);
		pieces.Add(go);
		go.AddComponent<SortingGroup>().sortingLayerName = "Default";
		go.AddComponent<MeshFilter>().sharedMesh = mesh;
		MeshRenderer renderer = go.AddComponent<MeshRenderer>();
		// Look returns null when the Vine shader cannot be loaded.
		renderer.sharedMaterial = Look();
		Grown grown = new Grown { drawn = renderer, on = vine.on, cut = -1f, shown = -1f };
		// Cached cut and shown are seeded at -1 so the first Fade normally writes the vector.
		Fade(grown);
		renderer.sortingLayerName = "Default";
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		return grown;
	}

	private static Material Look()
	{
		if (_material != null)
			return _material;
		Shader shader = Resources.Load<Shader>("Vine");
		if (shader == null)
			return null;
		_material = new Material(shader) { name = "Vines", hideFlags = HideFlags.HideAndDontSave };
		_material.SetTexture("_MainTex", Texture2D.whiteTexture);
		return _material;
	}

	public sealed class Grown
	{
		public MeshRenderer drawn;
		public Building on;
		public float cut;
		public float shown;
	}

	private sealed class Vine
	{
		public readonly Dictionary<Vector2Int, (Color32 colour, float free)> stem = new Dictionary<Vector2Int, (Color32 colour, float free)>();
		public readonly List<(Vector2Int at, int shape, bool flipped, float free)> leaves = new List<(Vector2Int at, int shape, bool flipped, float free)>();
		public readonly List<(Vector2Int at, Color32 colour)> blooms = new List<(Vector2Int at, Color32 colour)>();
	}

	public sealed class Planned
	{
		internal Vector3[] points;
		internal Vector2[] coords;
		internal Vector4[] sways;
		internal Vector4[] anchors;
		internal Color32[] colours;
		internal int[] corners;
		internal Vector2 stands;
		internal Building on;
	}
}
}
