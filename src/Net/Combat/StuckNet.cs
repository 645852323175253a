using System;
using System.Collections.Generic;
using Net.Bodies;
using Net.Wire;
using Net.Npcs;
using UnityEngine;

namespace Net.Combat
{
	/// <summary>
	/// <b>Everything stuck in a body or a shield</b> — a lodged blade, a bit caught in a shield, a
	/// shield's tear or break, a bound haft, a weapon's wear — told by the deciding machine to every
	/// interested client, which rebuilds it from the words through the same local calls.
	/// A client may also ask the server to break a worn shield (<see cref="Worn"/>).
	/// </summary>
	public static class StuckNet
	{
		/// <summary>A shield at or below this share of its toughness counts as worn.</summary>
		public const float WornAtMost = 0.85f;

		/// <summary>How far from the bearer a requester may be to report his shield worn.</summary>
		public const float WornWithin = 40f;

		/// <summary>Words sent this process.</summary>
		public static int Told { get; private set; }

		/// <summary>Words heard this process.</summary>
		public static int Heard { get; private set; }

		/// <summary>
		/// Emptied every play session, even without a domain reload.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			Told = Heard = 0;
			Said.Clear();
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Boot()
		{
			// 109 is the event every Send uses, and 105 is the request Worn sends. Changing one
			// side alone leaves the words unheard.
			NetEvents.On(109, OnHeard, false);
			Requests.Handle(105, OnWorn);
		}

		/// <summary>Only the machine that fixed the answer tells it — everyone else took the words.</summary>
		static bool Tells => Authority.Online && Authority.Decides;
		/// <summary>
		/// 0 stands for no body, and every sender drops a word whose subject is 0.
		/// </summary>
		static uint IdOf(Player.Character c) => c == null ? 0u : NpcNet.IdOfAny(c);

		/// <summary>
		/// One buffer is shared by every sender. Each resets it and sends before another word
		/// begins, so writing two words must never interleave.
		/// </summary>
		static readonly BitWriter Out = new BitWriter(96);

		/// <summary>Send the word in <see cref="Out"/> to everyone interested in <paramref name="subject"/>.</summary>
		static void Send(uint subject)
		{
			if (subject == 0) return;
			NetEvents.ToInterest(new NetId(subject), 109, Out);
			// Counts only words actually handed to NetEvents.
			Told++;
		}

		/// <summary>A blade lodged in a body.</summary>
		public static void Lodged(in LodgeWord w)
		{
			if (!Tells || w.Attacker == 0 || w.Victim == 0 || w.Attacker == w.Victim) return;
			Out.Reset();
			// The leading byte is the kind OnHeard switches on, and it must stay in step with its
			// StuckNews value.
			Out.U8(0);
			w.Write(Out);
			// Sent to those interested in the attacker, whose weapon carries the blade.
			Send(w.Attacker);
		}

		/// <summary>A judged tug on a stuck blade.</summary>
		public static void Tugged(uint attacker, bool off, float power)
		{
			if (!Tells) return;
			Out.Reset();
			Out.U8(2);
			// Clamped to the 0..4 range HolderWord.Read accepts, so an overlarge tug crosses as 4
			// instead of being refused by every client.
			new HolderWord { Attacker = attacker, Off = off, Power = Mathf.Clamp(power, 0f, 4f) }.Write(Out);
			Send(attacker);
		}

		/// <summary>The stuck blade pulled free.</summary>
		public static void Freed(uint attacker, bool off)
		{
			if (!Tells) return;
			Out.Reset();
			Out.U8(1);
			new HolderWord { Attacker = attacker, Off = off }.Write(Out);
			Send(attacker);
		}

		/// <summary>
		/// A bit caught in a shield (<see cref="Player.Shield.Caught"/>). The positions cross
		/// relative to the shield's anchor.
		/// </summary>
		public static void Bit(Player.MeleeWeapon weapon, Player.Shield shield, Vector2 point,
			Vector2 hilt, float angle, float seconds, Player.WoundKind kind)
		{
			if (!Tells || weapon == null || shield == null) return;
			var attacker = IdOf(weapon.player);
			var bearer = IdOf(shield.Owner);
			if (attacker == 0 || bearer == 0) return;
			// Point and hilt cross relative to the anchor, and BiteWord.Read refuses either one
			// beyond 8 units on an axis.
			var anchor = (Vector2)shield.transform.position;
			Out.Reset();
			Out.U8(3);
			new BiteWord
			{
				Attacker = attacker, Bearer = bearer, Off = weapon.InOffHand,
				Seconds = seconds, Kind = kind,
				Point = point - anchor, Hilt = hilt - anchor, Angle = angle,
			}.Write(Out);
			Send(bearer);
		}

