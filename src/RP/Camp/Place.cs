using System.Collections.Generic;

namespace RP.Camp
{
    /// <summary>The rectangle a new fire takes up on the ground.</summary>
    public readonly struct Footprint
    {
        public readonly float X, Y, HalfW, HalfD;
        public readonly bool Turned;
        public Footprint(float x, float y, float width, float depth, bool turned = false)
        {
            X = x;
            Y = y;
            // Never less than 0.05 each way, so a zero width still covers 0.1.
            HalfW = System.Math.Max(0.05f, width * 0.5f);
            HalfD = System.Math.Max(0.05f, depth * 0.5f);
            Turned = turned;
        }

        /// <summary>
        /// A turned footprint swaps its width and depth on the ground.
        /// </summary>
        public float HalfX => Turned ? HalfD : HalfW;
        public float HalfY => Turned ? HalfW : HalfD;

        /// <summary>Whether the two rectangles lie on each other, measured edge to edge.</summary>
        public bool Overlaps(Footprint o, float gap = 0f)
        {
            // The comparison is strict, so two 1-wide fires 1 apart only touch and do not overlap.
            // A gap of 0.5 keeps them apart until they are 1.5 apart.
            return System.Math.Abs(X - o.X) < HalfX + o.HalfX + gap
                && System.Math.Abs(Y - o.Y) < HalfY + o.HalfY + gap;
        }

        /// <summary>The middle, then the corners and the middle of each edge.</summary>
        public void Samples(List<(float, float)> into)
        {
            // Nine points in all: the middle, four corners and four edge middles.
            into.Clear();
            float hx = HalfX, hy = HalfY;
            into.Add((X, Y));
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    if (i != 0 || j != 0)
                        into.Add((X + i * hx, Y + j * hy));
        }

        /// <summary>The four corners, going round.</summary>
        public void Corners(List<(float, float)> into)
        {
            into.Clear();
            into.Add((X - HalfX, Y - HalfY));
            into.Add((X + HalfX, Y - HalfY));
            into.Add((X + HalfX, Y + HalfY));
            into.Add((X - HalfX, Y + HalfY));
        }
    }

    /// <summary>The checks that say no to putting a fire somewhere: off the map, under a roof,
    /// in the ward, on the road, in the water, on another fire, on someone else's ground.</summary>
    public static class Place
    {
        /// <summary>Why a fire may not go here, or null when it may.</summary>
        public static string Why(ICampGround g, Footprint f, System.Collections.Generic.IEnumerable<(Footprint, float near)> taken = null)
        {
            // A rectangle, not a point: the edges and corners are checked as well as the middle.
            if (g != null)
            {
                // One list is reused by every call. The first point that fails gives the answer.
                f.Samples(_points);
                for (int i = 0; i < _points.Count; i++)
                {
                    (float x, float y) = _points[i];
                    string bad = Ground(g, x, y);
                    if (bad != null) return bad;
                }
            }
            // The ground is checked before other fires, so a bad spot reports the ground even when
            // it also crowds a fire.
            if (taken != null)
                foreach ((Footprint other, float near) in taken)
                    if (f.Overlaps(other, near))
                        return near > 0.5f ? "There is a fire close by already." : "There is no room for a fire here.";
            return null;
        }

        static readonly List<(float x, float y)> _points = new List<(float x, float y)>();

        public static string Ground(ICampGround g, float x, float y)
        {
            // The first match wins, so a roofed spot inside the ward is told about the roof.
            if (g.OutsideWorld(x, y)) return "Nobody goes out that far.";
            if (g.Indoors(x, y)) return "Not under a roof - use the hearth.";
            if (g.InWard(x, y)) return "No fires within the castle walls.";
            if (g.OnRoad(x, y)) return "Not on the road.";
            if (g.InWater(x, y)) return "The ground is too wet here.";
            if (g.Blocked(x, y)) return "There is no room for a fire here.";
            if (g.NotTheirs(x, y)) return "This is somebody else's ground.";
            return null;
        }
    }
}
