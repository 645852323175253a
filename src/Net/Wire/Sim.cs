/*
 * ClockSync estimates the server's current tick from echoed send stamps. Stamp records each
 * outgoing packet's local time, and OnSnapshot or OnEcho match the echoed stamp, measure RTT and
 * derive an interval of possible server-minus-local offsets. Those intervals are intersected
 * newest-first over a time-limited window to get a target offset, and Update moves a smoothed tick
 * toward that target by slewing, snapping or holding, never backward. ClockWatch keeps per-second
 * minimum skews between server time and unwrapped client milliseconds and flags a client clock
 * whose skew falls past a slack over several spans at once. Two small structs describe container
 * slots and owners.
 */
using System;

namespace Net.Wire
{
    /// <summary>
    /// Expected use: call Stamp on each send, OnSnapshot or OnEcho on each reply and Update each
    /// frame, all with local seconds from the same clock.
    /// </summary>
    public sealed class ClockSync
    {
        /// <summary>
        /// Samples whose arrival lies more than WindowSeconds before the newest arrival are
        /// expired.
        /// </summary>
        public const double WindowSeconds = 2.0;
        /// <summary>
        /// If the tick is more than SnapSeconds behind its target it jumps forward, and if it is
        /// more than SnapSeconds ahead it holds. MaxSlew caps the rate change at ±5%, and Gain
        /// scales the error into the slew, so 5 ms of error already reaches the cap.
        /// </summary>
        public const double SnapSeconds     = 0.250;
        public const double MaxSlew         = 0.05;
        public const double Gain            = 10;
        /// <summary>
        /// Echoes whose RTT exceeds this, in ms, are rejected.
        /// </summary>
        public const double MaxRttMs        = 10000;
        // Snapshots held this long or longer carry no usable echo and are ignored.
        public const double NoEchoHoldMs    = 510;

        public int TickHz { get; private set; }
        public bool Synced { get; private set; }
        public double ServerTickNow => _tick;
        public double ServerSecondsNow => _tick / TickHz;
        public float RttMs { get; private set; }
        public float MinRttMs { get; private set; }
        /// <summary>Half the 95th percentile of how late the samples in the window ran past the best one, in ms.</summary>
        public float JitterMs { get; private set; }
        public double TargetOffset => _targetOffset;
        /// <summary>Width of the best estimate's interval, in ms.</summary>
        public float UncertaintyMs { get; private set; }
        /// <summary>How many samples back the estimate.</summary>
        public int WindowSamples => _count;
        /// <summary>When the last accepted sample arrived.</summary>
        public double LastSampleAt { get; private set; } = double.NegativeInfinity;
        public int Accepted { get; private set; }
        public int Rejected { get; private set; }
        public int Snaps { get; private set; }
        public int Holds { get; private set; }

        public ClockSync(int tickHz = 25)
        {
            if (tickHz <= 0) throw new ArgumentOutOfRangeException(nameof(tickHz));
            TickHz = tickHz;
        }

        /// <summary>
        /// Drops everything learned, as if nobody had ever heard a packet — the window, the stamp ring
        /// and the counters.
        /// </summary>
        public void Reset()
        {
            _first = _count = 0;
            _stampNext = _stampCount = 0;
            _targetOffset = _tick = _lastUpdate = 0;
            _started = _waiting = Synced = false;
            MinRttMs = RttMs = 0;
            JitterMs = UncertaintyMs = 0;
            LastSampleAt = double.NegativeInfinity;
            Accepted = Rejected = Snaps = Holds = 0;
        }

        /// <summary>
        /// Changes the tick rate. The stamp ring and the counters are kept.
        /// </summary>
        public void Retune(int tickHz)
        {
            if (tickHz <= 0) throw new ArgumentOutOfRangeException(nameof(tickHz));
            if (tickHz == TickHz) return;
            TickHz = tickHz;
            // The window was measured against the old rate, so it is emptied.
            _first = _count = 0;
            // Retune keeps RttMs, MinRttMs, JitterMs and LastSampleAt; only the offset state is
            // cleared.
            _targetOffset = _tick = 0;
            _started = _waiting = Synced = false;
            UncertaintyMs = 0;
        }

