using System.Collections.Generic;
using Core;
using Environment;
using Law;
using Modes;
using Modes.Rp;
using Net;
using Net.Replication;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Saving;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using World;

namespace Player
{
	/// <summary>The gateways of the towns' own walls — and the men who mind them.</summary>
	/// <remarks>
	/// <para>Every walled town gets its widest castle-wall gate manned by the lawmen posted beside it. They bar the gate
	/// at night and lift it at dawn, unless a captain has given a standing order to keep it open, keep it barred or go
	/// back to the hours. A friend of the town, or a man with a safe conduct, who asks at a barred gate is let through.</para>
	/// <para>A second, inner gate is barred while the town's lawmen are being attacked and lifted again once the fight
	/// has gone quiet. The host decides everything; who keeps which gate and whether it is barred is sent to the
	/// clients, and the standing orders are saved with the game.</para>
	/// </remarks>
	public static class GateWarden
	{
		/// <summary>How long after the last blow the inner gate's alarm stands down.</summary>
		private const float AlarmQuiet = 90f;

		private const float FoeNear = 30f;

		/// <summary>How far from the outer gate a lawman is roused by a blow.</summary>
		private const float RouseWithin = 50f;

		/// <summary>How far a spare lawman is fetched from to work the inner gate when none of its own men can.</summary>
		private const float FetchWithin = 28f;

		/// <summary>How many attackers the alarm remembers at once; the oldest is dropped first.</summary>
		private const int MostFoes = 12;

		private static bool _alarmHooked;

		/// <summary>Requests a client sends about a man at a gate: asking to be let in, or showing a safe conduct.
		/// Answered by <see cref="OnAsk"/>.</summary>
		public const byte ReqOpen = 151, ReqConduct = 152;

		/// <summary>A standing order for a gate; the kind of order follows the man's network id.</summary>
		public const byte ReqOrder = 153;

		/// <summary>Who keeps which gate.</summary>
		public const byte EvWardens = 140;

		/// <summary>Barred or open, and which standing order the gate is under.</summary>
		public const byte EvState = 141;
		private static float _nextClient;

		/// <summary>The most wardens of one gate sent over the wire.</summary>
		private const int MostWardens = 32;

		private const string CastleName = "SasovCastle";

		/// <summary>How far from the castle a bailey may lie and still count as the castle's.</summary>
		private const float CastleReach = 160f;

		/// <summary>How near a lawman's home must be to a gate for him to keep it.</summary>
		private const float PostWithin = 8f;

		/// <summary>How near the gate a lawman must stand to be mustered.</summary>
		private const float BodyWithin = 16f;

		/// <summary>The least room that must be clear of strangers before a gate is barred.</summary>
		private const float ClearWithin = 1.8f;

		/// <summary>How long a man let in may take to pass, and how far past the middle of the gateway he must be seen
		/// on the far side before he counts as through.</summary>
		private const float PassFor = 60f, ThroughBy = 2.4f;

		/// <summary>Beyond this of the gate a man let in is gone.</summary>
		private const float GoneBy = 14f;

		private const float AtBar = 1.4f;
		private const float BarWork = 1.2f;
		private const float TendFor = 35f;
		private const float StillNear = 10f;
		private const float CallIn = 4f;
		public const float TalkReach = 3.5f;
		private const float Every = 0.5f;
		private const float WardensEvery = 3f;
		private const float LookEvery = 30f;

		private static float _nextLook;
		private static float _nextTick;
		private static float _nextWardens;
		private static bool _looked;
		private static bool _hooked;
		private static Runner _runner;

		/// <summary>The game's verdict on a stranger's business at a gate: <see langword="true"/> lets him be. Set by
		/// whoever owns it; <see langword="null"/> means no business excuses a stranger.</summary>
		public static System.Func<Character, string, bool> Business;

		private const string TalkName = "Gate Talk";

		public enum Ask : byte
		{
			/// <summary>A man asks to be let in.</summary>
			Open,

			/// <summary>A man shows a safe conduct to be let in.</summary>
			Conduct,

			/// <summary>The order "keep it open".</summary>
			KeepOpen,

			/// <summary>The order "keep it barred".</summary>
			Bar,

			/// <summary>The order "go back to the hours": the gate follows the town's clock again.</summary>
			KeepHours
		}

		public enum Order : byte
		{
			Hours,
			Open,
			Barred
		}

		/// <summary>The standing orders given for each gate, by gate key. Saved with the game.</summary>
		private static readonly Dictionary<ulong, Order> Orders = new Dictionary<ulong, Order>();

		/// <summary>What the host last sent about each gate's wardens, so an unchanged muster goes out once.</summary>
		private static readonly Dictionary<ulong, List<uint>> ToldIds = new Dictionary<ulong, List<uint>>();

		private static readonly List<uint> IdsNow = new List<uint>();

		/// <summary>On a client: the host's word on who keeps which gate.</summary>
		private static readonly Dictionary<ulong, (string faction, List<uint> ids)> ClientWardens = new Dictionary<ulong, (string faction, List<uint> ids)>();

		private static readonly Dictionary<ulong, (bool barred, Order order)> ClientGates = new Dictionary<ulong, (bool barred, Order order)>();
		private static readonly Dictionary<NpcBrain, ulong> ClientWardOf = new Dictionary<NpcBrain, ulong>();
		private static readonly List<NpcBrain> ClientGone = new List<NpcBrain>();
		private static readonly List<Kept> Gates = new List<Kept>();

		/// <summary>Which gate a man keeps.</summary>
		private static readonly Dictionary<NpcBrain, Kept> WardOf = new Dictionary<NpcBrain, Kept>();

		private static readonly List<NpcBrain> Was = new List<NpcBrain>();

		public sealed class Kept
		{
			public CastleWall wall;
			public CastleWall.Gate gate;
			public ulong key;
			public Vector2 middle, outward, along;
			public float width;
			public Rect box;
			public Order order;

			/// <summary>The wall's own bar at this gate, looked for by place.</summary>
			public GateBar bar;

			public float nextBarLook;

			/// <summary>Whether a bar log has been laid for this gate.</summary>
			public bool supplied;

			public NpcBrain doer;
			public float doerSince;
			public Vector2 tendTo;
			public bool shutByClock, hourTurned;
			public bool toldBarred;
			public Order toldOrder;
			public bool told;

			public bool Barred => gate != null && gate.Barred;

			/// <summary>The side the bar is hung from, as a direction out of the middle of the gate.</summary>
			public Vector2 BarWay => gate == null || gate.barFromInside ? -outward : outward;

			public Vector2 BarSpot => middle + BarWay * 1.5f;

