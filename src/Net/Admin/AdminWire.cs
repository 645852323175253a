/*
 * Writes and reads admin command lines and their replies. Each message carries a 16-bit sequence
 * number and text, capped at 1 KiB for a command and 12 KiB for a reply. The readers return false
 * on a WireException instead of throwing.
 */
using Net.Wire;

namespace Net.Admin
{
    /// <summary>Reads and writes an admin command line and its reply.</summary>
    public static class AdminWire
    {
        public const int MostLineBytes = 1024;
        public const int MostReplyBytes = 12 * 1024;

        public static void WriteCommand(BitWriter w, ushort seq, string line)
        {
            // TryReadCommand starts at the sequence number and never reads this byte.
            w.U8(6);
            w.U16(seq);
            w.Str16(line ?? "", MostLineBytes);
        }

        public static bool TryReadCommand(ref BitReader r, out ushort seq, out string line)
        {
            // If the read fails, seq stays 0 and line stays null.
            seq = 0; line = null;
            try { seq = r.U16(); line = r.Str16(MostLineBytes); return true; }
            catch (WireException) { return false; }
        }

        public static void WriteReply(BitWriter w, ushort seq, string text)
        {
            w.U16(seq);
            w.Str16(text ?? "", MostReplyBytes);
        }

        public static bool TryReadReply(ref BitReader r, out ushort seq, out string text)
        {
            seq = 0; text = null;
            try { seq = r.U16(); text = r.Str16(MostReplyBytes); return true; }
            catch (WireException) { return false; }
        }
    }
}
