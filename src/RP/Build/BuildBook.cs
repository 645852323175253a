using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Camp;
using RP.Items;

namespace RP.Build
{
	// One thing a person put up. Where it stands, whose it is, and how much of it is really there.
	public sealed class BuildState
	{
		public uint Id;
		public BuildKind Kind;
		public float X;
		public float Y;
		public bool Turned;
		public ulong Owner;                            // who put it there
		public string Faction;                        // or their faction's, when there is one
		public double Placed;                          // game minutes
		public double Visited;                         // game minutes - when its owner was last near it
		public float Worked;                           // seconds of work; reach Spec.Work and it is standing
		public bool Done;
		public bool Given;                            // handed over finished, and so nothing of it comes back
		public float Health;
		// What is hung on it to dry or to smoke. Null until somebody hangs something on it.
		public CampCooking Rack;
		// How much smoke has been paid for, in game minutes, up to BuildBook.MostSmokeFuel.
		public double Fuel;
		// What is growing in it, once it is a garden plot.
		public GardenPlot Plot;

		/// <summary>
		/// Looked up from Kind each time, so it is null for a kind with no spec.
		/// </summary>
		public BuildSpec Spec => BuildSpecs.Of(Kind);

		public Footprint Footprint
		{
			get
			{
				BuildSpec s = Spec;
				// With no spec it takes up a 1 by 1 square.
				return new Footprint(X, Y, s?.Width ?? 1f, s?.Depth ?? 1f, Turned);
			}
		}

		// The key it is found by - "build:4".
		public string KeyId => "build:" + Id.ToString();

		// Materials brought so far, by item.
		public readonly Dictionary<string, int> Brought = new Dictionary<string, int>(StringComparer.Ordinal);

		// What is left of a cost still owed.
		public int Wants(string id) => Math.Max(0, BuildSpecs.Needs(Spec, id) - (Brought.TryGetValue(id, out int n) ? n : 0));

		// Everything it asks for is here and has been handed over.
		public bool Supplied
		{
			get
			{
				BuildSpec s = Spec;
				if (s == null) return false;
				// Only items in Cost are checked, so a spec with no Cost is supplied from the
				// start.
				foreach ((string id, _) in s.Cost) if (Wants(id) > 0) return false;
				return true;
			}
		}

		// Its owner has not been near it for DecayDays.
		public bool Ruined(double now) => Spec != null && now - Visited > Spec.DecayDays * 1440d;

		// Its owner has not been near it for half again as long - it rots away (see BuildBook.Rot).
		public bool Rotted(double now) => Spec != null && now - Visited > (double)Spec.DecayDays * 1.5 * 1440d;

		public JObject ToJson()
		{
			// Owners are written as text and read back with ulong.TryParse; an unreadable one
			// becomes 0.
			JObject j = new JObject
			{
				["id"] = Id,
				["kind"] = (byte)Kind,
				["x"] = Math.Round(X, 3),
				["y"] = Math.Round(Y, 3),
				["turned"] = Turned,
				["owner"] = Owner.ToString(),
				["placed"] = Math.Round(Placed, 2),
				["visited"] = Math.Round(Visited, 2),
				["worked"] = Math.Round(Worked, 2),
				["done"] = Done,
				["health"] = Math.Round(Health, 2),
			};
			// Fields left out here read back as their zero defaults in FromJson.
			if (Fuel > 0) j["fuel"] = Math.Round(Fuel, 2);
			if (Given) j["given"] = true;
			if (Faction != null) j["faction"] = Faction;
			if (Brought.Count > 0)
			{
				JObject b = new JObject();
				foreach (var kv in Brought) b[kv.Key] = kv.Value;
				j["brought"] = b;
			}
			if (Rack != null) j["rack"] = new JObject { ["item"] = Rack.Item, ["n"] = Rack.Count, ["spent"] = Math.Round(Rack.Spent, 4), ["done"] = Math.Round(Rack.Done, 4), ["owner"] = Rack.Owner.ToString() };
			if (Plot != null) j["garden"] = new JObject { ["seed"] = Plot.Seed, ["owner"] = Plot.Owner.ToString(), ["grown"] = Math.Round(Plot.Grown, 4), ["wet"] = Math.Round(Plot.Wet, 3), ["weeds"] = Math.Round(Plot.Weeds, 3), ["ripe"] = Math.Round(Plot.Ripe, 2) };
			return j;
		}

