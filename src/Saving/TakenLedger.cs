using System;
using System.Collections.Generic;

namespace Saving
{
    /// <summary>
    /// The leave ledger: the ids of pickups the host's save no longer holds in the world.
    /// Safe to use from several threads; its version moves on every real change.
    /// </summary>
    public sealed class TakenLedger
    {
        /// <summary>Which frame's save key a pickup contributes to.</summary>
        public enum RefKind : byte
        {
            Born,
            Content
        }

        /// <summary>
        /// Ordinal: ids match only byte for byte, so "a" and "A" are two different pickups.
        /// </summary>
        readonly HashSet<string> _ids = new(StringComparer.Ordinal);
        readonly object _gate = new();
        long _version;

        /// <summary>Moves on every real change, so a saver need only ask when it rings.</summary>
        public long Version { get { lock (_gate) return _version; } }

        /// <summary>How many are held.</summary>
        public int Count { get { lock (_gate) return _ids.Count; } }

        /// <summary>True when the id was new.</summary>
        public bool Add(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            lock (_gate)
            {
                if (!_ids.Add(id))
                {
                    return false;
                }
                // The version moves only when the set really grew. A repeated id leaves it
                // unchanged, so a saver polling Version sees nothing new.
                _version++;
                return true;
            }
        }

        /// <summary>Adds each id in turn; every new one moves the version on.</summary>
        public void AddRange(IEnumerable<string> ids)
        {
            if (ids == null)
            {
                return;
            }
            foreach (var id in ids)
            {
                // Each Add takes the lock on its own, so another thread may see the range half
                // added. The version may move several times in one call.
                Add(id);
            }
        }

        /// <summary>Read-only, so it may be asked any number of times.</summary>
        public bool Contains(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            lock (_gate)
            {
                return _ids.Contains(id);
            }
        }

        /// <summary>
        /// Which key a pickup answers for. Without a content id, or outside a content scope
        /// while its born id is not taken, it is its born key; otherwise its content key,
        /// and inside a content scope its born id is marked as taken.
        /// </summary>
        public RefKind Name(string bornId, string contentId, bool contentScope)
        {
            // With no content id the born key always wins. Outside a scope the content key is
            // chosen only once the born id is taken, and a scoped call brings that about: after
            // Name("b", "c", true), Name("b", "c", false) also answers Content.
            if (string.IsNullOrEmpty(contentId) || (!contentScope && !Contains(bornId)))
            {
                return RefKind.Born;
            }
            if (contentScope)
            {
                Add(bornId);
            }
            return RefKind.Content;
        }

        /// <summary>
        /// Take the id of everything among `placed` that is not yet held and that `isGone`
        /// reports as gone right now.
        /// Returns how many were new.
        /// </summary>
        public int TakeGone(IEnumerable<string> placed, Func<string, bool> isGone)
        {
            if (placed == null || isGone == null)
            {
                return 0;
            }
            var fresh = 0;
            foreach (var id in placed)
            {
                // Contains comes first so isGone is never asked about an id already held. Add
                // still decides, so an id another thread took in between is not counted.
                if (!string.IsNullOrEmpty(id) && !Contains(id) && isGone(id) && Add(id))
                {
                    fresh++;
                }
            }
            return fresh;
        }

        /// <summary>The held ids and the version they answer, read together, sorted
        /// ordinally so the result is deterministic.</summary>
        public string[] Snapshot(out long version)
        {
            lock (_gate)
            {
                var all = new string[_ids.Count];
                _ids.CopyTo(all);
                Array.Sort(all, StringComparer.Ordinal);
                // The version is read under the same lock as the copy, so it answers exactly these
                // ids.
                version = _version;
                return all;
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                _ids.Clear();
                // Clear moves the version even when nothing was held.
                _version++;
            }
        }
    }
}
