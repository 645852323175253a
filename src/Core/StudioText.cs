using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Dialogue;
using Newtonsoft.Json.Linq;
using Reports;
using UnityEngine;
using UnityEngine.Networking;

namespace Core
{
    /// <summary>
    /// Studio text: the words the team wrote for languages the game ships nothing of.
    /// Each of them takes the words here when its pack came, and keeps what is built in until then.
    /// Online the pack is asked for again with what the server called it last, so an unchanged pack is not sent twice.
    /// Packs kept from before live in the <c>StudioText</c> folder:
    /// <c>&lt;code&gt;.json.gz</c> the pack, read off the thread that asks for it, and <c>&lt;code&gt;.etag</c>, what the server calls it.
    /// A pack the server says is not there has gone, and is told nowhere else.
    ///
    /// The voice of each line is not kept in the pack: each take is got once into <c>StudioText/voices</c>
    /// as <c>.wav</c>, <c>.ogg</c> or <c>.mp3</c>, and only where it is not what is built in.
    /// </summary>
    public static class StudioText
    {
        /// <summary>PlayerPrefs key of the switch. On by default outside the editor.</summary>
        public const string Pref = "Setting.StudioText";

        /// <summary>The pack's format marker. A pack with another one is not used.</summary>
        public const string Format = "black-autumn-text/1";

        /// <summary>Off: nothing is read or fetched, and the game is in what is built in.</summary>
        public static bool On
        {
            // The default is read fresh on every get, so a player who never set the switch has it
            // off in the editor and on in a build.
            get => PlayerPrefs.GetInt(Pref, Application.isEditor ? 0 : 1) == 1;
            set
            {
                // Setting the same value again returns here, so the caches are kept and Version
                // does not move.
                if (value == On) return;
                PlayerPrefs.SetInt(Pref, value ? 1 : 0);
                PlayerPrefs.Save();
                // Everything cached from before the switch is cleared, Asked included, so after
                // turning it back on every language is read and fetched again instead of being
                // skipped as already asked.
                Packs.Clear();
                Reading.Clear();
                Missing.Clear();
                Asked.Clear();
                Hearing.Clear();
                Heard.Clear();
                _languages = null;
                _renamed = null;
                Version++;
                // _booted is reset so that Boot runs again and reads the English and current packs
                // once more.
                if (value) { _booted = false; Boot(); }
                else if (!Loc.IsBuilt(Loc.Language)) { Loc.Language = "en"; return; }
                Loc.Refresh();
            }
        }

        static string _folder;
        static bool _booted;
        static string[] _languages;

        /// <summary> The folder the pack and the list of languages are kept in. </summary>
        static string Folder => _folder ??= Path.Combine(UnityEngine.Application.persistentDataPath, "StudioText");

        /// <summary>
        /// Goes up when a pack comes or goes and when the switch turns, so what depends on the words changes along with them.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Runs at the start of each play session, before BeforeSceneLoad, so an editor session
        /// with domain reloading off does not inherit the last session's packs, clips or switch
        /// state.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Packs.Clear();
            Reading.Clear();
            Missing.Clear();
            Asked.Clear();
            Hearing.Clear();
            Heard.Clear();
            _folder = null;
            _booted = false;
            _tongues = null;
            _languages = null;
            _canDraw = null;
            _builtVoices = null;
            _builtWords = null;
            _renamed = null;
            _builtKnown = false;
            _renamedAt = -1;
            Version = 0;
        }

        /// <summary>
        /// Runs after ResetStatics, so Boot always starts from cleared state.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Start()
        {
            if (On) Boot();
        }

        /// <summary>Once: the English pack and the current language's are read from the disk and asked for, and so is the list of languages.</summary>
        static void Boot()
        {
            // Guarded so that Want and Get can call Boot freely; only the first call reads and
            // fetches.
            if (_booted) return;
            _booted = true;
            var langs = new List<string> { "en" };
            // Headless runs load English only. Other languages come later through Want or Get.
            if (!Headless.Active && !Same(Loc.Language, "en")) langs.Add(Loc.Language);
            foreach (string lang in langs)
            {
                Preload(lang);
                Fetch(lang);
            }
            if (!Headless.Active) FetchList();
        }

        /// <summary>The server's list of the team's languages, kept on the machine for the start offline too.</summary>
        static async void FetchList()
        {
            try
            {
                using var req = UnityWebRequest.Get(GameReports.Url + "/api/game/languages");
                req.timeout = 20;
                string key = KeyFor();
                if (!string.IsNullOrEmpty(key)) req.SetRequestHeader("Authorization", "Bearer " + key);
                await Sent(req);
                // The switch is checked again after the await, because it may have been turned off
                // while the request was in flight.
                if (!On || req.result != UnityWebRequest.Result.Success) return;
                var tongues = TonguesOf(JObject.Parse(req.downloadHandler.text)["languages"] as JArray);
                // An answer with no well-formed language leaves the kept list alone rather than
                // emptying it.
                if (tongues.Count > 0) KeepList(tongues);
            }
            catch (Exception e) { UnityEngine.Debug.Log("[StudioText] the list of languages not fetched: " + e.GetBaseException().Message); }
        }

