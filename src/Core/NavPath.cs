using System.Collections.Generic;
using UnityEngine;

namespace Core
{
/// <summary>
/// One actor's walk across the one navigation - where it is going, which way is round, and when it may
/// ask again. A component rather than a protected method on whatever it belongs to, so this work can
/// move between doing it on the spot and working as a queued job without rewriting the callers.
/// </summary>
public class NavPath
{
	/// <summary> Seconds between re-deciding the way, if not moved on first. </summary>
	private const float RepathInterval = 0.35f;

	/// <summary> Seconds' spread added to each re-decision, once the goal has moved on. </summary>
	private const float RepathJitter = 0.4f;

	/// <summary> Fastest to decide a *different* way, once the goal moves on - so being made hard to meet
	/// does not turn into checking a route constantly once the two are stuck face to face. </summary>
	private const float MinRepathInterval = 0.2f;

	/// <summary> How far the goal has to move before a new way is checked: stale routes are cheaper
	/// than searching every frame, and a person closing a gap a foot at a time is not worth a whole
	/// new answer.
	/// </summary>
	private const float GoalMoveTolerance = 0.6f;

	/// <summary> Distance at which a body counts as having reached a corner. </summary>
	private const float CornerReached = 0.18f;

	/// <summary>
	/// How far from a point the map is searched for a walkable place to stand.
	/// </summary>
	private const float SampleRadius = 1.5f;

	/// <summary> How many searches may start per frame across the whole population. </summary>
	private const int MaxPathsPerFrame = 4;

	private static int _pathsThisFrame;

	private Vector3[] _cornerBuffer;
	private int _cornerCount;
	private int _corner;
	private float _nextRepath;
	private float _earliestRepath;
	private Vector2 _goal;
	private bool _hasGoal;

	/// <summary> The search in flight, if any. </summary>
	private NavGrid.Job _job;

	/// <summary> This walker's own place across a road's width, and where its drift through that is read
	/// from the noise - so a crowd does not all walk one line. </summary>
	private readonly float _lane;
	private readonly float _laneSeed;
	private static int _made;

	private NavGrid.Layer _floor;
	private bool _answered;
	private Vector2 _answerEnd;

	/// <summary> Whether the route in hand came from a shared field rather than a search of its own. </summary>
	private bool _viaField;

	public NavPath()
	{
		// Interlocked, so paths made on several threads still get distinct counts.
		int made = System.Threading.Interlocked.Increment(ref _made);
		// Golden-ratio steps spread lanes evenly: the first path gets 0.618, lane 0.528; the
		// second 0.236, lane 0.356. Lanes fall from 0.25 to 0.70.
		float spread = made * 0.618034f % 1f;
		_lane = 0.25f + spread * 0.45f;
		_laneSeed = made * 7.31f % 100f;
	}

	/// <summary>
	/// How much room this body needs round itself - 0 for a point (the player, a foot), bigger
	/// for a horse or a cart. Handed to every search; a body that needs room is never routed by a
	/// shared field.
	/// </summary>
	public int Wide { get; set; }

	/// <summary>
	/// The private ground this body may walk through - handed to every search, together with whatever
	/// private ground either end lies on. Null: none, and a shared field may be used instead of a search.
	/// </summary>
	public List<int> Keys { get; set; }

	/// <summary>
	/// Whether the last search has come back - and where its route ended, or where it started from if
	/// it found none.
	/// </summary>
	public bool Answered(out Vector2 end)
	{
		end = _answerEnd;
		return _answered;
	}

	/// <summary>
	/// Which floor this body walks: null - the walkable world - or a layer of its own, so the two
	/// grids are never mixed. Changing it drops the route in hand.
	/// </summary>
	public NavGrid.Layer Floor
	{
		get => _floor;
		set
		{
			if (value == _floor) return;

			_floor = value;
			Clear();
		}
	}

	/// <summary>
	/// Whether there is a way still in hand - `Direction` always answers, with the straight line when
	/// there is none.
	/// </summary>
	public bool HasRoute { get; private set; }

	/// <summary> The empty route. </summary>
	private static readonly Vector3[] NoCorners = new Vector3[0];

