using UnityEngine;
using System.Collections.Generic;

namespace World
{
			[ExecuteAlways, DisallowMultipleComponent]
	public class Tank : MonoBehaviour, Interaction.IInteractable, Interaction.IRequestsItself
	{
				public enum Kind { MarkIV }
		
								public Kind kind;
		
												[Tooltip("The way it faces, degrees: 0 right, 90 away up the screen, -90 toward the camera.")]
		public float facing;
		
												[Tooltip("Drawn cut open to its inside whatever happens; otherwise only while the player is in it.")]
		public bool showInside;
		
								[Tooltip("Comes round to face the way it is moved, when something other than its driver moves it.")]
		public bool faceMotion = true;
		[Tooltip("How fast it comes round when moved from outside, degrees a second.")]
		public float turnRate = 40f;
		
		[Header("Driving")]
						[Tooltip("Flat out, world units a second: a Mark IV made about 6 km/h on good ground.")]
		public float topSpeed = 1.8f;
		[Tooltip("Backing, world units a second.")]
		public float reverseSpeed = 0.6f;
		[Tooltip("How fast it gathers way, and how fast it is brought up, units a second each second.")]
		public float pickUp = 0.45f;
		[Tooltip("How fast it gathers way, and how fast it is brought up, units a second each second.")]
		public float brake = 1.6f;
		[Tooltip("Degrees a second it slews round under way, and turning on the spot with one track held.")]
		public float slew = 14f;
		[Tooltip("Degrees a second it slews round under way, and turning on the spot with one track held.")]
		public float pivot = 8f;
		
						public bool Made { get; private set; }
		
		public static Tank Make(Vector2 at, float facingDegrees, bool copy)
		{
			var go = new GameObject("Mark IV");
			// The object is made inactive first so that Awake and OnEnable run only at
			// SetActive(true), after kind, facing, Made and NetDrive are set. A copy is therefore
			// NetDriven before OnEnable calls Lay, and never marks the nav grid.
			go.SetActive(false);
			go.transform.position = new Vector3(at.x, at.y, 0f);
			var tank = go.AddComponent<Tank>();
			tank.kind = Kind.MarkIV;
			// Facing is kept in [-180, 180). For example, 270 becomes Repeat(450, 360) - 180 =
			// -90.
			tank.facing = Mathf.Repeat(facingDegrees + 180f, 360f) - 180f;
			tank.Made = true;
			if (copy) tank.NetDrive(true);
			MadeOnes.Add(tank);
			go.SetActive(true);
			return tank;
		}
		
				public static readonly List<Tank> MadeOnes = new List<Tank>();
		
		void OnDestroy() => MadeOnes.Remove(this);
		readonly List<(Vector2 at, float radius, float until)> _crushed = new();
		readonly Dictionary<Player.Character, float> _bowled = new();
		
				bool Crushed(Vector2 at)
		{
			float now = Time.time;
			// Runs backwards so RemoveAt does not skip entries while expired spots are pruned. An
			// early match returns before the rest are pruned.
			for (int i = _crushed.Count - 1; i >= 0; i--)
			{
				var (c, r, until) = _crushed[i];
				if (now > until) _crushed.RemoveAt(i);
				else if ((at - c).sqrMagnitude < r * r) return true;
			}
			return false;
		}
		
		readonly List<Collider2D> _under = new();
		readonly HashSet<Environment.Breakable> _crushing = new();
		static int _crushSwings = -715827882;
		
				/// <summary>The footprint under the belly, ahead and astern (<see cref="Lead"/>), the casing and the tracks of one outline.</summary>
		void Crush(Vector2 at, float yaw, float going, bool turning)
		{
			if (Mathf.Abs(going) < 0.01f && !turning) return;
			float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw);
			float L = HalfLength, W = HalfWidth;
			float ahead = going > 0f ? Lead : 0f, astern = going < 0f ? Lead : 0f;
			var rear = at + Placed(new Vector2(-L - astern, -W), c, s);
			var nose = at + Placed(new Vector2(L + ahead, -W), c, s);
			var tip = at + Placed(new Vector2(L + ahead, W), c, s);
			var tail = at + Placed(new Vector2(-L - astern, W), c, s);
			// OverlapArea only takes an axis-aligned box, so it gets the box around the turned
			// footprint. The along/across test below trims it back to the true rectangle.
			var min = Vector2.Min(Vector2.Min(rear, nose), Vector2.Min(tip, tail));
			var max = Vector2.Max(Vector2.Max(rear, nose), Vector2.Max(tip, tail));
			var filter = ContactFilter2D.noFilter;
			filter.useTriggers = true;
			_under.Clear();
			// The box also reaches HurtAgain units up the screen beyond the hull. The ground-point
			// test below still decides what is crushed.
			Physics2D.OverlapArea(min, max + Vector2.up * HurtAgain, filter, _under);
			_crushing.Clear();
			// One swing number is shared by every hit in this pass. Because it is static, it
			// differs between passes and between tanks.
			int swing = ++_crushSwings;
			bool crunched = false;
			var heading = WayOf(going < 0f ? 180f : 0f);
			foreach (var item in _under)
			{
				if (item == null || item.attachedRigidbody == _rb) continue;
				// Adding to _crushing skips a breakable met again through another of its
				// colliders. Gripped breakables, stone and metal are never crushed.
				if (!item.TryGetComponent<Environment.Breakable>(out var hit) || !hit.enabled || hit.Broken
					|| !_crushing.Add(hit) || hit.grips > 0f || hit.material == Core.Enums.HitMaterial.Stone
					|| hit.material == Core.Enums.HitMaterial.Metal)
					continue;
				// A copy only runs down fences; anything else is left to the one that decides.
				if (!Decides && item.GetComponentInParent<Environment.Fence>() == null) continue;
				var along = Local(hit.ground - at);
				// The footprint test is on the breakable's ground point. It allows 0.2 m of slack
				// either side, and Lead only toward the moving end.
				if (along.x > L + ahead || along.x < -L - astern || Mathf.Abs(along.y) > W + 0.2f) continue;
				var bounds = item.bounds;
				float reach = Mathf.Max(bounds.extents.x, 0.2f) + 0.5f;
				var against = hit.ground;
				hit.Hit(5000f, against, against - heading, hit.ground.y, 100f, swing,
					Player.WoundKind.Blunt, Driver, null);
				// This spot lets Blocked drive over the cell for CrushedFor seconds, even though
				// the grid may still mark it. The radius is the half width of the bounds, at least
				// 0.2, plus 0.5. For example, extents.x of 0.3 gives a radius of 0.8.
				_crushed.Add((new Vector2(bounds.center.x, hit.ground.y), reach, Time.time + CrushedFor));
				crunched = true;
				// The list is capped at 96 spots; the oldest is dropped first.
				if (_crushed.Count > 96) _crushed.RemoveAt(0);
			}
			if (crunched)
			{
				Audio.GameSounds.At("Combat/Shield/Splinter", at + heading * (L / Metres), 1f, 24f, Audio.AudioBus.World);
				Audio.GameSounds.At("Combat/Hit/Wood", at + heading * (L / Metres), 0.8f, 20f, Audio.AudioBus.World);
			}
		}
		
