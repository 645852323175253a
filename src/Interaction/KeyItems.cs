using System.Collections.Generic;
using Core;
using Player;
using RP.Items;
using Saving;
using Storage;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Interaction
{
    /// <summary>
    /// The keys the world itself holds: one runtime <c>ItemData</c> per cut, cached for the process.
    /// Its name and description come from its label, in this machine's language, so a key whose label
    /// is "the miller's chest" is "Key to the miller's chest".
    /// </summary>
    public static class KeyItems
    {
        public const string Prefix = "Key~";
        public const string BaseId = "IronKey";

        /// <summary>
        /// Both maps are filled together in Make, so a key found in one is always in the other.
        /// </summary>
        private static readonly Dictionary<uint, ItemData> ByCut = new Dictionary<uint, ItemData>();
        /// <summary>
        /// Keys made here are matched by reference through this map, whatever their name.
        /// </summary>
        private static readonly Dictionary<ItemData, uint> CutOf = new Dictionary<ItemData, uint>();

        /// <summary>The old cache survives a domain-reload-disabled play mode, where field initializers do not run.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            ByCut.Clear();
            CutOf.Clear();
            // Content ids the catalog does not know are sent to Resolve, so an "item/Key~..." id
            // makes its key when first asked for.
            Content.Unknown = Resolve;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Removing before adding keeps a second boot in the same process from subscribing
            // twice.
            KeyNames.Shared.Named -= Renamed;
            KeyNames.Shared.Named += Renamed;
            Loc.Changed -= RenameAll;
            Loc.Changed += RenameAll;
        }

        static void Renamed(uint cut)
        {
            if (ByCut.TryGetValue(cut, out ItemData key) && key != null)
            {
                Name(key, cut);
            }
            // Runs even when no key of this cut has been made yet.
            StorageCatalog.Game.Forget();
        }

        /// <summary>The language changed: re-name every key made so far.</summary>
        static void RenameAll()
        {
            foreach (KeyValuePair<uint, ItemData> pair in ByCut)
            {
                if (pair.Value != null)
                {
                    Name(pair.Value, pair.Key);
                }
            }
            StorageCatalog.Game.Forget();
        }

        /// <summary>The key for a key id, named for its label. An empty id has none.</summary>
        public static ItemData For(string keyId, string label = null)
        {
            string id = Storage.KeyRules.Normalize(keyId);
            if (id.Length == 0)
            {
                return null;
            }
            // With a label, registering it yields the cut and records the label for naming.
            // Without one, the cut comes from the id alone.
            uint cut = label != null && !string.IsNullOrEmpty(label) ? KeyNames.Shared.Register(id, label) : Storage.KeyRules.Cut(id);
            if (ByCut.TryGetValue(cut, out ItemData key) && key != null)
            {
                // A cached key is named again because registering may have just changed its label.
                // Name only redefines it when the text differs.
                Name(key, cut);
                return key;
            }
            return Make(id, cut);
        }

        /// <summary>The key for a cut alone - when the id itself is unknown here.</summary>
        public static ItemData ForCut(uint cut)
        {
            if (cut == 0)
            {
                return null;
            }
            if (ByCut.TryGetValue(cut, out ItemData key) && key != null)
            {
                return key;
            }
            string id = KeyNames.Shared.IdOf(cut);
            // A cut with no known id gets a hex id, e.g. cut 255 makes "Key~#000000ff". TryCut
            // finds it through CutOf, not by that name.
            return id == null ? Make("#" + cut.ToString("x8"), cut) : For(id);
        }

        static ItemData Make(string id, uint cut)
        {
            ItemData iron = Content.Item("item/" + BaseId);
            ItemData key = ScriptableObject.CreateInstance<ItemData>();
            key.name = Prefix + id;
            // Made at runtime, so it must never be written into a scene or asset.
            key.hideFlags = HideFlags.DontSave;
            // Defined with empty text; Name fills it in below. Without the iron key item it falls
            // back to price 4, weight 0.1 and scale 1.
            key.DefineRuntime("", "", iron != null ? iron.ItemSprite : null,
                iron != null && iron.HasGroundSprite ? iron.GroundSprite : null, Core.Enums.ItemType.Key,
                true, 8, iron != null ? iron.Price : 4,
                iron != null ? iron.Weight : 0.1f, ItemData.DropSound.Keys,
                0f, null, iron != null ? iron.SpriteScale : 1f);
            // Recorded before naming and adding to content, so lookups during those calls already
            // find it.
            ByCut[cut] = key;
            CutOf[key] = cut;
            Name(key, cut);

            Content.Add("item/" + key.name, key);
            return key;
        }

        /// <summary>Names the key for its cut's label - the one that opens it.</summary>
        static void Name(ItemData key, uint cut)
        {
            string label = KeyNames.Shared.LabelOf(cut);
            string name = string.IsNullOrEmpty(label) ? Loc.T("A key") : Loc.F("Key to {0}", Loc.T(label));
            string description = string.IsNullOrEmpty(label)
                ? Loc.T("A key cut for a lock you have not found yet.")
                : Loc.F("It opens {0}.", Loc.T(label));
            // Unchanged text skips redefining, so repeated For calls cost only the label lookup.
            if (key.ItemName != name || key.ItemDescription != description)
            {
                key.DefineRuntime(name, description, key.ItemSprite, key.HasGroundSprite ? key.GroundSprite : null,
                    key.ItemType, key.Stackable, key.StackSize, key.Price, key.Weight, key.Dropped,
                    key.UseCooldown, key.Effects, key.SpriteScale);
            }
        }

        /// <summary>The cut a key item opens, or ok=false for any other item. Keys are matched by this, never by name.</summary>
        public static bool TryCut(ItemData item, out uint cut)
        {
            cut = 0;
            if (item == null)
            {
                return false;
            }
            if (CutOf.TryGetValue(item, out cut))
            {
                return true;
            }
            // Not made in this process: fall back to reading the cut from its "Key~" name.
            string name = item.name;
            if (!name.StartsWith(Prefix, System.StringComparison.Ordinal))
            {
                return false;
            }
            cut = Storage.KeyRules.Cut(name.Substring(Prefix.Length));
            // A cut of 0 means no key, so such a name is not a key.
            return cut != 0;
        }

        /// <summary>The wire stack a key item lives in: the key cut, stacking with its kind alone.</summary>
        public static ItemStack Stack(ItemData item, int count)
        {
            if (TryCut(item, out uint cut))
            {
                // Every key travels as the one base kind; its cut rides in the tag, so keys of
                // different cuts never stack together.
                return new ItemStack(BaseId, count, ItemTag.OfKey(cut));
            }
            string content = Content.Id(item);
            // Other items go by their content id without "item/", else by asset name. A null item
            // gives "".
            return new ItemStack(content != null && content.StartsWith("item/", System.StringComparison.Ordinal) ? content.Substring("item/".Length) : (item != null ? item.name : ""), count);
        }

        /// <summary>The item one wire stack becomes. A key-tagged stack becomes its key - the very one a lock checks for -
        /// never the kind's item.</summary>
        public static ItemData Item(string id, ItemTag tag)
        {
            if (tag.IsKey)
            {
                if (ByCut.TryGetValue(tag.KeyCut, out ItemData known) && known != null)
                {
                    return known;
                }
                string keyId = KeyNames.Shared.IdOf(tag.KeyCut);
                // Unlike ForCut, a cut with no known id gives no item here.
                return keyId == null ? null : For(keyId);
            }
            return Content.Item("item/" + id);
        }

        static Object Resolve(string id)
        {
            // Takes the id with or without the "item/" prefix.
            string content = id != null && id.StartsWith("item/", System.StringComparison.Ordinal)
                ? id.Substring("item/".Length) : id;
            if (content == null || !content.StartsWith(Prefix, System.StringComparison.Ordinal))
            {
                return null;
            }
            return For(content.Substring(Prefix.Length));
        }

        /// <summary>Puts the key for <paramref name="keyId"/> in a bag. ok=false: no bag, no id, or no room.</summary>
        public static bool Give(CharacterInventory bag, string keyId, string label = null, uint count = 1)
        {
            ItemData key = For(keyId, label);
            // The key is made and registered even when there is no bag to put it in.
            return bag != null && key != null && bag.AddItem(key, count).Item1;
        }

        /// <summary>Whether a bag carries a key for this cut.</summary>
        public static bool Carries(CharacterInventory bag, uint cut)
        {
            if (bag == null || cut == 0)
            {
                return false;
            }
            for (int i = 0; i < bag.ItemsCount(); i++)
            {
                if (TryCut(bag.ItemAt(i), out uint has) && has == cut)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
