using System;
using System.Collections.Generic;

namespace Net.Persist
{
    /// <summary>The store's timings and what it keeps.</summary>
    public sealed class StoreSettings
    {
        /// <summary>Seconds between world autosaves; 0 or less: none.</summary>
        public double WorldEvery = 300;
        /// <summary>Seconds between backups; 0 or less: none.</summary>
        public double BackupEvery = 3600;
        /// <summary>Seconds between one character's autosaves, and how long a record is kept after its player left.</summary>
        public double RecordEvery = 120;
        public int KeepRecentBackups = Backups.KeepRecent;
        public int KeepBackupDays = Backups.KeepDays;
        /// <summary>How long closing waits for the last writes.</summary>
        public int FlushTimeoutMs = 10000;
    }

    /// <summary>How the world came back at load.</summary>
    public enum WorldLoad : byte
    {
        /// <summary>No world was saved yet: a new one.</summary>
        Fresh = 0,
        Loaded = 1,
        /// <summary>From the newer copy a save left half done.</summary>
        RecoveredNew = 2,
        /// <summary>From the older copy a save left behind.</summary>
        RecoveredOld = 3,
        FromBackup = 4,
        Corrupt = 5,
        /// <summary>Written by a newer version of the game; not touched.</summary>
        TooNew = 6,
    }

    /// <summary>How one character record came back.</summary>
    public enum RecordLoad : byte
    {
        New = 0,
        Loaded = 1,
        Recovered = 2,
        Corrupt = 3,
        TooNew = 4,
    }

    /// <summary>What one world save held and how long its capture took.</summary>
    public struct WorldSaveInfo
    {
        public string Reason;
        public long Seq;
        public int Sections;
        /// <summary>Sections this version does not know, carried over from the load.</summary>
        public int Carried;
        /// <summary>Sections whose capture failed; the last saved data is kept for them.</summary>
        public int Failed;
        public double CaptureMs;
        public string Slowest;
        public double SlowestMs;
    }

    /// <summary>When the world is due for its autosave and its backup.</summary>
    public sealed class WorldSchedule
    {
        private readonly StoreSettings _settings;
        private double _worldAt;
        private double _backupAt;

        public WorldSchedule(StoreSettings settings, double now)
        {
            _settings = settings ?? new StoreSettings();
            _worldAt = now;
            _backupAt = now;
        }

        public bool WorldDue(double now) => _settings.WorldEvery > 0 && now - _worldAt >= _settings.WorldEvery;

        public bool BackupDue(double now) => _settings.BackupEvery > 0 && now - _backupAt >= _settings.BackupEvery;

        public void WorldSaved(double now) => _worldAt = now;

        public void BackedUp(double now) => _backupAt = now;
    }

    /// <summary>
    /// When each character on the stagger is due for its autosave: every RecordEvery seconds, the
    /// first one spread over that span so players who came together do not all save in one frame.
    /// </summary>
    public sealed class RecordStagger
    {
        private readonly StoreSettings _settings;
        private readonly Dictionary<string, double> _due = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public RecordStagger(StoreSettings settings)
        {
            _settings = settings ?? new StoreSettings();
        }

        private double Every => Math.Max(1, _settings.RecordEvery);

        public bool IsOn(string account) => account != null && _due.ContainsKey(account);

        public void On(string account, double now)
        {
            if (account == null) return;
            // The spread comes from the account, so the same player always lands in the same place.
            uint hash = 2166136261;
            foreach (char c in account.ToLowerInvariant()) hash = (hash ^ c) * 16777619;
            _due[account] = now + Every * (0.5 + (hash % 1000) / 2000.0);
        }

        public void Off(string account)
        {
            if (account == null) return;
            _due.Remove(account);
            _dirty.Remove(account);
        }

        public void Saved(string account, double now)
        {
            if (account == null) return;
            _dirty.Remove(account);
            if (_due.ContainsKey(account)) _due[account] = now + Every;
        }

        /// <summary>Something of his changed that should not wait long: his save comes within a tenth of the span.</summary>
        public void Dirty(string account, double now)
        {
            if (account == null || !_due.TryGetValue(account, out double at) || !_dirty.Add(account)) return;
            _due[account] = Math.Min(at, now + Every * 0.1);
        }

        /// <summary>The account due soonest, once it is due; its next turn is set a full span on. Null when none is due.</summary>
        public string Next(double now)
        {
            string first = null;
            double at = double.PositiveInfinity;
            foreach (var kv in _due)
                if (kv.Value <= now && kv.Value < at) { first = kv.Key; at = kv.Value; }
            if (first != null) Saved(first, now);
            return first;
        }
    }
}
