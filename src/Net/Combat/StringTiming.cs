using System;

namespace Net.Combat
{
	/// <summary>
	/// Stringing — landing the next swing while the previous one still rings — judged from ticks, not
	/// seconds: every moment a chain reads off is a tick number, turned into seconds through the tick rate.
	/// </summary>
	public static class StringTiming
	{
		/// <summary>
		/// Is a press at <paramref name="pressTick"/> strung onto a chain ending at <paramref name="endTick"/>
		/// (NaN: none chained yet)? A press at or before the end counts when <paramref name="queued"/>.
		/// A later one counts while the hold (<paramref name="cooldownNow"/>, read back to the press) still
		/// ran and it came within <paramref name="grace"/> seconds of the end.
		/// </summary>
		public static bool Strung(double pressTick, double endTick, double nowTick, float tickHz,
			float cooldownNow, float grace, bool queued)
		{
			if (double.IsNaN(endTick) || double.IsNaN(pressTick) || double.IsNaN(nowTick) || !(tickHz > 0f)) return false;
			// A press at or before the end can only ride a queued swing.
			if (pressTick <= endTick) return queued;
			var lead = (pressTick - endTick) / tickHz;                 // Seconds the press came after the chain's end.
			// This is the hold left as of the press: the hold now plus the time since. For
			// example, at 60 Hz with end 100, press 106, now 112 and hold now -0.05, the lead is
			// 0.1 s and the hold 0.05 s, so it counts if grace exceeds 0.1.
			var holdBefore = cooldownNow + Math.Max(0.0, nowTick - pressTick) / tickHz;
			return holdBefore > 0f && lead < grace;
		}

		/// <summary>
		/// Seconds (float) the next cycle's first tick was stood in advance: from the queued press to
		/// whichever of the chain's end (NaN: none) and the current tick came last, capped.
		/// </summary>
		public static float ChainLead(double pressTick, double endTick, double nowTick, float tickHz, float cap)
		{
			if (double.IsNaN(pressTick) || double.IsNaN(nowTick) || !(tickHz > 0f)) return 0f;
			var from = double.IsNaN(endTick) ? pressTick : Math.Max(pressTick, endTick);
			// For example, press 95, end 100 and now 103 at 60 Hz give 0.05 s. A negative cap
			// reads as 0, and a now before the start gives 0.
			return (float)Math.Max(0.0, Math.Min(Math.Max(0f, cap), (nowTick - from) / tickHz));
		}

		/// <summary>
		/// Seconds of lead for a swing decided on the press-edge tick: the smaller of the press age and
		/// the time cooled for, never negative. A NaN input is read as none.
		/// </summary>
		public static float FreshLead(float pressAge, float cooledFor)
			=> Math.Max(0f, Math.Min(Single.IsNaN(pressAge) ? 0f : pressAge,
				Single.IsNaN(cooledFor) ? 0f : cooledFor));
	}
}
