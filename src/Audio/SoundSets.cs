/*
 * Loads clip banks by folder through ModResources and caches them. Pick chooses a random clip that
 * differs from the last one, and Play spawns it through AudioManager after passing combat
 * interception, headless, volume and range checks. On a scene load with a loading screen up or a
 * player present, the Always banks are warmed and LevelWarm is raised. The first pick from a
 * background-loading bank loads that bank and queues its parent folder, which a Pick on a later
 * frame loads. Clips asked to load are tracked so Warming can report whether any are still
 * loading.
 */
using System;
using System.Collections.Generic;
using Core;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;
using Player;
using Random = UnityEngine.Random;

namespace Audio
{
    /// <summary>
    /// Named banks of clips, and a way to play one spatially from anywhere
    /// in the world.
    ///
    /// <para>
    /// A bank is a resource folder; a pick never repeats the last clip of its bank
    /// when there's another to choose. Banks that load in the background are warmed
    /// ahead of time: the common ones when a level loads, and the folder around a
    /// bank the first time one of its clips is picked.
    /// </para>
    /// </summary>
    public static class SoundSets
    {
        /// <summary>
        /// Empty results are cached too, so a missing folder is not loaded again.
        /// </summary>
        static readonly Dictionary<string, AudioClip[]> Sets = new Dictionary<string, AudioClip[]>();
        /// <summary>
        /// A bank with no entry reads as 0, so its first pick never returns index 0 when it has
        /// more than one clip.
        /// </summary>
        static readonly Dictionary<string, int> Last = new Dictionary<string, int>();
        static AudioListener _listener;

        static readonly string[] Always = { "Steps", "Foley", "Combat" };
        /// <summary>
        /// The folders asked to load. Covered treats any subfolder of one of them as already warm.
        /// </summary>
        static readonly HashSet<string> Warmed = new HashSet<string>();
        static readonly Queue<string> Kin = new Queue<string>();
        static readonly HashSet<string> Picked = new HashSet<string>();
        /// <summary>
        /// Clips whose loading is in progress, with _came as a cursor past those already done.
        /// </summary>
        static readonly List<AudioClip> Coming = new List<AudioClip>();
        static int _came;
        /// <summary>
        /// The frame a folder was queued or loaded, so WarmKin loads at most one folder per frame
        /// and never in the frame it was queued.
        /// </summary>
        static int _kinFrame = -1;

        /// <summary>Raised when a level has loaded, for warming banks of its own.</summary>
        public static event Action LevelWarm;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Sets.Clear();
            Last.Clear();
            _listener = null;
            Warmed.Clear();
            Kin.Clear();
            Picked.Clear();
            Coming.Clear();
            _came = 0;
            _kinFrame = -1;
            // Removing before adding keeps exactly one Loaded handler attached across restarts.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        private static AudioClip[] Clips(string set)
        {
            if (!Sets.TryGetValue(set, out var clips))
            {
                clips = Modding.ModResources.LoadAll<AudioClip>(set);
                Sets[set] = clips;
            }
            return clips;
        }

        public static bool Has(string set) => Clips(set).Length != 0;

        public static AudioClip Pick(string set)
        {
            var clips = Clips(set);
            WarmKin();
            if (Picked.Add(set))
                FirstPicked(set, clips);
            if (clips.Length == 0) return null;

            Last.TryGetValue(set, out var last);
            var i = Random.Range(0, clips.Length);
            // With 4 clips, last 2 and i 2, i becomes (3 + 0..2) % 4, which is 3, 0 or 1, each
            // equally likely.
            if (clips.Length > 1 && i == last)
                i = (i + 1 + Random.Range(0, clips.Length - 1)) % clips.Length;
            Last[set] = i;
            return clips[i];
        }

        /// <summary>Where the listener is; far away when there's none.</summary>
        public static Vector2 Ear
        {
            get
            {
                // A far-away ear makes the squared distance overflow to infinity, so Heard is
                // false and Play returns null.
                if (Headless.Active)
                    return new Vector2(float.MaxValue, float.MaxValue);
                if (_listener == null)
                    _listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
                if (_listener == null)
                    return new Vector2(float.MaxValue, float.MaxValue);
                return _listener.transform.position;
            }
        }

