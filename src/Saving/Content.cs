using System.Collections.Generic;
using Player;
using Story;
using UnityEngine;

namespace Saving
{
    // The catalog the saving system reads content references through: one table that says which
    // asset every recorded id stands for.
    //
    // - what is recorded is the id - never the position in a list, and never a filename
    // - an id carries its kind ("item/", "quest/", "thing/")
    // - an id that no longer names anything resolves to null
    public static class Content
    {
        public const string ItemKind = "item/";
        public const string QuestKind = "quest/";
        public const string ThingKind = "thing/";

        /// <summary>
        /// These two tables are kept in step by Add and Remove: id to asset, and asset back to its
        /// first id.
        /// </summary>
        private static Dictionary<string, Object> _byId;
        private static Dictionary<Object, string> _idOf;

        /// <summary>Asked for an id that neither the catalog nor the loaded assets hold; its answer is
        /// used as it is.</summary>
        public static System.Func<string, Object> Missing;

        // Asked after Missing for an id nothing else found; what it answers is added to the catalog.
        public static System.Func<string, Object> Unknown;

        /// <summary>
        /// Runs at the start of each play session, so tables from an earlier session are not reused
        /// when the editor skips the domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _byId = null;
            _idOf = null;
        }

        private static void Ensure()
        {
            if (_byId != null)
            {
                return;
            }
            // Ids compare ordinally, so case matters.
            _byId = new Dictionary<string, Object>(System.StringComparer.Ordinal);
            _idOf = new Dictionary<Object, string>();
            ContentCatalog catalog = Resources.Load<ContentCatalog>("ContentCatalog");
            if (catalog == null)
            {
                // Without a catalog asset the tables stay empty, and lookups fall back to the
                // loaded assets and the hooks.
                return;
            }
            foreach (ContentCatalog.Entry entry in catalog.entries)
            {
                Add(entry.id, entry.asset);
            }
        }

        /// <summary>
        /// Adds an entry to the catalog.
        /// </summary>
        public static void Add(string id, Object asset)
        {
            Ensure();
            if (string.IsNullOrEmpty(id) || asset == null)
            {
                return;
            }
            // A later Add with the same id replaces the asset it resolves to.
            _byId[id] = asset;
            // First id wins the way back - a catalog should hold each asset once.
            _idOf.TryAdd(asset, id);
        }

        /// <summary>
        /// Takes an entry back out of the table.
        /// </summary>
        public static void Remove(string id)
        {
            Ensure();
            if (id == null || !_byId.TryGetValue(id, out Object asset))
            {
                return;
            }
            _byId.Remove(id);
            // The way back is only dropped when it still points at this id. An asset also listed
            // under an earlier id keeps that id.
            if (asset != null && _idOf.TryGetValue(asset, out string back) && back == id)
            {
                _idOf.Remove(asset);
            }
        }

        /// <summary>
        /// The recorded form - carries the kind, because a bare name collides the first time a quest
        /// and an item share one.
        /// </summary>
        public static string Id(ItemData item)
        {
            return item == null ? null : IdOf(item, ItemKind);
        }

        /// <summary>The recorded form - carries the kind, because a bare name collides the first time a
        /// quest and an item share one.</summary>
        public static string Id(Quest quest)
        {
            return quest == null ? null : IdOf(quest, QuestKind);
        }

        private static string IdOf(Object asset, string kind)
        {
            Ensure();
            // An asset outside the catalog is recorded as its kind plus its name, a form Get can
            // resolve by name.
            return _idOf.TryGetValue(asset, out string id) ? id : kind + asset.name;
        }

        /// <summary>Null for an id that does not name anything.</summary>
        public static ItemData Item(string id)
        {
            return Get<ItemData>(id, ItemKind);
        }

        public static Quest Quest(string id)
        {
            return Get<Quest>(id, QuestKind);
        }

        private static T Get<T>(string id, string kind) where T : Object
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            Ensure();
            // An entry of the wrong type falls through to the name search rather than being
            // returned.
            if (_byId.TryGetValue(id, out Object entry) && entry is T found)
            {
                return found;
            }
            // An id without the expected kind prefix is matched by its whole text.
            string bare = id.StartsWith(kind, System.StringComparison.Ordinal) ? id[kind.Length..] : id;
            // This searches every loaded object of the type, not only those in scenes. The first
            // name match is cached under the id.
            foreach (T encounter in Resources.FindObjectsOfTypeAll<T>())
            {
                if (encounter.name == bare)
                {
                    Add(id, encounter);
                    return encounter;
                }
            }
            // Missing's answer is not cached, so it is asked again on every lookup of that id.
            if (Missing != null && Missing(id) is T alien)
            {
                return alien;
            }
            if (Unknown != null && Unknown(id) is T delivered)
            {
                Add(id, delivered);
                return delivered;
            }
            return null;
        }

        /// <summary>Null for an id that is not a thing, rather than a guess.</summary>
        public static string ThingId(GameObject instance)
        {
            if (instance == null)
            {
                return null;
            }
            Ensure();
            // The clone and copy suffixes are stripped, so a spawned copy maps back to its
            // prefab's id.
            string id = ThingKind + Bare(instance.name);
            return _byId.TryGetValue(id, out Object hit) && hit is GameObject ? id : null;
        }

        /// <summary>The prefab an id names, or null.</summary>
        public static GameObject Prefab(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            Ensure();
            return _byId.TryGetValue(id, out Object asset) ? asset as GameObject : null;
        }

        /// <summary>Null for an id that does not name a thing - never a guess.</summary>
        public static GameObject Spawn(string id, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            Ensure();
            if (!_byId.TryGetValue(id, out Object asset) || asset is not GameObject prefab)
            {
                Debug.LogWarning("[Saves] nothing is listed as '" + id + "' - it is left out.");
                return null;
            }
            return Object.Instantiate(prefab, position, rotation);
        }

        /// <summary>
        /// Drops the "(Clone)" Unity appends and any trailing " (2)".
        /// </summary>
        public static string Bare(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            // "(Clone)" is removed wherever it appears in the name.
            name = name.Replace("(Clone)", "").Trim();
            // Only a number in the trailing parentheses is dropped, so a name that contains
            // parentheses of its own stays whole.
            if (name.EndsWith(")"))
            {
                int open = name.LastIndexOf(" (", System.StringComparison.Ordinal);
                // For example, "Barrel(Clone) (2)" becomes "Barrel", while "Cart (big)" stays
                // whole. The check open > 0 keeps a name that starts with " (" intact.
                if (open > 0 && int.TryParse(name.Substring(open + 2, name.Length - open - 3), out _))
                {
                    name = name.Substring(0, open);
                }
            }
            return name.Trim();
        }
    }

    /// <summary>
    /// One line per id: a binding between recorded bytes and the asset that means them.
    /// </summary>
    public class ContentCatalog : ScriptableObject
    {
        [System.Serializable]
        public struct Entry
        {
            public string id;
            public Object asset;
        }

        public List<Entry> entries = new List<Entry>();
    }
}
