using System.Collections.Generic;
using UnityEngine;

namespace Modding.Bench.Flow
{
public sealed class StepPath
{
	/// A hidden step's route and its place: Points is the route, Pieces the parts of it that
	/// are drawn, and Label where its label sits.

	public readonly List<Vector2> Points = new List<Vector2>(8);
	public readonly List<Piece> Pieces = new List<Piece>(12);
	public Vector2 Label;

	public void Clear()
	{
		// Clearing keeps both lists' storage, so a path that is reused refills without
		// reallocating.
		Points.Clear();
		Pieces.Clear();
		Label = default;
	}
}
}
