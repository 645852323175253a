using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A village laid out and kept: every piece, a prefab or an empty object,
    /// with its place and what is set on its parts - made one at a time by Make.
    /// </summary>
    public class VillageLayout : ScriptableObject
    {
        [Serializable]
        public class Piece
        {
            [CanBeNull] public GameObject prefab;
            public string name;
            public int group;
            public Vector3 position;
            public Quaternion rotation = Quaternion.identity;
            public Vector3 scale = Vector3.one;

            /// <summary>What is set on it: parts[from, from + count).</summary>
            public int from, count;

            public int late;

            public Rect bounds;

            public int needFrom, needCount;
        }

        public string[] groups = Array.Empty<string>();

        public Piece[] pieces = Array.Empty<Piece>();
        public Part[] parts = Array.Empty<Part>();
        public int[] needs = Array.Empty<int>();
        public UnityEngine.Object[] assets = Array.Empty<UnityEngine.Object>();

        public Rect box;

        public int version;

        public const string RefKey = "{\"villageRef\":\"";

        /// <summary>
        /// Matches a whole {"villageRef":"..."} object. The first group is a for an asset or o for
        /// an object, and the second is the rest.
        /// </summary>
        private static readonly Regex Ref = new("\\{\"villageRef\":\"([ao])([^\"]*)\"\\}");
        private static readonly Dictionary<string, Type> Types = new();
        /// <summary>
        /// Reused by Apply and Resolve alike. Apply takes its component out before Resolve fills
        /// the list again.
        /// </summary>
        private static readonly List<UnityEngine.Component> Components = new();
        private static readonly List<Transform> Under = new();

        /// <summary>Makes the piece at this index under the stage, by spawn if
        /// given, and sets its parts; made gives the other pieces a reference
        /// may point at, touched gathers the components set.</summary>
        public GameObject Make(int index, Transform stage, Func<int, GameObject> made,
            Func<GameObject, Transform, GameObject> spawn = null, List<UnityEngine.Component> touched = null)
        {
            var piece = pieces[index];
            GameObject go;
            if (piece.prefab != null)
                go = spawn != null ? spawn(piece.prefab, stage) : UnityEngine.Object.Instantiate(piece.prefab, stage);
            else
            {
                go = new GameObject();
                // With false, the new object sits at the stage's origin until its place is set
                // below.
                go.transform.SetParent(stage, false);
            }
            if (go == null) return null;
            go.name = piece.name;
            // SetPositionAndRotation, not the pair separately: one update of
            // the transform instead of two.
            go.transform.SetPositionAndRotation(piece.position, piece.rotation);
            go.transform.localScale = piece.scale;
            // A part range running past the end of parts is cut short there.
            for (int i = piece.from; i < piece.from + piece.count && i < parts.Length; i++)
                Apply(parts[i], index, go, made, touched);
            return go;
        }

        private void Apply(Part part, int self, GameObject go, Func<int, GameObject> made, List<UnityEngine.Component> touched)
        {
            // An empty path is the piece itself. Otherwise the path is relative to it.
            var target = part.path.Length == 0 ? go.transform : go.transform.Find(part.path);
            if (target == null) return; // an import the level no longer has

            // -1: the object itself, switched on or off.
            if (part.component < 0)
            {
                target.gameObject.SetActive(part.on);
                return;
            }

            // Component 0 with no type is the transform, stored as Local.
            if (part.component == 0 && part.type.Length == 0)
            {
                var local = JsonUtility.FromJson<Local>(part.json);
                target.localPosition = local.p;
                target.localRotation = local.r;
                target.localScale = local.s;
                return;
            }

            // The component at the stored index of the object as it is made;
            // with a stored type, one of that type is added if it is not that.
            target.GetComponents(Components);
            // An index past the object's components gives null, which a stored type then fills by
            // adding one.
            var component = part.component < Components.Count ? Components[part.component] : null;
            if (part.type.Length > 0)
            {
                var type = Find(part.type);
                if (type == null) return; // a script this version of the game does not have
                // The added component goes after the others. The one at the index stays where it
                // is.
                if (component == null || component.GetType() != type)
                    component = target.gameObject.AddComponent(type);
            }
            if (component == null) return;
            // FromJsonOverwrite leaves the fields the json does not name as they were. References
            // are resolved only when the part says it has some.
            if (part.json.Length > 0) JsonUtility.FromJsonOverwrite(part.refs ? Resolve(part.json, self, go, made) : part.json, component);
            // Only these kinds can be switched off, and for any other kind on is not used.
            switch (component)
            {
                case Behaviour behaviour: behaviour.enabled = part.on; break;
                case Renderer renderer: renderer.enabled = part.on; break;
                case Collider collider: collider.enabled = part.on; break;
            }
            touched?.Add(component);
        }

        /// <summary>Replaces each stored reference - {"villageRef":"a<index>"}
        /// an asset, {"villageRef":"o<piece>|<path>|<component>"} an object or,
        /// with a component index of 0 or more, one of its components - with
        /// what JsonUtility writes for it.</summary>
        private string Resolve(string json, int self, GameObject selfMade, Func<int, GameObject> made)
        {
            // For example, {"villageRef":"a3"} becomes assets[3], and
            // {"villageRef":"o12|Roof/Door|-1"} becomes the Roof/Door object under piece 12.
            return Ref.Replace(json, m =>
            {
                UnityEngine.Object target = null;
                string to = m.Groups[2].Value;
                if (m.Groups[1].Value == "a")
                {
                    if (int.TryParse(to, out int asset) && asset >= 0 && asset < assets.Length)
                        target = assets[asset];
                }
                else
                {
                    var on = to.Split('|');
                    if (on.Length == 3 && int.TryParse(on[0], out int to_i) && int.TryParse(on[2], out int component))
                    {
                        // The piece being made is not yet known to made, so it is taken from
                        // selfMade.
                        var go = to_i == self ? selfMade : made?.Invoke(to_i);
                        var at = go == null ? null : on[1].Length == 0 ? go.transform : go.transform.Find(on[1]);
                        if (at != null && component < 0) target = at.gameObject;
                        else if (at != null)
                        {
                            at.GetComponents(Components);
                            if (component < Components.Count) target = Components[component];
                        }
                    }
                }
                // A reference that could not be found is written as JsonUtility writes a null one.
                return Written(target);
            });
        }

        /// <summary>How JsonUtility writes a Unity reference - cut out of one
        /// of its own writes; "null" when nothing could be cut out.</summary>
        [CanBeNull] private static VillageRef _probe;

        public static string Written([CanBeNull] UnityEngine.Object to)
        {
            if (_probe == null)
            {
                _probe = ScriptableObject.CreateInstance<VillageRef>();
                // Kept out of the scene and the hierarchy, and not saved.
                _probe.hideFlags = HideFlags.HideAndDontSave;
            }
            _probe.to = to;
            string json = JsonUtility.ToJson(_probe);
            // Cleared, so the probe does not go on holding the object.
            _probe.to = null;
            // The probe writes {"to":X}, and X is what lies between the first colon and the last
            // brace.
            int at = json.IndexOf(':') + 1, end = json.LastIndexOf('}');
            return at > 0 && end > at ? json.Substring(at, end - at) : "null";
        }

        /// <summary>A type by its name, looked up once.</summary>
        private static Type Find(string name)
        {
            // A name not found is remembered as null too, so it is not looked up again.
            if (!Types.TryGetValue(name, out var type)) Types[name] = type = Type.GetType(name);
            return type;
        }

        /// <summary>Marks an object and everything under it not to be saved.</summary>
        public static void Unsaved(GameObject go)
        {
            // Inactive children are included. The list is cleared after, so it holds no objects
            // between calls.
            go.GetComponentsInChildren(true, Under);
            foreach (var tr in Under) tr.gameObject.hideFlags = HideFlags.DontSave;
            Under.Clear();
        }

        [Serializable]
        public struct Local
        {
            public Vector3 p;
            public Quaternion r;
            public Vector3 s;
        }

        [Serializable]
        public class Part
        {
            public bool refs;
            public string path = "";

            /// <summary>Which component of the object, by its index there;
            /// -1 the object itself.</summary>
            public int component = -1;

            /// <summary>A component type to add where the one at the index is
            /// not of it. Empty: the one the index names.</summary>
            public string type = "";

            public bool on = true;
            public string json = "";
        }
    }
}
