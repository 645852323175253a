using System;
using System.Collections.Generic;
using Audio;
using Core;
using Environment;
using Net;
using Net.Sync;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Audio;
using WorldLight;

namespace World
{
    /// <summary>
    /// The weather as one process, on the host: rolls a new one now and then, eases between
    /// them, and exposes what is happening - the rain, the snow, the fog, how dark a heavy sky
    /// leaves the world, the lightning, and the wind that bends the plants. The rain, the
    /// fog, the flashes and the sound loops for each weather happen here too.
    /// </summary>
    public class WeatherSystem : MonoBehaviour
    {
        /// <summary>Set once Start has run - before that there is nothing to play sound on.</summary>
        private bool _started;

        /// <summary>What the weather can be. The defaults are a plain temperate climate.</summary>
        [Tooltip("What the weather can be. The defaults are a plain temperate climate.")]
        public List<WeatherState> states = Temperate();

        /// <summary>Name of the weather it starts with. Empty = picked by chance.</summary>
        [Tooltip("Name of the weather it starts with. Empty = picked by chance.")]
        public string startWith = "Clear";

        /// <summary>Game hours one weather takes to turn into the next.</summary>
        [Tooltip("Game hours one weather takes to turn into the next.")]
        [Min(0.01f)]
        public float blendHours = 1f;

        /// <summary>How much the rain and wind swell and ease off within a weather, so it never
        /// sits at one flat level.</summary>
        [Tooltip("How much the rain and wind swell and ease off within a weather, so it never " +
                 "sits at one flat level.")]
        [Range(0f, 0.6f)]
        public float variation = 0.3f;

        /// <summary>Game minutes a swell of rain or wind takes to come and go.</summary>
        [Tooltip("Game minutes a swell of rain or wind takes to come and go.")]
        [Min(1f)]
        public float variationMinutes = 20f;

        /// <summary>A jump of more game minutes than this at once - sleeping, a story skip - changes the weather straight to what it would have become, rather than blending.</summary>
        [Tooltip("A jump of more game minutes than this at once - sleeping, a story skip - changes the weather straight to what it would have become, rather than blending.")]
        [Min(1f)]
        public float skipMinutes = 20f;

        /// <summary>How wet the ground is at the start, 0-1. Starting in rain it is at least as wet as the rain is hard.</summary>
        [Tooltip("How wet the ground is at the start, 0-1. Starting in rain it is at least as wet as the rain is hard.")]
        [Range(0f, 1f)]
        public float startGroundWet = 0f;

        /// <summary>How much fog is left under a roof that hides the rain.</summary>
        [Tooltip("How much fog is left under a roof, in an Interior Zone that hides rain.")]
        [Range(0f, 1f)]
        public float fogIndoors = 0f;

        [Header("Rain")]
        [Tooltip("Drops per second at full rain, on a normal sized screen.")]
        public float maxRain = 900f;

        public Color rainColor = new Color(0.72f, 0.78f, 0.9f, 0.55f);

        [Tooltip("How fast drops fall, units a second.")]
        public float rainFallSpeed = 18f;

        [Tooltip("Seconds a drop falls before it lands - the spread is what scatters the splashes.")]
        public Vector2 rainFallTime = new Vector2(0.25f, 0.5f);

        [Tooltip("How long the streak of a falling drop is.")]
        public float rainStreakLength = 0.55f;

        public float rainDropSize = 0.05f;

        [Tooltip("How far the wind blows the rain sideways, at full wind.")]
        public float rainWindPush = 8f;

        [Tooltip("Chance a drop splashes when it lands.")]
        [Range(0f, 1f)]
        public float splashChance = 0.7f;

        public Color splashColor = new Color(0.8f, 0.85f, 0.95f, 0.6f);

        [Tooltip("How wide a splash ring spreads.")]
        public float splashSize = 0.35f;

        [Tooltip("Lit by the day and lightning, so it darkens at night. Off, it always shows at full colour.")]
        public bool rainLit = true;

        [Tooltip("Where the rain draws. Splashes go just under it - they only land on what shows, so they can.")]
        public string rainSortingLayer = "Effects";

        public int rainSortingOrder = 100;

        [Header("Snow")]
        [Tooltip("Off, nothing snows, whatever the weather says.")]
        public bool snowEnabled = true;

        [Tooltip("The first game day snow can come by chance: the story opens in early autumn, when it does not snow in the valley.")]
        public int snowFromDay = 45;

        [Tooltip("Flakes per second at full snow, on a normal sized screen.")]
        public float maxSnow = 350f;

        public Color snowColor = new Color(0.93f, 0.95f, 1f, 1f);

        [Tooltip("How fast flakes fall - far slower than rain.")]
        public float snowFallSpeed = 1.6f;

        [Tooltip("How far the wind carries the flakes sideways, at full wind.")]
        public float snowWindPush = 3f;

        [Header("Ground")]
        [Tooltip("Game minutes of full rain for the open ground to soak through - lighter rain takes longer.")]
        [Min(0.1f)]
        public float groundSoakMinutes = 40f;

        [Tooltip("Game minutes for soaked ground to dry out once the rain stops.")]
        [Min(0.1f)]
        public float groundDryMinutes = 300f;

        [Header("Roof Drips")]
        [Tooltip("Drops a second off each unit of roof edge, at full rain.")]
        [Min(0f)]
        public float roofDripRate = 1.5f;

        [Tooltip("How fast a drip falls, units a second squared.")]
        [Min(0.1f)]
        public float roofDripGravity = 14f;

        [Tooltip("How far the wind carries a falling drip sideways, at full wind.")]
        public float roofDripWind = 0.6f;

        /// <summary>The two weathers it is blending between, how long the blend takes, and
        /// when the next change is due.</summary>
        private WeatherState _from;
        private WeatherState _to;
        private float _blendMinutes;
        private double _changeAt;

