using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>Who is holding the game paused, and when it resumes.</summary>
    public sealed class PauseHolds
    {
        /// <summary>Whoever needs Time off; Time comes back on only when the set empties.</summary>
        public bool Any { get { return _holders.Count > 0; } }

        public int Count { get { return _holders.Count; } }

        public bool Holds(string who)
        {
            return _holders.Contains(who ?? "");
        }

        /// <summary>
        /// Names are compared ordinally, and a null name is stored as "".
        /// </summary>
        private readonly HashSet<string> _holders = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The time every holder resumes at.</summary>
        public float ResumeTo { get; private set; } = 1f;
        
        /// <summary>
        ///     Take a hold. Returns true when this is the first one, which is the only
        ///     transition the caller may stop Time on: a second holder must not push an
        ///     already paused game any further.
        /// </summary>
        public bool Take(string who, float now)
        {
            bool first = _holders.Count == 0;
            if (first)
            {
                // The time scale to resume to is captured only on the first hold. A non-positive
                // scale resumes to 1.
                ResumeTo = now > 0f ? now : 1f;
            }
            _holders.Add(who ?? "");
            return first;
        }

        /// <summary>Let go of a hold. Returns true when that emptied the set.</summary>
        public bool Release(string who, out float resumeTo)
        {
            resumeTo = ResumeTo;
            // This returns false if the name was not holding, or if other holds remain.
            return _holders.Remove(who ?? "") && _holders.Count == 0;
        }

        public void Clear()
        {
            _holders.Clear();
            ResumeTo = 1f;
        }
    }
}
