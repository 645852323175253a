// Stand-in for Steamworks.NET's SteamFriends: persona names, rich presence kept for the local user, an overlay that shows nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    public static class SteamFriends
    {
        public static string GetPersonaName() => LocalSteam.UserName;

        /// <summary>
        /// The local user's own name, or the name another user of this machine's stand-in client
        /// published; "[unknown]" for anyone else.
        /// </summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => LocalFriends.NameOf(steamIDFriend.m_SteamID, false);

        /// <summary>Reads the user's name afresh; false when it was already known, as no callback is to come.</summary>
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            bool known = LocalFriends.Known(steamIDUser.m_SteamID);
            LocalFriends.NameOf(steamIDUser.m_SteamID, true);
            return !known;
        }

        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (!LocalSteam.Running || string.IsNullOrEmpty(pchKey))
            {
                return false;
            }
            lock (LocalSteam.Gate)
            {
                // An empty value deletes the key, as on Steam.
                if (string.IsNullOrEmpty(pchValue)) LocalFriends.Presence.Remove(pchKey);
                else LocalFriends.Presence[pchKey] = pchValue;
            }
            return true;
        }

        public static void ClearRichPresence()
        {
            lock (LocalSteam.Gate)
            {
                LocalFriends.Presence.Clear();
            }
        }

        public static void ActivateGameOverlayToWebPage(string pchURL, EActivateGameOverlayToWebPageMode eMode = EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default)
        {
        }
    }

    /// <summary>Rich presence and persona names; each user's name is published as &lt;user folder&gt;/persona.txt.</summary>
    internal static class LocalFriends
    {
        public const string Unknown = "[unknown]";

        public static readonly Dictionary<string, string> Presence = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<ulong, string> _names = new Dictionary<ulong, string>();

        private static string PersonaFile(ulong steamId) => Path.Combine(LocalSteam.UserFolder(steamId), "persona.txt");

        public static void Publish()
        {
            try
            {
                Directory.CreateDirectory(LocalSteam.UserFolder(LocalSteam.UserId));
                File.WriteAllText(PersonaFile(LocalSteam.UserId), LocalSteam.UserName);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Steam stand-in] the persona name can't be published: " + e.Message);
            }
        }

        public static void Clear()
        {
            lock (LocalSteam.Gate)
            {
                Presence.Clear();
                _names.Clear();
            }
        }

        public static bool Known(ulong steamId)
        {
            lock (LocalSteam.Gate)
            {
                return steamId == LocalSteam.UserId || _names.ContainsKey(steamId);
            }
        }

        public static string NameOf(ulong steamId, bool fresh)
        {
            if (steamId == LocalSteam.UserId)
            {
                return LocalSteam.UserName;
            }
            lock (LocalSteam.Gate)
            {
                if (!fresh && _names.TryGetValue(steamId, out string known))
                {
                    return known;
                }
            }
            string name = null;
            try
            {
                string file = PersonaFile(steamId);
                if (steamId != 0 && File.Exists(file))
                {
                    name = File.ReadAllText(file).Trim();
                }
            }
            catch (IOException)
            {
                // Being written by its owner just now: asked again later.
            }
            if (string.IsNullOrEmpty(name))
            {
                return Unknown;
            }
            lock (LocalSteam.Gate)
            {
                _names[steamId] = name;
            }
            return name;
        }
    }
}
