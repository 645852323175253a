/*
 * Byte-sized settle states: Busy, Still, Settled or TimedOut, with Busy as the default.
 */
namespace Core
{
    public enum SettleState : byte
    {
        Busy = 0,
        Still = 1,
        Settled = 2,
        TimedOut = 3,
    }
}
