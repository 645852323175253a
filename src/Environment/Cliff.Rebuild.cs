/*
 * Builds a cliff's rock from its drawn shapes and answers distance queries about that rock. Worked
 * rasterises the shapes into per-cell grids, derives distances, labelled pieces, heights and
 * dampness, then draws. Finished does the rest in one go, or Finishing and FinishSome do it in
 * steps under a time budget: slicing, volumes, walls and boulders. Dropped then frees the working
 * grids, keeping _away when roads end at the foot. The static queries read that _away field,
 * either live from All or through RockSnapshot copies. Restore rebuilds the state from a baked
 * record, shifted by however far the transform has moved since baking.
 */
using System;
using System.Collections.Generic;
using MyBox;
using UnityEngine;

namespace Environment
{
	public partial class Cliff : MonoBehaviour
	{
		[Tooltip("Drawn along an open line, a ridge of rock this wide. A closed line is the rock's own edge.")]
		[Range(0.8f, 8)] public float width = 2.5f;
		[Tooltip("How ragged its edge is.")] [Range(0, 1)] public float ragged = .5f;
		[Tooltip("A face on its line: how jagged its top is - columns broken off short here and there, the skyline dipping.")]
		[Range(0, 1)] public float jagged = 0.4f;

		[Tooltip("A ledge: walking off its lip from the top drops whoever does it down to its foot - a long way down hurts.")]
		public bool dropsDown = true;

		[Header("Height")]
		[Tooltip("How high its top stands, world units.")] [Range(.5f, 12)] public float height = 3;
		[Tooltip("How many steps up it goes from its edge to its top: 1 is a sheer face.")] [Range(1, 5)] public int shelves = 2;
		[Tooltip("How deep each step is, world units - narrower where the rock is too thin for them all.")] [Range(.4f, 3)] public float ledge = 1;
		[Tooltip("How much higher here and lower there it stands along its length.")] [Range(0, 1)] public float vary = 0.3f;
		[Tooltip("How unevenly its columns stand, each against the next.")] [Range(0, 1)] public float rough = .5f;

		[Tooltip("How wide its columns are, world units - its blocks and pillars, for the rounded kinds.")]
		[Range(0.7f, 3)] public float columns = 1.4f;
		[Tooltip("Moss over the tops of its columns, grass hanging over its edge and growing at its foot - more by water.")] [Range(0, 1)] public float overgrown = 0.5f;
		[Tooltip("Boulders fallen round its foot.")] [Range(0, 1)] public float boulders = 0.4f;

		[Header("All Of It")]
		[Tooltip("Nobody walks through it, and nobody finds a way through it.")]
		public bool blocksWay = true;

		[Tooltip("How much room a road cut through it has either side, world units.")]
		[Range(0, 2)] public float roadRoom = 0.3f;

		[Tooltip("Different numbers, different rock.")]
		public int seed = 1;

		[Tooltip("Moved, it comes out different, as rock would be somewhere else. Off: it keeps its look wherever it is put - for when it is where it should be and only needs shifting.")]
		public bool changesWhenMoved = true;

		private bool _stale = true;

		private readonly List<GameObject> _pieces = new List<GameObject>();
		private readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();
		private readonly List<List<Vector2>> _shapes = new List<List<Vector2>>();
		private readonly Dictionary<RectInt, Cut> _cuts = new Dictionary<RectInt, Cut>();
		private readonly List<float> _crossings = new List<float>();
		private readonly List<Vector2Int> _keys = new List<Vector2Int>();
		private readonly List<int> _tall = new List<int>();
		private readonly List<bool> _flat = new List<bool>();
		private readonly List<float> _damp = new List<float>();
		private readonly Stack<int> _flood = new Stack<int>();
		private readonly List<int> _sizes = new List<int>();
		private readonly List<int> _starts = new List<int>();
		private readonly List<int> _cellsOf = new List<int>();
		private readonly HashSet<int> _boulders = new HashSet<int>();
		private readonly List<(Vector2, float, float)> _heights = new List<(Vector2, float, float)>();
		private readonly Dictionary<int, Vector3> _rolled = new Dictionary<int, Vector3>();
		private readonly List<GameObject> _walls = new List<GameObject>();
		private readonly List<int> _boxes = new List<int>();
		private readonly List<(Vector2[], float[], float[], float, float)> _standing = new List<(Vector2[], float[], float[], float, float)>();
		private readonly List<(Vector2, float, float, int, int)> _caves = new List<(Vector2, float, float, int, int)>();
		private readonly HashSet<Building> _standingOn = new HashSet<Building>();
		private readonly List<WallLine> _lines = new List<WallLine>();

