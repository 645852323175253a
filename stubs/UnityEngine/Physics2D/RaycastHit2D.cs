// Stand-in for Unity's RaycastHit2D: what a ray or shape cast met, where, and how far along.
namespace UnityEngine
{
    public struct RaycastHit2D
    {
        private Collider2D _collider;
        private Vector2 _point;
        private Vector2 _normal;
        private Vector2 _centroid;
        private float _distance;
        private float _fraction;

        internal RaycastHit2D(Collider2D collider, Vector2 point, Vector2 normal, Vector2 centroid, float distance, float fraction)
        {
            _collider = collider;
            _point = point;
            _normal = normal;
            _centroid = centroid;
            _distance = distance;
            _fraction = fraction;
        }

        public Collider2D collider
        {
            get { return _collider; }
        }

        /// <summary>Where the surface was met, in world space.</summary>
        public Vector2 point
        {
            get { return _point; }
            set { _point = value; }
        }

        /// <summary>The surface's normal where it was met, pointing back toward the cast.</summary>
        public Vector2 normal
        {
            get { return _normal; }
            set { _normal = value; }
        }

        /// <summary>Where the cast shape's centre was when it met the surface.</summary>
        public Vector2 centroid
        {
            get { return _centroid; }
            set { _centroid = value; }
        }

        public float distance
        {
            get { return _distance; }
            set { _distance = value; }
        }

        /// <summary>How far along the cast (0 to 1) the surface was met.</summary>
        public float fraction
        {
            get { return _fraction; }
            set { _fraction = value; }
        }
    }
}
