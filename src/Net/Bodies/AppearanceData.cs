using System.Collections.Generic;
using Net.Wire;

namespace Net.Bodies
{
    /// <summary>A part number and its colour as 0xRRGGBB.</summary>
    public struct PartColour
    {
        public byte Part;
        public uint Rgb;
        /// <summary>
        /// Rgb is masked to 24 bits: 0xFF123456 is stored as 0x123456.
        /// </summary>
        public PartColour(byte part, uint rgb) { Part = part; Rgb = rgb & 0xFFFFFFu; }
    }

    /// <summary>
    /// One clothing piece as plain data: which catalogue thing it is, which
    /// spot it sits on, how worn it is, and the colours painted on it.
    ///
    /// Colours are part-by-part (<see cref="PartColour"/>), so a part that
    /// does not exist on the receiving piece is skipped.
    /// </summary>
    public sealed class WornPiece
    {
        public ContentId Content = ContentId.None;
        public byte Spot;           // Outfit.Spot; only set for a piece with no layer of its own
        public byte Condition = 255;
        /// <summary>
        /// Capture stores at most 16 entries per piece; parts 100 and up are dyed finishes rather
        /// than sculpt parts.
        /// </summary>
        public readonly List<PartColour> Colours = new List<PartColour>();
    }
}