        private RainEffect _rain;
        private RoofDrips _drips;
        private WindLitter _litter;
        private SnowFall _snow;

        /// <summary>The outside loop fading out, the one fading in, and the one heard under a roof.</summary>
        private AudioSource _ambienceFrom;
        private AudioSource _ambienceTo;
        private AudioSource _inside;

        /// <summary>How far off the last strike was, 0-1, and which side it was heard on.</summary>
        private float _strikeFar;
        private float _strikePan;

        /// <summary>How loud a weather's outside loop is left in a full wind.</summary>
        private const float WindyQuiet = 0.5f;

        /// <summary>Only shown here, not chosen - a client's weather is the world process's.</summary>
        public static bool Follows => Net.Authority.IsClient;

        /// <summary>Counts every change, lock or release - for watchers of the weather.</summary>
        public int Revision { get; private set; }

        /// <summary>Counts the weather changes.</summary>
        public ushort Turn { get; private set; }

        /// <summary>How far the current blend has come, 0-1.</summary>
        public float Blend => _blend;

        public float BlendMinutes => _blendMinutes;

        /// <summary>The weather it is turning over from.</summary>
        public string FromName => _from != null ? _from.name : null;

        /// <summary>
        /// Follow the world process's weather: how it applies, the weather's name, the one it
        /// was leaving, how long the blend takes and how far it has come. True when it worked.
        /// </summary>
        public bool Follow(WeatherApply how, string weatherName, string fromName,
            float blendMinutes, float progress, bool locked)
        {
            if (!Follows) return false;
            // The lock is followed even when the weather itself is unchanged.
            IsLocked = locked;
            if (how == WeatherApply.Same)
            {
                // A NaN progress keeps this side's own place in the blend.
                if (!float.IsNaN(progress)) _blend = Mathf.Clamp01(progress);
                return true;
            }
            var state = Find(weatherName);
            if (state == null)
            {
                Refuse("Follow " + weatherName, "this game has no such weather - a different version "
                      + "from the world process's?");
                return false;
            }
            // A Join begins at the weather that was being left; anything else at the one
            // that was showing here.
            _from = how != WeatherApply.Join ? Snapshot() : Find(fromName) ?? state;
            _to = state;
            // Kept at least 0.01 so Update's division never hits zero.
            _blendMinutes = Mathf.Max(0.01f, blendMinutes);
            // A zero or negative blend, or no progress given, arrives at once.
            _blend = blendMinutes <= 0f || float.IsNaN(progress) ? 1f : Mathf.Clamp01(progress);
            Turned();
            // Before Start there are no sources yet. Start builds them for whatever weather is set
            // by then.
            if (_started)
            {
                CrossfadeAmbience();
                UpdateAmbience(Mathf.SmoothStep(0f, 1f, _blend));
            }
            WeatherChanged?.Invoke(state);
            return true;
        }

        /// <summary>Re-hear the same weather, without the world process having to say it again.</summary>
        internal void Resettle()
        {
            if (_to == null) return;
            if (_started)
            {
                CrossfadeAmbience();
                UpdateAmbience(1f);
            }
            WeatherChanged?.Invoke(_to);
        }

        /// <summary>Mark the weather as changed now.</summary>
        private void Turned() { Turn++; Revision++; }

        /// <summary>What a missing or unknown weather falls back to - the first of the set.</summary>
        private WeatherState FirstState()
        {
            foreach (var state in states)
                if (state != null) return state;
            return new WeatherState();
        }

        /// <summary>False (and refused once) on a client - there the weather the world process chose is only shown.</summary>
        private bool Writable(string what)
        {
            if (!Follows) return true;
            Refuse(what, "a client's weather follows the world process's");
            return false;
        }

        /// <summary>What has been refused already, so each is logged once.</summary>
        private static readonly HashSet<string> Refusals = new HashSet<string>();

        private void Refuse(string what, string why)
        {
            // Keyed by what was refused. For Follow that includes the weather name, so each
            // unknown name is logged once.
            if (Refusals.Add(what))
                UnityEngine.Debug.Log($"[Weather] {what} refused: {why}.", this);
        }

        /// <summary>The weather as the save wants it: what it is, whether it is locked, when
        /// it next changes, and how wet the ground is.</summary>
        internal JToken Capture() => new JObject
        {
            ["weather"] = _to != null ? _to.name : null,
            ["locked"] = IsLocked,
            ["changeAt"] = Math.Round(_changeAt, 2),
            ["wet"] = Math.Round((double)GroundWet.Level, 3),
        };

        /// <summary>Put one back. The weather is looked up by name - one that is gone keeps
        /// the current one; set directly, not through SetWeather, so nothing blends.</summary>
        internal void Restore(JToken data)
        {
            var state = Find((string)data["weather"]);
            // A name not in the list keeps the current weather. The turn is still counted.
            if (state != null) { _from = state; _to = state; _blend = 1f; }
            IsLocked = (bool?)data["locked"] ?? false;
            // A field missing from the save keeps the current value.
            _changeAt = (double?)data["changeAt"] ?? _changeAt;
            GroundWet.Level = (float?)data["wet"] ?? GroundWet.Level;
            Turned();
        }

        public static WeatherSystem Instance { get; private set; }

        /// <summary>Fires when a new weather is chosen, or heard again.</summary>
        public static event Action<WeatherState> WeatherChanged;

        /// <summary>How bright the lightning is lighting the world right now, 0-1.</summary>
        public float Flash { get; private set; }

        /// <summary>Where the last flash lit the world from.</summary>
        public Vector2 FlashPoint { get; private set; }

        /// <summary>The weather it is, or is turning into.</summary>
        public WeatherState Current => _to;

        public bool IsLocked { get; private set; }

        /// <summary>How hard it is raining right now, 0-1.</summary>
        public float Rain { get; private set; }

        /// <summary>How hard it is snowing right now, 0-1.</summary>
        public float Snow { get; private set; }

