using System;
using System.Collections.Generic;
using System.Text;

namespace Net.Wire
{
    /// <summary>
    /// Packs values into bits, least significant first, byte-aligned
    /// at the end.
    /// </summary>
    public sealed class BitWriter
    {
        public BitWriter(int capacity = 1280)
        {
            _buffer = new byte[Math.Max(16, capacity)];
        }

        // Idle writers, reused by Rent.
        static readonly Stack<BitWriter> Pool = new();

        public static BitWriter Rent()
        {
            var w = Pool.Count > 0 ? Pool.Pop() : new BitWriter();
            // Clearing the flag here lets a rented writer be returned once more.
            w._pooled = false;
            w.Reset();
            return w;
        }

        // Hand the writer back to the pool. A second Return is ignored.
        public void Return()
        {
            if (_pooled)
                return;                 // already returned
            Reset();
            _pooled = true;
            // When the pool is full the writer is dropped, but _pooled stays set, so a later
            // Return is still a no-op.
            if (Pool.Count < PoolMost)
                Pool.Push(this);
        }

        public void Reset() => _bits = 0;

        public int BitLength => _bits;
        public int ByteLength => (_bits + 7) >> 3;
        public byte[] Buffer => _buffer;

        // The buffer grows by doubling, up to MostBytes; a larger
        // message throws.
        const int MostBytes = 0x0FFFFFFF;

        void Room(long bits)
        {
            // Computed in long so _bits + bits cannot overflow int before the cap is checked.
            long needed = ((long)_bits + bits + 7) >> 3;
            if (needed > MostBytes)
                throw new InvalidOperationException($"A message of {needed} bytes is too large");
            int n = (int)needed;

            if (n <= _buffer.Length)
                return;

            // Bigger buffer
            int size = _buffer.Length;
            // Doubling from the current size: 1280 bytes needing 3000 becomes 2560, then 5120.
            while (size < n)
                size <<= 1;
            Array.Resize(ref _buffer, size);
        }

        public void Bits(uint value, int count)
        {
            if (count < 0 || count > 32)
                throw new ArgumentOutOfRangeException(nameof(count), "0 to 32 bits at a time");
            if (count == 0)
                return;
            Room(count);
            if (count < 32)
                value &= (1u << count) - 1u;

            while (count > 0)
            {
                int byteIndex = _bits >> 3;
                int bitIndex = _bits & 7;
                int take = Math.Min(8 - bitIndex, count);
                uint chunk = value & ((1u << take) - 1u);
                // The first bits in a byte assign rather than OR, so bytes left from before a
                // Reset are overwritten. This holds only because writing always appends.
                if (bitIndex == 0)
                    _buffer[byteIndex] = (byte)chunk;
                else
                    _buffer[byteIndex] |= (byte)(chunk << bitIndex);
                value >>= take;
                count -= take;
                _bits += take;
            }
        }

        public void Bool(bool v) => Bits(v ? 1u : 0u, 1);
        public void U8(byte v) => Bits(v, 8);
        public void U16(ushort v) => Bits(v, 16);
        public void U32(uint v) => Bits(v, 32);
        public void U64(ulong v)
        {
            // Low half first, matching BitReader.U64.
            Bits((uint)v, 32);
            Bits((uint)(v >> 32), 32);
        }

        // LEB128: seven bits a byte, the top bit says more follow.
        public void VarU(uint v)
        {
            // 300 is sent as 0xAC 0x02. Each byte goes through Bits, so the stream need not be
            // aligned.
            while (v >= 0x80)
            {
                Bits((v & 0x7F) | 0x80, 8);
                v >>= 7;
            }
            Bits(v, 8);
        }

        /// <summary>
        /// Zigzag maps 0, -1, 1, -2 to 0, 1, 2, 3, so small negative values stay short.
        /// </summary>
        public void VarS(int v) => VarU(Zig(v));

        // Exp-Golomb of order k.
        public void Gamma(uint v, int k)
        {
            if (k < 0 || k > 31)
                throw new ArgumentOutOfRangeException(nameof(k), "order 0 to 31");
            // v + 2^k is below 2^33, so bits is at most 32 and the tail fits one Bits call. For v
            // 5 and k 0: shifted 6 (110), giving 00, 1, then 10.
            ulong shifted = (ulong)v + (1uL << k);
            int bits = TopBit(shifted);             // >= k, so no underflow
            int prefix = bits - k;
            Bits(0, prefix);
            // This 1 is the top bit of shifted, so only the bits below it follow.
            Bits(1, 1);
            if (bits > 0)
                Bits((uint)(shifted & ((1uL << bits) - 1)), bits);
        }

        public void F16(float v) => Bits(HalfFloat.FromFloat(v), 16);
        public void F32(float v)
        {
            var u = new FloatBits { F = v };
            Bits(u.U, 32);
        }

        // Length-prefixed UTF-8, cut at a character boundary when too long.
        public void Str8(string s, int maxBytes = 255) => Text(s, Math.Min(maxBytes, 255), 8);
        public void Str16(string s, int maxBytes = 4096) => Text(s, Math.Min(maxBytes, 65535), 16);

        void Text(string s, int maxBytes, int lengthBits)
        {
            if (string.IsNullOrEmpty(s) || maxBytes <= 0)
            {
                Bits(0, lengthBits);
                return;
            }

            int bytes = Encoding.UTF8.GetByteCount(s);
            if (_text.Length < bytes + 1)
                _text = new byte[Math.Max(bytes + 1, _text.Length * 2)];
            Encoding.UTF8.GetBytes(s, 0, s.Length, _text, 0);

            if (bytes > maxBytes)
            {
                bytes = maxBytes;
                // Back up while the byte at the cut is a UTF-8 continuation byte (10xxxxxx). "é"
                // is C3 A9, so a cut at 1 falls back to 0.
                while (bytes > 0 && (_text[bytes] & 0xC0) == 0x80)
                    bytes--;
            }
            Bits((uint)bytes, lengthBits);
            Bytes(_text, 0, bytes);
        }

        // Raw bytes: a block copy when aligned, bit by bit otherwise.
        public void Bytes(byte[] b, int offset, int count)
        {
            if (count <= 0)
                return;
            if (b == null || offset < 0 || count > b.Length - offset)
                throw new ArgumentOutOfRangeException(nameof(count), "outside the array");

            Room(count * 8L);
            // A block copy is possible only when the write position is on a byte boundary.
            if ((_bits & 7) == 0)
            {
                System.Buffer.BlockCopy(b, offset, _buffer, _bits >> 3, count);
                _bits += count << 3;
                return;
            }

            for (int i = 0; i < count; i++)
                Bits(b[offset + i], 8);
        }

        // Pad to a whole byte
        public void Align()
        {
            // With 3 bits used in the last byte, 5 are padded; with 0 used, none are.
            int pad = (8 - (_bits & 7)) & 7;
            Bits(0, pad);
        }

        internal static uint Zig(int v) => unchecked((uint)((v << 1) ^ (v >> 31)));
        internal static int Zag(uint v) => unchecked((int)(v >> 1) ^ -(int)(v & 1));

        // Index of the highest set bit, floor(log2(v)); 0 for 0 and 1.
        static int TopBit(ulong v)
        {
            int bits = 0;
            while ((v >>= 1) != 0)
                bits++;
            return bits;
        }

        byte[] _buffer;
        int _bits;
        byte[] _text = new byte[64];

        // At most this many idle writers are kept; _pooled is set while
        // a writer sits in the pool, so a second Return does not push it
        // twice.
        const int PoolMost = 64;
        bool _pooled;
    }
}
