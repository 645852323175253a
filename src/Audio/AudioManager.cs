using System;
using System.Collections.Generic;
using MyBox;
using UnityEngine;
using UnityEngine.Audio;
using Random = UnityEngine.Random;

namespace Audio
{
    /// <summary>
    /// Plays sounds at a position.
    /// </summary>
    public static class AudioManager
    {
        // Playback state per container. Cleared when the domain reloads.
        private static readonly Dictionary<AudioResource, ContainerState> States = new();
        /// <summary>
        /// Scratch list reused by every PickRandom call, so picking does not allocate.
        /// </summary>
        private static readonly List<int> Candidates = new();

        /// <summary>
        /// Pick state for one container, shared by every caller that plays it.
        /// </summary>
        private class ContainerState
        {
            public int SequentialIndex;
            /// <summary>
            /// -1 before the first pick. Only PickShuffle reads it, to keep a new cycle from
            /// opening with the clip just heard.
            /// </summary>
            public int LastPlayed = -1;
            public readonly List<int> ShuffleBag = new();
            /// <summary>
            /// Latest Random picks, oldest first, trimmed to AvoidRepeatingLast.
            /// </summary>
            public readonly Queue<int> Recent = new();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            States.Clear();
            Pool.Clear();
            _listener = null;
        }

        // --------------------------------------------------------------- pooling

        private static readonly Stack<AutoDestroyAudio> Pool = new();
        /// <summary>
        /// A returned sound beyond this many pooled is destroyed instead.
        /// </summary>
        private const int PoolLimit = 128;

        /// <summary>
        /// Takes a pooled sound whose source still exists, or null. One the scene
        /// has torn down since it was pooled is skipped.
        /// </summary>
        private static AutoDestroyAudio Rent()
        {
            while (Pool.Count > 0)
            {
                var pooled = Pool.Pop();
                // Unity's null check also catches an object destroyed while it sat in the pool.
                if (pooled != null && pooled.Source != null)
                    return pooled;
            }
            return null;
        }

        /// <summary>
        /// Stops a finished sound and pools it, or destroys it when the pool is full
        /// or its source is gone.
        /// </summary>
        internal static void Return(AutoDestroyAudio pooled)
        {
            var source = pooled.Source;
            if (Pool.Count >= PoolLimit || source == null)
            {
                UnityEngine.Object.Destroy(pooled.gameObject);
                return;
            }

            source.Stop();
            // A pooled source goes straight back into service, so it must not
            // inherit the panning of the last place it was heard from.
            source.panStereo = 0f;
            // Checked before Release, so the filter below is treated by whether a place had the
            // source.
            var placed = source.TryGetComponent(out SoundPlace place);
            SoundPlace.Release(source);

            // A filter kept by a place is opened and disabled; any other is removed.
            if (source.TryGetComponent(out AudioLowPassFilter filter))
            {
                // At 22000 Hz the kept filter passes everything, even if it gets re-enabled.
                if (placed) { filter.cutoffFrequency = 22000f; filter.enabled = false; }
                else UnityEngine.Object.DestroyImmediate(filter);
            }
            // Inactive, so the pooled sound plays nothing and runs no updates until it is rented.
            pooled.gameObject.SetActive(false);
            Pool.Push(pooled);
        }

        /// <summary>Above this many sounds living at once a new one is only shed when it is faint.</summary>
        private const int Crowded = 64;
        /// <summary>At this many the bar for a sound to be kept is at its highest.</summary>
        private const int Packed = 160;

        /// <summary>
        /// Found on first use and cached. It is looked up again only once it is destroyed.
        /// </summary>
        private static AudioListener _listener;

        /// <summary>How deep the listener's listening point sits in Z.</summary>
        private static float ListenerDepth
        {
            get
            {
                if (_listener == null)
                    _listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
                // 0 without a listener. Abs makes a negative Z count the same as a positive one.
                return _listener != null ? Mathf.Abs(_listener.transform.position.z) : 0f;
            }
        }

        /// <summary>
        /// Whether a sound, by its volume and a linear falloff over its range from
        /// the listener, is too faint to be worth a voice while many are playing.
        /// </summary>
        private static bool Faint(Vector3 at, float range, float volume)
        {
            // ListenerDepth is read first because that read is what looks up _listener. Without a
            // listener, nothing counts as faint.
            if (float.IsNaN(ListenerDepth) || _listener == null) return false;

            // Distance is measured in XY only. Example: 7.5 away with range 15 gives heard 0.5. A
            // range under 0.1 is held at 0.1, so there is no division by zero.
            var heard = 1f - Mathf.Clamp01(Vector2.Distance(at, _listener.transform.position) / Mathf.Max(0.1f, range));
            var shed = volume * heard;

            // The more sounds play, the louder a sound has to be to be kept.
            var floor = Mathf.Lerp(0.15f, 0.6f, Mathf.InverseLerp(Crowded, Packed, AutoDestroyAudio.Playing));
            // Example: with 112 playing, the floor is 0.375, so a sound at volume 0.6 heard at 0.5
            // (0.3) is shed.
            return shed < floor;
        }

