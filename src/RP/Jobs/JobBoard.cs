using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Economy;

namespace RP.Jobs {
    // The people's work board. Givers offer errands paid from their house's purse; an account takes an
    // offer, carries it out and is paid, or the coin goes back to the house when the errand fails or
    // runs out.
    public sealed class JobBoard {
        // How many days a finished errand is kept before it is dropped.
        public int KeepDays = 3;
        public bool NightWatch = true;
        public bool AfternoonWatch = true;
        public Func<int> Today;
        public Func<double> Minute;
        public Func<string, IJobPurse> PurseOf;
        public Func<string, int> WorthOf;
        public Func<string, bool> Sold;
        /// <summary>
        /// In the board's minutes, like every time here.
        /// </summary>
        public const double OfferStands = 120;
        public CoinLedger Ledger = CoinLedger.Shared;
        public JobTales Tales;
        public JobWorld World = new JobWorld();

        /// <summary>
        /// Without a clock both read 0, so every count falls on day 0 and offers never go stale.
        /// </summary>
        private int Day { get { return Today != null ? Today() : 0; } }
        private double Now { get { return Minute != null ? Minute() : 0; } }

        // One offer of work standing for an account, per giver.
        private readonly Dictionary<(string, string), (Job Job, int Seed, double At)> _offers = new();

        // Which errand an account was last pointed to at a person, and when, by account and person.
        private readonly Dictionary<(string, string), (uint Job, double At)> _pointed = new();
        /// <summary>
        /// Holds closed errands too, until Expire drops them.
        /// </summary>
        private readonly Dictionary<uint, Job> _jobs = new Dictionary<uint, Job>();
        private readonly Dictionary<string, (int Day, int Got)> _given = new Dictionary<string, (int, int)>(StringComparer.Ordinal);   // by giver's house
        /// <summary>
        /// Case-insensitive, like every account comparison here.
        /// </summary>
        private readonly Dictionary<string, (int Day, int Got)> _taken = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<uint, double> _takenAt = new Dictionary<uint, double>();
        private readonly Dictionary<string, (int Day, int Back)> _back = new Dictionary<string, (int, int)>(StringComparer.Ordinal);     // errands given back soon after taking, by house
        private readonly Dictionary<string, int> _watched = new Dictionary<string, int>(StringComparer.Ordinal);                        // the day a watch was last given at a place
        uint _next = 1;

        public IEnumerable<Job> All { get { return _jobs.Values; } }
        public Job Find(uint id) { Job j; return _jobs.TryGetValue(id, out j) ? j : null; }

        public List<Job> Of(string account)
        {
            var r = new List<Job>();
            foreach (var j in _jobs.Values)
                if (string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase)) r.Add(j);
            r.Sort((a, b) => a.Id.CompareTo(b.Id));
            return r;
        }

