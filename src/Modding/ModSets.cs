/*
 * Each manifest entry becomes one set whose pieces are prefabs found through Mods.ThingFor and
 * Saving.Content.Prefab. Sets from every Load call collect in one list until Forget clears it.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding
{
    /// <summary>
    /// Armour sets: named groups of armour pieces, read from the "sets" of a mod's manifest.
    /// </summary>
    public static class ModSets
    {
        private static readonly List<Set> All = new();

        public sealed class Set
        {
            public string Title;
            public readonly List<GameObject> Pieces = new();
        }

        public static IReadOnlyList<Set> Sets => All;

        public static void Forget()
        {
            All.Clear();
        }

        public static void Load(Mods.Mod mod, JObject manifest)
        {
            JArray sets = manifest?["sets"] as JArray;
            if (sets == null) return;

            foreach (JToken s in sets)
            {
                if (s is not JObject entry || entry["pieces"] is not JArray pieces)
                {
                    mod.Problems.Add("every entry of \"sets\" is { \"title\": ..., \"pieces\": [names] }");
                    continue;
                }

                // The default number counts only sets kept so far, so with two sets already kept,
                // an untitled one becomes "Set 3".
                Set set = new() { Title = ModRead.Text(entry, "title") ?? "Set " + (All.Count + 1) };
                foreach (JToken piece in pieces)
                {
                    string name = piece.Type == JTokenType.String ? (string)piece : null;
                    string id = name == null ? null : Mods.ThingFor(mod.Id, name);
                    GameObject prefab = id == null ? null : Saving.Content.Prefab(id);
                    // A piece counts only if the prefab or one of its children, inactive ones
                    // included, has a Player.ArmorPiece.
                    if (prefab == null || prefab.GetComponentInChildren<Player.ArmorPiece>(true) == null)
                    {
                        // A piece that is not a string has a null name, which shows as empty
                        // quotes in the message.
                        mod.Problems.Add("set \"" + set.Title + "\": no piece \"" + name + "\"");
                        continue;
                    }
                    set.Pieces.Add(prefab);
                }

                // A set left with no valid pieces is dropped, but the problems it reported stay on
                // the mod.
                if (set.Pieces.Count > 0) All.Add(set);
            }
        }
    }
}
