using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;

namespace Saving
{
    /// <summary>
    /// How anything in a loaded level gets its name in the save.
    ///
    /// An object's position in the scene is how it is found again: the scene, then each name
    /// down the transform chain from the scene root, with a count wherever earlier siblings
    /// share the name. An object carrying a <see cref="SaveKey"/> with a key is named by that
    /// key instead, so changes elsewhere in the hierarchy do not change its id.
    /// </summary>
    public static class SaveId
    {
        /// <summary>
        /// Working buffers, reused to limit reallocations.
        /// </summary>
        private static readonly StringBuilder Text = new(128);
        private static readonly List<Transform> Chain = new(16);
        /// <summary>
        /// Roots is shared by Find and SameNameBefore, so neither may call the other while the list
        /// is in use.
        /// </summary>
        private static readonly List<GameObject> Roots = new(256);

        // Both directions read the hierarchy the same way: a transform is counted against the
        // siblings before it that carry the same name, or, at the scene root, against the root
        // objects before it.

        /// <summary>The id of one thing in one of the level's live hierarchies.</summary>
        public static string Of(GameObject go)
        {
            if (go == null) return null;

            // A fixed key wins over the position in the hierarchy.
            if (go.TryGetComponent(out SaveKey stable) && !string.IsNullOrEmpty(stable.key))
                return "#" + stable.key;

            Chain.Clear();
            // Index 0 is the object itself and the last entry is its scene root.
            for (Transform t = go.transform; t != null; t = t.parent) Chain.Add(t);

            // root level down: the scene, then each name and, after one that several siblings
            // share, which one of them this is.
            Text.Clear();
            // For example "Cave:Level/Door~2/Key": the scene, a root, the third child called Door,
            // then its child.
            Text.Append(go.scene.name).Append(':');
            for (int i = Chain.Count - 1; i >= 0; i--)
            {
                Transform t = Chain[i];
                Text.Append(t.name);
                int nth = SameNameBefore(t);
                // A count of 0 is left out, and Split reads a missing count as 0, so the first of
                // a name carries its plain name.
                if (nth > 0) Text.Append('~').Append(nth);   // third of several called "Key", say
                if (i > 0) Text.Append('/');
            }
            return Text.ToString();
        }

        /// <summary>
        /// The one thing a saved id names, in whatever is loaded now, or null — the level it was
        /// made in is not loaded, or that thing is not in it.
        ///
        /// An id belongs to a scene, so this looks nowhere else: a thing in another scene that
        /// happens to be called the same is not it. A child is matched by name and by which of those
        /// it is; the search walks the hierarchy, so it is not meant to run every frame.
        /// </summary>
        public static GameObject Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            if (id[0] == '#')
            {
                string stable = id.Substring(1);
                // Inactive objects are included, and every loaded scene is searched; the first
                // match is returned, so a key has to be unique.
                foreach (SaveKey key in Object.FindObjectsByType<SaveKey>(FindObjectsInactive.Include))
                    if (key.key == stable) return key.gameObject;
                return null;
            }

            // The first colon ends the scene name, and any later colon belongs to the object
            // names.
            int colon = id.IndexOf(':');
            if (colon < 0) return null;

            Scene scene = SceneManager.GetSceneByName(id.Substring(0, colon));
            if (!scene.IsValid() || !scene.isLoaded) return null;

            string[] steps = id.Substring(colon + 1).Split('/');
            Roots.Clear();
            scene.GetRootGameObjects(Roots);

            Transform at = null;
            for (int i = 0; i < steps.Length; i++)
            {
                Split(steps[i], out string name, out int nth);
                // Only the first step is looked up among the scene's roots; every later step is
                // looked up among the children of the step before.
                at = i == 0 ? Nth(Roots, name, nth) : Nth(at, name, nth);
                if (at == null) return null;
            }
            return at != null ? at.gameObject : null;
        }

        /// <summary>
        /// "Cave" or "Cave~2": the name of one step, and which of the siblings called that it is.
        /// </summary>
        static void Split(string step, out string name, out int nth)
        {
            // LastIndexOf takes the count from the end. If the count is not a number, or "~" is
            // the first character, the whole step is the name.
            int at = step.LastIndexOf('~');
            nth = 0;
            if (at > 0 && int.TryParse(step.Substring(at + 1), out nth)) { name = step.Substring(0, at); return; }
            name = step; nth = 0;                      // the first of them
        }

        /// <summary>The nth of the roots called that, in the one fixed order they sit in.</summary>
        static Transform Nth(List<GameObject> roots, string name, int nth)
        {
            foreach (GameObject root in roots)
                if (root.name == name) { if (nth-- == 0) return root.transform; }
            return null;
        }

        /// <summary>The nth child of <paramref name="parent"/> called that, in the order they sit in.</summary>
        static Transform Nth(Transform parent, string name, int nth)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name) { if (nth-- == 0) return child; }
            }
            return null;
        }

        /// <summary>How many of <paramref name="t"/>'s siblings before it are also called its name.</summary>
        static int SameNameBefore(Transform t)
        {
            int nth = 0;
            string name = t.name;

            if (t.parent != null)
            {
                int at = t.GetSiblingIndex();
                for (int i = 0; i < at; i++)
                    if (t.parent.GetChild(i).name == name) nth++;
                return nth;
            }

            // A transform outside a valid scene counts as the first of its name.
            if (!t.gameObject.scene.IsValid()) return 0;
            Roots.Clear();
            t.gameObject.scene.GetRootGameObjects(Roots);
            foreach (GameObject root in Roots)
            {
                // This is the same root order that Find walks, so the count it gives back resolves
                // to this root.
                if (root.transform == t) break;
                if (root.name == name) nth++;
            }
            return nth;
        }
    }
}
