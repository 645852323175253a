// Stand-in for UI Toolkit's style values: each holds a value or a keyword (Null means not set inline).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>A length, or a keyword.</summary>
    public struct StyleLength : IEquatable<StyleLength>
    {
        private Length _value;
        private StyleKeyword _keyword;

        /// <summary>
        /// This constructor always stores the length with the Undefined keyword. Unity's
        /// StyleLength turns a Length that is auto or none into the Auto or None keyword.
        /// </summary>
        public StyleLength(Length v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public Length value
        {
            // When the keyword is Auto or None, this returns default. Unity returns Length.Auto()
            // or Length.None() for those two keywords, and default only for other keywords. So
            // code that reads value to detect auto sees a different result here.
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                // Unity's setter also turns an auto or none Length into the matching keyword
                // instead of storing it. Here every Length is stored as a value.
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);

        public bool Equals(StyleLength other) => _keyword == other._keyword && EqualityComparer<Length>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleLength other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A number, or a keyword.</summary>
    public struct StyleFloat : IEquatable<StyleFloat>
    {
        private float _value;
        private StyleKeyword _keyword;

        public StyleFloat(float v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleFloat(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public float value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);

        public bool Equals(StyleFloat other) => _keyword == other._keyword && EqualityComparer<float>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleFloat other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A colour, or a keyword.</summary>
    public struct StyleColor : IEquatable<StyleColor>
    {
        private Color _value;
        private StyleKeyword _keyword;

        public StyleColor(Color v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public Color value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);

        public bool Equals(StyleColor other) => _keyword == other._keyword && EqualityComparer<Color>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleColor other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A background picture, or a keyword.</summary>
    public struct StyleBackground : IEquatable<StyleBackground>
    {
        private Background _value;
        private StyleKeyword _keyword;

        /// <summary>
        /// This stub builds a StyleBackground only from a Background or a keyword. Unity also has
        /// constructors from Texture2D, Sprite and VectorImage, and an implicit conversion from
        /// Texture2D, so assigning a texture straight to backgroundImage will not compile here.
        /// </summary>
        public StyleBackground(Background v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleBackground(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public Background value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);

        public bool Equals(StyleBackground other) => _keyword == other._keyword && EqualityComparer<Background>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleBackground other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A font, or a keyword.</summary>
    public struct StyleFontDefinition : IEquatable<StyleFontDefinition>
    {
        private FontDefinition _value;
        private StyleKeyword _keyword;

        public StyleFontDefinition(FontDefinition v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleFontDefinition(Font f)
        {
            _value = FontDefinition.FromFont(f);
            _keyword = StyleKeyword.Undefined;
        }

        public StyleFontDefinition(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public FontDefinition value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword keyword) => new StyleFontDefinition(keyword);
        public static bool operator ==(StyleFontDefinition a, StyleFontDefinition b) => a.Equals(b);
        public static bool operator !=(StyleFontDefinition a, StyleFontDefinition b) => !a.Equals(b);

        public bool Equals(StyleFontDefinition other) => _keyword == other._keyword && EqualityComparer<FontDefinition>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleFontDefinition other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A turn, or a keyword.</summary>
    public struct StyleRotate : IEquatable<StyleRotate>
    {
        private Rotate _value;
        private StyleKeyword _keyword;

        public StyleRotate(Rotate v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleRotate(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public Rotate value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.Equals(b);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !a.Equals(b);

        public bool Equals(StyleRotate other) => _keyword == other._keyword && EqualityComparer<Rotate>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleRotate other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A scale, or a keyword.</summary>
    public struct StyleScale : IEquatable<StyleScale>
    {
        private Scale _value;
        private StyleKeyword _keyword;

        public StyleScale(Scale v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleScale(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public Scale value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
        public static bool operator ==(StyleScale a, StyleScale b) => a.Equals(b);
        public static bool operator !=(StyleScale a, StyleScale b) => !a.Equals(b);

        public bool Equals(StyleScale other) => _keyword == other._keyword && EqualityComparer<Scale>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleScale other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A shift, or a keyword.</summary>
    public struct StyleTranslate : IEquatable<StyleTranslate>
    {
        private Translate _value;
        private StyleKeyword _keyword;

        public StyleTranslate(Translate v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleTranslate(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public Translate value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.Equals(b);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !a.Equals(b);

        public bool Equals(StyleTranslate other) => _keyword == other._keyword && EqualityComparer<Translate>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleTranslate other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A transform origin, or a keyword.</summary>
    public struct StyleTransformOrigin : IEquatable<StyleTransformOrigin>
    {
        private TransformOrigin _value;
        private StyleKeyword _keyword;

        public StyleTransformOrigin(TransformOrigin v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleTransformOrigin(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public TransformOrigin value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword keyword) => new StyleTransformOrigin(keyword);
        public static bool operator ==(StyleTransformOrigin a, StyleTransformOrigin b) => a.Equals(b);
        public static bool operator !=(StyleTransformOrigin a, StyleTransformOrigin b) => !a.Equals(b);

        public bool Equals(StyleTransformOrigin other) => _keyword == other._keyword && EqualityComparer<TransformOrigin>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleTransformOrigin other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A background size, or a keyword.</summary>
    public struct StyleBackgroundSize : IEquatable<StyleBackgroundSize>
    {
        private BackgroundSize _value;
        private StyleKeyword _keyword;

        public StyleBackgroundSize(BackgroundSize v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleBackgroundSize(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public BackgroundSize value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !a.Equals(b);

        public bool Equals(StyleBackgroundSize other) => _keyword == other._keyword && EqualityComparer<BackgroundSize>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleBackgroundSize other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A background repeat, or a keyword.</summary>
    public struct StyleBackgroundRepeat : IEquatable<StyleBackgroundRepeat>
    {
        private BackgroundRepeat _value;
        private StyleKeyword _keyword;

        public StyleBackgroundRepeat(BackgroundRepeat v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleBackgroundRepeat(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public BackgroundRepeat value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static implicit operator StyleBackgroundRepeat(StyleKeyword keyword) => new StyleBackgroundRepeat(keyword);
        public static bool operator ==(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => !a.Equals(b);

        public bool Equals(StyleBackgroundRepeat other) => _keyword == other._keyword && EqualityComparer<BackgroundRepeat>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleBackgroundRepeat other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }

    /// <summary>A choice of an enum, or a keyword.</summary>
    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        private T _value;
        private StyleKeyword _keyword;

        public StyleEnum(T v)
        {
            _value = v;
            _keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            _value = default;
            _keyword = keyword;
        }

        public T value
        {
            get { return _keyword == StyleKeyword.Undefined ? _value : default; }
            set
            {
                _value = value;
                _keyword = StyleKeyword.Undefined;
            }
        }

        public StyleKeyword keyword
        {
            get { return _keyword; }
            set { _keyword = value; }
        }

        /// <summary>True when a value (not a keyword) is set.</summary>
        internal bool IsSet => _keyword == StyleKeyword.Undefined;

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);

        public bool Equals(StyleEnum<T> other) => _keyword == other._keyword && EqualityComparer<T>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_keyword, value);

        public override string ToString() => _keyword == StyleKeyword.Undefined ? value.ToString() : _keyword.ToString();
    }
}
