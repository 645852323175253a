namespace Zenrilin
{
    /// <summary>
    /// What bodies under the game master are told to do, sent and saved as one byte. None is no order, the
    /// body's own life; a saved order is one of None to Routine. Back is given by a muster calling its own
    /// people home, never from the panel.
    /// </summary>
    public enum ZenrilinOrder : byte
    {
        None,
        Move,
        Attack,
        Guard,
        Hold,
        Follow,
        Routine,
        Back,
    }
}
