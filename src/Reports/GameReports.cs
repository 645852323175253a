using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Core;
using Net.Admin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using Story;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using World;

namespace Reports
{
    /// <summary>Bugs, feedback and crash reports from the game, to the studio.</summary>
    /// <remarks>
    /// Reports are either sent by the player, or sent by the game itself when
    /// automatic reports are on (the default): an uncaught exception, or a run
    /// that ended without quitting.  A dedicated server sends them only if its
    /// own settings allow it (see <see cref="ServerConfig.ReportsToStudio"/>).
    /// Reports queue on the machine and are uploaded while the game runs; what
    /// can't be sent now waits for the next game.
    ///
    /// A tester key comes from the build (Resources/Testing/ReportKey, which may
    /// also name the address) or from the player's own settings.
    /// </remarks>
    public static class GameReports
    {
        public const string DefaultUrl = "https://reports.example";
        public const string KeyPref = "Report.Key";
        public const string AutoPref = "Setting.CrashReports";
        private const string BuildFile = "Testing/ReportKey";

        private static string _url;
        private static string _buildKey;
        private static bool _testerBuild;
        private static bool _loaded;
        public static string LastError { get; private set; } = "";

        private static void Load()
        {
            // Set before reading, so an unreadable file warns once per run instead of on every
            // property read.
            if (_loaded) return;
            _loaded = true;
            _url = DefaultUrl;
            TextAsset asset = Resources.Load<TextAsset>(BuildFile);
            if (asset == null) return;  // an ordinary build: the default address, no key
            try
            {
                JObject j = JObject.Parse(asset.text);
                _url = ((string) j["url"] ?? DefaultUrl).TrimEnd('/');
                _buildKey = (string) j["key"];
                // Without an explicit "tester" flag, a build counts as a tester build exactly when
                // it carries a non-empty key.
                _testerBuild = (bool?) j["tester"] ?? !string.IsNullOrEmpty(_buildKey);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Reports] the build's report key can't be read: " + e.Message);
            }
        }

        /// <summary>The address reports go to. Testing/ReportKey overrides it at build time.</summary>
        public static string Url { get { Load(); return _url; } }

        /// <summary>The tester key — settings first, then the build's own.</summary>
        public static string Key { get { Load(); string k = PlayerPrefs.GetString(KeyPref, ""); return string.IsNullOrEmpty(k) ? (_buildKey ?? "") : k; } }

        /// <summary>Editor, server, development, tester or release — for triage.</summary>
        public static string BuildKind
        {
            get
            {
                // The order matters: an editor run is "editor" even when headless, and a server is
                // "server" even in a debug build.
                if (Application.isEditor) return "editor";
                if (Headless.Active) return "server";
                if (Debug.isDebugBuild) return "development";
                return Tester ? "tester" : "release";
            }
        }

        /// <summary>Editor runs, development builds, tester builds and installs with a key count as testers.</summary>
        public static bool Tester { get { Load(); return Application.isEditor || Debug.isDebugBuild || _testerBuild || !string.IsNullOrEmpty(Key); } }

