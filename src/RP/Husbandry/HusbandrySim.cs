using RP.Items;
using RP.Skills;
using RP.Util;

namespace RP.Husbandry
{
    /// Pure-C# core of stock-keeping. Owns every record and settles the clock. No Unity types,
    /// no network, no files: derived state is computed only when asked, so simulating forward in
    /// large steps always agrees with simulating second by second.
    public sealed partial class HusbandrySim
    {
        /// <summary>
        /// A job is stale once the work clock is more than twice its length plus this many seconds
        /// past its start. For example, a 4-second bar goes stale 13 seconds after it began.
        /// </summary>
        public const double StaleSlack = 5.0;
        /// <summary>
        /// Advance never settles more than this many game-minutes in one Step.
        /// </summary>
        public const double StepMinutes = 15.0;
        /// <summary>
        /// Once a beast has been warned as starving, it is not warned again until hunger and thirst
        /// are both back above this.
        /// </summary>
        public const double WarnAgainAbove = 20.0;

        /// a carer who goes quiet should not hold their place, and whatever else they were doing
        /// overwrote that place anyway. The clock lags the wall, so the yards ask with their own.
        readonly System.Collections.Generic.Dictionary<ulong, Job> _jobs = new System.Collections.Generic.Dictionary<ulong, Job>();
        /// <summary>
        /// Reused scratch list for the keys to drop. They are gathered first because a Dictionary
        /// cannot lose entries while it is being enumerated.
        /// </summary>
        readonly System.Collections.Generic.List<ulong> _goneJobs = new System.Collections.Generic.List<ulong>();

        /// <summary>
        /// Ticket 0 means no ticket, and Finish refuses it, so numbering starts at 1 and Begin
        /// skips 0 when the counter wraps.
        /// </summary>
        uint _nextTicket = 1;

        /// <summary>
        /// Negative infinity until any clock is seen. While it holds, Stale is false for every job,
        /// and DoNow falls back to 0.
        /// </summary>
        double _workClock = double.NegativeInfinity;

        /// <summary>
        /// Seconds on the work clock, not game-minutes. Jobs are compared only against the newest
        /// clock seen by Saw.
        /// </summary>
        bool Stale(Job j) => _workClock - j.StartedAt > j.Seconds * 2 + StaleSlack;

        /// <summary>
        /// The work clock only moves forward, so a late caller passing an older clock cannot make
        /// jobs look fresh again.
        /// </summary>
        void Saw(double clock) { if (clock > _workClock) _workClock = clock; }

        /// a job's place is empty once the carer has gone or moved on, and none of our accessors
        /// say so - Working keeps reporting one forever. Stale jobs, and those of carers who are
        /// no longer present, are swept here.
        public int ExpireJobs(double clock, System.Func<ulong, bool> present = null)
        {
            // Saw runs before the empty check, so the clock still advances when there are no jobs.
            Saw(clock);
            if (_jobs.Count == 0) return 0;
            _goneJobs.Clear();
            foreach (System.Collections.Generic.KeyValuePair<ulong, Job> kv in _jobs)
                if (Stale(kv.Value) || (present != null && !present(kv.Key))) _goneJobs.Add(kv.Key);
            for (int i = 0; i < _goneJobs.Count; i++) _jobs.Remove(_goneJobs[i]);
            return _goneJobs.Count;
        }

        /// <summary>
        /// 0 until the first Advance has fixed the game clock.
        /// </summary>
        double GameNow => double.IsNaN(_now) ? 0.0 : _now;

        /// what the actor is already doing, if anything - lets their own yard show where they
        /// have got to rather than bother the server about it.
        public bool Working(ulong actor, out CareTarget target, out CareAction action)
        {
            if (_jobs.TryGetValue(actor, out Job j)) { target = j.Target; action = j.Action; return true; }
            target = default; action = CareAction.None;
            return false;
        }

        /// <summary>
        /// A pen is never busy, so any number of carers may work one at once. The actor's own job,
        /// and stale jobs that have not been swept yet, do not count.
        /// </summary>
        bool BusyBy(CareTarget t, ulong actor)
        {
            if (t.IsPen) return false;
            foreach (Job j in _jobs.Values)
                if (j.Actor != actor && j.Target.Equals(t) && !Stale(j)) return true;
            return false;
        }

