using System.Collections.Generic;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;
using World;

namespace Net.Npcs {
	/// <summary>
	/// Tanks across the wire. Positions, turret angles and gun state cross through replication. This carries what doesn't fit there: who is actually sitting in which
	/// seat, the occasional shot so every client plays it, crew asking to board and the driver's own controls.
	/// </summary>
	public static class TankNet {
		/// <summary>
		/// TankAdapter.Spawn checks for this index to tell a built tank from a scene one.
		/// </summary>
		public const ushort MadeIndex  = 0xFFFE;  // the body mark for a tank built at run time
		const float          LookEvery = 0.5f;    // server: pick up new tanks — scene ones come and go with the streamer
		const float          SendEvery = 1f / 15f;
		const float          Heartbeat = 0.5f;

		static readonly Dictionary<Tank, NetId>                                      Ids     = new Dictionary<Tank, NetId>();
		static readonly Dictionary<uint, Tank>                                       ById    = new Dictionary<uint, Tank>();
		/// <summary>
		/// An entry stays until every nonzero rider id resolves to a body.
		/// </summary>
		static readonly Dictionary<Tank, uint[]>                                     Pending = new Dictionary<Tank, uint[]>(); // a copy still missing a rider

		/// Per seat: what went out last and when, for the send-when-changed check.
		static readonly Dictionary<Tank.Seat, (Vector2 keys, float aim, bool held, byte presses, byte reloads, byte swaps, float at)> Sent = new Dictionary<Tank.Seat, (Vector2, float, bool,
		                                                                                                                                   byte, byte, byte, float)>();

		static readonly BitWriter Args = new BitWriter(32);
		static float              _nextLook;

		/// <summary>
		/// Statics can outlive a play session, so they are emptied before each one.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics() => Clear();

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Boot() {
			NetEntities.RegisterAdapter(TankAdapter.Instance);
			SceneEntities.AlsoHold(typeof(Tank));
			Requests.Handle((byte) CoreRequest.TankBoard, OnBoard);
			Requests.Handle((byte) CoreRequest.TankLeave, OnLeave);
			Requests.Handle((byte) CoreRequest.TankSeat,  OnSeat);
			Requests.Handle((byte) CoreRequest.TankInput, OnInput);
			NetEvents.On((byte) CoreEvent.TankSeats,  OnSeats,  atRenderTime: true);
			NetEvents.On((byte) CoreEvent.TankShot,   OnShot,   atRenderTime: true);
			NetEvents.On((byte) CoreEvent.TankBurst,  OnBurst,  atRenderTime: true);
			NetEvents.On((byte) CoreEvent.TankWorked, OnWorked, atRenderTime: true);
			// Remove, then add, so booting twice still leaves one subscription.
			ReplicationRuntime.Stopped -= OnStopped;
			ReplicationRuntime.Stopped += OnStopped;
		}

		static void Clear() {
			Ids.Clear();
			ById.Clear();
			Pending.Clear();
			Sent.Clear();
			_nextLook = 0;
		}

		/// End of a session: hand back the tanks we drove, then forget.
		static void OnStopped() {
			// Keys may hold destroyed tanks; Unity's null check skips them.
			foreach (Tank tank in Ids.Keys) if (tank != null) tank.NetDrive(false);
			Clear();
		}

		static NetId IdOf(Tank tank) => tank != null && Ids.TryGetValue(tank, out NetId id) ? id : NetId.None;
		static Tank TankOf(uint id) => ById.TryGetValue(id, out Tank tank) && tank != null ? tank : null;
		static uint BodyId(Character who) => who != null ? NetEntities.IdOf(who.gameObject).Value : 0;
		static Character BodyOf(uint id) {
			GameObject go = id != 0 ? NetEntities.Find(new NetId(id)) : null;
			return go != null ? go.GetComponent<Character>() : null;
		}


		// server

