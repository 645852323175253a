/*
 * Keeps two stores of how well accounts are known. One holds each person's own dealings with each
 * account. The other holds what each village has heard, which is a settled record plus a queue of
 * word still travelling. Note writes to a person and queues the tellable share for their village.
 * Readers decay the amounts by per-dealing half-lives. WordOf first settles any queued word whose
 * arrival time has passed. Times are in minutes and half-lives in days, hence the repeated
 * division by 1440. Prune drops worn-out records, and Capture/Restore move both stores to and from
 * compact JSON.
 */
using System;
using System.Collections.Generic;

namespace Life
{
    /// <summary>What each person knows first-hand of an account, and what each village has been told of it.
    /// Both fade with time; told word arrives in a village only after it has had time to travel.</summary>
    public sealed class AcquaintanceBook
    {
        /// <summary>
        /// Prune drops an entry once its five amounts sum below this.
        /// </summary>
        public const float Faint = 0.04f;
        /// <summary>
        /// Upper bound of each single amount, applied in Add after every addition.
        /// </summary>
        public const float Cap = 3f;
        /// <summary>
        /// When a person already tracks this many accounts, EntryOf evicts the one with the oldest
        /// last dealing before adding another.
        /// </summary>
        public const int MostPerPerson = 48;
        /// <summary>
        /// Once this many people are tracked, a new person's notes go into a throwaway entry that
        /// is never stored.
        /// </summary>
        public const int MostPeople = 8192;
        /// <summary>
        /// When a village's queue is full, Note drops the earliest-added item to make room.
        /// </summary>
        public const int MostPending = 16;
        /// <summary>The first sighting of a name was news; seeing the same name again within this many minutes
        /// is not.</summary>
        public const double MetAgainAfter = 60.0;

        /// <summary>
        /// Combines the person's own bond and the village's word at the same moment; the village
        /// read may settle arrived word as a side effect.
        /// </summary>
        public float Goodwill(string person, string village, string account, double now)
        {
            var own = Of(person, account, now);
            var word = WordOf(village, account, now);
            return Goodwill(own, word);
        }

        public Standing StandingOf(string person, string village, string account, double now)
        {
            var own = Of(person, account, now);
            var word = WordOf(village, account, now);
            return StandingOf(own, word);
        }

        /// <summary>
        /// The person's own name for the account wins when they have any bond and a name; otherwise
        /// the village's name is used, or null.
        /// </summary>
        public string NameFor(string person, string village, string account, double now)
        {
            var own = Of(person, account, now);
            if (own.Any && own.Name != null) return own.Name;
            var word = WordOf(village, account, now);
            return word.Any ? word.Name : null;
        }

        /// <summary>Record a dealing a person had with an account, and send what is worth telling on to the
        /// village, to arrive after <paramref name="tellMinutes"/>.</summary>
        public void Note(string person, string village, string account, string name, Dealing deed,
                         double now, float amount = 1f, double tellMinutes = 120.0)
        {
            // Empty ids, the enum's default dealing and non-positive amounts are ignored outright,
            // so nothing is recorded or told.
            if (string.IsNullOrEmpty(person) || string.IsNullOrEmpty(account) || deed == default || amount <= 0f) return;
            // With the person limit reached this returns an unstored entry: the note then changes
            // nothing kept, though village word is still queued below.
            var e = EntryOf(person, account, true);
            // Decays existing amounts to now and moves the entry's clock to now, so the amount
            // added next starts at full strength.
            Fade(e, now);
            if (deed == Dealing.Met)
            {
                // Seeing someone again is only news once; a repeated sighting within the window adds nothing.
                if (now - e.lastMet < MetAgainAfter) amount = 0f;
                else e.lastMet = now;
            }
            // A Met within the window adds zero, but last and name below are still refreshed.
            Add(e, deed, amount);
            e.last = now;
            if (!string.IsNullOrEmpty(name)) e.name = name;

            // Example: Helped with amount 1 queues 0.6 of told word; Met and Wronged queue nothing
            // because Told gives them 0.
            var told = Told(deed) * amount;
            if (village == null || told <= 0f) return;
            var w = WordOf(village, account, true);
            if (w.pending.Count >= MostPending) w.pending.RemoveAt(0);
            // Arrival is now plus a non-negative delay; the name travels too, so the village
            // learns it only on arrival.
            w.pending.Add((deed, told, now + Math.Max(0.0, tellMinutes), name));
        }

