/*
 * Offers four ways to address a message: one peer, whoever has an interest in a NetId, everyone
 * within a radius of a point, or everyone. Each message is a kind byte with a BitWriter payload,
 * and On binds a handler to a kind, optionally run at render time.
 */
using Net.Wire;
using UnityEngine;

namespace Net
{
    /// <summary>What NetEvents forwards to while a session runs.</summary>
    public interface INetEvents
    {
        void ToPeer(ulong peer, byte kind, BitWriter payload);
        void ToInterest(NetId subject, byte kind, BitWriter payload);
        void ToRadius(Vector2 at, float radius, byte kind, BitWriter payload);
        void ToAll(byte kind, BitWriter payload);
        void On(byte kind, NetEventHandler handler, bool atRenderTime);
    }
}
