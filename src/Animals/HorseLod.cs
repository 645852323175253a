using System;
using System.Collections.Generic;

namespace Animals
{
    /// <summary>
    /// How a horse is drawn: with its live rig every frame (Smooth), repainted
    /// now and then (Slow), or off its baked sprite sheet (Baked) - and which
    /// horses get the rig and the repaint turns when there isn't room for all.
    /// </summary>
    public static class HorseLod
    {
        //   - Sheets: the horse has a baked sprite sheet to fall back on.
        //   - Least: the lowest level, where only a lead rein, or a ridden or
        //     held horse without a sheet, keeps it in hand.
        //   - InCap: among the nearest the level carries live.
        //   - SinceOwn: seconds since this horse was last seen.
        //   - Settled: the bust is still - see Settled below.
        public struct Facts
        {
            public bool Playing, AlwaysLive, Down, Sheets, Least;
            public bool RiddenHere, LedHere, HeldHere, HeldElsewhere, InCap;
            public float SinceOwn;
            public bool Settled;
        }

        // Smooth stays for a while after the horse stops being seen, and goes
        // to Baked once the linger's over or the horse has settled.
        public enum Mode : byte { Baked, Slow, Smooth }

        public const float LingerLeast   = 0.5f;
        public const float LingerMost    = 4f;
        public const float SlowEvery     = 1f / 12f;

        public const float SlowLongest = 0.25f;

        public const float SettledTurning = 0.1f;        // rad/s of the bust's own - about half a degree a second
        public const float SettledOff     = 1f / 4f;     // of a heading's width either side of it

        /// <summary>
        /// Own wins first. A horse without a sheet has nothing to bake to, so it falls to Slow.
        /// Under LingerLeast it stays Smooth even when settled; from then until LingerMost it stays
        /// Smooth unless settled.
        /// </summary>
        public static Mode Of(in Facts f)
        {
            if (Own(f)) return Mode.Smooth;
            if (!f.Sheets) return Mode.Slow;
            if (f.SinceOwn >= LingerLeast) return f.SinceOwn < LingerMost && !f.Settled ? Mode.Smooth
                                                                                        : Mode.Baked;
            return Mode.Smooth;
        }

        public static bool Own(in Facts f)
        {
            // Any one of these makes the horse Smooth before its sheet or linger are looked at.
            return !f.Playing || f.AlwaysLive || f.Down || InHand(f);
        }

        public static bool InHand(in Facts f)
        {
            // At the lowest level, a ridden or held horse with a sheet lets go of the rig, and so
            // does one held elsewhere.
            if (f.Least) return f.LedHere || (!f.Sheets && (f.RiddenHere || f.HeldHere));

            return f.RiddenHere || f.LedHere || f.HeldHere || (f.HeldElsewhere && f.InCap);
        }

        /// <summary>
        /// Whether the bust is still: hardly turning, its gait fully blended in,
        /// and pointing within a quarter of a heading's width of one of the
        /// headings.
        /// </summary>
        public static bool Settled(float turning, float gaitBlend, float yaw, int headings)
        {
            if (Math.Abs(turning) >= SettledTurning) return false;

            if (gaitBlend < 1f) return false;
            // Keeps the division below from going by zero or by a negative width.
            if (headings <= 0) return false;
            // e counts headings. With 8 headings a width is pi/4, about 0.785 rad, so a yaw of 0.9
            // gives e about 1.146: 0.146 from the nearest heading, so settled.
            double e = yaw / (2 * Math.PI / headings);
            return Math.Abs(e - Math.Round(e)) <= (double)SettledOff;
        }

        // At least one.
        public static int Cap(int life) => Math.Max(1, life);

        /// <summary>
        /// Marks up to `cap` of the horses to swap up, nearest first, a smooth
        /// one counting CapSlack nearer than it is. `chosen` ends up as long as
        /// `far`.
        /// </summary>
        public static void Nearest(IReadOnlyList<float> far, IReadOnlyList<bool> smooth,
                                   int cap, List<bool> chosen)
        {
            chosen.Clear();
            for (int i = 0; i < far.Count; i++) chosen.Add(false);
            // One pick per pass. A cap of 0 or less marks none, and a cap beyond the count stops
            // once none are left. smooth must be at least as long as far.
            for (int k = 0; k < cap; k++)
            {
                int best = -1;
                float score = float.MaxValue;
                for (int i = 0; i < far.Count; i++)
                {
                    if (chosen[i]) continue;
                    // A smooth horse at 5 scores 3.5 and beats a rig-less one at 4. The strict <
                    // leaves ties to the earlier index.
                    float s = far[i] - (smooth[i] ? CapSlack : 0f);
                    if (s < score) { score = s; best = i; }
                }
                if (best < 0) break;
                chosen[best] = true;
            }
        }

        // A smooth one's margin over a rig-less one.
        public const float CapSlack = 1.5f;

        // How many paints this tick may spend on the waiting horses: their share
        // of SlowLongest over dt, and at least one while any are waiting.
        public static int SlowBudget(int waiting, float dt)
        {
            // The 1e-4 keeps a whole-number share from rounding up: 30 waiting at dt 1/30 give 4,
            // not 5. 6 waiting at dt 1/60 give 0.4, so 1. A negative dt counts as 0.
            return waiting > 0 ? Math.Max(1, (int)Math.Ceiling(
                waiting * Math.Max(0f, dt) / SlowLongest - 1e-4)) : 0;
        }

        /// <summary>
        /// The longest waiting of the horses, `budget`'s worth at most, among
        /// those that have waited at least SlowEvery (in, seconds since last
        /// repaint; out, true for the ones to paint). `chosen` ends up as long
        /// as `waited`.
        /// </summary>
        public static void Turns(IReadOnlyList<float> waited, int budget, List<bool> chosen)
        {
            chosen.Clear();
            for (int i = 0; i < waited.Count; i++) chosen.Add(false);
            for (int k = 0; k < budget; k++)
            {
                int best = -1;
                // Starting at SlowEvery means a horse that has waited less is never picked, even
                // with budget left. After the first pick the strict > leaves ties to the earlier
                // index.
                float arrears = SlowEvery;
                for (int i = 0; i < waited.Count; i++)
                    if (!chosen[i] && waited[i] >= arrears
                     && (best < 0 || waited[i] > arrears)) { arrears = waited[i]; best = i; }
                if (best < 0) break;
                chosen[best] = true;
            }
        }

        /// <summary>
        /// Whether a Slow horse paints this tick: its turn, or coming into view.
        /// </summary>
        public static bool SlowPaints(bool itsTurn, bool comingIntoView) =>
            itsTurn || comingIntoView;
    }
}
