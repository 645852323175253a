// Stand-in for Unity's scriptable render pipeline hooks: the pipeline asset and instance, the manager's begin/end events, render requests and the render context.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>The pipeline's per-frame events, raised by the engine's drawing after LateUpdate (and by Camera.Render).</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBeginContext(ScriptableRenderContext context, List<Camera> cameras)
        {
            Drawing.Each(beginContextRendering, h => ((Action<ScriptableRenderContext, List<Camera>>)h)(context, cameras));
        }

        internal static void RaiseEndContext(ScriptableRenderContext context, List<Camera> cameras)
        {
            Drawing.Each(endContextRendering, h => ((Action<ScriptableRenderContext, List<Camera>>)h)(context, cameras));
        }

        internal static void RaiseBeginCamera(ScriptableRenderContext context, Camera camera)
        {
            Drawing.Each(beginCameraRendering, h => ((Action<ScriptableRenderContext, Camera>)h)(context, camera));
        }

        internal static void RaiseEndCamera(ScriptableRenderContext context, Camera camera)
        {
            Drawing.Each(endCameraRendering, h => ((Action<ScriptableRenderContext, Camera>)h)(context, camera));
        }
    }

    /// <summary>The running pipeline; it takes render requests that draw a camera into a texture of the caller's.</summary>
    public abstract class RenderPipeline
    {
        public class StandardRequest
        {
            public RenderTexture destination;
            public int mipLevel;
            public CubemapFace face = CubemapFace.Unknown;
            public int slice;
        }

        public bool disposed { get; private set; }

        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            return camera != null && data is StandardRequest;
        }

        /// <summary>Draws the camera once into the request's destination, with the pipeline's events, then puts its own target back.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (camera == null)
            {
                throw new ArgumentNullException(nameof(camera));
            }
            if (!(data is StandardRequest request))
            {
                Debug.LogWarning("The render pipeline does not support the render request " + typeof(RequestData).Name + ".");
                return;
            }
            RenderTexture before = camera.targetTexture;
            camera.targetTexture = request.destination;
            try
            {
                camera.Render();
            }
            finally
            {
                camera.targetTexture = before;
            }
        }

        internal void Dispose()
        {
            disposed = true;
        }
    }

    /// <summary>The pipeline the Universal asset makes.</summary>
    internal sealed class StandInPipeline : RenderPipeline
    {
    }

    public enum CubemapFace
    {
        Unknown = -1
    }

    /// <summary>The settings object a pipeline is made from.</summary>
    public abstract class RenderPipelineAsset : ScriptableObject
    {
        private RenderPipeline _instance;

        internal RenderPipeline Instance
        {
            get { return _instance ??= CreatePipeline(); }
        }

        protected virtual RenderPipeline CreatePipeline()
        {
            return new StandInPipeline();
        }
    }

    public static class GraphicsSettings
    {
        private static RenderPipelineAsset _defaultPipeline;

        /// <summary>The project's pipeline asset: a Universal one, as the game runs on URP.</summary>
        public static RenderPipelineAsset defaultRenderPipeline
        {
            get
            {
                if (_defaultPipeline is null || _defaultPipeline._destroyed)
                {
                    _defaultPipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
                    _defaultPipeline.name = "UniversalRenderPipelineAsset";
                }
                return _defaultPipeline;
            }
            set { _defaultPipeline = value; }
        }

        public static RenderPipelineAsset currentRenderPipeline
        {
            get { return QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline; }
        }
    }

    /// <summary>The context a pipeline draws through; commands given to it run at once on the held pixels.</summary>
    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer)
        {
            Graphics.ExecuteCommandBuffer(commandBuffer);
        }

        public void Submit()
        {
        }
    }

    /// <summary>A name the pipeline matches shader passes by.</summary>
    public struct ShaderTagId : IEquatable<ShaderTagId>
    {
        private readonly string _name;

        public static readonly ShaderTagId none = default;

        public ShaderTagId(string name)
        {
            _name = name;
        }

        public string name
        {
            get { return _name; }
        }

        public bool Equals(ShaderTagId other)
        {
            return string.Equals(_name, other._name, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ShaderTagId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return _name?.GetHashCode() ?? 0;
        }

        public static bool operator ==(ShaderTagId a, ShaderTagId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ShaderTagId a, ShaderTagId b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return _name ?? string.Empty;
        }
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for Unity's QualitySettings: the values the game sets and reads back.</summary>
    public static class QualitySettings
    {
        private static int _vSyncCount = 1;

        /// <summary>Vertical blanks to wait per frame, 0 to 4.</summary>
        public static int vSyncCount
        {
            get { return _vSyncCount; }
            set { _vSyncCount = Mathf.Clamp(value, 0, 4); }
        }

        public static int antiAliasing { get; set; }

        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }

        public static string[] names
        {
            get { return new[] { "Default" }; }
        }
    }
}
