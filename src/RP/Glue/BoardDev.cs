using RP.Boards;
using RP.Forging;
using RP.Smelting;
using Core;
using UnityEngine;

namespace RP.Glue
{
    // Open the stations' boards without walking to them, and set the hour and weather they show:
    // a hidden holder carries a bloomery that takes no charge and a forge with no output, so looking at the
    // boards in play costs and makes nothing.
    public static class BoardDev
    {
        /// <summary>
        /// Made on first use and kept across scene loads.
        /// </summary>
        private static GameObject _holder;

        private static GameObject Holder()
        {
            if (_holder != null) return _holder;
            // Kept out of the Hierarchy window.
            _holder = new GameObject("RP board dev") { hideFlags = HideFlags.HideInHierarchy };
            Object.DontDestroyOnLoad(_holder);
            var bloom = _holder.AddComponent<BloomeryStation>();
            bloom.takeCharge = false;
            var forge = _holder.AddComponent<ForgeStation>();
            forge.output = ""; forge.failOutput = "";
            return _holder;
        }

        /// <summary>
        /// Statics outlive editor play runs, so this clears them as play starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _holder = null;

        public static void OpenBloomery() => Holder().GetComponent<BloomeryStation>().OnInteracted();

        public static void OpenForge(string template, string title)
        {
            var forge = Holder().GetComponent<ForgeStation>();
            // One forge serves every board; template and title are overwritten on each call.
            forge.template = template; forge.title = title;
            forge.OnInteracted();
        }

        public static void SetHour(float hour)
        {
            var clock = World.WorldClock.Instance;
            if (clock == null) { Debug.Log("[RP boards] no WorldClock in this scene - the boards show a clear evening"); return; }
            // The hour is wrapped into a day and rounded to the minute: 25.5 sets 01:30, and −1
            // sets 23:00.
            int m = Mathf.RoundToInt(Mathf.Repeat(hour, 24f) * 60f);
            clock.SetTime(m / 60, m % 60);
            Debug.Log($"[RP boards] the clock is at {clock.Hour:00}:{clock.Minute:00}: {LiveOutside.Now()}");
        }

        /// <summary>Set the weather word, holding it: SetWeather is a transition toward the word, and
        /// a capture a few seconds in would otherwise show clear sky between clouds. The ambient still
        /// transitions; the word is where it is going, and stays there until ReleaseWeather or a scene change.</summary>
        public static void SetWeather(string name)
        {
            var ws = World.WeatherSystem.Instance;
            if (ws == null) { Debug.Log("[RP boards] no WeatherSystem in this scene"); return; }
            ws.SetWeather(name, 2f, true);
            Debug.Log("[RP boards] the weather is going to " + name);
        }

        public static void ReleaseWeather() => World.WeatherSystem.Instance?.Release();
    }
}
