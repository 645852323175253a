using UnityEngine;

namespace Core
{
    /// <summary>
    /// Easing towards a target at a rate that does not depend on the frame rate: `speed` is how many
    /// times a second the gap closes by about two thirds.
    /// </summary>
    public static class Smooth
    {
        /// <summary> How much of the way to go this frame, for a Lerp. </summary>
        public static float Factor(float speed, float dt)
        {
            if (speed <= 0f || dt <= 0f) return 0f;
            return 1f - Mathf.Exp(-speed * dt);
        }

        public static float Damp(float current, float target, float speed, float dt)
        {
            return Mathf.Lerp(current, target, Factor(speed, dt));
        }

        public static Vector2 Damp(Vector2 current, Vector2 target, float speed, float dt)
        {
            return Vector2.Lerp(current, target, Factor(speed, dt));
        }

        public static Vector3 Damp(Vector3 current, Vector3 target, float speed, float dt)
        {
            return Vector3.Lerp(current, target, Factor(speed, dt));
        }

        public static Quaternion Damp(Quaternion current, Quaternion target, float speed, float dt)
        {
            return Quaternion.Slerp(current, target, Factor(speed, dt));
        }
    }
}
