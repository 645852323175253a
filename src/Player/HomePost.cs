using UnityEngine;

namespace Player
{
    // A post a market town is held from, and how far around it reaches.
    public sealed class HomePost : MonoBehaviour
    {
        public Vector2 At;
        /// <summary>
        /// How far the post reaches from At, in the same units as At.
        /// </summary>
        public float Range;
    }
}
