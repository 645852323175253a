using System;
using Net.Wire;

namespace Net.Tables
{
    /// What the host broadcast for as it waits on a decision.
    public readonly struct Awaiting
    {
        /// The longest wait ever put on the wire - ten minutes.
        public const int MostMs = 600_000;
        public readonly int Seat;
        public readonly DecisionKind Kind;
        public readonly ushort Seq;
        /// Seconds on the clock given to <see cref="Write"/> and <see cref="Read"/>, which put
        /// the time LEFT on the wire in milliseconds.
        public readonly float Deadline;

        public Awaiting(int seat, DecisionKind kind, ushort seq, float deadline)
        {
            Seat = seat;
            Kind = kind;
            Seq = seq;
            Deadline = deadline;
        }

        public void Write(BitWriter w, float clock)
        {
            // Seat must fit in 3 bits and kind in 5, as Read takes them back.
            w.Bits((uint)Seat, 3);
            w.Bits((byte)Kind, 5);
            w.U16(Seq);
            // The time left goes as whole milliseconds, clamped to 0..MostMs, so a deadline
            // already past goes as 0. For example, deadline 12.5 at clock 10.0 sends 2500.
            w.VarU((uint)Math.Min(MostMs, Math.Max(0, (int)Math.Round((Deadline - clock) * 1000.0))));
        }

        public static Awaiting Read(ref BitReader r, float clock)
        {
            int seat = (int)r.Bits(3);
            var kind = (DecisionKind)(byte)r.Bits(5);
            ushort seq = r.U16();
            uint leftMs = r.VarU();
            // House decisions are never waited on, so a wait for one, or for an unknown kind, is
            // refused.
            if (!Decisions.Known(kind) || Decisions.ByHouse(kind))
                throw new WireException($"table wait: {(byte)kind} is not a player's decision");
            if (leftMs > MostMs)
                throw new WireException($"table wait: {leftMs} ms left");
            // The deadline is rebuilt on the reader's own clock, so the two sides need not share a
            // clock. For example, 2500 ms read at clock 3.0 gives 5.5.
            return new Awaiting(seat, kind, seq, clock + leftMs / 1000f);
        }

        /// A presence flag, then the wait itself when there is one.
        public static void WriteOptional(BitWriter w, Awaiting? waiting, float clock)
        {
            w.Bool(waiting.HasValue);
            if (waiting.HasValue) waiting.Value.Write(w, clock);
        }

        public static Awaiting? ReadOptional(ref BitReader r, float clock)
            => r.Bool() ? Read(ref r, clock) : (Awaiting?)null;

        public override string ToString()
            => $"seat {Seat} {Kind} #{Seq} until {Deadline:0.0}s";
    }
}
