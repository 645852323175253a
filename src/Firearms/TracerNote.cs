using UnityEngine;

namespace Firearms
{
	/// <summary>
	/// Where a bullet stopped, what kind of thing it hit and the material it hit, so a later
	/// reported impact can be checked against it.
	/// </summary>
	public sealed class TracerNote
	{
		public bool Stopped;
		public ImpactKind Kind;
		public Core.Enums.HitMaterial Material;
		public Vector2 Point;

		/// <summary>
		/// Ground and walls share a group, so either matches the other; any other non-body kind
		/// falls in group 2.
		/// </summary>
		private static int Group(ImpactKind kind) => kind switch
		{
			ImpactKind.Ground or ImpactKind.Wall => 1,
			ImpactKind.Body => 0,
			_ => 2
		};

		public bool Same(in GunImpact hit)
		{
			// Body hits never match, and impacts must lie under 0.75 units apart, compared
			// squared.
			return Stopped
				&& Group(Kind) == Group(hit.Kind)
				&& Group(Kind) != 0
				&& Material == (Core.Enums.HitMaterial)hit.Material
				&& (Point - hit.Point).sqrMagnitude < 0.75f * 0.75f;
		}
	}
}
