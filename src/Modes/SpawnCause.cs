namespace Modes
{
    /// <summary>Why a body is being put in the world: a player arriving, coming back after a death, or the story placing them.</summary>
    public enum SpawnCause
    {
        Join,
        Respawn,
        StoryMode,
    }
}
