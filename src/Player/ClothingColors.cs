using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Colours the parts of a costume, one part for each sprite sheet the renderers under
    /// this object draw from, and lets a single part be given a new colour by its name.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class ClothingColors : MonoBehaviour
    {
        [System.Serializable]
        public class Part
        {
            public string name;
            public Color color = Color.white;
            public List<SpriteRenderer> renderers = new();
        }

        public List<Part> parts = new();

        private void OnEnable() => Apply();

        // Runs in the editor when a value changes; lists the parts if none are listed yet.
        private void OnValidate()
        {
            if (parts.Count == 0) Collect();
            Apply();
        }

        private void Reset() => Collect();

        public void Apply()
        {
            foreach (var part in parts)
            {
                // Null parts and renderers can be left by edits in the inspector, so they are
                // skipped.
                if (part == null) continue;
                foreach (var renderer in part.renderers)
                    if (renderer != null && renderer.color != part.color) renderer.color = part.color;
            }
        }

        /// <summary>
        /// One colour for one piece of the costume, found by what it is called.
        /// </summary>
        public void SetColor(string partName, Color color)
        {
            // Only the first part with this name is changed. An unknown name changes nothing.
            var part = parts.Find(p => p != null && p.name == partName);
            if (part == null) return;
            part.color = color;
            Apply();
        }

        /// <summary>
        /// Lists the coloured parts from the sprite renderers under this object, one part per
        /// sheet, each starting with the colour its first renderer has.
        /// </summary>
        public void Collect()
        {
            // Any colours already chosen are discarded, and each part restarts from its first
            // renderer's colour.
            parts.Clear();
            var bySheet = new Dictionary<Texture2D, Part>();

            foreach (var renderer in GetComponentsInChildren<SpriteRenderer>(true))
            {
                var sheet = renderer.sprite != null ? renderer.sprite.texture : null;
                // A Dictionary cannot use a null key, so every renderer without a sprite shares
                // one part under the white texture.
                if (!bySheet.TryGetValue(sheet ?? Texture2D.whiteTexture, out var part))
                {
                    part = new Part { name = PartName(renderer, sheet), color = renderer.color };
                    bySheet[sheet ?? Texture2D.whiteTexture] = part;
                    parts.Add(part);
                }
                part.renderers.Add(renderer);
            }
        }

        /// <summary>
        /// Names a part after its sheet, word by word in title case and without "grey";
        /// falls back to the renderer's name.
        /// </summary>
        private static string PartName(SpriteRenderer r, Texture2D sheet)
        {
            if (sheet == null) return r.name;

            var words = new List<string>(sheet.name.Split('_', ' ', '-'));
            // Dropping empty words keeps the [0] index below valid. Only the exact lowercase
            // "grey" is removed. For example, "shirt_grey_long" becomes "Shirt Long".
            words.RemoveAll(w => w.Length == 0 || w == "grey");
            for (var i = 0; i < words.Count; i++)
                words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            return words.Count > 0 ? string.Join(" ", words) : r.name;
        }
    }
}
