using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Net.Wire.Sim
{
    /// <summary>
    /// A fixed-bucket histogram over non-negative values (the rig doesn't need more than float
    /// error and byte rates): buckets of equal width up to a cap, with one overflow bucket, so a
    /// million samples cost a few kilobytes and percentiles come out to within a bucket width.
    /// </summary>
    public sealed class SimHistogram
    {
        /// <summary>
        /// This holds bins plus one slots, and the last index is the overflow bucket.
        /// </summary>
        private readonly long[] _bins;
        private readonly float _width;

        /// <summary>Samples added.</summary>
        public long Count { get; private set; }
        /// <summary>Sum of samples, for the mean.</summary>
        public double Sum { get; private set; }
        /// <summary>Largest sample seen.</summary>
        public float Max { get; private set; }

        /// <summary>Buckets of `width` up to `width * bins`, then one overflow bucket.</summary>
        public SimHistogram(float width, int bins)
        {
            // Written as !(width > 0f) so a NaN width is rejected too, which width <= 0f would let
            // through.
            if (!(width > 0f) || bins < 1) throw new ArgumentOutOfRangeException(nameof(width));
            _width = width;
            _bins = new long[bins + 1];
        }

        /// <summary>Bucket width.</summary>
        public float Width { get { return _width; } }
        /// <summary>Mean of the samples, 0 when empty.</summary>
        public double Mean { get { return Count == 0 ? 0.0 : Sum / Count; } }

        /// <summary>Adds one sample. NaN is dropped, negatives go to the first bucket.</summary>
        public void Add(float v)
        {
            // NaN touches nothing, including Count. Positive infinity lands in the overflow bucket
            // and makes Sum and Max infinite.
            if (float.IsNaN(v)) return;
            // The clamped value is what enters Sum, so negatives pull the mean toward 0 rather
            // than below it.
            if (v < 0) v = 0;
            // The value is compared to the cap before dividing, so a huge sample can't overflow
            // the int cast. With width 0.002 and 1500 bins the cap is 3.0, so 0.0035 goes to
            // bucket 1 and 3.0 or more goes to bucket 1500.
            int i = v >= _width * (_bins.Length - 1) ? _bins.Length - 1 : (int)(v / _width);
            _bins[i]++;
            Count++;
            Sum += v;
            if (v > Max) Max = v;
        }

        /// <summary>
        /// The value at or below which `p` (0..1) of the samples fall, at bucket resolution (the
        /// bucket's upper edge; the overflow bucket reports Max). 0 when empty.
        /// </summary>
        public float Percentile(double p)
        {
            if (Count == 0) return 0f;
            // p is clamped to 0..1 and turned into a 1-based rank. With Count 200 and p 0.99 the
            // target is the 198th sample, and p 0 still asks for the first.
            long target = (long)Math.Ceiling(Math.Max(0.0, Math.Min(1.0, p)) * Count);
            if (target < 1) target = 1;
            long sum = 0;
            for (int i = 0; i < _bins.Length; i++)
            {
                sum += _bins[i];
                // The upper edge is capped by Max. A lone sample of 0.0031 in bucket 1 reports
                // 0.0031, not 0.004.
                if (sum >= target) return i == _bins.Length - 1 ? Max : Math.Min(Max, (i + 1) * _width);
            }
            return Max;
        }

        /// <summary>The share of samples at or above `v`, at bucket resolution.</summary>
        public double ShareAbove(float v)
        {
            if (Count == 0) return 0.0;
            // Counting starts at the bucket after the one v falls in, so samples sharing v's
            // bucket are not counted. With width 0.5, v 1.2 sits in bucket 2 and counting starts
            // at bucket 3. A v at or past the cap counts only the overflow bucket.
            int start = v >= _width * (_bins.Length - 1) ? _bins.Length - 1 : (int)(v / _width) + 1;
            long n = 0;
            for (int i = start; i < _bins.Length; i++) n += _bins[i];
            return (double)n / Count;
        }

        /// <summary>Forgets every sample.</summary>
        public void Clear()
        {
            // The bucket count and width survive a Clear, and only the samples go.
            Array.Clear(_bins, 0, _bins.Length);
            Count = 0;
            Sum = 0.0;
            Max = 0f;
        }
    }

    /// <summary>
    /// One soak run's shape: the bot population on its loop, the impairment it plays through,
    /// the world it has to make sense of, and the faults to survive mid-run. The same config on
    /// the same machine runs the same number of ticks and produces the same report body; only
    /// the wall-clock and allocation lines vary with the machine.
    /// </summary>
    public sealed class SoakConfig
    {
        /// <summary>Bot count.</summary>
        public int Bots = 24;
        /// <summary>Simulated seconds to run (plus the warm-up before accounting starts).</summary>
        public double Seconds = 60.0;
        /// <summary>Seed for every random choice in the run.</summary>
        public int Seed = 7;
        /// <summary>Network shape (defaulted to a bad but playable link: 200 ± 30 ms, 3% loss).</summary>
        public NetConditions Net = new NetConditions { RttMs = 200, JitterMs = 30, LossPct = 3f, DupPct = 1f };
        /// <summary>Client frame rate (the game renders at display rate; 60 is the common case).</summary>
        public int ClientHz = 60;
        /// <summary>World shape.</summary>
        public SimWorldConfig World = new SimWorldConfig();
        /// <summary>Bot behavior overrides (null takes the defaults).</summary>
        public SimBotConfig Bot;
        /// <summary>Warm-up before any measurement, so the startup convergence isn't the soak's number.</summary>
        public double WarmupSeconds = 4.0;
        /// <summary>Seconds into the run at which new players join (infinity disables it).</summary>
        public double LateJoinAt = double.PositiveInfinity;
        /// <summary>How many players join late.</summary>
        public int LateJoiners = 1;
        /// <summary>How many bots cheat (the first bots).</summary>
        public int Cheaters = 0;
        /// <summary>The cheat: reported move speed as a multiple of the legal one (2 is an unambiguous cheat).</summary>
        public float CheatFactor = 2f;
        /// <summary>Seconds into the run at which the burst-loss window opens (infinity disables it).</summary>
        public double BurstAt = double.PositiveInfinity;
        /// <summary>How long the burst lasts.</summary>
        public double BurstSeconds = 2.0;
        /// <summary>Loss percentage during the burst window.</summary>
        public float BurstLossPct = 30f;
        /// <summary>Quiet seconds given over to convergence checking before the end (channels drain, orphans appear or not).</summary>
        public double QuietSeconds = 4.0;
        /// <summary>Interval in seconds between rejoins.</summary>
        public double RejoinEvery;
        /// <summary>
        /// Seconds into the run after which a rejoin is no longer started, so the quiet window at
        /// the end gets a full period to measure (infinity disables the cutoff).
        /// </summary>
        public double RejoinUntil = double.PositiveInfinity;
        /// <summary>Bots packed into the tavern for the crowd subphase (0 disables it).</summary>
        public int CrowdBots = 4;
        /// <summary>Seconds given the gathering to settle before the contact rates are measured.</summary>
        public double CrowdSettleSeconds = 6.0;
        /// <summary>
        /// Whether the crowd count only starts once every bot's reliable channel has nothing
        /// outstanding (sustained impairment has no settle point, and the number would mean the
        /// loss's backlog).
        /// </summary>
        public bool CrowdCountWhenDrained = true;

        /// <summary>Sampled for error once every this many sim ticks.</summary>
        public int SampleEvery = 3;
        /// <summary>The error series' resolution in seconds (the CSV sampler reads at this rate).</summary>
        public double SeriesStep = 1.0 / 10;
        /// <summary>Error above this is "bad" for the recovery measurements.</summary>
        public float BadError = 0.05f;
        /// <summary>Seconds given over to each burst's settling before recovery is measured in it.</summary>
        public double BurstSettleSeconds = 1.5;
        /// <summary>The nearest tier's outer radius (the selector's unit is max(width, height)).</summary>
        public float NearTier = 12f;
        /// <summary>The middle tier's outer radius; beyond it the far tier renders.</summary>
        public float MidTier = 22f;
        /// <summary>
        /// Ticks around a jump's render time the jump-window samples are excluded from the jump
        /// slice and labeled instead (spec), poses are snapped across a jump and the certain
        /// state change arrives with the next tick's render time rather than right at it.
        /// </summary>
        public double JumpWindowTicks = 10.0;
        /// <summary>Arm the per-frame allocation ledger after this long (NaN: the warm-up).</summary>
        public double AllocFrom = double.NaN;
        /// <summary>
        /// Observer bots layered over the connecting ones: idle clients that never move and never
        /// judge, present so the send work competes with the load axes (spec: several bots watching
        /// still entities, so delta encoding competes honestly). The crowd's bots are counted
        /// separately because they reconnect as they go.
        /// </summary>
        public int Observers = 6;
        /// <summary>Whether the per-frame allocations are measured.</summary>
        public bool MeasureAllocations = true;
    }

    /// <summary>
    /// Everything one soak run measured, plus a printable report whose every byte is a function
    /// of the seed and the config (the precondition of the baseline mode): the time axes are sim
    /// ticks, never clocks. The wall-clock and allocation lines are the only machine-dependent
    /// parts and the report keeps them marked as such.
    /// </summary>
    public sealed class SoakReport
    {
        /// <summary>The number of interest tiers the report carries histograms for.</summary>
        public const int Tiers = 3;

        /// <summary>Per-tier error over moving sampled views, with the tier's rendered rate alongside for the cost/quality axis.</summary>
        public readonly SimHistogram[] Error = new SimHistogram[] { new SimHistogram(0.002f, 1500), new SimHistogram(0.002f, 1500), new SimHistogram(0.002f, 1500) };
        /// <summary>Moving sampled views per tier (the error histograms' counts).</summary>
        public readonly long[] Samples = new long[3];
        /// <summary>Moving views currently extrapolating (dead reckoning in effect at the sampled instant), per tier.</summary>
        public readonly long[] Extrapolated = new long[3];
        /// <summary>Moving views at a sample instant, per tier (the eligible population behind the extrapolated shares).</summary>
        public readonly long[] MovingSamples = new long[3];
        /// <summary>Players' rendering error over moving samples.</summary>
        public readonly SimHistogram PlayerError = new SimHistogram(0.002f, 1500);
        /// <summary>Every other moving view's (the split the spec's success criteria want: the player's tight, the rest the buffer's price).</summary>
        public readonly SimHistogram WorldError = new SimHistogram(0.002f, 1500);
        /// <summary>Moving player samples, and those of them extrapolating.</summary>
        public long PlayerMoving, PlayerExtrapolated;
        /// <summary>Moving world samples, and those of them extrapolating.</summary>
        public long WorldMoving, WorldExtrapolated;
        /// <summary>Moving views during burst windows and their settle, for the recovery shape alongside the ticks-to-converge measure.</summary>
        public readonly SimHistogram BurstError = new SimHistogram(0.002f, 1500);
        /// <summary>Views still inside the pre-spawn hold at the end (never had truth; excluded from every error bar).</summary>
        public long PreSpawnHolds;
        /// <summary>Samples inside jump windows (labeled, excluded from the jump slice's p99; their own p99 is reported).</summary>
        public long JumpWindowSamples;
        /// <summary>Samples with no truth and no excuse (the divergence signal; zero in every honest run).</summary>
        public long NoTruth;
        /// <summary>Samples of views the server had despawned but this bot hadn't removed.</summary>
        public long Lingering;
        /// <summary>Truth lost more than the interest grace earlier: the buffer wrongly blamed (a divergence signal, reported).</summary>
        public long BeyondInterest;
        /// <summary>Hitch events over the run.</summary>
        public long Hitches;
        /// <summary>Moving samples whose previous moving sample was the immediately preceding client frame (the hitch denominator: the same clock the histogram's speeds use).</summary>
        public long SmoothFrames;
        /// <summary>The speed error, in units per second, the hitch measure uses.</summary>
        public const float HitchSpeedError = 1.5f;
        /// <summary>Go backwards in render time (must be zero).</summary>
        public long RenderBackwards;
        /// <summary>Download bytes per second over the whole run, mean and max across bots.</summary>
        public double DownMean, DownMax;
        /// <summary>Upload bytes per second over the whole run, mean and max across bots.</summary>
        public double UpMean, UpMax;
        /// <summary>Messages per second per bot, down and up, mean across the run.</summary>
        public double DownMessagesMean, UpMessagesMean;
        /// <summary>Largest snapshot observed across the whole run (payload bytes).</summary>
        public int MaxSnapshotBytes;
        /// <summary>Share of snapshots that hit the budget cap at least once.</summary>
        public double BudgetLimitedShare;
        /// <summary>Mean snapshot payload bytes (drops with the interest filter and the budget).</summary>
        public double SnapshotBytesMean;
        /// <summary>Per late joiner, seconds from join to convergence.</summary>
        public readonly List<double> LateJoinConverge = new List<double>();
        /// <summary>How many late joiners connected during the run.</summary>
        public int LateJoinersAdded;
        /// <summary>Late joins that never converged over the run (must be zero).</summary>
        public int LateJoinsNotConverged;
        /// <summary>Worst rejoin time (each bot that left once reconnects at its old id with a fresh baseline).</summary>
        public double RejoinConvergeMax = double.NaN;
        /// <summary>How many rejoin events fired.</summary>
        public int Rejoins;
        /// <summary>Rejoin events that never converged by the end.</summary>
        public int RejoinsNotConverged;
        /// <summary>Seconds after the burst's settle until sampled error is back under the bar, near tier.</summary>
        public double BurstRecovery = double.NaN;
        /// <summary>The same measured over every tier's sampled views.</summary>
        public double BurstRecoveryAll = double.NaN;
        /// <summary>Share of in-run samples at or above the bad error, tier 0 (the steady-state number).</summary>
        public double SteadyBadShare;
        /// <summary>Share of in-run samples at or above the bad error over every tier's sampled views.</summary>
        public double SteadyBadShareAll;
        /// <summary>Share of burst samples at or above the bad error (should be near zero; the drain limit shows here).</summary>
        public double BurstBadShare;
        /// <summary>Bot pairs within 6 units in the crowd subphase.</summary>
        public int CrowdPairs;
        /// <summary>How many of the bots that were crowded when counting began (each counted bot is its looper's only bot, so each is alone in its own world until it crosses into another bot's).</summary>
        public int CrowdBotsCounted;
        /// <summary>Simulated seconds the contact measure was open per counted bot.</summary>
        public double CrowdCountedSeconds;
        /// <summary>Pairs within the 4-unit close radius.</summary>
        public int ClosePairs;
        /// <summary>Crowd pairs per second, mean and min.</summary>
        public double CrowdRateMean = double.NaN, CrowdRateMin = double.NaN;
        /// <summary>Close pairs per second.</summary>
        public double CloseRateMean = double.NaN, CloseRateMin = double.NaN;
        /// <summary>Share of crowd-window ticks the impairment's send/receive budget cut.</summary>
        public double CrowdBudgetLimitedShare;
        /// <summary>Views checked at the end of the run and after convergence, and spawn-set mismatches among them (should be zero).</summary>
        public int ViewsChecked;
        /// <summary>
        /// Printed alongside Ghosts and Missing in the views line of the report.
        /// </summary>
        public int SpawnSetMismatches;
        /// <summary>View-vs-truth divergences: client holds an entity the world doesn't.</summary>
        public int Ghosts;
        /// <summary>View-vs-truth divergences: world has an entity the client doesn't.</summary>
        public int Missing;
        /// <summary>Bots whose bag contents differ from the world's — must be zero.</summary>
        public int BagMismatches;
        /// <summary>Bots whose chest contents differ — must be zero.</summary>
        public int ChestMismatches;
        /// <summary>Fixture mismatches (must be zero).</summary>
        public int FixtureMismatches;
        /// <summary>Orphans left at the end of the run or after convergence (must be zero).</summary>
        public int OrphansLeft;
        /// <summary>Requests still pending at the end of the run or after convergence (must settle by convergence).</summary>
        public int PendingRequests;
        /// <summary>Overlays still applied at the end of the run or after convergence (must settle by convergence).</summary>
        public int OverlaysLeft;
        /// <summary>Fixture events observed out of order (must be zero).</summary>
        public long FixtureOrderErrors;
        /// <summary>Requests still pending when convergence was checked.</summary>
        public int UnsettledRequests;
        /// <summary>Events bots saw on entities they'd already removed (must be zero in a healthy run; the tracker's own counter).</summary>
        public long StaleChestEvents;
        /// <summary>Events of unknown kinds from the sim's own catalog (must be zero).</summary>
        public long UnknownEvents;
        /// <summary>Coins bots saw taken whose bags got no +1 matching change record in the same batch, and the reverse — a count difference both ways (must be zero).</summary>
        public long ConservationErrors;
        /// <summary>States checked against the expected ones, those that differed, and those missing.</summary>
        public int StatesChecked, StateMismatches, StatesMissing;
        /// <summary>Bots live at the end, and connections that ended unexpectedly during the run.</summary>
        public int LiveBots, UnexpectedEnds;
        /// <summary>Records the catalog codecs declined across all bots (must be zero: the sim only writes its own kinds).</summary>
        public long SkippedRecords;
        /// <summary>Spawns re-announced for a living entity and ignored (the allowed skew made good on).</summary>
        public long DuplicateSpawns;
        /// <summary>Despawns (and implied removals) naming an unknown id.</summary>
        public long UnknownDespawns;
        /// <summary>Client requests sent (events, chest taps, jump requests).</summary>
        public long RequestsSent;
        /// <summary>Granted replies received.</summary>
        public long Granted;
        /// <summary>Denied replies received.</summary>
        public long Denied;
        /// <summary>Requests that never received a reply (must be zero: replies always come).</summary>
        public long TimedOut;
        /// <summary>Late replies (after the ten-second lifetime) the client ignored; the counter behind the spec's "ignored both by seq and by tick".</summary>
        public long LateReplies;
        /// <summary>Requests settled.</summary>
        public long Settled;
        /// <summary>Overlay rollbacks on timeout (expected nonzero when the lifetime is exercised, see the timeout phase).</summary>
        public long Reverts;
        /// <summary>Request events the server handled (should equal requests the client sent, minus those from bots ended mid-flight).</summary>
        public long ServerRequests;
        /// <summary>Legal corrections the verdict applications changed (honest bots only: the catalog can't issue one; what the overlay absorbs).</summary>
        public long HonestCorrections;
        /// <summary>Corrections applied to the cheater bots (the server's truth adopted into their scripted state).</summary>
        public long CheaterCorrections;
        /// <summary>Abuse reports the server raised (cheaters probing past two refusals).</summary>
        public long Reports;
        /// <summary>Endpoint and in-flight/orphan populations, early against late in the run (the soak's growth axis; should stay flat).</summary>
        public int EndpointsEarly, EndpointsLate, InFlightEarly, InFlightLate, OrphansEarly, OrphansLate, TrackedEarly, TrackedLate, PendingEarly, PendingLate;
        /// <summary>Frames observed after warm-up, bytes allocated over them, and frames that allocated, for the server and the bots.</summary>
        public long ServerFrames;
        public long BotFrames;
        /// <summary>
        /// These are byte totals. The per-frame properties below divide them by the frame counts
        /// and return 0 when no frame was counted.
        /// </summary>
        public long ServerAllocated;
        public long BotAllocated;
        public long ServerAllocatingFrames;
        public long BotAllocatingFrames;
        /// <summary>World churn totals over the run (plus the fixture flips).</summary>
        public SimWorldStats World;
        /// <summary>Entities in the end world, bots connected at the end.</summary>
        public int Entities, Bots;
        /// <summary>Simulated seconds, wall-clock seconds, and the smoothness tallies (second differences of position over the whole run, projected; the bar: rms and p99 per second squared within half the amplitude at the same cadence).</summary>
        public double Seconds, RealSeconds;
        /// <summary>
        /// The report prints the square root of this as the jerk rms, so it must hold a mean of
        /// squares, not a running sum. TruthJerkSquares is printed the same way.
        /// </summary>
        public double JerkSquares;
        /// <summary>Same measures of the truth positions from the same samples (the comparison numbers for the same formulas).</summary>
        public double TruthJerkSquares;
        /// <summary>Move speed error across the whole run (the rubber-banding axis) and the smoothness axes' tallies.</summary>
        public readonly SimHistogram SpeedError = new SimHistogram(0.01f, 2000);
        /// <summary>
        /// Acceleration buckets are 0.5 wide up to 1000 u/s², and jerk buckets are 10 wide up to
        /// 40000 u/s³. Each truth histogram has its twin's width, so the two p99s are read at the
        /// same resolution.
        /// </summary>
        public readonly SimHistogram Accel = new SimHistogram(0.5f, 2000);
        public readonly SimHistogram TruthAccel = new SimHistogram(0.5f, 2000);
        public readonly SimHistogram Jerk = new SimHistogram(10f, 4000);
        public readonly SimHistogram TruthJerk = new SimHistogram(10f, 4000);
        /// <summary>The clock error per sampled view, in milliseconds.</summary>
        public readonly SimHistogram ClockError = new SimHistogram(0.1f, 5000);
        /// <summary>The worst views seen, kept so a field regression names its worst views (the numbers at the worst sample).</summary>
        public readonly Worst[] Worsts = new Worst[6];
        /// <summary>Samples of the states that differed, as text.</summary>
        public readonly List<string> StateMismatchSamples = new List<string>();
        /// <summary>One human-readable reason per connection that ended unexpectedly during the run (the SLO's per-bot axis): a Wire.ClientClosed reason names the client's closed frame (Abandon, ChannelStalled, ProtocolError; the closed-frame work's whole point is which cause this names), and any other reason carries the transport's error text. `UnexpectedEnds` counts these; they are the forensic detail the bare count loses.</summary>
        public readonly List<string> EndReasons = new List<string>();
        /// <summary>Server-side leaves and errors, and the bots' handler errors.</summary>
        public long ServerLeft, ServerProtocolErrors, ServerOtherLeaves, ServerHandlerErrors, BotHandlerErrors;
        public string WorstText()
        {
            // Sorting a copy leaves Worsts in slot order, which Consider relies on only through
            // index.
            var sorted = new List<Worst>(Worsts);
            sorted.Sort((a, b) => b.Error.CompareTo(a.Error));
            var sb = new StringBuilder();
            foreach (var w in sorted)
            {
                // Unfilled slots keep the default Error of 0 and are skipped, so fewer than six
                // lines can print.
                if (w.Error <= 0f) continue;
                sb.AppendLine("    " + w.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// One worst-view record.
        /// </summary>
        public struct Worst
        {
            public float Error;
            public string Bot;
            public uint Id;
            public SimRole Role;
            public int Tier;
            public double Now, RenderTick, SpawnTick, LastJump;
            public Vector2 Shown, Truth, TruthVel;
            public bool Extrapolated, Snapped;
            public override string ToString()
            {
                // Numbers are formatted with the invariant culture so the report text doesn't
                // change with the machine's locale.
                return Error.ToString("0.000", CultureInfo.InvariantCulture) + " u " + Role + " #" + Id + " tier " + Tier +
                    " for " + Bot + " at " + Now.ToString("0.000", CultureInfo.InvariantCulture) + " s, " +
                    "render " + RenderTick.ToString("0.00", CultureInfo.InvariantCulture) +
                    " (spawn " + SpawnTick + ", jump " + LastJump.ToString("0.0", CultureInfo.InvariantCulture) + "): " +
                    "shown " + Shown + " truth " + Truth + " v " + TruthVel +
                    (Extrapolated ? " extrapolated" : "") + (Snapped ? " snapped" : "");
            }
        }

        /// <summary>The smallest error the worst slots hold (a candidate not past it is skipped without string work).</summary>
        public float WorstFloor;

        /// <summary>
        /// Records a candidate worst view: updates the slot already holding this view, or replaces
        /// the smallest slot when this one is larger, then refreshes the floor.
        /// </summary>
        internal void Consider(in Worst w)
        {
            // A view is keyed by Id and Bot together, so the same entity seen by two bots can hold
            // two slots.
            int small = -1;
            float smallError = float.MaxValue;
            for (int i = 0; i < Worsts.Length; i++)
            {
                if (Worsts[i].Id == w.Id && Worsts[i].Bot == w.Bot)
                {
                    // A smaller error for a view already held changes nothing and returns before
                    // the floor refresh.
                    if (w.Error > Worsts[i].Error) Worsts[i] = w;
                    return;
                }
                if (Worsts[i].Error < smallError) { smallError = Worsts[i].Error; small = i; }
            }
            // A candidate must be strictly larger than the smallest slot, so a tie keeps the
            // earlier view. Empty slots hold 0, so they fill first.
            if (w.Error > smallError) Worsts[small] = w;
            // The floor stays 0 while any slot is empty, so every positive candidate gets through
            // until all six are filled.
            WorstFloor = float.MaxValue;
            for (int i = 0; i < Worsts.Length; i++)
            {
                if (Worsts[i].Error < WorstFloor) WorstFloor = Worsts[i].Error;
            }
        }

        /// <summary>Share of moving sampled views extrapolating at the instant, per tier.</summary>
        public double ExtrapolatedShare(int tier)
        {
            // With no moving samples this returns 0 rather than NaN.
            return MovingSamples[tier] == 0 ? 0.0 : (double)Extrapolated[tier] / MovingSamples[tier];
        }

        /// <summary>Server bytes allocated per frame after warm-up.</summary>
        public double ServerBytesPerFrame { get { return ServerFrames == 0 ? 0.0 : (double)ServerAllocated / ServerFrames; } }
        /// <summary>Same for the bots.</summary>
        public double BotBytesPerFrame { get { return BotFrames == 0 ? 0.0 : (double)BotAllocated / BotFrames; } }

        /// <summary>
        /// Every number goes through the invariant culture. Fields still at their NaN default, such
        /// as RejoinConvergeMax or BurstRecovery, print as "NaN".
        /// </summary>
        private static string F(double v, string fmt = "0.000") { return v.ToString(fmt, CultureInfo.InvariantCulture); }
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("  soak: " + Bots + " bots, " + Entities + " entities, " +
                F(Seconds, "0.#") + " s simulated in " + F(RealSeconds, "0.0") + " s");
            // These labels are fixed text and do not follow NearTier or MidTier in the config.
            string[] tierLabels = new string[] { "25 Hz (<=12 u)", "12.5 Hz (<=22 u)", "6.25 Hz (far)" };
            // Tiers must agree with the three-element arrays above, which are sized with a literal
            // 3.
            for (int t = 0; t < SoakReport.Tiers; t++)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  error {0,-17} n {1,8}  mean {2}  p95 {3}  p99 {4}  p99.9 {5}  max {6} u  " +
                    "extrapolated {7} % of moving",
                    tierLabels[t], Samples[t], F(Error[t].Mean, "0.0000"),
                    F(Error[t].Percentile(0.95), "0.000"), F(Error[t].Percentile(0.99), "0.000"),
                    F(Error[t].Percentile(0.999), "0.000"), F(Error[t].Max, "0.000"),
                    F(100.0 * ExtrapolatedShare(t), "0.00")));
            }
            sb.AppendLine("  by kind: players p99 " + F(PlayerError.Percentile(0.99), "0.000") + " max " +
                F(PlayerError.Max, "0.000") + " u, extrapolated " +
                F(100.0 * PlayerExtrapolated / Math.Max(1, PlayerMoving), "0.00") + " % of moving; world " +
                "p99 " + F(WorldError.Percentile(0.99), "0.000") + " max " +
                F(WorldError.Max, "0.000") + " u, extrapolated " +
                F(100.0 * WorldExtrapolated / Math.Max(1, WorldMoving), "0.00") + " %");
            // Without burst samples the line is left out rather than printed with zeros.
            if (BurstError.Count > 0)
            {
                sb.AppendLine("  error during the burst  n " +
                    string.Format(CultureInfo.InvariantCulture, "{0,8}", BurstError.Count) + "  mean " +
                    F(BurstError.Mean, "0.0000") + "  p95 " + F(BurstError.Percentile(0.95), "0.000") +
                    "  p99 " + F(BurstError.Percentile(0.99), "0.000") + "  max " + F(BurstError.Max, "0.000") + " u");
            }
            sb.AppendLine("  excluded: pre-spawn holds " + PreSpawnHolds + ", jump windows " +
                JumpWindowSamples + ", no truth " + NoTruth + ", lingering " + Lingering + ", " +
                "beyond interest " + BeyondInterest);
            sb.AppendLine("  smooth: speed error p99 " + F(SpeedError.Percentile(0.99), "0.00") + " max " +
                F(SpeedError.Max, "0.00") + " u/s; " +
                "hitches " + Hitches + " of " + SmoothFrames + " frames; accel p99 " +
                F(Accel.Percentile(0.99), "0.0") + " (truth " + F(TruthAccel.Percentile(0.99), "0.0") + ") u/s2; " +
                "jerk rms " + F(Math.Sqrt(JerkSquares), "0") + " (truth " + F(Math.Sqrt(TruthJerkSquares), "0") +
                "), p99 " + F(Jerk.Percentile(0.99), "0") + " (truth " + F(TruthJerk.Percentile(0.99), "0") + ") u/s3");
            sb.AppendLine("  clock: error p95 " + F(ClockError.Percentile(0.95), "0.0") + " p99 " +
                F(ClockError.Percentile(0.99), "0.0") + " max " + F(ClockError.Max, "0.0") + " ms; " +
                "render backwards " + RenderBackwards);
            sb.AppendLine("  down " + F(DownMean / 1024, "0.00") + " KB/s mean, " + F(DownMax / 1024, "0.00") + " max (" +
                F(DownMessagesMean, "0") + " msg/s); " +
                "up " + F(UpMean / 1024, "0.00") + " KB/s mean, " + F(UpMax / 1024, "0.00") + " max (" +
                F(UpMessagesMean, "0") + " msg/s); " +
                "snapshots " + F(SnapshotBytesMean, "0") + " B mean, " + MaxSnapshotBytes + " B max, " +
                "budget-limited " + F(100.0 * BudgetLimitedShare, "0.0") + " %");
            // With no late joiners the list prints as nothing before the parenthesis.
            sb.AppendLine("  late join converge: " + string.Join(", ", LateJoinConverge.ConvertAll(v => F(v, "0.00") + " s"))
                + " (" + LateJoinsNotConverged + " of " + LateJoinersAdded + " never); " +
                "rejoin max " + F(RejoinConvergeMax, "0.00") + " s" +
                "" + " (" + RejoinsNotConverged + " of " + Rejoins + " never); " +
                "burst recovery " + F(BurstRecovery, "0.00") + " s near, " + F(BurstRecoveryAll, "0.00") +
                " s all tiers (samples over the bad error: steady " + F(100.0 * SteadyBadShare, "0.00") +
                " % near / " + F(100.0 * SteadyBadShareAll, "0.00") + " % all, burst peak " +
                F(100.0 * BurstBadShare, "0.0") + " %)");
            sb.AppendLine("  tavern crush (" + CrowdBotsCounted + " bots, " + F(CrowdCountedSeconds, "0.0") + " s each at the steady " +
                "state, " + F(100.0 * CrowdBudgetLimitedShare, "0.0") + " % budget-limited): " +
                CrowdPairs + " pairs within 6 u, " + F(CrowdRateMean, "0.0") + " Hz mean, " +
                F(CrowdRateMin, "0.0") + " Hz min; " + ClosePairs + " within 4 u, " + F(CloseRateMean, "0.0") +
                " Hz mean, " + F(CloseRateMin, "0.0") + " Hz min");
            sb.AppendLine("  requests: " + RequestsSent + " sent, " + Granted + " granted, " + Denied +
                " denied, " + TimedOut + " timed out, " + LateReplies + " late replies, " + Reverts +
                " reverts, " + Settled + " settled (server handled " + ServerRequests + "); corrections " +
                "honest " + HonestCorrections + ", cheater " + CheaterCorrections + ", reports " + Reports);
            sb.AppendLine("  views (" + ViewsChecked + "): spawn-set mismatches " + SpawnSetMismatches +
                " (ghosts " + Ghosts + ", missing " + Missing + "), bags " + BagMismatches + ", " +
                "chests " + ChestMismatches + ", fixtures " + FixtureMismatches + ", orphans " + OrphansLeft +
                ", pending " + PendingRequests + ", overlays " + OverlaysLeft + ", " +
                "fixture order errors " + FixtureOrderErrors + ", conservation errors " +
                ConservationErrors + "; states " + StatesChecked + " checked, " + StateMismatches +
                " differ, " + StatesMissing + " missing");
            // Reasons are listed only when there are any, so a clean run's faults line carries
            // just the counts.
            sb.AppendLine("  faults: " + LiveBots + " live bots, " + UnexpectedEnds + " ended" +
                (EndReasons.Count > 0 ? " (" + string.Join("; ", EndReasons) + ")" : "") + "; " +
                "server: " + ServerLeft + " left, " + ServerProtocolErrors + " protocol errors, " +
                ServerOtherLeaves + " other leaves, " + ServerHandlerErrors + " handler errors; " +
                "bots: " + BotHandlerErrors + " handler errors, " + SkippedRecords + " skipped records, " +
                DuplicateSpawns + " duplicate spawns, " + UnknownDespawns + " unknown despawns");
            // One line per stored sample, so this list's length sets how many lines the report
            // grows by.
            foreach (string s in StateMismatchSamples)
            {
                sb.AppendLine("    state differs: " + s);
            }
            sb.AppendLine("  growth early/late: endpoints " + EndpointsEarly + "/" + EndpointsLate + ", in flight " +
                InFlightEarly + "/" + InFlightLate + ", orphans " + OrphansEarly + "/" + OrphansLate + ", " +
                "tracked " + TrackedEarly + "/" + TrackedLate + ", pending " + PendingEarly + "/" + PendingLate);
            // Append rather than AppendLine, so the report has no trailing newline.
            sb.Append("  allocated after warm-up: server " + F(ServerBytesPerFrame, "0.0") + " B/frame, " +
                ServerAllocatingFrames + " of " + ServerFrames + " frames; " +
                "bots " + F(BotBytesPerFrame, "0.0") + " B/frame, " + BotAllocatingFrames + " of " + BotFrames +
                " frames; world: " + World.Spawns + " spawns, " + World.Despawns + " despawns, " + World.Teleports +
                " teleports, " + World.Churned + " churned, " + World.FixtureFlips + " door flips");
            return sb.ToString();
        }
    }
}
