using System.Collections.Generic;
using Net.Wire;

namespace Net.Session
{
	/// <summary>
	/// The link's own bookkeeping, separated from the transport object so the rules about who is
	/// currently connected, when a kick may be sent, and which of Netcode's ways of saying
	/// "disconnected" means what can be tested without standing up a process, UDP socket
	/// or a service.
	///
	/// It holds no references to Netcode or to Unity: everything comes in and goes out as a plain value,
	/// and <see cref="NgoPipe"/> does the translating.
	/// </summary>
	public sealed class NgoLink
	{
		public NgoLink(bool server)
		{
			IsServer = server;
		}

		public bool IsServer { get; }

		// Connected transport clients, server side. Keyed by clientId; the server peer occupies
		// id 0 and is never in this set.
		private readonly HashSet<ulong> _open = new HashSet<ulong>();

		// Kicks wait in here until they are due or their client has gone. Kept as a list, not a
		// queue, because they are not necessarily due in the order they were added.
		private readonly List<Deferred> _deferred = new List<Deferred>();

		// Clients whose connection request was approved but which have not connected yet.
		private readonly HashSet<ulong> _approved = new HashSet<ulong>();

		// A client that was cancelled; the answer that cancelled it, until its own Connected
		// event arrives to clear it.
		private readonly Dictionary<ulong, string> _cancelled = new Dictionary<ulong, string>();

		// Disconnect reasons decided by a kick, reported when that client disconnects.
		private readonly Dictionary<ulong, string> _kicked = new Dictionary<ulong, string>();

		// How many transport clients are connected right now, server side.
		public int OpenPeers => _open.Count;

		// How many cancelled clients are still waiting to be cleared.
		public int Cancelled => _cancelled.Count;

		/// <summary>
		/// A connection request was answered. An approved one is remembered until the client
		/// connects or goes, so a disconnect before it connected can be finished as a cancel.
		/// </summary>
		public AdmitResult Approved(ulong id, AdmitResult answer)
		{
			// Only approved answers are remembered, and never for the server's own id.
			if (answer.Ok && id != ServerId) _approved.Add(id);
			return answer;
		}

		/// <summary>
		/// A client's transport connection came up. Returns true if it is admitted: if it was
		/// cancelled in the meantime, this says no and names what to close it with instead.
		/// </summary>
		public bool Connected(ulong id, out string closeWith)
		{
			closeWith = null;
			if (id == ServerId) return false;

			_approved.Remove(id);
			// A cancel that came before the connection was up closes it with the cancel's reason.
			if (_cancelled.TryGetValue(id, out closeWith))
			{
				_cancelled.Remove(id);
				return false;
			}

			// False for a duplicate Connected on an id that is already open.
			return _open.Add(id);
		}

		/// <summary>
		/// A client's transport connection went down. Says whether to act on it, and with what reason.
		/// </summary>
		public bool Disconnected(ulong id, LinkEnd end, out string reason)
		{
			reason = null;
			if (id == ServerId) return false;

			_open.Remove(id);
			// A kick's reason comes first, then a cancel's, then the reason derived from how the
			// link ended.
			if (_kicked.TryGetValue(id, out reason))
			{
				_kicked.Remove(id);
				return true;
			}
			// A cancelled entry stays until that client's Connected clears it.
			if (_cancelled.TryGetValue(id, out reason)) return true;

			reason = PeerReason(end);
			// A client that was approved but never connected is remembered as cancelled.
			if (_approved.Remove(id)) _cancelled[id] = reason;
			return true;
		}

		/// <summary>
		/// A kick. Says how the server may tell the client why: right away if it has not connected
		/// yet, or later if it is connected.
		/// <paramref name="rttMs"/> is the best known round trip to it, used to scale that wait.
		/// </summary>
		public KickWhen Kick(ulong id, string reason, double now, int rttMs, out string send)
		{
			send = string.IsNullOrEmpty(reason) ? "Kicked" : reason;
			if (id == ServerId) return KickWhen.Never;

			if (_open.Contains(id))
			{
				if (_kicked.ContainsKey(id)) return KickWhen.Never; // one reason is enough
				_kicked[id] = send;
				// With an RTT of 400 ms the kick is due 0.8 s from now.
				_deferred.Add(new Deferred { Id = id, Reason = send, Due = now + KickLinger(rttMs) });
				return KickWhen.Later;
			}

			// Not open: an approved client is cancelled with this reason. Anything else is
			// already gone, and there is nothing to say.
			if (_approved.Remove(id))
			{
				_cancelled[id] = send;
				return KickWhen.Now;
			}
			return KickWhen.Never;
		}

