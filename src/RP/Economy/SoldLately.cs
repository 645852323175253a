using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RP.Economy
{
    /// <summary>
    /// What a seller has been selling RECENTLY, kept as one decaying record of
    /// reference value per seller and item.
    ///
    /// A fresh sale adds to the record and the record fades with a half-life,
    /// so a seller that has just pushed a lot of an item gets a share factor
    /// below 1 for it (never below <see cref="Floor"/>), and recovers to 1 as
    /// the record fades.
    ///
    /// State is RUNTIME (resets on restart, persisted only through
    /// <see cref="Capture"/> / <see cref="Restore"/>), keyed by SELLER id.
    /// </summary>
    public sealed class SoldLately
    {
        /// <summary>Minutes "now" lives at. Supplied so nothing reads the
        /// clock directly.</summary>
        public Func<double> Minutes;

        /// <summary>
        /// Bumped by Clear, Sold and Restore. Prune and Configure change what is read without
        /// bumping it.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Without a clock every entry is stamped at 0 and nothing ever fades.
        /// </summary>
        private double Now => Minutes != null ? Minutes() : 0;

        public int Count => _all.Count;

        public void Clear() { _all.Clear(); Version++; }

        /// <summary>How a stored entry reads NOW: `Worth · 0.5^(h/H)`, with
        /// h the hours since it was recorded and H the half-life; 0 when no
        /// half-life is set.</summary>
        private double Faded(in Entry e, double now)
        {
            // Clamped at 0 so a clock reading earlier than the stamp never makes an entry grow
            // past its stored Worth. Worth 100 after 24 h at a half-life of 48 reads about 70.7.
            var hours = Math.Max(0, now - e.At) / 60;
            // The negated test also catches NaN. With no half-life every entry reads 0, so Share
            // returns 1 and Prune drops everything.
            if (!(HalfLifeHours > 0)) return 0;
            return e.Worth * Math.Pow(0.5, hours / HalfLifeHours);
        }

        /// <summary>What <paramref name="seller"/> has pushed of
        /// <paramref name="item"/> through recently, faded to NOW, as
        /// reference value (0 = nothing, or nothing known).</summary>
        public double Lately(string seller, string item)
        {
            if (string.IsNullOrEmpty(seller) || string.IsNullOrEmpty(item)
                || !_all.TryGetValue(seller, out var items)
                || !items.TryGetValue(item, out var e)) return 0;
            return Faded(e, Now);
        }

        /// <summary>The share factor for a seller's item: 1.0 when nothing
        /// was sold lately, otherwise `HalfAt / (HalfAt + lately)`, clamped to
        /// <see cref="Floor"/>..1.</summary>
        public double Share(string seller, string item) => ShareFor(Lately(seller, item));

        /// <summary>The factor for an already-read amount (lets a caller read
        /// once and apply twice, or show it without re-reading the clock).</summary>
        public double ShareFor(double lately)
        {
            // No record or no HalfAt means no discount; this also avoids dividing 0 by 0.
            if (lately <= 0 || HalfAt <= 0) return 1;
            // With HalfAt 120, a lately of 120 gives 0.5. A lately of 600 gives 0.167, which Floor
            // 0.25 lifts to 0.25.
            return Math.Max(Floor, Math.Min(1, HalfAt / (HalfAt + lately)));
        }

        /// <summary>Every item the seller is discounting right now (factor
        /// below 0.995), with its factor, sorted ascending; empty when there
        /// is nothing to say.</summary>
        public void SharesOf(string seller, List<KeyValuePair<string, double>> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(seller)
                || !_all.TryGetValue(seller, out var items)) return;
            var now = Now;
            foreach (var kvp in items)
            {
                var share = ShareFor(Faded(kvp.Value, now));
                // Factors of 0.995 or more count as recovered and are left out.
                if (share < 0.995) into.Add(new KeyValuePair<string, double>(kvp.Key, share));
            }
            into.Sort((a, b) => a.Value.CompareTo(b.Value));
        }

        /// <summary>Record that <paramref name="worth"/> of
        /// <paramref name="item"/> has been SOLD by <paramref name="seller"/>.
        /// Faded-then-added, so a record ages from its own last sale: worth
        /// `w` recorded at `t₀`, newly sold `w′` at `t₁` →
        /// `fade(w, t₁ − t₀) + w′`.</summary>
        public void Sold(string seller, string item, double worth)
        {
            // Non-positive worth is ignored, so a sale can only raise the record.
            if (string.IsNullOrEmpty(seller) || string.IsNullOrEmpty(item) || worth <= 0) return;
            if (!_all.TryGetValue(seller, out var items))
                _all[seller] = items = new Dictionary<string, Entry>(StringComparer.Ordinal);
            var now = Now;
            // The standing record is faded to now before the sale is added, so each entry keeps
            // one timestamp. With a 48 h half-life, 100 recorded 48 h ago reads 50, and a new sale
            // of 50 stores 100 stamped now.
            var standing = items.TryGetValue(item, out var e) ? Faded(e, now) : 0;
            items[item] = new Entry { Worth = standing + worth, At = now };
            Version++;
        }

        /// <summary>Drop entries that have faded below 1 and empty sellers —
        /// keeps the save payload and this dict bounded. Called on capture.</summary>
        public void Prune()
        {
            var now = Now;
            List<string> deadSellers = null;
            foreach (var kvp in _all)
            {
                List<string> dead = null;
                foreach (var item in kvp.Value)
                    if (Faded(item.Value, now) < 1) (dead ?? (dead = new List<string>())).Add(item.Key);
                if (dead != null) foreach (var d in dead) kvp.Value.Remove(d);
                if (kvp.Value.Count == 0) (deadSellers ?? (deadSellers = new List<string>())).Add(kvp.Key);
            }
            if (deadSellers != null) foreach (var s in deadSellers) _all.Remove(s);
        }

        /// <summary>The defaults kept for a knob the configuration does not
        /// set.</summary>
        public double HalfAt = 120, HalfLifeHours = 48, Floor = 0.25;

        public void Configure(JToken o)
        {
            if (!(o is JObject j)) return;
            // A missing key keeps the current value. Negative values clamp to 0, and Floor is held
            // within 0..1.
            HalfAt = Math.Max(0, (double?)j["halfAt"] ?? HalfAt);
            HalfLifeHours = Math.Max(0, (double?)j["halfLifeHours"] ?? HalfLifeHours);
            Floor = Math.Min(1, Math.Max(0, (double?)j["floor"] ?? Floor));
        }

        public JObject Capture()
        {
            // Pruning first keeps entries that read below 1 out of the payload. Worth is rounded
            // to 2 decimals and At to a tenth of a minute.
            Prune();
            var sellers = new JObject();
            foreach (var kvp in _all)
            {
                var items = new JObject();
                foreach (var item in kvp.Value)
                    items[item.Key] = new JArray(Math.Round((double)item.Value.Worth, 2), Math.Round(item.Value.At, 1));
                sellers[kvp.Key] = items;
            }
            return new JObject { ["v"] = 1, ["sellers"] = sellers };
        }

        public void Restore(JToken data)
        {
            // The record is cleared and versioned before the input is checked, so malformed data
            // leaves an empty record, not the old one.
            _all.Clear();
            Version++;
            if (!(data is JObject o) || !(o["sellers"] is JObject sellers)) return;
            foreach (var kvp in sellers)
            {
                if (!(kvp.Value is JObject items) || string.IsNullOrEmpty(kvp.Key)) continue;
                var dict = new Dictionary<string, Entry>(StringComparer.Ordinal);
                foreach (var item in items)
                {
                    if (!(item.Value is JArray pair) || pair.Count < 2 || string.IsNullOrEmpty(item.Key)) continue;
                    // At is read back unchanged, so fading resumes correctly only if Minutes
                    // continues on the same timeline the record was captured on.
                    dict[item.Key] = new Entry { Worth = (double)pair[0], At = (double)pair[1] };
                }
                if (dict.Count > 0) _all[kvp.Key] = dict;
            }
        }

        /// <summary>
        /// Worth is the value as of At, before any fading.
        /// </summary>
        private struct Entry { public double Worth; public double At; }

        /// <summary>
        /// The outer key is the seller id and the inner key the item id. Both are compared
        /// ordinally, so case matters.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Entry>> _all
            = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.Ordinal);

        /// <summary>The shared instance.</summary>
        public static readonly SoldLately Shared = new SoldLately();
    }
}