        private static bool _auto = true;
        public static bool Auto
        {
            get { return _auto; }
            // Saved at once so the choice holds even if the run then crashes.
            set { _auto = value; PlayerPrefs.SetInt(AutoPref, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>A random name for this machine: no account, nothing of the player's.</summary>
        public static string Install
        {
            get
            {
                // Created on first use and kept in PlayerPrefs, so every report from one machine
                // carries the same id until its prefs are cleared.
                string id = PlayerPrefs.GetString("Report.Install", "");
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString("Report.Install", id);
                    PlayerPrefs.Save();
                }
                return id;
            }
        }

        // -------------------------------------------------------------- recording

        private const int TailLines = 220;
        private static readonly object Gate = new object();
        private static readonly Queue<string> Tail = new Queue<string>();
        private static readonly HashSet<string> SentErrors = new HashSet<string>();
        private static string _folder;
        private static ReportRunner _runner;
        private static bool _quitting;
        /// <summary>
        /// 600,000,000 ticks of 100 ns each make 60 seconds.
        /// </summary>
        private const long Quiet = 600000000L;   // a minute between a server's automatic reports, in ticks
        private static long _serverReportedAt = long.MinValue;

        private static string Folder
        {
            get
            {
                if (_folder != null) return _folder;
                _folder = Path.Combine(Application.persistentDataPath, "Reports");
                Directory.CreateDirectory(Path.Combine(_folder, "queue"));
                return _folder;
            }
        }
        private static string Marker { get { return Path.Combine(Folder, "running.json"); } }

        // Statics may outlive a run when the domain isn't reloaded: start each run clean.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _loaded = false; _runner = null; _quitting = false; _serverReportedAt = long.MinValue;
            lock (Gate) Tail.Clear();
            SentErrors.Clear();
            // Removing before Begin adds them again keeps a run without a domain reload from
            // handling each log line twice.
            Application.logMessageReceivedThreaded -= Logged;
            Application.quitting -= Quitting;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Begin()
        {
            // Runs started with -record report nothing.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-record") >= 0) return;

            // A missing pref reads as 1, so automatic reports start on.
            _auto = PlayerPrefs.GetInt(AutoPref, 1) == 1;
            _editor = Application.isEditor;
            Application.logMessageReceivedThreaded += Logged;
            Application.quitting += Quitting;

            if (!Application.isEditor)
            {
                // Mark rewrites the marker every ten seconds and Quitting deletes it, so a marker
                // still here means the last run ended without quitting. The editor never writes
                // one.
                try { if (File.Exists(Marker)) CrashFound(File.ReadAllText(Marker)); }
                catch (Exception e) { Debug.LogWarning("[Reports] couldn't look at the last run: " + e.Message); }
            }

            GameObject g = new GameObject("Reports");
            UnityEngine.Object.DontDestroyOnLoad(g);
            g.hideFlags = HideFlags.HideInHierarchy;
            // Until the runner exists, Queue still writes reports to disk but can't ask for an
            // early upload.
            _runner = g.AddComponent<ReportRunner>();
        }

        private static bool _editor;

        /// <summary>
        /// Deleting the marker on a normal quit keeps the next run from reporting a crash.
        /// _quitting also stops Mark from writing it again and stops exceptions during shutdown
        /// from being reported.
        /// </summary>
        private static void Quitting() { _quitting = true; try { if (File.Exists(Marker)) File.Delete(Marker); } catch { } }

        private static void Logged(string text, string stack, LogType type)
        {
            // The last lines of the log go with every report; an uncaught exception is reported itself.
            string line = type == LogType.Log ? text : string.Format("[{0}] {1}", type, text);
            lock (Gate)
            {
                // Each line is cut at 600 characters. Errors and exceptions add up to six
                // non-empty stack lines, indented, and the tail never holds more than 220 lines,
                // oldest dropped first.
                Tail.Enqueue(line.Length > 600 ? line.Substring(0, 600) : line);
                if ((type == LogType.Exception || type == LogType.Error) && !string.IsNullOrEmpty(stack))
                    foreach (string bit in stack.Split('\n').Take(6))
                        if (bit.Trim().Length > 0) Tail.Enqueue("    " + bit.Trim());
                while (Tail.Count > TailLines) Tail.Dequeue();
            }
            // Only exceptions are reported on their own; errors just go into the tail.
            if (type == LogType.Exception && !_quitting && !_editor && _auto && !text.StartsWith("ThreadAbortException"))
                ReportException(text, stack);
        }

        public static string LogTail() { lock (Gate) return string.Join("\n", Tail); }

        /// <summary>An exception nobody caught — the same fault on each frame counts once.</summary>
        private static void ReportException(string message, string stack)
        {
            // A server reports only if its own settings allow it.
            bool server = Headless.Active;
            if (server && !ServerConfig.Current.ReportsToStudio) return;
            // The key is the message plus the first stack line, so one throw repeating every frame
            // counts once, while a different place counts again.
            if (!MayReport(message + "|" + (stack ?? "").Split('\n').FirstOrDefault(), DateTime.UtcNow.Ticks, server)) return;
            // Exceptions arrive off the main thread sometimes; the report is
            // put together on it, and the Where() around it with it.
            ReportRunner.OnMain(() => Queue(Body("exception", "", "", new JObject { ["message"] = message, ["stack"] = stack ?? "" })));
        }

        /// <summary>One report per distinct problem, and none at all past a cap — a crash loop must not spam the desk.</summary>
        private static bool MayReport(string key, long nowTicks, bool server)
        {
            lock (Gate)
            {
                // At most 25 distinct keys per run. A key is spent even if queueing the report
                // later fails.
                if (SentErrors.Count >= 25) return false;
                if (SentErrors.Contains(key)) return false;
                // A server also stays quiet for a minute after each automatic report. A new fault
                // 30 seconds later is dropped, but its key isn't recorded, so it can still be
                // reported if it recurs after the minute.
                if (server && _serverReportedAt != long.MinValue && nowTicks - _serverReportedAt < Quiet) return false;
                SentErrors.Add(key);
                if (server) _serverReportedAt = nowTicks;
                return true;
            }
        }

        public static JObject Body(string kind, string category, string text, JObject exception = null)
        {
            JObject o = new JObject
            {
                ["kind"] = kind,
                ["category"] = category ?? "",
                ["text"] = text ?? "",
                ["install"] = Install,
                ["version"] = Application.version,
                ["build"] = BuildKind,
                // A Steam Deck says so in the hardware's name.
                ["platform"] = Application.platform.ToString()
                    + (SystemInfo.deviceModel.Contains("Steam Deck") || SystemInfo.deviceName.Contains("steamdeck") ? " (Steam Deck)" : ""),
                ["scene"] = SceneName(),
                ["log"] = LogTail(),
                ["system"] = new JObject
                {
                    ["os"] = SystemInfo.operatingSystem,
                    ["gpu"] = SystemInfo.graphicsDeviceName,
                    ["api"] = SystemInfo.graphicsDeviceType.ToString(),
                    ["memory"] = SystemInfo.systemMemorySize + " MB",
                    ["screen"] = Screen.width + "x" + Screen.height,
                    ["language"] = Loc.Language
                }
            };
            if (exception != null) o["exception"] = exception;
            // Where runs last and catches its own errors, writing whereError instead.
            Where(o);
            return o;
        }

        private static string SceneName()
        {
            Scene s = SceneManager.GetActiveScene();
            return s.IsValid() ? s.name : "";
        }

        /// <summary>Where and when the explorer was: a crash's first question is always "what were they doing".</summary>
        private static void Where(JObject b)
        {
            try
            {
                PlayerMovement p = PlayerMovement.Local;
                if (p != null)
                {
                    Vector3 at = p.transform.position;
                    b["pos"] = new JObject { ["x"] = Math.Round(at.x, 2), ["y"] = Math.Round(at.y, 2), ["z"] = Math.Round(at.z, 2) };
                }
                WorldClock w = WorldClock.Instance;
                if (w != null) b["time"] = new JObject { ["day"] = w.Day, ["hour"] = Math.Round((double) w.Hours, 2), ["clock"] = w.Clock };
                WeatherSystem s = WeatherSystem.Instance;
                if (s != null && s.Current != null) b["weather"] = s.Current.name;
                JArray acts = new JArray();
                foreach (Quest q in QuestLog.Known)
                {
                    if (q == null) continue;
                    int stage = QuestLog.StageOf(q);
                    // A stage index outside the quest's list gives an empty stage instead of an
                    // exception.
                    string at = stage >= 0 && stage < q.stages.Count ? q.stages[stage].id : "";
                    acts.Add(new JObject { ["id"] = q.name, ["title"] = q.title ?? "", ["status"] = QuestLog.StatusOf(q).ToString(), ["stage"] = at });
                    // At most 40 quests go in; null entries don't count towards them.
                    if (acts.Count >= 40) break;
                }
                b["quests"] = acts;
            }
            catch (Exception e) { b["whereError"] = e.Message; }  // a report without the where is better than none
        }

        // -------------------------------------------------------------- crashes

        /// <summary>Kept current while the game runs, so a hard crash (no exception at all) leaves something to read next time.</summary>
        internal static void Mark()
        {
            // Editor shutdowns aren't crashes: a marker there would convict the
            // next build run of a failure that was only the last exit.
            if (Application.isEditor || _quitting) return;
            // "started" lets the next run pick this run's crash folder; "at" is the last sign of
            // life, at most about ten seconds before a hard crash.
            JObject o = new JObject { ["started"] = ReportRunner.Started, ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["version"] = Application.version };
            Where(o);
            o["scene"] = SceneName();
            o["log"] = LogTail();
            try
            {
                // Writing a .tmp first and moving it in means the marker is never half-written: a
                // crash midway leaves the old marker, the new one, or none.
                File.WriteAllText(Marker + ".tmp", o.ToString(Formatting.None));
                if (File.Exists(Marker)) File.Delete(Marker);
                File.Move(Marker + ".tmp", Marker);
            }
            catch (Exception e) { Debug.LogWarning("[Reports] couldn't keep the run's marker: " + e.Message); }
        }

        /// <summary>The last run didn't leave. Whatever Unity left of it (Player-prev.log, the Temp crash pack) goes with it.</summary>
        private static void CrashFound(string markerText)
        {
            JObject last;
            try { last = JObject.Parse(markerText); } catch { last = new JObject(); }
            // Deleted whether or not a report follows, so one crash is reported at most once.
            File.Delete(Marker);
            // A server reads its settings first, to know whether it reports at all.
            if (Headless.Active) ServerConfig.EnsurePrepared(System.Environment.GetCommandLineArgs(), Application.persistentDataPath);
            if (!Auto || (Headless.Active && !ServerConfig.Current.ReportsToStudio)) return;

            // Missing fields read as 0, and a start of 0 turns off the folder time filter below.
            long started = (long?) last["started"] ?? 0, at = (long?) last["at"] ?? 0;
            JObject body = new JObject
            {
                ["kind"] = "crash",
                ["category"] = "Crash",
                ["text"] = "",
                ["install"] = Install,
                ["version"] = (string) last["version"] ?? Application.version,
                ["build"] = BuildKind,
                ["platform"] = Application.platform.ToString(),
                ["scene"] = (string) last["scene"] ?? "",
                ["crash"] = new JObject { ["at"] = at, ["lastScene"] = (string) last["scene"] ?? "" },
                ["log"] = (string) last["log"] ?? ""
            };
            // These are copied as the marker held them, describing the last run, not this one.
            foreach (string k in new[] { "pos", "time", "weather", "quests" })
                if (last[k] != null) body[k] = last[k];

            JArray files = new JArray();
            // Dumps may be up to 20 MB for testers and 1 MB otherwise, Player-prev.log 4 MB or 256
            // KB, other crash logs 512 KB. A file over its limit is left out whole, not cut.
            int most = Tester ? 20 * 1024 * 1024 : 1024 * 1024;
            string prev = Path.Combine(Application.persistentDataPath, "Player-prev.log");
            if (File.Exists(prev)) AddFile(files, prev, "Player-prev.log", Tester ? 4 * 1024 * 1024 : 256 * 1024);
            try
            {
                string crashTemp = Path.Combine(Path.GetTempPath(), Application.companyName, Application.productName, "Crashes");
                if (Directory.Exists(crashTemp))
                {
                    // Takes the newest crash folder written no earlier than a minute before the
                    // last run started: a start of 1,000,000 ms accepts folders from 940,000 ms
                    // on.
                    DirectoryInfo dir = new DirectoryInfo(crashTemp).GetDirectories()
                        .Where(d => started == 0 || new DateTimeOffset(d.LastWriteTimeUtc).ToUnixTimeMilliseconds() >= started - 60000)
                        .OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault();
                    if (dir != null)
                    {
                        body["crash"]["folder"] = dir.Name;
                        foreach (FileInfo f in dir.GetFiles())
                        {
                            if (f.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && f.Name != "Player.log")
                                AddFile(files, f.FullName, f.Name, 512 * 1024);
                            // The minidump is what the studio reads first: where the code died.
                            else if (f.Name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
                                AddFile(files, f.FullName, f.Name, most);
                        }
                        string reason = Path.Combine(dir.FullName, "error.log");
                        // The reason is the first non-blank line among the first three of
                        // error.log, or empty.
                        if (File.Exists(reason)) body["crash"]["reason"] = File.ReadLines(reason).Take(3).FirstOrDefault(l => l.Trim().Length > 0) ?? "";
                    }
                }
            }
            catch (Exception e) { body["crash"]["reason"] = "crash folder unreadable: " + e.Message; }
            body["files"] = files;
            Queue(body);
        }

        private static void AddFile(JArray files, string path, string name, int most)
        {
            try
            {
                FileInfo f = new FileInfo(path);
                if (!f.Exists || f.Length > most) return;
                // Sharing read, write and delete lets a file another process still holds open be
                // read.
                using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Sized from the stream's length; if the file shrinks meanwhile, only the
                    // bytes actually read are sent.
                    byte[] bytes = new byte[s.Length];
                    int read = 0;
                    while (read < bytes.Length) { int n = s.Read(bytes, read, bytes.Length - read); if (n <= 0) break; read += n; }
                    files.Add(new JObject { ["name"] = name, ["data"] = Convert.ToBase64String(bytes, 0, read) });
                }
            }
            catch (Exception e) { Debug.LogWarning("[Reports] couldn't take " + name + ": " + e.Message); }
        }

        // -------------------------------------------------------------- queue

        public static void Queue(JObject body)
        {
            try
            {
                // UTC time to the millisecond first makes name order age order; the random suffix
                // keeps two reports from the same millisecond apart.
                string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json";
                File.WriteAllText(Path.Combine(Folder, "queue", name), body.ToString(Formatting.None), new UTF8Encoding(false));
                // keep the backlog of a machine that can't reach the studio small
                string[] all = Directory.GetFiles(Path.Combine(Folder, "queue"), "*.json").OrderBy(f => f).ToArray();
                // Keeps the 40 newest: with 45 waiting, the five oldest go.
                for (int i = 0; i < all.Length - 40; i++) File.Delete(all[i]);
            }
            catch (Exception e) { Debug.LogWarning("[Reports] couldn't keep the report: " + e.Message); }
            // Asks for an upload within a second; without a runner the report waits for the
            // regular timer.
            if (_runner != null) _runner.SendSoon();
        }

        public static int Waiting
        {
            get { try { return Directory.GetFiles(Path.Combine(Folder, "queue"), "*.json").Length; } catch { return 0; } }
        }

        /// <summary>Uploads everything waiting, oldest first, deleting only what the studio took or refused.</summary>
        internal static IEnumerator SendAll()
        {
            string[] files;
            // Name order is age order, so the oldest go first.
            try { files = Directory.GetFiles(Path.Combine(Folder, "queue"), "*.json").OrderBy(f => f).ToArray(); }
            catch { yield break; }
            foreach (string file in files)
            {
                byte[] bytes;
                // A file that can't be read is skipped and stays for the next pass.
                try { bytes = File.ReadAllBytes(file); } catch { continue; }
                using (UnityWebRequest req = new UnityWebRequest(Url + "/api/report", "POST"))
                {
                    req.uploadHandler = new UploadHandlerRaw(bytes);
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.timeout = 60;
                    req.SetRequestHeader("Content-Type", "application/json");
                    // The key is read for each request, so a key changed in settings applies from
                    // the next file.
                    if (!string.IsNullOrEmpty(Key)) req.SetRequestHeader("Authorization", "Bearer " + Key);
                    yield return req.SendWebRequest();
                    long code = req.responseCode;
                    if (req.result == UnityWebRequest.Result.Success || code == 400 || code == 413)
                    {
                        // 400 and 413: the studio refuses this one (too big, unreadable): waiting won't change that, and it mustn't block the rest
                        TryDelete(file);
                    }
                    else if (code == 401) { LastError = "The studio doesn't know this tester key."; yield break; }
                    else { LastError = code == 429 ? "" : req.error; yield break; }  // rate-limited or offline: leave the rest for the next game
                }
            }
            // Cleared only when every file was dealt with.
            LastError = "";
        }

        private static void TryDelete(string file) { try { File.Delete(file); } catch { } }
    }
}
