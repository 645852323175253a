using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Net.Bodies;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using Saving;
using UnityEngine;

namespace Net.Items
{
    // Every ground item world matches: rifles, grenade boxes, and weapons the players throw.
    public sealed class ThingAdapter : IEntityAdapter
    {
        public static readonly ThingAdapter Instance = new();

        /// <summary>How long, in seconds, an object's packed state is reused before it is packed again.</summary>
        public const double StateKeptFor = 1;


        /// <summary>How far, in seconds, a thrown item is run ahead of the newest report.</summary>
        public const float MostAhead = 0.35f;

        // The state flag an item carries while it flies from a throw.
        private const int ThrownFlag = 1;

        // The largest packed state a record may carry.
        private const int MostStateBytes = 4096;


        public EntityKind Kind => EntityKind.Thing;
        GameObject IEntityAdapter.Spawn(in Binding binding, ref BitReader blob, in EntityState s) =>
            Spawn(in binding, ref blob, in s);
        void IEntityAdapter.Apply(GameObject go, in InterpSample s) => Apply(go, in s);

        /// <summary>Pose, velocity, kinematic mode and contents — everything that changes how it rests.</summary>
        public void Capture(GameObject go, ref EntityState s)
        {
            if (go != null) ItemAdapter.Pose(go, ref s);
        }

        // Packing an object for every record is costly, so each packed state is kept for a while and reused.
        private static readonly Dictionary<GameObject, Packed> Cache = new(new ByReference());
        private static readonly List<GameObject> Stale = new();

        private struct Packed { public double At; public byte[] State; }
        private static byte[] StateOf(GameObject go)
        {
            var now = Time.unscaledTimeAsDouble;
            // A packed state younger than StateKeptFor is reused as is, so an object is packed at
            // most about once a second however many records go out.
            if (Cache.TryGetValue(go, out var p) && now - p.At < StateKeptFor) return p.State;
            // Objects Unity destroyed leave the table rather than accumulating between scenes.
            if (Cache.Count > 256)
            {
                // The sweep runs only once the table passes 256 entries. Keys go into Stale first
                // because a Dictionary cannot lose entries while it is being enumerated.
                Stale.Clear();
                // Unity's == reports a destroyed object as null, so this drops destroyed objects
                // as well as expired entries.
                foreach (var c in Cache) if (c.Key == null || now - c.Value.At >= StateKeptFor) Stale.Add(c.Key);
                foreach (var g in Stale) Cache.Remove(g);
            }
            var bytes = Things.Pack(Things.State(go, true));
            Cache[go] = new Packed { At = now, State = bytes };
            return bytes;
        }

        /// <summary>
        /// `is not null` skips Unity's null override, so an object that is already destroyed can
        /// still have its entry removed.
        /// </summary>
        internal static void Forget(GameObject go) { if (go is not null) Cache.Remove(go); }
        public void WriteSpawn(GameObject go, BitWriter blob)
        {
            // Which prefab the item is.
            blob.U16(go != null ? BodyContent.Of(go).Value : ushort.MaxValue);
            // The packed state, then who threw it and how many times, so a late joiner credits the right body.
            var b = go != null ? StateOf(go) : null;
            // Capped at MostStateBytes because ReadState throws on any longer length.
            int n = b != null ? Mathf.Min(b.Length, MostStateBytes) : 0;
            // The length goes first so the reader knows how many state bytes follow.
            blob.VarU((uint)n);
            if (n > 0) blob.Bytes(b, 0, n);
            var pickup = go != null && go.TryGetComponent<WeaponPickup>(out var p) ? p : null;
            // 0 means no thrower. Spawn and Now treat such an item as not thrown and do not run it
            // ahead.
            blob.U32(pickup != null ? pickup.ThrowerBody : 0u);
            blob.U16(pickup != null ? pickup.ThrowCount : (ushort)0);
        }

        // The one place a thing record is read off the link, shared by a copy that already exists and one
        // spawning from the blob. A length past the limit is taken as unreadable rather than as a shorter thing.
        private static byte[] ReadState(ref BitReader blob, out ContentId content)
        {
            content = new ContentId(blob.U16());
            uint n = blob.VarU();
            // Checked before allocating, so a corrupt length cannot make the reader allocate a
            // huge array.
            if (n > MostStateBytes) throw new WireException("Thing state of " + n + " bytes");
            var b = new byte[n];
            if (n > 0) blob.Bytes(b, 0, (int)n);
            return b;
        }