        /// who may kill this animal outright: its owner, or the owner of the pen holding an
        /// unowned one.
        public bool MayKill(AnimalRecord a, ulong actor)
        {
            // Actor 0 stands for nobody and may never kill.
            if (a == null || actor == 0UL) return false;
            // An owned beast may be killed only by its owner. The pen's owner has no say over it.
            if (a.Owner != 0UL) return a.Owner == actor;
            PenRecord p = Pen(a.Pen);
            return p != null && p.Owner == actor;
        }

        /// dressing someone else's beast is theft. Whoever may kill it may dress it; a keeper of
        /// it may too, unless it was slaughtered.
        public bool MayDress(AnimalRecord a, ulong actor)
        {
            if (MayKill(a, actor)) return true;
            // A null beast has already failed MayKill. A slaughtered carcass is dressed only by
            // someone who may kill it, never by a mere keeper.
            if (a == null || a.Cause == DeathCause.Slaughtered) return false;
            return Keeps(a, actor);
        }

        void CancelJobsAt(CareTarget t)
        {
            // The actors are gathered first, because removing from _jobs while walking its values
            // would break the enumeration.
            var drop = new System.Collections.Generic.List<ulong>();
            foreach (Job j in _jobs.Values) if (j.Target.Equals(t)) drop.Add(j.Actor);
            foreach (ulong a in drop) _jobs.Remove(a);
        }

        static bool HasAny(IItemStore bag, System.Collections.Generic.List<string> tools)
        {
            if (bag == null) return false;
            foreach (string t in tools) if (bag.HasTool(t)) return true;
            return false;
        }

