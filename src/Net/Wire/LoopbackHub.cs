using System;
using System.Collections.Generic;

namespace Net.Wire
{
	/// <summary>
	/// The test double: <see cref="INetPipe"/> with no sockets, for driving the host and every client
	/// from one process.
	///
	/// <para>
	/// Inbound connects are answered synchronously: the approver runs when the server is pumped, decides
	/// from the join key, and the result is queued for the client's <c>Pump</c>. That keeps the hub
	/// single-threaded and the connect sequence deterministic.
	/// </para>
	///
	/// <para>
	/// Packets are neither lost, reordered nor delayed: what is sent arrives on the receiver's next
	/// <c>Drain</c>.
	/// </para>
	/// </summary>
	public sealed class LoopbackHub
	{
		public const string TimedOut = "Timed out";
		public const string LeftReason = "Left";

		/// <summary>
		/// How long <see cref="Forget"/> keeps a closed endpoint so its close can still be delivered. A
		/// closed client is forgotten once its events are drained, or this long after it closed either way.
		/// </summary>
		public const double ForgetClosedAfter = 10.0;

		readonly BytePool _pool = new BytePool();
		readonly List<Endpoint> _clients = new List<Endpoint>();
		readonly Dictionary<ulong, Endpoint> _byPeer = new Dictionary<ulong, Endpoint>();
		readonly List<Pending> _connects = new List<Pending>();
		readonly Endpoint _server;
		ulong _nextPeer = 1; // 0 is the server, on both sides
		/// <summary>
		/// This counts closed clients not yet forgotten, so Forget can skip its scan when there are
		/// none.
		/// </summary>
		int _closed;

		/// <summary>Transport time, the latest any pump was given.</summary>
		public double Now { get; private set; }

		/// <summary>Packets delivered.</summary>
		public long Packets { get; private set; }

		/// <summary>Payload bytes delivered.</summary>
		public long Bytes { get; private set; }

		/// <summary>Endpoints not yet forgotten.</summary>
		public int Endpoints => _clients.Count;

		public INetPipe Server => _server;

		public LoopbackHub() { _server = new Endpoint(this, 0, server: true); }

		/// <summary>A client joining. The payload is the join key; returns the client's endpoint.</summary>
		public INetPipe Connect(byte[] joinPayload) { return Connect(joinPayload, 0, joinPayload?.Length ?? 0); }
		public INetPipe Connect(byte[] joinPayload, int offset, int length)
		{
			// A zero length allows a null payload. Otherwise the range must lie inside the array.
			if (length < 0 || (length > 0 && (joinPayload == null || offset < 0 || length > joinPayload.Length - offset))) throw new ArgumentOutOfRangeException(nameof(length));
			var peer = new Endpoint(this, _nextPeer++, server: false);
			_clients.Add(peer);
			_byPeer.Add(peer.LocalPeer, peer);
			// The payload is copied into a pooled buffer, so the caller may reuse its array at
			// once. The connect waits for the next server pump.
			_connects.Add(new Pending { Client = peer, Payload = _pool.Copy(joinPayload ?? Array.Empty<byte>(), offset, length), Length = length });
			return peer;
		}

		/// <summary>
		/// One wave: the server pumped (forgetting closed clients and answering connects), every client
		/// pumped in id order, then closed clients forgotten again.
		/// </summary>
		public void Pump(double now)
		{
			// The server pumps first, so a connect answered in this wave is queued before the
			// clients pump, and the client hears its answer in the same wave.
			_server.Pump(now);
			for (int i = 0; i < _clients.Count; i++) _clients[i].Pump(now);
			// Running Forget again here lets a client whose close notice was just delivered go in
			// this wave rather than the next.
			Forget();
		}

		/// <summary>Kick a client from the server's side. Queued, delivered on its next pump paired with the kick's reason.</summary>
		public void Drop(ulong peer, string reason = TimedOut)
		{
			if (_byPeer.TryGetValue(peer, out var client)) Close(client, reason, tellClient: true);
		}

		void Advance(double now) { if (now > Now) Now = now; } // monotone across the fleet

		void Deliver(Endpoint from, ulong to, Channel ch, byte[] data, int offset, int length)
		{
			Endpoint target;
			if (from.IsServer)
			{
				if (!_byPeer.TryGetValue(to, out target) || target.State != LinkState.Open) return; // send to nobody, like the real thing
				// The receiver sees the sender's id: 0 when the sender is the server, the client's
				// own id when the server receives.
				to = 0;
			}
			else
			{
				// A client sends only while open, and only to the server.
				if (from.State != LinkState.Open || to != 0) return;
				target = _server;
				to = from.LocalPeer;
			}
			// The data is copied at send time, so the sender may reuse its buffer immediately. The
			// copy returns to the pool at the receiver's Drain after the one that hands it out.
			target.Arriving.Add(new Packet { From = to, Channel = ch, Data = _pool.Copy(data, offset, length), Offset = 0, Length = length });
			Packets++;
			Bytes += length;
		}

		void RunApprovals()
		{
			for (int i = 0; i < _connects.Count; i++)
			{
				var p = _connects[i];
				var client = p.Client;
				// A client that closed before the server pumped gets no answer, but its payload
				// buffer is still returned.
				if (client.State != LinkState.Connecting) { _pool.Return(p.Payload); continue; }
				AdmitResult r;
				// With no approver, everyone is admitted. An approver that throws refuses the
				// client, whose reason is then empty.
				try { r = _server.ApproverFn?.Invoke(client.LocalPeer, p.Payload, p.Length) ?? AdmitResult.Yes; }
				catch (Exception x) { UnityEngine.Debug.LogException(x); r = AdmitResult.No(null); }
				_pool.Return(p.Payload);
				if (client.State != LinkState.Connecting) continue; // the client hung up before the answer
				if (r.Ok)
				{
					client.State = LinkState.Open;
					_server.Events.Enqueue(new Event { Connected = true, Peer = client.LocalPeer });
					client.Events.Enqueue(new Event { Connected = true, Peer = 0 });
				}
				else
				{
					MarkClosed(client);
					client.Events.Enqueue(new Event { Connected = false, Peer = 0, Reason = r.Reason ?? string.Empty });
				}
			}
			_connects.Clear();
		}

