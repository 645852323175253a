/*
 * Turns the gamekeeper's reply codes to a request for leave into the lines the player reads. Each
 * constant is one reply, and Words maps a code to its line.
 */
namespace RP.Hunt
{
    /// <summary>
    /// What the gamekeeper says back to a request for leave, so a refusal reads as a person
    /// declining rather than a silent nothing.
    /// </summary>
    public static class KeeperWords
    {
        /// <summary>
        /// None has no line, so Words returns null for it, the same as for any unknown code.
        /// </summary>
        public const byte None = 0;
        public const byte Sold = 1;     // a permit, and it has been paid for
        public const byte Poor = 2;     // unaffordable
        public const byte Own = 3;      // the player's own - no leave needed
        public const byte NoLord = 4;   // nobody's land - no leave needed
        public const byte Refused = 5;  // the gamekeeper will not sell to you
        public const byte TooFar = 6;   // walked away from the gamekeeper before buying

        /// <summary>
        /// Any code that is not listed here, including those above 6, falls to default and returns
        /// null, so a caller gets no text rather than a wrong line.
        /// </summary>
        public static string Words(byte code)
        {
            switch (code)
            {
                case Sold:   return "The gamekeeper writes you a letter of leave.";
                case Poor:   return "You cannot pay for it.";
                case Own:    return "You are the lord's own - you need no leave.";
                case NoLord: return "These woods are nobody's - no leave is needed.";
                case Refused:return "The gamekeeper will have nothing to do with you.";
                case TooFar: return "Too far from the gamekeeper.";
                default:     return null;
            }
        }
    }
}
