using System;
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Modding;
using Net.Bodies;
using Player;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Firearms
{
    /// <summary>
    /// One gun's sounds, read from a layout in the Guns folder. Each layer (shot,
    /// far shot, loop, stop, tail) is one sound set played on the combat bus with
    /// its own gain over distance. Also plays shell cases, bullet impacts and
    /// near misses.
    /// </summary>
    public sealed class GunSounds
    {
        /// <summary>Where the stock gun sounds and their layouts are.</summary>
        private const string Folder = "Guns/";

        private const float LoopIn = 0.05f;

        /// <summary>The layouts, read once per layout of gun.</summary>
        private static readonly Dictionary<string, GunSettings> Loaded = new Dictionary<string, GunSettings>();

        /// <summary>
        /// Folder plus the set name, and also the cache key, so guns naming the same set share one
        /// read of the layout.
        /// </summary>
        private readonly string _set;
        private readonly GunSettings _settings;
        private readonly Dictionary<string, (GunLayer Layer, Func<float, float> Gain, float Reach)> _layers =
            new Dictionary<string, (GunLayer, Func<float, float>, float)>();
        private readonly List<AudioSource> _loops = new List<AudioSource>();

        /// <summary>The loops' fade, towards what the fire is holding now.</summary>
        private float _loopVolume;
        private float _loopTarget;
        private float _loopRate;

        /// <summary>The seconds a round of the burst takes.</summary>
        private float _roundEvery;

        private float _lastRound;

        /// <summary>
        /// Cleared when the subsystems register, so entering play mode without a domain reload
        /// reads the layouts afresh.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Loaded.Clear();
        }

        /// <param name="set">A layout of gun in the Guns folder, by folder name, or nothing.</param>
        public GunSounds(string set)
        {
            _set = Folder + set;
            // With no set there are no layers, so every layer plays nothing and Ready is false.
            if (string.IsNullOrEmpty(set))
                return;
            if (!Loaded.TryGetValue(_set, out _settings))
            {
                // The layout sits beside the gun's sounds.
                var path = _set + "/gun";
                var file = ModResources.Load<TextAsset>(path);
                _settings = file != null ? JsonUtility.FromJson<GunSettings>(file.text) : null;
                // A missing or unreadable layout is cached as null too, so it is not looked for
                // again.
                Loaded[_set] = _settings;
            }

            if (_settings == null || _settings.layers == null)
                return;
            // A layer is kept only when its metres and gain pair up one to one and are not empty,
            // and a later layer of the same name replaces an earlier one. Reach is the last point
            // over 1.2 times 1.05, so a last point at 60 m gives 52.5 m.
            foreach (var layer in _settings.layers)
                if (layer.metres != null && layer.gain != null && layer.metres.Length == layer.gain.Length && layer.metres.Length > 0)
                    _layers[layer.name] = (layer, Curve(layer.metres, layer.gain), layer.metres[layer.metres.Length - 1] / 1.2f * 1.05f);
        }

        /// <summary>Whether the gun has a shot layer with sounds to play.</summary>
        public bool Ready => _layers.ContainsKey("Shot") && SoundSets.Has(_set + "/Shot");

        /// <summary>Whether a burst is going, until it is ceased or quieted.</summary>
        public bool Running { get; private set; }

        /// <summary>A one-off round, at the point it left.</summary>
        public void Single(Vector2 at)
        {
            Play("Shot", at);
            Play("ShotFar", at);
            Play("Stop", at);
            Play("Tail", at);
        }

        /// <summary>A burst begins: the first shot, then the loops fading in, following the gun.</summary>
        /// <param name="at">Where the muzzle is.</param>
        /// <param name="gun">The gun the loops follow.</param>
        /// <param name="roundsPerMinute">The rate of fire.</param>
        public void Burst(Vector2 at, Transform gun, float roundsPerMinute)
        {
            Play("Shot", at);
            Play("ShotFar", at);
            StopLoops(0.02f);
            foreach (var old in _loops)
                if (old != null)
                    AudioManager.StopSound(old);
            _loops.Clear();
            var into = 0f;
            // The loops start a random layout offset into their recording, less offsetOneShot and
            // never below zero. An offset of 0.3 with offsetOneShot 0.1 starts 0.2 s in.
            if (_settings != null && _settings.offsets != null && _settings.offsets.Length > 0)
                into = Mathf.Max(0f, _settings.offsets[Random.Range(0, _settings.offsets.Length)] - _settings.offsetOneShot);
            foreach (var name in new[] { "Loop", "LoopFar" })
            {
                var source = Play(name, at, gun, true);
                if (source == null || source.clip == null)
                    continue;
                // Into the recording, and silent, until the fade brings it up.
                source.time = Mathf.Min(into, source.clip.length - 0.01f);
                SoundPlace.Loudness(source, 0f);
                source.volume = 0f;
                // All loops in the list share one volume.
                _loops.Add(source);
            }
            Running = true;
            _loopVolume = 0f;
            _loopTarget = 1f;
            // The fade rises at 20 a second, so the loops reach full in 0.05 s.
            _loopRate = 20f;
            // At 600 rounds a minute a round is due every 0.1 s. The floor of 1 keeps a zero or
            // negative rate from dividing by zero.
            _roundEvery = 60f / Mathf.Max(1f, roundsPerMinute);
            _lastRound = Time.time;
        }

        /// <summary>Another round of the burst went out.</summary>
        public void Round() => _lastRound = Time.time;

        /// <summary>The trigger came up: the stop and tail play and the loops fade out.</summary>
        /// <param name="at">The point the trigger came up at.</param>
        public void Cease(Vector2 at)
        {
            if (!Running)
                return;
            Running = false;
            Play("Stop", at);
            Play("Tail", at);
            // Run the loops down before the next round is due to come out.
            var left = _lastRound + _roundEvery - Time.time;
            // The fade is the time left less 0.01 s, kept within 0.015 to 0.2 s. At 600 rounds a
            // minute with the last round 0.04 s ago, 0.06 s are left and the loops fade over 0.05
            // s.
            StopLoops(Mathf.Clamp(left - 0.01f, 0.015f, 0.2f));
        }

        /// <summary>The ground the case has fallen on, in its sound set.</summary>
        private static string CaseGround(GroundMaterial? ground)
        {
            // These names are the folders under Guns/Cases and differ from the impact folders.
            // Tiles are Concrete here, and snow and anything unlisted fall to Sand.
            switch (ground)
            {
                case GroundMaterial.Carpet: return "Fabric";
                case GroundMaterial.Floor:
                case GroundMaterial.Wood: return "Wood";
                case GroundMaterial.Gravel: return "Gravel";
                case GroundMaterial.Tiles: return "Concrete";
                case GroundMaterial.Water: return "Water";
                case GroundMaterial.Mud: return "Mud";
                case GroundMaterial.Grass: return "Grass";
                default: return "Sand";
            }
        }

        /// <summary>A spent case landing, when it falls hard enough and is within hearing.</summary>
        public static void Case(Vector2 at, float hard)
        {
            if (hard < LoopIn || !SoundSets.Heard(at, CaseRange))
                return;
            var under = World.GroundWet.Under(at, Hurtbox.Layer >= 0 ? ~(1 << Hurtbox.Layer) : ~0);
            // The lerp clamps hardness to 0..1, and a hardness of 0.5 scales a random 0.7 to 1 by
            // 0.7.
            SoundSets.Play("Guns/Cases/" + CaseGround(under ? under.material : (GroundMaterial?)null), at,
                Mathf.Lerp(0.7f, 1f, Random.value) * Mathf.Lerp(0.4f, 1f, hard), CaseRange, 1f, AudioBus.Combat);
        }

        /// <summary>A reload sound of the gun, if the gun carries it.</summary>
        public bool Reload(string piece, Vector2 at) => Handled("Reload/" + piece, at);

        /// <summary>The trigger pulled with nothing to come out.</summary>
        public bool Dry(Vector2 at) => Handled("Dry", at);

        /// <summary>The cartridge doesn't fire.</summary>
        public bool Jam(Vector2 at) => Handled("Jam", at);

        /// <summary>A handling sound of the gun; false when the gun has none.</summary>
        private bool Handled(string piece, Vector2 at)
        {
            var set = _set + "/" + piece;
            if (!SoundSets.Has(set))
                return false;
            // Every handling sound uses the reload range, whatever the piece.
            SoundSets.Play(set, at, 1f, ReloadRange, 1f, AudioBus.Combat);
            return true;
        }

        private const float CaseRange = 8.333333f;
        private const float ReloadRange = 12.499999f;

        /// <summary>Where the stock bullet sounds are.</summary>
        private const string Bullets = "Guns/Bullet/";

        private const float ImpactRange = 49.999996f;

        /// <summary>The kind of thing that got hit, in its stock folder.</summary>
        private static string Struck(HitMaterial material)
        {
            // Any other material sounds as stone.
            switch (material)
            {
                case HitMaterial.Flesh: return "Flesh";
                case HitMaterial.Metal: return "Metal";
                case HitMaterial.Wood: return "Wood";
                default: return "Stone";
            }
        }

        /// <summary>The ground a round came down on, in its stock folder; anything else is dirt.</summary>
        /// <param name="at">Where the round came down.</param>
        private static string Ground(Vector2 at)
        {
            var under = World.GroundWet.Under(at, Hurtbox.Layer >= 0 ? ~(1 << Hurtbox.Layer) : ~0);
            // A position with no ground under it is null here and falls to Dirt.
            switch (under ? under.material : (GroundMaterial?)null)
            {
                case GroundMaterial.Floor:
                case GroundMaterial.Wood: return "Wood";
                case GroundMaterial.Gravel: return "Gravel";
                case GroundMaterial.Snow: return "Snow";
                case GroundMaterial.Tiles: return "Stone";
                case GroundMaterial.Water: return "Water";
                case GroundMaterial.Grass: return "Grass";
                case GroundMaterial.Mud: return "Mud";
                default: return "Dirt";
            }
        }

        /// <summary>An impact sound of the given kind, played through the sound sets.</summary>
        /// <param name="at">Where the round struck, and where the sound is heard.</param>
        /// <param name="kind">The sound set's folder for what the round struck.</param>
        private static bool Strike(Vector2 at, string kind)
        {
            var set = Bullets + kind;
            if (!SoundSets.Has(set))
                return false;
            SoundSets.Play(set, at, Random.Range(0.8f, 1f), ImpactRange, 1f, AudioBus.Combat);
            return true;
        }

        /// <summary>The same impact sound, spawned directly when it is within hearing.</summary>
        private static bool HeardHere(Vector2 at, string kind)
        {
            var set = Bullets + kind;
            if (!SoundSets.Has(set))
                return false;
            // True still means the set exists. Nothing plays with no audio or out of hearing, yet
            // the caller is told it was handled.
            if (Headless.Active || !SoundSets.Heard(at, ImpactRange))
                return true;
            var clip = SoundSets.Pick(set);
            if (clip != null)
                AudioManager.SpawnSound(clip, at, true, ImpactRange, Random.Range(0.8f, 1f), false, 0.9f, 1.1f, Random.Range(0.96f, 1.04f),
                    false, true, null, 1f, AudioBus.Combat);
            return true;
        }

        /// <summary>A round striking something of the given material.</summary>
        public static bool Impact(Vector2 at, HitMaterial material) => Strike(at, Struck(material));

        /// <summary>A round striking the ground.</summary>
        public static bool ImpactGround(Vector2 at) => Strike(at, Ground(at));

        /// <summary>A round striking something of the given material, spawned directly.</summary>
        public static bool Heard(Vector2 at, HitMaterial material) => HeardHere(at, Struck(material));

        /// <summary>A round striking the ground, spawned directly.</summary>
        public static bool HeardGround(Vector2 at) => HeardHere(at, Ground(at));

        private const float FlybyRange = 16.666666f;
        private const float FlybyNear = 3f;
        private const float FlybyLead = 0.35f;
        private const float FlybyApart = 0.04f;

        private static double _lastFlyby;
        private static PlayerMovement _ears;
        private static int _earsSeen;

        /// <summary>The crack of a round passing close to the listener, timed for when it passes.
        ///  True when the round will pass later than can be scheduled now.</summary>
        public static bool Flyby(Vector2 at, Vector2 velocity, Character shooter, float ahead, out AudioSource crack, out double passes,
            AudioClip[] own = null)
        {
            crack = null;
            passes = 0d;
            // This is the squared speed, so below 1 means slower than one unit a second. It is
            // also the divisor below.
            var speed = velocity.sqrMagnitude;
            if (Headless.Active || speed < 1f)
                return false;
            if (_ears == null || LocalBinding.Changed(ref _earsSeen))
                _ears = PlayerMovement.Find();
            // The shooter doesn't hear their own rounds pass, nor does the dead.
            if (_ears != null)
                if ((UnityEngine.Object)_ears == shooter || !_ears.IsAlive)
                    return false;
            var ear = SoundSets.Ear;
            // Seconds until the round is nearest the ear, since the projection is divided by the
            // squared speed. At 100 units a second and 20 units along, that is 0.2 s.
            var along = Vector2.Dot(ear - at, velocity) / speed;
            var nearest = at + velocity * along;
            var sideways = Vector2.Distance(nearest, ear);
            // A round already past, or passing more than 3 units aside, is not heard.
            if (along < 0f || sideways > FlybyNear)
                return false;
            // The round is too far off to schedule now, so true tells the caller to ask again
            // later.
            if (along > FlybyLead + ahead)
                return true;
            var now = Time.timeAsDouble;
            // At most one crack every 0.04 s across all rounds, so a burst does not stack them.
            if (now - _lastFlyby < FlybyApart)
                return false;
            var clip = own != null && own.Length > 0 ? WeaponSounds.Pick(own) : SoundSets.Pick("Guns/Bullet/Flyby");
            if (clip == null)
                return false;
            // Louder the closer it passes, so 1.5 units aside plays at 0.725.
            var spawned = AudioManager.SpawnSound(clip, nearest, true, FlybyRange, Mathf.Lerp(1f, 0.45f, sideways / FlybyNear),
                false, 0.9f, 1.1f, Random.Range(0.95f, 1.05f), false, true, null, 1f, AudioBus.Combat);
            if (spawned == null)
                return false;
            _lastFlyby = now;
            crack = spawned;
            passes = now + along;
            // Line the loudest moment of the clip up with the moment the round passes.
            var heard = along - CombatSounds.LoudestOf(clip);
            // Delay so the loudest moment falls when the round passes. If that moment is already
            // due, start that far into the clip instead, kept just short of its end.
            if (heard > 0)
            {
                spawned.Stop();
                spawned.PlayDelayed(heard);
            }
            else
            {
                spawned.time = Mathf.Min(-heard, clip.length - 0.01f);
                AudioManager.FadeIn(spawned, 0.02f);
            }
            return false;
        }

        /// <summary>The click of the fire mode being changed.</summary>
        public void Selector(Vector2 at, Transform gun) => Play("Selector", at, gun);

        /// <summary>Moves the loops' fade along, and stops them once faded out.</summary>
        public void Tick(float dt)
        {
            if (_loops.Count == 0)
                return;
            _loopVolume = Mathf.MoveTowards(_loopVolume, _loopTarget, _loopRate * dt);
            // Walked backwards so removing a destroyed source does not skip the next one.
            for (var i = _loops.Count - 1; i >= 0; i--)
            {
                var source = _loops[i];
                if (source == null)
                {
                    _loops.RemoveAt(i);
                    continue;
                }
                SoundPlace.Loudness(source, _loopVolume);
            }
            // The loops are stopped and let go only once the fade is both aimed at silence and
            // down to it.
            if (_loopTarget <= 0f && _loopVolume <= 0f)
            {
                foreach (var source in _loops)
                    AudioManager.StopSound(source);
                _loops.Clear();
            }
        }

        /// <summary>The burst is over without a tail, the loops fading out quickly.</summary>
        public void Quiet()
        {
            Running = false;
            StopLoops(0.05f);
        }

        /// <summary>The loops being let go, run down over the given seconds.</summary>
        private void StopLoops(float seconds)
        {
            if (_loops.Count == 0)
                return;
            _loopTarget = 0f;
            // The rate runs the present volume to zero over the given seconds, so volume 1 over
            // 0.05 s is 20 a second. The floors keep it moving when already silent and avoid
            // dividing by zero.
            _loopRate = Mathf.Max(_loopVolume, 0.01f) / Mathf.Max(0.005f, seconds);
        }

        /// <summary>One layer of the gun, shaped by the layout's gain curve.</summary>
        private AudioSource Play(string name, Vector2 at, Transform parent = null, bool loop = false)
        {
            if (!_layers.TryGetValue(name, out var entry))
                return null;
            var clip = SoundSets.Pick(_set + "/" + name);
            if (clip == null)
                return null;
            // The shape is cleared in finally, so it cannot carry onto the next sound if the spawn
            // throws.
            SoundPlace.Shaped(entry.Gain);
            try
            {
                return AudioManager.SpawnSound(clip, at, true, entry.Reach, 1f, false, 0.9f, 1.1f,
                    Random.Range(entry.Layer.pitchMin, entry.Layer.pitchMax), loop, !loop, parent, 1f, AudioBus.Combat);
            }
            finally { SoundPlace.Shaped(null); }
        }

        /// <summary>The gain at a distance, by the layout's points, silent past the last.</summary>
        private static Func<float, float> Curve(float[] metres, float[] gain)
        {
            // Points must rise in metres. Before the first point the first gain holds, and past
            // the last it is silent. With points 10 and 40 at gains 1 and 0.2, 25 m gives 0.6.
            return d =>
            {
                if (d <= metres[0])
                    return gain[0];
                for (var i = 1; i < metres.Length; i++)
                    if (d <= metres[i])
                        return Mathf.Lerp(gain[i - 1], gain[i], Mathf.InverseLerp(metres[i - 1], metres[i], d));
                return 0f;
            };
        }

        /// <summary>One layer of the gun, in the layout.</summary>
        [Serializable]
        private class GunLayer
        {
            public string name;
            public float[] metres;
            public float[] gain;
            public float pitchMin = 1f;
            public float pitchMax = 1f;
        }

        /// <summary>What the layout of a gun carries.</summary>
        [Serializable]
        private class GunSettings
        {
            public float[] offsets;
            public float offsetOneShot;
            public GunLayer[] layers;
        }
    }
}
