using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Net.Admin;
using Net.Session;
using Newtonsoft.Json.Linq;
using Modes;
using UnityEngine;
using Saving;

namespace Net.Persist
{
    /// <summary>
    /// What the world process keeps: one world folder under the data folder,
    /// holding the world document, its character files and its backups.
    ///
    /// Capturing happens on this thread; everything that touches the disk
    /// runs on the <see cref="StoreWriter"/>'s background thread.
    /// </summary>
    public static class WorldStore
    {
        /// <summary>Timings and retention of the open store.</summary>
        public static StoreSettings Settings { get; private set; } = new StoreSettings();

        /// <summary>Where the world-store family belongs, with its profile.</summary>
        /// <param name="args">The parsed mode line, if there is one.</param>
        /// <param name="dedicated">True when this is the hosting process.</param>
        /// <returns>The data folder for this process.</returns>
        public static string DataFor(ModeArgs args, bool dedicated) =>
            SessionSetup.DataFolder(Application.persistentDataPath, args, dedicated);

        /// <summary>
        /// Opens the store and starts its background writer.  It
        /// loads nothing; see Load.
        /// </summary>
        /// <param name="args">
        /// The parsed mode line.  Defaults to ModeArgs.Current, on which the
        /// data folder and the world's name are decided.
        /// </param>
        /// <param name="settings">Store timings and retention. Dedicated hosts default to Net.Admin.ServerConfig.Current.AutosaveSeconds.</param>
        /// <returns>True, or false when the store cannot be opened at all.</returns>
        public static bool Open(ModeArgs args, StoreSettings settings = null)
        {
            // A null argument falls back to the current mode line, and that can be null as well;
            // everything below accepts a null args.
            args = args ?? ModeArgs.Current;
            bool dedicated = Authority.Dedicated
                          || ModeFlow.Kind == FlowKind.Dedicated
                          || (args != null && args.Server)
                          || Core.Headless.Active;

            // A dedicated host saves on the cadence its config decides.
            if (settings == null && dedicated)
                settings = new StoreSettings{ WorldEvery = ServerConfig.Current.AutosaveSeconds };

            // With no mode line, or none naming a world, the world is called "village".
            return Open(DataFor(args, dedicated), args?.World ?? "village", settings);
        }

        public static bool Open(string dataDir, string world, StoreSettings settings = null)
        {
            // Only the process that decides may open the store; every other process gets false and
            // nothing is created.
            if (!Authority.Decides)
            {
                Debug.LogError("[save] only the world process keeps the world");
                return false;
            }
            if (IsOpen)
            {
                Debug.LogWarning($"[save] the world store is open already ({WorldDir})");
                // A second open changes nothing, and its settings are ignored; it reports true
                // only when it names the folder already open, compared exactly, case included.
                return string.Equals(WorldDir, StorePaths.WorldDir(dataDir, world), StringComparison.Ordinal);
            }

            try
            {
                DataDir  = dataDir;
                WorldName = world;
                WorldDir  = StorePaths.WorldDir(dataDir, world);
                // CreateDirectory also makes missing parents and does nothing when the folder
                // already exists.
                Directory.CreateDirectory(WorldDir);
                Directory.CreateDirectory(StorePaths.CharactersDir(WorldDir));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                              || e is ArgumentException || e is NotSupportedException)
            {
                Debug.LogError($"[save] the world store cannot be opened at {dataDir}/{world}: {e.Message}");
                // The names go back to null so a failed open leaves no folder behind it; IsOpen
                // follows _store, which was never set.
                WorldDir = null; WorldName = null; DataDir = null;
                return false;
            }

            // Settings change only once the folders exist, so a failed open keeps the previous
            // settings.
            Settings = settings ?? new StoreSettings();
            // Writer jobs run on background threads, which do not keep the process alive; that is
            // why Close waits on Flush.
            Writer  = new StoreWriter(job => { new System.Threading.Thread(() => job()){ IsBackground = true, Name = "World store" }.Start(); });
            Gone    = new GoneJournal(WorldDir, SaveWorld.Taken);
            _store  = new WorldStoreCore(WorldDir, world, Writer);
            // Save refuses until Load has run, so an empty world cannot be written over a kept
            // one.
            _loaded = false;
            _schedule = new WorldSchedule(Settings, Time.realtimeSinceStartupAsDouble);

            // Characters share this writer, so their writes and the world's go through one queue.
            CharacterStore.Open(WorldDir, Writer, Gone, Settings);
            DefaultSections.Register();
            StoreCommands.Register();
            // Commands and the per-frame runner come last, once everything they reach is set.
            StoreRunner.Ensure();
            Debug.Log($"[save] world store open: {WorldDir}");
            return true;
        }