        /// <summary>A list a pack brought, with how done each language is taken from the kept list where the pack says nothing of it.</summary>
        static List<Tongue> WithDone(List<Tongue> list)
        {
            // Done below zero means the pack did not say. The kept entry's value is copied then,
            // so the percentage shown does not fall back to unknown.
            foreach (var told in list)
                if (told.Done < 0)
                    foreach (var kept in Tongues())
                        if (Same(kept.Code, told.Code)) told.Done = kept.Done;
            return list;
        }

        /// <summary>One line of the game's own words: the English, where it is said, and the team's telling of it.</summary>
        public sealed class Line { public string En, Ctx, To; }

        /// <summary> One of the languages the team works on, and how done it is. From the server, kept for the start too. </summary>
        public sealed class Tongue { public string Code, Name, Native, State, Letters; public int Done = -1; }

        /// <summary>
        /// One take of a voice the pack has: the line said, whose voice it is, and the id it has on the server.
        /// The id is the name of the clip; when it is what is built in, nothing is got.
        /// </summary>
        public sealed class Take { public string Path, Audio, Ext; }

        /// <summary>One language's words, read from the server's file.</summary>
        public sealed class Pack
        {
            public readonly List<Line> Lines = new();
            public readonly List<KeyValuePair<string, string>> Barks = new();
            public readonly Dictionary<string, string> Dialogues = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>The game's own words, by what is built in says they are, to the team's telling of them.</summary>
            public readonly Dictionary<string, string> Words = new(StringComparer.Ordinal);
            /// <summary> The items and gear the team is still writing, by their ids. </summary>
            public readonly HashSet<string> Drafts = new(StringComparer.Ordinal);
            /// <summary> The takes of the pack's spoken lines. </summary>
            public readonly List<Take> Voices = new();
            /// <summary> What the pack says about the languages the team works on, that the list is when the start is offline. </summary>
            public readonly List<Tongue> Languages = new();
            public string Lang, Name, Native, State, Tier, Version, Letters;
            public string[] Tips;

            public static Pack Read(string json)
            {
                // Returns null for empty text, another format or a missing lang. Malformed JSON
                // throws, and the callers catch it.
                if (string.IsNullOrEmpty(json)) return null;
                var j = JObject.Parse(json);
                if ((string)j["format"] != Format || string.IsNullOrEmpty((string)j["lang"])) return null;
                // Version and Letters default to empty strings, so the Version comparison in Adopt
                // and the check in Draws never see null. Empty letters always pass Draws.
                var pack = new Pack { Lang = (string)j["lang"], Name = (string)j["name"], Native = (string)j["native"], State = (string)j["state"], Tier = (string)j["tier"] ?? "player", Version = (string)j["version"] ?? "", Letters = (string)j["letters"] ?? "" };
                // Every line of every category.
                if (j["text"] is JObject groups)
                    foreach (var group in groups.Properties())
                        if (group.Value is JArray lines)
                            foreach (var line in lines)
                            {
                                // A line that lacks either its English or its telling is dropped.
                                string en = (string)line["en"], to = (string)line["to"];
                                if (!string.IsNullOrEmpty(en) && !string.IsNullOrEmpty(to))
                                    pack.Lines.Add(new Line { En = en, Ctx = (string)line["ctx"], To = to });
                            }
                if (j["tips"] is JArray tips)
                {
                    var texts = new List<string>();
                    // Tips stays null when the pack has no "tips" array, and becomes an empty
                    // array when every tip is blank.
                    foreach (var tip in tips) if (!string.IsNullOrWhiteSpace((string)tip["en"])) texts.Add((string)tip["en"]);
                    pack.Tips = texts.ToArray();
                }
                // Each key's barks, wrapped in a "barks" object.
                if (j["barks"] is JObject barks)
                    foreach (var key in barks.Properties())
                        if (key.Value is JArray list)
                            pack.Barks.Add(new KeyValuePair<string, string>(key.Name, new JObject { ["barks"] = list }.ToString(Newtonsoft.Json.Formatting.None)));
                // The published programs, when the pack says them; checked by what opens them when they are read.
                if (j["dialogues"] is JObject programs)
                    foreach (var program in programs.Properties())
                        if (program.Value.Type == JTokenType.String) pack.Dialogues[program.Name] = (string)program.Value;
                // The game's own words in what is built in says them, by what they are here.
                if (j["english"] is JObject wording)
                {
                    // A later key overwrites an earlier one with the same name.
                    foreach (var word in WordsOf(wording)) pack.Words[word.Key] = word.Value;
                    // The items and gear still in draft.
                    if (wording["drafts"] is JObject drafts)
                    {
                        // The prefixes match the keys that WordsOf builds, so an item asset
                        // "Lantern" is marked as "item/Lantern".
                        foreach (var name in drafts["items"] as JArray ?? new JArray())
                        if (name.Type == JTokenType.String && ((string)name).Length > 0) pack.Drafts.Add("item/" + (string)name);
                    foreach (var prefab in drafts["gear"] as JArray ?? new JArray())
                        if (prefab.Type == JTokenType.String && ((string)prefab).Length > 0) pack.Drafts.Add("thing/" + (string)prefab);
                    }
                }
                // The takes: only one with a plain audio id and a playable format is kept.
                if (j["voices"] is JArray takes)
                    foreach (var take in takes)
                    {
                        // VoicePath returns null for an unusable set or for empty words, and the
                        // take is dropped.
                        string text = VoicePath(pack.Lang, (string)take["voiceSet"], (string)take["text"]);
                        string audio = (string)take["audio"], ext = (string)take["ext"];
                        // The audio id becomes a file name under voices and a URL path segment, so
                        // only word characters are accepted; no '/', '.' or '..' can reach either.
                        if (text != null && !string.IsNullOrEmpty(audio) && Playable(ext) && System.Text.RegularExpressions.Regex.IsMatch(audio, @"^\w+$"))
                            pack.Voices.Add(new Take { Path = text, Audio = audio, Ext = ext });
                    }
                pack.Languages.AddRange(TonguesOf(j["languages"] as JArray));
                return pack;
            }
        }

