/*
 * Builds a castle wall along the first spline of its SplineContainer: it samples the spline into a
 * polyline, offsets that into two mitred faces, cuts the line into stretches, and gives each
 * stretch its own Building. OnEnable, and any edit that marks the wall stale, lead to Build, which
 * clears everything it made, gathers gates, roof-wall run-outs and stair flights, creates the
 * stretches inactive, primes them, then switches them on. Build then asks BuildQueue to run
 * Finished once no stretch is still drawing; a generation count drops outdated requests. Finished
 * adds the walk roof, stairs and railings, and stores the built line that the public queries read.
 * In play mode it goes on to make the walk Platform with its blocks, ways up, merlon volumes, and
 * bridges to neighbouring floors, which LateUpdate redoes when asked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
	/// <summary>
	/// A castle wall laid along a spline. It is cut into stretches, each its own Building, wherever it runs too far up the
	/// screen or too long, with battlements on the chosen side - left, right, both, or neither. Behind them a walk runs along
	/// its top as a Platform, got onto by stairs and ladders put down by it, with gates through it, railings along open
	/// edges and, if wanted, a roof over the walk on posts.
	/// </summary>
	[RequireComponent(typeof(SplineContainer))]
	[ExecuteAlways]
	public class CastleWall : MonoBehaviour
	{
		/// <summary>
		/// Which faces carry battlements, going along the line from its first point; Build turns it
		/// into onLeft and onRight, but several methods test only `!= Side.Right` to decide which
		/// face is the battlements' face, so None and Both count as left there.
		/// </summary>
		public enum Side
		{
			Left,
			Right,
			Both,
			None
		}

		/// <summary>A way through the wall.</summary>
		[Serializable]
		public class Gate
		{
			/// <summary>A portcullis down across it on the battlements' side - shut: nobody gets through.</summary>
			[Tooltip("A portcullis down across it on the battlements' side - shut: nobody gets through.")]
			public bool barredOut;

			/// <summary>A portcullis down across it on the other side.</summary>
			[Tooltip("A portcullis down across it on the other side.")]
			public bool barredIn;

			/// <summary>Which end has two plank doors hung in it - the end on the battlements' side ("Outer"), the other
			/// ("Inner"), or neither. A portcullis down at that end is hung there instead, not over it.</summary>
			[Tooltip("Two plank doors hung in it, and at which end: where it comes out on the battlements' side, or the other. A portcullis down at that end is hung there instead.")]
			public GateDoors doors;

			/// <summary>Its doors barred shut. Can be set as the game goes.</summary>
			[Tooltip("Its doors barred shut. Can be set as the game goes.")]
			public bool barred;

			/// <summary>The <see cref="WallGate"/> that made it, if any.</summary>
			[NonSerialized]
			public WallGate owner;

			/// <summary>The state of its doors - wherever it was set.</summary>
			public bool Barred
			{
				// A gate gathered from a WallGate has owner set and reads and writes that
				// component's flag, so its doors follow the WallGate while the game runs; a gate
				// from the inspector list keeps the flag on itself.
				get => owner != null ? owner.barred : barred;
				set
				{
					if (owner != null)
						owner.barred = value;
					else
						barred = value;
				}
			}

			/// <summary>Where along the wall, from its first point (0) to its last (1).</summary>
			[Tooltip("Where along the wall, from its first point (0) to its last (1).")]
			[Range(0, 1)]
			public float at = 0.5f;

			/// <summary>How wide the way through is, world units.</summary>
			[Tooltip("How wide the way through is, world units.")]
			[Range(0.5f, 4f)]
			public float width = 1.4f;

			/// <summary>How high the way through is, world units - kept under the walk on top.</summary>
			[Tooltip("How high the way through is, world units - kept under the walk on top.")]
			[Range(0.6f, 6f)]
			public float high = 2f;

			/// <summary>
			/// Passed as it is to the Building.Passage made in Gated, as are frame and doorStyle.
			/// </summary>
			public bool arched = true;
			public WorldLight.HeightVolume.Opening.Frame frame = WorldLight.HeightVolume.Opening.Frame.Stone;

			/// <summary>Paved through - without, the ground under it shows.</summary>
			[Tooltip("Paved through - without, the ground under it shows.")]
			public bool floored = true;

			public Fence.DoorStyle doorStyle = Fence.DoorStyle.Banded;

			/// <summary>The bar across its doors is slid across from the side away from the battlements - inside the castle.
			/// Off: from the battlements' side. From the other side the doors have to be broken.</summary>
			[Tooltip("The bar across its doors is slid across from the side away from the battlements - inside the castle. Off: from the battlements' side. From the other side the doors have to be broken.")]
			public bool barFromInside = true;
		}

		/// <summary>
		/// Gated maps Outer to doorsAt 0 and Inner to 1, passage ends a and b, with a placed on the
		/// battlements' face; None becomes -1.
		/// </summary>
		public enum GateDoors
		{
			None,
			[Tooltip("At the end on the battlements' side.")]
			Outer,
			[Tooltip("At the end away from the battlements.")]
			Inner
		}

		[Tooltip("The kit its stone is cut from.")]
		public Texture2D kit;

		[Tooltip("How thick it is, world units.")]
		[Range(0.6f, 4f)]
		public float thickness = 1.4f;

		[Tooltip("How high its walk is over the ground, world units.")]
		[Range(1, 8)]
		public float height = 3f;

		[Tooltip("Which side of it has the battlements - the side that faces out - going along its line from its first point.")]
		public Side battlements;

		/// <summary>
		/// The wall style copied to each stretch's Building; Talus also reads it and gives a
		/// battered foot only to RoughStone, Brick and PaleStone.
		/// </summary>
		public Building.Wall wall;

		[Tooltip("A colour washed over its stone - ochre, rose, grey - as strong as its alpha. Clear leaves it as it is.")]
		public Color tint = new Color(1f, 0.82f, 0.5f, 0f);

		/// <summary>
		/// Copied unchanged onto every stretch's Building; moss is also passed to the walk roof in
		/// RoofRun.
		/// </summary>
		[Range(0, 1)] public float moss = 0.4f;
		[Range(0, 1)] public float overgrowth;
		[Range(0, 1)] public float decoration;

		[Tooltip("Lime render over its stone, fallen away in patches to the stones under it. 0 bare stone.")]
		[Range(0, 1)]
		public float render;

		public Color renderColour = new Color(0.86f, 0.8f, 0.68f, 1f);

		[Tooltip("Dirt run down it from its top in dark streaks. 0 clean.")]
		[Range(0, 1)]
		public float grime = 0.3f;

		[Tooltip("Walked along its top, behind its battlements - got onto by stairs and ladders put down by it, and from towers.")]
		public bool walkable = true;

		[Tooltip("A wooden railing along the edges of its walk that have no battlements, so nobody falls off.")]
		public bool railings = true;

		[Header("Castle Details")]
		[Tooltip("Corbels with dark drop holes between them under its battlements.")]
		public bool machicolations = true;

		[Tooltip("Its foot flared out in a stepped slope. 0 none.")]
		[Range(0, 1)]
		public float batter = 0.5f;

		[Tooltip("Dressed stones up the corners where it ends or turns, long and short, standing out of its render.")]
		public bool quoins;

		[Tooltip("The square holes its scaffolding stood in, in rows across its stone.")]
		public bool putlogs = true;

		[Tooltip("A band of stone under its battlements.")]
		public bool stringCourses = true;

		[Tooltip("The rain run down from under its spouts and the gaps of its battlements.")]
		[Range(0, 1)]
		public float streaks = 0.6f;

		[Tooltip("Spouts draining its walk out over its battlements' side - pouring in the rain.")]
		public bool spouts = true;

		[Tooltip("Grass in the gaps of its battlements and along its walk, lichen on its stone tops.")]
		[Range(0, 1)]
		public float topLife = 0.5f;

		[Tooltip("How far up the screen one piece of it may run before it is cut, world units - it is drawn in one piece where it runs across the screen, and cut only where it runs up it, so whoever stands by it is sorted right. Less: cut more.")]
		[Range(0.3f, 3f)]
		public float stretch = 0.8f;

		[Tooltip("How high it is left standing when cut low - the player inside a castle area it belongs to, or in a building it runs into, world units.")]
		[Range(0.2f, 2f)]
		public float stub = 0.5f;

		/// <summary>
		/// The longest a single stretch may run along its line, world units, before Build cuts it
		/// even where the line stays level on screen.
		/// </summary>
		private const float Longest = 40f;

		/// <summary>The ways through it.</summary>
		[Tooltip("The ways through it.")]
		public List<Gate> gates = new List<Gate>();

		/// <summary>
		/// Rebuilt by Gathered on each Build: the non-null inspector gates first, then one gate for
		/// each WallGate standing near the line. InGate, Gated and BuiltGates all read it, so it
		/// reflects the last Build, not the current inspector list.
		/// </summary>
		private readonly List<Gate> _gates = new List<Gate>();

		/// <summary>
		/// One art pixel in world units (1/32); pixel counts such as Rim, stub and the merlon
		/// period are turned into world units through it.
		/// </summary>
		private const float Pixel = 0.03125f;

		[Header("Roof over the walk")]
		[Tooltip("A roof over its walk on posts along the walk's inner edge, sloping down off its battlements.")]
		public bool roofed;

		[Tooltip("Turned the other way: high over the other face, its posts along this one.")]
		public bool roofFlipped;

		[Tooltip("How high over the walk its low edge is, on the posts, world units.")]
		[Range(1.4f, 3f)]
		public float roofHigh = 1.9f;

		[Tooltip("How much higher its high edge is, over the battlements, world units.")]
		[Range(0, 1.5f)]
		public float roofPitch = 0.6f;

		[Tooltip("How far it reaches out past the wall's faces, world units.")]
		[Range(0, 0.6f)]
		public float roofEaves = 0.2f;

		[Tooltip("How far apart its posts stand, world units.")]
		[Range(0.8f, 6f)]
		public float postEvery = 2f;

		public Building.Roofing roofing = Building.Roofing.Slate;

		[Space]
		public int seed = 1;

		/// <summary>All of them loaded.</summary>
		public static readonly List<CastleWall> All = new List<CastleWall>();

		/// <summary>Raised once a wall has been built.</summary>
		public static event Action<CastleWall> Built;

		/// <summary>
		/// Set by inspector edits, spline changes, moved accesses, gates, stairs and roof walls,
		/// and transform moves; LateUpdate clears it and hands one Build to Later.Do, so a burst of
		/// changes leads to a single rebuild.
		/// </summary>
		private bool _stale = true;
		/// <summary>
		/// Counts Builds; the Finished request captures the count and does nothing if a newer Build
		/// has started before the queue runs it.
		/// </summary>
		private int _buildGen;
		/// <summary>
		/// Set by RenderAgain for the next Build only: its stretches get Fresh(), and
		/// GenCache.Fresh stays on while that Build's Finished runs.
		/// </summary>
		[NonSerialized] private bool _fresh;
		/// <summary>
		/// Time at which LateUpdate should rebuild the bridges; 0 means none is pending.
		/// </summary>
		private float _bridgeAgain;

		/// <summary>
		/// The last shown value passed to ShowOverStub, applied again to the new stretches after
		/// each Finished.
		/// </summary>
		private float _overShown = 1f;

		/// <summary>
		/// Stretches in order along the line; a stretch's index here is the piece number used by
		/// PieceAt, PieceShown, _pieceShown and _shelterPiece.
		/// </summary>
		private readonly List<Building> _stretches = new List<Building>();
		/// <summary>
		/// Every GameObject made through Piece, destroyed by Clear.
		/// </summary>
		private readonly List<GameObject> _pieces = new List<GameObject>();
		/// <summary>
		/// Textures, sprites and bump maps made for stairs, ladders, roof, posts and railings,
		/// destroyed by Clear alongside the pieces.
		/// </summary>
		private readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();
		/// <summary>
		/// The walk's centre line, shifted as Finished works out, kept for Widened and for Bridges
		/// at its two ends.
		/// </summary>
		private readonly List<Vector2> _walk = new List<Vector2>();
		private readonly List<Laid> _flights = new List<Laid>();
		/// <summary>
		/// Colliders over the upper parts of the flights; Blocked adds them to the walk's blocks.
		/// </summary>
		private readonly List<Collider2D> _stairBlocks = new List<Collider2D>();
		private Platform _floor;

		private SplineContainer _spline;
		/// <summary>
		/// False means LateUpdate should run Bridges in play mode. Finished clears it on every wall
		/// in All, so walls that meet each other redo their bridges after either one is rebuilt.
		/// </summary>
		private bool _bridged;

		private readonly List<Steps> _bridges = new List<Steps>();

		/// <summary>
		/// The frontOf given to ShowOverStub, reused after each Finished; infinity puts every
		/// stretch in front.
		/// </summary>
		private float _frontOf = float.PositiveInfinity;
		/// <summary>
		/// Last shown value per stretch, -1 when not yet set, which makes the next ShowOverStub set
		/// it at once rather than step toward it.
		/// </summary>
		private readonly List<float> _pieceShown = new List<float>();
		private readonly List<RunOut> _runOuts = new List<RunOut>();
		/// <summary>
		/// Length of the line when RunOuts last ran, at least 0.001, so RunOutsInto can turn spans
		/// into fractions without dividing by zero.
		/// </summary>
		private float _runLength = 1f;
		/// <summary>
		/// Spans along the line, world units, where a roof wall closes one face; atLeft true marks
		/// the battlements' face, which users test with `atLeft == (battlementsLeft == isLeft)`.
		/// </summary>
		private readonly List<(float from, float to, bool atLeft)> _closed = new List<(float, float, bool)>();
		private readonly List<PentRoof.Shelter> _shelters = new List<PentRoof.Shelter>();
		/// <summary>
		/// Stretch index for each entry of _shelters at the same position, filled lazily in
		/// LateUpdate and cleared after each Finished.
		/// </summary>
		private readonly List<int> _shelterPiece = new List<int>();
		/// <summary>
		/// Buildings near the line that are neither its own nor walked on, found by Others for
		/// WalkRoof and read by InsideAnother.
		/// </summary>
		private readonly List<Building> _others = new List<Building>();
		/// <summary>
		/// Filled by WalkRoof along the whole wall and cut down to a range by UnderRoof: post
		/// positions, crenel centres, and crenel gaps, all world units from the line's start.
		/// </summary>
		private readonly List<float> _postsAlong = new List<float>();
		private readonly List<float> _crenelsAlong = new List<float>();
		private readonly List<(float from, float to)> _gapsAlong = new List<(float, float)>();

		/// <summary>
		/// Pixels of kit, read once and read again when kit's size no longer matches.
		/// </summary>
		private Color32[] _kit;

		public IReadOnlyList<Gate> BuiltGates => _gates;

		/// <summary>
		/// What UnderRoof hands out: the walk roof's lines sampled every quarter unit or less over
		/// a range along the wall, with the heights WalkRoof worked out.
		/// </summary>
		public sealed class Under
		{
			/// <summary>
			/// inner is the post line, outer a point a quarter unit in from the far face, face the
			/// far face itself, outward the unit from the post face to the far face, and innerFace
			/// the post face.
			/// </summary>
			public Vector2[] inner, outer, face, outward, innerFace;

			public float[] along;

			/// <summary>
			/// walkUp is ground plus wall height; highUp and lowUp are the roof's two edges;
			/// innerUp and outerUp are the roof's height over the inner and outer lines; slope is
			/// pitch per world unit across.
			/// </summary>
			public float walkUp, innerUp, outerUp, highUp, lowUp, slope, eaves;
			public Building.Roofing roofing;

			/// <summary>Where along it the posts under it stand, and where the battlements stand over it, and where they are
			/// gaps instead.</summary>
			public readonly List<float> posts = new List<float>();

			/// <summary>
			/// Crenel centres and crenel gaps that fall in the range; sill and merlon are set to
			/// fixed values by UnderRoof, and flipped only when roofFlipped is set with battlements
			/// on one side.
			/// </summary>
			public readonly List<float> crenels = new List<float>();
			public readonly List<(float, float)> gaps = new List<(float, float)>();
			public float sill, merlon;
			public bool flipped;
		}

		/// <summary>
		/// Rim is how many art pixels each battlemented face takes off the walk's width: 8 pixels,
		/// 0.25 units. MerlonHigh and CrenelSill are heights above the walk for the merlon volumes
		/// and the crenel openings.
		/// </summary>
		private const float Rim = 8f;
		private const float MerlonHigh = 2.2f;
		private const float CrenelSill = 0.35f;

		// The walk's line as built, and its two faces.
		private Vector2[] _line, _left, _right;
		/// <summary>
		/// Distance along _line to each point, with _run[0] = 0. These four arrays are null until
		/// the first Finished and again after Clear, and every public query checks for that.
		/// </summary>
		private float[] _run;

		// Everything the roof above it needs, kept for the walks to put one over.
		private Vector2[] _roofInner, _roofOuter, _roofFace, _roofOut, _roofInFace;

		/// <summary>
		/// Heights worked out in WalkRoof and copied into each Under.
		/// </summary>
		private float _roofWalkUp, _roofInnerUp, _roofOuterUp, _roofHighUp, _roofLowUp, _roofSlope;

		/// <summary>A flight of steps put down by a wall - where it stands, the way it goes, its sides.</summary>
		private sealed class Laid
		{
			/// <summary>
			/// foot, head and end lie on the ground beside the wall: where the climb starts, where
			/// it reaches the top, and the far end of the landing. out_ points away from the wall,
			/// from/to are the span along the line covered by climb and landing, and left says
			/// whether the flight lies on the line's left face.
			/// </summary>
			public Vector2 foot, head, end, out_;
			public float width, from, to;
			public bool left;
		}

		/// <summary>Where the walk stands open on top, down about one side - the ground runs up against it there instead of a
		/// parapet, and neither a block nor a rail may stand over it.</summary>
		private sealed class RunOut
		{
			/// <summary>
			/// from and to are distances along the line; reach is how far the open walk runs out
			/// past the face; overBattlements picks the battlements' face over the other one.
			/// </summary>
			public float from, to, reach;
			public bool overBattlements;
		}

		/// <summary>
		/// Subscribes to every event that can change where the walk is cut, joins All, makes sure a
		/// spline exists, then queues the first Build rather than building at once.
		/// </summary>
		private void OnEnable()
		{
			using (BuildTimes.Time("CastleWall.OnEnable"))
			{
				// Cleared so the enabling itself does not look like a move to LateUpdate and
				// trigger a second rebuild.
				transform.hasChanged = false;
				_spline = GetComponent<SplineContainer>();
				Spline.Changed += OnSplineChanged;
				WalkwayAccess.Moved += OnAccessMoved;
				WallGate.Moved += OnAccessMoved;
				WallStairs.Moved += OnAccessMoved;
				RoofWall.Changed += OnAccessMoved;
				Building.Settled += OnSettled;
				if (!All.Contains(this))
					All.Add(this);
				Kit();
				Shaped();
				// Cleared because the queued Build below already covers this enable.
				_stale = false;
				BuildQueue.Ask(this, 1, () =>
				{
					if (this != null && isActiveAndEnabled)
						Build();
				});
			}
		}

		/// <summary>
		/// Undoes each subscription made in OnEnable, leaves All, and destroys everything built.
		/// </summary>
		private void OnDisable()
		{
			Spline.Changed -= OnSplineChanged;
			WalkwayAccess.Moved -= OnAccessMoved;
			WallGate.Moved -= OnAccessMoved;
			WallStairs.Moved -= OnAccessMoved;
			RoofWall.Changed -= OnAccessMoved;
			Building.Settled -= OnSettled;
			All.Remove(this);
			Clear();
		}

		/// <summary>
		/// Inspector edits only mark the wall stale; LateUpdate does the rebuild.
		/// </summary>
		private void OnValidate() => _stale = true;

		/// <summary>Draw it again from the start, fresh.</summary>
		public void RenderAgain() { _fresh = true; _stale = false; Build(); }

		/// <summary>
		/// No frontOf and no step: every stretch jumps straight to shown.
		/// </summary>
		public void ShowOverStub(float shown) => ShowOverStub(shown, float.PositiveInfinity, -1f);
		/// <summary>
		/// A stretch counts as in front when its rect's bottom plus 3 units is below frontOf; it
		/// gets shown, any other stretch gets 1, fully up. With step ≥ 0 each call moves a stretch
		/// at most step from its last value, so calling this every frame eases it; for example was
		/// 1, meant 0.5, step 0.1 gives 0.9.
		/// </summary>
		public void ShowOverStub(float shown, float frontOf, float step)
		{
			_overShown = shown;
			_frontOf = frontOf;
			// Pads the list so each stretch has an entry after a rebuild adds stretches; a new
			// entry of -1 is set outright on its first pass.
			while (_pieceShown.Count < _stretches.Count)
				_pieceShown.Add(-1f);
			// Only pieces in front of frontOf are cut down; with a step they move there a little at a time.
			for (int k = 0; k < _stretches.Count; k++)
			{
				Building b = _stretches[k];
				if (b == null)
					continue;
				float here = b.StandsIn.yMin + 3f < frontOf ? shown : 1;
				float was = _pieceShown[k];
				float meant = step < 0 || was < 0 ? here : Mathf.MoveTowards(was, here, step);
				// Building.ShowOverStub is called only when the value actually changes.
				if (Mathf.Approximately(meant, was))
					continue;
				_pieceShown[k] = meant;
				b.ShowOverStub(meant);
			}
		}

		/// <summary>Something inserted or moved a walkway access, a gate, a stair or a roof - may change what the walk is cut for, so redo it.</summary>
		private void OnAccessMoved() => _stale = true;

		/// <summary>Another building has settled - build the bridges again a beat later, by which time what stands on its
		/// ends has settled too.</summary>
		private void OnSettled(Building building)
		{
			// Ignored in edit mode, before the walk exists, and for the wall's own stretches; the
			// half-second wait is checked in LateUpdate.
			if (Application.isPlaying && _floor != null && !_stretches.Contains(building))
				_bridgeAgain = Time.time + 0.5f;
		}

		private void Reset()
		{
			_spline = GetComponent<SplineContainer>();
			Kit();
			Shaped();
		}

		private void Kit()
		{
		}

		/// <summary>A fresh spline, two points apart, when it has none.</summary>
		private void Shaped()
		{
			if (_spline == null || (_spline.Splines.Count > 0 && _spline.Spline.Count >= 2))
				return;
			var line = _spline.Splines.Count > 0 ? _spline.Spline : SplineUtility.AddSpline(_spline);
			line.Clear();
			line.Add(new Vector3(-4, 0), TangentMode.AutoSmooth);
			line.Add(new Vector3(4, 0), TangentMode.AutoSmooth);
			line.Closed = false;
		}

		/// <summary>One of its own splines changed - build it again.</summary>
		private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
		{
			// Spline.Changed reports every spline; only changes to this container's own splines
			// mark the wall stale.
			if (_spline == null || _spline.Splines == null)
				return;
			foreach (Spline s in _spline.Splines)
				if (s == spline)
					_stale = true;
		}

		/// <summary>
		/// Each frame in play it first shows each shelter (post, roof, railing) as much as the
		/// stretch under it, then lets PentRoof sort them out; after that it checks for moves,
		/// pending bridges, and a pending rebuild, in that order.
		/// </summary>
		private void LateUpdate()
		{
			using (BuildTimes.Time("Castle wall"))
			{
				if (Application.isPlaying && _shelters.Count > 0)
				{
					for (int k = 0; k < _shelters.Count; k++)
					{
						var shelter = _shelters[k];
						// A shelter's stretch is looked up once, from where its sprite stands, and
						// cached until the next Finished clears the cache.
						if (_shelterPiece.Count <= k)
							_shelterPiece.Add(shelter.drawn != null ? PieceAt(shelter.drawn.transform.position) : -1);
						float shows = PieceShown(_shelterPiece[k]);
						if (!Mathf.Approximately(shows, shelter.shown))
							shelter.Show(shows);
					}
					PentRoof.Sheltering(_shelters);
				}
				// Moving the wall's transform rebuilds it, as the built pieces are laid out in
				// world positions.
				if (transform.hasChanged)
				{
					transform.hasChanged = false;
					_stale = true;
				}
				// The delay set by OnSettled has passed: clearing _bridged makes the next check
				// rebuild the bridges in this same frame.
				if (_bridgeAgain > 0f && Time.time >= _bridgeAgain)
				{
					_bridgeAgain = 0f;
					_bridged = false;
				}
				if (Application.isPlaying && !_bridged && _floor != null)
				{
					_bridged = true;
					Bridges();
				}
				if (!_stale)
					return;
				_stale = false;
				Later.Do(this, 0, 0.2f, () =>
				{
					if (this != null && isActiveAndEnabled)
						Build();
				});
			}
		}

		/// <summary>
		/// Destroy in play mode, DestroyImmediate in edit mode, where Destroy cannot be used.
		/// </summary>
		private static void Kill(UnityEngine.Object thing)
		{
			if (thing == null)
				return;
			if (Application.isPlaying)
				Destroy(thing);
			else
				DestroyImmediate(thing);
		}

		/// <summary>
		/// Unhooks Rebuilt from each stretch before the list is emptied, so stretches being
		/// destroyed no longer call Blocked on this wall.
		/// </summary>
		private void Clear()
		{
			foreach (Building stretch in _stretches)
			{
				if (stretch != null)
					stretch.Rebuilt -= Blocked;
			}
			_stretches.Clear();
			foreach (GameObject piece in _pieces)
				Kill(piece);
			_pieces.Clear();
			foreach (UnityEngine.Object thing in _made)
				Kill(thing);
			_made.Clear();
			_stairBlocks.Clear();
			_bridges.Clear();
			_bridgeAgain = 0f;
			_floor = null;
			_shelters.Clear();
			_line = _left = _right = null;
			_roofInner = _roofOuter = _roofFace = _roofOut = _roofInFace = null;
			_run = null;
			_bridged = false;
			// Walks the children backwards because DestroyImmediate removes them while looping;
			// any child whose name starts with "Castle Wall " goes, and every piece this class
			// names carries that prefix, even one no list holds.
			for (int k = transform.childCount - 1; k >= 0; k--)
			{
				Transform child = transform.GetChild(k);
				if (child.name.StartsWith("Castle Wall "))
					Kill(child.gameObject);
			}
		}

		/// <summary>Samples the spline, cuts it into stretches and builds each, then finishes the rest once they are drawn.</summary>
		private void Build()
		{
			using (BuildTimes.Time("CastleWall.Build"))
			{
				Clear();
				// No kit, no spline, or fewer than two knots: the wall is left cleared and nothing
				// is built.
				if (kit == null || _spline == null || _spline.Splines == null || _spline.Splines.Count == 0 || _spline.Spline.Count < 2)
					return;
				float length = _spline.CalculateLength(0);
				if (length < 0.8f)
					return;
				// About one sample per quarter unit; a 10-unit spline gives 40 segments, so 41
				// samples.
				int segments = Mathf.Max(2, Mathf.RoundToInt(length / 0.25f));
				var line = new List<Vector2>();
				for (int k = 0; k <= segments; k++)
				{
					Vector2 at = (Vector3)_spline.EvaluatePosition(0, k / (float)segments);
					// Drops a sample within 0.05 units of the one before, so the normals below
					// never meet a zero-length segment.
					if (line.Count == 0 || (at - line[^1]).sqrMagnitude > 0.0025f)
						line.Add(at);
				}
				if (line.Count < 2)
					return;

				int n = line.Count;
				var left = new Vector2[n];
				var right = new Vector2[n];
				float half = thickness * 0.5f;
				for (int k = 0; k < n; k++)
				{
					// Directions into and out of each point; at the two ends the missing one
					// copies the other, so the end normals are square to the end segments.
					Vector2 before = (line[k] - line[Mathf.Max(0, k - 1)]).normalized;
					Vector2 after = (line[Mathf.Min(n - 1, k + 1)] - line[k]).normalized;
					if (k == 0)
						before = after;
					if (k == n - 1)
						after = before;
					Vector2 tangent = (before + after).normalized;
					// A hairpin makes before and after cancel and the sum normalise to zero; the
					// outgoing direction is used instead.
					if (tangent.sqrMagnitude < 0.5f)
						tangent = after;
					Vector2 normal = new Vector2(-tangent.y, tangent.x);
					// Mitre scale: 1 over the cosine between the averaged normal and the outgoing
					// segment's normal, capped at 2. At a 90° turn the cosine is 0.707, so the
					// offset is 1.414 × half, keeping each face half the thickness from both
					// segments.
					float mitre = 1f / Mathf.Max(0.5f, Vector2.Dot(normal, new Vector2(-after.y, after.x)));
					left[k] = line[k] + normal * (half * mitre);
					right[k] = line[k] - normal * (half * mitre);
				}

				// run[k] is the distance along the line to point k, so run[n - 1] is the full
				// length.
				var run = new float[n];
				for (int k = 1; k < n; k++)
					run[k] = run[k - 1] + Vector2.Distance(line[k - 1], line[k]);

				// Gates must be gathered before the cut loop reads them through InGate, and
				// run-outs and flights before Stretch and Finished read them.
				Gathered(line, run);
				RunOuts(line, run);
				Flights(line, run);

				// Cuts the line whenever the current stretch spans more than `stretch` up the
				// screen or more than Longest along it, but never at the last point and never
				// inside a gate. A cut point ends one stretch and starts the next, and the height
				// range restarts from it.
				var cuts = new List<int> { 0 };
				float lo = line[0].y, hi = line[0].y;
				for (int k = 1; k < n; k++)
				{
					lo = Mathf.Min(lo, line[k].y);
					hi = Mathf.Max(hi, line[k].y);
					if (k < n - 1 && (hi - lo > stretch || run[k] - run[cuts[^1]] > Longest) && !InGate(run[k], run[n - 1]))
					{
						cuts.Add(k);
						lo = hi = line[k].y;
					}
				}
				cuts.Add(n - 1);

				bool onLeft = battlements is Side.Left or Side.Both;
				bool onRight = battlements is Side.Right or Side.Both;
				for (int c = 0; c + 1 < cuts.Count; c++)
				{
					// Skips an empty stretch; first and last tell Stretch which end caps get
					// battlements and which ends overlap a neighbour.
					if (cuts[c + 1] > cuts[c])
						Stretch(c, left, right, line, run, cuts[c], cuts[c + 1], onLeft, onRight, c == 0, c + 2 == cuts.Count);
				}

				// Every stretch is primed, and refreshed when asked, while still inactive, before
				// any is switched on.
				foreach (Building piece in _stretches)
				{
					piece.Prime();
					if (_fresh)
						piece.Fresh();
				}
				// Captured now because _fresh is cleared at once, while Finished runs later from
				// the queue.
				bool fresh = _fresh;
				_fresh = false;
				foreach (Building piece in _stretches)
				{
					using (BuildTimes.Time("CastleWall pieces built"))
						piece.gameObject.SetActive(true);
				}

				int gen = ++_buildGen;
				// The condition lets Finished run only once every stretch is gone or neither
				// drawing nor waiting in BuildQueue, and GenCache.Fresh is reset in finally even
				// if Finished throws.
				BuildQueue.Ask(this, 1, () =>
				{
					if (this == null || !isActiveAndEnabled || gen != _buildGen)
						return;
					GenCache.Fresh = fresh;
					try
					{
						Finished(line, left, right, run, cuts, n, onLeft, onRight);
					}
					finally
					{
						GenCache.Fresh = false;
					}
				}, () => _stretches.TrueForAll(piece => piece == null || !piece.Drawing && !BuildQueue.Waits(piece)));
			}
		}

		/// <summary>What is built once its stretches are drawn: roof, stairs, railings, and in the game its walk.</summary>
		private void Finished(List<Vector2> line, Vector2[] left, Vector2[] right, float[] run, List<int> cuts, int n, bool onLeft, bool onRight)
		{
			// The roof goes first: WalkRoof fills _others and the post shelters. StairsDrawn runs
			// before the walk exists, so its own Blocked call is skipped and the later Blocked
			// below picks up its blocks.
			if (roofed)
			{
				using (BuildTimes.Time("CastleWall.WalkRoof"))
					WalkRoof(line, left, right, run, cuts);
			}
			using (BuildTimes.Time("CastleWall.Stairs"))
				StairsDrawn();
			if (walkable && railings)
			{
				using (BuildTimes.Time("CastleWall.Railings"))
					Railings(line, left, right, run, cuts);
			}
			// From here the public queries see the new line; Built is raised before the play-only
			// walk is made.
			_line = line.ToArray();
			_left = left;
			_right = right;
			_run = run;
			Built?.Invoke(this);
			// The stretches are new, so the per-stretch caches are cleared and the last shown
			// value is applied at once (step -1).
			_pieceShown.Clear();
			_shelterPiece.Clear();
			ShowOverStub(_overShown, _frontOf, -1f);
			// The walk platform, its blocks, ways up, merlons and bridges exist only in play mode;
			// in the editor Finished stops here.
			if (!walkable || !Application.isPlaying)
				return;

			_walk.Clear();
			// Shifts the walk's centre half a rim per battlemented face along the right-to-left
			// direction: with battlements on the left only it is -0.125 units, and with Both or
			// None the two cancel to 0.
			float shift = ((onRight ? Rim : 0f) - (onLeft ? Rim : 0f)) * 0.5f * Pixel;
			for (int k = 0; k < n; k++)
			{
				Vector2 side = (left[k] - right[k]).normalized;
				_walk.Add(line[k] - side * shift);
			}
			GameObject walk = Piece("Castle Wall Walk", Vector2.zero);
			_floor = walk.AddComponent<Platform>();
			// One height for the whole walk: the ground at the middle point plus the wall's
			// height.
			_floor.height = height + Cliff.HeightAt(line[n / 2]);
			// Thickness less 0.25 for each battlemented face and 0.15 more, at least 0.3; for
			// thickness 1.4 with battlements on one side, 1.0.
			_floor.width = Mathf.Max(0.3f, thickness - ((onLeft ? Rim : 0f) + (onRight ? Rim : 0f)) * Pixel - 0.15f);
			_floor.line.AddRange(_walk);
			if (_runOuts.Count > 0 || _flights.Count > 0)
			{
				using (BuildTimes.Time("CastleWall.Widened"))
					Widened(line, left, right, run);
			}
			// Blocks are read now and again whenever a stretch rebuilds its walls; Clear unhooks
			// the handler.
			Blocked();
			foreach (Building stretch in _stretches)
				stretch.Rebuilt += Blocked;
			using (BuildTimes.Time("CastleWall.Ways"))
			{
				// Both join Steps to _floor, so they must come after it is made.
				Ways();
				StairsWalked();
			}
			using (BuildTimes.Time("CastleWall.Merlons"))
				Merlons(line, left, right, run, onLeft, onRight);
			// Marks every wall, this one included, to redo its bridges, since this walk may now
			// meet theirs.
			foreach (CastleWall other in All)
			{
				if (other != null)
					other._bridged = false;
			}
		}

		/// <summary>Where the walk stands open, each as a fraction of its length from and to, how far out, and on which side.</summary>
		public void RunOutsInto(List<(float, float, float, bool)> into)
		{
			// from and to become fractions of the line's length; reach stays in world units.
			into.Clear();
			foreach (RunOut runOut in _runOuts)
				into.Add((runOut.from / _runLength, runOut.to / _runLength, runOut.reach, runOut.overBattlements));
		}

		/// <summary>Where roof walls put by it leave its walk open or closed.</summary>
		private void RunOuts(List<Vector2> line, float[] run)
		{
			// _runLength is set even when no roof wall applies, and no run-out is made unless the
			// walk is roofed.
			_runOuts.Clear();
			_runLength = Mathf.Max(0.001f, run[^1]);
			_closed.Clear();
			foreach (RoofWall roofWall in RoofWall.All)
			{
				if (roofWall == null || !roofWall.isActiveAndEnabled || !roofed)
					continue;
				Vector2 near = roofWall.transform.position;
				float gone = float.MaxValue, at = 0f;
				// Projects the roof wall's position onto each segment and keeps the nearest
				// point's distance along the line.
				for (int k = 0; k + 1 < line.Count; k++)
				{
					Vector2 a = line[k];
					Vector2 b = line[k + 1] - a;
					float t = b.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(near - a, b) / b.sqrMagnitude) : 0f;
					float d = Vector2.Distance(near, a + b * t);
					if (d < gone)
					{
						gone = d;
						at = Mathf.Lerp(run[k], run[k + 1], t);
					}
				}
				// A roof wall more than thickness + 1 from the line belongs to no part of this
				// wall.
				if (gone > thickness + 1f)
					continue;
				float from = Mathf.Max(0f, at - roofWall.back);
				float to = Mathf.Min(run[^1], at + roofWall.on);
				// reach is at least the roof's eaves plus 0.2, so an open walk reaches past the
				// roof's edge.
				float reach = Mathf.Max(roofWall.reach, roofEaves + 0.2f);
				bool overBattlements = roofWall.extends is RoofWall.Runs.Battlements or RoofWall.Runs.Both;
				bool overWalk = roofWall.extends is RoofWall.Runs.Posts or RoofWall.Runs.Both;
				// Closes.Posts closes only the posts' face and Closes.Battlements only the
				// battlements' face, any other value both; a face is also closed wherever the walk
				// runs out over it. Runs.Both makes two run-outs.
				if (roofWall.closes != RoofWall.Closes.Posts || overBattlements)
					_closed.Add((from, to, true));
				if (roofWall.closes != RoofWall.Closes.Battlements || overWalk)
					_closed.Add((from, to, false));
				if (overBattlements)
					_runOuts.Add(new RunOut { from = from, to = to, reach = reach, overBattlements = true });
				if (overWalk)
					_runOuts.Add(new RunOut { from = from, to = to, reach = reach, overBattlements = false });
			}
		}

		/// <summary>The walk's area, widened out over its run-outs and its flights of steps.</summary>
		private void Widened(List<Vector2> line, Vector2[] left, Vector2[] right, float[] run)
		{
			// Builds a cell mask of the walk: first a capsule round each walk segment half the
			// floor's width across, then extra polygons for run-outs and flights, filled row by
			// row, and hands the mask to the platform.
			bool atLeft = !(battlements == Side.Right);
			var extra = new List<Vector2[]>();
			foreach (RunOut away in _runOuts)
			{
				// Each run-out becomes a polygon from the centre line out to its face plus reach
				// less 0.1, over the line points within 0.25 of its span; the outer points are
				// reversed so the polygon closes.
				Vector2[] s = away.overBattlements == atLeft ? left : right;
				var inner = new List<Vector2>();
				var outer = new List<Vector2>();
				for (int k = 0; k < line.Count; k++)
				{
					if (run[k] < away.from - 0.25f || run[k] > away.to + 0.25f)
						continue;
					Vector2 outward = (s[k] - line[k]).normalized;
					inner.Add(line[k]);
					outer.Add(s[k] + outward * (away.reach - 0.1f));
				}
				if (inner.Count >= 2)
				{
					outer.Reverse();
					inner.AddRange(outer);
					extra.Add(inner.ToArray());
				}
			}
			// A quad from the wall's centre line at head and end out to the far edge of the
			// flight, reaching 0.05 back from the head toward the foot.
			foreach (Laid flight in _flights)
			{
				Vector2 down = (flight.end - flight.head).normalized;
				Vector2 net = flight.out_ * (thickness * 0.5f + flight.width * 0.5f + 0.02f);
				Vector2 halfWide = flight.out_ * (flight.width * 0.5f);
				Vector2 lower = down * 0.05f;
				extra.Add(new[] { flight.head - net - lower, flight.end - net, flight.end + halfWide, flight.head + halfWide - lower });
			}

			Vector2 lo = _walk[0], hi = _walk[0];
			foreach (Vector2 point in _walk)
			{
				lo = Vector2.Min(lo, point);
				hi = Vector2.Max(hi, point);
			}
			foreach (Vector2[] shape in extra)
				foreach (Vector2 point in shape)
				{
					lo = Vector2.Min(lo, point);
					hi = Vector2.Max(hi, point);
				}
			// The bounding box in Pixel cells, 24 cells (0.75 units) larger each side; above
			// 6,000,000 cells nothing is passed to SetArea.
			var rect = new RectInt(Mathf.FloorToInt(lo.x / Pixel) - 24, Mathf.FloorToInt(lo.y / Pixel) - 24, 0, 0);
			rect.width = Mathf.CeilToInt(hi.x / Pixel) + 24 - rect.x;
			rect.height = Mathf.CeilToInt(hi.y / Pixel) + 24 - rect.y;
			if (rect.width <= 0 || rect.height <= 0 || (long)rect.width * rect.height > 6000000L)
				return;
			var mask = new bool[rect.width * rect.height];
			int w = rect.width, h = rect.height;
			float half = _floor.width * 0.5f, halfSq = half * half;

			// A cell is set when its centre lies within half the floor's width of the segment,
			// testing only the cells in that segment's widened bounding box; set cells are
			// skipped.
			for (int k = 0; k + 1 < _walk.Count; k++)
			{
				Vector2 a = _walk[k];
				Vector2 ab = _walk[k + 1] - a;
				float lengthSq = Mathf.Max(ab.sqrMagnitude, 1e-08f);
				int xFrom = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, a.x + ab.x) - half) / Pixel) - rect.x);
				int xTo = Mathf.Min(w - 1, Mathf.CeilToInt((Mathf.Max(a.x, a.x + ab.x) + half) / Pixel) - rect.x);
				int yFrom = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.y, a.y + ab.y) - half) / Pixel) - rect.y);
				int yTo = Mathf.Min(h - 1, Mathf.CeilToInt((Mathf.Max(a.y, a.y + ab.y) + half) / Pixel) - rect.y);
				for (int y = yFrom; y <= yTo; y++)
				{
					for (int x = xFrom; x <= xTo; x++)
					{
						int index = y * w + x;
						if (mask[index])
							continue;
						Vector2 at = new Vector2((rect.x + x + 0.5f) * Pixel, (rect.y + y + 0.5f) * Pixel);
						float t = Mathf.Clamp01(Vector2.Dot(at - a, ab) / lengthSq);
						mask[index] = (at - (a + ab * t)).sqrMagnitude <= halfSq;
					}
				}
			}

			// Scanline fill: for each row centre, the x positions where polygon edges cross it are
			// sorted, and the cells whose centres lie between each pair are set (even-odd).
			var crossings = new List<float>();
			foreach (Vector2[] shape in extra)
			{
				float yMin = float.MaxValue, yMax = float.MinValue;
				foreach (Vector2 point in shape)
				{
					yMin = Mathf.Min(yMin, point.y);
					yMax = Mathf.Max(yMax, point.y);
				}
				int rowFrom = Mathf.Max(0, Mathf.FloorToInt(yMin / Pixel) - rect.y);
				int rowTo = Mathf.Min(h - 1, Mathf.CeilToInt(yMax / Pixel) - rect.y);
				for (int row = rowFrom; row <= rowTo; row++)
				{
					float y = (rect.y + row + 0.5f) * Pixel;
					crossings.Clear();
					for (int a = 0, b = shape.Length - 1; a < shape.Length; b = a++)
					{
						Vector2 p = shape[a], q = shape[b];
						if (p.y > y != q.y > y)
							crossings.Add(p.x + (y - p.y) / (q.y - p.y) * (q.x - p.x));
					}
					crossings.Sort();
					for (int c = 0; c + 1 < crossings.Count; c += 2)
					{
						int xFrom = Mathf.Max(0, Mathf.CeilToInt(crossings[c] / Pixel - 0.5f) - rect.x);
						int xTo = Mathf.Min(w - 1, Mathf.FloorToInt(crossings[c + 1] / Pixel - 0.5f) - rect.x);
						for (int x = xFrom; x <= xTo; x++)
							mask[row * w + x] = true;
					}
				}
			}
			_floor.SetArea(mask, rect);
		}

		/// <summary>
		/// Even-odd test: a ray cast toward +x flips inside at each edge it crosses; a point
		/// exactly on an edge may go either way.
		/// </summary>
		private static bool Inside(Vector2[] shape, Vector2 at)
		{
			bool inside = false;
			for (int a = 0, b = shape.Length - 1; a < shape.Length; b = a++)
			{
				Vector2 p = shape[a], q = shape[b];
				if (p.y > at.y != q.y > at.y && at.x < (q.x - p.x) * (at.y - p.y) / (q.y - p.y) + p.x)
					inside = !inside;
			}
			return inside;
		}

		/// <summary>Its own gates, and those of wall gates put by it.</summary>
		private void Gathered(List<Vector2> line, float[] run)
		{
			// Inspector gates come first, then one for each enabled WallGate within half the
			// thickness plus 0.6 of the line, placed as a fraction of the full length.
			_gates.Clear();
			foreach (var gate in gates)
			{
				if (gate != null)
					_gates.Add(gate);
			}
			float full = run[^1];
			foreach (WallGate gate in WallGate.All)
			{
				if (gate == null || !gate.isActiveAndEnabled)
					continue;
				Vector2 near = gate.transform.position;
				float gone = float.MaxValue, at = 0f;
				for (int k = 0; k + 1 < line.Count; k++)
				{
					var a = line[k];
					var b = line[k + 1] - a;
					float t = b.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(near - a, b) / b.sqrMagnitude) : 0f;
					float d = (near - (a + b * t)).magnitude;
					if (d < gone)
					{
						gone = d;
						at = Mathf.Lerp(run[k], run[k + 1], t);
					}
				}
				if (gone > thickness * 0.5f + 0.6f || full <= 0)
					continue;
				_gates.Add(gate.AsGate(at / full));
			}
		}

		/// <summary>
		/// A distance along the line counts as in a gate within half the gate's width, plus half
		/// the thickness, plus 0.4 of its centre; for a 1.4 gate in a 1.4 wall that is 1.8 either
		/// side. Build cuts nowhere in that span.
		/// </summary>
		private bool InGate(float along, float total)
		{
			foreach (Gate gate in _gates)
			{
				if (gate != null && Mathf.Abs(along - Mathf.Clamp01(gate.at) * total) < (gate.width * 0.5f) + (thickness * 0.5f) + 0.4f)
					return true;
			}
			return false;
		}

		/// <summary>The gates that fall in a stretch, as passages through its building.</summary>
		private void Gated(Building building, List<Vector2> line, float[] run, Vector2[] left, Vector2[] right, int from, int to)
		{
			// Turns each gate falling in a stretch into a passage through its Building, in the
			// building's local space, with widths and heights divided by its world y scale.
			float full = run[^1];
			Transform transform = building.transform;
			float part = Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.y));
			building.passages = new List<Building.Passage>();
			foreach (Gate gate in _gates)
			{
				if (gate == null)
					continue;
				// The gate's centre is clamped so its edges stay at least 0.2 from the ends of the
				// wall.
				float at = Mathf.Clamp(Mathf.Clamp01(gate.at) * full, gate.width * 0.5f + 0.2f, full - gate.width * 0.5f - 0.2f);
				if (at < run[from] || at > run[to])
					continue;
				int k = from;
				// Finds the segment holding the gate, stopping at the stretch's last segment.
				for (; k + 1 < to && run[k + 1] < at; k++)
				{ }
				float time = Mathf.InverseLerp(run[k], run[k + 1], at);
				Vector2 foot = Vector2.Lerp(line[k], line[k + 1], time);
				Vector2 faces = Vector2.Lerp(left[k], left[k + 1], time) - Vector2.Lerp(right[k], right[k + 1], time);
				// Half the spacing of the faces plus 0.5: the passage runs from 0.5 outside one
				// face to 0.5 outside the other.
				Vector2 across = faces.normalized * (faces.magnitude * 0.5f + 0.5f);
				bool battlementsLeft = battlements != Side.Right;
				building.passages.Add(new Building.Passage
				{
					a = (Vector2)transform.InverseTransformPoint(foot + (battlementsLeft ? across : -across)),
					b = (Vector2)transform.InverseTransformPoint(foot - (battlementsLeft ? across : -across)),
					width = gate.width / part,
					top = Mathf.Min(gate.high, height - 0.4f) / part,
					arched = gate.arched,
					frame = gate.frame,
					barsA = gate.barredOut,
					barsB = gate.barredIn,
					floored = gate.floored,
					doorsAt = gate.doors == GateDoors.Outer ? 0 : gate.doors == GateDoors.Inner ? 1 : -1,
					doorStyle = gate.doorStyle,
					barTowardB = gate.barFromInside,
					wanted = () => gate.Barred,
					setWanted = value => gate.Barred = value
				});
			}
		}

		/// <summary>A face's points from one to another, with those dropped that lie on the line between their neighbours.</summary>
		private static List<Vector2> Simplified(Vector2[] side, int from, int to)
		{
			// Keeps the first and last point and drops each point lying within 0.0125 units (under
			// half a pixel) of the chord from the last kept point; every point since that one is
			// checked against the longer chord before it is dropped.
			var kept = new List<Vector2> { side[from] };
			int anchor = from;
			for (int k = from + 1; k < to; k++)
			{
				Vector2 a = side[anchor];
				Vector2 span = side[k + 1] - a;
				float length = span.magnitude;
				bool straight = true;
				for (int j = anchor + 1; j <= k && straight && length > 1e-05f; j++)
					straight = Mathf.Abs(span.x * (side[j].y - a.y) - span.y * (side[j].x - a.x)) / length < 0.0125f;
				if (!straight)
				{
					kept.Add(side[k]);
					anchor = k;
				}
			}
			kept.Add(side[to]);
			return kept;
		}

		/// <summary>One stretch of it as its own Building, a little proud of its neighbours at each inner end.</summary>
		private void Stretch(int k, Vector2[] left, Vector2[] right, List<Vector2> line, float[] run, int from, int to, bool onLeft, bool onRight, bool first, bool last)
		{
			// Ends inside the wall are pushed 0.09375 units (3 pixels) outward along the line, so
			// neighbouring stretches overlap rather than leave a seam.
			Vector2 startNudge = first ? Vector2.zero : (line[from] - line[from + 1]).normalized * 0.09375f;
			Vector2 endNudge = last ? Vector2.zero : (line[to] - line[to - 1]).normalized * 0.09375f;
			List<Vector2> leftEdge = Simplified(left, from, to);
			List<Vector2> rightEdge = Simplified(right, from, to);
			leftEdge[0] += startNudge;
			rightEdge[0] += startNudge;
			leftEdge[^1] += endNudge;
			rightEdge[^1] += endNudge;

			// The outline runs up the left face and back down the right, with one parapet flag for
			// the edge leaving each point: left edges take onLeft and right edges onRight. The end
			// cap, from the last left point to the last right point, is walled only on the last
			// stretch, and the closing edge back to the first left point only on the first, each
			// when battlements exist at all.
			var outline = new List<Vector2>();
			var parapets = new List<bool>();
			for (int s = 0; s < leftEdge.Count; s++)
			{
				outline.Add(leftEdge[s]);
				parapets.Add(s < leftEdge.Count - 1 ? onLeft : last && battlements != Side.None);
			}
			for (int s = rightEdge.Count - 1; s >= 0; s--)
			{
				outline.Add(rightEdge[s]);
				parapets.Add(s > 0 ? onRight : first && battlements != Side.None);
			}
			// The piece sits at the average of its outline points; the volume's points are stored
			// relative to it.
			Vector2 centre = Vector2.zero;
			foreach (Vector2 point in outline)
				centre += point;
			centre /= outline.Count;

			GameObject piece = Piece("Castle Wall Stretch " + k, centre);
			// Kept inactive until Build has primed every stretch.
			piece.SetActive(false);
			var volume = piece.AddComponent<WorldLight.HeightVolume>();
			volume.shape = WorldLight.HeightVolume.Shape.Polygon;
			volume.roof = WorldLight.HeightVolume.RoofShape.Flat;
			volume.baseHeight = 0f;
			// All stretches of one wall share the same light group.
			volume.lightGroup = GetHashCode();
			// Divided by the piece's world y scale so the volume's height stays in world units
			// under a scaled parent.
			volume.height = height / Mathf.Max(0.0001f, Mathf.Abs(piece.transform.lossyScale.y));
			volume.points = new List<Vector2>();
			foreach (Vector2 point in outline)
				volume.points.Add(piece.transform.InverseTransformPoint(point));

			Building building = piece.AddComponent<Building>();
			building.kit = kit;
			building.wall = wall;
			building.upperFrom = 0f;
			building.raised = 0;
			building.plinth = true;
			building.battlements = battlements != Side.None;
			building.hoarding = false;
			building.interior = false;
			building.blocksWay = true;
			building.joinsRoofs = true;
			building.moss = moss;
			building.overgrowth = overgrowth;
			building.decoration = decoration;
			building.seed = seed * 31 + k;
			building.tint = tint;
			building.render = render;
			building.renderColour = renderColour;
			building.grime = grime;
			building.parapetSides = parapets;
			building.walkedOn = walkable;
			building.machicolations = machicolations;
			building.batter = batter;
			building.quoins = quoins;
			building.putlogs = putlogs;
			building.stringCourses = stringCourses;
			building.streaks = streaks;
			building.spouts = spouts;
			building.topLife = topLife;
			// Battlement-side run-outs as spans in pixels along the whole wall, 2 pixels wider at
			// each end, where the stretch's battlements are left out.
			building.bare = new List<Vector2>();
			foreach (RunOut runOut in _runOuts)
			{
				if (runOut.overBattlements)
					building.bare.Add(new Vector2(runOut.from / Pixel - 2f, runOut.to / Pixel + 2f));
			}
			// In pixels: 0.5 units gives 16.
			building.stub = Mathf.RoundToInt(stub / Pixel);
			// The period is worked from the whole wall, so every stretch shares one rhythm, the
			// same one Crenels uses: 10 units is 320 pixels, round(332 / 32) = 10 merlons, and a
			// period of 300 / 9 ≈ 33.3 pixels.
			float total = run[^1] / Pixel;
			int merlons = Mathf.Max(2, Mathf.RoundToInt((total + 32f - 20f) / 32f));
			building.merlonPeriod = Mathf.Max(24f, (total - 20f) / (merlons - 1));
			// The stretch's part of the line with one extra point each side where there is one,
			// and the distance along the whole wall to each.
			int lineFrom = Mathf.Max(0, from - 1);
			int lineTo = Mathf.Min(line.Count - 1, to + 1);
			building.line = new Vector2[lineTo - lineFrom + 1];
			building.lineRun = new float[lineTo - lineFrom + 1];
			for (int z = lineFrom; z <= lineTo; z++)
			{
				building.line[z - lineFrom] = line[z];
				building.lineRun[z - lineFrom] = run[z];
			}
			Gated(building, line, run, left, right, from, to);
			_stretches.Add(building);
		}

		private GameObject Piece(string name, Vector2 at)
		{
			// DontSave keeps it out of the saved scene; it is parented to the wall but placed at a
			// world position with no rotation, and listed for Clear.
			var piece = new GameObject(name) { hideFlags = HideFlags.DontSave };
			piece.transform.SetParent(transform, false);
			piece.transform.position = new Vector3(at.x, at.y, 0f);
			piece.transform.rotation = Quaternion.identity;
			_pieces.Add(piece);
			return piece;
		}

		/// <summary>What blocks its walk: the walls of its stretches and the blocks of its stairs.</summary>
		private void Blocked()
		{
			// Rebuilds the walk's block list from scratch each time, then has Levels recompute it.
			if (_floor == null)
				return;
			_floor.blocks.Clear();
			foreach (Building stretch in _stretches)
			{
				if (stretch != null && stretch.WallsHolder != null)
					_floor.blocks.AddRange(stretch.WallsHolder.GetComponents<Collider2D>());
			}
			foreach (Collider2D block in _stairBlocks)
			{
				if (block != null)
					_floor.blocks.Add(block);
			}
			Levels.Repass(_floor);
		}

		/// <summary>Walk onto stairs and ladders put down by it.</summary>
		private void Ways()
		{
			// Sets each enabled WalkwayAccess against the walk's nearest point, skipping any that
			// lies inside the wall (within half the thickness plus 0.05) or farther than 2.5 ×
			// height + thickness away.
			foreach (WalkwayAccess access in WalkwayAccess.All)
			{
				if (access == null || !access.isActiveAndEnabled)
					continue;
				Vector2 at = access.transform.position;
				Vector2 onWalk = _floor.Point(_floor.Along(at));
				Vector2 off = at - onWalk;
				float away = off.magnitude;
				bool ladder = access.kind == WalkwayAccess.Kind.Ladder;
				if (away > height * 2.5f + thickness || away < thickness * 0.5f + 0.05f)
					continue;
				Vector2 outward = off / away;
				// The top lands 0.05 in from the walk's edge on the access's side.
				Vector2 top = onWalk + outward * (_floor.width * 0.5f - 0.05f);
				// A ladder's foot is moved to 0.14 outside the face at the nearest point. A stair
				// foot closer than 0.6 × height to the top is pushed out to 0.95 × height: with
				// height 3, a foot within 1.8 goes to 2.85.
				if (ladder)
					at = onWalk + outward * (thickness * 0.5f + 0.14f);
				else if (Vector2.Distance(at, top) < height * 0.6f)
					at = top + outward * (height * 0.95f);
				GameObject holder = Piece(ladder ? "Castle Wall Ladder" : "Castle Wall Stairs", at);
				Steps steps = holder.AddComponent<Steps>();
				steps.bottom = at;
				steps.top = top;
				steps.width = ladder ? 0.5f : access.width;
				steps.ladder = ladder;
				steps.baseHeight = Cliff.HeightAt(at);
				steps.Join(_floor);
				if (ladder)
					Ladder(at, onWalk + outward * (thickness * 0.5f), holder);
				else
					Flight(at, top, access.width, holder);
			}
		}

		/// <summary>How far along its line the point nearest a spot is, and how far from it that spot is.</summary>
		private static float AlongOf(List<Vector2> line, float[] run, Vector2 at, out float away)
		{
			// Nearest point on the polyline by projecting onto each segment; along is interpolated
			// from run, and away is the distance to it.
			away = float.MaxValue;
			float along = 0f;
			for (int k = 0; k + 1 < line.Count; k++)
			{
				var segment = line[k + 1] - line[k];
				float t = segment.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(at - line[k], segment) / segment.sqrMagnitude) : 0f;
				float d = Vector2.Distance(at, line[k] + segment * t);
				if (d < away)
				{
					away = d;
					along = Mathf.Lerp(run[k], run[k + 1], t);
				}
			}
			return along;
		}

		/// <summary>The point on its line a given way along it.</summary>
		private static Vector2 PointAt(List<Vector2> line, float[] run, float along)
		{
			// A distance before the start or past the end gives the first or last point, as
			// InverseLerp clamps to 0..1.
			int k = 0;
			for (; k + 2 < line.Count && run[k + 1] < along; k++)
			{ }
			return Vector2.Lerp(line[k], line[k + 1], Mathf.InverseLerp(run[k], run[k + 1], along));
		}

		/// <summary>The gaps between its merlons, from and to along it.</summary>
		private static List<(float, float)> Crenels(float total)
		{
			// Gaps in world units from the line's start. Each period opens with a 20-pixel merlon,
			// followed by a gap to the period's end, and the last merlon ends at the full length.
			// With a 33.3-pixel period the gaps are 13.3 pixels wide, never less than 4.
			var gaps = new List<(float, float)>();
			float pixels = total / Pixel;
			int merlons = Mathf.Max(2, Mathf.RoundToInt((pixels + 32f - 20f) / 32f));
			float period = Mathf.Max(24f, (pixels - 20f) / (merlons - 1));
			for (int k = 0; k + 1 < merlons; k++)
				gaps.Add(((k * period + 20f) * Pixel, (k + 1) * period * Pixel));
			return gaps;
		}

		/// <summary>Its battlements as height volumes, left out where the walk stands open or another building covers them.</summary>
		private void Merlons(List<Vector2> line, Vector2[] left, Vector2[] right, float[] run, bool onLeft, bool onRight)
		{
			// Makes parapet volumes along each battlemented face, split wherever a point must be
			// left out, and uses the same crenel gaps as the roof.
			int n = line.Count;
			float walk = _floor.height;
			List<(float, float)> gaps = Crenels(run[n - 1]);
			bool battlementsLeft = battlements != Side.Right;
			var others = new List<Building>();

			// A face point is left out when it falls in a run-out or closed span on its own face
			// (with 0.05 slack), or is covered by any Building that is not one of its stretches.
			bool Kept(int k, bool isLeft, Vector2 at)
			{
				foreach (RunOut runOut in _runOuts)
				{
					if (runOut.overBattlements == (battlementsLeft == isLeft) && run[k] >= runOut.from - 0.05f && run[k] <= runOut.to + 0.05f)
						return false;
				}
				foreach (var (from, to, atLeft) in _closed)
				{
					if (atLeft == (battlementsLeft == isLeft) && run[k] >= from - 0.05f && run[k] <= to + 0.05f)
						return false;
				}
				foreach (Building other in others)
				{
					if (other.Covers(at))
						return false;
				}
				return true;
			}

			foreach (Building building in Building.All)
			{
				if (building != null && !_stretches.Contains(building))
					others.Add(building);
			}
			for (int pass = 0; pass < 2; pass++)
			{
				bool isLeft = pass == 0;
				if (isLeft ? !onLeft : !onRight)
					continue;
				Vector2[] face = isLeft ? left : right;
				int start = -1;
				// Finds unbroken runs of kept points, each sampled 0.125 in from the face; a run
				// of two or more points gets its own volume.
				for (int k = 0; k < n; k++)
				{
					Vector2 at = face[k] - (face[k] - line[k]).normalized * 0.125f;
					bool kept = Kept(k, isLeft, at);
					if (kept && start < 0)
						start = k;
					if (start >= 0 && (!kept || k == n - 1))
					{
						int end = kept ? k : k - 1;
						if (end > start)
							Merlons(face, line, run, start, end, walk, gaps);
						start = -1;
					}
				}
			}
		}

		private void Merlons(Vector2[] face, List<Vector2> line, float[] run, int from, int to, float walk, List<(float, float)> gaps)
		{
			// The holder sits at the world origin, with the inverse of the wall's scale, so points
			// given through InverseTransformPoint keep world size.
			GameObject holder = Piece("Castle Wall Merlons", Vector2.zero);
			holder.SetActive(false);
			Transform t = holder.transform;
			Vector3 scale = transform.lossyScale;
			t.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(scale.x)), 1f / Mathf.Max(0.0001f, Mathf.Abs(scale.y)), 1f);
			t.position = Vector3.zero;
			var volume = holder.AddComponent<WorldLight.HeightVolume>();
			volume.shape = WorldLight.HeightVolume.Shape.Polygon;
			volume.roof = WorldLight.HeightVolume.RoofShape.Flat;
			volume.baseHeight = walk - 0.05f;
			volume.height = walk + MerlonHigh;
			volume.material = Core.Enums.HitMaterial.Stone;
			volume.seenAs = WorldLight.HeightVolume.SeenAs.Nothing;
			volume.unlit = true;
			volume.parapet = true;
			float inset = 0.125f;
			volume.points = new List<Vector2>();
			var back = new List<Vector2>();
			var middle = new List<Vector2>();
			// A band 0.25 wide whose outer edge is the face: the front points run along the face,
			// and the back points run 0.25 inward, reversed to close the polygon.
			for (int k = from; k <= to; k++)
			{
				Vector2 inward = (line[k] - face[k]).normalized;
				Vector2 centre = face[k] + inward * inset;
				middle.Add(centre);
				volume.points.Add(t.InverseTransformPoint(centre - inward * inset));
				back.Add(t.InverseTransformPoint(centre + inward * inset));
			}
			back.Reverse();
			volume.points.AddRange(back);
			foreach (var (a, b) in gaps)
			{
				// A gap is opened only if its middle lies in this run; it is placed by
				// interpolating the band's middle line and is as deep as it is long, reaching from
				// the sill to 0.1 over the merlons.
				float mid = (a + b) * 0.5f;
				if (mid < run[from] || mid > run[to])
					continue;
				int k = from;
				for (; k + 1 < to && run[k + 1] < mid; k++)
				{ }
				Vector2 at = Vector2.Lerp(middle[k - from], middle[k + 1 - from], Mathf.InverseLerp(run[k], run[k + 1], mid));
				float size = b - a;
				volume.openings.Add(new WorldLight.HeightVolume.Opening
				{
					name = "Crenel",
					center = t.InverseTransformPoint(at),
					size = new Vector2(size, size),
					bottom = walk + CrenelSill,
					top = walk + MerlonHigh + 0.1f,
					frame = WorldLight.HeightVolume.Opening.Frame.None
				});
			}
			holder.SetActive(true);
		}

		/// <summary>How far its battered foot reaches out, world units - none for a wall that has none.</summary>
		private float Talus =>
			batter > 0.01f && wall is Building.Wall.RoughStone or Building.Wall.Brick or Building.Wall.PaleStone
				? Mathf.Clamp(Mathf.RoundToInt(batter * 24f), 2, 24) * Pixel
				: 0f;

		/// <summary>Where each flight of steps put by it is laid, along its side.</summary>
		private void Flights(List<Vector2> line, float[] run)
		{
			// Lays a flight for each enabled WallStairs within half the thickness + its width +
			// 1.2 of the line, unless another finished wall's line is nearer.
			_flights.Clear();
			if (!walkable)
				return;
			float full = run[^1];
			foreach (WallStairs stairs in WallStairs.All)
			{
				if (stairs == null || !stairs.isActiveAndEnabled)
					continue;
				Vector2 at = stairs.transform.position;
				float near = AlongOf(line, run, at, out float gone);
				if (gone > thickness * 0.5f + stairs.width + 1.2f || Nearer(at, gone))
					continue;
				// rise is the climb measured along the wall; reach adds a landing as long as the
				// flight is wide. A flight longer than the wall less 0.2 is dropped.
				float rise = height * stairs.slope, reach = rise + stairs.width;
				float side = stairs.flipped ? -1 : 1;
				if (reach > full - 0.2f)
					continue;
				// Clamped so climb and landing stay 0.1 inside the wall's ends; a flipped flight
				// climbs toward the line's start. For full 10, height 3, slope 1.5 and width 1,
				// rise is 4.5, reach 5.5, and an unflipped start falls in 0.1–4.4.
				float start = Mathf.Clamp(near, side > 0 ? 0.1f : reach + 0.1f, side > 0 ? full - reach - 0.1f : full - 0.1f);
				float end = start + side * reach, head = start + side * rise;
				Vector2 foot = PointAt(line, run, start),
						go = (PointAt(line, run, end) - foot).normalized,
						across = new Vector2(-go.y, go.x);
				// left follows the direction of climb; here turns it back into the line's own
				// left, which is what Railings compares.
				bool left = Vector2.Dot(at - PointAt(line, run, near), across) > 0;
				bool here = side > 0 ? left : !left;
				Vector2 away = left ? across : -across;
				// The flight's centre line: half the thickness, half its width and 0.02 out from
				// the wall's line.
				Vector2 screen = foot + away * (thickness * 0.5f + stairs.width * 0.5f + 0.02f);
				var laid = new Laid
				{
					foot = screen,
					head = screen + go * rise,
					end = screen + go * reach,
					out_ = away,
					width = stairs.width,
					from = Mathf.Min(head, end),
					to = Mathf.Max(head, end),
					left = here
				};
				_flights.Add(laid);
				// Where the flight landed is written back onto the WallStairs.
				stairs.foot = laid.foot;
				stairs.head = laid.head;
				stairs.end = laid.end;
				stairs.built = true;
			}
		}

		/// <summary>Whether another wall stands nearer to a spot than this one does.</summary>
		private bool Nearer(Vector2 at, float gone)
		{
			// Reads other walls' stored lines, so only walls that have finished at least once
			// count.
			foreach (CastleWall wall in All)
			{
				if (wall == null || wall == this || wall._line == null || wall._line.Length < 2)
					continue;
				for (int k = 0; k + 1 < wall._line.Length; k++)
				{
					var line = wall._line[k + 1] - wall._line[k];
					float t = line.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(at - wall._line[k], line) / line.sqrMagnitude) : 0f;
					if (Vector2.Distance(at, wall._line[k] + line * t) < gone - 0.01f)
						return true;
				}
			}
			return false;
		}

		/// <summary>Its flights of steps drawn, each with a block over its upper part so nobody walks through it from the side.</summary>
		private void StairsDrawn()
		{
			// Each flight is drawn with its landing kept flat at the top and sorted against the
			// wall face (toWall), and gets a collider from 0.45 along to its end so the raised
			// part cannot be walked into from the side.
			foreach (Laid flight in _flights)
			{
				GameObject holder = Piece("Castle Wall Stairs", flight.foot);
				Flight(flight.foot, flight.end, flight.width, holder, flight.width, -flight.out_);
				Vector2 go = (flight.end - flight.foot).normalized;
				Vector2 halfWide = flight.out_ * (flight.width * 0.5f);
				Vector2 from = flight.foot + go * 0.45f;
				GameObject blocker = Piece("Castle Wall Stairs Block", Vector2.zero);
				var block = blocker.AddComponent<PolygonCollider2D>();
				Transform t = blocker.transform;
				block.points = new Vector2[]
				{
					t.InverseTransformPoint(from - halfWide),
					t.InverseTransformPoint(flight.end - halfWide),
					t.InverseTransformPoint(flight.end + halfWide),
					t.InverseTransformPoint(from + halfWide)
				};
				blocker.AddComponent<Core.NavMark>();
				_stairBlocks.Add(block);
			}
			// Skipped when no walk exists yet; Finished calls Blocked itself after making the
			// walk.
			if (_floor != null)
				Blocked();
		}

		/// <summary>Its flights of steps joined to its walk.</summary>
		private void StairsWalked()
		{
			// Joins only the climb, foot to head, to the walk. The way is narrowed by the batter
			// plus 0.06 (at most half its width) on the wall side, and its centre moved out by
			// half that.
			foreach (Laid flight in _flights)
			{
				Steps steps = Piece("Castle Wall Stairs Way", flight.foot).AddComponent<Steps>();
				float inset = Mathf.Min(Talus + 0.06f, flight.width * 0.5f);
				steps.bottom = flight.foot + flight.out_ * (inset * 0.5f);
				steps.top = flight.head + flight.out_ * (inset * 0.5f);
				steps.width = flight.width - inset;
				steps.baseHeight = Cliff.HeightAt(flight.foot);
				steps.Join(_floor);
			}
		}

		/// <summary>Joins each end of its walk to the floors of buildings and platforms it meets there.</summary>
		private void Bridges()
		{
			// At each end of the walk it looks just past the end for a building's floor door at
			// walk height within thickness + 0.8, or a platform within 0.2 of the walk's height,
			// and bridges from 0.35 inside the end.
			if (_walk.Count < 2)
				return;
			for (int part = 0; part < 2; part++)
			{
				Vector2 at = part == 0 ? _walk[0] : _walk[^1];
				Vector2 inside = part == 0 ? _walk[1] : _walk[^2];
				Vector2 outside = (at - inside).normalized;
				foreach (Building building in Building.All)
				{
					if (building == null || _stretches.Contains(building))
						continue;
					if (!building.FloorDoor(at + outside * (thickness * 0.5f), _floor.height, thickness + 0.8f, out Platform platform, out Vector2 door))
						continue;
					Bridge(at - outside * 0.35f, door, platform);
				}
				foreach (Platform platform in Platform.All)
				{
					if (platform == null || platform == _floor)
						continue;
					// A platform with an area is only joined when it belongs to some CastleWall.
					if (platform.HasArea && platform.GetComponentInParent<CastleWall>() == null)
						continue;
					if (Mathf.Abs(platform.height - _floor.height) > 0.2f || !platform.Contains(at + outside * 0.4f, 0f))
						continue;
					Bridge(at - outside * 0.35f, at + outside * 0.45f, platform);
				}
			}
		}

		/// <summary>A short way from its walk onto a platform, unless one is there already.</summary>
		private void Bridge(Vector2 from, Vector2 to, Platform onto)
		{
			// A bridge to the same platform with both ends within 0.1 units of an earlier one is
			// not made again; _bridges empties only in Clear.
			foreach (Steps bridge in _bridges)
			{
				if (bridge != null && bridge.platform == onto && (bridge.bottom - from).sqrMagnitude < 0.01f && (bridge.top - to).sqrMagnitude < 0.01f)
					return;
			}
			Steps steps = Piece("Castle Wall Bridge", from).AddComponent<Steps>();
			steps.bottom = from;
			steps.top = to;
			steps.width = Mathf.Max(0.4f, _floor.width);
			steps.Join(onto, _floor);
			_bridges.Add(steps);
		}

		/// <summary>The roof over its walk, in runs that stop where another building covers it, and the posts under it.</summary>
		private void WalkRoof(List<Vector2> line, Vector2[] left, Vector2[] right, float[] run, List<int> cuts)
		{
			// Posts stand on the face away from the battlements, with the left face taken when
			// battlements are Right; roofFlipped swaps this. A flip only counts for drawing when
			// battlements are on one side.
			int n = line.Count;
			Others(line);
			bool postsLeft = (battlements == Side.Right) != roofFlipped;
			bool flipped = roofFlipped && (battlements is Side.Left or Side.Right);
			var high = new Vector2[n];
			var low = new Vector2[n];
			var postLine = new Vector2[n];
			for (int k = 0; k < n; k++)
			{
				Vector2 postFace = postsLeft ? left[k] : right[k];
				Vector2 farFace = postsLeft ? right[k] : left[k];
				Vector2 toPosts = (postFace - line[k]).normalized;
				// High edge, eaves beyond the far face; low edge, eaves beyond the post face;
				// posts 5 pixels in from their face, 11 when flipped.
				high[k] = farFace - toPosts * roofEaves;
				low[k] = postFace + toPosts * roofEaves;
				postLine[k] = postFace - toPosts * ((flipped ? 11f : 5f) * Pixel);
			}
			float ground = Cliff.HeightAt(line[n / 2]);
			// With ground 0, height 3, roofHigh 1.9 and pitch 0.6, the low edge is at 4.9 and the
			// high edge at 5.5.
			float lowUp = ground + height + roofHigh;
			float highUp = lowUp + roofPitch;
			_roofInner = postLine;
			_roofOuter = new Vector2[n];
			_roofFace = new Vector2[n];
			_roofOut = new Vector2[n];
			_roofInFace = new Vector2[n];
			for (int k = 0; k < n; k++)
			{
				Vector2 postFace = postsLeft ? left[k] : right[k];
				Vector2 farFace = postsLeft ? right[k] : left[k];
				_roofOuter[k] = farFace + (postFace - farFace).normalized * 0.25f;
				_roofFace[k] = farFace;
				_roofOut[k] = (farFace - postFace).normalized;
				_roofInFace[k] = postFace;
			}
			float across = thickness + roofEaves * 2f;
			_roofWalkUp = ground + height;
			_roofHighUp = highUp;
			_roofLowUp = lowUp;
			_roofSlope = roofPitch / Mathf.Max(0.1f, across);
			// Heights at the inner and outer lines, interpolated across thickness plus both eaves:
			// for thickness 1.4 and eaves 0.2 that is (1.6 - 0.156) / 1.8 ≈ 0.80 of the way,
			// giving 5.02, and (0.45 / 1.8) = 0.25, giving 5.35.
			_roofInnerUp = Mathf.Lerp(highUp, lowUp, (roofEaves + thickness - 0.15625f) / across);
			_roofOuterUp = Mathf.Lerp(highUp, lowUp, (roofEaves + 0.25f) / across);

			var open = new bool[n];
			for (int k = 0; k < n; k++)
				open[k] = !InsideAnother(line[k]);
			// Roof runs stay inside each stretch; a span between two covered points is skipped,
			// and a run starts at an open point or at a covered one next to it, ending at the
			// first covered point or the cut, where RoofRun trims it.
			for (int c = 0; c + 1 < cuts.Count; c++)
			{
				int k = cuts[c];
				while (k < cuts[c + 1])
				{
					if (!open[k] && !open[k + 1])
					{
						k++;
						continue;
					}
					int end = k + 1;
					while (end < cuts[c + 1] && open[end])
						end++;
					RoofRun(line, high, low, run, open, k, end, highUp, lowUp);
					k = end;
				}
			}

			float length = run[n - 1];
			// At least two posts, spread evenly 0.15 in from each end: length 10 with postEvery 2
			// gives 6, about 1.94 apart. Every post is listed for UnderRoof, even one then skipped
			// as covered.
			int postCount = Mathf.Max(2, Mathf.RoundToInt(length / postEvery) + 1);
			_postsAlong.Clear();
			for (int p = 0; p < postCount; p++)
				_postsAlong.Add(Mathf.Lerp(0.15f, length - 0.15f, p / (float)(postCount - 1)));
			_crenelsAlong.Clear();
			_gapsAlong.Clear();
			float pixels = length / Pixel;
			int merlons = Mathf.Max(2, Mathf.RoundToInt((pixels + 32f - 20f) / 32f));
			float period = Mathf.Max(24f, (pixels - 20f) / (merlons - 1));
			for (int m = 0; m + 1 < merlons; m++)
			{
				// The centre of each gap Crenels makes, from the same period.
				_crenelsAlong.Add((m * period + (20f + period) * 0.5f) * Pixel);
				_gapsAlong.Add(((m * period + 20f) * Pixel, (m + 1) * period * Pixel));
			}

			Sprite post = PentRoof.Post(kit, roofHigh, ground + height);
			for (int p = 0; p < postCount; p++)
			{
				float along = Mathf.Lerp(0.15f, length - 0.15f, p / (float)(postCount - 1));
				int k = 0;
				for (; k + 2 < n && run[k + 1] < along; k++)
				{ }
				float t = Mathf.InverseLerp(run[k], run[k + 1], along);
				Vector2 at = Vector2.Lerp(postLine[k], postLine[k + 1], t);
				if (InsideAnother(Vector2.Lerp(line[k], line[k + 1], t)))
					continue;
				SpriteRenderer drawn = PentRoof.Placed(post, "Castle Wall Post", at, transform, _pieces, _made);
				_shelters.Add(new PentRoof.Shelter { drawn = drawn, held = true });
			}
		}

		/// <summary>Whether the roof runs on past its low edge at a way along - where the walk is open on that side.</summary>
		private bool RunsOnFromLow(float along)
		{
			// Used by PentRoof.Roof: true where the walk runs out on the posts' face, where the
			// low edge lies, so the roof goes on past it there.
			bool flipped = roofFlipped && (battlements is Side.Left or Side.Right);
			foreach (RunOut runOut in _runOuts)
			{
				if (runOut.overBattlements == flipped && along >= runOut.from && along <= runOut.to)
					return true;
			}
			return false;
		}

		/// <summary>The buildings near it that are not its own nor walked on.</summary>
		private void Others(List<Vector2> line)
		{
			// Only buildings whose rect overlaps the line's bounds, grown by thickness + eaves +
			// 1, are kept.
			_others.Clear();
			Vector2 lo = line[0], hi = line[0];
			foreach (Vector2 point in line)
			{
				lo = Vector2.Min(lo, point);
				hi = Vector2.Max(hi, point);
			}
			float margin = thickness + roofEaves + 1f;
			Rect area = Rect.MinMaxRect(lo.x - margin, lo.y - margin, hi.x + margin, hi.y + margin);
			var own = new HashSet<Building>(_stretches);
			foreach (Building building in Building.All)
			{
				if (building != null && !own.Contains(building) && !building.walkedOn && building.StandsIn.Overlaps(area))
					_others.Add(building);
			}
		}

		private bool InsideAnother(Vector2 at)
		{
			foreach (Building other in _others)
			{
				if (other != null && other.Covers(at))
					return true;
			}
			return false;
		}

		/// <summary>One run of roof, its ends cut where it meets another building.</summary>
		private void RoofRun(List<Vector2> line, Vector2[] high, Vector2[] low, float[] run, bool[] open, int from, int to, float highUp, float lowUp)
		{
			// Bisection over 12 steps (about 1/4096) for where coverage changes between point a
			// and point b, returning the last fraction still on a's side.
			float Crossing(int a, int b)
			{
				float lo = 0f, hi = 1f;
				for (int k = 0; k < 12; k++)
				{
					float mid = (lo + hi) * 0.5f;
					if (InsideAnother(Vector2.Lerp(line[a], line[b], mid)) == open[a])
						hi = mid;
					else
						lo = mid;
				}
				return lo;
			}

			int count = to - from + 1;
			var runHigh = new Vector2[count];
			var runLow = new Vector2[count];
			var along = new float[count];
			for (int k = 0; k < count; k++)
			{
				runHigh[k] = high[from + k];
				runLow[k] = low[from + k];
				along[k] = run[from + k];
			}
			// A covered first point is measured from its open neighbour back, so t is 1 minus that
			// fraction; a covered last point is measured forward from the one before.
			if (!open[from])
			{
				float t = 1f - Crossing(from + 1, from);
				runHigh[0] = Vector2.Lerp(high[from], high[from + 1], t);
				runLow[0] = Vector2.Lerp(low[from], low[from + 1], t);
				along[0] = Mathf.Lerp(run[from], run[from + 1], t);
			}
			if (!open[to])
			{
				float t = Crossing(to - 1, to);
				runHigh[count - 1] = Vector2.Lerp(high[to - 1], high[to], t);
				runLow[count - 1] = Vector2.Lerp(low[to - 1], low[to], t);
				along[count - 1] = Mathf.Lerp(run[to - 1], run[to], t);
			}
			// PentRoof returns null when it draws nothing; covers and standsFrom go with the
			// shelter so it can be shown with the stretch beneath it.
			Sprite roof = PentRoof.Roof(kit, roofing, runHigh, runLow, along, 0, count - 1, highUp, lowUp, 0f, out Vector2 at, out Vector2[] covers, true, RunsOnFromLow, moss, seed);
			if (roof == null)
				return;
			SpriteRenderer drawn = PentRoof.Placed(roof, "Castle Wall Roof", at, transform, _pieces, _made);
			SeeThrough.Add(drawn, height + roofHigh + roofPitch, null, false, null);
			_shelters.Add(new PentRoof.Shelter { drawn = drawn, covers = covers, standsFrom = height - 0.5f });
		}

		/// <summary>Railings along the edges of its walk that have no battlements, broken at corners, cuts, run-outs and stairs.</summary>
		private void Railings(List<Vector2> line, Vector2[] left, Vector2[] right, float[] run, List<int> cuts)
		{
			// Railings go only on faces with no battlements: both faces for None, none for Both.
			int n = line.Count;
			float walkUp = height + Cliff.HeightAt(line[n / 2]);
			bool battlementsLeft = battlements != Side.Right;
			var others = new List<Building>();

			bool Covered(Vector2 at)
			{
				foreach (Building other in others)
				{
					if (other.Covers(at))
						return true;
				}
				return false;
			}

			foreach (Building building in Building.All)
			{
				if (building != null && !_stretches.Contains(building))
					others.Add(building);
			}
			for (int pass = 0; pass < 2; pass++)
			{
				bool isLeft = pass == 0;
				if (battlements == Side.Both || (isLeft && battlements == Side.Left) || (!isLeft && battlements == Side.Right))
					continue;
				Vector2[] face = isLeft ? left : right;
				var points = new List<Vector2>();
				var along = new List<float>();
				var breaks = new List<bool>();
				var wanted = new List<bool>();
				for (int q = 0; q < n; q++)
				{
					// Points 0.0625 in from the face; a point that does not move forward along the
					// line from the last kept one, or lies almost on it, is dropped.
					Vector2 at = face[q] - (face[q] - line[q]).normalized * 0.0625f;
					if (points.Count > 0)
					{
						Vector2 step = at - points[^1];
						Vector2 go = line[q] - line[Mathf.Max(0, q - 1)];
						if (Vector2.Dot(step, go) <= 0f || step.sqrMagnitude < 1e-06f)
							continue;
					}
					bool corner = false;
					// A corner is a turn of more than about 32° (cosine under 0.85).
					if (q > 0 && q < n - 1)
						corner = Vector2.Dot((line[q] - line[q - 1]).normalized, (line[q + 1] - line[q]).normalized) < 0.85f;
					// Open where the face runs out, where a flight is laid on that face, or where
					// a roof wall closes it; a point under another building is also left without
					// rail.
					bool open = false;
					foreach (RunOut runOut in _runOuts)
					{
						if (runOut.overBattlements == (battlementsLeft == isLeft) && run[q] >= runOut.from - 0.05f && run[q] <= runOut.to + 0.05f)
							open = true;
					}
					foreach (Laid flight in _flights)
					{
						if (flight.left == isLeft && run[q] >= flight.from - 0.05f && run[q] <= flight.to + 0.05f)
							open = true;
					}
					foreach (var (from, to, atLeft) in _closed)
					{
						if (atLeft == (battlementsLeft == isLeft) && run[q] >= from - 0.05f && run[q] <= to + 0.05f)
							open = true;
					}
					points.Add(at);
					along.Add(run[q]);
					breaks.Add(corner || cuts.Contains(q));
					wanted.Add(!open && !Covered(at));
				}
				Vector2[] railPoints = points.ToArray();
				float[] railRun = along.ToArray();
				int start = -1;
				// A rail ends at an unwanted point, a break, or the last point, and needs two or
				// more points; at a wanted break the next rail starts from the same point, so
				// rails meet at corners and cuts.
				for (int k = 0; k < railPoints.Length; k++)
				{
					if (wanted[k] && start < 0)
						start = k;
					bool isEnd = k == railPoints.Length - 1;
					if (start < 0 || !(!wanted[k] || breaks[k] || isEnd))
						continue;
					int last = wanted[k] ? k : k - 1;
					if (last > start)
					{
						Sprite railing = PentRoof.Railing(kit, railPoints, railRun, start, last, walkUp, out Vector2 placed);
						if (railing != null)
						{
							SpriteRenderer drawn = PentRoof.Placed(railing, "Castle Wall Railing", placed, transform, _pieces, _made);
							_shelters.Add(new PentRoof.Shelter { drawn = drawn, held = true });
						}
					}
					start = wanted[k] && breaks[k] && !isEnd ? k : -1;
				}
			}
		}

		/// <summary>Whether a spot is on its walk, and how high that is.</summary>
		public bool WalkAt(Vector2 at, out float high)
		{
			// On the walk means within half the thickness of the line; the height is the same
			// single value as the walk platform's.
			high = 0f;
			if (!walkable || _line == null || _line.Length < 2)
				return false;
			float across = thickness * 0.5f, far = float.MaxValue;
			for (int k = 0; k + 1 < _line.Length; k++)
			{
				var line = _line[k + 1] - _line[k];
				float t = line.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(at - _line[k], line) / line.sqrMagnitude) : 0f;
				far = Mathf.Min(far, (at - (_line[k] + line * t)).sqrMagnitude);
			}
			if (far > across * across)
				return false;
			high = height + Cliff.HeightAt(_line[_line.Length / 2]);
			return true;
		}

		/// <summary>The spot on its walk nearest a point within reach - taken at the ground and at the walk's height - kept
		/// clear of its battlements, how high the walk is, and how far off the point was.</summary>
		public bool WalkNear(Vector2 at, float reach, out Vector2 spot, out float high, out float away)
		{
			spot = at;
			high = 0f;
			away = float.MaxValue;
			if (!walkable || _line == null || _line.Length < 2 || _left == null || _right == null)
				return false;
			// Uses the same rim shift and walk width as Finished, so the spot lands on the walk.
			high = height + Cliff.HeightAt(_line[_line.Length / 2]);
			bool left = battlements is Side.Left or Side.Both, right = battlements is Side.Right or Side.Both;
			float shift = ((right ? Rim : 0f) - (left ? Rim : 0f)) * 0.5f * Pixel;
			float halfWalk = Mathf.Max(0.3f, thickness - ((left ? Rim : 0f) + (right ? Rim : 0f)) * Pixel - 0.15f) * 0.5f;
			int best = -1;
			float was = 0f;
			Vector2 probe = at;
			// Tries the spot as given and lowered by the walk's height, keeping the nearer, so a
			// point drawn up on the wall's top also finds it.
			for (int pass = 0; pass < 2; pass++)
			{
				Vector2 from = pass == 0 ? at : at - Vector2.up * high;
				for (int k = 0; k + 1 < _line.Length; k++)
				{
					Vector2 line = _line[k + 1] - _line[k];
					float t = line.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(from - _line[k], line) / line.sqrMagnitude) : 0f;
					float d = Vector2.Distance(from, _line[k] + line * t);
					if (d < away)
					{
						away = d;
						best = k;
						was = t;
						probe = from;
					}
				}
			}
			if (best < 0 || away > reach)
				return false;
			Vector2 centre = Vector2.Lerp(_line[best], _line[best + 1], was),
					side = (Vector2.Lerp(_left[best], _left[best + 1], was) - Vector2.Lerp(_right[best], _right[best + 1], was)).normalized,
					foot = centre - side * shift;
			// The spot is put halfWalk - 0.17 from the walk's centre toward the left face when
			// battlements are Left and toward the right when Right; otherwise toward whichever
			// side the probe lies. For thickness 1.4 with one side, 0.33.
			float toward = battlements == Side.Left ? 1f : battlements == Side.Right ? -1f : Mathf.Sign(Vector2.Dot(probe - centre, side) + 1e-05f);
			spot = foot + side * (toward * Mathf.Max(0f, halfWalk - 0.17f));
			return true;
		}

		/// <summary>The way out over its battlements at the point on its line nearest a spot - none for a wall with battlements
		/// on both sides or none.</summary>
		public Vector2 OutOver(Vector2 at)
		{
			// The unit from the right face to the left at the nearest point, reversed for
			// battlements on the right.
			if (_line == null || _line.Length < 2 || _left == null || _right == null || battlements is Side.Both or Side.None)
				return Vector2.zero;
			int best = -1;
			float was = 0f, nearest = float.MaxValue;
			for (int k = 0; k + 1 < _line.Length; k++)
			{
				var line = _line[k + 1] - _line[k];
				float t = line.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(at - _line[k], line) / line.sqrMagnitude) : 0f;
				float gone = (at - (_line[k] + line * t)).sqrMagnitude;
				if (gone < nearest)
				{
					nearest = gone;
					best = k;
					was = t;
				}
			}
			Vector2 side = (Vector2.Lerp(_left[best], _left[best + 1], was) - Vector2.Lerp(_right[best], _right[best + 1], was)).normalized;
			return battlements == Side.Left ? side : -side;
		}

		/// <summary>The stretch nearest a spot, or -1 when it has none.</summary>
		public int PieceAt(Vector2 at)
		{
			// Distance to each stretch's rect, 0 for a point inside it; on a tie the earlier
			// stretch wins.
			int which = -1;
			float nearest = float.MaxValue;
			for (int k = 0; k < _stretches.Count; k++)
			{
				Building piece = _stretches[k];
				if (piece == null)
					continue;
				Rect area = piece.StandsIn;
				Vector2 close = new Vector2(Mathf.Clamp(at.x, area.xMin, area.xMax), Mathf.Clamp(at.y, area.yMin, area.yMax));
				float gone = (close - at).sqrMagnitude;
				if (gone < nearest)
				{
					nearest = gone;
					which = k;
				}
			}
			return which;
		}

		/// <summary>How much of a stretch is shown over its stub - the least of all of them for none.</summary>
		public float PieceShown(int piece)
		{
			// An index with no stretch gives the least shown of the whole wall.
			if (piece < 0 || piece >= _stretches.Count || _stretches[piece] == null)
				return OverShown;
			return _stretches[piece].StubShown;
		}

		/// <summary>The least any of it is shown over its stub.</summary>
		public float OverShown
		{
			get
			{
				float shown = _overShown;
				foreach (Building piece in _stretches)
					if (piece != null)
						shown = Mathf.Min(shown, piece.StubShown);
				return shown;
			}
		}

		/// <summary>The face nearest a spot within reach, sampled every quarter unit for half a length each way, with the way
		/// out from it, how far along each point is, and the ground's height.</summary>
		public bool FaceNear(Vector2 at, float reach, float half, out Vector2[] face, out Vector2[] outward, out float[] along, out float lift)
		{
			// Picks the face on the side of the line the spot lies (cross product above 0 for
			// left) and samples it every quarter unit or less from near - half to near + half,
			// clamped to the wall; a range under 0.3 returns false. With half 1 and near 0.5: 0 to
			// 1.5, 6 steps, 7 points.
			face = outward = null;
			along = null;
			lift = 0;
			if (_line == null || _line.Length < 2)
				return false;
			int count = _line.Length;
			int taken = -1;
			float nearest = float.MaxValue, extend = 0f;
			for (int k = 0; k + 1 < count; k++)
			{
				Vector2 from = _line[k];
				Vector2 span = _line[k + 1] - from;
				float t = span.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(at - from, span) / span.sqrMagnitude) : 0f;
				float d = Vector2.Distance(at, from + span * t);
				if (d < nearest)
				{
					nearest = d;
					taken = k;
					extend = t;
				}
			}
			if (taken < 0 || nearest > reach)
				return false;
			Vector2 line = _line[taken + 1] - _line[taken];
			Vector2[] faces = line.x * (at.y - _line[taken].y) - line.y * (at.x - _line[taken].x) > 0f ? _left : _right;
			float near = Mathf.Lerp(_run[taken], _run[taken + 1], extend);
			float full = _run[count - 1];
			float start = Mathf.Max(0f, near - half);
			float end = Mathf.Min(full, near + half);
			if (end - start < 0.3f)
				return false;
			int samples = Mathf.Max(1, Mathf.CeilToInt((end - start) / 0.25f));
			face = new Vector2[samples + 1];
			outward = new Vector2[samples + 1];
			along = new float[samples + 1];
			int j = 0;
			for (int s = 0; s <= samples; s++)
			{
				float d = Mathf.Lerp(start, end, s / (float)samples);
				// j only moves forward, as d grows with s.
				for (; j + 2 < count && _run[j + 1] < d; j++)
				{
				}
				float time = Mathf.InverseLerp(_run[j], _run[j + 1], d);
				Vector2 centre = Vector2.Lerp(_line[j], _line[j + 1], time);
				face[s] = Vector2.Lerp(faces[j], faces[j + 1], time);
				outward[s] = (face[s] - centre).normalized;
				along[s] = d;
			}
			lift = Cliff.HeightAt(_line[count / 2]);
			return true;
		}

		/// <summary>The roof over its walk near a spot, from back to on along it, with its posts and battlements there.</summary>
		public Under UnderRoof(Vector2 at, float back, float on)
		{
			// Null until WalkRoof has run, for a spot over thickness + 1 from the line, or for a
			// range under 0.3 long.
			if (_roofInner == null || _line == null || _line.Length < 2)
				return null;
			int count = _line.Length;
			float close = float.MaxValue;
			float where = 0f;
			for (int k = 0; k + 1 < count; k++)
			{
				Vector2 from = _line[k];
				Vector2 line = _line[k + 1] - from;
				float t = line.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(at - from, line) / line.sqrMagnitude) : 0f;
				float gone = Vector2.Distance(at, from + line * t);
				if (gone < close)
				{
					close = gone;
					where = Mathf.Lerp(_run[k], _run[k + 1], t);
				}
			}
			if (close > thickness + 1f)
				return null;
			float full = _run[count - 1];
			float start = Mathf.Max(0f, where - back);
			float end = Mathf.Min(full, where + on);
			if (end - start < 0.3f)
				return null;
			int samples = Mathf.Max(1, Mathf.CeilToInt((end - start) / 0.25f));
			var under = new Under
			{
				inner = new Vector2[samples + 1],
				outer = new Vector2[samples + 1],
				face = new Vector2[samples + 1],
				outward = new Vector2[samples + 1],
				innerFace = new Vector2[samples + 1],
				along = new float[samples + 1],
				walkUp = _roofWalkUp,
				innerUp = _roofInnerUp,
				outerUp = _roofOuterUp,
				highUp = _roofHighUp,
				lowUp = _roofLowUp,
				slope = _roofSlope,
				eaves = roofEaves,
				roofing = roofing
			};
			int j = 0;
			for (int s = 0; s <= samples; s++)
			{
				float d = Mathf.Lerp(start, end, s / (float)samples);
				for (; j + 2 < count && _run[j + 1] < d; j++)
				{ }
				float t = Mathf.InverseLerp(_run[j], _run[j + 1], d);
				under.inner[s] = Vector2.Lerp(_roofInner[j], _roofInner[j + 1], t);
				under.outer[s] = Vector2.Lerp(_roofOuter[j], _roofOuter[j + 1], t);
				under.face[s] = Vector2.Lerp(_roofFace[j], _roofFace[j + 1], t);
				under.outward[s] = Vector2.Lerp(_roofOut[j], _roofOut[j + 1], t).normalized;
				under.innerFace[s] = Vector2.Lerp(_roofInFace[j], _roofInFace[j + 1], t);
				under.along[s] = d;
			}
			// Posts within 0.01 of the range count; crenel centres must lie inside it, and gaps
			// are clipped to it.
			foreach (float post in _postsAlong)
			{
				if (post >= start - 0.01f && post <= end + 0.01f)
					under.posts.Add(post);
			}
			foreach (float crenel in _crenelsAlong)
			{
				if (crenel >= start && crenel <= end)
					under.crenels.Add(crenel);
			}
			foreach (var (a, b) in _gapsAlong)
			{
				if (b > start && a < end)
					under.gaps.Add((Mathf.Max(a, start), Mathf.Min(b, end)));
			}
			// Fixed in art pixels: 12 for the sill and 26 for the merlon.
			under.sill = 0.375f;
			under.flipped = roofFlipped && (battlements is Side.Left or Side.Right);
			under.merlon = 0.8125f;
			return under;
		}

		/// <summary>Whether a way along it falls in one of its gateways.</summary>
		public bool InGateway(float along) => _run != null && _run.Length != 0 && InGate(along, _run[_run.Length - 1]);

		/// <summary>A pixel of a piece of the kit, tiled - mirrored across - over u and v.</summary>
		private Color32 Kit(RectInt piece, float u, float v)
		{
			// Tiles the piece, mirroring every other tile across: for width 16, u 20 gives x 20,
			// folded to 11. v simply wraps. NaN or an empty piece gives a clear pixel.
			if (_kit == null || _kit.Length != kit.width * kit.height)
				_kit = kit.GetPixels32();
			if (float.IsNaN(u) || float.IsNaN(v) || piece.width <= 0 || piece.height <= 0)
				return default;
			int x = (int)Mathf.Repeat(Mathf.Floor(u), piece.width * 2);
			int y = (int)Mathf.Repeat(Mathf.Floor(v), piece.height);
			if (x >= piece.width)
				x = piece.width * 2 - 1 - x;
			x = Mathf.Clamp(x, 0, piece.width - 1);
			y = Mathf.Clamp(y, 0, piece.height - 1);
			int index = (piece.y + y) * kit.width + piece.x + x;
			if (index < 0 || index >= _kit.Length)
				return default;
			return _kit[index];
		}

		/// <summary>
		/// Scales the colour channels and clamps them at 255; alpha is kept, and a factor over 1
		/// lightens.
		/// </summary>
		private static Color32 Shade(Color32 colour, float by) =>
			new Color32((byte)Mathf.Min(255f, colour.r * by), (byte)Mathf.Min(255f, colour.g * by), (byte)Mathf.Min(255f, colour.b * by), colour.a);

		/// <summary>A flight of stone steps drawn from foot to head - cut into columns sorted against the wall when it runs
		/// along one.</summary>
		private void Flight(Vector2 foot, Vector2 head, float wide, GameObject holder, float flat = 0f, Vector2 toWall = default)
		{
			// Draws in art pixels: each ground cell in the flight's footprint is drawn raised by
			// its step, with risers filled under it. rise is the wall's height in pixels and
			// treads are about one per 5 pixels of rise: height 3 gives 96 and 19.
			Vector2 from = foot / Pixel;
			Vector2 to = head / Pixel;
			Vector2 go = (to - from).normalized;
			Vector2 across = new Vector2(-go.y, go.x);
			float length = Vector2.Distance(from, to);
			float half = wide / Pixel * 0.5f;
			int rise = Mathf.RoundToInt(height / Pixel);
			int treads = Mathf.Max(2, Mathf.RoundToInt(rise / 5f));
			Vector2[] corners = { from - across * half, from + across * half, to - across * half, to + across * half };
			Vector2 lo = corners[0], hi = corners[0];
			foreach (Vector2 corner in corners)
			{
				lo = Vector2.Min(lo, corner);
				hi = Vector2.Max(hi, corner);
			}
			int x0 = Mathf.FloorToInt(lo.x) - 1;
			int y0 = Mathf.FloorToInt(lo.y) - 1;
			int w = Mathf.CeilToInt(hi.x) + 2 - x0;
			// rise + 4 extra rows above the footprint hold the raised steps; past 1024 pixels
			// either way nothing is drawn.
			int h = Mathf.CeilToInt(hi.y) + rise + 4 - y0;
			if (w <= 0 || h <= 0 || w > 1024 || h > 1024)
				return;
			var image = new Color32[w * h];

			void Put(int x, int y, Color32 colour)
			{
				int index = (y - y0) * w + x - x0;
				// Only writes clear pixels, so whatever is drawn first in a pixel stays.
				if (x >= x0 && x < x0 + w && y >= y0 && index >= 0 && index < image.Length && image[index].a == 0)
					image[index] = colour;
			}

			// Treads share the length less the flat landing; steps past the last are clamped to
			// the top, so the landing is drawn at full height.
			float tread = Mathf.Max(1f, length - flat / Pixel) / treads;
			for (int x = x0; x < x0 + w; x++)
			{
				int top = int.MinValue;
				for (int y = y0; y < Mathf.CeilToInt(hi.y) + 1; y++)
				{
					Vector2 off = new Vector2(x + 0.5f, y + 0.5f) - from;
					float along = Vector2.Dot(off, go);
					float side = go.x * off.y - go.y * off.x;
					if (along < 0f || along > length || Mathf.Abs(side) > half)
						continue;
					int step = Mathf.Clamp(Mathf.FloorToInt(along / Mathf.Max(1f, tread)), 0, treads - 1);
					int up = Mathf.RoundToInt((step + 1) * rise / (float)treads);
					int at = y + up;
					Color32 colour = Kit(BuildingArt.FloorFlags, side + half, along);
					// The front 1.2 pixels of each tread are lightened and the outer 1.5 pixels at
					// each side darkened.
					colour = along - step * tread < 1.2f ? Shade(colour, 1.15f) : Mathf.Abs(side) > half - 1.5f ? Shade(colour, 0.8f) : colour;
					if (top == int.MinValue)
					{
						for (int riser = y; riser < at; riser++)
							Put(x, riser, Shade(Kit(BuildingArt.Plinth, along, riser - y), 0.78f));
					}
					else
					{
						for (int riser = top + 1; riser < at; riser++)
							Put(x, riser, Shade(Kit(BuildingArt.Plinth, x, riser), riser == at - 1 ? 0.55f : 0.7f));
					}
					Put(x, at, colour);
					top = Mathf.Max(top, at);
				}
			}

			int pivotRow = Mathf.CeilToInt(hi.y);
			// A flight running mostly sideways along the wall is cut into 6-pixel columns, each
			// pivoted where the wall's face crosses it, so things standing by the wall sort right
			// against each part.
			if (toWall.sqrMagnitude > 0.5f && Mathf.Abs(go.x) > 0.3f)
			{
				holder.transform.position = new Vector3(x0 * Pixel, pivotRow * Pixel, 0f);
				bool below = toWall.y < 0f;
				Vector2 edge = from + toWall.normalized * (below ? -half : half);
				float footRows = Talus / Pixel + 1f;
				Color32[] bumps = Fence.BumpPixels(image, w, h);
				for (int column = 0; column < w; column += 6)
				{
					int cw = Mathf.Min(6, w - column);
					var pixels = new Color32[cw * h];
					var columnBumps = new Color32[cw * h];
					bool any = false;
					for (int y = 0; y < h; y++)
					{
						for (int x = 0; x < cw; x++)
						{
							Color32 pixel = image[y * w + column + x];
							pixels[y * cw + x] = pixel;
							columnBumps[y * cw + x] = bumps[y * w + column + x];
							any |= pixel.a > 0;
						}
					}
					if (!any)
						continue;
					float sortAt = below ? float.MinValue : float.MaxValue;
					for (int end = 0; end <= 1; end++)
					{
						float t = Mathf.Clamp((x0 + column + end * cw - edge.x) / go.x, 0f, length);
						float y = edge.y + go.y * t;
						sortAt = below ? Mathf.Max(sortAt, y) : Mathf.Min(sortAt, y);
					}
					// Below the face the pivot sits one row above the crossing; above it, it drops
					// below the crossing by the batter's rows plus one.
					int row = Mathf.Clamp(below ? Mathf.CeilToInt(sortAt) + 1 : Mathf.FloorToInt(sortAt - footRows), y0, y0 + h - 1);
					Sprite columnSprite = Fence.Made(pixels, cw, h, new Vector2(0f, (row - y0) / (float)h), "Castle Wall Stairs", columnBumps, true);
					_made.Add(columnSprite.texture);
					_made.Add(Fence.BumpsOf(columnSprite));
					_made.Add(columnSprite);
					var piece = new GameObject("Castle Wall Stairs Column") { hideFlags = HideFlags.DontSave };
					piece.transform.SetParent(holder.transform, false);
					piece.transform.position = new Vector3((x0 + column) * Pixel, row * Pixel, 0f);
					SpriteRenderer columnRenderer = piece.AddComponent<SpriteRenderer>();
					columnRenderer.sprite = columnSprite;
					columnRenderer.sortingLayerName = "Default";
					columnRenderer.spriteSortPoint = SpriteSortPoint.Pivot;
				}
				return;
			}

			// Otherwise one sprite, pivoted at the footprint's top row.
			Sprite sprite = Fence.Made(image, w, h, new Vector2(0f, (pivotRow - y0) / (float)h), "Castle Wall Stairs", null, true);
			_made.Add(sprite.texture);
			_made.Add(Fence.BumpsOf(sprite));
			_made.Add(sprite);
			holder.transform.position = new Vector3(x0 * Pixel, pivotRow * Pixel, 0f);
			SpriteRenderer drawn = holder.AddComponent<SpriteRenderer>();
			drawn.sprite = sprite;
			drawn.sortingLayerName = "Default";
			drawn.spriteSortPoint = SpriteSortPoint.Pivot;
		}

		/// <summary>A ladder drawn from its foot up the wall's face to its walk.</summary>
		private void Ladder(Vector2 foot, Vector2 face, GameObject holder)
		{
			// Rails 5 pixels each side of the centre, topping 0.1875 above the walk at the face; a
			// rung about every 6 pixels of height; past 512 pixels either way nothing is drawn.
			Vector2 half = new Vector2(0.15625f, 0f);
			Vector2 top = face + Vector2.up * (height + 0.1875f);
			Vector2 lo = Vector2.Min(foot - half, top - half);
			Vector2 hi = Vector2.Max(foot + half, top + half);
			int x0 = Mathf.FloorToInt(lo.x / Pixel) - 3;
			int y0 = Mathf.FloorToInt(lo.y / Pixel) - 3;
			Vector2Int In(Vector2 at) => new Vector2Int(Mathf.RoundToInt(at.x / Pixel) - x0, Mathf.RoundToInt(at.y / Pixel) - y0);
			int w = Mathf.CeilToInt(hi.x / Pixel) + 4 - x0;
			int h = Mathf.CeilToInt(hi.y / Pixel) + 4 - y0;
			if (w <= 0 || h <= 0 || w > 512 || h > 512)
				return;
			var image = new Color32[w * h];
			int rungs = Mathf.Max(2, Mathf.RoundToInt(height / Pixel / 6f));
			for (int k = 1; k < rungs; k++)
			{
				Vector2 rung = Vector2.Lerp(foot, top, k / (float)rungs);
				Fence.Stick(image, w, h, In(rung - half), In(rung + half));
			}
			Fence.Stick(image, w, h, In(foot - half), In(top - half));
			Fence.Stick(image, w, h, In(foot + half), In(top + half));
			// Pivots at the face, 0.1 up when the foot stands higher than the face and 0.01
			// otherwise.
			Vector2 pivot = new Vector2(face.x, face.y + (foot.y > face.y + 0.02f ? 0.1f : 0.01f));
			Vector2 inImage = pivot / Pixel - new Vector2(x0, y0);
			Sprite sprite = Fence.Made(image, w, h, new Vector2(inImage.x / w, inImage.y / h), "Castle Wall Ladder", null, true);
			_made.Add(sprite.texture);
			_made.Add(Fence.BumpsOf(sprite));
			_made.Add(sprite);
			holder.transform.position = new Vector3(pivot.x, pivot.y, 0f);
			SpriteRenderer drawn = holder.AddComponent<SpriteRenderer>();
			drawn.sprite = sprite;
			drawn.sortingLayerName = "Default";
			drawn.spriteSortPoint = SpriteSortPoint.Pivot;
		}

		private void OnDrawGizmos()
		{
			if (_spline == null || _spline.Splines.Count == 0 || _spline.Spline.Count < 2)
				return;
			// Once built it follows every other point of the built line; before that it samples
			// the spline about every half unit, and marks the battlemented faces at each point.
			bool built = _line != null && _line.Length >= 2;
			int steps = built ? _line.Length / 2 : Mathf.Max(2, Mathf.RoundToInt(_spline.CalculateLength(0) / 0.5f));
			Vector3 was = built ? (Vector3)_line[0] : (Vector3)_spline.EvaluatePosition(0, 0f);
			for (int k = 1; k <= steps; k++)
			{
				Vector3 at = built ? (Vector3)_line[Mathf.Min(_line.Length - 1, k * 2)] : (Vector3)_spline.EvaluatePosition(0, k / (float)steps);
				Gizmos.color = new Color(0.8f, 0.75f, 0.65f, 0.9f);
				Gizmos.DrawLine(was, at);
				Vector2 go = ((Vector2)(at - was)).normalized;
				Vector2 side = new Vector2(-go.y, go.x) * (thickness * 0.5f);
				Gizmos.color = new Color(0.9f, 0.4f, 0.3f, 0.8f);
				if (battlements is Side.Left or Side.Both)
					Gizmos.DrawLine(at, at + (Vector3)side);
				if (battlements is Side.Right or Side.Both)
					Gizmos.DrawLine(at, at - (Vector3)side);
				was = at;
			}
			Gizmos.color = new Color(0.35f, 0.8f, 1f, 0.9f);
			foreach (Gate gate in gates)
			{
				if (gate == null)
					continue;
				float t = Mathf.Clamp01(gate.at);
				Vector3 centre = (Vector3)_spline.EvaluatePosition(0, t);
				Vector2 go = ((Vector2)(Vector3)_spline.EvaluateTangent(0, t)).normalized;
				Vector2 side = new Vector2(-go.y, go.x) * (thickness * 0.5f + 0.2f);
				Vector3 along = go * (gate.width * 0.5f);
				Gizmos.DrawLine(centre - along + (Vector3)side, centre - along - (Vector3)side);
				Gizmos.DrawLine(centre + along + (Vector3)side, centre + along - (Vector3)side);
			}
		}
	}
}
