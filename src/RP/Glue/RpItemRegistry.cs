using System;
using System.Collections.Generic;
using Player;
using RP.Data;
using RP.Items;
using Saving;
using UnityEngine;

namespace RP.Glue
{
    /// <summary>
    /// The RP data, read once through <see cref="RpResources"/>, and its items made into the
    /// game's own items: each registered id becomes an "item/" + id entry of the content catalog,
    /// unless the catalog already holds an asset of that id.
    /// </summary>
    public static class RpItemRegistry
    {
        static RpDataSet _data;
        static readonly Dictionary<string, ItemData> Made = new Dictionary<string, ItemData>(StringComparer.Ordinal);

        /// <summary>Raised once the items are registered, with the data they came from.</summary>
        public static event Action<RpDataSet> RegisteringThings;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _data = null;
            Made.Clear();
            RegisteringThings = null;
        }

        public static bool Booted => _data != null;

        /// <summary>The data, booted on first read.</summary>
        public static RpDataSet Data => _data ?? Boot();

        public static ItemDefs Defs => Data.Items;

        /// <summary>Reads the data and registers its items; a second call hands back what the first read.</summary>
        /// <param name="read">The file reader; null reads Resources/RP.</param>
        public static RpDataSet Boot(Func<string, string> read = null)
        {
            if (_data != null) return _data;
            RpDataSet data = RpDataSet.Load(read ?? RpResources.ReadText);
            _data = data;
            foreach (string e in data.LoadErrors) Debug.Log("[RP] " + e);
            foreach (string id in data.Items.RegisterOrder()) Register(data.Items, id);
            RegisteringThings?.Invoke(data);
            return data;
        }

        /// <summary>Forgets the data, so the next read boots again from the files as they are then;
        /// the items made before are defined again, not made anew.</summary>
        public static void Reread() => _data = null;

        static void Register(ItemDefs defs, string id)
        {
            ItemDef d = defs.Item(id);
            if (d == null) return;
            Made.TryGetValue(id, out ItemData item);
            if (item == null)
            {
                // An item the catalog already holds as an asset stays that asset.
                if (Content.Item(Content.ItemKind + id) != null) return;
                item = ScriptableObject.CreateInstance<ItemData>();
                item.name = id;
                // Made at runtime, so it must never be written into a scene or asset.
                item.hideFlags = HideFlags.DontSave;
                Made[id] = item;
            }
            string icon = string.IsNullOrEmpty(d.Icon) ? id : d.Icon;
            Sprite sprite = Resources.Load<Sprite>(ItemIcons.Resource(icon));
            Sprite ground = Resources.Load<Sprite>(ItemIcons.Resource(icon, true));
            if (!Enum.TryParse(d.DropSound ?? "", true, out ItemData.DropSound drop)) drop = ItemData.DropSound.Auto;
            var effects = new List<Effect>();
            foreach (EffectDef e in d.Effects)
            {
                if (e.Type == null || !Enum.TryParse(e.Type, true, out Core.Enums.EffectType type)) continue;
                effects.Add(new Effect { type = type, value = e.Value, duration = e.Duration, cooldown = e.Cooldown });
            }
            item.DefineRuntime(string.IsNullOrEmpty(d.NameEn) ? d.Name : d.NameEn,
                string.IsNullOrEmpty(d.DescriptionEn) ? d.Description : d.DescriptionEn,
                sprite, ground, d.ItemType, d.Stackable, (uint)d.MaxStack, defs.RefPrice(id), d.Weight, drop,
                d.UseCooldown, effects.ToArray());
            Content.Add(Content.ItemKind + id, item);
        }

        /// <summary>The game's item for an RP id, or null.</summary>
        public static ItemData Item(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (_data == null) Boot();
            return Content.Item(Content.ItemKind + id);
        }

        /// <summary>The RP id of a game item: its content id without "item/"; null for none.</summary>
        public static string IdOf(ItemData item)
        {
            string content = Content.Id(item);
            return content != null && content.StartsWith(Content.ItemKind, StringComparison.Ordinal)
                ? content.Substring(Content.ItemKind.Length) : null;
        }

        /// <summary>An id that stands for a thing in the world and for no item: gear that is no
        /// item, or a listed thing.</summary>
        public static bool IsThingOnly(string id)
        {
            if (string.IsNullOrEmpty(id) || Defs.IsItem(id)) return false;
            return Defs.IsGear(id) || Content.Prefab(Content.ThingKind + id) != null;
        }
    }
}
