/*
 * Registers the built-in save sections: the gone-ids and mines world sections, plus three record
 * sections that capture fixed component types from the player body. Register can run more than
 * once. A world section is added only when its key is unused or held by the instance made here
 * before, and a record section only when no record section has its key yet.
 */
using Saving;
using UnityEngine;

namespace Net.Persist
{
    public static class DefaultSections
    {
        public const string GoneKey      = "gone";
        public const string BodyKey      = "body";
        public const string InventoryKey = "inventory";
        public const string OutfitKey    = "outfit";

        private static IStoreSection _gone;
        private static IStoreSection _mines;

        public static void Register()
        {
            if (Free(GoneKey, _gone))
            {
                var gone = new GoneSection();
                _gone = gone;
                Stores.Register(gone);
            }

            if (Free("mines", _mines))
            {
                RP.Mining.MineEntrance.ForgetAll();
                var mines = new MinesSection(() => RP.Mining.MineEntrance.Kept,
                                             RP.Mining.MineEntrance.Keep,
                                             () => RP.RpData.Mine,
                                             RP.Mining.MineEntrance.UrburaTally);
                _mines = mines;
                Stores.Register(mines);
            }

            if (!HasRecord(BodyKey))
                Stores.Register(new BodySection(BodyKey, typeof(Player.Character), typeof(Player.CharacterStats), typeof(Damagable)));
            if (!HasRecord(InventoryKey))
                Stores.Register(new BodySection(InventoryKey, typeof(Player.CharacterInventory)));
            if (!HasRecord(OutfitKey))
                Stores.Register(new BodySection(OutfitKey, typeof(Player.Outfit)));
        }

        /// <summary>
        /// True when no world section has the key, or the first one with it is the instance this
        /// class registered earlier; a section from any other owner blocks ours.
        /// </summary>
        private static bool Free(string key, IStoreSection ours)
        {
            foreach (var s in Stores.World)
                if (s.Key == key) return ReferenceEquals(s, ours);
            return true;
        }

        /// <summary>
        /// Checks only record sections, so a world section with the same key does not count.
        /// </summary>
        private static bool HasRecord(string key)
        {
            foreach (var s in Stores.Records)
                if (s.Key == key) return true;
            return false;
        }
    }
}