        /// <summary>What this character themselves knows of the account.</summary>
        public Bond Of(string person, string account, double now)
        {
            if (person == null || account == null || !_people.TryGetValue(person, out var per)
                || !per.TryGetValue(account, out var e)) return default;
            // Computes decayed values without writing them back, so reading leaves the entry
            // unchanged.
            return BondOf(e, now);
        }

        /// <summary>What this place has been told of the account, settling any word that has arrived by now.</summary>
        public Bond WordOf(string village, string account, double now)
        {
            if (village == null || account == null || !_villages.TryGetValue(village, out var w)
                || !w.TryGetValue(account, out var wd)) return default;
            // Reading mutates: arrived items leave the queue and enter the settled record.
            Arrive(wd, now);
            return BondOf(wd.known, now);
        }

        /// <summary>Knowledge and word combined; word counts at half weight and carries no wrongs.</summary>
        public static float Goodwill(in Bond own, in Bond word)
        {
            // Word contributes only Helped, Gave and Traded at half their own weights. Example:
            // own Helped 1 gives 0.45, word Helped 0.6 adds 0.135, total 0.585.
            var good = own.Met * 0.08f + own.Traded * 0.15f + own.Helped * 0.45f + own.Gave * 0.30f
                     - own.Wronged * 0.90f + word.Helped * 0.45f * 0.5f + word.Gave * 0.30f * 0.5f
                     + word.Traded * 0.15f * 0.5f;
            // Keeps the result in [-1, 1] however large the Cap-bounded amounts get.
            return Math.Clamp(good, -1f, 1f);
        }

        public static Standing StandingOf(in Bond own, in Bond word)
        {
            // A strong enough own wrong outranks any goodwill, and word can never cause it.
            if (own.Wronged >= 0.35f) return Standing.Wronged;
            if (!own.Any && !word.Any) return Standing.Stranger;
            // Example: a goodwill of 0.585 is a Friend; 0.3 is merely Known.
            return Goodwill(own, word) >= 0.5f ? Standing.Friend : Standing.Known;
        }

        /// <summary>Forget everything a character knew.</summary>
        public void Forget(string person)
        {
            if (person != null) _people.Remove(person);
        }

        /// <summary>Drop what has worn out, so the save tracks the colony rather than everyone who ever
        /// worked here: entries faded below <see cref="Faint"/> go, and villages' word goes once it has faded and
        /// nothing is still on its way.</summary>
        public void Prune(double now)
        {
            // Removal is deferred to lists because a dictionary cannot be changed while it is
            // being enumerated.
            List<string> deadPeople = null;
            foreach (var (person, per) in _people)
            {
                List<string> deadAccounts = null;
                foreach (var (account, e) in per)
                {
                    // Fades in place before summing, so the threshold applies to current values.
                    Fade(e, now);
                    if (Total(e) < Faint) (deadAccounts ??= new()).Add(account);
                }
                if (deadAccounts != null)
                    foreach (var a in deadAccounts) per.Remove(a);
                // A person with no accounts left is dropped too.
                if (per.Count == 0) (deadPeople ??= new()).Add(person);
            }
            if (deadPeople != null) foreach (var p in deadPeople) _people.Remove(p);

            deadPeople = null;
            foreach (var (village, per) in _villages)
            {
                List<string> deadAccounts = null;
                foreach (var (account, w) in per)
                {
                    // Settles arrived word first, so it is faded and counted before the emptiness
                    // test.
                    Arrive(w, now);
                    Fade(w.known, now);
                    // Word still in the queue keeps an account alive even when its settled record
                    // has faded away.
                    if (Total(w.known) < Faint && w.pending.Count == 0) (deadAccounts ??= new()).Add(account);
                }
                if (deadAccounts != null)
                    foreach (var a in deadAccounts) per.Remove(a);
                if (per.Count == 0) (deadPeople ??= new()).Add(village);
            }
            if (deadPeople != null) foreach (var p in deadPeople) _villages.Remove(p);
        }

