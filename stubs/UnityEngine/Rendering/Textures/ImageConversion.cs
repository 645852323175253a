// Stand-in for Unity's ImageConversion: PNG and JPEG out of a texture or a pixel array, PNG into a texture.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex is null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            TextureFormat format = tex.format;
            bool alpha = format != TextureFormat.RGB24 && format != TextureFormat.RGB565 && format != TextureFormat.RGB48;
            return Png.Encode(tex._pixels, alpha);
        }

        public static byte[] EncodeToJPG(this Texture2D tex)
        {
            return EncodeToJPG(tex, 75);
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            if (tex is null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            return Jpeg.Encode(tex._pixels, quality);
        }

        /// <summary>Pixels in the given format, row 0 at the bottom, as a PNG.</summary>
        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            TextureFormat textureFormat = PixelFormats.FormatOf(format);
            var image = new PixelStore((int)width, (int)height, textureFormat);
            byte[] bytes = BytesOf(array);
            int packed = image.Width * image.Stride;
            int stride = rowBytes > 0 ? (int)rowBytes : packed;
            if ((long)stride * (image.Height - 1) + packed > bytes.Length)
            {
                throw new ArgumentException("EncodeArrayToPNG: the array holds fewer bytes than the image needs.");
            }
            for (int y = 0; y < image.Height; y++)
            {
                Buffer.BlockCopy(bytes, y * stride, image.Data, y * packed, packed);
            }
            bool alpha = textureFormat != TextureFormat.RGB24 && textureFormat != TextureFormat.RGB565;
            return Png.Encode(image, alpha);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        /// <summary>Reads a PNG into the texture, which takes its size and becomes RGBA32; false when the data is not a PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            // Only PNG data is decoded here, so JPEG bytes give false in this stub, whereas
            // Unity's LoadImage also reads JPG data.
            PixelStore image = data != null ? Png.Decode(data) : null;
            if (image == null)
            {
                return false;
            }
            tex.Replace(image, markNonReadable);
            return true;
        }

        private static byte[] BytesOf(Array array)
        {
            if (array is byte[] plain)
            {
                return plain;
            }
            int size = Marshal.SizeOf(array.GetType().GetElementType());
            var bytes = new byte[(long)size * array.Length];
            GCHandle pinned = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(pinned.AddrOfPinnedObject(), bytes, 0, bytes.Length);
            }
            finally
            {
                pinned.Free();
            }
            return bytes;
        }
    }
}
