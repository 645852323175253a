/*
 * Defines two byte enums: when a kick takes effect, and why a link ended, from shutdown through to
 * error.
 */
namespace Net.Session
{
    public enum KickWhen : byte
    {
        Never = 0,
        Now = 1,
        Later = 2,
    }

    public enum LinkEnd : byte
    {
        Shutdown = 0,
        Disconnected = 1,
        TimedOut = 2,
        Unreachable = 3,
        ClosedByRemote = 4,
        ClosedByUs = 5,
        AuthFailed = 6,
        Error = 7,
    }
}
