using RP.Items;
using Net.Wire;

namespace Net.Items
{
    /// <summary>
    /// The guts of an item tag on the wire: a live tag's encoded data rides the sender's instance table so the receiver holds an equal tag.
    /// </summary>
    public static class TagInstances
    {
        /// <summary>The instance of a tag's encoded data, or None when there is no tag or no type.</summary>
        public static InstanceId Of(InstanceTable table, string type, ItemTag tag)
        {
            if (table == null || tag.IsNone || string.IsNullOrEmpty(type)) return InstanceId.None;
            // The tag's encoded bytes go under the tag kind, so TagOf can tell them from text.
            return table.Intern(type, InstanceKind.Tag, tag.ToBytes());
        }

        /// <summary>The tag behind an id, or None when the id isn't a tag instance here.</summary>
        public static ItemTag TagOf(InstanceTable table, InstanceId id)
        {
            // An id of another kind yields None rather than a parsed guess.
            if (table == null || !table.TryGet(id, out var data) || data.Kind != InstanceKind.Tag) return ItemTag.None;
            return Parse(data.Data);
        }

        public static ItemTag Parse(byte[] data)
        {
            // Malformed or out-of-range data yields None instead of throwing. Other exceptions
            // still propagate.
            try { return ItemTag.FromBytes(data); }
            catch (System.FormatException) { return ItemTag.None; }
            catch (System.OverflowException) { return ItemTag.None; }
        }

        /// <summary>True when an id names a text instance or a tag that holds a document.</summary>
        public static bool HasText(InstanceTable table, InstanceId id)
        {
            if (table == null || !table.TryGet(id, out var data)) return false;
            // Text counts directly. A tag counts only if it parses and holds a document.
            return data.Kind == InstanceKind.Text || (data.Kind == InstanceKind.Tag && Parse(data.Data).HasDocument);
        }
    }
}
