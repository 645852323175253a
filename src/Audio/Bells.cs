using System.Collections.Generic;
using Core;
using UnityEngine;
using World;

namespace Audio
{
    /// <summary>Church bells - the toll for the hour, heard across the town.</summary>
    public class Bells : MonoBehaviour
    {
        /// <summary>
        /// Metres per world unit.
        /// </summary>
        private const float Metres = 1.45f;
        private const float Furthest = 4000f;
        /// <summary>
        /// Distance in metres at which the raw loudness halves.
        /// </summary>
        private const float Half = 120f;
        /// <summary>
        /// Morning, Evening and Mass are in clock hours. Stroke and Between are in seconds.
        /// </summary>
        private const float Morning = 6f;
        private const float Evening = 18.5f;
        private const float Mass = 9f;
        private const float Stroke = 3.4f;
        private const float Between = 7f;

        private static Bells _instance;
        private readonly List<Environment.Building> _towers = new List<Environment.Building>();
        private readonly List<(float t, Vector2 from)> _due = new List<(float t, Vector2 from)>();
        private float _nextTowerLook;
        private float _lastHours = -1f;
        private int _lastDay = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            // Off before on, so the handler is never attached twice.
            SoundSets.LevelWarm -= Warm;
            SoundSets.LevelWarm += Warm;
        }

        /// <summary>The level is settled - only now can a set be named to decode off the disk.</summary>
        static void Warm()
        {
            SoundSets.Has("World/Bell/Toll");
            SoundSets.Has("World/Bell/Peal");
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // One instance for the whole run, and none while Headless.Active.
            if (_instance != null || Headless.Active)
                return;

            GameObject go = new GameObject("Bells");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<Bells>();
        }

        void Update()
        {
            WorldClock clock = WorldClock.Instance;

            if (clock == null)
                return;

            // Towers are looked up every 5 s, so new or removed ones show within that.
            if (Time.time >= _nextTowerLook)
            {
                _nextTowerLook = Time.time + 5f;
                Towers();
            }

            float now = clock.Hours;
            int day = clock.Day;
            // A different hour, and not a jump - a game loaded mid evening would
            // otherwise have every tower tolling what was missed before it.
            if (_lastHours >= 0f && day == _lastDay && now >= _lastHours && now - _lastHours < 0.25f)
            {
                // Reached only on a forward step of under a quarter hour within the same day, so
                // midnight's roll-over rings nothing either.
                if (Crossed(Morning, now) || Crossed(Evening, now))
                    Ave();
                if (clock.IsSunday && Crossed(Mass, now))
                    Peal();
            }
            // Updated even when skipped, so the next frame measures from here.
            _lastHours = now;
            _lastDay = day;

            for (int i = _due.Count - 1; i >= 0; i--)
            {
                if (Time.time < _due[i].t)
                    continue;
                Ring("World/Bell/Toll", _due[i].from);
                _due.RemoveAt(i);
            }
        }

        /// <summary>
        /// True on exactly one frame, the one whose step passes at.
        /// </summary>
        private bool Crossed(float at, float now) => _lastHours < at && now >= at;

        /// <summary>The Ave Maria - three groups of three strokes from each tower, the towers
        /// starting a few seconds apart.</summary>
        private void Ave()
        {
            foreach (var t in _towers)
            {
                if (t == null)
                    continue;
                float start = Time.time + Random.Range(0f, 6f);
                // Groups start 13.8 s apart, two strokes plus Between. Strokes within a group fall
                // 3.4 s apart, each jittered by up to 5%. The tower's position is taken now.
                for (int p = 0; p < 3; p++)
                {
                    for (int i = 0; i < 3; i++)
                        _due.Add((start + p * (Stroke * 2 + Between) + i * Stroke * Random.Range(0.95f, 1.05f), t.transform.position));
                }
            }
        }

        private void Peal()
        {
            foreach (var t in _towers)
            {
                if (t != null)
                    Ring("World/Bell/Peal", t.transform.position);
            }
        }

        /// <summary>
        /// The toll carries to wherever the bell is heard - quieter and more muffled with
        /// distance, and fading out entirely towards the furthest reach.
        /// </summary>
        public static void Ring(string set, Vector2 from)
        {
            Vector2 at = SoundSets.Ear;

            // An x of float.MaxValue means there is nowhere to hear from.
            if (at.x == float.MaxValue)
                return;

            // World units to metres.
            float d = Vector2.Distance(at, from) * Metres;

            if (d > Furthest)
                return;

            WeatherSystem weather = WeatherSystem.Instance;
            // Rain 1 and wind 1 leave 0.4 × 0.5 = 0.2.
            float blocked = weather != null
                ? (1f - 0.6f * weather.Rain) * (1f - 0.5f * weather.Wind)
                : 1f;

            float raw = Half / (Half + d);
            float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2400f, Furthest, d));
            // Doubling holds full volume out to 120 m, and at 360 m it is 0.5. The edge fade
            // starts at 2400 m. Weather has no effect at the tower and its full effect from 600 m
            // on.
            float loudness = Mathf.Clamp01(raw * 2f) * edge * Mathf.Lerp(1f, blocked, Mathf.Clamp01(d / 600f));

            if (loudness < 0.01f)
                return;

            AudioClip clip = SoundSets.Pick(set);

            if (clip == null)
                return;

            // A little pitch variation per stroke, so a peal is not metronomic.
            AudioSource source = AudioManager.SpawnSound2D(clip, loudness, true,
                0.985f, 1.015f, 1f, false, AudioBus.Ambience);

            if (source == null)
                return;

            // Which side of the hearing point the tower stands - so a bell over the
            // valley comes from the valley side, and one at your back from yours.
            float side = Mathf.Clamp((from.x - at.x) / Mathf.Max(30f, Mathf.Abs(from.x - at.x)
                + Mathf.Abs(from.y - at.y)), -1f, 1f);
            // Divided by at least 30 units, so a bell close by is not panned hard: dx 10, dy 0
            // gives 0.33. Pan reaches 0.7 near, narrowing to 0.35 from 2000 m.
            source.panStereo = side * Mathf.Lerp(0.7f, 0.35f, Mathf.Clamp01(d / 2000f));

            // Muffled with distance.
            AudioLowPassFilter filter;

            // The source may already have a filter.
            if (!source.TryGetComponent(out filter))
                filter = source.gameObject.AddComponent<AudioLowPassFilter>();

            filter.enabled = true;
            // The square root makes most of the fall come early: 1000 m gives about 8900 Hz.
            filter.cutoffFrequency = Mathf.Lerp(16000f, 1800f, Mathf.Pow(Mathf.Clamp01(d / Furthest), 0.5f));
        }

        private void Towers()
        {
            _towers.Clear();

            foreach (Environment.Building building in Environment.Building.All)
            {
                if (building != null && building.isActiveAndEnabled
                    && building.name.IndexOf("Church tower", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    _towers.Add(building);
            }
        }
    }
}
