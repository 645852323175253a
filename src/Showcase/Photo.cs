using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Showcase
{
    /// <summary>
    /// The frames and how one is made into another: to the camera's own shape and on to a wider cut. Colour, vignette
    /// and grain go on the cameras that already draw what the player sees, through <see cref="PhotoLook"/>.
    /// </summary>
    public static class Photo
    {
        public static readonly string[] Frames = { "Whole screen", "Thirds", "Square", "Portrait 4:5", "Upright 9:16", "Cinema 2.39:1" };
        /// <summary>
        /// Width over height, by the same index as Frames. A 0 takes the whole screen, so Thirds is
        /// cut like Whole screen.
        /// </summary>
        public static readonly float[] FrameAspects = { 0f, 0f, 1f, 0.8f, 0.5625f, 2.39f };

        /// <summary>The part taken: the whole screen for an aspect of 0, otherwise the largest cut of that shape from the centre.</summary>
        public static RectInt Cut(int w, int h, float aspect)
        {
            if (aspect <= 0f) { return new RectInt(0, 0, w, h); }
            int cw = w, ch = h;
            // 1920×1080 at 2.39 is too tall, so the height becomes 1920 / 2.39 ≈ 803 and the cut
            // is (0, 138, 1920, 803). At 1 the width becomes 1080 and x becomes 420.
            if ((float)w / h > aspect) { cw = Mathf.RoundToInt(h * aspect); } else { ch = Mathf.RoundToInt(w / aspect); }
            return new RectInt((w - cw) / 2, (h - ch) / 2, cw, ch);
        }

        /// <summary>
        /// The part taken, enlarged whole times on the way out - so the screen's own faithfulness to its pixel grid
        /// this is shown at survives into the picture. The alpha of what the camera left there is beside the point.
        /// </summary>
        public static Color32[] Crop(Color32[] px, int w, RectInt cut, int up, ref Color32[] into, out int ow, out int oh)
        {
            up = Mathf.Max(1, up);
            ow = cut.width * up;
            oh = cut.height * up;
            // The buffer is kept if it is already the right size; otherwise the caller's reference
            // is replaced with a new one.
            if (into == null || into.Length != ow * oh) { into = new Color32[ow * oh]; }
            for (int y = 0; y < oh; y++)
            {
                // w is the full source width. y / up repeats each source row up times, and x / up
                // does the same for columns.
                int row = (cut.y + y / up) * w + cut.x;
                int at = y * ow;
                for (int x = 0; x < ow; x++)
                {
                    var p = px[row + x / up];
                    p.a = 255;
                    into[at + x] = p;
                }
            }
            return into;
        }

        /// <summary>Filed on its own thread: a full screen is a couple of megabytes of PNG, and the game should not stop for it.</summary>
        public static void SavePng(Color32[] px, int w, int h, string path)
        {
            // px is read later, on another thread, so the array must not be written into again
            // until this is done.
            Task.Run(() =>
            {
                byte[] png = ImageConversion.EncodeArrayToPNG(px, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)w, (uint)h);
                // GetDirectoryName gives null for a bare root, which falls back to the working
                // folder.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
                File.WriteAllBytes(path, png);
            }).ContinueWith(t =>
            {
                // A failure is only logged. The caller is never told.
                if (t.Exception != null) { Debug.LogWarning($"[Photo] the picture could not be saved: {t.Exception.GetBaseException().Message}"); }
            });
        }

        /// <summary>
        /// Step the overlay canvases out of the picture - by hand, because a camera is not what draws them, so no
        /// culling mask keeps them off: the pause menu, the prompt and the time readout would be in every picture.
        /// </summary>
        public static void HideOverlays(List<Canvas> hidden, Canvas except)
        {
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude))
            {
                // Canvases already off are left out, so ShowOverlays never turns on one that was
                // meant to be off. Nested canvases follow their root.
                if (c == except || !c.enabled || !c.isRootCanvas || c.renderMode != RenderMode.ScreenSpaceOverlay) { continue; }
                c.enabled = false;
                hidden.Add(c);
            }
        }

        public static void ShowOverlays(List<Canvas> hidden)
        {
            // Only the ones this hid are turned back on. Any destroyed since are skipped.
            foreach (var c in hidden) { if (c != null) { c.enabled = true; } }
            hidden.Clear();
        }

        /// <summary>Shows the hour a clip was taken at, through the clock's shown shift.</summary>
        public static void ShowHour(float hour)
        {
            var clock = World.WorldClock.Instance;
            if (clock == null) { return; }
            // Turned into a shift from where the clock is right now, so the hour shown is the one asked for and the present's own turn does not come back in as well.
            float now = Mathf.Repeat(clock.MinuteOfDay - clock.ShownShift, 1440f);
            clock.ShownShift = hour < 0f ? 0f : Mathf.Repeat(hour, 24f) * 60f - now;
        }
    }
}
