// Stand-in for UI Toolkit's style and behaviour enums (display, position, flex, text, scrolling, picking, painting).
namespace UnityEngine.UIElements
{
    public enum StyleKeyword
    {
        Undefined,
        Null,
        Auto,
        None,
        Initial
    }

    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum Position
    {
        Relative,
        Absolute
    }

    public enum Visibility
    {
        Visible,
        Hidden
    }

    public enum Overflow
    {
        Visible,
        Hidden
    }

    public enum FlexDirection
    {
        Column,
        ColumnReverse,
        Row,
        RowReverse
    }

    public enum Align
    {
        Auto,
        FlexStart,
        Center,
        FlexEnd,
        Stretch
    }

    public enum Wrap
    {
        /// <summary>
        /// Unity's Wrap also has WrapReverse, missing here.
        /// </summary>
        NoWrap,
        Wrap
    }

    public enum WhiteSpace
    {
        Normal,
        NoWrap
    }

    public enum TextOverflow
    {
        Clip,
        Ellipsis
    }

    public enum LengthUnit
    {
        Pixel,
        Percent
    }

    public enum AngleUnit
    {
        Degree,
        Gradian,
        Radian,
        Turn
    }

    public enum Repeat
    {
        NoRepeat,
        Space,
        Round,
        Repeat
    }

    public enum BackgroundSizeType
    {
        Length,
        Cover
    }

    /// <summary>Whether the pointer can land on an element (its children are asked either way).</summary>
    public enum PickingMode
    {
        Position,
        Ignore
    }

    public enum TrickleDown
    {
        NoTrickleDown,
        TrickleDown
    }

    public enum PropagationPhase
    {
        /// <summary>
        /// Unity has BubbleUp = 3, DefaultAction = 4 and DefaultActionAtTarget = 5; here BubbleUp
        /// is 4 and DefaultAction is missing.
        /// </summary>
        None,
        TrickleDown,
        AtTarget,
        DefaultActionAtTarget,
        BubbleUp
    }

    public enum ScrollViewMode
    {
        /// <summary>
        /// Unity's mode also has VerticalAndHorizontal, missing here.
        /// </summary>
        Vertical,
        Horizontal
    }

    public enum ScrollerVisibility
    {
        Auto,
        AlwaysVisible,
        Hidden
    }

    public enum LineCap
    {
        Butt,
        Round
    }

    public enum LineJoin
    {
        Miter,
        Bevel,
        Round
    }

    public enum ArcDirection
    {
        Clockwise
    }

    public enum FillRule
    {
        NonZero,
        OddEven
    }

    public enum PanelScaleMode
    {
        ConstantPixelSize,
        ConstantPhysicalSize,
        ScaleWithScreenSize
    }
}
