using Net.Wire;
using UnityEngine;

namespace Net
{
    /// <summary>
    /// Events the world process tells clients, and their handlers there. Handlers are kept here
    /// from boot on, and handed to each session's runtime when it is installed; sends without a
    /// session go nowhere.
    /// </summary>
    public static class NetEvents
    {
        public const byte BagRow = 40;
        public const byte BagRowQuiet = 41;
        public const byte BagFull = 42;
        public const byte ItemInstance = 43;
        public const byte Stock = 60;
        public const byte Seated = 61;
        public const byte ShopShut = 62;

        private static readonly NetEventHandler[] Handlers = new NetEventHandler[256];
        private static readonly bool[] AtRender = new bool[256];
        private static INetEvents _impl;

        /// <summary>The running session's events; null offline. Setting it hands over every handler kept.</summary>
        public static INetEvents Impl
        {
            get => _impl;
            set
            {
                _impl = value;
                if (value == null) return;
                for (int i = 0; i < Handlers.Length; i++)
                    if (Handlers[i] != null) value.On((byte)i, Handlers[i], AtRender[i]);
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _impl = null;
            System.Array.Clear(Handlers, 0, Handlers.Length);
            System.Array.Clear(AtRender, 0, AtRender.Length);
        }

        /// <summary>Sets a client's handler for an event kind; atRenderTime holds a remote subject's event until the render tick reaches it.</summary>
        public static void On(byte kind, NetEventHandler handler, bool atRenderTime = false)
        {
            Handlers[kind] = handler;
            AtRender[kind] = atRenderTime;
            _impl?.On(kind, handler, atRenderTime);
        }

        public static NetEventHandler HandlerFor(byte kind) => Handlers[kind];

        /// <summary>To the machine that plays this slot; this machine's own slot has no connection to send to.</summary>
        public static void ToOwner(PlayerSlot slot, byte kind, BitWriter payload)
        {
            if (slot == null || slot.IsLocal) return;
            _impl?.ToPeer(slot.Peer, kind, payload);
        }

        public static void ToPeer(ulong peer, byte kind, BitWriter payload) => _impl?.ToPeer(peer, kind, payload);

        /// <summary>To every machine that has the subject in its interest.</summary>
        public static void ToInterest(NetId subject, byte kind, BitWriter payload) => _impl?.ToInterest(subject, kind, payload);

        public static void ToRadius(Vector2 at, float radius, byte kind, BitWriter payload) => _impl?.ToRadius(at, radius, kind, payload);

        public static void ToAll(byte kind, BitWriter payload) => _impl?.ToAll(kind, payload);
    }
}
