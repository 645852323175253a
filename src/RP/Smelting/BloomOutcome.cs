namespace RP.Smelting
{
    /// <summary>What a bloom came to: a good bloom, a poor one, cast iron run out of it, or only a
    /// cake of slag.</summary>
    public enum BloomOutcome : byte
    {
        Slag,
        Poor,
        Good,
        Cast,
    }
}
