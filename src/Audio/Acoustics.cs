using UnityEngine;

namespace Audio
{
	/// <summary>
	/// Gives a sound a place, and works out what a listener there hears of it.
	/// <para>
	/// Dependencies: Environment.Building, InteriorZone and WorldLight for geometry,
	/// Player.Stealth for whether the way between two points outdoors is open.
	/// </para>
	/// </summary>
	public static class Acoustics
	{
		/// <summary>
		/// Metres per world unit. The scenes are laid out loosely, so this is a judgement rather
		/// than a fact.
		/// </summary>
		public const float Metres = 1.2f;
		const float SpeedOfSound = 343f;

		// Inside this, no fall at all.
		const float Near = 1.5f;

		/// <summary>
		/// Where a character is, taken at their feet: a building's level and room, or else an
		/// interior zone, or else outdoors.
		/// </summary>
		public static Place Where (Player.Character who)
		{
			// A null character gives a default Place: outdoors at the origin, with level and room
			// 0 rather than -1.
			if (who == null)
				return default;

			// A level and room of -1 mean none, until a building fills them in.
			Place place = new Place { at = new Vector2 (who.transform.position.x, who.GroundY), level = -1, room = -1 };

			if (Environment.Building.SoundWhere (who, out place.building, out place.level, out place.room))
				return place;

			// Building is cleared here because the failed lookup still assigns its out value.
			place.building = null;
			place.zone = InteriorZone.At (place.at);

			return place;
		}

		/// <summary>
		/// Where a world-space point is: a building's level and room, or else an interior zone,
		/// or else outdoors.
		/// </summary>
		public static Place Where (Vector2 at)
		{
			Place place = new Place { at = at, level = -1, room = -1 };

			if (Environment.Building.SoundWhere (at, out place.building, out place.level, out place.room))
				return place;

			place.building = null;
			place.zone = InteriorZone.At (at);

			return place;
		}

		/// <summary>
		/// Whether two places are the same circumstances, so that a sound between them pays
		/// nothing for its geometry.
		/// </summary>
		static bool Same (in Place a, in Place b)
		{
			// Places are compared by reference and index only, so any two outdoor places count as
			// the same.
			return a.building == b.building && a.level == b.level && a.room == b.room && a.zone == b.zone;
		}

		/// <summary>
		/// Gain over distance: none lost inside Near, then an inverse fall, faded out to nothing
		/// between seven tenths of the range and the range.
		/// </summary>
		public static float Falloff (float distance, float range)
		{
			float d = Mathf.Max (distance, Near);
			// With Near at 1.5, a distance of 5.5 gives 1.5 / (1.5 + 0.35 * 4), about 0.52. At a
			// range of 10, the fade starts at 7 and reaches zero at 10.
			float fall = Near / (Near + 0.35f * (d - Near));
			float reach = 1f - Mathf.SmoothStep (0f, 1f, Mathf.InverseLerp (range * 0.7f, range, distance));

			return fall * reach;
		}

		/// <summary>
		/// What a listener hears of a source: how loud, how muffled, which echo and how much of it.
		/// </summary>
		public static Heard Hear (Place source, Place listener, float range)
		{
			float path = Vector2.Distance (source.at, listener.at);
			Heard heard = new Heard { from = source.at, gain = 1f, cutoff = 22000f, path = path };

			if (Same (source, listener))
			{
				// Within one unit the line of sight is not checked.
				if (source.Outside && path > 1f)
				{
					// The same open air, but something stands in the way.
					if (!Player.Stealth.Open (source.at, 1.4f, listener.at, 1.4f))
					{
						heard.gain = 0.5f;
						heard.cutoff = 1500f;
					}
				}
			}
			else
			{
				Through (source, listener, out float gain, out float shut);

				// This uses the same falloff as the way round, so the two are compared on equal
				// terms. The chosen gain gets its falloff only once, further down.
				float direct = gain * Falloff (path, range);

				// A way round through the openings that comes out at least as loud as the way
				// through the walls wins, and is heard from the last opening.
				if (Around (source, listener, range, out Heard round) && round.gain * Falloff (round.path, range) >= direct)
				{
					heard = round;
				}
				else
				{
					heard.gain = gain;
					heard.cutoff = shut;
				}
			}

			// Air taking the highest notes out over distance.
			float air = Mathf.Lerp (22000f, 5500f, Mathf.Pow (Mathf.Clamp01 (heard.path / range), 0.8f));

			heard.cutoff = Mathf.Min (heard.cutoff, air);
			heard.gain *= Falloff (heard.path, range);

			// The echo of the source's place, drawn a little towards the listener's where they differ.
			Echo roomOfSound = EchoOf (source);

			heard.echo = Same (source, listener) ? roomOfSound : Echo.Lerp (roomOfSound, EchoOf (listener), 0.3f);

			// The echo's share grows with the path measured against the place's critical
			// distance, and is capped by how long the place rings.
			float dryness = Mathf.Lerp (0.35f, 1.6f, Mathf.InverseLerp (0.3f, 2.5f, heard.echo.decay));

			// A path of 5 units (6 m) with a critical distance of 2 and Clarity 1.7 gives 6 / 3.4
			// ≈ 1.76 before the cap.
			heard.wet = Mathf.Clamp (heard.path * Metres / Mathf.Max (0.1f, heard.echo.critical * Clarity), 0.05f, dryness);

			return heard;
		}

