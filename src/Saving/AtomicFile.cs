using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Saving
{
    /// <summary>
    /// Writes a save so that a power cut, a kill, or a full disk cannot leave a file that is half the
    /// old one and half the new one.
    ///
    /// Three things this does, in order:
    ///
    ///   - The new text goes to a separate file and is read back before anything is swapped in. A short
    ///     write leaves the previous save in its place.
    ///   - The old file is moved aside rather than overwritten.
    ///   - Loading takes whichever candidate reads whole and prefers the newest. A file that does not
    ///     read whole is parked beside the save rather than deleted.
    /// </summary>
    public static class AtomicFile
    {
        /// <summary>The file as it is being written.</summary>
        public const string NewSuffix = ".new";

        /// <summary>The save before this one.</summary>
        public const string OldSuffix = ".old";

        /// <summary>
        /// Appended, with a time stamp, to a file that did not read whole. Such a file is kept rather
        /// than deleted.
        /// </summary>
        public const string CorruptSuffix = ".corrupt-";

        /// <summary>Called at each mark a save file passes while it is written - <c>"written"</c>,
        /// <c>"checked"</c>, <c>"old-deleted"</c>, <c>"moved-aside"</c>, <c>"swapped"</c>.
        /// Null where nothing listens.</summary>
        public static Action<string, string> Step;

        /// <summary>
        /// Writes through <paramref name="fill"/>, then - given <paramref name="check"/> - reads the
        /// file back and only swaps it in when <c>check</c> accepts that it is whole.
        /// </summary>
        /// <returns>The number of bytes written.</returns>
        public static long Write(string path, Action<Stream> fill, Func<Stream, bool> check = null)
        {
            // An empty path would otherwise become a bare ".new" file name and a swap of nothing.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("No path to write", nameof(path));
            }
            if (fill == null)
            {
                throw new ArgumentNullException(nameof(fill));
            }
            string fresh = path + NewSuffix;
            string old = path + OldSuffix;
            // GetFullPath turns a bare file name into one with a folder, so the folder can always
            // be created before the first save.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Flushed to disk before it is read back, and read back before it is swapped in.
            long written;
            try
            {
                // FileMode.Create truncates any ".new" left by an earlier interrupted write.
                // FileShare.None keeps anything else from opening the file while it is only half
                // written.
                using (var stream = new FileStream(fresh, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    fill(stream);
                    // Flush(true) also flushes the operating system's buffers, so a power cut
                    // after the swap cannot find the new bytes still only in memory.
                    stream.Flush(true);
                    // The length is read while the stream is still open. This is the count
                    // returned to the caller.
                    written = stream.Length;
                }
            }
            catch
            {
                // A short write is not a save.
                TryDelete(fresh);
                // Nothing has been moved yet, so the previous save is still in place and
                // untouched. The caller gets the original exception.
                throw;
            }
            Step?.Invoke(path, "written");

            if (check != null)
            {
                bool whole;
                try
                {
                    using (var stream = new FileStream(fresh, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                    {
                        // The check gets a fresh stream positioned at the start of the file.
                        whole = check(stream);
                    }
                }
                catch
                {
                    TryDelete(fresh);
                    throw;
                }
                // The refused ".new" is deleted before the throw, so a later Recover cannot swap
                // in a file the check rejected.
                if (!whole)
                {
                    TryDelete(fresh);
                    throw new InvalidDataException(fresh + " did not read back whole - not swapped in");
                }
                Step?.Invoke(path, "checked");
            }

            // What was there last time becomes the fallback, and whatever fell back there first goes -
            // one generation kept, not a collection of them.
            if (File.Exists(path))
            {
                // File.Move throws when its target exists, so the previous ".old" has to go first.
                if (File.Exists(old))
                {
                    File.Delete(old);
                }
                Step?.Invoke(path, "old-deleted");
                // From here until the next move there is no file at the path itself, only ".old"
                // and ".new". Recover handles that state by swapping in the ".new" when it reads
                // whole.
                File.Move(path, old);
                Step?.Invoke(path, "moved-aside");
            }
            File.Move(fresh, path);
            Step?.Invoke(path, "swapped");
            return written;
        }

        /// <summary>Writes a string as a file, verified the same way.</summary>
        public static long WriteText(string path, string text, Func<string, bool> check = null)
        {
            // A null text writes an empty file, and Recover never counts an empty file as whole.
            byte[] bytes = Utf8.GetBytes(text ?? "");
            return Write(path,
                stream => stream.Write(bytes, 0, bytes.Length),
                check == null ? (Func<Stream, bool>)null : stream => check(ReadAll(stream)));
        }

        /// <summary>
        /// Chooses the save that reads whole, preferring the newest, and leaves it at
        /// <paramref name="path"/>. A finished <c>.new</c> is swapped in, a save that does not read
        /// whole is parked, and the <c>.old</c> is used when nothing newer reads whole.
        /// </summary>
        /// <returns>The path to read, or null when there is nothing whole to read.</returns>
        public static string Recover(string path, Func<Stream, bool> whole, out Recovered how)
        {
            if (whole == null)
            {
                throw new ArgumentNullException(nameof(whole));
            }
            string fresh = path + NewSuffix;
            string old = path + OldSuffix;
            bool freshExists = File.Exists(fresh);
            bool currentExists = File.Exists(path);
            bool oldExists = File.Exists(old);
            if (!freshExists && !currentExists && !oldExists)
            {
                how = Recovered.Missing;
                return null;
            }

            // A ".new" only survives whole when a write finished but was cut off before its swap,
            // so it is newer than the file at the path.
            bool freshWhole = freshExists && Reads(fresh, whole);
            bool currentWhole = currentExists && Reads(path, whole);
            if (freshWhole)
            {
                if (currentExists)
                {
                    if (currentWhole)
                    {
                        if (oldExists)
                        {
                            File.Delete(old);
                        }
                        // The current save reads whole, so it becomes the ".old" fallback, just as
                        // Write would have left it.
                        File.Move(path, old);
                    }
                    else
                    {
                        // Parked under the save's own name, so Parked(path) finds it.
                        Park(path, path);
                    }
                }
                File.Move(fresh, path);
                how = Recovered.FromNew;
                return path;
            }
            if (freshExists)
            {
                // A ".new" that does not read whole is an unfinished write and holds nothing worth
                // keeping, so it is deleted rather than parked.
                TryDelete(fresh);
            }
            if (currentWhole)
            {
                how = Recovered.Clean;
                return path;
            }
            // The ".old" is only consulted when the current save is missing or broken. Any broken
            // current file is parked first to free the name for the move.
            if (oldExists && Reads(old, whole))
            {
                if (currentExists)
                {
                    Park(path, path);
                }
                File.Move(old, path);
                how = Recovered.FromOld;
                return path;
            }
            if (currentExists)
            {
                Park(path, path);
            }
            if (oldExists)
            {
                // Parked under the save's name rather than the ".old" name, so both kinds of
                // broken file appear in Parked(path).
                Park(old, path);
            }
            how = Recovered.Corrupt;
            return null;
        }

        /// <summary>Recovers the save at <paramref name="path"/> and reads it as text.</summary>
        public static string ReadText(string path, Func<string, bool> whole, out Recovered how)
        {
            // The file is read twice: once inside Recover to judge it, and once more below to
            // return its text.
            string read = Recover(path, stream => whole(ReadAll(stream)), out how);
            if (read == null)
            {
                return null;
            }
            return File.ReadAllText(read, Utf8);
        }

        /// <summary>
        /// Fills a fresh folder beside <paramref name="folder"/> through <paramref name="fill"/>, then
        /// swaps it in place of the old one.
        /// </summary>
        public static void SwapFolder(string folder, Action<string> fill)
        {
            // A ".new" folder left by an interrupted run is cleared first. If fill throws, the old
            // folder stays where it was.
            string fresh = folder + NewSuffix;
            string old = folder + OldSuffix;
            if (Directory.Exists(fresh))
            {
                Directory.Delete(fresh, true);
            }
            Directory.CreateDirectory(fresh);
            fill(fresh);
            if (Directory.Exists(old))
            {
                Directory.Delete(old, true);
            }
            if (Directory.Exists(folder))
            {
                // Between this move and the next one the folder does not exist at all.
                Directory.Move(folder, old);
            }
            Directory.Move(fresh, folder);
            // Unlike Write, no previous generation of the folder is kept.
            if (Directory.Exists(old))
            {
                Directory.Delete(old, true);
            }
        }

        /// <summary>The files parked beside <paramref name="path"/> because they did not read whole,
        /// oldest first.</summary>
        public static List<string> Parked(string path)
        {
            List<string> parked = new List<string>();
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return parked;
            }
            parked.AddRange(Directory.GetFiles(folder, Path.GetFileName(path) + CorruptSuffix + "*"));
            // The "yyyyMMdd-HHmmss" stamp compares in time order under ordinal sorting.
            parked.Sort(StringComparer.Ordinal);
            return parked;
        }

        /// <summary>Reads a stream as text, leaving the stream open.</summary>
        public static string ReadAll(Stream stream)
        {
            // Byte order marks are detected and skipped, and leaveOpen is true, so the caller's
            // using block still owns the stream.
            using (var reader = new StreamReader(stream, Utf8, true, 65536, true))
            {
                return reader.ReadToEnd();
            }
        }

        private static bool Reads(string path, Func<Stream, bool> whole)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    // An empty file never counts as whole, whatever the check would say.
                    return stream.Length > 0L && whole(stream);
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                return false;
            }
        }

        // An empty file holds nothing worth keeping; anything else is kept under a time-stamped name.
        private static void Park(string file, string path)
        {
            if (new FileInfo(file).Length == 0L)
            {
                File.Delete(file);
                return;
            }
            // UTC and invariant culture, so the name does not depend on the machine's locale or
            // time zone.
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string target = path + CorruptSuffix + stamp;
            // Stamps resolve to the second. A second park in the same second becomes "stamp-2",
            // then "stamp-3", and so on.
            int next = 2;
            while (File.Exists(target))
            {
                target = path + CorruptSuffix + stamp + "-" + next;
                next++;
            }
            File.Move(file, target);
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// false means no byte order mark is written.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>What the save turned out to be.</summary>
        public enum Recovered
        {
            /// <summary>Nothing is there - a save has never been made.</summary>
            Missing,

            /// <summary>The save that should be there is. The normal case, and the normal exit.</summary>
            Clean,

            /// <summary>An interrupted save had finished its new file, which read whole and was swapped
            /// in.</summary>
            FromNew,

            /// <summary>The save that should be there did not read whole, but a previous one did, and
            /// was used.</summary>
            FromOld,

            /// <summary>The save did not read whole and nothing here did either.</summary>
            Corrupt,
        }
    }
}
