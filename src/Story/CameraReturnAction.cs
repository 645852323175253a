/*
 * Releases the story camera to the player, optionally easing the zoom back, and clears the cancel
 * callbacks that other camera actions registered, so a later cancel does not undo them again.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Story
{
    /// <summary>Gives the camera back to the player and, if asked, gets the zoom back too.</summary>
    [Serializable]
    [StoryMenu("Camera/Back To Player")]
    public class CameraReturnAction : StoryAction
    {
        [Tooltip("Also go back to the normal zoom.")]
        public bool resetZoom = true;
        [Tooltip("How fast the zoom eases back. 0 = the camera's normal smoothing.")]
        [Min(0f)]
        public float zoomSpeed;
        [Tooltip("Cut straight back instead of gliding.")]
        public bool snap;
        [Min(0f)]
        public float wait;

        public override IEnumerator Run(StoryContext ctx)
        {
            // A zoomSpeed of 0 is sent as -1, which stands for the camera's normal smoothing per
            // the tooltip.
            StoryCamera.Release(resetZoom, zoomSpeed > 0f ? zoomSpeed : -1f);
            ctx.ClearOnCancel("camera focus");
            // The zoom callback is only cleared when zoom is reset; a zoom left as it is keeps its
            // undo-on-cancel.
            if (resetZoom) ctx.ClearOnCancel("camera zoom");
            if (snap && StoryCamera.Rig != null) StoryCamera.Rig.Snap();
            if (wait > 0f) yield return new WaitForSeconds(wait);
        }

        public override string Describe() => "Camera back to player";
    }
}