        /// <summary>
        /// Creates a source for a clip or container and plays it. Returns the source,
        /// or null when nothing is played.
        /// </summary>
        /// <param name="parent">
        /// When given, the sound is childed to it and placed from its position, and
        /// it is not pooled.
        /// </param>
        public static AudioSource SpawnSound(
            AudioResource resource,
            Vector3 position = default,
            bool spatial = true,
            float range = 15,
            float volume = 1f,
            bool pitchVariation = false,
            float pitchMin = 0.9f,
            float pitchMax = 1.1f,
            float pitch = 1f,
            bool loop = false,
            bool autoDestroy = true,
            Transform parent = null,
            float minDistance = 1f,
            AudioBus bus = AudioBus.World,
            bool close = false,
            bool kept = false)
        {
            if (resource == null) return null;

            // A headless build has nobody to listen.
            if (Core.Headless.Active) return null;

            // Both stay 1 for a plain clip or for a container that could not be read.
            float multiplier = 1f;
            float pitchDividend = 1f;

            // A container is resolved to one of its clips, so everything below
            // works on a real clip. If that fails the resource is handed over as is.
            var clip = resource as AudioClip;
            if (clip == null && AudioContainerReader.IsContainer(resource))
                clip = ResolveContainer(resource, out multiplier, out pitchDividend);

            // Looping or parented sounds, and ones the caller keeps, are never pooled.
            bool doPool = autoDestroy && !loop && parent == null;

            // Skipped before a source exists, so a shed sound costs nothing.
            if (doPool && spatial && !kept && AutoDestroyAudio.Playing >= Crowded && Faint(position, range, volume))
                return null;

            // Only a one-shot, unparented sound comes from the pool.
            var pooled = doPool ? Rent() : null;

            GameObject go;
            AudioSource source;
            if (pooled != null)
            {
                // Everything below is set on every call, so a pooled source needs
                // no reset here.
                go = pooled.gameObject;
                source = pooled.Source;
                go.transform.position = position;
                go.SetActive(true);
            }
            else
            {
                // A parented sound is placed first and then childed, so it keeps this world
                // position.
                go = new GameObject("Sound_" + resource.name);
                go.transform.position = position;
                if (parent != null) go.transform.SetParent(parent);
                source = go.AddComponent<AudioSource>();
                // Playback is started explicitly below, once everything is set.
                source.playOnAwake = false;
            }

            source.loop = loop;
            AudioMix.Route(source, bus);
            // An unresolved container is handed to the source as is, with volume and pitch left
            // unscaled.
            if (clip != null)
                source.clip = clip;
            else
                source.resource = resource;
            // The multiplier is 0 for a container at -80 dB or below.
            source.volume = volume * multiplier;
            var p = pitchVariation ? Random.Range(pitchMin, pitchMax) : pitch;
            source.pitch = p * pitchDividend;

            if (spatial)
            {
                source.spatialBlend = 1f;

                // Sounds play at Z 0 while the listener sits at some depth.
                // Folding that depth into the distances keeps the falloff
                // measured in the plane.
                float depth = ListenerDepth;
                // Example: depth 10 turns minDistance 1 into about 10.05 and range 15 into about
                // 18.03, so the sound still dies out 15 away in the plane.
                source.minDistance = Mathf.Sqrt(minDistance * minDistance + depth * depth);
                source.maxDistance = Mathf.Sqrt(range * range + depth * depth);
                source.rolloffMode = AudioRolloffMode.Linear;
            }
            else
            {
                source.spatialBlend = 0f;
            }

            // Placed before it plays. A close range sound is exempt.
            if (spatial && !close)
            {
                // Combat, footsteps and world sounds go to SoundPlace, with the container
                // multiplier already in the volume.
                if (HeardWhereMade(bus))
                    SoundPlace.Place(source,
                        parent != null ? (Vector2)go.transform.position : (Vector2)position,
                        source.volume, range, parent != null, loop);
                else
                {
                    // Other buses are muffled when the sound is made inside.
                    float muffle = InteriorZone.MuffleAt(position);
                    // 0 means the sound is made outside, so volume and filters stay untouched.
                    if (muffle > 0f)
                    {
                        source.volume *= InteriorZone.VolumeFor(muffle);
                        InteriorZone.Muffle(source, muffle);
                    }
                }
            }

            // Started only after routing, distances and filters are set.
            source.Play();

            if (pooled != null)
            {
                // A rented sound restarts its existing tracker instead of getting a second one.
                pooled.Restart();
            }
            else if (autoDestroy && !loop)
            {
                var destroyer = go.AddComponent<AutoDestroyAudio>();
                // Only a fresh, unparented one-shot goes back to the pool. Any other is destroyed
                // when done.
                destroyer.Pooled = doPool;
            }

            return source;
        }

