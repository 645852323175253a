using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Audio;
using JetBrains.Annotations;
using Modding;
using Player;
using UnityEngine;
using Random = System.Random;

namespace Core {
    public static class Loc {
        public const string English = "en";
        public const string Slovak = "sk";

        public const string LanguagePref = "Setting.Language";
        private const string Folder = "Text";
        /// <summary>
        /// Joins a word and its context into one key. In() puts the word first, while the table
        /// stores the context first.
        /// </summary>
        private const char Mark = '\x1f';

        public static event Action Changed;

        private static string _language;
        private static bool _loaded;
        // The mods' texts at the time of the read, so texts added afterwards are read
        // for rather than waited for until the language changes.
        private static int _modTexts;
        /// <summary>
        /// Raised every time the tables are dropped, so holders of translated text can tell theirs
        /// is stale.
        /// </summary>
        public static int Version { get; private set; }
        public static string[] Languages => StudioText.Languages;

        public static string NameOf(string language) {
            switch (language) {
                case Slovak: return "Slovenčina";
                case English: return "English";
            }
            return StudioText.NameOf(language);
        }

        public static string LabelOf(string language) {
            return language == Slovak || language == English ? NameOf(language) : StudioText.LabelOf(language);
        }

        public static bool IsBuilt(string language) => Array.IndexOf(BuiltIn, language) >= 0;

        private static readonly Dictionary<string, string> Table =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<Pattern> Patterns = new List<Pattern>();
        private static readonly Dictionary<string, string> Looked =
            new Dictionary<string, string>(StringComparer.Ordinal);
        // Source spellings renamed since: a translation was keyed by what the line read,
        // so a renamed line looks up both.
        private static readonly Dictionary<string, string> Renamed =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Regex Hole = new Regex(@"\{(\d+)\}");
        /// <summary>
        /// Holds only the joined keys, not translations, so it survives a language change. Past
        /// 4096 entries it is emptied in one go.
        /// </summary>
        private static readonly Dictionary<(string, string), string> Joined =
            new Dictionary<(string, string), string>();

        /// <summary>
        /// Statics are reset for play sessions where the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            _language = null;
            Forget();
            // A closure a domain reload asks after can outlive the menu it was registered
            // by, so the event goes with the rest.
            Changed = null;
        }

        // The choice the player made, falling back to Slovak on a Slovak system and to
        // English anywhere else, and to English for a choice no longer offered.
        public static string Language {
            get {
                return _language ??= Kept();
            }
            set {
                // An empty value or the current language changes nothing and raises no event.
                if (string.IsNullOrEmpty(value) || value == Language) return;
                _language = value;
                PlayerPrefs.SetString(LanguagePref, value);
                PlayerPrefs.Save();
                StudioText.Want(value);
                // The tables are dropped before Version and Changed, so listeners that read again
                // get the new language.
                Forget();
                Version++;
                Barks.Reload();
                Voices.Forget();
                Changed?.Invoke();
            }
        }

        public static bool IsEnglish => Language == English;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Kept() {
            string picked = Application.systemLanguage == SystemLanguage.Slovak ? Slovak : English;
            string kept = PlayerPrefs.GetString(LanguagePref, picked);
            // A kept choice that is no longer in Languages falls back to English, even on a Slovak
            // system.
            return Array.IndexOf(Languages, kept) >= 0 ? kept : English;
        }

        private static void Forget() {
            Table.Clear();
            Patterns.Clear();
            Looked.Clear();
            Renamed.Clear();
            _loaded = false;
        }

        public static void Refresh() {
            Forget();
            Version++;
            Barks.Reload();
            Voices.Forget();
            Changed?.Invoke();
        }

