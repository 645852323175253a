using System.Collections.Generic;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// Keeps time on loose things by their key. What lies there at the first look is scenery and is never taken.
    /// The rest expires once it has lain too long, and the oldest go first where more lie about than may.
    /// </summary>
    public sealed class LootClock
    {
        readonly Dictionary<uint, float> _since = new Dictionary<uint, float>();
        readonly HashSet<uint> _scenery = new HashSet<uint>();
        readonly HashSet<uint> _seen = new HashSet<uint>();
        readonly List<uint> _gone = new List<uint>();
        readonly List<KeyValuePair<uint, float>> _oldest = new List<KeyValuePair<uint, float>>();
        bool _looked;

        /// <summary>How many things are being timed.</summary>
        public int Count => _since.Count;

        /// <summary>Whether the thing already lay there at the first look.</summary>
        public bool IsScenery(uint id) => _scenery.Contains(id);

        /// <summary>Takes in what lies loose now and fills <paramref name="expired"/> with what has lain too long or too much.</summary>
        public void Look(IReadOnlyList<uint> loose, float now, float keep, int most, List<uint> expired)
        {
            expired.Clear();
            _seen.Clear();
            for(var i = 0; i < loose.Count; i++) _seen.Add(loose[i]);

            // Keys no longer lying loose are dropped, so a thing picked up and dropped again is
            // timed afresh, and scenery that has left stops being scenery.
            _gone.Clear();
            foreach(var id in _since.Keys)
                if(!_seen.Contains(id)) _gone.Add(id);
            foreach(var id in _gone) _since.Remove(id);
            _scenery.IntersectWith(_seen);

            for(var i = 0; i < loose.Count; i++)
            {
                var id = loose[i];
                // Only the first call takes scenery, even when that first list is empty.
                if(!_looked) _scenery.Add(id);
                else if(!_scenery.Contains(id) && !_since.ContainsKey(id)) _since[id] = now;
            }
            _looked = true;

            _oldest.Clear();
            _oldest.AddRange(_since);
            // Oldest first; equal times fall back to the key, so the order never varies.
            _oldest.Sort((a, b) => a.Value == b.Value ? a.Key.CompareTo(b.Key) : a.Value.CompareTo(b.Value));

            // With 45 timed and most 40, the 5 oldest go whatever their age. A negative most
            // counts as 0.
            var over = _oldest.Count - Mathf.Max(0, most);
            for(var i = 0; i < _oldest.Count; i++)
                if(i < over || now - _oldest[i].Value >= keep) expired.Add(_oldest[i].Key);

            // Expired keys are forgotten; one still lying at the next look is timed from then.
            foreach(var id in expired) _since.Remove(id);
        }

        /// <summary>Forgets everything, the scenery included.</summary>
        public void Clear()
        {
            _since.Clear();
            _scenery.Clear();
            _looked = false;
        }
    }
}
