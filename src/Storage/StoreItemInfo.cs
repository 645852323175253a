/*
 * Plain data about items and owners: StoreItemInfo is what the catalog reports for an item, and
 * StoreOwner says who holds a store.
 */
using RP.Items;

namespace Storage
{
    public struct StoreItemInfo
    {
        public string Name;
        public string Description;
        public float Kg;
        public int MaxStack;
        public bool Kept;
        public bool IsKey;
        public int Price;

        /// <summary>
        /// Fallback for an item the catalog lacks: its name is the id, it weighs nothing and it
        /// stacks to 64.
        /// </summary>
        public static StoreItemInfo Unknown(string id)
            => new StoreItemInfo { Name = id ?? "", Description = "", Kg = 0f, MaxStack = 64 };
    }

    public struct StoreOwner
    {
        public OwnerKind Kind;
        public string Id;
        public string Name;

        public static StoreOwner Nobody => default;

        public static StoreOwner Of(OwnerKind kind, string id, string name = null)
            => new StoreOwner { Kind = kind, Id = id, Name = name ?? "" };

        /// <summary>
        /// An owner with no Id counts as nobody even when Kind says otherwise.
        /// </summary>
        public bool IsNobody => Kind == OwnerKind.Nobody || string.IsNullOrEmpty(Id);

        public override string ToString() => Kind == OwnerKind.Nobody ? "nobody" : Kind + ":" + Id;
    }
}
