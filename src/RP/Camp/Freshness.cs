// Graded freshness: quality, not age. A portion's quality falls linearly
// with its age against its food's keep, from 1 when made to 0 when spent,
// and falls through the bands Fresh, Ageing, Going off and Spoiled.
//
// A portion's stamp is the minute it was made, offset by Epoch and snapped
// down to a sixteenth of its food's keep, so portions made close together
// share a stamp and stack.

using System;
using RP.Items;

namespace RP.Camp
{
    public static class Freshness
    {
        public const int Steps = 16;
        /// <summary>
        /// Stored minutes are offset so that minutes before zero still fit in a uint; stores are
        /// clamped to at least 1, so a stamp is never 0.
        /// </summary>
        public const double Epoch = 1048576d;
        public const float AgeingBelow = 0.66f;
        public const float GoingOffBelow = 0.33f;

        // A game minute as it is stored, offset by Epoch.
        public static uint Stored(double minute)
            => (uint)Math.Max(1d, Math.Min(uint.MaxValue, minute + Epoch));

        public static double MinuteOf(uint stored) => stored - Epoch;

        // How long a food keeps in the state it is in, in minutes.
        public static double Minutes(FoodEntry e, byte fare)
            => e != null ? FoodBook.HoursOf(e, fare) * 60d : 0d;

        // The stamp's grain: a sixteenth of the keep, never under ten minutes.
        public static double Step(FoodEntry e, byte fare)
            => Math.Max(10d, Minutes(e, fare) / Steps);

        public static uint Stamp(double minute, FoodEntry e, byte fare)
        {
            double step = Step(e, fare);
            // Flooring makes a stamp no later than the real minute. With a 75-minute step (Pike
            // raw, 1200 min / 16), minute 100 becomes 1048676 / 75 = 13982.3. That floors to
            // 1048650, which reads back as minute 74.
            double snapped = Math.Floor((minute + Epoch) / step) * step;
            return (uint)Math.Max(1d, Math.Min(uint.MaxValue, snapped));
        }

        // Quality at the given minute, 1 fresh to 0 spent. A food with no
        // keep never ages.
        public static float At(FoodEntry e, byte fare, uint madeAt, double now)
        {
            double life = Minutes(e, fare);
            // This also covers a null entry, since Minutes gives 0 for it.
            if (life <= 0d) return 1f;
            // A stamp later than now counts as age 0, not as extra freshness. Example: life 1200
            // min and age 600 give 0.5, which is Ageing.
            double age = Math.Max(0d, now - MinuteOf(madeAt));
            return (float)Math.Max(0d, Math.Min(1d, 1d - age / life));
        }

        public static float Of(string id, ItemTag tag, double now)
        {
            var e = FoodBook.Of(id);
            // Unknown ids and non-food tags read as fully fresh.
            return e != null && tag.IsFood ? At(e, tag.Fare, tag.MadeAt, now) : 1f;
        }

        public static FreshBand Band(float fresh)
        {
            // The bounds are exclusive below: exactly 0.66 is Fresh and exactly 0.33 is Ageing.
            if (fresh <= 0f) return FreshBand.Spoiled;
            if (fresh < GoingOffBelow) return FreshBand.GoingOff;
            if (fresh < AgeingBelow) return FreshBand.Ageing;
            return FreshBand.Fresh;
        }

        // How much of its hunger value a portion still gives.
        public static float FillShare(float fresh)
        {
            switch (Band(fresh))
            {
                case FreshBand.Fresh: return 1f;
                case FreshBand.Ageing: return 0.9f;
                case FreshBand.GoingOff: return 0.7f;
                // A spoiled portion still fills, at 0.35, though PriceShare gives it nothing.
                default: return 0.35f;
            }
        }

        // How much of its price a portion still fetches; a spent one none.
        public static float PriceShare(float fresh)
        {
            if (fresh <= 0f) return 0f;
            // Price rises linearly from 0.3 to full at the Ageing bound. At 0.33 it is 0.3 + 0.7 x
            // 0.5 = 0.65; from 0.66 up it is 1.
            return 0.3f + 0.7f * Math.Min(1f, fresh / AgeingBelow);
        }

        // A new stamp for a portion whose state changed, keeping the share
        // of its life already spent.
        public static uint Rekept(FoodEntry e, byte fareWas, uint madeAt, byte fareNow, double now)
        {
            double was = Minutes(e, fareWas);
            double life = Minutes(e, fareNow);
            // With no old or new life there is no share to carry, so the portion is stamped as
            // new.
            if (was <= 0d || life <= 0d) return Stamp(now, e, fareNow);
            double spent = Math.Max(0d, Math.Min(1d, (now - MinuteOf(madeAt)) / was));
            // The spent share carries over, not the minutes. A raw Pike half through 1200 min,
            // once smoked (43200 min), is stamped 21600 min back.
            return Stamp(now - spent * life, e, fareNow);
        }

        public static float Spent(string id, ItemTag tag, double now)
            => 1f - Of(id, tag, now);

        // The stamp of something made from ingredients that had spent the
        // given share of their life.
        public static uint MadeFrom(FoodEntry made, byte fare, float spent, double now)
            => Stamp(now - Math.Max(0f, Math.Min(1f, spent)) * Minutes(made, fare), made, fare);

        // Two portions join when they are the same food in the same state and
        // their stamps lie within a step; the joined pile keeps the older stamp.
        public static bool Joins(FoodEntry e, ItemTag a, ItemTag b, out ItemTag joined)
        {
            joined = a;
            if (e == null || !a.IsFood || !b.IsFood || a.Fare != b.Fare || a.WithoutFood() != b.WithoutFood())
                return false;
            double step = Step(e, a.Fare);
            // Half a minute of slack on top of one step. Both tags share a Fare, so one step
            // serves both.
            if (Math.Abs((double)a.MadeAt - (double)b.MadeAt) > step + 0.5)
                return false;
            // The older stamp wins, so a joined pile never reads fresher than its oldest portion.
            joined = a.MadeAt <= b.MadeAt ? a : b;
            return true;
        }
    }
}