        /// <summary>How thick the fog is right now, 0-1.</summary>
        public float Fog { get; private set; }

        /// <summary>How hard the wind blows right now, 0-1.</summary>
        public float Wind { get; private set; }

        /// <summary>How much the weather quiets the other ambience, 0-1.</summary>
        public float AmbienceQuiet => Mathf.Clamp01(Rain * rainQuiets
                                                   + Wind * windQuiets
                                                   + Fog  * fogQuiets);

        /// <summary>How much of the other ambience is left - all of it with no weather.</summary>
        public static float AmbienceLeft => Instance != null ? 1f - Instance.AmbienceQuiet : 1f;

        /// <summary>Statics cleared for play without a domain reload.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clears the statics so one play session does not carry the last session's instance,
            // listeners or logged refusals.
            Instance = null;
            WeatherChanged = null;
            Struck = null;
            Refusals.Clear();
        }

        /// <summary>How bright the weather leaves the world right now, 0-1.</summary>
        public float Light { get; private set; } = 1f;

        /// <summary>What the sky tints the world with right now.</summary>
        public Color Tint { get; private set; } = Color.white;
        private float _blend = 1f;

        /// <summary>One full-screen sprite per FogLayer, each drawn at its own sorting layer.</summary>
        private readonly List<SpriteRenderer> _fogs = new List<SpriteRenderer>();

        /// <summary>The sorting order each of those was given by its FogLayer.</summary>
        private readonly List<int> _fogOrders = new List<int>();

        /// <summary>The sorting layer each of those was put on.</summary>
        private readonly List<string> _fogLayers = new List<string>();

        private float _thunderAt = -1f;
        private float _secondFlashAt = -1f;

        private static readonly int FogStrengthId = Shader.PropertyToID("_FogStrength");

        /// <summary>How hard the plants sway - 1 = as their materials are set.</summary>
        private static readonly int WeatherWindId  = Shader.PropertyToID("_WeatherWind");

        /// <summary>Where a strike came, as an offset from the camera.</summary>
        public static event Action<Vector2> Struck;

        /// <summary>
        /// The wind back to normal as play starts and when this goes away, so a storm's wind
        /// does not outlive its scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void CalmWind()
        {
            // 1 is the plant materials' own sway. Cloth is left with no weather wind.
            Shader.SetGlobalFloat(WeatherWindId, 1f);
            ClothPhysics.WeatherWind = Vector2.zero;
        }

        /// <summary>The wind, out to the plants and to the cloth and hair that follow it.</summary>
        private void UpdateWind()
        {
            // Wind 0.5 with the default sway gives lerp(0.6, 2.5, 0.5) = 1.55, times windStrength.
            float wind = Mathf.Lerp(plantSway.x, plantSway.y, Wind) * windStrength;
            Shader.SetGlobalFloat(WeatherWindId, wind);
            // Full wind 0.9 outdoors gives 0.9 * 12 = 10.8. Fully indoors it is 0.
            float cloth = Wind * clothWind * windStrength * (1f - InteriorZone.Amount);
            // A zero direction falls back to blowing right.
            ClothPhysics.WeatherWind = (windDirection.sqrMagnitude > 0.0001f
                ? windDirection.normalized : Vector2.right) * cloth;
        }

        private void LateUpdate()
        {
            using (Environment.BuildTimes.Time("Weather")) TimedLateUpdate();
        }

        private void TimedLateUpdate()
        {
            if (Core.Headless.Active) return;
            UpdateWind();
            // Only the sideways part of the direction pushes falling rain and snow. Wind pointing
            // left gives a negative push.
            float left = (windDirection.sqrMagnitude > 0.0001f ? windDirection.normalized.x : 1f)
                         * windStrength;
            // The last argument is how much of the rain shows, 0 when a roof fully hides it.
            _rain?.Tick(UnityEngine.Camera.main, Rain, Wind * left, 1f - InteriorZone.RainHidden);
            _drips?.Tick(UnityEngine.Camera.main, Rain, Wind * left, 1f - InteriorZone.RainHidden);
            _snow?.Tick(UnityEngine.Camera.main, Snow, Wind * left, 1f - InteriorZone.RainHidden);
            _litter?.Tick(UnityEngine.Camera.main, Wind * windStrength, windDirection,
                1f - InteriorZone.Amount);
            UpdateFog();
        }

        /// <summary>
        /// How this value bends this moment: a smooth wander about where the weather put it, 0-1.
        /// Each value gets its own seed, so rain and wind ease on their own schedules.
        /// </summary>
        private float Swell(float value, float seed)
        {
            // A weather with none of this value stays at none, so a swell never brings rain to a
            // dry sky.
            if (value <= 0f || variation <= 0f) return value;
            float wander = Mathf.PerlinNoise((float)(Now / variationMinutes) + seed,
                seed * 0.37f + 5.3f) * 2f - 1f;
            // Perlin noise gives roughly 0-1, so wander is roughly -1 to 1. With value 0.65,
            // variation 0.3 and wander 0.5 this gives 0.65 * 1.15 = 0.7475. The clamp keeps a
            // swell from going past 1.
            return Mathf.Clamp01(value * (1f + wander * variation));
        }

        /// <summary>When the next weather is due, from the given time, by how long this one runs.</summary>
        private void ScheduleNext(double from)
        {
            var hours = _to != null ? _to.lastsHours : new Vector2(3f, 8f);
            // lastsHours are converted to minutes, with each end at least 0.1 hours. A (1, 4)
            // range puts the next change 60 to 240 minutes after from.
            _changeAt = from + UnityEngine.Random.Range(Mathf.Max(0.1f, hours.x),
                                            Mathf.Max(0.1f, hours.y)) * 60.0;
        }

