// Stand-in for UnityEngine.Networking's upload and download handlers: the body a request sends, and what is kept of the body it gets back.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler : IDisposable
    {
        internal byte[] _data;

        /// <summary>The body's type, sent as Content-Type unless the request sets that header itself.</summary>
        public string contentType { get; set; }

        public byte[] data
        {
            get { return _data; }
        }

        public float progress { get; internal set; }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>Sends the bytes as they are.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            _data = data == null ? null : (byte[])data.Clone();
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        private byte[] _data;
        private bool _disposed;

        public bool isDone { get; internal set; }

        public string error { get; internal set; }

        /// <summary>The body as received; null for a handler that keeps nothing, or once disposed.</summary>
        public byte[] data
        {
            get { return _disposed ? null : GetData(); }
        }

        /// <summary>The body read as text (UTF-8 unless the response named another charset).</summary>
        public string text
        {
            get { return _disposed ? null : GetText(); }
        }

        internal string ContentType { get; private set; }

        protected virtual byte[] GetData()
        {
            return _data;
        }

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            return bytes == null ? null : TextEncoding().GetString(bytes);
        }

        /// <summary>Takes the whole body once the response has come; false when the handler can't use it.</summary>
        internal bool Receive(byte[] body, string contentType)
        {
            ContentType = contentType;
            _data = body ?? Array.Empty<byte>();
            string problem = Received(_data);
            error = problem;
            isDone = true;
            return problem == null;
        }

        /// <summary>For handlers that make something of the body; returns a problem, or null.</summary>
        internal virtual string Received(byte[] body)
        {
            return null;
        }

        private Encoding TextEncoding()
        {
            string type = ContentType;
            int at = type == null ? -1 : type.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                string name = type.Substring(at + 8).Trim().Trim('"');
                int end = name.IndexOf(';');
                if (end >= 0)
                {
                    name = name.Substring(0, end);
                }
                try
                {
                    return Encoding.GetEncoding(name);
                }
                catch (ArgumentException)
                {
                }
            }
            return new UTF8Encoding(false);
        }

        public virtual void Dispose()
        {
            _disposed = true;
        }
    }

    /// <summary>Keeps the body in memory, as data and as text.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www)
        {
            return www?.downloadHandler?.text;
        }
    }
}
