using System.Collections.Generic;
using RP.Items;

namespace RP.Camp
{
    /// <summary>A body's bag as the fire and the racks use it: an item store that also lists each
    /// stack of one kind, as it is tagged.</summary>
    public interface IFoodBag : IItemStore
    {
        /// <summary>Fills into with each stack of the id, in bag order.</summary>
        void Stacks(string id, List<ItemStack> into);
    }

    /// <summary>What the ground at a point is like, for where a fire or a build can be made.</summary>
    public interface ICampGround
    {
        bool Indoors(float x, float y);
        bool OnRoad(float x, float y);
        bool InWard(float x, float y);
        bool InWater(float x, float y);
        bool Blocked(float x, float y);
        /// <summary>Private ground that is not the one placing's own.</summary>
        bool NotTheirs(float x, float y);
        bool Sheltered(float x, float y);
        bool OutsideWorld(float x, float y);
        bool InVillage(float x, float y);
    }
}
