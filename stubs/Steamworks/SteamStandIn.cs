// Stand-in only (no Steamworks.NET counterpart): what a test or the studio server's stand-in needs to reach the stand-in Steam client.
using System;
using System.Globalization;
using System.Text;

namespace Steamworks
{
    public static class SteamStandIn
    {
        /// <summary>Queues a callback as if the client raised it (a friend's join request, say); it runs on the next SteamAPI.RunCallbacks.</summary>
        public static void Post<T>(T callback) => LocalSteam.Post(callback);

        /// <summary>The local user's rich presence under the key, as friends would see it; null where it is not set.</summary>
        public static string Presence(string key)
        {
            lock (LocalSteam.Gate)
            {
                return LocalFriends.Presence.TryGetValue(key, out string value) ? value : null;
            }
        }

        /// <summary>Reads a ticket the stand-in issued: whose it is and the identity it was asked for ("" for a session ticket).</summary>
        public static bool ReadTicket(byte[] ticket, out ulong steamId, out string identity)
        {
            steamId = 0;
            identity = null;
            if (ticket == null) return false;
            string[] parts;
            try
            {
                parts = new UTF8Encoding(false, true).GetString(ticket).Split('|');
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (parts.Length != 4 || parts[0] != LocalTickets.Prefix
                || !ulong.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out steamId))
            {
                steamId = 0;
                return false;
            }
            identity = parts[2];
            return true;
        }
    }
}
