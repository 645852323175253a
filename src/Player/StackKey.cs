using Net.Items;
using Net.Wire;

namespace Player
{
    /// <summary>
    /// One item slot's identity: the definition plus, for a unique, the minted instance that
    /// names this one of them - two named bows must never merge or count as each other.
    /// Plain items (no instance) merge by definition alone.
    /// </summary>
    public readonly struct StackKey : System.IEquatable<StackKey>
    {
        public readonly ItemData Item;
        public readonly InstanceId Inst;

        public StackKey(ItemData item, InstanceId inst = default)
        {
            Item = item;
            Inst = inst;
        }

        public static StackKey Plain(ItemData item) => new StackKey(item);

        /// <summary>No instance - every ordinary item.</summary>
        public bool IsPlain => Inst.IsNone;
        /// <summary>One of a kind.</summary>
        public bool IsUnique => InstanceTable.IsUnique(Inst);

        /// <summary>
        /// No definition means no slot, whatever instance is set.
        /// </summary>
        public bool IsNone => ReferenceEquals(Item, null);

        /// <summary>
        /// The definition compares by reference, so two separate definitions never merge, even with
        /// the same contents.
        /// </summary>
        public bool Equals(StackKey other) =>
            ReferenceEquals(Item, other.Item) && Inst == other.Inst;

        public override bool Equals(object obj) => obj is StackKey other && Equals(other);

        /// <summary>
        /// Uses the identity hash to match the reference comparison in Equals. Equal keys always
        /// hash alike.
        /// </summary>
        public override int GetHashCode() =>
            (ReferenceEquals(Item, null) ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Item) * 397) ^ (int)Inst.Value;

        public static bool operator ==(StackKey a, StackKey b) => a.Equals(b);

        public static bool operator !=(StackKey a, StackKey b) => !a.Equals(b);

        public override string ToString() =>
            (ReferenceEquals(Item, null) ? "none" : Item.name) + (Inst.IsNone ? "" : "#" + Inst.Value);
    }
}
