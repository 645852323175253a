using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using WorldLight;

namespace UI.Pixel {

/// <summary>
/// What the map draws from: water, roads, rock, growth and what is built, and which cells the
/// player has seen in the current scene.
/// </summary>
public sealed class SceneMap : IMapWorld, IMapBuilt, IMapStretch {
	public const float Cell = 3f;

	// What can move while the game is running is not made first - it is asked at the time,
	// over only the zone the map covers.

	Rect             _over;      // the place those lists are for
	int              _overFrame = -1;
	readonly List<Environment.WaterArea> _water = new();
	readonly List<Environment.Road>      _roads = new();
	readonly List<Environment.Cliff>     _rock  = new();

	public bool Ready(Rect area) => area.width > 60f || Environment.Road.Ready(area);

	/// <summary>The water and roads in <paramref name="area"/>, kept for the colour runs.</summary>
	public void Over(Rect area) {
		int frame = Time.frameCount;
		// The lists are gathered at most once a frame for one area. InOver only uses them in the
		// frame they were gathered.
		if (area == _over && frame == _overFrame) return;
		_over = area; _overFrame = frame;
		Environment.WaterArea.Among(area, _water);
		Environment.Road.Among(area, _roads);
		Environment.Cliff.Among(area, _rock);
	}

	bool InOver(Vector2 at) => _overFrame == Time.frameCount && _over.Contains(at);

	/// <summary>
	/// Marks the cells the height volumes cover, at the height they stand in the way.
	/// </summary>
	public void BuiltIn(Vector2 topLeft, float cell, int w, int h, float[] into) {
		Array.Clear(into, 0, w*h);
		// The box runs from topLeft down h cells, so volumes are gathered from its lowest corner
		// up to w by h cells above it.
		var topRight = new Vector2(topLeft.x, topLeft.y - h*cell);
		HeightVolume.Near(topRight, topRight + new Vector2(w, h)*cell, Near);

		foreach (var v in Near) {
			if (v == null || v.ignoredByHits || v.OnBody || !v.isActiveAndEnabled) continue;

			float lo = v.baseHeight, hi = Mathf.Max(v.TopHeight, v.baseHeight);
			// A volume counts as 1.2 if it spans height 1.1, otherwise as 0.5 if it spans 0.4;
			// below that it is left out.
			float weight = lo <= 1.1f && hi >= 1.1f ? 1.2f
				: lo <= 0.4f && hi >= 0.4f ? 0.5f : 0f;
			if (weight <= 0f) continue;

			v.FootprintRuns(topRight, cell, w, h, Runs);
			foreach (var run in Runs)
				for (int y = run.y; y <= run.z; y++) {
					int i = (h - 1 - y)*w + run.x;  // the bitmap keeps the first line at the top
					// Where volumes overlap, the highest value is kept.
					if (weight > into[i]) into[i] = weight;
				}
		}
	}

	static readonly List<Vector3Int> Runs = new();
	static readonly List<HeightVolume> Near = new();

	public float Water(Vector2 at) =>
		Environment.WaterArea.All.Count == 0 ? 0f : InOver(at) ? Environment.WaterArea.MapDepth(at, _water)
			: Environment.WaterArea.MapDepth(at);

	public int Road(Vector2 at) =>
		Environment.Road.All.Count == 0 ? -1 : InOver(at) ? Environment.Road.KindAt(at, _roads) : Environment.Road.KindAt(at);

	/// <summary>What stands higher than the ground on top of there.</summary>
	public float Built(Vector2 at) {
		HeightVolume.HittableNear(at, 0.2f, Near);
		if (Near.Count == 0) return 0f;
		// The taller test comes first so that 1.2 wins over 0.5.
		if (HeightVolume.SolidAmong(Near, at, 1.1f) != null) return 1.2f;
		return HeightVolume.SolidAmong(Near, at, 0.4f) != null ? 0.5f : 0f;
	}

	public float Growth(Vector2 at) => Environment.Grass.Thicket(at);
	public float Rock(Vector2 at) => InOver(at) ? Environment.Cliff.HeightAt(at, _rock) : Environment.Cliff.HeightAt(at);

	public float High(Vector2 at) => 0f;
	public float Wooded(Vector2 at) => 0f;
	public bool Outside(Vector2 at) => false;