        public void Clear()
        {
            _people.Clear();
            _villages.Clear();
        }

        public int People => _people.Count;

        private Entry EntryOf(string person, string account, bool make)
        {
            if (!_people.TryGetValue(person, out var per))
            {
                if (!make) return null;
                // The returned entry is not added to the dictionary, so whatever is written to it
                // is lost.
                if (_people.Count >= MostPeople) return new Entry();
                _people[person] = per = new(StringComparer.Ordinal);
            }
            if (per.TryGetValue(account, out var e)) return e;
            if (!make) return null;
            if (per.Count >= MostPerPerson)
            {
                string oldest = null;
                var at = double.MaxValue;
                // Evicts the entry with the smallest last time; an entry whose last was never set
                // keeps 0 and so goes first.
                foreach (var (a, x) in per) if (x.last < at) { at = x.last; oldest = a; }
                if (oldest != null) per.Remove(oldest);
            }
            per[account] = e = new Entry();
            return e;
        }

        /// <summary>
        /// Villages have no count limit, unlike people.
        /// </summary>
        private Word WordOf(string village, string account, bool make)
        {
            if (!_villages.TryGetValue(village, out var per))
            {
                if (!make) return null;
                _villages[village] = per = new(StringComparer.Ordinal);
            }
            // With make false and the account unknown, w stays null and null is returned.
            if (!per.TryGetValue(account, out var w) && make) per[account] = w = new Word();
            return w;
        }

        /// <summary>Settle into a village's knowledge whatever word has arrived by <paramref name="now"/>.</summary>
        private static void Arrive(Word w, double now)
        {
            // Walks backwards so RemoveAt does not shift items that are still to be visited.
            for (var i = w.pending.Count - 1; i >= 0; i--)
            {
                var p = w.pending[i];
                if (p.at > now) continue;
                w.pending.RemoveAt(i);
                // Decays the settled record to the arrival time, not the reading time. An item
                // arriving earlier than the record's clock is added without further fading,
                // because Fade returns early.
                Fade(w.known, p.at);
                Add(w.known, p.deed, p.told);
                // Max keeps last from moving backwards when items settle out of arrival order.
                w.known.last = Math.Max(w.known.last, p.at);
                if (!string.IsNullOrEmpty(p.name)) w.known.name = p.name;
            }
        }

        private static Bond BondOf(Entry e, double now)
        {
            // Elapsed minutes are turned into days; a clock ahead of now counts as no time passed.
            var d = Math.Max(0.0, now - e.at) / 1440.0;
            return new Bond
            {
                Met = Faded(e.met, d, Dealing.Met), Traded = Faded(e.traded, d, Dealing.Traded),
                Helped = Faded(e.helped, d, Dealing.Helped), Gave = Faded(e.gave, d, Dealing.Gave),
                Wronged = Faded(e.wronged, d, Dealing.Wronged),
                Last = e.last, Name = e.name,
            };
        }

        /// <summary>
        /// Halves once per half-life. Example: Helped 1.0 after 28800 minutes, or 20 days, is 0.5.
        /// </summary>
        private static float Faded(float amount, double days, Dealing d)
            => amount <= 0f ? 0f : (float)(amount * Math.Pow(0.5, days / HalfLifeDays(d)));

        private static void Fade(Entry e, double now)
        {
            // Returns early when no time has passed, so at is never moved backwards.
            if (now <= e.at) return;
            var d = (now - e.at) / 1440.0;
            e.met = Faded(e.met, d, Dealing.Met);
            e.traded = Faded(e.traded, d, Dealing.Traded);
            e.helped = Faded(e.helped, d, Dealing.Helped);
            e.gave = Faded(e.gave, d, Dealing.Gave);
            e.wronged = Faded(e.wronged, d, Dealing.Wronged);
            e.at = now;
        }

