/*
 * Holds the newest released blows in a fixed ring; once full, each release overwrites the oldest
 * slot and resets that slot's victim list. Released first closes the same hand's newest open blow,
 * while Ended and Stop close a named attack later. Find and Under test a contact time against each
 * blow's window: open blows accept from early ticks before release, finished ones until end plus
 * late, stopped ones until end plus stop. Land keeps up to six distinct victims per slot, so a
 * blow lands on each victim at most once.
 */
using System;

namespace Net.Combat
{
    /// <summary>Bounded, replace-free ledger of real release moments. A hand may pipeline attacks, so matching and parrying can see older blows, but its newest unfinished blow still owns a bounded stop window. The victim window owns admitted hit ids independently of damage.</summary>
    public sealed class BlowBook<T>
    {
        /// <summary>
        /// _landed is flat, and slot s owns entries s*6 through s*6+5.
        /// </summary>
        public const int MostVictims = 6;
        public struct Blow { public BlowHand Hand; public byte Seq; public int AttackId; public double Release; public double End; public BlowEnd Why; public T Facts; }
        private readonly Blow[] _blows;
        private readonly uint[] _landed;
        private readonly int[] _landedCount;
        /// <summary>
        /// _next is the slot the next release writes; _count is the number of live blows, up to
        /// capacity.
        /// </summary>
        private int _next;
        private int _count;

        public BlowBook(int capacity = 12)
        {
            if (capacity < 2) throw new ArgumentOutOfRangeException("capacity");
            _blows = new Blow[capacity]; _landed = new uint[capacity * MostVictims]; _landedCount = new int[capacity];
        }
        public int Count { get { return _count; } }
        public Blow this[int slot] { get { return _blows[slot]; } }
        /// <summary>Newest-to-oldest read shared by contact evidence and its describing frame.</summary>
        public Blow Nth(int i) { return _blows[SlotOf(i)]; }
        /// <summary>
        /// Only the counters reset; stale slots are unreachable because every loop is bounded by
        /// _count, and Released clears a slot's victims when reusing it.
        /// </summary>
        public void Clear() { _next = 0; _count = 0; }

