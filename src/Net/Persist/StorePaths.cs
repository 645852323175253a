using System.IO;
using System.Text;

namespace Net.Persist
{
    /// <summary>
    /// Where the store keeps things: a folder per world under the data folder, holding world.json,
    /// the gone journal, a characters folder with one file per account, and the backups.
    /// </summary>
    public static class StorePaths
    {
        public static string WorldDir(string dataDir, string world) => Path.Combine(dataDir ?? "", "worlds", FileNameOf(string.IsNullOrEmpty(world) ? "village" : world));

        public static string WorldFile(string worldDir) => Path.Combine(worldDir, "world.json");

        public static string GoneFile(string worldDir) => Path.Combine(worldDir, "gone.json");

        public static string CharactersDir(string worldDir) => Path.Combine(worldDir, "characters");

        public static string BackupsDir(string worldDir) => Path.Combine(worldDir, "backups");

        public static string RecordFile(string worldDir, string account) => Path.Combine(CharactersDir(worldDir), FileNameOf(account) + ".json");

        /// <summary>
        /// A name any file system takes, one to one: letters, digits, '-' and '.' stay, every other
        /// character is written as '_' and its code in four hex digits ("steam:76" gives "steam_003a76").
        /// </summary>
        public static string FileNameOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return "_";
            var s = new StringBuilder(name.Length + 8);
            foreach (char c in name)
            {
                bool plain = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '.';
                if (plain) s.Append(c);
                else s.Append('_').Append(((int)c).ToString("x4"));
            }
            // A name of dots alone would mean the folder itself or its parent.
            if (s.ToString().Trim('.').Length == 0) s.Insert(0, '_');
            return s.ToString();
        }
    }
}
