using Net.Wire;
using RP.Foraging;

namespace Net.Crafting
{
    /// <summary>
    /// Foraging on the wire (request 190): the spot a request is about, and the reason byte a
    /// refusal carries, read back as ForageBook's reason words.
    /// </summary>
    public static class ForageWire
    {
        /// <summary>The reason words by their byte; 0 is none.</summary>
        private static readonly string[] Words =
        {
            null, ForageBook.Off, ForageBook.TooFar, "nothing", "busy", "bad_ticket", "too_fast", "unknown",
        };

        public static string Why(byte code) => code < Words.Length ? Words[code] : "unknown";

        public static void WriteSpot(BitWriter w, ForageSpot spot)
        {
            w.U8((byte)spot.Kind);
            w.VarS(spot.Qx);
            w.VarS(spot.Qy);
            w.Bool(spot.OnTree);
        }
    }
}
