using UnityEngine;

namespace Story
{
    /// <summary>
    ///     Put on a scene that must start covered: the screen is black from frame one, and is
    ///     uncovered once the loading screen is gone if the opening event has already used up
    ///     its runs.
    /// </summary>
    public class StartBlack : MonoBehaviour
    {
        [Tooltip("Colour the scene starts on.")]
        public Color color = Color.black;

        [Tooltip("Black only while this event has not used up its runs yet - a save from after the " +
                 "opening starts in the world. Empty = always black.")]
        public StoryEvent opening;

        /// <summary>
        /// Starts true, so the first frame without a loading screen counts as the moment it went
        /// away, even when none was shown.
        /// </summary>
        bool _was = true;

        void Start()
        {
            // No road to it - a fade that ramps from 0 would show the scene for the first frames.
            ScreenOverlay.Instance.SetNow(color, 1);
        }

        void Update()
        {
            bool loading = UI.Pixel.LoadingScreen.IsUp;

            if (_was && !loading && opening != null && opening.IsSpent && !opening.IsRunning)
                ScreenOverlay.Instance.SetNow(color, 0); // The opening is over - uncover for good.

            _was = loading;

            // Checked only once. If the opening is not spent yet, the screen stays covered for the
            // opening to uncover itself.
            if (!loading) enabled = false;
        }
    }
}