        // Says which way a word is being used, for a word spelled one way in two jobs
        // that need it said another. The word and its context are joined with a mark
        // between them, and the file under Text/ translates that pair as a key of its
        // own; a pair with no translation reads as the word.
        public static string In([NotNull] string context, [NotNull] string english) {
            // Empty input comes back unchanged, with no mark in it.
            if (string.IsNullOrEmpty(english) || string.IsNullOrEmpty(context)) return english;
            if (Joined.TryGetValue((context, english), out string spelled)) return spelled;
            if (Joined.Count > 4096) Joined.Clear();
            // In("verb", "Open") returns "Open" + Mark + "verb", and T then looks for "verb" +
            // Mark + "Open" in the table.
            return Joined[(context, english)] = english + Mark + context;
        }

        public static string T(string english) {
            if (string.IsNullOrEmpty(english)) return english;
            Load();

            int mark = english.IndexOf(Mark);
            if (mark >= 0) {
                // A pair with no translation reads as the bare word, never as the marked string.
                if (Looked.TryGetValue(english, out string spelled)) return spelled;
                string word = english.Substring(0, mark);
                string joined = Table.TryGetValue(english.Substring(mark + 1) + Mark + word, out string to)
                    ? to : word;
                if (Looked.Count > 4096) Looked.Clear();
                return Looked[english] = joined;
            }

            // A spelling renamed since and not retranslated, by the spelling read first:
            // a fresh entry, when one exists, is the wording wanted from then on.
            if (Renamed.Count > 0 && Renamed.TryGetValue(english, out string named)) {
                if (Table.TryGetValue(named, out string renamed)) return renamed;
                return Table.TryGetValue(english, out string after) ? after : named;
            }

            // English with no table read is its own text, before TestText or the
            // patterns get at it.
            if (IsEnglish && Table.Count == 0) return english;

            // The table first, then the cache of earlier results; TestText's answers are never
            // cached.
            if (Table.TryGetValue(english, out string found)) return found;
            if (Looked.TryGetValue(english, out found)) return found;
            string promoted;
            if (Testing.TestText.Has(english, out promoted)) return promoted;

            found = english;
            // Patterns are already sorted, so the first one that matches wins. Each captured part
            // is translated on its own, recursively, and a hole with no capture stays as "{n}".
            foreach (Pattern pattern in Patterns) {
                Match m = pattern.Match.Match(english);
                if (!m.Success) continue;
                found = Hole.Replace(pattern.To,
                    hole => pattern.Part.TryGetValue(int.Parse(hole.Groups[1].Value), out int n)
                        ? T(m.Groups[n].Value) : hole.Value);
                break;
            }
            // Capped like Joined. The cache is only dropped as a whole.
            if (Looked.Count > 4096) Looked.Clear();
            return Looked[english] = found;
        }

        public static string F(string english, params object[] parts) {
            // string.Format throws if the translation uses a hole beyond the parts passed.
            return string.Format(T(english), parts);
        }

        private static void Load() {
            // Mod texts changed since the read: the tables are dropped and read again, and Version
            // moves on.
            if (_loaded && _modTexts != ModTexts.Version) {
                Forget();
                Version++;
            }
            if (_loaded) return;
            _loaded = true;
            Read();
            _modTexts = ModTexts.Version;
        }

        private static void Read() {
            string language = Language;
            // A language that is not built in is read over English, so the language's
            // own lines have the last word.
            if (!IsBuilt(language)) {
                ReadBuilt(English);
                AddAll(StudioText.LinesOf(English));
                AddAll(ModTexts.LinesOf(English));
            }
            ReadBuilt(language);
            AddAll(StudioText.LinesOf(language));
            AddAll(ModTexts.LinesOf(language));
            foreach (KeyValuePair<string, string> rename in StudioText.Renamed())
                Renamed[rename.Key] = rename.Value;
            // More literal letters first. List.Sort is not stable, so ties fall back on the
            // reading order.
            Patterns.Sort((a, b) =>
                a.Literal != b.Literal ? b.Literal.CompareTo(a.Literal) : a.Order.CompareTo(b.Order));
        }

        private static void AddAll(IReadOnlyList<StudioText.Line> lines) {
            if (lines == null) return;
            foreach (StudioText.Line line in lines) {
                Add(new Entry { en = line.En, ctx = line.Ctx, to = line.To });
            }
        }

