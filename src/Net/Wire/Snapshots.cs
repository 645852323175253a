namespace Net.Wire
{
    /// <summary>
    /// What every snapshot carries before its records: its sequence and tick, the echo of the
    /// client's latest time with how long it was held and how late the tick went out (half
    /// milliseconds), the newest owner state acked, and, when set, a correction of the owner's body
    /// and the owner's own vitals.
    /// </summary>
    public struct SnapshotHeader
    {
        public ushort Seq;
        public uint ServerTick;
        public ushort EchoClientTimeMs;
        public byte HoldHalfMs;
        public byte SendLagHalfMs;
        public ushort OwnerAck;
        /// <summary>The link's budget left entities out of this snapshot.</summary>
        public bool BudgetLimited;
        public bool HasCorrection;
        public Correction Correction;
        public bool HasVitals;
        public OwnVitals Vitals;

        /// <summary>Bytes the header takes on the wire, with the message byte in front of it.</summary>
        public int Bytes
        {
            get
            {
                int bits = 8 + 16 + 32 + 16 + 8 + 8 + 16 + 3;
                if (HasCorrection)
                    bits += StateCodec.VarUBits(StateCodec.Zig(Correction.X)) + StateCodec.VarUBits(StateCodec.Zig(Correction.Y)) + 16 + 8;
                if (HasVitals) bits += 6 * 8;
                return (bits + 7) >> 3;
            }
        }
    }

    /// <summary>Writes a snapshot: the message byte and header, the record count, then the records.</summary>
    public static class SnapshotWriter
    {
        public static void WriteHeader(BitWriter w, in SnapshotHeader h)
        {
            w.U8(Msg.Snapshot);
            w.U16(h.Seq);
            w.U32(h.ServerTick);
            w.U16(h.EchoClientTimeMs);
            w.U8(h.HoldHalfMs);
            w.U8(h.SendLagHalfMs);
            w.U16(h.OwnerAck);
            w.Bool(h.BudgetLimited);
            w.Bool(h.HasCorrection);
            w.Bool(h.HasVitals);
            if (h.HasCorrection)
            {
                w.VarS(h.Correction.X);
                w.VarS(h.Correction.Y);
                w.U16(h.Correction.AfterOwnerSeq);
                w.U8((byte)h.Correction.Reason);
            }
            if (h.HasVitals)
            {
                w.U8(h.Vitals.Health);
                w.U8(h.Vitals.MaxHealthQuarter);
                w.U8(h.Vitals.Stamina);
                w.U8(h.Vitals.Bleed);
                w.U16(h.Vitals.Impairment);
            }
        }

        public static void WriteCount(BitWriter w, int count) => w.VarU((uint)System.Math.Max(0, count));

        /// <summary>The records, bit for bit: they are packed, so the last byte may be partly filled.</summary>
        public static void Append(BitWriter w, BitWriter records)
        {
            if (records == null) return;
            int bits = records.BitLength;
            int whole = bits >> 3;
            w.Bytes(records.Buffer, 0, whole);
            int rest = bits & 7;
            if (rest > 0) w.Bits(records.Buffer[whole], rest);
        }
    }

    /// <summary>Reads what <see cref="SnapshotWriter"/> wrote, after the message byte.</summary>
    public static class SnapshotReader
    {
        public static SnapshotHeader ReadHeader(ref BitReader r)
        {
            var h = new SnapshotHeader
            {
                Seq = r.U16(),
                ServerTick = r.U32(),
                EchoClientTimeMs = r.U16(),
                HoldHalfMs = r.U8(),
                SendLagHalfMs = r.U8(),
                OwnerAck = r.U16(),
                BudgetLimited = r.Bool(),
                HasCorrection = r.Bool(),
                HasVitals = r.Bool(),
            };
            if (h.HasCorrection)
            {
                h.Correction = new Correction
                {
                    X = r.VarS(),
                    Y = r.VarS(),
                    AfterOwnerSeq = r.U16(),
                    Reason = (CorrectionReason)r.U8(),
                };
            }
            if (h.HasVitals)
            {
                h.Vitals = new OwnVitals
                {
                    Health = r.U8(),
                    MaxHealthQuarter = r.U8(),
                    Stamina = r.U8(),
                    Bleed = r.U8(),
                    Impairment = r.U16(),
                };
            }
            return h;
        }

        public static int ReadCount(ref BitReader r)
        {
            uint n = r.VarU();
            if (n > 65535) throw new WireException("A snapshot of " + n + " records");
            return (int)n;
        }
    }
}
