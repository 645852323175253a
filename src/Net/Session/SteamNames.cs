/*
 * Looks up Steam persona names for ids, asking Steam for each id's details at most once per run
 * and returning "" when no name is known; it also parses "steam:" account strings back into ids.
 */
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Net.Session
{
    public static class SteamNames
    {
        /// <summary>
        /// Ids already requested; cleared at subsystem registration.
        /// </summary>
        private static readonly HashSet<ulong> Asked = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Asked.Clear();
        }

        public static string Of(ulong steamId)
        {
            if (steamId == 0 || !Core.Steam.Ready)
                return "";

            try
            {
                CSteamID id = new(steamId);

                // HashSet.Add is true only the first time, so each id is requested once.
                if (Asked.Add(steamId))
                    SteamFriends.RequestUserInformation(id, bRequireNameOnly: true);

                string name = SteamFriends.GetFriendPersonaName(id);
                // "[unknown]", an empty name and any exception all give "".
                return string.IsNullOrEmpty(name) || name == "[unknown]" ? "" : name;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        public static ulong IdOf(string account)
        {
            if (account == null || !account.StartsWith("steam:")) return 0;
            // Parses the text after the six-character prefix, so "steam:76" gives 76 and
            // non-numeric text gives 0.
            return ulong.TryParse(account.Substring(6), out ulong id) ? id : 0;
        }
    }
}
