using UnityEngine;
using UnityEngine.SceneManagement;

using Net.Wire;
using Saving;

namespace Net.Replication
{
    /// <summary>The key on each kind of record and the object it means, per scene.</summary>
    public sealed class WorldKeyTable<T> where T : class
    {
        /// <summary>The eight around one, as x, y offset pairs.</summary>
        static readonly int[] Around = { 1, 0, -1, 0, 0, 1, 0, -1, 1, 1, -1, 1, 1, -1, -1, -1 };

        /// <summary>
        /// Path is kept only for the duplicate warning and PathOf.
        /// </summary>
        struct Entry { public T Value; public string Path; }
        readonly System.Collections.Generic.Dictionary<ulong, Entry> _byKey = new();

        /// <summary>Two different objects claiming one key is a bug.</summary>
        public int Duplicates { get; private set; }

        /// <summary>How often a place lookup found nothing, neither at the spot nor around it.</summary>
        public int Misses { get; private set; }

        public int Count => _byKey.Count;

        public bool Register(WorldKey key, T value, string path, bool log = true)
        {
            if (key.IsNone || value == null) return false;
            if (_byKey.TryGetValue(key.Value, out var have))
            {
                // The same object registering its key again is not counted as a duplicate.
                if (ReferenceEquals(have.Value, value)) return true;   // unchanged replay
                // The first holder keeps the key; the later claimant is never stored.
                Duplicates++;
                if (log)
                    Debug.LogWarning($"[net] world key {key} is taken by '{have.Path}'; '{path}' is left out");
                return false;
            }
            _byKey.Add(key.Value, new Entry { Value = value, Path = path });
            return true;
        }

        /// <returns>Whether the value held the key.</returns>
        public bool Unregister(WorldKey key, T value)
        {
            // Only the object holding the key can remove it, so a rejected duplicate cannot
            // unregister the holder.
            if (!_byKey.TryGetValue(key.Value, out var have) || !ReferenceEquals(have.Value, value))
                return false;
            _byKey.Remove(key.Value);
            return true;
        }

        public bool TryGet(WorldKey key, out T value)
        {
            if (_byKey.TryGetValue(key.Value, out var e)) { value = e.Value; return true; }
            value = null;
            return false;
        }

        public string PathOf(WorldKey key) => _byKey.TryGetValue(key.Value, out var e) ? e.Path : null;

        /// <summary>
        /// What a place is worth after the lockstep has cost it a little - the exact spot, else within
        /// one cell of it.
        /// </summary>
        public bool TryGetPlace(WorldKey key, out T value, out WorldKey found)
        {
            // On an exact hit, found stays the requested key.
            found = key;
            if (TryGet(key, out value)) return true;
            // The four direct neighbours come first in Around, then the diagonals, and the first
            // hit wins, so a direct neighbour beats a diagonal.
            for (int i = 0; i < Around.Length; i += 2)
            {
                var near = WorldKey.Neighbour(key, Around[i], Around[i + 1]);
                if (TryGet(near, out value)) { found = near; return true; }
            }
            // Counted only when neither the spot nor any of its eight neighbours is registered.
            Misses++;
            found = WorldKey.None;
            return false;
        }

        public void Clear()
        {
            _byKey.Clear();
            // The counters reset together with the entries.
            Duplicates = Misses = 0;
        }
    }

    /// <summary>
    /// The keys' table: everything replicable in the current scene, by the key both sides compute.
    /// </summary>
    public static class WorldKeys
    {
        static readonly WorldKeyTable<Object> Table = new();

        public static int Count => Table.Count;
        public static int Duplicates => Table.Duplicates;
        public static int Misses => Table.Misses;

        // ---------------- key constructors ----------------

        /// <summary>'rp:<planId>' - natural trees, and the natural rocks below them.</summary>
        public static WorldKey Rp(string planId) => WorldKey.Of("rp:" + planId);

        /// <summary>'k:<saveKey>' - anything saved under a stored key another build reads by path.</summary>
        public static WorldKey Saved(string saveKey) => WorldKey.Of("k:" + saveKey);

        /// <summary>
        /// A stable scene object: 'k:' and the rest when its save id starts with '#', else 's:' and
        /// the save id. No id: no key.
        /// </summary>
        public static WorldKey Scene(GameObject go)
        {
            var id = SaveId.Of(go);
            if (string.IsNullOrEmpty(id)) return WorldKey.None;
            // "#abc" becomes "k:abc", the same key as Saved("abc"); "abc" becomes "s:abc".
            return id[0] == '#' ? WorldKey.Of("k:" + id[1..]) : WorldKey.Of("s:" + id);
        }

        /// <summary>The lock of a keyhole ('lock:keyhole'), the tree of a forest plan ('tree:forest/plan').</summary>
        public static WorldKey Lock(Vector2Int keyhole) => WorldKey.Of($"lock:{keyhole.x},{keyhole.y}");
        public static WorldKey Tree(string forestSaveId, int planIndex) => WorldKey.Of($"tree:{forestSaveId}/{planIndex}");

        /// <summary>A place key of the given kind at a spot.</summary>
        public static WorldKey Spot(byte kind, Vector2 at) => WorldKey.Place(kind, at.x, at.y);

        // ---------------- the table ----------------

        /// <summary>Registers the owner under the key; a taken key is logged only where the authority decides.</summary>
        public static bool Register(WorldKey key, Object owner, string path = null)
        {
            // Unity's == treats a destroyed object as null, so destroyed objects never register.
            if (owner == null || key.IsNone) return false;
            return Table.Register(key, owner, path ?? PathOf(owner), Authority.Decides);
        }

        public static void Unregister(WorldKey key, Object owner)
        {
            // `is not null` skips Unity's null overload, so a destroyed object can still remove
            // its own entry.
            if (owner is not null) Table.Unregister(key, owner);
        }

        /// <summary>The living object the key means, or null - destroyed is gone (fake == null).</summary>
        public static T Find<T>(WorldKey key) where T : Object =>
            Table.TryGet(key, out var o) && o != null ? o as T : null;

        /// <summary>The object the key means, else what a place is worth after a little lockstep wander.</summary>
        public static T FindPlace<T>(WorldKey key, out WorldKey found) where T : Object =>
            Table.TryGetPlace(key, out var o, out found) && o != null ? o as T : null;

        /// <summary>A unified overlay is 'Overlays/Forest', not just 'Forest' - the table speaks both.</summary>
        static string PathOf(Object owner)
        {
            // Anything that is neither Component nor GameObject is registered under its bare name.
            var t = owner is Component c ? c.transform : owner is GameObject go ? go.transform : null;
            if (t == null) return owner.name;
            var path = t.name;
            // A transform "Forest" under "Overlays" gives "Overlays/Forest".
            for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so statics left over from a
        /// previous play session with domain reload off are cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Table.Clear();
    }
}
