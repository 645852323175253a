namespace Modding.Bench.Overlay
{
    /// <summary>What one of our resources a mod lays over is.</summary>
    public enum OverKind
    {
        Other,
        Picture,
        Pixel,
        Sound,
        Text,
    }
}
