using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Net.Admin
{
    /// <summary>A log written to a folder, one file a day, the oldest deleted once KeepDays no longer
    /// keeps them.</summary>
    public sealed class DailyFile : IDisposable
    {
        /// <summary>Why a line did not reach the disk - raised for the first problem, and again only
        /// after a line got through.</summary>
        public event Action<string> Failed;

        public string Folder { get; }
        public string Prefix { get; }
        public int    KeepDays { get; set; }

        /// <summary>The file the lines are being written to - null before the first one is.</summary>
        public string CurrentPath { get; private set; }
        public string Problem { get; private set; }

        StreamWriter _writer;
        DateTime     _day = DateTime.MinValue;

        public DailyFile(string folder, string prefix, int keepDays = 14)
        {
            Folder = folder ?? throw new ArgumentNullException(nameof(folder));
            Prefix = string.IsNullOrEmpty(prefix) ? "server" : prefix;
            // At least 1, so the file being written today is never pruned.
            KeepDays = Math.Max(1, keepDays);
        }

        public static string NameFor(string prefix, DateTime day)
            => prefix + "-" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";

        public void Write(DateTime utc, string line)
        {
            // Files are cut at UTC midnight, whatever kind of time is passed in.
            var day = utc.ToUniversalTime().Date;
            try
            {
                if (_writer == null || day != _day) Open(day);
                _writer.Write(line);
                _writer.Write('\n');
                _writer.Flush();      // a line that lived only in a buffer is a line that lied
                // Cleared after a line gets through, so the next failure raises Failed again.
                if (Problem != null) Problem = null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ObjectDisposedException)
            {
                // Dropped, so the next Write opens the file afresh rather than reusing a broken
                // writer.
                Close();
                bool was = Problem == null;
                Problem = e.Message;
                // Named from the day, since Open may fail before CurrentPath is set.
                if (was) Failed?.Invoke(Path.Combine(Folder, NameFor(Prefix, day)) + ": " + e.Message);
            }
        }

        void Open(DateTime day)
        {
            Close();
            Directory.CreateDirectory(Folder);
            _day = day;
            CurrentPath = Path.Combine(Folder, NameFor(Prefix, day));
            // shared: a tail can follow it while it is open.
            var stream = new FileStream(CurrentPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(stream, new UTF8Encoding(false));
            // Runs on each open: once at the first line and once per new day.
            Prune(day);
        }

        /// <summary>Delete what KeepDays no longer keeps - counting back from the day given, never
        /// trusting the name to say it right: only our own file names, parsed, older than the cut.</summary>
        public int Prune(DateTime today)
        {
            int deleted = 0;
            try
            {
                if (!Directory.Exists(Folder)) return 0;
                var names = new List<string>();
                // The pattern also matches longer prefixes that start with this one and a dash;
                // Expired drops those by parsing.
                foreach (var f in Directory.GetFiles(Folder, Prefix + "-*.log"))
                    names.Add(Path.GetFileName(f));
                foreach (var old in Expired(names, Prefix, today, KeepDays))
                    try { File.Delete(Path.Combine(Folder, old)); deleted++; }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            return deleted;
        }

        /// <summary>Which of the names was written earlier than the KeepDays window of the day given -
        /// whole days, not hours, not a month's worth of characters compared as text; anything that is
        /// not this file's name is not this log's to delete.</summary>
        public static List<string> Expired(IEnumerable<string> names, string prefix, DateTime today, int keepDays)
        {
            var gone = new List<string>();
            // With keepDays 14 the cut is 13 days back: today and the 13 days before it stay, and
            // older ones go.
            var cut = today.Date.AddDays(-(Math.Max(1, keepDays) - 1));
            string head = prefix + "-";
            foreach (var name in names)
            {
                if (name == null || !name.StartsWith(head, StringComparison.Ordinal)
                    || !name.EndsWith(".log", StringComparison.Ordinal)
                    || name.Length != head.Length + 8 + ".log".Length) continue;
                if (!DateTime.TryParseExact(name.Substring(head.Length, 8), "yyyyMMdd",
                                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) continue;
                if (day < cut) gone.Add(name);
            }
            // Sorted so deletion goes oldest first.
            gone.Sort(StringComparer.Ordinal);
            return gone;
        }

        void Close()
        {
            try { _writer?.Dispose(); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            _writer = null;
        }

        public void Dispose() => Close();
    }
}
