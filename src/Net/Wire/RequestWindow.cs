namespace Net.Wire
{
	/// <summary>
	/// Which request seqs have been applied, as a bitmask over the last 64 seen.
	///
	/// <para>
	/// A seq is only a key, it names nothing, so a window is kept per connection. <see cref="Reset"/>
	/// starts a fresh match with no history.
	/// </para>
	/// </summary>
	public sealed class RequestWindow
	{
		ushort _newest;
		ulong _seen;
		bool _any;

		/// <summary>
		/// True exactly once per seq: the first time it arrives, <i>if</i> it is not so old it has left the
		/// window. Repeats and seqs 64 or more behind the newest are refused.
		/// </summary>
		public bool Accept(ushort seq)
		{
			// The first seq ever seen is taken as the newest, whatever its value.
			if (!_any) { _any = true; _newest = seq; _seen = 1; return true; }
			int d = Seq.Diff(seq, _newest);
			if (d > 0)
			{
				// Bit k marks newest − k. C# masks a ulong shift to six bits, so a shift by 64
				// would leave the mask unchanged. For example, with newest 10, seq 13 shifts by 3,
				// and then bit 0 is 13 and bit 3 is 10.
				_seen = d >= 64 ? 0 : _seen << d;
				_seen |= 1;
				_newest = seq;
				return true;
			}
			// d <= 0. d == 0 is the newest one again. 64 or more behind is outside the window.
			int behind = -d;
			if (behind >= 64) return false;
			ulong bit = 1UL << behind;
			if ((_seen & bit) != 0) return false;
			_seen |= bit;
			return true;
		}

		/// <summary>A fresh match has no history - the previous one's ids must not count against this one's.</summary>
		public void Reset() { _any = false; _seen = 0; _newest = 0; }
	}
}
