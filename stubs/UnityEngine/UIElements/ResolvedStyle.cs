// Stand-in for UI Toolkit's resolved style: the values in effect after layout and inheritance, worked out from the inline style.
namespace UnityEngine.UIElements
{
    public interface IResolvedStyle
    {
        float width { get; }

        float height { get; }

        Color color { get; }

        float opacity { get; }
    }

    /// <summary>Sizes come from the last layout (NaN before it); colour is inherited up the tree (black when nothing sets it).</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _owner;

        internal ResolvedStyle(VisualElement owner)
        {
            _owner = owner;
        }

        public float width
        {
            get { return _owner.layout.width; }
        }

        public float height
        {
            get { return _owner.layout.height; }
        }

        public Color color
        {
            get
            {
                for (VisualElement e = _owner; e != null; e = e.parent)
                {
                    StyleColor c = e.style.color;
                    if (c.IsSet)
                    {
                        return c.value;
                    }
                }
                return Color.black;
            }
        }

        public float opacity
        {
            get
            {
                StyleFloat o = _owner.style.opacity;
                return o.IsSet ? Mathf.Clamp01(o.value) : 1f;
            }
        }
    }
}