        static readonly Dictionary<string, Pack> Packs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Off the thread, every time the pack is read off the disk, so the frame the game is said is not the one that pays for it.</summary>
        static readonly Dictionary<string, Task<Pack>> Reading = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Languages known to have no pack. Get returns null for them without going to the disk;
        /// Adopt, or turning the switch, lifts this.
        /// </summary>
        static readonly HashSet<string> Missing = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each language is fetched at most once per time the switch is on.
        /// </summary>
        static readonly HashSet<string> Asked = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>The packs whose spoken words are being got and read now, so each is asked for once.</summary>
        static readonly HashSet<string> Hearing = new(StringComparer.Ordinal);
        /// <summary>The spoken words each language's packs said, by its voice set, for what is said in it to find.</summary>
        static readonly Dictionary<string, Dictionary<string, Dictionary<string, AudioClip>>> Heard = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A shared empty result, handed out read-only so that callers never hold a fresh
        /// allocation.
        /// </summary>
        static readonly Dictionary<string, string> None = new();

        /// <summary>The path of one take: the language, the voice set and the key of the words said, joined.</summary>
        public static string VoicePath(string lang, string voiceSet, string text)
        {
            // Tags are stripped before the key is made, so "Hi {name}" is keyed the same as "Hi ".
            string key = Audio.Voices.Key(Tags.Replace(text ?? "", ""));
            if (string.IsNullOrEmpty(lang) || key.Length == 0) return null;
            // Example: lang "fr", no set and words keyed "k" give "fr/Default/k".
            string set = string.IsNullOrWhiteSpace(voiceSet) ? "Default" : voiceSet.Trim();
            // A set containing '/', '\\' or '.' is refused, so the set is always one segment of
            // the path. HearNow splits the path on '/'.
            return set.IndexOfAny(new[] { '/', '\\', '.' }) < 0 ? lang + "/" + set + "/" + key : null;
        }

