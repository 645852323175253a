using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Line = Core.StudioText.Line;

namespace Modding
{
    /// <summary>
    /// The words and barks the loaded mods bring, in one TextBook for the whole game.
    /// </summary>
    public static class ModTexts
    {
        private static readonly TextBook Book = new TextBook();

        /// <summary>Moves on whenever the mods' words change, so holders can tell theirs are old.</summary>
        public static int Version => Book.Version;

        public static IReadOnlyList<string> Languages => Book.Languages;

        /// <summary>Mods loaded first, so the answer counts theirs; then the Version.</summary>
        public static int Ready()
        {
            if (Application.isPlaying) _ = Mods.Loaded;
            return Book.Version;
        }

        public static void Load(Mods.Mod mod, JObject manifest) => Book.Load(mod, manifest, ModResources.RootOf(mod.Path));

        public static void Forget() => Book.Clear();

        /// <summary>Whether a file under a mod's resources is merged into the words (a bark) rather than standing as a file of its own.</summary>
        public static bool Merged(string path) => TextBook.IsBarks(path);

        public static IReadOnlyList<Line> LinesOf(string language) => Book.LinesOf(language);

        public static IReadOnlyList<KeyValuePair<string, string>> BarksOf(string language) => Book.BarksOf(language);

        public static string NameOf(string language) => Book.NameOf(language);

        public static string LettersOf(string language) => Book.LettersOf(language);

        /// <summary>Every English line of the game's own texts, once per context, for translators to pick from.</summary>
        public static List<TextBook.Key> English()
        {
            var keys = new List<TextBook.Key>();
            var seen = new HashSet<string>();
            foreach (TextAsset asset in ModResources.LoadAll<TextAsset>("Text/" + Core.Loc.English))
                if (asset != null) TextBook.Keys(asset.text, asset.name, keys, seen);
            return keys;
        }
    }
}
