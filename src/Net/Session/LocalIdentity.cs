using Core;
using Modes;
using Net.Wire;
using Steamworks;
using UnityEngine;

namespace Net.Session
{
    /// <summary>This machine's own identity for a session: a Steam id and
    /// name, a language, an install key.</summary>
    public static class LocalIdentity
    {
        /// <summary>The PlayerPrefs key the install key is kept under.</summary>
        public const string InstallKeyPref = "net.installkey";

        /// <summary>The launch argument that starts a client with no account
        /// id to send.</summary>
        public const string NoSteamIdFlag = "nosteamid";

        /// <summary>This runtime's Steam account id: 0 when started with
        /// <see cref="NoSteamIdFlag"/>, with Steam not ready, or when Steam
        /// has no user.</summary>
        public static ulong SteamId()
        {
            // The flag is checked before Steam, so the id is 0 even with Steam running.
            if (ModeArgs.Current.HasExtra(NoSteamIdFlag)) return 0;
            if (!Steam.Ready) return 0;
            // A Steamworks exception is logged and counted as no user, giving 0.
            try { return SteamUser.GetSteamID().m_SteamID; }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[net] Steam has no user: {e.Message}");
                return 0;
            }
        }

        /// <summary>This machine's own display name, or "" with Steam off</summary>
        public static string SteamName()
        {
            if (!Steam.Ready) return "";
            // A null persona name becomes "", the same as Steam being off.
            try { return SteamFriends.GetPersonaName() ?? ""; }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[net] Steam has no name: {e.Message}");
                return "";
            }
        }

        /// <summary>The language the game currently renders with.</summary>
        public static string Locale() => Loc.Language;

        /// <summary>This machine's install key: random and stable across runs,
        /// kept in PlayerPrefs. A missing or invalid stored key is replaced by
        /// a fresh one.</summary>
        public static byte[] InstallKey()
        {
            // An absent, empty, unparsable or unformatted stored key all lead to a fresh one.
            string held = PlayerPrefs.GetString(InstallKeyPref, null);
            if (!string.IsNullOrEmpty(held) &&
                JoinKey.TryParse(held, out byte[] key, out _) &&
                JoinKey.IsFormatted(key)) return key;
            key = JoinKey.New();
            // Saved at once, so the next run reads this same key.
            PlayerPrefs.SetString(InstallKeyPref, JoinKey.Format(key));
            PlayerPrefs.Save();
            return key;
        }
    }
}
