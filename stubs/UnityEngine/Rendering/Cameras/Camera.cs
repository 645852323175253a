// Stand-in for Unity's Camera: its view settings and the real projection math between world, viewport and screen; drawing makes no pixels.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Cameras that are enabled and active are listed (allCameras, main) and "render" each frame
    /// after LateUpdate: the pipeline's events are raised and a target texture is cleared to the
    /// background colour. Screen size comes from Screen, or from the target texture.
    /// </summary>
    public class Camera : Behaviour
    {
        private static readonly List<Camera> _live = new List<Camera>();
        private static Camera _current;

        private float _orthographicSize = 5f;
        private float _fieldOfView = 60f;
        private float _aspect = -1f;
        private Rect _rect = new Rect(0f, 0f, 1f, 1f);
        private RenderTexture _targetTexture;
        private Matrix4x4? _projection;
        private Matrix4x4? _worldToCamera;

        public bool orthographic { get; set; }

        public float orthographicSize
        {
            get { return _orthographicSize; }
            set { _orthographicSize = value; }
        }

        public float fieldOfView
        {
            get { return _fieldOfView; }
            set { _fieldOfView = Mathf.Clamp(value, 0.00001f, 179f); }
        }

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public float depth { get; set; }

        public int cullingMask { get; set; } = -1;

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public CameraType cameraType { get; set; } = CameraType.Game;

        public bool allowHDR { get; set; } = true;

        public RenderTexture targetTexture
        {
            get { return _targetTexture is null || _targetTexture._destroyed ? null : _targetTexture; }
            set { _targetTexture = value; }
        }

        /// <summary>The viewport as fractions of the target.</summary>
        public Rect rect
        {
            get { return _rect; }
            set { _rect = value; }
        }

        private Vector2 TargetSize
        {
            get
            {
                RenderTexture target = targetTexture;
                return target != null ? new Vector2(target.width, target.height) : new Vector2(Screen.width, Screen.height);
            }
        }

        public Rect pixelRect
        {
            get
            {
                Vector2 size = TargetSize;
                float xMin = Mathf.Clamp01(_rect.xMin) * size.x;
                float yMin = Mathf.Clamp01(_rect.yMin) * size.y;
                float xMax = Mathf.Clamp01(_rect.xMax) * size.x;
                float yMax = Mathf.Clamp01(_rect.yMax) * size.y;
                return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            }
            set
            {
                Vector2 size = TargetSize;
                _rect = new Rect(value.x / Math.Max(1f, size.x), value.y / Math.Max(1f, size.y), value.width / Math.Max(1f, size.x), value.height / Math.Max(1f, size.y));
            }
        }

        public int pixelWidth
        {
            get { return (int)pixelRect.width; }
        }

        public int pixelHeight
        {
            get { return (int)pixelRect.height; }
        }

        /// <summary>Width over height: the viewport's unless set by hand (ResetAspect goes back to it).</summary>
        public float aspect
        {
            get
            {
                if (_aspect > 0f)
                {
                    return _aspect;
                }
                Rect pixels = pixelRect;
                return pixels.height > 0f ? pixels.width / pixels.height : 1f;
            }
            set { _aspect = value; }
        }

        // ---------------------------------------------------------------- the cameras

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in _live)
                {
                    if (!camera._destroyed && camera._gameObject is not null && camera._gameObject.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        /// <summary>The camera being drawn right now, inside a render.</summary>
        public static Camera current
        {
            get { return _current; }
        }

        public static int allCamerasCount
        {
            get { return _live.Count; }
        }

        public static int GetAllCameras(Camera[] cameras)
        {
            if (cameras == null)
            {
                throw new ArgumentNullException(nameof(cameras));
            }
            int count = Math.Min(cameras.Length, _live.Count);
            for (int i = 0; i < count; i++)
            {
                cameras[i] = _live[i];
            }
            return count;
        }

        /// <summary>The enabled cameras in drawing order (by depth, then as enabled).</summary>
        internal static List<Camera> InDrawOrder()
        {
            var ordered = _live.FindAll(c => !c._destroyed);
            var stable = new List<Camera>(ordered);
            ordered.Sort((a, b) =>
            {
                int byDepth = a.depth.CompareTo(b.depth);
                return byDepth != 0 ? byDepth : stable.IndexOf(a).CompareTo(stable.IndexOf(b));
            });
            return ordered;
        }

        internal override void EngineEnable()
        {
            if (!_live.Contains(this))
            {
                _live.Add(this);
            }
        }

        internal override void EngineDisable()
        {
            _live.Remove(this);
        }

        internal static void ResetAll()
        {
            _live.Clear();
            _current = null;
        }

        /// <summary>Whether any enabled camera that draws <paramref name="layer"/> has the box in its view.</summary>
        internal static bool SeesAny(Bounds box, int layer)
        {
            foreach (Camera camera in _live)
            {
                if (!camera._destroyed && (camera.cullingMask & (1 << layer)) != 0 && camera.Sees(box))
                {
                    return true;
                }
            }
            return false;
        }

        private bool Sees(Bounds box)
        {
            Vector3 local = ToLocal(box.center);
            Vector3 extents = box.extents;
            if (local.z + extents.z < nearClipPlane || local.z - extents.z > farClipPlane)
            {
                return false;
            }
            float halfHeight = orthographic ? _orthographicSize : Math.Max(local.z, nearClipPlane) * HalfTan;
            float halfWidth = halfHeight * aspect;
            return Math.Abs(local.x) <= halfWidth + Math.Max(extents.x, extents.y) && Math.Abs(local.y) <= halfHeight + Math.Max(extents.x, extents.y);
        }

        // ---------------------------------------------------------------- projections

        private float HalfTan
        {
            get { return (float)Math.Tan(_fieldOfView * 0.5f * Math.PI / 180.0); }
        }

        /// <summary>A world point in the camera's own frame: x right, y up, z forward (distance along the view).</summary>
        private Vector3 ToLocal(Vector3 world)
        {
            Transform t = transform;
            return Quaternion.Inverse(t.rotation) * (world - t.position);
        }

        private Vector3 FromLocal(Vector3 local)
        {
            Transform t = transform;
            return t.position + t.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToLocal(position);
            float halfHeight = orthographic ? _orthographicSize : local.z * HalfTan;
            float halfWidth = halfHeight * aspect;
            float x = halfWidth != 0f ? local.x / halfWidth : 0f;
            float y = halfHeight != 0f ? local.y / halfHeight : 0f;
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = orthographic ? _orthographicSize : position.z * HalfTan;
            float halfWidth = halfHeight * aspect;
            var local = new Vector3((position.x * 2f - 1f) * halfWidth, (position.y * 2f - 1f) * halfHeight, position.z);
            return FromLocal(local);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect pixels = pixelRect;
            return new Vector3(pixels.x + position.x * pixels.width, pixels.y + position.y * pixels.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect pixels = pixelRect;
            return new Vector3(pixels.width != 0f ? (position.x - pixels.x) / pixels.width : 0f, pixels.height != 0f ? (position.y - pixels.y) / pixels.height : 0f, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            if (orthographic)
            {
                return new Ray(near, transform.forward);
            }
            return new Ray(transform.position, near - transform.position);
        }

        /// <summary>World to camera space; camera space looks down -z, as Unity's does.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (_worldToCamera.HasValue)
                {
                    return _worldToCamera.Value;
                }
                Transform t = transform;
                return Matrix4x4.TRS(t.position, t.rotation, new Vector3(1f, 1f, -1f)).inverse;
            }
            set { _worldToCamera = value; }
        }

        /// <summary>The camera's projection (OpenGL convention): orthographic or perspective from its settings, unless set by hand.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection.HasValue)
                {
                    return _projection.Value;
                }
                float near = nearClipPlane;
                float far = farClipPlane;
                if (orthographic)
                {
                    float halfWidth = _orthographicSize * aspect;
                    return Matrix4x4.Ortho(-halfWidth, halfWidth, -_orthographicSize, _orthographicSize, near, far);
                }
                float f = 1f / HalfTan;
                Matrix4x4 m = Matrix4x4.zero;
                m.m00 = f / aspect;
                m.m11 = f;
                m.m22 = (far + near) / (near - far);
                m.m23 = 2f * far * near / (near - far);
                m.m32 = -1f;
                return m;
            }
            set { _projection = value; }
        }

        // ---------------------------------------------------------------- drawing

        /// <summary>Draws the camera now: the pipeline's events for it, and its target cleared; no other pixels are made.</summary>
        public void Render()
        {
            Drawing.RenderCameras(new List<Camera> { this });
        }

        /// <summary>What one camera's draw amounts to: its target cleared as its clear flags say.</summary>
        internal void Draw()
        {
            RenderTexture target = targetTexture;
            if (target != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
            {
                // With Skybox clear flags, the target is cleared to black here, while Unity draws
                // the skybox into it.
                target.Clear(clearFlags == CameraClearFlags.SolidColor ? backgroundColor : Color.black);
            }
        }

        internal static void SetCurrent(Camera camera)
        {
            _current = camera;
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    /// <summary>
    /// Unlike Unity's CameraType, this stub has no VR value (8).
    /// </summary>
    [Flags]
    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        Reflection = 16
    }
}
