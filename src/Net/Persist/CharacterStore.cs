/*
 * Keeps per-account character records for the open world. CharacterStore is the static entry point
 * the game calls on join, restore, save, leave and each tick, and CharacterStoreCore holds the
 * records in memory and queues their file writes. A record is loaded into the live set and
 * restored onto a body over three phases. Only after phase 2 is that body marked whole and allowed
 * to feed captures. Saves capture the body's sections into the record, then hand serialized bytes
 * to a writer; a record forgotten while its write is pending rests in a locked side table, so a
 * later read still sees it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Saving;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Net.Persist
{
    /// <summary>
    /// Most members return early, false or null while no core is open, so Open must run before the
    /// rest does any work.
    /// </summary>
    public static class CharacterStore
    {
        private static CharacterStoreCore _core;
        private static RecordStagger _stagger;
        private static StoreSettings _settings;

        public static bool IsOpen => _core != null;
        public static int  LiveCount => _core == null ? 0 : _core.Live.Count;
        public static CharacterStoreCore Store => _core;

        /// <summary>
        /// The real-time second up to which each online account's play time has been counted;
        /// Capture adds the span since then to PlayMinutes.
        /// </summary>
        private static readonly Dictionary<string, double> CountedTo =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accounts that left: the slot is kept for offline saves, with the real-time second after
        /// which Tick forgets the account.
        /// </summary>
        private static readonly Dictionary<string, (PlayerSlot who, double at)> Away =
            new Dictionary<string, (PlayerSlot, double)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per account, the deferred actions SaveWorld.Hold collects across restore phases. A fresh
        /// set starts at phase 0, and the set is dropped after phase 2.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<SavePhase, List<Action>>> Held =
            new Dictionary<string, Dictionary<SavePhase, List<Action>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Scratch list reused by Tick, so Away is not changed while it is being enumerated.
        /// </summary>
        private static readonly List<string> LetGo = new List<string>();

        /// <summary>
        /// Runs at Unity's subsystem registration, so these statics start empty each play session
        /// even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Clear();

        private static void Clear()
        {
            _core = null; _stagger = null; _settings = null;
            CountedTo.Clear(); Away.Clear(); Held.Clear(); LetGo.Clear();
        }

        internal static void Open(string worldDir, StoreWriter writer, GoneJournal gone,
                                  StoreSettings settings)
        {
            // Clearing first drops every per-account table from any earlier world.
            Clear();
            _settings = settings ?? new StoreSettings();
            _core = new CharacterStoreCore(worldDir, writer, gone);
            _stagger = new RecordStagger(_settings);
        }

        internal static void Close() => Clear();

        /// <summary>
        /// Returns null when the player may join: no store is open, the account is empty, or a
        /// record could be read or created. A missing file yields a fresh record, so only an
        /// unreadable or too-new file produces a message.
        /// </summary>
        public static string WhyNotAdmit(string account)
        {
            if (_core == null || string.IsNullOrEmpty(account)) return null;
            if (_core.Peek(account, out var how, out _) != null) return null;
            if (how != RecordLoad.TooNew) return "Your character could not be read - ask an admin to restore it.";
            return "Your character was saved by a newer version of the game.";
        }

        /// <summary>
        /// Peek reads from disk without keeping the record live when it is not already in play.
        /// </summary>
        public static bool DiedAway(string account)
        {
            if (_core == null || string.IsNullOrEmpty(account)) return false;
            var r = _core.Peek(account, out _, out _);
            return r != null && r.Dead;
        }

        /// <summary>
        /// On success the account joins the autosave rotation, play time counting restarts from
        /// now, and any leftover away entry or held restore actions are dropped. On failure nothing
        /// is kept live, so Of returns null and later saves for this player return false.
        /// </summary>
        public static CharacterRecord Load(PlayerSlot who, out RecordLoad how, out string error)
        {
            how = RecordLoad.New; error = null;
            if (_core == null || who == null || string.IsNullOrEmpty(who.Account))
            {
                error = _core == null ? "no world store is open" : "a player without an account";
                return null;
            }
            var r = _core.Load(who.Account, who.Name, out how, out error);
            if (r != null)
            {
                double now = Time.realtimeSinceStartupAsDouble;
                // Guarded so an account already in the rotation is not added to it again.
                if (!_stagger.IsOn(who.Account)) _stagger.On(who.Account, now);
                CountedTo[who.Account] = now;
                Away.Remove(who.Account);
                Held.Remove(who.Account);
            }
            else
            {
                Debug.LogError($"[save] {who.Account} ({who.Name}): {how} - {error}; nothing will be saved for them this time");
            }
            return r;
        }

        public static CharacterRecord Of(PlayerSlot who) => who == null ? null : Of(who.Account);

        public static CharacterRecord Peek(string account)
        {
            if (_core == null || string.IsNullOrEmpty(account)) return null;
            return _core.Peek(account, out _, out _);
        }

        public static CharacterRecord Of(string account) => _core?.Of(account);

        /// <summary>
        /// Restores one phase of every registered record section that has data in the record. Phase
        /// 0 starts a new held-actions set; later phases reuse the set kept in Held, or start a
        /// fresh one if none is held. Actions SaveWorld queued during the loop run afterwards for
        /// that phase. Only phase 2 marks the body whole, and that mark is what lets Capture write
        /// sections from it.
        /// </summary>
        public static void RestorePhase(PlayerSlot who, Player.PlayerMovement body, CharacterRecord record,
                                        int phase, ICollection<string> skip = null)
        {
            if (record == null || body == null || who == null || _core == null) return;
            string account = record.Account;
            if (phase == 0 || !Held.TryGetValue(account, out var tickets))
                Held[account] = tickets = new Dictionary<SavePhase, List<Action>>();
            using (SaveWorld.Hold(tickets))
            {
                foreach (var s in Stores.Records)
                {
                    if (s == null || s.Key == null) continue;
                    if (skip != null && skip.Contains(s.Key)) continue;
                    var data = record.Section(s.Key);
                    if (data == null) continue;
                    // Clears any earlier failure mark for this section, so it is captured again
                    // unless this restore fails too.
                    if (phase == 0) _core.RestoreBegins(account, s.Key);
                    try { s.Restore(body, who, RecordCodec.Revived(data), phase); }
                    catch (Exception ex)
                    {
                        // A failed section is marked so Capture skips it, which keeps the record's
                        // stored data rather than overwriting it with the body's unrestored state.
                        _core.RestoreFailed(account, s.Key);
                        Debug.LogError($"[save] {who.Account}: \"{s.Key}\" did not restore (phase {phase}): {ex.Message} - " +
                                       $"the record keeps what it has for it");
                        Debug.LogException(ex, body);
                    }
                }
            }
            // The clamp keeps any phase number within 0 to 2; for example, phase 5 runs the held
            // actions for enum value 2.
            SaveWorld.RunHeld(tickets, (SavePhase)Mathf.Clamp(phase, 0, 2));
            // Earlier phases leave the tickets in Held for the next call.
            if (phase < 2) return;
            Held.Remove(account);
            _core.MarkWhole(account, body);
            BodyChanged(body, account);
        }

        /// <summary>
        /// Runs phases 0, 1 and 2 one frame apart, and stops early if the record is missing or the
        /// body becomes null between frames.
        /// </summary>
        public static IEnumerator Restore(PlayerSlot who, Player.PlayerMovement body,
                                          CharacterRecord record = null, ICollection<string> skip = null)
        {
            // With no record given, it uses the live record for the slot, so Load must have
            // succeeded first.
            record ??= Of(who);
            for (int phase = 0; phase < 3; phase++)
            {
                if (record == null || body == null) yield break;
                RestorePhase(who, body, record, phase, skip);
                if (phase < 2) yield return null;
            }
        }

        public static Coroutine BeginRestore(PlayerSlot who, Player.PlayerMovement body,
                                             CharacterRecord record = null, ICollection<string> skip = null)
            => StoreRunner.Ensure().StartCoroutine(Restore(who, body, record, skip));

        public static bool IsWhole(string account) => _core != null && _core.IsWhole(account);
        /// <summary>
        /// Unlike the string overload, this also requires the slot's current body to be the very
        /// object marked whole, so a replaced body reads as not whole.
        /// </summary>
        public static bool IsWhole(PlayerSlot who) => _core != null && who != null && _core.MayCapture(who.Account, who.Body);

        public static void MarkWhole(PlayerSlot who) { if (_core != null && who != null) _core.MarkWhole(who.Account, who.Body); }

        /// <summary>
        /// Removing the whole mark stops section captures for the account until a restore completes
        /// again.
        /// </summary>
        public static void BodyReplaced(PlayerSlot who)
        {
            if (_core != null && who != null && !string.IsNullOrEmpty(who.Account)) _core.NotWhole(who.Account);
        }

        public static void BodyChanged(Player.PlayerMovement body, string account)
        {
            if (body == null || string.IsNullOrEmpty(account)) return;
            Environment.PrivateArea.Rejoined(body, account);
            Player.NpcBrain.Rejoined(body, account);
        }

        /// <summary>
        /// Captures the body into the live record, tells the stagger the account was just saved,
        /// then queues the write. The version Capture returns makes the write wait for the gone
        /// journal to reach it first. Returns false when the account has no live record or Write
        /// refuses it.
        /// </summary>
        public static bool Save(PlayerSlot who, Modes.SaveReason why)
        {
            var r = Of(who);
            if (r == null) return false;
            double now = Time.realtimeSinceStartupAsDouble;
            long needsGone = Capture(r, who, now);
            _stagger.Saved(r.Account, now);
            return _core.Write(r, needsGone);
        }

        /// <summary>
        /// Saves once more, leaves the autosave rotation and starts the away period. The slot is
        /// kept for RecordEvery seconds so offline saves can still use it; after that, Tick forgets
        /// the account.
        /// </summary>
        public static void Departed(PlayerSlot who)
        {
            if (_core == null || who == null || Of(who) == null) return;
            Save(who, Modes.SaveReason.PlayerLeft);
            _stagger.Off(who.Account);
            Away[who.Account] = (who, Time.realtimeSinceStartupAsDouble + _settings.RecordEvery);
            if (who.Body != null) Player.NpcBrain.Departing(who.Body, who.Account);
        }

        /// <summary>
        /// Does nothing unless the account was away. Play time restarts from now, so time spent
        /// away is not counted.
        /// </summary>
        public static void Back(PlayerSlot who)
        {
            if (_core == null || who == null || !Away.Remove(who.Account)) return;
            double now = Time.realtimeSinceStartupAsDouble;
            CountedTo[who.Account] = now;
            if (_core.Of(who.Account) != null && !_stagger.IsOn(who.Account)) _stagger.On(who.Account, now);
        }

        public static void MarkDirty(PlayerSlot who)
        {
            if (_stagger == null || who == null) return;
            _stagger.Dirty(who.Account, Time.realtimeSinceStartupAsDouble);
        }

        public static void Forget(PlayerSlot who) { if (who != null) Forget(who.Account); }

        /// <summary>
        /// Drops the account from the core and from every table here; the core keeps the record
        /// resting if a write for it is still queued.
        /// </summary>
        private static void Forget(string account)
        {
            if (_core == null || account == null) return;
            _core.Forget(account);
            _stagger.Off(account);
            CountedTo.Remove(account); Away.Remove(account); Held.Remove(account);
        }

        /// <summary>
        /// Saves every live record and returns how many writes were queued. The keys are copied
        /// first so the loop does not enumerate the live table itself. Accounts off the roster use
        /// their kept away slot, or else a bare slot carrying only the account.
        /// </summary>
        public static int SaveAll(Modes.SaveReason why)
        {
            if (_core == null) return 0;
            int done = 0;
            foreach (string account in new List<string>(_core.Live.Keys))
            {
                var who = Net.Roster.ByAccount(account);
                if (who == null)
                {
                    if (!Away.TryGetValue(account, out var away))
                        who = new PlayerSlot { Account = account };
                    else who = away.who;
                }
                if (Save(who, why)) done++;
            }
            return done;
        }

        /// <summary>
        /// Each call forgets away accounts whose period has run out, then saves at most one account
        /// the stagger reports as due. An online account goes through Save; an offline one has its
        /// record written as it stands, with no capture, and is then forgotten.
        /// </summary>
        internal static void Tick(double now)
        {
            if (_core == null) return;

            if (Away.Count > 0)
            {
                foreach (var kv in Away)
                    if (now >= kv.Value.at) LetGo.Add(kv.Key);
                foreach (string account in LetGo) Forget(account);
                LetGo.Clear();
            }

            string due = _stagger.Next(now);
            if (due == null) return;
            var who = Net.Roster.ByAccount(due);
            if (who != null) { Save(who, Modes.SaveReason.Autosave); return; }

            var r = _core.Of(due);
            // Passing the current taken version makes this write also wait for the gone journal.
            if (r != null) _core.Write(r, SaveWorld.Taken.Version);
            Forget(due);
        }

        /// <summary>
        /// Updates the record from the player and returns the SaveWorld version the write must wait
        /// for. Last-seen time and play minutes advance only for accounts that are not away: with
        /// CountedTo at 100 s and now at 250 s, 2.5 minutes are added and CountedTo moves to 250.
        /// Sections are captured only from the body marked whole; otherwise just this metadata
        /// changes.
        /// </summary>
        private static long Capture(CharacterRecord r, PlayerSlot who, double now)
        {
            if (!Away.ContainsKey(r.Account))
            {
                r.LastSeen = DateTime.UtcNow;
                // The now > last test keeps zero or backwards spans from being added.
                if (CountedTo.TryGetValue(r.Account, out double last) && now > last)
                    r.PlayMinutes += (now - last) / 60.0;
                CountedTo[r.Account] = now;
            }
            CharacterName.Steam(r, who.Name);
            SaveWorld.TakeDestroyed();

            var b = who.Body;
            if (b == null || !_core.MayCapture(r.Account, b)) return SaveWorld.Taken.Version;

            // For a dead body in a game mode that keeps the dead, the sections RecordCodec marks
            // as left on the dead are cleared instead of captured.
            bool keepsTheDead = b.IsAlive == false
                && Modes.GameModes.Current != null && Modes.GameModes.Current.KeepsTheDead;

            using (SaveWorld.ContentRefs())
            foreach (var s in Stores.Records)
            {
                if (s == null || s.Key == null) continue;
                // Sections that failed to restore are skipped, so their stored data survives.
                if (!_core.Captures(r.Account, s.Key)) continue;
                if (keepsTheDead && RecordCodec.LeftOnTheDead(s.Key))
                {
                    r.SetSection(s.Key, null);
                    continue;
                }
                // A failing capture leaves the section's previous data in place, and the loop
                // moves on to the next section.
                try { r.SetSection(s.Key, s.Capture(b, who)); }
                catch (Exception ex)
                {
                    Debug.LogError($"[save] {who.Account}: \"{s.Key}\" did not capture ({ex.Message}) - it keeps what it last had");
                    Debug.LogException(ex, b);
                }
            }

            r.Pos = b.transform.position;
            r.Dead = !b.IsAlive;
            var floor = Environment.Levels.On(b);
            // The floor is stored as the save id of the level object the body is on, or null when
            // there is none.
            r.Floor = floor != null ? SaveWorld.IdOf(floor.gameObject) : null;

            // Gathers every section:id pair RecordCodec reports as a placed-thing reference,
            // building the list only when one exists, and logs them all in one warning.
            List<string> fixedRooms = null;
            foreach (var kv in r.Sections)
                foreach (string id in RecordCodec.BornRefs(kv.Value))
                    (fixedRooms ??= new List<string>()).Add(kv.Key + ":" + id);
            if (fixedRooms != null)
                Debug.LogWarning($"[save] {who.Account}: the record names placed things by where they lay " +
                                 $"({string.Join(", ", fixedRooms)}) - they are not in the content catalog");
            return SaveWorld.Taken.Version;
        }
    }

    /// <summary>
    /// Holds the records in memory and does their file access, with an optional clock that stamps
    /// new records. _seq, _resting and _queued are read and changed under _gate because the queued
    /// write callback also touches them.
    /// </summary>
    public sealed class CharacterStoreCore
    {
        private readonly string _worldDir;
        private readonly StoreWriter _writer;
        private readonly GoneJournal _gone;
        private readonly Func<DateTime> _utcNow;

        /// <summary>
        /// Grows by one for each queued write.
        /// </summary>
        private long _seq;

        private readonly Dictionary<string, CharacterRecord> _live =
            new Dictionary<string, CharacterRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Accounts whose file came from a newer game version; Write refuses them until a later
        /// Read of that account succeeds.
        /// </summary>
        private readonly HashSet<string> _readOnly =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each account to the body object that finished a restore; captures are allowed only
        /// from that exact object.
        /// </summary>
        private readonly Dictionary<string, object> _whole =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per account, the sections whose restore threw; Captures skips them.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _unrestored =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        private readonly object _gate = new object();
        /// <summary>
        /// Records that left the live set while a write was still pending; a read takes them back
        /// rather than reading an older file.
        /// </summary>
        private readonly Dictionary<string, CharacterRecord> _resting =
            new Dictionary<string, CharacterRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The sequence number of each account's newest queued write.
        /// </summary>
        private readonly Dictionary<string, long> _queued =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public CharacterStoreCore(string worldDir, StoreWriter writer, GoneJournal gone,
                                  Func<DateTime> utcNow = null)
        {
            _worldDir = worldDir ?? throw new ArgumentNullException(nameof(worldDir));
            _writer   = writer   ?? throw new ArgumentNullException(nameof(writer));
            _gone     = gone;
            _utcNow   = utcNow ?? (() => DateTime.UtcNow);
        }

        public string PathOf(string account) => StorePaths.RecordFile(_worldDir, account);

        public IReadOnlyDictionary<string, CharacterRecord> Live => _live;

        public CharacterRecord Of(string account) => account != null && _live.TryGetValue(account, out var r) ? r : null;

        public CharacterRecord Load(string account, string name, out RecordLoad how, out string error)
        {
            var r = Read(account, name, out how, out error);
            // A fresh load clears any whole mark and failed sections, so the account must be
            // restored again before its sections are captured.
            if (r != null) { _whole.Remove(account); _unrestored.Remove(account); }
            return r;
        }

        /// <summary>
        /// Looks up a record without leaving it live. A record read just for this call, including a
        /// fresh one made for a missing file, is forgotten again at once.
        /// </summary>
        public CharacterRecord Peek(string account, out RecordLoad how, out string error)
        {
            how = RecordLoad.Loaded; error = null;
            if (string.IsNullOrEmpty(account)) { how = RecordLoad.Corrupt; error = "no account"; return null; }
            if (_live.TryGetValue(account, out var held)) return held;
            lock (_gate) { if (_resting.TryGetValue(account, out var wrote)) return wrote; }
            var r = Read(account, null, out how, out error);
            if (r != null) Forget(account);
            return r;
        }

        /// <summary>
        /// Looks in the live set, then the resting set, then on disk, and a resting record is moved
        /// back into the live set. On disk, AtomicFile.Recover returns a copy that passes
        /// RecordCodec.IsWhole. When there is no copy, a new record is made, unless a spoilt file
        /// or parked copies exist; in that case the account is blocked so they are not overwritten.
        /// </summary>
        private CharacterRecord Read(string account, string name, out RecordLoad how, out string error)
        {
            error = null;
            if (_live.TryGetValue(account, out var held)) { how = RecordLoad.Loaded; return held; }

            CharacterRecord wrote;
            lock (_gate)
            {
                if (_resting.TryGetValue(account, out wrote)) _resting.Remove(account);
            }
            if (wrote != null)
            {
                _live[account] = wrote;
                how = RecordLoad.Loaded;
                CharacterName.Steam(wrote, name);
                return wrote;
            }

            string path = PathOf(account), file;
            Saving.AtomicFile.Recovered had;
            CharacterRecord r;
            // Only I/O and permission errors are caught; the account is reported corrupt rather
            // than started fresh.
            try { file = Saving.AtomicFile.Recover(path, RecordCodec.IsWhole, out had); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                how = RecordLoad.Corrupt; error = $"the character file could not be read ({ex.Message})";
                Debug.LogError($"[save] {account}: {error}");
                return null;
            }

            if (file == null)
            {
                if (had == Saving.AtomicFile.Recovered.Corrupt || Saving.AtomicFile.Parked(path).Count > 0)
                {
                    how = RecordLoad.Corrupt;
                    error = "the character file is spoilt (kept aside for an admin)";
                    Debug.LogError($"[save] {account}: {error} - {path}.corrupt-*: restore it from backups/ or delete them");
                    return null;
                }
                how = RecordLoad.New;
                var fresh = CharacterRecord.New(account, name, _utcNow());
                _live[account] = fresh;
                return fresh;
            }

            // A read error follows the same path as a parse failure.
            try { r = RecordCodec.FromText(File.ReadAllText(file, StoreJson.Utf8), out error); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { r = null; error = ex.Message; }
            if (r == null)
            {
                // The codec's error text is how a too-new file is told apart. Such an account
                // becomes read-only, so no save overwrites the newer file.
                bool tooNew = error != null && error.StartsWith("saved by a newer", StringComparison.Ordinal);
                how = tooNew ? RecordLoad.TooNew : RecordLoad.Corrupt;
                if (tooNew) _readOnly.Add(account);
                Debug.LogError($"[save] {account}: {error}");
                return null;
            }
            // A file whose stored account differs, ignoring case, is refused, so one player never
            // takes another's record.
            if (!string.Equals(r.Account, account, StringComparison.OrdinalIgnoreCase))
            {
                how = RecordLoad.Corrupt; error = $"the file holds \"{r.Account}\", not \"{account}\"";
                Debug.LogError($"[save] {path}: {error}");
                return null;
            }

            // A good read lifts any earlier read-only mark.
            _readOnly.Remove(account);
            // Anything other than a clean recovery is reported as Recovered and logged.
            how = had == Saving.AtomicFile.Recovered.Clean ? RecordLoad.Loaded : RecordLoad.Recovered;
            if (how == RecordLoad.Recovered)
                Debug.LogWarning($"[save] {account}: the record came back {had}");
            CharacterName.Steam(r, name);
            _live[account] = r;
            return r;
        }

        /// <summary>
        /// Serializes the record now, on the calling thread, so later changes to it do not reach
        /// this write, then queues the file write. A needsGone of -1 skips waiting for the gone
        /// journal. A true result means the write was queued, not that it has reached disk.
        /// </summary>
        public bool Write(CharacterRecord r, long needsGone = -1L)
        {
            if (r == null || string.IsNullOrEmpty(r.Account)) return false;
            if (_readOnly.Contains(r.Account))
            {
                Debug.LogError($"[save] {r.Account} was not saved: their file was made by a newer version of the game");
                return false;
            }
            string account = r.Account;
            string path = PathOf(account);
            byte[] bytes = StoreJson.Utf8.GetBytes(RecordCodec.ToText(r));
            var gone = _gone;

            long seq;
            lock (_gate)
            {
                // Each write gets the next sequence number and becomes the account's newest; a
                // record not in the live set rests until its write is done.
                seq = ++_seq;
                _queued[account] = seq;
                if (!_live.ContainsKey(account)) _resting[account] = r;
            }
            _writer.Enqueue(path, () =>
            {
                // The gone journal is written up to the given version before the record that
                // depends on it.
                if (gone != null && needsGone >= 0) gone.EnsureWritten(needsGone);
                Saving.AtomicFile.Write(path, s => s.Write(bytes, 0, bytes.Length), RecordCodec.IsWhole);
                OnDisk(account, seq);
            });
            return true;
        }

        /// <summary>
        /// Clears the pending state only for the newest write. For example, with writes 5 and 6
        /// queued, write 5 finishing finds 6 in _queued and leaves the resting record in place.
        /// </summary>
        private void OnDisk(string account, long seq)
        {
            lock (_gate)
            {
                if (!_queued.TryGetValue(account, out long queued) || queued != seq) return;
                _queued.Remove(account);
                _resting.Remove(account);
            }
        }

        public bool Writing(string account)
        {
            if (account == null) return false;
            lock (_gate) return _queued.ContainsKey(account);
        }

        /// <summary>
        /// Drops the whole mark and failed sections even for an account that is not live. A live
        /// record with a queued write moves to the resting set, so it stays readable.
        /// </summary>
        public void Forget(string account)
        {
            if (account == null) return;
            _whole.Remove(account);
            _unrestored.Remove(account);
            if (!_live.TryGetValue(account, out var r)) return;
            _live.Remove(account);
            lock (_gate) if (_queued.ContainsKey(account)) _resting[account] = r;
        }

        public bool Knows(string account)
        {
            if (account == null) return false;
            if (_live.ContainsKey(account)) return true;
            lock (_gate) return _resting.ContainsKey(account);
        }

        public int RestingCount { get { lock (_gate) return _resting.Count; } }

        public bool MarkWhole(string account, object body)
        {
            if (body == null || account == null || !_live.ContainsKey(account)) return false;
            _whole[account] = body;
            return true;
        }

        public void NotWhole(string account) { if (account != null) _whole.Remove(account); }

        public bool IsWhole(string account) => account != null && _whole.ContainsKey(account);

        /// <summary>
        /// Compares by reference, so a new body for the same account does not qualify until it is
        /// marked whole itself.
        /// </summary>
        public bool MayCapture(string account, object body) =>
            body != null && account != null && _whole.TryGetValue(account, out var w) && ReferenceEquals(w, body);

        public void RestoreBegins(string account, string key)
        {
            // Removes the key from the account's failed set and drops the set once it is empty; a
            // key that never failed changes nothing.
            if (account != null && key != null && _unrestored.TryGetValue(account, out var missing) && missing.Remove(key) && missing.Count == 0)
                _unrestored.Remove(account);
        }

        public void RestoreFailed(string account, string key)
        {
            if (account == null || key == null) return;
            if (!_unrestored.TryGetValue(account, out var missing))
                _unrestored[account] = missing = new HashSet<string>(StringComparer.Ordinal);
            missing.Add(key);
        }

        /// <summary>
        /// True when either argument is null or the section has not failed to restore.
        /// </summary>
        public bool Captures(string account, string key) =>
            account == null || key == null || !_unrestored.TryGetValue(account, out var missing) || !missing.Contains(key);

        public IReadOnlyCollection<string> Unrestored(string account) =>
            account != null && _unrestored.TryGetValue(account, out var missing) ? missing : System.Array.Empty<string>();
    }

    /// <summary>
    /// World section for gone ids. Capture passes its set to SaveWorld.CollectGone and stores the
    /// set as a JSON array. Restore, on phase 0 only, adds the stored ids to the set and marks them
    /// gone in SaveWorld. The SortedSet keeps the array in ordinal order.
    /// </summary>
    public sealed class GoneSection : Saving.IStoreSection
    {
        public string Key => "gone";

        public Newtonsoft.Json.Linq.JToken Capture()
        {
            Saving.SaveWorld.CollectGone(_all);
            return new Newtonsoft.Json.Linq.JArray(_all);
        }

        public void Restore(Newtonsoft.Json.Linq.JToken data, int phase)
        {
            if (phase != 0) return;
            var ids = GoneJournal.Ids(data);
            _all.UnionWith(ids);
            Saving.SaveWorld.MarkGone(ids);
        }

        private readonly SortedSet<string> _all = new SortedSet<string>(StringComparer.Ordinal);
    }
}