		/// <summary>
		/// Every registered cliff, scanned by RockDistance, EndsRoads and Rocks; entries are
		/// null-checked there, so a destroyed cliff left in the list is skipped.
		/// </summary>
		public static readonly List<Cliff> All = new List<Cliff>();

		private static readonly List<Vector3> Tracks = new List<Vector3>();
		private static readonly Dictionary<Texture2D, Color32[]> Read = new Dictionary<Texture2D, Color32[]>();

		private static readonly Color32[] Earth =
		{
			new Color32(58, 46, 36, 255),
			new Color32(80, 64, 48, 255),
			new Color32(102, 84, 62, 255),
			new Color32(124, 104, 78, 255),
		};

		private static readonly Vector2[] Corners4 = new Vector2[4];
		private static readonly Vector3 Light = new Vector3(-0.55f, -0.45f, 0.7f).normalized;

		private static readonly Color32[] Greens =
		{
			new Color32(34, 48, 26, 255),
			new Color32(52, 72, 34, 255),
			new Color32(74, 98, 44, 255),
			new Color32(100, 124, 54, 255),
			new Color32(132, 150, 70, 255),
		};

		private static readonly Color32[][] Palettes =
		{
			new[]
			{
				new Color32(58, 62, 72, 255),
				new Color32(88, 94, 104, 255),
				new Color32(120, 126, 134, 255),
				new Color32(150, 156, 160, 255),
				new Color32(182, 186, 186, 255),
			},
			new[]
			{
				new Color32(70, 72, 74, 255),
				new Color32(104, 106, 104, 255),
				new Color32(136, 137, 131, 255),
				new Color32(164, 164, 155, 255),
				new Color32(190, 189, 178, 255),
			},
			new[]
			{
				new Color32(88, 64, 46, 255),
				new Color32(124, 96, 66, 255),
				new Color32(158, 126, 86, 255),
				new Color32(184, 152, 106, 255),
				new Color32(206, 176, 128, 255),
			},
			new[]
			{
				new Color32(66, 64, 66, 255),
				new Color32(98, 94, 93, 255),
				new Color32(128, 122, 119, 255),
				new Color32(154, 147, 141, 255),
				new Color32(180, 172, 164, 255),
			},
			new[]
			{
				new Color32(74, 66, 60, 255),
				new Color32(112, 102, 91, 255),
				new Color32(148, 138, 123, 255),
				new Color32(182, 172, 154, 255),
				new Color32(212, 204, 186, 255),
			},
		};

		/// <summary>
		/// Entry 0 is default, all four channels zero, alpha included.
		/// </summary>
		private static readonly Color32[] Lichen =
		{
			default,
			new Color32(170, 172, 124, 255),
			new Color32(158, 160, 104, 255),
			new Color32(168, 174, 146, 255),
			new Color32(184, 182, 142, 255),
		};

		private static readonly List<Vector2> Foot = new List<Vector2>();
		private static readonly List<float> FootSunk = new List<float>();
		private static readonly List<Vector2> Skyline = new List<Vector2>();

		private static readonly Color32 Hewn = new Color32(196, 190, 176, 255);
		private static readonly Color32 Seep = new Color32(40, 38, 32, 255);
		private static readonly Color32 CavePit = new Color32(12, 10, 9, 255);
		private static readonly Color32 CaveSoot = new Color32(26, 22, 20, 255);

		private static readonly Color32[] FallenLeaves =
		{
			new Color32(112, 58, 30, 255),
			new Color32(146, 80, 36, 255),
			new Color32(172, 110, 44, 255),
			new Color32(96, 68, 40, 255),
			new Color32(138, 116, 58, 255),
		};

		private static readonly Color32[] Bracken =
		{
			new Color32(92, 54, 30, 255),
			new Color32(128, 76, 38, 255),
			new Color32(154, 98, 46, 255),
		};

		/// <summary>
		/// The five Cave arrays each hold three entries.
		/// </summary>
		private static readonly float[] CaveFloor = { 0.38f, 0.5f, 0.22f };
		private static readonly float[] CaveBack = { 0.4f, 0.5f, 0f };
		private static readonly float[] CaveWalls = { 0.5f, 0.7f, 0.35f };
		private static readonly float[] CaveRagged = { 3f, 2f, 3.5f };
		private static readonly int[] CaveLip = { 7, 5, 7 };

