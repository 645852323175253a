/*
 * Motion helpers: a spring that callers advance each frame toward a target, and easing curves that
 * map progress t from 0 to 1.
 */
using UnityEngine;


namespace Games
{
    /// <summary>A damped spring, integrated in four sub-steps per call.</summary>
    public struct Spring
    {
        public float X, V;


        public Spring(float x) { X = x; V = 0f; }


        public void Step(float to, float stiff, float damp, float dt)
        {
            const int n = 4;
            float h = dt / n;
            for (int i = 0; i < n; i++)
            {
                // Velocity is updated before position, so each sub-step moves X with the new
                // velocity.
                V += (stiff * (to - X) - damp * V) * h;
                X += V * h;
            }
        }
    }


    /// <summary>Easing curves. All clamp t to 0..1.</summary>
    public static class Ease
    {
        public static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }


        public static float Out(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t) * (1f - t);
        }


        public static float Back(float t)
        {
            const float o = 1.7f;
            t = Mathf.Clamp01(t) - 1f;
            // With t shifted to -1..0, the curve runs from 0, overshoots past 1, then settles at
            // 1.
            return 1f + t * (t * ((o + 1f) * t + o));
        }
    }
}
