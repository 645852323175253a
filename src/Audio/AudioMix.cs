using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace Audio
{
    /// <summary>
    /// Routes sources to the game mixer's groups and applies the saved volumes.
    /// </summary>
    public static class AudioMix
    {
        /// <summary>
        /// Loaded through Resources, so the asset must sit at Resources/Audio/GameMixer.
        /// </summary>
        private const string MixerPath = "Audio/GameMixer";

        private static AudioMixer _mixer;
        /// <summary>
        /// Set after the first lookup, so a missing mixer is searched for and warned about once per
        /// domain.
        /// </summary>
        private static bool _looked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _mixer = null;
            _looked = false;
            _loaded = false;
            _dulled = 0f;
            Groups.Clear();
        }

        /// <summary>Null in a build that ships no mixer. Sources simply stay unrouted.</summary>
        public static AudioMixer Mixer
        {
            get
            {
                if (!_looked)
                {
                    _looked = true;
                    _mixer = Resources.Load<AudioMixer>(MixerPath);
                    if (_mixer == null)
                        Debug.LogWarning("AudioMix: no mixer at Resources/" + MixerPath + " - sounds play straight out.");
                }
                return _mixer;
            }
        }

        /// <summary>
        /// Per-bus cache. A group that was destroyed is looked up again.
        /// </summary>
        private static readonly Dictionary<AudioBus, AudioMixerGroup> Groups = new();

        /// <summary>
        /// The group named exactly as the bus's enum name, or null. A missing group is not cached,
        /// so the search repeats on each call.
        /// </summary>
        public static AudioMixerGroup Group(AudioBus bus)
        {
            if (Groups.TryGetValue(bus, out var group) && group != null)
                return group;

            var mixer = Mixer;
            if (mixer == null)
                return null;

            var name = bus.ToString();
            // An empty path matches every group in the mixer.
            foreach (var candidate in mixer.FindMatchingGroups(string.Empty))
            {
                if (candidate.name != name)
                    continue;
                Groups[bus] = candidate;
                return candidate;
            }

            return null;
        }

        /// <summary>A mixer group by its name, or null.</summary>
        public static AudioMixerGroup Named(string name)
        {
            var mixer = Mixer;
            if (mixer == null)
                return null;

            foreach (var candidate in mixer.FindMatchingGroups(string.Empty))
                if (candidate.name == name)
                    return candidate;

            return null;
        }

        /// <summary>
        /// Points a source at its bus. Without a mixer the source stays unrouted and
        /// still plays.
        ///
        /// Sources on the interface bus keep playing while the AudioListener is paused.
        /// </summary>
        public static void Route(AudioSource source, AudioBus bus)
        {
            if (source == null) return;
            source.outputAudioMixerGroup = Group(bus);
            source.ignoreListenerPause = bus == AudioBus.Interface;
        }

        // ---------------------------------------------------------------- volume

        /// <summary>
        /// The PlayerPrefs key a volume is saved under.
        /// </summary>
        private static string Pref(MixVolume v) => "Volume." + v;

        /// <summary>
        /// Music starts at 0.3 and every other volume at full.
        /// </summary>
        private static float Default(MixVolume v) => v == MixVolume.Music ? 0.3f : 1f;

        /// <summary>
        /// Loaded when something first needs it. An older master volume setting is
        /// read when no new one was saved.
        /// </summary>
        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;

            // Relies on MixVolume values running 0 to count-1, matching the array indices.
            for (int i = 0; i < Volumes.Length; i++)
                Volumes[i] = PlayerPrefs.GetFloat(Pref((MixVolume)i), Default((MixVolume)i));

            // The older key is used only while no new master volume has been saved.
            if (!PlayerPrefs.HasKey(Pref(MixVolume.Master)) && PlayerPrefs.HasKey("Setting.Volume"))
                Volumes[(int)MixVolume.Master] = PlayerPrefs.GetFloat("Setting.Volume");
        }

        public static float Get(MixVolume v) { Load(); return Volumes[(int)v]; }

        public static void Set(MixVolume v, float value)
        {
            Load();
            value = Mathf.Clamp01(value);
            Volumes[(int)v] = value;
            PlayerPrefs.SetFloat(Pref(v), value);
            Put(v);
        }

        /// <summary>
        /// Re-applies every group. The listener is reset to full volume; without a
        /// mixer, Master sets it again.
        /// </summary>
        public static void Apply()
        {
            Load();
            // Reset first, so the listener keeps a Master level only when there is no mixer.
            AudioListener.volume = 1f;
            for (int i = 0; i < Volumes.Length; i++) Put((MixVolume)i);
        }

        private static void Put(MixVolume v)
        {
            // Instruments is stored and saved, but never sent to the mixer or the listener.
            if (v == MixVolume.Instruments) return;

            var mixer = Mixer;
            if (mixer == null)
            {
                // Without a mixer Master is what the listener does on its own.
                if (v == MixVolume.Master) AudioListener.volume = Volumes[(int)v];
                return;
            }

            // The world-side buses drop by the full dulling, music by half of it.
            float ducked;
            switch (v)
            {
                case MixVolume.Ambience or MixVolume.Combat or MixVolume.Footsteps or MixVolume.World or MixVolume.Voice:
                    ducked = _dulled;
                    break;
                case MixVolume.Music:
                    ducked = _dulled * 0.5f;
                    break;
                default:
                    ducked = 0f;
                    break;
            }

            // Exposed parameter named like "MusicVolume". Example: volume 0.5 (about -6 dB) with
            // _dulled -10 puts world at -16 dB and music at -11 dB. The result is never below -80.
            mixer.SetFloat(v + "Volume", Mathf.Max(-80f, Decibels(Volumes[(int)v]) + ducked));
        }

        /// <summary>
        /// How many dB the world, its ambience and voices sit back, music half as
        /// much. 0 is undimmed.
        /// </summary>
        private static float _dulled;

        public static void Dull(float db)
        {
            // Changes under 0.05 dB are skipped, except a return to exactly 0, which always goes
            // through so dulling clears fully.
            if (Mathf.Abs(db - _dulled) < 0.05f && (db != 0f || _dulled == 0f)) return;
            _dulled = db;

            Load();
            foreach (var bus in new[] { MixVolume.Combat, MixVolume.Footsteps, MixVolume.World,
                                        MixVolume.Ambience, MixVolume.Voice, MixVolume.Music })
                Put(bus);
        }

        /// <summary>
        /// Example: 1 gives 0 dB, 0.5 about -6 and 0.1 -20. At or below 0.0001 the result is -80.
        /// </summary>
        public static float Decibels(float value) => value <= 0.0001f ? -80f : Mathf.Max(-80f, Mathf.Log10(value) * 20f);

        /// <summary>
        /// The mixer's Outside and Inside snapshots. Null when the mixer is absent.
        /// </summary>
        public static AudioMixerSnapshot Outside => Mixer != null ? Mixer.FindSnapshot("Outside") : null;
        public static AudioMixerSnapshot Inside => Mixer != null ? Mixer.FindSnapshot("Inside") : null;

        private static bool _loaded;
        /// <summary>
        /// Sized by MixVolume's value count and filled by Load.
        /// </summary>
        private static readonly float[] Volumes = new float[System.Enum.GetValues(typeof(MixVolume)).Length];
    }
}
