/*
 * Points the shared camera rig at a transform, or gives the view back, then can cut there and hold
 * the story for a set time. Setting a target registers a "camera focus" cancel handler so a
 * skipped scene lets the camera go; clearing the target drops that same handler.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Story {
    // Put the camera on something, or back on the player.
    [Serializable]
    [StoryMenu("Camera/Look At")]
    public class CameraFocusAction : StoryAction {
        [Tooltip("Follows this until told otherwise. Empty = back to the player.")]
        public Transform target;

        [Tooltip("How tightly it follows. 0 = the camera's normal smoothing.")]
        [Min(0f)]
        public float followSpeed;

        [Tooltip("Cut straight there instead of gliding.")]
        public bool snap;

        [Tooltip("Seconds to wait before going on, so the move can play out.")]
        [Min(0f)]
        public float wait;

        /// <summary>
        /// With no rig active the step ends at once and registers nothing.
        /// </summary>
        public override IEnumerator Run(StoryContext ctx) {
            var rig = StoryCamera.Rig;
            if (rig == null) {
                yield break;
            }

            if (target != null) {
                // A followSpeed of 0 goes to the rig as -1, the value the tooltip ties to the
                // camera's normal smoothing.
                rig.SetFocus(target, followSpeed > 0f ? followSpeed : -1f);
                // Release(false) leaves the zoom where it is.
                ctx.OnCancel("camera focus", () => StoryCamera.Release(false));
            } else {
                rig.ClearFocus();
                ctx.ClearOnCancel("camera focus");
            }

            if (snap) {
                rig.Snap();
            }

            if (wait > 0f) {
                yield return new WaitForSeconds(wait);
            }
        }

        public override string Describe() {
            return target != null ? $"Camera on {target.name}" : "Camera on player";
        }

        public override void DrawGizmos(Vector3 owner) {
            if (target == null) {
                return;
            }
            Gizmos.color = Color.white;
            Gizmos.DrawWireCube(target.position, new Vector3(1.6f, 0.9f, 0f));
        }
    }
}
