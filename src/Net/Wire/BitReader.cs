/*
 * Reads values back from a byte range that was packed least significant bit first, keeping the
 * read position and the end as bit offsets into the caller's array. Every fixed-width, varint,
 * Exp-Golomb and float read goes through Bits, which checks the bits left and gathers up to 32
 * bits across byte boundaries. Strings, Bytes, Skip and Sub check whole bytes instead, and copy
 * directly when the position is byte-aligned. A read past the end or a malformed value throws
 * WireException.
 */
using System;
using System.Text;

namespace Net.Wire
{
    /// <summary>
    /// The reading end of <see cref="BitWriter"/>. A struct, so reading a
    /// datagram allocates nothing; hand it by reference.
    /// </summary>
    public struct BitReader
    {
        readonly byte[] _data;
        int _end, _at;

        public BitReader(byte[] data, int offset, int length)
        {
            if (data == null)
                throw new WireException("No data");
            if (offset < 0 || length < 0 || length > data.Length - offset)
                throw new WireException($"Range {offset}+{length} is outside {data.Length} bytes");
            // The same cap the writer has.
            if (offset + length > 0x0FFFFFFF)
                throw new WireException($"A message of {offset + length} bytes is too large");

            _data = data;
            // Positions are kept in bits; the cap above keeps (offset + length) << 3 within an
            // int, and an offset of 3 starts reading at bit 24.
            _at = offset << 3;
            _end = (offset + length) << 3;
        }

        public int BitsLeft => _end - _at;

        void Need(int bits)
        {
            if (bits < 0 || bits > _end - _at)
                throw new WireException($"Read past the end ({bits} bits wanted, {_end - _at} left)");
        }

        void NeedBytes(int bytes)
        {
            // Only whole bytes count: with 20 bits left, 2 bytes may be read.
            if (bytes < 0 || bytes > (_end - _at) >> 3)
                throw new WireException($"Read past the end ({bytes} bytes wanted, {(_end - _at) >> 3} left)");
        }

        public uint Bits(int count)
        {
            if (count < 0 || count > 32)
                throw new WireException("0 to 32 bits at a time");
            if (count == 0)
                return 0;
            Need(count);

            uint result = 0;
            int taken = 0;

            while (taken < count)
            {
                // Each pass takes what remains of the current byte: at _at 13 reading 10 bits, 3
                // bits come from the top of byte 1 into result bits 0 to 2, then 7 bits from byte
                // 2 into bits 3 to 9.
                int byteIndex = _at >> 3, bitIndex = _at & 7;
                int take = Math.Min(8 - bitIndex, count - taken);

                uint chunk = (uint)(_data[byteIndex] >> bitIndex) & ((1u << take) - 1u);
                result |= chunk << taken;
                taken += take;
                _at += take;
            }
            return result;
        }

        public bool Bool() => Bits(1) != 0;
        public byte U8() => (byte)Bits(8);
        public ushort U16() => (ushort)Bits(16);
        public uint U32() => Bits(32);
        public ulong U64()
        {
            // The low half comes first, the order the writer's U64 uses.
            ulong lo = Bits(32);
            ulong hi = Bits(32);
            return lo | (hi << 32);
        }

        public uint VarU()
        {
            uint result = 0;
            for (int shift = 0; shift < 5; shift++)
            {
                uint b = Bits(8);
                // The fifth byte lands at bit 28, so only 4 bits fit; any larger byte,
                // continuation bit included, would overflow 32 bits.
                if (shift == 4 && b > 0x0F)
                    throw new WireException("Varint longer than 32 bits");
                result |= (b & 0x7F) << (7 * shift);
                if ((b & 0x80) == 0)
                    return result;
            }
            throw new WireException("Varint longer than 32 bits");
        }

        /// <summary>
        /// Zigzag decoding maps 0, 1, 2, 3 to 0, -1, 1, -2.
        /// </summary>
        public int VarS() => BitWriter.Zag(VarU());

        public uint Gamma(int k)
        {
            if (k < 0 || k > 31)
                throw new WireException("Exp-Golomb order 0 to 31");

            int prefix = 0;
            // Counts zero bits up to the first one; with k 0, the code 011 gives prefix 1, reads 1
            // more bit, shifted 3 and value 2.
            while (!Bool())
                if (++prefix > 32)
                    throw new WireException("Exp-Golomb prefix too long");

            int bits = prefix + k;
            if (bits > 32)                          // more than one read can take
                throw new WireException("Exp-Golomb value too large");

            // A long, so that 1 << 32 does not overflow when bits is 32.
            long shifted = (1L << bits) | (bits > 0 ? Bits(bits) : 0u);
            long v = shifted - (1L << k);
            // The leading one of a 32-bit code can still take the value
            // past a uint.
            if ((ulong)v > uint.MaxValue)
                throw new WireException("Exp-Golomb value too large");
            return (uint)v;
        }

        public float F16() => HalfFloat.ToFloat((ushort)Bits(16));
        public float F32()
        {
            var u = new FloatBits { U = Bits(32) };
            return u.F;
        }

        public string Str8(int maxBytes = 255) => Text(8, maxBytes);
        public string Str16(int maxBytes = 4096) => Text(16, maxBytes);

        string Text(int lengthBits, int maxBytes)
        {
            // The length is checked against maxBytes before any payload is read.
            int bytes = (int)Bits(lengthBits);
            if (bytes > maxBytes)
                throw new WireException($"String of {bytes} bytes, at most {maxBytes} allowed");
            if (bytes == 0)
                return string.Empty;

            NeedBytes(bytes);
            if ((_at & 7) == 0)
            {
                string s = Encoding.UTF8.GetString(_data, _at >> 3, bytes);
                _at += bytes << 3;
                return s;
            }

            // Unaligned text is gathered into the per-thread scratch array, grown to at least 256
            // bytes and then reused.
            if (_scratch == null || _scratch.Length < bytes)
                _scratch = new byte[Math.Max(bytes, 256)];
            Bytes(_scratch, 0, bytes);
            return Encoding.UTF8.GetString(_scratch, 0, bytes);
        }

        public void Bytes(byte[] into, int offset, int count)
        {
            if (count <= 0)
                return;
            if (into == null || offset < 0 || count > into.Length - offset)
                throw new WireException("Bytes do not fit the array given");

            NeedBytes(count);
            if ((_at & 7) == 0)
            {
                System.Buffer.BlockCopy(_data, _at >> 3, into, offset, count);
                _at += count << 3;
                return;
            }

            for (int i = 0; i < count; i++)
                into[offset + i] = (byte)Bits(8);
        }

        // Move past whole bytes without reading them.
        public void Skip(int bytes)
        {
            if (bytes < 0)
                throw new WireException("Cannot skip backwards");
            NeedBytes(bytes);
            _at += bytes << 3;
        }

        // A reader over the next bytes, which this one then moves past.
        public BitReader Sub(int bytes)
        {
            NeedBytes(bytes);
            // The copy shares the array and starts at the current position; only its end is
            // narrowed, while this reader moves past the same bytes.
            var sub = this;
            sub._end = _at + (bytes << 3);
            _at = sub._end;
            return sub;
        }

        public void Align()
        {
            // Bits up to the next byte boundary: at bit 5 within a byte, 3; already aligned, 0.
            int pad = (8 - (_at & 7)) & 7;
            Need(pad);
            _at += pad;
        }

        /// <summary>
        /// A ThreadStatic field starts null on each thread, hence the null check before use.
        /// </summary>
        [ThreadStatic] static byte[] _scratch;
    }
}
