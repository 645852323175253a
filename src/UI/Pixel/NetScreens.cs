using Dialogue;
using Net;
using Net.Chat;
using Net.Session;
using UI.Pixel;
using UnityEngine;
using Core;

namespace UI.Pixel
{
    // The session layer's screens: one holder, created once the link is live and a local player exists.
    public static class NetScreens
    {
        public const KeyCode ChatKey = KeyCode.Return;
        public const KeyCode ChatKeyPad = KeyCode.KeypadEnter;
        public const KeyCode SlashKey = KeyCode.Slash;        // opens the chat already waiting for a command
        public const KeyCode PlayersKey = KeyCode.P;
        public const KeyCode ConsoleKey = KeyCode.F10;
        public const KeyCode ConsoleKeyToo = KeyCode.BackQuote;
        /// <summary>
        /// -10 keeps Busy false from the first frame: frameCount + 10 is always more than 1.
        /// </summary>
        private static int _closedAt = -10;

        private static GameObject _holder;

        /// <summary>
        /// Runs before each play session's first scene, so statics start fresh even when the domain
        /// is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _closedAt = -10; _holder = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            // Removing the handler first keeps it registered once if Hook runs again.
            ChatNet.LiveChanged -= OnLive;
            ChatNet.LiveChanged += OnLive;
        }

        private static void OnLive(bool live)
        {
            // Every change tears down the old holder, so going offline leaves none and going live
            // again builds fresh screens.
            if (_holder != null) Object.Destroy(_holder);
            _holder = null;
            // No screens headless or without a local player.
            if (!live || Headless.Active || !Authority.HasLocalPlayer) return;
            _holder = new GameObject("Session Screens");
            // The holder outlives scene loads; only OnLive destroys it.
            Object.DontDestroyOnLoad(_holder);
            _holder.AddComponent<ChatBox>();
            _holder.AddComponent<PlayerList>();
            _holder.AddComponent<GmConsole>();
            _holder.AddComponent<NetPip>();
            _holder.AddComponent<ArenaOverlay>();
        }

        // True while a modal is up or a screen closed within the last frame, so the Escape that closes a screen
        // cannot open the menu behind it as well.
        public static bool Busy => !Modal.WorldFree || Time.frameCount - _closedAt <= 1;
        internal static void Closed() => _closedAt = Time.frameCount;

        // True when nothing owns the screen and the world keeps running.
        internal static bool WorldFree => !Busy && !Controls.Blocked && !PauseMenu.IsOpen && !Journal.IsOpen && !MapScreen.IsOpen && !PixelGameHost.IsOpen && !Lockpicking.IsOpen && !PhotoMode.IsOpen && !ReportWindow.IsOpen
            && !LoadingScreen.IsUp && !MainMenu.IsUp && !DialogueManager.InConversation;

        // True when the HUD is up and no full screen covers it.
        internal static bool HudShown => !Journal.IsOpen && !MapScreen.IsOpen && !PixelGameHost.IsOpen && !Lockpicking.IsOpen && !PhotoMode.IsOpen && !LoadingScreen.IsUp
            && !MainMenu.IsUp && !ReportWindow.IsOpen;

        // A press counts only when no game control is bound to the same button or key.
        internal static bool Pressed(PadBind bind)
        {
            if (!Pad.Down(bind)) return false;
            foreach (var c in Controls.All)
            {
                var claimed = Controls.PadKey(c);
                // A pad bind conflicts only when button, shift and alt all match.
                if (claimed.Button == bind.Button && claimed.Shift == bind.Shift && claimed.Alt == bind.Alt)
                    return false;
            }
            return true;
        }
        internal static bool Pressed(KeyCode key)
        {
            if (!Input.GetKeyDown(key)) return false;
            foreach (var c in Controls.All)
                if (Controls.Key(c) == key) return false;
            return true;
        }

        // The players list's cap: the pad's while a pad is in use, otherwise the key.
        internal static string PlayersCap => MenuInput.Pad ? Pad.Cap(PlayersPad) : "P";

        public static readonly PadBind PlayersPad = new PadBind(PadButton.Select, false, true);

        // The session entries of the pause menu.
        public static void AddPauseEntries(System.Collections.Generic.List<Modes.MenuEntry> into)
        {
            if (into == null) return;
            FactionScreen.AddPauseEntry(into);
            into.Add(new Modes.MenuEntry { Label = "Players", Order = 50, Enabled = () => PlayerList.CanOpen,
                Chosen = () => PlayerList.Open() });
            into.Add(new Modes.MenuEntry { Label = "Say something", Order = 51, Enabled = () => ChatBox.CanOpen,
                Chosen = () => ChatBox.Open(null) });
            into.Add(new Modes.MenuEntry { Label = "GM console", Order = 52, Enabled = () => GmConsole.CanOpen,
                Chosen = () => GmConsole.Open() });
            // The join code is read when the entries are built, and that copy is what gets put on
            // the clipboard.
            string code = SessionControl.Impl?.JoinCode;
            if (!string.IsNullOrEmpty(code)) into.Add(new Modes.MenuEntry { Label = "Copy the join code",
                Order = 53, Chosen = () => CopyCode(code) });
        }

        internal static void CopyCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            // The system clipboard.
            GUIUtility.systemCopyBuffer = code;
            LoadingScreen.Notice(Loc.F("Join code {0} copied.", code));
        }
    }
}
