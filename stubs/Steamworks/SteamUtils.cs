// Stand-in for Steamworks.NET's SteamUtils: a desktop client with no overlay, not a Deck, not Big Picture, no on-screen keyboard.
namespace Steamworks
{
    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck() => false;

        public static bool IsSteamInBigPictureMode() => false;

        public static bool IsOverlayEnabled() => false;

        /// <summary>False: there is no keyboard to show, so no dismissal will follow.</summary>
        public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode, int nTextFieldXPosition, int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight) => false;

        public static bool DismissFloatingGamepadTextInput() => false;
    }
}