			public bool OnBarSide(Vector2 at) => Vector2.Dot(at - middle, BarWay) > 0.2f;

			public bool InBailey(Vector2 at)
			{
				// The box is a cheap reject before the polygon tests.
				if (!box.Contains(at)) return false;
				foreach (Vector2[] polygon in baileys)
				{
					if (Holds(polygon, at)) return true;
				}

				return false;
			}

			public string faction = "sasov";

			/// <summary>Every bailey outline this gate belongs to.</summary>
			public readonly List<Vector2[]> baileys = new List<Vector2[]>();

			/// <summary>The men let through, and which side of the gate each stood on when let in.</summary>
			public readonly List<Passer> passers = new List<Passer>();

			public readonly List<NpcBrain> wardens = new List<NpcBrain>();
			public float workAt = -1f;
		}

		public struct Passer
		{
			public Character who;
			public float side;
			public float until;
		}

		private sealed class Runner : MonoBehaviour
		{
			private void Update()
			{
				if (!On) return;
				float t = Time.time;
				// Until a gate is found, Look is retried every LookEvery seconds.
				if (!_looked && t >= _nextLook) Look();
				ClientTick();
				// Clients run only ClientTick. Gates are worked by the deciding side alone.
				if (!Authority.Decides || t < _nextTick) return;

				// Gates are worked every Every seconds, and mustered only every WardensEvery.
				_nextTick = t + Every;
				bool muster = t >= _nextWardens;
				if (muster) _nextWardens = t + WardensEvery;
				// Walked backwards so gates whose wall is destroyed can be removed in place.
				for (int i = Gates.Count - 1; i >= 0; i--)
				{
					Kept kept = Gates[i];
					if (kept.wall == null)
					{
						Gates.RemoveAt(i);
						// Losing a gate's wall sends the town to be looked for again.
						_looked = false;
						continue;
					}

					if (muster) Muster(kept);
					Keep(kept, t);
					TellIfChanged(kept);
				}

				KeepInners(t, muster);
			}
		}

		public static bool On => Modes.GameModes.Current is RpMode;

		private sealed class Inner
		{
			public Kept outer, gate;
			public Vector2 fromWay;
			public bool alarmed, ours;
			public float lastBlow = -1f;
			public readonly List<Character> foes = new List<Character>();
		}
		private static readonly List<Inner> Inners = new List<Inner>();

		sealed class Section : IStoreSection
		{
			public string Key => "gatewardens";

			public JToken Capture()
			{
				JObject orders = null;
				foreach (var saved in Orders)
				{
					// Hours is the default and is not written, and with no other orders the whole
					// section is null. Keys are the gate key as a decimal string.
					if (saved.Value != Order.Hours) (orders ??= new JObject())[saved.Key.ToString()] = (int) saved.Value;
				}

				return orders == null ? null : new JObject { ["orders"] = orders };
			}

			public void Restore(JToken data, int phase)
			{
				// Orders are restored in phase 0 only.
				if (phase != 0) return;
				Orders.Clear();
				if (data?["orders"] is JObject orders)
				{
					foreach (var entry in orders)
					{
						if (ulong.TryParse(entry.Key, out ulong key) && entry.Value.Type == JTokenType.Integer)
							Orders[key] = (Order) Mathf.Clamp((int) entry.Value, 0, (int) Order.Barred);
					}
				}

				// Gates already found take the restored orders at once.
				foreach (Kept kept in Gates) kept.order = SavedOrder(kept.key);
			}
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void BootAlarm()
		{
			// Keeps the damage handler from being subscribed twice.
			if (_alarmHooked) return;
			_alarmHooked = true;
			Damagable.AnyDamaged += OnDamaged;
		}

		/// <summary>
		/// SubsystemRegistration runs before BeforeSceneLoad, so these flags are cleared before the
		/// hooks check them.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetAlarm()
		{
			Inners.Clear();
			_alarmHooked = false;
		}

		private static void ForgetInners()
		{
			// Doers are released before the inner gates are forgotten, so no one is left tending.
			foreach (Inner inner in Inners) LetGo(inner.gate);
			Inners.Clear();
		}

		public static bool Alarmed(string faction)
		{
			foreach (var inner in Inners)
				if (inner.outer.faction == faction && inner.alarmed) return true;
			return false;
		}

		/// <summary>Finds the widest other gate that has a bailey on both sides of it, and makes it the outer gate's
		/// inner gate.</summary>
		private static void LookInner(Kept outer, List<CastleWall> walls, List<Vector2[]> baileys)
		{
			Inner picked = null;
			var best = 0f;
			foreach (CastleWall castle in walls)
			{
				if (castle == null || !castle.TryGetComponent(out UnityEngine.Splines.SplineContainer ring) || ring.Splines.Count == 0) continue;
				var gates = castle.BuiltGates.Count > 0 ? castle.BuiltGates : castle.gates;
				foreach (CastleWall.Gate gate in gates)
				{
					// Only a gate wider than the best so far replaces it, so on a tie the first
					// one found stays.
					if (gate == null || gate == outer.gate || gate.width <= best) continue;

					var at = ring.EvaluatePosition(0, Mathf.Clamp01(gate.at));
					var tangent = ring.EvaluateTangent(0, Mathf.Clamp01(gate.at));
					var middle = new Vector2(at.x, at.y);
					var along = new Vector2(tangent.x, tangent.y);
					if (along.sqrMagnitude < 1e-6f) continue;
					// A gate within 2 units of the outer gate's middle is not taken as the inner
					// gate.
					if ((middle - outer.middle).sqrMagnitude < 4f) continue;

					along.Normalize();
					var across = new Vector2(-along.y, along.x);
					var probeA = middle + across * 3f;
					var probeB = middle - across * 3f;
					int insideA = Count(baileys, probeA), insideB = Count(baileys, probeB);
					// An inner gate must have bailey on both sides, unlike the outer gate at 1001.
					if (insideA == 0 || insideB == 0) continue;

					bool floorA = CastleAlarm.FirstIsInner(insideA, insideB, Vector2.Distance(probeA, outer.middle), Vector2.Distance(probeB, outer.middle));
					Vector2 inward = floorA ? -across : across;
					var ofLife = castle.battlements == CastleWall.Side.Both ? across
						: castle.battlements == CastleWall.Side.Right ? -across : inward;

					best = gate.width;
					picked = new Inner
					{
						outer = outer,
						fromWay = inward,
						gate = new Kept
						{
							wall = castle,
							gate = gate,
							middle = middle,
							along = along,
							outward = ofLife,
							width = gate.width,
							key = Gateways.KeyAt(middle)!.Value,
							faction = outer.faction,
						},
					};
				}
			}

			if (picked == null) return;

			picked.gate.baileys.AddRange(baileys);
			// The inner gate shares the outer gate's box, so the same bailey bounds apply.
			picked.gate.box = outer.box;
			Hang(picked.gate);
			Inners.Add(picked);
		}

