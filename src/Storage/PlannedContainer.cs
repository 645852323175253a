/*
 * Plain data for a container to create: its position, slot count, ownership, lock and key fields,
 * and starting contents. MaxKg and LockKind default to -1.
 */
using System.Collections.Generic;
using RP.Items;

namespace Storage
{
    public sealed class PlannedContainer
    {
        public string Id;
        public ContainerKind Kind;
        public float X, Y;
        public int Slots;
        public StoreOwner Owner;
        public bool Locked;
        public string House;
        public string Title = "";
        public float MaxKg = -1f;
        public string KeyId = "";
        public string KeyLabel = "";
        public int LockKind = -1;
        public readonly List<ItemStack> Contents = new List<ItemStack>();
    }
}
