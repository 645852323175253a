using Net.Wire;
using Player;

namespace Net
{
    /// <summary>One player in the session: who he is, where his messages go, and the body he plays.</summary>
    public sealed class PlayerSlot
    {
        /// <summary>The session peer his messages go to.</summary>
        public ulong Peer;
        public string Account = "";
        public string Name = "";
        public PlayerRoles Roles;
        /// <summary>This machine's own player.</summary>
        public bool IsLocal;
        /// <summary>The last measured round trip, in milliseconds; 0 while none is known.</summary>
        public float RttMs;
        /// <summary>The body he plays, where he has one.</summary>
        public PlayerMovement Body;
        /// <summary>The networked id of that body; None while he has none.</summary>
        public NetId BodyId = NetId.None;

        public override string ToString() => $"{Name} ({Account}, peer {Peer})";
    }
}
