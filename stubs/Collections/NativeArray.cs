// Stand-in for Unity.Collections' NativeArray<T>: a fixed run of values, here held in managed memory; an engine part can hand out a view on memory of its own.
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    /// <summary>
    /// The values live in a <see cref="Memory{T}"/>: an array of its own, or a view that an engine part
    /// made with <see cref="NativeArrayViews"/> (a texture's pixels, say), so writes through it land there.
    /// Copies of the value share the memory, as the real one's do.
    /// </summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        private Memory<T> _memory;
        private bool _created;

        /// <summary>
        /// The allocator and options are ignored, so the managed array is always zeroed. Unity
        /// differs: with NativeArrayOptions.UninitializedMemory its contents are left unset.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            _memory = new T[length];
            _created = true;
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            _memory = (T[])array.Clone();
            _created = true;
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            _memory = array.AsReadOnlySpan().ToArray();
            _created = true;
        }

        internal NativeArray(Memory<T> memory)
        {
            _memory = memory;
            _created = true;
        }

        public bool IsCreated
        {
            get { return _created; }
        }

        public int Length
        {
            get { return _memory.Length; }
        }

        public T this[int index]
        {
            get { return _memory.Span[index]; }
            set { _memory.Span[index] = value; }
        }

        public void Dispose()
        {
            if (!_created)
            {
                throw new ObjectDisposedException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            }
            // After Dispose this array reads as empty, with any index out of range. Unity differs:
            // with its safety checks on, using a disposed array throws ObjectDisposedException.
            _memory = default;
            _created = false;
        }

        public Span<T> AsSpan() => _memory.Span;

        public ReadOnlySpan<T> AsReadOnlySpan() => _memory.Span;

        public T[] ToArray() => _memory.Span.ToArray();

        public void CopyFrom(T[] array) => Copy(array, this);

        public void CopyFrom(NativeArray<T> array) => Copy(array, this);

        public void CopyTo(T[] array) => Copy(this, array);

        public void CopyTo(NativeArray<T> array) => Copy(this, array);

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Copy(src.AsReadOnlySpan(), dst.AsSpan());

        public static void Copy(T[] src, NativeArray<T> dst) => Copy(src, dst.AsSpan());

        public static void Copy(NativeArray<T> src, T[] dst) => Copy(src.AsReadOnlySpan(), dst);

        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);

        public static void Copy(T[] src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);

        public static void Copy(NativeArray<T> src, T[] dst, int length) => Copy(src, 0, dst, 0, length);

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            src.AsReadOnlySpan().Slice(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            new ReadOnlySpan<T>(src, srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            src.AsReadOnlySpan().Slice(srcIndex, length).CopyTo(new Span<T>(dst, dstIndex, length));
        }

        private static void Copy(ReadOnlySpan<T> src, Span<T> dst)
        {
            if (src.Length != dst.Length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            src.CopyTo(dst);
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => _memory.Equals(other._memory);

        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);

        public override int GetHashCode() => _memory.GetHashCode();

        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);

        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);

        public struct Enumerator : IEnumerator<T>
        {
            private readonly NativeArray<T> _array;
            private int _index;

            public Enumerator(NativeArray<T> array)
            {
                _array = array;
                _index = -1;
            }

            public T Current
            {
                get { return _array[_index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                _index++;
                return _index < _array.Length;
            }

            public void Reset()
            {
                _index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    /// <summary>For engine parts: a NativeArray that is a view on memory they hold, so writes through it land there.</summary>
    internal static class NativeArrayViews
    {
        /// <summary>A view on the whole array.</summary>
        internal static NativeArray<T> Of<T>(T[] array) where T : struct
        {
            return new NativeArray<T>(array);
        }

        /// <summary>A view on the array read as values of type <typeparamref name="TTo"/> (the bytes of a texture as Color32, say).</summary>
        internal static NativeArray<TTo> Of<TFrom, TTo>(TFrom[] array) where TFrom : struct where TTo : struct
        {
            return Of<TFrom, TTo>(new Memory<TFrom>(array));
        }

        internal static NativeArray<TTo> Of<TFrom, TTo>(Memory<TFrom> memory) where TFrom : struct where TTo : struct
        {
            if (typeof(TFrom) == typeof(TTo))
            {
                return new NativeArray<TTo>((Memory<TTo>)(object)memory);
            }
            return new NativeArray<TTo>(new CastMemory<TFrom, TTo>(memory).Memory);
        }

        /// <summary>Memory of one type of value read as another, over the same bytes.</summary>
        private sealed class CastMemory<TFrom, TTo> : MemoryManager<TTo> where TFrom : struct where TTo : struct
        {
            private readonly Memory<TFrom> _from;

            public CastMemory(Memory<TFrom> from)
            {
                _from = from;
            }

            public override Span<TTo> GetSpan() => MemoryMarshal.Cast<TFrom, TTo>(_from.Span);

            public override MemoryHandle Pin(int elementIndex = 0)
            {
                if (!MemoryMarshal.TryGetArray((ReadOnlyMemory<TFrom>)_from, out ArraySegment<TFrom> segment))
                {
                    throw new NotSupportedException("Only memory over an array can be pinned.");
                }
                GCHandle pinned = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
                unsafe
                {
                    byte* start = (byte*)pinned.AddrOfPinnedObject()
                        + segment.Offset * Unsafe.SizeOf<TFrom>() + elementIndex * Unsafe.SizeOf<TTo>();
                    return new MemoryHandle(start, pinned);
                }
            }

            public override void Unpin()
            {
            }

            protected override void Dispose(bool disposing)
            {
            }
        }
    }
}