        /// <summary>
        /// The weather that comes next - rolled by chance, in season, never the one already
        /// showing if there is any other to show.
        /// </summary>
        private WeatherState Roll(WeatherState avoid)
        {
            float total = 0f;
            foreach (var state in states)
                if (state != null && state != avoid && Season(state)) total += state.chance;

            // No other weather to roll: hold the one showing.
            if (total <= 0f) return avoid ?? (states.Count > 0 ? states[0] : new WeatherState());

            // Weighted pick among the weathers in season, leaving out the one showing. With
            // Temperate showing Clear before snow season, the total is 8.9, so Storm comes about
            // 0.4 / 8.9, or 4.5%, of the time.
            float pick = UnityEngine.Random.value * total;
            foreach (var state in states)
            {
                if (state == null || state == avoid || !Season(state)) continue;
                pick -= state.chance;
                if (pick <= 0f) return state;
            }
            // This is reached only if rounding leaves pick just above zero after the last weather.
            return avoid ?? states[0];
        }

        /// <summary>Snow is out of season until the game day it can first come.</summary>
        private bool Season(WeatherState state)
            => state.snow <= 0f || (WorldClock.Instance != null && !(WorldClock.Instance.Day < snowFromDay));

        /// <summary>Where the sky is, frozen at the values it has just now - so it turns over from wherever it had got to, not from the last rolled weather.</summary>
        private WeatherState Snapshot()
        {
            // With no weather yet, this starts from an empty state.
            if (_to == null) return new WeatherState();
            return new WeatherState
            {
                name = _to.name, rain = Rain, snow = Snow, fog = Fog, light = Light,
                tint = Tint, wind = Wind, lightning = _to.lightning,
                ambience = _to.ambience, ambienceVolume = _to.ambienceVolume,
                insideAmbience = _to.insideAmbience, insideVolume = _to.insideVolume,
            };
        }

        /// <summary>Fade the flash, play what a strike still has to come - the second flicker,
        /// the thunder - and on the host maybe strike, at a chance per game minute.</summary>
        private void Lightning(float minutes, float chance)
        {
            // Fades linearly from full to nothing over flashTime real seconds.
            Flash = Mathf.MoveTowards(Flash, 0f, Time.deltaTime / flashTime);

            // Flicker and thunder times are in real seconds (Time.time), not game minutes, so a
            // fast clock does not hurry the thunder. -1 means none is pending.
            if (_secondFlashAt > 0f && Time.time >= _secondFlashAt)
            {
                _secondFlashAt = -1f;
                Flash = Mathf.Max(Flash, UnityEngine.Random.Range(0.5f, 0.9f) * Mathf.Lerp(1f, 0.6f, _strikeFar));
            }
            if (_thunderAt > 0f && Time.time >= _thunderAt)
            {
                _thunderAt = -1f;
                Rumble(thunderVolume * Mathf.Lerp(1f, 0.7f, _strikeFar), _strikePan);
                // Shaken the way it is heard: softer under a roof.
                Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.Thunder, 1f - InteriorZone.Amount * 0.5f);
            }

            // Clients stop here. They still fade the flash and play the flicker and thunder of
            // strikes sent through StrikeAt.
            if (Follows) return;

