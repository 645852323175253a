using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RP.Economy
{
    /// <summary>
    /// The server's record, per account, of which rolls of coin have already been taken and
    /// when the account was last looted. A rolled purse itself is not stored here, only how
    /// much of a roll is <b>already gone</b>.
    /// </summary>
    public sealed class PurseBook
    {
        /// <summary>
        /// Days a taken roll stays remembered; after that the account's rolls count as fresh.
        /// </summary>
        public int RefillDays = 7;
        /// <summary>
        /// Days a <see cref="Looted"/> mark lasts.</summary>
        public int LootDays = 7;

        private sealed class Entry
        {
            /// <summary>
            /// int.MinValue means never. The long casts elsewhere keep today minus it from
            /// overflowing.
            /// </summary>
            public int PickedDay = int.MinValue;
            public int LootedDay = int.MinValue;
            /// <summary>
            /// A set makes a repeated take a no-op and writes indices in order on Capture.
            /// </summary>
            public readonly SortedSet<int> Taken = new SortedSet<int>();
        }

        private readonly Dictionary<string, Entry> _all = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>Days elapsed; zero when no clock is given.</summary>
        public Func<int> Today;

        private int Now => Today?.Invoke() ?? 0;

        /// <summary>The book shared by the whole program.</summary>
        public static readonly PurseBook Shared = new PurseBook();

        /// <summary>How many accounts the book is remembering.</summary>
        public int Count => _all.Count;

        /// <summary>Everything forgotten.</summary>
        public void Clear() => _all.Clear();

        private Entry Of(string who, bool make)
        {
            // Null or empty accounts are never stored.
            if (string.IsNullOrEmpty(who)) return null;
            if (_all.TryGetValue(who, out var e)) return e;
            if (!make) return null;
            _all[who] = e = new Entry();
            return e;
        }

        /// <summary>
        /// An empty Taken never counts as picked. For example, today 10, picked on day 5 and
        /// RefillDays 7 give 5 &lt; 7, so it is still picked.
        /// </summary>
        private bool Picked(Entry e, int today)
            => e != null && e.Taken.Count > 0 && (long)today - e.PickedDay < RefillDays;

        /// <summary>One roll taken today. Rolls taken longer than <see cref="RefillDays"/> ago
        /// are forgotten first.</summary>
        public void Took(string who, int index)
        {
            var e = Of(who, true);
            if (e == null || index < 0) return;
            int today = Now;
            // Each take moves PickedDay to today, so the whole set lives RefillDays from the
            // latest take, not from each one. An expired set is cleared before adding.
            if (!Picked(e, today)) e.Taken.Clear();
            e.Taken.Add(index);
            e.PickedDay = today;
        }

        /// <summary>Every roll from 0 to <paramref name="count"/> - 1 taken.</summary>
        public void Emptied(string who, int count)
        {
            // A count of zero or less records nothing.
            for (int i = 0; i < count; i++) Took(who, i);
        }

        /// <summary>
        /// Has the account taken this roll within <see cref="RefillDays"/>?
        /// </summary>
        public bool Gone(string who, int index)
        {
            var e = Of(who, false);
            return e != null && Picked(e, Now) && e.Taken.Contains(index);
        }

        /// <summary>
        /// <paramref name="who"/> was looted today. A later call overwrites the day.
        /// </summary>
        public void Looted(string who)
        {
            var e = Of(who, true);
            if (e != null) e.LootedDay = Now;
        }

        /// <summary><paramref name="rolled"/> without the rolls the account has already taken,
        /// or <paramref name="rolled"/> itself when none are remembered.</summary>
        public List<T> Left<T>(string who, List<T> rolled)
        {
            if (rolled == null) return rolled;
            var e = Of(who, false);
            // With nothing remembered, the same list instance is returned, not a copy. Indices
            // refer to positions in rolled.
            if (!Picked(e, Now)) return rolled;
            var left = new List<T>(rolled.Count);
            for (int i = 0; i < rolled.Count; i++) if (!e.Taken.Contains(i)) left.Add(rolled[i]);
            return left;
        }

        /// <summary>False while a <see cref="Looted"/> mark younger than <see cref="LootDays"/>
        /// stands for <paramref name="who"/>.</summary>
        public bool Carries(string who)
        {
            var e = Of(who, false);
            // An account never looted has LootedDay int.MinValue and always carries.
            return e == null || (long)Now - e.LootedDay >= LootDays;
        }

        /// <summary>
        /// Drop every account with no roll taken within <see cref="RefillDays"/> and no loot mark
        /// younger than <see cref="LootDays"/>.
        /// </summary>
        public void Prune()
        {
            int today = Now;
            // Keys are collected first, because removing while enumerating the dictionary throws.
            List<string> out_ = null;
            foreach (var kv in _all)
                if (!Picked(kv.Value, today) && (long)today - kv.Value.LootedDay >= LootDays)
                    (out_ ?? (out_ = new List<string>())).Add(kv.Key);
            if (out_ != null) foreach (var k in out_) _all.Remove(k);
        }

        // ------------------------------------------------------------------- The Save File

        /// <summary>The book as JSON, pruned first.</summary>
        public JObject Capture()
        {
            // Capturing prunes, so it changes the live book.
            Prune();
            var people = new JObject();
            foreach (var kv in _all)
            {
                var d = new JObject();
                if (kv.Value.Taken.Count > 0)
                {
                    // picked is written only together with taken. An entry restored with taken but
                    // no picked counts as expired.
                    d["picked"] = kv.Value.PickedDay;
                    d["taken"] = new JArray(kv.Value.Taken);
                }
                if (kv.Value.LootedDay != int.MinValue) d["looted"] = kv.Value.LootedDay;
                people[kv.Key] = d;
            }
            // Restore does not read "v".
            return new JObject { ["v"] = 1, ["people"] = people };
        }

        /// <summary>Back to what <see cref="Capture"/> keeps.</summary>
        public void Restore(JToken data)
        {
            // The book is emptied even when data turns out unusable, which leaves it empty.
            _all.Clear();
            if (!(data is JObject o) || !(o["people"] is JObject people)) return;
            foreach (var kv in people)
            {
                if (!(kv.Value is JObject d) || string.IsNullOrEmpty(kv.Key)) continue;
                var e = new Entry
                {
                    PickedDay = (int?)d["picked"] ?? int.MinValue,
                    LootedDay = (int?)d["looted"] ?? int.MinValue
                };
                if (d["taken"] is JArray taken)
                    foreach (var t in taken) if (t.Type == Newtonsoft.Json.Linq.JTokenType.Integer) e.Taken.Add((int)t);
                _all[kv.Key] = e;
            }
        }
    }
}
