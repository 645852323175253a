using System;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// The guard bits, direction and lane packed for the wire.
    /// </summary>
    public struct GuardSample
    {
        public GuardBits Bits;
        public byte Direction;      // Quant.Angle8
        public sbyte Lane;

        public bool Guarding => (Bits & GuardBits.Guarding) != 0;
        public bool Parrying => (Bits & GuardBits.Parrying) != 0;
        public bool FullBlock => (Bits & GuardBits.FullBlock) != 0;
        public bool Evading => (Bits & GuardBits.Evading) != 0;
        public bool PerfectDodge => (Bits & GuardBits.PerfectDodge) != 0;
        public bool BlockHeld => (Bits & GuardBits.BlockHeld) != 0;
        public Vector2 GuardDirection => Quant.Angle8(Direction);

        public static GuardSample Of(bool guarding, bool parrying, bool fullBlock, bool evading, bool perfectDodge, bool blockHeld, Vector2 guardDirection, int lane)
        {
            var bits = GuardBits.None;
            if (guarding) bits |= GuardBits.Guarding;
            if (parrying) bits |= GuardBits.Parrying;
            if (fullBlock) bits |= GuardBits.FullBlock;
            if (evading) bits |= GuardBits.Evading;
            if (perfectDodge) bits |= GuardBits.PerfectDodge;
            if (blockHeld) bits |= GuardBits.BlockHeld;
            // Lane is clamped to -3..3 before the sbyte cast.
            return new GuardSample { Bits = bits, Direction = Quant.Angle8(guardDirection), Lane = (sbyte)Math.Max(-3, Math.Min(3, lane)) };
        }

        /// <summary>
        /// Only the low six bits are kept, one per GuardBits flag read above.
        /// </summary>
        public static GuardSample FromWire(byte bits, byte direction, byte stance) => new GuardSample
        {
            Bits = (GuardBits)(bits & 0x3F),
            Direction = direction,
            Lane = (sbyte)EntityState.LaneOf(stance),
        };
    }

    /// <summary>
    /// What a body has been guarding, kept as a short timeline of samples so a striker can ask
    /// at the tick a hit resolved.
    /// </summary>
    public sealed class DefenceTimeline
    {
        public const int AnyLane = int.MinValue;
        public const float Grace = 0.05f;

        struct Entry { public double Tick; public GuardSample Sample; }

        readonly Entry[] _items;
        int _start, _count;
        readonly float _tickHz;

        /// <summary>Half-width of the guarded arc, in degrees.</summary>
        public float GuardAngle = 70f;
        /// <summary>How long samples are kept behind the newest one, in seconds.</summary>
        public float KeepSeconds = 2f;

        public DefenceTimeline(int capacity = 128, float tickHz = 25f)
        {
            // Capacity must be at least 2.
            if (capacity < 2) throw new ArgumentOutOfRangeException(nameof(capacity));
            _items = new Entry[capacity];
            _tickHz = tickHz;
        }

        public int Count => _count;

        /// <summary>Newest sample's tick, or NaN.</summary>
        public double Newest => _count > 0 ? At(_count - 1).Tick : double.NaN;
        /// <summary>Oldest sample's tick, or NaN.</summary>
        public double Oldest => _count > 0 ? At(0).Tick : double.NaN;

        /// <summary>The judging window for a one-way leg: the leg plus 0.1 s, clamped to
        /// 0.08–0.3 s.</summary>
        public static float Window(float oneWaySeconds) =>
            Math.Max(0.08f, Math.Min(0.3f, oneWaySeconds + 0.1f));

        public void Clear() { _start = 0; _count = 0; }

        /// <summary>Inserts a sample in tick order. A sample on a tick already held replaces
        /// it; when the buffer is full a sample older than everything held is dropped.</summary>
        public void Add(double tick, in GuardSample s)
        {
            if (double.IsNaN(tick) || double.IsInfinity(tick)) return;
            int fit = _count;
            while (fit > 0 && At(fit - 1).Tick > tick) fit--;
            // A sample on a tick already held overwrites it; count is unchanged.
            if (fit > 0 && At(fit - 1).Tick == tick) { Set(fit - 1, new Entry { Tick = tick, Sample = s }); return; }
            if (_count == _items.Length)
            {
                // Full buffer: a sample older than all held is dropped. Otherwise the oldest goes
                // and the insert point shifts down one.
                if (fit == 0) return;
                DropOldest();
                fit--;
            }
            for (int i = _count; i > fit; i--) Set(i, At(i - 1));
            Set(fit, new Entry { Tick = tick, Sample = s });
            _count++;
            // Trim from the front by age as well.
            double cutoff = Newest - KeepSeconds * _tickHz;
            while (_count > 1 && At(0).Tick < cutoff) DropOldest();
        }

        /// <summary>
        /// Does this body's guard meet an attack from <paramref name="fromDir"/> at lane
        /// <paramref name="lane"/>, judged over the window around
        /// <paramref name="contactTick"/> (back by the window, forward by the grace).
        /// </summary>
        public DefenceResult Defend(Vector2 fromDir, int lane, double contactTick, float windowS, float graceS, out bool covered)
        {
            // Example: contact 100, window 0.2 s, grace 0.05 s at 25 Hz gives back 95 and front
            // 101.25. Negative inputs count as zero.
            double back = contactTick - Math.Max(0f, windowS) * _tickHz;
            double front = contactTick + Math.Max(0f, graceS) * _tickHz;
            // Covered once this body's timeline has reached the close of the window.
            covered = _count > 0 && Newest >= front;
            var r = default(DefenceResult);
            // 0 none, 1 guarded on another lane, 2 met, 3 parried.
            int quality = 0;
            // A near-zero direction counts as coming from every side, so any guard faces it.
            bool fromAnywhere = fromDir.sqrMagnitude < 0.0001f;
            for (int i = 0; i < _count; i++)
            {
                var e = At(i);
                if (e.Tick < back || e.Tick > front) continue;
                var s = e.Sample;
                r.PerfectDodge |= s.PerfectDodge;
                r.Evaded |= s.Evading;
                if (!(s.FullBlock || (s.Guarding && (fromAnywhere || AngleBetween(s.GuardDirection, fromDir) <= GuardAngle)))) continue;
                bool met = lane == AnyLane || s.FullBlock || s.Lane == lane;
                // The best sample in the window wins: one parry on the right lane outweighs any
                // number of misses.
                quality = Math.Max(quality, !met ? 1 : s.Parrying ? 3 : 2);
            }
            r.Guarded = quality > 0;
            r.Met = quality >= 2;
            r.Parried = quality == 3;
            return r;
        }

        /// <summary>
        /// Is this body guarding at <paramref name="contactTick"/>, and did it parry within
        /// <paramref name="graceS"/> either side of it.
        /// </summary>
        public DefenceResult JudgeAt(Vector2 fromDir, int lane, double contactTick, float graceS, out bool covered)
        {
            // Here `front` is the grace as a tick offset, not an absolute tick.
            double front = Math.Max(0f, graceS) * _tickHz;
            covered = _count > 0 && Newest >= contactTick + front;
            var r = default(DefenceResult);
            if (_count == 0) return r;
            bool fromAnywhere = fromDir.sqrMagnitude < 0.0001f;
            // The sample standing at the contact; a timeline that begins after it falls back
            // to its first sample.
            {
                // InEffect returns -1 when every sample is after the contact, hence the fallback
                // to the first.
                int existing = InEffect(contactTick); var s = At(existing < 0 ? 0 : existing).Sample;
                if (Guards(in s, fromDir, fromAnywhere))
                {
                    r.Guarded = true;
                    r.Met = lane == AnyLane || s.FullBlock || s.Lane == lane;
                }
            }
            // The parry window around the contact.
            int back = InEffect(contactTick - front);
            // Starts at the sample standing when the window opens, so a parry begun just before it
            // still counts.
            for (int i = back < 0 ? 0 : back; i < _count; i++)
            {
                var e = At(i);
                if (e.Tick > contactTick + front) break;
                var s = e.Sample;
                r.PerfectDodge |= s.PerfectDodge;
                r.Evaded |= s.Evading;
                if (!s.Parrying || !Guards(in s, fromDir, fromAnywhere)) continue;
                if (lane == AnyLane || s.FullBlock || s.Lane == lane)
                    r.Parried = true;
            }
            // A parry implies a met guard.
            if (r.Parried) { r.Met = true; r.Guarded = true; }
            return r;
        }

        /// <summary>The latest sample whose tick is at or before <paramref name="tick"/>, or
        /// -1.</summary>
        int InEffect(double tick)
        {
            for (int i = _count - 1; i >= 0; i--) if (At(i).Tick <= tick) return i;
            return -1;
        }

        bool Guards(in GuardSample s, Vector2 fromDir, bool fromAnywhere)
        {
            if (s.FullBlock) return true;
            return s.Guarding && (fromAnywhere || AngleBetween(s.GuardDirection, fromDir) <= GuardAngle);
        }

        /// <summary>
        /// ∠(a,b) in degrees, clamped before Acos; zero when either vector is zero.
        /// </summary>
        public static float AngleBetween(Vector2 a, Vector2 b)
        {
            double ma = Math.Sqrt(a.x * a.x + a.y * a.y), mb = Math.Sqrt(b.x * b.x + b.y * b.y);
            // A zero vector gives 0 degrees, which is inside any GuardAngle.
            if (ma < 1e-15 || mb < 1e-15) return 0f;
            double c = (a.x * b.x + a.y * b.y) / (ma * mb);
            c = Math.Max(-1.0, Math.Min(1.0, c));
            return (float)(Math.Acos(c) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Indices are relative to the oldest sample and wrap around the ring.
        /// </summary>
        Entry At(int i) => _items[(_start + i) % _items.Length];
        void Set(int i, Entry e) => _items[(_start + i) % _items.Length] = e;
        void DropOldest() { _start = (_start + 1) % _items.Length; _count--; }
    }
}
