using System;
using System.Collections.Generic;

namespace Law
{
    // Every tunable of the law, in one serializable asset. Times are in seconds of game time.
    [System.Serializable]
    public sealed class LawTuning
    {
        // --- heat: what the place will put up with ---
        public float maxHeat = 10f;
        /// <summary>
        /// At 0.02 a second, heat at wantedHeat 3 fades to zero in 150 s, and full heat of 10 in
        /// 500 s.
        /// </summary>
        public float heatDecay = 0.02f;          // points lost per second
        public float wantedHeat = 3f;            // at or above this, wanted

        // --- fine: what you still owe ---
        public int wantedFine = 30;              // at or above this, wanted
        /// <summary>
        /// One theft's fine of 40 falls under wantedFine 30 after eleven minutes.
        /// </summary>
        public float fineForgetPerMinute = 1f;   // a denar a minute, so being wanted is never eternal
        public int maxFine = 500;                // the fine never exceeds this

        // --- repetition ---
        public float warningsKept = 600f;        // ten minutes: past this the warnings are forgotten
        public int warningsToOrder = 2;          // warnings after which the law opens on an order

        // --- being in the act ---
        public float inTheAct = 4f;              // four seconds after the last blow
        public float violentFor = 120f;          // two minutes of "violent" after a blow
        public float yieldHolds = 20f;
        public float accidentsKept = 15f;        // and the shots that stand with them
        public float settledGrace = 180f;

        // --- the ladder's clocks ---
        public float noticeTime = 1f;
        public float warnTime = 8f;
        public float orderTime = 6f;
        public float threatenTime = 4f;
        public float arrestTime = 12f;           // before the NPC gives up or fights
        public float watchTime = 15f;            // how long a non-enforcer watches after calling for help
        public float complyHold = 1f;
        public float lostAfter = 6f;

        public float heavy = 0.3f;               // damage share at which a blow counts as heavy
        public float fightRemembered = 30f;
    }

    // One character's standing with the law. Every time is absolute game time; negative
    // infinity means "never".
    [System.Serializable]
    public sealed class LawRecord
    {
        public float heat;
        public float heatAt;
        public int fine;
        public float fineAt;
        public Offence worst;                    // worst offence still standing
        public Offence last;
        public float lastAt = float.NegativeInfinity;
        public int warnings;
        public float warnedAt = float.NegativeInfinity;
        public float violentAt = float.NegativeInfinity;
        public float yieldedAt = float.NegativeInfinity;
        public int accidents;
        public float accidentAt = float.NegativeInfinity;
        public float settledAt = float.NegativeInfinity;
        public float struckAt = float.NegativeInfinity;
        public int shots;
        public float shotAt = float.NegativeInfinity;
        public int lastShot;

        /// <summary>
        /// Heat is stored as a value at heatAt and decayed on read, and a now before heatAt decays
        /// nothing. Heat 5 set at 100 reads 3 at 200.
        /// </summary>
        public float HeatNow(float now, LawTuning t)
            => Math.Max(0f, heat - t.heatDecay * Math.Max(0f, now - heatAt));

        /// <summary>
        /// The forgotten amount is truncated. Owing 40, after 90 s the 1.5 forgotten becomes 1,
        /// leaving 39.
        /// </summary>
        public int FineNow(float now, LawTuning t)
            => Math.Max(0, fine - (int)(t.fineForgetPerMinute * Math.Max(0f, now - fineAt) / 60f));

        /// <summary>
        /// Warnings are forgotten all at once, warningsKept after the latest one, not one by one.
        /// </summary>
        public int WarningsNow(float now, LawTuning t)
            => now - warnedAt > t.warningsKept ? 0 : warnings;

        public int AccidentsNow(float now, LawTuning t)
            => now - accidentAt > t.accidentsKept ? 0 : accidents;

        /// <summary>
        /// Shots share the accidents' retention window.
        /// </summary>
        public int ShotsNow(float now, LawTuning t)
            => now - shotAt > t.accidentsKept ? 0 : shots;