		/// <summary>
		/// Tear a client down from either end. The server hears of it only if the link had been open;
		/// <c>tellClient</c> queues the notice for the client as well.
		/// </summary>
		void Close(Endpoint client, string reason, bool tellClient)
		{
			if (client.State == LinkState.Closed) return;
			bool wasOpen = client.State == LinkState.Open;
			MarkClosed(client);
			if (wasOpen) // the server never heard of a connect still in the air
				_server.Events.Enqueue(new Event { Connected = false, Peer = client.LocalPeer, Reason = reason ?? string.Empty });
			if (tellClient) client.Events.Enqueue(new Event { Connected = false, Peer = 0, Reason = reason ?? string.Empty });
		}

		void MarkClosed(Endpoint client)
		{
			client.State = LinkState.Closed;
			// This is the hub clock, which never goes back, so the grace period counts in pump
			// time.
			client.ClosedAt = Now;
			_closed++;
		}

		/// <summary>
		/// Remove closed clients whose close has been delivered, or that closed longer ago than
		/// <see cref="ForgetClosedAfter"/>.
		/// </summary>
		void Forget()
		{
			if (_closed == 0) return;
			int w = 0;
			for (int i = 0; i < _clients.Count; i++)
			{
				var c = _clients[i];
				// A still-queued close notice keeps the client for up to ForgetClosedAfter. For
				// example, a client closed at 5.0 and never pumped is dropped at the first Forget
				// after 15.0.
				if (c.State == LinkState.Closed && (c.Events.Count == 0 || Now - c.ClosedAt > ForgetClosedAfter))
				{
					_byPeer.Remove(c.LocalPeer);
					_closed--;
					continue;
				}
				// This compacts the list in place: w is the next kept slot, and the leftover tail
				// is cut below.
				_clients[w++] = c;
			}
			_clients.RemoveRange(w, _clients.Count - w);
		}

		/// <summary>Clients whose link is open.</summary>
		public int OpenLinks
		{
			get
			{
				int n = 0;
				foreach (var c in _clients) if (c.State == LinkState.Open) n++;
				return n;
			}
		}

		enum LinkState : byte { Connecting, Open, Closed }

		struct Pending { public Endpoint Client; public byte[] Payload; public int Length; }

		struct Event { public bool Connected; public ulong Peer; public string Reason; }

		sealed class Endpoint : INetPipe
		{
			readonly LoopbackHub _hub;
			public readonly Queue<Event> Events = new Queue<Event>();
			public LinkState State;
			public double ClosedAt;
			public Func<ulong, byte[], int, AdmitResult> ApproverFn;

			List<Packet> _drained = new List<Packet>(64);
			public List<Packet> Arriving = new List<Packet>(64);

			public Endpoint(LoopbackHub hub, ulong peer, bool server)
			{
				_hub = hub;
				LocalPeer = peer;
				IsServer = server;
				State = server ? LinkState.Open : LinkState.Connecting;
			}

			public bool IsServer { get; }
			public ulong LocalPeer { get; }
			public event Action<ulong> Connected;
			public event Action<ulong, string> Disconnected;
			public Func<ulong, byte[], int, AdmitResult> Approver { set => ApproverFn = value; }

			public void Send(ulong to, Channel ch, byte[] data, int offset, int length) { if (data == null || offset < 0 || length < 0 || length > data.Length - offset) throw new ArgumentOutOfRangeException(nameof(length)); _hub.Deliver(this, to, ch, data, offset, length); }

			public int Drain(List<Packet> into)
			{
				// The previous drain's buffers go back to the pool: a drained packet is valid until the next Drain.
				for (int i = 0; i < _drained.Count; i++) _hub._pool.Return(_drained[i].Data);
				_drained.Clear();
				// After the swap, what arrived becomes this batch, and the emptied list collects
				// new arrivals, including packets sent while the caller handles this batch.
				var swap = _drained; _drained = Arriving; Arriving = swap; // zero copy, reused lists both sides
				// This appends without clearing into, so the caller clears it.
				for (int i = 0; i < _drained.Count; i++) into.Add(_drained[i]);
				return _drained.Count;
			}

			public int RttMs(ulong peer) => 0;

			public void Kick(ulong peer, string reason)
			{
				// A server kick of an unknown or forgotten peer does nothing. A client leaving
				// gets its own notice too, with "Left" when no reason is given.
				if (IsServer) { if (_hub._byPeer.TryGetValue(peer, out var client)) _hub.Close(client, reason, tellClient: true); }
				else _hub.Close(this, string.IsNullOrEmpty(reason) ? LeftReason : reason, tellClient: true);
			}

			public void Pump(double nowSeconds)
			{
				_hub.Advance(nowSeconds);
				if (IsServer)
				{
					_hub.Forget();
					_hub.RunApprovals();
				}
				// Handlers run inside Pump, so an event they queue on this endpoint is delivered
				// in this same loop.
				while (Events.Count > 0)
				{
					var e = Events.Dequeue();
					if (e.Connected) Connected?.Invoke(e.Peer);
					else Disconnected?.Invoke(e.Peer, e.Reason);
				}
			}
		}
	}
}
