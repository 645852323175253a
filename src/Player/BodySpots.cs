using System.Collections.Generic;

namespace Player
{
    /// Which body parts an armour spot covers, and which spot a layer goes on.
    public static class BodySpots
    {
        static readonly string[] HeadParts = { "Head" };
        static readonly string[] BodyParts = { "Body" };
        static readonly string[] FeetParts = { "FootL", "FootR" };
        static readonly string[] HandParts = { "HandL", "HandR" };

        /// <summary>
        /// Any spot other than Head, Feet or Hands maps to the Body part.
        /// </summary>
        public static IReadOnlyList<string> PartsOf(Outfit.Spot spot) => spot switch
        {
            Outfit.Spot.Head => HeadParts,
            Outfit.Spot.Feet => FeetParts,
            Outfit.Spot.Hands => HandParts,
            _ => BodyParts,
        };

        /// Where a layer goes: the spot its own kind names, or the given spot when it has no layer.
        public static Outfit.Spot SpotOf(ArmorLayer layer, Outfit.Spot unlayered) =>
            layer == ArmorLayer.None ? unlayered : Outfit.SpotOf(layer);
    }
}