	public float Explored {
		get { return _landCells <= 0 ? 0f : Mathf.Clamp01((float)_seenLand / _landCells); }
	}
	public bool Measured { get => _land != null; }

	/// <summary>Asked for again and again, so it has to be cheap when there is nothing new.</summary>
	public void Measure(Vector2[] edge) {
		// An edge is skipped when it is the same array as last time; equal contents in a new array
		// are measured again.
		if (edge == null || edge.Length < 3 || _measuring || edge == _landEdge) return;
		_landEdge = edge;
		_measuring = true;
		// The copy is measured on a worker, so changes the caller makes to its array later do not
		// reach it.
		var shape = (Vector2[])edge.Clone();
		int gen = _landGen;
		Core.Work.Run("Map.Measure", () => Lay(shape, gen), false);
	}

	/// <summary>Takes up the measured land once measuring is done.</summary>
	public void Settle() {
		// The seen count is taken again because the cells on land changed with the new mask.
		if (_measuring || _landMade == null) return;
		_land = _landMade; _landMade = null;
		_landX0 = _madeX0; _landY0 = _madeY0; _landW = _madeW; _landH = _madeH; _landCells = _madeCells;
		_seenLand = 0;
		foreach (long k in _seen) if (OnLand((int)(k >> 32), (int)k)) _seenLand++;
	}

	bool OnLand(int x, int y) {
		if (_land == null) return false;
		x -= _landX0; y -= _landY0;
		return x >= 0 && y >= 0 && x < _landW && y < _landH && _land[y * _landW + x];
	}

	void Lay(Vector2[] edge, int gen) {
		try {
			float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
			foreach (var p in edge) {
				minX = Mathf.Min(minX, p.x); minY = Mathf.Min(minY, p.y);
				maxX = Mathf.Max(maxX, p.x); maxY = Mathf.Max(maxY, p.y);
			}
			int x0 = Mathf.FloorToInt(minX / Cell), y0 = Mathf.FloorToInt(minY / Cell);
			int w = Mathf.FloorToInt(maxX / Cell) - x0 + 1, h = Mathf.FloorToInt(maxY / Cell) - y0 + 1;
			var mask = new bool[w * h];
			var xs = new List<float>();
			int cells = 0;
			// Scanline: each cell in, counting the edge crossings of its middle to its left
			for (int j = 0; j < h; j++) {
				float py = (y0 + j + 0.5f) * Cell;
				xs.Clear();
				for (int i = 0, l = edge.Length - 1; i < edge.Length; l = i++) {
					var a = edge[i]; var b = edge[l];
					// The test takes each side only when its ends lie on opposite sides of py,
					// with the lower end included, so a corner lying exactly on the line is
					// counted once. It also means b.y never equals a.y in the division.
					if (a.y > py != b.y > py) xs.Add(a.x + (py - a.y) / (b.y - a.y) * (b.x - a.x));
				}
				xs.Sort();
				// Sorted crossings pair up as inside stretches, so the shape is filled even-odd.
				for (int i = 0; i + 1 < xs.Count; i += 2) {
					// A cell is counted when its middle, (k + 0.5) * Cell, falls between two
					// crossings. With Cell 3 and crossings at 4 and 14, ax is ceil(0.83) = 1 and
					// bx is floor(4.17) = 4, whose middles run from 4.5 to 13.5 (before x0 is
					// taken off).
					int ax = Mathf.Max(0, Mathf.CeilToInt(xs[i] / Cell - 0.5f) - x0);
					int bx = Mathf.Min(w - 1, Mathf.FloorToInt(xs[i + 1] / Cell - 0.5f) - x0);
					for (int k = ax; k <= bx; k++) { mask[j * w + k] = true; cells++; }
				}
			}
			// Remember raises _landGen, so land measured for a scene already left is dropped.
			if (gen != _landGen) return;  // the scene went before it was done
			_madeX0 = x0; _madeY0 = y0; _madeW = w; _madeH = h; _madeCells = cells;
			_landMade = mask;
		} catch (Exception e) {
			Debug.LogWarning("[Map] the land not measured: " + e.Message);
		} finally {
			_measuring = false;
		}
	}