        /// <summary>Open, then load, as one waited call — for the hosting process (dedicated, listen).</summary>
        public static IEnumerator Prepare(ModeArgs args = null, StoreSettings settings = null)
        {
            // Throwing here makes the coroutine that waits on Prepare fail instead of going on
            // with no store.
            if (!Open(args, settings))
                throw new IOException("the world store could not be opened (see the log)");
            yield return Load();
        }

        /// <summary>
        /// Saves every character, then the world.
        /// </summary>
        /// <returns>True when the world was saved.</returns>
        public static bool SaveEverything(SaveReason why) => SaveEverything(why, out _);

        public static bool SaveEverything(SaveReason why, out int characters)
        {
            characters = 0;
            // Nothing is saved before load, characters included, and the count stays 0.
            if (!IsLoaded)
                return false;
            // Characters go before the world, so the world's save is queued after theirs.
            characters = CharacterStore.SaveAll(why);
            return Save(why);
        }

        /// <summary>Load everything the world kept, on the game thread, spread over a few frames.  See WorldStoreCore.Load.</summary>
        public static IEnumerator Load()
        {
            if (!BeginLoad())
                yield break;

            // BeginLoad has already read the file; _loaded stays false, so Save refuses and
            // nothing overwrites a world this version cannot use.
            if (_store.ReadOnly)
                throw new IOException($"the world in {WorldDir} cannot be used by this version ({_store.LoadedAs}) - see the log");

            // Phases 0, 1, 2 in order, with one frame between them; there is no yield after phase
            // 2, so EndLoad runs in that frame.
            for (int phase = 0; phase < 3; phase++)
            {
                _store.Restore(Stores.World, phase);
                if (phase < 2) yield return null;
            }

            EndLoad();
        }

        /// <summary>The same, in one call.</summary>
        public static void LoadNow()
        {
            if (!BeginLoad())
                return;
            // The same three phases with no frames between them.
            for (int phase = 0; phase < 3; phase++)
                _store.Restore(Stores.World,phase);
            EndLoad();
        }

        private static bool BeginLoad()
        {
            // A second load, or a load with no store open, does nothing.
            if (!IsOpen || _loaded) return false;

            // The result is only logged; _store.LoadedAs keeps it.
            var load = _store.Load();

            // claims written after the last save happened, and not in it.
            var gone = Gone.Read();
            // The journal is joined into the kept "gone" section before any phase runs, so its
            // section restores with claims made after the last save; Merge adds the section when
            // the world had none.
            if (gone.Length != 0)
                _store.Merge("gone", j => GoneJournal.Join(j, gone));

            Debug.Log($"[save] world {WorldName}: {load}, save {_store.Seq}, {_store.KeptKeys.Count} sections, {gone.Length} gone");
            return true;
        }