        /// <summary>Records the send time of an outgoing packet and returns the stamp it carries.</summary>
        public ushort Stamp(double nowLocal)
        {
            // The stamp is local milliseconds modulo 65536, so it wraps about every 65.5 s. The
            // ring remembers only the last 128 sends, and older stamps cannot be matched.
            ushort ms = MsOf(nowLocal);
            _stampMs[_stampNext] = ms;
            _stampAt[_stampNext] = nowLocal;
            _stampNext = (_stampNext + 1) % StampRing;
            if (_stampCount < StampRing) _stampCount++;
            return ms;
        }

        public bool OnSnapshot(uint serverTick, ushort echoClientMs, int holdMs, double nowLocal)
        {
            return OnSnapshot(serverTick, echoClientMs, holdMs, 0, nowLocal);
        }

        public bool OnSnapshot(uint serverTick, ushort echoClientMs, int holdMs, int sendLagMs, double nowLocal)
        {
            // Such snapshots return false without counting as rejected.
            if (holdMs >= NoEchoHoldMs) return false;
            int lag = Math.Max(0, sendLagMs);
            // Send lag moves the server time forward and counts as extra hold. For example, 20 ms
            // at 25 Hz adds 0.5 tick.
            return OnEcho(serverTick + (double)lag * TickHz / 1000.0, echoClientMs, holdMs + lag, nowLocal);
        }

        public bool OnEcho(double serverTick, ushort echoClientMs, double holdMs, double nowLocal)
        {
            // An echo whose stamp no remembered send matches counts as rejected.
            if (double.IsNaN(serverTick) || double.IsNaN(holdMs) || !SentAt(echoClientMs, nowLocal, out double sentAt))
            {
                Rejected++;
                return false;
            }
            double hold = Math.Max(0, holdMs);
            // RTT is the elapsed time minus the server's hold. For example, sent at 10.000, now
            // 10.150 and hold 30 ms give 120 ms.
            double rtt = (nowLocal - sentAt) * 1000.0 - hold;
            // A small negative RTT down to -2 ms is tolerated and later clamped to zero.
            if (rtt < -2 || rtt > MaxRttMs)
            {
                Rejected++;
                return false;
            }
            double serverSeconds = serverTick / TickHz;
            // When the server read its time, local time lay between the send time plus the hold
            // and now, which bounds the offset. For example, server 100.0 s, sent 10.0, hold 0.03
            // and now 10.15 give [89.85, 89.97].
            double lower = serverSeconds - nowLocal;
            double upper = Math.Max(lower, serverSeconds - hold / 1000.0 - sentAt);
            Expire(nowLocal);
            Push(new Sample { At = nowLocal, RttMs = Math.Max(0, rtt), Lower = lower, Upper = upper });
            Estimate();
            // The first accepted sample sets RttMs; later ones move it 10% of the way toward the
            // new sample.
            RttMs = Accepted == 0
                ? (float)Math.Max(0, rtt)
                : (float)(RttMs + (Math.Max(0, rtt) - RttMs) * 0.1);
            LastSampleAt = nowLocal;
            Accepted++;
            Synced = true;
            return true;
        }

        public double Update(double nowLocal)
        {
            // Before the first accepted sample, the tick stays where it is.
            if (!Synced)
            {
                _lastUpdate = nowLocal;
                return _tick;
            }
            double target = (nowLocal + _targetOffset) * TickHz;
            // On the first update after syncing, the tick jumps to the target, but never below its
            // current value.
            if (!_started)
            {
                _started = true;
                _lastUpdate = nowLocal;
                _tick = Math.Max(_tick, target);
                return _tick;
            }
            double dt = Math.Max(0, nowLocal - _lastUpdate);
            _lastUpdate = nowLocal;
            // While holding, the tick stays frozen and each frozen update counts as a hold. Once
            // the target catches up, the tick jumps to it.
            if (_waiting)
            {
                if (target < _tick)
                {
                    Holds++;
                    return _tick;
                }
                _waiting = false;
                _tick = target;
                return _tick;
            }
            // The error is in seconds: the target minus where the tick would be at the nominal
            // rate.
            double predicted = _tick + dt * TickHz;
            double error = (target - predicted) / TickHz;
            if (error > SnapSeconds)
            {
                _tick = target;
                Snaps++;
            }
            else if (error < -SnapSeconds)
            {
                _waiting = true;
                Holds++;
            }
            else
            {
                // For example, an error of 2 ms gives a slew of 0.02, so the tick runs 2% fast.
                // The result is clamped so it never overshoots the target, and the tick never
                // decreases.
                double slew = Math.Max(-MaxSlew, Math.Min(MaxSlew, error * Gain));
                double next = _tick + dt * TickHz * (1 + slew);
                if (slew > 0 && next > target) next = target;
                else if (slew < 0 && next < target) next = target;
                _tick = Math.Max(_tick, next);
            }
            return _tick;
        }