		/// <summary>Per frame on the server: tanks that appeared since last look get an id. Scene tanks only turn up when
		/// the streamer spawns them, built ones right away — which is also how late joiners meet the ones already made.</summary>
		internal static void ServerFrame(float now) {
			// Looks at most once every LookEvery seconds, not every frame.
			if (now < _nextLook) return;
			_nextLook = now + LookEvery;
			foreach (Tank tank in Tank.All) {
				if (tank == null || !tank.isActiveAndEnabled || Ids.ContainsKey(tank)) continue;
				WorldKey key = tank.Made ? WorldKey.None : SceneEntities.KeyOf(tank.gameObject);
				// A scene tank without a key yet is skipped and tried again at the next look.
				if (key.IsNone && !tank.Made) continue;
				NetId id = NetEntities.Add(tank.gameObject, EntityKind.Tank, tank.Made ? Binding.Body(MadeIndex, 0u) : Binding.Scene(key));
				if (id.IsNone) continue; // no room — tried again at the next look
				Ids[tank] = id;
				ById[id.Value] = tank;
			}
		}

		/// <summary>count, then the body id of each seat's rider (0 for a free one) — a built tank's riders ride along with its spawn.</summary>
		internal static void WriteSeats(Tank tank, BitWriter w) {
			int n = tank != null ? tank.Seats.Count : 0;
			// The count is one byte, so a tank with more than 255 seats would not read back right.
			w.U8((byte) n);
			for (int i = 0; i < n; i++) w.VarU(BodyId(tank.Seats[i].who));
		}

		internal static uint[] ReadSeats(ref BitReader r) {
			// A blob with no seat data gives null, and Copied then leaves the pending set alone.
			if (r.BitsLeft < 8) return null;
			int n = r.U8();
			var ids = new uint[n];
			for (int i = 0; i < n; i++) ids[i] = r.VarU();
			return ids;
		}

		/// <summary>Server: who holds which seat changed — board, step out, let go. Everyone gets the set, and their drives follow it.</summary>
		public static void SeatsChanged(Tank tank) {
			NetId id = IdOf(tank);
			if (!Authority.Online || !Authority.Decides || id.IsNone) return;
			var w = new BitWriter(64);
			w.VarU(id.Value);
			WriteSeats(tank, w);
			NetEvents.ToInterest(id, (byte) CoreEvent.TankSeats, w);
		}

		/// <summary>Server: someone pulled the trigger — mirrored to everyone watching so it plays there too.
		/// The seed rides along so the spread matches what the shooter saw.</summary>
		public static void Shot(Tank tank, int gun, TankGun.Round round, float bearing, int seed) {
			NetId id = IdOf(tank);
			if (!Authority.Online || !Authority.Decides || id.IsNone) return;
			var w = new BitWriter(16);
			w.VarU(id.Value);
			w.U8((byte) gun);
			w.U8((byte) round);
			// Bearing crosses in tenths of a degree, e.g. 12.34 is sent as 123 and arrives as
			// 12.3.
			w.VarS(Mathf.RoundToInt(bearing * 10));
			// Only the low 16 bits cross, e.g. a seed of 70000 arrives as 4464.
			w.U16((ushort) seed);
			NetEvents.ToInterest(id, (byte) CoreEvent.TankShot, w);
		}

		/// <summary>Server: a shell landed — everyone near enough plays the burst there.</summary>
		public static void Burst(Vector2 at) {
			if (!Authority.Online || !Authority.Decides) return;
			var w = new BitWriter(16);
			w.F32(at.x);
			w.F32(at.y);
			// Sent by distance rather than by interest in the tank, so players near the impact see
			// it even when the tank is far away.
			NetEvents.ToRadius(at, 120f, (byte) CoreEvent.TankBurst, w);
		}

		/// <summary>Server: a gun was worked on, so everyone watching that tank sees it too.</summary>
		public static void Worked(Tank tank, int gun) {
			NetId id = IdOf(tank);
			if (!Authority.Online || !Authority.Decides || id.IsNone) return;
			var w = new BitWriter(8);
			w.VarU(id.Value);
			w.U8((byte) gun);
			NetEvents.ToInterest(id, (byte) CoreEvent.TankWorked, w);
		}


		// requests (server)

