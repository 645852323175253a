using RP.Items;

namespace RP.Build
{
	// What can be put up. Given as a prototype so a whole family of things is one
	// `new BuildSpec { Kind = .., .. }`.
	public sealed class BuildSpec
	{
		public BuildKind Kind;
		public string Name;
		public float Width;
		public float Depth;
		public float Work;
		public bool Blocks;
		public bool Shelter;
		public bool Rest;
		public int Store;
		// The cooking station it serves as, if any.
		public string Station;
		// Something can be hung on it to dry (a drying rack) or to take smoke (a smoker).
		public bool Dries;
		public bool Smokes;
		// It reeks, and may not be put up in the village.
		public bool Smells;

		// Materials it must be brought, by item, before it can be worked.
		public System.ValueTuple<string, int>[] Cost = System.Array.Empty<System.ValueTuple<string, int>>();
		public float Health;

		// Groups of tools needed in the bag to work it; any one tool of each group will do.
		public string[][] Tools = System.Array.Empty<string[]>();
		public float Refund = 0.5f;
		/// <summary>
		/// Small things are counted against the separate, larger small-thing limits in BuildBook.
		/// </summary>
		public bool Small;
		// Days its owner may stay away before it is ruined; half again as long and it rots away.
		public float DecayDays = 14f;
		// It may be put right up against another that joins, with no gap between them.
		public bool Joins;
		/// <summary>
		/// Taken uses a slight overlap instead when both sides join.
		/// </summary>
		public float Gap => Joins ? 0f : 0.2f;
	}
}
