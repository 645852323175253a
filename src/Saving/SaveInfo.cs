using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Saving
{
    /// <summary>What the save list and the load screen read: where, when, how far along. Stored in info.json beside
    /// the world.</summary>
    public sealed class SaveInfo
    {
        public string Slot;
        public string Kind;             // "manual", "auto" or "rest"
        public string Scene;
        public string ScenePath;
        public string Place;            // the named zone the player was in
        public string Quest;            // the quest they are on
        public string Stage;            // where in that quest they stood
        public string Clock;
        public string Entry;            // one sentence of how the game left off
        public DateTime SavedAt;
        public int Day;
        public int Version;
        public double PlayTime;
        public string Folder;

        /// <summary>
        /// Derived even when no picture was written, because the picture is optional; check that
        /// the file exists before reading it.
        /// </summary>
        public string Picture => Path.Combine(Folder, Saves.PictureFile);
        public bool Auto => Kind == Saves.AutoKind;
        public bool Rest => Kind == Saves.RestKind;

        public JObject ToJson()
        {
            return new JObject
            {
                ["slot"] = Slot,
                ["kind"] = Kind,
                ["scene"] = Scene,
                ["scenePath"] = ScenePath,
                ["place"] = Place,
                ["quest"] = Quest,
                ["stage"] = Stage,
                ["clock"] = Clock,
                ["entry"] = Entry,
                ["day"] = Day,
                ["version"] = Version,
                ["playTime"] = Math.Round(PlayTime, 1),
                ["savedAt"] = SavedAt.ToString("o", CultureInfo.InvariantCulture),
            };
        }

        public static SaveInfo FromJson(JObject o, string folder)
        {
            DateTime when;
            // A missing or unreadable date leaves the default DateTime, so such a save sorts
            // behind every save with a readable date.
            DateTime.TryParse((string)o["savedAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when);
            return new SaveInfo
            {
                Slot = (string)o["slot"],
                Kind = (string)o["kind"],
                Scene = (string)o["scene"],
                ScenePath = (string)o["scenePath"],
                Place = (string)o["place"],
                Quest = (string)o["quest"],
                Stage = (string)o["stage"],
                Clock = (string)o["clock"],
                Entry = (string)o["entry"],
                Day = (int?)o["day"] ?? 0,
                Version = (int?)o["version"] ?? 0,
                PlayTime = (double?)o["playTime"] ?? 0,
                SavedAt = when.ToLocalTime(),
                Folder = folder,
            };
        }
    }
}
