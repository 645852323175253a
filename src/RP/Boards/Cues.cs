using System;
using System.Collections.Generic;

namespace RP.Boards
{
    /// The sounds a board asks for while it steps, held until it flushes them to whoever plays
    /// them. A board with no player set stays silent; the cues are dropped at the flush.
    public sealed class Cues
    {
        private struct Cue
        {
            public string Set;
            public float Volume;
            public float Pitch;
        }

        private readonly List<Cue> _held = new List<Cue>();

        /// Plays one sound: the sound set, its volume and its pitch.
        public Action<string, float, float> Play;

        public void Add(string set, float volume, float pitch)
        {
            if (string.IsNullOrEmpty(set) || volume <= 0f) return;
            _held.Add(new Cue { Set = set, Volume = volume, Pitch = pitch });
        }

        /// Plays what was asked for since the last flush, in order, and forgets it.
        public void Flush()
        {
            if (_held.Count == 0) return;
            if (Play != null)
                foreach (Cue c in _held) Play(c.Set, c.Volume, c.Pitch);
            _held.Clear();
        }
    }
}