		/// <summary>A shield torn where it stands.</summary>
		public static void Tore(Player.Shield shield, in Player.ShieldScar scar, int index, Vector2 toward)
		{
			var bearer = Tells && shield != null ? IdOf(shield.Owner) : 0;
			if (bearer == 0) return;
			Out.Reset();
			Out.U8(5);
			// 255 stands for a negative index and reads back as -1.
			new TearWord { Bearer = bearer, Index = index < 0 ? (byte)255 : (byte)index,
				Scar = scar, Toward = toward }.Write(Out);
			Send(bearer);
		}

		/// <summary>A shield breaking where it stands.</summary>
		public static void Broke(Player.Shield shield, Vector2 direction)
		{
			var bearer = Tells && shield != null ? IdOf(shield.Owner) : 0;
			if (bearer == 0) return;
			Out.Reset();
			Out.U8(4);
			new BreakWord { Bearer = bearer, Direction = direction }.Write(Out);
			Send(bearer);
		}

		/// <summary>
		/// A blade binding a haft (<see cref="Player.HaftBind"/>): the grip crosses the wire in the
		/// haft's own frame, so each machine places it through its own pose of the haft.
		/// </summary>
		public static void HaftBit(Player.MeleeWeapon edge, Player.MeleeWeapon haft, Vector2 hilt,
			float angle, float depth)
		{
			if (!Tells || edge == null || haft == null) return;
			var attacker = IdOf(edge.player);
			var holder = IdOf(haft.player);
			if (attacker == 0 || holder == 0) return;
			Out.Reset();
			Out.U8(6);
			new HaftWord
			{
				Attacker = attacker, Holder = holder, Off = edge.InOffHand,
				HaftOff = haft.InOffHand,
				Hilt = haft.transform.InverseTransformPoint(hilt),
				Angle = angle - haft.transform.eulerAngles.z, Depth = depth,
			}.Write(Out);
			Send(attacker);
		}

		/// <summary>A judged tug on a bound haft.</summary>
		public static void HaftTugged(uint attacker, bool off, byte side, float power)
		{
			if (!Tells || attacker == 0) return;
			Out.Reset();
			Out.U8(7);
			new HaftNewsWord { Attacker = attacker, Off = off, Side = side,
				Power = Mathf.Clamp(power, 0f, 4f) }.Write(Out);
			Send(attacker);
		}

		/// <summary>The bind failing: <paramref name="disarmed"/> names the side disarmed.</summary>
		public static void HaftFreed(uint attacker, bool off, byte disarmed)
		{
			if (!Tells || attacker == 0) return;
			Out.Reset();
			Out.U8(8);
			new HaftNewsWord { Attacker = attacker, Off = off, Side = disarmed }.Write(Out);
			Send(attacker);
		}

		/// <summary>A weapon worn: a chip or a cut.</summary>
		public static void Wore(Player.MeleeWeapon weapon, WearNews kind, float along, float amount)
		{
			var owner = Tells && weapon != null ? IdOf(weapon.player) : 0;
			if (owner == 0) return;
			Out.Reset();
			Out.U8(9);
			new WearWord { Owner = owner, Off = weapon.InOffHand, Kind = kind,
				Along = along, Amount = amount }.Write(Out);
			Send(owner);
		}

		/// <summary>A haft snapped.</summary>
		public static void Snapped(Player.MeleeWeapon weapon, int row, Vector2 toward, bool blade)
		{
			var owner = Tells && weapon != null ? IdOf(weapon.player) : 0;
			if (owner == 0) return;
			Out.Reset();
			Out.U8(10);
			new SnapWord { Owner = owner, Off = weapon.InOffHand, Blade = blade,
				Row = row, Toward = toward }.Write(Out);
			Send(owner);
		}

		/// <summary>Shields already reported worn.</summary>
		static readonly HashSet<Player.Shield> Said = new HashSet<Player.Shield>();

