using System;
using System.Collections.Generic;
using System.IO;

namespace RP.Mining
{
	/// <summary>The host side of a shared mine: owns the one shared `MineSim`, takes
	/// each connected miner's turns off the wire, and writes each miner's frame - the
	/// view cells that changed for them, the other miners, their own status and load
	/// when those changed, and the events they may see.</summary>
	public sealed class MineServer
	{
		readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
		readonly List<int> _delta = new List<int>();
		readonly List<MineCommand> _in = new List<MineCommand>();
		readonly List<int> _gone = new List<int>();

		/// <summary>The shared run, stepped one tick per `Tick`.</summary>
		public readonly MineSim Sim;

		/// <summary>Every connected miner's actor index.</summary>
		public System.Collections.Generic.IEnumerable<int> Connected => _peers.Keys;

		/// <summary>How many ticks apart the other miners' poses are sent at most.</summary>
		public int PoseEveryTicks = 5;

		/// <summary>What the last tick's run did, in events - filled by `Tick` (cleared at
		/// the top, so read it before the next one) and fanned out per miner there.</summary>
		public readonly List<MineEvent> Events = new List<MineEvent>();

		public MineServer(MineSim sim) => Sim = sim ?? throw new ArgumentNullException(nameof(sim));

		/// <summary>Join this connection into a miner's place with their kit. Returns the
		/// join packet for the client, `null` if `actor` has already joined or the sim
		/// won't take the miner.</summary>
		public byte[] Connect(int actor, MinerKit kit)
		{
			// A second connect for the same actor returns null and leaves the existing peer
			// untouched.
			if (_peers.ContainsKey(actor)) return null;
			// If the sim already holds this actor, the kit passed in is ignored.
			if (Sim.Get(actor) == null) Sim.Join(actor, kit);
			var me = Sim.Get(actor);
			if (me == null) return null;
			var peer = new Peer { Actor = actor };
			_peers[actor] = peer;

			var w = new MineWire.Writer();
			w.U8(MineWire.Join);
			w.Var(actor);
			// Ticks are clamped to int, so the varint never goes negative.
			w.Var((int)Math.Min(int.MaxValue, Sim.Ticks));
			w.Bytes(Sim.EncodeView(actor));
			// This must come after `EncodeView`. Draining the delta here keeps the first Frame
			// from resending cells the join already carried whole.
			Sim.TakeViewDelta(actor, _delta);  // the join sends the view whole - reset it
			w.Zig(me.X);
			w.Zig(me.Y);
			w.Var(me.Mining);
			w.U8((byte)me.Tool);
			w.Bool(me.Basket);
			w.U8((byte)me.Lamp);
			w.U8((byte)me.Hand);
			MineWire.WriteStatus(w, me, Sim.Config.TickRate);
			MineWire.WriteLoad(w, me.Load);
			// The keys are seeded from what the join carries, so the first Frame resends status
			// and load only if they have changed.
			peer.StatusKey = MineWire.StatusKey(me, Sim.Config.TickRate);
			peer.LoadKey = MineWire.LoadKey(me.Load);
			peer.StatusSent = peer.LoadSent = true;
			WriteOthers(w, peer);
			peer.LastPose = Sim.Ticks;
			return w.ToArray();
		}

		/// <summary>Drop a miner's connection and suspend their miner in the run.</summary>
		public void Disconnect(int actor)
		{
			// Only an actor that was connected is suspended.
			if (_peers.Remove(actor))
				Sim.Suspend(actor);
		}

		/// <summary>One client turn off the wire: the miner's pressed-this-tick intents,
		/// applied in order. False for an unknown sender or a broken message.</summary>
		public bool Receive(int actor, byte[] up)
		{
			if (!_peers.ContainsKey(actor)) return false;
			_in.Clear();
			// A broken message throws before anything is applied, so a turn is applied whole or
			// not at all.
			try { MineWire.DecodeCommands(up, actor, _in); }
			catch (InvalidDataException) { return false; }
			for (int i = 0; i < _in.Count; i++) Sim.Apply(_in[i]);
			return true;
		}

		/// <summary>Advance the run one tick, then fan that tick's events out to every
		/// peer that may see them. A miner that just left is marked here, and their peer
		/// is dropped after their next `Frame` is written.</summary>
		public void Tick()
		{
			Sim.Tick();
			// Copy the run's events out before clearing them for the next tick.
			Events.Clear();
			Events.AddRange(Sim.Events);
			Sim.Events.Clear();
			foreach (var ev in Events)
				foreach (var peer in _peers.Values)
					if (Shows(peer.Actor, in ev, out var shown)) peer.Pending.Add(shown);

			// `_gone` holds only this tick's leavers. Their peers are removed in `Frame`, after
			// their last frame is written.
			_gone.Clear();
			for (int i = 0; i < Events.Count; i++)
				if (Events[i].Kind == MineEventKind.Left && _peers.ContainsKey(Events[i].Actor))
					_gone.Add(Events[i].Actor);
		}

