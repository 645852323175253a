// Stand-in for Unity's GL: immediate-mode drawing (which draws nothing), the matrix stack, clears of the active target, and the device projection.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int TRIANGLE_STRIP = 5;
        public const int QUADS = 7;
        public const int LINES = 1;
        public const int LINE_STRIP = 2;

        private static readonly Stack<(Matrix4x4 Model, Matrix4x4 Projection)> _stack = new Stack<(Matrix4x4, Matrix4x4)>();
        private static Matrix4x4 _projection = Matrix4x4.identity;
        private static int _mode = -1;

        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        public static bool wireframe { get; set; }

        public static bool sRGBWrite { get; set; }

        public static bool invertCulling { get; set; }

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

        public static void ClearWithSkybox(bool clearDepth, Camera camera)
        {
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

        public static void LoadIdentity()
        {
            modelview = Matrix4x4.identity;
        }

        public static void LoadOrtho()
        {
            modelview = Matrix4x4.identity;
            _projection = Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 100f);
        }

        public static void LoadPixelMatrix()
        {
            modelview = Matrix4x4.identity;
            _projection = Matrix4x4.Ortho(0f, Screen.width, 0f, Screen.height, -1f, 100f);
        }

        public static void LoadProjectionMatrix(Matrix4x4 mat)
        {
            _projection = mat;
        }

        public static void MultMatrix(Matrix4x4 m)
        {
            modelview = modelview * m;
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

        public static void TexCoord(Vector3 v)
        {
        }

        public static void Viewport(Rect pixelRect)
        {
        }

        public static void Flush()
        {
        }

        public static void IssuePluginEvent(System.IntPtr callback, int eventID)
        {
        }
    }
}