        /// everything about whether an action is allowed, and how long it takes. Finish calls
        /// this once more in full to be sure nothing changed while the bar ran, which means:
        /// no RNG, nothing that moves with the frame.
        public string Check(ulong actor, CareTarget target, CareAction action, string item,
                            IItemStore bag, bool atFrame, out double seconds)
        {
            // Each case sets seconds before its checks, so a denial still reports how long the job
            // would have taken.
            seconds = 0;
            AnimalsConfig cfg = Config;
            if (target.IsPen)
            {
                PenRecord p = Pen(target.Id);
                if (p == null) return "unknown";
                switch (action)
                {
                    case CareAction.Feed:
                        seconds = cfg.FeedSeconds;
                        // The item must feed something in the pen. An empty pen accepts any feed
                        // at all.
                        if (string.IsNullOrEmpty(item) || !FeedsThisPen(p, item)) return "not_wanted";
                        if (bag == null || bag.Count(item) < 1) return "needs_item";
                        // Allowed while any bundle room is left. Apply takes only as many as still
                        // fit.
                        return p.FeedUnits < cfg.FeedBundles ? null : "full";
                    case CareAction.Water:
                        seconds = cfg.WaterSeconds;
                        if (bag == null || !bag.HasTool(cfg.Bucket)) return "needs_tool";
                        return p.Water < cfg.WaterUnits ? null : "full";
                    case CareAction.Bedding:
                        seconds = cfg.BeddingSeconds;
                        if (!p.Shelter) return "not_here";
                        if (string.IsNullOrEmpty(item) || !cfg.IsBedding(item)) return "not_wanted";
                        if (bag == null || bag.Count(item) < 1) return "needs_item";
                        return p.Bedding < cfg.BeddingMost ? null : "full";
                    case CareAction.CollectEggs:
                        seconds = cfg.CollectSeconds;
                        if (!p.Keeps(actor)) return "not_yours";
                        return p.Eggs > 0 ? null : "empty";
                    case CareAction.TakeEgg:
                        seconds = cfg.TakeEggSeconds;
                        // There is no keeping check here: anyone may take an egg. Apply raises
                        // Theft when the taker does not keep an owned pen.
                        return !string.IsNullOrEmpty(item) && p.Nest.TryGetValue(item, out int eggs) && eggs > 0 ? null : "nothing";
                    case CareAction.MuckOut:
                        seconds = cfg.MuckSeconds;
                        if (!p.Keeps(actor)) return "not_yours";
                        if (p.Muck < cfg.MuckOutAbove) return "empty";
                        // With no muck tools configured, mucking out needs no tool.
                        return cfg.MuckTools.Count > 0 && !HasAny(bag, cfg.MuckTools) ? "needs_tool" : null;
                    case CareAction.Stock:
                        seconds = cfg.StockSeconds;
                        if (!p.Keeps(actor)) return "not_yours";
                        if (string.IsNullOrEmpty(item) || !Stockable(item)) return "not_wanted";
                        if (bag == null || bag.Count(item) < 1) return "needs_item";
                        return (p.Store.TryGetValue(item, out int held) ? held : 0) < cfg.StockMost ? null : "full";
                    case CareAction.Unstock:
                        seconds = cfg.StockSeconds;
                        if (!p.Keeps(actor)) return "not_yours";
                        return !string.IsNullOrEmpty(item) && p.Store.TryGetValue(item, out int had) && had > 0 ? null : "nothing";
                    default:
                        return "not_here";
                }
            }

            AnimalRecord a = Animal(target.Id);
            if (a == null) return "unknown";
            KindDef k = KindOf(a);
            switch (action)
            {
                case CareAction.Milk:
                case CareAction.Shear:
                case CareAction.Pluck:
                {
                    // The action picks the product row: Shear reads "fleece", Milk reads "milk",
                    // and Pluck reads "feathers". NeededFor and Apply use the same ids.
                    string id = action == CareAction.Shear ? "fleece" : action == CareAction.Milk ? "milk" : "feathers";
                    seconds = action == CareAction.Shear ? cfg.ShearSeconds : action == CareAction.Milk ? cfg.MilkSeconds : cfg.PluckSeconds;
                    if (!a.Alive) return "dead";
                    ProductDef p = Product(a, id);
                    // a beast too young to breed has no yield rows at all; say that rather than
                    // "not_here", which reads as a mistake
                    if (p == null) return k != null && k.Young ? "young" : "not_here";
                    if (!Keeps(a, actor)) return "not_yours";
                    // Season and readiness are judged on the game clock, which Finish re-reads. A
                    // job begun just before the season ends is refused at Finish.
                    if (action == CareAction.Shear && !cfg.InShearSeason(GameNow)) return "not_season";
                    if (ReadyIn(a, p, GameNow) > 0) return "not_ready";
                    if (!string.IsNullOrEmpty(p.Needs) && (bag == null || bag.Count(p.Needs) < 1)) return "needs_item";
                    if (!string.IsNullOrEmpty(p.Tool) && (bag == null || !bag.HasTool(p.Tool))) return "needs_tool";
                    // Busy is checked only after every other rule passes, so the carer hears of
                    // the rule first.
                    return BusyBy(target, actor) ? "busy" : null;
                }
                case CareAction.Lead:
                    seconds = cfg.LeadSeconds;
                    if (!a.Alive) return "dead";
                    // Fowl and horses cannot be led, and neither can a beast whose kind is
                    // unknown.
                    if (k == null || k.Body == "fowl" || k.Body == "horse") return "not_here";
                    if (!Keeps(a, actor)) return "not_yours";
                    // Leading a beast you already lead is refused. Letting it go is done with
                    // LetGo.
                    if (a.LedBy == actor) return "not_here";
                    if (a.LedBy != 0UL) return "busy";
                    if (cfg.LeadTools.Count > 0 && !HasAny(bag, cfg.LeadTools)) return "needs_tool";
                    return BusyBy(target, actor) ? "busy" : null;
                case CareAction.LetGo:
                    seconds = cfg.LetGoSeconds;
                    // Only the carer who is leading the beast may let it go. Keeping is not asked.
                    return actor != 0UL && a.LedBy == actor ? null : "not_here";
                case CareAction.Slaughter:
                    seconds = cfg.SlaughterSeconds;
                    if (!a.Alive) return "dead";
                    if (!MayKill(a, actor)) return "not_yours";
                    if (!HasAny(bag, cfg.SlaughterTools)) return "needs_tool";
                    return BusyBy(target, actor) ? "busy" : null;
                case CareAction.Skin:
                    seconds = cfg.SkinSeconds;
                    if (a.Alive) return "alive";
                    // Skinning needs an unskinned carcass whose kind has a skinning stage. Apply
                    // moves Stage to Skinned, so it cannot happen twice.
                    if (a.Stage != AnimalStage.Carcass || !HasStage(a, DropStage.Skinned)) return "nothing";
                    if (!MayDress(a, actor)) return "not_yours";
                    if (!HasAny(bag, cfg.SkinTools)) return "needs_tool";
                    return BusyBy(target, actor) ? "busy" : null;
                case CareAction.Butcher:
                    // Away from a frame the bar is stretched by GroundSpeed, which is floored at
                    // 0.05 so that zero or a negative value cannot divide. For example, 30 s at
                    // speed 0.5 takes 60 s. This must stay free of RNG because Finish repeats it.
                    seconds = atFrame ? cfg.ButcherSeconds : cfg.ButcherSeconds / System.Math.Max(0.05, cfg.GroundSpeed);
                    if (a.Alive) return "alive";
                    if (!HasStage(a, DropStage.Butchered)) return "nothing";
                    // A carcass that still owes a hide must be skinned before it is butchered.
                    if (a.Stage == AnimalStage.Carcass && HasStage(a, DropStage.Skinned)) return "skin_first";
                    if (!MayDress(a, actor)) return "not_yours";
                    if (!HasAny(bag, cfg.ButcherTools)) return "needs_tool";
                    return BusyBy(target, actor) ? "busy" : null;
                default:
                    return "not_here";
            }
        }

