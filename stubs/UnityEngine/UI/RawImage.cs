// Stand-in for Unity UI's RawImage: shows a texture (or a part of it) over its rect.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        protected RawImage()
        {
        }

        public Texture texture
        {
            get { return m_Texture; }
            set
            {
                if (ReferenceEquals(m_Texture, value))
                {
                    return;
                }
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        /// <summary>The texture, or white when there is none.</summary>
        public override Texture mainTexture
        {
            get { return m_Texture is not null ? m_Texture : Texture2D.whiteTexture; }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            AddQuad(vh, GetPixelAdjustedRect(), color, m_UVRect);
        }
    }
}