        public GameObject Spawn(in Binding binding, ref BitReader blob, in EntityState s)
        {
            // Fewer than 16 bits cannot even hold the content id, so nothing is spawned.
            if (blob.BitsLeft < 16) return null;
            var state = ReadState(ref blob, out var content);
            uint thrower = blob.U32();
            ushort throws = blob.U16();

            GameObject go;
            if (binding.Kind == BindingKind.Scene)
            {
                go = SceneEntities.Adopt(new WorldKey(binding.Key), NetId.None);
            }
            else
            {
                // The record names the prefab; without one the binding's index does.
                var prefab = BodyContent.Prefab(content.IsNone ? new ContentId(binding.Index) : content);
                if (prefab == null) return null;
                go = UnityEngine.Object.Instantiate(prefab, s.Position, Quaternion.identity);
            }
            if (go == null) return null;

            // The item's saved state, so a viewer's copy shows what the original does instead of a pristine one.
            Things.Apply(go, Things.Unpack(state));
            Things.Lay(go, s.Position, ItemAdapter.Degrees(s.Look), true);
            if (go.TryGetComponent<WeaponPickup>(out var pickup))
            {
                pickup.ThrowerBody = thrower;
                pickup.ThrowCount = throws;
            }
            Copies.Hold(go);

            // A weapon caught in flight starts where it has flown to by now, not where the report left it.
            if (thrower != 0 && s.Velocity.sqrMagnitude > 0.0001f)
            {
                var sample = new InterpSample
                {
                    Pos = s.Position, Vel = s.Velocity, LookDegrees = ItemAdapter.Degrees(s.Look), Discrete = s
                };
                var now = Now(go, in sample);
                Copies.Place(go, in now);
            }

            return go;
        }

        public void ApplyBlob(GameObject go, ref BitReader blob)
        {
            if (blob.BitsLeft < 16) return;
            // The whole record is read even when it is not applied, so the reader stays aligned
            // with whatever follows.
            var state = ReadState(ref blob, out _);
            uint thrower = blob.U32();
            ushort throws = blob.U16();
            // Copies that Copies.Ours reports are left as they stand.
            if (go != null && !Copies.Ours(go))
            {
                Things.Apply(go, Things.Unpack(state));
                if (go.TryGetComponent<WeaponPickup>(out var pickup))
                {
                    pickup.ThrowerBody = thrower;
                    pickup.ThrowCount = throws;
                }
            }
        }

        public void Apply(GameObject go, in InterpSample s)
        {
            if (go != null && !Copies.Ours(go))
            {
                var now = Now(go, in s);
                Copies.Place(go, in now);
            }
        }

        /// <summary>Where a thrown weapon has flown to by now under its drag, rather than where the newest
        /// report put it; a throw that would knock a body down stops where it does.</summary>
        private static InterpSample Now(GameObject go, in InterpSample s)
        {
            var client = ReplicationRuntime.Client;
            if (client == null || s.Vel.sqrMagnitude < 0.0001f ||
                !go.TryGetComponent<WeaponPickup>(out var pickup) || pickup.ThrowerBody == 0) return s;
            // Seconds between the newest server tick and the rendered one, kept within 0 to
            // MostAhead. At 60 Hz, a 12-tick gap gives 0.2 s; a 30-tick gap gives 0.5 s, cut to
            // 0.35.
            float ahead = Mathf.Clamp((float)((client.ServerTickNow - client.RenderTick) / ReplicationRuntime.TickHz),
                                      0f, MostAhead);
            bool thrown = (s.Discrete.Flags & ThrownFlag) != 0;
            float drag = thrown ? pickup.throwDrag : pickup.linearDrag;
            // Distance under exponential drag is v·(1−e^(−k·t))/k. With drag 2 and ahead 0.35,
            // that is (1−0.497)/2 ≈ 0.25 s of velocity. Near zero drag the limit is plain t, which
            // also avoids dividing by almost nothing.
            float move = drag > 0.001f ? (1f - Mathf.Exp(-drag * ahead)) / drag : ahead;
            var now = s;
            now.Pos = s.Pos + s.Vel * move;
            // The path from the reported point to the predicted one is tested, so a knock-down in
            // between is not flown through.
            if (thrown && StandIn.KnockedAt(s.Pos, now.Pos, NpcNet.CharacterOf(pickup.ThrowerBody), out var down))
                now.Pos = down;
            return now;
        }

        public void Despawn(GameObject go, byte reason) => Copies.Let(go, reason);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Statics can outlive a play session when domain reload is off, so entries from an
            // earlier session are dropped here.
            Cache.Clear();
            NetEntities.RegisterAdapter(Instance);
        }

        // Keys by the object itself, so a destroyed object still finds its entry.
        private sealed class ByReference : IEqualityComparer<GameObject>
        {
            /// <summary>
            /// Reference identity and RuntimeHelpers.GetHashCode bypass UnityEngine.Object's
            /// overrides, so a key keeps its hash and match after the object is destroyed.
            /// </summary>
            public bool Equals(GameObject a, GameObject b) => ReferenceEquals(a, b);
            public int GetHashCode(GameObject go) => RuntimeHelpers.GetHashCode(go);
        }
    }
}
