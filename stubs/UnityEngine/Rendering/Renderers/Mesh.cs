// Stand-in for Unity's Mesh: vertices, their attributes and index lists held on the CPU; bounds computed from them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds what is set through either API: the per-attribute one (vertices, uv, colors ...) or
    /// the raw one (a vertex layout and its bytes). Positions set raw read back through
    /// <see cref="vertices"/> as the layout describes them (32- or 16-bit floats).
    /// </summary>
    public sealed class Mesh : Object
    {
        internal Vector3[] _vertices = Array.Empty<Vector3>();
        internal Vector3[] _normals = Array.Empty<Vector3>();
        internal Vector4[] _tangents = Array.Empty<Vector4>();
        internal Color[] _colors = Array.Empty<Color>();
        internal Vector4[][] _uvs = new Vector4[8][];
        internal int[] _uvDimensions = new int[8];
        internal List<int[]> _indices = new List<int[]> { Array.Empty<int>() };
        internal List<MeshTopology> _topologies = new List<MeshTopology> { MeshTopology.Triangles };
        internal Bounds _bounds;
        internal IndexFormat _indexFormat = IndexFormat.UInt16;
        internal bool _readable = true;
        internal VertexAttributeDescriptor[] _layout;
        internal byte[][] _streams;
        internal int _rawCount;

        public Mesh()
        {
        }

        public IndexFormat indexFormat
        {
            get { return _indexFormat; }
            set { _indexFormat = value; }
        }

        public bool isReadable
        {
            get { return _readable; }
        }

        public int vertexCount
        {
            get { return _layout != null ? _rawCount : _vertices.Length; }
        }

        public int subMeshCount
        {
            get { return _indices.Count; }
            set
            {
                value = Math.Max(0, value);
                while (_indices.Count < value)
                {
                    _indices.Add(Array.Empty<int>());
                    _topologies.Add(MeshTopology.Triangles);
                }
                if (_indices.Count > value)
                {
                    _indices.RemoveRange(value, _indices.Count - value);
                    _topologies.RemoveRange(value, _topologies.Count - value);
                }
            }
        }

        public Bounds bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }

        public int vertexBufferCount
        {
            get { return _layout != null ? _streams.Length : 1; }
        }

        public int GetVertexBufferStride(int stream)
        {
            if (_layout != null)
            {
                return StrideOf(stream);
            }
            int stride = 12;
            if (_normals.Length > 0) stride += 12;
            if (_tangents.Length > 0) stride += 16;
            if (_colors.Length > 0) stride += 4;
            for (int i = 0; i < _uvs.Length; i++)
            {
                if (_uvs[i] != null)
                {
                    stride += 4 * Math.Max(2, _uvDimensions[i]);
                }
            }
            return stream == 0 ? stride : 0;
        }

        public uint GetIndexCount(int submesh)
        {
            return (uint)_indices[submesh].Length;
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _tangents = Array.Empty<Vector4>();
            _colors = Array.Empty<Color>();
            _uvs = new Vector4[8][];
            _uvDimensions = new int[8];
            _indices = new List<int[]> { Array.Empty<int>() };
            _topologies = new List<MeshTopology> { MeshTopology.Triangles };
            _bounds = default;
            _rawCount = 0;
            if (_layout != null)
            {
                _streams = new byte[_streams.Length][];
                for (int i = 0; i < _streams.Length; i++)
                {
                    _streams[i] = Array.Empty<byte>();
                }
            }
            if (!keepVertexLayout)
            {
                _layout = null;
                _streams = null;
            }
        }

        /// <summary>
        /// Does nothing in this stub, whereas in Unity it marks the mesh's buffers as ones that
        /// will be updated often.
        /// </summary>
        public void MarkDynamic()
        {
        }

        /// <summary>Would send the mesh to the GPU; with markNoLongerReadable its data can no longer be read by scripts.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Nothing is uploaded here, and the data stays readable through every getter. In
            // Unity, a mesh marked no longer readable drops its CPU copy, and reading its vertices
            // then logs an error.
            if (markNoLongerReadable)
            {
                _readable = false;
            }
        }

        public void RecalculateBounds()
        {
            Vector3[] points = Positions();
            if (points.Length == 0)
            {
                _bounds = default;
                return;
            }
            var box = new Bounds(points[0], Vector3.zero);
            for (int i = 1; i < points.Length; i++)
            {
                box.Encapsulate(points[i]);
            }
            _bounds = box;
        }

        // ---------------------------------------------------------------- per-attribute data

        public Vector3[] vertices
        {
            get { return (Vector3[])Positions().Clone(); }
            set
            {
                // This stub accepts an array of any length without checking it. Unity logs an
                // error when the new vertex array has fewer vertices than the index lists
                // reference.
                _vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])_normals.Clone(); }
            // This setter and the other per-vertex setters below (tangents, colors, uv channels)
            // keep an array of any length. Unity logs an error and ignores one whose length
            // differs from the vertex count.
            set { _normals = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])_tangents.Clone(); }
            set { _tangents = value == null ? Array.Empty<Vector4>() : (Vector4[])value.Clone(); }
        }

        public Color[] colors
        {
            get { return (Color[])_colors.Clone(); }
            set { _colors = value == null ? Array.Empty<Color>() : (Color[])value.Clone(); }
        }

        public Color32[] colors32
        {
            get
            {
                var all = new Color32[_colors.Length];
                for (int i = 0; i < all.Length; i++)
                {
                    all[i] = PixelFormats.ToColor32(_colors[i]);
                }
                return all;
            }
            set
            {
                _colors = new Color[value?.Length ?? 0];
                for (int i = 0; i < _colors.Length; i++)
                {
                    _colors[i] = PixelFormats.ToColor(value[i]);
                }
            }
        }

        public Vector2[] uv
        {
            get { return GetUV2(0); }
            set { SetUV2(0, value); }
        }

        public Vector2[] uv2
        {
            get { return GetUV2(1); }
            set { SetUV2(1, value); }
        }

        public Vector2[] uv3
        {
            get { return GetUV2(2); }
            set { SetUV2(2, value); }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < _indices.Count; i++)
                {
                    if (_topologies[i] == MeshTopology.Triangles)
                    {
                        all.AddRange(_indices[i]);
                    }
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        private Vector2[] GetUV2(int channel)
        {
            Vector4[] values = _uvs[channel];
            if (values == null)
            {
                return Array.Empty<Vector2>();
            }
            var uv = new Vector2[values.Length];
            for (int i = 0; i < uv.Length; i++)
            {
                uv[i] = new Vector2(values[i].x, values[i].y);
            }
            return uv;
        }

        private void SetUV2(int channel, Vector2[] uvs)
        {
            SetChannel(channel, uvs, 2, v => new Vector4(v.x, v.y, 0f, 0f));
        }

        private void SetChannel<T>(int channel, IReadOnlyList<T> values, int dimension, Func<T, Vector4> widen)
        {
            if (channel < 0 || channel >= _uvs.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(channel));
            }
            if (values == null)
            {
                _uvs[channel] = null;
                return;
            }
            var wide = new Vector4[values.Count];
            for (int i = 0; i < wide.Length; i++)
            {
                wide[i] = widen(values[i]);
            }
            _uvs[channel] = wide;
            _uvDimensions[channel] = dimension;
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

        public void SetVertices(Vector3[] inVertices, int start, int length)
        {
            vertices = new ArraySegment<Vector3>(inVertices, start, length).ToArray();
        }

        public void SetVertices(List<Vector3> inVertices, int start, int length)
        {
            vertices = inVertices.GetRange(start, length).ToArray();
        }

        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();

        public void SetUVs(int channel, Vector2[] uvs) => SetChannel(channel, uvs, 2, v => new Vector4(v.x, v.y, 0f, 0f));
        public void SetUVs(int channel, List<Vector2> uvs) => SetChannel(channel, uvs, 2, v => new Vector4(v.x, v.y, 0f, 0f));
        public void SetUVs(int channel, Vector3[] uvs) => SetChannel(channel, uvs, 3, v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, List<Vector3> uvs) => SetChannel(channel, uvs, 3, v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, Vector4[] uvs) => SetChannel(channel, uvs, 4, v => v);
        public void SetUVs(int channel, List<Vector4> uvs) => SetChannel(channel, uvs, 4, v => v);

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public void SetIndices(ushort[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(indices == null ? null : Array.ConvertAll(indices, i => (int)i), topology, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices<T>(NativeArray<T> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) where T : struct
        {
            int[] list;
            if (typeof(T) == typeof(ushort))
            {
                ReadOnlySpan<ushort> shorts = MemoryMarshal.Cast<T, ushort>(indices.AsReadOnlySpan());
                list = new int[shorts.Length];
                for (int i = 0; i < list.Length; i++)
                {
                    list[i] = shorts[i];
                }
            }
            else
            {
                list = MemoryMarshal.Cast<T, int>(indices.AsReadOnlySpan()).ToArray();
            }
            SetIndices(list, topology, submesh, calculateBounds, baseVertex);
        }

        /// <summary>Sets a submesh's index list; each index must name an existing vertex.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= _indices.Count)
            {
                throw new IndexOutOfRangeException("SetIndices: submesh " + submesh + " out of range (" + _indices.Count + ").");
            }
            indices ??= Array.Empty<int>();
            int count = vertexCount;
            var list = new int[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                // This stub adds baseVertex into the stored indices, so GetIndexCount, triangles
                // and the bounds check all see absolute indices. Unity keeps the base vertex apart
                // for each submesh, readable through GetBaseVertex.
                int index = indices[i] + baseVertex;
                if (index < 0 || index >= count)
                {
                    Debug.LogError("Mesh.SetIndices: index " + index + " is out of bounds (" + count + " vertices).");
                    return;
                }
                list[i] = index;
            }
            _indices[submesh] = list;
            _topologies[submesh] = topology;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        // ---------------------------------------------------------------- raw vertex data

        /// <summary>Gives the mesh a vertex layout of attributes (each in the stream it names) for <paramref name="vertexCount"/> vertices.</summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            if (attributes == null || attributes.Length == 0)
            {
                throw new ArgumentException("SetVertexBufferParams needs at least one attribute.");
            }
            _layout = (VertexAttributeDescriptor[])attributes.Clone();
            int streams = 0;
            foreach (VertexAttributeDescriptor attribute in _layout)
            {
                streams = Math.Max(streams, attribute.stream + 1);
            }
            _streams = new byte[streams][];
            _rawCount = vertexCount;
            for (int s = 0; s < streams; s++)
            {
                _streams[s] = new byte[vertexCount * StrideOf(s)];
            }
            _vertices = Array.Empty<Vector3>();
        }

        public void SetVertexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            SetVertexBytes(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(data).Slice(dataStart, count)), meshBufferStart * Marshal.SizeOf<T>(), stream, flags);
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            SetVertexBytes(MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)), meshBufferStart * Marshal.SizeOf<T>(), stream, flags);
        }

        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            SetVertexBytes(MemoryMarshal.AsBytes(data.AsReadOnlySpan().Slice(dataStart, count)), meshBufferStart * Marshal.SizeOf<T>(), stream, flags);
        }

        private void SetVertexBytes(ReadOnlySpan<byte> bytes, int at, int stream, MeshUpdateFlags flags)
        {
            if (_layout == null || stream < 0 || stream >= _streams.Length)
            {
                throw new ArgumentException("SetVertexBufferData: call SetVertexBufferParams first (stream " + stream + ").");
            }
            if (at + bytes.Length > _streams[stream].Length)
            {
                throw new ArgumentException("SetVertexBufferData: the data runs past the end of the vertex buffer.");
            }
            bytes.CopyTo(_streams[stream].AsSpan(at));
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                RecalculateBounds();
            }
        }

        private int StrideOf(int stream)
        {
            int stride = 0;
            foreach (VertexAttributeDescriptor attribute in _layout)
            {
                if (attribute.stream == stream)
                {
                    stride += attribute.ByteSize;
                }
            }
            return stride;
        }

        /// <summary>The positions: as set, or read out of the raw vertex buffer.</summary>
        private Vector3[] Positions()
        {
            if (_layout == null)
            {
                return _vertices;
            }
            int offset = 0;
            VertexAttributeDescriptor position = default;
            bool found = false;
            foreach (VertexAttributeDescriptor attribute in _layout)
            {
                if (attribute.attribute == VertexAttribute.Position)
                {
                    position = attribute;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return Array.Empty<Vector3>();
            }
            foreach (VertexAttributeDescriptor attribute in _layout)
            {
                if (attribute.attribute == VertexAttribute.Position)
                {
                    break;
                }
                if (attribute.stream == position.stream)
                {
                    offset += attribute.ByteSize;
                }
            }
            byte[] data = _streams[position.stream];
            int stride = StrideOf(position.stream);
            var points = new Vector3[_rawCount];
            for (int i = 0; i < points.Length; i++)
            {
                int at = i * stride + offset;
                float x = position.Read(data, at, 0);
                float y = position.dimension > 1 ? position.Read(data, at, 1) : 0f;
                float z = position.dimension > 2 ? position.Read(data, at, 2) : 0f;
                points[i] = new Vector3(x, y, z);
            }
            return points;
        }
    }

    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        Points = 5
    }
}
