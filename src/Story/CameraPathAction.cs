/*
 * Moves a shared focus point from a start position through each non-null waypoint in order, with
 * the camera rig trailing it through SetFocus. Run registers a cancel callback under "camera
 * focus" that releases the camera, then advances the point by Time.deltaTime each frame. Length
 * gives the whole route's distance, which Speed uses to shape the ease over the full path rather
 * than per leg. Only with returnToPlayer set does the action release the camera and clear that
 * callback itself; otherwise both stay after it ends.
 */
using System;
using System.Collections;
using Camera;
using UnityEngine;

namespace Story
{
    /// <summary>
    /// Hands the camera to a point that is walked along a path to the last waypoint. Where Focus on
    /// Object makes the camera jump straight to a target, this is for the camera itself moving for a
    /// while, then either holding there or going back to the player.
    ///
    /// The point is driven with <see cref="CameraMovement.SetFocus"/> and given its own ease, so the
    /// camera trails it cleanly. It does not wait for the camera to settle - it is moving by design.
    /// </summary>
    [Serializable]
    [StoryMenu("Camera/Move Along Path")]
    public class CameraPathAction : StoryAction
    {
        [Tooltip("Points the camera travels through, in order.")]
        public Transform[] waypoints = new Transform[0];
        [Tooltip("Units per second along the path.")]
        [Min(0.1f)]
        public float speed = 4f;
        [Tooltip("Eases in at the start and out at the end instead of a constant speed.")]
        public bool ease = true;
        [Tooltip("Seconds to hold on the last point before going on.")]
        [Min(0f)]
        public float holdAtEnd;
        [Tooltip("Hands the camera back to the player once done. Off = it stays on the last point until another camera action moves it.")]
        public bool returnToPlayer;
        [Tooltip("Starts from wherever the camera is now. Off = cuts to the first waypoint first.")]
        public bool fromCurrentView = true;
        [Tooltip("How tightly the camera sticks to the moving point. High = exact, low = floaty.")]
        [Min(0.1f)]
        public float followSpeed = 12f;

        public override IEnumerator Run(StoryContext ctx)
        {
            CameraMovement rig = StoryCamera.Rig;
            // With no rig or no waypoints it ends at once, before touching the point or
            // registering any cancel callback.
            if (rig == null || waypoints.Length == 0) yield break;

            Transform point = StoryCamera.Point;
            // A null first waypoint falls back to the current view even when fromCurrentView is
            // off.
            Vector2 start = fromCurrentView || waypoints[0] == null
                ? StoryCamera.Where
                : (Vector2)waypoints[0].position;
            point.position = start;

            rig.SetFocus(point, followSpeed);
            ctx.OnCancel("camera focus", delegate { StoryCamera.Release(false); });
            // Snap is only needed when the start is the first waypoint rather than the current
            // view.
            if (!fromCurrentView) rig.Snap();

            Vector2 from = start;
            // Measured from the actual start, so with fromCurrentView the first leg runs from the
            // camera's view: start (0,0), waypoints (3,4) and (3,10) give 5 + 6 = 11.
            float total = Length(from);
            float travelled = 0f;

            foreach (Transform waypoint in waypoints)
            {
                if (waypoint == null) continue;
                Vector2 to = waypoint.position;
                // A zero-length leg, where a waypoint sits on the previous point, never enters the
                // loop, so along / leg is never 0 / 0.
                float leg = Vector2.Distance(from, to);
                float along = 0f;
                while (along < leg)
                {
                    if (ctx.Cancelled) yield break;
                    // Speed gets the distance covered over the whole route, so the ease spans all
                    // legs together.
                    along += Speed(travelled + along, total) * Time.deltaTime;
                    // The last step can overshoot leg; the clamp lands the point exactly on the
                    // waypoint.
                    point.position = Vector2.Lerp(from, to, Mathf.Clamp01(along / leg));
                    yield return null;
                }
                travelled += leg;
                from = to;
            }

            if (holdAtEnd > 0f) yield return new WaitForSeconds(holdAtEnd);
            if (returnToPlayer)
            {
                StoryCamera.Release(false);
                ctx.ClearOnCancel("camera focus");
            }
        }

        private float Speed(float travelled, float total)
        {
            // With no ease, or a route of almost no length, it keeps constant speed and avoids
            // dividing by total.
            if (!ease || total <= 0.0001f) return speed;
            float t = Mathf.Clamp01(travelled / total);
            // Sin(t * PI) is 0 at both ends and 1 halfway, so with speed 4 the point moves at 1 at
            // the start, 4 at the middle and back toward 1 at the end; it never reaches zero.
            return speed * Mathf.Lerp(0.25f, 1f, Mathf.Sin(t * Mathf.PI));
        }

        /// <summary>
        /// Skips null waypoints exactly as Run does, so total matches the distance actually walked.
        /// </summary>
        private float Length(Vector2 start)
        {
            float length = 0f;
            Vector2 previous = start;
            foreach (Transform waypoint in waypoints)
            {
                if (waypoint == null) continue;
                length += Vector2.Distance(previous, waypoint.position);
                previous = waypoint.position;
            }
            return length;
        }

        /// <summary>
        /// The count includes null entries, which Run skips.
        /// </summary>
        public override string Describe() => $"Camera path, {waypoints.Length} points";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.white;
            Transform prev = null;
            foreach (Transform waypoint in waypoints)
            {
                if (waypoint == null) continue;
                if (prev != null) Gizmos.DrawLine(prev.position, waypoint.position);
                Gizmos.DrawWireCube(waypoint.position, new Vector3(0.4f, 0.4f, 0f));
                prev = waypoint;
            }
        }
    }
}
