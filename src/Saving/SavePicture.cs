using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Saving
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// The image a save is remembered by in its list: the main camera's view, drawn again at a
    /// small fixed width.
    /// </summary>
    public static class SavePicture
    {
        /// The width is fixed and the height follows the screen's shape.
        public const int Width = 320;

        /// <summary>The camera's view right now, or null if there is no camera or no way to keep one.</summary>
        public static byte[] Take()
        {
            Camera cam = Camera.main;
            if (cam == null) return null;

            int w = Width;
            // A 1920×1080 screen gives 320·1080/1920 = 180. Both Max(1, …) calls keep a zero width
            // or height from giving a zero-sized texture.
            int h = Mathf.Max(1, Mathf.RoundToInt(Width * Screen.height / (float)Mathf.Max(1, Screen.width)));

            RenderTexture target = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            // ReadPixels reads from RenderTexture.active, so the caller's active target is saved
            // here and put back in finally.
            RenderTexture previous = RenderTexture.active;
            Texture2D image = null;

            try
            {
                // The frame the camera is showing, drawn again at the picture's own size, through
                // a render request where the pipeline supports one.
                UnityEngine.Rendering.RenderPipeline.StandardRequest request = new();
                if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(cam, request))
                {
                    request.destination = target;
                    UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(cam, request);
                }
                else
                {
                    // Otherwise the camera is pointed at the target for one render.
                    RenderTexture before = cam.targetTexture;
                    cam.targetTexture = target;
                    cam.Render();
                    // The camera's usual target is restored so the next frame draws where it did
                    // before.
                    cam.targetTexture = before;
                }

                RenderTexture.active = target;
                image = new(w, h, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                image.Apply(false);

                return image.EncodeToPNG();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Saves] no picture for the save: " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                // A Texture2D is not freed by garbage collection, so it is destroyed here on every
                // path.
                if (image != null) UnityEngine.Object.Destroy(image);
            }
        }

        /// <summary>The picture in memory, or null if there is none or it is not readable.</summary>
        public static Color32[] Read(SaveInfo save, out int w, out int h)
        {
            // The sizes are set first so they are 0 on every null return.
            w = h = 0;
            if (save == null || !File.Exists(save.Picture)) return null;

            // The 2×2 size is only a start; LoadImage resizes the texture to the file's own size.
            Texture2D image = new(2, 2, TextureFormat.RGB24, false);
            try
            {
                if (!image.LoadImage(File.ReadAllBytes(save.Picture))) return null;
                w = image.width; h = image.height;
                return image.GetPixels32();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                UnityEngine.Object.Destroy(image);
            }
        }
    }
}