        public int OpenOf(string account)
        {
            int n = 0;
            foreach (var j in _jobs.Values)
                if (j.State == JobState.Open && string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        public void Clear()
        {
            _jobs.Clear(); _given.Clear(); _taken.Clear(); _takenAt.Clear(); _back.Clear(); _watched.Clear(); _offers.Clear(); _pointed.Clear();
            _next = 1;
        }

        static int Count(Dictionary<string, (int Day, int Got)> book, string key, int day)
        {
            // An entry from another day counts as 0, so the books start afresh each day without
            // being cleared. A null key also counts as 0.
            return key != null && book.TryGetValue(key, out var r) && r.Day == day ? r.Got : 0;
        }

        static void Counted(Dictionary<string, (int Day, int Got)> book, string key, int day)
        {
            // A stale day is reset: (4, 2) counted on day 5 becomes (5, 1). A null key throws.
            book[key] = (day, Count(book, key, day) + 1);
        }

        public JobOutcome Ask(string account, JobPerson giver, int seed, IJobBag bag)
        {
            var o = Offer(account, giver, seed);
            if (!o.Ok) return o;
            return Take(account, giver, bag);
        }

        // Said out loud before anything is agreed. Nothing is deducted: this is only what the work would
        // pay, for somebody to decide whether to take it. Taking it is asking again while the offer
        // stands; saying nothing is as good a `no'.
        public JobOutcome Offer(string account, JobPerson giver, int seed)
        {
            var o = new JobOutcome();
            int given, back;
            bool fromBack;
            var fault = Check(account, giver, o, out fromBack, out given, out back);
            if (fault != null) return o.No(fault);

            int day = Day;
            var purse = PurseOf != null ? PurseOf(giver.House) : null;
            if (purse == null) return o.No("no_work");

            // The offer's seed is stirred with how many errands the account took today and how
            // many the house gave, so the same seed asked again after a take makes a different
            // errand. * binds before ^: seed 5, one taken, none given gives 5 ^ 104729 = 104732.
            var job = Make(account, giver, seed ^ Count(_taken, account, day) * 104729 ^ given * 7919, day);
            if (job == null) return o.No("no_work");
            if (job.Pay <= 0 || purse.Coin < job.Pay) return o.No("no_coin");

            // Kept under the lower-cased account, replacing any earlier offer from this giver. The
            // seed kept is the caller's own, unstirred, and it is what Take later seals with.
            _offers[(account.ToLowerInvariant(), giver.Key)] = (job, seed, Now);
            o.Ok = true;
            o.Job = job;
            return o;
        }

        public Job Offered(string account, string giverKey)
        {
            if (string.IsNullOrEmpty(account) || giverKey == null ||
                !_offers.TryGetValue((account.ToLowerInvariant(), giverKey), out var e) ||
                Now - e.At > OfferStands) return null;
            return e.Job;
        }

        public void TurnDown(string account, string giverKey)
        {
            if (!string.IsNullOrEmpty(account) && giverKey != null) _offers.Remove((account.ToLowerInvariant(), giverKey));
        }

        // Taken on the offer just said, not quoted again: what is asked for and the pay do not change
        // between saying and doing.
        public JobOutcome Take(string account, JobPerson giver, IJobBag bag)
        {
            var o = new JobOutcome();
            if (string.IsNullOrEmpty(account) || giver == null || string.IsNullOrEmpty(giver.Key)) return o.No("unknown");

            var key = (account.ToLowerInvariant(), giver.Key);
            // An offer older than OfferStands is dropped and must be asked for again.
            if (!_offers.TryGetValue(key, out var said) || Now - said.At > OfferStands) { _offers.Remove(key); return o.No("nothing"); }

            bool fromBack;
            int back;
            // Checked again, because other errands may have been taken or given since the offer
            // was said.
            var fault = Check(account, giver, o, out fromBack, out _, out back);
            if (fault != null) return o.No(fault);

            // From here the offer is spent, and any later refusal needs a fresh Offer.
            _offers.Remove(key);
            int day = Day;
            var house = giver.House;
            int seed = said.Seed;
            var job = said.Job;
            var purse = PurseOf != null ? PurseOf(house) : null;
            if (purse == null) return o.No("no_work");

            // One watch a day for each watch slot at a place.
            if (job.Kind == JobKind.Watch && _watched.TryGetValue(WatchKey(giver.Place, job.From), out var done) && done == day) return o.No("given");

            job.Id = _next++;
            _takenAt[job.Id] = Now;
            // Using a give-back slot lets one errand past the house's daily limit.
            if (fromBack) _back[house] = (day, back - 1);
            // The seal mixes the new id with the offer's seed.
            if (job.Sealed) job.Seal = Seal(job.Id, seed);
            // The purse may have been spent since the offer, so the coin is checked and taken
            // here.
            if (job.Pay <= 0 || purse.Coin < job.Pay || !purse.Take(job.Pay)) return o.No("no_coin");

            if (job.Kind == JobKind.Letter || job.Kind == JobKind.Parcel)
            {
                // With nothing to carry there is no errand, and the pay goes back to the house.
                if (bag == null || !bag.Give(job.Item, job.Seal, 1)) { purse.Give(job.Pay); return o.No("no_room"); }
            }

            _jobs[job.Id] = job;
            // Counted only once the errand is certainly made.
            Counted(_taken, account, day);
            Counted(_given, house, day);
            if (job.Kind == JobKind.Watch) _watched[WatchKey(giver.Place, job.From)] = day;
            o.Ok = true;
            o.Job = job;
            return o;
        }

        private string Check(string account, JobPerson giver, JobOutcome o, out bool fromBack, out int given, out int back)
        {
            fromBack = false;
            given = back = 0;
            if (string.IsNullOrEmpty(account) || giver == null || string.IsNullOrEmpty(giver.Key)) return "unknown";

            int day = Day;
            foreach (var j in _jobs.Values)
                if (j.State == JobState.Open && j.Giver == giver.Key && string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase))
                { o.Job = j; return "already"; }
            // At most two open errands at once, and three taken a day, per account.
            if (OpenOf(account) >= 2) return "busy";
            if (Count(_taken, account, day) >= 3) return "tired";

            // A house may only give so much work a day, whoever asks for it.
            var house = giver.House;
            given = Count(_given, house, day);
            back = Count(_back, house, day);
            bool fresh = Count(_taken, account, day) == 0;
            // Past that, only work given back soon after it was taken is given again, and only to an
            // account that has taken nothing today.
            fromBack = given >= JobRules.GivenPerDayBy(giver.Role);
            // Going past the daily limit is allowed only for an account's first errand of the day,
            // and only while the house has a give-back slot left.
            if (fromBack && (!fresh || back <= 0)) return "given";

            // Before the giver is ready for more, an account that has already worked today is asked to
            // come back later.
            if (Minute != null && given >= JobRules.ReadyBy(giver.Role, (Now / 60.0) % 24.0) && !fresh) return "later";
            return null;
        }

        // A day watch and a night watch at the same place are kept apart.
        private static string WatchKey(string place, double from)
        {
            // Brought into 0..1439 even for a negative from. 780 is 13:00, where Fill starts the
            // day watch, so a from of 2220 gives 780 and the key place + "/day".
            var md = (from % 1440 + 1440) % 1440;
            return md == 780 ? place + "/day" : place;
        }

        // Never zero: the high bit is always set. What the item is closed with is how one errand's
        // item is told from another's.
        static uint Seal(uint id, int seed) { return ((id * 2654435761u) ^ (uint)seed) | 0x80000000u; }

        Job Make(string account, JobPerson giver, int seed, int day)
        {
            var rng = new System.Random(seed);
            var kinds = new List<JobKind>();
            var place = World.Place(giver.Place);
            var now = Now;
            var md = ((now % 1440) + 1440) % 1440;
            var castle = place != null && place.Castle;
            var others = place != null && OtherPlaces(place).Count > 0;
            // Each watch is given once a day at a place: the night watch is asked for in the evening,
            // the day watch in the morning and only at a castle.
            var nightDone = place != null && _watched.TryGetValue(place.Id, out var md0) && md0 == day;
            // The night watch is offered from 16:00 until 21:00, when it starts, at a castle or by
            // a farmer or innkeeper.
            var night = NightWatch && place != null && md >= 16 * 60 && md < 21 * 60 && !nightDone && (castle || giver.Role == "Farmer" || giver.Role == "Innkeeper");
            if (night) kinds.Add(JobKind.Watch);
            var aftDone = place != null && _watched.TryGetValue(place.Id + "/day", out var dd0) && dd0 == day;
            // The day watch is only offered when the night watch is not, from 06:00 until 13:00,
            // when it starts.
            var taken = AfternoonWatch && castle && kinds.Count == 0 && md >= 6 * 60 && md < 13 * 60 && !aftDone;
            if (taken) kinds.Add(JobKind.Watch);
            if (others) kinds.Add(JobKind.Letter);
            if (others && !JobRules.Castle(giver.Role)) kinds.Add(JobKind.Collect);
            if (others) kinds.Add(JobKind.Patrol);
            if (Wanted(giver.Role).Count > 0) kinds.Add(JobKind.Fetch);
            if (giver.Role == "Farmer" || giver.Role == "Cottar" || giver.Role == "Innkeeper" || giver.Role == "Smith") kinds.Add(JobKind.Wood);
            if (others && castle && giver.Role == "Guard") kinds.Add(JobKind.Parcel);
            if (kinds.Count == 0) return null;

            // A night watch on offer is always the one given. A day watch is drawn at random with
            // the others.
            var kind = kinds[0] == JobKind.Watch && !taken ? JobKind.Watch : kinds[rng.Next(kinds.Count)];

            var job = new Job
            {
                Kind = kind, State = JobState.Open,
                Account = account, Giver = giver.Key, GiverRole = giver.Role, GiverPlace = giver.Place,
                Day = day, Until = day + 2, House = giver.House
            };
            var made = Fill(job, giver, place, rng, now, taken);
            // The errand's own reason, as its giver says it, picked once and kept with the errand so
            // taking it, doing it and seeing its end all say the same thing. A watch's reason is only
            // which watch.
            if (made != null && Tales != null && string.IsNullOrEmpty(made.Tale))
                made.Tale = Tales.Pick(made.Kind, giver.Role, made.Item,
                    made.Kind == JobKind.Watch ? (taken ? "day" : "night") : "", rng)?.Id ?? "";
            // And how long it stands: a tale that carries a deadline shortens it.
            if (made != null && made.Kind != JobKind.Watch)
            {
                var told = Tales?.Get(made.Tale);
                // A tale can only shorten the stand. Days 0 makes the errand end on the day it was
                // offered.
                if (told != null && told.Days >= 0) made.Until = Math.Min(made.Until, made.Day + told.Days);
            }
            return made;
        }

        Job Fill(Job job, JobPerson giver, JobPlace home, System.Random rng, double now, bool dayWatch)
        {
            switch (job.Kind)
            {
                case JobKind.Watch:
                {
                    // The span falls on the current day: at minute 1000 a night watch runs from
                    // 1260 to 1500, past midnight.
                    var d = Math.Floor(now / 1440.0) * 1440.0;
                    job.From = d + (dayWatch ? 13 * 60 : 21 * 60);
                    job.Till = job.From + 4 * 60;
                    // home is never null here, as Make only offers a watch where there is a place.
                    job.X = home.WatchX; job.Y = home.WatchY; job.Radius = 10;
                    job.Pay = 4;
                    job.Until = job.Day + 1;
                    return job;
                }
                case JobKind.Parcel: case JobKind.Collect:
                {
                    // Make only offers these when another peopled place exists, so neither random
                    // pick meets an empty list.
                    var others = OtherPlaces(home);
                    var place = others[rng.Next(others.Count)];
                    var person = place.People[rng.Next(place.People.Count)];
                    job.To = person.Key; job.ToRole = person.Role; job.ToPlace = place.Id;
                    job.Count = 1;
                    var dx = person.X - giver.X; var dy = person.Y - giver.Y;
                    var pay = JobRules.LetterPay((float)Math.Sqrt(dx * dx + dy * dy));
                    if (job.Kind == JobKind.Parcel)
                    {
                        job.Item = "Sack"; job.Pay = pay + 2;
                    }
                    else
                    {
                        var tale = Tales?.Pick(JobKind.Collect, giver.Role, "", "", rng);
                        job.Tale = tale?.Id ?? "";
                        job.Item = tale != null && tale.Carry == "Letter" ? "Letter" : "Sack";
                        // A collection pays twice the letter pay, a parcel two more than it.
                        job.Pay = pay * 2;
                    }
                    return job;
                }
                case JobKind.Patrol:
                {
                    var others = OtherPlaces(home);
                    var round = new List<string>();
                    // Picked places are removed so none is visited twice. There are fewer than two
                    // stops only when fewer places exist.
                    while (round.Count < 2 && others.Count > 0) { int k = rng.Next(others.Count); round.Add(others[k].Id); others.RemoveAt(k); }
                    job.Rounds = string.Join("|", round);
                    // A round of up to two other places, each visited once; the pay grows with its stops.
                    job.Pay = 2 + 2 * round.Count;
                    job.Until = job.Day + 1;
                    return job;
                }
                case JobKind.Letter:
                {
                    var others = OtherPlaces(home);
                    var place = others[rng.Next(others.Count)];
                    var person = place.People[rng.Next(place.People.Count)];
                    job.To = person.Key; job.ToRole = person.Role; job.ToPlace = place.Id;
                    job.Item = "Letter"; job.Count = 1;
                    var dx = person.X - giver.X; var dy = person.Y - giver.Y;
                    job.Pay = JobRules.LetterPay((float)Math.Sqrt(dx * dx + dy * dy));
                    return job;
                }
                case JobKind.Fetch:
                {
                    var have = Wanted(giver.Role);
                    if (have.Count == 0) return null;
                    var pick = have[rng.Next(have.Count)];
                    job.Item = pick.Item;
                    // Next's upper bound is exclusive, hence Hi + 1: Lo 2 and Hi 4 give 2 to 4.
                    job.Count = rng.Next(pick.Lo, pick.Hi + 1);
                    // WorthOf is not null here, as Wanted returns nothing without it. Three at
                    // worth 5 pay 17.
                    job.Pay = job.Count * WorthOf(pick.Item) + 2;
                    return job;
                }
                default:
                {
                    job.Kind = JobKind.Wood;
                    job.Item = JobRules.Logs[0];
                    // Two to four logs, each worth at least 1, so three worthless logs still pay
                    // 5.
                    job.Count = rng.Next(2, 5);
                    job.Pay = job.Count * Math.Max(1, WorthOf?.Invoke(JobRules.Logs[0]) ?? 0) + 2;
                    return job;
                }
            }
        }

        // What this person needs that the world may be selling, with the range of how many.
        List<(string Item, int Lo, int Hi)> Wanted(string role)
        {
            var r = new List<(string, int, int)>();
            if (role == null || !JobRules.Wants.TryGetValue(role, out var rows)) return r;
            foreach (var row in rows)
            {
                // Items with no worth are never asked for.
                if ((WorthOf?.Invoke(row.item) ?? 0) <= 0) continue;
                // With no Sold check everything counts. Items in JobRules.Found are wanted even
                // when nobody sells them.
                if (Sold == null || JobRules.Found.Contains(row.item) || Sold(row.item)) r.Add(row);
            }
            return r;
        }

        List<JobPlace> OtherPlaces(JobPlace home)
        {
            var r = new List<JobPlace>();
            // Only places with people are kept, so a person can always be drawn.
            foreach (var p in World.Places) if (!ReferenceEquals(p, home) && p.People.Count > 0) r.Add(p);
            return r;
        }

        // Hand over what the account carries for this person, and pay for each errand so finished.
        public JobOutcome Deliver(string account, string personKey, IJobBag bag, IWallet wallet)
        {
            return Deliver(account, personKey, bag, wallet, null);
        }

        // With a house, an errand given by or addressed to that house counts as well as the person's own.
        public JobOutcome Deliver(string account, string personKey, IJobBag bag, IWallet wallet, string house)
        {
            var o = new JobOutcome();
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(personKey) || bag == null) return o.No("nothing");

            var mine = new List<Job>();
            foreach (var j in _jobs.Values)
                if (j.State == JobState.Open && string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase)) mine.Add(j);
            // Oldest first, so when the bag falls short the earliest errands are paid.
            mine.Sort((a, b) => a.Id.CompareTo(b.Id));

