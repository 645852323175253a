using System.Collections.Generic;
using Modding.Graphs;
using UnityEngine;
using Layout = Modding.Bench.Flow.NodeLayout;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// One row of the palette: the node it puts down, and the words it is filtered and
    /// shown by.
    /// </summary>
    public sealed class PaletteItem
    {
        public NodeDef Def;

        public NodeFamily Family;


        public string Title;
        public string Category;

        public PinDef Joins;

        public int Score;
    }


    /// <summary>
    /// The palette's rows for one search.
    /// </summary>
    public sealed class PaletteFound
    {
        /// <summary>
        /// The list itself is readonly but its contents are not, so it is added to or cleared,
        /// never replaced.
        /// </summary>
        public readonly List<PaletteItem> Items = new List<PaletteItem>();

        public int MoreUnderAll;
    }
}