		public static BuildState FromJson(JToken t)
		{
			// A missing kind reads as 0, so the entry loads only when kind 0 has a spec.
			if (t is not JObject j || BuildSpecs.Of((BuildKind)(byte)((int?)j["kind"] ?? 0)) == null) return null;
			// Fuel is held to 0..720, the same twelve hours as MostSmokeFuel.
			BuildState b = new BuildState
			{
				Id = (uint?)j["id"] ?? 0u,
				Kind = (BuildKind)(byte)(int?)j["kind"],
				X = (float?)j["x"] ?? 0f,
				Y = (float?)j["y"] ?? 0f,
				Turned = (bool?)j["turned"] ?? false,
				Owner = ulong.TryParse((string)j["owner"], out ulong n) ? n : 0u,
				Faction = (string)j["faction"],
				Placed = (double?)j["placed"] ?? 0,
				Visited = (double?)j["visited"] ?? 0,
				Worked = (float?)j["worked"] ?? 0,
				Done = (bool?)j["done"] ?? false,
				Health = (float?)j["health"] ?? 0,
				Fuel = Math.Clamp((double?)j["fuel"] ?? 0, 0, 12 * 60),
				Given = (bool?)j["given"] ?? false,
			};
			// Each count is held to at most the spec's cost of that item.
			if (j["brought"] is JObject br)
				foreach (var kv in br) b.Brought[kv.Key] = Math.Clamp((int)kv.Value, 0, BuildSpecs.Needs(b.Spec, kv.Key));
			if (j["rack"] is JObject r)
				b.Rack = new CampCooking
				{
					Item = (string)r["item"],
					Count = Math.Max(0, (int?)r["n"] ?? 0),
					Spent = (float?)r["spent"] ?? 0,
					Done = (float?)r["done"] ?? 0,
					Owner = ulong.TryParse((string)r["owner"], out ulong ro) ? ro : 0u,
				};
			// A plot whose seed Garden does not know is dropped, and the build loads without one.
			if (j["garden"] is JObject g && Garden.Of((string)g["seed"]) != null)
				b.Plot = new GardenPlot
				{
					Seed = (string)g["seed"],
					Owner = ulong.TryParse((string)g["owner"], out ulong o) ? o : 0u,
					Grown = Clamp01((float?)g["grown"] ?? 0),
					Wet = Clamp01((float?)g["wet"] ?? 0),
					Weeds = Clamp01((float?)g["weeds"] ?? 0),
					Ripe = Math.Max(0, (double?)g["ripe"] ?? 0),
				};
			// Id 0 is never a real id; such an entry is dropped.
			return b.Id != 0 ? b : null;
		}

		private static float Clamp01(float v) => v < 0 ? 0f : v > 1 ? 1f : v;
	}

	// Everything that is up, and the rules for putting it up, working it, tending it and taking it down.
	public sealed class BuildBook
	{
		/// <summary>
		/// Big and small things are counted apart: a player may have 8 big and 40 small at once, a
		/// faction 40 and 160.
		/// </summary>
		public const int PerPlayer = 8;
		public const int SmallPerPlayer = 40;
		public const int PerFaction = 40;
		public const int SmallPerFaction = 160;
		public const float VisitReach = 20f;
		public const string TooMany = "You have put up as much as you may.";
		public const string FactionFull = "Your people have put up as much as they may.";
		public const string NotYours = "That is not yours to take down.";
		public const string NothingToBring = "It needs none of that.";
		public const string NeedsMore = "It still wants materials brought.";
		public const string NeedsTools = "You need the right tools.";
		public const string Standing = "It is already standing.";
		public const string NotStanding = "It is not finished.";
		public const string Unknown = "There is no such thing to build.";
		public const string Stinks = "Not by the village - it stinks.";
		public const int RackHolds = 8;
		/// <summary>
		/// 720 game minutes, twelve hours of smoke.
		/// </summary>
		public const double MostSmokeFuel = 720d;

