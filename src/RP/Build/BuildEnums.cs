/*
 * Defines building kinds, garden growth stages and a flag set for what changed on a build.
 */
using System;

namespace RP.Build
{
    /// <summary>
    /// State and Gone are bits, so both at once is 3.
    /// </summary>
    [Flags]
    public enum BuildChange : byte
    {
        None = 0,
        State = 1,
        Gone = 2,
    }

    public enum BuildKind : byte
    {
        None = 0,
        LeanTo = 1,
        Tent = 2,
        Fence = 3,
        Gate = 4,
        Shed = 5,
        Workbench = 6,
        ChoppingBlock = 7,
        DryingRack = 8,
        Bedroll = 9,
        LimePit = 10,
        FleshingBeam = 11,
        TanningVat = 12,
        TawingTub = 13,
        RenderingKettle = 14,
        SmokingRack = 15,
        GardenBed = 16,
        ClayOven = 17,
        BrewingVat = 18,
        Quern = 19,
    }

    /// <summary>
    /// Stages count up from Sown (0) to Bolted (4).
    /// </summary>
    public enum GardenStage : byte
    {
        Sown = 0,
        Young = 1,
        Grown = 2,
        Ripe = 3,
        Bolted = 4,
    }
}
