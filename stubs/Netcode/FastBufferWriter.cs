// Stand-in for Netcode for GameObjects' FastBufferWriter: a growable byte buffer a message is written into.
using System;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>
    /// A value that shares one buffer between its copies, as the real writer does, so a copy passed
    /// to a send sees what was written. It grows up to maxSize (never past it when maxSize is below size).
    /// </summary>
    public struct FastBufferWriter : IDisposable
    {
        private Buffer _buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            _buffer = new Buffer
            {
                Bytes = new byte[size],
                MaxSize = Math.Max(size, maxSize)
            };
        }

        /// <summary>The furthest byte written so far.</summary>
        public int Length
        {
            get { return _buffer == null ? 0 : Math.Max(_buffer.Length, _buffer.Position); }
        }

        public int Position
        {
            get { return _buffer == null ? 0 : _buffer.Position; }
        }

        public int Capacity
        {
            get { return _buffer == null ? 0 : _buffer.Bytes.Length; }
        }

        public int MaxCapacity
        {
            get { return _buffer == null ? 0 : _buffer.MaxSize; }
        }

        /// <summary>Makes room for <paramref name="bytes"/> more bytes at the position, growing if allowed; false when they do not fit.</summary>
        public bool TryBeginWrite(int bytes)
        {
            Buffer buffer = Live();
            if (bytes < 0)
            {
                return false;
            }
            long end = (long)buffer.Position + bytes;
            if (end <= buffer.Bytes.Length)
            {
                return true;
            }
            if (end > buffer.MaxSize)
            {
                return false;
            }
            int grown = (int)Math.Min(buffer.MaxSize, Math.Max(end, Math.Max(16L, buffer.Bytes.Length * 2L)));
            Array.Resize(ref buffer.Bytes, grown);
            return true;
        }

        /// <summary>Copies <paramref name="size"/> bytes of <paramref name="value"/> from <paramref name="offset"/> (all of them when size is -1).</summary>
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (size < 0)
            {
                size = value.Length - offset;
            }
            if (offset < 0 || size < 0 || size > value.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            if (!TryBeginWrite(size))
            {
                throw new OverflowException("Writing past the end of the buffer: " + size + " bytes at " + Position + " of at most " + MaxCapacity + ".");
            }
            Buffer buffer = _buffer;
            System.Buffer.BlockCopy(value, offset, buffer.Bytes, buffer.Position, size);
            buffer.Position += size;
            buffer.Length = Math.Max(buffer.Length, buffer.Position);
        }

        /// <summary>A copy of the bytes written.</summary>
        public byte[] ToArray()
        {
            Buffer buffer = Live();
            var copy = new byte[Length];
            System.Buffer.BlockCopy(buffer.Bytes, 0, copy, 0, copy.Length);
            return copy;
        }

        /// <summary>The buffer itself, for the sender to frame the first <see cref="Length"/> bytes without a copy.</summary>
        internal byte[] Written
        {
            get { return Live().Bytes; }
        }

        public void Dispose()
        {
            if (_buffer != null)
            {
                _buffer.Disposed = true;
            }
        }

        private Buffer Live()
        {
            if (_buffer == null || _buffer.Disposed)
            {
                throw new ObjectDisposedException(nameof(FastBufferWriter), "The writer is not initialized or was disposed.");
            }
            return _buffer;
        }

        private sealed class Buffer
        {
            public byte[] Bytes;
            public int Position;
            public int Length;
            public int MaxSize;
            public bool Disposed;
        }
    }
}
