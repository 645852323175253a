using System;

namespace Net.Wire
{
    /// <summary>
    /// The bit layout of entity state records: a 16-bit field mask, then
    /// the masked groups in order. Positions go out either whole or as a
    /// gamma-coded difference from a baseline.
    /// </summary>
    public static class StateCodec
    {
        /// <summary>Bits per axis of a position.</summary>
        public const int PosBits = 21;

        /// <summary>Bits per axis of velocity — 10 (signed -511…511).</summary>
        public const int VelBits = 10;

        /// <summary>Bits of a record's base age: 0 (full) to 63.</summary>
        public const int BaseAgeBits = 6;

        /// <summary>Bits in the field mask.</summary>
        public const int MaskBits = 16;

        public const int PosDeltaOrder = 2;

        /// <summary>
        /// A position field is 21-bit two's complement, so it holds 2^20 - 1 above zero and 2^20
        /// below.
        /// </summary>
        public const int PosMost = (1 << (PosBits - 1)) - 1;   //  1048575
        public const int PosLeast = -(1 << (PosBits - 1));      // -1048576

        /// <summary>±511, not ±512.</summary>
        public const int VelMost = (1 << (VelBits - 1)) - 1;    //  511
        public const int VelLeast = -VelMost;                   // -511

        /// <summary>The largest base age a record can carry.</summary>
        public const int MaxBaseAge = 63;

        public const StateField KnownFields = StateField.All;

        /// <summary>Fits a state into what this codec can represent, in
        /// place. Idempotent.</summary>
        public static void Normalize(ref EntityState s)
        {
            // Whole fields keep only their low bits, so an out-of-range value would come back
            // wrapped rather than clamped: X = 1048576 written in 21 bits reads back as -1048576.
            // Clamping first keeps a round trip exact.
            if (s.X > PosMost) s.X = PosMost;
            else if (s.X < PosLeast) s.X = PosLeast;
            if (s.Y > PosMost) s.Y = PosMost;
            else if (s.Y < PosLeast) s.Y = PosLeast;
            if (s.VX > VelMost) s.VX = VelMost;
            else if (s.VX < VelLeast) s.VX = VelLeast;
            if (s.VY > VelMost) s.VY = VelMost;
            else if (s.VY < VelLeast) s.VY = VelLeast;
        }

        /// <summary>The groups in which two states differ.</summary>
        public static StateField ExactDiff(in EntityState a, in EntityState b)
        {
            // Groups are compared whole: a change to X alone still marks Pos, and then both X and
            // Y are sent.
            var m = StateField.None;
            if (a.X != b.X || a.Y != b.Y) m |= StateField.Pos;
            if (a.VX != b.VX || a.VY != b.VY) m |= StateField.Vel;
            if (a.Move != b.Move) m |= StateField.Move;
            if (a.Aim != b.Aim) m |= StateField.Aim;
            if (a.Flags != b.Flags) m |= StateField.Flags;
            if (a.Stance != b.Stance) m |= StateField.Stance;
            if (a.Presses != b.Presses) m |= StateField.Presses;
            if (a.Weapon != b.Weapon) m |= StateField.Weapon;
            if (a.Health != b.Health || a.Stamina != b.Stamina) m |= StateField.Vitals;
            if (a.Brain != b.Brain) m |= StateField.Brain;
            if (a.Ref1 != b.Ref1) m |= StateField.Ref1;
            if (a.Ref2 != b.Ref2) m |= StateField.Ref2;
            if (a.Aux != b.Aux) m |= StateField.Aux;
            if (a.Look != b.Look) m |= StateField.Look;
            if (a.SampleDt != b.SampleDt) m |= StateField.SampleDt;
            return m;
        }

        /// <summary>Whether two states are equal in every group.</summary>
        public static bool Same(in EntityState a, in EntityState b) =>
            ExactDiff(in a, in b) == StateField.None;

