// Stand-in for Unity UI's Image: shows a sprite over its rect, with the fill and aspect settings it holds.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial360 = 4
        }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] private float m_FillAmount = 1f;

        protected Image()
        {
        }

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                if (ReferenceEquals(m_Sprite, value))
                {
                    return;
                }
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Type type
        {
            get { return m_Type; }
            set
            {
                m_Type = value;
                SetVerticesDirty();
            }
        }

        /// <summary>The sprite's texture, or white when there is no sprite.</summary>
        public override Texture mainTexture
        {
            get
            {
                Texture shown = m_Sprite is not null ? m_Sprite.texture : null;
                return shown is not null ? shown : Texture2D.whiteTexture;
            }
        }

        /// <summary>
        /// One quad over the rect, narrowed to the sprite's shape when the aspect is kept, and cut
        /// short along its axis when filled horizontally or vertically.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Rect uv = new Rect(0f, 0f, 1f, 1f);
            if (m_PreserveAspect && m_Sprite is not null && m_Sprite.rect.height > 0f && r.height > 0f)
            {
                float spriteAspect = m_Sprite.rect.width / m_Sprite.rect.height;
                float rectAspect = r.width / r.height;
                if (spriteAspect > rectAspect)
                {
                    float h = r.width / spriteAspect;
                    r = new Rect(r.x, r.y + (r.height - h) * 0.5f, r.width, h);
                }
                else
                {
                    float w = r.height * spriteAspect;
                    r = new Rect(r.x + (r.width - w) * 0.5f, r.y, w, r.height);
                }
            }
            if (m_Type == Type.Filled && m_FillMethod == FillMethod.Horizontal)
            {
                r.width *= m_FillAmount;
                uv.width *= m_FillAmount;
            }
            else if (m_Type == Type.Filled && m_FillMethod == FillMethod.Vertical)
            {
                r.height *= m_FillAmount;
                uv.height *= m_FillAmount;
            }
            AddQuad(vh, r, color, uv);
        }
    }
}
