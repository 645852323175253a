/*
 * Holds a name-to-prefab asset that is loaded once through ModResources and then answers prefab
 * lookups by name. Its lookup table is built on the first call to Find.
 */
using System.Collections.Generic;
using Modding;
using UnityEngine;

// One small buildable prefab for every fitted part, looked up by name. It is
// loaded once from the mod's resources.
namespace Environment
{
    public class GenKit : ScriptableObject
    {
        public string[] names = new string[0];
        public GameObject[] prefabs = new GameObject[0];

        static GenKit _loaded;
        static bool _looked;

        public static GenKit Loaded
        {
            get
            {
                // The flag is set before loading, so a missing asset yields null once and is never
                // retried.
                if (!_looked)
                {
                    _looked = true;
                    _loaded = ModResources.Load<GenKit>("Generators/GenKit");
                }
                return _loaded;
            }
        }

        Dictionary<string, GameObject> _by;

        public GameObject Find(string name)
        {
            if (_by == null)
            {
                _by = new Dictionary<string, GameObject>();
                // Pairs names with prefabs by index, up to the shorter of the two arrays. Null
                // prefabs are skipped, and a later duplicate name overwrites an earlier one.
                int n = Mathf.Min(names.Length, prefabs.Length);
                for (int i = 0; i < n; i++)
                    if (prefabs[i] != null) _by[names[i]] = prefabs[i];
            }
            return name != null && _by.TryGetValue(name, out GameObject g) ? g : null;
        }
    }
}