        /// <summary>The game's own words in what is built in says them, by the <c>en</c> block of each item's file.</summary>
        public static Dictionary<string, string> WordsOf(JObject english)
        {
            var words = new Dictionary<string, string>(StringComparer.Ordinal);
            // Null and empty values are skipped, so a missing name does not shadow the built-in
            // one.
            void Put(string key, JToken value) { string t = (string)value; if (!string.IsNullOrEmpty(t)) words[key] = t; }
            foreach (JToken it in english["items"] as JArray ?? new JArray())
            { Put("item/" + it["asset"] + "/n", it["name"]); Put("item/" + it["asset"] + "/d", it["description"]); }
            foreach (JToken gear in english["gear"] as JArray ?? new JArray())
            { Put("thing/" + gear["prefab"] + "/n", gear["name"]); Put("thing/" + gear["prefab"] + "/d", gear["description"]); }
            foreach (JToken ach in english["achievements"] as JArray ?? new JArray())
            { Put("ach/" + ach["api"] + "/n", ach["name"]); Put("ach/" + ach["api"] + "/d", ach["description"]); }
            foreach (JToken quest in english["quests"] as JArray ?? new JArray())
            {
                // Quest keys are "quest/<asset>/t" and "/d", stage keys "/s/<id>/t" and "/d", and
                // objective keys "/o/<id>".
                string at = "quest/" + quest["asset"];
                Put(at + "/t", quest["title"]); Put(at + "/d", quest["description"]);
                foreach (JToken stage in quest["stages"] as JArray ?? new JArray())
                {
                    Put(at + "/s/" + stage["id"] + "/t", stage["title"]); Put(at + "/s/" + stage["id"] + "/d", stage["description"]);
                    foreach (JToken objective in stage["objectives"] as JArray ?? new JArray()) Put(at + "/o/" + objective["id"], objective["text"]);
                }
            }
            return words;
        }

        /// <summary>
        /// The game renamed, out of this pack: what is built in says each key here means, and the team said another.
        /// </summary>
        public static Dictionary<string, string> Rename(
            IReadOnlyDictionary<string, string> built, IReadOnlyDictionary<string, string> studio)
        {
            // The result is keyed by the built-in text, not by the key: it maps an old name to a
            // new one.
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            var taken = new HashSet<string>(StringComparer.Ordinal);
            if (built == null || studio == null) return names;
            foreach (var told in studio)
            {
                if (!built.TryGetValue(told.Key, out string said) || string.IsNullOrEmpty(said) ||
                    string.IsNullOrEmpty(told.Value) || said == told.Value || taken.Contains(said)) continue;
                // Example: built {a:"Axe", b:"Axe"} and studio {a:"Hache", b:"Cognée"} drop "Axe"
                // for good. If both said "Hache", it would stay.
                if (names.TryGetValue(said, out string held) && held != told.Value)
                { // two things the game tells with one name cannot both be told it: neither is.
                    names.Remove(said);
                    taken.Add(said);
                }
                else names[said] = told.Value;
            }
            return names;
        }

        /// <summary> The game's names of the game's own things in the team's words. Empty when there are none; remade only when the version changes. </summary>
        public static IReadOnlyDictionary<string, string> Renamed()
        {
            if (!On) return None;
            if (_renamed != null && _renamedAt == Version) return _renamed;
            // The stamp is set before the map is rebuilt. The map only comes from the English
            // pack.
            _renamedAt = Version;
            var pack = Get("en");
            _renamed = (pack == null || pack.Words.Count == 0) ? None : Rename(BuiltWords(), pack.Words);
            return _renamed;
        }

        /// <summary>
        /// The clips got for a language's voice set, by key. Null when none are.
        /// </summary>
        public static IReadOnlyDictionary<string, AudioClip> Clips(string lang, string voice)
        {
            // Null when either argument is null or nothing has been heard for that language and
            // set.
            return lang != null && voice != null && Heard.TryGetValue(lang, out var sets) && sets.TryGetValue(voice, out var pack) ? pack : null;
        }

        static int _languagesMods = -1;

        /// <summary>
        /// Every language offered: what is built in, the team's languages whose letters can be drawn, and the mods' the same way.
        /// Remade when the list, what can be drawn or the mods change.
        /// </summary>
        public static string[] Languages
        {
            get
            {
                var mv = Modding.ModTexts.Ready();
                // The cache holds until _languages is cleared by KeepList, CanDraw, Adopt or the
                // switch, or until the mods' version moves.
                if (_languages != null && _languagesMods == mv) return _languages;
                var list = new List<string>(Loc.BuiltIn);
                if (On)
                    foreach (var t in Tongues())
                    {
                        // The letters of a loaded pack win over those on the list, since the pack
                        // is newer.
                        string letters = Packs.TryGetValue(t.Code, out var p) ? p.Letters : t.Letters;
                        // With no drawing check set, Latin decides.
                        if (!list.Contains(t.Code) && Draws(letters, _canDraw ?? Latin)) list.Add(t.Code);
                    }
                foreach (var lang in Modding.ModTexts.Languages)
                    if (!list.Contains(lang) && Draws(Modding.ModTexts.LettersOf(lang), _canDraw ?? Latin)) list.Add(lang);
                _languagesMods = mv;
                return _languages = list.ToArray();
            }
        }

        /// <summary>The name the team has of a language, its own name first. A mod's name of it, or the code, when the list has none.</summary>
        public static string NameOf(string lang)
        {
            // The native name is preferred unless it is blank.
            foreach (var t in Tongues()) if (Same(t.Code, lang)) return string.IsNullOrWhiteSpace(t.Native) ? t.Name : t.Native;
            return Modding.ModTexts.NameOf(lang) ?? lang;
        }

