using System.Collections.Generic;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using UnityEngine;

namespace Net.Combat
{
	/// <summary>
	/// Every defending character's guard, as of each of the last few ticks, recorded on the
	/// machine that judges, so a blow can be judged against the guard as it stood at the blow's tick.
	/// Recorded per <b>character</b>, never per blade.
	/// </summary>
	public static class StandRecorder
	{
		/// <summary>Every judged defence's past, per character.</summary>
		static readonly Dictionary<Player.Character, DefenceTimeline> Timelines = new Dictionary<Player.Character, DefenceTimeline>();
		/// <summary>
		/// Collects dead or destroyed keys during Record, because a dictionary cannot lose entries
		/// while it is being enumerated. It is emptied after every pass.
		/// </summary>
		static readonly List<Player.Character> Gone = new List<Player.Character>();

		/// <summary>
		/// Runs before the scene loads, so the statics are emptied even when the domain is not
		/// reloaded between play sessions.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics() => Clear();

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Boot()
		{
			// Unsubscribe first so a second boot does not subscribe the callback twice.
			FollowDriver.GuardStamped -= OnStamped;
			FollowDriver.GuardStamped += OnStamped;
		}

		/// <summary>The judging machine's agreement with each (<see cref="Stamped"/>) — NaN where no
		/// server answer is held yet, and thereafter the tick of the one already applied.</summary>
		static readonly Dictionary<Player.Character, double> Stamped = new Dictionary<Player.Character, double>();

		/// <summary>A server agreement just written onto the locally predicted guard.</summary>
		static void OnStamped(Player.Character body, GuardStamp s)
		{
			if (!CombatNet.ServerJudged || !Authority.Decides || body == null || !body.IsAlive) return;
			if (double.IsNaN(s.Tick))           // The server holds no answer for the body this tick.
			{
				// Only a timeline fed by server answers is dropped. The next Record rebuilds it
				// from the live body wherever this machine runs him.
				if (Stamped.Remove(body)) Timelines.Remove(body);
				Torn.Remove(body);
				return;
			}

			var t = Line(body);
			if (!Stamped.TryGetValue(body, out var applied))
			{
				t.Clear();                      // First answer: nothing here is on the server's clock.
				applied = double.NaN;
			}

			Torn.TryGetValue(body, out var torn);

			// Write the archived guard in before stamping the later time, so a snapshot crossing
			// the flip slot interpolates a declared transition instead of a silent overwrite.
			if (!double.IsNaN(s.ChangedTick) && s.ChangedTick != applied &&
			    s.ChangedTick <= s.Tick)
			{
				// The change tick is written at most once per value, since it is compared with the
				// one already applied, and never after the answer's own tick.
				t.Add(s.ChangedTick, torn != null ? torn.Take(s.ChangedTick, s.Guard) : s.Guard);
				applied = s.ChangedTick;
			}

			t.Add(s.Tick, torn != null ? torn.Take(s.Tick, s.Guard) : s.Guard);
			// Stamped keeps the change tick already written, not the answer's tick, so a repeated
			// answer does not write it a second time.
			Stamped[body] = applied;
		}

		/// <summary>The defending body has the guard broken: everything recorded in the break's wake is read solid.</summary>
		readonly static Dictionary<Player.Character, TornGuard> Torn = new Dictionary<Player.Character, TornGuard>();

		/// <summary>
		/// Follow a stamped character's recovery: while he recovers with a guard still raised, his
		/// guard is torn from <paramref name="tick"/> on; once he no longer recovers, it mends.
		/// </summary>
		/// <param name="tick">The deciding machine's tick at which the break reached this guard.</param>
		static void Mind(Player.Character c, double tick)
		{
			Torn.TryGetValue(c, out var live);
			// Any tear ends as soon as the body stops recovering.
			if (!c.GuardRecovering)
			{
				live?.Mend();
				return;
			}
			// A new tear starts only while the newest followed guard is raised. One already torn
			// keeps its earlier tick, because Tear ignores later ones.
			if (live == null || !live.Torn)
			{
				var drive = c.Driver as FollowDriver;
				if (drive == null || !drive.HasGuard || !drive.NewestGuard.Guarding) return;
			}
			live ??= Torn[c] = new TornGuard();
			live.Tear(tick);
		}

		/// <summary>Forget every recorded guard.</summary>
		public static void Clear()
		{
			Timelines.Clear();
			Stamped.Clear();
			Torn.Clear();
		}

