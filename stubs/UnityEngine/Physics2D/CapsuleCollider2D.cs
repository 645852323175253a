// Stand-in for Unity's CapsuleCollider2D: a box of the given size with fully rounded ends along its direction.
using System;

namespace UnityEngine
{
    public sealed class CapsuleCollider2D : Collider2D
    {
        private Vector2 _size = new Vector2(0.5f, 1f);
        private CapsuleDirection2D _direction = CapsuleDirection2D.Vertical;

        public Vector2 size
        {
            get { return _size; }
            set
            {
                _size = value;
                ShapeChanged();
            }
        }

        public CapsuleDirection2D direction
        {
            get { return _direction; }
            set
            {
                _direction = value;
                ShapeChanged();
            }
        }

        /// <summary>
        /// The size is scaled along the transform's axes; the radius is half the size across the
        /// capsule's direction, and the ends' centres lie that far in from each end (a capsule no
        /// longer than it is wide is a circle).
        /// </summary>
        internal override Shape2D Build(Space2D space)
        {
            float scaleX = space.X.magnitude;
            float scaleY = space.Y.magnitude;
            Vector2 axisX = scaleX > 1e-9f ? space.X / scaleX : Vector2.right;
            Vector2 axisY = scaleY > 1e-9f ? space.Y / scaleY : Vector2.up;
            float width = Math.Abs(_size.x) * scaleX;
            float height = Math.Abs(_size.y) * scaleY;
            bool upright = _direction == CapsuleDirection2D.Vertical;
            float radius = (upright ? width : height) * 0.5f;
            float reach = Math.Max(0f, (upright ? height : width) * 0.5f - radius);
            Vector2 along = (upright ? axisY : axisX) * reach;
            Vector2 centre = space.Point(offset);
            return Shape2D.Capsule(centre - along, centre + along, radius);
        }
    }
}
