using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>
    /// One mapping between network ids and game objects, owned by this layer; ServerReplication and
    /// ClientReplication are given it explicitly instead of reaching it through a type's static.
    /// </summary>
    public sealed class EntityRegistry : INetEntities, IWorldEntities, IEntitySink
    {
        private readonly Dictionary<uint, Entry> _byId = new(1024);
        /// <summary>
        /// Keyed by identity; see ByReference.
        /// </summary>
        private readonly Dictionary<GameObject, NetId> _byObject = new(1024, new ByReference());
        /// <summary>
        /// One flag per byte value of a kind, so each kind warns at most once per registry.
        /// </summary>
        private readonly bool[] _warnedKind = new bool[256];
        private ServerReplication _server;
        private ClientReplication _client;

        public void Bind(ServerReplication server) => _server = server;
        public void Bind(ClientReplication client) => _client = client;
        public int Count => _byId.Count;

        /// <summary>Wired by the entity layer: makes this process's own player-slot body from a
        /// pointer-less spawn record (client only; replaces its author-positioned rest pose).</summary>
        public static OwnBodyMaker MakeOwnBody { get; set; }

        /// <summary>Owner gained/lost for an entity, for the rule objects that hold a handle (the
        /// draggable follows its drag; a player-held trigger releases when its holder drops it).
        /// Subscribe in OnEnable and unsubscribe in OnDisable.</summary>
        public static event Action<NetId, GameObject, bool> Owned;

        /// <summary>Fires after a replica has been made and placed on this process, for the code that
        /// must know when an object became networked.</summary>
        public static event Action<NetId, GameObject> Made;

        /// <summary>Clears the static hooks, so a play session started with domain reload disabled does
        /// not begin with the last session's handlers.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Owned = null;
            Made = null;
            MakeOwnBody = null;
        }

        private static void Raise(Action<NetId, GameObject> listeners, NetId id, GameObject go)
        {
            if (listeners == null)
            {
                return;
            }
            // A throwing subscriber is logged, not rethrown. Any subscribers after it in the
            // invocation list are skipped.
            try
            {
                listeners(id, go);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        public NetId Add(GameObject go, EntityKind kind, in Binding binding, ulong ownerPeer)
        {
            if (_server == null)
            {
                // Server work on a client process: the same soft no as every other server-side call a
                // client's game code can reach — log and return an absent handle, every consumer
                // null-checks it.
                Debug.LogWarning($"[net] NetEntities.Add({(go != null ? go.name : "null")}) on a client: only the world process adds entities");
                return NetId.None;
            }
            if (go == null)
            {
                return NetId.None;
            }
            // Adding an already registered object returns its existing id and makes no second
            // entity.
            if (_byObject.TryGetValue(go, out var existing))
            {
                return existing;
            }
            if (NetEntities.AdapterFor(kind) == null)
            {
                WarnKind(kind, "no adapter: replicated by its position only");
            }
            // While the server records the object, Capture and WriteBlob find it through _adding.
            // The finally clears it even if Add throws, so a later lookup never finds a stale
            // object.
            _adding = go;
            NetId id;
            try
            {
                id = _server.Add(kind, binding, ownerPeer);
            }
            finally
            {
                _adding = null;
            }
            // A None id leaves both maps untouched.
            if (!id.IsNone)
            {
                _byId[id.Value] = new Entry { Go = go, Kind = kind };
                _byObject[go] = id;
            }
            return id;
        }

        public void Remove(NetId id, byte reason)
        {
            if (_server == null)
            {
                return; // Only the server removes entities.
            }
            _server.Remove(id, reason);
            // After Forget, adding the same object again makes a new entity.
            Forget(id);
        }

        public void SetOwner(NetId id, ulong peer) => _server?.SetOwner(id, peer);
        public void Touch(NetId id) => _server?.Touch(id);

        public GameObject Find(NetId id) => _byId.TryGetValue(id.Value, out var e) ? e.Go : null;
        /// <summary>
        /// ReferenceEquals rather than ==, so a destroyed object still finds its id.
        /// </summary>
        public NetId IdOf(GameObject go) => !ReferenceEquals(go, null) && _byObject.TryGetValue(go, out var id) ? id : NetId.None;

        public NetId IdOfOrParent(GameObject go)
        {
            // The object itself is checked first, then each parent; the nearest registered one
            // wins.
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                var id = IdOf(t.gameObject);
                if (!id.IsNone)
                {
                    return id;
                }
            }
            return NetId.None;
        }

        public bool Sample(NetId id, out InterpSample s)
        {
            if (_client != null)
            {
                return _client.Sample(id, out s);
            }
            s = default;
            return false;
        }

        /// <summary>
        /// A client reports its interpolated render tick, a server its live tick, and a process
        /// with neither reports 0.
        /// </summary>
        public double RenderTick => _client != null ? _client.RenderTick
            : _server != null ? _server.ServerTickNow : 0.0;

        /// <summary>The object being added while the server records it, so a Capture or WriteBlob made
        /// from within Add reads it before it is in the table.</summary>
        private GameObject _adding;

        /// <summary>Server only: read the entity's current state, for a snapshot record. An unregistered
        /// or destroyed object is reported back as gone: it is dropped from the table here, so the
        /// interest set — which asked and was not answered — despawns it on every subscribed client.</summary>
        public bool Capture(NetId id, EntityKind kind, ref EntityState state)
        {
            // An id not in the table yet is the object Add is recording.
            var go = _byId.TryGetValue(id.Value, out var entry) ? entry.Go : _adding;
            if (go == null)
            {
                // A destroyed object is not reference-null and is forgotten here. An id that was
                // never in the table has nothing to forget.
                if (!ReferenceEquals(entry.Go, null))
                {
                    Forget(id);
                }
                return false;
            }
            var adapter = NetEntities.AdapterFor(kind);
            if (adapter != null)
            {
                adapter.Capture(go, ref state);
            }
            else
            {
                // With no adapter only the position is written; any other fields of state stay as
                // they were.
                var p = go.transform.position;
                state.X = Quant.Pos(p.x);
                state.Y = Quant.Pos(p.y);
            }
            return true;
        }

        /// <summary>Server only: write the kind's spawn blob from the registered object.</summary>
        public void WriteBlob(NetId id, EntityKind kind, BitWriter blob)
        {
            var go = _byId.TryGetValue(id.Value, out var entry) ? entry.Go : _adding;
            var adapter = NetEntities.AdapterFor(kind);
            if (go != null && adapter != null)
            {
                adapter.WriteSpawn(go, blob);
            }
        }

        /// <summary>Client only: build the replica from a snapshot record.</summary>
        public bool Spawn(NetId id, EntityKind kind, in Binding binding, ref BitReader blob, in EntityState state)
        {
            var adapter = NetEntities.AdapterFor(kind);
            if (adapter == null)
            {
                WarnKind(kind, "no adapter: its spawns are not shown");
                return false;
            }
            var go = adapter.Spawn(in binding, ref blob, in state);
            if (go == null)
            {
                return false;
            }
            _byId[id.Value] = new Entry { Go = go, Kind = kind };
            _byObject[go] = id;
            // Raised only after both maps hold the object, so a handler can Find or IdOf it.
            Raise(Made, id, go);
            return true;
        }

        /// <summary>Client only: the appearance of a long-known replica changed.</summary>
        public void ApplyBlob(NetId id, ref BitReader blob)
        {
            // An unknown id or a destroyed replica is ignored.
            if (!_byId.TryGetValue(id.Value, out var entry) || entry.Go == null)
            {
                return;
            }
            NetEntities.AdapterFor(entry.Kind)?.ApplyBlob(entry.Go, ref blob);
        }

        /// <summary>Client only: where a snapshot put a mirror.</summary>
        public void Apply(NetId id, in InterpSample sample)
        {
            if (!_byId.TryGetValue(id.Value, out var entry) || entry.Go == null)
            {
                return;
            }
            NetEntities.AdapterFor(entry.Kind)?.Apply(entry.Go, sample);
        }

        /// <summary>Client only: out of the protocol's interest set; the object is gone.</summary>
        public void Despawn(NetId id, byte reason)
        {
            if (!_byId.TryGetValue(id.Value, out var entry))
            {
                return;
            }
            // The mapping is dropped even when the object is already destroyed; only a live object
            // goes to its adapter.
            Forget(id);
            if (id == _own)
            {
                _own = NetId.None;
            }
            if (entry.Go != null)
            {
                NetEntities.AdapterFor(entry.Kind)?.Despawn(entry.Go, reason);
            }
        }

        /// <summary>The factory a game assembly installs so this process's own player body is made by
        /// the entity layer: from the record's appearance blob (pointer-less), the snapshot state,
        /// and an author position at or near the requested body pose. Returns null to decline (an
        /// unknown kind) — no body is wired.</summary>
        public delegate GameObject OwnBodyMaker(NetId id, EntityKind kind, ref BitReader appearance, in EntityState state);

        /// <summary>Client only: this process's own body (the robot the player is piloting), made from the
        /// replicated state. The replica is registered under <paramref name="id"/>; returns false when no
        /// body is made.</summary>
        public bool OwnBody(NetId id, EntityKind kind, ref BitReader blob, in EntityState state)
        {
            GameObject go;
            var maker = MakeOwnBody;
            if (maker != null)
            {
                // An installed factory takes precedence over the kind's adapter.
                go = maker(id, kind, ref blob, state);
            }
            else
            {
                var adapter = NetEntities.AdapterFor(kind);
                if (adapter == null)
                {
                    WarnKind(kind, "no adapter: this player's own body (YourBody) is not made");
                    return false;
                }
                go = adapter.Spawn(Binding.Local(), ref blob, state);
            }
            if (go == null)
            {
                return false;
            }
            _own = id;
            _byId[id.Value] = new Entry { Go = go, Kind = kind };
            _byObject[go] = id;
            return true;
        }

        void IEntitySink.Owned(NetId id, bool owned)
        {
            var go = Find(id);
            // Read once, so the null check and the call use the same handler list. go is null for
            // an unregistered id.
            var handlers = Owned;
            if (handlers == null)
            {
                return;
            }
            try
            {
                handlers(id, go, owned);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>This process's own body, once wired (the table holds replicas).</summary>
        private NetId _own;

        private void Forget(NetId id)
        {
            if (!_byId.TryGetValue(id.Value, out var entry))
            {
                return;
            }
            _byId.Remove(id.Value);
            // A reference-null entry never had a key in _byObject. A destroyed one is still
            // removed by its old reference.
            if (!ReferenceEquals(entry.Go, null))
            {
                _byObject.Remove(entry.Go);
            }
        }

        /// <summary>Drop the mapping without despawning objects.</summary>
        public void Clear()
        {
            _byId.Clear();
            _byObject.Clear();
            // The once-per-kind warnings are not reset.
            _own = NetId.None;
        }

        private struct Entry
        {
            public GameObject Go;
            public EntityKind Kind;
        }

        private void WarnKind(EntityKind kind, string what)
        {
            if (_warnedKind[(byte)kind])
            {
                return;
            }
            _warnedKind[(byte)kind] = true;
            Debug.LogWarning($"[net] entity kind {kind}: {what}");
        }

        /// <summary>Identity, not behaviour: two Unity objects that compare equal (destroyed ones)
        /// must not share a slot, and a destroyed one must still be removable by its old reference.</summary>
        private sealed class ByReference : IEqualityComparer<GameObject>
        {
            public bool Equals(GameObject a, GameObject b) => ReferenceEquals(a, b);

            public int GetHashCode(GameObject go) => RuntimeHelpers.GetHashCode(go);
        }
    }
}