        /// <summary>Copies the masked groups from one state into
        /// another.</summary>
        public static void Merge(ref EntityState into, in EntityState from, StateField mask)
        {
            // Each group is copied whole, the same way ExactDiff and WriteFields treat it.
            if ((mask & StateField.Pos) != 0) { into.X = from.X; into.Y = from.Y; }
            if ((mask & StateField.Vel) != 0) { into.VX = from.VX; into.VY = from.VY; }
            if ((mask & StateField.Move) != 0) into.Move = from.Move;
            if ((mask & StateField.Aim) != 0) into.Aim = from.Aim;
            if ((mask & StateField.Flags) != 0) into.Flags = from.Flags;
            if ((mask & StateField.Stance) != 0) into.Stance = from.Stance;
            if ((mask & StateField.Presses) != 0) into.Presses = from.Presses;
            if ((mask & StateField.Weapon) != 0) into.Weapon = from.Weapon;
            if ((mask & StateField.Vitals) != 0) { into.Health = from.Health; into.Stamina = from.Stamina; }
            if ((mask & StateField.Brain) != 0) into.Brain = from.Brain;
            if ((mask & StateField.Ref1) != 0) into.Ref1 = from.Ref1;
            if ((mask & StateField.Ref2) != 0) into.Ref2 = from.Ref2;
            if ((mask & StateField.Aux) != 0) into.Aux = from.Aux;
            if ((mask & StateField.Look) != 0) into.Look = from.Look;
            if ((mask & StateField.SampleDt) != 0) into.SampleDt = from.SampleDt;
        }

        /// <summary>
        /// Writes the masked groups (once each, in order). A full record
        /// writes positions whole; otherwise they go out as gamma-coded
        /// differences from <paramref name="baseline"/>.
        /// </summary>
        public static void WriteFields(BitWriter w, in EntityState s, in EntityState baseline,
            StateField mask, bool full)
        {
            // The groups go out in this fixed order with no tags. ReadFields and FieldBits must
            // test the same bits in the same order, or every later field is misread.
            if ((mask & StateField.Pos) != 0)
            {
                // The reader takes a full position as absolute and a non-full one as an offset
                // added to what it already holds, so both sides must agree on full.
                if (full)
                {
                    WriteSigned(w, s.X, PosBits);
                    WriteSigned(w, s.Y, PosBits);
                }
                else
                {
                    // Zigzag keeps small moves short in either direction: a step of +3 maps to 6,
                    // which the order-2 code writes in 5 bits instead of 21.
                    w.Gamma(Zig(s.X - baseline.X), 2);
                    w.Gamma(Zig(s.Y - baseline.Y), 2);
                }
            }
            if ((mask & StateField.Vel) != 0)
            {
                WriteSigned(w, s.VX, VelBits);
                WriteSigned(w, s.VY, VelBits);
            }
            if ((mask & StateField.Move) != 0) w.U8(s.Move);
            if ((mask & StateField.Aim) != 0) w.U16(s.Aim);
            if ((mask & StateField.Flags) != 0) w.U16(s.Flags);
            if ((mask & StateField.Stance) != 0) w.U8(s.Stance);
            if ((mask & StateField.Presses) != 0) w.U32(s.Presses);
            if ((mask & StateField.Weapon) != 0) w.U32(s.Weapon);
            if ((mask & StateField.Vitals) != 0) { w.U8(s.Health); w.U8(s.Stamina); }
            if ((mask & StateField.Brain) != 0) w.U16(s.Brain);
            if ((mask & StateField.Ref1) != 0) w.VarU(s.Ref1);
            if ((mask & StateField.Ref2) != 0) w.VarU(s.Ref2);
            if ((mask & StateField.Aux) != 0) w.VarU(s.Aux);
            if ((mask & StateField.Look) != 0) w.U8(s.Look);
            // The signed value travels as its byte: -1 goes out as 0xFF, and the sbyte cast on
            // read restores it.
            if ((mask & StateField.SampleDt) != 0) w.U8((byte)s.SampleDt);
        }