        public static bool Heard(Vector2 at, float range) => (Ear - at).sqrMagnitude <= range * range;

        public static AudioSource Play(string set, Vector2 at, float volume, float range, float pitch = 1f, AudioBus bus = AudioBus.Footsteps)
        {
            // Only sounds on the enum's default bus are offered to the combat runtime, and if it
            // takes them nothing plays here.
            if (bus == default(AudioBus) && Net.Combat.CombatRuntime.InterceptSound(set, at, volume, range, pitch))
                return null;
            if (Headless.Active || volume <= 0.01f || !Heard(at, range))
                return null;
            var clip = Pick(set);
            if (clip == null) return null;
            return AudioManager.SpawnSound(clip, at, true, range, volume, false, 0.9f, 1.1f,
                pitch * Random.Range(0.96f, 1.04f), false, true, null, 1f, bus, false, false);
        }

        /// <summary>Whether clips asked to load are still loading.</summary>
        public static bool Warming => !Headless.Active && StillComing();

        private static bool StillComing()
        {
            // Skips past finished clips. Once all are done, the list and the cursor are reset.
            while (_came < Coming.Count)
            {
                var clip = Coming[_came];
                if (clip != null && clip.loadState == AudioDataLoadState.Loading)
                    return true;
                _came++;
            }
            Coming.Clear();
            _came = 0;
            return false;
        }

        public static void Warm(params string[] sets)
        {
            if (Headless.Active) return;
            foreach (var set in sets)
            {
                // A bank under a folder already warmed is skipped.
                if (string.IsNullOrEmpty(set) || Covered(set)) continue;
                Warmed.Add(set);
                Load(Clips(set));
            }
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (LoadingScreen.IsUp || PlayerMovement.Find() != null)
            {
                Warm(Always);
                LevelWarm?.Invoke();
            }
        }

        /// <summary>Whether the bank or a folder above it has been warmed.</summary>
        private static bool Covered(string set)
        {
            var path = set;
            while (true)
            {
                // "Steps/Grass/Wet" checks itself, then "Steps/Grass", then "Steps". A slash at
                // index 0 ends the walk without testing an empty path.
                if (Warmed.Contains(path)) return true;
                var slash = path.LastIndexOf('/');
                if (slash <= 0) return false;
                path = path.Substring(0, slash);
            }
        }

        private static void FirstPicked(string set, AudioClip[] clips)
        {
            // Whether a bank loads in the background is judged by its first clip only.
            if (Headless.Active || clips.Length == 0 || !clips[0].loadInBackground) return;
            Load(clips);

            var slash = set.LastIndexOf('/');
            // At least two slashes are needed: "A/B/C" queues "A/B", while "A/B" queues nothing.
            if (slash <= 0 || set.IndexOf('/') == slash) return;
            var parent = set.Substring(0, slash);
            if (Covered(parent)) return;
            Warmed.Add(parent);
            Kin.Enqueue(parent);
            _kinFrame = Time.frameCount;
        }

        /// <summary>Loads one queued folder, at most once a frame.</summary>
        private static void WarmKin()
        {
            if (Headless.Active || Kin.Count == 0 || Time.frameCount == _kinFrame) return;
            _kinFrame = Time.frameCount;
            Load(Clips(Kin.Dequeue()));
        }

        private static void Load(AudioClip[] clips)
        {
            if (Headless.Active) return;
            // Finished clips are pruned before new ones are added.
            StillComing();
            foreach (var clip in clips)
            {
                if (clip == null || !clip.loadInBackground || clip.loadState != AudioDataLoadState.Unloaded)
                    continue;
                clip.LoadAudioData();
                // Only clips still loading after the call are tracked.
                if (clip.loadState == AudioDataLoadState.Loading)
                    Coming.Add(clip);
            }
        }
    }
}
