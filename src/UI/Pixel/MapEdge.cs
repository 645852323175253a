using System;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>A dashed line between places on the map: a vine, a caravan's road.</summary>
    public static class MapEdge
    {
        /// <summary>Dash and gap, in screen pixels.</summary>
        const int DashOn = 4, DashOff = 3;

        /// <summary>
        /// Inks the world line <paramref name="edge"/> dashed, each point taken to the screen by
        /// <paramref name="screenOf"/>; pixels <paramref name="inside"/> refuses are left out. The
        /// dashes run on across the line's bends.
        /// </summary>
        public static void Dash(PixelPaint p, Vector2[] edge, Func<Vector2, Vector2> screenOf, Func<Vector2, bool> inside)
        {
            if (edge == null || edge.Length < 2)
                return;
            int step = 0;
            Vector2 from = screenOf(edge[0]);
            for (int i = 1; i < edge.Length; i++)
            {
                Vector2 to = screenOf(edge[i]);
                float length = Vector2.Distance(from, to);
                int count = Mathf.Max(1, Mathf.CeilToInt(length));
                for (int k = 0; k < count; k++, step++)
                {
                    if (step % (DashOn + DashOff) >= DashOn)
                        continue;
                    Vector2 at = Vector2.Lerp(from, to, k / (float)count);
                    if (inside != null && !inside(at))
                        continue;
                    p.Set(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y), MapInk.InkLight);
                }
                from = to;
            }
        }
    }
}
