using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Core
{
    /// <summary>
    /// One grid for every pass that asks which bodies are near a point.
    /// </summary>
    public static class Crowd
    {
        /// <summary>
        /// Holds the grid, the bodies in insertion order, and the query hits as indices into
        /// Bodies.
        /// </summary>
        private static readonly CrowdGrid Grid = new CrowdGrid(Cell);

        private static readonly List<Character> Bodies = new List<Character>(256);

        private static readonly List<int> Hits = new List<int>(64);

        /// <summary>
        /// Starting at -1 forces a build on the first query.
        /// </summary>
        private static int frame = -1, count = -1;

        private static float step = -1f;

        /// <summary>
        /// A side of a cell
        /// </summary>
        public const float Cell = 4f;

        /// <summary>
        /// From this many bodies on the crowd passes are in use even with the
        /// relevance switch off
        /// </summary>
        public const int OfflineFrom = 40;

        /// <summary>
        /// Added to every radius asked about
        /// </summary>
        public const float Slack = 2f;

        /// <summary>
        /// Whether the crowd passes are what answer at all
        /// </summary>
        public static bool InUse => Relevance.Enabled ||
                                    Character.All.Count >= OfflineFrom;

        /// <summary>
        /// The largest radius any body stands at this frame
        /// </summary>
        public static float MaxRadius
        {
            get
            {
                Fresh();
                return Grid.MaxRadius;
            }
        }

        /// <summary>
        /// The bodies within <paramref name="radius"/> of a point into
        /// <paramref name="into"/>, culled or not, every caller filters for itself
        /// </summary>
        public static int Near(Vector2 at, float radius, List<Character> into)
        {
            into.Clear();
            Fresh();
            // Example: asking for radius 3 searches 5.
            Grid.Near(at, radius + Slack, Hits);
            for (var i = 0; i < Hits.Count; i++)
            {
                var body = Bodies[Hits[i]];
                // A body may be destroyed after this frame's build, and it then compares equal to
                // null.
                if (body != null)
                    into.Add(body);
            }

            return into.Count;
        }

        /// <summary>
        /// Rebuilds the grid from the bodies as they stand, once per frame, fixed
        /// step and body count
        /// </summary>
        private static void Fresh()
        {
            var all = Character.All;
            // Rebuilds when the frame, the fixed step or the body count changes. Each fixed step
            // within one frame gets its own grid. A body moving with none of these changing is not
            // seen until the next rebuild.
            if (frame == Time.frameCount && step == Time.fixedTime && count == all.Count)
                return;
            frame = Time.frameCount;
            step = Time.fixedTime;
            count = all.Count;
            Grid.Clear();
            Bodies.Clear();
            for (var i = 0; i < all.Count; i++)
            {
                var body = all[i];
                if (body == null)
                    continue;
                // Bodies gets an entry only when Grid does, so hit indices line up with it.
                Bodies.Add(body);
                Grid.Add(body.transform.position, body.Radius);
            }

            // Build runs after every body is added.
            Grid.Build();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Grid.Clear();
            Bodies.Clear();
            Hits.Clear();
            frame = count = -1;
            step = -1f;
        }
    }
}
