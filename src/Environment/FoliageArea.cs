using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
	//Foliage areas — editor-placed regions, a rectangle or a spline outline,
	//that set how the ground's plants grow within them.
	[ExecuteAlways]
	public class FoliageArea : MonoBehaviour
	{
		public enum GrassKind
		{
			[Tooltip("As the ground would have it.")]            AsIs,
			[Tooltip("Nothing grows.")]                          None,
			[Tooltip("A close-cropped lawn, a few pixels high.")] Lawn,
			[Tooltip("Ordinary grass.")]                         Grass,
			[Tooltip("Long grass, to the knee.")]                Long,
			[Tooltip("Left to grow: up past the knee, going dry at the top.")] Overgrown,
		}

		public enum BushKind
		{
			[Tooltip("As the ground would have it.")]  AsIs,
			[Tooltip("No bushes.")]                    None,
			[Tooltip("A bush here and there.")]        Scattered,
			[Tooltip("Bushes close together.")]        Thicket,
		}

		//Which species grow — a mask, any mix; none ticked means the usual
		//wood.
		[Flags]
		public enum Species
		{
			[Tooltip("Hazel: many stems, going yellow.")]                       Hazel     = 1,
			[Tooltip("Hawthorn: rusting, hung with red haws.")]                 Hawthorn  = 2,
			[Tooltip("Elder: green longest, the last black berries.")]          Elder     = 4,
			[Tooltip("Blackthorn: dark, blue sloes.")]                          Blackthorn = 8,
			[Tooltip("Dog rose: lower and arching, yellowing, red hips.")]      DogRose   = 16,
			[Tooltip("Dogwood: deep red-purple leaves, black berries.")]        Dogwood   = 32,
			[Tooltip("Spindle: pink-red leaves, pink and orange fruit.")]       Spindle   = 64,
			[Tooltip("Grey and purple willow scrub of the wet meadows: grey-green, yellowing.")]	Sallow = 128,
			[Tooltip("Juniper: dark, narrow and upright - the old pastures.")]	Juniper = 256,
			[Tooltip("Bramble and raspberry: the clearings and the fellings.")]	Bramble = 512,
			[Tooltip("Male and lady fern, still green.")]					Fern    = 1024,
			[Tooltip("Bracken gone rusty.")]								Bracken = 2048,
		}

		//What is sown here, if anything.
		public enum CropKind
		{
			[Tooltip("No crop - grass as set above.")] None,
			Wheat,
			Barley,
			Flax,
			[Tooltip("Ploughed, harrowed and sown with winter grain: the shoots coming up green along the furrows.")] Sown,
			[Tooltip("Reaped: pale stubble on the trodden earth, green coming through, flattened where the beasts grazed it.")] Stubble,
			[Tooltip("Fresh ploughed, not sown yet: bare furrows.")] Ploughed,
		}

		public GrassKind  grass;
		public BushKind   bushes;
		[Tooltip("Which bushes grow here - none ticked, the usual mix.")]
		public Species    species;
		[Tooltip("How far it reaches either side of where it is, in world units.")]
		public Vector2 size = new Vector2(4f, 3f);
		[Tooltip("How thick the grass grows, against the usual.")]
		[Range(0f, 2f)] public float grassDensity = 1f;
		[Tooltip("How many flowers, against the usual - 0 none.")]
		[Range(0f, 4f)] public float flowers = 1f;
		[Tooltip("The kinds of bush that grow here: shrubs, brambles, tall bushes.")]
		public bool shrubs = true, brambles = true, tallBushes = true;
		[Tooltip("How many of its bushes are big ones - hazel, elder, blackthorn, taller than a man and thick with leaf.")]
		[Range(0f, 1f)] public float big = 0.8f;
		[Tooltip("Reed and sedge standing thick through the grass: the belt round still water and a wet meadow - 0 none.")]
		[Range(0f, 1.5f)] public float reeds;
		[Tooltip("No wood grows over it: a field, a meadow, the ground of a village - trees of a forest drawn over it keep off.")]
		public bool clearsTrees;

		[Header("Field")]
		[Tooltip("Sown with a crop, in rows, instead of grass.")]
		public CropKind crop = CropKind.None;
		[Tooltip("Rows running across the screen; off, up and down it.")]
		public bool rowsAcross = true;
		[Tooltip("The rows turned from that, degrees anticlockwise - a strip's furrows run along it.")]
		[Range(-90f, 90f)] public float rowAngle;

		//Finer test of whether a spot lies inside the bounds — set from the
		//outline when there is one.
		public Func<Vector2, bool> covers;
		readonly List<Vector2> _outline = new List<Vector2>();
		static readonly List<FoliageArea> All = new List<FoliageArea>();
		static readonly List<FoliageArea> Fields = new List<FoliageArea>();
		static int _mainThread = -1;
		static readonly Dictionary<Vector2Int, List<FoliageArea>> Buckets =
			new Dictionary<Vector2Int, List<FoliageArea>>();
		const float BucketUnits = 32f;
		static bool _bucketed;
		static int _lookAt;
		Rect _was;
		SplineContainer _spline;
		Rect _shape;		//the outlined area's bounds
		Func<Vector2, bool> _inside;
		const int RowsKept = 4;
		static readonly Action Watched = () =>
		{
			using (BuildTimes.Timer w = BuildTimes.Time("Foliage"))
			{
				//A share of the areas each turn, taken in rotation.
				for (int n = LookOver.Share(All.Count); n-- > 0 && All.Count > 0;)
				{
					_lookAt = LookOver.Next(_lookAt, All.Count);
					FoliageArea a = All[_lookAt];
					if (a != null && a.isActiveAndEnabled) a.TimedUpdate();
				}
			}
		};
		readonly float[] _rowAt = new float[RowsKept];
		[NonSerialized] int _rowsKept, _rowNext;

		public bool Soil     => crop == CropKind.Ploughed || crop == CropKind.Sown || crop == CropKind.Stubble;
		public bool Standing => crop == CropKind.Wheat || crop == CropKind.Barley || crop == CropKind.Flax;
		public bool Spared   => crop != CropKind.None && crop != CropKind.Stubble;

		//Bumped each time the bucket index is marked for rebuilding.
		public static int Version { get; private set; }

		//Unit direction the rows run, anticlockwise, as packed for drawing.
		public Vector2 RowWay
		{
			get
			{
				// Rows have no heading, so the angle is folded into 0-180 degrees: -30 across
				// gives 150, and -30 up and down gives 60.
				float a = Mathf.Repeat(rowAngle + (rowsAcross ? 0f : 90f), 180f) * Mathf.Deg2Rad;
				// Passed through the same packing the drawing uses, so this direction matches the
				// drawn rows to the packed precision.
				return FieldSoil.Unpack(FieldSoil.PackX(Mathf.Cos(a)), FieldSoil.PackY(Mathf.Sin(a)));
			}
		}

		public static event Action<FoliageArea> Cleared;	//raised when an area that clears trees is enabled

		public void Edge(List<Vector2> into)
		{
			into.Clear();
			if (Outlined) into.AddRange(_outline);
			else
			{
				Rect a = Area;
				into.Add(a.min);
				into.Add(new Vector2(a.xMax, a.yMin));
				into.Add(a.max);
				into.Add(new Vector2(a.xMin, a.yMax));
			}
		}

		//whether a spline outline gives the shape
		public bool Outlined => _outline.Count >= 3;

		public Rect Area => Outlined
			? _shape
			: new Rect((Vector2)transform.position - size * 0.5f, size);

		//The one under a spot — the most particular, the smallest that
		//holds it.
		public static FoliageArea At(Vector2 at)
		{
			FoliageArea best = null; float small = float.MaxValue;
			// An area is listed in every bucket it touches, so the spot's own bucket holds every
			// candidate.
			if (!Index().TryGetValue(Bucket(at), out List<FoliageArea> near)) return null;
			foreach (FoliageArea a in near)
			{
				if (a == null || !a.Area.Contains(at)) continue;
				if (a.covers != null && !a.covers(at)) continue;
				float s = a.size.x * a.size.y;
				// Ties keep the first found.
				if (s < small) {small = s; best = a;}
			}
			return best;
		}

		//Whether a crop stands at a spot — decided by the most particular
		//area there, once any cropped area holds it.
		public static bool CropAt(Vector2 at)
		{
			if (!Index().TryGetValue(Bucket(at), out List<FoliageArea> near)) return false;
			foreach (FoliageArea a in near)
			{
				// Any cropped area over the spot only triggers the check; the smallest area there
				// decides, and it may carry no crop.
				if (a == null || a.crop == CropKind.None || !a.Area.Contains(at)) continue;
				if (a.covers != null && !a.covers(at)) continue;
				FoliageArea top = At(at);
				return top != null && top.crop != CropKind.None;
			}
			return false;
		}

		//The areas over a piece of ground: each one apiece, from the
		//buckets it lies in rather than all of the world.
		public static void Over(Rect ground, List<FoliageArea> into)
		{
			into.Clear();
			var near = Index();
			Vector2Int lo = Bucket(ground.min), hi = Bucket(ground.max);
			for (int y = lo.y; y <= hi.y; y++) for (int x = lo.x; x <= hi.x; x++)
			{
				if (!near.TryGetValue(new Vector2Int(x, y), out List<FoliageArea> ai))
					continue;
				foreach (FoliageArea a in ai) if (a != null)
					if (a.Area.Overlaps(ground) && !into.Contains(a)) into.Add(a);
			}
		}

		/// <summary>
		/// Floors, so negatives fall in their own bucket: x = -1 is bucket -1, x = 40 is bucket 1.
		/// </summary>
		static Vector2Int Bucket(Vector2 at) => new Vector2Int(
			Mathf.FloorToInt(at.x / BucketUnits), Mathf.FloorToInt(at.y / BucketUnits));

		//Tiled into the buckets each is over — rebuilt only after it was
		//marked out of date, not on every lookup.
		static Dictionary<Vector2Int, List<FoliageArea>> Index()
		{
			if (_bucketed) return Buckets;
			_bucketed = true;
			// Lists are emptied, not dropped, to reuse them; keys whose lists end up empty remain.
			foreach (List<FoliageArea> f in Buckets.Values) f.Clear();
			foreach (FoliageArea a in All) {if (a == null) continue;
				Rect r = a.Area;
				Vector2Int lo = Bucket(r.min), hi = Bucket(r.max);
				for (int y = lo.y; y <= hi.y; y++) for (int x = lo.x; x <= hi.x; x++)
				{
					Vector2Int k = new Vector2Int(x, y);
					if (!Buckets.TryGetValue(k, out List<FoliageArea> l)) Buckets[k] = l = new List<FoliageArea>();
					l.Add(a);
				}
			}
			return Buckets;
		}

		//Marks the index for rebuilding.
		static void Unbucket()
		{
			// Version lets callers notice that anything they built from the index is stale.
			_bucketed = false; Version++;
		}

		void OnEnable()
		{
			using (BuildTimes.Timer t = BuildTimes.Time("FoliageArea.OnEnable"))
			{
			_mainThread = Thread.CurrentThread.ManagedThreadId;
			if (!All.Contains(this)) All.Add(this);
			if (crop != CropKind.None && !Fields.Contains(this)) Fields.Add(this);
			Unbucket();
			_spline = GetComponent<SplineContainer>();
			Spline.Changed += OnSplineChanged;
			// Cleared so the first timed check does not redo the outline just built.
			transform.hasChanged = false;
			// Must precede reading Area, which depends on the outline.
			Outline();
			_was = Area;
			Changed(_was);
			LookOver.Add(Watched);
			if (clearsTrees) Cleared?.Invoke(this);
			}
		}

		void OnDisable()
		{
			All.Remove(this);
			Fields.Remove(this);
			Unbucket();
			Spline.Changed -= OnSplineChanged;
			// Called after removal, so the ground is redone without this area.
			Changed(_was);
		}

		void OnValidate()
		{
			// Kept at 0.25 even while disabled, before the early return.
			size = Vector2.Max(size, Vector2.one * 0.25f);
			if (!isActiveAndEnabled) return;
			// Removed then re-added so a crop change never leaves a duplicate.
			Fields.Remove(this);
			if (crop != CropKind.None) Fields.Add(this);
			Outline();
			// The old ground is redone before _was moves to the new.
			Changed(_was, true);
			_was = Area;
			Changed(_was, true);
		}

		//Checked a few areas at a time: when this one has moved, the old
		//and the new ground are both redone.
		void TimedUpdate()
		{
			// Spline positions are sampled in world space, so a moved transform needs a fresh
			// outline.
			if (transform.hasChanged) {transform.hasChanged = false; Outline();}
			if (Area == _was) return;
			Unbucket();
			Changed(_was);
			_was = Area;
			Changed(_was);
		}

		void OnSplineChanged(Spline spline, int knot, SplineModification modification)
		{
			//only a change to one of this object's own splines matters
			if (_spline == null || _spline.Splines == null) return;
			foreach (Spline s in _spline.Splines) if (s == spline)
			{
				// Copied first, because Outline changes Area.
				Rect was = _was;
				Outline();
				_was = Area;
				Changed(was);
				Changed(_was);
				return;
			}
		}

		//`always` repaints the ground clutter even where no field is
		//involved.
		void Changed(Rect area, bool always = false)
		{
			Grass.Regrow(area);
			//a field's ground, or ground a field lies over, needs its
			//clutter redone
			if (always || crop != CropKind.None || OverField(area)) GroundClutter.Repaint(area);
			Core.NavGrid.Dirty(area);
		}

		//Whether a field at least as large as the area overlaps it.
		static bool OverField(Rect area)
		{
			// Only fields no smaller than this area count.
			float small = area.width * area.height;
			foreach (FoliageArea f in Fields) if (f != null && f.crop != CropKind.None
				&& f.size.x * f.size.y >= small && f.Area.Overlaps(area)) return true;
			return false;
		}

		void Outline()
		{
			Unbucket();
			bool was = Outlined;
			_outline.Clear();
			_rowsKept = _rowNext = 0;
			if (_spline != null && _spline.Splines.Count > 0 && _spline.Spline.Count >= 3)
			{
				Spline s = _spline.Spline;
				// Eight samples per knot, at least 24: 5 knots give 40 points, 3 give 24.
				int points = Mathf.Max(s.Count * 8, 24);
				Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = -lo;
				for (int i = 0; i < points; i++)
				{
					// A closed spline stops short of t = 1, which would repeat the first point; an
					// open one reaches both ends.
					float t = s.Closed ? (float)i / points : (float)i / (points - 1);
					Vector2 p = (Vector2)(Vector3)_spline.EvaluatePosition(0, t);
					_outline.Add(p);
					lo = Vector2.Min(lo, p); hi = Vector2.Max(hi, p);
				}
				_shape = new Rect(lo, hi - lo);
				// Size tracks the outline's bounds, so the smallest-area test in At also works for
				// outlined areas.
				size = Vector2.Max(hi - lo, Vector2.one * 0.25f);
				// One delegate is kept, so the check below clears covers only when it is this
				// area's own test.
				_inside ??= Inside;
				covers = _inside;
			}
			else if (was && covers == _inside) covers = null;
		}

		//Whether a spot lies within the outline — on the main thread from
		//the cached crossings of its row, elsewhere by walking the outline.
		bool Inside(Vector2 at)
		{
			if (!_shape.Contains(at)) return false;
			bool inside = false;
			// The row cache is shared and unlocked, so only the thread that last enabled an area
			// uses it; any other thread walks the outline itself.
			if (Thread.CurrentThread.ManagedThreadId == _mainThread)
			{
				List<double> row = Row(at.y);
				// Even-odd rule: an odd count of crossings right of the spot means inside.
				for (int c = 0; c < row.Count; c++) if (at.x < row[c]) inside = !inside;
				return inside;
			}
			int i = 0;
			for (int j = _outline.Count - 1; i < _outline.Count; j = i++)
			{
				Vector2 a = _outline[i], b = _outline[j];
				// Only edges that straddle the spot's height count; the strict comparison counts a
				// shared vertex once, and makes the division safe because the two heights differ.
				if (a.y > at.y != b.y > at.y
					&& at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
			}
			return inside;
		}

		//Where the outline crosses a row, kept in a small rotating cache:
		//the same few rows are asked over and over.
		readonly List<double>[] _rows = new List<double>[RowsKept];
		List<double> Row(float y)
		{
			// Keyed on the exact height; Outline resets the cache, so a changed outline never
			// reuses old crossings.
			for (int i = 0; i < _rowsKept; i++) if (_rowAt[i] == y) return _rows[i];
			int n = _rowNext;
			// The slots rotate, so a fifth new height overwrites the oldest.
			_rowNext = (_rowNext + 1) % RowsKept;
			_rowsKept = Mathf.Max(_rowsKept, n + 1);
			_rowAt[n] = y;
			List<double> row = _rows[n] ??= new List<double>();
			row.Clear();
			for (int i = 0, j = _outline.Count - 1; i < _outline.Count; j = i++)
			{
				Vector2 a = _outline[i], b = _outline[j];
				if (a.y > y != b.y > y)
					row.Add((double)((b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x));
			}
			return row;
		}

		void OnDrawGizmos()
		{
			Gizmos.color = grass == GrassKind.None
				? new Color(0.9f, 0.4f, 0.2f, 0.8f)
				: bushes == BushKind.Thicket
					? new Color(0.2f, 0.6f, 0.2f, 0.8f)
					: new Color(0.5f, 0.9f, 0.3f, 0.8f);
			if (Outlined)
			{
				for (int i = 0; i < _outline.Count; i++)
					Gizmos.DrawLine((Vector3)_outline[i], (Vector3)_outline[(i + 1) % _outline.Count]);
				return;
			}
			Rect a = Area;
            Gizmos.DrawWireCube(a.center, a.size);
        }
    }
}