        /// <summary>
        /// Each addition is capped at Cap; dealings outside the five cases change nothing.
        /// </summary>
        private static void Add(Entry e, Dealing deed, float amount)
        {
            switch (deed)
            {
                case Dealing.Met: e.met = Math.Min(Cap, e.met + amount); break;
                case Dealing.Traded: e.traded = Math.Min(Cap, e.traded + amount); break;
                case Dealing.Helped: e.helped = Math.Min(Cap, e.helped + amount); break;
                case Dealing.Gave: e.gave = Math.Min(Cap, e.gave + amount); break;
                case Dealing.Wronged: e.wronged = Math.Min(Cap, e.wronged + amount); break;
            }
        }

        /// <summary>
        /// Plain sum of the five amounts, used only as Prune's threshold.
        /// </summary>
        private static float Total(Entry e) => e.met + e.traded + e.helped + e.gave + e.wronged;

        /// <summary>How much of a dealing is passed on when it is told to a village.</summary>
        public static float Told(Dealing d) => d switch
        {
            Dealing.Met => 0f,        // sighting is seeing; there is no second-hand sighting
            Dealing.Wronged => 0f,
            Dealing.Traded => 0.15f,
            Dealing.Helped => 0.6f,
            Dealing.Gave => 0.5f,
            _ => 0f,
        };

        /// <summary>How many days it takes a dealing to fade to half.</summary>
        public static float HalfLifeDays(Dealing d) => d switch
        {
            Dealing.Met => 5f,
            Dealing.Traded => 8f,
            Dealing.Helped => 20f,
            Dealing.Gave => 7f,
            Dealing.Wronged => 30f,
            _ => 1f,
        };

        /// <summary>How long talk among <paramref name="households"/> households takes to spread: a fixed first
        /// hop, the rest by population, quicker where there is a tavern.</summary>
        public static double TellMinutes(int households, bool tavern)
            => (MetAgainAfter + 12.0 * Math.Max(0, households)) * (tavern ? 0.6 : 1.0);

        /// <summary>
        /// Prunes first, so capturing also discards faded records. The kept filter applies to
        /// people only; every village is written.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Capture(double now, Func<string, bool> kept = null)
        {
            Prune(now);
            Newtonsoft.Json.Linq.JObject people = null, villages = null;
            foreach (var (person, per) in _people)
            {
                if (kept != null && !kept(person)) continue;
                var arr = new Newtonsoft.Json.Linq.JObject();
                foreach (var (account, e) in per) arr[account] = Write(e);
                (people ??= new()) [person] = arr;
            }
            foreach (var (village, per) in _villages)
            {
                var arr = new Newtonsoft.Json.Linq.JObject();
                foreach (var (account, w) in per)
                {
                    // Each village account is written as "k", its settled record, plus "q", the
                    // queue, only when the queue is non-empty.
                    var o = new Newtonsoft.Json.Linq.JObject { ["k"] = Write(w.known) };
                    if (w.pending.Count > 0)
                    {
                        var q = new Newtonsoft.Json.Linq.JArray();
                        foreach (var p in w.pending)
                            q.Add(new Newtonsoft.Json.Linq.JArray((int)p.deed,
                                Math.Round(p.told, 3), Math.Round(p.at, 1), p.name ?? ""));
                        o["q"] = q;
                    }
                    arr[account] = o;
                }
                (villages ??= new()) [village] = arr;
            }
            // Returns null rather than an empty object when neither store has anything left.
            if (people == null && villages == null) return null;
            var root = new Newtonsoft.Json.Linq.JObject();
            if (people != null) root["p"] = people;
            if (villages != null) root["v"] = villages;
            return root;
        }

