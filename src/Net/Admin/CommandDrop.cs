using System;
using System.Globalization;
using System.IO;
using System.Text;
using Net.Wire;

namespace Net.Admin
{
    /// <summary>Notes dropped in the shared folder and run in the village as the console.</summary>
    public sealed class CommandDrop
    {
        public const string FolderName   = "commands";
        public const string DoneFolder   = "done";
        public const string Extension    = ".cmd";
        public const string ReplyExtension = ".out";
        public const int    MostFiles    = 16;     // a busy folder cannot take the pump for a whole frame
        public const int    MostLines    = 200;
        public const int    MostBytes    = 64 * 1024;

        public string Folder { get; }
        public string Done   => Path.Combine(Folder, DoneFolder);

        /// <summary>What last went wrong reaching the folder or a note; null once it works again.</summary>
        public string Problem { get; private set; }

        public double   PollSeconds  { get; set; } = 2;      // a note typed by hand needs no instant response
        public double   SettleSeconds { get; set; } = 0.5;   // do not read a note while its writer still holds it
        public TimeSpan KeepDone     { get; set; } = TimeSpan.FromHours(1);
        public double   PruneSeconds { get; set; } = 300;

        double _next = double.NegativeInfinity, _nextPrune = double.NegativeInfinity;
        readonly System.Collections.Generic.Dictionary<string, DateTime> _spent
            = new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.Ordinal);

        public CommandDrop(string folder) { Folder = folder ?? throw new ArgumentNullException(nameof(folder)); }

        /// <summary>The folder and its done/ room, made ready for notes.</summary>
        public bool Ensure()
        {
            try { Directory.CreateDirectory(Done); Problem = null; return true; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is ArgumentException || e is NotSupportedException)
            { Problem = Folder + ": " + e.Message; return false; }
        }

        /// <summary>Run whatever is waiting, at most PollSeconds apart, and keep done/ to its hour.</summary>
        public int Poll(double now, DateTime utcNow, Func<string, string, string> run)
        {
            // _next starts at negative infinity, so the first call scans at once.
            if (now < _next) return 0;
            _next = now + PollSeconds;
            // Pruning keeps its own slower clock; only Poll drives it, and RunWaiting alone never
            // prunes.
            if (now >= _nextPrune) { _nextPrune = now + PruneSeconds; Prune(utcNow); }
            return RunWaiting(utcNow, run);
        }

