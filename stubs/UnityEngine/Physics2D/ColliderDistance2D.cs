// Stand-in for Unity's ColliderDistance2D: the gap between two colliders, negative when they overlap.
namespace UnityEngine
{
    public struct ColliderDistance2D
    {
        /// <summary>The nearest point of the first collider (when overlapping, its deepest point in the second).</summary>
        public Vector2 pointA { get; set; }

        /// <summary>The nearest point of the second collider (when overlapping, where its surface would let the first out).</summary>
        public Vector2 pointB { get; set; }

        public float distance { get; set; }

        public bool isOverlapped
        {
            get { return distance < 0f; }
        }
    }
}