        /// <summary>
        /// For settledGrace after a payment nobody is wanted, whatever stands. settledAt starts at
        /// negative infinity, so there is no grace until a first payment.
        /// </summary>
        public bool Wanted(float now, LawTuning t)
            => now - settledAt > t.settledGrace && (HeatNow(now, t) >= t.wantedHeat || FineNow(now, t) >= t.wantedFine);

        // Someone who was just using a weapon.
        public bool Violent(float now, LawTuning t) => now - violentAt < t.violentFor;

        public bool InTheAct(float now, LawTuning t) => now - struckAt < t.inTheAct;

        public bool Yielded(float now, LawTuning t) => now - yieldedAt < t.yieldHolds;

        // A record with nothing standing in it.
        public bool Clean(float now, LawTuning t)
            => HeatNow(now, t) <= 0f && FineNow(now, t) <= 0 && WarningsNow(now, t) == 0 && !Violent(now, t);

        // The worst offence the record still holds right now.
        public Offence Known(float now, LawTuning t)
            => HeatNow(now, t) > 0f || FineNow(now, t) > 0 ? worst : Offence.None;
    }

    // A record per offender. Retention is bounded by `Sweep`: forgotten characters are removed
    // rather than left beside the live records.
    public sealed class LawBook<TKey> where TKey : class
    {
        private readonly Dictionary<TKey, LawRecord> _records = new Dictionary<TKey, LawRecord>();
        private readonly List<TKey> _sweep = new List<TKey>();

        public LawTuning Tuning { get; set; }

        public LawBook(LawTuning tuning = null)
        {
            Tuning = tuning ?? new LawTuning();
        }

        public int Count => _records.Count;

        /// <summary>
        /// Find never creates a record. Read-only queries use it, so asking does not grow the book.
        /// </summary>
        public LawRecord Find(TKey who) => who == null ? null : _records.TryGetValue(who, out var r) ? r : null;

        // A record is CREATED only when something is to be written in it.
        public LawRecord Of(TKey who)
        {
            if (who == null) return null;
            if (!_records.TryGetValue(who, out var r)) _records[who] = r = new LawRecord();
            return r;
        }

        public float Heat(TKey who, float now)
        {
            var r = Find(who);
            return r?.HeatNow(now, Tuning) ?? 0f;
        }

        public bool Wanted(TKey who, float now)
        {
            var r = Find(who);
            return r != null && r.Wanted(now, Tuning);
        }

        public void AddHeat(TKey who, float amount, float now)
        {
            if (who == null || amount == 0f) return;
            var r = Of(who);
            // Decay is folded in before heatAt moves to now. A negative amount lowers heat, but
            // never below zero.
            r.heat = Clamp(r.HeatNow(now, Tuning) + amount, 0f, Tuning.maxHeat);
            r.heatAt = now;
        }

        // Commit one charge.
        public LawRecord Commit(TKey who, Offence offence, float now, int extraFine = 0)
        {
            if (who == null || offence == Offence.None) return null;
            var r = Of(who);
            var known = r.Known(now, Tuning);
            AddHeat(who, Offences.Heat(offence), now);
            // The sum is taken in long so a large extraFine cannot overflow. A negative extraFine
            // adds nothing, and a negative maxFine caps the fine at zero.
            long total = (long)r.FineNow(now, Tuning) + Offences.Fine(offence) + Math.Max(0, extraFine);
            r.fine = (int)Math.Min(total, Math.Max(0, Tuning.maxFine));
            r.fineAt = now;
            r.worst = known == Offence.None ? offence : Offences.Worse(r.worst, offence);
            r.last = offence;
            r.lastAt = now;
            if (Offences.Violent(offence))
            {
                r.violentAt = now;
                r.yieldedAt = float.NegativeInfinity;  // a violent deed cancels any yielding
            }
            if (offence == Offence.Assault || offence == Offence.Murder)
                r.struckAt = now;
            return r;
        }

        // A blow being swung now.
        public void Struck(TKey who, float now)
        {
            if (who == null) return;
            var r = Of(who);
            r.violentAt = now;
            r.struckAt = now;
            r.yieldedAt = float.NegativeInfinity;
        }

