using System.Collections.Generic;
using System.Linq;
using static Core.Enums;
using Games;
using Newtonsoft.Json.Linq;
using Player;
using RP.Items;
using RP.Util;
using Storage;
using UnityEngine;
using World;

namespace Interaction
{
    /// <summary>The items game's theft judgements: a stash reports through <see cref="Storage.LocalStorageLink.Marks"/>.</summary>
    public static class StolenGoods
    {
        private static readonly HashSet<string> KnownIds = new(System.StringComparer.Ordinal);
        private static readonly HashSet<string> CommonIds = new(System.StringComparer.Ordinal);
        private static int knownWorth = 10;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { KnownIds.Clear(); CommonIds.Clear(); knownWorth = 10; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Stashes get their stamps through Mark from before the first scene loads.
            LocalStorageLink.Marks = Mark;
        }

        public static int Today => WorldClock.Instance != null ? WorldClock.Instance.Day : 0;

        /// <summary>The defines' notoriety settings: known kinds and how long a theft stays a theft in the open.</summary>
        internal static void Configure(JToken stolen)
        {
            KnownIds.Clear(); CommonIds.Clear();
            // The id lists are emptied even when no settings are given. The days and worth then
            // keep their previous values.
            if (stolen == null || stolen.Type != JTokenType.Object) return;
            // Both settings stay at least 1. A missing key keeps the current value.
            StorageLaw.StolenDays = System.Math.Max(1, Js.Int(stolen, "days", StorageLaw.StolenDays));
            knownWorth = System.Math.Max(1, Js.Int(stolen, "knownWorth", knownWorth));
            foreach (var id in Js.Arr(stolen, "known")) KnownIds.Add((string)id);
            foreach (var id in Js.Arr(stolen, "common")) CommonIds.Add((string)id);
        }

        /// <summary>A contents stamp for a stash.</summary>
        private static StolenMark Mark(StorageModel box, string id)
        {
            // Coin, an empty id, a null box or a forfeit keeper get no mark.
            if (box == null || string.IsNullOrEmpty(id) || Money.IsCoin(KeyItems.Item(id, ItemTag.None))) return default;
            var chest = ChestOf(box);
            var keeper = chest != null ? chest.owner : null;
            if (keeper != null && Remains.Forfeit(keeper)) return default;
            var where = chest != null ? (Vector2)chest.transform.position : default;
            // The owner is the box's own owner, else the private area at the chest, else none.
            string owner = box.Owner is { IsNobody: false } o ? o.Id : chest != null ? Environment.PrivateArea.At(where)?.Key : null;
            int village = chest != null ? VillageOf(keeper, where) : -1;
            return StolenMark.Of(Today, VillageMark(village), StorageLaw.NameHash(owner));
        }

        /// <summary>Stamps an item a player is about to own with how it was come by: the day, the village and the player's name.</summary>
        public static ItemTag Pocketed(Character owner, Vector2 at, ItemTag tag = default)
        {
            // A forfeit owner's tag passes through unmarked.
            return owner != null && Remains.Forfeit(owner)
                ? tag
                : StorageLaw.Marked(tag, StolenMark.Of(Today, VillageMark(VillageOf(owner, at)), OwnerMark(owner)));
        }

        private static Chest ChestOf(StorageModel box)
        {
            foreach (var chest in Chest.All)
            {
                // Only an open chest showing this model matches.
                if (chest != null && chest.IsOpen && chest.Model == box) return chest;
            }

            return null;
        }

        public static bool Known(string id, ItemTag tag)
        {
            // Order matters: listed known beats listed common, and things, maker or quality beat
            // the item checks. Consumables are never known, non-stackables always are, and the
            // rest are known from their reference worth.
            if (string.IsNullOrEmpty(id)) return false;
            if (KnownIds.Contains(id)) return true;
            if (CommonIds.Contains(id)) return false;
            if (MerchantBook.IsThing(id) || tag.HasMaker || tag.HasQuality) return true;
            var item = KeyItems.Item(id, ItemTag.None);
            if (item != null && item.ItemType == ItemType.Consumable) return false;
            if (item != null && !item.Stackable) return true;
            return MerchantBook.Ref(null, id, tag) >= knownWorth;
        }

        /// <summary>A village's police identity, from its display name.</summary>
        public static uint VillageMark(int village) => village < 0 ? 0u : StorageLaw.NameHash(Law.Reputation.VillageName(village));
        /// <summary>The village a person answers to: the one an NPC hears from, else the one at that point.</summary>
        public static int VillageOf(Character who, Vector2 at)
        {
            // Otherwise the village is looked up within 15 of the point.
            return who is NpcBrain brain && brain.HearsFrom >= 0 ? brain.HearsFrom : Law.Reputation.VillageAt(at, 15f);
        }
        /// <summary>An identity for a living holder, for notoriety.</summary>
        public static uint OwnerMark(Character who) => who == null ? 0u : StorageLaw.NameHash(Chest.ActorId(who));
    }
}