		/// <summary>
		/// Record the live guard of every character this machine <see cref="Runs"/> at the server's
		/// current tick, follow the recovery of every stamped one, and forget those gone.
		/// </summary>
		public static void Record()
		{
			var now = ReplicationRuntime.ServerTickNow;
			// Also stops on NaN, which fails every comparison.
			if (!(now > 0)) return;

			foreach (var c in Player.Character.All)
			{
				if (c == null || !Runs(c) || Stamped.ContainsKey(c)) continue;   // A server agreement answers here instead.
				Line(c).Add(now, BodyRead.Guard(c));
			}

			foreach (var kv in Timelines)
				if (kv.Key == null || !kv.Key.IsAlive) Gone.Add(kv.Key);

			foreach (var kv in Stamped)
			{
				if (kv.Key == null || !kv.Key.IsAlive) Gone.Add(kv.Key);
				else Mind(kv.Key, now);
			}
			foreach (var c in Gone)
			{
				Timelines.Remove(c); Stamped.Remove(c); Torn.Remove(c);
			}
			Gone.Clear();
		}

		static DefenceTimeline Line(Player.Character c)
		{
			// Holds 256 samples; at a 64 Hz tick rate that is four seconds of past.
			if (!Timelines.TryGetValue(c, out var t))
				Timelines.Add(c, t = new DefenceTimeline(256,
					ReplicationRuntime.TickHz) { GuardAngle = c.guardAngle });
			return t;
		}

		/// <summary>
		/// Whether this machine records <paramref name="c"/>'s guard from his live body: under
		/// <see cref="CombatNet.ServerJudged"/> the deciding machine; otherwise the owner where this
		/// machine does not decide, and the simulating machine where it does.
		/// </summary>
		public static bool Runs(Player.Character c)
			=> CombatNet.ServerJudged ? Authority.Decides
				: !Authority.Decides ? Authority.IsOwner(c)
				: Authority.Simulates(c);

		/// <summary>The character's recorded guards, or null where none are recorded.</summary>
		public static DefenceTimeline Timeline(Player.Character c)
			=> !(c is null) && Timelines.TryGetValue(c, out var t) ? t : null;

		/// <summary>
		/// Judge a blow from <paramref name="from"/> against <paramref name="body"/>'s guard as it stood
		/// at <paramref name="contactTick"/>, rewound at most <paramref name="rewindCap"/> seconds. A body
		/// with nothing recorded is judged on his live guard.
		/// </summary>
		public static Defence Defend(Player.Character body, Vector2 from, int lane,
			double contactTick, float window, float rewindCap)
		{
			var local = from - (Vector2)body.transform.position;
			var now = ReplicationRuntime.ServerTickNow;
			var oldest = now - rewindCap * ReplicationRuntime.TickHz;
			// Brings the contact tick into (oldest, now]. A NaN tick fails the first test and is
			// judged at the oldest. For example, at 60 Hz with a 0.25 s cap, oldest is now minus
			// 15 ticks.
			if (!(contactTick > oldest) || contactTick > now)
				contactTick = contactTick > now ? now : oldest;
			// The age is never below 0.05 s, even for a contact at now.
			var age = Mathf.Clamp((float)((now - contactTick) / ReplicationRuntime.TickHz), 0.05f, rewindCap);
			if (Timelines.TryGetValue(body, out var live) && live.Count > 0)
				return Of(live.Defend(local, lane, contactTick, window, age, out _));
			// A throwaway two-slot timeline holding only the live guard at now, so an unrecorded
			// body goes through the same judging path.
			var fresh = new DefenceTimeline(2, ReplicationRuntime.TickHz) { GuardAngle = body.guardAngle };
			fresh.Add(now, BodyRead.Guard(body));
			return Of(fresh.Defend(local, lane, now, window, .05f, out _));
		}

		/// <summary>Whether the body's recorded guard met a blow from <paramref name="fromDir"/> at the
		/// blade's <paramref name="lane"/> and <paramref name="contactTick"/>, judged on the same past he
		/// is judged on (<see cref="DefenceTimeline.JudgeAt"/>). With <paramref name="master"/> only a
		/// parry counts; otherwise any guard that met the blow, or a perfect dodge. An evasion always
		/// counts.</summary>
		public static bool Meets(Player.Character body, Vector2 fromDir, int lane,
			double contactTick, bool master = false)
		{
			var t = Timeline(body);
			if (t == null || t.Count == 0) return false;
			// Judged with a fixed 0.02 window.
			var d = t.JudgeAt(fromDir, lane, contactTick, .02f, out _);
			return master ? d.Parried || d.Evaded
				: d.Met || d.Evaded || !master && d.PerfectDodge;
		}

		public static Defence Of(DefenceResult d) => new Defence
		{
			perfectDodge = d.PerfectDodge,
			evaded = d.Evaded,
			guarded = d.Guarded,
			met = d.Met,
			parried = d.Parried,
		};
	}
}