		/// <summary>
		/// What the straight line between two places passes through: floors or walls of one
		/// building, two joined buildings, or the shell at either end.
		/// </summary>
		static void Through (in Place s, in Place l, out float gain, out float cutoff)
		{
			gain = 1f;

			if (s.building != null && s.building == l.building)
			{
				float wall = s.building.WallPass (s.level);

				// Any change of level in one building costs a flat 0.1. On one level, gain is
				// twice the wall pass, never under 0.08.
				gain = s.level != l.level ? 0.1f : Mathf.Max (0.08f, wall * 2f);
			}
			else if (s.building != null && l.building != null && s.building.JoinedTo (l.building))
			{
				// Two shells standing together: a thick wall and no doors in it between them.
				gain = 0.4f;
			}
			else
			{
				// Each end's shell is multiplied in, so a sound between two separate buildings
				// pays both walls.
				if (s.building != null)
				{
					gain *= s.building.WallPass (s.level);
				}
				else if (s.zone != null)
				{
					// The walls of an interior zone.
					gain *= 0.35f;
				}

				if (l.building != null)
				{
					gain *= l.building.WallPass (l.level);
				}
				else if (l.zone != null)
				{
					gain *= 0.35f;
				}
			}

			// A gain of 0.35 or more leaves 1600 Hz. Two interior-zone walls (0.1225) give 0.35 of
			// the way, about 742 Hz.
			cutoff = Mathf.Lerp (280f, 1600f, Mathf.Clamp01 (gain / 0.35f));
		}