		/// <summary>
		/// StepX/StepY give the unit move for directions 0 to 3: +x, +y, -x, -y. The Left and Right
		/// tables hold one cell offset per direction.
		/// </summary>
		private static readonly int[] StepX = { 1, 0, -1, 0 };
		private static readonly int[] StepY = { 0, 1, 0, -1 };
		private static readonly int[] LeftX = { 0, -1, -1, 0 };
		private static readonly int[] LeftY = { 0, 0, -1, -1 };
		private static readonly int[] RightX = { 0, 0, -1, -1 };
		private static readonly int[] RightY = { -1, 0, 0, -1 };

		private static readonly List<Vector2> Traced = new List<Vector2>();
		private static readonly Stack<(int, int)> Spans = new Stack<(int, int)>();
		private static readonly List<float> Rises = new List<float>();

		private static double _msPerPoint = 0.05;

		/// <summary>
		/// Sentinels for the background wall-line job: it returns Yes once WallLines has run, so a
		/// null result tells the callback to run it on this thread.
		/// </summary>
		private static readonly object Yes = new object();
		private static readonly object No = new object();

		/// <summary>
		/// Builds every per-cell grid for the current _w by _h area and draws the rock; returns
		/// false, having drawn nothing, when no cell ends up labelled.
		/// </summary>
		private bool Worked()
		{
			var cells = _w * _h;
			_inside = new bool[cells];
			_deep = new float[cells];
			_away = new float[cells];
			_label = new int[cells];

			foreach (var shape in _shapes)
			{
				Fill(shape);
			}

			// Two Chamfer passes over the same _inside mask, one per flag, fill _deep and _away.
			Passes();
			Chamfer(_inside, true, _deep);
			Chamfer(_inside, false, _away);
			Columns();
			Heights();
			Split();
			Strew();

			_damp.Clear();

			// Sums the grid position of each label's cells to find its centre. Label 0 is no rock
			// and is skipped, so entry 0 stays empty. With _w = 10, cell 23 is column 3, row 2,
			// adding (_x0 + 3, _y0 + 2).
			var sums = new Vector2[_keys.Count];
			var counts = new int[_keys.Count];

			for (var i = 0; i < cells; i++)
			{
				var label = _label[i];
				if (label != 0)
				{
					sums[label] += new Vector2(_x0 + i % _w, _y0 + i / _w);
					counts[label]++;
				}
			}

			// DampAt is only asked when some water area exists. A key with no cells gets 0,
			// avoiding a divide by zero.
			var wet = WaterArea.All.Count > 0;

			for (var key = 0; key < _keys.Count; key++)
			{
				_damp.Add(wet && counts[key] > 0 ? WaterArea.DampAt(this.World(sums[key] / counts[key])) : 0f);
			}

			// Each labelled cell takes its label's height from _tall; unlabelled cells stay 0.
			_high = new int[cells];
			var any = false;

			for (var i = 0; i < cells; i++)
			{
				var label = _label[i];
				if (label != 0)
				{
					_high[i] = _tall[label];
					any = true;
				}
			}

			if (!any)
			{
				return false;
			}

			Heighted();
			Rounded();

			if (_drawnFace)
			{
				Silhouetted();
			}

			if (IsLedge && !_drawnFace)
			{
				Flared();
			}

			if (faceOnLine)
			{
				Jagged();
			}

			// Number of 8-cell blocks, rounded up: _w = 17 gives (17 + 7) / 8 = 3.
			_cw = (_w + 8 - 1) / 8;
			_ch = (_h + 8 - 1) / 8;
			_raw = ByCell(1f);

			// Hash of the raw block values, starting from 17 and multiplying by 31 per value. XOR
			// binds looser than *, so the result is hash ^ (_x0 * 7919) ^ (_y0 * 104729), which
			// ties the hash to the grid origin.
			var hash = 17;
			foreach (var raw in _raw)
			{
				hash = hash * 31 + Mathf.RoundToInt(raw);
			}
			RawHash = hash ^ _x0 * 7919 ^ _y0 * 104729;

			if (!IsLedge)
			{
				Joined();
			}

			Grounded();

			// _tall is rebuilt as each label's highest cell from _high as it now stands. tallest
			// covers every cell.
			for (var i = 0; i < _tall.Count; i++)
			{
				_tall[i] = 0;
			}

			var tallest = 0;

			for (var i = 0; i < cells; i++)
			{
				if (_label[i] != 0)
				{
					_tall[_label[i]] = Mathf.Max(_tall[_label[i]], _high[i]);
				}
				tallest = Mathf.Max(tallest, _high[i]);
			}

			_walk = ByCell(Pixel);
			Faced();

			// For ledges without a drawn face, the face is tapered, then grounded and faced again,
			// so _walk from above feeds the first Faced only.
			if (IsLedge && !_drawnFace)
			{
				Tapered();
				Grounded();
				Faced();
			}

			// Ledges keep no walk or raw grid, and their RawHash is 0.
			if (IsLedge)
			{
				_walk = null;
				_raw = null;
				RawHash = 0;
			}

			// _away was first filled from the shape mask; it is refilled here from the labelled
			// cells, so that it matches the rock actually built.
			var rock = new bool[cells];
			for (var i = 0; i < cells; i++)
			{
				rock[i] = _label[i] != 0;
			}

			Chamfer(rock, false, _away);
			Draw(tallest);
			Shown();

			if (Away)
			{
				Upturned();
			}

			// Kept in world units for Sliced and Slice.
			_tallest = tallest * Pixel;
			return true;
		}

