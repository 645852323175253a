using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Core;
using Modding;
using Player;
using UnityEngine;

namespace Audio
{
    /// <summary>
    /// Lines spoken aloud.
    ///
    /// A clip at Voices/&lt;language&gt;/&lt;voice&gt;/&lt;key of the line&gt;, or a numbered take beside it, is the
    ///     recording of that line; the key is the line's own writing, see <see cref="Key"/>.
    /// Each character may have their own voice: the player speaks in the player's folder, anyone with a
    ///     <see cref="HumanVoice"/> in the voice set it names, and everything else in <see cref="Default"/>.
    /// </summary>
    public static class Voices
    {
        /// <summary>The folder all voice sets are loaded from</summary>
        private const string Folder = "Voices";

        /// <summary>The voice every world has, the one there is when a thing has no other voice of its own</summary>
        public const string Default = "Default";

        /// <summary>How many seconds of silence are held on after the end of a clip</summary>
        private const float Tail = 3.5f;
        /// <summary>The lines of each set, by <see cref="Key"/>, in the folders that were there when each was read</summary>
        private static readonly Dictionary<string, Dictionary<string, List<AudioClip>>> Sets =
            new Dictionary<string, Dictionary<string, List<AudioClip>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whoever is speaking right now, so a second voice replaces the first instead of stacking over it</summary>
        private static readonly Dictionary<Character, VoicePlayer> Speaking = new Dictionary<Character, VoicePlayer>();

        /// <summary>A take's number at the end of a clip's name, cut off so every take of a line shares its key</summary>
        private static readonly Regex Take = new Regex(@"[\s_\-]*\(?\d+\)?$");

        /// <summary>
        /// The same clips again, with their end held on for <see cref="Tail"/> seconds, once per clip they were
        ///     made from, so a clip is not padded twice.
        /// </summary>
        private static readonly Dictionary<AudioClip, AudioClip> Padded = new Dictionary<AudioClip, AudioClip>();

        /// <summary>
        /// Runs before the first scene loads, so the caches start empty even when the domain is not
        /// reloaded between plays.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Sets.Clear();
            Speaking.Clear();
            Padded.Clear();
            // Removing before adding keeps Warm subscribed once, however many times this runs.
            SoundSets.LevelWarm -= Warm;
            SoundSets.LevelWarm += Warm;
        }

        /// <summary>
        /// Loads the data of every clip of the default voice ahead of time (see <see cref="SoundSets.LevelWarm"/>),
        ///     so a line said for the first time is not said late while its data is read.
        /// </summary>
        private static void Warm()
        {
            foreach (List<AudioClip> takes in Set(Default).Values)
            {
                foreach (AudioClip take in takes)
                {
                    // A clip that is loading, loaded or failed is left alone, so a failed clip is
                    // not asked again here.
                    if (take.loadState != AudioDataLoadState.Unloaded) continue;
                    take.LoadAudioData();
                }
            }
        }

        /// <summary>
        /// A line as written into a file name: letters and digits, each word capitalised, the marks and the
        ///     punctuation gone — the same line reads the same key however it is punctuated.
        /// An accented letter is split into the letter and its mark and the mark dropped; letters of another
        ///     alphabet are kept, and an apostrophe does not start a new word.
        /// </summary>
        public static string Key(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // FormD splits an accented letter into the letter and its mark so the mark can be
            // dropped below: "Café au lait" keys as "CafeAuLait", and "Don't stop!" as "DontStop".
            string input = text.Normalize(NormalizationForm.FormD);
            StringBuilder key = new StringBuilder(input.Length);
            bool start = true;
            foreach (char c in input)
            {
                if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c))
                {
                    key.Append(start ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
                    start = false;
                }
                else switch (c)
                {
                    case '\'':
                    case '’':
                        continue;
                    default:
                        // Any other character, a space or punctuation, is dropped and makes the
                        // next letter a capital.
                        start = true;
                        break;
                }
            }

