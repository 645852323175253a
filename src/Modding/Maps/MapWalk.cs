/*
 * Checks how much of a map's ground can be walked on and reached, and finds a walkable point near
 * a given middle. Check tests the centre of every step-sized cell of the ground rectangle with
 * caller-supplied walkable and reached tests. It records the counts and up to 400 unreached cells,
 * and adds problems for low shares and for things that stand out of reach. Start searches outward
 * in rings for the first walkable point.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Maps
{
    public static class MapWalk
    {
        public static Result Check(MapFile map, Rect ground, float step, Func<Vector2, bool> walkable, Func<Vector2, bool> reached)
        {
            Result t = new Result();
            // Steps below 0.25 are raised to 0.25. A 10 by 10 ground at step 1 gives 10 columns by
            // 10 rows, or 100 cells.
            step = Mathf.Max(0.25f, step);
            for (float y = ground.yMin + step * 0.5f; y < ground.yMax; y += step)
                for (float x = ground.xMin + step * 0.5f; x < ground.xMax; x += step)
                {
                    Vector2 p = new Vector2(x, y);
                    t.Cells++;
                    if (!walkable(p)) continue;
                    t.Walkable++;
                    if (reached(p)) t.Reached++;
                    else if (t.Cut.Count < 400) t.Cut.Add(p);
                }
            if (t.Cells > 0 && t.WalkableShare < 0.25f)
                t.Problems.Add(string.Format("only {0}% of the ground can be walked on", Mathf.RoundToInt(t.WalkableShare * 100)));
            // Less than 98% reached is reported: 980 of 1000 passes, while 979 reports 2%.
            if (t.Walkable > 0 && t.ReachedShare < 0.98f)
                t.Problems.Add(string.Format("{0}% of the walkable ground can't be walked to from the middle (marked red)",
                    Mathf.RoundToInt((1 - t.ReachedShare) * 100)));
            foreach (MapThing thing in map.things)
            {
                // Hidden things and props are not tested, and each other thing gets at most one
                // message, for the first test it fails.
                if (thing.off || thing.thing.StartsWith("prop/", StringComparison.Ordinal)) continue;
                Vector2 p = new Vector2(thing.x, thing.y);
                if (!ground.Contains(p)) t.Problems.Add("\"" + thing.id + "\" is outside the ground played on");
                else if (!walkable(p)) t.Problems.Add("\"" + thing.id + "\" stands where nobody can walk");
                else if (!reached(p)) t.Problems.Add("\"" + thing.id + "\" can't be walked to from the middle");
            }
            return t;
        }

        public static Vector2? Start(Vector2 middle, float most, Func<Vector2, bool> walkable)
        {
            if (walkable(middle)) return middle;
            for (float r = 0.5f; r <= most; r += 0.5f)
            {
                // Rings grow by 0.5 up to most, with more points on larger rings (8 at radius 0.5,
                // 12 at radius 2), starting from the +x direction.
                int points = Mathf.Max(8, Mathf.CeilToInt(r * 6f));
                for (int i = 0; i < points; i++)
                {
                    float a = Mathf.PI * 2f * i / points;
                    Vector2 p = middle + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                    if (walkable(p)) return p;
                }
            }
            return null;
        }

        public sealed class Result
        {
            public readonly List<Vector2> Cut = new List<Vector2>();
            public readonly List<string> Problems = new List<string>();
            public int Cells;
            public int Reached;
            public int Walkable;
            /// <summary>
            /// Both shares are 0 when nothing was counted, and Check's guards keep that case from
            /// being reported.
            /// </summary>
            public float ReachedShare => Walkable > 0 ? (float)Reached / Walkable : 0f;
            public float WalkableShare => Cells > 0 ? (float)Walkable / Cells : 0f;
        }
    }
}
