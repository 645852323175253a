using System.Collections.Generic;
using Net.Wire;

namespace Net.Bodies
{
    /// <summary>What a client holds out of a scene until the world process names it, kept here so the
    /// hold-and-take can be tested without a scene to hold things in.
    ///
    /// Holding is once per key, the thing the world process names by key is taken out of the hold, and what
    /// is never named is taken out to be freed.</summary>
    public sealed class SceneHold<T> where T : class
    {
        /// <summary>
        /// _held and _order always carry the same set of keys; every change below updates both.
        /// </summary>
        private readonly Dictionary<ulong, T> _held = new();
        private readonly List<ulong> _order = new();   // scene order, because TakeUnclaimed has to walk
                                                       // deterministically and a dictionary does not say what that is

        public int Count => _held.Count;

        /// <summary>Things that were refused because their key was already held: two scene things marked with
        /// one key.</summary>
        public int Duplicates { get; private set; }

        /// <summary>Hold a thing under its key. Refused when the key is none or already held: first by scene
        /// order wins, and the refusal is counted in <see cref="Duplicates"/>.</summary>
        public bool Hold(WorldKey key, T thing)
        {
            if (key.IsNone || thing == null) return false;
            // The first thing held under a key keeps it, and later ones only raise the count.
            if (_held.ContainsKey(key.Value)) { Duplicates++; return false; }
            _held.Add(key.Value, thing);
            _order.Add(key.Value);
            return true;
        }

        public bool IsHeld(WorldKey key) => _held.ContainsKey(key.Value);

        /// <summary>Take the thing the world process named, out of the hold: what it becomes puppet of.</summary>
        public bool Adopt(WorldKey key, out T thing)
        {
            if (!_held.TryGetValue(key.Value, out thing)) return false;
            _held.Remove(key.Value);
            // List.Remove is linear in how many things are held.
            _order.Remove(key.Value);
            return true;
        }

        /// <summary>Everything still held, in scene order, and the hold cleared. Returns the count.</summary>
        public int TakeUnclaimed(List<T> into)
        {
            into.Clear();
            foreach (ulong k in _order)
                if (_held.TryGetValue(k, out T thing)) into.Add(thing);
            _held.Clear();
            _order.Clear();
            return into.Count;
        }

        /// <summary>Everything still held whose key is not in <paramref name="keep"/>, in scene order, with its
        /// key cleared from the hold. Returns the count.</summary>
        public int TakeUnlisted(ICollection<ulong> keep, List<T> into)
        {
            into.Clear();
            // The walk runs backwards so RemoveAt(i) does not shift the entries still to visit. It
            // collects in reverse, which the Reverse below undoes.
            for (int i = _order.Count - 1; i >= 0; i--)
            {
                ulong key = _order[i];
                // A null keep takes everything still held.
                if (keep != null && keep.Contains(key)) continue;
                if (_held.TryGetValue(key, out T thing)) into.Add(thing);
                _held.Remove(key);
                _order.RemoveAt(i);
            }
            into.Reverse();   // scene order, so freeing them is deterministic
            return into.Count;
        }

        /// <summary>
        /// Only Clear resets Duplicates; both take methods leave it as it is.
        /// </summary>
        public void Clear() { _held.Clear(); _order.Clear(); Duplicates = 0; }
    }
}
