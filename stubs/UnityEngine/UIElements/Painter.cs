// Stand-in for UI Toolkit's painting: MeshGenerationContext, Painter2D (paths are checked and counted, nothing is drawn) and MeshWriteData.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>What an element's generateVisualContent paints with.</summary>
    public class MeshGenerationContext
    {
        private Painter2D _painter;

        internal MeshGenerationContext()
        {
        }

        public Painter2D painter2D
        {
            get { return _painter ??= new Painter2D(); }
        }

        /// <summary>Space for a mesh of so many vertices and indices; writing past it throws, as in Unity.</summary>
        public MeshWriteData Allocate(int vertexCount, int indexCount)
        {
            if (vertexCount < 0 || indexCount < 0 || vertexCount > ushort.MaxValue + 1)
            {
                throw new ArgumentOutOfRangeException(nameof(vertexCount));
            }
            return new MeshWriteData(vertexCount, indexCount);
        }
    }

    /// <summary>A mesh being written: vertices, then indices, each within what was allocated.</summary>
    public class MeshWriteData
    {
        private readonly Vertex[] _vertices;
        private readonly ushort[] _indices;
        private int _nextVertex;
        private int _nextIndex;

        internal MeshWriteData(int vertexCount, int indexCount)
        {
            _vertices = new Vertex[vertexCount];
            _indices = new ushort[indexCount];
        }

        public void SetNextVertex(Vertex vertex)
        {
            if (_nextVertex >= _vertices.Length)
            {
                throw new InvalidOperationException("More vertices written than allocated (" + _vertices.Length + ").");
            }
            _vertices[_nextVertex++] = vertex;
        }

        public void SetNextIndex(ushort index)
        {
            if (_nextIndex >= _indices.Length)
            {
                throw new InvalidOperationException("More indices written than allocated (" + _indices.Length + ").");
            }
            if (index >= _vertices.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index " + index + " names no allocated vertex.");
            }
            _indices[_nextIndex++] = index;
        }

    }

    public struct Vertex
    {
        /// <summary>The z a vertex in front of everything takes.</summary>
        public const float nearZ = -1f;

        public Vector3 position;
        public Color32 tint;
    }

    /// <summary>
    /// A vector painter: sub-paths are built with MoveTo, LineTo, arcs and curves and closed with
    /// Stroke or Fill. Nothing reaches a screen; the path is kept only to count what was drawn.
    /// </summary>
    public class Painter2D
    {
        private bool _open;
        private Vector2 _at;

        public float lineWidth { get; set; } = 1f;

        public Color strokeColor { get; set; } = Color.black;

        public Color fillColor { get; set; } = Color.white;

        public LineJoin lineJoin { get; set; }

        public LineCap lineCap { get; set; }

        /// <summary>How many strokes and fills were made.</summary>
        internal int Drawn { get; private set; }

        /// <summary>The pen's place: where the last path call left it.</summary>
        internal Vector2 Pen
        {
            get { return _at; }
        }

        /// <summary>Dashes for the strokes that follow: so long drawn, so long left; (0, 0) is solid again.</summary>
        public void SetDashPattern(float dash, float gap)
        {
            Dash = dash > 0f && gap > 0f ? new Vector2(dash, gap) : Vector2.zero;
        }

        internal Vector2 Dash { get; private set; }

        public void BeginPath()
        {
            _open = false;
        }

        public void ClosePath()
        {
        }

        public void MoveTo(Vector2 pos)
        {
            _at = pos;
            _open = true;
        }

        public void LineTo(Vector2 pos)
        {
            _at = pos;
            _open = true;
        }

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            float end = endAngle.ToRadians();
            _at = center + new Vector2(Mathf.Cos(end), Mathf.Sin(end)) * radius;
            _open = true;
        }

        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            _at = p3;
            _open = true;
        }

        public void Stroke()
        {
            if (_open)
            {
                Drawn++;
            }
        }

        public void Fill(FillRule fillRule = FillRule.NonZero)
        {
            if (_open)
            {
                Drawn++;
            }
        }
    }
}
