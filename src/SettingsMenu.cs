/*
 * Holds the combat-control preference key and mirrors PauseMenu's open state.
 */
using UI.Pixel;

public static class SettingsMenu
{
    public const string CombatPref = "Setting.CombatControl";
    
    public static bool IsOpen => PauseMenu.IsOpen;
}
