namespace Modes
{
    /// <summary>Where a process stands on its path through a session (see FlowMachine).</summary>
    public enum FlowStage
    {
        Idle,
        Joining,
        Loading,
        SceneLoaded,
        Settling,
        Preparing,
        Starting,
        Waiting,
        Playing,
        Leaving,
        Failed,
    }
}