		/// <summary>
		/// Twice the round trip, never shorter than <see cref="KickLingerSeconds"/> and never
		/// longer than <see cref="KickLingerMostSeconds"/>.
		/// </summary>
		public static double KickLinger(int rttMs)
		{
			// An RTT of 100 ms gives 0.2 s, raised to 0.5. 400 ms gives 0.8. 2000 ms gives 4.0,
			// capped at 3.0. A negative RTT counts as 0 and gives 0.5.
			return System.Math.Min(KickLingerMostSeconds, System.Math.Max(KickLingerSeconds,
				2.0 * System.Math.Max(0, rttMs) / 1000.0));
		}

		/// <summary>Removes and returns one deferred kick that is due; drops those whose client has gone.</summary>
		public bool NextDueKick(double now, out ulong id, out string reason)
		{
			for (int i = 0; i < _deferred.Count; i++)
			{
				var due = _deferred[i];
				if (!Waiting(due.Id))
				{
					// Steps the index back so the entry that slid into this place is not skipped.
					_deferred.RemoveAt(i--);
					continue;
				}
				// Not due yet. Later entries may fall due sooner, so the scan goes on.
				if (due.Due > now) continue;

				_deferred.RemoveAt(i);
				id = due.Id;
				reason = due.Reason;
				return true;
			}
			id = 0;
			reason = null;
			return false;
		}

		public int DeferredKicks => _deferred.Count;

		/// <summary>How much longer the latest live deferred kick waits, or 0 if there is none.</summary>
		public double Linger(double now)
		{
			double left = 0;
			for (int i = 0; i < _deferred.Count; i++)
				if (Waiting(_deferred[i].Id)) left = System.Math.Max(left, _deferred[i].Due - now);
			return left;
		}

		private bool Waiting(ulong id)
		{
			// A kicked client that has already disconnected is no longer waiting, so its deferred
			// kick is dropped.
			return _open.Contains(id) && _kicked.ContainsKey(id);
		}

		/// <summary>
		/// Whether anything may be sent to this client: only to clients whose connection is open.
		/// </summary>
		public bool CanSend(ulong id)
		{
			return _open.Contains(id);
		}

		/// <summary>
		/// Which of the two channels a message uses.
		/// </summary>
		public static Channel ChannelOf(byte msg)
		{
			// Snapshot, OwnerState, Ping and Voice go unreliable; every other message goes reliable.
			return msg == Msg.Snapshot
				|| msg == Msg.OwnerState
				|| msg == Msg.Ping
				|| msg == Msg.Voice
				? Channel.Unreliable : Channel.Reliable;
		}

		/// <summary>The reason for a client gone without asking.</summary>
		public static string PeerReason(LinkEnd end)
		{
			return end == LinkEnd.TimedOut ? PeerTimedOut : PeerLeft;
		}

		private bool _clientApproved;
		private bool _clientEnded;
		private string _leaving;

		/// <summary>Whether this client's connection has completed.</summary>
		public bool ClientApproved => _clientApproved;

		/// <summary>
		/// The client's transport connection completed. Returns false if it already had or once the
		/// link has ended.
		/// </summary>
		public bool ClientConnected()
		{
			// Once the link has ended, a late connect is ignored.
			if (_clientApproved || _clientEnded) return false;
			_clientApproved = true;
			return true;
		}

		/// <summary>Remembers why the session is ending, if it has been given a reason before the connection closes.</summary>
		public void Leaving(string reason)
		{
			// The first reason is kept; later calls do not replace it.
			if (_leaving == null) _leaving = string.IsNullOrEmpty(reason) ? PeerLeft : reason;
		}

		/// <summary>Ends the client's transport. Says whether there was one to end, plus the message to show.</summary>
		public bool ClientEnded(string ngoReason, LinkEnd end, out string reason)
		{
			reason = null;
			if (_clientEnded) return false;

			_clientEnded = true;
			// A leave the game asked for says why itself, and that is what should be said.
			reason = _leaving ?? ClientReason(ngoReason, _clientApproved, end);
			return true;
		}

