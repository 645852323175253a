using System;
using System.Collections.Generic;
using RP.Crafting;
using RP.Items;

namespace RP.Stations
{
    /// <summary>
    /// A recipe as a station shows it. Index points into the station type's recipe list, and Tools
    /// holds one bit per tool.
    /// </summary>
    public sealed class RecipeLine
    {
        public int Index;
        public Recipe Recipe;
        public RecipeState State;
        public uint Tools;
        public int Level;
        /// <summary>
        /// Empty rather than null, so Write can take its Length.
        /// </summary>
        public int[] Have = { };

        /// <summary>
        /// Whether tool <paramref name="i"/> of this recipe is at hand.
        /// </summary>
        public bool HasTool(int i) => (Tools & (1u << i)) != 0;
    }

    /// <summary>
    /// A job at a station, as the client sees it.
    /// </summary>
    public sealed class JobLine
    {
        public uint Token;
        public ulong Actor;
        public string ActorName = "";
        public string Recipe = "";
        public float Done, Need;
        /// <summary>
        /// Read clamps this to at least 1.
        /// </summary>
        public int Workers = 1;
        public bool Mine;
        public bool Helping;

        /// <summary>
        /// The bar the panel draws, in 0..1. A need of zero would divide by
        /// zero, and means there is nothing to wait for.
        /// </summary>
        public float Progress => Need <= 0 ? 1 : Math.Min(1, Done / Need);
    }

    /// <summary>
    /// A batch working on its own at a station, and what it leaves once done.
    /// </summary>
    public sealed class PassiveLine
    {
        public uint Token;
        public ulong Owner;
        public string OwnerName = "";
        public string Recipe = "";
        public float Left;
        public float VentLeft;
        public bool VentOpen;
        public bool Ready;
        public bool Mine;
        public readonly List<ItemStack> Pending = new();
    }

    /// <summary>
    /// Something the player can sell at a counter.
    /// </summary>
    public sealed class SellLine
    {
        public string Item = "";
        public int Have;
        public bool Haggle;
        public int OneAccepted;
        public int OneTotal;
        public int AllAccepted;
        public int AllTotal;
        public string Reason = "";
    }

    /// <summary>
    /// Something the player can buy at a counter.
    /// </summary>
    public sealed class BuyLine
    {
        public string Item = "";
        public int Price;
        /// <summary>
        /// Written signed, so the -1 default survives the wire. The other counts are clamped at
        /// zero.
        /// </summary>
        public int Left = -1;
        public bool Thing;
    }
}
