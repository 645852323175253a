using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The player's preferences this client owns.
    /// </summary>
    internal static class GameSettings
    {
        /// <summary>
        /// Notes on or off, 0/1 (1 until set).
        /// </summary>
        public const string NotesPref = "Setting.Notes";

        /// <summary> Reads the stored preferences back into the game. </summary>
        public static void Restore()
        {
            // A missing key reads as 1, so notes stay on until turned off. Any stored value other
            // than 1 means off.
            Pen.Notes = PlayerPrefs.GetInt(NotesPref, 1) == 1;
        }
    }
}
