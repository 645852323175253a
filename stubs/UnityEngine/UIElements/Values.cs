// Stand-in for UI Toolkit's style value types: Length, Angle, Background, FontDefinition and the transform and background shapes.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>A length in pixels or in percent of the parent's size.</summary>
    public struct Length : IEquatable<Length>
    {
        public Length(float value)
            : this(value, LengthUnit.Pixel)
        {
        }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }

        public LengthUnit unit { get; set; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        /// <summary>The length in pixels, given the size a percent is of.</summary>
        internal float Of(float whole) => unit == LengthUnit.Percent ? whole * value / 100f : value;

        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);

        public bool Equals(Length other) => value.Equals(other.value) && unit == other.unit;

        public override bool Equals(object obj) => obj is Length other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(value, unit);

        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    /// <summary>An angle in one of four units.</summary>
    public struct Angle : IEquatable<Angle>
    {
        public Angle(float value)
            : this(value, AngleUnit.Degree)
        {
        }

        public Angle(float value, AngleUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }

        public AngleUnit unit { get; set; }

        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);

        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);

        public static Angle Turns(float value) => new Angle(value, AngleUnit.Turn);

        public float ToDegrees()
        {
            switch (unit)
            {
                case AngleUnit.Gradian: return value * 0.9f;
                case AngleUnit.Radian: return value * Mathf.Rad2Deg;
                case AngleUnit.Turn: return value * 360f;
                default: return value;
            }
        }

        public float ToRadians() => ToDegrees() * Mathf.Deg2Rad;

        public static implicit operator Angle(float value) => new Angle(value);

        /// <summary>
        /// In this stub, Angle declares no == or != operators, so two angles can be compared only
        /// through Equals; Unity's Angle does define both operators.
        /// </summary>
        public bool Equals(Angle other) => value.Equals(other.value) && unit == other.unit;

        public override bool Equals(object obj) => obj is Angle other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    /// <summary>A turn about the element's transform origin.</summary>
    public struct Rotate : IEquatable<Rotate>
    {
        public Rotate(Angle angle)
        {
            this.angle = angle;
        }

        public Angle angle { get; set; }

        public bool Equals(Rotate other) => angle.Equals(other.angle);

        public override bool Equals(object obj) => obj is Rotate other && Equals(other);

        public override int GetHashCode() => angle.GetHashCode();
    }

    public struct Scale : IEquatable<Scale>
    {
        public Scale(Vector2 scale)
        {
            value = new Vector3(scale.x, scale.y, 1f);
        }

        public Scale(Vector3 scale)
        {
            value = scale;
        }

        public Vector3 value { get; set; }

        public bool Equals(Scale other) => value == other.value;

        public override bool Equals(object obj) => obj is Scale other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();
    }

    public struct Translate : IEquatable<Translate>
    {
        public Translate(Length x, Length y)
            : this(x, y, 0f)
        {
        }

        public Translate(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Length x { get; set; }

        public Length y { get; set; }

        public float z { get; set; }

        public bool Equals(Translate other) => x == other.x && y == other.y && z.Equals(other.z);

        public override bool Equals(object obj) => obj is Translate other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    /// <summary>The point that scale and rotate turn about; unset, it is the middle.</summary>
    public struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public TransformOrigin(Length x, Length y)
            : this(x, y, 0f)
        {
        }

        public TransformOrigin(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Length x { get; set; }

        public Length y { get; set; }

        public float z { get; set; }

        public bool Equals(TransformOrigin other) => x == other.x && y == other.y && z.Equals(other.z);

        public override bool Equals(object obj) => obj is TransformOrigin other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct BackgroundSize : IEquatable<BackgroundSize>
    {
        public BackgroundSize(Length sizeX, Length sizeY)
        {
            x = sizeX;
            y = sizeY;
            sizeType = BackgroundSizeType.Length;
        }

        public BackgroundSize(BackgroundSizeType sizeType)
        {
            x = default;
            y = default;
            this.sizeType = sizeType;
        }

        public BackgroundSizeType sizeType { get; set; }

        public Length x { get; set; }

        public Length y { get; set; }

        public bool Equals(BackgroundSize other) => sizeType == other.sizeType && x == other.x && y == other.y;

        public override bool Equals(object obj) => obj is BackgroundSize other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(sizeType, x, y);
    }

    public struct BackgroundRepeat : IEquatable<BackgroundRepeat>
    {
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY)
        {
            x = repeatX;
            y = repeatY;
        }

        public Repeat x { get; set; }

        public Repeat y { get; set; }

        public bool Equals(BackgroundRepeat other) => x == other.x && y == other.y;

        public override bool Equals(object obj) => obj is BackgroundRepeat other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    /// <summary>A background picture: a texture or a sprite.</summary>
    public struct Background : IEquatable<Background>
    {
        /// <summary>
        /// This stub holds only a texture or a sprite; Unity's Background can also carry a render
        /// texture or a vector image.
        /// </summary>
        public Texture2D texture { get; set; }

        public Sprite sprite { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };

        public static Background FromSprite(Sprite s) => new Background { sprite = s };

        public bool Equals(Background other) => texture == other.texture && sprite == other.sprite;

        public override bool Equals(object obj) => obj is Background other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(texture, sprite);
    }

    /// <summary>The font text is set in.</summary>
    public struct FontDefinition : IEquatable<FontDefinition>
    {
        /// <summary>
        /// This stub holds only a Font; Unity's FontDefinition can instead carry a font asset.
        /// </summary>
        public Font font { get; set; }

        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };

        public bool Equals(FontDefinition other) => font == other.font;

        public override bool Equals(object obj) => obj is FontDefinition other && Equals(other);

        public override int GetHashCode() => font != null ? font.GetHashCode() : 0;
    }
}
