namespace Work
{
    /// <summary>
    ///     How a body stands while working.
    /// </summary>
    public enum WorkPose
    {
        Stand,
        Bend,    // From the waist while still standing
        Kneel    // Down so the head is level with the work
    }

    /// <summary>What a body's hands show while the work is underway.</summary>
    public enum WorkHands
    {
        /// <summary>
        /// ChoreLook.For gives None with a standing pose for any kind of work it does not list, so
        /// nothing shows in hand.
        /// </summary>
        None,
        Cut,     // The knife that is doing it
        Chop,    // Hammered down onto the work - butchering
        Gather,  // What is being collected, in front of the body
        Milk,    // The two-hand squeeze
        Hold,    // Easing a beast that is on a line
        Pour,    // Lifting a bucket and tipping it down
        Fork     // The tool reaching in under something
    }
}