        /// the exact items or tools a carer has to be holding for an action, when there are
        /// some; tools are joined with "|". `why` says what turned them away, so a missing tool
        /// is named rather than an item they already carry.
        public string NeededFor(CareTarget target, CareAction action, string item, string why = null)
        {
            AnimalsConfig cfg = Config;
            switch (action)
            {
                case CareAction.Feed:
                case CareAction.Bedding:
                case CareAction.TakeEgg:
                case CareAction.Stock:
                    // The item the carer chose is what they must carry. Nothing is named when none
                    // was chosen.
                    return !string.IsNullOrEmpty(item) ? item : null;
                case CareAction.Water:
                    return cfg.Bucket;
                case CareAction.Lead:
                    return Joined(cfg.LeadTools);
                case CareAction.MuckOut:
                    return Joined(cfg.MuckTools);
                case CareAction.Slaughter:
                    return Joined(cfg.SlaughterTools);
                case CareAction.Skin:
                    return Joined(cfg.SkinTools);
                case CareAction.Butcher:
                    return Joined(cfg.ButcherTools);
                case CareAction.Milk:
                case CareAction.Shear:
                case CareAction.Pluck:
                {
                    // the tool when that is what is missing; otherwise the item to bring, and
                    // the tool only when there is no such item
                    AnimalRecord a = Animal(target.Id);
                    string id = action == CareAction.Shear ? "fleece" : action == CareAction.Milk ? "milk" : "feathers";
                    ProductDef p = Product(a, id);
                    if (p == null) return null;
                    // If the tool is what turned them away, name the tool even when an item is
                    // also needed.
                    if (why == "needs_tool" && !string.IsNullOrEmpty(p.Tool)) return p.Tool;
                    if (string.IsNullOrEmpty(p.Needs)) return !string.IsNullOrEmpty(p.Tool) ? p.Tool : null;
                    return p.Needs;
                }
                default:
                    return null;
            }
        }

        static string Joined(System.Collections.Generic.List<string> ids)
        {
            // Null stands for nothing required, both for a null list and for an empty one.
            return ids == null || ids.Count == 0 ? null : string.Join("|", ids);
        }

        /// things a pen will take off a person's hands - the feed-list, bedding, the bucket, and
        /// anything a product is worked with.
        public bool Stockable(string item)
        {
            if (string.IsNullOrEmpty(item)) return false;
            // Feed, bedding and the bucket are stockable first. Only after that are the product
            // rows scanned for their items and tools.
            if (Config.IsFeed(item, Settings.IsFoodOrDrink) || Config.IsBedding(item) || item == Config.Bucket) return true;
            foreach (System.Collections.Generic.List<ProductDef> l in Config.Products.Values)
                foreach (ProductDef p in l)
                    if (item == p.Needs || item == p.Tool) return true;
            return false;
        }

