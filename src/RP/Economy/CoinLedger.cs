using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RP.Economy
{
    /// <summary>
    /// One day's coin: what was made and what went out of the world, by source,
    /// what was handed between people, and what each account gained or lost.
    /// </summary>
    public sealed class CoinDay
    {
        public int Day;
        /// <summary>Coin that entered circulation.</summary>
        public long Made;
        /// <summary>Coin taken out of circulation.</summary>
        public long Gone;
        public long Net => Made - Gone;
        public readonly SortedDictionary<string, long> MadeBy = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public readonly SortedDictionary<string, long> GoneBy = new SortedDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>Coin handed from one person to another, which moves and is not made.</summary>
        public readonly SortedDictionary<string, long> MovedBy = new SortedDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>What each account was paid and paid out during the day.</summary>
        public readonly Dictionary<string, long> Accounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps up to KeepDays days in day order, plus all-time totals that trimming never lowers.
    /// ConsignBook counts into Shared by default.
    /// </summary>
    public sealed class CoinLedger
    {
        public static readonly CoinLedger Shared = new CoinLedger();

        /// <summary>The day the server is on. Injected so the ledger keeps no clock of its own.</summary>
        public Func<int> Today;
        public Action<string> Log;
        public Action<string> Warn;

        /// <summary>How many days are kept.</summary>
        public int KeepDays = 30;
        /// <summary>A warning is given each time an account's takings on a day cross a multiple of this.</summary>
        public long WatchEvery = 1000;
        /// <summary>
        /// Stays -1 until a day is first opened. After that it holds the earliest day ever opened,
        /// even once that day is trimmed.
        /// </summary>
        public int Since { get; private set; } = -1;
        public long MadeTotal { get; private set; }
        public long GoneTotal { get; private set; }
        public IReadOnlyList<CoinDay> Days => _days;
        readonly List<CoinDay> _days = new List<CoinDay>();
        /// <summary>
        /// Days at or before this have gone to Log and are not written again.
        /// </summary>
        int _logged = int.MinValue;

        /// <summary>Drops what was counted so far.</summary>
        public void Clear() { _days.Clear(); MadeTotal = GoneTotal = 0; Since = -1; _logged = int.MinValue; }

        /// <summary>
        /// With no Today set, every entry lands on day 0.
        /// </summary>
        int Now => Today?.Invoke() ?? 0;

        /// <summary>The account an actor id is counted under: Steam ids get a prefix, and null for none.</summary>
        public static string AccountOf(ulong actor)
        {
            // Zero means no account. Ids at or above the threshold get the "steam:" prefix. All
            // are written in invariant culture, so one actor always gives one key.
            return actor == 0 ? null : actor >= 76561190000000000UL ? "steam:" + actor.ToString(CultureInfo.InvariantCulture) : actor.ToString(CultureInfo.InvariantCulture);
        }

        /// <param name="account">the account paid, as given by <see cref="AccountOf"/>, or null</param>
        public void Made(string source, long denars, string account = null)
        {
            // Zero, negative or unnamed amounts return before the day is opened, so they never
            // trigger a Roll either.
            if (denars <= 0 || string.IsNullOrEmpty(source)) return;
            var d = Day(Now, true);
            d.Made += denars;
            Add(d.MadeBy, source, denars);
            MadeTotal += denars;
            if (string.IsNullOrEmpty(account)) return;
            long had = d.Accounts.TryGetValue(account, out long h) ? h : 0;
            Add(d.Accounts, account, denars);
            // One payment warns once, however many multiples it crosses. With WatchEvery 1000, 950
            // then +100 warns at 1,050, while 1,050 then +900 stays under 2,000 and does not.
            // Clamping the old total at zero means climbing back out of a loss made through Gone
            // never counts as a crossing.
            if (WatchEvery > 0 && Math.Max(0, had) / WatchEvery < (had + denars) / WatchEvery)
                Warn?.Invoke($"[ledger] watch: {account} was paid {N(had + denars)} d out of nowhere on day {d.Day} (latest: {source} {N(denars)} d)");
        }

        /// <param name="account">the account that paid, as given by <see cref="AccountOf"/>, or null</param>
        public void Gone(string source, long denars, string account = null)
        {
            if (denars <= 0 || string.IsNullOrEmpty(source)) return;
            var d = Day(Now, true);
            d.Gone += denars;
            Add(d.GoneBy, source, denars);
            GoneTotal += denars;
            // Spending lowers an account's figure for the day but is never checked against the
            // watch.
            if (!string.IsNullOrEmpty(account)) Add(d.Accounts, account, -denars);
        }

        /// <summary>
        /// Coin that changed hands between people without anything being made: counted, but neither a Made nor a Gone, and not against an account's watch. Which account is credited or debited is the caller's to do, and nothing is added to the day's accounts here.
        /// </summary>
        public void Moved(string source, long denars)
        {
            if (denars <= 0 || string.IsNullOrEmpty(source)) return;
            // Not added to Made, Gone or the totals, so Net and the since-day figure leave it out.
            Add(Day(Now, true).MovedBy, source, denars);
        }

        /// <summary>
        /// A missing key counts from zero.
        /// </summary>
        static void Add(IDictionary<string, long> into, string key, long n) { into.TryGetValue(key, out long v); into[key] = v + n; }

        /// <summary>
        /// Newest days are searched first. With make false this changes nothing and returns null
        /// for an unknown day.
        /// </summary>
        public CoinDay Day(int day, bool make = false)
        {
            for (int i = _days.Count - 1; i >= 0; i--) if (_days[i].Day == day) return _days[i];
            if (!make) return null;
            // Earlier days not yet logged are written before a new one opens.
            Roll(day);
            var d = new CoinDay { Day = day };
            int i2 = _days.Count;
            while (i2 > 0 && _days[i2 - 1].Day > day) i2--;
            // Inserted in day order, so an entry for an earlier day still lands among its
            // neighbours.
            _days.Insert(i2, d);
            // Since only ever moves earlier. Past KeepDays the oldest days are dropped, and at
            // least one is always kept, even when KeepDays is zero or negative.
            if (Since < 0 || day < Since) Since = day;
            while (_days.Count > Math.Max(1, KeepDays)) _days.RemoveAt(0);
            return d;
        }

        /// <summary>Writes a line for every day before <paramref name="today"/> not yet logged.</summary>
        public void Roll(int today)
        {
            // Walks in day order, so _logged only climbs. A day opened later whose number is at or
            // below _logged is never logged.
            foreach (var d in _days)
                if (d.Day < today && d.Day > _logged) { _logged = d.Day; Log?.Invoke(Line(d)); }
        }

        public void Roll() => Roll(Now);

        public string Line(CoinDay d)
        {
            if (d == null) return "[ledger] nothing";
            var s = new StringBuilder(160);
            s.Append("[ledger] day ").Append(d.Day).Append(": made ").Append(N(d.Made)).Append(" d"); Sources(s, d.MadeBy);
            s.Append(", gone ").Append(N(d.Gone)).Append(" d"); Sources(s, d.GoneBy);
            s.Append(", net ").Append(d.Net >= 0 ? "+" : "").Append(N(d.Net)).Append(" d");
            if (d.MovedBy.Count > 0) { s.Append(", moved"); Sources(s, d.MovedBy); }
            // The since-day figure is all-time MadeTotal less GoneTotal, not the sum of the days
            // still kept.
            s.Append(", since day ").Append(Math.Max(0, Since)).Append(' ').Append(MadeTotal - GoneTotal >= 0 ? "+" : "").Append(N(MadeTotal - GoneTotal)).Append(" d");
            var top = Top(d, 3);
            if (top.Count > 0)
            {
                s.Append("; most made:");
                for (int i = 0; i < top.Count; i++) s.Append(i == 0 ? " " : ", ").Append(top[i].Key).Append(' ').Append(N(top[i].Value));
            }
            return s.ToString();
        }

        static void Sources(StringBuilder s, SortedDictionary<string, long> by)
        {
            if (by.Count == 0) return;
            s.Append(" (");
            bool first = true;
            foreach (var kv in by) { if (!first) s.Append(", "); s.Append(kv.Key).Append(' ').Append(N(kv.Value)); first = false; }
            s.Append(')');
        }

        /// <summary>
        /// Invariant grouping: 1234567 prints as 1,234,567.
        /// </summary>
        static string N(long n) => n.ToString("#,0", CultureInfo.InvariantCulture);

        public static List<KeyValuePair<string, long>> Top(CoinDay d, int n)
        {
            var all = new List<KeyValuePair<string, long>>();
            if (d == null) return all;
            foreach (var kv in d.Accounts) if (kv.Value > 0) all.Add(kv);
            // Only accounts that came out ahead on the day are ranked. Ties go by ordinal key, so
            // the order is stable.
            all.Sort((a, b) => b.Value == a.Value ? string.CompareOrdinal(a.Key, b.Key) : b.Value.CompareTo(a.Value));
            if (all.Count > n) all.RemoveRange(n, all.Count - n);
            return all;
        }

        public JObject Capture()
        {
            var days = new JArray();
            foreach (var d in _days)
            {
                var acc = new JObject();
                foreach (var kv in d.Accounts) acc[kv.Key] = kv.Value;
                days.Add(new JObject { ["day"] = d.Day, ["made"] = Obj(d.MadeBy), ["gone"] = Obj(d.GoneBy), ["moved"] = Obj(d.MovedBy), ["acc"] = acc });
            }
            // Per-day Made and Gone are left out, because the per-source books carry them.
            return new JObject { ["v"] = 1, ["since"] = Since, ["madeTotal"] = MadeTotal, ["goneTotal"] = GoneTotal, ["logged"] = _logged, ["days"] = days };
        }

        static JObject Obj(SortedDictionary<string, long> by) { var o = new JObject(); foreach (var kv in by) o[kv.Key] = kv.Value; return o; }

        public void Restore(JToken data)
        {
            // Starts from Clear, so input that is not an object leaves an empty ledger with Since
            // at -1.
            Clear();
            var o = data as JObject;
            if (o == null) return;
            Since = (int?)o["since"] ?? -1;
            MadeTotal = (long?)o["madeTotal"] ?? 0;
            GoneTotal = (long?)o["goneTotal"] ?? 0;
            // Restored so a restart does not log again the days already written.
            _logged = (int?)o["logged"] ?? int.MinValue;
            if (!(o["days"] is JArray a)) return;
            foreach (JToken t in a)
            {
                if (!(t is JObject d)) continue;
                var day = new CoinDay { Day = (int?)d["day"] ?? 0 };
                // Totals from the per-source books rather than from the file.
                Read(d["made"], day.MadeBy); Read(d["gone"], day.GoneBy); Read(d["moved"], day.MovedBy);
                foreach (long n in day.MadeBy.Values) day.Made += n;
                foreach (long n in day.GoneBy.Values) day.Gone += n;
                if (d["acc"] is JObject acc) foreach (var kv in acc) day.Accounts[kv.Key] = (long)kv.Value;
                _days.Add(day);
            }
            // Sorted because Day and Roll rely on day order. KeepDays is not applied here, so
            // extra days from the file stay until the next new day is opened.
            _days.Sort((x, y) => x.Day.CompareTo(y.Day));
        }

        static void Read(JToken t, SortedDictionary<string, long> into)
        {
            if (!(t is JObject o)) return;
            // Non-numeric values are skipped rather than failing the whole restore.
            foreach (var kv in o) if (kv.Value.Type == Newtonsoft.Json.Linq.JTokenType.Integer || kv.Value.Type == Newtonsoft.Json.Linq.JTokenType.Float) into[kv.Key] = (long)kv.Value;
        }
    }
}
