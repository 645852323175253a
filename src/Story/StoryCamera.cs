using Camera;
using UnityEngine;

namespace Story {
    // What the scenes and the cutscene actions share: the one camera rig, and
    // a transform to point it at - built the first time it is asked for.
    public static class StoryCamera {
        /// <summary>
        /// Created on first use. Unity's null check also rebuilds it after the object has been
        /// destroyed, such as by a scene unload.
        /// </summary>
        private static Transform _point;

        public static CameraMovement Rig => CameraMovement.Active;

        public static Transform Point {
            get {
                if (_point == null) {
                    _point = new GameObject("Story Camera Point").transform;
                }
                return _point;
            }
        }

        // Let go of whatever the camera was asked for: the current zone's view
        // when there is one, else back on the player, and the zoom back to
        // normal only where asked.
        public static void Release(bool resetZoom, float zoomSpeed = -1f) {
            if (Rig == null) {
                return;
            }
            var zone = Camera.CameraZone.Current;
            // A current camera zone takes over entirely, and resetZoom is ignored.
            if (zone != null) {
                Camera.CameraZone.ApplyCurrent();
                return;
            }
            Rig.ClearFocus();
            if (resetZoom) {
                Rig.SetZoom(1f, zoomSpeed);
            }
        }

        /// <summary>
        /// Returns zero when there is no rig.
        /// </summary>
        public static Vector2 Where => Rig != null ? (Vector2)Rig.transform.position : Vector2.zero;
    }
}
