using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>How gameplay code makes or removes a replicated entity.
    /// The methods forward to whatever the current process
    /// installed; forwarding nothing is correct in edit mode and in the
    /// menu with no session.
    /// </summary>
    public static class NetEntities
    {
        public static INetEntities Impl { get; set; }

        /// <summary>Register a per-kind adapter. Call from a
        /// RuntimeInitializeOnLoadMethod in the module that defines the
        /// kind, before any scene is loaded, so both process styles see
        /// it.</summary>
        public static void RegisterAdapter(IEntityAdapter adapter)
        {
            // The kind as a byte picks the slot, so a kind holds one adapter. Registering the same
            // kind again replaces it, and null is ignored.
            if (adapter != null) Adapters[(byte)adapter.Kind] = adapter;
        }

        /// <summary>
        /// Null for a kind that has no registered adapter.
        /// </summary>
        public static IEntityAdapter AdapterFor(EntityKind kind) => Adapters[(byte)kind];

        public static NetId Add(GameObject go, EntityKind kind, in Binding binding, ulong ownerPeer = 0)
            => Impl != null ? Impl.Add(go, kind, binding, ownerPeer) : NetId.None;

        public static void Remove(NetId id, byte reason) => Impl?.Remove(id, reason);

        public static void SetOwner(NetId id, ulong peer) => Impl?.SetOwner(id, peer);

        public static void Touch(NetId id) => Impl?.Touch(id);

        public static GameObject Find(NetId id) => Impl?.Find(id);

        public static NetId IdOf(GameObject go) => Impl != null ? Impl.IdOf(go) : NetId.None;

        // Like the other static systems these are cleared when play
        // restarts without a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Impl = null;
            // Adapters are wiped too, so their registrations have to run again on every play
            // start.
            System.Array.Clear(Adapters, 0, Adapters.Length);
        }

        /// <summary>
        /// 256 slots cover every value the byte cast of a kind can take.
        /// </summary>
        static readonly IEntityAdapter[] Adapters = new IEntityAdapter[256];
    }
}