		/// <summary>
		/// Finishes in one call: slices every band, builds volumes, builds walls only when
		/// blocksWay is set, then frees the working grids. It always returns true.
		/// </summary>
		private bool Finished()
		{
			using (BuildTimes.Time("Cliff.Sliced"))
			{
				Sliced(_tallest);
			}

			using (BuildTimes.Time("Cliff.Volumes"))
			{
				Volumes();
			}

			if (blocksWay)
			{
				using (BuildTimes.Time("Cliff.Walled"))
				{
					Walled();
				}
			}

			Dropped();
			return true;
		}

		/// <summary>
		/// Frees the working grids. _away stays for EndAtFoot cliffs because RockDistance,
		/// EndsRoads and Rocks read it. In edit mode or when headless, the cached tiles, cuts and
		/// slope grids are cleared as well.
		/// </summary>
		private void Dropped()
		{
			_pixels = null;
			_drawn = null;
			_depth = null;
			_owner = null;
			_kind = null;
			_inside = null;
			_deep = null;
			_high = null;
			_label = null;
			_ramp = null;

			if (roads != RoadsMeet.EndAtFoot)
			{
				_away = null;
			}

			if (!Application.isPlaying || Core.Headless.Active)
			{
				_heapAt = null;
				_crease = null;
				_slopeX = _slopeY = null;
				_sloped = null;
				_cuts.Clear();
				_tiles = null;
				_kitPixels = null;
			}
		}

		/// <summary>
		/// Starts the stepped finish. gen is stored so FinishSome can tell when a newer draw
		/// (_drawGen) has superseded this one.
		/// </summary>
		private void Finishing(int gen, Rect was)
		{
			_drawing = true;
			_step = _stepAt = 0;
			_stepGen = gen;
			_stepWas = was;
			BandsReady();
			FinishSome();
		}

