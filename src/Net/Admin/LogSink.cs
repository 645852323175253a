using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Net.Admin
{
    /// <summary>How much a log line matters; a category shows lines from its level up, Off shows none.</summary>
    public enum LogLevel : byte
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3,
        Off = 4,
    }

    /// <summary>The words of the levels, a line's category, and the secrets a log line never keeps.</summary>
    public static class LogCore
    {
        private static readonly string[] Words = { "DEBUG", "INFO", "WARN", "ERROR", "OFF" };

        /// <summary>Words after which the next word is a secret: join keys and passwords.</summary>
        private static readonly string[] Secrets = { "key", "-key", "password", "-password", "invitekey", "-invitekey", "-listsecret", "secret" };

        public static string LevelWord(LogLevel level) => (int)level < Words.Length ? Words[(int)level] : level.ToString().ToUpperInvariant();

        public static bool TryParseLevel(string word, out LogLevel level)
        {
            level = LogLevel.Info;
            if (string.IsNullOrWhiteSpace(word)) return false;
            string w = word.Trim().ToUpperInvariant();
            if (w == "WARNING") w = "WARN";
            for (int i = 0; i < Words.Length; i++)
                if (Words[i] == w) { level = (LogLevel)i; return true; }
            return false;
        }

        /// <summary>The category a game line names in its leading "[...]"; "*" when it names none.</summary>
        public static string CategoryOf(string line)
        {
            if (string.IsNullOrEmpty(line) || line[0] != '[') return "*";
            int end = line.IndexOf(']');
            return end > 1 ? line.Substring(1, end - 1).ToLowerInvariant() : "*";
        }

        /// <summary>The line with every secret it carries (the word after key, password ...) replaced by stars.</summary>
        public static string Redact(string line)
        {
            if (string.IsNullOrEmpty(line)) return line ?? "";
            string[] words = line.Split(' ');
            bool changed = false;
            for (int i = 0; i + 1 < words.Length; i++)
            {
                if (Array.IndexOf(Secrets, words[i].ToLowerInvariant()) < 0) continue;
                // "whitelist key <account> <key>": the key is the word after the account.
                int secret = string.Equals(words[i], "key", StringComparison.OrdinalIgnoreCase) && i + 2 < words.Length ? i + 2 : i + 1;
                if (words[secret].Length == 0) continue;
                words[secret] = "***";
                changed = true;
            }
            return changed ? string.Join(" ", words) : line;
        }
    }

    /// <summary>
    /// The dedicated server's logs: game lines to the daily server log (and standard output when
    /// asked), console lines and their answers to the daily audit log. Game lines arrive from any
    /// thread, so every write is under one lock.
    /// </summary>
    public sealed class LogSink : IDisposable
    {
        private readonly TextWriter _stdout;
        private readonly DailyFile _server;
        private readonly DailyFile _audit;
        private readonly object _gate = new object();
        private readonly Dictionary<string, LogLevel> _levels = new Dictionary<string, LogLevel>(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;

        /// <summary>Game lines are written to standard output too.</summary>
        public bool EchoGame { get; set; }

        public LogSink(TextWriter stdout, DailyFile server, DailyFile audit)
        {
            _stdout = stdout;
            _server = server;
            _audit = audit;
        }

        public void SetLevel(string category, LogLevel level)
        {
            lock (_gate) _levels[string.IsNullOrEmpty(category) ? "*" : category] = level;
        }

        /// <summary>The level a category shows from: its own, else the one set for "*", else Info.</summary>
        public LogLevel LevelOf(string category)
        {
            lock (_gate)
            {
                if (!string.IsNullOrEmpty(category) && _levels.TryGetValue(category, out LogLevel own)) return own;
                return _levels.TryGetValue("*", out LogLevel all) ? all : LogLevel.Info;
            }
        }

        /// <summary>One line the game logged.</summary>
        public void Game(LogLevel level, string message, string stack)
        {
            if (level < LevelOf(LogCore.CategoryOf(message)) || LevelOf(LogCore.CategoryOf(message)) == LogLevel.Off) return;
            string text = LogCore.Redact(message ?? "");
            if (level >= LogLevel.Error && !string.IsNullOrEmpty(stack)) text += "\n" + stack.TrimEnd();
            string line = Stamp(DateTime.UtcNow) + " " + LogCore.LevelWord(level) + " " + text;
            lock (_gate)
            {
                if (_disposed) return;
                _server?.Write(DateTime.UtcNow, line);
                if (EchoGame) Out(line);
            }
        }

        /// <summary>A line that reached the admin console (or was refused), with what it answered.</summary>
        public void Audit(string source, string issuer, string line, string reply)
        {
            var text = new StringBuilder();
            text.Append(Stamp(DateTime.UtcNow)).Append(' ').Append(issuer ?? "?").Append(" (").Append(source ?? "?").Append("): ")
                .Append(LogCore.Redact(line ?? ""));
            if (!string.IsNullOrEmpty(reply)) text.Append(" -> ").Append(LogCore.Redact(reply).Replace("\n", " | "));
            lock (_gate)
            {
                if (_disposed) return;
                _audit?.Write(DateTime.UtcNow, text.ToString());
            }
        }

        /// <summary>What a console command answered: to standard output, and into the server log.</summary>
        public void Reply(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string clean = LogCore.Redact(text);
            lock (_gate)
            {
                if (_disposed) return;
                Out(clean);
                _server?.Write(DateTime.UtcNow, Stamp(DateTime.UtcNow) + " REPLY " + clean.Replace("\n", "\n    "));
            }
        }

        /// <summary>Once a second: whatever standard output still holds goes out.</summary>
        public void Tick()
        {
            lock (_gate)
            {
                if (_disposed) return;
                try { _stdout?.Flush(); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                _server?.Dispose();
                _audit?.Dispose();
                try { _stdout?.Flush(); }
                catch (IOException) { }
            }
        }

        private void Out(string line)
        {
            if (_stdout == null) return;
            try { _stdout.WriteLine(line); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }

        private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
