using UnityEngine;
using Core;

namespace UI.Pixel
{
    /// <summary>
    /// The language key, anywhere in the game: one press walks Loc.Languages
    /// on to the next language and shows its name as a notice.
    /// </summary>
    public sealed class LanguageKey : MonoBehaviour
    {
        private static LanguageKey _instance;

        /// <summary>
        /// Clear the static before scenes load, so a reference left from an earlier play session
        /// cannot stop Appear from creating the key.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Appear()
        {
            // At most one key object, and none when headless.
            if (Headless.Active || _instance != null)
            {
                return;
            }

            var go = new GameObject("Language Key");
            // Kept across scene loads, so the key works in every scene.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LanguageKey>();
        }

        void Update()
        {
            KeyCode key = Controls.Key(Control.Language);
            bool pressed = (key != KeyCode.None && Input.GetKeyDown(key)) || Pad.Down(Controls.PadKey(Control.Language));
            // A held Shift leaves the key alone, unless Shift is the key itself.
            bool reserved = key != KeyCode.LeftShift && key != KeyCode.RightShift
                && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            // Ignore the press while a key is being rebound, text is being typed, the report
            // window is open or the loading screen is up.
            if (!pressed || reserved || PauseMenu.Rebinding || MenuInput.Typing || ReportWindow.IsOpen || LoadingScreen.IsUp)
            {
                return;
            }

            string[] langs = Loc.Languages;
            // With fewer than two languages there is nothing to cycle to.
            if (langs == null || langs.Length < 2)
            {
                return;
            }

            // at is -1 when the current language is not in the list, so the step lands on the
            // first one. With three languages, at 2 wraps to 0.
            int at = System.Array.IndexOf(langs, Loc.Language);
            Loc.Language = langs[(at + 1) % langs.Length];
            LoadingScreen.Notice(Loc.LabelOf(Loc.Language));
        }
    }
}
