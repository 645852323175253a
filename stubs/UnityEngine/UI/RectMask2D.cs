// Stand-in for Unity UI's RectMask2D: clips its children to its rect, less the padding; it holds the settings.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class RectMask2D : EventSystems.UIBehaviour
    {
        [SerializeField] private Vector4 m_Padding;
        [SerializeField] private Vector2Int m_Softness;

        protected RectMask2D()
        {
        }

        /// <summary>Left, bottom, right, top, taken in from the rect's edges.</summary>
        public Vector4 padding
        {
            get { return m_Padding; }
            set { m_Padding = value; }
        }

        public Vector2Int softness
        {
            get { return m_Softness; }
            set { m_Softness = new Vector2Int(Mathf.Max(0, value.x), Mathf.Max(0, value.y)); }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }
}
