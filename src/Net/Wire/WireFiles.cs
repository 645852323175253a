using System;
using System.IO;
using System.Text;

namespace Net.Wire
{
    /// <summary>
    /// Publishing files safely.
    /// </summary>
    internal static class WireFiles
    {
        /// <summary>
        /// Writes <paramref name="text"/> atomically: to
        /// <c>path.new</c>, then replaces <paramref name="path"/>. A
        /// failure names the file.
        /// </summary>
        public static bool WriteAtomic(string path, string text, out string? error)
        {
            error = null;
            // The temporary file sits beside the target, so the final replace or move stays on one
            // volume.
            var temp = path + ".new";
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The file is written without a byte order mark.
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    try { File.Replace(temp, path, null); }
                    /* Where the platform has no File.Replace, delete and
                     * move instead. */
                    catch (PlatformNotSupportedException)
                    {
                        // Between the delete and the move the target is briefly absent.
                        // WhitelistFile keeps its old list when a file it has loaded goes missing.
                        File.Delete(path);
                        File.Move(temp, path);
                    }
                }
                else File.Move(temp, path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is NotSupportedException)
            {
                error = $"{path}: {e.Message}";
                return false;
            }
        }
    }
}
