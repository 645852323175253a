// Stand-in for UI Toolkit's inline style (IStyle): what code sets on an element, read back as set; layout reads it too.
namespace UnityEngine.UIElements
{
    /// <summary>The style set on the element itself; a property never set reads as StyleKeyword.Null.</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only part of Unity's IStyle is declared here. Unity also has properties such as
        /// marginRight, maxWidth, paddingTop and paddingBottom, so code that sets them will not
        /// compile against this stub.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }

        StyleEnum<Position> position { get; set; }

        StyleEnum<Visibility> visibility { get; set; }

        StyleEnum<Overflow> overflow { get; set; }

        StyleEnum<FlexDirection> flexDirection { get; set; }

        StyleEnum<Wrap> flexWrap { get; set; }

        StyleEnum<Align> alignItems { get; set; }

        StyleEnum<WhiteSpace> whiteSpace { get; set; }

        StyleEnum<TextOverflow> textOverflow { get; set; }

        StyleEnum<TextAnchor> unityTextAlign { get; set; }

        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }

        StyleLength width { get; set; }

        StyleLength height { get; set; }

        StyleLength minWidth { get; set; }

        StyleLength minHeight { get; set; }

        StyleLength maxHeight { get; set; }

        StyleLength left { get; set; }

        StyleLength top { get; set; }

        StyleLength right { get; set; }

        StyleLength bottom { get; set; }

        StyleLength marginLeft { get; set; }

        StyleLength marginTop { get; set; }

        StyleLength marginBottom { get; set; }

        StyleLength paddingLeft { get; set; }

        StyleLength paddingRight { get; set; }

        StyleFloat borderLeftWidth { get; set; }

        StyleFloat borderTopWidth { get; set; }

        StyleFloat borderRightWidth { get; set; }

        StyleFloat borderBottomWidth { get; set; }

        StyleLength borderTopLeftRadius { get; set; }

        StyleLength borderTopRightRadius { get; set; }

        StyleLength borderBottomLeftRadius { get; set; }

        StyleLength borderBottomRightRadius { get; set; }

        StyleColor borderLeftColor { get; set; }

        StyleColor borderTopColor { get; set; }

        StyleColor borderRightColor { get; set; }

        StyleColor borderBottomColor { get; set; }

        StyleFloat flexGrow { get; set; }

        StyleFloat flexShrink { get; set; }

        StyleFloat opacity { get; set; }

        StyleColor color { get; set; }

        StyleColor backgroundColor { get; set; }

        StyleColor unityBackgroundImageTintColor { get; set; }

        StyleBackground backgroundImage { get; set; }

        StyleBackgroundSize backgroundSize { get; set; }

        StyleBackgroundRepeat backgroundRepeat { get; set; }

        StyleLength fontSize { get; set; }

        StyleLength letterSpacing { get; set; }

        StyleFontDefinition unityFontDefinition { get; set; }

        StyleRotate rotate { get; set; }

        StyleScale scale { get; set; }

        StyleTranslate translate { get; set; }

        StyleTransformOrigin transformOrigin { get; set; }
    }

    /// <summary>
    /// Each setter here only stores the value. In Unity, setting an inline style property also
    /// marks the element so that its style, layout and drawing are redone.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;

        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;

        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;

        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;

        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;

        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;

        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;

        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;

        public StyleEnum<TextOverflow> textOverflow { get; set; } = StyleKeyword.Null;

        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;

        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;

        public StyleLength width { get; set; } = StyleKeyword.Null;

        public StyleLength height { get; set; } = StyleKeyword.Null;

        public StyleLength minWidth { get; set; } = StyleKeyword.Null;

        public StyleLength minHeight { get; set; } = StyleKeyword.Null;

        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;

        public StyleLength left { get; set; } = StyleKeyword.Null;

        public StyleLength top { get; set; } = StyleKeyword.Null;

        public StyleLength right { get; set; } = StyleKeyword.Null;

        public StyleLength bottom { get; set; } = StyleKeyword.Null;

        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;

        public StyleLength marginTop { get; set; } = StyleKeyword.Null;

        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;

        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;

        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;

        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;

        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;

        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;

        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;

        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;

        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;

        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;

        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;

        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;

        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;

        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;

        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;

        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;

        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;

        public StyleFloat opacity { get; set; } = StyleKeyword.Null;

        public StyleColor color { get; set; } = StyleKeyword.Null;

        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;

        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;

        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;

        public StyleBackgroundSize backgroundSize { get; set; } = StyleKeyword.Null;

        public StyleBackgroundRepeat backgroundRepeat { get; set; } = StyleKeyword.Null;

        public StyleLength fontSize { get; set; } = StyleKeyword.Null;

        public StyleLength letterSpacing { get; set; } = StyleKeyword.Null;

        public StyleFontDefinition unityFontDefinition { get; set; } = StyleKeyword.Null;

        public StyleRotate rotate { get; set; } = StyleKeyword.Null;

        public StyleScale scale { get; set; } = StyleKeyword.Null;

        public StyleTranslate translate { get; set; } = StyleKeyword.Null;

        public StyleTransformOrigin transformOrigin { get; set; } = StyleKeyword.Null;
    }
}
