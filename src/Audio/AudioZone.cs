using System;
using System.Collections.Generic;
using Core;
using Net.Bodies;
using Player;
using UnityEngine;
using UnityEngine.Audio;
using World;

namespace Audio
{
    /// <summary>
    /// A region with its own sound - the forest, the coast, the town - that fades in as a
    /// player walks in and out. Volume falls with distance to the zone's edge from outside,
    /// and from the listener from inside, so you pass water with your back to it before it
    /// goes very quiet. The area can be anything 2D.
    ///
    /// Indoors the outside sound muffles instead - a low-pass lets the bass through but
    /// takes the letters off it, as a wall would. Where the world exposes an
    /// InteriorZone.Amount that fades over a couple of seconds, and the muffle and volume
    /// follow it in between, so a door is something coming and going on the air as you
    /// cross the threshold rather than a switch thrown. A sound of its own indoors - the
    /// wind down a chimney - replaces the muffled one.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class AudioZone : MonoBehaviour
    {
        [Header("Sound")]
        [Tooltip("What plays. A clip or a random container - set a container to loop or trigger automatically. With a time of day list, what plays in any part of the day it does not mention.")]
        public AudioResource sound;
        public AudioMixerGroup output;

        [Tooltip("A different sound for each part of the day - birds at dawn, crickets at night - crossfading as the day turns.")]
        public PeriodSound[] byTimeOfDay = new PeriodSound[0];

        [Serializable]
        public class PeriodSound
        {
            public DayPeriod period;
            [Tooltip("Empty = silence for this part of the day.")]
            public AudioResource sound;
        }

        [Tooltip("Plays instead of the muffled sound while indoors - wind whistling past the walls rather than the wind itself. Empty = just muffle it.")]
        public AudioResource indoorSound;

        [Header("Indoors")]
        [Tooltip("An outdoor sound: muffled while the player is inside an Interior Zone. Off for sound that belongs inside, like a tavern's chatter.")]
        public bool muffledIndoors = true;
        [Range(0, 1)] public float insideVolume = 0.7f;
        [Range(0, 1), Tooltip("Volume at the edge, heard from outside. Distance fades it from there.")]
        public float outsideVolume = 0.5f;
        [Header("Weather")]
        [Range(0, 1), Tooltip("How much rain, wind and fog drown it out - 1 fully, as the weather system sets, 0 not at all. Only outdoor sounds; one not muffled indoors, like a tavern's chatter, is never quieted.")]
        public float weatherQuiets = 1f;

        [Header("Mixer")]
        [Tooltip("Optional - switched to on entering, like muffling the world inside a building.")]
        public AudioMixerSnapshot insideSnapshot;
        [Tooltip("Optional - switched to on leaving.")]
        public AudioMixerSnapshot outsideSnapshot;
        [Min(0)]
        public float snapshotTime = 0.5f;

        [Header("Outside")]
        [Tooltip("Within this far of the edge it is heard at full outside volume."), Min(0)]
        public float fullVolumeDistance = 1.5f;
        [Tooltip("Past this far from the edge it cannot be heard at all, and stops playing."), Min(0.1f)]
        public float hearingDistance = 14f;
        [Tooltip("How quickly the sound slides along the edge as you walk around the area."), Min(0.1f)]
        public float edgeFollowSpeed = 6f;

        [Header("Entering")]
        [Tooltip("Seconds it takes to go from a sound on the edge to one all around you, and back."), Min(0.01f)]
        public float blendTime = 2f;
        [Tooltip("Seconds a new sound takes to crossfade in when it is changed."), Min(0)]
        public float crossfadeTime = 2f;

        private AudioResource _baseSound;
        private AudioResource _overrideSound;
        private bool _overridden;

        private Collider2D _area;
        private Transform _player;
        private AudioListener _listener;
        // The local binding last seen - when it changes, the player and the listener are
        // looked up again.
        private int _localSeen;
        private Vector2 _emitter;
        private float _inside;
        private bool _wasInside;
        private bool _placed;

        // Live layers, two while a change crossfades - the old one still fading out as
        // the new one fades in, as with a camera cut and a music change.
        private readonly List<Layer> _layers = new List<Layer>();
        private float _fadeSpeed = float.PositiveInfinity;

        private class Layer
        {
            public AudioSource Source;
            public float Weight;
            public float Target;
            public float Muffled = -1f;
        }

        /// <summary>
        /// The raw overlap test from the last Update, not the eased blend.
        /// </summary>
        public bool PlayerInside => _wasInside;

        private void Awake()
        {
            _area = GetComponent<Collider2D>();
            _area.isTrigger = true;
            // Kept apart from sound, which from here on tracks what is playing, so the fallback
            // for parts of the day the list does not mention stays fixed.
            _baseSound = sound;

            // Starts at full weight with no fade-in. A null answer leaves nothing playing until
            // Update asks again.
            AudioResource now = ForTimeOfDay();
            if (now != null)
            {
                sound = now;
                AddLayer(now, 1f, true);
            }
        }

        /// <summary>Switches the sound, crossfading with whatever is playing now.</summary>
        public void ChangeSound(AudioResource next, float fadeTime = -1f)
        {
            _overridden = true;
            _overrideSound = next;
            Switch(Wanted(), fadeTime);
        }

        /// <summary>Back to what the time of day asks for, taking over any ChangeSound.</summary>
        public void FollowTimeOfDay(float fadeTime = -1f)
        {
            _overridden = false;
            Switch(Wanted(), fadeTime);
        }

        /// <summary>
        /// What should be playing right now: the indoor sound while the player is inside and
        /// there is one, otherwise whatever the time of day and anything set over it asks for.
        /// </summary>
        private AudioResource Wanted()
        {
            // The indoor sound takes over once the interior fade is halfway, so the swap lands in
            // the middle of the door's own fade.
            if (muffledIndoors && indoorSound != null && InteriorZone.Amount >= 0.5f)
                return indoorSound;

            // An override holds through every change of the day until FollowTimeOfDay. A null
            // override is silence.
            return _overridden ? _overrideSound : ForTimeOfDay();
        }

        /// <summary>How much of the outdoors this zone should keep out - 0 none, 1 all - 0
        /// when the zone is not muffled indoors. Not while there is an indoor sound of its
        /// own, which is what replaces the muffled one.</summary>
        private float Muffle =>
            muffledIndoors && indoorSound == null ? InteriorZone.Amount : 0f;

        private AudioResource ForTimeOfDay()
        {
            if (byTimeOfDay == null || byTimeOfDay.Length == 0 || WorldClock.Instance == null)
                return _baseSound;

            DayPeriod period = WorldClock.Instance.Period;

            foreach (PeriodSound entry in byTimeOfDay)
            {
                // The first entry for the period wins. An entry with no sound gives silence, not
                // the base sound.
                if (entry != null && entry.period == period)
                    return entry.sound;
            }

            return _baseSound;
        }

        private void Switch(AudioResource next, float fadeTime)
        {
            bool playing = false;

            // Something counts as playing only if a layer is headed above silence. The same sound
            // asked for while none is starts afresh in a new layer.
            foreach (Layer layer in _layers)
            {
                if (layer.Target > 0f)
                    playing = true;
            }

            // Already on it, and something is playing - leave it be rather than
            // restarting it from its beginning.
            if (next == sound && (playing || next == null))
                return;

            sound = next;

            // What is already playing fades out as the new one fades in.
            float fade = fadeTime >= 0f ? fadeTime : crossfadeTime;

            foreach (Layer layer in _layers)
                layer.Target = 0f;

            // A negative fadeTime took crossfadeTime. Zero adds the new layer at full weight at
            // once.
            if (next != null)
                AddLayer(next, fade, fade <= 0f);
        }

        private void AddLayer(AudioResource resource, float fade, bool instant)
        {
            GameObject holder = new GameObject(name + " Sound");
            holder.transform.SetParent(transform, false);

            AudioSource source = holder.AddComponent<AudioSource>();
            source.resource = resource;
            // Sound that belongs indoors goes to the ambience bus, outdoor sound to its
            // own bus, where a snapshot can muffle it.
            bool indoor = !muffledIndoors || indoorSound != null && resource == indoorSound;

            // && binds before ||, so indoor means any zone not muffled indoors, or the indoor
            // sound itself. An explicit output group always wins over the bus choice.
            source.outputAudioMixerGroup = output != null
                ? output
                : AudioMix.Group(indoor ? AudioBus.Ambience : AudioBus.AmbienceOutdoor);

            source.loop = true;
            source.playOnAwake = false;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            // Starts silent and stopped. ApplyLayers sets the volume and starts it once the zone
            // is audible.
            source.volume = 0f;

            _layers.Add(new Layer
            {
                Source = source,
                Weight = instant ? 1f : 0f,
                Target = 1f
            });

            // One speed for every layer, so the newest fade time also sets how fast the old layers
            // fade out. A 2 s fade gives 0.5 weight per second; zero gives infinity, an instant
            // jump.
            _fadeSpeed = fade > 0f ? 1f / fade : float.PositiveInfinity;
        }

        private void Update()
        {
            // The time of day turning over is a different part of the day, and so a
            // different sound - crossfaded, never cut.
            AudioResource wanted = Wanted();

            // Runs before the player check, so the choice of sound keeps up even with no player.
            if (wanted != sound)
                Switch(wanted, -1f);

            // With no player the layers are left as they are, and new ones stay silent and
            // unstarted.
            if (!FindPlayer())
                return;

            float dt = Time.deltaTime;
            Vector2 point = _player.position;

            bool inside = _area.OverlapPoint(point);

            if (inside != _wasInside)
            {
                _wasInside = inside;
                Snapshot(inside);
            }

            // Inside, sound comes from the player: full volume all round. Outside, from
            // the nearest point of this region to them, and louder the closer they are.
            // So the water is loudest as you pass it, and goes out as you walk away.
            Vector2 target = inside ? point : (Vector2)_area.ClosestPoint(point);

            // The first frame snaps emitter and blend into place, so the sound does not slide in
            // from the origin or fade in from outside.
            if (!_placed)
            {
                _emitter = target;
                _inside = inside ? 1f : 0f;
                _placed = true;
            }

            // Frame-rate independent easing: each frame closes 1 - e^(-speed*dt) of the gap. At
            // speed 6 and 60 fps that is about 9.5%, or about 63% of the way in a sixth of a
            // second.
            _emitter = Vector2.Lerp(_emitter, target,
                1f - Mathf.Exp(-edgeFollowSpeed * dt));

            // How "inside" the region feels - a short ease rather than a cut, so going
            // in and out of a building is a change of air, not a switch.
            _inside = Mathf.MoveTowards(_inside, inside ? 1f : 0f, dt / blendTime);

            float blend = Mathf.SmoothStep(0f, 1f, _inside);

            // Volume eases from the edge's to the inside's as you go in.
            float volume = Mathf.Lerp(outsideVolume, insideVolume, blend);

            // Distance from the player to the nearest edge - used to decide whether
            // to stop the sound entirely. While inside, the zone is right here.
            float distance = inside ? 0f : Vector2.Distance(point, target);
            // One unit of margin past hearingDistance. While any inside blend remains it keeps
            // playing, so stepping out does not cut it mid-fade.
            bool audible = _inside > 0f || distance < hearingDistance + 1f;

            // 1 - blend takes the source from fully 3D at the edge to flat 2D inside.
            ApplyLayers(dt, volume, 1f - blend, audible);
        }

        private void ApplyLayers(float dt, float volume, float spatial, bool audible)
        {
            float depth = ListenerDepth();
            // The listener sits off the plane, so the engine measures the hypotenuse, and the
            // ranges are widened to match. Depth 10 with a full-volume distance of 1.5 gives about
            // 10.11.
            float fullDistance = Mathf.Sqrt(fullVolumeDistance * fullVolumeDistance + depth * depth);
            float maxDistance = Mathf.Sqrt(hearingDistance * hearingDistance + depth * depth);

            // Indoors, an outdoor sound is quieted as well as muffled.
            float muffle = Muffle;
            // Muffle is 0 for a sound that belongs indoors or has an indoor sound of its own, so
            // neither is quieted here.
            volume *= InteriorZone.VolumeFor(muffle);

            // And what is left is drowned by the weather - only for outdoor sounds.
            if (muffledIndoors)
            {
                // weatherQuiets 0 leaves the volume as it is, and 1 applies AmbienceLeft in full.
                // AmbienceLeft 0.4 at 0.5 gives 0.7.
                volume *= Mathf.Lerp(1f, WeatherSystem.AmbienceLeft, weatherQuiets);
            }

            // Backwards, since layers are removed as it goes.
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                Layer layer = _layers[i];

                // A source destroyed from elsewhere is just dropped.
                if (layer.Source == null)
                {
                    _layers.RemoveAt(i);
                    continue;
                }

                layer.Weight = Mathf.MoveTowards(layer.Weight, layer.Target, _fadeSpeed * dt);

                // Only a layer headed for silence that has reached it is destroyed. A new one at
                // weight 0 with target 1 is not.
                if (layer.Target <= 0f && layer.Weight <= 0f)
                {
                    Destroy(layer.Source.gameObject);
                    _layers.RemoveAt(i);
                    continue;
                }

                AudioSource source = layer.Source;

                // Out of earshot the sources stop rather than play silently. Weights still move
                // above, so a crossfade finishes meanwhile.
                if (!audible)
                {
                    if (source.isPlaying)
                        source.Stop();

                    continue;
                }

                source.transform.position = new Vector3(_emitter.x, _emitter.y, 0f);
                source.spatialBlend = spatial;
                source.minDistance = fullDistance;
                source.maxDistance = maxDistance;
                source.volume = volume * layer.Weight;

                // 0 stands for no muffle, and a muffle under 0.001 counts as none.
                float cutoff = muffle > 0.001f
                    ? InteriorZone.CutoffFor(muffle)
                    : 0f;

                // Muffled starts at -1, so the first pass always applies the filter. After that
                // only a change of cutoff does.
                if (cutoff != layer.Muffled)
                {
                    layer.Muffled = cutoff;
                    InteriorZone.Muffle(source, muffle);
                }

                // Only when stopped, so it is not restarted every frame.
                if (!source.isPlaying)
                    source.Play();
            }
        }