        /// <summary>
        /// Echo taps: delay in seconds, level relative to the first play, and the
        /// low-pass cutoff each is heard through.
        /// </summary>
        private static readonly (float time, float level, float cutoff)[] Rings =
        {
            (0.06f, 0.4f,  6000f),
            (0.14f, 0.25f, 4000f),
            (0.25f, 0.14f, 2800f),
            (0.4f,  0.07f, 2000f),
        };

        /// <summary>
        /// Plays a sound followed by delayed, quieter and duller copies of its clip.
        /// Returns the source of the first play.
        /// </summary>
        public static AudioSource SpawnRinging(AudioResource resource, Vector3 position,
            bool spatial = true, float range = 10, float volume = 0.75f,
            float pitchMin = 1.15f, float pitchMax = 1.3f, AudioBus bus = AudioBus.Combat)
        {
            // Pitch variation is forced on, so the first play's pitch lies between pitchMin and
            // pitchMax.
            var source = SpawnSound(resource, position, spatial, range, volume, true, pitchMin, pitchMax,
                loop: false, autoDestroy: true, minDistance: 1f, bus: bus);
            // Echoes need a resolved clip to copy. A first play that was shed gets no echoes
            // either.
            if (source == null || source.clip == null) return source;

            foreach (var (time, level, cutoff) in Rings)
            {
                // Echoes reuse the first play's clip and final pitch. Their volume is level times
                // the first play's volume after any indoor dampening. Example: 0.75 gives a first
                // tap of 0.3.
                var ring = SpawnSound(source.clip, position, spatial, range, source.volume * level,
                    false, 0.9f, 1.1f, source.pitch, false, true, null, 1f, bus);
                // An echo can be shed on its own while the first play is kept.
                if (ring == null) continue;

                // A filter the sound already has is only ever made duller.
                var filter = ring.GetComponent<AudioLowPassFilter>();
                if (filter == null) filter = ring.gameObject.AddComponent<AudioLowPassFilter>();
                filter.cutoffFrequency = filter.enabled ? Mathf.Min(filter.cutoffFrequency, cutoff) : cutoff;
                filter.enabled = true;
                // SpawnSound already started it, so it is stopped and restarted late by the tap
                // time.
                ring.Stop();
                ring.PlayDelayed(time);
            }
            return source;
        }

        /// <summary>
        /// Destroys the object even when it came from the pool.
        /// </summary>
        public static void StopSound(AudioSource source)
        {
            if (source == null) return;
            source.Stop();
            UnityEngine.Object.Destroy(source.gameObject);
        }

        // 2D sound
        public static AudioSource SpawnSound2D(
            AudioResource resource,
            float volume = 1f,
            bool pitchVariation = false,
            float pitchMin = 0.9f,
            float pitchMax = 1.1f,
            float pitch = 1f,
            bool loop = false,
            AudioBus bus = AudioBus.Interface)
        {
            // Always 2D and unparented, with cleanup on. Being non-spatial, it is never shed,
            // placed or muffled.
            return SpawnSound(
                resource,
                Vector3.zero,
                false,
                15,
                volume,
                pitchVariation,
                pitchMin,
                pitchMax,
                pitch,
                loop,
                true,
                null,
                1f,
                bus);
        }

        /// <summary>
        /// Playtime of the source's clip at the source's pitch.
        /// -1 when there is no source or clip.
        /// </summary>
        public static float GetPlaybackLength(AudioSource source)
        {
            if (source == null || source.clip == null) return -1f;

            // Pitch scales playback speed. Example: a 2 s clip at pitch 2 lasts 1 s. Pitch is held
            // at least 0.01, so there is no division by zero.
            return SoundPlace.LengthOf(source.clip) / Mathf.Max(0.01f, Mathf.Abs(source.pitch));
        }

        /// <summary>
        /// Fades a sound made by SpawnSound in. Other sources are left alone.
        /// </summary>
        public static void FadeIn(AudioSource source, float seconds = 0.04f)
        {
            if (source != null && source.TryGetComponent(out AutoDestroyAudio destroyer))
                destroyer.FadeIn(seconds);
        }

        public static void FadeOut(AudioSource source, float seconds = 0.04f)
        {
            if (source != null && source.TryGetComponent(out AutoDestroyAudio destroyer))
                destroyer.FadeOut(seconds);
        }

        /// <summary>
        /// Only these buses go through SoundPlace. The others are muffled by InteriorZone.
        /// </summary>
        private static bool HeardWhereMade(AudioBus bus) =>
            bus is AudioBus.Combat or AudioBus.Footsteps or AudioBus.World;

