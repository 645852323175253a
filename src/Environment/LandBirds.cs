/*
 * Builds a bird flock from a brush placement. The flock's kind and scare radius come from the
 * variant, its size from the width and height fields, and its resettle behaviour from the seed. It
 * sits at the middle of the line's first two points.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// A bird brush's flock, over a line: centred mid-line, spread half the line's length either way.
    public class LandBirds : LandLaid
    {
        static readonly List<Vector2> Line = new List<Vector2>();

        public override void Lay(in LandLaid.Data data)
        {
            var flock = gameObject.AddComponent<BirdFlock>();
            var where = new System.Random(data.s);
            // Variants 1 to 3 pick a kind; any other value, including 0, gives rooks with the
            // widest scare radius.
            switch (data.v)
            {
                case 1: flock.kind = BirdFlock.Kind.Starlings; flock.scareRadius = 3.5f; break;
                case 2: flock.kind = BirdFlock.Kind.Finches; flock.scareRadius = 2.8f; break;
                case 3: flock.kind = BirdFlock.Kind.Crows; flock.scareRadius = 5f; break;
                default: flock.kind = BirdFlock.Kind.Rooks; flock.scareRadius = 6.5f; break;
            }

            flock.count = Mathf.Clamp(Mathf.RoundToInt(data.w), 1, 30);
            flock.radius = Mathf.Clamp(data.h, 0.5f, 4f);
            // Next(0, 3) yields 0 to 2, so a flock resettles 1 to 3 times. It comes back after 60
            // to 150 seconds, repeatable for the same seed.
            flock.resettles = 1 + where.Next(0, 3);
            flock.comeBackAfter = 60f + (float)where.NextDouble() * 90f;
            flock.scaredBy = BirdFlock.Scare.NearOrLoud;

            var drawn = data;
            // Only the first two points count. For points (0,0) and (6,2) the flock sits at (3,1)
            // with hedge (3,1).
            if (drawn.Points(Line) >= 2)
            {
                transform.position = (Vector3)((Line[0] + Line[1]) * 0.5f);
                flock.hedge = (Line[1] - Line[0]) * 0.5f;
            }
        }
    }
}
