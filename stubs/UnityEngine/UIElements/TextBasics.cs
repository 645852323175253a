// Stand-in for the engine's text basics that UI Toolkit styles name: Font, FontStyle, TextAnchor, and ScaleMode for images.
namespace UnityEngine
{
    /// <summary>A font asset; the stand-in draws no glyphs, so it holds only its name.</summary>
    public class Font : Object
    {
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }
}
