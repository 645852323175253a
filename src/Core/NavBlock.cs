using System.Collections.Generic;
using UnityEngine;

namespace Core
{
/// <summary>
/// <para>
/// Something standing in the way - a wall, a fence span, a shut gate - cut out of the navigation while it
/// is enabled. The box is `size` round `center` in its own space, turned so its length runs along local
/// X, its thickness along local Z and its height along world Z; what is laid is its footprint on the
/// ground.
/// </para>
/// <para>
/// Every enabled block is kept in one store, so a question about what stands between two points
/// (`Within`) asks the store rather than the scene.
/// </para>
/// </summary>
public class NavBlock : MonoBehaviour
{
	/// <summary> The shape of what is cut out. </summary>
	public enum Shape
	{
		Box,
	}

	/// <summary> One block's footprint as the store keeps it. </summary>
	public struct Box
	{
		public byte kind;
		public Rect bounds;
		public Vector2[] corners;
	}

	public Shape shape = Shape.Box;
	public Vector3 center;
	public Vector3 size = Vector3.one;

	/// <summary> Cut into the navigation, so routes go round it. </summary>
	public bool carving;

	/// <summary> Cut in only while it stands still. </summary>
	public bool carveOnlyStationary;

	/// <summary> Low enough to be seen over - a ledge: nobody walks it, but it hides nothing. </summary>
	public bool seeOver;

	static readonly List<NavBlock> All = new List<NavBlock>();

	Box _box;
	int _laid;
	bool _started;

	/// <summary> Every enabled block whose footprint overlaps the rectangle from `low` to `high`, into `found`. </summary>
	public static void Within(Vector2 low, Vector2 high, List<Box> found)
	{
		found.Clear();
		for (int i = 0; i < All.Count; i++)
		{
			NavBlock block = All[i];
			if (block == null || block._box.corners == null) continue;
			Rect r = block._box.bounds;
			if (high.x < r.xMin || low.x > r.xMax || high.y < r.yMin || low.y > r.yMax) continue;
			found.Add(block._box);
		}
	}

	void OnEnable()
	{
		if (!All.Contains(this)) All.Add(this);
		// Set up by whoever added it after AddComponent, so it is laid from Start on.
		if (_started) Lay();
	}

	void Start()
	{
		_started = true;
		Lay();
	}

	void OnDisable()
	{
		All.Remove(this);
		Unlay();
	}

	void Lay()
	{
		Unlay();

		Vector3 half = size * 0.5f;
		Vector2[] corners =
		{
			transform.TransformPoint(center + new Vector3(-half.x, 0f, -half.z)),
			transform.TransformPoint(center + new Vector3(half.x, 0f, -half.z)),
			transform.TransformPoint(center + new Vector3(half.x, 0f, half.z)),
			transform.TransformPoint(center + new Vector3(-half.x, 0f, half.z)),
		};

		Vector2 min = corners[0], max = corners[0];
		for (int i = 1; i < corners.Length; i++) { min = Vector2.Min(min, corners[i]); max = Vector2.Max(max, corners[i]); }

		// Deep is walked by nobody but seen across; Solid stops sight as well.
		byte kind = seeOver ? NavGrid.Deep : NavGrid.Solid;
		_box = new Box { kind = kind, bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y), corners = corners };
		if (carving) _laid = NavGrid.AddBox(corners, kind);
	}

	void Unlay()
	{
		if (_laid != 0) NavGrid.RemoveBox(_laid);
		_laid = 0;
	}
}
}
