namespace Player
{
    /// <summary>
    /// What became of an arrow that reached a body, as the judging side tells it: it passed him by,
    /// stuck in him, stuck in his shield, glanced off, or was turned by his guard. Sent as one byte.
    /// </summary>
    public enum ArrowFate : byte
    {
        Passed,
        Stuck,
        Shield,
        Glance,
        Guarded
    }
}