        private static void EndLoad()
        {
            // The autosave clock restarts at load, so the first autosave comes a full interval
            // later.
            _loaded = true;
            _schedule.WorldSaved(Time.realtimeSinceStartupAsDouble);

            if (_store.Unrestored.Count > 0)
                Debug.LogError("[save] sections that did not restore (kept beside the world): " + string.Join(", ", _store.Unrestored));

            // A throwing handler is logged, not rethrown: the load still counts and later handlers
            // are lost only for this call.
            try { Loaded?.Invoke(_store.LoadedAs); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Captures the world and queues it for writing.</summary>
        /// <returns>False when no store is open, the world is not loaded yet, or the store is read-only.</returns>
        public static bool Save(SaveReason why)
        {
            if (!IsOpen) return false;
            if (!_loaded)
            {
                Debug.LogWarning($"[save] the world was not saved ({why}): it has not been loaded yet");
                return false;
            }
            // LastSave and the clock are updated even when a read-only store refuses, so a refused
            // autosave waits a full interval instead of retrying every frame.
            bool ran = _store.Save(Stores.World, why.ToString(), out var info);
            LastSave = info;
            _schedule.WorldSaved(Time.realtimeSinceStartupAsDouble);
            return ran;
        }

        /// <summary>
        /// A dated copy of the world.  Queued behind whatever is queued, so
        /// the copy is the whole world as of this frame.
        /// </summary>
        /// <returns>The folder the copy goes to, or null when nothing is loaded.</returns>
        public static string Backup()
        {
            if (!IsLoaded) return null;
            // Local time, taken once, so the queued copy and the returned path are stamped from
            // the same moment.
            var now = DateTime.Now;
            // Copied on the writer's thread: whatever saves are still waiting drain first.
            string dir = WorldDir;
            var settings = Settings;
            Writer.Enqueue(Path.Combine(StorePaths.BackupsDir(dir), "*"), () =>
            {
                string copy = Backups.Make(dir, now, settings.KeepRecentBackups, settings.KeepBackupDays);
                if (copy != null) Debug.Log($"[save] backup {Path.GetFileName(copy)}");
            });
            _schedule.BackedUp(Time.realtimeSinceStartupAsDouble);
            // The copy may not exist yet when this returns, and a failed copy is only in the log.
            return Path.Combine(StorePaths.BackupsDir(dir), Backups.Stamp(now));
        }

        /// <summary>Called once a frame by <c>StoreRunner</c>: the world and its backup, when due.</summary>
        internal static void Tick(double now)
        {
            if (!IsLoaded)
                return;
            // The autosave is queued before the backup, so a backup due in the same frame copies
            // that save.
            if (_schedule.WorldDue(now)) Save(SaveReason.Autosave);
            if (_schedule.BackupDue(now)) Backup();
            CharacterStore.Tick(now);
        }

        /// <summary>
        /// Save (when loaded) and wait for the writes, on the quit path.
        /// The wait is bounded by FlushTimeoutMs; failed writes are logged.
        /// </summary>
        public static void Close(SaveReason why = SaveReason.Shutdown, bool save = true)
        {
            if (!IsOpen) return;
            if (_loaded && save) SaveEverything(why);

            // Failures are reported only when the flush finished; after a timeout the count would
            // still be moving.
            if (!Writer.Flush(Settings.FlushTimeoutMs))
                Debug.LogError($"[save] the last saves did not finish within {Settings.FlushTimeoutMs} ms");
            else if (Writer.Failures > 0)
                Debug.LogError($"[save] {Writer.Failures} write(s) failed this run; the last: {Writer.LastError}");

            Debug.Log($"[save] world store closed: {WorldDir}, last save {_store.Written}");
            // Characters close after the flush, so their last writes are waited on too.
            CharacterStore.Close();
            // Folder names and Settings stay after Close; IsOpen and IsLoaded go false with
            // _store.
            _store = null; _schedule = null; _loaded = false;
            Writer = null; Gone = null;
        }

        public static string Status()
        {
            if (!IsOpen) return "No world store is open.";
            return $"World {WorldName} ({WorldDir}): {(IsLoaded ? _store.LoadedAs.ToString() : "not loaded")}, save {_store.Seq} "
                 + $"(written {_store.Written}), {CharacterStore.LiveCount} characters on, "
                 + $"{Writer.Pending} writes waiting, {Writer.Failures} failed"
                 + (_store.ReadOnly ? ", READ-ONLY" : "");
        }

        // The current world.
        static WorldStoreCore _store;
        static WorldSchedule _schedule;
        static bool _loaded;

        // player restart domain reset
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // SubsystemRegistration runs before the first scene loads, so a play session started
            // without a domain reload begins with no store open and no Loaded subscribers.
            _store = null;
            _schedule = null;
            _loaded = false;
            WorldDir = null;
            WorldName = null;
            DataDir = null;
            Settings = new StoreSettings();
            Writer = null;
            Gone = null;
            LastSave = default;
            Loaded = null;
        }

        public static string DataDir  { get; private set; }
        public static string WorldName { get; private set; }
        public static string WorldDir  { get; private set; }
        public static bool   IsOpen   => _store != null;
        public static bool   IsLoaded => _store != null && _loaded;

        public static WorldStoreCore Store => _store;
        public static StoreWriter Writer { get; private set; }
        public static GoneJournal Gone { get; private set; }
        public static WorldSaveInfo LastSave { get; private set; }

        /// <summary>Raised just after the world part of a load is applied. Argument: how the world came back (WorldLoad).</summary>
        public static event Action<WorldLoad> Loaded;
    }

