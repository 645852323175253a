namespace Player
{
    /// <summary>
    /// What a replicated weapon does this frame, from its weapon word (SwingClock.Step): start a
    /// swing (and how many seconds to catch up), keep swinging, call a swing off, or show a windup.
    /// </summary>
    public struct SwingPlan
    {
        /// <summary>A swing starts this frame.</summary>
        public bool Start;
        /// <summary>A swing is under way (or starting).</summary>
        public bool Swinging;
        /// <summary>A swing thrown early here was called off.</summary>
        public bool Cancel;
        /// <summary>The swing starts out of a windup shown here.</summary>
        public bool FromWindup;
        /// <summary>How far drawn the weapon shows, 0 to 1, between blows.</summary>
        public float Windup;
        /// <summary>Seconds a late start is moved on by.</summary>
        public float CatchUp;
    }
}
