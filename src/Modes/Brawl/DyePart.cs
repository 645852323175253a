using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>One part of an armour piece that takes a dye: a plate read off the piece's prefab, or one of its finishes (numbered from 100).</summary>
    public sealed class DyePart
    {
        public int Piece;
        public int Part;
        public string PieceName;
        public string PartName;
        public bool Metal;
        /// <summary>The colour the part has undyed.</summary>
        public Color32 Own;
    }
}
