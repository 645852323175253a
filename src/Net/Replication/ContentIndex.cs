/*
 * Maps content id strings to their 16-bit positions in a catalog list and back: the constructor
 * fills an array and a reverse dictionary, Of looks a string up, and IdOf and Contains check a
 * position against the array length.
 */
using System;
using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>The content catalog as the wire sees it: every content id string is carried as its
    /// 16-bit position in the catalog. A repeated id keeps the position of its first entry.</summary>
    public sealed class ContentIndex
    {
        private readonly string[] _ids;
        private readonly Dictionary<string, ushort> _indexOf;

        public ContentIndex(IReadOnlyList<string> ids)
        {
            int count = ids != null ? ids.Count : 0;
            // Positions must fit a ushort, so entries past 65535 are dropped and cannot be
            // replicated.
            if (count > ushort.MaxValue)
            {
                Debug.LogError($"[net] the content catalog has {count} entries; only the first {ushort.MaxValue} can be replicated");
                count = ushort.MaxValue;
            }
            _ids = new string[count];
            _indexOf = new Dictionary<string, ushort>(count, StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                // A null entry is stored as the empty string, since a dictionary key cannot be
                // null.
                string id = ids[i] ?? string.Empty;
                _ids[i] = id;
                // The first occurrence wins: for ["a","b","a"], Of("a") gives 0, while IdOf(2)
                // still returns "a".
                if (!_indexOf.ContainsKey(id))
                {
                    _indexOf.Add(id, (ushort)i);
                }
            }
        }

        public int Count => _ids.Length;

        public ContentId Of(string id)
        {
            if (id == null || !_indexOf.TryGetValue(id, out ushort index))
            {
                return ContentId.None;
            }
            return new ContentId(index);
        }

        public string IdOf(ContentId content)
        {
            // An unknown position returns null instead of throwing.
            if (content.Value >= _ids.Length)
            {
                return null;
            }
            return _ids[content.Value];
        }

        public bool Contains(ContentId content) => content.Value < _ids.Length;
    }
}
