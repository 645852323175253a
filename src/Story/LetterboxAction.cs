using System;
using System.Collections;

namespace Story
{
    /// <summary>The thin black bars at the top and bottom of a shot. On for a cutscene, off again after.</summary>
    [Serializable]
    [StoryMenu("Screen/Cinematic Bars")]
    public class LetterboxAction : StoryAction
    {
        public bool show = true;
        [UnityEngine.Tooltip("Height of each bar as a fraction of the screen.")]
        [UnityEngine.Range(0.02f, 0.3f)]
        public float size = 0.12f;
        [UnityEngine.Min(0f)]
        public float duration = 0.6f;

        public override IEnumerator Run(StoryContext ctx)
        {
            ScreenOverlay overlay = ScreenOverlay.Instance;

            // Never leaves the bars up once the dialogue stops, or the whole game plays squashed.
            if (show) ctx.OnCancel("bars", () => { if (overlay != null) overlay.Letterbox(0f, 0.3f); });
            else ctx.ClearOnCancel("bars");

            // A size of 0 hides the bars. A skip instead shrinks them over 0.3s, whatever duration
            // is set.
            yield return overlay.Letterbox(show ? size : 0f, duration);
        }

        public override string Describe() => show ? "Cinematic bars in" : "Cinematic bars out";
    }
}
