// Stand-in for Steamworks.NET's SteamApps: the game language the client is set to (STEAM_LANGUAGE, default "english").
using System;

namespace Steamworks
{
    public static class SteamApps
    {
        public static string GetCurrentGameLanguage()
        {
            string language = Environment.GetEnvironmentVariable("STEAM_LANGUAGE");
            return string.IsNullOrWhiteSpace(language) ? "english" : language.Trim();
        }
    }
}
