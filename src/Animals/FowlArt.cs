using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;
using World;

namespace Animals
{
    // One baked set of animal art, found by folder and kind, with the body layer's clips by name.
    public sealed class FowlArt
    {
        public readonly string kind;
        public readonly string folder;
        public readonly int headings;
        public readonly string[] looks;

        public sealed class Clip
        {
            public string name;
            public int start, count;
            public float fps;
            public bool loop;
            public float speed;
            /// <summary>
            /// Kept so Frame can hand the baked clip back to the sheets.
            /// </summary>
            internal BakedLayer.Clip baked;
        }

        /// <summary>
        /// Keyed by folder and kind. Missing art is stored as null too, so it is looked up only
        /// once.
        /// </summary>
        private static readonly Dictionary<string, FowlArt> Loaded = new Dictionary<string, FowlArt> ();
        private readonly Dictionary<string, Clip> _clips = new Dictionary<string, Clip> ();
        public readonly BakedSet set;
        public readonly BakedLayer body;

        private FowlArt (string folder, string kind, BakedSet set, BakedLayer body)
        {
            this.kind = kind;
            this.folder = folder;
            this.set = set;
            this.body = body;
            headings = set.headings;
            looks = body.looks;
            // A later clip with the same name replaces an earlier one.
            foreach (var c in body.clips)
                _clips[c.name] = new Clip {name = c.name, start = c.start, count = c.count,
                                           fps = c.fps, loop = c.loop, speed = c.speed, baked = c};
        }

        // Only while the loading screen is up or a player is in the scene. Loading one sheet blocks
        // for a moment, so the whole stable is loaded in the same sitting, each time a level comes in.
        [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook ()
        {
            // Removing first keeps a single subscription if this runs more than once.
            SceneManager.sceneLoaded -= Warm;
            SceneManager.sceneLoaded += Warm;
        }

        private static void Warm (Scene scene, LoadSceneMode mode)
        {
            // Other scenes warm nothing here; their art loads when first asked for.
            if (!LoadingScreen.IsUp && Player.PlayerMovement.Find () == null) return;
            // Birds come from the default folder, swine and grazers from Beasts. Breeds that share
            // a sheet hit the cache.
            foreach (FowlKind k in System.Enum.GetValues (typeof (FowlKind))) Of (FowlBreed.Of (k).sheet);
            foreach (SwineKind k in System.Enum.GetValues (typeof (SwineKind))) Of (SwineBreed.Of (k).sheet, "Beasts");
            foreach (GrazerKind k in System.Enum.GetValues (typeof (GrazerKind))) Of (GrazerBreed.Of (k).sheet, "Beasts");
        }

        public static FowlArt Of (string kind, string folder = "Fowl")
        {
            var key = folder + "/" + kind;
            if (Loaded.TryGetValue (key, out var hit)) return hit;
            var set = BakedSet.Of (folder, kind);
            var body = set?.Layer ("body");
            return Loaded[key] = body != null ? new FowlArt (folder, kind, set, body) : null;
        }

        // Which of the baked headings matches a yaw, rounded to the nearest one.
        public int Heading (float yaw)
            => Mathf.RoundToInt (yaw / (Mathf.PI * 2 / headings));

        /// <summary>
        /// A null name would throw in the dictionary, so this answers null instead.
        /// </summary>
        public Clip Get (string name) => name != null && _clips.TryGetValue (name, out var c) ? c : null;
        public bool Has (string name) => name != null && _clips.ContainsKey (name);

        // One cell of the body sheet, in the given plumage.
        public Sprite Frame (string look, Clip clip, int frame, int heading)
            => clip == null ? null
                : BakedSheets.Frame (body, look, clip.baked, frame, ((heading % headings) + headings) % headings, true);
    }
}
