// Stand-in for Unity's AsyncGPUReadback: reads a texture's or buffer's held data as it is at the request, and completes on a later frame.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public static class AsyncGPUReadback
    {
        private static readonly List<ReadbackJob> _pending = new List<ReadbackJob>();

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            TextureFormat format = src is Texture2D texture ? texture.format : PixelFormats.Of(((RenderTexture)src).format);
            return Request(src, mipIndex, format, callback);
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            int w = src == null ? 0 : src.width;
            int h = src == null ? 0 : src.height;
            return Request(src, mipIndex, 0, w, 0, h, 0, 1, dstFormat, callback);
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback = null)
        {
            TextureFormat format = src is Texture2D texture ? texture.format : src is RenderTexture rt ? PixelFormats.Of(rt.format) : TextureFormat.RGBA32;
            return Request(src, mipIndex, x, width, y, height, z, depth, format, callback);
        }

        /// <summary>Copies the block out now, converted to <paramref name="dstFormat"/>; the request is done on the next frame's drawing.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            // The z and depth arguments are ignored and the depth is always 1 in this stub, while
            // Unity reads back that many slices of a 3D texture or texture array.
            var job = new ReadbackJob { Callback = callback, Width = width, Height = height, Depth = 1, Frame = Time.frameCount };
            PixelStore from = src == null || src._destroyed ? null : src.Pixels;
            // Any mip level other than 0 is reported as an error in this stub, while Unity reads
            // back the mip level asked for.
            if (from == null || mipIndex != 0 || width <= 0 || height <= 0 || x < 0 || y < 0 || x + width > from.Width || y + height > from.Height || !PixelFormats.IsSupported(dstFormat))
            {
                job.Error = true;
            }
            else
            {
                var block = new PixelStore(width, height, dstFormat);
                PixelStore.Copy(from, x, y, width, height, block, 0, 0);
                job.Data = block.Data;
            }
            return Queue(job);
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer buffer, Action<AsyncGPUReadbackRequest> callback = null)
        {
            return RequestBytes(buffer?._data, 0, buffer?._data.Length ?? 0, callback);
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer buffer, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
        {
            return RequestBytes(buffer?._data, offset, size, callback);
        }

        public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer, Action<AsyncGPUReadbackRequest> callback = null)
        {
            return RequestBytes(buffer?._data, 0, buffer?._data.Length ?? 0, callback);
        }

        public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
        {
            return RequestBytes(buffer?._data, offset, size, callback);
        }

        private static AsyncGPUReadbackRequest RequestBytes(byte[] data, int offset, int size, Action<AsyncGPUReadbackRequest> callback)
        {
            var job = new ReadbackJob { Callback = callback, Width = size, Height = 1, Depth = 1, Frame = Time.frameCount };
            if (data == null || offset < 0 || size < 0 || offset + size > data.Length)
            {
                job.Error = true;
            }
            else
            {
                job.Data = new byte[size];
                Buffer.BlockCopy(data, offset, job.Data, 0, size);
            }
            return Queue(job);
        }

        private static AsyncGPUReadbackRequest Queue(ReadbackJob job)
        {
            _pending.Add(job);
            return new AsyncGPUReadbackRequest(job);
        }

        /// <summary>Finishes the requests made before this frame (all of them when <paramref name="all"/>), calling their callbacks.</summary>
        internal static void CompleteDue(bool all)
        {
            if (_pending.Count == 0)
            {
                return;
            }
            int frame = Time.frameCount;
            var due = _pending.FindAll(j => all || j.Frame < frame);
            _pending.RemoveAll(due.Contains);
            foreach (ReadbackJob job in due)
            {
                Complete(job);
            }
        }

        internal static void Complete(ReadbackJob job)
        {
            if (job.Done)
            {
                return;
            }
            job.Done = true;
            _pending.Remove(job);
            if (job.Callback != null)
            {
                try
                {
                    job.Callback(new AsyncGPUReadbackRequest(job));
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void ResetAll()
        {
            _pending.Clear();
        }
    }

    internal sealed class ReadbackJob
    {
        internal byte[] Data;
        internal int Width;
        internal int Height;
        internal int Depth;
        internal int Frame;
        internal bool Done;
        internal bool Error;
        internal Action<AsyncGPUReadbackRequest> Callback;
    }

    /// <summary>A readback in flight: done once its frame has passed; its data is the bytes in the format asked for, row 0 at the bottom.</summary>
    public struct AsyncGPUReadbackRequest
    {
        private readonly ReadbackJob _job;

        internal AsyncGPUReadbackRequest(ReadbackJob job)
        {
            _job = job;
        }

        public bool done
        {
            get { return _job == null || _job.Done; }
        }

        public bool hasError
        {
            get { return _job == null || _job.Error; }
        }

        public int width
        {
            get { return _job?.Width ?? 0; }
        }

        public int height
        {
            get { return _job?.Height ?? 0; }
        }

        public int depth
        {
            get { return _job?.Depth ?? 0; }
        }

        /// <summary>
        /// Does nothing in this stub, while in Unity it refreshes the request's status; here a
        /// request finishes only through CompleteDue or Complete.
        /// </summary>
        public void Update()
        {
        }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (_job == null || !_job.Done)
            {
                throw new InvalidOperationException("Cannot access the data as it is not available");
            }
            if (_job.Error || _job.Data == null)
            {
                throw new InvalidOperationException("Cannot access the data as the request has an error");
            }
            if (layer != 0)
            {
                throw new ArgumentException("Layer index is out of range", nameof(layer));
            }
            return NativeArrayViews.Of<byte, T>(_job.Data);
        }
    }
}
