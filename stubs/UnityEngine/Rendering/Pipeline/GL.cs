// Stand-in for Unity's GL: immediate-mode drawing (which draws nothing), the matrix stack, clears of the active target, and the device projection.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GL
    {
        public const int LINES = 1;

        private static readonly Stack<(Matrix4x4 Model, Matrix4x4 Projection)> _stack = new Stack<(Matrix4x4, Matrix4x4)>();
        private static Matrix4x4 _projection = Matrix4x4.identity;
        private static int _mode = -1;

        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        /// <summary>The projection as the device wants it; the stand-in device uses OpenGL's conventions, so it is unchanged.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            return proj;
        }

        /// <summary>Clears the active render texture's colour (the screen holds no pixels).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            Clear(clearDepth, clearColor, backgroundColor, 1f);
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            RenderTexture target = RenderTexture.active;
            if (clearColor && target != null)
            {
                target.Clear(backgroundColor);
            }
        }

        public static void PushMatrix()
        {
            _stack.Push((modelview, _projection));
        }

        public static void PopMatrix()
        {
            if (_stack.Count == 0)
            {
                Debug.LogError("Matrix stack underflow");
                return;
            }
            (Matrix4x4 model, Matrix4x4 projection) = _stack.Pop();
            modelview = model;
            _projection = projection;
        }

        public static void LoadProjectionMatrix(Matrix4x4 mat)
        {
            _projection = mat;
        }

        /// <summary>Starts a run of vertices; Begin inside Begin is an error, as in Unity.</summary>
        public static void Begin(int mode)
        {
            if (_mode >= 0)
            {
                Debug.LogError("GL.Begin was called twice without GL.End in between.");
            }
            _mode = mode;
        }

        public static void End()
        {
            _mode = -1;
        }

        public static void Color(Color c)
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }

        public static void Vertex(Vector3 v)
        {
        }

        public static void TexCoord2(float x, float y)
        {
        }

        public static void Viewport(Rect pixelRect)
        {
        }

        public static void Flush()
        {
        }
    }
}