    /// <summary>
    /// One directory of files and nothing that understands what is in them:
    /// the world's whole part (world.json) and the sections kept aside.  Two
    /// stores over one folder is an authoring mistake.  Every file is
    /// written whole through Saving.AtomicFile.
    /// </summary>
    public sealed class WorldStoreCore
    {
        /// <summary>
        /// Written into every world and checked by ReadDoc; a file carrying another format string
        /// counts as unreadable.
        /// </summary>
        public const string Format                 = "blackautumn-world";
        /// <summary>
        /// A world with a higher v is loaded read-only; lower ones are read.
        /// </summary>
        public const int    Version                = 1;
        /// <summary>Capturing the world must not hold a frame.</summary>
        public const double CaptureBudgetMs        = 3.0;

        private readonly StoreWriter _writer;
        private readonly Func<DateTime> _utcNow;
        private readonly string _world;
        /// <summary>
        /// Both are read through Interlocked: _written moves on the writer's thread, and _seq is
        /// read from other threads.
        /// </summary>
        private long _seq;
        private long _written;

        // From the last load: the sections this version does not know, kept verbatim.
        private Dictionary<string, JToken> _kept = new(StringComparer.Ordinal);
        /// <summary>
        /// The keys of _kept, in the order they are written.
        /// </summary>
        private readonly List<string> _keptOrder = new();
        private readonly HashSet<string> _unrestored = new(StringComparer.Ordinal);

        public WorldStoreCore(string worldDir, string world, StoreWriter writer, Func<DateTime> utcNow = null)
        {
            WorldDir = worldDir ?? throw new ArgumentNullException(nameof(worldDir));
            // A null name is written as an empty one.
            _world   = world ?? "";
            _writer  = writer ?? throw new ArgumentNullException(nameof(writer));
            // The clock can be supplied; it stamps saves and set-aside sections, always in UTC.
            _utcNow  = utcNow ?? (() => DateTime.UtcNow);
            WorldPath = StorePaths.WorldFile(worldDir);
        }

        public string WorldDir { get; }
        public string WorldPath { get; }

        public WorldLoad LoadedAs { get; private set; }
        public string LoadedFrom { get; private set; }
        public bool ReadOnly { get; private set; }
        public long Seq => Interlocked.Read(ref _seq);
        public long Written => Interlocked.Read(ref _written);
        public IReadOnlyCollection<string> Unrestored => _unrestored;

        public static bool IsWhole(Stream s) => StoreJson.IsWhole(s, Format);

        /// <summary>What was kept for a section this version does not know or that has not restored yet.</summary>
        public JToken Kept(string key) => key != null && _kept.TryGetValue(key, out var t) ? t : null;

        public IReadOnlyList<string> KeptKeys => _keptOrder;

        // --- load -------------------------------------------------------

        /// <summary>
        /// Read world.json; when it is lost or broken, the newest whole backup.
        /// </summary>
        public WorldLoad Load()
        {
            // Everything from a previous load is dropped first, so a reload carries nothing over.
            _kept = new Dictionary<string, JToken>(StringComparer.Ordinal);
            _keptOrder.Clear();
            _unrestored.Clear();
            LoadedFrom = null;
            ReadOnly = false;

            JObject doc = null;
            string own = null;
            try
            {
                own = AtomicFile.Recover(WorldPath, IsWhole, out var how);
                LoadedAs = how switch
                {
                    AtomicFile.Recovered.Missing => WorldLoad.Fresh,
                    AtomicFile.Recovered.Clean   => WorldLoad.Loaded,
                    AtomicFile.Recovered.FromNew => WorldLoad.RecoveredNew,
                    AtomicFile.Recovered.FromOld => WorldLoad.RecoveredOld,
                    _                 => WorldLoad.Corrupt,
                };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The disk did not let us read: never write over what may still be there.
                Debug.LogError($"[save] the world at {WorldPath} could not be read ({e.Message}) - the store will not write over it");
                // Read-only, so neither saves nor set-aside sections write over a file that may
                // still be whole.
                LoadedAs = WorldLoad.Corrupt;
                ReadOnly = true;
                return LoadedAs;
            }

            // own is null when there is no whole world file; ReadDoc gives null on a parse failure
            // or another format.
            if (own != null) doc = ReadDoc(own);

            // The world itself is missing or would not read: a backup is the best we have.
            if (doc == null)
            {
                string copy = Backups.NewestWhole(WorldDir, IsWhole);
                if (copy != null)
                {
                    doc = ReadDoc(StorePaths.WorldFile(copy));
                    // Only the newest whole backup is tried; when it does not read either, the
                    // load ends as Corrupt.
                    if (doc != null) { LoadedAs = WorldLoad.FromBackup; LoadedFrom = copy; }
                }
            }

            if (doc == null)
            {
                if (LoadedAs != WorldLoad.Fresh)
                {
                    // Not read-only: the next save writes a new world in this folder.
                    LoadedAs = WorldLoad.Corrupt;
                    Debug.LogError($"[save] no whole world in {WorldDir} nor in its backups - what there was is kept aside as world.json.corrupt-*; a new world begins");
                }
                return LoadedAs;
            }

            // A missing v counts as 0 and is read.
            int v = (int?)doc["v"] ?? 0;
            if (v > Version)
            {
                LoadedAs = WorldLoad.TooNew;
                ReadOnly = true;
                Debug.LogError($"[save] {WorldPath} was saved by a newer version of the game (v{v}) - it is not read, and nothing will be saved over it");
                return LoadedAs;
            }

            // The loaded save is already on disk, so Written starts equal to it and the next save
            // is seq + 1.
            _seq     = (long?)doc["seq"] ?? 0;
            _written = _seq;
            if (doc["sections"] is JObject sections)
                foreach (var p in sections)
                {
                    // Sections stored as null are dropped.
                    if (p.Value != null && p.Value.Type != JTokenType.Null)
                    {
                        _kept[p.Key] = p.Value;
                        _keptOrder.Add(p.Key);
                    }
                }

            if (LoadedAs != WorldLoad.Loaded)
                Debug.LogWarning($"[save] the world came back {LoadedAs}{(LoadedFrom != null ? " (" + LoadedFrom + ")" : "")}, save {_seq}");
            return LoadedAs;
        }