	/// <summary> Forget the way in hand - somewhere else arrived at, or a different route carries on from here. </summary>
	public void Clear()
	{
		_job = null;
		HasRoute = false;
		// Emptied so Corners returns nothing. A search still in flight is dropped, never taken in.
		_hasGoal = false;		_answered = false;		_corners = NoCorners;
		_cornerCount = 0;
		_corner = 0;
	}

	/// <summary> Scratch list of the corners of a route being made. </summary>
	private static readonly List<Vector2> Found = new List<Vector2>();

	/// <summary>
	/// The route with extra corners along its long road stretches, before it is laid into the corner
	/// buffer.
	/// </summary>
	private static readonly List<Vector2> Laned = new List<Vector2>();
	private const float LaneStep = 3f;

	/// <summary>
	/// Which way to head from `from` towards `goal`: along the route in hand, round whatever is in the
	/// way, or straight at the goal while there is none. Asks for a route again when due - from a
	/// shared field where it can, else a search within this frame's budget.
	/// </summary>
	public Vector2 Direction(Vector2 from, Vector2 goal)
	{
		bool moved = !_hasGoal || (goal - _goal).sqrMagnitude > GoalMoveTolerance * GoalMoveTolerance;
		// A first goal always counts as moved.
		bool repick = Time.time >= _nextRepath || (moved && Time.time >= _earliestRepath);

		// A search that has finished is taken in, whether or not it is time to ask again.
		if (_job != null && _job.Done)
		{
			// Taken in first, so the job slot is free for a new request this same frame.
			Take(_job);
			_job = null;
		}

		// A field before a search - but only for the ordinary way round (no width, floor or keys),
		// and only while no search is in flight.
		if (repick && _job == null && Wide == 0 && _floor == null && Keys == null && FromField(from, goal))
		{
			// 0.35 times a factor from 0.6 to 1.4, so the next re-decision falls 0.21 to 0.49
			// seconds on and paths made together drift apart.
			float spread = RepathInterval * Random.Range(GoalMoveTolerance, 1.4f);
			_nextRepath = Time.time + spread;
			_earliestRepath = Time.time + MinRepathInterval;
		}
		else if (repick && _job == null && TakeBudget())
		{
			// Fields are tried before the budget is touched, so a field route costs none of it.
			// Over budget, the timers stay as they were and it is tried again next frame.
			Recalculate(from, goal);

			float next = RepathInterval * Random.Range(GoalMoveTolerance, 1.4f);

			_nextRepath = Time.time + next;
			_earliestRepath = Time.time + MinRepathInterval;
		}

		// Catch up to where the body has gone: corners it has already reached are no use pointing at.
		while (HasRoute && _corner < _cornerCount && (from - (Vector2)_corners[_corner]).sqrMagnitude <= CornerReached * CornerReached)
			_corner++;

		if (!HasRoute)
		{
			// No route yet, or none found: straight at the goal meanwhile, rather than standing still.
			Vector2 away = goal - from;
			// On the goal itself, no direction rather than normalising a zero vector.
			return away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.zero;
		}

		if (_corner >= _cornerCount)
		{
			// Past the last corner: straight at the goal. A field's route that ran out short of it is
			// asked again as soon as allowed.
			if (_viaField && (goal - from).sqrMagnitude > 1f)
				_nextRepath = Mathf.Min(_nextRepath, _earliestRepath);

			Vector2 away = goal - from;
			return away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.zero;
		}

		Vector2 ahead = (Vector2)_corners[_corner] - from;
		return ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector2.zero;
	}

	/// <summary>
	/// The way from a field shared by everyone making for this goal, if there is one - no search of its own.
	/// </summary>
	private bool FromField(Vector2 from, Vector2 goal)
	{
		NavGrid.Field field = NavGrid.FieldFor(goal);
		if (field == null || !field.Toward(from, out Vector2 next)) return false;

		_goal = goal;
		_hasGoal = true;
		// A field is not a search, so no answer is reported for it.
		_answered = false;

		Found.Clear();
		Found.Add(from);
		Found.Add(next);

		// Where the field ends at its own goal, the last step to the actual goal is added when it is walkable.
		if ((next - field.goal).sqrMagnitude < 0.01f && (goal - next).sqrMagnitude > 0.01f && NavGrid.WalkLine(next, goal))
			Found.Add(goal);

		Use(Found);
		_viaField = true;
		return true;
	}

