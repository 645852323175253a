// Stand-in for Unity's compute shaders and GPU buffers: kernels and parameters are held, dispatches run nothing; buffers keep their bytes.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        internal List<string> _kernels = new List<string>();
        internal PropertySheet _sheet = new PropertySheet();
        internal Dictionary<(int, int), object> _bound = new Dictionary<(int, int), object>();
        internal List<string> _keywords = new List<string>();

        private ComputeShader()
        {
        }

        /// <summary>For the engine's parts (the assets stand-in): a compute shader of a name whose kernels are as listed.</summary>
        internal static ComputeShader Make(string name, IEnumerable<string> kernels)
        {
            var shader = new ComputeShader { name = name };
            if (kernels != null)
            {
                shader._kernels.AddRange(kernels);
            }
            return shader;
        }

        /// <summary>The kernel's index; a kernel not yet known is taken as declared (the source is not read).</summary>
        public int FindKernel(string name)
        {
            int index = _kernels.IndexOf(name);
            if (index < 0)
            {
                _kernels.Add(name);
                index = _kernels.Count - 1;
            }
            return index;
        }

        public void SetFloat(string name, float val) => _sheet.Set(Shader.PropertyToID(name), val);
        public void SetFloat(int nameID, float val) => _sheet.Set(nameID, val);
        public void SetInt(string name, int val) => _sheet.Set(Shader.PropertyToID(name), val);
        public void SetInt(int nameID, int val) => _sheet.Set(nameID, val);
        public void SetVector(string name, Vector4 val) => _sheet.Set(Shader.PropertyToID(name), val);
        public void SetVector(int nameID, Vector4 val) => _sheet.Set(nameID, val);
        public void SetMatrix(string name, Matrix4x4 val) => _sheet.Set(Shader.PropertyToID(name), val);
        public void SetMatrix(int nameID, Matrix4x4 val) => _sheet.Set(nameID, val);
        public void SetInts(string name, params int[] values) => _sheet.Set(Shader.PropertyToID(name), (int[])values.Clone());
        public void SetInts(int nameID, params int[] values) => _sheet.Set(nameID, (int[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => _sheet.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => _sheet.Set(nameID, (Vector4[])values.Clone());

        public void SetTexture(int kernelIndex, string name, Texture texture) => Bind(kernelIndex, Shader.PropertyToID(name), texture);
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => Bind(kernelIndex, nameID, texture);
        /// <summary>
        /// The mip level is ignored in these two overloads, while Unity binds that mip level of the
        /// texture.
        /// </summary>
        public void SetTexture(int kernelIndex, string name, Texture texture, int mipLevel) => Bind(kernelIndex, Shader.PropertyToID(name), texture);
        public void SetTexture(int kernelIndex, int nameID, Texture texture, int mipLevel) => Bind(kernelIndex, nameID, texture);
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => Bind(kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => Bind(kernelIndex, nameID, buffer);
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => Bind(kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => Bind(kernelIndex, nameID, buffer);

        private void Bind(int kernelIndex, int nameID, object value)
        {
            if (kernelIndex < 0 || kernelIndex >= _kernels.Count)
            {
                throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range", nameof(kernelIndex));
            }
            _bound[(kernelIndex, nameID)] = value;
        }

        /// <summary>Would run the kernel on the GPU; no kernel code exists here, so nothing changes.</summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            if (kernelIndex < 0 || kernelIndex >= _kernels.Count)
            {
                throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range", nameof(kernelIndex));
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword))
            {
                _keywords.Add(keyword);
            }
        }

    }

    /// <summary>The bytes of a GPU buffer, held on the CPU: what SetData puts in, GetData reads back.</summary>
    public class ComputeBuffer : IDisposable
    {
        internal byte[] _data;
        private readonly int _count;
        private readonly int _stride;
        private bool _released;

        public ComputeBuffer(int count, int stride)
            : this(count, stride, ComputeBufferType.Default)
        {
        }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
            : this(count, stride, type, ComputeBufferMode.Immutable)
        {
        }

        /// <summary>
        /// The type and usage arguments are not kept in this stub, while Unity creates the GPU
        /// buffer according to them.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type, ComputeBufferMode usage)
        {
            if (count <= 0)
            {
                throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            }
            if (stride <= 0 || stride % 4 != 0 || stride > 2048)
            {
                throw new ArgumentException("Invalid stride " + stride + " for Compute Buffer - must be greater than 0, less than 2048 and a multiple of 4.", nameof(stride));
            }
            _count = count;
            _stride = stride;
            _data = new byte[(long)count * stride];
        }

        public int count
        {
            get { return _count; }
        }

        public int stride
        {
            get { return _stride; }
        }

        public string name { get; set; }

        public bool IsValid()
        {
            return !_released;
        }

        /// <summary>
        /// Only marks the buffer as released here, so its bytes stay held, while Unity frees the
        /// buffer's GPU memory.
        /// </summary>
        public void Release()
        {
            _released = true;
        }

        public void Dispose()
        {
            Release();
        }

        public void SetData(Array data)
        {
            BufferBytes.Set(_data, data, 0, 0, data.Length);
        }

        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            BufferBytes.Set(_data, data, managedBufferStartIndex, computeBufferStartIndex * _stride, count);
        }

        public void SetData<T>(List<T> data) where T : struct
        {
            BufferBytes.Set(_data, MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(data)), 0);
        }

        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            BufferBytes.Set(_data, MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(data).Slice(managedBufferStartIndex, count)), computeBufferStartIndex * _stride);
        }

        public void SetData<T>(NativeArray<T> data) where T : struct
        {
            BufferBytes.Set(_data, MemoryMarshal.AsBytes(data.AsReadOnlySpan()), 0);
        }

        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            BufferBytes.Set(_data, MemoryMarshal.AsBytes(data.AsReadOnlySpan().Slice(nativeBufferStartIndex, count)), computeBufferStartIndex * _stride);
        }

        public void GetData(Array data)
        {
            BufferBytes.Get(_data, data, 0, 0, data.Length);
        }

        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            BufferBytes.Get(_data, data, managedBufferStartIndex, computeBufferStartIndex * _stride, count);
        }
    }

    /// <summary>A GPU buffer of a kind (structured, vertex, index ...); its bytes are held on the CPU.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] _data;
        private readonly int _count;
        private readonly int _stride;
        private readonly Target _target;
        private bool _released;

        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2,
            CopySource = 4,
            CopyDestination = 8,
            Structured = 16,
            Raw = 32,
            Append = 64,
            Counter = 128,
            Constant = 512
        }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0)
            {
                throw new ArgumentException("Attempting to create a zero length graphics buffer");
            }
            _target = target;
            _count = count;
            _stride = stride;
            _data = new byte[(long)count * stride];
        }

        public int count
        {
            get { return _count; }
        }

        public int stride
        {
            get { return _stride; }
        }

        public Target target
        {
            get { return _target; }
        }

        public string name { get; set; }

        public bool IsValid()
        {
            return !_released;
        }

        public void Release()
        {
            _released = true;
        }

        public void Dispose()
        {
            Release();
        }

        public void SetData(Array data)
        {
            BufferBytes.Set(_data, data, 0, 0, data.Length);
        }

        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count)
        {
            BufferBytes.Set(_data, data, managedBufferStartIndex, graphicsBufferStartIndex * _stride, count);
        }

        public void SetData<T>(List<T> data) where T : struct
        {
            BufferBytes.Set(_data, MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(data)), 0);
        }

        public void SetData<T>(NativeArray<T> data) where T : struct
        {
            BufferBytes.Set(_data, MemoryMarshal.AsBytes(data.AsReadOnlySpan()), 0);
        }

        public void GetData(Array data)
        {
            BufferBytes.Get(_data, data, 0, 0, data.Length);
        }

        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            BufferBytes.Get(_data, data, managedBufferStartIndex, computeBufferStartIndex * _stride, count);
        }
    }

    /// <summary>Copies between a buffer's bytes and a managed array of any blittable element type.</summary>
    internal static class BufferBytes
    {
        internal static void Set(byte[] buffer, ReadOnlySpan<byte> bytes, int at)
        {
            if (at < 0 || at + bytes.Length > buffer.Length)
            {
                throw new ArgumentException("SetData: the data (" + bytes.Length + " bytes at " + at + ") does not fit the buffer (" + buffer.Length + " bytes).");
            }
            bytes.CopyTo(buffer.AsSpan(at));
        }

        internal static void Set(byte[] buffer, Array data, int start, int at, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int length = count * size;
                if (at < 0 || at + length > buffer.Length || start < 0 || start + count > data.Length)
                {
                    throw new ArgumentException("SetData: the data (" + length + " bytes at " + at + ") does not fit the buffer (" + buffer.Length + " bytes).");
                }
                Marshal.Copy(pinned.AddrOfPinnedObject() + start * size, buffer, at, length);
            }
            finally
            {
                pinned.Free();
            }
        }

        internal static void Get(byte[] buffer, Array data, int start, int at, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int length = Math.Min(count * size, buffer.Length - at);
                if (length > 0)
                {
                    Marshal.Copy(buffer, at, pinned.AddrOfPinnedObject() + start * size, length);
                }
            }
            finally
            {
                pinned.Free();
            }
        }
    }

    public enum ComputeBufferType
    {
        Default = 0,
        Raw = 1,
        Append = 2,
        Counter = 4,
        Constant = 8,
        Structured = 16
    }

    public enum ComputeBufferMode
    {
        Immutable = 0,
        Dynamic = 1
    }
}
