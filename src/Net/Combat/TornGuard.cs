using Net.Wire;

namespace Net.Combat
{
	/// <summary>
	/// One run of a guard's stream broken — a blow the body took mid-guard — after which the
	/// raised-guard bits echoed back over the stream mean nothing.
	/// </summary>
	/// <remarks>
	/// Nothing is ever unwritten — a raised block only closes once the body stops carrying it.
	/// </remarks>
	public sealed class TornGuard
	{
		/// <summary>
		/// These are the bits Down clears; every other bit survives a tear.
		/// </summary>
		const GuardBits Up = GuardBits.Guarding | GuardBits.Parrying | GuardBits.FullBlock;

		/// <summary>When the break took hold — the deciding machine's tick —
		/// <see cref="double.NaN"/> while the stream still reads whole.</summary>
		public double At { get; private set; } = double.NaN;

		/// <summary>Whether the stream broke and has not mended.</summary>
		public bool Torn => !double.IsNaN(At);

		/// <summary>Read the guard solid from <paramref name="tick"/> on. Idempotent; only ever toward solid.</summary>
		public void Tear(double tick)
		{
			// Keeps the first tear's tick. A later tick or a NaN tick changes nothing.
			if (!Torn && !double.IsNaN(tick)) At = tick;
		}

		/// <summary>The body holds no raised block any longer: what reads here on is the stream recovered.</summary>
		public void Mend() => At = double.NaN;

		/// <summary>
		/// What a guard reads as at <paramref name="tick"/> with the machine's best picture
		/// <paramref name="s"/>: unchanged while the stream holds, <see cref="Down"/> once torn.
		/// Mends — and returns <paramref name="s"/> untouched — the moment the sample shows no guard raised.
		/// </summary>
		public GuardSample Take(double tick, in GuardSample s)
		{
			// A NaN tick also fails this test and passes through unchanged.
			if (!Torn || !(tick >= At)) return s;               // Evidence before the break reads as the stream's.
			var e = s;
			// A lowered guard in the sample ends the tear for every later call, not just this one.
			if (!e.Guarding) { Mend(); return s; }
			return Down(in s);
		}

		/// <summary>
		/// The sample with every raised-guard bit cleared. The other bits, direction and lane carry on.
		/// </summary>
		public static GuardSample Down(in GuardSample s) => new GuardSample
		{
			Bits = s.Bits & ~Up,
			Direction = s.Direction,
			Lane = s.Lane,
		};
	}
}