        /// <summary>Retains evidence so a touch already on the wire can still be heard.</summary>
        public int Released(BlowHand hand, byte seq, int attackId, double tick, T facts)
        {
            // Releasing seq says the newest blow ended. Leave Parried intact.
            for (int i = _count - 1; i >= 0; i--)
            {
                // Walks newest to oldest and stops at the first blow of this hand, open or not, so
                // only the hand's newest blow can be closed here.
                int slot = SlotOf(i);
                if (_blows[slot].Hand != hand) continue;
                if (_blows[slot].Why == BlowEnd.Open) { _blows[slot].Why = BlowEnd.Finished; _blows[slot].End = Math.Max(_blows[slot].Release, tick); }
                break;
            }
            // Seq keeps 4 bits, so 17 is stored as 1.
            int n = _next; _blows[n] = new Blow { Hand = hand, Seq = (byte)(seq & 15), AttackId = attackId, Release = tick, End = double.PositiveInfinity, Why = BlowEnd.Open, Facts = facts };
            // Once the ring is full, _count stays at capacity while _next keeps cycling.
            _landedCount[n] = 0; _next = (_next + 1) % _blows.Length; if (_count < _blows.Length) _count++;
            return n;
        }
        /// <summary>Ends the named attack while it is still open.</summary>
        public bool Ended(BlowHand hand, int attackId, double tick, BlowEnd why)
        {
            int i = Newest(hand, attackId); if (i < 0 || _blows[i].Why != BlowEnd.Open) return false;
            // A request to end as Open becomes Finished, so a successful call always closes the
            // blow; End never precedes Release.
            var b = _blows[i]; b.Why = why == BlowEnd.Open ? BlowEnd.Finished : why; b.End = Math.Max(b.Release, tick); _blows[i] = b;
            return true;
        }
        /// <summary>A shield answer stops only the matching open blow; the blade's wind-down remains a contact.</summary>
        public bool Stop(BlowHand hand, int attackId, double tick, BlowEnd why)
        {
            int i = Newest(hand, attackId);
            // An ended blow can still be restopped if tick is before its End: finished with End
            // 10, a stop at tick 8 rewrites it as that kind with End 8.
            if (i < 0 || why == BlowEnd.Open || (_blows[i].Why != BlowEnd.Open && tick >= _blows[i].End)) return false;
            _blows[i].Why = why; _blows[i].End = Math.Max(_blows[i].Release, tick); return true;
        }
        public ContactRefusal Find(BlowHand hand, byte seq, double contactTick, double earlyTicks, double lateTicks, double stopTicks, out int slot)
        {
            slot = -1; ContactRefusal kept = ContactRefusal.NoSuchBlow; bool becauseStopped = false;
            // Pass 0 takes only blows whose seq matches exactly; pass 1 takes those one apart on
            // the 16-step circle, like 15 and 0; larger distances never match.
            for (int preferExact = 0; preferExact < 2; preferExact++) for (int i = _count - 1; i >= 0; i--)
            {
                int n = SlotOf(i); Blow b = _blows[n];
                if (b.Hand != hand || Apart(b.Seq, seq) != preferExact) continue;
                ContactRefusal why = Holds(in b, contactTick, earlyTicks, lateTicks, stopTicks);
                if (why == ContactRefusal.None) { slot = n; return ContactRefusal.None; }
                // The refusal reported is the one from the newest exact-seq blow; with no such
                // blow it stays NoSuchBlow.
                if (preferExact == 0 && !becauseStopped) { becauseStopped = true; kept = why; }
            }
            return kept;
        }
        /// <summary>Newest non-shield blow a guard turns back.</summary>
        public int Under(double tick, double earlyTicks, double lateTicks, double stopTicks)
        {
            for (int i = _count - 1; i >= 0; i--)
            {
                int n = SlotOf(i);
                if (_blows[n].Hand != BlowHand.Shield && Holds(in _blows[n], tick, earlyTicks, lateTicks, stopTicks) == ContactRefusal.None) return n;
            }
            return -1;
        }
        public bool Land(int slot, uint victim)
        {
            // The range check lets the -1 from Find or Under fall through as false.
            if (slot < 0 || slot >= _blows.Length) return false;
            int n = _landedCount[slot], start = slot * MostVictims;
            for (int i = 0; i < n; i++) if (_landed[start + i] == victim) return false;
            // Duplicates are rejected before the capacity check, and a seventh distinct victim is
            // refused.
            if (n >= MostVictims) return false;
            _landed[start + n] = victim; _landedCount[slot] = n + 1; return true;
        }
        private static ContactRefusal Holds(in Blow b, double t, double early, double late, double stop)
        {
            // NaN or too-early times are refused.
            if (double.IsNaN(t) || t < b.Release - early) return ContactRefusal.NoSuchBlow;
            if (b.Why == BlowEnd.Open) return ContactRefusal.None;
            if (b.Why == BlowEnd.Finished) return t <= b.End + late ? ContactRefusal.None : ContactRefusal.NoSuchBlow;
            // Within the stop window a stopped blow still counts; after it the refusal says
            // Parried, or Stuffed for any other end.
            return t <= b.End + stop ? ContactRefusal.None : (b.Why == BlowEnd.Parried ? ContactRefusal.Parried : ContactRefusal.Stuffed);
        }
        /// <summary>
        /// Circular distance mod 16: a=1, b=14 gives (1-14)&amp;15 = 3, min(3, 13) = 3.
        /// </summary>
        private static int Apart(byte a, byte b) { int d = (a - b) & 15; return Math.Min(d, 16 - d); }
        private int Newest(BlowHand hand, int attackId)
        { for (int i = _count - 1; i >= 0; i--) { int n = SlotOf(i); if (_blows[n].Hand == hand && _blows[n].AttackId == attackId) return n; } return -1; }
        /// <summary>
        /// Maps age index i, from 0 for the oldest to _count-1 for the newest, to a slot; adding
        /// 2*length keeps the operand nonnegative. With capacity 12, _next 3 and _count 12, i=11
        /// gives 26 % 12 = 2, just before _next.
        /// </summary>
        private int SlotOf(int i) { return (_next - _count + i + 2 * _blows.Length) % _blows.Length; }
    }
}
