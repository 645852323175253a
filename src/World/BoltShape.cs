/*
 * Builds seeded dot patterns on a grid, each dot carrying a 0-based time value Arrive and a Rank.
 * Make runs every stroke through the same chain: Bend jitters a straight segment into a zigzag,
 * Clamp pulls it inside the grid, Lengths measures cumulative distance, and Draw rasterises it
 * into Dots. The main stroke is rank 0, forked limbs are rank 1 and twigs on limbs are rank 2, and
 * Dots is sorted by Arrive at the end. Scar instead random-walks cracks outward from the grid
 * centre using a stack of pending threads.
 */
using System;
using System.Collections.Generic;

namespace World
{
    public sealed class BoltShape
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int GroundX;
        /// <summary>
        /// Filled only through Draw inside Make; the same cell can appear more than once, for
        /// example where a limb starts on the main stroke.
        /// </summary>
        public readonly List<Dot> Dots = new List<Dot>();

        /// <summary>
        /// Private, so instances come only from Make; GroundX is the horizontal centre, e.g. width
        /// 41 gives 20.
        /// </summary>
        BoltShape(int width, int height)
        {
            Width = width;
            Height = height;
            GroundX = width / 2;
        }

        public static BoltShape Make(int seed, int width, int height)
        {
            // Sizes below 16 by 32 are raised so the clamping margins and fork fractions still
            // leave room.
            BoltShape bolt = new BoltShape(Math.Max(16, width), Math.Max(32, height));
            Random roll = new Random(seed);
            int larger = bolt.Width;
            int tall = bolt.Height;

            // The bottom-row start point is shifted from the centre by up to 22% of the width
            // either way; Clamp later keeps it inside.
            float reach = bolt.GroundX + (float)(roll.NextDouble() * 2 - 1) * larger * 0.22f;
            List<P> mainline = Bend(
                roll,
                new P(reach, tall - 1),
                new P(bolt.GroundX, 0),
                tall * 0.10f,
                0.52f,
                4f);
            Clamp(mainline, larger, tall);
            float[] mainline_along = Lengths(mainline);
            float mainline_length = mainline_along[mainline_along.Length - 1];
            // Start 0 with pace equal to the full length makes the main stroke run from Arrive 0
            // at the bottom to exactly 1 at row 0.
            bolt.Draw(mainline, mainline_along, 0, mainline_length, 0);

            // Gives between 3 and 7 limbs.
            int limbs = 3 + roll.Next(5);
            for (int limb = 0; limb < limbs; limb++)
            {
                // Fork index falls in the first 6% to 72% of the points, e.g. 6 to 71 of 100.
                int forks_at = Pick(roll, mainline.Count, 0.06f, 0.72f);
                P joint = mainline[forks_at];
                float off_right = roll.NextDouble() < 0.5 ? -1f : 1f;
                // Turns 18 to 52 degrees from straight up, to a random side; the limb length
                // scales with the joint's Y, so forks nearer row 0 stay short.
                double turned = (18 + roll.NextDouble() * 34) * Math.PI / 180 * off_right;
                float reach_up = joint.Y * (0.14f + (float)roll.NextDouble() * 0.34f);
                P tip = new P(
                    joint.X + (float)Math.Sin(turned) * reach_up,
                    joint.Y - (float)Math.Cos(turned) * reach_up);
                List<P> limb_line = Bend(
                    roll,
                    joint,
                    tip,
                    reach_up * 0.16f,
                    0.55f,
                    3f);
                Clamp(limb_line, larger, tall);
                float[] limb_along = Lengths(limb_line);
                // Begins the limb at the Arrive the main stroke already gave the joint, so timing
                // continues without a jump.
                float from = mainline_along[forks_at] / mainline_length;
                // The smaller pace makes a limb's Arrive grow faster per unit of length than the
                // main stroke's.
                bolt.Draw(limb_line, limb_along, from, mainline_length * 0.85f, 1);

                int twigs = roll.Next(3);
                // Limbs with four or fewer points get no twigs.
                for (int twig = 0; twig < twigs && limb_line.Count > 4; twig++)
                {
                    int sprouts_at = Pick(roll, limb_line.Count, 0.2f, 0.8f);
                    P twig_joint = limb_line[sprouts_at];
                    double twig_roll = turned
                        + (18 + roll.NextDouble() * 28) * Math.PI / 180
                        * (roll.NextDouble() < 0.5 ? -1 : 1);
                    float twig_reach = limb_along[limb_along.Length - 1] * (0.22f + (float)roll.NextDouble() * 0.30f);
                    P twig_tip = new P(
                        twig_joint.X + (float)Math.Sin(twig_roll) * twig_reach,
                        twig_joint.Y - (float)Math.Cos(twig_roll) * twig_reach);
                    List<P> twig_line = Bend(roll, twig_joint, twig_tip, twig_reach * 0.18f, 0.55f, 3f);
                    Clamp(twig_line, larger, tall);
                    float[] twig_along = Lengths(twig_line);
                    // The start adds the limb's own Arrive offset at the sprout point, using the
                    // limb's pace, so a twig picks up where the limb reached.
                    bolt.Draw(
                        twig_line,
                        twig_along,
                        from + limb_along[sprouts_at] / (mainline_length * 0.85f),
                        mainline_length * 0.75f,
                        2);
                }
            }

            bolt.Dots.Sort((a, b) => a.Arrive.CompareTo(b.Arrive));
            return bolt;
        }