		public static bool UpOnWalls(NpcBrain brain) =>
			brain != null && Platform.At(brain.LeashHome) != null;

		/// <summary>How many of the given outlines the point stands in.</summary>
		private static int Count(List<Vector2[]> polygons, Vector2 at)
		{
			var inside = 0;
			foreach (Vector2[] polygon in polygons)
				{ if (Holds(polygon, at)) inside++; }
			return inside;
		}

		/// <summary>Raises the inner gate's alarm when a lawman of the town is hurt.</summary>
		private static void OnDamaged(Damagable hurt, Character attacker, float damage)
		{
			if (Inners.Count == 0 || hurt == null || attacker == null || !On || !Authority.Decides) return;
			if (!(hurt.Owner is NpcBrain man) || man == attacker || !man.IsLawman) return;

			var attackerMan = attacker as NpcBrain;
			bool attackerIsLawman = attackerMan != null && attackerMan.IsLawman;
			float now = Time.time;
			foreach (Inner inner in Inners)
			{
				var outer = inner.outer;
				// 64 is PostWithin squared: a lawman counts if his home is within 8 of the outer
				// gate or he is mustered there.
				if (CastleAlarm.Counts((man.LeashHome - outer.middle).sqrMagnitude <= 64f || outer.wardens.Contains(man), attackerIsLawman, Spar.Between(man, attacker)))
					Raise(inner, attacker, now);
			}
		}

		private static void Raise(Inner inner, Character foe, float now)
		{
			inner.lastBlow = now;

			if (foe != null && !inner.foes.Contains(foe))
			{
				// At most MostFoes are held. A thirteenth attacker drops the one remembered
				// longest.
				if (inner.foes.Count >= MostFoes) inner.foes.RemoveAt(0);
				inner.foes.Add(foe);
			}

			if (!inner.alarmed)
			{
				inner.alarmed = true;
				// A bar dropped for the alarm counts as ours only once InnerDone has set it.
				inner.ours = false;
				// The alarm announces only if it actually has to bar: hourTurned is set only when
				// the inner gate stood open as the alarm rose.
				inner.gate.hourTurned = !inner.gate.Barred;
			}

			Rouse(inner, foe);
		}

		/// <summary>Alerts every free lawman near the outer gate and inside the town to the attacker.</summary>
		private static void Rouse(Inner inner, Character foe)
		{
			if (foe == null || !foe.IsAlive) return;

			var roster = Character.All;
			const float reach = RouseWithin;
			const float limit = reach * reach;
			for (var i = 0; i < roster.Count; i++)
			{
				if (!(roster[i] is NpcBrain man) || !man.IsLawman || !man.IsAlive || man.Asleep || man.Target != null || man.IsScripted || man.standingHeight < 0.5f) continue;
				if (((Vector2) man.transform.position - inner.outer.middle).sqrMagnitude > limit || !inner.outer.box.Contains(man.transform.position)) continue;
				man.Alert(foe);
			}
		}

		private static void KeepInners(float now, bool wardens)
		{
			for (var i = Inners.Count - 1; i >= 0; i--)
			{
				Inner inner = Inners[i];
				// An inner gate is dropped with its wall, or once its outer gate is no longer
				// kept.
				if (inner.gate.wall == null || !Gates.Contains(inner.outer))
				{
					LetGo(inner.gate);
					Inners.RemoveAt(i);
					continue;
				}

				if (wardens) MusterInner(inner);
				Calm(inner, now);
				KeepInner(inner, now);
			}
		}

		/// <summary>Keeps the alarm up while an attacker is still standing near the gate or in the town, and stands it
		/// down once it has been quiet long enough.</summary>
		private static void Calm(Inner inner, float now)
		{
			if (!inner.alarmed) return;

			for (var i = inner.foes.Count - 1; i >= 0; i--)
			{
				Character man = inner.foes[i];
				if (man == null || !man.IsAlive || man.IsDown) { inner.foes.RemoveAt(i); continue; }

				Vector2 there = man.transform.position;
				// 900 is FoeNear squared. A living foe within 30 of the outer gate, or anywhere in
				// the bailey, keeps the alarm fresh.
				if ((there - inner.outer.middle).sqrMagnitude < 900f || inner.outer.InBailey(there)) inner.lastBlow = now;
			}

			if (CastleAlarm.Over(inner.alarmed, now, inner.lastBlow, AlarmQuiet))
			{
				inner.alarmed = false;
				inner.foes.Clear();
				// After the alarm, the lift is announced only if the alarm's own bar is still ours
				// to lift.
				inner.gate.hourTurned = inner.ours;
			}
		}

		/// <summary>The men standing at the inner gate, gathered afresh; if the gate needs working and none of them can,
		/// the nearest free lawman on the bar side is fetched.</summary>
		private static void MusterInner(Inner inner)
		{
			Kept kept = inner.gate;
			kept.wardens.Clear();

			var roster = Character.All;
			const float post = PostWithin * PostWithin, body = BodyWithin * BodyWithin;
			for (var i = 0; i < roster.Count; i++)
			{
				if (!(roster[i] is NpcBrain man) || !man.IsLawman || !man.IsAlive || man.Asleep) continue;
				if ((man.LeashHome - kept.middle).sqrMagnitude > post) continue;
				if (((Vector2) man.transform.position - kept.middle).sqrMagnitude > body || UpOnWalls(man)) continue;

				kept.wardens.Add(man);
			}

			// Work is needed only when an alarm finds the gate open, or a quiet gate is still
			// barred by the alarm. Otherwise no spare is fetched.
			if (!(inner.alarmed ? !kept.Barred : inner.ours && kept.Barred)) return;

			foreach (NpcBrain man in kept.wardens)
			{
				if (Able(man)) return;
			}

			NpcBrain spare = null;
			var closest = FetchWithin * FetchWithin;
			for (var i = 0; i < roster.Count; i++)
			{
				if (!(roster[i] is NpcBrain man) || !man.IsLawman || !Able(man) || man.standingHeight > 0.3f) continue;

				Vector2 at = man.transform.position;
				var distance = (at - kept.middle).sqrMagnitude;
				if (distance < closest && kept.OnBarSide(at))
				{
					closest = distance;
					spare = man;
				}
			}

			if (spare != null) kept.wardens.Add(spare);
		}

