// Stand-in for Unity's BoxCollider2D: a box of the given size around the offset, turned and scaled with its transform.
namespace UnityEngine
{
    public sealed class BoxCollider2D : Collider2D
    {
        private Vector2 _size = Vector2.one;

        public Vector2 size
        {
            get { return _size; }
            set
            {
                _size = value;
                ShapeChanged();
            }
        }

        internal override Shape2D Build(Space2D space)
        {
            Vector2 half = _size * 0.5f;
            Vector2 c = offset;
            return Shape2D.Quad(
                space.Point(new Vector2(c.x - half.x, c.y - half.y)),
                space.Point(new Vector2(c.x + half.x, c.y - half.y)),
                space.Point(new Vector2(c.x + half.x, c.y + half.y)),
                space.Point(new Vector2(c.x - half.x, c.y + half.y)));
        }
    }
}
