using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Modding
{
    /// <summary>
    /// Commands in the console, read from the "commands" of a mod's manifest.
    ///
    ///     { "word": "knight", "worn": ["front_plate", ...], "weapon": "sword" }
    ///
    /// Names are looked up in the mod, the mods it needs, and then the game's own.
    /// </summary>
    public static class ModCommands
    {
        private static readonly List<Command> All = new();

        public sealed class Command
        {
            public string Word;
            public string What;
            public string Weapon;          // prefab name, or "" for none
            public readonly List<string> Worn = new();    // prefab names
            public string Crystal;
        }

        public static IReadOnlyList<Command> Commands
        {
            get
            {
                _ = Mods.Loaded;    // the mod might not have been read in yet
                return All;
            }
        }

        public static void Forget()
        {
            All.Clear();
        }

        public static void Load(Mods.Mod mod, JObject manifest)
        {
            JArray commands = manifest?["commands"] as JArray;
            if (commands == null) return;

            foreach (JToken t in commands)
            {
                // An entry that is not an object, or whose word is missing, empty or holds a
                // space, is reported and skipped.
                if (t is not JObject entry ||
                    ModRead.Text(entry, "word") is not { Length: > 0 } word || word.IndexOf(' ') >= 0)
                {
                    mod.Problems.Add("every entry of \"commands\" is { \"word\": one word, \"worn\": [...], \"weapon\" }");
                    continue;
                }

                // Word is lower-cased with the invariant culture, but What falls back to the word
                // as written. Crystal is kept as given, with no lookup.
                Command c = new()
                {
                    Word = word.ToLowerInvariant(),
                    What = ModRead.Text(entry, "what") ?? word,
                    Weapon = Thing(mod, ModRead.Text(entry, "weapon")),
                    Crystal = ModRead.Text(entry, "crystal")
                };

                // Worn entries that are not strings are skipped silently; unknown names are
                // reported by Thing and left out, so Worn can be shorter than the array.
                if (entry["worn"] is JArray worn)
                    foreach (JToken w in worn)
                        if (w.Type == JTokenType.String)
                            if (Thing(mod, (string)w) is { Length: > 0 } id) c.Worn.Add(id);

                // The command is kept even when its weapon or every worn name failed to resolve.
                All.Add(c);
            }
        }

        /// <summary>
        /// Resolves a name to an id, or "" for none; only a name that is given but unknown is
        /// reported.
        /// </summary>
        private static string Thing(Mods.Mod mod, string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            if (Mods.ThingFor(mod.Id, name) is { } id) return id;
            mod.Problems.Add("command: no thing \"" + name + "\" in the mod, the mods it needs or ours");
            return "";
        }
    }
}