		/// <summary>
		/// A client asks the server to break a shield it sees worn: once per shield, again only after
		/// a request that failed.
		/// </summary>
		public static void Worn(Player.Shield shield)
		{
			if (shield == null || !Authority.IsClient || shield.Owner == null) return;
			var bearer = IdOf(shield.Owner);
			if (bearer == 0) return;
			// Past 64 entries, destroyed shields, which compare equal to null in Unity, are swept
			// out before the set grows further.
			if (Said.Count > 64) Said.RemoveWhere(s => s == null);
			if (!Said.Add(shield)) return;              // Already reported; the failed sends re-arm it below.
			var inventory = Player.CharacterInventory.Of(shield.Owner);
			var slot = inventory != null ? inventory.SlotOf(shield) : -1;
			Out.Reset();
			Out.U32(bearer);
			// A stowed shield is named by its slot. 255 means the one the bearer holds, which the
			// server finds through Shield.On.
			Out.U8(shield.Stowed && slot >= 0 ? (byte)slot : (byte)255);
			Requests.Send(105, Out, null, (Deny result, ref BitReader reply) => {
				// Any refusal re-arms the shield, so a later sighting can report it again.
				if (result != Deny.None) Said.Remove(shield);
			});
		}

		/// <summary>The server's answer to a worn-shield report: the shield breaks if the requester
		/// is its bearer, or stands near and the shield is worn.</summary>
		static Deny OnWorn(PlayerSlot who, ref BitReader args, BitWriter reply)
		{
			var bearerId = args.U32();
			var requestedSlot = args.U8();
			var requester = who?.Body;
			var bearer = NpcNet.CharacterOf(bearerId);
			// A requester without a body is also refused as gone.
			if (requester == null || bearer == null || !bearer.IsAlive) return Deny.Gone;
			var inventory = Player.CharacterInventory.Of(bearer);
			var shield = requestedSlot != 255
				? inventory != null ? inventory.InSlot(requestedSlot) as Player.Shield : null
				: Player.Shield.On(bearer);
			if (shield == null) return Deny.Gone;
			// The bearer may break his own shield with neither the distance check nor the wear
			// check.
			if (!ReferenceEquals(bearer, requester))
			{
				// Compared squared: 40 units apart is 1600.
				if (((Vector2)bearer.transform.position - (Vector2)requester.transform.position).sqrMagnitude
					> WornWithin * WornWithin)
					return Deny.TooFar;
				// The authority alone judges health.
				if (shield.Health > shield.toughness * WornAtMost) return Deny.NotAllowed;
			}
			shield.Break(-shield.Outward);
			return Deny.None;
		}

		static void OnHeard(uint tick, ref BitReader r)
		{
			// The kind byte is read before the client check, so a non-client still consumes it and
			// then ignores the word.
			var kind = (StuckNews)r.U8();
			if (!Authority.IsClient) return;
			Heard++;
			switch (kind)
			{
				case StuckNews.Lodge:
				{
					var w = LodgeWord.Read(ref r);
					var who = NpcNet.CharacterOf(w.Attacker);
					var whom = NpcNet.CharacterOf(w.Victim);
					var weapon = WeaponOf(who, w.Off);
					// A word naming a body, weapon or part this client cannot find is dropped
					// without error.
					var target = whom != null ? Player.Hurtbox.Find(whom, w.Part) : null;
					if (weapon != null && target != null)
						Player.StuckBlade.FromNet(weapon, target, whom, in w);
					break;
				}
				case StuckNews.Out:
				case StuckNews.Tug:
				{
					var h = HolderWord.Read(ref r);
					var stuck = WeaponOf(NpcNet.CharacterOf(h.Attacker), h.Off)?.Stuck;
					if (stuck == null) break;
					if (kind == StuckNews.Tug) stuck.TugHeard(h.Power);
					else stuck.OutHeard();
					break;
				}
				case StuckNews.Bite:
				{
					var b = BiteWord.Read(ref r);
					var who = NpcNet.CharacterOf(b.Attacker);
					var bearer = NpcNet.CharacterOf(b.Bearer);
					var weapon = WeaponOf(who, b.Off);
					var shield = bearer != null ? Player.Shield.On(bearer) : null;
					// Without the bearer's shield nothing is rebuilt. Without the weapon, the
					// shield still takes the bite.
					if (shield == null) break;
					var anchor = (Vector2)shield.transform.position;
					if (weapon != null)
					{
						weapon.Bitten(b.Seconds, anchor + b.Hilt, b.Angle, 0.08f);
						weapon.PinBite(shield.transform);
					}
					shield.Caught(who, anchor + b.Point, b.Seconds, b.Kind);
					break;
				}
				case StuckNews.Tear:
				{
					var t = TearWord.Read(ref r);
					var bearer = NpcNet.CharacterOf(t.Bearer);
					var shield = bearer != null ? Player.Shield.On(bearer) : null;
					// Turns 255 back into -1, mirroring Tore.
					shield?.TornThere(t.Scar, t.Index == 255 ? -1 : t.Index, t.Toward);
					break;
				}
				case StuckNews.Break:
				{
					var b = BreakWord.Read(ref r);
					var bearer = NpcNet.CharacterOf(b.Bearer);
					var shield = bearer != null ? Player.Shield.On(bearer) : null;
					shield?.BrokeThere(b.Direction);
					break;
				}
				case StuckNews.HaftBite:
				{
					var h = HaftWord.Read(ref r);
					var edge = WeaponOf(NpcNet.CharacterOf(h.Attacker), h.Off);
					var haft = WeaponOf(NpcNet.CharacterOf(h.Holder), h.HaftOff);
					Player.HaftBind.FromNet(edge, haft, h.Hilt, h.Angle, h.Depth);
					break;
				}
				case StuckNews.HaftTug:
				case StuckNews.HaftOut:
				{
					var nw = HaftNewsWord.Read(ref r);
					var bind = WeaponOf(NpcNet.CharacterOf(nw.Attacker), nw.Off)?.BoundBy;
					if (bind == null || bind.Edge == null) break;
					if (kind == StuckNews.HaftTug) bind.TugHeard(nw.Side, nw.Power);
					else bind.OutHeard();
					break;
				}
				case StuckNews.Wear:
				{
					var w = WearWord.Read(ref r);
					var weapon = WeaponOf(NpcNet.CharacterOf(w.Owner), w.Off);
					if (weapon == null) break;
					var wear = Player.WeaponWear.Of(weapon);
					// Any kind other than Chip is applied as a cut.
					if (w.Kind == WearNews.Chip) wear.Chip(w.Amount);
					else wear.Cut(w.Along, w.Amount);
					break;
				}
				case StuckNews.Snap:
				{
					var w = SnapWord.Read(ref r);
					Player.HaftBind.Broke(WeaponOf(NpcNet.CharacterOf(w.Owner), w.Off),
						w.Row, w.Toward, w.Blade);
					break;
				}
				default:
					// An unknown kind throws rather than guessing where the rest of the word lies.
					throw new WireException("Unknown stuck news " + (byte)kind);
			}
		}

