using System;
using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>Reassembles join sections on the receiving machine.
    /// Chunks only ever move forwards over one reliable and
    /// ordered connection, so a section is always in progress here as
    /// a run of parts that arrive one after another - an out-of-order
    /// part is a bug at the sending end, and ending the section there
    /// is the honest answer rather than waiting on a resend.</summary>
    public sealed class JoinAssembler
    {
        public delegate void SectionReader(ref BitReader data);

        private readonly BytePool _pool;
        private readonly Dictionary<uint, SectionReader> _readers = new();
        private readonly Dictionary<uint, Partial> _partial = new();

        /// <summary>
        /// Sections handed to a reader, whether or not the reader threw.
        /// </summary>
        public int Completed { get; private set; }
        public int Unread { get; private set; }

        public JoinAssembler(BytePool pool = null) { _pool = pool ?? new BytePool(); }

        /// <summary>Register the one that understands a section. One per
        /// section; registering again replaces it. A section with no
        /// reader is still assembled and counted, because a client that
        /// predates it should lose that data and nothing else.</summary>
        public void Read(string key, SectionReader reader)
        {
            // Readers are keyed by section number, the same number the chunk heads carry.
            var section = JoinChunks.SectionOf(key);
            // A null reader unregisters the section.
            if (reader == null) _readers.Remove(section);
            else _readers[section] = reader;
        }

        public void Add(in ChunkHead head, ref BitReader bytes)
        {
            // Only whole bytes are taken: 21 bits left gives 2 bytes, and the last 5 bits are
            // ignored.
            int count = bytes.BitsLeft >> 3;
            if (!_partial.TryGetValue(head.Section, out var p))
            {
                p = new Partial();
                _partial.Add(head.Section, p);
            }

            // Part 0 always starts the section afresh, throwing away any bytes already gathered. A
            // change in the part count, or a part other than the next one expected, breaks the
            // run.
            if (head.Part == 0 || head.Parts != p.Parts || head.Part != p.Next)
            {
                if (head.Part != 0)
                {
                    // A section that starts partway through is useless
                    // from there.
                    Debug.LogWarning($"[net] join section {head.Section:x8}: " +
                                     $"part {head.Part} of {head.Parts} out of order; dropped");
                    // Dropped at the first gap, so the later parts of this run also arrive with no
                    // entry, start one, and are dropped the same way.
                    Forget(head.Section, p);
                    return;
                }
                // The buffer is kept for the restart; only its fill is reset.
                p.Parts = head.Parts;
                p.Next = 0;
                p.Length = 0;
            }

            int needed = p.Length + count;
            if (p.Data == null || p.Data.Length < needed)
            {
                // The buffer at least doubles, so one section makes few rentals. With 1000 bytes
                // held, a 1100-byte buffer and 200 new bytes, the rental is 2000.
                var bigger = _pool.Rent(Math.Max(needed, p.Length * 2));
                if (p.Data != null)
                {
                    // Only the filled part is copied; the old buffer goes back to the pool
                    // straight after.
                    Buffer.BlockCopy(p.Data, 0, bigger, 0, p.Length);
                    _pool.Return(p.Data);
                }
                p.Data = bigger;
            }
            bytes.Bytes(p.Data, p.Length, count);
            p.Length = needed;
            p.Next++;

            // Nothing reaches a reader until every part is in.
            if (p.Next < p.Parts) return;

            if (_readers.TryGetValue(head.Section, out var reader))
            {
                // The reader sees exactly the assembled length, not the rented buffer's full size.
                var r = new BitReader(p.Data, 0, p.Length);
                try { reader(ref r); }
                catch (Exception e) { Debug.LogException(e); }
                Completed++;
            }
            else Unread++;
            Forget(head.Section, p);
        }

        public void Clear()
        {
            foreach (var p in _partial.Values) _pool.Return(p.Data);
            _partial.Clear();
        }

        private void Forget(uint section, Partial p)
        {
            _pool.Return(p.Data);
            p.Data = null;
            _partial.Remove(section);
        }

        private sealed class Partial
        {
            public int Parts;
            public int Next;
            public int Length;
            public byte[] Data;
        }
    }
}