				/// <summary>
				/// One world unit is Metres metres, and up-screen distances are drawn at Squash of
				/// across-screen ones.
				/// </summary>
				const float Metres = 1.45f, Squash = 0.4f;
		/// <summary>
		/// HurtFrom and HurtFull are speeds in world units a second; HurtAgain and CrushedFor are
		/// seconds.
		/// </summary>
		const float Lead = 0.9f, Reach = 0.3f, HurtFrom = 0.25f, HurtFull = 2.2f, HurtMost = 45f, HurtAgain = 1.5f, CrushedFor = 30f;
						/// <summary>Bowl over the people standing on the ground: broadside when it runs into them fast enough, or
		/// astride them when it swings round. Each one struck once, and not again for <see cref="HurtAgain"/>.</summary>
		void Bowl(Vector2 at, float speed, float turning)
		{
			bool swinging = Mathf.Abs(turning) > 2f;
			if (Mathf.Abs(speed) < HurtFrom && !swinging) return;
			float c = Mathf.Cos(Heading), s = Mathf.Sin(Heading);
			float reach = HalfLength / Metres, width = HalfWidth / Metres;
			// This points out of the end it is moving toward, in squashed screen space.
			var outward = WayOf(speed < 0f ? 180f : 0f);
			var who = Driver;
			foreach (var person in Player.Character.All)
			{
				// Each person is bowled only on the machine that simulates him. Men aboard any
				// seat of this tank, and mounted or downed men, are passed over.
				if (person == null || !person.IsAlive || person.IsDown || person.Mounted || SeatOf(person) != null
					|| !Net.Authority.Simulates(person)) continue;
				// Local gives metres, so dividing by Metres again puts along, reach and width all
				// in world units. These are the same units as Reach and person.Radius.
				var along = Local((Vector2)person.transform.position - at) / Metres;
				float r = Reach + person.Radius;
				if (Mathf.Abs(along.x) > reach + r || Mathf.Abs(along.y) > width + r) continue;
				// Broadside: toward the end it is moving.
				bool broadside = speed >= 0f ? along.x > reach * Squash : along.x < -reach * Squash;
				// Astride: off towards either end while it swings round.
				bool astride = swinging && Mathf.Abs(along.x) > reach * 0.5f;
				if (!(broadside && Mathf.Abs(speed) >= HurtFrom) && !astride) continue;
				// Each person is struck at most once every HurtAgain seconds, whatever the mix of
				// broadside and astride contacts.
				if (_bowled.TryGetValue(person, out float was) && Time.time - was < HurtAgain) continue;
				_bowled[person] = Time.time;
				// The blow scales with how fast it's going, between the two thresholds.
				float t = Mathf.Clamp01((Mathf.Abs(speed) - HurtFrom) / (HurtFull - HurtFrom));
				// Blow examples: speed 2.2 or more gives t = 1 and 45; speed 1.225 gives t = 0.5
				// and 45 × 0.5^1.2 ≈ 19.6. A swinging hit below HurtFrom still does the floor of
				// 6.
				float amount = Mathf.Max(6f, HurtMost * Mathf.Pow(t, 1.2f));
				// The sideways unit direction on screen, pointing to the side of the hull the
				// person is on.
				var across = new Vector2(-s, c * Squash).normalized * (along.y >= 0f ? 1f : -1f);
				// A broadside blow throws the person mostly sideways with some of the tank's way.
				// An astride blow throws them straight sideways.
				var away = broadside
					? (outward * 0.6f + across * 0.8f).normalized
					: across;
				if (who != null) Player.NpcBrain.Weigh(person, who, amount);
				if (person.Health != null)
					person.Health.Damage(amount, away, Core.Enums.DamageType.Physical, amount * 3f, who, null,
						Player.WoundKind.Blunt);
				if (who != null) Player.NpcBrain.Struck(person, who, true, amount);
				var fall = person.OnBody<Player.FallOver>();
				if (fall != null) fall.Fall(away, Random.Range(1.6f, 2.8f));
				var where = (Vector2)person.transform.position;
				Audio.GameSounds.At("Combat/Hit/Dull", where, 0.7f + 0.3f * t, 14f, Audio.AudioBus.World);
				Camera.CameraShaker.ShakeAt(Camera.CameraShaker.Kind.LandedHit, where, 8f, 0.4f + 0.4f * t);
			}
			// Stale entries are swept only once there are more than 24. A destroyed person
			// compares equal to null and is dropped.
			if (_bowled.Count > 24)
			{
				var gone = new List<Player.Character>();
				foreach (var pair in _bowled)
					if (pair.Key == null || Time.time - pair.Value > HurtAgain) gone.Add(pair.Key);
				foreach (var person in gone) _bowled.Remove(person);
			}
		}
		
		/// <summary>Crushing and bowling over on a copy, from the speed and turning it is told.</summary>
		void CopyCrushes()
		{
			var at = (Vector2)transform.position;
			// Below 0.05 a copy counts as stopped, so jitter in the sent speed does not crush.
			Crush(at, Heading, Mathf.Abs(_speed) > 0.05f ? _speed : 0f, Mathf.Abs(_turning) > 2f);
			Bowl(at, _speed, _turning);
		}
		
		/// <summary>Facing in radians, to the map's reading of world space: 0 right, pi/2 up the screen away from the camera.</summary>
				public float Heading => facing * Mathf.Deg2Rad;
				public float Speed => _speed;
				public float Turning => _turning;
				public IReadOnlyList<Seat> Seats => _seats;
				public IReadOnlyList<TankGun> Guns => _guns;
				/// <summary>The driving position is taken.</summary>
						public bool Manned => _seats.Length > 0 && _seats[0].who != null;
		
				/// <summary>Driven by what the host sends (<see cref="NetDrive"/>): it copies, and does not run its own driving.</summary>
						public bool NetDriven { get; private set; }
		
								/// <summary>
								/// The seat at index 0 is the driving position.
								/// </summary>
								public Player.Character Driver => _seats.Length > 0 ? _seats[0].who : null;
		
								/// <summary>Decides anything the tank does: in an offline game everything is decided here, in an online one
		/// only the host.</summary>
						public static bool Decides => !Net.Authority.Online || Net.Authority.Decides;
		
								/// <summary>How much bigger it is than the model it's dressed from.</summary>
						public float Grow => _extra != null && _extra.grow > 0f ? _extra.grow : 1f;
		
								/// <summary>The tank someone is in, if any.</summary>
				public static Tank Aboard(Player.Character who)
		{
			if (who == null) return null;
			foreach (var t in All)
				if (t != null && t.SeatOf(who) != null) return t;
			return null;
		}
		
		/// <summary>Where this man sits in this one, or null.</summary>
		public Seat SeatOf(Player.Character who)
		{
			foreach (var s in _seats)
				if (s.who == who && who != null) return s;
			return null;
		}
		
				/// <summary>Point the nose at a world bearing, radians, and keep the drawing of it.</summary>
				public void Face(float yaw)
		{
			facing = Mathf.Repeat(yaw * Mathf.Rad2Deg + 180f, 360f) - 180f;
			Show();
		}
		
				/// <summary>The tracks have gone this far under it.</summary>
				public void Roll(float distance) => _track += distance * Metres;
		
