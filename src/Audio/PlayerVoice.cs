using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using MyBox;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Audio
{
    /// <summary>
    /// Which bank the player's own sounds come from - the grunts, the hurts, the
    /// swing of your own blade.
    ///
    /// <b>Which bank is a choice.</b> The options screen lists whatever is in the
    /// file, in the order it's written, per language, and the choice is kept per
    /// language too.
    /// </summary>
    public static class PlayerVoice
    {
        /// <summary>
        /// The file under Voices/ that lists the banks you can choose from, in the order
        /// they appear there, as { language: [ { id, name, folder } ] }.
        /// </summary>
        public const string ListFile = "PlayerVoices";

        /// <summary>The folder used when there's nothing to choose from.</summary>
        public const string OldFolder = "Player";

        /// <summary>
        /// The key is this prefix followed by the language, so each language keeps its own choice.
        /// </summary>
        private const string Pref = "Setting.PlayerVoice.";   // per language - it's a per-language bank

        /// <summary>
        /// The lists - null until first asked, and dropped when play starts over.
        /// </summary>
        private static Dictionary<string, Option[]> _list;

        /// <summary>
        /// Runs when play starts, so the list file is read again even when statics survive between
        /// plays.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _list = null;

        public struct Option
        {
            /// <summary>What the file calls it - the save key.</summary>
            public string Id;
            public string Name;
            /// <summary>The bank's folder; "Player_" + id when the file doesn't name one.</summary>
            public string Folder;
        }

        public static Option[] Options(string lang = null)
        {
            Load();
            // Language lookup ignores case; a language missing from the file gives an empty list.
            return _list.TryGetValue(lang ?? Loc.Language, out var o) ? o : Array.Empty<Option>();
        }

        /// <summary>The index chosen in the current language; 0 if never touched, -1 if there's nothing to choose.</summary>
        public static int Chosen
        {
            get
            {
                var o = Options();
                if (o.Length == 0) return -1;
                // The saved id is matched ignoring case; an id no longer in the file falls back to
                // the first option.
                var id = PlayerPrefs.GetString(Pref + Loc.Language, "");
                var i = Array.FindIndex(o, x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                return i >= 0 ? i : 0;
            }
            set
            {
                var o = Options();
                // An index out of range is ignored and nothing is saved.
                if (value < 0 || value >= o.Length) return;
                PlayerPrefs.SetString(Pref + Loc.Language, o[value].Id);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// The folder the player's own sounds are looked up in.
        /// </summary>
        public static string Folder
        {
            get
            {
                var i = Chosen;
                // Chosen is -1 only when the list is empty, so the index is always valid here.
                return i < 0 ? OldFolder : Options()[i].Folder;
            }
        }

        /// <summary>
        /// Whether a folder names one of the player's banks - the old folder or any
        /// Player_ one.
        /// </summary>
        public static bool IsHis(string folder) => !string.IsNullOrEmpty(folder)
            && (string.Equals(folder, OldFolder, StringComparison.OrdinalIgnoreCase)
                || folder.StartsWith("Player_", StringComparison.OrdinalIgnoreCase));

        private static void Load()
        {
            // The dictionary is made before reading, so a missing or broken file is not read again
            // until statics reset.
            if (_list != null) return;                         // failures are attempts too
            _list = new Dictionary<string, Option[]>(StringComparer.OrdinalIgnoreCase);
            var text = Modding.ModResources.Load<TextAsset>("Voices/" + ListFile);
            if (text == null) return;
            try
            {
                foreach (var pair in JObject.Parse(text.text))
                {
                    var opts = new List<Option>();
                    // A language whose value isn't an array gets an empty list, and entries
                    // without an id are skipped.
                    foreach (var o in pair.Value as JArray ?? new JArray())
                    {
                        var id = (string)o["id"];
                        if (string.IsNullOrEmpty(id)) continue;
                        // Name falls back to the id, and folder to "Player_" + id, e.g. id "gruff"
                        // gives "Player_gruff", which IsHis accepts.
                        opts.Add(new Option { Id = id, Name = (string)o["name"] ?? id,
                            Folder = (string)o["folder"] ?? "Player_" + id });
                    }
                    // Keys differing only in case share one entry, and the later one wins.
                    // Languages read before a parse error stay.
                    _list[pair.Key] = opts.ToArray();
                }
            }
            catch (Exception e) { Debug.LogWarning("[PlayerVoice] " + ListFile + ".json couldn't be read: " + e.Message); }
            // Released whether or not it could be read.
            Modding.ModResources.Unload(text);
        }
    }
}
