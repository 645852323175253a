/*
 * Defines bit-level wire formats for NPC events and requests, and runs a pickpocketing exchange
 * that the receiving side checks. Each struct's Read must consume fields in exactly the order its
 * Write emits them, and several readers remap out-of-range kinds or clamp counts so that bad bytes
 * can't produce an undefined enum. Ask sends request 145 with the purse owner's id, and OnStart
 * validates it, stores a Hand for that player and replies with the purse contents. The client
 * plays the minigame, then Finish sends request 146 with the indices taken, which OnDone checks
 * against the stored Hand before resolving the pocket. Hands is the only state linking the two
 * requests, and Left resolves any hand a departing player leaves open.
 */
using System;
using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Npcs
{
	public struct Gesture
	{
		public uint Npc;
		public GestureKind Kind;
		public Vector2 At;
		public bool HasBeckon;
		public Vector2 Beckon;

		public void Write(BitWriter w)
		{
			w.VarU(Npc);
			w.U8((byte) Kind);
			WritePoint(w, At);
			w.Bool(HasBeckon);
			// Beckon is on the wire only when the flag is set, so Read must check the same flag
			// before reading it.
			if (HasBeckon) WritePoint(w, Beckon);
		}

		public static Gesture Read(ref BitReader r)
		{
			var value = new Gesture { Npc = r.VarU(), Kind = (GestureKind) r.U8(), At = ReadPoint(ref r) };
			// Any kind byte above 3 is turned into None, so a malformed packet never leaves an
			// undefined enum value.
			if ((byte) value.Kind > 3) value.Kind = GestureKind.None;
			value.HasBeckon = r.Bool();
			if (value.HasBeckon) value.Beckon = ReadPoint(ref r);
			return value;
		}

		internal static void WritePoint(BitWriter w, Vector2 p)
		{
			// NaN or infinite coordinates are written as 0 before quantizing, so the quantizer
			// only ever sees finite input.
			w.VarS(Net.Wire.Quant.Pos(Finite(p.x)));
			w.VarS(Net.Wire.Quant.Pos(Finite(p.y)));
		}

		internal static Vector2 ReadPoint(ref BitReader r)
		{
			var x = r.VarS();
			var y = r.VarS();
			return new Vector2(Net.Wire.Quant.Pos(x), Net.Wire.Quant.Pos(y));
		}

		private static float Finite(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
	}

	public struct BodyEvent
	{
		public uint Npc;
		public BodyEventKind Kind;
		public uint Other;

		public void Write(BitWriter w)
		{
			w.VarU(Npc);
			w.U8((byte) Kind);
			w.VarU(Other);
		}

		public static BodyEvent Read(ref BitReader r)
		{
			var value = new BodyEvent { Npc = r.VarU(), Kind = (BodyEventKind) r.U8(), Other = r.VarU() };
			// Kind bytes above 4 fall back to None, as in Gesture.Read.
			if ((byte) value.Kind > 4) value.Kind = BodyEventKind.None;
			return value;
		}
	}

	public struct AnimalClip
	{
		public uint Animal;
		public AnimalClipKind Kind;
		public byte Way;

		public void Write(BitWriter w)
		{
			w.VarU(Animal);
			w.U8((byte) Kind);
			w.U8(Way);
		}

		public static AnimalClip Read(ref BitReader r)
		{
			var value = new AnimalClip { Animal = r.VarU(), Kind = (AnimalClipKind) r.U8(), Way = r.U8() };
			// Kinds above 2 become None, while Way is passed through unchecked.
			if ((byte) value.Kind > 2) value.Kind = AnimalClipKind.None;
			return value;
		}
	}

	public struct LawStep
	{
		public uint Officer;
		public byte Offence;
		public byte Rung;

		public void Write(BitWriter w)
		{
			w.VarU(Officer);
			w.U8(Offence);
			w.U8(Rung);
		}

		public static LawStep Read(ref BitReader r) => new LawStep { Officer = r.VarU(), Offence = r.U8(), Rung = r.U8() };
	}

	public struct LawSentence
	{
		public uint Officer;
		public byte Sentence;
		public int Paid;

		public void Write(BitWriter w)
		{
			w.VarU(Officer);
			w.U8(Sentence);
			// A negative Paid goes out as 0, because the field is sent as an unsigned varint.
			w.VarU((uint) Math.Max(0, Paid));
		}

		/// <summary>
		/// The unsigned value is capped at int.MaxValue before the cast, so a huge varint can't
		/// wrap into a negative Paid.
		/// </summary>
		public static LawSentence Read(ref BitReader r) => new LawSentence { Officer = r.VarU(), Sentence = r.U8(), Paid = (int) Math.Min(int.MaxValue, r.VarU()) };
	}

	public struct AlertSeen
	{
		public byte Level;
		public float Noticed;

		public void Write(BitWriter w)
		{
			w.U8(Level);
			// Noticed travels as a single quantized byte, so the value read back is only an
			// approximation of the value sent.
			w.U8(Net.Wire.Quant.Unit(Noticed));
		}

		public static AlertSeen Read(ref BitReader r) => new AlertSeen { Level = r.U8(), Noticed = Net.Wire.Quant.Unit(r.U8()) };
	}

	public static class NpcRequests
	{
		public static void WriteMount(BitWriter w, uint horse, sbyte side)
		{
			w.VarU(horse);
			w.U8((byte) side);
		}

		public static uint ReadMount(ref BitReader r, out sbyte side)
		{
			var id = r.VarU();
			var raw = (sbyte) r.U8();
			// Any non-negative byte maps to 1 and any negative one maps to -1, so side is always
			// one of the two. For example, a raw 0 gives 1 and a raw -5 gives -1.
			side = raw >= 0 ? (sbyte) 1 : (sbyte) -1;
			return id;
		}

		public static void WriteThing(BitWriter w, uint id) => w.VarU(id);

		public static uint ReadThing(ref BitReader r) => r.VarU();
	}

	public static class PocketRules
	{
		/// <summary>
		/// Extra distance allowed on top of the reach in StillThere.
		/// </summary>
		public const float Slack = 1f;

		public static int MostTaken(float seconds, float each)
		{
			// A non-positive rate, NaN time or non-positive time allows nothing, which also keeps
			// the division below from dividing by zero.
			if (each <= 0f || float.IsNaN(seconds) || seconds <= 0f) return 0;
			// Whole items only, capped at 64. For example, 1.5 s at 0.6 s each gives floor(2.5) =
			// 2.
			return (int) Math.Min(64, Math.Floor(seconds / each));
		}

		public static bool StillThere(bool alive, Vector2 thief, Vector2 purse, float reach)
			=> alive && (thief - purse).sqrMagnitude <= (reach + Slack) * (reach + Slack);
	}

	public static class PocketNet
	{
		private const float Reach = 2f;
		private const float EachThing = 0.6f;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void Boot()
		{
			// Request ids 145 and 146 must match the ids used by Send in Ask and Finish.
			Requests.Handle(145, OnStart);
			Requests.Handle(146, OnDone);
			// Removing each handler before adding it keeps one subscription even if Boot runs more
			// than once.
			Roster.Left -= Left;
			Roster.Left += Left;
			Player.Character.Woke -= Purse;
			Player.Character.Woke += Purse;
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics() => Hands.Clear();

		private static void Purse(Player.Character who)
		{
			// Only characters with an NpcBrain get a purse, and only once. The player's own mover
			// is skipped, and nothing is added while Player.ItemBake.Battle is set.
			if (who == null || who is Player.PlayerMovement || who.GetComponent<Player.NpcBrain>() == null || who.GetComponent<Interaction.Pocket>() != null || Player.ItemBake.Battle) return;
			var pocket = who.gameObject.AddComponent<Interaction.Pocket>();
			var hash = 2166136261u;
			// The character's name is hashed, so the same name always rolls the same purse kind.
			foreach (var ch in who.name) hash = (hash ^ ch) * 16777619u;
			var roll = (int) (hash % 100);
			// Roll 0–99 gives 28% Tourist (0–27), 38% Citizen (28–65), 31% Rich (66–96) and 3%
			// Lawless (97–99).
			pocket.kind = roll < 28 ? Games.PurseKind.Tourist : roll < 66 ? Games.PurseKind.Citizen : roll < 97 ? Games.PurseKind.Rich : Games.PurseKind.Lawless;
		}

		private static void WriteThing(BitWriter w, Games.PurseThing t)
		{
			w.U8((byte) t.Look);
			w.Str8(t.Name ?? "", 255);
			w.VarU((uint) Mathf.Max(0, t.Worth));
			w.VarU((uint) Mathf.Max(0, t.Pieces));
			// Negative worth or pieces are sent as 0, and tier is clamped to 0–2. The item and die
			// go by name and are looked up again when read.
			w.U8((byte) Mathf.Clamp(t.Tier, 0, 2));
			w.VarS(t.Seed);
			w.Str8(t.Item is Player.ItemData item ? item.name : "", 255);
			w.Str8(t.Die != null ? t.Die.Name : "", 255);
			w.VarU(t.Amount);
		}

		private static Games.PurseThing ReadThing(ref BitReader r)
		{
			// Field order mirrors WriteThing, and the item and die names are read before Amount,
			// as they were written.
			var value = new Games.PurseThing { Look = (Games.Trinket) r.U8(), Name = r.Str8(255), Worth = (int) r.VarU(), Pieces = (int) r.VarU(), Tier = r.U8(), Seed = r.VarS() };
			var item = r.Str8(255);
			var die = r.Str8(255);
			value.Amount = r.VarU();
			// Empty names mean there is no item or die, so no lookup is attempted.
			if (!string.IsNullOrEmpty(item)) value.Item = Saving.Content.Item(item);
			if (!string.IsNullOrEmpty(die)) value.Die = Games.Die.Named(die);
			return value;
		}

		/// <summary>
		/// One open hand per player at a time.
		/// </summary>
		private sealed class Hand
		{
			public Interaction.Pocket pocket;
			public Games.Wearer mark;
			public List<Games.PurseThing> things;
			public float since;
		}

		/// <summary>
		/// Keyed by player, so at most one pickpocket per player is open, and OnStart refuses a
		/// second one.
		/// </summary>
		private static readonly Dictionary<PlayerSlot, Hand> Hands = new Dictionary<PlayerSlot, Hand>();

		public static void Ask(Interaction.Pocket pocket, Player.PlayerMovement me)
		{
			var owner = pocket != null ? pocket.GetComponentInParent<Player.Character>() : null;
			var id = owner != null ? NpcNet.IdOfAny(owner) : 0;
			if (id == 0) return;   // the owner holds no id at all, so nobody can answer.

			var args = Net.Wire.BitWriter.Rent();
			args.VarU(id);
			Requests.Send(145, args, null, (Deny result, ref BitReader payload) =>
			{
				if (result != Deny.None)
				{
					// Only a NotAllowed refusal gives the player a line; other refusals end
					// silently.
					if (me != null && result == Deny.NotAllowed) UI.Pixel.DialogueView.Say(me, Core.Loc.T("He'd notice."), 0f);
					return;
				}

				var wearer = (Games.Wearer) payload.U8();
				var kind = (Games.PurseKind) payload.U8();
				var seed = payload.VarS();
				var sleep = payload.F16();
				var time = payload.F16();
				var count = payload.VarU();
				var things = new List<Games.PurseThing>();
				// At most 64 items are read, whatever count the reply claims.
				for (var i = 0; i < count && i < 64; i++) things.Add(ReadThing(ref payload));
				var stats = me != null ? me.GetComponent<Player.CharacterStats>() : null;
				// The Pickpocketing stat is scaled to a fraction, so 35 becomes 0.35. Without
				// stats, 0.1 is used.
				var luck = stats != null ? stats.Pickpocketing / 100f : 0.1f;
				var game = new Games.PickpocketGame(kind, wearer, things, luck, seed, sleep, time);
				// The same things list is captured so Finish can turn taken items back into
				// indices of the list the other side sent.
				game.Finished += g => Finish(g, things);
				UI.Pixel.PixelGameHost.Show(game);
				// If the game host failed to open, the hand is closed right away as timed out with
				// nothing taken, so the other side doesn't keep it open.
				if (!UI.Pixel.PixelGameHost.IsOpen) Finish(null, things);
			});
			args.Return();
		}

		private static void Finish(Games.PickpocketGame game, List<Games.PurseThing> things)
		{
			var args = Net.Wire.BitWriter.Rent();
			// With no game, this reports not caught and timed out, with zero items taken.
			args.Bool(game != null && game.Caught);
			args.Bool(game == null || game.TimedOut);
			var count = game != null ? game.Taken.Count : 0;
			args.VarU((uint) count);
			// IndexOf gives -1 for an item not in the list, and Max turns that into index 0.
			for (var i = 0; i < count; i++) args.VarU((uint) Mathf.Max(0, things.IndexOf(game.Taken[i])));
			Requests.Send(146, args, null, null);
			args.Return();
		}

		private static void Left(PlayerSlot slot)
		{
			// A player leaving with an open hand has it resolved as timed out with nothing taken
			// and no body.
			if (slot == null || !Hands.TryGetValue(slot, out var hand)) return;
			Hands.Remove(slot);
			if (hand.pocket != null) hand.pocket.Resolve(null, hand.mark, false, true, new List<Games.PurseThing>());
		}

		private static Deny OnStart(PlayerSlot who, ref BitReader args, BitWriter reply)
		{
			var id = args.VarU();
			var target = NpcNet.CharacterOf(id);
			var me = who != null ? who.Body : null;
			var pocket = target != null ? target.GetComponent<Interaction.Pocket>() : null;
			// Gone covers a missing purse, a missing or dead player, and a player who already has
			// an open hand.
			if (pocket == null || me == null || !me.IsAlive || Hands.ContainsKey(who)) return Deny.Gone;
			// Squared distance above 4 means the player is more than 2 units away.
			if (((Vector2) me.transform.position - (Vector2) target.transform.position).sqrMagnitude > 4f) return Deny.TooFar;
			if (pocket.Busy || pocket.Contents.Count == 0) return Deny.Busy;
			// UnseenBy also yields the mark state that is echoed to the client and stored for
			// Resolve.
			if (!pocket.UnseenBy(me, out var mark)) return Deny.NotAllowed;
			pocket.Busy = true;
			// A sleeping owner is not occupied, and every other mark state keeps the owner busy
			// during the game.
			if (pocket.Owner != null && mark != Games.Wearer.Asleep) pocket.Owner.Occupy();
			// A copy is taken so the indices sent back in OnDone refer to this exact list, even if
			// the pocket's contents change meanwhile.
			var things = new List<Games.PurseThing>(pocket.Contents);
			Hands[who] = new Hand { pocket = pocket, mark = mark, things = things, since = Time.time };
			reply.U8((byte) mark);
			reply.U8((byte) pocket.kind);
			// A fresh random seed is sent for the client's minigame. It is not stored in the Hand.
			reply.VarS(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
			reply.F16(pocket.sleep);
			reply.F16(pocket.time);
			reply.VarU((uint) things.Count);
			foreach (var thing in things) WriteThing(reply, thing);
			return Deny.None;
		}

		private static Deny OnDone(PlayerSlot who, ref BitReader args, BitWriter reply)
		{
			var caught = args.Bool();
			var timeout = args.Bool();
			var count = args.VarU();
			// The three header fields are read before the hand check, so they are consumed even
			// when the request is refused.
			if (who == null || !Hands.TryGetValue(who, out var hand)) return Deny.Gone;
			// The hand is removed before validation, so every done request closes it whatever the
			// outcome.
			Hands.Remove(who);
			var taken = new List<Games.PurseThing>();
			for (var i = 0; i < count && i < 64; i++)
			{
				var index = (int) args.VarU();
				// Out-of-range and repeated indices are ignored.
				if (index >= 0 && index < hand.things.Count && !taken.Contains(hand.things[index])) taken.Add(hand.things[index]);
			}
			var allowed = PocketRules.MostTaken(Time.time - hand.since, EachThing);
			// Items beyond what the elapsed time allows are dropped from the end. For example, 1.3
			// s allows 2 items, so a list of 5 keeps its first 2.
			if (taken.Count > allowed) taken.RemoveRange(allowed, taken.Count - allowed);
			var mover = who.Body;
			if (hand.pocket != null)
			{
				// If the player died or moved past reach plus slack from the purse, everything
				// taken is discarded, but the pocket is still resolved with the reported caught
				// and timeout flags.
				if (!PocketRules.StillThere(mover != null && mover.IsAlive, mover != null ? (Vector2) mover.transform.position : Vector2.zero, hand.pocket.transform.position, Reach)) taken.Clear();
				hand.pocket.Resolve(who.Body, hand.mark, caught, timeout, taken);
			}
			return Deny.None;
		}
	}
}
