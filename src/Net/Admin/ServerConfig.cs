using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Net.Session;
using Net.Wire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>
    /// The dedicated server's optional file: server.json in the data folder. A first start writes
    /// one with the defaults; a file that does not read is refused whole.
    /// </summary>
    public sealed class ServerConfig
    {
        public const string FileName = "server.json";
        public const int FormatVersion = 1;

        static ServerConfig _current;
        /// <summary>
        /// The settings this process runs on: the file's where there was one, else the defaults.
        /// </summary>
        public static ServerConfig Current { get => _current ?? (_current = new ServerConfig()); private set => _current = value; }

        public string Mode;
        public int? Port, MaxPlayers, TickHz, Fps, Workers;
        public string World;
        /// <summary>"key" or "none". Null: the file said nothing, and the flag default stands.</summary>
        public string Auth;
        public bool ReportsToStudio;
        public float ClockScale = 1f;
        public string Motd = "";
        public int AutosaveSeconds = 300;
        /// <summary>The daily restart's wall clock (HH:mm); blank turns the nightly restart off.</summary>
        public string RestartAt = "05:00";
        public int RestartWarnSeconds = 300;
        public int LogKeepDays = 14;

        /// <summary>The parsed file, so the server's own loop can ask for what has no slot of its own.</summary>
        public JObject Raw = new JObject();

        /// <summary>
        /// Reads a settings file, WHOLE: a mistake is refused, never half believed, and never
        /// defaulted the way a flag is. A file from a FUTURE format is refused rather than misread.
        /// The parsed object is kept whole in Raw.
        /// </summary>
        public static bool TryParse(string json, out ServerConfig config, out string error)
        {
            config = null;
            JObject root;
            if (!WireJson.TryLoadObject(json, out root, out error)) return false;
            ServerConfig c = new ServerConfig { Raw = root };
            try
            {
                // With no "version" the file counts as the current format, and older numbers are
                // read as this one.
                int version = WireJson.Int(root, "version", FormatVersion);
                if (version > FormatVersion)
                {
                    error = $"written for a newer server (format {version}, this one reads {FormatVersion})";
                    return false;
                }
                // Word trims and lower-cases its value, so " Key " is read as "key".
                c.Mode = Word(root, "mode");
                c.Port = Number(root, "port", 1, 65535);
                c.MaxPlayers = Number(root, "maxPlayers", 1, 255);
                c.TickHz = Number(root, "tickHz", 1, 240);
                c.Fps = Number(root, "fps", 1, 1000);
                c.Workers = Number(root, "workers", 0, 64);
                c.World = WireJson.Text(root, "world", null);
                // This refuses "", any path separator or drive colon, and a leading dot, which
                // covers "..", so the world stays one folder inside the data folder.
                if (c.World != null && (c.World.Length == 0 || c.World.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || c.World.StartsWith(".")))
                    throw new FormatException($"\"world\": \"{c.World}\" is not a plain folder name");
                c.Auth = Word(root, "auth");
                if (c.Auth != null && c.Auth != "key" && c.Auth != "none")
                    throw new FormatException($"\"auth\": \"{c.Auth}\" - say key or none");
                c.ClockScale = Real(root, "clockScale", c.ClockScale, 0.01f, 1000);
                // MOTD is admin text and may be empty (no welcome).
                c.Motd = WireJson.Text(root, "motd", c.Motd) ?? "";
                c.AutosaveSeconds = Number(root, "autosaveSeconds", 0, 86400) ?? c.AutosaveSeconds;   // 0: none
                // 0 turns autosave off. 1 to 29 is refused, and 30 to 86400 stands.
                if (c.AutosaveSeconds > 0 && c.AutosaveSeconds < 30)
                    throw new FormatException("\"autosaveSeconds\": at least 30 (or 0 for none)");
                // The daily restart: "" turns it off (DailyRestart.TryParse), and blank is trimmed to "".
                c.RestartAt = (WireJson.Text(root, "restartAt", c.RestartAt) ?? "").Trim();
                if (!DailyRestart.TryParse(c.RestartAt, out _))
                    throw new FormatException($"\"restartAt\": \"{c.RestartAt}\" - write HH:mm (24-hour), or \"\" for none");
                c.RestartWarnSeconds = Number(root, "restartWarnSeconds", 0, 3600) ?? c.RestartWarnSeconds;
                c.ReportsToStudio = WireJson.Bool(root, "reportsToStudio", c.ReportsToStudio);
                c.LogKeepDays = Number(root, "logKeepDays", 1, 3650) ?? c.LogKeepDays;
            }
            catch (FormatException e)
            {
                error = e.Message;
                return false;
            }
            config = c;
            return true;
        }

        /// <summary>The file a first start writes: the defaults.</summary>
        public static string DefaultJson()
        {
            ServerConfig d = new ServerConfig();
            return new JObject
            {
                ["version"] = FormatVersion,
                ["port"] = 7777,
                ["maxPlayers"] = 24,
                ["world"] = "village",
                ["tickHz"] = 25,
                ["fps"] = 50,
                ["auth"] = "key",
                ["workers"] = 2,
                ["clockScale"] = d.ClockScale,
                ["motd"] = d.Motd,
                ["autosaveSeconds"] = d.AutosaveSeconds,
                ["restartAt"] = d.RestartAt,
                ["restartWarnSeconds"] = d.RestartWarnSeconds,
                ["reportsToStudio"] = d.ReportsToStudio,
                ["logKeepDays"] = d.LogKeepDays
            }.ToString(Formatting.Indented);
        }

        /// <summary>
        /// The parsed settings as the command-line words that say the same.
        /// </summary>
        public List<string> Flags()
        {
            List<string> f = new List<string>();
            Flag(f, "mode", Mode);
            Flag(f, "port", Port);
            Flag(f, "maxplayers", MaxPlayers);
            Flag(f, "world", World);
            Flag(f, "tick", TickHz);
            Flag(f, "fps", Fps);
            Flag(f, "auth", Auth);
            Flag(f, "workers", Workers);
            return f;
        }

        /// <summary>
        /// Puts the data folder's settings into a runner's argv: the flags are INSERTED AFTER the
        /// exe name, ahead of the user's own words. Returns null when the settings were applied (or
        /// the defaults stand), and the reason when the file was refused.
        /// </summary>
        public static string AddTo(List<string> argv, string persistentDataPath)
        {
            if (argv == null) throw new ArgumentNullException(nameof(argv));
            Prepare(SessionSetup.DataFolder(persistentDataPath, Modes.ModeArgs.Parse(argv, out _), dedicated: true));
            // A refused file leaves argv exactly as it was, and the reason goes back to the
            // caller.
            if (_preparedError != null) return _preparedError;
            List<string> file = Current.Flags();
            // Math.Min keeps an empty argv from throwing: with no exe name the index is 0, since
            // inserting at 1 into an empty list would be out of range. The file's flags land ahead
            // of every word the user typed.
            argv.InsertRange(Math.Min(1, argv.Count), file);
            return null;
        }

        /// <summary>
        /// What the last Prepare noted about where the settings came from; null when it had
        /// nothing to say.
        /// </summary>
        public static string Note => _preparedNote;

        /// <summary>
        /// The folder the last Prepare answered for, the reason its file was refused (null: not
        /// refused) and its note.
        /// </summary>
        private static string _preparedFor, _preparedError, _preparedNote;

        /// <summary>
        /// Writes a first server.json when none exists, then reads the one there is, for the data
        /// folder the arguments name.
        /// </summary>
        public static void EnsurePrepared(IReadOnlyList<string> argv, string persistentDataPath)
        {
            if (argv == null) throw new ArgumentNullException(nameof(argv));
            Prepare(SessionSetup.DataFolder(persistentDataPath, Modes.ModeArgs.Parse(argv, out _), dedicated: true));
        }

        /// <summary>
        /// The folder's own decision, made once per folder and then answered from that decision:
        /// the parsed settings (Current) and whether the file had to be refused.
        /// </summary>
        public static void Prepare(string folder)
        {
            // The answer is kept per folder, compared ordinally, so paths that differ only in case
            // are read again. A null folder never matches, so it always resets to the defaults.
            if (folder != null && string.Equals(folder, _preparedFor, StringComparison.Ordinal)) return;
            _preparedFor = folder;
            _preparedError = null;
            _preparedNote = null;
            // This is reset before anything is read, so a refused or unreadable file leaves the
            // bare defaults and never the previous folder's settings.
            Current = new ServerConfig();
            if (string.IsNullOrWhiteSpace(folder)) return;
            string path = Path.Combine(folder, FileName);
            if (!File.Exists(path))
            {
                string json = DefaultJson();
                // The defaults go through TryParse rather than staying a bare new ServerConfig.
                // The bare object has null Port, MaxPlayers and the rest, so Flags would say
                // nothing; the parsed one carries 7777, 24 and so on. This holds even when the
                // write below fails.
                if (TryParse(json, out ServerConfig defaults, out _)) Current = defaults;
                _preparedNote = WireFiles.WriteAtomic(path, json, out string writeError)
                    ? $"no {FileName} yet: wrote one with the defaults to {path}"
                    : $"no {FileName} and none could be written ({writeError}): the defaults stand";
                return;
            }
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _preparedError = $"{path} cannot be read: {e.Message}";
                return;
            }
            if (!TryParse(text, out ServerConfig read, out string error))
            {
                _preparedError = $"{path} does not read: {error}";
                return;
            }
            Current = read;
            _preparedNote = $"settings from {path}";
        }

        /// <summary>
        /// This runs at each play start even when the domain is not reloaded, so no settings or
        /// cached folder decision survive from the previous run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _current = null;
            _preparedNote = null;
            _preparedError = null;
            _preparedFor = null;
        }

        static string Word(JObject o, string name)
        {
            string t = WireJson.Text(o, name, null);
            return t == null ? null : t.Trim().ToLowerInvariant();
        }

        /// <summary>A whole number, refused OUT of range: a "fps": -1 does not mean "unlimited".</summary>
        static int? Number(JObject o, string name, int least, int most)
        {
            JToken t = o[name];
            if (t == null || t.Type == JTokenType.Null) return null;
            // Only a JSON integer passes: "7777" as a string and 7777.0 as a float are both
            // refused.
            if (t.Type != JTokenType.Integer) throw new FormatException($"\"{name}\" should be a whole number");
            // This is read as a long so a value past int's range fails the range check instead of
            // wrapping when cast. For example, 4294967296 would otherwise become 0.
            long v = (long)t;
            if (v < least || v > most) throw new FormatException($"\"{name}\": {v} - from {least} to {most}");
            return (int)v;
        }

        /// <summary>A fraction, refused OUT of range - checked as a double, so NaN and the
        /// infinities are refused before the value becomes a float.</summary>
        static float Real(JObject o, string name, float fallback, float least, float most)
        {
            JToken t = o[name];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            if (t.Type != JTokenType.Float && t.Type != JTokenType.Integer)
                throw new FormatException($"\"{name}\" should be a number");
            double d = (double)t;
            // NaN fails every comparison, so it needs its own test. The infinities fall outside
            // least..most.
            if (double.IsNaN(d) || d < least || d > most)
                throw new FormatException($"\"{name}\": {d.ToString(CultureInfo.InvariantCulture)} - from " +
                    $"{least.ToString(CultureInfo.InvariantCulture)} to {most.ToString(CultureInfo.InvariantCulture)}");
            return (float)d;
        }

        /// <summary>One flag's words: the name with a dash, then its value.</summary>
        static void Flag(List<string> into, string flag, string value)
        {
            // An empty string gives no flag, so "mode": "" leaves the command line's own choice in
            // place.
            if (string.IsNullOrEmpty(value)) return;
            into.Add("-" + flag);
            into.Add(value);
        }

        static void Flag(List<string> into, string flag, int? value)
        {
            if (!value.HasValue) return;
            into.Add("-" + flag);
            // Invariant culture keeps the number in plain ASCII digits with no grouping, whatever
            // the machine's locale.
            into.Add(value.Value.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The server's life: the stop and restart countdown, the nightly restart and the timed quit.
    /// </summary>
    public sealed class ServerLife
    {
        readonly IServerWorld _world;
        readonly Action<string> _log;
        string _doorWas;

        /// <summary>The folder's nightly restart; null for a run left running forever.</summary>
        public DailyRestart Daily { get; set; }
        /// <summary>The world time after which the server stops; 0 for never.</summary>
        public double QuitAfter { get; set; }

        /// <summary>The one countdown. 'stop now' is the zero-warning case of it.</summary>
        public StopCountdown Countdown { get; } = new StopCountdown();
        public bool Over { get; private set; }

        /// <param name="world">A seam, so the countdown is testable with no village running.</param>
        /// <param name="log">Where the lifecycle's lines go.</param>
        public ServerLife(IServerWorld world, Action<string> log = null)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            // With no log given, lines are dropped.
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// Starts the countdown: the door closes now. Returns what the typist is told.
        /// </summary>
        public string Begin(double seconds, bool restart, string message, string by)
        {
            if (Over) return "The server is already going.";
            if (restart && !_world.Dedicated)
                return "A village hosted from the game does not restart - stop it (or leave from the pause menu).";
            // The door's state is captured only on the first Begin. A second Begin during a
            // countdown must not record "Server shutting down." as the state to go back to on
            // Cancel.
            if (!Countdown.Running) _doorWas = _world.Closed;
            Countdown.Begin(_world.Now, seconds, restart ? StopCountdown.ExitRestart : StopCountdown.ExitStop, message, by);
            _world.CloseDoor("Server shutting down.");
            int left = Countdown.Left(_world.Now);
            string doing = restart ? "restarts" : "stops";
            // Left can already be negative for a zero-second countdown; the log shows it as 0.
            _log((by ?? "?") + ": the server " + doing + " in " + StopCountdown.Span(Math.Max(0, left)) +
                 (Countdown.Message != null ? " (" + Countdown.Message + ")" : ""));
            // The typist is told "now", but the shutdown itself only happens on the next Tick.
            if (left <= 0) return "The server " + doing + " now.";
            return "The server " + doing + " in " + StopCountdown.Span(left) + "; joins are refused from now. " +
                   "'stop cancel' calls it off.";
        }

        /// <summary>The countdown is called off, and the door goes back to how it was before.</summary>
        public string Cancel(string by)
        {
            if (Over) return "Too late: the server is going.";
            if (!Countdown.Cancel()) return "No stop or restart is under way.";
            _world.CloseDoor(_doorWas);
            _doorWas = null;
            _log((by ?? "?") + ": the countdown was called off");
            _world.Notice(null, "Server", Countdown.Restart ? "Restart cancelled." : "Shutdown cancelled.", null);
            return "Called off; joins are let in again.";
        }

        /// <summary>One tick of it, and the NIGHTLY restart's entry.</summary>
        public void Tick(DateTime nowLocal)
        {
            if (Over) return;
            double now = _world.Now;
            if (!Countdown.Running)
            {
                // The nightly restart and the timed quit are started only when no countdown runs,
                // so they never replace a stop an admin began. The daily restart is checked first.
                if (Daily != null && Daily.Due(nowLocal, out int warn)) Begin(warn, restart: true, null, "the daily restart");
                else if (QuitAfter > 0 && now >= QuitAfter) Begin(0, restart: false, null, "-quitafter");
            }
            // This is checked again because Begin may have declined, for example a restart on a
            // server that is not dedicated. A countdown begun just above is ticked in this same
            // call, so a zero warning fires now.
            if (!Countdown.Running) return;
            bool fire = Countdown.Tick(now, out string line);
            if (line != null) { _log("notice: " + line); _world.Notice(null, "Server", line, null); }
            if (!fire) return;
            // Over is set before Shutdown, so every later Tick, Begin and Cancel is turned away.
            Over = true;
            _log($"the server {(Countdown.Restart ? "restarts" : "stops")} now (exit {Countdown.ExitCode}): {Countdown.KickText}");
            _world.Shutdown(Countdown.ExitCode, Countdown.KickText);
        }
    }

    /// <summary>Start the logs: BEFORE anything else, so a failure to load a world is a line in a file.</summary>
    public static class ServerLog
    {
        static LogSink _sink;
        public static bool Running => _sink != null;
        public static LogSink Sink => _sink;
        /// <summary>Where the logs are: the data folder's logs.</summary>
        public static string Folder { get; private set; }

        public static void Start(string dataFolder, int keepDays, bool unityOnStdout)
        {
            // A second Start is ignored: the folder and keepDays of the first call stay.
            if (_sink != null) return;
            Folder = Path.Combine(dataFolder, "logs");
            TextWriter stdout = null;
            // UTF-8 without a byte-order mark keeps the first line on a pipe free of stray bytes.
            // AutoFlush sends each line out at once.
            try { stdout = new StreamWriter(System.Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true }; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException)
            { Debug.LogWarning("[ServerBoot] no standard output: " + e.Message); }
            // Game lines are echoed only when Unity does not already write its own log to standard
            // output.
            _sink = new LogSink(stdout, new DailyFile(Folder, "server", keepDays), new DailyFile(Folder, "admin-audit", keepDays))
            {
                EchoGame = !unityOnStdout
            };
            // Unity would add a stack trace to every line it logs; ours carry their own causes.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            // Removing before adding means a repeated subscription can never deliver each line
            // twice.
            Application.logMessageReceivedThreaded -= Logged;
            Application.logMessageReceivedThreaded += Logged;
        }

        static void Logged(string message, string stack, LogType type)
        {
            // Read once: Stop may clear it from another thread between a check and a use.
            LogSink sink = _sink;
            if (sink == null) return;
            LogLevel level = type == LogType.Log ? LogLevel.Info
                : type == LogType.Warning ? LogLevel.Warn : LogLevel.Error;
            sink.Game(level, message, stack);
        }

        public static void Info(string category, string text) { Debug.Log("[" + category + "] " + text); }
        public static void Warn(string category, string text) { Debug.LogWarning("[" + category + "] " + text); }
        public static void Error(string category, string text) { Debug.LogError("[" + category + "] " + text); }

        /// <summary>The audit: a line that reached the admin console (or was refused).</summary>
        public static void Audit(string source, string issuer, string line, string reply)
        {
            if (_sink != null) _sink.Audit(source, issuer, line, reply);
            else Debug.Log($"[admin] {issuer} ({source}): {LogCore.Redact(line)}");
        }

        /// <summary>What a command answered.</summary>
        public static void Reply(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (_sink != null) _sink.Reply(text);
            else Debug.Log(LogCore.Redact(text));   // no tag without the logger: the echo still goes out
        }

        /// <summary>Called from the server's loop once a second.</summary>
        public static void Tick() { _sink?.Tick(); }

        public static void Stop()
        {
            LogSink sink = _sink;
            if (sink == null) return;
            // The handler is removed first and the sink disposed last, so no new line is handed to
            // a disposed sink.
            Application.logMessageReceivedThreaded -= Logged;
            _sink = null;
            sink.Dispose();
        }

        /// <summary>
        /// SubsystemRegistration runs at each play start even when the domain is not reloaded, so
        /// no sink or folder survives from the previous run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Stop(); Folder = null; }
    }

    /// <summary>
    /// The game process's server loop: the console pump, the lifecycle tick, the log tick, and
    /// everything pumping that must not depend on whether any client is connected.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ServerRunner : MonoBehaviour
    {
        /// <summary>Seconds between the dedicated server's net lines.</summary>
        public const double NetEvery = 60;

        internal AdminConsole Console;
        internal ServerLife Life;
        /// <summary>Whether this is the headless dedicated server.</summary>
        internal bool Dedicated;
        double _nextSecond, _nextNet;
        int _errors;

        /// <summary>
        /// The runner survives scene loads, so the loop keeps going while a world loads.
        /// </summary>
        void Awake() { DontDestroyOnLoad(gameObject); }

        void Update()
        {
            // Real time is not slowed or paused by Time.timeScale.
            double now = Time.realtimeSinceStartupAsDouble;
            try
            {
                Console?.Pump(now, DateTime.UtcNow);
                // Local time is used because the nightly restart is a wall-clock hour on this
                // machine.
                Life?.Tick(DateTime.Now);
                if (now >= _nextSecond)
                {
                    // The next second is counted from now, not from the last one, so after a long
                    // stall the log ticks once instead of catching up.
                    _nextSecond = now + 1;
                    ServerLog.Tick();
                }
                if (Dedicated && now >= _nextNet)
                {
                    // The first pass only sets the timer, so the first net line comes NetEvery
                    // seconds after start.
                    if (_nextNet > 0) ServerBoot.NetLines(now);
                    _nextNet = now + NetEvery;
                }
                ServerBoot.QuitWatch(now);
            }
            catch (Exception e)
            {
                // Every frame, forever: only the first few and then every hundredth are logged, so
                // one cause seen every frame does not fill the disk.
                if (_errors++ < 10 || _errors % 100 == 0) Debug.LogException(e);
            }
        }
    }
}
