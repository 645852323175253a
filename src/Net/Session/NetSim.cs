using Modes;
using Net.Wire;
using UnityEngine;

namespace Net.Session
{
	/// <summary>
	/// Reads <c>-utpsim</c> and transport-neutral network conditions, and keeps the
	/// live conditioned pipe findable so its conditions can be changed in play (the
	/// <c>netsim</c> console command). Separated out so the arithmetic is checkable without
	/// a transport.
	/// </summary>
	public static class NetSim
	{
		public const string UtpFlag = "utpsim";

		public static ConditionedPipe Live { get; private set; }

		public static NetConditions Current => Live != null ? Live.Conditions : default;

		/// <summary>
		/// Conditions a transport applies itself. <c>-utpsim delay:jitter:loss[:dup]</c>: delay is
		/// half the round trip, jitter in ms, loss and doubling as percentages 0..100.
		/// </summary>
		public static void UtpSendSide(NetConditions c, out uint delayMs, out uint jitterMs,
		                               out float lossPct, out float dupPct)
		{
			// An RTT of 200 gives a 100 ms send delay. Negative values clamp to 0, and the
			// percentages clamp to 0..100.
			delayMs = (uint)System.Math.Max(0, c.RttMs / 2);
			jitterMs = (uint)System.Math.Max(0, c.JitterMs);
			lossPct = (float)System.Math.Max(0.0, System.Math.Min(100.0, c.LossPct));
			dupPct = (float)System.Math.Max(0.0, System.Math.Min(100.0, c.DupPct));
		}

		/// <summary>
		/// Wrap for a session, or hand the pipe back untouched.
		///
		/// <paramref name="always"/> wraps even when no conditions are active, so a later command
		/// can still change them.
		/// </summary>
		public static INetPipe Wrap(INetPipe inner, NetConditions conditions, bool always,
		                            System.Func<double> clock, int seed)
		{
			if (inner == null) throw new System.ArgumentNullException(nameof(inner));
			if (!conditions.Active && !always)
			{
				// Clearing Live means a netsim command finds no pipe, rather than an old session's
				// wrapper.
				Live = null;
				return inner;
			}

			var live = new ConditionedPipe(inner, conditions, seed) { Clock = clock };
			Live = live;

			if (conditions.Active)
				Debug.Log($"[net] -netsim {conditions}: rtt {conditions.RttMs} ms, jitter {conditions.JitterMs} ms, "
				          + $"loss {conditions.LossPct} %, doubled {conditions.DupPct} %");
			return live;
		}

		/// <summary>Change the current session's conditions while it runs.</summary>
		public static bool Set(NetConditions conditions)
		{
			if (Live == null) return false;
			Live.Conditions = conditions;
			Debug.Log($"[net] netsim now {conditions}");
			return true;
		}

		/// <summary>The wrapper does not outlive the session it was made for.</summary>
		public static void Forget(INetPipe pipe)
		{
			// Clears Live only if it is still this pipe, so forgetting an old session never drops
			// a newer one's wrapper.
			if (Live != null && ReferenceEquals(Live, pipe)) Live = null;
		}

		/// <summary>
		/// Reads <c>-utpsim</c> if it was given and is well-formed.
		/// </summary>
		public static bool TryUtp(ModeArgs args, out NetConditions conditions, out string error)
		{
			conditions = default;
			error = null;

			string raw = args?.ExtraValue(UtpFlag);
			if (raw == null) return false;
			if (!NetConditions.TryParse(raw, out conditions))
			{
				error = "-" + UtpFlag + ": \"" + raw + "\" - write rtt:jitter:loss[:dup], e.g. 200:30:3";
				return false;
			}
			// Well-formed but inactive conditions return false with no error, so nothing is
			// applied and nothing is warned.
			return conditions.Active;
		}

		internal static void Reset() => Live = null;
	}
}
