using System.Collections.Generic;

namespace UI.Pixel
{
    /// <summary>
    /// The rows of the pause menu as plain data, in display order, independent of any view.
    /// </summary>
    public static class PauseItems
    {
        public const string ResumeText = "Resume";
        public const string PhotoText = "Photo mode";
        public const string DiaryText = "The diary";
        public const string SettingsText = "Settings";
        public const string ReportText = "Report a problem";
        public const string MainMenuText = "Main menu";
        public const string LeaveText = "Leave";
        public const string QuitText = "Quit the game";

        /// <summary>
        /// Builds the menu's rows in place, in the one order they are shown in: Resume first; then Photo, Diary,
        /// Settings and Report; then the modes, sorted by their order with ties kept in the order they were given;
        /// then Leave (in a session) or Main menu; Quit last.
        /// </summary>
        public static void Build(List<PauseItem> into, bool inSession, IReadOnlyList<Modes.MenuEntry> modeEntries)
        {
            // Clearing first lets the same list be rebuilt without duplicating rows.
            into.Clear();
            into.Add(Line(PauseAction.Resume, ResumeText));
            into.Add(Line(PauseAction.Photo, PhotoText));
            into.Add(Line(PauseAction.Diary, DiaryText));
            into.Add(Line(PauseAction.Settings, SettingsText));
            into.Add(Line(PauseAction.Report, ReportText));

            // Entry.Order, ties by registration: a stable insertion sort, ties come back in the order they went in.
            if (modeEntries != null)
            {
                // Sorting a copy leaves the caller's modeEntries in their given order.
                List<Modes.MenuEntry> ordered = new List<Modes.MenuEntry>(modeEntries.Count);
                foreach (Modes.MenuEntry entry in modeEntries)
                {
                    // Nulls are dropped before sorting so the comparison never reads Order from a
                    // null entry.
                    if (entry != null) ordered.Add(entry);
                }

                for (int i = 1; i < ordered.Count; i++)
                {
                    Modes.MenuEntry moving = ordered[i];
                    int hole = i - 1;
                    // The strict greater-than is what keeps ties in order: an equal Order stops
                    // the shift. For orders 2, 1, 2 the result is 1, then the first 2, then the
                    // second 2.
                    while (hole >= 0 && ordered[hole].Order > moving.Order)
                    {
                        ordered[hole + 1] = ordered[hole];
                        hole--;
                    }
                    ordered[hole + 1] = moving;
                }

                foreach (Modes.MenuEntry entry in ordered)
                {
                    into.Add(new PauseItem { Action = PauseAction.Mode, Label = entry.Label, Entry = entry });
                }
            }

            // Exactly one of Leave and Main menu is ever present.
            into.Add(inSession ? Line(PauseAction.Leave, LeaveText) : Line(PauseAction.MainMenu, MainMenuText));
            into.Add(Line(PauseAction.Quit, QuitText));
        }

        /// <summary>
        /// The entry a chosen action lives at, or -1: found by the action rather than a number so an entry
        /// added above it changes no caller.
        /// </summary>
        public static int IndexOf(List<PauseItem> items, PauseAction action)
        {
            for (int index = 0; index < items.Count; index++)
            {
                // The first match wins. All mode rows share PauseAction.Mode, so looking up Mode
                // gives only the first mode row.
                if (items[index].Action == action) return index;
            }

            return -1;
        }

        private static PauseItem Line(PauseAction action, string label) => new PauseItem { Action = action, Label = label };
    }
}
