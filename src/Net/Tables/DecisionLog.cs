using System;
using System.Collections.Generic;
using Net.Wire;

namespace Net.Tables
{
    /// <summary>
    /// One logged table decision: its sequence number, the seat that made it, its kind and its value.
    /// </summary>
    public readonly struct Decision : IEquatable<Decision>
    {
        /// <summary>Three bits on the wire.</summary>
        public const int MaxSeat = 7;

        public readonly ushort Seq;
        public readonly byte Seat;
        public readonly DecisionKind Kind;
        public readonly int Value;

        public Decision(ushort seq, int seat, DecisionKind kind, int value)
        {
            // 0 to 7 is what the 3-bit seat field on the wire can hold.
            if (seat is < 0 or > MaxSeat)
                throw new ArgumentOutOfRangeException(nameof(seat), $"seat {seat} is not 0-{MaxSeat}");

            Seq = seq;
            Seat = (byte)seat;
            Kind = kind;
            Value = value;
        }

        public void Write(BitWriter w)
        {
            w.U16(Seq);
            WriteBody(w);
        }

        public static Decision Read(ref BitReader r)
        {
            ushort seq = r.U16();
            return ReadBody(ref r, seq);
        }

        internal void WriteBody(BitWriter w)
        {
            w.Bits(Seat, 3);
            // Five bits allow kinds up to 31; Known narrows that further on read.
            w.Bits((byte)Kind, 5);
            w.VarS(Value);
        }

        internal static Decision ReadBody(ref BitReader r, ushort seq)
        {
            int seat = (int)r.Bits(3);
            var kind = (DecisionKind)r.Bits(5);
            // An unknown kind throws before any value is read or a decision is built.
            if (!Decisions.Known(kind))
                throw new WireException($"table decision {seq}: unknown kind {(byte)kind}");

            return new Decision(seq, seat, kind, r.VarS());
        }

        public bool Equals(Decision o) =>
            Seq == o.Seq && Seat == o.Seat && Kind == o.Kind && Value == o.Value;

        public override bool Equals(object obj) => obj is Decision d && Equals(d);

        public override int GetHashCode() => ((Seq * 397) ^ (Seat * 31) ^ (byte)Kind) * 7919 ^ Value;

        public override string ToString() => $"#{Seq} seat {Seat} {Kind} {Value}";
    }

    /// <summary>
    /// One actor's copy of the running table's decision log.
    ///
    /// The <b>committed</b> prefix is settled. A round's start marks take effect at the next
    /// <see cref="Commit"/>.
    /// </summary>
    public sealed class TableLog
    {
        /// <summary>
        /// A table's whole history, refused past this rather than grown until the process dies.
        /// </summary>
        public const int MaxEntries = 16384;

        /// <summary>The largest round state a mark may carry, in bytes.</summary>
        public const int MaxRoundState = 1024;

        /// <summary>
        /// Counts of entries, not seqs. This one is never more than _entries.Count.
        /// </summary>
        private int _committed;
        private int _roundStart;
        private byte[] _pendingState;

        /// <summary>The seq of entry 0, so a shared log can trim its front without renumbering.</summary>
        public ushort FirstSeq { get; private set; }

        /// <summary>The seq the next entry gets.</summary>
        public ushort NextSeq => (ushort)(FirstSeq + _entries.Count);

        /// <summary>The seq just past the committed prefix: replay's upper bound.</summary>
        public ushort Committed => (ushort)(FirstSeq + _committed);

        /// <summary>The count behind <see cref="Committed"/>.</summary>
        /// <remarks>
        /// <see cref="Committed"/> is the same number mod 2^16, so counting by sequences goes wrong once
        /// they wrap.
        /// </remarks>
        public int CommittedCount => _committed;

        /// <summary>The seq the current round starts at, for a replay that has to restart it.</summary>
        public ushort RoundStart => (ushort)(FirstSeq + _roundStart);

        /// <summary>What the round kept of itself, from the mark that last carried one.</summary>
        public byte[] RoundState { get; private set; }

        public int Count => _entries.Count;
        public bool Full => _entries.Count >= MaxEntries;

        private readonly List<Decision> _entries = new();

        // Where a mark not yet committed puts the round's start; -1 when none is pending.
        private int _pendingRound = -1;

        public TableLog(ushort firstSeq = 0, byte[] roundState = null)
        {
            FirstSeq = firstSeq;
            RoundState = roundState;
        }

        /// <remarks>Indexed by position, not seq.</remarks>
        public Decision this[int index] => _entries[index];

        public IReadOnlyList<Decision> Entries => _entries;

        /// <summary>A local decision: allocates the next seq, so it always lands at the end.</summary>
        public Decision Append(int seat, DecisionKind kind, int value)
        {
            if (Full)
                throw new InvalidOperationException($"table log: full at {MaxEntries} decisions");

            // The seq comes from the end of the log. Appended entries stay uncommitted until
            // Commit or Add.
            var d = new Decision(NextSeq, seat, kind, value);
            _entries.Add(d);
            return d;
        }