		/// <summary>
		/// How a sound inside one building reaches a listener in another, round the corner
		/// rather than through the wall - through a doorway where there is one, and the
		/// ordinary round-the-building path everywhere else.
		/// </summary>
		/// <remarks>Either end being in an interior zone is declined.</remarks>
		static bool Around (in Place s, in Place l, float range, out Heard heard)
		{
			heard = default;

			if (s.zone != null || l.zone != null)
				return false;

			// These working lists are shared statics, so the search must not be re-entered or run
			// from two threads at once.
			InFromOutside.Clear ();
			Doors (s.building);

			if (l.building != s.building)
				Doors (l.building);

			Node start = new Node { building = s.building, level = s.level, room = s.room };
			Node goal = new Node { building = l.building, level = l.level, room = l.room };

			Open.Clear ();
			Closed.Clear ();
			Open.Add (new Step { node = start, at = s.at, before = s.at, gain = 1f, cutoff = 22000f });

			// At most 400 steps are taken. A search that runs out is treated as no way round.
			for (int guard = 0; guard < 400 && Open.Count > 0; guard++)
			{
				// The cheapest step is found by a linear scan over the open list.
				int best = 0;

				for (int i = 1; i < Open.Count; i++)
					if (Open[i].cost < Open[best].cost)
						best = i;

				Step step = Open[best];
				Open.RemoveAt (best);

				// A node can be queued more than once; only its first, cheapest pop is expanded.
				if (IsClosed (step.node))
					continue;

				Closed.Add (step.node);

				if (SameNode (step.node, goal))
				{
					// The last leg to the listener adds its length, and turning a corner on it
					// costs gain and top end.
					Vector2 before = step.at - step.before, final = l.at - step.at;
					// A 90° turn on the last leg gives 0.5, so gain times 0.75 and the cutoff at
					// most 12,100 Hz.
					float turn = before.sqrMagnitude > 0.01f && final.sqrMagnitude > 0.01f
						? Vector2.Angle (before, final) / 180f : 0f;

					heard = new Heard
					{
						from = step.at, path = step.path + final.magnitude,
						gain = step.gain * Mathf.Lerp (1f, 0.5f, turn),
						cutoff = Mathf.Min (step.cutoff, Mathf.Lerp (22000f, 2200f, turn))
					};

					// Near is 1.5, so a way round longer than one and a half ranges is declined.
					return heard.path < range * Near;
				}

				// From outdoors, every collected door into either end's building is a next step.
				if (step.node.Outdoors)
				{
					foreach (var in_ in InFromOutside)
					{
						Push (step, new Node { building = in_.b, level = in_.l, room = in_.r }, in_.w, range);
					}
				}
				else
				{
					step.node.building.SoundWays (step.node.level, step.node.room, Ways);

					foreach (Environment.Building.SoundWay way in Ways)
					{
						// A way with no room leads outdoors, which is the default node.
						Node next = way.room >= 0
							? new Node { building = step.node.building, level = way.level, room = way.room }
							: default;

						Push (step, next, way, range);
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Every way from a building's rooms out of doors, once.
		/// </summary>
		static void Doors (Environment.Building building)
		{
			if (building == null)
				return;

			for (int l = 0; l < building.FloorCount; l++)
				for (int rooms = building.RoomCountOf (l), r = 0; r < rooms; r++)
				{
					building.SoundWays (l, r, Ways);

					foreach (Environment.Building.SoundWay way in Ways)
						if (way.room < 0)
							InFromOutside.Add ((building, l, r, way));
				}
		}

		static void Push (in Step from, Node next, Environment.Building.SoundWay way, float range)
		{
			if (IsClosed (next))
				return;

			float path = from.path + Vector2.Distance (from.at, way.at);

			// Steps beyond one and a half ranges are dropped before they are queued.
			if (path > range * 1.5f)
				return;

			float gain = from.gain * way.gain;

			Open.Add (new Step
			{
				node = next, at = way.at, before = from.at, path = path, gain = gain,
				cutoff = Mathf.Min (from.cutoff, way.cutoff),

				// The path plus a penalty for the gain lost on the way, so a short dim walk and
				// a long bright one can be compared.
				cost = path - 12f * Mathf.Log10 (Mathf.Max (0.001f, gain))
			});
		}

		/// <summary>
		/// All outdoor nodes match each other whatever their level and room.
		/// </summary>
		static bool SameNode (Node a, Node b) { return a.building == b.building && (a.building == null || (a.level == b.level && a.room == b.room)); }

		static bool IsClosed (Node node)
		{
			foreach (Node seen in Closed)
				if (SameNode (seen, node))
					return true;

			return false;
		}

		/// <summary>
		/// How a place sounds from within.
		/// </summary>
		public static Echo EchoOf (in Place place)
		{
			if (place.building != null)
				return Room (place.building.SoundOf (place.level, place.room));

			if (place.zone != null)
			{
				Bounds area = place.zone.Area;
				// The area is never taken below 2 square units, and the ceiling is fixed at 2.4.
				float area2d = Mathf.Max (2f, area.size.x * area.size.y);

				return Room (new Environment.Building.SoundRoom
				{
					area = area2d, height = 2.4f,
					edge = 2f * (area.size.x + area.size.y),
					wallAbsorb = 0.2f, floorAbsorb = 0.15f
				});
			}

			return OpenAir (place.at);
		}

		/// <summary>
		/// The echo a size, surface and head height would give a room.
		/// </summary>
		/// <remarks>
		/// Sabine gives the decay time; the critical distance follows from the volume and the
		/// decay.
		/// </remarks>
		public static Echo Room (Environment.Building.SoundRoom room)
		{
			const float rho = 1.44f; // Square metres per square unit.
			// A 10 by 2.4 room gives 10 * 2.4 * 1.44 * 1.2, about 41.5 cubic metres.
			float volume = room.area * room.height * rho * Metres;

			// The walls, plus floor and ceiling.
			float surface = room.edge * room.height * rho;
			float wall = room.area * rho;
			float area = surface + wall * 2f;
			// The floor and ceiling area absorbs floorAbsorb plus a fixed 0.25.
			float absorbed = surface * room.wallAbsorb + wall * (room.floorAbsorb + 0.1f + 0.15f);
			// This is Sabine's 0.161 V / A. The floor of 0.5 on absorption keeps a bare room from
			// giving a huge decay, and the clamp holds decay between 0.15 and 6 s.
			float decay = Mathf.Clamp (0.161f * volume / Mathf.Max (0.5f, absorbed), 0.15f, 6f);

			// The mean free path 4V/S, divided by the speed of sound, gives the time to the first
			// reflections.
			float distance = Mathf.Clamp (4f * volume / Mathf.Max (1f, area) / SpeedOfSound, 0.002f, 0.08f);
			// The bounds are reversed, so a wallAbsorb of 0.15 or more gives 0 and 0.03 or less
			// gives 1.
			float reflect = Mathf.InverseLerp (0.15f, 0.03f, room.wallAbsorb);

			return new Echo
			{
				decay = decay,
				hfRatio = Mathf.Lerp (0.5f, 0.85f, reflect),

				reflectionsDelay = Mathf.Clamp (distance, 0.002f, 0.08f),
				reverbDelay = Mathf.Clamp (distance * 1.6f + 0.004f, 0f, 0.1f),

				roomHF = Mathf.Lerp (-750f, -150f, reflect),
				reflections = Mathf.Lerp (-200f, -900f, Mathf.InverseLerp (10f, 300f, volume)),
				reverb = Mathf.Lerp (-300f, 200f, Mathf.InverseLerp (0.3f, 3f, decay)),
				diffusion = 100f,
				density = 100f,

				critical = 0.057f * Mathf.Sqrt (2f * volume / decay)
			};
		}

		/// <summary>
		/// The echo out of doors, from how many nearby walls answer and how far away they are.
		/// Kept per two-unit tile for ten seconds.
		/// </summary>
		public static Echo OpenAir (Vector2 at)
		{
			// A point at (3.5, -0.5) falls in tile (1, -1).
			Vector2Int tile = Vector2Int.FloorToInt (at / 2f);

			if (OpenAirKept.TryGetValue (tile, out (float, Echo) hit) && Time.time - hit.Item1 < 10f)
			{
				return hit.Item2;
			}

			// Past 512 entries the whole store is dropped rather than trimmed.
			if (OpenAirKept.Count > 512)
			{
				OpenAirKept.Clear ();
			}

			// The walls near the point.
			WorldLight.HeightVolume.HittableNear (at, 12f, NearWalls);

			// Twelve directions, each stopping at the first wall within twelve units.
			int hits = 0;
			float span = 0f;

			for (int i = 0; i < 12; i++)
			{
				float angle = i * Mathf.PI * 2f / 12f;
				Vector2 direction = new Vector2 (Mathf.Cos (angle), Mathf.Sin (angle));

				// Each ray samples every 0.6 units, 20 points, and stops at the first wall.
				for (float d = 0.6f; d <= 12f; d += 0.6f)
				{
					if (WorldLight.HeightVolume.SolidAmong (NearWalls, at + direction * d, 1.4f) != null)
					{
						hits++;
						span += d;

						break;
					}
				}
			}

			float openness = hits / 12f;
			// With no walls found, the distance counts as the full twelve units.
			float distance = hits > 0 ? span / hits : 12f;
			// Squaring keeps decay low until most directions are walled: half the directions give
			// 0.25, a decay of about 0.66 s.
			float roof = openness * openness;

			Echo echo = new Echo
			{
				decay = Mathf.Lerp (0.35f, 1.6f, roof),
				hfRatio = Mathf.Lerp (0.45f, 0.75f, openness),

				reflectionsDelay = Mathf.Clamp (2f * distance * Metres / SpeedOfSound, 0.005f, 0.15f),
				reverbDelay = Mathf.Clamp (distance * Metres / SpeedOfSound + 0.01f, 0f, 0.1f),

				roomHF = Mathf.Lerp (-1300f, -400f, openness),
				reflections = Mathf.Lerp (-2200f, -300f, Mathf.Sqrt (openness)),
				reverb = Mathf.Lerp (-1600f, -200f, roof),
				diffusion = Mathf.Lerp (35f, 90f, openness),
				density = Mathf.Lerp (50f, 100f, openness),

				critical = Mathf.Lerp (24f, 4f, openness)
			};

			OpenAirKept[tile] = (Time.time, echo);

			return echo;
		}

		[UnityEngine.RuntimeInitializeOnLoadMethod (UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics ()
		{
			OpenAirKept.Clear ();
			// Clarity is public and tunable at runtime, so it is put back to its starting value
			// here with the other statics.
			Clarity = 1.7f;
		}

		public static float Clarity = 1.7f;
		static readonly System.Collections.Generic.List<Environment.Building.SoundWay> Ways = new System.Collections.Generic.List<Environment.Building.SoundWay> (); // Reused, and never holds answers across calls.
		static readonly System.Collections.Generic.List<Step> Open = new ();
		static readonly System.Collections.Generic.List<Node> Closed = new ();
		static readonly System.Collections.Generic.List<(Environment.Building b, int l, int r, Environment.Building.SoundWay w)> InFromOutside = new ();
		static readonly System.Collections.Generic.List<WorldLight.HeightVolume> NearWalls = new System.Collections.Generic.List<WorldLight.HeightVolume> ();
		static readonly System.Collections.Generic.Dictionary<Vector2Int, (float when, Echo echo)> OpenAirKept = new ();

		/// <summary>
		/// One place a sound can happen as far as its echo is concerned: outdoors, a building's
		/// level and room, or an interior zone.
		/// </summary>
		public struct Place
		{
			public Vector2 at;
			public Environment.Building building;
			public int level, room;
			public InteriorZone zone;
			public bool Outside => building == null && zone == null;
		}

		/// <summary>
		/// What a space does to a sound after the source stops: how long it lingers, how the
		/// top end goes, and how long before each part of the tail arrives.
		/// </summary>
		public struct Echo
		{
			public float decay, hfRatio;
			public float reflectionsDelay, reverbDelay;
			public float roomHF, reflections, reverb, diffusion, density;
			public float critical;

			public static Echo Lerp (Echo a, Echo b, float t)
			{
				return new Echo
				{
					decay = Mathf.Lerp (a.decay, b.decay, t),
					hfRatio = Mathf.Lerp (a.hfRatio, b.hfRatio, t),
					reflectionsDelay = Mathf.Lerp (a.reflectionsDelay, b.reflectionsDelay, t),
					reverbDelay = Mathf.Lerp (a.reverbDelay, b.reverbDelay, t),
					roomHF = Mathf.Lerp (a.roomHF, b.roomHF, t),
					reflections = Mathf.Lerp (a.reflections, b.reflections, t),
					reverb = Mathf.Lerp (a.reverb, b.reverb, t),
					diffusion = Mathf.Lerp (a.diffusion, b.diffusion, t),
					density = Mathf.Lerp (a.density, b.density, t),
					critical = Mathf.Lerp (a.critical, b.critical, t)
				};
			}
		}

		// A building's level and room; no building means outdoors.
		struct Node
		{
			public Environment.Building building;
			public int level, room;
			public bool Outdoors => building == null;
		}

		/// <summary>
		/// What a source sounds like at a point, and where that point is measured from -
		/// the origin when a sound is heard down a door or round a corner rather than through
		/// the wall, which changes where the echo and the distance both come from.
		/// </summary>
		public struct Heard
		{
			public Vector2 from;
			public float gain, cutoff, wet, path;
			public Echo echo;
		}

		// One step of the search for a way round.
		struct Step
		{
			public Node node;
			public Vector2 at, before;
			public float path, gain, cutoff, cost; // Cost: the path plus the penalty for lost gain.
		}
	}
}