		private static void KeepInner(Inner inner, float now)
		{
			Kept kept = inner.gate;
			// A gate neither alarmed nor barred by the alarm is left as found, so a bar put up by
			// other means is not lifted here.
			if (!inner.alarmed && !inner.ours)
			{
				LetGo(kept);
				return;
			}

			bool barred = inner.alarmed;
			if (barred == kept.Barred)
			{
				LetGo(kept);
				if (barred)
				{
					Supply(kept, now);
					return;
				}

				kept.supplied = false;
				inner.ours = false;
				return;
			}

			// Only dropping the bar needs the gateway clear. Lifting goes ahead with people in it.
			if (barred && !Clear(kept)) return;

			bool barredNow = kept.Barred;
			NpcBrain doer = Doer(kept, barredNow);
			if (doer == null)
			{
				LetGo(kept);
				return;
			}

			if (kept.doer != doer)
			{
				LetGo(kept);
				kept.doer = doer;
				kept.doerSince = now;
				kept.workAt = -1f;
				kept.tendTo = Placed(kept.BarSpot);
			}

			Vector2 at = doer.transform.position;
			// Lifting from the wrong side waits CallIn seconds, then the change is made anyway so
			// the gate cannot stay stuck.
			if (barredNow && !kept.OnBarSide(at))
			{
				if (now - kept.doerSince >= CallIn) InnerDone(inner, barred);
				return;
			}

			var nearest = Mathf.Min(Vector2.Distance(at, kept.BarSpot), Vector2.Distance(at, kept.tendTo));
			if (nearest <= AtBar)
			{
				doer.DoneTending();
				// Reaching the bar starts a BarWork timer. The change lands on a later tick, about
				// 1.2 s on.
				if (kept.workAt < 0f) { kept.workAt = now + BarWork; return; }

				if (now >= kept.workAt) InnerDone(inner, barred);
				return;
			}

			// After TendFor seconds, a man within StillNear finishes the job. Otherwise he is
			// released and a doer is chosen afresh next tick.
			if (now - kept.doerSince > TendFor)
			{
				if (nearest < StillNear) { InnerDone(inner, barred); return; }

				LetGo(kept);
				return;
			}

			// The order is given again only if he is not already heading there, so his path is not
			// restarted every tick.
			if (!doer.TendingGate(kept.tendTo)) doer.TendGate(kept.tendTo);
		}

		private static void InnerDone(Inner inner, bool barred)
		{
			Kept kept = inner.gate;
			NpcBrain doer = kept.doer;
			kept.gate.Barred = barred;
			inner.ours = barred;
			if (kept.hourTurned && doer != null)
				doer.SayAtGate(barred ? "gate_alarm_bar" : "gate_alarm_lift");
			kept.hourTurned = false;
			if (!barred) kept.supplied = false;
			LetGo(kept);
		}

		/// <summary>The men standing at this gate, gathered by the gate rather than remembered, so one who is killed or
		/// drifts off is simply no longer here.</summary>
		private static void Muster(Kept kept)
		{
			// Was holds last muster's men, so only newcomers are seated and only those who left
			// are unseated.
			Was.Clear();
			Was.AddRange(kept.wardens);
			kept.wardens.Clear();

			var roster = Character.All;
			const float post = PostWithin * PostWithin, body = BodyWithin * BodyWithin;
			for (var i = 0; i < roster.Count; i++)
			{
				if (!(roster[i] is NpcBrain man) || !man.IsLawman || !man.IsAlive || man.Asleep) continue;
				if ((man.LeashHome - kept.middle).sqrMagnitude > post) continue;
				if (((Vector2) man.transform.position - kept.middle).sqrMagnitude > body || UpOnWalls(man)) continue;

				kept.wardens.Add(man);
				WardOf[man] = kept;

				if (!Was.Contains(man)) Seat(man);
			}

			for (var i = 0; i < Was.Count; i++)
			{
				NpcBrain man = Was[i];
				if (kept.wardens.Contains(man)) continue;

				// WardOf is cleared only if the man was still mapped to this gate, not to another.
				if (man != null && WardOf.TryGetValue(man, out Kept keeps) && keeps == kept) WardOf.Remove(man);
				Unseat(man);
			}

			Was.Clear();
			TellWardens(kept);
		}

		private static void Keep(Kept kept, float now)
		{
			Through(kept, now);
			var shut = ShutAt(Justice.Hour);
			if (shut != kept.shutByClock)
			{
				kept.shutByClock = shut;
				// told is false until the gate's state has first gone out, so the first clock
				// reading after a gate is found is not announced.
				kept.hourTurned = kept.told;
			}

			// A man still passing keeps the gate open over any order or hour. Order.Open never
			// bars, Order.Barred always bars, and Hours follows the clock.
			bool barred = kept.passers.Count <= 0 && kept.order != Order.Open && (kept.order == Order.Barred || shut);
			if (barred == kept.Barred)
			{
				LetGo(kept);
				if (barred) Supply(kept, now); else kept.supplied = false;
				return;
			}

			if (barred && !Clear(kept)) return;

			bool barredNow = kept.Barred;
			NpcBrain doer = Doer(kept, barredNow);
			if (doer == null)
			{
				LetGo(kept);
				return;
			}

			if (kept.doer != doer)
			{
				LetGo(kept);
				kept.doer = doer;
				kept.doerSince = now;
				kept.workAt = -1f;
				kept.tendTo = Placed(kept.BarSpot);
			}

			Vector2 at = doer.transform.position;

			// A man lifting a bar has to stand on the side it hangs from.
			if (barredNow && !kept.OnBarSide(at))
			{
				if (now - kept.doerSince >= CallIn) Done(kept, barred);
				return;
			}

			var nearest = Mathf.Min(Vector2.Distance(at, kept.BarSpot), Vector2.Distance(at, kept.tendTo));
			if (nearest <= AtBar)
			{
				doer.DoneTending();
				if (kept.workAt < 0f) { kept.workAt = now + BarWork; return; }

				if (now >= kept.workAt) Done(kept, barred);
				return;
			}

			if (now - kept.doerSince > TendFor)
			{
				if (nearest < StillNear) { Done(kept, barred); return; }

				LetGo(kept);
				return;
			}

			if (!doer.TendingGate(kept.tendTo)) doer.TendGate(kept.tendTo);
		}

		private static void Done(Kept kept, bool barred)
		{
			NpcBrain doer = kept.doer;
			kept.gate.Barred = barred;
			// Only the change of the hour is announced, not a standing order or a man let through.
			if (kept.hourTurned && kept.order == Order.Hours && kept.passers.Count == 0 && doer != null)
				doer.SayAtGate(barred ? "gate_bar" : "gate_lift");
			kept.hourTurned = false;
			LetGo(kept);
			TellIfChanged(kept);
		}