				/// <summary>A point in the tank's own reading of the ground: metres along it, and across it away from the camera.</summary>
				public Vector2 GroundOf(float x, float z) => Placed(new Vector2(x, z), Mathf.Cos(Heading), Mathf.Sin(Heading));
		
				/// <summary>A point on the model, metres along, up and across, in the world.</summary>
				public Vector2 Drawn(float[] at) => (Vector2)transform.position + GroundOf(at[0], at[2]) + Vector2.up * (at[1] / Metres);
		
				/// <summary>A bearing off the nose, as a world direction.</summary>
				public Vector2 WayOf(float bearing)
		{
			float a = Heading + bearing * Mathf.Deg2Rad;
			// The direction is squashed, then normalised to unit length. For example, at facing
			// 45° this gives (0.928, 0.371).
			return new Vector2(Mathf.Cos(a), Mathf.Sin(a) * Squash).normalized;
		}
		
				/// <summary>Where a world direction points off the nose, degrees.</summary>
				public float BearingOf(Vector2 screenWay)
		{
			// The screen direction is unsquashed before the angle is taken, so this undoes WayOf.
			// The result is in [-180, 180].
			var a = new Vector2(screenWay.x, screenWay.y / Squash);
			return Mathf.DeltaAngle(facing, Mathf.Atan2(a.y, a.x) * Mathf.Rad2Deg);
		}
		
				/// <summary>Half its length along its way and half its width across it, in metres, and how tall it stands.</summary>
				public float HalfLength => _extra != null && _extra.length > 0f ? _extra.length * 0.5f : 5.6f;
				public float HalfWidth => _extra != null && _extra.tracks > 0f ? _extra.tracks : 1.8f;
				public float Height => 2.45f * Grow;
		
		/// <summary>
		/// Converts tank-frame metres into a world offset: rotate, scale the up-screen part by
		/// Squash, then divide by Metres. At heading 0, (1.45, 0) maps to (1, 0) and (0, 1.45) maps
		/// to (0, 0.4).
		/// </summary>
		static Vector2 Placed(Vector2 local, float c, float s) => new Vector2(local.x * c - local.y * s, (local.x * s + local.y * c) * Squash) / Metres;
		Vector2 Local(Vector2 world)
		{
			// This is the inverse of Placed: unsquash, convert to metres, then rotate back. The
			// result is in metres along (x) and across (y).
			var p = new Vector2(world.x, world.y / Squash) * Metres;
			float c = Mathf.Cos(Heading), s = Mathf.Sin(Heading);
			return new Vector2(p.x * c + p.y * s, -p.x * s + p.y * c);
		}
		
				/// <summary>Is a point, at a height over the ground, inside what this tank fills?</summary>
				public bool Holds(Vector2 ground, float height)
		{
			// The height is in world units and Height is in metres, hence the multiply. A point
			// below the ground is never held.
			if (height * Metres > Height || height < 0f) return false;
			var local = Local(ground - (Vector2)transform.position);
			return Mathf.Abs(local.x) < HalfLength * 0.97f && Mathf.Abs(local.y) < HalfWidth;
		}
		
				/// <summary>Does a straight line from one point cut a tank, and how far along? The fraction runs 0..1 from
		/// <paramref name="fromHeight"/> at its start to <paramref name="toHeight"/> at its end; <c>2</c> means it
		/// isn't there. The tank the shooter is in is left out.</summary>
				public static float HitAlong(Vector2 fromGround, float fromHeight, Vector2 toGround, float toHeight,
			Player.Character shooter, out Tank struck)
		{
			struck = null;
			if (All.Count == 0) return 2f;
			var from = Aboard(shooter);
			float length = Vector2.Distance(fromGround, toGround);
			// The line is sampled every StandLower world units. The first sample is at f =
			// 1/steps, so the start point itself is never tested. A zero-length line tests only
			// its end.
			int steps = Mathf.Max(1, Mathf.CeilToInt(length / StandLower));
			foreach (var t in All)
			{
				if (t == null || t == from || !t.isActiveAndEnabled) continue;
				float plan = t.HalfLength / Metres + 1f;
				var at = (Vector2)t.transform.position;
				// A tank farther than its half length plus 1 plus the line's length from both ends
				// cannot be cut, and is skipped.
				if (Vector2.Distance(at, fromGround) > plan + length && Vector2.Distance(at, toGround) > plan + length) continue;
				for (int i = 1; i <= steps; i++)
				{
					float f = (float)i / steps;
					if (t.Holds(Vector2.Lerp(fromGround, toGround, f), Mathf.Lerp(fromHeight, toHeight, f))) { struck = t; return f; }
				}
			}
			return 2f;
		}
		
		/// <summary>It was hit: the ring of it where it was struck.</summary>
				public void Struck(Vector2 at) => _sounds?.Ping(at);
		
				public bool Interactable
		{
			// Offered only to the local player, and only while a seat is free; the setter ignores
			// what is set.
			get => Boardable(Player.PlayerMovement.Local) && FreeSeat(-1) >= 0;
			set { }
		}
				public string InteractionText => "Get In";
		
				public Vector3? PromptAt => transform.position + Vector3.up * (Height / Metres);
		
				public void OnInteractionBegin() { }
		public void OnInteractionEnd() { }
		public void OnInteracted()
		{
			var who = Player.PlayerMovement.Local;
			if (!Boardable(who)) return;
			int seat = FreeSeat(PreferredSeat(who));
			if (seat < 0) return;
			// On a copy, the seat is asked of the host instead of taken.
			if (Decides) Board(who, seat);
			else Net.Npcs.TankNet.AskBoard(this, seat);
		}
		
		bool Boardable(Player.Character who)
		{
			// A copy left in an offline game cannot be boarded.
			if (!Application.isPlaying || (NetDriven && !Net.Authority.Online) || who == null || Aboard(who) != null) return false;
			if (!who.IsAlive || who.IsDown || who.IsRolling || who.IsStaggered || who.IsScripted || who.Mounted) return false;
			return who.Carrying == null || !who.Carrying.Active;
		}
		
		/// <summary>A gunner's place if he's standing off the side, and the driver's otherwise.</summary>
		int PreferredSeat(Player.Character who)
		{
			var local = Local((Vector2)who.transform.position - (Vector2)transform.position);
			// Standing beside the middle half of the hull picks that side's gunner; positive local
			// y is the left. If IndexOf returns -1, FreeSeat falls back to the first free seat.
			if (Mathf.Abs(local.y) > HalfWidth && Mathf.Abs(local.x) < HalfLength * 0.5f)
				return IndexOf(local.y > 0f ? "GunnerLeft" : "GunnerRight");
			return 0;
		}
		
				public int IndexOf(string seatName)
		{
			for (int i = 0; i < _seats.Length; i++)
				if (_seats[i].data.name == seatName) return i;
			return -1;
		}
		
				/// <summary>The wanted seat if it is free, otherwise the first free one, otherwise -1.</summary>
						public int FreeSeat(int wanted)
		{
			if (wanted >= 0 && wanted < _seats.Length && _seats[wanted].who == null) return wanted;
			for (int i = 0; i < _seats.Length; i++) if (_seats[i].who == null) return i;
			return -1;
		}
		
