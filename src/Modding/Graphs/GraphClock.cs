using UnityClock = UnityEngine.Time;

namespace Modding.Graphs;

/// <summary>
/// Drives the graph runner once a frame.
/// </summary>
public sealed class GraphClock : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// Same double-precision clock that GraphRunner.Now reads.
	/// </summary>
	private void Update() => GraphRunner.Tick(UnityClock.timeAsDouble);
}
