// Stand-in for URP's asset, per-camera data and the camera extension that finds it.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        private float _renderScale = 1f;
        private int _msaa = 1;

        /// <summary>The scale the cameras render at, 0.1 to 2.</summary>
        public float renderScale
        {
            get { return _renderScale; }
            set { _renderScale = Mathf.Clamp(value, 0.1f, 2f); }
        }

        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;

        public int msaaSampleCount
        {
            get { return _msaa; }
            set { _msaa = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1; }
        }

        public bool supportsHDR { get; set; } = true;

        public bool supportsCameraDepthTexture { get; set; }

        public bool supportsCameraOpaqueTexture { get; set; }

        public int maxAdditionalLightsCount { get; set; } = 4;
    }

    public enum UpscalingFilterSelection
    {
        Auto = 0,
        Linear = 1,
        Point = 2,
        FSR = 3,
        STP = 4
    }

    public enum CameraRenderType
    {
        Base = 0,
        Overlay = 1
    }

    public enum AntialiasingMode
    {
        None = 0,
        FastApproximateAntialiasing = 1,
        SubpixelMorphologicalAntiAliasing = 2,
        TemporalAntiAliasing = 3
    }

    /// <summary>URP's settings for one camera.</summary>
    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        private readonly List<Camera> _stack = new List<Camera>();

        public bool renderPostProcessing { get; set; }

        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;

        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;

        public bool renderShadows { get; set; } = true;

        public bool requiresDepthTexture { get; set; }

        public bool requiresColorTexture { get; set; }

        public bool stopNaN { get; set; }

        public bool dithering { get; set; }

        public LayerMask volumeLayerMask { get; set; } = 1;

        public Transform volumeTrigger { get; set; }

        public List<Camera> cameraStack
        {
            get { return _stack; }
        }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added to its game object when it has none yet.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            GameObject go = camera.gameObject;
            if (!go.TryGetComponent(out UniversalAdditionalCameraData data))
            {
                data = go.AddComponent<UniversalAdditionalCameraData>();
            }
            return data;
        }
    }
}
