using System;
using System.Collections;
using UnityEngine;

namespace Story {
    // Set the zoom, hold the action for a beat so it can play out, then leave
    // the zoom where it was put.
    [Serializable]
    [StoryMenu("Camera/Zoom")]
    public class ZoomAction : StoryAction {
        [Tooltip("1 is the normal view, 2 is twice as close, 0.5 twice as far.")]
        [Min(0.05f)]
        public float zoom = 1.5f;

        [Tooltip("How fast it eases there. 0 = the camera's normal smoothing.")]
        [Min(0f)]
        public float speed;

        [Tooltip("Seconds to wait before going on, so the zoom can play out.")]
        [Min(0f)]
        public float wait;

        public override IEnumerator Run(StoryContext ctx) {
            if (StoryCamera.Rig == null) {
                yield break;
            }
            // A speed of 0 becomes -1, which leaves the easing to the camera.
            StoryCamera.Rig.SetZoom(zoom, speed > 0f ? speed : -1f);

            // skipping must not strand the camera wherever it had got to
            ctx.OnCancel("camera zoom", () => {
                if (StoryCamera.Rig != null) {
                    StoryCamera.Rig.SetZoom(1f);
                }
            });

            // Without a wait, the story goes on while the zoom is still easing.
            if (wait > 0f) {
                yield return new WaitForSeconds(wait);
            }
        }

        public override string Describe() {
            return $"Zoom x{zoom}";
        }
    }
}
