using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    // A ramp up onto a platform - from the ground, or from a lower platform. Its
    // height runs from the level at its foot to the platform's level at its head.
    public class Steps : MonoBehaviour
    {
        public Platform platform;
        [Tooltip("The floor its foot is on - none, the ground.")] public Platform lower;
        [Tooltip("How high the ground at its foot is, where that is the ground.")] public float baseHeight;

        // The ramp's two ends, foot and head, as places in the world.
        [Tooltip("Its foot on the ground and its head at the floor's edge - both as places on the ground, in the world.")] public Vector2 bottom;
        [Tooltip("Its foot on the ground and its head at the floor's edge - both as places on the ground, in the world.")] public Vector2 top;
        // A ramp that is a ladder.
        [Tooltip("Climbed, not walked: slow.")] public bool ladder;
        // Every ramp that is enabled.
        public static readonly List<Steps> All = new List<Steps>();
        [Tooltip("How far off the centre line still counts as on it.")] public float width = 0.7f;

        /// <summary>
        /// Guarded, so a ramp enabled twice is listed once.
        /// </summary>
        void OnEnable() { if (!All.Contains(this)) All.Add(this); Join(platform, lower); }
        void Start()
        {
            if (ladder) LadderEnd.Made(this);
        }
        void OnDisable()
        {
            All.Remove(this);
            // Unlinked from both platforms, so neither still lists a disabled ramp.
            if (platform != null) platform.steps.Remove(this);
            if (lower != null) lower.ups.Remove(this);
        }

        // Links the ramp to the platform it leads onto.
        public void Join(Platform floor)
        {
            platform = floor;
            if (floor != null && !floor.steps.Contains(this)) floor.steps.Add(this);
        }

        // The same, for a ramp that comes up out of another platform `from` rather
        // than the ground.
        public void Join(Platform floor, Platform from)
        {
            Join(floor);
            lower = from;
            if (from != null && !from.ups.Contains(this)) from.ups.Add(this);
        }

        // The level the ramp starts from and the level its head sits at.
        public float Low => lower != null ? lower.height : baseHeight;
        /// <summary>
        /// 0 with no platform; HeightAt then returns 0 whatever Low is.
        /// </summary>
        public float High => platform != null ? platform.height : 0f;

        // The whole ramp as a line: foot to head.
        public float Length => Vector2.Distance(bottom, top);
        /// <summary>
        /// Falls back to straight up when the two ends coincide, so Over and At still have a
        /// direction.
        /// </summary>
        public Vector2 Way => (top - bottom).sqrMagnitude > 1e-6f ? (top - bottom).normalized : Vector2.up;
        /// <summary>
        /// Half the length, at most 0.35: a 0.5-long ramp gives 0.25, a 2-long one 0.35.
        /// </summary>
        public float Foot => Mathf.Min(Length * 0.5f, 0.35f); // where its surface starts being worth standing on

        // How far along the line a place is, and how far off its centre: `along` runs
        // 0 at the foot to the full length at the head, `aside` is positive off to
        // one side and negative off to the other.
        public bool Over(Vector2 at, out float along, out float aside)
        {
            Vector2 way = Way;
            Vector2 v = at - bottom;
            along = Vector2.Dot(v, way);
            // A 2D cross product: positive to the left when facing from foot to head, the same
            // side as the perpendicular At uses.
            aside = way.x * v.y - way.y * v.x;
            // `width` is the full breadth, so half of it lies each side of the line.
            return along >= 0f && along <= Length && Mathf.Abs(aside) <= width * 0.5f;
        }

        // The place `along` the line and `aside` off it - the inverse of Over.
        public Vector2 At(float along, float aside)
        {
            Vector2 way = Way;
            return bottom + way * along + new Vector2(-way.y, way.x) * aside;
        }

        // How high a place up the line is: the low level at the foot, the high level at
        // the head, and straight between.
        public float HeightAt(float along)
        {
            if (platform == null) return 0f;
            // The 0.01 floor keeps a zero-length ramp from dividing by zero; beyond either end the
            // height holds at Low or High.
            return Mathf.Lerp(Low, High, Mathf.Clamp01(along / Mathf.Max(0.01f, Length)));
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.9f, 0.7f, 0.3f, 0.8f);
            Gizmos.DrawLine(bottom, top);
        }
    }
}
