namespace Net.Wire
{
    /// <summary>
    /// Wrapping sequence arithmetic: distance is computed in the wraparound domain, never
    /// as raw `>`, which breaks when crossing 65535 &rarr; 0 (a newer sequence would compare
    /// older).
    ///
    /// The comparison splits the u16 space in half: the newer of two sequences is the one
    /// less than 32768 ahead of the other.
    /// </summary>
    public static class Seq
    {
        /// <summary>True when a is newer than b, wrap-aware.</summary>
        public static bool Newer(ushort a, ushort b) => (short)(a - b) > 0;

        /// <summary>Signed distance a - b, wrap-aware (positive when a is newer).</summary>
        public static int Diff(ushort a, ushort b) => (short)(a - b);
    }
}
