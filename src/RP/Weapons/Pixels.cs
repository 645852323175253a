using System;
using UnityEngine;

namespace RP.Weapons
{
    /// <summary>A picture as plain pixels.</summary>
    public sealed class Pixels {
        public readonly int W, H;

        /// <summary>Top row first, left to right - unlike Unity's bottom-up texture rows.</summary>
        public readonly Color32[] Px;

        public Pixels(int w, int h, Color32[] px = null) {
            // A zero width or height is allowed and gives a picture of no pixels.
            if (w < 0 || h < 0) throw new ArgumentOutOfRangeException("w");
            W = w; H = h;
            Px = px ?? new Color32[w * h];
            // A given array becomes Px itself, so writes through either show in both.
            if (Px.Length != w * h) throw new ArgumentException($"{Px.Length} pixels for {w}x{h}");
        }

        /// <summary>
        /// Anything outside the picture reads as default, a fully clear pixel.
        /// </summary>
        public Color32 At(int x, int y) => x >= 0 && y >= 0 && x < W && y < H ? Px[y * W + x] : default;

        /// <summary>From a texture's row order (bottom row first).</summary>
        public static Pixels FromBottomUp(int w, int h, Color32[] bottomUp) {
            var p = new Pixels(w, h);
            for (int y = 0; y < h; y++)
                Array.Copy(bottomUp, (h - 1 - y) * w, p.Px, y * w, w);
            return p;
        }

        /// <summary>As a texture's row order (bottom row first) - what <c>UnityEngine.Texture2D.
        /// SetPixels32</c> takes.</summary>
        public Color32[] BottomUp() {
            var b = new Color32[W * H];
            for (int y = 0; y < H; y++)
                Array.Copy(Px, y * W, b, (H - 1 - y) * W, W);
            return b;
        }

        /// <summary>How many pixels are not fully clear (alpha &gt; 0).</summary>
        public int Opaque() {
            int n = 0;
            foreach (var c in Px) if (c.a > 0) n++;
            return n;
        }
    }
}