        internal static ushort MsOf(double seconds)
        {
            // The value is floored to whole milliseconds, and only the low 16 bits are kept.
            return (ushort)((long)Math.Floor(seconds * 1000.0) & 0xFFFF);
        }

        /// <summary>
        /// _window is a ring of samples: _first indexes the oldest and _count says how many are
        /// live. _scratch is sort space for Lateness95.
        /// </summary>
        private readonly Sample[] _window = new Sample[Capacity];
        private readonly double[] _scratch = new double[Capacity];
        private int _first;
        private int _count;
        private const int Capacity = 128;

        /// <summary>
        /// These are parallel rings of stamp values and their local send times. _stampNext is the
        /// next slot to write.
        /// </summary>
        private readonly ushort[] _stampMs = new ushort[StampRing];
        private readonly double[] _stampAt = new double[StampRing];
        private int _stampNext, _stampCount;
        private const int StampRing = 128;

        /// <summary>
        /// _targetOffset is server seconds minus local seconds. _started is set after the first
        /// post-sync Update, and _waiting is set while the tick holds for its target to catch up.
        /// </summary>
        private double _targetOffset;
        private double _tick;
        private double _lastUpdate;
        private bool _started;
        private bool _waiting;

        private bool SentAt(ushort stamp, double nowLocal, out double sentAt)
        {
            for (int back = 1; back <= _stampCount; back++)
            {
                // The search runs newest-first, so with repeated stamp values the latest send
                // wins. Sends recorded after nowLocal are skipped.
                int slot = (_stampNext - back + StampRing) % StampRing;
                if (_stampMs[slot] == stamp && _stampAt[slot] <= nowLocal)
                {
                    sentAt = _stampAt[slot];
                    return true;
                }
            }
            sentAt = 0;
            return false;
        }

        private void Expire(double nowLocal)
        {
            // Samples are expired by age relative to this call's time, oldest first.
            while (_count > 0 && nowLocal - _window[_first].At > WindowSeconds)
            {
                _first = (_first + 1) % Capacity;
                _count--;
            }
        }

        private void Push(Sample sample)
        {
            // When the window is full, the oldest sample is dropped to make room.
            if (_count == Capacity)
            {
                _first = (_first + 1) % Capacity;
                _count--;
            }
            _window[(_first + _count) % Capacity] = sample;
            _count++;
        }

        private void Estimate()
        {
            // The offset intervals are intersected from the newest sample backward, and the walk
            // stops at the first sample that doesn't overlap. That sample and every older one are
            // discarded, so an offset change quickly sheds stale history. For example, [89.85,
            // 89.97] and an older [89.90, 90.00] give [89.90, 89.97], with a target of 89.935 and
            // an uncertainty of 70 ms.
            int newest = (_first + _count - 1) % Capacity;
            double lower = _window[newest].Lower;
            double upper = _window[newest].Upper;
            double bestRtt = _window[newest].RttMs;
            int kept = 1;
            for (int k = _count - 2; k >= 0; k--)
            {
                Sample sample = _window[(_first + k) % Capacity];
                double lo = Math.Max(lower, sample.Lower);
                double hi = Math.Min(upper, sample.Upper);
                if (lo > hi) break;
                lower = lo;
                upper = hi;
                bestRtt = Math.Min(bestRtt, sample.RttMs);
                kept++;
            }
            if (kept < _count)
            {
                _first = (_first + _count - kept) % Capacity;
                _count = kept;
            }
            _targetOffset = (lower + upper) / 2;
            UncertaintyMs = (float)((upper - lower) * 1000.0);
            MinRttMs = (float)bestRtt;
            JitterMs = (float)Lateness95(bestRtt);
        }

