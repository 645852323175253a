using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// A speed boost: a push in the direction of the move input, scaled by the frame.
    /// </summary>
    public static class SpeedCheat
    {
        /// <summary>The push per second.</summary>
        public const float Push = 10f;

        /// <summary>
        /// The velocity change this frame, scaled by the frame so it is the same per second at any frame rate.
        /// Zero when the input is inside the dead zone.
        /// </summary>
        public static Vector2 Step(Vector2 moveInput, float dt) =>
            moveInput.sqrMagnitude > 0.01f ? moveInput.normalized * (Push * dt) : Vector2.zero;
    }
}