        /// <summary>
        /// Asks for a language's pack, and for its voice when the pack is here already.
        /// </summary>
        public static void Want(string lang)
        {
            if (!On || string.IsNullOrEmpty(lang)) return;
            Boot();
            Fetch(lang);
            // Only a pack that is already here is heard. Get may still read the disk copy
            // synchronously here.
            if (Get(lang) is Pack pack) Hear(pack);
        }

        /// <summary>
        /// The team's lines in a language; null while it has no pack.
        /// </summary>
        public static IReadOnlyList<Line> LinesOf(string lang) => Get(lang)?.Lines;

        public static string Script(string dialogue, string lang) => dialogue != null && Get(lang) is Pack pack && pack.Dialogues.TryGetValue(dialogue, out string t) ? t : null;

        /// <summary>
        /// Whether a pack may only change the words of a dialogue, not its shape: online, with no pack, or with a player pack.
        /// </summary>
        public static bool WordsOnly(string lang) => Net.Authority.Online || Get(lang) is not Pack pack || pack.Tier == "player";

        /// <summary>The tips the English pack brought. Null while there is none.</summary>
        public static string[] Tips => Get("en") is Pack pack ? pack.Tips : null;

        public static IReadOnlyList<KeyValuePair<string, string>> BarksOf(string lang) => Get(lang)?.Barks;

        /// <summary>Whether an item or gear id is one the team is still writing, by the English pack.</summary>
        public static bool IsDraft(string contentId)
        {
            if (!string.IsNullOrEmpty(contentId) && Get("en") is Pack pack) return pack.Drafts.Contains(contentId);
            return false;
        }

        static int _renamedAt = -1;

        /// <summary>The language's copy the server has of it, or the copy fetched before, going on while it is not there.</summary>
        static Pack Get(string lang)
        {
            if (!On || string.IsNullOrEmpty(lang)) return null;
            Boot();
            if (Packs.TryGetValue(lang, out Pack have)) return have;
            if (Missing.Contains(lang)) return null;
            // A language that was never preloaded is preloaded now, and the wait happens right
            // here.
            if (!Reading.TryGetValue(lang, out var read)) // Preload didn't get to this one
            {
                Preload(lang);
                // No kept file: marked Missing, so the disk is not checked again on every call.
                if (!Reading.TryGetValue(lang, out read)) { Missing.Add(lang); return null; }
            }
            // Removed before the result is taken, so a failed read is tried only once.
            Reading.Remove(lang);
            Pack pack;
            // Result blocks the main thread until the background read finishes.
            try { pack = read.Result; }
            catch (Exception e) { UnityEngine.Debug.Log("[StudioText] the copy kept of " + lang + " can't be read: " + e.GetBaseException().Message); pack = null; }
            // The server's pack, adopted while the disk read ran, wins over the older disk copy.
            if (Packs.TryGetValue(lang, out Pack served)) return served; // the server's pack came while it was read
            if (pack == null) { Missing.Add(lang); return null; }
            Packs[lang] = pack;
            if (Same(lang, Loc.Language)) Hear(pack);
            return pack;
        }

        /// <summary>Culture ignored and never the current one: one comparer, and what a person's language is set to does not change one of them.</summary>
        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string Kept(string lang) => Path.Combine(Folder, lang + ".json.gz");
        static string Tag(string lang) => Path.Combine(Folder, lang + ".etag");

        /// <summary>The list of the team's languages, as the server said it, kept for the start offline too.</summary>
        static string ListFile => Path.Combine(Folder, "languages.json");

        static List<Tongue> _tongues;

        static void Preload(string lang)
        {
            string path = Kept(lang);
            // Skipped when the pack is already in memory, already being read, or has no kept file.
            if (Packs.ContainsKey(lang) || Reading.ContainsKey(lang) || !File.Exists(path)) return;
            // The file read and un-gzipped, off the thread that asks: this copy goes on while the new one comes.
            Reading[lang] = Task.Run(() => ReadFile(path));
        }

        /// <summary> The pack the file is, read in and not yet used. </summary>
        static Pack ReadFile(string path) => Pack.Read(Unzip(File.ReadAllBytes(path)));

        static string Unzip(byte[] gz)
        {
            using var into = new MemoryStream(gz);
            using var from = new System.IO.Compression.GZipStream(into, System.IO.Compression.CompressionMode.Decompress);
            // The bytes are decoded as UTF-8. StreamReader still honours a byte order mark.
            using var read = new StreamReader(from, new UTF8Encoding(false));
            return read.ReadToEnd();
        }

