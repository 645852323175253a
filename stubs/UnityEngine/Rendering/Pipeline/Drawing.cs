// Stand-in for the engine's frame drawing: after LateUpdate each frame the cameras "render" (the pipeline's events, target clears), readbacks complete and screenshots are written.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    internal static class Drawing
    {
        private static bool _hooked;
        private static bool _rendering;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            EngineHost.Rendering += Frame;
            EngineHost.Resetting += Reset;
            Reset();
            AssetMakers.Register();
        }

        private static void Reset()
        {
            Camera.ResetAll();
            RenderTexture.ResetAll();
            Shader.ResetGlobals();
            AsyncGPUReadback.ResetAll();
            ScreenCapture.ResetAll();
            Rendering.Universal.Light2DManager.ResetAll();
            ParticleSystem.ResetAll();
        }

        private static void Frame()
        {
            AsyncGPUReadback.CompleteDue(false);
            ParticleSystem.StepAll(Time.deltaTime);
            RenderCameras(Camera.InDrawOrder());
            ScreenCapture.WritePending();
        }

        /// <summary>One pass of the pipeline over the cameras: context and camera events around each camera's (empty) draw.</summary>
        internal static void RenderCameras(List<Camera> cameras)
        {
            if (_rendering)
            {
                Debug.LogError("Recursive rendering is not supported in SRP (are you calling Camera.Render from within a render pipeline?).");
                return;
            }
            _rendering = true;
            try
            {
                var context = new ScriptableRenderContext();
                RenderPipelineManager.RaiseBeginContext(context, cameras);
                foreach (Camera camera in cameras)
                {
                    if (camera is null || camera._destroyed)
                    {
                        continue;
                    }
                    Camera.SetCurrent(camera);
                    try
                    {
                        RenderPipelineManager.RaiseBeginCamera(context, camera);
                        camera.Draw();
                        RenderPipelineManager.RaiseEndCamera(context, camera);
                    }
                    finally
                    {
                        Camera.SetCurrent(null);
                    }
                }
                RenderPipelineManager.RaiseEndContext(context, cameras);
            }
            finally
            {
                _rendering = false;
            }
        }

        /// <summary>Calls each handler on its own, so one that throws is logged and the rest still run.</summary>
        internal static void Each(Delegate handlers, Action<Delegate> call)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    call(handler);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