            bool full = false;
            foreach (var j in mine)
            {
                bool gave = Gave(j, personKey, house);
                switch (j.Kind)
                {
                    case JobKind.Letter:
                    case JobKind.Parcel:
                        if (!Meant(j, personKey, house) || bag.Count(j.Item, j.Seal) < 1) continue;
                        if (!bag.Take(j.Item, j.Seal, 1)) continue;
                        break;
                    case JobKind.Collect:
                        if (j.Leg == 0)
                        {
                            if (!Meant(j, personKey, house)) continue;
                            // A pickup moves the collection to its second leg and pays nothing
                            // yet. It is paid at the giver.
                            if (bag.Give(j.Item, j.Seal, 1)) { j.Leg = 1; o.Moved.Add(j); continue; }
                            // A full bag is reported only when nothing else happened.
                            full = true;
                            continue;
                        }
                        if (!gave || bag.Count(j.Item, j.Seal) < 1) continue;
                        if (!bag.Take(j.Item, j.Seal, 1)) continue;
                        break;
                    case JobKind.Fetch:
                        // Fetched goods are plain items, looked up with seal 0.
                        if (!gave || bag.Count(j.Item, 0) < j.Count) continue;
                        if (!bag.Take(j.Item, 0, j.Count)) continue;
                        break;
                    case JobKind.Wood:
                        if (!gave) continue;
                        if (!TakeLogs(bag, j.Count)) continue;
                        break;
                    case JobKind.Patrol:
                        // A patrol is paid at its giver only once every stop is marked.
                        if (!gave || !j.RoundsDone) continue;
                        break;
                    default: continue; // a watch is paid by standing
                }
                Pay(j, wallet, o);
            }