        struct P
        {
            public float X, Y;
            public P(float x, float y) { X = x; Y = y; }
        }


        /// <summary>
        /// Midpoint displacement: each pass splits every segment at least 2 * shortest long,
        /// pushing the midpoint sideways by up to the current sway. Sway is then scaled by keep,
        /// e.g. first 10 with keep 0.52 gives 10, 5.2, 2.7.
        /// </summary>
        static List<P> Bend(
            Random roll,
            P a,
            P b,
            float first,
            float keep,
            float shortest)
        {
            List<P> line = new List<P> { a, b };
            float sway = first;

            // Ten passes cap the output at 1025 points; the loop stops sooner once no segment is
            // long enough to split.
            for (int pass = 0; pass < 10; pass++)
            {
                List<P> bent = new List<P>(line.Count * 2);
                bool cut_something = false;

                for (int i = 0; i < line.Count - 1; i++)
                {
                    P p = line[i];
                    P q = line[i + 1];
                    float dx = q.X - p.X, dy = q.Y - p.Y;
                    float span = (float)Math.Sqrt(dx * dx + dy * dy);

                    bent.Add(p);
                    if (span < shortest * 2) continue;

                    cut_something = true;
                    // Dividing by span gives a unit perpendicular; span is nonzero here because
                    // shorter segments were skipped above.
                    float nx = -dy / span, ny = dx / span;  // the way you turn off the line
                    float kick = (float)(roll.NextDouble() * 2 - 1) * sway;
                    bent.Add(new P(
                        (p.X + q.X) * 0.5f + nx * kick,
                        (p.Y + q.Y) * 0.5f + ny * kick));
                }

                // The last point is added after the loop, because each iteration adds only a
                // segment's start.
                bent.Add(line[line.Count - 1]);
                line = bent;
                sway *= keep;

                if (!cut_something) break;
            }

            return line;
        }

        /// <summary>
        /// X is kept one cell in from each side and Y within rows 0 to h-1.
        /// </summary>
        static void Clamp(List<P> line, int w, int h)
        {
            for (int i = 0; i < line.Count; i++)
                line[i] = new P(
                    Math.Max(1, Math.Min(w - 2, line[i].X)),
                    Math.Max(0, Math.Min(h - 1, line[i].Y)));
        }

        /// <summary>
        /// Entry i is the distance from the first point to point i, so entry 0 is 0 and the last
        /// entry is the full length.
        /// </summary>
        static float[] Lengths(List<P> line)
        {
            float[] along = new float[line.Count];
            for (int i = 1; i < line.Count; i++)
            {
                float dx = line[i].X - line[i - 1].X, dy = line[i].Y - line[i - 1].Y;
                along[i] = along[i - 1] + (float)Math.Sqrt(dx * dx + dy * dy);
            }
            return along;
        }

        /// <summary>
        /// Returns an index at a random fraction between from and to of count, clamped to a valid
        /// index.
        /// </summary>
        static int Pick(Random roll, int count, float from, float to)
        {
            return Math.Max(0, Math.Min(count - 1, (int)(count * (from + roll.NextDouble() * (to - from)))));
        }

