using UnityEngine;

namespace Player
{
    public static class Lane
    {
        /// <summary>The lane of a world direction: left and right of straight ahead, and
        /// above it.</summary>
        public static int Of(Vector2 direction)
        {
            // Atan2 gives -180 to 180 degrees, so (0, 1) gives 90 and is Top; a zero direction
            // gives 0.
            var a = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            if (a >= 30f && a < 150f) return Top; // from up-and-to-the-right round to up-and-to-the-left
            // Everything else splits on x alone, so straight down, with x 0, goes Right.
            return direction.x < 0f ? Left : Right;
        }

        /// <summary>Straight up for the top lane, and 120 degrees off it to either side for the others.</summary>
        public static Vector2 Direction(int lane) =>
            lane == Left ? new Vector2(-0.866f, -0.5f)
            : lane == Right ? new Vector2(0.866f, -0.5f)
            : Vector2.up;

        public const int Left = -1, Top = 0, Right = 1;
    }
}
