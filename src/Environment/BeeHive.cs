using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Environment
{
    /// <summary>
    /// A hive in the open. The bees fly round its flight holes and give off a hum; how many are out
    /// follows the time of day and the weather (<see cref="Busy"/>). <see cref="Mouth"/> reads the
    /// place and scale the hive stands at, and switching it off puts the noise aside.
    /// </summary>
    public class BeeHive : MonoBehaviour
    {
        /// <summary>
        /// Caps Busy at 0.6 and is also how much full wind cuts: wind 1 leaves 0.4.
        /// </summary>
        private const float Autumn = 0.6f;

        public static readonly List<BeeHive> All = new List<BeeHive>();

        [Tooltip("The hum. Empty: the hives' own, Resources/Animals/Bees/HiveHum.")]
        public AudioResource hum;

        [Tooltip("Switched off - the hive empty, or taken.")]
        public bool off;

        [Tooltip("The flight holes, from the hive's foot in units: x across, y on the ground (less is nearer the camera), z how high up the hive.")]
        public Vector3[] mouths = { new Vector3(0f, -0.08f, 0.31f) };
        [Tooltip("Most bees out at once on a warm, bright noon.")]
        [Range(1, 12)] public int count = 8;
        [Tooltip("How far round the holes they weave.")]
        [Range(0.1f, 1.5f)] public float radius = 0.45f;
        [Tooltip("How far off they fly before they are lost to sight, going out or coming home.")]
        [Range(2f, 15f)] public float forage = 7f;
        [Tooltip("The hum at its loudest, right by the hives on a warm bright noon - a soft background, under steps and speech (the clip peaks at -18 dB, so 0.28 sits near -30 dB).")]
        [Range(0f, 0.5f)] public float volume = 0.28f;
        [Tooltip("Heard at full this close, units.")]
        [Range(0.5f, 3f)] public float near = 1.5f;
        [Tooltip("Gone by this far, units - a few hives are only heard from a few metres.")]
        [Range(1f, 8f)] public float range = 4f;

        /// <summary>
        /// _looked makes the load happen once, so a missing clip is not searched for again.
        /// </summary>
        private static AudioClip _hiveHum;
        private static bool _looked;

        /// <summary>Warms the hives' own hum when a level loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Removing first keeps Warm from being added twice if this runs again.
            Audio.SoundSets.LevelWarm -= Warm;
            Audio.SoundSets.LevelWarm += Warm;
        }

        private static void Warm()
        {
            if (!_looked) { _looked = true; _hiveHum = Modding.ModResources.Load<AudioClip>("Animals/Bees/HiveHum"); }
            // Loads the clip's data ahead, so the first hum does not wait on it.
            if (_hiveHum && _hiveHum.loadState == AudioDataLoadState.Unloaded) _hiveHum.LoadAudioData();
        }

        /// <summary>The hum this hive goes to - its own or the hives' own.</summary>
        public AudioResource Hum
        {
            get
            {
                if (hum) return hum;
                if (!_looked) { _looked = true; _hiveHum = Modding.ModResources.Load<AudioClip>("Animals/Bees/HiveHum"); }
                return _hiveHum;
            }
        }

        /// <summary>Whether the hive is awake: not switched off, enabled, and with at least one of its <see cref="mouths"/>.</summary>
        public bool Active => !off && isActiveAndEnabled && mouths != null && mouths.Length > 0;

        /// <summary>Where flight hole <paramref name="i"/> is now: its place on the ground in world space, and in z its height scaled with the hive.</summary>
        public Vector3 Mouth(int i)
        {
            // Out-of-range indices use the first or last hole. With no holes this fails, so
            // callers go by Active.
            Vector3 v = mouths[Mathf.Clamp(i, 0, mouths.Length - 1)];
            Vector3 p = transform.TransformPoint(new Vector3(v.x, v.y, 0f));
            // Height scales with the size of the y scale, so a flipped hive keeps its holes above
            // the ground.
            return new Vector3(p.x, p.y, v.z * Mathf.Abs(transform.lossyScale.y));
        }

        /// <summary>How much of a full crew is out: nobody at night or in the rain, the most at a warm midday. Without a clock or weather to ask, those parts count as full.</summary>
        public static float Busy(float night, float rain)
        {
            // Any rain above 0.05, or night above 0.35, stops all bees.
            if (rain > 0.05f || night > 0.35f) return 0f;
            float late = 1f;
            if (World.WorldClock.Instance != null)
            {
                float h = World.WorldClock.Instance.Hours;
                // Peaks at 13.5 h and falls to 0 by 9 h and 18 h. At 11.25 h it is 0.5, which
                // SmoothStep leaves at 0.5.
                late = Mathf.Clamp01(1f - Mathf.Abs(h - 13.5f) / 4.5f);
                late = Mathf.SmoothStep(0f, 1f, late);
            }
            float warm = 1f;
            if (World.WeatherSystem.Instance != null)
            {
                var w = World.WeatherSystem.Instance;
                // Dark still leaves 0.25. Full wind gives 0.4. Full fog halves it.
                warm = Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(w.Light))
                       * (1f - Autumn * Mathf.Clamp01(w.Wind))
                       * (1f - 0.5f * Mathf.Clamp01(w.Fog));
            }
            // The night factor reaches 0 at 0.35, matching the cutoff above. At a clear noon with
            // no night it gives 0.6.
            return Autumn * late * warm * (1f - night / 0.35f);
        }

        /// <summary>
        /// Contains keeps a repeated OnEnable from listing the hive twice.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() => All.Remove(this);

        private void OnDrawGizmosSelected()
        {
            if (mouths == null) return;
            Gizmos.color = new Color(0.85f, 0.65f, 0.15f, 0.7f);
            for (int i = 0; i < mouths.Length; i++)
            {
                Vector3 m = Mouth(i);
                // The hole is drawn raised by its height in y, with the ground circle at its foot.
                Gizmos.DrawWireSphere(new Vector3(m.x, m.y + m.z, 0f), 0.05f);
                Gizmos.DrawWireSphere(new Vector3(m.x, m.y, 0f), radius);
            }
        }
    }
}
