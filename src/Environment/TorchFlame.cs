using System;
using System.Collections.Generic;
using Audio;
using Player;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;
using World;
using WorldLight;

namespace Environment
{
    /// <summary>A burning torch: point light, a living flame, and smoke
    /// while it burns. <see cref="PutOut"/> douses it - smoke again, little
    /// upward sparks, and the flame gone. <see cref="TryLight"/> lights it
    /// again unless rain is on it.</summary>
    public class TorchFlame : MonoBehaviour
    {
        /// <summary>Every enabled torch flame.</summary>
        public static readonly List<TorchFlame> All = new List<TorchFlame>();

        [Header("Light")]
        public Color lightColor = new Color(1f, 0.62f, 0.3f);
        [Min(0f)] public float intensity = 1.1f;
        /// <summary>How far the light reaches.</summary>
        [Tooltip("How far the light reaches.")]
        [Min(0.1f)] public float radius = 5f;

        /// <summary>The bright middle, before it starts to fall off.</summary>
        [Tooltip("The bright middle, before it starts to fall off.")]
        [Min(0f)] public float innerRadius = 0.6f;

        [Header("Fire")]
        /// <summary>Scales the flame and its sparks.</summary>
        [Tooltip("Scales the flame and its sparks.")]
        [Min(0.1f)] public float size = 1.6f;
        public Color core = new Color(1f, 0.95f, 0.65f);
        public Color edge = new Color(1f, 0.45f, 0.1f);
        public bool sparks = true;

        /// <summary>Where the fire draws when there is nothing to draw with
        /// - a flame standing on its own.</summary>
        [Tooltip("Where the fire draws when there is nothing to draw with - a flame standing on its own.")]
        public string sortingLayer = "Effects";
        public int sortingOrder = 60;

        public bool IsLit { get; private set; } = true;

        [Header("Sound")]
        /// <summary>Loops at the flame while it burns, fading in as it
        /// catches and out as it dies. Empty is silent.</summary>
        [Tooltip("Loops at the flame while it burns, fading in as it catches and out as it dies. Empty = silent.")]
        public AudioResource crackle;
        [Range(0f, 1f)] public float crackleVolume = 0.06f;

        /// <summary>Higher sounds like a smaller fire.</summary>
        [Tooltip("Higher sounds like a smaller fire.")]
        [Range(0.5f, 2f)] public float cracklePitch = 1.1f;

        /// <summary>Takes the harsh top off the crackle, in Hz - lower is
        /// softer and further away. 22000 leaves it as recorded.</summary>
        [Tooltip("Takes the harsh top off the crackle, in Hz - lower is softer and further away. 22000 leaves it as recorded.")]
        [Range(500f, 22000f)] public float crackleCutoff = 2500f;

        /// <summary>How far the crackle carries.</summary>
        [Tooltip("How far the crackle carries.")]
        [Min(1f)] public float crackleRange = 5f;

        /// <summary>Seconds the crackle takes to fade in when it catches and
        /// out when it goes out.</summary>
        [Tooltip("Seconds the crackle takes to fade in when it catches and out when it goes out.")]
        [Min(0.01f)] public float crackleFade = 0.6f;

        /// <summary>Heard when it goes out.</summary>
        [Tooltip("Heard when it goes out.")]
        public AudioResource putOutSound;

        /// <summary>Heard when it catches.</summary>
        [Tooltip("Heard when it catches.")]
        public AudioResource lightSound;

        [Header("Height")]
        /// <summary>Height of the flame above the ground when nobody is
        /// holding it.</summary>
        [Tooltip("Height of the flame above the ground when nobody is holding it.")]
        [Min(0f)] public float restingHeight = 0.2f;

        /// <summary>The stick the fire shares the world with - it draws just
        /// over it, so it sorts with the wood. Empty looks up the sprite of
        /// the weapon it sits on.</summary>
        [Tooltip("The fire draws just over this sprite - the torch's stick - so it sorts into the world with it: behind whoever stands in front, under the fog. Empty = the stick of the weapon it sits on.")]
        public SpriteRenderer drawWith;

        [Header("Lighting and Putting Out")]
        /// <summary>Burning when it starts.</summary>
        [Tooltip("Burning when it starts.")]
        public bool startLit = true;

        /// <summary>Seconds of a downpour out in the open before it goes out.
        /// Steady rain takes longer, a drizzle never does.</summary>
        [Tooltip("Seconds of a downpour out in the open before it goes out. Steady rain takes longer, a drizzle never does.")]
        [Min(0.1f)]
        public float douseSeconds = 40f;

        [Range(0f, 1f)] public float soundVolume = 0.5f;

