/*
 * Maps a fixed set of string ids to dense indices in ordinal order. The same ids given in any
 * order, or with duplicates, yield the same indices and Hash. Write stores an id as index+1, or as
 * 0 followed by the inline string when the id is absent, and Read reverses this with a ByteReader.
 */
using System;
using System.Collections.Generic;

namespace RP.Util
{
    /// <summary>Frozen ordinal-sorted string table. An id missing from it is written inline
    /// as a string after a zero index; <see cref="IdTable.Hash"/> identifies the table's contents.</summary>
    public sealed class IdTable
    {
        private readonly List<string> _ids;
        private readonly Dictionary<string, int> _index;
        public IdTable(IEnumerable<string> ids)
        {
            // The SortedSet drops duplicates and fixes the ordinal order that the indices and the
            // hash depend on.
            var set = new SortedSet<string>(ids, System.StringComparer.Ordinal);
            _ids = new List<string>(set);
            _index = new Dictionary<string, int>(System.StringComparer.Ordinal);
            for (int i = 0; i < _ids.Count; i++) { _index[_ids[i]] = i; }
            ulong h = Fnv.Offset;
            foreach (string s in _ids) { h = Fnv.AddId(h, s); }
            // The id count is mixed in after the per-id hashes.
            Hash = Fnv.Add(h, (ulong)_ids.Count);
        }

        public int Count { get { return _ids.Count; } }
        public ulong Hash { get; }

        public int IndexOf(string id)
        {
            int i;
            return id != null && _index.TryGetValue(id, out i) ? i : -1;
        }

        public string IdAt(int i)
        {
            return i >= 0 && i < _ids.Count ? _ids[i] : null;
        }

        public void Write(ByteWriter w, string id)
        {
            int i = IndexOf(id);
            // A missing or null id gives -1, so 0 is written and then Str. A null id therefore
            // reads back as null.
            w.VarU((ulong)(i + 1));
            if (i < 0) { w.Str(id); }
        }

        public string Read(ByteReader r)
        {
            ulong v = r.VarU();
            if (v != 0)
            {
                // Nonzero values beyond Count throw instead of returning null.
                string id = IdAt((int)v - 1);
                if (id == null) { throw new FormatException("RP item index out of range: " + v); }
                return id;
            }
            return r.Str();
        }
    }
}