        /// <summary>Deletes notes and answers in done/ older than KeepDone.</summary>
        public int Prune(DateTime utcNow)
        {
            int gone = 0;
            try
            {
                if (!Directory.Exists(Done)) return 0;
                foreach (var f in Directory.GetFiles(Done))
                {
                    var ext = Path.GetExtension(f);
                    if (!string.Equals(ext, Extension, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(ext, ReplyExtension, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        // A file younger than KeepDone by its write time stays; one that cannot be
                        // read or deleted is skipped until the next prune.
                        if (utcNow - File.GetLastWriteTimeUtc(f) < KeepDone) continue;
                        File.Delete(f); gone++;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Problem = Done + ": " + e.Message; }
            return gone;
        }

        /// <summary>Every note waiting, in the order they were written, each run exactly once. utcNow is
        /// the clock both the settle age and the header are measured against.</summary>
        public int RunWaiting(DateTime utcNow, Func<string, string, string> run)
        {
            if (run == null) throw new ArgumentNullException(nameof(run));
            var waiting = Waiting(utcNow);
            int did = 0;
            // At most MostFiles notes run per scan; the rest wait for the next one, oldest first.
            for (int i = 0; i < waiting.Count && i < MostFiles; i++) did += RunFile(waiting[i], utcNow, run);
            return did;
        }

        System.Collections.Generic.List<FileInfo> Waiting(DateTime utcNow)
        {
            var notes = new System.Collections.Generic.List<FileInfo>();
            try
            {
                if (!Directory.Exists(Folder)) return notes;
                foreach (var path in Directory.GetFiles(Folder, "*" + Extension))
                {
                    var file = new FileInfo(path);
                    // a note is left to its writer until it has been still this long, and one
                    // already run is not run again.
                    if (!string.Equals(file.Extension, Extension, StringComparison.OrdinalIgnoreCase)) continue;
                    if ((utcNow - file.LastWriteTimeUtc).TotalSeconds < SettleSeconds) continue;
                    // Keyed by name and write time: a note rewritten under the same name runs
                    // again.
                    if (_spent.TryGetValue(file.Name, out var spent) && spent == file.LastWriteTimeUtc) continue;
                    notes.Add(file);
                }
                Problem = null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Problem = Folder + ": " + e.Message; }
            // Ties in write time fall back to the name, so equal stamps still run in a fixed
            // order.
            notes.Sort(delegate (FileInfo a, FileInfo b) {
                int c = a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });
            return notes;
        }

        int RunFile(FileInfo file, DateTime utcNow, Func<string, string, string> run)
        {
            var name = file.Name;
            var bare = Path.GetFileNameWithoutExtension(name);
            var reply = new StringBuilder();
            int ran = 0;
            // The header is stamped with the caller's clock, not the note's write time.
            reply.Append("# ").Append(utcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                 .Append(' ').Append(name).Append('\n');
            // A note that cannot be read is neither run nor moved, so the next scan tries it
            // again.
            if (!ReadLines(file, reply, out var all)) return 0;
            if (all != null)
            {
                int lines = 0;
                foreach (var raw in all)
                {
                    // A byte-order mark left on a line would hide a leading '#' or the command's
                    // name.
                    var trimmed = (raw ?? "").Trim().TrimStart('\uFEFF');
                    if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                    // Only lines that run count; blank and '#' lines do not use up the 200.
                    if (++lines > MostLines) { reply.Append("! stopped after ").Append(MostLines).Append(" lines\n"); break; }
                    reply.Append("> ").Append(trimmed).Append('\n');
                    string said;
                    try { said = run(name, trimmed) ?? ""; }
                    catch (Exception e) { said = "Error: " + e.Message; }
                    // Every answer ends in one newline, so the next '>' starts its own line.
                    if (said.Length > 0) reply.Append(said.EndsWith("\n") ? said : said + "\n");
                    ran++;
                }
            }
            // An oversized note is retired too, with only its refusal in the answer.
            Retire(file, bare, reply.ToString());
            return ran;
        }

        void Retire(FileInfo file, string bare, string reply)
        {
            // Read before the move, to match the stamp Waiting compares against.
            var stamp = file.LastWriteTimeUtc;
            if (Ensure())
            {
                // the note's answer waits beside it in done/, so the same scan never reads it as a note.
                WireFiles.WriteAtomic(Path.Combine(Done, bare + ReplyExtension), reply, out _);
            }
            try
            {
                var target = Path.Combine(Done, bare + Extension);
                // An earlier note of the same name in done/ is replaced.
                if (File.Exists(target)) File.Delete(target);
                File.Move(file.FullName, target);
                _spent.Remove(file.Name);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Problem = file.FullName + " could not be moved to done/: " + e.Message;
                try { File.Delete(file.FullName); _spent.Remove(file.Name); }
                // neither move taken: remember what was run, or the next scan runs it again.
                catch (Exception e2) when (e2 is IOException || e2 is UnauthorizedAccessException)
                { _spent[file.Name] = stamp; }
            }
        }

        /// <summary>Every line of a note; a note over MostBytes is refused in the reply and gives no
        /// lines, and false means it could not be read at all.</summary>
        bool ReadLines(FileInfo file, StringBuilder reply, out string[] lines)
        {
            lines = null;
            try
            {
                // Returns true with no lines: the note is retired with this refusal and nothing in
                // it runs.
                if (file.Length > MostBytes) { reply.Append("! refused: ").Append(file.Length).Append(" bytes, at most ").Append(MostBytes).Append('\n'); return true; }
                lines = File.ReadAllLines(file.FullName, Encoding.UTF8);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Problem = file.FullName + ": " + e.Message; return false; }
        }
    }
}
