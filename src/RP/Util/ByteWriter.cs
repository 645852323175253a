/*
 * Encodes values into a growing byte array in the layout ByteReader reads: single bytes, LEB128
 * and zig-zag varints, 8-byte little-endian doubles, and length-prefixed strings and byte arrays.
 * ToArray copies only the written prefix, so appending can go on after it.
 */
using System;
using System.Text;

namespace RP.Util
{
    /// <summary>Append-only little-endian encoder (growable buffer).</summary>
    public sealed class ByteWriter
    {
        private byte[] _buf;
        private int _len;

        public ByteWriter(int capacity = 64) { _buf = new byte[Math.Max(8, capacity)]; }
        public int Length { get { return _len; } }
        public byte[] ToArray()
        {
            var a = new byte[_len];
            Buffer.BlockCopy(_buf, 0, a, 0, _len);
            return a;
        }

        private void Grow(int n)
        {
            if (_len + n <= _buf.Length) { return; }
            int cap = _buf.Length * 2;
            // Capacity doubles until the data fits. A 64-byte buffer holding 10 bytes and asked
            // for 200 more grows to 256.
            while (cap < _len + n) { cap *= 2; }
            Array.Resize(ref _buf, cap);
        }

        public void Byte(byte b) { Grow(1); _buf[_len++] = b; }
        public void Bool(bool b) { Byte(b ? (byte)1 : (byte)0); }

        /// <summary>Unsigned LEB128 varint.</summary>
        public void VarU(ulong v)
        {
            // Writes the low 7 bits with the continuation flag while higher bits remain, and the
            // byte cast drops the rest. For example, 300 is written as 0xAC then 0x02.
            while (v >= 128) { Byte((byte)(v | 0x80)); v >>= 7; }
            Byte((byte)v);
        }

        /// <summary>Zig-zag signed varint.</summary>
        public void VarS(long v) { VarU((ulong)((v << 1) ^ (v >> 63))); }

        public void Double(double d)
        {
            long bits = BitConverter.DoubleToInt64Bits(d);
            for (int i = 0; i < 8; i++) { Byte((byte)(bits >> (i * 8))); }
        }

        /// <summary>Null-aware string: varint length+1, then UTF-8. Null → 0.</summary>
        public void Str(string s)
        {
            if (s == null) { VarU(0); return; }
            byte[] b = Encoding.UTF8.GetBytes(s);
            // The length is stored plus one so that 0 can mean null, which makes "" the single
            // byte 1.
            VarU((ulong)b.Length + 1);
            Grow(b.Length);
            Buffer.BlockCopy(b, 0, _buf, _len, b.Length);
            _len += b.Length;
        }

        public void Bytes(byte[] b)
        {
            // Unlike Str, null and empty arrays both write length 0, so ByteReader.Bytes returns
            // an empty array for either.
            VarU((ulong)(b != null ? b.Length : 0));
            if (b == null || b.Length == 0) { return; }
            Grow(b.Length);
            Buffer.BlockCopy(b, 0, _buf, _len, b.Length);
            _len += b.Length;
        }
    }
}
