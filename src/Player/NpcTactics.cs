using Core;
using UnityEngine;

namespace Player
{
	/// <summary>Combat positioning for NPCs: firing spots with a clear arrow line (on the ground or on
	/// raised floors), cover from an archer, and places behind allied shield bearers.</summary>
	public static class NpcTactics
	{
		private const float ChestHeight = 0.55f;
		private const float CrouchedChest = 0.36f;
		private const float Step = 0.2f;
		private const float ClearsFence = 1.5f;
		private const float StoodOnClear = 3f;

		/// <summary>True when something solid sits between the archer's chest and the point.</summary>
		public static bool Sheltered(Vector2 archer, Vector2 at, bool crouched = false)
		{
			var height = crouched ? CrouchedChest : ChestHeight;
			var span = at - archer;
			var steps = span.magnitude;
			// Closer than 0.5 there is nothing between to sample, so such a point never counts as
			// sheltered.
			if (steps < 0.5f) return false;
			// Samples every 0.2 from 0.4 out to 0.25 short of the point, skipping both bodies; at
			// 2 apart that is seven samples, 0.4 to 1.6.
			for (var d = 0.4f; d < steps - 0.25f; d += Step)
				if (WorldLight.HeightVolume.SolidAtAny(archer + span * (d / steps), height) != null)
					return true;
			return false;
		}

		/// <summary>True when an arrow fired from here would reach the target's chest with nothing solid
		/// in the way. From a raised spot the test allows for what the archer stands on.</summary>
		public static bool ArrowLine(Vector2 from, float fromUp, Vector2 to, float toUp)
		{
			var span = to - from;
			var steps = span.magnitude;
			// Closer than 0.5 the line is taken as clear without sampling.
			if (steps < 0.5f) return true;
			var start = fromUp + ChestHeight;
			var end = toUp + 0.495f;
			// Only an archer more than 0.4 up gets the raised-floor test; the floor under them is
			// sampled 0.15 below the feet, never below 0.
			var rising = fromUp > 0.4f;
			var deck = rising
				? WorldLight.HeightVolume.SolidAtAny(from, Mathf.Max(0f, fromUp - 0.15f))
				: null;
			for (var d = 0.4f; d < steps - 0.25f; d += Step)
			{
				var point = from + span * (d / steps);
				// The arrow height falls linearly: from 2 up to a grounded target it starts at
				// 2.55, ends at 0.495 and is about 1.52 halfway.
				var height = Mathf.Lerp(start, end, d / steps);
				var hit = rising
					? WorldLight.HeightVolume.SolidAtAny(point, height, from, ClearsFence, deck, StoodOnClear)
					: WorldLight.HeightVolume.SolidAtAny(point, height);
				if (hit != null) return false;
			}
			return true;
		}

		/// <summary>Where to stand to shoot at this target. When already on a raised floor, a spot on
		/// that floor is looked for first. Otherwise ground spots in rings around the target and points
		/// along raised floors are scored, each needing a clear arrow line.</summary>
		public static bool FiringSpot(Character self, Character target, float near, float far,
			out Vector2 spot, out float up)
		{
			spot = self.transform.position;
			up = 0f;
			var here = (Vector2)self.transform.position;
			var them = (Vector2)target.transform.position;
			var theirUp = target.standingHeight;
			var best = float.MaxValue;

			var deck = Environment.Levels.On(self);
			// A spot on the floor already stood on wins outright, and ground spots are then not
			// scored at all.
			if (deck != null && deck.claimsGround
				&& deck.height >= 0.5f && SpotOn(deck, here, them, theirUp, near, far, out spot))
			{
				up = deck.height;
				return true;
			}

			var reach = NavGrid.Spread(here, 16f, false);
			for (var r = 0; r < 3; r++)
			{
				// Three rings at 1/6, 1/2 and 5/6 of the way from near to far; near 4, far 10
				// gives 5, 7 and 9.
				var radius = Mathf.Lerp(near, far, (r + 0.5f) / 3f);
				for (var s = 0; s < 16; s++)
				{
					// Sixteen directions 22.5 degrees apart, the middle ring turned half a step
					// from the other two.
					var angle = (s + r * 0.5f) * 22.5f * Mathf.Deg2Rad;
					var at = them + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
					if (!NavGrid.Place(at, 0.4f, out var where)) continue;
					if (!reach.To(where, out var road)) continue;
					if (!ArrowLine(where, 0f, them, theirUp)) continue;
					// Lower is better: each unit walked costs 0.2 and each unit of radius takes
					// off 0.1.
					var score = road * 0.2f - radius * 0.1f;
					// A spot with cover from the target one unit off in any of four directions
					// loses one point, at most once.
					foreach (var edge in Round)
						if (Sheltered(them, where + edge, crouched: true)) { score -= 1f; break; }
					if (score < best) { best = score; spot = where; up = 0f; }
				}
			}

			foreach (var floor in Environment.Platform.All)
			{
				if (floor == null) continue;
				// Floors with an area count only when they claim ground; line floors always count.
				if (floor.HasArea && !floor.claimsGround) continue;
				if (floor.line.Count < 2) continue;
				if (floor.height < 0.5f) continue;
				var len = 0f;
				for (var i = 1; i < floor.line.Count; i++)
					len += Vector2.Distance(floor.line[i - 1], floor.line[i]);
				for (var d = 0f; d <= len; d += ClearsFence)
				{
					var point = floor.Point(d);
					var gap = Vector2.Distance(point, them);
					if (gap < near || gap > far + 2f) continue;
					if (!ArrowLine(point, floor.height, them, theirUp)) continue;
					// Straight-line distance, not walking distance; each unit of floor height is
					// worth 1.5 and competes with ground spots for the same best.
					var score = Vector2.Distance(here, point) * 0.25f - floor.height * 1.5f;
					if (score < best) { best = score; spot = point; up = floor.height; }
				}
			}
			// On false, spot stays at our own position and up at 0.
			return best < float.MaxValue;
		}

