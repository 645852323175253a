using System;
using System.Collections;
using UnityEngine;

namespace Story
{
    /// <summary>Fades to a colour, or fades back in from one. Black for a blackscreen, white for a flash.</summary>
    [Serializable]
    [StoryMenu("Screen/Fade")]
    public class FadeAction : StoryAction
    {
        public enum To { Black, Clear }

        public To to = To.Black;
        [Tooltip("Colour of the fade. Black for a blackscreen, white for a flash.")]
        public Color color = Color.black;
        [Min(0f)]
        public float duration = 1f;

        public override IEnumerator Run(StoryContext ctx)
        {
            ScreenOverlay overlay = ScreenOverlay.Instance;

            // Leaving a blackscreen up must never freeze the game, so a skip puts the screen back.
            if (to == To.Black) ctx.OnCancel("fade", () => { if (overlay != null) overlay.Fade(color, 0f, 0.3f); });
            else ctx.ClearOnCancel("fade");

            // Alpha 1 covers the screen and 0 clears it. Fade-in uses this colour too, so it
            // should match the colour faded out to.
            yield return overlay.Fade(color, to == To.Black ? 1f : 0f, duration);
        }

        public override string Describe() => to == To.Black ? $"Fade to black ({duration}s)" : $"Fade in ({duration}s)";
    }
}