		private readonly Dictionary<uint, BuildState> _builds = new Dictionary<uint, BuildState>();
		/// <summary>
		/// Ids start at 1 so that 0 can mean none.
		/// </summary>
		private uint _next = 1;

		public IReadOnlyDictionary<uint, BuildState> Builds => _builds;

		public BuildState Get(uint id) => _builds.TryGetValue(id, out BuildState b) ? b : null;

		public void Clear() { _builds.Clear(); _next = 1; }

		public void Put(BuildState b)
		{
			if (b == null || b.Id == 0) return;
			_builds[b.Id] = b;
			// Loaded ids push _next past them, so a later Place never reuses one.
			_next = Math.Max(_next, b.Id + 1);
		}

		public bool Remove(uint id) => _builds.Remove(id);

		// The footprints, for whoever is putting something down.
		public void Taken(List<(Footprint, float)> into, BuildKind putting)
		{
			BuildSpec mine = BuildSpecs.Of(putting);
			foreach (BuildState b in _builds.Values)
			{
				BuildSpec other = b.Spec;
				// Two kinds that both join get a slightly negative gap so their edges may touch;
				// otherwise the wider of the two gaps applies, which is 0.2 when either side does
				// not join.
				float gap = mine != null && mine.Joins && other.Joins ? -0.05f : Math.Max(other.Gap, mine?.Gap ?? 0);
				into.Add((b.Footprint, gap));
			}
		}

		public int CountOf(ulong owner, string faction, bool small)
		{
			int n = 0;
			foreach (BuildState b in _builds.Values)
			{
				if (b.Spec.Small != small) continue;
				// A non-zero owner counts by owner alone. Owner 0 counts by faction, and counts
				// nothing when faction is also null.
				if (owner != 0 ? b.Owner == owner : faction != null && b.Faction == faction) n++;
			}
			return n;
		}

		// Whether `kind` could be put down where it is asked to, and why not when it cannot.
		// Why a certain thing cannot be put up where it is asked to - null when it can.
		public string CannotPlace(BuildKind kind, float x, float y, bool turned, ulong owner, string faction, ICampGround g, IEnumerable<(Footprint, float)> others = null)
		{
			BuildSpec s = BuildSpecs.Of(kind);
			if (s == null) return Unknown;
			// With owner 0 this counts nothing, so an ownerless placement never hits the
			// per-player limit.
			if (CountOf(owner, null, s.Small) >= (s.Small ? SmallPerPlayer : PerPlayer)) return TooMany;
			if (faction != null && CountOf(0, faction, s.Small) >= (s.Small ? SmallPerFaction : PerFaction)) return FactionFull;
			// Without ground the village check is skipped.
			if (s.Smells && g != null && g.InVillage(x, y)) return Stinks;

			List<(Footprint, float)> taken = new List<(Footprint, float)>();
			Taken(taken, kind);
			if (others != null) taken.AddRange(others);
			return RP.Camp.Place.Why(g, new Footprint(x, y, s.Width, s.Depth, turned), taken);
		}

		// Put something down, so long as nobody already has. `others` is what else may not be stood on.
		public BuildState Place(BuildKind kind, float x, float y, bool turned, ulong owner, string faction, double now, ICampGround g, out string why, IEnumerable<(Footprint, float)> others = null)
		{
			why = CannotPlace(kind, x, y, turned, owner, faction, g, others);
			if (why != null) return null;

			// Visited starts at now, so neglect is counted from placing. Health starts full even
			// before it is finished.
			BuildState b = new BuildState { Id = _next++, Kind = kind, X = x, Y = y, Turned = turned, Owner = owner, Faction = faction, Placed = now, Visited = now, Health = BuildSpecs.Of(kind).Health };
			_builds[b.Id] = b;
			return b;
		}