		/// <summary>The spot on this floor nearest to here that is in range and has a clear arrow line
		/// to the target.</summary>
		private static bool SpotOn(Environment.Platform floor, Vector2 here, Vector2 them, float theirUp,
			float near, float far, out Vector2 spot)
		{
			var found = here;
			var best = float.MaxValue;

			void Try(Vector2 at)
			{
				if (!floor.Contains(at, -0.05f)) return;
				var gap = Vector2.Distance(at, them);
				var travel = Vector2.Distance(here, at);
				// The travel test comes first so the costly arrow line runs only for points that
				// would win.
				if (travel >= best || gap < near || gap > far + 2f
					|| !ArrowLine(at, floor.height, them, theirUp)) return;
				best = travel;
				found = at;
			}

			// Standing still is preferred; when the current place works nothing else is tried.
			Try(here);
			if (best < float.MaxValue) { spot = found; return true; }
			if (!floor.HasArea && floor.line.Count >= 2)
			{
				float total = 0f;
				for (var i = 1; i < floor.line.Count; i++)
					total += Vector2.Distance(floor.line[i - 1], floor.line[i]);
				for (float d = 0f; d <= total; d += 1f) Try(floor.Point(d));
			}
			else
			{
				// Area floors: eight rings one unit apart, twelve directions each, pulled back
				// onto the floor.
				for (var ring = 1; ring <= 8; ring++)
					for (var s = 0; s < 12; s++)
					{
						var angle = (s + ring * 0.5f) * 30f * Mathf.Deg2Rad;
						Try(floor.Clamp(here + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring));
					}
			}
			spot = found;
			return best < float.MaxValue;
		}

		/// <summary>A place out of sight of the archer, found by taking a compass of points at some
		/// distance, keeping the ones the archer cannot see across, and preferring the nearest.
		/// While playing, closeness is judged by the walking distance on the grid.</summary>
		public static bool FindCover(Vector2 here, Vector2 archer, float radius, out Vector2 spot)
		{
			spot = here;
			var best = float.MaxValue;
			var crow = Vector2.Distance(here, archer);
			// Outside play there is no grid, so straight-line distance stands in.
			var reach = Application.isPlaying ? NavGrid.Spread(here, radius * 1.6f, false) : null;
			for (var ring = 1; ring <= CoverRings; ring++)
			{
				var d = radius * ring / CoverRings;
				for (var s = 0; s < 12; s++)
				{
					var angle = (s + ring * 0.5f) * 30f * Mathf.Deg2Rad;
					var at = here + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * d;
					if (!NavPath.TryPlaceOnMesh(at, out var onMesh, 0.4f)) continue;
					var from = Vector2.Distance(onMesh, archer);
					if (from < FromArcher || !Sheltered(archer, onMesh, crouched: true)) continue;
					var kept = Vector2.Distance(here, onMesh);
					// Points the grid cannot reach are dropped; otherwise walking distance
					// replaces straight distance.
					if (reach != null && !reach.To(onMesh, out kept)) continue;
					// Ending further from the archer costs 0.6 per unit and closing in earns as
					// much: walking 4 to end 2 nearer scores 2.8.
					var score = kept + (from - crow) * ClosingTax;
					if (score < best) { best = score; spot = onMesh; }
				}
			}
			return best < float.MaxValue;
		}
		private static readonly Vector2[] Round = { Vector2.right, Vector2.left, Vector2.up, Vector2.down };
		private const int CoverRings = 3;
		/// <summary>A spot this near to the archer is not cover, however solid the wall beside it.</summary>
		private const float FromArcher = 2.5f;
		/// <summary>Weight of the change in distance to the archer against the distance walked.</summary>
		private const float ClosingTax = 0.6f;

