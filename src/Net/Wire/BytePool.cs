using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// A free list of byte arrays by power-of-two size, 64 bytes to
    /// 64 KiB. Larger requests are allocated and never kept.
    /// </summary>
    public sealed class BytePool
    {
        const int MinShift = 6;                     // 64 bytes
        const int MaxShift = 16;                    // 64 KiB
        const int KeepPerSize = 512;

        readonly Stack<byte[]>[] _free = new Stack<byte[]>[MaxShift - MinShift + 1];

        public BytePool()
        {
            for (int i = 0; i < _free.Length; i++)
                _free[i] = new Stack<byte[]>();
        }

        public byte[] Rent(int size)
        {
            int shift = ShiftFor(size);
            // Arrays over 64 KiB are made at the exact size, and Return then drops them.
            if (shift > MaxShift)
                return new byte[size];

            var bucket = _free[shift - MinShift];
            // The array comes back rounded up to a power of two, so a request for 100 gets 128
            // bytes, and its old contents are not cleared.
            return bucket.Count > 0 ? bucket.Pop() : new byte[1 << shift];
        }

        public void Return(byte[] array)
        {
            if (array == null)
                return;
            int shift = ShiftFor(array.Length);
            // Not a size this pool hands out: leave it to the garbage
            // collector rather than giving the next renter a buffer of
            // the wrong length.
            if (shift > MaxShift || (1 << shift) != array.Length)
                return;

            var bucket = _free[shift - MinShift];
            // At most 512 arrays are kept for each size; any more are left to the garbage
            // collector.
            if (bucket.Count < KeepPerSize)
                bucket.Push(array);
        }

        /// <summary>
        /// Rents an array and copies the given range into its start.
        /// </summary>
        public byte[] Copy(byte[] data, int offset, int length)
        {
            byte[] copy = Rent(Math.Max(1, length));
            if (length > 0)
                System.Buffer.BlockCopy(data, offset, copy, 0, length);
            return copy;
        }

        static int ShiftFor(int size)
        {
            int shift = MinShift;
            while (shift <= MaxShift && (1 << shift) < size)
                shift++;
            return shift;
        }
    }
}
