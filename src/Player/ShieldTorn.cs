using UnityEngine;

namespace Player
{
    /// <summary>A piece torn out of a shield's face: its box on the drawing and its pixels front and back.</summary>
    public sealed class ShieldTorn
    {
        public RectInt box;
        public Color32[] front;
        public Color32[] back;
        /// <summary>
        /// Null when the piece has no hinge point.
        /// </summary>
        public Vector2? hinge;
        public bool byRim;
    }
}
