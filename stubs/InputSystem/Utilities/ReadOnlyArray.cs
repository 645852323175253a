// Stand-in for the Input System's ReadOnlyArray: a list the caller reads and cannot change.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _items;

        public ReadOnlyArray(TValue[] array)
        {
            _items = array ?? Array.Empty<TValue>();
        }

        public int Count
        {
            get { return _items?.Length ?? 0; }
        }

        public TValue this[int index]
        {
            // An index outside 0 to Count-1 throws IndexOutOfRangeException from the array here,
            // where the Input System's indexer throws ArgumentOutOfRangeException.
            get { return _items[index]; }
        }

        public TValue[] ToArray()
        {
            return _items == null ? Array.Empty<TValue>() : (TValue[])_items.Clone();
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            return ((IEnumerable<TValue>)(_items ?? Array.Empty<TValue>())).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