		private static void LetGo(Kept kept)
		{
			if (kept.doer != null) kept.doer.DoneTending();
			kept.doer = null;
			kept.workAt = -1f;
		}

		private static NpcBrain Doer(Kept kept, bool barredNow)
		{
			// The current doer is kept while he is still able and still mustered, so the job does
			// not switch hands between ticks.
			if (kept.doer != null && Able(kept.doer) && kept.wardens.Contains(kept.doer)) return kept.doer;

			NpcBrain pick = null;
			var best = float.MaxValue;
			foreach (NpcBrain man in kept.wardens)
			{
				if (!Able(man)) continue;

				var at = (Vector2) man.transform.position;
				// On a barred gate, a man on the wrong side costs 100 extra, so anyone on the bar
				// side is preferred.
				var cost = Vector2.Distance(at, kept.BarSpot) + (barredNow && !kept.OnBarSide(at) ? 100f : 0f);
				if (cost < best) { best = cost; pick = man; }
			}

			return pick;
		}

		private static bool Able(NpcBrain w) => w != null && w.IsAlive && !w.Downed && !w.Engaged && !w.Asleep && !w.IsScripted;

		/// <summary>Nothing but the men standing here may be in the way of the bar when it goes up.</summary>
		private static bool Clear(Kept kept)
		{
			var roster = Character.All;
			// The clear radius grows with the gate: width 5 gives max(1.8, 2.5 + 0.6) = 3.1.
			var limit = Mathf.Max(ClearWithin, kept.width * 0.5f + 0.6f);
			for (var i = 0; i < roster.Count; i++)
			{
				Character who = roster[i];
				if (who == null || !who.IsAlive) continue;

				if (((Vector2) who.transform.position - kept.middle).sqrMagnitude >= limit * limit) continue;
				// Any living character inside the radius who is not a warden of this gate, player
				// or not, holds off the bar.
				if (!(who is NpcBrain brain) || !kept.wardens.Contains(brain)) return false;
			}

			return true;
		}

		private static void Supply(Kept kept, float now)
		{
			if (kept.supplied) return;

			if (kept.bar == null && now >= kept.nextBarLook)
			{
				// A missing bar is looked for again at most every five seconds.
				kept.nextBarLook = now + 5f;
				kept.bar = BarOf(kept);
			}

			GateRecord record = kept.bar != null ? kept.bar.Record : null;
			// A log is laid at most once while barred. supplied is reset whenever the gate is
			// found open, and no log is laid without a warden present.
			if (record == null || record.hasLog || record.gone || record.AnySmashed || kept.wardens.Count == 0) return;

			kept.supplied = true;
			BarLogs.Lay(kept.bar.Fallen, false);
		}

		private static GateBar BarOf(Kept kept)
		{
			GateBar found = null;
			// 25 is a squared distance: a bar more than 5 units from the gate middle is not this
			// gate's.
			var best = 25f;
			foreach (GateBar bar in kept.wall.GetComponentsInChildren<GateBar>(true))
			{
				var d = ((Vector2) bar.transform.position - kept.middle).sqrMagnitude;
				if (d < best) { best = d; found = bar; }
			}

			return found;
		}

		private static void Through(Kept kept, float now)
		{
			for (var i = kept.passers.Count - 1; i >= 0; i--)
			{
				Passer p = kept.passers[i];
				bool expired = p.who == null || !p.who.IsAlive || now > p.until;
				if (!expired)
				{
					Vector2 offset = (Vector2) p.who.transform.position - kept.middle;
					float depth = Vector2.Dot(offset, kept.outward);
					// A man counts as through once he stands more than ThroughBy on the other side
					// from where he was let in, or is farther than GoneBy from the middle.
					expired = Mathf.Sign(depth) != Mathf.Sign(p.side) && Mathf.Abs(depth) > ThroughBy
						|| offset.sqrMagnitude > GoneBy * GoneBy;
				}

				if (expired) kept.passers.RemoveAt(i);
			}
		}

		private static Vector2 Placed(Vector2 at) =>
			NavPath.TryPlaceOnMesh(at, out Vector2 nearest, 1.5f) ? nearest : at;

		public static bool Watches(NpcBrain npc, string faction)
		{
			if (npc == null || faction == null || !npc.IsLawman) return false;

			foreach (Kept kept in Gates)
			{
				if (kept.faction != faction) continue;
				if (kept.wardens.Contains(npc) || kept.InBailey(npc.transform.position)) return true;
			}

			return false;
		}

		public static bool PastGate(Vector2 at, string faction, float margin)
		{
			foreach (Kept kept in Gates)
			{
				if (kept.faction != faction) continue;
				// Any bailey of the faction, or a point within margin of its gate, is not past. A
				// faction with no gates is always past.
				if (kept.InBailey(at) || (at - kept.middle).sqrMagnitude < margin * margin) return false;
			}

			return true;
		}

		public static bool GateOf(string faction, out Vector2 middle)
		{
			foreach (Kept kept in Gates)
			{
				if (kept.faction != faction) continue;
				middle = kept.middle;
				return true;
			}

			middle = default;
			return false;
		}

		public static bool Friend(Character who, string faction)
		{
			string from = who != null ? FactionQuery.FactionOf(who) : null;
			return from != null && FactionQuery.Allied.Invoke(from, faction);
		}

