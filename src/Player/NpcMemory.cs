namespace Player
{
    /// <summary>
    /// Where the foe was last seen, and for how long that sighting still counts.
    /// </summary>
    public class NpcMemory
    {
        /// <summary>
        /// Seconds the current sighting still counts.
        /// </summary>
        float _left;

        /// <summary>Where the foe was last seen.</summary>
        public UnityEngine.Vector2 LastKnown { get; private set; }
        /// <summary>Whether there is a trail at all.</summary>
        public bool HasTrail { get; private set; }
        /// <summary>Whether the trail is still worth chasing.</summary>
        public bool Warm => HasTrail && _left > 0f;

        /// <summary>Cools the trail down; once its time has run out the trail is dropped.</summary>
        public void Fade(float dt)
        {
            // Once time runs out Warm is false at once, but the trail itself is only dropped on
            // the next call.
            if (_left > 0f) _left -= dt;
            else HasTrail = false;
        }

        /// <summary>Drops the trail at once.</summary>
        public void Forget()
        {
            HasTrail = false;
            _left = 0f;
        }

        /// <summary>Records a sighting and keeps it warm for the given time.</summary>
        public void Saw(UnityEngine.Vector2 where, float duration)
        {
            // A new sighting replaces the old one and its time, even with a shorter duration.
            LastKnown = where;
            HasTrail = true;
            _left = duration;
        }
    }
}