            return key.ToString();
        }

        /// <summary>
        /// The voice set <paramref name="who"/> speaks in: the player's own folder for the player, the set named
        ///     on their <see cref="HumanVoice"/> for anyone else, and <see cref="Default"/> when there is none.
        /// </summary>
        public static string VoiceOf(Character who)
        {
            if (who is PlayerMovement) return PlayerVoice.Folder;
            HumanVoice bark = who != null ? who.GetComponentInChildren<HumanVoice>(true) : null;
            return bark != null && !string.IsNullOrWhiteSpace(bark.voiceSet) ? bark.voiceSet.Trim() : Default;
        }

        /// <summary>
        /// One of the clips holding a line of <paramref name="voice"/>'s, picked at random when there is more
        ///     than one take. null when there is none of that line.
        /// </summary>
        public static AudioClip Clip(string line, string voice = Default)
        {
            List<AudioClip> takes = Takes(line, voice);
            if (takes == null || takes.Count <= 0) return null;

            return takes[UnityEngine.Random.Range(0, takes.Count)];
        }

        /// <summary>Whether this line has a clip in <paramref name="voice"/></summary>
        public static bool Has(string line, string voice = Default)
        {
            List<AudioClip> takes = Takes(line, voice);
            return takes != null && takes.Count > 0;
        }

        /// <summary>
        /// The line's clips, in the set of <paramref name="voice"/>. The player's voice falls back to the
        ///     Player set when it has no clips at all, any other voice to <see cref="Default"/>.
        /// </summary>
        private static List<AudioClip> Takes(string line, string voice)
        {
            string key = Key(line);
            if (key.Length == 0) return null;

            Dictionary<string, List<AudioClip>> set = Set(voice);
            if (PlayerVoice.IsHis(voice))
            {
                // The fallback is for a whole set only: a set holding some clips but not this line
                // gives null, and an empty Player set falls back no further.
                if (set.Count == 0) set = Set("Player");
            }
            else if (set.Count == 0 && !string.Equals(voice, Default, StringComparison.OrdinalIgnoreCase)) set = Set(Default);
            return set.TryGetValue(key, out List<AudioClip> takes) ? takes : null;
        }

        /// <summary>
        /// Everything <paramref name="voice"/> says — the files of Voices/&lt;language&gt;/&lt;voice&gt;, and the
        ///     studio's clips for that voice.
        /// The key of a file’s clip is its name with its take cut off, so a line that has them
        ///     is reachable from any of them.
        /// </summary>
        private static Dictionary<string, List<AudioClip>> Set(string voice)
        {
            // The language is part of the cache key, so a change of language reads a fresh set and
            // the old one stays cached beside it.
            string folder = Folder + '/' + Barks.Language + '/' + (string.IsNullOrEmpty(voice) ? Default : voice);
            if (Sets.TryGetValue(folder, out Dictionary<string, List<AudioClip>> ready)) return ready;

            // Cached before it is filled, so a folder with no clips is stored empty and is not
            // searched again until Forget.
            Sets[folder] = ready = new Dictionary<string, List<AudioClip>>(StringComparer.OrdinalIgnoreCase);
            foreach (AudioClip take in ModResources.LoadAll<AudioClip>(folder))
            {
                if (take == null) continue;
                // The take is cut before the key is made, so "Hello_2" and "Hello (3)" both key as
                // "Hello" and become takes of one line.
                string key = Key(Take.Replace(take.name, string.Empty));
                if (!ready.TryGetValue(key, out List<AudioClip> takes)) ready[key] = takes = new List<AudioClip>();
                takes.Add(take);
                // Also kept under its whole name, so a line that itself ends in a number is found.
                string whole = Key(take.name);
                if (whole.Length == 0 || string.Equals(whole, key, StringComparison.OrdinalIgnoreCase)) continue;
                if (!ready.TryGetValue(whole, out List<AudioClip> named)) ready[whole] = named = new List<AudioClip>();
                named.Add(take);
            }

            // The studio's clips as well: each replaces the files' takes of the same line.
            IReadOnlyDictionary<string, AudioClip> studio = StudioText.Clips(Barks.Language, string.IsNullOrEmpty(voice) ? Default : voice);
            if (studio != null)
            {
                foreach (KeyValuePair<string, AudioClip> clip in studio)
                {
                    if (clip.Value == null) continue;
                    // The studio's key is stored as it stands and is not run through Key.
                    ready[clip.Key] = new List<AudioClip> { clip.Value };
                }
            }

            return ready;
        }

        /// <summary>The voice files may have changed since the sets were read — read them again</summary>
        public static void Forget()
        {
            Sets.Clear();
        }

        /// <summary>
        /// Says a voice: takes over whatever that character said before and is heard from where it is.
        /// </summary>
        /// <param name="who">The character speaking, or null.</param>
        /// <param name="clip">The clip to play.</param>
        /// <param name="volume">How loud it is played.</param>
        /// <param name="range">How far it is heard.</param>
        /// <param name="pitch">The pitch it is played at.</param>
        /// <param name="words">
        /// Whether the clip is the words of a line: only then is whatever that speaker said before replaced,
        ///     and the clip remembered as what they are saying.
        /// </param>
        public static VoicePlayer Say(Character who, AudioClip clip, float volume = 1f, float range = 26f, float pitch = 1f, bool words = true)
        {
            if (clip == null || Headless.Active) return null;

            // Only words stop what came before; a clip said with words false plays over the speech
            // and is not remembered as what they say.
            if (words) Stop(who);

            GameObject holder = new GameObject("Voice_" + clip.name);
            VoicePlayer player = holder.AddComponent<VoicePlayer>();
            player.Begin(who, who != null ? (Vector2)who.transform.position : Vector2.zero, clip, volume, range, pitch);
            if (who != null && words) Speaking[who] = player;
            return player;
        }

        /// <summary>Says a voice at a place, with no character speaking it</summary>
        public static VoicePlayer SayAt(Vector2 at, AudioClip clip, float volume = 1f, float range = 26f, float pitch = 1f)
        {
            if (clip == null || Headless.Active) return null;

            GameObject holder = new GameObject("Voice_" + clip.name);
            VoicePlayer player = holder.AddComponent<VoicePlayer>();
            player.Begin(null, at, clip, volume, range, pitch);
            return player;
        }

        /// <summary>Whether this character is still talking</summary>
        public static bool IsSpeaking(Character who)
        {
            return who != null && Speaking.TryGetValue(who, out VoicePlayer player) && player != null && player.Talking;
        }

        /// <summary>Lets whatever they were saying go</summary>
        public static void Stop(Character who)
        {
            if (who != null && Speaking.TryGetValue(who, out VoicePlayer player) && player != null) player.Hush();
            // Removed even when its player is already gone, so no stale entry is left behind.
            if (who != null) Speaking.Remove(who);
        }

        /// <summary>Called when the player finishes theirs</summary>
        internal static void Done(Character who, VoicePlayer player)
        {
            // Only the player still on record is removed, so an earlier voice that was cut off and
            // finishes later does not clear the newer one.
            if (who != null && Speaking.TryGetValue(who, out VoicePlayer current) && current == player) Speaking.Remove(who);
        }

        /// <summary>
        /// The clip with its end held on for <see cref="Tail"/> seconds of silence. The same clip as it was
        ///     when it cannot be padded (not decompressed on load, no channels, its data not readable).
        /// </summary>
        internal static AudioClip WithTail(AudioClip clip)
        {
            if (clip == null) return null;
            // A padded clip that has been destroyed reads as null here and is made again.
            if (Padded.TryGetValue(clip, out AudioClip held) && held != null) return held;

            // Past 40 entries every padded clip no audio source still holds is destroyed and dropped.
            if (Padded.Count > 40)
            {
                HashSet<AudioClip> inUse = new HashSet<AudioClip>();
                foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                {
                    if (source.clip != null) inUse.Add(source.clip);
                }
                List<AudioClip> drop = new List<AudioClip>();
                foreach (KeyValuePair<AudioClip, AudioClip> entry in Padded)
                {
                    if (entry.Value != null && inUse.Contains(entry.Value)) continue;
                    if (entry.Value != null) UnityEngine.Object.Destroy(entry.Value);
                    drop.Add(entry.Key);
                }
                foreach (AudioClip spent in drop) Padded.Remove(spent);
            }

            // GetData needs the samples held in memory, which DecompressOnLoad gives; a clip that
            // cannot be padded is never stored, so it is checked again on each call.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad || clip.channels <= 0) return clip;
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                clip.LoadAudioData();
            }

            // The samples are interleaved, so a stereo clip of 1000 samples needs 2000 floats.
            float[] samples = new float[clip.samples * clip.channels];
            if (!clip.GetData(samples, 0)) return clip;

            // Counted per channel: at 44100 Hz, 3.5 seconds adds 154350 samples.
            int held_samples = Mathf.RoundToInt(Tail * clip.frequency);
            held = AudioClip.Create(clip.name + " (tail)", clip.samples + held_samples, clip.channels, clip.frequency, false);
            held.SetData(samples, 0); // the rest of the clip is left as it is: silence
            Padded[clip] = held;
            return held;
        }
    }
}
