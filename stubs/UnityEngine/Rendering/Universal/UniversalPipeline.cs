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
    }

    public enum UpscalingFilterSelection
    {
        Auto = 0,
        Linear = 1,
        Point = 2
    }

    /// <summary>URP's settings for one camera.</summary>
    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        private readonly List<Camera> _stack = new List<Camera>();

        public bool renderPostProcessing { get; set; }

        public bool dithering { get; set; }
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