		/// <summary>A living allied NPC carrying a big shield, within reach and not much further from
		/// the archer than we are, preferring the nearest and least used; or null.</summary>
		public static NpcBrain ShieldFor(NpcBrain self, Character archer, float within)
		{
			if (self == null || archer == null) return null;
			var at = (Vector2)self.transform.position;
			var toThem = (Vector2)archer.transform.position;
			var gap = Vector2.Distance(at, toThem);
			NpcBrain best = null;
			var bestCost = float.MaxValue;
			foreach (var other in Character.All)
			{
				if (other == null || other == self || !other.IsAlive) continue;
				if (other is not NpcBrain ally || ally.Downed) continue;
				if (!Factions.AreAllies(self, other)) continue;
				if (!Shield.Big(other)) continue;
				var there = Vector2.Distance(at, (Vector2)other.transform.position);
				if (there > within) continue;
				// Allies more than 1.5 further from the archer than we are do not count.
				if (Vector2.Distance((Vector2)other.transform.position, toThem) > gap + ClearsFence) continue;
				// Each NPC the ally already shelters weighs like 0.8 of distance.
				var cost = there + ally.Sheltering * 0.8f;
				if (cost < bestCost) { bestCost = cost; best = ally; }
			}
			return best;
		}

		/// <summary>A place behind the bearer, away from the archer. Slot 0 stands straight behind;
		/// further slots fan out to alternating sides and stand a little further back.</summary>
		public static Vector2 Lee(Character bearer, Vector2 archer, int slot)
		{
			var at = (Vector2)bearer.transform.position;
			var away = at - archer;
			away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.down;
			// Slot 1 turns 28 degrees at 0.92, slot 2 turns -28, slot 3 turns 56 at 1.04; the turn
			// caps at 70 degrees.
			var side = slot == 0 ? 0 : slot % 2 == 1 ? 1 : -1;
			var out_ = (slot + 1) / 2;
			var fan = side * Mathf.Min(out_ * 28f, 70f);
			var stand = 0.8f + out_ * 0.12f;
			return at + (Vector2)(Quaternion.Euler(0f, 0f, fan) * (Vector3)away) * stand;
		}

		/// <summary>Which side to pass the archer on: the side away from the other NPCs targeting the
		/// same archer. 0 when there are none; when they are in line, the side is picked by hash.</summary>
		public static float FlankSide(NpcBrain self, Character archer)
		{
			var at = (Vector2)self.transform.position;
			var toThem = (Vector2)archer.transform.position - at;
			var others = Vector2.zero;
			var n = 0;
			foreach (var other in Character.All)
			{
				if (other == null || other == self || !other.IsAlive) continue;
				if (other is not NpcBrain ally) continue;
				if (ally.Target != archer) continue;
				others += (Vector2)other.transform.position;
				n++;
			}
			if (n == 0) return 0f;
			var fromFriends = at - others / n;
			// The sign of this cross product tells which side of our line to the archer the
			// others' mean lies on.
			var side = toThem.x * fromFriends.y - toThem.y * fromFriends.x;
			// A near-tie is broken by the hash, so the same NPC keeps its side.
			if (Mathf.Abs(side) < 0.05f) return self.GetHashCode() % 2 == 0 ? 1f : -1f;
			return Mathf.Sign(side);
		}

		/// <summary>Where to stand in a line of shield bearers facing the same archer: spread across
		/// the line by rank, pushed a little towards the archer. out <paramref name="count"/> is the
		/// whole line (bearers plus us).</summary>
		public static Vector2 WallSpot(NpcBrain self, Character archer, float within, float spacing, out int count)
		{
			var here = (Vector2)self.transform.position;
			var toThem = (Vector2)archer.transform.position;
			var centre = here;
			// We count ourselves, so count and centre start with us.
			count = 1;
			foreach (var other in Character.All)
			{
				if (!InWall(self, other, archer, here, within)) continue;
				centre += (Vector2)other.transform.position;
				count++;
			}
			centre /= count;
			var away = toThem - centre;
			away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.up;
			// Here away points from the centre towards the archer, and along is that turned a
			// quarter to the left.
			var along = new Vector2(-away.y, away.x);
			var mine = Vector2.Dot(here - centre, along);
			var below = 0;
			foreach (var other in Character.All)
			{
				if (!InWall(self, other, archer, here, within)) continue;
				var theirs = Vector2.Dot((Vector2)other.transform.position - centre, along);
				// Equal projections are split by hash so no two in the line share a rank.
				if (theirs < mine || (Mathf.Approximately(theirs, mine) && other.GetHashCode() < self.GetHashCode()))
					below++;
			}
			// Ranks sit centred on the line: three with spacing 1 go to -1, 0 and 1, each shifted
			// 0.6 towards the archer.
			return centre + along * ((below - (count - 1) * 0.5f) * spacing) + away * 0.6f;
		}

		private static bool InWall(NpcBrain self, Character other, Character archer, Vector2 here, float within)
		{
			if (other == null || other == self || !other.IsAlive) return false;
			if (other is not NpcBrain ally || ally.Downed || ally.Target != archer) return false;
			if (!Factions.AreAllies(self, other) || !Shield.Big(other)) return false;
			return Vector2.Distance(here, (Vector2)other.transform.position) <= within;
		}
	}
}