	/// <summary> One search's worth of this frame's budget, if any is left. </summary>
	private static bool TakeBudget()
	{
		if (_budgetFrame != Time.frameCount)
		{
			_budgetFrame = Time.frameCount;
			// Reset on the first call of each frame. MaxPathsPerFrame, 4, is shared by every path.
			_pathsThisFrame = 0;
		}

		if (_pathsThisFrame >= MaxPathsPerFrame) return false;

		_pathsThisFrame++;
		return true;
	}

	/// <summary> Ask for a new route: queued as a job, or run on the spot outside play when none is queued. </summary>
	private void Recalculate(Vector2 from, Vector2 goal)
	{
		_viaField = false;
		// The previous answer is kept while the goal stays within tolerance, so it can still be
		// read while the new search runs.
		if (!_hasGoal || (goal - _goal).sqrMagnitude > GoalMoveTolerance * GoalMoveTolerance) _answered = false;

		_goal = goal;
		_hasGoal = true;

		int[] keys = KeysFor(from, goal);
		_job = NavGrid.Ask(from, goal, Wide, _floor, keys);
		// With a job queued, or while playing, the answer comes later through Take. Outside play
		// with none queued, it is searched here and now.
		if (_job != null || Application.isPlaying) return;

		HasRoute = false;
		_corner = 0;

		bool found = NavGrid.Route(from, goal, Found, Wide, _floor, keys);
		Answer(found, from, Found);
		if (found) Use(Found);
	}

	private void Answer(bool found, Vector2 from, List<Vector2> corners)
	{
		_answered = true;
		_answerEnd = found && corners.Count > 0 ? corners[corners.Count - 1] : from;
	}

	/// <summary> The keys handed to a search: its own, then the private ground at either end (0 for none). </summary>
	private int[] KeysFor(Vector2 from, Vector2 goal)
	{
		if (Keys == null) return null;

		Environment.PrivateArea start = Environment.PrivateArea.At(from);
		Environment.PrivateArea end = Environment.PrivateArea.At(goal);

		// Two slots past its own keys: with Keys [5] the search gets [5, start area, end area].
		int[] keys = new int[Keys.Count + 2];
		Keys.CopyTo(keys);
		keys[Keys.Count] = start != null ? start.Id : 0;
		keys[Keys.Count + 1] = end != null ? end.Id : 0;
		return keys;
	}

	/// <summary> A finished search taken in. </summary>
	private void Take(NavGrid.Job job)
	{
		// Recorded before the check, so a failed search still counts as answered.
		Answer(job.found, job.from, job.corners);

		if (!job.found)
		{
			HasRoute = false;
			return;
		}

		Use(job.corners);
	}

	/// <summary>
	/// The found corners made the route in hand: long stretches along a road get extra corners, inner
	/// corners are moved into this walker's lane where that is walkable, and doorways are straightened.
	/// </summary>
	private void Use(List<Vector2> found)
	{
		HasRoute = false;
		_corner = 0;

		// Fewer than two corners is no route at all.
		if (found.Count < 2) return;

		if (_cornerBuffer == null) _cornerBuffer = new Vector3[32];
		// Grown to a power of two: 40 corners get 64.
		if (_cornerBuffer.Length < found.Count) _cornerBuffer = new Vector3[Mathf.NextPowerOfTwo(found.Count)];

		// The lane drifts by up to 0.15 either way, slowly, on this walker's own noise seed.
		float lane = Mathf.Clamp01(_lane + (Mathf.PerlinNoise(_laneSeed, Time.time * 0.05f) - 0.5f) * 0.3f);

		Laned.Clear();
		Laned.Add(found[0]);
		for (int i = 1; i < found.Count; i++)
		{
			Vector2 start = found[i - 1];
			Vector2 end = found[i];
			float length = Vector2.Distance(start, end);

			// Only on the walkable world, and only stretches longer than 4.5 that lie along a
			// road.
			if (_floor == null && length > 4.5f && Environment.Road.Lane((start + end) * 0.5f, end - start, lane, out _))
			{
				// Split into pieces no longer than LaneStep: a length of 10 gives 4 pieces and 3
				// new corners.
				int steps = Mathf.CeilToInt(length / LaneStep);
				for (int step = 1; step < steps; step++)
					Laned.Add(Vector2.Lerp(start, end, (float) step / steps));
			}

			Laned.Add(end);
		}

		// Split stretches can outgrow a buffer sized for the found corners.
		if (_cornerBuffer.Length < Laned.Count) _cornerBuffer = new Vector3[Mathf.NextPowerOfTwo(Laned.Count)];

		for (int i = 0; i < Laned.Count; i++)
		{
			Vector2 corner = Laned[i];
			// The two ends stay put. An inner corner moves into the lane only where that point is
			// walkable.
			if (i > 0 && i < Laned.Count - 1)
			{
				Vector2 along = Laned[i + 1] - Laned[i - 1];
				if (_floor == null && Environment.Road.Lane(corner, along, lane, out Vector2 laned) && NavGrid.Walkable(laned))
					corner = laned;
			}
			_cornerBuffer[i] = corner;
		}

		// Takes the buffer by ref and returns the count kept, so both are read back from it.
		int count = Doorways.Straighten(ref _cornerBuffer, Laned.Count);

		_corners = _cornerBuffer;
		_cornerCount = count;
		HasRoute = true;
		// Corner 0 is the start itself, so walking begins at the next.
		_corner = 1;
	}