		// A thing handed over finished - all its `Work` done in one go, and keeping nothing of the materials.
		public static void Give(BuildState b)
		{
			if (b == null || b.Done || b.Spec == null) return;
			// Given stops TakeDown from refunding the cost.
			b.Given = true;
			b.Worked = b.Spec.Work;
			b.Done = true;
			b.Health = b.Spec.Health;
		}

		// Hand over what the bag still has of what `b` asks for, for up to what it asks.
		// How much of it has now been handed over.
		public int Bring(BuildState b, IItemStore bag, string id)
		{
			if (b == null || b.Done || bag == null) return 0;
			// Never more than is still owed, nor more than the bag holds.
			int n = Math.Min(b.Wants(id), bag.Count(id));
			if (n <= 0) return 0;

			int taken = 0;
			// Brought grows by what Take actually handed back, not by n.
			foreach (ItemStack have in bag.Take(id, n))
				taken += have.Count;
			b.Brought.TryGetValue(id, out int had);
			b.Brought[id] = had + taken;
			return taken;
		}

		// The first group of tools the bag has none of - null when it has all it needs.
		public static string[] MissingTools(BuildSpec s, IItemStore bag)
		{
			if (s == null) return null;
			foreach (string[] group in s.Tools)
			{
				bool has = false;
				foreach (string tool in group)
					if (bag != null && bag.HasTool(tool)) has = true;
				if (!has) return group;
			}
			return null;
		}

		// Work at something that has all it asks for. True at the last of it - it is finished now.
		public bool Work(BuildState b, IItemStore bag, float seconds, out string why)
		{
			why = null;
			if (b == null) { why = Unknown; return false; }
			if (b.Done) { why = Standing; return false; }
			if (!b.Supplied) { why = NeedsMore; return false; }
			if (MissingTools(b.Spec, bag) != null) { why = NeedsTools; return false; }

			// Negative time counts as none, and work never passes Spec.Work.
			b.Worked = Math.Min(b.Spec.Work, b.Worked + Math.Max(0f, seconds));
			// A thousandth of a second short still finishes, to absorb float sums: with Work 30,
			// 29.9995 counts.
			if (b.Worked < b.Spec.Work - 0.001f) return false;
			b.Done = true;
			b.Health = b.Spec.Health;
			return true;
		}

		// Take it back down - only its owner may. Unfinished, what was brought comes back; finished, the
		// refund of its cost unless it was given, and whatever is on its rack.
		public string TakeDown(BuildState b, IItemStore bag, ulong actor, double now)
		{
			if (b == null || !_builds.ContainsKey(b.Id)) return Unknown;
			if (b.Owner != actor) return NotYours;
			// It is gone from the book before anything is handed back.
			_builds.Remove(b.Id);

			if (!b.Done)
			{
				// Unfinished, exactly what was brought comes back.
				foreach (var kv in b.Brought)
					if (kv.Value > 0) bag.Give(kv.Key, kv.Value, default(ItemTag));
				return null;
			}
			if (!b.Given)
			{
				foreach ((string id, _) in b.Spec.Cost)
				{
					int back = BuildSpecs.RefundOf(b.Spec, id);
					if (back > 0) bag.Give(id, back, default(ItemTag));
				}
			}
			// Smoker fuel is not given back.
			if (b.Rack != null) TakeDownRack(b, bag, now, out _);
			return null;
		}

		// Damage it. True when it falls and is gone.
		public bool Strike(BuildState b, float damage)
		{
			if (b == null || !_builds.ContainsKey(b.Id) || damage <= 0) return false;
			b.Health -= damage;
			// At zero or below it falls, whoever owns it.
			if (b.Health > 0) return false;
			_builds.Remove(b.Id);
			return true;
		}

		// The owner is here - everything of theirs within VisitReach counts as visited.
		public void Visit(ulong owner, float x, float y, double now)
		{
			// Owner 0 is never a visitor, so things with owner 0 are never visited and rot in
			// time.
			if (owner == 0) return;
			foreach (BuildState b in _builds.Values)
			{
				if (b.Owner != owner) continue;
				float dx = b.X - x;
				float dy = b.Y - y;
				// Compared squared, so a reach of 20 is 400.
				if (dx * dx + dy * dy <= VisitReach * VisitReach) b.Visited = now;
			}
		}