		/// <summary>
		/// Runs finishing steps 0 to 5 until the BuildQueue budget, at least half a unit, runs out,
		/// then asks for another turn. Step 6 means done: Dropped, then Ended. If the cliff is
		/// disabled it forgets itself; if a rebuild was asked for or the generation changed, it
		/// drops the stepped state and builds again.
		/// </summary>
		private void FinishSome()
		{
			if (this == null)
			{
				return;
			}

			if (!isActiveAndEnabled || _again || _stepGen != _drawGen)
			{
				_drawing = false;
				_stepGround = null;
				_stepMine = null;
				_lines.Clear();

				if (!isActiveAndEnabled)
				{
					Forgot();
					return;
				}

				_again = false;
				Build();
				return;
			}

			using (BuildTimes.Time("Cliff.Finished"))
			{
				var until = BuildTimes.Now + Math.Max(BuildQueue.Room, 0.5);
				// The wall grid has one extra block on each side of the _cw by _ch blocks.
				var w = _cw + 2;
				var h = _ch + 2;

				switch (_step)
				{
					case 0:
						using (BuildTimes.Time("Cliff.Sliced"))
						{
							// The check comes after each slice, so every call slices at least one
							// band while any remain.
							while (_stepAt < _bands.Count)
							{
								this.Slice(_bands[_stepAt++], _tallest);
								if (BuildTimes.Now >= until)
								{
									break;
								}
							}
						}

						if (_stepAt >= _bands.Count)
						{
							_bands = null;
							_step = 1;
							_stepAt = 0;
						}
						break;

					case 1:
						using (BuildTimes.Time("Cliff.Volumes"))
						{
							Volumes();
						}
						// Without blocksWay it jumps straight to 6, skipping walls, laid lines and
						// boulders.
						_step = blocksWay ? 2 : 6;
						break;

					case 2:
						if (_stepGround == null)
						{
							_stepGround = new float[w * h];
							_stepMine = new bool[w * h];
						}

						using (BuildTimes.Time("Cliff.Wall rows"))
						{
							// do-while: every turn lays at least one of the h rows.
							do
							{
								WallRow(_stepAt++, w, _stepGround, _stepMine);
							}
							while (_stepAt < h && BuildTimes.Now < until);
						}

						if (_stepAt >= h)
						{
							_step = 3;
						}
						break;

					case 3:
					{
						// The arrays go to the job and the fields are cleared, so a restart
						// allocates fresh ones rather than sharing these.
						var ground = _stepGround;
						var mine = _stepMine;
						_stepGround = null;
						_stepMine = null;
						_stepAt = 0;
						_step = 4;

						// The job's callback continues with FinishSome itself, so this case
						// returns without queueing another turn.
						BuildQueue.Apart<object>(() =>
						{
							WallLines(w, h, ground, mine);
							return Yes;
						}, (made, failed) =>
						{
							if (this == null)
							{
								return;
							}

							if (made == null)
							{
								using (BuildTimes.Time("Cliff.Wall lines"))
								{
									WallLines(w, h, ground, mine);
								}
							}

							FinishSome();
						});
						return;
					}

					case 4:
						using (BuildTimes.Time("Cliff.Laid"))
						{
							// LayLines advances _stepAt itself and returns true once every line is
							// laid.
							if (LayLines(ref _stepAt, until))
							{
								_step = 5;
							}
						}
						break;

					case 5:
						using (BuildTimes.Time("Cliff.Boulders"))
						{
							Boulders();
						}
						_lines.Clear();
						_step = 6;
						break;
				}

				if (_step < 6)
				{
					BuildQueue.Ask(this, 1, FinishSome, () => true, null);
					return;
				}

				Dropped();
				_drawing = false;
				Ended(true, _stepWas);
			}
		}

		/// <summary>
		/// Smallest _away distance, in world units, at a world point among live EndAtFoot cliffs
		/// that are not mid-drawing; float.MaxValue when none covers it. The cell is floor(at /
		/// Pixel - anchor) - origin: at.x / Pixel = 105.3, anchor.x = 100 and _x0 = 2 give
		/// floor(5.3) - 2 = 3.
		/// </summary>
		public static float RockDistance(Vector2 at)
		{
			var nearest = float.MaxValue;

			foreach (var cliff in All)
			{
				if (cliff != null && cliff.roads == RoadsMeet.EndAtFoot && cliff._away != null &&
				    !cliff._drawing && cliff._bounds.Contains(at))
				{
					var x = Mathf.FloorToInt(at.x / Pixel - cliff._anchor.x) - cliff._x0;
					var y = Mathf.FloorToInt(at.y / Pixel - cliff._anchor.y) - cliff._y0;

					if (x >= 0 && y >= 0 && x < cliff._w && y < cliff._h)
					{
						nearest = Mathf.Min(nearest, cliff._away[y * cliff._w + x] * Pixel);
					}
				}
			}

			return nearest;
		}

		/// <summary>
		/// Combines the AwayHash of each cliff that EndsHere accepts, in All order, so the result
		/// depends on list order too; 0 when none match.
		/// </summary>
		public static int EndsRoads(Rect area)
		{
			var hash = 0;

			foreach (var cliff in All)
			{
				if (EndsHere(cliff, area))
				{
					hash = hash * 31 + cliff.AwayHash();
				}
			}

			return hash;
		}

		private static bool EndsHere(Cliff cliff, Rect area)
		{
			return cliff != null && cliff.roads == RoadsMeet.EndAtFoot && cliff._away != null &&
			       !cliff._drawing && cliff._bounds.Overlaps(area);
		}

