// Stand-in for Unity's Graphics: blits and texture copies move held pixels; draws make none.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {

        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, Vector2.one, Vector2.zero);
        }

        /// <summary>Draws the source over the whole target, sampled at uv * scale + offset with the source's filter and wrap; the target becomes active.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest is not null && !dest._destroyed && source is not null && !source._destroyed)
            {
                PixelStore from = source.Pixels;
                if (from != null)
                {
                    dest.Pixels.BlitFrom(from, scale, offset, source._filterMode, source._wrapU, source._wrapV);
                    dest.Touched();
                }
            }
            RenderTexture.active = dest;
        }

        /// <summary>A blit through a material: the shader's work is not done, so the source is copied as a plain blit would.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            Blit(source, dest);
        }

        /// <summary>
        /// The pass index is ignored here as well, unlike Unity, where it selects which shader pass
        /// draws the blit.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            Blit(source, dest);
        }

        /// <summary>
        /// Pass and depth slice are both ignored here, unlike Unity, which uses them to pick the
        /// shader pass and the slice of the target written.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass, int destDepthSlice)
        {
            Blit(source, dest);
        }

        /// <summary>A blit to the screen, which holds no pixels here.</summary>
        public static void Blit(Texture source, Material mat)
        {
            Blit(source, (RenderTexture)null);
        }

        public static void Blit(Texture source, Material mat, int pass)
        {
            Blit(source, (RenderTexture)null);
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            Check(src, dst);
            PixelStore from = src.Pixels;
            PixelStore to = dst.Pixels;
            if (from.Width != to.Width || from.Height != to.Height)
            {
                throw new ArgumentException("Graphics.CopyTexture called with mismatching texture sizes (src " + from.Width + "x" + from.Height + " dst " + to.Width + "x" + to.Height + ").");
            }
            PixelStore.Copy(from, 0, 0, from.Width, from.Height, to, 0, 0);
            dst.Touched();
        }

        /// <summary>
        /// Both element indices are ignored here and the whole texture is copied, unlike Unity,
        /// which copies only the given array or cubemap element.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement)
        {
            CopyTexture(src, dst);
        }

        /// <summary>
        /// Element and mip indices are ignored here and the whole top level is copied, unlike
        /// Unity, which copies just the named element and mip.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            CopyTexture(src, dst);
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            Check(src, dst);
            PixelStore.Copy(src.Pixels, srcX, srcY, srcWidth, srcHeight, dst.Pixels, dstX, dstY);
            dst.Touched();
        }

        private static void Check(Texture src, Texture dst)
        {
            if (src is null || src._destroyed)
            {
                throw new ArgumentNullException(nameof(src));
            }
            if (dst is null || dst._destroyed)
            {
                throw new ArgumentNullException(nameof(dst));
            }
        }

        public static void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest)
        {
            if (source == null || dest == null)
            {
                throw new ArgumentNullException(source == null ? nameof(source) : nameof(dest));
            }
            int length = Math.Min(source._data.Length, dest._data.Length);
            Buffer.BlockCopy(source._data, 0, dest._data, 0, length);
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            buffer.Run();
        }

        public static void SetRenderTarget(RenderTexture rt)
        {
            RenderTexture.active = rt;
        }

        /// <summary>
        /// Draws nothing here, unlike Unity, where this draws the texture into the given screen
        /// rectangle from within OnGUI.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture)
        {
        }

        public static void DrawTexture(Rect screenRect, Texture texture, Material mat)
        {
        }
    }
}
