/*
 * Holds one byte constant, Petted, as a compile-time value for callers.
 */
namespace Animals
{
    public static class EvNpcsPet
    {
        public const byte Petted = 150;
    }
}
