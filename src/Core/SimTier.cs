/*
 * Byte-sized simulation tiers: Active, Near and Dormant, with Active as zero.
 */
namespace Core
{
    public enum SimTier : byte
    {
        Active = 0,
        Near = 1,
        Dormant = 2,
    }
}
