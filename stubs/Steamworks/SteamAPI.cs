// Stand-in for Steamworks.NET's SteamAPI: a Steam client that is always running, for one local user from the environment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>True: the stand-in client is always there to talk to.</summary>
        public static bool Init()
        {
            LocalSteam.Start();
            return true;
        }

        public static void Shutdown() => LocalSteam.Stop();

        /// <summary>False: the game is never started again through a client, it is already "in" one.</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;

        /// <summary>Hands out what the client queued since the last call: finished downloads, call results, callbacks.</summary>
        public static void RunCallbacks() => LocalSteam.RunCallbacks();
    }

    /// <summary>
    /// The stand-in client's state: the user (STEAM_USER_ID, STEAM_USER_NAME), the queue that
    /// RunCallbacks empties, and the user's folder under STEAM_DATA_DIR (default
    /// &lt;temp&gt;/steam-standin) where stats and achievements are stored and where every user's
    /// persona name is published, so other processes on the machine see it.
    /// </summary>
    internal static class LocalSteam
    {
        public const ulong IndividualBase = 76561197960265728UL;
        public const ulong DefaultUser = IndividualBase + 4242;
        public const string DefaultName = "Player";

        public static readonly object Gate = new object();

        private static readonly Queue<Action> _queue = new Queue<Action>();
        private static ulong _nextHandle;

        public static bool Running { get; private set; }
        public static ulong UserId { get; private set; } = DefaultUser;
        public static string UserName { get; private set; } = DefaultName;
        public static uint AppId { get; private set; }

        /// <summary>Where the client keeps its data: STEAM_DATA_DIR, else steam-standin under the temp folder.</summary>
        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("STEAM_DATA_DIR");
                return Path.GetFullPath(string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "steam-standin") : folder);
            }
        }

        public static string UserFolder(ulong steamId) => Path.Combine(DataFolder, "users", steamId.ToString(CultureInfo.InvariantCulture));

        public static void Start()
        {
            lock (Gate)
            {
                UserId = ReadUser(Environment.GetEnvironmentVariable("STEAM_USER_ID"));
                string name = Environment.GetEnvironmentVariable("STEAM_USER_NAME");
                UserName = string.IsNullOrWhiteSpace(name) ? DefaultName : name.Trim();
                AppId = uint.TryParse(Environment.GetEnvironmentVariable("SteamAppId"), out uint app) ? app : 0;
                Running = true;
            }
            LocalStats.Load();
            LocalFriends.Publish();
        }

        public static void Stop()
        {
            lock (Gate)
            {
                Running = false;
                _queue.Clear();
            }
            LocalFriends.Clear();
        }

        /// <summary>A full 64-bit id as given, or a small number taken as the account part of one.</summary>
        private static ulong ReadUser(string text)
        {
            if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) || id == 0)
            {
                return DefaultUser;
            }
            return id <= uint.MaxValue ? IndividualBase + id : id;
        }

        public static ulong NewHandle()
        {
            lock (Gate)
            {
                return ++_nextHandle;
            }
        }

        public static SteamAPICall_t NewCall() => new SteamAPICall_t(NewHandle());

        public static void Queue(Action action)
        {
            lock (Gate)
            {
                _queue.Enqueue(action);
            }
        }

        public static void Post<T>(T callback) => Queue(() => Callback<T>.Dispatch(callback));

        /// <summary>Runs a game handler; an exception in it is logged, as the real dispatcher does, and the rest still run.</summary>
        public static void Run(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }

        public static void RunCallbacks()
        {
            if (!Running)
            {
                return;
            }
            LocalWorkshop.Pump();
            Action[] now;
            lock (Gate)
            {
                // What the handlers queue now waits for the next call.
                now = _queue.ToArray();
                _queue.Clear();
            }
            foreach (var action in now)
            {
                action();
            }
        }
    }
}