        public void Restore(Newtonsoft.Json.Linq.JToken data)
        {
            // Clears first, so data that is null or not an object leaves an empty book.
            Clear();
            if (!(data is Newtonsoft.Json.Linq.JObject root)) return;
            if (root["p"] is Newtonsoft.Json.Linq.JObject people)
                foreach (var prop in people.Properties())
                {
                    if (!(prop.Value is Newtonsoft.Json.Linq.JObject per)) continue;
                    var dict = new Dictionary<string, Entry>(StringComparer.Ordinal);
                    foreach (var p in per.Properties())
                    {
                        var e = Read(p.Value);
                        if (e != null) dict[p.Name] = e;
                    }
                    // People and villages whose maps came out empty are not stored.
                    if (dict.Count > 0) _people[prop.Name] = dict;
                }
            if (root["v"] is Newtonsoft.Json.Linq.JObject villages)
                foreach (var prop in villages.Properties())
                {
                    if (!(prop.Value is Newtonsoft.Json.Linq.JObject per)) continue;
                    var dict = new Dictionary<string, Word>(StringComparer.Ordinal);
                    foreach (var p in per.Properties())
                    {
                        if (!(p.Value is Newtonsoft.Json.Linq.JObject o)) continue;
                        var w = new Word();
                        var k = Read(o["k"]);
                        if (k != null) Copy(k, w.known);
                        if (o["q"] is Newtonsoft.Json.Linq.JArray q)
                            foreach (var t in q)
                            {
                                // Queue items with fewer than three elements are skipped; the name
                                // at index 3 is optional, and an empty name becomes null.
                                if (!(t is Newtonsoft.Json.Linq.JArray a) || a.Count < 3) continue;
                                var nm = a.Count > 3 ? (string)a[3] : null;
                                w.pending.Add(((Dealing)(int)a[0], (float)a[1], (double)a[2],
                                    string.IsNullOrEmpty(nm) ? null : nm));
                            }
                        // A village account is kept even if its settled record failed to read,
                        // leaving it zeroed.
                        dict[p.Name] = w;
                    }
                    if (dict.Count > 0) _villages[prop.Name] = dict;
                }
        }

        /// <summary>
        /// Fixed order: five amounts, the fade clock, the last-dealing time, and the name, which
        /// becomes "" when null; Read relies on this order.
        /// </summary>
        private static Newtonsoft.Json.Linq.JArray Write(Entry e) => new(
            Math.Round(e.met, 3), Math.Round(e.traded, 3), Math.Round(e.helped, 3),
            Math.Round(e.gave, 3), Math.Round(e.wronged, 3), Math.Round(e.at, 1),
            Math.Round(e.last, 1), e.name ?? "");

        private static Entry Read(Newtonsoft.Json.Linq.JToken t)
        {
            // At least seven elements are needed, and the name at index 7 is optional.
            if (!(t is Newtonsoft.Json.Linq.JArray a) || a.Count < 7) return null;
            var nm = a.Count > 7 ? (string)a[7] : null;
            return new Entry
            {
                met = (float)a[0], traded = (float)a[1], helped = (float)a[2], gave = (float)a[3],
                wronged = (float)a[4], at = (double)a[5], last = (double)a[6],
                name = string.IsNullOrEmpty(nm) ? null : nm,
            };
        }

        /// <summary>
        /// Copies field by field because Word.known is readonly and cannot be replaced.
        /// </summary>
        private static void Copy(Entry from, Entry to)
        {
            to.met = from.met; to.traded = from.traded; to.helped = from.helped; to.gave = from.gave;
            to.wronged = from.wronged; to.at = from.at; to.last = from.last; to.name = from.name;
        }

        /// <summary>
        /// Ordinal comparers make keys case- and culture-sensitive exactly as given.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Entry>> _people = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, Word>> _villages = new(StringComparer.Ordinal);

        /// <summary>
        /// Amounts are stored as of at, the time of their last fade; last is the time of the last
        /// dealing; lastMet starts at negative infinity, so the first Met always counts.
        /// </summary>
        private sealed class Entry
        {
            public float met, traded, helped, gave, wronged;
            public double at, last;
            public string name;
            public double lastMet = double.NegativeInfinity;
        }

        /// <summary>
        /// The settled record plus word items, each holding its dealing, told amount, arrival time
        /// and name.
        /// </summary>
        private sealed class Word
        {
            public readonly Entry known = new();
            public readonly List<(Dealing deed, float told, double at, string name)> pending = new();
        }
    }
}