		/// <summary>The weapon in a body's hand(s) — the main hand, or the shield hand's.</summary>
		static Player.MeleeWeapon WeaponOf(Player.Character body, bool off)
		{
			if (body == null) return null;
			// The main hand is read from the wielded weapon. The off hand is read from the
			// inventory's off-hand item.
			if (!off) return Player.ProceduralWeapon.Wielded(body) as Player.MeleeWeapon;
			var inventory = Player.CharacterInventory.Of(body);
			return inventory != null && inventory.OffHandHeld != null
				? inventory.OffHandHeld.Weapon as Player.MeleeWeapon : null;
		}
	}

	/// <summary>What one lodged word carries: the blade's rebuild and its harm.</summary>
	public struct LodgeWord
	{
		public uint Attacker;
		public uint Victim;
		public bool Off;
		public string Part;
		public bool Thrust;
		public bool Through;
		public bool Metal;
		public bool Dry;
		public bool FrontExit;
		public UnityEngine.Vector2 To;
		public UnityEngine.Vector2 Hole;
		public UnityEngine.Vector2 OutLocal;
		public UnityEngine.Vector2 Embed;
		public UnityEngine.Vector2 Stuck;
		public float ToAngle;
		public float Radius;
		public float OutDistance;
		public float HoldAt;
		public float Dealt;

		/// <summary>A part name's longest.</summary>
		public const int MostPart = 40;

		public void Write(BitWriter w)
		{
			w.U32(Attacker);
			w.U32(Victim);
			w.Bool(Off);
			// A null part crosses as an empty name, capped at MostPart characters.
			w.Str8(Part ?? "", MostPart);
			w.Bool(Thrust);
			w.Bool(Through);
			w.Bool(Metal);
			w.Bool(Dry);
			w.Bool(FrontExit);
			CombatCodec.Small(w, To);
			CombatCodec.Small(w, Hole);
			CombatCodec.Small(w, OutLocal);
			CombatCodec.Small(w, Embed);
			CombatCodec.Small(w, Stuck);
			w.F16(ToAngle);
			w.F16(Radius);
			w.F16(OutDistance);
			w.F16(HoldAt);
			w.F16(Dealt);
		}

