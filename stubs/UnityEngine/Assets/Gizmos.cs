// Stand-in for Unity's Gizmos: editor drawing aids; the colour and matrix are kept, nothing is drawn.
namespace UnityEngine
{
    public static class Gizmos
    {
        private static Color _color = Color.white;
        private static Matrix4x4 _matrix = Matrix4x4.identity;

        public static Color color
        {
            get { return _color; }
            set { _color = value; }
        }

        public static Matrix4x4 matrix
        {
            get { return _matrix; }
            set { _matrix = value; }
        }

        /// <summary>
        /// This and the other Draw methods do nothing here, unlike Unity, which draws each shape in
        /// the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }
    }
}