				/// <summary>Take the seat, moving over from his own if he is already aboard.</summary>
				public bool Board(Player.Character who, int seat)
		{
			if (who == null || seat < 0 || seat >= _seats.Length || (_seats[seat].who != null && _seats[seat].who != who)) return false;
			var old = SeatOf(who);
			// Asking for his own seat succeeds without notifying anyone or playing a sound.
			if (old == _seats[seat]) return true;
			bool openIt = old == null;
			// When he changes seats, his crew body goes with him and there is no hatch sound; only
			// a fresh boarding opens the hatch.
			if (old != null)
			{
				old.who = null;
				var s = _seats[seat];
				s.who = who;
				s.crew = old.crew;
				old.crew = null;
				s.crew?.MoveTo(s);
			}
			else
			{
				_seats[seat].who = who;
				_seats[seat].crew = TankCrew.Take(this, _seats[seat]);
				_sounds?.Hatch(true, Doorstep());
			}
			Seated(seat, openIt);
			Net.Npcs.TankNet.SeatsChanged(this);
			return true;
		}
		
				/// <summary>This man off it: he gets back onto the ground at the doorstep.</summary>
				public void Leave(Player.Character who)
		{
			var seat = SeatOf(who);
			if (seat == null) return;
			// The doorstep is taken before unseating, so the man and the hatch sound share one
			// spot.
			var at = Doorstep();
			Unseat(seat, at);
			_sounds?.Hatch(false, at);
			Net.Npcs.TankNet.SeatsChanged(this);
		}
		
				/// <summary>Leave, or on a copy ask the host to let him out.</summary>
				public void AskLeave(Player.Character who)
		{
			if (Decides) { Leave(who); return; }
			Net.Npcs.TankNet.AskLeave(this);
		}
		
				/// <summary>Take a free seat, or on a copy ask the host for it.</summary>
						public void AskSeat(Player.Character who, int seat)
		{
			if (seat < 0 || seat >= _seats.Length || _seats[seat].who != null) return;
			if (Decides) { Board(who, seat); return; }
			Net.Npcs.TankNet.AskSeat(this, seat);
		}
		
		/// <summary>The host's list of who is in each seat, for a copy to match.</summary>
				public void NetSeats(Player.Character[] who)
		{
			for (int i = 0; i < _seats.Length; i++)
			{
				var want = who != null && i < who.Length ? who[i] : null;
				var s = _seats[i];
				if (s.who == want) continue;
				// This holds only when this is the first seat holding him, so a man is unseated
				// once even while two seats briefly hold him.
				if (s.who != null && SeatOf(s.who) == s)
				{
				if (who != null && System.Array.IndexOf(who, s.who) >= 0) { s.who = null; continue; }
				Unseat(s, Doorstep());
				}
				s.who = want;
				if (want == null) continue;
				if (Net.Authority.Simulates(want) && want is Player.PlayerMovement m && m == Player.PlayerMovement.Local)
				{
					Seat crewSeat = null;
					foreach (var o in _seats) if (o != s && o.crew != null && o.crew.Body == want) crewSeat = o;
					if (crewSeat != null) { s.crew = crewSeat.crew; crewSeat.crew = null; s.crew.MoveTo(s); }
					else s.crew = TankCrew.Take(this, s);
				}
				Seated(i, false);
			}
		}
		
				/// <summary>
				/// A crewed tank no longer marks the nav grid. The seated sound is told about a
				/// fresh boarding only for the driving seat.
				/// </summary>
				void Seated(int seat, bool fresh) { Unlay(); if (!Driven.Contains(this)) Driven.Add(this); _sounds?.Seated(seat == 0 & fresh); }
		void Unseat(Seat seat, Vector2 at)
		{
			var who = seat.who;
			seat.who = null;
			// Keys and held are cleared so his last input does not keep driving or firing the
			// seat.
			seat.keys = Vector2.zero;
			seat.held = false;
			seat.crew?.Give(at);
			seat.crew = null;
			Shown(who, true, false);
			_hidden.Remove(who);
			// When the last man leaves, it stops dead and marks the grid again.
			if (!Busy) { Driven.Remove(this); _speed = 0f; Lay(); }
		}
		bool Busy { get { foreach (var s in _seats) if (s.who != null) return true; return false; } }
		
				/// <summary>A step clear of the tank, for a man to stand on when he comes out of it.</summary>
				Vector2 Doorstep()
		{
			float fore = HalfLength + 0.8f, side = HalfWidth + 1.4f;
			float c = Mathf.Cos(Heading), s = Mathf.Sin(Heading);
			var tank = (Vector2)transform.position;
			// The doorstep options are tried behind, left, right, then ahead. If none is walkable,
			// the spot behind is used anyway.
			var options = new[] { new Vector2(-fore, 0f), new Vector2(0f, side), new Vector2(0f, -side), new Vector2(fore, 0f) };
			foreach (var o in options)
			{
				var at = tank + Placed(o, c, s);
				if (Core.NavGrid.Walkable(at)) return at;
			}
			return tank + Placed(options[0], c, s);
		}
		
								/// <summary>A seat: who is in it, his crew body, the gun it works, and what is on his keys.</summary>
						public sealed class Seat
		{
						public int index;
			public SeatData data;
			public Player.Character who;
			public TankCrew crew;
			public TankGun gun;
			public Vector2 keys;
			public float aim;
			public bool held;
			/// <summary>
			/// These counters only count up, wrapping from 255 to 0. Told copies them as sent
			/// rather than adding to them.
			/// </summary>
			public byte presses, reloads, swaps;
			public byte pressesDone, reloadsDone, swapsDone;
		}
		
								/// <summary>Where a man in a seat is, and how high over the ground.</summary>
				public Vector2 StationOf(Seat seat, out float height)
		{
			var way = seat.data.at;
			// The man stands StandLower × Grow lower than the seat point, never below the ground,
			// and the result is in world units.
			height = Mathf.Max(0f, way[1] - StandLower * Grow) / Metres;
			return (Vector2)transform.position + GroundOf(way[0], way[2]);
		}
		
								/// <summary>What a man on a seat asks the tank for: keys, aim and fire, kept for the tank to carry out.</summary>
				public void Ask(Seat seat, Vector2 keys, float aim, bool held, bool press, bool reload, bool swap)
		{
			seat.keys = keys; seat.aim = aim; seat.held = held;
			if (press) seat.presses++;
			if (reload) seat.reloads++;
			if (swap) seat.swaps++;
			// On a copy the gun is laid at once here, and the input is sent to the host. Where it
			// decides, the input waits for FixedUpdate and Update.
			if (!Decides)
			{
				seat.gun?.Lay(aim);
				Net.Npcs.TankNet.SendInput(this, seat);
			}
		}
		