		public static LodgeWord Read(ref BitReader r)
		{
			var w = new LodgeWord
			{
				Attacker = r.U32(), Victim = r.U32(), Off = r.Bool(), Part = r.Str8(MostPart),
				Thrust = r.Bool(), Through = r.Bool(), Metal = r.Bool(),
				Dry = r.Bool(), FrontExit = r.Bool(),
				To = CombatCodec.Small(ref r), Hole = CombatCodec.Small(ref r),
				OutLocal = CombatCodec.Small(ref r), Embed = CombatCodec.Small(ref r),
				Stuck = CombatCodec.Small(ref r),
				ToAngle = r.F16(), Radius = r.F16(),
				OutDistance = r.F16(), HoldAt = r.F16(), Dealt = r.F16(),
			};
			// The same rule on bodies that Lodged applies before sending.
			if (w.Attacker == 0 || w.Victim == 0 || w.Attacker == w.Victim)
				throw new WireException("Bad lodged bodies");
			if (!w.Sane()) throw new WireException("Bad lodged blade");
			return w;
		}

		/// <summary>
		/// Every figure within what its machine could ever write — vectors within ±8, half-floats clear
		/// of NaN and infinity — so a bad word is refused and the blade simply never lands.
		/// </summary>
		public bool Sane() => Sane(To) && Sane(Hole) && Sane(OutLocal) && Sane(Embed) && Sane(Stuck)
			&& Finite(ToAngle) && Radius >= 0f && Radius <= 1f
			&& Math.Abs(OutDistance) <= 8f && HoldAt >= 0f && HoldAt <= 8f && Finite(Dealt)
			&& Finite(HalfFloat.ToFloat(HalfFloat.FromFloat(Dealt)))
			&& Finite(HalfFloat.ToFloat(HalfFloat.FromFloat(ToAngle)));

		static bool Sane(UnityEngine.Vector2 v) => Math.Abs(v.x) <= 8f && Math.Abs(v.y) <= 8f;
		static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
	}

	/// <summary>
	/// What a holder-change word carries: who took the blade, which hand, and — for a tug — its power.
	/// <b>Validated where it is read, before anything writes the blade</b> (<see cref="Read"/>).
	/// </summary>
	public struct HolderWord
	{
		public uint Attacker;
		public bool Off;
		public float Power;

		public void Write(BitWriter w)
		{
			w.U32(Attacker);
			w.Bool(Off);
			w.F16(Power);
		}

		public static HolderWord Read(ref BitReader r)
		{
			var w = new HolderWord { Attacker = r.U32(), Off = r.Bool(), Power = r.F16() };
			// The negated test also refuses a NaN power.
			if (w.Attacker == 0 || !(w.Power >= 0f && w.Power <= 4f))
				throw new WireException("Bad stuck blade holder");
			return w;
		}
	}

	/// <summary>
	/// What a shield-bite word carries: the attacker, the bearer and which of the attacker's hands
	/// bit; how long the bite holds and the wound's kind; and the point and hilt relative to the
	/// shield's own anchor.
	/// </summary>
	public struct BiteWord
	{
		public uint Attacker;
		public uint Bearer;
		public bool Off;
		public float Seconds;
		public Player.WoundKind Kind;
		public UnityEngine.Vector2 Point;
		public UnityEngine.Vector2 Hilt;
		public float Angle;

		public void Write(BitWriter w)
		{
			w.U32(Attacker);
			w.U32(Bearer);
			w.Bool(Off);
			w.F16(Seconds);
			w.U8((byte) Kind);
			CombatCodec.Small(w, Point);
			CombatCodec.Small(w, Hilt);
			w.F16(Angle);
		}

		public static BiteWord Read(ref BitReader r)
		{
			var w = new BiteWord
			{
				Attacker = r.U32(), Bearer = r.U32(), Off = r.Bool(), Seconds = r.F16(),
				Kind = (Player.WoundKind) r.U8(),
				Point = CombatCodec.Small(ref r), Hilt = CombatCodec.Small(ref r),
				Angle = r.F16(),
			};
			// Seconds must lie in (0, 3], and NaN fails. A wound-kind byte outside the enum is
			// refused.
			if (w.Attacker == 0 || w.Bearer == 0 || w.Attacker == w.Bearer
				|| !(w.Seconds > 0f && w.Seconds <= 3f)
				|| !Enum.IsDefined(typeof(Player.WoundKind), w.Kind)
				|| float.IsNaN(w.Angle) || float.IsInfinity(w.Angle)
				|| !(Math.Abs(w.Point.x) <= 8f && Math.Abs(w.Point.y) <= 8f)
				|| !(Math.Abs(w.Hilt.x) <= 8f && Math.Abs(w.Hilt.y) <= 8f))
				throw new WireException("Bad bitten shield");
			return w;
		}
	}
}