		/// <summary>
		/// Snapshots the cliffs that EndsHere accepts. had is returned as it is when it lists the
		/// same _away arrays by reference, in the same order and the same count; a cliff that built
		/// a new _away array forces a new snapshot.
		/// </summary>
		internal static RockSnapshot[] Rocks(Rect area, RockSnapshot[] had)
		{
			var count = 0;
			var same = had != null;

			foreach (var cliff in All)
			{
				if (!EndsHere(cliff, area))
				{
					continue;
				}

				if (same && (count >= had.Length || had[count].away != cliff._away))
				{
					same = false;
				}

				count++;
			}

			if (same && count == had.Length)
			{
				return had;
			}

			var rocks = new RockSnapshot[count];
			count = 0;

			foreach (var cliff in All)
			{
				if (EndsHere(cliff, area))
				{
					// away is the cliff's own array reference, not a copy.
					rocks[count++] = new RockSnapshot
					{
						away = cliff._away,
						x0 = cliff._x0,
						y0 = cliff._y0,
						w = cliff._w,
						h = cliff._h,
						hash = cliff.AwayHash(),
						anchor = cliff._anchor,
						bounds = cliff._bounds,
					};
				}
			}

			return rocks;
		}

		/// <summary>
		/// Same hash as the live EndsRoads, using each hash stored at snapshot time. Only bounds
		/// are rechecked, the other conditions having been applied when the snapshot was taken.
		/// </summary>
		internal static int EndsRoads(RockSnapshot[] rocks, Rect area)
		{
			var hash = 0;

			foreach (var rock in rocks)
			{
				if (rock.bounds.Overlaps(area))
				{
					hash = hash * 31 + rock.hash;
				}
			}

			return hash;
		}

		/// <summary>
		/// Same cell mapping as the live RockDistance, but reads only the snapshots.
		/// </summary>
		internal static float RockDistance(RockSnapshot[] rocks, Vector2 at)
		{
			var nearest = float.MaxValue;

			foreach (var rock in rocks)
			{
				if (!rock.bounds.Contains(at))
				{
					continue;
				}

				var x = Mathf.FloorToInt(at.x / Pixel - rock.anchor.x) - rock.x0;
				var y = Mathf.FloorToInt(at.y / Pixel - rock.anchor.y) - rock.y0;

				if (x >= 0 && y >= 0 && x < rock.w && y < rock.h)
				{
					nearest = Mathf.Min(nearest, rock.away[y * rock.w + x] * Pixel);
				}
			}

			return nearest;
		}

		/// <summary>
		/// Cached by the identity of the _away array, so it is only recomputed after _away is
		/// replaced. The anchor is rounded to quarters, and distances are capped at 4096 and
		/// rounded to eighths. Products wrap in C#'s default unchecked context.
		/// </summary>
		private int AwayHash()
		{
			if (_awayHashed == _away)
			{
				return _awayHash;
			}

			var hash = ((_x0 * 31 + _y0) * 31 + _w) * 31 + _h;
			hash = (hash * 31 + Mathf.RoundToInt(_anchor.x * 4f)) * 31 + Mathf.RoundToInt(_anchor.y * 4f);

			foreach (var away in _away)
			{
				hash = hash * 31 + Mathf.RoundToInt(Mathf.Min(away, 4096f) * 8f);
			}

			_awayHashed = _away;
			_awayHash = hash;
			return hash;
		}

		/// <summary>
		/// Turns an empty array into null, so callers need only test for null.
		/// </summary>
		private static T[] Some<T>(T[] all)
		{
			if (all == null || all.Length == 0)
			{
				return null;
			}

			return all;
		}

