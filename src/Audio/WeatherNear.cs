using Audio;
using Core;
using Environment;
using Player;
using UnityEngine;
using World;

namespace Audio
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// The weather as the things around the player make of it.
    /// Every source here is one the world already has — a shelter, a thicket, water, a building, a forest —
    ///     and nothing is put down for the sound: what is heard and how strongly is worked out where the
    ///     player is, a couple of times a second, from those things; the weather itself is read from
    ///     WeatherSystem, and this is only its voice.
    /// </summary>
    public class WeatherNear : MonoBehaviour
    {
        // The wind comes in four strengths: calm, light, strong, storm — its own loop at its own
        //     strength, each one at its loudest near the strength it is for.
        private readonly AudioSource[] _wind = new AudioSource[4];
        /// <summary>
        /// Each rung fades out over WindSpread either side of its strength: at wind 0.5 the light
        /// rung plays at 0.5, the strong at 0.67, and calm and storm at 0.
        /// </summary>
        private static readonly float[] WindAt = { 0.10f, 0.35f, 0.60f, 0.88f };
        private static readonly float[] WindLoud = { 0.30f, 0.40f, 0.48f, 0.55f };

        private const float WindSpread = 0.3f;

        private AudioSource _creak;
        private AudioSource _leaves;
        private AudioSource _eaves;

        private const float TreeReach = 9f;
        private const float OneTree = 0.3f;

        private const float EavesReach = 6f;

        /// <summary>The wind over a field of crop, one loop for each strength of wind</summary>
        private readonly AudioSource[] _field = new AudioSource[3];
        private AudioSource _walls;

        private static readonly float[] FieldAt = { 0.12f, 0.45f, 0.80f };
        private static readonly float[] FieldLoud = { 0.35f, 0.45f, 0.55f };

        /// <summary>What is running near — a stream and a river, each its own loop, mixed by <see cref="Water"/></summary>
        private AudioSource _stream;
        private AudioSource _river;

        /// <summary>Inside a house built of timber, for the wind in its walls</summary>
        private AudioSource _house;

        private const float WaterReach = 14f;
        private readonly System.Collections.Generic.List<AudioSource> _starting = new System.Collections.Generic.List<AudioSource>();

        private void Start()
        {
            if (Headless.Active) { Destroy(this); return; }

            for (int rung = 0; rung < _wind.Length; rung++)
                _wind[rung] = Loop($"Weather/Trees/Wind{rung + 1}", AudioBus.Ambience);
            _creak = Loop("Weather/Trees/Creak", AudioBus.Ambience);
            _leaves = Loop("Weather/Trees/Rain", AudioBus.Ambience);
            _eaves = Loop("Weather/Eaves", AudioBus.Ambience);

            for (int rung = 0; rung < _field.Length; rung++)
                _field[rung] = Loop($"Weather/Field/Wind{rung + 1}", AudioBus.Ambience);
            _walls = Loop("Weather/Walls/Wind", AudioBus.Ambience);

            _stream = Loop("Weather/Water/Stream", AudioBus.Ambience);
            _river = Loop("Weather/Water/River", AudioBus.Ambience);

            _house = Loop("Weather/Trees/House", AudioBus.World);
        }

        private AudioSource Loop(string path, AudioBus bus = AudioBus.Ambience)
        {
            AudioClip clip = Modding.ModResources.Load<AudioClip>(path);
            // A missing clip leaves its slot null, and every use of a slot checks for that.
            if (clip == null) return null;

            GameObject child = new GameObject($"Weather Near ({path.Substring(path.LastIndexOf('/') + 1)})");
            child.transform.SetParent(transform, false);
            AudioSource source = child.AddComponent<AudioSource>();
            AudioMix.Route(source, bus);
            source.clip = clip;
            source.loop = true;
            source.spatialBlend = 0f;
            // Silent until Update sets its level, so nothing is heard before the first volumes are
            // worked out.
            source.volume = 0f;
            // 2D with doppler still on pitches anything off the listener that is playing, and these are not
            //     sources in the world at all
            source.dopplerLevel = 0f;

            clip.LoadAudioData();
            _starting.Add(source);
            return source;
        }

        /// <summary>
        /// A loop that has not loaded when its audio source is made is not played: watch until it is there,
        ///     and only then play it from a random point.
        ///
        /// <para/> Stops watching once its decoding has failed, so one bad file does not cost the rest of the frames.
        /// </summary>
        private void Started()
        {
            // Walked backwards, so removing one does not skip the next.
            for (int pick = _starting.Count - 1; pick >= 0; pick--)
            {
                AudioSource source = _starting[pick];
                if (source == null || source.clip == null) { _starting.RemoveAt(pick); continue; }
                AudioDataLoadState read = source.clip.loadState;
                if (read == AudioDataLoadState.Loading) continue;
                if (read == AudioDataLoadState.Unloaded) { source.clip.LoadAudioData(); continue; } // none was under way — start it
                // A failed load falls through to here and is removed without playing.
                _starting.RemoveAt(pick);

                if (read == AudioDataLoadState.Loaded)
                {
                    source.Play();
                    // Each starts at a random point within its first 90%, so the loops do not
                    // begin in step.
                    source.time = UnityEngine.Random.value * source.clip.length * 0.9f;
                }
            }
        }

        private void Update()
        {
            // Run before the weather check, so loops still start when there is no WeatherSystem
            // yet.
            if (_starting.Count > 0) Started();

            WeatherSystem system = WeatherSystem.Instance;
            if (system == null) { return; }

            Vector2 at = Listener();

            // the things around the player change slowly, a lot of things to look at — the rest eases off them
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.5f;
                // Cover is worked out before LookRound because the crop level there uses the new
                // cover.
                _cover = Cover(at);
                _eavesNear = Eaves(at);
                LookRound(at);
            }

            float easing = Time.deltaTime;
            // At 0.4 a second a change from no cover to full takes 2.5 seconds.
            _coverHeard = Mathf.MoveTowards(_coverHeard, _cover, easing * 0.4f);
            _eavesHeard = Mathf.MoveTowards(_eavesHeard, _eavesNear, easing * 0.6f);

            float indoors = InteriorZone.Amount;

            float wind = Mathf.Clamp01(system.Wind * system.windStrength);
            // About 0.7 to 1.25, from two noises at different rates and offsets so their swells do
            // not line up.
            float gust = 0.7f
                       + 0.3f * Mathf.PerlinNoise(Time.time * 0.11f, 1.7f)
                       + 0.25f * Mathf.PerlinNoise(Time.time * 0.37f, 8.3f);

            for (int rung = 0; rung < _wind.Length; rung++)
            {
                if (_wind[rung] == null) continue;
                float nearest = Mathf.Clamp01(1f - Mathf.Abs(wind - WindAt[rung]) / WindSpread);
                // The storm rung stays full above its own strength, so the strongest wind does not
                // fade out again.
                if (rung == _wind.Length - 1 && wind > WindAt[rung]) nearest = 1f;
                // Fully indoors the wind keeps 60% of its level.
                _wind[rung].volume = 0.75f * _coverHeard * nearest * WindLoud[rung] * gust
                                               * Mathf.Lerp(1f, 0.6f, indoors);
            }

            if (_creak != null)
            {
                // the timber groans only once the wind is strong
                float strain = Mathf.InverseLerp(0.5f, 0.9f, wind);
                // This factor runs from about 0.5 to 1, so the creak swells with the gusts.
                _creak.volume = 0.55f * _coverHeard * strain * Mathf.Clamp01(gust - 0.2f) * Mathf.Lerp(1f, 0.6f, indoors);
            }

            float open = 1f - indoors;
            // The square root makes light rain heard early: rain of 0.25 plays at half.
            if (_leaves != null) _leaves.volume = 0.8f * _coverHeard * Mathf.Sqrt(system.Rain) * open;
            if (_eaves != null) _eaves.volume = 0.5f * _eavesHeard * Mathf.Sqrt(system.Rain) * open;

            _cropHeard = Mathf.MoveTowards(_cropHeard, _crop, easing * 0.4f);
            _cornerHeard = Mathf.MoveTowards(_cornerHeard, _corner, easing * 0.5f);
            _waterHeard = Mathf.MoveTowards(_waterHeard, _water, easing * 0.3f);
            _runningHeard = Mathf.MoveTowards(_runningHeard, _running, easing * 0.3f);

            Field(wind, gust, indoors);
            Walls(wind, gust, open);
            Water(indoors);
            House(system, wind, gust, indoors);
        }

        /// <summary>A field of crop bends with the wind round the player, each loop at the wind it is for</summary>
        private void Field(float wind, float gust, float indoors)
        {
            for (int rung = 0; rung < _field.Length; rung++)
            {
                if (_field[rung] == null) continue;
                float nearest = Mathf.Clamp01(1f - Mathf.Abs(wind - FieldAt[rung]) / 0.35f);
                if (rung == _field.Length - 1 && wind > FieldAt[rung]) nearest = 1f;
                // The crop's wind gives way as trees close in, so the two are not heard at once at
                // full strength.
                _field[rung].volume = 0.65f * _cropHeard * (1f - _coverHeard) * nearest * FieldLoud[rung] * gust
                                                 * Mathf.Lerp(1f, 0.5f, indoors);
            }
        }

        /// <summary>Wind round the corner of a building, heard at the edge of a shelter</summary>
        private void Walls(float wind, float gust, float outside)
        {
            // The building corner wakes at wind 0.25 and swells steeply: at wind 0.625 it is at
            // about 0.38.
            if (_walls != null) _walls.volume = 0.6f * _cornerHeard * Mathf.Pow(Mathf.InverseLerp(0.25f, 1f, wind), 1.4f) * gust * outside;
        }

        /// <summary>
        /// Running water near the player: the river loudest where the flow is strong, the stream where it is gentle.
        /// </summary>
        private void Water(float indoors)
        {
            float shore = _waterHeard * Mathf.Lerp(1f, 0.25f, indoors);
            if (_river != null) _river.volume = 0.7f * shore * _runningHeard;
            // The stream is loudest when the flow is 0.4; at no flow it plays at about 0.55 and at
            // full flow at about 0.33, never under 0.3 while near water.
            if (_stream != null) _stream.volume = 0.55f * shore * Mathf.Lerp(0.3f, 1f, 1f - Mathf.Abs(_runningHeard - 0.4f) * 1.6f);
        }

        /// <summary>A building of timber is heard in strong wind, and one with a leaky roof is heard dripping when there is rain</summary>
        private void House(WeatherSystem weather, float wind, float gust, float indoors)
        {
            if (_house != null) _house.volume = _timber ? 0.6f * indoors * Mathf.InverseLerp(0.45f, 0.95f, wind) * Mathf.Clamp01(gust) : 0f;

            // Drips only fall well inside, 0.8 or more, and in rain of 0.55 or more.
            if (!_leaky || indoors < 0.8f || weather.Rain < 0.55f || Time.time < _nextDrip) return;

            float soak = Mathf.InverseLerp(0.55f, 1f, weather.Rain);
            // One to the next is 2.5 to 10 seconds at rain 0.55, and about 0.9 to 3.75 at the
            // heaviest.
            _nextDrip = Time.time + UnityEngine.Random.Range(1.5f, 6f) / Mathf.Lerp(0.6f, 1.6f, soak);
            // Up to 2.5 units from the listener, so the drips come from around them.
            Vector2 from = Listener() + UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(0.6f, 2.5f);
            SoundSets.Play("Weather/Drip", from, UnityEngine.Random.Range(0.5f, 1f), 7f, UnityEngine.Random.Range(0.92f, 1.08f), AudioBus.World);
        }

        /// <summary>Eight directions around the player, the four straight ones first</summary>
        private static readonly Vector2[] Round =
        {
            new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(-1f, 0f), new Vector2(0f, -1f),
            new Vector2(0.71f, 0.71f), new Vector2(-0.71f, 0.71f), new Vector2(-0.71f, -0.71f), new Vector2(0.71f, -0.71f)
        };

        /// <summary>How much of the place is under trees: the depth into a forest or the trees nearby</summary>
        private float _cover, _coverHeard;

        /// <summary>How close a roof is overhead, for the rain on the eaves</summary>
        private float _eavesNear, _eavesHeard;

        private float _nextLook;

        /// <summary>What is around the player, each eased towards from one look to the next</summary>
        private float _crop, _cropHeard;
        private float _corner, _cornerHeard;
        private float _water, _waterHeard;
        private float _running, _runningHeard;

        /// <summary>The building the player is in, so its walls and roofing are only looked at again when it changes</summary>
        private Building _inside;
        private bool _timber, _leaky;
        private float _nextDrip;

        private static Vector2 Listener()
        {
            if (PlayerMovement.Local != null) return PlayerMovement.Local.transform.position;
            Camera camera = Camera.main;
            return camera != null ? (Vector2)camera.transform.position : Vector2.zero;
        }

        private static float Cover(Vector2 at)
        {
            // the depth into the forest area, if there is one, or the trees nearby, whichever is more
            float depth = ForestArea.Depth(at, out _);

            float treed = 0f;
            var trees = ProceduralTree.All;
            // A tree adds up to 0.3 right at the player and less further off, 0.15 at 4.5 units;
            // the count stops once it reaches 1.
            for (int pick = 0; pick < trees.Count && treed < 1f; pick++)
            {
                ProceduralTree tree = trees[pick];
                if (tree == null) continue;
                float near = Vector2.Distance(at, tree.transform.position);
                if (near < TreeReach)
                    treed += (1f - near / TreeReach) * OneTree;
            }

            return Mathf.Clamp01(Mathf.Max(depth, treed));
        }

        /// <summary>How close the player is to a roof that keeps the rain off, 1 under one</summary>
        private static float Eaves(Vector2 at)
        {
            float gap = float.MaxValue;
            var shelters = InteriorZone.All;
            for (int pick = 0; pick < shelters.Count; pick++)
            {
                if (shelters[pick] == null || !shelters[pick].hideRain) continue;
                Bounds area = shelters[pick].Area;
                // The z is set to the shelter's own centre so depth does not add to the gap.
                gap = Mathf.Min(gap, Mathf.Sqrt(area.SqrDistance(new Vector3(at.x, at.y, area.center.z))));
            }

            // No roof at all gives 0; 3 units from one gives 0.5.
            return gap == float.MaxValue ? 0f : Mathf.Clamp01(1f - gap / EavesReach);
        }

        private void LookRound(Vector2 at)
        {
            // thicket at the player and a couple of metres off in the four straight directions
            float thick = 0f;
            for (int pick = 0; pick < 5; pick++)
            {
                Vector2 point = at + (pick == 0 ? Vector2.zero : Round[pick - 1] * 2.5f);
                // A thicket of 0.6 or more counts as full at each of the five points.
                thick += Mathf.Clamp01(Grass.Thicket(point) / 0.6f);
            }
            // Even with no thicket a field is heard at 0.25, and none of it under full cover.
            _crop = Mathf.Clamp01(0.25f + thick / 5f) * (1f - _cover);

            float board = Shelter.At(at);
            // Peaks at 1 when the shelter is half there and falls to 0 both fully in the open and
            // fully under it: the edge.
            _corner = Mathf.Clamp01(board * (1f - board) * 4f);

            _water = 0f;
            _running = 0f;
            if (WaterArea.All.Count > 0)
            {
                // A shore value of -7 gives 0.5, -14 or less gives 0, and 0 or above gives 1.
                _water = Mathf.Clamp01(1f + WaterArea.ShoreAt(at) / WaterReach);
                if (_water > 0.01f)
                {
                    for (int pick = 0; pick < Round.Length; pick++)
                    {
                        // Looks 2, 4 and 8 units off in each of the eight directions, 24 points in
                        // all; a flow of 1.2 or more counts as full.
                        for (float near = 2f; near <= WaterReach; near *= 2f)
                            _running = Mathf.Max(_running, Mathf.Clamp01(
                                WaterArea.FlowAt(at + Round[pick] * near).magnitude / 1.2f));
                    }
                }
            }

            InteriorZone zone = InteriorZone.Current;
            Building building = zone != null ? zone.GetComponentInParent<Building>() : null;
            // Walls and roofing are read only when the building changes.
            if (building != _inside)
            {
                _inside = building;
                _timber = building != null
                    && (building.wall == Building.Wall.Planks || building.wall == Building.Wall.Logs
                        || building.wall == Building.Wall.Gallery || building.timbers != Building.Timbering.None);
                _leaky = building != null && (building.roofing == Building.Roofing.Thatch
                    || building.roofing == Building.Roofing.Bark || building.roofing == Building.Roofing.Shingles);
            }
        }
    }
}