		// Take away everything that has rotted; `gone` gets what went.
		public void Rot(double now, List<BuildState> gone)
		{
			// Cleared first, so the caller can hand in the same list each time.
			gone.Clear();
			foreach (BuildState b in _builds.Values)
				if (b.Rotted(now)) gone.Add(b);
			// Removed in a second pass, because a Dictionary may not change while it is being
			// enumerated.
			foreach (BuildState b in gone)
				_builds.Remove(b.Id);
		}

		// How long it takes to dry, in game minutes: fish five days, anything raw or a hide four, anything else three.
		public static double DryMinutes(FoodEntry e) => e != null ? (e.Kind == FoodKind.Fish ? 120d : e.Raw || e.Kind == FoodKind.Hide ? 96d : 72d) * 60d : 0d;

		/// <summary>
		/// Anything raw, and fruit, fungus and hides even when not raw.
		/// </summary>
		public static bool Dryable(FoodEntry e) => e != null && (e.Raw || e.Kind == FoodKind.Fruit || e.Kind == FoodKind.Fungus || e.Kind == FoodKind.Hide);

		// What a fruit becomes once dried, null when it stays itself.
		public static string DriesInto(string id) => id switch
		{
			"CrabApples" => "DriedAppleRings",
			"Plums" => "Prunes",
			"Grapes" => "Raisins",
			_ => null,
		};

		public static bool Smokable(FoodEntry e) => e != null && (e.Raw || e.SmokesInto != null);

		// A piece of wood smokes for twice what it burns on a fire.
		public static double SmokeFuelOf(string id) => CampfireState.FuelOf(id) * 2d;

		// More wood on a finished smoker, one piece at a time.
		public string Feed(BuildState b, IItemStore bag, string wood)
		{
			double worth = SmokeFuelOf(wood);
			if (b == null || !b.Done || !b.Spec.Smokes || worth <= 0 || bag == null || bag.Count(wood) <= 0) return "There is no wood on it.";
			// Within a minute of full it refuses. Otherwise one piece goes in whole and anything
			// past 720 is lost: at 700, a 60-minute piece stops at 720.
			if (b.Fuel >= MostSmokeFuel - 1) return "It will take no more wood.";
			bag.Take(wood, 1);
			b.Fuel = Math.Min(MostSmokeFuel, b.Fuel + worth);
			return null;
		}

		// Burn `minutes` of its fuel into whatever is on it. True when that is finished now.
		public static bool Smoke(BuildState b, double minutes)
		{
			// Fuel burns down even with nothing on the rack.
			if (b == null || minutes <= 0 || b.Fuel <= 0) return false;
			double burnt = Math.Min(minutes, b.Fuel);
			b.Fuel -= burnt;
			if (b.Rack == null) return false;

			double need = CampBook.SmokeMinutes(FoodBook.Of(b.Rack.Item));
			float was = b.Rack.Done;
			// Progress is fuel burnt over what the food needs: 60 minutes against 600 adds 0.1.
			// Food needing no smoke time makes no progress.
			b.Rack.Done = (float)Math.Min(1d, b.Rack.Done + (need > 0 ? burnt / need : 0));
			// Snapped to 1 so float drift cannot leave it just short.
			if (b.Rack.Done > 0.999f) b.Rack.Done = 1f;
			// True only on the step that finishes it.
			return was < 1f && b.Rack.Done >= 1f;
		}

