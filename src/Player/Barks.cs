using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// What NPCs say to one another.
    /// </summary>
    public static class Barks
    {
        /// <summary>
        /// Matches everything, and the default for a row's temper and role.
        /// </summary>
        public const string Any = "any";

        /// <summary>
        /// English is the fallback, the language the originals are written in.
        /// </summary>
        public const string English = "en";

        public const string Slovak = "sk";

        private const string Folder = "Barks";
        /// <summary>
        /// Each situation remembers its last four lines said.
        /// </summary>
        private const int RecentKept = 4;

        /// <summary>From this many voiced lines among the candidates, only the voiced ones are picked.</summary>
        private const int VoicedOnly = 3;

        /// <summary>What a voiced line's weight is multiplied by when there are fewer than <see cref="VoicedOnly"/>.</summary>
        private const int VoicedWeight = 4;

        /// <summary>What each exact temper, role or weapon match multiplies a row's weight by.</summary>
        private const int ExactWeight = 3;

        public static string[] Languages => Core.Loc.Languages;

        private static bool _loaded;
        private static int _modTexts;
        private static bool _englishLoaded;

        /// <summary>What the speaker holds, for the length of one pick.</summary>
        private static string _holds;

        /// <summary>English rows, so IDs are the same whichever language is spoken.</summary>
        private static readonly Net.Npcs.BarkIndex EnglishIndex = new Net.Npcs.BarkIndex();

        // Re-read per call, like Loc.Language: the settings menu switches at run time.
        public static string Language
        {
            get => Core.Loc.Language;
            set => Core.Loc.Language = value;
        }

        /// <summary>
        /// Drops every table. The next Line, Has or Resolve reads all the files again.
        /// </summary>
        internal static void Reload() => Forget();

        /// <summary>
        /// Both indexes are cleared together, so line IDs are rebuilt from the same rows in the
        /// same order.
        /// </summary>
        private static void Forget()
        {
            BySituation.Clear();
            Said.Clear();
            Index.Clear();
            EnglishIndex.Clear();
            _loaded = false;
            _englishLoaded = false;
        }

        // Tables start empty on every play, and load again when a level warms its sounds.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Init()
        {
            Forget();
            // Unsubscribing first keeps Load from being registered twice when Init runs again in
            // the same domain.
            Audio.SoundSets.LevelWarm -= Load;
            Audio.SoundSets.LevelWarm += Load;
        }

        /// <summary>A line for the situation, or null when there is none.</summary>
        public static string Line(string situation, string temper = Any, string role = Any,
            Func<string, bool> voiced = null, string who = null)
            => Line(situation, temper, role, voiced, who, wantRef: false, out _, false);

        /// <summary>
        /// Like <see cref="Line"/>, and also which one came out, for the host to say to the others.
        /// Only filled in while online.
        /// </summary>
        public static string Line(string situation, string temper, string role,
            Func<string, bool> voiced, string who, out Net.Npcs.BarkRef said)
            => Line(situation, temper, role, voiced, who, Net.Authority.Online, out said, false);

        /// <summary>Like the above, with what the speaker is holding, so rows tied to a weapon can match.</summary>
        public static string Line(string situation, string temper, string role,
            Func<string, bool> voiced, string who, string holds, out Net.Npcs.BarkRef said)
        {
            // _holds is static and read by Weight. The finally clears it, so a later call without
            // a weapon can never match rows tied to one.
            _holds = holds;
            try { return Line(situation, temper, role, voiced, who, Net.Authority.Online, out said, false); }
            finally { _holds = null; }
        }

        /// <summary>
        /// One of a named character's own lines: only rows for that character, never a generic row.
        /// <c>who</c> is required; without it there is nothing to say.
        /// </summary>
        public static string OwnLine(string situation, string who,
            Func<string, bool> voiced = null)
            => string.IsNullOrEmpty(who)
                ? null
                : Line(situation, Any, Any, voiced, who, wantRef: false, out _, own: true);

        /// <param name="own">
        /// Only rows naming a character count, as <see cref="OwnLine"/> wants.
        /// </param>
        private static string Line(string situation, string temper, string role,
            Func<string, bool> voiced, string who, bool wantRef, out Net.Npcs.BarkRef said,
            bool own = false)
        {
            said = default;
            if (string.IsNullOrEmpty(situation)) return null;
            // Load also rereads everything when the mod texts have changed since the last load.
            Load();

            if (!BySituation.TryGetValue(situation, out List<BarkSet> sets)) return null;

            if (string.IsNullOrEmpty(temper)) temper = Any;
            if (string.IsNullOrEmpty(role)) role = Any;

            Candidates.Clear();
            int total = 0;
            foreach (BarkSet set in sets)
            {
                // For an own line, a row without a character weighs 0, so generic rows never come
                // out.
                int weight = own && string.IsNullOrEmpty(set.character)
                    ? 0 : Weight(set, temper, role, who);
                // Weight is checked before Holds, so a row's condition is only parsed and
                // evaluated when the row fits the speaker.
                if (weight <= 0 || !Holds(set)) continue;
                for (int i = 0; i < set.lines.Length; i++)
                    Candidates.Add((set.lines[i], weight, set, i));
            }
            // Prefer lines that can be said aloud.
            if (voiced != null)
            {
                int voicedCount = 0;
                foreach ((string line, int _, BarkSet _, int _) in Candidates)
                    if (voiced(line)) voicedCount++;
                if (voicedCount >= VoicedOnly)
                    Candidates.RemoveAll(c => !voiced(c.Line));
                else if (voicedCount > 0)
                    for (int i = 0; i < Candidates.Count; i++)
                        if (voiced(Candidates[i].Line))
                            Candidates[i] = (Candidates[i].Line, Candidates[i].Weight * VoicedWeight,
                                Candidates[i].Set, Candidates[i].Index);
            }
            foreach (var candidate in Candidates) total += candidate.Weight;
            if (total <= 0) return null;

            // The last few lines said in this situation are not said again while there is a choice.
            if (!Said.TryGetValue(situation, out Recent recent)) Said[situation] = recent = new Recent();

            string pick = null;
            int chosen = -1;
            // After six tries that all land on recent lines, the last pick is said anyway, so a
            // situation with few lines still speaks.
            for (int tries = 0; tries < 6; tries++)
            {
                chosen = Pick(total);
                pick = chosen >= 0 ? Candidates[chosen].Line : null;
                if (!recent.Has(pick)) break;
            }
            if (pick != null)
            {
                // Even a repeat goes into the ring, pushing out the oldest entry.
                recent.Add(pick);
                if (wantRef)
                    said = RefOf(Candidates[chosen].Set, Candidates[chosen].Index);
            }
            return pick;
        }

        /// <summary>Whether anything at all can be said here, so a caller can start a whole scene for it.</summary>
        public static bool Has(string situation)
        {
            if (string.IsNullOrEmpty(situation)) return false;
            Load();
            return BySituation.ContainsKey(situation);
        }

        // ---------------------------------------------------------------------
        // The three axes
        // ---------------------------------------------------------------------
        public static string Role(Core.Enums.Faction faction) => faction switch
        {
            Core.Enums.Faction.Soldier => "soldier",
            Core.Enums.Faction.Bandit => "bandit",
            Core.Enums.Faction.Civilian => "peasant",
            _ => Any,
        };

        /// <param name="courage">0..1 – the character's Courage.</param>
        /// <param name="aggression">0..1 – the faction's Aggression.</param>
        /// <param name="weariness">0..1; above 0.6 the speaker is weary.</param>
        public static string Temper(float courage, float aggression, float weariness = 0f)
        {
            // Weariness overrides everything. With aggression above 0.6, low courage wins over
            // cruelty: courage 0.1 and aggression 0.9 give "timid". Courage 0.7 with aggression
            // 0.5 gives "bold", and 0.5 with 0.5 gives any.
            if (weariness > 0.6f) return "weary";
            if (aggression > 0.6f)
                return courage < 0.15f ? "timid"
                    : aggression > 0.85f ? "cruel"
                    : "bold";
            if (courage < 0.3f) return "timid";
            if (aggression < 0.35f) return Any;
            return courage > 0.65f ? "bold" : Any;
        }

        /// <summary>
        /// How strongly a row fits the speaker; 0 when it doesn't.
        /// A named character's rows outrank any temper/role/weapon row, and speak only for that character.
        /// </summary>
        private static int Weight(BarkSet set, string temper, string role, string who)
        {
            // 27 is 3 × 3 × 3, the same as a generic row matching weapon, temper and role exactly.
            if (!string.IsNullOrEmpty(set.character))
                return string.IsNullOrEmpty(who) || !Same(set.character, who)
                    ? 0 : 27;

            bool anyTemper = Same(set.temper, Any);
            bool anyRole = Same(set.role, Any);
            bool temperFits = anyTemper || Same(set.temper, temper);
            // A guard also speaks a soldier's rows.
            bool roleFits = anyRole || Same(set.role, role)
                || Same(role, "guard") && Same(set.role, "soldier");
            if (!temperFits || !roleFits)
                return 0;

            int weight = 1;
            if (!string.IsNullOrEmpty(set.weapon))
            {
                // The row's weapon must be among what the speaker holds.
                if (_holds == null
                    || (" " + _holds + " ").IndexOf(" " + set.weapon + " ", StringComparison.OrdinalIgnoreCase) < 0)
                    return 0;

                weight *= ExactWeight;
            }
            if (!anyTemper) weight *= ExactWeight;
            if (!anyRole) weight *= ExactWeight;
            return weight;
        }

        /// <summary>
        /// Whether the row's condition holds. A condition that can't be read never holds.
        /// </summary>
        private static bool Holds(BarkSet set)
        {
            if (string.IsNullOrWhiteSpace(set.condition)) return true;
            // The condition is parsed once and cached in When. Broken is remembered, so a bad
            // condition warns only once per load.
            if (set.When == null && !set.Broken)
            {
                set.Broken = !Dialogue.DialogueExpression.TryParse(set.condition, out set.When,
                    out string problem);
                if (set.Broken) Debug.LogWarning($"[Barks] {set.situation}: can't read '{set.condition}': {problem}");
            }
            if (set.Broken) return false;
            // A condition that throws while being evaluated counts as false.
            try { return set.When.Evaluate(Dialogue.DialogueManager.Scope).AsBool; }
            catch (Exception) { return false; }
        }

        private static int Pick(int total)
        {
            // Range's upper bound is exclusive, so the roll is 0..total-1. With weights 1, 3, 3, a
            // roll of 0 picks the first, 1–3 the second and 4–6 the third.
            int roll = UnityEngine.Random.Range(0, total);
            for (int i = 0; i < Candidates.Count; i++)
            {
                if (roll < Candidates[i].Weight) return i;
                roll -= Candidates[i].Weight;
            }
            return -1;
        }

        // ---------------------------------------------------------------------
        // Loading
        // Files per language under Resources/Barks/, then the studio's and mods' edits on top.
        // ---------------------------------------------------------------------
        private static readonly Dictionary<string, List<BarkSet>> BySituation =
            new Dictionary<string, List<BarkSet>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What each situation last gave, so it is not repeated while there is a choice.</summary>
        private static readonly Dictionary<string, Recent> Said =
            new Dictionary<string, Recent>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// IDs of the rows in the current language. EnglishIndex holds the English ones.
        /// </summary>
        private static readonly Net.Npcs.BarkIndex Index = new Net.Npcs.BarkIndex();

        private static readonly List<(string Line, int Weight, BarkSet Set, int Index)> Candidates =
            new List<(string, int, BarkSet, int)>();

        private static bool IsEnglish => Same(Language, English);

        /// <summary>
        /// The ID of <paramref name="set"/>'s line <paramref name="index"/>, as the English index and
        /// the current one resolve it. None for a row without an ID.
        /// </summary>
        private static Net.Npcs.BarkRef RefOf(BarkSet set, int index)
        {
            // An Id of 0 means the row has none, so nothing is sent.
            if (set == null || set.Id == 0) return default;

            // The English rows are read only once an ID is first needed, and stay until Forget.
            if (!IsEnglish) LoadEnglish();
            return Net.Npcs.BarkResolve.RefOf(set.Id, index, EnglishIndex, Index, IsEnglish);
        }

        /// <summary>What an ID says, in the current language; how a client reads one the host said.</summary>
        public static string Resolve(in Net.Npcs.BarkRef said)
        {
            Net.Npcs.BarkRef here = said;
            if (here.IsNone) return null;

            Load();
            if (!IsEnglish) LoadEnglish();
            return Net.Npcs.BarkResolve.Line(in said, EnglishIndex, Index, IsEnglish);
        }

        /// <summary>The English mirror of the rows, loaded once, the first time an ID is needed.</summary>
        private static void LoadEnglish()
        {
            if (_englishLoaded) return;
            // The flag is set before reading, so a failure part-way through is not retried until
            // Forget.
            _englishLoaded = true;
            foreach (BarkSet set in SetsOf(English, false))
                if (Usable(set)) EnglishIndex.Add(set.situation, set.temper, set.role, set.character,
                    set.condition, set.lines);
        }

        /// <summary>Reads one file's JSON.</summary>
        private static BarkFile Read(string name, string text)
        {
            // Malformed JSON is logged and counts as an empty file. It never stops the other files
            // loading.
            try { return JsonUtility.FromJson<BarkFile>(text); }
            catch (Exception ex) { Debug.LogWarning($"[Barks] can't read {name}: {ex.Message}"); return null; }
        }

        private static List<BarkSet> SetsOf(string language, bool englishStandsIn)
        {
            // English files stand in only when the language has no built files at all. Studio and
            // mod edits for the language still apply.
            TextAsset[] assets = Resources.LoadAll<TextAsset>($"{Folder}/{language}");
            if ((assets == null || assets.Length == 0) && englishStandsIn && !Same(language, English))
                assets = Resources.LoadAll<TextAsset>($"{Folder}/{English}");

            // Sorted by file name, so the rows come in the same order on every machine.
            var byName = new SortedDictionary<string, List<BarkSet>>(StringComparer.Ordinal);
            foreach (TextAsset asset in assets ?? Array.Empty<TextAsset>())
            {
                if (asset == null) continue;
                var file = Read(asset.name, asset.text);
                // Files are keyed by name, so a later asset with the same name replaces an earlier
                // one.
                byName[asset.name] = file?.barks != null ? new List<BarkSet>(file.barks) : new List<BarkSet>();
                // The text is already parsed into sets, so the asset can be released.
                Resources.UnloadAsset(asset);
            }

            // The studio's barks, by file name: merged into the sets of the same name, or a new entry.
            IReadOnlyList<KeyValuePair<string, string>> studio = Core.StudioText.BarksOf(language);
            // Studio edits are merged before mods', so a mod's edit of the same set has the last
            // word.
            if (studio != null)
                foreach (KeyValuePair<string, string> input in studio)
                {
                    var file = Read(input.Key, input.Value);
                    if (file?.barks == null) continue;
                    if (!byName.TryGetValue(input.Key, out List<BarkSet> each))
                        byName[input.Key] = each = new List<BarkSet>();
                    Merge(each, file.barks);
                }

            // A mod file with a new name gets its own entry and sorts among the built files by
            // name.
            foreach (KeyValuePair<string, string> input in Modding.ModTexts.BarksOf(language))
            {
                var file = Read(input.Key, input.Value);
                if (file?.barks == null) continue;
                if (!byName.TryGetValue(input.Key, out List<BarkSet> each))
                    byName[input.Key] = each = new List<BarkSet>();
                Merge(each, file.barks);
            }

            // File-name order, then row order within each file. The IDs in Index follow this
            // order.
            var slurped = new List<BarkSet>();
            foreach (List<BarkSet> each in byName.Values) slurped.AddRange(each);
            return slurped;
        }

        /// <summary>
        /// Lays edited sets over the built ones: a set with the same identity takes the edit's lines
        /// (and weapon, if it names one); one without a match is added. Sets marked <c>keep</c> are skipped.
        /// </summary>
        private static void Merge(List<BarkSet> built, BarkSet[] studio)
        {
            // Matching is done once against the built list as it was. Sets added by this same call
            // are never matched by later ones.
            int[] match = MatchSets(built.ConvertAll(IdentityOf),
                Array.ConvertAll(studio, IdentityOf));
            for (int i = 0; i < studio.Length; i++)
            {
                BarkSet theirs = studio[i];
                // A kept or null set still claimed its place in MatchSets, so the n-th edit stays
                // paired with the n-th built set.
                if (theirs == null || theirs.keep) continue;
                if (match[i] < 0)
                {
                    built.Add(theirs);
                    continue;
                }

                BarkSet ours = built[match[i]];
                // Only lines and weapon change. Situation, temper, role, character and condition
                // make up the identity, so they already agree.
                ours.lines = theirs.lines;
                if (!string.IsNullOrEmpty(theirs.weapon)) ours.weapon = theirs.weapon;
            }
        }

        private static string IdentityOf(BarkSet set)
            => set == null ? "" : Net.Npcs.BarkKeys.Identity(set.situation, set.temper, set.role,
                set.character, set.condition);

        /// <summary>
        /// For each studio set, the built set with the same identity, or -1. Among identical
        /// identities, the n-th studio set takes the n-th built one.
        /// </summary>
        public static int[] MatchSets(IReadOnlyList<string> built, IReadOnlyList<string> studio)
        {
            // Built [A, B, A] with studio [A, A, A] gives [0, 2, -1]. The third A has no built
            // partner and is added.
            var fifoByIdentity = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i < built.Count; i++)
            {
                if (!fifoByIdentity.TryGetValue(built[i], out List<int> positions))
                    fifoByIdentity[built[i]] = positions = new List<int>();
                positions.Add(i);
            }

            var claimed = new Dictionary<string, int>(StringComparer.Ordinal);
            var match = new int[studio.Count];
            for (int i = 0; i < studio.Count; i++)
            {
                string identity = studio[i];
                claimed.TryGetValue(identity, out int used);
                claimed[identity] = used + 1;
                match[i] = fifoByIdentity.TryGetValue(identity, out List<int> positions)
                    && used < positions.Count ? positions[used] : -1;
            }
            return match;
        }

        private static bool Usable(BarkSet set)
        {
            if (set == null || string.IsNullOrEmpty(set.situation) || set.lines == null) return false;
            // Blank lines are dropped in place, so the set's array changes for every later use. A
            // set with only blank lines is skipped.
            set.lines = Array.FindAll(set.lines, line => !string.IsNullOrWhiteSpace(line));
            if (set.lines.Length == 0) return false;
            // Empty temper and role become "any", which Weight treats as matching everything.
            if (string.IsNullOrEmpty(set.temper)) set.temper = Any;
            if (string.IsNullOrEmpty(set.role)) set.role = Any;
            return true;
        }

        private static bool Same(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static void Load()
        {
            // Mod texts changed since the last load: read everything again.
            if (_loaded && _modTexts != Modding.ModTexts.Version) Forget();
            if (_loaded) return;
            // Set before reading, so Has and Line calls during loading don't start a second load.
            _loaded = true;
            _modTexts = Modding.ModTexts.Version;
            foreach (BarkSet set in SetsOf(Language, true)) Add(set);
        }

        private static void Add(BarkSet set)
        {
            if (!Usable(set)) return;
            set.Id = Index.Add(set.situation, set.temper, set.role, set.character, set.condition, set.lines);

            if (!BySituation.TryGetValue(set.situation, out List<BarkSet> each))
                BySituation[set.situation] = each = new List<BarkSet>();
            each.Add(set);
        }

        // ---------------------------------------------------------------------
        // Data
        // ---------------------------------------------------------------------
        [Serializable]
        private class BarkFile { public BarkSet[] barks; }

        [Serializable]
        private class BarkSet
        {
            public string situation;
            public string temper;
            public string role;
            public string character;
            public string condition;
            public string weapon;     // must be among what the speaker holds
            public string[] lines;
            /// <summary>
            /// A kept set is never merged, so the built set's own lines stay.
            /// </summary>
            public bool keep;         // the editor's mark: identical to stock, so keep stock's line
            [NonSerialized] public Dialogue.DialogueExpression When;
            [NonSerialized] public bool Broken;
            [NonSerialized] public uint Id; // where its lines are in the index
        }

        /// <summary>A situation's last said lines, in a ring.</summary>
        private sealed class Recent
        {
            public readonly string[] Lines = new string[RecentKept];
            public int Next;

            public bool Has(string line)
            {
                for (int i = 0; i < Lines.Length; i++)
                    if (ReferenceEquals(Lines[i], line)) return true;
                return false;
            }

            public void Add(string line)
            {
                Lines[Next] = line;
                // The ring wraps, overwriting the oldest of the four.
                Next = (Next + 1) % Lines.Length;
            }
        }
    }
}
