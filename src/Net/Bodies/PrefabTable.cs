using System;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>The prefabs an online body can be made from, by id, loaded once from Resources. Both ends
    /// name a prefab by its index in the table; <see cref="None"/> is no prefab.</summary>
    public class PrefabTable : ScriptableObject
    {
        public const string ResourcePath = "Net/Prefabs";
        public const string Player = "body/Player";
        public const string Npc = "body/NPC";
        public const string Guard = "body/Guard";
        public const string GuardCaptain = "body/GuardCaptain";
        public const string GuardPeasant = "body/GuardPeasant";
        public const string GuardShield = "body/GuardShield";
        /// <summary>
        /// Equal to ushort.MaxValue, so entries 0 to 65534 are addressable.
        /// </summary>
        public const ushort None = 65535;

        private static PrefabTable _loaded;
        private static bool _looked;
        private static bool _missingTold;

        public Entry[] entries = Array.Empty<Entry>();

        /// <summary>The table under Resources, looked up once; null when there is none.</summary>
        public static PrefabTable Loaded
        {
            get
            {
                // The lookup happens only once even when it fails: a missing table logs once and
                // stays null until ResetStatics runs.
                if (_looked) return _loaded;
                _looked = true;
                _loaded = Resources.Load<PrefabTable>(ResourcePath);
                if (_loaded == null)
                    Debug.LogError("[Bodies] no prefab table at Resources/Net/Prefabs - no online body can be made");
                return _loaded;
            }
        }

        /// <summary>The index of the entry with this id, or <see cref="None"/>.</summary>
        public static ushort IndexOf(string id)
        {
            PrefabTable table = Loaded;
            if (table == null || string.IsNullOrEmpty(id)) return None;
            // Stopping at None means a found index never equals None. With duplicate ids the first
            // entry wins, and the comparison is case-sensitive.
            for (int i = 0; i < table.entries.Length && i < None; i++)
                if (string.Equals(table.entries[i].id, id, StringComparison.Ordinal)) return (ushort)i;
            return None;
        }

        public static GameObject Get(string id) => Get(IndexOf(id), id);

        public static GameObject Get(ushort index) => Get(index, null);

        /// <summary>The id of the entry at this index, or null.</summary>
        public static string IdAt(ushort index)
        {
            PrefabTable table = Loaded;
            // None, and any index past the end, give null.
            if (table == null || index >= table.entries.Length) return null;
            return table.entries[index].id;
        }

        private static GameObject Get(ushort index, string asked)
        {
            PrefabTable table = Loaded;
            if (table == null) return null;
            // An index out of range, None included, yields a null prefab and the same one-time
            // error.
            GameObject prefab = index < table.entries.Length ? table.entries[index].prefab : null;
            if (prefab == null && !_missingTold)
            {
                _missingTold = true;   // told once, not once per body
                Debug.LogError("[Bodies] the prefab table has nothing under " + (asked ?? "#" + index) +
                               " - the body is not made (re-pick the reference in Resources/Net/Prefabs if it shows empty in the Inspector)");
            }
            return prefab;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _loaded = null;
            _looked = false;
            _missingTold = false;
        }

        [Serializable]
        public struct Entry
        {
            public string id;
            public GameObject prefab;
        }
    }
}
