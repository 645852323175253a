using System.Collections.Generic;

namespace Net.Npcs
{
	/// <summary>
	/// Per-peer memory of the last alert sent, so a tell goes out only when the level or the
	/// noticed amount has moved enough, and not faster than the minimum interval.
	/// </summary>
	public sealed class AlertTrack
	{
		public const double MinInterval = 0.2;
		public const float NoticedStep = 0.08f;

		public bool Due( ulong peer, byte level, float noticed, double now )
		{
			if ( !_sent.TryGetValue( peer, out Sent last ) )
			{
				// A first alert at level 0 is neither sent nor remembered, so the first nonzero
				// level is what opens the record.
				if ( level == 0 ) return false;
				_sent[ peer ] = new Sent { Level = level, Noticed = noticed, At = now };
				return true;
			}

			bool changed = level != last.Level
				|| System.Math.Abs( noticed - last.Noticed ) >= NoticedStep
				|| ( noticed == 0f && last.Noticed != 0f );
			if ( !changed ) return false;

			// The interval only holds back repeats at the same level, and a level change goes out
			// at once.
			if ( level == last.Level && now - last.At < MinInterval ) return false;

			_sent[ peer ] = new Sent { Level = level, Noticed = noticed, At = now };
			return true;
		}

		public void Forget( ulong peer ) => _sent.Remove( peer );

		public void Clear() => _sent.Clear();

		readonly Dictionary<ulong, Sent> _sent = new Dictionary<ulong, Sent>();

		struct Sent
		{
			public byte Level;
			public float Noticed;
			public double At;
		}
	}
}
