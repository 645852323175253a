// Stand-in for Unity's SpriteRenderer: a sprite, its tint, flips and draw mode; its bounds come from the sprite.
namespace UnityEngine
{
    public sealed class SpriteRenderer : Renderer
    {
        private static Material _defaultMaterial;

        private Sprite _sprite;
        private Vector2 _size;
        private bool _sizeSet;

        public Sprite sprite
        {
            get { return _sprite; }
            set { _sprite = value; }
        }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        public bool flipY { get; set; }

        public SpriteDrawMode drawMode { get; set; } = SpriteDrawMode.Simple;

        public SpriteMaskInteraction maskInteraction { get; set; } = SpriteMaskInteraction.None;

        public SpriteSortPoint spriteSortPoint { get; set; } = SpriteSortPoint.Center;

        /// <summary>The drawn size in units: the sprite's own in Simple mode, the one set in Sliced and Tiled modes.</summary>
        public Vector2 size
        {
            get
            {
                if (drawMode != SpriteDrawMode.Simple && _sizeSet)
                {
                    return _size;
                }
                if (_sprite is null)
                {
                    return _sizeSet ? _size : Vector2.zero;
                }
                Vector3 s = _sprite.bounds.size;
                return new Vector2(s.x, s.y);
            }
            set
            {
                _size = value;
                _sizeSet = true;
            }
        }

        internal static Material SpriteDefault
        {
            get
            {
                if (_defaultMaterial is null || _defaultMaterial._destroyed)
                {
                    _defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default"))
                    {
                        name = "Sprite-Lit-Default",
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                }
                return _defaultMaterial;
            }
        }

        internal override Material DefaultMaterial
        {
            get { return SpriteDefault; }
        }

        internal override bool HasContent
        {
            get { return _sprite is not null && !_sprite._destroyed; }
        }

        internal override Bounds LocalExtent
        {
            get
            {
                if (!HasContent)
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                Bounds local = _sprite.bounds;
                if (drawMode != SpriteDrawMode.Simple && _sizeSet)
                {
                    // Sliced and tiled sprites grow around the pivot, keeping its place as a fraction of the rect.
                    Rect rect = _sprite.rect;
                    Vector2 pivot = new Vector2(rect.width > 0f ? _sprite.pivot.x / rect.width : 0.5f, rect.height > 0f ? _sprite.pivot.y / rect.height : 0.5f);
                    Vector3 centre = new Vector3((0.5f - pivot.x) * _size.x, (0.5f - pivot.y) * _size.y, 0f);
                    local = new Bounds(centre, new Vector3(_size.x, _size.y, local.size.z));
                }
                Vector3 c = local.center;
                if (flipX)
                {
                    c.x = -c.x;
                }
                if (flipY)
                {
                    c.y = -c.y;
                }
                local.center = c;
                return local;
            }
        }
    }
}
