using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>The wording of the written items, loaded once from the texts file.</summary>
    public static class ItemTextStore
    {
        private static Dictionary<string, ItemText> _texts;

        /// <summary>The text a document item names, or null when it names no wording of its own.</summary>
        public static ItemText Of(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Loads on the first lookup.
            Load();
            return _texts.TryGetValue(id, out var text) ? text : null;
        }

        public static void Load()
        {
            // A missing or broken file still leaves an empty dictionary, so no load is retried
            // until statics reset.
            if (_texts != null) return;
            var asset = Modding.ModResources.Load<TextAsset>("Items/texts");
            var problems = new List<string>();
            _texts = ItemTexts.Parse(asset != null ? asset.text : null, problems);
            foreach (var problem in problems) Debug.LogWarning($"[items] {problem}");
        }
        
        /// <summary>
        /// Clears the cache when play starts without a domain reload, so the texts are read again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _texts = null;
    }
}
