using System.Collections.Generic;
using Net;
using Net.Wire;

namespace Environment
{
    /// <summary>
    /// What one gate is after a night: whether it is barred, whether it is down or gone, whether its
    /// boards are broken or smashed, whether its log is lying at the foot of it, and the blows it
    /// has taken.
    /// </summary>
    public sealed class GateRecord
    {
        public readonly WorldKey key;

        public bool want;

        public bool down;
        public bool gone;

        public bool broken;
        /// <summary>
        /// Two entries, each with its own flag bit.
        /// </summary>
        public readonly bool[] smashed = new bool[2];

        /// <summary>The blows the gate has taken, in order.</summary>
        public readonly List<GateBlow> blows = new List<GateBlow>();
        internal readonly List<(int x, int y, byte range)> counted = new List<(int, int, byte)>();

        public bool startWant;
        public bool known;

        /// <summary>Whether the gate's log is lying at the foot of it.</summary>
        public bool hasLog;

        public GateRecord(WorldKey key) { this.key = key; }

        public bool AnySmashed => smashed[0] || smashed[1];

        /// <summary>
        /// Bits: want 1, down 2, gone 4, broken 8, smashed 16 and 32, hasLog 64. For example,
        /// barred with its log lying gives 65. Bit 128 is never set.
        /// </summary>
        public byte Flags =>
            (byte)((want ? 1 : 0) | (down ? 2 : 0) | (gone ? 4 : 0) | (broken ? 8 : 0) |
                   (smashed[0] ? 16 : 0) | (smashed[1] ? 32 : 0) | (hasLog ? 64 : 0));

        /// <summary>
        /// Overwrites all seven flagged fields. Blows, counted, startWant and known are left alone.
        /// </summary>
        public void SetFlags(byte f)
        {
            want = (f & 1) != 0;
            down = (f & 2) != 0;
            gone = (f & 4) != 0;
            broken = (f & 8) != 0;
            smashed[0] = (f & 16) != 0;
            smashed[1] = (f & 32) != 0;
            hasLog = (f & 64) != 0;
        }
    }
}