        private void Snapshot(bool inside)
        {
            AudioMixerSnapshot target = inside ? insideSnapshot : outsideSnapshot;

            if (target != null)
                target.TransitionTo(snapshotTime);
        }

        private bool FindPlayer()
        {
            // Split screen leaves two players in the scene - the local one, so start
            // from the body this client is driving rather than the first hand it can reach.
            if (LocalBinding.Changed(ref _localSeen))
            {
                // A new binding clears both caches. ListenerDepth finds the listener again.
                _player = null;
                _listener = null;
            }

            if (_player != null)
                return true;

            PlayerMovement player = PlayerMovement.Find();
            _player = player != null ? player.transform : null;
            return _player != null;
        }

        /// <summary>
        /// How far the listener sits off the zone's plane, so the hearing distances take
        /// it into account.
        /// </summary>
        private float ListenerDepth()
        {
            if (_listener == null)
                _listener = FindAnyObjectByType<AudioListener>();

            return _listener != null ? Mathf.Abs(_listener.transform.position.z) : 0f;
        }

        private void OnDisable()
        {
            // Sources are stopped but the layers kept. Enabled again, ApplyLayers starts them from
            // the beginning.
            foreach (Layer layer in _layers)
            {
                if (layer.Source != null)
                    layer.Source.Stop();
            }
        }

        private void OnDrawGizmosSelected()
        {
            Collider2D area = _area != null ? _area : GetComponent<Collider2D>();

            if (area == null)
                return;

            Bounds b = area.bounds;

            Gizmos.color = new Color(0.4f, 0.7f, 1f, 0.35f);
            // The boxes only grow the bounds by each distance, an outline rather than the true
            // distance from the shape's edge.
            Gizmos.DrawWireCube(b.center, b.size + new Vector3(hearingDistance, hearingDistance, 0) * 2f);

            Gizmos.color = new Color(0.4f, 0.7f, 1f, 0.8f);
            Gizmos.DrawWireCube(b.center, b.size + new Vector3(fullVolumeDistance, fullVolumeDistance, 0) * 2f);

            if (Application.isPlaying && _placed)
                Gizmos.DrawWireSphere(_emitter, 0.3f);
        }
    }
}
