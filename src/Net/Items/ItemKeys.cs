using Interaction;
using Net.Replication;
using Net.Wire;
using Player;
using RP.Items;

namespace Net.Items
{
    /// <summary>Converts between the local inventory's stack keys and wire item keys.</summary>
    public static class ItemKeys
    {
        public static ItemKey Of(StackKey key)
        {
            // A none stack key becomes a none wire key.
            if (key.IsNone) return new ItemKey(ContentId.None, default);
            var lineId = NetContent.Of(key.Item);
            // A cut key travels as an instance of the IronKey template.
            if (lineId.IsNone && KeyItems.TryCut(key.Item, out var cut))
            {
                var template = Saving.Content.Item("item/IronKey");
                var key2Id = NetContent.Of(template);
                var instance = Instances.Of(template, ItemTag.OfKey(cut));
                // If the template or its instance is unknown to the network, the whole key travels
                // as none rather than as a bare IronKey.
                return key2Id.IsNone || instance.IsNone
                    ? new ItemKey(ContentId.None, default)
                    : new ItemKey(key2Id, instance);
            }
            // An item the network does not know becomes none. Otherwise the instance travels
            // unchanged.
            return lineId.IsNone ? new ItemKey(ContentId.None, default) : new ItemKey(lineId, key.Inst);
        }

        /// <summary>The local inventory's own key for a wire key, or none.</summary>
        public static StackKey Of(ItemKey key)
        {
            var item = key.IsNone ? null : NetContent.Item(key.Content);
            if (item == null) return default;
            // This reverses the cut-key case: an IronKey instance tagged with a cut becomes the
            // local cut key with no instance. Any other IronKey stays a plain IronKey stack.
            if (key.IsInstance && item.name == "IronKey")
            {
                var tag = Instances.TagOf(key.Instance);
                if (tag.IsKey)
                {
                    var key1 = KeyItems.ForCut(tag.KeyCut);
                    if (key1 is not null) return new StackKey(key1, default);
                }
            }
            return new StackKey(item, key.Instance);
        }
    }
}