        private static JObject ReadDoc(string path)
        {
            try
            {
                using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                var doc = StoreJson.Parse(s);
                // A document in another format is treated like a broken one.
                return (string)doc["format"] == Format ? doc : null;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Debug.LogError($"[save] {path} did not read: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Merges into a kept section before sections are restored; a null
        /// result leaves it as it was.
        /// </summary>
        public void Merge(string key, Func<JToken, JToken> merge)
        {
            var was = Kept(key);
            var into = merge(was);
            // Merge sees null when the key is not kept; returning null or JSON null changes
            // nothing.
            if (into == null || into.Type == JTokenType.Null) return;
            if (!_kept.ContainsKey(key)) _keptOrder.Add(key);
            _kept[key] = into;
        }

        public void Restore(IReadOnlyList<IStoreSection> sections, int phase)
        {
            if (sections == null) return;
            foreach (var s in sections)
            {
                // A section with nothing kept is never called, so a fresh world restores nothing.
                if (s == null || s.Key == null || !_kept.TryGetValue(s.Key, out var data)) continue;
                try { s.Restore(data, phase); }
                catch (Exception e)
                {
                    Debug.LogError($"[save] the world's \"{s.Key}\" did not restore (phase {phase}): {e.GetType().Name}: {e.Message}");
                    Debug.LogException(e);
                    // A section that fails in several phases is set aside once; its later phases
                    // are still called.
                    if (_unrestored.Add(s.Key))
                        KeepAside(s.Key, data);
                }
            }
        }

        // A section that did not restore gets its data kept as its own file
        // beside the world, so whatever is saved next cannot cost it.
        private void KeepAside(string key, JToken data)
        {
            if (ReadOnly) return;
            // A UTC timestamp to the second, yyyyMMdd-HHmmss.
            var stamp = _utcNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string file = Path.Combine(WorldDir, "world." + StorePaths.FileNameOf("section:" + key) + ".unrestored-" + stamp + ".json");
            var header = new JObject
            {
                ["format"]  = "blackautumn-world-section",
                ["v"]       = 1,
                ["section"] = key,
                ["seq"]     = Seq,
            };
            var one = new List<KeyValuePair<string, JToken>> { new(key, data) };
            // Queued under its own file name, in order behind earlier writes.
            _writer.Enqueue(file, () => AtomicFile.Write(file, s => StoreJson.WriteDocument(s, header, "sections", one, true)));
        }

        // --- save -------------------------------------------------------

        /// <summary>
        /// Capture each section (a main-thread snapshot of component fields,
        /// counted), then hand one whole document to the writer thread.  A
        /// section that throws as it captures keeps what it last saved.
        /// </summary>
        public bool Save(IReadOnlyList<IStoreSection> sections, string reason, out WorldSaveInfo info)
        {
            info = new WorldSaveInfo { Reason = reason };
            // A refusal still returns info, carrying only the reason.
            if (ReadOnly)
            {
                Debug.LogError($"[save] the world was not saved ({reason}): the store is read-only ({LoadedAs})");
                return false;
            }

            var captured = System.Diagnostics.Stopwatch.StartNew();
            var slow = new System.Diagnostics.Stopwatch();
            // parts keeps the order written; next is what stays kept afterwards.
            var parts = new List<KeyValuePair<string, JToken>>();
            var next = new Dictionary<string, JToken>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (sections != null)
                foreach (var s in sections)
                {
                    var key = s?.Key;
                    // Null sections and null keys are skipped; with a repeated key the first
                    // section wins.
                    if (key == null || !seen.Add(key)) continue;

                    slow.Restart();
                    JToken data;
                    try { data = s.Capture(); }
                    catch (Exception e)
                    {
                        Debug.LogError($"[save] the world's \"{key}\" did not capture: {e.GetType().Name}: {e.Message} - it keeps what it last saved");
                        Debug.LogException(e);
                        // Falls back to the kept value; with none kept, the section is left out of
                        // this save.
                        data = Kept(key);
                        info.Failed++;
                    }
                    slow.Stop();
                    if (slow.Elapsed.TotalMilliseconds > info.SlowestMs) { info.SlowestMs = slow.Elapsed.TotalMilliseconds; info.Slowest = key; }

                    // A section that captures null is left out of the file and out of what is
                    // kept, and it is not carried either, because it was seen.
                    if (data == null || data.Type == JTokenType.Null) continue;
                    parts.Add(new KeyValuePair<string, JToken>(key, data));
                    next[key] = data;
                    info.Sections++;
                }

            // What this version does not know rides along rather than being lost.
            foreach (var key in _keptOrder)
                if (!seen.Contains(key) && _kept.TryGetValue(key, out var data) && !next.ContainsKey(key))
                {
                    // Carried sections follow the captured ones and keep their loaded order.
                    parts.Add(new KeyValuePair<string, JToken>(key, data));
                    next[key] = data;
                    info.Carried++;
                }
            // Rebuilt from this save, so what is kept always matches what was queued.
            _kept = next;
            _keptOrder.Clear();
            foreach (var p in parts) _keptOrder.Add(p.Key);

            // The number rises once the save is queued; Written catches up only when the write
            // lands, and a write that fails leaves it behind.
            long seq = Interlocked.Increment(ref _seq);
            info.Seq = seq;
            info.CaptureMs = captured.Elapsed.TotalMilliseconds;

            var header = new JObject
            {
                ["format"] = Format,
                ["v"]      = Version,
                ["world"]  = _world,
                ["seq"]    = seq,
                ["saved"]  = StoreJson.Iso(_utcNow()),
                ["reason"] = reason ?? "",
            };
            string path = WorldPath;
            // A lambda cannot use an out parameter, so the job logs from a copy.
            var logged = info;
            _writer.Enqueue(path, () =>
            {
                var w = System.Diagnostics.Stopwatch.StartNew();
                long bytes = AtomicFile.Write(path,
                    s => StoreJson.WriteDocument(s, header, "sections", parts, pretty: false),
                    check: IsWhole);
                // Jobs may finish out of order; if save 6 lands before save 5, Written stays 6.
                InterlockedMax(ref _written, seq);
                Debug.Log($"[save] world saved ({logged.Reason}): save {seq}, {logged.Sections} sections"
                        + (logged.Carried > 0 ? $" + {logged.Carried} carried over" : "")
                        + (logged.Failed > 0 ? $", {logged.Failed} kept from before" : "")
                        + $", {bytes / 1024.0:0.#} KB, capture {logged.CaptureMs:0.00} ms, write {w.Elapsed.TotalMilliseconds:0} ms");
            });
            if (info.CaptureMs > CaptureBudgetMs)
                Debug.LogWarning($"[save] capturing the world took {info.CaptureMs:0.00} ms (budget {CaptureBudgetMs} ms); slowest \"{info.Slowest}\" {info.SlowestMs:0.00} ms");
            // True means queued, not written; Writer.Failures reports failures.
            return true;
        }

        private static void InterlockedMax(ref long target, long value)
        {
            long now;
            // Repeats the compare-and-swap until this value is stored or a value at least as large
            // is there.
            do { now = Interlocked.Read(ref target); if (now >= value) return; }
            while (Interlocked.CompareExchange(ref target, value, now) != now);
        }
    }
}
