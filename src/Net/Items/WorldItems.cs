using System;
using Net.Wire;
using Player;
using RP.Items;
using RP.Jobs;
using Saving;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// The single way a world item - something that is on the ground - comes into being. Only the world process makes
    /// world items; a client asks by request instead.
    ///
    /// The real body is assigned at startup through <see cref="Impl"/>; without one, the world process builds the
    /// pickup prefab itself.
    /// </summary>
    public static class WorldItems
    {
        /// <summary>Whether an item sealed by a given maker is to be taken away as soon as it is spawned</summary>
        public static Func<uint, bool> LetGo;

        /// <summary>The spawn implementation - null until it is assigned</summary>
        public static IWorldItems Impl { get; set; }

        /// <summary>
        /// Instantiates exactly one copy and initializes it as an item. From a client this is refused and returns null,
        /// exactly as <see cref="SpawnThing"/> is.
        /// </summary>
        public static GameObject Spawn(ItemData item, int count, Vector2 at, Vector2 velocity = default, InstanceId inst = default)
        {
            GameObject go = SpawnHere(item, count, at, velocity, inst);

            //An item whose maker's seal is let go is taken away again at once
            if (go != null && !inst.IsNone && LetGo != null)
            {
                ItemTag tag = Instances.TagOf(inst);
                // Taken away only for an item whose maker is a seal and whose maker LetGo says to
                // let go.
                if (tag.HasMaker && JobRules.IsSeal(tag.Maker) && LetGo((uint) tag.Maker))
                {
                    // Destroy takes effect at the end of the frame, so the caller still gets a
                    // non-null object that is about to vanish; Taken is told first.
                    WorldThings.Taken(go);
                    UnityEngine.Object.Destroy(go);
                }
            }

            return go;
        }

        /// <summary>The body behind Spawn - declines at a client, delegates to <see cref="Impl"/>, or builds the pickup
        /// prefab itself where nothing is assigned</summary>
        private static GameObject SpawnHere(ItemData item, int count, Vector2 at, Vector2 velocity, InstanceId inst)
        {
            // A client never makes world items; it gets null and one warning.
            if (Authority.IsClient)
            {
                return Refused(item);
            }

            if (Impl != null)
            {
                // The assigned implementation does its own checks on item, count and prefab.
                return Impl.Spawn(item, count, at, velocity, inst);
            }

            //No implementation: the prefab is instantiated here
            if (item == null || count <= 0)
            {
                return null;
            }

            GameObject prefab = PickupPrefab();
            if (prefab == null)
            {
                return null;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            var pickup = go.GetComponent<ItemPickup>();
            // A prefab without ItemPickup is destroyed again and nothing is returned.
            if (pickup == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            pickup.enabled = true;
            pickup.SetData(item);
            // The cast is only reached with count above zero, so it never wraps.
            pickup.SetAmount((uint) count);
            pickup.SetInstance(inst);
            pickup.Drop(at, velocity);
            return go;
        }

        /// <summary>
        /// Instantiates anything else that is put into the world, by the same one path <see cref="Spawn"/> is. From a
        /// client this is refused and returns null.
        /// </summary>
        /// <param name="prefab">The prefab to instantiate - null means spawn nothing.</param>
        /// <param name="at">World position the object is placed at.</param>
        /// <param name="velocity">Initial velocity on the spawned object's Rigidbody2D, if it has one.</param>
        /// <param name="thingState">A thing's own state as it is saved.</param>
        public static GameObject SpawnThing(GameObject prefab, Vector2 at, Vector2 velocity = default, byte[] thingState = null)
        {
            if (Authority.IsClient)
            {
                return Refused(prefab);
            }

            if (Impl != null)
            {
                return Impl.SpawnThing(prefab, at, velocity, thingState);
            }

            if (prefab == null)
            {
                return null;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // Velocity is only set where it is non-zero and the object has a Rigidbody2D.
            if (velocity != Vector2.zero && go.TryGetComponent(out Rigidbody2D body))
            {
                body.linearVelocity = velocity;
            }
            return go;
        }

        /// <summary>The prefab a world item is made from - the one set on CharacterInventory, else the default empty item</summary>
        public static GameObject PickupPrefab()
        {
            CharacterInventory inventory = CharacterInventory.Instance;
            if (inventory != null && inventory.PickupPrefab != null)
            {
                return inventory.PickupPrefab;
            }

            // Used where CharacterInventory has no instance or no pickup prefab.
            return Content.Prefab("thing/EmptyItem");
        }

        /// <summary>Warns once when a client tries to put something into the world</summary>
        private static GameObject Refused(UnityEngine.Object what)
        {
            // Warned once only; ResetStatics clears the flag for the next session.
            if (!_warned)
            {
                _warned = true;
                Debug.LogWarning("[" + nameof(WorldItems) + "] a client tried to put " +
                                 (what != null ? what.name : "nothing") + " on the ground - only the world process makes " +
                                 "world items (send a request instead); refused");
            }
            return null;
        }
        private static bool _warned;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Impl = null; _warned = false; }
    }

    /// <summary>
    /// The real <see cref="IWorldItems"/> - the one path that spawns a world item, and the one that announces it so it is
    /// replicated.
    /// </summary>
    public sealed class WorldItemsImpl : IWorldItems
    {
        public GameObject Spawn(ItemData item, int count, Vector2 at, Vector2 velocity, InstanceId inst)
        {
            // Nothing is made for a null item or a count of zero or less.
            if (item == null || count <= 0)
            {
                return null;
            }

            GameObject prefab = WorldItems.PickupPrefab();
            if (prefab == null)
            {
                return null;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            var pickup = go.GetComponent<ItemPickup>();
            if (pickup == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            pickup.enabled = true;
            pickup.SetData(item);
            pickup.SetAmount((uint) count);
            pickup.SetInstance(inst);
            pickup.Drop(at, velocity);

            // Announced last, once the pickup is fully set, and never for the cases refused above.
            WorldThings.Loose(go);
            return go;
        }

        public GameObject SpawnThing(GameObject prefab, Vector2 at, Vector2 velocity, byte[] thingState)
        {
            if (prefab == null)
            {
                return null;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // The saved state is applied before the body is woken and the thing is announced.
            Things.Apply(go, Things.Unpack(thingState));

            //A body given a velocity is woken first, or the velocity would move nothing
            if (velocity != Vector2.zero && go.TryGetComponent(out Rigidbody2D body))
            {
                ItemRest.Wake(body);
                body.linearVelocity = velocity;
            }

            WorldThings.Loose(go);
            return go;
        }
    }
}