		/// <summary>
		/// Rebuilds the grid state from baked. The move since baking, in grid units, is (position -
		/// bake.at) / Pixel; it shifts the anchor, and the bounds by the same amount in world
		/// units.
		/// </summary>
		private void Restore()
		{
			var bake = baked;
			var moved = ((Vector2)transform.position - bake.at) / Pixel;

			_anchor = bake.anchor + moved;
			_x0 = bake.x0;
			_y0 = bake.y0;
			_w = bake.w;
			_h = bake.h;
			_cw = bake.cw;
			_ch = bake.ch;
			_bounds = new Rect(bake.bounds.position + moved * Pixel, bake.bounds.size);
			_walk = Some(bake.walk);
			_raw = Some(bake.raw);
			RawHash = bake.rawHash;
			_foot = Some(bake.foot);
			_face = Some(bake.face);
			_shown = Some(bake.shown);
			_away = null;

			_rolled.Clear();
			for (var i = 0; bake.rolled != null && i < bake.rolled.Length; i++)
			{
				_rolled[i] = bake.rolled[i];
			}

			// bake.rock packs one cell per bit: cell i is bit i & 7 of byte i >> 3, so cell 10 is
			// bit 2 of byte 1. The length check ensures there are enough bytes for all _w * _h
			// cells. Only EndAtFoot cliffs rebuild _away; for others it stays null.
			if (roads == RoadsMeet.EndAtFoot && bake.rock != null && bake.rock.Length * 8 >= _w * _h)
			{
				var rock = new bool[_w * _h];
				for (var i = 0; i < rock.Length; i++)
				{
					rock[i] = (bake.rock[i >> 3] & 1 << (i & 7)) != 0;
				}

				_away = new float[rock.Length];
				Chamfer(rock, false, _away);
			}
		}

		/// <summary>
		/// In play mode and for non-ledges only, adds or removes each child sprite named "Cliff
		/// Rock…" from SeeThrough, using the baked height.
		/// </summary>
		private void Seen(bool seen)
		{
			if (!Application.isPlaying || IsLedge)
			{
				return;
			}

			foreach (Transform child in transform)
			{
				if (child.name.StartsWith("Cliff Rock") && child.TryGetComponent<SpriteRenderer>(out var sprite))
				{
					if (seen)
					{
						SeeThrough.Add(sprite, baked.tall, null, false, null);
					}
					else
					{
						SeeThrough.Remove(sprite);
					}
				}
			}
		}

		[ButtonMethod]
		private void Render()
		{
		}

		[ButtonMethod]
		private void ReRender()
		{
		}

		[ButtonMethod]
		private void Edit()
		{
		}

		/// <summary>
		/// For ledges, joins column x to x + 1 for each even x, at the height foot plus face,
		/// skipping a pair if either foot is negative. It then outlines each shape, closing it back
		/// to its first point through the modulo.
		/// </summary>
		private void OnDrawGizmosSelected()
		{
			if (IsLedge && _foot != null && _face != null)
			{
				Gizmos.color = new Color(1f, .55f, .2f, .8f);

				var count = Mathf.Min(_foot.Length, _face.Length);

				for (var x = 0; x + 1 < count; x += 2)
				{
					if (_foot[x] >= 0 && _foot[x + 1] >= 0)
					{
						Gizmos.DrawLine(
							this.World(_x0 + x, _y0 + _foot[x] + _face[x]),
							this.World(_x0 + x + 1, _y0 + _foot[x + 1] + _face[x + 1]));
					}
				}
			}

			Gizmos.color = new Color(.6f, .6f, .55f, .9f);

			foreach (var shape in _shapes)
			{
				for (var i = 0; i < shape.Count; i++)
				{
					Gizmos.DrawLine(this.World(shape[i]), this.World(shape[(i + 1) % shape.Count]));
				}
			}
		}

		/// <summary>
		/// Row-major pixel block; At indexes y * w + x without range checks.
		/// </summary>
		private sealed class Cut
		{
			public Color32[] pixels;
			public int w;
			public int h;

			public Color32 At(int x, int y)
			{
				return pixels[y * w + x];
			}
		}

		private sealed class Band
		{
			public Color32[] cut;
			public Color32[] normals;
			public int cw;
			public int ch;
			public Vector2 stands;
			public Vector2 pivot;
			public bool heap;
		}

		/// <summary>
		/// Copy of the fields the static distance queries read. away is shared with the cliff, not
		/// copied.
		/// </summary>
		internal sealed class RockSnapshot
		{
			public float[] away;
			public int x0;
			public int y0;
			public int w;
			public int h;
			public int hash;
			public Vector2 anchor;
			public Rect bounds;
		}

		/// <summary>
		/// Only EndAtFoot cliffs keep _away and answer RockDistance and EndsRoads.
		/// </summary>
		public enum RoadsMeet
		{
			[Tooltip("A road run into it cuts its way through: a pass between the rocks.")]
			CutThrough,

			[Tooltip("A road run into it ends at its foot.")]
			EndAtFoot,
		}
	}
}
