using System.Collections.Generic;
using Player;
using RP.Items;
using Storage;
using UI.Pixel;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Rolls what a dead body holds besides what it carried: a little coin and a few everyday things.
    /// </summary>
    public static class Belongings
    {
        /// <summary>Rolls a body's belongings, seeded by its purse key so the same body always gets the same
        /// things. <c>coin</c> off leaves the coin out.</summary>
        public static void Roll(Character who, StorageModel into, bool coin = true)
        {
            var key = Modes.Rp.CoinBook.PurseKeyOf(who);
            // Without a purse key, the roll is different every time.
            var random = key != null ? new System.Random(Seed(key)) : new System.Random(Random.Range(int.MinValue, int.MaxValue));
            // There is a 70% chance of coin, and Next(1, 12) gives 1 to 11 denars.
            if (coin && random.NextDouble() < 0.7)
            {
                // Copper pocket change.
                int denars = random.Next(1, 12);
                Remains.Coins(denars, into);
                Modes.Rp.CoinBook.Made("loot", denars);
            }
            // Each table gives at most this many entries. Entries are tried in table order and
            // stop once enough are taken, so earlier entries win more often.
            Pick(random, Food, into, 2);
            Pick(random, Things, into, 1);
        }

        static readonly (string id, int from, int to, float chance)[] Food =
        {
            ("BreadSlice", 1, 2, 0.45f), ("Cheese", 1, 1, 0.12f), ("CurdCheese", 1, 1, 0.1f),
            ("Onion", 1, 2, 0.2f), ("Garlic", 1, 2, 0.12f), ("Turnip", 1, 1, 0.12f),
            ("CrabApples", 1, 3, 0.15f), ("Hazelnuts", 1, 2, 0.12f), ("DriedAppleRings", 1, 1, 0.08f),
            ("BloodSausage", 1, 1, 0.06f),
        };

        static readonly (string id, int from, int to, float chance)[] Things =
        {
            ("FlintAndSteel", 1, 1, 0.18f), ("HornComb", 1, 1, 0.1f), ("WoodenSpoon", 1, 1, 0.2f),
            ("LinenCloth", 1, 1, 0.1f), ("CobblersThread", 1, 1, 0.05f), ("Rosary", 1, 1, 0.08f),
        };

        static void Pick(System.Random random, (string id, int from, int to, float chance)[] from, StorageModel into, int most)
        {
            var took = 0;
            // Every draw advances the shared generator, so reordering or editing either table
            // changes every body's roll.
            foreach (var (id, f, t, chance) in from)
            {
                if (took >= most) break;
                if (random.NextDouble() >= chance) continue;
                // The upper bound is exclusive, hence t + 1 to include t.
                Remains.Put(into, id, random.Next(f, t + 1));
                took++;
            }
        }

        /// <summary>A hash that is the same across runs (string.GetHashCode is not).</summary>
        internal static int Seed(string key)
        {
            // This is 32-bit FNV-1a. unchecked lets the multiply wrap, and a null key hashes as an
            // empty one.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in key ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }
    }

    /// <summary>Resolves ids for the open containers' grids - the game's own items, drawn by the engine's
    /// own pixel painter.</summary>
    public sealed class StorageCatalog : IStoreCatalog
    {
        public static readonly StorageCatalog Game = new();

        /// <summary>
        /// The cache is keyed by both id and tag, because one id can resolve to different items by
        /// tag.
        /// </summary>
        readonly Dictionary<(string id, RP.Items.ItemTag tag), StoreItemInfo> _known = new();

        public StoreItemInfo Info(string id, RP.Items.ItemTag tag)
        {
            if (_known.TryGetValue((id, tag), out var info)) return info;
            var item = KeyItems.Item(id, tag);
            // Unknown ids are not cached and are looked up again on each call.
            if (!item) return StoreItemInfo.Unknown(id);
            info = new StoreItemInfo
            {
                Name = item.ItemName,
                Description = item.ItemDescription,
                Kg = CharacterInventory.KilosOf(item),
                MaxStack = (int)System.Math.Max(1u, item.Stackable ? item.StackSize : 1),
                Price = item.Price,
                Kept = item.ItemType == Core.Enums.ItemType.Quest,
                IsKey = item.ItemType == Core.Enums.ItemType.Key,
            };
            _known[(id, tag)] = info;
            return info;
        }

        /// <summary>The item's own art as pixels - the same stored pixels the engine's sprite renders.</summary>
        public static PixelPaint Icon(string id, RP.Items.ItemTag tag)
        {
            var item = KeyItems.Item(id, tag);
            return item ? PixelUI.Pixels(item.ItemSprite) : null;
        }

        /// <summary>The cache restarts with the world - items come from the content's current catalog, and a
        /// rebaked pack has different ones.</summary>
        public void Forget() => _known.Clear();
    }
}