		/// <summary>
		/// Ends the client's transport without a disconnect reason from Netcode.
		/// </summary>
		public bool ClientStopped(out string reason)
		{
			reason = null;
			if (_clientEnded) return false;

			_clientEnded = true;
			// With no reason from Netcode, an approved connection was lost, while one never
			// approved got no answer.
			reason = _leaving ?? (_clientApproved ? "Connection lost" : NoAnswer);
			return true;
		}

		/// <summary>Ends the client's transport because the connection failed.</summary>
		public bool ClientFailed(out string reason)
		{
			reason = null;
			if (_clientEnded) return false;

			_clientEnded = true;
			reason = _leaving ?? Failed;
			return true;
		}

		/// <summary>
		/// The reason the session gets: the server's word when it gave one, otherwise what the connection was
		/// doing when it went.
		/// </summary>
		public static string ClientReason(string ngoReason, bool approved, LinkEnd end)
		{
			// A reason that is not NGO's own banner is the server's word, whichever way it came.
			if (!string.IsNullOrEmpty(ngoReason) && !ngoReason.StartsWith(NgoTextPrefix, System.StringComparison.Ordinal))
			{
				if (IsNgoKick(ngoReason))
					// NGO's own kick text is shown like any ordinary connection loss.
					return approved ? "Connection lost" : string.Empty;
				// The host and server shutdown banners both mean the same thing to the player.
				if (ngoReason == NgoHostDown || ngoReason == NgoServerDown)
					return ServerShutDown;
				return ngoReason;
			}

			// Reached only with no reason at all, or with NGO's own [Disconnect Event] text.
			switch (end)
			{
				case LinkEnd.Shutdown:
					return PeerLeft;
				case LinkEnd.Unreachable:
					return approved ? "Connection lost" : Unreachable;
				case LinkEnd.TimedOut:
					return approved ? "Connection lost" : Unreachable; // an admitted client timing out is a loss, not "unreachable"
				case LinkEnd.AuthFailed:
					return Refused;
				case LinkEnd.Error:
					return Failed;
				case LinkEnd.ClosedByUs:
					return approved ? PeerLeft : string.Empty;
				default:
					return approved ? ServerClosed : string.Empty;
			}
		}

		// Messages shown for a connection that ended.
		public const string Unreachable = "Could not reach the server.";
		public const string NoAnswer = "The server did not answer.";
		public const string ServerClosed = "The server closed the connection.";
		public const string ServerShutDown = "The server shut down.";
		public const string Failed = "The connection failed.";
		public const string Refused = "The connection was refused.";
		public const string PeerTimedOut = "Timed out";
		public const string PeerLeft = "Left";

		// NGO's own text on a disconnect, so it can be recognised.
		public const string NgoTextPrefix = "[Disconnect Event]";
		private const string NgoKickHead = "Client-";
		private const string NgoKickTail = " disconnected by server.";

		/// <summary>The transport's own banner for a server-initiated kick of a client.</summary>
		private static bool IsNgoKick(string text)
		{
			if (!text.StartsWith(NgoKickHead, System.StringComparison.Ordinal) ||
			    !text.EndsWith(NgoKickTail, System.StringComparison.Ordinal))
				return false;

			int head = NgoKickHead.Length;
			int tail = text.Length - NgoKickTail.Length;
			// At least one digit is needed, so "Client- disconnected by server." is not treated as
			// a kick banner.
			if (tail <= head) return false;
			for (int i = head; i < tail; i++)
				if (text[i] < '0' || text[i] > '9') return false;
			return true;
		}

		private const string NgoHostDown = "Disconnected due to host shutting down.";
		private const string NgoServerDown = "Disconnected due to server shutting down.";

		/// <summary>The server's own id; it is never one of the clients tracked here.</summary>
		public const ulong ServerId = 0;

		/// <summary>The shortest wait before a deferred kick is sent.</summary>
		public const double KickLingerSeconds = 0.5;

		/// <summary>Never longer than this, whatever the round trip.</summary>
		public const double KickLingerMostSeconds = 3.0;

		private struct Deferred
		{
			public ulong Id;
			public string Reason;
			public double Due;
		}
	}
}
