using Net.Wire;

namespace Net.Tables
{
    /// <summary>
    /// A player's move toward a table round, which may not become a decision.
    ///
    /// ExpectSeq lets the host check each act against whose the next answer is, and drop the ones that
    /// cannot apply.
    /// </summary>
    public readonly struct TableAct
    {
        /// <summary>The seq the player expected their act to take.</summary>
        public readonly ushort ExpectSeq;
        public readonly int Seat;
        public readonly DecisionKind Kind;
        public readonly int Value;

        public TableAct(ushort expectSeq, int seat, DecisionKind kind, int value)
        {
            ExpectSeq = expectSeq;
            Seat = seat;
            Kind = kind;
            Value = value;
        }

        public void Write(BitWriter w)
        {
            // The seat is not written. Read takes it from its caller.
            w.U16(ExpectSeq);
            w.U8((byte)Kind);
            w.VarS(Value);
        }

        public static TableAct Read(ref BitReader r, int seat)
        {
            ushort expect = r.U16();
            // The kind goes as a whole byte here, unlike the 5 bits it gets in the log.
            var kind = (DecisionKind)r.U8();
            // A player's act can only be a call they are answering - never a house decision, never an
            // unknown byte.
            if (!Decisions.Known(kind) || Decisions.ByHouse(kind))
                throw new WireException($"table act: {(byte)kind} is not a player's decision");

            return new TableAct(expect, seat, kind, r.VarS());
        }

        public override string ToString() => $"act seat {Seat} {Kind} {Value} (expects #{ExpectSeq})";
    }

    /// <summary>
    /// Where decisions come from when no actor writes them.
    ///
    /// House kinds and seats that are not human answer at once from the caller's AI; a human seat answers
    /// with the act it last made. It owns no game state: only whether the asked seat is human, which the
    /// caller passes in.
    /// </summary>
    public sealed class SoloTable : ITableAuthority
    {
        public bool Recorded => false;
        public System.Random House => null;

        public bool Decide(ITableSeats table, int seat, DecisionKind kind, System.Func<int> ai, out int value)
        {
            // House kinds and seats that are not human are answered at once by the AI.
            if (Decisions.ByHouse(kind) || !table.IsHuman(seat))
            {
                value = ai();
                return true;
            }

            // A held act answers only the same seat and kind, and only once.
            if (_seat == seat && _kind == kind)
            {
                value = _value;
                _seat = -1;
                return true;
            }

            // False means no answer yet.
            value = 0;
            return false;
        }

        private DecisionKind _kind;
        private int _value;

        private int _seat = -1;

        /// <summary>
        /// Holds a human seat's answer until the round asks for it.
        /// </summary>
        public void Act(ITableSeats table, int seat, DecisionKind kind, int value)
        {
            // Only one act is held. A later one replaces an earlier one not yet asked for.
            _seat = seat;
            _kind = kind;
            _value = value;
        }

        public void Round(ITableSeats table)
        {
        }
    }
}
