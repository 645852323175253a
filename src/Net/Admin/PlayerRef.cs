using System;
using System.Collections.Generic;
using Net.Chat;
using Net.Wire;

namespace Net.Admin
{
    /// <summary>A player as a command names him (number, account or name) and as an answer shows him.</summary>
    public static class PlayerRef
    {
        /// <summary>The one player here the word names, or null with the reason.</summary>
        public static PlayerSlot Find(string word, IReadOnlyList<PlayerSlot> players, out string reason)
        {
            return Addressee.TryFind(players, word, out PlayerSlot found, out reason, CharacterName.Of) ? found : null;
        }

        /// <summary>A player as answers write him: his name, his number, his account.</summary>
        public static string Show(PlayerSlot slot)
        {
            if (slot == null) return "?";
            string name = CharacterName.Of(slot);
            return (name.Length > 0 ? name : "?") + " " + Addressee.PeerWord(slot.Peer) + " (" + slot.Account + ")";
        }

        /// <summary>
        /// The account a word names: a player here, else one on the list by account or name, else a
        /// word written as an account (with a ':' past its first letter). Null with the reason when
        /// none fits.
        /// </summary>
        public static string Account(string word, IReadOnlyList<PlayerSlot> players, Whitelist list, out string reason)
        {
            string w = (word ?? "").Trim();
            PlayerSlot here = Find(w, players, out reason);
            if (here != null) return here.Account;
            if (w.Length == 0) return null;
            if (list != null)
            {
                foreach (Whitelist.Entry e in list.Entries)
                    if (string.Equals(e.Account, w, StringComparison.OrdinalIgnoreCase)) { reason = null; return e.Account; }
                foreach (Whitelist.Entry e in list.Entries)
                    if (string.Equals(e.Name, w, StringComparison.OrdinalIgnoreCase)) { reason = null; return e.Account; }
            }
            if (w.IndexOf(':') > 0) { reason = null; return w; }
            return null;
        }
    }
}
