namespace Player
{
    /// <summary>
    /// The vital a hit found beyond the flesh (see <see cref="Vitals"/>), or None. ThroatCut is a
    /// throat opened on a helpless man. Sent as one byte.
    /// </summary>
    public enum VitalHit : byte
    {
        None,
        Brain,
        Throat,
        Heart,
        Lung,
        Gut,
        Artery,
        ThroatCut
    }
}
