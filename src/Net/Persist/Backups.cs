using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Net.Wire;
using Saving;
using UnityEngine;

namespace Net.Persist
{
    /// <summary>
    /// The backup: a stamped copy of whatever world's folder the game is using, taken every N seconds
    /// while it runs - the server machine could be anyone's box, so what the game
    /// already does to keep its authority's data (Player.PlayerMovement.CommitSave) is extended to the
    /// world the machine is hosting, in &lt;world&gt;/backups/YYYYMMDD-HHMM.
    /// One engine: the copy is a temp sibling of the final folder (bit-identical), carried through
    /// Saving's committer (the rename over the live folder, the .new/.old crash cleanup). The policy:
    /// keep the newest 48; one per day for the 14 days before that; the rest go.
    /// </summary>
    public static class Backups
    {
        public const string StampFormat = "yyyyMMdd-HHmm";

        /// <summary>The newest N stay whole - the last day at half-hourly: an hour has a lot of life in it.</summary>
        public const int KeepRecent = 48;

        /// <summary>Past that, one per day: the rest of the fortnight stays findable.</summary>
        public const int KeepDays = 14;

        public static string Stamp(DateTime at) => at.ToString(StampFormat, CultureInfo.InvariantCulture);

        public static bool TryParseStamp(string name, out DateTime at) =>
            DateTime.TryParseExact(
                name, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out at);

        /// <summary>
        /// The policy, decided over the names alone: the stamped names that go, newest first - past the
        /// newest [keepRecent], only the newest of each day within the last [keepDays] stays.
        /// Unparseable names are none of our business (someone's file in the folder stays).
        /// </summary>
        public static List<string> Prune(IEnumerable<string> names, DateTime now, int keepRecent = KeepRecent,
            int keepDays = KeepDays)
        {
            var stamped = new List<(string name, DateTime at)>();
            foreach (var n in names)
                if (TryParseStamp(n, out var at)) stamped.Add((n, at));
            // Newest first: the keep-recent count and the one-per-day choice both rely on this
            // order.
            stamped.Sort((a, b) => b.at.CompareTo(a.at));

            var gone = new List<string>();
            var days = new HashSet<DateTime>();
            // With keepDays 14, the window starts at midnight 13 days before today, so today plus
            // 13 earlier days.
            var window = now.Date.AddDays(-(keepDays - 1));
            for (var i = 0; i < stamped.Count; i++)
            {
                var (name, at) = stamped[i];
                // The day is marked before the keep-recent check, so a day already covered by the
                // newest run gets no extra copy.
                var fresh = days.Add(at.Date);              // its day is not covered yet
                if (i < keepRecent) continue;               // the newest run: kept whole
                // With half-hourly backups, the 49th newest falls on a day the first 48 already
                // covered and goes; on each older day within the window, only its newest copy
                // stays.
                if (fresh && at.Date >= window) continue;   // the day's right one, fortnight's still in it
                gone.Add(name);
            }
            return gone;
        }

        /// <summary>
        /// Copies the world folder to &lt;world&gt;/backups/&lt;stamp&gt;, then prunes the folder.
        /// Returns the backup's folder; null when there is no world yet - nothing to keep. The copy
        /// lands whole through Saving.AtomicFile.
        /// </summary>
        public static string Make(string worldDir, DateTime now, int keepRecent = KeepRecent,
            int keepDays = KeepDays)
        {
            var world = StorePaths.WorldFile(worldDir);
            // No world file yet: nothing is created, not even the backups folder.
            if (!File.Exists(world)) return null;                    // no world yet: nothing to keep
            var backups = StorePaths.BackupsDir(worldDir);
            Directory.CreateDirectory(backups);                      // on the disk it will land on
            // Stamps have minute resolution, so two calls within one minute name the same folder.
            var dest = Path.Combine(backups, Stamp(now));            // taken later today: that copy goes
            AtomicFile.SwapFolder(dest, fresh => {
                File.Copy(world, StorePaths.WorldFile(fresh));
                var goneFile = StorePaths.GoneFile(worldDir);        // returned plots (Saving.Gone), when any:
                if (File.Exists(goneFile))                           // without them a day's copy brings
                    File.Copy(goneFile, StorePaths.GoneFile(fresh)); // the removed rubble back
                var chars = StorePaths.CharactersDir(worldDir);
                if (Directory.Exists(chars)) {                       // its characters too, best-effort:
                    var dst = StorePaths.CharactersDir(fresh);       // a character file gone meanwhile
                    Directory.CreateDirectory(dst);                  // is skipped
                    foreach (var f in Directory.GetFiles(chars, "*.json")) {
                        // Only a file vanishing between listing and copying is tolerated; any
                        // other copy error leaves the lambda.
                        try { File.Copy(f, Path.Combine(dst, Path.GetFileName(f))); }
                        catch (FileNotFoundException) { }
                    }
                }
            });
            // Pruning runs after the copy, so the new backup counts among the newest kept.
            PruneFolder(backups, now, keepRecent, keepDays);
            return dest;
        }

        /// <summary>
        /// Cleans the folder of a world's backups: stamped folders (Make's) go by the policy's schedule,
        /// and the crash debris ('.new' half-writes, '.old' leftovers) goes always - the store cleans
        /// its own as it runs the other way (Store.Prepare), this folder is the store's too.
        /// </summary>
        public static void PruneFolder(string root, DateTime now,
            int keepRecent = KeepRecent, int keepDays = KeepDays)
        {
            if (!Directory.Exists(root)) return;
            var stamped = new List<string>();
            foreach (var dir in Directory.GetDirectories(root)) {
                var name = Path.GetFileName(dir);
                // Crash debris goes whatever its name would parse to.
                if (name.EndsWith(".new", StringComparison.Ordinal) ||
                    name.EndsWith(".old", StringComparison.Ordinal))
                    TryDelete(dir);                   // a crashed write/container's leftovers: Store.Prepare's
                else stamped.Add(name);               // call in someone else's folder
            }
            foreach (var gone in Prune(stamped, now, keepRecent, keepDays))
                TryDelete(Path.Combine(root, gone));
        }

        /// <summary>
        /// The newest stamped backup whose world file passes [whole], as its folder - null when there is
        /// none. A folder with no stamped ones comes to null too: there is no older generation to mean
        /// (Store.Load's hand step). [whole] gets a read-only stream over the found file.
        /// </summary>
        public static string NewestWhole(string worldDir, Func<Stream, bool> whole)
        {
            var root = StorePaths.BackupsDir(worldDir);
            if (!Directory.Exists(root)) return null;
            var stamped = new List<(string dir, DateTime at)>();
            foreach (var dir in Directory.GetDirectories(root))
                if (TryParseStamp(Path.GetFileName(dir), out var at)) stamped.Add((dir, at));
            stamped.Sort((a, b) => b.at.CompareTo(a.at));
            // Newest first: the first folder that passes [whole] is returned.
            foreach (var (dir, _) in stamped) {
                var file = StorePaths.WorldFile(dir);
                try {
                    // A stamped folder without a world file is skipped, not treated as a failure.
                    if (!File.Exists(file)) continue;
                    using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (whole(f)) return dir;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* unreadable: older */ }
            }
            return null;
        }

        static void TryDelete(string dir)
        {
            // Recursive: the stamped folder goes with everything inside it.
            try { Directory.Delete(dir, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // locked files (the game open on a copy): the pruning goes on next run
                Debug.LogWarning($"[save] could not let go of the backup {dir}: {e.Message}");
            }
        }
    }
}
