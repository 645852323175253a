using System;
using System.Collections.Generic;
using Player;
using Saving;
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// Carcass drops - what falls off a creature when it dies.
    ///
    /// Nothing here is a species: <see cref="DropTable"/> assets say it, and which
    /// animal a table is for is a list of kind names in it. A body says what it is
    /// the same way, plus whether it is female or male, young, and laying, which
    /// are what scope a drop to a body rather than to a species.
    /// </summary>
    public static class Carcasses
    {
        /// <summary>
        /// A body has been lain - whoever it is fires this, from its death. Every
        /// module that means to harvest hangs off it.
        /// </summary>
        public static event Action<Component, Drops.Body> Laid;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Laid = null;

        /// <summary>
        /// Tell the world a body has been lain.
        /// </summary>
        public static void Lay(Component body, Drops.Body drop)
        {
            // A null body is not announced.
            if (body != null)
                Laid?.Invoke(body, drop);
        }
    }
    [CreateAssetMenu(fileName = "Drops", menuName = "Drop Table")]
    public class DropTable : ScriptableObject
    {
        /// <summary>When a drop falls.</summary>
        public enum When
        {
            [Tooltip("Falls round the body the moment it dies.")]
            Killed,
            [Tooltip("Taken off the carcass by skinning it (the RP husbandry's Skin).")]
            Skinned,
            [Tooltip("Cut from the carcass by butchering it (the RP husbandry's Butcher).")]
            Butchered
        }

        /// <summary>Which sex a drop is for - Any is the beast whatever it is.</summary>
        public enum Sex
        {
            Any,
            Female,
            Male
        }

        /// <summary>Which half of life a drop is for.</summary>
        public enum Age
        {
            Any,
            Grown,
            Young
        }

        /// <summary>What is said about these creatures, when somebody comes to edit this.</summary>
        [TextArea(2, 6)]
        public string notes;

        /// <summary>
        /// Which creatures this table is for, by kind - "Hen", "Cock", "Ewe",
        /// "WildBoar", "Horse", "Crow", "Starling", and whatever a mod brings.
        /// </summary>
        [Tooltip("The creatures it is for, by kind: Hen, Cock, Ewe, WildBoar, Horse, Crow, Starling...")]
        public string[] creatures = Array.Empty<string>();

        public Drop[] drops = Array.Empty<Drop>();

        [Serializable]
        public class Drop
        {
            /// <summary>The item. Empty: the item with the id below, once the Dialogue Studio import has made it.</summary>
            [Tooltip("The item. Empty: the item with the id below, once the Dialogue Studio import has made it.")]
            public ItemData item;

            /// <summary>The item's id in the Dialogue Studio - filled from the item when one is set.</summary>
            [Tooltip("The item's id in the Dialogue Studio - filled from the item when one is set.")]
            public string id;

            public When when = When.Killed;
            public Sex sex = Sex.Any;
            public Age age = Age.Any;

            /// <summary>Only a hen or duck with that day's egg still in her.</summary>
            [Tooltip("Only a hen or duck with that day's egg still in her.")]
            public bool laying;

            /// <summary>The item this falls as - the local one, or by its id.</summary>
            public ItemData Item => item != null ? item : Content.Item("item/" + id);

            /// <summary>How many, from x to y.</summary>
            [Tooltip("How many, from x to y.")]
            public Vector2Int count = new Vector2Int(1, 1);

            [Range(0, 1)]
            public float chance = 1f;
        }
    }

    /// <summary>
    /// The tables themselves: one for each kind of creature, shared by everything
    /// of that kind.
    /// </summary>
    public static class Drops
    {
        /// <summary>What it takes to say whether a drop is for a body.</summary>
        public struct Body
        {
            public string kind;
            public bool female;
            public bool male;
            public bool young;
            public bool laying;

            /// <summary>
            /// With female and male both false, only rows with Sex.Any fit.
            /// </summary>
            public Body(string kind, bool female = false, bool male = false, bool young = false, bool laying = false)
            {
                this.kind = kind;
                this.female = female;
                this.male = male;
                this.young = young;
                this.laying = laying;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _tables = null;
            Missing.Clear();
        }

        /// <summary>
        /// The table for a body, or null when no table names its kind. The last
        /// table loaded that names a kind wins.
        /// </summary>
        public static DropTable TableOf(string kind)
        {
            if (string.IsNullOrEmpty(kind))
                return null;
            if (_tables == null)
            {
                // Kinds are matched ignoring case. The table map is built once, on the first ask,
                // and only rebuilt after ResetStatics.
                _tables = new Dictionary<string, DropTable>(StringComparer.OrdinalIgnoreCase);
                foreach (var table in Modding.ModResources.LoadAll<DropTable>("Drops"))
                    foreach (var c in table.creatures)
                        if (!string.IsNullOrEmpty(c))
                            _tables[c.Trim()] = table;
            }
            return _tables.TryGetValue(kind, out var one) ? one : null;
        }

        /// <summary>Whether a body has anything to say at this time.</summary>
        public static bool Has(Body body, DropTable.When when)
        {
            var table = TableOf(body.kind);
            if (table == null)
                return false;
            // A row whose item does not resolve does not count here.
            foreach (var drop in table.drops)
                if (drop != null && drop.when == when && Fits(drop, body)
                    && drop.Item != null)
                    return true;
            return false;
        }

        /// <summary>
        /// Let what it drops at this time fall round a body, and report what it
        /// was. Nothing is made on a client.
        /// </summary>
        public static List<ItemPickup> Fall(Body body, Vector3 at, Vector2 way,
            DropTable.When when = DropTable.When.Killed, float spread = 0.3f)
        {
            var made = new List<ItemPickup>();
            // A client always gets an empty list, never null.
            if (Net.Authority.IsClient)
                return made;
            var table = TableOf(body.kind);
            var prefab = Net.Items.WorldItems.PickupPrefab();
            if (table == null || prefab == null)
                return made;
            // A zero direction gives no push. Anything else is normalised, so only the direction
            // matters.
            Vector2 push = way.sqrMagnitude > 1e-6f ? way.normalized : Vector2.zero;
            foreach (var drop in table.drops)
            {
                // A chance of 1 always falls.
                if (drop == null || drop.when != when || !Fits(drop, body)
                    || UnityEngine.Random.value > drop.chance)
                    continue;
                // The int Random.Range excludes its upper bound, so the + 1 makes y inclusive. For
                // example, a count of (1, 3) gives 1, 2 or 3.
                int n = UnityEngine.Random.Range(drop.count.x, drop.count.y + 1);
                var item = drop.Item;
                // A roll of zero or below makes nothing.
                if (n <= 0)
                    continue;
                if (item == null)
                {
                    // The id names no item yet - say so once rather than failing silently.
                    if (Missing.Add(drop.id))
                        Debug.LogWarning(
                            $"[Drops] {table.name}: no item '{drop.id}' yet - import it from the Dialogue Studio.");
                    continue;
                }
                // A stackable thing is one pickup carrying the amount; anything
                // else is that many separate things.
                int each = item.Stackable ? 1 : n;
                uint amount = (uint)(item.Stackable ? Mathf.Min(n, (int)item.StackSize) : 1);
                for (int i = 0; i < each; i++)
                {
                    var made2 = Toss(prefab, item, amount, at, push, spread);
                    if (made2 != null)
                        made.Add(made2);
                }
            }
            return made;
        }

        /// <summary>Whether a drop is for this particular body.</summary>
        private static bool Fits(DropTable.Drop drop, Body body)
        {
            if (drop.sex == DropTable.Sex.Female && !body.female)
                return false;
            if (drop.sex == DropTable.Sex.Male && !body.male)
                return false;
            if (drop.age == DropTable.Age.Grown && body.young)
                return false;
            if (drop.age == DropTable.Age.Young && !body.young)
                return false;
            return !drop.laying || body.laying;
        }

        /// <summary>Make one drop - the same pickup a thrown one settles into,
        /// tossed with a shove away from the point of impact.</summary>
        private static ItemPickup Toss(GameObject prefab, ItemData item, uint amount, Vector3 at,
            Vector2 push, float spread)
        {
            // Network mode: spawn through the shared seam so every peer sees the drop.
            if (Net.Items.WorldItems.Impl != null)
            {
                // In network mode the scatter is applied to the origin, and the push is scaled by
                // spread × 2 as the launch.
                Vector2 origin = (Vector2)at + UnityEngine.Random.insideUnitCircle * spread;
                var spawned = Net.Items.WorldItems.Spawn(item, (int)amount, origin,
                    push * spread * 2f, default);
                return spawned != null ? spawned.GetComponent<ItemPickup>() : null;
            }
            // In local mode, a prefab without ItemPickup is destroyed and counts as nothing made.
            var drop = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            var pickup = drop.GetComponent<ItemPickup>();
            if (pickup == null)
            {
                UnityEngine.Object.Destroy(drop);
                return null;
            }
            pickup.enabled = true;
            pickup.SetData(item);
            pickup.SetAmount(amount);
            Vector2 offset = UnityEngine.Random.insideUnitCircle * spread;
            offset.y *= 0.4f;   // an overhead view: ground depth is the vertical
            Vector2 flick = push * UnityEngine.Random.Range(0.4f, 1.2f)
                            + UnityEngine.Random.insideUnitCircle * 0.8f;
            // With the default spread of 0.3, the flick is scaled by 1.2.
            flick *= spread * 4f;
            flick.y *= 0.4f;
            Vector3 spot = at + (Vector3)offset;
            // The landing spot's own y is passed as the ground height to settle on.
            pickup.Toss(spot, flick, spot.y);
            return pickup;
        }

        private static Dictionary<string, DropTable> _tables;

        /// <summary>
        /// Drop rows that named an id with no item - logged once each rather than
        /// every kill.
        /// </summary>
        private static readonly HashSet<string> Missing = new();
    }
}
