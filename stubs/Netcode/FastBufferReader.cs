// Stand-in for Netcode for GameObjects' FastBufferReader: reads a received message's bytes.
using System;

namespace Unity.Netcode
{
    /// <summary>A received message. Like the real reader it is valid only during the callback that hands it out.</summary>
    public struct FastBufferReader : IDisposable
    {
        private Cursor _cursor;

        internal FastBufferReader(byte[] bytes, int offset, int length)
        {
            _cursor = new Cursor { Bytes = bytes, Start = offset, Length = length };
        }

        public int Length
        {
            get { return _cursor == null ? 0 : _cursor.Length; }
        }

        public int Position
        {
            get { return _cursor == null ? 0 : _cursor.Position; }
        }

        /// <summary>Reads <paramref name="size"/> bytes into <paramref name="value"/> at <paramref name="offset"/>; a null array is made to fit.</summary>
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (_cursor == null || _cursor.Disposed)
            {
                throw new ObjectDisposedException(nameof(FastBufferReader), "The reader is not initialized or was disposed.");
            }
            if (size < 0 || offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            if (size > _cursor.Length - _cursor.Position)
            {
                throw new OverflowException("Reading past the end of the buffer: " + size + " bytes at " + _cursor.Position + " of " + _cursor.Length + ".");
            }
            if (value == null)
            {
                value = new byte[offset + size];
            }
            if (size > value.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(size), "The array is too small for the bytes asked for.");
            }
            Buffer.BlockCopy(_cursor.Bytes, _cursor.Start + _cursor.Position, value, offset, size);
            _cursor.Position += size;
        }

        public void Dispose()
        {
            if (_cursor != null)
            {
                _cursor.Disposed = true;
            }
        }

        private sealed class Cursor
        {
            public byte[] Bytes;
            public int Start;
            public int Length;
            public int Position;
            public bool Disposed;
        }
    }
}