		static Deny OnBoard(PlayerSlot who, ref BitReader args, BitWriter reply) {
			Tank tank = TankOf(args.VarU());
			int seat = args.U8();
			PlayerMovement body = who != null ? who.Body : null;
			if (tank == null || body == null) return Deny.Gone;
			// Reach grows with the hull, e.g. a HalfLength of 4.35 allows 4.35 / 1.45 + 3 = 6
			// units.
			if (Vector2.Distance(body.transform.position, tank.transform.position) > tank.HalfLength / 1.45f + 3f) return Deny.TooFar;
			int free = tank.FreeSeat(seat);
			// The seat returned by FreeSeat is the one boarded, which may differ from the one
			// asked for. A negative result means no seat is free.
			return free >= 0 && tank.Board(body, free) ? Deny.None : Deny.Busy;
		}

		static Deny OnLeave(PlayerSlot who, ref BitReader args, BitWriter reply) {
			Tank tank = TankOf(args.VarU());
			if (tank != null && who?.Body != null) tank.Leave(who.Body);
			return Deny.None;
		}

		static Deny OnSeat(PlayerSlot who, ref BitReader args, BitWriter reply) {
			Tank tank = TankOf(args.VarU());
			int seat  = args.U8();
			// Changing seats is only for someone already aboard; everyone else must board.
			if (tank == null || who?.Body == null || tank.SeatOf(who.Body) == null) return Deny.Gone;
			return tank.Board(who.Body, seat) ? Deny.None : Deny.Busy;
		}

		static Deny OnInput(PlayerSlot who, ref BitReader args, BitWriter reply) {
			Tank tank = TankOf(args.VarU());
			int seat = args.U8();
			Vector2 keys = Quant.Move(args.U8());
			float aim = args.VarS() / 10f;
			bool held = args.Bool();
			byte presses = args.U8();
			byte reloads = args.U8();
			byte swaps   = args.U8();
			// All arguments are read before this check. The rider must hold the seat named, and
			// the U8 read keeps the index from being negative.
			if (tank == null || who?.Body == null || seat >= tank.Seats.Count || tank.Seats[seat].who != who.Body) return Deny.NotYours;
			tank.Told(seat, keys, aim, held, presses, reloads, swaps);
			return Deny.None;
		}


		// client

		/// <summary>Client: a copy of a tank arrived — its riders are filled in once their bodies are known.</summary>
		internal static void Copied(Tank tank, uint[] seats) {
			if (tank == null) return;
			if (seats != null) Pending[tank] = seats;
		}

		internal static void Uncopied(Tank tank) {
			if (tank == null) return;
			tank.NetSeats(null);
			Pending.Remove(tank);
			if (Ids.TryGetValue(tank, out NetId id)) ById.Remove(id.Value);
			Ids.Remove(tank);
		}

		/// <summary>Per frame on the client: pick up the tanks the snapshot brought, and fill in riders still missing.</summary>
		internal static void ClientFrame() {
			foreach (Tank tank in Tank.All) {
				// On the client only net-driven copies get an id, so tanks that exist locally only
				// stay out of the maps.
				if (tank == null || !tank.NetDriven || Ids.ContainsKey(tank)) continue;
				NetId id = NetEntities.IdOf(tank.gameObject);
				if (id.IsNone) continue;
				Ids[tank] = id;
				ById[id.Value] = tank;
			}
			if (Pending.Count == 0) return;
			List<Tank> settled = null;
			foreach (KeyValuePair<Tank, uint[]> item in Pending) {
				if (item.Key == null) { (settled ??= new List<Tank>()).Add(item.Key); continue; }
				uint[] ids = item.Value;
				var who = new Character[ids.Length];
				bool all = true;
				for (int i = 0; i < ids.Length; i++) {
					who[i] = BodyOf(ids[i]);
					// An id of 0 marks a free seat and counts as settled.
					all &= ids[i] == 0 || who[i] != null;
				}
				// Partial sets are applied every frame, so riders already known show before the
				// rest arrive.
				item.Key.NetSeats(who);
				if (all) (settled ??= new List<Tank>()).Add(item.Key);
			}
			// Removed after the loop, since changing a dictionary while enumerating it throws.
			if (settled != null) foreach (Tank tank in settled) Pending.Remove(tank);
		}


		// client asks

