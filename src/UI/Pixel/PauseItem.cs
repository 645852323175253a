namespace UI.Pixel
{
    /// <summary>What a row of the pause menu does when chosen.</summary>
    public enum PauseAction
    {
        Resume,
        Photo,
        Diary,
        Settings,
        Report,
        Mode,
        Leave,
        MainMenu,
        Quit
    }

    /// <summary>One row of the pause menu: its action, its words, and for a mode's row the entry it runs.</summary>
    public sealed class PauseItem
    {
        public PauseAction Action;
        public string Label;
        public Modes.MenuEntry Entry;
    }
}
