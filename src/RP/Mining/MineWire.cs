using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RP.Mining
{
	/// <summary>The mine's wire format: a client's turn - the pressed-this-tick
	/// intents - goes UP, and the host's join and frame messages come back DOWN with
	/// the view cells, the miners, their status and load, and the events.</summary>
	public static class MineWire
	{
		/// <summary>
		/// The first byte of every message is one of these.
		/// </summary>
		public const byte Join = 1, Frame = 2, Up = 3;

		/// <summary>Sanity cap on the commands in one turn.</summary>
		public const int MaxCommands = 64;

		/// <summary>A client's turn up: the pressed-this-tick intents.</summary>
		public static byte[] EncodeCommands(IList<MineCommand> commands)
		{
			var w = new Writer();
			w.U8(Up);
			// Commands past the cap are dropped here, so a turn never exceeds the count
			// `DecodeCommands` accepts.
			int n = Math.Min(commands.Count, MaxCommands);
			w.Var(n);
			for (int i = 0; i < n; i++)
			{
				var c = commands[i];
				w.U8((byte)c.Kind);
				switch (c.Kind)
				{
					case MineCommandKind.Move:
						// X and Y in -1..1 are shifted to 0..2, with X in bits 0-1 and Y in bits
						// 2-3. For example, X = -1, Y = 1 gives 0 | (2 << 2) = 8.
						w.U8((byte)((c.X + 1) | ((c.Y + 1) << 2)));
						break;
					case MineCommandKind.Dig:
						// Cell -1 (no cell) goes as 0, so the varint stays non-negative and small.
						w.Var(c.Cell + 1);
						break;
					case MineCommandKind.Place:
						w.Var(c.Cell + 1);
						w.U8((byte)c.Item);
						break;
					case MineCommandKind.Pose:
						w.Zig(c.PoseX);
						w.Zig(c.PoseY);
						break;
				}
			}
			return w.ToArray();
		}

		/// <summary>Host inbound: append one client's turn, stamped with the sender -
		/// the same `Actor` always, whatever the bytes claim.</summary>
		public static void DecodeCommands(byte[] data, int actor, List<MineCommand> into)
		{
			var r = new Reader(data);
			if (r.U8() != Up) throw new InvalidDataException("not an Up");
			int n = r.Var();
			// The count is checked before any list is sized by it.
			if (n < 0 || n > MaxCommands) throw new InvalidDataException("too many commands");
			var got = new List<MineCommand>(n);
			for (int i = 0; i < n; i++)
			{
				var kind = (MineCommandKind)r.U8();
				// The actor comes from the connection, never from the bytes. Cell stays -1 for
				// kinds that carry none.
				var c = new MineCommand { Kind = kind, Actor = actor, Cell = -1 };
				switch (kind)
				{
					case MineCommandKind.Move:
						{
							int v = r.U8();
							// A two-bit field can hold 3, which would decode as 2, so both axes
							// are clamped back into -1..1.
							c.X = (sbyte)Math.Max(-1, Math.Min(1, (v & 3) - 1));
							c.Y = (sbyte)Math.Max(-1, Math.Min(1, ((v >> 2) & 3) - 1));
							break;
						}
					case MineCommandKind.Dig:
						c.Cell = r.Var() - 1;
						break;
					case MineCommandKind.Place:
						c.Cell = r.Var() - 1;
						c.Item = (HandItem)r.U8();
						break;
					case MineCommandKind.Pose:
						c.PoseX = r.Zig();
						c.PoseY = r.Zig();
						break;
					case MineCommandKind.Jump:
					case MineCommandKind.StopDig:
					case MineCommandKind.TakeHeap:
					case MineCommandKind.Leave:
					case MineCommandKind.CallOut:
						break;  // byte-only - the sender is the actor
					// One unknown kind rejects the whole turn.
					default: throw new InvalidDataException("unknown command " + (byte)kind);
				}
				got.Add(c);
			}
			// Commands are appended only after the whole message parses, so a broken turn adds
			// nothing to `into`.
			into.AddRange(got);
		}

		/// <summary>One other miner as a viewer sees them: the name rides only when
		/// asked for, position and gear every time.</summary>
		internal static void WriteOther(Writer w, MineSim.Miner m, bool withName)
		{
			w.Var(m.Actor);
			// Flag bits: 1 = name follows, 2 = lamp lit, 4 = trapped, 8 = facing left.
			w.U8((byte)((withName ? 1 : 0) | (m.LampLit ? 2 : 0) | (m.Trapped ? 4 : 0) | (m.Facing < 0 ? 8 : 0)));
			if (withName) w.Str(m.Name);
			w.Zig(m.X);
			w.Zig(m.Y);
			w.Var(m.DigCell + 1);
			w.U8((byte)m.Lamp);
			// A negative stun is sent as 0, so the varint never carries a negative number.
			w.Var(Math.Max(0, m.StunTicks));
		}

		internal static void ReadOther(Reader r, MineSim replica)
		{
			int actor = r.Var();
			int flags = r.U8();
			string name = (flags & 1) != 0 ? r.Str() : null;
			int x = r.Zig(), y = r.Zig();
			int digCell = r.Var() - 1;
			var lamp = (MineLamp)r.U8();
			int stun = r.Var();
			// Facing comes back only as -1 or 1, whatever its magnitude was on the host.
			replica.Upsert(actor, name, x, y, (flags & 8) != 0 ? -1 : 1, digCell, lamp, (flags & 2) != 0, stun, (flags & 4) != 0);
		}

		internal static void WriteStatus(Writer w, MineSim.Miner m, int tickRate)
		{
			w.Var(m.Hp);
			w.Var(m.Props);
			w.Var(m.Ladders);
			w.Var(m.Tallow);
			// Fuel goes in whole tick-rate units, so 95 ticks at a rate of 20 sends 4.
			w.Var(m.FuelTicks / tickRate);
			w.U8((byte)((m.Injured ? 1 : 0) | (m.Trapped ? 2 : 0) | (m.Winded ? 4 : 0) | (m.LampLit ? 8 : 0)));
			w.Var(m.BreathTicks);
			w.Var(m.Stamina);
			w.Var(Math.Max(0, m.StunTicks));
		}

		/// <summary>Stamina glides on the watcher: when the replica's own value is
		/// within a small margin of the one received, it is kept (-1 to `SetStatus`)
		/// so the bar doesn't pop on every status update.</summary>
		internal static void ReadStatus(Reader r, MineSim replica, int actor)
		{
			// The fields are read in exactly the order `WriteStatus` writes them.
			int hp = r.Var();
			int props = r.Var();
			int ladders = r.Var();
			int tallow = r.Var();
			int fuel = r.Var();
			int flags = r.U8();
			int breath = r.Var();
			int stamina = r.Var();
			int stun = r.Var();
			var got = replica.Get(actor);
			// For example, with StaminaPerCell 2, a received value within 2000 of the replica's
			// own leaves the replica's value unchanged.
			bool glide = got != null && Math.Abs(got.Stamina - stamina) <= replica.Config.StaminaPerCell * 1000;
			replica.SetStatus(actor, hp, props, ladders, tallow, fuel,
				(flags & 1) != 0, (flags & 2) != 0, breath, glide ? -1 : stamina, (flags & 4) != 0);
			if (got != null)
			{
				got.StunTicks = stun;
				got.LampLit = (flags & 8) != 0;
			}
		}

		internal static void WriteLoad(Writer w, Load load)
		{
			w.Var(load.Items.Count);
			for (int i = 0; i < load.Items.Count; i++)
			{
				w.Str(load.Items[i]);
				w.Var(load.Counts[i]);
			}
		}

		internal static void ReadLoad(Reader r, MineSim replica, int actor)
		{
			int n = r.Var();
			// A load over 256 entries rejects the message.
			if (n < 0 || n > 256) throw new InvalidDataException("a broken load");
			var items = new string[n];
			var counts = new int[n];
			for (int i = 0; i < n; i++) { items[i] = r.Str(); counts[i] = r.Var(); }
			replica.SetLoad(actor, items, counts);
		}

		/// <summary>A coarse key over a miner's status: the status is sent again only
		/// when this changes.</summary>
		internal static int StatusKey(MineSim.Miner m, int tickRate)
			=> HashCode(m.Hp, m.Props, m.Ladders, m.Tallow, m.FuelTicks / tickRate,
				(m.Injured ? 1 : 0) | (m.Trapped ? 2 : 0) | (m.Winded ? 4 : 0) | (m.LampLit ? 8 : 0),
				m.BreathTicks / tickRate, m.Stamina / 1000, m.StunTicks > 0 ? 1 : 0);

		internal static int LoadKey(Load load)
		{
			int h = 17;
			for (int i = 0; i < load.Items.Count; i++)
				h = h * 31 + (load.Items[i]?.GetHashCode() ?? 0) * 7 + load.Counts[i];
			return h;
		}

		static int HashCode(params int[] v)
		{
			int h = 17;
			foreach (int x in v) h = h * 31 + x;
			return h;
		}

		/// <summary>Byte primitives: u8, flag, varint, zigzag, string, byte block.</summary>
		internal sealed class Writer
		{
			readonly List<byte> _b = new List<byte>(64);
			public int Length => _b.Count;
			public void U8(byte v) => _b.Add(v);
			public void Bool(bool v) => _b.Add(v ? (byte)1 : (byte)0);

			/// <summary>LEB128 (7 bits a byte, high bit = more): small numbers cost
			/// one byte.</summary>
			public void Var(int v)
			{
				// A negative value is cast to uint and takes five bytes. For example, 300 encodes
				// as 0xAC 0x02.
				uint u = (uint)v;
				while (u >= 0x80) { _b.Add((byte)(u | 0x80)); u >>= 7; }
				_b.Add((byte)u);
			}

			/// <summary>
			/// Zigzag keeps small negatives small: -1 becomes 1, 1 becomes 2, and -2 becomes 3.
			/// </summary>
			public void Zig(int v) => Var((v << 1) ^ (v >> 31));

			public void Str(string s)
			{
				var bytes = Encoding.UTF8.GetBytes(s ?? "");
				Var(bytes.Length);
				_b.AddRange(bytes);
			}

			public void Bytes(byte[] data)
			{
				Var(data.Length);
				_b.AddRange(data);
			}

			public byte[] ToArray() => _b.ToArray();
		}

		internal sealed class Reader
		{
			readonly byte[] _d;
			int _at;
			public Reader(byte[] data) => _d = data ?? throw new InvalidDataException("no message");
			public bool End => _at >= _d.Length;
			public byte U8()
			{
				if (_at >= _d.Length) throw new InvalidDataException("the message ends early");
				return _d[_at++];
			}

			public bool Bool() => U8() != 0;

			public int Var()
			{
				uint u = 0;
				// At most five bytes are read. A longer run throws instead of looping on.
				for (int shift = 0; shift < 35; shift += 7)
				{
					byte b = U8();
					u |= (uint)(b & 0x7F) << shift;
					if (b < 0x80) return (int)u;
				}
				throw new InvalidDataException("a number too long");
			}

			public int Zig()
			{
				uint u = (uint)Var();
				return (int)(u >> 1) ^ -(int)(u & 1);
			}

			public string Str()
			{
				int n = Var();
				// The length is checked against the 4096 cap and the remaining bytes before any
				// decoding.
				if (n < 0 || n > 4096 || _at + n > _d.Length) throw new InvalidDataException("a broken string");
				string s = Encoding.UTF8.GetString(_d, _at, n);
				_at += n;
				return s;
			}

			public byte[] Bytes()
			{
				int n = Var();
				// Only the remaining message length bounds a byte block.
				if (n < 0 || _at + n > _d.Length) throw new InvalidDataException("broken bytes");
				var b = new byte[n];
				Array.Copy(_d, _at, b, 0, n);
				_at += n;
				return b;
			}
		}
	}
}