        Light2D _light;
        LightHeight _height;
        Character _holder;
        ParticleSystem _fire;
        ParticleSystem _sparks;
        ParticleSystem _smoke;
        AudioSource _sound;
        float _crackle;
        float _muffle;
        float _nextMuffle;

        // How wet it is, 0..1, and until when it smokes after going out.
        float _soaked;
        float _smokeUntil;

        /// <summary>
        /// A torch is listed only while enabled.
        /// </summary>
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>Under more than a drizzle in the open; it won't light
        /// then.</summary>
        public bool InRain => RainOnIt > Drizzle;

        /// <summary>Rain at or below this is falling and hurting nothing -
        /// it neither soaks the flame nor keeps it from lighting.</summary>
        public const float Drizzle = 0.45f;

        /// <summary>Raised on <see cref="SetLit"/> when it catches or goes
        /// out.</summary>
        public event Action<bool> LitChanged;

        void Awake()
        {
            Build();
            _holder = Character.Holding(transform);
            // This must come after Build, because every particle system is already playing once
            // made, and SetLit stops them and turns the light off. IsLit starts true, so this also
            // raises LitChanged.
            if (!startLit) SetLit(false);
        }

        void OnTransformParentChanged() { _holder = Character.Holding(transform); }

        // Draws the smoke, flame and sparks just over the stick it sits on.
        private void SortWithStick()
        {
            // A weapon sprite, once found, is kept in drawWith. Without one, the lookup repeats
            // every frame.
            if (drawWith == null)
            {
                var weapon = GetComponentInParent<ProceduralWeapon>();
                drawWith = weapon != null ? weapon.weaponSprite : null;
            }

            if (drawWith == null) return;  // nothing to draw over

            // Smoke goes under the flame and the flame under the sparks, all above the stick. This
            // is the same stacking as the fallback orders set in Build (sortingOrder, +1, +2).
            Sort(_smoke, 1);
            Sort(_fire, 2);
            Sort(_sparks, 3);
        }

        void Sort(ParticleSystem system, int above)
        {
            if (system == null) return;
            var r = system.GetComponent<ParticleSystemRenderer>();
            r.sortingLayerID = drawWith.sortingLayerID;
            r.sortingOrder = drawWith.sortingOrder + above;
        }

        void LateUpdate()
        {
            SortWithStick();

            // The light sits at the height of the carrier's hand, or rests
            // low when nobody holds it.
            if (_height != null)
                _height.height = _holder != null
                    ? Mathf.Max(0.1f, transform.position.y - _holder.transform.position.y)
                    : restingHeight;

            // Maps rain above the drizzle line onto 0..1. At 0.45 this gives 0, at 1 it gives 1
            // (0.45 + 0.55), and at 0.725 it gives 0.5. At or below Drizzle nothing soaks.
            float rain = Mathf.Clamp01((RainOnIt - Drizzle) / 0.55f);
            if (IsLit && rain > 0f)
            {
                // Soaking runs at 0.35 to 1 of a full soak per douseSeconds. With 40 seconds, a
                // full downpour puts it out in 40 s, rain of 0.725 takes about 59 s (rate 0.675),
                // and rain just over the drizzle line takes about 114 s.
                _soaked += Mathf.Lerp(0.35f, 1f, rain) * Time.deltaTime / douseSeconds;
                if (_soaked >= 1f) PutOut();
            }
            else
            {
                // It dries at twice the full-downpour rate, so a full soak dries in douseSeconds /
                // 2, which is 20 s by default. It also dries while unlit or under cover.
                _soaked = Mathf.Max(0f, _soaked - Time.deltaTime * 2f / douseSeconds);
            }

            Crackle();

            // Puffs only while it is actually putting itself out.
            if (_smoke != null)
            {
                var emission = _smoke.emission;
                // Right after PutOut this is 12 puffs a second, falling linearly to none over 3
                // seconds. The 3 here must match the 3 in PutOut.
                emission.rateOverTime = Time.time < _smokeUntil
                    ? 12f * (_smokeUntil - Time.time) / 3f
                    : 0f;
            }
        }