	/// <summary> The frame `_pathsThisFrame` counts for. </summary>
	private static int _budgetFrame = -1;

	/// <summary> The corner being walked for right now - the goal itself once there is none left. </summary>
	public Vector2 CurrentCorner => !HasRoute || _corner >= _cornerCount ? _goal : (Vector2)_corners[_corner];

	/// <summary>
	/// A copy of the current route's corners.
	/// </summary>
	public Vector3[] Corners
	{
		get
		{
			Vector3[] held = new Vector3[_cornerCount];
			// A copy, so callers cannot change the route in hand.
			System.Array.Copy(_corners, held, _cornerCount);
			return held;
		}
	}

	/// <summary> The current route as laid in the scene window: the part still ahead - or the lone
	///	straight line `Direction` falls back on.
	/// </summary>
	public void Draw(Vector2 from, Color route, Color fallback)
	{
		if (HasRoute)
		{
			// Drawn from the body straight to the current corner, then on along the rest.
			int start = Mathf.Clamp(_corner, 1, _cornerCount - 1); // the piece already past is not drawn

			Debug.DrawLine(from, _corners[start], route);
			for (int i = start + 1; i < _cornerCount; i++)
				Debug.DrawLine(_corners[i - 1], _corners[i], route);
		}
		else if (_hasGoal)
			Debug.DrawLine(from, _goal, fallback);
	}

	private Vector3[] _corners = NoCorners;

	/// <summary>
	/// The nearest walkable point within `radius` of `point`, if there is one.
	/// </summary>
	public static bool TryPlaceOnMesh(Vector2 point, out Vector2 onMesh, float radius = SampleRadius)
	{
		return NavGrid.Place(point, radius, out onMesh);
	}

	/// <summary>
	/// Whether a walk from `from` to `to` can be a single straight line - also taken as so where `from`
	/// cannot be placed on the map at all.
	/// </summary>
	public static bool IsClearLine(Vector2 from, Vector2 to)
	{
		// A start that cannot be placed is taken as clear, not blocked.
		return !TrySampleLineEnd(from, out Vector3 end) || IsClearLineFrom(end, to);
	}

	/// <summary>
	/// The nearest walkable point within `SampleRadius` of `point`, if there is one.
	/// </summary>
	public static bool TrySampleLineEnd(Vector2 point, out Vector3 onMesh)
	{
		bool found = NavGrid.Place(point, SampleRadius, out Vector2 placed);
		onMesh = placed;
		return found;
	}

	/// <summary>
	/// Whether no doorway stands between the two and the grid sees from one to the other.
	/// </summary>
	public static bool IsClearLineFrom(Vector3 start, Vector2 to)
	{
		return !Doorways.Blocks(start, to) && NavGrid.SightLine(start, to);
	}

	/// <summary>
	/// Whether the straight line between the two is walkable on the grid.
	/// </summary>
	public static bool IsWalkable(Vector2 from, Vector2 to)
	{
		return NavGrid.WalkLine(from, to);
	}
}
}