	bool[] _land, _landMade;
	Vector2[] _landEdge;
	int _landX0, _landY0, _landW, _landH, _landCells;   // the mask being drawn with
	int _seenLand;       // how many seen cells are on it, kept as the seen ground grows
	int _madeX0, _madeY0, _madeW, _madeH, _madeCells;   // the measured one, waiting to be taken up
	volatile bool _measuring;
	int _landGen;

	// Which cells have been seen is kept per scene, so leaving and coming back keeps the map

	public Rect Walked { get => _walked; }
	public int Version { get; private set; }
	readonly HashSet<long> _seen = new();
	Rect _walked;
	int _kx = int.MinValue, _ky, _kVersion = -1;
	float _ka, _kb, _kc, _kd;

	// Blocked places at rougher sizes than a cell, so a whole empty area does not cost a test
	// for every cell. Only cells that were seen are blocked, so nothing that was not on the map
	// is ever claimed to be there.
	const int SmallShift = 4, GreatShift = 8;
	readonly HashSet<long> _small = new(), _great = new();

	/// <summary>
	/// X sits in the high 32 bits and y in the low 32. The cast to uint keeps a negative y from
	/// spreading its sign bits over x, and (int)(k &gt;&gt; 32) with (int)k splits a key back into
	/// x and y.
	/// </summary>
	static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

	public void See(Vector2 from, float reach) {
		int r = Mathf.CeilToInt(reach / Cell);
		int cx = Mathf.FloorToInt(from.x / Cell), cy = Mathf.FloorToInt(from.y / Cell);
		var added = new Rect(from.x - reach, from.y - reach, reach*2f, reach*2f);
		_walked = _seen.Count == 0 ? added : Rect.MinMaxRect(
			Mathf.Min(_walked.xMin, added.xMin), Mathf.Min(_walked.yMin, added.yMin),
			Mathf.Max(_walked.xMax, added.xMax), Mathf.Max(_walked.yMax, added.yMax));
		for (int y = -r; y <= r; y++)
			for (int x = -r; x <= r; x++) {
				// Only cells within a disc of r cells around the player are seen.
				if (x*x + y*y > r*r) continue;
				if (!_seen.Add(Key(cx + x, cy + y))) continue;
				// Version rises for each new cell, which is what Known's cache and Store go by.
				Version++;
				Blocked(cx + x, cy + y);
				if (OnLand(cx + x, cy + y)) _seenLand++;
			}
	}

	void Blocked(int x, int y) {
		// Blocks are 16 and 256 cells on a side. The shift rounds negative cells down as well.
		_small.Add(Key(x >> SmallShift, y >> SmallShift));
		_great.Add(Key(x >> GreatShift, y >> GreatShift));
	}

	public bool AnySeen(Rect area) {
		if (_seen.Count == 0) return false;
		// The bounds are widened because Known blends neighbouring cells, so a seen cell just
		// outside the area still shows inside it.
		int x0 = Mathf.FloorToInt(area.xMin / Cell - 0.5f) - 1, x1 = Mathf.FloorToInt(area.xMax / Cell - 0.5f) + 2;
		int y0 = Mathf.FloorToInt(area.yMin / Cell - 0.5f) - 1, y1 = Mathf.FloorToInt(area.yMax / Cell - 0.5f) + 2;
		for (int gy = y0 >> GreatShift; gy <= y1 >> GreatShift; gy++)
			for (int gx = x0 >> GreatShift; gx <= x1 >> GreatShift; gx++) {
				if (!_great.Contains(Key(gx, gy))) continue;
				int ax0 = Mathf.Max(x0, gx << GreatShift) >> SmallShift;
				int ax1 = Mathf.Min(x1, ((gx + 1) << GreatShift) - 1) >> SmallShift;
				int ay0 = Mathf.Max(y0, gy << GreatShift) >> SmallShift;
				int ay1 = Mathf.Min(y1, ((gy + 1) << GreatShift) - 1) >> SmallShift;
				for (int ay = ay0; ay <= ay1; ay++)
					for (int ax = ax0; ax <= ax1; ax++) {
						if (!_small.Contains(Key(ax, ay))) continue;
						int bx0 = Mathf.Max(x0, ax << SmallShift);
						int bx1 = Mathf.Min(x1, ((ax + 1) << SmallShift) - 1);
						int by0 = Mathf.Max(y0, ay << SmallShift);
						int by1 = Mathf.Min(y1, ((ay + 1) << SmallShift) - 1);
						for (int y = by0; y <= by1; y++)
							for (int x = bx0; x <= bx1; x++)
								if (_seen.Contains(Key(x, y))) return true;
					}
			}
		return false;
	}

