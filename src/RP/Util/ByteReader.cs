/*
 * Decodes values from a slice of a byte array in the layout ByteWriter produces, moving one cursor
 * toward the slice end. Any read that would pass that end throws FormatException instead of
 * returning partial data. Strings and byte arrays are read as a varint length followed by that
 * many bytes.
 */
using System;
using System.Text;

namespace RP.Util
{
    /// <summary>Bounds-checked little-endian decoder over a fixed buffer slice.</summary>
    public sealed class ByteReader
    {
        private readonly byte[] _buf;
        private int _pos;
        private readonly int _end;

        public ByteReader(byte[] buf, int offset = 0, int count = -1)
        {
            _buf = buf ?? Array.Empty<byte>();
            _pos = offset;
            // A negative count means "up to the array end". Otherwise the end is clamped to the
            // array length, so offset 10 and count 100 on a 50-byte array stop at 50.
            _end = count < 0 ? _buf.Length : Math.Min(_buf.Length, offset + count);
        }

        public bool AtEnd { get { return _pos >= _end; } }
        public int Position { get { return _pos; } }

        public byte Byte()
        {
            if (_pos >= _end) { throw new FormatException("RP data ends early"); }
            return _buf[_pos++];
        }

        public bool Bool() { return Byte() != 0; }

        public ulong VarU()
        {
            ulong v = 0;
            // Each byte carries 7 bits, lowest group first. Ten bytes cover shifts 0 to 63, so a
            // tenth byte that still has its continuation flag set is rejected.
            for (int shift = 0; shift < 70; shift += 7)
            {
                byte b = Byte();
                v |= ((ulong)(b & 0x7F)) << shift;
                if ((b & 0x80) == 0) { return v; }
            }
            throw new FormatException("RP varint too long");
        }

        public long VarS()
        {
            ulong v = VarU();
            // Undoes zig-zag: even values decode to non-negative numbers and odd values to
            // negative ones, so 3 gives -2 and 4 gives 2.
            return (long)(v >> 1) ^ (-(long)(v & 1));
        }

        public double Double()
        {
            long bits = 0;
            for (int i = 0; i < 8; i++) { bits |= ((long)Byte()) << (i * 8); }
            return BitConverter.Int64BitsToDouble(bits);
        }

        public string Str()
        {
            ulong len = VarU();
            // A length of 0 marks null, so an empty string arrives as length 1 with n = 0. The
            // checked cast throws OverflowException, not FormatException, for lengths beyond int
            // range.
            if (len == 0) { return null; }
            int n = checked((int)(len - 1));
            if (n > _end - _pos) { throw new FormatException("RP string runs past the end"); }
            string s = Encoding.UTF8.GetString(_buf, _pos, n);
            _pos += n;
            return s;
        }

        public byte[] Bytes()
        {
            int n = checked((int)VarU());
            if (n > _end - _pos) { throw new FormatException("RP bytes run past the end"); }
            var b = new byte[n];
            Buffer.BlockCopy(_buf, _pos, b, 0, n);
            _pos += n;
            return b;
        }
    }
}
