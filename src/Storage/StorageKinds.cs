namespace Storage
{
    /// <summary>
    /// What each container reads as: a title, a size, a weight limit, a lock, a sprite
    /// and the footprint it is laid out against.
    /// </summary>
    public static class StorageKinds
    {
        public struct Kind
        {
            public string Title;
            public int Slots;
            public float MaxKg;
            /// <summary>Whether the container has a lock at all.</summary>
            public bool Lockable;
            /// <summary>Which kind of lock the door takes.</summary>
            public int LockKind;
            public string Sprite;
            public float FootW;
            public float FootD;
        }

        /// <summary>
        /// Any kind not listed falls back to the wooden chest.
        /// </summary>
        public static Kind Of(ContainerKind kind)
        {
            switch (kind)
            {
                case ContainerKind.IronBound:
                    return new Kind { Title = "Iron-bound chest", Slots = 20, MaxKg = 90f, Lockable = true, LockKind = 2, Sprite = "IronBound", FootW = 0.9f, FootD = 0.32f };
                case ContainerKind.Strongbox:
                    return new Kind { Title = "Strongbox", Slots = 6, MaxKg = 20f, Lockable = true, LockKind = 3, Sprite = "Strongbox", FootW = 0.45f, FootD = 0.22f };
                case ContainerKind.Sack:
                    // Sack and Cask leave Lockable false, with lock kind 0.
                    return new Kind { Title = "Sack", Slots = 4, MaxKg = 40f, LockKind = 0, Sprite = "Sack", FootW = 0.38f, FootD = 0.24f };
                case ContainerKind.Cask:
                    return new Kind { Title = "Cask", Slots = 4, MaxKg = 60f, LockKind = 0, Sprite = "Cask", FootW = 0.42f, FootD = 0.3f };
                default:
                    return new Kind { Title = "Chest", Slots = 15, MaxKg = 60f, Lockable = true, LockKind = 1, Sprite = "Wooden", FootW = 0.85f, FootD = 0.3f };
            }
        }

        /// <summary>The atlas sprite for a container's lid, open or closed.</summary>
        public static string SpriteName(ContainerKind kind, bool open)
            => "Chest_" + Of(kind).Sprite + (open ? "_Open" : "_Closed");
    }
}
