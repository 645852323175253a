using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Saving;

namespace Net.Persist
{
    /// <summary>
    /// The world store's file of ids taken out of the world. Server-only.
    /// </summary>
    public sealed class GoneJournal
    {
        public const string Format  = "blackautumn-gone";
        public const int    Version = 1;

        readonly TakenLedger _ledger;
        /// <summary>
        /// -1 is below every version, so the first EnsureWritten call always writes.
        /// </summary>
        long _writtenVersion = -1;
        /// <summary>
        /// Ordinal and sorted, so the file lists ids in a fixed order. Ids are only ever added
        /// here, never removed, so each write holds everything ever read or snapshotted.
        /// </summary>
        readonly SortedSet<string> _all = new SortedSet<string>(StringComparer.Ordinal);

        public GoneJournal(string worldDir, TakenLedger ledger)
        {
            Path    = StorePaths.GoneFile(worldDir);
            _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        }

        public string Path { get; }

        public TakenLedger Ledger => _ledger;

        public long WrittenVersion => Interlocked.Read(ref _writtenVersion);

        public static bool IsWhole(Stream s) => StoreJson.IsWhole(s, Format);

        /// <summary>
        /// Reads the list on load. A missing or broken file is no history at all.
        /// </summary>
        public string[] Read()
        {
            var path = AtomicFile.Recover(Path, IsWhole, out _);
            if (path == null) return Array.Empty<string>();
            string[] ids;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                ids = Ids(StoreJson.Parse(stream)["ids"]);
            // Ids read from disk join the set, so the next write keeps them even if the ledger
            // never held them.
            lock (_all) _all.UnionWith(ids);
            return ids;
        }

        /// <summary>
        /// Writes the list if it has moved past what is on disk. Cheap to ask when nothing has.
        /// </summary>
        public void EnsureWritten(long version)
        {
            if (Interlocked.Read(ref _writtenVersion) >= version) return;
            // seen is the ledger version this snapshot reflects. It is what gets recorded as
            // written, not the version asked for.
            var now = _ledger.Snapshot(out var seen);
            JArray list;
            // Written under the same lock the list is taken under, so writes land in the order
            // their lists were taken and the last one on disk is the fullest.
            lock (_all)
            {
                _all.UnionWith(now);
                list = new JArray(_all);
                var doc = new JObject { ["format"] = Format, ["v"] = Version, ["ids"] = list };
                AtomicFile.Write(Path, s => StoreJson.WriteDocument(s, doc), IsWhole);
            }
            // The list only ever grows, and the file records what it held at the time, so a
            // version that beat us here is still covered by what we just wrote (or a later write).
            long was;
            // Only ever raises the recorded version. A concurrent writer with a higher seen keeps
            // its value.
            do { was = Interlocked.Read(ref _writtenVersion); }
            while (was < seen && Interlocked.CompareExchange(ref _writtenVersion, seen, was) != was);
        }

        /// <summary>
        /// The ids in one section. Anything that is not a non-empty string is skipped.
        /// </summary>
        public static string[] Ids(JToken list)
        {
            if (!(list is JArray a)) return Array.Empty<string>();
            var ids = new List<string>(a.Count);
            foreach (var t in a)
                if (t.Type == JTokenType.String && !string.IsNullOrEmpty((string)t)) ids.Add((string)t);
            return ids.ToArray();
        }

        /// <summary>
        /// The ids in a section together with more ids, sorted and without duplicates.
        /// </summary>
        public static JArray Join(JToken section, IEnumerable<string> more)
        {
            var all = new SortedSet<string>(Ids(section), StringComparer.Ordinal);
            // A null more gives just the section's ids. Empty strings are dropped here too.
            if (more != null) foreach (var m in more) if (!string.IsNullOrEmpty(m)) all.Add(m);
            return new JArray(all);
        }
    }
}