        /// <summary>
        /// The clip a resource plays as, with volume and pitch multipliers, for the
        /// callers that drive an AudioSource themselves. Null when there is none.
        /// </summary>
        public static AudioClip Resolve(AudioResource resource, out float volume, out float pitch)
        {
            volume = pitch = 1f;

            if (resource is AudioClip clip)
                return clip;

            if (resource != null && AudioContainerReader.IsContainer(resource))
                return ResolveContainer(resource, out volume, out pitch);

            return null;
        }

        /// <summary>
        /// Picks an element by the container's playback mode and turns the
        /// container's and element's volume (dB) and pitch (cents), plus an offset
        /// drawn from whichever randomization is on, into multipliers.
        /// </summary>
        private static AudioClip ResolveContainer(AudioResource container, out float volumeMultiplier, out float pitchMultiplier)
        {
            volumeMultiplier = 1f;
            pitchMultiplier = 1f;

            var data = AudioContainerReader.Read(container);
            if (data == null || data.Elements.Length == 0)
                return null;

            // State is kept per container, so picks carry on across calls and callers.
            if (!States.TryGetValue(container, out var state))
                States[container] = state = new ContainerState();

            var index = data.PlaybackMode switch
            {
                "Sequential" => PickSequential(data.Elements.Length, state),
                "Shuffle"    => PickShuffle(data.Elements.Length, state),
                _            => PickRandom(data.Elements.Length, state, data.AvoidRepeatingLast),
            };
            if (index < 0)
                return null;

            // Stored for every mode, though only PickShuffle reads it.
            state.LastPlayed = index;
            var element = data.Elements[index];

            var volumeDb = data.VolumeDb + element.VolumeDb;
            if (data.VolumeRandomization)
                volumeDb += Random.Range(data.VolumeRange.x, data.VolumeRange.y);

            var pitchCents = data.PitchCents;
            if (data.PitchRandomization)
                pitchCents += Random.Range(data.PitchRange.x, data.PitchRange.y);

            // Example: -6 dB gives about 0.5. At -80 dB or below the sound is silent.
            volumeMultiplier = volumeDb <= -80f ? 0f : Mathf.Pow(10f, volumeDb / 20f);
            // Example: +1200 cents doubles the pitch and -1200 halves it.
            pitchMultiplier = Mathf.Pow(2f, pitchCents / 1200f);
            return element.Clip;
        }

        private static int PickSequential(int count, ContainerState state)
        {
            // The modulo keeps the index in range even if the element count shrank.
            var index = state.SequentialIndex % count;
            state.SequentialIndex = index + 1;
            return index;
        }

        /// <summary>
        /// Every element exactly once per cycle, with the last of the previous cycle
        /// kept off the front so a single element does not repeat at the seam.
        /// </summary>
        private static int PickShuffle(int count, ContainerState state)
        {
            // Refilled only once empty. Picks come off the end.
            if (state.ShuffleBag.Count == 0)
            {
                for (var i = 0; i < count; i++)
                    state.ShuffleBag.Add(i);

                // Fisher-Yates.
                for (var i = count - 1; i > 0; i--)
                {
                    var j = Random.Range(0, i + 1);
                    (state.ShuffleBag[i], state.ShuffleBag[j]) = (state.ShuffleBag[j], state.ShuffleBag[i]);
                }

                var last = count - 1;
                // The last slot is drawn first, so swapping it to the front moves the previous
                // clip to the end of the new cycle.
                if (count > 1 && state.ShuffleBag[last] == state.LastPlayed)
                    (state.ShuffleBag[last], state.ShuffleBag[0]) = (state.ShuffleBag[0], state.ShuffleBag[last]);
            }

            var next = state.ShuffleBag[^1];
            state.ShuffleBag.RemoveAt(state.ShuffleBag.Count - 1);
            return next;
        }

        private static int PickRandom(int count, ContainerState state, int avoidRepeatingLast)
        {
            // Elements not played recently are preferred, and when all of them
            // were, any may play.
            Candidates.Clear();
            for (var i = 0; i < count; i++)
                if (!state.Recent.Contains(i))
                    Candidates.Add(i);

            if (Candidates.Count == 0)
                for (var i = 0; i < count; i++)
                    Candidates.Add(i);

            var index = Candidates[Random.Range(0, Candidates.Count)];

            // With 0, Recent stays empty and every pick is uniform over all elements.
            if (avoidRepeatingLast > 0)
            {
                state.Recent.Enqueue(index);
                // If avoidRepeatingLast is at least the count, every element ends up recent, and
                // the fallback above opens them all again.
                while (state.Recent.Count > avoidRepeatingLast)
                    state.Recent.Dequeue();
            }

            return index;
        }
    }
}