		/// <summary>Who hears what: a miner hears their own acts, the roster and the
		/// events everyone shares, and creaks and collapses anywhere - but the location
		/// of those only when the viewer can see the cell.</summary>
		bool Shows(int viewer, in MineEvent e, out MineEvent shown)
		{
			shown = e;
			bool mine = e.Actor == viewer;
			// The bounds check comes before `Seen`, so events with no cell (-1) are never looked
			// up.
			bool sees = e.Cell >= 0 && e.Cell < Sim.CellCount && Sim.Seen(viewer, e.Cell);
			switch (e.Kind)
			{
				case MineEventKind.CellChanged:
				case MineEventKind.Assault:
				case MineEventKind.Dawn:
					// These kinds are never sent to any viewer as events.
					return false;
				case MineEventKind.Denied:
				case MineEventKind.Ore:
				case MineEventKind.Injured:
				case MineEventKind.ToolWear:
				case MineEventKind.Tallow:
				case MineEventKind.LampOut:
				case MineEventKind.Corrected:
				case MineEventKind.Winded:
				case MineEventKind.Rested:
					return mine;
				case MineEventKind.Joined:
				case MineEventKind.Left:
				case MineEventKind.Hurt:
				case MineEventKind.Stunned:
				case MineEventKind.Trapped:
				case MineEventKind.Freed:
				case MineEventKind.Blackout:
				case MineEventKind.Landed:
				case MineEventKind.Expanded:
					return true;
				case MineEventKind.Creak:
				case MineEventKind.Relieved:
				case MineEventKind.Collapse:
					// The viewer still hears the event, but its cell goes as -1 unless they can
					// see it.
					if (!sees) shown.Cell = -1;  // unseen - no location ships
					return true;
				default:
					// Any other kind reaches its own actor and anyone who sees its cell.
					return mine || sees;
			}
		}

		/// <summary>The frame for `actor` this tick, or `null` if they never joined or
		/// already left: the cell delta against their last frame, the other miners every
		/// `PoseEveryTicks`, and their status / load / events when there are any.</summary>
		public byte[] Frame(int actor)
		{
			if (!_peers.TryGetValue(actor, out var peer)) return null;

			var w = new MineWire.Writer();
			w.U8(MineWire.Frame);
			w.Var((int)Math.Min(int.MaxValue, Sim.Ticks));

			bool full = Sim.TakeViewDelta(actor, _delta);
			var me = Sim.Get(actor);
			bool pose = Sim.Ticks - peer.LastPose >= PoseEveryTicks;
			// If the miner is gone from the sim, neither status nor load is written.
			int statusKey = me != null ? MineWire.StatusKey(me, Sim.Config.TickRate) : 0;
			int loadKey = me != null ? MineWire.LoadKey(me.Load) : 0;
			bool status = me != null && statusKey != peer.StatusKey;
			bool load = me != null && loadKey != peer.LoadKey;

			// Flag bits: 1 = full view (size follows), 2 = others, 4 = status, 8 = load.
			w.U8((byte)((full ? 1 : 0) | (pose ? 2 : 0) | (status ? 4 : 0) | (load ? 8 : 0)));
			if (full)
			{
				w.Var(Sim.Width);
				w.Var(Sim.Height);
			}
			w.Var(_delta.Count);
			foreach (int cell in _delta)
			{
				w.Var(cell);
				w.U8(Sim.ViewCell(actor, cell));
			}
			if (pose)
			{
				peer.LastPose = Sim.Ticks;
				WriteOthers(w, peer);
			}
			if (status)
			{
				peer.StatusKey = statusKey;
				MineWire.WriteStatus(w, me, Sim.Config.TickRate);
			}
			if (load)
			{
				peer.LoadKey = loadKey;
				MineWire.WriteLoad(w, me.Load);
			}
			w.Var(peer.Pending.Count);
			foreach (var ev in peer.Pending)
			{
				bool item = !string.IsNullOrEmpty(ev.Item);
				// Bit 0x80 of the kind byte marks an item string, so event kinds must stay below
				// 128.
				w.U8((byte)((byte)ev.Kind | (item ? 0x80 : 0)));
				w.Var(ev.Actor);
				// A hidden cell (-1) goes as 0.
				w.Var(ev.Cell + 1);
				w.Zig(ev.A);
				w.Zig(ev.B);
				if (item) w.Str(ev.Item);
			}
			peer.Pending.Clear();

			// The peer is removed only after this frame is built, so a leaver still receives their
			// final events.
			if (_gone.Contains(actor)) _peers.Remove(actor);
			return w.ToArray();
		}

		void WriteOthers(MineWire.Writer w, Peer p)
		{
			int n = 0;
			foreach (var m in Sim.Miners)
				if (m.Actor != p.Actor) n++;
			w.Var(n);
			foreach (var m in Sim.Miners)
			{
				if (m.Actor == p.Actor) continue;
				// A name is sent once per viewer. A miner who shows up again later arrives without
				// it.
				bool name = p.Named.Add(m.Actor);  // the name rides the first sighting
				p.Shown.Add(m.Actor);
				MineWire.WriteOther(w, m, name);
			}
			List<int> left = null;
			// `Shown` lists the miners this viewer has been told about. Each departure is sent
			// once and then dropped from the list.
			foreach (int actor in p.Shown)
				if (Sim.Get(actor) == null) (left ?? (left = new List<int>())).Add(actor);
			w.Var(left?.Count ?? 0);
			if (left != null) foreach (int actor in left)
			{
				w.Var(actor);
				p.Shown.Remove(actor);
			}
		}

		sealed class Peer
		{
			public int Actor;
			public int StatusKey, LoadKey;
			public bool StatusSent, LoadSent;
			public readonly HashSet<int> Named = new HashSet<int>();
			public readonly HashSet<int> Shown = new HashSet<int>();
			public readonly List<MineEvent> Pending = new List<MineEvent>();
			public long LastPose = long.MinValue;
		}
	}
}
