using UnityEngine;

namespace Core
{
    /// <summary>
    /// A damped spring pulling a value towards a target: stiffness is how hard it pulls, damping how much of
    /// the swing is taken out (1 settles without overshoot, less rings).
    /// </summary>
    public static class Spring
    {
        /// <summary> The largest step taken at once; a stiff spring over a long frame is stepped in pieces so it stays steady. </summary>
        const float MostTurn = 0.2f;

        public static void Step(ref float value, ref float velocity, float target, float stiffness, float damping, float dt)
        {
            if (dt <= 0f || stiffness <= 0f) return;

            float rate = Mathf.Sqrt(stiffness);
            int steps = Mathf.Clamp(Mathf.CeilToInt(rate * dt / MostTurn), 1, 64);
            float step = dt / steps;
            float drag = 2f * damping * rate;

            for (int i = 0; i < steps; i++)
            {
                velocity += (stiffness * (target - value) - drag * velocity) * step;
                value += velocity * step;
            }
        }

        public static void Step(ref Vector2 value, ref Vector2 velocity, Vector2 target, float stiffness, float damping, float dt)
        {
            Step(ref value.x, ref velocity.x, target.x, stiffness, damping, dt);
            Step(ref value.y, ref velocity.y, target.y, stiffness, damping, dt);
        }
    }
}