            // The chance is per game minute, spread over this tick. With chance 0.06 and a tick of
            // 0.5 minutes, a strike comes at 1 - 0.94^0.5, about 3.0%.
            if (chance <= 0f || minutes <= 0f) return;
            // Whether a strike comes this tick - so the chance is the same however many ticks
            // it is cut into.
            if (UnityEngine.Random.value >= 1f - Mathf.Pow(1f - chance, minutes)) return;
            Strike();
        }

        /// <summary>One, somewhere off-screen.</summary>
        public void Strike()
        {
            if (!Writable("Strike")) return;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // The Max keeps the range valid if strikeDistance.y is set below x.
            float past = UnityEngine.Random.Range(strikeDistance.x, Mathf.Max(strikeDistance.x, strikeDistance.y));
            // Listeners get the offset from the camera, direction * distance. This is what
            // StrikeAt takes back.
            Struck?.Invoke(direction * past);
            Lightened(direction, past);
        }

        /// <summary>A strike at a given offset from the camera - one the host made.</summary>
        public void StrikeAt(Vector2 offset)
        {
            float past = offset.magnitude;
            // A zero offset falls back to striking to the right.
            Lightened(past > 0.0001f ? offset / past : Vector2.right, past);
        }

        /// <summary>Flash in the sky, the crack, and a while later the thunder, from where the strike was.</summary>
        private void Lightened(Vector2 direction, float past)
        {
            PlaceStrike(direction, past);
            // The strike is placed even headless, so FlashPoint and the distance are kept.
            if (Core.Headless.Active) return;

            // A flash is full strength at the near end of strikeDistance and 0.6 at the far end.
            Flash = Mathf.Lerp(1f, 0.6f, _strikeFar);
            Heard(lightningSound, lightningVolume * Mathf.Lerp(1f, 0.5f, _strikeFar), _strikePan);
            // A strike halfway out, with _strikeFar 0.5, rumbles after lerp(0.4, 2.5, 0.5) = 1.45
            // s, scattered to about 1.23-1.67 s.
            _thunderAt = Time.time + Mathf.Lerp(thunderDelay.x, thunderDelay.y, _strikeFar)
                                   * UnityEngine.Random.Range(0.85f, 1.15f);
            if (UnityEngine.Random.value < doubleFlashChance)
                _secondFlashAt = Time.time + UnityEngine.Random.Range(0.08f, 0.2f);
        }

        /// <summary>A flash lit from a given point at a given strength, with no thunder of its own.</summary>
        public void Bolt(Vector2 at, float strength)
        {
            FlashPoint = at;
            // This resets _strikeFar, so a second flicker or thunder still pending from an earlier
            // strike plays as if it were near.
            _strikeFar = 0f;
            Flash = Mathf.Max(Flash, Mathf.Clamp01(strength));
        }

        /// <summary>Where the flash lights from - past the edge of the view, along the strike's
        /// direction - how far off it was, 0-1, and which side it is heard on.</summary>
        private void PlaceStrike(Vector2 direction, float past)
        {
            var camera = UnityEngine.Camera.main;
            var centre = camera != null ? (Vector2)camera.transform.position : Vector2.zero;
            // Half the diagonal of an orthographic view. Size 5 at aspect 16/9 gives about 10.2.
            // Without a camera, or with a perspective one, 10 is used.
            float reach = camera != null && camera.orthographic
                ? new Vector2(camera.orthographicSize * camera.aspect,
                              camera.orthographicSize).magnitude
                : 10f;

            FlashPoint = centre + direction * (reach + past);
            // The result is clamped to 0-1. A distance of 11.5 with (3, 20) gives 0.5.
            _strikeFar = Mathf.InverseLerp(strikeDistance.x, strikeDistance.y, past);
            // Pans at most 0.6 to either side, by how far left or right the strike was.
            _strikePan = direction.x * 0.6f;
        }

        /// <summary>A sound that is `volume` loud at the listener, quieter and muffled under a roof.</summary>
        private static void Heard(AudioResource sound, float volume, float pan)
        {
            if (sound == null) return;
            float amount = InteriorZone.Amount;
            var source = AudioManager.SpawnSound2D(sound, volume * InteriorZone.VolumeFor(amount),
                true, 0.9f, 1.1f, 1f, false, AudioBus.Ambience);
            InteriorZone.Muffle(source, amount);
            if (source != null) source.panStereo = pan;
        }

        /// <summary>The thunder - from the sound sets, inside or outside, or the fallback clip.</summary>
        private void Rumble(float volume, float pan)
        {
            // Over half under a roof, the inside set is used. A sound-set clip plays at the volume
            // given, without the roof scaling or muffling that the fallback gets through Heard.
            var clip = SoundSets.Pick(InteriorZone.Amount > 0.5f ? "Weather/Thunder/Inside"
                                                               : "Weather/Thunder/Outside");
            if (clip == null)
            {
                Heard(thunder, volume, pan);
                return;
            }
            var source = AudioManager.SpawnSound2D(clip, volume,
                true, 0.9f, 1.1f, 1f, false, AudioBus.Ambience);
            if (source != null) source.panStereo = pan;
        }

        /// <summary>A white sprite per fog layer, under this object, hidden until there is fog.</summary>
        private void BuildFog()
        {
            // A 4x4 white texture at 4 pixels per unit makes a 1 unit sprite, so the localScale
            // set in UpdateFog is its size in world units.
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
            texture.SetPixels(pixels);
            texture.Apply();
            var sprite = UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f),
                new Vector2(0.5f, 0.5f), 4f);
            foreach (var layer in fogLayers)
            {
                // A layer without a material adds nothing to any of the three lists, so they stay
                // index-aligned with _fogs.
                if (layer == null || layer.material == null) continue;
                var holder = new GameObject("Fog (" + layer.sortingLayer + ")");
                holder.transform.SetParent(transform, false);
                var renderer = holder.AddComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                renderer.material = layer.material;
                renderer.sortingLayerName = layer.sortingLayer;
                renderer.sortingOrder = layer.sortingOrder;
                renderer.enabled = false;
                _fogs.Add(renderer);
                _fogOrders.Add(layer.sortingOrder);
                // This stores the layer name as the renderer resolved it. UpdateFog compares it
                // against the lighting's layer.
                _fogLayers.Add(renderer.sortingLayerName);
            }
        }

        /// <summary>Sized to just past the view each frame, centred on the camera, at the fog's strength.</summary>
        private void UpdateFog()
        {
            var camera = UnityEngine.Camera.main;
            if (_fogs.Count == 0 || camera == null) return;
            float indoors = InteriorZone.RainHidden;
            // Fully under a roof, the fog falls to fogIndoors of its strength. With the default 0,
            // it is gone.
            float strength = Fog * fogStrength * Mathf.Lerp(1f, fogIndoors, indoors);
            // Adds one unit of margin on each side. Size 5 at aspect 1.6 gives 12 tall by 21.2
            // wide.
            float tall = camera.orthographicSize * 2f + 2f;
            var scale = new Vector3(tall * camera.aspect + 2f, tall, 1f);
            var at = camera.transform.position;

            var active = WorldLight.WorldLighting.Instance;

            for (int i = 0; i < _fogs.Count; i++)
            {
                var fog = _fogs[i];
                // Hidden every frame the fog is too faint to see.
                fog.enabled = strength > 0.001f;
                if (!fog.enabled) continue;

                // On the lighting's own sorting layer the fog stays below the lighting's order.
                var matched = active != null && active.isActiveAndEnabled
                              && _fogLayers[i] == active.sortingLayer;
                // Worked out each frame, since the lighting may be enabled or moved between
                // frames.
                fog.sortingOrder = matched
                    ? Mathf.Min(_fogOrders[i], active.sortingOrder - 1) : _fogOrders[i];
                fog.transform.SetPositionAndRotation(new Vector3(at.x, at.y, 0f), Quaternion.identity);
                fog.transform.localScale = scale;
                fog.material.SetFloat(FogStrengthId, strength);
            }
        }

        /// <summary>A weather's outside loop, silent until UpdateAmbience turns it up.</summary>
        private AudioSource MakeAmbience(WeatherState state)
        {
            if (state == null) return null;
            return MakeSource(Outside(state), "Weather Sound (" + state.name + ")", false);
        }

        /// <summary>What a weather sounds like outside - a loop from the resources, or its own.</summary>
        private static AudioResource Outside(WeatherState state)
            => Loop(state, "Outside") ?? state.ambience;

        /// <summary>How loud a weather's outside loop is - quieter in a strong wind.</summary>
        private static float Loudness(WeatherState state)
            => state.ambienceVolume * Mathf.Lerp(1f, WindyQuiet, state.wind);

        /// <summary>What a weather sounds like under a roof - a loop from the resources, or its own.</summary>
        private static AudioResource Inside(WeatherState state)
            => Loop(state, "Roof") ?? Loop(state, "Inside") ?? state.insideAmbience;

        private static AudioClip Loop(WeatherState state, string side)
        {
            var clip = Modding.ModResources.Load<AudioClip>("Weather/" + state.name + "/" + side);
            // Unity's overloaded null check turns a missing or destroyed clip into a real null
            // here, so the ?? in Outside and Inside falls through to the next choice instead of
            // keeping a dead object.
            return clip != null ? clip : null;
        }

        /// <summary>A looping, silent, unpositioned source under this object.</summary>
        private AudioSource MakeSource(AudioResource resource, string label, bool inside = false)
        {
            if (resource == null) return null;
            var holder = new GameObject(label);
            holder.transform.SetParent(transform, false);
            var source = holder.AddComponent<AudioSource>();
            AudioMix.Route(source, inside ? AudioBus.Ambience : AudioBus.AmbienceOutdoor);
            source.resource = resource;
            source.loop = true;
            source.spatialBlend = 0f;
            source.volume = 0f;
            source.Play();
            return source;
        }

        /// <summary>Swap the loops for the weather it is turning into: the inside one at once,
        /// the outside one fading over from the old.</summary>
        private void CrossfadeAmbience()
        {
            if (Core.Headless.Active) return;
            var indoors = Inside(_to);
            // The inside loop is kept playing if the new weather uses the same one, and only
            // rebuilt when it differs.
            if (_inside != null && _inside.resource != indoors)
            {
                Destroy(_inside.gameObject);
                _inside = null;
            }
            if (_inside == null)
                _inside = MakeSource(indoors, "Weather Indoors (" + _to.name + ")", inside: true);

            // A loop still fading from an earlier change is cut off at once.
            if (_ambienceFrom != null) Destroy(_ambienceFrom.gameObject);
            // If the weather sounds the same outside, the loop just carries on, with nothing to
            // fade from.
            if (_ambienceTo != null && _ambienceTo.resource == Outside(_to))
            {
                _ambienceFrom = null;
                return;
            }
            _ambienceFrom = _ambienceTo;
            _ambienceTo = MakeAmbience(_to);
        }

        /// <summary>The loops' volumes at this point of the blend. With an inside loop the
        /// outside one fades under a roof; without one it is muffled instead.</summary>
        private void UpdateAmbience(float t)
        {
            if (Core.Headless.Active) return;
            float amount = InteriorZone.Amount;
            bool hasInside = _inside != null;
            // With an inside loop, the outside fades linearly under a roof. Without one, it keeps
            // the roof volume and is muffled by the interior amount.
            float outside = hasInside ? 1f - amount : InteriorZone.VolumeFor(amount);
            float muffle = hasInside ? 0f : amount;

            if (_inside != null)
                _inside.volume = _to.insideVolume * amount * (_ambienceFrom != null ? t : 1f);

            if (_ambienceTo != null)
            {
                _ambienceTo.volume = Loudness(_to) * outside * (_ambienceFrom != null ? t : 1f);
                InteriorZone.Muffle(_ambienceTo, muffle);
            }

            if (_ambienceFrom == null) return;
            // For a snapshot, this uses the wind the sky had when the change began.
            _ambienceFrom.volume = Loudness(_from) * outside * (1f - t);
            InteriorZone.Muffle(_ambienceFrom, muffle);
            // Once the blend is done, the old loop is destroyed and the new one plays alone.
            if (t >= 1f)
            {
                Destroy(_ambienceFrom.gameObject);
                _ambienceFrom = null;
            }
        }

        /// <summary>A plain temperate climate.</summary>
        public static List<WeatherState> Temperate() => new List<WeatherState>
        {
            new WeatherState { name = "Clear", chance = 4f, lastsHours = new Vector2(4f, 10f) },
            new WeatherState { name = "Cloudy", chance = 3f, lastsHours = new Vector2(3f, 8f),
                light = 0.85f, tint = new Color(0.93f, 0.95f, 1f), wind = 0.15f },
            new WeatherState { name = "Overcast", chance = 2f, lastsHours = new Vector2(2f, 6f),
                light = 0.7f, tint = new Color(0.86f, 0.89f, 0.95f), wind = 0.25f },
            new WeatherState { name = "Drizzle", chance = 1.5f, lastsHours = new Vector2(1f, 4f),
                rain = 0.25f, light = 0.72f, tint = new Color(0.85f, 0.88f, 0.95f), wind = 0.15f },
            new WeatherState { name = "Rain", chance = 1.2f, lastsHours = new Vector2(1f, 4f),
                rain = 0.65f, fog = 0.1f, light = 0.6f, tint = new Color(0.8f, 0.85f, 0.95f),
                wind = 0.35f },
            new WeatherState { name = "Storm", chance = 0.4f, lastsHours = new Vector2(1f, 2.5f),
                rain = 1f, fog = 0.15f, light = 0.45f, tint = new Color(0.72f, 0.78f, 0.92f),
                wind = 0.9f, lightning = 0.06f },
            new WeatherState { name = "Fog", chance = 0.8f, lastsHours = new Vector2(1f, 4f),
                fog = 0.75f, light = 0.8f, tint = new Color(0.9f, 0.92f, 0.95f) },
            new WeatherState { name = "Snow", chance = 0.6f, lastsHours = new Vector2(2f, 6f),
                snow = 0.6f, fog = 0.15f, light = 0.8f, tint = new Color(0.9f, 0.93f, 1f),
                wind = 0.15f },
            new WeatherState { name = "Blizzard", chance = 0.2f, lastsHours = new Vector2(1f, 3f),
                snow = 1f, fog = 0.4f, light = 0.62f, tint = new Color(0.84f, 0.89f, 1f),
                wind = 0.85f },
        };

        /// <summary>The fog, drawn in layers, each with a fog material whose strength the weather sets.</summary>
        [Header("Fog")]
        [Tooltip("The fog, drawn in layers - one over the world, one over the roofs, one over " +
                 "the effects. Each takes a fog material; the weather sets its strength.")]
        public List<FogLayer> fogLayers = new List<FogLayer>();

        /// <summary>Scales every layer's strength - the weather's fog 1 is this much.</summary>
        [Tooltip("Scales every layer's strength - the weather's fog 1 is this much.")]
        [Min(0f)]
        public float fogStrength = 1f;

        /// <summary>Turns all the wind up or down.</summary>
        [Header("Wind")]
        [Tooltip("Turns all the wind up or down - plants swaying, cloth and hair blowing.")]
        [Range(0f, 3f)]
        public float windStrength = 1f;

        /// <summary>Which way the wind blows. Rain leans the same way.</summary>
        [Tooltip("Which way the wind blows. Rain leans the same way.")]
        public Vector2 windDirection = Vector2.right;

        /// <summary>How much plants sway with no wind, and in a full storm - 1 is how their materials are set.</summary>
        [Tooltip("How much plants sway with no wind, and in a full storm - 1 is how their " +
                 "materials are set.")]
        public Vector2 plantSway = new Vector2(0.6f, 2.5f);

        /// <summary>How hard a full storm pushes cloth and hair. Indoors it goes still.</summary>
        [Tooltip("How hard a full storm pushes cloth and hair. Indoors it goes still.")]
        public float clothWind = 12f;

        /// <summary>How much full rain quiets the Audio Zones.</summary>
        [Header("Quieting")]
        [Tooltip("How much full rain quiets the Audio Zones - birds, crickets, the town. " +
                 "0.6 = down to 40%.")]
        [Range(0f, 1f)]
        public float rainQuiets = 0.6f;

        /// <summary>How much full wind quiets them, on top.</summary>
        [Tooltip("How much full wind quiets them, on top.")]
        [Range(0f, 1f)]
        public float windQuiets = 0.2f;

        /// <summary>How much thick fog quiets them, on top.</summary>
        [Tooltip("How much thick fog quiets them, on top.")]
        [Range(0f, 1f)]
        public float fogQuiets = 0.15f;

        /// <summary>The crack, heard the moment it flashes.</summary>
        [Header("Lightning")]
        [Tooltip("The crack, heard the moment it flashes.")]
        public AudioResource lightningSound;

        /// <summary>The rumble that follows, when the sound sets have none.</summary>
        [Tooltip("The rumble that follows, when Resources/Weather/Thunder has none.")]
        public AudioResource thunder;

        /// <summary>The flash's and the thunder's loudness, 0-1 each.</summary>
        [Range(0f, 1f)]
        public float lightningVolume = 0.7f;

        [Range(0f, 1f)]
        public float thunderVolume = 0.8f;

        /// <summary>Seconds between the flash and the thunder - further strikes take longer.</summary>
        [Tooltip("Seconds between the flash and the thunder - further strikes take longer.")]
        public Vector2 thunderDelay = new Vector2(0.4f, 2.5f);

        /// <summary>Seconds a flash takes to fade.</summary>
        [Tooltip("Seconds a flash takes to fade.")]
        [Min(0.02f)]
        public float flashTime = 0.3f;

        /// <summary>Chance a flash flickers a second time straight after.</summary>
        [Tooltip("Chance a flash flickers a second time straight after.")]
        [Range(0f, 1f)]
        public float doubleFlashChance = 0.4f;

        /// <summary>How far past the edge of the screen it strikes, picked between these. Further is fainter and the thunder comes later.</summary>
        [Tooltip("How far past the edge of the screen it strikes, picked between these. " +
                 "Further is fainter and the thunder comes later.")]
        public Vector2 strikeDistance = new Vector2(3f, 20f);

        /// <summary>How high up the flash lights the world from - lower throws longer shadows.</summary>
        [Tooltip("How high up the flash lights the world from - lower throws longer shadows.")]
        [Min(1f)]
        public float strikeHeight = 14f;

        private void Awake()
        {
            // The last one awoken becomes Instance.
            Instance = this;
            // Under Follows the weather is the world process's alone to choose - this one
            // starts from the first state and follows what it is sent.
            var first = Find(startWith) ?? (Follows ? FirstState() : Roll(null));
            _from = first;
            _to = first;
            _blend = 1f;
            // Only the host times its own changes. A client waits for Follow.
            if (!Follows) ScheduleNext(Now);
            // Starting in Rain (0.65) with startGroundWet 0, the ground starts at 0.65.
            GroundWet.Level = Mathf.Max(startGroundWet, first.rain);
        }

        /// <summary>
        /// Listens to the clock only while enabled.
        /// </summary>
        private void OnEnable() => WorldClock.Advanced += OnClockAdvanced;
        private void OnDisable() => WorldClock.Advanced -= OnClockAdvanced;

        /// <summary>A long jump of the clock - sleep, a skip - comes up in the weather it would
        /// have become, with the ground as wet as it would be, rather than blending through it.</summary>
        private void OnClockAdvanced(double from, double to)
        {
            // A client's weather and ground come from the world process, so a clock jump here
            // changes nothing.
            if (Follows) return;
            // A jump made by fast-forwarding is not skipped. It blends through Update as usual.
            if (to - from >= skipMinutes
                && (WorldClock.Instance == null || !WorldClock.Instance.IsFastForwarding)
                && _to != null)
            {
                if (!IsLocked)
                {
                    int guard = 1000;
                    // Each next change is scheduled from the previous due time, not from now, so
                    // the spans chain across the whole jump. An 8 hour sleep through weathers
                    // lasting 1 to 4 hours rolls about 2 to 8 times. The guard stops the loop
                    // after 1000 rolls.
                    while (_changeAt <= to && guard-- > 0) { _to = Roll(_to); ScheduleNext(_changeAt); }
                }
                // The ground soaks or dries for the whole jump at the rain of the weather it ends
                // in, not of the weathers passed through.
                GroundWet.Tick(_to.rain, (float)(to - from), groundSoakMinutes, groundDryMinutes);
                _from = _to;
                _blend = 1f;
                Turned();
                CrossfadeAmbience();
                UpdateAmbience(1f);
                WeatherChanged?.Invoke(_to);
            }
        }

        private void OnDestroy()
        {
            // Only the live instance clears itself and calms the wind. A replaced one leaves the
            // newer one alone.
            if (Instance == this)
            {
                Instance = null;
                CalmWind();
            }
        }

        private void Start()
        {
            // Set even headless, so Follow's sound calls run and return early there.
            _started = true;
            // Headless, nothing is drawn or heard.
            if (Core.Headless.Active) return;
            _rain = new RainEffect(this, transform);
            _drips = new RoofDrips(this, transform);
            _litter = new WindLitter(this, transform);
            _snow = new SnowFall(this, transform);
            BuildFog();
            _ambienceTo = MakeAmbience(_to);
            // Built directly, since Start has no old weather to fade from.
            _inside = MakeSource(Inside(_to), "Weather Indoors (" + _to.name + ")", inside: true);
            gameObject.AddComponent<Audio.WeatherNear>();
        }

        /// <summary>
        /// Which weather a name is - matched without case. Empty or unknown is none.
        /// </summary>
        public WeatherState Find(string weatherName)
        {
            // The first match wins when two names differ only in case.
            if (string.IsNullOrEmpty(weatherName)) return null;
            foreach (var state in states)
                if (state != null && string.Equals(state.name, weatherName,
                        StringComparison.OrdinalIgnoreCase))
                    return state;
            return null;
        }

        /// <summary>
        /// Turn to a named weather over blendMinutes - the usual blend when negative, at once
        /// when zero. Locked, it stays until Release.
        /// </summary>
        public void SetWeather(string weatherName,
            float blendMinutes = -1f, bool lockIt = false)
        {
            if (!Writable("SetWeather")) return;
            var state = Find(weatherName);
            if (state == null)
            {
                UnityEngine.Debug.LogWarning($"[Weather] no weather called '{weatherName}'.", this);
                return;
            }
            // Set before Begin, so a locked weather is never given a next change.
            IsLocked = lockIt;
            // A negative blend uses blendHours. At 1 hour that is 60 minutes.
            Begin(state, blendMinutes >= 0f ? blendMinutes : blendHours * 60f);
        }

        /// <summary>
        /// Let the weather roll again on its own, from where it is.
        /// </summary>
        public void Release()
        {
            if (!Writable("Release")) return;
            IsLocked = false;
            // Schedules from now, so the weather showing gets a full new span of its own.
            ScheduleNext(Now);
            // Counts as a revision but not a turn, since the weather itself is unchanged.
            Revision++;
        }

        /// <summary>Start turning over to another weather, from wherever the sky is now.</summary>
        private void Begin(WeatherState next, float blendMinutes)
        {
            if (next == null) return;
            // Taken before _to changes, so the blend starts from the sky as it looks now.
            _from = Snapshot();
            _to = next;
            // A zero blend lands at once, yet _blendMinutes is still kept at least 0.01.
            _blend = blendMinutes <= 0f ? 1f : 0f;
            _blendMinutes = Mathf.Max(0.01f, blendMinutes);
            // Locked, the old due time is left alone.
            if (!IsLocked) ScheduleNext(Now);
            Turned();
            CrossfadeAmbience();
            WeatherChanged?.Invoke(next);
        }

        /// <summary>Game minutes when there is a clock, real seconds when there is not.</summary>
        private static double Now => WorldClock.Instance != null
            ? WorldClock.Instance.TotalMinutes
            : Time.time;

        /// <summary>Game minutes since the last frame, or real seconds without a clock.</summary>
        private static float DeltaMinutes => WorldClock.Instance != null
            ? WorldClock.Instance.DeltaMinutes
            : Time.deltaTime;

        private void Update()
        {
            float dt = DeltaMinutes;
            // Only the host rolls, and only while unlocked.
            if (!IsLocked && !Follows && Now >= _changeAt)
                Begin(Roll(_to), blendHours * 60f);

            // The blend advances by game minutes over blend minutes. A 60 minute blend at 0.5 game
            // minutes a frame takes 120 frames. _blendMinutes is never below 0.01, so this never
            // divides by zero.
            if (_blend < 1f) _blend = Mathf.Min(1f, _blend + dt / _blendMinutes);
            // Eases both ends of the blend. A _blend of 0.25 gives t = 0.15625.
            float t = Mathf.SmoothStep(0f, 1f, _blend);

            // The rain, snow and wind swell and ease off inside the weather.
            Rain = Swell(Mathf.Lerp(_from.rain, _to.rain, t), 0f);
            // Each value has its own seed so the swells do not rise together. Snow switched off
            // forces snow to 0 whatever the weather says.
            Snow = snowEnabled ? Swell(Mathf.Lerp(_from.snow, _to.snow, t), 53.3f) : 0f;
            Fog  = Mathf.Lerp(_from.fog,  _to.fog,  t);
            Light = Mathf.Lerp(_from.light, _to.light, t);
            Tint = Color.Lerp(_from.tint, _to.tint, t);
            Wind = Swell(Mathf.Lerp(_from.wind, _to.wind, t), 37.1f);

            // The lightning chance blends with the weather, per game minute of this frame.
            Lightning(dt, Mathf.Lerp(_from.lightning, _to.lightning, t));

            // The ground follows the swelled rain, not the weather's flat level.
            GroundWet.Tick(Rain, dt, groundSoakMinutes, groundDryMinutes);
            UpdateAmbience(t);
        }

    }
}