		public static void AskBoard(Tank tank, int seat) {
			NetId id = NetEntities.IdOf(tank.gameObject);
			if (id.IsNone) return;
			// Args is one shared writer, reset before each request.
			Args.Reset();
			Args.VarU(id.Value);
			// Clamped so the byte cast cannot wrap a large seat index to a small one.
			Args.U8((byte) Mathf.Clamp(seat, 0, 255));
			Requests.Send((byte) CoreRequest.TankBoard, Args, null, null);
		}

		public static void AskLeave(Tank tank) {
			NetId id = NetEntities.IdOf(tank.gameObject);
			if (id.IsNone) return;
			Args.Reset();
			Args.VarU(id.Value);
			Requests.Send((byte) CoreRequest.TankLeave, Args, null, null);
		}

		public static void AskSeat(Tank tank, int seat) {
			NetId id = NetEntities.IdOf(tank.gameObject);
			if (id.IsNone) return;
			Args.Reset();
			Args.VarU(id.Value);
			Args.U8((byte) seat);
			Requests.Send((byte) CoreRequest.TankSeat, Args, null, null);
		}

		/// <summary>Client (rider): the seat's keys, aim, trigger and the gun presses to the server, when changed or from time to time.</summary>
		public static void SendInput(Tank tank, Tank.Seat seat) {
			NetId id = NetEntities.IdOf(tank.gameObject);
			if (id.IsNone) return;
			float now = Time.unscaledTime;
			// A seat never sent compares against zeros and time 0.
			Sent.TryGetValue(seat, out (Vector2 keys, float aim, bool held, byte presses, byte reloads, byte swaps, float at) last);
			byte keys = Quant.Move(seat.keys);
			// a new press must not wait for the next heartbeat
			bool changed = keys != Quant.Move(last.keys) || seat.held != last.held || seat.presses != last.presses || seat.reloads != last.reloads || seat.swaps != last.swaps;
			// Aim changes over half a degree go out at most SendEvery apart. The other changes in
			// `changed` go out at once.
			bool aimed   = Mathf.Abs(Mathf.DeltaAngle(seat.aim, last.aim)) > 0.5f && now - last.at >= SendEvery;
			if (!changed && !aimed && now - last.at < Heartbeat) return;
			// Entries are keyed by the seat object and kept until Clear.
			Sent[seat] = (seat.keys, seat.aim, seat.held, seat.presses, seat.reloads, seat.swaps, now);
			Args.Reset();
			Args.VarU(id.Value);
			Args.U8((byte) seat.index);
			Args.U8(keys);
			Args.VarS(Mathf.RoundToInt(seat.aim * 10));
			Args.Bool(seat.held);
			Args.U8(seat.presses);
			Args.U8(seat.reloads);
			Args.U8(seat.swaps);
			Requests.Send((byte) CoreRequest.TankInput, Args, null, null);
		}


		// client events

		static void OnSeats(uint tick, ref BitReader r) {
			Tank tank = TankOf(r.VarU());
			uint[] ids = ReadSeats(ref r);
			// Replaces any set still pending; ClientFrame applies it.
			if (tank != null && ids != null) Pending[tank] = ids;
		}

		static void OnShot(uint tick, ref BitReader r) {
			Tank tank = TankOf(r.VarU());
			int gun = r.U8();
			var round = (TankGun.Round) r.U8();
			float bearing = r.VarS() / 10f;
			int seed = r.U16();
			// The gun index comes off the wire, so it is bounded by the tank's guns.
			if (tank != null && gun < tank.Guns.Count) tank.Guns[gun].Shown(round, bearing, seed, true);
		}

		/// <summary>
		/// Arguments are evaluated left to right, so x is read before y, matching the order Burst
		/// writes them.
		/// </summary>
		static void OnBurst(uint tick, ref BitReader r) => TankGun.Burst(new Vector2(r.F32(), r.F32()), null, false);

		static void OnWorked(uint tick, ref BitReader r) {
			Tank tank = TankOf(r.VarU());
			int gun = r.U8();
			if (tank != null && gun < tank.Guns.Count) tank.Guns[gun].Worked(tank.Drawn(tank.Guns[gun].data.at));
		}
	}
}