        private static void ReadBuilt(string language) {
            foreach (TextAsset asset in ModResources.LoadAll<TextAsset>($"{Folder}/{language}")) {
                if (asset == null) continue;
                TextFile file = null;
                try {
                    // Malformed JSON throws. The file is warned about and skipped, but still
                    // unloaded below.
                    file = JsonUtility.FromJson<TextFile>(asset.text);
                }
                catch (Exception ex) {
                    Debug.LogWarning($"[Loc] can't read {asset.name}: {ex.Message}", asset);
                }

                if (file?.text != null) {
                    foreach (Entry entry in file.text) {
                        Add(entry);
                    }
                }

                // The file is read once, in its entirety, and not held afterwards.
                ModResources.Unload(asset);
            }
        }

        private static void Add(Entry entry) {
            // An entry missing en or to is ignored. A later entry with the same key overwrites an
            // earlier one, which is why English is read first.
            if (entry == null || string.IsNullOrEmpty(entry.en) || string.IsNullOrEmpty(entry.to)) return;
            if (!string.IsNullOrEmpty(entry.ctx)) {
                // Stored context first, the order T builds when it swaps an In() key.
                Table[entry.ctx + Mark + entry.en] = entry.to;
                return;
            }
            Table[entry.en] = entry.to;
            // "Player {0} Xp: {1} +{2}" becomes the pattern "^Player (.+?) Xp: (.+?) \+(.+?)$",
            // so the same line in another language keeps its numbers no matter where they fall
            // in the sentence; the pattern with more literal letters wins, then the one read first.
            if (Hole.IsMatch(entry.en) && Letters(Hole.Replace(entry.en, "")) >= 3) {
                // Split with the capturing group gives literal text, possibly empty, at even
                // indices and hole numbers at odd ones.
                string[] parts = Hole.Split(entry.en);
                var pattern = new StringBuilder("^");
                var part = new Dictionary<int, int>();
                for (int i = 0; i < parts.Length; i++) {
                    if (i % 2 == 0) {
                        pattern.Append(Regex.Escape(parts[i]));
                        continue;
                    }

                    int n = int.Parse(parts[i]);
                    // A repeated hole becomes a backreference, so "{0} and {0}" matches only when
                    // the same text appears twice.
                    if (part.ContainsKey(n)) {
                        pattern.Append('\\').Append(part[n]);
                        continue;
                    }

                    // Groups are numbered by first appearance: "{1} of {0}" maps 1 to group 1 and
                    // 0 to group 2.
                    part[n] = part.Count + 1;
                    pattern.Append("(.+?)");
                }
                // A line read again keeps its place but takes the later wording.
                int at = Patterns.FindIndex(p => p.Match.ToString() == pattern + "$");
                if (at >= 0) {
                    Patterns[at].To = entry.to;
                    Patterns[at].Part = part;
                    return;
                }
                // Singleline lets the captures span line breaks in text of several lines.
                Patterns.Add(new Pattern {
                    Match = new Regex(pattern + "$", RegexOptions.Singleline),
                    To = entry.to,
                    Part = part,
                    Literal = Letters(Hole.Replace(entry.en, "")),
                    Order = Patterns.Count
                });
            }
        }

        // Letters of a language include the accented ones beyond ASCII.
        private static int Letters(string text) {
            int letters = 0;
            foreach (char c in text) {
                // Counts UTF-16 chars; digits, spaces and punctuation are not counted.
                if (char.IsLetter(c)) letters++;
            }
            return letters;
        }

        // The languages whose text ships with the game.
        public static readonly string[] BuiltIn = { English, Slovak };

        private sealed class Pattern {
            public Regex Match;
            public string To;
            public Dictionary<int, int> Part;
            public int Literal;
            public int Order;
        }

        [Serializable]
        private class TextFile {
            public Entry[] text;
        }

        [Serializable]
        private class Entry {
            public string en;
            public string ctx;
            public string to;
        }
    }
}
