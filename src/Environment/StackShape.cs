namespace Environment
{
    /// <summary>How a stack is built up: a squared block, against a wall, a loose heap, or one row.</summary>
    public enum StackShape
    {
        Block,
        AgainstWall,
        Heap,
        Single
    }
}
