/*
 * Box lock state; Holds only when fitted and locked, and Cut derives from KeyId.
 */
namespace Storage
{
    public sealed class StoreLock
    {
        public bool Fitted;
        public bool Locked;
        public string KeyId = "";
        public int Kind = 1;
        public bool Pickable = true;
        public uint Cut => KeyRules.Cut(KeyId);
        public bool Holds => Fitted && Locked;
    }
}
