/*
 * One byte constant, Pet, set apart from the Petted constant in EvNpcsPet.
 */
namespace Animals
{
    public static class ReqNpcsPet
    {
        public const byte Pet = 138;
    }
}
