// Stand-in for Unity's CircleCollider2D: a circle around the offset.
namespace UnityEngine
{
    public sealed class CircleCollider2D : Collider2D
    {
        private float _radius = 0.5f;

        public float radius
        {
            get { return _radius; }
            set
            {
                _radius = value;
                ShapeChanged();
            }
        }

        internal override Shape2D Build(Space2D space)
        {
            return Shape2D.Circle(space.Point(offset), _radius * space.Scale);
        }
    }
}