        /// <summary>Reads the masked groups into <paramref name="s"/>,
        /// which holds the baseline for a non-full record. Unknown mask
        /// bits are refused.</summary>
        public static void ReadFields(ref BitReader r, ref EntityState s, StateField mask, bool full)
        {
            // A mask bit this reader has no group for means the writer laid out bits it cannot
            // skip. Reading on would misalign every field after it.
            if ((mask & ~KnownFields) != 0)
                throw new WireException("Unknown state field bits " + ((ushort)mask).ToString());
            if ((mask & StateField.Pos) != 0)
            {
                if (full)
                {
                    s.X = ReadSigned(ref r, PosBits);
                    s.Y = ReadSigned(ref r, PosBits);
                }
                else
                {
                    // The baseline is already in s, and the decoded offset is added to it rather
                    // than replacing it.
                    s.X += Zag(r.Gamma(2));
                    s.Y += Zag(r.Gamma(2));
                }
            }
            if ((mask & StateField.Vel) != 0)
            {
                // Ten sign-extended bits span -512 to 511, which a short always holds.
                s.VX = (short)ReadSigned(ref r, VelBits);
                s.VY = (short)ReadSigned(ref r, VelBits);
            }
            if ((mask & StateField.Move) != 0) s.Move = r.U8();
            if ((mask & StateField.Aim) != 0) s.Aim = r.U16();
            if ((mask & StateField.Flags) != 0) s.Flags = r.U16();
            if ((mask & StateField.Stance) != 0) s.Stance = r.U8();
            if ((mask & StateField.Presses) != 0) s.Presses = r.U32();
            if ((mask & StateField.Weapon) != 0) s.Weapon = r.U32();
            if ((mask & StateField.Vitals) != 0) { s.Health = r.U8(); s.Stamina = r.U8(); }
            if ((mask & StateField.Brain) != 0) s.Brain = r.U16();
            if ((mask & StateField.Ref1) != 0) s.Ref1 = r.VarU();
            if ((mask & StateField.Ref2) != 0) s.Ref2 = r.VarU();
            if ((mask & StateField.Aux) != 0) s.Aux = r.VarU();
            if ((mask & StateField.Look) != 0) s.Look = r.U8();
            if ((mask & StateField.SampleDt) != 0) s.SampleDt = (sbyte)r.U8();
        }

        /// <summary>How many bits <see cref="WriteFields"/> writes for
        /// the same arguments.</summary>
        public static int FieldBits(in EntityState s, in EntityState baseline, StateField mask, bool full)
        {
            // This must add exactly what WriteFields writes for the same arguments, group by
            // group.
            var bits = 0;
            if ((mask & StateField.Pos) != 0)
                bits += full
                    ? 2 * PosBits
                    : GammaBits(Zig(s.X - baseline.X), 2) + GammaBits(Zig(s.Y - baseline.Y), 2);
            if ((mask & StateField.Vel) != 0) bits += 2 * VelBits;
            if ((mask & StateField.Move) != 0) bits += 8;
            if ((mask & StateField.Aim) != 0) bits += 16;
            if ((mask & StateField.Flags) != 0) bits += 16;
            if ((mask & StateField.Stance) != 0) bits += 8;
            if ((mask & StateField.Presses) != 0) bits += 32;
            if ((mask & StateField.Weapon) != 0) bits += 32;
            if ((mask & StateField.Vitals) != 0) bits += 16;
            if ((mask & StateField.Brain) != 0) bits += 16;
            if ((mask & StateField.Ref1) != 0) bits += VarUBits(s.Ref1);
            if ((mask & StateField.Ref2) != 0) bits += VarUBits(s.Ref2);
            if ((mask & StateField.Aux) != 0) bits += VarUBits(s.Aux);
            if ((mask & StateField.Look) != 0) bits += 8;
            if ((mask & StateField.SampleDt) != 0) bits += 8;
            return bits;
        }

        /// <summary>Writes a whole state: the mask of groups that differ
        /// from the default state, then those groups.</summary>
        public static void WriteFull(BitWriter w, in EntityState s)
        {
            // Against the default state, every group that holds its default is left out of the
            // mask. ReadFull starts from the default too, so those groups come back unchanged. An
            // all-default state is just the 16-bit mask.
            var empty = default(EntityState);
            var mask = ExactDiff(in s, in empty);
            w.U16((ushort)mask);
            WriteFields(w, in s, in empty, mask, true);
        }

        /// <summary>How many bits <see cref="WriteFull"/> writes.</summary>
        public static int FullBits(in EntityState s)
        {
            var empty = default(EntityState);
            return MaskBits + FieldBits(in s, in empty, ExactDiff(in s, in empty), true);
        }

