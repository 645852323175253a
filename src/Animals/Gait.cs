/*
 * Four horse gaits, in rising order of speed from Walk to Gallop.
 */
namespace Animals
{
    public enum Gait
    {
        Walk = 0,
        Trot = 1,
        Canter = 2,
        Gallop = 3,
    }
}
