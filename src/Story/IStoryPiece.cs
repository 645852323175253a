namespace Story
{
    /// <summary>A trigger, condition, action or schedule activity that can say in one line what it does.</summary>
    public interface IStoryPiece
    {
        /// <summary>The line shown for the piece; null to show its type's name.</summary>
        string Describe();
    }
}