        /// <summary>Reads a state written by <see cref="WriteFull"/>.</summary>
        public static EntityState ReadFull(ref BitReader r)
        {
            var mask = (StateField)r.U16();
            var s = default(EntityState);
            // Full positions are read whole, so the default state only supplies the groups the
            // mask omits.
            ReadFields(ref r, ref s, mask, true);
            return s;
        }

        /// <summary>Writes one record: the id delta, the base age (0 for
        /// a full record), the mask and the masked groups.</summary>
        public static void WriteRecord(BitWriter w, uint idDelta, int baseAge, StateField mask,
            in EntityState s, in EntityState baseline)
        {
            // The age has 6 bits, so 64 would wrap to 0 and be read back as a full record.
            if (baseAge < 0 || baseAge > MaxBaseAge)
                throw new ArgumentOutOfRangeException(nameof(baseAge), "0 (full) to 63");
            w.VarU(idDelta);
            w.Bits((uint)baseAge, BaseAgeBits);
            w.U16((ushort)mask);
            // Age 0 marks the record as full: positions go out whole, and the baseline is not
            // consulted for them.
            WriteFields(w, in s, in baseline, mask, baseAge == 0);
        }

        /// <summary>How many bits <see cref="WriteRecord"/> writes.</summary>
        public static int RecordBits(uint idDelta, int baseAge, StateField mask,
            in EntityState s, in EntityState baseline) =>
            VarUBits(idDelta) + BaseAgeBits + MaskBits + FieldBits(in s, in baseline, mask, baseAge == 0);

        /// <summary>Reads a record's head; the fields follow through
        /// <see cref="ReadFields"/>.</summary>
        public static void ReadRecordHead(ref BitReader r, out uint idDelta, out int baseAge, out StateField mask)
        {
            idDelta = r.VarU();
            // Six bits can only give 0 to 63, so no range check is needed here.
            baseAge = (int)r.Bits(BaseAgeBits);
            mask = (StateField)r.U16();
            // The head is refused here, before any field is read, so a bad head never reaches
            // ReadFields.
            if ((mask & ~KnownFields) != 0)
                throw new WireException("Unknown state field bits " + ((ushort)mask).ToString());
        }

        /// <summary>Zigzag-maps a signed value onto an unsigned one.</summary>
        public static uint Zig(int v) => (uint)((v << 1) ^ (v >> 31));

        /// <summary>Inverse of <see cref="Zig"/>.</summary>
        public static int Zag(uint v) => (int)(v >> 1) ^ -(int)(v & 1);

        /// <summary>Size of <see cref="BitWriter.VarU"/>(v) in bits.</summary>
        public static int VarUBits(uint v)
        {
            // One byte carries each 7 bits of payload: 127 takes 8 bits, 128 takes 16, 16384 takes
            // 24, and the largest uint takes 40.
            var bytes = 1;
            while (v >= 128) { v >>= 7; bytes++; }
            return bytes * 8;
        }

        /// <summary>Size of the exp-Golomb code of order
        /// <paramref name="k"/> that <see cref="BitWriter.Gamma"/> writes
        /// for <paramref name="v"/>.</summary>
        public static int GammaBits(uint v, int k)
        {
            // Adding 2^k before taking the log shifts every value into the k-bit suffix range. The
            // sum is widened to ulong so a v near uint.MaxValue cannot wrap.
            var x = v + (1ul << k);
            var log = 0;
            while ((x >>= 1) != 0) log++;
            // The code is log - k zeros followed by the log + 1 bits of x. For k = 2, v = 0 gives
            // x = 4 and 3 bits; v = 4 gives x = 8 and 5 bits.
            return 2 * log - k + 1;
        }

        /// <summary>Writes the low bits of a signed value, two's
        /// complement in the field's width.</summary>
        public static void WriteSigned(BitWriter w, int v, int bits) =>
            w.Bits(((uint)v) & ((1u << bits) - 1), bits);

        /// <summary>Reads a signed value back out of a field
        /// <paramref name="bits"/> wide.</summary>
        public static int ReadSigned(ref BitReader r, int bits)
        {
            // Shifting the field to the top and back arithmetically copies its sign bit down. With
            // 10 bits the shift is 22: a raw 0x3FF comes back as -1, and 0x1FF as 511.
            var shift = 32 - bits;
            return ((int)r.Bits(bits) << shift) >> shift;
        }
    }
}
