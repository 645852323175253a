using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        // What the lifted helpers of Building.Declarations (IsWallOrHole, StepTo, PutWall, SheetFor) share with
        // the method they were lifted out of, one struct each, passed by reference.

        /// <summary>IsWallOrHole's: the picture being read.</summary>
        private struct PictureScope
        {
            public Picture picture;
        }

        /// <summary>StepTo's search: the room of each cell (-2 unset), the steps to each, and the cells still to look from.</summary>
        private struct StepSearch
        {
            public int[] roomOf;
            public int[] steps;
            public Queue<int> open;
        }

        /// <summary>StepTo's current cell.</summary>
        private struct StepCell
        {
            public int i;
        }

        /// <summary>PutWall's: the picture drawn into, which of its pixels are wall, and the room it is for.</summary>
        private struct WallScope
        {
            public Picture picture;
            public bool[] wallAt;
            public int room;
        }

        /// <summary>SheetFor's: the parts and their bumps, the rooms drawn with their crops, and the sheet they
        /// are laid into (w wide), with the rectangle last laid on it.</summary>
        private struct SheetScope
        {
            public (Color32[] image, int x0, int y0)[] parts;
            public Color32[][] bumps;
            public Roomed drawn;
            public Color32[] sheet;
            public Color32[] sheetBumps;
            public int sheetW;
            public RectInt on;
        }
    }
}
