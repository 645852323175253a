using UnityEngine;

namespace Environment
{
    // Lays a market on the ground: a whole square, or a single stall.
    public class MarketGenerator : PlaceGenerator
    {
        [Tooltip("A whole square; off, one stall.")]
        public bool square = true;   // a whole market under the one roll, not one stall
        public MarketSettings market = new();
        public StallSettings stall = new();

        /// <summary>
        /// Off square, one stall is laid at the origin, named after this object and built from the
        /// stall settings.
        /// </summary>
        protected override void Lay(GenPlan into, GenRoll roll)
        {
            if (square) MarketPlan.Square(into, market, roll);
            else MarketPlan.Stall(into, stall, roll, Vector2.zero, name);
        }
    }
}
