// Stand-in for Netcode for GameObjects' NetworkDelivery: how a message is to be carried.
namespace Unity.Netcode
{
    /// <summary>The stand-in transport runs over TCP, so every kind arrives whole and in order; only Unreliable ones may be dropped when a peer's send queue is full.</summary>
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }
}