        /// <summary>
        /// Arrive for a dot is start plus the distance travelled along the line divided by pace.
        /// </summary>
        void Draw(List<P> line, float[] along, float start, float pace, byte rank)
        {
            for (int i = 0; i < line.Count - 1; i++)
            {
                P p = line[i];
                P q = line[i + 1];
                // One sample per cell on the longer axis, with at least one even for a zero-length
                // segment.
                int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(q.X - p.X), Math.Abs(q.Y - p.Y))));

                for (int s = 0; s < steps; s++)
                {
                    // t never reaches 1, so each segment skips its end point; the next segment or
                    // the tip block after the loop draws it.
                    float t = s / (float)steps;
                    int x = (int)Math.Round(p.X + (q.X - p.X) * t);
                    int y = (int)Math.Round(p.Y + (q.Y - p.Y) * t);
                    if (x < 0 || y < 0 || x >= Width || y >= Height) continue;

                    float distance = along[i] + (along[i + 1] - along[i]) * t;
                    Dots.Add(new Dot { X = x, Y = y, Arrive = start + distance / pace, Rank = rank });
                }
            }

            P tip = line[line.Count - 1];
            int tx = (int)Math.Round(tip.X), ty = (int)Math.Round(tip.Y);
            if (tx >= 0 && ty >= 0 && tx < Width && ty < Height)
                Dots.Add(new Dot { X = tx, Y = ty, Arrive = start + along[along.Length - 1] / pace, Rank = rank });
        }


        public struct Dot
        {
            public int X, Y;
            public float Arrive;
            public byte Rank;
        }


        /// <summary>
        /// Dots are returned unsorted, and Arrive is capped at 1.
        /// </summary>
        public static List<Dot> Scar(int seed, int size)
        {
            Random roll = new Random(seed ^ 0x2C1B3C6D);
            List<Dot> dots = new List<Dot>();
            float middle = size * 0.5f;
            float spread = size * 0.47f;

            // Each entry is a crack still to walk: position, heading, remaining steps and branch
            // depth.
            var threads = new Stack<(float x, float y, float angle, float left, int level)>();

            int named_cracks = 6 + roll.Next(5);
            double turn = roll.NextDouble() * Math.PI * 2;
            for (int crack = 0; crack < named_cracks; crack++)
            {
                // Spreads 6 to 10 cracks evenly around a random starting angle, each shifted by up
                // to 0.3 radians.
                float direction = (float)(turn + crack * Math.PI * 2 / named_cracks
                    + (roll.NextDouble() - 0.5) * 0.6);
                threads.Push((middle, middle, direction, spread * (0.45f + (float)roll.NextDouble() * 0.55f), 0));
            }

            while (threads.Count > 0)
            {
                var (x, y, angle, left, level) = threads.Pop();

                // Each step moves one unit and turns by up to 0.35 radians either way; a crack
                // stops early at the grid edge.
                while (left > 0)
                {
                    angle += (float)(roll.NextDouble() - 0.5) * 0.7f;
                    x += (float)Math.Cos(angle);
                    y += (float)Math.Sin(angle);
                    left -= 1;

                    int tx = (int)Math.Round(x), ty = (int)Math.Round(y);
                    if (tx < 0 || ty < 0 || tx >= size || ty >= size) break;

                    // Where it has travelled decides how young it looks.
                    float reach = (float)Math.Sqrt((x - middle) * (x - middle) + (y - middle) * (y - middle));
                    float age = reach / spread;
                    // For example size 100 gives spread 47, so a depth-0 dot 20 cells out has age
                    // 0.43 and gets rank 1.
                    byte rank = (byte)(level == 0 && age < 0.35f ? 0 : (level <= 1 && age < 0.7f) ? 1 : 2);

                    dots.Add(new Dot { X = tx, Y = ty, Arrive = Math.Min(1f, age), Rank = rank });

                    // Branches are limited to depth 3 and to threads with more than 4 steps left;
                    // each gets 45% to 75% of the remaining length and waits on the stack until
                    // the current crack ends.
                    if (level < 3 && left > 4 && roll.NextDouble() < 0.06)
                        threads.Push((x, y, angle + (float)((0.45 + roll.NextDouble() * 0.6) * (roll.NextDouble() < 0.5 ? -1 : 1)),
                            left * (0.45f + (float)roll.NextDouble() * 0.3f), level + 1));
                }
            }

            return dots;
        }
    }
}
