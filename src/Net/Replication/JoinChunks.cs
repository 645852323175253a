using System;

namespace Net.Replication
{
    /// <summary>Chunking, once: a level section and a shared library entry share the on-wire
    /// names, and each side imports both.</summary>
    public static class JoinChunks
    {
        /// <summary>The one on-wire chunk size, in bytes.</summary>
        public const int ChunkBytes = 8192;

        /// <summary>The most parts one section is split into.</summary>
        public const int MaxParts = 1024;

        /// <summary>A 32-bit fingerprint of a chunked string for the snapshot record: a new value is a
        /// new section even when its length repeats.</summary>
        public static uint SectionOf(string key)
        {
            // Null and empty keys give the same fingerprint.
            return Net.Wire.Fnv.Hash32(key ?? string.Empty);
        }

        /// <summary>How many parts a byte count splits into.</summary>
        public static int PartsFor(int bytes)
        {
            // Rounds up, with at least one part: 0 or 8192 bytes give 1, and 8193 bytes give 2.
            return Math.Max(1, (bytes + ChunkBytes - 1) / ChunkBytes);
        }
    }
}