        private double Lateness95(double bestRtt)
        {
            for (int k = 0; k < _count; k++)
                _scratch[k] = _window[(_first + k) % Capacity].RttMs - bestRtt;
            Array.Sort(_scratch, 0, _count);
            // For example, a window of 30 samples gives ceil(28.5) - 1 = index 28 of the sorted
            // lateness values.
            int index = (int)Math.Ceiling(0.95 * _count) - 1;
            return _scratch[Math.Max(0, Math.Min(_count - 1, index))] / 2;
        }

        private struct Sample
        {
            public double At;
            public double RttMs;
            public double Lower;
            public double Upper;
        }
    }

    /// <summary>Watches the client's millisecond stamps against the server's seconds and flags a
    /// client clock that runs fast over several spans at once.</summary>
    public sealed class ClockWatch
    {
        /// <summary>
        /// Skews are grouped into one-second buckets, and the last 64 are kept. A span is judged
        /// only with at least 3 reference buckets. The allowed lead grows with the span, so 8 s
        /// allows 0.75 + 0.2 = 0.95 s. A silence longer than GapSeconds restarts the history.
        /// </summary>
        public const double BucketSeconds = 1;
        public const int Buckets = 64;
        public const int MinReference = 3;
        public const double SlackSeconds = 0.75;
        public const double SlackRate = 0.025;
        public const int SuspectGap = 4;
        public const double GapSeconds = 20;

        /// <summary>
        /// The spans, in seconds, against which each closed bucket is compared.
        /// </summary>
        public static readonly int[] Gaps = { 2, 4, 8, 16, 32 };

        /// <summary>
        /// _at holds the start times of the ring's buckets and _min holds the minimum skew in each;
        /// _first and _count index the ring.
        /// </summary>
        private readonly double[] _at = new double[Buckets];
        private readonly double[] _min = new double[Buckets];
        /// <summary>
        /// For each span, these track the consecutive strikes and, during Judge, the lowest old
        /// skew and how many buckets fed it.
        /// </summary>
        private readonly int[] _strikes = new int[Gaps.Length];
        private readonly double[] _floor = new double[Gaps.Length];
        private readonly int[] _refs = new int[Gaps.Length];
        private int _first;
        private int _count;
        private bool _open;
        /// <summary>
        /// The bucket still collecting: its start time and its lowest skew so far.
        /// </summary>
        private double _openAt;
        private double _openMin;
        private bool _hasClock;
        /// <summary>
        /// Unwrap state: the last forward stamp and its value in seconds.
        /// </summary>
        private ushort _lastMs;
        private double _client;
        private double _lastServer;

        public bool Fast { get; private set; }
        public bool Suspect { get; private set; }
        public double Lead { get; private set; }
        public double LeadOver { get; private set; }
        /// <summary>
        /// For example, a Lead of 0.5 s over 8 s gives a rate of 1.0625.
        /// </summary>
        public double Rate => LeadOver > 0 ? 1 + Lead / LeadOver : 1;

        /// <summary>
        /// Restart keeps Fast, Lead and LeadOver; only Reset clears them.
        /// </summary>
        public void Reset() { Restart(); Fast = false; Lead = LeadOver = 0; }

        private void Restart()
        {
            _first = _count = 0; _open = false; _hasClock = false; Suspect = false;
            Array.Clear(_strikes, 0, _strikes.Length);
        }

