using RP.Glue;
using Modes;
using Player;
using Storage;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Interaction
{
    /// <summary>
    /// The storage slice's dev test: containers placed beside the local player. It is opt-in behind a command-line flag and only
    /// runs in the editor or in debug builds. The test chests show what the kinds do:
    /// - a locked chest whose key is in your bag;
    /// - a locked strongbox you have to pick;
    /// - a chest standing open, where taking from it counts as theft;
    /// - a sack of oats.
    /// Switch the flag off with 'storagetest'.
    /// </summary>
    public static class StorageDev
    {
        public const string Flag = "storagetest";
        public const string RootName = "Storage Test Chests";

        /// <summary>Hooks the scene loads when the flag is on, and runs once for the scene already loaded.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // Unsubscribing first keeps at most one handler attached if this runs again, and
            // leaves none when the flag or build doesn't allow the test.
            SceneManager.sceneLoaded -= Loaded;
            if (!Allowed() || !ModeArgs.HasFlag(System.Environment.GetCommandLineArgs(), Flag)) return;
            SceneManager.sceneLoaded += Loaded;
            // The scene already open loaded before this handler was attached, so it gets its pass
            // here directly.
            Loaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        static bool Allowed()
        {
            return Application.isEditor || Debug.isDebugBuild;
        }

        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Nothing is placed outside "MainGame" or before the local player has a body, and a
            // skipped scene isn't retried until another scene loads.
            bool chosen = scene.name == "MainGame";
            if (!chosen || Net.Roster.Local?.Body == null) return;
            ChestSpawner.SpawnVillage();
            TestChests();
        }

        /// <summary>Lays the test boxes where the local player stands. Replaces any like it - the dev control's redo handle.</summary>
        public static System.Collections.Generic.List<Chest> TestChests()
        {
            Character body = Net.Roster.Local?.Body != null ? Net.Roster.Local.Body.GetComponent<Character>() : null;
            if (body == null) { Debug.LogWarning("[storage] no player to put the test chests by"); return new System.Collections.Generic.List<Chest>(); }
            // Destroy takes effect at the end of the frame, so the old root still exists, under
            // the same name, for the rest of this frame.
            GameObject previous = GameObject.Find(RootName);
            if (previous != null) Object.Destroy(previous);

            Transform home = new GameObject(RootName).transform;
            Vector2 spot = body.transform.position;
            // The chests sit in a row to the player's right. For a player at (10, 5) they land at
            // x 11.6, 13.0, 14.2 and 15.2, all at y 5.4.
            Vector2 lane = spot + new Vector2(1.6f, 0.4f);
            System.Collections.Generic.List<Chest> made = new System.Collections.Generic.List<Chest>();

            // The miller's chest: locked, and its key is the one already in your bag - KeyItems.Give below.
            made.Add(ChestSpawner.Make(home, lane, ContainerKind.TableDrawer, "Test: the miller's chest", c =>
            {
                c.title = "The miller's chest"; c.ownerName = "Juraj the miller"; c.ownerAccount = "npc:Juraj";
                // This keyId has to match the one handed out by KeyItems.Give further down, or the
                // key in the bag won't open this chest.
                c.hasLock = true; c.locked = true; c.keyId = "mill.chest"; c.keyLabel = "the miller's chest";
                Fill(c, ("FlourSack", 2), ("Oats", 5), ("Honey", 1), ("Cheese", 2), ("Groschen", 30), ("LinenCloth", 3), ("Salt", 4));
            }));
            // The reeve's fine strongbox across: locked, no key - pick it.
            made.Add(ChestSpawner.Make(home, lane + new Vector2(1.4f, 0), ContainerKind.Strongbox, "Test: the reeve's strongbox", c =>
            {
                c.title = "The reeve's strongbox"; c.ownerName = "the reeve"; c.ownerAccount = "npc:Reeve";
                c.hasLock = true; c.locked = true; c.lockKind = LockKind.Fine; c.keyId = "reeve.box"; c.keyLabel = "the reeve's strongbox";
                Fill(c, ("Groschen", 60), ("DebtNote", 1));
            }));
            // A chest standing open: taking from it counts as theft.
            made.Add(ChestSpawner.Make(home, lane + new Vector2(2.6f, 0), ContainerKind.LinenChest, "Test: the miller's open chest", c =>
            {
                c.title = "The miller's linen chest"; c.ownerName = "Juraj the miller"; c.ownerAccount = "npc:Juraj";
                Fill(c, ("LinenCloth", 4), ("TallowCandle", 3), ("Beeswax", 2));
            }));
            // A sack of feed: the smallest container, anyone's.
            made.Add(ChestSpawner.Make(home, lane + new Vector2(3.6f, 0), ContainerKind.Sack, "Test: a sack of oats", c =>
            {
                c.title = "A sack of oats";
                Fill(c, ("Oats", 24));
            }));
            // Only the local player's bag gets the key.
            KeyItems.Give(CharacterInventory.Of(body), "mill.chest", "the miller's chest", 1);
            Debug.Log("[storage] test chests by the player: the miller's (locked, key in your bag), the reeve's strongbox (pick it), the miller's open chest (theft if seen), a sack of oats");
            return made;
        }

        /// <summary>Puts every planned house's door key in the local bag. Safe to repeat.</summary>
        public static void GiveHouseKeys()
        {
            CharacterInventory bag = CharacterInventory.Of(Net.Roster.Local?.Body != null ? Net.Roster.Local.Body.GetComponent<Character>() : null);
            if (bag == null) return;
            StoragePlan plan = ChestSpawner.LoadPlan();
            foreach (PlannedHouse house in plan.Houses) KeyItems.Give(bag, house.KeyId, house.Label, 1);
            // Every planned container outside a house that has a key also gets its key.
            foreach (PlannedContainer post in plan.Containers)
                if (post.House == null && post.KeyId.Length > 0) KeyItems.Give(bag, post.KeyId, post.KeyLabel, 1);
            // The count covers houses only, not the keys for containers standing outside houses.
            Debug.Log($"[storage] {plan.Houses.Count} house keys given");
        }

        static void Fill(Chest c, params (string id, int amount)[] items)
        {
            foreach ((string id, int amount) entry in items)
            {
                ItemData it = RpItemRegistry.Item(entry.id);
                // Ids the registry doesn't know are skipped without a message. Amounts are cast to
                // uint.
                if (it != null) c.contents.Add(new CharacterInventory.StartingItem { item = it, amount = (uint)entry.amount });
            }
        }
    }
}
