/*
 * Turns the refusal reasons of camp work into one-byte codes and back again, so host and clients
 * send codes and the reason is turned into local words only when shown. A reason's code is its
 * index in a single table. Index 0 stands for no refusal and index 1 for anything not in the
 * table.
 */
using Player;
using Work;

namespace RP.Camp
{
    /// <summary>
    /// One table for single player, host and clients: codes cross the wire,
    /// English only at the very edge.
    /// </summary>
    public static class CampCodes
    {
        /// <summary>
        /// Order is the wire format: moving, inserting or deleting an entry changes the meaning of
        /// every code after it. Entry 0 is null so that code 0 maps back to a null reason, meaning
        /// success.
        /// </summary>
        private static readonly string[] Lines = {
            null,
            "unknown", "nothing", "busy", "too_fast", "bad_ticket", CampJobs.TooFar,
            "It is already burning.", "There is no wood on it.",
            "The wood is too wet to catch.",
            "It will not catch in this rain.",
            "It will take no more wood.",
            "Not under a roof - use the hearth.", "Not on the road.",
            "No fires within the castle walls.",
            "The ground is too wet here.",
            "There is no room for a fire here.",
            "This is somebody else's ground.",
            "There is a fire close by already.",
            "You need flint, steel and tinder.",
            "You have nothing dry to catch the spark.",
            "You need six stones for a ring.",
            "You need a willow rod or a gridiron for a spit.",
            "You need a pot.", "You need water for the pot.", "That is too little for a pot.",
            "Something is already on it.", "The fire is not lit.",
            "Your stomach turns.", "It has burnt to nothing.",
            "That is not yours.", "It has not had its time in the smoke.",
            "It is still half raw.", "It is burnt.", "It had hardly been over the fire.",
            "You rub the salt in.", "You carry no raw meat or fish to salt.",
            "You need flint and steel, or a fire close by, to light it.",
            "There is no hearth here."
        };
        public static byte Code(string why)
        {
            if (why == null) return 0;
            // Matches by exact string equality, so any text not found, including a reworded
            // sentence, comes back as 1.
            for (int i = 1; i < Lines.Length; i++) if (Lines[i] == why) return (byte)i;
            return 1; // unknown
        }
        /// <summary>
        /// Out-of-range codes come back as "unknown" rather than throwing.
        /// </summary>
        public static string Why(byte code) { return code < Lines.Length ? Lines[code] : "unknown"; }
        public static string Words(string why)
        {
            if (why == null) return null;
            // The distance refusal has its own wording. Reasons with a space are already English
            // sentences and are translated directly. Short keys without a space go through
            // WorkDeny.Words first.
            return why == CampJobs.TooFar ? Core.Loc.T("Too far away.")
                : why.Contains(" ") ? Core.Loc.T(why) : Core.Loc.T(WorkDeny.Words(why));
        }
    }
}
