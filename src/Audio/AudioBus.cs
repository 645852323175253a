namespace Audio
{
    /// <summary>
    /// Combat is 0, the bus a default value names.
    /// </summary>
    public enum AudioBus
    {
        Combat = 0,
        Footsteps = 1,
        World = 2,
        Ambience = 3,
        Music = 4,
        Voice = 5,
        Interface = 6,
        /// <summary>Ambience heard out of doors, on a group of its own so going inside can muffle it.</summary>
        AmbienceOutdoor = 7,
    }
}