        /// <summary>
        /// Returns the first living beast the actor leads, by id. Ids start at 1, so 0 means none.
        /// </summary>
        public uint Leading(ulong actor)
        {
            if (actor == 0UL) return 0;
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].LedBy == actor && _list[i].Alive) return _list[i].Id;
            return 0;
        }

        /// a carer who leaves drops every beast they were leading where it stands
        public int Unlead(ulong actor)
        {
            int n = 0;
            if (actor == 0UL) return 0;
            for (int i = 0; i < _list.Count; i++)
            {
                // This also releases a dead beast still marked as led, but Die clears LedBy, so
                // normally only living ones match.
                if (_list[i].LedBy != actor) continue;
                _list[i].LedBy = 0UL;
                n++;
                Emit(new HusbandryEvent { Kind = HusbandryEventKind.Released, Actor = actor, Animal = _list[i].Id, Pen = _list[i].Pen, Owner = _list[i].Owner });
                Changed(CareTarget.Animal(_list[i].Id));
            }
            return n;
        }

        /// which pen a led beast goes into when handed in at one: 0 keeps them where they were,
        /// and so does a pen of someone else's that the carer does not keep or did not own it
        public uint IntoPen(uint animal, uint penAt, ulong actor)
        {
            AnimalRecord a = Animal(animal);
            PenRecord dest = penAt != 0 ? Pen(penAt) : null;
            // 0 when the beast or pen is unknown, when there is no actor, or when the pen is where
            // the beast already stands.
            if (a == null || dest == null || actor == 0UL || penAt == a.Pen) return 0;
            if (!dest.Keeps(actor)) return 0;
            // Only living beasts count towards the pen's cap here. Carried young are not counted.
            if (CountInPen(penAt) >= Config.PerPen) return 0;
            // The beast's owner, or, for an unowned beast, the owner of the pen it stands in now.
            ulong cred = a.Owner != 0UL ? a.Owner : (Pen(a.Pen)?.Owner ?? 0UL);
            // Moving to a pen with a different owner needs the right to kill the beast. That is
            // the same rule as taking it outright.
            if (dest.Owner != cred && !MayKill(a, actor)) return 0;
            return penAt;
        }

        /// the item string that names a pen, as PenOfItem reads it back; null for no pen
        public static string PenItem(uint pen)
        {
            // Written as "pen:" plus the decimal id in invariant culture, so PenOfItem parses it
            // the same way on every machine.
            return pen == 0U ? null : "pen:" + pen.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// one household: the same person, or an owner and someone who keeps one of the other's
        /// pens.
        public bool Household(ulong owner, ulong actor)
        {
            if (owner == 0UL || actor == 0UL) return false;
            if (owner == actor) return true;
            for (int i = 0; i < _penList.Count; i++)
            {
                PenRecord p = _penList[i];
                // Checked both ways round: either may own a pen the other keeps.
                if ((p.Owner == owner && p.Keepers.Contains(actor)) || (p.Owner == actor && p.Keepers.Contains(owner))) return true;
            }
            return false;
        }

        /// the pen an item string names, or 0 when it names none
        public static uint PenOfItem(string item)
        {
            // NumberStyles.None rejects signs, spaces and separators. Overflow or junk after
            // "pen:" gives 0, and so does "pen:0".
            return item != null && item.StartsWith("pen:", System.StringComparison.Ordinal)
                   && uint.TryParse(item.Substring(4), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint p) ? p : 0U;
        }

        /// whether the item feeds any living beast in the pen; an empty pen takes any feed
        public bool FeedsThisPen(PenRecord pen, string item)
        {
            bool any = false;
            // Only living beasts of this pen count. Carcasses do not make the pen non-empty.
            foreach (AnimalRecord a in _list)
            {
                if (!a.Alive || a.Pen != pen.Id) continue;
                any = true;
                if (Config.FeedKey(item, SpeciesOf(a)?.Id, Settings.IsFoodOrDrink) != null) return true;
            }
            return !any && Config.IsFeed(item, Settings.IsFoodOrDrink);
        }

        /// starts a job's bar: checks it, registers the job under a fresh ticket and announces
        /// it. Nothing is taken or given until Finish.
        public HusbandryOutcome Begin(ulong actor, CareTarget target, CareAction action, string item,
                                      IItemStore bag, double clock, bool atFrame = false)
        {
            var o = new HusbandryOutcome();
            // No presence callback is passed here, so Begin sweeps only stale jobs. Carers who
            // have left are swept by the yard's own ExpireJobs call.
            ExpireJobs(clock);
            string why = Check(actor, target, action, item, bag, atFrame, out double seconds);
            if (why != null) return o.Deny(why, actor, target.IsPen ? 0U : target.Id, target.IsPen ? target.Id : 0U);

            // A carer holds at most one job. Starting another silently drops the first.
            _jobs.Remove(actor);
            var job = new Job { Ticket = _nextTicket++, Actor = actor, Target = target, Action = action, Item = item, Seconds = seconds, StartedAt = clock, AtFrame = atFrame };
            // The counter wraps after uint.MaxValue. It skips 0 because 0 means no ticket.
            if (_nextTicket == 0) _nextTicket = 1;
            _jobs[actor] = job;

            o.Ticket = job.Ticket;
            o.Seconds = seconds;
            Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.WorkGo, Actor = actor,
                Animal = target.IsPen ? 0U : target.Id, Pen = target.IsPen ? target.Id : 0U,
                Value = job.Ticket, Count = (int)System.Math.Round(seconds * 10), Item = action.ToString() });
            return o.Done();
        }

        /// Commits a previously validated plan. Re-runs the full validation — between Begin and
        /// Finish anything may have happened.
        public HusbandryOutcome Finish(ulong actor, uint ticket, IItemStore bag, double clock, double rttSeconds = 0)
        {
            var o = new HusbandryOutcome();
            Saw(clock);
            // Only the newest ticket for this actor is honoured. A ticket from a job replaced by a
            // later Begin is refused.
            if (!_jobs.TryGetValue(actor, out Job job) || job.Ticket != ticket || ticket == 0)
                return o.Deny("bad_ticket", actor, 0U, 0U);

            // A bar that cannot have run is a crafted packet, not an impatient player: 90% of the
            // bar's length minus whatever the round trip could have eaten.
            if (clock - job.StartedAt < 0.9 * job.Seconds - System.Math.Max(0.0, rttSeconds))
                return o.Deny("too_fast", actor, 0U, 0U);

            // The job is dropped before the re-check, so a finish refused for any later reason
            // ends it too.
            _jobs.Remove(actor);
            // The re-check uses the stored AtFrame, so the rules are the same as at Begin. The
            // length is discarded because the time was already judged.
            string why = Check(actor, job.Target, job.Action, job.Item, bag, job.AtFrame, out _);
            if (why != null) return o.Deny(why, actor, 0U, 0U);

            Apply(o, actor, job, bag);
            return o.Done();
        }

        /// A walking carer backed off mid-bar. The bar is UI chrome and never saved; the spot it
        /// was claiming just empties again, which the yard already shows as walking away.
        public bool Cancel(ulong actor)
        {
            // Returns false when the actor had no job.
            return _jobs.Remove(actor);
        }

        /// the bar with its length taken off. Same validation, same limits — the one thing
        /// removed is the time.
        public HusbandryOutcome DoNow(ulong actor, CareTarget target, CareAction action, string item,
                                      IItemStore bag, bool atFrame = false)
        {
            // Before Begin: the clock may not have started, and DoNow must not invent one
            double clock = double.IsInfinity(_workClock) ? 0 : _workClock;
            // The clock here is the work clock in seconds, not the game clock.
            HusbandryOutcome b = Begin(actor, target, action, item, bag, clock, atFrame);
            if (!b.Ok) return b;
            // Saved after Begin, so it includes Begin's own Saw.
            double now = _workClock;
            // The finish is stamped at exactly the bar's length after the start, so the too-fast
            // test passes.
            HusbandryOutcome f = Finish(actor, b.Ticket, bag, clock + b.Seconds, 0);
            // The clock is put back so the invented finish time does not run it ahead and make
            // other carers' jobs stale early.
            _workClock = now;

            // the Begin events come first, so the WorkGo is not lost
            f.Events.InsertRange(0, b.Events);
            return f;
        }

        void Apply(HusbandryOutcome o, ulong actor, Job job, IItemStore bag)
        {
            AnimalsConfig cfg = Config;
            double now = GameNow;

            if (job.Target.IsPen)
            {
                PenRecord p = Pen(job.Target.Id);
                switch (job.Action)
                {
                    case CareAction.Feed:
                    {
                        // Takes at most the bundle room still left. The bag's Take decides how
                        // many actually came out.
                        int n = Take(o, actor, bag, job.Item, System.Math.Min(bag.Count(job.Item), cfg.FeedBundles - p.FeedUnits));
                        if (n > 0) p.Feed[job.Item] = (p.Feed.TryGetValue(job.Item, out int v) ? v : 0) + n;
                        Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Fed, Actor = actor, Pen = p.Id, Owner = p.Owner, Item = job.Item, Count = n });
                        // the first feeding of a game-day earns experience for each beast in the pen
                        long day0 = (long)System.Math.Floor(now / 1440.0);
                        // Experience is kept once per carer per day, scaled by the living beasts
                        // in the pen. An empty pen gives none.
                        if (CountInPen(p.Id) > 0 && (!p.FedXpDay.TryGetValue(actor, out int d) || d != day0))
                        {
                            p.FedXpDay[actor] = (int)day0;
                            GiveXp(o, actor, "feed", CountInPen(p.Id));
                        }
                        break;
                    }
                    case CareAction.Water:
                        // Water is capped at WaterUnits.
                        p.Water = System.Math.Min(cfg.WaterUnits, p.Water + cfg.BucketAdds);
                        Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Watered, Actor = actor, Pen = p.Id, Owner = p.Owner, Count = cfg.BucketAdds });
                        break;
                    case CareAction.Bedding:
                    {
                        int n = Take(o, actor, bag, job.Item, System.Math.Min(bag.Count(job.Item), cfg.BeddingMost - p.Bedding));
                        p.Bedding += n;
                        // a pen with no bedding in use starts one unit straight away
                        if (p.BeddingLeft <= 0 && p.Bedding > 0) { p.Bedding--; p.BeddingLeft = cfg.BeddingMinutesPerUnit; }
                        Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Bedded, Actor = actor, Pen = p.Id, Owner = p.Owner, Item = job.Item, Count = n });
                        break;
                    }
                    case CareAction.CollectEggs:
                    {
                        int n = 0;
                        // Walks a copy of the nest, then clears it, so the counts handed out are
                        // exactly the ones removed.
                        foreach (System.Collections.Generic.KeyValuePair<string, int> e in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(p.Nest))
                        {
                            Give(o, actor, bag, e.Key, e.Value, p.Id);
                            n += e.Value;
                        }
                        p.Nest.Clear();
                        Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Collected, Actor = actor, Pen = p.Id, Owner = p.Owner, Count = n });
                        GiveXp(o, actor, "collect");
                        break;
                    }
                    case CareAction.TakeEgg:
                    {
                        // Check has already seen a count above 0, so the indexer cannot miss.
                        if (p.Nest[job.Item] > 1) p.Nest[job.Item]--; else p.Nest.Remove(job.Item);
                        Give(o, actor, bag, job.Item, 1, p.Id);
                        Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Collected, Actor = actor, Pen = p.Id, Owner = p.Owner, Item = job.Item, Count = 1 });
                        // Theft is raised only for an owned pen the taker does not keep. It is
                        // valued at the item's price, and at least 1.
                        if (p.Owner != 0UL && !p.Keeps(actor))
                            Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Theft, Actor = actor, Owner = p.Owner, Pen = p.Id,
                                Item = job.Item, Value = System.Math.Max(1, Settings.PriceOf?.Invoke(job.Item) ?? 1) });
                        break;
                    }
                    case CareAction.MuckOut:
                    {
                        // Muck is cleared completely. The event reports it rounded to whole units.
                        int units = (int)System.Math.Round(p.Muck);
                        p.Muck = 0;
                        Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.MuckedOut, Actor = actor, Pen = p.Id, Owner = p.Owner, Count = units });
                        break;
                    }
                    case CareAction.Stock:
                    {
                        int had = p.Store.TryGetValue(job.Item, out int h) ? h : 0;
                        int n = Take(o, actor, bag, job.Item, System.Math.Min(bag.Count(job.Item), cfg.StockMost - had));
                        if (n > 0) p.Store[job.Item] = had + n;
                        Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Stocked, Actor = actor, Pen = p.Id, Owner = p.Owner, Item = job.Item, Count = n });
                        break;
                    }
                    case CareAction.Unstock:
                    {
                        int had = p.Store[job.Item];
                        // bag.Give returns what it could not hold. That part stays in the store
                        // and the rest counts as handed back. With no bag, nothing leaves.
                        int got = bag != null ? System.Math.Max(0, System.Math.Min(had, bag.Give(job.Item, had, default))) : had;
                        int back = had - got;
                        if (got > 0) p.Store[job.Item] = got; else p.Store.Remove(job.Item);
                        if (back > 0)
                        {
                            Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Given, Actor = actor, Pen = p.Id, Item = job.Item, Count = back });
                            Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Unstocked, Actor = actor, Pen = p.Id, Owner = p.Owner, Item = job.Item, Count = back });
                        }
                        break;
                    }
                }
                // Pens always report a change after a job, even when nothing moved.
                Changed(job.Target);
                return;
            }

            AnimalRecord a = Animal(job.Target.Id);
            KindDef k = KindOf(a);
            // The day index keys the per-beast rolls, so repeating a job on the same day rolls the
            // same.
            long day = (long)System.Math.Floor(now / 1440.0);
            switch (job.Action)
            {
                case CareAction.Milk:
                {
                    ProductDef p = Product(a, "milk");
                    // Spends the product's needed item when there is one. Take does nothing for an
                    // empty id.
                    Take(o, actor, bag, p.Needs, 1);
                    Give(o, actor, bag, p.Gives, 1, a.Pen, a.Id);
                    a.LastMilk = now;
                    Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Milked, Actor = actor, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = p.Gives, Count = 1 });
                    GiveXp(o, actor, "milk");
                    break;
                }
                case CareAction.Shear:
                {
                    ProductDef p = Product(a, "fleece");
                    // One fleece, or two above TwoAboveCondition. The husbandry yield over 1 is a
                    // chance of one more: at yield 1.25 that is a 25% chance.
                    int n = a.Condition > p.TwoAboveCondition ? 2 : 1;
                    // Roll purpose 4 is shearing. Each purpose keeps its own stream per beast per
                    // day.
                    if (Roll(a, day, 4).Chance(Yield(actor) - 1.0)) n++;
                    Give(o, actor, bag, p.Gives, n, a.Pen, a.Id);
                    a.LastFleece = now;
                    Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Sheared, Actor = actor, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = p.Gives, Count = n });
                    GiveXp(o, actor, "shear");
                    break;
                }
                case CareAction.Pluck:
                {
                    ProductDef p = Product(a, "feathers");
                    // Roll purpose 5 is plucking. The extra feather uses the same yield chance as
                    // shearing.
                    int n = 1 + (Roll(a, day, 5).Chance(Yield(actor) - 1.0) ? 1 : 0);
                    Give(o, actor, bag, p.Gives, n, a.Pen, a.Id);
                    a.LastFeathers = now;
                    Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Plucked, Actor = actor, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = p.Gives, Count = n });
                    GiveXp(o, actor, "pluck");
                    break;
                }
                case CareAction.Lead:
                    a.LedBy = actor;
                    Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Leading, Actor = actor, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = a.Kind });
                    break;
                case CareAction.LetGo:
                    a.LedBy = 0UL;
                    // the job's item may name a pen to drop the beast into; IntoPen guards it -
                    // room, the carer's keeping, one owner between the pair (or a beast the carer
                    // may kill going into their pen)
                    uint dest = IntoPen(a.Id, PenOfItem(job.Item), actor);
                    // On 0 the beast stays in its old pen but is still let go.
                    if (dest != 0) a.Pen = dest;
                    Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Released, Actor = actor, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = a.Kind });
                    break;
                case CareAction.Slaughter:
                    // Die cancels every job on this beast, this one included, before the
                    // experience is given.
                    Die(a, DeathCause.Slaughtered, actor, now, o);
                    // Experience scales with the kind's price through SizeOf. atLeastOne keeps a
                    // cheap beast from paying nothing.
                    GiveXp(o, actor, "slaughter", SizeOf(k), true);
                    break;
                case CareAction.Skin:
                    a.Stage = AnimalStage.Skinned;
                    Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Skinned, Actor = actor, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = a.Kind });
                    GiveXp(o, actor, "skin", SizeOf(k), true);
                    // a beast with nothing but a hide to give is done
                    if (!HasStage(a, DropStage.Butchered))
                    {
                        Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Gone, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = a.Kind });
                        Remove(a.Id);
                        // Returns before Changed, because the record has already gone.
                        return;
                    }
                    break;
                case CareAction.Butcher:
                {
                    ProductDef fat = Config.FattenOf(k);
                    Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Butchered, Actor = actor, Animal = a.Id, Pen = a.Pen, Owner = a.Owner,
                        Item = fat != null && a.ExtraMeat > 0 ? fat.Gives : null, Count = fat != null ? a.ExtraMeat : 0, Reason = a.Kind });
                    GiveXp(o, actor, "butcher", SizeOf(k), true);
                    Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Gone, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = a.Kind });
                    Remove(a.Id);
                    return;
                }
            }
            Changed(job.Target);
        }

        int Take(HusbandryOutcome o, ulong actor, IItemStore bag, string id, int n)
        {
            if (n <= 0 || bag == null || string.IsNullOrEmpty(id)) return 0;
            int got = 0;
            // Counts what the stacks actually hold, which may be less than asked.
            foreach (ItemStack s in bag.Take(id, n)) got += s.Count;
            if (got > 0) Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Taken, Actor = actor, Item = id, Count = got });
            return got;
        }

        void Give(HusbandryOutcome o, ulong actor, IItemStore bag, string id, int n, uint pen = 0, uint animal = 0)
        {
            if (n <= 0 || string.IsNullOrEmpty(id)) return;
            // bag.Give returns the part it could not hold. That part is dropped at the pen or
            // beast, and with no bag all of it is dropped.
            int kept = bag != null ? bag.Give(id, n) : n;
            if (n - kept > 0) Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Given, Actor = actor, Pen = pen, Animal = animal, Item = id, Count = n - kept });
            if (kept > 0) Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Dropped, Actor = actor, Pen = pen, Animal = animal, Item = id, Count = kept });
        }
    }
}