        void Crackle()
        {
            if (crackle == null) return;

            // A full fade takes crackleFade seconds. At 0.6, each frame moves deltaTime / 0.6 of
            // the way.
            _crackle = Mathf.MoveTowards(_crackle, IsLit ? 1f : 0f, Time.deltaTime / crackleFade);
            // The source is paused rather than destroyed, so the same one resumes when relit. A
            // torch that has never burned never spawns one.
            if (_crackle <= 0f)
            {
                if (_sound != null && _sound.isPlaying) _sound.Pause();
                return;
            }

            if (_sound == null)
            {
                // Follows the torch, looping, starting at a random point.
                _sound = AudioManager.SpawnSound(crackle, transform.position, true, crackleRange,
                    0f, false,
                    0.9f, 1.1f, cracklePitch, true, false,
                    transform, 1f, AudioBus.World);
                // With no source this frame, another try is made next frame.
                if (_sound == null) return;

                // The random start keeps several torches from crackling in step. The 0.1 s margin
                // keeps off the very end, and a missing or shorter clip starts at 0.
                _sound.time = UnityEngine.Random.value * Mathf.Max(0f,
                    (_sound.clip != null ? _sound.clip.length : 0f) - 0.1f);
            }

            if (!_sound.isPlaying) _sound.UnPause();

            // This is a smoothstep: 0.5 stays 0.5, and 0.25 becomes about 0.16.
            float t = _crackle * _crackle * (3f - 2f * _crackle);  // ease
            // When the source has a SoundPlace, the filter below is left alone.
            if (_sound.TryGetComponent(out SoundPlace place))
            {
                // The place sets the loudness from the fire's own volume
                // times the fade.
                SoundPlace.Loudness(_sound, crackleVolume * t);
                return;
            }

            // Muffled by the interior it sits in, checked a few times a
            // second so the filter is not re-rigged every frame; the
            // volume rides the fade, so it is set every frame regardless.
            if (Time.time >= _nextMuffle)
            {
                _nextMuffle = Time.time + 0.25f;
                _muffle = InteriorZone.MuffleAt(transform.position);

                if (!_sound.TryGetComponent(out AudioLowPassFilter filter))
                    filter = _sound.gameObject.AddComponent<AudioLowPassFilter>();

                // With no muffle the interior cutoff is 22000, as recorded. The lower of it and
                // crackleCutoff wins, so a muffled torch never sounds brighter than set.
                float recorded = _muffle > 0.001f ? InteriorZone.CutoffFor(_muffle) : 22000f;
                filter.enabled = true;
                filter.cutoffFrequency = Mathf.Min(recorded, crackleCutoff);
            }

            // The volume is set every frame because t moves with the fade. It uses the muffle from
            // the last sample.
            _sound.volume = crackleVolume * t * InteriorZone.VolumeFor(_muffle);
        }

        void OnDestroy()
        {
            // The crackle source is removed here so it does not outlive the torch.
            if (_sound != null) Destroy(_sound.gameObject);
        }

        float RainOnIt
        {
            get
            {
                var weather = WeatherSystem.Instance;
                if (weather == null) return 0f;

                float rain = weather.Rain;

                // A roof keeps the fire dry. Without rain the spatial check
                // is skipped.
                if (rain != 0f && InteriorZone.Covers(transform.position))
                    return 0f;

                return rain;
            }
        }

        /// <summary>Put it out: the flame goes, smoke curls up a moment.</summary>
        public void PutOut()
        {
            // A second call does nothing: no new smoke and no sound.
            if (!IsLit) return;

            SetLit(false);
            _soaked = 0f;
            // Three seconds of smoke. LateUpdate divides by the same 3 to taper the rate.
            _smokeUntil = Time.time + 3f;

            if (_smoke != null) _smoke.Emit(10);
            Play(putOutSound, "World/Torch/Out");
        }

        /// <summary>Try to put fire to it: refused, with a few sparks, while
        /// <see cref="InRain"/> is true.</summary>
        public bool TryLight()
        {
            // Already burning counts as success, with no sound or burst.
            if (IsLit) return true;

            // This uses the same line as soaking. Any rain above Drizzle refuses the light, even
            // rain that would take minutes to put it out.
            if (InRain)
            {
                if (_sparks != null) _sparks.Emit(4);
                return false;
            }

            SetLit(true);
            // This clears the wetness and any smoke still trailing from the last time it went out.
            _soaked = 0f;
            _smokeUntil = 0f;

            if (_fire != null) _fire.Emit(12);
            Play(lightSound, "World/Torch/Light");
            return true;
        }

        void Play(AudioResource sound, string set)
        {
            // An assigned clip plays if there is one. Otherwise the named set plays through
            // GameSounds, heard over 8 instead of 15.
            if (sound != null)
                AudioManager.SpawnSound(sound, transform.position, true, 15f,
                    soundVolume, true, 0.9f, 1.1f, 1f, false, true,
                    null, 1f, AudioBus.World);
            else
                GameSounds.At(set, transform.position, soundVolume, 8f, AudioBus.World);
        }

