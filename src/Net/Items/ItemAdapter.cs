using System;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Net.Items
{
    // Physical items (`EntityKind.Item`): pose, amount, content and instance
    // travel, and a copy someone is holding is left to him.
    public sealed class ItemAdapter : IEntityAdapter
    {
        public EntityKind Kind => EntityKind.Item;
        public static readonly ItemAdapter Instance = new();

        // `State.Flags` bit 0 - set while the item is in flight.
        public const ushort Flying = 1 << 0;


        #region Serverside
        public void Capture(GameObject go, ref EntityState s)
        {
            if (go == null) return;

            Pose(go, ref s);
            if (go.TryGetComponent(out ItemPickup pickup))
                s.Aux = pickup.Amount;
        }


        /// <summary>
        /// Pose and flyingness read directly off the object.
        /// </summary>
        internal static void Pose(GameObject go, ref EntityState s)
        {
            Transform t = go.transform;
            s.X = Quant.Pos(t.position.x);
            s.Y = Quant.Pos(t.position.y);

            // Only simulated dynamic bodies send velocity; kinematic, static and unsimulated ones
            // send zero.
            if (go.TryGetComponent(out Rigidbody2D rb) && rb.simulated
                && rb.bodyType == RigidbodyType2D.Dynamic)
            {
                s.VX = Quant.Vel(rb.linearVelocity.x);
                s.VY = Quant.Vel(rb.linearVelocity.y);
            }
            else
            {
                s.VX = 0; s.VY = 0;
            }

            s.Look = Angle(t.eulerAngles.z);

            // In flight: a moving part, or a thrown weapon.
            bool flying = go.TryGetComponent(out FlyingPart part) && part.Moving
                || go.TryGetComponent(out WeaponPickup held) && held.IsFlying;
            // Only the Flying bit changes: flags 0b110 while flying become 0b111.
            s.Flags = (ushort)((s.Flags & ~Flying) | (flying ? Flying : 0));
        }


        // One full turn is 256 steps.
        internal static byte Angle(float degrees) =>
            (byte)(Mathf.RoundToInt(Mathf.Repeat(degrees, 360f) / 360f * 256f) & 0xFF);


        /// <summary>
        /// 64 steps give 90 degrees.
        /// </summary>
        internal static float Degrees(byte angle) => angle * (360f / 256f);


        /// <summary>Content, amount, dropped, and the instance payload when
        /// there is one.</summary>
        public void WriteSpawn(GameObject go, BitWriter blob)
        {
            ItemPickup pickup = go != null ? go.GetComponent<ItemPickup>() : null;
            // Field order must match Read: U16, VarU, Bool, Bool, then the instance block.
            // MaxValue is written when there is no pickup.
            blob.U16(pickup != null ? NetContent.Of(pickup.ItemData).Value : ushort.MaxValue);
            blob.VarU(pickup != null ? pickup.Amount : 1);
            blob.Bool(pickup == null || pickup.Dropped);

            InstanceId inst = pickup != null ? pickup.Instance : InstanceId.None;
            // The payload flag is set only when Instances holds data for the id.
            bool has = Instances.TryGet(inst, out InstanceData idata);
            blob.Bool(has);
            if (has) InstanceTable.Write(blob, inst, NetContent.Of(idata.Type), idata);
        }

        // ---- Client ----

        private struct Blob
        {
            public ItemData Item;        // null when the wire could not name one
            public uint Amount;
            public bool Dropped;
            public InstanceId Inst;      // None = no payload, or the block was refused here
        }


        private static Blob Read(ref BitReader blob)
        {
            var b = new Blob
            {
                Item = NetContent.Item(new ContentId(blob.U16())),
                Amount = blob.VarU(),
                Dropped = blob.Bool(),
            };

            if (blob.Bool())
            {
                var d = InstanceTable.Read(ref blob, out InstanceId inst, out ContentId kind);
                d.Type = NetContent.IdOf(kind) ?? "";
                // An unknown kind still has its block read in full, so the reader stays aligned;
                // only the id is dropped.
                b.Inst = d.Type.Length > 0 ? Instances.Table.Put(inst, d) : InstanceId.None;
            }

            return b;
        }
        #endregion


        #region Clientside
        public GameObject Spawn(in Binding binding, ref BitReader blob, in EntityState s)
        {
            Blob b = Read(ref blob);

            // A scene-bound piece already exists in this map and is adopted
            // under the same key the host used.
            GameObject go;
            if (binding.Kind == BindingKind.Scene)
            {
                go = SceneEntities.Adopt(new WorldKey(binding.Key), NetId.None);
            }
            else
            {
                // The blob's item when it named one, else the binding's index.
                ItemData data = b.Item != null ? b.Item : NetContent.Item(new ContentId(binding.Index));
                GameObject prefab = WorldItems.PickupPrefab();
                if (data == null || prefab == null) return null;

                go = Object.Instantiate(prefab, s.Position, Quaternion.identity);
                // Set so SetData below applies the fallback item as well.
                b.Item = data;
            }

            // An object without a pickup is returned as it is, unconfigured.
            if (go == null || !go.TryGetComponent(out ItemPickup pickup)) return go;

            // On, whatever the prefab or scene piece was born as.
            pickup.enabled = true;
            if (b.Item != null) pickup.SetData(b.Item);
            pickup.SetAmount(b.Amount);
            pickup.SetInstance(b.Inst);
            pickup.Lay(s.Position, b.Dropped);
            // `Pose` captures `eulerAngles.z`; lay it back the same way.
            go.transform.rotation = Quaternion.Euler(0, 0, Degrees(s.Look));

            // Held the same way TakeThing's Revert holds a thing laid back down.
            Copies.Hold(go);

            return go;
        }


        /// <summary>
        /// Content, amount and instance ride every blob, so what missed at
        /// spawn can land later.
        /// </summary>
        public void ApplyBlob(GameObject go, ref BitReader blob)
        {
            Blob b = Read(ref blob);

            // The blob is read before the null check, so the reader stays consumed and the
            // instance table is filled either way.
            if (go == null || !go.TryGetComponent(out ItemPickup pickup)) return;
            if (b.Item != null) pickup.SetData(b.Item);

            pickup.SetAmount(b.Amount);
            pickup.SetInstance(b.Inst);
        }


        /// <summary>
        /// The interpolated sample, placed through `Copies`; a copy that is
        /// ours or equipped is left alone.
        /// </summary>
        public void Apply(GameObject go, in InterpSample s)
        {
            if (go == null || Copies.Ours(go)) return;

            if (go.TryGetComponent(out ItemPickup pickup))
            {
                // A thing someone is holding keeps its count and place.
                if (pickup.IsEquipped) return;

                // An explicit count still applies.
                uint a = s.Discrete.Aux;
                // Zero is read as "no count" and never overwrites the amount.
                if (a > 0 && a != pickup.Amount) pickup.SetAmount(a);
            }

            Copies.Place(go, in s);
        }


        public void Despawn(GameObject go, byte reason) => Copies.Let(go, reason);
        #endregion


        /// <summary>
        /// Puts the adapter in the registry before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() => NetEntities.RegisterAdapter(Instance);
    }
}
