// Stand-in for Unity's ScreenCapture: grabs of "the screen", which here is the screen-sized clear the cameras that draw to it make.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        private static readonly List<(string Path, int Scale)> _pending = new List<(string, int)>();

        /// <summary>
        /// HOOK for other engine parts: paints what they show over the screen grab (a screen-space
        /// canvas, say), given the grab, row 0 at the bottom.
        /// </summary>
        internal static event Action<Texture2D> Compositing;

        public enum StereoScreenCaptureMode
        {
        }

        /// <summary>The screen as it would look: the clear colour of the frontmost camera that draws to it, then whatever the engine's overlays paint.</summary>
        internal static Texture2D Grab(int superSize = 1)
        {
            int scale = Math.Max(1, superSize);
            int width = Math.Max(1, Screen.width * scale);
            int height = Math.Max(1, Screen.height * scale);
            var shot = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Screenshot" };
            Color fill = Color.black;
            foreach (Camera camera in Camera.InDrawOrder())
            {
                if (camera.targetTexture == null && camera.clearFlags == CameraClearFlags.SolidColor)
                {
                    fill = camera.backgroundColor;
                }
            }
            fill.a = 1f;
            shot._pixels.Fill(fill);
            Drawing.Each(Compositing, h => ((Action<Texture2D>)h)(shot));
            return shot;
        }

        public static Texture2D CaptureScreenshotAsTexture()
        {
            return Grab(1);
        }

        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            return Grab(superSize);
        }

        public static Texture2D CaptureScreenshotAsTexture(StereoScreenCaptureMode stereoCaptureMode)
        {
            return Grab(1);
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture == null)
            {
                throw new ArgumentNullException(nameof(renderTexture));
            }
            Texture2D shot = Grab(1);
            renderTexture.Pixels.BlitFrom(shot._pixels, Vector2.one, Vector2.zero, FilterMode.Bilinear, TextureWrapMode.Clamp, TextureWrapMode.Clamp);
            renderTexture.Touched();
            Object.DestroyImmediate(shot);
        }

        /// <summary>Writes a PNG of the screen at the end of the frame; a relative path is taken from the working folder.</summary>
        public static void CaptureScreenshot(string filename)
        {
            CaptureScreenshot(filename, 1);
        }

        public static void CaptureScreenshot(string filename, int superSize)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("CaptureScreenshot needs a file name.", nameof(filename));
            }
            _pending.Add((filename, superSize));
        }

        internal static void WritePending()
        {
            if (_pending.Count == 0)
            {
                return;
            }
            var due = new List<(string Path, int Scale)>(_pending);
            _pending.Clear();
            foreach ((string path, int scale) in due)
            {
                Texture2D shot = Grab(scale);
                try
                {
                    string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                    if (!string.IsNullOrEmpty(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    File.WriteAllBytes(path, shot.EncodeToPNG());
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to store screen shot (" + path + "): " + e.Message);
                }
                finally
                {
                    Object.DestroyImmediate(shot);
                }
            }
        }

        internal static void ResetAll()
        {
            _pending.Clear();
        }
    }
}
