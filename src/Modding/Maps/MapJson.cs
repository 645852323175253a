using UnityEngine;

namespace Modding.Maps
{
    // Wires the map text reader and writer to Unity's JsonUtility.
    public static class MapJson
    {
        /// <summary>
        /// This runs at play start before the first scene loads, so the hooks are set before a map
        /// is read.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Use()
        {
            MapText.ToJson = (o) => JsonUtility.ToJson(o, true);
            MapText.FromJson = (text, type) => JsonUtility.FromJson(text, type);
        }

        // Wires them if either is still missing.
        public static void Ensure()
        {
            // Both hooks are replaced when either is null. Once both are set, this does nothing.
            if (MapText.ToJson == null || MapText.FromJson == null) Use();
        }
    }
}
