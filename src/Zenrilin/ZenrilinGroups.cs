/*
 * Keeps one list of groups: the built-in ones first, then groups read from the save folder, sorted
 * by name. A map records which file each loaded group came from. Save and Forget write or delete a
 * file, then call Load, which rebuilds both collections. Each returns null on success or a message
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zenrilin
{
    /// <summary>The groups the game carries and the ones saved to disk.</summary>
    public static class ZenrilinGroups
    {
        /// <summary>
        /// Built-in groups first, then saved groups in name order.
        /// </summary>
        public static readonly List<ZenrilinComposition> All = new List<ZenrilinComposition>();
        /// <summary>
        /// Holds only groups added by the latest Load; Forget and Saved look here.
        /// </summary>
        private static readonly Dictionary<ZenrilinComposition, string> Files = new Dictionary<ZenrilinComposition, string>();

        public static string Folder => Path.Combine(Application.persistentDataPath, "Zenrilin", "Groups");

        /// <summary>
        /// Clears the statics when Unity registers subsystems, so the lists do not carry over
        /// between play sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
            Files.Clear();
        }

        public static void Load()
        {
            All.Clear();
            Files.Clear();

            All.AddRange(ZenrilinCompose.ReadyOnes);

            var mine = new List<ZenrilinComposition>();
            // One unreadable file or bad JSON stops the loop, but groups read before it are still
            // sorted and added.
            try
            {
                if (Directory.Exists(Folder))
                    foreach (var f in Directory.GetFiles(Folder, "*.json"))
                    {
                        var c = ZenrilinCompose.Read(JToken.Parse(File.ReadAllText(f)));
                        if (c == null || c.Pieces.Count == 0) continue;
                        // A group saved without a name takes its file name.
                        if (string.IsNullOrEmpty(c.Name)) c.Name = Path.GetFileNameWithoutExtension(f);
                        mine.Add(c);
                        Files[c] = f;
                    }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                Debug.LogWarning("[zenrilin] groups not read: " + e.Message);
            }
            mine.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            All.AddRange(mine);
        }

        public static string Save(ZenrilinComposition c)
        {
            if (c == null || c.Pieces.Count == 0) return "Nothing made by Zenrilin is picked.";
            try
            {
                Directory.CreateDirectory(Folder);
                string file = Path.Combine(Folder, ZenrilinCompose.FileName(c.Name));
                // When the name is taken, a number is added: bandit_camp.json leads to
                // bandit_camp_2.json, then _3.
                int tries = 2;
                while (File.Exists(file))
                {
                    file = Path.Combine(Folder, Path.GetFileNameWithoutExtension(ZenrilinCompose.FileName(c.Name)) + "_" + tries + ".json");
                    tries++;
                }
                File.WriteAllText(file, ZenrilinCompose.Write(c).ToString(Formatting.Indented));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return "The group could not be saved: " + e.Message;
            }
            // Reloading makes new objects, so c itself is not a key in Files afterwards.
            Load();
            return null;
        }

        public static string Forget(ZenrilinComposition c)
        {
            // Built-in groups, and groups not from the latest Load, have no file to delete.
            if (c == null || c.Ready || !Files.TryGetValue(c, out var f)) return "The game's own groups stay.";
            try { File.Delete(f); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return "The group could not be forgotten: " + e.Message; }
            Load();
            return null;
        }

        /// <summary>
        /// True only for groups loaded from a file by the latest Load.
        /// </summary>
        public static bool Saved(ZenrilinComposition c) { return c != null && Files.ContainsKey(c); }
    }
}
