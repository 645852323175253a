// Stand-in for MyBox's inspector attributes: marks that only its editor drawers read, holding what the game gives them.
using System;
using UnityEngine;

namespace MyBox
{
    public enum ButtonMethodDrawOrder
    {
        AfterInspector,
        BeforeInspector,
    }

    /// <summary>Shows a parameterless method as a button in the inspector.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ButtonMethodAttribute : PropertyAttribute
    {
        public readonly ButtonMethodDrawOrder DrawOrder;

        public ButtonMethodAttribute(ButtonMethodDrawOrder drawOrder = ButtonMethodDrawOrder.AfterInspector)
        {
            DrawOrder = drawOrder;
        }
    }

    /// <summary>Shows a field only while another field of the object has one of the given values (or is true), or, inverted, while it has none of them.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ConditionalFieldAttribute : PropertyAttribute
    {
        public readonly string FieldToCheck;
        public readonly bool Inverse;
        public readonly object[] CompareValues;

        public ConditionalFieldAttribute(string fieldToCheck, bool inverse = false, params object[] compareValues)
        {
            FieldToCheck = fieldToCheck;
            Inverse = inverse;
            CompareValues = compareValues ?? new object[0];
        }
    }

    /// <summary>A line across the inspector above a field, with an optional title.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SeparatorAttribute : PropertyAttribute
    {
        public readonly string Title;
        public readonly bool WithOffset;

        public SeparatorAttribute()
        {
            Title = "";
        }

        public SeparatorAttribute(string title, bool withOffset = false)
        {
            Title = title;
            WithOffset = withOffset;
        }
    }
}
