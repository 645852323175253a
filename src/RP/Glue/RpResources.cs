using UnityEngine;

namespace RP.Glue
{
    /// <summary>The RP data files, read as text from Resources/RP (items.json is the TextAsset
    /// RP/items), with what the mods changed in them.</summary>
    public static class RpResources
    {
        public const string Folder = "RP/";

        /// <summary>The file's text, or null when it is not there.</summary>
        public static string ReadText(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            string path = file.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)
                ? file.Substring(0, file.Length - ".json".Length) : file;
            var asset = Resources.Load<TextAsset>(Folder + path);
            if (asset == null) return null;
            // Mods may patch the text, keyed by the file name.
            return Modding.ModPatches.RpText(path.Substring(path.LastIndexOf('/') + 1), asset.text);
        }
    }
}