        public void Warned(TKey who, float now)
        {
            if (who == null) return;
            var r = Of(who);
            // Counted from the warnings still standing, so a lapsed count restarts at 1.
            r.warnings = r.WarningsNow(now, Tuning) + 1;
            r.warnedAt = now;
        }

        public int Accident(TKey who, float now)
        {
            if (who == null) return 0;
            var r = Of(who);
            // As with warnings, a lapsed count restarts at 1. The return is the new standing
            // count.
            r.accidents = r.AccidentsNow(now, Tuning) + 1;
            r.accidentAt = now;
            return r.accidents;
        }

        // Counts a shot and returns the shots standing; the same nonzero shot id is counted once.
        public int ShotPast(TKey who, float now, int shot = 0)
        {
            if (who == null) return 0;
            var r = Of(who);
            int standing = r.ShotsNow(now, Tuning);
            // A repeat of the last nonzero id is ignored only while shots still stand. Id 0 always
            // counts.
            if (shot != 0 && shot == r.lastShot && standing > 0) return standing;
            r.shots = standing + 1;
            r.shotAt = now;
            r.lastShot = shot;
            return r.shots;
        }

        public void Yield(TKey who, float now)
        {
            if (who != null) Of(who).yieldedAt = now;
        }

        public void Unyield(TKey who)
        {
            var r = Find(who);
            if (r != null) r.yieldedAt = float.NegativeInfinity;
        }

        // Paying takes the fine off first; what is still owed is returned. Paying in full also
        // clears the heat and the violence.
        public int Paid(TKey who, int denars, float now)
        {
            var r = Find(who);
            // Paying with no record creates none and reports nothing owed.
            if (r == null) return 0;
            // Overpayment is not kept as credit, because the fine floors at zero. A partial
            // payment still ends any yield and starts the settled grace.
            int left = r.FineNow(now, Tuning) - Math.Max(0, denars);
            r.fine = Math.Max(0, left);
            r.fineAt = now;
            r.yieldedAt = float.NegativeInfinity;
            r.settledAt = now;
            if (left <= 0)
            {
                r.heat = 0f;
                r.heatAt = now;
                r.violentAt = float.NegativeInfinity;
                r.struckAt = float.NegativeInfinity;
                r.worst = Offence.None;
            }
            return Math.Max(0, left);
        }

        // Forget the offender's record entirely.
        public void Pardon(TKey who)
        {
            if (who != null) _records.Remove(who);
        }

        public void Clear()
        {
            _records.Clear();
        }

        // Bound retention: a character who is gone, or with nothing standing in their record,
        // is forgotten.
        public void Sweep(float now, Func<TKey, bool> gone = null)
        {
            _sweep.Clear();
            // Keys are gathered first and removed afterwards, since removing from a Dictionary
            // while enumerating it throws.
            foreach (var kv in _records)
                if ((gone != null && gone(kv.Key)) || kv.Value.Clean(now, Tuning))
                    _sweep.Add(kv.Key);
            foreach (var k in _sweep) _records.Remove(k);
            _sweep.Clear();
        }

        public IEnumerable<KeyValuePair<TKey, LawRecord>> All => _records;

        // The rung an encounter may OPEN on, given what the law already knows of this
        // character. Only the law acts off a record.
        public Rung Opening(TKey who, Offence offence, bool lawman, float now)
        {
            var rung = Offences.Opening(offence, lawman);
            var r = Find(who);
            if (!lawman || r == null) return rung;
            // Each check only raises the rung, so their order does not matter. A wanted character
            // is met at Arrest or higher, and a violent one at Threaten or higher.
            if (r.WarningsNow(now, Tuning) >= Tuning.warningsToOrder && rung < Rung.Order) rung = Rung.Order;
            if (r.Wanted(now, Tuning) && rung < Rung.Arrest) rung = Rung.Arrest;
            if (r.Violent(now, Tuning) && rung < Rung.Threaten) rung = Rung.Threaten;
            return rung;
        }

        private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
