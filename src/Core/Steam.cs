/*
 * Wraps every contact with Steam behind one persistent object that is created before the first
 * scene loads. Awake may relaunch the game through Steam, then starts the API, Steam Input, the
 * keyboard-dismiss callback and the invite hook. Update pumps callbacks each frame, and OnDestroy
 * shuts everything down. The static wrappers check Ready first and return a neutral value when it
 * is false: null, 0, -1 or false.
 */
using System;
using System.Runtime.InteropServices;
using Modes;
using Steamworks;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Core
{
    using Environment = System.Environment;
    // The game's only contact with Steam: overlay, invite join, achievements, deck flag,
    // on-screen keyboard. Every call landed before SteamAPI.Init gives nothing, so the
    // game runs the same without a client: off a store, on a debug build.
    public class Steam : MonoBehaviour
    {
        public const uint AppId = 0; // the game's Steam app id

        /// <summary>
        /// Set only from SteamAPI.Init in Awake. Cleared in OnDestroy and in ResetStatics.
        /// </summary>
        public static bool Ready { get; private set; }
        static Steam _instance;

        /// <summary>
        /// Runs before Begin's BeforeSceneLoad hook, so a play session that keeps statics starts
        /// with no instance and no flags.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Ready = false;
            _input = false;
            _recording = false;
            _instance = null;
            KeyboardUp = false;
            KeyboardClosed = null;
        }

        /// <summary>
        /// Begin makes no second object while the current one is alive.
        /// </summary>
        public static void Wake() => Begin();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            if (Headless.Active) return;
            if (_instance != null) return;
            var go = new GameObject("Steam");
            // The object survives scene changes, so callbacks keep being pumped.
            DontDestroyOnLoad(go);
            go.AddComponent<Steam>();
        }

        void Awake()
        {
            _instance = this;

            try
            {
                var args = Environment.GetCommandLineArgs();
                // This is checked only in player release builds without -record or -bench. When
                // Steam reports that it will relaunch the game itself, this process quits.
                if (!Application.isEditor && !Debug.isDebugBuild
                    && Array.IndexOf(args, "-record") < 0 && Array.IndexOf(args, "-bench") < 0
                    && SteamAPI.RestartAppIfNecessary(new AppId_t(AppId)))
                {
                    Debug.Log("Steam: started outside Steam, quitting so Steam starts it again (steam_appid.txt beside the exe stops this)");
                    Application.Quit();
                    return;
                }

                Ready = SteamAPI.Init();
                if (Ready)
                {
                    // Passing false leaves the input frame to be run by SteamAPI.RunCallbacks.
                    _input = SteamInput.Init(false);
                    // Kept in a field so that OnDestroy can dispose it.
                    _dismissed = Callback<FloatingGamepadTextInputDismissed_t>.Create(_ => Dismissed());
                    Invite.Hook();
                }
            }
            catch (DllNotFoundException e)
            {
                // A missing native library leaves Ready false instead of stopping the game. Other
                // exceptions are not caught here.
                Debug.LogWarning("Steam: steam_api not found - " + e.Message);
            }

            if (!Ready) Debug.Log("Steam: no client running, going on without it");
        }

        void Update()
        {
            // Dismiss and invite callbacks are delivered from here, on the main thread.
            if (Ready) SteamAPI.RunCallbacks();
        }

        void OnDestroy()
        {
            // Only the live instance with a started API tears down: voice first, then input, and
            // the API last.
            if (_instance != this || !Ready) return;
            _dismissed?.Dispose();
            _dismissed = null;
            if (_recording) SteamUser.StopVoiceRecording();
            _recording = false;
            if (_input) SteamInput.Shutdown();
            _input = false;
            SteamAPI.Shutdown();
            Ready = false;
        }

        static bool _input;
        Callback<FloatingGamepadTextInputDismissed_t> _dismissed;

        public static bool OnDeck => Ready && SteamUtils.IsSteamRunningOnSteamDeck();

        /// <summary>The game language Steam is set to, or null without Steam.</summary>
        public static string Language => Ready ? SteamApps.GetCurrentGameLanguage() : null;

        public static void Unlock(string id)
        {
            // When the achievement already reads as done, nothing is written. Otherwise it is set
            // and StoreStats uploads it.
            if (!Ready || SteamUserStats.GetAchievement(id, out var done) && done) return;
            SteamUserStats.SetAchievement(id);
            SteamUserStats.StoreStats();
        }

        /// <summary>A statistic on the server, 0 without Steam or when there is none yet.</summary>
        public static int StatOf(string id) => Ready && SteamUserStats.GetStat(id, out var v) ? v : 0;

        /// <summary>Writes a statistic up to the server.</summary>
        public static void Stat(string id, int value)
        {
            if (!Ready) return;
            SteamUserStats.SetStat(id, value);
            SteamUserStats.StoreStats();
        }

        static bool _recording;

        public static void Recording(bool on)
        {
            // A repeated request for the current state does nothing, so start and stop are never
            // doubled.
            if (!Ready || on == _recording) return;
            _recording = on;
            if (on) SteamUser.StartVoiceRecording();
            else SteamUser.StopVoiceRecording();
            Debug.Log("Steam: voice recording " + (on ? "on" : "off") + (on ? ", optimal rate " + SteamUser.GetVoiceOptimalSampleRate() + " Hz" : ""));
        }

        static EVoiceResult _lastVoice;
        /// <summary>
        /// Strips the enum prefix: k_EVoiceResultNoData reads as "NoData".
        /// </summary>
        public static string LastVoice => _lastVoice.ToString().Replace("k_EVoiceResult", "");

        // Why GetVoice last came back without data, or null when it reads as working.
        public static string VoiceTrouble { get; private set; }

        /// <summary>Takes one packet off the microphone. Returns bytes taken, 0 when there is none yet,
        /// -1 when it failed.</summary>
        public static int TakeVoice(byte[] into)
        {
            if (!Ready) return -1;
            // Requests compressed data, capped at the buffer's length.
            var r = SteamUser.GetVoice(true, into, (uint)into.Length, out var wrote);
            // Acts only when the result changes, so a lasting failure is logged once and not every
            // frame.
            if (r != _lastVoice)
            {
                _lastVoice = r;
                var benign = r == EVoiceResult.k_EVoiceResultOK || r == EVoiceResult.k_EVoiceResultNoData;
                VoiceTrouble = benign ? null : r.ToString().Replace("k_EVoiceResult", "");
                if (!benign) Debug.Log("Steam: GetVoice " + r);
            }
            // OK gives the byte count and NotRecording gives -1. NoData and every other result
            // give 0.
            return r == EVoiceResult.k_EVoiceResultOK ? (int)wrote
                : r == EVoiceResult.k_EVoiceResultNotRecording ? -1 : 0;
        }

        /// <summary>
        /// Makes a decompression failure warn once per run; a buffer that is too small does not
        /// count.
        /// </summary>
        static bool _openFailed;

        /// <summary>Decompresses one received packet for playback at <paramref name="rate"/>. Returns
        /// bytes written; when <paramref name="into"/> is too small, the size it needs comes back in
        /// <paramref name="needed"/>.</summary>
        public static int OpenVoice(byte[] compressed, int count, byte[] into, int rate, out int needed)
        {
            needed = 0;
            if (!Ready || count <= 0) return 0;
            var r = SteamUser.DecompressVoice(compressed, (uint)count, into, (uint)into.Length, out var wrote, (uint)rate);
            // The required size comes back in wrote, so the caller can grow the buffer and retry.
            if (r == EVoiceResult.k_EVoiceResultBufferTooSmall) needed = (int)wrote;
            else if (r != EVoiceResult.k_EVoiceResultOK && !_openFailed)
            {
                _openFailed = true;
                Debug.LogWarning("Steam: DecompressVoice " + r + " at " + rate + " Hz (output " + AudioSettings.outputSampleRate + " Hz)");
            }
            return r == EVoiceResult.k_EVoiceResultOK ? (int)wrote : 0;
        }

        public static MenuInput.PadKind? PadFamily()
        {
            if (!Ready || !_input) return null;
            // Looks only at gamepad index 0; a zero handle means no controller is there.
            var handle = SteamInput.GetControllerForGamepadIndex(0);
            return handle.m_InputHandle == 0 ? null : FamilyOf(SteamInput.GetInputTypeForHandle(handle));
        }

        /// <summary>
        /// The Steam Controller and the Deck fall into the Xbox family. Any type not listed gives
        /// null.
        /// </summary>
        public static MenuInput.PadKind? FamilyOf(ESteamInputType type)
        {
            switch (type)
            {
                case ESteamInputType.k_ESteamInputType_PS4Controller:
                case ESteamInputType.k_ESteamInputType_PS3Controller:
                case ESteamInputType.k_ESteamInputType_PS5Controller:
                    return MenuInput.PadKind.PlayStation;
                case ESteamInputType.k_ESteamInputType_SwitchJoyConPair:
                case ESteamInputType.k_ESteamInputType_SwitchJoyConSingle:
                case ESteamInputType.k_ESteamInputType_SwitchProController:
                    return MenuInput.PadKind.Nintendo;
                case ESteamInputType.k_ESteamInputType_SteamController:
                case ESteamInputType.k_ESteamInputType_XBox360Controller:
                case ESteamInputType.k_ESteamInputType_XBoxOneController:
                case ESteamInputType.k_ESteamInputType_SteamDeckController:
                    return MenuInput.PadKind.Xbox;
                default:
                    return null;
            }
        }

        public static bool KeyboardUp { get; private set; }
        public static event Action KeyboardClosed;

        /// <summary>Asks for text through the Deck keyboard. False when there is none to show.</summary>
        public static bool Keyboard(RectInt screenBox, bool multiline)
        {
            // Shown only on a Deck or in Big Picture mode.
            if (!Ready || !OnDeck && !SteamUtils.IsSteamInBigPictureMode()) return false;
            var shown = SteamUtils.ShowFloatingGamepadTextInput(
                multiline
                    ? EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeMultipleLines
                    : EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine,
                screenBox.x, screenBox.y, screenBox.width, screenBox.height);
            // The OR keeps an earlier keyboard marked up if this show fails.
            KeyboardUp |= shown;
            return shown;
        }

        /// <summary>Puts the keyboard back down, for input moving off it to something else.</summary>
        public static void KeyboardAway()
        {
            // The flag is cleared even when there was nothing to dismiss.
            if (Ready && KeyboardUp) SteamUtils.DismissFloatingGamepadTextInput();
            KeyboardUp = false;
        }

        /// <summary>
        /// Called from the Steam callback. It clears the flag before notifying listeners, so they
        /// read it as down.
        /// </summary>
        static void Dismissed()
        {
            KeyboardUp = false;
            KeyboardClosed?.Invoke();
        }
    }
}