        /// <summary>The receive side, and only at its end.</summary>
        /// <remarks>
        /// A decision that does not continue this log, or one past a full log, is refused. What is
        /// received is committed at once.
        /// </remarks>
        public bool Add(in Decision d)
        {
            // Gaps and repeats are both refused. Values are not checked against Decisions.Valid
            // here.
            if (d.Seq != NextSeq || Full)
                return false;

            _entries.Add(d);
            // This commits every entry, including any local Append still waiting for Commit.
            _committed = _entries.Count;
            return true;
        }

        /// <summary>
        /// Everything logged is authoritative from here.
        /// </summary>
        /// <remarks>
        /// A round's start marks (<see cref="MarkRound"/>) are applied here as well, because a replay
        /// stops at the committed prefix and a mark the prefix does not cover has kept no restart point.
        /// </remarks>
        public void Commit()
        {
            _committed = _entries.Count;
            if (_pendingRound >= 0)
            {
                // A pending mark is applied only here. Add commits entries but leaves the mark
                // pending.
                _roundStart = _pendingRound;
                RoundState = _pendingState;
                _pendingRound = -1;
                _pendingState = null;
            }
        }

        /// <summary>
        /// Names where the round under way opens, and what it has kept of itself so far.
        /// </summary>
        /// <remarks>Takes effect at the next <see cref="Commit"/>.</remarks>
        public void MarkRound(byte[] state)
        {
            // A null state is accepted and becomes the round's state at Commit.
            if (state is { Length: > MaxRoundState })
                throw new ArgumentException($"table log: a round state of {state.Length} bytes", nameof(state));

            // A position, not a seq, so TrimBefore shifts it along with the entries.
            _pendingRound = _entries.Count;
            _pendingState = state;
        }

        /// <summary>
        /// Forgets the committed prefix below a seq, which memory would otherwise grow for ever.
        /// </summary>
        public void TrimBefore(ushort seq)
        {
            // Clamped to 0 through _committed, so uncommitted entries are never trimmed.
            int n = Math.Max(0, Math.Min(Seq.Diff(seq, FirstSeq), _committed));
            if (n == 0) return;

            _entries.RemoveRange(0, n);
            FirstSeq = (ushort)(FirstSeq + n);
            _committed -= n;
            // A round start inside the trimmed part becomes the new first entry.
            _roundStart = Math.Max(0, _roundStart - n);
            if (_pendingRound >= 0) _pendingRound = Math.Max(0, _pendingRound - n);
        }

        private int IndexOf(ushort seq)
        {
            int i = Seq.Diff(seq, FirstSeq);
            return i >= 0 && i < _entries.Count ? i : -1;
        }

        public bool TryGet(ushort seq, out Decision d)
        {
            int i = IndexOf(seq);
            d = i < 0 ? default : _entries[i];
            return i >= 0;
        }

        /// <summary>
        /// Whether this seat already logged this kind at or after the given seq.
        /// </summary>
        public bool HasSince(ushort seq, int seat, DecisionKind kind)
        {
            // Runs from the end and stops at the first entry before seq. This depends on seqs
            // rising along the list.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var d = _entries[i];
                if (Seq.Diff(d.Seq, seq) < 0)
                    break;

                if (d.Seat == seat && d.Kind == kind)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The committed suffix from <paramref name="fromSeq"/>, which is authoritative.
        /// </summary>
        public void Write(BitWriter w, ushort fromSeq)
        {
            // Clamped like TrimBefore: only committed entries are sent.
            int from = Math.Max(0, Math.Min(Seq.Diff(fromSeq, FirstSeq), _committed));
            // The first seq and the count go once; the records carry no seq, and the reader counts
            // them up from the first.
            w.U16((ushort)(FirstSeq + from));
            w.VarU((uint)(_committed - from));
            for (int i = from; i < _committed; i++)
                _entries[i].WriteBody(w);
        }

        /// <summary>
        /// Decodes a chunk's records without giving them a home.
        /// </summary>
        public static void Read(ref BitReader r, Action<Decision> each)
        {
            ushort seq = r.U16();
            uint count = r.VarU();
            // The count is checked before the loop, so a bad count cannot make it spin.
            if (count > MaxEntries)
                throw new WireException($"table log: {count} decisions in one chunk");

            for (uint i = 0; i < count; i++)
            {
                each(Decision.ReadBody(ref r, seq));
                // Wraps as a ushort, matching NextSeq.
                seq++;
            }
        }

        /// <summary>A whole log read off the wire.</summary>
        /// <remarks><paramref name="roundState"/> is the state the log's round restarts from.</remarks>
        public static TableLog ReadLog(ref BitReader r, byte[] roundState = null)
        {
            ushort first = r.U16();
            uint count = r.VarU();
            if (count > MaxEntries)
                throw new WireException($"table log: {count} decisions in one chunk");

            var log = new TableLog(first, roundState);
            ushort seq = first;
            for (uint i = 0; i < count; i++)
            {
                var d = Decision.ReadBody(ref r, seq);
                // The seqs always continue the log, and count is no more than MaxEntries, so every
                // Add succeeds and is committed.
                log.Add(d);
                seq++;
            }
            return log;
        }
    }
}
