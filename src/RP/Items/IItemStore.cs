using System.Collections.Generic;

namespace RP.Items
{
  /// What the crafts count, take from and give back to: a bag, a pen's store,
  /// a fire's own wood.
  public interface IItemStore
  {
    /// How many of an id, whatever their tags.
    int Count(string id);

    /// How many of an id carry the given tag.
    int Count(string id, ItemTag tag);

    bool HasTool(string id);

    /// Removes up to count; returns what was actually taken, with the tag each
    /// piece was held under. With only set, that tag alone is taken.
    List<ItemStack> Take(string id, int count, ItemTag? only = null);

    /// Adds up to count; returns the overflow that didn't fit.
    int Give(string id, int count, ItemTag tag = default);
  }
}
