// Stand-in for Unity UI's legacy Text: holds its string; nothing is drawn.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = string.Empty;

        protected Text()
        {
        }

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                value ??= string.Empty;
                if (m_Text == value)
                {
                    return;
                }
                m_Text = value;
                SetVerticesDirty();
            }
        }

        /// <summary>No glyphs are made: the mesh stays empty.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }
}
