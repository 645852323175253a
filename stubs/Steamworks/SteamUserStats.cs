// Stand-in for Steamworks.NET's SteamUserStats: achievements and integer stats kept for the local user, stored on StoreStats.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Steamworks
{
    public static class SteamUserStats
    {
        /// <summary>Whether the achievement is set; every name counts as one the app defines.</summary>
        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = false;
            if (!LocalSteam.Running || string.IsNullOrEmpty(pchName))
            {
                return false;
            }
            lock (LocalSteam.Gate)
            {
                pbAchieved = LocalStats.Achievements.ContainsKey(pchName);
            }
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            if (!LocalSteam.Running || string.IsNullOrEmpty(pchName))
            {
                return false;
            }
            lock (LocalSteam.Gate)
            {
                if (!LocalStats.Achievements.ContainsKey(pchName))
                {
                    LocalStats.Achievements[pchName] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                }
            }
            return true;
        }

        /// <summary>False for a stat never set, leaving 0.</summary>
        public static bool GetStat(string pchName, out int pData)
        {
            pData = 0;
            if (!LocalSteam.Running || string.IsNullOrEmpty(pchName))
            {
                return false;
            }
            lock (LocalSteam.Gate)
            {
                return LocalStats.Stats.TryGetValue(pchName, out pData);
            }
        }

        public static bool SetStat(string pchName, int nData)
        {
            if (!LocalSteam.Running || string.IsNullOrEmpty(pchName))
            {
                return false;
            }
            lock (LocalSteam.Gate)
            {
                LocalStats.Stats[pchName] = nData;
            }
            return true;
        }

        /// <summary>Writes what was set to the user's stats file.</summary>
        public static bool StoreStats() => LocalSteam.Running && LocalStats.Save();
    }

    /// <summary>The local user's achievements (name to unlock time, Unix seconds) and stats, in &lt;user folder&gt;/stats.json.</summary>
    internal static class LocalStats
    {
        public static readonly Dictionary<string, long> Achievements = new Dictionary<string, long>(StringComparer.Ordinal);
        public static readonly Dictionary<string, int> Stats = new Dictionary<string, int>(StringComparer.Ordinal);

        private sealed class Stored
        {
            public Dictionary<string, long> achievements { get; set; }
            public Dictionary<string, int> stats { get; set; }
        }

        private static string StatsFile => Path.Combine(LocalSteam.UserFolder(LocalSteam.UserId), "stats.json");

        public static void Load()
        {
            Stored stored = null;
            try
            {
                if (File.Exists(StatsFile))
                {
                    stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(StatsFile));
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Steam stand-in] the stats file can't be read: " + e.Message);
            }
            lock (LocalSteam.Gate)
            {
                Achievements.Clear();
                Stats.Clear();
                if (stored?.achievements != null)
                {
                    foreach (var pair in stored.achievements) Achievements[pair.Key] = pair.Value;
                }
                if (stored?.stats != null)
                {
                    foreach (var pair in stored.stats) Stats[pair.Key] = pair.Value;
                }
            }
        }

        public static bool Save()
        {
            string json;
            lock (LocalSteam.Gate)
            {
                json = JsonSerializer.Serialize(new Stored
                {
                    achievements = new Dictionary<string, long>(Achievements),
                    stats = new Dictionary<string, int>(Stats),
                }, new JsonSerializerOptions { WriteIndented = true });
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatsFile));
                File.WriteAllText(StatsFile, json);
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Steam stand-in] the stats file can't be written: " + e.Message);
                return false;
            }
        }
    }
}