		// Hang something on a finished frame. A drying rack takes what dries; a smoker takes what smokes.
		public string Hang(BuildState b, IFoodBag bag, ulong actor, string id, double now)
		{
			FoodEntry e = FoodBook.Of(id);
			// A drying rack takes only what dries; anything else must be a smoker and the food
			// smokable. Past here e is never null.
			if (b == null || !b.Done || !(b.Spec.Dries ? Dryable(e) : b.Spec.Smokes && Smokable(e))) return NothingToBring;
			// One item at a time; more of the same item tops it up.
			if (b.Rack != null && b.Rack.Item != id) return "Something is already on it.";

			// Up to RackHolds (8) pieces; n is what fits and what the bag has.
			int room = RackHolds - (b.Rack?.Count ?? 0);
			int have = e.Raw ? CampBook.RawCount(bag, id) : ((IItemStore)bag).Count(id);
			int n = Math.Min(room, have);
			if (n <= 0) return "Something is already on it.";

			float spent = 0f;
			int got = 0;
			foreach (ItemStack s in e.Raw ? CampBook.TakeRaw(bag, id, n) : ((IItemStore)bag).Take(id, n))
			{
				got += s.Count;
				// The most spent of the stacks taken decides how fresh the whole rack is.
				spent = Math.Max(spent, Freshness.Spent(id, s.Tag, now));
			}
			if (b.Rack == null)
				b.Rack = new CampCooking { Item = id, Count = got, Spent = spent, Owner = actor };
			else
			{
				b.Rack.Count += got;
				b.Rack.Spent = Math.Max(b.Rack.Spent, spent);
				// Adding more restarts the progress from nothing.
				b.Rack.Done = 0f;
			}
			return null;
		}

		// Dry what is on the rack for `minutes`; rain wets it back. True when it is finished now.
		public static bool Dry(BuildState b, double minutes, float rain)
		{
			if (b?.Rack == null || minutes <= 0) return false;
			double need = DryMinutes(FoodBook.Of(b.Rack.Item));
			if (need <= 0) return false;

			float was = b.Rack.Done;
			// Rain above 0.1 undoes progress at rain times the drying rate. With need 4320
			// minutes, an hour dry adds about 0.014, and an hour at rain 0.5 takes off about
			// 0.007.
			b.Rack.Done = rain > 0.1f ? (float)Math.Max(0d, b.Rack.Done - rain * minutes / need) : (float)Math.Min(1d, b.Rack.Done + minutes / need);
			if (b.Rack.Done > 0.999f) b.Rack.Done = 1f;
			return was < 1f && b.Rack.Done >= 1f;
		}

		// Take off what is on the rack. Finished, it comes back dried or smoked (or as what it turns into);
		// unfinished, as it went on. `dried` is true when it was finished.
		public string TakeDownRack(BuildState b, IItemStore bag, double now, out bool dried)
		{
			dried = false;
			if (b?.Rack == null) return "Something is already on it.";
			CampCooking r = b.Rack;
			// Cleared before the food is looked up, so an item FoodBook does not know is lost.
			b.Rack = null;
			FoodEntry e = FoodBook.Of(r.Item);
			if (e == null) return null;

			// Finished means at least 0.999, matching the snap in Smoke and Dry. Unfinished, it
			// comes back uncooked, keeping its spent freshness.
			if (r.Done < 0.999f)
			{
				bag.Give(r.Item, r.Count, CampBook.Tagged(e, 0, r.Spent, now));
				return null;
			}
			dried = true;
			if (b.Spec.Smokes)
			{
				if (e.SmokesInto != null)
				{
					FoodEntry into = FoodBook.Of(e.SmokesInto);
					// Each piece becomes SmokedCount pieces, at least one: 3 on the rack with
					// SmokedCount 2 gives 6.
					bag.Give(e.SmokesInto, r.Count * Math.Max(1, e.SmokedCount), into != null ? CampBook.Tagged(into, 0, r.Spent, now) : ItemTag.None);
					return null;
				}
				bag.Give(r.Item, r.Count, CampBook.Tagged(e, Fare.Of(Cook.Raw, Kept.Smoked), r.Spent, now));
				return null;
			}
			// Only the fruits DriesInto names change their item; the rest come back tagged dried.
			string dry = DriesInto(r.Item);
			if (dry != null)
			{
				FoodEntry into = FoodBook.Of(dry);
				bag.Give(dry, r.Count, into != null ? CampBook.Tagged(into, 0, r.Spent, now) : ItemTag.None);
				return null;
			}
			bag.Give(r.Item, r.Count, CampBook.Tagged(e, Fare.Of(Cook.Raw, Kept.Dried), r.Spent, now));
			return null;
		}
	}
}