        /// <summary>Feeds one packet's client stamp and server time. Returns true only on the
        /// judgement that first marks the clock as fast.</summary>
        public bool Note(ushort clientMs, double serverSeconds)
        {
            if (double.IsNaN(serverSeconds) || double.IsInfinity(serverSeconds)) return false;
            // A long silence starts the history over.
            if (_hasClock && serverSeconds - _lastServer > GapSeconds) Restart();
            // Skew is server time minus client time, so a client clock running fast makes it
            // shrink.
            double skew = serverSeconds - Unwrap(clientMs);
            _lastServer = System.Math.Max(_lastServer, serverSeconds);
            // The first packet only opens a bucket.
            if (!_open) { _open = true; _openAt = serverSeconds; _openMin = skew; return false; }
            // Packets within a second of the bucket's start only lower its minimum.
            if (serverSeconds < _openAt + BucketSeconds) { _openMin = System.Math.Min(_openMin, skew); return false; }
            bool wasFast = Fast;
            // The closing bucket is judged before it is pushed, so it is compared only with older
            // history.
            Judge(_openAt, _openMin);
            Push(_openAt, _openMin);
            _openAt = serverSeconds; _openMin = skew;
            // True only on the judgement where Fast turns on.
            return Fast && !wasFast;
        }

        private void Judge(double nowAt, double nowMin)
        {
            double lowest = double.PositiveInfinity;
            // Buckets are walked oldest-first while the span index i counts down from the longest
            // span. For each span, the floor is the minimum over buckets at least that many
            // seconds older than the judged bucket, and refs is their count.
            int refs = 0, i = Gaps.Length - 1;
            for (int k = 0; k < _count; k++)
            {
                int j = (_first + k) % Buckets;
                double span = nowAt - _at[j];
                while (i >= 0 && span < Gaps[i])
                {
                    _floor[i] = lowest;
                    _refs[i] = refs;
                    i--;
                }
                if (_min[j] < lowest) lowest = _min[j];
                refs++;
            }
            // Spans that no recent bucket fell short of take the whole history.
            while (i >= 0) { _floor[i] = lowest; _refs[i] = refs; i--; }

            bool nowSuspect = false;
            for (i = 0; i < Gaps.Length; i++)
            {
                // The lead is how far the judged bucket's minimum skew fell below the older floor.
                double lead = _floor[i] - nowMin;
                // Only a span with history behind it can be judged.
                if (_refs[i] < MinReference || lead <= SlackSeconds + SlackRate * Gaps[i])
                {
                    // Any bucket within slack clears that span's strikes, so Fast needs strikes in
                    // a row.
                    _strikes[i] = 0;
                    continue;
                }
                _strikes[i]++;
                // Spans are checked in ascending order, so Lead and LeadOver end up from the
                // longest span striking in this judgement.
                Lead = lead;
                LeadOver = Gaps[i];
                // Suspect reflects only the 2 s and 4 s spans and is recomputed on each judgement.
                if (Gaps[i] <= SuspectGap) nowSuspect = true;
                // Fast needs more than the span plus two consecutive strikes, which is 5 buckets
                // for 2 s and 35 for 32 s. Only Reset clears it.
                if (_strikes[i] > Gaps[i] + 2) Fast = true;
            }
            Suspect = nowSuspect;
        }

        private void Push(double at, double min)
        {
            // When the ring is full, the oldest bucket is dropped.
            if (_count == Buckets) { _first = (_first + 1) % Buckets; _count--; }
            int slot = (_first + _count) % Buckets;
            _at[slot] = at; _min[slot] = min; _count++;
        }

        /// <summary>16 bits of milliseconds unwrapped into seconds that keep counting across the wrap.</summary>
        private double Unwrap(ushort ms)
        {
            if (!_hasClock) { _hasClock = true; _lastMs = ms; _client = ms / 1000.0; return _client; }
            // Backwards steps are jitter or reorder; only forward ones age the clock.
            short d = (short)(ms - _lastMs);
            double t = _client + d / 1000.0;
            if (d > 0) { _lastMs = ms; _client = t; }
            return t;
        }
    }

    public struct ContainerSlot
    {
        public ItemKey Key;
        public uint Count;
        public string Depositor;
        public uint Deposited;
        /// <summary>
        /// Emptiness is judged by Count alone, whatever Key holds.
        /// </summary>
        public bool IsEmpty => Count == 0;
    }

    public struct ContainerOwner
    {
        public ContainerOwnerKind Kind;
        public string Id;

        /// <summary>
        /// Nobody has the default Kind and a null Id.
        /// </summary>
        public static ContainerOwner Nobody => default;

        public static ContainerOwner Account(string account) => new ContainerOwner { Kind = ContainerOwnerKind.Account, Id = account };
    }
}
