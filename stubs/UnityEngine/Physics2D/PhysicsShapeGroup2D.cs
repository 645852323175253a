// Stand-in for Unity's PhysicsShapeGroup2D and PhysicsShape2D: a list of primitive shapes and their vertices, as Collider2D.GetShapes fills it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class PhysicsShapeGroup2D
    {
        private readonly List<PhysicsShape2D> _shapes;
        private readonly List<Vector2> _vertices;

        public PhysicsShapeGroup2D(int shapeCapacity = 1, int vertexCapacity = 8)
        {
            _shapes = new List<PhysicsShape2D>(shapeCapacity);
            _vertices = new List<Vector2>(vertexCapacity);
        }

        public int shapeCount
        {
            get { return _shapes.Count; }
        }

        /// <summary>Carries the vertices into the world; GetShapes gives world-space vertices, so it is the identity.</summary>
        public Matrix4x4 localToWorldMatrix { get; set; } = Matrix4x4.identity;

        public void Clear()
        {
            _shapes.Clear();
            _vertices.Clear();
            localToWorldMatrix = Matrix4x4.identity;
        }

        public PhysicsShape2D GetShape(int shapeIndex)
        {
            return _shapes[shapeIndex];
        }

        /// <summary>Replaces <paramref name="vertices"/> with the shape's vertices (a circle's centre, a capsule's two ends ...).</summary>
        public void GetShapeVertices(int shapeIndex, List<Vector2> vertices)
        {
            PhysicsShape2D shape = _shapes[shapeIndex];
            vertices.Clear();
            vertices.AddRange(_vertices.GetRange(shape.vertexStartIndex, shape.vertexCount));
        }

        internal void Add(PhysicsShapeType2D type, float radius, Vector2[] vertices)
        {
            _shapes.Add(new PhysicsShape2D(type, radius, _vertices.Count, vertices.Length));
            _vertices.AddRange(vertices);
        }
    }

    public struct PhysicsShape2D
    {
        internal PhysicsShape2D(PhysicsShapeType2D shapeType, float radius, int vertexStartIndex, int vertexCount)
        {
            this.shapeType = shapeType;
            this.radius = radius;
            this.vertexStartIndex = vertexStartIndex;
            this.vertexCount = vertexCount;
        }

        public PhysicsShapeType2D shapeType { get; set; }

        public float radius { get; set; }

        public int vertexStartIndex { get; set; }

        public int vertexCount { get; set; }
    }
}
