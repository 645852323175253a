using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// One thing marked on the map, at a world position: a place's name (in words, or under a
    /// mark), a quest's seal, a glyph or an icon from the map's sheet, the waypoint. Detail is
    /// the first zoom tier it shows from; HideFrom, when above 0, the tier it gives way at.
    /// </summary>
    public struct MapPin
    {
        public Vector2 At;
        public string Name;
        /// <summary>The name is written across the ground itself, as a region's is.</summary>
        public bool Words;
        /// <summary>A great place (a town, a castle), named before the lesser ones.</summary>
        public bool Great;
        /// <summary>The quest colour of a seal pressed at the place, -1 for none.</summary>
        public int Seal;
        /// <summary>A glyph from the map's glyphs, -1 for none.</summary>
        public int Glyph;
        /// <summary>An icon from the map's sheet; zero size for none.</summary>
        public RectInt Icon;
        public int Detail;
        public int HideFrom;
        /// <summary>Drawn standing on the ground (a tree, a peak) rather than as a mark over it.</summary>
        public bool Footprint;
        public bool Waypoint;
        /// <summary>What the pin is of, for a click on it: a quest, or whatever the layer put there.</summary>
        public object Tag;
    }
}
