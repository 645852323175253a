/*
 * Runs crafting on the server as a pure state machine over stations keyed by a ulong. Each station
 * holds at most one attended job, a list of passive jobs and a pile of loaded inputs per actor.
 * Begin validates through Prepare, which WouldBegin also uses, then takes inputs from the loaded
 * pile before the bag. Finish checks the client's report against settled work time and derives a
 * quality, and Complete either gives the results or parks them in a passive job. Tick advances
 * tending windows and readiness, which Tend and Collect act on. Every change is reported as
 * CraftEvents in a CraftOutcome, and Snapshot and Restore round-trip all of this state, the token
 * counter and the random state as JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using RP.Items;
using RP.Skills;
using RP.Util;

namespace RP.Crafting
{
    /// <summary>
    /// The server half of crafting.  It owns every station, every job in flight, and the state a station has
    /// to remember (who it is for, loaded extra inputs, jobs that are still running after the character left).
    /// It never touches Unity: every input comes in as a report and every change goes out as an event.
    /// </summary>
    public sealed class CraftService
    {
        /// <summary>
        /// One bench or rack, identified by Key. Capacity limits passive jobs that have not yet
        /// reported ready, and Fee and Loadable come from the station type when the station is
        /// added.
        /// </summary>
        private sealed class Station
        {
            /// <summary>
            /// Same value as the dictionary key in _st, so loops over _st.Values can still name the
            /// station.
            /// </summary>
            public ulong Key;
            public string Type;
            /// <summary>
            /// 0 is communal. Prepare does not read this field; only the fee rules do.
            /// </summary>
            public ulong Owner;
            public bool Fee;
            public bool Loadable;
            /// <summary>
            /// The single attended job, or null when the station is free; Finish and the owner's
            /// Cancel set it back to null.
            /// </summary>
            public Job Active;
            public int Capacity = 1;
            /// <summary>
            /// Jobs that outlived their attended phase; they stay here until collected, even after
            /// ReadySent.
            /// </summary>
            public readonly List<PassiveJob> Passive = new List<PassiveJob>();
            /// <summary>
            /// Inputs each actor has put in ahead of a craft. A key is removed once its list
            /// empties, and Prepare counts this pile together with the bag.
            /// </summary>
            public readonly Dictionary<ulong, List<ItemStack>> Loaded = new Dictionary<ulong, List<ItemStack>>();
        }

        /// <summary>
        /// An attended craft in progress, shared by one actor and any helpers.
        /// </summary>
        private sealed class Job
        {
            /// <summary>
            /// Unique while the service lives, taken from _next; Finish and Cancel look jobs up by
            /// it.
            /// </summary>
            public uint Token;
            public ulong Actor;
            public string Recipe;
            public ulong Station;
            /// <summary>
            /// Done and Need are seconds of work, and LastSettle is the time Done was last brought
            /// up to date. Settle adds elapsed time times the number of workers, so Done can outrun
            /// wall time.
            /// </summary>
            public double StartedAt, LastSettle, Done, Need;
            /// <summary>
            /// Drawn from the service RNG at Begin and reported to the client; Finish mixes it into
            /// a per-job RNG, so rolls for this job do not depend on other jobs.
            /// </summary>
            public ulong Seed;
            public int Level;
            /// <summary>
            /// Fixed at Begin so the steel option still affects the cap and the iron flag in
            /// Finish.
            /// </summary>
            public bool Steel;
            public readonly List<ulong> Helpers = new List<ulong>();
            /// <summary>
            /// Inputs taken at Begin, in the stacks they came out as; Cancel gives them back
            /// together with Parts.
            /// </summary>
            public readonly List<ItemStack> Held = new List<ItemStack>();
            /// <summary>
            /// Assembly picks by slot name, each with count 1; null for every kind other than
            /// Assemble.
            /// </summary>
            public Dictionary<string, ItemStack> Parts;
            public string Title, Body, Target;
            public ItemStack? Document;
        }

        /// <summary>
        /// Results waiting out a passive time (the recipe's Passive, in game minutes) and possibly
        /// needing tending windows.
        /// </summary>
        private sealed class PassiveJob
        {
            /// <summary>
            /// Reuses the token of the job that produced it, so the client can follow one craft
            /// from start to collection.
            /// </summary>
            public uint Token;
            public ulong Owner;
            public string Recipe;
            public double StartedAt, ReadyAt;
            /// <summary>
            /// Where Complete parks the outputs; missed tending windows remove from it and add to
            /// it before collection.
            /// </summary>
            public readonly List<ItemStack> Pending = new List<ItemStack>();
            /// <summary>
            /// 1-based number of the next tending window; window n opens at StartedAt + n × Every
            /// game minutes.
            /// </summary>
            public int NextVent = 1;
            public bool VentOpen;
            public double VentClosesAt;
            /// <summary>
            /// Set once when PassiveReady fires, so the event is sent once and the job no longer
            /// counts against capacity.
            /// </summary>
            public bool ReadySent;
        }

        private readonly RecipeBook _book;
        private readonly ItemDefs _items;
        private readonly StationDefs _stations;
        private readonly SkillBook _skills;
        private readonly CraftSettings _set;
        private readonly RpRandom _rng;
        /// <summary>
        /// Stations by key; almost every lookup in this class is a scan of these values.
        /// </summary>
        private readonly Dictionary<ulong, Station> _st = new Dictionary<ulong, Station>();
        /// <summary>
        /// Starts at 1; Restore never sets it below 1.
        /// </summary>
        private uint _next = 1;

        /// <summary>
        /// Only the recipe book is required. A null skill book or null settings is replaced by a
        /// fresh default, and a null item or station definition set is tolerated where it is read.
        /// </summary>
        public CraftService(RecipeBook book, ItemDefs items, StationDefs stations, SkillBook skills, CraftSettings settings = null)
        {
            _book = book ?? throw new ArgumentNullException(nameof(book));
            _items = items;
            _stations = stations;
            _skills = skills ?? new SkillBook();
            _set = settings ?? new CraftSettings();
            // The service-wide RNG only hands out job seeds; its state is saved and restored so
            // seeds continue across a restart.
            _rng = new RpRandom(_set.Seed);
        }

        public RecipeBook Book { get { return _book; } }
        public SkillBook Skills { get { return _skills; } }
        public CraftSettings Settings { get { return _set; } }

        /// <summary>
        /// Total count of one id in a stack list; a null tag matches stacks of every tag, and a
        /// null list counts as 0.
        /// </summary>
        private static int Sum(List<ItemStack> list, string id, ItemTag? tag)
        {
            int n = 0;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                    if (list[i].Id == id && (tag == null || list[i].Tag == tag.Value)) n += list[i].Count;
            }
            return n;
        }

        // =================================================================================   Stations

        /// <summary>Owner 0 means communal; otherwise only that actor can begin work here.</summary>
        public void AddStation(ulong key, string type, ulong owner = 0)
        {
            Station st;
            // Re-adding an existing key keeps its jobs and loaded piles and only overwrites the
            // type-derived fields below; Restore relies on this when it rebuilds stations.
            if (!_st.TryGetValue(key, out st)) _st[key] = st = new Station { Key = key };
            st.Type = type;
            st.Owner = owner;
            StationType t = _stations?.Type(type);
            // Without definitions, or for an unknown type, the station gets capacity 1, no fee and
            // no loading.
            st.Capacity = t != null ? t.Capacity : 1;
            st.Fee = t?.Fee ?? false;
            st.Loadable = t?.Load ?? false;
        }

        public bool HasStation(ulong key) => _st.ContainsKey(key);

        public (ulong actor, int passive, int capacity) StationState(ulong key)
        {
            // Unknown station gives (0, 0, 0); a known idle one gives actor 0 with its real
            // passive count and capacity.
            return _st.TryGetValue(key, out Station st) ? (st.Active?.Actor ?? 0, st.Passive.Count, st.Capacity) : (0UL, 0, 0);
        }

        /// <summary>Every recipe keyed to this station — what a client lists when it opens a bench.</summary>
        public List<Recipe> RecipesAt(ulong key)
        {
            return _st.TryGetValue(key, out Station st) ? _book.ForStation(st.Type) : new List<Recipe>();
        }

        /// <summary>What the station is made of and who owns it.</summary>
        public (string type, ulong owner) StationOf(ulong key)
        {
            return _st.TryGetValue(key, out Station st) ? (st.Type, st.Owner) : (null, 0UL);
        }

        /// <summary>
        /// A station was broken.  Its work goes with it: the active job is cancelled (the actor still gets
        /// their inputs back) and passive work is lost.
        /// </summary>
        public CraftOutcome RemoveStation(ulong key, double now)
        {
            var o = new CraftOutcome { Ok = true };
            // Removing an unknown key still reports success.
            if (!_st.TryGetValue(key, out Station st)) return o;
            // Cancel is given no bag, so every returned input comes out as ItemsDropped events for
            // the world to place. Passive jobs and loaded piles are discarded with the station,
            // with no events.
            if (st.Active != null) o.Events.AddRange(Cancel(st.Active.Actor, st.Active.Token, null, now).Events);
            _st.Remove(key);
            return o;
        }

        public JobInfo? JobAt(ulong key, double now)
        {
            if (!_st.TryGetValue(key, out Station st) || st.Active == null) return null;
            Job j = st.Active;
            // Settling here moves Done forward, so even a read-only query brings the job up to
            // now; a second Settle at the same time changes nothing.
            Settle(j, now);
            // Helpers is copied so the caller cannot change the live job's list.
            return new JobInfo { Token = j.Token, Actor = j.Actor, Recipe = j.Recipe, Station = key, StartedAt = j.StartedAt, Done = j.Done, Need = j.Need, Helpers = new List<ulong>(j.Helpers) };
        }

        /// <summary>Every job still running anywhere, for the server heartbeat.</summary>
        public List<JobInfo> ActiveJobs(double now)
        {
            var outList = new List<JobInfo>();
            foreach (Station st in _st.Values)
            {
                if (st.Active == null) continue;
                JobInfo? info = JobAt(st.Key, now);
                if (info != null) outList.Add(info.Value);
            }
            return outList;
        }

        // =================================================================================   Beginning

        /// <summary>Seconds this recipe takes for a given level, mirrored from skills.SkillRules.TimeMul.</summary>
        public double WorkSeconds(Recipe r, int level)
        {
            // Level scales the recipe's base Work through the skill rules; Begin stores the result
            // as the job's Need.
            return r.Work * SkillRules.TimeMul(level);
        }

        private int LevelOf(ulong actor, Recipe r)
        {
            // A recipe with no skill always plays at level 0.
            return r.Skill == null ? 0 : _skills.Of(actor).Level(r.Skill.Value);
        }

        /// <summary>
        /// Linear scan over all stations; tokens are unique, so the first match is the only one.
        /// </summary>
        private Job FindJob(uint token, out Station at)
        {
            foreach (Station st in _st.Values)
                if (st.Active != null && st.Active.Token == token) { at = st; return st.Active; }
            at = null;
            return null;
        }

        private Job JobOf(ulong actor)
        {
            foreach (Station st in _st.Values)
                if (st.Active != null && (st.Active.Actor == actor || st.Active.Helpers.Contains(actor))) return st.Active;
            return null;
        }

        /// <summary>
        /// Everything <see cref="Begin"/> would do, without doing it: no money charged, no items moved, no
        /// token allocated.  Returns the reason it would refuse, or null.  Used by the client to grey out
        /// buttons and by the server as the first half of Begin.
        /// </summary>
        public string WouldBegin(ulong actor, ulong stationKey, string recipeId, IItemStore bag, BeginOptions opt = null)
        {
            return Prepare(actor, stationKey, recipeId, bag, opt ?? new BeginOptions(), out _);
        }

        /// <summary>The fee that starting here would first charge, or 0.</summary>
        public int FeeDue(ulong stationKey)
        {
            // Same four conditions Begin checks before charging, so the figure shown to the client
            // matches what Begin would charge.
            if (!_st.TryGetValue(stationKey, out Station st) || _set.StationFee <= 0 || st.Owner != 0 || !st.Fee) return 0;
            return _set.ChargeFee != null ? _set.StationFee : 0;
        }

        /// <summary>
        /// What Prepare worked out, passed on to Begin so the checks are not repeated and the plan
        /// is applied exactly as validated.
        /// </summary>
        private sealed class BeginPlan
        {
            public Station St;
            public Recipe R;
            public int Level;
            public bool Steel;
            public List<ItemCount> Inputs;
            public List<ItemStack> Loaded;
            public Dictionary<string, ItemStack> Parts;
            public Job Join;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure's code is returned. The order is
        /// station, recipe, joining or busy, one job per actor, capacity, per-owner limit, skill,
        /// nearby station, tools, inputs, then kind-specific checks. Nothing is changed on any
        /// path.
        /// </summary>
        private string Prepare(ulong actor, ulong stationKey, string recipeId, IItemStore bag, BeginOptions opt, out BeginPlan p)
        {
            p = new BeginPlan();
            if (!_st.TryGetValue(stationKey, out Station st)) return "unknown_station";
            Recipe r = _book.Get(recipeId);
            if (r == null) return "unknown_recipe";
            if (!r.Enabled) return "recipe_disabled";
            if (!r.Stations.Contains(st.Type)) return "wrong_station";
            p.St = st;
            p.R = r;

            if (st.Active != null)
            {
                Job j = st.Active;
                if (j.Actor == actor || j.Helpers.Contains(actor)) return "already_working";
                // Joining needs the same recipe, a free worker slot (MaxWorkers counts the starter
                // plus helpers) and no other job for this actor. It returns before the skill, tool
                // and input checks, so a helper pays nothing.
                if (j.Recipe == recipeId && r.MaxWorkers > j.Helpers.Count + 1 && JobOf(actor) == null)
                {
                    p.Join = j;
                    return null;
                }
                return "station_busy";
            }
            if (JobOf(actor) != null) return "already_working";
            // Ready-but-uncollected passive jobs do not count here (see Running), but they do
            // count toward MaxPerOwner on the next line.
            if (r.HasPassive && Running(st) >= st.Capacity) return "station_full";
            if (r.MaxPerOwner > 0 && PassiveOwned(actor, r.Id) >= r.MaxPerOwner) return "too_many_running";

            int level = LevelOf(actor, r);
            if (r.Skill != null && level < r.MinSkill) return "skill_too_low";
            // The nearby check only applies when a Nearby hook is configured; without one, recipes
            // asking for a nearby station pass.
            if (r.NearbyStation != null && _set.Nearby != null && !_set.Nearby(stationKey, r.NearbyStation, r.NearbyRange))
                return "needs_nearby";
            // Tools are looked up in the bag only; loaded items never count as tools.
            foreach (string tool in r.Tools) if (FirstTool(tool, bag) == null) return "missing_tool";

            st.Loaded.TryGetValue(actor, out List<ItemStack> loaded);
            p.Loaded = loaded;
            // The combined view only counts. The actual taking in Begin goes through TakeFrom for
            // the loaded pile and then the bag.
            IItemStore have = loaded == null || loaded.Count == 0 ? bag : new LoadedAndBag(loaded, bag);

            var inputs = new List<ItemCount>();
            bool steel = opt.Steel && r.SteelOption;
            var need = new List<Ingredient>(r.In);
            // Choosing steel on a recipe that allows it adds one extra ingredient of a single
            // SteelBar, planned like any other.
            if (steel) need.Add(new Ingredient { Options = new List<string> { "SteelBar" }, Count = 1 });
            for (int i = 0; i < need.Count; i++)
                if (!PlanInput(need[i], i, opt.Choices, st.Type, have, inputs)) return "missing_input";

            if (r.Kind == RecipeKind.Assemble)
            {
                p.Parts = new Dictionary<string, ItemStack>(StringComparer.Ordinal);
                foreach (Slot s in r.Slots)
                {
                    // A slot counts as unpicked when it has no entry or its id is empty; only
                    // optional slots may be left that way.
                    if (opt.Parts == null || !opt.Parts.TryGetValue(s.Name, out ItemStack s2) || string.IsNullOrEmpty(s2.Id))
                    {
                        if (s.Optional) continue;
                        return "missing_part";
                    }
                    if (!s.Options.Contains(s2.Id)) return "part_mismatch";
                    // Parts are counted in the bag with their exact tag, so a picked part of a
                    // specific quality must exist as such.
                    if (bag.Count(s2.Id, s2.Tag) < 1) return "missing_part";
                    p.Parts[s.Name] = new ItemStack(s2.Id, 1, s2.Tag);
                }
                // The parts-fit hook returns a reason string on mismatch, and that reason is
                // appended to the code.
                string fit = _set.PartsFit?.Invoke(r, p.Parts);
                if (fit != null) return "part_mismatch:" + fit;
            }
            if (r.Kind == RecipeKind.Write && string.IsNullOrWhiteSpace(opt.Title) && string.IsNullOrWhiteSpace(opt.Body)) return "no_text";
            if (r.Kind == RecipeKind.Repair || r.Kind == RecipeKind.Improve || r.Kind == RecipeKind.Salvage)
            {
                if (string.IsNullOrEmpty(opt.Target)) return "no_target";
            }
            if (r.Kind == RecipeKind.Seal)
            {
                // Sealing needs a document item that carries a document tag, is in the bag with
                // that exact tag, and exists in the configured document store.
                if (opt.Document == null || !opt.Document.Value.Tag.HasDocument
                    || bag.Count(opt.Document.Value.Id, opt.Document.Value.Tag) < 1
                    || _set.Documents?.Get(opt.Document.Value.Tag.DocId) == null)
                    return "no_target";
            }
            p.Level = level;
            p.Steel = steel;
            p.Inputs = inputs;
            return null;
        }

        /// <summary>
        /// Start a job at a station, or join the one running there as a helper.  Inputs come from what the
        /// actor loaded first, then from the bag; a timed recipe with no work finishes at once.
        /// </summary>
        public CraftOutcome Begin(ulong actor, ulong stationKey, string recipeId, IItemStore bag, double now, BeginOptions opt = null)
        {
            var o = new CraftOutcome();
            if (opt == null) opt = new BeginOptions();
            string why = Prepare(actor, stationKey, recipeId, bag, opt, out BeginPlan p);
            if (why != null) return o.Deny(why, actor, stationKey, recipeId);
            Station st = p.St;
            Recipe r = p.R;

            if (p.Join != null)
            {
                Job joined = p.Join;
                // The job is settled before the helper is added, so work up to now is credited at
                // the old worker count.
                Settle(joined, now);
                joined.Helpers.Add(actor);
                o.Ok = true;
                o.Token = joined.Token;
                // Remaining work divided by the new worker count. Example: Need 60, Done 20,
                // previously solo: Helpers becomes 1, so (60 − 20) / 2 = 20 seconds.
                o.Seconds = Math.Max(0, (joined.Need - joined.Done) / (joined.Helpers.Count + 1));
                o.Events.Add(new CraftEvent { Kind = CraftEventKind.Joined, Actor = actor, Station = stationKey, Token = joined.Token, Recipe = r.Id });
                return o;
            }

            List<ItemStack> loaded = p.Loaded;
            // The fee is charged before any item moves, so a refused charge leaves the bag and
            // loaded pile untouched. It also comes before the token is drawn, so a refusal uses up
            // no token.
            if (_set.StationFee > 0 && st.Owner == 0 && st.Fee && _set.ChargeFee != null)
            {
                if (!_set.ChargeFee(actor, stationKey, _set.StationFee)) return o.Deny("no_money", actor, stationKey, recipeId);
                o.Events.Add(new CraftEvent { Kind = CraftEventKind.FeeCharged, Actor = actor, Station = stationKey, Recipe = r.Id, Value = _set.StationFee });
            }

            var j = new Job
            {
                Token = _next++, Actor = actor, Recipe = r.Id, Station = stationKey, StartedAt = now, LastSettle = now,
                Seed = _rng.NextULong(), Level = p.Level, Steel = p.Steel, Parts = p.Parts,
                Title = opt.Title, Body = opt.Body, Target = opt.Target, Document = opt.Document,
                Need = WorkSeconds(r, p.Level)
            };
            foreach (ItemCount c in p.Inputs)
            {
                // Loaded items are used first, up to what the pile has of the id in any tag.
                // Example: need 4 Cloth with 3 loaded gives 3 from the pile and 1 from the bag.
                int fromLoaded = Math.Min(c.Count, Sum(loaded, c.Id, null));
                if (fromLoaded > 0)
                {
                    // Marked with Reason "loaded" so the world knows these came from the station
                    // pile rather than the actor's inventory.
                    foreach (ItemStack s in TakeFrom(loaded, c.Id, fromLoaded))
                    {
                        j.Held.Add(s);
                        o.Events.Add(new CraftEvent { Kind = CraftEventKind.ItemsTaken, Actor = actor, Station = stationKey, Token = j.Token, Recipe = r.Id, Item = s.Id, Count = s.Count, Tag = s.Tag, Reason = "loaded" });
                    }
                }
                if (c.Count - fromLoaded > 0)
                {
                    foreach (ItemStack s in bag.Take(c.Id, c.Count - fromLoaded))
                    {
                        j.Held.Add(s);
                        o.Events.Add(new CraftEvent { Kind = CraftEventKind.ItemsTaken, Actor = actor, Station = stationKey, Token = j.Token, Recipe = r.Id, Item = s.Id, Count = s.Count, Tag = s.Tag });
                    }
                }
            }
            // Drops the actor's key once the pile is empty, keeping Loaded free of empty entries
            // as Load and Snapshot expect.
            if (loaded != null && loaded.Count == 0) st.Loaded.Remove(actor);
            if (p.Parts != null)
            {
                // Parts leave the bag but are not added to Held; Cancel returns them separately
                // from j.Parts.
                foreach (ItemStack part in p.Parts.Values)
                    foreach (ItemStack s in bag.Take(part.Id, 1, part.Tag))
                        o.Events.Add(new CraftEvent { Kind = CraftEventKind.ItemsTaken, Actor = actor, Station = stationKey, Token = j.Token, Recipe = r.Id, Item = s.Id, Count = s.Count, Tag = s.Tag });
            }

            st.Active = j;
            o.Ok = true;
            o.Token = j.Token;
            o.Minigame = r.Minigame;
            o.Seed = j.Seed;
            // Timed recipes report the level-scaled work time; minigame recipes report the raw
            // Work.
            o.Seconds = r.IsTimed ? j.Need : r.Work;
            o.Events.Add(new CraftEvent { Kind = CraftEventKind.Started, Actor = actor, Station = stationKey, Token = j.Token, Recipe = r.Id, Value = (long)Math.Ceiling(o.Seconds) });
            // A timed recipe with zero work finishes in the same call. Its time check passes
            // because 0 + 0 is not below 0.9 × 0 − 1e-9, and a failed finish turns the whole
            // outcome into a failure while keeping the start events.
            if (r.Work <= 0 && r.IsTimed)
            {
                CraftOutcome done = Finish(actor, j.Token, FinishReport.Timed(0), bag, now);
                o.Events.AddRange(done.Events);
                if (!done.Ok)
                {
                    o.Ok = false;
                    o.Reason = done.Reason;
                }
            }
            return o;
        }

        /// <summary>Passive jobs at a station that have not yet reported ready.</summary>
        private static int Running(Station st)
        {
            int n = 0;
            foreach (PassiveJob p in st.Passive)
                if (!p.ReadySent) n++;
            return n;
        }

        /// <summary>How many passive jobs of this recipe the actor has anywhere.</summary>
        public int PassiveOwned(ulong actor, string recipeId)
        {
            int n = 0;
            foreach (Station st in _st.Values)
                foreach (PassiveJob p in st.Passive)
                    if (p.Owner == actor && p.Recipe == recipeId) n++;
            return n;
        }

        /// <summary>
        /// Pull this much out of a list that may be sitting next to the actual bag, without ever taking
        /// more of an id than the list holds (the caller reads loaded-plus-bag as one pool).
        /// </summary>
        private static List<ItemStack> TakeFrom(List<ItemStack> list, string id, int count)
        {
            var taken = new List<ItemStack>();
            for (int pass = 0; pass < 2 && count > 0; pass++)
            {
                for (int i = list.Count - 1; i >= 0 && count > 0; i--)
                {
                    ItemStack s = list[i];
                    // Parsed as (pass == 0) != IsNone, so pass 0 skips tagged stacks and pass 1
                    // skips untagged ones.
                    if (s.Id != id || pass == 0 != s.Tag.IsNone) continue;
                    int t = Math.Min(count, s.Count);
                    // ItemStack is a value type, so the changed copy is written back to the list
                    // below.
                    s.Count -= t;
                    count -= t;
                    Merge(taken, new List<ItemStack> { new ItemStack(id, t, s.Tag) });
                    if (s.Count <= 0) list.RemoveAt(i);
                    else list[i] = s;
                }
            }
            return taken;
        }

        private string FirstTool(string tool, IItemStore bag)
        {
            // A tool name may be met by several item ids; the first one in the book's order that
            // the bag holds is the one used and the one worn down.
            foreach (string id in _book.ToolOptions(tool))
                if (bag.HasTool(id)) return id;
            return null;
        }

        /// <summary>
        /// Decide exactly how one ingredient will be paid, honouring the player's own pick when they made
        /// one.  Substitutes are only ever used when nothing that is asked for is available.
        /// </summary>
        private bool PlanInput(Ingredient ing, int index, int[] choices, string stationType, IItemStore bag, List<ItemCount> plan)
        {
            // Count still free for this id: the store's count in any tag, minus what earlier
            // ingredients already reserved in the plan.
            int Have(string id)
            {
                int have = bag.Count(id);
                foreach (ItemCount c in plan) if (c.Id == id) have -= c.Count;
                return have;
            }

            // The player's pick for this ingredient is honoured only if it is a valid option and
            // enough of it is free; otherwise planning falls through to the automatic order.
            if (choices != null && index < choices.Length && choices[index] >= 0 && choices[index] < ing.Options.Count)
            {
                string id = ing.Options[choices[index]];
                if (Have(id) >= ing.Count) { plan.Add(new ItemCount(id, ing.Count)); return true; }
            }
            foreach (string id in ing.Options)
                if (Have(id) >= ing.Count) { plan.Add(new ItemCount(id, ing.Count)); return true; }
            // e.g. 2 Cloth can be paid as 1 VileCloth + 1 Cloth.
            if (ing.Options.Count > 1)
            {
                int total = 0;
                foreach (string id in ing.Options) total += Math.Max(0, Have(id));
                if (total >= ing.Count)
                {
                    int need = ing.Count;
                    foreach (string id in ing.Options)
                    {
                        int t = Math.Min(need, Math.Max(0, Have(id)));
                        if (t > 0) plan.Add(new ItemCount(id, t));
                        need -= t;
                        if (need == 0) break;
                    }
                    return true;
                }
            }
            foreach (string id in ing.Options)
            {
                Substitute s = _book.SubstituteFor(id, stationType);
                if (s == null) continue;
                int have = Math.Max(0, Have(id));
                int rest = ing.Count - have;
                if (Have(s.With) >= rest * s.Ratio)
                {
                    if (have > 0) plan.Add(new ItemCount(id, have));
                    plan.Add(new ItemCount(s.With, rest * s.Ratio));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Progress is only advanced here, lazily. Example: one helper and 10 seconds since
        /// LastSettle adds 20 seconds of Done. A time at or before LastSettle changes nothing, so
        /// repeated calls are harmless.
        /// </summary>
        private static void Settle(Job j, double now)
        {
            if (now <= j.LastSettle) return;
            j.Done += (now - j.LastSettle) * (1 + j.Helpers.Count);
            j.LastSettle = now;
        }

        /// <summary>0 to 1 for a job at this moment.</summary>
        public double Progress(uint token, double now)
        {
            Job j = FindJob(token, out _);
            if (j == null) return 0;
            Settle(j, now);
            // A job needing no work reads as complete.
            return j.Need <= 0 ? 1 : Math.Min(1, j.Done / j.Need);
        }

        // =================================================================================   Finishing

        /// <summary>
        /// Complete a job.  Validates *everything* the client claims: that it is the same actor, that the
        /// report is `InRange`, that the round trip time is plausible, and where a quality figure is wanted
        /// that it does not exceed what the tools and skill could ever produce.  A report that fails is not
        /// applied.
        /// </summary>
        public CraftOutcome Finish(ulong actor, uint token, FinishReport rep, IItemStore bag, double now)
        {
            // Every denial below returns before the station is cleared, so a refused report leaves
            // the job running and the client may finish again later.
            var o = new CraftOutcome { Token = token };
            Job j = FindJob(token, out Station st);
            if (j == null) return o.Deny("no_job", actor);
            if (j.Actor != actor) return o.Deny("not_your_job", actor, j.Station, j.Recipe);
            Recipe r = _book.Get(j.Recipe);
            if (!rep.InRange) return o.Deny("out_of_range", actor, j.Station, j.Recipe);

            Settle(j, now);
            // The claimed round trip is clamped to 0..2 seconds, so a client can never earn more
            // slack than that.
            double rtt = Math.Max(0, Math.Min(rep.Rtt, 2.0));
            if (r.IsTimed)
            {
                // A little slack for the round trip; anything beyond that is too fast and is denied outright.
                if (j.Done + rtt * (1 + j.Helpers.Count) < 0.9 * j.Need - 1e-9) return TooFast(o, j, r);
            }
            else
            {
                // A minigame has its own floor.
                double floor = _book.MinigameMinSeconds(r.Minigame, r.Work * 0.5);
                // Minigames are judged on wall time since start, not on settled work, so helpers
                // do not shorten this floor.
                if (now - j.StartedAt + rtt < 0.9 * floor - 1e-9) return TooFast(o, j, r);
            }

            // The cap comes from the recipe given the level and steel choice fixed at Begin.
            // quality stays −1 when no branch below sets it.
            int quality = -1, cap = r.QualityCapFor(j.Level, j.Steel);
            // Seeded from the job seed mixed with a fixed constant, so the skill quality roll,
            // byproduct rolls and tool wear for a job are reproducible from its seed.
            var rng = new RpRandom(RpRandom.Mix(j.Seed, 5351397UL));
            if (r.Quality == QualityMode.Minigame && !rep.Cracked)
            {
                if (rep.Quality == null) return o.Deny("no_quality", actor, j.Station, j.Recipe);
                // A figure above the cap or below 0 is logged as Suspicious with the cap in Value
                // and then denied.
                if (rep.Quality > cap || rep.Quality < 0)
                {
                    o.Events.Add(new CraftEvent { Kind = CraftEventKind.Suspicious, Actor = actor, Station = j.Station, Token = j.Token, Recipe = r.Id, Quality = rep.Quality.Value, Value = cap, Reason = "quality_over_cap" });
                    return o.Deny("quality_over_cap", actor, j.Station, j.Recipe);
                }
                quality = rep.Quality.Value;
            }
            else if (r.Quality == QualityMode.Skill)
            {
                // A random point between the book's minimum and maximum fractions of the cap.
                // Example: cap 80, min 0.5, max 1.0 and a roll of 0.5 gives 80 × 0.75 = 60.
                quality = (int)Math.Round(cap * (_book.SkillQualityMin + (_book.SkillQualityMax - _book.SkillQualityMin) * rng.NextDouble()));
            }
            else if (r.Quality == QualityMode.Inherit && j.Parts != null)
            {
                // Later slots override earlier ones, so when both exist the head's quality is used
                // over the blade's.
                foreach (string slot in new[] { "blade", "head" })
                    if (j.Parts.TryGetValue(slot, out ItemStack part)) quality = part.Tag.QualityOr(50);
            }

            st.Active = null;
            o.Ok = true;
            Complete(o, st, j, r, rep, quality, cap, bag, now, rng);
            return o;
        }

        private CraftOutcome TooFast(CraftOutcome o, Job j, Recipe r)
        {
            o.Events.Add(new CraftEvent { Kind = CraftEventKind.Suspicious, Actor = j.Actor, Station = j.Station, Token = j.Token, Recipe = r.Id, Reason = "too_fast" });
            return o.Deny("too_fast", j.Actor, j.Station, j.Recipe);
        }

        private bool IsIron(Recipe r, Job j)
        {
            return r.Material == "iron" || (r.SteelOption && !j.Steel);
        }

        private void Complete(CraftOutcome o, Station st, Job j, Recipe r, FinishReport rep, int quality, int cap, IItemStore bag, double now, RpRandom rng)
        {
            ulong actor = j.Actor;
            var gives = new List<ItemStack>();
            // Cracked and brittle are honoured only for minigame quality, and brittle only on
            // hardening recipes and when not cracked.
            bool cracked = rep.Cracked && r.Quality == QualityMode.Minigame;
            bool brittle = rep.Brittle && r.Harden && r.Quality == QualityMode.Minigame && !cracked;
            // Only a real quality in a mode other than the enum's zero value or Inherit produces a
            // quality tag; everything else gets an untagged result.
            ItemTag tag = quality >= 0 && r.Quality != default(QualityMode) && r.Quality != QualityMode.Inherit
                ? ItemTag.OfQuality(quality, IsIron(r, j), actor, brittle)
                : ItemTag.None;

            switch (r.Kind)
            {
                case RecipeKind.Assemble:
                {
                    ItemTag blade = ItemTag.None;
                    // The assembled item takes its iron and brittle flags from the blade, or from
                    // the head when there is no blade.
                    if (j.Parts != null && (j.Parts.TryGetValue("blade", out ItemStack bl) || j.Parts.TryGetValue("head", out bl))) blade = bl.Tag;
                    var parts = new Dictionary<string, ItemStack>(j.Parts ?? new Dictionary<string, ItemStack>());
                    // Nothing is added to gives for an assembly; the result travels only in the
                    // Assembled event, with the hook's build, thing and price.
                    AssemblyMade made = _set.Assemble?.Invoke(r, parts);
                    // When no quality was derived, the assembled tag uses 50.
                    o.Events.Add(new CraftEvent
                    {
                        Kind = CraftEventKind.Assembled, Actor = actor, Station = j.Station, Token = j.Token, Recipe = r.Id,
                        Item = r.Result, Quality = quality,
                        Tag = ItemTag.OfQuality(quality < 0 ? 50 : quality, blade.IsIron, actor, blade.IsBrittle),
                        Parts = parts, Build = made?.Build, Thing = made?.Thing, Value = made?.Price ?? 0
                    });
                    break;
                }
                case RecipeKind.Write:
                {
                    DocumentStore docs = _set.Documents;
                    // Each output line creates its own document from the job's title and body.
                    // When no store is configured, or Create returns null, the item is still
                    // given, untagged, without a DocumentWritten event.
                    foreach (ItemCount c in r.Out)
                    {
                        Document doc = docs?.Create(j.Title, j.Body, actor, _set.ActorName?.Invoke(actor) ?? "", _set.GameDay?.Invoke() ?? 0, r.Template ?? "");
                        ItemTag dtag = doc != null ? ItemTag.OfDocument(doc.Id, actor) : ItemTag.None;
                        gives.Add(new ItemStack(c.Id, c.Count, dtag));
                        if (doc != null) o.Events.Add(new CraftEvent { Kind = CraftEventKind.DocumentWritten, Actor = actor, Station = j.Station, Token = j.Token, Recipe = r.Id, Item = c.Id, Tag = dtag, Value = unchecked((long)doc.Id) });
                    }
                    break;
                }
                case RecipeKind.Seal:
                {
                    ItemStack d = j.Document.GetValueOrDefault();
                    // Without a document store this counts as not first, and the event carries
                    // "already_sealed".
                    bool first = _set.Documents != null && _set.Documents.Seal(d.Tag.DocId, actor, _set.ActorName?.Invoke(actor) ?? "");
                    o.Events.Add(new CraftEvent { Kind = CraftEventKind.Applied, Actor = actor, Station = j.Station, Token = j.Token, Recipe = r.Id, Item = d.Id, Tag = d.Tag, Target = "document:" + d.Tag.DocId, Reason = first ? null : "already_sealed" });
                    break;
                }
                case RecipeKind.Repair:
                case RecipeKind.Salvage:
                case RecipeKind.Improve:
                {
                    // The change to the target item is left to the event's receiver; Value carries
                    // the recipe's quality-cap bonus and Reason the kind in lowercase.
                    o.Events.Add(new CraftEvent { Kind = CraftEventKind.Applied, Actor = actor, Station = j.Station, Token = j.Token, Recipe = r.Id, Target = j.Target, Value = r.QCapAdd, Reason = r.Kind.ToString().ToLowerInvariant() });
                    foreach (ItemCount c in r.Out) gives.Add(new ItemStack(c.Id, c.Count));
                    break;
                }
                default:
                {
                    if (cracked)
                    {
                        // A cracked craft gives the recipe's Fail list untagged instead of its
                        // outputs and byproducts.
                        foreach (ItemCount c in r.Fail) gives.Add(new ItemStack(c.Id, c.Count));
                    }
                    else
                    {
                        foreach (ItemCount c in r.Out) gives.Add(new ItemStack(c.Id, c.Count, tag));
                        foreach (Byproduct b in r.By)
                            for (int i = 0; i < b.Count; i++) if (rng.Chance(b.Chance)) gives.Add(new ItemStack(b.Id, 1));
                    }
                    break;
                }
            }

            foreach (string tt in r.Tools)
            {
                // The worn tool is chosen with the same first-match rule Prepare used to accept
                // it.
                string held = FirstTool(tt, bag);
                double c = _book.ToolUse(held);
                if (held != null && c > 0 && rng.Chance(c))
                {
                    bag.Take(held, 1);
                    o.Events.Add(new CraftEvent { Kind = CraftEventKind.ToolUsedUp, Actor = actor, Station = j.Station, Token = j.Token, Recipe = r.Id, Item = held, Count = 1 });
                }
            }

            if (r.Skill != null && r.Xp > 0 && !cracked)
            {
                // Minigame XP scales with quality/50, clamped to 0..2. Example: quality 75 and Xp
                // 10 gives 15; helpers get half, rounded, so 8 here. No XP for a cracked craft.
                double scale = r.Quality == QualityMode.Minigame ? Math.Max(0, Math.Min(2, quality / 50.0)) : 1.0;
                GrantXp(o, actor, r.Skill.Value, (long)Math.Round(r.Xp * scale), j);
                foreach (ulong h in j.Helpers) GrantXp(o, h, r.Skill.Value, (long)Math.Round(r.Xp * scale * 0.5), j);
            }

            // Outputs of a passive recipe are held on the station rather than given; a cracked
            // result skips the passive phase and its Fail items are given at once.
            if (r.HasPassive && !cracked)
            {
                // Ready time is the recipe's Passive in game minutes converted to seconds through
                // SecondsPerGameMinute.
                var pj = new PassiveJob
                {
                    Token = j.Token, Owner = actor, Recipe = r.Id, StartedAt = now,
                    ReadyAt = now + r.Passive * _set.SecondsPerGameMinute
                };
                Merge(pj.Pending, gives);
                st.Passive.Add(pj);
                o.Events.Add(new CraftEvent { Kind = CraftEventKind.PassiveStarted, Actor = actor, Station = j.Station, Token = j.Token, Recipe = r.Id, Value = (long)Math.Ceiling(pj.ReadyAt - now), Owner = actor });
            }
            else
            {
                GiveAll(o, actor, j.Station, j.Token, r, gives, bag);
            }
            // Always the last event of a successful finish, after gives, wear, XP and any passive
            // start.
            o.Events.Add(new CraftEvent { Kind = CraftEventKind.Finished, Actor = actor, Station = j.Station, Token = j.Token, Recipe = r.Id, Quality = quality, Reason = cracked ? "cracked" : null });
        }

        /// <summary>Strung together so two of the same id in different tags still arrive as themselves.</summary>
        private static void Merge(List<ItemStack> into, List<ItemStack> add)
        {
            foreach (ItemStack s in add)
            {
                int at = into.FindIndex(x => x.Id == s.Id && x.Tag == s.Tag);
                if (at >= 0) { ItemStack x = into[at]; x.Count += s.Count; into[at] = x; }
                else into.Add(s);
            }
        }

        /// <summary>
        /// Stacks are merged first so each id and tag gives one event. Gear never enters the bag
        /// and is only announced; everything else goes to the bag, and what does not fit is
        /// reported dropped.
        /// </summary>
        private void GiveAll(CraftOutcome o, ulong actor, ulong station, uint token, Recipe r, List<ItemStack> gives, IItemStore bag)
        {
            List<ItemStack> all = new List<ItemStack>();
            Merge(all, gives);
            foreach (ItemStack s in all)
            {
                // Gear means an output of a gear recipe, or an id the item definitions list as
                // gear and not as an item. With a null recipe only the second test applies.
                bool gear = (r != null && r.Gear && r.Out.Exists(x => x.Id == s.Id)) || (_items != null && _items.IsGear(s.Id) && !_items.IsItem(s.Id));
                if (gear)
                {
                    o.Events.Add(new CraftEvent { Kind = CraftEventKind.GearGiven, Actor = actor, Station = station, Token = token, Recipe = r?.Id, Item = s.Id, Count = s.Count, Tag = s.Tag, Quality = s.Tag.HasQuality ? s.Tag.Quality : -1 });
                    continue;
                }
                // Give returns what did not fit; a null bag keeps everything. Example: giving 10
                // where the bag returns 3 yields ItemsGiven 7 and ItemsDropped 3.
                int left = bag?.Give(s.Id, s.Count, s.Tag) ?? s.Count;
                int taken = s.Count - left;
                if (taken > 0) o.Events.Add(new CraftEvent { Kind = CraftEventKind.ItemsGiven, Actor = actor, Station = station, Token = token, Recipe = r?.Id, Item = s.Id, Count = taken, Tag = s.Tag });
                if (left > 0) o.Events.Add(new CraftEvent { Kind = CraftEventKind.ItemsDropped, Actor = actor, Station = station, Token = token, Recipe = r?.Id, Item = s.Id, Count = left, Tag = s.Tag });
            }
        }

        /// <summary>
        /// A null job, as from Tend, gives an XpGained event with station and token 0.
        /// </summary>
        private void GrantXp(CraftOutcome o, ulong actor, SkillId skill, long xp, Job j)
        {
            if (xp <= 0) return;
            (int before, int after) = _skills.Of(actor).Add(skill, xp);
            o.Events.Add(new CraftEvent { Kind = CraftEventKind.XpGained, Actor = actor, Station = j != null ? j.Station : 0, Token = j != null ? j.Token : 0, Recipe = j?.Recipe, Skill = skill, Value = xp });
            // A LevelUp event follows only when the skill book reports the level rose.
            if (after > before) o.Events.Add(new CraftEvent { Kind = CraftEventKind.LevelUp, Actor = actor, Skill = skill, Value = after });
        }

        // =================================================================================   Cancel

        /// <summary>
        /// Walk away from a job: inputs are returned to the actor, nothing completes, nothing is wasted.
        /// </summary>
        public CraftOutcome Cancel(ulong actor, uint token, IItemStore bag, double now)
        {
            var o = new CraftOutcome { Token = token };
            Job j = FindJob(token, out Station st);
            if (j == null) return o.Deny("no_job", actor);
            // A helper leaving only shrinks the worker count; settling first credits their share
            // up to now. Nothing is returned because helpers put nothing in.
            if (j.Helpers.Contains(actor))
            {
                Settle(j, now);
                j.Helpers.Remove(actor);
                o.Ok = true;
                o.Events.Add(new CraftEvent { Kind = CraftEventKind.Cancelled, Actor = actor, Station = j.Station, Token = token, Recipe = j.Recipe, Reason = "left" });
                return o;
            }
            if (j.Actor != actor) return o.Deny("not_your_job", actor, j.Station, j.Recipe);
            st.Active = null;
            o.Ok = true;
            // Inputs and parts go back through GiveAll with no recipe, so a returned item counts
            // as gear only if the item definitions say so.
            var back = new List<ItemStack>(j.Held);
            if (j.Parts != null) back.AddRange(j.Parts.Values);
            GiveAll(o, actor, j.Station, token, null, back, bag);
            o.Events.Add(new CraftEvent { Kind = CraftEventKind.Cancelled, Actor = actor, Station = j.Station, Token = token, Recipe = j.Recipe });
            return o;
        }

        /// <summary>Leaving the game mid-bench: give the work back, as one would if they walked away.</summary>
        public CraftOutcome CancelAllFor(ulong actor, IItemStore bagOrNull, double now)
        {
            // Also finds a job the actor only helps on, in which case Cancel just removes them as
            // a helper.
            Job j = JobOf(actor);
            return j == null ? new CraftOutcome { Ok = true } : Cancel(actor, j.Token, bagOrNull, now);
        }

        // =================================================================================   Loading

        /// <summary>
        /// Put the actor's own inputs into a loadable station so the next craft there includes them up to
        /// the recipe's input count.  The counting reads loaded + bag as one pool, which is the whole trick.
        /// </summary>
        public CraftOutcome Load(ulong actor, ulong stationKey, string itemId, int count, IItemStore bag)
        {
            var o = new CraftOutcome();
            if (!_st.TryGetValue(stationKey, out Station st)) return o.Deny("unknown_station", actor, stationKey);
            if (!st.Loadable) return o.Deny("not_loadable", actor, stationKey);
            st.Loaded.TryGetValue(actor, out List<ItemStack> cur);
            // Room is decided by the recipes at this station type, not by any one chosen recipe;
            // see LoadRoom.
            int room = LoadRoom(st, itemId, cur);
            if (room < 0) return o.Deny("not_an_input", actor, stationKey);
            // Load never takes more than the room, the requested count or the bag's count of the
            // id in any tag.
            int take = Math.Min(Math.Min(count, room), bag?.Count(itemId) ?? 0);
            // Checked after computing take so a full pile is reported as load_full rather than
            // missing_input.
            if (room == 0) return o.Deny("load_full", actor, stationKey);
            if (take <= 0) return o.Deny("missing_input", actor, stationKey);
            if (cur == null) st.Loaded[actor] = cur = new List<ItemStack>();
            foreach (ItemStack s in bag.Take(itemId, take))
            {
                Merge(cur, new List<ItemStack> { s });
                o.Count += s.Count;
                o.Events.Add(new CraftEvent { Kind = CraftEventKind.Loaded, Actor = actor, Owner = actor, Station = stationKey, Item = s.Id, Count = s.Count, Tag = s.Tag });
            }
            // Mirrors the cleanup in Begin so an entry is not left behind when the bag gave
            // nothing.
            if (cur.Count == 0) st.Loaded.Remove(actor);
            o.Ok = o.Count > 0;
            return o.Ok ? o : o.Deny("missing_input", actor, stationKey);
        }

        /// <summary>How much of this input id the station will still count for this player; -1 if it is no input.</summary>
        private int LoadRoom(Station st, string itemId, List<ItemStack> loaded)
        {
            int room = -1;
            foreach (Recipe r in _book.ForStation(st.Type))
                foreach (Ingredient ing in r.In)
                {
                    if (!ing.Options.Contains(itemId)) continue;
                    int Loaded = 0;
                    foreach (string id in ing.Options) Loaded += Sum(loaded, id, null);
                    room = Math.Max(room, Math.Max(0, ing.Count - Loaded));
                }
            return room;
        }

        /// <summary>
        /// Returns the actor's whole pile at once; anything the bag cannot hold is reported
        /// dropped.
        /// </summary>
        public CraftOutcome Unload(ulong actor, ulong stationKey, IItemStore bag)
        {
            var o = new CraftOutcome();
            if (!_st.TryGetValue(stationKey, out Station st)) return o.Deny("unknown_station", actor, stationKey);
            if (!st.Loaded.TryGetValue(actor, out List<ItemStack> cur) || cur.Count == 0) return o.Deny("nothing_loaded", actor, stationKey);
            // Removed from the station before anything is given back, so the pile cannot be
            // counted twice.
            st.Loaded.Remove(actor);
            o.Ok = true;
            foreach (ItemStack s in cur) o.Count += s.Count;
            GiveAll(o, actor, stationKey, 0, null, cur, bag);
            o.Events.Add(new CraftEvent { Kind = CraftEventKind.Unloaded, Actor = actor, Owner = actor, Station = stationKey, Count = o.Count });
            return o;
        }

        public List<ItemStack> LoadedAt(ulong stationKey, ulong actor)
        {
            // A copy, so callers cannot change the station's pile.
            return _st.TryGetValue(stationKey, out Station st) && st.Loaded.TryGetValue(actor, out List<ItemStack> l)
                ? new List<ItemStack>(l) : new List<ItemStack>();
        }

        // =================================================================================   Passive jobs

        /// <summary>
        /// Work that has nobody attending it: drying, brewing.  Called from the server heartbeat and again
        /// from Tend and Collect.
        /// </summary>
        public List<CraftEvent> Tick(double now)
        {
            // Stations are visited in dictionary order; each passive job is advanced
            // independently.
            var events = new List<CraftEvent>();
            foreach (Station st in _st.Values)
                for (int i = 0; i < st.Passive.Count; i++)
                    TickPassive(st, st.Passive[i], now, events);
            return events;
        }

        /// <summary>
        /// The order matters. First an expired window is closed as missed, then the next window may
        /// open, and ready is only declared while no window is open. A job whose recipe has
        /// vanished, or has no tending rule, just waits for its ready time.
        /// </summary>
        private void TickPassive(Station s, PassiveJob p, double now, List<CraftEvent> ev)
        {
            Recipe r = _book.Get(p.Recipe);
            TendRule tend = r?.Tend;
            double gm = _set.SecondsPerGameMinute;
            if (tend != null && tend.Every > 0)
            {
                if (p.VentOpen && now >= p.VentClosesAt)
                {
                    p.VentOpen = false;
                    // A miss removes MissLoss from the pending results regardless of tag and adds
                    // MissGain untagged.
                    foreach (ItemCount c in tend.MissLoss) RemoveFrom(p.Pending, c.Id, c.Count);
                    foreach (ItemCount c in tend.MissGain) Merge(p.Pending, new List<ItemStack> { new ItemStack(c.Id, c.Count) });
                    ev.Add(new CraftEvent { Kind = CraftEventKind.TendMissed, Actor = p.Owner, Owner = p.Owner, Station = s.Key, Token = p.Token, Recipe = p.Recipe });
                }
                double t = p.StartedAt + p.NextVent * tend.Every * gm;
                // Windows only open before the ready time. Example: Every 30, Window 5, one second
                // per game minute, started at 0: the first window opens at 30 and closes at 35.
                if (!p.VentOpen && t < p.ReadyAt && now >= t)
                {
                    p.VentOpen = true;
                    p.VentClosesAt = t + tend.Window * gm;
                    p.NextVent++;
                    ev.Add(new CraftEvent { Kind = CraftEventKind.TendDue, Actor = p.Owner, Owner = p.Owner, Station = s.Key, Token = p.Token, Recipe = p.Recipe, Value = (long)Math.Ceiling(p.VentClosesAt - now) });
                    // If the heartbeat is coarser than a whole window, the window has already closed by now;
                    // run again immediately so it is settled in this same tick.
                    if (now >= p.VentClosesAt) TickPassive(s, p, now, ev);
                }
            }
            // An open window holds back readiness, so a job cannot report ready while it still
            // wants tending.
            if (!p.ReadySent && now >= p.ReadyAt && !p.VentOpen)
            {
                p.ReadySent = true;
                ev.Add(new CraftEvent { Kind = CraftEventKind.PassiveReady, Actor = p.Owner, Owner = p.Owner, Station = s.Key, Token = p.Token, Recipe = p.Recipe });
            }
        }

        /// <summary>
        /// Removes up to count of an id from the end of the list, in any tag; a shortfall is
        /// ignored.
        /// </summary>
        private static void RemoveFrom(List<ItemStack> list, string id, int count)
        {
            for (int i = list.Count - 1; i >= 0 && count > 0; i--)
            {
                if (list[i].Id != id) continue;
                ItemStack s = list[i];
                int t = Math.Min(count, s.Count);
                s.Count -= t;
                count -= t;
                if (s.Count <= 0) list.RemoveAt(i);
                else list[i] = s;
            }
        }

        /// <summary>Attend a job that is asking to be attended.  Anyone may do it unless the recipe says otherwise.</summary>
        public CraftOutcome Tend(ulong actor, ulong stationKey, double now)
        {
            var o = new CraftOutcome();
            if (!_st.TryGetValue(stationKey, out Station st)) return o.Deny("unknown_station", actor, stationKey);
            // Ticking first makes sure windows due by now are open and expired ones are counted as
            // missed before the actor acts.
            o.Events.AddRange(Tick(now));
            foreach (PassiveJob p in st.Passive)
            {
                // The first open window at this station is the one tended; a not_owner refusal
                // there ends the call without trying later jobs.
                if (!p.VentOpen) continue;
                Recipe r = _book.Get(p.Recipe);
                if (r?.Tend != null && !r.Tend.Anyone && actor != p.Owner) return o.Deny("not_owner", actor, stationKey, p.Recipe);
                p.VentOpen = false;
                o.Ok = true;
                o.Token = p.Token;
                o.Events.Add(new CraftEvent { Kind = CraftEventKind.Tended, Actor = actor, Owner = p.Owner, Station = stationKey, Token = p.Token, Recipe = p.Recipe });
                if (r?.Tend != null && r.Skill != null) GrantXp(o, actor, r.Skill.Value, r.Tend.Xp, null);
                return o;
            }
            return o.Deny("no_tend_due", actor, stationKey);
        }

        /// <summary>
        /// Collect a finished passive job.  `token` picks one, else the first that is ready.
        /// </summary>
        public CraftOutcome Collect(ulong actor, ulong stationKey, IItemStore bag, double now, uint token = 0)
        {
            var o = new CraftOutcome();
            if (!_st.TryGetValue(stationKey, out Station st)) return o.Deny("unknown_station", actor, stationKey);
            // Ticks first so a job whose ready time has passed can be collected even if the
            // heartbeat has not yet marked it.
            o.Events.AddRange(Tick(now));
            for (int i = 0; i < st.Passive.Count; i++)
            {
                PassiveJob p = st.Passive[i];
                // A job is collectable once its ready time has passed and no window is open,
                // whether or not PassiveReady was already sent.
                if ((token != 0 && p.Token != token) || now < p.ReadyAt || p.VentOpen) continue;
                st.Passive.RemoveAt(i);
                o.Ok = true;
                o.Token = p.Token;
                // Items go to the collecting actor's bag; the producing owner is reported in the
                // Collected event.
                GiveAll(o, actor, stationKey, p.Token, _book.Get(p.Recipe), p.Pending, bag);
                o.Events.Add(new CraftEvent { Kind = CraftEventKind.Collected, Actor = actor, Owner = p.Owner, Station = stationKey, Token = p.Token, Recipe = p.Recipe });
                return o;
            }
            return o.Deny("nothing_ready", actor, stationKey);
        }

        // =================================================================================   Snapshot

        private static JArray Stacks(IEnumerable<ItemStack> list)
        {
            var a = new JArray();
            // Each stack is saved as [id, count], plus its tag string when tagged; ReadStacks
            // reads both shapes.
            foreach (ItemStack s in list) a.Add(s.Tag.IsNone ? new JArray(s.Id, s.Count) : new JArray(s.Id, s.Count, s.Tag.ToString()));
            return a;
        }

        private static void ReadStacks(JToken t, List<ItemStack> into)
        {
            if (!(t is JArray arr)) return;
            foreach (JToken e in arr)
            {
                // Entries that are not arrays, or have fewer than two elements, are skipped rather
                // than failing the restore.
                if (!(e is JArray a) || a.Count < 2) continue;
                into.Add(new ItemStack((string)a[0], (int)a[1], a.Count > 2 ? ItemTag.Parse((string)a[2]) : ItemTag.None));
            }
        }

        /// <summary>Ids are saved as invariant decimal strings.</summary>
        private static string U(ulong v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        private static ulong U(JToken t, string key)
        {
            // A missing or unparsable id reads as 0.
            return ulong.TryParse(Js.Str(t, key, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong v) ? v : 0UL;
        }

        public JObject Snapshot()
        {
            var stations = new JArray();
            foreach (Station st in _st.Values)
            {
                // Only key, type and owner are saved for a station; capacity, fee and loading are
                // rebuilt from the station type on Restore.
                var o = new JObject { ["key"] = U(st.Key), ["type"] = st.Type, ["owner"] = U(st.Owner) };
                if (st.Active != null)
                {
                    Job j = st.Active;
                    var a = new JObject
                    {
                        ["token"] = j.Token, ["actor"] = U(j.Actor), ["recipe"] = j.Recipe,
                        ["started"] = j.StartedAt, ["settled"] = j.LastSettle, ["done"] = j.Done, ["need"] = j.Need,
                        ["seed"] = U(j.Seed), ["level"] = j.Level, ["steel"] = j.Steel,
                        ["held"] = Stacks(j.Held), ["helpers"] = new JArray(j.Helpers.ConvertAll<string>(U)),
                        ["title"] = j.Title, ["body"] = j.Body, ["target"] = j.Target
                    };
                    if (j.Parts != null)
                    {
                        var parts = new JObject();
                        // Parts are saved without counts because each slot always holds one.
                        foreach (KeyValuePair<string, ItemStack> e in j.Parts) parts[e.Key] = new JArray(e.Value.Id, e.Value.Tag.ToString());
                        a["parts"] = parts;
                    }
                    if (j.Document != null) a["doc"] = new JArray(j.Document.Value.Id, j.Document.Value.Tag.ToString());
                    o["active"] = a;
                }
                var pend = new JArray();
                foreach (PassiveJob p in st.Passive)
                    pend.Add(new JObject
                    {
                        ["token"] = p.Token, ["owner"] = U(p.Owner), ["recipe"] = p.Recipe, ["started"] = p.StartedAt, ["ready"] = p.ReadyAt,
                        ["pending"] = Stacks(p.Pending), ["vent"] = p.NextVent, ["open"] = p.VentOpen, ["closes"] = p.VentClosesAt, ["sent"] = p.ReadySent
                    });
                o["passive"] = pend;
                if (st.Loaded.Count > 0)
                {
                    var ld = new JObject();
                    // Actors are sorted so the same state always produces the same JSON; empty
                    // piles are skipped.
                    var who = new List<ulong>(st.Loaded.Keys);
                    who.Sort();
                    foreach (ulong a in who) if (st.Loaded[a].Count > 0) ld[U(a)] = Stacks(st.Loaded[a]);
                    o["loaded"] = ld;
                }
                stations.Add(o);
            }
            // The token counter and RNG state are saved so restored jobs keep unique tokens and
            // new seeds continue the sequence.
            return new JObject { ["v"] = 1, ["next"] = _next, ["rng"] = U(_rng.State), ["stations"] = stations };
        }

        public void Restore(JObject o)
        {
            // Restoring replaces all stations; a null object leaves the service empty, with the
            // counter and RNG as they were.
            _st.Clear();
            if (o == null) return;
            // The counter is never restored below 1.
            _next = (uint)Math.Max(1, Js.Int(o, "next", 1));
            _rng.State = U(o, "rng");
            foreach (JToken t in Js.Arr(o, "stations"))
            {
                ulong key = U(t, "key");
                // AddStation re-reads capacity, fee and loading from the configured type.
                AddStation(key, Js.Str(t, "type"), U(t, "owner"));
                Station st = _st[key];
                if (t["active"] is JObject a)
                {
                    var j = new Job
                    {
                        Token = (uint)Js.Int(a, "token"), Actor = U(a, "actor"), Recipe = Js.Str(a, "recipe"),
                        Station = key, StartedAt = Js.Dbl(a, "started"), LastSettle = Js.Dbl(a, "settled"),
                        Done = Js.Dbl(a, "done"), Need = Js.Dbl(a, "need"), Seed = U(a, "seed"), Level = Js.Int(a, "level"),
                        Steel = Js.Bool(a, "steel"), Title = Js.Str(a, "title"), Body = Js.Str(a, "body"), Target = Js.Str(a, "target")
                    };
                    ReadStacks(a["held"], j.Held);
                    // Helper ids that fail to parse are dropped.
                    foreach (string h in Js.Strings(a, "helpers"))
                        if (ulong.TryParse(h, out ulong who)) j.Helpers.Add(who);
                    if (a["parts"] is JObject parts)
                    {
                        j.Parts = new Dictionary<string, ItemStack>(StringComparer.Ordinal);
                        foreach (JProperty e in parts.Properties())
                            if (e.Value is JArray pa && pa.Count >= 2) j.Parts[e.Name] = new ItemStack((string)pa[0], 1, ItemTag.Parse((string)pa[1]));
                    }
                    if (a["doc"] is JArray d && d.Count >= 2) j.Document = new ItemStack((string)d[0], 1, ItemTag.Parse((string)d[1]));
                    st.Active = j;
                }
                foreach (JToken p in Js.Arr(t, "passive"))
                {
                    var pj = new PassiveJob
                    {
                        Token = (uint)Js.Int(p, "token"), Owner = U(p, "owner"), Recipe = Js.Str(p, "recipe"),
                        StartedAt = Js.Dbl(p, "started"), ReadyAt = Js.Dbl(p, "ready"),
                        NextVent = Js.Int(p, "vent", 1), VentOpen = Js.Bool(p, "open"), VentClosesAt = Js.Dbl(p, "closes"),
                        ReadySent = Js.Bool(p, "sent")
                    };
                    ReadStacks(p["pending"], pj.Pending);
                    st.Passive.Add(pj);
                }
                foreach (KeyValuePair<string, JToken> e in Js.Obj(t, "loaded"))
                    if (ulong.TryParse(e.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong who))
                    {
                        var l = new List<ItemStack>();
                        ReadStacks(e.Value, l);
                        // Unparsable actor keys and empty piles are skipped, keeping the rule that
                        // Loaded holds no empty lists.
                        if (l.Count > 0) st.Loaded[who] = l;
                    }
            }
        }

        // =================================================================================   Queries

        /// <summary>Does this player have a job running, and if so which.</summary>
        public (uint token, string recipe, ulong station)? ActiveJobOf(ulong actor)
        {
            Job j = JobOf(actor);
            // The nullable tuple is built explicitly so an idle actor gives null rather than a
            // default tuple.
            return j == null ? ((uint, string, ulong)?)null : (j.Token, j.Recipe, j.Station);
        }

        /// <summary>Passive jobs at a station, for rendering "still drying" on the rack.</summary>
        public List<(uint token, ulong owner, string recipe, double left, bool ventOpen)> PassiveAt(ulong key, double now)
        {
            var o = new List<(uint, ulong, string, double, bool)>();
            if (_st.TryGetValue(key, out Station st))
                foreach (PassiveJob p in st.Passive)
                    o.Add((p.Token, p.Owner, p.Recipe, Math.Max(0, p.ReadyAt - now), p.VentOpen));
            return o;
        }

        /// <summary>Everything passive at a station with its pile contents, for a client rendering the rack.</summary>
        public List<PassiveInfo> PassiveDetails(ulong key, double now)
        {
            var o = new List<PassiveInfo>();
            if (!_st.TryGetValue(key, out Station st)) return o;
            foreach (PassiveJob p in st.Passive)
                o.Add(new PassiveInfo
                {
                    Token = p.Token, Owner = p.Owner, Recipe = p.Recipe, Left = Math.Max(0, p.ReadyAt - now),
                    VentOpen = p.VentOpen, VentLeft = p.VentOpen ? Math.Max(0, p.VentClosesAt - now) : 0,
                    Ready = now >= p.ReadyAt && !p.VentOpen, Pending = new List<ItemStack>(p.Pending)
                });
            return o;
        }

        /// <summary>The materials of one passive job, so a collector can be told what they are holding.</summary>
        public List<ItemStack> PendingOf(ulong key, uint token)
        {
            // An unknown station or token gives an empty list; a found job's list is copied.
            if (_st.TryGetValue(key, out Station st))
                foreach (PassiveJob p in st.Passive)
                    if (p.Token == token) return new List<ItemStack>(p.Pending);
            return new List<ItemStack>();
        }

        /// <summary>
        /// A bag seen through the eyes of a bench: what is loaded counts together with the bag.  It only
        /// counts; taking goes through the loaded pile and the bag themselves.
        /// </summary>
        private sealed class LoadedAndBag : IItemStore
        {
            private readonly List<ItemStack> _loaded;
            private readonly IItemStore _bag;

            public LoadedAndBag(List<ItemStack> loaded, IItemStore bag)
            {
                _loaded = loaded;
                _bag = bag;
            }

            /// <summary>
            /// A null bag counts as 0, so a loaded pile alone can satisfy an ingredient.
            /// </summary>
            public int Count(string id) { return Sum(_loaded, id, null) + (_bag?.Count(id) ?? 0); }
            public int Count(string id, ItemTag tag) { return Sum(_loaded, id, tag) + (_bag?.Count(id, tag) ?? 0); }
            /// <summary>
            /// Tools are checked against the bag only, never the loaded pile.
            /// </summary>
            public bool HasTool(string id) { return _bag != null && _bag.HasTool(id); }
            public List<ItemStack> Take(string id, int count, ItemTag? only = null) { throw new NotSupportedException(); }
            public int Give(string id, int count, ItemTag tag = default) { throw new NotSupportedException(); }
        }
    }
}
