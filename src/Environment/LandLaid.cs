using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Something a land brush lays: it builds itself from the placement's data.
    /// </summary>
    public abstract class LandLaid : MonoBehaviour
    {
        /// <summary>
        /// Each kind of laid thing reads whichever Data fields it needs.
        /// </summary>
        public abstract void Lay(in Data data);

        /// <summary>
        /// One placement of a brush.
        /// </summary>
        public struct Data
        {
            public Vector2 at;
            public float r;
            public float w;
            public float h;
            public float e;
            public float a;
            public int v;
            public int s;
            public string l;
            public float[] p;
            public float[] q;

            /// The points of the placement's line: `p` holds their count, then x and y of each.
            public int Points(List<Vector2> into)
            {
                // Cleared first, so the list holds only this placement's points.
                into.Clear();
                // p[0] is the count. A null or empty p gives no points.
                var count = p != null && p.Length != 0 ? (int)p[0] : 0;
                // Stops early if p runs short. {2, 0,0, 3,1} gives two points; {3, 0,0, 3,1} still
                // gives only two.
                for (var at = 0; at < count && 2 + at * 2 < p.Length; at++)
                    into.Add(new Vector2(p[1 + at * 2], p[2 + at * 2]));
                return into.Count;
            }
        }
    }
}