		/// <summary>Whether the wall is barred at a given hour.</summary>
		public static bool ShutAt(float hour)
		{
			WorldClock clock = WorldClock.Instance;
			var dusk = clock != null ? Mathf.Lerp(clock.duskStart, clock.nightStart, 0.5f) : 18f;
			var dawn = clock != null ? Mathf.Lerp(clock.dawnStart, clock.dayStart, 0.5f) : 6f;
			// Dusk and dawn are midpoints of the clock's spans; with duskStart 17 and nightStart
			// 19, dusk is 18. When dusk is after dawn the shut span wraps midnight: with 18 and 6
			// the gate is shut from 18 on and before 6.
			return dusk <= dawn ? hour >= dusk && hour < dawn : hour >= dusk || hour < dawn;
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void Boot()
		{
			if (_hooked) return;
			_hooked = true;
			SceneManager.sceneLoaded += OnSceneLoaded;
			Stores.Register(new Section());
			BootNet();
		}

		private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
		{
			// Additively loaded scenes leave the gates as they are.
			if (mode != LoadSceneMode.Single) return;

			Forget();
			EnsureRunner();
			if (On) Look();
		}

		private static void Forget()
		{
			foreach (Kept kept in Gates)
			{
				foreach (NpcBrain man in kept.wardens) Unseat(man);
			}

			ForgetInners();
			Gates.Clear();
			WardOf.Clear();
			_looked = false;
			_nextLook = 0f;
		}

		private static void EnsureRunner()
		{
			if (_runner != null) return;

			// The runner outlives scene loads, and EnsureRunner reuses it.
			var host = new GameObject("Gate Warden") { hideFlags = HideFlags.HideAndDontSave };
			Object.DontDestroyOnLoad(host);
			_runner = host.AddComponent<Runner>();
		}

		public static Kept WardedBy(NpcBrain brain) =>
			brain != null && WardOf.TryGetValue(brain, out Kept kept) ? kept : null;

		public static bool InBailey(Vector2 at, out string faction)
		{
			foreach (Kept kept in Gates)
			{
				if (!kept.InBailey(at)) continue;
				faction = kept.faction;
				return true;
			}

			faction = null;
			return false;
		}

		public static bool Belongs(Character who, string faction) =>
			faction != null && FactionQuery.IsMember(who, faction);

		/// <summary>Whether a player standing in a town's bailey has no right to be there: not a member, not a friend,
		/// without a safe conduct and without business the game accepts.</summary>
		public static bool Stranger(Character who, Vector2 at, out string faction)
		{
			faction = null;
			if (!(who is PlayerMovement) || !who.IsAlive || !InBailey(at, out faction)) return false;

			// A player in a bailey is a stranger only if he is not a member, not a friend, has no
			// safe conduct, and no Business accepts him.
			return !Belongs(who, faction) && !Friend(who, faction) && !FactionQuery.HasSafeConduct.Invoke(who, faction)
				&& (Business == null || !Business.Invoke(who, faction));
		}

		private static void Look()
		{
			_nextLook = Time.time + LookEvery;
			var castle = GameObject.Find(CastleName);
			if (castle == null) return;

			var origin = (Vector2) castle.transform.position;
			var baileys = new List<Vector2[]>();
			var walls = new List<CastleWall>();
			foreach (CastleArea area in CastleArea.All)
			{
				if (area == null) continue;
				if (((Vector2) area.transform.position - origin).sqrMagnitude > CastleReach * CastleReach) continue;

				Vector2[] outline = Outline(area);
				if (outline == null) continue;

				baileys.Add(outline);
				foreach (CastleWall wall in area.walls)
				{
					if (wall != null && !walls.Contains(wall)) walls.Add(wall);
				}
			}

			if (baileys.Count == 0) return;

			Kept picked = null;
			foreach (CastleWall castle0 in walls)
			{
				if (!castle0.TryGetComponent(out UnityEngine.Splines.SplineContainer ring) || ring.Splines.Count == 0) continue;
				var gates = castle0.BuiltGates.Count > 0 ? castle0.BuiltGates : castle0.gates;
				foreach (CastleWall.Gate gate in gates)
				{
					if (gate == null) continue;
					// The widest gate wins; on equal widths the first one found is kept.
					if (picked != null && gate.width <= picked.width) continue;

					var at = ring.EvaluatePosition(0, Mathf.Clamp01(gate.at));
					var tangent = ring.EvaluateTangent(0, Mathf.Clamp01(gate.at));
					var middle = new Vector2(at.x, at.y);
					var along = new Vector2(tangent.x, tangent.y);
					if (along.sqrMagnitude < 1e-6f) continue;

					along.Normalize();
					var across = new Vector2(-along.y, along.x);

					// The probes stand 3 units either side of the wall line.
					bool insideA = InAny(baileys, middle + across * 3f);
					bool insideB = InAny(baileys, middle - across * 3f);
					if (insideA == insideB) continue; // both, or neither: not a gate out of the town

					picked = new Kept
					{
						wall = castle0,
						gate = gate,
						middle = middle,
						along = along,
						outward = insideA ? -across : across,
						width = gate.width,
						key = Gateways.KeyAt(middle)!.Value,
					};
				}
			}

			if (picked == null) return;

			picked.baileys.AddRange(baileys);
			picked.box = Box(baileys);
			picked.order = SavedOrder(picked.key);
			Hang(picked);
			Gates.Add(picked);
			LookInner(picked, walls, baileys);
			_looked = true;
		}

		/// <summary>Hangs braced outer doors with a bar on the inside on a gate that has none, and re-renders the wall
		/// if the gate is already built.</summary>
		private static void Hang(Kept kept)
		{
			// Gates that already have doors are left as they are.
			if (kept.gate.doors != CastleWall.GateDoors.None) return;

			kept.gate.doors = CastleWall.GateDoors.Outer;
			kept.gate.doorStyle = Fence.DoorStyle.Braced;
			kept.gate.barFromInside = true;

			// A gate not yet built takes the doors when it is built, so only a built one is
			// re-rendered.
			foreach (CastleWall.Gate built in kept.wall.BuiltGates)
			{
				if (built != kept.gate) continue;
				kept.wall.RenderAgain();
				return;
			}
		}

		private static Vector2[] Outline(CastleArea area)
		{
			// A ring needs at least three knots to outline a bailey.
			if (!area.TryGetComponent(out UnityEngine.Splines.SplineContainer ring) || ring.Splines.Count == 0 || ring.Spline.Count < 3) return null;

			// Spline 0 is sampled at 48 evenly spaced points.
			const int points = 48;
			var outline = new Vector2[points];
			for (var i = 0; i < points; i++)
			{
				float3 at = ring.EvaluatePosition(0, i / (float) points);
				outline[i] = new Vector2(at.x, at.y);
			}

			return outline;
		}

		private static Rect Box(List<Vector2[]> polygons)
		{
			Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
			foreach (Vector2[] polygon in polygons)
			{
				foreach (Vector2 point in polygon)
				{
					min = Vector2.Min(min, point);
					max = Vector2.Max(max, point);
				}
			}

			// The box is padded 1 unit on each side.
			return Rect.MinMaxRect(min.x - 1f, min.y - 1f, max.x + 1f, max.y + 1f);
		}

		private static bool InAny(List<Vector2[]> polygons, Vector2 at)
		{
			foreach (Vector2[] polygon in polygons)
			{
				if (Holds(polygon, at)) return true;
			}

			return false;
		}

		private static bool Holds(Vector2[] polygon, Vector2 at)
		{
			var inside = false;
			for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
			{
				Vector2 a = polygon[i], b = polygon[j];
				// Even-odd ray cast: each edge crossing a horizontal ray to the right of the point
				// flips the answer. The first test ensures a.y and b.y differ, so the division
				// never divides by zero.
				if (a.y > at.y != b.y > at.y && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
			}

			return inside;
		}

		private static void TellWardens(Kept kept)
		{
			if (!Authority.Online || !Authority.Decides) return;

			IdsNow.Clear();
			foreach (NpcBrain man in kept.wardens)
			{
				NetId id = NetEntities.IdOf(man.gameObject);
				// One warden without a net id stops the whole send. The next muster, three seconds
				// later, tries again.
				if (id.IsNone) return;
				// Capped at MostWardens because clients drop any list longer than that.
				if (IdsNow.Count < MostWardens) IdsNow.Add(id.Value);
			}

			// The comparison ignores order, so the same men mustered in another order are not sent
			// again.
			if (ToldIds.TryGetValue(kept.key, out List<uint> told) && Same(told, IdsNow)) return;

			// Stored as a copy because IdsNow is reused on every call.
			ToldIds[kept.key] = new List<uint>(IdsNow);
			BitWriter w = WriteWardens(kept.key, kept.faction, IdsNow);
			NetEvents.ToAll(EvWardens, w);
			w.Return();
		}

		private static bool Same(List<uint> a, List<uint> b)
		{
			if (a.Count != b.Count) return false;
			foreach (uint id in a) { if (!b.Contains(id)) return false; }
			return true;
		}

		private static BitWriter WriteWardens(ulong key, string faction, List<uint> ids)
		{
			BitWriter w = BitWriter.Rent();
			w.U64(key);
			w.Str8(faction ?? "", 255);
			w.VarU((uint) ids.Count);
			foreach (uint id in ids) w.VarU(id);
			return w;
		}

		private static void TellIfChanged(Kept kept)
		{
			// The told snapshot is kept even offline. RoleChanged clears told so the state is sent
			// again after a role change.
			if (kept.told && kept.toldBarred == kept.Barred && kept.toldOrder == kept.order) return;

			kept.told = true;
			kept.toldBarred = kept.Barred;
			kept.toldOrder = kept.order;
			if (!Authority.Online || !Authority.Decides) return;

			BitWriter w = WriteState(kept);
			NetEvents.ToAll(EvState, w);
			w.Return();
		}

		private static BitWriter WriteState(Kept kept)
		{
			BitWriter w = BitWriter.Rent();
			w.U64(kept.key);
			// One byte carries both fields: bit 0 is barred, bits 1 and 2 are the order. Barred
			// under Order.Barred (2) packs to 1 | 2 << 1 = 5.
			w.U8((byte) ((kept.Barred ? 1 : 0) | ((int) kept.order << 1)));
			return w;
		}

		private static void Joined(PlayerSlot slot)
		{
			// A player who joins late gets the last warden list sent, if one was, and every gate's
			// current state.
			if (!Authority.Decides || slot == null) return;

			foreach (Kept kept in Gates)
			{
				if (ToldIds.TryGetValue(kept.key, out List<uint> ids))
				{
					BitWriter w = WriteWardens(kept.key, kept.faction, ids);
					NetEvents.ToOwner(slot, EvWardens, w);
					w.Return();
				}

				BitWriter s = WriteState(kept);
				NetEvents.ToOwner(slot, EvState, s);
				s.Return();
			}
		}

		private static void OnWardens(uint tick, ref BitReader r)
		{
			// The host also receives its own broadcast and ignores it.
			if (Authority.Decides) return;

			ulong key = r.U64();
			var faction = r.Str8(255);
			// Checked before allocating, so a bad count cannot size the list.
			uint count = r.VarU(); if (count > MostWardens) return;
			var ids = new List<uint>((int) count);
			for (var i = 0; i < (int) count; i++) ids.Add(r.VarU());

			// An empty faction string stands for the null that WriteWardens wrote as "".
			ClientWardens[key] = (string.IsNullOrEmpty(faction) ? null : faction, ids);

			// Makes the next ClientTick reseat at once instead of waiting up to Every.
			_nextClient = 0f;
		}

		private static void OnState(uint tick, ref BitReader r)
		{
			if (Authority.Decides) return;

			ulong key = r.U64();
			byte bits = r.U8();
			// Unpacks the byte from WriteState. The two order bits can read 3, which the clamp
			// turns into Barred rather than an undefined Order.
			ClientGates[key] = ((bits & 1) != 0, (Order) Mathf.Clamp((bits >> 1) & 3, 0, (int) Order.Barred));
		}

		private static void ClientTick()
		{
			if (!Authority.IsClient || Time.time < _nextClient) return;
			_nextClient = Time.time + Every;

			ClientGone.Clear();
			foreach (KeyValuePair<NpcBrain, ulong> pair in ClientWardOf)
			{
				// A destroyed man compares equal to null but still works as a dictionary key, so
				// he can be removed below.
				if (pair.Key == null) { ClientGone.Add(pair.Key); continue; }

				NetId id = NetEntities.IdOf(pair.Key.gameObject);
				if (!ClientWardens.TryGetValue(pair.Value, out (string faction, List<uint> ids) list) || id.IsNone || !list.ids.Contains(id.Value))
					ClientGone.Add(pair.Key);
			}

			foreach (NpcBrain man in ClientGone)
			{
				ClientWardOf.Remove(man);
				Unseat(man);
			}

			ClientGone.Clear();

			foreach (var list in ClientWardens)
			{
				foreach (uint serial in list.Value.ids)
				{
					GameObject found = NetEntities.Find(new NetId(serial));
					var brain = found != null ? found.GetComponent<NpcBrain>() : null;
					if (brain == null || ClientWardOf.ContainsKey(brain)) continue;

					ClientWardOf[brain] = list.Key;
					Seat(brain);
				}
			}
		}

		private static Order SavedOrder(ulong key) => Orders.TryGetValue(key, out Order order) ? order : Order.Hours;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			Gates.Clear();
			WardOf.Clear();
			_nextWardens = _nextTick = _nextLook = 0f;
			_looked = _hooked = false;
			_runner = null;
			ResetNet();
		}

		private static void ResetNet()
		{
			Orders.Clear();
			ToldIds.Clear();
			ClientWardens.Clear();
			ClientGates.Clear();
			ClientWardOf.Clear();
			_nextClient = 0f;
		}

		private static void BootNet()
		{
			Requests.Handle(ReqOpen, (PlayerSlot who, ref BitReader args, BitWriter reply) => OnAsk(who, ref args, Ask.Open));
			Requests.Handle(ReqConduct, (PlayerSlot who, ref BitReader args, BitWriter reply) => OnAsk(who, ref args, Ask.Conduct));
			Requests.Handle(ReqOrder, OnOrder);
			NetEvents.On(EvWardens, OnWardens, false);
			NetEvents.On(EvState, OnState, false);
			// Unsubscribing first keeps repeated boots from adding a second handler.
			Roster.Joined -= Joined; Roster.Joined += Joined;
			Authority.Changed -= RoleChanged; Authority.Changed += RoleChanged;
		}

		private static void RoleChanged(Role role)
		{
			ToldIds.Clear();

			foreach (NpcBrain brain in ClientWardOf.Keys) Unseat(brain);
			ClientWardens.Clear();
			ClientGates.Clear();
			ClientWardOf.Clear();
			foreach (Kept kept in Gates) kept.told = false;
		}

		/// <summary>What is known about the gate a man keeps: the host's own gate, or on a client what the host sent.</summary>
		public static bool StateOf(NpcBrain warden, out bool barred, out Order order, out string faction)
		{
			barred = false;
			order = Order.Hours;
			faction = null;
			if (warden == null) return false;

			// The host and offline play answer from the gates themselves.
			if (!Authority.IsClient)
			{
				Kept kept = WardedBy(warden);
				if (kept == null) return false;
				barred = kept.Barred;
				order = kept.order;
				faction = kept.faction;
				return true;
			}

			if (!ClientWardOf.TryGetValue(warden, out ulong key)) return false;
			if (!ClientWardens.TryGetValue(key, out (string faction, List<uint> ids) li)) return false;
			faction = li.faction;
			// With no state received yet, barred stays false and the order stays Hours, but the
			// man is still reported as a warden.
			if (ClientGates.TryGetValue(key, out var g)) { barred = g.barred; order = g.order; }

			return true;
		}

		/// <summary>Asks a man at a gate something: answered at once on the host, sent as a request from a client.</summary>
		public static void Send(NpcBrain warden, Character me, Ask ask)
		{
			if (warden == null || me == null) return;

			if (!Authority.IsClient)
			{
				Asked(warden, me, ask);
				return;
			}

			NetId id = NetEntities.IdOf(warden.gameObject);
			if (id.IsNone) return;

			BitWriter form = BitWriter.Rent();
			form.VarU(id.Value);
			// Order asks add the ask byte after the warden id. Open and Conduct send the id alone.
			if (ask == Ask.Open || ask == Ask.Conduct) Requests.Send(ask == Ask.Open ? ReqOpen : ReqConduct, form, null, null);
			else { form.U8((byte) ask); Requests.Send(ReqOrder, form, null, null); }
			form.Return();
		}

		private static Deny OnAsk(PlayerSlot who, ref BitReader args, Ask ask)
		{
			NpcBrain warden = Warden(who, args.VarU(), out Character body, out Deny deny);
			if (warden == null) return deny;

			Asked(warden, body, ask);
			return Deny.None;
		}

		private static Deny OnOrder(PlayerSlot who, ref BitReader args, BitWriter reply)
		{
			NpcBrain warden = Warden(who, args.VarU(), out Character body, out Deny deny);
			byte another = args.U8();
			if (warden == null) return deny;

			// This request takes only the three order asks. Open and Conduct arrive under their
			// own request ids.
			if (another < (byte) Ask.KeepOpen || another > (byte) Ask.KeepHours) return Deny.Invalid;

			Asked(warden, body, (Ask) another);
			return Deny.None;
		}

		private static NpcBrain Warden(PlayerSlot who, uint id, out Character body, out Deny deny)
		{
			body = who != null ? who.Body : null;
			deny = Deny.None;
			if (body == null || !body.IsAlive || !On) { deny = Deny.NotAllowed; return null; }

			GameObject found = NetEntities.Find(new NetId(id));
			var warden = found != null ? found.GetComponent<NpcBrain>() : null;
			// Only a man who keeps a gate on the host can be asked.
			if (warden == null || WardedBy(warden) == null) { deny = Deny.Gone; return null; }
			// One unit beyond TalkReach allows for movement while the request is in flight.
			if (Vector2.Distance(body.transform.position, warden.transform.position) > TalkReach + 1f) { deny = Deny.TooFar; return null; }
			return warden;
		}

		/// <summary>A man at a gate answers what he was asked: friends and holders of a safe conduct are let through a
		/// barred gate, and a captain's standing order is taken.</summary>
		public static void Asked(NpcBrain warden, Character who, Ask ask)
		{
			Kept kept = WardedBy(warden);
			if (kept == null || who == null || !who.IsAlive || !warden.IsAlive) return;

			float now = Time.time;
			switch (ask)
			{
				case Ask.Open:
					// Asking at a gate already open gets no answer.
					if (!kept.Barred) return;
					if (Friend(who, kept.faction))
					{
						warden.SayAtGate("gate_open");
						LetIn(kept, who, now);
						return;
					}

					warden.SayAtGate("gate_refuse");
					return;

				case Ask.Conduct:
					if (!kept.Barred) return;
					if (FactionQuery.HasSafeConduct.Invoke(who, kept.faction))
					{
						warden.SayAtGate("gate_conduct_ok");
						LetIn(kept, who, now);
						return;
					}

					warden.SayAtGate("gate_conduct_none");
					return;

				default:
					if (!FactionQuery.AtLeast(who, kept.faction, FactionRank.Captain))
					{
						warden.SayAtGate("gate_order_refuse");
						return;
					}

					// KeepOpen maps to Open, Bar to Barred, and anything else reaching here,
					// KeepHours, to Hours.
					Order order = ask == Ask.Bar ? Order.Barred : ask == Ask.KeepOpen ? Order.Open : Order.Hours;
					if (kept.order != order)
					{
						kept.order = order;
						// Hours is stored too. Capture leaves it out of the save.
						Orders[kept.key] = order;
					}

					warden.SayAtGate("gate_order_ack");
					// Sent now so clients see the new order without waiting for the next tick.
					TellIfChanged(kept);
					return;
			}
		}

		private static void LetIn(Kept kept, Character who, float now)
		{
			// The sign of side records where he stood: positive along outward, negative against
			// it.
			float side = Vector2.Dot((Vector2) who.transform.position - kept.middle, kept.outward);
			for (var i = 0; i < kept.passers.Count; i++)
			{
				if (kept.passers[i].who != who) continue;
				// Asking again renews the PassFor window and records his current side.
				kept.passers[i] = new Passer { who = who, side = side, until = now + PassFor };
				return;
			}

			kept.passers.Add(new Passer { who = who, side = side, until = now + PassFor });
		}

		internal static void Seat(NpcBrain brain)
		{
			// A man has at most one talk object, found by name.
			if (brain == null || brain.transform.Find(TalkName) != null) return;

			var talk = new GameObject(TalkName) { layer = brain.gameObject.layer, hideFlags = HideFlags.DontSave };
			talk.transform.SetParent(brain.transform, false);
			talk.AddComponent<GateTalk>();
		}

		internal static void Unseat(NpcBrain brain)
		{
			if (brain == null) return;

			Transform talk = brain.transform.Find(TalkName);
			if (talk != null) Object.Destroy(talk.gameObject);
		}
	}
}