        // What the text can be drawn with; null means the Latin letters.
        static System.Func<char, bool> _canDraw;
        /// <summary>Rechecked when what gear is drawn with changes.</summary>
        public static System.Func<char, bool> CanDraw { get => _canDraw; set { _canDraw = value; _languages = null; } }

        /// <summary>
        /// The team's names of the languages, as the server said them last. Empty before any has.
        /// </summary>
        static List<Tongue> Tongues()
        {
            if (_tongues != null) return _tongues;
            _tongues = new List<Tongue>();
            // A list that cannot be read leaves an empty list cached, and it is not retried until
            // KeepList replaces it.
            try { if (File.Exists(ListFile)) _tongues = TonguesOf(JArray.Parse(File.ReadAllText(ListFile))); }
            catch (Exception e) { UnityEngine.Debug.Log("[StudioText] the list of languages kept can't be read: " + e.Message); }
            return _tongues;
        }

        /// <summary>The name of a language, with how done it is when that was told.</summary>
        public static string LabelOf(string lang)
        {
            // Example: Done 85 gives "Deutsch (85%)". Done -1 gives the name alone.
            foreach (Tongue t in Tongues()) if (Same(t.Code, lang)) return t.Done >= 0 ? NameOf(lang) + " (" + t.Done + "%)" : NameOf(lang);
            return NameOf(lang);
        }

