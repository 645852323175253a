using UnityEngine;

namespace Core
{
    using Camera = UnityEngine.Camera;
/// <summary>
/// Whether a point is within the main camera's view, widened by a margin - for anything whose only
/// use is being seen or heard by a player looking at it. The view rectangle is worked out once a frame;
/// with no orthographic main camera nothing is near.
/// </summary>
public static class OnScreen
{
	private static int _frame = -1;
	private static Rect _view;
	private static bool _any;

	public static bool Near(Vector2 at, float margin)
	{
		// Worked out once a frame, on the first call.
		if (_frame != Time.frameCount)
		{
			_frame = Time.frameCount;

			Camera camera = Camera.main;
			_any = camera != null && camera.orthographic;
			if (_any)
			{
				float half = camera.orthographicSize;
				// Half-height times aspect gives the half-width: size 5 at 16:9 views about 17.8
				// by 10 units.
				Vector2 reach = new Vector2(half * camera.aspect, half);
				_view = new Rect((Vector2)camera.transform.position - reach, reach * 2f);
			}
		}
		if (!_any) return false;

		return at.x >= _view.xMin - margin && at.x <= _view.xMax + margin
			&& at.y >= _view.yMin - margin && at.y <= _view.yMax + margin;
	}
}
}
