/*
 * Holds a designer-edited list of sides and pairwise relations, and flattens the shared table into
 * static lookups: a case-insensitive id-to-index map, an id array and an n×n stance matrix. Build
 * fills them lazily on the first IndexOf or Ids, again on Use, and when the shared asset is
 * edited. Callers turn ids into indices with IndexOf, which builds first, and then read stances
 * with Between. Version rises on each rebuild, so answers cached from the matrix can be checked
 * against it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Core
{
    // Who stands with whom. A side is always its own ally, so a row only says the others.
    [CreateAssetMenu(fileName = "Sides", menuName = "NPC/Sides")]
    public class Sides : ScriptableObject
    {
        /// <summary>
        /// Ids are matched ignoring case; a null or empty id is skipped, and a later duplicate of
        /// an earlier id is dropped.
        /// </summary>
        public List<Side> sides = new List<Side>();

        [Tooltip("How sides stand with each other. A side is always its own ally unless a row says otherwise.")]
        public List<Relation> relations = new List<Relation>();

        [Tooltip("Two sides no row names.")]
        public Stance unlisted = Stance.Faction;

        [Serializable]
        public class Side
        {
            [Tooltip("Short lowercase id, as the Dialogue Studio's sides: barbora, kral, kremnica...")]
            public string id;
            public string name;
            [TextArea(1, 3)] public string note;
        }

        [Serializable]
        public class Relation
        {
            /// <summary>
            /// Rows naming an id not in sides are skipped at build time. When two rows name the
            /// same pair, the later one wins.
            /// </summary>
            [SideId] public string a, b;
            public Stance stance = Stance.Neutral;

            /// <summary>
            /// Only the matrix direction is set here; the civilian and soldier rules are kept
            /// elsewhere.
            /// </summary>
            [Tooltip("When hostile, who goes for whom on sight. The other only fights back. "
                + "A civilian never starts it and a soldier never starts on a civilian, whatever this says.")]
            public Starter starts = Starter.Both;

            [TextArea(1, 3)] public string note;
        }

        public enum Stance { Faction, Ally, Neutral, Hostile }
        public enum Starter { Both, First, Second }

        // The one that matters at runtime is the shared one.
        static Sides _instance;
        static int _count;
        static string[] _ids = Array.Empty<string>();
        static Stance[] _matrix = Array.Empty<Stance>();
        /// <summary>
        /// Null until the first Build, which is what IndexOf and Ids test to build lazily.
        /// </summary>
        static Dictionary<string, int> _index;

        /// <summary>Bumps on every rebuild, so a caller can drop a computed answer.</summary>
        public static int Version { get; private set; }

        public static int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            if (_index == null) Build();
            return _index.TryGetValue(id, out var i) ? i : -1;
        }

        /// <summary>
        /// Returns "" for an index outside the table, including the -1 that IndexOf gives for an
        /// unknown id.
        /// </summary>
        public static string IdOf(int index) => index < 0 || index >= _ids.Length ? "" : _ids[index];

        /// <summary>
        /// Row is self and column is other, so the matrix can differ by direction. The uint cast
        /// turns a negative index into a huge one, so one comparison rejects both ends; an unknown
        /// side reads as Faction. This does not trigger a build.
        /// </summary>
        public static Stance Between(int self, int other) =>
            (uint)self >= (uint)_count || (uint)other >= (uint)_count
                ? Stance.Faction
                : _matrix[self * _count + other];

        public static System.Collections.Generic.IReadOnlyList<string> Ids
        {
            get { if (_index == null) Build(); return _ids; }
        }

        /// <summary>Points the runtime at a loaded table, or null for none.</summary>
        public static void Use(Sides table) { _instance = table; Build(); }

        static void Build()
        {
            // With no table set, the table named "Sides" is loaded; if that also fails, the
            // lookups end up empty.
            if (_instance == null) _instance = Modding.ModResources.Load<Sides>("Sides");
            _index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var ids = new List<string>();
            if (_instance != null)
                foreach (var s in _instance.sides)
                    if (s != null && !string.IsNullOrEmpty(s.id) && !_index.ContainsKey(s.id))
                    {
                        _index[s.id] = ids.Count;
                        ids.Add(s.id);
                    }

            var n = ids.Count;
            var m = new Stance[n * n];
            var unlisted = _instance != null ? _instance.unlisted : Stance.Faction;
            // Every cell starts at unlisted, and the diagonal starts at Ally. A row naming a side
            // against itself can still overwrite its diagonal cell.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    m[i * n + j] = i == j ? Stance.Ally : unlisted;

            if (_instance != null)
                foreach (var r in _instance.relations)
                {
                    if (r == null) continue;
                    if (!_index.TryGetValue(r.a ?? "", out var i) || !_index.TryGetValue(r.b ?? "", out var j)) continue;
                    // Non-hostile stances are symmetric. Hostile is split by starter: with a=x,
                    // b=y and First, Between(x,y) is Hostile and Between(y,x) is Neutral. With
                    // Second, it is the reverse. With Both, both directions are Hostile.
                    if (r.stance != Stance.Hostile)
                        m[i * n + j] = m[j * n + i] = r.stance;
                    else
                    {
                        m[i * n + j] = r.starts == Starter.Second ? Stance.Neutral : Stance.Hostile;
                        m[j * n + i] = r.starts == Starter.First ? Stance.Neutral : Stance.Hostile;
                    }
                }

            // The new arrays replace the old ones only after they are complete.
            _ids = ids.ToArray();
            _matrix = m;
            _count = n;
            Version++;
        }

        /// <summary>
        /// Rebuilds only when the edited asset is the one in use, so editing another Sides asset
        /// leaves the runtime table alone.
        /// </summary>
        void OnValidate() { if (_instance == this) Build(); }
    }

    public class SideIdAttribute : PropertyAttribute { }
}
