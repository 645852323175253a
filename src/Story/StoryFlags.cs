using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Story
{
    /// <summary>
    ///     Cross-event values - how one event leaves a mark another event can read later.
    /// </summary>
    public static class StoryFlags
    {
        /// <summary>
        /// A flag that is absent reads as 0. Setting a flag back to 0 keeps its key, so All can
        /// list flags whose value is 0.
        /// </summary>
        static readonly Dictionary<string, int> Values = new();

        internal static JToken Capture()
        {
            JObject flags = new();

            foreach (KeyValuePair<string, int> flag in Values) flags[flag.Key] = flag.Value;

            return flags;
        }

        internal static void Restore(JToken data)
        {
            // Replaces every flag wholesale and raises no Changed. Data that is not an object
            // leaves none set.
            Values.Clear();

            if (data is not JObject flags) return;

            // Each value is cast to int; a value that cannot convert throws here.
            foreach (KeyValuePair<string, JToken> flag in flags)
                Values[flag.Key] = (int) flag.Value;
        }

        /// <summary>
        ///     Fired as (flag, old value, new value) whenever a flag actually changes.
        /// </summary>
        public static event Action<string, int, int> Changed;

        /// <summary>
        /// Runs at the start of every play session, so statics are reset even when the editor keeps
        /// them between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Init()
        {
            Values.Clear();
            Changed = null;

            // Removed first, so the handler is never subscribed twice.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        // A new scene => a new story world, unless a save restores one.
        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads keep the flags. A single load clears them without raising Changed.
            if (mode == LoadSceneMode.Single) Values.Clear();
        }

        /// <summary>
        ///     Every set flag and its value - for tools.
        /// </summary>
        public static IReadOnlyDictionary<string, int> All => Values;

        /// <summary>
        ///     The value of a flag - 0 when never set.
        /// </summary>
        public static int Get(string flag)
        {
            return !string.IsNullOrEmpty(flag) && Values.TryGetValue(flag, out int value) ? value : 0;
        }

        /// <summary>
        ///     True when the flag is on - anything but 0.
        /// </summary>
        public static bool Is(string flag) => Get(flag) != 0;

        /// <summary>
        ///     Set the flag's value - 0 reads back as off.
        /// </summary>
        public static void Set(string flag, int value)
        {
            if (string.IsNullOrEmpty(flag)) return;

            int old = Get(flag);

            // Unchanged values raise nothing, and setting a never-set flag to 0 adds no key.
            if (old == value) return;

            Values[flag] = value;

            Changed?.Invoke(flag, old, value);
        }

        /// <summary>
        ///     Add to a flag's value.
        /// </summary>
        public static void Add(string flag, int amount) => Set(flag, Get(flag) + amount);

        /// <summary>
        ///     Compare a flag's value against a number.
        /// </summary>
        public static bool Test(int value, Compare compare, int against)
        {
            // The default arm covers LessOrEqual and any other value of Compare.
            return compare switch
            {
                Compare.Equal => value == against,
                Compare.NotEqual => value != against,
                Compare.Greater => value > against,
                Compare.GreaterOrEqual => value >= against,
                Compare.Less => value < against,
                _ => value <= against
            };
        }

        /// <summary>
        ///     The compare's symbol - == for Equal, and so on.
        /// </summary>
        public static string Symbol(Compare compare)
        {
            return compare switch
            {
                Compare.Equal => "==",
                Compare.NotEqual => "!=",
                Compare.Greater => ">",
                Compare.GreaterOrEqual => ">=",
                Compare.Less => "<",
                _ => "<="
            };
        }
    }
}
