using UnityEngine;

namespace Net.Wire
{
	/// <summary>
	/// Where the host allows a connection's avatar to be, in simulation time.
	/// </summary>
	public struct MoveLimits
	{
		public float MaxSpeed;
		/// <summary>Headroom carried up from earlier in this connection's window.</summary>
		public float BurstCap;
		/// <summary>Speed-equivalent of the cap draining as carried.</summary>
		public float BurstPerSecond;
		public bool HasBounds;
		public Rect Bounds;
		/// <summary>Held still, whatever the client claims.</summary>
		public bool Frozen;
		/// <summary>The standing body's radius.</summary>
		public float BodyRadius;
		/// <summary>Being carried or riding: moved by something else.</summary>
		public bool Carried;

		public static MoveLimits Walking(float maxSpeed)
		{
			// Fields not set here keep their defaults: no bounds, not frozen and not carried.
			return new MoveLimits { MaxSpeed = maxSpeed, BurstCap = 1.5f, BurstPerSecond = 0.75f, BodyRadius = 0.3f };
		}
	}

	/// <summary>What to do with one avatar report.</summary>
	public struct MoveVerdict
	{
		public MoveOutcome Outcome;
		public Vector2 Position;
		public CorrectionReason Reason;
		public ushort AfterOwnerSeq;
		/// <summary>Whether the caller should also report this one.</summary>
		public bool Report;

		public bool NeedsCorrection => Outcome == MoveOutcome.Corrected || Outcome == MoveOutcome.Clamped;
	}
}
