using System;
using System.IO;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// Loads, saves and watches the whitelist file.
    /// </summary>
    public sealed class WhitelistFile
    {
        /// <summary>The list in force; <see cref="Whitelist.Empty"/> until
        /// a load succeeds.</summary>
        public Whitelist Current { get; private set; } = Whitelist.Empty();

        public string Path { get; }

        /// <summary>How often <see cref="Poll"/> checks the file's stamp,
        /// in seconds.</summary>
        public double PollSeconds { get; set; }

        /// <summary>Why the last <see cref="Load"/> refused, or null.</summary>
        public string? LastError { get; private set; }

        /// <summary>Whether the file existed at the last look.</summary>
        public bool Exists { get; private set; }

        /* Whether the file had ever existed. Once it has, its own absence
         * (a rename away mid-edit, say) keeps the list in force rather
         * than emptying it. */
        private bool _hadTable;

        /* The stamp of the last look at the file, so Poll does not
         * reload what did not change. */
        private (long Ticks, long Length) _stamp =
            (long.MinValue, long.MinValue);
        /// <summary>
        /// Negative infinity lets the first Poll through, whatever clock it is given.
        /// </summary>
        private double _nextPoll = double.NegativeInfinity;

        /// <summary>Raised when a load or save swaps in a list;
        /// <see cref="Current"/> already holds it.</summary>
        public event Action<Whitelist>? Changed;

        /// <summary>Watches <paramref name="path"/>; nothing is read yet
        /// (<see cref="Load"/>, <see cref="Save"/>).</summary>
        public WhitelistFile(string path, double pollSeconds = 5)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            PollSeconds = pollSeconds;
        }
        /// <summary>
        /// Reads the file (absence is the documented closed default);
        /// anything else that refuses keeps the old list —
        /// a half-written save must not empty it.
        /// </summary>
        public bool Load()
        {
            // The stamp is taken before the read, so a file that fails to read or parse is not
            // tried again until it changes on disk.
            _stamp = Stamp(Path);
            // A length of -1 is Stamp's mark for no file, or for one it could not inspect.
            if (_stamp.Item2 < 0)
            {
                /* No file at all. Once there has been one, its absence is
                 * something that went wrong (or a rename away mid-edit
                 * that the next poll will put back) — keep the last list in
                 * force and say so, rather than disconnecting everyone over
                 * it. A file that never appeared is the documented closed
                 * default, and is taken quietly. */
                Exists = false;
                if (_hadTable)
                {
                    LastError = $"{Path} is missing";
                    Debug.LogError($"[whitelist] {Path} is missing; keeping the old list ({Current.Count} players)");
                    return false;
                }
                LastError = null;
                Swap(Whitelist.Empty());
                return true;
            }
            Exists = true;
            string text;
            try
            {
                text = File.ReadAllText(Path, System.Text.Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                LastError = $"{Path}: {e.Message}";
                Debug.LogError($"[whitelist] cannot read {LastError}; keeping the old list ({Current.Count} players)");
                return false;
            }
            if (!Whitelist.TryParse(text, out var parsed, out var error))
            {
                LastError = $"{Path}: {error}";
                Debug.LogError($"[whitelist] {LastError}; keeping the old list ({Current.Count} players)");
                return false;
            }
            LastError = null;
            // Only a successful parse arms the missing-file guard, so a file that never parsed can
            // still vanish quietly.
            _hadTable = true;
            Swap(parsed);
            return true;
        }

        /// <summary>Reloads when the file changed, at most once every
        /// <see cref="PollSeconds"/>. The stamp guard makes this loop-safe:
        /// nothing here writes through the watched file.</summary>
        public bool Poll(double now)
        {
            // Calls made before the interval has passed cost nothing. The interval counts from the
            // last check, not the last reload.
            if (now < _nextPoll) return false;
            _nextPoll = now + PollSeconds;
            // Until the first look the stamp is unset, so that first look always loads.
            if (_stamp.Item1 != long.MinValue)
            {
                var stamp = Stamp(Path);
                // Both the write time and the length must match for the check to skip. A same-tick
                // rewrite that changes the length is still seen.
                if (stamp.Item1 == _stamp.Item1 && stamp.Item2 == _stamp.Item2) return false;
            }
            /* A refused read is retried at the next stamp, the same as a
             * missing one. */
            return Load() && LastError == null;
        }

        /// <summary>Writes the file atomically and puts the list in
        /// force; <see cref="Poll"/> then sees exactly what was
        /// written.</summary>
        public bool Save(Whitelist list, out string error)
        {
            if (list == null) throw new ArgumentNullException(nameof(list));
            if (!WireFiles.WriteAtomic(Path, list.ToJson(), out error)) return false;
            // Stamping the file just written keeps the next Poll from reloading what this save
            // produced.
            _stamp = Stamp(Path);
            Exists = true;
            LastError = null;
            _hadTable = true;
            Swap(list);
            return true;
        }

        private void Swap(Whitelist list)
        {
            Current = list;
            // Current is set before handlers run. A throwing subscriber is logged, and Load or
            // Save still report success.
            try { Changed?.Invoke(list); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>(last write in UTC ticks, length), or a length of
        /// <c>-1</c> when there is no file.</summary>
        private static (long Ticks, long Length) Stamp(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // A missing file gets ticks 0, not the unset long.MinValue, so later polls compare
                // stamps normally.
                return info.Exists ? (info.LastWriteTimeUtc.Ticks, info.Length) : (0L, -1L);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is NotSupportedException)
            {
                return (0L, -1L);
            }
        }
    }
}
