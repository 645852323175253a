using System;
using System.Collections.Generic;
using Environment;
using Player;
using Saving;
using RP.Glue;
using RP.Items;
using Saving;
using Storage;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Interaction
{
    /// <summary>
    /// Puts the world's containers where the village plan says they are,
    /// each under its key, and keys the plan's houses to their doors.
    /// </summary>
    /// <remarks>
    /// A container already in the scene under its name is left alone, so
    /// spawning twice adds nothing.
    /// </remarks>
    public static class ChestSpawner
    {
        /// <summary>The plan's file, read by <see cref="RpResources"/>.</summary>
        public const string PlanFile = "plan_storage.json";

        /// <summary>The object the spawned containers are put under.</summary>
        public const string RootName = "RP Village Chests";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Cleared before any scene wakes, so no keyed model or key name outlives a play
            // session.
            ContainerRegistry.Shared.Clear();
            KeyNames.Shared.Clear();
        }

        /// <summary>Before the scene loads: registers the containers' save section, which brings every chest's lock in line once restored, and clears the registry when a scene unloads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Once the containers' section is restored, every enabled chest brings its lock and
            // lid in line with it.
            Stores.Register(new ContainersSection(ContainerRegistry.Shared)
            {
                Restored = SyncAll
            });
            // Removed first, so booting twice does not clear twice per unload.
            SceneManager.sceneUnloaded -= Unloaded;
            SceneManager.sceneUnloaded += Unloaded;
        }

        /// <summary>
        /// Keyed chests in the next scene then build fresh models rather than sharing the old
        /// scene's.
        /// </summary>
        static void Unloaded(Scene scene) => ContainerRegistry.Shared.Clear();

        static void SyncAll()
        {
            foreach (var c in Chest.All)
                if (c != null)
                    c.SyncLock();
        }

        /// <summary>The village's plan from its file. Missing file: a warning and an empty plan.</summary>
        public static StoragePlan LoadPlan()
        {
            var json = RpResources.ReadText(PlanFile);
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogWarning($"[storage] Resources/RP/{PlanFile} is missing");
                return new StoragePlan();
            }

            return StoragePlan.Parse(json);
        }

        /// <summary>Checks the plan, keys its houses and spawns its containers. Returns what it added.</summary>
        public static List<Chest> SpawnVillage()
        {
            var plan = LoadPlan();
            // Problems are only warned about; spawning still goes on.
            foreach (var why in plan.Validate(id => RpItemRegistry.Item(id) != null))
                Debug.LogWarning("[storage] plan: " + why);

            RegisterHouses(plan);
            var added = Spawn(plan);
            Debug.Log($"[storage] {added.Count} containers of the {plan.Village} plan in place ({plan.Containers.Count} planned, {plan.Houses.Count} houses keyed)");
            return added;
        }

        /// <summary>
        /// The plan's houses' keys on their doors, so one key opens every
        /// door of that house.
        /// </summary>
        public static void RegisterHouses(StoragePlan plan)
        {
            foreach (var h in plan.Houses)
                DoorKeys.Register(new Vector2(h.X, h.Y), h.Radius, h.KeyId, h.Label);
            var placed = DoorKeys.Refresh();
            if (placed > 0)
                Debug.Log($"[storage] {placed} standing doors keyed to their houses");
        }

        /// <summary>
        /// Spawns what the plan asks under <see cref="RootName"/>. A
        /// container without an id, or one already in the scene under its
        /// name, is skipped.
        /// </summary>
        public static List<Chest> Spawn(StoragePlan plan)
        {
            var added = new List<Chest>();
            var root = GameObject.Find(RootName) ?? new GameObject(RootName);
            foreach (var planned in plan.Containers)
            {
                // Skipped by object name, "RP " plus the id, so spawning again adds nothing. An
                // object renamed away from that gets a second container.
                if (string.IsNullOrEmpty(planned.Id) || GameObject.Find("RP " + planned.Id) != null)
                    continue;
                var chest = Make(root.transform, new Vector2(planned.X, planned.Y), planned.Kind, "RP " + planned.Id, c =>
                {
                    c.key = planned.Id;
                    c.title = planned.Title;
                    c.slots = planned.Slots;
                    c.maxKg = planned.MaxKg;
                    // Only the field matching the owner's kind gets the id. An owner of any other
                    // kind leaves the chest owned by nobody.
                    c.ownerRole = planned.Owner.Kind == OwnerKind.Role ? planned.Owner.Id : "";
                    c.ownerAccount = planned.Owner.Kind == OwnerKind.Account ? planned.Owner.Id : "";
                    c.ownerArea = planned.Owner.Kind == OwnerKind.Area ? planned.Owner.Id : "";
                    c.ownerName = planned.Owner.Name ?? "";
                    // A key id alone fits a lock, which stays open unless the plan locks it.
                    c.hasLock = planned.KeyId.Length > 0 || planned.Locked;
                    c.locked = planned.Locked;
                    c.keyId = planned.KeyId;
                    c.keyLabel = planned.KeyLabel;
                    // A negative kind keeps the chest's default.
                    if (planned.LockKind >= 0)
                        c.lockKind = (LockKind)planned.LockKind;
                    foreach (var s in planned.Contents)
                    {
                        var item = RpItemRegistry.Item(s.Id);
                        // Item ids the registry does not know are dropped here; Validate already
                        // warned about them.
                        if (item != null)
                            c.contents.Add(new CharacterInventory.StartingItem { item = item, amount = (uint)s.Count });
                    }
                });
                added.Add(chest);
            }

            return added;
        }

        /// <summary>
        /// A chest made whole: an object with its look, its collider and
        /// its <see cref="Chest"/>, set up by <paramref name="set"/> while
        /// still inactive, then woken.
        /// </summary>
        public static Chest Make(Transform parent, Vector2 at, ContainerKind kind, string name,
            Action<Chest> set = null)
        {
            var obj = new GameObject(name);
            // Inactive, so Chest.Awake waits until set has filled in key, owner, lock and
            // contents. Activating it first would make the model from empty fields.
            obj.SetActive(false);
            if (parent != null)
                obj.transform.SetParent(parent, false);
            // Set after parenting, so the world position is exactly at.
            obj.transform.position = at;

            var look = new GameObject("Look");
            look.transform.SetParent(obj.transform, false);
            var sprites = look.AddComponent<SpriteRenderer>();
            sprites.sortingLayerName = "Default";
            sprites.spriteSortPoint = SpriteSortPoint.Pivot;
            sprites.sprite = ChestLooks.Sprite(kind, false);

            // The collider covers the kind's foot, from the pivot up.
            var k = StorageKinds.Of(kind);
            var box = obj.AddComponent<BoxCollider2D>();
            box.size = new Vector2(k.FootW, k.FootD);
            // Half the depth up puts the box's lower edge on the pivot: FootD 1 gives an offset of
            // 0.5, covering 0..1.
            box.offset = new Vector2(0f, k.FootD * 0.5f);

            var chest = obj.AddComponent<Chest>();
            chest.kind = kind;
            // Given here, so Awake need not search its children.
            chest.look = sprites;
            set?.Invoke(chest);
            obj.SetActive(true);
            return chest;
        }
    }
}
