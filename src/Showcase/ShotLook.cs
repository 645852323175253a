namespace Showcase
{
    /// <summary> A picture's colouring, in the order of PhotoLook.Names. </summary>
    public enum ShotLook
    {
        AsItIs,
        Autumn,
        Faded,
        Chronicle,
        Ink,
        ColdMorning,
        Dusk,
    }

    /// <summary> A picture's frame, in the order of Photo.Frames and Photo.FrameAspects. </summary>
    public enum ShotFrame
    {
        WholeScreen,
        Thirds,
        Square,
        Portrait45,
        Upright916,
        Cinema,
    }
}
