using System.Collections.Generic;
using Environment;
using UnityEngine;

namespace Animals
{
    // Gratings and swinging gates are line segments that let us through and not much else. Fowl look
    // up the line, they don't measure it, so they'd stand foot to foot with a gate all evening.
    // A bird bound for the far side asks here first and stops on this one.
    public static class FowlGates
    {
        private static readonly List<Vector4> Lines = new List<Vector4> ();
        /// <summary>
        /// Starts far in the past, so the first call always reads the gates.
        /// </summary>
        private static float _at = -99f;

        public static bool Crosses (Vector2 from, Vector2 to)
        {
            // Gates come and go with the scene, and there are only a handful of them. They are
            // read again at most once every three seconds, in case one has moved.
            if (Time.time - _at > 3f)
            {
                _at = Time.time;
                Lines.Clear ();
                foreach (var gate in SwingingGate.All) if (gate != null) Lines.Add (gate.Gateway);
            }
            foreach (var line in Lines)
            {
                var a = new Vector2 (line.x, line.y);
                var b = new Vector2 (line.z, line.w);
                // Standing right at the gate counts too, so a bird already touching one turns away.
                if (Cross (from, to, a, b) || Near (to, a, b) < 0.07f) return true;
            }
            return false;
        }

        // Do two segments cross?
        private static bool Cross (Vector2 p, Vector2 p2, Vector2 q, Vector2 q2)
        {
            var r = p2 - p;
            var s = q2 - q;
            var d = r.x * s.y - r.y * s.x;
            // Parallel or zero-length segments never count as crossing, even when they lie along
            // each other. The distance check still catches an end point resting on the gate.
            if (Mathf.Abs (d) < 1e-8f) return false;
            var w = q - p;
            // t and u are fractions along each segment. From (0,0) to (2,0) against a gate from
            // (1,-1) to (1,1), both come out at 0.5.
            float t = (w.x * s.y - w.y * s.x) / d, u = (w.x * r.y - w.y * r.x) / d;
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }

        private static float Near (Vector2 p, Vector2 a, Vector2 b)
        {
            var d = b - a;
            float t = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01 (Vector2.Dot (p - a, d) / d.sqrMagnitude) : 0f;
            return Vector2.Distance (p, a + d * t);
        }
    }
}
