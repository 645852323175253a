// Stand-in for Unity's Application: the running player, its folders, its quitting and its log callbacks.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Application
    {
        private const string DataFolderVariable = "GAME_DATA";

        private static bool _runInBackground;
        private static readonly StackTraceLogType[] _stackTraceTypes =
        {
            StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly,
            StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly
        };

        static Application()
        {
            Debug.Logged += Relay;
        }

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Each log message, on the main thread (one logged elsewhere comes at the next frame).</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Each log message, on the thread that logged it.</summary>
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>Asked when the player is told to quit; a handler that answers false keeps it running.</summary>
        public static event Func<bool> wantsToQuit;

        /// <summary>Raised once as the player quits, after OnApplicationQuit.</summary>
        public static event Action quitting;

        public static event Action<bool> focusChanged;

        /// <summary>True from boot until the player has quit.</summary>
        public static bool isPlaying { get; internal set; }

        public static bool isEditor
        {
            get { return false; }
        }

        /// <summary>True when the command line holds -batchmode or -nographics, as for a server.</summary>
        public static bool isBatchMode
        {
            get
            {
                foreach (string arg in Environment.GetCommandLineArgs())
                {
                    if (string.Equals(arg, "-batchmode", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(arg, "-nographics", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public static bool isFocused
        {
            // Always true in this stub, unlike Unity, where it reports whether the player window
            // currently has focus.
            get { return true; }
        }

        public static bool runInBackground
        {
            get { return _runInBackground; }
            set { _runInBackground = value; }
        }

        /// <summary>-1 (the default) paces the loop at 60 frames a second; the loop never spins free.</summary>
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                // Any system that is neither Windows nor macOS reports LinuxPlayer here, while
                // Unity reports the platform it actually runs on.
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static SystemLanguage systemLanguage
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "sk":
                        return SystemLanguage.Slovak;
                    case "cs":
                        return SystemLanguage.Czech;
                    case "de":
                        return SystemLanguage.German;
                    case "fr":
                        return SystemLanguage.French;
                    case "es":
                        return SystemLanguage.Spanish;
                    case "it":
                        return SystemLanguage.Italian;
                    case "pl":
                        return SystemLanguage.Polish;
                    case "ru":
                        return SystemLanguage.Russian;
                    case "pt":
                        return SystemLanguage.Portuguese;
                    case "ja":
                        return SystemLanguage.Japanese;
                    case "zh":
                        return SystemLanguage.Chinese;
                    case "ko":
                        return SystemLanguage.Korean;
                    case "hu":
                        return SystemLanguage.Hungarian;
                    case "uk":
                        return SystemLanguage.Ukrainian;
                    case "nl":
                        return SystemLanguage.Dutch;
                    case "sv":
                        return SystemLanguage.Swedish;
                    case "tr":
                        return SystemLanguage.Turkish;
                    // Any language not listed gives English in this stub, while Unity maps many
                    // more languages and gives Unknown for one it cannot identify.
                    default:
                        return SystemLanguage.English;
                }
            }
        }

        public static string companyName
        {
            // These names and the version are fixed strings in this stub, while Unity reads them
            // from the project's Player Settings.
            get { return "DefaultCompany"; }
        }

        public static string productName
        {
            get { return "Game"; }
        }

        public static string identifier
        {
            get { return "com." + companyName + "." + productName; }
        }

        public static string version
        {
            get { return "1.0"; }
        }

        public static string unityVersion
        {
            get { return "6000.2.0f1"; }
        }

        /// <summary>Changes with each build of the game: its assembly's module id.</summary>
        public static string buildGUID
        {
            get
            {
                Assembly game = EngineHost.Game ?? Assembly.GetEntryAssembly();
                return game != null ? game.ManifestModule.ModuleVersionId.ToString("N") : "00000000000000000000000000000000";
            }
        }

        /// <summary>The folder named by GAME_DATA, else DefaultCompany/Game under the user's local application data. It is made if missing.</summary>
        public static string persistentDataPath
        {
            get
            {
                // The GAME_DATA override exists only in this stub; on Windows Unity places this
                // folder under LocalLow rather than under the local application data folder used
                // here.
                string folder = Environment.GetEnvironmentVariable(DataFolderVariable);
                if (string.IsNullOrEmpty(folder))
                {
                    string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                    if (string.IsNullOrEmpty(local))
                    {
                        local = Path.Combine(Path.GetTempPath(), "local");
                    }
                    folder = Path.Combine(local, companyName, productName);
                }
                folder = Path.GetFullPath(folder);
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception)
                {
                    // An unwritable folder shows up when the game writes to it.
                }
                return folder.Replace('\\', '/');
            }
        }

        /// <summary>The folder the build runs from.</summary>
        public static string dataPath
        {
            // This gives the executable's own folder, while a Unity Windows or Linux player gives
            // its separate data folder beside the executable.
            get { return AppContext.BaseDirectory.TrimEnd('/', '\\').Replace('\\', '/'); }
        }

        public static string streamingAssetsPath
        {
            get { return dataPath + "/StreamingAssets"; }
        }

        public static string temporaryCachePath
        {
            get
            {
                string folder = Path.Combine(Path.GetTempPath(), companyName, productName);
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception)
                {
                    // As for persistentDataPath.
                }
                return folder.Replace('\\', '/');
            }
        }

        public static string consoleLogPath
        {
            get { return persistentDataPath + "/Player.log"; }
        }

        /// <summary>True when the scene (a name or a path) is in the build's scene list.</summary>
        public static bool CanStreamedLevelBeLoaded(string levelName)
        {
            return SceneManagement.SceneManager.BuildIndexOf(levelName) >= 0;
        }

        public static bool CanStreamedLevelBeLoaded(int levelIndex)
        {
            return levelIndex >= 0 && levelIndex < SceneManagement.SceneManager.sceneCountInBuildSettings;
        }

        public static void Quit()
        {
            Quit(0);
        }

        /// <summary>Asks wantsToQuit; unless a handler refuses, the player quits at the end of this frame with the code.</summary>
        public static void Quit(int exitCode)
        {
            EngineHost.RequestQuit(exitCode);
        }

        /// <summary>Opens the address with the system's handler, unless the player runs headless.</summary>
        public static void OpenURL(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            Console.WriteLine("[Application] OpenURL " + url);
            if (isBatchMode)
            {
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[Application] could not open " + url + ": " + e.Message);
            }
        }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType)
        {
            int index = (int)logType;
            if (index >= 0 && index < _stackTraceTypes.Length)
            {
                _stackTraceTypes[index] = stackTraceType;
            }
        }

        public static StackTraceLogType GetStackTraceLogType(LogType logType)
        {
            int index = (int)logType;
            return index >= 0 && index < _stackTraceTypes.Length ? _stackTraceTypes[index] : StackTraceLogType.ScriptOnly;
        }

        internal static bool HasWantsToQuit
        {
            get { return wantsToQuit != null; }
        }

        /// <summary>Asks each wantsToQuit handler; false when any refuses.</summary>
        internal static bool AskToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null)
            {
                return true;
            }
            bool allowed = true;
            foreach (Func<bool> handler in handlers.GetInvocationList())
            {
                try
                {
                    if (!handler())
                    {
                        allowed = false;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return allowed;
        }

        internal static void RaiseQuitting()
        {
            Action handlers = quitting;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                Engine.Guard(handler, null);
            }
        }

        internal static void RaiseFocus(bool focus)
        {
            Action<bool> handlers = focusChanged;
            if (handlers != null)
            {
                Engine.Guard(() => handlers(focus), null);
            }
        }

        private static void Relay(string condition, string stackTrace, LogType type)
        {
            if (GetStackTraceLogType(type) == StackTraceLogType.None)
            {
                stackTrace = string.Empty;
            }
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            LogCallback onMain = logMessageReceived;
            if (onMain == null)
            {
                return;
            }
            if (EngineHost.OnMainThread)
            {
                onMain(condition, stackTrace, type);
            }
            else
            {
                EngineHost.RunOnMainThread(() => logMessageReceived?.Invoke(condition, stackTrace, type));
            }
        }
    }

    /// <summary>How much of the stack a log message carries.</summary>
    public enum StackTraceLogType
    {
        None = 0,
        ScriptOnly = 1,
        Full = 2
    }

    /// <summary>The platform the player runs on.</summary>
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13
    }

    /// <summary>The language of the user's system.</summary>
    public enum SystemLanguage
    {
        Chinese = 6,
        Czech = 7,
        Dutch = 9,
        English = 10,
        French = 14,
        German = 15,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Polish = 27,
        Portuguese = 28,
        Romanian = 29,
        Russian = 30,
        Slovak = 32,
        Spanish = 34,
        Swedish = 35,
        Turkish = 37,
        Ukrainian = 38,
        Unknown = 43,
        Hungarian = 18
    }
}