        public void SetLit(bool lit)
        {
            // This is checked before the assignment. Calling with the current state still
            // reapplies the light and particles but raises no event.
            bool changed = IsLit != lit;
            IsLit = lit;

            if (_light != null) _light.enabled = lit;

            if (_fire != null)
            {
                if (lit) _fire.Play();
                else _fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (_sparks != null)
            {
                // Sparks switched off stay stopped even while lit. They are null if they were off
                // at start.
                if (lit && sparks) _sparks.Play();
                else _sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (changed) LitChanged?.Invoke(lit);
        }

        void Build()
        {
            _light = GetComponent<Light2D>();
            // A light already on the object is kept as it is. The Light fields here only shape a
            // light made here.
            if (_light == null)
            {
                _light = gameObject.AddComponent<Light2D>();
                _light.lightType = Light2D.LightType.Point;
                _light.color = lightColor;
                _light.intensity = intensity;
                _light.pointLightOuterRadius = radius;
                _light.pointLightInnerRadius = innerRadius;
                _light.falloffIntensity = 0.6f;
            }

            _height = GetComponent<LightHeight>();
            if (_height == null)
            {
                _height = gameObject.AddComponent<LightHeight>();
                _height.size = 0.15f;
            }

            // Flicker, unless the torch already has its own.
            if (GetComponent<TorchLight>() == null)
            {
                // TorchLight reads the light's radii when it wakes, which happens as it is added,
                // so the light's radius is set above before this.
                var flicker = gameObject.AddComponent<TorchLight>();
                // The flicker swings 15% either way of the intensity, so 1.1 gives 0.935 to 1.265.
                // The radius flicker keeps TorchLight's own defaults.
                flicker.intensityMin = intensity * 0.85f;
                flicker.intensityMax = intensity * 1.15f;
                flicker.flickerSpeed = 0.08f;
            }

            var material = FireMaterial();
            _fire = MakeFire(material);
            // With sparks off at start, _sparks stays null, and turning sparks on later adds none.
            if (sparks) _sparks = MakeSparks(material);
            _smoke = MakeSmoke(material);
            // The crackle starts at full when the torch starts lit, so a torch burning on load
            // does not fade in.
            _crackle = startLit ? 1f : 0f;
        }

        ParticleSystem MakeFire(Material material)
        {
            var system = MakeSystem("Fire", material, sortingOrder + 1);
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * size, 0.1f * size);
            main.maxParticles = 200;

            var emission = system.emission;
            // The rate scales with size but never drops under 45 a second. Size 1.6 gives 72.
            emission.rateOverTime = 45f * Mathf.Max(1f, size);

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.035f * size;

            // Float up.
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            // World-space velocity keeps the flame rising upward however the torch is turned.
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.08f * size, 0.08f * size);
            velocity.y = new ParticleSystem.MinMaxCurve(0.5f * size, 0.9f * size);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var color = system.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(core, 0f),
                    new GradientColorKey(edge, 0.4f),
                    new GradientColorKey(edge * 0.6f, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.9f, 0.5f),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.25f * size;
            noise.frequency = 3f;
            noise.scrollSpeed = 1f;

            system.Play();
            return system;
        }

        ParticleSystem MakeSparks(Material material)
        {
            var system = MakeSystem("Sparks", material, sortingOrder + 2);
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.045f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.7f, 0.25f), edge);
            main.maxParticles = 40;

            var emission = system.emission;
            emission.rateOverTime = 5f;

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.04f * size;

            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.6f * size, 1.4f * size);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var color = system.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.5f;
            noise.frequency = 1.5f;

            system.Play();
            return system;
        }

        ParticleSystem MakeSmoke(Material material)
        {
            var system = MakeSystem("Smoke", material, sortingOrder);
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * size, 0.09f * size);
            main.startColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
            main.maxParticles = 60;

            // Smoke only while the fire is actually going out - zero until
            // PutOut bursts it, so a lit torch doesn't wear a chimney.
            var emission = system.emission;
            emission.rateOverTime = 0f;

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.03f * size;

            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.25f * size, 0.5f * size);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var color = system.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0.8f, 0f),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, 2f));

            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.2f;
            noise.frequency = 1f;

            system.Play();
            return system;
        }

        ParticleSystem MakeSystem(string label, Material material, int order)
        {
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);

            var system = go.AddComponent<ParticleSystem>();
            // Stopped and cleared while it is set up; each Make method
            // plays it when done.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startSpeed = 0f;  // direction comes from velocityOverLifetime
            // World simulation space leaves particles behind when the torch moves, so a swung
            // flame trails.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            // Used until there is a stick to draw over; SortWithStick sets
            // these from it instead, every frame.
            renderer.sortingLayerName = sortingLayer;
            renderer.sortingOrder = order;

            return system;
        }

        /// <summary>Unlit sprite material (Universal Render Pipeline's own,
        /// falling back to the built-in Sprites/Default if that can't be
        /// found) with a plain white texture - the colour gradient carries
        /// the fire's look; the material itself must not tint it.</summary>
        static Material FireMaterial()
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            texture.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
            texture.Apply();

            var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            return new Material(shader) { name = "Fire", mainTexture = texture };
        }
    }
}