		/// <summary>One man on one seat's control state, as it was sent (<see cref="Net.Npcs.TankNet"/>).</summary>
				public void Told(int index, Vector2 keys, float aim, bool held, byte presses, byte reloads, byte swaps)
		{
			if (index < 0 || index >= _seats.Length) return;
			var seat = _seats[index];
			seat.keys = keys; seat.aim = aim; seat.held = held;
			seat.presses = presses; seat.reloads = reloads; seat.swaps = swaps;
		}
				void FixedUpdate()
		{
			if (!Application.isPlaying) return;
			// A copy never drives or unseats anyone here; it only crushes and bowls from what it
			// is told.
			if (NetDriven) { CopyCrushes(); return; }
			foreach (var seat in _seats)
				if (seat.who != null && (!seat.who.IsAlive || seat.who == null)) Leave(seat.who);
		
			float dt = Time.fixedDeltaTime;
			var keys = Manned ? _seats[0].keys : Vector2.zero;
			float drive = Mathf.Abs(keys.y) > 0.2f ? keys.y : 0f;
			// A keys.y of -1 gives -reverseSpeed (-0.6); a keys.y of 0.5 gives 0.9. Inputs within
			// 0.2 of zero count as no drive.
			float target = drive > 0f ? topSpeed * drive : reverseSpeed * drive;
			// Braking uses brake whenever there is no target, or the target is opposite to the
			// current motion. For example, stopping from 1.8 at 1.6/s takes about 1.1 s, while
			// reaching 1.8 from rest at 0.45/s takes 4 s.
			bool braking = Mathf.Approximately(target, 0f) || Mathf.Sign(target) != Mathf.Sign(_speed) && Mathf.Abs(_speed) > 0.01f;
			_speed = Mathf.MoveTowards(_speed, target, (braking ? brake : pickUp) * dt);
			// Slewing under way, pivoting on the spot.
			float swing = Mathf.Abs(keys.x) > 0.2f ? -keys.x * (Mathf.Abs(_speed) > 0.15f ? slew : pivot) : 0f;
			float yaw = facing + swing * dt;
			float bearing = yaw * Mathf.Deg2Rad;
			var step = new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing) * Squash);
			// The squashed step's length is raised to Foreshorten, so travel up the screen is
			// slowed less than Squash alone would slow it. Straight up, the length is 0.4 and
			// 0.4^0.65 ≈ 0.55 of the speed across the screen.
			step = (step / step.magnitude) * Mathf.Pow(step.magnitude, Foreshorten);
			var from = _rb != null ? _rb.position : (Vector2)transform.position;
			var to = from + step * (_speed * dt);
			// Crush runs before Blocked and uses the target speed while the keys ask to move. A
			// stopped tank pressing into a fence still crushes it, and the spot recorded in
			// _crushed frees the blocked cell in this same tick.
			Crush(from, bearing, Mathf.Abs(target) > 0.01f ? target : _speed, !Mathf.Approximately(swing, 0f));
			if (Mathf.Abs(_speed) > 0.001f && Blocked(to, bearing, _speed))
			{
				_speed = 0f;
				to = from;
			}
			// A turn that would put a corner on a blocked cell is cancelled; the move already
			// decided stands.
			if (!Mathf.Approximately(yaw, facing) && Blocked(to, bearing, 0f)) yaw = facing;
			_turning = (yaw - facing) / dt;
			// Turning on the spot still runs the tracks round.
			if (!Mathf.Approximately(yaw, facing) && Mathf.Abs(_speed) < 0.15f)
				Roll(Mathf.Abs(swing) * dt * Mathf.Deg2Rad * HalfWidth / Metres);
			facing = Mathf.Repeat(yaw + 180f, 360f) - 180f;
			// MovePosition lets the kinematic body interpolate between physics steps.
			if (_rb != null) _rb.MovePosition(to);
			else transform.position = new Vector3(to.x, to.y, transform.position.z);
			Bowl(to, _speed, _turning);
			foreach (var gun in _guns) gun.Step(dt);
		}
		
				/// <summary>A blocked cell under its corners, or along the edge it is moving into, stops it, unless it has crushed what was there.</summary>
						bool Blocked(Vector2 at, float yaw, float speed)
		{
			float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw);
			float L = HalfLength, W = HalfWidth;
			_probe[0] = new Vector2(-L, -W);
			_probe[1] = new Vector2(L, -W);
			_probe[2] = new Vector2(L, W);
			_probe[3] = new Vector2(-L, W);
			foreach (var p in _probe)
			{
				var w = at + Placed(p, c, s);
				// A corner over a cell reading 3 or more stops it, even when it is only turning.
				// Points inside a recent crush radius are let through.
				if (Core.NavGrid.At(w) >= 3 && !Crushed(w)) return true;
			}
			if (Mathf.Abs(speed) < 0.01f) return false;
			float ahead = speed > 0f ? L : -L;
			const float Spacing = 0.3625f;
			// Leading-edge probes run 0.3625 m apart from -W up to W. Only the edge on the side it
			// is moving is probed.
			for (float z = -W; z <= W; z += Spacing)
			{
				var w = at + Placed(new Vector2(ahead, z), c, s);
				if (Core.NavGrid.At(w) >= 3 && !Crushed(w)) return true;
			}
			return false;
		}
		
		/// <summary>Marks the hull on the nav grid (<see cref="Core.NavGrid.AddBox"/>) while nobody is in it.</summary>
		void Lay()
		{
			// The hull is marked only in play, once, while empty and not a copy. A _laid value of
			// 0 means no box is held.
			if (!Application.isPlaying || _laid != 0 || Busy || NetDriven) return;
			float c = Mathf.Cos(Heading), s = Mathf.Sin(Heading);
			float L = HalfLength, W = HalfWidth;
			_corners[0] = (Vector2)transform.position + Placed(new Vector2(-L, -W), c, s);
			_corners[1] = (Vector2)transform.position + Placed(new Vector2(L, -W), c, s);
			_corners[2] = (Vector2)transform.position + Placed(new Vector2(L, W), c, s);
			_corners[3] = (Vector2)transform.position + Placed(new Vector2(-L, W), c, s);
			_laid = Core.NavGrid.AddBox(_corners, 4);
		}
		void Unlay() { if (_laid != 0) { Core.NavGrid.RemoveBox(_laid); _laid = 0; } }
		
		/// <summary>Becomes a copy: it stops running on its own and does what is told of it.</summary>
				public void NetDrive(bool on)
		{
			NetDriven = on;
			if (_rb != null) _rb.bodyType = RigidbodyType2D.Kinematic;
			if (on) Unlay();
		}
		
				/// <summary>Where it is, which way it's facing, how fast it's going, and where its guns point.</summary>
				public void NetPlace(Vector2 at, float facingDegrees, float speed, float[] aims)
		{
			// Both the body and the transform are set, so the copy stands exactly where it is told
			// this frame.
			if (_rb != null) _rb.position = at;
			transform.position = new Vector3(at.x, at.y, transform.position.z);
			float turn = Mathf.DeltaAngle(facing, facingDegrees);
			// The turn rate is derived from the change since the last placing over this frame's
			// time. For example, 1° over 0.02 s gives 50°/s, which drives Bowl and CopyCrushes on
			// a copy.
			_turning = Mathf.Abs(turn) > 0.01f && Time.deltaTime > 0f ? turn / Time.deltaTime : 0f;
			facing = facingDegrees;
			// A null aims list leaves the guns as they are.
			_speed = speed;
			if (aims == null) return;
			for (int i = 0; i < _guns.Length && i < aims.Length; i++) _guns[i].NetLaid(aims[i]);
		}
		
		// -- Art -------------------------------------------------------------
		// The model set for a kind: a roll cycle for the body, <c>inside</c> and <c>near</c> layers for when it's open,
		// and a <c>tank.json</c> with its size, seats and guns.
		readonly BakedLayer[] _layers = new BakedLayer[2];
		readonly int[] _looks = new int[2];
		readonly BakedLayer.Clip[] _clips = new BakedLayer.Clip[2];
		
		BakedSet _set;
		BakedLayer _body, _inside, _near;
		Extra _extra;
		Kind _setKind;
		Seat[] _seats = System.Array.Empty<Seat>();
		TankGun[] _guns = System.Array.Empty<TankGun>();
		int _fitHeading = -1;
		Transform _art;
		SpriteRenderer _closed, _open, _over;
		Transform _openGroup, _overGroup;
		PolygonCollider2D _footprint;
		Rigidbody2D _rb;
		Material _litMaterial;
		float _track, _speed, _turning;
		int _laid;
		
								[System.Serializable] public class SeatData { public string name; public float[] at; public float bearing; public float view; public string gun; }
		[System.Serializable] public class GunData { public string name; public float[] at; public float rest; public float[] arc; public float @out; public float back; public float bore; }
		[System.Serializable] class Extra { public float pitch; public float length; public float tracks; public int frames; public float[] box; public SeatData[] seats; public GunData[] guns; public float grow = 1f; }
		internal bool Open => _shownOpen;
		
		const string Folder = "Tanks", Over = "Effects";
		const float Foreshorten = 0.65f;
		const float StandLower = 0.1f;
		const int InsideOrder = 31001, CrewOrder = 31002, WallsOrder = 31003;
		const HideFlags Hidden = HideFlags.DontSave | HideFlags.NotEditable;
		static Material _unlit;
		static readonly Color Lamp = new Color(1f, 0.93f, 0.82f);

		readonly Vector2[] _outline = new Vector2[4];
		bool Load()
		{
			// Loading is cached per kind, and OnValidate clears _set to force a reload. The return
			// value says whether a body layer exists.
			if (_set != null && _setKind == kind) return _body != null;
			_setKind = kind;
			_fitHeading = -1;
			_set = BakedSet.Of(Folder, kind.ToString());
			_body = _set?.Layer("body");
			// The ones it uses when you look in.
			_inside = _set != null && _set.Has("inside") ? _set.Layer("inside") : null;
			_near = _set != null && _set.Has("near") ? _set.Layer("near") : null;
			var json = _set != null ? Modding.ModResources.Load<UnityEngine.TextAsset>(_set.root + "tank") : null;
			// Without a tank.json, the defaults are a pitch of 0.27 and 8 frames, and the Mark IV
			// stations.
			_extra = json != null ? UnityEngine.JsonUtility.FromJson<Extra>(json.text)
				: new Extra { pitch = 0.27f, frames = 8 };
			Stations();
			return _body != null;
		}
		
		void Stations()
		{
			// If either seats or guns are missing, both are replaced with the Mark IV's.
			if (_extra.seats == null || _extra.seats.Length == 0 || _extra.guns == null || _extra.guns.Length == 0) MarkIV();
			var guns = _extra.guns ?? System.Array.Empty<GunData>();
			var seats = _extra.seats ?? System.Array.Empty<SeatData>();
			foreach (var gun in _guns) gun?.Gone();
			_guns = new TankGun[guns.Length];
			for (int i = 0; i < guns.Length; i++) _guns[i] = new TankGun(this, i, guns[i]);
			var old = _seats;
			_seats = new Seat[seats.Length];
			for (int i = 0; i < seats.Length; i++)
			{
				_seats[i] = new Seat { index = i, data = seats[i], aim = 0f };
				// A seat keeps its man and crew body only if the same index has the same name as
				// before.
				if (i < old.Length && old[i].data != null && old[i].data.name == seats[i].name)
				{
					_seats[i].who = old[i].who;
					_seats[i].crew = old[i].crew;
					_seats[i].crew?.MoveTo(_seats[i]);
				}
				// A seat's aim starts at its gun's rest bearing.
				foreach (var g in _guns) if (g.data.name == seats[i].gun) { _seats[i].gun = g; _seats[i].aim = g.data.rest; }
			}
		}
		
				/// <summary>Mark IV's stations, for a set with no seats or guns of its own: driver and commander at the front,
		/// a six-pounder gunner on each side, and a Lewis gunner on each side further back. Positions are metres off
		/// the model's middle, scaled by <see cref="Grow"/>.</summary>
		void MarkIV()
		{
			float g = Grow, mid = 4.025f;
			// Takes (along from the model's rear, up, across) and centres it on mid, scaled by
			// Grow. For example, the driver's 6.8 becomes 2.775 m ahead at Grow 1.
			float[] V(float xr, float c, float d) => new[] { (xr - mid) * g, c * g, d * g };
			_extra.seats = new[]
			{
				new SeatData { name = "Driver", at = V(6.8f, 0.7f, 0.38f), bearing = 0f, view = 24f },
				new SeatData { name = "Commander", at = V(6.8f, 0.7f, -0.38f), bearing = 0f, view = 30f, gun = "LewisFront" },
				new SeatData { name = "GunnerLeft", at = V(4f, 0.77f, 1.15f), bearing = 70f, view = 14f, gun = "SixLeft" },
				new SeatData { name = "GunnerRight", at = V(4f, 0.77f, -1.15f), bearing = -70f, view = 14f, gun = "SixRight" },
				new SeatData { name = "LewisLeft", at = V(3.45f, 0.77f, 1.45f), bearing = 150f, view = 18f, gun = "LewisLeft" },
				new SeatData { name = "LewisRight", at = V(3.45f, 0.77f, -1.45f), bearing = -150f, view = 18f, gun = "LewisRight" },
			};
			_extra.guns = new[]
			{
				new GunData { name = "SixLeft", at = V(4.35f, 1.55f, 2.04f), rest = 70f, arc = new[] { 5f, 105f }, @out = 1.05f * g, back = 0.7f * g, bore = 0.055f * g },
				new GunData { name = "SixRight", at = V(4.35f, 1.55f, -2.04f), rest = -70f, arc = new[] { -105f, -5f }, @out = 1.05f * g, back = 0.7f * g, bore = 0.055f * g },
				new GunData { name = "LewisFront", at = V(7.6f, 1.6f, 0f), rest = 0f, arc = new[] { -40f, 40f } },
				new GunData { name = "LewisLeft", at = V(3f, 1.5f, 1.85f), rest = 150f, arc = new[] { 100f, 200f } },
				new GunData { name = "LewisRight", at = V(3f, 1.5f, -1.85f), rest = -150f, arc = new[] { -200f, -100f } },
			};
		}
		
		void Awake() { if (Application.isPlaying) _sounds = new TankSounds(this); }
		
		void OnEnable()
		{
			if (!All.Contains(this)) All.Add(this);
			// _was is reset so Update does not read enabling as a move.
			_was = (Vector2)transform.position;
			_footprint = GetComponent<PolygonCollider2D>();
			if (Application.isPlaying)
			{
				// The collider and body are added only in play; in the editor only what is already
				// there is used.
				if (_footprint == null) _footprint = gameObject.AddComponent<PolygonCollider2D>();
				if (!TryGetComponent<Rigidbody2D>(out _rb))
				{
					_rb = gameObject.AddComponent<Rigidbody2D>();
					_rb.bodyType = RigidbodyType2D.Kinematic;
					_rb.interpolation = RigidbodyInterpolation2D.Interpolate;
				}
			}
			_fitHeading = -1;
			Build();
			Load();
			Show();
			Lay();
		}
		
		void OnDisable()
		{
			if (Application.isPlaying)
				foreach (var seat in _seats)
					if (seat.who != null) Unseat(seat, Doorstep());
			Unlay();
			Driven.Remove(this);
			All.Remove(this);
			_sounds?.Quiet();
			_vision?.Off();
			foreach (var g in _guns) g.Gone();
			if (_art == null) return;
			if (Application.isPlaying) Destroy(_art.gameObject);
			else DestroyImmediate(_art.gameObject);
			_art = null;
		}
		
		void OnValidate() { if (isActiveAndEnabled && _art != null) { _set = null; Show(); } }
		
		/// <summary>The model, held in a hidden child: the shut body, the inside, and the near walls, each in its own sorting group.</summary>
		void Build()
		{
			for (int i = transform.childCount - 1; i >= 0; i--)
			{
				var child = transform.GetChild(i);
				// Leftover hidden art children are removed before new ones are built, so the model
				// is never doubled.
				if (child.name != "Tank" || (child.hideFlags & HideFlags.DontSave) == 0) continue;
				if (Application.isPlaying) Destroy(child.gameObject);
				else DestroyImmediate(child.gameObject);
			}
			var art = new GameObject("Tank") { hideFlags = Hidden };
			art.transform.SetParent(transform, false);
			_art = art.transform;
			_closed = Group("Shut", out _);
			_open = Group("Inside", out _openGroup);
			_over = Group("Walls", out _overGroup);
			// The lit material is whatever the new renderer starts with, and Lift and GunMaterial
			// restore it.
			_litMaterial = _closed.sharedMaterial;
			// New renderers are not lifted, so the flag must start false.
			_lifted = false;
		}
		
		/// <summary>An unlit sprite material for the inside and the crew while someone is in it.</summary>
		static Material Unlit
		{
			get
			{
				if (_unlit == null)
				{
					// Any unlit 2D shader will do, Default sprite as a fallback where there isn't one.
					var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default") ?? Shader.Find("Sprites/Default");
					_unlit = shader != null ? new Material(shader) { name = "Tank Inside" } : null;
				}
				return _unlit;
			}
		}
		
		internal Material GunMaterial => _lifted && Unlit != null ? Unlit : _litMaterial;
		internal Color GunColour => _lifted ? Lamp : Color.white;
		bool _lifted;
		
		/// <summary>Raises the inside and its near wall onto the effects layer and lights them as though a lamp were lit in
		/// there, and puts them back when it's left.</summary>
		void Lift(bool on)
		{
			// Runs only on a change, so every frame's Show does not reassign materials.
			if (_lifted == on || _open == null) return;
			_lifted = on;
			var insideSorting = _openGroup.GetComponent<UnityEngine.Rendering.SortingGroup>();
			var wallsSorting = _overGroup.GetComponent<UnityEngine.Rendering.SortingGroup>();
			foreach (var (sorting, order) in new[] { (insideSorting, InsideOrder), (wallsSorting, WallsOrder) })
			{
				sorting.sortingLayerName = on ? Over : "Default";
				sorting.sortingOrder = on ? order : 0;
			}
			foreach (var r in new[] { _open, _over })
			{
				r.sharedMaterial = on && Unlit != null ? Unlit : _litMaterial;
				r.color = on ? Lamp : Color.white;
			}
		}
		
		/// <summary>The men <see cref="LiftCrew"/> has lifted, with the sorting group and the material of each renderer
		/// they had before that.</summary>
		readonly Dictionary<Player.Character, (UnityEngine.Rendering.SortingGroup sorting, int layer, int order,
			List<(UnityEngine.SpriteRenderer renderer, Material material)> looks)> _crewLifted = new();
		
		/// <summary>Lifts a man sitting in it above the walls by lighting him the way <see cref="Lift"/> lights the inside, and
		/// puts him back down again when he stops.</summary>
		void LiftCrew(Player.Character who, bool on)
		{
			if (who == null) return;
			if (!on)
			{
				if (!_crewLifted.TryGetValue(who, out var old)) return;
				if (old.sorting != null) { old.sorting.sortingLayerID = old.layer; old.sorting.sortingOrder = old.order; }
				foreach (var (r, m) in old.looks) if (r != null) r.sharedMaterial = m;
				_crewLifted.Remove(who);
				return;
			}
			// A man is lifted once. With no unlit material nothing is changed, and the later
			// restore finds nothing to undo.
			if (_crewLifted.ContainsKey(who) || Unlit == null) return;
			var sorting = who.GetComponent<UnityEngine.Rendering.SortingGroup>() ?? who.GetComponentInChildren<UnityEngine.Rendering.SortingGroup>(true);
			var looks = new List<(UnityEngine.SpriteRenderer, Material)>();
			foreach (var r in who.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true))
			{
				var material = r.sharedMaterial;
				// Only sprites on the lit default shader are swapped, and only those are restored.
				if (material == null || material.shader == null || !material.shader.name.Contains("Sprite-Lit-Default")) continue;
				looks.Add((r, material));
				r.sharedMaterial = Unlit;
			}
			_crewLifted[who] = (sorting, sorting != null ? sorting.sortingLayerID : 0, sorting != null ? sorting.sortingOrder : 0, looks);
			if (sorting != null) { sorting.sortingLayerName = Over; sorting.sortingOrder = CrewOrder; }
		}
		
		SpriteRenderer Group(string name, out Transform group)
		{
			var g = new GameObject(name) { hideFlags = Hidden };
			g.transform.SetParent(_art, false);
			g.AddComponent<UnityEngine.Rendering.SortingGroup>();
			group = g.transform;
			var go = new GameObject("Sprite") { hideFlags = Hidden };
			go.transform.SetParent(g.transform, false);
			var r = go.AddComponent<SpriteRenderer>();
			// Pivot sorting lets the group offsets set by Sorted decide the draw order.
			r.spriteSortPoint = SpriteSortPoint.Pivot;
			return r;
		}
		
				/// <summary>The group a gun is drawn in: the inside or the walls while it's open, the shut body otherwise.</summary>
						internal Transform GunParent(bool near) => _shownOpen ? (near ? _overGroup : _openGroup) : _closed.transform.parent;
		
		// -- Tick --------------------------------------------------------
		readonly Vector2[] _corners = new Vector2[4], _probe = new Vector2[4];
		Vector2 _was;
		bool _shownOpen;

		void Update()
		{
			if (_art == null) Build();
			var at = (Vector2)transform.position;
			var moved = at - _was;
			_was = at;
			// Catches movement by anything, including FixedUpdate, so the tracks roll for every
			// move.
			if (Application.isPlaying && moved.sqrMagnitude > 1e-8f)
			{
				var s = new Vector2(moved.x, moved.y / Squash);
				// Turning to face the motion applies only to an empty tank that is not a copy.
				if (!Busy && !NetDriven && faceMotion && s.sqrMagnitude > 1e-6f)
				{
					float toward = Mathf.Atan2(s.y, s.x) * Mathf.Rad2Deg;
					// Moved backwards, it backs rather than turning right round.
					if (Mathf.Abs(Mathf.DeltaAngle(facing, toward)) > 100f) toward += 180f;
					facing = Mathf.MoveTowardsAngle(facing, toward, turnRate * Time.deltaTime);
				}
				// The track runs backwards when it moves against its nose.
				Roll(s.magnitude * Mathf.Sign(Vector2.Dot(s, new Vector2(Mathf.Cos(Heading), Mathf.Sin(Heading)))));
			}
			// Where it decides, the men at the seats work the guns; a copy only steps them along from what it's told.
			if (Application.isPlaying)
			{
				if (Decides && !NetDriven) foreach (var s in _seats) s.gun?.Work(s, Time.deltaTime);
				else foreach (var gun in _guns) gun.Step(Time.deltaTime);
				foreach (var g in _guns) g.Tick(Time.deltaTime);
				_sounds?.Tick(Time.deltaTime);
			}
			Show();
		}
		
		/// <summary>The local player's view from his seat, once the tank has moved this frame.</summary>
						void LateUpdate()
		{
			if (!Application.isPlaying) return;
			// Runs after the tank moved this frame, so the view follows where it now stands.
			var local = Player.PlayerMovement.Local;
			var sat = local != null ? SeatOf(local) : null;
			if (sat != null) (_vision ?? (_vision = new TankVision())).Look(this, sat);
			else _vision?.Off();
		}
		
		void Show()
		{
			if (_art == null || !Load()) return;
			int frames = Mathf.Max(1, _extra.frames);
			float pitch = Mathf.Max(0.01f, _extra.pitch);
			// The frame of the roll cycle the tracks are up to, one cycle every <see cref="Extra.pitch"/> of them.
			int track = Mathf.FloorToInt(_track / pitch * frames);
			int wheel = ((track % frames) + frames) % frames;
			// Open when asked to be, or while the local player is in it.
			bool open = _inside != null && (showInside || (Application.isPlaying && Player.PlayerMovement.Local != null && SeatOf(Player.PlayerMovement.Local) != null));
			if (open != _shownOpen)
			{
				_shownOpen = open;
				foreach (var g in _guns) g.Reparent();
			}
			// Lighting the inside follows only the local player being aboard, not showInside.
			Lift(open && Application.isPlaying && Player.PlayerMovement.Local != null && SeatOf(Player.PlayerMovement.Local) != null);
			int count = 0;
			if (open)
			{
				Add(ref count, _inside, wheel);
				if (_near != null) Add(ref count, _near, wheel);
			}
			else Add(ref count, _body, wheel);
			bool ok = true;
			// When Drawn says no, the sprites are left alone but the heading step is still taken.
			bool drawn = !Application.isPlaying || BakedSheets.Drawn(transform.position, out ok);
			int unit = drawn
				? BakedSheets.Together(_layers, _looks, _clips, count, _set.Heading(Heading), ok)
				: _set.Heading(Heading);
			if (drawn)
			{
				if (open)
				{
					_closed.sprite = null;
					_open.sprite = BakedSheets.Frame(_inside, "", _clips[0], wheel, unit, ok);
					_over.sprite = _near != null ? BakedSheets.Frame(_near, "", _clips[1], wheel, unit, ok) : null;
					Sorted(unit);
				}
				else
				{
					_closed.sprite = BakedSheets.Frame(_body, "", _clips[0], wheel, unit, ok);
					_open.sprite = null;
					_over.sprite = null;
				}
			}
			if (Application.isPlaying)
			{
				foreach (var s in _seats) if (s.who != null) Shown(s.who, open, true);
				// The guns are drawn at the snapped heading the body shows, not the exact facing.
				foreach (var gun in _guns) gun.Draw(unit * Mathf.PI * 2f / _set.headings);
			}
			// The collision outline follows the heading that's drawn.
			if (_footprint != null && unit != _fitHeading)
			{
				// The outline is rebuilt only when the drawn heading step changes.
				_fitHeading = unit;
				float bearing = unit * Mathf.PI * 2f / _set.headings;
				float c = Mathf.Cos(bearing), s = Mathf.Sin(bearing);
				float w = HalfWidth;
				_outline[0] = Placed(new Vector2(-HalfLength, -w), c, s);
				_outline[1] = Placed(new Vector2(HalfLength, -w), c, s);
				_outline[2] = Placed(new Vector2(HalfLength, w), c, s);
				_outline[3] = Placed(new Vector2(-HalfLength, w), c, s);
				_footprint.SetPath(0, _outline);
			}
		}
		
		/// <summary>Moves the inside's group to the far edge of the hull and the walls' group to the near edge on this
		/// heading, keeping their sprites where they were drawn, so each sorts by its own edge.</summary>
		void Sorted(int heading)
		{
			float bearing = heading * Mathf.PI * 2f / _set.headings;
			float c = Mathf.Cos(bearing), sn = Mathf.Sin(bearing);
			float top = float.MinValue, bottom = float.MaxValue;
			foreach (var corner in new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) })
			{
				// box[2], when given, is the half width used for sorting.
				var w = Placed(new Vector2(corner.x * HalfLength, corner.y * ((_extra.box != null && _extra.box.Length > 2) ? _extra.box[2] : HalfWidth)), c, sn);
				top = Mathf.Max(top, w.y);
				bottom = Mathf.Min(bottom, w.y);
			}
			// The group is moved to the edge and its sprite is offset by the opposite amount, so
			// the drawing stays put while the sort point moves.
			_openGroup.localPosition = new Vector3(0f, top + 0.05f, 0f);
			_open.transform.localPosition = new Vector3(0f, -(top + 0.05f), 0f);
			_overGroup.localPosition = new Vector3(0f, bottom - 0.05f, 0f);
			_over.transform.localPosition = new Vector3(0f, -(bottom - 0.05f), 0f);
		}
		
		void Add(ref int n, BakedLayer layer, int frame) { _layers[n] = layer; _looks[n] = 0; _clips[n] = layer.Get("roll"); n++; }
		
		readonly Dictionary<Player.Character, List<(Renderer r, bool off)>> _hidden = new();
		/// <summary>A man aboard has what he carries hidden, and the rest of him too while the tank is shut; when he leaves
		/// every renderer goes back to how it was.</summary>
						void Shown(Player.Character who, bool open, bool aboard)
		{
			if (who == null) return;
			if (!_hidden.TryGetValue(who, out var list))
			{
				if (!aboard) return;
				list = new List<(Renderer r, bool off)>();
				// Each renderer's own forceRenderingOff is recorded the first time he is aboard,
				// and restored when he leaves.
				foreach (var r in who.GetComponentsInChildren<Renderer>(true)) list.Add((r, r.forceRenderingOff));
				_hidden[who] = list;
			}
			foreach (var (r, off) in list)
			{
				if (r == null) continue;
				bool weapon = aboard && (r.GetComponentInParent<Player.ProceduralWeapon>() != null || r.GetComponentInParent<Player.Shield>() != null);
				// Aboard, weapons and shields are always hidden, and everything is hidden while
				// the tank is shut.
				r.forceRenderingOff = !aboard ? off : (off || !open) | weapon;
			}
			LiftCrew(who, aboard && open && _lifted);
		}
				/// <summary>Tanks someone is in.</summary>
						static readonly List<Tank> Driven = new();
		internal TankSounds Sounds => _sounds;
		TankSounds _sounds;
		TankVision _vision;
		
		public static readonly List<Tank> All = new();
	}
}