        static void KeepList(List<Tongue> tongues)
        {
            // Memory is updated first, so the new list is used even when writing it fails.
            _tongues = tongues;
            _languages = null;
            try
            {
                var json = new JArray();
                foreach (var t in tongues)
                    json.Add(new JObject { ["code"] = t.Code, ["name"] = t.Name, ["native"] = t.Native, ["state"] = t.State, ["letters"] = t.Letters, ["done"] = t.Done });
                Directory.CreateDirectory(Folder);
                File.WriteAllText(ListFile, json.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (Exception e) { UnityEngine.Debug.Log("[StudioText] the list of languages can't be kept: " + e.Message); }
        }

        /// <summary>
        /// Below U+0250 covers Basic Latin through Latin Extended-B. U+1E00 to U+1EFF is Latin
        /// Extended Additional.
        /// </summary>
        static bool Latin(char c) => c < 0x250 || (c >= 0x1E00 && c <= 0x1EFF);

        /// <summary>
        /// The game's own words and the words its text has, read once, since Text/built is loaded a lot for this.
        /// </summary>
        static Dictionary<string, string> BuiltWords() { ReadBuilt(); return _builtWords; }
        static Dictionary<string, string> BuiltVoices() { ReadBuilt(); return _builtVoices; }

        static void ReadBuilt()
        {
            if (_builtWords != null) return;
            // Both maps are set before anything can fail, so this runs once even when the asset is
            // absent or broken.
            _builtWords = new Dictionary<string, string>(StringComparer.Ordinal);
            _builtVoices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var asset = Resources.Load<TextAsset>("Text/built");
            if (asset == null) return;
            // Set only when the asset exists. HearNow fetches nothing without it.
            _builtKnown = true;
            try
            {
                var built = JObject.Parse(asset.text);
                _builtWords = WordsOf(built);
                if (built["voices"] is JObject voices) foreach (var v in voices.Properties()) _builtVoices[v.Name] = (string)v.Value;
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[StudioText] Text/built can't be read: " + e.Message); }
            // The asset is unloaded once parsed, because only the maps are kept.
            Resources.UnloadAsset(asset);
        }

        static bool _builtKnown;

        static async void Fetch(string lang)
        {
            // Add fails for a language already asked, so each is fetched once.
            if (!Asked.Add(lang)) return;
            try { await FetchNow(lang); }
            catch (Exception e) { UnityEngine.Debug.Log("[StudioText] " + lang + " not fetched: " + e.GetBaseException().Message); }
        }

        static async Task FetchNow(string lang)
        {
            string kept = Kept(lang), tag = Tag(lang);
            using var req = UnityWebRequest.Get(GameReports.Url + "/api/game/text?lang=" + Uri.EscapeDataString(lang));
            req.timeout = 20;
            string key = KeyFor();
            if (!string.IsNullOrEmpty(key)) req.SetRequestHeader("Authorization", "Bearer " + key);
            // The tag is sent only while the pack file also exists, so a 304 always has a kept
            // copy behind it.
            if (File.Exists(kept) && File.Exists(tag)) req.SetRequestHeader("If-None-Match", File.ReadAllText(tag).Trim());
            await Sent(req);
            // 304 leaves the kept copy, read by Preload, as the pack.
            if (!On || req.responseCode == 304) return; // the copy kept is the pack's
            // 404 means the pack is gone: the copy and the tag are deleted and the language is
            // marked Missing.
            if (req.responseCode == 404) { Drop(lang); return; }
            if (req.result != UnityWebRequest.Result.Success)
            {
                UnityEngine.Debug.Log("[StudioText] " + lang + " not fetched: " + req.error);
                return;
            }
            // The body is stored gzipped as received and unzipped by Pack.Read's caller.
            var gz = req.downloadHandler.data; string etag = req.GetResponseHeader("ETag") ?? "";
            // Read and kept off the main thread.
            string folder = Folder;
            Pack pack;
            try
            {
                pack = await Task.Run(() =>
                {
                    var p = Pack.Read(Unzip(gz));
                    // The files are replaced only when the download parses as a pack, so a bad
                    // body never overwrites a good copy.
                    if (p != null) { Directory.CreateDirectory(folder); File.WriteAllBytes(kept, gz); File.WriteAllText(tag, etag); }
                    return p;
                });
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[StudioText] " + lang + " came but can't be read: " + e.GetBaseException().Message); return; }
            if (pack != null && On) Adopt(pack);
        }

        static Task Sent(UnityWebRequest req)
        {
            var done = new TaskCompletionSource<bool>();
            // The task never faults. Callers must check result or responseCode themselves.
            req.SendWebRequest().completed += _ => done.TrySetResult(true);
            return done.Task;
        }

        /// <summary>
        /// The key the server is asked with. Without one the request goes without it.
        /// </summary>
        static string KeyFor() => GameReports.Key;

        static void Adopt(Pack pack)
        {
            // The same version again changes nothing, so Version and the screens stay still.
            if (Packs.TryGetValue(pack.Lang, out Pack before) && before.Version == pack.Version) return;
            Packs[pack.Lang] = pack;
            Missing.Remove(pack.Lang);
            // A disk read still running is dropped, so it cannot replace this pack later.
            Reading.Remove(pack.Lang);
            // The list the pack brought, with how done each listed language is kept from the list before where the pack says nothing.
            if (pack.Languages.Count > 0) KeepList(WithDone(pack.Languages));
            Version++;
            _languages = null; // what the text is written with gets recounted, so a language none of it is drawn with drops or comes back
            string focused = Loc.Language;
            // The screens are told if this is the current language, or English, which the game's own words come from.
            if (Same(pack.Lang, focused) || Same(pack.Lang, "en")) Loc.Refresh();
            // Voices are heard only for the current language.
            if (Same(pack.Lang, focused)) Hear(pack);
        }

        /// <summary>A language the server has no pack for: what is left of Studio in it goes, and the game is in what is built in from now.</summary>
        static void Drop(string lang)
        {
            Packs.Remove(lang);
            Reading.Remove(lang);
            Missing.Add(lang);
            // File.Delete does not throw for a file that is not there.
            try { File.Delete(Kept(lang)); File.Delete(Tag(lang)); }
            catch (Exception e) { UnityEngine.Debug.Log("[StudioText] " + lang + ": " + e.Message); }
            // The language leaves the kept list too, so it is no longer offered.
            if (_tongues != null && _tongues.RemoveAll(t => Same(t.Code, lang)) > 0) KeepList(_tongues);
            Version++;
            if (Same(lang, Loc.Language) || Same(lang, "en")) Loc.Refresh();
        }

        static Dictionary<string, string> _builtWords, _builtVoices, _renamed;

        // ---- What is said: the takes a pack has, got and made into clips ---------------------------

        static async void Hear(Pack pack)
        {
            // Keyed by language and version, so a newer pack of the same language is heard again,
            // and the same one only once.
            if (Headless.Active || pack.Voices.Count == 0 || !Hearing.Add(pack.Lang + "/" + pack.Version)) return;
            try { await HearNow(pack); }
            catch (Exception e) { UnityEngine.Debug.Log("[StudioText] takes in " + pack.Lang + " not fetched: " + e.GetBaseException().Message); }
        }

        static async Task HearNow(Pack pack)
        {
            var built = BuiltVoices();
            // Without the built-in voice table no take can be told apart from a built-in one, so
            // nothing is fetched.
            if (!_builtKnown) return; // what the built game says is not read; without it no take is told apart from what is built in
            // Only takes whose audio id differs from the built-in clip at that path are fetched.
            var fetching = pack.Voices.FindAll(t => !built.TryGetValue(t.Path, out string clip) || clip != t.Audio);
            if (fetching.Count == 0) return; // what is told here is what is built in
            string dir = Path.Combine(Folder, "voices"); Directory.CreateDirectory(dir);
            // Version moves when a pack comes or goes or the switch turns. The work stops then, so
            // stale clips are not installed.
            int at = Version;
            var heard = new Dictionary<string, Dictionary<string, AudioClip>>(StringComparer.OrdinalIgnoreCase);
            foreach (Take take in fetching)
            {
                if (!On || at != Version) { Again(pack); return; }
                // Files are named by audio id, so a take kept from an earlier version is reused
                // without downloading it again.
                string file = Path.Combine(dir, take.Audio + "." + take.Ext);
                if (!File.Exists(file))
                {
                    using var req = UnityWebRequest.Get(GameReports.Url + "/api/game/voice/" + take.Audio);
                    req.timeout = 30;
                    string key = KeyFor();
                    if (!string.IsNullOrEmpty(key)) req.SetRequestHeader("Authorization", "Bearer " + key);
                    await Sent(req);
                    // A failed take is skipped, and the built-in clip is heard for it.
                    if (req.result != UnityWebRequest.Result.Success) continue; // what the built game says is what is said instead
                    File.WriteAllBytes(file, req.downloadHandler.data);
                }
                var clip = await Clip(file, take.Ext);
                if (clip == null) continue;
                string[] where = take.Path.Split('/'); // language / voice set / spoken words
                clip.name = where[2];
                if (!heard.TryGetValue(where[1], out var set)) heard[where[1]] = set = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
                set[where[2]] = clip;
            }
            if (!On || at != Version) { Again(pack); return; }
            // The language's clips are replaced all at once, after every take has been tried.
            Heard[pack.Lang] = heard;
            Audio.Voices.Forget();
        }

        /// <summary>A pack whose takes stopped part way: it may be heard again, and is now when it is still the current language's.</summary>
        static void Again(Pack pack)
        {
            if (!On || !Packs.TryGetValue(pack.Lang, out Pack now) || now != pack) return;
            Hearing.Remove(pack.Lang + "/" + pack.Version);
            if (Same(pack.Lang, Loc.Language)) Hear(pack);
        }

        static async Task<AudioClip> Clip(string file, string ext)
        {
            // Anything that is not ogg or mp3 is loaded as WAV. Playable has already limited ext
            // to the three.
            var type = ext == "ogg" ? AudioType.OGGVORBIS : ext == "mp3" ? AudioType.MPEG : AudioType.WAV;
            using var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type);
            await Sent(req);
            if (req.result != UnityWebRequest.Result.Success)
            { UnityEngine.Debug.Log("[StudioText] take " + Path.GetFileName(file) + " can't be read: " + req.error); return null; }
            return DownloadHandlerAudioClip.GetContent(req);
        }

        /// <summary> The languages a server list says, each one whose code has the right shape. </summary>
        public static List<Tongue> TonguesOf(JArray list)
        {
            var tongues = new List<Tongue>();
            if (list == null) return tongues;
            foreach (var it in list)
            {
                string code = (string)it["code"];
                // Codes must be lowercase, like "de" or "pt-br". "PT" is refused.
                if (!string.IsNullOrEmpty(code) && System.Text.RegularExpressions.Regex.IsMatch(code, @"^[a-z]{2,3}(-[a-z0-9]{2,8})?$"))
                    tongues.Add(new Tongue {
                        Code = code, Name = (string)it["name"] ?? code, Native = (string)it["native"] ?? "", State = (string)it["state"] ?? "", Letters = (string)it["letters"] ?? "",
                        // The done the server says, 0 to 100; none stays unknown.
                        Done = it["done"] is JValue v && v.Type == JTokenType.Integer ? Math.Clamp((int)v, 0, 100) : -1 });
            }
            return tongues;
        }

        static bool Playable(string ext) => ext == "wav" || ext == "ogg" || ext == "mp3";

        /// <summary>
        /// Whether every letter a language has can be drawn. No letters, or nothing to check with, says yes.
        /// </summary>
        public static bool Draws(string letters, Func<char, bool> can)
        {
            if (string.IsNullOrEmpty(letters) || can == null) return true;
            // Only letters are checked. Digits and punctuation in the letters never refuse a
            // language.
            foreach (char c in letters) if (char.IsLetter(c) && !can(c)) return false;
            return true;
        }

        /// <summary>Whether a published program may play instead of the one built in: it read, and its parts line up.</summary>
        public static bool Fits(DialogueProgram studio, DialogueProgram built, bool wordsOnly)
        {
            if (studio == null || studio.HasErrors || studio.Code.Count == 0) return false;
            // When only the words may change, the studio program must match the built-in one's
            // shape.
            return !wordsOnly || DialogueShape.Same(studio, built);
        }

        /// <summary>
        /// The tags a line can have, <c>{...}</c>, left out of the key a take is said by.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Tags = new(@"\{[^}]*\}");
    }
}