	public float Known(Vector2 at) {
		// Taking off half a cell makes a cell's middle read exactly its own value, with a blend of
		// four cells between middles.
		float fx = at.x / Cell - 0.5f, fy = at.y / Cell - 0.5f;
		int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy);
		float dx = fx - x, dy = fy - y;
		if (x != _kx || y != _ky || _kVersion != Version) {
			_kx = x; _ky = y; _kVersion = Version;
			_ka = _seen.Contains(Key(x, y)) ? 1f : 0f;
			_kb = _seen.Contains(Key(x + 1, y)) ? 1f : 0f;
			_kc = _seen.Contains(Key(x, y + 1)) ? 1f : 0f;
			_kd = _seen.Contains(Key(x + 1, y + 1)) ? 1f : 0f;
		}
		return Mathf.Lerp(Mathf.Lerp(_ka, _kb, dx), Mathf.Lerp(_kc, _kd, dx), dy);
	}

	string _file;
	int _storedVersion = -1;
	volatile bool _storing;

	/// <summary>
	/// Looks at what was already seen of this scene, and from now on where the player has been there
	/// is kept too. Without a scene name nothing is kept.
	/// </summary>
	public void Remember(string scene) {
		// This is written at once, before _file changes to the new scene.
		Store(now: true);  // what was seen before it is kept when the level goes

		_seen.Clear(); _small.Clear(); _great.Clear();
		_walked = default; Version++;
		_land = _landMade = null; _seenLand = _landCells = 0; _landEdge = null;
		_landGen++;
		_file = string.IsNullOrEmpty(scene) ? null
			: Path.Combine(Application.persistentDataPath, "MapSeen", scene + ".bin");
		// Nothing is written until something new is seen.
		if (_file == null || !File.Exists(_file)) { _storedVersion = Version; return; }

		try {
			byte[] d = File.ReadAllBytes(_file);
			// The file holds 8-byte keys. A short tail is ignored and keys already held are
			// skipped.
			for (int i = 0; i + 8 <= d.Length; i += 8) {
				long k = BitConverter.ToInt64(d, i);
				if (!_seen.Add(k)) continue;
				Blocked((int)(k >> 32), (int)k);
				var c = new Rect((int)(k >> 32) * Cell, (int)k * Cell, Cell, Cell);
				_walked = _seen.Count == 1 ? c : Rect.MinMaxRect(Mathf.Min(_walked.xMin, c.xMin), Mathf.Min(_walked.yMin, c.yMin), Mathf.Max(_walked.xMax, c.xMax), Mathf.Max(_walked.yMax, c.yMax));
			}
		} catch (Exception e) {
			Debug.LogWarning("[Map] seen land of " + scene + " not read back: " + e.Message);
		}
		// The reloaded cells refresh Known's cache, and are marked stored so they are not written
		// back unchanged.
		Version++;
		_storedVersion = Version;
	}

	/// <summary>Asked for as often as the map is redrawn, so it has to be free when nothing new was seen.</summary>
	public void Store(bool now = false) {
		// While a background write is running, only a call with now goes ahead.
		if (_file == null || Version == _storedVersion || (_storing && !now)) return;
		var d = new byte[_seen.Count * 8];
		int p = 0;
		foreach (long k in _seen) { BitConverter.TryWriteBytes(new Span<byte>(d, p, 8), k); p += 8; }
		_storedVersion = Version;
		// The file name is copied, so a write still running when the level is left goes to the
		// file it was meant for.
		string file = _file;
		if (now) { Write(file, d); return; }
		_storing = true;
		Core.Work.Run("Map.Store", () => { Write(file, d); _storing = false; }, false);
	}

	static void Write(string file, byte[] d) {
		try {
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			string tmp = file + ".new";  // a crash in the middle leaves what was there
			File.WriteAllBytes(tmp, d);
			// File.Move does not overwrite an existing file here, so the old one goes first.
			if (File.Exists(file)) File.Delete(file);
			File.Move(tmp, file);
		} catch (Exception e) {
			Debug.LogWarning("[Map] seen land not written: " + e.Message);
		}
	}
}

}
