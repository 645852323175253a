// Stand-in for TextMesh Pro's text layout enums.
namespace TMPro
{
    /// <summary>A horizontal part (1 left, 2 centre, 4 right, 8 justified, 16 flush) joined with a vertical part (256 top, 512 middle, 1024 bottom).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        Left = 513,
        Center = 514,
        Right = 516,
        Bottom = 1026
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Page = 5,
        Linked = 6
    }
}