            // Pickups alone return the outcome with Moved filled but Ok left false.
            if (o.Done.Count == 0) return o.Moved.Count > 0 ? o : o.No(full ? "no_room" : "nothing");
            o.Ok = true;
            return o;
        }

        static string HouseOf(Job j)
        {
            return string.IsNullOrEmpty(j.House) ? j.Giver : j.House;
        }

        static bool Gave(Job j, string personKey, string house)
        {
            // The house match falls back to the giver's key when the errand has no house.
            return JobRules.OneHouse(j.Giver, personKey) ||
                (!string.IsNullOrEmpty(house) && HouseOf(j) == house);
        }

        static bool Meant(Job j, string personKey, string house)
        {
            // An addressed errand matches the house by its To key itself.
            return JobRules.OneHouse(j.To, personKey) ||
                (!string.IsNullOrEmpty(house) && j.To == house);
        }

        // The error that costs nothing: a letter carried to the right place, to somebody other than the
        // one it is for. Returns the errand meant for somebody else at this place, and says it only once
        // to this person while the saying stands.
        public Job Elsewhere(string account, string personKey, string house)
        {
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(personKey)) return null;
            var place = PlaceOf(personKey, house);
            if (place == null) return null;

            Job found = null;
            foreach (var j in _jobs.Values)
                if (j.State == JobState.Open && j.ToPlace == place && string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase))
                    if ((j.Kind == JobKind.Letter || j.Kind == JobKind.Parcel || (j.Kind == JobKind.Collect && j.Leg == 0)) && !Meant(j, personKey, house))
                        if (found == null || j.Id < found.Id) found = j;
            if (found == null) return null;

            var key = (account.ToLowerInvariant(), personKey);
            // The same errand is not pointed out again to this person within OfferStands. A
            // different errand is.
            if (_pointed.TryGetValue(key, out var said) && said.Job == found.Id && Now - said.At <= OfferStands) return null;
            _pointed[key] = (found.Id, Now);
            return found;
        }

        string PlaceOf(string personKey, string house)
        {
            var p = World.Person(personKey);
            if (p == null && personKey.StartsWith("v:", StringComparison.Ordinal))
            {
                var slash = personKey.LastIndexOf('/');
                // A "v:" key with a slash past its prefix is retried with its last part set to 0:
                // "v:ab/3" is looked up as "v:ab/0".
                if (slash > 2) p = World.Person(personKey.Substring(0, slash) + "/0");
            }
            if (p == null && !string.IsNullOrEmpty(house)) p = World.Person(house);
            return p?.Place;
        }

        // Any mix of the district's wood will do for the cut.
        static bool TakeLogs(IJobBag bag, int count)
        {
            int have = 0;
            foreach (var l in JobRules.Logs) have += bag.Count(l, 0);
            // Nothing is taken unless the whole count is there.
            if (have < count) return false;
            int need = count;
            foreach (var l in JobRules.Logs)
            {
                // Logs are taken in the order of JobRules.Logs: needing 3, with 1 of the first and
                // 5 of the second, takes 1 and then 2.
                int n = Math.Min(need, bag.Count(l, 0));
                if (n > 0 && bag.Take(l, 0, n)) need -= n;
            }
            return need <= 0;
        }

        void Pay(Job j, IWallet wallet, JobOutcome o)
        {
            // Only an open errand is paid, so nothing is paid twice.
            if (j.State != JobState.Open) return;
            j.State = JobState.Done;
            // Until becomes the closing day, and KeepDays counts from it.
            j.Until = Day;
            if (wallet != null) wallet.Receive(j.Pay);
            Ledger?.Made(j.IsErrand ? "errand" : "wage", j.Pay, j.Account);
            o.Paid += j.Pay;
            o.Done.Add(j);
        }

        void Refund(Job j, JobState why)
        {
            // Only open errands refund, so the coin goes back once.
            if (j.State != JobState.Open) return;
            j.State = why;
            j.Until = Day;
            // The coin goes back to the giver's house, or to the giver where there is none.
            var purse = PurseOf?.Invoke(string.IsNullOrEmpty(j.House) ? j.Giver : j.House);
            purse?.Give(j.Pay);
        }

        // The open errand closed with this seal.
        public Job BySeal(uint seal)
        {
            // 0 is never a seal, so unsealed items never match.
            if (seal == 0) return null;
            foreach (var j in _jobs.Values)
                if (j.State == JobState.Open && j.Sealed && j.Seal == seal) return j;
            return null;
        }

        // An open sealed errand whose item is being carried; a collection only once it has been picked up.
        public static bool Carried(Job j)
        {
            return j != null && j.State == JobState.Open && j.Sealed &&
                (j.Kind != JobKind.Collect || j.Leg > 0);
        }

        // A sealed item carried by another account makes the errand theirs from now on.
        public Job CarriedBy(uint seal, string account)
        {
            var j = BySeal(seal);
            // Returns null when the carrier already owns the errand.
            if (!Carried(j) || string.IsNullOrEmpty(account) || string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase)) return null;
            j.Account = account;
            return j;
        }

        public Job LetGo(uint seal)
        {
            var j = BySeal(seal);
            if (!Carried(j)) return null;
            Refund(j, JobState.Failed);
            return j;
        }

        // Giving an errand up ends it and the coin goes back. One given up within the hour it was taken
        // may be given out again by its house that day.
        public bool GiveUp(string account, uint id)
        {
            var j = Find(id);
            if (j == null || j.State != JobState.Open) return false;
            if (!string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase)) return false;
            // An errand given up on the day it was taken, within 60 minutes, earns its house a
            // give-back slot. Take times are not saved, so after Restore no slot is earned.
            if (j.Day == Day && _takenAt.TryGetValue(j.Id, out var then) && Now - then < 60)
                Counted(_back, string.IsNullOrEmpty(j.House) ? j.Giver : j.House, Day);
            Refund(j, JobState.Failed);
            return true;
        }

        // A patrol's stops are marked as they are reached. A watch is standing in the right place for its
        // span; it is paid when three quarters of the span were stood.
        public JobOutcome Stand(string account, float x, float y, bool alive, IWallet wallet, double sinceMinute)
        {
            var o = new JobOutcome();
            var t = Now;
            foreach (var j in _jobs.Values)
            {
                if (j.Kind == JobKind.Patrol && j.State == JobState.Open && alive && string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase))
                {
                    var stops = j.RoundPlaces;
                    for (int s = 0; s < stops.Length; s++)
                    {
                        var place = World.Place(stops[s]);
                        if (place == null || (j.Leg & (1 << s)) != 0) continue;
                        var dx = x - place.WatchX; var dy = y - place.WatchY;
                        // A stop counts within 12 units of its watch point. Stops are bits in Leg,
                        // stop s as 1 << s.
                        if (dx * dx + dy * dy > 12f * 12f) continue;
                        j.Leg |= 1 << s;
                        o.Moved.Add(j);
                    }
                    continue;
                }
                if (j.Kind != JobKind.Watch || j.State != JobState.Open || !string.Equals(j.Account, account, StringComparison.OrdinalIgnoreCase)) continue;
                // Only the overlap of the span with sinceMinute..now counts, so a caller passing
                // its previous now never counts a minute twice.
                var from = Math.Max(j.From, sinceMinute);
                var till = Math.Min(j.Till, t);
                if (till > from)
                {
                    var dx = x - j.X; var dy = y - j.Y;
                    int dur = (int)Math.Round(till - from);
                    if (alive && dx * dx + dy * dy <= j.Radius * j.Radius) j.Stood += dur; else j.Away += dur;
                }
                if (t < j.Till) continue;
                // Three quarters: a 240-minute watch needs 180 stood. A failed watch is refunded
                // and still listed in Done.
                if (j.Stood >= 0.75 * (j.Till - j.From)) Pay(j, wallet, o);
                else { Refund(j, JobState.Failed); o.Done.Add(j); }
            }
            o.Ok = o.Done.Count > 0 || o.Moved.Count > 0;
            return o;
        }

        // Past their date, or a watch whose span has gone by: money back, errand void.
        public List<Job> Expire()
        {
            var r = new List<Job>();
            var day = Day;
            var t = Now;
            List<uint> gone = null;
            foreach (var j in _jobs.Values)
                if (j.State == JobState.Open)
                {
                    // A watch lapses an hour after its span ends, other errands on the day after
                    // Until.
                    bool dead = j.Kind == JobKind.Watch ? t >= j.Till + 60 : day > j.Until;
                    if (!dead) continue;
                    Refund(j, JobState.Expired);
                    r.Add(j);
                }
                else if (day - j.Until > KeepDays) (gone ??= new List<uint>()).Add(j.Id);
            // Closed errands are dropped KeepDays after Until: closed on day 10, dropped on day
            // 14. They are removed after the loop because the dictionary cannot change while it is
            // being enumerated.
            if (gone != null) foreach (var id in gone) _jobs.Remove(id);
            return r;
        }

        public JObject Capture()
        {
            var arr = new JArray();
            foreach (var j in _jobs.Values) arr.Add(j.Capture());
            var given = new JObject();
            // Only counts for today or later are saved. Take times, give-back slots, offers and
            // pointings are not, so they start empty after Restore.
            foreach (var kv in _given) if (kv.Value.Day >= Day) given[kv.Key] = new JArray(kv.Value.Day, kv.Value.Got);
            var taken = new JObject();
            foreach (var kv in _taken) if (kv.Value.Day >= Day) taken[kv.Key] = new JArray(kv.Value.Day, kv.Value.Got);
            var watched = new JObject();
            foreach (var kv in _watched) if (kv.Value >= Day) watched[kv.Key] = kv.Value;
            return new JObject { ["v"] = 1, ["next"] = _next, ["jobs"] = arr, ["given"] = given, ["taken"] = taken, ["watched"] = watched };
        }

        public void Restore(JToken data)
        {
            // Cleared first, so data that is not an object leaves an empty board.
            Clear();
            var o = data as JObject;
            if (o == null) return;
            _next = Math.Max(1u, (uint?)o["next"] ?? 1u);
            if (o["jobs"] is JArray arr)
                foreach (var t in arr)
                {
                    var j = Job.Restore(t);
                    if (j == null) continue;
                    _jobs[j.Id] = j;
                    // _next stays past every restored id so new ids do not clash.
                    _next = Math.Max(_next, j.Id + 1);
                }
            Read(o["given"], _given);
            Read(o["taken"], _taken);
            if (o["watched"] is JObject wo) foreach (var kv in wo) _watched[kv.Key] = (int)kv.Value;
        }

        static void Read(JToken t, Dictionary<string, (int, int)> into)
        {
            if (!(t is JObject o)) return;
            foreach (var kv in o)
                if (kv.Value is JArray a && a.Count >= 2) into[kv.Key] = ((int)a[0], (int)a[1]);
        }

    }
}
