// Stand-in for Unity's SpriteMask: a sprite shape that masks sprites within a sorting range; it holds its settings and masks nothing.
namespace UnityEngine
{
    public sealed class SpriteMask : Renderer
    {
        private int _frontLayerId;
        private int _backLayerId;

        public Sprite sprite { get; set; }

        public float alphaCutoff { get; set; } = 0.2f;

        public bool isCustomRangeActive { get; set; }

        public int frontSortingLayerID
        {
            get { return _frontLayerId; }
            set { _frontLayerId = SortingLayer.IsValid(value) ? value : 0; }
        }

        public int frontSortingOrder { get; set; }

        public int backSortingLayerID
        {
            get { return _backLayerId; }
            set { _backLayerId = SortingLayer.IsValid(value) ? value : 0; }
        }

        public int backSortingOrder { get; set; }

        public SpriteSortPoint spriteSortPoint { get; set; } = SpriteSortPoint.Center;

        internal override bool HasContent
        {
            get { return sprite is not null && !sprite._destroyed; }
        }

        internal override Bounds LocalExtent
        {
            get { return HasContent ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero); }
        }
    }
}
